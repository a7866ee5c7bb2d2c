/*
 * Runs a purchasable desktop app on an in-game PC terminal that hosts a wave shooter in its own
 * created scene, rendered into a RenderTexture shown inside a UI Toolkit window. Purchase spends
 * terminal credits and reveals a desktop icon; a click on it, detected by Update's own pointer
 * hit-testing, calls SetOpen, which closes the other apps and shows the window. StartRun builds
 * the scene, arena, navmesh, texture and player, then ContinueWave starts wave 1; Update spawns
 * enemies on a timer, pays credits when a wave is cleared and moves State to Intermission. Health
 * reaching zero sets State to Dead and starts a lockout that blocks new runs until it expires.
 * Build recreates the UI whenever the terminal's root changes, and Refresh rewrites every label
 * from current state.
 */
using System.Collections.Generic;
using System.Linq;
using MoonThemedGame.Interactions;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UIElements;
using MoonThemedGame.Audio;
using MoonThemedGame.Repair;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;

namespace MoonThemedGame.Computer
{
	[DisallowMultipleComponent]
	public sealed class LanriRaApp : MonoBehaviour
	{
		/// <summary>
		/// Key handed to LanriRaLockout in Awake, under which the retry deadline is kept.
		/// </summary>
		public const string RetryKey = "lanriRa.retryAtUtc";
		/// <summary>
		/// Assigned in the inspector, or loaded from Resources in Awake when left empty.
		/// </summary>
		public LanriRaContent content;

		private PcMonitorTerminal terminal;
		private LanriRaLockout lockout;
		private Scene gameScene;
		private LanriRaArena arena;
		private NavMeshDataInstance navigation;
		private LanriRaPlayer player;
		private RenderTexture texture;
		/// <summary>
		/// Terminal root that the current icon and window were built into; Update compares it each
		/// frame and calls Build when the root has been replaced.
		/// </summary>
		private VisualElement boundRoot;
		private VisualElement icon;
		private VisualElement window;
		private VisualElement overlay;
		private VisualElement scanlines;
		private Label iconName;
		private Label title;
		private Label hp;
		private Label waveLabel;
		private Label ammo;
		private Label controls;
		private Label banner;
		private Label message;
		private Label primaryText;
		private Label exitText;
		/// <summary>
		/// Time.time at or after which the next spawn may happen.
		/// </summary>
		private float nextSpawn;
		/// <summary>
		/// Seconds of damage flash left, set in TakeDamage and counted down with unscaled time.
		/// </summary>
		private float damageFlash;
		/// <summary>
		/// True only while this app has locked the cursor, so ReleaseCursor never unlocks a cursor
		/// it did not lock.
		/// </summary>
		private bool ownsCursor;
		/// <summary>
		/// Offset for the spawn-point scan's start index, advanced after each successful spawn so
		/// ties are not always won by the same point.
		/// </summary>
		private int spawnCursor;
		/// <summary>
		/// Highest wave already paid for, so a cleared wave pays its reward only once.
		/// </summary>
		private int lastRewardedWave;
		/// <summary>
		/// Pre-incremented for each run, so together with the instance ID every created scene gets
		/// a distinct name.
		/// </summary>
		private int runId;
		/// <summary>
		/// Frame on which the cursor was last captured; FireInputReady stays false during that
		/// frame, so the click that pressed START, CONTINUE or RESUME is not also read as a shot.
		/// </summary>
		private int captureFrame;
		private readonly List<ZombieActor> enemies = new List<ZombieActor>();
		/// <summary>
		/// Clickable boxes and their callbacks. Every element uses PickingMode.Ignore, so Update
		/// hit-tests these itself against the terminal's pointer position.
		/// </summary>
		private readonly List<(VisualElement visual, System.Action action)> actions = new List<(VisualElement visual, System.Action action)>();

		public bool Purchased { get; private set; }
		public bool IsOpen { get { return window != null && window.style.display == DisplayStyle.Flex; } }
		public LanriRaState State { get; private set; }
		public int Wave { get; private set; }
		public int Health { get; private set; }
		public int PendingSpawns { get; private set; }
		/// <summary>
		/// Skips destroyed entries (Unity null) and dead zombies, so corpses still in the list do
		/// not count.
		/// </summary>
		public int AliveCount { get { var count = 0; foreach (var enemy in enemies) if (enemy && !enemy.IsDead) count++; return count; } }
		public int RetryRemaining { get { return lockout?.Remaining ?? 0; } }
		/// <summary>
		/// Every condition must hold; when any fails, Update disables the enemies and TakeDamage
		/// ignores hits, so pausing, losing focus or opening the settings menu freezes the fight.
		/// </summary>
		public bool GameplayActive { get { return State == LanriRaState.Playing && IsOpen && terminal && terminal.IsFocused && !terminal.IsTransitioning && !GameSettingsMenu.BlockGameplayInput; } }
		/// <summary>
		/// Compared with captureFrame; see that field.
		/// </summary>
		public bool FireInputReady { get { return Time.frameCount > captureFrame; } }
		/// <summary>
		/// Height of the arena root, or 0 when no run exists.
		/// </summary>
		public float ArenaFloor { get { return arena ? arena.transform.position.y : 0f; } }
		public LanriRaPlayer Player { get { return player; } }
		public RenderTexture GameTexture { get { return texture; } }
		public IReadOnlyList<ZombieActor> Enemies { get { return enemies; } }

		/// <summary>
		/// Picks the language at call time; because Refresh is subscribed to Loc.Changed, the
		/// labels follow a language switch.
		/// </summary>
		private static string T(string en, string ru) { return Loc.Russian ? ru : en; }
		private void Awake()
		{
			terminal = GetComponent<PcMonitorTerminal>();
			if (!content) content = Resources.Load<LanriRaContent>("LanriRaContent");
			Purchased = false;
			// Built here so RetryRemaining works even before any run.
			lockout = new LanriRaLockout(RetryKey);
		}

		private void OnEnable() { Loc.Changed += Refresh; }
		/// <summary>
		/// Closing on disable releases the cursor and tears down any run, so no scene or texture
		/// outlives the component.
		/// </summary>
		private void OnDisable() { Loc.Changed -= Refresh; Close(); }
		private void OnDestroy()
		{
			// DestroyRun frees the run's scene, navmesh and texture before the UI elements are
			// detached.
			DestroyRun();
			icon?.RemoveFromHierarchy();
			window?.RemoveFromHierarchy();
		}

		public bool Purchase()
		{
			// Fails without charging when already owned, when content, terminal or arena prefab is
			// missing, or when credits fall short; e.g. 150 credits against a price of 200 returns
			// false and changes nothing.
			if (Purchased || !content || !terminal || terminal.Credits < content.price || !content.arenaPrefab) return false;
			terminal.SetCredits(terminal.Credits - content.price);
			Purchased = true;
			// Builds only when the UI is not yet bound to the current root; otherwise Refresh
			// alone reveals the icon.
			if (terminal.Root != null && boundRoot != terminal.Root) Build();
			Refresh();
			return true;
		}

		public void SetOpen(bool open)
		{
			if (!open) { Close(); return; }
			// Opening needs a purchase and a live terminal root; otherwise the call does nothing.
			if (!Purchased || !content || !terminal || terminal.Root == null) return;
			if (boundRoot != terminal.Root) Build();
			// Closes each sibling app so only this window is shown on the desktop.
			GetComponent<MoonThemedGame.Scavenger.ShopApp>()?.Close();
			GetComponent<MoonThemedGame.Scavenger.SatelliteConsoleApp>()?.Close();
			GetComponent<MoonThemedGame.Scavenger.RepairMessagesApp>()?.Close();
			GetComponent<MoonFinderApp>()?.Close();
			GetComponent<MoneyGetApp>()?.Close();
			GetComponent<RoutePlannerApp>()?.Close();
			// Reopening during a lockout shows the Dead screen with its countdown instead of the
			// start screen.
			State = RetryRemaining > 0 ? LanriRaState.Dead : LanriRaState.Ready;
			window.style.display = DisplayStyle.Flex;
			window.BringToFront();
			// Keeps the terminal's drawn cursor above the newly fronted window.
			terminal.Root.Q("screen-cursor")?.BringToFront();
			Refresh();
		}

		public void Close()
		{
			ReleaseCursor();
			DestroyRun();
			if (window != null) window.style.display = DisplayStyle.None;
			// A run is always torn down here, so the next open starts from Ready or Dead, never
			// Paused.
			State = RetryRemaining > 0 ? LanriRaState.Dead : LanriRaState.Ready;
		}

		public void HandleBack()
		{
			// Back during play only pauses and keeps the run; from any other state it closes and
			// destroys the run.
			if (State == LanriRaState.Playing) { State = LanriRaState.Paused; ReleaseCursor(); Refresh(); }
			else Close();
		}

		public bool StartRun()
		{
			// Refuses a restart during a lockout or while a run is already being played.
			if (!Purchased || !IsOpen || !content || RetryRemaining > 0 || State == LanriRaState.Playing) return false;
			// Clears any leftover run first, so a paused or finished run is replaced rather than
			// duplicated.
			DestroyRun();
			if (!content.arenaPrefab || !content.zombiePrefab || !content.pistolPrefab) return false;
			// Example: instance ID 1234 on its third run gives "zombie shooter / PC game 1234 /
			// 3".
			gameScene = SceneManager.CreateScene("zombie shooter / PC game " + GetInstanceID() + " / " + ++runId);
			// Placed at a fixed high offset and moved into the run's own scene, so unloading that
			// scene removes it.
			var arenaObject = Instantiate(content.arenaPrefab, new Vector3(0f, 10000f, 0f), Quaternion.identity);
			SceneManager.MoveGameObjectToScene(arenaObject, gameScene);
			arena = arenaObject.GetComponent<LanriRaArena>();
			// An arena without a player spawn or with no zombie spawns cannot run, so everything
			// created so far is torn down.
			if (!arena || !arena.playerSpawn || arena.zombieSpawns.Length == 0) { DestroyRun(); return false; }
			// Adds the arena's baked navmesh at its pose so zombies can path; DestroyRun removes
			// it again through navigation.valid.
			if (arena.navigation) navigation = NavMesh.AddNavMeshData(arena.navigation, arena.transform.position, arena.transform.rotation);
			// Sized to the terminal resolution minus the window margins, with a floor of 320×240;
			// e.g. 1280×800 gives 1248×698, which matches the viewport height set in Build.
			texture = new RenderTexture(Mathf.Max(320, terminal.assets.resolution.x - 32), Mathf.Max(240, terminal.assets.resolution.y - 102), 24)
			{ name = "LanriRa / live PC game" };
			texture.filterMode = FilterMode.Bilinear;
			texture.Create();
			var playerObject = new GameObject("LanriRa / player");
			SceneManager.MoveGameObjectToScene(playerObject, gameScene);
			playerObject.transform.SetPositionAndRotation(arena.playerSpawn.position, arena.playerSpawn.rotation);
			// Same layer that SpawnEnemy gives zombies and that its capsule check uses as its
			// mask.
			playerObject.layer = 30;
			player = playerObject.AddComponent<LanriRaPlayer>();
			player.Initialize(this, texture);
			var image = window.Q<Image>("crazy-game-image");
			if (image != null) image.image = texture;
			Health = content.startingHealth;
			Wave = 0;
			lastRewardedWave = 0;
			// Wave is 0 here, which lets ContinueWave start wave 1 without being in Intermission.
			return ContinueWave();
		}

		public bool ContinueWave()
		{
			// Allowed from Intermission, or for the first wave while Wave is still 0.
			if (!arena || !player || (State != LanriRaState.Intermission && Wave != 0)) return false;
			// Corpses from the previous wave are removed before the new wave starts.
			foreach (var enemy in enemies) if (enemy) Destroy(enemy.gameObject);
			enemies.Clear();
			Wave++;
			// Example: firstWaveCount 6 and addedPerWave 2 give 6 + 3×2 = 12 spawns on wave 4; the
			// count never exceeds 40.
			PendingSpawns = Mathf.Min(40, content.firstWaveCount + (Wave - 1) * content.addedPerWave);
			// Gives a 0.8 second breather before the first spawn of the wave.
			nextSpawn = Time.time + 0.8f;
			State = LanriRaState.Playing;
			CaptureCursor();
			Refresh();
			return true;
		}

		public void TakeDamage(int amount)
		{
			if (!GameplayActive || amount <= 0) return;
			// Clamped at zero; e.g. 3 health hit for 5 becomes 0 and the run ends.
			Health = Mathf.Max(0, Health - amount);
			damageFlash = 0.35f;
			GameAudio.Ui(Sound.GameDamage);
			if (Health == 0)
			{
				State = LanriRaState.Dead;
				// Starts the real-time lockout that hides START and makes StartRun refuse until
				// RetryRemaining reaches 0.
				lockout.Start(content.retryDelaySeconds);
				ReleaseCursor();
			}
			Refresh();
		}

		private void CaptureCursor()
		{
			// Recorded even when the terminal is not focused, so FireInputReady is still
			// suppressed for the current frame.
			captureFrame = Time.frameCount;
			if (!terminal || !terminal.IsFocused) return;
			terminal.HidePointer();
			Cursor.lockState = CursorLockMode.Locked;
			Cursor.visible = false;
			ownsCursor = true;
		}
		private void ReleaseCursor()
		{
			if (!ownsCursor) return;
			// Only touches the cursor while the terminal is focused, leaving it to the terminal
			// otherwise, but always drops ownership.
			if (terminal && terminal.IsFocused) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
			ownsCursor = false;
		}

		private void DestroyRun()
		{
			// Hidden right away; their objects were moved into gameScene, which is unloaded below.
			foreach (var enemy in enemies) if (enemy) enemy.gameObject.SetActive(false);
			enemies.Clear();
			PendingSpawns = 0;
			if (arena) arena.gameObject.SetActive(false);
			// Detaches the camera from the texture before the texture is released below.
			if (player) { player.gameObject.SetActive(false); player.view.targetTexture = null; }
			if (navigation.valid) navigation.Remove();
			// Unloads asynchronously, then resets the handle so a later run creates a fresh scene.
			if (gameScene.IsValid() && gameScene.isLoaded) SceneManager.UnloadSceneAsync(gameScene);
			gameScene = default;
			arena = null;
			player = null;
			if (texture) { texture.Release(); Destroy(texture); texture = null; }
			if (window != null)
			{
				var image = window.Q<Image>("crazy-game-image");
				if (image != null) image.image = null;
			}
		}

		/// <summary>
		/// Picks a spawn point: points closer than 7 to the player, or with a layer-30 collider in
		/// a capsule over them, are skipped; each remaining point scores min(distance, 20) plus up
		/// to 5 at random. A point 25 away scores 20–25 and a point 12 away at most 17, so far
		/// points are preferred and the random part breaks ties among them.
		/// </summary>
		private void SpawnEnemy()
		{
			Transform spawn = null;
			var farthest = -1f;
			for (var index = 0; index < arena.zombieSpawns.Length; index++)
			{
				var candidate = arena.zombieSpawns[(spawnCursor + index) % arena.zombieSpawns.Length];
				if (!candidate) continue;
				var distance = Vector3.Distance(candidate.position, player.transform.position);
				if (distance < 7f || Physics.CheckCapsule(candidate.position + Vector3.up * .35f, candidate.position + Vector3.up * 1.45f, .3f, 1 << 30, QueryTriggerInteraction.Ignore)) continue;
				var score = Mathf.Min(distance, 20f) + Random.value * 5f;
				if (score > farthest) { farthest = score; spawn = candidate; }
			}
			// With no usable point, it retries in 0.7 seconds without using up a pending spawn.
			if (!spawn) { nextSpawn = Time.time + 0.7f; return; }
			spawnCursor++;
			var enemy = ZombieSpawner.Create(content.zombiePrefab, spawn.position, spawn.rotation);
			SceneManager.MoveGameObjectToScene(enemy.gameObject, gameScene);
			enemy.name = "LanriRa / wave " + Wave + " zombie";
			// Puts every child on layer 30 so later spawn capsule checks see this zombie.
			foreach (var child in enemy.GetComponentsInChildren<Transform>()) child.gameObject.layer = 30;
			if (content.zombieMaterial) foreach (var renderer in enemy.GetComponentsInChildren<SkinnedMeshRenderer>()) renderer.sharedMaterial = content.zombieMaterial;
			enemy.targetOverride = player.transform;
			enemy.detectionRange = 100f;
			// Speed rises 0.045 per wave: wave 10 walks at 1.45, and from wave 20 on it stays at
			// the 1.9 cap.
			enemy.walkSpeed = Mathf.Min(1.9f, 1f + Wave * .045f);
			enemy.corpseLifetime = 12f;
			// Contact hits go through TakeDamage, so they are ignored whenever gameplay is not
			// active.
			enemy.ContactAttack = _ => TakeDamage(content.contactDamage);
			var pursuit = enemy.gameObject.AddComponent<LanriRaPursuit>();
			pursuit.target = player.transform;
			// The zombie navigates toward the pursuit component's waypoint rather than straight at
			// the player.
			enemy.NavigationTarget = pursuit.Waypoint;
			enemies.Add(enemy);
			PendingSpawns--;
			nextSpawn = Time.time + content.spawnInterval;
		}

		private void Update()
		{
			if (!terminal || !content || terminal.Root == null) return;
			// Rebuilds the UI if the terminal has swapped its root since the last Build.
			if (boundRoot != terminal.Root) Build();
			// Losing terminal focus mid-run pauses the game and frees the cursor.
			if (IsOpen && State == LanriRaState.Playing && !terminal.IsFocused) { State = LanriRaState.Paused; ReleaseCursor(); }
			foreach (var enemy in enemies) if (enemy && !enemy.IsDead) enemy.enabled = GameplayActive;
			if (GameplayActive)
			{
				// Spawns at most one enemy per frame, and only below the alive cap and after the
				// spawn timer.
				if (PendingSpawns > 0 && AliveCount < content.maximumAlive && Time.time >= nextSpawn) SpawnEnemy();
				// A wave is cleared when nothing is pending or alive; lastRewardedWave keeps this
				// block to once per wave.
				if (PendingSpawns == 0 && AliveCount == 0 && Wave > lastRewardedWave)
				{
					lastRewardedWave = Wave;
					// Adds in long and clamps to int.MaxValue, so a large balance cannot overflow
					// into negative credits.
					terminal.SetCredits((int)System.Math.Min(int.MaxValue, (long)terminal.Credits + content.waveReward));
					MoonThemedGame.Weather.MoonWeatherSystem.Active?.RecordCosmonautsWaveCleared(Wave);
					State = LanriRaState.Intermission;
					ReleaseCursor();
				}
			}
			damageFlash = Mathf.Max(0f, damageFlash - Time.unscaledDeltaTime);
			// The scanline sweep is drawn from time, so it needs a repaint each frame; Refresh
			// runs each frame to keep ammo and counts current.
			if (IsOpen) { scanlines.MarkDirtyRepaint(); Refresh(); }
			// While the settings menu blocks input, hover and clicks are not processed.
			if (GameSettingsMenu.BlockGameplayInput) return;
			var hasPointer = terminal.IsFocused && terminal.PointerActive && PcLogin.IsUnlocked(terminal);
			var pointer = terminal.PointerPosition;
			// The icon reacts only when no other app window or the route map is open.
			var interactionIdle = !(GetComponent<MoonThemedGame.Scavenger.ShopApp>()?.IsOpen ?? false) && !(GetComponent<MoonFinderApp>()?.IsOpen ?? false) && !(GetComponent<MoneyGetApp>()?.IsOpen ?? false) && !terminal.RouteMapOpen && !(GetComponent<MoonThemedGame.Scavenger.RepairMessagesApp>()?.IsOpen ?? false) && !(GetComponent<MoonThemedGame.Scavenger.SatelliteConsoleApp>()?.IsOpen ?? false);
			var hasHover = Purchased && !IsOpen && interactionIdle && hasPointer && icon.worldBound.Contains(pointer);
			icon.EnableInClassList("pointer-over", hasHover);
			foreach (var item in actions) item.visual.style.backgroundColor = hasPointer && item.visual.worldBound.Contains(pointer) ? new Color(1f, 1f, 1f, 0.14f) : Color.clear;
			object hovered = hasHover ? icon : null;
			// Later matching actions overwrite earlier ones, and the hover key is the element name
			// when it has one, so the hover sound fires once per element entered.
			if (IsOpen && hasPointer) foreach (var item in actions) if (item.visual.resolvedStyle.display != DisplayStyle.None && item.visual.worldBound.Contains(pointer)) hovered = string.IsNullOrEmpty(item.visual.name) ? item.visual : item.visual.name;
			GameAudio.Hover(this, hovered, Sound.Icon);
			if (hovered != null && hasPointer && Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame) GameAudio.Ui(Sound.Icon);
			if (!hasPointer || Mouse.current == null || !Mouse.current.leftButton.wasPressedThisFrame) return;
			if (hasHover) { SetOpen(true); return; }
			// Scans backwards so overlay buttons, added last and drawn on top, win over the
			// header; no button responds during play, including the header [X].
			if (IsOpen && State != LanriRaState.Playing) for (var index = actions.Count - 1; index >= 0; index--) if (actions[index].visual.resolvedStyle.display != DisplayStyle.None && actions[index].visual.worldBound.Contains(pointer)) { actions[index].action(); return; }
		}
		private void Primary()
		{
			// One button serves three states: resume a pause, continue after a cleared wave, or
			// start a new run.
			if (State == LanriRaState.Paused) { State = LanriRaState.Playing; CaptureCursor(); Refresh(); }
			else if (State == LanriRaState.Intermission) ContinueWave();
			else StartRun();
		}

		/// <summary>
		/// Elements ignore picking so UI Toolkit events never reach them; clicks are handled
		/// through the actions list instead.
		/// </summary>
		private VisualElement Box(string name, VisualElement parent)
		{ var element = new VisualElement { name = name, pickingMode = PickingMode.Ignore }; parent.Add(element); return element; }
		private Label Text(string name, int size, VisualElement parent)
		{ var label = new Label { name = name, pickingMode = PickingMode.Ignore }; label.style.fontSize = size; label.style.color = new Color(.87f, .94f, .89f); parent.Add(label); return label; }
		/// <summary>
		/// Registers the box in actions, so it becomes clickable through Update's hit-testing.
		/// </summary>
		private VisualElement ActionButton(string name, VisualElement parent, out Label text, System.Action action)
		{
			var box = Box(name, parent);
			box.style.paddingLeft = box.style.paddingRight = 14f;
			box.style.paddingTop = box.style.paddingBottom = 9f;
			text = Text(name + "-text", 19, box);
			actions.Add((box, action));
			return box;
		}

		/// <summary>
		/// Returns early without binding when the root has no desktop element, so Update tries
		/// again on the next frame.
		/// </summary>
		private void Build()
		{
			var desktop = terminal.Root.Q("desktop");
			if (desktop == null) return;
			icon?.RemoveFromHierarchy();
			window?.RemoveFromHierarchy();
			// Clears the old callbacks along with the detached elements, so only the new boxes are
			// hit-tested.
			actions.Clear();
			boundRoot = terminal.Root;
			icon = Box("lanrira", desktop);
			icon.AddToClassList("desktop-icon");
			icon.style.position = Position.Absolute;
			icon.style.left = 590f;
			icon.style.top = 330f;
			icon.style.width = 200f;
			var artwork = new Image { vectorImage = content.desktopIcon, tintColor = Color.white, scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore };
			artwork.AddToClassList("icon-image");
			icon.Add(artwork);
			iconName = Text("crazy-icon-name", 16, icon);
			iconName.AddToClassList("icon-label");
			window = Box("lanrira-window", desktop);
			window.style.position = Position.Absolute;
			window.style.left = 8f;
			window.style.top = 6f;
			window.style.width = terminal.assets.resolution.x - 16;
			window.style.height = terminal.assets.resolution.y - 12;
			window.style.backgroundColor = new Color(.009f, .015f, .014f);
			window.style.display = DisplayStyle.None;
			var header = Box("crazy-header", window);
			header.style.height = 38f;
			header.style.paddingLeft = 12f;
			header.style.flexDirection = FlexDirection.Row;
			header.style.alignItems = Align.Center;
			title = Text("crazy-title", 19, header);
			title.style.flexGrow = 1f;
			ActionButton("crazy-close", header, out var closeText, Close);
			closeText.text = "[X]";
			var viewport = Box("crazy-viewport", window);
			viewport.style.position = Position.Relative;
			// Matches the RenderTexture height from StartRun, so the game image is not stretched
			// vertically.
			viewport.style.height = terminal.assets.resolution.y - 102;
			viewport.style.marginLeft = viewport.style.marginRight = 8f;
			viewport.style.overflow = Overflow.Hidden;
			var image = new Image { name = "crazy-game-image", image = texture, scaleMode = ScaleMode.StretchToFill, pickingMode = PickingMode.Ignore };
			image.style.position = Position.Absolute;
			image.style.left = image.style.right = image.style.top = image.style.bottom = 0f;
			viewport.Add(image);
			scanlines = Box("crazy-crt-scanlines", viewport);
			scanlines.style.position = Position.Absolute;
			scanlines.style.left = scanlines.style.right = scanlines.style.top = scanlines.style.bottom = 0f;
			// Draws dark lines every 4 px, then a faint 20 px band moving down at 24 px per
			// second; the range runs from -12 to height+12, so the band enters and leaves off the
			// edges. With a 698 px viewport it repeats every 722 px, about 30 seconds.
			scanlines.generateVisualContent += context =>
			{
				var painter = context.painter2D; var rect = context.visualElement.contentRect;
				painter.strokeColor = new Color(0f, 0f, 0f, .2f); painter.lineWidth = 1f; painter.BeginPath();
				for (var y = 0f; y < rect.height; y += 4f) { painter.MoveTo(new Vector2(0f, y)); painter.LineTo(new Vector2(rect.width, y)); }
				painter.Stroke();
				var sweep = Mathf.Repeat(Time.unscaledTime * 24f, rect.height + 24f) - 12f;
				painter.lineWidth = 20f; painter.strokeColor = new Color(.65f, .95f, .8f, .045f); painter.BeginPath();
				painter.MoveTo(new Vector2(0f, sweep)); painter.LineTo(new Vector2(rect.width, sweep)); painter.Stroke();
			};
			var crosshair = Text("crazy-crosshair", 22, viewport);
			crosshair.text = "+";
			crosshair.style.position = Position.Absolute;
			crosshair.style.width = crosshair.style.height = 18f;
			// Centres the 18 px glyph in the viewport: half the game width minus half the glyph
			// width.
			crosshair.style.left = (terminal.assets.resolution.x - 32) * .5f - 9;
			crosshair.style.top = (terminal.assets.resolution.y - 102) * .5f - 9;
			crosshair.style.marginLeft = crosshair.style.marginRight = crosshair.style.marginTop = crosshair.style.marginBottom = 0f;
			crosshair.style.unityTextAlign = TextAnchor.MiddleCenter;
			crosshair.style.unityTextOutlineWidth = 1f; crosshair.style.unityTextOutlineColor = Color.black;
			waveLabel = Text("crazy-wave", 17, viewport); waveLabel.style.position = Position.Absolute; waveLabel.style.left = 14f; waveLabel.style.top = 10f;
			var health = Box("crazy-health", viewport);
			health.style.position = Position.Absolute; health.style.left = 14f; health.style.bottom = 12f; health.style.flexDirection = FlexDirection.Row;
			health.style.backgroundColor = new Color(0f, 0f, 0f, .7f); health.style.paddingLeft = health.style.paddingRight = 7f; health.style.paddingTop = health.style.paddingBottom = 3f;
			var healthIcon = new Image { vectorImage = content.healthIcon, tintColor = Color.white, scaleMode = ScaleMode.ScaleToFit };
			healthIcon.style.width = healthIcon.style.height = 24f;
			health.Add(healthIcon);
			hp = Text("crazy-hp", 22, health); hp.style.marginLeft = 8f;
			ammo = Text("crazy-ammo", 20, viewport); ammo.style.position = Position.Absolute; ammo.style.right = 14f; ammo.style.bottom = 12f;
			ammo.style.backgroundColor = new Color(0f, 0f, 0f, .7f); ammo.style.paddingLeft = ammo.style.paddingRight = 7f; ammo.style.paddingTop = ammo.style.paddingBottom = 3f;
			overlay = Box("crazy-overlay", viewport);
			overlay.style.position = Position.Absolute; overlay.style.left = overlay.style.right = overlay.style.top = overlay.style.bottom = 0f;
			overlay.style.backgroundColor = new Color(0f, 0f, 0f, .82f); overlay.style.alignItems = Align.Center; overlay.style.justifyContent = Justify.Center;
			banner = Text("crazy-banner", 29, overlay);
			message = Text("crazy-message", 17, overlay); message.style.marginTop = 14f; message.style.whiteSpace = WhiteSpace.Normal; message.style.maxWidth = 780f; message.style.unityTextAlign = TextAnchor.MiddleCenter;
			var primaryButton = ActionButton("crazy-primary", overlay, out primaryText, Primary);
			primaryButton.style.marginTop = 22f;
			ActionButton("crazy-exit", overlay, out exitText, Close);
			controls = Text("crazy-controls", 13, window);
			controls.style.marginLeft = 14f; controls.style.marginTop = 10f;
			Refresh();
		}

		private void Refresh()
		{
			// Does nothing until Build has created the elements.
			if (icon == null || !content) return;
			icon.style.display = Purchased ? DisplayStyle.Flex : DisplayStyle.None;
			iconName.text = content.Title;
			title.text = content.Title.ToUpperInvariant() + " [PALE HORSE ARCADE]";
			// Pads to three digits, e.g. 7 shows as "007".
			hp.text = Health.ToString("000");
			// Shows a full magazine when no run exists.
			ammo.text = player ? (player.Reloading ? T("RELOADING", "ПЕРЕЗАРЯДКА") : player.Ammo + " / 8") : "8 / 8";
			// The wave shows as at least 1 before any run, and the infected count includes spawns
			// still pending.
			waveLabel.text = T("WAVE ", "ВОЛНА ") + Mathf.Max(1, Wave) + "   [" + T("INFECTED ", "ЗАРАЖЁННЫЕ ") + (AliveCount + PendingSpawns) + "]";
			controls.text = T("WASD MOVE   LMB FIRE   RMB AIM   [R] RELOAD   [ESC] PAUSE", "WASD ДВИЖЕНИЕ   ЛКМ ОГОНЬ   ПКМ ПРИЦЕЛ   [R] ПЕРЕЗАРЯДКА   [ESC] ПАУЗА");
			overlay.style.display = State == LanriRaState.Playing ? DisplayStyle.None : DisplayStyle.Flex;
			window.Q("crazy-crosshair").style.display = State == LanriRaState.Playing ? DisplayStyle.Flex : DisplayStyle.None;
			// During a lockout only the exit button is offered.
			window.Q("crazy-primary").style.display = RetryRemaining > 0 ? DisplayStyle.None : DisplayStyle.Flex;
			banner.text = State == LanriRaState.Dead ? T("SIGNAL LOST", "СИГНАЛ ПОТЕРЯН") : State == LanriRaState.Intermission ? T("WAVE CLEARED", "ВОЛНА ЗАЧИЩЕНА") : State == LanriRaState.Paused ? T("PAUSED", "ПАУЗА") : content.Title.ToUpperInvariant();
			// The countdown is formatted as minutes and seconds, e.g. 125 seconds shows as
			// "02:05"; Ready and Dead without a lockout show no message.
			message.text = RetryRemaining > 0 ? T("Reconnect in ", "Повторный вход через ") + System.TimeSpan.FromSeconds(RetryRemaining).ToString(@"mm\:ss") + T(" real time", " реального времени") : State == LanriRaState.Intermission ? "+" + content.waveReward + T(" CREDITS TRANSFERRED. Continue when ready.", " КРЕДИТА НАЧИСЛЕНО. Продолжите, когда будете готовы.") : State == LanriRaState.Paused ? T("Your run is paused. Resume or return to the desktop.", "Игра приостановлена. Продолжите или вернитесь на рабочий стол.") : "";
			message.style.display = string.IsNullOrEmpty(message.text) ? DisplayStyle.None : DisplayStyle.Flex;
			primaryText.text = State == LanriRaState.Intermission ? T("[CONTINUE]", "[ПРОДОЛЖИТЬ]") : State == LanriRaState.Paused ? T("[RESUME]", "[ПРОДОЛЖИТЬ]") : T("[START GAME]", "[НАЧАТЬ ИГРУ]");
			exitText.text = T("[BACK TO DESKTOP]", "[НА РАБОЧИЙ СТОЛ]");
		}
	}
}

/*
 * Turns a menu scene into an interactive monitor: a floating terminal whose UI Toolkit screen is
 * rendered into a texture on the monitor's surface, a title overlay, and apples that drift around
 * and can be thrown. A static scene-load hook or Awake calls Initialize once. Initialize pauses
 * gameplay behaviours and builds the monitor panel, overlay, floating rig and apples; the camera
 * is posed before the apples are placed. Each frame, Update turns mouse and keyboard input into
 * power, focus, apple and button actions and advances the 0..1 focus and power-off blends.
 * LateUpdate then eases the camera between the overview and the close-up pose using that focus
 * value.
 */
using System;
using System.Collections.Generic;
using MoonThemedGame.Audio;
using MoonThemedGame.Interactions;
using MoonThemedGame.Weather;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace MoonThemedGame.Computer
{
    /// <summary>
    /// The large negative execution order makes Awake, and so Initialize, run before most other
    /// scripts in the scene.
    /// </summary>
    [DefaultExecutionOrder(-9000), DisallowMultipleComponent]
    public sealed class MainMenuController : MonoBehaviour
    {
        /// <summary>
        /// Distance in world units from the screen centre to the generated overview camera
        /// position; it is ignored when useAuthoredCamera is set.
        /// </summary>
        [Min(1)] public float overviewDistance = 3.1f;
        /// <summary>
        /// Seconds for a full focus blend from 0 to 1 or back. Update divides the frame time by
        /// this value, so 1.15 gives 1.15 s.
        /// </summary>
        [Min(0.1f)] public float focusDuration = 1.15f;
        [Range(20f, 70f)] public float overviewFov = 50f;

        public MainMenuAssets assets;
        public WeatherMonitorDisplay monitor;
        public Camera viewCamera;
        public Transform powerButton;
        public MeshRenderer[] floatingMonitorParts;
        public bool useAuthoredCamera;
        /// <summary>
        /// Used only when useAuthoredCamera is true, together with overviewEuler, which Initialize
        /// converts once into authoredRotation.
        /// </summary>
        public Vector3 overviewPosition;
        public Vector3 overviewEuler;
        /// <summary>
        /// Parent of every spawned apple. It stays null when there is no apple prefab, and
        /// TossApple checks for that.
        /// </summary>
        private Transform appleRoot;
        private int appleSequence;
        /// <summary>
        /// Upper bound for floatingApples. Once it is reached, TossApple recycles the oldest apple
        /// instead of spawning another.
        /// </summary>
        private const int MaximumFloatingApples = 6;
        private readonly Queue<MenuZeroGravity> floatingApples = new Queue<MenuZeroGravity>();
        /// <summary>
        /// Keyed by short ids such as "wake" or "language". Activate, ShowModes and Relocalize look
        /// buttons up by these keys, so every key must be added exactly once.
        /// </summary>
        private readonly Dictionary<string, Button> buttons = new Dictionary<string, Button>();
        private MeshRenderer surface;
        private Collider surfaceCollider;
        private Collider powerCollider;
        private InteractionOutline highlight;
        private Material originalMaterial;
        private Material screenMaterial;
        private RenderTexture display;
        private PanelSettings screenPanel;
        private PanelSettings overlayPanel;
        private VisualElement screenRoot;
        private VisualElement overlayRoot;
        private Label status;
        private Label hint;
        private MainMenuTitle title;
        private GameObject floatingRig;
        /// <summary>
        /// Screen centre, normal and up in the surface's local space. ApplyCamera turns them back
        /// into world space every frame so the close-up follows the floating surface.
        /// </summary>
        private Vector3 screenLocalCenter;
        private Vector3 screenLocalNormal;
        private Vector3 screenLocalUp;
        /// <summary>
        /// The world-space screen frame taken once in Initialize, before the monitor starts
        /// floating. The overview pose and the shake are built from it, so they do not bob with the
        /// monitor.
        /// </summary>
        private Vector3 anchorCenter;
        private Vector3 anchorNormal;
        private Vector3 anchorUp;
        private Vector3 anchorRight;
        private Vector2 screenSize;
        private Quaternion authoredRotation;
        /// <summary>
        /// Blend from 0 (overview) to 1 (close-up). It moves toward IsFocused at a rate of
        /// 1/focusDuration per second.
        /// </summary>
        private float focus;
        private float started;
        /// <summary>
        /// Blend from 0 (screen on) to 1 (screen off). It is written to the material's _PowerOff
        /// each frame and takes 0.65 s to go end to end.
        /// </summary>
        private float powerOff;
        private bool initialized;
        private bool modeSelection;
        /// <summary>
        /// Index into VisibleButtons for arrow-key navigation; -1 means no keyboard selection, and
        /// mouse hover decides highlighting.
        /// </summary>
        private int keyboardButton = -1;
        /// <summary>
        /// Vertical field of view at full focus. ApplyCamera also uses it to work out how far from
        /// the screen the close-up camera sits.
        /// </summary>
        private const float FocusFov = 38f;

        public static bool IsMenuScene =>
            SceneManager.GetActiveScene().name.Equals("MENU", StringComparison.OrdinalIgnoreCase);

        public static MainMenuController Active { get; private set; }

        public bool IsFocused { get; private set; }
        public bool IsLoading { get; private set; }
        public bool Powered { get; private set; } = true;
        public VisualElement ScreenRoot => screenRoot;
        public RenderTexture DisplayTexture => display;
        public MainMenuTitle Title => title;
        public float FocusAmount => focus;
        public int FloatingAppleCount => floatingApples.Count;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetState()
        {
            Active = null;
            SceneManager.sceneLoaded -= Loaded;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void WatchScenes()
        {
            // Removing before adding keeps exactly one Loaded handler attached, even if this runs
            // more than once.
            SceneManager.sceneLoaded -= Loaded;
            SceneManager.sceneLoaded += Loaded;
        }

        private static void Loaded(Scene scene, LoadSceneMode mode)
        {
            if (!IsMenuScene)
                return;

            // An existing controller in the loaded scene is reused. Otherwise an empty one is
            // created, which then looks up its assets, monitor and camera by itself.
            var controller = FindFirstObjectByType<MainMenuController>();
            if (!controller)
                controller = new GameObject("PALE HORSE / Main Menu").AddComponent<MainMenuController>();
            // Safe to call again even if Awake already ran, because Initialize returns early once
            // initialized is set.
            controller.Initialize();
        }

        private void Awake()
        {
            if (IsMenuScene)
                Initialize();
        }

        private void Start()
        {
            // Runs after every Awake in the scene, so MoonThemedGame behaviours that enabled
            // themselves after Initialize are switched off again.
            if (IsMenuScene)
                DisableGameplay();
        }

        public void Initialize()
        {
            if (initialized || !IsMenuScene)
                return;

            // Fields set in the Inspector take priority. Only missing references fall back to the
            // Resources asset or a scene search.
            assets = assets ? assets : Resources.Load<MainMenuAssets>("MainMenuAssets");
            monitor = monitor ? monitor : FindFirstObjectByType<WeatherMonitorDisplay>();
            if (!viewCamera && monitor)
            {
                // With no camera assigned, the camera nearest to the monitor is chosen. This
                // compares plain distance, not whether the camera can see the monitor.
                var best = float.MaxValue;
                foreach (var camera in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                {
                    var distance = Vector3.Distance(camera.transform.position, monitor.transform.position);
                    if (distance < best)
                    {
                        best = distance;
                        viewCamera = camera;
                    }
                }
            }

            // If anything required is missing, the method logs and returns before initialized is
            // set, so a later Awake or scene load can try again.
            if (!assets || !monitor || !monitor.assets || !viewCamera)
            {
                Debug.LogError("MENU requires MainMenuAssets, Smaller_monitor and a camera.", this);
                return;
            }

            initialized = true;
            Active = this;
            started = Time.unscaledTime;
            surface = monitor.screenRenderer;
            screenLocalCenter = monitor.screenCenter;
            screenLocalNormal = monitor.screenNormal;
            screenLocalUp = monitor.screenUp;
            screenSize = monitor.screenSize;
            // The screen frame is converted to world space here, before BuildFloatingMonitor
            // reparents and moves the surface. anchorRight is built from normal × up so the three
            // axes stay perpendicular.
            anchorCenter = surface.transform.TransformPoint(screenLocalCenter);
            anchorNormal = surface.transform.TransformDirection(screenLocalNormal).normalized;
            anchorUp = surface.transform.TransformDirection(screenLocalUp).normalized;
            anchorRight = Vector3.Cross(anchorNormal, anchorUp).normalized;
            authoredRotation = Quaternion.Euler(overviewEuler);

            DisableGameplay();
            // Only the chosen camera stays enabled. Audio listeners are limited to that camera's
            // object, and one is added if it has none, so exactly one listener remains.
            foreach (var camera in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                camera.enabled = camera == viewCamera;
            foreach (var listener in FindObjectsByType<AudioListener>(FindObjectsSortMode.None))
                listener.enabled = listener.gameObject == viewCamera.gameObject;
            if (!viewCamera.GetComponent<AudioListener>())
                viewCamera.gameObject.AddComponent<AudioListener>();
            // Every rigidbody is made kinematic with gravity off, so the scene stays still behind
            // the menu.
            foreach (var body in FindObjectsByType<Rigidbody>(FindObjectsSortMode.None))
            {
                body.isKinematic = true;
                body.useGravity = false;
            }

            // A MeshCollider using the screen mesh is required because TryScreenPoint reads
            // hit.textureCoord, which raycasts return only for mesh colliders.
            var meshCollider = surface.GetComponent<MeshCollider>();
            if (!meshCollider)
                meshCollider = surface.gameObject.AddComponent<MeshCollider>();
            meshCollider.sharedMesh = surface.GetComponent<MeshFilter>().sharedMesh;
            surfaceCollider = meshCollider;
            surfaceCollider.enabled = true;
            // This needs anchorCenter, set above, because the power button is searched for by
            // distance from the screen.
            ResolvePowerButton();
            // The camera has to be at its overview pose before BuildOverlay hands it to the title
            // and before BuildApples turns viewport points into world positions.
            ApplyCamera(0f, 0f);
            BuildMonitor();
            BuildOverlay();
            BuildFloatingMonitor();
            ApplyCamera(0f, 0f);
            BuildApples();
            // The handler subscribed here is removed in OnDestroy. The direct call fills in the
            // first set of texts.
            Loc.Changed += Relocalize;
            Relocalize();
            Time.timeScale = 1f;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        private void DisableGameplay()
        {
            foreach (var behaviour in FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
            {
                // These types keep running in the menu: audio, settings, console, the floating
                // motion, outlines and a few displays.
                if (behaviour == this || behaviour is GameAudio || behaviour is GameSettingsMenu ||
                    behaviour is DeveloperConsole || behaviour is MenuZeroGravity ||
                    behaviour is InteractionOutline || behaviour is Rendering.VisualStyleSwitcher ||
                    behaviour is Scavenger.RepairBayFogVolume || behaviour is ChargeMonitorDisplay)
                    continue;
                // Anything else is disabled only if it is a first-person controller or camera
                // effect, or its namespace starts with "MoonThemedGame"; a missing namespace
                // counts as empty. Unity and third-party components are left alone.
                if (!(behaviour is FirstPersonController) && !(behaviour is FirstPersonCameraEffects) &&
                    !(behaviour.GetType().Namespace ?? "").StartsWith("MoonThemedGame", StringComparison.Ordinal))
                    continue;
                behaviour.enabled = false;
            }
        }

        private void ResolvePowerButton()
        {
            if (!powerButton)
            {
                var best = float.MaxValue;
                // The fallback search picks the renderer nearest the screen, within 1.4 units,
                // that either uses a material named "RED" (any case) or has "red" in its object
                // name.
                foreach (var renderer in FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
                {
                    var name = renderer.name.ToLowerInvariant();
                    var red = false;
                    foreach (var material in renderer.sharedMaterials)
                        if (material && material.name.Equals("RED", StringComparison.OrdinalIgnoreCase)) red = true;
                    if (!red && !name.Contains("red")) continue;
                    var distance = Vector3.Distance(renderer.bounds.center, anchorCenter);
                    if (distance < best && distance < 1.4f) { best = distance; powerButton = renderer.transform; }
                }
            }
            if (!powerButton) return;
            powerCollider = powerButton.GetComponent<Collider>();
            // Without a collider the button could not be hit by Raycast in Update. A MeshCollider
            // is added only if the object has a mesh; otherwise the power button stays
            // unclickable.
            if (!powerCollider)
            {
                var filter = powerButton.GetComponent<MeshFilter>();
                if (filter && filter.sharedMesh)
                {
                    var collider = powerButton.gameObject.AddComponent<MeshCollider>();
                    collider.sharedMesh = filter.sharedMesh;
                    powerCollider = collider;
                }
            }
            if (powerCollider) powerCollider.enabled = true;
        }

        private void BuildMonitor()
        {
            var source = monitor.assets;
            // The 640×1080 texture is the panel's pixel space. AddButton's layout,
            // TryScreenPoint's mapping and the root size below all use these numbers.
            display = new RenderTexture(640, 1080, 0, RenderTextureFormat.ARGB32)
            {
                name = "MENU / live terminal",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            display.Create();

            // The original material is kept so OnDestroy can put it back. The copy gets the render
            // texture, so the shared source material is not changed.
            originalMaterial = surface.sharedMaterial;
            screenMaterial = new Material(source.screenMaterial) { name = "MENU / CRT" };
            screenMaterial.SetTexture("_BaseMap", display);
            if (screenMaterial.HasProperty("_WaveStrength")) screenMaterial.SetFloat("_WaveStrength", 0.00085f);
            if (screenMaterial.HasProperty("_PowerOff")) screenMaterial.SetFloat("_PowerOff", 0f);
            surface.sharedMaterial = screenMaterial;

            screenPanel = ScriptableObject.CreateInstance<PanelSettings>();
            screenPanel.themeStyleSheet = source.theme;
            screenPanel.targetTexture = display;
            screenPanel.scaleMode = PanelScaleMode.ConstantPixelSize;
            screenPanel.scale = 1f;
            screenPanel.clearColor = true;
            screenPanel.colorClearValue = Color.black;
            // Every real screen position maps far outside the panel, so the panel's own pointer
            // handling never sees the mouse. Hover and clicks are resolved in Update from
            // TryScreenPoint instead.
            screenPanel.SetScreenToPanelSpaceFunction(_ =>
                new Vector2(-10000f, -10000f));

            var host = new GameObject("Menu / monitor UI");
            host.transform.SetParent(transform, false);
            var document = host.AddComponent<UIDocument>();
            document.panelSettings = screenPanel;
            screenRoot = document.rootVisualElement;
            screenRoot.name = "main-menu-screen";
            screenRoot.style.width = 640f;
            screenRoot.style.height = 1080f;
            screenRoot.style.unityFontDefinition = FontDefinition.FromFont(source.font);
            screenRoot.styleSheets.Add(assets.screenStyle);
            screenRoot.AddToClassList("menu-screen");

            Text(screenRoot, "PALE.HORSE.BUILD_RUV", "menu-kicker");
            Text(screenRoot, "STATION 7", "menu-heading");
            // The first label with class "menu-heading" (STATION 7) is renamed so Relocalize can
            // find it by name.
            screenRoot.Q<Label>(null, "menu-heading").name = "menu-station";
            Text(screenRoot, "OPERATOR TERMINAL", "menu-subtitle").name = "menu-subtitle";
            AddButton("wake", () => ShowModes(true));
            AddButton("story", () => StartGame(StationGameMode.Story));
            AddButton("endless", () => StartGame(StationGameMode.Endless));
            AddButton("back", () => ShowModes(false));
            AddButton("settings", OpenSettings);
            AddButton("exit", RequestExit);
            // The language button is not created through AddButton. It has no "menu-action" class
            // and calls Loc.Toggle directly, but it is still registered under "language" so it
            // joins keyboard navigation and Activate.
            var language = new Button(Loc.Toggle) { name = "menu-language" };
            language.AddToClassList("menu-language");
            screenRoot.Add(language);
            buttons.Add("language", language);
            status = Text(screenRoot, "AWAITING OPERATOR _", "menu-status");
            Text(screenRoot, "ZERO-G [SYSTEM READY]", "menu-footer").name = "menu-footer";
            // The menu starts on the main list (wake, settings, exit, language), with the mode
            // buttons hidden.
            ShowModes(false);
        }

        /// <summary>
        /// Creates a label with one CSS class, adds it to the parent and returns it so callers can
        /// rename it or keep a reference.
        /// </summary>
        private static Label Text(VisualElement parent, string text, string css)
        {
            var label = new Label(text);
            label.AddToClassList(css);
            parent.Add(label);
            return label;
        }

        private void AddButton(string id, Action action)
        {
            var button = new Button(action) { name = "menu-" + id };
            button.AddToClassList("menu-action");
            screenRoot.Add(button);
            // Dictionary.Add throws on a duplicate id, so each id may be registered only once.
            buttons.Add(id, button);
            if (id == "story" || id == "endless" || id == "back") button.style.fontSize = 32;
        }

        private void BuildOverlay()
        {
            overlayPanel = ScriptableObject.CreateInstance<PanelSettings>();
            overlayPanel.themeStyleSheet = monitor.assets.theme;
            // The overlay scales from a 1280×800 reference. match 0.5 blends evenly between width
            // and height scaling.
            overlayPanel.scaleMode = PanelScaleMode.ScaleWithScreenSize;
            overlayPanel.referenceResolution = new Vector2Int(1280, 800);
            overlayPanel.match = 0.5f;
            var host = new GameObject("Menu / independent title overlay");
            host.transform.SetParent(transform, false);
            var document = host.AddComponent<UIDocument>();
            document.panelSettings = overlayPanel;
            // A sorting order of 5 draws this document above documents with a lower order. The
            // root ignores picking, so clicks pass through to the world-space handling in Update.
            document.sortingOrder = 5f;
            overlayRoot = document.rootVisualElement;
            overlayRoot.style.flexGrow = 1f;
            overlayRoot.pickingMode = PickingMode.Ignore;
            overlayRoot.style.unityFontDefinition =
                FontDefinition.FromFont(monitor.assets.font);
            title = new MainMenuTitle(overlayRoot, transform, viewCamera, assets);
            hint = new Label { pickingMode = PickingMode.Ignore };
            hint.style.position = Position.Absolute;
            hint.style.left = Length.Percent(6f);
            hint.style.bottom = 28;
            hint.style.fontSize = 13;
            hint.style.color = new Color(0.73f, 0.8f, 0.73f);
            overlayRoot.Add(hint);
        }

        private void BuildFloatingMonitor()
        {
            floatingRig = new GameObject("Menu / floating smaller monitor");
            // The rig is placed at the screen centre before parenting with worldPositionStays, so
            // the floating motion pivots around the screen.
            floatingRig.transform.position = anchorCenter;
            floatingRig.transform.SetParent(transform, true);
            // The HashSet stops a part from being reparented or outlined twice when it is both
            // discovered and the surface or power button.
            var children = new HashSet<Transform> { surface.transform };
            if (floatingMonitorParts == null || floatingMonitorParts.Length == 0)
            {
                // With no parts assigned, renderers named "Cube" or "Cylinder.001" within 1.5
                // units of the screen are collected and cached into floatingMonitorParts.
                var discovered = new List<MeshRenderer>();
                foreach (var renderer in FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
                    if ((renderer.name == "Cube" || renderer.name == "Cylinder.001") &&
                        Vector3.Distance(renderer.bounds.center, anchorCenter) < 1.5f)
                        discovered.Add(renderer);
                floatingMonitorParts = discovered.ToArray();
            }
            if (powerButton) children.Add(powerButton);
            if (floatingMonitorParts != null)
                foreach (var part in floatingMonitorParts)
                    if (part) children.Add(part.transform);
            // worldPositionStays keeps each part where it is, so only MenuZeroGravity on the rig
            // moves the group afterwards.
            foreach (var child in children) child.SetParent(floatingRig.transform, true);
            var motion = floatingRig.AddComponent<MenuZeroGravity>();
            motion.amplitude = 0.012f;
            motion.rotationAmplitude = 0.32f;
            motion.phase = 0.7f;

            highlight = surface.GetComponent<InteractionOutline>();
            if (!highlight) highlight = surface.gameObject.AddComponent<InteractionOutline>();
            // The outline targets every mesh renderer on the reparented parts. PointerOverMonitor
            // uses the same list to detect clicks on the monitor body.
            var targets = new List<MeshRenderer>();
            foreach (var child in children)
            {
                var renderer = child.GetComponent<MeshRenderer>();
                if (renderer) targets.Add(renderer);
            }
            highlight.targets = targets.ToArray();
            highlight.widthPixels = 2f;
            highlight.outlineColor = new Color(0.78f, 0.95f, 0.8f);
        }

        private void BuildApples()
        {
            if (!assets.applePrefab) return;
            var root = new GameObject("Menu / drifting apples");
            root.transform.SetParent(transform, false);
            // The root stays inactive while the apples are created, so each apple's
            // MenuZeroGravity has its fields set before its Awake and OnEnable run on activation.
            root.SetActive(false);
            appleRoot = root.transform;
            // Viewport coordinates (x, y in 0..1, z as distance from the camera). For example,
            // (0.08, 0.31, 2.3) lands near the lower left, 2.3 units in front of the camera.
            Vector3[] points = { new Vector3(0.08f, 0.31f, 2.3f), new Vector3(0.87f, 0.79f, 2.8f), new Vector3(0.84f, 0.20f, 2.5f) };
            for (var i = 0; i < points.Length; i++)
                CreateApple(viewCamera.ViewportToWorldPoint(points[i]), assets.appleDiameter + i * 0.065f);
            root.SetActive(true);
        }

        private MenuZeroGravity CreateApple(Vector3 position, float diameter)
        {
            var instance = Instantiate(assets.applePrefab, appleRoot);
            instance.name = "Menu Floating Apple " + (++appleSequence);
            // The prefab's own scripts, colliders and physics are switched off, so only the
            // MenuZeroGravity added below moves the apple.
            foreach (var script in instance.GetComponentsInChildren<MonoBehaviour>()) script.enabled = false;
            foreach (var collider in instance.GetComponentsInChildren<Collider>()) collider.enabled = false;
            foreach (var body in instance.GetComponentsInChildren<Rigidbody>())
            {
                body.isKinematic = true;
                body.useGravity = false;
            }
            var renderer = instance.GetComponentInChildren<Renderer>();
            // An apple with no renderer cannot be sized, so it is destroyed and null is returned.
            // Callers must handle that, and nothing is queued.
            if (!renderer) { Destroy(instance); return null; }
            var size = renderer.bounds.size;
            // Scales so the largest bounds dimension equals the diameter. For example, bounds of
            // 0.2 and a diameter of 0.1 halve the scale. The 0.001 floor avoids dividing by zero.
            instance.transform.localScale *= diameter / Mathf.Max(0.001f, Mathf.Max(size.x, Mathf.Max(size.y, size.z)));
            instance.transform.position = position;
            var motion = instance.AddComponent<MenuZeroGravity>();
            motion.amplitude = 0.055f;
            motion.rotationAmplitude = 5f;
            // appleSequence was already incremented above, so each apple gets a phase 2.1 apart
            // and the apples bob out of step.
            motion.phase = appleSequence * 2.1f;
            motion.spin = new Vector3(4f, 6f, 3f);
            floatingApples.Enqueue(motion);
            return motion;
        }

        private bool PointerOverMonitor(Ray ray)
        {
            if (!highlight) return false;
            foreach (var target in highlight.targets)
            {
                if (!target) continue;
                // The ray is moved into each target's local space and tested against its local
                // bounding box. This is a box test, not a mesh test, so the area around the
                // monitor's shape also counts.
                var local = new Ray(target.transform.InverseTransformPoint(ray.origin),
                    target.transform.InverseTransformVector(ray.direction));
                if (target.localBounds.IntersectRay(local)) return true;
            }
            return false;
        }

        private void TossApple(Ray ray)
        {
            if (!appleRoot || !assets.applePrefab) return;
            // Apples start from a fixed point in camera space: 0.2 right, 0.23 down and 0.72
            // forward.
            var origin = viewCamera.transform.position +
                viewCamera.transform.rotation * new Vector3(0.2f, -0.23f, 0.72f);
            // Once six apples exist, the oldest is taken from the front and put back at the end,
            // so the queue keeps its size and cycles through the apples.
            var reuse = floatingApples.Count >= MaximumFloatingApples;
            var apple = reuse ? floatingApples.Dequeue() : CreateApple(origin, assets.appleDiameter);
            if (!apple) return;
            if (reuse) floatingApples.Enqueue(apple);
            // The target is 3.2–3.8 units along the pointer ray, and the velocity is 1.05 times
            // the offset from the origin to that point.
            var target = ray.GetPoint(UnityEngine.Random.Range(3.2f, 3.8f));
            var velocity = (target - origin) * 1.05f;
            apple.spin = new Vector3(UnityEngine.Random.Range(-24f, 24f),
                UnityEngine.Random.Range(20f, 45f), UnityEngine.Random.Range(-18f, 18f));
            apple.Toss(origin, UnityEngine.Random.rotation, velocity, reuse);
            GameAudio.Ui(Sound.AppleThrow);
        }

        private void Update()
        {
            if (!initialized) return;
            // While the settings menu blocks input or a scene is loading, clicks and keys are
            // ignored. The blends and the title still animate.
            var blocked = GameSettingsMenu.BlockGameplayInput || IsLoading;
            var mouse = Mouse.current;
            var keyboard = Keyboard.current;
            // Without a mouse, the pointer is placed far off-screen so no raycast or hover test
            // can hit.
            var pointer = mouse != null ? mouse.position.ReadValue() : new Vector2(-10000f, -10000f);
            var pressed = !blocked && mouse != null && mouse.leftButton.wasPressedThisFrame;
            // The frame time is capped at 0.05 s, so a long frame cannot jump the blends. For
            // example, a 0.2 s hitch advances powerOff by at most 0.05/0.65 ≈ 0.077.
            var delta = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            powerOff = Mathf.MoveTowards(powerOff, Powered ? 0f : 1f, delta / 0.65f);
            if (screenMaterial.HasProperty("_PowerOff"))
                screenMaterial.SetFloat("_PowerOff", powerOff);
            focus = Mathf.MoveTowards(focus, IsFocused ? 1f : 0f, delta / Mathf.Max(0.1f, focusDuration));

            if (!blocked && keyboard != null && keyboard.escapeKey.wasPressedThisFrame && IsFocused)
            {
                // Escape steps back one level: first from the mode list to the main list, then out
                // of focus.
                if (modeSelection) ShowModes(false); else SetFocused(false);
            }

            if (!blocked && viewCamera)
            {
                // Any mouse movement gives highlighting back to the mouse by clearing the keyboard
                // selection.
                if (mouse != null && mouse.delta.ReadValue().sqrMagnitude > 0f) keyboardButton = -1;
                var screenRay = viewCamera.ScreenPointToRay(pointer);
                var overPower = powerCollider && powerCollider.Raycast(screenRay, out _, 20f);
                var overScreen = TryScreenPoint(pointer, out var normalized);
                highlight.SetHighlighted(overScreen || overPower);
                hint.text = overPower ? (Loc.Russian ? "[ЛКМ] " + (Powered ? "ВЫКЛЮЧИТЬ ЭКРАН" : "ВКЛЮЧИТЬ ЭКРАН")
                    : "[LMB] " + (Powered ? "POWER OFF" : "POWER ON")) :
                    IsFocused ? (Loc.Russian ? "[ESC] НАЗАД" : "[ESC] BACK") :
                    (Loc.Russian ? "[ЛКМ] ТЕРМИНАЛ" : "[LMB] TERMINAL");

                // The checks run in priority order: power button, then focusing the screen, then
                // throwing an apple from empty space. Only when none of these apply, and the
                // screen is on, focused and nearly settled (focus > 0.97), do the buttons respond.
                if (pressed && overPower) TogglePower();
                else if (pressed && overScreen && !IsFocused) SetFocused(true);
                else if (pressed && !overScreen && !PointerOverMonitor(screenRay)) TossApple(screenRay);
                else if (Powered && powerOff < 0.02f && IsFocused && focus > 0.97f)
                {
                    var index = 0;
                    string hoveredId = null;
                    var visible = VisibleButtons();
                    foreach (var item in visible)
                    {
                        var entryHovered = overScreen && item.Value.worldBound.Contains(normalized);
                        // A keyboard selection overrides mouse hover for the highlight class. A
                        // click still activates whichever button the mouse is over.
                        item.Value.EnableInClassList("is-hovered", keyboardButton >= 0 ? index == keyboardButton : entryHovered);
                        if (entryHovered || (keyboardButton >= 0 && index == keyboardButton)) hoveredId = item.Key;
                        if (pressed && entryHovered) Activate(item.Key);
                        index++;
                    }
                    GameAudio.Hover(this, hoveredId, Sound.MenuHover);
                    // Arrow keys wrap around the visible list. With 4 buttons and no selection,
                    // Down selects 0 and Up selects 3. From 3, Down gives (3+1)%4 = 0; from 0, Up
                    // adds 3, giving 3.
                    if (keyboard != null && (keyboard.downArrowKey.wasPressedThisFrame || keyboard.upArrowKey.wasPressedThisFrame))
                        keyboardButton = keyboardButton < 0
                            ? (keyboard.downArrowKey.wasPressedThisFrame ? 0 : visible.Count - 1)
                            : (keyboardButton + (keyboard.downArrowKey.wasPressedThisFrame ? 1 : visible.Count - 1)) % visible.Count;
                    if (keyboard != null && keyboard.enterKey.wasPressedThisFrame && keyboardButton >= 0)
                    {
                        var activeIndex = 0;
                        // Enter activates the button at keyboardButton, counting in the same order
                        // that VisibleButtons returned.
                        foreach (var item in visible)
                            if (activeIndex++ == keyboardButton) { Activate(item.Key); break; }
                    }
                }
            }
            else if (highlight) highlight.SetHighlighted(false);

            var animationTime = Time.unscaledTime - started;
            title.Animate(pointer, !blocked && mouse != null, pressed, focus, delta, animationTime);
            // The title overlay is hidden while the settings menu is open.
            overlayRoot.style.opacity = GameSettingsMenu.IsOpen ? 0f : 1f;
            // The cursor glyph blinks once per second: " _" for the first half of each second and
            // blank for the second half.
            if (status != null) status.text = IsLoading ? (Loc.Russian ? "ПРОБУЖДЕНИЕ..." : "WAKING UP...") : (Loc.Russian ? "ОЖИДАНИЕ ОПЕРАТОРА" : "AWAITING OPERATOR") + (Mathf.Repeat(animationTime, 1f) < 0.5f ? " _" : "  ");
        }

        private void LateUpdate()
        {
            // Runs after Update so the camera uses the focus value from this frame.
            if (initialized) ApplyCamera(focus, Time.unscaledTime - started);
        }

        private void ApplyCamera(float amount, float time)
        {
            // SmoothStep eases the blend at both ends.
            var t = Mathf.SmoothStep(0f, 1f, amount);
            var halfHeight = Mathf.Tan(overviewFov * 0.5f * Mathf.Deg2Rad);
            // The generated overview sits overviewDistance out along the screen normal, shifted
            // along anchorRight by 47% of the view's half-width at that distance. With 3.1, 50°
            // and 16:9, that is 3.1 × tan 25° × 1.78 × 0.47 ≈ 1.21 units, so the monitor appears
            // off centre.
            var from = useAuthoredCamera ? overviewPosition :
                anchorCenter + anchorNormal * overviewDistance +
                anchorRight * (overviewDistance * halfHeight * viewCamera.aspect * 0.47f);
            var fromRotation = useAuthoredCamera ? authoredRotation :
                Quaternion.LookRotation(-anchorNormal, anchorUp);
            // The close-up distance makes the screen fit FocusFov in both height and width, plus
            // 36% margin. For a 0.4×0.3 screen at 16:9: height needs 0.3/0.689 ≈ 0.436, width
            // needs 0.4/(0.689×1.78) ≈ 0.327, so the distance is 0.436 × 1.36 ≈ 0.59.
            var distance = Mathf.Max(screenSize.y / (2f * Mathf.Tan(FocusFov * 0.5f * Mathf.Deg2Rad)),
                screenSize.x / (2f * Mathf.Tan(FocusFov * 0.5f * Mathf.Deg2Rad) * viewCamera.aspect)) * 1.36f;
            // The close-up target is recomputed from the floating surface each frame, so the
            // focused camera follows its motion while the overview stays fixed.
            var center = surface.transform.TransformPoint(screenLocalCenter);
            var normal = surface.transform.TransformDirection(screenLocalNormal).normalized;
            var up = surface.transform.TransformDirection(screenLocalUp).normalized;
            var to = center + normal * distance;
            // The shake fades to 20% of its size at full focus (1 − 0.8t) and is off entirely when
            // the comfort setting disables camera shake.
            var shakeOffset = ComfortSettings.CameraShake
                ? (anchorRight * Mathf.Sin(time * .37f) * 0.012f +
                    anchorUp * Mathf.Sin(time * .51f) * 0.009f) *
                    (1f - t * .8f)
                : Vector3.zero;
            viewCamera.transform.SetPositionAndRotation(Vector3.Lerp(from, to, t) + shakeOffset,
                Quaternion.Slerp(fromRotation, Quaternion.LookRotation(-normal, up), t) *
                (ComfortSettings.CameraShake ? Quaternion.Euler(Mathf.Sin(time * .42f) * .12f,
                    Mathf.Cos(time * .31f) * .15f, Mathf.Sin(time * .27f) * .08f) : Quaternion.identity));
            viewCamera.fieldOfView = Mathf.Lerp(overviewFov, FocusFov, t);
            // A small near clip plane keeps the close-up from clipping the screen.
            viewCamera.nearClipPlane = 0.03f;
        }

        public bool TryScreenPoint(Vector2 pointer, out Vector2 point)
        {
            point = default;
            if (!surfaceCollider || !viewCamera) return false;
            var ray = viewCamera.ScreenPointToRay(pointer);
            // Hits where the ray points the same way as the screen normal (dot ≥ 0) are rejected,
            // so the back of the monitor does not count.
            if (!surfaceCollider.Raycast(ray, out var hit, 20f) ||
                Vector3.Dot(ray.direction, surface.transform.TransformDirection(screenLocalNormal)) >= 0f)
                return false;
            var uv = PcMonitorTerminal.WarpUV(hit.textureCoord, Time.time, screenMaterial);
            // UV maps to panel pixels with y flipped. For example, uv (0.5, 0.25) becomes (320,
            // 810). The point is filled in even when the function returns false for UV outside
            // 0..1.
            point = new Vector2(uv.x * 640f, (1f - uv.y) * 1080f);
            return uv.x >= 0f && uv.x <= 1f && uv.y >= 0f && uv.y <= 1f;
        }

        public void SetFocused(bool value)
        {
            // Focus cannot change while loading, and cannot be turned on while unpowered.
            // Unfocusing while unpowered is allowed.
            if (IsLoading || (value && !Powered)) return;
            IsFocused = value;
            // Clearing the keyboard selection and all hover classes means no stale highlight
            // carries over to the next time the screen is focused.
            keyboardButton = -1;
            foreach (var button in buttons.Values)
                button.RemoveFromClassList("is-hovered");
        }

        public void TogglePower()
        {
            // The click sound plays even while loading, when the toggle itself is ignored.
            GameAudio.Ui(Sound.Button);
            if (IsLoading) return;
            Powered = !Powered;
            // Materials without _PowerOff cannot fade, so their base map is swapped to a black
            // texture instead. Otherwise Update fades _PowerOff.
            if (!screenMaterial.HasProperty("_PowerOff")) screenMaterial.SetTexture("_BaseMap", Powered ? display : Texture2D.blackTexture);
            // Turning the power off also drops focus, which sends the camera back to the overview.
            if (!Powered) SetFocused(false);
        }

        public void Activate(string id)
        {
            GameAudio.Ui(Sound.Icon);
            // The click sound plays even when the action is refused. An unknown id does nothing.
            if (!Powered || IsLoading) return;
            switch (id)
            {
                case "wake": ShowModes(true); break;
                case "story": StartGame(StationGameMode.Story); break;
                case "endless": StartGame(StationGameMode.Endless); break;
                case "back": ShowModes(false); break;
                case "settings": OpenSettings(); break;
                case "exit": RequestExit(); break;
                case "language": Loc.Toggle(); break;
            }
        }

        private List<KeyValuePair<string, Button>> VisibleButtons()
        {
            var visible = new List<KeyValuePair<string, Button>>();
            foreach (var item in buttons)
                if (item.Value.enabledSelf && item.Value.style.display.value != DisplayStyle.None)
                    visible.Add(item);
            return visible;
        }

        public void ShowModes(bool visible)
        {
            modeSelection = visible;
            // The button set changes here, so any keyboard index would point at a different
            // button; it is cleared.
            keyboardButton = -1;
            foreach (var item in buttons)
            {
                var mode = item.Key == "story" || item.Key == "endless" || item.Key == "back";
                // The language button is always shown. The mode buttons are shown only on the mode
                // list, and every other button only on the main list.
                item.Value.style.display = item.Key == "language" || mode == visible ?
                    DisplayStyle.Flex : DisplayStyle.None;
            }
            // Endless mode is re-checked every time the lists switch, so its enabled state follows
            // StationRun.EndlessUnlocked.
            if (buttons.ContainsKey("endless")) buttons["endless"].SetEnabled(StationRun.EndlessUnlocked);
        }

        public void OpenSettings()
        {
            var settings = FindFirstObjectByType<GameSettingsMenu>();
            if (settings) settings.Open();
        }

        public void RequestExit()
        {
            var settings = FindFirstObjectByType<GameSettingsMenu>();
            // Without a settings menu in the scene, an exit request does nothing.
            if (!settings) return;
            settings.Open();
            settings.RequestQuit();
        }

        public void StartGame() => StartGame(StationGameMode.Story);

        public void StartGame(StationGameMode mode)
        {
            if (IsLoading || !Powered) return;
            // The scene must be in the build's scene list, or the method logs and stays on the
            // menu.
            if (!Application.CanStreamedLevelBeLoaded(assets.gameplayScene))
            {
                Debug.LogError("Add " + assets.gameplayScene + " to the build scene list.", this);
                return;
            }
            // If StationRun refuses the mode, nothing else changes and the menu stays usable.
            if (!StationRun.Select(mode)) return;
            IsLoading = true;
            // Disabling every button also drops them from VisibleButtons, so keyboard input has
            // nothing left to act on while loading.
            foreach (var button in buttons.Values) button.SetEnabled(false);
            OperatorWakeUp.Request(assets.gameplayScene);
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            Time.timeScale = 1f;
            SceneManager.LoadSceneAsync(assets.gameplayScene);
        }

        private void Relocalize()
        {
            // Loc.Changed may fire before BuildMonitor has created the screen. The buttons
            // dictionary and named labels exist only after that.
            if (screenRoot == null) return;
            buttons["wake"].text = Loc.Russian ? "ПРОСНУТЬСЯ" : "WAKE UP";
            buttons["settings"].text = Loc.Russian ? "НАСТРОЙКИ" : "SETTINGS";
            buttons["exit"].text = Loc.Russian ? "ВЫХОД" : "EXIT";
            buttons["language"].text = Loc.Russian ? "ЯЗЫК  [RU / EN]" : "LANGUAGE  [EN / RU]";
            buttons["story"].text = Loc.Russian ? "СЮЖЕТНЫЙ РЕЖИМ" : "STORY MODE";
            // The endless label carries a locked suffix until StationRun.EndlessUnlocked is true.
            buttons["endless"].text = (Loc.Russian ? "БЕСКОНЕЧНЫЙ РЕЖИМ" : "ENDLESS MODE") + (StationRun.EndlessUnlocked ? "" : Loc.Russian ? " [ЗАКРЫТО]" : " [LOCKED]");
            buttons["back"].text = Loc.Russian ? "НАЗАД" : "BACK";
            screenRoot.Q<Label>("menu-station").text = Loc.Russian ? "СТАНЦИЯ 7" : "STATION 7";
            screenRoot.Q<Label>("menu-subtitle").text = Loc.Russian ? "ТЕРМИНАЛ ОПЕРАТОРА" : "OPERATOR TERMINAL";
            screenRoot.Q<Label>("menu-footer").text = Loc.Russian ? "НЕВЕСОМОСТЬ [СИСТЕМА ГОТОВА]" : "ZERO-G [SYSTEM READY]";
            title?.Relocalize();
        }

        private void OnDestroy()
        {
            // Unsubscribing stops Loc.Changed from calling into a destroyed controller.
            Loc.Changed -= Relocalize;
            if (Active == this) Active = null;
            title?.Dispose();
            // The original material is restored only while the surface still uses this
            // controller's copy, so a material set by someone else is left in place.
            if (surface && surface.sharedMaterial == screenMaterial) surface.sharedMaterial = originalMaterial;
            if (screenMaterial) Destroy(screenMaterial);
            if (screenPanel) Destroy(screenPanel);
            if (overlayPanel) Destroy(overlayPanel);
            // The render texture is released before it is destroyed, to free its GPU memory.
            if (display) { display.Release(); Destroy(display); }
        }
    }
}

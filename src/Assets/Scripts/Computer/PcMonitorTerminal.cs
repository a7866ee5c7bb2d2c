/*
 * Renders a UI Toolkit desktop into a RenderTexture and shows it through a per-instance copy of
 * the screen material. It turns rays that hit the screen collider into panel pixel coordinates by
 * applying WarpUV, which reads curvature and wave values from that material. While unfocused,
 * Update aims with the screen centre, and the Interact command calls Focus. Focus saves the camera
 * pose, field of view and cursor state, disables the player controller and eases the camera in
 * front of the screen. While focused, the mouse drives a drawn cursor and icon hover classes, and
 * Escape calls Back. BuildDisplay must run before pointer or credit display work, and OnDisable
 * tears it all down.
 */
using System.Collections;
using MoonThemedGame.Audio;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace MoonThemedGame.Computer
{
    /// Wires the imported PC asset into a CRT: an offscreen UI Toolkit panel, a render-texture
    /// material, mesh UV warping, and explicit projected pointer input.
    [DisallowMultipleComponent]
    public sealed class PcMonitorTerminal : MonoBehaviour
    {
        public PcMonitorAssets assets;
        public MeshRenderer screenRenderer;
        public MeshCollider screenCollider;

        /// <summary>
        /// Local-space point on the screen face; Focus places the camera out along the normal from
        /// here.
        /// </summary>
        public Vector3 screenCenter;
        /// Outward direction of the flat facing.
        public Vector3 screenNormal = Vector3.back;
        /// <summary>
        /// Local-space up direction of the screen, used as the up vector of the focused camera
        /// rotation.
        /// </summary>
        public Vector3 screenUp = Vector3.up;
        /// <summary>
        /// Width and height of the visible face, used directly as distances when Focus fits the
        /// whole face inside FocusFov.
        /// </summary>
        public Vector2 screenSize = new Vector2(1.7f, 0.9f);

        public TerminalLanguage language = TerminalLanguage.English;
        /// <summary>
        /// SetCredits clamps this at zero; it is stored even when the balance label cannot be
        /// updated.
        /// </summary>
        [SerializeField, Min(0)] int credits = 20;
        /// <summary>
        /// Ray length for aiming while unfocused; once focused, TryGetPanelPosition uses 100
        /// instead.
        /// </summary>
        [Min(1f)] public float interactionDistance = 5f;
        [Tooltip("Seconds the camera takes to move into the screen and back.")]
        [Min(0f)] public float focusDuration = 0.9f;
        [Min(1f)] public float aimDotSize = 6f;
        /// <summary>
        /// Target value of the material's _HoverHighlight while the screen is aimed at and not
        /// focused.
        /// </summary>
        [Range(0f, 2f)] public float hoverHighlight = 0.85f;

        RenderTexture display;
        Material material;
        PanelSettings panelSettings;
        GameObject uiHost;
        UIDocument document;
        VisualElement root, cursor;
        VisualElement[] icons;
        Catalog catalog;

        /// <summary>
        /// hovering is true only while SetPointer has hidden the OS cursor; previousCursorVisible
        /// is the visibility HidePointer restores.
        /// </summary>
        bool hovering, previousCursorVisible;
        bool focused;
        Camera focusedCamera;
        Vector3 previousPosition;
        Quaternion previousRotation;
        float previousFov;
        CursorLockMode previousLock;
        /// <summary>
        /// Cursor visibility restored when the exit transition finishes.
        /// </summary>
        bool focusCursorVisible;
        bool aimed;
        Behaviour playerController;
        /// <summary>
        /// transition runs from 0 (saved pose) to 1 (focus pose); transitionDirection is +1 while
        /// entering, -1 while leaving and 0 when idle.
        /// </summary>
        float transition;
        int transitionDirection;
        Vector3 focusPosition;
        Quaternion focusRotation;
        /// <summary>
        /// Serves both as the focused field of view and as the angle used to fit the screen in
        /// Focus.
        /// </summary>
        const float FocusFov = 42f;
        Coroutine creditFeedback;
        Label creditGain;
        /// <summary>
        /// Sum of gains shown by the "+N CR" label; it keeps growing while repeated gains restart
        /// the animation.
        /// </summary>
        int pendingCreditGain;

        public RenderTexture DisplayTexture => display;
        public Material ScreenMaterial => material;
        public bool IsFocused => focused;
        public bool IsTransitioning => transitionDirection != 0;
        public bool IsAimed => aimed;
        public string HoveredIcon { get; private set; }
        public VisualElement Root => root;
        public bool PointerActive { get; private set; }
        public Vector2 PointerPosition { get; private set; }
        public int Credits => credits;
        /// <summary>
        /// False when no RoutePlannerApp is attached.
        /// </summary>
        public bool RouteMapOpen => GetComponent<RoutePlannerApp>()?.IsOpen == true;

        /// <summary>
        /// Only builds in play mode, so edit-mode enabling creates no hidden objects.
        /// </summary>
        void OnEnable() { if (Application.isPlaying) BuildDisplay(); }

        /// <summary>
        /// Returns at once if a display already exists or if assets or renderer are missing, so
        /// repeated calls build only once.
        /// </summary>
        public void BuildDisplay()
        {
            if (display || !assets || !screenRenderer) return;
            // A null catalog makes Text return each key unchanged.
            catalog = assets.translations ? JsonUtility.FromJson<Catalog>(assets.translations.text) : null;
            // HideAndDontSave keeps the generated texture out of the scene and out of saves;
            // OnDisable releases it.
            display = new RenderTexture(assets.resolution.x, assets.resolution.y, 24, RenderTextureFormat.ARGB32) { name = "PC MONITOR / live desktop", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            display.Create();
            material = new Material(assets.screenMaterial) { name = "PC MONITOR / CRT (instance)", hideFlags = HideFlags.HideAndDontSave };
            // The UI texture becomes the base map of the material copy, so the imported material
            // asset is not modified.
            material.SetTexture("_BaseMap", display);
            screenRenderer.sharedMaterial = material;

            panelSettings = ScriptableObject.CreateInstance<PanelSettings>();
            panelSettings.name = "PC MONITOR / offscreen panel";
            panelSettings.hideFlags = HideFlags.HideAndDontSave;
            panelSettings.themeStyleSheet = assets.theme;
            panelSettings.targetTexture = display;
            panelSettings.scaleMode = PanelScaleMode.ConstantPixelSize;
            panelSettings.scale = 1f;
            panelSettings.clearColor = true;
            panelSettings.colorClearValue = new Color(0.006f, 0.009f, 0.012f, 1f);
            // Every real screen position maps far outside the panel, so the panel's own pointer
            // handling never hits anything; the cursor is driven only through SetPointer.
            panelSettings.SetScreenToPanelSpaceFunction(_ => new Vector2(-10000, -10000));

            uiHost = new GameObject("PC MONITOR / UI surface") { hideFlags = HideFlags.HideAndDontSave };
            uiHost.transform.SetParent(transform, false);
            document = uiHost.AddComponent<UIDocument>();
            document.panelSettings = panelSettings;
            document.visualTreeAsset = assets.layout;
            root = document.rootVisualElement;
            // Sizing the root to the texture resolution makes the pixel coordinates from
            // TryGetPanelPosition line up with element bounds.
            root.style.width = assets.resolution.x;
            root.style.height = assets.resolution.y;
            root.style.unityFontDefinition = FontDefinition.FromFont(assets.font);
            root.styleSheets.Add(assets.styleSheet);

            // Each named Image must exist in the layout, since SetIcon uses the query result
            // without a null check.
            SetIcon("shop-image", assets.shopIcon);
            SetIcon("scavenger-image", assets.scavengerIcon);
            SetIcon("messages-image", assets.messagesIcon);
            SetIcon("credit-image", assets.coinIcon);
            SetIcon("screen-cursor", assets.cursorIcon);
            cursor = root.Q("screen-cursor");
            // The drawn cursor stays hidden until SetPointer, and ignoring picking keeps it out of
            // the panel's hit testing.
            cursor.style.display = DisplayStyle.None;
            cursor.pickingMode = PickingMode.Ignore;
            // The element names of these three become the values of HoveredIcon.
            icons = new[] { root.Q("shop"), root.Q("scavenger"), root.Q("messages") };

            ApplyLanguage();
            // Runs after root exists so the balance label is filled; the value is not larger than
            // itself, so it is written at once with no animation.
            SetCredits(credits);
            if (!TryGetComponent<MoonFinderApp>(out _)) gameObject.AddComponent<MoonFinderApp>();
            if (!TryGetComponent<MoneyGetApp>(out _)) gameObject.AddComponent<MoneyGetApp>();
            if (!TryGetComponent<LanriRaApp>(out _)) gameObject.AddComponent<LanriRaApp>();
            // The live Route Planner lives only on the Operator Monitor console.
            if (gameObject.scene.name == "Operator" && !TryGetComponent<RoutePlannerApp>(out _))
                gameObject.AddComponent<RoutePlannerApp>();
        }

        /// <summary>
        /// Raising the balance animates it; lowering it or setting the same value writes it at
        /// once. For example, from 20, SetCredits(25) adds 5 to the pending gain and counts up from
        /// 20; if SetCredits(30) arrives while the label shows 23, the pending gain becomes 10 and
        /// counting restarts from 23.
        /// </summary>
        public void SetCredits(int amount)
        {
            int previous = credits;
            credits = Mathf.Max(0, amount);
            var balance = root?.Q<Label>("credit-value");
            if (balance == null) return;
            // Only one animation may run; stopping it before either branch keeps it from
            // overwriting the new value.
            if (creditFeedback != null) { StopCoroutine(creditFeedback); creditFeedback = null; }
            if (credits > previous)
            {
                pendingCreditGain += credits - previous;
                // Starting from the displayed number lets an interrupted count continue smoothly
                // instead of jumping back.
                var shownBefore = int.TryParse(balance.text, out var parsed) ? parsed : previous;
                creditFeedback = StartCoroutine(AnimateCredits(balance, shownBefore));
            }
            else
            {
                balance.text = credits.ToString(System.Globalization.CultureInfo.InvariantCulture);
                pendingCreditGain = 0;
                if (creditGain != null) creditGain.style.display = DisplayStyle.None;
                balance.style.color = StyleKeyword.Null;
            }
        }

        /// <summary>
        /// Creates the gain label lazily, then runs for 1.5 unscaled seconds so it still plays when
        /// time scale is zero. The number eases to the balance within 0.45 s, since SmoothStep
        /// clamps its input. The tint fades to white over 1.2 s, and the gain label stays fully
        /// opaque until 0.8 s, then fades to zero at 1.5 s.
        /// </summary>
        IEnumerator AnimateCredits(Label balance, int from)
        {
            if (creditGain == null)
            {
                creditGain = new Label { name = "credit-gain", pickingMode = PickingMode.Ignore };
                creditGain.style.fontSize = 22;
                creditGain.style.unityTextAlign = TextAnchor.MiddleCenter;
                creditGain.style.color = new Color(1f, 0.86f, 0.49f);
                // Absolute placement 24 pixels below the bottom of the balance's parent keeps the
                // label from shifting the layout.
                balance.parent.Add(creditGain);
                creditGain.style.position = Position.Absolute;
                creditGain.style.left = 0; creditGain.style.right = 0; creditGain.style.bottom = -24;
            }
            creditGain.text = "+" + pendingCreditGain + " CR";
            creditGain.style.display = DisplayStyle.Flex;
            var start = Time.unscaledTime;
            // Ends early if OnDisable clears root.
            while (root != null && Time.unscaledTime - start < 1.5f)
            {
                var t = Time.unscaledTime - start;
                balance.text = Mathf.RoundToInt(Mathf.Lerp(from, credits, Mathf.SmoothStep(0f, 1f, t / 0.45f))).ToString(System.Globalization.CultureInfo.InvariantCulture);
                balance.style.color = Color.Lerp(new Color(1f, 0.93f, 0.7f), Color.white, Mathf.Clamp01(t / 1.2f));
                creditGain.style.opacity = Mathf.Clamp01((1.5f - t) / 0.7f);
                yield return null;
            }
            // Writes the exact final value, since rounding during the loop may stop short of it.
            balance.text = credits.ToString(System.Globalization.CultureInfo.InvariantCulture);
            balance.style.color = StyleKeyword.Null;
            creditGain.style.display = DisplayStyle.None;
            pendingCreditGain = 0;
            creditFeedback = null;
        }

        void SetIcon(string name, VectorImage icon)
        {
            var image = root.Q<Image>(name);
            image.vectorImage = icon;
            image.scaleMode = ScaleMode.ScaleToFit;
            image.tintColor = Color.white;
        }

        /// <summary>
        /// Linear search returning the first matching key; Russian picks the ru text and any other
        /// language the en text.
        /// </summary>
        string Text(string key)
        {
            if (catalog?.entries != null)
                foreach (var entry in catalog.entries) if (entry.key == key) return language == TerminalLanguage.Russian ? entry.ru : entry.en;
            return key;
        }

        public void SetLanguage(TerminalLanguage value) { language = value; ApplyLanguage(); }

        /// <summary>
        /// A label's viewDataKey doubles as its translation key; labels without one keep their
        /// text.
        /// </summary>
        void ApplyLanguage()
        {
            if (root == null) return;
            foreach (var label in root.Query<Label>().ToList())
                if (!string.IsNullOrEmpty(label.viewDataKey)) label.text = Text(label.viewDataKey);
        }

        void Update()
        {
            if (StationStoryFlow.IsBlocking) return;
            if (MoonThemedGame.Interactions.DeveloperConsole.BlockGameplayInput) return;
            if (!Application.isPlaying || root == null) return;
            bool pressed = false;
            bool escaped = false;
            // With no mouse device, the pointer stays at the screen centre.
            Vector2 mouse = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            Vector2 center = mouse;
            if (Keyboard.current != null)
            {
                pressed = MoonThemedGame.Interactions.GameControls.Pressed(MoonThemedGame.Interactions.GameCommand.Interact);
                escaped = Keyboard.current.escapeKey.wasPressedThisFrame;
            }
            if (Mouse.current != null) mouse = Mouse.current.position.ReadValue();
            // Cleared every frame, so OnGUI and UpdateHighlight only see aiming confirmed this
            // frame.
            aimed = false;
            // During a camera move, input is ignored; only the highlight fades and the move
            // advances.
            if (IsTransitioning)
            {
                UpdateHighlight();
                AdvanceTransition();
                return;
            }
            // The saved camera is kept while focused, so a change of Camera.main does not redirect
            // the pointer.
            Camera camera = focusedCamera ? focusedCamera : Camera.main;
            if (focused)
            {
                UpdateHighlight();
                if (escaped)
                {
                    Back();
                    return;
                }
                // While LanriRaApp reports active gameplay, the desktop pointer is hidden and the
                // OS cursor is locked every frame.
                var crazy = GetComponent<LanriRaApp>();
                if (crazy?.GameplayActive == true)
                {
                    HidePointer();
                    Cursor.lockState = CursorLockMode.Locked;
                    Cursor.visible = false;
                    return;
                }
                if (camera && TryGetPanelPosition(camera, mouse, out Vector2 point)) SetPointer(point);
                else HidePointer();
                return;
            }
            HidePointer();
            // When a PlayerInteractor manages this camera and an enabled TerminalInteractable is
            // attached, aiming and Focus are left to that path, and aimed stays false.
            if (MoonThemedGame.Interactions.PlayerInteractor.Manages(camera) && TryGetComponent(out MoonThemedGame.Interactions.TerminalInteractable listed) && listed.isActiveAndEnabled) return;
            // Aiming uses the screen centre, not the mouse.
            aimed = camera && TryGetPanelPosition(camera, center, out _);
            UpdateHighlight();
            if (aimed && pressed) Focus();
        }

        /// <summary>
        /// Draws the aim dot at the screen centre only while aiming without focus.
        /// </summary>
        void OnGUI()
        {
            if (!aimed || focused) return;
            float size = aimDotSize;
            Color old = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, 0.9f);
            GUI.DrawTexture(new Rect((Screen.width - size) * 0.5f, (Screen.height - size) * 0.5f, size, size), DotTexture);
            GUI.color = old;
        }

        static Texture2D dotTexture;
        /// <summary>
        /// Builds a 32 by 32 white disc once and caches it in a static field. Alpha is 16 minus the
        /// pixel's distance from the centre, clamped: pixels within 15 are opaque, there is a
        /// one-pixel soft edge, and a corner pixel, about 21.9 away, is clear.
        /// </summary>
        static Texture2D DotTexture
        {
            get
            {
                if (dotTexture) return dotTexture;
                dotTexture = new Texture2D(32, 32, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear };
                for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
                {
                    float distance = new Vector2(x + 0.5f - 16f, y + 0.5f - 16f).magnitude;
                    dotTexture.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(16f - distance)));
                }
                dotTexture.Apply();
                return dotTexture;
            }
        }

        /// <summary>
        /// Returns false when the collider or material is missing, on a miss, a hit from behind, or
        /// a warped UV outside 0 to 1.
        /// </summary>
        public bool TryGetPanelPosition(Camera camera, Vector2 screenPoint, out Vector2 panelPoint)
        {
            panelPoint = default;
            if (!screenCollider || !material) return false;
            Ray ray = camera.ScreenPointToRay(screenPoint);
            if (!screenCollider.Raycast(ray, out RaycastHit hit, focused ? 100f : interactionDistance)) return false;
            // Auto-generated mesh backfaces must never count as aiming.
            if (Vector3.Dot(ray.direction, transform.TransformDirection(screenNormal)) >= 0f) return false;
            // Applies the same warp with Time.time, so the hit point matches the distorted image.
            Vector2 uv = WarpUV(hit.textureCoord, Time.time, material);
            if (uv.x < 0f || uv.x > 1f || uv.y < 0f || uv.y > 1f) return false;
            // Flips V because UV starts at the bottom while panel coordinates start at the top:
            // with a 1024 by 768 resolution, UV (0.25, 0.75) gives (256, 192).
            panelPoint = new Vector2(uv.x * assets.resolution.x, (1f - uv.y) * assets.resolution.y);
            return true;
        }

        /// <summary>
        /// Maps UV to -1..1 and scales it outward by 1 + curvature times squared radius, then adds
        /// a horizontal wobble and a vertical drift that depend on time. With curvature 0.1, the
        /// corner (1, 1) has squared radius 2, a scale of 1.2, and warps to 1.1, which
        /// TryGetPanelPosition rejects.
        /// </summary>
        public static Vector2 WarpUV(Vector2 uv, float time, Material screen)
        {
            var technicalUV = uv * 2f - Vector2.one;
            uv = Vector2.one * 0.5f + technicalUV * (1f + screen.GetFloat("_Curvature") * technicalUV.sqrMagnitude) * 0.5f;
            float speed = screen.GetFloat("_WaveSpeed");
            uv.x += (Mathf.Sin(uv.y * 52f + time * speed) + 0.35f * Mathf.Sin(uv.y * 121f - time * speed * 0.63f)) * screen.GetFloat("_WaveStrength");
            uv.y += Mathf.Sin(time * 0.83f + uv.x * 7f) * screen.GetFloat("_VerticalDrift");
            return uv;
        }

        public void SetPointer(Vector2 point)
        {
            if (root == null) return;
            // Hides the OS cursor only on first entry and records its earlier visibility for
            // HidePointer.
            if (!hovering) { previousCursorVisible = Cursor.visible; Cursor.visible = false; hovering = true; }
            cursor.style.display = DisplayStyle.Flex;
            PointerActive = true;
            PointerPosition = point;
            // Keeps the cursor element's top-left at least 20 pixels from the right edge and 30
            // from the bottom.
            cursor.style.left = Mathf.Clamp(point.x, 0f, assets.resolution.x - 20f);
            cursor.style.top = Mathf.Clamp(point.y, 0f, assets.resolution.y - 30f);
            HoveredIcon = null;
            // While the route map or LanriRaApp is open, no desktop icon counts as hovered.
            bool overlay = RouteMapOpen || GetComponent<LanriRaApp>()?.IsOpen == true;
            foreach (var icon in icons)
            {
                bool over = !overlay && icon.worldBound.Contains(point);
                icon.EnableInClassList("pointer-over", over);
                if (over) HoveredIcon = icon.name;
            }
            // The pointer passes over the small desktop icons constantly; a soft, low
            // blip tells the player which one is under it. Listening-only, not a command.
            GameAudio.Hover(this, focused ? HoveredIcon : null, Sound.Icon);
            // A click sound plays only while focused with an icon under the pointer.
            if (focused && HoveredIcon != null && Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame)
                GameAudio.Ui(Sound.Icon);
        }

        /// <summary>
        /// Works before BuildDisplay because every UI reference is checked for null; cursor
        /// visibility is restored only if SetPointer hid it.
        /// </summary>
        public void HidePointer()
        {
            if (cursor != null) cursor.style.display = DisplayStyle.None;
            PointerActive = false;
            if (icons != null)
                foreach (var icon in icons) icon.RemoveFromClassList("pointer-over");
            HoveredIcon = null;
            if (!hovering) return;
            Cursor.visible = previousCursorVisible;
            hovering = false;
        }

        /// <summary>
        /// Ignored while story flow blocks, when already focused, or with no main camera.
        /// </summary>
        public void Focus(bool instant = false)
        {
            if (StationStoryFlow.IsBlocking) return;
            if (focused || !Camera.main) return;
            focusedCamera = Camera.main;
            focusedCamera.GetComponentInParent<FirstPersonCameraEffects>()?.ResetWeaponMotion();
            previousPosition = focusedCamera.transform.position;
            previousRotation = focusedCamera.transform.rotation;
            previousFov = focusedCamera.fieldOfView;
            previousLock = Cursor.lockState;
            SuspendPlayer(focusedCamera);
            // When SetPointer has hidden the cursor, the visibility it stored is used instead of
            // the current one.
            focusCursorVisible = hovering ? previousCursorVisible : Cursor.visible;
            // Uses the distance at which the height or the width fills FocusFov, whichever is
            // larger, plus 20 percent. With 0.9 by 1.7 and aspect 16:9: tan 21° is about 0.384,
            // height needs 1.17, width needs 1.25, so the distance is about 1.49.
            float half = Mathf.Tan(FocusFov * 0.5f * Mathf.Deg2Rad);
            float distanceForHeight = screenSize.y / (2f * half);
            float distanceForWidth = screenSize.x / (2f * half * focusedCamera.aspect);
            float distance = Mathf.Max(distanceForHeight, distanceForWidth) * 1.2f;
            Vector3 normal = transform.TransformDirection(screenNormal).normalized;
            Vector3 up = transform.TransformDirection(screenUp).normalized;
            focusPosition = transform.TransformPoint(screenCenter) + normal * distance;
            // Looks back along the outward normal, straight at the face.
            focusRotation = Quaternion.LookRotation(-normal, up);
            focused = true;
            transition = 0f;
            transitionDirection = 1;
            if (instant || focusDuration <= 0f)
            {
                transition = 1f;
                FinishTransition();
            }
        }

        public void Back()
        {
            // Ignored while the camera is moving. Apps are checked in a fixed order, and only the
            // first open one is closed or handled per press.
            if (!focused || IsTransitioning) return;
            // Back peels one application layer before the whole monitor focus releases.
            RoutePlannerApp route = GetComponent<RoutePlannerApp>();
            if (route && route.IsOpen) { route.Close(); return; }
            LanriRaApp crazy = GetComponent<LanriRaApp>();
            if (crazy && crazy.IsOpen) { crazy.HandleBack(); return; }
            MoneyGetApp money = GetComponent<MoneyGetApp>();
            if (money && money.IsOpen) { money.Close(); return; }
            MoonFinderApp moon = GetComponent<MoonFinderApp>();
            if (moon && moon.IsOpen) { moon.Close(); return; }
            MoonThemedGame.Scavenger.ShopApp shop = GetComponent<MoonThemedGame.Scavenger.ShopApp>();
            if (shop && shop.IsOpen) { shop.Close(); return; }
            MoonThemedGame.Scavenger.RepairMessagesApp messages = GetComponent<MoonThemedGame.Scavenger.RepairMessagesApp>();
            if (messages && messages.IsOpen) { messages.Close(); return; }
            MoonThemedGame.Scavenger.SatelliteConsoleApp scanner = GetComponent<MoonThemedGame.Scavenger.SatelliteConsoleApp>();
            if (scanner && scanner.IsOpen) { scanner.Close(); return; }
            ExitFocus();
        }

        /// <summary>
        /// Closes only the route planner and LanriRaApp directly before the camera returns.
        /// </summary>
        public void ExitFocus(bool instant = false)
        {
            if (!focused) return;
            GetComponent<RoutePlannerApp>()?.Close();
            GetComponent<LanriRaApp>()?.Close();
            HidePointer();
            transitionDirection = -1;
            // Without a saved camera there is no pose to animate, so the exit finishes at once.
            if (instant || focusDuration <= 0f || !focusedCamera)
            {
                transition = 0f;
                FinishTransition();
            }
        }

        /// <summary>
        /// Uses scaled deltaTime: with focusDuration 0.9 at 60 frames per second, each frame adds
        /// about 0.0185, so the move takes about 54 frames.
        /// </summary>
        void AdvanceTransition()
        {
            transition = Mathf.Clamp01(transition + transitionDirection * Time.deltaTime / focusDuration);
            ApplyCameraPose();
            // A finished exit returns camera, CRT light and Player control together.
            if (transitionDirection > 0 ? transition >= 1f : transition <= 0f) FinishTransition();
        }

        void ApplyCameraPose()
        {
            if (!focusedCamera) return;
            // Smoothstep easing; because both directions use the same saved start pose, the exit
            // retraces the entry.
            float eased = transition * transition * (3f - 2f * transition);
            Vector3 position = Vector3.Lerp(previousPosition, focusPosition, eased)
                + Vector3.down * Mathf.Sin(eased * Mathf.PI) * 0.06f;
            focusedCamera.transform.SetPositionAndRotation(position, Quaternion.Slerp(previousRotation, focusRotation, eased));
            focusedCamera.fieldOfView = Mathf.Lerp(previousFov, FocusFov, eased);
        }

        void FinishTransition()
        {
            ApplyCameraPose();
            // On entry, the cursor is freed and shown for the desktop pointer.
            if (transitionDirection > 0)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            else
            {
                Cursor.lockState = previousLock;
                Cursor.visible = focusCursorVisible;
                focusedCamera = null;
                focused = false;
                ResumePlayer();
            }
            transitionDirection = 0;
        }

        /// <summary>
        /// Prefers a controller above the camera, otherwise any in the scene, and remembers it only
        /// if it was enabled, so ResumePlayer never enables one that was already off.
        /// </summary>
        void SuspendPlayer(Camera camera)
        {
            var active = camera.GetComponentInParent<FirstPersonController>();
            if (!active) active = Object.FindAnyObjectByType<FirstPersonController>();
            playerController = active && active.enabled ? active : null;
            if (!playerController) return;
            playerController.enabled = false;
            Cursor.visible = false;
        }

        void ResumePlayer()
        {
            if (playerController) playerController.enabled = true;
            playerController = null;
        }

        void UpdateHighlight()
        {
            if (!material) return;
            float target = aimed && !focused ? hoverHighlight : 0f;
            // Moves at 5 units per unscaled second, so going from 0 to 0.85 takes about 0.17 s.
            material.SetFloat("_HoverHighlight", Mathf.MoveTowards(material.GetFloat("_HoverHighlight"), target, Time.unscaledDeltaTime * 5f));
        }

        void OnDisable()
        {
            if (creditFeedback != null) StopCoroutine(creditFeedback);
            creditFeedback = null; creditGain = null; pendingCreditGain = 0;
            // Exiting instantly restores camera, cursor and player control before the UI objects
            // are destroyed.
            ExitFocus(true);
            HidePointer();
            // The imported mesh material is shared and may be a saved asset; restore
            // the original before destroying only this scene's RenderTexture instance.
            if (screenRenderer && assets && screenRenderer.sharedMaterial == material) screenRenderer.sharedMaterial = assets.screenMaterial;
            if (uiHost) Destroy(uiHost);
            if (panelSettings) Destroy(panelSettings);
            if (material) Destroy(material);
            if (display) { display.Release(); Destroy(display); }
            // Clearing display lets BuildDisplay rebuild everything on the next OnEnable.
            display = null; material = null; root = null;
        }

        /// <summary>
        /// One catalog row for JsonUtility: a key with English and Russian text.
        /// </summary>
        [System.Serializable]
        sealed class Entry
        {
            public string key;
            public string en;
            public string ru;
        }

        /// <summary>
        /// Root JSON shape expected by JsonUtility: an object with an entries array.
        /// </summary>
        [System.Serializable]
        sealed class Catalog
        {
            public Entry[] entries;
        }
    }
}

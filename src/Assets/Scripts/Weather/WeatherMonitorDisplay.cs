/*
 * Renders a live weather readout into a RenderTexture through an offscreen UI Toolkit panel and
 * shows it on the screen mesh through a copied material; as an Interactable, it also flies the
 * main camera up to that screen and back. BuildDisplay runs on enable outside the menu scene and
 * sets root, which Update, CanInteract and Refresh all depend on. Update refreshes the text each
 * frame from MoonWeatherSystem.Active and then drives the camera: Interact records the camera's
 * pose and sets direction to 1, Escape sets it to -1, and Advance eases between the two poses
 * until the player gets control again. OnDisable returns the camera, restores the screen's
 * material and destroys what BuildDisplay made.
 */
using MoonThemedGame.Computer;
using MoonThemedGame.Interactions;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace MoonThemedGame.Weather
{
    /// <summary>
    /// The weather CRT ("Smaller_monitor"). In Operator it draws an offscreen UI Toolkit panel on its screen with the
    /// current weather and the next conditions from MoonWeatherSystem; E brings the camera up to the screen and Esc
    /// steps back. In MENU the main menu borrows its screen geometry and assets and draws its own panel there.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class WeatherMonitorDisplay : Interactable
    {
        public MoonWeatherAssets assets;
        /// <summary>
        /// Gets the copied CRT material and, if it has no collider, a MeshCollider built from its
        /// MeshFilter's mesh.
        /// </summary>
        public MeshRenderer screenRenderer;
        /// <summary>Centre, outward normal and up of the flat screen, in the local space of screenRenderer.</summary>
        public Vector3 screenCenter;
        /// <summary>
        /// By default the screen faces its local -Z; Interact places the camera out along this
        /// direction.
        /// </summary>
        public Vector3 screenNormal = Vector3.back;
        public Vector3 screenUp = Vector3.up;
        /// <summary>Width and height of the screen in world units.</summary>
        public Vector2 screenSize = new Vector2(0.34f, 0.58f);
        [Tooltip("Seconds the camera takes to move up to the screen and back.")]
        [Min(0f)] public float focusDuration = 0.8f;

        /// <summary>
        /// The camera's field of view at the screen, also used to work out how far from the screen
        /// the camera stops.
        /// </summary>
        private const float FocusFov = 40f;
        private RenderTexture display;
        private Material material, originalMaterial;
        private PanelSettings panel;
        private GameObject uiHost;
        private VisualElement root;
        private Camera view;
        private FirstPersonController player;
        /// <summary>
        /// The camera pose at Interact time and the pose in front of the screen; Advance blends
        /// between them.
        /// </summary>
        private Vector3 previousPosition, focusPosition;
        private Quaternion previousRotation, focusRotation;
        /// <summary>
        /// transition runs from 0 at the recorded pose to 1 at the screen.
        /// </summary>
        private float previousFov, transition;
        /// <summary>
        /// direction is +1 moving in, -1 moving out and 0 at rest; at rest while focused, Update
        /// waits for Escape.
        /// </summary>
        private int direction;

        public bool IsFocused { get; private set; }
        public override string Prompt => "E — View weather";

        private void OnEnable()
        {
            // Nothing is built in edit mode or in the menu scene, so root stays null there.
            if (Application.isPlaying && !MainMenuController.IsMenuScene) BuildDisplay();
        }

        private void BuildDisplay()
        {
            // Builds once; missing assets, layout or renderer leave root null, and the monitor
            // then stays inert and cannot be used.
            if (display || !assets || !assets.layout || !screenRenderer) return;
            display = new RenderTexture(assets.resolution.x, assets.resolution.y, 0, RenderTextureFormat.ARGB32)
            {
                name = "WEATHER MONITOR / live forecast",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            display.Create();
            // Kept so that OnDisable can put it back.
            originalMaterial = screenRenderer.sharedMaterial;
            // A copy, so that setting _BaseMap leaves the asset's own material untouched.
            material = new Material(assets.screenMaterial) { name = "WEATHER MONITOR / CRT (instance)" };
            material.SetTexture("_BaseMap", display);
            screenRenderer.sharedMaterial = material;
            // The screen is what the operator aims at.
            if (!screenRenderer.GetComponent<Collider>())
                screenRenderer.gameObject.AddComponent<MeshCollider>().sharedMesh = screenRenderer.GetComponent<MeshFilter>().sharedMesh;

            panel = ScriptableObject.CreateInstance<PanelSettings>();
            panel.name = "WEATHER MONITOR / offscreen panel";
            panel.themeStyleSheet = assets.theme;
            panel.targetTexture = display;
            // One UI pixel per texture pixel, so the layout is laid out at assets.resolution.
            panel.scaleMode = PanelScaleMode.ConstantPixelSize;
            panel.scale = 1f;
            panel.clearColor = true;
            panel.colorClearValue = new Color(0.006f, 0.01f, 0.012f, 1f);
            // Maps every screen point far outside the panel, so the pointer never hits this UI; it
            // only displays.
            panel.SetScreenToPanelSpaceFunction(_ => new Vector2(-10000f, -10000f));

            uiHost = new GameObject("WEATHER MONITOR / UI surface");
            uiHost.transform.SetParent(transform, false);
            var document = uiHost.AddComponent<UIDocument>();
            document.panelSettings = panel;
            document.visualTreeAsset = assets.layout;
            root = document.rootVisualElement;
            // The root is sized to the texture, so the layout fills it exactly.
            root.style.width = assets.resolution.x;
            root.style.height = assets.resolution.y;
            root.style.unityFontDefinition = FontDefinition.FromFont(assets.font);
            root.styleSheets.Add(assets.styleSheet);
            Refresh();
        }

        /// <summary>
        /// Also false during the move back, because IsFocused stays true until the camera has
        /// returned.
        /// </summary>
        public override bool CanInteract(Camera camera) => base.CanInteract(camera) && root != null && !IsFocused;

        public override void Interact()
        {
            view = Camera.main;
            // Without a main camera nothing is recorded and IsFocused stays false.
            if (!view) return;
            view.GetComponentInParent<FirstPersonCameraEffects>()?.ResetWeaponMotion();
            previousPosition = view.transform.position;
            previousRotation = view.transform.rotation;
            previousFov = view.fieldOfView;
            player = view.GetComponentInParent<FirstPersonController>();
            // Switched off so that the controller does not fight the camera move; Advance turns it
            // back on once the camera has returned.
            if (player) player.enabled = false;
            Transform screen = screenRenderer.transform;
            Vector3 normal = screen.TransformDirection(screenNormal).normalized;
            Vector3 up = screen.TransformDirection(screenUp).normalized;
            float half = Mathf.Tan(FocusFov * 0.5f * Mathf.Deg2Rad);
            // Backs off far enough to fit the screen's height and width in a 40° view, with 15%
            // margin: tan 20° ≈ 0.364, so the default 0.58 height needs 0.797, the 0.34 width at
            // 16:9 needs 0.263, and the camera stops 0.917 away.
            float distance = Mathf.Max(screenSize.y / (2f * half), screenSize.x / (2f * half * view.aspect)) * 1.15f;
            focusPosition = screen.TransformPoint(screenCenter) + normal * distance;
            // Looks back into the screen along the normal, keeping screenUp as the camera's up.
            focusRotation = Quaternion.LookRotation(-normal, up);
            IsFocused = true;
            // transition keeps its value; after a full return it is 0 again.
            direction = 1;
        }

        private void Update()
        {
            if (root == null) return;
            // Runs every frame, focused or not, so the countdowns stay live.
            Refresh();
            if (!IsFocused) return;
            // Escape is read only once the move in has finished, and not while the developer
            // console takes the input.
            if (direction != 0) Advance();
            else if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame && !DeveloperConsole.BlockGameplayInput) direction = -1;
        }

        /// <summary>Moves the camera to the screen or back; the player gets control again once it is back.</summary>
        private void Advance()
        {
            // Steps by deltaTime/focusDuration within 0–1: 0.8 s at 60 fps adds about 0.021 per
            // frame, about 48 frames in all; a duration of 0 jumps straight to 1 or 0.
            transition = focusDuration > 0f ? Mathf.Clamp01(transition + direction * Time.deltaTime / focusDuration) : Mathf.Clamp01(direction);
            // Smoothstep, so the move starts and ends slowly: t = 0.25 gives 0.156.
            float eased = transition * transition * (3f - 2f * transition);
            // If the camera is gone, the pose is skipped but the state below still finishes.
            if (view)
            {
                view.transform.SetPositionAndRotation(Vector3.Lerp(previousPosition, focusPosition, eased), Quaternion.Slerp(previousRotation, focusRotation, eased));
                view.fieldOfView = Mathf.Lerp(previousFov, FocusFov, eased);
            }
            // Reaching 1 stops there and waits for Escape; reaching 0 ends focus and hands control
            // back.
            if (direction > 0 && transition >= 1f) direction = 0;
            else if (direction < 0 && transition <= 0f)
            {
                direction = 0;
                IsFocused = false;
                if (player) player.enabled = true;
                player = null;
                view = null;
            }
        }

        private void Refresh()
        {
            // With no active weather system, the last text stays on screen.
            var weather = MoonWeatherSystem.Active;
            if (!weather) return;
            WeatherKind now = weather.Current;
            // Forecast(0) is the next condition and Forecast(1) the one after it; only the
            // latter's start time is shown, in the forecast line.
            WeatherForecast next = weather.Forecast(0), after = weather.Forecast(1);
            Show("weather-current-heading", Loc.T("CURRENT WEATHER"));
            // The layout must hold an Image or Label under each name used here, since Q returns
            // null for a missing one.
            root.Q<Image>("weather-current-icon").vectorImage = assets.Icon(now);
            Show("weather-current-name", Loc.T(MoonWeatherSystem.Name(now)));
            Show("weather-current-effect", Loc.T(MoonWeatherSystem.Effect(now)));
            Show("weather-current-detail", Detail(weather, now));
            Show("weather-current-time", Loc.F("CHANGES IN {0}", Clock(weather.Remaining)));
            Show("weather-next-heading", Loc.T("NEXT CONDITIONS"));
            root.Q<Image>("weather-next-icon").vectorImage = assets.Icon(next.kind);
            Show("weather-next-name", Loc.T(MoonWeatherSystem.Name(next.kind)));
            Show("weather-next-effect", Loc.T(MoonWeatherSystem.Effect(next.kind)));
            Show("weather-next-time", Loc.F("IN {0}", Clock(next.startsIn)));
            Show("weather-forecast", Loc.F("SURFACE FORECAST [T+{0}]", Clock(after.startsIn)));
            Show("weather-shelter", Loc.T("BASE INTERIOR [SHELTERED]"));
        }

        private void Show(string element, string text) => root.Q<Label>(element).text = text;

        /// <summary>What the weather costs outside: the energy drain, or the meteor warning time.</summary>
        private static string Detail(MoonWeatherSystem weather, WeatherKind kind)
        {
            switch (kind)
            {
                // Formatted with one optional decimal and a point separator in every locale: 1.5
                // shows x1.5 and 2.0 shows x2.
                case WeatherKind.Radiation: return Loc.F("ENERGY DRAIN x{0}", weather.toxicEnergyMultiplier.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
                case WeatherKind.CryogenicFront: return Loc.F("ENERGY DRAIN x{0}", weather.coldEnergyMultiplier.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
                // The shown warning is at least 5 s and rounded: 3.2 shows 5 and 7.6 shows 8.
                case WeatherKind.MeteoriteRain: return Loc.F("IMPACT ZONES MARKED {0}s BEFORE", Mathf.RoundToInt(Mathf.Max(5f, weather.warningSeconds)));
                // Any other kind has no detail line.
                default: return "";
            }
        }

        private static string Clock(float seconds)
        {
            // Rounds up and never goes below zero, so the display reads 00:01 until the last
            // fraction is gone: 125.2 s becomes 126, shown as 02:06.
            int s = Mathf.Max(0, Mathf.CeilToInt(seconds));
            return string.Format("{0:00}:{1:00}", s / 60, s % 60);
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            // An instant return: transition 0 with direction -1 makes one Advance call restore the
            // recorded pose and re-enable the player.
            if (IsFocused) { transition = 0f; direction = -1; Advance(); }
            // Restores the original only if the copy is still on the renderer.
            if (screenRenderer && material && screenRenderer.sharedMaterial == material) screenRenderer.sharedMaterial = originalMaterial;
            if (uiHost) Destroy(uiHost);
            if (panel) Destroy(panel);
            if (material) Destroy(material);
            // Release frees the texture's GPU memory before the object itself is destroyed.
            if (display) { display.Release(); Destroy(display); }
            // With display null and root null, Update stays idle and a later OnEnable can build
            // everything again.
            display = null; material = null; root = null;
        }
    }
}

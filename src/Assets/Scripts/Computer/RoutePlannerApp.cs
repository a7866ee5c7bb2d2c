/*
 * Builds a top-down map of the current level for a desktop window on a PC monitor terminal, and
 * lets the player set a waypoint for the scavenger robot. Start waits for the robot, then sizes
 * the world bounds, collects map sites and renders the visible surface once through a scan shader
 * into a float texture. It reads that texture back into a height grid and a shaded chart. Update
 * rebuilds the UI whenever the terminal root changes and refreshes every 0.2 s, revealing sites
 * near the robot. It also handles icon clicks, zoom, pan and map clicks. Refresh places the text
 * labels and DrawMap paints grid, dots and waypoint, and both share one view transform built from
 * viewCenter, zoom and the canvas size.
 */
#nullable enable

using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.UIElements;
using MoonThemedGame.Audio;
using MoonThemedGame.Interactions;
using MoonThemedGame.Scavenger;
using MoonThemedGame.World;
using Image = UnityEngine.UIElements.Image;
using Label = UnityEngine.UIElements.Label;
using Mouse = UnityEngine.InputSystem.Mouse;

namespace MoonThemedGame.Computer
{
    /// <summary>
    /// Route-LINK desktop icon and map window: a top-down surface scan of the level with
    /// discovered sites, salvage parts, the rover and a settable waypoint.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class RoutePlannerApp : MonoBehaviour
    {
        PcMonitorTerminal? terminal;
        ScavengerLink? link;
        VisualElement? boundRoot;
        VisualElement? icon, window, canvas;
        Image? terrain;
        Label? title, iconName, summary, legend, waypointText, instructions, footer, roverLabel, waypointLabel;
        /// <summary>
        /// chart is the displayed image; heights is a parallel grid indexed z * size + x, holding
        /// world Y, or NegativeInfinity where the scan hit nothing.
        /// </summary>
        Texture2D? chart;
        Color32[]? pixels;
        float[]? heights;
        /// <summary>
        /// mapWidth and mapHeight are canvas pixels set in Build; zoom stays within 1 to 4 through
        /// SetZoom.
        /// </summary>
        float nextRefresh, mapWidth, mapHeight, zoom = 1f;
        /// <summary>
        /// viewCenter holds world X in x and world Z in y; lastPan is the previous canvas-local
        /// cursor point during a right-button drag.
        /// </summary>
        Vector2 viewCenter, lastPan;
        bool panning;

        [SerializeField] bool hasWaypoint;
        [SerializeField] Vector3 waypoint;

        readonly List<Site> sites = new List<Site>();
        /// <summary>
        /// Clickable labels paired with their callbacks. Every element is created with
        /// PickingMode.Ignore, so clicks and hover are hit-tested here by worldBound instead of
        /// through UI events. The list is cleared on each Build.
        /// </summary>
        readonly List<(Label Element, System.Action Action)> actions = new List<(Label, System.Action)>();

        static readonly Color Ink = new Color(0.90f, 0.91f, 0.78f);
        static readonly Color Muted = new Color(0.50f, 0.54f, 0.42f);
        static readonly Color Amber = new Color(1.00f, 0.78f, 0.35f);
        static readonly Color Good = new Color(0.55f, 0.85f, 0.65f);

        public bool IsOpen => window != null && window.style.display == DisplayStyle.Flex;
        public bool HasWaypoint { get => hasWaypoint; private set => hasWaypoint = value; }
        public Vector3 Waypoint { get => waypoint; private set => waypoint = value; }
        public bool SurveyReady { get; private set; }
        /// <summary>
        /// Counts only sites that own at least one lever and have been revealed; base and charger
        /// sites never count.
        /// </summary>
        public int DiscoveredPassages { get { int count = 0; foreach (var site in sites) if (site.controls.Count > 0 && site.discovered) count++; return count; } }
        [Min(5f)] public float discoveryRadius = 30f;
        [Range(256, 1024)] public int surveyResolution = 768;
        public Bounds WorldBounds { get; private set; }

        static string T(string en, string ru) => Loc.Russian ? ru : en;

        void Awake() => terminal = GetComponent<PcMonitorTerminal>();
        void OnEnable() => Loc.Changed += Refresh;
        void OnDisable()
        {
            Loc.Changed -= Refresh;
            Close();
        }
        /// <summary>
        /// Polls once per frame until a ScavengerLink exists and has a robot, assigning link inside
        /// the loop condition. It then waits one more frame before scanning, because FindWorld's
        /// fallback and BuildSites read the robot position.
        /// </summary>
        IEnumerator Start()
        {
            while (!(link = GetComponent<ScavengerLink>()) || !link!.robot) yield return null;
            yield return null;
            FindWorld();
            BuildSites();
            CaptureSurface();
        }
        /// <summary>
        /// Unions the renderer bounds of every same-scene mesh whose object or mesh name
        /// LandscapeCollisions accepts as surface.
        /// </summary>
        void FindWorld()
        {
            bool any = false;
            Bounds bounds = default;
            foreach (var filter in FindObjectsByType<MeshFilter>(FindObjectsSortMode.None))
                if (filter.gameObject.scene == gameObject.scene && filter.sharedMesh &&
                    (LandscapeCollisions.IsSurface(filter.name) || LandscapeCollisions.IsSurface(filter.sharedMesh.name)))
                    if (filter.TryGetComponent<Renderer>(out var renderer))
                    {
                        if (!any) { bounds = renderer.bounds; any = true; }
                        else bounds.Encapsulate(renderer.bounds);
                    }
            if (!any)
            {
                // With no surface mesh, a 100 m cube around the robot is grown to include every
                // salvage spawn point in this scene.
                bounds = new Bounds(link!.robot.position, new Vector3(100f, 100f, 100f));
                foreach (var sample in SalvageSpawnPoint.All)
                    if (sample && sample.gameObject.scene == gameObject.scene) bounds.Encapsulate(sample.transform.position);
            }
            // Expand grows the total size, so each side moves out 6 m on X and Z and 20 m on Y; a
            // 200 m wide level becomes 212 m.
            bounds.Expand(new Vector3(12f, 40f, 12f));
            WorldBounds = bounds;
            viewCenter = new Vector2(bounds.center.x, bounds.center.z);
        }

        /// <summary>
        /// Needs WorldBounds from FindWorld first, since the shader maps positions through _ScanMin
        /// and _ScanSize. Without the shader it logs and returns, leaving SurveyReady false, so
        /// SetWaypoint keeps refusing and the footer keeps showing the surveying text.
        /// </summary>
        void CaptureSurface()
        {
            var shader = Resources.Load<Shader>("RouteSurfaceScan");
            if (!shader) { Debug.LogError("Route-LINK surface scan shader is missing.", this); return; }
            // The field is clamped again here because the Range attribute only constrains the
            // inspector.
            int size = Mathf.Clamp(surveyResolution, 256, 1024);
            var material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            material.SetVector("_ScanMin", WorldBounds.min); material.SetVector("_ScanSize", WorldBounds.size);
            // A float target lets the alpha channel carry both the exact normalized height and the
            // negative no-hit marker that an 8-bit format could not store.
            var target = RenderTexture.GetTemporary(size, size, 24, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear);
            var probe = new Texture2D(size, size, TextureFormat.RGBAFloat, false, true);
            var commands = new CommandBuffer { name = "Route-LINK top-down visible surface scan" };
            var previous = RenderTexture.active;
            try
            {
                commands.SetRenderTarget(target);
                commands.SetViewport(new Rect(0, 0, size, size));
                // Alpha -1 marks texels with no surface; the readback loop treats any alpha below
                // zero as a miss.
                commands.ClearRenderTarget(true, true, new Color(0f, 0f, 0f, -1f), 1f);
                foreach (var filter in FindObjectsByType<MeshFilter>(FindObjectsSortMode.None))
                {
                    if (!filter.sharedMesh || filter.gameObject.scene != gameObject.scene) continue;
                    // Skips disabled, hidden and shadow-only renderers and layer 31, so the scan
                    // holds only geometry a camera would show.
                    if (!filter.TryGetComponent<MeshRenderer>(out var renderer) || !renderer.enabled ||
                        renderer.forceRenderingOff || renderer.shadowCastingMode == ShadowCastingMode.ShadowsOnly ||
                        filter.gameObject.layer == 31) continue;
                    // Player, robot and repair objects are skipped, as are meshes under a
                    // non-kinematic Rigidbody below, so movable things are not baked into the
                    // one-time static map.
                    if (!renderer.bounds.Intersects(WorldBounds) ||
                        filter.GetComponentInParent<FirstPersonController>() ||
                        filter.GetComponentInParent<ScavengerRobotState>() ||
                        filter.GetComponentInParent<MoonThemedGame.Repair.RepairRobotTarget>() ||
                        filter.GetComponentInParent<MoonThemedGame.Repair.RepairCarryable>()) continue;
                    var body = filter.GetComponentInParent<Rigidbody>();
                    if (body && !body.isKinematic) continue;
                    var materials = renderer.sharedMaterials;
                    for (int part = 0; part < filter.sharedMesh.subMeshCount; part++)
                    {
                        // When a mesh has more submeshes than materials, the last material is
                        // reused; with no materials the submesh is skipped.
                        var partMaterial = materials.Length > 0 ? materials[Mathf.Min(part, materials.Length - 1)] : null;
                        // Queue 3000 and above (transparent) is left out, as are materials whose
                        // _BaseColor or _Color alpha is effectively zero.
                        if (partMaterial && partMaterial.renderQueue < 3000 &&
                            (!partMaterial.HasProperty("_BaseColor") || partMaterial.GetColor("_BaseColor").a > 0.001f) &&
                            (!partMaterial.HasProperty("_Color") || partMaterial.GetColor("_Color").a > 0.001f))
                            commands.DrawMesh(filter.sharedMesh, filter.transform.localToWorldMatrix, material, part);
                    }
                }
                Graphics.ExecuteCommandBuffer(commands);
                // ReadPixels copies from the active render target, so the scan target is made
                // active here; the previous one is restored in finally.
                RenderTexture.active = target;
                probe.ReadPixels(new Rect(0, 0, size, size), 0, 0); probe.Apply();
                var values = probe.GetPixels();
                heights = new float[size * size]; pixels = new Color32[size * size];
                for (int index = 0; index < values.Length; index++)
                {
                    bool hit = values[index].a >= 0f;
                    // Alpha is a fraction of the bounds height: with min.y = -20, size.y = 80 and
                    // alpha 0.5, the stored height is -20 + 0.5 * 80 = 20.
                    heights[index] = hit ? WorldBounds.min.y + values[index].a * WorldBounds.size.y : float.NegativeInfinity;
                    // The red channel is used as a brightness value and tinted toward
                    // green-yellow; misses get a near-black fill.
                    float contour = hit ? values[index].r : 0f;
                    pixels[index] = hit
                        ? new Color(contour * 0.88f, contour, contour * 0.69f)
                        : new Color(0.008f, 0.012f, 0.008f);
                }
                if (chart) Destroy(chart);
                chart = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "Route-LINK top-down surface scan", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
                // Apply with makeNoLongerReadable frees the CPU copy of the chart; the pixels
                // array is kept as a separate copy.
                chart.SetPixels32(pixels); chart.Apply(false, true);
                SurveyReady = true;
                // If Build has not run yet, terrain is null and Build picks up chart when it
                // creates the Image.
                if (terrain != null) terrain.image = chart;
                Refresh();
            }
            finally { RenderTexture.active = previous; commands.Release(); RenderTexture.ReleaseTemporary(target); Destroy(probe); Destroy(material); }
        }
        /// <summary>
        /// Maps world X/Z onto a grid cell, clamped to the edges. With min.x = 0, size.x = 200 and
        /// a 768 grid, x = 100 gives cell floor(384) = 384. It fails before the scan exists or over
        /// a cell with no surface.
        /// </summary>
        bool Ground(Vector3 position, out Vector3 surface)
        {
            surface = default;
            if (!chart || heights == null) return false;
            int size = chart.width;
            int x = Mathf.Clamp(Mathf.FloorToInt((position.x - WorldBounds.min.x) / WorldBounds.size.x * size), 0, size - 1);
            int z = Mathf.Clamp(Mathf.FloorToInt((position.z - WorldBounds.min.z) / WorldBounds.size.z * size), 0, size - 1);
            var height = heights[z * size + x];
            if (float.IsNegativeInfinity(height)) return false;
            surface = new Vector3(position.x, height, position.z);
            return true;
        }

        /// <summary>
        /// The base site sits at the start marker, or at the robot if there is none. Base and
        /// chargers are discovered from the outset. Levers are grouped by their Mechanism, so
        /// several levers that drive one gate share one site placed at the first lever's bounds
        /// centre.
        /// </summary>
        void BuildSites()
        {
            var start = ScavengerStartLocation.Marker(ScavengerStartLocation.Find());
            sites.Add(new Site { code = "B", position = start ? start.position : link!.robot.position, discovered = true });
            foreach (var charger in FindObjectsByType<ChargeStationZone>(FindObjectsSortMode.None))
                if (charger.gameObject.scene == gameObject.scene)
                    sites.Add(new Site { code = "C", position = charger.transform.TransformPoint(charger.localCenter), discovered = true });
            var mechanisms = new Dictionary<Component, Site>();
            foreach (var lever in RobotLever.All)
            {
                if (!lever || lever.gameObject.scene != gameObject.scene || !lever.Mechanism) continue;
                if (!mechanisms.TryGetValue(lever.Mechanism, out var site))
                {
                    site = new Site { code = lever.Mechanism is LocationGate ? "G" : lever.Mechanism is LocationBridge ? "H" : "L", position = LocationMechanisms.WorldBounds(lever.transform).center };
                    mechanisms.Add(lever.Mechanism, site); sites.Add(site);
                }
                site.controls.Add(lever);
            }
        }
        /// <summary>
        /// An undiscovered site is revealed once any of its levers is within discoveryRadius
        /// horizontally and less than 12 m vertically of the robot. Nothing here sets discovered
        /// back to false.
        /// </summary>
        void Discover()
        {
            if (!link || !link!.robot) return;
            foreach (var site in sites)
                if (!site.discovered) foreach (var lever in site.controls)
                {
                    var delta = LocationMechanisms.WorldBounds(lever.transform).center - link.robot.position;
                    if (new Vector2(delta.x, delta.z).magnitude <= discoveryRadius && Mathf.Abs(delta.y) < 12f)
                    { site.discovered = true; break; }
                }
        }

        void Update()
        {
            if (!terminal || terminal.Root == null) return;
            // A replaced terminal root means the old elements are gone, so the icon and window are
            // rebuilt into the new desktop.
            if (boundRoot != terminal.Root) Build();
            // Discovery and label refresh are throttled to five times a second; the map is
            // refreshed only while the window is open.
            if (Time.time >= nextRefresh) { nextRefresh = Time.time + 0.2f; Discover(); if (IsOpen) Refresh(); }
            if (GameSettingsMenu.BlockGameplayInput) return;
            bool interactive = terminal.IsFocused && !terminal.IsTransitioning && terminal.PointerActive && PcLogin.IsUnlocked(terminal);
            var point = terminal.PointerPosition; var mouse = Mouse.current;
            // The icon reacts only while this window and every sibling app window on the same
            // object are closed.
            bool overIcon = interactive && !IsOpen && !(GetComponent<ShopApp>()?.IsOpen ?? false) &&
                !(GetComponent<SatelliteConsoleApp>()?.IsOpen ?? false) &&
                !(GetComponent<RepairMessagesApp>()?.IsOpen ?? false) &&
                !(GetComponent<MoonFinderApp>()?.IsOpen ?? false) &&
                !(GetComponent<MoneyGetApp>()?.IsOpen ?? false) &&
                !(GetComponent<LanriRaApp>()?.IsOpen ?? false) &&
                icon!.worldBound.Contains(point);
            icon!.EnableInClassList("pointer-over", overIcon);
            if (IsOpen)
            {
                foreach (var (element, _) in actions) element!.style.color = interactive && element.worldBound.Contains(point) ? Color.white : Ink;
                if (interactive && canvas!.worldBound.Contains(point) && mouse != null)
                {
                    float scroll = mouse.scroll.ReadValue().y;
                    // Zoom scales exponentially: a 120-unit scroll multiplies zoom by exp(0.216),
                    // about 1.24, before the 1 to 4 clamp.
                    if (Mathf.Abs(scroll) > 0.01f) SetZoom(zoom * Mathf.Exp(scroll * 0.0018f));
                    var displayPoint = canvas.WorldToLocal(point);
                    if (mouse.rightButton.isPressed)
                    {
                        if (panning)
                        {
                            var span = ViewSpan;
                            // Moves the centre opposite to the drag. Screen Y grows downward while
                            // world Z grows upward, hence the swapped sign for Y. With span.x =
                            // 400 and mapWidth = 800, a 100 px drag to the right moves the centre
                            // 50 m toward -X.
                            viewCenter += new Vector2((lastPan.x - displayPoint.x) / mapWidth * span.x,
                                                      (displayPoint.y - lastPan.y) / mapHeight * span.y);
                            ClampView(); Refresh();
                        }
                        // The first pressed frame only records lastPan, so a drag never jumps from
                        // a stale point.
                        lastPan = displayPoint; panning = true;
                    }
                    else panning = false;
                }
                else panning = false;
            }
            // The hover key is the element name when one is set, otherwise the element itself, so
            // GameAudio.Hover can tell targets apart.
            object? hover = overIcon ? icon : null;
            if (IsOpen && interactive) foreach (var (element, _) in actions)
                    if (element!.worldBound.Contains(point))
                        hover = !string.IsNullOrEmpty(element.name) ? element.name : element;
            GameAudio.Hover(this, hover, Sound.Icon);
            if (hover != null && interactive && Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame)
                GameAudio.Ui(Sound.Icon);
            // Clicks need an interactive pointer; an icon click opens the window and skips map
            // handling that frame.
            if (!interactive || mouse == null || !mouse.leftButton.wasPressedThisFrame) return;
            if (overIcon) { Open(); return; }
            if (IsOpen) HandleClick(point);
        }
        /// <summary>
        /// Closes the other desktop apps first so only one window shows, then lifts the screen
        /// cursor above the window.
        /// </summary>
        public void Open()
        {
            if (!terminal || terminal.Root == null) return;
            if (boundRoot != terminal.Root) Build();
            GetComponent<ShopApp>()?.Close(); GetComponent<SatelliteConsoleApp>()?.Close();
            GetComponent<RepairMessagesApp>()?.Close();
            GetComponent<MoonFinderApp>()?.Close(); GetComponent<MoneyGetApp>()?.Close();
            GetComponent<LanriRaApp>()?.Close();
            window!.style.display = DisplayStyle.Flex; window.BringToFront();
            terminal.Root.Q("screen-cursor")?.BringToFront(); Refresh();
        }
        public void Close()
        {
            if (window != null) window.style.display = DisplayStyle.None;
            panning = false;
        }
        public void ClearWaypoint() { HasWaypoint = false; Refresh(); }
        /// <summary>
        /// Rejects points before the survey exists, outside the bounds on X/Z, or over a cell with
        /// no surface. The accepted waypoint uses the scanned height plus 0.4 m, since MapToWorld
        /// supplies Y = 0.
        /// </summary>
        public bool SetWaypoint(Vector3 world)
        {
            if (!SurveyReady || world.x < WorldBounds.min.x || world.x > WorldBounds.max.x || world.z < WorldBounds.min.z || world.z > WorldBounds.max.z ||
                !Ground(world, out var surface)) return false;
            Waypoint = surface + Vector3.up * 0.4f; HasWaypoint = true; Refresh(); return true;
        }
        /// <summary>
        /// Outside the canvas, a click runs the first action label under the pointer. Inside it,
        /// the click snaps to the nearest salvage pin within 10 map pixels, or else sets a ground
        /// waypoint at the clicked point.
        /// </summary>
        void HandleClick(Vector2 panelPoint)
        {
            if (!canvas!.worldBound.Contains(panelPoint))
            {
                foreach (var (element, action) in actions) if (element!.worldBound.Contains(panelPoint)) { action(); return; }
                return;
            }
            var local = canvas!.WorldToLocal(panelPoint);
            SalvagePiece? nearestPiece = null; float nearest = 10f;
            foreach (var piece in SalvagePiece.All)
            {
                if (!piece || piece.gameObject.scene != gameObject.scene) continue;
                var pin = WorldToMap(piece.PickupPosition);
                float distance = Vector2.Distance(pin, local);
                if (distance < nearest) { nearest = distance; nearestPiece = piece; }
            }
            if (nearestPiece)
            {
                // A snapped waypoint uses the pickup position as is, without the survey or bounds
                // checks SetWaypoint applies.
                Waypoint = nearestPiece!.PickupPosition; HasWaypoint = true; Refresh(); return;
            }
            SetWaypoint(MapToWorld(local));
        }
        /// <summary>
        /// Scale is the larger world-per-pixel ratio of the two axes divided by zoom, so at zoom 1
        /// the whole bounds fit with aspect kept. With bounds 600 x 300 m and a 600 x 400 canvas,
        /// scale = max(1, 0.75) = 1, giving a span of 600 x 400 m; zoom 2 halves that.
        /// </summary>
        Vector2 ViewSpan
        {
            get { float scale = Mathf.Max(WorldBounds.size.x / Mathf.Max(1f, mapWidth), WorldBounds.size.z / Mathf.Max(1f, mapHeight)) / zoom; return new Vector2(mapWidth, mapHeight) * scale; }
        }
        /// <summary>
        /// Canvas Y is flipped against world Z, so larger Z draws higher on the map.
        /// </summary>
        internal Vector2 WorldToMap(Vector3 world) { var span = ViewSpan; return new Vector2(mapWidth * 0.5f + (world.x - viewCenter.x) / span.x * mapWidth, mapHeight * 0.5f - (world.z - viewCenter.y) / span.y * mapHeight); }
        /// <summary>
        /// Returns Y = 0; callers take height from the scan grid.
        /// </summary>
        Vector3 MapToWorld(Vector2 point) { var span = ViewSpan; return new Vector3(viewCenter.x + (point.x / mapWidth - 0.5f) * span.x, 0f, viewCenter.y + (0.5f - point.y / mapHeight) * span.y); }
        void SetZoom(float value) { zoom = Mathf.Clamp(value, 1f, 4f); ClampView(); Refresh(); }
        /// <summary>
        /// Only the centre is kept inside the bounds, so at the edges up to half the view can lie
        /// outside the scanned area.
        /// </summary>
        void ClampView() => viewCenter = new Vector2(Mathf.Clamp(viewCenter.x, WorldBounds.min.x, WorldBounds.max.x), Mathf.Clamp(viewCenter.y, WorldBounds.min.z, WorldBounds.max.z));
        void HomeView() { zoom = 1f; viewCenter = new Vector2(WorldBounds.center.x, WorldBounds.center.z); Refresh(); }

        // ---- Hand-built UI Toolkit surface ----
        static VisualElement Box(VisualElement? parent)
        {
            var element = new VisualElement { pickingMode = PickingMode.Ignore }; parent?.Add(element); return element;
        }
        static Label Text(VisualElement parent, int size = 13)
        {
            var element = new Label { pickingMode = PickingMode.Ignore };
            element.style.fontSize = size; element.style.color = Ink; element.style.whiteSpace = WhiteSpace.Normal; parent.Add(element); return element;
        }
        /// <summary>
        /// Registers the label as clickable; its text may be filled later by Refresh.
        /// </summary>
        Label Action(VisualElement parent, string text, System.Action action)
        {
            var element = Text(parent, 14); element.text = text; element.style.marginLeft = 12f;
            actions.Add((element, action)); return element;
        }
        /// <summary>
        /// Both icon and window are sized from the terminal resolution. The canvas reserves 318 px
        /// for the side panel and 126 px for title and footer, with minimums of 280 x 220. Without
        /// a desktop element it returns after clearing actions.
        /// </summary>
        void Build()
        {
            icon?.RemoveFromHierarchy(); window?.RemoveFromHierarchy();
            boundRoot = terminal!.Root; actions.Clear();
            var desktop = terminal.Root!.Q("desktop");
            if (desktop == null) return;
            icon = Box(desktop); icon.name = "route-map"; icon.AddToClassList("desktop-icon");
            icon.style.position = Position.Absolute; icon.style.left = 204f; icon.style.top = 175f;
            var iconImage = new Image { vectorImage = terminal.assets.mapIcon, scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore };
            iconImage.AddToClassList("icon-image"); icon.Add(iconImage);
            iconName = Text(icon, 17); iconName.AddToClassList("icon-label");
            window = Box(desktop); window.name = "route-map-window"; window.style.position = Position.Absolute;
            window.style.left = 8; window.style.top = 8; window.style.width = terminal.assets.resolution.x - 16;
            window.style.height = terminal.assets.resolution.y - 16;
            window.style.paddingLeft = window.style.paddingRight = 12; window.style.paddingTop = window.style.paddingBottom = 10;
            window.style.backgroundColor = new Color(0.012f, 0.019f, 0.012f, 1f);
            window.style.borderLeftWidth = window.style.borderRightWidth = window.style.borderBottomWidth = window.style.borderTopWidth = 1f;
            window.style.borderLeftColor = window.style.borderRightColor = window.style.borderBottomColor = window.style.borderTopColor = Muted;
            window.style.display = DisplayStyle.None;
            var titleRow = Box(window); titleRow.style.flexDirection = FlexDirection.Row; titleRow.style.marginBottom = 8f;
            title = Text(titleRow, 18); title.style.flexGrow = 1f;
            Action(titleRow, "[-]", () => SetZoom(zoom / 1.4f)); Action(titleRow, "[+]", () => SetZoom(zoom * 1.4f));
            Action(titleRow, "[X]", Close);
            var body = Box(window); body.style.flexDirection = FlexDirection.Row;
            canvas = Box(body); canvas.name = "route-map-canvas";
            mapWidth = Mathf.Max(280, terminal.assets.resolution.x - 318);
            mapHeight = Mathf.Max(220, terminal.assets.resolution.y - 126);
            canvas.style.width = mapWidth; canvas.style.height = mapHeight;
            canvas.style.flexShrink = 0f; canvas.style.overflow = Overflow.Hidden;
            canvas.style.backgroundColor = new Color(0.006f, 0.009f, 0.006f);
            terrain = new Image { image = chart, scaleMode = ScaleMode.StretchToFill, pickingMode = PickingMode.Ignore };
            terrain.style.position = Position.Absolute; canvas.Add(terrain);
            var overlay = Box(canvas); overlay.style.position = Position.Absolute; overlay.style.top = overlay.style.bottom =
                overlay.style.left = overlay.style.right = 0f; overlay.generateVisualContent += DrawMap;
            // Labels created for an earlier canvas are dropped so Refresh recreates them inside
            // the new one.
            foreach (var site in sites) site.label = null;
            roverLabel = Text(canvas, 11); waypointLabel = Text(canvas, 11); roverLabel.style.position = waypointLabel.style.position = Position.Absolute;
            var side = Box(body); side.style.flexGrow = 1f; side.style.marginLeft = 14f;
            instructions = Text(side, 13); instructions.style.marginBottom = 14f;
            waypointText = Text(side, 15); waypointText.style.color = Amber; waypointText.style.marginBottom = 12f;
            summary = Text(side, 13); summary.style.marginBottom = 14f;
            legend = Text(side, 12); legend.style.color = Muted; legend.style.marginBottom = 12f;
            var buttons = Box(side); buttons.style.flexDirection = FlexDirection.Column;
            // Both buttons are named so Refresh can find them and set their localized text.
            var clear = Action(buttons, "", ClearWaypoint); clear.name = "route-map-clear"; clear.style.marginLeft = 0f; clear.style.marginBottom = 10f;
            var home = Action(buttons, "", HomeView); home.name = "route-map-home"; home.style.marginLeft = 0f;
            footer = Text(window, 12); footer.style.color = Muted; footer.style.marginTop = 8f;
            Refresh();
        }
        /// <summary>
        /// Rewrites all localized text and repositions the overlay labels. It returns early before
        /// Build, and before FindWorld has given the bounds a size.
        /// </summary>
        void Refresh()
        {
            if (window == null) return;
            iconName!.text = T("MAP", "КАРТА"); title!.text = T("ROUTE-LINK [TOP-DOWN SCAN]", "ROUTE-LINK [СКАН СВЕРХУ]");
            instructions!.text = T("CLICK MAP [SET WAYPOINT]\nWheel: zoom\nRMB drag: pan", "НАЖМИТЕ НА КАРТУ [МЕТКА]\nКолесо: масштаб\nПКМ: перемещение карты");
            // Shows horizontal distance to the waypoint rounded up to whole metres; without a
            // robot the difference is zero.
            waypointText!.text = HasWaypoint ? T("WAYPOINT [", "МЕТКА [") + Mathf.CeilToInt(Flat(Waypoint - (link && link!.robot ? link.robot.position : Waypoint)).magnitude) + " m]" : T("NO WAYPOINT", "МЕТКА НЕ ЗАДАНА");
            int totalPassages = 0; foreach (var site in sites) if (site.controls.Count > 0) totalPassages++;
            summary!.text = (link && link!.state ? T("BATTERY ", "ЗАРЯД ") + Mathf.RoundToInt(link.state.Normalized * 100f) + "%\n" + T("CARGO ", "ГРУЗ ") +
                link.state.Cargo + " / " + link.state.cargoCapacity + "\n\n" : "") + T("PASSAGES FOUND ", "ПРОХОДОВ НАЙДЕНО ") +
                DiscoveredPassages + " / " + totalPassages;
            legend!.text = T("B  BASE [UNLOAD]\nC  CHARGER\nR  SCAV_BOT\n.  REQUIRED PART\n+  WAYPOINT\nG  GATE\nH  BRIDGE\nL  LIFT",
                             "B  БАЗА [ВЫГРУЗКА]\nC  ЗАРЯДКА\nR  SCAV_BOT\n.  НУЖНАЯ ДЕТАЛЬ\n+  МЕТКА\nG  ВОРОТА\nH  МОСТ\nL  ЛИФТ");
            window.Q<Label>("route-map-clear")!.text = T("[CLEAR WAYPOINT]", "[УБРАТЬ МЕТКУ]"); window.Q<Label>("route-map-home")!.text = T("[FULL MAP]", "[ВСЯ КАРТА]");
            footer!.text = SurveyReady ? T("DIRECT BEARING [CHECK GATES]   ZOOM [", "НАПРАВЛЕНИЕ [УЧИТЫВАЙТЕ ВОРОТА]   МАСШТАБ [") + zoom.ToString("0.0") + "x]" : T("SURVEYING SURFACE...", "СКАНИРОВАНИЕ ПОВЕРХНОСТИ...");
            if (WorldBounds.size.x <= 0f) return;
            // The top-left corner of the chart is the world point with minimum X and maximum Z,
            // matching the flipped vertical axis in WorldToMap.
            var surveyMin = WorldToMap(new Vector3(WorldBounds.min.x, 0f, WorldBounds.max.z));
            var surveyMax = WorldToMap(new Vector3(WorldBounds.max.x, 0f, WorldBounds.min.z));
            terrain!.style.left = surveyMin.x; terrain.style.top = surveyMin.y;
            terrain.style.width = surveyMax.x - surveyMin.x; terrain.style.height = surveyMax.y - surveyMin.y;
            foreach (var site in sites)
            {
                if (site.label == null)
                {
                    site.label = Text(canvas!, 11);
                    site.label.style.position = Position.Absolute;
                }
                // Only lever sites get an OPEN or CLOSED suffix and a matching colour.
                string suffix = site.controls.Count > 0 ? " [" + (site.Open ? T("OPEN", "ОТКРЫТО") : T("CLOSED", "ЗАКРЫТО")) + "]" : "";
                site.label.text = site.code + suffix;
                site.label.style.color = site.controls.Count > 0 ? (site.Open ? Good : Muted) : Ink;
                PositionLabel(site.label, site.position, site.discovered);
            }
            roverLabel!.text = "R"; roverLabel.style.color = Good;
            // The rover label sits below its dot, unlike site labels, and is hidden while the
            // robot is inactive; it falls back to the bounds centre when there is no robot.
            PositionLabel(roverLabel, link && link!.robot ? link.robot.position : WorldBounds.center, link && link!.robot && link.robot.gameObject.activeInHierarchy, true);
            waypointLabel!.text = "+"; waypointLabel.style.color = Amber;
            PositionLabel(waypointLabel, Waypoint, HasWaypoint);
            // Marking the overlay dirty makes UI Toolkit call DrawMap again with the new view.
            canvas!.MarkDirtyRepaint();
            foreach (var child in canvas.Children()) child.MarkDirtyRepaint();
        }
        void PositionLabel(Label label, Vector3 world, bool show, bool below = false)
        {
            // Labels whose anchor falls outside the canvas are hidden, not clipped.
            var point = WorldToMap(world); label.style.display = show && Inside(point) ? DisplayStyle.Flex : DisplayStyle.None;
            label.style.left = point.x + (below ? -4 : 6); label.style.top = point.y + (below ? 4 : -16);
        }
        bool Inside(Vector2 p) => p.x >= 0f && p.y >= 0f && p.x <= mapWidth && p.y <= mapHeight;
        /// <summary>
        /// Grid lines sit on world multiples of 50 m. A view starting at X = 123 begins at
        /// floor(123 / 50) * 50 = 100, so lines stay fixed in the world while panning.
        /// </summary>
        void DrawMap(MeshGenerationContext context)
        {
            if (WorldBounds.size.x <= 0f) return;
            var painter = context.painter2D;
            painter.lineWidth = 1;
            painter.strokeColor = new Color(0.40f, 0.50f, 0.35f, 0.15f);
            const float spacing = 50f;
            var span = ViewSpan;
            for (float x = Mathf.Floor((viewCenter.x - span.x * 0.5f) / spacing) * spacing; x < viewCenter.x + span.x * 0.5f; x += spacing)
                Line(painter, WorldToMap(new Vector3(x, 0, viewCenter.y - span.y * 0.5f)), WorldToMap(new Vector3(x, 0, viewCenter.y + span.y * 0.5f)));
            for (float z = Mathf.Floor((viewCenter.y - span.y * 0.5f) / spacing) * spacing; z < viewCenter.y + span.y * 0.5f; z += spacing)
                Line(painter, WorldToMap(new Vector3(viewCenter.x - span.x * 0.5f, 0, z)), WorldToMap(new Vector3(viewCenter.x + span.x * 0.5f, 0, z)));
            // Undiscovered sites are not drawn, although their labels are laid out by Refresh.
            foreach (var site in sites)
                if (site.discovered)
                    Dot(painter, WorldToMap(site.position), 4, site.controls.Count > 0 ? (site.Open ? Good : Muted) : Ink);
            foreach (var piece in SalvagePiece.All)
            {
                if (!piece || piece.gameObject.scene != gameObject.scene) continue;
                var pin = WorldToMap(piece.PickupPosition);
                Dot(painter, pin, 2.5f, Ink);
            }
            if (link && link!.robot && link.robot.gameObject.activeInHierarchy)
            {
                var rover = WorldToMap(link.robot.position); Dot(painter, rover, 4, Good);
                if (HasWaypoint)
                {
                    painter.strokeColor = new Color(Amber.r, Amber.g, Amber.b, .65f);
                    var delta = WorldToMap(Waypoint) - rover; float distance = delta.magnitude;
                    // Draws a dashed line from rover to waypoint: 5 px dashes every 10 px, with
                    // the last dash cut at the waypoint.
                    for (float d = 0f; d < distance; d += 10f) Line(painter, rover + delta.normalized * d, rover + delta.normalized * Mathf.Min(distance, d + 5f));
                }
            }
            if (HasWaypoint)
            {
                var m = WorldToMap(Waypoint); painter.strokeColor = Amber; painter.lineWidth = 2;
                Line(painter, m + Vector2.left * 6f, m + Vector2.right * 6f); Line(painter, m + Vector2.up * 6f, m + Vector2.down * 6f);
            }
        }
        static void Line(Painter2D painter, Vector2 a, Vector2 b) { painter.BeginPath(); painter.MoveTo(a); painter.LineTo(b); painter.Stroke(); }
        /// <summary>
        /// Dots outside the canvas are skipped; lines are left to the canvas overflow setting.
        /// </summary>
        void Dot(Painter2D painter, Vector2 at, float radius, Color color)
        {
            if (!Inside(at)) return;
            painter.fillColor = color; painter.BeginPath(); painter.Arc(at, radius, 0f, 360f); painter.Fill();
        }
        static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }
        /// <summary>
        /// Destroys the generated chart and detaches both UI roots from the terminal.
        /// </summary>
        void OnDestroy() { if (chart) Destroy(chart); icon?.RemoveFromHierarchy(); window?.RemoveFromHierarchy(); }
        sealed class Site
        {
            public Vector3 position;
            public string code = "?"; public bool discovered;
            public Label? label;
            public readonly List<RobotLever> controls = new List<RobotLever>();
            /// <summary>
            /// Open state comes only from the first lever of the site.
            /// </summary>
            public bool Open => controls.Count > 0 && controls[0] && controls[0].PassageOpen;
        }
    }
}

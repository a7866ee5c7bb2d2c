/*
 * Three first-person operator components live here. InteractionOutline draws chosen meshes into an
 * off-screen mask in LateUpdate, turns the mask into a tinted contour with a second material pass,
 * and OnGUI stretches that contour over the main camera's pixel rect. LateUpdate and OnGUI share
 * the opacity, viewCamera and contour fields. OperatorFlashlight creates a spot light under the
 * player's camera when it is first switched on, then rescales it every frame. OperatorIntoxication
 * is added on demand by Consume, holds and then decays a dose, and eases Strength toward a curve
 * of that dose for Affects to check.
 */
using MoonThemedGame.Repair;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace MoonThemedGame.Interactions
{
    // Camera-relative interaction emphasis. A screen-space contour keeps constant thickness where the
    // target is distant instead of illuminating an unrelated surface fragment behind it.
    [DisallowMultipleComponent]
    [AddComponentMenu("Moon Game/Interactions/Interaction Outline")]
    public sealed class InteractionOutline : MonoBehaviour
    {
        /// <summary>
        /// Only the shader is taken from this material. A new instance is built from it, so
        /// property values set on the asset are not used.
        /// </summary>
        public Material outlineMaterial;
        /// <summary>
        /// When this is null or empty, every child MeshRenderer is gathered again each frame.
        /// </summary>
        public MeshRenderer[] targets;
        [Range(1f, 8f)] public float widthPixels = 3f;
        public Color outlineColor = new(1f, 0.95f, 0.75f, 1f);
        [Min(0.1f)] public float fadeSpeed = 14f;
        struct FixedMesh { public Mesh mesh; public Matrix4x4 matrix; public MeshRenderer source; }
        readonly List<FixedMesh> fixedMeshes = new();
        /// <summary>
        /// Nothing in this class sets fixedGeometry back to false. After the first SetFixedGeometry
        /// call, targets and child renderers are ignored.
        /// </summary>
        bool fixedGeometry, highlighted;
        float opacity;
        Material material;
        CommandBuffer commands;
        RenderTexture mask, contour;
        Camera viewCamera;

        // Captures the renderers' meshes and world matrices once; the outline then draws that
        // stored state instead of the renderers' current pose.
        public void SetFixedGeometry(MeshRenderer[] renderers)
        {
            // Clearing first means a repeated call replaces the snapshot instead of adding to it.
            fixedGeometry = true; fixedMeshes.Clear();
            foreach (var renderer in renderers)
            {
                if (!renderer) continue;
                var filter = renderer.GetComponent<MeshFilter>();
                // Renderers without a MeshFilter or shared mesh are skipped. The source renderer
                // is kept so CanOutline can still check its live enabled state.
                if (filter && filter.sharedMesh)
                    fixedMeshes.Add(new FixedMesh
                    { mesh = filter.sharedMesh, matrix = renderer.localToWorldMatrix, source = renderer });
            }
        }
        /// <summary>
        /// A disabled component refuses true, and OnDisable forces the flag false.
        /// </summary>
        public void SetHighlighted(bool value) { highlighted = value && isActiveAndEnabled; }

        /// <summary>
        /// Returns false only when no shader can be found. The material and command buffer are
        /// built once, and both textures are rebuilt only when the camera's pixel size changes, for
        /// example from 1920x1080 to 1280x720.
        /// </summary>
        bool EnsureResources(int width, int height)
        {
            if (!material)
            {
                var shader = outlineMaterial ? outlineMaterial.shader : Shader.Find("Moon Game/Interaction Highlight");
                if (!shader) return false;
                material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            }
            commands ??= new CommandBuffer { name = "Interaction silhouette mask" };
            if (mask && mask.width == width && mask.height == height) return true;
            ReleaseTextures();
            // The mask has a 16-bit depth buffer; the contour gets none.
            mask = new RenderTexture(width, height, 16, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear)
            { name = "Interaction mask", hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            contour = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear)
            { name = "Interaction contour", hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            mask.Create(); contour.Create();
            return true;
        }

        // The silhouette mask is rendered into an off-screen texture and turned into a contour,
        // which OnGUI then composites over the main camera's view.
        void LateUpdate()
        {
            // This is a frame-rate independent exponential approach using unscaled time. With
            // fadeSpeed 14 at 1/60 s, the factor is 1 - e^-0.233 ≈ 0.21, so about 21% of the
            // remaining gap closes each frame.
            opacity = Mathf.Lerp(opacity, highlighted ? 1f : 0f, 1f - Mathf.Exp(-fadeSpeed * Time.unscaledDeltaTime));
            // While the settings menu is open, an unhighlighted outline vanishes at once instead
            // of fading out.
            if (!highlighted && GameSettingsMenu.IsOpen) opacity = 0f;
            // Near zero, the textures are freed and contour becomes null, so OnGUI stops drawing.
            // The next highlight allocates them again.
            if (!highlighted && opacity < 0.002f) { opacity = 0f; if (mask) ReleaseTextures(); return; }
            viewCamera = Camera.main;
            // Max(1, …) keeps the texture sizes positive when the camera reports a zero size.
            if (!viewCamera || !EnsureResources(Mathf.Max(1, viewCamera.pixelWidth), Mathf.Max(1, viewCamera.pixelHeight))) return;

            // Blit changes the active render texture, so the caller's target is restored even if
            // drawing throws.
            var previous = RenderTexture.active;
            try
            {
                commands.Clear();
                commands.SetRenderTarget(mask);
                commands.ClearRenderTarget(true, true, Color.clear);
                commands.SetViewport(new Rect(0, 0, mask.width, mask.height));
                // The command buffer runs immediately rather than during the camera's own render.
                // The view-projection therefore goes to the material explicitly, with the
                // projection adjusted for drawing into a texture.
                material.SetMatrix("_OutlineViewProjection",
                    GL.GetGPUProjectionMatrix(viewCamera.projectionMatrix, true) * viewCamera.worldToCameraMatrix);
                if (fixedGeometry)
                {
                    // Snapshot meshes are drawn at their captured matrices, so an object that has
                    // moved since then is outlined at its old pose.
                    foreach (var r in fixedMeshes)
                        if (r.mesh && CanOutline(r.source))
                            for (int i = 0; i < r.mesh.subMeshCount; i++)
                                commands.DrawMesh(r.mesh, r.matrix, material, i, 0);
                }
                else
                {
                    var renderers = targets != null && targets.Length > 0 ? targets : GetComponentsInChildren<MeshRenderer>();
                    foreach (var renderer in renderers)
                    {
                        if (!CanOutline(renderer)) continue;
                        var filter = renderer.GetComponent<MeshFilter>();
                        if (!filter || !filter.sharedMesh) continue;
                        for (int i = 0; i < filter.sharedMesh.subMeshCount; i++)
                            commands.DrawRenderer(renderer, material, i, 0);
                    }
                }
                // The buffer runs now so the mask is filled before the Blit below reads it.
                Graphics.ExecuteCommandBuffer(commands);

                material.SetFloat("_OutlineWidth", widthPixels);
                // The fade is baked into the contour through the colour alpha, so OnGUI draws with
                // plain white.
                var color = outlineColor; color.a *= opacity;
                material.SetColor("_OutlineColor", color);
                // Pass 1 reads the mask and writes a contour widthPixels wide into the second
                // texture.
                Graphics.Blit(mask, contour, material, 1);
            }
            finally { RenderTexture.active = previous; }
        }

        static bool CanOutline(MeshRenderer renderer)
        {
            if (!renderer || !renderer.enabled || !renderer.gameObject.activeInHierarchy) return false;
            var bolt = renderer.GetComponentInParent<RepairBolt>();
            // Renderers under a RepairBolt are outlined only while that bolt reports
            // NeedsHighlight. All other renderers pass this check.
            return !bolt || bolt.NeedsHighlight;
        }
        void OnGUI()
        {
            // OnGUI can run several times per frame, so drawing happens only on Repaint.
            if (Event.current.type != EventType.Repaint || !contour || !viewCamera || opacity <= 0f) return;
            var saved = GUI.color; GUI.color = Color.white;
            var r = viewCamera.pixelRect;
            // GUI coordinates start at the top of the screen, while pixelRect starts at the
            // bottom. On a 1080-pixel screen, a camera covering the lower half (y 0, height 540)
            // is drawn from GUI y 540.
            GUI.DrawTexture(new Rect(r.x, Screen.height - r.yMax, r.width, r.height),
                contour, ScaleMode.StretchToFill, true);
            GUI.color = saved;
        }
        void ReleaseTextures()
        {
            // Each texture is released on the GPU before its object is destroyed.
            if (mask) { mask.Release(); Object.Destroy(mask); mask = null; }
            if (contour) { contour.Release(); Object.Destroy(contour); contour = null; }
        }
        /// <summary>
        /// The material and command buffer survive disabling and are freed only in OnDestroy.
        /// </summary>
        void OnDisable() { highlighted = false; opacity = 0; ReleaseTextures(); }
        void OnDestroy()
        {
            ReleaseTextures();
            commands?.Release();
            if (material) Object.Destroy(material);
        }
    }

    // A spot light created at runtime on the first-person camera; its range and
    // intensity follow the player's body scale.
    [DisallowMultipleComponent]
    [RequireComponent(typeof(FirstPersonController))]
    public sealed class OperatorFlashlight : MonoBehaviour
    {
        [Min(1f)] public float range = 18f;
        [Min(0f)] public float intensity = 450f;
        [Range(20f, 100f)] public float coneAngle = 58f;
        public Color color = new(1f, 0.96f, 0.86f);
        FirstPersonController player;
        Camera view;
        public bool IsOn { get; private set; }
        public Light Beam { get; private set; }
        void Awake()
        {
            player = GetComponent<FirstPersonController>();
            // The true argument lets this find a camera that is currently inactive.
            view = GetComponentInChildren<Camera>(true);
        }
        public void Toggle()
        {
            // Toggling is ignored while the player or camera is unusable or gameplay input is
            // blocked.
            if (!CanUse || GameSettingsMenu.BlockGameplayInput) return;
            IsOn = !IsOn; RefreshBeam();
            MoonThemedGame.Audio.GameAudio.Ui(MoonThemedGame.Audio.Sound.Flashlight, 1f);
        }
        bool CanUse => player && player.isActiveAndEnabled && view && view.isActiveAndEnabled;
        void LateUpdate()
        {
            if (CanUse && !GameSettingsMenu.BlockGameplayInput && GameControls.Pressed(GameCommand.Flashlight)) Toggle();
            // The beam is refreshed every frame so it follows body scale and inspector edits.
            RefreshBeam();
        }
        void RefreshBeam()
        {
            // The light is created the first time the flashlight turns on. Afterwards it is kept
            // and only enabled or disabled.
            if (!Beam && IsOn && view)
            {
                var item = new GameObject("Operator / Flashlight");
                item.transform.SetParent(view.transform, false);
                Beam = item.AddComponent<Light>();
                Beam.type = LightType.Spot;
                Beam.shadows = LightShadows.Soft;
                Beam.shadowBias = 0.02f;
                Beam.shadowNormalBias = 0.3f;
                Beam.renderMode = LightRenderMode.ForcePixel;
            }
            if (!Beam) return;
            // The 0.1 floor keeps range and intensity from collapsing to zero.
            float scale = Mathf.Max(0.1f, PlayerBody.Scale);
            Beam.transform.SetPositionAndRotation(
                view.transform.position + view.transform.forward * (0.12f * scale), view.transform.rotation);
            Beam.range = range * scale;
            // Intensity grows with the square of scale. At scale 2, range becomes 36 and intensity
            // 1800.
            Beam.intensity = intensity * scale * scale;
            Beam.color = color;
            Beam.spotAngle = coneAngle;
            // With the default 58° cone, the inner angle is 31.9°.
            Beam.innerSpotAngle = coneAngle * 0.55f;
            Beam.enabled = IsOn && CanUse;
        }
        void OnDisable() { if (Beam) Beam.enabled = false; }
        void OnDestroy() { if (Beam) Destroy(Beam.gameObject); }
    }

    // Operator impairment from consumed doses. Dose is held for recoveryDelay seconds after
    // each intake, then wears off one dose every secondsPerDose seconds. Strength follows the
    // square root of the dose fraction, rising at the onset rate and falling at the recovery rate.
    [DisallowMultipleComponent]
    [RequireComponent(typeof(FirstPersonController))]
    public sealed class OperatorIntoxication : MonoBehaviour
    {
        [Min(1f)] public float maximumDose = 5f;
        [Min(0f)] public float recoveryDelay = 8f;
        [Min(1f)] public float secondsPerDose = 24f;
        [Min(0.1f)] public float onsetSeconds = 1f;
        [Min(0.1f)] public float recoverySeconds = 1.5f;
        public float Dose { get; private set; }
        public float Strength { get; private set; }
        public float Phase { get; private set; }

        public Camera ViewCamera { get; private set; }
        float hold;

        // Adds the component on demand to the player that owns the given camera.
        public static void Consume(Camera view, float dose)
        {
            // Zero or negative doses, or a missing camera, do nothing.
            if (!view || dose <= 0f) return;
            var player = view.GetComponentInParent<FirstPersonController>();
            if (!player) return;
            var status = player.GetComponent<OperatorIntoxication>();
            if (!status) status = player.gameObject.AddComponent<OperatorIntoxication>();
            // The consuming camera replaces any camera stored earlier, so Affects now answers for
            // it.
            status.ViewCamera = view;
            status.AddDose(dose);
        }

        public void AddDose(float value)
        {
            if (value <= 0f) return;
            if (!ViewCamera) ViewCamera = GetComponentInChildren<Camera>();
            // The cap is at least 1. With maximumDose 5 and Dose 4.5, adding 2 gives 5.
            Dose = Mathf.Min(Mathf.Max(1f, maximumDose), Dose + value);
            // Each intake resets the hold rather than adding to it.
            hold = recoveryDelay;
        }

        /// <summary>
        /// Scaled time is used, so effects freeze while timeScale is 0.
        /// </summary>
        void Update() { Advance(Time.deltaTime); }

        // Separated from Update so decay, recovery and the strength-vs-time curve can be
        // stepped deterministically.
        public void Advance(float seconds)
        {
            if (seconds <= 0f) return;
            Phase += seconds;
            // Only the part of the step past the hold decays. With hold 3 and a 5 s step, decay is
            // 2 s and the hold ends at 0.
            float decay = Mathf.Max(0f, seconds - hold);
            hold = Mathf.Max(0f, hold - seconds);
            // Once the hold has run out, the dose wears off linearly.
            Dose = Mathf.Max(0f, Dose - decay / Mathf.Max(1f, secondsPerDose));
            // Strength follows the square root of the dose relative to the maximum dose.
            float target = Mathf.Sqrt(Mathf.Clamp01(Dose / Mathf.Max(1f, maximumDose)));
            // The step is limited by the onset or recovery time. With onset 1 s, Strength rises at
            // most 1 per second. Dose 1.25 of 5 gives a target of sqrt(0.25) = 0.5.
            Strength = Mathf.MoveTowards(Strength, target,
                seconds / Mathf.Max(0.1f, target > Strength ? onsetSeconds : recoverySeconds));
            // The value snaps to exactly zero so small leftovers don't keep Affects true.
            if (Dose <= 0f && Strength < 0.0001f) Strength = 0f;
        }

        /// <summary>
        /// True only for the camera recorded at intake, and only while Strength is above the same
        /// threshold.
        /// </summary>
        public bool Affects(Camera camera) { return isActiveAndEnabled && camera && camera == ViewCamera && Strength > 0.0001f; }
    }
}

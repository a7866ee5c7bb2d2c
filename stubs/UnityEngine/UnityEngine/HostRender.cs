// Stand-in for Unity (not Unity's API): the render part of the host: its hooks in the frame (animators advance their
// states; after LateUpdate each enabled camera raises RenderPipelineManager's begin/endCameraRendering), the TextMeshes
// that the screen camera sees for the screen's text, and the view that a rendered frame shows.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static partial class Host
    {
        static partial void AnimationStep(float deltaTime)
        {
            Animator[] animators;
            lock (Animator.all)
            {
                Animator.all.RemoveAll(a => a == null);
                animators = Animator.all.ToArray();
            }
            foreach (var animator in animators)
            {
                if (animator == null || !animator.isActiveAndEnabled) continue;
                float dt = animator.updateMode == AnimatorUpdateMode.UnscaledTime ? Time.unscaledDeltaTime : deltaTime;
                try { animator.Step(dt); }
                catch (System.Exception e) { Debug.LogException(e, animator); }
            }
        }

        static partial void CameraRendering()
        {
            foreach (var camera in Camera.allCameras) Rendering.RenderPipelineManager.RenderCamera(camera);
        }

        // The camera that draws the screen: the enabled one of the highest depth without a target texture.
        static Camera ScreenCamera() => Camera.allCameras.LastOrDefault(c => !c.targetTexture);

        // The text of the enabled TextMeshes (shown by an enabled renderer, if any) whose centre is inside the view and
        // whose lines are large enough there to be read (6 pixels high at least).
        static partial void CollectWorldText(List<string> lines)
        {
            var camera = ScreenCamera();
            if (!camera) return;
            foreach (var text in Object.FindObjectsByType<TextMesh>(FindObjectsSortMode.None))
            {
                var renderer = text.GetComponent<Renderer>();
                if (renderer && !renderer.enabled || string.IsNullOrEmpty(text.text)) continue;
                var v = camera.WorldToViewportPoint(renderer ? renderer.bounds.center : text.transform.position);
                float pixels = text.transform.TransformVector(0f, text.LocalBounds().size.y / text.text.Split('\n').Length, 0f).magnitude
                    / (2f * v.z * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad)) * Screen.height;
                if (pixels >= 6f && v.z > camera.nearClipPlane && v.z < camera.farClipPlane && v.x >= 0f && v.x <= 1f && v.y >= 0f && v.y <= 1f)
                    lines.Add(text.text);
            }
        }

        /// <summary>What a rendered frame shows: the screen camera's position, angles and field of view; the object at
        /// the centre of the view (a ray from the camera, triggers left out), its distance and its material's main
        /// texture; the enabled lights that reach the camera (within their range, or directional).</summary>
        public static string View()
        {
            var camera = ScreenCamera();
            if (!camera) return "no camera";
            var t = camera.transform;
            var lines = new List<string> { "camera " + camera.name + " at " + t.position + ", angles " + t.eulerAngles.ToString("0") + ", fov " + camera.fieldOfView.ToString("0") };
            if (Physics.Raycast(camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f)), out var hit, camera.farClipPlane, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                var renderer = hit.collider.GetComponent<Renderer>();
                var texture = renderer && renderer.sharedMaterial ? renderer.sharedMaterial.mainTexture : null;
                lines.Add("centre: " + hit.collider.name + " at " + hit.distance.ToString("0.00") + " m" + (texture ? ", texture " + texture.name : ""));
            }
            else lines.Add("centre: nothing");
            foreach (var light in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
            {
                float distance = Vector3.Distance(light.transform.position, t.position);
                if (light.isActiveAndEnabled && (light.type == LightType.Directional || distance <= light.range))
                    lines.Add("light on: " + light.name + " (" + light.type + (light.type == LightType.Directional ? ")" : ", " + distance.ToString("0.0") + " m)"));
            }
            return string.Join("\n", lines);
        }
    }
}

/*
 * Shakes game cameras briefly after a nearby meteor impact. The static Kick adds this component to
 * each game camera within range and refreshes its strength and its 0.55 s timer. Each instance
 * offsets its camera's transform just before the render pipeline draws that camera and restores it
 * right after, so the jolt reaches the rendered image without staying in the transform. Turning
 * off the comfort setting cancels the shake at once, and OnDisable unhooks the callbacks and
 * restores any pending offset.
 */
using MoonThemedGame.Interactions;
using UnityEngine;
using UnityEngine.Rendering;

namespace MoonThemedGame.Weather
{
    /// <summary>Temporary camera jolt applied while the camera renders and restored afterwards.</summary>
    [RequireComponent(typeof(Camera))]
    [DisallowMultipleComponent]
    public sealed class MeteorCameraShake : MonoBehaviour
    {
        private Camera view;
        private Vector3 savedPosition;
        private Quaternion savedRotation;
        private float until;
        private float strength;
        private bool applied;

        public bool IsShaking => Time.time < until;

        public static void Kick(Vector3 impact, float range)
        {
            if (!ComfortSettings.CameraShake) return;
            foreach (Camera camera in Camera.allCameras)
            {
                // Falls off linearly with distance, with the range floored at 1: range 40 at
                // distance 10 gives 0.75 and a strength of about 0.034. Taking the maximum keeps a
                // weaker later hit from reducing an ongoing shake.
                float closeness = 1f - Vector3.Distance(camera.transform.position, impact) / Mathf.Max(1f, range);
                if (closeness <= 0f || camera.cameraType != CameraType.Game) continue;
                if (!camera.TryGetComponent(out MeteorCameraShake shake)) shake = camera.gameObject.AddComponent<MeteorCameraShake>();
                shake.strength = Mathf.Max(shake.strength, closeness * 0.045f);
                shake.until = Time.time + 0.55f;
            }
        }

        private void OnEnable()
        {
            view = GetComponent<Camera>();
            RenderPipelineManager.beginCameraRendering += Begin;
            RenderPipelineManager.endCameraRendering += End;
        }
        private void Begin(ScriptableRenderContext context, Camera camera)
        {
            // The applied flag stops a second Begin before End from stacking offsets or
            // overwriting the saved pose.
            if (camera != view || !IsShaking || applied || !ComfortSettings.CameraShake) return;
            savedPosition = transform.position;
            savedRotation = transform.rotation;
            applied = true;
            // Decays linearly to zero over the 0.55 s window; two sines at different frequencies
            // give an irregular wobble.
            float decay = strength * Mathf.Clamp01((until - Time.time) / 0.55f);
            float sideways = Mathf.Sin(Time.time * 67f);
            float vertical = Mathf.Sin(Time.time * 83f + 1f);
            transform.position += transform.right * (sideways * decay) + transform.up * (vertical * decay * 0.65f);
            transform.rotation *= Quaternion.Euler(vertical * decay * 7f, sideways * decay * 5f, sideways * decay * 9f);
        }
        private void End(ScriptableRenderContext context, Camera camera) { if (camera == view) Restore(); }
        private void Restore()
        {
            if (!applied) return;
            transform.SetPositionAndRotation(savedPosition, savedRotation);
            applied = false;
        }
        private void Update()
        {
            if (!ComfortSettings.CameraShake) { until = 0f; Restore(); }
            if (!IsShaking) strength = 0f;
        }
        private void OnDisable()
        {
            RenderPipelineManager.beginCameraRendering -= Begin;
            RenderPipelineManager.endCameraRendering -= End;
            Restore();
        }
    }
}

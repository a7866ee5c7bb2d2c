/*
 * Adds cosmetic wear to fasteners as they turn. The static Turn entry point plays a tool sound,
 * lazily adds one component per bolt, adds the absolute turn amount to that bolt's travel and
 * calls Emit. Emit throttles bursts by time and builds its particle system on first use. The first
 * burst is 8 larger flakes; later bursts give 3 flakes until travel reaches 45, then 1 flake at a
 * slower rate.
 */
using MoonThemedGame.Audio;
using MoonThemedGame.Weather;
using UnityEngine;

namespace MoonThemedGame.Repair
{
    /// <summary>Adds a little in-world wear from cumulative rotation, without changing the gameplay model.</summary>
    public sealed class RepairRust : MonoBehaviour
    {
        private ParticleSystem particles;
        private float next;
        private float travel;
        private System.Random random;
        private bool first = true;

        /// <summary>
        /// Seeded lazily from the instance ID, so each bolt draws from its own sequence.
        /// </summary>
        private float Sample(float min, float max)
        {
            random ??= new System.Random(GetInstanceID());
            return min + (max - min) * (float)random.NextDouble();
        }

        public static void Turn(RepairBolt bolt, float accepted)
        {
            // Turns outside play mode or smaller than 0.001 in magnitude produce no sound or wear.
            if (!Application.isPlaying || Mathf.Abs(accepted) < 0.001f) return;
            GameAudio.ToolStroke(bolt.Kind, bolt.transform.position, 0.5f);
            var rust = bolt.GetComponent<RepairRust>();
            if (!rust) rust = bolt.gameObject.AddComponent<RepairRust>();
            rust.travel += Mathf.Abs(accepted);
            rust.Emit();
        }

        private void Emit()
        {
            // The next time is set before the material check, so a missing material also skips the
            // following interval.
            if (Time.time < next) return;
            // Bursts fire at most every 0.12 s until travel reaches 45, then every 0.23 s.
            next = Time.time + (travel < 45.0f ? 0.12f : 0.23f);
            // Start as dry metallic dust, then eventually leave sparse brown oxide flakes.
            if (!particles)
            {
                Material dustMaterial = RepairFeedbackFx.DustMaterial;
                if (!dustMaterial) return;
                particles = WeatherImpactFx.MakeParticles(transform, "Fastener / rust flakes", dustMaterial, 0.45f, 0.010f, 48, false);
                particles.gameObject.layer = gameObject.layer;
                var main = particles.main;
                main.gravityModifier = 0.25f;
                var size = particles.sizeOverLifetime; size.enabled = false;
                var rendering = particles.GetComponent<ParticleSystemRenderer>();
                rendering.renderMode = ParticleSystemRenderMode.Mesh;
                rendering.mesh = RepairFeedbackFx.FlakeMesh;
                main.startRotation3D = true;
                main.startRotationX = new ParticleSystem.MinMaxCurve(0.0f, Mathf.PI * 2.0f);
                main.startRotationY = new ParticleSystem.MinMaxCurve(0.0f, Mathf.PI * 2.0f);
                var spin = particles.rotationOverLifetime;
                spin.enabled = true; spin.separateAxes = true;
                spin.x = new ParticleSystem.MinMaxCurve(1.7f);
                spin.y = new ParticleSystem.MinMaxCurve(2.4f);
            }
            // Offsets, speeds and sizes scale with PlayerBody.Scale, floored at 0.1.
            float scale = Mathf.Max(0.1f, PlayerBody.Scale);
            if (!particles.isPlaying) particles.Play();
            int count = first ? 8 : (travel < 45.0f ? 3 : 1);
            for (int i = 0; i < count; i++)
            {
                particles.Emit(new ParticleSystem.EmitParams
                {
                    position = transform.position + transform.up * 0.012f * scale,
                    velocity = (new Vector3(Sample(-1f, 1f), Sample(-1f, 1f), Sample(-1f, 1f)) * 0.18f + transform.up * 0.12f) * scale,
                    startSize = Sample(first ? 0.021f : 0.007f, first ? 0.046f : 0.016f) * scale, startLifetime = Sample(0.4f, 0.9f),
                    startColor = new Color(0.55f, 0.29f, 0.11f, 1.0f)
                }, 1);
            }
            // Cleared only after a burst has actually been emitted.
            first = false;
        }

    }
}

/*
 * Spawns a throwaway particle burst at a hit point: a new holder object per call, one particle
 * system built on it, a fixed number of particles emitted off the surface normal, and the holder
 * destroyed shortly after. The glass flag switches colour, count, size, lifetime and gravity and
 * draws the shared flake mesh instead of billboards. Sizes, speeds and offset all scale with the
 * caller's scale.
 */
using UnityEngine;

namespace MoonThemedGame.Repair
{
    // A short burst where a shot lands on a zombie or breaks a lamp: dark spatter that drops
    // away from the wound, or glittering shards of glass that tumble to the floor.
    public static class ZombieImpact
    {
        public static void Emit(Vector3 point, Vector3 normal, float scale, Material particles, bool glass)
        {
            // With no material given and no shared dust material available, the call produces no
            // effect at all.
            var material = particles ? particles : RepairFeedbackFx.DustMaterial;
            if (!material) return;
            var holder = new GameObject(glass ? "Impact / glass shards" : "Impact / zombie spatter");
            holder.transform.position = point;
            var burst = Weather.WeatherImpactFx.MakeParticles(holder.transform, holder.name, material, glass ? 0.9f : 0.6f, 0.02f * scale, 32, false);
            var main = burst.main; main.gravityModifier = glass ? 0.9f : 0.6f;
            if (glass)
            {
                var rendering = burst.GetComponent<ParticleSystemRenderer>();
                rendering.renderMode = ParticleSystemRenderMode.Mesh; rendering.mesh = RepairFeedbackFx.FlakeMesh;
            }
            if (!burst.isPlaying) burst.Play();
            int count = glass ? 24 : 14;
            for (int i = 0; i < count; i++)
                burst.Emit(new ParticleSystem.EmitParams
                {
                    position = point + normal * (0.01f * scale),
                    velocity = (normal * Random.Range(0.6f, 1.6f) + Random.insideUnitSphere * 0.9f) * scale,
                    startSize = Random.Range(glass ? 0.01f : 0.015f, glass ? 0.03f : 0.04f) * scale,
                    startLifetime = Random.Range(0.4f, glass ? 1.1f : 0.7f),
                    startColor = glass ? new Color(0.85f, 0.95f, 1f, 0.9f) : new Color(0.3f, 0.06f, 0.05f, 1f)
                }, 1);
            // Two seconds outlasts the longest lifetime, 1.1 s for glass.
            Object.Destroy(holder, 2f);
        }
    }
}

using MoonThemedGame.Repair;
using MoonThemedGame.Weather;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MoonThemedGame.Rendering
{
    /// <summary>
    /// A small burst of motes where something touches the world, thrown off along the surface normal and settling in the
    /// low gravity: regolith dust by default. It lives on the owner's layer and in its scene, so the camera that sees
    /// the owner sees the burst.
    /// </summary>
    public static class ImmersionFx
    {
        /// <param name="size">World size of the burst (the toucher's size).</param>
        /// <param name="accent">Pale accent flecks that gravity pulls straight back onto the surface.</param>
        /// <param name="sparks">Hot sparks that fly off fast and are pulled down as they cool.</param>
        /// <param name="concrete">Grey concrete grit instead of regolith.</param>
        public static void Burst(Transform owner, Vector3 point, Vector3 normal, float size, int count,
            bool accent = false, bool sparks = false, bool concrete = false)
        {
            Material material = RepairFeedbackFx.DustMaterial;
            // Without the shared dust material no burst is made.
            if (!material) return;
            var holder = new GameObject(sparks ? "Immersion / sparks" : "Immersion / motes");
            // Matching the owner's layer and scene keeps the burst visible to whichever camera
            // renders the owner.
            holder.layer = owner.gameObject.layer;
            SceneManager.MoveGameObjectToScene(holder, owner.gameObject.scene);
            holder.transform.position = point;
            // Sparks die fastest, then accent flecks, then plain dust. Heavier gravity on the
            // short-lived kinds pulls them back sooner.
            float lifetime = sparks ? 0.4f : accent ? 0.8f : 1.3f;
            var motes = WeatherImpactFx.MakeParticles(holder.transform, holder.name, material, lifetime, 0.03f * size, count, false);
            var main = motes.main;
            main.gravityModifier = sparks ? 0.5f : accent ? 0.35f : 0.06f;
            if (sparks) { var growth = motes.sizeOverLifetime; growth.enabled = false; }
            // The spark colour goes above 1 in red and green, which is an HDR value.
            Color color = sparks ? new Color(2f, 1.5f, 0.8f, 1f)
                : accent ? new Color(0.9f, 0.88f, 0.8f, 0.8f)
                : concrete ? new Color(0.62f, 0.62f, 0.6f, 0.55f)
                : new Color(0.55f, 0.52f, 0.47f, 0.5f);
            float speed = sparks ? 2.2f : accent ? 0.9f : 0.45f;
            // Play before Emit so the manually emitted particles simulate.
            motes.Play();
            for (int i = 0; i < count; i++)
                motes.Emit(new ParticleSystem.EmitParams
                {
                    position = point + Random.insideUnitSphere * (0.02f * size),
                    velocity = (normal * Random.Range(0.4f, 1f) + Random.insideUnitSphere * 0.6f) * (speed * size),
                    startSize = Random.Range(sparks ? 0.004f : 0.02f, sparks ? 0.01f : 0.05f) * size,
                    startLifetime = Random.Range(0.6f, 1f) * lifetime,
                    startColor = color
                }, 1);
            // Every particle's lifetime is at most the base lifetime, so the 0.5 s margin lets the
            // last of them fade before the holder goes.
            Object.Destroy(holder, lifetime + 0.5f);
        }
    }
}

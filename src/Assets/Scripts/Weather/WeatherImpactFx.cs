/*
 * Builds the meteor weather's visuals from generated objects: MakeParticles makes a world-space
 * particle system that stays silent until fed, MakeRing makes a flat ground disc, and Spawn makes
 * one impact from a short point light and two particle bursts. Spawn calls MakeParticles twice and
 * then adjusts the debris system, so changes to MakeParticles' defaults reach both bursts. The
 * ring's quad is built once and kept in a static field that every ring shares. Everything Spawn
 * makes sits under the weather object and is destroyed on timers, so callers never clean up
 * impacts.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace MoonThemedGame.Weather
{
    /// <summary>
    /// Builds the weather's effects and the particle systems that the other effects share: the meteor's warning ring
    /// and the dust, debris and flash where it lands.
    /// </summary>
    public static class WeatherImpactFx
    {
        /// <summary>
        /// Shared by every ring; a destroyed mesh tests false in Unity, so RingMesh would build a
        /// new one.
        /// </summary>
        private static Mesh ring;

        /// <summary>
        /// A child particle system in world space that holds still until told: emission and shape off, particles
        /// fading in and out and spreading as they age. A looping one plays at once; the others are fed with Emit.
        /// </summary>
        public static ParticleSystem MakeParticles(Transform parent, string name, Material material, float lifetime, float size, int maxParticles, bool loop)
        {
            var holder = new GameObject(name);
            holder.transform.SetParent(parent, false);
            holder.layer = parent.gameObject.layer;
            var particles = holder.AddComponent<ParticleSystem>();
            // Stopped and cleared straight after AddComponent so the settings below can be
            // changed, because Unity does not accept a new main.duration while a system plays.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = particles.main;
            main.loop = loop;
            main.playOnAwake = false;
            // The duration is kept at 0.1 s or more, so a lifetime of 0 still gives a valid
            // duration.
            main.duration = Mathf.Max(0.1f, lifetime);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = lifetime;
            main.startSize = size;
            // Particles fed through Emit get their speed from the velocity passed with them;
            // without one they stay where they were placed.
            main.startSpeed = 0f;
            main.maxParticles = maxParticles;
            // With emission off, the system makes nothing by itself: only Emit adds particles.
            var emission = particles.emission; emission.enabled = false;
            var shape = particles.shape; shape.enabled = false;
            var color = particles.colorOverLifetime; color.enabled = true;
            var fade = new Gradient();
            // Alpha climbs from 0 to full over the first tenth of a particle's life and then falls
            // back to 0 at its end; the colour keys are white, so the start colour shows
            // unchanged.
            fade.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.1f), new GradientAlphaKey(0f, 1f) });
            color.color = fade;
            var growth = particles.sizeOverLifetime; growth.enabled = true;
            // The size multiplier runs from 0.6 at birth to 1.5 at death, so a particle of size 2
            // grows from 1.2 to 3.
            growth.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 1.5f));
            var renderer = particles.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // One-shot systems stay stopped here, and their callers start them, as Spawn does
            // before each burst.
            if (loop) particles.Play();
            return particles;
        }

        /// <summary>A flat disc on the ground under the parent; its material draws the ring and the countdown.</summary>
        public static MeshRenderer MakeRing(Transform parent, Material material, float diameter)
        {
            var holder = new GameObject("Meteorite / warning ring");
            holder.transform.SetParent(parent, false);
            // The quad is one unit wide, so this scale makes the disc exactly diameter across in X
            // and Z.
            holder.transform.localScale = Vector3.one * diameter;
            holder.layer = parent.gameObject.layer;
            holder.AddComponent<MeshFilter>().sharedMesh = RingMesh;
            var renderer = holder.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return renderer;
        }

        /// <summary>A meteorite lands: a flash, a dust cloud thrown off the surface and debris falling back.</summary>
        public static void Spawn(MoonWeatherSystem weather, Vector3 point, Vector3 normal, float diameter)
        {
            var impact = new GameObject("Meteorite / impact");
            impact.transform.SetParent(weather.transform, false);
            // Turns the impact's local up onto the surface normal, so children placed along local
            // up stand off sloped ground.
            impact.transform.SetPositionAndRotation(point, Quaternion.FromToRotation(Vector3.up, normal));
            var flash = new GameObject("Meteorite / impact flash").AddComponent<Light>();
            flash.transform.SetParent(impact.transform, false);
            // Half a diameter up along the normal, with a range of six diameters: a diameter of 2
            // puts the light 1 unit up with range 12.
            flash.transform.localPosition = Vector3.up * diameter * 0.5f;
            flash.type = LightType.Point;
            flash.color = new Color(1f, 0.55f, 0.2f);
            flash.intensity = 8f;
            flash.range = diameter * 6f;
            flash.shadows = LightShadows.None;
            // The flash lasts a quarter second, long before the impact object goes at 5 s.
            Object.Destroy(flash.gameObject, 0.25f);
            // Without assets or a particle material, the impact is only the flash.
            Material material = weather.assets ? weather.assets.particleMaterial : null;
            if (material)
            {
                // Up to 96 dust particles, 60 of them emitted at once; each Emit sets its own size
                // and lifetime, which replace the defaults passed here.
                var dust = MakeParticles(impact.transform, "Meteorite / impact dust", material, 3.5f, diameter * 0.5f, 96, false);
                dust.Play();
                // Each puff moves mostly outward along the normal, plus a spread across the
                // surface; for a diameter of 2, the outward speed is 0.5–2 × 0.8, that is 0.4–1.6.
                for (int i = 0; i < 60; i++)
                    dust.Emit(new ParticleSystem.EmitParams
                    {
                        position = point + normal * (diameter * 0.1f) + Random.insideUnitSphere * (diameter * 0.3f),
                        velocity = (normal * Random.Range(0.5f, 2f) + Vector3.ProjectOnPlane(Random.insideUnitSphere, normal) * 2.5f) * diameter * 0.4f,
                        startSize = Random.Range(0.3f, 0.7f) * diameter,
                        startLifetime = Random.Range(2f, 3.5f),
                        startColor = new Color(0.6f, 0.57f, 0.52f, 0.6f)
                    }, 1);
                // Debris chips are small, 2–8% of the diameter as emitted, and fall back under 0.3
                // of normal gravity.
                var debris = MakeParticles(impact.transform, "Meteorite / debris", material, 1.6f, diameter * 0.05f, 48, false);
                var main = debris.main; main.gravityModifier = 0.3f;
                // Growth off, so chips keep their emitted size instead of swelling like dust.
                var growth = debris.sizeOverLifetime; growth.enabled = false;
                debris.Play();
                for (int i = 0; i < 32; i++)
                    debris.Emit(new ParticleSystem.EmitParams
                    {
                        position = point + normal * (diameter * 0.1f),
                        velocity = (normal * Random.Range(2f, 5f) + Random.insideUnitSphere * 3f) * diameter * 0.5f,
                        startSize = Random.Range(0.02f, 0.08f) * diameter,
                        startLifetime = Random.Range(0.8f, 1.6f),
                        startColor = new Color(0.32f, 0.3f, 0.28f, 1f)
                    }, 1);
            }
            // Destroying the impact also removes its dust and debris children; 5 s outlasts the
            // longest dust lifetime of 3.5 s.
            Object.Destroy(impact, 5f);
        }

        /// <summary>A unit quad lying in the XZ plane, facing up.</summary>
        private static Mesh RingMesh
        {
            get
            {
                if (ring) return ring;
                ring = new Mesh { name = "Meteorite / warning ring" };
                // Corners at ±0.5 keep the quad one unit wide, and the UVs run 0 to 1 from corner
                // to corner for the material.
                ring.vertices = new[] { new Vector3(-0.5f, 0f, -0.5f), new Vector3(-0.5f, 0f, 0.5f), new Vector3(0.5f, 0f, 0.5f), new Vector3(0.5f, 0f, -0.5f) };
                ring.uv = new[] { new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f) };
                // This winding gives an upward normal once RecalculateNormals runs, so the quad
                // faces the sky.
                ring.triangles = new[] { 0, 1, 2, 0, 2, 3 };
                ring.RecalculateNormals();
                ring.RecalculateBounds();
                return ring;
            }
        }
    }
}

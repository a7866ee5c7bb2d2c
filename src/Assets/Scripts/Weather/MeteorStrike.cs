/*
 * Stages one meteor strike at a chosen ground point. Initialize picks a diameter and places a
 * warning ring; then each Advance counts down the warning, creates the meteorite for the final
 * fall and moves it in along an accelerating path. When the time runs out, the strike hands the
 * impact to the weather system's ResolveStrike and destroys itself. Advance is public, so the
 * strike can also be stepped by an explicit amount instead of frame time.
 */
using UnityEngine;

namespace MoonThemedGame.Weather
{
    /// <summary>Owns one staged strike: warning circle, falling meteor and impact.</summary>
    public sealed class MeteorStrike : MonoBehaviour
    {
        /// <summary>The meteorite model's unscaled diameter.</summary>
        public const float ReferenceDiameter = 0.85f;

        private MoonWeatherSystem weather;
        /// <summary>
        /// The start point is offset 60 up and sideways, so the meteor comes in at an angle rather
        /// than straight down.
        /// </summary>
        private Vector3 point, normal, start;
        private float elapsed, warning;
        private GameObject meteor;
        private MeshRenderer marker;
        private MaterialPropertyBlock properties;
        private bool resolved;
        public float Remaining => Mathf.Max(0, warning - elapsed);
        public Vector3 Target => point;
        public bool HasFallen => resolved;
        /// <summary>The diameter chosen for this meteor.</summary>
        public float Diameter { get; private set; }

        private void Awake() => properties = new MaterialPropertyBlock();
        public void Initialize(MoonWeatherSystem system, Vector3 target, Vector3 surfaceNormal)
        {
            weather = system; point = target; normal = surfaceNormal;
            // The warning never lasts less than 5 seconds, whatever the system setting.
            warning = Mathf.Max(5, system.warningSeconds);
            // The range is sorted and floored: (2, 0.05) gives lower 0.1 and upper 2.
            float lower = Mathf.Max(0.1f, Mathf.Min(system.meteorDiameterRange.x, system.meteorDiameterRange.y));
            float upper = Mathf.Max(lower, Mathf.Max(system.meteorDiameterRange.x, system.meteorDiameterRange.y));
            Diameter = Random.Range(lower, upper);
            start = point + Vector3.up * 60f + new Vector3(-24f, 0, 16f);
            transform.SetPositionAndRotation(point, Quaternion.FromToRotation(Vector3.up, normal));
            // Ring size is the larger of 2.3 × strikeRadius and 1.25 × the meteor diameter.
            marker = WeatherImpactFx.MakeRing(transform, system.assets.warningMaterial, Mathf.Max(system.strikeRadius * 2.3f, Diameter * 1.25f));
            marker.transform.localPosition = Vector3.up * 0.035f;
            UpdateMarker();
        }

        private void Update() => Advance(Time.deltaTime);

        /// <summary>Advances the strike by the given number of seconds.</summary>
        public void Advance(float seconds)
        {
            if (resolved || !weather) return;
            elapsed += Mathf.Max(0, seconds);
            // The fall is capped by the warning, so the meteor never has to appear before the
            // strike begins.
            float fall = Mathf.Min(weather.fallSeconds, warning);
            // Created once; without a prefab no meteor is shown, but the countdown and impact
            // still happen.
            if (Remaining <= fall && !meteor && weather.assets.meteoritePrefab)
            {
                meteor = Instantiate(weather.assets.meteoritePrefab, start, Random.rotation, transform);
                // A diameter of 1.7 gives scale 2 relative to the 0.85 model.
                float scale = Diameter / ReferenceDiameter;
                // Scale the model and its trail widths to the chosen diameter.
                meteor.transform.localScale *= scale;
                foreach (TrailRenderer trail in meteor.GetComponentsInChildren<TrailRenderer>())
                    trail.widthMultiplier *= scale;
                AddBurningTrail();
            }
            if (meteor)
            {
                // Squared progress makes the fall accelerate: with 1 s left of a 2 s fall, the
                // meteor has covered a quarter of its path. It lands with its centre half a
                // diameter off the surface along the normal.
                float progress = 1f - Remaining / Mathf.Max(0.01f, fall);
                meteor.transform.position = Vector3.Lerp(start, point + normal * (Diameter * .5f), progress * progress);
                meteor.transform.Rotate(160f * seconds, 65f * seconds, 30f * seconds, Space.Self);
            }
            UpdateMarker();
            if (Remaining <= 0)
            {
                // Set before ResolveStrike, so further Advance calls on this strike do nothing.
                resolved = true;
                weather.ResolveStrike(point, normal, Diameter);
                // Detach the meteor's particles so they stop emitting and fade out on their own.
                if (meteor)
                    foreach (ParticleSystem effect in meteor.GetComponentsInChildren<ParticleSystem>())
                    {
                        effect.transform.SetParent(weather.transform, true);
                        effect.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                        Destroy(effect.gameObject, 4f);
                    }
                Destroy(gameObject);
            }
        }

        private void AddBurningTrail()
        {
            var fire = WeatherImpactFx.MakeParticles(meteor.transform, "Meteor flames", weather.assets.particleMaterial, .5f, Diameter * .6f, 160, true);
            var main = fire.main; main.startColor = new ParticleSystem.MinMaxGradient(new Color(3f, 1f, .1f));
            var emission = fire.emission; emission.enabled = true; emission.rateOverTime = 90f;
            var shape = fire.shape; shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = .25f;
            // Parenting under the weather object resets the emitter's scale there and then returns
            // it to the meteor, keeping its world pose but not inheriting the meteor's
            // enlargement.
            fire.transform.SetParent(weather.transform, true); fire.transform.localScale = Vector3.one; fire.transform.SetParent(meteor.transform, true);
            // In Shape scaling mode, the transform scale resizes the emitter shape but not the
            // particles themselves.
            main = fire.main; main.scalingMode = ParticleSystemScalingMode.Shape;
            var smoke = WeatherImpactFx.MakeParticles(fire.transform, "Meteor smoke trail", weather.assets.particleMaterial, 2f, Diameter * .45f, 140, true);
            main = smoke.main; main.startColor = new ParticleSystem.MinMaxGradient(new Color(.18f, .16f, .14f, .75f));
            main.scalingMode = ParticleSystemScalingMode.Shape;
            emission = smoke.emission; emission.enabled = true; emission.rateOverTime = 40f;
            var light = new GameObject("Meteor fire light").AddComponent<Light>();
            light.transform.SetParent(fire.transform, false); light.color = new Color(1f, .4f, .08f);
            light.intensity = 4f; light.range = Diameter * 4f; light.shadows = LightShadows.None;
        }

        private void UpdateMarker()
        {
            if (!marker) return;
            // The ring's countdown runs from 1 at the start to 0 at impact.
            properties.SetFloat("_Countdown", Remaining / warning);
            properties.SetFloat("_Opacity", 0.75f);
            marker.SetPropertyBlock(properties);
        }
    }
}

using MoonThemedGame.Repair;
using MoonThemedGame.Weather;
using UnityEngine;

namespace MoonThemedGame.Rendering
{
    /// <summary>Dust motes that hang and drift slowly in the air around this point, such as the base's ventilation.</summary>
    [DisallowMultipleComponent]
    public sealed class EnvironmentalMotes : MonoBehaviour
    {
        /// <summary>Starts the motes in a sphere sized for the operator's scale; no material: the shared dust.</summary>
        public void Configure(Material material, float scale)
        {
            scale = Mathf.Max(0.1f, scale);
            var motes = WeatherImpactFx.MakeParticles(transform, "Motes / floating dust", material ? material : RepairFeedbackFx.DustMaterial, 9f, 0.012f * scale, 160, true);
            var main = motes.main;
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.01f * scale, 0.05f * scale);
            main.startColor = new Color(0.8f, 0.78f, 0.72f, 0.25f);
            var emission = motes.emission; emission.enabled = true; emission.rateOverTime = 16f;
            var shape = motes.shape; shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 2.5f * scale;
        }
    }
}

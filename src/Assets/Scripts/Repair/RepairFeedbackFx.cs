using System.Collections.Generic;
using MoonThemedGame.Weather;
using UnityEngine;

namespace MoonThemedGame.Repair
{
    /// <summary>
    /// Small effects on one robot part: grit where the hammer lands, dust as the part touches and seats in
    /// its slot, dust thrown by a wheel spinning up, a vent when the battery boots and sparks from a loose
    /// contact. The dust material and the flake mesh are shared by the other repair and rover effects.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class RepairFeedbackFx : MonoBehaviour
    {
        private static Material dustMaterial;
        private static Mesh flakeMesh;
        private ParticleSystem dust, flakes;
        private RepairRobotTarget robot;
        private System.Random random;

        public static Material DustMaterial
        {
            get
            {
                if (dustMaterial) return dustMaterial;
                var shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
                if (!shader) return null;
                dustMaterial = new Material(shader) { name = "Repair dust", hideFlags = HideFlags.HideAndDontSave };
                dustMaterial.SetColor("_BaseColor", new Color(.62f, .6f, .55f, .5f));
                return dustMaterial;
            }
        }

        /// <summary>A thin chip folded along one edge, drawn from both sides.</summary>
        public static Mesh FlakeMesh
        {
            get
            {
                if (flakeMesh) return flakeMesh;
                flakeMesh = new Mesh { name = "Repair flake" };
                flakeMesh.SetVertices(new List<Vector3>
                {
                    new Vector3(-.5f, 0f, -.4f), new Vector3(.5f, 0f, -.3f), new Vector3(.1f, .12f, .5f), new Vector3(-.3f, -.1f, .45f)
                });
                flakeMesh.SetTriangles(new List<int> { 0, 2, 1, 0, 1, 2, 0, 3, 2, 0, 2, 3 }, 0);
                flakeMesh.RecalculateNormals();
                flakeMesh.RecalculateBounds();
                return flakeMesh;
            }
        }

        /// <summary>The effects of a part visual, added on first use.</summary>
        public static RepairFeedbackFx For(GameObject part)
        {
            if (!part) return null;
            var fx = part.GetComponent<RepairFeedbackFx>();
            return fx ? fx : part.AddComponent<RepairFeedbackFx>();
        }

        public void ResetForOrder(RepairRobotTarget owner)
        {
            robot = owner;
            if (dust) dust.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (flakes) flakes.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        /// <summary>Grit and dust thrown back toward the hammer from the point it struck.</summary>
        public void Hammer(Vector3 viewerPosition)
        {
            Bounds part = Geometry(out float size);
            Vector3 point = part.ClosestPoint(viewerPosition);
            Vector3 back = (viewerPosition - point).normalized;
            Chips(point, back, 6, size, new Color(.45f, .43f, .4f, 1f), 1.2f);
            Dust(point, back * .25f, 8, size, .5f);
        }

        /// <summary>A ring of dust pressed out of the seam as the part goes flush.</summary>
        public void Seated()
        {
            Bounds part = Geometry(out float size);
            Vector3 outward = Outward();
            Vector3 side = Vector3.Cross(outward, Mathf.Abs(outward.y) > .9f ? Vector3.right : Vector3.up).normalized;
            for (int i = 0; i < 12; i++)
            {
                Vector3 around = Quaternion.AngleAxis(i * 30f, outward) * side;
                Dust(part.center + around * (size * .8f), around * .3f + outward * .1f, 1, size, .45f);
            }
        }

        /// <summary>The first touch of the part against its slot: a few chips and a little dust.</summary>
        public void InitialContact()
        {
            Bounds part = Geometry(out float size);
            Vector3 outward = Outward();
            Chips(part.center + outward * (size * .4f), outward, 4, size, new Color(.5f, .48f, .44f, 1f), .6f);
            Dust(part.center, outward * .2f, 5, size, .4f);
        }

        /// <summary>Regolith kicked out from under a wheel as it starts to spin.</summary>
        public void WheelStarted()
        {
            Bounds part = Geometry(out float size);
            Vector3 ground = new Vector3(part.center.x, part.min.y, part.center.z);
            Dust(ground, Vector3.up * .15f, 12, size, .55f);
            Chips(ground, Vector3.up, 5, size, new Color(.4f, .38f, .34f, 1f), .8f);
        }

        /// <summary>A pale vent of dust from the top of the battery as the robot powers up.</summary>
        public void BootVent()
        {
            Bounds part = Geometry(out float size);
            Dust(new Vector3(part.center.x, part.max.y, part.center.z), Vector3.up * .6f, 16, size, .35f);
        }

        /// <summary>Sparks from a fastener that does not hold its contact.</summary>
        public void ContactFault()
        {
            Bounds part = Geometry(out float size);
            Vector3 outward = Outward();
            Chips(part.center + outward * (size * .5f), outward, 8, size * .6f, new Color(2f, 1.5f, .8f, 1f), 2f);
        }

        private Bounds Geometry(out float size)
        {
            Bounds part = RepairPartMount.GeometryBounds(transform);
            size = Mathf.Max(.05f, part.extents.magnitude);
            return part;
        }

        private Vector3 Outward()
        {
            if (!robot) robot = GetComponentInParent<RepairRobotTarget>();
            return robot ? RepairBolt.Outward(robot, gameObject, out _) : transform.up;
        }

        private float Range(float a, float b)
        {
            random ??= new System.Random(GetInstanceID());
            return a + (b - a) * (float)random.NextDouble();
        }

        private Vector3 Scatter() => new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));

        private void Dust(Vector3 point, Vector3 velocity, int count, float size, float alpha)
        {
            if (!dust)
            {
                Material material = DustMaterial;
                if (!material) return;
                dust = WeatherImpactFx.MakeParticles(transform, "Repair part / dust", material, 1.4f, .05f, 96, false);
                dust.gameObject.layer = gameObject.layer;
            }
            if (!dust.isPlaying) dust.Play();
            for (int i = 0; i < count; i++)
                dust.Emit(new ParticleSystem.EmitParams
                {
                    position = point + Scatter() * (size * .05f),
                    velocity = (velocity + Scatter() * .12f) * size,
                    startSize = Range(.08f, .16f) * size,
                    startLifetime = Range(.8f, 1.4f),
                    startColor = new Color(.55f, .52f, .47f, alpha)
                }, 1);
        }

        private void Chips(Vector3 point, Vector3 direction, int count, float size, Color color, float speed)
        {
            if (!flakes)
            {
                Material material = DustMaterial;
                if (!material) return;
                flakes = WeatherImpactFx.MakeParticles(transform, "Repair part / flakes", material, .5f, .01f, 48, false);
                flakes.gameObject.layer = gameObject.layer;
                var main = flakes.main;
                main.gravityModifier = .4f;
                var growth = flakes.sizeOverLifetime; growth.enabled = false;
                var rendering = flakes.GetComponent<ParticleSystemRenderer>();
                rendering.renderMode = ParticleSystemRenderMode.Mesh;
                rendering.mesh = FlakeMesh;
            }
            if (!flakes.isPlaying) flakes.Play();
            for (int i = 0; i < count; i++)
                flakes.Emit(new ParticleSystem.EmitParams
                {
                    position = point + Scatter() * (size * .03f),
                    velocity = (direction * .6f + Scatter() * .4f) * (speed * size),
                    startSize = Range(.015f, .035f) * size,
                    startLifetime = Range(.25f, .5f),
                    startColor = color
                }, 1);
        }
    }
}

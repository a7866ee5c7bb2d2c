/*
 * Dims and flickers the rover's headlight beam and the emissive faces of its headlight meshes as
 * the robot's power runs out, then puts them back once the robot reports Online again. Configure
 * must run first. It records the beam's nominal intensity and collects every emissive material
 * slot on renderers that sit under a part named with "headlight". Each LateUpdate turns the
 * robot's remaining time into a lit level and writes it through per-slot property blocks, so the
 * shared materials are never edited. The changed flag makes Restore run only after something was
 * dimmed, and OnDisable restores as well.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MoonThemedGame.Scavenger
{
    /// <summary>
    /// Makes the rover visibly lose its headlights on the way out of power:
    /// the output - beam and the emissive lamp faces alike - droops and then
    /// flickers until it is dark.  Reads from the robot itself, so a recharge
    /// brings it back.
    /// </summary>
    [DefaultExecutionOrder(200)]
    public sealed class RoverPowerFx : MonoBehaviour
    {
        /// <summary>
        /// One material slot of one headlight renderer. saved is the block as it was found and is
        /// written back on restore. working is rewritten every frame. emission and tint are the
        /// starting colours, read from the existing block when it sets them and otherwise from the
        /// material.
        /// </summary>
        sealed class LampFace
        {
            public Renderer renderer;
            public int slot;
            public MaterialPropertyBlock saved;
            public MaterialPropertyBlock working;
            public Color emission;
            public Color tint;
        }

        readonly List<LampFace> faces = new List<LampFace>();
        Light beam;
        ScavengerRobotState state;
        float nominal;
        bool changed;

        public void Configure(Light light, ScavengerRobotState robot)
        {
            beam = light;
            state = robot;
            nominal = light.intensity;
            // A later call still rebinds the beam and the robot but keeps the faces already found,
            // so no slot is collected twice.
            if (faces.Count > 0 || !robot)
            {
                return;
            }
            foreach (var mesh in robot.GetComponentsInChildren<MeshRenderer>())
            {
                var lamp = false;
                // The walk starts at the mesh itself and stops before the robot's root, so the
                // root's own name never marks a lamp. The match ignores case.
                for (var part = mesh.transform;
                    part && part != robot.transform;
                    part = part.parent)
                {
                    if (part.name.ToLowerInvariant().Contains("headlight"))
                    {
                        lamp = true;
                        break;
                    }
                }
                if (!lamp)
                {
                    continue;
                }
                var materials = mesh.sharedMaterials;
                for (var i = 0; i < materials.Length; i++)
                {
                    var material = materials[i];
                    if (!material || !material.HasProperty("_EmissionColor"))
                    {
                        continue;
                    }
                    // Two blocks are filled from the same slot: one stays untouched for Restore,
                    // the other is edited each frame.
                    var previous = new MaterialPropertyBlock();
                    mesh.GetPropertyBlock(previous, i);
                    var working = new MaterialPropertyBlock();
                    mesh.GetPropertyBlock(working, i);
                    faces.Add(new LampFace
                    {
                        renderer = mesh,
                        slot = i,
                        saved = previous,
                        working = working,
                        emission = previous.HasColor("_EmissionColor") ? previous.GetColor("_EmissionColor") : material.GetColor("_EmissionColor"),
                        tint = previous.HasColor("_BaseColor") ? previous.GetColor("_BaseColor") : material.HasProperty("_BaseColor") ? material.GetColor("_BaseColor") : Color.white,
                    });
                }
            }
        }

        void LateUpdate()
        {
            if (!beam || !state)
            {
                return;
            }
            if (state.Status == RobotStatus.Online)
            {
                if (changed)
                {
                    Restore();
                }
                return;
            }
            var timeLeft = state.TimeLeft;
            // Any status other than Online or Failing counts as no time left, so the lamps go
            // fully dark.
            if (state.Status != RobotStatus.Failing)
            {
                timeLeft = 0f;
            }
            var flicker = Mathf.PerlinNoise(Time.time * 21f, 3f);
            // Above 2.6 s the beam stays on. Between 0.35 s and 2.6 s it shows only while the
            // noise exceeds 0.32. Below 0.35 s it is off. At 1.3 s left, intensity is Lerp(0.18,
            // 1, 0.5) = 0.59 × nominal.
            beam.enabled = timeLeft > 0.35f && (timeLeft > 2.6f || flicker > 0.32f);
            beam.intensity = nominal * Mathf.Lerp(0.18f, 1f, Mathf.Clamp01(timeLeft / 2.6f));
            for (var i = 0; i < faces.Count; i++)
            {
                var face = faces[i];
                if (!face.renderer)
                {
                    continue;
                }
                // The first lamp faces die last; later ones cut out earlier.
                var cutAt = 0.65f + Mathf.Min(i, 5) * 0.2f;
                // Face 0 cuts at 0.65 s, face 1 at 0.85 s, and face 5 onward at 1.65 s. Between
                // cutAt and 2.6 s a face flickers between full and 0.15.
                var lit = timeLeft > 2.6f
                    ? 1f
                    : timeLeft < cutAt
                        ? 0f
                        : Mathf.PerlinNoise(Time.time * 17f, i * 3f) > 0.28f
                            ? 1f
                            : 0.15f;
                face.working.SetColor("_EmissionColor", face.emission * lit);
                face.working.SetColor("_BaseColor", Color.Lerp(face.tint * 0.12f, face.tint, lit));
                face.renderer.SetPropertyBlock(face.working, face.slot);
            }
            // The next Online frame sees this flag and restores everything.
            changed = true;
        }

        void Restore()
        {
            if (beam)
            {
                beam.intensity = nominal; beam.enabled = true;
            }
            foreach (var face in faces)
            {
                if (face.renderer)
                {
                    face.renderer.SetPropertyBlock(face.saved, face.slot);
                }
            }
            changed = false;
        }

        void OnDisable() => Restore();
    }
}

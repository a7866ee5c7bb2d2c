using System;
using System.Collections.Generic;
using MoonThemedGame.Repair;
using MoonThemedGame.Audio;
using MoonThemedGame.Weather;
using UnityEngine;

namespace MoonThemedGame.Scavenger
{
    /// <summary>
    /// Visual regolith spray for a loose-ground lunar rover.
    ///
    /// Audio, physics and the terrain-coloured puff each live elsewhere.
    /// This component keeps only a tyre-width coating of fine dust and a
    /// small number of brighter flecks thrown by slip, so speed reads at
    /// the wheels without hiding useful obstacle detail.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(ScavengerDrive))]
    public sealed class RoverDriveDust : MonoBehaviour
    {
        ScavengerDrive drive;
        ParticleSystem dust;
        ParticleSystem grit;
        float next;
        System.Random random;
        readonly List<RaycastHit> contacts = new List<RaycastHit>(8);
        /// <summary>
        /// Starts at -1 so that, unless PoseVersion is -1, the first LateUpdate clears and skips
        /// emission.
        /// </summary>
        int pose = -1;

        public int DustEmitted { get; private set; }
        public int GritEmitted { get; private set; }

        float Range(float a, float b)
        {
            // Created lazily and seeded by instance ID, so each rover gets its own repeatable
            // scatter sequence.
            random ??= new System.Random(GetInstanceID());
            return a + (b - a) * (float)random.NextDouble();
        }

        Vector3 Scatter() => new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));

        void Awake() => drive = GetComponent<ScavengerDrive>();

        void EnsureParticles()
        {
            var material = RepairFeedbackFx.DustMaterial;
            // Without the shared dust material, no particle systems are built and emission is
            // skipped.
            if (!material)
            {
                return;
            }
            if (!dust)
            {
                dust = WeatherImpactFx.MakeParticles(
                    transform, "Rover / ground dust trail", material, 1.2f, 0.1f, 192, false);
                dust.gameObject.layer = gameObject.layer;
            }
            if (!grit)
            {
                grit = WeatherImpactFx.MakeParticles(
                    transform, "Rover / thrown regolith", material, 0.6f, 0.02f, 96, false);
                grit.gameObject.layer = gameObject.layer;
                var main = grit.main;
                // Flecks fall faster on longer bodies, with a floor of 0.1. Length 2 gives 0.28,
                // while Length 0.5 would give 0.07 and is raised to 0.1.
                main.gravityModifier = Mathf.Max(0.1f, drive.Length * 0.14f);
                main.startRotation3D = true;
                main.startRotationX = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                main.startRotationY = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                var renderer = grit.GetComponent<ParticleSystemRenderer>();
                renderer.renderMode = ParticleSystemRenderMode.Mesh;
                renderer.mesh = RepairFeedbackFx.FlakeMesh;
                var growth = grit.sizeOverLifetime;
                // Keeps flakes at their start size for their whole life.
                growth.enabled = false;
            }
        }

        void LateUpdate()
        {
            if (!drive || !drive.isActiveAndEnabled || !drive.Body ||
                drive.Body.isKinematic || drive.Airborne || drive.IsOverturned ||
                Time.deltaTime <= 0f)
            {
                return;
            }
            if (pose != drive.PoseVersion)
            {
                // A depot, respawn or teleport is a discontinuity, not
                // something ordinary rolling can move through.  Discard the
                // old settlement instead of accumulating velocity × one frame
                // into an apparent lunar dust storm.
                pose = drive.PoseVersion;
                Clear();
                return;
            }

            // Only horizontal speed counts, so bouncing in place throws nothing. The same vector
            // aims the spray backwards.
            var plane = Vector3.ProjectOnPlane(drive.Body.linearVelocity, Vector3.up);
            var speed = plane.magnitude;
            // Uses the same threshold as the low end of speedT, so intensity starts from 0 exactly
            // where emission begins.
            if (speed < drive.Length * 0.06f || Time.time < next)
            {
                return;
            }

            // Both trigger and intensity track the same speed ramp, so a
            // crawling rover cannot produce a curtain, while a high-speed
            // drift produces both more dust and the occasional reject.
            var speedT = Mathf.InverseLerp(
                drive.Length * 0.06f,
                Mathf.Max(drive.Length * 0.2f, drive.MaximumForwardSpeed * 0.85f),
                speed);
            // A slip angle of 55 or more saturates.
            var slip = Mathf.Clamp01(Mathf.Abs(drive.SlipAngle) / 55f);
            // For example, speedT 0.5 with slip 0.4 and no drift gives 0.5 + 0.18 = 0.68.
            var intensity = Mathf.Clamp01(speedT + slip * 0.45f + drive.DriftAmount * 0.3f);
            // The interval shrinks from 0.12 s when idle-slow to 0.045 s at full intensity. This
            // rate is time-based, not per-frame, and applies even when no contact is loose.
            next = Time.time + Mathf.Lerp(0.12f, 0.045f, intensity);

            // Reuses one list to avoid a per-frame allocation.
            drive.CopyGroundContacts(contacts);
            foreach (var hit in contacts)
            {
                if (!RoverSurfaceAudio.LooseGround(hit))
                {
                    continue;
                }
                EnsureParticles();
                if (!dust || !grit)
                {
                    // Returns rather than continues, because no later contact could emit without
                    // the systems either.
                    return;
                }
                if (!dust.isPlaying)
                {
                    dust.Play();
                }

                // One forward sheet and a couple of side flecks per loose
                // wheel contact.  Heights are tiny, sizes derive from body
                // length, yet there is always a real slight lift above the
                // terrain and the rover never parks in a continuously dense
                // wall of particles.
                var count = 1 + Mathf.RoundToInt(intensity * 2f);
                for (var i = 0; i < count; i++)
                {
                    var emit = new ParticleSystem.EmitParams
                    {
                        position = hit.point + hit.normal * (drive.Length * 0.006f),
                        velocity = -plane * 0.11f +
                                   hit.normal * (Range(0.05f, 0.18f) * drive.Length) +
                                   Scatter() * (drive.Length * 0.08f),
                        startSize = drive.Length * Range(0.035f, 0.07f) * Mathf.Lerp(0.75f, 1.35f, intensity),
                        startLifetime = Range(0.65f, 1.5f),
                        startColor = new Color(0.43f, 0.41f, 0.36f, Mathf.Lerp(0.25f, 0.48f, intensity)),
                    };
                    dust.Emit(emit, 1);
                    DustEmitted++;
                }

                // Heavier flecks appear only once intensity reaches 0.35.
                if (intensity >= 0.35f)
                {
                    if (!grit.isPlaying)
                    {
                        grit.Play();
                    }
                    var flick = new ParticleSystem.EmitParams
                    {
                        position = hit.point + hit.normal * (drive.Length * 0.008f),
                        velocity = -plane * Range(0.12f, 0.22f) +
                                   hit.normal * (Range(0.12f, 0.3f) * drive.Length) +
                                   Scatter() * (drive.Length * 0.12f),
                        startSize = Range(0.003f, 0.009f) * drive.Length,
                        startLifetime = Range(0.25f, 0.7f),
                        startColor = new Color(0.31f, 0.28f, 0.22f, 0.9f),
                    };
                    grit.Emit(flick, 1);
                    GritEmitted++;
                }
            }
        }

        void Clear()
        {
            if (dust)
            {
                dust.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
            if (grit)
            {
                grit.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }

        /// <summary>
        /// Clearing on disable stops old dust from showing when the rover is enabled again.
        /// </summary>
        void OnDisable() => Clear();
    }
}

/*
 * Drifts and wobbles a menu prop around a local origin using unscaled time. OnEnable records the
 * current pose as rest. Toss supplies a new world pose and velocity, applied at once or after
 * LateUpdate shrinks the prop over 0.16 s. LateUpdate then coasts the origin to a stop while
 * layering sine wobble on top.
 */
using UnityEngine;

namespace MoonThemedGame.Computer
{
    /// <summary>Weightless drift for a menu prop; a toss can first shrink the prop away before it restarts.</summary>
    [DefaultExecutionOrder(-10000)]
    public sealed class MenuZeroGravity : MonoBehaviour
    {
        public Vector3 spin;
        public float amplitude = .035f, rotationAmplitude = 1, phase;

        private Vector3 origin, velocity, restScale;
        private Quaternion rotation;
        private float started, replacementStarted;
        private Vector3 pendingPosition, pendingVelocity;
        private Quaternion pendingRotation;
        private bool replacing;

        private void OnEnable()
        {
            origin = transform.localPosition; rotation = transform.localRotation;
            restScale = transform.localScale; started = Time.unscaledTime;
        }

        public void Toss(Vector3 position, Quaternion orientation, Vector3 worldVelocity, bool replace)
        {
            pendingPosition = position; pendingRotation = orientation; pendingVelocity = worldVelocity;
            if (replace) { replacing = true; replacementStarted = Time.unscaledTime; }
            else BeginToss();
        }

        private void BeginToss()
        {
            var parent = transform.parent;
            // World pose and velocity are converted into parent space because the drift writes
            // local values; without a parent they are used as they are.
            origin = parent ? parent.InverseTransformPoint(pendingPosition) : pendingPosition;
            rotation = parent ? Quaternion.Inverse(parent.rotation) * pendingRotation : pendingRotation;
            velocity = parent ? parent.InverseTransformVector(pendingVelocity) : pendingVelocity;
            started = Time.unscaledTime; replacing = false; transform.localPosition = origin;
            // Restoring restScale undoes the shrink from a replacing toss.
            transform.localRotation = rotation; transform.localScale = restScale;
        }

        private void LateUpdate()
        {
            if (replacing)
            {
                float popped = (Time.unscaledTime - replacementStarted) / .16f;
                transform.localScale = restScale * (1f - Mathf.SmoothStep(0, 1f, popped));
                if (popped < 1) return;
                BeginToss();
            }
            float age = Time.unscaledTime - started, dt = Mathf.Min(Time.unscaledDeltaTime, .05f);
            // Velocity decays as e^(-1.05 t) and the origin moves by its exact integral over the
            // step: with speed 1 and dt 0.05, decay is 0.949 and the origin moves 0.049, so a toss
            // travels 1/1.05 ≈ 0.95 units per unit of speed in total.
            float decay = Mathf.Exp(-1.05f * dt);
            origin += velocity * ((1f - decay) / 1.05f);
            velocity *= decay;
            transform.localPosition = origin + new Vector3(Mathf.Sin(age * .47f + phase), Mathf.Sin(age * .63f + phase * 2), Mathf.Cos(age * .39f + phase)) * amplitude;
            // spin is in degrees per second, since Quaternion.Euler takes degrees.
            transform.localRotation = rotation * Quaternion.Euler(spin * age + new Vector3(Mathf.Sin(age * .38f + phase), Mathf.Cos(age * .31f + phase), Mathf.Sin(age * .43f + phase)) * rotationAmplitude);
        }
    }
}

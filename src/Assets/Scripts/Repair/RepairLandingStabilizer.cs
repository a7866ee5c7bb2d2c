using MoonThemedGame.Scavenger;
using UnityEngine;

namespace MoonThemedGame.Repair
{
    /// <summary>
    /// Lands a dropped robot on the bay floor. It comes down level, its suspension may sink only so far and its
    /// geometry never goes below the floor; once it has come to rest its body turns kinematic so parts can be fitted.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class RepairLandingStabilizer : MonoBehaviour
    {
        private Rigidbody body;
        private float floorY, maxSink, floor, resting;
        private Quaternion level;

        public bool IsDescending { get; private set; }

        /// <summary>floorY is the pivot height at which the geometry rests on the floor.</summary>
        public void Initialize(ScavengerDrive drive, float floorY, float maxSink)
        {
            body = drive && drive.Body ? drive.Body : GetComponent<Rigidbody>();
            this.floorY = floorY;
            this.maxSink = maxSink;
            // The bottom the geometry has when the pivot is at floorY: pivot 2.0, bottom 1.7 and
            // floorY 1.0 give 0.7.
            floor = Bottom() - (transform.position.y - floorY);
            resting = 0f;
            level = transform.rotation;
            IsDescending = true;
        }

        private void FixedUpdate()
        {
            if (!IsDescending || !body) return;
            // A robot missing wheels would tip onto its empty axle; the lift keeps it level until it rests.
            body.angularVelocity = Vector3.zero;
            body.rotation = level;
            transform.rotation = level;
            // The larger of two shortfalls: the pivot sinking past maxSink below floorY, or the
            // geometry going below the floor.
            float lift = Mathf.Max(floorY - maxSink - transform.position.y, floor - Bottom());
            if (lift > 0f)
            {
                transform.position += Vector3.up * lift;
                body.position = transform.position;
                Vector3 velocity = body.linearVelocity;
                // Only downward speed is cancelled, so an upward bounce continues.
                if (velocity.y < 0f) { velocity.y = 0f; body.linearVelocity = velocity; }
            }
            // A robot still bouncing on its springs passes through zero speed only for a moment.
            resting = body.linearVelocity.magnitude < .08f ? resting + Time.fixedDeltaTime : 0f;
            if (resting >= .25f) Land();
        }

        private void Land()
        {
            IsDescending = false;
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
            body.isKinematic = true;
        }

        // Lowest point of the visible meshes; interaction helpers do not count.
        private float Bottom()
        {
            float bottom = float.PositiveInfinity;
            foreach (MeshRenderer mesh in GetComponentsInChildren<MeshRenderer>())
                if (!mesh.name.StartsWith("Interaction /")) bottom = Mathf.Min(bottom, mesh.bounds.min.y);
            // With no visible mesh the pivot height is used.
            return float.IsPositiveInfinity(bottom) ? transform.position.y : bottom;
        }
    }
}

using MoonThemedGame.Audio;
using UnityEngine;

namespace MoonThemedGame.Scavenger
{
    /// <summary>
    /// A gate across a passage that a lever raises and lets down again.  It
    /// holds open while the rover that pressed it still stands in the way.
    /// </summary>
    public sealed class LocationGate : MonoBehaviour
    {
        [Tooltip("How far the gate rises when open, in its parent's space.")]
        public Vector3 openOffset = new Vector3(0f, 3f, 0f);
        [Min(0.05f)] public float moveTime = 1.5f;
        Vector3 closed;
        Bounds passage;
        Transform presser;
        bool opening;
        float travel;

        /// <summary>
        /// True once the gate has come all the way up.
        /// </summary>
        public bool IsOpen => travel >= 1f;

        void Awake()
        {
            closed = transform.localPosition;
            // The bounds are read once, in the closed pose, so Blocked keeps testing the span the
            // shut gate covers, not where the gate has risen to.
            passage = LocationMechanisms.WorldBounds(transform);
        }

        /// <summary>
        /// Raises a closed gate, or lowers an open one.
        /// </summary>
        public void Press(Transform by)
        {
            presser = by;
            opening = !opening;
            GameAudio.At(Sound.GateOpen, transform.position);
        }

        // The rover under the closed gate's span, a metre either side.
        bool Blocked()
        {
            // With no presser, or a destroyed one, nothing holds the gate up.
            if (!presser)
            {
                return false;
            }
            var point = presser.position;
            return point.x >= passage.min.x - 1f && point.x <= passage.max.x + 1f
                && point.z >= passage.min.z - 1f && point.z <= passage.max.z + 1f
                && point.y <= passage.max.y;
        }

        void Update()
        {
            // A gate that has moved at all keeps rising while the presser stands in the span, even
            // after a second press. A fully shut gate never checks Blocked, so it will not lift by
            // itself.
            travel = LocationMechanisms.Travel(travel, opening || travel > 0f && Blocked(), moveTime);
            transform.localPosition = closed + openOffset * Mathf.SmoothStep(0f, 1f, travel);
        }
    }
}

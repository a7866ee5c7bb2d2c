using MoonThemedGame.Audio;
using UnityEngine;

namespace MoonThemedGame.Scavenger
{
    /// <summary>
    /// A drawbridge over a gap.  It stands raised until a lever lowers it into
    /// the pose it was built in; the rover then drives across its deck.
    /// </summary>
    public sealed class LocationBridge : MonoBehaviour
    {
        [Tooltip("Local axis the deck swings about.")]
        public Vector3 hingeAxis = Vector3.right;
        [Tooltip("Degrees the deck stands up while raised.")]
        public float raisedAngle = 80f;
        [Min(0.05f)] public float moveTime = 2f;
        Quaternion lowered;
        bool lowering;
        float travel;

        /// <summary>
        /// True once the deck lies all the way down.
        /// </summary>
        public bool IsLowered => travel >= 1f;

        void Awake()
        {
            // The pose placed in the scene is taken as the lowered pose, and raising is applied on
            // top of it.
            lowered = transform.localRotation;
            // Travel starts at 0, so the deck snaps to its raised angle on load, before the first
            // frame.
            Apply();
        }

        /// <summary>
        /// Lowers a raised bridge, or raises a lowered one.
        /// </summary>
        public void Press()
        {
            // A press during a swing reverses it from the current travel rather than jumping to
            // either end.
            lowering = !lowering;
            GameAudio.At(Sound.Bridge, transform.position);
        }

        void Update()
        {
            travel = LocationMechanisms.Travel(travel, lowering, moveTime);
            Apply();
        }

        /// <summary>
        /// SmoothStep eases the swing. At travel 0.5 the deck stands at half of raisedAngle, 40°
        /// with the default.
        /// </summary>
        void Apply() =>
            transform.localRotation = lowered * Quaternion.AngleAxis(raisedAngle * (1f - Mathf.SmoothStep(0f, 1f, travel)), hingeAxis);
    }
}

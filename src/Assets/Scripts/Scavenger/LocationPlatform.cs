using MoonThemedGame.Audio;
using UnityEngine;

namespace MoonThemedGame.Scavenger
{
    /// <summary>
    /// A lift platform that a lever sends up to the upper level and back down;
    /// the rover rides it on its wheels.
    /// </summary>
    public sealed class LocationPlatform : MonoBehaviour
    {
        [Tooltip("How far the platform rises, in its parent's space.")]
        public Vector3 rise = new Vector3(0f, 4f, 0f);
        [Min(0.05f)] public float moveTime = 3f;
        Vector3 bottom;
        bool rising;
        float travel;

        /// <summary>
        /// True once the platform has reached the top.
        /// </summary>
        public bool AtTop => travel >= 1f;

        /// <summary>
        /// The pose placed in the scene is the bottom, and rise is added to it in parent space.
        /// </summary>
        void Awake() => bottom = transform.localPosition;

        /// <summary>
        /// Sends the platform up, or back down from the top.
        /// </summary>
        public void Press()
        {
            // A press during a ride turns the platform around from where it is.
            rising = !rising;
            GameAudio.At(Sound.Bridge, transform.position);
        }

        void Update()
        {
            travel = LocationMechanisms.Travel(travel, rising, moveTime);
            // With the defaults, travel 0.5 puts the platform 2 m up, halfway to its 4 m rise.
            transform.localPosition = bottom + rise * Mathf.SmoothStep(0f, 1f, travel);
        }
    }
}

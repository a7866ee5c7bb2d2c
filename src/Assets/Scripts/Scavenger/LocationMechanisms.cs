using UnityEngine;

namespace MoonThemedGame.Scavenger
{
    /// <summary>
    /// Shared ground for the location's lever-worked gates, bridges and
    /// lifts: who presses them and how much of the world they take up.
    /// </summary>
    public static class LocationMechanisms
    {
        /// <summary>
        /// The rover that works the levers.  A gate will not come down onto it.
        /// </summary>
        public static Transform Presser { get; set; }

        /// <summary>
        /// World bounds of every renderer under a transform, or its bare
        /// position when it has none.
        /// </summary>
        public static Bounds WorldBounds(Transform root)
        {
            var renderers = root.GetComponentsInChildren<Renderer>();
            // A transform with no renderers gives zero-size bounds at its position, so callers'
            // min/max tests still work.
            if (renderers.Length == 0)
            {
                return new Bounds(root.position, Vector3.zero);
            }
            // The first renderer's bounds seed the result so the world origin is not pulled into
            // it.
            var bounds = renderers[0].bounds;
            foreach (var part in renderers)
            {
                bounds.Encapsulate(part.bounds);
            }
            return bounds;
        }

        /// <summary>
        /// Moves a mechanism's travel (0 rest, 1 worked) one frame toward its
        /// target, taking <paramref name="seconds"/> for the whole way.
        /// </summary>
        internal static float Travel(float travel, bool worked, float seconds) =>
            Mathf.MoveTowards(travel, worked ? 1f : 0f, Time.deltaTime / Mathf.Max(0.05f, seconds));

        /// <summary>
        /// This clears the static presser before scenes load, so it does not carry over between
        /// play sessions when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetState() => Presser = null;
    }
}

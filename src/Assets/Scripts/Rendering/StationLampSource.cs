using UnityEngine;

namespace MoonThemedGame.Rendering
{
    /// <summary>
    /// Binds a light to the lamp glass that casts it, so that shooting out that glass switches this light
    /// off whatever its distance from the lamp.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class StationLampSource : MonoBehaviour
    {
        /// <summary>
        /// The glass whose loss switches this light off; it may sit at any distance from the light.
        /// </summary>
        public Renderer glass;
    }
}

using UnityEngine;

namespace MoonThemedGame.Scavenger
{
    [DisallowMultipleComponent]
    public sealed class ScavengerBayBlackout : MonoBehaviour
    {
        [Min(0f)] public float fogDensity = 4f;
        public Color fogColor = new Color(0.16f, 0.17f, 0.16f, 1f);
        /// <summary>How far inside the doorway the darkness has fully set in.</summary>
        [Min(0.01f)] public float edgeFade = 0.45f;
    }
}

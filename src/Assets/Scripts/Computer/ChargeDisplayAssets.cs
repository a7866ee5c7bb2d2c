/*
 * A ScriptableObject asset that holds a screen material, two textures and a secondary screen mesh.
 */
using UnityEngine;

namespace MoonThemedGame.Computer
{
    public sealed class ChargeDisplayAssets : ScriptableObject
    {
        public Material screenMaterial;
        public Texture2D english, russian;
        public Mesh secondaryScreen;
    }
}

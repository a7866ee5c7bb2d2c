using UnityEngine;

namespace MoonThemedGame.Scavenger
{
    /// <summary>The shop's assets: a preview model for each robot upgrade, the bay's wrench and the HUD font.</summary>
    [CreateAssetMenu(menuName = "Moon Game/Shop Catalogue")]
    public sealed class ShopCatalog : ScriptableObject
    {
        [Tooltip("Preview models in the order of the upgrades: capacity, drain, speed, headlights, cargo, arm.")]
        public GameObject[] models = new GameObject[0];
        public GameObject wrench;
        public Font hudFont;

        public GameObject Model(Upgrade upgrade) => (int)upgrade < models.Length ? models[(int)upgrade] : null;
    }
}

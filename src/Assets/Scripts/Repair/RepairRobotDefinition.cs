/*
 * ScriptableObject assets that describe a repairable robot (prefab, delivery scale, needed parts)
 * and a catalog that lists such robots. AppendParts gathers the robot's part prefabs into a shared
 * list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MoonThemedGame.Repair
{
    [CreateAssetMenu(menuName = "Moon Game/Repair Robot")]
    public sealed class RepairRobotDefinition : ScriptableObject
    {
        public string displayName;
        public GameObject prefab;
        [Min(0.01f)] public float deliveryScale = 0.5f;
        public RepairPartDefinition[] parts = System.Array.Empty<RepairPartDefinition>();

        /// <summary>
        /// Falls back to the prefab name when the display name is blank.
        /// </summary>
        public string DisplayName => string.IsNullOrWhiteSpace(displayName) && prefab
            ? prefab.name : displayName;
        public bool IsValid => prefab && parts != null && parts.Length > 0;

        /// <summary>
        /// Skips null definitions and prefabs, and leaves out prefabs already in result, so adding
        /// several robots' parts yields each prefab once.
        /// </summary>
        public static void AppendParts(List<GameObject> result,
            RepairPartDefinition[] definitions)
        {
            if (definitions == null) return;
            foreach (var partDefinition in definitions)
                if (partDefinition != null && partDefinition.prefab &&
                    !result.Contains(partDefinition.prefab))
                    result.Add(partDefinition.prefab);
        }
    }

    [CreateAssetMenu(menuName = "Moon Game/Repair Robot Catalog")]
    public sealed class RepairRobotCatalog : ScriptableObject
    {
        public RepairRobotDefinition[] robots = System.Array.Empty<RepairRobotDefinition>();
    }
}

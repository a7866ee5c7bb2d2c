using MoonThemedGame.Scavenger;
using UnityEngine;

namespace MoonThemedGame.World
{
    /// <summary>
    /// What the level geometry is, told from its names: the moon's ground (the LAND terrain and meshes named like it)
    /// and the rover's charging building, which the rover link names and whose parts are called "Charge..."/"Charging...".
    /// </summary>
    public static class LandscapeCollisions
    {
        private static readonly string[] Surfaces = { "LAND", "TERRAIN" };
        private static ScavengerLink link;

        /// <summary>True for the name of a moon ground object or mesh ("LAND", "Terrain.002"...), as the weather finds it.</summary>
        public static bool IsSurface(string name)
        {
            string key = Normalize(name);
            foreach (string surface in Surfaces)
                if (key == surface) return true;
            return false;
        }

        /// <summary>True for any part of the charging building.</summary>
        public static bool IsChargeBuilding(GameObject target)
        {
            if (!link) link = Object.FindFirstObjectByType<ScavengerLink>();
            if (link && link.chargeBuilding && target.transform.IsChildOf(link.chargeBuilding.transform)) return true;
            for (Transform part = target.transform; part; part = part.parent)
                if (Normalize(part.name).StartsWith("CHARG", System.StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>The letters of a name in upper case: separators and copy numbers (".001", " (2)") drop out.</summary>
        private static string Normalize(string name)
        {
            var key = new System.Text.StringBuilder(name.Length);
            foreach (char c in name)
                if (char.IsLetter(c)) key.Append(char.ToUpperInvariant(c));
            return key.ToString();
        }
    }
}

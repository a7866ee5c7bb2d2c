/*
 * Holds the tunables for special repair steps in an asset; RepairRobotTarget loads it from
 * Resources and skips special steps when it is missing or disabled.
 */
using System;
using UnityEngine;

namespace MoonThemedGame.Repair
{
    /// <summary>Tuning values for the special repair steps. Values can be tuned without code changes.</summary>
    [CreateAssetMenu(menuName = "Moon Game/Repair Special Steps")]
    public sealed class RepairSpecialStepSettings : ScriptableObject
    {
        [Serializable] public struct DentMesh { public Mesh source; public Mesh blend; }

        public Mesh DentFor(Mesh source)
        {
            // The first matching pair wins; no match, or an empty array, gives null.
            foreach (DentMesh match in dentMeshes) if (match.source == source) return match.blend;
            return null;
        }

        public bool enableSpecialRepairs = true;
        [Min(1)] public int panelHits = 2;
        [Min(40)] public float alignmentPixels = 150f;
        [Range(0.08f, 0.30f)] public float alignmentTolerance = 0.16f;
        [Min(30)] public float seatingPixels = 90f;
        public DentMesh[] dentMeshes = Array.Empty<DentMesh>();
    }
}

/*
 * Keeps a static registry, read through All, of the spawn points that are currently enabled, and
 * holds the route data used to judge which points can hold an order's part. Points join the list
 * in OnEnable and leave it in OnDisable. The list is cleared when the subsystem registers, so each
 * play session starts with an empty list. RouteSeconds and AccessAvailable give a point's travel
 * time and whether it can be reached, Piece holds the pickup spawned here, and Free reports
 * whether the spot is still open.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MoonThemedGame.Scavenger
{
    /// <summary>
    /// One authored place the ship's parts may be scattered at this run.
    /// </summary>
    public sealed class SalvageSpawnPoint : MonoBehaviour
    {
        public static IReadOnlyList<SalvageSpawnPoint> All => all;

        /// <summary>Editor reference only. An active repair order assigns its required part type to selected points.</summary>
        [Tooltip("Editor reference only. An active repair order assigns its required part type to selected points.")]
        public GameObject part;

        [TextArea(2, 6)]
        public string routeNotes;

        [Header("Order progression")]
        [Min(0f)] public int progressionTier;
        [Min(0f), Tooltip("Estimated round trip in seconds.")]
        public float estimatedLoopSeconds = 42f;
        [Tooltip("Safe without an unopened gate or bridge; can carry required order supplies.")]
        public bool orderRoute = true;
        [Tooltip("Restricted cache: requires the manipulator or an already-open Access Button passage. May supply a required part behind a gate, bridge or ship access mechanism.")]
        public bool requiresManipulator;
        [Tooltip("Earliest order distance tier that may use this optional manipulator cache. Its loop must also fit the battery budget.")]
        [Min(0f)] public int minimumOrderTier = 4;
        [Tooltip("Scene button that opens access. An already opened passage also works without the manipulator.")]
        public string accessButton;
        public bool shipInterior;

        [Tooltip("Optional route via charge station 2. Includes the longest leg and time for collecting/turning; zero uses the base round trip."), Min(0f)]
        public float chargerRouteSeconds;

        /// <summary>
        /// A charger time of zero or less falls back to the base loop; otherwise the shorter time
        /// wins, so 42 and 30 give 30, while 42 and 60 give 42.
        /// </summary>
        public float RouteSeconds => chargerRouteSeconds <= 0f ? estimatedLoopSeconds : Mathf.Min(estimatedLoopSeconds, chargerRouteSeconds);

        public bool AccessAvailable
        {
            get
            {
                // Points without the manipulator requirement, or any point once the robot has the
                // arm, are always reachable.
                if (!requiresManipulator || RobotUpgrades.HasArm) return true;
                if (string.IsNullOrEmpty(accessButton)) return false;
                foreach (RobotLever b in RobotLever.All)
                {
                    // Only a lever in this point's own scene whose button matches counts, and the
                    // first match decides the result through its PassageOpen, so later matching
                    // levers are never checked.
                    if (b && b.gameObject.scene == gameObject.scene && b.MatchesAccessButton(accessButton)) return b.PassageOpen;
                }
                return false;
            }
        }

        /// <summary>When a run picks this point, that pickup is spawned here.</summary>
        public SalvagePiece Piece { get; set; }

        /// <summary>Nothing here is hidden, or the part has already been taken this run.</summary>
        public bool Free => !Piece || Piece.Collected;

        private void OnEnable() => all.Add(this);

        private void OnDisable() => all.Remove(this);

        private void OnDrawGizmos()
        {
            Gizmos.color = new Color(1f, 0.62f, 0.2f);
            Gizmos.DrawLine(transform.position, transform.position + Vector3.up * 3f);
            Gizmos.DrawSphere(transform.position + Vector3.up * 3f, 0.5f);
            Gizmos.DrawWireSphere(transform.position, 1f);
        }

        /// <summary>
        /// Clearing here drops entries left over from an earlier play session before any point
        /// registers again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetState() => all.Clear();

        private static readonly List<SalvageSpawnPoint> all = new List<SalvageSpawnPoint>();
    }
}

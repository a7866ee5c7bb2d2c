/*
 * Delivers one damaged robot at a time into the bay. A definition's prefab is spawned at the
 * landing anchor, scaled, and given its missing-part pattern. It is then lifted so its mesh (not
 * its pivot) sits on the anchor, raised by dropHeight, and handed to a non-controllable
 * ScavengerDrive and a landing stabilizer so it falls and settles. A static activeDropper lets
 * only one enabled instance deliver, and OnEnable disables later duplicates. orderRobot blocks new
 * orders until ForgetCollectedRobot clears it, while spawned holds the one live robot that a newer
 * delivery or OnDestroy destroys.
 */
using System;
using System.Collections.Generic;
using MoonThemedGame.Audio;
using MoonThemedGame.Scavenger;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MoonThemedGame.Repair
{
    /// <summary>Delivers damaged robots into the repair bay: positions, scales, and lands them.</summary>
    [DisallowMultipleComponent]
    public sealed class RepairRobotDropper : MonoBehaviour
    {
        /// <summary>
        /// Together with parts, this feeds DefaultDefinition; RobotTypes skips catalog entries that
        /// use this same prefab so the default is not listed twice.
        /// </summary>
        public GameObject robotPrefab;
        public RepairPartDefinition[] parts;
        [Tooltip("Optional override; otherwise loads Resources/RepairRobotCatalog.")]
        public RepairRobotCatalog robotCatalog;
        /// <summary>
        /// Created lazily by DefaultDefinition and destroyed in OnDestroy.
        /// </summary>
        RepairRobotDefinition defaultDefinition;
        [Min(0.1f)] public float dropHeight = 5f;
        [Min(0.1f)] public float gravity = 9.81f;
        /// <summary>
        /// Both bounds go straight to RepairRobotTarget.Initialize when no explicit missing slots
        /// decide the pattern.
        /// </summary>
        [Min(1)] public int minimumMissingParts = 2;
        [Min(1)] public int maximumMissingParts = 5;

        [Header("Landing Suspension")]
        [Min(1f)] public float robotMass = 400f;
        [Range(0.1f, 1.5f)] public float suspensionTravel = 0.6f;
        [Range(0.1f, 2f)] public float suspensionDamping = 0.9f;
        [Tooltip("This transform marks the landing surface, not the robot pivot.")]
        public Transform landingPoint;
        [Tooltip("Zero gives a new damage pattern each drop; other values are reproducible.")]
        public int fixedSeed;

        /// <summary>
        /// Shared by every dropper; only the instance stored here may spawn robots.
        /// </summary>
        static RepairRobotDropper activeDropper;

        GameObject spawned;
        /// <summary>
        /// While set, CanDropOrder is false, so a second order cannot replace a robot still being
        /// worked on.
        /// </summary>
        RepairRobotTarget orderRobot;
        System.Random random;
        /// <summary>
        /// Frame of the last spawn attempt; -1 means none, so the first drop is never blocked.
        /// </summary>
        int lastDropFrame = -1;

        public RepairRobotDefinition DefaultDefinition
        {
            get
            {
                // Unity's null check also recreates the instance if it was destroyed.
                // HideAndDontSave keeps it out of the hierarchy and out of saved scenes.
                if (!defaultDefinition)
                {
                    defaultDefinition = ScriptableObject.CreateInstance<RepairRobotDefinition>();
                    defaultDefinition.hideFlags = HideFlags.HideAndDontSave;
                }
                // Reassigned on every access so inspector changes to robotPrefab or parts take
                // effect without rebuilding.
                defaultDefinition.displayName = "SCAV_BOT";
                defaultDefinition.prefab = robotPrefab;
                defaultDefinition.parts = parts;
                return defaultDefinition;
            }
        }

        public List<RepairRobotDefinition> RobotTypes
        {
            get
            {
                // A new list on each access. The valid default comes first, then catalog robots
                // that are non-null, valid, not duplicates and not using robotPrefab.
                var types = new List<RepairRobotDefinition>();
                if (DefaultDefinition.IsValid) types.Add(DefaultDefinition);
                // Without an override, the catalog is loaded from Resources on every access.
                var catalog = robotCatalog ? robotCatalog : Resources.Load<RepairRobotCatalog>("RepairRobotCatalog");
                if (catalog && catalog.robots != null)
                    foreach (var robot in catalog.robots)
                        if (robot && robot.IsValid && robot.prefab != robotPrefab && !types.Contains(robot))
                            types.Add(robot);
                return types;
            }
        }
        public GameObject[] AllParts
        {
            get
            {
                var all = new List<GameObject>();
                // Concatenates the parts of every listed robot type in RobotTypes order.
                foreach (var robot in RobotTypes) RepairRobotDefinition.AppendParts(all, robot.parts);
                return all.ToArray();
            }
        }

        /// <summary>
        /// Clears the static at startup so a dropper from a previous play session is not still
        /// treated as active when the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetActiveDropper() => activeDropper = null;

        internal static RepairRobotDropper Active => activeDropper;
        /// <summary>
        /// An order may drop only from the active, enabled dropper with no open order, and not
        /// while the current robot is being collected.
        /// </summary>
        internal bool CanDropOrder => isActiveAndEnabled && activeDropper == this && !orderRobot
            && (!CurrentRobot || !CurrentRobot.IsBeingCollected);

        internal RepairRobotTarget TryDropOrder(int[] missingSlots)
            => TryDropOrder(missingSlots, DefaultDefinition);
        internal RepairRobotTarget TryDropOrder(int[] missingSlots, RepairRobotDefinition definition)
        {
            if (!CanDropOrder || missingSlots == null) return null;
            orderRobot = SpawnRobot(missingSlots, definition);
            return orderRobot;
        }

        // Debug-console helper: drop the replacement first and restore the old
        // order if that fails, so a bad catalog change cannot leave an empty bay.
        internal RepairRobotTarget ReplaceOrderForDebug(int[] missingSlots, RepairRobotDefinition definition)
        {
            // Skips CanDropOrder's open-order check on purpose: the old order and frame stamp are
            // cleared so TryDropOrder can run, then restored if it returns null. On success,
            // SpawnRobot destroys the previous robot.
            if (!isActiveAndEnabled || activeDropper != this || (CurrentRobot && CurrentRobot.IsBeingCollected)) return null;
            var oldOrder = orderRobot;
            int oldFrame = lastDropFrame;
            orderRobot = null;
            lastDropFrame = -1;
            var replacement = TryDropOrder(missingSlots, definition);
            if (!replacement)
            {
                orderRobot = oldOrder;
                lastDropFrame = oldFrame;
            }
            return replacement;
        }

        /// <summary>
        /// Looked up on each call; null when nothing is spawned or the spawned object was
        /// destroyed.
        /// </summary>
        public RepairRobotTarget CurrentRobot => spawned ? spawned.GetComponent<RepairRobotTarget>() : null;

        // Called after the finale's pickup takes ownership so this
        // component does not later destroy the collected robot.
        public void ForgetCollectedRobot(RepairRobotTarget robot)
        {
            // Compared by GameObject so OnDestroy and the next delivery leave the collected robot
            // alone.
            if (spawned && robot && spawned == robot.gameObject) spawned = null;
            if (orderRobot == robot) orderRobot = null;
        }

        /// <summary>
        /// Supplies a fresh seed per drop when fixedSeed is zero.
        /// </summary>
        void Awake() => random = new System.Random();

        void OnEnable()
        {
            if (activeDropper && activeDropper != this)
            {
                Debug.LogWarning("Duplicate Repair Robot Drop Point disabled; only one handles repair deliveries.", this);
                enabled = false;
                return;
            }
            activeDropper = this;
            // Start repeats this call, which covers an OnEnable that runs before the scene has
            // finished loading.
            if (gameObject.scene.isLoaded) RepairBayFogVolume.EnsureFor(this);
            RepairCranePickup.ConnectScene(this);
        }

        /// <summary>
        /// Only the owner clears the slot, so a disabled duplicate does not unregister the real
        /// dropper.
        /// </summary>
        void OnDisable() { if (activeDropper == this) activeDropper = null; }

        void Start() => RepairBayFogVolume.EnsureFor(this);

        RepairRobotTarget SpawnRobot(int[] missingSlots, RepairRobotDefinition definition)
        {
            // Only the active dropper delivers, and at most once per frame.
            if (!isActiveAndEnabled || activeDropper != this || lastDropFrame == Time.frameCount) return null;
            if (CurrentRobot && CurrentRobot.IsBeingCollected) return null;
            if (!definition || !definition.IsValid)
            {
                Debug.LogError("Configure the robot prefab and parts on the drop point.", this);
                return null;
            }
            // Stamped before spawning, so even a drop that fails later uses up this frame.
            lastDropFrame = Time.frameCount;

            var anchor = landingPoint ? landingPoint : transform;
            var robot = Instantiate(definition.prefab, anchor.position, anchor.rotation);
            robot.transform.localScale = Vector3.one * definition.deliveryScale;
            // Keep the robot in this bay's scene.
            SceneManager.MoveGameObjectToScene(robot, gameObject.scene);
            robot.name = "Repair robot / " + definition.DisplayName;
            var target = robot.GetComponent<RepairRobotTarget>();
            // Prefabs without the target component receive one at runtime.
            if (!target) target = robot.AddComponent<RepairRobotTarget>();
            // Any exception during setup discards the half-built robot and leaves spawned pointing
            // at the previous delivery.
            try
            {
                target.Definition = definition;
                // A nonzero fixedSeed makes every drop reproduce the same damage pattern.
                target.Initialize(definition.parts, minimumMissingParts, maximumMissingParts,
                    fixedSeed != 0 ? fixedSeed : random.Next(), missingSlots);
                // A mesh can sit below its transform pivot. Land the geometry, not the pivot.
                var visibleRenderers = robot.GetComponentsInChildren<MeshRenderer>();
                // Without mesh renderers there is no geometry to land, so the robot is discarded.
                if (visibleRenderers.Length == 0) { Destroy(robot); return null; }
                // Starting from the first renderer's bounds, instead of an empty Bounds, keeps the
                // world origin out of the union.
                var modelBounds = visibleRenderers[0].bounds;
                foreach (var visible in visibleRenderers) modelBounds.Encapsulate(visible.bounds);
                var position = robot.transform.position;
                position.x += anchor.position.x - modelBounds.center.x;
                // Example: anchor at y=0 and mesh bottom at y=-0.5 give position.y = 0 - (-0.5) +
                // 0.02 = 0.52 resting height, then 5.52 after a 5 m drop height.
                position.y += anchor.position.y - modelBounds.min.y + 0.02f;
                position.z += anchor.position.z - modelBounds.center.z;
                // position keeps the resting height without the drop offset; the stabilizer
                // receives it below.
                robot.transform.position = position + Vector3.up * dropHeight;

                // A non-controllable drive supplies the landing suspension.
                var drive = robot.AddComponent<ScavengerDrive>();
                drive.controllable = false;
                drive.mass = robotMass;
                drive.gravity = gravity;
                drive.travel = suspensionTravel;
                drive.dampingRatio = suspensionDamping;
                drive.Setup(Vector3.forward);
                // Setup must run before PlaceAt so the drive is configured when it is positioned
                // at the raised start.
                drive.PlaceAt(robot.transform.position, robot.transform.rotation);
                // Re-check geometry after wheel and slope moves. A tilted model can
                // otherwise "stop" moving while its mesh visibly sinks into the bay.
                robot.AddComponent<RepairLandingStabilizer>()
                    .Initialize(drive, position.y, modelBounds.size.y * 0.35f);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception, this);
                // Destroy is deferred to the end of the frame, so deactivating first hides the
                // robot at once.
                robot.SetActive(false);
                Destroy(robot);
                return null;
            }
            // The old robot is removed only after the new one has built successfully.
            if (spawned)
            {
                // Replace any leaked previous delivery so only one robot is ever current.
                spawned.SetActive(false);
                Destroy(spawned);
            }
            spawned = robot;
            return target;
        }

        void OnDrawGizmosSelected()
        {
            var anchor = landingPoint ? landingPoint : transform;
            Gizmos.color = Color.cyan;
            // Shows the landing pad, the fall path and the spawn point above it.
            Gizmos.DrawWireCube(anchor.position, new Vector3(2f, .05f, 2f));
            Gizmos.DrawLine(anchor.position, anchor.position + Vector3.up * dropHeight);
            Gizmos.DrawWireSphere(anchor.position + Vector3.up * dropHeight, .25f);
        }

        /// <summary>
        /// Cleans up the live robot and the hidden default definition together with the dropper.
        /// </summary>
        void OnDestroy() { if (spawned) Destroy(spawned); if (defaultDefinition) Destroy(defaultDefinition); }
    }
}

/*
 * Runs the crane's Take animation to lift the dropper's current robot out of the scene.
 * ConnectScene finds a crane object named "Cran" and a "Button" object in the dropper's scene, and
 * wires them together. InitializeIdle freezes the crane in its idle pose. TryCollect reserves the
 * robot, samples the clip at grabAt to find how far the grip must be lowered, and starts the clip.
 * Every frame, Update takes off the previous offset and LateUpdate applies a weighted one that is
 * strongest at grabAt. At grabAt, LateUpdate parents the robot to the grip, and at the end of the
 * clip it destroys the robot; Cancel handles any interruption.
 */
using MoonThemedGame.Audio;
using MoonThemedGame.Scavenger;
using UnityEngine;

namespace MoonThemedGame.Repair
{
    // Plays the scene crane's take animation to grab the dropped robot with its grip and remove it.
    [DisallowMultipleComponent]
    public sealed class RepairCranePickup : MonoBehaviour
    {
        public Animator craneAnimator;
        public Transform grip;
        public RepairRobotDropper dropper;
        /// <summary>
        /// Normalized time in the Take clip at which the grip closes on the robot.
        /// </summary>
        [Range(0.1f, 0.9f)] public float grabAt = 0.62f;
        [Tooltip("Gap in metres between the robot top and the grip when it closes.")]
        [Min(0f)] public float gripClearance = 0.02f;

        /// <summary>
        /// True from a successful TryCollect until the clip ends or Cancel runs.
        /// </summary>
        public bool IsBusy { get; private set; }
        /// <summary>
        /// True only when a grip exists and the controller has the Take state.
        /// </summary>
        public bool IsReady { get; private set; }

        RepairRobotTarget candidate;
        /// <summary>
        /// A robot still attached to the grip after a cancel; it is destroyed by the next
        /// TryCollect.
        /// </summary>
        RepairRobotTarget carried;
        bool attached;
        /// <summary>
        /// contactCorrection is the full downward offset; appliedCorrection is the part now added
        /// to the animator transform, kept so it can be taken off exactly.
        /// </summary>
        Vector3 contactCorrection, appliedCorrection;
        /// <summary>
        /// Full-path hashes, compared with fullPathHash in LateUpdate.
        /// </summary>
        int takeState, idleState;
        CraneGrabFx grabFx;

        public static void ConnectScene(RepairRobotDropper source)
        {
            var crane  = GameObject.Find("Cran");
            // Does nothing unless the crane is in the same scene as the dropper.
            if (!crane || crane.scene != source.gameObject.scene) return;
            var pickup = crane.GetComponent<RepairCranePickup>();
            if (!pickup) pickup = crane.AddComponent<RepairCranePickup>();
            pickup.dropper = source;
            if (!pickup.craneAnimator) pickup.craneAnimator = crane.GetComponentInChildren<Animator>();
            if (!pickup.grip) pickup.grip = crane.transform.Find("Armature/Bone/Bone.001/Bone.002/Bone.003/Bone.003_end");
            pickup.InitializeIdle();

            var buttonObject = GameObject.Find("Button");
            if (!buttonObject || buttonObject.scene != source.gameObject.scene)
            {
                Debug.LogWarning("Crane button not found. Name the red button 'Button'.", source);
                return;
            }
            var button = buttonObject.GetComponent<CraneCallButton>();
            if (!button) button = buttonObject.AddComponent<CraneCallButton>();
            button.crane = pickup;
            button.interactionDistance = 2.5f;
            // Gives each child mesh that has no collider a MeshCollider of the same mesh.
            foreach (var filter in buttonObject.GetComponentsInChildren<MeshFilter>())
                if (filter.sharedMesh && !filter.GetComponent<Collider>())
                    filter.gameObject.AddComponent<MeshCollider>().sharedMesh = filter.sharedMesh;
        }

        void Awake()
        {
            if (!craneAnimator) craneAnimator = GetComponentInChildren<Animator>();
            InitializeIdle();
        }

        void InitializeIdle()
        {
            takeState = Animator.StringToHash("Base Layer.Take");
            idleState = Animator.StringToHash("Base Layer.Nothing");
            // Without a controller the hashes are still set, and IsReady keeps its current value.
            if (!craneAnimator || !craneAnimator.runtimeAnimatorController) return;
            // Keep the crane animating even while it is off screen.
            craneAnimator.enabled = true;
            craneAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // Rebind to the animator's own hierarchy before reading its transforms.
            craneAnimator.Rebind();
            // Update(0) applies the rebound pose without advancing time.
            craneAnimator.Update(0);
            IsReady = grip && craneAnimator.HasState(0, takeState);
            if (craneAnimator.HasState(0, idleState))
            {
                // Start from the idle pose when the controller has one.
                craneAnimator.Play(idleState, 0, 0f);
                craneAnimator.Update(0);
            }
            // Speed 0 freezes the crane until TryCollect.
            craneAnimator.speed = 0;
        }

        public bool TryCollect()
        {
            if (IsBusy || !dropper || !craneAnimator || !grip || !craneAnimator.runtimeAnimatorController ||
                !craneAnimator.HasState(0, takeState)) return false;
            RepairRobotTarget robot = dropper.CurrentRobot;
            // Fails when there is no robot or it cannot be reserved.
            if (!robot || !robot.TryReserveCollection()) return false;
            if (carried) Object.Destroy(carried.gameObject);
            candidate = robot;
            attached = false;
            RemoveContactCorrection();
            IsBusy = true;
            GameAudio.At(Sound.Crane, grip.position, 1f);
            craneAnimator.enabled = true;
            craneAnimator.speed = 0;
            // Samples the frozen pose at grabAt to read where the grip would be at the moment it
            // closes.
            craneAnimator.Play(takeState, 0, grabAt);
            craneAnimator.Update(0);

            float desiredGripY = RobotTop(candidate).y + gripClearance;
            float adjustment = grip.position.y - desiredGripY;
            // Example: a grip at y 3.0, a robot top at 2.5 and a clearance of 0.02 give a 0.48 m
            // drop; a grip already low enough gives zero, never an upward shift.
            contactCorrection = Vector3.down * Mathf.Max(0f, adjustment);
            craneAnimator.speed = 1f;
            // Restarts the clip from its start at normal speed.
            craneAnimator.Play(takeState, 0, 0f);
            craneAnimator.Update(0);
            return true;
        }

        void Update()
        {
            if (IsBusy) RemoveContactCorrection(); // undo last frame's offset before the animator samples
        }

        void RemoveContactCorrection()
        {
            if (craneAnimator) craneAnimator.transform.position -= appliedCorrection;
            appliedCorrection = Vector3.zero;
        }

        void ApplyContactCorrection(float phase)
        {
            // Smoothstep ramps from 0 at phase 0 to 1 at grabAt, then back to 0 at phase 1; with
            // grabAt 0.62, phases 0.31 and 0.81 both give 0.5.
            float weight = phase <= grabAt
                ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(phase / grabAt))
                : 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((phase - grabAt) / (1f - grabAt)));
            appliedCorrection = contactCorrection * weight;
            // Moves the whole animator transform, so the grip comes down with it.
            craneAnimator.transform.position += appliedCorrection;
        }

        static Vector3 RobotTop(RepairRobotTarget robot)
        {
            // Bounds of the robot's visible meshes, seeded by the first one so the root position
            // does not count. Meshes named "Interaction /..." are skipped.
            var bounds = new Bounds(robot.transform.position, Vector3.zero);
            bool first = true;
            foreach (var mesh in robot.GetComponentsInChildren<MeshRenderer>())
            {
                if (mesh.name.StartsWith("Interaction /")) continue;
                if (first) { bounds = mesh.bounds; first = false; }
                else bounds.Encapsulate(mesh.bounds);
            }
            // The top-centre point of those bounds, used as the height the grip must reach.
            return new Vector3(bounds.center.x, bounds.max.y, bounds.center.z);
        }

        void LateUpdate()
        {
            if (!IsBusy) return;
            // Lost references end the collection.
            if (!candidate || !craneAnimator || !grip) { Cancel(); return; }
            var motion = craneAnimator.GetCurrentAnimatorStateInfo(0);
            // Leaving the Take state by any other means cancels the collection.
            if (motion.fullPathHash != takeState) { Cancel(); return; }

            // On the first frame past grabAt, the clip is set back to exactly grabAt, so the
            // attach uses the same pose that was sampled in TryCollect.
            if (!attached && motion.normalizedTime >= grabAt)
            {
                // Cancels if the robot stopped being ready between reservation and grab.
                if (!candidate.ReadyForCollection) { Cancel(); return; }
                craneAnimator.Play(takeState, 0, grabAt);
                craneAnimator.Update(0);
                motion = craneAnimator.GetCurrentAnimatorStateInfo(0);
                ApplyContactCorrection(grabAt);
                Attach();
            }
            else ApplyContactCorrection(Mathf.Clamp01(motion.normalizedTime));
            // Treats 0.995 as the clip's end.
            if (motion.normalizedTime >= 0.995f)
            {
                RemoveContactCorrection();
                // Hold the clip's end pose and stop the animator.
                craneAnimator.Play(takeState, 0, 0.999f);
                craneAnimator.Update(0);
                craneAnimator.speed = 0;
                // An attached robot is forgotten by the dropper, notified via Collected,
                // deactivated and destroyed; an unattached one has its reservation released.
                if (attached)
                {
                    dropper.ForgetCollectedRobot(candidate);
                    candidate.GetComponent<AurinkoDismantling>()?.Collected();
                    candidate.gameObject.SetActive(false);
                    Object.Destroy(candidate.gameObject);
                    carried = null;
                }
                else candidate.CancelCollection();
                candidate = null;
                IsBusy = false;
                if (grabFx) grabFx.StopLift();
            }
        }

        void Attach()
        {
            GameObject robot = candidate.gameObject;
            // Switches off the stabilizer, drive, physics, colliders, highlight and target
            // component, so only the grip moves the robot.
            var stabilizer = robot.GetComponent<RepairLandingStabilizer>();
            if (stabilizer) stabilizer.enabled = false;
            var scavengerDrive = robot.GetComponent<ScavengerDrive>();
            if (scavengerDrive) scavengerDrive.enabled = false;
            var body = robot.GetComponent<Rigidbody>();
            if (body)
            {
                // Velocities are zeroed only while the body is still dynamic, before it turns
                // kinematic.
                if (!body.isKinematic) { body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
                body.isKinematic = true;
                body.interpolation = RigidbodyInterpolation.None;
            }
            foreach (var collider in robot.GetComponentsInChildren<Collider>()) collider.enabled = false;
            candidate.SetHighlighted(false);
            candidate.enabled = false;
            // Keeps the world pose so the robot does not jump when it is parented.
            robot.transform.SetParent(grip, true);
            attached = true;
            if (!grabFx) grabFx = GetComponent<CraneGrabFx>();
            if (!grabFx) grabFx = gameObject.AddComponent<CraneGrabFx>();
            // The grab effect component is reused if present, otherwise added, and told which grip
            // and robot to follow.
            grabFx.Grasp(grip, candidate);
        }

        void Cancel()
        {
            if (grabFx) grabFx.StopLift();
            RemoveContactCorrection();
            // An unattached robot gets its reservation back; an attached one stays on the grip as
            // carried and is dropped from the dropper's records.
            if (candidate && !attached) candidate.CancelCollection();
            if (attached && candidate)
            {
                carried = candidate;
                if (dropper) dropper.ForgetCollectedRobot(candidate);
            }
            candidate = null;
            IsBusy = false;
            // Freezes the crane where it stopped.
            if (craneAnimator) craneAnimator.speed = 0;
        }

        void OnDisable()
        {
            // A disable mid-collection goes through Cancel, so the reservation and the offset are
            // not left behind.
            if (IsBusy) Cancel();
        }
    }
}

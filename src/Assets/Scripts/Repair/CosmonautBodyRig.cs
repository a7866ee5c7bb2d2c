/*
 * Builds a first-person cosmonaut body and poses it procedurally. The constructor puts the model
 * under a scaled pivot, records every bone's rest rotation, finds four three-bone limbs by name,
 * and gives each skinned mesh a first-person mesh plus a shadow-only clone. Each frame, Animate
 * restores the rest pose and then adds crouch, landing and leg gait. PoseHands has to follow it,
 * because Animate's reset would erase the arm pose. TwistRightWrist and SetViewPitch adjust that
 * result, and all limb placement goes through the shared two-bone solver Solve.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MoonThemedGame.Repair
{
    /// <summary>
    /// Inputs for the rig: sourceFeetY and sourceEyeHeight are in the model's own units and set the
    /// pivot's scale and vertical offset.
    /// </summary>
    public sealed class CosmonautBodyAssets : ScriptableObject
    {
        public GameObject model;
        public Mesh firstPersonMesh;
        public Material material;
        public float sourceFeetY;
        public float sourceEyeHeight;
    }

    /// <summary>A first-person rig for the cosmonaut body. It scales the model to the player,
    /// and drives crouch, landing, gait and hands with procedural two-bone IK on top of the rest pose.</summary>
    public sealed class CosmonautBodyRig
    {
        /// <summary>
        /// Its up, forward and right axes and its lossyScale.y give the frame and unit length for
        /// every pose offset.
        /// </summary>
        readonly Transform root;
        public Transform Model { get { return model; } }
        readonly Transform model, hips;
        /// <summary>
        /// Rest local rotation of every transform in the instance, restored at the start of each
        /// Animate.
        /// </summary>
        readonly Dictionary<Transform, Quaternion> rotations;
        readonly Transform spine;
        readonly Vector3 hipsRest, modelRestPosition;
        readonly Limb leftArm, rightArm, leftLeg, rightLeg;
        /// <summary>
        /// Eased hand goals; handsPlaced stays false until the first PoseHands, so that call snaps
        /// to its targets instead of easing from the origin.
        /// </summary>
        Vector3 leftGoal, rightGoal;
        bool handsPlaced;
        /// <summary>
        /// The palm point sits 55% of the way from the wrist bone to its tip bone, or at the wrist
        /// if no tip bone exists.
        /// </summary>
        public Vector3 RightPalm { get { return rightArm.end.TransformPoint(rightArm.palm); } }
        public float CrouchBlend { get; private set; }
        public float AirBlend { get; private set; }
        bool wasGrounded = true;
        /// <summary>
        /// Landing state carried between Animate calls.
        /// </summary>
        float airTime, lastVertical, landing;
        public float LandingCompression { get { return landing; } }

        public CosmonautBodyRig(Transform root, CosmonautBodyAssets assets)
        {
            this.root = root; rotations = new Dictionary<Transform, Quaternion>();
            var pivot = new GameObject("Cosmonaut / player skin"); model = pivot.transform; model.SetParent(root, false);
            var instance = Object.Instantiate(assets.model, model);
            pivot.name = "Cosmonaut / player skin";
            // Scale the source eye height to 1.65 m, then put its feet on the controller base.
            var scale = 1.65f / Mathf.Max(.001f, assets.sourceEyeHeight);
            // With scale 1.5 and sourceFeetY .2, the pivot sits .3 below the root, so the feet
            // rest on the root's origin; z -.08 shifts the body back.
            model.localScale = Vector3.one * scale; model.localPosition = new Vector3(0, -assets.sourceFeetY * scale, -.08f); model.localRotation = Quaternion.identity;
            // Rest position that SetViewPitch retracts the body from.
            modelRestPosition = model.localPosition;
            // With animators and colliders disabled, the bones are moved only by this rig and the
            // body stays out of physics.
            foreach (var animator in instance.GetComponentsInChildren<Animator>()) animator.enabled = false;
            foreach (var collider in instance.GetComponentsInChildren<Collider>()) collider.enabled = false;
            var bones = new Dictionary<string, Transform>();
            // Bones are found by name: a duplicate name keeps the last transform, and a missing
            // name used below throws KeyNotFoundException.
            foreach (var t in instance.GetComponentsInChildren<Transform>()) { bones[t.name] = t; rotations[t] = t.localRotation; }
            hips = bones["Bone"]; spine = bones["Bone.001"]; hipsRest = hips.localPosition;
            leftArm = CreateLimb("Bone.006.L", "Bone.007.L", "Bone.008.L", root, bones); rightArm = CreateLimb("Bone.006.R", "Bone.007.R", "Bone.008.R", root, bones);
            leftLeg = CreateLimb("Bone.009.L", "Bone.010.L", "Bone.011.L", root, bones); rightLeg = CreateLimb("Bone.009.R", "Bone.010.R", "Bone.011.R", root, bones);
            // Each skinned mesh gets a shadow-only clone with the source mesh, while the
            // visible renderer switches to the first-person mesh.
            foreach (var renderer in instance.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                var shadowMesh = renderer.sharedMesh;
                var shadow = new GameObject("Cosmonaut / complete body shadows"); shadow.transform.SetParent(renderer.transform, false);
                var clone = shadow.AddComponent<SkinnedMeshRenderer>(); clone.sharedMesh = shadowMesh; clone.bones = renderer.bones; clone.rootBone = renderer.rootBone;
                clone.localBounds = renderer.localBounds; clone.sharedMaterial = assets.material; clone.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly; clone.updateWhenOffscreen = true;
                renderer.sharedMesh = assets.firstPersonMesh;
                renderer.sharedMaterial = assets.material; renderer.updateWhenOffscreen = true;
                // Shadows come from the clone only.
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }
        /// <summary>
        /// Pitch 20 or below gives no retraction and 75 or above gives .24, smoothed in between, so
        /// 47.5 gives .12. A full crouch gives .34, and the larger of the two is used.
        /// </summary>
        public void SetViewPitch(float pitch, float crouch = 0) {
            float retract = Mathf.Max(Mathf.SmoothStep(0, 1, Mathf.InverseLerp(20, 75, pitch)) * .24f,
                                      Mathf.Clamp01(crouch) * .34f);
            model.localPosition = modelRestPosition - Vector3.forward * retract;
        }

        /// <summary>
        /// The legs run half a phase cycle apart, walk scales stride and foot lift, and vertical is
        /// stored to size the next landing.
        /// </summary>
        public void Animate(float phase, float walk, Vector3 velocity, float crouch, bool grounded, float vertical, float dt)
        {
            // Reset to the rest pose before layering the procedural motion.
            foreach (var pair in rotations) pair.Key.localRotation = pair.Value;
            leftArm.upper.localPosition = leftArm.upperRestPosition;
            rightArm.upper.localPosition = rightArm.upperRestPosition;
            hips.localPosition = hipsRest;
            // Both blends move at 5 per second, so a full switch takes .2 s.
            CrouchBlend = Mathf.MoveTowards(CrouchBlend, crouch, dt * 5); AirBlend = Mathf.MoveTowards(AirBlend, grounded ? 0 : 1, dt * 5);
            if (!grounded) airTime += dt;
            // A landing counts only after more than .12 s airborne. Its strength is .08 per unit
            // of the previous call's vertical value, capped at 1, so 10 gives .8; it then decays
            // at 3 per second.
            if (grounded && !wasGrounded && airTime > .12f) landing = Mathf.Clamp01(Mathf.Abs(lastVertical) * .08f);
            if (grounded) airTime = 0;
            wasGrounded = grounded; lastVertical = vertical; landing = Mathf.MoveTowards(landing, 0, dt * 3);
            var unit = root.lossyScale.y;
            // Full crouch lowers the hips .58 units and moves them back .07, and a full landing
            // lowers them another .09; the world offset is converted into the hips' parent space.
            hips.localPosition += hips.parent.InverseTransformVector(-root.up * ((CrouchBlend * .58f + landing * .09f) * unit) - root.forward * (CrouchBlend * .07f * unit));
            spine.rotation = Quaternion.AngleAxis(CrouchBlend * 14 + landing * 5, root.right) * spine.rotation;
            var flat = Vector3.ProjectOnPlane(velocity, root.up);
            Vector3 direction = flat.sqrMagnitude > .0001f ? flat.normalized : root.forward;
            // Stride runs from .17 at rest to .25 at 5 units per second or more, scaled by walk
            // and halved at full crouch; at 2.5 m/s with unit 1 and walk 1 it is .21.
            float stride = (.17f + .08f * Mathf.Clamp01(velocity.magnitude / Mathf.Max(.01f, unit * 5))) * walk * (1 - CrouchBlend * .5f);
            // The foot swings along the direction by sin(p)·stride and lifts up to .065 while
            // cos(p) is positive. In the air it tucks .18 up and .1 back, and its rest rotation
            // relative to the root is reapplied with up to 12 degrees of pitch.
            void Leg(Limb limb, float p)
            {
                var target = root.TransformPoint(limb.restEnd) + direction * (Mathf.Sin(p) * stride * unit);
                target += root.up * ((Mathf.Max(0, Mathf.Cos(p)) * .065f * walk + AirBlend * .18f) * unit) - root.forward * (AirBlend * .1f * unit);
                Solve(limb, target, root.forward); limb.end.rotation = root.rotation * Quaternion.AngleAxis(AirBlend * 12, Vector3.right) * limb.restRotation;
            }
            Leg(leftLeg, phase); Leg(rightLeg, phase + Mathf.PI);
        }
        /// <summary>
        /// A null goal lets that arm hang and swing with the gait, while a value makes the palm
        /// grip that world point. A rightOrientation also sets the right hand's rotation and skips
        /// easing for the right goal.
        /// </summary>
        public void PoseHands(Vector3? left, Vector3? right, float phase, float walk, float dt, Quaternion? rightOrientation = null)
        {
            void Pose(Limb arm, Vector3 goal, Vector3 pole, bool grip, Quaternion? orientation)
            {
                if (grip) { // Position the bone frame so the palm CENTER lands on the grip, not the different anatomical wrist bone.
                 // Removing handFrame expresses the orientation in the palm frame, and the wrist
                 // target is offset back from the goal by the scaled palm. If the target is beyond
                 // 97% of the arm's length, the upper bone is moved toward it so the solve can
                 // reach.
                 if (orientation.HasValue) { var desired = orientation.Value * Quaternion.Inverse(arm.handFrame); var wristGoal = goal - desired * Vector3.Scale(arm.palm, arm.end.lossyScale); float reach = (Vector3.Distance(arm.upper.position, arm.middle.position)+Vector3.Distance(arm.middle.position, arm.end.position))*.97f; var delta = wristGoal-arm.upper.position; if(delta.magnitude>reach) arm.upper.position += delta.normalized*(delta.magnitude-reach); Solve(arm, wristGoal, pole); arm.end.rotation = desired; }
                 else for (int i = 0; i < 3; i++) Solve(arm, goal - arm.end.TransformVector(arm.palm), pole);}
                else Solve(arm, goal, pole);
            }
            // With an oriented right hand, crouching pushes the upper arm bones forward by up to
            // .14 units; the left one moves only when the left hand has a goal.
            float unit = root.lossyScale.y; if (rightOrientation.HasValue) { var raise = root.forward * (CrouchBlend * .14f * unit); rightArm.upper.position += raise; if (left.HasValue) leftArm.upper.position += raise; }
            // A free hand hangs .55 below the shoulder, .035 to the side, and .05 forward plus a
            // swing of up to .08 opposite to the other hand.
            var leftTarget = left ?? leftArm.upper.position + (-root.up * .55f - root.right * .035f + root.forward * (.05f + Mathf.Sin(phase) * walk * .08f)) * unit;
            var rightTarget = right ?? rightArm.upper.position + (-root.up * .55f + root.right * .035f + root.forward * (.05f - Mathf.Sin(phase) * walk * .08f)) * unit;
            // Ease the hand goals with a short time constant.
            float k = 1 - Mathf.Exp(-dt * 20); leftGoal = handsPlaced ? Vector3.Lerp(leftGoal, leftTarget, k) : leftTarget;
            rightGoal = handsPlaced && !rightOrientation.HasValue ? Vector3.Lerp(rightGoal, rightTarget, k) : rightTarget;
            handsPlaced = true;
            Pose(leftArm, leftGoal, -root.right * .6f - root.up * .5f - root.forward * .35f, left.HasValue, null);
            // An oriented right hand bends its elbow mostly downward; otherwise the elbows point
            // out, down and back.
            var rightPole = rightOrientation.HasValue ? root.right * .2f - root.up - root.forward * .15f : root.right * .6f - root.up * .5f - root.forward * .35f;
            Pose(rightArm, rightGoal, rightPole, right.HasValue, rightOrientation);
        }
        // Roll the right hand about the given axis, then re-solve the arm so the palm
        // stays on the grip goal.
        public void TwistRightWrist(Vector3 axis, float degrees) { rightArm.end.rotation = Quaternion.AngleAxis(degrees, axis) * rightArm.end.rotation; for (int i = 0; i < 3; i++) Solve(rightArm, rightGoal - rightArm.end.TransformVector(rightArm.palm), root.right * .6f - root.up * .5f - root.forward * .35f); }
        /// <summary>
        /// Rotates only the upper and middle bones so the end reaches the target, bent toward the
        /// pole. Distance is clamped to between |l1-l2| and 99.5% of l1+l2, so far targets leave
        /// the limb nearly straight. By the law of cosines, with l1=l2=.3 and dist=.5, c is .25 and
        /// the joint sits about .166 toward the pole.
        /// </summary>
        static void Solve(Limb limb, Vector3 target, Vector3 pole)
        {
            var a = limb.upper.position; float l1 = Vector3.Distance(a, limb.middle.position), l2 = Vector3.Distance(limb.middle.position, limb.end.position);
            var axis = target - a; var dir = axis.sqrMagnitude > 1e-6f ? axis.normalized : Vector3.down;
            float dist = Mathf.Clamp(axis.magnitude, Mathf.Abs(l1 - l2) + .001f, (l1 + l2) * .995f);
            // If the pole is parallel to the axis, a side perpendicular to world right is used
            // instead.
            var side = Vector3.ProjectOnPlane(pole, dir).normalized; if (side.sqrMagnitude < .1f) side = Vector3.Cross(dir, Vector3.right).normalized;
            float c = (l1*l1+dist*dist-l2*l2)/(2*dist); var mid = a + dir*c + side*Mathf.Sqrt(Mathf.Max(0,l1*l1-c*c));
            limb.upper.rotation = Quaternion.FromToRotation(limb.middle.position - a, mid - a) * limb.upper.rotation;
            limb.middle.rotation = Quaternion.FromToRotation(limb.end.position - limb.middle.position, a + dir*dist - limb.middle.position) * limb.middle.rotation;
        }
        sealed class Limb { public Transform upper,middle,end; public Vector3 restEnd, upperRestPosition; public Quaternion restRotation; public Quaternion handFrame; public Vector3 palm; }
        /// <summary>
        /// Stores the end bone's rest position and rotation relative to the rig root, which Leg
        /// reuses. It builds a hand frame that faces the palm, with the root's forward as its up;
        /// without a tip bone the palm stays zero and the frame faces local up.
        /// </summary>
        static Limb CreateLimb(string upperName, string middleName, string endName, Transform rigRoot, Dictionary<string, Transform> bones)
        {
            var limb = new Limb { upper = bones[upperName], middle = bones[middleName], end = bones[endName], upperRestPosition = bones[upperName].localPosition };
            limb.restEnd = rigRoot.InverseTransformPoint(limb.end.position);
            limb.restRotation = Quaternion.Inverse(rigRoot.rotation) * limb.end.rotation;
            Transform tip;
            if (bones.TryGetValue(endName + "_end", out tip)) limb.palm = limb.end.InverseTransformPoint(Vector3.Lerp(limb.end.position, tip.position, .55f));
            var up = limb.palm.sqrMagnitude > 1e-6f ? limb.palm.normalized : Vector3.up;
            var side = Vector3.ProjectOnPlane(limb.end.InverseTransformDirection(rigRoot.forward), up).normalized;
            if (side.sqrMagnitude < .01f) side = Vector3.ProjectOnPlane(Vector3.right, up).normalized;
            limb.handFrame = Quaternion.LookRotation(up, side);
            return limb;
        }
    }
}

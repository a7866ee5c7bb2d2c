using System.Collections.Generic;
using MoonThemedGame.Audio;
using MoonThemedGame.Scavenger;
using MoonThemedGame.Rendering;
using UnityEngine;

namespace MoonThemedGame.ValleyHollow
{
    /// <summary>
    /// One of the barn's robot arms. Pull() swings the arm out to a lever, throws it
    /// with the lever's own Pull() and lets go again, blending a solved pose over
    /// the arm's rest pose.
    /// </summary>
    public sealed class RobotArm : MonoBehaviour
    {
        public float reachTime = 0.7f;
        public float releaseTime = 0.6f;
        [Range(1, 30)] public int iterations = 12;

        private readonly List<Transform> joints = new List<Transform>();
        private Quaternion[] rest;
        private Transform tip;
        private RobotLever lever;
        private Phase phase;
        private float time;
        private float weight;

        public bool Busy => phase != Phase.Idle;
        public float Length { get; private set; }

        private enum Phase { Idle, Reach, Hold, Release }

        private Vector3 Base => joints.Count > 0 ? joints[0].position : transform.position;

        private void Awake()
        {
            joints.Add(transform);
            foreach (var t in GetComponentsInChildren<Transform>(true))
                if (t.name == "Bone.002_end") { tip = t; break; }
            if (tip)
            {
                var chain = new List<Transform>();
                for (var p = tip.parent; p && p != transform && p.name.StartsWith("Bone"); p = p.parent)
                    chain.Add(p);
                chain.Reverse();
                joints.AddRange(chain);
            }
            else tip = CreateTip();

            rest = new Quaternion[joints.Count];
            for (var i = 0; i < joints.Count; i++) rest[i] = joints[i].localRotation;
        }

        private void Start()
        {
            Length = MeasureLength();
        }

        private Transform CreateTip()
        {
            // Without a named end bone the solver still needs an end-effector, so
            // make one at the far reach of the mesh along the arm's own heading.
            var end = transform.position;
            var reach = float.MinValue;
            foreach (var r in GetComponentsInChildren<Renderer>())
            {
                var b = r.bounds;
                var far = b.center + transform.forward * Vector3.Dot(b.extents,
                    new Vector3(Mathf.Abs(transform.forward.x), Mathf.Abs(transform.forward.y), Mathf.Abs(transform.forward.z)));
                var d = Vector3.Dot(far - transform.position, transform.forward);
                if (d > reach) { reach = d; end = far; }
            }
            var made = new GameObject("Arm Tip").transform;
            made.SetParent(transform, true);
            made.position = end;
            return made;
        }

        private float MeasureLength()
        {
            var total = 0f;
            for (var i = 1; i < joints.Count; i++)
                total += Vector3.Distance(joints[i - 1].position, joints[i].position);
            total += Vector3.Distance(joints[joints.Count - 1].position, tip.position);
            return Mathf.Max(total, 0.01f);
        }

        public bool CanReach(RobotLever target)
        {
            // Leave a little slack so the arm never has to reach fully straight.
            return target && Vector3.Distance(Base, target.GripPosition) <= Length * 0.97f;
        }

        /// <summary>Reach out, throw the lever, lift off. The arm refuses while busy.</summary>
        public void Pull(RobotLever target)
        {
            if (Busy || !target) return;
            JointDust();
            lever = target;
            phase = Phase.Reach;
            time = 0f;
        }

        private void LateUpdate()
        {
            // Start every frame from the rest pose so the weighted override
            // never compounds on last frame's result.
            for (var i = 0; i < joints.Count; i++) joints[i].localRotation = rest[i];
            if (phase == Phase.Idle) return;

            time += Time.deltaTime;
            switch (phase)
            {
                case Phase.Reach:
                    weight = Smooth(time / reachTime);
                    if (time >= reachTime)
                    {
                        lever.Pull();
                        phase = Phase.Hold;
                        time = 0f;
                    }
                    break;

                case Phase.Hold:
                    weight = 1f;
                    if (time >= lever.pullTime + 0.15f)
                    {
                        JointDust();
                        phase = Phase.Release;
                        time = 0f;
                    }
                    break;

                case Phase.Release:
                    weight = 1f - Smooth(time / releaseTime);
                    if (time >= releaseTime)
                    {
                        phase = Phase.Idle;
                        weight = 0f;
                        lever = null;
                        return;
                    }
                    break;
            }

            if (!lever) { phase = Phase.Idle; return; }

            var solved = Solve(lever.GripPosition);
            for (var i = 0; i < joints.Count; i++)
                joints[i].localRotation = Quaternion.Slerp(rest[i], solved[i], weight);
        }

        /// <summary>
        /// The joints raise a little dust where they flex: at the tip and, when the
        /// arm has bones, at the first one.
        /// </summary>
        private void JointDust()
        {
            var size = Mathf.Max(0.1f, Length * 0.4f);
            ImmersionFx.Burst(transform, tip.position, transform.up, size, 8,
                              accent: false, sparks: false);
            if (joints.Count > 1)
                ImmersionFx.Burst(transform, joints[1].position, transform.up, size, 6,
                                  accent: false, sparks: false);
        }

        private static float Smooth(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Cyclic coordinate descent: each joint, from the tip inward, turns by at most
        /// 25 degrees toward the target, the base joint only within the deck plane.
        /// Returns the solved local rotations and puts the rest pose back.
        /// </summary>
        private Quaternion[] Solve(Vector3 target)
        {
            var deck = transform.parent ? transform.parent.up : Vector3.up;
            for (var pass = 0; pass < iterations; pass++)
            {
                for (var i = joints.Count - 1; i >= 0; i--)
                {
                    var joint = joints[i];
                    var toTip = tip.position - joint.position;
                    var toTarget = target - joint.position;
                    if (i == 0)
                    {
                        toTip = Vector3.ProjectOnPlane(toTip, deck);
                        toTarget = Vector3.ProjectOnPlane(toTarget, deck);
                    }
                    if (toTip.sqrMagnitude < 1e-8f || toTarget.sqrMagnitude < 1e-8f) continue;
                    var swing = Quaternion.FromToRotation(toTip, toTarget);
                    swing.ToAngleAxis(out var angle, out var axis);
                    if (angle > 180f) angle -= 360f;
                    swing = Quaternion.AngleAxis(Mathf.Clamp(angle, -25f, 25f), axis);
                    joint.rotation = swing * joint.rotation;
                }
                if ((tip.position - target).sqrMagnitude < 1e-6f) break;
            }

            var solved = new Quaternion[joints.Count];
            for (var i = 0; i < joints.Count; i++) solved[i] = joints[i].localRotation;
            for (var i = 0; i < joints.Count; i++) joints[i].localRotation = rest[i];
            return solved;
        }
    }
}

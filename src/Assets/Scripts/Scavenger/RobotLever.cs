using System;
using System.Collections.Generic;
using MoonThemedGame.Audio;
using UnityEngine;

namespace MoonThemedGame.Scavenger
{
    /// <summary>
    /// A pull lever standing out on the moon.  The robot walks to it, its arm
    /// levers the handle over, and the linked mechanism is pressed.  Capped
    /// with a red grip so it reads at a glance.
    /// </summary>
    public sealed class RobotLever : MonoBehaviour
    {
        public Transform handle;
        [Tooltip("The point the robot's claw grabs; defaults to the end of the handle.")]
        public Transform grip;
        public Renderer lamp;
        [Min(0.1f)] public float reach = 2.5f;
        public bool on;
        public float offAngle = -35f;
        public float onAngle = 35f;
        [Min(0.05f)] public float pullTime = 0.6f;
        public string label = "LEVER";

        // Push buttons ride this lever variant rather than a separate one: the
        // same hold/lamp logic already works for a remote-access switch, and a
        // pushbutton is just the handle replaced with a plunger.
        [Header("Push button")]
        public bool button;
        public Vector3 pressAxis;
        public float pressDepth;
        float pressed = 1f;

        [SerializeField] LocationGate gate;
        [SerializeField] LocationPlatform platform;
        [SerializeField] LocationBridge bridge;
        float angle;
        // The plunger rises back to its own height once released.
        Vector3 rest;

        /// <summary>
        /// What this lever actuates: the gate it opens, the bridge it lowers,
        /// or the platform it lifts; null when bound to none of them.
        /// </summary>
        public Component Mechanism => gate ? gate : bridge ? (Component)bridge : platform;

        /// <summary>
        /// True once the locked passage reads OPEN: a gate that has come up, a
        /// lowered bridge, a raised platform, or the switch itself when bound
        /// to none of them.
        /// </summary>
        public bool PassageOpen => gate
            ? gate.IsOpen
            : bridge ? bridge.IsLowered
            : platform ? platform.AtTop
            : on;

        public void Bind(LocationGate target) => gate = target;

        public void Bind(LocationPlatform target) => platform = target;

        public void Bind(LocationBridge target) => bridge = target;

        /// <summary>
        /// Whether this lever is the one a button item's id refers to.  Blender
        /// names the hand switch after its object, so it answers to both its own
        /// name and the bridge it lowers.
        /// </summary>
        public bool MatchesAccessButton(string id)
        {
            if (name.Equals(id, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // The fixed ids count only while a bridge is bound. The name comparison ignores case.
            return bridge
                && (string.Equals(id, "Cylinder.049", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(id, "Cyllinder.049", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(id, "Bridge Button", StringComparison.OrdinalIgnoreCase));
        }

        public event Action<RobotLever> Pulled;

        static readonly List<RobotLever> all = new List<RobotLever>();
        public static IReadOnlyList<RobotLever> All => all;

        public Vector3 GripPosition =>
            grip ? grip.position : handle ? handle.position + handle.up * 0.3f : transform.position;

        void OnEnable()
        {
            // Only enabled levers are listed, so disabled ones are never found by Nearest or
            // planners.
            all.Add(this);
            angle = on ? onAngle : offAngle;
            if (button)
            {
                rest = transform.position;
            }
            Apply();
        }

        void OnDisable() => all.Remove(this);

        /// <summary>
        /// The nearest lever within reach of a point, or null.
        /// </summary>
        public static RobotLever Nearest(Vector3 point, float extraReach)
        {
            RobotLever best = null;
            var bestDist = float.MaxValue;
            foreach (var lever in all)
            {
                var offset = lever.transform.position - point;
                offset.y = 0f;
                var dist = offset.magnitude;
                // Distance is horizontal only (y is dropped). extraReach widens every lever alike.
                // On equal distances the earlier-registered lever wins. Returns null on an empty
                // list or when nothing is in range.
                if (dist <= lever.reach + extraReach && dist < bestDist)
                {
                    best = lever;
                    bestDist = dist;
                }
            }
            return best;
        }

        /// <summary>
        /// Turns this lever into a pushbutton: the plunger pokes out along
        /// <paramref name="axis"/> by <paramref name="depth"/> and springs back.
        /// </summary>
        public void MakeButton(string name, Vector3 axis, float depth)
        {
            button = true;
            label = name;
            pressAxis = axis.normalized;
            pressDepth = depth;
            pullTime = 0.3f;
            // The plunger oscillates around this point, so call it while the object sits at its
            // resting position.
            rest = transform.position;
        }

        /// <summary>
        /// Throws the lever: flips the switch and presses the mechanism it
        /// actuates.
        /// </summary>
        public void Pull()
        {
            GameAudio.At(Sound.Button, transform.position);
            if (button)
            {
                // Restarts the poke from the top even if a previous one is still travelling.
                pressed = 0f; // travel goes down and back
            }
            on = !on;
            if (gate)
            {
                gate.Press(LocationMechanisms.Presser);
            }
            if (platform)
            {
                platform.Press();
            }
            if (bridge)
            {
                bridge.Press();
            }
            Pulled?.Invoke(this);
        }

        void Update()
        {
            if (button)
            {
                if (pressed >= 1f)
                {
                    return;
                }
                // The poke always takes 0.35 s, whatever pullTime is. The offset is
                // sin(pressed·π), so the plunger is deepest (pressDepth) at pressed = 0.5 and back
                // at rest at 1.
                pressed = Mathf.MoveTowards(pressed, 1f, Time.deltaTime / 0.35f);
                // 0 -> away 1 -> back out, a poke and a spring.
                transform.position = rest + pressAxis * (pressDepth * Mathf.Sin(pressed * Mathf.PI));
                Apply();
                return;
            }
            var target = on ? onAngle : offAngle;
            // Degrees per second that make a full swing take pullTime: with -35 and 35 over 0.6 s,
            // that is 70 / 0.6 ≈ 117 °/s.
            angle = Mathf.MoveTowards(angle, target, Mathf.Abs(onAngle - offAngle) / pullTime * Time.deltaTime);
            Apply();
        }

        void Apply()
        {
            if (handle)
            {
                handle.localRotation = Quaternion.Euler(angle, 0f, 0f);
            }
            if (lamp)
            {
                if (!lampMaterial)
                {
                    // Renderer.material gives this renderer its own copy, so recolouring one lamp
                    // leaves other objects sharing the material unchanged.
                    lampMaterial = lamp.material;
                }
                var color = on ? new Color(0.4f, 1f, 0.45f) : new Color(1f, 0.3f, 0.2f);
                lampMaterial.color = color;
                // The colour is set both through color and, when present, _BaseColor, so the lamp
                // changes under either kind of shader. Emission is doubled to glow.
                if (lampMaterial.HasProperty("_BaseColor"))
                {
                    lampMaterial.SetColor("_BaseColor", color);
                }
                if (lampMaterial.HasProperty("_EmissionColor"))
                {
                    lampMaterial.SetColor("_EmissionColor", color * 2f);
                }
            }
        }
        Material lampMaterial;

        /// <summary>
        /// Builds a simple lever - base plate, post, handle and red grip - in the
        /// retro cel-shaded look.
        /// </summary>
        public static RobotLever CreateTest(Vector3 ground, Quaternion facing, float size)
        {
            var root = new GameObject("Robot Lever (test)").transform;
            root.SetPositionAndRotation(ground, facing);
            var metal = new Color(0.62f, 0.5f, 0.18f);

            Part(root, PrimitiveType.Cube, "Base", new Vector3(0f, size * 0.1f, 0f),
                new Vector3(size * 0.5f, size * 0.2f, size * 0.35f), new Color(0.3f, 0.3f, 0.32f), true);
            Part(root, PrimitiveType.Cube, "Post", new Vector3(0f, size * 0.45f, 0f),
                new Vector3(size * 0.14f, size * 0.5f, size * 0.14f), metal, false);

            var handle = new GameObject("Handle").transform;
            handle.SetParent(root, false);
            handle.localPosition = new Vector3(0f, size * 0.7f, 0f);
            Part(handle, PrimitiveType.Cylinder, "Shaft", new Vector3(0f, size * 0.22f, 0f),
                new Vector3(size * 0.05f, size * 0.22f, size * 0.05f), new Color(0.75f, 0.75f, 0.78f), false);
            var grip = Part(handle, PrimitiveType.Sphere, "Grip", new Vector3(0f, size * 0.46f, 0f),
                Vector3.one * size * 0.12f, new Color(0.8f, 0.15f, 0.12f), false);

            // Lamp: red until Apply sets it from the switch state.
            var lamp = Part(root, PrimitiveType.Sphere, "Lamp", new Vector3(size * 0.18f, size * 0.24f, 0f),
                Vector3.one * size * 0.09f, Color.red, false);

            var lever = root.gameObject.AddComponent<RobotLever>();
            lever.handle = handle;
            lever.grip = grip.transform;
            lever.lamp = lamp.GetComponent<Renderer>();
            // Reach scales with the model: size 1 gives 1.6.
            lever.reach = size * 1.6f;
            lever.Apply();
            return lever;
        }

        static GameObject Part(Transform parent, PrimitiveType type, string name,
            Vector3 position, Vector3 scale, Color color, bool solid)
        {
            var obj = GameObject.CreatePrimitive(type);
            obj.name = name;
            obj.transform.SetParent(parent, false);
            obj.transform.localPosition = position;
            obj.transform.localScale = scale;
            if (!solid)
            {
                // Only the base keeps its collider, so the post, handle and lamp do not block
                // anything.
                Destroy(obj.GetComponent<Collider>());
            }
            var shader = Shader.Find("Old Tech/Retro Cel Lit");
            obj.GetComponent<Renderer>().sharedMaterial = new Material(shader
                ? shader : Shader.Find("Universal Render Pipeline/Lit"))
            { color = color };
            if (obj.GetComponent<Renderer>().sharedMaterial.HasProperty("_BaseColor"))
            {
                obj.GetComponent<Renderer>().sharedMaterial.SetColor("_BaseColor", color);
            }
            return obj;
        }
    }
}

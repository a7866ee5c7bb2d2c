using System.Collections.Generic;
using UnityEngine;

namespace MoonThemedGame.Repair
{
    /// <summary>
    /// A nut or screw that holds a fitted part. Tools turn it through DriveAngle; its head follows a little
    /// behind, climbing out of the part as it loosens and biting into it on the final turn.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class RepairBolt : MonoBehaviour
    {
        /// <summary>
        /// Registry of enabled fasteners, kept by OnEnable and OnDisable; Aimed searches only this
        /// list.
        /// </summary>
        private static readonly List<RepairBolt> all = new List<RepairBolt>();
        private static Mesh nutMesh, studMesh, screwMesh, shaftMesh;
        private static Material metal;
        private static readonly int emission = Shader.PropertyToID("_EmissionColor");

        /// <summary>Every enabled fastener; RegistryVersion changes whenever this list does.</summary>
        public static IEnumerable<RepairBolt> All => all;
        /// <summary>
        /// Callers can cache a walk over All and redo it only when this number differs.
        /// </summary>
        public static int RegistryVersion { get; private set; }

        private RepairRobotTarget robot;
        private GameObject part;
        private Transform head;
        private MeshRenderer headRenderer;
        private MaterialPropertyBlock block;
        private float progress, visualTurns;

        public Fastener Kind { get; private set; }
        /// <summary>Set on the final robot's fasteners, which are loosened instead of tightened.</summary>
        public bool Dismantling { get; private set; }
        /// <summary>
        /// A nut needs 3 full turns (1080°) from loose to tight and a screw 4 (1440°); DriveAngle
        /// divides degrees by these.
        /// </summary>
        public float Turns => Kind == Fastener.Nut ? 3f : 4f;
        public float Progress => progress;
        public float VisualTurns => visualTurns;
        public bool Tight => progress >= 1f;
        /// <summary>
        /// True while the head is still catching up with progress; Update stops moving it once they
        /// match.
        /// </summary>
        public bool IsTurning => !Mathf.Approximately(visualTurns, progress * Turns);
        public bool Seated => robot && robot.Seated(part);
        public string SeatingHint => robot ? robot.SeatingHint(part) : "";
        /// <summary>Degrees the head has turned into its last seating turn; past 102° it resists.</summary>
        public float VisualHeadAngle => Mathf.Max(0f, (visualTurns - Turns * 0.88f) * 360f);
        /// <summary>
        /// Dismantling work is left while any progress remains; the small margin keeps float
        /// leftovers from holding it open.
        /// </summary>
        private bool Pending => Dismantling ? progress > 0.0001f : !Tight;
        public bool NeedsHighlight
        {
            get
            {
                if (!isActiveAndEnabled || !Pending) return false;
                var mount = part ? part.GetComponent<RepairPartMount>() : null;
                // When the mount recommends a fastener, only that one is highlighted; with no
                // mount or no recommendation every pending one is.
                return !mount || !mount.RecommendedFastener || mount.RecommendedFastener == this;
            }
        }

        /// <summary>Unit direction from the robot's centre to the part, and the part's size.</summary>
        public static Vector3 Outward(RepairRobotTarget robot, GameObject part, out float radius)
        {
            Bounds geometry = RepairPartMount.GeometryBounds(part.transform);
            radius = geometry.extents.magnitude;
            Vector3 away = geometry.center - RepairPartMount.GeometryBounds(robot.transform).center;
            // When the two centres coincide there is no direction, so the robot's up is used.
            return away.sqrMagnitude > 1e-6f ? away.normalized : robot.transform.up;
        }

        /// <summary>Wheels are pressed onto their axles and casings into their frames: both are knocked in.</summary>
        public static bool NeedsHammer(GameObject part)
        {
            string name = part.name.ToLowerInvariant();
            // Matched by name only, so any part whose name contains either word counts.
            return name.Contains("wheel") || name.Contains("body");
        }

        /// <summary>Small parts are held by screws, larger ones by nuts.</summary>
        public static Fastener KindFor(GameObject part)
        {
            var robot = part.GetComponentInParent<RepairRobotTarget>();
            float size = RepairPartMount.GeometryBounds(part.transform).extents.magnitude;
            // Without a robot the part is measured against itself, so size < size * 0.3 fails and
            // it always gets nuts.
            float whole = robot ? RepairPartMount.GeometryBounds(robot.transform).extents.magnitude : size;
            // With a robot extent of 1.0, parts whose extent is under 0.3 get screws.
            return size < whole * 0.3f ? Fastener.Screw : Fastener.Nut;
        }

        /// <summary>The fastener nearest the view ray within reach and angle; optionally only those with work left.</summary>
        public static RepairBolt Aimed(Ray view, float reach, float maxAngleDeg, bool pendingOnly)
        {
            // Starting at the limit means only angles strictly under maxAngleDeg win; null when
            // nothing qualifies.
            RepairBolt best = null; float bestAngle = maxAngleDeg;
            foreach (RepairBolt bolt in all)
            {
                if (pendingOnly && !bolt.Pending) continue;
                Vector3 offset = bolt.transform.position - view.origin;
                if (offset.magnitude > reach) continue;
                float angle = Vector3.Angle(view.direction, offset);
                if (angle < bestAngle) { bestAngle = angle; best = bolt; }
            }
            return best;
        }

        /// <summary>
        /// Puts loose fasteners on the face of the part that looks away from the robot and toward the viewer:
        /// two across a corner, or four when the face is wide enough.
        /// </summary>
        public static List<RepairBolt> Spawn(RepairRobotTarget robot, GameObject part, Vector3 viewer, Fastener kind)
        {
            var bolts = new List<RepairBolt>();
            RepairFastenerHighlight.Ensure(robot.gameObject.scene);
            // Volume starts at -1 so even a flat mesh of zero volume can still be chosen.
            MeshFilter frame = null; float volume = -1f;
            foreach (MeshFilter filter in part.GetComponentsInChildren<MeshFilter>(true))
            {
                // Meshes already under a fastener are skipped so they are never taken as the
                // part's frame.
                if (!filter.sharedMesh || filter.GetComponentInParent<RepairBolt>()) continue;
                Vector3 size = Vector3.Scale(filter.sharedMesh.bounds.size, filter.transform.lossyScale);
                float extent = Mathf.Abs(size.x * size.y * size.z);
                if (extent > volume) { volume = extent; frame = filter; }
            }
            // A part with no mesh gets no fasteners; the list comes back empty.
            if (!frame) return bolts;

            Vector3 outward = Outward(robot, part, out float radius);
            Bounds local = frame.sharedMesh.bounds;
            // The viewer direction is weighted half as much as the outward one, so the face leans
            // toward the player without facing away from the robot.
            Vector3 toward = (outward + (viewer - frame.transform.TransformPoint(local.center)).normalized * 0.5f).normalized;
            Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
            int axis = 0; float sign = 1f, best = float.NegativeInfinity;
            for (int i = 0; i < 3; i++)
            {
                float dot = Vector3.Dot(frame.transform.TransformDirection(axes[i]).normalized, toward);
                // Picks the local axis most aligned with that direction; the sign chooses which of
                // its two faces.
                if (Mathf.Abs(dot) > best) { best = Mathf.Abs(dot); axis = i; sign = Mathf.Sign(dot); }
            }
            Vector3 normal = axes[axis] * sign, u = axes[(axis + 1) % 3], v = axes[(axis + 2) % 3];
            Vector3 face = local.center + Vector3.Scale(normal, local.extents);
            // The axes are unit vectors, so these dots are just the half-widths along u and v.
            float eu = Vector3.Dot(local.extents, u), ev = Vector3.Dot(local.extents, v);
            // Radius 0.25 gives 0.03; radius 1 gives 0.12, clamped to 0.06.
            float diameter = Mathf.Clamp(radius * 0.12f, 0.01f, 0.06f);
            float wideU = frame.transform.TransformVector(u * eu).magnitude, wideV = frame.transform.TransformVector(v * ev).magnitude;
            // Four fasteners only when the narrower half-width exceeds five diameters, e.g. above
            // 0.15 for a 0.03 diameter.
            Vector2[] corners = Mathf.Min(wideU, wideV) > diameter * 5f
                ? new[] { new Vector2(1, 1), new Vector2(-1, -1), new Vector2(1, -1), new Vector2(-1, 1) }
                : new[] { new Vector2(1, 1), new Vector2(-1, -1) };
            Vector3 up = frame.transform.TransformDirection(normal).normalized;
            foreach (Vector2 corner in corners)
            {
                // Each fastener sits at 60% of the half-width toward its corner, inside the face
                // edge.
                Vector3 point = frame.transform.TransformPoint(face + u * (eu * 0.6f * corner.x) + v * (ev * 0.6f * corner.y));
                var item = new GameObject(kind == Fastener.Nut ? "Fastener / nut" : "Fastener / screw") { layer = part.layer };
                item.transform.SetPositionAndRotation(point, Quaternion.FromToRotation(Vector3.up, up));
                item.transform.SetParent(part.transform, true);
                Vector3 parent = part.transform.lossyScale;
                // Dividing by the parent's world scale keeps the fastener's world size equal to
                // diameter in every axis.
                item.transform.localScale = new Vector3(diameter / parent.x, diameter / parent.y, diameter / parent.z);
                var bolt = item.AddComponent<RepairBolt>();
                bolt.Setup(robot, part, kind);
                bolts.Add(bolt);
            }
            return bolts;
        }

        private void Setup(RepairRobotTarget owner, GameObject visual, Fastener kind)
        {
            robot = owner; part = visual; Kind = kind;
            // Meshes and material are static, built on the first Setup and shared by every
            // fastener.
            if (!nutMesh)
            {
                // Hexagonal nut on a threaded stud, and a round screw head on its shaft; unit diameter, seated at y = 0.
                nutMesh = SuitMesh.Lathe("Fastener / nut", 6, new SuitMesh.Ring(0f, .5f, .5f), new SuitMesh.Ring(.45f, .5f, .5f));
                studMesh = SuitMesh.Lathe("Fastener / stud", 8, new SuitMesh.Ring(-.2f, .2f, .2f), new SuitMesh.Ring(1.2f, .2f, .2f));
                screwMesh = SuitMesh.Lathe("Fastener / screw head", 12, new SuitMesh.Ring(0f, .5f, .5f),
                    new SuitMesh.Ring(.15f, .5f, .5f), new SuitMesh.Ring(.3f, .32f, .32f), new SuitMesh.Ring(.34f, 0f, 0f));
                shaftMesh = SuitMesh.Lathe("Fastener / screw shaft", 8, new SuitMesh.Ring(-1.2f, .17f, .17f), new SuitMesh.Ring(0f, .17f, .17f));
                var shader = Shader.Find("Universal Render Pipeline/Lit");
                // Without the shader, metal stays null and Piece leaves the default material.
                if (shader)
                {
                    metal = new Material(shader) { name = "Fastener metal", hideFlags = HideFlags.DontSave };
                    metal.SetColor("_BaseColor", new Color(.58f, .6f, .62f));
                    metal.SetFloat("_Metallic", .85f);
                }
            }
            // The stud hangs on the fastener root so it stays put; the screw shaft hangs on the
            // head so it turns and rises with it.
            if (kind == Fastener.Nut) Piece("Stud", studMesh, transform);
            head = Piece("Head", kind == Fastener.Nut ? nutMesh : screwMesh, transform).transform;
            headRenderer = head.GetComponent<MeshRenderer>();
            if (kind == Fastener.Screw) Piece("Shaft", shaftMesh, head);
            block = new MaterialPropertyBlock();
            Pose();
        }

        private GameObject Piece(string name, Mesh mesh, Transform parent)
        {
            var item = new GameObject(name) { layer = gameObject.layer };
            item.transform.SetParent(parent, false);
            item.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = item.AddComponent<MeshRenderer>();
            if (metal) renderer.sharedMaterial = metal;
            return item;
        }

        /// <summary>Starts the fastener fully tight, for the reverse job of taking a robot apart.</summary>
        internal void BeginDismantling()
        {
            Dismantling = true;
            // The head is posed fully seated at once, so IsTurning starts false.
            progress = 1f; visualTurns = Turns;
            Pose();
        }

        /// <summary>
        /// Turns the fastener by signed degrees (positive tightens) and returns the degrees it accepted.
        /// The part's mount may hold a fastener back until the others have caught up.
        /// </summary>
        public float DriveAngle(float degrees, bool byTool)
        {
            // An unseated part takes no turns, so the call accepts nothing.
            if (!Seated || Mathf.Abs(degrees) < 0.0001f) return 0f;
            float previous = progress;
            // Progress runs 0..1; 90° on a nut adds 90 / 1080 ≈ 0.083.
            float wanted = Mathf.Clamp01(previous + degrees / (Turns * 360f));
            var mount = part.GetComponent<RepairPartMount>();
            // The mount can only slow tightening and never drives it below the current value;
            // loosening is never limited.
            if (mount && wanted > previous) wanted = Mathf.Min(wanted, Mathf.Max(previous, mount.AllowedProgress(this)));
            progress = wanted;
            float accepted = (progress - previous) * Turns * 360f;
            // Nothing is reported when the clamp at 0 or 1 or the mount swallowed the whole turn.
            if (Mathf.Abs(accepted) < 0.0001f) return 0f;
            if (byTool) RepairRust.Turn(this, accepted);
            if (mount) mount.FastenerMoved(this, previous);
            robot.FastenerTurned(part);
            // Fires only if the head is already seated; otherwise Update fires it when the head
            // arrives.
            if (Tight && !IsTurning) robot.BoltTightened(part);
            return accepted;
        }

        public void AddHighlightMeshes(List<MeshRenderer> meshes)
        {
            if (headRenderer) meshes.Add(headRenderer);
        }

        public void SetAimed(bool aimed)
        {
            if (!headRenderer) return;
            block.SetColor(emission, aimed ? new Color(.3f, .55f, .4f) : Color.black);
            headRenderer.SetPropertyBlock(block);
        }

        private void Update()
        {
            if (!IsTurning) return;
            // The head moves 2.5 turns per second, so a nut's 3 turns take 1.2 s to catch up.
            visualTurns = Mathf.MoveTowards(visualTurns, progress * Turns, Time.deltaTime * 2.5f);
            Pose();
            // The part counts as fastened only once every head has stopped on its seat.
            if (!IsTurning && Tight && robot) robot.BoltTightened(part);
        }

        private void Pose()
        {
            if (!head) return;
            head.localRotation = Quaternion.AngleAxis(visualTurns * 360f, Vector3.up);
            // The head rises linearly from 0 when tight to 0.75 diameters when fully loose.
            head.localPosition = Vector3.up * (0.75f * (1f - visualTurns / Turns));
        }

        private void OnEnable() { all.Add(this); RegistryVersion++; }
        private void OnDisable() { all.Remove(this); RegistryVersion++; }

        /// <summary>
        /// Runs before each play session's first scene, so the static list and counter start empty
        /// even when the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetState() { all.Clear(); RegistryVersion = 0; }
    }
}

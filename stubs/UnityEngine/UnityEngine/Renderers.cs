// Stand-in for Unity (UnityEngine): Renderer, MeshRenderer, SkinnedMeshRenderer, MeshFilter, TrailRenderer, LineRenderer.
// They hold what the code sets; bounds are the real world AABB of the mesh bounds through the transform.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] shared = new Material[0];
        readonly HashSet<Material> instances = new HashSet<Material>();
        MaterialPropertyBlock block;
        readonly Dictionary<int, MaterialPropertyBlock> blocks = new Dictionary<int, MaterialPropertyBlock>();
        bool? localOverride; Bounds localOverrideValue;
        bool? worldOverride; Bounds worldOverrideValue;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public uint renderingLayerMask { get; set; } = 1;
        public int sortingOrder { get; set; }
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        public Matrix4x4 worldToLocalMatrix => transform.worldToLocalMatrix;

        // ---- materials: sharedMaterial(s) as set; material(s) make per-renderer instances on first access ----
        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set { if (shared.Length == 0) shared = new Material[1]; shared[0] = value; }
        }
        public Material[] sharedMaterials
        {
            get => (Material[])shared.Clone();
            set => shared = value != null ? (Material[])value.Clone() : new Material[0];
        }
        Material Instance(int i)
        {
            var m = shared[i];
            if (m == null || instances.Contains(m)) return m;
            var copy = new Material(m) { name = m.name + " (Instance)" };
            instances.Add(copy);
            shared[i] = copy;
            return copy;
        }
        public Material material
        {
            get => shared.Length > 0 ? Instance(0) : null;
            set { sharedMaterial = value; if (value != null) instances.Add(value); }
        }
        public Material[] materials
        {
            get { for (int i = 0; i < shared.Length; i++) Instance(i); return (Material[])shared.Clone(); }
            set { sharedMaterials = value; if (value != null) foreach (var m in value) if (m != null) instances.Add(m); }
        }

        // ---- property blocks: the whole renderer's, and one per material index ----
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { block = null; return; }
            block ??= new MaterialPropertyBlock(); block.CopyFrom(properties);
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) { blocks.Remove(materialIndex); return; }
            if (!blocks.TryGetValue(materialIndex, out var b)) blocks[materialIndex] = b = new MaterialPropertyBlock();
            b.CopyFrom(properties);
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.CopyFrom(block);
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) => dest.CopyFrom(blocks.TryGetValue(materialIndex, out var b) ? b : null);

        // ---- bounds ----
        internal virtual Bounds MeshLocalBounds(out bool has) { has = false; return default; }
        internal virtual Transform BoundsTransform => transform;

        public Bounds localBounds
        {
            get { if (localOverride == true) return localOverrideValue; return MeshLocalBounds(out _); }
            set { localOverride = true; localOverrideValue = value; }
        }
        public Bounds bounds
        {
            get
            {
                if (worldOverride == true) return worldOverrideValue;
                bool has = true;
                Bounds local = localOverride == true ? localOverrideValue : MeshLocalBounds(out has);
                if (!has) return new Bounds(BoundsTransform.position, Vector3.zero);
                return TransformBounds(BoundsTransform.localToWorldMatrix, local);
            }
            set { worldOverride = true; worldOverrideValue = value; }
        }

        internal static Bounds TransformBounds(Matrix4x4 m, Bounds local)
        {
            Vector3 c = local.center, e = local.extents;
            Vector3 center = m.MultiplyPoint3x4(c);
            // |M| * extents gives the half size of the world box around the 8 transformed corners.
            var ax = new Vector3(m.m00, m.m10, m.m20) * e.x;
            var ay = new Vector3(m.m01, m.m11, m.m21) * e.y;
            var az = new Vector3(m.m02, m.m12, m.m22) * e.z;
            var half = new Vector3(
                Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x),
                Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y),
                Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
            return new Bounds(center, half * 2f);
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds MeshLocalBounds(out bool has)
        {
            var filter = GetComponent<MeshFilter>();
            if (filter != null && filter.sharedMesh) { has = true; return filter.sharedMesh.bounds; }
            var text = GetComponent<TextMesh>();
            if (text != null) { has = true; return text.LocalBounds(); }
            has = false; return default;
        }
    }

    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    public class SkinnedMeshRenderer : Renderer
    {
        Mesh mesh;
        readonly Dictionary<int, float> blendWeights = new Dictionary<int, float>();
        public Mesh sharedMesh { get => mesh; set => mesh = value; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        /// <summary>
        /// Stored only: bounds always come from the shared mesh's bounds through rootBone or the
        /// transform, whereas in Unity setting this to true makes the bounds follow the animated
        /// skinned pose.
        /// </summary>
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; }
        internal override Transform BoundsTransform => rootBone ? rootBone : transform;
        internal override Bounds MeshLocalBounds(out bool has)
        {
            has = mesh; return mesh ? mesh.bounds : default;
        }
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        /// <summary>
        /// Copies the shared mesh as it is, or clears the target when there is none, so bones,
        /// blend shape weights and useScale have no effect; Unity's BakeMesh instead bakes the
        /// current skinned, deformed pose.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) throw new System.ArgumentNullException(nameof(mesh));
            if (this.mesh) mesh.CopyFrom(this.mesh); else mesh.Clear();
        }
        /// <summary>
        /// Weights are only recorded here and never deform the mesh or change what BakeMesh gives,
        /// unlike Unity, where blend shape weights change the rendered and baked mesh.
        /// </summary>
        public void SetBlendShapeWeight(int index, float value) => blendWeights[index] = value;
    }

    public sealed class MeshFilter : Component
    {
        Mesh shared;
        public Mesh sharedMesh { get => shared; set => shared = value; }
        // As Unity: the first read of .mesh copies the shared mesh into one that this filter owns.
        public Mesh mesh
        {
            get
            {
                if (shared && ReferenceEquals(shared.owner, this)) return shared;
                var copy = new Mesh();
                if (shared) { copy.CopyFrom(shared); copy.name = shared.name + " Instance"; }
                copy.owner = this;
                shared = copy;
                return copy;
            }
            set { shared = value; if (value) value.owner = this; }
        }
    }

    public enum LineAlignment { View = 0, TransformZ = 1 }

    public sealed class TrailRenderer : Renderer
    {
        /// <summary>
        /// Nothing adds to this list, so no trail positions are recorded over time as Unity's
        /// TrailRenderer does, and Clear has nothing to empty.
        /// </summary>
        readonly List<Vector3> points = new List<Vector3>();
        public float time { get; set; } = 5f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public bool emitting { get; set; } = true;
        public LineAlignment alignment { get; set; }
        public void Clear() => points.Clear();
    }
}

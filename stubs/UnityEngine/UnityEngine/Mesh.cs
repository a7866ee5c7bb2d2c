// Stand-in for Unity (UnityEngine): Mesh with real data (vertices, normals, uvs, colors, sub-meshes, bounds) and the primitive meshes.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        Vector3[] _normals = new Vector3[0];
        Vector4[] _tangents = new Vector4[0];
        Color[] _colors = new Color[0];
        readonly Vector2[][] _uvs = new Vector2[8][];
        readonly List<int[]> _indices = new List<int[]> { new int[0] };
        readonly List<MeshTopology> _topology = new List<MeshTopology> { MeshTopology.Triangles };
        Bounds _bounds;
        internal object owner; // the MeshFilter whose .mesh this is (an object field: Instantiate does not copy it)

        public Mesh() { name = ""; }

        /// <summary>
        /// Always true in this stub; in Unity a mesh imported without Read/Write enabled reports
        /// false.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => _vertices.Length;
        public Bounds bounds { get => _bounds; set => _bounds = value; }

        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        public Color[] colors { get => (Color[])_colors.Clone(); set => _colors = value != null ? (Color[])value.Clone() : new Color[0]; }
        public Vector2[] uv { get => GetUV(0); set => SetUV(0, value); }
        public Vector2[] uv2 { get => GetUV(1); set => SetUV(1, value); }
        Vector2[] GetUV(int ch) => _uvs[ch] != null ? (Vector2[])_uvs[ch].Clone() : new Vector2[0];
        void SetUV(int ch, Vector2[] v) => _uvs[ch] = v != null && v.Length > 0 ? (Vector2[])v.Clone() : null;

        // All the indices of every sub-mesh, in order; setting them makes one sub-mesh and recalculates the bounds (as Unity).
        public int[] triangles
        {
            get { var all = new List<int>(); for (int i = 0; i < _indices.Count; i++) if (_topology[i] == MeshTopology.Triangles) all.AddRange(_indices[i]); return all.ToArray(); }
            set { _indices.Clear(); _topology.Clear(); _indices.Add(value != null ? (int[])value.Clone() : new int[0]); _topology.Add(MeshTopology.Triangles); RecalculateBounds(); }
        }

        public int subMeshCount
        {
            get => _indices.Count;
            set
            {
                value = Math.Max(0, value);
                while (_indices.Count > value) { _indices.RemoveAt(_indices.Count - 1); _topology.RemoveAt(_topology.Count - 1); }
                while (_indices.Count < value) { _indices.Add(new int[0]); _topology.Add(MeshTopology.Triangles); }
            }
        }

        public void SetVertices(List<Vector3> inVertices) => _vertices = inVertices != null ? inVertices.ToArray() : new Vector3[0];
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;

        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true, 0);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds) => SetTriangles(triangles, submesh, calculateBounds, 0);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds, int baseVertex) => SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles?.ToArray(), submesh, true, 0);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) => SetTriangles(triangles?.ToArray(), submesh, calculateBounds, 0);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds, int baseVertex) => SetTriangles(triangles?.ToArray(), submesh, calculateBounds, baseVertex);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => SetIndices(indices, topology, submesh, true, 0);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds) => SetIndices(indices, topology, submesh, calculateBounds, 0);
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetIndices(indices?.ToArray(), topology, submesh, calculateBounds, baseVertex);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds, int baseVertex)
        {
            if (submesh < 0) throw new IndexOutOfRangeException("Invalid sub-mesh index " + submesh);
            // A sub-mesh index at or past the count grows the count here; Unity needs subMeshCount
            // raised first, and otherwise reports an error and sets nothing.
            if (submesh >= _indices.Count) subMeshCount = submesh + 1;
            var copy = new int[indices?.Length ?? 0];
            for (int i = 0; i < copy.Length; i++) copy[i] = indices[i] + baseVertex;
            _indices[submesh] = copy; _topology[submesh] = topology;
            if (calculateBounds) RecalculateBounds();
        }
        public int[] GetTriangles(int submesh) => _topology[submesh] == MeshTopology.Triangles ? (int[])_indices[submesh].Clone() : new int[0];
        public void GetTriangles(List<int> triangles, int submesh) { triangles.Clear(); triangles.AddRange(GetTriangles(submesh)); }
        public uint GetIndexCount(int submesh) => (uint)_indices[submesh].Length;
        public uint GetIndexStart(int submesh) { uint s = 0; for (int i = 0; i < submesh; i++) s += (uint)_indices[i].Length; return s; }

        public SubMeshDescriptor GetSubMesh(int index)
        {
            var idx = _indices[index];
            var d = new SubMeshDescriptor((int)GetIndexStart(index), idx.Length, _topology[index]);
            if (idx.Length > 0)
            {
                int lo = int.MaxValue, hi = int.MinValue;
                foreach (int i in idx) { lo = Math.Min(lo, i); hi = Math.Max(hi, i); }
                d.firstVertex = lo; d.vertexCount = hi - lo + 1;
                d.bounds = BoundsOf(idx);
            }
            return d;
        }

        Bounds BoundsOf(IEnumerable<int> indices)
        {
            bool any = false; Vector3 min = Vector3.zero, max = Vector3.zero;
            foreach (int i in indices)
            {
                if (i < 0 || i >= _vertices.Length) continue;
                var v = _vertices[i];
                if (!any) { min = max = v; any = true; }
                else { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            }
            var b = new Bounds(Vector3.zero, Vector3.zero);
            if (any) b.SetMinMax(min, max);
            return b;
        }

        public void RecalculateBounds()
        {
            var used = new List<int>();
            foreach (var idx in _indices) used.AddRange(idx);
            if (used.Count == 0) for (int i = 0; i < _vertices.Length; i++) used.Add(i);
            _bounds = BoundsOf(used);
        }

        // Area-weighted face normals summed per vertex (vertices that are not shared keep hard edges, as in Unity).
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            for (int s = 0; s < _indices.Count; s++)
            {
                if (_topology[s] != MeshTopology.Triangles) continue;
                var idx = _indices[s];
                for (int t = 0; t + 2 < idx.Length; t += 3)
                {
                    int a = idx[t], b = idx[t + 1], c = idx[t + 2];
                    if (a >= n.Length || b >= n.Length || c >= n.Length) continue;
                    var face = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                    n[a] += face; n[b] += face; n[c] += face;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }

        /// <summary>
        /// Every tangent is the fixed (1, 0, 0, 1), with no use of the normals or uvs; Unity
        /// derives tangents from the normals and the first uv channel.
        /// </summary>
        public void RecalculateTangents() { _tangents = new Vector4[_vertices.Length]; for (int i = 0; i < _tangents.Length; i++) _tangents[i] = new Vector4(1, 0, 0, 1); }
        public void Clear() => Clear(true);
        /// <summary>
        /// keepVertexLayout is ignored here: all the data is dropped and one empty triangle
        /// sub-mesh is left. In Unity the flag decides whether the vertex attribute layout is kept.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            _vertices = new Vector3[0]; _normals = new Vector3[0]; _tangents = new Vector4[0]; _colors = new Color[0];
            for (int i = 0; i < _uvs.Length; i++) _uvs[i] = null;
            _indices.Clear(); _topology.Clear(); _indices.Add(new int[0]); _topology.Add(MeshTopology.Triangles);
            _bounds = default;
        }

        internal void CopyFrom(Mesh other)
        {
            _vertices = (Vector3[])other._vertices.Clone(); _normals = (Vector3[])other._normals.Clone();
            _tangents = (Vector4[])other._tangents.Clone(); _colors = (Color[])other._colors.Clone();
            for (int i = 0; i < _uvs.Length; i++) _uvs[i] = other._uvs[i] != null ? (Vector2[])other._uvs[i].Clone() : null;
            _indices.Clear(); _topology.Clear();
            foreach (var idx in other._indices) _indices.Add((int[])idx.Clone());
            _topology.AddRange(other._topology);
            _bounds = other._bounds;
        }

        // ---- primitives, with Unity's sizes: cube 1, sphere diameter 1, capsule 2 x 1, cylinder 2 x 1, plane 10 x 10 (+y), quad 1 x 1 (facing -z) ----
        static readonly Dictionary<PrimitiveType, Mesh> primitives = new Dictionary<PrimitiveType, Mesh>();

        internal static Mesh Primitive(PrimitiveType type)
        {
            if (primitives.TryGetValue(type, out var cached) && cached) return cached;
            var b = new Builder();
            switch (type)
            {
                case PrimitiveType.Cube: b.Cube(); break;
                case PrimitiveType.Sphere: b.Sphere(0.5f, 24, 16); break;
                case PrimitiveType.Capsule: b.Capsule(0.5f, 2f, 24, 8); break;
                case PrimitiveType.Cylinder: b.Cylinder(0.5f, 2f, 24); break;
                case PrimitiveType.Plane: b.Grid(10f, 10); break;
                case PrimitiveType.Quad: b.Quad(); break;
            }
            var mesh = new Mesh { name = type.ToString() };
            mesh._vertices = b.v.ToArray(); mesh._normals = b.n.ToArray(); mesh._uvs[0] = b.uv.ToArray();
            mesh._indices[0] = b.t.ToArray();
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            primitives[type] = mesh;
            return mesh;
        }

        sealed class Builder
        {
            public readonly List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
            public readonly List<Vector2> uv = new List<Vector2>();
            public readonly List<int> t = new List<int>();

            int Add(Vector3 p, Vector3 normal, Vector2 coord) { v.Add(p); n.Add(normal); uv.Add(coord); return v.Count - 1; }

            // Unity's front faces: Cross(b - a, c - a) points out of the surface.
            void Tri(int a, int b, int c, Vector3 outward)
            {
                var face = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
                if (Vector3.Dot(face, outward) < 0) { t.Add(a); t.Add(c); t.Add(b); }
                else { t.Add(a); t.Add(b); t.Add(c); }
            }
            void QuadFace(int a, int b, int c, int d, Vector3 outward) { Tri(a, b, c, outward); Tri(a, c, d, outward); }

            public void Quad()
            {
                var nrm = Vector3.back;
                int a = Add(new Vector3(-.5f, -.5f, 0), nrm, new Vector2(0, 0));
                int b = Add(new Vector3(.5f, -.5f, 0), nrm, new Vector2(1, 0));
                int c = Add(new Vector3(.5f, .5f, 0), nrm, new Vector2(1, 1));
                int d = Add(new Vector3(-.5f, .5f, 0), nrm, new Vector2(0, 1));
                QuadFace(a, b, c, d, nrm);
            }

            public void Grid(float size, int cells)
            {
                int row = cells + 1, start = v.Count;
                for (int z = 0; z <= cells; z++)
                    for (int x = 0; x <= cells; x++)
                    {
                        float px = size * .5f - size * x / cells, pz = size * .5f - size * z / cells;
                        Add(new Vector3(px, 0, pz), Vector3.up, new Vector2((float)x / cells, (float)z / cells));
                    }
                for (int z = 0; z < cells; z++)
                    for (int x = 0; x < cells; x++)
                    {
                        int i = start + z * row + x;
                        QuadFace(i, i + 1, i + row + 1, i + row, Vector3.up);
                    }
            }

            public void Cube()
            {
                Vector3[] dirs = { Vector3.forward, Vector3.back, Vector3.up, Vector3.down, Vector3.right, Vector3.left };
                foreach (var f in dirs)
                {
                    Vector3 u = Mathf.Abs(f.y) > .5f ? Vector3.right : Vector3.Cross(Vector3.up, f);
                    Vector3 w = Vector3.Cross(f, u);
                    Vector3 c = f * .5f;
                    int a = Add(c - u * .5f - w * .5f, f, new Vector2(0, 0));
                    int b = Add(c + u * .5f - w * .5f, f, new Vector2(1, 0));
                    int d = Add(c + u * .5f + w * .5f, f, new Vector2(1, 1));
                    int e = Add(c - u * .5f + w * .5f, f, new Vector2(0, 1));
                    QuadFace(a, b, d, e, f);
                }
            }

            // Rings of a surface of revolution around y: each ring (y, radius, normal's y part, v coordinate).
            void Revolve(List<(float y, float r, Vector3 normal, float vc)> rings, int segments)
            {
                int start = v.Count;
                foreach (var ring in rings)
                    for (int s = 0; s <= segments; s++)
                    {
                        float a = 2 * Mathf.PI * s / segments;
                        float cx = Mathf.Cos(a), cz = Mathf.Sin(a);
                        var nrm = new Vector3(ring.normal.x * cx, ring.normal.y, ring.normal.x * cz).normalized;
                        Add(new Vector3(ring.r * cx, ring.y, ring.r * cz), nrm, new Vector2((float)s / segments, ring.vc));
                    }
                int row = segments + 1;
                for (int r = 0; r + 1 < rings.Count; r++)
                    for (int s = 0; s < segments; s++)
                    {
                        int i = start + r * row + s, j = i + row;
                        var mid = (v[i] + v[i + 1] + v[j] + v[j + 1]) * .25f;
                        var outward = n[i] + n[i + 1] + n[j] + n[j + 1];
                        if (outward.sqrMagnitude < 1e-8f) outward = new Vector3(mid.x, 0, mid.z);
                        if (rings[r].r > 1e-6f || rings[r + 1].r > 1e-6f)
                        {
                            if (rings[r].r > 1e-6f) Tri(i, i + 1, j + 1, outward);
                            if (rings[r + 1].r > 1e-6f) Tri(i, j + 1, j, outward);
                        }
                    }
            }

            public void Sphere(float radius, int segments, int stacks)
            {
                var rings = new List<(float, float, Vector3, float)>();
                for (int k = 0; k <= stacks; k++)
                {
                    float phi = Mathf.PI * k / stacks; // 0 at the bottom pole
                    float y = -Mathf.Cos(phi), r = Mathf.Sin(phi);
                    rings.Add((y * radius, r * radius, new Vector3(r, y, 0), (float)k / stacks));
                }
                Revolve(rings, segments);
            }

            public void Capsule(float radius, float height, int segments, int capStacks)
            {
                float half = height * .5f - radius;
                var rings = new List<(float, float, Vector3, float)>();
                for (int k = 0; k <= capStacks; k++)
                {
                    float phi = .5f * Mathf.PI * k / capStacks;
                    float y = -Mathf.Cos(phi), r = Mathf.Sin(phi);
                    float py = -half + y * radius;
                    rings.Add((py, r * radius, new Vector3(r, y, 0), (py + height * .5f) / height));
                }
                for (int k = 0; k <= capStacks; k++)
                {
                    float phi = .5f * Mathf.PI * k / capStacks;
                    float y = Mathf.Sin(phi), r = Mathf.Cos(phi);
                    float py = half + y * radius;
                    rings.Add((py, r * radius, new Vector3(r, y, 0), (py + height * .5f) / height));
                }
                Revolve(rings, segments);
            }

            public void Cylinder(float radius, float height, int segments)
            {
                float h = height * .5f;
                Revolve(new List<(float, float, Vector3, float)> { (-h, radius, new Vector3(1, 0, 0), 0f), (h, radius, new Vector3(1, 0, 0), 1f) }, segments);
                foreach (float y in new[] { -h, h })
                {
                    var nrm = new Vector3(0, Mathf.Sign(y), 0);
                    int center = Add(new Vector3(0, y, 0), nrm, new Vector2(.5f, .5f));
                    int first = v.Count;
                    for (int s = 0; s <= segments; s++)
                    {
                        float a = 2 * Mathf.PI * s / segments;
                        Add(new Vector3(radius * Mathf.Cos(a), y, radius * Mathf.Sin(a)), nrm, new Vector2(.5f + .5f * Mathf.Cos(a), .5f + .5f * Mathf.Sin(a)));
                    }
                    for (int s = 0; s < segments; s++) Tri(center, first + s, first + s + 1, nrm);
                }
            }
        }
    }
}

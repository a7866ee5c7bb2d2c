// Stand-in for Unity (UnityEngine): Shader (a blank shader per name), property ids and global shader values.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> names = new List<string>();
        internal static readonly MaterialProperties globals = new MaterialProperties();

        internal Shader() { name = ""; }

        /// <summary>
        /// This stub fixes isSupported at true and renderQueue at 2000, while in Unity both depend
        /// on the shader.
        /// </summary>
        public bool isSupported => true;
        public int renderQueue => 2000;

        /// <summary>
        /// Any name gives a shader here, a new blank one the first time it is asked for. Unity
        /// returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (byName.TryGetValue(name, out var s) && s) return s;
            s = new Shader { name = name };
            byName[name] = s;
            return s;
        }

        // A stable id per name, for the whole process (as Unity's).
        public static int PropertyToID(string name)
        {
            name ??= "";
            if (ids.TryGetValue(name, out int id)) return id;
            // Ids count up from 1 in the order names are first asked for, so each name keeps one
            // id, but the numbers differ from Unity's.
            id = names.Count + 1;
            ids[name] = id; names.Add(name);
            return id;
        }
        internal static string IDToName(int id) => id >= 1 && id <= names.Count ? names[id - 1] : null;

        public static void SetGlobalFloat(string name, float value) => globals.SetFloat(PropertyToID(name), value);
        public static void SetGlobalFloat(int id, float value) => globals.SetFloat(id, value);
        public static void SetGlobalInt(string name, int value) => globals.SetFloat(PropertyToID(name), value);
        public static void SetGlobalInt(int id, int value) => globals.SetFloat(id, value);
        public static void SetGlobalVector(string name, Vector4 value) => globals.SetVector(PropertyToID(name), value);
        public static void SetGlobalVector(int id, Vector4 value) => globals.SetVector(id, value);
        public static void SetGlobalColor(string name, Color value) => globals.SetColor(PropertyToID(name), value);
        public static void SetGlobalColor(int id, Color value) => globals.SetColor(id, value);
        public static void SetGlobalMatrix(string name, Matrix4x4 value) => globals.SetMatrix(PropertyToID(name), value);
        public static void SetGlobalVectorArray(string name, Vector4[] values) => globals.SetVectorArray(PropertyToID(name), values);
        public static void SetGlobalVectorArray(string name, List<Vector4> values) => globals.SetVectorArray(PropertyToID(name), values?.ToArray());
        public static void SetGlobalVectorArray(int id, Vector4[] values) => globals.SetVectorArray(id, values);
        public static float GetGlobalFloat(string name) => globals.GetFloat(PropertyToID(name));
        public static float GetGlobalFloat(int id) => globals.GetFloat(id);
        /// <summary>
        /// This stub only records the keyword, and nothing here reads it to pick a shader variant
        /// as Unity does.
        /// </summary>
        public static void EnableKeyword(string keyword) => globalKeywords.Add(keyword);
        static readonly HashSet<string> globalKeywords = new HashSet<string>();
    }

    // The property values a material or a property block holds, by property id.
    internal sealed class MaterialProperties
    {
        internal readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        internal readonly Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();
        internal readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        internal readonly Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
        internal readonly Dictionary<int, Matrix4x4> matrices = new Dictionary<int, Matrix4x4>();
        internal readonly Dictionary<int, Vector4[]> vectorArrays = new Dictionary<int, Vector4[]>();
        internal readonly Dictionary<int, float[]> floatArrays = new Dictionary<int, float[]>();
        internal readonly Dictionary<int, Vector2> scales = new Dictionary<int, Vector2>();
        internal readonly Dictionary<int, Vector2> offsets = new Dictionary<int, Vector2>();

        public bool Has(int id) => floats.ContainsKey(id) || vectors.ContainsKey(id) || colors.ContainsKey(id) || textures.ContainsKey(id)
            || matrices.ContainsKey(id) || vectorArrays.ContainsKey(id) || floatArrays.ContainsKey(id);

        public void SetFloat(int id, float v) => floats[id] = v;
        public float GetFloat(int id) => floats.TryGetValue(id, out var v) ? v : 0f;
        public void SetColor(int id, Color c) { colors[id] = c; vectors.Remove(id); }
        public Color GetColor(int id) => colors.TryGetValue(id, out var c) ? c : vectors.TryGetValue(id, out var v) ? new Color(v.x, v.y, v.z, v.w) : default;
        public void SetVector(int id, Vector4 v) { vectors[id] = v; colors.Remove(id); }
        public Vector4 GetVector(int id) => vectors.TryGetValue(id, out var v) ? v : colors.TryGetValue(id, out var c) ? new Vector4(c.r, c.g, c.b, c.a) : Vector4.zero;
        public void SetTexture(int id, Texture t) => textures[id] = t;
        public Texture GetTexture(int id) => textures.TryGetValue(id, out var t) ? t : null;
        public void SetMatrix(int id, Matrix4x4 m) => matrices[id] = m;
        public Matrix4x4 GetMatrix(int id) => matrices.TryGetValue(id, out var m) ? m : Matrix4x4.identity;
        public void SetVectorArray(int id, Vector4[] a) => vectorArrays[id] = a != null ? (Vector4[])a.Clone() : new Vector4[0];
        public Vector4[] GetVectorArray(int id) => vectorArrays.TryGetValue(id, out var a) ? (Vector4[])a.Clone() : null;
        public void SetFloatArray(int id, float[] a) => floatArrays[id] = a != null ? (float[])a.Clone() : new float[0];
        public float[] GetFloatArray(int id) => floatArrays.TryGetValue(id, out var a) ? (float[])a.Clone() : null;

        public void Clear()
        {
            floats.Clear(); vectors.Clear(); colors.Clear(); textures.Clear(); matrices.Clear(); vectorArrays.Clear(); floatArrays.Clear();
            scales.Clear(); offsets.Clear();
        }
        public void CopyFrom(MaterialProperties o)
        {
            Clear();
            foreach (var kv in o.floats) floats[kv.Key] = kv.Value;
            foreach (var kv in o.vectors) vectors[kv.Key] = kv.Value;
            foreach (var kv in o.colors) colors[kv.Key] = kv.Value;
            foreach (var kv in o.textures) textures[kv.Key] = kv.Value;
            foreach (var kv in o.matrices) matrices[kv.Key] = kv.Value;
            foreach (var kv in o.vectorArrays) vectorArrays[kv.Key] = (Vector4[])kv.Value.Clone();
            foreach (var kv in o.floatArrays) floatArrays[kv.Key] = (float[])kv.Value.Clone();
            foreach (var kv in o.scales) scales[kv.Key] = kv.Value;
            foreach (var kv in o.offsets) offsets[kv.Key] = kv.Value;
        }
    }
}

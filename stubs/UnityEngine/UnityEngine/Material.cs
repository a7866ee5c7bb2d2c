// Stand-in for Unity (UnityEngine): Material and MaterialPropertyBlock hold the values the code sets and reads back.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        internal readonly MaterialProperties props = new MaterialProperties();
        readonly HashSet<string> keywords = new HashSet<string>();
        readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        readonly Dictionary<string, bool> passes = new Dictionary<string, bool>();
        Shader _shader;
        int _renderQueue = -1;

        // The properties that every blank shader here is taken to declare, with their defaults.
        static readonly string[] declaredColors = { "_BaseColor", "_Color", "_EmissionColor" };
        static readonly string[] declaredTextures = { "_BaseMap", "_MainTex", "_EmissionMap" };

        // A blank asset: the project's shaders are art, so it gets the usual lit shader.
        internal Material() { _shader = Shader.Find("Universal Render Pipeline/Lit"); name = ""; }
        public Material(Shader shader) { _shader = shader; name = ""; }
        public Material(Material source)
        {
            if (source == null) throw new System.ArgumentNullException(nameof(source));
            CopyAll(source);
            name = source.name;
        }

        void CopyAll(Material source)
        {
            _shader = source._shader; _renderQueue = source._renderQueue;
            props.CopyFrom(source.props);
            keywords.Clear(); foreach (var k in source.keywords) keywords.Add(k);
            tags.Clear(); foreach (var kv in source.tags) tags[kv.Key] = kv.Value;
            passes.Clear(); foreach (var kv in source.passes) passes[kv.Key] = kv.Value;
            globalIlluminationFlags = source.globalIlluminationFlags;
            enableInstancing = source.enableInstancing; doubleSidedGI = source.doubleSidedGI;
        }

        public Shader shader { get => _shader; set => _shader = value; }
        public int renderQueue { get => _renderQueue >= 0 ? _renderQueue : (_shader ? _shader.renderQueue : 2000); set => _renderQueue = value; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public bool enableInstancing { get; set; }
        public bool doubleSidedGI { get; set; }

        static bool IsMainColor(int id) { var n = Shader.IDToName(id); return n == "_BaseColor" || n == "_Color"; }
        static bool IsMainTexture(int id) { var n = Shader.IDToName(id); return n == "_BaseMap" || n == "_MainTex"; }

        public Color color
        {
            get => HasSet("_BaseColor") ? GetColor("_BaseColor") : GetColor("_Color");
            set { SetColor("_BaseColor", value); }
        }
        public Texture mainTexture
        {
            get => props.textures.ContainsKey(Shader.PropertyToID("_BaseMap")) ? GetTexture("_BaseMap") : GetTexture("_MainTex");
            set { SetTexture("_BaseMap", value); }
        }

        bool HasSet(string name) => props.Has(Shader.PropertyToID(name));

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        /// <summary>
        /// Unlike Unity, which answers from the properties the shader declares, this stub answers
        /// true for any property already set and for the six main colour and texture names,
        /// whatever the shader is.
        /// </summary>
        public bool HasProperty(int nameID)
        {
            if (props.Has(nameID)) return true;
            var n = Shader.IDToName(nameID);
            return System.Array.IndexOf(declaredColors, n) >= 0 || System.Array.IndexOf(declaredTextures, n) >= 0;
        }
        public bool HasColor(string name) => HasColor(Shader.PropertyToID(name));
        public bool HasColor(int id) => props.colors.ContainsKey(id) || System.Array.IndexOf(declaredColors, Shader.IDToName(id)) >= 0;
        public bool HasTexture(string name) => HasTexture(Shader.PropertyToID(name));
        public bool HasTexture(int id) => props.textures.ContainsKey(id) || System.Array.IndexOf(declaredTextures, Shader.IDToName(id)) >= 0;

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        /// <summary>
        /// Unity writes only the named property; here setting either main colour name also sets the
        /// other, so GetColor("_Color") after SetColor("_BaseColor", c) gives c.
        /// </summary>
        public void SetColor(int nameID, Color value)
        {
            props.SetColor(nameID, value);
            // _BaseColor and _Color name the same main colour.
            var n = Shader.IDToName(nameID);
            if (n == "_BaseColor") props.SetColor(Shader.PropertyToID("_Color"), value);
            else if (n == "_Color") props.SetColor(Shader.PropertyToID("_BaseColor"), value);
        }
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID)
        {
            if (props.colors.ContainsKey(nameID) || props.vectors.ContainsKey(nameID)) return props.GetColor(nameID);
            if (IsMainColor(nameID)) return Color.white;
            return new Color(0, 0, 0, 0);
        }
        public void SetFloat(string name, float value) => props.SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => props.SetFloat(nameID, value);
        public float GetFloat(string name) => props.GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => props.GetFloat(nameID);
        public void SetInt(string name, int value) => props.SetFloat(Shader.PropertyToID(name), value);
        public void SetInt(int nameID, int value) => props.SetFloat(nameID, value);
        public int GetInt(string name) => (int)props.GetFloat(Shader.PropertyToID(name));
        public int GetInt(int nameID) => (int)props.GetFloat(nameID);
        public int GetInteger(string name) => GetInt(name);
        public int GetInteger(int nameID) => GetInt(nameID);
        public void SetVector(string name, Vector4 value) => props.SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => props.SetVector(nameID, value);
        public Vector4 GetVector(string name) => props.GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => props.GetVector(nameID);
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        /// <summary>
        /// As with the colours, and unlike Unity, setting _BaseMap also sets _MainTex, and setting
        /// _MainTex also sets _BaseMap.
        /// </summary>
        public void SetTexture(int nameID, Texture value)
        {
            props.SetTexture(nameID, value);
            var n = Shader.IDToName(nameID);
            if (n == "_BaseMap") props.SetTexture(Shader.PropertyToID("_MainTex"), value);
            else if (n == "_MainTex") props.SetTexture(Shader.PropertyToID("_BaseMap"), value);
        }
        public Texture GetTexture(string name) => props.GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => props.GetTexture(nameID);
        public void SetMatrix(string name, Matrix4x4 value) => props.SetMatrix(Shader.PropertyToID(name), value);
        public void SetMatrix(int nameID, Matrix4x4 value) => props.SetMatrix(nameID, value);
        public Matrix4x4 GetMatrix(string name) => props.GetMatrix(Shader.PropertyToID(name));
        public Matrix4x4 GetMatrix(int nameID) => props.GetMatrix(nameID);
        public void SetVectorArray(string name, Vector4[] values) => props.SetVectorArray(Shader.PropertyToID(name), values);
        public void SetVectorArray(string name, List<Vector4> values) => props.SetVectorArray(Shader.PropertyToID(name), values?.ToArray());
        public Vector4[] GetVectorArray(string name) => props.GetVectorArray(Shader.PropertyToID(name));
        public void SetFloatArray(string name, float[] values) => props.SetFloatArray(Shader.PropertyToID(name), values);
        public void SetFloatArray(string name, List<float> values) => props.SetFloatArray(Shader.PropertyToID(name), values?.ToArray());
        public float[] GetFloatArray(string name) => props.GetFloatArray(Shader.PropertyToID(name));

        public void EnableKeyword(string keyword) { if (keyword != null) keywords.Add(keyword); }

        public void SetOverrideTag(string tag, string val) { if (string.IsNullOrEmpty(val)) tags.Remove(tag); else tags[tag] = val; }
        public string GetTag(string tag, bool searchFallbacks) => GetTag(tag, searchFallbacks, "");
        /// <summary>
        /// searchFallbacks is ignored and only tags set through SetOverrideTag are found; Unity
        /// also reads the tags the shader's sub-shaders declare.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue) => tags.TryGetValue(tag, out var v) ? v : defaultValue;

        public void Lerp(Material start, Material end, float t)
        {
            foreach (var kv in start.props.floats) if (end.props.floats.TryGetValue(kv.Key, out var e)) props.SetFloat(kv.Key, Mathf.Lerp(kv.Value, e, t));
            foreach (var kv in start.props.colors) if (end.props.colors.TryGetValue(kv.Key, out var e)) props.SetColor(kv.Key, Color.Lerp(kv.Value, e, t));
        }
    }

    [System.Flags]
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, AnyEmissive = 3, EmissiveIsBlack = 4 }

    public sealed class MaterialPropertyBlock
    {
        internal readonly MaterialProperties props = new MaterialProperties();
        public MaterialPropertyBlock() { }
        public void Clear() => props.Clear();
        internal void CopyFrom(MaterialPropertyBlock other) { if (other != null) props.CopyFrom(other.props); else props.Clear(); }

        public void SetFloat(string name, float value) => props.SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => props.SetFloat(nameID, value);
        public float GetFloat(string name) => props.GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => props.GetFloat(nameID);
        public void SetInt(string name, int value) => props.SetFloat(Shader.PropertyToID(name), value);
        public void SetInt(int nameID, int value) => props.SetFloat(nameID, value);
        public int GetInt(string name) => (int)props.GetFloat(Shader.PropertyToID(name));
        public int GetInt(int nameID) => (int)props.GetFloat(nameID);
        public void SetColor(string name, Color value) => props.SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => props.SetColor(nameID, value);
        public Color GetColor(string name) => props.GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => props.GetColor(nameID);
        public void SetVector(string name, Vector4 value) => props.SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => props.SetVector(nameID, value);
        public Vector4 GetVector(string name) => props.GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => props.GetVector(nameID);
        public void SetTexture(string name, Texture value) => props.SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => props.SetTexture(nameID, value);
        public Texture GetTexture(string name) => props.GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => props.GetTexture(nameID);
        public void SetMatrix(string name, Matrix4x4 value) => props.SetMatrix(Shader.PropertyToID(name), value);
        public void SetMatrix(int nameID, Matrix4x4 value) => props.SetMatrix(nameID, value);
        public Matrix4x4 GetMatrix(string name) => props.GetMatrix(Shader.PropertyToID(name));
        public void SetVectorArray(string name, Vector4[] values) => props.SetVectorArray(Shader.PropertyToID(name), values);
        public void SetFloatArray(string name, float[] values) => props.SetFloatArray(Shader.PropertyToID(name), values);
        public bool HasProperty(string name) => props.Has(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => props.Has(nameID);
        public bool HasColor(string name) => props.colors.ContainsKey(Shader.PropertyToID(name));
        public bool HasColor(int nameID) => props.colors.ContainsKey(nameID);
        public bool HasTexture(string name) => props.textures.ContainsKey(Shader.PropertyToID(name));
        public bool HasTexture(int nameID) => props.textures.ContainsKey(nameID);
    }
}

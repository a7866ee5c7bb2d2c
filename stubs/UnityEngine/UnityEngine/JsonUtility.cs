// Stand-in for Unity (UnityEngine.JsonUtility), and the JSON reader that Resources uses for its assets.
// Reading: serialized fields (public or [SerializeField], also "<Prop>k__BackingField" or just "Prop" for a
// [field: SerializeField] auto-property) by name; nested [Serializable] classes and structs; arrays and List<T>;
// enums by name or number; bool, numbers, strings; Vector2/3/4, Quaternion, Color, Rect... as {"x":..} objects or as
// arrays [x, y, z(, w)] ([r, g, b(, a)] or "#RRGGBB(AA)" for colours). A string in a field of a UnityEngine.Object type
// names another resource (Resources.Load of the field's type; for a Component, the GameObject prefab of that name and its
// component; "Name:Type" picks a component by type); inside a prefab "#Path" / "#Path:Type" names an object of the same
// prefab. Members of the stand-in's own types (Collider, Light, Rect...) may also be their public settable properties.
// Missing fields keep their defaults (class initializers); null serialized fields then get empty values, as in Unity.
// Comments and trailing commas are allowed in the JSON.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (string.IsNullOrWhiteSpace(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (typeof(Object).IsAssignableFrom(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            object obj = Serialized.New(type);
            using (var doc = Json.Parse(json))
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                obj = Json.Populate(obj, doc.RootElement, null);
            }
            Serialized.FillEmpty(obj);
            return obj;
        }

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var sb = new StringBuilder();
            if (obj is Object) Json.WriteFields(sb, obj, prettyPrint, 0, 0); // a MonoBehaviour / ScriptableObject: its fields
            else Json.Write(sb, obj, prettyPrint, 0, 0);
            return sb.ToString();
        }
    }

    /// <summary>Context of a read: where the JSON comes from (for warnings) and how "#Path" references resolve.</summary>
    internal sealed class JsonReadContext
    {
        public string Source;                        // the file, for warnings; null: no warnings (JsonUtility)
        public Func<string, Type, Object> ResolveLocal; // "#Path[:Type]" inside a prefab
    }

    internal static class Json
    {
        static readonly Assembly Engine = typeof(Json).Assembly;
        static readonly JsonDocumentOptions Options = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };
        const BindingFlags PublicInstance = BindingFlags.Instance | BindingFlags.Public;

        public static JsonDocument Parse(string text) => JsonDocument.Parse(text, Options);

        static void Warn(JsonReadContext ctx, string message)
        {
            if (ctx?.Source != null) Debug.LogWarning(ctx.Source + ": " + message);
        }

        /// <summary>Sets the members named in a JSON object on target; returns target (a struct comes back as a new box).</summary>
        public static object Populate(object target, JsonElement obj, JsonReadContext ctx)
        {
            var type = target.GetType();
            foreach (var p in obj.EnumerateObject()) SetMember(target, type, p.Name, p.Value, ctx);
            return target;
        }

        /// <summary>Sets one member: a serialized field, else a public settable property of the stand-in's own types.</summary>
        public static bool SetMember(object target, Type type, string name, JsonElement value, JsonReadContext ctx)
        {
            var f = Serialized.Field(type, name);
            if (f != null)
            {
                f.SetValue(target, Read(value, f.FieldType, f.GetValue(target), ctx));
                return true;
            }
            // Unity's JsonUtility sets serialized fields only, never properties. This stub falls
            // back to a public settable property declared in its own assembly, taking an exact
            // name match first and otherwise the first name that matches case-insensitively.
            var prop = EngineProperty(type, name);
            if (prop != null)
            {
                object current = prop.PropertyType.IsValueType && prop.CanRead ? prop.GetValue(target) : null;
                prop.SetValue(target, Read(value, prop.PropertyType, current, ctx));
                return true;
            }
            if (ctx?.Source != null) Warn(ctx, type.Name + " has no serialized field '" + name + "'");
            return false;
        }

        static PropertyInfo EngineProperty(Type type, string name)
        {
            PropertyInfo ci = null;
            foreach (var p in type.GetProperties(PublicInstance))
            {
                if (!p.CanWrite || p.GetIndexParameters().Length != 0 || p.SetMethod == null || !p.SetMethod.IsPublic) continue;
                if (p.DeclaringType.Assembly != Engine) continue;
                if (p.Name == name) return p;
                if (ci == null && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) ci = p;
            }
            return ci;
        }

        static MemberInfo EngineMember(Type type, string name)
        {
            var f = type.GetField(name, PublicInstance);
            if (f != null && !f.IsInitOnly) return f;
            var p = type.GetProperty(name, PublicInstance);
            return p != null && p.CanWrite ? p : null;
        }

        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        /// <summary>Reads a JSON value as a value of type t (existing: the field's current value).</summary>
        public static object Read(JsonElement e, Type t, object existing, JsonReadContext ctx)
        {
            if (t == typeof(object)) return e.ValueKind == JsonValueKind.String ? e.GetString() : e.GetRawText();
            if (typeof(Object).IsAssignableFrom(t)) return ReadObject(e, t, ctx);
            if (e.ValueKind == JsonValueKind.Null || e.ValueKind == JsonValueKind.Undefined)
            {
                if (t.IsValueType) return existing ?? Activator.CreateInstance(t);
                return Serialized.EmptyValue(t);
            }
            if (t == typeof(string)) return e.ValueKind == JsonValueKind.String ? e.GetString() : e.GetRawText();
            if (t == typeof(bool))
            {
                if (e.ValueKind == JsonValueKind.True) return true;
                if (e.ValueKind == JsonValueKind.False) return false;
                if (e.ValueKind == JsonValueKind.Number) return e.GetDouble() != 0;
                var s = e.GetString().Trim();
                return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
            if (t.IsEnum)
            {
                if (e.ValueKind == JsonValueKind.Number) return Enum.ToObject(t, e.TryGetInt64(out long l) ? l : (long)e.GetDouble());
                var s = e.GetString().Replace('|', ',');
                if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long n)) return Enum.ToObject(t, n);
                try { return Enum.Parse(t, s, true); }
                catch (ArgumentException) { Warn(ctx, "'" + s + "' is not a " + t.Name); return existing ?? Activator.CreateInstance(t); }
            }
            if (t == typeof(char))
            {
                if (e.ValueKind == JsonValueKind.Number) return (char)e.GetInt32();
                var s = e.GetString();
                return s.Length > 0 ? s[0] : '\0';
            }
            if (t.IsPrimitive) return ReadNumber(e, t, ctx);
            if (t.IsArray || IsList(t))
            {
                if (e.ValueKind != JsonValueKind.Array) { Warn(ctx, "expected an array for " + t.Name); return existing ?? Serialized.EmptyValue(t); }
                var et = Serialized.ElementType(t);
                var items = new List<object>();
                foreach (var item in e.EnumerateArray()) items.Add(Read(item, et, null, ctx));
                if (t.IsArray)
                {
                    var arr = Array.CreateInstance(et, items.Count);
                    for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                    return arr;
                }
                var list = (IList)Activator.CreateInstance(t);
                foreach (var item in items) list.Add(item);
                return list;
            }
            // A nested object: a [Serializable] class or struct, or one of the stand-in's values (Vector3, Color...).
            object obj = existing ?? Serialized.New(t);
            if (obj == null) return null;
            if (e.ValueKind == JsonValueKind.Object)
            {
                obj = Populate(obj, e, ctx);
                if (t.Assembly != Engine) Serialized.FillEmpty(obj);
                return obj;
            }
            if (e.ValueKind == JsonValueKind.Array) return Positional(obj, t, e, ctx);
            if (e.ValueKind == JsonValueKind.String && t.Name == "LayerMask")
            {
                // A LayerMask as layer names: "Default, Enemy" (LayerMask.GetMask).
                var names = e.GetString().Split(new[] { ',', '|' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < names.Length; i++) names[i] = names[i].Trim();
                var getMask = t.GetMethod("GetMask", new[] { typeof(string[]) });
                var fromInt = Implicit(t, typeof(int));
                if (getMask != null && fromInt != null) return fromInt.Invoke(null, new[] { getMask.Invoke(null, new object[] { names }) });
            }
            if (e.ValueKind == JsonValueKind.Number)
            {
                // A value with an implicit conversion from a number (LayerMask from its int mask...).
                var fromInt = Implicit(t, typeof(int));
                if (fromInt != null && e.TryGetInt32(out int iv)) return fromInt.Invoke(null, new object[] { iv });
                var fromFloat = Implicit(t, typeof(float));
                if (fromFloat != null) return fromFloat.Invoke(null, new object[] { (float)e.GetDouble() });
            }
            if (e.ValueKind == JsonValueKind.String && (t.Name == "Color" || t.Name == "Color32"))
            {
                var hex = e.GetString();
                if (TryParseHex(hex, out float r, out float g, out float b, out float a))
                {
                    bool bytes = t.Name == "Color32";
                    string[] n = { "r", "g", "b", "a" };
                    float[] v = { r, g, b, a };
                    for (int i = 0; i < 4; i++) SetEngineMember(obj, t, n[i], bytes ? (double)Mathf.RoundToInt(v[i] * 255) : v[i]);
                    return obj;
                }
            }
            Warn(ctx, "cannot read " + e.ValueKind + " as " + t.Name);
            return obj;
        }

        static MethodInfo Implicit(Type t, Type from)
        {
            foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.Static))
                if (m.Name == "op_Implicit" && m.ReturnType == t && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == from) return m;
            return null;
        }

        static object ReadNumber(JsonElement e, Type t, JsonReadContext ctx)
        {
            double d;
            if (e.ValueKind == JsonValueKind.Number)
            {
                if (t == typeof(long) && e.TryGetInt64(out long l)) return l;
                if (t == typeof(ulong) && e.TryGetUInt64(out ulong ul)) return ul;
                d = e.GetDouble();
            }
            else if (e.ValueKind == JsonValueKind.True) d = 1;
            else if (e.ValueKind == JsonValueKind.False) d = 0;
            else if (e.ValueKind == JsonValueKind.String)
            {
                var s = e.GetString().Trim();
                if (s == "Infinity" || s == "inf") d = double.PositiveInfinity;
                else if (s == "-Infinity" || s == "-inf") d = double.NegativeInfinity;
                else if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) { Warn(ctx, "'" + s + "' is not a number"); d = 0; }
            }
            else { Warn(ctx, "expected a number"); d = 0; }
            if (t == typeof(float)) return (float)d;
            if (t == typeof(double)) return d;
            return Convert.ChangeType(Math.Round(d), t, CultureInfo.InvariantCulture);
        }

        static object Positional(object obj, Type t, JsonElement e, JsonReadContext ctx)
        {
            string[] names = EngineMember(t, "x") == null && EngineMember(t, "r") != null ? new[] { "r", "g", "b", "a" } : new[] { "x", "y", "z", "w" };
            if (t.Name == "Rect" || t.Name == "RectInt") names = new[] { "x", "y", "width", "height" };
            int i = 0;
            foreach (var item in e.EnumerateArray())
            {
                if (i >= names.Length) break;
                var m = EngineMember(t, names[i]);
                if (m == null) { var f = Serialized.Field(t, names[i]); if (f != null) f.SetValue(obj, Read(item, f.FieldType, null, ctx)); }
                else if (item.ValueKind == JsonValueKind.Number) SetEngineMember(obj, t, names[i], item.GetDouble());
                i++;
            }
            return obj;
        }

        static void SetEngineMember(object obj, Type t, string name, double v)
        {
            var m = EngineMember(t, name);
            Type mt = m is FieldInfo fi ? fi.FieldType : m is PropertyInfo pi ? pi.PropertyType : null;
            if (mt == null) return;
            object value = mt == typeof(float) ? (object)(float)v : mt == typeof(double) ? v : Convert.ChangeType(Math.Round(v), mt, CultureInfo.InvariantCulture);
            if (m is FieldInfo f) f.SetValue(obj, value); else ((PropertyInfo)m).SetValue(obj, value);
        }

        static bool TryParseHex(string s, out float r, out float g, out float b, out float a)
        {
            r = g = b = 0; a = 1;
            if (s == null) return false;
            s = s.Trim().TrimStart('#');
            if (s.Length != 6 && s.Length != 8) return false;
            if (!uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            if (s.Length == 6) v = (v << 8) | 0xFF;
            r = ((v >> 24) & 0xFF) / 255f; g = ((v >> 16) & 0xFF) / 255f; b = ((v >> 8) & 0xFF) / 255f; a = (v & 0xFF) / 255f;
            return true;
        }

        /// <summary>A UnityEngine.Object field: a string names a resource (or "#Path" an object of the same prefab).</summary>
        static Object ReadObject(JsonElement e, Type t, JsonReadContext ctx)
        {
            // Only a string is read as a reference here. Any other JSON value gives null,
            // including the {"instanceID": n} object that Unity's JsonUtility writes for object
            // references.
            if (e.ValueKind != JsonValueKind.String) return null;
            var s = e.GetString().Trim();
            if (s.Length == 0) return null;
            Object found;
            if (s[0] == '#')
            {
                found = ctx?.ResolveLocal?.Invoke(s.Substring(1), t);
                if (found == null) Warn(ctx, "no object '" + s + "' of type " + t.Name + " in this prefab");
                return found;
            }
            string name = s, component = null;
            int colon = s.LastIndexOf(':');
            if (colon > 0) { name = s.Substring(0, colon); component = s.Substring(colon + 1); }
            if (t == typeof(GameObject) || typeof(Component).IsAssignableFrom(t) || component != null)
            {
                var go = Resources.Load(name, typeof(GameObject)) as GameObject;
                found = go == null ? null : Resources.Pick(go, t, component);
            }
            else found = Resources.Load(name, t);
            if (found == null) Warn(ctx, "no resource '" + s + "' of type " + t.Name);
            return found;
        }

        // ---- writing (JsonUtility.ToJson) ----

        public static void Write(StringBuilder sb, object v, bool pretty, int indent, int depth)
        {
            if (v == null) { sb.Append("null"); return; }
            // Unity writes an object reference as {"instanceID": n}. This stub writes the object's
            // name as a string, or null once it is destroyed, which is the form ReadObject reads
            // back.
            if (v is Object uo) { sb.Append(uo == null ? "null" : Quote(uo.name)); return; }
            var t = v.GetType();
            if (v is string s) { sb.Append(Quote(s)); return; }
            if (v is bool b) { sb.Append(b ? "true" : "false"); return; }
            if (t.IsEnum) { sb.Append(Convert.ToInt64(v, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)); return; }
            if (v is float f) { sb.Append(Number(f)); return; }
            if (v is double d) { sb.Append(Number(d)); return; }
            if (v is char c) { sb.Append(((int)c).ToString(CultureInfo.InvariantCulture)); return; }
            if (t.IsPrimitive) { sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture)); return; }
            if (v is IList list)
            {
                sb.Append('[');
                for (int i = 0; i < list.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    if (pretty) NewLine(sb, indent + 1);
                    Write(sb, list[i], pretty, indent + 1, depth + 1);
                }
                if (pretty && list.Count > 0) NewLine(sb, indent);
                sb.Append(']');
                return;
            }
            WriteFields(sb, v, pretty, indent, depth);
        }

        public static void WriteFields(StringBuilder sb, object v, bool pretty, int indent, int depth)
        {
            var t = v.GetType();
            sb.Append('{');
            bool first = true;
            if (depth < 10)
            {
                if (t.Assembly == Engine && !typeof(Object).IsAssignableFrom(t))
                {
                    // The stand-in's values (Vector3, Color, LayerMask...): their serialized fields, else their properties.
                    var fields = Serialized.Fields(t);
                    if (fields.Length > 0)
                        foreach (var fi in fields) { Member(sb, ref first, fi.Name, fi.GetValue(v), pretty, indent, depth); }
                    else
                        foreach (var pi in t.GetProperties(PublicInstance))
                            if (pi.CanRead && pi.CanWrite && pi.GetIndexParameters().Length == 0) Member(sb, ref first, pi.Name, pi.GetValue(v), pretty, indent, depth);
                }
                else
                    foreach (var fi in Serialized.Fields(t)) Member(sb, ref first, fi.Name, fi.GetValue(v), pretty, indent, depth);
            }
            if (pretty && !first) NewLine(sb, indent);
            sb.Append('}');
        }

        static void Member(StringBuilder sb, ref bool first, string name, object value, bool pretty, int indent, int depth)
        {
            if (!first) sb.Append(',');
            first = false;
            if (pretty) NewLine(sb, indent + 1);
            sb.Append(Quote(name)).Append(pretty ? ": " : ":");
            Write(sb, value, pretty, indent + 1, depth + 1);
        }

        static void NewLine(StringBuilder sb, int indent) { sb.Append('\n').Append(' ', indent * 4); }

        static string Number(double d)
        {
            if (double.IsNaN(d) || double.IsInfinity(d)) return Quote(d.ToString(CultureInfo.InvariantCulture));
            return d.ToString("R", CultureInfo.InvariantCulture);
        }

        static string Number(float f)
        {
            if (float.IsNaN(f) || float.IsInfinity(f)) return Quote(f.ToString(CultureInfo.InvariantCulture));
            return f.ToString("R", CultureInfo.InvariantCulture);
        }

        static string Quote(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s ?? "")
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }
    }
}

// Stand-in for Unity (UnityEngine serializer rules, not Unity's API): which fields Unity serializes, the empty values
// that the serializer gives null fields, and the field copy that Instantiate does.
// Shared by AddComponent, ScriptableObject.CreateInstance, Instantiate, Resources and JsonUtility.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
#pragma warning disable SYSLIB0050 // IsSerializable / IsNotSerialized: the [Serializable] / [NonSerialized] flags Unity reads

namespace UnityEngine
{
    internal static class Serialized
    {
        const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        const int MaxDepth = 10; // Unity's serializer stops nesting at depth 10 (and so breaks cycles)
        static readonly Assembly Engine = typeof(Serialized).Assembly;
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Type, bool> typeCache = new Dictionary<Type, bool>();
        static readonly HashSet<string> EngineSerializableClasses = new HashSet<string>
        { "AnimationCurve", "Gradient", "GUIStyle", "RectOffset", "GUIContent" };
        // Fields of these stand-in base types belong to the object itself (identity, hierarchy): never copied.
        static readonly HashSet<string> CoreTypes = new HashSet<string>
        { "UnityEngine.Object", "UnityEngine.Component", "UnityEngine.Behaviour", "UnityEngine.MonoBehaviour",
          "UnityEngine.Transform", "UnityEngine.RectTransform", "UnityEngine.GameObject", "UnityEngine.ScriptableObject" };

        static bool HasAttribute(MemberInfo m, string name)
        {
            foreach (var a in m.GetCustomAttributes(true)) if (a.GetType().Name == name) return true;
            return false;
        }

        /// <summary>Unity's rule: an instance field, not readonly, public or [SerializeField] (also the backing field of
        /// a [field: SerializeField] auto-property), without [NonSerialized], of a serializable type.</summary>
        public static bool IsSerialized(FieldInfo f)
        {
            if (f == null || f.IsStatic || f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) return false;
            if (HasAttribute(f, "NonSerializedAttribute")) return false;
            if (!f.IsPublic && !HasAttribute(f, "SerializeField")) return false;
            return IsSerializableType(f.FieldType);
        }

        static bool IsCollection(Type t) => t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>));
        internal static Type ElementType(Type t) => t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];

        /// <summary>Whether Unity's serializer handles values of this type.</summary>
        public static bool IsSerializableType(Type t)
        {
            lock (typeCache)
                if (typeCache.TryGetValue(t, out bool known)) return known;
            bool r = Compute(t);
            lock (typeCache) typeCache[t] = r;
            return r;
        }

        static bool Compute(Type t)
        {
            if (t.IsPrimitive) return t != typeof(IntPtr) && t != typeof(UIntPtr);
            if (t == typeof(string) || t.IsEnum) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (IsCollection(t))
            {
                if (t.IsArray && t.GetArrayRank() != 1) return false;
                var e = ElementType(t);
                return !IsCollection(e) && IsSerializableType(e);
            }
            if (t.IsPointer || t.IsByRef || t.IsInterface || t.IsAbstract || t.ContainsGenericParameters) return false;
            if (typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.Assembly == Engine)
                return t.IsValueType || EngineSerializableClasses.Contains(t.Name) || t.IsSerializable;
            string ns = t.Namespace ?? "";
            if (ns == "System" || ns.StartsWith("System.") || ns.StartsWith("Microsoft.")) return false;
            return t.IsSerializable; // [Serializable] class or struct
        }

        /// <summary>Whether a value of this type is a nested serialized object (a [Serializable] class or struct).</summary>
        static bool IsNested(Type t) =>
            !t.IsPrimitive && !t.IsEnum && t != typeof(string) && !typeof(Object).IsAssignableFrom(t) && !IsCollection(t) && IsSerializableType(t);

        /// <summary>The serialized fields of a type, base classes first (private [SerializeField] fields of base classes included).</summary>
        public static FieldInfo[] Fields(Type type)
        {
            lock (fieldCache)
                if (fieldCache.TryGetValue(type, out var cached)) return cached;
            var chain = new List<Type>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
            var list = new List<FieldInfo>();
            foreach (var t in chain)
            {
                if (t.Assembly == Engine && typeof(Object).IsAssignableFrom(t)) continue; // stand-in internals are not user data
                foreach (var f in t.GetFields(Declared)) if (IsSerialized(f)) list.Add(f);
            }
            var arr = list.ToArray();
            lock (fieldCache) fieldCache[type] = arr;
            return arr;
        }

        /// <summary>Finds a serialized field by its name (or by the property name of a [field: SerializeField] backing field).</summary>
        public static FieldInfo Field(Type type, string name)
        {
            FieldInfo ci = null;
            foreach (var f in Fields(type))
            {
                if (f.Name == name || f.Name == "<" + name + ">k__BackingField") return f;
                // A name that differs only in case still matches here when no exact name is found,
                // whereas Unity's serializer matches field names exactly.
                if (ci == null && string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)) ci = f;
            }
            return ci;
        }

        /// <summary>A fresh empty value of a serializable type: "" for string, an empty array or list, a new
        /// [Serializable] object (itself filled); null for anything else.</summary>
        public static object EmptyValue(Type t, int depth = 0)
        {
            if (t == typeof(string)) return "";
            if (t.IsArray) return Array.CreateInstance(t.GetElementType(), 0);
            if (IsCollection(t)) return Activator.CreateInstance(t);
            if (!t.IsValueType && IsNested(t) && depth < MaxDepth)
            {
                object o = New(t);
                if (o != null) Fill(o, depth + 1);
                return o;
            }
            return null;
        }

        /// <summary>Creates an object with its parameterless constructor (field initializers run), or uninitialized when it has none.</summary>
        public static object New(Type t)
        {
            if (t.IsAbstract || t.IsInterface) return null;
            try
            {
                if (t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                    return Activator.CreateInstance(t, true);
                if (t.Assembly == Engine) return null; // the stand-in's own classes are only made through their constructors
                return RuntimeHelpers.GetUninitializedObject(t);
            }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
        }

        /// <summary>Null serialized fields of array, List, string and [Serializable] class types get an empty value,
        /// recursively (nested objects, their elements, structs).</summary>
        public static void FillEmpty(object target)
        {
            if (target != null) Fill(target, 0);
        }

        static void Fill(object target, int depth)
        {
            if (depth >= MaxDepth) return;
            foreach (var f in Fields(target.GetType()))
            {
                var t = f.FieldType;
                if (typeof(Object).IsAssignableFrom(t) || t.IsPrimitive || t.IsEnum) continue;
                object v = f.GetValue(target);
                if (v == null)
                {
                    v = EmptyValue(t, depth);
                    if (v != null) f.SetValue(target, v);
                    continue;
                }
                if (IsCollection(t))
                {
                    var e = ElementType(t);
                    if (e == typeof(string) || IsNested(e))
                    {
                        var list = (IList)v;
                        for (int i = 0; i < list.Count; i++)
                        {
                            if (list[i] == null) list[i] = EmptyValue(e, depth);
                            else if (IsNested(e)) list[i] = FillBoxed(list[i], depth);
                        }
                    }
                }
                else if (IsNested(t))
                {
                    object filled = FillBoxed(v, depth);
                    if (t.IsValueType) f.SetValue(target, filled);
                }
            }
        }

        static object FillBoxed(object v, int depth)
        {
            if (v.GetType().Assembly == Engine) return v; // Vector3, Color, AnimationCurve... fill themselves
            Fill(v, depth + 1);
            return v;
        }

        /// <summary>Copies the serialized fields for Instantiate. References to UnityEngine.Object go through remap;
        /// arrays, lists and [Serializable] class values are deep-copied. For the stand-in's own components
        /// (Collider, Renderer, Light...) whose state Unity copies natively, all their instance fields below the core
        /// base types are copied the same way (delegates and non-serializable class references are left to the clone).</summary>
        public static void CopyFields(object from, object to, Func<Object, Object> remap)
        {
            if (from == null || to == null) return;
            remap ??= (o => o);
            var chain = new List<Type>();
            for (var t = from.GetType(); t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
            foreach (var t in chain)
            {
                if (!t.IsAssignableFrom(to.GetType())) continue;
                bool engineObject = t.Assembly == Engine && typeof(Object).IsAssignableFrom(t);
                if (engineObject && CoreTypes.Contains(t.FullName)) continue;
                foreach (var f in t.GetFields(Declared))
                {
                    if (engineObject)
                    {
                        if (f.IsStatic || f.IsLiteral || f.IsInitOnly) continue;
                        var ft = f.FieldType;
                        if (typeof(Delegate).IsAssignableFrom(ft)) continue;
                        if (!ft.IsValueType && ft != typeof(string) && !typeof(Object).IsAssignableFrom(ft) && !IsCollection(ft) && !IsNested(ft)) continue;
                        if (IsCollection(ft) && ft.IsArray && ft.GetArrayRank() != 1) continue;
                    }
                    else if (!IsSerialized(f)) continue;
                    f.SetValue(to, CopyValue(f.GetValue(from), f.FieldType, remap, 0));
                }
            }
        }

        /// <summary>A copy of a serialized value: objects remapped, collections and nested objects deep-copied.</summary>
        public static object CopyValue(object v, Type t, Func<Object, Object> remap, int depth)
        {
            if (v == null) return null;
            if (v is Object uo) return remap(uo);
            var vt = v.GetType();
            if (vt.IsPrimitive || vt.IsEnum || v is string) return v;
            if (depth >= MaxDepth) return v;
            if (vt.IsArray)
            {
                var src = (Array)v;
                var e = vt.GetElementType();
                var dst = Array.CreateInstance(e, src.Length);
                for (int i = 0; i < src.Length; i++) dst.SetValue(CopyValue(src.GetValue(i), e, remap, depth + 1), i);
                return dst;
            }
            if (IsCollection(vt))
            {
                var src = (IList)v;
                var e = ElementType(vt);
                var dst = (IList)Activator.CreateInstance(vt);
                foreach (var item in src) dst.Add(CopyValue(item, e, remap, depth + 1));
                return dst;
            }
            if (vt.Assembly == Engine && !vt.IsValueType && !EngineSerializableClasses.Contains(vt.Name) && !vt.IsSerializable) return v;
            if (vt.Assembly != Engine && !IsSerializableType(vt)) return v;
            if (vt.IsValueType && !HasReferences(vt)) return v;
            // A nested [Serializable] object (or an engine value such as AnimationCurve): a member-wise copy.
            object copy = vt.IsValueType ? v : New(vt);
            if (copy == null) return v;
            for (var bt = vt; bt != null && bt != typeof(object) && bt != typeof(ValueType); bt = bt.BaseType)
                foreach (var f in bt.GetFields(Declared))
                {
                    if (f.IsStatic || f.IsLiteral) continue;
                    bool engine = bt.Assembly == Engine;
                    if (!engine && !IsSerialized(f)) { if (vt.IsValueType && !f.IsInitOnly) f.SetValue(copy, f.GetValue(v)); continue; }
                    if (engine && typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    f.SetValue(copy, CopyValue(f.GetValue(v), f.FieldType, remap, depth + 1));
                }
            return copy;
        }

        static bool HasReferences(Type t)
        {
            foreach (var f in t.GetFields(Declared))
            {
                if (f.IsStatic) continue;
                var ft = f.FieldType;
                if (ft.IsPrimitive || ft.IsEnum || ft == typeof(string)) continue;
                if (ft.IsValueType && ft != t && !HasReferences(ft)) continue;
                return true;
            }
            return false;
        }
    }
}

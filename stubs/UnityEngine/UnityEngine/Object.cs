// Stand-in for Unity (UnityEngine): Object, the base of every engine object, with Unity's null rules, Destroy,
// Instantiate (hierarchy clone with serialized fields) and the Find*ByType queries.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public class Object
    {
        static int s_NextId;
        readonly int m_InstanceID = --s_NextId; // runtime objects get negative ids, as in Unity
        internal string m_Name = "";
        internal bool m_Destroyed;

        public Object() { }

        public virtual string name { get => m_Name; set => m_Name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_InstanceID;

        // Unity's null rules: a destroyed object compares equal to null and is false as a bool.
        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_Destroyed;
        static bool Compare(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an && bn) return true;
            if (an || bn) return false;
            return ReferenceEquals(a, b);
        }
        public static bool operator ==(Object x, Object y) => Compare(x, y);
        public static bool operator !=(Object x, Object y) => !Compare(x, y);
        public static implicit operator bool(Object exists) => !IsNull(exists);
        public override bool Equals(object other)
        {
            if (other != null && !(other is Object)) return false;
            return Compare(this, other as Object);
        }
        public override int GetHashCode() => m_InstanceID;
        public override string ToString() => IsNull(this) ? "null" : name + " (" + GetType().FullName + ")";

        // ---- Destroy --------------------------------------------------------------------------------------------
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.", obj); return; }
            PlayerLoop.ScheduleDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored in this stub. Unity refuses to destroy an asset with
        /// DestroyImmediate unless this argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.", obj); return; }
            PlayerLoop.DestroyNow(obj);
        }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (IsNull(go)) return;
            go = go.transform.root.gameObject;
            if (go.m_Scene == null) return; // an asset or a clone still being built
            go.m_Scene = SceneManagement.SceneManager.DontDestroyScene;
        }

        // ---- Instantiate ----------------------------------------------------------------------------------------
        public static Object Instantiate(Object original) => Clone(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Clone(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Clone(original, parent, true, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, true, position, rotation);

        static Object Clone(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo is null)
            {
                // A ScriptableObject or another asset: a copy of its fields.
                Object copy = (Object)Activator.CreateInstance(original.GetType(), true);
                PlayerLoop.CopyObjectFields(original, copy, o => o);
                copy.name = original.name + "(Clone)";
                copy.hideFlags = original.hideFlags;
                if (copy is ScriptableObject so) PlayerLoop.ScriptableObjectCreated(so);
                return copy;
            }

            var map = new Dictionary<Object, Object>();
            GameObject root = CopyHierarchy(sourceGo, map);
            foreach (var pair in map)
            {
                if (pair.Key is Transform) continue;
                if (pair.Key is Component from) PlayerLoop.CopyObjectFields(from, (Component)pair.Value, o => !ReferenceEquals(o, null) && map.TryGetValue(o, out var c) ? c : o);
            }
            root.m_Name = sourceGo.name + "(Clone)";

            Transform t = root.transform, src = sourceGo.transform;
            Vector3 worldPos = position ?? src.position;
            Quaternion worldRot = rotation ?? src.rotation;
            // The copy is built in no scene (no messages); it goes into the parent's scene or the active one.
            if (!IsNull(parent))
            {
                t.SetParentRaw(parent);
                if (position.HasValue) t.SetPositionAndRotation(position.Value, rotation.Value);
                else if (worldStays) { t.SetPositionAndRotation(worldPos, worldRot); }
                // otherwise: the original's local values stay local under the new parent
            }
            else
            {
                root.m_Scene = SceneManagement.SceneManager.ActiveSceneData;
                t.m_LocalPosition = worldPos; t.m_LocalRotation = worldRot;
                if (!position.HasValue) t.m_LocalScale = src.lossyScale;
            }
            PlayerLoop.BecameLive(root);
            return map[original];
        }

        static GameObject CopyHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var go = GameObject.CreateRaw(source.name, null);
            go.m_ActiveSelf = source.m_ActiveSelf;
            go.m_Layer = source.m_Layer; go.m_Tag = source.m_Tag; go.hideFlags = source.hideFlags; go.isStatic = source.isStatic;
            map[source] = go;
            Transform st = source.transform, t = go.transform;
            t.m_LocalPosition = st.m_LocalPosition; t.m_LocalRotation = st.m_LocalRotation; t.m_LocalScale = st.m_LocalScale;
            t.name = st.name;
            map[st] = t;
            foreach (var c in source.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.m_GameObject = go;
                if (c is Behaviour b) ((Behaviour)copy).m_Enabled = b.m_Enabled;
                copy.hideFlags = c.hideFlags;
                go.m_Components.Add(copy);
                map[c] = copy;
            }
            foreach (var child in st.m_Children.ToArray())
            {
                if (child.gameObject.m_Destroyed) continue;
                var cc = CopyHierarchy(child.gameObject, map);
                cc.transform.m_Parent = t; t.m_Children.Add(cc.transform);
            }
            return go;
        }

        // ---- Find ---------------------------------------------------------------------------------------------
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => Convert<T>(FindObjectsByType(typeof(T), FindObjectsInactive.Exclude, sortMode));
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => Convert<T>(FindObjectsByType(typeof(T), findObjectsInactive, sortMode));
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => FindObjectsByType(type, FindObjectsInactive.Exclude, sortMode);
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
        {
            var list = PlayerLoop.FindAll(type, findObjectsInactive == FindObjectsInactive.Include, false);
            if (sortMode == FindObjectsSortMode.InstanceID) list.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return list.ToArray();
        }
        public static T FindFirstObjectByType<T>() where T : Object => (T)FindFirstObjectByType(typeof(T), FindObjectsInactive.Exclude);
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => (T)FindFirstObjectByType(typeof(T), findObjectsInactive);
        public static T FindAnyObjectByType<T>() where T : Object => (T)FindFirstObjectByType(typeof(T), FindObjectsInactive.Exclude);
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => (T)FindFirstObjectByType(typeof(T), findObjectsInactive);
        public static Object FindFirstObjectByType(Type type) => FindFirstObjectByType(type, FindObjectsInactive.Exclude);
        public static Object FindAnyObjectByType(Type type) => FindFirstObjectByType(type, FindObjectsInactive.Exclude);
        public static Object FindFirstObjectByType(Type type, FindObjectsInactive findObjectsInactive)
        {
            var list = PlayerLoop.FindAll(type, findObjectsInactive == FindObjectsInactive.Include, true);
            return list.Count > 0 ? list[0] : null;
        }
        public static Object FindAnyObjectByType(Type type, FindObjectsInactive findObjectsInactive) => FindFirstObjectByType(type, findObjectsInactive);

        static T[] Convert<T>(Object[] objects) where T : Object
        {
            var result = new T[objects.Length];
            for (int i = 0; i < objects.Length; i++) result[i] = (T)objects[i];
            return result;
        }
    }
}

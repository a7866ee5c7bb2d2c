// Stand-in for Unity (UnityEngine): GameObject, its components, activation, tag, layer and scene.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        internal int m_Layer;
        internal string m_Tag = "Untagged";
        internal SceneData m_Scene; // meaningful on root objects; null: an asset or a copy being built

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, SceneManager.ActiveSceneData) { }
        public GameObject(string name, params Type[] components) : this(name)
        {
            if (components != null) foreach (var type in components) AddComponent(type);
        }
        GameObject(string name, SceneData scene)
        {
            m_Name = name ?? "";
            m_Scene = scene;
            m_Transform = new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            PlayerLoop.Register(this);
        }

        internal static GameObject CreateRaw(string name, SceneData scene) => new GameObject(name, scene);

        /// <summary>A GameObject in no scene (a prefab asset): no messages, not found by Find*.</summary>
        internal static GameObject NewAsset(string name) => new GameObject(name, (SceneData)null);

        public GameObject gameObject => this;
        public Transform transform => m_Transform;
        /// <summary>
        /// Any int is stored as the layer in this stub, whereas Unity only accepts layers 0 to 31.
        /// </summary>
        public int layer { get => m_Layer; set => m_Layer = value; }
        /// <summary>
        /// This stub accepts any string as a tag and turns null or empty into Untagged. Unity
        /// rejects a tag that is not defined in its tag manager.
        /// </summary>
        public string tag { get => m_Tag; set => m_Tag = string.IsNullOrEmpty(value) ? "Untagged" : value; }
        public bool CompareTag(string tag) => m_Tag == tag;
        public bool isStatic { get; set; }
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => ActiveChain && IsLive;

        /// <summary>activeSelf of this object and of all its parents (without looking at the scene).</summary>
        internal bool ActiveChain
        {
            get
            {
                for (var t = m_Transform; t != null; t = t.m_Parent) if (!t.gameObject.m_ActiveSelf) return false;
                return true;
            }
        }
        /// <summary>In a loaded scene (not an asset, not a copy being built, not destroyed).</summary>
        internal bool IsLive
        {
            get
            {
                if (m_Destroyed) return false;
                var s = RootObject.m_Scene;
                return s != null && s.loaded;
            }
        }
        internal GameObject RootObject
        {
            get { var t = m_Transform; while (t.m_Parent != null) t = t.m_Parent; return t.gameObject; }
        }

        public Scene scene { get { var s = RootObject.m_Scene; return s == null ? default : new Scene(s.handle); } }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed) return;
            bool before = activeInHierarchy;
            m_ActiveSelf = value;
            PlayerLoop.ActivationChanged(this, before);
        }

        // ---- components ----------------------------------------------------------------------------------------
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType) => PlayerLoop.AddComponent(this, componentType);

        internal static bool Matches(Component c, Type type) => !c.m_Destroyed && type.IsInstanceOfType(c);

        public T GetComponent<T>() { var c = GetComponent(typeof(T)); return c == null ? default : (T)(object)c; }
        public Component GetComponent(Type type)
        {
            foreach (var c in m_Components) if (Matches(c, type)) return c;
            return null;
        }
        public Component GetComponent(string type)
        {
            foreach (var c in m_Components) if (!c.m_Destroyed && c.GetType().Name == type) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component != null; }

        public T[] GetComponents<T>() { var l = new List<T>(); GetComponents(l); return l.ToArray(); }
        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (var c in m_Components) if (Matches(c, typeof(T))) results.Add((T)(object)c);
        }
        public Component[] GetComponents(Type type)
        {
            var l = new List<Component>();
            foreach (var c in m_Components) if (Matches(c, type)) l.Add(c);
            return l.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) { var c = GetComponentInChildren(typeof(T), includeInactive); return c == null ? default : (T)(object)c; }
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        // The object itself is searched whatever its active state; inactive children only with includeInactive.
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            var c = m_Destroyed ? null : GetComponent(type);
            if (c != null || (!includeInactive && !ActiveChain)) return c;
            return FindInChildren(this, type, includeInactive);
        }
        static Component FindInChildren(GameObject go, Type type, bool includeInactive)
        {
            if (go.m_Destroyed) return null;
            if (!includeInactive && !go.m_ActiveSelf) return null;
            var c = go.GetComponent(type);
            if (c != null) return c;
            foreach (var child in go.m_Transform.m_Children)
            {
                c = FindInChildren(child.gameObject, type, includeInactive);
                if (c != null) return c;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); GetComponentsInChildren(includeInactive, l); return l.ToArray(); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            var l = new List<Component>();
            if (includeInactive || ActiveChain) CollectInChildren(this, typeof(T), includeInactive, l);
            foreach (var c in l) results.Add((T)(object)c);
        }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var l = new List<Component>();
            if (includeInactive || ActiveChain) CollectInChildren(this, type, includeInactive, l);
            return l.ToArray();
        }
        static void CollectInChildren(GameObject go, Type type, bool includeInactive, List<Component> result)
        {
            if (go.m_Destroyed) return;
            if (!includeInactive && !go.m_ActiveSelf) return;
            foreach (var c in go.m_Components) if (Matches(c, type)) result.Add(c);
            foreach (var child in go.m_Transform.m_Children) CollectInChildren(child.gameObject, type, includeInactive, result);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) { var c = GetComponentInParent(typeof(T), includeInactive); return c == null ? default : (T)(object)c; }
        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (var t = m_Transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.gameObject.ActiveChain) continue;
                var c = t.gameObject.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var l = new List<T>();
            for (var t = m_Transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.gameObject.ActiveChain) continue;
                foreach (var c in t.gameObject.m_Components) if (Matches(c, typeof(T))) l.Add((T)(object)c);
            }
            return l.ToArray();
        }

        // ---- messages -------------------------------------------------------------------------------------------
        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool received = false;
            foreach (var c in m_Components.ToArray())
                if (!c.m_Destroyed && PlayerLoop.SendMessage(c, methodName, value)) received = true;
            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!", this);
        }
        /// <summary>
        /// The options argument is ignored: every object is messaged with DontRequireReceiver, so
        /// no error is logged when nothing receives the message. Unity reports that case under
        /// RequireReceiver.
        /// </summary>
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            SendMessage(methodName, parameter, SendMessageOptions.DontRequireReceiver);
            foreach (var child in m_Transform.m_Children.ToArray())
                if (child.gameObject.activeInHierarchy) child.gameObject.BroadcastMessage(methodName, parameter, SendMessageOptions.DontRequireReceiver);
        }
        /// <summary>
        /// As in BroadcastMessage, options is ignored here and a missing receiver is never
        /// reported, unlike Unity under RequireReceiver.
        /// </summary>
        public void SendMessageUpwards(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            for (var t = m_Transform; t != null; t = t.m_Parent) t.gameObject.SendMessage(methodName, value, SendMessageOptions.DontRequireReceiver);
        }

        // ---- finding ----------------------------------------------------------------------------------------------
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            bool fromRoot = name.StartsWith("/");
            var parts = name.Trim('/').Split('/');
            foreach (var go in PlayerLoop.LiveObjects())
            {
                if (!go.activeInHierarchy || go.m_Name != parts[parts.Length - 1]) continue;
                var t = go.m_Transform;
                bool ok = true;
                for (int i = parts.Length - 2; i >= 0 && ok; i--)
                {
                    t = t.m_Parent;
                    if (t == null || t.gameObject.m_Name != parts[i]) ok = false;
                }
                if (ok && fromRoot && t.m_Parent != null) ok = false;
                if (ok) return go;
            }
            return null;
        }
    }
}

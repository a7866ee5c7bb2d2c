// Stand-in for Unity (UnityEngine): the player loop's object side: the registry of GameObjects, the messages found by
// reflection (Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnGUI, OnDisable, OnDestroy), activation,
// AddComponent, Destroy and the field copy of Instantiate. Host.Frame drives the phases.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class PlayerLoop
    {
        // ---- messages found by reflection -------------------------------------------------------------------------
        internal sealed class Messages
        {
            public MethodInfo Awake, Start, Update, LateUpdate, FixedUpdate, OnEnable, OnDisable, OnDestroy, OnGUI;
            public int order;
            public bool loop;
        }
        static readonly Dictionary<Type, Messages> s_Messages = new Dictionary<Type, Messages>();

        static readonly HashSet<Type> s_BaseTypes = new HashSet<Type>
        { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(ScriptableObject), typeof(Transform) };

        internal static MethodInfo FindMessage(Type type, string name, params Type[] args)
        {
            for (var t = type; t != null && !s_BaseTypes.Contains(t); t = t.BaseType)
            {
                var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, args, null);
                if (m != null && !m.IsAbstract && !m.ContainsGenericParameters) return m;
            }
            return null;
        }

        internal static Messages MessagesOf(Type type)
        {
            if (s_Messages.TryGetValue(type, out var info)) return info;
            info = new Messages
            {
                Awake = FindMessage(type, "Awake"), Start = FindMessage(type, "Start"), Update = FindMessage(type, "Update"),
                LateUpdate = FindMessage(type, "LateUpdate"), FixedUpdate = FindMessage(type, "FixedUpdate"),
                OnEnable = FindMessage(type, "OnEnable"), OnDisable = FindMessage(type, "OnDisable"),
                OnDestroy = FindMessage(type, "OnDestroy"), OnGUI = FindMessage(type, "OnGUI"),
            };
            var order = type.GetCustomAttribute<DefaultExecutionOrder>(true);
            info.order = order != null ? order.order : 0;
            info.loop = info.Start != null || info.Update != null || info.LateUpdate != null || info.FixedUpdate != null || info.OnGUI != null;
            s_Messages[type] = info;
            return info;
        }

        internal static object Call(Object target, MethodInfo method, object[] args)
        {
            if (method == null) return null;
            try { return method.Invoke(target, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, target); }
            catch (Exception e) { Debug.LogException(e, target); }
            return null;
        }

        static void CallAction(Object target, Action action)
        {
            try { action(); }
            catch (Exception e) { Debug.LogException(e, target); }
        }

        internal static bool SendMessage(Component c, string name, object value)
        {
            if (c is Transform) return false;
            MethodInfo m = null;
            for (var t = c.GetType(); t != null && !s_BaseTypes.Contains(t) && m == null; t = t.BaseType)
                foreach (var mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (mi.Name == name && !mi.ContainsGenericParameters && mi.GetParameters().Length <= 1) { m = mi; break; }
            if (m == null) return false;
            var ps = m.GetParameters();
            if (ps.Length == 1 && value != null && !ps[0].ParameterType.IsInstanceOfType(value)) return false;
            Call(c, m, ps.Length == 1 ? new[] { value } : null);
            return true;
        }

        // ---- the registry -----------------------------------------------------------------------------------------
        static readonly List<GameObject> s_Objects = new List<GameObject>();
        static int s_DestroyedCount;

        internal static void Register(GameObject go) => s_Objects.Add(go);

        /// <summary>The GameObjects of the loaded scenes, in creation order.</summary>
        internal static List<GameObject> LiveObjects()
        {
            var list = new List<GameObject>();
            foreach (var go in s_Objects) if (!go.m_Destroyed && go.IsLive) list.Add(go);
            return list;
        }

        internal static List<Object> FindAll(Type type, bool includeInactive, bool firstOnly)
        {
            var list = new List<Object>();
            bool gameObjects = type.IsAssignableFrom(typeof(GameObject));
            bool components = typeof(Component).IsAssignableFrom(type) || type.IsInterface || type == typeof(Object);
            foreach (var go in s_Objects)
            {
                if (go.m_Destroyed || !go.IsLive) continue;
                if (!includeInactive && !go.ActiveChain) continue;
                if (gameObjects) { list.Add(go); if (firstOnly) return list; }
                if (!components) continue;
                foreach (var c in go.m_Components)
                    if (GameObject.Matches(c, type)) { list.Add(c); if (firstOnly) return list; }
            }
            return list;
        }

        // ---- scripts with per-frame messages, in execution order ---------------------------------------------------
        sealed class Script
        {
            public Component c; public Messages m; public int order, seq; public bool dead;
            public Action update, late, fixedUpdate, gui;
        }
        static readonly List<Script> s_Scripts = new List<Script>();
        static readonly Dictionary<Component, Script> s_ScriptOf = new Dictionary<Component, Script>(ReferenceEqualityComparer.Instance);
        static int s_Seq;

        static Action Bind(Component c, MethodInfo m)
        {
            if (m == null) return null;
            try { return (Action)Delegate.CreateDelegate(typeof(Action), c, m); }
            catch (Exception) { return () => { try { m.Invoke(c, null); } catch (TargetInvocationException e) { throw e.InnerException ?? e; } }; }
        }

        static void RegisterScript(Component c, Messages m)
        {
            if (!m.loop || s_ScriptOf.ContainsKey(c)) return;
            var s = new Script
            {
                c = c, m = m, order = m.order, seq = ++s_Seq,
                update = Bind(c, m.Update), late = Bind(c, m.LateUpdate), fixedUpdate = Bind(c, m.FixedUpdate), gui = Bind(c, m.OnGUI)
            };
            int i = s_Scripts.Count;
            while (i > 0 && s_Scripts[i - 1].order > s.order) i--;
            s_Scripts.Insert(i, s);
            s_ScriptOf[c] = s;
        }
        static void UnregisterScript(Component c)
        {
            if (s_ScriptOf.Remove(c, out var s)) s.dead = true;
        }

        static bool Runs(Component c) =>
            !c.m_Destroyed && c.m_EnableCalled && (!(c is Behaviour b) || b.m_Enabled) && c.m_GameObject.activeInHierarchy;

        /// <summary>Start, once, before the first FixedUpdate or Update of each enabled script.</summary>
        internal static void RunStarts()
        {
            foreach (var s in s_Scripts.ToArray())
            {
                if (s.dead || s.c.m_Started || !Runs(s.c)) continue;
                s.c.m_Started = true;
                if (s.m.Start == null) continue;
                var result = Call(s.c, s.m.Start, null);
                if (result is IEnumerator routine && s.c is MonoBehaviour mb && !mb.m_Destroyed && mb.gameObject.activeInHierarchy)
                    Coroutines.Start(mb, routine);
            }
        }

        internal enum Phase { FixedUpdate, Update, LateUpdate, OnGUI }
        internal static void Run(Phase phase)
        {
            s_Scripts.RemoveAll(s => s.dead);
            foreach (var s in s_Scripts.ToArray())
            {
                Action a = phase switch { Phase.FixedUpdate => s.fixedUpdate, Phase.Update => s.update, Phase.LateUpdate => s.late, _ => s.gui };
                if (a == null || s.dead || !Runs(s.c)) continue;
                if (phase != Phase.OnGUI && !s.c.m_Started) continue;
                CallAction(s.c, a);
            }
        }

        // ---- activation -----------------------------------------------------------------------------------------------
        static bool IsEnabled(Component c) => !(c is Behaviour b) || b.m_Enabled;

        static void Wake(Component c)
        {
            var go = c.m_GameObject;
            if (c.m_Destroyed || !go.activeInHierarchy) return;
            var m = MessagesOf(c.GetType());
            if (!c.m_Awoken)
            {
                c.m_Awoken = true;
                RegisterScript(c, m);
                Call(c, m.Awake, null);
            }
            if (!c.m_Destroyed && go.activeInHierarchy && IsEnabled(c) && !c.m_EnableCalled)
            {
                c.m_EnableCalled = true;
                Call(c, m.OnEnable, null);
            }
        }

        static void Activate(GameObject go)
        {
            foreach (var c in go.m_Components.ToArray())
            {
                if (!go.activeInHierarchy) return;
                Wake(c);
            }
            foreach (var child in go.m_Transform.m_Children.ToArray())
                if (go.activeInHierarchy && child.gameObject.m_ActiveSelf) Activate(child.gameObject);
        }

        static void Deactivate(GameObject go)
        {
            foreach (var c in go.m_Components.ToArray())
            {
                if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
                if (!c.m_EnableCalled || c.m_Destroyed) continue;
                c.m_EnableCalled = false;
                Call(c, MessagesOf(c.GetType()).OnDisable, null);
            }
            foreach (var child in go.m_Transform.m_Children.ToArray())
                if (child.gameObject.m_ActiveSelf) Deactivate(child.gameObject);
        }

        internal static void ActivationChanged(GameObject go, bool before)
        {
            bool after = go.activeInHierarchy;
            if (!before && after) Activate(go);
            else if (before && !after) Deactivate(go);
        }

        /// <summary>A copy made by Instantiate has been placed: Awake/OnEnable if it is active.</summary>
        internal static void BecameLive(GameObject root)
        {
            if (root.activeInHierarchy) Activate(root);
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (b.m_Destroyed || b.m_GameObject == null || !b.m_GameObject.activeInHierarchy) return;
            if (b.m_Enabled) Wake(b);
            else if (b.m_EnableCalled)
            {
                b.m_EnableCalled = false;
                Call(b, MessagesOf(b.GetType()).OnDisable, null);
            }
        }

        // ---- AddComponent ---------------------------------------------------------------------------------------------
        internal static Component AddComponent(GameObject go, Type type)
        {
            if (go.m_Destroyed) throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
            if (type == null || !typeof(Component).IsAssignableFrom(type))
            {
                Debug.LogError("AddComponent asking for invalid type " + type);
                return null;
            }
            if (type == typeof(Transform)) return go.transform;
            if (type.IsAbstract || type.ContainsGenericParameters)
            {
                Debug.LogError("Cannot add component of type '" + type.Name + "' because it is abstract.", go);
                return null;
            }
            for (var t = type; t != null && t != typeof(Component); t = t.BaseType)
            {
                if (t.IsDefined(typeof(DisallowMultipleComponent), false) && go.GetComponent(t) != null)
                {
                    Debug.LogWarning("The component " + type.Name + " can't be added because " + go.name + " already contains the same component.", go);
                    return null;
                }
            }
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var required in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                {
                    if (required == null || go.GetComponent(required) != null) continue;
                    var concrete = required;
                    if (concrete.IsAbstract && concrete.Name == "Collider") concrete = typeof(Object).Assembly.GetType("UnityEngine.BoxCollider");
                    if (concrete != null && !concrete.IsAbstract) AddComponent(go, concrete);
                }

            var c = (Component)Activator.CreateInstance(type, true);
            c.m_GameObject = go;
            go.m_Components.Add(c);
            if (type.Assembly != typeof(Object).Assembly) Serialized.FillEmpty(c);
            if (go.activeInHierarchy) Wake(c);
            return c;
        }

        // ---- Destroy ----------------------------------------------------------------------------------------------------
        sealed class PendingDestroy { public Object obj; public double time; }
        static readonly List<PendingDestroy> s_Destroy = new List<PendingDestroy>();

        internal static void ScheduleDestroy(Object obj, float t)
        {
            double when = t > 0f ? Time.timeAsDouble + t : double.NegativeInfinity;
            foreach (var p in s_Destroy) if (ReferenceEquals(p.obj, obj)) { if (when < p.time) p.time = when; return; }
            s_Destroy.Add(new PendingDestroy { obj = obj, time = when });
        }

        /// <summary>End of frame: the objects whose Destroy is due.</summary>
        internal static void ProcessDestroys()
        {
            for (int guard = 0; guard < 100; guard++)
            {
                var due = s_Destroy.FindAll(p => p.time <= Time.timeAsDouble + 1e-9);
                if (due.Count == 0) break;
                s_Destroy.RemoveAll(p => due.Contains(p));
                foreach (var p in due) DestroyNow(p.obj);
            }
            if (s_DestroyedCount > 64) { s_Objects.RemoveAll(o => o.m_Destroyed); s_DestroyedCount = 0; }
        }

        internal static void DestroyNow(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.m_Destroyed) return;
            switch (obj)
            {
                case GameObject go: DestroyGameObject(go); break;
                // Destroying a Transform here destroys its whole GameObject. In Unity, Destroy on
                // a Transform only logs an error and leaves the object in place.
                case Transform t: DestroyGameObject(t.gameObject); break;
                case Component c: DestroyComponent(c); break;
                case ScriptableObject so:
                    if (so.m_Enabled) { so.m_Enabled = false; Call(so, MessagesOf(so.GetType()).OnDisable, null); }
                    Call(so, MessagesOf(so.GetType()).OnDestroy, null);
                    so.m_Destroyed = true;
                    break;
                default: obj.m_Destroyed = true; break;
            }
        }

        static void DestroyGameObject(GameObject go)
        {
            if (go.m_Destroyed) return;
            if (go.activeInHierarchy) Deactivate(go);
            CallOnDestroy(go);
            MarkDestroyed(go);
            var parent = go.m_Transform.m_Parent;
            if (parent != null) parent.m_Children.Remove(go.m_Transform);
        }

        static void CallOnDestroy(GameObject go)
        {
            foreach (var c in go.m_Components.ToArray())
                if (c.m_Awoken && !c.m_Destroyed) { c.m_Awoken = false; Call(c, MessagesOf(c.GetType()).OnDestroy, null); }
            foreach (var child in go.m_Transform.m_Children.ToArray()) CallOnDestroy(child.gameObject);
        }

        static void MarkDestroyed(GameObject go)
        {
            foreach (var child in go.m_Transform.m_Children.ToArray()) MarkDestroyed(child.gameObject);
            foreach (var c in go.m_Components)
            {
                c.m_Destroyed = true;
                UnregisterScript(c);
                if (c is MonoBehaviour mb) { Coroutines.StopAll(mb); Coroutines.CancelInvoke(mb, null); }
            }
            go.m_Destroyed = true;
            s_DestroyedCount++;
        }

        static void DestroyComponent(Component c)
        {
            if (c.m_EnableCalled) { c.m_EnableCalled = false; Call(c, MessagesOf(c.GetType()).OnDisable, null); }
            if (c.m_Awoken) { c.m_Awoken = false; Call(c, MessagesOf(c.GetType()).OnDestroy, null); }
            c.m_Destroyed = true;
            c.m_GameObject?.m_Components.Remove(c);
            UnregisterScript(c);
            if (c is MonoBehaviour mb) { Coroutines.StopAll(mb); Coroutines.CancelInvoke(mb, null); }
        }

        // ---- ScriptableObject ---------------------------------------------------------------------------------------
        internal static void ScriptableObjectCreated(ScriptableObject so)
        {
            var m = MessagesOf(so.GetType());
            Call(so, m.Awake, null);
            if (!so.m_Destroyed) { so.m_Enabled = true; Call(so, m.OnEnable, null); }
        }

        // ---- field copy for Instantiate ------------------------------------------------------------------------------
        internal static void CopyObjectFields(Object from, Object to, Func<Object, Object> remap)
        {
            if (from.GetType().Assembly != typeof(Object).Assembly) { Serialized.CopyFields(from, to, remap); return; }
            // The stand-in's own types: plain values, references to engine objects, arrays and lists of those.
            for (var t = from.GetType(); t != null && !s_BaseTypes.Contains(t); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var ft = f.FieldType;
                    object v = f.GetValue(from);
                    if (IsPlain(ft, 0)) f.SetValue(to, v);
                    else if (typeof(Object).IsAssignableFrom(ft)) f.SetValue(to, v == null ? null : remap((Object)v));
                    else if (ft.IsArray && v is Array array && IsCopyableElement(ft.GetElementType()))
                    {
                        var copy = Array.CreateInstance(ft.GetElementType(), array.Length);
                        for (int i = 0; i < array.Length; i++) copy.SetValue(CopyElement(array.GetValue(i), remap), i);
                        f.SetValue(to, copy);
                    }
                    else if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>) && v is IList list && IsCopyableElement(ft.GetGenericArguments()[0]))
                    {
                        var copy = (IList)Activator.CreateInstance(ft);
                        foreach (var item in list) copy.Add(CopyElement(item, remap));
                        f.SetValue(to, copy);
                    }
                }
        }
        static object CopyElement(object item, Func<Object, Object> remap) => item is Object o ? remap(o) : item;
        static bool IsCopyableElement(Type t) => IsPlain(t, 0) || typeof(Object).IsAssignableFrom(t);
        static bool IsPlain(Type t, int depth)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (!t.IsValueType || depth > 4) return false;
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (!IsPlain(f.FieldType, depth + 1)) return false;
            return true;
        }

        // ---- reset ------------------------------------------------------------------------------------------------------
        /// <summary>Destroys every object of the scenes (with their messages) and forgets everything else.</summary>
        internal static void Reset()
        {
            foreach (var go in s_Objects.ToArray())
                if (!go.m_Destroyed && go.IsLive && go.m_Transform.m_Parent == null) DestroyNow(go);
            s_Objects.Clear();
            s_Scripts.Clear();
            s_ScriptOf.Clear();
            s_Destroy.Clear();
            s_DestroyedCount = 0;
            Coroutines.Reset();
        }

        internal static IEnumerable<GameObject> AllObjects => s_Objects;
    }
}

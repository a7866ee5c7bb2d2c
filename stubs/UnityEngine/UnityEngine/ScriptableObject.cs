// Stand-in for Unity (UnityEngine): ScriptableObject, a data object with Awake/OnEnable/OnDisable/OnDestroy.
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        internal bool m_Enabled;

        public ScriptableObject() { }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("Instance of " + type + " couldn't be created because it is not a ScriptableObject or is abstract.");
                return null;
            }
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            if (type.Assembly != typeof(Object).Assembly) Serialized.FillEmpty(so);
            PlayerLoop.ScriptableObjectCreated(so);
            return so;
        }
        /// <summary>
        /// Takes the first ScriptableObject type, across all loaded assemblies, whose short or full
        /// name matches; an unknown name returns null without logging, while Unity also logs an
        /// error.
        /// </summary>
        public static ScriptableObject CreateInstance(string className)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                foreach (var t in SafeTypes(asm))
                    if ((t.Name == className || t.FullName == className) && typeof(ScriptableObject).IsAssignableFrom(t)) return CreateInstance(t);
            return null;
        }
        static Type[] SafeTypes(System.Reflection.Assembly asm)
        {
            try { return asm.GetTypes(); }
            catch (System.Reflection.ReflectionTypeLoadException e) { return Array.FindAll(e.Types, t => t != null); }
        }
    }
}

// Stand-in for Unity (UnityEngine.PlayerPrefs): values kept in memory for the process (Host.Boot clears them).
// As in Unity, a getter returns its default when the key is absent or holds another type.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public static void SetInt(string key, int value) { values[key] = value; }
        public static void SetFloat(string key, float value) { values[key] = value; }
        public static void SetString(string key, string value) { values[key] = value ?? ""; }

        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) => values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static float GetFloat(string key, float defaultValue) => values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue) => values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;

        public static bool HasKey(string key) => key != null && values.ContainsKey(key);
        public static void DeleteKey(string key) { if (key != null) values.Remove(key); }
        public static void DeleteAll() { values.Clear(); }
        /// <summary>
        /// Writes nothing here, unlike Unity, which saves the values to disk; these stay only in
        /// memory for the process.
        /// </summary>
        public static void Save() { }

        /// <summary>Host side: the keys and values now held (for tests).</summary>
        internal static IReadOnlyDictionary<string, object> All => values;
    }
}

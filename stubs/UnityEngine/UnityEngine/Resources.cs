// Stand-in for Unity (UnityEngine.Resources): loads the build's Resources folder (Host.ResourcesPath) in plain forms.
// Resources.Load(name, type) looks for the files "name.*" (name may hold '/' folders; exact case first, then any case;
// .meta files are ignored):
//   GameObject or a Component type  <- name.prefab.json (below); for a Component type, the prefab's component of it.
//   VisualTreeAsset                 <- name.uxml (VisualTreeAsset.FromUxml)
//   TextAsset                       <- name.txt / .json / .bytes / .csv / .xml / .yaml / .md / .html (the file's text)
//   ScriptableObject, or any other asset type <- name.json: created blank (parameterless constructor, field
//                                      initializers, empty values for null serialized fields), then its fields set from
//                                      the JSON object (see JsonUtility.cs for the value forms).
//   any other file of that name (.uss, .shader, .png, .wav, .mat, .asset, .fbx...) gives a blank asset of the type asked
//   for (its parameterless constructor), named after the file. No file: null. Loaded assets are cached by (name, type).
//   Load(name) / Load(name, typeof(Object)) picks by extension: GameObject, VisualTreeAsset, TextAsset, else null.
//
// Prefab form (name.prefab.json); every key is optional:
//   { "name": "Zombie",                      // the root's name defaults to the resource name
//     "tag": "Enemy", "layer": 8,            // layer: a number or a layer name
//     "active": true,
//     "position": [0,0,0], "rotation": [0,90,0], "scale": [1,1,1],   // local; rotation in Euler degrees
//     "localRotation": [0,0,0,1],            // or a quaternion instead of "rotation"
//     "components": [
//       "CapsuleCollider",                                         // a type alone: default fields
//       { "type": "MoonThemedGame.Repair.ZombieActor", "fields": { "walkSpeed": 2, "head": "#Zombie/Head" } },
//       { "type": "BoxCollider", "size": {"x":1,"y":2,"z":1}, "isTrigger": true }  // fields inline also work
//     ],
//     "children": [ { "name": "Head", "position": [0,1.7,0], "components": [...], "children": [...] } ] }
// Component types are found by full name, else by short name (UnityEngine's first) in every loaded assembly. A component
// that [RequireComponent] already added is reused by the entry of its type. Fields are set after the whole hierarchy is
// built, so "#Path" may name any object of the prefab: "#Zombie/Head" or "#Head" (root name optional; "#" or "#Zombie"
// is the root), "#Head:Transform" or "#:AudioSource" a component of it. Any other string in a UnityEngine.Object field
// names another resource. The prefab is an asset (GameObject.NewAsset): no messages run until it is instantiated.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<(string, Type), Object> cache = new Dictionary<(string, Type), Object>();
        static readonly Dictionary<string, Type> typeCache = new Dictionary<string, Type>();
        static readonly HashSet<string> TextExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { ".txt", ".json", ".bytes", ".csv", ".xml", ".yaml", ".yml", ".md", ".html", ".htm", ".fnt" };
        const string PrefabExt = ".prefab.json";

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static Object Load(string path) => Load(path, typeof(Object));

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            var type = systemTypeInstance ?? typeof(Object);
            path = path.Replace('\\', '/').Trim('/');
            string key = path.ToLowerInvariant(); // Resources paths are not case-sensitive
            if (typeof(Component).IsAssignableFrom(type))
            {
                var go = Load(path, typeof(GameObject)) as GameObject;
                return go == null ? null : go.GetComponent(type);
            }
            if (cache.TryGetValue((key, type), out var cached))
            {
                if (cached != null) return cached;
                cache.Remove((key, type));
            }
            var files = Find(path);
            if (files.Count == 0) return null;
            string name = Path.GetFileName(files[0]);
            name = name.Substring(0, name.Length - Ext(name).Length); // the file's own name, as in Unity
            try { return Create(key, name, type, files); }
            catch (Exception e)
            {
                if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
                cache.Remove((key, type));
                Debug.LogError("Resources.Load(\"" + path + "\"): " + e.GetType().Name + ": " + e.Message);
                return null;
            }
        }

        static string Ext(string file) => file.EndsWith(PrefabExt, StringComparison.OrdinalIgnoreCase) ? PrefabExt : Path.GetExtension(file);

        static Object Create(string path, string name, Type type, List<string> files)
        {
            string prefab = files.Find(f => Ext(f) == PrefabExt);
            string uxml = files.Find(f => Ext(f).Equals(".uxml", StringComparison.OrdinalIgnoreCase));
            string text = files.Find(f => TextExtensions.Contains(Ext(f)));
            string json = files.Find(f => Ext(f).Equals(".json", StringComparison.OrdinalIgnoreCase));
            if (type == typeof(Object) || type.IsAbstract)
            {
                if (prefab != null && type.IsAssignableFrom(typeof(GameObject))) type = typeof(GameObject);
                else if (uxml != null && type.IsAssignableFrom(typeof(UIElements.VisualTreeAsset))) type = typeof(UIElements.VisualTreeAsset);
                else if (text != null && type.IsAssignableFrom(typeof(TextAsset))) type = typeof(TextAsset);
                else return null;
            }
            Object asset;
            if (type == typeof(GameObject))
            {
                if (prefab != null) return LoadPrefab(path, name, prefab);
                asset = GameObject.NewAsset(name);
            }
            else if (type == typeof(UIElements.VisualTreeAsset) && uxml != null)
                asset = UIElements.VisualTreeAsset.FromUxml(File.ReadAllText(uxml));
            else if (type == typeof(TextAsset) && text != null)
                asset = new TextAsset(File.ReadAllText(text), File.ReadAllBytes(text));
            else
            {
                asset = Serialized.New(type) as Object;
                if (asset == null) return null;
                if (type.Assembly != typeof(Resources).Assembly) Serialized.FillEmpty(asset);
                if (json != null && type != typeof(TextAsset))
                {
                    asset.name = name;
                    cache[(path, type)] = asset; // before reading, so that a reference back to this asset finds it
                    var ctx = new JsonReadContext { Source = "Resources/" + Path.GetFileName(json) };
                    using (var doc = Json.Parse(File.ReadAllText(json)))
                    {
                        if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new FormatException("expected a JSON object");
                        Json.Populate(asset, doc.RootElement, ctx);
                    }
                    if (type.Assembly != typeof(Resources).Assembly) Serialized.FillEmpty(asset);
                    if (asset is ScriptableObject loaded) PlayerLoop.ScriptableObjectCreated(loaded); // Awake, OnEnable once loaded
                    return asset;
                }
            }
            if (asset == null) return null;
            asset.name = name;
            cache[(path, type)] = asset;
            if (asset is ScriptableObject so) PlayerLoop.ScriptableObjectCreated(so); // Awake, OnEnable once loaded
            return asset;
        }

        /// <summary>The files for a resource path: "name.ext" or "name.prefab.json" in its folder (exact case first).</summary>
        static List<string> Find(string path)
        {
            var result = new List<string>();
            string dir = Host.ResourcesPath;
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return result;
            var parts = path.Split('/');
            for (int i = 0; i < parts.Length - 1; i++)
            {
                string next = Path.Combine(dir, parts[i]);
                if (!Directory.Exists(next))
                {
                    next = null;
                    foreach (var d in Directory.GetDirectories(dir))
                        if (string.Equals(Path.GetFileName(d), parts[i], StringComparison.OrdinalIgnoreCase)) { next = d; break; }
                    if (next == null) return result;
                }
                dir = next;
            }
            string baseName = parts[parts.Length - 1];
            var all = Directory.GetFiles(dir);
            Array.Sort(all, StringComparer.Ordinal);
            foreach (var comparison in new[] { StringComparison.Ordinal, StringComparison.OrdinalIgnoreCase })
            {
                foreach (var f in all)
                {
                    string file = Path.GetFileName(f);
                    if (file.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)) continue;
                    string ext = Ext(file);
                    if (ext.Length == 0) continue;
                    if (string.Equals(file.Substring(0, file.Length - ext.Length), baseName, comparison)) result.Add(f);
                }
                if (result.Count > 0) break;
            }
            return result;
        }

        // ---- prefabs ----

        sealed class PrefabBuild
        {
            public string RootName;
            public GameObject Root;
            public readonly Dictionary<string, GameObject> Paths = new Dictionary<string, GameObject>(StringComparer.Ordinal);
            public readonly List<(Component component, JsonElement fields)> Fields = new List<(Component, JsonElement)>();
            public JsonReadContext Context;
        }

        static GameObject LoadPrefab(string path, string name, string file)
        {
            var build = new PrefabBuild();
            build.Context = new JsonReadContext { Source = "Resources/" + Path.GetFileName(file), ResolveLocal = (p, t) => ResolveLocal(build, p, t) };
            using (var doc = Json.Parse(File.ReadAllText(file)))
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new FormatException("expected a JSON object");
                var root = BuildNode(doc.RootElement, null, "", name, build);
                cache[(path, typeof(GameObject))] = root; // before the fields, so that a reference back to this prefab finds it
                foreach (var (component, fields) in build.Fields)
                {
                    var type = component.GetType();
                    foreach (var p in fields.EnumerateObject()) Json.SetMember(component, type, p.Name, p.Value, build.Context);
                }
                return root;
            }
        }

        static GameObject BuildNode(JsonElement node, GameObject parent, string parentPath, string defaultName, PrefabBuild build)
        {
            string name = node.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : defaultName;
            var go = GameObject.NewAsset(name);
            string path;
            if (parent == null) { build.Root = go; build.RootName = name; path = ""; }
            else
            {
                go.transform.SetParent(parent.transform, false);
                path = parentPath.Length == 0 ? name : parentPath + "/" + name;
                if (!build.Paths.ContainsKey(path)) build.Paths[path] = go;
            }
            if (parent == null) build.Paths[""] = go;
            var ctx = build.Context;
            var tr = go.transform;
            foreach (var p in node.EnumerateObject())
            {
                switch (p.Name)
                {
                    case "name": case "components": case "children": case "active": break;
                    case "tag": go.tag = p.Value.GetString(); break;
                    case "layer":
                        int layer = p.Value.ValueKind == JsonValueKind.String ? LayerMask.NameToLayer(p.Value.GetString()) : p.Value.GetInt32();
                        if (layer < 0 || layer > 31) { Debug.LogWarning(ctx.Source + ": no layer " + p.Value.GetRawText() + " (on " + name + ")"); layer = 0; }
                        go.layer = layer;
                        break;
                    case "position": case "localPosition": tr.localPosition = (Vector3)Json.Read(p.Value, typeof(Vector3), null, ctx); break;
                    case "rotation": case "localEulerAngles": case "eulerAngles":
                        tr.localRotation = Quaternion.Euler((Vector3)Json.Read(p.Value, typeof(Vector3), null, ctx)); break;
                    case "localRotation": tr.localRotation = (Quaternion)Json.Read(p.Value, typeof(Quaternion), null, ctx); break;
                    case "scale": case "localScale": tr.localScale = (Vector3)Json.Read(p.Value, typeof(Vector3), null, ctx); break;
                    default: Debug.LogWarning(ctx.Source + ": unknown prefab key '" + p.Name + "' on " + name); break;
                }
            }
            if (node.TryGetProperty("components", out var components) && components.ValueKind == JsonValueKind.Array)
            {
                var claimed = new List<Component>();
                foreach (var entry in components.EnumerateArray())
                {
                    string typeName = entry.ValueKind == JsonValueKind.String ? entry.GetString()
                        : entry.ValueKind == JsonValueKind.Object && entry.TryGetProperty("type", out var tn) ? tn.GetString() : null;
                    var type = typeName == null ? null : FindType(typeName, typeof(Component));
                    if (type == null) { Debug.LogError(ctx.Source + ": no component type '" + typeName + "' (on " + name + ")"); continue; }
                    Component c = null;
                    foreach (var existing in go.GetComponents(type))
                        if (!claimed.Contains(existing)) { c = existing; break; }
                    if (c == null) c = go.AddComponent(type);
                    if (c == null) continue;
                    claimed.Add(c);
                    if (entry.ValueKind != JsonValueKind.Object) continue;
                    if (entry.TryGetProperty("fields", out var fields) && fields.ValueKind == JsonValueKind.Object) build.Fields.Add((c, fields.Clone()));
                    else build.Fields.Add((c, Inline(entry)));
                }
            }
            if (node.TryGetProperty("children", out var children) && children.ValueKind == JsonValueKind.Array)
                foreach (var child in children.EnumerateArray())
                    if (child.ValueKind == JsonValueKind.Object) BuildNode(child, go, path, "GameObject", build);
            if (node.TryGetProperty("active", out var active) && active.ValueKind == JsonValueKind.False) go.SetActive(false);
            return go;
        }

        /// <summary>A component entry's fields written inline: the entry without its "type".</summary>
        static JsonElement Inline(JsonElement entry)
        {
            var sb = new System.Text.StringBuilder("{");
            foreach (var p in entry.EnumerateObject())
            {
                if (p.Name == "type") continue;
                if (sb.Length > 1) sb.Append(',');
                sb.Append(JsonSerializerString(p.Name)).Append(':').Append(p.Value.GetRawText());
            }
            using (var doc = JsonDocument.Parse(sb.Append('}').ToString())) return doc.RootElement.Clone();
        }

        static string JsonSerializerString(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        static Object ResolveLocal(PrefabBuild build, string reference, Type fieldType)
        {
            string path = reference, component = null;
            int colon = reference.LastIndexOf(':');
            if (colon >= 0) { path = reference.Substring(0, colon); component = reference.Substring(colon + 1); }
            path = path.Trim('/');
            GameObject go;
            if (path.Length == 0 || path == build.RootName) go = build.Root;
            else if (!build.Paths.TryGetValue(path, out go) && path.StartsWith(build.RootName + "/", StringComparison.Ordinal))
                build.Paths.TryGetValue(path.Substring(build.RootName.Length + 1), out go);
            return go == null ? null : Pick(go, fieldType, component);
        }

        /// <summary>What a reference to a GameObject means for a field of type t: the object, its transform or its
        /// component of t (or of the named component type).</summary>
        internal static Object Pick(GameObject go, Type t, string component)
        {
            Object found = go;
            if (!string.IsNullOrEmpty(component))
            {
                var ct = FindType(component, typeof(Component));
                found = ct == null ? null : go.GetComponent(ct);
                if (found == null) return null;
            }
            if (t.IsInstanceOfType(found)) return found;
            if (found is Component c && t == typeof(GameObject)) return c.gameObject;
            if (found is GameObject g && typeof(Component).IsAssignableFrom(t)) return g.GetComponent(t);
            return null;
        }

        /// <summary>A type by full name, else by short name (UnityEngine's types first), among the loaded assemblies.</summary>
        internal static Type FindType(string name, Type baseType)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string key = baseType.FullName + "|" + name;
            if (typeCache.TryGetValue(key, out var known) && known != null) return known;
            Type best = null;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, x => x != null); }
                foreach (var t in types)
                {
                    if (!baseType.IsAssignableFrom(t)) continue;
                    if (t.FullName == name || (t.FullName != null && t.FullName.Replace('+', '.') == name)) { best = t; goto done; }
                    if (t.Name == name && (best == null || (t.Namespace != null && t.Namespace.StartsWith("UnityEngine") && !(best.Namespace ?? "").StartsWith("UnityEngine"))))
                        best = t;
                }
            }
        done:
            typeCache[key] = best;
            return best;
        }

        /// <summary>Host side: forgets every loaded asset (Boot, through Host.ResetAssets).</summary>
        internal static void ClearCache()
        {
            cache.Clear();
            typeCache.Clear();
        }
    }
}

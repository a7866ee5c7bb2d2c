// Stand-in for Unity (UnityEngine.SceneManagement): Scene and SceneManager. Loads happen at the next frame: the roots
// not kept by DontDestroyOnLoad are destroyed, the host places the scene's objects, then sceneLoaded fires.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }
    public enum LocalPhysicsMode { None = 0, Physics2D = 1, Physics3D = 2 }
    public enum UnloadSceneOptions { None = 0, UnloadAllEmbeddedSceneObjects = 1 }

    public struct LoadSceneParameters
    {
        public LoadSceneMode loadSceneMode { get; set; }
        public LocalPhysicsMode localPhysicsMode { get; set; }
        public LoadSceneParameters(LoadSceneMode mode) { loadSceneMode = mode; localPhysicsMode = LocalPhysicsMode.None; }
    }
    public struct CreateSceneParameters
    {
        public LocalPhysicsMode localPhysicsMode { get; set; }
        public CreateSceneParameters(LocalPhysicsMode physicsMode) { localPhysicsMode = physicsMode; }
    }

    internal sealed class SceneData
    {
        public int handle;
        public string name;
        public int buildIndex = -1;
        public bool loaded = true;
    }

    public struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        internal SceneData Data => SceneManager.Get(m_Handle);

        public int handle => m_Handle;
        public string name { get => Data?.name; set { var d = Data; if (d != null) d.name = value; } }
        /// <summary>
        /// In this stub the path is always built under Assets/Scenes from the scene's name, unlike
        /// Unity, which gives the scene asset's actual path.
        /// </summary>
        public string path => Data == null ? null : "Assets/Scenes/" + Data.name + ".unity";
        public int buildIndex => Data?.buildIndex ?? -1;
        public bool isLoaded => Data?.loaded ?? false;
        public bool IsValid() => Data != null;

        public GameObject[] GetRootGameObjects()
        {
            var list = new List<GameObject>();
            GetRootGameObjects(list);
            return list.ToArray();
        }
        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            var d = Data;
            if (d == null) return;
            foreach (var go in PlayerLoop.AllObjects)
                if (!go.m_Destroyed && go.transform.m_Parent == null && go.m_Scene == d) rootGameObjects.Add(go);
        }

        public static bool operator ==(Scene lhs, Scene rhs) => lhs.m_Handle == rhs.m_Handle;
        public static bool operator !=(Scene lhs, Scene rhs) => lhs.m_Handle != rhs.m_Handle;
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object other) => other is Scene s && s.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
        public override string ToString() => name ?? "(invalid scene)";
    }

    public static class SceneManager
    {
        static readonly Dictionary<int, SceneData> s_Scenes = new Dictionary<int, SceneData>();
        static readonly List<SceneData> s_Loaded = new List<SceneData>(); // without the DontDestroyOnLoad scene
        static SceneData s_Active, s_DontDestroy;
        static int s_NextHandle;
        static readonly List<string> s_Build = new List<string>();
        static IDictionary<string, Action> s_Placements = new Dictionary<string, Action>();
        static readonly List<Action> s_Pending = new List<Action>();

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        internal static SceneData Get(int handle) => handle != 0 && s_Scenes.TryGetValue(handle, out var d) ? d : null;

        internal static SceneData ActiveSceneData
        {
            get
            {
                if (s_Active == null || !s_Active.loaded)
                {
                    s_Active = s_Loaded.Count > 0 ? s_Loaded[0] : NewScene("Untitled", -1);
                }
                return s_Active;
            }
        }
        internal static SceneData DontDestroyScene
        {
            get
            {
                if (s_DontDestroy == null)
                {
                    s_DontDestroy = new SceneData { handle = ++s_NextHandle, name = "DontDestroyOnLoad" };
                    s_Scenes[s_DontDestroy.handle] = s_DontDestroy;
                }
                return s_DontDestroy;
            }
        }

        static SceneData NewScene(string name, int buildIndex)
        {
            var d = new SceneData { handle = ++s_NextHandle, name = name, buildIndex = buildIndex };
            s_Scenes[d.handle] = d;
            s_Loaded.Add(d);
            return d;
        }

        public static int sceneCountInBuildSettings => s_Build.Count;

        public static Scene GetActiveScene() => new Scene(ActiveSceneData.handle);
        public static Scene GetSceneByName(string name)
        {
            foreach (var d in s_Loaded) if (string.Equals(d.name, name, StringComparison.OrdinalIgnoreCase)) return new Scene(d.handle);
            return default;
        }
        public static Scene GetSceneByBuildIndex(int buildIndex)
        {
            foreach (var d in s_Loaded) if (d.buildIndex == buildIndex) return new Scene(d.handle);
            return default;
        }

        // ---- loading ------------------------------------------------------------------------------------------------
        internal static int BuildIndexOf(string name)
        {
            if (string.IsNullOrEmpty(name)) return -1;
            for (int i = 0; i < s_Build.Count; i++)
                if (string.Equals(s_Build[i], name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(System.IO.Path.GetFileNameWithoutExtension(name), s_Build[i], StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        /// <summary>
        /// Only the load mode is kept in this stub; localPhysicsMode is ignored, unlike Unity,
        /// which can give the loaded scene its own physics scene.
        /// </summary>
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneParameters parameters) => LoadSceneAsync(sceneName, parameters.loadSceneMode);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => LoadSceneAsync(sceneBuildIndex, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode)
        {
            if (sceneBuildIndex < 0 || sceneBuildIndex >= s_Build.Count)
            {
                Debug.LogError("Scene with build index: " + sceneBuildIndex + " couldn't be loaded because it has not been added to the build settings");
                return null;
            }
            return LoadSceneAsync(s_Build[sceneBuildIndex], mode);
        }
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            int index = BuildIndexOf(sceneName);
            if (index < 0)
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return null;
            }
            var op = new AsyncOperation(false);
            s_Pending.Add(() => LoadNow(index, mode, op));
            return op;
        }

        /// <summary>Loads a scene of the build list now: destroys the old scenes (Single), places the new one, fires sceneLoaded.</summary>
        internal static void LoadNow(int index, LoadSceneMode mode, AsyncOperation op, bool intoActive = false)
        {
            string name = s_Build[index];
            var old = s_Active;
            var previous = s_Active;
            var scene = intoActive ? ActiveSceneData : NewScene(name, index);
            if (mode == LoadSceneMode.Single && !intoActive)
            {
                s_Active = scene; // what the old scenes' OnDestroy creates lands in the new scene
                foreach (var d in s_Loaded.ToArray()) if (d != scene) Unload(d, keepDontSave: true);
            }
            s_Active = scene;
            if (s_Placements.TryGetValue(name, out var placement) && placement != null)
            {
                try { placement(); } catch (Exception e) { Debug.LogException(e); }
            }
            if (mode == LoadSceneMode.Additive && previous != null && previous.loaded) s_Active = previous;
            if (mode == LoadSceneMode.Single)
            {
                Time.LevelLoaded();
                if (old != null && old != s_Active) Notify(() => activeSceneChanged?.Invoke(new Scene(old.handle), new Scene(s_Active.handle)));
            }
            var handlers = sceneLoaded;
            if (handlers != null)
                foreach (UnityAction<Scene, LoadSceneMode> h in handlers.GetInvocationList())
                    Notify(() => h(new Scene(scene.handle), mode));
            op?.Complete();
        }

        static void Notify(Action a)
        {
            try { a(); } catch (Exception e) { Debug.LogException(e); }
        }

        static void Unload(SceneData d, bool keepDontSave)
        {
            foreach (var go in new List<GameObject>(PlayerLoop.AllObjects))
            {
                if (go.m_Destroyed || go.transform.m_Parent != null || go.m_Scene != d) continue;
                if (keepDontSave && (go.hideFlags & HideFlags.DontSave) == HideFlags.DontSave) { go.m_Scene = DontDestroyScene; continue; }
                PlayerLoop.DestroyNow(go);
            }
            d.loaded = false;
            s_Loaded.Remove(d);
            s_Scenes.Remove(d.handle);
            if (s_Active == d) s_Active = null;
            var handlers = sceneUnloaded;
            if (handlers != null)
                foreach (UnityAction<Scene> h in handlers.GetInvocationList())
                    Notify(() => h(new Scene(d.handle)));
        }

        public static Scene CreateScene(string sceneName) => CreateScene(sceneName, default);
        /// <summary>
        /// The parameters are ignored in this stub, so no local physics scene is created, unlike
        /// Unity.
        /// </summary>
        public static Scene CreateScene(string sceneName, CreateSceneParameters parameters)
        {
            foreach (var d in s_Loaded)
                if (d.name == sceneName) throw new ArgumentException("A scene with the name '" + sceneName + "' already exists.");
            return new Scene(NewScene(sceneName, -1).handle);
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go == null) throw new ArgumentException("Gameobject is null.");
            var d = scene.Data;
            if (d == null || !d.loaded) throw new ArgumentException("Scene to move to is invalid or not loaded.");
            if (go.transform.m_Parent != null) throw new ArgumentException("Gameobject is not a root in a scene");
            if (go.m_Scene == null) return;
            go.m_Scene = d;
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene) => UnloadSceneAsync(scene, UnloadSceneOptions.None);
        /// <summary>
        /// The options are ignored in this stub, unlike Unity, where UnloadAllEmbeddedSceneObjects
        /// also unloads the objects embedded in the scene.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(Scene scene, UnloadSceneOptions options)
        {
            var d = scene.Data;
            if (d == null || !d.loaded || d == s_DontDestroy) { Debug.LogError("Scene to unload is invalid"); return null; }
            if (s_Loaded.Count <= 1) { Debug.LogError("Unloading the last loaded scene " + d.name + ", is not supported."); return null; }
            var op = new AsyncOperation(false);
            s_Pending.Add(() => { if (d.loaded) Unload(d, keepDontSave: false); op.Complete(); });
            return op;
        }
        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));
        public static AsyncOperation UnloadSceneAsync(int sceneBuildIndex) => UnloadSceneAsync(GetSceneByBuildIndex(sceneBuildIndex));

        // ---- host side ------------------------------------------------------------------------------------------------
        /// <summary>Runs the loads and unloads asked for since the last frame.</summary>
        internal static void ProcessPending()
        {
            if (s_Pending.Count == 0) return;
            var work = s_Pending.ToArray();
            s_Pending.Clear();
            foreach (var a in work) a();
        }

        /// <summary>Boot: the first scene exists (active, empty) while the BeforeSceneLoad methods run.</summary>
        internal static void PrepareFirstScene(int index)
        {
            s_Active = NewScene(s_Build[index], index);
        }

        internal static void Reset(IDictionary<string, Action> placements)
        {
            s_Scenes.Clear(); s_Loaded.Clear(); s_Pending.Clear(); s_Build.Clear();
            s_Active = null; s_DontDestroy = null;
            sceneLoaded = null; sceneUnloaded = null; activeSceneChanged = null;
            s_Placements = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase);
            if (placements != null)
                foreach (var pair in placements) { s_Placements[pair.Key] = pair.Value; s_Build.Add(pair.Key); }
        }
    }
}

// Stand-in for Unity (not Unity's API): the host side, the part of the Unity player that the Player and the tests call.
// It boots the game assembly, knows the scenes and their placements, steps frames and reads the screen, the sounds,
// the view and the log.
// Each part of the stand-in hooks into the frame through the partial methods below, implemented in its own file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static partial class Host
    {
        // Boot() clears the world; each part clears its own state (implemented in the part's Host*.cs file).
        static partial void ResetInput();   // InputSystem: keys, mouse, text
        static partial void ResetUI();      // UIElements: panels, focus, scheduler
        static partial void ResetGUI();     // IMGUI: recorded text
        static partial void ResetPhysics(); // Physics: ignored pairs, simulation state
        static partial void ResetAssets();  // Resources cache, PlayerPrefs
        static partial void ResetAudio();   // Audio: the sounds started

        // The frame, in this order: InputBeginFrame, FixedUpdate + PhysicsStep (0..n times), UIFrame, Update,
        // coroutines, AnimationStep, LateUpdate, CameraRendering, GUIBegin + OnGUI + GUIEnd, end-of-frame destroys,
        // InputEndFrame.
        static partial void InputBeginFrame();
        static partial void PhysicsStep(float fixedDeltaTime);
        static partial void UIFrame();
        static partial void AnimationStep(float deltaTime);
        static partial void CameraRendering();
        static partial void GUIBegin();
        static partial void GUIEnd();
        static partial void InputEndFrame();

        // The screen as text: visible UI Toolkit text of every panel, then the IMGUI text of the last frame, then the
        // text of the TextMeshes in the camera's view.
        static partial void CollectUIText(List<string> lines);
        static partial void CollectGUIText(List<string> lines);
        static partial void CollectWorldText(List<string> lines);

        // ---- state -------------------------------------------------------------------------------------------------
        static readonly List<string> s_Log = new List<string>();

        /// <summary>Every line logged through Debug since Boot ("Error: ...", "Warning: ...", "Exception: ...").</summary>
        public static IReadOnlyList<string> Log => s_Log;
        /// <summary>Also write each log line to standard error.</summary>
        public static bool EchoLog { get; set; }
        /// <summary>Set by Application.Quit().</summary>
        public static bool QuitRequested { get; internal set; }
        /// <summary>Where Resources.Load looks: the Resources folder beside the game assembly.</summary>
        public static string ResourcesPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "Resources");
        /// <summary>The GameObjects of the loaded scenes (DontDestroyOnLoad included), in creation order.</summary>
        public static IReadOnlyList<GameObject> Objects => PlayerLoop.LiveObjects();
        /// <summary>The game assembly given to Boot.</summary>
        public static Assembly Game { get; private set; }

        internal static void AddLog(string line)
        {
            s_Log.Add(line);
            if (EchoLog) Console.Error.WriteLine(line);
        }

        // ---- boot ----------------------------------------------------------------------------------------------------
        /// <summary>Clears the world, runs the game's [RuntimeInitializeOnLoadMethod] methods in Unity's order and
        /// loads firstScene (its placement from scenes, then sceneLoaded), before AfterSceneLoad.</summary>
        public static void Boot(Assembly game, string firstScene, IDictionary<string, Action> scenes)
        {
            PlayerLoop.Reset();
            SceneManager.Reset(scenes);
            Time.Reset();
            Random.InitState(0);
            Screen.Reset();
            Cursor.Reset();
            Application.Reset();
            QuitRequested = false;
            ResetInput();
            ResetUI();
            ResetGUI();
            ResetPhysics();
            ResetAssets();
            ResetAudio();
            s_Log.Clear();
            Game = game;

            int index = SceneManager.BuildIndexOf(firstScene);
            if (index < 0) throw new ArgumentException("Host.Boot: scene '" + firstScene + "' is not among the scenes given.");
            SceneManager.PrepareFirstScene(index);
            var methods = RuntimeInitializeMethods(game);
            RunInitializers(methods, RuntimeInitializeLoadType.SubsystemRegistration);
            RunInitializers(methods, RuntimeInitializeLoadType.AfterAssembliesLoaded);
            RunInitializers(methods, RuntimeInitializeLoadType.BeforeSplashScreen);
            RunInitializers(methods, RuntimeInitializeLoadType.BeforeSceneLoad);
            SceneManager.LoadNow(index, LoadSceneMode.Single, null, intoActive: true);
            RunInitializers(methods, RuntimeInitializeLoadType.AfterSceneLoad);
        }

        static List<(MethodInfo method, RuntimeInitializeLoadType type)> RuntimeInitializeMethods(Assembly game)
        {
            var result = new List<(MethodInfo, RuntimeInitializeLoadType)>();
            if (game == null) return result;
            Type[] types;
            try { types = game.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (var type in types)
            {
                if (type.ContainsGenericParameters) continue;
                foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>(false);
                    if (a != null && m.GetParameters().Length == 0 && !m.ContainsGenericParameters) result.Add((m, a.loadType));
                }
            }
            return result;
        }

        static void RunInitializers(List<(MethodInfo method, RuntimeInitializeLoadType type)> methods, RuntimeInitializeLoadType type)
        {
            foreach (var (method, t) in methods)
                if (t == type) PlayerLoop.Call(null, method, null);
        }

        // ---- frames ----------------------------------------------------------------------------------------------------
        /// <summary>Runs count frames of 1/60 s.</summary>
        public static void Frame(int count = 1)
        {
            for (int i = 0; i < count; i++) OneFrame();
        }

        /// <summary>Runs frames until that much game time has passed (real time while timeScale is 0).</summary>
        public static void Wait(float seconds)
        {
            double elapsed = 0;
            for (int guard = 0; elapsed < seconds - 1e-6 && guard < 10_000_000; guard++)
            {
                OneFrame();
                elapsed += Time.timeScale > 0f ? Time.deltaTime : Time.unscaledDeltaTime;
            }
        }

        static void OneFrame()
        {
            Time.Advance();
            SceneManager.ProcessPending();
            InputBeginFrame();
            while (Time.BeginFixedStep())
            {
                try
                {
                    Coroutines.SetPhase(Coroutines.Phase.Fixed);
                    PlayerLoop.RunStarts();
                    PlayerLoop.Run(PlayerLoop.Phase.FixedUpdate);
                    Coroutines.FixedSteps++;
                    PhysicsStep(Time.fixedDeltaTime);
                    Coroutines.Run(Coroutines.Phase.Fixed);
                }
                finally { Time.EndFixedStep(); Coroutines.SetPhase(Coroutines.Phase.Update); }
            }
            UIFrame();
            PlayerLoop.RunStarts();
            PlayerLoop.Run(PlayerLoop.Phase.Update);
            Coroutines.Run(Coroutines.Phase.Update);
            AnimationStep(Time.deltaTime);
            PlayerLoop.Run(PlayerLoop.Phase.LateUpdate);
            CameraRendering();
            GUIBegin();
            PlayerLoop.Run(PlayerLoop.Phase.OnGUI);
            GUIEnd();
            Coroutines.Run(Coroutines.Phase.EndOfFrame);
            PlayerLoop.ProcessDestroys();
            InputEndFrame();
        }

        // ---- screen ---------------------------------------------------------------------------------------------------
        /// <summary>The screen as text: visible UI Toolkit text of every panel, then the IMGUI text of the last frame, then
        /// the text of the enabled TextMeshes in the screen camera's view.</summary>
        public static string ScreenText()
        {
            var lines = new List<string>();
            CollectUIText(lines);
            CollectGUIText(lines);
            CollectWorldText(lines);
            return string.Join("\n", lines);
        }

        /// <summary>The application gains or loses focus: Application.isFocused and OnApplicationFocus(bool) on every active script.</summary>
        public static void Focus(bool focused)
        {
            Application.SetFocus(focused);
            foreach (var go in PlayerLoop.LiveObjects())
            {
                if (!go.activeInHierarchy) continue;
                foreach (var c in go.m_Components.ToArray())
                    if (c is MonoBehaviour mb && mb.isActiveAndEnabled)
                    {
                        var m = PlayerLoop.FindMessage(mb.GetType(), "OnApplicationFocus", typeof(bool));
                        if (m != null) PlayerLoop.Call(mb, m, new object[] { focused });
                    }
            }
        }
    }
}

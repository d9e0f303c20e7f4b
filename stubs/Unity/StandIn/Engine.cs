// The stand-in's own host interface (not Unity's): boots the engine on the game's assembly, steps frames,
// and lets the Player and the tests drive input and read what the screen shows.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace StandIn
{
    public static partial class Engine
    {
        /// <summary>Simulated seconds per frame (before Time.timeScale).</summary>
        const float FrameStep = 1f / 30f;
        public static bool QuitRequested { get; internal set; }
        /// <summary>Every message Debug wrote, for tests to read.</summary>
        public static readonly List<string> Log = new List<string>();
        /// <summary>Where Debug writes besides Log; the Player points it at the console.</summary>
        public static Action<LogType, string> LogSink;

        /// <summary>Where PlayerPrefs and other saved files go (Application.persistentDataPath); tests point it at a temp folder.</summary>
        public static string PersistentDataPath
        {
            get => Application.persistentDataPath;
            set { Application.persistentDataPath = value; PlayerPrefs.Reset(); }
        }

        static Assembly[] game = new Assembly[0];
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<(UnityEngine.Object target, float time)> destroyQueue = new List<(UnityEngine.Object, float)>();
        static bool sceneRequested;
        static int creationCounter;

        /// <summary>Starts the engine on the game: RuntimeInitializeOnLoadMethods in Unity's order around the first scene.</summary>
        public static void Boot(params Assembly[] assemblies)
        {
            Shutdown();
            game = assemblies;
            RunInitializers(RuntimeInitializeLoadType.SubsystemRegistration);
            RunInitializers(RuntimeInitializeLoadType.AfterAssembliesLoaded);
            RunInitializers(RuntimeInitializeLoadType.BeforeSplashScreen);
            RunInitializers(RuntimeInitializeLoadType.BeforeSceneLoad);
            SceneManager.Activate();
            RunInitializers(RuntimeInitializeLoadType.AfterSceneLoad);
        }

        /// <summary>Destroys every object and resets time, input and the quit flag, so a test starts clean.</summary>
        public static void Shutdown()
        {
            foreach (GameObject go in objects.ToArray())
                if (go != null && go.transform.parent == null) DestroyNow(go);
            objects.Clear();
            behaviours.Clear();
            destroyQueue.Clear();
            sceneRequested = false;
            QuitRequested = false;
            Time.Reset();
            Coroutine.Reset();
            SceneManager.Reset();
            ResetInput();
            ResetModules();
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count && !QuitRequested; i++) Frame();
        }

        public static void Frame()
        {
            Time.Advance(FrameStep);
            worldDraws.Clear();
            BeginInput();
            foreach (MonoBehaviour b in Ordered())
                if (!b.started && b.isActiveAndEnabled) b.RunStart();
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time)
            {
                Time.BeginFixedStep();
                Broadcast("FixedUpdate");
            }
            Time.EndFixedSteps();
            Broadcast("Update");
            Coroutine.ResumeAll();
            Broadcast("LateUpdate");
            RunGui();
            EndInput();
            ProcessDestroys();
            if (sceneRequested) LoadScene();
        }

        /// <summary>What the screen shows: canvases and their graphics in draw order, the IMGUI of the frame,
        /// the main camera and the root objects.</summary>
        public static List<string> Screen()
        {
            var lines = new List<string>();
            ListScreen(lines);
            lines.Add("roots: " + string.Join(", ", RootObjects().Select(g => g.name)));
            return lines;
        }

        // Module hooks, written beside the modules that need them (input, UI, IMGUI, camera).
        static partial void BeginInput();
        static partial void EndInput();
        static partial void ResetInput();
        static partial void ResetModules();
        static partial void RunGui();
        static partial void ListScreen(List<string> lines);

        internal static IEnumerable<GameObject> AllObjects => objects;
        internal static IEnumerable<GameObject> RootObjects() =>
            objects.Where(g => g != null && g.transform.parent == null).OrderBy(g => g.rootOrder);

        internal static int NextCreation() => ++creationCounter;

        internal static void Register(GameObject go) => objects.Add(go);
        internal static void Unregister(GameObject go) => objects.Remove(go);
        internal static void Register(MonoBehaviour b) => behaviours.Add(b);
        internal static void Unregister(MonoBehaviour b) => behaviours.Remove(b);

        internal static void WriteLog(LogType type, string message)
        {
            Log.Add(message);
            LogSink?.Invoke(type, message);
        }

        static List<MonoBehaviour> Ordered() =>
            behaviours.OrderBy(b => b.executionOrder).ThenBy(b => b.creation).ToList();

        /// <summary>Sends a message to every started, active and enabled script, in execution order.</summary>
        internal static void Broadcast(string method)
        {
            foreach (MonoBehaviour b in Ordered())
                if (b.started && b.isActiveAndEnabled) b.SendNamed(method);
        }

        internal static void ScheduleDestroy(UnityEngine.Object target, float delay)
        {
            if ((object)target == null) return;
            destroyQueue.Add((target, Time.time + delay));
        }

        static void ProcessDestroys()
        {
            var due = destroyQueue.Where(d => d.time <= Time.time).ToList();
            foreach (var d in due) destroyQueue.Remove(d);
            foreach (var d in due) DestroyNow(d.target);
        }

        internal static void DestroyNow(UnityEngine.Object target)
        {
            if ((object)target == null || target.destroyed) return;
            if (target is Transform t) target = t.gameObject;
            target.DestroyInternal();
        }

        internal static void RequestScene() => sceneRequested = true;

        static void LoadScene()
        {
            sceneRequested = false;
            foreach (GameObject go in RootObjects().ToList())
                if (!go.keepOnLoad) DestroyNow(go);
            destroyQueue.RemoveAll(d => d.target == null);
            // As in Unity, the AfterSceneLoad methods ran after the first scene alone.
            SceneManager.Activate();
        }

        static void RunInitializers(RuntimeInitializeLoadType when)
        {
            foreach (Assembly assembly in game)
                foreach (Type type in assembly.GetTypes())
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var attribute = method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (attribute == null || attribute.loadType != when || type.ContainsGenericParameters) continue;
                        Invoke(() => method.Invoke(null, null));
                    }
        }

        /// <summary>Runs game code as Unity does: an exception is logged and the frame goes on.</summary>
        internal static void Invoke(Action action)
        {
            try { action(); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}

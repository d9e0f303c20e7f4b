// Stand-in for Unity's Debug, Application, scenes and script attributes: only the members this project calls.
using System;
using System.IO;
using StandIn;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static void Log(object message) => Engine.WriteLog(LogType.Log, message?.ToString());
        public static void LogWarning(object message) => Engine.WriteLog(LogType.Warning, message?.ToString());
        public static void LogError(object message) => Engine.WriteLog(LogType.Error, message?.ToString());
        public static void LogException(Exception exception) => Engine.WriteLog(LogType.Exception, exception.ToString());
    }

    public static class Application
    {
        /// <summary>
        /// Fixed to a folder under the current working directory, unlike Unity, which reports the
        /// data folder of the running build for each platform.
        /// </summary>
        public static string dataPath { get; } = Path.Combine(Directory.GetCurrentDirectory(), "VRopter_Data");
        /// <summary>
        /// Built the same way on every platform, unlike Unity, which picks a different folder for
        /// each platform.
        /// </summary>
        public static string persistentDataPath { get; internal set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "unity3d", "VRopter");
        /// <summary>
        /// Always true here, unlike Unity, which gives false in the editor outside Play mode.
        /// </summary>
        public static bool isPlaying => true;

        public static void Quit()
        {
            Engine.Broadcast("OnApplicationQuit");
            Engine.QuitRequested = true;
        }
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad = 0, BeforeSceneLoad = 1, AfterAssembliesLoaded = 2, BeforeSplashScreen = 3, SubsystemRegistration = 4 }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute() : this(RuntimeInitializeLoadType.AfterSceneLoad) { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        /// <summary>
        /// Takes a single type, unlike Unity's attribute, which also has constructors for two and
        /// three required types.
        /// </summary>
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string menuName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : Attribute
    {
        /// <summary>
        /// The text is dropped here, unlike Unity, which keeps it in a header field; the tooltip,
        /// range and min attributes below likewise drop values that Unity keeps in fields.
        /// </summary>
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class MinAttribute : Attribute
    {
        public MinAttribute(float min) { }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene { }

    /// <summary>
    /// LoadScene ignores its sceneName argument, unlike Unity, which loads the scene of that name.
    /// </summary>
    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>Loads at the end of the frame: every object not kept by DontDestroyOnLoad goes, then sceneLoaded is raised.</summary>
        public static void LoadScene(string sceneName) => Engine.RequestScene();

        /// <summary>
        /// Handlers always get a default Scene with no data, unlike Unity, which passes the scene
        /// that was loaded.
        /// </summary>
        internal static void Activate() => Engine.Invoke(() => sceneLoaded?.Invoke(default, LoadSceneMode.Single));

        internal static void Reset() => sceneLoaded = null;
    }
}

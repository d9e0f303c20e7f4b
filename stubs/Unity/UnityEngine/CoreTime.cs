// Stand-in for Unity's Time: simulated, each frame advancing by the engine's fixed frame step; only the members this project calls.
namespace UnityEngine
{
    public static class Time
    {
        static float frameTime, frameDelta, scale = 1f;
        static bool inFixedStep;

        public static float deltaTime => inFixedStep ? fixedDeltaTime : frameDelta;
        public static float time => inFixedStep ? fixedTime : frameTime;
        public static float unscaledDeltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static float fixedTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; private set; }

        public static float timeScale
        {
            get => scale;
            set => scale = Mathf.Max(0f, value);
        }

        internal static void Advance(float step)
        {
            frameCount++;
            unscaledDeltaTime = step;
            unscaledTime += step;
            // Advances by the simulated step, unlike Unity, which measures wall-clock time.
            realtimeSinceStartup += step;
            frameDelta = step * scale;
            frameTime += frameDelta;
        }

        internal static void BeginFixedStep()
        {
            fixedTime += fixedDeltaTime;
            inFixedStep = true;
        }

        internal static void EndFixedSteps() => inFixedStep = false;

        internal static void Reset()
        {
            frameTime = frameDelta = unscaledDeltaTime = unscaledTime = realtimeSinceStartup = fixedTime = 0f;
            frameCount = 0;
            scale = 1f;
            fixedDeltaTime = 0.02f;
            inFixedStep = false;
        }
    }
}

// Stand-in for Unity's Screen, Resolution, RefreshRate and Cursor (UnityEngine): only the members this project calls.
namespace UnityEngine
{
    public enum FullScreenMode
    {
        ExclusiveFullScreen,
        FullScreenWindow,
        MaximizedWindow,
        Windowed
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined
    }

    public struct RefreshRate
    {
        public uint numerator;
        public uint denominator;

        public double value => denominator == 0 ? 0.0 : numerator / (double)denominator;
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }

        public override string ToString() => $"{width} x {height} @ {refreshRateRatio.value}Hz";
    }

    // No window: the size is what SetResolution last set, on a 1920x1080 60 Hz desktop.
    public static class Screen
    {
        /// <summary>
        /// This is a fixed list, unlike Unity, which returns the modes the monitor reports.
        /// </summary>
        static readonly Resolution[] Available =
        {
            Mode(800, 600, 60), Mode(1024, 768, 60), Mode(1280, 720, 60), Mode(1280, 800, 60), Mode(1366, 768, 60),
            Mode(1600, 900, 60), Mode(1920, 1080, 60), Mode(1920, 1080, 144)
        };

        static RefreshRate rate = Hz(60);

        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; private set; } = FullScreenMode.FullScreenWindow;

        public static Resolution[] resolutions => (Resolution[])Available.Clone();

        // The desktop's mode while windowed, the screen's own in full screen.
        public static Resolution currentResolution =>
            fullScreenMode == FullScreenMode.Windowed || fullScreenMode == FullScreenMode.MaximizedWindow
                ? Mode(1920, 1080, 60)
                : new Resolution { width = width, height = height, refreshRateRatio = rate };

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode) =>
            SetResolution(width, height, fullscreenMode, Hz(60));

        /// <summary>
        /// The new size and mode take effect at once. In Unity, a resolution switch happens only
        /// when the current frame ends, so width and height there still give the old values until
        /// then.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, RefreshRate preferredRefreshRate)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
            rate = preferredRefreshRate;
        }

        static RefreshRate Hz(uint hz) => new RefreshRate { numerator = hz, denominator = 1 };

        static Resolution Mode(int w, int h, uint hz) => new Resolution { width = w, height = h, refreshRateRatio = Hz(hz) };
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}

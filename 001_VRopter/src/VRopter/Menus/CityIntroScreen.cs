using UnityEngine;
using UnityEngine.InputSystem;

namespace VRopter.Menus
{
    /// <summary>
    /// The intro played between a new user game and the city itself --
    /// city{n}_b.smk -- over the standard board. Escape, Enter or Space skips
    /// it; a clip that ends leaves the same way.
    /// </summary>
    public class CityIntroScreen : MenuScreen
    {
        /// <summary>The city that will load.</summary>
        public static int pendingCity;

        private IMovie movie;
        private UnityEngine.UI.RawImage screen;
        private int startFrame;
        private bool leaving;

        void Awake()
        {
            BuildPage(true);
            // Remembered so a key press on the frame that opened this screen isn't taken as a
            // skip.
            startFrame = Time.frameCount;

            // A muted source so the lib has a voice to score; the clip ships without sound.
            AudioSource voices = gameObject.AddComponent<AudioSource>();
            voices.spatialBlend = 0;
            voices.playOnAwake = false;

            // Opened without looping, so Finished can end the screen.
            movie = Movies.Open($"city{pendingCity}_b.smk", false, voices);
            Texture first = movie.Frame;
            if (first == null) return;

            // Centred on the 640x480 board at the clip's own shape, cornered on even
            // pixels.
            float scale = 640f / first.width;
            // A 320x200 clip scales by 2 to 400 high, giving top = 40 and a 400-pixel screen from 40
            // to 440.
            int height = (int)(first.height * scale);
            // The & applies after the subtraction, clearing the low bit so the top edge is even.
            int top = 240 - height / 2 & ~1;
            int bottom = (top + height) & ~1;
            screen = Movies.Screen("Intro", Page, 0, top, 640, bottom - top);
            Movies.Show(screen, movie);
        }

        void Update()
        {
            // Once leaving, the clip is no longer ticked and LoadCity is never called twice.
            if (leaving) return;
            movie.Tick(Time.unscaledDeltaTime);
            if (screen != null) Movies.Show(screen, movie);

            // A skip key, or the clip's end, both leave.
            Keyboard keyboard = Keyboard.current;
            // Checks for a later frame than Awake's, so the press that opened the screen can't
            // also skip it.
            bool pressed = keyboard != null && Time.frameCount > startFrame
                && (keyboard.escapeKey.wasPressedThisFrame || keyboard.enterKey.wasPressedThisFrame
                    || keyboard.numpadEnterKey.wasPressedThisFrame || keyboard.spaceKey.wasPressedThisFrame);
            if (movie.Finished || pressed)
            {
                leaving = true;
                GameFlow.LoadCity();
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Null when Awake never got as far as opening the clip.
            movie?.Dispose();
        }
    }
}

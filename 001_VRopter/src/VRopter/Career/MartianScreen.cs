using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using VRopter.UI;

namespace VRopter.Career
{
    // -- graduation recognition screen --------------------------------
    // Drawn over the game when the career's last city is won: the original
    // art with two text boxes and voice clips played on a fixed timetable.
    // Time stops and the cursor is freed while it shows; closing it restores
    // both.
    // Script rows are four ints: kind (0 text, 1 voice), delay in ms before
    // the row, side (0 left, 1 right, 2 none) and id.
    public class MartianScreen : MonoBehaviour
    {
        /// <summary>
        /// Each row waits for its delay after the previous row ran. Text and voice rows are paired
        /// with a 0 ms gap, so the line and its clip start together.
        /// </summary>
        static readonly int[] Script =
        {
            0, 4000, 0, 0, 1, 0,
            0, 0, 0, 4000, 1, 1, 1, 0, 1, 1, 0, 4000, 0, 2, 1, 0, 0, 2,
            0, 4000, 1, 3, 1, 0, 1, 3, 0, 4000, 0, 4, 1, 0, 0, 4, 0, 4000, 1, 5, 1, 0, 1, 5,
            0, 4000, 0, 6, 1, 0, 0, 6, 0, 4000, 1, 7, 1, 0, 1, 7, 0, 4000, 0, 8, 1, 0, 0, 8,
            0, 4000, 1, 9, 1, 0, 1, 9, 0, 4000, 0, 10, 1, 0, 0, 10, 0, 4000, 1, 11, 1, 0, 1, 11,
            0, 4000, 0, 12, 1, 0, 0, 12, 0, 4000, 0, 13, 1, 0, 0, 14, 0, 4000, 0, 14, 1, 0, 0, 16,
            0, 4000, 0, 15, 1, 0, 0, 18, 0, 4000, 1, 16, 1, 0, 1, 13, 0, 4000, 0, 17, 1, 0, 0, 14,
            0, 4000, 1, 18, 1, 0, 1, 15, 0, 4000, 0, 19, 1, 0, 0, 16,
            0, 150000, 0, 20, 1, 0, 0, 0, 0, 6000, 1, 21, 1, 0, 1, 1, 0, 6000,
            0, 22, 1, 0, 0, 2, 0, 6000, 1, 23, 1, 0, 1, 3, 0, 6000, 0, 24, 1, 0, 0, 4, 0, 6000,
            1, 25, 1, 0, 1, 5, 0, 6000, 0, 26, 1, 0, 0, 6, 0, 6000, 1, 27, 1, 0, 1, 7, 0, 6000,
            0, 28, 1, 0, 0, 8, 0, 6000, 1, 29, 1, 0, 1, 9, 0, 6000, 0, 30, 1, 0, 0, 10, 0, 6000,
            1, 31, 1, 0, 1, 11, 0, 6000, 0, 32, 1, 0, 0, 12, 0, 6000, 1, 33, 1, 0, 1, 13, 0, 6000,
            0, 34, 1, 0, 0, 14, 0, 6000, 1, 35, 1, 0, 1, 15
        };
        const int FirstString = 964;
        /// <summary>
        /// Closing is allowed only once step is above 16, that is, after the first 17 rows have
        /// run.
        /// </summary>
        const int CloseAfterStep = 16;   // after step 16, a click or key closes
        static readonly Color Ink = new Color32(0xE8, 0xE8, 0xE8, 255);
        // Fade in from black over the art.
        const float FadeSeconds = 1f;
        readonly TMPro.TextMeshProUGUI[] boxes = new TMPro.TextMeshProUGUI[2];
        Image fade;
        AudioSource voice;
        float savedTimeScale = 1f, sinceStep, shownFor;
        int step;

        public static bool IsOpen { get; private set; }

        // Opens the screen whenever the career is finished.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            IsOpen = false;
            CareerEvents.CareerFinished -= Show;
            CareerEvents.CareerFinished += Show;
        }

        public static void Show()
        {
            // A second CareerFinished while the screen is up is ignored.
            if (IsOpen) return;
            new GameObject("Martian Screen").AddComponent<MartianScreen>();
        }

        void Awake()
        {
            IsOpen = true;
            // Black backdrop over the whole canvas.
            CockpitHud.CreateCanvas(gameObject, 300);
            var backdrop = new GameObject("Back",
                typeof(RectTransform)).transform as RectTransform;
            backdrop.SetParent(transform, false);
            backdrop.anchorMin = Vector2.zero;
            backdrop.anchorMax = Vector2.one;
            backdrop.offsetMin = backdrop.offsetMax = Vector2.zero;
            backdrop.gameObject.AddComponent<Image>().color = Color.black;
            // The art page, centred and scaled to fill the height.
            var art = OriginalArt.Load("martian");
            var pageObject = new GameObject("Page",
                typeof(RectTransform));
            var page = pageObject.transform as RectTransform;
            page.SetParent(transform, false);
            page.anchorMin = page.anchorMax = new Vector2(0.5f, 0.5f);
            page.pivot = new Vector2(0.5f, 0.5f);
            page.sizeDelta = new Vector2(art.width, art.height);
            // Scales the page so the art is 1080 units tall whatever its pixel height; a 480-pixel
            // art is scaled by 2.25.
            page.localScale = Vector3.one * (1080f / art.height);
            HudUi.Page(art, page, 0f, 0f);
            // Two message boxes side by side below the art.
            boxes[0] = Box("Left", page, 30, 340, 242, 138);
            boxes[1] = Box("Right", page, 352, 340, 258, 138);
            // The fade rect is created after the text boxes, so it draws over them while fading
            // in.
            fade = HudUi.Rect("Fade", page, Color.black, 0,0,
                art.width, art.height);
            voice = gameObject.AddComponent<AudioSource>();
            voice.spatialBlend = 0f;
            // The voice must keep playing while time is stopped for the screen.
            voice.ignoreListenerPause = true;
            // The previous time scale is saved so Close can put back whatever was running, not
            // always 1.
            savedTimeScale = Time.timeScale;
            Time.timeScale = 0f;
            CursorCapture.Menu(true);
        }

        static TMPro.TextMeshProUGUI Box(string name, Transform page,
            float x, float y, float w, float h)
        {
            var text = HudUi.Text(name, page, x, y, w, h, 16f, Ink,
                TMPro.TextAlignmentOptions.Center);
            text.textWrappingMode = TMPro.TextWrappingModes.Normal;
            return text;
        }

        void Update()
        {
            // Unscaled time is used because timeScale is 0 while the screen is open.
            float dt = Time.unscaledDeltaTime;
            shownFor += dt;
            // Alpha falls from 1 to 0 over FadeSeconds; at 0.5 s the black cover is half
            // transparent.
            fade.color = new Color(0, 0, 0,
                1f - Mathf.Clamp01(shownFor / FadeSeconds));
            sinceStep += dt;
            // Run every row whose delay has passed, in real time.
            while (step * 4 < Script.Length
                   && sinceStep * 1000f >= Script[step * 4 + 1])
            {
                // Only the row's delay is subtracted, keeping the leftover, so rows stay on the
                // timetable even after a long frame. One frame can run several rows.
                sinceStep -= Script[step * 4 + 1] / 1000f;
                Run(Script[step * 4], Script[step * 4+ 2], Script[step * 4 + 3]);
                step++;
            }
            if (step > CloseAfterStep && CloseRequested()) Close();
        }

        void Run(int kind, int side, int id)
        {
            if (kind == 0)
            {
                // Text: both boxes clear, then the row's side shows its line.
                boxes[0].text = boxes[1].text = "";
                // Side 2 leaves both boxes empty.
                if (side < 2)
                    boxes[side].text = GameStrings.Get(FirstString + id, "");
            }
            else
            {
                // Voice: al01.wav, al02.wav, ... by id.
                var clip = AudioPlayer.GetClip($"al{id + 1:00}.wav");
                if (clip != null) voice.PlayOneShot(clip);
            }
        }

        static bool CloseRequested()
        {
            var mouse = Mouse.current;
            if (mouse != null && (mouse.leftButton.wasPressedThisFrame
                || mouse.rightButton.wasPressedThisFrame)) return true;
            var keyboard = Keyboard.current;
            return keyboard != null && keyboard.anyKey.wasPressedThisFrame;
        }

        void Close()
        {
            // Time and the cursor are restored before the object goes away.
            Time.timeScale = savedTimeScale;
            CursorCapture.Menu(false);
            Destroy(gameObject);
        }

        void OnDestroy() => IsOpen = false;
    }
}

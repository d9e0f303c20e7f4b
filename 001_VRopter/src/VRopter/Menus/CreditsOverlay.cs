using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.UI;
using VRopter.UI;

namespace VRopter.Menus
{
    /// <summary>
    /// credit.smk played behind the roll overlay, and the staff list climbs
    /// over it inside a clipped column; any button closes it.
    /// </summary>
    public class CreditsOverlay : MonoBehaviour
    {
        // The crawl's strings are 600..607, run together and split into lines.
        const int FirstString = 600;
        const int LastString = 607;

        // Text column, board x.
        const int TextX = 60, TextRight = 400;

        // The clipped area in board coordinates (top-left origin).
        const int ClipTop = 50, ClipBottom = 402;

        // Lines start at the clip's bottom edge; the top line leaves at ScrollTop.
        const int ScrollTop = 22, StartY = 402;
        const int LineStep = 28;

        // Two pixels a tick, thirty ticks a second.
        const int StepPixels = 2;
        const float TicksPerSecond = 30f;

        const float FontSize = 22f;
        static readonly Color32 HeadingColor = new Color32(42, 16, 14, 255);
        static readonly Color32 NameColor = new Color32(80, 22, 24, 255);

        struct Line { public string text; public Color32 color; }
        readonly List<Line> lines = new List<Line>();
        readonly List<TextMeshProUGUI> pool = new List<TextMeshProUGUI>();

        RectTransform clip;
        IMovie backdrop;
        RawImage screen;
        System.IDisposable buttonWatch;
        bool closeRequested;
        System.Action closed;

        int firstLine, scrollY = StartY;
        float tickTime;

        public static CreditsOverlay Open(RectTransform parent, System.Action closed)
        {
            RectTransform root = HudUi.Node("Credits", parent, 0, 0, 640, 480);
            var overlay = root.gameObject.AddComponent<CreditsOverlay>();
            overlay.closed = closed;
            overlay.Build(root);
            return overlay;
        }

        void Build(RectTransform root)
        {
            // Opened looping, so the backdrop runs for as long as the crawl stays open.
            backdrop = Movies.Open("credit.smk", true, null);
            screen = Movies.Screen("Backdrop", root, 0, 0, 640, 480);
            Movies.Show(screen, backdrop);

            // The menu behind the overlay must not answer the same click for itself.
            HudUi.Rect("Blocker", root, Color.clear, 0, 0, 640, 480).raycastTarget = true;

            clip = HudUi.Node("Crawl", root, TextX, ClipTop, TextRight - TextX, ClipBottom - ClipTop);
            clip.gameObject.AddComponent<RectMask2D>();

            string text = "";
            // Strings are joined with nothing between them, so each one has to end in its own line
            // break for lines to split cleanly.
            for (int id = FirstString; id <= LastString; id++) text += GameStrings.Get(id, "");
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                // Blank lines are dropped, so they leave no gap in the crawl.
                if (line.Length == 0) continue;
                // The first character is a marker; 178 marks a heading.
                lines.Add(new Line { text = line.Substring(1), color = line[0] == 178 ? HeadingColor : NameColor });
            }

            // Watch the buttons, so observing one doesn't steal it from the menu.
            buttonWatch = InputSystem.onAnyButtonPress.Call(
                _ => { closeRequested = true; });
            // Places the first lines before the first tick, so the column isn't empty for a frame.
            Layout();
        }

        void Update()
        {
            // Closes from Update rather than from the input callback, so the object is destroyed
            // outside input processing.
            if (closeRequested) { Close(); return; }

            backdrop.Tick(Time.unscaledDeltaTime);
            Movies.Show(screen, backdrop);

            tickTime += Time.unscaledDeltaTime;
            bool moved = false;
            // Catches up on every whole tick that has passed, so a slow frame scrolls further
            // rather than slowing the crawl.
            while (tickTime >= 1f / TicksPerSecond)
            {
                tickTime -= 1f / TicksPerSecond;
                Step();
                moved = true;
            }
            if (moved) Layout();

            void Step()
            {
                if (lines.Count == 0) return;
                int before = scrollY;
                scrollY -= StepPixels;
                // The top line hasn't reached ScrollTop yet; nothing shifts.
                if (scrollY > ScrollTop) return;

                // Hand the lost pixels to the new top line, so there's no held frame
                // with the departing line already gone.
                scrollY = before + LineStep - StepPixels;
                firstLine++;
                // After the last line leaves, the crawl restarts from the bottom.
                if (firstLine >= lines.Count) { firstLine = 0; scrollY = StartY; }
            }
        }

        void Layout()
        {
            int count = 0;
            // Only lines whose top is above the clip's bottom edge get a text; the mask hides
            // whatever sticks out.
            for (int i = firstLine, y = scrollY; i < lines.Count && y < ClipBottom; i++, y += LineStep)
            {
                // The pool only grows and reuses texts, so a steady crawl creates nothing once
                // it's warm.
                if (count == pool.Count)
                    pool.Add(HudUi.Text("Line", clip, 0, 0, TextRight - TextX, LineStep,
                        FontSize, NameColor, TextAlignmentOptions.TopLeft));
                TextMeshProUGUI text = pool[count];
                text.gameObject.SetActive(true);
                HudUi.Place(text.rectTransform, 0, y - ClipTop, TextRight - TextX, LineStep);
                // Assigned only on change, so TMPro doesn't rebuild the mesh every tick.
                if (text.text != lines[i].text) text.text = lines[i].text;
                text.color = lines[i].color;
                count++;
            }
            for (int i = count; i < pool.Count; i++) pool[i].gameObject.SetActive(false);
        }

        void Close()
        {
            System.Action onClosed = closed;
            // Cleared first, so the callback runs at most once even if Close ran again.
            closed = null;
            Destroy(gameObject);
            // Invoked after Destroy is queued, so the callback can open another screen without
            // this one still answering input.
            onClosed?.Invoke();
        }

        void OnDestroy()
        {
            // Stops the any-button subscription, which would otherwise outlive the overlay.
            buttonWatch?.Dispose();
            buttonWatch = null;
            backdrop?.Dispose();
        }
    }
}

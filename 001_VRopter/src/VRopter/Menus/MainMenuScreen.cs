/*
 * Runs the main menu page. Awake lays out the looping sky movie, the art panels and, for each of
 * the five items, an LED image, an arrow image, a label and a pointer hit area, then paints the
 * first selection. Pointer hover and keyboard keys both go through Select, which repaints every
 * item, and clicks or Enter go through Activate, which hands off to the menu scene or quits.
 * Update advances the sky, counts idle time and opens a credits overlay once the limit passes; the
 * overlay's close callback resets that count and marks the frame.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;
using VRopter.UI;

namespace VRopter.Menus
{
    /// <summary>
    /// The main menu: the sky movie plays full screen behind the five menu items.
    /// Lit LED art comes from main4's second column and arrows from main5. The menuback loop
    /// plays throughout. After 300s idle the credits overlay opens.
    /// The sky keeps playing while the options overlay is up.
    /// </summary>
    public class MainMenuScreen : MenuScreen
    {
        const int PanelX = 2, PanelY = 29;    // main1 at its native size over the movie
        /// <summary>
        /// Label rows start TextY below the panel top and step TextStride apart: item 2's label
        /// sits at y 29 + 42 + 128 = 199.
        /// </summary>
        const int TextX = 116, TextY = 42, TextStride = 64;
        /// <summary>
        /// Hit areas run from HitLeft to HitRight in panel coordinates, so each is 364 wide and
        /// starts at page x 32.
        /// </summary>
        const int HitLeft = 30, HitRight = 394;
        const float AttractSeconds = 300f;
        static readonly string[] Items = { "New Career Game", "Open Career Game", "New User Game", "Open User Game", "Quit" };
        /// <summary>
        /// LedY, LedSource, ArrowY and ArrowSource are indexed like Items: y offsets within the
        /// panel and the unlit source rectangles in the art pages.
        /// </summary>
        static readonly int[] LedY = { 31, 87, 151, 215, 279 };
        static readonly RectInt[] LedSource =
        {
            new RectInt(0, 0, 60, 56), new RectInt(0, 56, 60, 64), new RectInt(0, 120, 60, 64),
            new RectInt(0, 184, 60, 64), new RectInt(0, 248, 60, 64)
        };
        static readonly int[] ArrowY = { 35, 100, 164, 227, 289 };
        static readonly RectInt[] ArrowSource =
        {
            new RectInt(0, 0, 39, 65), new RectInt(0, 65, 39, 64), new RectInt(0, 129, 39, 63),
            new RectInt(0, 192, 39, 62), new RectInt(0, 254, 39, 43)
        };
        ArtPage ledArt, arrowArt;
        readonly Image[] leds = new Image[Items.Length];
        readonly Image[] arrows = new Image[Items.Length];
        readonly TextMeshProUGUI[] labels = new TextMeshProUGUI[Items.Length];
        AudioSource music;
        IMovie sky;
        RawImage skyScreen;
        CreditsOverlay credits;
        float idleTime;
        int selected, creditsClosedFrame = -1;

        void Awake()
        {
            BuildPage();
            sky = Movies.Open("menusky.smk", loop: true);
            // The sky screen is built before the art panels so they draw over it, and it covers
            // the whole page.
            skyScreen = Movies.Screen("Sky", Page, 0, 0, MenuScreen.PageWidth, MenuScreen.PageHeight);
            Movies.Show(skyScreen, sky);

            // The background panels from main2 and main3, with main1 on top.
            HudUi.Page(OriginalArt.Load("main2"), Page, 289, 0);
            HudUi.Page(OriginalArt.Load("main3"), Page, 427, 315);
            HudUi.Page(OriginalArt.Load("main1"), Page, PanelX, PanelY);

            ledArt = OriginalArt.Load("main4");
            arrowArt = OriginalArt.Load("main5");
            for (int i = 0; i < Items.Length; i++)
            {
                int index = i;
                // Sprites start as a 1x1 placeholder; Select(0, false) at the end of Awake swaps
                // in the real cells.
                leds[i] = HudUi.Image("LED " + i, Page, ledArt.Sprite(0, 0, 1, 1), 336, PanelY + LedY[i], LedSource[i].width, LedSource[i].height);
                arrows[i] = HudUi.Image("Arrow " + i, Page, arrowArt.Sprite(0, 0, 1, 1), 35, PanelY + ArrowY[i], ArrowSource[i].width, ArrowSource[i].height);
                labels[i] = HudUi.Text("Item " + i, Page, TextX + 2, PanelY + TextY + TextStride * i, 240, 30, 24, MenuInk, TextAlignmentOptions.MidlineLeft);
                labels[i].text = Items[i];

                var area = HudUi.Area("Item hit " + i, Page, PanelX + HitLeft, PanelY + TextY + TextStride * i - 4, HitRight - HitLeft, 34);
                // index is a per-iteration copy, so each lambda keeps its own item.
                area.hover = inside => { if (inside && !OptionsMenu.BlocksMenu) Select(index, true); };
                area.up = (p, b) =>
                {
                    // Only a left release with the pointer still inside activates, so a press
                    // dragged off the item does nothing.
                    if (b == PointerEventData.InputButton.Left && area.Inside && !OptionsMenu.BlocksMenu) Activate(index);
                };
            }

            new MenuButton(BuildScreenCorner(100, 28), OriginalArt.Load("button"), 100, 28, 0, 0, "Options", OptionsMenu.Show);
            // Passing false bypasses Select's early return even though selected is already 0, so
            // every label, LED and arrow is painted once.
            Select(0, false);
            music = Sound("menuback.wav", loop: true);
        }

        void Select(int index, bool sound)
        {
            // A repeat of the current item with sound is ignored, so hovering over the lit item
            // gives no click per event; calls without sound always repaint.
            if (index == selected && sound) return;
            selected = index;
            for (int i = 0; i < Items.Length; i++)
            {
                bool lit = i == selected;
                labels[i].color = lit ? MenuInkLit : MenuInk;
                RectInt led = LedSource[i], arrow = ArrowSource[i];
                // Lit cells sit one cell width to the right in the art: for item 2 the LED source
                // becomes (60, 120, 60, 64) and the arrow source (39, 129, 39, 63).
                leds[i].sprite = ledArt.Sprite(led.x + (lit ? 60 : 0), led.y, led.width, led.height);
                arrows[i].sprite = arrowArt.Sprite(arrow.x + (lit ? 39 : 0), arrow.y, arrow.width, arrow.height);
            }
            if (sound) Sound("menu.wav");
        }

        void Activate(int index)
        {
            // Lights the chosen item silently before handing off.
            Select(index, false);
            switch (index)
            {
                case 0: MenuScene.Instance.ShowCareerSelect(true); break;
                case 1: MenuScene.Instance.ShowFilePicker(FilePickerKind.OpenCareer); break;
                case 2: MenuScene.Instance.ShowFilePicker(FilePickerKind.NewUser); break;
                case 3: MenuScene.Instance.ShowFilePicker(FilePickerKind.OpenUser); break;
                // Index 4 and any other value fall through to quitting.
                default: GameFlow.Quit(); break;
            }
        }

        void Update()
        {
            // While credits are open nothing here runs, so the sky stays on its last shown frame.
            if (credits != null) return;
            if (OptionsMenu.BlocksMenu)
            {
                sky.Tick(Time.unscaledDeltaTime);
                Movies.Show(skyScreen, sky);
                // Holding the idle count at zero while options are up keeps the credits from
                // opening behind them.
                idleTime = 0f;
                return;
            }
            // Any key, click or pointer move is activity and restarts the idle wait.
            Keyboard keys = Keyboard.current;
            Mouse pointer = Mouse.current;
            bool active = keys != null && keys.anyKey.isPressed
                || pointer != null && (pointer.leftButton.isPressed || pointer.delta.ReadValue() != Vector2.zero);
            // With no input at 60 frames a second, idleTime passes 300 after roughly 18,000
            // frames.
            idleTime = active ? 0f : idleTime + Time.unscaledDeltaTime;
            if (idleTime > AttractSeconds)
            {
                // Once credits is set, Update returns at its first line until CloseCredits clears
                // it.
                credits = CreditsOverlay.Open(Page, CloseCredits);
                return;
            }
            sky.Tick(Time.unscaledDeltaTime);
            Movies.Show(skyScreen, sky);

            var keyboard = Keyboard.current;
            if (keyboard == null) return;
            // Eat the key press that closed the credits.
            if (Time.frameCount <= creditsClosedFrame + 1) return;
            // Down and Page Down wrap from the last item to the first, (4 + 1) % 5 = 0, and Up
            // wraps the other way, (0 + 5 - 1) % 5 = 4, while Page Up stops at the first item.
            if (keyboard.downArrowKey.wasPressedThisFrame || keyboard.pageDownKey.wasPressedThisFrame)
                Select((selected + 1) % Items.Length, true);
            else if (keyboard.upArrowKey.wasPressedThisFrame)
                Select((selected + Items.Length - 1) % Items.Length, true);
            else if (keyboard.pageUpKey.wasPressedThisFrame && selected > 0)
                Select(selected - 1, true);
            else if (keyboard.homeKey.wasPressedThisFrame)
                Select(0, true);
            else if (keyboard.endKey.wasPressedThisFrame)
                Select(Items.Length - 1, true);
            else if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)
                Activate(selected);
            else if (keyboard.escapeKey.wasPressedThisFrame)
                OptionsMenu.Show();
            else
                SelectByMnemonic(keyboard);
        }

        // The first letter of a label selects its item.
        void SelectByMnemonic(Keyboard keyboard)
        {
            // Relies on Key.A through Key.Z being consecutive; the first pressed letter matching a
            // label wins and items are scanned in order, so N selects New Career Game rather than
            // New User Game.
            for (Key key = Key.A; key <= Key.Z; key++)
            {
                if (!keyboard[key].wasPressedThisFrame) continue;
                char letter = (char)('A' + (key - Key.A));
                for (int i = 0; i < Items.Length; i++)
                    if (char.ToUpperInvariant(Items[i][0]) == letter) { Select(i, true); return; }
            }
        }

        void CloseCredits()
        {
            credits = null;
            idleTime = 0f; // resume attraction only after another 300s
            // Recording the frame lets Update skip the key press that closed the credits.
            creditsClosedFrame = Time.frameCount;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Disposes the movie after the base drops its scale subscription.
            sky?.Dispose();
        }
    }
}

/*
 * Builds an in-game options panel on its own canvas, keeps it hidden, and toggles it with Esc from
 * Update. While it is open, time scale is 0 and the previous scale comes back on close. A main
 * page holds a scrolling settings list and a column of buttons; the Controls, Resolution,
 * Graphics, Character and City Settings pages each replace it when shown. Update sends the
 * keyboard to whichever page or number box is active. Displays are repainted by lists of refresh
 * closures, run after changes and whenever a subscribed settings event fires. The reload, leave
 * and Save As prompts are drawn with IMGUI in OnGUI.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;
using VRopter.Hangar;
using VRopter.HelicopterControls;
using VRopter.Menus;
using VRopter.People;
using VRopter.Traffic;
using VRopter.World;

namespace VRopter.UI {
    /// <summary>
    /// The options panel, drawn in menu4. It opens on Esc during a session, pauses the game
    /// while it is open, and holds the settings list plus the Controls, Resolution, Graphics,
    /// Character and City Settings pages.
    /// </summary>
    public class OptionsMenu : MonoBehaviour {
        /// <summary>True while the panel is on screen.</summary>
        public static bool IsOpen { get; private set; }

        /// <summary>True while the panel is open and during the frame it closed, so the Esc
        /// that closed it is not taken again by another screen in that same frame.</summary>
        public static bool BlocksMenu => IsOpen || Time.frameCount <= closedFrame;

        /// <summary>Opens the panel from outside, such as the New City screen's Options button.
        /// Does nothing when it is already open or could not be built.</summary>
        public static void Show() {
            // instance is set in Awake, so this does nothing when Install built no panel
            // (GameFiles.Valid false), as well as when the panel is already up.
            if (instance != null && !IsOpen) instance.Open();
        }

        /// <summary>
        /// The runtime calls this once at startup, after the first scene has loaded; the statics
        /// are reset before anything else so IsOpen and BlocksMenu start false.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        public static void Install() {
            IsOpen = false;
            closedFrame = -1;
            // Without valid game files no panel is created, and Show then has no instance to open.
            if (!GameFiles.Valid) return;
            // Creates the one panel object only when none exists; Awake on the new component does
            // all the building.
            if (FindAnyObjectByType<OptionsMenu>() == null)
                new GameObject("Options Menu").AddComponent<OptionsMenu>();
        }

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this component, so a
        /// second, dying instance cannot null out the live one.
        /// </summary>
        static OptionsMenu instance;
        /// <summary>
        /// -1 means no close has happened, so BlocksMenu reduces to IsOpen; Close stores the
        /// current frame so the check holds for that frame only.
        /// </summary>
        static int closedFrame = -1;

        static readonly Color Ink = new Color(0.08f, 0.08f, 0.1f);
        static readonly Color TitleInk = new Color(0.86f, 0.9f, 1f);

        RectTransform root, optionsPage;
        TextMeshProUGUI title;
        RectTransform content;
        RectTransform barThumb;
        float contentHeight, scroll;          // how tall the list is, and how far down it has been dragged
        /// <summary>
        /// Art pages loaded in Awake and shared by every page: check boxes, 100x28 buttons, slider
        /// tracks and thumbs. trackArt and thumbArt, turned upright, also form every scrollbar.
        /// </summary>
        ArtPage checkArt, buttonArt, trackArt, thumbArt;

        /// <summary>The number box the player is typing into, if any.</summary>
        sealed class NumberField {
            /// <summary>
            /// get and set are bound to one setting; the slider and the typed number both go
            /// through set, so both reach the same property.
            /// </summary>
            public Func<int> get;
            public Action<int> set;
            /// <summary>
            /// The digits typed so far; ShowSlider's refresher draws them with a trailing
            /// underscore while this field is the one held in typing.
            /// </summary>
            public string typed;
        }

        /// <summary>
        /// While non-null, Update hands the keyboard to TypeNumber before any page sees it. Cleared
        /// by Esc, Enter, a press on any slider track, or Close.
        /// </summary>
        NumberField typing;
        /// <summary>
        /// Captured in Open and restored in Close, so whatever scale was running before the panel
        /// came up returns afterwards.
        /// </summary>
        float savedTimeScale = 1f;
        /// <summary>
        /// Bound to the IMGUI text field in OnGUI and prefilled by BeginSaveAs.
        /// </summary>
        string saveName = "";
        /// <summary>
        /// Repaints for the settings list, the graphics list, the Character and Resolution note
        /// lines and every button made by BuildButton, including those on sub-pages and the confirm
        /// box. Run on Open, on page switches and whenever a Subscribe'd event fires.
        /// </summary>
        readonly List<Action> refreshers = new List<Action>();
        /// <summary>
        /// Removers for handlers added to static events; OnDestroy runs them all so the events
        /// never call into a destroyed panel.
        /// </summary>
        readonly List<Action> unsubscribe = new List<Action>();
        /// <summary>
        /// Frame on which Open ran; Update ignores Esc on that frame so the same press does not
        /// close the panel again.
        /// </summary>
        int openedFrame = -1;

        /// <summary>
        /// Thumb positions indexed by (int)HudSettings.Smoke: style 0 at the start, style 1 at the
        /// end, style 2 in the middle, matching the setter in BuildSettings.
        /// </summary>
        static readonly float[] SmokeStops = { 0f, 1f, 0.5f };

        // The settings list on the left of the panel.
        const float ViewX = 55f, ViewY = 88f, ViewWidth = 252f, ViewHeight = 252f;

        // The scrollbar beside it, and the part of the track the thumb travels.
        const float BarX = 312f;
        /// <summary>
        /// The stretch of the track art, in its own pixels, that maps to 0..1 for every slider and
        /// scrollbar. InverseLerp clamps, so a press at x 10 gives 0, at 95.5 gives 0.5, and
        /// anything past 169 gives 1.
        /// </summary>
        const float GrooveLeft = 22f, GrooveRight = 169f;
        const float RowIndent = 12f;
        /// <summary>
        /// Pixels moved per wheel event on every scrolling list; only the sign of the wheel value
        /// is used, so a fast spin and a single notch move the same distance.
        /// </summary>
        const float WheelStep = 36f;

        // -- Controls page ----------------------------------------------------------

        // The three binding columns: key, alternative key and gamepad.
        static readonly float[] SlotX = { 154f, 228f, 302f };
        /// <summary>
        /// With columns at 154, 228 and 302 and this width, the three slot cells sit side by side
        /// with a 4 px gap between them.
        /// </summary>
        const float SlotWidth = 70f;
        static readonly Color SlotFill = new Color(1.0f, 1.0f, 1.0f, 0.3f);
        static readonly Color SlotHover = new Color(1.0f, 1.0f, 1.0f, 0.5f);
        /// <summary>
        /// Also reused as the highlight for the selected resolution row, the current figure row and
        /// a held stepper arrow.
        /// </summary>
        static readonly Color SlotListening = new Color(1.0f, 0.85f, 0.3f, 0.75f);
        static readonly Color FixedInk = new Color(0.08f, 0.08f, 0.1f, 0.6f);
        const float TabsY = 92f;
        const float HeaderY = 124f;
        const float ListX = 55f, ListY = 142f, ListWidth = 375f, ListHeight = 176f;
        const float ListBarX = 432f;
        const float NoticeY = 320f;
        /// <summary>
        /// Each binding row is 18 px; slot fills and hit areas are 16 px starting 1 px down,
        /// leaving a gap between rows.
        /// </summary>
        const float RowHeight = 18f;
        const float LabelX = 5f, LabelWidth = 147f;
        const string Hint = "Click a key to change it. Esc cancels, Delete clears.";

        RectTransform controlsPage;
        RectTransform controlsContent;
        RectTransform controlsThumb;
        RectTransform controlsBar;
        TextMeshProUGUI notice;        // the hint, or what the last change did
        float controlsHeight, controlsScroll;
        OriginalInput.Section controlsSection;
        OriginalInput.Entry listenEntry;    // the row whose key is being captured
        /// <summary>
        /// 0 is the key, 1 the alternative key and 2 the gamepad column; it is only read while
        /// listenEntry is non-null.
        /// </summary>
        int listenSlot;
        int listenFrame;                    // so the click that started it is not also a key
        /// <summary>
        /// A modifier pressed on its own during capture; it is bound only if it is released before
        /// any other key is pressed.
        /// </summary>
        KeyControl pendingModifier;
        /// <summary>
        /// Filled by BuildSlot and cleared by RebuildRows, so it always matches the slot cells that
        /// currently exist.
        /// </summary>
        readonly List<Action> slotRefreshers = new List<Action>();

        // -- Resolution page --------------------------------------------------------

        const float ResListX = 55f, ResListY = 112f, ResListWidth = 205f, ResListHeight = 192f;
        const float ResBarX = 266f;
        const float ResRowHeight = 16f;
        const float ResColumnX = 310f;
        const float ResColumnY = 92f;
        const float ResRadioStep = 34f;
        /// <summary>
        /// After Apply, RevertResolution runs by itself once this many unscaled seconds pass
        /// without Keep.
        /// </summary>
        const float ResConfirmSeconds = 15f;
        const string ResHint = "Pick a size and a display mode, then Apply.";

        /// <summary>
        /// The order sets the radio order top to bottom and doubles as the lookup table for
        /// ResModeName. MaximizedWindow is not listed; NormaliseMode folds it into Windowed before
        /// it reaches the page.
        /// </summary>
        static readonly (FullScreenMode mode, string name)[] ResModes = {
            (FullScreenMode.ExclusiveFullScreen, "Exclusive"),
            (FullScreenMode.Windowed, "Windowed"),
            (FullScreenMode.FullScreenWindow, "Borderless"),
        };

        /// <summary>
        /// One listed size. rate holds the fastest refresh rate seen for that size in
        /// ShowResolution and is only used for exclusive full screen.
        /// </summary>
        struct ResEntry {
            public int width;
            public int height;
            public RefreshRate rate;
            public string Label => $"{width} x {height}";
        }

        RectTransform resPage;
        RectTransform resContent;
        RectTransform resBar;
        RectTransform resThumb;
        TextMeshProUGUI resNotice;
        TextMeshProUGUI resCurrent;
        RectTransform confirmRoot;
        TextMeshProUGUI confirmText;

        readonly List<Action> resRefreshers = new List<Action>();
        /// <summary>Rebuilt every time the page opens.</summary>
        readonly List<Action> resRowRefreshers = new List<Action>();
        /// <summary>
        /// Sorted widest first; indexes match row positions and resSelected.
        /// </summary>
        readonly List<ResEntry> resEntries = new List<ResEntry>();
        /// <summary>
        /// -1 only when the list is empty; ApplyResolution returns without doing anything then.
        /// </summary>
        int resSelected = -1;
        FullScreenMode resMode;
        float resScroll, resHeight;
        /// <summary>
        /// prevWidth, prevHeight, prevMode and prevRate hold the screen state taken just before
        /// Apply changed it; RevertResolution puts it back.
        /// </summary>
        int prevWidth, prevHeight;
        FullScreenMode prevMode;
        RefreshRate prevRate;
        /// <summary>
        /// In unscaled time, since time scale is 0 while the panel is open.
        /// </summary>
        float confirmEnd;
        /// <summary>
        /// The last whole second written into the confirm text, so the text is rewritten only when
        /// the count changes.
        /// </summary>
        int confirmShown;
        /// <summary>
        /// The screen state the page last drew; ResolutionUpdate compares it each frame to catch
        /// changes made elsewhere.
        /// </summary>
        int seenWidth, seenHeight;
        FullScreenMode seenMode;

        // -- Graphics page ----------------------------------------------------------

        const float GfxPresetY = 112f;
        const float GfxPresetStep = 35f;
        /// <summary>
        /// Indexed by the integer value of the shadow level and anti-aliasing enums; their sliders
        /// map 0..1 onto 0..3.
        /// </summary>
        static readonly string[] ShadowNames = { "Off", "Low", "Medium", "High" };
        static readonly string[] AaNames = { "Off", "FXAA", "SMAA", "TAA" };

        // -- Character page ---------------------------------------------------------

        const float CharListX = 55f, CharListY = 112f, CharListWidth = 150f, CharListHeight = 192f;
        const float CharBarX = 210f;
        const float CharRowHeight = 16f;
        const float CharPreviewX = 250f, CharPreviewY = 92f, CharPreviewWidth = 205f, CharPreviewHeight = 164f;
        const float CharStepY = 262f, CharStepStep = 26f;

        RectTransform charPage;
        RectTransform charContent;
        RectTransform charBar;
        RectTransform charThumb;
        FigurePreview charPreview;
        TextMeshProUGUI charNotice;
        float charScroll, charHeight;
        readonly List<Action> charRefreshers = new List<Action>();

        // -- City Settings page ------------------------------------------------------

        const int CityPageWidth = 594;
        const int CityPageHeight = 435;
        const int CitySliderY = 96;
        const int CitySliderMargin = 8;
        /// <summary>
        /// Left edges of the eight vertical tracks on the City Settings art; slider 0 is difficulty
        /// and sliders 1..7 map to Session.UserWeights[0..6].
        /// </summary>
        static readonly int[] CitySliderX = { 42, 111, 179, 248, 316, 385, 454, 522 };
        static readonly string[] CityLabels = { "Difficulty", "Fire", "Crime", "Rescue", "Riot", "Traffic", "Medical", "Transport" };

        RectTransform cityPage;
        ArtPage cityTrackArt, cityThumbArt;
        /// <summary>
        /// Working copy edited by the sliders; the session only sees these values when OK commits
        /// them.
        /// </summary>
        readonly int[] cityValues = new int[8];
        readonly RectTransform[] cityThumbs = new RectTransform[8];

        bool CharacterShown => charPage != null && charPage.gameObject.activeSelf;

        /// <summary>
        /// Builds the Character page once, hidden, with the figure list, the preview, two steppers,
        /// a note line and Back. Its refreshers live in charRefreshers, not refreshers, so only
        /// RefreshCharacter repaints them.
        /// </summary>
        void BuildCharacter() {
            charPage = HudUi.Node("Character page", root, 0f, 0f, root.sizeDelta.x, root.sizeDelta.y);

            var header = HudUi.Text("Figure header", charPage, 60f, 92f, CharListWidth, 16f, 11f, Ink,
                TextAlignmentOptions.MidlineLeft);
            header.text = "Figure";
            header.fontStyle = FontStyles.Bold;

            var view = HudUi.Node("Figure list", charPage, CharListX, CharListY, CharListWidth, CharListHeight);
            view.gameObject.AddComponent<RectMask2D>();
            charContent = HudUi.Node("Content", view, 0f, 0f, CharListWidth, CharListHeight);
            BuildCharacterRows();
            // Rows are built before the scrollbar because BuildCharacterScrollbar reads charHeight
            // to decide whether the bar shows.
            BuildCharacterScrollbar();

            charPreview = HudUi.Node("Preview", charPage, CharPreviewX, CharPreviewY,
                CharPreviewWidth, CharPreviewHeight).gameObject.AddComponent<FigurePreview>();

            // Head and clothes are shown 1-based against fixed counts of 11 and 14; the arrows
            // pass get() - 1 and get() + 1 to the setter as they are, with no bounds check here.
            BuildStepper(CharStepY, "Head", () => PlayerLook.Head,
                v => { charPreview.HoldFront(true); PlayerLook.Head = v; },
                () => $"{PlayerLook.Head + 1} / {11}");
            BuildStepper(CharStepY + CharStepStep, "Clothes", () => PlayerLook.Clothes,
                v => { charPreview.HoldFront(false); PlayerLook.Clothes = v; },
                () => $"{PlayerLook.Clothes + 1} / {14}");

            charNotice = HudUi.Text("Notice", charPage, 60f, NoticeY, 400f, 20f, 10f, Ink,
                TextAlignmentOptions.MidlineLeft);

            BuildButton(charPage, 348f, 364f, "Back", HideCharacter);

            // The note describes footsteps and voice pitch for the class in use, read fresh each
            // time the page repaints.
            charRefreshers.Add(() => charNotice.text = SoundNote(PlayerLook.Class));
            // Returns at once while the page is hidden, so look changes made elsewhere do not
            // touch the preview; when shown it reloads the preview look and repaints the page.
            Action changed = () => {
                if (!CharacterShown) return;
                charPreview.SetLook(PlayerLook.Look);
                RefreshCharacter();
            };
            PlayerLook.Changed += changed;
            // Removed in OnDestroy together with the other static event handlers.
            unsubscribe.Add(() => PlayerLook.Changed -= changed);

            charPage.gameObject.SetActive(false);
        }

        /// <summary>
        /// One row per selectable class, built once. Row i sits at i x 16 with its fill and hit
        /// area 14 px tall from 1 px down; the list height is count x 16 + 4, so 20 classes give
        /// 324 px, more than the 192 px view, and the scrollbar shows.
        /// </summary>
        void BuildCharacterRows() {
            var entries = PlayerLook.Selectable;
            for (int i = 0; i < entries.Length; i++) {
                int cls = entries[i];
                float y = i * CharRowHeight;
                var fill = HudUi.Rect($"Row {i} fill", charContent, Color.clear,
                    0f, y + 1f, CharListWidth, CharRowHeight - 2f);
                var text = HudUi.Text($"Row {i}", charContent, 6f, y,
                    144f, 16f, 12f, Ink, TextAlignmentOptions.MidlineLeft);
                text.text = PlayerLook.Label(cls);
                var area = HudUi.Area($"Row {i} hit", charContent, 0f, y + 1f,
                    CharListWidth, CharRowHeight - 2f);

                // The class in use is filled amber and bold, a hovered row light, any other row
                // clear.
                Action refresh = () => {
                    bool current = PlayerLook.Class == cls;
                    fill.color = current ? SlotListening : area.Inside ? SlotHover : Color.clear;
                    text.fontStyle = current ? FontStyles.Bold : FontStyles.Normal;
                };
                area.hover = _ => refresh();
                // Only the left button picks a class; the preview is told HoldFront(false) before
                // the class changes.
                area.down = (_, b) => {
                    if (b != PointerEventData.InputButton.Left) return;
                    charPreview.HoldFront(false);
                    PlayerLook.Class = cls;
                };
                charRefreshers.Add(refresh);
            }
            charHeight = entries.Length * CharRowHeight + 4f;
            charContent.sizeDelta = new Vector2(CharListWidth, charHeight);
        }

        /// <summary>A number stepper: its label, the value, and a previous and a next arrow.</summary>
        void BuildStepper(float y, string label, Func<int> get, Action<int> set, Func<string> value) {
            var left = HudUi.Text($"{label} label", charPage, CharPreviewX, y, 70f,
                22f, 14f, Ink, TextAlignmentOptions.MidlineLeft);
            left.text = label;

            var shown = HudUi.Text($"{label} value", charPage, 356f, y, 70f,
                22f, 14f, Ink, TextAlignmentOptions.Center);

            // Both arrows go through the stepper's own get and set, so each press moves the value
            // by exactly one.
            BuildArrow(330f, y, $"{label} previous", "<", () => set(get() - 1));
            BuildArrow(428f, y, $"{label} next", ">", () => set(get() + 1));

            charRefreshers.Add(() => shown.text = value());
        }

        /// <summary>
        /// A 24x22 arrow that steps on release, only for the left button and only if the pointer is
        /// still inside, so dragging off before letting go cancels the step.
        /// </summary>
        void BuildArrow(float x, float y, string name, string glyph, Action step) {
            var fill = HudUi.Rect($"{name} fill", charPage, Color.clear, x, y, 24f, 22f);
            var text = HudUi.Text(name, charPage, x, y, 24f, 22f, 16f, Ink, TextAlignmentOptions.Center);
            text.text = glyph;
            text.fontStyle = FontStyles.Bold;
            var area = HudUi.Area($"{name} hit", charPage, x, y, 24f, 22f);
            Action refresh = () => fill.color = area.Held && area.Inside ? SlotListening
                : area.Inside ? SlotHover : Color.clear;
            area.hover = _ => refresh();
            area.down = (_, b) => refresh();
            area.up = (_, b) => {
                bool press = b == PointerEventData.InputButton.Left && area.Inside;
                refresh();
                if (press) step();
            };
            charRefreshers.Add(refresh);
        }

        /// <summary>The note on the figure's footsteps and voice pitch.</summary>
        static string SoundNote(int cls) {
            // Classes 16 and 20 get a fixed text; for the rest, footstep code 40 reads as heels,
            // 41 as boots, and any other code as shoes.
            var legs = cls == 16 || cls == 20 ? "Elvis songs"
                : PeopleRules.Footsteps(cls) switch {
                    40 => "heels",
                    41 => "boots",
                    _ => "shoes",
                };
            int pitch = PeopleRules.Pitch(cls);
            // A plus sign is added only for positive pitch; negative values carry their own minus,
            // and zero reads "0 Hz".
            return $"Footsteps: {legs}.  Voice pitch: {(pitch > 0 ? "+" : "")}{pitch} Hz.";
        }

        /// <summary>
        /// Swaps the options page for this page, points the preview at the current look, scrolls to
        /// the figure in use and repaints.
        /// </summary>
        void ShowCharacter() {
            optionsPage.gameObject.SetActive(false);
            charPage.gameObject.SetActive(true);
            title.text = "Character";
            charPreview.SetLook(PlayerLook.Look);
            charPreview.SetShown(true);

            // Start on the figure in use.
            int at = Array.IndexOf(PlayerLook.Selectable, PlayerLook.Class);
            // Centres the row in use in the view: t = (at x 16 - 96) / range. With 20 rows (range
            // 132) and the current class at index 10, t = (160 - 96) / 132, about 0.48. A class
            // not in the list (at = -1) or a list that fits starts at the top.
            float range = Mathf.Max(0f, charHeight - CharListHeight);
            SetCharacterScroll(range > 0f && at >= 0 ? (at * CharRowHeight - CharListHeight * 0.5f) / range : 0f);

            RefreshCharacter();
            // The page's own Back button was made by BuildButton, so its face is repainted by
            // refreshers, not charRefreshers.
            foreach (var refresh in refreshers) refresh();
        }

        /// <summary>
        /// Null checks let Close call this even when the page was never built; it always shows the
        /// options page again, so the next Open starts there.
        /// </summary>
        void HideCharacter() {
            if (charPage != null) charPage.gameObject.SetActive(false);
            if (charPreview != null) charPreview.SetShown(false);
            optionsPage.gameObject.SetActive(true);
            title.text = "Options";
        }

        void RefreshCharacter() {
            foreach (var refresh in charRefreshers) refresh();
        }

        /// <summary>
        /// Called from Update before the keyboard null check, so the preview keeps turning with no
        /// keyboard. It uses unscaled delta time because the game is paused.
        /// </summary>
        void CharacterUpdate(Keyboard keyboard) {
            charPreview.Tick(Time.unscaledDeltaTime);

            if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame) {
                HideCharacter();
                return;
            }
            if (Mouse.current != null) {
                float wheel = Mouse.current.scroll.ReadValue().y;
                if (wheel != 0f)
                    SetCharacterScroll(charScroll + -Mathf.Sign(wheel) * WheelStep / Mathf.Max(1f, charHeight - CharListHeight));
            }
        }

        /// <summary>The upright scrollbar beside the figure list.</summary>
        void BuildCharacterScrollbar() {
            // The node's width is the track's height and its height the track's width, because the
            // art is turned a quarter turn; it is centred vertically beside the list.
            charBar = HudUi.Node("Figure scrollbar", charPage,
                CharBarX, CharListY + (CharListHeight - trackArt.width) * 0.5f, trackArt.height, trackArt.width);
            Upright("Track", charBar, trackArt.Whole, trackArt.width, trackArt.height);

            charThumb = HudUi.Node("Thumb", charBar, 0f, 0f, trackArt.height, thumbArt.width);
            Upright("Thumb art", charThumb, thumbArt.Whole, thumbArt.width, thumbArt.height);

            var area = HudUi.Area("Scrollbar hit", charBar, 0f, 0f, trackArt.height, trackArt.width);
            // The track runs vertically here, so the pointer's y along the bar is mapped through
            // the same groove range the flat sliders use along x.
            area.down = (p, _) => SetCharacterScroll(Mathf.InverseLerp(GrooveLeft, GrooveRight, p.y));
            area.drag = p => SetCharacterScroll(Mathf.InverseLerp(GrooveLeft, GrooveRight, p.y));

            // Hidden when every row fits in the view.
            charBar.gameObject.SetActive(charHeight > CharListHeight);
        }

        /// <summary>
        /// Moves the content up by t of the overflow and slides the thumb between groove ends 22
        /// and 169, centred on that point. The y is negated because the page lays out y downward.
        /// </summary>
        void SetCharacterScroll(float t) {
            charScroll = Mathf.Clamp01(t);
            float range = Mathf.Max(0f, charHeight - CharListHeight);
            charContent.anchoredPosition = new Vector2(0f, charScroll * range);
            float offset = Mathf.Lerp(GrooveLeft, GrooveRight, charScroll);
            charThumb.anchoredPosition = new Vector2(0f, -(offset - thumbArt.width * 0.5f));
        }

        bool CitySettingsShown => cityPage != null && cityPage.gameObject.activeSelf;

        /// <summary>
        /// Only for an active user-mode session outside the menus. Awake checks it once, so the
        /// page and its button exist only if it held when the panel was built.
        /// </summary>
        static bool CitySettingsAvailable =>
            Session.Active && !GameFlow.InMenu && Session.Mode == SessionMode.User;

        /// <summary>
        /// Builds the City Settings page on its own background, centred horizontally in the panel.
        /// The background is a raycast target, so presses on it stop there instead of reaching the
        /// options page below.
        /// </summary>
        void BuildCitySettings() {
            var background = OriginalArt.Load("cityset");
            cityTrackArt = OriginalArt.Load("slidcity");
            cityThumbArt = OriginalArt.Load("slidertv");

            cityPage = HudUi.Node("City settings page", root,
                (root.sizeDelta.x - CityPageWidth) * 0.5f, 0f, CityPageWidth, CityPageHeight);
            HudUi.Page(background, cityPage, 0f, 0f).raycastTarget = true;

            for (int i = 0; i < 8; i++) {
                // A per-loop copy so each slider's closures keep their own index.
                int slot = i;
                int x = CitySliderX[i];
                HudUi.Page(cityTrackArt, cityPage, x, CitySliderY);
                // The thumb is centred horizontally on its track; its vertical place is set by
                // RefreshCitySliders.
                cityThumbs[i] = HudUi.Page(cityThumbArt, cityPage,
                    x + (cityTrackArt.width - cityThumbArt.width) * 0.5f, CitySliderY).rectTransform;

                var area = HudUi.Area($"City slider {i}", cityPage,
                    x, CitySliderY, cityTrackArt.width, cityTrackArt.height);
                area.down = (p, _) => SetCityValue(slot, p.y);
                area.drag = p => SetCityValue(slot, p.y);

                // Even sliders get their label above the tracks at y 47, odd ones below at y 327
                // and aligned to the track's right edge, so neighbouring labels alternate rows.
                bool above = (i & 1) == 0;
                float labelX = above ? x : x + cityTrackArt.width - 100;
                var label = HudUi.Text($"City label {i}", cityPage, labelX,
                    above ? 47 : 327, 100f, 26f, 18f, TitleInk, TextAlignmentOptions.Center);
                label.text = GameStrings.Get(333 + i, CityLabels[i]);
            }

            // OK commits the working values and Cancel discards them; both return to the options
            // page.
            CityButton(73f, 368f, 212f, GameStrings.Get(331, "OK"), () => HideCitySettings(true));
            CityButton(303f, 368f, 214f, GameStrings.Get(332, "Cancel"), () => HideCitySettings(false));
            cityPage.gameObject.SetActive(false);
        }

        /// <summary>
        /// Difficulty runs 0..3; every other slider runs 0..100.
        /// </summary>
        static int CityMax(int slider) => slider == 0 ? 3 : 100;

        /// <summary>
        /// A text-only button drawn on the City Settings art: the label turns green while hovered
        /// and the action runs on a left release inside. It is not added to refreshers.
        /// </summary>
        void CityButton(float x, float y, float w, string text, Action action) {
            var label = HudUi.Text($"{text} label", cityPage, x, y, w, 42f, 16f, TitleInk, TextAlignmentOptions.Center);
            label.text = text;
            label.fontStyle = FontStyles.Bold;

            var area = HudUi.Area($"{text} hit", cityPage, x, y, w, 42f);
            Action refresh = () => label.color = area.Inside ? new Color(0.86f, 0.95f, 0.6f) : TitleInk;
            area.hover = _ => refresh();
            area.down = (_, _) => refresh();
            area.up = (_, b) => {
                bool press = b == PointerEventData.InputButton.Left && area.Inside;
                refresh();
                if (press) action();
            };
        }

        /// <summary>
        /// The thumb's top edge travels from 8 px below the track top to 8 px above its bottom
        /// minus the thumb's height.
        /// </summary>
        float CityThumbTop => CitySliderMargin;
        float CityThumbBottom => cityTrackArt.height - CitySliderMargin - cityThumbArt.height;

        /// <summary>
        /// Maps the pointer's y to 0 at the thumb centre's lowest place and 1 at its highest,
        /// clamped, then rounds to the slider's range. With a 200 px track and a 20 px thumb the
        /// centres lie at 182 and 18, so y = 100 gives t = 0.5: a weight of 50, or difficulty
        /// RoundToInt(1.5) = 2.
        /// </summary>
        void SetCityValue(int slider, float y) {
            float t = Mathf.InverseLerp(CityThumbBottom + cityThumbArt.height * 0.5f,
                CityThumbTop + cityThumbArt.height * 0.5f, y);
            cityValues[slider] = Mathf.RoundToInt(t * CityMax(slider));
            RefreshCitySliders();
        }

        /// <summary>
        /// The inverse of SetCityValue: each value becomes t, then a thumb top between the low and
        /// high ends, offset by the tracks' y and negated; x is kept.
        /// </summary>
        void RefreshCitySliders() {
            for (int i = 0; i < 8; i++) {
                float t = Mathf.Clamp01((float)cityValues[i] / CityMax(i));
                float offset = CitySliderY + Mathf.Lerp(CityThumbBottom, CityThumbTop, t);
                cityThumbs[i].anchoredPosition =
                    new Vector2(cityThumbs[i].anchoredPosition.x, -offset);
            }
        }

        /// <summary>
        /// Copies the session's difficulty and seven weights into the working values, clamped to
        /// each slider's range, before the page shows.
        /// </summary>
        void ShowCitySettings() {
            cityValues[0] = Mathf.Clamp(Session.UserDifficulty, 0, 3);
            for (int i = 0; i < 7; i++) cityValues[1 + i] = Mathf.Clamp(Session.UserWeights[i], 0, 100);
            RefreshCitySliders();
            optionsPage.gameObject.SetActive(false);
            cityPage.gameObject.SetActive(true);
        }

        /// <summary>
        /// Returns at once when the page is missing or hidden, so Close can always call it. On
        /// commit the session values change first; if writing the record fails, only a warning is
        /// logged and the session keeps the new values.
        /// </summary>
        void HideCitySettings(bool commit) {
            if (cityPage == null || !cityPage.gameObject.activeSelf) return;
            if (commit) {
                Session.UserDifficulty = cityValues[0];
                for (int i = 0; i < 7; i++) Session.UserWeights[i] = cityValues[1 + i];
                try { UserPrefs.WriteCityRecord(); }
                catch (Exception error) { Debug.LogWarning($"City Settings: could not write {GameFiles.Prefs}: {error.Message}"); }
            }
            cityPage.gameObject.SetActive(false);
            optionsPage.gameObject.SetActive(true);
        }

        /// <summary>
        /// Esc cancels and either Enter key commits; Update only gets here with a keyboard present.
        /// </summary>
        void CitySettingsUpdate(Keyboard keyboard) {
            if (keyboard.escapeKey.wasPressedThisFrame) { HideCitySettings(false); return; }
            if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)
                HideCitySettings(true);
        }

        // -- Controls ---------------------------------------------------------------

        bool ControlsShown => controlsPage != null && controlsPage.gameObject.activeSelf;

        /// <summary>
        /// Builds the Controls page once, hidden; its rows are made later by RebuildRows each time
        /// a section is shown.
        /// </summary>
        void BuildControls() {
            controlsPage = HudUi.Node("Controls page", root, 0f, 0f, root.sizeDelta.x, root.sizeDelta.y);

            // The two section tabs are lit while their section is the one listed.
            BuildButton(controlsPage, 60f, TabsY, "On foot", () => SelectSection(OriginalInput.Section.OnFoot),
                () => controlsSection == OriginalInput.Section.OnFoot);
            BuildButton(controlsPage, 164f, TabsY, "Helicopter", () => SelectSection(OriginalInput.Section.Helicopter),
                () => controlsSection == OriginalInput.Section.Helicopter);
            BuildButton(controlsPage, 357f, TabsY, "Defaults", ResetControls);
            BuildButton(controlsPage, 348f, 364f, "Back", HideControls);

            Header("Action", 60f, LabelWidth, TextAlignmentOptions.MidlineLeft);
            // The column headers sit at ListX plus each slot's x, so they line up with the cells
            // inside the list.
            Header("Key", ListX + SlotX[0], SlotWidth, TextAlignmentOptions.Center);
            Header("Alt key", ListX + SlotX[1], SlotWidth, TextAlignmentOptions.Center);
            Header("Gamepad", ListX + SlotX[2], SlotWidth, TextAlignmentOptions.Center);

            var view = HudUi.Node("Controls list", controlsPage, ListX, ListY, ListWidth, ListHeight);
            view.gameObject.AddComponent<RectMask2D>();
            controlsContent = HudUi.Node("Content", view, 0f, 0f, ListWidth, ListHeight);

            notice = HudUi.Text("Notice", controlsPage, 60f, NoticeY, 400f, 20f, 10f, Ink,
                TextAlignmentOptions.MidlineLeft);
            // Wrapping is on because messages from Assign and Reserved can run past one line.
            notice.textWrappingMode = TextWrappingModes.Normal;
            notice.text = Hint;

            // The bar is built before any rows exist; RebuildRows decides whether it shows.
            BuildControlsScrollbar();
            controlsPage.gameObject.SetActive(false);
        }

        void Header(string text, float x, float width, TextAlignmentOptions alignment) {
            var header = HudUi.Text(text, controlsPage, x, HeaderY, width, 16f, 11f, Ink, alignment);
            header.text = text;
            header.fontStyle = FontStyles.Bold;
        }

        /// <summary>
        /// Rebuilds the rows of the current section on every visit and keeps the last scroll
        /// fraction; only switching sections resets it to the top.
        /// </summary>
        void ShowControls() {
            optionsPage.gameObject.SetActive(false);
            controlsPage.gameObject.SetActive(true);
            title.text = "Controls";
            notice.text = Hint;
            RebuildRows();
            foreach (var refresh in refreshers) refresh();
        }

        /// <summary>
        /// Any capture in progress is ended first, so no half-started binding survives leaving the
        /// page.
        /// </summary>
        void HideControls() {
            StopListening();
            if (controlsPage != null) controlsPage.gameObject.SetActive(false);
            optionsPage.gameObject.SetActive(true);
            title.text = "Options";
        }

        void SelectSection(OriginalInput.Section section) {
            StopListening();
            controlsSection = section;
            controlsScroll = 0f;
            notice.text = Hint;
            RebuildRows();
            foreach (var refresh in refreshers) refresh();
        }

        /// <summary>
        /// Resets only the section on screen. The rows stay; only their slot texts are repainted.
        /// </summary>
        void ResetControls() {
            StopListening();
            OriginalInput.ResetSection(controlsSection);
            notice.text = (controlsSection == OriginalInput.Section.OnFoot ? "On-foot" : "Helicopter")
                + " keys reset to the defaults.";
            RefreshSlots();
        }

        /// <summary>One row per bindable action with its three slots, then the keys that
        /// cannot be changed.</summary>
        void RebuildRows() {
            // Destroy takes effect at the end of the frame, so the old row objects linger briefly;
            // their refreshers are dropped right away so nothing repaints them.
            for (int i = controlsContent.childCount - 1; i >= 0; i--)
                Destroy(controlsContent.GetChild(i).gameObject);
            slotRefreshers.Clear();

            float y = 0f;
            // One row per bindable action: a label and three slot cells, 18 px apart.
            foreach (var entry in OriginalInput.Entries(controlsSection)) {
                HudUi.Text(entry.label, controlsContent, LabelX, y, LabelWidth, RowHeight, 11f, Ink,
                    TextAlignmentOptions.MidlineLeft).text = entry.label;
                for (int slot = 0; slot < 3; slot++) BuildSlot(entry, slot, y);
                y += RowHeight;
            }

            // A 6 px gap separates the bindable actions from the fixed-keys block.
            y += 6f;
            var fixedHeader = HudUi.Text("Fixed keys", controlsContent, LabelX, y, LabelWidth, RowHeight, 11f, Ink,
                TextAlignmentOptions.MidlineLeft);
            fixedHeader.text = "Fixed keys";
            fixedHeader.fontStyle = FontStyles.Bold;
            y += RowHeight;

            // A two-column table: column 0 is the action name, column 1 the keys text, drawn
            // dimmer across all three slot columns (302 + 70 - 154 = 218 px wide).
            var fixedKeys = controlsSection == OriginalInput.Section.OnFoot
                ? OriginalInput.FixedOnFoot : OriginalInput.FixedHelicopter;
            for (int i = 0; i < fixedKeys.GetLength(0); i++) {
                HudUi.Text(fixedKeys[i, 0], controlsContent, LabelX, y, LabelWidth, RowHeight, 11f, FixedInk,
                    TextAlignmentOptions.MidlineLeft).text = fixedKeys[i, 0];
                HudUi.Text($"{fixedKeys[i, 0]} keys", controlsContent, SlotX[0], y,
                    SlotX[2] + SlotWidth - SlotX[0], RowHeight, 10f, FixedInk,
                    TextAlignmentOptions.MidlineLeft).text = fixedKeys[i, 1];
                y += RowHeight;
            }

            // With 12 actions and 5 fixed keys, height = 216 + 6 + 18 + 90 + 4 = 334 px, more than
            // the 176 px view, so the bar shows.
            controlsHeight = y + 4f;
            controlsContent.sizeDelta = new Vector2(ListWidth, controlsHeight);
            controlsBar.gameObject.SetActive(controlsHeight > ListHeight);
            // Re-applies the kept scroll fraction to the new height, then fills in the slot texts.
            ApplyControlsScroll();
            RefreshSlots();
        }

        /// <summary>
        /// One binding cell. It shows the bound input, "-" when the slot is empty, or a prompt in
        /// amber while it is waiting; long descriptions end in an ellipsis.
        /// </summary>
        void BuildSlot(OriginalInput.Entry entry, int slot, float y) {
            float x = SlotX[slot];
            var fill = HudUi.Rect($"{entry.label} slot {slot}", controlsContent, SlotFill, x, y + 1f, SlotWidth, 16f);
            var text = HudUi.Text($"{entry.label} slot {slot} text", controlsContent, x, y, SlotWidth, RowHeight,
                10f, Ink, TextAlignmentOptions.Center);
            text.overflowMode = TextOverflowModes.Ellipsis;
            var area = HudUi.Area($"{entry.label} slot {slot} hit", controlsContent, x, y + 1f, SlotWidth, 16f);

            Action refresh = () => {
                bool listening = listenEntry == entry && listenSlot == slot;
                fill.color = listening ? SlotListening : area.Inside ? SlotHover : SlotFill;
                string described = OriginalInput.Describe(entry.slots[slot]);
                text.text = listening ? (slot == 2 ? "press button" : "press key")
                    : described.Length > 0 ? described : "-";
            };
            area.hover = _ => refresh();
            // A left press starts capture for this cell, replacing any capture already running,
            // and records the frame so the same frame's input is not taken as the binding.
            area.down = (_, b) => {
                if (b != PointerEventData.InputButton.Left) return;
                listenEntry = entry;
                listenSlot = slot;
                listenFrame = Time.frameCount;
                pendingModifier = null;
                notice.text = slot == 2 ? $"Press a gamepad button for {entry.label}."
                    : $"Press a key for {entry.label}.";
                RefreshSlots();
            };
            slotRefreshers.Add(refresh);
        }

        void RefreshSlots() {
            foreach (var refresh in slotRefreshers) refresh();
        }

        void ControlsUpdate(Keyboard keyboard) {
            // While capturing, every key goes to Listen, so Esc cancels the capture rather than
            // closing the page.
            if (listenEntry != null) { Listen(keyboard); return; }
            if (keyboard.escapeKey.wasPressedThisFrame) { HideControls(); return; }
            if (Mouse.current != null) {
                float wheel = Mouse.current.scroll.ReadValue().y;
                if (wheel != 0f) ControlsScrollBy(-Mathf.Sign(wheel) * WheelStep);
            }
        }

        /// <summary>Waits for the key, mouse or gamepad button to bind. A modifier on its own
        /// is bound when it is let go without another key.</summary>
        void Listen(Keyboard keyboard) {
            // Skips the frame the capture began on.
            if (Time.frameCount == listenFrame) return;
            // Esc and Delete are handled first, so neither can be bound from here: Esc cancels,
            // Delete clears the slot by assigning a default Bind.
            if (keyboard.escapeKey.wasPressedThisFrame) {
                StopListening();
                notice.text = Hint;
                return;
            }
            if (keyboard.deleteKey.wasPressedThisFrame) {
                Finish(default);
                return;
            }

            // The gamepad column takes the first button pressed on the current pad and ignores the
            // keyboard and mouse. The path is made relative to the device, so a control at
            // "/XInputControllerWindows/buttonSouth" becomes "<Gamepad>/buttonSouth".
            if (listenSlot == 2) {
                var pad = Gamepad.current;
                if (pad == null) return;
                foreach (var control in pad.allControls) {
                    if (control is ButtonControl button && button.wasPressedThisFrame) {
                        Finish(new OriginalInput.Bind("<Gamepad>/" + control.path.Substring(control.device.path.Length + 1), 0));
                        return;
                    }
                }
                return;
            }

            // The first non-modifier key pressed this frame is bound together with the modifiers
            // held at that moment; a modifier press is only remembered.
            foreach (var key in keyboard.allKeys) {
                if (key == null || !key.wasPressedThisFrame) continue;
                if (OriginalInput.IsModifierKey(key.keyCode)) {
                    pendingModifier = key;
                } else {
                    Finish(new OriginalInput.Bind("<Keyboard>/" + key.name, OriginalInput.HeldModifiers()));
                    return;
                }
            }

            var mouse = Mouse.current;
            if (mouse != null) {
                // The left button is not among these, so a left click cannot be bound; the other
                // buttons take the held modifiers like keys do.
                foreach (var button in new[] { mouse.rightButton, mouse.middleButton, mouse.backButton, mouse.forwardButton }) {
                    if (button != null && button.wasPressedThisFrame) {
                        Finish(new OriginalInput.Bind("<Mouse>/" + button.name, OriginalInput.HeldModifiers()));
                        return;
                    }
                }
            }

            // A modifier alone is bound, with no modifiers, when it is released; pressing another
            // key first binds that key instead and clears the pending modifier.
            if (pendingModifier != null && pendingModifier.wasReleasedThisFrame)
                Finish(new OriginalInput.Bind("<Keyboard>/" + pendingModifier.name, 0));
        }

        void Finish(OriginalInput.Bind bind) {
            // Entry and slot are copied before StopListening clears them.
            var entry = listenEntry;
            int slot = listenSlot;
            StopListening();
            // A non-empty bind is checked against the section's reserved inputs first; when it is
            // reserved, its message is shown and nothing is assigned.
            string reserved = bind.IsEmpty ? null : OriginalInput.Reserved(controlsSection, bind);
            if (reserved != null) {
                notice.text = reserved + ".";
                return;
            }
            string error = OriginalInput.Assign(controlsSection, entry, slot, bind);
            // Assign returns an error text or null; the notice shows that error, "<action>
            // cleared." for an emptied slot, or the hint.
            notice.text = error ?? (bind.IsEmpty ? entry.label + " cleared." : Hint);
            RefreshSlots();
        }

        /// <summary>
        /// Ends capture and repaints so the amber cell returns to its normal look.
        /// </summary>
        void StopListening() {
            listenEntry = null;
            pendingModifier = null;
            RefreshSlots();
        }

        /// <summary>
        /// The same upright track and thumb as the settings list, placed beside the binding list.
        /// </summary>
        void BuildControlsScrollbar() {
            controlsBar = HudUi.Node("Controls scrollbar", controlsPage,
                ListBarX, ListY + (ListHeight - trackArt.width) * 0.5f, trackArt.height, trackArt.width);
            Upright("Track", controlsBar, trackArt.Whole, trackArt.width, trackArt.height);

            controlsThumb = HudUi.Node("Thumb", controlsBar, 0f, 0f, trackArt.height, thumbArt.width);
            Upright("Thumb art", controlsThumb, thumbArt.Whole, thumbArt.width, thumbArt.height);

            var area = HudUi.Area("Scrollbar hit", controlsBar, 0f, 0f, trackArt.height, trackArt.width);
            area.down = (p, _) => SetControlsScroll(Mathf.InverseLerp(GrooveLeft, GrooveRight, p.y));
            area.drag = p => SetControlsScroll(Mathf.InverseLerp(GrooveLeft, GrooveRight, p.y));
        }

        /// <summary>
        /// Converts pixels to a fraction of the overflow: with a 334 px list and a 176 px view, one
        /// wheel event moves 36 / 158, about 0.23. Nothing moves when the list fits.
        /// </summary>
        void ControlsScrollBy(float pixels) {
            float range = controlsHeight - ListHeight;
            if (range <= 0f) return;
            SetControlsScroll(controlsScroll + pixels / range);
        }

        void SetControlsScroll(float t) {
            controlsScroll = Mathf.Clamp01(t);
            ApplyControlsScroll();
        }

        void ApplyControlsScroll() {
            // Called after every rebuild too, so a kept fraction is re-applied to a list of new
            // height.
            float range = Mathf.Max(0f, controlsHeight - ListHeight);
            controlsContent.anchoredPosition = new Vector2(0f, controlsScroll * range);
            float offset = Mathf.Lerp(GrooveLeft, GrooveRight, controlsScroll);
            controlsThumb.anchoredPosition = new Vector2(0f, -(offset - thumbArt.width * 0.5f));
        }

        // -- Confirmation -----------------------------------------------------------

        bool naming;                   // the Save As name box is up
        bool focusName;                // focus the name box on its next drawing
        ReloadStage reloadStage;       // whether to warn, then offer to save, before rebuilding
        bool pendingFaceRoads;         // the Face roads value waiting for that
        bool reloadAfterSave;          // the player chose to save first
        LeaveStage leaveStage;         // the check (and optional save) before leaving the city
        bool leaveAfterSave;           // LoadMenu follows the save instead of happening now

        /// <summary>The steps of leaving the city: the question, then the offer to save.</summary>
        enum LeaveStage { None, Confirm, SaveFirst }

        /// <summary>
        /// SpeedersOff reuses the same prompt slot for the speeders question, so OnGUI and Update
        /// treat it like the reload steps.
        /// </summary>
        enum ReloadStage { None, Confirm, SaveFirst, SpeedersOff }

        // Changing Buildings face roads during a session reloads the city, so the player is
        // asked first and offered a save.

        void RequestFaceRoads(bool value) {
            // Outside a running session, or on a menu, the setting applies at once with no prompt;
            // otherwise it waits in pendingFaceRoads until the prompt is answered.
            if (!Session.Active || GameFlow.InMenu) { HudSettings.BuildingsFaceRoads = value; return; }
            pendingFaceRoads = value;
            reloadStage = ReloadStage.Confirm;
        }

        /// <summary>
        /// Also used by the speeders prompt; it clears any pending save-then-reload as well.
        /// </summary>
        void CancelReload() {
            reloadStage = ReloadStage.None;
            reloadAfterSave = false;
        }

        /// <summary>
        /// Applies the waiting value, closes the panel so time scale and the cursor are restored,
        /// then rebuilds the city.
        /// </summary>
        void ReloadNow() {
            reloadStage = ReloadStage.None;
            HudSettings.BuildingsFaceRoads = pendingFaceRoads;
            Close();
            GameFlow.ReloadCity();
        }

        /// <summary>
        /// Loads the save just written so the rebuilt city comes from it. On an error it logs,
        /// shows a message and stops, leaving the panel open without reloading.
        /// </summary>
        void ReloadFromSave(string path) {
            reloadAfterSave = false;
            string error = Menus.SaveGame.Load(path);
            if (error != null) {
                Debug.LogError($"Reload failed: {error}");
                HudMessages.Show($"Reload failed: {error}");
                return;
            }
            ReloadNow();
        }

        /// <summary>
        /// When the session has no save in the saves folder, SaveGame opens the name box instead;
        /// the reload still follows through reloadAfterSave once WriteSave succeeds, and cancelling
        /// the box drops it.
        /// </summary>
        void SaveThenReload() {
            reloadStage = ReloadStage.None;
            reloadAfterSave = true;
            SaveGame();                       // reloads once the save is on disk
        }

        /// <summary>
        /// Turning speeders on applies at once; turning them off waits for the prompt.
        /// </summary>
        void RequestSpeeders(bool value) {
            if (value) { TrafficSettings.Speeders = true; return; }
            reloadStage = ReloadStage.SpeedersOff;
        }

        /// <summary>Asks before turning speeders off, with Yes and No.</summary>
        void DrawSpeedersPrompt() {
            // A 440x130 box centred horizontally and 35% down the screen; Yes turns speeders off,
            // and both answers clear the prompt.
            var rect = new Rect(Screen.width * 0.5f - 220f, Screen.height * 0.35f, 440f, 130f);
            GUI.Box(rect, "Turn off speeders");
            GUI.Label(new Rect(rect.x + 12f, rect.y + 24f, rect.width - 24f, 70f),
                "Turning speeders off is a huge deviation from the original gameplay.\n\nAre you sure?");
            if (GUI.Button(new Rect(rect.x + rect.width - 140f, rect.y + 98f, 60f, 24f), "Yes")) {
                TrafficSettings.Speeders = false;
                CancelReload();
            }
            if (GUI.Button(new Rect(rect.x + rect.width - 70f, rect.y + 98f, 60f, 24f), "No")) CancelReload();
        }

        /// <summary>
        /// Two steps share one box: on Confirm, Yes moves to SaveFirst and No cancels; on
        /// SaveFirst, Save writes and then reloads, and Don't reloads at once.
        /// </summary>
        void DrawReloadPrompt() {
            if (reloadStage == ReloadStage.SpeedersOff) { DrawSpeedersPrompt(); return; }

            bool first = reloadStage == ReloadStage.Confirm;
            string message = first
                ? "Changing this option reloads the city, and any unsaved progress will be lost.\n\nAre you sure? You can save before the city reloads."
                : "Save before reloading?\n\nA save keeps your cash, helicopters and progress. The city is rebuilt from the save you make, burned-down buildings included.";

            var rect = new Rect(Screen.width * 0.5f - 220f, Screen.height * 0.35f, 440f, 150f);
            GUI.Box(rect, first ? "Reload city" : "Save first");
            GUI.Label(new Rect(rect.x + 12f, rect.y + 24f, rect.width - 24f, 90f), message);

            if (GUI.Button(new Rect(rect.x + rect.width - 140f, rect.y + 118f, 60f, 24f), first ? "Yes" : "Save")) {
                if (first) reloadStage = ReloadStage.SaveFirst; else SaveThenReload();
            }
            if (GUI.Button(new Rect(rect.x + rect.width - 70f, rect.y + 118f, 60f, 24f), first ? "No" : "Don't")) {
                if (first) CancelReload(); else ReloadNow();
            }
        }

        void OnGUI() {
            // A prompt's press and release are its own: the panel beneath takes no pointer while one is up.
            GetComponent<GraphicRaycaster>().enabled = leaveStage == LeaveStage.None && reloadStage == ReloadStage.None && !naming;
            // Prompts take priority in a fixed order: leave, then reload, then the Save As box.
            // Each checks Esc as a KeyDown event and uses it so nothing beneath sees it.
            var ev = Event.current;
            if (leaveStage != LeaveStage.None) {
                if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape) { ev.Use(); leaveStage = LeaveStage.None; return; }
                DrawLeavePrompt();
                return;
            }
            if (reloadStage != ReloadStage.None) {
                if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape) { ev.Use(); CancelReload(); return; }
                DrawReloadPrompt();
                return;
            }
            if (!naming) return;
            // Enter and Esc are tested before the text field is drawn, so the field never takes
            // the key.
            if (ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter)) {
                ev.Use();
                FinishSaveAs();
                return;
            }
            if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape) { ev.Use(); CancelNaming(); return; }

            var rect = new Rect(Screen.width * 0.5f - 200f, Screen.height * 0.4f, 400f, 80f);
            GUI.Box(rect, "Save game as:");
            GUI.SetNextControlName("SaveName");
            saveName = GUI.TextField(new Rect(rect.x + 10f, rect.y + 30f, rect.width - 20f, 22f), saveName);
            // Focus is given once, on the first draw after BeginSaveAs, so the player can type
            // straight away.
            if (focusName) { GUI.FocusControl("SaveName"); focusName = false; }
            if (GUI.Button(new Rect(rect.x + rect.width - 140f, rect.y + 55f, 60f, 20f), "Save")) FinishSaveAs();
            if (GUI.Button(new Rect(rect.x + rect.width - 70f, rect.y + 55f, 60f, 20f), "Cancel")) CancelNaming();
        }

        /// <summary>
        /// Overwrites the session's save only when its path is non-empty, ends in the save
        /// extension (any case) and starts with the saves folder; any other path, or none, opens
        /// Save As.
        /// </summary>
        void SaveGame() {
            var path = Session.SavePath;
            bool remaking = !string.IsNullOrEmpty(path) &&
                string.Equals(System.IO.Path.GetExtension(path), Menus.SaveGame.Extension,
                    StringComparison.OrdinalIgnoreCase) &&
                path.StartsWith(GameFiles.Saves, StringComparison.OrdinalIgnoreCase);
            if (!remaking) { BeginSaveAs(); return; }
            WriteSave(path);
        }

        /// <summary>
        /// The name box starts with the current save's file name, else the career city's name, else
        /// the city file's name without extension.
        /// </summary>
        void BeginSaveAs() {
            var path = Session.SavePath;
            saveName = !string.IsNullOrEmpty(path) ? System.IO.Path.GetFileNameWithoutExtension(path)
                : Session.Mode == SessionMode.Career ? Session.CurrentCareerCity.name
                : System.IO.Path.GetFileNameWithoutExtension(Session.CityFile);
            naming = true;
            focusName = true;
        }

        /// <summary>
        /// The name is trimmed and every character the platform refuses in file names is removed;
        /// on Windows "Old Town: 2" becomes "Old Town 2". A name that ends up empty counts as
        /// Cancel.
        /// </summary>
        void FinishSaveAs() {
            naming = false;
            var name = saveName.Trim();
            // Stay inside the folder: strip anything the file system would refuse in a name.
            foreach (char c in System.IO.Path.GetInvalidFileNameChars()) name = name.Replace(c.ToString(), "");
            if (name.Length == 0) { CancelNaming(); return; }
            WriteSave(System.IO.Path.Combine(GameFiles.Saves, name + Menus.SaveGame.Extension));
        }

        /// <summary>
        /// Cancelling drops any pending reload, but a pending leave still goes ahead, without
        /// saving.
        /// </summary>
        void CancelNaming() {
            naming = false;
            reloadAfterSave = false;
            if (leaveAfterSave) Leave();
        }

        /// <summary>
        /// After a successful write it reloads, leaves, or closes the panel and shows the saved
        /// message, in that order of preference. A failure clears both pending follow-ups and
        /// leaves the panel open.
        /// </summary>
        void WriteSave(string path) {
            try {
                Menus.SaveGame.Save(path);
                if (reloadAfterSave) { ReloadFromSave(path); return; }
                if (leaveAfterSave) { Leave(); return; }
                Close(); // back into the city
                HudMessages.Show(GameStrings.Get(48, "Game saved!"));
            } catch (Exception error) {
                reloadAfterSave = false;
                leaveAfterSave = false;
                Debug.LogError("Save failed: " + error);
                HudMessages.Show("Save failed: " + error.Message);
            }
        }

        /// <summary>
        /// Starts the two-step leave prompt that OnGUI draws.
        /// </summary>
        void LeaveCity() { leaveStage = LeaveStage.Confirm; }

        /// <summary>Asks before leaving the city, then offers to save first.</summary>
        void DrawLeavePrompt() {
            // Yes on the question moves to the save offer; Yes there saves and then leaves through
            // leaveAfterSave; No there leaves without saving; No on the question backs out.
            bool first = leaveStage == LeaveStage.Confirm;
            string message = first ? GameStrings.Get(11, "Are you sure you want to leave this city?")
                : GameStrings.Get(49, "Do you want to save the game?");
            var rect = new Rect(Screen.width * 0.5f - 200f, Screen.height * 0.4f, 400f, 90f);
            GUI.Box(rect, "Leave City");
            GUI.Label(new Rect(rect.x + 12f, rect.y + 24f, rect.width - 24f, 36f), message);
            if (GUI.Button(new Rect(rect.x + rect.width - 140f, rect.y + 58f, 60f, 24f), "Yes")) {
                if (first) leaveStage = LeaveStage.SaveFirst;
                else { leaveStage = LeaveStage.None; leaveAfterSave = true; SaveGame(); }
            }
            if (GUI.Button(new Rect(rect.x + rect.width - 70f, rect.y + 58f, 60f, 24f), "No")) {
                if (first) leaveStage = LeaveStage.None; else Leave();
            }
        }

        /// <summary>
        /// Goes to the career start for a career session and to the new-game start otherwise. Close
        /// runs before the menu loads so time scale and the cursor are restored first.
        /// </summary>
        void Leave() {
            leaveStage = LeaveStage.None;
            leaveAfterSave = false;
            var start = Session.Mode == SessionMode.Career ? MenuStart.Career : MenuStart.NewGame;
            MissionLogHooks.LogExit();
            Close();
            GameFlow.LoadMenu(start, false);
        }

        static void Quit() => Application.Quit();

        // -- Settings ---------------------------------------------------------------

        void BuildSettings() {
            // The list view clips its content with a RectMask2D, so rows scrolled out of the
            // 252x252 area are hidden.
            var view = HudUi.Node("Settings", optionsPage, ViewX, ViewY, ViewWidth, ViewHeight);
            view.gameObject.AddComponent<RectMask2D>();
            content = HudUi.Node("Content", view, 0f, 0f, ViewWidth, ViewHeight);

            // y is the top of the next row; each builder returns the y below the row it made.
            float y = 8f;

            // HUD size runs 0.5 to 2 in steps of 0.05: t = 0.3 gives 0.95, which times 20 is 19,
            // divided by 20 gives 0.95, shown as 95%.
            y = BuildSlider(y, "HUD size", () => Mathf.InverseLerp(0.5f, 2f, HudSettings.HudScale),
                t => HudSettings.HudScale = Mathf.Round(Mathf.Lerp(0.5f, 2f, t) * 20f) / 20f,
                () => $"{Mathf.RoundToInt(HudSettings.HudScale * 100f)}%");

            Subscribe(a => HudSettings.Changed += a, a => HudSettings.Changed -= a);

            y = BuildCheck(y, "Pixelated clouds", () => HudSettings.PixelatedClouds,
                v => HudSettings.PixelatedClouds = v);

            // The cloud pixel size row shows only while pixelated clouds are on. It and the
            // rows below it sit in their own nodes, so the rows below slide down by its height.
            var list = content;
            // The builders write into whatever content points at, so it is pointed at the size
            // row, then at the tail, and put back once the tail is done.
            float sliderY = y;
            var sizeRow = HudUi.Node("Cloud pixel size", list, 0f, sliderY, ViewWidth, 80f);
            content = sizeRow;
            // Starting at y 0 makes the returned value the size row's own height, which the
            // refresher below uses as the distance the tail slides.
            float sizeRowHeight = BuildSlider(0f, "Cloud pixel size",
                () => Mathf.InverseLerp(2f, 16f, HudSettings.CloudPixelSize),
                t => HudSettings.CloudPixelSize = Mathf.RoundToInt(Mathf.Lerp(2f, 16f, t)),
                () => $"{HudSettings.CloudPixelSize} px");
            // Built 800 px tall for now; its real height is set once every row below it exists.
            var tail = HudUi.Node("Rows below", list, 0f, sliderY, ViewWidth, 800f);
            content = tail;
            y = 0f;

            y = BuildCheck(y, "Day/night cycle", () => HudSettings.DayNightCycle,
                v => HudSettings.DayNightCycle = v);

            y = BuildCheck(y, "Modern particle effects", () => WorldFx.UseVfx,
                v => WorldFx.UseVfx = v);

            y = BuildSlider(y, "Smoke style", () => SmokeStops[(int)HudSettings.Smoke],
                // Three stops along the track: at the start, the middle and the end.
                t => HudSettings.Smoke = (HudSettings.SmokeStyle)(t < 0.25f ? 0 : t < 0.75f ? 2 : 1),
                () => HudSettings.Smoke.ToString());

            // The box goes through RequestFaceRoads, so during a session it keeps showing the old
            // value until the reload prompt is answered.
            y = BuildCheck(y, "Buildings face roads", () => HudSettings.BuildingsFaceRoads,
                v => RequestFaceRoads(v));

            // One field drives both the slider and its number box.
            var cars = new NumberField {
                get = () => TrafficSettings.CarCount,
                set = v => TrafficSettings.CarCount = v,
            };
            // Traffic runs 50 to 2000 in steps of 10: t = 0.5 gives 1025, divided by 10 is 102.5,
            // which RoundToInt makes 102, so 1020 cars. A typed value goes to set without this
            // rounding.
            y = BuildSlider(y, "Traffic", () => Mathf.InverseLerp(50f, 2000f, cars.get()),
                t => cars.set(Mathf.RoundToInt(Mathf.Lerp(50f, 2000f, t) / 10) * 10),
                () => cars.get().ToString(), cars);

            // Goes through RequestSpeeders, so unticking shows a prompt instead of changing the
            // setting.
            y = BuildCheck(y, "Speeders", () => TrafficSettings.Speeders, v => RequestSpeeders(v));
            Subscribe(a => TrafficSettings.Changed += a, a => TrafficSettings.Changed -= a);

            var walkers = new NumberField {
                get = () => PeopleSettings.Count,
                set = v => PeopleSettings.Count = v,
            };
            // Pedestrians run 0 to 500 in steps of 5.
            y = BuildSlider(y, "Pedestrians", () => Mathf.InverseLerp(0f, 500f, walkers.get()),
                t => walkers.set(Mathf.RoundToInt(Mathf.Lerp(0f, 500f, t) / 5) * 5),
                () => walkers.get().ToString(), walkers);
            y = BuildCheck(y, "Natural walking pace", () => PeopleSettings.NaturalPace,
                v => PeopleSettings.NaturalPace = v);

            Subscribe(a => PeopleSettings.Changed += a, a => PeopleSettings.Changed -= a);

            y = BuildCheck(y, "Speed of sound delay", () => SoundSettings.SpeedOfSoundDelay,
                v => SoundSettings.SpeedOfSoundDelay = v);
            Subscribe(a => SoundSettings.Changed += a, a => SoundSettings.Changed -= a);

            var hint = HudUi.Text("Hint", content, RowIndent, y + 4f, 240f, 28f, 11f, Ink,
                TextAlignmentOptions.TopLeft);
            hint.text = "Alt: free the mouse to use the cockpit\nEsc: close this menu";
            // The 40 px after the hint gives the tail its final height.
            y += 40f;
            // Puts content back on the list so scrolling and later builders use it.
            content = list;
            tail.sizeDelta = new Vector2(ViewWidth, y);

            // Hides the cloud size row while pixelated clouds are off and slides the tail up by
            // that row's height; with a 50 px size row, turning pixelation off moves every lower
            // row up 50 px and shortens the list by 50.
            refreshers.Add(() => {
                bool pixelated = HudSettings.PixelatedClouds;
                float offset = pixelated ? sizeRowHeight : 0f;
                sizeRow.gameObject.SetActive(pixelated);
                tail.anchoredPosition = new Vector2(0f, -(sliderY + offset));
                contentHeight = sliderY + offset + y;
                content.sizeDelta = new Vector2(ViewWidth, contentHeight);
            });

            // Built after the layout refresher is registered, so its own refresher runs second and
            // sees the updated content height.
            BuildScrollbar();
        }

        /// <summary>Refreshes every display on the panel whenever the given event fires, and
        /// unhooks it when the panel is destroyed.</summary>
        void Subscribe(Action<Action> add, Action<Action> remove) {
            // One closure per event, kept in a variable so the remover detaches the same delegate
            // that was added.
            Action all = () => { foreach (var refresh in refreshers) refresh(); };
            add(all);
            unsubscribe.Add(() => remove(all));
        }

        /// <summary>A labelled horizontal slider with its value at the right. A slider with a
        /// number field also takes a typed value when its figure is clicked.</summary>
        float BuildSlider(float y, string text, Func<float> get, Action<float> set,
            Func<string> value, NumberField field = null) {
            var label = HudUi.Text($"{text} label", content, RowIndent, y, 150f,
                20f, 14f, Ink, TextAlignmentOptions.MidlineLeft);
            label.text = text;
            float trackY = y + 20f;
            // The value text sits right-aligned in the last 70 px above the track.
            var shown = HudUi.Text($"{text} value", content,
                RowIndent + trackArt.width - 70, y, 70f, 20f, 14f, Ink, TextAlignmentOptions.MidlineRight);

            HudUi.Page(trackArt, content, RowIndent, trackY);
            // The thumb sits 5 px below the track top; the refresher sets its x.
            var thumb = HudUi.Page(thumbArt, content, RowIndent, trackY + 5f).rectTransform;

            var area = HudUi.Area($"{text} slider", content, RowIndent, trackY, trackArt.width, trackArt.height);
            area.down = (p, _) => {
                // A press on any track abandons a number being typed.
                typing = null;
                set(Mathf.InverseLerp(GrooveLeft, GrooveRight, p.x));
            };
            area.drag = p => set(Mathf.InverseLerp(GrooveLeft, GrooveRight, p.x));

            // Only sliders given a NumberField get a hit area over their figure; a press there
            // starts typing with an empty entry and repaints so the underscore shows.
            if (field != null) {
                var number = HudUi.Area($"{text} value hit", content,
                    RowIndent + trackArt.width - 70, y, 70f, 20f);
                number.down = (p, _) => {
                    field.typed = "";
                    typing = field;
                    foreach (var refresh in refreshers) refresh();
                };
            }

            refreshers.Add(() => {
                // The thumb is centred on the groove point for the value, offset by the row
                // indent, with y negated for the downward layout.
                float offset = Mathf.Lerp(GrooveLeft, GrooveRight, get());
                thumb.anchoredPosition = new Vector2(RowIndent + offset - thumbArt.width * 0.5f, -(trackY + 5f));
                shown.text = field != null && typing == field ? field.typed + "_" : value();
            });
            // The next row starts 8 px below the track.
            return trackY + trackArt.height + 8f;
        }

        /// <summary>A check box and its label; the box shows checked or not, and pressed while
        /// it is held.</summary>
        float BuildCheck(float y, string text, Func<bool> get, Action<bool> set) {
            // The check art is a strip of 32 px frames: 0 unchecked, 1 unchecked and held, 2
            // checked, 3 checked and held.
            var box = HudUi.Image(text, content, checkArt.Sprite(0, 0, 32, 32),
                RowIndent, y, 32f, 32f);
            var label = HudUi.Text($"{text} label", content, RowIndent + 40f, y + 5f,
                200f, 22f, 14f, Ink, TextAlignmentOptions.MidlineLeft);
            label.text = text;
            // The hit area is 240 px wide, so the label is clickable as well as the box.
            var area = HudUi.Area($"{text} hit", content, RowIndent, y, 240f, 32f);

            Action refresh = () => {
                int frame = (get() ? 2 : 0) + (area.Held && area.Inside ? 1 : 0);
                box.sprite = checkArt.Sprite(frame * 32, 0, 32, 32);
            };
            area.down = (p, _) => refresh();
            area.hover = _ => refresh();
            area.up = (p, b) => {
                // Toggles on a left release inside; the box redraws from get(), so a setter that
                // does not change the value at once, like Speeders or Buildings face roads, leaves
                // it showing the real state.
                if (b == PointerEventData.InputButton.Left && area.Inside) set(!get());
                refresh();
            };
            refreshers.Add(refresh);
            // Check rows are 40 px apart.
            return y + 40f;
        }

        /// <summary>The slider track turned upright serves as the scrollbar.</summary>
        void BuildScrollbar() {
            // Swapped dimensions because the art is turned a quarter turn; the bar is centred
            // vertically on the settings view.
            var bar = HudUi.Node("Scrollbar", optionsPage, BarX, ViewY + (ViewHeight - trackArt.width) * 0.5f,
                trackArt.height, trackArt.width);
            Upright("Track", bar, trackArt.Whole, trackArt.width, trackArt.height);
            barThumb = HudUi.Node("Thumb", bar, 0f, 0f, trackArt.height, thumbArt.width);
            Upright("Thumb art", barThumb, thumbArt.Whole, thumbArt.width, thumbArt.height);

            var area = HudUi.Area("Scrollbar hit", bar, 0f, 0f, trackArt.height, trackArt.width);
            area.down = (p, _) => SetScroll(Mathf.InverseLerp(GrooveLeft, GrooveRight, p.y));
            area.drag = p => SetScroll(Mathf.InverseLerp(GrooveLeft, GrooveRight, p.y));

            // Shown only while the list overflows the view, and the scroll is re-applied so a list
            // that just grew or shrank keeps its thumb in step.
            refreshers.Add(() => {
                bar.gameObject.SetActive(contentHeight > ViewHeight);
                ApplyScroll();
            });
        }

        /// <summary>An image centred on its node, turned a quarter turn.</summary>
        static Image Upright(string name, RectTransform parent, Sprite sprite, float width, float height) {
            // The image takes the art's unturned size and is centred on its node before turning;
            // rotating -90 degrees about z lays the horizontal art along the node's height.
            var image = HudUi.Image(name, parent, sprite, 0f, 0f, width, height);
            var rt = image.rectTransform;
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.localRotation = Quaternion.Euler(0f, 0f, -90f);
            return image;
        }

        // -- Scrolling --------------------------------------------------------------

        void ScrollBy(float pixels) {
            // The overflow in pixels; nothing scrolls when the list fits.
            float range = contentHeight - ViewHeight;
            if (range <= 0f) return;
            SetScroll(scroll + pixels / range);
        }

        void SetScroll(float t) {
            scroll = Mathf.Clamp01(t);
            ApplyScroll();
        }

        void ApplyScroll() {
            // Content moves up by the scroll fraction of the overflow; the thumb is moved only
            // once the bar exists.
            float range = Mathf.Max(0f, contentHeight - ViewHeight);
            content.anchoredPosition = new Vector2(0f, scroll * range);
            if (barThumb != null) {
                float offset = Mathf.Lerp(GrooveLeft, GrooveRight, scroll);
                barThumb.anchoredPosition = new Vector2(0f, -(offset - thumbArt.width * 0.5f));
            }
        }

        /// <summary>Typing into a slider's number box: up to four digits, Enter sets the
        /// value, Esc cancels.</summary>
        void TypeNumber(Keyboard keyboard) {
            // Kept before typing may be cleared, so Enter can still write through it.
            var field = typing;
            if (keyboard.escapeKey.wasPressedThisFrame) typing = null;
            else if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame) {
                typing = null;
                // An empty or unparsable entry leaves the setting as it was; at most four digits
                // reach here, so the largest value is 9999, passed to the setter unclamped.
                if (int.TryParse(field.typed, out int typedValue)) field.set(typedValue);
            } else if (keyboard.backspaceKey.wasPressedThisFrame) {
                if (field.typed.Length > 0) field.typed = field.typed[..^1];
            } else {
                for (int k = 0; k <= 9; k++) {
                    // Row and numpad digits both count; past four digits further presses are
                    // ignored, and several digits in one frame are appended in ascending order.
                    if ((keyboard[DigitKeys[k]].wasPressedThisFrame || keyboard[NumpadKeys[k]].wasPressedThisFrame) && field.typed.Length < 4)
                        field.typed += (char)('0' + k);
                }
            }
            // Repaints every frame while typing so the entry and its underscore stay current.
            foreach (var refresh in refreshers) refresh();
        }

        /// <summary>
        /// Indexed by digit value, as is NumpadKeys below, so k is both the index and the digit
        /// appended.
        /// </summary>
        static readonly Key[] DigitKeys = {
            Key.Digit0, Key.Digit1, Key.Digit2, Key.Digit3, Key.Digit4,
            Key.Digit5, Key.Digit6, Key.Digit7, Key.Digit8, Key.Digit9,
        };

        static readonly Key[] NumpadKeys = {
            Key.Numpad0, Key.Numpad1, Key.Numpad2, Key.Numpad3, Key.Numpad4,
            Key.Numpad5, Key.Numpad6, Key.Numpad7, Key.Numpad8, Key.Numpad9,
        };

        // -- Pages ------------------------------------------------------------------

        /// <summary>A 100x28 button: plain, lit on hover or while lit says so, pressed while
        /// held.</summary>
        void BuildButton(RectTransform parent, float x, float y, string text, Action action,
                         Func<bool> lit = null) {
            // The button art is a strip of 100x28 frames: 0 plain, 1 lit, 2 pressed.
            var face = HudUi.Image(text, parent, buttonArt.Sprite(0, 0, 100, 28), x, y, 100f, 28f);
            var label = HudUi.Text($"{text} label", parent, x, y, 100f, 28f, 14f, TitleInk,
                TextAlignmentOptions.Center);
            label.text = text;
            label.fontStyle = FontStyles.Bold;

            var area = HudUi.Area($"{text} hit", parent, x, y, 100f, 28f);
            Action refresh = () => {
                // Held with the pointer inside shows pressed; hovering, or a lit function
                // returning true, shows lit; otherwise plain.
                int frame = area.Held && area.Inside ? 2 : area.Inside || (lit != null && lit()) ? 1 : 0;
                face.sprite = buttonArt.Sprite(frame * 100, 0, 100, 28);
            };
            area.down = (p, _) => refresh();
            area.hover = _ => refresh();
            // The action runs on a left release inside the button, so dragging off before letting
            // go cancels it.
            area.up = (p, b) => {
                bool press = b == PointerEventData.InputButton.Left && area.Inside;
                refresh();
                if (press) action();
            };
            // Every button joins refreshers, so lit states such as the selected tab or preset
            // follow setting changes.
            refreshers.Add(refresh);
        }
        bool GraphicsShown => gfxPage != null && gfxPage.gameObject.activeSelf;

        RectTransform gfxPage, gfxContent, gfxThumb;
        float gfxScroll, gfxHeight;

        /// <summary>The graphics page: a scrolling list of options and the preset buttons.</summary>
        void BuildGraphics() {
            // The Graphics page is built once, hidden, the size of the whole panel.
            gfxPage = HudUi.Node("Graphics page", root, 0f, 0f, root.sizeDelta.x, root.sizeDelta.y);

            // The helpers build into content, so it points at this list while they run.
            var view = HudUi.Node("Graphics", gfxPage, ViewX, ViewY, ViewWidth, ViewHeight);
            view.gameObject.AddComponent<RectMask2D>();
            gfxContent = HudUi.Node("Content", view, 0f, 0f, ViewWidth, ViewHeight);
            var page = content;   // the settings list; restored below
            content = gfxContent;

            float y = 8f;
            // Shows checked only when the hardware supports ray tracing; on other hardware presses
            // are ignored and the box stays empty.
            y = BuildCheck(y, "Ray tracing", () => GraphicsSettings.RayTracing && GraphicsFeatures.RayTracingSupported,
                v => { if (GraphicsFeatures.RayTracingSupported) GraphicsSettings.RayTracing = v; });
            y = BuildCheck(y, "Volumetric clouds", () => GraphicsSettings.VolumetricClouds,
                v => GraphicsSettings.VolumetricClouds = v);
            y = BuildCheck(y, "Volumetric fog", () => GraphicsSettings.VolumetricFog,
                v => GraphicsSettings.VolumetricFog = v);
            y = BuildCheck(y, "Screen-space GI", () => GraphicsSettings.ScreenSpaceGI,
                v => GraphicsSettings.ScreenSpaceGI = v);
            y = BuildCheck(y, "Reflections", () => GraphicsSettings.Reflections,
                v => GraphicsSettings.Reflections = v);
            y = BuildCheck(y, "Ambient occlusion", () => GraphicsSettings.AmbientOcclusion,
                v => GraphicsSettings.AmbientOcclusion = v);
            y = BuildCheck(y, "Contact shadows", () => GraphicsSettings.ContactShadows,
                v => GraphicsSettings.ContactShadows = v);
            // The shadow level's integer value 0..3 is placed at thirds of the track: t = 0.5
            // rounds 1.5 to 2, which ShadowNames shows as Medium. Anti-aliasing below works the
            // same way.
            y = BuildSlider(y, "Shadows", () => (int)GraphicsSettings.Shadows / 3f,
                t => GraphicsSettings.Shadows = (GraphicsFeatures.ShadowLevel)Mathf.RoundToInt(t * 3f),
                () => ShadowNames[(int)GraphicsSettings.Shadows]);
            y = BuildSlider(y, "Anti-aliasing", () => (int)GraphicsSettings.AntiAliasingMode / 3f,
                t => GraphicsSettings.AntiAliasingMode = (GraphicsFeatures.AntiAliasing)Mathf.RoundToInt(t * 3f),
                () => AaNames[(int)GraphicsSettings.AntiAliasingMode]);
            y = BuildCheck(y, "Bloom", () => GraphicsSettings.Bloom,
                v => GraphicsSettings.Bloom = v);
            y = BuildCheck(y, "Motion blur", () => GraphicsSettings.MotionBlur,
                v => GraphicsSettings.MotionBlur = v);
            y = BuildCheck(y, "Water reflections", () => GraphicsSettings.WaterReflections,
                v => GraphicsSettings.WaterReflections = v);
            y = BuildCheck(y, "Water light, caustics", () => GraphicsSettings.WaterLighting,
                v => GraphicsSettings.WaterLighting = v);

            var note = HudUi.Text("Note", content, RowIndent, y + 4f, 240f, 28f,
                11f, Ink, TextAlignmentOptions.TopLeft);
            // The note is blank when ray tracing is supported.
            refreshers.Add(() => note.text = GraphicsFeatures.RayTracingSupported ? ""
                : "Ray tracing needs a DirectX 12\ncard that supports it.");
            y += 40f;

            content = page;
            // No layout refresher here, so the list's height is fixed at build time.
            gfxHeight = y;
            gfxContent.sizeDelta = new Vector2(ViewWidth, gfxHeight);

            // Any graphics change, including a preset, repaints the whole panel, which keeps the
            // preset buttons' lit state in step.
            Subscribe(a => GraphicsSettings.Changed += a, a => GraphicsSettings.Changed -= a);

            var header = HudUi.Text("Preset header", gfxPage, 348f, 92f, 100f, 16f, 11f, Ink,
                TextAlignmentOptions.MidlineLeft);
            header.text = "Preset";
            header.fontStyle = FontStyles.Bold;
            // One button per preset value 0 to 3, lit while it is the current preset.
            for (int i = 0; i < 4; i++) {
                var preset = (GraphicsSettings.Preset)i;
                BuildButton(gfxPage, 348f, GfxPresetY + i * GfxPresetStep, preset.ToString(),
                    () => GraphicsSettings.ApplyPreset(preset),
                    () => GraphicsSettings.Current == preset);
            }
            var custom = HudUi.Text("Custom", gfxPage, 348f, GfxPresetY + 4 * GfxPresetStep, 100f, 20f,
                12f, Ink, TextAlignmentOptions.Center);
            // A plain label reads Custom only while the current preset is Preset.Custom.
            refreshers.Add(() => custom.text = GraphicsSettings.Current == GraphicsSettings.Preset.Custom ? "Custom" : "");

            BuildButton(gfxPage, 348f, 364f, "Back", HideGraphics);
            BuildGraphicsScrollbar();
            gfxPage.gameObject.SetActive(false);
        }

        /// <summary>
        /// Opens at the top of the list each time.
        /// </summary>
        void ShowGraphics() {
            optionsPage.gameObject.SetActive(false);
            gfxPage.gameObject.SetActive(true);
            title.text = "Graphics";
            SetGraphicsScroll(0f);
            foreach (var refresh in refreshers) refresh();
        }

        void HideGraphics() {
            if (gfxPage != null) gfxPage.gameObject.SetActive(false);
            optionsPage.gameObject.SetActive(true);
            title.text = "Options";
        }

        void GraphicsUpdate(Keyboard keyboard) {
            if (keyboard.escapeKey.wasPressedThisFrame) { HideGraphics(); return; }
            if (Mouse.current != null) {
                float wheel = Mouse.current.scroll.ReadValue().y;
                if (wheel != 0f)
                    SetGraphicsScroll(gfxScroll + -Mathf.Sign(wheel) * WheelStep / Mathf.Max(1f, gfxHeight - ViewHeight));
            }
        }

        void BuildGraphicsScrollbar() {
            var bar = HudUi.Node("Graphics scrollbar", gfxPage,
                BarX, ViewY + (ViewHeight - trackArt.width) * 0.5f, trackArt.height, trackArt.width);
            Upright("Track", bar, trackArt.Whole, trackArt.width, trackArt.height);

            gfxThumb = HudUi.Node("Thumb", bar, 0f, 0f, trackArt.height, thumbArt.width);
            Upright("Thumb art", gfxThumb, thumbArt.Whole, thumbArt.width, thumbArt.height);

            var area = HudUi.Area("Scrollbar hit", bar, 0f, 0f, trackArt.height, trackArt.width);
            area.down = (p, _) => SetGraphicsScroll(Mathf.InverseLerp(GrooveLeft, GrooveRight, p.y));
            area.drag = p => SetGraphicsScroll(Mathf.InverseLerp(GrooveLeft, GrooveRight, p.y));

            // Hidden when the list fits in the view; decided once, since the list never changes
            // height.
            bar.gameObject.SetActive(gfxHeight > ViewHeight);
        }

        void SetGraphicsScroll(float t) {
            gfxScroll = Mathf.Clamp01(t);
            float range = Mathf.Max(0f, gfxHeight - ViewHeight);
            gfxContent.anchoredPosition = new Vector2(0f, gfxScroll * range);
            float offset = Mathf.Lerp(GrooveLeft, GrooveRight, gfxScroll);
            gfxThumb.anchoredPosition = new Vector2(0f, -(offset - thumbArt.width * 0.5f));
        }
        bool ResolutionShown => resPage != null && resPage.gameObject.activeSelf;

        /// <summary>
        /// True while the keep-or-revert box is up after a change.
        /// </summary>
        bool Confirming => confirmRoot != null && confirmRoot.gameObject.activeSelf;

        /// <summary>
        /// Builds the Resolution page once, hidden; the size rows themselves are rebuilt on every
        /// visit from the monitor's reported list.
        /// </summary>
        void BuildResolution() {
            resPage = HudUi.Node("Resolution page", root, 0f, 0f, root.sizeDelta.x, root.sizeDelta.y);

            var header = HudUi.Text("Sizes header", resPage, 60f, ResColumnY, 205f, 16f, 11f, Ink,
                TextAlignmentOptions.MidlineLeft);
            header.text = "Size";
            header.fontStyle = FontStyles.Bold;

            var modeHeader = HudUi.Text("Mode header", resPage, ResColumnX, ResColumnY, 150f, 16f, 11f, Ink,
                TextAlignmentOptions.MidlineLeft);
            modeHeader.text = "Display mode";
            modeHeader.fontStyle = FontStyles.Bold;

            var view = HudUi.Node("Resolution list", resPage,
                ResListX, ResListY, ResListWidth, ResListHeight);
            view.gameObject.AddComponent<RectMask2D>();
            resContent = HudUi.Node("Content", view, 0f, 0f, ResListWidth, ResListHeight);
            BuildResolutionScrollbar();

            // One radio per display mode: a check box and its name.
            float modeY = ResColumnY + 20f;
            // One radio per mode. A left press selects it at once (not on release, unlike check
            // boxes), and only changes the page's choice; nothing reaches the screen until Apply.
            foreach (var (mode, name) in ResModes) {
                var box = HudUi.Image(name, resPage, checkArt.Sprite(0, 0, 32, 32),
                    ResColumnX, modeY, 32f, 32f);
                var label = HudUi.Text($"{name} label", resPage, 348f, modeY + 5f, 110f,
                    22f, 14f, Ink, TextAlignmentOptions.MidlineLeft);
                label.text = name;
                var area = HudUi.Area($"{name} hit", resPage, ResColumnX, modeY,
                    150f, 32f);
                Action refresh = () => {
                    int frame = (resMode == mode ? 2 : 0) + (area.Held && area.Inside ? 1 : 0);
                    box.sprite = checkArt.Sprite(frame * 32, 0, 32, 32);
                };
                area.down = (p, b) => {
                    if (b == PointerEventData.InputButton.Left) { resMode = mode; RefreshResolution(); }
                };
                area.hover = _ => refresh();
                area.up = (p, _) => refresh();
                resRefreshers.Add(refresh);
                modeY += ResRadioStep;
            }

            float panelY = modeY + 8f;
            var current = HudUi.Text("Current header", resPage, ResColumnX, panelY, 150f, 16f, 11f, Ink,
                TextAlignmentOptions.MidlineLeft);
            current.text = "Current";
            current.fontStyle = FontStyles.Bold;
            resCurrent = HudUi.Text("Current", resPage, ResColumnX, panelY + 16f, 150f, 32f,
                12f, Ink, TextAlignmentOptions.TopLeft);

            resNotice = HudUi.Text("Notice", resPage, 60f, NoticeY, 400f, 20f, 10f, Ink,
                TextAlignmentOptions.MidlineLeft);
            resNotice.text = ResHint;

            // Apply sits above Back in the button column.
            BuildButton(resPage, 348f, 306f, "Apply", ApplyResolution);
            BuildButton(resPage, 348f, 364f, "Back", HideResolution);

            // Built after the page's other parts so the overlay, a later sibling, draws over them.
            BuildConfirm();

            // Shows the live window size and mode, with a maximized window listed as Windowed.
            resRefreshers.Add(() => resCurrent.text =
                $"{Screen.width} x {Screen.height}\n{ResModeName(NormaliseMode(Screen.fullScreenMode))}");

            resPage.gameObject.SetActive(false);
        }

        /// <summary>A maximized window is shown as the plain Windowed mode.</summary>
        static FullScreenMode NormaliseMode(FullScreenMode mode) =>
            mode == FullScreenMode.MaximizedWindow ? FullScreenMode.Windowed : mode;

        /// <summary>
        /// Any mode not in the table reads as Windowed.
        /// </summary>
        static string ResModeName(FullScreenMode mode) {
            foreach (var (value, name) in ResModes)
                if (value == mode) return name;
            return "Windowed";
        }

        /// <summary>
        /// Rebuilds the size list, picks the current size, resets the seen state and scrolls the
        /// chosen row into the middle.
        /// </summary>
        void ShowResolution() {
            optionsPage.gameObject.SetActive(false);
            resPage.gameObject.SetActive(true);
            confirmRoot.gameObject.SetActive(false);
            title.text = "Resolution";
            resNotice.text = ResHint;

            // Each size is listed once, at its fastest refresh rate.
            var best = new Dictionary<(int, int), ResEntry>();
            // Keeps one entry per size, with the highest refresh rate; an equal rate keeps the
            // first one seen.
            foreach (var res in Screen.resolutions) {
                var key = (res.width, res.height);
                if (best.TryGetValue(key, out var existing) && res.refreshRateRatio.value <= existing.rate.value)
                    continue;
                best[key] = new ResEntry { width = res.width, height = res.height, rate = res.refreshRateRatio };
            }
            resEntries.Clear();
            resEntries.AddRange(best.Values);
            // Sorted by width, then height, both descending: 1920x1200, then 1920x1080, then
            // 1680x1050.
            resEntries.Sort((a, b) => a.width != b.width ? b.width.CompareTo(a.width) : b.height.CompareTo(a.height));

            // Prefers the window's size, then the monitor's current size, then the first entry; it
            // stays -1 only when the list is empty.
            resSelected = FindResolution(Screen.width, Screen.height);
            if (resSelected < 0) resSelected = FindResolution(Screen.currentResolution.width, Screen.currentResolution.height);
            if (resSelected < 0 && resEntries.Count > 0) resSelected = 0;

            // The seen state is taken now so ResolutionUpdate does not treat the current screen as
            // an outside change.
            resMode = NormaliseMode(Screen.fullScreenMode);
            seenWidth = Screen.width;
            seenHeight = Screen.height;
            seenMode = Screen.fullScreenMode;

            RebuildResolutionRows();
            float range = Mathf.Max(0f, resHeight - ResListHeight);
            // Centres the selected row the same way the Character page does, using 16 px rows and
            // a 192 px view.
            SetResolutionScroll(range > 0f && resSelected >= 0 ? (resSelected * ResRowHeight - ResListHeight * 0.5f) / range : 0f);
            RefreshResolution();
            foreach (var refresh in refreshers) refresh();
        }

        /// <summary>
        /// Leaving while the confirm box is up reverts the change first.
        /// </summary>
        void HideResolution() {
            if (Confirming) RevertResolution();
            if (resPage != null) resPage.gameObject.SetActive(false);
            optionsPage.gameObject.SetActive(true);
            title.text = "Options";
        }

        /// <summary>
        /// -1 when the size is not listed.
        /// </summary>
        int FindResolution(int width, int height) =>
            resEntries.FindIndex(e => e.width == width && e.height == height);

        void RefreshResolution() {
            foreach (var refresh in resRefreshers) refresh();
            foreach (var refresh in resRowRefreshers) refresh();
        }

        /// <summary>One row per size, labelled "width x height", with the size in force shown
        /// bold.</summary>
        void RebuildResolutionRows() {
            // Row objects are destroyed (at frame end) and their closures dropped before new rows
            // are made.
            for (int i = resContent.childCount - 1; i >= 0; i--)
                Destroy(resContent.GetChild(i).gameObject);
            resRowRefreshers.Clear();

            for (int i = 0; i < resEntries.Count; i++) {
                int index = i;
                float y = i * ResRowHeight;
                var fill = HudUi.Rect($"Row {i} fill", resContent, Color.clear,
                    0f, y + 1f, ResListWidth, ResRowHeight - 2f);
                var text = HudUi.Text($"Row {i}", resContent, 6f, y,
                    199f, ResRowHeight, 12f, Ink, TextAlignmentOptions.MidlineLeft);
                text.text = resEntries[i].Label;
                var area = HudUi.Area($"Row {i} hit", resContent, 0f, y + 1f,
                    ResListWidth, ResRowHeight - 2f);

                // Bold marks the size in force in the window; the fill marks the row picked for
                // Apply, which can differ.
                Action refresh = () => {
                    bool current = resEntries[index].width == Screen.width && resEntries[index].height == Screen.height;
                    fill.color = resSelected == index ? SlotListening : area.Inside ? SlotHover : Color.clear;
                    text.fontStyle = current ? FontStyles.Bold : FontStyles.Normal;
                };
                area.hover = _ => refresh();
                area.down = (p, b) => {
                    if (b != PointerEventData.InputButton.Left) return;
                    resSelected = index;
                    RefreshResolution();
                };
                resRowRefreshers.Add(refresh);
            }

            // 16 px per row plus 4; the bar shows only when that exceeds the 192 px view.
            resHeight = resEntries.Count * ResRowHeight + 4f;
            resContent.sizeDelta = new Vector2(ResListWidth, resHeight);
            resBar.gameObject.SetActive(resHeight > ResListHeight);
        }

        void ApplyResolution() {
            // Nothing to apply when nothing is selected.
            if (resSelected < 0 || resSelected >= resEntries.Count) return;
            var chosen = resEntries[resSelected];
            // The mode is compared after NormaliseMode, so a maximized window with Windowed picked
            // counts as unchanged.
            if (chosen.width == Screen.width && chosen.height == Screen.height && NormaliseMode(Screen.fullScreenMode) == resMode) {
                resNotice.text = "That is already the current setting.";
                return;
            }

            // The state before the change is saved first so the confirm box can restore it.
            prevWidth = Screen.width; prevHeight = Screen.height;
            prevMode = Screen.fullScreenMode; prevRate = Screen.currentResolution.refreshRateRatio;

            SetScreen(chosen.width, chosen.height, resMode, chosen.rate);

            // Unscaled time, since the game is paused; the countdown starts at 15.
            confirmEnd = Time.unscaledTime + ResConfirmSeconds;
            confirmShown = Mathf.CeilToInt(ResConfirmSeconds);
            confirmText.text = ConfirmMessage(confirmShown);
            confirmRoot.gameObject.SetActive(true);
        }

        /// <summary>A windowed or borderless change takes the monitor's own refresh rate;
        /// exclusive full screen keeps the rate chosen for the mode.</summary>
        static void SetScreen(int width, int height, FullScreenMode mode, RefreshRate rate) {
            // Exclusive full screen is given the entry's refresh rate; other modes use the
            // overload without one.
            if (mode == FullScreenMode.ExclusiveFullScreen) Screen.SetResolution(width, height, mode, rate);
            else Screen.SetResolution(width, height, mode);
        }

        static string ConfirmMessage(int seconds) => $"Keep these settings?\nReverting in {seconds}...";

        /// <summary>The keep-or-revert box shown over the page after a resolution change.</summary>
        void BuildConfirm() {
            // The overlay covers the page, and its dim layer is a raycast target, so rows and
            // buttons beneath cannot be pressed while it is up.
            confirmRoot = HudUi.Node("Confirm", resPage, 0f, 0f, root.sizeDelta.x, root.sizeDelta.y);
            HudUi.Rect("Dim", confirmRoot, new Color(0f, 0f, 0f, 0.55f),
                0f, 0f, root.sizeDelta.x, root.sizeDelta.y).raycastTarget = true;
            HudUi.Rect("Box", confirmRoot, new Color(0.08f, 0.08f, 0.1f, 0.95f),
                90f, 150f, 330f, 130f);

            confirmText = HudUi.Text("Message", confirmRoot, 100f, 160f, 310f, 50f,
                16f, TitleInk, TextAlignmentOptions.Center);
            BuildButton(confirmRoot, 140f, 232f, "Keep", KeepResolution);
            BuildButton(confirmRoot, 270f, 232f, "Revert", RevertResolution);

            confirmRoot.gameObject.SetActive(false);
        }

        /// <summary>
        /// Hides the box and keeps the new setting; the previous values are left unused.
        /// </summary>
        void KeepResolution() {
            confirmRoot.gameObject.SetActive(false);
            resNotice.text = ResHint;
            RefreshResolution();
        }

        void RevertResolution() {
            // Does nothing unless a change is pending, so HideResolution, Esc and the timeout can
            // all call it.
            if (!Confirming) return;
            confirmRoot.gameObject.SetActive(false);
            SetScreen(prevWidth, prevHeight, prevMode, prevRate);
            // Reselects the previous size when it is listed, and sets the mode radio back to the
            // previous mode.
            int i = FindResolution(prevWidth, prevHeight);
            if (i >= 0) resSelected = i;
            resMode = NormaliseMode(prevMode);
            resNotice.text = "Reverted to the previous setting.";
            RefreshResolution();
        }

        void ResolutionUpdate(Keyboard keyboard) {
            if (Confirming) {
                // The old setting comes back when the countdown runs out or on Esc.
                int remaining = Mathf.CeilToInt(confirmEnd - Time.unscaledTime);
                if (remaining <= 0 || keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
                    RevertResolution();
                else if (remaining != confirmShown) {
                    confirmShown = remaining;
                    confirmText.text = ConfirmMessage(remaining);
                }
                return;
            }
            if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame) { HideResolution(); return; }
            if (Mouse.current != null) {
                float wheel = Mouse.current.scroll.ReadValue().y;
                if (wheel != 0f)
                    SetResolutionScroll(resScroll + -Mathf.Sign(wheel) * WheelStep / Mathf.Max(1f, resHeight - ResListHeight));
            }

            // A resolution or mode changed from anywhere else (Alt+Enter, the desktop)
            // refreshes the page.
            if (Screen.width != seenWidth || Screen.height != seenHeight || Screen.fullScreenMode != seenMode) {
                // Only repaints; the selected row and mode radio are left as they were.
                seenWidth = Screen.width; seenHeight = Screen.height; seenMode = Screen.fullScreenMode;
                RefreshResolution();
            }
        }

        void BuildResolutionScrollbar() {
            resBar = HudUi.Node("Resolution scrollbar", resPage,
                ResBarX, ResListY + (ResListHeight - trackArt.width) * 0.5f, trackArt.height, trackArt.width);
            Upright("Track", resBar, trackArt.Whole, trackArt.width, trackArt.height);

            resThumb = HudUi.Node("Thumb", resBar, 0f, 0f, trackArt.height, thumbArt.width);
            Upright("Thumb art", resThumb, thumbArt.Whole, thumbArt.width, thumbArt.height);

            var area = HudUi.Area("Scrollbar hit", resBar, 0f, 0f, trackArt.height, trackArt.width);
            area.down = (p, _) => SetResolutionScroll(Mathf.InverseLerp(GrooveLeft, GrooveRight, p.y));
            area.drag = p => SetResolutionScroll(Mathf.InverseLerp(GrooveLeft, GrooveRight, p.y));
        }

        /// <summary>
        /// The same mapping as the other lists, over this list's own overflow.
        /// </summary>
        void SetResolutionScroll(float t) {
            resScroll = Mathf.Clamp01(t);
            float range = Mathf.Max(0f, resHeight - ResListHeight);
            resContent.anchoredPosition = new Vector2(0f, resScroll * range);
            float offset = Mathf.Lerp(GrooveLeft, GrooveRight, resScroll);
            resThumb.anchoredPosition = new Vector2(0f, -(offset - thumbArt.width * 0.5f));
        }

        // -- Panel lifecycle --------------------------------------------------------

        void Awake() {
            // Show reaches the panel through this.
            instance = this;
            // Sorting order 100 keeps the menu in front of the cockpit's panels.
            CockpitHud.CreateCanvas(gameObject, 100);

            // All art must be loaded before any builder runs, since every row, button and
            // scrollbar reads its sizes.
            var background = OriginalArt.Load("menu4");
            checkArt = OriginalArt.Load("check");
            buttonArt = OriginalArt.Load("button");
            trackArt = OriginalArt.Load("sliderbh");
            thumbArt = OriginalArt.Load("sliderth");

            // The root is centred on the canvas and sized to the background art, so all page
            // coordinates are in that art's pixels.
            root = new GameObject("Menu", typeof(RectTransform)).GetComponent<RectTransform>();
            root.gameObject.layer = gameObject.layer;
            root.SetParent(transform, false);
            root.anchorMin = root.anchorMax = root.pivot = new Vector2(0.5f, 0.5f);
            root.sizeDelta = new Vector2(background.width, background.height);
            // Scaled once now and again on every HUD settings change; OnDestroy removes the
            // handler.
            ApplyScale();
            HudSettings.Changed += ApplyScale;

            var page = HudUi.Page(background, root, 0f, 0f);
            // The background catches pointer presses over the panel's empty areas.
            page.raycastTarget = true;

            title = HudUi.Text("Title", root, 105f, 40f, 305f, 37f, 20f, TitleInk, TextAlignmentOptions.Center);
            title.text = "Options";
            title.fontStyle = FontStyles.Bold;

            optionsPage = HudUi.Node("Options page", root, 0f, 0f, background.width, background.height);
            BuildSettings();

            // Buttons stack 30 px apart from 94. In a user session: Resume 94, City Settings 124,
            // Save Game 154, Save As 184, Leave City 214, Controls 244, Resolution 274, Graphics
            // 304, Character 334. Outside a session Controls comes at 124 and Character at 214.
            // Quit is always at 364.
            float y = 94f;   // the first button's place on the panel
            BuildButton(optionsPage, 348f, y, "Resume", Close);
            // The session buttons are chosen once here, from the state when the panel is built.
            if (Session.Active && !GameFlow.InMenu) {
                if (CitySettingsAvailable) BuildButton(optionsPage, 348f, y += 30f, "City Settings", ShowCitySettings);
                BuildButton(optionsPage, 348f, y += 30f, "Save Game", SaveGame);
                BuildButton(optionsPage, 348f, y += 30f, "Save As", BeginSaveAs);
                BuildButton(optionsPage, 348f, y += 30f, "Leave City", LeaveCity);
            }
            BuildButton(optionsPage, 348f, y += 30f, "Controls", ShowControls);
            BuildButton(optionsPage, 348f, y += 30f, "Resolution", ShowResolution);
            BuildButton(optionsPage, 348f, y += 30f, "Graphics", ShowGraphics);
            BuildButton(optionsPage, 348f, y += 30f, "Character", ShowCharacter);
            BuildButton(optionsPage, 348f, 364f, "Quit", Quit);
            // The sub-pages are built after the settings list, so content points at that list when
            // BuildGraphics saves and restores it.
            BuildControls();
            BuildResolution();
            BuildGraphics();
            BuildCharacter();
            if (CitySettingsAvailable) BuildCitySettings();

            // Hidden until Open.
            root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Detaches this panel from every static event it joined.
        /// </summary>
        void OnDestroy() {
            if (instance == this) instance = null;
            HudSettings.Changed -= ApplyScale;
            foreach (var remove in unsubscribe) remove();
        }

        /// <summary>Scales the panel with the HUD's page scale, but never taller than 1080 px.</summary>
        void ApplyScale() {
            // The 1080 cap only matters at large page scales: for a 480 px tall panel, page scale
            // 2 stays 2, while page scale 3 is cut to 2.25, making the panel exactly 1080 px tall.
            float scale = Mathf.Min(HudSettings.PageScale, 1080f / root.sizeDelta.y);
            root.localScale = new Vector3(scale, scale, 1f);
        }

        /// <summary>
        /// The order of checks decides which part owns the keyboard this frame; each branch returns
        /// so only one acts.
        /// </summary>
        void Update() {
            var keyboard = Keyboard.current;

            // Resolution and Character are served before the keyboard and other-screen checks, so
            // their countdown and preview keep running regardless.
            if (IsOpen && ResolutionShown) { ResolutionUpdate(keyboard); return; }
            if (IsOpen && CharacterShown) { CharacterUpdate(keyboard); return; }
            // With no keyboard, another screen open, or a prompt up, the panel takes no keys; the
            // prompts handle their own keys in OnGUI.
            if (keyboard == null || CheatCodes.IsOpen || Career.MartianScreen.IsOpen || Hangar.HangarMenu.IsOpen
                || Hangar.CheckupMenu.IsOpen || naming || reloadStage != ReloadStage.None || leaveStage != LeaveStage.None) return;

            // A number box being typed into outranks every page.
            if (typing != null) { TypeNumber(keyboard); return; }
            if (IsOpen && ControlsShown) { ControlsUpdate(keyboard); return; }
            if (IsOpen && GraphicsShown) { GraphicsUpdate(keyboard); return; }
            if (IsOpen && CitySettingsShown) { CitySettingsUpdate(keyboard); return; }

            bool inMenu = GameFlow.InMenu;

            // On a menu, Esc can still close an open panel but never opens it.
            if (keyboard.escapeKey.wasPressedThisFrame && Time.frameCount != openedFrame) {
                // The frame that opened the panel does not also close it.
                if (IsOpen) Close();
                else if (!inMenu) Open();
                // On the main menu Esc is left to the menu screens.
            }

            // Only the main settings list scrolls here; every sub-page returned above with its own
            // scrolling.
            if (IsOpen && Mouse.current != null) {
                float wheel = Mouse.current.scroll.ReadValue().y;
                if (wheel != 0f)
                    ScrollBy(-Mathf.Sign(wheel) * WheelStep);
            }
        }

        /// <summary>
        /// Records the frame, shows the panel, hands the cursor to the menu, pauses the game and
        /// repaints.
        /// </summary>
        void Open() {
            IsOpen = true;
            openedFrame = Time.frameCount;
            root.gameObject.SetActive(true);
            CursorCapture.Menu(true);
            // The game is paused while the panel is open.
            savedTimeScale = Time.timeScale;
            Time.timeScale = 0f;
            // Repaints everything so values changed while the panel was closed show correctly.
            foreach (var refresh in refreshers) refresh();
        }

        void Close() {
            // Returns when already closed, so the nested calls from Leave, ReloadNow and WriteSave
            // are harmless.
            if (!IsOpen) return;
            IsOpen = false;
            // Lets BlocksMenu stay true for the rest of this frame.
            closedFrame = Time.frameCount;
            typing = null;
            // Every sub-page is closed, so the next Open shows the options page. A pending
            // resolution change is reverted and City Settings edits are dropped.
            HideControls();
            HideResolution();
            HideGraphics();
            HideCharacter();
            HideCitySettings(commit: false);
            root.gameObject.SetActive(false);
            // Restores the scale saved by the matching Open.
            Time.timeScale = savedTimeScale;
            CursorCapture.Menu(false);
        }
    }
}

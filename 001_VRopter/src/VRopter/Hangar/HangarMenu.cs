/*
 * Runs the hangar as a single overlay object that pauses the game while it exists. Open creates
 * the object. Awake builds the shared page and four pages under it, freezes Time.timeScale,
 * switches the cursor to menu mode, starts a looping sound and shows the hangar picture.
 * Destroying the object restores the saved time scale and the cursor. Show activates exactly one
 * page root, and Update forwards unscaled frame time and Escape to whichever page is current; the
 * picture page turns clicks, keys, hover and edge scrolling into hotspot ids and page switches.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VRopter.HelicopterControls;
using VRopter.Menus;
using VRopter.UI;

namespace VRopter.Hangar
{
    /// <summary>
    /// The hangar: the scrolling hangar picture with its clickable areas, and the
    /// catalog, inventory and mission log rooms on the same page.
    /// </summary>
    public class HangarMenu : MenuScreen
    {
        /// <summary>
        /// Keeps Open from creating a second instance; it is set in Awake and cleared in OnDestroy.
        /// </summary>
        public static bool IsOpen { get; private set; }
        protected override int SortingOrder => 200;

        float savedTimeScale = 1f;
        HangarScenePage scene;
        CatalogPage catalog;
        InventoryPage inventory;
        MissionLogPage log;
        HangarPage current;
        AudioSource hangarSound;

        public static void Open()
        {
            if (IsOpen) return;
            var go = new GameObject("Hangar Menu");
            go.AddComponent<HangarMenu>();
        }

        /// <summary>
        /// Clears the static flag when play starts, since statics can survive between play sessions
        /// when domain reload is disabled.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset() => IsOpen = false;

        void Awake()
        {
            IsOpen = true;
            Debug.Log("HangarMenu: building");
            BuildPage(true);
            EnsureEventSystem();
            scene = new HangarScenePage(this);
            catalog = new CatalogPage(this);
            inventory = new InventoryPage(this);
            log = new MissionLogPage(this);
            foreach (var page in new HangarPage[] { scene, catalog, inventory, log })
            {
                page.Build(Page);
            }
            // Saved before zeroing so that OnDestroy restores whatever scale was in effect, not
            // simply 1.
            savedTimeScale = Time.timeScale;
            Time.timeScale = 0f;
            CursorCapture.Menu(true);
            hangarSound = Sound("hangar.wav", loop: true);
            Show(scene);
            Debug.Log("HangarMenu: open");
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            IsOpen = false;
            Time.timeScale = savedTimeScale;
            CursorCapture.Menu(false);
        }

        public void ShowCatalog() => Show(catalog);
        public void ShowInventory() => Show(inventory);
        public void ShowMissionLog() => Show(log);
        public void ShowHangar() => Show(scene);

        /// <summary>Finish / Escape at the top level.</summary>
        public void Leave() => Destroy(gameObject);

        /// <summary>Plays a one-shot menu sound.</summary>
        public AudioSource PlaySound(string file) => Sound(file);

        void Show(HangarPage page)
        {
            current = page;
            foreach (var p in new HangarPage[] { scene, catalog, inventory, log })
            {
                // Only the chosen page's root stays active. The others are hidden rather than
                // destroyed, so they keep what they built.
                p.Root.gameObject.SetActive(p == page);
            }
            page.OnShown();
        }

        /// <summary>Mouse position in 640x480 page coordinates (y down), or null
        /// when the pointer is off the page.</summary>
        public Vector2? MousePagePoint()
        {
            var mouse = UnityEngine.InputSystem.Mouse.current;
            if (mouse == null) return null;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(Page,
                mouse.position.ReadValue(), null, out var local);
            // The formula treats the local origin as the page centre with y up, and turns it into
            // 640x480 with the origin top-left and y down: local (0, 0) becomes (320, 240), and
            // local (-320, 240) becomes (0, 0).
            var point = new Vector2(local.x + 320f, 240f - local.y);
            // Points outside 0..640 by 0..480 count as off the page; points on the edges
            // themselves count as on it.
            return point.x < 0f || point.y < 0f || point.x > 640f || point.y > 480f ? (Vector2?)null : point;
        }

        void Update()
        {
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            if (current == null) return;
            // Unscaled time is needed because the time scale is zero while the hangar is open, so
            // scaled delta time would stay zero.
            current.Tick(Time.unscaledDeltaTime);
            // Reads current again after Tick, so if Tick switched pages this frame, Escape goes to
            // the newly shown page.
            if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame) current.OnEscape();
        }
    }

    /// <summary>One of the four hangar screens.</summary>
    public abstract class HangarPage
    {
        protected readonly HangarMenu menu;
        public RectTransform Root { get; private set; }

        protected HangarPage(HangarMenu menu) => this.menu = menu;

        /// <summary>
        /// Creates the full-page root first so that the subclass Build can parent its content to
        /// Root. Show later uses Root to hide and show the page.
        /// </summary>
        public void Build(RectTransform page)
        {
            Root = HudUi.Node(GetType().Name, page, 0f, 0f, 640f, 480f);
            Build();
        }

        protected abstract void Build();

        /// <summary>Called when the page becomes the visible one.</summary>
        public virtual void OnShown() { }

        /// <summary>Keys and the edge buttons that only concern the open room.</summary>
        public virtual void Tick(float dt) { }

        /// <summary>Escape pressed while this page is open.</summary>
        public abstract void OnEscape();
    }

    /// <summary>
    /// The hangar picture, wider than the page. Left/Right or the pointer at the
    /// page's edges scroll it, stopping at the picture's edges. Whatever is under
    /// the pointer after it has rested a second is described in a tooltip.
    /// </summary>
    public sealed class HangarScenePage : HangarPage
    {
        const float InitialScroll = 338f;
        const float EdgeWidth = 8f;
        const float ScrollPerSecond = 720f;     // one 640-wide window every 0.89 seconds
        const float TooltipDelay = 1f;
        const float TooltipOffset = 34f;
        const int MaxTooltipId = 25;

        VRopter.UI.ArtPage sceneArt;
        Image sceneImage;
        /// <summary>
        /// Horizontal offset of the picture in pixels: picture x = page x + scroll.
        /// </summary>
        float scroll = InitialScroll;
        /// <summary>
        /// Off-page sentinel. MousePagePoint never returns negative coordinates, so the first real
        /// point always counts as movement.
        /// </summary>
        Vector2 lastMouse = new Vector2(-1f, -1f);
        /// <summary>
        /// Seconds the pointer has rested. It is set to -999 to suppress further lookups until the
        /// pointer moves, since climbing back to 1 would take about 1000 seconds.
        /// </summary>
        float still;
        /// <summary>
        /// Id of the hotspot whose tooltip is showing, or -1 when none is showing.
        /// </summary>
        int tooltipId = -1;
        RectTransform tooltip;
        VRopter.UI.BitmapText tooltipText;

        const float ButtonY = 426f;
        const int ButtonWidth = 140, ButtonHeight = 28;
        const int FirstButtonString = 125;
        static readonly float[] ButtonX = { 22f, 174f, 326f, 478f };

        public HangarScenePage(HangarMenu menu) : base(menu) { }

        protected override void Build()
        {
            bool day = IsDay();
            sceneArt = VRopter.UI.OriginalArt.Load(day ? "dhangar" : "nhangar");
            var viewport = HudUi.Node("Viewport", Root, 0f, 0f, 640f, 480f);
            // Clips the wider picture to the page window.
            viewport.gameObject.AddComponent<RectMask2D>();
            sceneImage = HudUi.Page(sceneArt, viewport, -scroll, 0f);

            // A left click on a hotspot dispatches its id; hotspots are in the
            // picture's own frame, so the scroll is added to the point.
            HudUi.Area("Scene hit", Root, 0f, 0f, 640f, 480f).down = delegate (Vector2 point, PointerEventData.InputButton button)
            {
                if (button != PointerEventData.InputButton.Left) return;
                var hotspot = HangarHotspots.At(point.x + scroll, point.y);
                if (hotspot != null) Dispatch(hotspot.id);
            };

            var buttons = day ? "hdaybutn" : "hnitbutn";
            string[] names = { "Catalog", "Mission Log", "Inventory", "Done" };
            var art = VRopter.UI.OriginalArt.Load(buttons);
            for (int i = 0; i < 4; i++)
            {
                // Buttons 0 to 2 use their index as the id, which matches CatalogId, MissionLogId
                // and InventoryId, and the fourth button leaves. Copying into id gives each lambda
                // its own value; capturing the shared loop variable would hand every button the
                // final value 4, which dispatches nothing.
                int id = i == 3 ? HangarHotspots.ExitId : i;
                new MenuButton(Root, art, ButtonWidth, ButtonHeight, ButtonX[i], ButtonY,
                    GameStrings.Get(FirstButtonString + i, names[i]), () => Dispatch(id), 16f);
            }

            tooltip = HudUi.Node("Tooltip", Root, 0f, 0f, 10f, 10f);
            var background = tooltip.gameObject.AddComponent<Image>();
            background.color = new Color32(236, 232, 200, 240);    // greyish white
            // Keeps the tooltip from catching pointer events meant for the scene area beneath it.
            background.raycastTarget = false;
            tooltipText = VRopter.UI.BitmapText.Create(tooltip, "sans_m_3", 5f, 3f, 10f, 10f,
                VRopter.UI.BitmapFont.Align.Left);
            tooltip.gameObject.SetActive(false);
        }

        /// <summary>Day while the sun is above the horizon; without a sun, the
        /// session's day flag.</summary>
        static bool IsDay()
        {
            var sun = TimeOfDay.Instance;
            // Day also covers a sun slightly below the horizon, down to a height of -0.05.
            return sun != null ? sun.SunHeight > -0.05f : Session.Day;
        }

        void Dispatch(int id)
        {
            // Ids without a case, including hotspots that only carry a tooltip, do nothing when
            // clicked.
            switch (id)
            {
                case HangarHotspots.CatalogId: menu.ShowCatalog(); break;
                case HangarHotspots.MissionLogId: menu.ShowMissionLog(); break;
                case HangarHotspots.InventoryId: menu.ShowInventory(); break;
                case HangarHotspots.ExitId: menu.Leave(); break;
            }
        }

        public override void OnShown()
        {
            // Coming back from another room drops any leftover tooltip and restarts the rest
            // timer.
            HideTooltip();
            still = 0f;
        }

        public override void OnEscape() => menu.Leave();

        public override void Tick(float dt)
        {
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            if (keyboard != null)
            {
                // Each shortcut returns at once, so that frame neither scrolls nor updates the
                // tooltip.
                if (keyboard.cKey.wasPressedThisFrame) { Dispatch(HangarHotspots.CatalogId); return; }
                if (keyboard.mKey.wasPressedThisFrame) { Dispatch(HangarHotspots.MissionLogId); return; }
                if (keyboard.iKey.wasPressedThisFrame) { Dispatch(HangarHotspots.InventoryId); return; }
            }

            var mouse = menu.MousePagePoint();
            float direction = 0f;
            if (keyboard != null)
            {
                if (keyboard.leftArrowKey.isPressed) direction -= 1f;
                if (keyboard.rightArrowKey.isPressed) direction += 1f;
            }
            if (mouse.HasValue)
            {
                // Pointing at an edge overrides the arrow keys, while holding both arrows cancels
                // to zero.
                if (mouse.Value.x < EdgeWidth) direction = -1f;
                else if (mouse.Value.x > 640f - EdgeWidth) direction = 1f;
            }
            if (direction != 0f)
            {
                // Clamped so the picture never leaves the window: with a 1280-wide picture, scroll
                // stays within 0..640, and a frame of 1/60 s moves it 12 px.
                scroll = Mathf.Clamp(scroll + direction * ScrollPerSecond * dt, 0f, sceneArt.width - 640f);
                VRopter.UI.HudUi.Place(sceneImage.rectTransform, -scroll, 0f, sceneArt.width, sceneArt.height);
            }

            // Scrolling counts as movement, so the tooltip hides while the view moves.
            UpdateTooltip(mouse, dt, scrolling: direction != 0f);
        }

        /// <summary>The pointer must rest a second before a tooltip shows; any
        /// movement or scrolling re-arms the wait.</summary>
        void UpdateTooltip(Vector2? mouse, float dt, bool scrolling)
        {
            // Losing the pointer also hides the tooltip and stores the sentinel.
            if (!mouse.HasValue || scrolling || mouse.Value != lastMouse)
            {
                still = 0f;
                HideTooltip();
                lastMouse = mouse ?? new Vector2(-1f, -1f);
                return;
            }
            // A tooltip is already showing for this resting point.
            if (tooltipId >= 0) return;
            still += dt;
            if (still < TooltipDelay) return;
            var hotspot = HangarHotspots.At(mouse.Value.x + scroll, mouse.Value.y);
            // No hotspot, or an id above 25 such as ExitId, gets no tooltip. The -999 keeps the
            // lookup from repeating every frame while the pointer stays put.
            if (hotspot == null || hotspot.id > MaxTooltipId) { still = -999f; return; }
            // Hotspot ids 0 to 25 map to strings 100 to 125, and CRLF line breaks are reduced to
            // \n before wrapping.
            string text = GameStrings.Get(HangarHotspots.TooltipStringBase + hotspot.id, "").Replace("\r\n", "\n");
            if (text.Length == 0) { still = -999f; return; }
            tooltipId = hotspot.id;
            var font = VRopter.UI.BitmapFont.Load("sans_m_3");
            int lines = 0, width = 0;
            foreach (string line in font.Wrap(text, 0)) { lines++; width = Mathf.Max(width, font.Measure(line)); }
            tooltipText.Rebuild(text, width, lines * font.LineStep);
            // The extra 10 and 6 leave the text's 5 and 3 pixel inset on both sides of the box.
            float boxWidth = width + 10f, boxHeight = lines * font.LineStep + 6f;
            // In the upper half the box goes below the pointer, in the lower half above it:
            // pointer y 100 gives boxY 134, and pointer y 300 with a 40-high box gives 300 - 34 -
            // 40 = 226.
            float boxY = mouse.Value.y < 240f ? mouse.Value.y + TooltipOffset : mouse.Value.y - TooltipOffset - boxHeight;
            // The box starts at the pointer but is pulled left so it never runs past the right
            // edge.
            float boxX = Mathf.Clamp(mouse.Value.x, 0f, 640f - boxWidth);
            VRopter.UI.HudUi.Place(tooltip, boxX, Mathf.Clamp(boxY, 0f, 480f - boxHeight), boxWidth, boxHeight);
            tooltip.gameObject.SetActive(true);
            menu.PlaySound("menu.wav");
        }

        void HideTooltip()
        {
            tooltipId = -1;
            if (tooltip != null) tooltip.gameObject.SetActive(false);
        }
    }
}

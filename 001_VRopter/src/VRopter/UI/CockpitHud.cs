/*
 * Builds a screen-space overlay canvas for the cockpit panels and drives them each frame from the
 * active helicopter. Install spawns one instance after a scene load outside the menu level. Awake
 * creates corner-anchored groups, has each panel build into its group, scales them from
 * HudSettings and hides the cockpit. Update always refreshes messages and the ticker and keeps an
 * EventSystem for clicks; it shows and refreshes the dash, flaps, seats and map only while the
 * player is on board a helicopter with a model. The shared HudContext is updated first so every
 * panel reads the same frame's state.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using EventSystem = UnityEngine.EventSystems.EventSystem;

namespace VRopter.UI
{
    /// The back cockpit overlay: background page, dash, flap tool strips,
    /// the map and the seat window, plus message and ticker readouts — laid
    /// out against a 1920x1080 reference resolution.
    /// Visible only while the player is seated.
    public class CockpitHud : MonoBehaviour
    {
        /// <summary>
        /// The seat window starts 1px above the map's bottom edge, so the two panels share one
        /// pixel row.
        /// </summary>
        private const int MapOverlap = 1;

        private Canvas canvas;

        // Panel groups, each hugging one screen corner; the map and the seat
        // window stack in one right column.
        private RectTransform cockpit, instruments, mapAndSeats, toolColumn, corner;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            if (VRopter.Menus.GameFlow.InMenu) return;
            // Skips creation when an instance already exists, so repeated scene loads do not stack
            // HUDs.
            if (Object.FindAnyObjectByType<CockpitHud>() != null) return;
            new GameObject("Cockpit HUD").AddComponent<CockpitHud>();
        }

        private void Awake()
        {
            // Sorting order 10 draws above overlay canvases with a lower order.
            canvas = CreateCanvas(gameObject, 10);

            // Parent of the four corner groups, so hiding it hides every panel, while messages and
            // the ticker, built directly on this transform, stay visible.
            cockpit = Stretch("Cockpit", transform);

            var cornerArt = OriginalArt.Load("dash0");
            // Sized to the dash0 art and pinned top-left.
            corner = Group("Corner", new Vector2(0, 1), cornerArt.width, cornerArt.height);
            HudUi.Page(cornerArt, corner, 0, 0);

            toolColumn = Group("ToolColumn", new Vector2(1, 1), FlapPanel.Width, FlapPanel.Height);
            flaps.Build(toolColumn);

            instruments = Group("Instruments", new Vector2(0, 0), DashPanel.Width, DashPanel.Height);
            dash.Build(instruments);

            // Starts as tall as the map alone; StackMapAndSeats grows it once the seat window
            // reports a size.
            mapAndSeats = Group("MapAndSeats", new Vector2(1, 0), SeatPanel.Width, MapPanel.Height);
            map.Build(mapAndSeats, 1f, 0f);
            seats.Build(mapAndSeats);

            messages.Build(transform);
            ticker.Build(transform);
            ApplyScale();
            // Rescales on every settings change; OnDestroy unsubscribes so the static event never
            // calls a destroyed HUD.
            HudSettings.Changed += ApplyScale;
            // Hidden until Update finds the player seated.
            cockpit.gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            HudSettings.Changed -= ApplyScale;
            ticker.Destroy();
        }

        public static Canvas CreateCanvas(GameObject go, int sortingOrder)
        {
            go.layer = LayerMask.NameToLayer("UI");
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = sortingOrder;
            canvas.pixelPerfect = false;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // Match 1 scales by screen height alone: 2560x1440 gives a factor of about 1.33, while
            // a 3840x1080 ultrawide stays at 1.0 and shows more width.
            scaler.matchWidthOrHeight = 1f;
            // Lets HUD controls receive pointer clicks.
            go.AddComponent<GraphicRaycaster>();
            return canvas;
        }

        private static RectTransform Stretch(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.layer = parent.gameObject.layer;
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            return rt;
        }

        /// A group sized, anchored and pivoted to one screen corner; its
        /// children lay out in cockpit-image pixels with (0,0)=top-left,
        /// regardless of which corner it hugs.
        private RectTransform Group(string name, Vector2 screenCorner, float width, float height)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.layer = cockpit.gameObject.layer;
            var rt = (RectTransform)go.transform;
            rt.SetParent(cockpit, false);
            // Anchor and pivot share the corner, so zero offset pins the group's corner to the
            // screen's: (1,0) puts its bottom-right at the screen's bottom-right.
            rt.anchorMin = rt.anchorMax = rt.pivot = screenCorner;
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(width, height);
            return rt;
        }

        private void ApplyScale()
        {
            float s = HudSettings.PageScale;
            // Messages and ticker are not scaled with the pages.
            foreach (var rt in new[] { instruments, mapAndSeats, toolColumn, corner })
                rt.localScale = new Vector3(s, s, 1f);
        }

        private void Update()
        {
            // Ticker and messages update whether seated or not.
            messages.Refresh();
            ticker.Refresh();

            EnsureEventSystem();

            var helicopters = VRopter.HelicopterControls.HelicopterFleet.Instance;
            var flying = helicopters != null ? helicopters.Active : null;
            // Any missing link, whether fleet, active helicopter, model or on-board player, counts
            // as not seated.
            bool seated = flying != null && flying.model != null && flying.PlayerOnBoard;
            // SetActive runs only on a change, not every frame.
            if (cockpit.gameObject.activeSelf != seated)
                cockpit.gameObject.SetActive(seated);
            if (!seated) return;

            // Context must update before the panels that read it.
            context.Update(flying);
            dash.Refresh(context);
            flaps.Refresh(context);
            // The seat panel signals a change by returning true; restacking then uses its window's
            // new height.
            if (seats.Refresh(context))
                StackMapAndSeats();
            map.Refresh(context);
        }

        /// Place the seat window below the map and size the group to hold
        /// both.
        private void StackMapAndSeats()
        {
            float seatHeight = seats.Window.sizeDelta.y;
            float mapTop = MapPanel.Height - MapOverlap;
            // Group height is map height minus the overlap plus seat height, and the seat window
            // sits at y = map height - 1 from the group's top.
            mapAndSeats.sizeDelta = new Vector2(SeatPanel.Width, mapTop + seatHeight);
            HudUi.Place(seats.Window, 0, mapTop, SeatPanel.Width, seatHeight);
        }

        private void EnsureEventSystem()
        {
            if (ownEventSystem != null)
            {
                // The game's account menu ships its own; two at once spam
                // "More than one EventSystem" and leave "current" arbitrary.
                if (Object.FindObjectsByType<EventSystem>(FindObjectsSortMode.None).Length > 1)
                    Destroy(ownEventSystem.gameObject);
                return;
            }
            // A HUD EventSystem is created only when none exists and the cursor is free, the only
            // time HUD controls can be clicked.
            if (EventSystem.current != null || !CursorCapture.CursorFree) return;
            var go = new GameObject("HUD EventSystem",
                typeof(EventSystem), typeof(InputSystemUIInputModule));
            ownEventSystem = go.GetComponent<EventSystem>();
        }

        private readonly DashPanel dash = new DashPanel();
        private readonly MapPanel map = new MapPanel();
        private readonly SeatPanel seats = new SeatPanel();
        private readonly FlapPanel flaps = new FlapPanel();
        private readonly HudMessages messages = new HudMessages();
        private readonly HudTicker ticker = new HudTicker();
        private readonly HudContext context = new HudContext();
        /// <summary>
        /// Only the EventSystem this HUD created, tracked so it can be dropped when another one
        /// appears.
        /// </summary>
        private EventSystem ownEventSystem;
    }
}

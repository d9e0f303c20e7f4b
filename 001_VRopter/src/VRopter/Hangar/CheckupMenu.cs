/*
 * Builds and runs the check-up screen for one helicopter. Open hands the helicopter over through a
 * static field because AddComponent runs Awake at once; Awake takes it, builds the panel, labels,
 * three sliders and two buttons, then freezes time and frees the cursor. Every slider move calls
 * Changed, which rebuilds an order from the slider values and rewrites the cost readouts and the
 * total. Ok passes that order to Checkup.Apply; Ok, Cancel, Enter and Escape all end in destroying
 * the object, and OnDestroy undoes the time freeze and the cursor state.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using VRopter.HelicopterControls;
using VRopter.Menus;
using VRopter.UI;

namespace VRopter.Hangar
{
    /// <summary>
    /// The check-up terminal's screen: three sliders, damage, fuel and teargas,
    /// the cost of each and a running total of the bill, and Ok or Cancel.
    ///
    /// Time stands still while it is open. Ok charges for the order and carries
    /// it out; the sliders start at the most that can be bought.
    /// </summary>
    public partial class CheckupMenu : MenuScreen
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy; Open refuses while it is set, so Open never
        /// stacks a second screen on the first.
        /// </summary>
        public static bool IsOpen { get; private set; }

        private const int PanelWidth = 444, PanelHeight = 462;
        private const int TitleString = 590, FundsString = 591, TotalString = 592;
        private const int DamageString = 593, FuelString = 594, TearGasString = 595;
        private const int OkString = 596, CancelString = 597, CostString = 598;
        private const float TitleSize = 22f, TextSize = 11f;

        private static readonly RectInt DamageTrack = new RectInt(91, 108, 26, 202);
        private static readonly RectInt FuelTrack = new RectInt(191, 176, 26, 202);
        private static readonly RectInt TearGasTrack = new RectInt(333, 108, 26, 202);

        /// <summary>
        /// Holds the helicopter only between Open and the Awake it triggers; Awake clears it
        /// straight away.
        /// </summary>
        private static HelicopterControl pending;

        private HelicopterControl heli;
        private Slider damage, fuel, teargas;
        private TextMeshProUGUI fundsValue, totalValue;
        private TextMeshProUGUI damageCost, fuelCost, teargasCost;
        private float savedTimeScale = 1f;

        public static void Open(HelicopterControl heli)
        {
            // A helicopter without a model is refused here because the slider maxima read its hit
            // points and fuel.
            if (IsOpen || heli == null || heli.model == null)
                return;
            pending = heli;
            new GameObject("Checkup Menu").AddComponent<CheckupMenu>();
        }

        /// <summary>
        /// Runs before any scene loads, so IsOpen and pending start cleared even when static fields
        /// survive from an earlier play session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            IsOpen = false;
            pending = null;
        }

        protected override int SortingOrder => 200;

        private void Awake()
        {
            IsOpen = true;
            heli = pending;
            pending = null;

            BuildPage(false);
            EnsureEventSystem();

            ArtPage panel = OriginalArt.Load("checkup");
            RectTransform win = HudUi.Node("Checkup", Page, 98f, 9f, PanelWidth, PanelHeight);
            HudUi.Page(panel, win, 0f, 0f);

            // Label takes corner coordinates; the title box from 112,36 to 344,66 becomes a 232 by
            // 30 rectangle.
            Label(win, GameStrings.Get(TitleString, "Check-up"), 112, 36, 344, 66,
                TitleSize, MenuInkLit, true);
            Label(win, GameStrings.Get(FundsString, "Funds:"), 72, 70, 148, 85,
                TextSize, MenuInkLit, true);
            fundsValue = Label(win, "", 154, 70, 206, 85, TextSize, ReadoutInk, false);
            Label(win, GameStrings.Get(TotalString, "Total Cost:"), 236, 70, 328, 85,
                TextSize, MenuInkLit, true);
            totalValue = Label(win, "", 332, 70, 380, 85, TextSize, ReadoutInk, false);

            Label(win, GameStrings.Get(DamageString, "Damage"), 52, 327, 154, 347,
                TextSize, MenuInkLit, true);
            Label(win, GameStrings.Get(FuelString, "Fuel"), 147, 107, 268, 127,
                TextSize, MenuInkLit, true);
            Label(win, GameStrings.Get(TearGasString, "Teargas"), 287, 327, 405, 347,
                TextSize, MenuInkLit, true);
            damageCost = Label(win, "", 64, 341, 147, 358,
                TextSize, MenuInkLit, true);
            fuelCost = Label(win, "", 167, 122, 255, 138,
                TextSize, MenuInkLit, true);
            teargasCost = Label(win, "", 305, 341, 389, 358,
                TextSize, MenuInkLit, true);

            Sprite thumb = OriginalArt.Load("slidertv").Whole;
            // Damage and fuel sliders count dollars, already tripled away from an airport, while
            // the teargas slider counts rounds, which the order turns into dollars at 50 each.
            damage = new Slider(win, DamageTrack, thumb, Checkup.DamageMax(heli), Changed);
            fuel = new Slider(win, FuelTrack, thumb, Checkup.FuelMax(heli), Changed);
            teargas = new Slider(win, TearGasTrack, thumb, Checkup.TearGasMax(), Changed);

            ArtPage button = OriginalArt.Load("button");
            new MenuButton(win, button, 100, 28, 186f, 390f, GameStrings.Get(OkString, "OK"), Ok, 14f);
            new MenuButton(win, button, 100, 28, 288f, 390f, GameStrings.Get(CancelString, "Cancel"),
                Close, 14f);

            // The previous time scale is kept so OnDestroy puts back whatever was running rather
            // than forcing 1; the field's default of 1 covers a destroy before this line runs.
            savedTimeScale = Time.timeScale;
            Time.timeScale = 0f;
            CursorCapture.Menu(true);
            // Fills the readouts for the starting slider positions, once every label and slider
            // exists, so the bill opens at the full cost of everything on offer.
            Changed();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Restores time and cursor whichever way the screen closed, since Ok, Cancel, Enter
            // and Escape all end in Destroy.
            IsOpen = false;
            Time.timeScale = savedTimeScale;
            CursorCapture.Menu(false);
        }

        private static TextMeshProUGUI Label(Transform parent, string text,
                                             int x0, int y0, int x1, int y1,
                                             float size, Color color, bool centred)
        {
            var l = HudUi.Text("Label", parent, x0, y0, x1 - x0, y1 - y0, size, color,
                centred ? TextAlignmentOptions.Center : TextAlignmentOptions.Left);
            l.text = text;
            return l;
        }

        private void Changed()
        {
            Checkup.Order order = Order();
            string word = GameStrings.Get(CostString, "Cost:");
            // Example: damage at 120, fuel at 40 and teargas at 3 rounds show costs of 120, 40 and
            // 150 and a total of 310.
            damageCost.text = $"{word} {order.damage}";
            fuelCost.text = $"{word} {order.fuel}";
            teargasCost.text = $"{word} {order.TearGasDollars}";
            fundsValue.text = Session.Cash.ToString();
            totalValue.text = order.Total.ToString();
        }

        private Checkup.Order Order()
        {
            return new Checkup.Order
            {
                damage = damage.Value,
                fuel = fuel.Value,
                teargasRounds = teargas.Value,
            };
        }

        private void Ok()
        {
            // Order reads the sliders afresh, so what is charged matches the readouts last drawn
            // by Changed.
            Checkup.Apply(heli, Order());
            Close();
        }

        private void Close()
        {
            Destroy(gameObject);
        }

        /// <summary>
        /// Return accepts and Escape cancels, so the page can be run from the
        /// keyboard.
        /// </summary>
        private void Update()
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null)
                return;
            // Returning here means a frame with both Enter and Escape pressed accepts rather than
            // cancels.
            if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)
            {
                Ok();
                return;
            }
            if (keyboard.escapeKey.wasPressedThisFrame)
                Close();
        }

        /// <summary>
        /// A vertical slider: pressing or dragging on the track sets its value,
        /// from nothing up to its largest value, which is where it starts.
        /// </summary>
        private sealed partial class Slider
        {
            public int Value { get; private set; }

            private readonly RectInt track;
            private readonly Image thumb;
            private readonly int max;
            private readonly System.Action changed;

            private const int ThumbWidth = 22;
            private const int ThumbHeight = 18;

            public Slider(Transform parent, RectInt track, Sprite thumbSprite, int max, System.Action changed)
            {
                this.track = track;
                // A negative maximum clamps to zero, giving a slider that starts at nothing and
                // has no range.
                this.max = Mathf.Max(0, max);
                this.changed = changed;
                Value = this.max;

                thumb = HudUi.Image("Thumb", parent, thumbSprite, 0f, 0f, ThumbWidth, ThumbHeight);

                // The track has no picture of its own, so the press goes on an
                // invisible panel over it.
                PointerArea area = HudUi.Area("Track", parent, track.x, track.y, track.width, track.height);
                // Only a left-button press sets the value, while drags go straight to Set with no
                // button test.
                area.down = (p, button) => { if (button == PointerEventData.InputButton.Left) Set(p); };
                area.drag = Set;

                Place();
            }
        }
    }
}

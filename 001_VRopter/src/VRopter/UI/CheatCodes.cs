using System;
using UnityEngine;
using UnityEngine.InputSystem;
using VRopter.Career;
using VRopter.Hangar;
using VRopter.HelicopterControls;
using VRopter.Menus;
using VRopter.World;

namespace VRopter.UI
{
    /// <summary>
    /// The cheat-code entry overlay. In a city the ` key opens it while no other menu is up; a code
    /// typed and entered toggles what it is named after and says so on the HUD; Esc closes it.
    /// While it is open other menus take no keys.
    /// </summary>
    public class CheatCodes : MonoBehaviour
    {
        public static bool IsOpen { get; private set; }

        // Each code toggles one cheat and hands back whether it is now on.
        static readonly (string code, string label, Func<bool> toggle)[] Toggles =
        {
            ("nodamage", "No damage", () => HelicopterCheats.NoDamage = !HelicopterCheats.NoDamage),
            ("infinitefuel", "Infinite fuel", () => HelicopterCheats.InfiniteFuel = !HelicopterCheats.InfiniteFuel),
            ("superpower", "Super power", () => HelicopterCheats.SuperPower = !HelicopterCheats.SuperPower),
            ("easyflightmodel", "Easy flight model", () => HelicopterCheats.EasyFlightModel = !HelicopterCheats.EasyFlightModel),
            ("mousesteer", "Mouse steering", () => HelicopterCheats.MouseSteer = !HelicopterCheats.MouseSteer),
            ("speedmultiplier", "Double speed", () => (HelicopterCheats.SpeedMultiplier = HelicopterCheats.SpeedMultiplier == 1f ? 2f : 1f) != 1f),
            ("showallflaps", "All tool flaps", () => HudSettings.ShowAllFlaps = !HudSettings.ShowAllFlaps),
            ("theatermovies", "Theater movies", TheaterMovies.ToggleCheat),
        };

        string typed = "";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            IsOpen = false;
            // The account menu level has no cheats.
            if (GameFlow.InMenu || FindAnyObjectByType<CheatCodes>() != null) return;
            new GameObject("Cheat Codes").AddComponent<CheatCodes>();
        }

        void Update()
        {
            var keyboard = Keyboard.current;
            if (IsOpen || keyboard == null || !keyboard[Key.Backquote].wasPressedThisFrame) return;
            if (OptionsMenu.IsOpen || MartianScreen.IsOpen || HangarMenu.IsOpen || CheckupMenu.IsOpen) return;
            IsOpen = true;
            typed = "";
            CursorCapture.Menu(true);
        }

        void OnDestroy()
        {
            if (IsOpen) CursorCapture.Menu(false);
            IsOpen = false;
        }

        void OnGUI()
        {
            if (!IsOpen) return;
            var ev = Event.current;
            if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape) {
                ev.Use();
                IsOpen = false;
                CursorCapture.Menu(false);
                return;
            }
            if (ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter)) {
                ev.Use();
                HudMessages.Show(Apply(typed.Trim().ToLowerInvariant()));
                typed = "";
                return;
            }
            var rect = new Rect(Screen.width * 0.5f - 200f, Screen.height * 0.2f, 400f, 60f);
            GUI.Box(rect, "Cheat code:");
            GUI.SetNextControlName("CheatCode");
            typed = GUI.TextField(new Rect(rect.x + 10f, rect.y + 30f, rect.width - 20f, 22f), typed);
            GUI.FocusControl("CheatCode");
        }

        /// <summary>Sets what the code names; the HUD line that says what it did.</summary>
        static string Apply(string code)
        {
            foreach (var (name, label, toggle) in Toggles)
                if (code == name) return label + (toggle() ? " on" : " off");
            if (code == "revealphoto") {
                TheaterMovies.RevealPhoto();
                return "Photo revealed";
            }
            if (code == "starteroverride") {
                // Steps through the fleet's types, then back to the usual starter; a new game starts with it.
                var types = HelicopterFleetConfig.Instance.types;
                int at = Array.IndexOf(types, HelicopterCheats.StarterOverride);
                HelicopterCheats.StarterOverride = at + 1 < types.Length ? types[at + 1] : null;
                return "Starter: " + (HelicopterCheats.Starter != null ? HelicopterCheats.Starter.displayName : "none");
            }
            return "Unknown code";
        }
    }
}

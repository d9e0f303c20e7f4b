/*
 * Keeps one static table of rebindable actions, each row with three binding slots, loaded lazily
 * from PlayerPrefs on first use and written back in full after every change. Pressed and Down
 * search the table for rows with the asked action number. They resolve each slot's control path to
 * a control on the current keyboard, mouse or gamepad through a cache, and require the slot's
 * modifiers to be held. HUD hold buttons feed a separate held set through SetHeld. Reserved,
 * Assign, ResetSection and Describe serve the Controls page, and the fixed-key lists show and
 * guard keys no action may take.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace VRopter.World
{
    /// <summary>
    /// The game's input actions over the Input System: one table of numbered actions, each with a
    /// key, an alternative key and a gamepad button, rebindable on the options' Controls page and
    /// kept in PlayerPrefs. The overloads of Pressed that take an action ask the same table; the
    /// HUD's hold buttons add a virtual hold that Pressed and Down report like a key.
    /// </summary>
    public static class OriginalInput
    {
        /// <summary>Every action, by its number in the table. ActionIndex and InputActionName name
        /// the same numbers.</summary>
        public enum Action
        {
            /// <summary>
            /// The numbers are not contiguous; Pressed(int) and the PlayerPrefs keys use them
            /// directly, so changing a value detaches its saved bindings.
            /// </summary>
            Fire = 2,
            Forward = 3, Back = 4, BankLeft = 5, BankRight = 6, TurnLeft = 7, TurnRight = 8, Climb = 9, Descend = 10,
            BucketRelease = 11, BucketStow = 12, BucketLeak = 13, HarnessRelease = 14, HarnessStow = 15, WaterCannon = 16,
            Megaphone0 = 17,    // to 21, one per message
            PreviousMission = 29, NextMission = 30,
            RaiseCamera = 31, CameraView = 32, BackUp = 33, TakeUp = 34, BubbleUp = 35, BubbleDown = 36,
            RotateRightWithPan = 37, RotateLeftWithPan = 38,
            SendPolice = 39, PoliceChase = 40, SendFireEngine = 41, SendAmbulance = 42,
            LaserPitchUp = 46, LaserPitchDown = 47, LaserYawLeft = 48, LaserYawRight = 49,
            EnterHangar = 50, Checkup = 64,
        }

        public enum Section { OnFoot, Helicopter }

        /// <summary>
        /// Bit flags that combine: Ctrl with Shift is 3.
        /// </summary>
        public const int Shift = 1, Ctrl = 2, Alt = 4;

        /// <summary>One binding: a control path such as "&lt;Keyboard&gt;/h" and the modifiers held
        /// with it. The default value is the empty binding.</summary>
        public struct Bind
        {
            public readonly string path;
            public readonly int modifiers;

            public Bind(string path, int modifiers)
            {
                this.path = path;
                this.modifiers = modifiers;
            }

            /// <summary>
            /// The default struct has a null path, so it counts as empty.
            /// </summary>
            public bool IsEmpty => string.IsNullOrEmpty(path);

            /// <summary>
            /// An empty binding never matches anything, not even another empty one, so cleared
            /// slots never clash; paths compare without case, modifiers exactly.
            /// </summary>
            public bool Same(Bind other) =>
                !IsEmpty && string.Equals(path, other.path, System.StringComparison.OrdinalIgnoreCase) && modifiers == other.modifiers;
        }

        /// <summary>One row of the table: the action, its label and its three slots.</summary>
        public sealed class Entry
        {
            public readonly string label;
            /// <summary>
            /// Slot 0 holds the default key; the other two start empty.
            /// </summary>
            public readonly Bind[] slots = new Bind[3];
            internal readonly int action;
            internal readonly Section section;
            internal readonly Bind[] defaults;

            internal Entry(Section section, Action action, string label, string key, int modifiers = 0)
            {
                this.section = section;
                this.action = (int)action;
                this.label = label;
                // Kept apart from slots so ResetSection can restore them after rebinding.
                defaults = new[] { new Bind("<Keyboard>/" + key, modifiers), default, default };
                defaults.CopyTo(slots, 0);
            }
        }

        /// <summary>
        /// Rows appear on the Controls page in this order, split by section.
        /// </summary>
        static readonly Entry[] table =
        {
            new(Section.OnFoot, Action.EnterHangar, "Enter the hangar", "h", Ctrl),
            new(Section.OnFoot, Action.Checkup, "Check-up", "c", Ctrl),
            new(Section.Helicopter, Action.Forward, "Fly forward", "upArrow"),
            new(Section.Helicopter, Action.Back, "Fly back", "downArrow"),
            new(Section.Helicopter, Action.BankLeft, "Bank left", "leftArrow"),
            new(Section.Helicopter, Action.BankRight, "Bank right", "rightArrow"),
            new(Section.Helicopter, Action.TurnLeft, "Turn left", "comma"),
            new(Section.Helicopter, Action.TurnRight, "Turn right", "period"),
            new(Section.Helicopter, Action.Climb, "Climb", "q"),
            new(Section.Helicopter, Action.Descend, "Descend", "z"),
            new(Section.Helicopter, Action.Fire, "Fire missile / tear gas", "f"),
            new(Section.Helicopter, Action.WaterCannon, "Gun / water cannon", "x"),
            new(Section.Helicopter, Action.BucketRelease, "Lower bucket", "b"),
            new(Section.Helicopter, Action.BucketStow, "Raise bucket", "v"),
            new(Section.Helicopter, Action.BucketLeak, "Dump water", "n"),
            new(Section.Helicopter, Action.HarnessRelease, "Lower harness", "j"),
            new(Section.Helicopter, Action.HarnessStow, "Raise harness", "u"),
            new(Section.Helicopter, Action.Megaphone0, "Megaphone: report traffic", "f6"),
            new(Section.Helicopter, Action.Megaphone0 + 1, "Megaphone: stop criminal", "f7"),
            new(Section.Helicopter, Action.Megaphone0 + 2, "Megaphone: evacuate", "f8"),
            new(Section.Helicopter, Action.Megaphone0 + 3, "Megaphone: disperse", "f9"),
            new(Section.Helicopter, Action.Megaphone0 + 4, "Megaphone: greet", "f10"),
            new(Section.Helicopter, Action.LaserPitchUp, "Spotlight up", "numpad8"),
            new(Section.Helicopter, Action.LaserPitchDown, "Spotlight down", "numpad2"),
            new(Section.Helicopter, Action.LaserYawLeft, "Spotlight left", "numpad4"),
            new(Section.Helicopter, Action.LaserYawRight, "Spotlight right", "numpad6"),
            new(Section.Helicopter, Action.RaiseCamera, "Cockpit view", "numpad5"),
            new(Section.Helicopter, Action.CameraView, "Next camera", "numpad0"),
            new(Section.Helicopter, Action.BackUp, "Camera closer", "numpad7"),
            new(Section.Helicopter, Action.TakeUp, "Camera farther", "numpad1"),
            new(Section.Helicopter, Action.BubbleUp, "Camera higher", "numpad9"),
            new(Section.Helicopter, Action.BubbleDown, "Camera lower", "numpad3"),
            new(Section.Helicopter, Action.RotateRightWithPan, "Aim higher", "numpadMultiply"),
            new(Section.Helicopter, Action.RotateLeftWithPan, "Aim lower", "numpadDivide"),
            new(Section.Helicopter, Action.PreviousMission, "Previous mission", "leftBracket"),
            new(Section.Helicopter, Action.NextMission, "Next mission", "rightBracket"),
            new(Section.Helicopter, Action.SendFireEngine, "Send a fire engine", "f1"),
            new(Section.Helicopter, Action.SendAmbulance, "Send an ambulance", "f2"),
            new(Section.Helicopter, Action.SendPolice, "Send the police", "f3"),
            new(Section.Helicopter, Action.PoliceChase, "Police chase", "f4"),
        };

        /// <summary>The keys the Controls page lists but cannot change: label and keys.</summary>
        public static readonly string[,] FixedOnFoot =
        {
            { "Walk", "W A S D" }, { "Look around", "Mouse" }, { "Jump", "Space" }, { "Sprint", "Left Shift" },
            { "Free the cursor", "Tap Alt" }, { "Options", "Esc" },
        };

        public static readonly string[,] FixedHelicopter =
        {
            { "Spotlight on/off", "Left Shift" }, { "Map zoom", "= and -, or numpad + and -" }, { "Look around", "Mouse" },
            { "Recall a unit", "Shift + its dispatch key" }, { "Free the cursor", "Tap Alt" }, { "Options", "Esc" },
        };

        // The controls behind the fixed keys, which no action may take.
        static readonly (Section section, string key, string label)[] fixedKeys =
        {
            (Section.OnFoot, "w", "Walk"), (Section.OnFoot, "a", "Walk"), (Section.OnFoot, "s", "Walk"), (Section.OnFoot, "d", "Walk"),
            (Section.OnFoot, "space", "Jump"), (Section.OnFoot, "leftShift", "Sprint"),
            (Section.OnFoot, "leftAlt", "Free the cursor"), (Section.OnFoot, "rightAlt", "Free the cursor"), (Section.OnFoot, "escape", "Options"),
            (Section.Helicopter, "leftShift", "Spotlight on/off"), (Section.Helicopter, "equals", "Map zoom"),
            (Section.Helicopter, "minus", "Map zoom"), (Section.Helicopter, "numpadPlus", "Map zoom"), (Section.Helicopter, "numpadMinus", "Map zoom"),
            (Section.Helicopter, "leftAlt", "Free the cursor"), (Section.Helicopter, "rightAlt", "Free the cursor"), (Section.Helicopter, "escape", "Options"),
        };

        /// <summary>
        /// Keys take the form "OriginalInput.{action}.{slot}", e.g. "OriginalInput.50.0" for the
        /// hangar key's first slot.
        /// </summary>
        const string PrefPrefix = "OriginalInput.";

        /// <summary>
        /// Set on the first Load, so PlayerPrefs is read once per run.
        /// </summary>
        static bool loaded;
        /// <summary>
        /// Actions currently held by a HUD hold button.
        /// </summary>
        static readonly HashSet<int> held = new();
        /// <summary>
        /// Holds that have started but not yet been seen by Pressed.
        /// </summary>
        static readonly HashSet<int> freshHolds = new();
        /// <summary>
        /// The frame in which Pressed first saw each hold, so every Pressed call in that frame
        /// agrees.
        /// </summary>
        static readonly Dictionary<int, int> holdPressFrame = new();
        /// <summary>
        /// Keyed by device and the path after the slash. A path with no matching control is cached
        /// as null, so the search runs once per device and path.
        /// </summary>
        static readonly Dictionary<(InputDevice, string), ButtonControl> controls = new();

        public static bool ShiftHeld
        {
            get
            {
                var keyboard = Keyboard.current;
                return keyboard != null && (keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed);
            }
        }

        /// <summary>
        /// Asks the raw key directly, outside the table and its bindings.
        /// </summary>
        public static bool Pressed(Key key)
        {
            var keyboard = Keyboard.current;
            return keyboard != null && key != Key.None && keyboard[key].wasPressedThisFrame;
        }

        public static bool Pressed(Action action) => Pressed((int)action);

        public static bool Pressed(InputActionName action) => Pressed((int)action);

        /// <summary>True in the frame a binding of the action goes down with its modifiers held (more
        /// may be held, so Shift with a dispatch key still reports it), or in the first frame a hold
        /// button's press is asked about.</summary>
        public static bool Pressed(int action)
        {
            int frame = Time.frameCount;
            // Trace: a hold button goes down in frame 100, so SetHeld puts the action in
            // freshHolds. The first Pressed call, in frame 101, moves it to holdPressFrame with
            // 101. Every Pressed call in frame 101 is then true, while frame 102 is not, unless a
            // bound key is pressed then.
            if (freshHolds.Remove(action)) holdPressFrame[action] = frame;
            if (holdPressFrame.TryGetValue(action, out int at) && at == frame) return true;
            return Any(action, c => c.wasPressedThisFrame);
        }

        public static bool Down(Action action) => Down((int)action);

        /// <summary>True while a binding of the action or a hold button holds it.</summary>
        public static bool Down(int action) => held.Contains(action) || Any(action, c => c.isPressed);

        /// <summary>The HUD's hold buttons: the action counts as held from press to release.</summary>
        public static void SetHeld(int action, bool down)
        {
            if (!down)
            {
                // Release also drops a press not yet reported, so a tap released before anyone
                // asks is never seen by Pressed.
                held.Remove(action);
                freshHolds.Remove(action);
            }
            else if (held.Add(action)) freshHolds.Add(action);
        }

        static bool Any(int action, System.Func<ButtonControl, bool> test)
        {
            // Loads first, so saved bindings, not only defaults, are tested.
            Load();
            int mods = HeldModifiers();
            foreach (Entry entry in table)
            {
                if (entry.action != action) continue;
                foreach (Bind bind in entry.slots)
                {
                    ButtonControl control = Control(bind);
                    // Extra modifiers are allowed: a Ctrl binding (2) passes with Ctrl and Shift
                    // held (3 & 2 == 2), but not with Shift alone (1 & 2 == 0). A binding with no
                    // modifiers passes whatever is held.
                    if (control != null && (mods & bind.modifiers) == bind.modifiers && test(control)) return true;
                }
            }
            return false;
        }

        static ButtonControl Control(Bind bind)
        {
            if (bind.IsEmpty) return null;
            // A path without a slash names no device and resolves to nothing.
            int slash = bind.path.IndexOf('/');
            if (slash < 0) return null;
            string device = bind.path.Substring(0, slash), rest = bind.path.Substring(slash + 1);
            // Only these three device names resolve; any other prefix gives null, and with no such
            // device connected the binding is ignored.
            InputDevice current = device == "<Keyboard>" ? Keyboard.current : device == "<Mouse>" ? Mouse.current
                : device == "<Gamepad>" ? Gamepad.current : null;
            if (current == null) return null;
            if (controls.TryGetValue((current, rest), out ButtonControl found)) return found;
            foreach (ButtonControl control in Buttons(current))
                if (string.Equals(control.path.Substring(current.path.Length + 1), rest, System.StringComparison.OrdinalIgnoreCase))
                    found = control;
            return controls[(current, rest)] = found;
        }

        static IEnumerable<ButtonControl> Buttons(InputDevice device)
        {
            // Any device that is neither keyboard nor mouse is treated as a gamepad; only these
            // three kinds reach here from Control.
            if (device is Keyboard keyboard) return keyboard.allKeys;
            if (device is Mouse mouse)
                return new[] { mouse.leftButton, mouse.rightButton, mouse.middleButton, mouse.backButton, mouse.forwardButton };
            var buttons = new List<ButtonControl>();
            foreach (InputControl control in ((Gamepad)device).allControls)
                if (control is ButtonControl button) buttons.Add(button);
            return buttons;
        }

        public static int HeldModifiers()
        {
            var k = Keyboard.current;
            if (k == null) return 0;
            // Either side's key sets the bit, e.g. right Ctrl with left Shift gives 3.
            return (k.leftShiftKey.isPressed || k.rightShiftKey.isPressed ? Shift : 0)
                 | (k.leftCtrlKey.isPressed || k.rightCtrlKey.isPressed ? Ctrl : 0)
                 | (k.leftAltKey.isPressed || k.rightAltKey.isPressed ? Alt : 0);
        }

        public static bool IsModifierKey(Key key) =>
            key is Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt;

        public static IEnumerable<Entry> Entries(Section section)
        {
            // Lazy: the section filter runs as the caller enumerates.
            Load();
            foreach (Entry entry in table)
                if (entry.section == section) yield return entry;
        }

        /// <summary>Null when the binding is free in the section, else why it is not: a fixed key,
        /// or a key another row already uses.</summary>
        public static string Reserved(Section section, Bind bind)
        {
            Load();
            // Fixed keys match on the path alone, so a fixed key with Ctrl or Shift is refused as
            // well. Only the given section is searched, so a key may serve one action on foot and
            // another in the helicopter.
            foreach (var (s, key, label) in fixedKeys)
                if (s == section && string.Equals(bind.path, "<Keyboard>/" + key, System.StringComparison.OrdinalIgnoreCase))
                    return $"{Describe(bind)} is fixed: {label}";
            // This also finds the binding in the edited row's own slots, including the slot being
            // replaced.
            foreach (Entry entry in table)
                if (entry.section == section)
                    foreach (Bind other in entry.slots)
                        if (other.Same(bind)) return $"{Describe(bind)} is already used by {entry.label}";
            return null;
        }

        /// <summary>Puts the binding in the slot and saves the table; an error text, or null.</summary>
        public static string Assign(Section section, Entry entry, int slot, Bind bind)
        {
            // Assign does not consult Reserved, so any binding for a valid slot is accepted as
            // given.
            if (entry == null || entry.section != section || slot < 0 || slot >= entry.slots.Length)
                return "There is no such key slot here";
            entry.slots[slot] = bind;
            // Every row is saved, not just this one.
            return Save();
        }

        public static void ResetSection(Section section)
        {
            Load();
            foreach (Entry entry in table)
                if (entry.section == section) entry.defaults.CopyTo(entry.slots, 0);
            Save();
        }

        /// <summary>The binding as the player reads it, e.g. "Ctrl+H"; empty for no binding.</summary>
        public static string Describe(Bind bind)
        {
            if (bind.IsEmpty) return "";
            var text = new StringBuilder();
            // Modifiers are always written Ctrl, Shift, Alt, whatever order they were pressed in.
            if ((bind.modifiers & Ctrl) != 0) text.Append("Ctrl+");
            if ((bind.modifiers & Shift) != 0) text.Append("Shift+");
            if ((bind.modifiers & Alt) != 0) text.Append("Alt+");
            int slash = bind.path.IndexOf('/');
            // With no slash the device is empty and, since slash is -1, the whole path becomes the
            // name.
            string device = slash < 0 ? "" : bind.path.Substring(0, slash);
            if (device == "<Mouse>") text.Append("Mouse ");
            else if (device == "<Gamepad>") text.Append("Pad ");
            string name = bind.path.Substring(slash + 1);
            // Words start at capitals and slashes, and a number after a word of more than one
            // letter: "leftBracket" is "Left Bracket", "numpad8" "Numpad 8", "f10" "F10".
            int word = 0;
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (c == '/') { text.Append(' '); word = 0; continue; }
                // The digit must follow a letter of a word longer than one letter, so "numpad8"
                // splits but "f10" does not. "numpadMultiply" becomes "Numpad Multiply", and a
                // gamepad "dpad/up" gives "Pad Dpad Up".
                bool digitAfterWord = char.IsDigit(c) && word > 1 && !char.IsDigit(name[i - 1]);
                if (word > 0 && (char.IsUpper(c) || digitAfterWord)) { text.Append(' '); word = 0; }
                text.Append(word == 0 ? char.ToUpperInvariant(c) : c);
                word++;
            }
            return text.ToString();
        }

        // Saved bindings are "modifiers|path" under the action and slot; an empty path is a cleared slot.
        static void Load()
        {
            if (loaded) return;
            loaded = true;
            foreach (Entry entry in table)
                for (int slot = 0; slot < entry.slots.Length; slot++)
                {
                    // A missing key returns null and leaves the default in the slot.
                    string saved = PlayerPrefs.GetString($"{PrefPrefix}{entry.action}.{slot}", null);
                    int bar = saved != null ? saved.IndexOf('|') : -1;
                    // The bar must not be first, so an entry with no modifier number is ignored;
                    // "0|" restores a cleared slot as an empty path.
                    if (bar > 0 && int.TryParse(saved.Substring(0, bar), out int modifiers))
                        entry.slots[slot] = new Bind(saved.Substring(bar + 1), modifiers);
                }
        }

        static string Save()
        {
            foreach (Entry entry in table)
                for (int slot = 0; slot < entry.slots.Length; slot++)
                    PlayerPrefs.SetString($"{PrefPrefix}{entry.action}.{slot}", $"{entry.slots[slot].modifiers}|{entry.slots[slot].path}");
            // A failure is returned as text; the new bindings still stay in memory for this run.
            try { PlayerPrefs.Save(); }
            catch (System.Exception error) { return "The keys could not be saved: " + error.Message; }
            return null;
        }
    }
}

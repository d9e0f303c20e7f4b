// Stand-in for Unity's immediate-mode GUI (UnityEngine: GUI, Event, EventType, KeyCode): OnGUI runs once per
// event of the frame and once to repaint; nothing is drawn, the repaint's controls are kept for the screen
// listing. Only the members this project calls.
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public enum EventType { MouseDown, MouseUp, KeyDown, Repaint, Used }

    public enum KeyCode { None, Backspace, Return, Escape, KeypadEnter }

    public sealed class Event
    {
        public static Event current { get; internal set; }

        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        /// <summary>GUI coordinates: pixels from the top left of the screen.</summary>
        public Vector2 mousePosition { get; set; }

        public void Use() => type = EventType.Used;
    }

    public static class GUI
    {
        /// <summary>The labels, boxes, buttons and fields of the last repaint, for the screen listing.</summary>
        internal static readonly List<string> drawn = new List<string>();
        static string nextName, focused, pressed;
        static int controls;

        internal static void BeginPass()
        {
            controls = 0;
            nextName = null;
        }

        internal static void Reset()
        {
            drawn.Clear();
            focused = pressed = null;
            BeginPass();
        }

        public static void Box(Rect position, string text) => Record("box", position, text);
        public static void Label(Rect position, string text) => Record("label", position, text);

        /// <summary>True in the pass of the left button's release inside it, after it was pressed inside it.</summary>
        public static bool Button(Rect position, string text)
        {
            string id = TakeName();
            Record("button", position, text);
            Event e = Event.current;
            if (e == null) return false;
            if (e.type == EventType.MouseDown && position.Contains(e.mousePosition))
            {
                pressed = id;
                e.Use();
                return false;
            }
            if (e.type != EventType.MouseUp || pressed != id) return false;
            pressed = null;
            e.Use();
            return position.Contains(e.mousePosition);
        }

        public static void SetNextControlName(string name) => nextName = name;
        public static void FocusControl(string name) => focused = name;

        /// <summary>Focused by a click inside it or FocusControl; then takes typed characters and Backspace.</summary>
        public static string TextField(Rect position, string text)
        {
            string id = TakeName();
            text ??= "";
            Record("text field", position, text);
            Event e = Event.current;
            if (e == null) return text;
            if (e.type == EventType.MouseDown && position.Contains(e.mousePosition))
            {
                focused = id;
                e.Use();
            }
            else if (e.type == EventType.KeyDown && focused == id)
            {
                if (e.keyCode == KeyCode.Backspace && text.Length > 0) text = text.Substring(0, text.Length - 1);
                else if (e.character != '\0' && !char.IsControl(e.character)) text += e.character;
                else return text;
                e.Use();
            }
            return text;
        }

        static string TakeName()
        {
            string name = nextName ?? "#" + controls;
            nextName = null;
            controls++;
            return name;
        }

        // Listed with the screen's bottom-left origin, as the canvases are.
        static void Record(string kind, Rect r, string text)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            drawn.Add(string.Format(CultureInfo.InvariantCulture, "{0} \"{1}\" at {2:0.#},{3:0.#} {4:0.#}x{5:0.#}",
                kind, text, r.x, Screen.height - r.y - r.height, r.width, r.height));
        }
    }
}

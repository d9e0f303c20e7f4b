// Stand-in for Unity's Input System devices (UnityEngine.InputSystem): only what this project calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public abstract class InputDevice : InputControl
    {
        internal InputDevice(string name) : base(null, name, "/" + name) { }

        internal abstract IEnumerable<ButtonControl> Buttons { get; }

        internal virtual void Step()
        {
            foreach (ButtonControl button in Buttons) button.Step();
        }
    }

    public class Keyboard : InputDevice
    {
        public static Keyboard current { get; internal set; } = new Keyboard();

        readonly KeyControl[] keys = new KeyControl[Enum.GetValues<Key>().Length];

        internal Keyboard() : base("Keyboard")
        {
            foreach (Key key in Enum.GetValues<Key>())
                if (key != Key.None) keys[(int)key] = new KeyControl(this, key);
            allKeys = keys.Skip(1).ToArray();
            anyKey = new ButtonControl(this, "anyKey");
        }

        public KeyControl this[Key key] => keys[(int)key];
        public IReadOnlyList<KeyControl> allKeys { get; }
        public ButtonControl anyKey { get; }

        public KeyControl cKey => this[Key.C];
        public KeyControl iKey => this[Key.I];
        public KeyControl mKey => this[Key.M];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl minusKey => this[Key.Minus];
        public KeyControl equalsKey => this[Key.Equals];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl deleteKey => this[Key.Delete];
        public KeyControl homeKey => this[Key.Home];
        public KeyControl endKey => this[Key.End];
        public KeyControl pageUpKey => this[Key.PageUp];
        public KeyControl pageDownKey => this[Key.PageDown];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl numpadPlusKey => this[Key.NumpadPlus];
        public KeyControl numpadMinusKey => this[Key.NumpadMinus];

        internal override IEnumerable<ButtonControl> Buttons => allKeys;

        internal override void Step()
        {
            base.Step();
            anyKey.Apply(allKeys.Any(k => k.isPressed));
        }
    }

    public class Pointer : InputDevice
    {
        internal Pointer(string name) : base(name)
        {
            position = new Vector2Control(this, "position");
            delta = new Vector2Control(this, "delta");
        }

        public Vector2Control position { get; }
        public Vector2Control delta { get; }

        internal override IEnumerable<ButtonControl> Buttons => Array.Empty<ButtonControl>();
    }

    public class Mouse : Pointer
    {
        public static Mouse current { get; internal set; } = new Mouse();

        internal Vector2 hostPosition;
        internal float hostScroll;
        internal readonly ButtonControl[] buttons;

        internal Mouse() : base("Mouse")
        {
            scroll = new Vector2Control(this, "scroll");
            buttons = new[] { "leftButton", "rightButton", "middleButton", "backButton", "forwardButton" }
                .Select(n => new ButtonControl(this, n)).ToArray();
        }

        public Vector2Control scroll { get; }
        public ButtonControl leftButton => buttons[0];
        public ButtonControl rightButton => buttons[1];
        public ButtonControl middleButton => buttons[2];
        public ButtonControl backButton => buttons[3];
        public ButtonControl forwardButton => buttons[4];

        internal override IEnumerable<ButtonControl> Buttons => buttons;

        // Delta is the move since the last frame; scroll is what the host scrolled since then.
        internal override void Step()
        {
            base.Step();
            delta.value = hostPosition - position.value;
            position.value = hostPosition;
            // Only the vertical scroll is set: x is always 0 here. In Unity, the scroll control's
            // x carries horizontal scroll input.
            scroll.value = new Vector2(0f, hostScroll);
            hostScroll = 0f;
        }
    }

    // No gamepad is connected here: current stays null.
    public class Gamepad : InputDevice
    {
        Gamepad() : base("Gamepad") { }

        public static Gamepad current => null;
        public IReadOnlyList<InputControl> allControls => Array.Empty<InputControl>();

        internal override IEnumerable<ButtonControl> Buttons => Array.Empty<ButtonControl>();
    }
}

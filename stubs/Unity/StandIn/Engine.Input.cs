// The stand-in's own host interface, input side (not Unity's): the host sets device state between frames,
// and each frame starts by turning it into the Input System's state for that frame.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace StandIn
{
    public static partial class Engine
    {
        /// <summary>Characters typed for this frame's text fields; IMGUI consumes them, the rest go at the frame's end.</summary>
        internal static string TypedText = "";
        /// <summary>The keys that went down this frame, for IMGUI's KeyDown events.</summary>
        internal static readonly List<Key> KeysDownThisFrame = new List<Key>();

        public static void KeyDown(Key key) => Keyboard.current[key].Set(true);
        public static void KeyUp(Key key) => Keyboard.current[key].Set(false);

        /// <summary>Down in the next frame, up in the one after.</summary>
        public static void PressKey(Key key)
        {
            KeyDown(key);
            KeyUp(key);
        }

        public static void Type(string text) => TypedText += text;

        /// <summary>Screen pixels from the bottom left.</summary>
        public static void MouseMove(float x, float y) => Mouse.current.hostPosition = new Vector2(x, y);

        /// <summary>0 left, 1 right, 2 middle, 3 back, 4 forward.</summary>
        public static void MouseButton(int button, bool down) => Mouse.current.buttons[button].Set(down);

        public static void Click(float x, float y, int button)
        {
            MouseMove(x, y);
            MouseButton(button, true);
            MouseButton(button, false);
        }

        public static void Scroll(float y) => Mouse.current.hostScroll += y;

        /// <summary>Key names case-insensitively, a digit for its key on the digit row, and ctrl, shift, alt, Return.</summary>
        public static bool TryParseKey(string name, out Key key)
        {
            switch (name.ToLowerInvariant())
            {
                case "ctrl": key = Key.LeftCtrl; return true;
                case "shift": key = Key.LeftShift; return true;
                case "alt": key = Key.LeftAlt; return true;
                case "return": key = Key.Enter; return true;
            }
            if (name.Length == 1 && char.IsAsciiDigit(name[0])) name = "Digit" + name;
            return Enum.TryParse(name, true, out key) && key != Key.None && char.IsLetter(name[0]) && Enum.IsDefined(key);
        }

        static partial void BeginInput()
        {
            Keyboard.current.Step();
            Mouse.current.Step();
            KeysDownThisFrame.AddRange(Keyboard.current.allKeys.Where(k => k.wasPressedThisFrame).Select(k => k.keyCode));
            foreach (InputDevice device in new InputDevice[] { Keyboard.current, Mouse.current })
                foreach (ButtonControl button in device.Buttons)
                    if (button.wasPressedThisFrame) InputSystem.RaiseButtonPress(button);
        }

        static partial void EndInput()
        {
            TypedText = "";
            KeysDownThisFrame.Clear();
        }

        static partial void ResetInput()
        {
            Keyboard.current = new Keyboard();
            Mouse.current = new Mouse();
            InputSystem.Reset();
            EndInput();
        }
    }
}

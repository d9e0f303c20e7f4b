// Stand-in for Unity's Input System controls (UnityEngine.InputSystem, .Controls): only what this project calls.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class InputControl
    {
        public InputDevice device { get; }
        public string name { get; }
        public string path { get; }

        internal InputControl(InputDevice device, string name, string path = null)
        {
            this.device = device ?? (InputDevice)this;
            this.name = name;
            this.path = path ?? this.device.path + "/" + name;
        }
    }

    public abstract class InputControl<TValue> : InputControl
    {
        internal InputControl(InputDevice device, string name) : base(device, name) { }

        public abstract TValue ReadValue();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    // A button's state moves one host change per frame, so a press and release made between two
    // frames reads as pressed in the first frame and released in the next.
    public class ButtonControl : InputControl<float>
    {
        readonly Queue<bool> changes = new Queue<bool>();
        bool target;

        internal ButtonControl(InputDevice device, string name) : base(device, name) { }

        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }

        public override float ReadValue() => isPressed ? 1f : 0f;

        internal void Set(bool down)
        {
            if (down == target) return;
            target = down;
            changes.Enqueue(down);
        }

        internal void Step() => Apply(changes.Count > 0 ? changes.Dequeue() : isPressed);

        internal void Apply(bool down)
        {
            wasPressedThisFrame = down && !isPressed;
            wasReleasedThisFrame = !down && isPressed;
            isPressed = down;
        }
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(InputDevice device, Key key) : base(device, ControlName(key)) => keyCode = key;

        public Key keyCode { get; }

        // Controls are named after the key with a lower-case first letter; the digit row is named by its digit.
        static string ControlName(Key key)
        {
            string name = key.ToString();
            if (name.StartsWith("Digit")) return name.Substring(5);
            return char.ToLowerInvariant(name[0]) + name.Substring(1);
        }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2 value;

        internal Vector2Control(InputDevice device, string name) : base(device, name) { }

        public override Vector2 ReadValue() => value;
    }
}

// Stand-in for Unity's event system (UnityEngine.EventSystems): the EventSystem routes the mouse to the UI's
// pointer handlers; only the members this project calls.
using System;
using System.Collections.Generic;
using StandIn;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }

    public class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }

        public PointerEventData(EventSystem eventSystem) { }

        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        /// <summary>Overlay canvases are pressed without a camera.</summary>
        public Camera pressEventCamera => null;
    }

    // Each frame the current system finds the topmost raycast target under the mouse, sends enter and exit
    // along the hovered hierarchy, and per button down (to the nearest handler up the hierarchy), drag once
    // the pointer moved pixelDragThreshold from the press, and up (to the pressed object).
    public class EventSystem : MonoBehaviour
    {
        sealed class Press
        {
            public GameObject pressed, drag;
            public Vector2 position;
            public bool dragging;
        }

        static readonly List<EventSystem> systems = new List<EventSystem>();

        /// <summary>
        /// Read-only here and always the first enabled system in enabling order, whereas Unity also
        /// lets scripts assign the current event system.
        /// </summary>
        public static EventSystem current => systems.Count > 0 ? systems[0] : null;

        /// <summary>
        /// Fixed at Unity's default of 10 and read-only here, while Unity lets scripts change the
        /// threshold.
        /// </summary>
        public int pixelDragThreshold { get; } = 10;

        readonly List<GameObject> hovered = new List<GameObject>();
        readonly Press[] presses = new Press[3];

        internal override void OnEnabled()
        {
            systems.Add(this);
            base.OnEnabled();
        }

        internal override void OnDisabled()
        {
            systems.Remove(this);
            hovered.Clear();
            Array.Clear(presses);
            base.OnDisabled();
        }

        internal static void Reset() => systems.Clear();

        void Update()
        {
            // Only the mouse drives pointer events here; Unity's input modules also handle touch
            // and keyboard or gamepad navigation.
            if (current != this || Mouse.current == null) return;
            Mouse mouse = Mouse.current;
            Vector2 position = mouse.position.ReadValue();
            GameObject over = Engine.RaycastUi(position);
            Hover(Data(position, mouse.delta.ReadValue(), PointerEventData.InputButton.Left), over);
            ButtonControl[] buttons = { mouse.leftButton, mouse.rightButton, mouse.middleButton };
            for (int i = 0; i < buttons.Length; i++)
            {
                PointerEventData data = Data(position, mouse.delta.ReadValue(), (PointerEventData.InputButton)i);
                if (buttons[i].wasPressedThisFrame) Down(i, data, over);
                if (presses[i] != null && buttons[i].isPressed) Drag(presses[i], data);
                if (buttons[i].wasReleasedThisFrame) Up(i, data);
            }
        }

        /// <summary>
        /// A fresh event object is built for each button every frame, whereas Unity's input module
        /// keeps and reuses one per pointer.
        /// </summary>
        PointerEventData Data(Vector2 position, Vector2 delta, PointerEventData.InputButton button) =>
            new PointerEventData(this) { position = position, delta = delta, button = button };

        void Hover(PointerEventData data, GameObject target)
        {
            var chain = new List<GameObject>();
            for (Transform t = target != null ? target.transform : null; t != null; t = t.parent) chain.Add(t.gameObject);
            foreach (GameObject old in hovered.ToArray())
                if (!chain.Contains(old))
                {
                    hovered.Remove(old);
                    Execute<IPointerExitHandler>(old, h => h.OnPointerExit(data));
                }
            foreach (GameObject g in chain)
                if (!hovered.Contains(g))
                {
                    hovered.Add(g);
                    Execute<IPointerEnterHandler>(g, h => h.OnPointerEnter(data));
                }
        }

        void Down(int button, PointerEventData data, GameObject over)
        {
            GameObject pressed = ExecuteHierarchy<IPointerDownHandler>(over, h => h.OnPointerDown(data));
            presses[button] = new Press { pressed = pressed, drag = HandlerOf<IDragHandler>(over), position = data.position };
        }

        void Drag(Press press, PointerEventData data)
        {
            if (press.drag == null) return;
            if (!press.dragging && (data.position - press.position).sqrMagnitude >= pixelDragThreshold * pixelDragThreshold)
            {
                press.dragging = true;
                // A drag taken by another object than the pressed one ends the press there.
                if (press.pressed != null && press.pressed != press.drag)
                {
                    Execute<IPointerUpHandler>(press.pressed, h => h.OnPointerUp(data));
                    press.pressed = null;
                }
            }
            if (press.dragging && data.delta != Vector2.zero) Execute<IDragHandler>(press.drag, h => h.OnDrag(data));
        }

        void Up(int button, PointerEventData data)
        {
            Press press = presses[button];
            presses[button] = null;
            if (press == null) return;
            // Release sends only pointer-up here; Unity's input module also sends click, drop and
            // end-drag, none of which this stub raises.
            if (press.pressed != null) Execute<IPointerUpHandler>(press.pressed, h => h.OnPointerUp(data));
        }

        static bool Live(Component c) => c != null && (!(c is Behaviour b) || b.isActiveAndEnabled);

        static void Execute<T>(GameObject target, Action<T> send) where T : class
        {
            if (target == null) return;
            foreach (Component c in target.GetComponents<Component>())
                if (c is T handler && Live(c)) Engine.Invoke(() => send(handler));
        }

        static GameObject HandlerOf<T>(GameObject target) where T : class
        {
            for (Transform t = target != null ? target.transform : null; t != null; t = t.parent)
                foreach (Component c in t.gameObject.GetComponents<Component>())
                    if (c is T && Live(c)) return t.gameObject;
            return null;
        }

        static GameObject ExecuteHierarchy<T>(GameObject target, Action<T> send) where T : class
        {
            GameObject handler = HandlerOf<T>(target);
            Execute(handler, send);
            return handler;
        }
    }
}

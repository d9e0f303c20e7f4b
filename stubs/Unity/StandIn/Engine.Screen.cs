// The stand-in's own host interface, screen side (not Unity's): runs IMGUI each frame, walks the canvases in
// draw order for the EventSystem's raycasts, counts the world's draw calls, and lists what the screen shows
// (with the lights and the sky).
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;

namespace StandIn
{
    public static partial class Engine
    {
        /// <summary>A drawn graphic: its depth below its canvas, its screen rectangle (bottom-left origin) clipped
        /// by the masks above it, and whether raycasts may hit it.</summary>
        internal sealed class DrawnGraphic
        {
            public Graphic graphic;
            public int depth;
            public Rect screen;
            public List<RectTransform> masks;
            public bool raycast;
        }

        /// <summary>The world's draw calls of the frame: each mesh and material, with the instances drawn.</summary>
        static readonly Dictionary<string, int> worldDraws = new Dictionary<string, int>();

        internal static void Draw(Mesh mesh, Material material, int instances)
        {
            string key = Format("\"{0}\" ({1})", mesh?.name, material?.name);
            worldDraws[key] = worldDraws.GetValueOrDefault(key) + instances;
        }

        /// <summary>Active and enabled root canvases by sortingOrder, then hierarchy order.</summary>
        static List<Canvas> RootCanvases() =>
            Canvas.enabledCanvases.Where(c => c.isActiveAndEnabled && c.isRootCanvas)
                .OrderBy(c => c.sortingOrder).ThenBy(c => c.transform.root.gameObject.rootOrder).ThenBy(c => c.creation).ToList();

        /// <summary>Every active graphic of a canvas in draw order: parents before children, later siblings on top.</summary>
        internal static List<DrawnGraphic> DrawOrder(Canvas canvas)
        {
            var found = new List<DrawnGraphic>();
            if (canvas.transform is RectTransform root)
            {
                root.Apply();
                var everything = new Rect(float.MinValue / 2f, float.MinValue / 2f, float.MaxValue, float.MaxValue);
                Walk(root, 0, canvas, new List<RectTransform>(), everything, found);
            }
            return found;
        }

        static void Walk(Transform t, int depth, Canvas canvas, List<RectTransform> masks, Rect clip, List<DrawnGraphic> found)
        {
            GameObject go = t.gameObject;
            if (!go.activeInHierarchy || !(t is RectTransform rt)) return;
            Canvas own = go.GetComponent<Canvas>();
            if (own != null)
            {
                if (!own.enabled) return;
                canvas = own;
            }
            var mask = go.GetComponent<RectMask2D>();
            if (mask != null && mask.enabled)
            {
                masks = new List<RectTransform>(masks) { rt };
                clip = Intersect(clip, ScreenRect(rt));
            }
            var raycaster = canvas.GetComponent<GraphicRaycaster>();
            bool raycast = raycaster != null && raycaster.enabled;
            foreach (Graphic g in go.GetComponents<Graphic>())
            {
                if (!g.enabled) continue;
                Rect screen = Intersect(ScreenRect(rt), clip);
                if (screen.width <= 0f || screen.height <= 0f) continue;
                found.Add(new DrawnGraphic { graphic = g, depth = depth, screen = screen, masks = masks, raycast = raycast && g.raycastTarget });
            }
            foreach (Transform child in t.children.ToArray()) Walk(child, depth + 1, canvas, masks, clip, found);
        }

        static Rect ScreenRect(RectTransform rt)
        {
            var corners = new Vector3[4];
            rt.Corners(corners);
            return Rect.MinMaxRect(corners.Min(c => c.x), corners.Min(c => c.y), corners.Max(c => c.x), corners.Max(c => c.y));
        }

        static Rect Intersect(Rect a, Rect b) =>
            Rect.MinMaxRect(Mathf.Max(a.xMin, b.xMin), Mathf.Max(a.yMin, b.yMin), Mathf.Min(a.xMax, b.xMax), Mathf.Min(a.yMax, b.yMax));

        /// <summary>The game object of the topmost raycast target under a screen point, inside every mask above it.</summary>
        internal static GameObject RaycastUi(Vector2 point)
        {
            foreach (Canvas canvas in Enumerable.Reverse(RootCanvases()))
            {
                List<DrawnGraphic> drawn = DrawOrder(canvas);
                for (int i = drawn.Count - 1; i >= 0; i--)
                {
                    DrawnGraphic d = drawn[i];
                    if (d.raycast && Inside(d.graphic.rectTransform, point) && d.masks.All(m => Inside(m, point)))
                        return d.graphic.gameObject;
                }
            }
            return null;
        }

        static bool Inside(RectTransform rt, Vector2 point)
        {
            if (!RectTransformUtility.ToLocal(rt, point, out Vector2 local)) return false;
            Rect r = rt.rect;
            return local.x >= r.xMin && local.x <= r.xMax && local.y >= r.yMin && local.y <= r.yMax;
        }

        // One OnGUI pass for a left press and one for its release, one for each typed character and each key that went down, then a repaint.
        static partial void RunGui()
        {
            if (!behaviours.Any(b => b.started && b.isActiveAndEnabled && b.HasMessage("OnGUI")))
            {
                GUI.drawn.Clear();
                return;
            }
            Vector2 mouse = Mouse.current.position.ReadValue();
            mouse.y = UnityEngine.Screen.height - mouse.y;
            if (Mouse.current.leftButton.wasPressedThisFrame) GuiPass(new UnityEngine.Event { type = EventType.MouseDown, mousePosition = mouse });
            if (Mouse.current.leftButton.wasReleasedThisFrame) GuiPass(new UnityEngine.Event { type = EventType.MouseUp, mousePosition = mouse });
            // Typed text comes first: the host types it before the keys it presses after it in the same frame.
            foreach (char c in TypedText)
                GuiPass(new UnityEngine.Event { type = EventType.KeyDown, character = c, mousePosition = mouse });
            foreach (Key key in KeysDownThisFrame.ToArray())
                GuiPass(new UnityEngine.Event { type = EventType.KeyDown, keyCode = GuiKey(key), mousePosition = mouse });
            GUI.drawn.Clear();
            GuiPass(new UnityEngine.Event { type = EventType.Repaint, mousePosition = mouse });
            UnityEngine.Event.current = null;
        }

        static void GuiPass(UnityEngine.Event e)
        {
            UnityEngine.Event.current = e;
            GUI.BeginPass();
            Broadcast("OnGUI");
        }

        static KeyCode GuiKey(Key key)
        {
            switch (key)
            {
                case Key.Enter: return KeyCode.Return;
                case Key.NumpadEnter: return KeyCode.KeypadEnter;
                case Key.Escape: return KeyCode.Escape;
                case Key.Backspace: return KeyCode.Backspace;
                default: return KeyCode.None;
            }
        }

        static partial void ListScreen(List<string> lines)
        {
            foreach (Canvas canvas in RootCanvases())
            {
                lines.Add(Format("canvas \"{0}\" order {1} scale {2:0.###}", canvas.name, canvas.sortingOrder, canvas.ScaleFactor));
                foreach (DrawnGraphic d in DrawOrder(canvas))
                {
                    Rect r = d.screen;
                    lines.Add(new string(' ', 2 * d.depth + 2) + d.graphic.Describe() +
                        Format(" ({0}) at {1:0.#},{2:0.#} {3:0.#}x{4:0.#}", d.graphic.name, r.x, r.y, r.width, r.height));
                }
            }
            foreach (string item in GUI.drawn) lines.Add("gui " + item);
            Camera main = Camera.main;
            lines.Add(main == null ? "camera: none" : Format("camera \"{0}\" at {1} rotation {2}", main.name, main.transform.position, main.transform.eulerAngles));
            ListSky(lines);
            foreach (KeyValuePair<string, int> draw in worldDraws) lines.Add(Format("draw {0} x{1}", draw.Key, draw.Value));
        }

        /// <summary>The lights, with the way they point (off when disabled), and the skies of the global volumes.</summary>
        static void ListSky(List<string> lines)
        {
            foreach (Light light in Object.FindObjectsByType<Light>(FindObjectsSortMode.None).Where(l => l.gameObject.activeInHierarchy))
                lines.Add(Format("light \"{0}\" {1} pointing {2} " + (light.enabled ? "intensity {3:0.###}" : "off"),
                    light.name, light.type, light.transform.forward, light.intensity));
            foreach (Volume volume in Object.FindObjectsByType<Volume>(FindObjectsSortMode.None).Where(v => v.isActiveAndEnabled && v.isGlobal))
            {
                VolumeProfile profile = volume.HasInstantiatedProfile() ? volume.profile : volume.sharedProfile;
                if (profile != null && profile.TryGet(out PhysicallyBasedSky sky))
                    lines.Add(Format("sky \"{0}\" space rotation {1} emission {2:0.###}", volume.name, sky.spaceRotation.value, sky.spaceEmissionMultiplier.value));
            }
        }

        static string Format(string format, params object[] args) => string.Format(CultureInfo.InvariantCulture, format, args);

        static partial void ResetModules()
        {
            worldDraws.Clear();
            EventSystem.Reset();
            Canvas.enabledCanvases.Clear();
            GUI.Reset();
            UnityEngine.Event.current = null;
        }
    }
}

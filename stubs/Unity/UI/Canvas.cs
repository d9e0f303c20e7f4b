// Stand-in for Unity's Canvas, RenderMode (UnityEngine), CanvasScaler and GraphicRaycaster (UnityEngine.UI):
// only the members this project calls.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Canvases record their settings, join a shared list while enabled, and scale by an enabled
    /// CanvasScaler's log-space blend of width and height ratios, or else by 1.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        internal static readonly List<Canvas> enabledCanvases = new List<Canvas>();
        internal readonly int creation = StandIn.Engine.NextCreation();

        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool pixelPerfect { get; set; }

        /// <summary>A canvas with no canvas above it; it is sized to the screen.</summary>
        internal bool isRootCanvas
        {
            get
            {
                for (Transform t = transform.parent; t != null; t = t.parent)
                    if (t.gameObject.GetComponent<Canvas>() != null) return false;
                return true;
            }
        }

        internal Vector2 ScreenSize => new Vector2(Screen.width, Screen.height);

        internal float ScaleFactor
        {
            get
            {
                var scaler = GetComponent<UI.CanvasScaler>();
                return scaler != null && scaler.enabled ? scaler.Factor(ScreenSize) : 1f;
            }
        }

        internal override void OnEnabled() => enabledCanvases.Add(this);
        internal override void OnDisabled() => enabledCanvases.Remove(this);
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public enum ScreenMatchMode { MatchWidthOrHeight }

        public ScaleMode uiScaleMode { get; set; }
        public ScreenMatchMode screenMatchMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }

        // Unity's documented rule: the width and height ratios are blended in log space by the match value.
        internal float Factor(Vector2 screen)
        {
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return 1f;
            float w = Mathf.Log(screen.x / referenceResolution.x, 2f), h = Mathf.Log(screen.y / referenceResolution.y, 2f);
            return Mathf.Pow(2f, Mathf.Lerp(w, h, matchWidthOrHeight));
        }
    }

    /// <summary>
    /// Empty in this stub, unlike Unity's GraphicRaycaster, which raycasts pointer events against
    /// the canvas's graphics.
    /// </summary>
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : MonoBehaviour
    {
    }
}

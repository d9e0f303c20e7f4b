// Stand-in for Unity's RectTransform and RectTransformUtility (UnityEngine): only the members this project calls.
namespace UnityEngine
{
    // The layout values are stored; localPosition follows from them and the parent's rect. A root canvas's
    // transform is driven by the screen (world units are screen pixels). A localPosition written by other
    // code (or kept from the Transform this replaced) is taken into anchoredPosition when the layout is next read.
    public class RectTransform : Transform
    {
        Vector2 anchorMinValue = new Vector2(0.5f, 0.5f), anchorMaxValue = new Vector2(0.5f, 0.5f);
        Vector2 pivotValue = new Vector2(0.5f, 0.5f), anchored, size = new Vector2(100f, 100f);
        Vector2 written;

        public Vector2 anchorMin { get => anchorMinValue; set { Sync(); anchorMinValue = value; Apply(); } }
        public Vector2 anchorMax { get => anchorMaxValue; set { Sync(); anchorMaxValue = value; Apply(); } }
        public Vector2 pivot { get => pivotValue; set { Sync(); pivotValue = value; Apply(); } }
        public Vector2 sizeDelta { get => size; set { Sync(); size = value; Apply(); } }

        public Vector2 anchoredPosition
        {
            get { Sync(); return anchored; }
            set { Sync(); anchored = value; Apply(); }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(size, pivotValue);
            set
            {
                Vector2 change = value - offsetMin;
                size -= change;
                anchored += Vector2.Scale(change, Vector2.one - pivotValue);
                Apply();
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(size, Vector2.one - pivotValue);
            set
            {
                Vector2 change = value - offsetMax;
                size += change;
                anchored += Vector2.Scale(change, pivotValue);
                Apply();
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 s = RootCanvas is Canvas canvas ? canvas.ScreenSize / canvas.ScaleFactor : Vector2.Scale(ParentRect.size, anchorMaxValue - anchorMinValue) + size;
                return new Rect(-Vector2.Scale(pivotValue, s), s);
            }
        }

        /// <summary>Bottom left, top left, top right, bottom right, in world space.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Resolve();
            Corners(fourCornersArray);
        }

        /// <summary>The world corners as the transforms stand, without bringing the layout up to date first.</summary>
        internal void Corners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            Matrix4x4 m = localToWorldMatrix;
            fourCornersArray[0] = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMin, 0f));
        }

        Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        // A canvas with no canvas above it lays out on the screen.
        internal Canvas RootCanvas
        {
            get
            {
                Canvas canvas = gameObject.GetComponent<Canvas>();
                return canvas != null && canvas.isRootCanvas ? canvas : null;
            }
        }

        void Sync()
        {
            Vector2 now = localPosition;
            if (now != written) anchored = now - Reference();
            written = now;
        }

        // The point of the parent's rect that anchoredPosition is measured from.
        Vector2 Reference()
        {
            Rect p = ParentRect;
            return p.min + Vector2.Scale(p.size, anchorMinValue + Vector2.Scale(anchorMaxValue - anchorMinValue, pivotValue));
        }

        /// <summary>Places this transform from its layout values and its children after it.</summary>
        internal void Apply()
        {
            Place();
            foreach (Transform child in children)
                if (child is RectTransform r) r.Apply();
        }

        void Place()
        {
            Sync();
            if (RootCanvas is Canvas canvas)
            {
                float s = canvas.ScaleFactor;
                Vector2 screen = canvas.ScreenSize;
                anchorMinValue = anchorMaxValue = Vector2.zero;
                pivotValue = new Vector2(0.5f, 0.5f);
                size = screen / s;
                anchored = screen / 2f;
                rotation = Quaternion.identity;
                localScale = new Vector3(s, s, s);
                position = new Vector3(anchored.x, anchored.y, 0f);
                written = localPosition;
                return;
            }
            Vector2 reference = Reference();
            localPosition = new Vector3(reference.x + anchored.x, reference.y + anchored.y, localPosition.z);
            written = localPosition;
        }

        /// <summary>Brings this transform and its ancestors up to date, top down.</summary>
        internal void Resolve()
        {
            if (parent is RectTransform p) p.Resolve();
            Place();
        }

        // A new parent moves the anchors; the game object's activity calls this for the children too.
        internal override void HierarchyChanged()
        {
            base.HierarchyChanged();
            Place();
        }
    }

    public static class RectTransformUtility
    {
        // Overlay canvases only: world units are screen pixels, so the screen point is cast straight along z.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null) return false;
            rect.Resolve();
            return ToLocal(rect, screenPoint, out localPoint);
        }

        internal static bool ToLocal(RectTransform rect, Vector2 screenPoint, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            Matrix4x4 toLocal = rect.worldToLocalMatrix;
            Vector3 origin = toLocal.MultiplyPoint3x4(new Vector3(screenPoint.x, screenPoint.y, 0f));
            Vector3 along = toLocal.MultiplyVector(Vector3.forward);
            if (Mathf.Abs(along.z) < 1e-6f) return false;
            Vector3 hit = origin - along * (origin.z / along.z);
            localPoint = new Vector2(hit.x, hit.y);
            return true;
        }
    }
}

/*
 * Shows a string as a UI Image whose sprite is a BitmapFont render sized to the text's box. Create
 * records the box and layout options, then assigns Text, whose setter renders a fresh texture and
 * sprite only when the string changes and destroys the previous pair. Rebuild resizes and
 * re-places the node and forces a re-render, and OnDestroy frees the last pair.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VRopter.UI
{
    /// A piece of bitmap-font text as an Image: the string is rasterized into
    /// its own RGBA32 texture sized to its box.
    public sealed class BitmapText : MonoBehaviour
    {
        private Image image;
        private BitmapFont font;
        private int width, height;
        private BitmapFont.Align align;
        private bool wrap, middle;
        private Texture2D texture;
        private Sprite sprite;
        /// <summary>
        /// A sentinel no caller passes, so the first assignment, even of "", differs and renders.
        /// </summary>
        private string text = "\u0001";

        public static BitmapText Create(Transform parent, string fontName,
            float x, float y, float w, float h,
            BitmapFont.Align align = BitmapFont.Align.Left,
            bool wrap = false, bool middle = false)
        {
            var rt = HudUi.Node("Text", parent, x, y, w, h);
            var self = rt.gameObject.AddComponent<BitmapText>();
            self.image = rt.gameObject.AddComponent<Image>();
            self.image.raycastTarget = false;
            self.font = BitmapFont.Load(fontName);
            // Sizes are rounded and kept at 1px or more, since the texture needs positive
            // dimensions.
            self.width = Mathf.Max(1, Mathf.RoundToInt(w));
            self.height = Mathf.Max(1, Mathf.RoundToInt(h));
            self.align = align;
            self.wrap = wrap;
            self.middle = middle;
            self.Text = "";
            return self;
        }

        public string Text
        {
            get => text;
            set
            {
                value = value ?? "";
                // An unchanged string skips the render and keeps the current texture.
                if (value == text) return;
                text = value;
                Release();
                texture = font.Render(text, width, height, align, wrap, middle);
                // Pivot (0,1) anchors the sprite at its top-left, matching the font's top-down
                // layout.
                sprite = Sprite.Create(texture, new Rect(0, 0, width, height), new Vector2(0, 1), 100f,
                    0, SpriteMeshType.FullRect);
                image.sprite = sprite;
                // An empty string still gets a transparent texture, but the Image is hidden.
                image.enabled = text.Length > 0;
            }
        }

        public void Rebuild(string value, int newWidth, int newHeight)
        {
            width = Mathf.Max(1, newWidth);
            height = Mathf.Max(1, newHeight);
            var rt = (RectTransform)transform;
            // The node keeps its current position, with y passed negated, and takes the new size.
            HudUi.Place(rt, rt.anchoredPosition.x, -rt.anchoredPosition.y, width, height);
            // Resetting the sentinel makes the setter render even when value is unchanged, because
            // the size has changed.
            text = "\u0001";
            Text = value;
        }

        private void Release()
        {
            if (sprite != null) Destroy(sprite);
            if (texture != null) Destroy(texture);
        }

        private void OnDestroy() { Release(); }
    }
}

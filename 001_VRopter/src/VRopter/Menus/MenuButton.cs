/*
 * Draws a clickable button from a strip of equal-width frames, with a bold label over the face and
 * a pointer area on top. Each pointer down, hover change and release calls Refresh, which picks
 * the frame from the enabled flag and the area's held and inside state.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VRopter.UI;

namespace VRopter.Menus
{
    /// <summary>
    /// An original button bitmap: frames side by side, 0 up, 1 hot, 2 pressed,
    /// each centered under the centered label. A disabled button shows the up frame
    /// with a faded label.
    /// </summary>
    public sealed class MenuButton
    {
        public readonly Image face;
        public readonly TextMeshProUGUI label;
        public readonly PointerArea area;
        readonly ArtPage art;
        readonly int frameWidth, frameHeight;
        bool enabled = true;

        /// <summary>
        /// Setting Enabled repaints at once.
        /// </summary>
        public bool Enabled { get => enabled; set { enabled = value; Refresh(); } }

        public MenuButton(Transform parent, ArtPage art, int frameWidth, int frameHeight,
                          float x, float y, string text, Action action, float fontSize = 14)
        {
            this.art = art;
            this.frameWidth = frameWidth;
            this.frameHeight = frameHeight;
            face = HudUi.Image(text, parent, art.Sprite(0, 0, frameWidth, frameHeight), x, y, frameWidth, frameHeight);
            label = HudUi.Text(text + " label", parent, x, y, frameWidth, frameHeight,
                               fontSize, new Color(0.86f, 0.9f, 1.0f), TextAlignmentOptions.Center);
            label.text = text;
            label.fontStyle = FontStyles.Bold;
            area = HudUi.Area(text + " hit", parent, x, y, frameWidth, frameHeight);
            area.down = (p, b) => Refresh();
            area.hover = inside => Refresh();
            area.up = (p, b) =>
            {
                // Decided before Refresh so the action fires only for a left release inside an
                // enabled button; Refresh runs first so the face leaves the pressed frame before
                // the action runs.
                bool fire = enabled && b == PointerEventData.InputButton.Left && area.Inside;
                Refresh();
                if (fire) action();
            };
            Refresh();
        }

        public void SetVisible(bool visible)
        {
            face.gameObject.SetActive(visible);
            label.gameObject.SetActive(visible);
            area.gameObject.SetActive(visible);
        }

        void Refresh()
        {
            // The pressed frame needs the pointer both held and inside, so dragging out while held
            // shows the up frame; with a 100-wide strip the pressed frame's source starts at x
            // 200.
            int frame = !enabled ? 0 : area.Held && area.Inside ? 2 : area.Inside ? 1 : 0;
            face.sprite = art.Sprite(frame * frameWidth, 0, frameWidth, frameHeight);
            label.alpha = enabled ? 1f : 0.4f;
        }
    }
}

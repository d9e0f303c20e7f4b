using UnityEngine;
using VRopter.UI;

namespace VRopter.Hangar
{
    public partial class CheckupMenu
    {
        private sealed partial class Slider
        {
            /// <summary>
            /// The thumb's centre follows the pointer, given in track pixels from the track's
            /// top-left; the top of the travel is the largest value, the bottom nothing.
            /// </summary>
            private void Set(Vector2 p)
            {
                float travel = track.height - ThumbHeight;
                float t = 1f - Mathf.Clamp01((p.y - ThumbHeight * 0.5f) / travel);
                Value = Mathf.RoundToInt(t * max);
                Place();
                changed();
            }

            /// <summary>Puts the thumb at the value's height, centred across the track.</summary>
            private void Place()
            {
                float t = max == 0 ? 0f : (float)Value / max;
                float x = track.x + (track.width - ThumbWidth) * 0.5f;
                float y = track.y + (1f - t) * (track.height - ThumbHeight);
                HudUi.Place(thumb.rectTransform, x, y, ThumbWidth, ThumbHeight);
            }
        }
    }
}

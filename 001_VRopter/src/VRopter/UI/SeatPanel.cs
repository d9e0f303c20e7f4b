/*
 * Builds and updates the HUD strip that shows one portrait per helicopter seat and lets the pilot
 * unload a passenger by dragging their portrait off it. Build creates the window, the background
 * and all 15 portrait images once and has to run before Refresh, which uses them. Refresh resizes
 * the strip to the helicopter type's seat count and, when that helicopter's tools flag their seats
 * dirty, re-reads who sits where into shown and picks each portrait from people1.bmp. The pointer
 * handlers use shown to find the person under a press and unload them if the release lands outside
 * the strip.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VRopter.HelicopterControls;
using VRopter.People;

namespace VRopter.UI
{
    // The strip of seat portraits under the instrument panel: one 27 by 33 pixel portrait per
    // seat, five to a row. Dragging a portrait out of the strip unloads that person.
    public class SeatPanel
    {
        public const int Width = 186;
        private const int SeatsPerRow = 5;
        private const int MaxRows = 3;
        private const int PortraitWidth = 27;
        private const int PortraitHeight = 33;
        private const int PortraitLeft = 14;
        private const int PortraitSpacing = 32;
        private const int PortraitTop = 10;
        private const int RowSpacing = 35;

        private RectTransform window;
        private Image background;
        private readonly Image[] portraits = new Image[15];
        /// <summary>
        /// What each seat held at the last read, not necessarily a Person; HitTest reads it back,
        /// so a press matches the portraits on screen.
        /// </summary>
        private readonly object[] shown = new object[15];
        private ArtPage people;
        private ArtPage art;
        private readonly Dictionary<int, Sprite> sprites = new Dictionary<int, Sprite>();
        /// <summary>
        /// -1 until the first Refresh, so that call always counts as a change and sizes the strip.
        /// </summary>
        private int rows = -1;
        private int seats = -1;
        private HelicopterTools tools;
        private Person dragging;

        // Grows by one 35 pixel row per five seats, up to three rows.
        public int Height
        {
            // Before the first Refresh rows is -1, so this gives the one-row height, 10 + 35 = 45.
            get { return RowsHeight(Mathf.Max(rows, 1)); }
        }

        private static int RowsHeight(int rowCount)
        {
            return PortraitTop + rowCount * RowSpacing;
        }

        public void Build(Transform parent)
        {
            art = OriginalArt.Load("seatwin2");
            people = OriginalArt.Load("people1");
            window = HudUi.Node("SeatWindow", parent, 0f, 0f, Width, RowsHeight(1));
            background = HudUi.Image("seatwin2", window, art.Sprite(0, 0, art.width, RowsHeight(1)), 0f, 0f,
                Width, RowsHeight(1));
            for (int i = 0; i < portraits.Length; i++)
            {
                portraits[i] = HudUi.Image("Seat" + i, window, Portrait(0, 0),
                    PortraitLeft + PortraitSpacing * (i % SeatsPerRow),
                    PortraitTop + RowSpacing * (i / SeatsPerRow), PortraitWidth, PortraitHeight);
            }
            // The drag area always covers three rows, so a press on any portrait is caught
            // whatever the current height.
            PointerArea area = HudUi.Area("SeatDrag", window, 0f, 0f, Width, RowsHeight(MaxRows));
            area.down = delegate(Vector2 p, PointerEventData.InputButton button)
            {
                dragging = HitTest(p);
            };
            area.up = delegate(Vector2 p, PointerEventData.InputButton button)
            {
                Person was = dragging;
                dragging = null;
                // p is in the strip's coordinates: a release inside the current Height keeps the
                // person aboard, and only one outside it unloads them.
                if (was == null || (p.x >= 0f && p.x < Width && p.y >= 0f && p.y < Height))
                {
                    return;
                }
                was.UnloadFromHelicopter();
            };
        }

        public RectTransform Window
        {
            get { return window; }
        }

        // people1.bmp is a grid: column 0 is the empty seat, every other column one appearance,
        // with its faces one below the other. A face outside the sheet falls back to the empty seat.
        private Sprite Portrait(int column, int face)
        {
            // Refresh clamps faces to 0..2, so column * 8 + face never collides between columns.
            int key = column * 8 + face;
            Sprite sprite;
            if (!sprites.TryGetValue(key, out sprite))
            {
                int x = column * PortraitWidth;
                int y = face * PortraitHeight;
                if (x + PortraitWidth > people.width || y + PortraitHeight > people.height)
                {
                    x = 0;
                    y = 0;
                }
                // Cached under the requested key even after a fallback, so a missing appearance is
                // checked against the sheet only once.
                sprites[key] = sprite = people.Sprite(x, y, PortraitWidth, PortraitHeight);
            }
            return sprite;
        }

        // The person whose portrait is under p, in the strip's own coordinates.
        private Person HitTest(Vector2 p)
        {
            // Only the first seats slots are visible; portraits past the seat count are hidden and
            // cannot be hit.
            for (int i = 0; i < seats && i < shown.Length; i++)
            {
                float x = PortraitLeft + PortraitSpacing * (i % SeatsPerRow);
                float y = PortraitTop + RowSpacing * (i / SeatsPerRow);
                if (p.x >= x && p.x < x + PortraitWidth && p.y >= y && p.y < y + PortraitHeight)
                {
                    // A seat holding nothing or something other than a Person gives null, so no
                    // drag starts.
                    return shown[i] as Person;
                }
            }
            return null;
        }

        public bool Refresh(HudContext context)
        {
            int needSeats = Mathf.Clamp(context.heli.type.seats, 0, 15);
            // Rounds up to whole rows of five, at least one and at most three: 7 seats give (7 +
            // 4) / 5 = 2 rows, 80 pixels tall, and 0 seats still give one row.
            int needRows = Mathf.Clamp((needSeats + SeatsPerRow - 1) / SeatsPerRow, 1, MaxRows);
            bool resized = (needRows != rows);
            if (resized || needSeats != seats)
            {
                rows = needRows;
                seats = needSeats;
                int height = RowsHeight(rows);
                window.sizeDelta = new Vector2(Width, height);
                HudUi.Place(background.rectTransform, 0f, 0f, Width, height);
                // The background is cut from the top of seatwin2 at the new height, but never
                // taller than the sheet.
                background.sprite = art.Sprite(0, 0, art.width, Mathf.Min(height, art.height));
                for (int i = 0; i < portraits.Length; i++)
                {
                    // Portraits beyond the seat count are hidden rather than destroyed, so a
                    // helicopter with more seats can show them again.
                    portraits[i].gameObject.SetActive(i < seats);
                }
            }
            // A different helicopter's seats have to be read again.
            HelicopterTools now = context.heli.Tools;
            if (now != tools)
            {
                tools = now;
                if (now != null)
                {
                    now.SeatsDirty = true;
                }
            }
            // The seats are read again only when they changed, and then on every fourth frame.
            if (tools != null && tools.SeatsDirty && Time.frameCount % 4 == 0)
            {
                tools.SeatsDirty = false;
                for (int i = 0; i < portraits.Length; i++)
                {
                    // Slots beyond the tools' seat list show the empty seat.
                    object head = i < tools.seats.Count ? tools.seats[i] : null;
                    shown[i] = head;
                    Person person = head as Person;
                    if (person != null && person.Alive)
                    {
                        // Appearance is offset by one because column 0 of the sheet is the empty
                        // seat; a dead person also shows the empty seat.
                        portraits[i].sprite = Portrait(person.Context.attrs[Attributes.Appearance] + 1,
                            Mathf.Clamp(person.SeatFace, 0, 2));
                    }
                    else
                    {
                        portraits[i].sprite = Portrait(0, 0);
                    }
                }
            }
            // True only when the row count, and with it Height, changed; a seat count change
            // within the same row count leaves Height as it was.
            return resized;
        }
    }
}

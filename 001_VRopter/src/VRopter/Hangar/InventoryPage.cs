/*
 * Draws the inventory room, building the fixed art and headings once and rebuilding the variable
 * rows each time the page is shown. OnShown clears the Rows container and adds, for each owned
 * helicopter type, its name at that type's fixed row plus a tick for each owned equipment bit.
 * Equipment ownership is not tied to a type, so every listed helicopter shows the same ticks. Done
 * and Escape both return to the hangar picture.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using VRopter.HelicopterControls;
using VRopter.Menus;
using VRopter.UI;

namespace VRopter.Hangar
{
    /// <summary>
    /// The inventory: one row per owned helicopter with its name, and a tick in
    /// each equipment column that is owned. The column names stand at an angle
    /// above their columns.
    /// </summary>
    public sealed class InventoryPage : HangarPage
    {
        const int NameX = 174;
        const float ColumnLabelAngle = 67f;
        /// <summary>
        /// Indexed by helicopter type, so rows stay in type order and leave gaps for types not
        /// owned.
        /// </summary>
        static readonly int[] RowY = { 240, 258, 276, 294, 313, 332, 351, 369, 388 };
        /// <summary>
        /// Indexed by equipment bit, since the tick loop tests OwnsEquipment(c) and draws at
        /// TickX[c].
        /// </summary>
        static readonly int[] TickX = { 318, 372, 293, 400, 344 };
        /// <summary>
        /// Maps each heading, in ColumnString order, to the bit of the column it labels.
        /// </summary>
        static readonly int[] ColumnBit = { 2, 0, 4, 1, 3 };
        static readonly int[] ColumnString = { 410, 411, 412, 413, 414 };

        Sprite tick;
        RectTransform rows;
        MenuButton done;

        public InventoryPage(HangarMenu menu) : base(menu) { }

        protected override void Build()
        {
            HudUi.Page(OriginalArt.Load("invntory"), Root, 0f, 0f);
            tick = OriginalArt.Load("invnchk").Whole;

            Letterhead(GameStrings.Get(421, ""), 176f, 112f, VRopter.UI.BitmapFont.Align.Left);
            Letterhead(GameStrings.Get(420, ""), 268f, 126f, VRopter.UI.BitmapFont.Align.Center);
            Letterhead(GameStrings.Get(422, ""), 372f, 112f, VRopter.UI.BitmapFont.Align.Left);
            string[] names = { "Rescue Harness", "Bambi Bucket", "Water Cannon", "Megaphone", "Teargas" };
            for (int i = 0; i < ColumnString.Length; i++)
            {
                var label = BitmapText.Create(Root, "sans_s_5", 0f, 0f, 100f, 13f, VRopter.UI.BitmapFont.Align.Left);
                label.Text = GameStrings.Get(ColumnString[i], names[i]);
                var labelRect = (RectTransform)label.transform;
                // A bottom-left pivot makes the 67 degree rotation turn the label about its start,
                // 6 pixels right of its column's tick.
                labelRect.pivot = new Vector2(0f, 0f);
                labelRect.anchoredPosition = new Vector2(TickX[ColumnBit[i]] + 6, -238f);
                labelRect.localRotation = Quaternion.Euler(0f, 0f, ColumnLabelAngle);
            }

            // A separate container lets OnShown clear the rows without touching the headings or
            // the button.
            rows = HudUi.Node("Rows", Root, 0f, 0f, 640f, 480f);
            done = new MenuButton(Root, OriginalArt.Load("button5"), 100, 28, 518f, 416f, GameStrings.Get(532, "Done"), menu.ShowHangar, 14f);
        }

        void Letterhead(string text, float x, float y, VRopter.UI.BitmapFont.Align align)
        {
            var t = BitmapText.Create(Root, "sans_s_5", x, y, 100f, 50f, align, true, false);
            t.Text = text;
        }

        public override void OnShown()
        {
            // Walks the children backwards and destroys each. Destroy takes effect at the end of
            // the frame, so the old rows are gone before the next draw.
            for (int child = rows.childCount - 1; child >= 0; child--) UnityEngine.Object.Destroy(rows.GetChild(child).gameObject);
            for (int type = 0; type < RowY.Length; type++)
            {
                if (!HangarShop.OwnsHelicopter(type)) continue;
                int y = RowY[type];
                var name = BitmapText.Create(rows, "sans_m_5", NameX, y + 2, 118f, 18f, VRopter.UI.BitmapFont.Align.Left);
                name.Text = GameStrings.Get(400 + type, "");
                for (int c = 0; c < TickX.Length; c++)
                {
                    if (HangarShop.OwnsEquipment(c)) HudUi.Image("Tick", rows, tick, TickX[c], y - 2, 28f, 23f);
                }
            }
        }

        public override void OnEscape() => menu.ShowHangar();
    }
}

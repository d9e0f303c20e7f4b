/*
 * Builds the hangar catalog page on Root from the original art, all in a 640 by 480 page space.
 * The helicopter group holds a drawing, headed text bodies and funds and value labels. The
 * upgrades group holds a text and a clickable area per equipment cell, plus a movable highlight. A
 * tab strip with a single hit area picks a row, and there are two sets of buy, sell and done
 * buttons. RefreshUpgrades later fills the upgrade labels and moves the highlight to equipmentRow.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using VRopter.Menus;
using VRopter.UI;

namespace VRopter.Hangar
{
    public sealed partial class CatalogPage
    {
        private const int TextX = 340, TextWidth = 240, ButtonY = 384;
        /// <summary>
        /// The x of each button slot: 0 for buy, 1 for sell, 2 for done, all at ButtonY.
        /// </summary>
        private static readonly float[] ButtonX = { 330f, 432f, 534f };

        /// <summary>
        /// The page: the base art, a group for the helicopter rows and one for the upgrades, the
        /// tab strip that switches rows, and a buy, sell and done button for each group.
        /// </summary>
        protected override void Build()
        {
            pageArt = OriginalArt.Load("catalog");
            upgradesArt = OriginalArt.Load("cat_equ");
            buttonArt = OriginalArt.Load("button");
            baseImage = HudUi.Page(pageArt, Root);

            Transform heli = HudUi.Node("Helicopter", Root, 0f, 0f, 640f, 480f);
            heliGroup = heli.gameObject;
            // The drawing starts with row 0's art and takes that art's own width and height.
            ArtPage first = OriginalArt.Load(HangarShop.RowDrawing[0]);
            drawing = HudUi.Image("Drawing", heli, first.Whole, 60f, 60f, first.width, first.height);
            Heading(heli, GameStrings.Get(HistoryString, "History"), 60f, 236f);
            history = Body(heli, 60f, 254f, 260f, 110f);
            Heading(heli, GameStrings.Get(SpecialtiesString, "Specialties"), TextX, 60f);
            specialties = Body(heli, TextX, 78f, TextWidth, 90f);
            Heading(heli, GameStrings.Get(DescriptionString, "Description"), TextX, 176f);
            description = Body(heli, TextX, 194f, TextWidth, 130f);
            fundsLabel = Label(heli, GameStrings.Get(FundsString, "Funds:"), TextX, 334f);
            // Value texts sit 100 units right of their labels, at x 440, just past the 100-wide
            // label box.
            fundsValue = Label(heli, "", TextX + 100f, 334f);
            valueLabel = Label(heli, GameStrings.Get(ValueString, "Value:"), TextX, 354f);
            valueValue = Label(heli, "", TextX + 100f, 354f);

            Transform upgrades = HudUi.Node("Upgrades", Root, 0f, 0f, 640f, 480f);
            upgradeGroup = upgrades.gameObject;
            Heading(upgrades, GameStrings.Get(UpgradesString, "Upgrades"), 60f, 76f);
            // The highlight goes under the cells' texts and hit areas.
            selection = HudUi.Rect("Selection", upgrades, new Color(1f, 1f, 1f, 0.18f),
                CellOrigin[0].x, CellOrigin[0].y, CellSize.x, CellSize.y);
            for (int i = 0; i < CellOrigin.Length; i++)
            {
                // Copied so each cell's handler keeps its own index rather than the loop
                // variable's final value.
                int cell = i;
                Vector2Int o = CellOrigin[i];
                // The text is inset 8 units on every side of its cell.
                Body(upgrades, o.x + 8f, o.y + 8f, CellSize.x - 16f, CellSize.y - 16f).Text = GameStrings.Get(BlurbBase + i, "");
                HudUi.Area("Cell " + i, upgrades, o.x, o.y, CellSize.x, CellSize.y).down = (p, button) =>
                {
                    if (button == PointerEventData.InputButton.Left) SelectEquipment(cell);
                };
            }
            upgradeFundsLabel = Label(upgrades, GameStrings.Get(UpgradesFundsString, "Funds:"), TextX, 322f);
            upgradeFundsValue = Label(upgrades, "", TextX + 100f, 322f);
            upgradeValueLabel = Label(upgrades, GameStrings.Get(UpgradesValueString, "Value:"), TextX, 342f);
            upgradeValueValue = Label(upgrades, "", TextX + 100f, 342f);

            tabStrip = HudUi.Image("Tabs", Root, OriginalArt.Load(HangarShop.RowTab[0]).Whole,
                TabArea.x, TabArea.y, TabArea.width, TabArea.height);
            // The helicopter tabs share the strip's top band; the upgrades tab lies below it.
            HudUi.Area("Tabs hit", Root, TabArea.x, TabArea.y, TabArea.width, TabArea.height).down = (p, button) =>
            {
                if (button != PointerEventData.InputButton.Left) return;
                // The pointer position is relative to the hit area, so TabArea's origin is added
                // before testing UpgradesTab. In the top band a helicopter row is chosen by
                // horizontal fraction: with 3 rows and a width of 300, x 150 picks row 1, and the
                // clamp keeps x equal to the width on the last row.
                if (UpgradesTab.Contains(new Vector2Int(TabArea.x + (int)p.x, TabArea.y + (int)p.y))) ShowRow(UpgradesRow, true);
                else if (p.y < TabTopHeight)
                    ShowRow(Mathf.Clamp((int)(p.x * HangarShop.HelicopterRows / TabArea.width), 0, HangarShop.HelicopterRows - 1), true);
            };

            // Both button sets sit at the same three slots on Root and run the same Buy, Sell and
            // ShowHangar actions.
            buy = Button(GameStrings.Get(BuyString, "Buy"), 0, Buy);
            sell = Button(GameStrings.Get(SellString, "Sell"), 1, Sell);
            done = Button(GameStrings.Get(DoneString, "Done"), 2, menu.ShowHangar);
            upgradeBuy = Button(GameStrings.Get(BuyString, "Buy"), 0, Buy);
            upgradeSell = Button(GameStrings.Get(SellString, "Sell"), 1, Sell);
            upgradeDone = Button(GameStrings.Get(DoneString, "Done"), 2, menu.ShowHangar);
        }

        /// <summary>The funds, the selected upgrade's price or trade-in, its highlight, and what
        /// can be done with it.</summary>
        private void RefreshUpgrades()
        {
            // equipmentRow indexes CellOrigin, so it must stay below the number of cells.
            upgradeFundsValue.Text = Session.Cash.ToString();
            upgradeValueValue.Text = HangarShop.EquipmentValue(equipmentRow).ToString();
            Vector2Int cell = CellOrigin[equipmentRow];
            HudUi.Place(selection.rectTransform, cell.x, cell.y, CellSize.x, CellSize.y);
            upgradeBuy.Enabled = HangarShop.CanBuyEquipment(equipmentRow);
            upgradeSell.Enabled = HangarShop.CanSellEquipment(equipmentRow);
        }

        private static BitmapText Body(Transform parent, float x, float y, float w, float h) =>
            BitmapText.Create(parent, Small, x, y, w, h, BitmapFont.Align.Left, true, false);

        private static BitmapText Label(Transform parent, string text, float x, float y)
        {
            BitmapText label = BitmapText.Create(parent, Medium, x, y, 100f, 18f);
            label.Text = text;
            return label;
        }

        /// <summary>
        /// slot indexes ButtonX, so only 0 to 2 are valid; every button is 100 by 28.
        /// </summary>
        private MenuButton Button(string text, int slot, System.Action action) =>
            new MenuButton(Root, buttonArt, 100, 28, ButtonX[slot], ButtonY, text, action);
    }
}

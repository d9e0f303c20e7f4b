/*
 * Shows the hangar catalog one row at a time: row holds the selected row, and showing the page,
 * choosing a row or a piece of equipment, buying and selling each end in Refresh. Refresh picks
 * between the helicopter layout and the upgrades layout, swaps the page art, tab strip and button
 * set to match, then fills in the chosen layout. Row 8 is the upgrades row; any other row indexes
 * the shop's tab and drawing tables and offsets the string ids for history, specialties and
 * description. Buy and Sell go to the shop's helicopter or equipment call according to the row,
 * and play the select sound only when the shop reports success.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VRopter.Menus;
using VRopter.UI;

namespace VRopter.Hangar
{
    /// <summary>
    /// The hangar's helicopter catalog, with a row for each helicopter and one
    /// for upgrades.
    ///
    /// The two kinds of row share the page but not what it says: a helicopter
    /// row carries the helicopter's history, its specialties and its description,
    /// the upgrades row the equipment.
    /// </summary>
    public sealed partial class CatalogPage : HangarPage
    {
        /// <summary>
        /// Row index that switches the page to the upgrades layout; any other value is treated as a
        /// helicopter row and used both as an index into HangarShop.RowTab and RowDrawing and as an
        /// offset to the per-row string ids.
        /// </summary>
        private const int UpgradesRow = 8;
        private const string SelectSound = "catsel.wav";
        private const string Small = "sans_s_3";
        private const string Medium = "sans_m_3";

        // The bottom block of the page and the upgrades tab.
        private static readonly RectInt TabArea = new RectInt(80, 420, 470, 40);
        /// <summary>
        /// Lies inside TabArea: x 132 to 302 and y 442 to 456 fall within 80 to 550 and 420 to 460.
        /// </summary>
        private static readonly RectInt UpgradesTab = new RectInt(132, 442, 170, 14);

        // Five cells in two columns, each 267x98.
        private static readonly Vector2Int[] CellOrigin =
        {
            new Vector2Int(60, 99), new Vector2Int(60, 207), new Vector2Int(60, 312),
            new Vector2Int(329, 99), new Vector2Int(329, 207),
        };
        private static readonly Vector2Int CellSize = new Vector2Int(267, 98);
        private const int TabTopHeight = 23;

        private const int HistoryString = 430, SpecialtiesString = 431, DescriptionString = 432;
        private const int UpgradesString = 435, FundsString = 433, ValueString = 434;
        private const int UpgradesFundsString = 437, UpgradesValueString = 438;
        private const int BuyString = 442, SellString = 443, DoneString = 444;
        /// <summary>
        /// Per-row string ids are base plus row, so row 3 reads history 463, specialties 473 and
        /// description 483.
        /// </summary>
        private const int HistoryBase = 460, SpecialtiesBase = 470;
        private const int DescriptionBase = 480, BlurbBase = 490;

        private ArtPage pageArt;
        private ArtPage upgradesArt;
        private ArtPage buttonArt;
        private Image baseImage;
        private Image drawing;
        private Image tabStrip;
        private Image selection;

        private BitmapText history, specialties, description;
        private BitmapText fundsLabel, fundsValue, valueLabel, valueValue;
        private BitmapText upgradeFundsLabel, upgradeFundsValue, upgradeValueLabel, upgradeValueValue;
        private GameObject heliGroup;
        private GameObject upgradeGroup;
        private MenuButton buy, sell, done;
        private MenuButton upgradeBuy, upgradeSell, upgradeDone;

        private int row;
        /// <summary>
        /// Kept while moving between rows, so returning to the upgrades row acts on the same
        /// equipment as before.
        /// </summary>
        private int equipmentRow;

        public CatalogPage(HangarMenu menu) : base(menu) { }

        private static void Heading(Transform parent, string text, float x, float y)
        {
            BitmapText.Create(parent, Medium, x, y, 240f, 18f, BitmapFont.Align.Left, false, false)
                .Text = text;
        }

        public override void OnShown() { Refresh(); }
        public override void OnEscape() { menu.ShowHangar(); }

        private void ShowRow(int newRow, bool sound)
        {
            if (sound) menu.PlaySound(SelectSound);
            row = newRow;
            Refresh();
        }

        private void SelectEquipment(int index)
        {
            equipmentRow = index;
            menu.PlaySound(SelectSound);
            Refresh();
        }

        private void Refresh()
        {
            // The group toggles and the button visibility all follow this one test, so only one
            // layout and one set of buy, sell and done buttons is live at a time.
            bool isUpgrades = row == UpgradesRow;
            heliGroup.SetActive(!isUpgrades);
            upgradeGroup.SetActive(isUpgrades);

            baseImage.sprite = (isUpgrades ? upgradesArt : pageArt).Whole;
            tabStrip.sprite = OriginalArt.Load(isUpgrades ? "cat_equT" : HangarShop.RowTab[row]).Whole;

            buy.SetVisible(!isUpgrades);
            sell.SetVisible(!isUpgrades);
            done.SetVisible(!isUpgrades);
            upgradeBuy.SetVisible(isUpgrades);
            upgradeSell.SetVisible(isUpgrades);
            upgradeDone.SetVisible(isUpgrades);

            if (isUpgrades) RefreshUpgrades(); else RefreshHelicopter();
        }

        private void RefreshHelicopter()
        {
            drawing.sprite = OriginalArt.Load(HangarShop.RowDrawing[row]).Whole;
            history.Text = GameStrings.Get(HistoryBase + row, "");
            specialties.Text = GameStrings.Get(SpecialtiesBase + row, "");
            description.Text = GameStrings.Get(DescriptionBase + row, "");
            fundsValue.Text = Session.Cash.ToString();
            valueValue.Text = HangarShop.HelicopterValue(row).ToString();
            // Enabled states are recomputed on every refresh, so after a purchase or sale the
            // buttons follow the new holdings and cash.
            buy.Enabled = HangarShop.CanBuyHelicopter(row);
            sell.Enabled = HangarShop.CanSellHelicopter(row);
        }

        private void Buy()
        {
            // The sound marks success only; the page redraws whether or not the shop accepted, so
            // funds, value and button states stay current.
            if (row == UpgradesRow ? HangarShop.BuyEquipment(equipmentRow)
                                   : HangarShop.BuyHelicopter(row))
                menu.PlaySound(SelectSound);
            Refresh();
        }

        private void Sell()
        {
            if (row == UpgradesRow ? HangarShop.SellEquipment(equipmentRow)
                                   : HangarShop.SellHelicopter(row))
                menu.PlaySound(SelectSound);
            Refresh();
        }
    }
}

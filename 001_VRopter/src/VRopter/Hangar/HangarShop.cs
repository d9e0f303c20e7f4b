/*
 * Prices and carries out hangar trades by reading and changing the session's cash and its
 * ownership bitmasks for helicopters and equipment. Listing rows become helicopter types or
 * equipment bits through the row tables. Each buy or sell first checks ownership, and cash when
 * buying, and returns false if that check fails. Helicopter costs come from the fleet
 * configuration and owned helicopters from the fleet, while equipment prices are fixed here.
 */
using VRopter.HelicopterControls;
using VRopter.Menus;

namespace VRopter.Hangar
{
    /// <summary>
    /// Buying and selling helicopters and equipment against the session's cash.
    /// </summary>
    public static class HangarShop
    {
        public const int TearGasCapacity = 10;
        public const int HelicopterRows = 8, EquipmentRows = 5;

        public const int TearGasBit = 3;
        public const int TearGasRoundsOnPurchase = 10;

        public static int Cash => Session.Cash;

        public static HelicopterType TypeOfRow(int row)
        {
            var config = HelicopterFleetConfig.Instance;
            // Null when there is no fleet configuration.
            return config != null ? config.TypeAt(RowType[row]) : null;
        }

        /// <summary>
        /// Bit n of the mask stands for helicopter type n; the types in RowType reach bit 8.
        /// </summary>
        public static bool OwnsHelicopter(int type) => (Session.OwnedHelicopters & (1 << type)) != 0;

        public static int NewCost(int type)
        {
            var config = HelicopterFleetConfig.Instance;
            var info = config != null ? config.TypeAt(type) : null;
            // A missing configuration or type costs 0.
            return info != null ? info.newCost : 0;
        }

        /// <summary>New cost minus depreciation times the flight time of the owned
        /// helicopter, never less than half the new cost.</summary>
        public static int TradeInValue(int type)
        {
            int newCost = NewCost(type);
            var fleet = HelicopterFleet.Instance;
            var owned = fleet != null ? fleet.Get(type) : null;
            // A helicopter the fleet doesn't hold is valued at half the new cost.
            if (owned == null) return newCost / 2;
            var config = HelicopterFleetConfig.Instance;
            float depreciate = config != null ? config.depreciate : 0f;
            int wear = UnityEngine.Mathf.RoundToInt(owned.model.flightSeconds * depreciate);
            // Example: new cost 10000, 3600 flight seconds and depreciation 1 give wear 3600 and a
            // value of 6400. Any wear of 5000 or more leaves the floor of 5000.
            return UnityEngine.Mathf.Max(newCost / 2, newCost - wear);
        }

        public static int HelicopterValue(int row)
        {
            int type = RowType[row];
            return OwnsHelicopter(type) ? TradeInValue(type) : NewCost(type);
        }

        public static bool CanBuyHelicopter(int row)
        {
            int type = RowType[row];
            // With no configuration, NewCost is 0 and this passes, but BuyHelicopter then fails on
            // the missing type.
            return !OwnsHelicopter(type) && Cash >= NewCost(type);
        }

        public static bool BuyHelicopter(int row)
        {
            if (!CanBuyHelicopter(row)) return false;
            var fleet = HelicopterFleet.Instance;
            var type = TypeOfRow(row);
            if (fleet == null || type == null || fleet.Give(type) == null) return false;
            // Cash is charged only after the fleet has handed over the helicopter.
            Session.AddCash(-type.newCost);
            return true;
        }

        public static bool CanSellHelicopter(int row) => OwnsHelicopter(RowType[row]);

        public static bool SellHelicopter(int row)
        {
            int type = RowType[row];
            if (!OwnsHelicopter(type)) return false;
            // Valued before removal, because once the fleet no longer holds it, TradeInValue falls
            // back to half the new cost.
            int value = TradeInValue(type);
            var fleet = HelicopterFleet.Instance;
            if (fleet != null) fleet.Remove(type);
            else Session.OwnedHelicopters &= ~(1 << type);
            Session.AddCash(value);
            return true;
        }

        public static bool OwnsEquipment(int bit) => (Session.Equipment & (1 << bit)) != 0;

        public static int BuyPrice(int bit) => EquipmentPrice[bit];

        /// <summary>Owned equipment sells for 75% of its price.</summary>
        public static int SellValue(int bit) => EquipmentPrice[bit] * 75 / 100;

        public static int EquipmentValue(int row)
        {
            int bit = RowEquipmentBit[row];
            return OwnsEquipment(bit) ? SellValue(bit) : BuyPrice(bit);
        }

        public static bool CanBuyEquipment(int row)
        {
            int bit = RowEquipmentBit[row];
            return !OwnsEquipment(bit) && Cash >= BuyPrice(bit);
        }

        public static bool BuyEquipment(int row)
        {
            if (!CanBuyEquipment(row)) return false;
            int bit = RowEquipmentBit[row];
            Session.Equipment |= 1 << bit;
            // Buying tear gas sets the round count to 10 rather than adding to it.
            if (bit == TearGasBit) Session.TearGasRounds = TearGasRoundsOnPurchase;
            Session.AddCash(-BuyPrice(bit));
            return true;
        }

        public static bool CanSellEquipment(int row) => OwnsEquipment(RowEquipmentBit[row]);

        public static bool SellEquipment(int row)
        {
            int bit = RowEquipmentBit[row];
            if (!OwnsEquipment(bit)) return false;
            Session.AddCash(SellValue(bit));
            Session.Equipment &= ~(1 << bit);
            // Selling tear gas also discards any remaining rounds.
            if (bit == TearGasBit) Session.TearGasRounds = 0;
            return true;
        }

        /// <summary>Listing row to helicopter type.</summary>
        public static readonly int[] RowType = { 4, 0, 1, 8, 3, 5, 6, 7 };

        /// <summary>Catalog drawing per row (without the extension).</summary>
        public static readonly string[] RowDrawing =
            { "cat_schw", "cat_jet", "cat_hugh", "cat_md5", "cat_bell", "cat_aug", "cat_daup", "cat_mde" };

        /// <summary>Catalog tab drawing per row (without the extension).</summary>
        public static readonly string[] RowTab =
            { "cat_schT", "cat_jetT", "cat_hugT", "cat_md5T", "cat_belT", "cat_augT", "cat_dauT", "cat_mdeT" };

        /// <summary>Equipment listing row to equipment bit.</summary>
        public static readonly int[] RowEquipmentBit = { 0, 1, 3, 4, 2 };

        /// <summary>
        /// Indexed by equipment bit, not by listing row: row 2 maps to bit 3, tear gas, at 2500,
        /// which sells for 2500 * 75 / 100 = 1875.
        /// </summary>
        static readonly int[] EquipmentPrice = { 500, 500, 800, 2500, 1500 };
    }
}

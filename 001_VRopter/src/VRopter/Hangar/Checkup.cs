using UnityEngine;
using VRopter.HelicopterControls;
using VRopter.Menus;
using VRopter.UI;

namespace VRopter.Hangar
{
    /// <summary>
    /// What the check-up terminal will do for a helicopter: how much to mend it,
    /// how much fuel to put aboard and how much teargas to make up, against what
    /// that costs.
    ///
    /// Away from an airport everything costs three times as much, and a repair
    /// that leaves fewer than four hit points leaves none.
    /// </summary>
    public static class Checkup
    {
        /// <summary>
        /// Below this many dollars of repair or fuel, the terminal offers nothing.
        /// </summary>
        public const int OfferThreshold = 21;

        /// <summary>
        /// With fewer rounds than this it offers to make up the teargas.
        /// </summary>
        public const int TearGasLow = 5;

        public const int OffAirportMultiplier = 3;
        /// <summary>
        /// Dollars per teargas round; five rounds cost 250.
        /// </summary>
        public const int RoundDollars = 50;

        public static bool AtAirport(HelicopterControl heli)
        {
            HelicopterFleet fleet = HelicopterFleet.Instance;
            return fleet != null && heli != null && fleet.IsAtHangar(heli.transform.position);
        }

        private static int Multiplier(HelicopterControl heli)
        {
            return AtAirport(heli) ? 1 : OffAirportMultiplier;
        }

        /// <summary>
        /// What the damage slider tops out at: the cost of mending the helicopter
        /// fully, tripled away from an airport.
        /// </summary>
        public static int DamageMax(HelicopterControl heli)
        {
            // Floored before the multiplier, so off an airport the price is always a multiple of
            // three: 7 missing points at rate 1.5 give 10, and 30 away from one.
            return Mathf.FloorToInt((heli.type.maxDamage - heli.model.hitPoints) * heli.type.repairRate)
                 * Multiplier(heli);
        }

        /// <summary>
        /// The teargas slider's ceiling: the tank's places not already full, for a
        /// helicopter that carries the equipment at all.
        /// </summary>
        public static int TearGasMax()
        {
            // Equipment 3 is the teargas; without it the slider has no range.
            if (!HangarShop.OwnsEquipment(HangarShop.TearGasBit))
                return 0;
            // Ten places in all; never negative when more rounds are held.
            return Mathf.Max(0, HangarShop.TearGasCapacity - Session.TearGasRounds);
        }

        public static int FuelMax(HelicopterControl heli)
        {
            return Mathf.FloorToInt((heli.model.MaxFuel - heli.model.fuel) * heli.type.fuelCost)
                 * Multiplier(heli);
        }

        /// <summary>
        /// Whether the terminal has anything to offer: always when the tank is
        /// empty, otherwise only at an airport, with enough to mend or to fuel, or
        /// with the teargas running low.
        /// </summary>
        public static bool IsOffered(HelicopterControl heli)
        {
            if (heli == null || heli.model == null)
                return false;
            // An empty tank is offered anywhere, even away from an airport, where prices are
            // tripled.
            if (heli.model.fuel <= 0f)
                return true;
            if (!AtAirport(heli))
                return false;
            // A cost of 20 or less on both counts is not worth offering.
            if (DamageMax(heli) >= OfferThreshold || FuelMax(heli) >= OfferThreshold)
                return true;
            return HangarShop.OwnsEquipment(HangarShop.TearGasBit)
                && Session.TearGasRounds < TearGasLow;
        }

        /// <summary>
        /// Charges for the order and carries it out.
        /// </summary>
        public static void Apply(HelicopterControl heli, Order order)
        {
            if (order.damage > 0)
            {
                // Cash is taken at the tripled price, and ApplyRepair divides it back down before
                // converting to hit points.
                Session.AddCash(-order.damage);
                ApplyRepair(heli, order.damage);
            }
            if (order.fuel > 0)
            {
                Session.AddCash(-order.fuel);
                ApplyFuel(heli, order.fuel);
            }
            if (order.teargasRounds > 0)
            {
                Session.AddCash(-order.TearGasDollars);
                // Converting back through dollars gives the same number of rounds as ordered.
                Session.TearGasRounds += order.TearGasDollars / RoundDollars;
            }
        }

        private static void ApplyRepair(HelicopterControl heli, int dollars)
        {
            // Integer division drops the remainder; 31 dollars away from an airport buy as much as
            // 30.
            if (!AtAirport(heli))
                dollars /= OffAirportMultiplier;
            int hitPoints = heli.model.hitPoints + Mathf.FloorToInt(dollars / heli.type.repairRate);
            if (hitPoints > heli.type.maxDamage)
                hitPoints = heli.type.maxDamage;
            // A result of 1 to 3 hit points is set to 0, as the class summary describes.
            if (hitPoints < 4)
                hitPoints = 0;
            heli.model.hitPoints = hitPoints;
        }

        private static void ApplyFuel(HelicopterControl heli, int dollars)
        {
            if (!AtAirport(heli))
                dollars /= OffAirportMultiplier;
            // Capped at MaxFuel, so the fuel never rises past a full tank.
            heli.model.fuel = Mathf.Min(heli.model.MaxFuel, heli.model.fuel + dollars / heli.type.fuelCost);
        }

        /// <summary>
        /// On stepping out of a helicopter, opens the check-up if it is offered.
        /// </summary>
        public static void OfferOnExit(HelicopterControl heli)
        {
            bool offered = IsOffered(heli);
            // Reads heli.model, so heli must not be null here, even though IsOffered accepts null.
            Debug.Log($"Checkup: stepped out, airport {AtAirport(heli)}, fuel {heli.model.fuel:0.0}, " +
                      $"repair ${DamageMax(heli)}, fuel ${FuelMax(heli)} (offered at {OfferThreshold}), " +
                      $"offered {offered}");
            if (offered)
                CheckupMenu.Open(heli);
        }

        /// <summary>
        /// What one order will cost. Damage and fuel are in dollars already; the
        /// number of rounds is turned into dollars here, at fifty a shell.
        /// </summary>
        public struct Order
        {
            public int damage;
            public int fuel;

            /// <summary>
            /// Rounds, not dollars.
            /// </summary>
            public int teargasRounds;

            /// <summary>
            /// The only conversion from rounds to dollars; Total and Apply both go through it.
            /// </summary>
            public int TearGasDollars => teargasRounds * RoundDollars;

            public int Total => damage + fuel + TearGasDollars;
        }
    }
}

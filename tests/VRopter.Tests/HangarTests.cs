/*
 * Covers the hangar and the check-up on foot. It tests when each opens, from a key chord or on
 * stepping out of the helicopter. It checks the catalog's buying and selling and its cash sums, a
 * rebinding kept in PlayerPrefs, and the hotspot over the shipped art. It also checks how check-up
 * offers and prices depend on wear, fuel, tear gas and distance from the airport. Each test builds
 * its own TinyCity and, where needed, puts a walker on airport tile (71, 71), then drives it with
 * Press and Click. Cash starts at 20000, as the sums below show.
 */
using System.Linq;
using System.Reflection;
using StandIn;
using UnityEngine;
using UnityEngine.InputSystem;
using VRopter.Hangar;
using VRopter.HelicopterControls;
using VRopter.Menus;
using VRopter.UI;
using VRopter.World;
using Xunit;
using static VRopter.Tests.GameFolder;

namespace VRopter.Tests
{
    // The hangar and the check-up terminal, walked up to on foot in Tiny (airport tiles 70..73).
    public sealed class HangarTests
    {
        [Fact]
        public void SteppingOutAtTheAirportOpensTheCheckUpWhenOneIsDue()
        {
            using var game = new TinyCity();
            HelicopterControl heli = TinyCity.Fleet.Active;
            // 150 less 100 leaves 50 points of repair at 1 a point, above the 21 below which no
            // check-up is offered.
            heli.model.hitPoints = 100;
            // E steps out of the helicopter, which still stands on its airport tile, so the
            // check-up opens on leaving.
            Press(Key.E);
            Assert.False(GameObject.FindWithTag("Player").GetComponent<StarterAssets.ThirdPersonController>().inVehicle);
            Assert.True(CheckupMenu.IsOpen);
        }

        [Fact]
        public void CtrlHOnFootAtTheHangarOpensItWhenNoHelicopterStandsBeside()
        {
            using var game = new TinyCity();
            var walker = TinyCity.Walker(71, 71);
            Transform heli = TinyCity.Fleet.Active.transform;
            Vector3 parked = heli.position;
            // A helicopter one unit from the walker keeps the hangar shut even with Ctrl+H.
            heli.position = walker.transform.position + Vector3.right;
            Press(Key.H, Key.LeftCtrl);
            Assert.False(HangarMenu.IsOpen);
            heli.position = parked;
            // H without Ctrl does nothing.
            Press(Key.H);
            Assert.False(HangarMenu.IsOpen);
            // The key must go down while Ctrl is held; more modifiers may be held too.
            Press(Key.LeftCtrl, Key.H);
            Assert.False(HangarMenu.IsOpen);
            // Ctrl and Shift held together still let the hangar open.
            Press(Key.H, Key.LeftCtrl, Key.LeftShift);
            Assert.True(HangarMenu.IsOpen);
            // The open hangar stops time, and Escape sets it back to 1.
            Assert.Equal(0f, Time.timeScale);
            Press(Key.Escape);
            Assert.Equal((false, 1f), (HangarMenu.IsOpen, Time.timeScale));
        }

        [Fact]
        public void ARebindingIsKeptInThePreferencesAndObeyed()
        {
            using var game = new TinyCity();
            TinyCity.Walker(71, 71);
            // This is the on-foot entry whose binding is replaced. First fails if the label is
            // missing.
            OriginalInput.Entry hangar = OriginalInput.Entries(OriginalInput.Section.OnFoot).First(e => e.label == "Enter the hangar");
            try
            {
                // Assign gives null when the binding is taken. The binding goes into slot 1 of the
                // entry.
                Assert.Null(OriginalInput.Assign(OriginalInput.Section.OnFoot, hangar, 1, new OriginalInput.Bind("<Keyboard>/numpad8", OriginalInput.Alt)));
                // The binding is stored in PlayerPrefs at once, under a key ending with the slot
                // index 1.
                Assert.Equal("4|<Keyboard>/numpad8", PlayerPrefs.GetString("OriginalInput.50.1"));
                // Numpad 8 with Alt now opens the hangar from the walker's spot.
                Press(Key.Numpad8, Key.LeftAlt);
                Assert.True(HangarMenu.IsOpen);
            }
            finally
            {
                // Resets the on-foot section, so the rebinding does not reach other tests through
                // PlayerPrefs.
                OriginalInput.ResetSection(OriginalInput.Section.OnFoot);
            }
        }

        [Fact]
        public void TheShippedProgramFilesCatalogHotspotShowsItsTipAndOpensTheCatalog()
        {
            using var game = new TinyCity(files: root => TinyCity.Shipped(root, "game.exe", "strings.txt"));
            // HangarHotspots keeps its table in a private static field. Clearing it before and
            // after keeps another test's table out of this one, and this one's out of later tests.
            FieldInfo table = typeof(HangarHotspots).GetField("all", BindingFlags.NonPublic | BindingFlags.Static);
            table.SetValue(null, null);
            try
            {
                TinyCity.Walker(71, 71);
                Press(Key.H, Key.LeftCtrl);
                // Page point (100, 200) is picture point (438, 200), on the catalog.
                var c = new Vector3[4];
                ((RectTransform)GameObject.Find("Scene hit").transform).GetWorldCorners(c);
                // c[0] is the lower left corner and c[2] the upper right. x runs from the left by
                // 100/640, and y runs down from the top by 200/480, because page points count from
                // the top.
                Engine.MouseMove(Mathf.Lerp(c[0].x, c[2].x, 100f / 640f), Mathf.Lerp(c[2].y, c[0].y, 200f / 480f));
                Engine.Frames(40);
                // After 40 frames over the hotspot, the tooltip holds a single text: string 100
                // from the shipped strings.
                Assert.Equal(GameStrings.Get(100, ""), GameObject.Find("Tooltip").GetComponentsInChildren<BitmapText>().Single().Text);
                // A click at the same fraction opens the catalog, whose Buy button now exists.
                Click("Scene hit", 100f / 640f, 200f / 480f);
                Assert.NotNull(GameObject.Find("Buy hit"));
            }
            finally
            {
                table.SetValue(null, null);
            }
        }

        [Fact]
        public void TheCatalogBuysAndSellsHelicoptersAndEquipment()
        {
            using var game = new TinyCity();
            HelicopterControl starter = TinyCity.Fleet.Active;
            // The Jet Ranger (10000) loses 2 of its trade-in value a flight second.
            starter.model.flightSeconds = 1500f;
            TinyCity.Walker(71, 71);
            Press(Key.H, Key.LeftCtrl);
            Press(Key.C);
            // The first row is the Schweizer, type 4, at 6000.
            Click("Buy hit");
            // The mask 1 | 16 = 17 now holds types 0 and 4, and 20000 less 6000 leaves 14000.
            Assert.Equal((1 | 1 << 4, 14000), (Session.OwnedHelicopters, Session.Cash));
            // The upgrades tab, then the third cell: tear gas at 2500 with ten rounds, sold back at 75 % and no rounds.
            Click("Tabs hit", 100f / 470f, 30f / 40f);
            Click("Cell 2");
            Click("Buy hit");
            // Buying tear gas sets equipment bit 8 and gives ten rounds, and 14000 less 2500 is
            // 11500.
            Assert.Equal((8, 10, 11500), (Session.Equipment, Session.TearGasRounds, Session.Cash));
            Click("Sell hit");
            // Selling back pays 75 % of 2500, which is 1875, giving 13375. It also clears the bit
            // and the rounds.
            Assert.Equal((0, 0, 13375), (Session.Equipment, Session.TearGasRounds, Session.Cash));
            // The second helicopter tab is the owned Jet Ranger: not for sale, but sold at its trade-in.
            Click("Tabs hit", 80f / 470f, 10f / 40f);
            Click("Buy hit");
            // Buy on a helicopter already owned changes nothing.
            Assert.Equal(13375, Session.Cash);
            Click("Sell hit");
            // The 7000 trade-in gives 13375 + 7000 = 20375, and the mask keeps only type 4.
            Assert.Equal((1 << 4, 20375), (Session.OwnedHelicopters, Session.Cash));
            // Selling the active helicopter makes the Schweizer the active one.
            Assert.Same(TinyCity.Fleet.Get(4), TinyCity.Fleet.Active);
        }

        [Fact]
        public void CtrlCOpensTheCheckUpWhoseSlidersSetTheOrder()
        {
            using var game = new TinyCity();
            HelicopterControl heli = TinyCity.Fleet.Active;
            // 30 hit points at 1 a point and 10 gallons at 3 a gallon.
            heli.model.hitPoints = 120;
            heli.model.fuel = 80f;
            TinyCity.Walker(71, 71);
            // Its hint and the hangar's, stepped into on one frame, both show, one after the other.
            Engine.Frames(2);
            Assert.Contains(Engine.Screen(), l => l.Contains("\"Press Ctrl+C for a check-up\""));
            // After 130 more frames the hangar's hint takes its turn.
            Engine.Frames(130);
            Assert.Contains(Engine.Screen(), l => l.Contains("\"Press Ctrl+H to enter the hangar\""));
            Press(Key.C, Key.LeftCtrl);
            Assert.True(CheckupMenu.IsOpen);
            // Both costs are 30, so the label appears twice, and their total, 60, shows as the
            // order.
            Assert.Equal(2, Engine.Screen().Count(l => l.Contains("\"Cost: 30\"")));
            Assert.Contains(Engine.Screen(), l => l.Contains("\"60\""));
            // Halfway down the damage track buys half the repair.
            Click(GameObject.Find("Checkup Menu").GetComponentsInChildren<PointerArea>().First(a => a.name == "Track").transform);
            Assert.Contains(Engine.Screen(), l => l.Contains("\"45\""));
            Press(Key.Enter);
            Assert.False(CheckupMenu.IsOpen);
            // Enter pays 45 from the starting 20000. Hit points rise by 15 to 135, and the tank
            // fills to 90.
            Assert.Equal((20000 - 45, 135, 90f), (Session.Cash, heli.model.hitPoints, heli.model.fuel));
        }

        [Fact]
        public void CheckUpOffersAndPricesTripleAwayFromTheAirport()
        {
            using var game = new TinyCity();
            HelicopterControl heli = TinyCity.Fleet.Active;
            heli.model.hitPoints = 140;
            heli.model.fuel = 88f;
            // At the airport, 10 missing points cost 1 each and 2 gallons cost 3 each, counted up
            // to a full 150 and 90.
            Assert.Equal((10, 6), (Checkup.DamageMax(heli), Checkup.FuelMax(heli)));
            // Under 21 dollars on both counts nothing is offered, unless the tear gas runs low.
            Assert.False(Checkup.IsOffered(heli));
            HangarShop.BuyEquipment(2);
            Session.TearGasRounds = 4;
            // Tear gas bought and then cut to 4 rounds brings the offer back despite the small
            // costs.
            Assert.True(Checkup.IsOffered(heli));

            heli.transform.position = TinyCity.Tile(60, 60);
            // Away from the airport each price triples, to 30 and 18. The 6 rounds still missing
            // up to 10 are offered too.
            Assert.Equal((30, 18, 6), (Checkup.DamageMax(heli), Checkup.FuelMax(heli), Checkup.TearGasMax()));
            // No offer here, even though the repair now costs 30.
            Assert.False(Checkup.IsOffered(heli));
            int cash = Session.Cash;
            Checkup.Apply(heli, new Checkup.Order { damage = 31, fuel = 9, teargasRounds = 6 });
            // The order asks for more repair than is missing, yet hit points stop at the full 150
            // and the rounds reach 10.
            Assert.Equal((cash - 340, 150, 89f, 10), (Session.Cash, heli.model.hitPoints, heli.model.fuel, Session.TearGasRounds));
            heli.model.fuel = 0f;
            // An empty tank brings the offer back away from the airport.
            Assert.True(Checkup.IsOffered(heli));
        }
    }
}

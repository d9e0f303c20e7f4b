using System;
using System.IO;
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
        public void EStepsOutOfTheGroundedHelicopterAndBackInAndDWalks()
        {
            using var game = new TinyCity();
            var walker = GameObject.FindWithTag("Player").GetComponent<StarterAssets.ThirdPersonController>();
            Transform heli = TinyCity.Fleet.Active.transform;
            Assert.True(TinyCity.Fleet.Active.grounded);
            Press(Key.E);
            Assert.False(walker.inVehicle);
            Vector3 beside = walker.transform.position;
            Assert.InRange(Vector3.Distance(beside, heli.position), 1f, 6f);
            Assert.Equal(heli.position.y, beside.y, 3);
            Engine.KeyDown(Key.D);
            Engine.Frames(15);
            Engine.KeyUp(Key.D);
            Engine.Frames(1);
            Assert.True(walker.transform.position.x > beside.x + 0.5f);
            Assert.Equal(beside.y, walker.transform.position.y, 3);
            Press(Key.E);
            Assert.True(walker.inVehicle);
        }

        [Fact]
        public void CtrlHOnFootAtTheHangarOpensItWhenNoHelicopterStandsBeside()
        {
            using var game = new TinyCity();
            var walker = TinyCity.Walker(71, 71);
            Transform heli = TinyCity.Fleet.Active.transform;
            Vector3 parked = heli.position;
            heli.position = walker.transform.position + Vector3.right;
            Press(Key.H, Key.LeftCtrl);
            Assert.False(HangarMenu.IsOpen);
            heli.position = parked;
            Press(Key.H);
            Assert.False(HangarMenu.IsOpen);
            // The key must go down while Ctrl is held; more modifiers may be held too.
            Press(Key.LeftCtrl, Key.H);
            Assert.False(HangarMenu.IsOpen);
            Press(Key.H, Key.LeftCtrl, Key.LeftShift);
            Assert.True(HangarMenu.IsOpen);
            Assert.Equal(0f, Time.timeScale);
            Press(Key.Escape);
            Assert.Equal((false, 1f), (HangarMenu.IsOpen, Time.timeScale));
        }

        [Fact]
        public void ARebindingIsKeptInThePreferencesAndObeyed()
        {
            using var game = new TinyCity();
            TinyCity.Walker(71, 71);
            OriginalInput.Entry hangar = OriginalInput.Entries(OriginalInput.Section.OnFoot).First(e => e.label == "Enter the hangar");
            try
            {
                Assert.Null(OriginalInput.Assign(OriginalInput.Section.OnFoot, hangar, 1, new OriginalInput.Bind("<Keyboard>/numpad8", OriginalInput.Alt)));
                Assert.Equal("4|<Keyboard>/numpad8", PlayerPrefs.GetString("OriginalInput.50.1"));
                Press(Key.Numpad8, Key.LeftAlt);
                Assert.True(HangarMenu.IsOpen);
            }
            finally
            {
                OriginalInput.ResetSection(OriginalInput.Section.OnFoot);
            }
        }

        /// <summary>A program file whose resources hold one: type 10, id 106, language 1033.</summary>
        static byte[] Exe(byte[] resource)
        {
            var f = new byte[0x258 + resource.Length];
            void I(int at, int v) => BitConverter.TryWriteBytes(f.AsSpan(at), v);
            // The PE header, the optional header's resource directory and one section at file offset = RVA 0x200.
            I(0x3C, 0x40); I(0x40, 0x4550); I(0x46, 1); I(0x54, 0xE0); I(0x58, 0x10B); I(0xC8, 0x200);
            I(0x140, resource.Length + 88); I(0x144, 0x200); I(0x148, resource.Length + 88); I(0x14C, 0x200);
            foreach ((int dir, int id, int target) in new[] { (0, 10, 24 | int.MinValue), (24, 106, 48 | int.MinValue), (48, 1033, 72) })
            {
                I(0x200 + dir + 14, 1);
                I(0x200 + dir + 16, id);
                I(0x200 + dir + 20, target);
            }
            I(0x248, 0x258); I(0x24C, resource.Length);
            resource.CopyTo(f, 0x258);
            return f;
        }

        [Fact]
        public void TheHangarPictureDispatchesClicksOnTheProgramsHotspots()
        {
            // A catalog rectangle and an exit triangle, in picture pixels; the picture starts scrolled by 338.
            int[] hotspots = { 0x54505348, 0, 0, 2, 0, 0, 1, 2, 400, 100, 500, 200, 0, 99, 3, 3, 500, 300, 600, 300, 550, 400 };
            using var game = new TinyCity(files: root =>
                File.WriteAllBytes(Path.Combine(root, "simcopter.exe"), Exe(hotspots.SelectMany(BitConverter.GetBytes).ToArray())));
            // The table is read once a run: this test reads it from its own program file and leaves it unread.
            FieldInfo table = typeof(HangarHotspots).GetField("all", BindingFlags.NonPublic | BindingFlags.Static);
            table.SetValue(null, null);
            TinyCity.Walker(71, 71);
            Press(Key.H, Key.LeftCtrl);
            Click("Scene hit", 112f / 640f, 150f / 480f);
            Assert.NotNull(GameObject.Find("Buy hit"));
            Press(Key.Escape);
            Click("Scene hit", 180f / 640f, 380f / 480f);
            Assert.True(HangarMenu.IsOpen);
            Click("Scene hit", 212f / 640f, 330f / 480f);
            Assert.False(HangarMenu.IsOpen);
            table.SetValue(null, null);
        }

        [Fact]
        public void TheShippedProgramFilesCatalogHotspotShowsItsTipAndOpensTheCatalog()
        {
            using var game = new TinyCity(files: root => TinyCity.Shipped(root, "game.exe", "strings.txt"));
            FieldInfo table = typeof(HangarHotspots).GetField("all", BindingFlags.NonPublic | BindingFlags.Static);
            table.SetValue(null, null);
            try
            {
                TinyCity.Walker(71, 71);
                Press(Key.H, Key.LeftCtrl);
                // Page point (100, 200) is picture point (438, 200), on the catalog.
                var c = new Vector3[4];
                ((RectTransform)GameObject.Find("Scene hit").transform).GetWorldCorners(c);
                Engine.MouseMove(Mathf.Lerp(c[0].x, c[2].x, 100f / 640f), Mathf.Lerp(c[2].y, c[0].y, 200f / 480f));
                Engine.Frames(40);
                Assert.Equal(GameStrings.Get(100, ""), GameObject.Find("Tooltip").GetComponentsInChildren<BitmapText>().Single().Text);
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
            Assert.Equal((1 | 1 << 4, 14000), (Session.OwnedHelicopters, Session.Cash));
            // The upgrades tab, then the third cell: tear gas at 2500 with ten rounds, sold back at 75 % and no rounds.
            Click("Tabs hit", 100f / 470f, 30f / 40f);
            Click("Cell 2");
            Click("Buy hit");
            Assert.Equal((8, 10, 11500), (Session.Equipment, Session.TearGasRounds, Session.Cash));
            Click("Sell hit");
            Assert.Equal((0, 0, 13375), (Session.Equipment, Session.TearGasRounds, Session.Cash));
            // The second helicopter tab is the owned Jet Ranger: not for sale, but sold at its trade-in.
            Click("Tabs hit", 80f / 470f, 10f / 40f);
            Click("Buy hit");
            Assert.Equal(13375, Session.Cash);
            Click("Sell hit");
            Assert.Equal((1 << 4, 20375), (Session.OwnedHelicopters, Session.Cash));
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
            Press(Key.C, Key.LeftCtrl);
            Assert.True(CheckupMenu.IsOpen);
            Assert.Equal(2, Engine.Screen().Count(l => l.Contains("\"Cost: 30\"")));
            Assert.Contains(Engine.Screen(), l => l.Contains("\"60\""));
            // Halfway down the damage track buys half the repair.
            Click(GameObject.Find("Checkup Menu").GetComponentsInChildren<PointerArea>().First(a => a.name == "Track").transform);
            Assert.Contains(Engine.Screen(), l => l.Contains("\"45\""));
            Press(Key.Enter);
            Assert.False(CheckupMenu.IsOpen);
            Assert.Equal((20000 - 45, 135, 90f), (Session.Cash, heli.model.hitPoints, heli.model.fuel));
        }

        [Fact]
        public void CheckUpOffersAndPricesTripleAwayFromTheAirport()
        {
            using var game = new TinyCity();
            HelicopterControl heli = TinyCity.Fleet.Active;
            heli.model.hitPoints = 140;
            heli.model.fuel = 88f;
            Assert.Equal((10, 6), (Checkup.DamageMax(heli), Checkup.FuelMax(heli)));
            // Under 21 dollars on both counts nothing is offered, unless the tear gas runs low.
            Assert.False(Checkup.IsOffered(heli));
            HangarShop.BuyEquipment(2);
            Session.TearGasRounds = 4;
            Assert.True(Checkup.IsOffered(heli));

            heli.transform.position = TinyCity.Tile(60, 60);
            Assert.Equal((30, 18, 6), (Checkup.DamageMax(heli), Checkup.FuelMax(heli), Checkup.TearGasMax()));
            Assert.False(Checkup.IsOffered(heli));
            int cash = Session.Cash;
            Checkup.Apply(heli, new Checkup.Order { damage = 31, fuel = 9, teargasRounds = 6 });
            Assert.Equal((cash - 340, 150, 89f, 10), (Session.Cash, heli.model.hitPoints, heli.model.fuel, Session.TearGasRounds));
            heli.model.fuel = 0f;
            Assert.True(Checkup.IsOffered(heli));
        }
    }
}

/*
 * Checks the fleet across a city's life. A new game owns only the starter, parked on its airport
 * tile, and any other owned type gets its own tile. Hits from the world, sent through the
 * helicopter's sim node, wear its hit points down to a wreck. A saved game restores its position,
 * heading and wear. Tiles are compared through TileOf, and each test disposes its own TinyCity.
 */
using System.IO;
using System.Linq;
using StandIn;
using UnityEngine;
using VRopter.HelicopterControls;
using VRopter.Menus;
using VRopter.Missions;
using VRopter.World;
using Xunit;

namespace VRopter.Tests
{
    // The helicopters of a city: parked on arrival, worn down by the world, kept in a saved game.
    public sealed class FleetTests
    {
        static (int, int) TileOf(HelicopterControl heli)
        {
            // Turns the world position into map tile coordinates, so the tests compare whole tiles
            // rather than floats.
            MissionWorld.WorldToTile(heli.transform.position, out int x, out int y);
            return (x, y);
        }

        [Fact]
        public void ANewCityGivesTheStarterAndParksTheFleetOnTheAirport()
        {
            using var game = new TinyCity(careerCity: 0);
            HelicopterControl heli = TinyCity.Fleet.Active;
            // OwnedHelicopters is a bit mask by type index, and 1 means only type 0, the Jet
            // Ranger, is owned.
            Assert.Equal(1, Session.OwnedHelicopters);
            Assert.Equal("Jet Ranger", heli.type.displayName);
            Assert.Equal((73, 73), TileOf(heli));
            Assert.True(TinyCity.Fleet.IsAtHangar(heli.transform.position));

            // The next career city keeps what is owned; each helicopter gets its own tile.
            Session.OwnedHelicopters |= 1 << 3;
            // With bit 3 added the mask is 1 | 8 = 9, which is two helicopters. Entering the
            // career city and loading it parks both.
            Session.EnterCareerCity(0);
            GameFlow.LoadCity();
            Engine.Frames(2);
            Assert.Equal(2, HelicopterControl.All.Count());
            Assert.Equal((73, 73), TileOf(TinyCity.Fleet.Get(0)));
            // Type 3 gets the tile just west of the starter's, so the two owned helicopters never
            // share a tile.
            Assert.Equal((72, 73), TileOf(TinyCity.Fleet.Get(3)));
            // The starter stays the active helicopter even with a second one owned.
            Assert.Same(TinyCity.Fleet.Get(0), TinyCity.Fleet.Active);
        }

        [Fact]
        public void HitsFromTheWorldTakeTheHelicopterDownToAWreck()
        {
            using var game = new TinyCity();
            HelicopterControl heli = TinyCity.Fleet.Active;
            HelicopterFlightModel model = heli.model;
            // World hits reach the helicopter through the one sim node it owns. Single fails if
            // there is none or more than one.
            SimNode node = SimNodes.All.Single(n => n.owner == heli);
            // Fractions and multiples of the collision unit, 27, off the Jet Ranger's 150.
            int[] modes = { 3, 7, 0, 15 };
            // Read in pairs starting from 150, the four hits take 108, 27, 6 and 3 hit points. The
            // state stays Flying throughout.
            int[] left = { 42, 15, 9, 6 };
            for (int i = 0; i < modes.Length; i++)
            {
                SimNodes.Interact(modes[i], null, node, -1);
                Assert.Equal(left[i], model.hitPoints);
            }
            Assert.Equal(HelicopterFlightModel.FlightState.Flying, model.state);
            // Marks the log length so that only lines written from the fatal hit on are searched
            // for exceptions.
            int logged = Engine.Log.Count;
            // Mode 7 took 27 before, but now only 6 points are left. Hit points stop at 0 instead
            // of going to -21, and the helicopter starts Dying.
            SimNodes.Interact(7, null, node, -1);
            Assert.Equal((0, HelicopterFlightModel.FlightState.Dying), (model.hitPoints, model.state));

            Engine.Frames(60);
            Assert.Equal(HelicopterFlightModel.FlightState.Dying, model.state);
            // Dying lasts past 60 frames but ends within 100, when the state becomes Dead.
            Engine.Frames(40);
            Assert.Equal(HelicopterFlightModel.FlightState.Dead, model.state);
            Assert.DoesNotContain(Engine.Log.Skip(logged), l => l.Contains("Exception"));
        }

        [Fact]
        public void ASavedGameBringsTheHelicopterBackAsItWas()
        {
            using var game = new TinyCity();
            HelicopterControl heli = TinyCity.Fleet.Active;
            // Sets a spot, heading and wear unlike the parked defaults, so each one coming back
            // proves it was saved.
            heli.transform.SetPositionAndRotation(TinyCity.Tile(70, 72), Quaternion.Euler(0f, 90f, 0f));
            heli.model.hitPoints = 100;
            heli.model.fuel = 45.5f;
            heli.model.flightSeconds = 1234f;
            Engine.Frames(1);
            string save = Path.Combine(game.Root, "saves", "Tiny.sc2.scu");
            SaveGame.Save(save);

            // Load gives null here, which the test takes as success. ReloadCity then builds the
            // city from the loaded state.
            Assert.Null(SaveGame.Load(save));
            GameFlow.ReloadCity();
            Engine.Frames(2);
            HelicopterControl back = TinyCity.Fleet.Active;
            // A new object, and only one, shows the helicopter was rebuilt from the save rather
            // than kept across the reload.
            Assert.NotSame(heli, back);
            Assert.Single(HelicopterControl.All);
            Assert.Equal((70, 72), TileOf(back));
            // The heading is compared to two decimal places, because the rotation passes through a
            // quaternion.
            Assert.Equal(90f, back.transform.eulerAngles.y, 2);
            Assert.Equal((100, 45.5f, 1234f), (back.model.hitPoints, back.model.fuel, back.model.flightSeconds));
        }
    }
}

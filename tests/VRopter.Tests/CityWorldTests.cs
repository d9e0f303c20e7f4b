using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StandIn;
using UnityEngine;
using UnityEngine.InputSystem;
using VRopter.Hangar;
using VRopter.Menus;
using VRopter.Missions;
using VRopter.Traffic;
using VRopter.World;
using Xunit;
using static VRopter.Tests.GameFolder;

namespace VRopter.Tests
{
    // The test city (CityTests) with two fire stations, a dense and a light one, loaded as the game
    // loads a chosen city. The scene (8, 22) lies past the tunnel from both station roads, (10, 10)
    // and (10, 13).
    public sealed class CityWorldTests : IDisposable
    {
        static readonly Vector2Int Scene = new Vector2Int(8, 22), NearRoad = new Vector2Int(10, 13);
        readonly int savedCars = TrafficSettings.CarCount;
        readonly TinyCity game;
        readonly TrafficSystem traffic;

        public CityWorldTests()
        {
            TrafficSettings.CarCount = 0;
            game = new TinyCity(city: CityTests.CityFile((bld, zon) =>
            {
                foreach ((int x0, int y0, byte zone) in new[] { (12, 9, (byte)2), (6, 12, (byte)1) })
                    for (int x = x0; x < x0 + 3; x++)
                        for (int y = y0; y < y0 + 3; y++) (bld[x, y], zon[x, y]) = (211, zone);
            }));
            traffic = TrafficSystem.Instance;
        }

        public void Dispose()
        {
            game.Dispose();
            TrafficSettings.CarCount = savedCars;
        }

        /// <summary>Calls go to the spot of the piloted helicopter's lamp, or to the player on foot: both on the tile.</summary>
        static void Aim(Vector2Int tile)
        {
            var heli = MissionWorld.Helicopter;
            heli.transform.position = MissionWorld.TileToWorld(tile.x, tile.y, 20f);
            heli.Tools.spotPitch = -900;
            GameObject.FindWithTag("Player").transform.position = MissionWorld.TileToWorld(tile.x, tile.y, 4f);
            Engine.Frames(2);
        }

        static List<EmergencyDispatch.ServiceRoute> Responding()
        {
            var routes = new List<EmergencyDispatch.ServiceRoute>();
            EmergencyDispatch.Instance.CollectRoutes(routes);
            return routes;
        }

        [Fact]
        public void F1SendsAFireEngineThroughTheTunnelToTheSpot()
        {
            Aim(Scene);
            Press(Key.F1);
            var route = Assert.Single(Responding());
            Assert.Equal(0, route.type);
            Assert.Equal(Scene, route.to);
            // The nearer station answers (octile 9 against 14).
            TrafficCar car = traffic.FirstCarAt(NearRoad);
            Assert.Equal("CARFIRET", car.model);
            Assert.NotNull(traffic.transform.Find("Siren"));

            bool tunnel = false;
            for (int i = 0; i < 900 && Responding().Count > 0; i++)
            {
                Engine.Frame();
                tunnel |= car.InTunnel;
            }
            Assert.True(tunnel);
            // Stopped on the scene, where the crew gets out.
            Assert.Empty(Responding());
            Assert.Equal(Scene, car.MissionTile);
            Assert.Equal(0f, car.speed);
            Assert.Null(traffic.transform.Find("Siren"));
        }

        [Fact]
        public void ShiftRecallsTheUnitOfItsServiceHome()
        {
            Aim(Scene);
            Press(Key.F1);
            TrafficCar car = traffic.FirstCarAt(NearRoad);
            Engine.Frames(20);
            Aim(car.MissionTile);
            // The first car near the spot is a fire engine, so the ambulance key recalls nothing.
            Press(Key.F2, Key.LeftShift);
            Assert.Single(Responding());
            Press(Key.F1, Key.LeftShift);
            Assert.Empty(Responding());
            Assert.Null(traffic.transform.Find("Siren"));

            for (int i = 0; i < 300 && car.alive; i++) Engine.Frame();
            Assert.False(car.alive);
            Assert.Equal(NearRoad, car.MissionTile);
            // Home again, its station answers the next call.
            Aim(Scene);
            Press(Key.F1);
            Assert.Equal(NearRoad, Assert.Single(Responding()).from);
        }

        [Fact]
        public void ServesAReachableSceneOnceAndSavesItsStations()
        {
            var dispatch = EmergencyDispatch.Instance;
            const EmergencyDispatch.Service fire = EmergencyDispatch.Service.Fire;
            // From (8, 25) the nearest road is the scene, three tiles off.
            var beside = new Vector2Int(8, 25);
            Assert.False(dispatch.CanServe(fire, beside, 2));
            Assert.True(dispatch.CanServe(fire, beside, 3));
            Assert.False(dispatch.CanServe(EmergencyDispatch.Service.Police, beside, 3));
            dispatch.DispatchTo(fire, beside);
            Assert.Equal(Scene, Assert.Single(Responding()).to);
            // A station is still free, but not for a scene within two tiles of one being served.
            Assert.False(dispatch.CanServe(fire, new Vector2Int(9, 22), 4));
            Assert.True(dispatch.CanServe(fire, new Vector2Int(10, 11), 4));

            var chunks = WorldSave.Collect();
            Assert.Equal(2, chunks.Count(c => c.Tag == "FSTN" && c.Data.SequenceEqual(new byte[4])));
            Assert.DoesNotContain(chunks, c => c.Tag == "PSTN" || c.Tag == "HSTN");
        }

        [Fact]
        public void LanesKeepToTheSideTheLanguageDrivesOn()
        {
            FieldInfo index = typeof(OriginalLanguage).GetField("index", BindingFlags.Static | BindingFlags.NonPublic);
            object saved = index.GetValue(null);
            try
            {
                // Eastbound on (10, 12): the right is south, lower tile x.
                foreach ((int language, float x) in new[] { (OriginalLanguage.English, 10.375f), (OriginalLanguage.UKEnglish, 10.625f) })
                {
                    index.SetValue(null, language);
                    var network = new TrafficNetwork(MissionWorld.Xbld, traffic.Graph);
                    network.Refresh();
                    var car = new TrafficCar();
                    Assert.True(car.PlaceSurface(network, new Vector2Int(10, 12), 2));
                    car.Evaluate(network);
                    Assert.Equal(x, car.position.x, 3);
                }
            }
            finally
            {
                index.SetValue(null, saved);
            }
        }

        [Fact]
        public void LightPollutionAveragesLitZonesAndSmogAroundAPoint()
        {
            // The window (7..18, 4..15) holds the dense station, two rows of the light one and the
            // four tiles of smog 77 (one cell of the half-size grid).
            Vector3 at = MissionWorld.TileToWorld(13, 10);
            float lit = (9 * 1f + 6 * 0.5f) / 144f, smog = 4 * 77f / 144f / 100f;
            Assert.Equal(lit * (0.5f + smog), LightPollution.Sample(0.5f, 1f, 0.5f, 100f, at), 5);
        }

        [Fact]
        public void EventsTakeARecordAndALogLineUntilThePoolIsFull()
        {
            int free = MissionSystem.Capacity - MissionSystem.Records.Count(r => r.live);
            int riot = MissionSystem.CreateIncident(MissionType.Riot);
            MissionLog.Entry logged = MissionLog.Entries[^1];
            Assert.Equal((MissionLog.MissionStarted, riot, 571 - 570), (logged.type, logged.eventId, logged.a));
            // Code 0 moves the event, code 30 sets its second tile.
            MissionSystem.RaiseCoords(0, riot, 5, 6);
            MissionSystem.RaiseCoords(30, riot, 7, 8);
            MissionRecord record = MissionSystem.Find(riot);
            Assert.Equal((5, 6, 7, 8), (record.x, record.y, record.x2, record.y2));

            // A road does not burn: the fire does not start, and its record goes back to the pool.
            Assert.Equal(-1, MissionSystem.Create(10, 12, MissionType.BuildingFire));
            Assert.Same(logged, MissionLog.Entries[^1]);
            for (int i = 1; i < free; i++) Assert.NotEqual(-1, MissionSystem.CreateIncident(MissionType.Medevac));
            Assert.Equal(-1, MissionSystem.CreateIncident(MissionType.Medevac));
        }
    }
}

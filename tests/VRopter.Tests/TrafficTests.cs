using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StandIn;
using UnityEngine;
using UnityEngine.InputSystem;
using VRopter.Menus;
using VRopter.Missions;
using VRopter.Traffic;
using VRopter.World;
using Xunit;
using static VRopter.Tests.GameFolder;

namespace VRopter.Tests
{
    // The test city (CityTests) with a crossroads by the airport, its junction at (32, 20), and a
    // police station beside it, and a highway loop away from it, driven by the model folder's
    // cars: 14 commuters spawned round the camera as the game spawns them, no speeders unless a
    // test makes one.
    public sealed class TrafficTests : IDisposable
    {
        static readonly Vector2Int Junction = new Vector2Int(32, 20);
        readonly int savedCars = TrafficSettings.CarCount;
        readonly bool savedSpeeders = TrafficSettings.Speeders;
        readonly ModelFolder models = new ModelFolder();
        readonly TinyCity game;

        public TrafficTests()
        {
            TrafficSettings.CarCount = 14;
            TrafficSettings.Speeders = false;
            game = new TinyCity(city: CityTests.CityFile((bld, zon) =>
            {
                for (int y = 16; y <= 24; y++) bld[32, y] = 29;
                for (int x = 28; x <= 36; x++) bld[x, 20] = 30;
                bld[Junction.x, Junction.y] = 43;
                for (int x = 34; x <= 36; x++)
                    for (int y = 22; y <= 24; y++) bld[x, y] = 210;
                // Two stretches of road apart from it, where no car is placed: with them the band
                // round the camera holds the 14 cars, all on the crossroads.
                for (int y = 28; y <= 36; y++) bld[18, y] = bld[20, y] = 32;
                // A highway loop two tiles wide, far from the airport, (60, 60) to (71, 71).
                for (int a = 60; a <= 71; a++)
                    foreach (int b in new[] { 60, 61, 70, 71 }) bld[a, b] = bld[b, a] = 97;
            }));
        }

        public void Dispose()
        {
            game.Dispose();
            models.Dispose();
            TrafficSettings.CarCount = savedCars;
            TrafficSettings.Speeders = savedSpeeders;
        }

        static TrafficSystem Traffic => TrafficSystem.Instance;

        static List<TrafficCar> Live => Traffic.Cars.Where(c => c.alive).ToList();

        /// <summary>The car nearest the junction made a speeder, as a speeder event makes one.</summary>
        static TrafficCar Speeder()
        {
            TrafficCar car = Live.OrderBy(c => (c.position - new Vector2(Junction.x, Junction.y)).sqrMagnitude).First();
            (car.speeder, car.eventId) = (true, 5);
            return car;
        }

        [Fact]
        public void CarsFollowEachOtherAndTakeTheJunctionARoadAtATime()
        {
            bool queued = false, waited = false;
            var crossed = new HashSet<TrafficCar>();
            var on = new HashSet<TrafficCar>();
            for (int frame = 0; frame < 900; frame++)
            {
                Engine.Frame();
                var live = Live;
                // One road at a time on the junction, however the cars on it turn.
                Assert.True(live.Where(c => c.tile == Junction).Select(c => c.dIn >> 1).Distinct().Count() <= 1);
                foreach (var a in live)
                    foreach (var b in live)
                    {
                        // b ahead of a in its lane, heading the same way: their bodies never meet.
                        var d = b.position - a.position;
                        float along = Vector2.Dot(d, a.forward);
                        if (a == b || Vector2.Dot(a.forward, b.forward) < 0.95f || along <= 0f || along > 1f
                            || Mathf.Abs(a.forward.x * d.y - a.forward.y * d.x) > 0.05f) continue;
                        Assert.True(along - a.halfLength - b.halfLength >= 0f, $"{a.MissionTile} runs into {b.MissionTile}");
                    }
                queued |= live.Any(c => c.carBlocker != null);
                waited |= live.Any(c => c.atGate);
                foreach (var car in live)
                    if (car.tile == Junction) on.Add(car);
                    else if (on.Remove(car)) crossed.Add(car);
            }
            Assert.Equal(14, Live.Count);
            Assert.True(queued, "queued"); Assert.True(waited, "waited");
            Assert.True(crossed.Count >= 2);
        }

        [Fact]
        public void CarsComeToTheHighwayWhereTheHelicopterFliesAndKeepToIt()
        {
            Engine.Frames(60);
            Assert.DoesNotContain(Live, c => c.highway);
            // The pilot flies over the loop; the cars round the airport are left behind and new
            // ones fill the band round the camera, on the highway.
            MissionWorld.Helicopter.transform.position = MissionWorld.TileToWorld(66, 66, 30f);
            var moved = new Dictionary<TrafficCar, Vector2>();
            for (int frame = 0; frame < 600; frame++)
            {
                Engine.Frame();
                foreach (var car in Live.Where(c => c.highway))
                {
                    Assert.True(TrafficNetwork.IsHighwayByte(Traffic.Network.TileByte(car.MissionTile.x, car.MissionTile.y)));
                    if (!moved.ContainsKey(car)) moved[car] = car.position;
                }
            }
            Assert.DoesNotContain(Live, c => !c.highway);
            Assert.True(moved.Count >= 5);
            Assert.All(Live, c => Assert.True((c.position - moved[c]).magnitude > 1f));
        }

        [Fact]
        public void ACarHeldUpBehindABurningCarJamsAndUnitsMayNotDriveThroughIt()
        {
            TrafficCar behind = null;
            for (int frame = 0; frame < 1800 && behind == null; frame++)
            {
                Engine.Frame();
                behind = Live.FirstOrDefault(c => c.carBlocker != null && c.tile != Junction && !Traffic.Network.IsDeadEnd(c.tile.x, c.tile.y, c.dOut));
            }
            Assert.NotNull(behind);
            // The car ahead of it catches fire, as an incendiary round's hit sets it.
            TrafficCar ahead = behind.carBlocker;
            SimNodes.Interact(3, null, ahead.node, 7);
            Assert.True(ahead.burning);
            Assert.Same(ahead, Traffic.FindBurningCar(ahead.SimPosition, 0));

            int logged = Engine.Log.Count;
            Engine.Frames(21 * 30);
            Assert.True(behind.jammed);
            Assert.Contains(Engine.Log.Skip(logged), l => l.StartsWith("Traffic: a jam at"));
            // A unit may not drive on through the jam that way.
            var tile = behind.tile;
            var way = tile + Vector2Int.RoundToInt(TrafficNetwork.DirVec(behind.dOut));
            Assert.False(Traffic.CanEmergencyTraverse(Traffic.Graph.GetNode(tile), Traffic.Graph.GetNode(way)));

            // Water puts the fire out bit by bit, and the burnt-out car goes.
            for (int hit = 0; hit < 40; hit++) SimNodes.Interact(4, null, ahead.node, -1);
            Engine.Frames(2);
            Assert.False(ahead.alive);
            Assert.Null(Traffic.FindBurningCar(ahead.SimPosition, 0));
        }

        [Fact]
        public void AJamAnEventHoldsClearsOnlyWhenThePoliceCome()
        {
            Engine.Frames(60);
            // A traffic jam event on a car's tile jams it.
            TrafficCar car = Speeder();
            car.speeder = false;
            car.eventId = MissionSystem.CreateIncident(MissionType.TrafficJam);
            MissionSystem.RaiseCoords(0, car.eventId, car.MissionTile.x, car.MissionTile.y);
            car.jammed = true;
            Engine.Frames(150);
            Assert.True(car.jammed);
            Assert.Equal(0f, car.speed);

            EmergencyDispatch.Instance.DispatchTo(EmergencyDispatch.Service.Police, car.MissionTile);
            for (int frame = 0; frame < 900 && car.jammed; frame++) Engine.Frame();
            Assert.False(car.jammed);
            Assert.Contains(Traffic.Cars, c => c.alive && c.model == TrafficModels.PoliceCar
                && Mathf.Max(Mathf.Abs(c.MissionTile.x - car.MissionTile.x), Mathf.Abs(c.MissionTile.y - car.MissionTile.y)) <= 1);
        }

        [Fact]
        public void APoliceChaseCatchesASpeeder()
        {
            Engine.Frames(60);
            TrafficCar speeder = Speeder();

            // The pilot keeps the lamp on the speeder and calls the chase (F4).
            var heli = MissionWorld.Helicopter;
            heli.Tools.spotPitch = -900;
            void Follow()
            {
                heli.transform.position = MissionWorld.TileToWorld(speeder.MissionTile.x, speeder.MissionTile.y, 20f);
                GameObject.FindWithTag("Player").transform.position = MissionWorld.TileToWorld(speeder.MissionTile.x, speeder.MissionTile.y, 4f);
            }
            Follow();
            Engine.Frames(2);
            Press(Key.F4);
            var routes = new List<EmergencyDispatch.ServiceRoute>();
            EmergencyDispatch.Instance.CollectRoutes(routes);
            Assert.Equal(1, Assert.Single(routes).type);

            for (int frame = 0; frame < 1200 && !speeder.halted; frame++)
            {
                Follow();
                Engine.Frame();
            }
            Assert.True(speeder.halted && speeder.haltedByPolice);
            Engine.Frames(60);
            Assert.Equal(0f, speeder.speed);
            Assert.Same(speeder, Traffic.FindFleeingTarget(speeder.MissionTile, 0));
        }

        [Fact]
        public void ASavedGameBringsTheCarsBack()
        {
            for (int frame = 0; frame < 300 && Live.Count < 14; frame++) Engine.Frame();
            TrafficCar speeder = Speeder();
            TrafficCar burning = Live.First(c => c != speeder);
            SimNodes.Interact(3, null, burning.node, 9);
            Engine.Frames(1);
            var saved = Live;
            var was = saved.Select(c => (c.position, c.forward, c.speeder, c.burning, c.eventId, c.cruise)).ToList();
            string save = Path.Combine(game.Root, "saves", "traffic.scu");
            SaveGame.Save(save);

            Assert.Null(SaveGame.Load(save));
            GameFlow.ReloadCity();
            Engine.Frames(2);
            // The cars come back in their order, where they were (less what they have driven
            // since), heading the same way, with their trouble and their pace.
            var back = Live;
            Assert.NotSame(saved[0], back[0]);
            Assert.Equal(was.Count, back.Count);
            for (int i = 0; i < was.Count; i++)
            {
                Assert.True((back[i].position - was[i].position).magnitude < 0.2f);
                Assert.True(Vector2.Dot(back[i].forward, was[i].forward) > 0.5f);
                Assert.Equal((was[i].speeder, was[i].burning, was[i].eventId), (back[i].speeder, back[i].burning, back[i].eventId));
                Assert.True(Mathf.Abs(was[i].cruise - back[i].cruise) < 1e-4f);
                Assert.True(back[i].variant >= 0);
            }
            Assert.Equal(9, Traffic.FindBurningCar(burning.SimPosition, 1).eventId);
        }
    }
}

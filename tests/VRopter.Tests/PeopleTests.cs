using System.Collections.Generic;
using System.IO;
using System.Linq;
using StandIn;
using UnityEngine;
using UnityEngine.InputSystem;
using VRopter.HelicopterControls;
using VRopter.Menus;
using VRopter.People;
using VRopter.Traffic;
using Xunit;

namespace VRopter.Tests
{
    // The people: the behaviour VM running people.df's programs, and the crowd the game keeps.
    public sealed class PeopleTests
    {
        // Tokens and attributes the programs below use (BehaviorVM's list).
        const int Call = 1, SetAttr = 3, TestAttr = 4, Wait = 8, Face = 9, Move = 20, Select = 30, StepTo = 33, Board = 72;
        const int MoveSpeed = 6, CurbStick = 19, Rode = 29, T = -1, F = -2;

        // One record: token, true and false next, a0, a1, a2.
        static byte[] Program(params (int token, int t, int f, int a0, int a1, int a2)[] records) =>
            new[] { (byte)records.Length, (byte)0 }.Concat(records.SelectMany(r => new[] {
                (byte)r.token, (byte)0, (byte)(sbyte)r.t, (byte)(sbyte)r.f, (byte)r.a0, (byte)(r.a0 >> 8),
                (byte)r.a1, (byte)(r.a1 >> 8), (byte)r.a2, (byte)(r.a2 >> 8), (byte)0, (byte)0 })).ToArray();

        // A people.df of the programs, with a two-frame walk for every figure.
        static byte[] PeopleDf(params (int id, byte[] program)[] programs) =>
            programs.SelectMany(p => PeopleFileTests.Entry("BHAV", p.id, "P" + p.id, p.program))
                .Concat(Enumerable.Range(0, PeopleRules.Classes).SelectMany(figure =>
                    PeopleFileTests.Entry("ANIM", figure, "1Wal", new byte[] { 2, 0, 0, 0, 1, 0 }))).ToArray();

        static TinyCity City(params (int id, byte[] program)[] programs) => new TinyCity(files: root =>
        {
            Directory.CreateDirectory(Path.Combine(root, "x"));
            File.WriteAllBytes(Path.Combine(root, "x", "people.df"), PeopleDf(programs));
        });

        // Walk ahead, turning at random where a step is refused.
        static readonly byte[] Walk = Program((SetAttr, 1, 1, MoveSpeed, 6, 0), (SetAttr, 2, 2, CurbStick, 1, 0),
            (Move, 2, 3, 0, 0, 0), (Face, 2, 2, 8, 0, 0));
        static readonly byte[] Stand = Program((Wait, 0, 0, 1000, 0, 0));

        [Fact]
        public void PeopleSpawnAroundThePlayerAndWalkOnTheGround()
        {
            using var game = City((1000, Walk));
            PedestrianSystem people = PedestrianSystem.Instance;
            Engine.Frames(3);
            Assert.Equal(PeopleSettings.Count, people.Count);
            // Round the helicopter on tile 73,73, within the radius of 5.
            Assert.All(people.People, p => Assert.InRange(Mathf.Max(Mathf.Abs(p.TileX - 73), Mathf.Abs(p.TileY - 73)), 0, 5));
            var band = people.People.Where(p => Mathf.Abs(p.TileX - 72) <= 4 && Mathf.Abs(p.TileY - 73) <= 4).ToList();
            var start = band.Select(p => p.Local).ToList();

            Engine.Frames(30);
            var walked = band.Where((p, i) => (p.Local - start[i]).magnitude > 0.05f).ToList();
            Assert.True(walked.Count > band.Count / 2);
            Person walker = walked[0];
            // On the terrain's ground (Tiny's altitude 4, two tiles up), showing the walk's frames.
            Assert.Equal(2f, walker.Local.y, 3);
            Assert.StartsWith($"Figure {walker.BehaviourClass} 1Wal ", walker.GetComponentsInChildren<MeshFilter>().Single().sharedMesh.name);

            // On foot the helicopter is no longer the player's.
            HelicopterControl heli = TinyCity.Fleet.Active;
            TinyCity.Walker(70, 70);
            Engine.Frames(1);
            Assert.True(people.PlayerOnFoot);
            Assert.False(heli.PlayerOnBoard);
        }

        [Theory]
        [InlineData(0, 1, 1)]
        [InlineData(5, 2, 2)]
        public void TheVmTakesEachBranchByTheOutcome(int test, int first, int called)
        {
            // Attribute 30 by the test, 31 by what the called program returns; then the state
            // program ends after a wait.
            PeopleBehaviors programs = PeopleBehaviors.Read(PeopleDf(
                (1000, Program((TestAttr, 1, 2, Rode, 0, 0), (SetAttr, 3, 3, 30, 1, 0), (SetAttr, 3, 3, 30, 2, 0),
                    (Call, 4, 5, 1001, 0, 0), (SetAttr, 6, 6, 31, 1, 0), (SetAttr, 6, 6, 31, 2, 0), (Wait, T, T, 2, 0, 0))),
                (1001, Program((TestAttr, T, F, 30, 0, 1))),
                (900, Program((SetAttr, T, T, 32, 7, 0)))));
            var person = new PersonContext { rng = new PeopleRandom(1) };
            person.attrs[Rode] = (ushort)test;
            person.StartProgram(1000);

            Assert.Equal(TickResult.Running, BehaviorVM.Tick(person, programs, null));
            Assert.Equal((first, called), (person.attrs[30], person.attrs[31]));
            // A reaction runs on top and gives the wait back to the program below.
            Assert.True(person.PushReaction(900));
            Assert.Equal(TickResult.Running, BehaviorVM.Tick(person, programs, null));
            Assert.Equal(7, person.attrs[32]);
            Assert.Equal((1000, 6), (person.stack.Single().program, person.stack.Single().record));
            Assert.Equal(TickResult.Stopped, BehaviorVM.Tick(person, programs, null));
            Assert.Empty(person.stack);

            // A state program returning false breaks down, as does a program that isn't there.
            person.attrs[30] = 0;
            person.StartProgram(1001);
            Assert.Equal(TickResult.Failed, BehaviorVM.Tick(person, programs, null));
            person.StartProgram(1999);
            Assert.Equal(TickResult.Failed, BehaviorVM.Tick(person, programs, null));
        }

        [Fact]
        public void APassengerBoardsTheLandedHelicopterAndIsDraggedOut()
        {
            // Walks to the helicopter within a tile and boards once; then stays.
            byte[] passenger = Program((TestAttr, 5, 1, Rode, 0, 1), (Select, 2, F, 2, 1, 0), (SetAttr, 3, 3, MoveSpeed, 8, 0),
                (StepTo, 4, F, 0, 0, 0), (Board, 5, F, 0, 0, 0), (SetAttr, 6, 6, Rode, 1, 0), (Wait, 6, 6, 1000, 0, 0));
            PeopleSettings.Count = 0;
            try
            {
                using var game = City((1000, Stand), (1011, passenger));
                HelicopterControl heli = TinyCity.Fleet.Active;
                Person person = PedestrianSystem.Instance.SpawnScripted(5, PS.ENTER_HELICOPTER, heli.transform.position + Vector3.right * 3f);
                // With no crowd there is no band round the camera; this one is always in it.
                person.Context.attrs[31] = 1;
                Engine.Frames(60);
                Assert.Same(person, heli.Tools.seats.Single());
                Assert.Equal((0, 1), (person.Context.attrs[(int)PA.Visible], person.Context.attrs[(int)PA.CarryCount]));
                Assert.IsType<HeliBodyCarrier>(person.Carrier);

                // Its portrait dragged out of the seat window, the cursor freed, lets it off beside
                // the helicopter.
                GameFolder.Press(Key.LeftAlt);
                var corners = new Vector3[4];
                ((RectTransform)GameObject.Find("Seat0").transform).GetWorldCorners(corners);
                Engine.MouseMove((corners[0].x + corners[2].x) / 2, (corners[0].y + corners[2].y) / 2);
                Engine.MouseButton(0, true);
                Engine.Frames(2);
                Engine.MouseMove(400, 600);
                Engine.Frames(2);
                Engine.MouseButton(0, false);
                Engine.Frames(2);
                Assert.Empty(heli.Tools.seats);
                Assert.Null(person.Carrier);
                Assert.Equal((1, 0), (person.Context.attrs[(int)PA.Visible], person.Context.attrs[(int)PA.CarryCount]));
                Vector3 heliLocal = PedestrianSystem.Instance.Grid.InverseTransformPoint(heli.transform.position);
                Assert.InRange(new Vector2(person.Local.x - heliLocal.x, person.Local.z - heliLocal.z).magnitude * 64f, 9f, 27f);
            }
            finally { PeopleSettings.Count = 55; }
        }

        [Fact]
        public void UnitsSentTogetherToOneSpotEachBringOutTheirCrew()
        {
            using var game = new TinyCity(files: root => TinyCity.Shipped(root, "x/people.df"));
            // On foot on the cross road at 64, where the police car comes up behind the other two.
            TinyCity.Walker(70, 64);
            foreach (Key key in new[] { Key.F1, Key.F2, Key.F3 }) GameFolder.Press(key);
            var units = TrafficSystem.Instance.Cars.Where(c => c.kind == CarKind.Emergency).ToList();
            Assert.Equal(3, units.Count);
            bool Crewed(TrafficCar unit) => PedestrianSystem.Instance.People.Any(p => p.OwnerVehicle == unit);
            for (int n = 0; n < 900 && !units.All(Crewed); n++) Engine.Frame();
            Assert.All(units, unit => Assert.True(Crewed(unit)));
        }

        [Fact]
        public void ASavedGameRestoresTheCrowdAndItsPassenger()
        {
            byte[] nested = Program((Call, 0, 0, 1001, 0, 0));
            using var game = City((1000, Stand), (1019, nested), (1001, Stand));
            PedestrianSystem people = PedestrianSystem.Instance;
            Engine.Frames(3);
            HelicopterControl heli = TinyCity.Fleet.Active;
            Person rider = people.SpawnScripted(7, PS.HOST_PASSENGER, TinyCity.Tile(71, 72));
            rider.Context.attrs[31] = 1;
            Engine.Frames(3);
            Assert.True(rider.AttachTo(HeliBodyCarrier.For(heli.Tools)));
            var saved = people.People.Select(p => (p.Context.State, p.BehaviourClass, p.TileX, p.TileY)).OrderBy(p => p).ToList();
            string save = Path.Combine(game.Root, "saves", "Tiny.sc2.scu");
            SaveGame.Save(save);

            Assert.Null(SaveGame.Load(save));
            GameFlow.ReloadCity();
            Engine.Frames(8);
            people = PedestrianSystem.Instance;
            Assert.Equal(saved, people.People.Select(p => (p.Context.State, p.BehaviourClass, p.TileX, p.TileY)).OrderBy(p => p).ToList());
            Person back = people.People.Single(p => p.Context.State == PS.HOST_PASSENGER);
            // Its stack of two programs, its seat in the new helicopter, counted once.
            Assert.Equal(new[] { 1019, 1001 }, back.Context.stack.Select(f => f.program));
            Assert.Same(back, TinyCity.Fleet.Active.Tools.seats.Single());
            Assert.Equal(1, back.Context.attrs[(int)PA.CarryCount]);
        }
    }
}

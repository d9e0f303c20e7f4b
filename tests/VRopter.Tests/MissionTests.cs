using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StandIn;
using UnityEngine;
using VRopter.Fire;
using VRopter.Hangar;
using VRopter.HelicopterControls;
using VRopter.Menus;
using VRopter.Missions;
using VRopter.People;
using VRopter.World;
using VRopter.World.Vehicles;
using Xunit;

namespace VRopter.Tests
{
    // The missions on Tiny, or on the test city (CityTests) whose two 2x2 buildings burn.
    public sealed class MissionTests
    {
        /// <summary>The test city with the stub's models, so its buildings stand and burn; the models
        /// are forgotten afterwards.</summary>
        sealed class Burnable(Action<byte[,], byte[,]> trees = null) : IDisposable
        {
            // A tree (byte 7) stands alone at (20, 20), unless other trees are given.
            public readonly TinyCity Game = new TinyCity(city: CityTests.CityFile(trees ?? ((bld, zon) => bld[20, 20] = 7)), files: root => TinyCity.Shipped(root, TinyCity.Models));

            public void Dispose()
            {
                Game.Dispose();
                ModelFolder.Forget();
            }
        }

        /// <summary>Waters every flame of the event until none is left, as the cannon's hits do.</summary>
        static void PutOut(int eventId)
        {
            for (int n = 0; n < 100 && FireSystem.LiveFlames().Any(f => f.eventId == eventId); n++)
            {
                foreach (var f in FireSystem.LiveFlames().Where(f => f.eventId == eventId).ToList())
                    FireSystem.Douse(f.tx, f.ty, f.pos, 0.5f);
                Engine.Frames(1);
            }
            Engine.Frames(2);
        }

        static MissionLog.Entry Logged(int type, int eventId) => MissionLog.Entries.Last(e => e.type == type && e.eventId == eventId);

        [Fact]
        public void TheSchedulerOpensAFireThatPaysWhenPutOutAndEnds()
        {
            var (interval, maxEasy, weights) = (MissionTweaks.EasyInterval, MissionTweaks.MaxEasy, Session.UserWeights.ToArray());
            (MissionTweaks.EasyInterval, MissionTweaks.MaxEasy) = (2f, 2);
            try
            {
                using var city = new Burnable();
                // Fire only: a building fire or a crash every few seconds, at most two at once.
                new[] { 100, 0, 0, 0, 0, 0, 0 }.CopyTo(Session.UserWeights, 0);
                for (int n = 0; n < 120 && MissionSystem.FindEventOfType(MissionType.BuildingFire) < 0; n++)
                {
                    Engine.Frames(30);
                    Assert.InRange(MissionSystem.Records.Count(r => r.live), 0, 2);
                }
                MissionRecord fire = MissionSystem.Find(MissionSystem.FindEventOfType(MissionType.BuildingFire));
                Assert.True(FireSystem.IsTileBurning(fire.x, fire.y));
                Logged(MissionLog.MissionStarted, fire.eventId);

                int id = fire.eventId, cash = Session.Cash, score = Session.Score, size = FireSystem.CellAt(fire.x, fire.y).size;
                PutOut(id);
                Assert.Null(MissionSystem.Find(id));
                Assert.False(FireSystem.IsTileBurning(fire.x, fire.y));
                // A building is worth the fire's points and money times its footprint, and each flame
                // doused and the building saved are paid on the spot.
                MissionLog.Entry ended = Logged(MissionLog.MissionEnded, id);
                Assert.Equal((size * MissionTweaks.FireEndPoints, size * MissionTweaks.FireEndMoney), (ended.b, ended.c));
                Assert.Equal(score + size * MissionTweaks.FireEndPoints, Session.Score);
                Assert.Equal(cash + size * MissionTweaks.FireEndMoney + fire.flamesDoused * MissionTweaks.FlameDousedMoney
                    + MissionTweaks.BuildingSavedMoney, Session.Cash);
            }
            finally
            {
                (MissionTweaks.EasyInterval, MissionTweaks.MaxEasy) = (interval, maxEasy);
                weights.CopyTo(Session.UserWeights, 0);
            }
        }

        [Fact]
        public void TheFlamesOfEveryFireShareOneSpreadInterval()
        {
            int spreadProb = FireSystem.SpreadProb;
            // Trees three deep, four of them lit apart from each other: each spread lights a tree.
            using var city = new Burnable((bld, zon) =>
            {
                for (int x = 30; x <= 38; x++)
                    for (int y = 19; y <= 21; y++) bld[x, y] = 7;
            });
            try
            {
                // Every spread rolled comes.
                FireSystem.SpreadProb = 1 - (1 - MissionSystem.Tier) * 10;
                foreach (int x in new[] { 31, 33, 35, 37 }) MissionSystem.Create(x, 20, MissionType.BuildingFire);
                int Burning() => Enumerable.Range(30, 9).Sum(x => Enumerable.Range(19, 3).Count(y => FireSystem.IsTileBurning(x, y)));
                Assert.Equal(4, Burning());
                // However many flames burn, one interval of about 35 s passes before the first spread.
                Engine.Frames(30 * 20);
                Assert.Equal(4, Burning());
                Engine.Frames(30 * 25);
                Assert.Equal(5, Burning());
            }
            finally
            {
                FireSystem.SpreadProb = spreadProb;
            }
        }

        [Fact]
        public void TheCodesKeepTheBooksPayAndEndTheirEvents()
        {
            using var game = new TinyCity();
            int cash = Session.Cash, score = Session.Score;

            // A fire's books: its award comes with its building, a spreading flame and a building
            // burned down come off it; a doused flame is paid at once. As much put out as burned out wins.
            int fire = MissionSystem.CreateIncident(MissionType.BuildingFire);
            MissionSystem.Raise(35, fire, 300, true);
            MissionSystem.Raise(34, fire, 200, true);
            MissionSystem.Raise(1, fire, silent: true);
            MissionSystem.Raise(1, fire);
            MissionSystem.Raise(2, fire);
            MissionSystem.Raise(3, fire);
            MissionSystem.Raise(4, fire);
            Assert.Equal(cash + MissionTweaks.FlameDousedMoney, Session.Cash);
            Engine.Frames(2);
            MissionLog.Entry ended = Logged(MissionLog.MissionEnded, fire);
            int fireMoney = 300 - MissionTweaks.FlameNewPenalty - MissionTweaks.BuildingDestroyedPenalty;
            Assert.Equal((200, fireMoney), (ended.b, ended.c));

            // A plane down on its own site goes on with its debris; one handed to another event is cancelled.
            int handed = MissionSystem.CreateIncident(MissionType.PlaneCrash);
            MissionSystem.Raise(29, handed, 4);
            Assert.Null(MissionSystem.Find(handed));
            Logged(MissionLog.MissionCanceled, handed);
            int crash = MissionSystem.CreateIncident(MissionType.PlaneCrash);
            MissionSystem.Raise(29, crash, 0);
            Assert.Equal(MissionType.PlaneCrash | MissionType.Debris, MissionSystem.Find(crash).type);
            MissionSystem.Raise(7, crash);
            MissionSystem.Raise(7, crash);
            MissionSystem.Raise(9, crash);
            Engine.Frames(2);
            Assert.NotNull(MissionSystem.Find(crash));
            MissionSystem.Raise(32, crash);
            Engine.Frames(2);
            ended = Logged(MissionLog.MissionEnded, crash);
            Assert.Equal((MissionTweaks.PlaneCrashPoints, MissionTweaks.PlaneCrashMoney - 2 * MissionTweaks.NewDebrisPenalty), (ended.b, ended.c));

            // A medevac ends when its victim is brought in; one whose victim dies pays nothing.
            int saved = MissionSystem.CreateIncident(MissionType.Medevac);
            MissionSystem.Raise(18, saved);
            int died = MissionSystem.CreateIncident(MissionType.Medevac);
            MissionSystem.Raise(19, died);
            Engine.Frames(2);
            Assert.Equal((MissionTweaks.MedevacEndPoints, MissionTweaks.MedevacEndMoney), (Logged(MissionLog.MissionEnded, saved).b, Logged(MissionLog.MissionEnded, saved).c));
            Assert.Equal((0, 0), (Logged(MissionLog.MissionEnded, died).b, Logged(MissionLog.MissionEnded, died).c));

            // The city's own code 39 ends the UFO's event with its award.
            int ufo = MissionSystem.CreateIncident(MissionType.Ufo);
            MissionSystem.Raise(39, -1);
            Assert.Null(MissionSystem.Find(ufo));

            Assert.Equal(score + 200 + MissionTweaks.PlaneCrashPoints + MissionTweaks.MedevacEndPoints + MissionTweaks.UfoPoints, Session.Score);
            Assert.Equal(cash + MissionTweaks.FlameDousedMoney + fireMoney + MissionTweaks.DebrisDousedMoney
                + MissionTweaks.PlaneCrashMoney - 2 * MissionTweaks.NewDebrisPenalty
                + MissionTweaks.MedevacIncMoney + MissionTweaks.MedevacEndMoney + MissionTweaks.UfoMoney, Session.Cash);
        }

        [Fact]
        public void ATransportsPassengerWaitsFarFromWhereTheRideGoesBoardsAndPaysOnEachLeg()
        {
            var (interval, weights) = (MissionTweaks.EasyInterval, Session.UserWeights.ToArray());
            MissionTweaks.EasyInterval = 2f;
            try
            {
                using var game = new TinyCity(files: root => TinyCity.Shipped(root, "x/people.df"));
                new[] { 0, 0, 0, 0, 0, 0, 100 }.CopyTo(Session.UserWeights, 0);
                for (int n = 0; n < 30 && MissionSystem.FindEventOfType(MissionType.Transport) < 0; n++) Engine.Frames(30);
                MissionRecord ride = MissionSystem.Find(MissionSystem.FindEventOfType(MissionType.Transport));
                // Picked up on the second tile, set down on the first, which stays marked.
                Assert.Equal((1, ride.x3, ride.y3), (ride.passengers, ride.x, ride.y));
                Assert.True(Mathf.Abs(ride.x2 - ride.x) + Mathf.Abs(ride.y2 - ride.y) > 16);

                // The helicopter set down beside the passenger, after it has called for help a while,
                // takes it aboard, which pays; set down at the first tile, it gets off there, which
                // pays and wins the event.
                int cash = Session.Cash, score = Session.Score;
                var people = PedestrianSystem.Instance;
                Person passenger = people.People.Single(p => p.OwnerEvent == ride.eventId);
                Engine.Frames(60);
                HelicopterControl heli = TinyCity.Fleet.Active;
                heli.transform.position = people.Grid.TransformPoint(passenger.Local + new Vector3(0.5f, 0f, 0f));
                for (int n = 0; n < 300 && !heli.Tools.seats.Contains(passenger); n++) Engine.Frame();
                Assert.Contains(passenger, heli.Tools.seats);
                Assert.Equal(cash + MissionTweaks.PickupIncMoney, Session.Cash);
                heli.transform.position = TinyCity.Tile(ride.x, ride.y);
                // Its ride program gets off on a roll of 1 in 10 a try, so this may take a good while.
                for (int n = 0; n < 3000 && MissionSystem.Find(ride.eventId) != null; n++) Engine.Frame();
                Assert.Equal(cash + MissionTweaks.PickupIncMoney + MissionTweaks.TransportIncMoney + MissionTweaks.TransportEndMoney, Session.Cash);
                Assert.Equal(score + MissionTweaks.TransportEndPoints, Session.Score);
            }
            finally
            {
                MissionTweaks.EasyInterval = interval;
                weights.CopyTo(Session.UserWeights, 0);
            }
        }

        [Fact]
        public void APlaneCrashOpensOnThePlaneInTheSkyWhichComesDownOnceSeen()
        {
            using var game = new TinyCity(files: root => TinyCity.Silence(root, "cesslp1.wav"));
            // The plane takes to the sky high over the airport, above the view of the helicopter
            // parked there.
            Engine.Frames(2);
            Planes.Plane plane = Planes.Pool[0];
            Assert.True(plane.spawned);
            Assert.False(AmbientVehicles.InView(plane.pos));
            int crash = MissionSystem.Create(0, 0, MissionType.PlaneCrash);
            Assert.True(crash >= 0);
            Engine.Frames(30);
            Assert.True(plane.crashRequested && !plane.crashing);

            // The helicopter up at its height eight tiles short of it sees it ahead: it dives and comes
            // down, on the event's own site with its debris, or on one handed to an event of its own.
            TinyCity.Fleet.Active.transform.position = SimSpace.ToWorld(plane.pos) - new Vector3(0f, 0f, 8 * 16f);
            Engine.Frames(2);
            Assert.True(plane.crashing);
            for (int n = 0; n < 600 && plane.spawned; n++) Engine.Frame();
            Assert.False(plane.spawned);
            // Its engine is heard no more.
            Engine.Frames(2);
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None), s => s.clip != null && s.clip.name == "cesslp1");
            MissionRecord down = MissionSystem.Find(crash);
            if (down == null) Logged(MissionLog.MissionCanceled, crash);
            else Assert.Equal(MissionType.PlaneCrash | MissionType.Debris, down.type);
        }

        [Fact]
        public void ACriminalIsCaughtByThePoliceSentAndPays()
        {
            using var game = new TinyCity(files: root => TinyCity.Shipped(root, "x/people.df"));
            int cash = Session.Cash, score = Session.Score;
            // A mugger west of the airport, within reach of the police station at (60..62, 76..78),
            // which sends its car; the helicopter hovers over it, so the people there move.
            int mugger = MissionSystem.Create(65, 69, MissionType.Mugger);
            MissionRecord record = MissionSystem.Find(mugger);
            var routes = new List<EmergencyDispatch.ServiceRoute>();
            EmergencyDispatch.Instance.CollectRoutes(routes);
            Assert.Equal(1, Assert.Single(routes).type);
            Person criminal = PedestrianSystem.Instance.People.Single(p => p.OwnerEvent == mugger);
            TinyCity.Fleet.Active.transform.position = MissionWorld.TileToWorld(record.x, record.y, 20f);

            // The officer out of the car catches it and takes it away; the event pays its award.
            for (int n = 0; n < 60 * 30 && MissionSystem.Find(mugger) != null; n++) Engine.Frame();
            Assert.Null(MissionSystem.Find(mugger));
            Assert.False(criminal.Alive);
            Assert.Equal(1, record.caught);
            MissionLog.Entry ended = Logged(MissionLog.MissionEnded, mugger);
            Assert.Equal((MissionTweaks.CriminalEndPoints, MissionTweaks.CriminalEndMoney), (ended.b, ended.c));
            Assert.Equal((cash + MissionTweaks.CriminalEndMoney, score + MissionTweaks.CriminalEndPoints), (Session.Cash, Session.Score));
        }

        [Fact]
        public void ARiotNotPutDownFailsOnItsTimer()
        {
            float timer = MissionTweaks.RiotTimer;
            MissionTweaks.RiotTimer = 1f;
            try
            {
                using var game = new TinyCity();
                int score = Session.Score;
                int riot = MissionSystem.CreateIncident(MissionType.Riot);
                for (int i = 0; i < 3; i++) MissionSystem.Raise(11, riot);
                MissionSystem.Raise(21, riot);
                Engine.Frames(20);
                Assert.NotNull(MissionSystem.Find(riot));
                Engine.Frames(20);
                Assert.Null(MissionSystem.Find(riot));
                Assert.Equal(-MissionTweaks.RiotEndPointsPenalty, Logged(MissionLog.MissionEnded, riot).b);
                Assert.Equal(score - MissionTweaks.RiotEndPointsPenalty, Session.Score);
            }
            finally { MissionTweaks.RiotTimer = timer; }
        }

        [Fact]
        public void ASavedGameBringsItsLiveEventsBack()
        {
            using var city = new Burnable();
            // Trees burn as buildings do.
            int fire = MissionSystem.Create(20, 20, MissionType.BuildingFire);
            int medevac = MissionSystem.CreateIncident(MissionType.Medevac);
            MissionSystem.RaiseCoords(0, medevac, 12, 34);
            MissionRecord burning = MissionSystem.Find(fire);
            var (flames, money, points) = (burning.flames, burning.endMoneyScaled, burning.endPointsScaled);
            float left = MissionSystem.Find(medevac).timer;
            string save = Path.Combine(city.Game.Root, "saves", "test.sc2.scu");
            SaveGame.Save(save);

            Assert.Null(SaveGame.Load(save));
            GameFlow.ReloadCity();
            Engine.Frames(2);
            MissionRecord back = MissionSystem.Find(fire);
            Assert.Equal((MissionType.BuildingFire, 20, 20, flames, money, points),
                (back.type, back.x, back.y, back.flames, back.endMoneyScaled, back.endPointsScaled));
            Assert.Equal((12, 34), (MissionSystem.Find(medevac).x, MissionSystem.Find(medevac).y));
            Assert.InRange(MissionSystem.Find(medevac).timer, left - 0.2f, left);
            // New events take ids after the restored ones.
            Assert.True(MissionSystem.CreateIncident(MissionType.Riot) > medevac);

            // The restored flames still belong to the restored fire, which ends with its award.
            PutOut(fire);
            Assert.Null(MissionSystem.Find(fire));
            Assert.Equal(points, Logged(MissionLog.MissionEnded, fire).b);
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Reflection;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using VRopter.Career;
using VRopter.Hangar;
using VRopter.Menus;
using VRopter.People;
using Xunit;

namespace VRopter.Tests
{
    // The goal of a city: a user game's bonus, a career's graduation and the move to the next city.
    public sealed class CareerTests : IDisposable
    {
        // The career table is read once from the game folder of its first use; each test reads its own.
        static void ForgetCareerTable() => typeof(CareerCity).GetField("all", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

        public CareerTests() => ForgetCareerTable();

        public void Dispose() => ForgetCareerTable();

        [Fact]
        public void AUserGamePaysABonusEachTimeTheScorePassesItsGoal()
        {
            // A career finished earlier in the run holds nothing back.
            Session.CareerFinished = true;
            using var game = new TinyCity();
            Session.Score = Session.UserPointsNeeded + 1;
            Engine.Frames(100);
            Assert.Equal((0, 22000), (Session.Score, Session.Cash));
        }

        [Fact]
        public void ACareerCityGraduatesAtItsGoalAndTheHangarLeadsOnToTheNextCity()
        {
            using var game = new TinyCity(0, root =>
            {
                Directory.CreateDirectory(Path.Combine(root, "tweak"));
                File.WriteAllText(Path.Combine(root, "tweak", "career.twk"),
                    "; goals\n[City0]\nCtrl8_Value=0\nCtrl9_Value=100\n[City3]\nCtrl10_Value=-4\n");
            });
            Assert.Equal((100, false, 1), (Session.PointsNeeded, Session.Day, CareerCity.Get(3).cashEarned));
            Session.AddCash(700);
            Session.Score = 101;
            // The goal is looked at every 3.2 s; the award is the cash earned in the city, paid again.
            Engine.Frames(100);
            Assert.Equal((1, 21400), (Session.GraduationPhase, Session.Cash));
            Assert.True(CareerEvents.CelebrationOn);
            Assert.Equal("Career Advancement, Award: 700 Bucks", MissionLog.FormatBody(MissionLog.Entries.Last()));

            // Stepping out at the hangar starts the ceremony, which ends in the next city's choice.
            TinyCity.Walker(71, 71);
            Engine.Frames(10);
            Assert.Equal(2, Session.GraduationPhase);
            Engine.Frames(300);
            Assert.True(GameFlow.InMenu);
            Assert.Equal((0, false), (Session.GraduationPhase, CareerEvents.CelebrationOn));
            Assert.Equal("Exited City: Sea Cliff", MissionLog.FormatBody(MissionLog.Entries.Last()));
            Assert.Equal("CatNip Cove", GameObject.Find("City name").GetComponent<TextMeshProUGUI>().text);
        }

        [Fact]
        public void TheCareersLastCityOpensThePeoplesEggGateAndItsCeremonyEndsTheCareer()
        {
            using var game = new TinyCity(PeopleEgg.CityGate);
            Assert.Equal(PeopleEgg.EggDivisor, PeopleRules.Divisor);

            // Graduated and stepped out at the hangar: the career is won, and with the graduation
            // over the radio is no longer ducked at the airport.
            Session.Score = Session.PointsNeeded + 1;
            Engine.Frames(100);
            TinyCity.Walker(71, 71);
            Engine.Frames(310);
            Assert.Equal((true, 0), (Session.CareerFinished, Session.GraduationPhase));
        }

        [Fact]
        public void TheShippedCareerGoesOnFromCity0ToCity3AndItsGoal()
        {
            using var game = new TinyCity(0, root => TinyCity.Shipped(root, "tweak/career.twk", "cities/city3.sc2"));
            Assert.Equal(1000, Session.PointsNeeded);
            // The choice after city 0 offers city 3 first; its intro is skipped into the city.
            GameFlow.LoadMenu(MenuStart.CareerSelect, false);
            Engine.Frames(2);
            GameFolder.Press(Key.Enter);
            GameFolder.Press(Key.Enter);
            Assert.False(GameFlow.InMenu);
            Assert.Equal((3, 2000), (Session.CareerCityIndex, Session.PointsNeeded));
            Assert.NotNull(UnityEngine.Object.FindAnyObjectByType<XBLD>());
        }
    }
}

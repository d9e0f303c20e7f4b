using System.IO;
using System.Linq;
using StandIn;
using UnityEngine;
using UnityEngine.InputSystem;
using VRopter.HelicopterControls;
using VRopter.Menus;
using VRopter.World;
using Xunit;
using static VRopter.Tests.GameFolder;

namespace VRopter.Tests
{
    // Flying the helicopter in Tiny (flat ground; the fleet parks on tile 73,73, heading north).
    public sealed class FlightTests
    {
        static HelicopterControl Heli => TinyCity.Fleet.Active;

        /// <summary>The helicopter's height over what it stands on, in sim units.</summary>
        static float Height(HelicopterControl heli) => heli.model.altitude - heli.TerrainHeight;

        static void Hold(Key key, int frames)
        {
            Engine.KeyDown(key);
            Engine.Frames(frames);
            Engine.KeyUp(key);
            Engine.Frames(1);
        }

        /// <summary>The rotor spun up with the pilot aboard, then a climb for the given frames.</summary>
        static void TakeOff(int frames)
        {
            Engine.Frames(70);
            Hold(Key.Q, frames);
        }

        [Fact]
        public void TakesOffFliesTurnsAndLandsElsewhereWithTheEngineHeard()
        {
            // A second of silence for the Jet Ranger's engine loop.
            using var game = new TinyCity(files: root => TinyCity.Silence(root, "heli0.wav"));
            HelicopterControl heli = Heli;
            Vector3 start = heli.transform.position;
            Assert.True(heli.grounded);

            TakeOff(60);
            Assert.False(heli.grounded);
            Assert.InRange(Height(heli), 40f, 120f);
            AudioSource engine = heli.GetComponentsInChildren<AudioSource>().Single();
            Assert.True(engine.loop && engine.isPlaying);
            Assert.Equal(1f, engine.pitch, 3);

            Hold(Key.UpArrow, 90);
            Assert.True(heli.model.forwardSpeed > 30);
            Assert.True(heli.transform.position.z > start.z + 10f);
            Hold(Key.Period, 30);
            Assert.InRange(heli.model.heading, 100f, 900f);
            Hold(Key.DownArrow, 60);

            float fuel = heli.model.fuel;
            Hold(Key.Z, 150);
            Engine.Frames(30);
            Assert.True(heli.grounded);
            Assert.True(heli.model.fuel < fuel);
            Assert.True(Vector3.Distance(heli.transform.position, start) > 10f);
            Assert.Equal(heli.type.maxDamage, heli.model.hitPoints);
        }

        [Fact]
        public void ATypeClimbsAtTheRateItsHeliTwkBlockGives()
        {
            using var game = new TinyCity(files: root =>
            {
                Directory.CreateDirectory(Path.Combine(root, "tweak"));
                File.WriteAllLines(Path.Combine(root, "tweak", "heli.twk"), new[] { "[Heli Type 0]", "Ctrl7_Value=80" });
            });
            // At the default 40 a second, reached in a second, a second's climb gains 20.
            TakeOff(30);
            Assert.InRange(Height(Heli), 35f, 50f);
        }

        [Fact]
        public void AWallAndAHardLandingBounceTheHelicopterAtACostInHull()
        {
            using var game = new TinyCity();
            HelicopterControl heli = Heli;
            TakeOff(45);
            // A building's wall across the way north.
            var wall = new GameObject("Wall").AddComponent<BoxCollider>();
            wall.transform.position = heli.transform.position + new Vector3(0f, 0f, 40f);
            wall.size = new Vector3(200f, 200f, 4f);
            Engine.KeyDown(Key.UpArrow);
            for (int i = 0; i < 300 && heli.model.hitPoints == heli.type.maxDamage; i++) Engine.Frames(1);
            Engine.KeyUp(Key.UpArrow);
            Engine.Frames(1);
            Assert.True(heli.model.hitPoints < heli.type.maxDamage);
            Assert.True(heli.model.forwardSpeed < 0);
            Assert.True(heli.model.bounceTimer > 0);

            // An empty tank: the rotor runs down and the helicopter falls and bounces.
            int hull = heli.model.hitPoints;
            Hold(Key.Q, 90);
            heli.model.fuel = 0f;
            Engine.Frames(240);
            Assert.True(heli.grounded);
            Assert.True(heli.model.hitPoints < hull);

            // Enough of it wrecks it.
            heli.model.hitPoints = 1;
            heli.model.fuel = heli.model.MaxFuel;
            TakeOff(90);
            heli.model.fuel = 0f;
            Engine.Frames(300);
            Assert.Equal(HelicopterFlightModel.FlightState.Dead, heli.model.state);
        }

        [Fact]
        public void EBesideASecondOwnedHelicopterBoardsItAndItFlies()
        {
            using var game = new TinyCity();
            HelicopterControl first = Heli;
            HelicopterControl second = TinyCity.Fleet.Give(HelicopterFleetConfig.Instance.TypeAt(3));
            Press(Key.E);
            GameObject.FindWithTag("Player").transform.position = second.transform.position + Vector3.right * 3f;
            Press(Key.E);
            Assert.Same(second, TinyCity.Fleet.Active);
            Assert.True(second.PlayerOnBoard);

            TakeOff(45);
            Assert.False(second.grounded);
            Assert.True(first.grounded);
        }

        [Fact]
        public void AOneFramePressOfAToolKeyCountsInEveryFramePhase()
        {
            using var game = new TinyCity();
            Session.Equipment = HelicopterTools.Harness;
            HelicopterTools tools = Heli.Tools;
            // A second helicopter of the fleet stands idle, and its update follows the active one's.
            TinyCity.Fleet.Give(HelicopterFleetConfig.Instance.TypeAt(3));
            // Each round takes four frames, so the press falls in each phase of the 20 Hz steps.
            for (int round = 0; round < 3; round++)
            {
                tools.RestoreWinch(17, true, true, 0);
                Engine.Frames(1);
                Engine.KeyDown(Key.J);
                Engine.Frames(1);
                Engine.KeyUp(Key.J);
                Engine.Frames(2);
                Assert.False(tools.harnessStowed);
            }
        }
    }
}

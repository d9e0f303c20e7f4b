using System.Linq;
using StandIn;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.HighDefinition;
using VRopter.Fire;
using VRopter.HelicopterControls;
using VRopter.World.Vehicles;
using Xunit;

namespace VRopter.Tests
{
    // The world around the player: the sounds its events ask for, the boats on its water and the sky
    // the clock turns.
    public sealed class WorldTests
    {
        [Fact]
        public void AMissileFiredPlaysTheFileOfItsLaunchSound()
        {
            HelicopterCheats.StarterOverride = HelicopterFleetConfig.Instance.TypeAt(2);
            try
            {
                using var game = new TinyCity(files: root => TinyCity.Silence(root, "missile.wav"));
                // The Apache's fire key launches a missile.
                Engine.KeyDown(Key.F);
                Engine.Frames(3);
                Engine.KeyUp(Key.F);
                Engine.Frames(10);
                AudioSource launch = Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Single(s => s.clip != null && s.clip.name == "missile");
                Assert.True(launch.isPlaying);
                Assert.Equal(1f, launch.clip.length, 3);
            }
            finally
            {
                HelicopterCheats.StarterOverride = null;
            }
        }

        [Fact]
        public void AMissileFiredLevelIntoABuildingsWallSetsThatBuildingAlight()
        {
            HelicopterCheats.StarterOverride = HelicopterFleetConfig.Instance.TypeAt(2);
            try
            {
                using var game = new TinyCity(files: root => TinyCity.Shipped(root, TinyCity.Models));
                // The Apache over the trees at (71, 58), nose toward the building at (62, 58), below
                // its roof: the missile strikes the wall facing it, on that tile's far side.
                Vector3 from = TinyCity.Tile(71, 58), to = TinyCity.Tile(62, 58);
                TinyCity.Fleet.Active.transform.SetPositionAndRotation(from + Vector3.up * 14f, Quaternion.LookRotation(to - from));
                Engine.KeyDown(Key.F);
                Engine.Frames(3);
                Engine.KeyUp(Key.F);
                Engine.Frames(60);
                Assert.True(FireSystem.IsTileBurning(62, 58));
            }
            finally
            {
                HelicopterCheats.StarterOverride = null;
                ModelFolder.Forget();
            }
        }

        [Fact]
        public void TheMeltdownFlashesTheScreenWhiteForAMoment()
        {
            using var game = new TinyCity();
            // Armed as a burnt-out reactor arms it; the fire system's next step sets it off.
            FireSystem.MeltdownPending = true;
            Engine.Frames(3);
            Assert.False(FireSystem.MeltdownPending);
            Assert.Contains("    image \"\" 1x1 (White) at 0,0 1920x1080", Engine.Screen());
            Engine.Frames(15);
            Assert.DoesNotContain(Engine.Screen(), line => line.Contains("(White)"));
        }

        [Fact]
        public void ABoatTurningIntoAChannelKeepsToItsNewCourse()
        {
            using var game = new TinyCity(city: CityTests.CityFile());
            // A canal north from (30, 28) to a corner at (30, 30), then west (x up) to (38, 30).
            XTER xter = Object.FindAnyObjectByType<XTER>();
            for (int y = 28; y <= 30; y++) xter.data[30, y] = 0x10;
            for (int x = 31; x <= 38; x++) xter.data[x, 30] = 0x10;
            // A launch heading north from the canal's start; the other one stays away.
            Boats.Pool[2].respawn = float.MinValue;
            Boats.Boat boat = Boats.Pool[1];
            (boat.spawned, boat.tile, boat.target, boat.heading, boat.remaining, boat.baseSpeed) = (true, new Vector2Int(30, 28), new Vector2Int(30, 28), 1, 0f, 16f);
            boat.pos = World.SimSpace.TileCentre(30, 28, 0f);
            int farthest = 30;
            for (int n = 0; n < 1500 && farthest < 38; n++)
            {
                Engine.Frames(1);
                Assert.True(boat.tile.x >= farthest, "the boat turned back toward the corner");
                farthest = boat.tile.x;
            }
            Assert.Equal(38, farthest);
        }

        [Fact]
        public void TheSunIsUpAtNoonAndDownAtMidnightWhileTheMoonAndStarsTurnAboutThePole()
        {
            using var game = new TinyCity();
            TimeOfDay clock = TimeOfDay.Instance;
            Light sun = clock.transform.Find("Sun").GetComponent<Light>(), moon = clock.transform.Find("Moon").GetComponent<Light>();
            Assert.True(TimeOfDay.SkyRotationVolume.profile.TryGet(out PhysicallyBasedSky stars));

            // A user city starts at noon. At latitude 40 the sun then stands 26.5 to 73.5 degrees
            // over the south (world z is north), whatever the date.
            Assert.Equal(0.5f, clock.time, 3);
            Vector3 sunNoon = -sun.transform.forward, moonNoon = -moon.transform.forward;
            Assert.InRange(sunNoon.y, 0.44f, 0.96f);
            Assert.True(sunNoon.z < 0f && sun.enabled);
            Assert.Equal(0f, stars.spaceEmissionMultiplier.value);
            Quaternion skyNoon = Quaternion.Euler(stars.spaceRotation.value);

            clock.time = 0f;
            Engine.Frames(1);
            Vector3 sunMidnight = -sun.transform.forward, moonMidnight = -moon.transform.forward;
            Assert.InRange(sunMidnight.y, -0.96f, -0.44f);
            Assert.False(sun.enabled);
            Assert.True(stars.spaceEmissionMultiplier.value > 0.5f);
            // Half a day turns the sky half round about the pole, which stays put; the moon turns
            // with it, keeping nearly its angle from the sun (it moves about 6 degrees a day).
            Quaternion turn = Quaternion.Euler(stars.spaceRotation.value) * Quaternion.Inverse(skyNoon);
            var pole = new Vector3(0f, Mathf.Sin(40f * Mathf.Deg2Rad), Mathf.Cos(40f * Mathf.Deg2Rad));
            Assert.True(Vector3.Dot(turn * pole, pole) > 0.999f);
            Assert.True(Vector3.Dot(turn * Vector3.right, Vector3.right) < -0.99f);
            Assert.True(Vector3.Dot(moonNoon, moonMidnight) < 0f);
            Assert.InRange(Vector3.Dot(sunMidnight, moonMidnight) - Vector3.Dot(sunNoon, moonNoon), -0.15f, 0.15f);
        }
    }
}

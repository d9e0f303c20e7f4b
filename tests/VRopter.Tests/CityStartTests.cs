/*
 * Checks what a freshly built city scene sets up: gun shots that age, climb and die on schedule, a
 * reload that drops live shots, a camera that follows the active helicopter, and a player who
 * starts aboard it. Each test gets its own TinyCity through the field. A Shots recorder is
 * installed as WorldFx.Visual, and it notes every particle and high puff the world draws, stamped
 * with Time.frameCount. Dispose hands drawing back to the game before the city goes.
 */
using System;
using System.Collections.Generic;
using StandIn;
using StarterAssets;
using UnityEngine;
using VRopter.Menus;
using VRopter.World;
using Xunit;

namespace VRopter.Tests
{
    // What the city scene held, made by GameFlow: the world's driver, the main camera and the player.
    public sealed class CityStartTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so every test gets a fresh city
        /// and Dispose runs after each one.
        /// </summary>
        readonly TinyCity city = new TinyCity();

        public void Dispose()
        {
            // The drawing goes back to the game's own.
            WorldFx.Visual = null;
            city.Dispose();
        }

        /// <summary>Notes the shots drawn, by frame, and the last frame a puff was high in the sky.</summary>
        sealed class Shots : IWorldFxVisual
        {
            public readonly List<(int frame, float life, Vector3 pos)> Drawn = new();
            /// <summary>
            /// Stays -1 until a high puff is drawn, then holds the frame of the latest one.
            /// Comparing it with Time.frameCount shows whether the puff is still alive.
            /// </summary>
            public int PuffFrame = -1;
            public void Puff(Vector3 pos, float radius, int cls, float age01)
            {
                // Only puffs above 3000 count. The gun fires from height 4000, so its muzzle puff
                // is caught and puffs from lower in the city are not.
                if (pos.y > 3000f) PuffFrame = Time.frameCount;
            }
            public void Column(Vector3 pos, float size, int frame) { }
            public void Flame(Vector3 pos, int seed) { }
            public void Particle(int type, Vector3 pos, Vector3 dir, float speed, int size, float life, int seed) =>
                Drawn.Add((Time.frameCount, life, pos));
            /// <summary>
            /// True only when the latest particle was drawn on the current frame, so the shot still
            /// lives. An empty list gives false.
            /// </summary>
            public bool Now => Drawn.Count > 0 && Drawn[^1].frame == Time.frameCount;
        }

        static Shots FireUp()
        {
            var shots = new Shots();
            WorldFx.Visual = shots;
            // The recorder is installed before the spawn so the very first draws are caught. The
            // gun fires straight up from high over the map, and a false return fails the test at
            // once.
            Assert.True(Emitters.Spawn(Emitters.Gun, new Vector3(4096f, 4000f, 4096f), Vector3.up, 0, null, 10f));
            return shots;
        }

        [Fact]
        public void AShotFliesAgesAtTwentyStepsASecondAndDies()
        {
            Shots shots = FireUp();
            // Thirty frames make the one second the life check counts on. The 3.9 to 4.06 band
            // leaves room for a step or two of rounding either way.
            Engine.Frames(30);
            Assert.True(shots.Now);
            // A gun round lives 5 s: one second of 0.05 s steps leaves 4.
            Assert.InRange(shots.Drawn[^1].life, 3.9f, 4.06f);
            // The shot was fired along Vector3.up, so the latest draw must sit higher than the
            // first.
            Assert.True(shots.Drawn[^1].pos.y > shots.Drawn[0].pos.y);
            // The muzzle's puff lives 2 s.
            Assert.Equal(Time.frameCount, shots.PuffFrame);
            // 123 more frames bring the total to 153, past both the round's 5 s and the puff's 2
            // s, so neither is drawn on this frame.
            Engine.Frames(4 * 30 + 3);
            Assert.False(shots.Now);
            Assert.NotEqual(Time.frameCount, shots.PuffFrame);
        }

        [Fact]
        public void ANewCityStartsWithoutTheShotsOfTheLast()
        {
            FireUp();
            // Reloads while the shot is still live. The two frames let the new city settle before
            // a fresh recorder is swapped in.
            GameFlow.ReloadCity();
            Engine.Frames(2);
            var shots = new Shots();
            WorldFx.Visual = shots;
            Engine.Frames(2);
            // No particle in the two frames after the swap means the reload left no shot behind.
            Assert.False(shots.Now);
        }

        [Fact]
        public void TheMainCameraChasesTheActiveHelicopter()
        {
            Transform heli = TinyCity.Fleet.Active.transform;
            Transform eye = Camera.main.transform;
            // Moves the helicopter 200 along x and 40 up. A camera left where it was would fail
            // both checks below.
            heli.position += new Vector3(200f, 40f, 0f);
            Engine.Frames(30);
            Vector3 toHeli = heli.position - eye.position;
            Assert.InRange(toHeli.magnitude, 10f, 100f);
            // A dot product above 0.9 means the camera looks within about 26 degrees of the
            // helicopter.
            Assert.True(Vector3.Dot(eye.forward, toHeli.normalized) > 0.9f);
        }

        [Fact]
        public void ThePlayerStartsAboardTheActiveHelicopter()
        {
            // The Player-tagged object's controller must already count as in a vehicle when the
            // city starts.
            Assert.True(GameObject.FindWithTag("Player").GetComponent<ThirdPersonController>().inVehicle);
            Assert.True(TinyCity.Fleet.Active.PlayerOnBoard);
        }
    }
}

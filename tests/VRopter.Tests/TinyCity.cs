using System;
using System.IO;
using System.Runtime.CompilerServices;
using StandIn;
using StarterAssets;
using UnityEngine;
using VRopter.HelicopterControls;
using VRopter.Menus;
using VRopter.Missions;

namespace VRopter.Tests
{
    /// <summary>
    /// A game on the stub city Tiny (funds 20000; its airport block covers grid tiles 70..73 both
    /// ways), started as the menus start one, in a game folder of its own.
    /// </summary>
    sealed class TinyCity : IDisposable
    {
        public readonly string Root = Directory.CreateTempSubdirectory().FullName;
        readonly string savedRoot = GameFiles.Root;

        /// <summary>A fresh user game, or with a career city a new career from that city;
        /// <paramref name="files"/> adds files to the game folder first.</summary>
        public TinyCity(int careerCity = -1, Action<string> files = null)
        {
            Directory.CreateDirectory(Path.Combine(Root, "cities"));
            string city = Path.Combine(Root, "cities", careerCity < 0 ? "Tiny.sc2" : $"city{careerCity}.sc2");
            File.Copy(Stub("cities/Tiny.sc2"), city);
            files?.Invoke(Root);
            GameFiles.Root = Root;
            Engine.Boot(typeof(GameFiles).Assembly);
            Engine.Frames(1);
            if (careerCity < 0) Session.StartUserCity(city, true);
            else Session.StartCareer(careerCity);
            GameFlow.LoadCity();
            Engine.Frames(2);
        }

        public static HelicopterFleet Fleet => HelicopterFleet.Instance;

        public static Vector3 Tile(int x, int y) => MissionWorld.TileToWorld(x, y, 2f);

        /// <summary>The scene's player, the walker tagged Player, stepped out on foot on a tile.</summary>
        public static ThirdPersonController Walker(int x, int y)
        {
            var walker = GameObject.FindWithTag("Player").GetComponent<ThirdPersonController>();
            walker.inVehicle = false;
            walker.transform.position = Tile(x, y);
            return walker;
        }

        public void Dispose()
        {
            Engine.Shutdown();
            GameFiles.Root = savedRoot;
            Directory.Delete(Root, true);
        }

        static string Stub(string file, [CallerFilePath] string here = "") =>
            Path.Combine(Path.GetDirectoryName(here), "..", "..", "stubs", "GameData", file);
    }
}

using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using NAudio.Wave;
using StandIn;
using StarterAssets;
using UnityEngine;
using UnityEngine.InputSystem;
using VRopter.HelicopterControls;
using VRopter.Menus;
using VRopter.Missions;

namespace VRopter.Tests
{
    /// <summary>
    /// A game folder of its own, which is the working folder too (a city load leaves XBIT.png there).
    /// Dispose shuts the engine down and puts both folders back.
    /// </summary>
    class GameFolder : IDisposable
    {
        public readonly string Root = Directory.CreateTempSubdirectory().FullName;
        readonly string savedRoot = GameFiles.Root, savedFolder = Directory.GetCurrentDirectory();

        public GameFolder()
        {
            GameFiles.Root = Root;
            Directory.SetCurrentDirectory(Root);
        }

        /// <summary>Boots the engine on the game as the Player does and runs its first frame.</summary>
        public static void Boot()
        {
            Engine.Boot(typeof(GameFiles).Assembly);
            Engine.Frames(1);
        }

        /// <summary>Presses a key while others are held, the held ones going down a frame before.</summary>
        public static void Press(Key key, params Key[] held)
        {
            foreach (Key k in held) Engine.KeyDown(k);
            Engine.Frames(1);
            Engine.PressKey(key);
            Engine.Frames(2);
            foreach (Key k in held) Engine.KeyUp(k);
            Engine.Frames(1);
        }

        /// <summary>A left click at a point of a UI rect, given as fractions of it from its top left.</summary>
        public static void Click(Transform target, float across = 0.5f, float down = 0.5f)
        {
            var c = new Vector3[4];
            ((RectTransform)target).GetWorldCorners(c);
            Engine.Click(Mathf.Lerp(c[0].x, c[2].x, across), Mathf.Lerp(c[2].y, c[0].y, down), 0);
            Engine.Frames(2);
        }

        public static void Click(string name, float across = 0.5f, float down = 0.5f) => Click(GameObject.Find(name).transform, across, down);

        public void Dispose()
        {
            Engine.Shutdown();
            // Clips are read once a run, from the folder of the time: the next test reads its own.
            ((IDictionary)typeof(AudioPlayer).GetField("cache", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            Directory.SetCurrentDirectory(savedFolder);
            GameFiles.Root = savedRoot;
            Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// A game on the stub city Tiny (funds 20000; its airport block covers grid tiles 70..73 both
    /// ways), or on the given city file, started as the menus start one.
    /// </summary>
    sealed class TinyCity : GameFolder
    {
        /// <summary>A fresh user game, or with a career city a new career from that city;
        /// <paramref name="files"/> adds files to the game folder first.</summary>
        public TinyCity(int careerCity = -1, Action<string> files = null, byte[] city = null)
        {
            Directory.CreateDirectory(Path.Combine(Root, "cities"));
            string file = Path.Combine(Root, "cities", careerCity < 0 ? "Tiny.sc2" : $"city{careerCity}.sc2");
            if (city == null) File.Copy(Stub("cities/Tiny.sc2"), file);
            else File.WriteAllBytes(file, city);
            files?.Invoke(Root);
            Boot();
            if (careerCity < 0) Session.StartUserCity(file, true);
            else Session.StartCareer(careerCity);
            GameFlow.LoadCity();
            Engine.Frames(2);
        }

        public static HelicopterFleet Fleet => HelicopterFleet.Instance;

        /// <summary>The shipped models and the city art they are drawn with.</summary>
        public static readonly string[] Models = { "x/sim3d.max", "bmp/sim3d.bmp", "bmp/sky.bmp", "bmp/skydark.bmp" };

        public static Vector3 Tile(int x, int y) => MissionWorld.TileToWorld(x, y, 2f);

        /// <summary>The scene's player, the walker tagged Player, stepped out on foot on a tile.</summary>
        public static ThirdPersonController Walker(int x, int y)
        {
            var walker = GameObject.FindWithTag("Player").GetComponent<ThirdPersonController>();
            walker.inVehicle = false;
            walker.transform.position = Tile(x, y);
            return walker;
        }

        internal static string Stub(string file, [CallerFilePath] string here = "") =>
            Path.Combine(Path.GetDirectoryName(here), "..", "..", "stubs", "GameData", file);

        /// <summary>A second of silence in a game folder's sound folder, under the file name a sound is asked by.</summary>
        public static void Silence(string root, string name)
        {
            Directory.CreateDirectory(Path.Combine(root, "sound"));
            using var wav = new WaveFileWriter(Path.Combine(root, "sound", name), new WaveFormat(11025, 8, 1));
            wav.Write(Enumerable.Repeat((byte)128, 11025).ToArray(), 0, 11025);
        }

        /// <summary>Copies files or whole folders of the shipped game data into a game folder.</summary>
        public static void Shipped(string root, params string[] names)
        {
            foreach (string name in names)
            {
                string from = Stub(name);
                string[] files = File.Exists(from) ? new[] { from } : Directory.GetFiles(from, "*", SearchOption.AllDirectories);
                foreach (string file in files)
                {
                    string to = Path.Combine(root, name, file == from ? "" : Path.GetRelativePath(from, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(to));
                    File.Copy(file, to, true);
                }
            }
        }
    }
}

using System;
using System.IO;
using System.Linq;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using VRopter.Menus;
using Xunit;

namespace VRopter.Tests
{
    // The game booted as the Player boots it, over a game folder holding one city file.
    public sealed class MainMenuTests : IDisposable
    {
        readonly string root = Directory.CreateTempSubdirectory().FullName;
        readonly string savedRoot = GameFiles.Root;

        public MainMenuTests()
        {
            Directory.CreateDirectory(Path.Combine(root, "cities"));
            // An empty city: FORM of size 4 holding only the SCDH type.
            File.WriteAllBytes(Path.Combine(root, "cities", "Tiny.sc2"),
                [.. "FORM"u8, 0, 0, 0, 4, .. "SCDH"u8]);
            GameFiles.Root = root;
            Engine.Boot(typeof(GameFiles).Assembly);
            Engine.Frames(1);
        }

        public void Dispose()
        {
            Engine.Shutdown();
            GameFiles.Root = savedRoot;
            Directory.Delete(root, true);
        }

        static void Press(Key key)
        {
            Engine.PressKey(key);
            Engine.Frames(2);
        }

        /// <summary>The lit item of the main menu, or -1 when it is not showing.</summary>
        static int Selected()
        {
            var menu = UnityEngine.Object.FindAnyObjectByType<MainMenuScreen>();
            if (menu == null) return -1;
            var labels = menu.GetComponentsInChildren<TextMeshProUGUI>().Where(t => t.name.StartsWith("Item ")).ToList();
            return labels.FindIndex(t => t.color == MenuScreen.MenuInkLit);
        }

        [Fact]
        public void KeysMoveTheSelectionOpenThePickerAndQuit()
        {
            Assert.True(GameFlow.InMenu);
            Assert.Equal(0, Selected());
            Press(Key.DownArrow);
            Assert.Equal(1, Selected());
            Press(Key.UpArrow);
            Press(Key.UpArrow);
            Assert.Equal(4, Selected());
            // N reaches the first item starting with it.
            Press(Key.N);
            Assert.Equal(0, Selected());
            Press(Key.DownArrow);
            Press(Key.DownArrow);

            Press(Key.Enter);
            Assert.Equal(-1, Selected());
            Assert.NotNull(UnityEngine.Object.FindAnyObjectByType<FilePickerScreen>());
            Assert.Contains(Engine.Screen(), l => l.Contains("\"New User Game\""));
            Assert.Contains(Engine.Screen(), l => l.Contains("\"Tiny\""));

            Press(Key.Escape);
            Assert.Null(UnityEngine.Object.FindAnyObjectByType<FilePickerScreen>());
            Assert.Equal(0, Selected());

            Press(Key.Q);
            Assert.Equal(4, Selected());
            Assert.False(Engine.QuitRequested);
            Press(Key.Enter);
            Assert.True(Engine.QuitRequested);
        }

        [Fact]
        public void ChoosingACityLoadsItAndAnnouncesIt()
        {
            int announced = 0;
            Action count = () => announced++;
            GameEvents.OnCityLoaded += count;
            try
            {
                Press(Key.DownArrow);
                Press(Key.DownArrow);
                Press(Key.Enter);
                Press(Key.Enter);
                Assert.False(GameFlow.InMenu);
                Assert.Equal(SessionMode.User, Session.Mode);
                Assert.Equal(Path.Combine(root, "cities", "Tiny.sc2"), Session.CityFile);
                Assert.Null(UnityEngine.Object.FindAnyObjectByType<MenuScene>());
                Assert.NotNull(GameObject.Find("City"));
                Assert.Equal(1, announced);
            }
            finally
            {
                GameEvents.OnCityLoaded -= count;
            }
        }
    }
}

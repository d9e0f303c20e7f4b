/*
 * Drives the menus with simulated key presses and clicks. It covers the main menu's selection, the
 * new-user and career paths into a city, and the file picker and its browser. It also covers
 * saving and reopening a user game, city settings and HUD size kept between runs, cursor capture,
 * prompts and the cheat overlay. Each test works in its own GameFolder, writes the cities and art
 * it needs, then calls Boot to start from the main menu. LoadTiny is the shared way into a city.
 * Values kept in statics, PlayerPrefs or event handlers are put back in finally blocks or Dispose,
 * so no test leaks into the next.
 */
using System;
using System.IO;
using System.Linq;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using VRopter.Hangar;
using VRopter.HelicopterControls;
using VRopter.Menus;
using VRopter.UI;
using Xunit;
using static VRopter.Tests.GameFolder;

namespace VRopter.Tests
{
    // The menus, driven as a player drives them, over a game folder the test fills.
    public sealed class MenuFlowTests : IDisposable
    {
        // An empty city: FORM of size 4 holding only the SCDH type.
        static readonly byte[] EmptyCity = [.. "FORM"u8, 0, 0, 0, 4, .. "SCDH"u8];

        /// <summary>
        /// xUnit builds the class anew for each test, so every test has a fresh game folder,
        /// released in Dispose.
        /// </summary>
        readonly GameFolder game = new GameFolder();

        /// <summary>
        /// Every test writes its cities here, so the folder must exist first.
        /// </summary>
        public MenuFlowTests() => Directory.CreateDirectory(GameFiles.Cities);

        public void Dispose()
        {
            // Clears the remembered browse folder, which the picker test sets, so the next test's
            // browse starts from the cities folder.
            PlayerPrefs.SetString("VRopter.Picker.CityFolder", "");
            game.Dispose();
        }

        static void PressTimes(Key key, int times)
        {
            for (int i = 0; i < times; i++) Press(key);
        }

        /// <summary>
        /// Reads the TextMeshPro text of the named object. GameObject.Find gives null when nothing
        /// of that name is showing, and the read then throws.
        /// </summary>
        static string Text(string name) => GameObject.Find(name).GetComponent<TextMeshProUGUI>().text;

        /// <summary>The lit item of the main menu, or -1 when it is not showing.</summary>
        static int Selected()
        {
            var menu = UnityEngine.Object.FindAnyObjectByType<MainMenuScreen>();
            // No main menu object at all gives -1.
            if (menu == null) return -1;
            var labels = menu.GetComponentsInChildren<TextMeshProUGUI>().Where(t => t.name.StartsWith("Item ")).ToList();
            // Item labels are matched by their name prefix. FindIndex also gives -1 when no label
            // has the lit colour.
            return labels.FindIndex(t => t.color == MenuScreen.MenuInkLit);
        }

        void LoadTiny()
        {
            File.WriteAllBytes(Path.Combine(GameFiles.Cities, "Tiny.sc2"), EmptyCity);
            Boot();
            // The third item opens the new-user picker. The two Enters open it and load its first
            // row, Tiny.
            PressTimes(Key.DownArrow, 2);
            Press(Key.Enter);
            Press(Key.Enter);
            Assert.False(GameFlow.InMenu);
        }

        [Fact]
        public void KeysMoveTheSelectionOpenThePickerAndQuit()
        {
            File.WriteAllBytes(Path.Combine(GameFiles.Cities, "Tiny.sc2"), EmptyCity);
            Boot();
            Assert.True(GameFlow.InMenu);
            Assert.Equal(0, Selected());
            Press(Key.DownArrow);
            Assert.Equal(1, Selected());
            // Up twice from item 1 wraps past the top to the last of the five items, index 4.
            PressTimes(Key.UpArrow, 2);
            Assert.Equal(4, Selected());
            // N reaches the first item starting with it.
            Press(Key.N);
            Assert.Equal(0, Selected());
            PressTimes(Key.DownArrow, 2);

            // Enter on the third item, New User Game, replaces the main menu with the file picker.
            Press(Key.Enter);
            Assert.Equal(-1, Selected());
            Assert.NotNull(UnityEngine.Object.FindAnyObjectByType<FilePickerScreen>());
            Assert.Contains(Engine.Screen(), l => l.Contains("\"New User Game\""));
            Assert.Contains(Engine.Screen(), l => l.Contains("\"Tiny\""));

            Press(Key.Escape);
            Assert.Null(UnityEngine.Object.FindAnyObjectByType<FilePickerScreen>());
            // Escape brings the main menu back with the first item lit, not the one that was left.
            Assert.Equal(0, Selected());

            Press(Key.Q);
            // Q lights Quit, the last item, but only Enter asks the engine to quit.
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
            // Counts OnCityLoaded raises. The handler is removed in finally, so it cannot count
            // loads made in later tests.
            GameEvents.OnCityLoaded += count;
            try
            {
                LoadTiny();
                Assert.Equal(SessionMode.User, Session.Mode);
                Assert.Equal(Path.Combine(GameFiles.Cities, "Tiny.sc2"), Session.CityFile);
                Assert.Null(UnityEngine.Object.FindAnyObjectByType<MenuScene>());
                Assert.NotNull(GameObject.Find("City"));
                // Exactly one announcement for one load.
                Assert.Equal(1, announced);
                // Unity runs the installers after the first scene, the menu, alone: the city's load runs them again.
                foreach (string system in new[] { "Career Tracker", "Celebration", "Checkup Entrance", "Helicopter Camera" })
                    Assert.NotNull(GameObject.Find(system));
                // The mission log gets an entry naming the loaded city.
                Assert.Contains(MissionLog.Entries, e => e.s1 == "Tiny");
            }
            finally
            {
                GameEvents.OnCityLoaded -= count;
            }
        }

        [Fact]
        public void NewCareerChoosesACityAndEnterSkipsItsIntroToLoadIt()
        {
            File.WriteAllBytes(Path.Combine(GameFiles.Cities, "city1.sc2"), EmptyCity);
            // This is the intro clip the career city plays before it loads.
            SmkWriter.BlueMovie(Path.Combine(GameFiles.Smk, "city1_b.smk"), 1000);
            Boot();
            Press(Key.Enter);
            Assert.NotNull(UnityEngine.Object.FindAnyObjectByType<CareerSelectScreen>());
            Assert.Equal("Sea Cliff", Text("City name"));
            // The first panel's right neighbour is the second of the three first cities.
            Press(Key.RightArrow);
            Assert.Equal(("Islandtown", "Level 1"), (Text("City name"), Text("Level name")));
            Press(Key.Enter);
            // Islandtown is career index 1, whose city file is city1.sc2, written above.
            Assert.Equal((SessionMode.Career, 1), (Session.Mode, Session.CareerCityIndex));
            Assert.NotNull(UnityEngine.Object.FindAnyObjectByType<CityIntroScreen>());
            Assert.Contains(Engine.Screen(), l => l.Contains("raw image") && l.Contains("(Intro) at"));

            // The two-second clip plays on until a skip key.
            Engine.Frames(20);
            // Twenty frames in, the clip is still playing and the menu holds.
            Assert.True(GameFlow.InMenu);
            Press(Key.Enter);
            Assert.False(GameFlow.InMenu);
            Assert.Equal(Path.Combine(GameFiles.Cities, "city1.sc2"), Session.CityFile);
            Assert.NotNull(GameObject.Find("City"));
        }

        [Fact]
        public void NewUserPickerRefusesAFileThatIsNotACityAndBrowsesToOne()
        {
            string cities = GameFiles.Cities;
            // A size of 9 claims more bytes than the four that follow, so this file is refused as
            // a city.
            File.WriteAllBytes(Path.Combine(cities, "Broken.sc2"), [.. "FORM"u8, 0, 0, 0, 9, .. "SCDH"u8]);
            File.WriteAllBytes(Path.Combine(cities, "Tiny.sc2"), EmptyCity);
            File.WriteAllBytes(Path.Combine(cities, "Tiny~.sc2"), EmptyCity);
            Boot();
            PressTimes(Key.DownArrow, 2);
            Press(Key.Enter);
            // Broken and Tiny get rows. Tiny~.sc2 gets none, so the third row is empty.
            Assert.Equal(new[] { "Broken", "Tiny", "" }, Enumerable.Range(0, 3).Select(i => Text("Row label " + i)));
            Press(Key.Enter);
            // Enter on the first row, Broken, leaves the menu up with this hint.
            Assert.Equal("File Error: Wrong type.", Text("Hint"));
            Assert.True(GameFlow.InMenu);

            // Browse starts in the cities folder; going up lands on the folder just left.
            Click("Browse hit");
            Assert.Equal(cities, Text("Title"));
            // The browser lists .. first, then the files with their extension. Tiny~.sc2 is left
            // out here too.
            Assert.Equal(new[] { "..", "Broken.sc2", "Tiny.sc2" }, new[] { "Folder label 0", "File label 0", "File label 1" }.Select(Text));
            Press(Key.Backspace);
            Assert.Equal(GameFiles.Root, Text("Title"));
            Assert.Equal("cities\\", Text("Folder label 1"));
            // Enter goes back into cities, Right moves to the file column, and Down passes
            // Broken.sc2 to reach Tiny.sc2.
            Press(Key.Enter);
            Press(Key.RightArrow);
            Press(Key.DownArrow);
            Press(Key.Enter);
            Assert.False(GameFlow.InMenu);
            Assert.Equal(Path.Combine(cities, "Tiny.sc2"), Session.CityFile);
            // The folder of a file opened while browsing is where the next browse starts.
            Assert.Equal(cities, PlayerPrefs.GetString("VRopter.Picker.CityFolder"));
        }

        [Fact]
        public void AUserGameSavedFromTheOptionsComesBackThroughOpenUserGame()
        {
            string city = Path.Combine(GameFiles.Cities, "Tiny.sc2"), save = Path.Combine(GameFiles.Saves, "Tiny.scu");
            LoadTiny();
            // Each value set here differs from what the reset below leaves, so each one coming
            // back proves it was saved. Equipment 8 | 2 is 10.
            Session.AddCash(1234);
            Session.Score = 77;
            Session.Equipment = 8 | 2;
            Session.TearGasRounds = 6;
            MissionLog.AddText("Rescued the mayor");
            MapPanel.Zoom = 2;
            try
            {
                // A game never saved asks for a name, offering the city's; Enter takes it.
                Press(Key.Escape);
                Assert.True(OptionsMenu.IsOpen);
                Click("Save Game hit");
                // The name prompt is drawn as a gui line.
                Assert.Contains(Engine.Screen(), l => l.StartsWith("gui") && l.Contains("Save game as:"));
                Press(Key.Enter);
                Assert.False(OptionsMenu.IsOpen);
                // Taking the city's name, Tiny, gives Tiny.scu in the saves folder.
                Assert.True(File.Exists(save));
                Assert.Contains(Engine.Screen(), l => l.Contains("\"Game saved!\""));

                // Clears the values the load must bring back.
                Session.Score = 0;
                Session.Equipment = 0;
                MapPanel.Zoom = 0;
                MissionLog.Clear();
                Boot();
                // The fourth item, Open User Game, lists the saves by name.
                PressTimes(Key.DownArrow, 3);
                Press(Key.Enter);
                Assert.Equal("Tiny", Text("Row label 0"));
                Press(Key.Enter);
                Engine.Frames(2);
                Assert.False(GameFlow.InMenu);
                // Cash 1234, score 77, equipment 10, six rounds and zoom 2 all come back.
                Assert.Equal((1234, 77, 10, 6, 2), (Session.Cash, Session.Score, Session.Equipment, Session.TearGasRounds, MapPanel.Zoom));
                Assert.Contains(MissionLog.Entries, e => e.s1 == "Rescued the mayor");
                // The session now holds its save path, so the next save does not ask for a name.
                Assert.Equal((SessionMode.User, save), (Session.Mode, Session.SavePath));

                // Saved once, it is saved again in place without asking.
                File.Delete(save);
                Press(Key.Escape);
                Click("Save Game hit");
                Assert.False(OptionsMenu.IsOpen);
                Assert.True(File.Exists(save));

                // A save is not put on a city that has changed since.
                File.AppendAllText(city, "!");
                Boot();
                PressTimes(Key.DownArrow, 3);
                Press(Key.Enter);
                Press(Key.Enter);
                Assert.True(GameFlow.InMenu);
                Assert.Equal("File Error: The city has changed since this game was saved.", Text("Hint"));
            }
            finally
            {
                // Zoom is static, so it is set back to 0 even if an assertion fails.
                MapPanel.Zoom = 0;
            }
        }

        [Fact]
        public void CitySettingsOkKeepsTheWeightsForTheNextRunAndEscapeDropsThem()
        {
            // A vertical track 200 high whose 10-high thumb travels 8 px inside each end.
            UiTests.WriteBmp(Path.Combine(GameFiles.Bmp, "slidcity.bmp"), 20, 200, (x, y) => 1, default, Color.white);
            UiTests.WriteBmp(Path.Combine(GameFiles.Bmp, "slidertv.bmp"), 20, 10, (x, y) => 1, default, Color.white);
            LoadTiny();
            // A start value unlike the slider's, so the change can be seen.
            Session.UserWeights[0] = 26;
            Press(Key.Escape);
            Click("City Settings hit");
            // The top of the Fire track is 100; Enter keeps it.
            Click("City slider 1", down: 0.01f);
            Press(Key.Enter);
            Assert.Equal(100, Session.UserWeights[0]);
            // OK writes the prefs file, whose second field is now 100.
            Assert.Equal("0 100 20 8 12 20 14 0", File.ReadAllText(GameFiles.Prefs).Trim());
            Click("City Settings hit");
            // Near the bottom, then Escape: the weight stays 100 and the options stay open.
            Click("City slider 1", down: 0.99f);
            Press(Key.Escape);
            Assert.Equal(100, Session.UserWeights[0]);
            Assert.True(OptionsMenu.IsOpen);

            // Boot reads the prefs file back, so the 26 set just before gives way to 100.
            Session.UserWeights[0] = 26;
            Boot();
            Assert.Equal(100, Session.UserWeights[0]);
            // Leaves 26, the value set at the start, for later tests.
            Session.UserWeights[0] = 26;
        }

        [Fact]
        public void EscapeInTheCityPausesWithTheCursorFreeAndALoneAltTapFreesItToo()
        {
            LoadTiny();
            Press(Key.Escape);
            // Opening the options pauses time and frees and shows the cursor.
            Assert.Equal((true, 0f, true), (OptionsMenu.IsOpen, Time.timeScale, CursorCapture.MenuOpen));
            Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));
            // An Alt tap while a menu is open is used up.
            Press(Key.LeftAlt);
            Press(Key.Escape);
            // Closing restores time and locks and hides the cursor. The Alt tap made while the
            // menu was open did not leave the cursor free.
            Assert.Equal((false, 1f), (OptionsMenu.IsOpen, Time.timeScale));
            Assert.Equal((CursorLockMode.Locked, false), (Cursor.lockState, Cursor.visible));

            Press(Key.LeftAlt);
            // A lone Alt tap during play frees the cursor.
            Assert.Equal((true, CursorLockMode.None), (CursorCapture.CursorFree, Cursor.lockState));
            // Alt with another key is a shortcut, not a tap.
            Press(Key.Tab, Key.RightAlt);
            // The cursor is still free, because the Alt shortcut did not toggle it back.
            Assert.True(CursorCapture.CursorFree);
        }

        /// <summary>
        /// The x scale of the main menu's Page child, which follows HudScale.
        /// </summary>
        static float MenuPageScale() => UnityEngine.Object.FindAnyObjectByType<MainMenuScreen>().transform.Find("Page").localScale.x;

        [Fact]
        public void HudSizeScalesTheMenuPagesAndIsKeptBetweenRuns()
        {
            // The slider track; its groove runs from x 22 to 169.
            UiTests.WriteBmp(Path.Combine(GameFiles.Bmp, "sliderbh.bmp"), 191, 12, (x, y) => 1, default, Color.white);
            int changed = 0;
            Action count = () => changed++;
            HudSettings.Changed += count;
            try
            {
                Boot();
                Press(Key.Escape);
                Assert.True(OptionsMenu.IsOpen);
                // 0.3 of 191 px is 0.24 along the groove: 0.5 + 0.24 * 1.5 = 0.86, in steps of 0.05.
                Click("HUD size slider", 0.3f);
                // Changed fires once for the one move.
                Assert.Equal((0.85f, 1), (HudSettings.HudScale, changed));
                Assert.Equal("85%", Text("HUD size value"));
                // 0.85 * 1080 / 480 is 1.9125. Both the main menu page and the options menu must
                // use it.
                float scale = 0.85f * 1080 / 480;
                Assert.Equal(scale, MenuPageScale(), 4);
                Assert.Equal(scale, GameObject.Find("Options Menu").transform.Find("Menu").localScale.x, 4);

                // The next run reads the saved value.
                Engine.PersistentDataPath = Engine.PersistentDataPath;
                Boot();
                Assert.Equal(scale, MenuPageScale(), 4);
            }
            finally
            {
                HudSettings.Changed -= count;
                // The handler and HudScale are put back even on failure, so later boots start at
                // 1.
                HudSettings.HudScale = 1;
            }
        }

        [Fact]
        public void OnTheShippedArtTheLowerButtonsOpenTheirPages()
        {
            // The panel's art alone: the palette (dash5) is read once a run, and other tests bring their own.
            TinyCity.Shipped(game.Root, new[] { "menu4", "button", "check", "sliderbh", "sliderth" }.Select(n => $"bmp/{n}.bmp").ToArray());
            LoadTiny();
            Press(Key.Escape);
            var c = new Vector3[4];
            foreach (string page in new[] { "Controls", "Resolution", "Graphics", "Character" })
            {
                // Each lower button opens its page, and Back returns to the options for the next
                // one.
                Click(page + " hit");
                Assert.NotNull(GameObject.Find(page + " page"));
                Click("Back hit");
            }
            ((RectTransform)GameObject.Find("Quit hit").transform).GetWorldCorners(c);
            // The Quit button's lower edge is not below the bottom of the screen.
            Assert.True(c[0].y >= 0f);
        }

        [Fact]
        public void APromptsYesLeavesTheButtonBeneathItAlone()
        {
            // A career's panel at the original's 640x480 puts the Controls button under the Leave prompt's Yes.
            UiTests.WriteBmp(Path.Combine(GameFiles.Bmp, "menu4.bmp"), 640, 480, (x, y) => 1, default, Color.white);
            File.WriteAllBytes(Path.Combine(GameFiles.Cities, "city0.sc2"), EmptyCity);
            Boot();
            // Career city 0 loads city0.sc2, written above.
            Session.StartCareer(0);
            GameFlow.LoadCity();
            Press(Key.Escape);
            Click("Leave City hit");
            // Yes is 60x24 at (1020, 566). Its centre, (1050, 578), is where the click below
            // lands.
            Assert.Contains(Engine.Screen(), l => l == "gui button \"Yes\" at 1020,566 60x24");
            Engine.Click(1050, 578, 0);
            Engine.Frames(2);
            // The click reaches Yes alone: the save question follows, and the title stays Options
            // instead of turning to a page.
            Assert.Contains(Engine.Screen(), l => l.StartsWith("gui label") && l.Contains("Do you want to save the game?"));
            Assert.Equal("Options", Text("Title"));
        }

        [Fact]
        public void ACheatCodeTypedInTheOverlaySetsItsCheatAndEscapeClosesIt()
        {
            LoadTiny();
            try
            {
                // Backquote opens the cheat overlay during play.
                Press(Key.Backquote);
                Assert.True(CheatCodes.IsOpen);
                Engine.Type("nodamage");
                Press(Key.Enter);
                Assert.True(HelicopterCheats.NoDamage);
                Assert.Contains(Engine.Screen(), l => l.Contains("\"No damage on\""));
                Engine.Type("nosuchcode");
                Press(Key.Enter);
                // An unknown code is reported as such.
                Assert.Contains(Engine.Screen(), l => l.Contains("\"Unknown code\""));
                // Esc closes the overlay alone, and the cheat stays.
                Press(Key.Escape);
                Assert.Equal((false, false, true), (CheatCodes.IsOpen, OptionsMenu.IsOpen, HelicopterCheats.NoDamage));
            }
            finally
            {
                // The cheat is static, so it is turned off whatever the outcome.
                HelicopterCheats.NoDamage = false;
            }
        }
    }
}

using System;
using System.Reflection;
using Cinemachine;
using Privavik;
using StarterAssets;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using VRopter.HelicopterControls;
using VRopter2K.SC2K;

namespace VRopter.Menus
{
    /// <summary>
    /// The way through the game: the menu at launch, the city once one is chosen, and back.
    /// Each change loads a scene, which holds nothing of its own, so everything of the old one
    /// goes; on the load this builds the new one, then runs the AfterSceneLoad installers, which
    /// read InMenu: Unity runs them after the first scene alone. OnCityLoaded follows on the
    /// city's first frame, once every installed system has started.
    /// </summary>
    public static class GameFlow
    {
        const string MenuSceneName = "Menu", CitySceneName = "City";

        /// <summary>The menu scene is the one loaded, or being loaded.</summary>
        public static bool InMenu { get; private set; }
        /// <summary>The career select shows the first cities of a new career, not the next ones.</summary>
        public static bool NewCareer { get; internal set; }

        static bool loadingMenu, launched;
        static MenuStart start;

        /// <summary>What the first scene did: at launch the menu opens on the main screen.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Launch()
        {
            loadingMenu = InMenu = true;
            launched = false;
            start = MenuStart.NewGame;
            NewCareer = false;
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        /// <summary>Loads the city of the current session (Session.CityFile).</summary>
        public static void LoadCity()
        {
            loadingMenu = false;
            SceneManager.LoadScene(CitySceneName);
        }

        /// <summary>Builds the city again from its file, or from the save SaveGame.Load just read.</summary>
        public static void ReloadCity() => LoadCity();

        /// <summary>Back to the menu: the career select for the next career city, else the main screen.</summary>
        public static void LoadMenu(MenuStart menuStart, bool newCareer)
        {
            loadingMenu = true;
            start = menuStart;
            NewCareer = newCareer;
            SceneManager.LoadScene(MenuSceneName);
        }

        public static void Quit() => Application.Quit();

        static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            InMenu = loadingMenu;
            if (InMenu) OpenMenu(); else BuildCity();
            if (launched) RunInstallers();
            launched = true;
        }

        /// <summary>The AfterSceneLoad installers again, for a scene loaded after the first.</summary>
        static void RunInstallers()
        {
            foreach (Type type in typeof(GameFlow).Assembly.GetTypes())
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var attribute = method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (attribute != null && attribute.loadType == RuntimeInitializeLoadType.AfterSceneLoad)
                        method.Invoke(null, null);
                }
        }

        static void OpenMenu()
        {
            var menu = new GameObject("Menu").AddComponent<MenuScene>();
            if (start == MenuStart.CareerSelect) menu.ShowCareerSelect(NewCareer);
            else menu.ShowMain();
        }

        /// <summary>What the city scene held: its manager (first, as the buildings' smoke reads it), the city, the main
        /// camera and the player.</summary>
        static void BuildCity()
        {
            new GameObject("Game Manager").AddComponent<GameManager>();
            GameObject city;
            XBLD xbld;
            try
            {
                city = CityReader.Load(Session.CityFile);
                // Built now rather than in XBLD's Start, so the installers that follow find the city whole.
                xbld = city.GetComponent<XBLD>();
                if (xbld != null) xbld.BuildWorld();
            }
            catch (Exception error)
            {
                Debug.LogError("GameFlow: could not build the city " + Session.CityFile + ": " + error.Message);
                LoadMenu(MenuStart.NewGame, false);
                return;
            }
            if (Session.Mode == SessionMode.Career) People.PeopleEgg.NoteCity(Session.CareerCityIndex);
            if (Session.CashFromCity)
            {
                Session.CashFromCity = false;
                MISC misc = Cities.city != null ? Cities.city.misc : null;
                Session.Cash = misc != null ? misc.money : 0;
            }
            Vector3 terminal = xbld != null && xbld.Grid != null ? xbld.TerminalWorldPosition() : Vector3.zero;
            AddCamera(terminal);
            AddPlayer(terminal);
            city.AddComponent<CityStart>();
        }

        /// <summary>The main camera, looking at the airport until HelicopterCamera takes it over, with the HDRP data
        /// the graphics options set and the CineMachine brain the chase camera switches off.</summary>
        static void AddCamera(Vector3 terminal)
        {
            var eye = new GameObject("Main Camera") { tag = "MainCamera" };
            eye.AddComponent<Camera>();
            eye.AddComponent<HDAdditionalCameraData>();
            eye.AddComponent<CinemachineBrain>();
            eye.transform.position = terminal + new Vector3(0f, 20f, -70f);
            eye.transform.LookAt(terminal);
        }

        /// <summary>The walker, standing at the airport's terminal; the player starts aboard the active helicopter.</summary>
        static void AddPlayer(Vector3 terminal)
        {
            var player = new GameObject("Player") { tag = "Player" };
            player.transform.position = terminal;
            // The capsule stands on the walker's feet.
            player.AddComponent<CharacterController>().center = Vector3.up;
            player.AddComponent<StarterAssetsInputs>();
            var walker = player.AddComponent<ThirdPersonController>();
            walker.inVehicle = true;
            // Aboard, the vehicle is the active helicopter; on foot, the owned one nearest, which
            // boarding makes the active one.
            walker.vehicle = () =>
            {
                var fleet = HelicopterFleet.Instance;
                HelicopterControl heli = fleet == null ? null : walker.inVehicle ? fleet.Active : fleet.Nearest(player.transform.position);
                return heli != null ? heli.transform : null;
            };
            walker.boarded = ride =>
            {
                if (HelicopterFleet.Instance != null) HelicopterFleet.Instance.Board(ride.GetComponent<HelicopterControl>());
            };
            walker.steppedOut = ride => Hangar.Checkup.OfferOnExit(ride.GetComponent<HelicopterControl>());
            walker.canStepOut = () => HelicopterFleet.Instance != null && HelicopterFleet.Instance.Active != null && HelicopterFleet.Instance.Active.grounded;
            player.AddComponent<PlayerInput>();
        }

        /// <summary>Announces the built city on its first frame, after every system's Start, then puts
        /// back the world of a loaded game and drops what no system took.</summary>
        sealed class CityStart : MonoBehaviour
        {
            void Update()
            {
                Destroy(this);
                GameEvents.RaiseCityLoaded();
                WorldSave.RestoreWorld();
                WorldSave.Clear();
            }
        }
    }
}

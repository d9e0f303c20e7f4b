using UnityEngine;

namespace VRopter.Menus
{
    /// <summary>
    /// The menu scene: shows one menu screen at a time and replaces it when a screen moves on.
    /// The screens read their start (picker kind, intro city, new career) in Awake, so it is set
    /// before each is added. GameFlow creates it whenever the menu loads.
    /// </summary>
    public class MenuScene : MonoBehaviour
    {
        public static MenuScene Instance { get; private set; }

        MenuScreen screen;

        void Awake()
        {
            Instance = this;
            MenuScreen.EnsureEventSystem();
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        public void ShowMain() => Show<MainMenuScreen>();

        public void ShowCareerSelect(bool newCareer)
        {
            GameFlow.NewCareer = newCareer;
            Show<CareerSelectScreen>();
        }

        public void ShowFilePicker(FilePickerKind kind)
        {
            FilePickerScreen.pendingKind = kind;
            Show<FilePickerScreen>();
        }

        public void ShowCityIntro(int city)
        {
            CityIntroScreen.pendingCity = city;
            Show<CityIntroScreen>();
        }

        void Show<T>() where T : MenuScreen
        {
            // The old screen goes at the end of the frame; the new one, started next frame, does
            // not see the key that opened it.
            if (screen != null) Destroy(screen.gameObject);
            var node = new GameObject(typeof(T).Name, typeof(RectTransform));
            node.transform.SetParent(transform, false);
            screen = node.AddComponent<T>();
        }
    }
}

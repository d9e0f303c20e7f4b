using UnityEngine;
using UnityEngine.UI;
using VRopter.Fire;

namespace VRopter.UI
{
    /// <summary>The meltdown's flash: the whole screen white for a moment, fading out.</summary>
    public class MeltdownFlash : MonoBehaviour
    {
        const float Seconds = 0.5f;
        // Over the cockpit HUD (10), under the options menu (100).
        const int SortingOrder = 90;

        Image white;
        float left = Seconds;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Hook()
        {
            Meltdown.Flash -= Show;
            Meltdown.Flash += Show;
        }

        /// <summary>A flash while one still fades starts it again.</summary>
        static void Show()
        {
            var flash = FindAnyObjectByType<MeltdownFlash>();
            if (flash == null) flash = new GameObject("Meltdown Flash").AddComponent<MeltdownFlash>();
            flash.left = Seconds;
        }

        void Awake()
        {
            CockpitHud.CreateCanvas(gameObject, SortingOrder);
            white = HudUi.Rect("White", transform, Color.white, 0, 0, 0, 0);
            RectTransform whole = white.rectTransform;
            whole.anchorMin = Vector2.zero;
            whole.anchorMax = Vector2.one;
            whole.offsetMin = whole.offsetMax = Vector2.zero;
        }

        // Real time, so it fades while the game is paused too.
        void Update()
        {
            left -= Time.unscaledDeltaTime;
            if (left <= 0f) Destroy(gameObject);
            else white.color = new Color(1f, 1f, 1f, left / Seconds);
        }
    }
}

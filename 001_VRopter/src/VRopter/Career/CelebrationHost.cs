using System;
using UnityEngine;
using VRopter.Menus;

namespace VRopter.Career
{
    // -- graduation ceremony ------------------------------------------
    // Runs a celebration effect at the terminal while the career celebration
    // is on, and ends it when the celebration closes.
    //
    // `Create` builds the effect; replace it to use another one.
    public class CelebrationHost : MonoBehaviour
    {
        /// <summary>
        /// Called at most once per host; the same effect is reused for every later celebration.
        /// </summary>
        public static Func<GameObject, ICelebrationEffect> Create =
            go => go.AddComponent<OriginalFireworks>();

        [RuntimeInitializeOnLoadMethod]
        static void Install()
        {
            if (GameFlow.InMenu) return;
            if (FindAnyObjectByType<CelebrationHost>() == null)
                new GameObject("Celebration").AddComponent<CelebrationHost>();
        }

        ICelebrationEffect effect;

        void Awake()
        {
            CareerEvents.CelebrationChanged += OnCelebrationChanged;
        }

        void OnDestroy()
        {
            CareerEvents.CelebrationChanged -= OnCelebrationChanged;
        }

        void OnCelebrationChanged(bool on)
        {
            // An off event before any effect exists does nothing.
            if (!on) { effect?.End(); return; }

            var xbld = FindAnyObjectByType<XBLD>();
            // Without a terminal building, nothing is created and this celebration shows no
            // fireworks.
            if (xbld == null) return;
            if (effect == null) effect = Create(gameObject);
            effect.Begin(xbld.TerminalWorldPosition());
        }
    }
}

using System;

namespace VRopter.Career
{
    // Game-side ceremony events for extensions that must not depend on the mod:
    // CelebrationChanged opens or closes fireworks, Graduated fires when the
    // city goal is first reached, CareerFinished when the last city is won.
    public static class CareerEvents
    {
        /// <summary>
        /// Tracks the last value passed to SetCelebration, so late listeners can read whether
        /// fireworks should be running.
        /// </summary>
        public static bool CelebrationOn { get; private set; }
        public static event Action<bool> CelebrationChanged;
        public static event Action Graduated;
        public static event Action CareerFinished;

        /// <summary>
        /// The state is stored before listeners run, so a handler reading CelebrationOn sees the
        /// new value.
        /// </summary>
        public static void SetCelebration(bool on)
        {
            CelebrationOn = on;
            CelebrationChanged?.Invoke(on);
        }

        public static void RaiseGraduated() => Graduated?.Invoke();
        public static void RaiseCareerFinished() => CareerFinished?.Invoke();
    }
}

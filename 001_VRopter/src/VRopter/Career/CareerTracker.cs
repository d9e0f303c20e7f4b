using UnityEngine;
using VRopter.Hangar;
using VRopter.HelicopterControls;
using VRopter.Menus;
using VRopter.UI;

namespace VRopter.Career
{
    // The game-side career loop, as a mod component installed automatically when the
    // level loads. Owns the graduating phases and the radio's silence near an airport,
    // so no menu scene needs to know any of this exists.
    public class CareerTracker : MonoBehaviour
    {
        /// <summary>
        /// Runs after each scene load and adds a single tracker outside the menu; an existing
        /// tracker is kept and no second one is added.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        static void Install()
        {
            if (GameFlow.InMenu) return;
            if (FindAnyObjectByType<CareerTracker>() == null)
                new GameObject("Career Tracker").AddComponent<CareerTracker>();
        }

        const int UserGoalBonus = 2000;
        const float ReannounceSeconds = 300f;
        const float CeremonySeconds = 7f;
        /// <summary>
        /// Goal, foot and radio checks run on their own real-time intervals rather than every
        /// frame.
        /// </summary>
        const float GoalTickSeconds = 3.2f;
        const float FootCheckSeconds = 0.2f;
        const float DuckCheckSeconds = 1f;

        const int AdvancementString = 539;
        const int GraduatedString = 546;
        const int ReturnString = 547;

        const string AnnounceSound = "english/dis063.wav";

        /// <summary>
        /// Starts true so the first foot check can already count as stepping out of a vehicle.
        /// </summary>
        bool wasInVehicle = true;
        float nextGoalTick, nextFootCheck, nextDuckCheck;
        bool radioDucked;

        void OnDestroy()
        {
            if (CareerEvents.CelebrationOn) CareerEvents.SetCelebration(false);
            if (radioDucked && RadioPlayer.Instance != null) RadioPlayer.Instance.Duck(false);
        }

        void Update()
        {
            if (!Session.Active) return;
            float now = Time.realtimeSinceStartup;

            // Ducking is checked before the paused and finished early return, so the radio is
            // still restored while time is stopped.
            if (now >= nextDuckCheck)
            {
                nextDuckCheck = now + DuckCheckSeconds;
                UpdateRadioDuck();
            }

            if (Session.CareerFinished || Time.timeScale == 0f) return;

            if (now >= nextFootCheck)
            {
                nextFootCheck = now + FootCheckSeconds;
                // This value is true when the player is not on foot. The ceremony starts on the
                // check where the player was not on foot last time, is on foot now, and is at the
                // hangar.
                bool inVehicle = !PlayerOnFoot();
                if (wasInVehicle && !inVehicle && Session.GraduationPhase == 1 && PlayerAtHangar())
                    Session.GraduationPhase = 2;
                wasInVehicle = inVehicle;
            }

            if (now >= nextGoalTick)
            {
                nextGoalTick = now + GoalTickSeconds;
                TickCityGoal(now);
            }
        }

        // A user game pays a bonus each time its score passes the points needed,
        // and starts the score over. A career graduates on reaching its goal,
        // repeats the call to the hangar until the player shows up there, and
        // moves on once the ceremony has run.
        void TickCityGoal(float now)
        {
            if (Session.Mode == SessionMode.User)
            {
                // Strictly greater: a score equal to PointsNeeded pays nothing, and any excess
                // above it is dropped when the score is reset to 0.
                if (Session.Score > Session.PointsNeeded)
                {
                    Session.Score = 0;
                    Session.AddCash(UserGoalBonus);
                }
                return;
            }

            // Real seconds spent in the current phase, measured from when it was last started or
            // re-announced.
            float phaseAge = now - Session.PhaseStart;
            switch (Session.GraduationPhase)
            {
                case 0:
                    if (Session.CareerGoalReached) Graduate();
                    break;
                case 1:
                    // After 300 s without reaching the hangar, the call is repeated and the timer
                    // restarts. The hangar is only checked on ticks that do not re-announce.
                    if (phaseAge > ReannounceSeconds)
                    {
                        Session.PhaseStart = now;
                        Announce(first: false);
                    }
                    else if (PlayerAtHangar())
                    {
                        Session.GraduationPhase = 2;
                    }
                    break;
                case 2:
                    // The ceremony lasts 7 s, seen on 3.2 s ticks, so fireworks stop about 7 to 10
                    // s after arrival.
                    if (phaseAge > CeremonySeconds)
                    {
                        CareerEvents.SetCelebration(false);
                        Advance();
                    }
                    break;
            }
        }

        // While graduation is under way, a powered radio is ducked to silence when
        // the player (on foot or in the active helicopter) is near an airport, and
        // restored once away or once the phase is over.
        void UpdateRadioDuck()
        {
            var radio = RadioPlayer.Instance;
            var fleet = HelicopterFleet.Instance;
            if (radio == null || fleet == null) return;

            // The position comes from the player while on foot, otherwise from the active
            // helicopter. If neither exists, the player is treated as not near an airport.
            Vector3? anchor = PlayerOnFoot()
                ? GameObject.FindWithTag("Player")?.transform.position
                : fleet.Active?.transform.position;
            bool nearAirport = anchor.HasValue && fleet.IsNearAirport(anchor.Value);

            // Duck and restore never happen on the same call: ducking needs nearAirport and a
            // nonzero phase, which are exactly what restoring excludes.
            bool wantDuck = !radioDucked && Session.GraduationPhase != 0
                            && radio.PoweredOn && nearAirport;
            if (wantDuck)
            {
                radio.Duck(true);
                radioDucked = true;
            }
            if (radioDucked && (!nearAirport
                || Session.GraduationPhase == 0))
            {
                radio.Duck(false);
                radioDucked = false;
            }
        }

        // The goal is reached: the celebration starts, the cash earned is paid
        // again as an award and logged, and the player is called to the hangar.
        void Graduate()
        {
            // The phase is set first, so later ticks never graduate the same city twice.
            Session.GraduationPhase = 1;
            CareerEvents.SetCelebration(true);
            // The award equals the cash already earned in this city, so the pilot's earnings are
            // paid once more. For example, 12000 earned adds another 12000.
            int award = Session.CashEarned;
            Session.AddCash(award);
            MissionLog.AddAdvancement(award);
            HudMessages.Enqueue(GameStrings.Get(
                AdvancementString, "Career Advancement, Award: %ld Bucks")
                .Replace("%ld", award.ToString()));
            Announce(first: true);
        }

        /// <summary>
        /// Only the first announcement raises Graduated. Repeats every 300 s re-show the messages
        /// and replay the sound.
        /// </summary>
        static void Announce(bool first)
        {
            if (first) CareerEvents.RaiseGraduated();
            HudMessages.Enqueue(GameStrings.Get(GraduatedString,
                "Congratulations! You have graduated."));
            HudMessages.Enqueue(GameStrings.Get(ReturnString,
                "Please return to the hangar for the ceremonies."));
            AudioPlayer.Play2D(AnnounceSound);
        }

        static bool PlayerOnFoot()
        {
            // No tagged player, or one without a ThirdPersonController, is not
            // on foot.
            var go = GameObject.FindWithTag("Player");
            if (go == null) return false;
            var tpc = go.GetComponent<StarterAssets.ThirdPersonController>();
            return tpc != null && !tpc.inVehicle;
        }

        // True when the on-foot player is at the hangar; used to advance the
        // graduation ceremony.
        static bool PlayerAtHangar()
        {
            var fleet = HelicopterFleet.Instance;
            var go = GameObject.FindWithTag("Player");
            if (go == null || fleet == null || !PlayerOnFoot()) return false;
            return fleet.IsAtHangar(go.transform.position);
        }

        // Moving up: before the last city, the career selection menu opens for
        // the next one; after it, the career is won.
        static void Advance()
        {
            // City indices run from 0 to 29. Every city before index 29 returns to career
            // selection; index 29 finishes the career.
            if (Session.CareerCityIndex < 29)
            {
                // The phase is reset before the menu loads, so the next city starts in phase 0.
                Session.GraduationPhase = 0;
                MissionLogHooks.LogExit();
                GameFlow.LoadMenu(MenuStart.CareerSelect, false);
            }
            else
            {
                // The phase ends here too, so the radio is no longer ducked near an airport.
                Session.GraduationPhase = 0;
                Session.CareerFinished = true;
                CareerEvents.RaiseCareerFinished();
            }
        }
    }
}

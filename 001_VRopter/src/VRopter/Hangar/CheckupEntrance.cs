using StarterAssets;
using UnityEngine;
using VRopter.Career;
using VRopter.HelicopterControls;
using VRopter.Menus;
using VRopter.UI;
using VRopter.World;

namespace VRopter.Hangar
{
    /// <summary>
    /// The check-up terminal at the hangar. On foot there, with the active
    /// helicopter due a check-up, the player is told how to open it, and the key
    /// opens the checkup screen for that helicopter.
    /// </summary>
    public class CheckupEntrance : MonoBehaviour
    {
        private const string Hint = "Press Ctrl+C for a check-up";

        private GameObject player;
        private ThirdPersonController walker;
        private bool wasInReach;

        [RuntimeInitializeOnLoadMethod]
        private static void Install()
        {
            // Not on the title screen.
            if (GameFlow.InMenu)
                return;
            // Only one entrance is made, even if Install runs again.
            if (FindAnyObjectByType<CheckupEntrance>() == null)
            {
                var gameObject = new GameObject("Checkup Entrance");
                gameObject.AddComponent<CheckupEntrance>();
            }
        }

        private void Update()
        {
            if (CheckupMenu.IsOpen || HangarMenu.IsOpen || OptionsMenu.IsOpen
                || MartianScreen.IsOpen || CursorCapture.MenuOpen)
                return;
            // With no helicopters owned there is nothing to check up.
            if (Session.OwnedHelicopters == 0)
                return;

            // The player is found once and kept; it is looked up again only if the stored object
            // is gone.
            if (player == null)
            {
                player = GameObject.FindWithTag("Player");
                walker = player != null ? player.GetComponent<ThirdPersonController>() : null;
            }
            if (walker == null)
                return;

            var fleet = HelicopterFleet.Instance;
            var heli = fleet != null ? fleet.Active : null;
            bool onFoot = !walker.inVehicle && heli != null;

            // On foot at the hangar, with a helicopter the terminal has something
            // to offer.
            bool inReach = onFoot && fleet.IsAtHangar(player.transform.position)
                        && Hangar.Checkup.IsOffered(heli);
            // The hint shows once on stepping into reach, not on every frame; queued, so the hangar's hint does not replace it.
            if (inReach && !wasInReach)
                HudMessages.Enqueue(Hint);
            wasInReach = inReach;

            // The key opens the screen anywhere on foot, not only in reach, and does not wait for
            // IsOffered.
            if (!onFoot)
                return;
            if (!OriginalInput.Pressed(OriginalInput.Action.Checkup))
                return;

            CheckupMenu.Open(heli);
        }
    }
}

/*
 * Watches, on each frame while no menu or screen is open, whether the player is on foot at the
 * hangar, and opens the hangar menu on the hangar key. It finds the player by tag and keeps its
 * controller and input components, queues a hint once each time the player steps into reach, and
 * declines to open while any helicopter stands within three units of the player.
 */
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
    /// The hangar terminal: on foot at the hangar, press the key to open the
    /// hangar menu, as long as no helicopter stands right beside you.
    /// </summary>
    public class HangarEntrance : MonoBehaviour
    {
        private const float HelicopterReach = 3f;
        private const string Hint = "Press Ctrl+H to enter the hangar";

        private GameObject player;
        private ThirdPersonController walker;
        private StarterAssetsInputs input;
        private bool wasInReach;
        private bool warned;

        /// <summary>
        /// Runs once after the first scene loads and adds a single entrance object unless one is
        /// already in the scene.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        private static void Install()
        {
            // Not on the title screen.
            if (GameFlow.InMenu)
                return;
            if (FindAnyObjectByType<HangarEntrance>() == null)
            {
                var gameObject = new GameObject("Hangar Entrance");
                gameObject.AddComponent<HangarEntrance>();
            }
        }

        private void Update()
        {
            HelicopterFleet fleet = HelicopterFleet.Instance;
            if (fleet == null || HangarMenu.IsOpen || CheckupMenu.IsOpen
                || OptionsMenu.IsOpen || MartianScreen.IsOpen || CursorCapture.MenuOpen)
                return;

            // Looked up again on every frame that any of the three is missing, so a player that
            // appears later is picked up.
            if (player == null || walker == null || input == null)
            {
                player = GameObject.FindWithTag("Player");
                walker = player != null ? player.GetComponent<ThirdPersonController>() : null;
                input = player != null ? player.GetComponent<StarterAssetsInputs>() : null;
            }
            if (walker == null || input == null)
            {
                // The warning is logged only once, but the lookup above keeps retrying each frame.
                if (!warned)
                    Debug.LogWarning("HangarEntrance: no player with ThirdPersonController and StarterAssetsInputs");
                warned = true;
                return;
            }

            // On foot at the hangar.
            bool inReach = !walker.inVehicle && fleet.IsAtHangar(player.transform.position);
            // Edge test: the hint is queued only on the frame the player comes into reach, not on
            // every frame spent there.
            if (inReach && !wasInReach)
            {
                Debug.Log("HangarEntrance: in reach of the terminal");
                HudMessages.Enqueue(Hint);
            }
            wasInReach = inReach;

            bool hStruck = OriginalInput.Pressed(OriginalInput.Action.EnterHangar);
            // The key does nothing out of reach, and the helicopter check runs last since it walks
            // every helicopter.
            if (!inReach || !hStruck || HelicopterNearby(player.transform.position))
                return;

            Debug.Log("HangarEntrance: opening the hangar menu");
            HangarMenu.Open();
        }

        /// <summary>
        /// Whether a helicopter stands within reach of this spot; the hangar does
        /// not open with one that close.
        /// </summary>
        private static bool HelicopterNearby(Vector3 position)
        {
            foreach (HelicopterControl heli in HelicopterControl.All)
            {
                // Strict less-than: a helicopter exactly 3 units away does not block the hangar;
                // null entries are skipped.
                if (heli != null && Vector3.Distance(heli.transform.position, position) < HelicopterReach)
                    return true;
            }
            return false;
        }
    }
}

using StarterAssets;
using UnityEngine;
using UnityEngine.InputSystem;

namespace VRopter.UI
{
    /// Cursor ownership for the cockpit HUD. The player frees the cursor to
    /// click HUD controls; a lone Alt tap toggles it, and any open game menu
    /// frees it as well.
    public class CursorCapture : MonoBehaviour
    {
        private static int menuCount;
        private static bool released;

        public static bool MenuOpen => menuCount > 0;
        public static bool CursorFree => menuCount > 0 || released;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            // The account menu is its own level; never spawn a camera-
            // capturing component there.
            if (VRopter.Menus.GameFlow.InMenu) return;
            // Static state survives scene reloads, so it is cleared before any early return for an
            // existing instance.
            menuCount = 0;
            released = false;
            if (Object.FindAnyObjectByType<CursorCapture>() != null) return;
            new GameObject("Cursor Capture").AddComponent<CursorCapture>();
        }

        public static void Reset() { menuCount = 0; released = false; }

        public static void Menu(bool open)
        {
            bool before = MenuOpen;
            // Clamped at zero so an extra close cannot push the count negative and keep later
            // menus from opening.
            menuCount = Mathf.Max(0, menuCount + (open ? 1 : -1));
            Apply();
            // Nested menus only adjust the count; input switches only on the first open or last
            // close.
            if (before == MenuOpen) return;

            // A menu just opened or closed: gameplay input must follow. The
            // player's own PlayerInput is what routes keys to the controller,
            // so deactivate it for menus and reactivate on close.
            var player = GameObject.FindWithTag("Player");
            var input = player != null ? player.GetComponent<PlayerInput>() : null;
            if (input == null) return;
            if (MenuOpen) input.DeactivateInput();
            else input.ActivateInput();

            // Either way, drop any stick/button state left from the last frame.
            var assets = player.GetComponent<StarterAssetsInputs>();
            if (assets != null)
            {
                assets.move = Vector2.zero;
                assets.look = Vector2.zero;
                assets.jump = assets.crouch = assets.sprint = assets.interact = false;
                assets.yaw = 0f;
            }
        }

        public static void ToggleReleased()
        {
            released = !released;
            Apply();
        }

        private static void Apply()
        {
            // In the menu level the cursor stays free whatever the count or toggle says.
            bool free = CursorFree || VRopter.Menus.GameFlow.InMenu;
            Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = free;

            // ThirdPersonController reads cursorInputForLook in Update; with it
            // left true, a freed cursor still spun the camera.
            var player = GameObject.FindWithTag("Player");
            var inputs = player != null ? player.GetComponent<StarterAssetsInputs>() : null;
            if (inputs != null)
            {
                inputs.cursorInputForLook = !free;
                // Clears look delta already queued so the camera does not jump on lock or unlock.
                inputs.look = Vector2.zero;
            }
        }

        private void Update()
        {
            var keyboard = Keyboard.current;
            if (keyboard == null) return;

            // A tap on either Alt toggles the cursor; the tap is dropped when
            // any other key or a mouse button joins.
            bool altDown = keyboard.leftAltKey.isPressed || keyboard.rightAltKey.isPressed;
            bool altPress = keyboard.leftAltKey.wasPressedThisFrame || keyboard.rightAltKey.wasPressedThisFrame;
            bool altRelease = keyboard.leftAltKey.wasReleasedThisFrame || keyboard.rightAltKey.wasReleasedThisFrame;
            if (altPress) altCandidate = true;
            // Checked only while Alt is held, so Alt shortcuts such as Alt+Tab do not toggle the
            // cursor.
            if (altCandidate && altDown && OtherKeyPressed(keyboard)) altCandidate = false;
            // Both Alt keys must be up; releasing one while the other is held does not end the
            // tap.
            if (altRelease && !altDown)
            {
                // While a menu is open the tap is used up without changing the toggle.
                if (altCandidate && !MenuOpen) ToggleReleased();
                altCandidate = false;
            }
        }

        private static bool OtherKeyPressed(Keyboard keyboard)
        {
            foreach (var key in keyboard.allKeys)
                if (key != null && key != keyboard.leftAltKey && key != keyboard.rightAltKey
                    && key.wasPressedThisFrame) return true;
            var mouse = Mouse.current;
            return mouse != null && (mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame);
        }

        private bool altCandidate;
    }
}

// Stand-in for Unity's Input System PlayerInput component (UnityEngine.InputSystem): only what this project calls.
namespace UnityEngine.InputSystem
{
    public class PlayerInput : MonoBehaviour
    {
        // No input actions are read here, so switching them on and off changes nothing.
        public void ActivateInput() { }
        public void DeactivateInput() { }
    }
}

// Stand-in for Unity's Input System PlayerInput component (UnityEngine.InputSystem): only what this project calls.
namespace UnityEngine.InputSystem
{
    public class PlayerInput : MonoBehaviour
    {
        // The walker's inputs read the keyboard only while this is on.
        public bool inputIsActive { get; private set; } = true;
        public void ActivateInput() => inputIsActive = true;
        public void DeactivateInput() => inputIsActive = false;
    }
}

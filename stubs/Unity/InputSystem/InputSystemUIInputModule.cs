// Stand-in for Unity's Input System UI input module (UnityEngine.InputSystem.UI): only what this project calls.
namespace UnityEngine.InputSystem.UI
{
    // Only named by the code; the EventSystem stand-in routes the mouse itself.
    public class InputSystemUIInputModule : MonoBehaviour
    {
    }
}

// Stand-ins for the packages and assets the game names (Cinemachine, KWS water, the project's modified StarterAssets): plain holders of the fields the game uses; each section says what it stands in for.
using UnityEngine;

// Stand-in for Cinemachine 2.x: the brain only ever gets switched off and on.
namespace Cinemachine
{
    public class CinemachineBrain : MonoBehaviour
    {
    }
}

// Stand-in for the KWS water asset: settings are kept; no water is drawn.
namespace KWS
{
    public class WaterSystemScriptableData : ScriptableObject
    {
        public bool UseScreenSpaceReflection;
        public bool UseVolumetricLight;
        public bool UseCausticEffect;
    }

    public class WaterSystem : MonoBehaviour
    {
        [System.Flags]
        public enum WaterTab
        {
            Lighting = 1,
            Advanced = 2
        }

        public WaterSystemScriptableData Settings;

        public void ForceUpdateWaterSettings(WaterTab tabs)
        {
        }
    }
}

// Stand-in for the project's modified copy of Unity's Starter Assets sample (the third-person player):
// the input holder and the controller's vehicle flag the game reads and writes.
namespace StarterAssets
{
    public class StarterAssetsInputs : MonoBehaviour
    {
        public Vector2 move;
        public Vector2 look;
        public float yaw;
        public bool jump;
        public bool sprint;
        public bool crouch;
        public bool interact;
        public bool cursorInputForLook = true;
    }

    public class ThirdPersonController : MonoBehaviour
    {
        public bool inVehicle;
    }
}

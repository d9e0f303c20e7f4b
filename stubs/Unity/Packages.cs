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
// the walker's keys, stepping out of and back into the vehicle the game names, walking on flat ground, and its follow camera.
namespace StarterAssets
{
    using UnityEngine.InputSystem;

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

        PlayerInput input;

        void Update()
        {
            var keyboard = Keyboard.current;
            if (input == null) input = GetComponent<PlayerInput>();
            if (keyboard == null || input == null || !input.inputIsActive) return;
            bool Held(Key key) => keyboard[key].isPressed;
            move = new Vector2((Held(Key.D) ? 1f : 0f) - (Held(Key.A) ? 1f : 0f),
                (Held(Key.W) ? 1f : 0f) - (Held(Key.S) ? 1f : 0f));
            sprint = Held(Key.LeftShift);
            jump = Held(Key.Space);
            if (keyboard[Key.E].wasPressedThisFrame) interact = true;
        }
    }

    public class ThirdPersonController : MonoBehaviour
    {
        public bool inVehicle;
        // Set by the game: the vehicle to step out of and board, whether it may be left now, and
        // what boarding one and stepping out of one do.
        public System.Func<Transform> vehicle;
        public System.Func<bool> canStepOut;
        public System.Action<Transform> boarded, steppedOut;

        const float WalkSpeed = 2f, SprintSpeed = 5.335f, BoardReach = 6f, StepAside = 4f;

        void Update()
        {
            var inputs = GetComponent<StarterAssetsInputs>();
            if (inputs == null) return;
            Transform ride = vehicle?.Invoke();
            if (inputs.interact)
            {
                inputs.interact = false;
                if (ride != null && inVehicle && canStepOut != null && canStepOut())
                {
                    inVehicle = false;
                    Vector3 beside = ride.position + ride.rotation * Vector3.right * StepAside;
                    transform.position = new Vector3(beside.x, ride.position.y, beside.z);
                    steppedOut?.Invoke(ride);
                }
                else if (ride != null && !inVehicle && Vector3.Distance(transform.position, ride.position) <= BoardReach)
                {
                    inVehicle = true;
                    boarded?.Invoke(ride);
                }
            }
            var body = GetComponent<CharacterController>();
            if (inVehicle || body == null) return;
            Vector2 m = inputs.move.sqrMagnitude > 1f ? inputs.move.normalized : inputs.move;
            float speed = inputs.sprint ? SprintSpeed : WalkSpeed;
            body.Move(new Vector3(m.x, 0f, m.y) * (speed * Time.deltaTime));
        }

        // The sample's follow camera: while Cinemachine has the main camera back and the walker is on
        // foot, the camera stands behind and above the walker and looks at it.
        void LateUpdate()
        {
            Camera eye = Camera.main;
            var brain = eye != null ? eye.GetComponent<Cinemachine.CinemachineBrain>() : null;
            if (inVehicle || brain == null || !brain.enabled) return;
            eye.transform.position = transform.position + new Vector3(0f, 2.5f, -5f);
            eye.transform.LookAt(transform.position + Vector3.up * 1.5f);
        }
    }
}

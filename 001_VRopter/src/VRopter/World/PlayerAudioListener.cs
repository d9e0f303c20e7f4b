using UnityEngine;

namespace VRopter.World
{
    /// <summary>Where the player hears from: the object carrying this, else the main camera.</summary>
    public class PlayerAudioListener : MonoBehaviour
    {
        static PlayerAudioListener instance;

        public static Vector3 Position
        {
            get
            {
                if (instance != null) return instance.transform.position;
                Camera cam = Camera.main;
                return cam != null ? cam.transform.position : Vector3.zero;
            }
        }

        void Awake() => instance = this;

        void OnDestroy()
        {
            if (instance == this) instance = null;
        }
    }
}

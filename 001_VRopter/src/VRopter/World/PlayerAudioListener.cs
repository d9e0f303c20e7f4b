using UnityEngine;

namespace VRopter.World
{
    /// <summary>Where the player hears from: the main camera.</summary>
    public static class PlayerAudioListener
    {
        public static Vector3 Position
        {
            get
            {
                Camera cam = Camera.main;
                return cam != null ? cam.transform.position : Vector3.zero;
            }
        }
    }
}

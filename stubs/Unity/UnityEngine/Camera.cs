// Stand-in for Unity's Camera: keeps the values it is given and draws nothing; only the members this project calls.
using System.Linq;
using StandIn;

namespace UnityEngine
{
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraType cameraType { get; } = CameraType.Game;
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        /// <summary>
        /// Starts at a fixed 16:9 and never follows the screen, whereas Unity's camera takes its
        /// aspect from the screen until one is set.
        /// </summary>
        public float aspect { get; set; } = 16f / 9f;
        public RenderTexture targetTexture { get; set; }

        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main =>
            Engine.AllObjects.Where(g => g.activeInHierarchy && g.CompareTag("MainCamera"))
                .Select(g => g.GetComponent<Camera>()).FirstOrDefault(c => c != null && c.enabled);

        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            depth = other.depth;
            cullingMask = other.cullingMask;
            aspect = other.aspect;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }
    }
}

// Stand-in for Unity's Light and LineRenderer (UnityEngine): keep the values they are given and draw nothing; only the members this project calls.
namespace UnityEngine
{
    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2
    }

    public enum LightShadows
    {
        None,
        Hard,
        Soft
    }

    public enum LightUnit
    {
        Lumen,
        Candela,
        Lux
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public LightUnit lightUnit { get; set; } = LightUnit.Lumen;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public bool useColorTemperature { get; set; }
        public float colorTemperature { get; set; } = 6570f;
    }

    public class LineRenderer : Renderer
    {
        /// <summary>
        /// Both starting points are zero, unlike Unity's LineRenderer, which starts at (0,0,0) and
        /// (0,0,1).
        /// </summary>
        Vector3[] positions = new Vector3[2];

        public bool useWorldSpace { get; set; } = true;
        public int numCapVertices { get; set; }
        public float widthMultiplier { get; set; } = 1f;

        public int positionCount
        {
            get => positions.Length;
            set => System.Array.Resize(ref positions, System.Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => positions[index] = position;
    }
}

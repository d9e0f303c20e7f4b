// Stand-in for Unity's RenderTexture, GL and SystemInfo (UnityEngine): keeps the values it is given and draws nothing; only the members this project calls.
namespace UnityEngine
{
    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        ARGBHalf = 2
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        // Nothing lives on a GPU here, so there is nothing to create or release.
        public bool Create() => true;

        public void Release()
        {
        }
    }

    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f)
        {
        }
    }

    public static class SystemInfo
    {
        public static bool supportsRayTracing => false;
    }
}

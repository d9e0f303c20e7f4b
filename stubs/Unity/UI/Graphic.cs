// Stand-in for Unity's UI graphics (UnityEngine.UI: Graphic, Image, RawImage, RectMask2D) and
// Sprite (UnityEngine): they hold what they are given and draw nothing; only the members this project calls.
namespace UnityEngine
{
    public enum SpriteMeshType { FullRect, Tight }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight) =>
            new Sprite { texture = texture, rect = rect };
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>What the screen listing says this graphic shows.</summary>
        internal virtual string Describe() => GetType().Name;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }

        internal override string Describe() =>
            sprite == null ? "image (no sprite)"
                : $"image \"{(sprite.name.Length > 0 ? sprite.name : sprite.texture?.name)}\" {sprite.rect.width}x{sprite.rect.height}";
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }

        internal override string Describe() =>
            texture == null ? "raw image (no texture)" : $"raw image \"{texture.name}\" {texture.width}x{texture.height}";
    }

    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : MonoBehaviour
    {
    }
}

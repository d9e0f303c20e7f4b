/*
 * Loads the game's bmp artwork pages as Unity textures and hands out sprites cut from them in each
 * page's own pixel coordinates. Load looks a page up by lower-cased name, reads its size from the
 * header of the bmp in GameFiles.Bmp, takes the texture from a mod override when one exists and
 * otherwise decodes that bmp, and wraps both in an ArtPage that caches its sprites per rectangle.
 * DecodeBmp handles uncompressed 8, 24 and 32 bit files, with palette index 254 made clear.
 * Palette exposes the colors of dash5.bmp separately, all opaque.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace VRopter.UI
{
    // A page of the game's own artwork. In an 8 bit bmp palette index 254 is transparent and
    // every other index is opaque.
    public sealed class ArtPage
    {
        public readonly string name;
        public readonly Texture2D texture;
        public readonly int width;
        public readonly int height;

        /// <summary>
        /// Keyed by the requested rectangle, so asking twice for the same cut returns the same
        /// Sprite object.
        /// </summary>
        private readonly Dictionary<RectInt, Sprite> sprites = new Dictionary<RectInt, Sprite>();

        public ArtPage(string name, Texture2D texture, int width, int height)
        {
            this.name = name;
            this.texture = texture;
            this.width = width;
            this.height = height;
        }

        public Sprite Whole
        {
            get { return Sprite(0, 0, width, height); }
        }

        // A sub-rectangle in the original's coordinates (origin top-left).
        public Sprite Sprite(int x, int y, int w, int h)
        {
            RectInt key = new RectInt(x, y, w, h);
            Sprite sprite;
            if (sprites.TryGetValue(key, out sprite))
            {
                return sprite;
            }
            // width and height are the page size from its bmp header, which can be smaller than
            // the texture when a higher resolution replacement is loaded; the scale maps page
            // pixels onto texture pixels. A 320 by 200 page backed by a 640 by 400 png has a scale
            // of 2, so Sprite(10, 20, 30, 40) cuts x 20, y (200 - 20 - 40) * 2 = 280, 60 by 80.
            float scaleX = (float)texture.width / width;
            float scaleY = (float)texture.height / height;
            // Texture rows count up from the bottom, so the top-left y is flipped with height - y
            // - h.
            Rect r = new Rect(x * scaleX, (height - y - h) * scaleY, w * scaleX, h * scaleY);
            // Pivot (0, 1) is the sprite's top-left corner, matching the top-left origin of the
            // coordinates.
            sprite = UnityEngine.Sprite.Create(texture, r, new Vector2(0f, 1f), 100f);
            sprite.name = string.Format("{0} {1},{2} {3}x{4}", name, x, y, w, h);
            sprites[key] = sprite;
            return sprite;
        }
    }

    public static class OriginalArt
    {
        public const int TransparentIndex = 254;

        private static Color32[] palette;

        // Mods/bmp beside the game's data folder: a page found there wins over the original one.
        public static string ModFolder
        {
            get { return Path.Combine(Directory.GetParent(Application.dataPath).FullName, "Mods", "bmp"); }
        }

        private static string OriginalFolder
        {
            get { return GameFiles.Bmp; }
        }

        private static readonly Dictionary<string, ArtPage> cache = new Dictionary<string, ArtPage>();

        public static ArtPage Load(string name)
        {
            // Lower-casing makes the cache key and the file names independent of the caller's
            // case.
            name = name.ToLowerInvariant();
            ArtPage cached;
            if (cache.TryGetValue(name, out cached))
            {
                return cached;
            }
            string path = Path.Combine(OriginalFolder, name + ".bmp");
            // The size comes from the game folder's bmp even when a mod texture is used, so sprite
            // coordinates keep working against a replacement of any resolution.
            Vector2Int size = File.Exists(path) ? ReadBmpSize(File.ReadAllBytes(path)) : Vector2Int.zero;
            // When neither a mod file nor the game bmp yields a texture, it stays null and a
            // single clear pixel stands in.
            Texture2D texture = LoadOverride(name) ?? (File.Exists(path) ? DecodeBmp(File.ReadAllBytes(path)) : null);
            if (texture == null)
            {
                Debug.LogWarning("OriginalArt: " + name + ".bmp not found in " + OriginalFolder + " or " + ModFolder);
                texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                texture.SetPixel(0, 0, Color.clear);
                texture.Apply();
            }
            texture.name = name;
            texture.wrapMode = TextureWrapMode.Clamp;
            // Without a readable header size the texture's own size becomes the page size, so the
            // scale in ArtPage.Sprite is 1.
            int width = size.x > 0 ? size.x : texture.width;
            int height = size.y > 0 ? size.y : texture.height;
            // A higher resolution replacement from the mod folder wants smooth filtering when it is
            // scaled down; the extracted sheets stay sharp and blocky like the original.
            texture.filterMode = texture.width > width ? FilterMode.Bilinear : FilterMode.Point;
            ArtPage page = new ArtPage(name, texture, width, height);
            // A page is cached only if it has a header size or a texture larger than the 1 by 1
            // placeholder, so a missing page is looked for again on the next Load.
            if (size.x > 0 || texture.width > 1)
            {
                cache[name] = page;
            }
            return page;
        }

        // The 256 colors of dash5.bmp's palette; all clear, and not kept, while that file is missing.
        public static Color32[] Palette
        {
            get
            {
                if (palette != null)
                {
                    return palette;
                }
                Color32[] colors = new Color32[256];
                string path = Path.Combine(OriginalFolder, "dash5.bmp");
                if (!File.Exists(path))
                {
                    return colors;
                }
                byte[] data = File.ReadAllBytes(path);
                // The palette starts right after the 14 byte file header and the info header,
                // whose size is the int at byte 14; each entry is four bytes stored blue, green,
                // red, reserved.
                int offset = 14 + BitConverter.ToInt32(data, 14);
                // A short file stops the loop early and leaves the remaining entries clear.
                for (int i = 0; i < 256 && offset + i * 4 + 3 < data.Length; i++)
                {
                    int o = offset + i * 4;
                    // Every entry gets alpha 255, so unlike DecodeBmp's palette index 254 stays
                    // opaque here.
                    colors[i] = new Color32(data[o + 2], data[o + 1], data[o], 255);
                }
                palette = colors;
                return palette;
            }
        }

        public static Color PaletteColor(int index)
        {
            // The mask wraps any int into 0..255, so 257 reads entry 1 and -1 reads entry 255.
            return Palette[index & 255];
        }

        // Mods/bmp/<page>.png with alpha already drawn in and at any resolution, else
        // Mods/bmp/<page>.bmp decoded the same way the original folder is.
        private static Texture2D LoadOverride(string name)
        {
            string png = Path.Combine(ModFolder, name + ".png");
            if (File.Exists(png))
            {
                Texture2D hd = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // LoadImage resizes the 2 by 2 placeholder to the png's size; if it fails, the
                // warning is logged and the mod bmp is tried next.
                if (ImageConversion.LoadImage(hd, File.ReadAllBytes(png)))
                {
                    return hd;
                }
                Debug.LogWarning("OriginalArt: could not read " + png);
            }
            string bmp = Path.Combine(ModFolder, name + ".bmp");
            return File.Exists(bmp) ? DecodeBmp(File.ReadAllBytes(bmp)) : null;
        }

        // The width and height a bmp header gives, the height made positive.
        private static Vector2Int ReadBmpSize(byte[] data)
        {
            // 26 bytes cover the width at byte 18 and the height at byte 22; anything shorter or
            // without the BM signature gives zero, which Load treats as no size.
            if (data.Length < 26 || data[0] != 'B' || data[1] != 'M')
            {
                return Vector2Int.zero;
            }
            return new Vector2Int(BitConverter.ToInt32(data, 18), Mathf.Abs(BitConverter.ToInt32(data, 22)));
        }

        public static Texture2D DecodeBmp(byte[] data)
        {
            // 54 bytes is the 14 byte file header plus the 40 byte info header whose fields are
            // read below.
            if (data.Length < 54 || data[0] != 'B' || data[1] != 'M')
            {
                return null;
            }
            int dataOffset = BitConverter.ToInt32(data, 10);
            int infoHeaderSize = BitConverter.ToInt32(data, 14);
            int width = BitConverter.ToInt32(data, 18);
            int h = BitConverter.ToInt32(data, 22);
            int bpp = BitConverter.ToInt16(data, 28);
            int compression = BitConverter.ToInt32(data, 30);
            int colors = BitConverter.ToInt32(data, 46);
            bool bottomUp = h < 0;
            int height = Mathf.Abs(h);
            // Only uncompressed (0) or bitfields (3) data at 8, 24 or 32 bits per pixel is
            // decoded; anything else logs and returns null, which sends Load on to the next source
            // or to the clear placeholder.
            if (width <= 0 || height <= 0 || (compression != 0 && compression != 3) ||
                (bpp != 8 && bpp != 24 && bpp != 32))
            {
                Debug.LogWarning("OriginalArt: unsupported BMP (" + bpp + " bpp, compression " + compression + ")");
                return null;
            }

            Color32[] pal = null;
            if (bpp == 8)
            {
                pal = new Color32[256];
                // A color count of 0 in the header means all 256 entries.
                int count = colors > 0 ? colors : 256;
                int p = 14 + infoHeaderSize;
                for (int i = 0; i < count && i < 256; i++)
                {
                    pal[i] = new Color32(data[p + i * 4 + 2], data[p + i * 4 + 1], data[p + i * 4], 255);
                }
                // Set after the loop so index 254 is clear whatever the file's palette holds
                // there.
                pal[TransparentIndex] = new Color32(0, 0, 0, 0);
            }

            // Each row is padded to a multiple of 4 bytes: a 27 pixel wide 8 bit row takes (216 +
            // 31) / 32 * 4 = 28 bytes.
            int stride = (width * bpp + 31) / 32 * 4;
            Color32[] pixels = new Color32[width * height];
            for (int row = 0; row < height; row++)
            {
                // Texture row 0 is the bottom. A positive height file already stores its bottom
                // row first and is copied in order; a negative height file stores its top row
                // first and is read from its last row.
                int srcRow = bottomUp ? height - 1 - row : row;
                int o = dataOffset + srcRow * stride;
                for (int x = 0; x < width; x++)
                {
                    Color32 c;
                    if (bpp == 8)
                    {
                        c = pal[data[o + x]];
                    }
                    else if (bpp == 24)
                    {
                        // Pixels are stored blue, green, red, so the bytes are swapped into
                        // Color32's red, green, blue order.
                        c = new Color32(data[o + x * 3 + 2], data[o + x * 3 + 1], data[o + x * 3], 255);
                    }
                    else
                    {
                        c = new Color32(data[o + x * 4 + 2], data[o + x * 4 + 1], data[o + x * 4], data[o + x * 4 + 3]);
                    }
                    pixels[row * width + x] = c;
                }
            }
            // A 32 bit file whose alpha bytes are all zero is taken to carry no alpha and is made
            // fully opaque rather than invisible.
            if (bpp == 32 && Array.TrueForAll(pixels, p => p.a == 0))
            {
                for (int i = 0; i < pixels.Length; i++)
                {
                    pixels[i].a = 255;
                }
            }

            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            texture.SetPixels32(pixels);
            // No mipmaps are built and the pixels stay readable on the CPU.
            texture.Apply(false, false);
            return texture;
        }
    }
}

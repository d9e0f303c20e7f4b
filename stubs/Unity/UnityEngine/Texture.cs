// Stand-in for Unity's Texture, Texture2D and ImageConversion (UnityEngine): only the members this project calls.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
        RGFloat = 19
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp,
        Mirror,
        MirrorOnce
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public int mipmapCount { get; internal set; } = 1;
        public bool isReadable { get; internal set; } = true;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    // Mip 0 only, as raw bytes in the texture's format, rows bottom-up (row 0 is the bottom). The buffer
    // is pinned so that GetPixelData can hand out a live view of it.
    public class Texture2D : Texture
    {
        static Texture2D black;

        byte[] data;
        TextureFormat format;
        bool mipChain;

        public Texture2D(int width, int height)
            : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false)
        {
        }

        /// <summary>
        /// The linear flag is ignored here. Unity uses it to read the texture's data without sRGB
        /// conversion.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Reinitialize(width, height, textureFormat, mipChain);
        }

        public static Texture2D blackTexture
        {
            get
            {
                if (black == null)
                {
                    black = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "BlackTexture" };
                }
                return black;
            }
        }

        internal void Reinitialize(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            this.mipChain = mipChain;
            mipmapCount = mipChain ? 1 + (int)Math.Log2(Math.Max(width, height)) : 1;
            data = GC.AllocateArray<byte>(width * height * BytesPerPixel(textureFormat), pinned: true);
        }

        static int BytesPerPixel(TextureFormat f) => f == TextureFormat.RGB24 ? 3 : f == TextureFormat.RGFloat ? 8 : 4;

        public Color GetPixel(int x, int y) => GetColor(Index(x, y));

        public Color32[] GetPixels32()
        {
            Readable();
            var colors = new Color32[width * height];
            for (int i = 0; i < colors.Length; i++) colors[i] = Get32(i);
            return colors;
        }

        public void SetPixel(int x, int y, Color color) => SetColor(Index(x, y), color);

        public void SetPixels(Color[] colors)
        {
            Readable();
            Fits(colors.Length);
            for (int i = 0; i < width * height; i++) SetColor(i, colors[i]);
        }

        public void SetPixels32(Color32[] colors)
        {
            Readable();
            Fits(colors.Length);
            for (int i = 0; i < width * height; i++) Set32(i, colors[i]);
        }

        public unsafe NativeArray<T> GetPixelData<T>(int mipLevel) where T : struct
        {
            Readable();
            Mip(mipLevel);
            return new NativeArray<T>(data, Unsafe.AsPointer(ref data[0]), data.Length / Unsafe.SizeOf<T>());
        }

        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            Readable();
            Mip(mipLevel);
            ReadOnlySpan<byte> bytes = MemoryMarshal.AsBytes(data.AsSpan(sourceDataStartIndex));
            if (bytes.Length < this.data.Length)
            {
                throw new ArgumentException($"SetPixelData: {bytes.Length} bytes given, texture '{name}' needs {this.data.Length}.");
            }
            bytes.Slice(0, this.data.Length).CopyTo(this.data);
        }

        // Nothing is uploaded anywhere; the pixels stay where they are.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) isReadable = false;
        }

        internal byte[] EncodePng()
        {
            Readable();
            var rgba = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    Color32 c = Get32(y * width + x);
                    int o = ((height - 1 - y) * width + x) * 4;
                    rgba[o] = c.r;
                    rgba[o + 1] = c.g;
                    rgba[o + 2] = c.b;
                    rgba[o + 3] = c.a;
                }
            }
            using var stream = new MemoryStream();
            // The PNG here always has four channels. Unity's EncodeToPNG writes an RGB24 texture
            // without an alpha channel.
            new StbImageWriteSharp.ImageWriter().WritePng(rgba, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
            return stream.ToArray();
        }

        internal bool DecodeImage(byte[] bytes, bool markNonReadable)
        {
            StbImageSharp.ImageResult image;
            try
            {
                image = StbImageSharp.ImageResult.FromMemory(bytes, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            // Every decoded image becomes RGBA32 here, while Unity's LoadImage loads JPG data into
            // RGB24.
            Reinitialize(image.Width, image.Height, TextureFormat.RGBA32, mipChain);
            int row = image.Width * 4;
            for (int y = 0; y < image.Height; y++)
            {
                Array.Copy(image.Data, y * row, data, (image.Height - 1 - y) * row, row);
            }
            isReadable = !markNonReadable;
            return true;
        }

        void Readable()
        {
            if (!isReadable) throw new InvalidOperationException($"Texture '{name}' is not readable: its pixel data was released by Apply(makeNoLongerReadable: true).");
        }

        void Fits(int length)
        {
            if (length < width * height) throw new ArgumentException($"Texture '{name}': {length} pixels given, {width * height} needed.");
        }

        /// <summary>
        /// Here every mip level other than 0 throws, although mipmapCount can be above 1. Unity
        /// reads and writes pixel data at any level below mipmapCount.
        /// </summary>
        static void Mip(int mipLevel)
        {
            if (mipLevel != 0) throw new ArgumentException("Only mip level 0 holds pixel data in this stand-in.");
        }

        // Coordinates outside the texture wrap or clamp by its wrap mode.
        int Index(int x, int y)
        {
            Readable();
            return Wrap(y, height) * width + Wrap(x, width);
        }

        int Wrap(int v, int size) =>
            wrapMode == TextureWrapMode.Clamp ? Math.Clamp(v, 0, size - 1) : ((v % size) + size) % size;

        Color32 Get32(int i)
        {
            int o = i * BytesPerPixel(format);
            switch (format)
            {
                case TextureFormat.RGB24: return new Color32(data[o], data[o + 1], data[o + 2], 255);
                case TextureFormat.RGFloat: return GetColor(i);
                default: return new Color32(data[o], data[o + 1], data[o + 2], data[o + 3]);
            }
        }

        void Set32(int i, Color32 c)
        {
            int o = i * BytesPerPixel(format);
            switch (format)
            {
                case TextureFormat.RGFloat:
                    SetColor(i, c);
                    break;
                case TextureFormat.RGB24:
                    data[o] = c.r;
                    data[o + 1] = c.g;
                    data[o + 2] = c.b;
                    break;
                default:
                    data[o] = c.r;
                    data[o + 1] = c.g;
                    data[o + 2] = c.b;
                    data[o + 3] = c.a;
                    break;
            }
        }

        Color GetColor(int i)
        {
            if (format != TextureFormat.RGFloat) return Get32(i);
            return new Color(BitConverter.ToSingle(data, i * 8), BitConverter.ToSingle(data, i * 8 + 4), 0f, 1f);
        }

        void SetColor(int i, Color c)
        {
            if (format != TextureFormat.RGFloat)
            {
                Set32(i, c);
                return;
            }
            BitConverter.TryWriteBytes(data.AsSpan(i * 8), c.r);
            BitConverter.TryWriteBytes(data.AsSpan(i * 8 + 4), c.g);
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false) =>
            tex.DecodeImage(data, markNonReadable);

        public static byte[] EncodeToPNG(this Texture2D tex) => tex.EncodePng();
    }
}

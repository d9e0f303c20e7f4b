/*
 * Decodes the game's indexed bitmap files into palette-index images and caches them by path. It
 * then turns them into point-filtered textures and lit materials. Each 256x256 image is cut into
 * 64 cells of 32x32, each with its own texture and material; an image of any other size becomes a
 * single texture. CityTextureArray also uses CopyCell to fill its array slices.
 * LoadLorroliaBMPFile stores its results in Textures under the path. Dictionary.Add throws on a
 * repeated key, so it can run only once per path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using VRopter2K.MAX;

namespace VRopter2K.LorroliaBMP
{
    /// <summary>
    /// One decoded image: width*height palette indices with no row padding. fileRow counts rows in
    /// the order the file stores them.
    /// </summary>
    public class LorroliaImage
    {
        public int width;
        public int height;
        public byte[] indices; // Palette indices, row-major, width bytes per row

        public byte Index(int x, int fileRow) => indices[fileRow * width + x];
    }

    public static class MaxTextureLoader
    {
        // A 256x256 sheet is one 8x8 atlas of cells; anything else keeps its own texture and material.
        public const int AtlasSize = 256;
        public const int CellSize = 32;
        public const int CellsPerRow = AtlasSize / CellSize;

        /// <summary>
        /// File layout: the image count is at byte 8 and a directory count at byte 12, followed by
        /// directory entries of 12 bytes that are skipped. Each image starts with its width and
        /// height. Its pixel bytes follow 12 header bytes and a table of 4 bytes per row. For a
        /// 256x256 image at offset o, the pixels start at o + 12 + 1024, and the next image starts
        /// 65536 bytes after that.
        /// </summary>
        public static LorroliaImage[] DecodeImages(string filePath)
        {
            // The cached array is shared by every caller, so the images must not be changed in
            // place.
            if (Textures.images.TryGetValue(filePath, out var cached)) return cached;
            var bytes = File.ReadAllBytes(GameFiles.Bmp + '/' + filePath + ".bmp");
            int count = BitConverter.ToInt32(bytes, 8);
            int dirCount = BitConverter.ToInt32(bytes, 12);
            int offset = 16 + dirCount * 12;
            var images = new LorroliaImage[count];
            for (int i = 0; i < count; i++)
            {
                int width = BitConverter.ToInt32(bytes, offset);
                int height = BitConverter.ToInt32(bytes, offset + 4);
                int data = offset + 12 + height * 4;
                var image = new LorroliaImage { width = width, height = height, indices = new byte[width * height] };
                Buffer.BlockCopy(bytes, data, image.indices, 0, width * height);
                images[i] = image;
                offset = data + width * height;
            }
            Textures.images[filePath] = images;
            return images;
        }

        /// <summary>
        /// Returns a new 256-entry copy of MAX.colors, converted to Color32, on every call.
        /// </summary>
        public static Color32[] Palette32()
        {
            var palette = new Color32[256];
            for (int i = 0; i < 256; i++) palette[i] = MAX.MAX.colors[i];
            return palette;
        }

        // One 32x32 cell out to a row-major texture buffer, palette resolved, rows flipped.
        public static void CopyCell(LorroliaImage image, int cell, Color32[] palette, Color32[] dest)
        {
            // Cell n is in column n % 8 and band n / 8, so cell 9 starts at pixel 32 in row 32.
            // The row stride is image.width, and dest must hold at least 1024 entries.
            int left = cell % CellsPerRow * CellSize;
            int bottom = cell / CellsPerRow * CellSize;
            for (int r = 0; r < CellSize; r++)
            {
                int source = (bottom + r) * image.width + left;
                // The cell's first file row goes to the last buffer row, which Unity treats as the
                // top.
                int target = (CellSize - 1 - r) * CellSize;
                for (int c = 0; c < CellSize; c++) dest[target + c] = palette[image.indices[source + c]];
            }
        }

        /// <summary>
        /// Textures must not already hold an entry for filePath. The index into the returned list
        /// is the image index, which is how OBJX reaches Textures.materials["sim3d"][file][cell].
        /// </summary>
        public static List<Texture2D[]> LoadLorroliaBMPFile(string filePath)
        {
            var result = new List<Texture2D[]>();
            var materials = new List<Material[]>();
            var images = DecodeImages(filePath);
            var palette = Palette32();
            var pixels = new Color32[CellSize * CellSize];
            for (int f = 0; f < images.Length; f++)
            {
                var image = images[f];
                if (image.width == AtlasSize && image.height == AtlasSize)
                {
                    var frames = new Texture2D[CellsPerRow * CellsPerRow];
                    var mats = new Material[frames.Length];
                    for (int c = 0; c < frames.Length; c++)
                    {
                        CopyCell(image, c, palette, pixels);
                        // RGB24 drops alpha. Apply() also builds the mipmaps.
                        var tex = new Texture2D(CellSize, CellSize, TextureFormat.RGB24, true) { filterMode = FilterMode.Point };
                        tex.SetPixels32(pixels);
                        tex.Apply();
                        frames[c] = tex;
                        mats[c] = RuntimeMaterials.Lit(Color.white, tex);
                        // Material names are "image,cell" for atlas cells and "image,0" for whole
                        // images.
                        mats[c].name = $"{f},{c}";
                    }
                    result.Add(frames);
                    materials.Add(mats);
                    continue;
                }
                var imagePixels = new Color32[image.width * image.height];
                for (int row = 0; row < image.height; row++)
                {
                    int source = row * image.width;
                    // Whole images are flipped the same way, so file row 0 becomes the top row.
                    int target = (image.height - 1 - row) * image.width;
                    for (int c = 0; c < image.width; c++) imagePixels[target + c] = palette[image.indices[source + c]];
                }
                var texture = new Texture2D(image.width, image.height, TextureFormat.RGB24, true) { filterMode = FilterMode.Point };
                texture.SetPixels32(imagePixels);
                texture.Apply();
                result.Add(new Texture2D[] { texture });
                var material = RuntimeMaterials.Lit(Color.white, texture);
                material.name = f + "," + 0;
                materials.Add(new Material[] { material });
            }
            Textures.materials.Add(filePath, materials.ToArray());
            Textures.textures.Add(filePath, result.ToArray());
            return result;
        }
    }
}

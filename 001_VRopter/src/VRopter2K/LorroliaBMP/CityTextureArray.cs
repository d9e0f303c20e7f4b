/*
 * Build runs the first time Material is read and fills two 321-slice arrays from decoded bitmap
 * pages. The albedo array holds 320 page cells plus a white slice. The emission array stays black
 * except on pages that have a window mask. SliceFor and TerrainSlice turn a page and cell into the
 * slice index that OBJX stores in its styles. OBJX repeats the same rounding of cells into groups
 * of four. Values set before Build are kept in fields and pushed onto the material when it is
 * created. WriteSlice and ReadSlice return false until Build has run.
 */
using System;
using UnityEngine;

namespace VRopter2K.LorroliaBMP
{
    // The city atlas pages packed into one Texture2DArray, so city pieces draw through a single
    // material, plus a matching night emission array built from the dark pages through window masks.
    public static class CityTextureArray
    {
        /// <summary>
        /// Number of 32x32 cells in one 256x256 page: 8 rows of 8.
        /// </summary>
        private const int CellsPerPage = 64;

        /// <summary>
        /// Pages in slice order. Page index p owns slices p*64 to p*64+63, so page 39, at index 2,
        /// owns slices 128 to 191.
        /// </summary>
        private static readonly int[] pages = { 2, 20, 39, 40, 13 };
        /// <summary>
        /// Slice 320, just past the five pages. It is filled opaque white so flat-coloured faces
        /// can use the same array and be tinted.
        /// </summary>
        public static readonly int WhiteSlice = pages.Length * CellsPerPage;
        /// <summary>
        /// 321 slices per array: 320 page cells plus the white slice.
        /// </summary>
        private static readonly int SliceCount = WhiteSlice + 1;

        // Atlas page and the index of its dark variant in the night bitmap file.
        private static readonly (int page, int dark)[] nightPages = { (2, 1), (39, 2), (40, 3) };

        public static readonly int NightEmissionId = Shader.PropertyToID("_CityNightEmission");
        public static readonly int EmissionIntensityId = Shader.PropertyToID("_CityEmissionIntensity");
        public static readonly int WindowSmoothnessId = Shader.PropertyToID("_CityWindowSmoothness");
        public static readonly int WindowMetallicId = Shader.PropertyToID("_CityWindowMetallic");

        /// <summary>
        /// These three are kept so that values set before the material exists can be applied by
        /// Build.
        /// </summary>
        private static float emissionIntensity = 1f;
        private static float windowSmoothness = 0.97f;
        private static float windowMetallic = 0.5f;

        private static Material material;
        private static Texture2DArray albedo;
        private static Texture2DArray emission;
        private static float night;

        /// <summary>
        /// Selects which page 2 slice IsHiddenSlice reports. When set, it reports the screen slice.
        /// When clear, it reports the photo slice.
        /// </summary>
        public static bool PhotoRevealed;

        /// <summary>
        /// Built on the first read; every later read returns the same instance.
        /// </summary>
        public static Material Material
        {
            get
            {
                if (material == null)
                {
                    Build();
                }
                return material;
            }
        }

        /// <summary>
        /// Slice 0. Page 2 sits at index 0, and cell 0 is a single cell, so it is not rounded.
        /// </summary>
        public static int PhotoSlice => SliceFor(2, 0);

        /// <summary>
        /// Slice 1, because cell 1 of page 2 is also a single cell.
        /// </summary>
        public static int ScreenSlice => SliceFor(2, 1);

        /// <summary>
        /// Sets a global shader value, not a material property, so it works before Build and needs
        /// no material.
        /// </summary>
        public static void SetNight(float amount)
        {
            night = amount;
            Shader.SetGlobalFloat(NightEmissionId, night);
        }

        public static void SetEmissionIntensity(float intensity)
        {
            emissionIntensity = intensity;
            // Before Build the value is only stored. Build calls this setter again once the
            // material exists, and the same holds for the two setters below.
            if (material != null)
            {
                material.SetFloat(EmissionIntensityId, emissionIntensity);
            }
        }

        public static void SetWindowMetallic(float metallic)
        {
            windowMetallic = metallic;
            if (material != null)
            {
                material.SetFloat(WindowMetallicId, windowMetallic);
            }
        }

        public static void SetWindowSmoothness(float smoothness)
        {
            windowSmoothness = smoothness;
            if (material != null)
            {
                material.SetFloat(WindowSmoothnessId, windowSmoothness);
            }
        }

        /// <summary>
        /// Returns -1 when the page is not in pages or the cell is outside 0..63. Pages 39 and 40,
        /// and page 2 outside its single-cell ranges, round the cell down to a multiple of 4, so
        /// each group of four shares one slice. Example: SliceFor(39, 7) rounds 7 to 4 and gives
        /// 2*64+4 = 132. SliceFor(2, 9) keeps 9, since cells 8..11 are single cells.
        /// </summary>
        public static int SliceFor(int texFile, int texNum)
        {
            var page = Array.IndexOf(pages, texFile);
            if (page < 0 || texNum < 0 || texNum >= CellsPerPage)
            {
                return -1;
            }

            if (texFile == 2 && !IsPage2SingleCell(texNum))
            {
                texNum -= texNum % 4;
            }

            if (texFile == 39 || texFile == 40)
            {
                texNum -= texNum % 4;
            }

            return page * CellsPerPage + texNum;
        }

        /// <summary>
        /// Runs at subsystem registration, before the first scene loads. Each play session
        /// therefore starts with the photo slice hidden, even if static fields kept an old value.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetPhoto()
        {
            PhotoRevealed = false;
        }

        /// <summary>
        /// Exactly one slice counts as hidden at a time. Negative slices, which mean no array
        /// slice, are never hidden.
        /// </summary>
        public static bool IsHiddenSlice(int slice)
        {
            if (slice >= 0)
            {
                return slice == (PhotoRevealed ? ScreenSlice : PhotoSlice);
            }
            return false;
        }

        /// <summary>
        /// Page 2 cells 0-3, 8-11 and 32-35 each stand alone. Both SliceFor and OBJX round every
        /// other page 2 cell down to a multiple of 4.
        /// </summary>
        public static bool IsPage2SingleCell(int texNum)
        {
            return texNum <= 3 || (texNum >= 8 && texNum <= 11) || (texNum >= 32 && texNum <= 35);
        }

        /// <summary>
        /// Types 0..63 are cells of page 20, and types 64..127 are cells of page 13. Type 70 maps
        /// to cell 6 of page 13, which is slice 4*64+6 = 262. Larger or negative types give -1.
        /// </summary>
        public static int TerrainSlice(int type)
        {
            if (type >= CellsPerPage)
            {
                return SliceFor(13, type - CellsPerPage);
            }
            return SliceFor(20, type);
        }

        /// <summary>
        /// Copies one terrain cell into its own texture, reading the same sky images that Build
        /// uses for pages 20 and 13. type &amp; 63 picks the cell, so type 70 reads cell 6 of sky
        /// image 5. Apply(true, true) builds the mipmaps and drops the CPU copy.
        /// </summary>
        public static Texture2D TerrainCellTexture(int type)
        {
            var images = MaxTextureLoader.DecodeImages("sky");
            var image = type < CellsPerPage ? images[4] : images[5];
            var pixels = new Color32[MaxTextureLoader.CellSize * MaxTextureLoader.CellSize];
            MaxTextureLoader.CopyCell(image, type & (CellsPerPage - 1), MaxTextureLoader.Palette32(), pixels);

            var texture = new Texture2D(MaxTextureLoader.CellSize, MaxTextureLoader.CellSize, TextureFormat.RGBA32, true, false)
            {
                name = $"Terrain Cell {type:X2}",
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Repeat
            };
            texture.SetPixels32(pixels);
            texture.Apply(true, true);
            return texture;
        }

        private static void Build()
        {
            var sim3d = MaxTextureLoader.DecodeImages("sim3d");
            var sky = MaxTextureLoader.DecodeImages("sky");
            var skyDark = MaxTextureLoader.DecodeImages("skydark");
            var palette = MaxTextureLoader.Palette32();
            var cellPixels = MaxTextureLoader.CellSize * MaxTextureLoader.CellSize;
            var pixels = new Color32[cellPixels];

            albedo = NewArray("City Albedo");
            for (int p = 0; p < pages.Length; p++)
            {
                // Pages 20 and 13 come from sky images 4 and 5. The other pages are sim3d images
                // indexed by page number.
                var image = pages[p] == 20 ? sky[4] : pages[p] == 13 ? sky[5] : sim3d[pages[p]];
                for (int cell = 0; cell < CellsPerPage; cell++)
                {
                    MaxTextureLoader.CopyCell(image, cell, palette, pixels);
                    // The slice here is page index times 64 plus cell, the same formula SliceFor
                    // uses before rounding.
                    albedo.SetPixelData(pixels, 0, p * CellsPerPage + cell, 0);
                }
            }

            Fill(pixels, new Color32(255, 255, 255, 255));
            albedo.SetPixelData(pixels, 0, WhiteSlice, 0);
            // Builds the mipmaps and makes the array unreadable on the CPU. Any later change has
            // to go through GPU copies such as WriteSlice.
            albedo.Apply(true, true);

            emission = NewArray("City Night Emission");
            // Every slice starts transparent black. The white slice, pages without night data and
            // pages whose mask fails to load therefore emit nothing.
            Fill(pixels, new Color32(0, 0, 0, 0));
            for (int slice = 0; slice < SliceCount; slice++)
            {
                emission.SetPixelData(pixels, 0, slice, 0);
            }

            var masked = new Color32[cellPixels];
            foreach (var (page, dark) in nightPages)
            {
                // A missing or malformed mask leaves that page's slices black; the build goes on.
                var mask = LoadMask(page);
                if (mask == null)
                {
                    continue;
                }

                var image = skyDark[dark];
                // Every night page appears in pages, so this index is 0, 2 or 3.
                var pageIndex = Array.IndexOf(pages, page);
                for (int cell = 0; cell < CellsPerPage; cell++)
                {
                    MaxTextureLoader.CopyCell(image, cell, palette, pixels);
                    MaskCell(pixels, mask, cell, masked);
                    emission.SetPixelData(masked, 0, pageIndex * CellsPerPage + cell, 0);
                }
            }
            emission.Apply(true, true);

            // Instancing is enabled so that many renderers sharing this one material can be drawn
            // instanced.
            material = new Material(Resources.Load<Shader>("Shaders/CityAtlas"))
            {
                name = "City Atlas",
                enableInstancing = true
            };
            material.SetTexture("_BaseArray", albedo);
            material.SetTexture("_EmissionArray", emission);

            // Re-applies the stored values. The setters could only reach the material once it
            // existed, and that is now.
            SetNight(night);
            SetEmissionIntensity(emissionIntensity);
            SetWindowSmoothness(windowSmoothness);
            SetWindowMetallic(windowMetallic);
        }

        /// <summary>
        /// Copies every mip level of a texture into one albedo slice on the GPU.
        /// Graphics.CopyTexture needs the source to be 32x32, in a compatible format, with at least
        /// as many mips as the array. Returns false, without building anything, if Material has
        /// never been read.
        /// </summary>
        public static bool WriteSlice(int slice, Texture2D source)
        {
            if (albedo == null)
            {
                return false;
            }

            for (int mip = 0; mip < albedo.mipmapCount; mip++)
            {
                Graphics.CopyTexture(source, 0, mip, albedo, slice, mip);
            }
            return true;
        }

        /// <summary>
        /// Makes the same per-mip GPU copy in the other direction, into the mip levels of
        /// destination. The same size and format rules apply, and it also returns false before
        /// Build.
        /// </summary>
        public static bool ReadSlice(int slice, Texture2D destination)
        {
            if (albedo == null)
            {
                return false;
            }

            for (int mip = 0; mip < albedo.mipmapCount; mip++)
            {
                Graphics.CopyTexture(albedo, slice, mip, destination, 0, mip);
            }
            return true;
        }

        /// <summary>
        /// Both arrays share this layout: 32x32 with 321 slices, RGBA32 with mipmaps and sRGB.
        /// Point filtering and repeat wrap let UVs outside 0..1 tile the cell.
        /// </summary>
        private static Texture2DArray NewArray(string name)
        {
            return new Texture2DArray(MaxTextureLoader.CellSize, MaxTextureLoader.CellSize, SliceCount, TextureFormat.RGBA32, true, false)
            {
                name = name,
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Repeat
            };
        }

        private static void Fill(Color32[] pixels, Color32 color)
        {
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = color;
            }
        }

        /// <summary>
        /// Masks are loaded from Resources as NightWindows/night_page_NN_mask, with a two-digit
        /// page, for example night_page_02_mask. A missing file returns null without a message. An
        /// unreadable texture, or one that is not 256x256, logs an error and returns null.
        /// </summary>
        private static Color32[] LoadMask(int page)
        {
            var mask = Resources.Load<Texture2D>($"NightWindows/night_page_{page:00}_mask");
            if (mask == null)
            {
                return null;
            }

            if (!mask.isReadable || mask.width != MaxTextureLoader.AtlasSize || mask.height != MaxTextureLoader.AtlasSize)
            {
                Debug.LogError($"[CityTextureArray] {mask.name} must be a readable {MaxTextureLoader.AtlasSize}x{MaxTextureLoader.AtlasSize} texture.");
                return null;
            }

            // The whole page, row-major at 256 pixels per row, which is the stride MaskCell uses.
            return mask.GetPixels32();
        }

        /// <summary>
        /// The mask's red channel scales every colour channel and becomes the alpha, so the output
        /// is premultiplied. Example: a night pixel with r=200 under mask red 128 gives 200*128/255
        /// = 100, with alpha 128. A mask value of 0 makes the pixel transparent black.
        /// </summary>
        private static void MaskCell(Color32[] nightPixels, Color32[] mask, int cell, Color32[] dest)
        {
            var size = MaxTextureLoader.CellSize;
            var left = cell % MaxTextureLoader.CellsPerRow * size;
            var bottom = cell / MaxTextureLoader.CellsPerRow * size;
            for (int r = 0; r < size; r++)
            {
                var source = (bottom + r) * MaxTextureLoader.AtlasSize + left;
                // The target row is flipped exactly as CopyCell flips it. nightPixels[target + c]
                // is therefore the source pixel from row bottom + r, the same row the mask sample
                // is read from.
                var target = (size - 1 - r) * size;
                for (int c = 0; c < size; c++)
                {
                    var pixel = nightPixels[target + c];
                    int weight = mask[source + c].r;
                    dest[target + c] = new Color32(
                        (byte)(pixel.r * weight / 255),
                        (byte)(pixel.g * weight / 255),
                        (byte)(pixel.b * weight / 255),
                        (byte)weight);
                }
            }
        }
    }
}

/*
 * Builds a night glow map on the CPU and publishes it as global shader state. Apply runs per call:
 * it always sets the glow colour, then rebuilds at most once a second unless the spill settings
 * change. ReadWeights turns zone and building bytes into light and airport weights, and
 * ReadHeights samples terrain heights. Build blurs both weight layers into one field with MaxBlur,
 * and Upload packs that field with the heights into a two-channel float texture. Every array is
 * indexed x * Size + y.
 */
using UnityEngine;
using VRopter.Missions;

/// <summary>
/// Night-time ground glow from city and airport lights as one 256x256 map
/// over the world grid, uploaded as a global shader texture with its
/// scale/offset and colour.
/// </summary>
public static class NightGlow
{
    public const int Size = 256;

    const float CheckSeconds = 1f;
    /// <summary>
    /// Used to wrap tile coordinates, which works only because Size is a power of two.
    /// </summary>
    const int Mask = Size - 1;
    // Channels: r = blurred light weight, g = ground height.

    static Texture2D map;
    static readonly int MapId = Shader.PropertyToID("_VRopterNightGlow");
    static readonly int ScaleOffsetId = Shader.PropertyToID("_VRopterNightGlowST");
    static readonly int ColorId = Shader.PropertyToID("_VRopterNightGlowColor");

    static float[] zoneWeights, airportWeights, built, heights, pixels, pass;
    static float nextCheck;
    /// <summary>
    /// A value of -1 matches no spill setting, so the first Apply always counts the spill as
    /// changed.
    /// </summary>
    static float builtSpill = -1, builtAirportSpill = -1;
    static XBLD xbld;

    public struct Settings
    {
        /// <summary>Light weights of light and dense building zones, and the
        /// blur reach in tiles.</summary>
        public float lightWeight, denseWeight, spillTiles;
        /// <summary>Airport light weight and its own blur reach in tiles.</summary>
        public float airportWeight, airportSpillTiles;
        /// <summary>Passed to the shader in the colour's w component.</summary>
        public float fadeHeight;
    }

    /// <param name="lux">Illuminance that scales the glow colour.</param>
    public static void Apply(Settings settings, Color colour, float lux)
    {
        // Dividing the illuminance by π gives the radiance of a Lambertian surface lit at that
        // level. The fade height is floored at 0.01.
        Color c = colour.linear * (lux / Mathf.PI);
        Shader.SetGlobalVector(ColorId,
            new Vector4(c.r, c.g, c.b, Mathf.Max(0.01f, settings.fadeHeight)));

        // True at most once per CheckSeconds, and it gates the world lookup, the refresh of the
        // world data and the rebuild.
        bool check = Time.realtimeSinceStartup >= nextCheck;
        // The world data is looked up only on check ticks and kept once found.
        if (xbld == null && check)
        {
            xbld = MissionWorld.Xbld;
        }

        Transform grid = xbld != null ? xbld.Grid : null;
        if (grid == null || xbld.ZoneGrid == null)
        {
            if (check)
            {
                nextCheck = Time.realtimeSinceStartup + CheckSeconds;
            }
            // A black map makes the shader read zero glow until the world loads.
            Shader.SetGlobalTexture(MapId, Texture2D.blackTexture);
            return;
        }

        float s = grid.lossyScale.x;
        Vector3 o = grid.TransformPoint(Vector3.zero);
        float side = Size * s;
        // Maps world x and z to map UV as (p - o) / side. For example, with s = 2 and o.x = 100,
        // side is 512, so world x 356 gives u = (356 - 100) / 512 = 0.5.
        Shader.SetGlobalVector(ScaleOffsetId,
            new Vector4(1f / side, 1f / side, -o.x / side, -o.z / side));

        bool spillChanged = settings.spillTiles != builtSpill
            || settings.airportSpillTiles != builtAirportSpill;
        // This is the fast path: a map already exists, the spills have not changed and no check is
        // due.
        if (map != null && !spillChanged && !check)
        {
            Shader.SetGlobalTexture(MapId, map);
            return;
        }
        nextCheck = Time.realtimeSinceStartup + CheckSeconds;

        bool changedWeights = ReadWeights(settings);
        bool changedHeights = ReadHeights(grid);
        // When only the heights changed, the blur is skipped and the stored field is uploaded
        // again with the new heights.
        if (changedWeights || spillChanged || map == null)
        {
            Build(settings);
        }
        else if (changedHeights)
        {
            Upload();
        }
        Shader.SetGlobalTexture(MapId, map);
    }

    /// <summary>Zone codes 1..6 on tiles with byte 112..223 are lit: even
    /// codes dense, odd codes light. Zone code 8 is airport.</summary>
    static bool ReadWeights(Settings settings)
    {
        if (zoneWeights == null)
        {
            zoneWeights = new float[Size * Size];
            airportWeights = new float[Size * Size];
        }
        byte[,] zone = xbld.ZoneGrid, bytes = xbld.bytes;
        bool changed = false;
        // Only the first 128x128 tiles are read. Zone weights beyond them keep their zero from
        // allocation.
        for (int x = 0; x < 128; x++)
        {
            for (int y = 0; y < 128; y++)
            {
                float w = 0f, airport = 0f;
                // The zone code is the low 4 bits of the zone byte.
                int v = bytes[x, y], z = zone[x, y] & 15;
                if (z == 8)
                {
                    airport = settings.airportWeight;
                }
                else if (v >= XBLD.FirstBuilding && v < 224 && z >= 1 && z <= 6)
                {
                    // For example, zone 4 gives denseWeight and zone 3 gives lightWeight.
                    w = (z & 1) == 0 ? settings.denseWeight : settings.lightWeight;
                }
                changed |= Set(zoneWeights, x, y, w);
                changed |= Set(airportWeights, x, y, airport);
            }
        }
        // The airport cells outside the read quadrant are cleared on every call, because the
        // fallback block below can write anywhere on the wrapped grid.
        for (int x = 128; x < Size; x++)
        {
            for (int y = 0; y < Size; y++)
            {
                changed |= Set(airportWeights, x, y, 0f);
            }
        }
        for (int x = 0; x < 128; x++)
        {
            for (int y = 128; y < Size; y++)
            {
                changed |= Set(airportWeights, x, y, 0f);
            }
        }
        // Fallback airport: light the 4x4 tiles ending at its grid position.
        if (Airport.IsFallback(xbld.airportOrigin))
        {
            Vector2Int c = Airport.FileToGrid(xbld.airportOrigin.x, xbld.airportOrigin.y);
            // These loops cover the tiles from c - 3 to c on each axis. The & Mask wraps negative
            // coordinates, so c.x = 1 reaches x = -2, which becomes 254.
            for (int x = c.x - 3; x <= c.x; x++)
            {
                for (int y = c.y - 3; y <= c.y; y++)
                {
                    changed |= Set(airportWeights, x & Mask, y & Mask, settings.airportWeight);
                }
            }
        }

        return changed;
    }

    static bool ReadHeights(Transform grid)
    {
        XTER xter = MissionWorld.Xter;
        if (heights == null)
        {
            heights = new float[Size * Size];
        }
        // Without terrain the heights stay as they were, which is zero before any terrain has been
        // read.
        if (xter == null)
        {
            return false;
        }

        float yScale = grid.lossyScale.y;
        float ground = grid.position.y;
        bool changed = false;
        for (int x = 0; x < Size; x++)
        {
            for (int y = 0; y < Size; y++)
            {
                // World height is the grid's y position plus the surface height scaled by the
                // grid's y scale.
                changed |= Set(heights, x, y, ground + xter.SurfaceHeightAt(x, y) * yScale);
            }
        }
        return changed;
    }

    /// <summary>
    /// Writes one cell and reports whether it changed, using an exact float comparison, so
    /// rewriting the same value never triggers a rebuild.
    /// </summary>
    static bool Set(float[] weights, int x, int y, float w)
    {
        int i = x * Size + y;
        if (weights[i] == w)
        {
            return false;
        }

        weights[i] = w;
        return true;
    }

    static void Build(Settings settings)
    {
        // Records the spills built with, which the change test in Apply compares against.
        builtSpill = settings.spillTiles;
        builtAirportSpill = settings.airportSpillTiles;
        if (built == null)
        {
            built = new float[Size * Size];
            pass = new float[Size * Size];
        }
        // Cleared because MaxBlur only raises cells to a maximum. The zone and airport layers are
        // merged into this field by taking the larger value per cell.
        System.Array.Clear(built, 0, built.Length);
        MaxBlur(zoneWeights, settings.spillTiles);
        MaxBlur(airportWeights, settings.airportSpillTiles);
        Upload();
    }

    static void Upload()
    {
        if (map == null)
        {
            map = new Texture2D(Size, Size, TextureFormat.RGFloat, false, true)
            {
                name = "Night Glow",
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave,
            };
        }

        if (pixels == null)
        {
            // Two floats per texel, red for the blurred weight and green for the height, matching
            // the RGFloat layout.
            pixels = new float[Size * Size * 2];
        }
        for (int i = 0; i < Size * Size; i++)
        {
            pixels[2 * i] = built[i];
            pixels[2 * i + 1] = heights[i];
        }
        map.SetPixelData(pixels, 0);
        map.Apply(false);
    }

    /// <summary>Separable Gaussian blur of the weights with wrapping edges;
    /// each texel of the result keeps the maximum of the previous result,
    /// the unblurred weight and the blurred weight.</summary>
    static void MaxBlur(float[] weights, float spillTiles)
    {
        // The radius is the spill rounded up and sigma is half the spill. For example, a spill of
        // 3 gives radius 3 and sigma 1.5, raw taps of 1, 0.801, 0.411 and 0.135, and a sum of
        // 3.694, so the centre tap becomes 0.271. A spill of 0 gives the single tap [1], which
        // leaves the weights unchanged.
        int radius = Mathf.Max(0, Mathf.CeilToInt(spillTiles));
        float[] kernel = new float[radius + 1];
        float sigma = Mathf.Max(0.01f, spillTiles * 0.5f);
        float sum = 0f;
        for (int i = 0; i <= radius; i++)
        {
            kernel[i] = Mathf.Exp(-0.5f * i * i / (sigma * sigma));
            // Every tap except the centre is applied on both sides, so it is counted twice in the
            // normalising sum.
            sum += i == 0 ? kernel[i] : 2f * kernel[i];
        }
        for (int i = 0; i <= radius; i++)
        {
            kernel[i] /= sum;
        }

        for (int x = 0; x < Size; x++)
        {
            for (int y = 0; y < Size; y++)
            {
                float m = weights[x * Size + y] * kernel[0];
                for (int d = 1; d <= radius; d++)
                {
                    // The first pass runs along y. Since + binds tighter than &, (y ± d) is
                    // wrapped into 0..255.
                    m += (weights[x * Size + (y + d & Mask)]
                        + weights[x * Size + (y - d & Mask)]) * kernel[d];
                }
                pass[x * Size + y] = m;
            }
        }

        for (int x = 0; x < Size; x++)
        {
            for (int y = 0; y < Size; y++)
            {
                float m = pass[x * Size + y] * kernel[0];
                for (int d = 1; d <= radius; d++)
                {
                    // The second pass runs along x over the first pass's result, with the same
                    // wrapping.
                    m += (pass[(x + d & Mask) * Size + y]
                        + pass[(x - d & Mask) * Size + y]) * kernel[d];
                }
                int i = x * Size + y;
                // Keeping the unblurred weight stops the blur from dimming the lit tiles
                // themselves below their own value.
                built[i] = Mathf.Max(built[i], Mathf.Max(weights[i], m));
            }
        }
    }
}

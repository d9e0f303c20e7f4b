using UnityEngine;
using VRopter.Missions;

/// <summary>
/// Night-light light pollution around a world position.
/// Averages, over the 12x12 building tiles around it, each populated zone tile's lit-window weight
/// (bytes value 112-223; dense = even zone code) and a 2x-downsampled pollution sample,
/// then mixes them into a result clamped to 0-1.
/// Pollution index p = tile>>1.
/// Zero without the building and pollution grids (a non-city scene).
/// </summary>
public static class LightPollution
{
    public const int Window = 12;
    private const int WindowArea = 144; // Window * Window

    private static XBLD xbld = null;
    private static XPLT xplt = null;

    public static float Sample(float lightWeight, float denseWeight, float pollutionBias, float pollutionScale, Vector3 world)
    {
        // Lookups repeat on every call until the objects exist.
        if (xbld == null) xbld = Object.FindAnyObjectByType<XBLD>();
        if (xplt == null) xplt = Object.FindAnyObjectByType<XPLT>();
        if (xbld == null || xbld.ZoneGrid == null || xplt == null || MissionWorld.Grid == null)
            return 0f;
        MissionWorld.WorldToTile(world, out int ci, out int cj);
        byte[,] zone = xbld.ZoneGrid, bytes = xbld.bytes, pollution = xplt.pollution;
        // Offset 6 centres the 12-tile window: tiles ci-6 through ci+5.
        int i0 = ci - 6, j0 = cj - 6;
        float lit = 0f;
        float poll = 0f;
        for (int a = 0; a < Window; a++)
        {
            // Rows wrap around a 128-tile map, so the window near an edge samples the opposite
            // side.
            int i = Mod(i0 + a, 128);
            for (int b = 0; b < Window; b++)
            {
                int j = Mod(j0 + b, 128);
                // Pollution grid is half resolution; tiles 10 and 11 both read cell 5.
                poll += pollution[i >> 1, j >> 1];
                int v = bytes[i, j];
                if (v >= XBLD.FirstBuilding && v < 224)
                {
                    int code = zone[i, j] & 0xF;
                    if (code >= 1 && code <= 6)
                        lit += (code & 1) == 0 ? denseWeight : lightWeight;
                }
            }
        }
        lit /= WindowArea;
        poll = Mathf.Clamp01(poll / WindowArea / pollutionScale);
        // pollutionBias keeps lit windows counting when pollution is zero.
        return Mathf.Clamp01(lit * (pollutionBias + poll));
    }

    /// <summary>
    /// Non-negative remainder, so tiles left of or above the map wrap to the far edge: Mod(-3, 128)
    /// = 125.
    /// </summary>
    private static int Mod(int a, int n) => ((a % n) + n) % n;
}

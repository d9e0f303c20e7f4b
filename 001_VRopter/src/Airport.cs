using UnityEngine;

/// <summary>
/// The city's airport: a 4x4 block of airport zone, its origin in file coordinates. A city without
/// one gets the fallback block, just off the map.
/// </summary>
public static class Airport
{
    /// <summary> The fallback origin: its block lies past file corner (127, 127), off the map. </summary>
    public static readonly Vector2Int Fallback = new Vector2Int(128, 128);
    const int AirportZone = 8;

    /// <summary> Files store the tiles mirrored: file tile t is grid tile 127 - t. </summary>
    public static Vector2Int FileToGrid(int x, int y) => new Vector2Int(127 - x, 127 - y);

    /// <summary> True when a 4x4 block at the origin does not fit on the map. </summary>
    public static bool IsFallback(Vector2Int origin) => origin.x < 0 || origin.y < 0 || origin.x > 124 || origin.y > 124;

    /// <summary> The first 4x4 block of airport zone in file order, or Fallback. </summary>
    public static Vector2Int Find(byte[,] zoneGrid)
    {
        if (zoneGrid == null) return Fallback;
        for (int x = 0; x <= 124; x++)
            for (int y = 0; y <= 124; y++)
                if (IsAirportBlock(zoneGrid, x, y)) return new Vector2Int(x, y);
        return Fallback;
    }

    static bool IsAirportBlock(byte[,] zoneGrid, int x, int y)
    {
        for (int c = 0; c < 4; c++)
            for (int r = 0; r < 4; r++)
            {
                Vector2Int t = FileToGrid(x + c, y + r);
                if ((zoneGrid[t.x, t.y] & 15) != AirportZone) return false;
            }
        return true;
    }
}

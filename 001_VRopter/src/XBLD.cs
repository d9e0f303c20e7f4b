using UnityEngine;
using Privavik;

/// <summary> The city's buildings: one building, road or ground-feature byte per tile, compressed. </summary>
public class XBLD : IFFSection
{
    public const int Size = 128;
    /// <summary> World size of a tile: the grid's scale. </summary>
    public const float TileSize = 16f;
    /// <summary> Bytes from here up are buildings. </summary>
    const byte FirstBuilding = 112;
    /// <summary> Zone-grid corner bits: the file's top corner is the building's far corner on the grid. </summary>
    const byte TopCorner = 0x10, AnyCorner = 0xF0;

    public byte[,] bytes = new byte[Size, Size];
    /// <summary> The XZON chunk: the zone code in the low four bits, a building's corners in the high four. </summary>
    public byte[,] ZoneGrid;
    /// <summary> The airport's origin in file coordinates (see Airport). </summary>
    public Vector2Int airportOrigin = Airport.Fallback;
    public ALTM altm;
    public XBIT xbit;
    /// <summary> Tile x runs along local z, tile y along local x; a tile is one local unit. </summary>
    public Transform Grid;
    public Transform RoadsRoot;
    public Transform BuildingsRoot;

    private void Awake()
    {
        Grid = new GameObject("Grid").transform;
        Grid.SetParent(transform, false);
        Grid.localScale = Vector3.one * TileSize;
        RoadsRoot = new GameObject("Roads").transform;
        RoadsRoot.SetParent(Grid, false);
        BuildingsRoot = new GameObject("Buildings").transform;
        BuildingsRoot.SetParent(Grid, false);
    }

    public override void ParseData(int length)
    {
        bytes = ReadTiles(ReadCompressed(length), Size);
    }

    /// <summary> Roads (29..43), roads under power lines (67, 68), highway crossings (73..80), highways and on-ramps (93..111). </summary>
    public bool IsRoad(byte b) => (b >= 29 && b <= 43) || b == 67 || b == 68 || (b >= 73 && b <= 80) || (b >= 93 && b <= 111);

    /// <summary> Road bridges (81..89) and rail bridges (90..92). </summary>
    public bool IsBridge(byte b) => b >= 81 && b <= 92;

    /// <summary>
    /// The anchor of the building covering a tile: its far corner (highest x and y), from which the
    /// footprint, at most 4x4, reaches back. False off the map and on tiles without a building.
    /// </summary>
    public bool TryGetBuildingAt(int x, int y, out Vector2Int anchor)
    {
        anchor = new Vector2Int(x, y);
        if (x < 0 || x >= Size || y < 0 || y >= Size || bytes[x, y] < FirstBuilding) return false;
        // Without zone data no corners are known, so each tile stands alone.
        if (ZoneGrid == null) return true;
        byte b = bytes[x, y];
        for (int ax = x; ax < Mathf.Min(x + 4, Size); ax++)
        {
            for (int ay = y; ay < Mathf.Min(y + 4, Size); ay++)
            {
                if (bytes[ax, ay] != b || (ZoneGrid[ax, ay] & TopCorner) == 0) continue;
                // A neighbour of the same kind can have its anchor nearby too; only one whose
                // footprint reaches back to the tile counts.
                int size = Footprint(ax, ay);
                if (ax - x < size && ay - y < size)
                {
                    anchor = new Vector2Int(ax, ay);
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary> A building's side: the tiles back along x from its anchor to its next corner. </summary>
    int Footprint(int ax, int ay)
    {
        if ((ZoneGrid[ax, ay] & AnyCorner) == AnyCorner) return 1;
        for (int size = 2; size <= 4 && ax - size + 1 >= 0; size++)
        {
            if ((ZoneGrid[ax - size + 1, ay] & AnyCorner) != 0) return size;
        }
        return 1;
    }

    /// <summary> Whether a tile lies in the airport's block; the world repeats every 256 tiles. </summary>
    public bool IsAirportBlockTile(int x, int y)
    {
        Vector2Int end = Airport.FileToGrid(airportOrigin.x, airportOrigin.y);
        return ((end.x - x) & 255) <= 3 && ((end.y - y) & 255) <= 3;
    }
}

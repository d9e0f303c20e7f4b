using UnityEngine;
using Privavik;

/// <summary> The city's terrain: one slope-and-water byte per tile. </summary>
public class XTER : IFFSection
{
    public byte[,] data = new byte[128, 128];

    public override void ParseData(int length)
    {
        data = ReadTiles(ReadCompressed(length), 128);
    }

    /// <summary>
    /// The game's ground type from the terrain byte: 0 a stream or canal, 5 open water (under or at
    /// the water's surface), 16..31 dry land and 32..47 shore, each by its slope. Below 10 is water.
    /// Off the map the nearest edge tile answers.
    /// </summary>
    public byte GroundTypeAt(int x, int y)
    {
        byte t = data[Clamp(x), Clamp(y)];
        switch (t >> 4)
        {
            case 0: return (byte)(16 + t);
            case 1: case 3: return 5;
            case 2: return t;
            case 4: return 0;
            default: return 16;
        }
    }

    /// <summary> The surface height in grid-local units, from the ALTM section beside this one. </summary>
    public float SurfaceHeightAt(int x, int y)
    {
        ALTM altm = GetComponent<ALTM>();
        return altm != null ? altm.trueHeight[Clamp(x), Clamp(y)] : 0f;
    }

    /// <summary> The surface height in sim units (64 to a tile). </summary>
    public int HeightSampleAt(int x, int y) => Mathf.RoundToInt(SurfaceHeightAt(x, y) * 64f);

    /// <summary>
    /// The ground straight above or below a world point, as a hit on the terrain's heightfield (a
    /// flat ground per tile; no collider). False off the map or without the city's grid.
    /// </summary>
    public bool RaycastGround(Vector3 world, out RaycastHit hit)
    {
        hit = default;
        XBLD xbld = GetComponent<XBLD>();
        Transform grid = xbld != null ? xbld.Grid : null;
        if (grid == null) return false;
        Vector3 local = grid.InverseTransformPoint(world);
        int x = Mathf.FloorToInt(local.z), y = Mathf.FloorToInt(local.x);
        if (x != Clamp(x) || y != Clamp(y)) return false;
        hit.point = grid.TransformPoint(new Vector3(local.x, SurfaceHeightAt(x, y), local.z));
        hit.normal = grid.up;
        hit.distance = Vector3.Distance(world, hit.point);
        return true;
    }

    static int Clamp(int t) => Mathf.Clamp(t, 0, 127);
}

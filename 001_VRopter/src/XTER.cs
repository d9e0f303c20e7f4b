using UnityEngine;
using UnityEngine.Rendering;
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

    /// <summary> The ground's collider: one flat face per tile at its height, under this object. </summary>
    MeshCollider ground;

    void Start() => BuildGround();

    /// <summary>
    /// The terrain's collider, so people, crews and the walker find the ground by raycasts: every
    /// tile a face at its ALTM height, facing up. Callers tell it from the city's chunks by its
    /// being under this object. Built once the grid exists.
    /// </summary>
    void BuildGround()
    {
        XBLD xbld = GetComponent<XBLD>();
        Transform grid = xbld != null ? xbld.Grid : null;
        if (grid == null || ground != null) return;
        var vertices = new Vector3[128 * 128 * 4];
        var triangles = new int[128 * 128 * 6];
        for (int x = 0, v = 0, t = 0; x < 128; x++)
            for (int y = 0; y < 128; y++, v += 4, t += 6)
            {
                float h = SurfaceHeightAt(x, y);
                // Tile x runs along the grid's local z and tile y along its local x.
                for (int corner = 0; corner < 4; corner++)
                    vertices[v + corner] = transform.InverseTransformPoint(grid.TransformPoint(new Vector3(y + (corner & 1), h, x + (corner >> 1))));
                // Wound so the faces look up.
                triangles[t] = v; triangles[t + 1] = v + 2; triangles[t + 2] = v + 1;
                triangles[t + 3] = v + 1; triangles[t + 4] = v + 2; triangles[t + 5] = v + 3;
            }
        var mesh = new Mesh { name = "Terrain ground", indexFormat = IndexFormat.UInt32, vertices = vertices, triangles = triangles };
        var go = new GameObject("Terrain ground");
        go.transform.SetParent(transform, false);
        ground = go.AddComponent<MeshCollider>();
        ground.sharedMesh = mesh;
    }

    /// <summary>
    /// The ground straight above or below a world point, as a hit on the terrain's heightfield (a
    /// flat ground per tile, as its collider is). False off the map or without the city's grid.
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

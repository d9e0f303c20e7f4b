using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Privavik;
using VRopter.World;
using VRopter2K.MAX;

/// <summary>
/// The city's buildings: one building, road or ground-feature byte per tile, compressed; and the
/// city's 3D objects built from them, in chunks of merged models.
/// </summary>
public class XBLD : IFFSection
{
    public const int Size = 128;
    /// <summary> World size of a tile: the grid's scale. </summary>
    public const float TileSize = 16f;
    /// <summary> Bytes from here up are buildings. </summary>
    public const byte FirstBuilding = 112;
    /// <summary> Trees, which burn as buildings do and leave a burnt tree, each alone on its tile (FireSystem). </summary>
    const byte FirstTree = 6, LastTree = 12;
    /// <summary> Zone-grid corner bits: the file's top corner is the building's far corner on the grid. </summary>
    const byte TopCorner = 0x10, AnyCorner = 0xF0;
    /// <summary> The model every building byte takes from an object file without one per byte. </summary>
    const string GenericBuilding = "BLDG";
    const int ChunkTiles = MeshUtil.CityChunkTiles, Chunks = Size / ChunkTiles;

    /// <summary> The model standing at a tile: on a building's anchor tile, or on a tile of its own. </summary>
    public struct Placement
    {
        public bool exists;
        /// <summary> The model's index in the object file (MAX.objectIndiceNames). </summary>
        public int model;
        public int tileByte;
        /// <summary> Grid-local: the middle of the footprint, at the anchor tile's ground height. </summary>
        public Vector3 localPosition;
        /// <summary> World units per model unit. </summary>
        public float scale;
        /// <summary> Degrees about the grid's up axis. </summary>
        public float yaw;
    }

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
    public Placement[,] placements = new Placement[Size, Size];

    /// <summary> Each chunk's object under RoadsRoot and under BuildingsRoot; null where it holds nothing. </summary>
    readonly GameObject[,] roadChunks = new GameObject[Chunks, Chunks], buildingChunks = new GameObject[Chunks, Chunks];
    bool built;

    private void Awake()
    {
        // A root of its own, not under the sections' object: callers tell the terrain's colliders
        // by their being under XTER's transform, and the city's chunks must not count as terrain.
        Grid = new GameObject("Grid").transform;
        Grid.localScale = Vector3.one * TileSize;
        RoadsRoot = new GameObject("Roads").transform;
        RoadsRoot.SetParent(Grid, false);
        BuildingsRoot = new GameObject("Buildings").transform;
        BuildingsRoot.SetParent(Grid, false);
    }

    private void Start()
    {
        if (!built) BuildWorld();
    }

    private void OnDestroy()
    {
        if (Grid != null) Destroy(Grid.gameObject);
    }

    public override void ParseData(int length)
    {
        bytes = ReadTiles(ReadCompressed(length), Size);
    }

    /// <summary>
    /// Places the models and builds every chunk, loading the object file first when it is there
    /// and not loaded yet. Called once the city is read; Start does it when nobody has.
    /// </summary>
    public void BuildWorld()
    {
        built = true;
        if (MAX.objectIndiceNames.Length == 0 && File.Exists(Path.Combine(GameFiles.X, MAX.ObjectFile))) MAX.Load();
        Place();
        for (int cx = 0; cx < Chunks; cx++)
            for (int cy = 0; cy < Chunks; cy++) BuildChunk(cx, cy);
    }

    /// <summary>
    /// The model of a tile byte: an object file with a record for every byte holds them in byte
    /// order, so record b is byte b's model; a shorter one (the stand-in's) gives every building byte
    /// its one generic building. -1 for a byte without a model.
    /// </summary>
    public static int ModelFor(byte b)
    {
        string[] names = MAX.objectIndiceNames;
        if (names.Length > byte.MaxValue) return b == 0 ? -1 : b;
        return b >= FirstBuilding ? Array.IndexOf(names, GenericBuilding) : -1;
    }

    public bool HasObject(int x, int y) => SimSpace.OnMap(x, y) && placements[x, y].exists;

    /// <summary> Where the object at a tile stands, in world space. </summary>
    public Vector3 GetObjectPosition(int x, int y) => Grid.TransformPoint(placements[x, y].localPosition);

    /// <summary> From the model's space to the grid's (and so to RoadsRoot's and BuildingsRoot's). </summary>
    public Matrix4x4 PlacementMatrix(Placement p)
    {
        return Matrix4x4.TRS(p.localPosition, Quaternion.Euler(0f, p.yaw, 0f), Vector3.one * (p.scale / Grid.lossyScale.x));
    }

    /// <summary> The middle of the airport's 4x4 block on the ground, in world space. </summary>
    public Vector3 TerminalWorldPosition()
    {
        Vector2Int end = Airport.FileToGrid(airportOrigin.x, airportOrigin.y);
        int x = Mathf.Clamp(end.x - 1, 0, Size - 1), y = Mathf.Clamp(end.y - 1, 0, Size - 1);
        return Grid.TransformPoint(new Vector3(end.y - 1f, altm != null ? altm.trueHeight[x, y] : 0f, end.x - 1f));
    }

    /// <summary>
    /// Clears the building anchored at a tile: its tiles become bare ground and its model leaves
    /// the chunk, which is built again.
    /// </summary>
    public void RemoveBuilding(int ax, int ay)
    {
        if (!SimSpace.OnMap(ax, ay)) return;
        byte b = bytes[ax, ay];
        int size = b >= FirstBuilding && ZoneGrid != null ? Footprint(ax, ay) : 1;
        for (int x = Mathf.Max(0, ax - size + 1); x <= ax; x++)
            for (int y = Mathf.Max(0, ay - size + 1); y <= ay; y++)
                if (bytes[x, y] == b) bytes[x, y] = 0;
        placements[ax, ay] = default;
        BuildChunk(ax / ChunkTiles, ay / ChunkTiles);
    }

    /// <summary> Builds again the chunks holding a model drawn with either texture-array slice. </summary>
    public void RebuildChunksUsingSlice(int newSlice, int oldSlice)
    {
        for (int cx = 0; cx < Chunks; cx++)
            for (int cy = 0; cy < Chunks; cy++)
                if (UsesSlice(cx, cy, newSlice) || UsesSlice(cx, cy, oldSlice)) BuildChunk(cx, cy);
    }

    bool UsesSlice(int cx, int cy, int slice)
    {
        for (int x = cx * ChunkTiles; x < (cx + 1) * ChunkTiles; x++)
            for (int y = cy * ChunkTiles; y < (cy + 1) * ChunkTiles; y++)
            {
                MAX.MeshAndMaterials m = ModelOf(placements[x, y]);
                if (m != null && m.styles != null && Array.Exists(m.styles, s => s.slice == slice)) return true;
            }
        return false;
    }

    static MAX.MeshAndMaterials ModelOf(Placement p)
    {
        return p.exists && MAX.objectsDict.TryGetValue(MAX.objectIndiceNames[p.model], out MAX.MeshAndMaterials m) ? m : null;
    }

    /// <summary>
    /// A placement at each building's anchor and at every other tile whose byte has a model, in
    /// the middle of its footprint, which reaches back toward lower x and y.
    /// </summary>
    void Place()
    {
        placements = new Placement[Size, Size];
        for (int x = 0; x < Size; x++)
        {
            for (int y = 0; y < Size; y++)
            {
                byte b = bytes[x, y];
                int size = 1;
                if (b >= FirstBuilding)
                {
                    if (!TryGetBuildingAt(x, y, out Vector2Int anchor) || anchor.x != x || anchor.y != y) continue;
                    if (ZoneGrid != null) size = Footprint(x, y);
                }
                int model = ModelFor(b);
                if (MAX.GetMesh(model) == null) continue;
                float back = 1f - size * 0.5f;
                placements[x, y] = new Placement
                {
                    exists = true, model = model, tileByte = b, scale = 1f,
                    localPosition = new Vector3(y + back, altm != null ? altm.trueHeight[x, y] : 0f, x + back),
                };
            }
        }
    }

    /// <summary> Roads, rails, tunnels, crossings, bridges and highways (29..111) go under RoadsRoot. </summary>
    static bool IsTransport(int b) => b >= 29 && b < FirstBuilding;

    void BuildChunk(int cx, int cy)
    {
        BuildChunk(RoadsRoot, roadChunks, cx, cy, true);
        BuildChunk(BuildingsRoot, buildingChunks, cx, cy, false);
    }

    /// <summary>
    /// One chunk of one root: its models merged into one mesh, with a mesh collider of the same
    /// shape, and the smoke plumes of their smoke markers. A chunk built again is a new object, so
    /// the old one's plumes go with it.
    /// </summary>
    void BuildChunk(Transform root, GameObject[,] chunks, int cx, int cy, bool roads)
    {
        GameObject old = chunks[cx, cy];
        if (old != null)
        {
            Destroy(old.GetComponent<MeshFilter>().sharedMesh);
            Destroy(old);
        }
        chunks[cx, cy] = null;

        var instances = new List<MeshUtil.MeshInstance>();
        var smoke = new List<(Vector3 local, int cls, int tileByte)>();
        for (int x = cx * ChunkTiles; x < (cx + 1) * ChunkTiles; x++)
        {
            for (int y = cy * ChunkTiles; y < (cy + 1) * ChunkTiles; y++)
            {
                Placement p = placements[x, y];
                MAX.MeshAndMaterials m = ModelOf(p);
                if (m == null || IsTransport(p.tileByte) != roads) continue;
                Matrix4x4 matrix = PlacementMatrix(p);
                instances.Add(new MeshUtil.MeshInstance { mesh = m.mesh, materials = m.materials, styles = m.styles, matrix = matrix });
                for (int i = 0; m.smokeVertices != null && i < m.smokeVertices.Length; i++)
                    smoke.Add((matrix.MultiplyPoint3x4(m.smokeVertices[i]), m.smokeClasses[i], p.tileByte));
            }
        }
        if (instances.Count == 0) return;

        var mesh = new Mesh { name = $"{root.name} {cx},{cy}" };
        var materials = new List<Material>();
        MeshUtil.BuildCombinedMesh(instances, mesh, materials);
        var chunk = new GameObject(mesh.name, typeof(MeshFilter), typeof(MeshRenderer), typeof(MeshCollider));
        chunk.transform.SetParent(root, false);
        chunk.GetComponent<MeshFilter>().sharedMesh = mesh;
        chunk.GetComponent<MeshRenderer>().sharedMaterials = materials.ToArray();
        chunk.GetComponent<MeshCollider>().sharedMesh = mesh;
        foreach (var (local, cls, tileByte) in smoke) BuildingSmoke.Add(chunk.transform, local, cls, tileByte);
        chunks[cx, cy] = chunk;
    }

    /// <summary> Roads (29..43), roads under power lines (67, 68), highway crossings (73..80), highways and on-ramps (93..111). </summary>
    public bool IsRoad(byte b) => (b >= 29 && b <= 43) || b == 67 || b == 68 || (b >= 73 && b <= 80) || (b >= 93 && b <= 111);

    /// <summary> Road bridges (81..89) and rail bridges (90..92). </summary>
    public bool IsBridge(byte b) => b >= 81 && b <= 92;

    /// <summary>
    /// The anchor of the building covering a tile: its far corner (highest x and y), from which the
    /// footprint, at most 4x4, reaches back; a tree is its own anchor. False off the map and on
    /// tiles without a building or a tree.
    /// </summary>
    public bool TryGetBuildingAt(int x, int y, out Vector2Int anchor)
    {
        anchor = new Vector2Int(x, y);
        if (!SimSpace.OnMap(x, y)) return false;
        if (bytes[x, y] < FirstBuilding) return bytes[x, y] >= FirstTree && bytes[x, y] <= LastTree;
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

using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using VRopter.Menus;
using VRopter.Missions;

/// <summary>
/// The world repeats every 256 tiles, as the people's ring and the night-glow map do. This gives the
/// size of one copy (Period), its centre (the city's centre) and how far the terrain reaches from it,
/// and puts the GhostCameraStack, which draws the neighbouring copies, on the main camera.
/// </summary>
public class WorldWrap : MonoBehaviour
{
    const int PeriodTiles = 256;

    public static WorldWrap Instance { get; private set; }

    /// <summary>A city grid is loaded, so the values below hold.</summary>
    public bool Ready { get; private set; }
    public Vector3 Centre { get; private set; }
    /// <summary>World size of one copy of the map.</summary>
    public float Period { get; private set; }
    /// <summary>The terrain fills its own copy, out to the half-period seam.</summary>
    public float TerrainExtent => Period * 0.5f;

    /// <summary>Made after every scene load outside the menu.</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Install()
    {
        if (GameFlow.InMenu || Instance != null) return;
        new GameObject("World Wrap").AddComponent<WorldWrap>();
    }

    void Awake() => Instance = this;

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    void Update()
    {
        Transform grid = MissionWorld.Grid;
        Ready = grid != null;
        if (!Ready) return;
        Period = PeriodTiles * grid.lossyScale.x;
        // Tile x runs along local z and tile y along local x; the centre is the same on both.
        Centre = grid.TransformPoint(new Vector3(XBLD.Size * 0.5f, 0f, XBLD.Size * 0.5f));

        Camera main = Camera.main;
        if (main == null || main.GetComponent<GhostCameraStack>() != null) return;
        // The stack copies the main camera's HDRP data to its ghosts, so the camera needs it.
        if (main.GetComponent<HDAdditionalCameraData>() == null) main.gameObject.AddComponent<HDAdditionalCameraData>();
        main.gameObject.AddComponent<GhostCameraStack>();
    }
}

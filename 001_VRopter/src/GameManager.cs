using UnityEngine;
using VRopter.Core;
using VRopter.Fire;
using VRopter.World;
using VRopter.World.Vehicles;

/// <summary>
/// The scene's tuning values: the water surface, the helicopter's tools and the buildings' smoke. The defaults are the
/// ones the code falls back to when there is no game manager.
/// It also runs the city's world: fires, emitters, puffs and columns and the passing vehicles start afresh with each
/// city, step at the original's 20 Hz and draw each frame after the chase camera (500) and before the FxDraw flush (1000).
/// </summary>
[DefaultExecutionOrder(600)]
public class GameManager : MonoBehaviour
{
    private const float Step = 0.05f;
    private static readonly HelicopterToolSettings defaultTools = new HelicopterToolSettings();

    public static GameManager Instance { get; private set; }

    [Header("Water")]
    public Color waterTint = Color.white;
    [Range(0f, 1f)] public float waterMetallic = 0f;
    [Range(0f, 1f)] public float waterSmoothness = 0.92f;
    [Range(0f, 1f)] public float waterCoatMask = 0f;
    public float waterRippleStrength = 0.3f;
    public float waterRippleTiling = 4f;

    [Header("Helicopter tools")]
    public HelicopterToolSettings helicopterTools = new HelicopterToolSettings();

    [Header("Building smoke, by building byte")]
    public BuildingSmokeOverride[] buildingSmoke = new BuildingSmokeOverride[256];

    [Header("Sound")]
    public AudioSpatialSettings audioSpatial = new AudioSpatialSettings();

    public static HelicopterToolSettings HelicopterTools => Instance != null ? Instance.helicopterTools : defaultTools;

    /// <summary> The smoke override of a building byte; null without one or without a game manager. </summary>
    public static BuildingSmokeOverride BuildingSmokeFor(int tileByte)
    {
        BuildingSmokeOverride[] table = Instance != null ? Instance.buildingSmoke : null;
        return table != null && tileByte >= 0 && tileByte < table.Length ? table[tileByte] : null;
    }

    private float clock;

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Runs once every system of the city is installed (Planes asks the fleet about the UFO), before the city is
    /// announced and a saved world is put back.
    /// </summary>
    private void Start()
    {
        FireSystem.Install();
        FireSystem.Reset();
        Emitters.Clear();
        WorldFx.Clear();
        AmbientVehicles.Reset();
    }

    private void Update()
    {
        clock += Time.deltaTime;
        // At most four steps a frame; time beyond that is dropped.
        for (int n = 0; clock >= Step && n < 4; n++)
        {
            clock -= Step;
            FireSystem.Tick(Step);
            Emitters.Tick(Step);
            WorldFx.Tick(Step);
            AmbientVehicles.Tick(Step);
        }
        if (clock > Step) clock = 0f;
    }

    private void LateUpdate()
    {
        FireSystem.Draw();
        Emitters.Draw();
        WorldFx.Draw();
        AmbientVehicles.Draw();
    }

    /// <summary> Leaving the city drops what was queued to draw and the look of the puffs. </summary>
    private void OnDestroy()
    {
        FxDraw.Reset();
        WorldFx.Reset();
        if (Instance == this) Instance = null;
    }
}

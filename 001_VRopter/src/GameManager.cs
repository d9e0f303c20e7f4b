using UnityEngine;
using VRopter.Core;

/// <summary>
/// The scene's tuning values: the water surface, the helicopter's tools and the buildings' smoke. The defaults are the
/// ones the code falls back to when there is no game manager.
/// </summary>
public class GameManager : MonoBehaviour
{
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

    private void Awake()
    {
        Instance = this;
    }
}

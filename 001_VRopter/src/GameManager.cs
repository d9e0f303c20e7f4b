using UnityEngine;

/// <summary>
/// The scene's tuning values: the water surface and the helicopter's tools. The defaults are the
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

    public static HelicopterToolSettings HelicopterTools => Instance != null ? Instance.helicopterTools : defaultTools;

    private void Awake()
    {
        Instance = this;
    }
}

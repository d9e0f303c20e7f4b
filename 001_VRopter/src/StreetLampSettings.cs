using System;
using UnityEngine;

/// <summary>
/// Street-lamp lighting settings.
///   Spot: intensity, colour temperature, angles and bulb emission. Lamps near
///         the camera are real spotlights.
///   Far glow: a disc on each lamp's road position, drawn for lamps further
///         away. Lamps crossfade between the two over their distance from the
///         camera.
/// </summary>
[Serializable]
public class StreetLampSettings
{
    // -- Spotlight.

    [Header("Spot light"), Min(0f)]
    public float lumens = 3000f;
    /// <summary>
    /// Colour temperature only tints the light if the pipeline uses light temperature; otherwise
    /// the light's colour is used as set.
    /// </summary>
    public float colorTemperature = 3200f;             // Kelvin
    [Range(1f, 179f)] public float spotAngle = 80f;    // degrees
    [Range(0f, 179f)] public float innerSpotAngle = 35f;
    [Tooltip("Light range as a multiple of the head's height above the road."), Min(0.1f)]
    public float rangeHeights = 2f;
    [Min(0f)] public float bulbEmission = 2f;

    // -- Distance fade.

    [Header("Distance")]
    [Tooltip("Lamps within this many tiles of the camera are real lights; beyond it, glow discs."), Min(0f)]
    public float lightTiles = 12f;
    /// <summary>
    /// The crossfade runs from Light Tiles minus Fade Tiles up to Light Tiles, so with 12 and 1 a
    /// lamp starts fading at 11 tiles. The minimum of 0.01 keeps the fade width above zero.
    /// </summary>
    [Tooltip("Tiles over which a lamp crossfades from light to disc, ending at Light Tiles."), Min(0.01f)]
    public float fadeTiles = 1f;

    // -- Far glow disc.

    [Header("Far glow disc")]
    [Tooltip("Height of the disc above the road, in world units.")]
    public float poolRaise = 0.1f;
    /// <summary>
    /// A radius of 0.6 means the disc covers 60% of the circle the outer cone draws on the road.
    /// </summary>
    [Tooltip("Disc radius as a fraction of the spot's outer cone radius on the road."), Range(0.05f, 1f)]
    public float poolRadius = 0.6f;
    [Range(0f, 1f)] public float poolAlpha = 0.6f;
    [Min(0f)] public float poolBrightness = 1f;
    [Tooltip("Draw the far discs in Debug Color instead of the light's colour, to see where they are.")]
    public bool debugTint = true;
    public Color debugColor = Color.blue;

    public StreetLampSettings Clone()
    {
        // A shallow copy is enough because every field is a value type, so the clone never shares
        // state with the source.
        return (StreetLampSettings)MemberwiseClone();
    }

    /// <summary>
    /// Equality over the shape values only - everything except lumens,
    /// pool alpha and the distance fade.
    /// </summary>
    public bool SameShape(StreetLampSettings o)
    {
        // Lumens, pool alpha and the distance fields are left out, so changes to those alone
        // compare as the same shape.
        return o != null &&
               colorTemperature == o.colorTemperature &&
               spotAngle == o.spotAngle &&
               innerSpotAngle == o.innerSpotAngle &&
               rangeHeights == o.rangeHeights &&
               bulbEmission == o.bulbEmission &&
               poolRaise == o.poolRaise &&
               poolRadius == o.poolRadius &&
               poolBrightness == o.poolBrightness &&
               debugTint == o.debugTint &&
               debugColor == o.debugColor;
    }
}

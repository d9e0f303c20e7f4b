/*
 * Groups the tuning values for the helicopter's cargo tools (winch, spotlight and ground glow) in
 * one serializable class, so they appear together in the inspector with their ranges and minimums
 * enforced there.
 */
using System;
using UnityEngine;

/// <summary>
/// Adjustable values for the helicopter's cargo tools.
/// </summary>
[Serializable]
public class HelicopterToolSettings
{
    [Tooltip("Sun height (-1..1) from which it is full day, and the height of the twilight dip.")]
    public float twilightSun;

    [Header("Winch")]
    [Tooltip("Seconds for the bucket or harness to travel its full length, lowering or raising."), Min(0.1f)]
    public float winchSeconds = 5f;

    [Header("Spotlight")]
    [Range(5f, 120f)] public float spotAngle = 28f;                     // outer cone, degrees
    [Range(0f, 119f)] public float spotInnerAngle = 12f;                // inner cone, degrees
    public float spotColorTemperature = 5600f;                          // Kelvin
    /// <summary>
    /// The defaults step from 50000 lux by day to 250 at twilight and 120 at night, a drop of over
    /// 400 to 1 from day to night.
    /// </summary>
    [Tooltip("Illuminance in lux where the beam lands (or at Lux Distance beyond it), by sun height: full day, twilight (calmed) and night. Night exposure is auto-adjusted, so night is far lower than day."), Min(0f)]
    public float dayLux = 50000f;
    [Min(0f)] public float twilightLux = 250f;
    [Min(0f)] public float nightLux = 120f;
    [Tooltip("Distance in world units where the lux values above are measured."), Min(1f)]
    public float luxDistance = 25f;
    [Tooltip("Sun height (-1..1) from which it is full day, and the height of the twilight dip.")]
    public float dayAboveSun = 0.3f;
    [Tooltip("Sun height (-1..1) from which it is full day, and the height of the twilight dip.")]
    public float nightBelowSun = -0.3f;

    [Header("Ground glow")]
    [Tooltip("Decal where the beam lands (wraps the surface), so the spot shows in daylight. Emission strength by day and at twilight / night."), Min(0f)]
    public float glowDay = 2f;
    [Header("Ground glow")]
    [Tooltip("Decal where the beam lands (wraps the surface), so the spot shows in daylight. Emission strength by day and at twilight / night."), Min(0f)]
    public float glowDusk = 0.5f;                                       // also used at night
    [Range(0f, 1f)] public float glowAlpha = 0.5f;
}

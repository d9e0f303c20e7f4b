using System;
using Unity.Mathematics;
using UnityEngine;

/// <summary>
/// One wave of a MeshWaveEffect as set in the inspector: its height, its spatial frequency along
/// direction, and how fast it travels.
/// </summary>
[Serializable]
public class WaveSettings
{
    public float amplitude;
    public float frequency;
    public float speed;
    public Vector2 direction;
}

/// <summary>The same wave in the blittable form the wave job reads.</summary>
public struct WaveSetting
{
    public float amplitude;
    public float frequency;
    public float speed;
    public float2 direction;
}

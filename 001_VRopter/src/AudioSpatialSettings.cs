/*
 * Holds one spatial blend value per sound category, each limited to 0..1 in the inspector, plus a
 * speed of sound. Because the class is serializable, the whole set can be edited as a field of a
 * component, and Blend looks up the value for a given SoundCategory.
 */
using System;
using UnityEngine;

/// <summary>
/// Adjustable spatial blend values for the game's sounds, one per sound
/// category, plus the speed of sound.
/// </summary>
[Serializable]
public class AudioSpatialSettings
{
    [Range(0f, 1f)] public float effects = 1f;

    [Tooltip("The player's own and other helicopters' engine loops.")]
    [Range(0f, 1f)] public float engines = 1f;

    [Tooltip("Trains, planes and UFOs.")]
    [Range(0f, 1f)] public float vehicles = 1f;

    [Tooltip("Car horns and tyre screeches.")]
    [Range(0f, 1f)] public float traffic = 1f;

    [Tooltip("The speeder's rev and tyre screech. Below the others so the player can pick the speeder out from afar.")]
    [Range(0f, 1f)] public float speeder = 0.6f;

    [Range(0f, 1f)] public float peopleVoices = 1f;

    [Range(0f, 1f)] public float footsteps = 1f;

    [Tooltip("The radio outside the helicopter. Inside it is always 2D.")]
    [Range(0f, 1f)] public float radio = 1f;

    [Range(0f, 1f)] public float theater = 1f;

    [Range(0f, 1f)] public float fireworks = 1f;

    [Header("Speed of sound")]
    [Tooltip("Metres per second a one-shot sound travels before it is heard, measured from the listener. 343 is real air; 0 turns the delay off. Players can also switch it off in the options menu. Looping sounds are not delayed."), Min(0f)]
    public float speedOfSound = 343f;

    /// <summary>
    /// Picks the field with a switch. Any category without its own case, including the effects
    /// category, gets the effects value, so a newly added SoundCategory member falls back to
    /// effects until a case is written for it.
    /// </summary>
    public float Blend(SoundCategory category)
    {
        switch (category)
        {
            case SoundCategory.Engines: return engines;
            case SoundCategory.Vehicles: return vehicles;
            case SoundCategory.Traffic: return traffic;
            case SoundCategory.Speeder: return speeder;
            case SoundCategory.People: return peopleVoices;
            case SoundCategory.Footsteps: return footsteps;
            case SoundCategory.Radio: return radio;
            case SoundCategory.Theater: return theater;
            case SoundCategory.Fireworks: return fireworks;
            default: return effects;
        }
    }
}

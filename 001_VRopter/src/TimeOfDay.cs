using System;
using UnityEngine;
using UnityEngine.Rendering;
using VRopter.Menus;
using VRopter.UI;
using VRopter2K.LorroliaBMP;

/// <summary>
/// The city's clock: the time of day as a fraction of a day, which runs while the options' day/night
/// cycle is on and otherwise stays where the city started (noon on a day city, midnight on a night
/// one). The sun's height comes from Astronomy for today's date at the site below; at night the
/// city's windows light up and the ground glows around lit districts.
/// </summary>
public class TimeOfDay : MonoBehaviour
{
    public static TimeOfDay Instance { get; private set; }

    // TODO(world): the star sky's own global volume (turned by Astronomy's sky rotations) is not built
    // yet; once it is, it is this, which GraphicsFeatures never writes to.
    public static Volume SkyRotationVolume { get; private set; }

    /// <summary>Fraction of a day: 0 midnight, 0.5 noon.</summary>
    public float time;

    [Tooltip("Real seconds for one whole day while the cycle runs."), Min(1f)]
    public float secondsPerDay = 1440f;

    [Tooltip("The site, in degrees: north and east are positive.")]
    public float latitude = 40f, longitude = 0f;

    [Header("Night")]
    public NightGlow.Settings glow = new NightGlow.Settings
    {
        lightWeight = 0.5f, denseWeight = 1f, spillTiles = 3f,
        airportWeight = 1f, airportSpillTiles = 2f, fadeHeight = 200f,
    };
    public Color glowColour = new Color(1f, 0.62f, 0.3f);
    [Min(0f)] public float glowLux = 2f;

    /// <summary>The height of the sun's direction, -1..1: above 0 it is over the horizon.</summary>
    public float SunHeight { get; private set; }

    /// <summary>Made after every scene load outside the menu.</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Install()
    {
        if (GameFlow.InMenu || Instance != null) return;
        new GameObject("Time of Day").AddComponent<TimeOfDay>();
    }

    void Awake()
    {
        Instance = this;
        time = Session.Day ? 0.5f : 0f;
        UpdateSun();
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    void Update()
    {
        // Game time, so the clock stops while the game is paused.
        if (HudSettings.DayNightCycle) time = Mathf.Repeat(time + Time.deltaTime / secondsPerDay, 1f);
        UpdateSun();

        // 0 by day, 1 once the sun is 0.1 below the horizon, with a smooth dusk between.
        float night = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.1f, 0.05f, SunHeight));
        CityTextureArray.SetNight(night);
        NightGlow.Apply(glow, glowColour, glowLux * night);
    }

    void UpdateSun()
    {
        // The time is the site's mean solar time; 15 degrees of longitude make an hour.
        DateTime utc = DateTime.UtcNow.Date.AddHours(time * 24.0 - longitude / 15.0);
        double d = Astronomy.DaysSinceJ2000(utc);
        double lst = Astronomy.LocalSiderealDeg(Astronomy.SunMeanLongitudeDeg(d), utc.TimeOfDay.TotalHours, longitude);
        SunHeight = Astronomy.Transform(Astronomy.EquatorialToWorld(lst, latitude), Astronomy.SunEquatorial(d)).y;
    }
}

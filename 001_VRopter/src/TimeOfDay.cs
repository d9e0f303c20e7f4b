using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using VRopter.Menus;
using VRopter.UI;
using VRopter2K.LorroliaBMP;

/// <summary>
/// The city's clock: the time of day as a fraction of a day, which runs while the options' day/night
/// cycle is on and otherwise stays where the city started (noon on a day city, midnight on a night
/// one). The sun and the moon are directional lights that Astronomy places for today's date at the
/// site below, and the star sky, a global volume of its own, turns with them. At night the city's
/// windows light up, the ground glows around lit districts, and their light dims the stars.
/// </summary>
public class TimeOfDay : MonoBehaviour
{
    public static TimeOfDay Instance { get; private set; }

    /// <summary>The star sky's own global volume, turned by Astronomy's sky rotations; GraphicsFeatures never writes to it.</summary>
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

    [Header("Sky")]
    [Tooltip("Illuminance of the sun, and of a full moon, straight overhead."), Min(0f)]
    public float sunLux = 100000f, moonLux = 0.3f;
    [Tooltip("Degrees the star panorama turns about its own up axis before it is set on the sky.")]
    public float panoramaYaw;
    [Tooltip("Light pollution over the viewer: how much lit windows count without smog, and the smog that counts fully.")]
    public float pollutionBias = 0.5f, pollutionScale = 128f;

    Light sun, moon;
    PhysicallyBasedSky stars;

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
        sun = NewLight("Sun");
        moon = NewLight("Moon");
        var sky = new GameObject("Star Sky");
        sky.transform.SetParent(transform, false);
        SkyRotationVolume = sky.AddComponent<Volume>();
        SkyRotationVolume.profile.Add<VisualEnvironment>().skyType.Override((int)SkyType.PhysicallyBased);
        stars = SkyRotationVolume.profile.Add<PhysicallyBasedSky>();
        UpdateSky();
    }

    void OnDestroy()
    {
        if (Instance != this) return;
        Instance = null;
        SkyRotationVolume = null;
    }

    Light NewLight(string name)
    {
        var light = new GameObject(name).AddComponent<Light>();
        light.transform.SetParent(transform, false);
        light.type = LightType.Directional;
        light.lightUnit = LightUnit.Lux;
        light.shadows = LightShadows.Soft;
        return light;
    }

    void Update()
    {
        // Game time, so the clock stops while the game is paused.
        if (HudSettings.DayNightCycle) time = Mathf.Repeat(time + Time.deltaTime / secondsPerDay, 1f);
        UpdateSky();

        // 0 by day, 1 once the sun is 0.1 below the horizon, with a smooth dusk between.
        float night = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.1f, 0.05f, SunHeight));
        CityTextureArray.SetNight(night);
        NightGlow.Apply(glow, glowColour, glowLux * night);
        // The stars come out at night, fewer where lit windows and smog brighten the sky over the
        // viewer.
        Camera view = Camera.main;
        float pollution = view == null ? 0f
            : LightPollution.Sample(glow.lightWeight, glow.denseWeight, pollutionBias, pollutionScale, view.transform.position);
        stars.spaceEmissionMultiplier.Override(night * (1f - pollution));
    }

    void UpdateSky()
    {
        // The time is the site's mean solar time; 15 degrees of longitude make an hour.
        DateTime utc = DateTime.UtcNow.Date.AddHours(time * 24.0 - longitude / 15.0);
        double d = Astronomy.DaysSinceJ2000(utc);
        double lst = Astronomy.LocalSiderealDeg(Astronomy.SunMeanLongitudeDeg(d), utc.TimeOfDay.TotalHours, longitude);
        Matrix4x4 site = Astronomy.EquatorialToWorld(lst, latitude);
        Vector3 toSun = Astronomy.Transform(site, Astronomy.SunEquatorial(d));
        Vector3 toMoon = Astronomy.Transform(site, Astronomy.MoonEquatorial(d));
        SunHeight = toSun.y;
        Shine(sun, toSun, sunLux);
        // The lit part of the moon's face grows with its angle from the sun: full when opposite.
        Shine(moon, toMoon, moonLux * (1f - Vector3.Dot(toSun, toMoon)) * 0.5f);

        // The panorama is carried into the galaxy's axes, the equator's and then the site's. Two of
        // the three steps change handedness, so together they are a plain rotation.
        Matrix4x4 sky = site * Astronomy.GalacticToEquatorial() * Astronomy.PanoramaToGalactic(panoramaYaw);
        stars.spaceRotation.Override(
            Quaternion.LookRotation(sky.MultiplyVector(Vector3.forward), sky.MultiplyVector(Vector3.up)).eulerAngles);
    }

    /// <summary>Shines from the direction, as bright as its height allows; dark below the horizon.</summary>
    static void Shine(Light light, Vector3 toward, float lux)
    {
        light.transform.rotation = Quaternion.LookRotation(-toward);
        light.intensity = lux * Mathf.Max(0f, toward.y);
        light.enabled = light.intensity > 0f;
    }
}

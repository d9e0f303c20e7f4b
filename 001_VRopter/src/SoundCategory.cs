/// <summary>The mixing category of a sound; AudioSpatialSettings gives each its own spatial blend.</summary>
public enum SoundCategory
{
    Effects,
    Engines,
    Vehicles,
    Traffic,
    Speeder,
    People,
    Footsteps,
    Radio,
    Theater,
    Fireworks,
}

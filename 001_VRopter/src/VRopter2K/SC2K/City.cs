namespace VRopter2K.SC2K
{
    /// <summary> The loaded city's data beyond its sections. </summary>
    public class City
    {
        public MISC misc;
    }

    /// <summary> The city CityReader loaded last. </summary>
    public static class Cities
    {
        public static City city;
    }
}

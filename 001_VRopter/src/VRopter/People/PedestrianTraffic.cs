namespace VRopter.People
{
    using UnityEngine;

    public static class PedestrianTraffic
    {
        /// <summary>
        /// Always reports unlimited room. The arguments are never read, so traffic is never held
        /// back.
        /// </summary>
        public static float RoomAhead(Vector2 position, Vector2 forward, float halfLength, float speed)
        {
            _ = PeopleSettings.CarMode;
            return float.PositiveInfinity;
        }
    }
}

namespace VRopter.People
{
    using UnityEngine;

    public static class PedestrianTraffic
    {
        // In tiles: how far to either side of a car's line a person is in its way, a person's
        // half width, and how far ahead a driver looks at the least and per tile a second.
        const float LaneHalf = 0.09f, PersonRadius = 0.04f, Reach = 0.5f, ReachPerSpeed = 0.5f;

        /// <summary>
        /// The room in tiles from the car's front to the nearest person standing or walking in
        /// its lane ahead, for a car at a grid position (tile x, tile y) heading along a unit
        /// forward; unlimited when no one is in the way, when there are no people, or when
        /// PeopleSettings.CarMode has cars never give way.
        /// </summary>
        public static float RoomAhead(Vector2 position, Vector2 forward, float halfLength, float speed)
        {
            var people = PedestrianSystem.Instance;
            if (PeopleSettings.CarMode != 0 || people == null) return float.PositiveInfinity;
            float reach = halfLength + Reach + speed * ReachPerSpeed, room = float.PositiveInfinity;
            foreach (var person in people.PeopleNear(Mathf.FloorToInt(position.x), Mathf.FloorToInt(position.y), 1))
            {
                // Grid-local x is the tile y and z the tile x.
                var local = person.Local;
                var d = new Vector2(local.z, local.x) - position;
                float along = Vector2.Dot(d, forward);
                if (along <= 0f || along > reach || Mathf.Abs(forward.x * d.y - forward.y * d.x) > LaneHalf) continue;
                room = Mathf.Min(room, along - halfLength - PersonRadius);
            }
            return room;
        }
    }
}

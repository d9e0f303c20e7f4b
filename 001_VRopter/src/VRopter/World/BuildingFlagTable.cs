using UnityEngine;
using VRopter.People;
using VRopter2K.MAX;

namespace VRopter.World
{
    /// <summary>What the game knows of each building byte beyond its model.</summary>
    public static class BuildingFlagTable
    {
        /// <summary>One storey is 64 sim units, a tile's width.</summary>
        const float StoreyUnits = 64f;

        /// <summary>
        /// Bit 1: nobody stands there; bit 4: a fire on it summons a rooftop rescue. One rule from what
        /// XBLD knows of a byte, whether it is a building and the side of its footprint: the 4x4
        /// buildings (plants, stadiums, the airport's) take nobody in, the 2x2 and 3x3 ones are tall
        /// enough to have people on the roof, and nothing else is flagged.
        /// </summary>
        public static int Flags(int id)
        {
            if (id < XBLD.FirstBuilding || id > byte.MaxValue) return 0;
            int size = PeopleRules.FootprintSize(id);
            return size == 4 ? 1 : size > 1 ? 4 : 0;
        }

        /// <summary>The storeys of the byte's model, 0 for a byte without one (and for -1, off the map).</summary>
        public static int Storeys(int id)
        {
            Mesh mesh = id >= 0 && id < 256 ? MAX.GetMesh(XBLD.ModelFor((byte)id)) : null;
            return mesh != null ? Mathf.FloorToInt(mesh.bounds.max.y / (StoreyUnits * SimSpace.WorldPerUnit)) : 0;
        }
    }
}

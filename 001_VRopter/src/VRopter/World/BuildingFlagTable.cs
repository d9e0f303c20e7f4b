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

        /// <summary>Bit 1: nobody stands there; bit 4: a fire on it summons a rooftop rescue.</summary>
        public static int Flags(int id)
        {
            return 0; // TODO(world): the original's flags of each building byte
        }

        /// <summary>The storeys of the byte's model, 0 for a byte without one (and for -1, off the map).</summary>
        public static int Storeys(int id)
        {
            Mesh mesh = id >= 0 && id < 256 ? MAX.GetMesh(XBLD.ModelFor((byte)id)) : null;
            return mesh != null ? Mathf.FloorToInt(mesh.bounds.max.y / (StoreyUnits * SimSpace.WorldPerUnit)) : 0;
        }
    }
}

using System;
using System.Collections.Generic;
using UnityEngine;

namespace VRopter.World
{
    /// <summary>
    /// One thing in the shared simulation (a person, a vehicle, debris, the helicopter, the rope's
    /// end): where it stands in sim units, its size, its kind in flags and what it does when touched.
    /// </summary>
    public class SimNode
    {
        public Vector3 position;
        public float radius;
        public float height;
        /// <summary>4 helicopter, 8 person, 32 rope end, 64 never hit, 128 train car, 256 plane, 512 boat, 1024 debris.</summary>
        public int flags;
        public object owner;
        /// <summary>Called with the interaction mode, the node that caused it, the event id and a parameter.</summary>
        public Action<int, SimNode, int, int> interact;
    }

    /// <summary>Interaction modes of SimNodes.Interact that are named.</summary>
    public static class Interaction
    {
        /// <summary>Demolition or the meltdown: the node is destroyed.</summary>
        public const int Destroyed = 16;
    }

    /// <summary>The nodes of the simulation and the interactions between them.</summary>
    public static class SimNodes
    {
        static readonly List<SimNode> nodes = new List<SimNode>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => nodes.Clear();

        public static IEnumerable<SimNode> All => nodes;

        /// <summary>Adding a node twice keeps one entry.</summary>
        public static void Add(SimNode n)
        {
            if (n != null && !nodes.Contains(n)) nodes.Add(n);
        }

        /// <summary>A node that is not registered is ignored.</summary>
        public static void Remove(SimNode n) => nodes.Remove(n);

        /// <summary>
        /// A new list of the nodes standing on a tile now; callers walk it backwards as an
        /// interaction may remove nodes.
        /// </summary>
        public static List<SimNode> OnTile(int x, int y)
        {
            var list = new List<SimNode>();
            foreach (SimNode n in nodes)
                if (SimSpace.TileX(n.position) == x && SimSpace.TileY(n.position) == y) list.Add(n);
            return list;
        }

        /// <summary>Tells the target it was touched; a target without a handler ignores it.</summary>
        public static void Interact(int mode, SimNode source, SimNode target, int eventId, int param = 0)
        {
            target?.interact?.Invoke(mode, source, eventId, param);
        }

        /// <summary>
        /// Interacts with the nodes on the tiles round (x, y), ring by ring out to radius rings,
        /// leaving out the source, until max nodes have been reached.
        /// </summary>
        public static void SpiralScan(int mode, int x, int y, int radius, SimNode source, int eventId, int param, int max)
        {
            int reached = 0;
            SimSpace.Rings(x, y, radius, (tx, ty) =>
            {
                List<SimNode> list = OnTile(tx, ty);
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    if (list[i] == source) continue;
                    Interact(mode, source, list[i], eventId, param);
                    if (++reached >= max) return true;
                }
                return false;
            });
        }
    }
}

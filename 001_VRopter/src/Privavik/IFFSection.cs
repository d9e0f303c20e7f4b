using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Privavik
{
    /// <summary> One chunk of a city file, read into a component of the city object. </summary>
    public abstract class IFFSection : MonoBehaviour
    {
        /// <summary> The loaded city's sections by tag; CityReader clears it before each load. </summary>
        public static Dictionary<SCDH, IFFSection> sections = new Dictionary<SCDH, IFFSection>();

        /// <summary> The city file, positioned at this chunk's payload when ParseData is called. </summary>
        public Stream mem;
        public int length;
        public int startOffset;

        public abstract void ParseData(int length);

        /// <summary>
        /// Reads a compressed chunk of side x side tile bytes. The file runs in reverse, as XBIT reads
        /// it: the first byte lands at [side-1, side-1] and the last at [0, 0].
        /// </summary>
        public static byte[,] ReadTiles(byte[] decoded, int side)
        {
            byte[,] tiles = new byte[side, side];
            int k = 0;
            for (int x = side - 1; x >= 0; x--)
            {
                for (int y = side - 1; y >= 0; y--)
                {
                    tiles[x, y] = decoded[k++];
                }
            }
            return tiles;
        }

        protected byte[] ReadCompressed(int length)
        {
            this.length = length;
            startOffset = (int)mem.Position;
            return RLE.Decode(new BinaryReader(mem).ReadBytes(length));
        }
    }
}

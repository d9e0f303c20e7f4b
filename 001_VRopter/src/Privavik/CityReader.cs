/*
 * Reads a whole city file into memory, checks its FORM and SCDH headers, then walks the chunks in
 * file order. Known tags become section components on a new "City" object and register in the
 * shared IFFSection.sections table, while the zone chunk is decoded into a tile grid. After the
 * walk, XBLD is linked to the ALTM and XBIT components, the zones and an airport origin, and
 * Cities.city is replaced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using VRopter2K.SC2K;

namespace Privavik
{
    /// <summary>
    /// Reads a city file (an IFF FORM of type SCDH) into one "City" object that holds a section
    /// component for each chunk the game reads; chunks of other tags are skipped.
    /// </summary>
    public static class CityReader
    {
        static readonly Dictionary<SCDH, Type> sectionTypes = new Dictionary<SCDH, Type>
        {
            { SCDH.MISC, typeof(MISC) },
            { SCDH.ALTM, typeof(ALTM) },
            { SCDH.XTER, typeof(XTER) },
            { SCDH.XBLD, typeof(XBLD) },
            { SCDH.XBIT, typeof(XBIT) },
            { SCDH.XPLT, typeof(XPLT) },
        };

        public static GameObject Load(string path)
        {
            MemoryStream mem = new MemoryStream(File.ReadAllBytes(path));
            BinaryReader reader = new BinaryReader(mem);
            if (Tag(reader) != "FORM") throw new InvalidDataException(path + " is not an IFF file");
            // The FORM size counts the bytes after its 8-byte header, so a size of 1000 ends the
            // chunks at offset 1008; clamping to the file length stops the loop at a truncated
            // file's end.
            long end = Math.Min(8L + BigEndian(reader), mem.Length);
            if (Tag(reader) != "SCDH") throw new InvalidDataException(path + " is not a city file");

            // The table is static, so sections from a previously loaded city are dropped first.
            IFFSection.sections.Clear();
            GameObject city = new GameObject("City");
            byte[,] zones = null;
            while (mem.Position + 8 <= end)
            {
                string tag = Tag(reader);
                int size = BigEndian(reader);
                long payload = mem.Position;
                // The round-trip test rejects tags that Enum.TryParse would still accept, such as
                // numeric text.
                if (Enum.TryParse(tag, out SCDH id) && id.ToString() == tag)
                {
                    if (sectionTypes.TryGetValue(id, out Type type))
                    {
                        IFFSection section = (IFFSection)city.AddComponent(type);
                        section.mem = mem;
                        section.ParseData(size);
                        IFFSection.sections[id] = section;
                    }
                    else if (id == SCDH.XZON)
                    {
                        zones = IFFSection.ReadTiles(RLE.Decode(reader.ReadBytes(size)), XBLD.Size);
                    }
                }
                // Seeking from the saved payload start skips each chunk by its declared size,
                // whatever a parser consumed.
                mem.Position = payload + size;
            }

            XBLD xbld = city.GetComponent<XBLD>();
            if (xbld != null)
            {
                xbld.altm = city.GetComponent<ALTM>();
                xbld.xbit = city.GetComponent<XBIT>();
                xbld.ZoneGrid = zones;
                xbld.airportOrigin = Airport.Find(zones);
            }
            Cities.city = new City { misc = city.GetComponent<MISC>() };
            return city;
        }

        static string Tag(BinaryReader reader) => Encoding.ASCII.GetString(reader.ReadBytes(4));

        static int BigEndian(BinaryReader reader)
        {
            byte[] b = reader.ReadBytes(4);
            // Most significant byte first: bytes 00 00 01 02 give 258.
            return b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3];
        }
    }
}

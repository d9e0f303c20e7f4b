using System;
using System.IO;
using System.Linq;

namespace VRopter.Hangar
{
    /// <summary>
    /// Resources of the original game's program file (the first *.exe in the game folder), read
    /// from its PE resource directory: type, then id, then language; the first language is taken.
    /// </summary>
    public static class ExeResources
    {
        /// <summary>The bytes of the resource with this id, of whatever type; null when there is
        /// no program file or no such resource.</summary>
        public static byte[] Data(int id)
        {
            string exe = Directory.Exists(GameFiles.Root)
                ? Directory.GetFiles(GameFiles.Root, "*.exe").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).FirstOrDefault()
                : null;
            if (exe == null) return null;
            try { return Find(File.ReadAllBytes(exe), id); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
            {
                return null;
            }
        }

        static byte[] Find(byte[] file, int id)
        {
            int pe = I32(file, 0x3C);
            if (I32(file, pe) != 0x4550) return null;                // "PE\0\0"
            int sections = U16(file, pe + 6), optional = pe + 24, optionalSize = U16(file, pe + 20);
            // The resource table is data directory 2; the directories start at 96 (PE32) or 112 (PE32+).
            int directories = optional + (U16(file, optional) == 0x20B ? 112 : 96);
            int rsrcRva = I32(file, directories + 2 * 8);
            if (rsrcRva == 0) return null;
            int table = optional + optionalSize;
            int Offset(int rva)
            {
                for (int s = 0; s < sections; s++)
                {
                    int h = table + s * 40, va = I32(file, h + 12), size = Math.Max(I32(file, h + 8), I32(file, h + 16));
                    if (rva >= va && rva < va + size) return rva - va + I32(file, h + 20);
                }
                return -1;
            }
            int root = Offset(rsrcRva);
            if (root < 0) return null;
            foreach (int type in Entries(file, root, root))
                foreach (int name in Entries(file, root, type, id))
                    foreach (int leaf in Entries(file, root, name))
                    {
                        int data = Offset(I32(file, leaf)), size = I32(file, leaf + 4);
                        return data < 0 ? null : file.AsSpan(data, size).ToArray();
                    }
            return null;
        }

        /// <summary>The targets of a resource directory's entries (offsets into the file), or only
        /// of those with this numeric id.</summary>
        static int[] Entries(byte[] file, int root, int directory, int id = -1)
        {
            int count = U16(file, directory + 12) + U16(file, directory + 14);
            return Enumerable.Range(0, count)
                .Select(i => directory + 16 + i * 8)
                .Where(e => id < 0 || I32(file, e) == id)
                .Select(e => root + (I32(file, e + 4) & 0x7FFFFFFF))
                .ToArray();
        }

        static int I32(byte[] b, int at) => BitConverter.ToInt32(b, at);
        static int U16(byte[] b, int at) => BitConverter.ToUInt16(b, at);
    }
}

using System.Collections.Generic;
using System.Text;

namespace VRopter.People
{
    // The container of people.df: named sections of numbered, named entries. The file is a row of
    // entries, little-endian, each
    //   tag      4 ASCII bytes, the section it belongs to ("BHAV" holds the behaviour programs)
    //   size     u32, the whole entry's length, this head included
    //   id       u16
    //   nameLen  u16, then the name in nameLen ASCII bytes
    //   payload  the rest of the entry
    // An entry whose size is shorter than its head or runs past the end of the file ends the
    // reading; the entries before it are kept.
    public sealed class DougFile
    {
        public sealed class Entry
        {
            public int id;
            public string name;
            internal int offset, length;
        }

        const int HeadSize = 12;

        readonly Dictionary<string, List<Entry>> sections = new Dictionary<string, List<Entry>>();

        public DougFile(byte[] data)
        {
            int at = 0;
            while (at + HeadSize <= data.Length)
            {
                long size = (uint)(U16(data, at + 4) | U16(data, at + 6) << 16);
                int nameLength = U16(data, at + 10);
                if (size < HeadSize + nameLength || at + size > data.Length) break;
                string tag = Encoding.ASCII.GetString(data, at, 4);
                var entry = new Entry
                {
                    id = U16(data, at + 8),
                    name = Encoding.ASCII.GetString(data, at + HeadSize, nameLength),
                    offset = at + HeadSize + nameLength,
                    length = (int)size - HeadSize - nameLength,
                };
                if (!sections.TryGetValue(tag, out var list)) sections[tag] = list = new List<Entry>();
                list.Add(entry);
                at += (int)size;
            }
        }

        // The section's entries in file order.
        public bool TryGetSection(string tag, out List<Entry> entries) => sections.TryGetValue(tag, out entries);

        // Where the entry's payload starts in the file's bytes.
        public int Payload(Entry entry, out int length)
        {
            length = entry.length;
            return entry.offset;
        }

        public static int U16(byte[] data, int offset) => data[offset] | data[offset + 1] << 8;
    }
}

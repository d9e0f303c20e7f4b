/*
 * Loads the behavior programs kept in the BHAV section of people.df and hands them out by id.
 * Shared reads and parses the file through Read the first time it is used in a run, and Find looks
 * a program up in the result. Read turns each section entry into a program of fixed 12-byte
 * records and skips any entry whose payload is too short for its own record count. A missing file
 * or any exception is logged as a warning and leaves Shared null until Reset runs at the next
 * subsystem registration.
 */
namespace VRopter.People
{
    using System.Collections.Generic;
    using System.IO;
    using UnityEngine;

    public struct BhavRecord
    {
        public ushort token;
        public sbyte trueNext, falseNext;
        public ushort a0, a1, a2, a3;

        public ushort Arg(int i)
        {
            switch (i)
            {
                case 0: return a0;
                case 1: return a1;
                case 2: return a2;
                // Any index other than 0 to 2, negative ones included, yields a3.
                default: return a3;
            }
        }

        /// <summary>
        /// Four characters built from the high then low byte of a0, then of a1.
        /// </summary>
        public string Mnemonic =>
            new string(new[] { (char)(a0 >> 8), (char)(a0 & 0xff), (char)(a1 >> 8), (char)(a1 & 0xff) });
    }

    public sealed class BhavProgram
    {
        public int id;
        public string name;
        public BhavRecord[] records;
    }

    public sealed class PeopleBehaviors
    {
        readonly Dictionary<int, BhavProgram> programs = new Dictionary<int, BhavProgram>();

        static PeopleBehaviors loaded;
        static bool tried;

        public static PeopleBehaviors Shared
        {
            get
            {
                if (!tried)
                {
                    // Set before reading, so a failed load is not retried during the run and
                    // Shared keeps returning null.
                    tried = true;
                    var path = Path.Combine(GameFiles.X, "people.df");
                    try
                    {
                        if (File.Exists(path)) loaded = Read(File.ReadAllBytes(path));
                        else Debug.LogWarning($"People: {path} not found");
                    }
                    catch (System.Exception e) { Debug.LogWarning($"People: {e.Message}"); }
                }
                return loaded;
            }
        }

        // Each run reads the file again.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            loaded = null;
            tried = false;
        }

        public BhavProgram Find(int id) => programs.TryGetValue(id, out var p) ? p : null;

        public static PeopleBehaviors Read(byte[] d)
        {
            var file = new DougFile(d);
            var result = new PeopleBehaviors();
            // With no BHAV section the result is empty, not null.
            if (!file.TryGetSection("BHAV", out var entries)) return result;
            foreach (var entry in entries)
            {
                var payload = file.Payload(entry, out int len);
                if (len < 2) continue;
                var count = DougFile.U16(d, payload);
                // The payload is a 2-byte count followed by 12 bytes per record, so len 26 holds
                // count 2 (2 + 24), while count 3 would need 38 and the entry is skipped.
                if (2 + count * 12 > len) continue;
                var records = new BhavRecord[count];
                for (int i = 0; i < count; i++)
                {
                    var p = payload + 2 + i * 12;
                    records[i] = new BhavRecord
                    {
                        token = (ushort)DougFile.U16(d, p),
                        trueNext = (sbyte)d[p + 2],
                        falseNext = (sbyte)d[p + 3],
                        a0 = (ushort)DougFile.U16(d, p + 4),
                        a1 = (ushort)DougFile.U16(d, p + 6),
                        a2 = (ushort)DougFile.U16(d, p + 8),
                        a3 = (ushort)DougFile.U16(d, p + 10),
                    };
                }
                // A later entry with the same id replaces the earlier one.
                result.programs[entry.id] = new BhavProgram { id = entry.id, name = entry.name, records = records };
            }
            return result;
        }
    }
}

/*
 * Writes and reads one save file: a magic tag and version, the session fields, the city path with
 * a checksum of that city file, the serialized mission log, then the world chunks from WorldSave.
 * Load reads the same fields in the same order into locals. It copies them into Session,
 * MissionLog and WorldSave's pending chunks only after the whole file has been read. Every field
 * added to Save therefore needs a matching read at the same position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using VRopter.Hangar;
using VRopter.UI;

namespace VRopter.Menus
{
    /// <summary>
    /// Saved games: the session, the mission log and the world's chunks (WorldSave) in one file,
    /// with the sum of the city file's bytes so a save is never put on a changed city. Careers save
    /// as *.scc, user games as *.scu. All numbers are little-endian; strings are length-prefixed
    /// UTF-8.
    /// </summary>
    public static class SaveGame
    {
        const string Magic = "VRSG";
        const int Version = 1;

        public static string Extension => Session.Mode == SessionMode.Career ? ".scc" : ".scu";

        /// <summary>A message from the string bank, for the file picker's hint line.</summary>
        public static string Error(int stringId, string fallback) => GameStrings.Get(stringId, fallback);

        public static void Save(string path)
        {
            // GetFullPath makes a bare file name resolve to the working directory rather than an
            // empty directory name.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using (var w = new BinaryWriter(File.Create(path), Encoding.UTF8))
            {
                w.Write(Encoding.ASCII.GetBytes(Magic));
                w.Write(Version);
                w.Write((int)Session.Mode);
                // A missing city path is written as an empty string.
                w.Write(Session.CityFile ?? "");
                // A checksum of 0 is written when the city file does not exist; Load rejects such
                // a save anyway, because it requires the file to exist.
                w.Write(File.Exists(Session.CityFile) ? WorldSave.Checksum(Session.CityFile) : 0);
                w.Write(Session.CareerCityIndex);
                w.Write(Session.Cash);
                w.Write(Session.CashEarned);
                w.Write(Session.Score);
                w.Write(Session.GraduationPhase);
                w.Write(Session.CareerFinished);
                w.Write(Session.OwnedHelicopters);
                w.Write(Session.Equipment);
                w.Write(Session.TearGasRounds);
                w.Write(Session.UserDifficulty);
                // No count is written: Load reads exactly Session.UserWeights.Length values, so
                // that array's length must not change between save and load.
                foreach (int weight in Session.UserWeights) w.Write(weight);
                byte[] log = MissionLog.Serialize();
                w.Write(log.Length);
                w.Write(log);
                List<WorldSave.Chunk> chunks = WorldSave.Collect();
                w.Write(chunks.Count);
                foreach (WorldSave.Chunk chunk in chunks)
                {
                    w.Write(chunk.Tag);
                    w.Write(chunk.Data.Length);
                    w.Write(chunk.Data);
                }
            }
            // Reached only when writing succeeded, so a failed save leaves the previous SavePath.
            Session.SavePath = path;
        }

        /// <summary>Sets up the session from a save and leaves its world chunks pending for the
        /// city; null on success, else the message to show. A failed load changes nothing.</summary>
        public static string Load(string path)
        {
            try
            {
                using (var r = new BinaryReader(File.OpenRead(path), Encoding.UTF8))
                {
                    // The version must match exactly; older layouts are not read.
                    if (Encoding.ASCII.GetString(r.ReadBytes(4)) != Magic || r.ReadInt32() != Version)
                        return Error(356, "File Error: Wrong type.");
                    var mode = (SessionMode)r.ReadInt32();
                    string city = r.ReadString();
                    int checksum = r.ReadInt32();
                    // The city is checked before the rest is read, so a save for a moved or edited
                    // city fails early with its own message.
                    if (!File.Exists(city)) return "File Error: City not found: " + city;
                    if (WorldSave.Checksum(city) != checksum) return "File Error: The city has changed since this game was saved.";
                    int careerCity = r.ReadInt32(), cash = r.ReadInt32(), earned = r.ReadInt32(), score = r.ReadInt32();
                    int phase = r.ReadInt32();
                    bool finished = r.ReadBoolean();
                    int owned = r.ReadInt32(), equipment = r.ReadInt32(), rounds = r.ReadInt32(), difficulty = r.ReadInt32();
                    var weights = new int[Session.UserWeights.Length];
                    for (int i = 0; i < weights.Length; i++) weights[i] = r.ReadInt32();
                    byte[] log = r.ReadBytes(r.ReadInt32());
                    var chunks = new List<WorldSave.Chunk>();
                    for (int count = r.ReadInt32(); chunks.Count < count;)
                    {
                        string tag = r.ReadString();
                        int size = r.ReadInt32();
                        byte[] data = r.ReadBytes(size);
                        // ReadBytes returns fewer bytes at the end of the stream instead of
                        // throwing; this check turns a truncated chunk into an
                        // EndOfStreamException for the handler below.
                        if (data.Length != size) throw new EndOfStreamException();
                        chunks.Add(new WorldSave.Chunk { Tag = tag, Data = data });
                    }

                    // Nothing global is touched until here, which is what lets a failed load
                    // change nothing.
                    Session.Active = true;
                    Session.Mode = mode;
                    Session.CityFile = city;
                    Session.SavePath = path;
                    Session.CareerCityIndex = careerCity;
                    Session.Cash = cash;
                    // Cash comes from the save, not from the city.
                    Session.CashFromCity = false;
                    Session.CashEarned = earned;
                    Session.Score = score;
                    Session.GraduationPhase = phase;
                    Session.CareerFinished = finished;
                    Session.OwnedHelicopters = owned;
                    Session.Equipment = equipment;
                    Session.TearGasRounds = rounds;
                    Session.UserDifficulty = difficulty;
                    weights.CopyTo(Session.UserWeights, 0);
                    MissionLog.Deserialize(log);
                    WorldSave.SetPending(chunks);
                    return null;
                }
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is ArgumentException)
            {
                return Error(356, "File Error: Wrong type.") + " (" + error.Message + ")";
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using VRopter.UI;
using VRopter.World;

namespace VRopter.Menus
{
    /// <summary>
    /// Everything about the world that goes into a saved game: helicopters,
    /// emitters, missions, fires, the timetabled vehicles, traffic, stations,
    /// people and the view. Each subsystem gives this its own small chunks,
    /// keyed by a tag.
    /// </summary>
    public static class WorldSave
    {
        public sealed class Chunk
        {
            public string Tag;
            public byte[] Data;
        }

        // Chunks read out of a loaded game, waiting for their subsystem to start.
        private static List<Chunk> pending;

        /// <summary>
        /// Restoring is true between SetPending and Clear, even after every chunk has been taken,
        /// since only Clear sets the list back to null.
        /// </summary>
        public static bool Restoring => pending != null;

        /// <summary>
        /// Every subsystem's chunk, in the order they are written.
        /// </summary>
        public static List<Chunk> Collect()
        {
            // A fresh list on each call; the order of the Save calls below is the order the chunks
            // appear in the list.
            List<Chunk> list = new List<Chunk>();

            Save(list, "helicopters", HelicopterControls.HelicopterFleet.SaveChunks);
            Save(list, "emitters", World.Emitters.SaveChunks);
            Save(list, "missions", Missions.MissionSystem.SaveChunks);
            Save(list, "fire", Fire.FireSystem.SaveChunks);
            Save(list, "planes, boats and train", World.Vehicles.AmbientVehicles.SaveChunks);
            Save(list, "traffic", Traffic.TrafficSystem.SaveChunks);
            Save(list, "stations", EmergencyDispatch.SaveChunks);
            Save(list, "people", People.PedestrianSystem.SaveChunks);
            Save(list, "view", SaveViewChunks);

            return list;
        }

        private static void Save(List<Chunk> list, string name, Action<List<Chunk>> save)
        {
            List<Chunk> own = new List<Chunk>();
            // Each subsystem writes into its own list first, so one that throws part-way adds none
            // of its chunks and the rest still save.
            try { save(own); list.AddRange(own); }
            catch (Exception error) { Debug.LogError("Saved game: could not save " + name + ": " + error); }
        }

        private static void Restore(string name, Action restore)
        {
            // A failing subsystem is logged and skipped, so the ones restored after it still run.
            try { restore(); }
            catch (Exception error) { Debug.LogError("Saved game: could not restore " + name + ": " + error); }
        }

        /// <summary>
        /// Puts the missions, the vehicles and the fires back, once the world is
        /// there to put them in.
        /// </summary>
        public static void RestoreWorld()
        {
            // Nothing to restore unless a loaded game has set the pending chunks.
            if (pending == null)
                return;
            Restore("missions", Missions.MissionSystem.RestoreFromSave);
            Restore("planes, boats and train", World.Vehicles.AmbientVehicles.RestoreFromSave);
            Restore("fire", Fire.FireSystem.RestoreFromSave);
            Restore("emitters", World.Emitters.RestoreFromSave);
            Restore("view", RestoreView);
            // The station chunks are taken and dropped here, so they do not stay in the pending
            // list.
            Take("FSTN");
            Take("PSTN");
            Take("HSTN");
        }

        /// <summary>
        /// How far the map was zoomed in, and the fog.
        /// </summary>
        private static void SaveViewChunks(List<Chunk> list)
        {
            ChunkWriter map = new ChunkWriter(4);
            map.Int(0, MapPanel.Zoom);
            Add(list, "MAPZ", map.Data);

            ChunkWriter fog = new ChunkWriter(4);
            // The fog is always saved as 24; RestoreView takes its chunk but does not use it.
            fog.Int(0, 24);
            Add(list, "VFOG", fog.Data);
        }

        public static void RestoreView()
        {
            List<byte[]> map = Take("MAPZ");
            // Taken only to clear it out of the pending list.
            Take("VFOG");

            if (map != null && map.Count > 0)
            {
                // Only the first MAPZ chunk counts if more than one was written.
                int zoom = new ChunkReader(map[0]).Int(0);
                // Four steps of zoom.
                if (zoom >= 0 && zoom <= 3)
                    MapPanel.Zoom = zoom;
            }
        }

        public static void Add(List<Chunk> list, string tag, byte[] data)
        {
            list.Add(new Chunk { Tag = tag, Data = data });
        }

        public static void SetPending(List<Chunk> chunks) { pending = chunks; }

        public static void Clear() { pending = null; }

        /// <summary>
        /// Out of the pending list, every chunk with this tag, in the order they
        /// were written.
        /// </summary>
        public static List<byte[]> Take(string tag)
        {
            if (pending == null)
                return null;
            List<byte[]> taken = null;
            // Walking backwards lets RemoveAt run without skipping entries, and inserting at the
            // front keeps the written order: chunks A1, B, A2 give [A1, A2] and leave [B].
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                if (pending[i].Tag != tag)
                    continue;
                if (taken == null)
                    taken = new List<byte[]>();
                taken.Insert(0, pending[i].Data);
                pending.RemoveAt(i);
            }
            // Null, not an empty list, when nothing carries the tag or nothing is pending.
            return taken;
        }

        /// <summary>
        /// The bytes of the file added up.
        /// </summary>
        public static int Checksum(string path)
        {
            // Plain byte sum in an int; bytes 1, 2 and 255 give 258. A file over about eight
            // million bytes of 255 would overflow and wrap.
            int sum = 0;
            foreach (byte b in File.ReadAllBytes(path))
                sum += b;
            return sum;
        }
    }
}

/*
 * Keeps fixed pools of rising smoke puffs and spark columns, advances them in Tick and hands the
 * live ones to a swappable painter in Draw. A spawn call fills a free slot or is dropped when its
 * pool is full. Tick ages each entry and frees it when its time or frame count runs out. The
 * painter is built lazily from a saved preference, and Reset or the UseVfx setter disposes the old
 * one.
 */
using System;
using UnityEngine;
using VRopter.Missions;

namespace VRopter.World
{
    /// <summary>Paints what is drawn on the ground itself – the rising puffs and the spark columns.</summary>
    public static class WorldFx
    {
        /// <summary>
        /// One pool entry: live marks the slot as taken, and cls both picks the rise speed and is
        /// passed on to the painter.
        /// </summary>
        struct Puff
        {
            public bool live;
            public Vector3 pos;     // World units; rises as it ages.
            public float life;      // Seconds until it is gone.
            public int cls;
        }

        static readonly Puff[] puffs = new Puff[PuffSlots];
        const int PuffSlots = 100;
        const float PuffLife = 2f;
        public const float PuffRadius = 20f;
        /// <summary>
        /// Where the next search for a free puff slot starts, so slots are reused in turn rather
        /// than always the lowest free one.
        /// </summary>
        static int nextPuff;

        /// <summary>Starts a puff of smoke in the next free slot.</summary>
        public static void SpawnPuff(Vector3 units, int cls = Part.Smoke)
        {
            // Checks each slot at most once, starting at nextPuff and wrapping, so with nextPuff
            // 98 the order is 98, 99, 0, 1. With all 100 slots live the puff is dropped and no
            // sound plays.
            for (int i = 0; i < PuffSlots; i++)
            {
                int candidate = (nextPuff + i) % PuffSlots;
                if (puffs[candidate].live) continue;
                puffs[candidate] = new Puff
                {
                    live = true,
                    pos = units,
                    life = PuffLife,
                    cls = cls
                };
                nextPuff = (candidate + 1) % PuffSlots;
                // Roughly one class 2 puff in sixteen plays a sound.
                if (cls == 2 && (MsvcRand.Next() & 15) == 0) SimSound.Play(11, units);
                return;
            }
        }

        /// <summary>
        /// Upward speed in units per second for each class. Any class not listed, such as 6, rises
        /// at 15.
        /// </summary>
        static float Rise(int cls)
        {
            switch (cls)
            {
                case 0: return 10f;
                case 1: return 25f;
                case 2: return 17f;
                case 3: return 13f;
                case 4: return 30f;
                case 5: return 25f;
                case 10: return 20f;
                default: return 15f;
            }
        }

        const int ColumnSlots = 20;
        const int ColumnFrames = 9;

        public static readonly int[] ColumnPalette = { 15, 16, 17, 18, 25, 26, 27, 28, 29 };

        // Directions of the sparks a column throws on its first frame.
        static readonly Vector3[] SparkDirs =
        {
            Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back,
            new Vector3(1, 1, 1).normalized, new Vector3(-1, 1, 1).normalized, new Vector3(1, 1, -1).normalized, new Vector3(-1, 1, -1).normalized,
            new Vector3(1, -1, 1).normalized, new Vector3(-1, -1, 1).normalized, new Vector3(1, -1, -1).normalized, new Vector3(-1, -1, -1).normalized,
        };

        struct Column
        {
            public bool live;
            public Vector3 pos;     // 32 units below where it was spawned.
            public int frame;       // Frames seen so far.
            public int mode;        // Below 0: no sparks; otherwise its scale.
            public int eventId;
        }

        static readonly Column[] columns = new Column[ColumnSlots];

        /// <summary>Scale 4 << mode.</summary>
        public static float ColumnSize(int mode) => 4 << (mode & 31);

        /// <summary>Starts a column in the first free slot.</summary>
        public static void SpawnColumn(Vector3 units, int mode, int eventId = -1)
        {
            // Unlike puffs, the scan always starts at slot 0. With all 20 slots live the column is
            // dropped.
            for (int i = 0; i < ColumnSlots; i++)
            {
                if (columns[i].live) continue;
                columns[i] = new Column
                {
                    live = true,
                    pos = units + Vector3.down * 32f,
                    frame = 0,
                    mode = mode,
                    eventId = eventId,
                };
                return;
            }
        }

        public static void Tick(float dt)
        {
            for (int i = 0; i < PuffSlots; i++)
            {
                if (!puffs[i].live) continue;
                puffs[i].life -= dt;
                if (puffs[i].life <= 0f) puffs[i].live = false;
                else puffs[i].pos.y += Rise(puffs[i].cls) * dt;
            }
            for (int i = 0; i < ColumnSlots; i++)
            {
                if (!columns[i].live) continue;
                // The frame counts Tick calls, not seconds, so a column lasts nine ticks whatever
                // dt is. Its sparks come on the first tick after it spawns.
                columns[i].frame++;
                if (columns[i].frame == 1 && columns[i].mode >= 0)
                {
                    // The first frame throws sparks in every direction, 32 units above the column's foot.
                    int mode = columns[i].mode & 31;
                    // Adding back the 32 units taken off at spawn puts the sparks at the spawn
                    // point itself.
                    Vector3 at = columns[i].pos + Vector3.up * 32f;
                    foreach (var dir in SparkDirs)
                        Emitters.Spawn(Emitters.Spark, at, dir, mode, null, 20f, columns[i].eventId);
                }
                if (columns[i].frame >= ColumnFrames) columns[i].live = false;
            }
        }

        /// <summary>
        /// Frees every slot but keeps nextPuff and the painter. Reset also rewinds the cursor and
        /// drops the painter, so the next Visual access builds a new one from the saved preference.
        /// </summary>
        public static void Clear()
        {
            for (int i = 0; i < PuffSlots; i++) puffs[i].live = false;
            for (int i = 0; i < ColumnSlots; i++) columns[i].live = false;
        }

        public static void Reset()
        {
            Clear();
            nextPuff = 0;
            (visual as IDisposable)?.Dispose();
            visual = null;
        }

        static IWorldFxVisual visual;
        const string VfxPref = "WorldFx.Vfx";

        /// <summary>What is painted for these things. Defaults to the game's own sprites unless the Vfx preference is set.</summary>
        public static IWorldFxVisual Visual { get => visual ?? (visual = MakeVisual(PlayerPrefs.GetInt(VfxPref, 0) != 0)); set => visual = value; }

        /// <summary>Whether the puffs and columns are Vfx effects.</summary>
        public static bool UseVfx
        {
            get => Visual is VfxWorldFxVisual;
            set
            {
                // Setting the current value returns here, so the painter is not rebuilt and the
                // preference is not rewritten.
                if (value == UseVfx) return;
                (visual as IDisposable)?.Dispose();
                Visual = MakeVisual(value);
                PlayerPrefs.SetInt(VfxPref, value ? 1 : 0);
            }
        }

        static IWorldFxVisual MakeVisual(bool vfx) => vfx
            ? (IWorldFxVisual)new VfxWorldFxVisual()
            : new OriginalWorldFxVisual();

        public static void Draw()
        {
            IWorldFxVisual fx = Visual;
            // Building smoke is drawn even when the painter is null.
            BuildingSmoke.Draw();
            if (fx == null) return;
            for (int i = 0; i < PuffSlots; i++)
            {
                if (!puffs[i].live) continue;
                // The last argument is the puff's age as a fraction: with 1.5 of its 2 seconds
                // left it is 0.25, rising towards 1 as it dies.
                fx.Puff(puffs[i].pos, WorldFx.PuffRadius, puffs[i].cls, 1f - puffs[i].life / PuffLife);
            }
            for (int i = 0; i < ColumnSlots; i++)
            {
                if (!columns[i].live) continue;
                // The frame is held at most 8, the last of the nine. The size comes from the mode,
                // so mode 2 gives 4 << 2 = 16.
                fx.Column(columns[i].pos, ColumnSize(columns[i].mode), Mathf.Min(columns[i].frame, ColumnFrames - 1));
            }
        }
    }
}

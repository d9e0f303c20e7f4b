/*
 * Reads the hangar picture's clickable areas once from a binary resource and answers which area
 * lies under a point in picture coordinates. All loads the list on first use and keeps it. At
 * scans the list in resource order and returns the first area that contains the point, so earlier
 * records win where areas overlap. Each area tests containment according to its shape number.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VRopter.Hangar
{
    /// <summary>
    /// The clickable areas of the hangar picture and the ids they dispatch, read from
    /// an executable resource: a 16-byte header with the count at offset 12, then one
    /// record per area (id, shape, point count, then the points).
    /// </summary>
    public static class HangarHotspots
    {
        public const int ResourceId = 106;
        public const int CatalogId = 0;
        public const int MissionLogId = 1;
        public const int InventoryId = 2;
        public const int ExitId = 99;
        public const int TooltipStringBase = 100;
        const int Tag = 0x54505348;     // "HSPT"

        /// <summary>
        /// Cached on the first read of All. A missing or malformed resource caches an empty list,
        /// so the load is not retried.
        /// </summary>
        static List<Hotspot> all;

        public static IReadOnlyList<Hotspot> All
        {
            get
            {
                if (all == null) all = Load();
                return all;
            }
        }

        public static Hotspot At(float sceneX, float sceneY)
        {
            foreach (var hotspot in All)
            {
                if (hotspot.Contains(sceneX, sceneY)) return hotspot;
            }
            return null;
        }

        static List<Hotspot> Load()
        {
            var list = new List<Hotspot>();
            byte[] data = ExeResources.Data(ResourceId);
            // Data shorter than the header, or with any other tag, yields no areas instead of
            // throwing.
            if (data == null || data.Length < 16 || BitConverter.ToInt32(data, 0) != Tag) return list;
            int count = BitConverter.ToInt32(data, 12);
            // Stops after count records, or when a record's 16-byte header would run past the
            // data, so a count larger than the data holds just yields fewer areas. The first four
            // bytes of each record are not read.
            for (int offset = 16, index = 0; index < count && offset + 16 <= data.Length; index++)
            {
                int id = BitConverter.ToInt32(data, offset + 4);
                int shape = BitConverter.ToInt32(data, offset + 8);
                int pointCount = BitConverter.ToInt32(data, offset + 12);
                // A negative point count, or points running past the end, ends the read and keeps
                // the records already parsed.
                if (pointCount < 0 || offset + 16 + pointCount * 8 > data.Length) break;
                var points = new Vector2[pointCount];
                for (int p = 0; p < pointCount; p++)
                {
                    points[p] = new Vector2(
                        BitConverter.ToInt32(data, offset + 16 + p * 8),
                        BitConverter.ToInt32(data, offset + 20 + p * 8));
                }
                list.Add(new Hotspot { id = id, shape = shape, points = points });
                // Records vary in length: one with four points spans 16 + 4 * 8 = 48 bytes.
                offset += 16 + pointCount * 8;
            }
            return list;
        }

        public sealed class Hotspot
        {
            public int id;
            public int shape;
            public Vector2[] points;

            /// <summary>Shape 1 is a rectangle between two corners, shape 3 a polygon.</summary>
            public bool Contains(float x, float y)
            {
                if (shape == 1)
                {
                    // Inclusive on every edge, and the first corner must be the top-left one:
                    // corners (10,20) and (50,60) contain (50,20), but the same corners swapped
                    // contain nothing.
                    return points.Length >= 2 && x >= points[0].x && x <= points[1].x
                        && y >= points[0].y && y <= points[1].y;
                }
                if (shape != 3) return false;
                // Even-odd ray casting: each edge that crosses the horizontal line through y to
                // the right of x flips inside. The crossing test skips horizontal edges, so the
                // division never has a zero denominator.
                bool inside = false;
                for (int i = 0, j = points.Length - 1; i < points.Length; j = i++)
                {
                    if ((points[i].y > y) != (points[j].y > y)
                        && x < (points[j].x - points[i].x) * (y - points[i].y) / (points[j].y - points[i].y) + points[i].x)
                    {
                        inside = !inside;
                    }
                }
                return inside;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using UnityEngine;
using VRopter.Menus;
using VRopter.Missions;
using VRopter.People;

namespace VRopter.World.Vehicles
{
    /// <summary>
    /// The planes, boats and train that pass near the camera: running them together, and the
    /// helpers they share, in tiles and sim units.
    /// </summary>
    public static class AmbientVehicles
    {
        /// <summary>Tiles from the camera (the larger of the two sides) past which a vehicle leaves.</summary>
        const int FarTiles = 32;
        /// <summary>A spawn ring's step in tiles: ring 3 lies 24 tiles out, inside FarTiles.</summary>
        const int RingTiles = 8;
        /// <summary>Sim units above the ground searched for a track's deck.</summary>
        const float DeckProbe = 128f;

        public static void Reset()
        {
            Planes.Reset();
            Boats.Reset();
            Train.Reset();
        }

        public static void Tick(float dt)
        {
            Planes.Tick(dt);
            Boats.Tick(dt);
            Train.Tick(dt);
        }

        public static void Draw()
        {
            Planes.Draw();
            Boats.Draw();
            Train.Draw();
        }

        public static void SaveChunks(List<WorldSave.Chunk> chunks)
        {
            Boats.SaveChunks(chunks);
            Planes.SaveChunks(chunks);
            Train.SaveChunks(chunks);
        }

        /// <summary>Boats and planes do not despawn before restoring, so everything is reset first.</summary>
        public static void RestoreFromSave()
        {
            Reset();
            Boats.RestoreFromSave();
            Planes.RestoreFromSave();
            Train.RestoreFromSave();
        }

        public static bool TooFarFromCamera(Vector2Int tile)
        {
            MissionWorld.CameraTile(out int x, out int y);
            return Mathf.Max(Mathf.Abs(tile.x - x), Mathf.Abs(tile.y - y)) > FarTiles;
        }

        /// <summary>
        /// A tile on a ring round the camera's tile, at one of 16 compass points (index 0 along +x,
        /// turning toward +y); it may lie off the map.
        /// </summary>
        public static Vector2Int SpawnPoint(int index, int ring)
        {
            MissionWorld.CameraTile(out int x, out int y);
            float angle = (index & 15) * Mathf.PI / 8f;
            float reach = ring * RingTiles;
            return new Vector2Int(x + Mathf.RoundToInt(Mathf.Cos(angle) * reach), y + Mathf.RoundToInt(Mathf.Sin(angle) * reach));
        }

        /// <summary>
        /// Offers the tiles on the map round (x, y) to visit, the centre first and then ring by ring
        /// out to the given number of rings; true as soon as visit accepts one.
        /// </summary>
        public static bool SquareSpiral(int x, int y, int legs, Func<int, int, bool> visit) =>
            SimSpace.Rings(x, y, legs, (tx, ty) => SimSpace.OnMap(tx, ty) && visit(tx, ty));

        /// <summary>The level direction of a heading in degrees: 0 along +z, 90 along +x.</summary>
        public static Vector3 Dir(float degrees)
        {
            float r = degrees * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(r), 0f, Mathf.Cos(r));
        }

        /// <summary>Whether a point in sim units is inside the main camera's view.</summary>
        public static bool InView(Vector3 units)
        {
            Camera cam = Camera.main;
            if (cam == null) return false;
            var planes = GeometryUtility.CalculateFrustumPlanes(cam);
            return GeometryUtility.TestPlanesAABB(planes, new Bounds(SimSpace.ToWorld(units), Vector3.one * (SimSpace.UnitsPerTile * SimSpace.WorldPerUnit)));
        }

        /// <summary>The height in sim units of what stands on a tile: its building, else its own object; 0 for bare ground.</summary>
        public static float ObjectHeight(int x, int y)
        {
            XBLD xbld = SimSpace.Xbld;
            if (xbld == null || !SimSpace.OnMap(x, y)) return 0f;
            if (!xbld.TryGetBuildingAt(x, y, out Vector2Int at)) at = new Vector2Int(x, y);
            XBLD.Placement p = xbld.placements[at.x, at.y];
            Mesh mesh = p.exists ? VRopter2K.MAX.MAX.GetMesh(p.model) : null;
            return mesh != null ? mesh.bounds.max.y * p.scale / SimSpace.WorldPerUnit : 0f;
        }

        /// <summary>The top of the track or deck under a point, in sim units; the ground where there is none.</summary>
        public static float TopSurface(Vector3 units, float ground)
        {
            XBLD xbld = SimSpace.Xbld;
            if (xbld == null || xbld.RoadsRoot == null) return ground;
            Vector3 from = SimSpace.ToWorld(new Vector3(units.x, ground + DeckProbe, units.z));
            Vector3 down = SimSpace.DirectionToWorld(Vector3.down);
            float top = ground;
            foreach (RaycastHit hit in Physics.RaycastAll(from, down, 2 * DeckProbe * SimSpace.WorldPerUnit, ~0, QueryTriggerInteraction.Ignore))
                if (hit.collider.transform.parent == xbld.RoadsRoot) top = Mathf.Max(top, SimSpace.FromWorld(hit.point).y);
            return top;
        }

        /// <summary>Removes the people of a mission; -1 names no mission and removes nobody.</summary>
        public static void RemovePeople(int eventId)
        {
            PedestrianSystem people = PedestrianSystem.Instance;
            if (eventId < 0 || people == null) return;
            foreach (Person p in new List<Person>(people.People))
                if (p.Alive && p.OwnerEvent == eventId) p.Remove();
        }
    }
}

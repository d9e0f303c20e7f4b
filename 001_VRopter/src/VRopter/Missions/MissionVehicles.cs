/*
 * Keeps four lists of mission vehicles, one per kind constant, and tile-space helpers over the
 * loaded city. Vehicles join with Register and leave with Unregister, and FindNearest scans one
 * kind for the closest spawned vehicle. MissionWorld finds the XBLD and XTER objects on demand,
 * caches them, and converts between tile cells and world positions through the XBLD grid
 * transform.
 */
using System.Collections.Generic;
using UnityEngine;
using VRopter.People;
using VRopter.World;

namespace VRopter.Missions {
/// <summary>Registry of mission vehicles by kind.</summary>
public static class MissionVehicles {
	public const int Ambulance=0, Police=1, FireTruck=2, Criminal=3;
	private static readonly List<IMissionVehicle>[] lists={new(),new(),new(),new()};
	public static void Reset(){ foreach(var l in lists) l.Clear(); }
	/// <summary>
	/// Out-of-range kinds, null and already-listed vehicles are ignored, so a vehicle appears at
	/// most once per list.
	/// </summary>
	public static void Register(int kind, IMissionVehicle v){ if(kind<0||kind>3||v==null||lists[kind].Contains(v))return; lists[kind].Add(v); }
	public static void Unregister(IMissionVehicle v){ foreach(var l in lists) l.Remove(v); }
	/// <summary>
	/// Returns the live list, so changing it while enumerating throws; unknown kinds yield an empty
	/// sequence.
	/// </summary>
	public static IEnumerable<IMissionVehicle> OfKind(int kind)=> kind>=0&&kind<=3?lists[kind]:(System.Array.Empty<IMissionVehicle>());
	public static IMissionVehicle FindNearest(int kind,int x,int y){
		if(kind<0||kind>3) return null; IMissionVehicle best=null; int bestDistance=int.MaxValue;
		// The strict < keeps the earlier-registered vehicle on a tie; unspawned entries are
		// skipped, so the result is null when none is spawned.
		foreach(var m in lists[kind]){ if(m==null||!m.Spawned)continue; var p=m.SimPosition; int d=SimSpace.OctagonTiles(SimSpace.TileX(p),SimSpace.TileY(p),x,y); if(d<bestDistance){bestDistance=d;best=m;} }
		return best;
	}
}

/// <summary>Tile-space access to the loaded city, the camera and the player.</summary>
public static class MissionWorld {
	private static XBLD xbld; private static XTER xter;
	/// <summary>
	/// Unity's object test treats a destroyed object as missing, so the cache is looked up again
	/// after it is gone.
	/// </summary>
	public static XBLD Xbld { get => xbld ? xbld : (xbld = Object.FindAnyObjectByType<XBLD>()); }
	public static XTER Xter { get => xter ? xter : (xter = Object.FindAnyObjectByType<XTER>()); }
	public static Transform Grid => Xbld ? Xbld.Grid : null;
	public static bool OnMap(int x,int y)=> x>=0&&x<128&&y>=0&&y<128;
	public static int Building(int x,int y)=> Xbld && OnMap(x,y) ? Xbld.bytes[x,y] : -1;
	public static int BuildingFlags(int id)=> BuildingFlagTable.Flags(id);
	public static Vector3 TileToWorld(int x,int y,float localHeight=0f){
		// Tile x maps to local z and y to local x, plus 0.5 for the cell centre: tile (3,5)
		// becomes local (5.5, h, 3.5).
		var g=Grid; if(!g)return Vector3.zero; return g.TransformPoint(new Vector3(y+0.5f,localHeight,x+0.5f));
	}
	/// <summary>
	/// Inverts TileToWorld by flooring; with no grid the world position is used as local.
	/// </summary>
	public static void WorldToTile(Vector3 world,out int x,out int y){ var g=Grid; var l=g?g.InverseTransformPoint(world):world; x=Mathf.FloorToInt(l.z);y=Mathf.FloorToInt(l.x); }
	/// <summary>
	/// Without a main camera the centre 64,64 of the 128-cell map is returned.
	/// </summary>
	public static void CameraTile(out int x,out int y){ var c=Camera.main; if(!c){x=y=64;return;} WorldToTile(c.transform.position,out x,out y); }
	public static HelicopterControls.HelicopterControl Helicopter=>HelicopterControls.HelicopterFleet.Instance?HelicopterControls.HelicopterFleet.Instance.Active:null;
	public static bool PlayerOnFoot=>PedestrianSystem.Instance!=null&&PedestrianSystem.Instance.PlayerOnFoot;
	/// <summary>
	/// Gives -1,-1 and false when no helicopter is active or the player is on foot.
	/// </summary>
	public static bool HelicopterTile(out int x,out int y){ var h=Helicopter; if(!h||PlayerOnFoot){x=y=-1;return false;} WorldToTile(h.transform.position,out x,out y);return true; }
	public static int CellHeight(int x,int y)=>BuildingFlagTable.Storeys(Building(x,y));
}

}

/*
 * Drives one fire truck's water spray. Fixed 0.05 s steps pick the nearest burning flame, car or
 * debris within five tiles and aim at it horizontally. Each step sweeps the elevation up and down
 * and spawns a spray emitter above the truck.
 */
using UnityEngine;
using VRopter.Traffic;
namespace VRopter.Fire {
public sealed class FireTruckSpray {
  const float Frame=0.05f; public const int Rings=5;
  const float NozzleHeight=30f,ElevationStep=0.1f,BuildingMaxElevation=4f,ObjectMaxElevation=3f;
  /// <summary>
  /// These are static, so every truck shares one elevation sweep.
  /// </summary>
  static float elevation,step=ElevationStep;
  public bool Active=>flame!=null||car!=null||debris!=null;
  float clock; FireSystem.Flame flame; TrafficCar car; VRopter.World.Emitters.Slot debris;
  Vector3 aim; float distance;
  public void Reset(){flame=null;car=null;debris=null;clock=0;}
  public void Tick(float dt,TrafficCar truck,TrafficSystem traffic){
    clock+=dt;
    for(int i=0;clock>=Frame;){clock-=Frame;
      // At most four steps run per Tick and the rest of the backlog is dropped: for example, dt
      // 0.3 makes six frames due, four run, and clock resets to 0.
      if(++i>4){clock=0;break;}
      Update(truck,traffic);
    }
  }
  void Update(TrafficCar truck,TrafficSystem traffic){
    var nozzle=truck.SimPosition;
    if(flame==null&&car==null&&debris==null){if(!Acquire(nozzle,traffic))return;Aim(nozzle);}
    // A target that has gone out (flame not live, car dead or no longer burning, debris gone or
    // not burning) is dropped and replaced, and nothing is sprayed this step.
    if(flame!=null?!flame.live:car!=null?!(car.alive&&car.burning):!(debris.live&&(debris.node.flags&(int)EmitterFlag.Burn)!=0)){
      flame=null;car=null;debris=null;
      if(Acquire(nozzle,traffic))Aim(nozzle);return;
    }
    elevation+=step;
    var maxElevation=flame!=null?BuildingMaxElevation:ObjectMaxElevation;
    if(elevation>maxElevation){step=-ElevationStep;elevation=maxElevation;}
    else if(elevation<0){elevation=0;step=ElevationStep;}
    var direction=new Vector3(aim.x,elevation,aim.z).normalized;
    World.Emitters.Spawn((int)EmitterFlag.Spray,nozzle+Vector3.up*NozzleHeight,direction,1,truck.node,
      Missions.MsvcRand.Next(100)+distance*.5f);
    if(Missions.MsvcRand.Next(8)==0&&Acquire(nozzle,traffic))Aim(nozzle);
  }
  bool Acquire(Vector3 from,TrafficSystem traffic){
    flame=null;car=null;debris=null;
    int tx=World.SimSpace.TileX(from),ty=World.SimSpace.TileY(from);
    int bestStep=int.MaxValue,ties=0;
    foreach(var f in FireSystem.LiveFlames()){
      // This is the Chebyshev tile distance. Ties at the best ring are kept by reservoir sampling,
      // so with three equally near flames each wins with chance 1/3.
      var s=Mathf.Max(Mathf.Abs(f.tx-tx),Mathf.Abs(f.ty-ty));
      if(s>Rings||s>bestStep)continue;
      if(s<bestStep){bestStep=s;ties=0;}
      if(Missions.MsvcRand.Next(++ties)==0)flame=f;
    }
    var burningCar=traffic!=null?traffic.FindBurningCar(from,Rings):null;
    if(burningCar!=null){
      var position=burningCar.SimPosition;
      var s=Mathf.Max(Mathf.Abs(World.SimSpace.TileX(position)-tx),Mathf.Abs(World.SimSpace.TileY(position)-ty));
      // A car replaces a flame only when it is strictly nearer, and debris must likewise beat the
      // best so far.
      if(flame==null||s<bestStep){flame=null;car=burningCar;bestStep=s;}
    }
    var burningDebris=World.Emitters.FindBurningDebris(from,Rings,out var debrisStep);
    if(burningDebris!=null&&((flame==null&&car==null)||debrisStep<bestStep)){
      flame=null;car=null;debris=burningDebris;
    }
    return flame!=null||car!=null||debris!=null;
  }
  void Aim(Vector3 from){
    var delta=((flame!=null?flame.pos:car!=null?car.SimPosition:debris.pos)-from);
    // Update uses only x and z of aim. Forward is the fallback when the target sits on the nozzle.
    distance=delta.magnitude;aim=distance>1e-4f?delta/distance:Vector3.forward;
  }
}
}

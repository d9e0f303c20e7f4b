/*
 * Sets off the pending meltdown: it clears the flag, plays a blast at Origin and raises Flash. It
 * then destroys every node whose flags overlap CrashedFlags, and the helicopter model if it is
 * airborne.
 */
using System.Collections.Generic;
using UnityEngine;
namespace VRopter.Fire {
public static class Meltdown {
  const int CrashedFlags=24;
  public static Vector3 Origin;
  public static event System.Action Flash;
  public static void Trigger() {
    FireSystem.MeltdownPending=false;
    AudioPlayer.Play3DAt("blast.wav",World.SimSpace.ToWorld(Origin),100f,4000f,SoundCategory.Effects);
    Flash?.Invoke();
    foreach(var node in new List<World.SimNode>(World.SimNodes.All))
      if((node.flags&CrashedFlags)!=0)World.SimNodes.Interact(World.Interaction.Destroyed,null,node,-1,0);
    var helicopter=Missions.MissionWorld.Helicopter;
    if(helicopter!=null&&helicopter.model!=null&&!helicopter.grounded)helicopter.model.Destroy();
  }
}
}

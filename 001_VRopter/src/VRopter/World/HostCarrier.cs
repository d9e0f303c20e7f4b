using System;
using UnityEngine;
using VRopter.People;

namespace VRopter.World
{
    /// <summary>A vehicle people ride on (a boat, the train, the bucket): its place in sim units and whether it is still there.</summary>
    public class HostCarrier : ICarrier
    {
        readonly Func<Vector3> position;
        readonly Func<bool> alive;
        /// <summary>Sim units round the vehicle's centre where riders stand.</summary>
        public readonly float radius;

        public HostCarrier(Func<Vector3> position, Func<bool> alive, float radius)
        {
            this.position = position;
            this.alive = alive;
            this.radius = radius;
        }

        /// <summary>In grid-local tile units, as people keep their place.</summary>
        public Vector3 Local => position() / SimSpace.UnitsPerTile;
        public bool Alive => alive();
    }
}

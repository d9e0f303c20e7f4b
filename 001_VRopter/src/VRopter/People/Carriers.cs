using System.Collections.Generic;
using UnityEngine;
using VRopter.HelicopterControls;

namespace VRopter.People
{
    // Something a person can ride or stand on: the helicopter, its harness, a boat, the train,
    // another person or the player.
    public interface ICarrier
    {
        // In grid-local tile units, like Person.Local.
        Vector3 Local { get; }
        bool Alive { get; }
    }

    // A vehicle that owns mission people, such as an emergency car.
    public interface IMissionVehicle
    {
        bool Spawned { get; }
        Vector3 SimPosition { get; }
        void SignalDone(int message);
    }

    // Riding inside the helicopter's body, on one of its seats. One carrier per helicopter, so
    // riders and saves can compare it by reference.
    public sealed class HeliBodyCarrier : ICarrier
    {
        static readonly Dictionary<HelicopterTools, HeliBodyCarrier> made = new Dictionary<HelicopterTools, HeliBodyCarrier>();

        public readonly HelicopterTools tools;

        HeliBodyCarrier(HelicopterTools tools) { this.tools = tools; }

        // Null without a helicopter.
        public static HeliBodyCarrier For(HelicopterTools tools)
        {
            if (tools == null) return null;
            if (!made.TryGetValue(tools, out var carrier)) made[tools] = carrier = new HeliBodyCarrier(tools);
            return carrier;
        }

        public HelicopterControl Heli => tools != null ? tools.GetComponent<HelicopterControl>() : null;

        public Vector3 Local => tools != null ? tools.SimPosition / Person.UnitsPerTile : Vector3.zero;

        // Gone with the helicopter.
        public bool Alive => tools != null;
    }

    // Hanging on the helicopter's rescue harness, at the rope's end. It stays alive while the
    // harness is reeled in, so the rider can move into the body once it is stowed.
    public sealed class HarnessCarrier : ICarrier
    {
        static readonly Dictionary<HelicopterTools, HarnessCarrier> made = new Dictionary<HelicopterTools, HarnessCarrier>();

        public readonly HelicopterTools tools;

        HarnessCarrier(HelicopterTools tools) { this.tools = tools; }

        // Null without a helicopter.
        public static HarnessCarrier For(HelicopterTools tools)
        {
            if (tools == null) return null;
            if (!made.TryGetValue(tools, out var carrier)) made[tools] = carrier = new HarnessCarrier(tools);
            return carrier;
        }

        public Vector3 Local => tools != null ? tools.RopeEndPosition / Person.UnitsPerTile : Vector3.zero;

        public bool Alive => tools != null;
    }
}

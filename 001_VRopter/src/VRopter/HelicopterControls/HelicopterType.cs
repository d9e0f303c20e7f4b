/*
 * Plain data asset made from the editor's asset menu; it has no methods, so other code reads its
 * public fields directly, and only repairRate and fuelCost start with defaults (1 and 3) when a
 * new asset is created.
 */
using UnityEngine;

namespace VRopter.HelicopterControls
{
    // A helicopter body as data: identity, models and sounds, and the
    // flight tuning and running costs that set it apart from the others.
    [CreateAssetMenu(menuName = "VRopter/Helicopter Type")]
    public class HelicopterType : ScriptableObject
    {
        [Header("Identity")]
        public string displayName;
        [Tooltip("The original's runtime type index (0 Jet Ranger .. 8 MD520); keys the career owned-helicopter mask.")]
        public int typeIndex;
        public string bodyModel;
        public string rotorModel;
        public string engineLoop;
        public int seats;
        public bool noTailRotor;
        /// <summary>
        /// The flags combine bitwise, so a mask of 0x05 turns on both the bucket and the harness
        /// flaps.
        /// </summary>
        [Tooltip("Cockpit tool flaps: 0x01 bucket, 0x02 megaphone, 0x04 harness, 0x08 tear gas, 0x10 water cannon.")]
        public int equipmentMask;

        [Header("heli.twk")]
        public float maxBank;
        public float maxSlide;
        public float maxPitch;
        public float pitchRate;
        public float yawRate;
        public float rollRate;
        public float slideRate;
        public float climbRate;
        public int maxLoad;
        public float maxYawRate;
        public float fuelRate;
        public int newCost;
        public int maxDamage;
        public float fuelGallons;
        public float repairRate = 1f;
        public float fuelCost = 3f;
    }
}

using System;
using UnityEngine;

namespace VRopter.Core
{
    /// <summary>A building's own smoke plume: the prefab (else the shared one), moved and scaled.</summary>
    [Serializable]
    public class BuildingSmokeOverride
    {
        public GameObject prefab;
        public Vector3 offset;
        public float scale = 1f;
    }
}

using System;
using UnityEngine;

namespace VRopter
{
    /// <summary>Game-wide events: OnCityLoaded is raised once a city is built and every system of the
    /// city scene is installed.</summary>
    public static class GameEvents
    {
        public static event Action OnCityLoaded;

        public static void RaiseCityLoaded()
        {
            if (OnCityLoaded == null) return;
            foreach (Action handler in OnCityLoaded.GetInvocationList())
            {
                // A system that fails is logged, and the others still hear of the city.
                try { handler(); }
                catch (Exception error) { Debug.LogException(error); }
            }
        }
    }
}

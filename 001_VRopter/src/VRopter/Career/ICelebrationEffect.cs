using UnityEngine;

namespace VRopter.Career
{
    /// <summary>What plays at the airport while the career celebration is on (see CelebrationHost).</summary>
    public interface ICelebrationEffect
    {
        /// <summary>Starts, or restarts, the effect at the airport terminal.</summary>
        void Begin(Vector3 airport);
        /// <summary>Stops starting anything new; what is already under way may finish.</summary>
        void End();
    }
}

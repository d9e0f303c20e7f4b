// Stand-in for Unity's Rigidbody (UnityEngine): holds its values and simulates nothing; bodies move only as code moves them.
namespace UnityEngine
{
    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
    }
}

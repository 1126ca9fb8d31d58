// Stand-in for Unity's Rigidbody: holds a velocity; nothing is simulated.
namespace UnityEngine
{
    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
    }
}

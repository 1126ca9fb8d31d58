using UnityEngine;

namespace SmarterHoe.Visuals
{
    /// <summary>
    /// A candidate planting position in a grid layout.
    /// </summary>
    public class GridPlantPoint
    {
        public Vector3 Position;
        public Quaternion Rotation;
        public bool IsValid;
        /// <summary>
        /// Empty when valid; a reason string is expected only when IsValid is false.
        /// </summary>
        public string InvalidReason = "";
        public bool HasSeed;
        /// <summary>
        /// Squared distance avoids a square root and still orders points by distance.
        /// </summary>
        public float SqrDistFromCenter;
    }
}

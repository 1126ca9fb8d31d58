// Stand-in for Unity's Renderer, LineRenderer, Projector, MeshFilter and LODGroup: components that only hold what they would draw.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private MaterialPropertyBlock block;

        public bool enabled { get; set; } = true;
        public Material material { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block = properties;
        }
    }

    public class LineRenderer : Renderer
    {
        private List<Vector3> positions = new List<Vector3>();

        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public bool useWorldSpace { get; set; } = true;

        // Growing keeps the old points and pads with zero; shrinking drops the tail, as Unity does.
        public int positionCount
        {
            get => positions.Count;
            set
            {
                while (positions.Count < value)
                {
                    positions.Add(Vector3.zero);
                }
                if (positions.Count > value)
                {
                    positions.RemoveRange(value, positions.Count - value);
                }
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            positions[index] = position;
        }

        public Vector3 GetPosition(int index) => positions[index];

        // A clone draws its own copy of the line.
        internal override void ResetForClone(GameObject owner)
        {
            base.ResetForClone(owner);
            positions = new List<Vector3>(positions);
        }
    }

    public class Projector : Behaviour
    {
        public float orthographicSize { get; set; } = 2f;
    }

    // Only tested for by type (src keeps these when stripping a copy down to its looks).
    public class MeshFilter : Component
    {
    }

    public class LODGroup : Component
    {
    }
}

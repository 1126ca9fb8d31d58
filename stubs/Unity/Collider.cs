// Stand-in for Unity's Collider, BoxCollider and CapsuleCollider: shapes that physics queries test.
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public virtual Vector3 ClosestPoint(Vector3 position) => transform.position;

        // Marches along the ray by the distance to the shape, which is exact for the convex shapes here.
        public virtual bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            float travelled = 0f;
            Vector3 p = ray.origin;
            // Gives up after 128 steps, so a ray passing close by a shape can miss it where
            // Unity's exact test would report a hit.
            for (int i = 0; i < 128 && travelled <= maxDistance; i++)
            {
                float gap = Vector3.Distance(ClosestPoint(p), p);
                if (gap < 1e-4f)
                {
                    if (i == 0)
                    {
                        // As in Unity, a ray starting inside a collider does not hit it.
                        return false;
                    }
                    hitInfo = new RaycastHit { collider = this, point = p, distance = travelled };
                    return true;
                }
                travelled += gap;
                p = ray.GetPoint(travelled);
            }
            return false;
        }

        // Axis-aligned box around the eight corners of a local box.
        protected Bounds WorldBounds(Vector3 localCenter, Vector3 localSize)
        {
            Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            Vector3 hi = -lo;
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3(
                    localCenter.x + localSize.x * ((i & 1) == 0 ? -0.5f : 0.5f),
                    localCenter.y + localSize.y * ((i & 2) == 0 ? -0.5f : 0.5f),
                    localCenter.z + localSize.z * ((i & 4) == 0 ? -0.5f : 0.5f));
                Vector3 w = transform.TransformPoint(corner);
                lo = new Vector3(Math.Min(lo.x, w.x), Math.Min(lo.y, w.y), Math.Min(lo.z, w.z));
                hi = new Vector3(Math.Max(hi.x, w.x), Math.Max(hi.y, w.y), Math.Max(hi.z, w.z));
            }
            return new Bounds((lo + hi) * 0.5f, hi - lo);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds => WorldBounds(center, size);

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position);
            Vector3 lo = center - size * 0.5f;
            Vector3 hi = center + size * 0.5f;
            var clamped = new Vector3(Mathf.Clamp(local.x, lo.x, hi.x), Mathf.Clamp(local.y, lo.y, hi.y), Mathf.Clamp(local.z, lo.z, hi.z));
            return transform.TransformPoint(clamped);
        }
    }

    // Upright along the local Y axis, as the built-in cylinder primitive has it.
    public class CapsuleCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        /// <summary>
        /// There is no center offset, so the capsule always sits at the transform's position, as
        /// Unity's does with its default center of zero.
        /// </summary>
        private void Axis(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            r = radius * Math.Max(Math.Abs(s.x), Math.Abs(s.z));
            float half = Math.Max(height * Math.Abs(s.y) * 0.5f - r, 0f);
            Vector3 axis = transform.up;
            a = transform.position - axis * half;
            b = transform.position + axis * half;
        }

        public override Bounds bounds
        {
            get
            {
                Axis(out Vector3 a, out Vector3 b, out float r);
                Vector3 lo = new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z)) - Vector3.one * r;
                Vector3 hi = new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z)) + Vector3.one * r;
                return new Bounds((lo + hi) * 0.5f, hi - lo);
            }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Axis(out Vector3 a, out Vector3 b, out float r);
            Vector3 onAxis = Physics.ClosestOnSegment(a, b, position);
            Vector3 offset = position - onAxis;
            return offset.magnitude <= r ? position : onAxis + offset.normalized * r;
        }
    }
}

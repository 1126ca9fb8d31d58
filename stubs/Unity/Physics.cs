// Stand-in for Unity's Physics, Ray, RaycastHit, LayerMask and QueryTriggerInteraction: queries over the live colliders.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct Ray
    {
        private Vector3 rayOrigin;
        private Vector3 rayDirection;

        public Ray(Vector3 origin, Vector3 direction)
        {
            rayOrigin = origin;
            rayDirection = direction.normalized;
        }

        public Vector3 origin
        {
            get => rayOrigin;
            set => rayOrigin = value;
        }

        public Vector3 direction
        {
            get => rayDirection;
            set => rayDirection = value.normalized;
        }

        public Vector3 GetPoint(float distance) => rayOrigin + rayDirection * distance;
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public float distance { get; set; }
    }

    /// <summary>
    /// Only Ignore is defined here; Unity's enum also has UseGlobal and Collide.
    /// </summary>
    public enum QueryTriggerInteraction
    {
        Ignore,
    }

    public static class LayerMask
    {
        // The one fixed table of layer names; a layer's number is its index.
        private static readonly string[] names =
        {
            "Default", "terrain", "piece", "piece_nonsolid", "static_solid", "Default_small", "item",
            "character", "character_net", "vehicle", "viewblock", "pickable", "ghost",
        };

        public static int NameToLayer(string layerName) => System.Array.IndexOf(names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }

    public static class Physics
    {
        public const int AllLayers = -1;

        private static IEnumerable<Collider> Colliders(int layerMask)
        {
            return Object.Live.OfType<Collider>()
                .Where(c => c.enabled && c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0)
                .ToList();
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            bool found = false;
            foreach (Collider c in Colliders(layerMask))
            {
                if (c.Raycast(ray, out RaycastHit hit, maxDistance) && (!found || hit.distance < hitInfo.distance))
                {
                    hitInfo = hit;
                    found = true;
                }
            }
            return found;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            return Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask);
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask)
        {
            int count = 0;
            foreach (Collider c in Colliders(layerMask))
            {
                if (count == results.Length)
                {
                    break;
                }
                if (Vector3.Distance(c.ClosestPoint(position), position) <= radius)
                {
                    results[count++] = c;
                }
            }
            return count;
        }

        /// <summary>
        /// queryTriggerInteraction is never read, so this stub does not leave out trigger
        /// colliders, unlike Unity, where Ignore excludes them from the results.
        /// </summary>
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (Collider c in Colliders(layerMask))
            {
                if (count == results.Length)
                {
                    break;
                }
                // Alternate between the nearest point on the axis and the nearest point on the collider;
                // for convex shapes this closes in on the pair of nearest points.
                Vector3 onAxis = ClosestOnSegment(point0, point1, c.bounds.center);
                Vector3 onCollider = c.ClosestPoint(onAxis);
                for (int i = 0; i < 8; i++)
                {
                    onAxis = ClosestOnSegment(point0, point1, onCollider);
                    onCollider = c.ClosestPoint(onAxis);
                }
                if (Vector3.Distance(onAxis, onCollider) <= radius)
                {
                    results[count++] = c;
                }
            }
            return count;
        }

        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len = ab.sqrMagnitude;
            float t = len > 0f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / len) : 0f;
            return a + ab * t;
        }
    }
}

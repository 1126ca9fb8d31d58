// Stand-in for Unity's GameObject: a named node holding a Transform and components, active or not.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfValue = true;

        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform();
            t.gameObject = this;
            components.Add(t);
        }

        public int layer { get; set; }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => activeSelfValue;

        public bool activeInHierarchy
        {
            get
            {
                Transform parent = transform.parent;
                return activeSelfValue && (parent == null || parent.gameObject.activeInHierarchy);
            }
        }

        /// <summary>
        /// Activation only runs Awake here, and no OnEnable or OnDisable is sent either way; Unity
        /// sends OnEnable to enabled behaviours when the object becomes active and OnDisable when
        /// it goes inactive.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelfValue = value;
            if (value)
            {
                AwakeHierarchy();
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.gameObject = this;
            components.Add(c);
            if (activeInHierarchy)
            {
                c.RunAwake();
            }
            return c;
        }

        // Awake runs once, when the component's GameObject is first active in the hierarchy.
        internal void AwakeHierarchy()
        {
            if (!activeInHierarchy)
            {
                return;
            }
            foreach (Component c in components.ToArray())
            {
                if (!c.awoken && !c.destroyed)
                {
                    c.RunAwake();
                }
            }
            foreach (Transform child in transform.children.ToArray())
            {
                child.gameObject.AwakeHierarchy();
            }
        }

        internal void DestroyHierarchy()
        {
            foreach (Transform child in transform.children.ToArray())
            {
                child.gameObject.DestroyHierarchy();
            }
            for (int i = components.Count - 1; i >= 1; i--)
            {
                components[i].DestroyComponent();
            }
            transform.SetParentQuietly(null, false);
            transform.MarkDestroyed();
            MarkDestroyed();
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T found && !c.destroyed)
                {
                    return found;
                }
            }
            return default;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }


        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var result = new List<T>();
            Collect(includeInactive, result);
            return result.ToArray();
        }

        private void Collect<T>(bool includeInactive, List<T> result)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }
            foreach (Component c in components)
            {
                if (c is T found && !c.destroyed)
                {
                    result.Add(found);
                }
            }
            foreach (Transform child in transform.children)
            {
                child.gameObject.Collect(includeInactive, result);
            }
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeInHierarchy)
                {
                    continue;
                }
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        // A unit shape with a renderer and its collider, as Unity's built-in primitives come.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // Only a Renderer and a collider are added; Unity's primitives also carry a MeshFilter
            // holding the shape's mesh.
            var go = new GameObject(type.ToString());
            go.AddComponent<Renderer>();
            if (type == PrimitiveType.Cube)
            {
                go.AddComponent<BoxCollider>();
            }
            else
            {
                go.AddComponent<CapsuleCollider>();
            }
            return go;
        }
    }

    /// <summary>
    /// Only Cylinder and Cube exist here; Unity also has Sphere, Capsule, Plane and Quad.
    /// </summary>
    public enum PrimitiveType
    {
        Cylinder,
        Cube,
    }
}

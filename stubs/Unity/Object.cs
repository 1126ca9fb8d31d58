// Stand-in for Unity's Object: identity, destruction (a destroyed object compares equal to null), Instantiate and Destroy.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        // Every live object in creation order, so the frame step and physics can find behaviours and colliders.
        internal static readonly List<Object> Live = new List<Object>();
        private static int nextInstanceId = 1;

        private int instanceId;
        private string objectName = "";
        internal bool destroyed;

        public Object()
        {
            Register();
        }

        private void Register()
        {
            instanceId = nextInstanceId++;
            destroyed = false;
            Live.Add(this);
        }

        // A component's name is its GameObject's name.
        public virtual string name
        {
            get => objectName;
            set => objectName = value;
        }

        public int GetInstanceID() => instanceId;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        private static bool IsAlive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        public static implicit operator bool(Object exists) => IsAlive(exists);

        public static bool operator ==(Object x, Object y)
        {
            bool xAlive = IsAlive(x);
            bool yAlive = IsAlive(y);
            if (!xAlive || !yAlive)
            {
                return xAlive == yAlive;
            }
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => instanceId;

        public static void Destroy(Object obj)
        {
            // Destroy takes effect at once here, just as DestroyImmediate does; Unity delays it
            // until after the current Update loop, so the object still exists for the rest of that
            // frame.
            DestroyNow(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            DestroyNow(obj);
        }

        private static void DestroyNow(Object obj)
        {
            if (!IsAlive(obj))
            {
                return;
            }
            if (obj is GameObject go)
            {
                go.DestroyHierarchy();
            }
            else if (obj is Transform t)
            {
                // Unity refuses to destroy a Transform on its own; the GameObject must go instead.
                Debug.LogError("Destroying the transform component is not permitted: " + t.name);
            }
            else if (obj is Component c)
            {
                c.DestroyComponent();
            }
            else
            {
                obj.MarkDestroyed();
            }
        }

        internal void MarkDestroyed()
        {
            destroyed = true;
            Live.Remove(this);
        }

        // As in Unity, objects on inactive GameObjects are left out.
        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object
        {
            var found = new List<T>();
            foreach (Object o in Live)
            {
                GameObject owner = o is Component c ? c.gameObject : o as GameObject;
                if (o is T match && (includeInactive || owner == null || owner.activeInHierarchy))
                {
                    found.Add(match);
                }
            }
            return found.ToArray();
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // There is a single scene here, so nothing is ever unloaded.
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = SourceObject(original);
            GameObject clone = CloneTree(source, parent, null, null);
            return Result(original, source, clone);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return Instantiate(original, position, rotation, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            GameObject source = SourceObject(original);
            GameObject clone = CloneTree(source, parent, position, rotation);
            return Result(original, source, clone);
        }

        private static GameObject SourceObject(Object original)
        {
            if (original is GameObject go)
            {
                return go;
            }
            if (original is Component c)
            {
                return c.gameObject;
            }
            // Unity can also clone other Object types such as materials; here only GameObjects and
            // components can be instantiated, and anything else throws.
            throw new ArgumentException("The Object you want to instantiate is null or not a GameObject/Component.");
        }

        private static T Result<T>(T original, GameObject source, GameObject clone) where T : Object
        {
            if (original is Component c)
            {
                int index = source.components.IndexOf(c);
                return (T)(Object)clone.components[index];
            }
            return (T)(Object)clone;
        }

        private static GameObject CloneTree(GameObject source, Transform parent, Vector3? position, Quaternion? rotation)
        {
            var map = new Dictionary<Object, Object>();
            var cloned = new List<Component>();
            GameObject clone = CloneObject(source, map, cloned);
            clone.name = source.name + "(Clone)";

            Transform t = clone.transform;
            if (position.HasValue)
            {
                // Position and rotation given in world space: the clone keeps them whatever its parent.
                t.SetParentQuietly(parent, false);
                t.position = position.Value;
                t.rotation = rotation.Value;
            }
            else if (parent != null)
            {
                // Under a parent the clone keeps the original's local placement.
                t.SetParentQuietly(parent, false);
            }
            else
            {
                // Without a parent the clone sits where the original is in the world.
                t.position = source.transform.position;
                t.rotation = source.transform.rotation;
            }

            foreach (Component c in cloned)
            {
                RemapFields(c, map);
            }
            clone.AwakeHierarchy();
            return clone;
        }

        private static GameObject CloneObject(GameObject source, Dictionary<Object, Object> map, List<Component> cloned)
        {
            var clone = new GameObject(source.name);
            clone.layer = source.layer;
            clone.activeSelfValue = source.activeSelf;
            map[source] = clone;

            Transform st = source.transform;
            Transform ct = clone.transform;
            ct.localPosition = st.localPosition;
            ct.localRotation = st.localRotation;
            ct.localScale = st.localScale;
            map[st] = ct;

            foreach (Component c in source.components)
            {
                if (c is Transform)
                {
                    continue;
                }
                // MemberwiseClone copies every field and shares any list or other reference value
                // with the original; Unity builds the copy from the component's serialized fields
                // instead.
                var copy = (Component)c.MemberwiseClone();
                copy.Register();
                copy.ResetForClone(clone);
                clone.components.Add(copy);
                map[c] = copy;
                cloned.Add(copy);
            }

            for (int i = 0; i < st.childCount; i++)
            {
                GameObject child = CloneObject(st.GetChild(i).gameObject, map, cloned);
                child.transform.SetParentQuietly(ct, false);
            }
            return clone;
        }

        // Fields pointing into the original hierarchy point into the clone instead, as Unity does.
        private static void RemapFields(Component c, Dictionary<Object, Object> map)
        {
            for (Type type = c.GetType(); type != null && type != typeof(Component); type = type.BaseType)
            {
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Only fields typed as an Object are remapped here; references held in lists
                    // or arrays keep pointing at the original, whereas Unity remaps those as well.
                    if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) is Object value && map.TryGetValue(value, out Object mapped))
                    {
                        f.SetValue(c, mapped);
                    }
                }
            }
        }

        // Runs a Unity message (Awake, Start, Update, ...) declared anywhere in the class chain; only the
        // most-derived declaration runs, as a method hiding its base's would in C#.
        internal static void SendMessage(object target, string method)
        {
            MethodInfo m = FindMessage(target.GetType(), method);
            if (m == null)
            {
                return;
            }
            try
            {
                m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                // Unity logs an exception thrown from a message and carries on with the frame.
                Debug.LogError(e.InnerException?.ToString() ?? e.ToString());
            }
        }

        private static readonly Dictionary<(Type, string), MethodInfo> messageCache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo FindMessage(Type type, string method)
        {
            if (messageCache.TryGetValue((type, method), out MethodInfo cached))
            {
                return cached;
            }
            MethodInfo found = null;
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                found = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null)
                {
                    break;
                }
            }
            messageCache[(type, method)] = found;
            return found;
        }
    }
}

// Stand-in for Unity's Component and Behaviour: something attached to a GameObject.
using System;

namespace UnityEngine
{
    public class Component : Object
    {
        internal bool awoken;

        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal void RunAwake()
        {
            awoken = true;
            SendMessage(this, "Awake");
        }

        // A fresh copy made by Instantiate starts life unawoken on its new GameObject.
        internal virtual void ResetForClone(GameObject owner)
        {
            gameObject = owner;
            awoken = false;
        }

        internal void DestroyComponent()
        {
            if (awoken)
            {
                SendMessage(this, "OnDestroy");
            }
            gameObject.components.Remove(this);
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Changing enabled sends no OnEnable or OnDisable here, unlike Unity, which sends them
        /// while the owning GameObject is active.
        /// </summary>
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }
}

// Stand-in for UnityEngine.GameObject (host engine, not served by any registry): holds components
// (its Transform first), children through the Transform, and an active state. Awake runs when a
// component first finds its object active in the hierarchy; OnEnable/OnDisable follow activation.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Transform transformRef;
        bool active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            Attach(rect ? new RectTransform() : new Transform());
            foreach (var type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }
        internal GameObject(string name, bool rect)
        {
            this.name = name;
            Attach(rect ? new RectTransform() : new Transform());
        }

        public GameObject gameObject => this;
        public Transform transform => transformRef;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here. Unity throws when a tag that is not defined in the project
        /// is assigned.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => active;
        public bool activeInHierarchy
        {
            get
            {
                if (destroyed) return false;
                for (var t = transformRef; t != null; t = t.parentRef)
                    if (!t.gameObject.active) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (active == value || destroyed) return;
            bool was = activeInHierarchy;
            active = value;
            World.ActivationChanged(this, was);
        }
        internal void SetActiveQuiet(bool value) => active = value;

        internal T Attach<T>(T c) where T : Component
        {
            c.owner = this;
            if (c is Transform t) { transformRef = t; components.Insert(0, t); }
            else components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform))
            {
                if (transformRef is RectTransform existing) return existing;
                var rect = new RectTransform();
                rect.TakeOver(transformRef);
                components.Remove(transformRef);
                transformRef.destroyed = true;
                return Attach(rect);
            }
            if (type == typeof(Transform)) return transformRef;
            // A canvas requires a RectTransform, which the engine adds along with it.
            if (type == typeof(Canvas) && !(transformRef is RectTransform)) AddComponent(typeof(RectTransform));
            // Only a Canvas gets a required component added. Unity adds every component named by a
            // RequireComponent attribute on the added type, and this stub ignores those
            // attributes.
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            World.Added(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }
        public T GetComponentInChildren<T>(bool includeInactive = false) => transformRef.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transformRef.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => transformRef.GetComponentInParent<T>(includeInactive);
    }
}

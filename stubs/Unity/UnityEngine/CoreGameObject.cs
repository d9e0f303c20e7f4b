// Stand-in for Unity's GameObject: only the members this project calls.
using System;
using System.Collections.Generic;
using System.Linq;
using StandIn;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool keepOnLoad;
        internal int rootOrder;
        bool activeSelfValue = true;
        bool activeInHierarchyValue = true;

        public Transform transform { get; private set; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeInHierarchyValue && !destroyed;

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            rootOrder = Engine.NextCreation();
            transform = new Transform();
            transform.gameObject = this;
            this.components.Add(transform);
            Engine.Register(this);
            foreach (Type type in components) AddComponent(type);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(transform)) return transform;
                var replacement = (Transform)Activator.CreateInstance(type, true);
                replacement.gameObject = this;
                replacement.TakeOver(transform);
                components[components.IndexOf(transform)] = replacement;
                transform = replacement;
                return replacement;
            }
            foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(require.m_Type0) == null) AddComponent(require.m_Type0);
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            return component;
        }

        internal void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            component.Attached();
        }

        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.gameObject.GetComponents<T>());
            foreach (Transform child in t.children.ToArray()) Collect(child, includeInactive, found);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    T found = t.gameObject.GetComponent<T>();
                    if (found != null) return found;
                }
            return default;
        }

        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            activeSelfValue = value;
            RefreshActive();
        }

        /// <summary>Recomputes activeInHierarchy here and below, sending OnEnable/OnDisable where it changed.</summary>
        internal void RefreshActive()
        {
            bool now = activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
            bool changed = now != activeInHierarchyValue;
            activeInHierarchyValue = now;
            if (changed || now)
                foreach (Component c in components.ToArray()) c.HierarchyChanged();
            foreach (Transform child in transform.children.ToArray()) child.gameObject.RefreshActive();
        }

        /// <summary>
        /// A tag that is not defined just gives null in this stub, unlike Unity, which throws a
        /// UnityException for an undefined tag.
        /// </summary>
        public static GameObject FindWithTag(string tag) =>
            Engine.AllObjects.FirstOrDefault(g => g.activeInHierarchy && g.tag == tag);

        /// <summary>
        /// Only the object's own name is compared here, so a name with '/' never matches, unlike
        /// Unity, which reads such a name as a path down the hierarchy.
        /// </summary>
        public static GameObject Find(string name) =>
            Engine.AllObjects.FirstOrDefault(g => g.activeInHierarchy && g.name == name);

        internal override void DestroyInternal()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyInternal();
            foreach (Component c in components.ToArray()) c.DestroyInternal();
            transform.Detach();
            destroyed = true;
            Engine.Unregister(this);
        }

        internal override Object Clone(Transform parent)
        {
            var copy = new GameObject(name + "(Clone)") { layer = layer, tag = tag };
            copy.activeSelfValue = activeSelfValue;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            CopyInto(copy);
            copy.RefreshActive();
            return copy;
        }

        void CopyInto(GameObject copy)
        {
            if (transform.GetType() != typeof(Transform)) copy.AddComponent(transform.GetType());
            foreach (Component c in components)
                if (!(c is Transform) && !c.destroyed) copy.Attach(c.CopyFor());
            foreach (Transform child in transform.children)
            {
                var childCopy = new GameObject(child.gameObject.name) { layer = child.gameObject.layer, tag = child.gameObject.tag };
                childCopy.activeSelfValue = child.gameObject.activeSelfValue;
                childCopy.transform.SetParent(copy.transform, false);
                childCopy.transform.localPosition = child.localPosition;
                childCopy.transform.localRotation = child.localRotation;
                childCopy.transform.localScale = child.localScale;
                child.gameObject.CopyInto(childCopy);
            }
        }
    }
}

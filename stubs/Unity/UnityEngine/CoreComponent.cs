// Stand-in for Unity's Component, Behaviour, MonoBehaviour and ScriptableObject: only the members this project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StandIn;

namespace UnityEngine
{
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; } }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
        public bool CompareTag(string tag) => gameObject.CompareTag(tag);

        /// <summary>Called once the component sits on its game object.</summary>
        internal virtual void Attached() { }
        /// <summary>Called when the game object's activeInHierarchy may have changed.</summary>
        internal virtual void HierarchyChanged() { }

        internal override void DestroyInternal()
        {
            destroyed = true;
            gameObject?.components.Remove(this);
        }

        /// <summary>A fresh copy of the component's fields for Instantiate.</summary>
        internal virtual Component CopyFor() => (Component)Clone(null);
    }

    public class Behaviour : Component
    {
        bool enabledSelf = true;
        internal bool awoken, live;

        public bool enabled
        {
            get => enabledSelf;
            set { if (enabledSelf == value) return; enabledSelf = value; Refresh(); }
        }

        public bool isActiveAndEnabled => enabledSelf && !destroyed && gameObject != null && gameObject.activeInHierarchy;

        internal override void Attached() => Refresh();
        internal override void HierarchyChanged() => Refresh();

        /// <summary>Awake once the object is first active; OnEnable/OnDisable as enabled and activity change.</summary>
        void Refresh()
        {
            if (destroyed) return;
            bool active = gameObject.activeInHierarchy;
            if (active && !awoken)
            {
                awoken = true;
                OnAwake();
                if (destroyed) return;
            }
            bool shouldLive = active && enabledSelf;
            if (shouldLive && !live) { live = true; OnEnabled(); }
            else if (!shouldLive && live) { live = false; OnDisabled(); }
        }

        internal virtual void OnAwake() { }
        internal virtual void OnEnabled() { }
        internal virtual void OnDisabled() { }
        internal virtual void OnDestroyed() { }

        internal override void DestroyInternal()
        {
            if (destroyed) return;
            if (live) { live = false; OnDisabled(); }
            if (awoken) OnDestroyed();
            base.DestroyInternal();
        }

        internal override Component CopyFor()
        {
            var copy = (Behaviour)base.CopyFor();
            copy.awoken = copy.live = false;
            return copy;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal bool started;
        internal int creation = Engine.NextCreation();
        internal int executionOrder;

        public MonoBehaviour()
        {
            var order = (DefaultExecutionOrder)GetType().GetCustomAttribute(typeof(DefaultExecutionOrder), true);
            executionOrder = order?.order ?? 0;
        }

        internal override void Attached()
        {
            Engine.Register(this);
            base.Attached();
        }

        internal override void OnAwake() => SendNamed("Awake");
        internal override void OnEnabled() => SendNamed("OnEnable");

        internal override void OnDisabled()
        {
            SendNamed("OnDisable");
            if (!gameObject.activeInHierarchy) StopAllCoroutines();
        }

        internal override void OnDestroyed()
        {
            StopAllCoroutines();
            SendNamed("OnDestroy");
        }

        internal override void DestroyInternal()
        {
            base.DestroyInternal();
            Engine.Unregister(this);
        }

        internal override Component CopyFor()
        {
            var copy = (MonoBehaviour)base.CopyFor();
            copy.started = false;
            copy.creation = Engine.NextCreation();
            return copy;
        }

        internal void RunStart()
        {
            started = true;
            SendNamed("Start");
        }

        internal bool HasMessage(string method) => Find(GetType(), method) != null;

        /// <summary>Calls the message method if the script has one; an IEnumerator result runs as a coroutine.</summary>
        internal void SendNamed(string method)
        {
            MethodInfo m = Find(GetType(), method);
            if (m == null) return;
            Engine.Invoke(() =>
            {
                // Any message whose method returns an IEnumerator runs as a coroutine here,
                // including Awake, OnEnable and OnDisable, which Unity does not run as coroutines.
                if (m.Invoke(this, null) is IEnumerator routine) StartCoroutine(routine);
            });
        }

        static MethodInfo Find(Type type, string method)
        {
            if (messages.TryGetValue((type, method), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
                found = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            messages[(type, method)] = found;
            return found;
        }

        public Coroutine StartCoroutine(IEnumerator routine) => Coroutine.Start(this, routine);
        public void StopAllCoroutines() => Coroutine.StopAll(this);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            instance.name = "";
            Engine.Invoke(() => type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(instance, null));
            Engine.Invoke(() => type.GetMethod("OnEnable", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(instance, null));
            return instance;
        }
    }
}

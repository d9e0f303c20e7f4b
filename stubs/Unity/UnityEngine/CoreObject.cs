// Stand-in for Unity's UnityEngine.Object: only the members this project calls.
using System;
using System.Collections.Generic;
using System.Linq;
using StandIn;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int nextId;
        int id = ++nextId;
        string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override string ToString() => $"{name} ({GetType().FullName})";

        static bool Dead(Object o) => (object)o == null || o.destroyed;

        /// <summary>A destroyed object compares equal to null, as in Unity.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool deadA = Dead(a), deadB = Dead(b);
            if (deadA || deadB) return deadA && deadB;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        /// <summary>Tears the object down; components and game objects add their messages.</summary>
        internal virtual void DestroyInternal() => destroyed = true;

        public static void Destroy(Object obj) => Engine.ScheduleDestroy(obj, 0f);
        public static void Destroy(Object obj, float t) => Engine.ScheduleDestroy(obj, t);
        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.keepOnLoad = true;
        }

        /// <summary>
        /// A null original fails with a NullReferenceException here, unlike Unity, which throws an
        /// ArgumentException.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.Clone(null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)original.Clone(parent);

        /// <summary>A copy of the object; game objects copy their hierarchy and components.</summary>
        internal virtual Object Clone(Transform parent)
        {
            var copy = (Object)MemberwiseClone();
            copy.id = ++nextId;
            copy.objectName = objectName + "(Clone)";
            return copy;
        }

        static IEnumerable<T> Live<T>() where T : Object
        {
            if (typeof(GameObject).IsAssignableFrom(typeof(T)))
                return Engine.AllObjects.Where(g => g && g.activeInHierarchy).Cast<T>();
            return Engine.AllObjects.Where(g => g && g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().Where(c => c);
        }

        public static T FindAnyObjectByType<T>() where T : Object => Live<T>().FirstOrDefault();
        /// <summary>
        /// sortMode is ignored, so asking for InstanceID still gives the engine's registration
        /// order.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Live<T>().ToArray();
    }
}

// Stand-in for Unity's Object base class and Resources (Unity is not available here).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public class Object
    {
        // Every object that was made and not yet destroyed, in order of creation.
        internal static readonly List<Object> live = new List<Object>();
        private static int lastId;
        private readonly int id = ++lastId;
        private string objectName = "";
        internal bool destroyed;

        public Object()
        {
            live.Add(this);
        }

        public virtual string name { get { return objectName; } set { objectName = value ?? ""; } }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID()
        {
            return id;
        }

        public static void Destroy(Object obj)
        {
            if (obj) obj.OnDestroyed();
        }

        public static void DestroyImmediate(Object obj)
        {
            Destroy(obj);
        }

        // Destroying marks the object, so it compares equal to null from now on.
        internal virtual void OnDestroyed()
        {
            destroyed = true;
            live.Remove(this);
        }

        // Nothing is unloaded here, so every object already survives a scene change.
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return FindObjectsOfType<T>().FirstOrDefault();
        }

        // Only objects in the active hierarchy are found, as in Unity.
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return live.OfType<T>().Where(IsActive).ToArray();
        }

        private static bool IsActive(Object o)
        {
            if (o is GameObject g) return g.activeInHierarchy;
            if (o is Component c) return c.gameObject.activeInHierarchy;
            return true;
        }

        private static bool IsNull(Object o)
        {
            return ReferenceEquals(o, null) || o.destroyed;
        }

        public static implicit operator bool(Object o)
        {
            return !IsNull(o);
        }

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return other is Object o ? this == o : other == null && destroyed;
        }

        public override int GetHashCode()
        {
            return id;
        }

        public override string ToString()
        {
            return name + " (" + GetType().Name + ")";
        }
    }

    public static class Resources
    {
        // Every live object of the type, inactive ones included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.live.OfType<T>().ToArray();
        }
    }
}

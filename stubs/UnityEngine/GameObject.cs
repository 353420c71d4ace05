// Stand-in for Unity's GameObject, Component, Behaviour and MonoBehaviour (Unity is not available here).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        // A Transform subclass among the types (e.g. RectTransform) becomes the transform.
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type tt = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            transform = (Transform)AddComponent(tt);
            foreach (Type t in components)
                if (t != tt) AddComponent(t);
        }

        public Transform transform { get; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            active = value;
            // Only Awake is sent here, while Unity also calls OnEnable and OnDisable as the object
            // turns on or off.
            if (activeInHierarchy) AwakeAll();
        }

        // Awake runs once, as soon as the object is active in the hierarchy.
        private void AwakeAll()
        {
            foreach (Component c in components.ToArray())
                if (c is MonoBehaviour mb) mb.RunAwake();
            foreach (Transform child in transform.children.ToArray())
                if (child.gameObject.active) child.gameObject.AwakeAll();
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            // Unity also calls OnEnable at this point for an enabled behaviour on an active
            // object, which this stub does not.
            if (c is MonoBehaviour mb && activeInHierarchy) mb.RunAwake();
            return c;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T[] GetComponents<T>()
        {
            return components.OfType<T>().ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        }

        // This object first, then its children depth first; inactive ones only when asked for.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            CollectDown(found, includeInactive);
            return found.ToArray();
        }

        private void CollectDown<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children)
                child.gameObject.CollectDown(found, includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            return GetComponentsInParent<T>().FirstOrDefault();
        }

        // This object first, then each parent up to the root.
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) found.AddRange(t.gameObject.components.OfType<T>());
            return found.ToArray();
        }

        // Destroys the children and every component too; MonoBehaviours get OnDestroy.
        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.children.ToArray())
                Destroy(child.gameObject);
            foreach (Component c in components.ToArray())
                if (c != transform) Destroy(c);
            transform.SetParent(null, false);
            transform.DestroyNow();
            base.OnDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(); }
        public T[] GetComponentsInParent<T>(bool includeInactive = false) { return gameObject.GetComponentsInParent<T>(includeInactive); }

        // Destroying a Transform alone is not allowed in Unity; it goes with its GameObject.
        internal override void OnDestroyed()
        {
            if (this is Transform && !gameObject.destroyed) return;
            DestroyNow();
        }

        internal void DestroyNow()
        {
            gameObject.components.Remove(this);
            // Only OnDestroy is sent here, while Unity first sends OnDisable to a behaviour that
            // was enabled on an active object.
            if (this is MonoBehaviour mb && mb.awoken) Messages.Send(mb, "OnDestroy");
            base.OnDestroyed();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain flag here, while setting it in Unity calls OnEnable or OnDisable on the
        /// behaviour.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && !destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;

        internal void RunAwake()
        {
            if (awoken) return;
            awoken = true;
            Messages.Send(this, "Awake");
        }
    }

    // Calls Unity's message methods (Awake, Start, Update, ...) of any access level by name.
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            if (cache.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            cache[(type, name)] = m;
            return m;
        }

        // An exception is logged and the caller goes on, as Unity does.
        internal static void Send(MonoBehaviour target, string name)
        {
            MethodInfo m = Find(target.GetType(), name);
            if (m == null) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
    }
}

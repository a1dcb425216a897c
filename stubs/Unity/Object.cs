// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// Transform, MonoBehaviour): not Unity. A component added to a GameObject in the scene wakes at
// once; an asset's (a prefab's) components wake only in its instances, which Instantiate copies.
// Destroying a GameObject calls OnDestroy on each of its behaviours that has one.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new();
        private string _name = "";
        internal bool destroyed;

        protected Object() => Live.Add(this);

        public virtual string name { get => _name; set => _name = value; }

        public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;

        public static GameObject Instantiate(GameObject original) =>
            Instantiate(original, original.transform.position, Quaternion.identity);

        /// <summary>
        /// The rotation argument is ignored, because this stub's Transform has no rotation; Unity
        /// applies it.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = original.CloneTree(null);
            copy.name = original.name + "(Clone)";
            copy.transform.position = position;
            copy.WakeTree();
            return copy;
        }

        /// <summary>
        /// Destruction takes effect at once here, while Unity defers it to the end of the frame.
        /// Destroying a single component here only flags it: it gets no OnDestroy and stays in the
        /// components list, unlike in Unity.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
                foreach (GameObject part in go.Tree())
                {
                    part.destroyed = true;
                    foreach (Component c in part.components)
                    {
                        c.destroyed = true;
                        MethodInfo onDestroy = c is MonoBehaviour ? FindMethod(c.GetType(), "OnDestroy") : null;
                        if (onDestroy != null) Call(c, onDestroy);
                    }
                }
            else if (obj != null)
                obj.destroyed = true;
        }

        internal static MethodInfo FindMethod(Type type, string methodName)
        {
            for (; type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null) return method;
            }
            return null;
        }

        internal static void Call(Object target, MethodInfo method) =>
            method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal readonly bool isAsset;

        public GameObject(string name) : this(name, false) { }

        internal GameObject(string name, bool asset)
        {
            this.name = name;
            isAsset = asset;
            transform = new Transform(this);
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (!isAsset) component.Wake();
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        /// <summary>
        /// includeInactive is ignored here and in the next method, because the stub has no active
        /// state; Unity skips inactive children unless it is true.
        /// </summary>
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree().SelectMany(go => go.components.OfType<T>()).ToArray();

        internal IEnumerable<GameObject> Tree() =>
            new[] { this }.Concat(transform.children.SelectMany(child => child.gameObject.Tree()));

        internal GameObject CloneTree(Transform parent)
        {
            GameObject copy = new(name, false);
            copy.transform.SetParent(parent);
            foreach (Component component in components) copy.components.Add(component.CloneFor(copy));
            foreach (Transform child in transform.children.ToList()) child.gameObject.CloneTree(copy.transform);
            return copy;
        }

        internal void WakeTree()
        {
            foreach (GameObject go in Tree().ToList())
                foreach (Component component in go.components.ToList())
                    component.Wake();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

        internal Component CloneFor(GameObject owner)
        {
            Component copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            Live.Add(copy);
            return copy;
        }

        /// <summary>
        /// Only Awake runs; Unity also calls OnEnable, and Start before the first Update.
        /// </summary>
        internal void Wake()
        {
            MethodInfo awake = FindMethod(GetType(), "Awake");
            if (this is MonoBehaviour behaviour) EngineLoop.Register(behaviour);
            if (awake != null) Call(this, awake);
        }
    }

    public sealed class Transform
    {
        internal readonly List<Transform> children = new();

        internal Transform(GameObject owner) => gameObject = owner;

        public GameObject gameObject { get; }
        public Transform parent { get; private set; }
        /// <summary>
        /// A plain value: moving a parent does not move its children, unlike Unity's world
        /// position.
        /// </summary>
        public Vector3 position { get; set; }

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            EngineLoop.Schedule(this, methodName, time, repeatRate);

        public void CancelInvoke(string methodName) => EngineLoop.Cancel(this, methodName);

        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.Start(this, routine);
    }

    public sealed class Coroutine
    {
        internal Coroutine(MonoBehaviour owner, IEnumerator body)
        {
            Owner = owner;
            Body = body;
        }

        internal MonoBehaviour Owner { get; }
        internal IEnumerator Body { get; }
        internal double ResumeAt { get; set; }
        internal bool Done { get; set; }
    }
}

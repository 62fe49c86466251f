// Stand-in for the Unity engine: objects, components, the hierarchy of transforms and coroutines.
// Only what the game's scripts and the start (example/) call; written from those callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;

        // A destroyed object tests false
        public static implicit operator bool(Object o)
        {
            return (object)o != null && !o.destroyed;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            T copy = Copy(original);
            ObjectOf(copy).transform.SetParent(parent);
            Engine.Activate(ObjectOf(copy));
            return copy;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Copy(original);
            ObjectOf(copy).transform.position = position;
            ObjectOf(copy).transform.rotation = rotation;
            Engine.Activate(ObjectOf(copy));
            return copy;
        }

        // Takes effect at the end of the frame
        public static void Destroy(Object obj)
        {
            // Only a GameObject can be destroyed here; a component throws InvalidCastException,
            // whereas Unity removes just that component.
            Engine.destroying.Add((GameObject)obj);
        }

        /// <summary>
        /// This likewise takes only a GameObject, whereas Unity also accepts a component and keeps
        /// that component's object.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            ((GameObject)target).keep = true;
        }

        static GameObject ObjectOf(Object o)
        {
            return o as GameObject ?? ((Component)o).gameObject;
        }

        // Copies the whole hierarchy; fields that point inside it then point at the copy's part
        static T Copy<T>(T original) where T : Object
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            Clone(ObjectOf(original), map);
            foreach (MonoBehaviour copy in map.Values.OfType<MonoBehaviour>())
                for (Type t = copy.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.GetValue(copy) is Object value && map.ContainsKey(value))
                            f.SetValue(copy, map[value]);
            return (T)map[original];
        }

        static GameObject Clone(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(source.name);
            copy.activeSelf = source.activeSelf;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component c in source.GetComponents<Component>().Where(c => !(c is Transform)))
            {
                Component k = (Component)c.MemberwiseClone();
                copy.Attach(k);
                map[c] = k;
            }
            foreach (Transform child in source.transform)
                Clone(child.gameObject, map).transform.SetParent(copy.transform);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        readonly List<Component> components = new List<Component>();
        internal bool keep;

        public Transform transform { get; }
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy { get { return activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy); } }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Engine.objects.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            // The new component gets no Awake or OnEnable, even on an active object, unlike Unity,
            // which calls them at once.
            T component = new T();
            Attach(component);
            return component;
        }

        internal void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T[] GetComponents<T>()
        {
            return components.OfType<T>().ToArray();
        }

        // An object that becomes active gets Awake (the first time) and OnEnable
        public void SetActive(bool value)
        {
            // Deactivating sends no OnDisable here, unlike Unity.
            if (value == activeSelf)
                return;
            activeSelf = value;
            if (value)
                Engine.Activate(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        // What the plain renderer shows of this component
        internal virtual string Shows()
        {
            return "";
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool awoken, started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine { owner = this };
            coroutine.stack.Push(routine);
            Engine.coroutines.Add(coroutine);
            Engine.Run(coroutine);
            return coroutine;
        }
    }

    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal object waitingFor;
        internal bool done;
    }

    public class Transform : Component, IEnumerable
    {
        readonly List<Transform> children = new List<Transform>();
        internal Vector3 localPosition;
        internal Quaternion localRotation = Quaternion.identity;

        public Transform parent { get; private set; }

        public Vector3 position
        {
            get { return parent ? parent.position + parent.rotation * localPosition : localPosition; }
            set { localPosition = parent ? Quaternion.Inverse(parent.rotation) * (value + parent.position * -1) : value; }
        }

        public Quaternion rotation
        {
            get { return parent ? parent.rotation * localRotation : localRotation; }
            set { localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value; }
        }

        public Vector3 forward { get { return rotation * new Vector3(0, 0, 1); } }
        public Vector3 right { get { return rotation * new Vector3(1, 0); } }
        public Vector3 localEulerAngles { set { localRotation = Quaternion.Euler(value); } }

        public void Rotate(Vector3 axis, float angle)
        {
            localRotation = localRotation * Quaternion.AngleAxis(angle, axis);
        }

        public Transform GetChild(int index)
        {
            return children[index];
        }

        /// <summary>
        /// The local position and rotation are kept, so the world pose moves with the new parent.
        /// Unity's SetParent(parent) keeps the world pose by default.
        /// </summary>
        public void SetParent(Transform parent)
        {
            if (this.parent)
                this.parent.children.Remove(this);
            this.parent = parent;
            if (parent)
                parent.children.Add(this);
        }

        public IEnumerator GetEnumerator()
        {
            return children.ToArray().GetEnumerator();
        }

        internal override string Shows()
        {
            Vector3 p = position;
            return p.x == 0 && p.y == 0 && p.z == 0 ? "" : " at " + p + " facing " + forward;
        }
    }
}

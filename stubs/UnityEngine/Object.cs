// Stand-in for the Unity engine: objects, game objects, components and transforms.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        [NonSerialized] internal bool destroyed;

        public virtual string name { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.destroyed, bNull = (object)b == null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;

        public static Object Instantiate(Object original) => Instantiate(original, Vector3.zero, Quaternion.identity, false);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Instantiate(original, position, rotation, true);

        static Object Instantiate(Object original, Vector3 position, Quaternion rotation, bool place)
        {
            var source = original as GameObject ?? ((Component)original).gameObject;
            var copy = Engine.Clone(source, place, position, rotation);
            return original is GameObject ? copy : copy.GetComponent(original.GetType());
        }

        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj != null)
                Engine.Destroy(obj, Time.time + t);
        }

        /// <summary>
        /// Gives only the name, unlike Unity, whose Object.ToString also puts the object's type in
        /// parentheses after the name.
        /// </summary>
        public override string ToString() => name;
    }

    public sealed class GameObject : Object
    {
        /// <summary>
        /// Any string can be stored here, directly or through Component.tag, unlike Unity, which
        /// throws when a tag is set that is not defined in the project.
        /// </summary>
        public string tag = "Untagged";
        public int layer;
        [NonSerialized] internal bool active = true;
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] public Transform transform;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
            Engine.Register(this);
        }

        public bool activeSelf => active;

        public bool activeInHierarchy => !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public NetworkView networkView => GetComponent<NetworkView>();

        public Rigidbody rigidbody => GetComponent<Rigidbody>();

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.go = this;
            if (component is Transform t)
            {
                if (transform != null)
                {
                    t.Take(transform);
                    components.Remove(transform);
                }
                transform = t;
                components.Insert(0, t);
            }
            else
            {
                components.Add(component);
                Engine.Added(component);
            }
            return component;
        }

        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed);

        public T GetComponent<T>() where T : class => GetComponent(typeof(T)) as T;

        public T[] GetComponents<T>() where T : class => components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>() where T : class
        {
            if (!activeInHierarchy)
                return null;
            return GetComponent<T>() ?? transform.children.Select(c => c.gameObject.GetComponentInChildren<T>()).FirstOrDefault(c => c != null);
        }

        /// <summary>
        /// Turning an object off only clears the flag and calls nothing, unlike Unity, which sends
        /// OnDisable to its behaviours; only turning it on reaches the engine, through
        /// Engine.Activated.
        /// </summary>
        public void SetActive(bool value)
        {
            active = value;
            if (value)
                Engine.Activated(this);
        }

        public void SendMessage(string methodName) => Send(methodName);

        public void SendMessage(string methodName, object value) => Send(methodName, value);

        void Send(string methodName, params object[] args)
        {
            var received = false;
            foreach (var b in components.OfType<MonoBehaviour>().ToList())
                received |= Engine.Call(b, methodName, args);
            if (!received)
                Debug.Log("SendMessage " + methodName + " has no receiver!");
        }

        public static GameObject Find(string name) => Engine.Objects.FirstOrDefault(o => o.name == name && o.activeInHierarchy);

        public static GameObject[] FindGameObjectsWithTag(string tag) => Engine.Objects.Where(o => o.tag == tag && o.activeInHierarchy).ToArray();
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject go;

        public GameObject gameObject => go;

        public Transform transform => go.transform;

        public override string name { get => go.name; set => go.name = value; }

        public string tag { get => go.tag; set => go.tag = value; }

        public NetworkView networkView => go.networkView;

        public Rigidbody rigidbody => go.rigidbody;

        public T GetComponent<T>() where T : class => go.GetComponent<T>();

        public T[] GetComponents<T>() where T : class => go.GetComponents<T>();

        public T GetComponentInChildren<T>() where T : class => go.GetComponentInChildren<T>();

        public void SendMessage(string methodName) => go.SendMessage(methodName);

        public void SendMessage(string methodName, object value) => go.SendMessage(methodName, value);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field here, so setting it calls no handler, unlike Unity, where enabling or
        /// disabling a MonoBehaviour calls its OnEnable or OnDisable.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken, started;

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
    }

    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform parentTransform;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        internal void Take(Transform other)
        {
            localPosition = other.localPosition;
            localRotation = other.localRotation;
            localScale = other.localScale;
            parent = other.parent;
            foreach (var child in other.children.ToList())
                child.parent = this;
            other.parent = null;
        }

        public Transform parent
        {
            get => parentTransform;
            set
            {
                var (p, r) = (position, rotation);
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
                (position, rotation) = (p, r);
            }
        }

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * Vector3.Scale(parent.lossyScale, localPosition);
            set => localPosition = parent == null ? value : Vector3.Scale(Quaternion.Inverse(parent.rotation) * (value - parent.position), Vector3.Inverse(parent.lossyScale));
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;

        public void Rotate(Vector3 eulerAngles) => localRotation = localRotation * Quaternion.Euler(eulerAngles.x, eulerAngles.y, eulerAngles.z);

        public void LookAt(Vector3 worldPosition) => rotation = Quaternion.LookRotation(worldPosition - position);

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition;
    }

    public class YieldInstruction { }

    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal bool done;
        internal object waitingFor;
        internal float resumeAt;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RPC : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }
}

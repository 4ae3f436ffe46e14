// Stand-in for the Unity engine: the scene list, the frame loop and the calls it makes to the
// game's MonoBehaviours (Awake, Start, FixedUpdate, Update, coroutines, messages). The host
// program registers scene builders and drives the frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        public const float FrameTime = 0.02f;

        static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<(Object obj, float at)> doomed = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static int suspended;
        internal static string pendingLevel;

        // Network and master server hooks: messages are taken in before each frame, and scene
        // objects are numbered once a scene is built.
        internal static event Action BeforeFrame, SceneLoaded;

        public static int FrameCount { get; private set; }

        public static string LoadedLevel { get; private set; }

        public static bool QuitRequested { get; set; }

        public static IReadOnlyList<GameObject> Objects => objects;

        public static void AddScene(string name, Action build) => scenes[name] = build;

        /// <summary>Takes a built object out of the scene and keeps it as a prefab for Instantiate.</summary>
        public static GameObject Prefab(GameObject go)
        {
            foreach (var o in Tree(go))
                objects.Remove(o);
            prefabs[go.name] = go;
            return go;
        }

        internal static GameObject FindPrefab(string name) => prefabs.TryGetValue(name, out var p) ? p : null;

        /// <summary>Drops the scene that is there and builds the named one.</summary>
        public static void LoadLevel(string name)
        {
            pendingLevel = null;
            if (!scenes.ContainsKey(name))
            {
                Debug.Log("Level '" + name + "' couldn't be loaded");
                return;
            }
            foreach (var o in objects.ToList())
                DestroyNow(o);
            prefabs.Clear();
            coroutines.Clear();
            doomed.Clear();
            LoadedLevel = name;
            suspended++;
            scenes[name]();
            suspended--;
            foreach (var o in objects.ToList())
                Awake(o);
            SceneLoaded?.Invoke();
        }

        public static void Frame()
        {
            Input.BeginFrame();
            BeforeFrame?.Invoke();
            foreach (var b in Behaviours(false).Where(b => !b.started))
            {
                b.started = true;
                if (Call(b, "Start", out var result) && result is IEnumerator routine)
                    StartCoroutine(b, routine);
            }
            // FixedUpdate runs exactly once per frame here; Unity runs it as many times as whole
            // fixed steps fit into the elapsed time, which can be zero or several in one frame.
            foreach (var b in Behaviours(true))
                Call(b, "FixedUpdate");
            Physics.Step();
            foreach (var b in Behaviours(true))
                Call(b, "Update");
            foreach (var c in coroutines.ToList())
            {
                if (c.owner == null || !c.owner.gameObject.activeInHierarchy)
                    c.done = true;
                else if (c.waitingFor is WaitForSeconds ? Time.time >= c.resumeAt : !(c.waitingFor is Coroutine n) || n.done)
                    Step(c);
            }
            coroutines.RemoveAll(c => c.done);
            foreach (var d in doomed.Where(d => d.at <= Time.time).ToList())
            {
                doomed.Remove(d);
                DestroyNow(d.obj);
            }
            FrameCount++;
            Input.EndFrame();
            if (pendingLevel != null)
                LoadLevel(pendingLevel);
        }

        /// <summary>Sends a message to every active MonoBehaviour of the scene, as Unity does for network events.</summary>
        internal static void Broadcast(string method, params object[] args)
        {
            foreach (var b in Behaviours(false))
                Call(b, method, args);
        }

        static List<MonoBehaviour> Behaviours(bool started) =>
            objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<MonoBehaviour>())
                .Where(b => b.enabled && b.awoken && (b.started || !started)).ToList();

        internal static IEnumerable<GameObject> Tree(GameObject go) =>
            new[] { go }.Concat(go.transform.children.ToList().SelectMany(c => Tree(c.gameObject)));

        internal static void Register(GameObject go) => objects.Add(go);

        internal static void Added(Component c)
        {
            if (suspended == 0 && c is MonoBehaviour b && objects.Contains(c.gameObject) && c.gameObject.activeInHierarchy)
                AwakeOne(b);
        }

        internal static void Activated(GameObject go)
        {
            if (suspended == 0)
                foreach (var o in Tree(go))
                    Awake(o);
        }

        static void Awake(GameObject go)
        {
            if (go.activeInHierarchy && objects.Contains(go))
                foreach (var b in go.components.OfType<MonoBehaviour>().Where(b => !b.awoken).ToList())
                    AwakeOne(b);
        }

        static void AwakeOne(MonoBehaviour b)
        {
            // Only Awake is called here; Unity follows Awake with OnEnable for an enabled
            // behaviour.
            b.awoken = true;
            Call(b, "Awake");
        }

        internal static GameObject Clone(GameObject source, bool place, Vector3 position, Quaternion rotation)
        {
            suspended++;
            var map = new Dictionary<Object, Object>();
            var copy = CloneTree(source, null, map);
            foreach (var pair in map.Where(p => p.Key is Component))
                CopyFields((Component)pair.Key, (Component)pair.Value, map);
            copy.name = source.name + "(Clone)";
            if (place)
            {
                copy.transform.position = position;
                copy.transform.rotation = rotation;
            }
            suspended--;
            Activated(copy);
            return copy;
        }

        static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { tag = source.tag, layer = source.layer, active = source.active };
            if (source.transform is RectTransform)
                copy.AddComponent<RectTransform>();
            copy.transform.parentTransform = parent;
            parent?.children.Add(copy.transform);
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (var c in source.components.Where(c => !(c is Transform)))
                map[c] = copy.AddComponent(c.GetType());
            foreach (var child in source.transform.children)
                CloneTree(child.gameObject, copy.transform, map);
            return copy;
        }

        // Unity copies what it serializes: every field of its own components, and the public or
        // [SerializeField] fields of the game's. References into the copied tree point at the copy.
        static void CopyFields(Component source, Component copy, Dictionary<Object, Object> map)
        {
            for (var t = source.GetType(); t != typeof(Component); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute)) || f.IsInitOnly ||
                        (t.Assembly != typeof(Engine).Assembly && !f.IsPublic && !f.IsDefined(typeof(SerializeField))))
                        continue;
                    // A reference-type field that is not a Unity object, such as a List or an
                    // array, is handed over as the same instance, so the original and the copy
                    // share it; Unity serializes such a field and gives the copy its own. A public
                    // field of a type Unity can't serialize, such as a Dictionary, is copied here
                    // too, where Unity would leave the copy's field as its initializer set it.
                    var value = f.GetValue(source);
                    if (value is Object o && map.TryGetValue(o, out var mapped))
                        value = mapped;
                    else if (value is Events.UnityEventBase e)
                        value = e.Copy();
                    f.SetValue(copy, value);
                }
            }
        }

        internal static void Destroy(Object obj, float at) => doomed.Add((obj, at));

        static void DestroyNow(Object obj)
        {
            if (obj is GameObject go)
            {
                foreach (var o in Tree(go))
                {
                    foreach (var b in o.components.OfType<MonoBehaviour>().Where(b => b.awoken).ToList())
                        Call(b, "OnDestroy");
                    o.destroyed = true;
                    o.components.ForEach(c => c.destroyed = true);
                    objects.Remove(o);
                }
                go.transform.parentTransform?.children.Remove(go.transform);
            }
            else if (obj is Component c)
            {
                // A component destroyed on its own gets no OnDestroy call here; Unity calls
                // OnDestroy on a MonoBehaviour that had awoken when it is destroyed this way.
                c.destroyed = true;
                c.gameObject.components.Remove(c);
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner, routine = routine };
            Step(c);
            if (!c.done)
                coroutines.Add(c);
            return c;
        }

        static void Step(Coroutine c)
        {
            try
            {
                c.done = !c.routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.Log(e);
                c.done = true;
            }
            c.waitingFor = c.done ? null : c.routine.Current;
            if (c.waitingFor is WaitForSeconds w)
                c.resumeAt = Time.time + w.seconds;
        }

        internal static bool Call(MonoBehaviour b, string method, params object[] args) => Call(b, method, out _, args);

        /// <summary>
        /// Calls the named method, public or not, if the behaviour has one; parameters that no
        /// value is given for take their default values. Like Unity, an exception is logged and the
        /// frame goes on.
        /// </summary>
        internal static bool Call(MonoBehaviour b, string method, out object result, params object[] args)
        {
            result = null;
            var type = b.GetType();
            if (!methods.TryGetValue((type, method), out var m))
            {
                for (var t = type; m == null && t != null; t = t.BaseType)
                    m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.Name == method);
                methods[(type, method)] = m;
            }
            if (m == null)
                return false;
            var values = m.GetParameters().Select((p, i) => i < args.Length ? args[i] :
                p.HasDefaultValue ? p.DefaultValue : p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray();
            try
            {
                result = m.Invoke(b, values);
            }
            catch (TargetInvocationException e)
            {
                Debug.Log(e.InnerException);
            }
            return true;
        }
    }
}

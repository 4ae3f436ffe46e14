// Stand-in for the Unity engine: box colliders from each transform's position and lossyScale,
// ray and sphere queries, and bodies that walls stop and triggers notice.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool isTrigger;
        public bool enabled = true;

        internal bool Live => enabled && !destroyed && gameObject.activeInHierarchy;

        internal Vector3 Min(Vector3 at) => at - Half;

        internal Vector3 Max(Vector3 at) => at + Half;

        Vector3 Half
        {
            get
            {
                var s = transform.lossyScale;
                return new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)) / 2;
            }
        }

        // Strict overlap of this box, were it at 'at', with another collider's box.
        internal bool Overlaps(Vector3 at, Collider other)
        {
            Vector3 a0 = Min(at), a1 = Max(at), b0 = other.Min(other.transform.position), b1 = other.Max(other.transform.position);
            const float e = 1e-4f;
            return a0.x < b1.x - e && b0.x < a1.x - e && a0.y < b1.y - e && b0.y < a1.y - e && a0.z < b1.z - e && b0.z < a1.z - e;
        }
    }

    public class BoxCollider : Collider { }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
        public Vector3 point { get; internal set; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2), AllLayers = ~0;

        internal static IEnumerable<Collider> Colliders(int layerMask) =>
            Engine.Objects.Where(o => (layerMask & (1 << o.layer)) != 0).SelectMany(o => o.components.OfType<Collider>()).Where(c => c.Live);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance) =>
            Raycast(origin, direction, out _, maxDistance);

        /// <summary>The nearest box that the ray enters within maxDistance; a box holding the origin is not hit.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask = DefaultRaycastLayers)
        {
            hitInfo = new RaycastHit { distance = float.MaxValue };
            var d = direction.normalized;
            foreach (var c in Colliders(layerMask))
            {
                Vector3 min = c.Min(c.transform.position), max = c.Max(c.transform.position);
                float near = 0, far = maxDistance;
                var inside = true;
                for (int axis = 0; axis < 3 && near <= far; axis++)
                {
                    float o = Get(origin, axis), v = Get(d, axis), lo = Get(min, axis), hi = Get(max, axis);
                    inside &= o > lo && o < hi;
                    if (Math.Abs(v) < 1e-6f)
                    {
                        if (o < lo || o > hi)
                            near = float.MaxValue;
                        continue;
                    }
                    float t1 = (lo - o) / v, t2 = (hi - o) / v;
                    near = Math.Max(near, Math.Min(t1, t2));
                    far = Math.Min(far, Math.Max(t1, t2));
                }
                if (!inside && near <= far && near < hitInfo.distance)
                    hitInfo = new RaycastHit { collider = c, distance = near, point = origin + d * near };
            }
            return hitInfo.collider != null;
        }

        /// <summary>
        /// After FixedUpdate: a body that has come into a trigger, however it moved, and the
        /// trigger are both told.
        /// </summary>
        internal static void Step()
        {
            foreach (var body in Engine.Objects.Where(o => o.activeInHierarchy).Select(o => o.rigidbody).Where(b => b != null).ToList())
            {
                var self = body.GetComponent<Collider>();
                var now = self == null || !self.Live ? new HashSet<Collider>()
                    : Colliders(AllLayers).Where(c => c.isTrigger && c != self && self.Overlaps(body.transform.position, c)).ToHashSet();
                foreach (var trigger in now.Except(body.triggers))
                {
                    foreach (var b in trigger.gameObject.components.OfType<MonoBehaviour>().ToList())
                        Enter(b, self);
                    foreach (var b in body.gameObject.components.OfType<MonoBehaviour>().ToList())
                        Enter(b, trigger);
                }
                body.triggers = now;
            }
        }

        /// <summary>
        /// As in Unity, a handler whose parameter is not a Collider is not called.
        /// </summary>
        static void Enter(MonoBehaviour b, Collider other)
        {
            var m = b.GetType().GetMethod("OnTriggerEnter", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (m != null && m.GetParameters().Any(p => p.ParameterType != typeof(Collider)))
                Debug.Log("Script error: OnTriggerEnter takes a Collider; the message is ignored.");
            else
                Engine.Call(b, "OnTriggerEnter", other);
        }

        static float Get(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers) =>
            Colliders(layerMask).Where(c =>
            {
                Vector3 min = c.Min(c.transform.position), max = c.Max(c.transform.position);
                var closest = new Vector3(Mathf.Clamp(position.x, min.x, max.x), Mathf.Clamp(position.y, min.y, max.y), Mathf.Clamp(position.z, min.z, max.z));
                return Vector3.Distance(closest, position) <= radius;
            }).ToArray();
    }

    public class Rigidbody : Component
    {
        [NonSerialized] internal HashSet<Collider> triggers = new HashSet<Collider>();

        /// <summary>
        /// Moves the body unless that takes it into a solid collider that it is not inside already;
        /// then it slides along the axis that is free. Bodies do not stop each other, as two
        /// kinematic bodies in Unity do not.
        /// </summary>
        public void MovePosition(Vector3 position)
        {
            var self = GetComponent<Collider>();
            var from = transform.position;
            if (self != null && self.Live)
            {
                var solids = Physics.Colliders(Physics.AllLayers)
                    .Where(c => !c.isTrigger && c.gameObject != gameObject && c.GetComponent<Rigidbody>() == null && !self.Overlaps(from, c)).ToList();
                position = new[] { position, new Vector3(position.x, position.y, from.z), new Vector3(from.x, position.y, position.z), from }
                    .First(p => solids.All(c => !self.Overlaps(p, c)));
            }
            transform.position = position;
        }
    }
}

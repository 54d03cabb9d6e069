// Stand-in for the Unity engine (namespace UnityEngine), not the engine itself: objects that compare equal
// to null once destroyed, GameObjects with components and children, Awake and OnDestroy sent as Unity sends
// them, Instantiate, axis-aligned box colliders with ray and sphere casts, and the small math the plugin uses.
// A rotation is held as the direction it faces.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string m_name;
        internal bool m_destroyed;
        public virtual string name { get => m_name; set => m_name = value; }

        public static implicit operator bool(Object o) => (object)o != null && !o.m_destroyed;
        public static bool operator ==(Object a, Object b) => a || b ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);

        internal Object Copy() => (Object)MemberwiseClone();

        // Clones the whole GameObject, names the clone "<name>(Clone)", points references inside the original at
        // the clone's own parts and wakes the clone's components.
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var source = original is Component c ? c.gameObject : (GameObject)(Object)original;
            var map = new Dictionary<Object, Object>();
            var clone = source.Copy(map);
            clone.name = source.name + "(Clone)";
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            foreach (var part in map.Values.OfType<Component>())
                for (var type = part.GetType(); type != typeof(Component); type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (field.GetValue(part) is Object o && map.TryGetValue(o, out Object own)) field.SetValue(part, own);
            clone.Wake();
            return (T)map[original];
        }

        public static void Destroy(Object obj)
        {
            // Destruction happens at once here, where Unity defers it to the end of the frame;
            // OnDestroy also reaches components that never woke, which Unity skips.
            if (!obj) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.m_children.ToList()) Destroy(child.gameObject);
                foreach (var part in go.m_components) Destroy(part);
                go.transform.SetParent(null);
            }
            else if (obj is Component part) GameObject.Send(part, "OnDestroy");
            obj.m_destroyed = true;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;
        public readonly Transform transform;
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
        }

        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes, so nothing wakes when an inactive object is activated, unlike
        /// Unity, which runs Awake at that point.
        /// </summary>
        public void SetActive(bool value) => m_active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // The component wakes at once when its GameObject is active in the scene, as in Unity.
        public Component AddComponent(Type type)
        {
            var part = (Component)Activator.CreateInstance(type, true);
            part.gameObject = this;
            m_components.Add(part);
            if (activeInHierarchy) Send(part, "Awake");
            return part;
        }

        public T GetComponent<T>() => m_components.Where(c => c).OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return new T[0];
            return m_components.Where(c => c).OfType<T>()
                .Concat(transform.m_children.SelectMany(t => t.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }

        internal GameObject Copy(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name) { m_active = m_active, layer = layer };
            map[this] = copy;
            map[transform] = copy.transform;
            copy.transform.position = transform.position;
            copy.transform.rotation = transform.rotation;
            foreach (var part in m_components.Where(c => c))
            {
                // MemberwiseClone leaves list and dictionary fields shared between original and
                // clone, while Unity deep-copies serialized fields.
                var own = (Component)part.Copy();
                own.gameObject = copy;
                copy.m_components.Add(own);
                map[part] = own;
            }
            foreach (var child in transform.m_children) child.gameObject.Copy(map).transform.SetParent(copy.transform);
            return copy;
        }

        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (var part in m_components.ToList()) Send(part, "Awake");
            foreach (var child in transform.m_children.ToList()) child.gameObject.Wake();
        }

        // Unity calls the most derived method of that name; an exception is logged and does not reach the caller.
        internal static void Send(Component part, string message)
        {
            for (var type = part.GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try { method.Invoke(part, null); }
                catch (TargetInvocationException e) { Console.Error.WriteLine(e.InnerException); }
                return;
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>()
        {
            // Inactive objects are searched too, whereas Unity's default GetComponentInParent
            // skips them.
            for (var at = transform; at != null; at = at.parent)
            {
                var found = at.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class MonoBehaviour : Component { }
    public class Sprite : Object { }

    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        /// <summary>
        /// Position is world-only, with no local space, so moving a parent leaves its children
        /// where they are; in Unity children follow.
        /// </summary>
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Transform parent { get; private set; }
        public Vector3 forward => rotation.m_forward;

        public void SetParent(Transform value)
        {
            parent?.m_children.Remove(this);
            parent = value;
            value?.m_children.Add(this);
        }
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> s_scene = new List<Collider>();
        public bool isTrigger;
        private void Awake() => s_scene.Add(this);
        private void OnDestroy() => s_scene.Remove(this);
    }

    // Axis-aligned: the GameObject's rotation is not applied.
    public class BoxCollider : Collider
    {
        public Vector3 center, size = new Vector3(1, 1, 1);
        internal Vector3 Min => transform.position + center - size * .5f;
        internal Vector3 Max => transform.position + center + size * .5f;
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 back => new Vector3(0, 0, -1);
        public static Vector3 right => new Vector3(1, 0, 0);
        public static Vector3 left => new Vector3(-1, 0, 0);
        public float this[int i] => i == 0 ? x : i == 1 ? y : z;
        public float sqrMagnitude => x * x + y * y + z * z;
        /// <summary>
        /// A zero vector gives NaN here, where Unity returns the zero vector for one this short.
        /// </summary>
        public Vector3 normalized => this * (1 / (float)Math.Sqrt(sqrMagnitude));
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Quaternion
    {
        internal Vector3 m_forward;
        public static Quaternion identity => new Quaternion { m_forward = Vector3.forward };
        public static Quaternion LookRotation(Vector3 forward) => new Quaternion { m_forward = forward.normalized };
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Collider collider;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0, 1);
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public static class Random
    {
        private static readonly System.Random s_random = new System.Random();
        /// <summary>
        /// The value stays below 1 here, while Unity's range includes 1.
        /// </summary>
        public static float value => (float)s_random.NextDouble();
    }

    public struct LayerMask
    {
        // The layers of the game's project settings, by number.
        private static readonly string[] s_layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect",
            "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "Default_small", "character_net", "vehicle" };
        public static int NameToLayer(string name) => Array.IndexOf(s_layers, name);
        public static int GetMask(params string[] names) => names.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (mask, l) => mask | 1 << l);
    }

    public static class Physics
    {
        private static IEnumerable<BoxCollider> Boxes(int layerMask, QueryTriggerInteraction query) =>
            Collider.s_scene.OfType<BoxCollider>().Where(c => c && c.gameObject.activeInHierarchy && (layerMask & 1 << c.gameObject.layer) != 0 &&
                !(c.isTrigger && query == QueryTriggerInteraction.Ignore)).ToList();

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            hitInfo = default;
            direction = direction.normalized;
            foreach (var box in Boxes(layerMask, query))
            {
                Vector3 min = box.Min, max = box.Max;
                // Because near starts at 0, a box that holds the origin counts as hit at the
                // origin; Unity's raycast misses colliders it starts inside.
                float near = 0, far = maxDistance;
                for (int i = 0; i < 3 && near <= far; i++)
                {
                    if (Math.Abs(direction[i]) < 1e-6f)
                    {
                        if (origin[i] < min[i] || origin[i] > max[i]) near = float.MaxValue;
                        continue;
                    }
                    float a = (min[i] - origin[i]) / direction[i], b = (max[i] - origin[i]) / direction[i];
                    near = Math.Max(near, Math.Min(a, b));
                    far = Math.Min(far, Math.Max(a, b));
                }
                if (near > far) continue;
                hitInfo = new RaycastHit { point = origin + direction * near, collider = box };
                maxDistance = near;
            }
            return hitInfo.collider;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction query) =>
            Boxes(layerMask, query).Where(box =>
            {
                Vector3 min = box.Min, max = box.Max;
                var closest = new Vector3(Mathf.Clamp(position.x, min.x, max.x), Mathf.Clamp(position.y, min.y, max.y), Mathf.Clamp(position.z, min.z, max.z));
                return (closest - position).sqrMagnitude <= radius * radius;
            }).ToArray<Collider>();
    }
}

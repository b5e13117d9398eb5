// Stand-in for the Unity engine: objects, components and the transform hierarchy, the math types,
// sphere-cast physics, a NavMeshAgent, and the player loop (Engine.Frame) that calls Start, Update
// and LateUpdate by name as Unity does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        private int _id = ++_nextId;

        public virtual string name { get; set; }
        public int GetInstanceID() => _id;

        internal Object Copy()
        {
            var copy = (Object)MemberwiseClone();
            copy._id = ++_nextId;
            return copy;
        }

        public static GameObject Instantiate(GameObject original)
        {
            var copy = original.Clone();
            copy.name = original.name + "(Clone)";
            copy.transform.localPosition = original.transform.position;
            copy.transform.localRotation = original.transform.rotation;
            return copy;
        }

        /// <summary>
        /// Destroys at once, while Unity waits until the end of the frame. This Object has no ==
        /// overload, so a destroyed object never compares equal to null as it does in Unity.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                go.transform.SetParent(null, false);
                go.Destroyed();
            }
            else if (obj is Component c && c.gameObject.components.Remove(c))
            {
                Engine.Call(c, "OnDestroy");
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        internal bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            All.Add(this);
        }

        public T AddComponent<T>() where T : Component, new() => (T)Attach(new T());
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        /// <summary>
        /// Only sets the flag; Unity also calls OnEnable or OnDisable.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        private Component Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            // Unity calls Awake as soon as the component exists.
            Engine.Call(component, "Awake");
            return component;
        }

        internal GameObject Clone()
        {
            var copy = new GameObject(name) { activeSelf = activeSelf };
            copy.transform.localScale = transform.localScale;
            // Components are copied field by field, so a field that refers to an object in the
            // original hierarchy still points there in the copy. Unity's Instantiate redirects
            // such a reference to the matching clone.
            foreach (var component in components.Where(c => c is not Transform)) copy.Attach((Component)component.Copy());
            for (int i = 0; i < transform.childCount; i++)
            {
                var child = transform.GetChild(i);
                var childCopy = child.gameObject.Clone();
                childCopy.transform.SetParent(copy.transform, false);
                childCopy.transform.localPosition = child.localPosition;
                childCopy.transform.localRotation = child.localRotation;
            }
            return copy;
        }

        internal void Destroyed()
        {
            All.Remove(this);
            foreach (var component in components.ToList()) Engine.Call(component, "OnDestroy");
            for (int i = 0; i < transform.childCount; i++) transform.GetChild(i).gameObject.Destroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return default;
            var found = GetComponent<T>();
            for (int i = 0; found == null && i < transform.childCount; i++)
                found = transform.GetChild(i).GetComponentInChildren<T>(includeInactive);
            return found;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        private readonly List<Transform> _children = new List<Transform>();

        internal Transform() { }

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * Vector3.Scale(parent.lossyScale, localPosition);
            set => localPosition = parent == null ? value : Vector3.Scale(Quaternion.Inverse(parent.rotation) * (value - parent.position), parent.lossyScale.Reciprocal());
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        private Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var (worldPosition, worldRotation) = (position, rotation);
            parent?._children.Remove(this);
            parent = newParent;
            newParent?._children.Add(this);
            if (!worldPositionStays) return;
            position = worldPosition;
            rotation = worldRotation;
        }

        public Transform Find(string path)
        {
            var found = this;
            foreach (var part in path.Split('/'))
            {
                found = found._children.FirstOrDefault(c => c.name == part);
                if (found == null) return null;
            }
            return found;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public void Normalize() => this = normalized;
        internal Vector3 Reciprocal() => new Vector3(1f / x, 1f / y, 1f / z);

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            var n = axis.normalized;
            float half = angle * Mathf.Deg2Rad / 2f, s = MathF.Sin(half);
            return new Quaternion(n.x * s, n.y * s, n.z * s, MathF.Cos(half));
        }

        // Unity applies Euler angles about z, then x, then y.
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static float Angle(Quaternion a, Quaternion b)
        {
            float dot = MathF.Min(MathF.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w), 1f);
            return dot > 1f - 1e-6f ? 0f : MathF.Acos(dot) * 2f * Mathf.Rad2Deg;
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var r = q * new Quaternion(v.x, v.y, v.z, 0f) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public static class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180f;
        public const float Rad2Deg = 180f / MathF.PI;

        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Random
    {
        private static readonly System.Random Source = new System.Random();

        // Both ends are included, as in Unity.
        public static float value => Source.Next(0x1000001) / (float)0x1000000;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrderAttribute : Attribute
    {
        public DefaultExecutionOrderAttribute(int order) => this.order = order;
        public int order { get; }
    }

    public class Camera : Behaviour { }

    public class Renderer : Component
    {
        private readonly Dictionary<string, int> _properties = new Dictionary<string, int>();

        public bool enabled { get; set; } = true;

        public void GetPropertyBlock(MaterialPropertyBlock block)
        {
            foreach (var p in _properties) block.SetInt(p.Key, p.Value);
        }

        public void SetPropertyBlock(MaterialPropertyBlock block)
        {
            foreach (var p in block.Values) _properties[p.Key] = p.Value;
        }
    }

    public class SkinnedMeshRenderer : Renderer { }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, int> Values = new Dictionary<string, int>();

        public void SetInt(string name, int value) => Values[name] = value;
        public int GetInt(string name) => Values.TryGetValue(name, out var value) ? value : 0;
    }

    /// <summary>
    /// Plays an idle animation: before LateUpdate of each frame it puts every bone below it back to
    /// the rest pose that the bone had on the animator's first frame.
    /// </summary>
    public class Animator : Behaviour
    {
        private Dictionary<Transform, (Vector3, Quaternion)> _restPose;

        /// <summary>
        /// Called among the other Updates in object order, so a bone set by an Update that runs
        /// after this one keeps its value into LateUpdate. Unity evaluates the animator after all
        /// Updates.
        /// </summary>
        private void Update()
        {
            if (_restPose == null)
            {
                _restPose = new Dictionary<Transform, (Vector3, Quaternion)>();
                Record(transform);
            }
            foreach (var bone in _restPose) (bone.Key.localPosition, bone.Key.localRotation) = bone.Value;
        }

        private void Record(Transform parent)
        {
            for (int i = 0; i < parent.childCount; i++)
            {
                var bone = parent.GetChild(i);
                _restPose[bone] = (bone.localPosition, bone.localRotation);
                Record(bone);
            }
        }
    }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
    }

    public enum QueryTriggerInteraction { Collide }

    public static class Physics
    {
        public const int AllLayers = ~0;

        /// <summary>
        /// Sweeps a sphere along the direction and returns every live sphere collider it touches
        /// within maxDistance, nearest first; one that already overlaps the start is at distance 0.
        /// </summary>
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // layerMask and queryTriggerInteraction are ignored, and only SphereColliders count.
            // Their radius is not scaled by the transform as in Unity, and the hits come out
            // sorted, which Unity does not promise.
            var dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var go in GameObject.All.Where(g => g.activeInHierarchy))
            foreach (var sphere in go.components.OfType<SphereCollider>())
            {
                var toCentre = sphere.transform.position - origin;
                float reach = radius + sphere.radius, along = Vector3.Dot(toCentre, dir);
                float offAxis = toCentre.sqrMagnitude - along * along;
                if (offAxis > reach * reach) continue;
                float distance = toCentre.magnitude <= reach ? 0f : along - MathF.Sqrt(reach * reach - offAxis);
                if (distance >= 0f && distance <= maxDistance) hits.Add(new RaycastHit { collider = sphere, distance = distance });
            }
            return hits.OrderBy(h => h.distance).ToArray();
        }
    }

    /// <summary>
    /// The player loop: each frame advances Time, calls Start once, then Update on every enabled
    /// behaviour of an active object, then LateUpdate in DefaultExecutionOrder order, and ends the
    /// frame's input.
    /// </summary>
    public static class Engine
    {
        private static readonly HashSet<Behaviour> Started = new HashSet<Behaviour>();

        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            foreach (var b in Live()) if (Started.Add(b)) Call(b, "Start");
            foreach (var b in Live()) Call(b, "Update");
            // Only LateUpdate follows DefaultExecutionOrder here. Unity applies that order to
            // Start and Update too; here those run in the order the objects and components were
            // made.
            foreach (var b in Live().OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrderAttribute>()?.order ?? 0)) Call(b, "LateUpdate");
            InputSystem.InputSystem.EndFrame();
        }

        private static List<Behaviour> Live() => GameObject.All.Where(g => g.activeInHierarchy)
            .SelectMany(g => g.components.OfType<Behaviour>()).Where(b => b.enabled).ToList();

        internal static void Call(Component target, string method) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(target, null);
    }
}

namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
        public bool isOnNavMesh { get; set; } = true;
        /// <summary>
        /// Moves by the full offset, with no navmesh to keep the agent on. isOnNavMesh is a
        /// settable flag here, where Unity's is read-only.
        /// </summary>
        public void Move(Vector3 offset) => transform.position += offset;
    }
}

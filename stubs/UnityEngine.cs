// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement, UnityEngine.Events, UnityEngine.Audio).
// Not Unity: only the members GymMaps calls, doing plain real work on a registry of live objects, a transform
// hierarchy, box physics and a frame clock. Engine is this stand-in's own player loop, which a host runs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        internal static readonly List<Object> Live = new();
        private static int lastId;
        private int id;
        private bool destroyed;

        public Object() => Register();
        private void Register() { id = ++lastId; Live.Add(this); }

        public virtual string name { get; set; } = "";
        public int GetInstanceID() => id;

        // As in Unity, a destroyed object counts as null.
        public static implicit operator bool(Object value) => value is not null && !value.destroyed;
        public static bool operator ==(Object a, Object b) => !a && !b || ReferenceEquals(a, b) && a;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (obj) Engine.Destroying.Add((obj, Time.realtimeSinceStartupAsDouble + t)); }

        internal virtual void DestroyNow() { destroyed = true; Live.Remove(this); }

        internal Object Copy()
        {
            var copy = (Object)MemberwiseClone();
            copy.Register();
            return copy;
        }

        public static T Instantiate<T>(T original) where T : Object => original switch
        {
            // The copy keeps the original's name, whereas Unity appends (Clone) to the name of an
            // instantiated object.
            GameObject gameObject => (T)(Object)gameObject.Clone(),
            Component component => (T)(Object)component.gameObject.Clone().components[component.gameObject.components.IndexOf(component)],
            _ => (T)original.Copy(),
        };

        // Like Unity, only components of active objects are found.
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Live.OfType<T>().Where(o => o switch
            {
                GameObject g => g.activeInHierarchy,
                Component c => c.gameObject.activeInHierarchy,
                _ => true,
            }).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        private readonly string sceneName = SceneManager.GetActiveScene().name;
        private bool activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = Add(new Transform());
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => new(sceneName);
        /// <summary>
        /// This only sets the flag; unlike Unity, no OnEnable or OnDisable runs on the object's
        /// components.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        /// <summary>
        /// The component is added without calling Awake, OnEnable or Start, which Unity calls for a
        /// MonoBehaviour.
        /// </summary>
        public T AddComponent<T>() where T : Component, new() => Add(new T());
        private T Add<T>(T component) where T : Component
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();

        private IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in transform.children.ToArray())
                foreach (var item in child.gameObject.Tree(includeInactive))
                    yield return item;
        }

        public static GameObject Find(string name) => Live.OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var primitive = new GameObject(type.ToString());
            var size = type switch
            {
                PrimitiveType.Capsule or PrimitiveType.Cylinder => new Vector3(1f, 2f, 1f),
                PrimitiveType.Plane => new Vector3(10f, 0f, 10f),
                PrimitiveType.Quad => new Vector3(1f, 1f, 0f),
                _ => Vector3.one,
            };
            var mesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, size) };
            primitive.AddComponent<MeshFilter>().sharedMesh = mesh;
            primitive.AddComponent<Renderer>();
            if (type == PrimitiveType.Cube) primitive.AddComponent<BoxCollider>();
            else primitive.AddComponent<MeshCollider>().sharedMesh = mesh;
            return primitive;
        }

        // Copies the tree with its components; the copy starts at the original's world pose, without a parent.
        internal GameObject Clone()
        {
            var copy = new GameObject(name) { layer = layer, activeSelf = activeSelf };
            copy.transform.localPosition = transform.position;
            copy.transform.localRotation = transform.rotation;
            copy.transform.localScale = transform.localScale;
            foreach (var component in components.Where(c => c is not Transform))
                copy.Add((Component)component.Copy());
            foreach (var child in transform.children.ToArray())
            {
                var childCopy = child.gameObject.Clone();
                childCopy.transform.SetParent(copy.transform, false);
                childCopy.transform.localPosition = child.localPosition;
                childCopy.transform.localRotation = child.localRotation;
            }
            return copy;
        }

        /// <summary>
        /// Unlike Unity, no OnDisable or OnDestroy runs on the destroyed components.
        /// </summary>
        internal override void DestroyNow()
        {
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (var component in components.ToArray()) component.DestroyNow();
            transform.parent?.children.Remove(transform);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        /// <summary>
        /// The search climbs through inactive parents too, whereas Unity's overload without
        /// includeInactive returns only components on active GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t is not null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal override void DestroyNow()
        {
            gameObject.components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// The coroutine goes on the engine's shared list and is not tied to this behaviour. Unlike
        /// Unity, it keeps running after its object is deactivated or destroyed.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(routine);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get; private set; }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public Vector3 position
        {
            get => parent is null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent is null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent is null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent is null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 lossyScale => parent is null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public Vector3 TransformPoint(Vector3 point)
        {
            var inParent = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parent is null ? inParent : parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var inParent = parent is null ? point : parent.InverseTransformPoint(point);
            return Vector3.Divide(Quaternion.Inverse(localRotation) * (inParent - localPosition), localScale);
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position, worldScale = lossyScale;
            Quaternion worldRotation = rotation;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (!worldPositionStays) return;
            position = worldPosition;
            rotation = worldRotation;
            localScale = newParent is null ? worldScale : Vector3.Divide(worldScale, newParent.lossyScale);
        }

        public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
        {
            position = newPosition;
            rotation = newRotation;
        }

        // As in Unity, a transform counts as a child of itself.
        public bool IsChildOf(Transform other)
        {
            for (var t = this; t is not null; t = t.parent)
                if (ReferenceEquals(t, other)) return true;
            return false;
        }

        // The world-space box around a local box, through this transform.
        internal Bounds TransformBounds(Bounds local)
        {
            Vector3 min = local.min, max = local.max;
            var world = new Bounds(TransformPoint(min), Vector3.zero);
            for (int corner = 1; corner < 8; corner++)
                world.Encapsulate(TransformPoint(new Vector3((corner & 1) != 0 ? max.x : min.x, (corner & 2) != 0 ? max.y : min.y, (corner & 4) != 0 ? max.z : min.z)));
            return world;
        }
    }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public Bounds bounds => transform.TransformBounds(GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? default);
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public Bounds bounds => transform.TransformBounds(LocalBounds);
        internal virtual Bounds LocalBounds => default;
    }

    public class BoxCollider : Collider
    {
        // Sized to the object's mesh when it has one, else a unit box.
        internal override Bounds LocalBounds => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? new Bounds(Vector3.zero, Vector3.one);
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        internal override Bounds LocalBounds => sharedMesh?.bounds ?? default;
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// Setting the position moves the transform at once, whereas in Unity a change to
        /// Rigidbody.position reaches the transform after the next physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Velocities are only stored; nothing here integrates them, so unlike a Unity Rigidbody
        /// there is no gravity and no motion from forces.
        /// </summary>
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
        public Vector3 normal;
        public Vector3 point;
    }

    public static class Physics
    {
        // Casts against the world boxes of enabled colliders on active objects; a box that holds the origin is not hit.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            direction = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var collider in Object.FindObjectsOfType<Collider>())
            {
                if (!collider.enabled || (layerMask & (1 << collider.gameObject.layer)) == 0
                    || collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                // The test uses the collider's world axis-aligned bounds, so a rotated box or a
                // mesh counts as the whole box around it, whereas Unity tests the collider's own
                // shape.
                Bounds box = collider.bounds;
                float near = float.NegativeInfinity, far = float.PositiveInfinity;
                int face = -1;
                for (int axis = 0; axis < 3 && near <= far; axis++)
                {
                    if (Math.Abs(direction[axis]) < 1e-9f)
                    {
                        if (origin[axis] < box.min[axis] || origin[axis] > box.max[axis]) near = float.PositiveInfinity;
                        continue;
                    }
                    float t0 = (box.min[axis] - origin[axis]) / direction[axis], t1 = (box.max[axis] - origin[axis]) / direction[axis];
                    if (t0 > t1) (t0, t1) = (t1, t0);
                    if (t0 > near) { near = t0; face = axis; }
                    far = Math.Min(far, t1);
                }
                if (face < 0 || near < 0f || near > far || near > maxDistance) continue;
                var normal = Vector3.zero;
                normal[face] = -Math.Sign(direction[face]);
                hits.Add(new RaycastHit { collider = collider, distance = near, normal = normal, point = origin + direction * near });
            }
            return hits.ToArray();
        }

        // Colliders are read from their transforms on every query, so nothing waits to be synced.
        public static void SyncTransforms() { }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public float this[int index]
        {
            get => index == 0 ? x : index == 1 ? y : z;
            set { if (index == 0) x = value; else if (index == 1) y = value; else z = value; }
        }

        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 down => new(0f, -1f, 0f);
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : zero;

        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        internal static Vector3 Divide(Vector3 a, Vector3 b) => new(a.x / b.x, a.y / b.y, a.z / b.z);
        internal static Vector3 Min(Vector3 a, Vector3 b) => new(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        internal static Vector3 Max(Vector3 a, Vector3 b) => new(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        /// <summary>
        /// Each component must match exactly, whereas Unity's == treats vectors less than about
        /// 1e-5 apart as equal.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new(0f, 0f, 0f, 1f);

        // Unity's order: z degrees about Z, then x about X, then y about Y.
        public static Quaternion Euler(float x, float y, float z) => Axis(1, y) * Axis(0, x) * Axis(2, z);
        public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);

        private static Quaternion Axis(int axis, float degrees)
        {
            float half = degrees * MathF.PI / 360f;
            var q = new Quaternion(0f, 0f, 0f, MathF.Cos(half));
            if (axis == 0) q.x = MathF.Sin(half); else if (axis == 1) q.y = MathF.Sin(half); else q.z = MathF.Sin(half);
            return q;
        }

        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var r = q * new Quaternion(v.x, v.y, v.z, 0f) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }

        // Angles in degrees, 0 to 360, undoing Euler's order.
        public Vector3 eulerAngles
        {
            get
            {
                float m02 = 2f * (x * z + w * y), m22 = 1f - 2f * (x * x + y * y), m12 = 2f * (y * z - w * x);
                float m10 = 2f * (x * y + w * z), m11 = 1f - 2f * (x * x + z * z);
                float pitch = MathF.Asin(Math.Clamp(-m12, -1f, 1f)), yaw, roll = 0f;
                if (MathF.Abs(m12) < 0.99999f) { yaw = MathF.Atan2(m02, m22); roll = MathF.Atan2(m10, m11); }
                else yaw = MathF.Atan2(-2f * (x * z - w * y), 1f - 2f * (y * y + z * z));
                static float Degrees(float radians) => (radians * 180f / MathF.PI % 360f + 360f) % 360f;
                return new Vector3(Degrees(pitch), Degrees(yaw), Degrees(roll));
            }
        }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }

        public Vector3 min => center - size * 0.5f;
        public Vector3 max => center + size * 0.5f;

        public bool Contains(Vector3 point) =>
            point.x >= min.x && point.x <= max.x && point.y >= min.y && point.y <= max.y && point.z >= min.z && point.z <= max.z;

        public bool Intersects(Bounds other) =>
            min.x <= other.max.x && max.x >= other.min.x && min.y <= other.max.y && max.y >= other.min.y && min.z <= other.max.z && max.z >= other.min.z;

        public void Encapsulate(Bounds other) => SetMinMax(Vector3.Min(min, other.min), Vector3.Max(max, other.max));
        public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));

        private void SetMinMax(Vector3 newMin, Vector3 newMax)
        {
            center = (newMin + newMax) * 0.5f;
            size = newMax - newMin;
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) { this.r = r; this.g = g; this.b = b; a = 1f; }
    }

    public class Shader : Object
    {
        internal Shader(string name) => this.name = name;
        public static Shader Find(string name) => Live.OfType<Shader>().FirstOrDefault(s => s.name == name);
    }

    public class Material : Object
    {
        public Material(Shader shader) => this.shader = shader;
        public Shader shader { get; }
        public Color color { get; set; }
    }

    public class AudioClip : Object
    {
        internal AudioClip(string name, float length) { this.name = name; this.length = length; }
        public float length { get; }
    }

    public class AudioSource : Behaviour
    {
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public AudioClip clip { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// Here isPlaying never returns to false and Play needs no clip, whereas Unity stops at the
        /// end of the clip and plays nothing without one.
        /// </summary>
        public void Play() => isPlaying = true;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
        // There is no asset folder here: what can be loaded is what the registry holds under that name.
        public static T Load<T>(string path) where T : Object => Object.Live.OfType<T>().FirstOrDefault(o => o.name == path);
    }

    public static class Time
    {
        /// <summary>
        /// The clock advances only in Engine.Frame, by FrameSeconds each frame even when RealTime
        /// is off, so realtimeSinceStartup counts frame time rather than wall time as in Unity.
        /// </summary>
        internal static double Now;
        public static float realtimeSinceStartup => (float)Now;
        public static double realtimeSinceStartupAsDouble => Now;
    }

    public sealed class WaitForFixedUpdate { }

    public sealed class WaitForSecondsRealtime
    {
        public WaitForSecondsRealtime(float time) => waitTime = time;
        public float waitTime { get; }
    }

    public sealed class Coroutine
    {
        internal Coroutine(IEnumerator routine) => Routine = routine;
        internal IEnumerator Routine { get; }
        internal object Waiting;
        internal long Frame;
        internal double ResumeAt;
    }

    /// <summary>
    /// The stand-in's player loop (not a Unity API). One Frame: the clock advances, the physics step runs
    /// (FixedStep, then coroutines waiting for fixed update), the loader's update hook runs, coroutines waiting
    /// for the next frame or their real-time delay resume, and due destroys are applied.
    /// </summary>
    public static class Engine
    {
        public static float FrameSeconds = 1f / 60f;
        // A host that plays in real time (the example) gives each frame one frame's time of wall time, as the game does.
        public static bool RealTime;
        public static event Action FixedStep;
        internal static readonly List<(Object target, double due)> Destroying = new();
        private static readonly List<Coroutine> running = new();
        private static long frame;

        public static void Frame()
        {
            long due = Stopwatch.GetTimestamp() + (long)(FrameSeconds * Stopwatch.Frequency);
            frame++;
            Time.Now += FrameSeconds;
            // There is exactly one fixed step per frame, whereas Unity runs FixedUpdate zero or
            // more times per frame depending on the elapsed time.
            FixedStep?.Invoke();
            Resume(c => c.Waiting is WaitForFixedUpdate);
            MelonLoader.MelonEvents.OnUpdate.Invoke();
            Resume(c => c.Waiting is not WaitForFixedUpdate && (c.Waiting is not WaitForSecondsRealtime || Time.Now >= c.ResumeAt));
            foreach (var item in Destroying.Where(d => d.due <= Time.Now).ToList())
            {
                Destroying.Remove(item);
                if (item.target) item.target.DestroyNow();
            }
            while (RealTime && Stopwatch.GetTimestamp() < due) Thread.Sleep(1);
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) Frame();
        }

        // Destroys every object at once and drops coroutines and hooks; the clock keeps running.
        public static void Reset()
        {
            foreach (var item in Object.Live.ToArray()) if (item) item.DestroyNow();
            Destroying.Clear();
            running.Clear();
            FixedStep = null;
        }

        // As in Unity, a started coroutine runs at once up to its first yield.
        internal static Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            Step(coroutine);
            return coroutine;
        }

        private static void Step(Coroutine coroutine)
        {
            running.Remove(coroutine);
            try { if (!coroutine.Routine.MoveNext()) return; }
            // As in Unity, a coroutine that throws is logged and stops; the frame goes on.
            catch (Exception exception) { Console.WriteLine("[Engine] Coroutine stopped: " + exception); return; }
            // Any yielded value other than the two wait types simply resumes the next frame, so a
            // yielded IEnumerator or Coroutine is not waited on as in Unity.
            coroutine.Waiting = coroutine.Routine.Current;
            coroutine.Frame = frame;
            coroutine.ResumeAt = Time.Now + (coroutine.Waiting is WaitForSecondsRealtime wait ? wait.waitTime : 0f);
            running.Add(coroutine);
        }

        // Only coroutines that yielded before this frame resume in it.
        private static void Resume(Func<Coroutine, bool> ready)
        {
            foreach (var coroutine in running.Where(c => c.Frame < frame && ready(c)).ToList()) Step(coroutine);
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(string name) => this.name = name;
        public string name { get; }
        public bool IsValid() => name != null;
    }

    public static class SceneManager
    {
        private static Scene active;
        public static event Action<Scene> sceneUnloaded;

        public static Scene GetActiveScene() => active;

        // Makes the named scene active; the old one is unloaded.
        public static void LoadScene(string sceneName)
        {
            var old = active;
            // The switch is immediate and no object is destroyed, whereas Unity loads the scene on
            // the next frame and destroys the old scene's objects.
            active = new Scene(sceneName);
            if (old.IsValid()) sceneUnloaded?.Invoke(old);
        }
    }
}

namespace UnityEngine.Events
{
    public sealed class UnityAction
    {
        private readonly Action action;
        private UnityAction(Action action) => this.action = action;
        public void Invoke() => action();
        public static implicit operator UnityAction(Action action) => new(action);
    }

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (var listener in listeners.ToArray()) listener.Invoke(); }
    }

    /// <summary>
    /// Unlike Unity's generic UnityEvent, this one has no AddListener or Invoke, so listeners can
    /// be neither added nor called.
    /// </summary>
    public class UnityEvent<T0> { }

    public class UnityEvent<T0, T1> { }
}

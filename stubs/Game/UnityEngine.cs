// Stand-in for the Unity engine (UnityEngine), which no registry serves: only the members the plug-in,
// the game's stand-in, the tests and the example call. The math is the engine's: degrees, left-handed,
// Euler angles applied Z, then X, then Y. The animator has no state machine: a state changes only by
// Play or CrossFadeInFixedTime. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using SN = System.Numerics;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public float magnitude => Mathf.Sqrt(x * x + y * y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);

        internal SN.Vector3 N => new SN.Vector3(x, y, z);
        internal static Vector3 From(SN.Vector3 v) => new Vector3(v.X, v.Y, v.Z);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => Mathf.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && v.x == x && v.y == y && v.z == z;
        public override int GetHashCode() => N.GetHashCode();
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";

        public static float Dot(Vector3 a, Vector3 b) => SN.Vector3.Dot(a.N, b.N);
        public static Vector3 Cross(Vector3 a, Vector3 b) => From(SN.Vector3.Cross(a.N, b.N));
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public static float Angle(Vector3 from, Vector3 to) =>
            Mathf.Acos(Mathf.Clamp(Dot(from.normalized, to.normalized), -1f, 1f)) * Mathf.Rad2Deg;
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        internal SN.Quaternion N => new SN.Quaternion(x, y, z, w);
        internal static Quaternion From(SN.Quaternion q) => new Quaternion(q.X, q.Y, q.Z, q.W);

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion operator *(Quaternion a, Quaternion b) => From(SN.Quaternion.Concatenate(b.N, a.N));
        public static Vector3 operator *(Quaternion q, Vector3 v) => Vector3.From(SN.Vector3.Transform(v.N, q.N));
        public static bool operator ==(Quaternion a, Quaternion b) => Dot(a, b) > 1f - 1e-6f;
        public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);
        public override bool Equals(object other) => other is Quaternion q && q.x == x && q.y == y && q.z == z && q.w == w;
        public override int GetHashCode() => N.GetHashCode();

        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        public static Quaternion Inverse(Quaternion q) => From(SN.Quaternion.Inverse(q.N));
        public static float Angle(Quaternion a, Quaternion b) =>
            Mathf.Acos(Mathf.Min(Mathf.Abs(Dot(a, b)), 1f)) * 2f * Mathf.Rad2Deg;

        public static Quaternion AngleAxis(float angle, Vector3 axis) =>
            From(SN.Quaternion.CreateFromAxisAngle(axis.normalized.N, angle * Mathf.Deg2Rad));

        // Z first, then X, then Y, as the engine applies them.
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            var z = forward.normalized;
            var xAxis = Vector3.Cross(upwards, z).normalized;
            if (xAxis == Vector3.zero) xAxis = Vector3.Cross(Vector3.right, z).normalized;
            var yAxis = Vector3.Cross(z, xAxis);
            var m = new SN.Matrix4x4(xAxis.x, xAxis.y, xAxis.z, 0f, yAxis.x, yAxis.y, yAxis.z, 0f, z.x, z.y, z.z, 0f, 0f, 0f, 0f, 1f);
            return From(SN.Quaternion.Normalize(SN.Quaternion.CreateFromRotationMatrix(m)));
        }
    }

    public static class Mathf
    {
        public const float Rad2Deg = 57.29578f;
        public const float Deg2Rad = 0.017453292f;
        public static float Abs(float f) => Math.Abs(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Exp(float f) => (float)Math.Exp(f);
        public static float Acos(float f) => (float)Math.Acos(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Repeat(float t, float length) => Clamp(t - (float)Math.Floor(t / length) * length, 0f, length);

        public static float MoveTowards(float current, float target, float maxDelta) =>
            Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;

        public static float DeltaAngle(float current, float target)
        {
            var delta = Repeat(target - current, 360f);
            return delta > 180f ? delta - 360f : delta;
        }

        public static float LerpAngle(float a, float b, float t) => a + DeltaAngle(a, b) * Clamp01(t);

        public static bool Approximately(float a, float b) =>
            Abs(b - a) < Max(1e-6f * Max(Abs(a), Abs(b)), float.Epsilon * 8f);
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine($"[Warning:Unity] {message}");
    }

    /// <summary>The host sets the frame's time; the engine's own are read-only.</summary>
    public static class Time
    {
        public static float deltaTime { get; set; } = 0.02f;
        public static float time { get; set; }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 extents => size * 0.5f;

        public Vector3 ClosestPoint(Vector3 point) => new Vector3(
            Mathf.Clamp(point.x, center.x - extents.x, center.x + extents.x),
            Mathf.Clamp(point.y, center.y - extents.y, center.y + extents.y),
            Mathf.Clamp(point.z, center.z - extents.z, center.z + extents.z));
    }

    public class Object
    {
        static int s_nextId;
        readonly int m_id = ++s_nextId;
        internal bool m_destroyed;

        public virtual string name { get; set; } = "";
        public int GetInstanceID() => m_id;

        public static bool operator ==(Object a, Object b) =>
            a is null || a.m_destroyed ? b is null || b.m_destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => m_id;

        /// <summary>
        /// Destroys at once, whereas the engine waits until the end of the current frame. Here the
        /// object already compares equal to null, and its OnDestroy has already run, on the very
        /// next line after Destroy.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.m_destroyed) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.m_children.ToArray()) Destroy(child.gameObject);
                foreach (var component in go.m_components.ToArray()) Destroy(component);
                go.transform.SetParent(null);
            }
            else if (obj is Component component)
            {
                component.gameObject.m_components.Remove(component);
                Invoke(component, "OnDestroy");
            }
            obj.m_destroyed = true;
        }

        /// <summary>Runs a message method (Awake, OnDestroy) as the engine does, whatever its access.</summary>
        internal static void Invoke(Component component, string message)
        {
            for (var type = component.GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                    BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                method.Invoke(component, null);
                return;
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        public readonly Transform transform;
        public int layer;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            m_components.Add(transform);
        }

        /// <summary>Adds the component and runs its Awake, as the engine does.</summary>
        public T AddComponent<T>() where T : Component, new() => (T)AddComponent(typeof(T));

        /// <summary>
        /// Only Awake runs here. OnEnable and Start, which the engine also calls for an enabled
        /// behaviour on an active object, are never invoked by this stub.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            m_components.Add(component);
            Invoke(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => transform.GetComponent<T>();
        public void GetComponentsInChildren<T>(List<T> results) => transform.GetComponentsInChildren(results);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.m_components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => gameObject.m_components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>()
        {
            var result = new List<T>();
            GetComponentsInChildren(result);
            return result.ToArray();
        }

        public void GetComponentsInChildren<T>(List<T> result)
        {
            result.Clear();
            Collect(transform, result);
        }

        static void Collect<T>(Transform node, List<T> result)
        {
            result.AddRange(node.gameObject.m_components.OfType<T>());
            foreach (var child in node.m_children) Collect(child, result);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field, so changing it runs no OnEnable or OnDisable, unlike the engine's enabled
        /// property.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component, System.Collections.IEnumerable
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            var position = this.position;
            var rotation = this.rotation;
            parent?.m_children.Remove(this);
            parent = newParent;
            newParent?.m_children.Add(this);
            if (!worldPositionStays) return;
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        /// <summary>
        /// Matches only the exact name of a direct child, whereas the engine also accepts a
        /// slash-separated path to deeper descendants.
        /// </summary>
        public Transform Find(string n) => m_children.FirstOrDefault(c => c.name == n);

        public System.Collections.IEnumerator GetEnumerator() => m_children.GetEnumerator();
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// Not tied to the transform: it starts at identity and changes only when assigned, whereas
        /// the engine's body rotation follows the object it belongs to.
        /// </summary>
        public Quaternion rotation = Quaternion.identity;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
    }

    public class Cloth : Component
    {
        public float worldVelocityScale = 1f, worldAccelerationScale = 1f;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    /// <summary>An axis-aligned box about its object's position; every live one is in the physics world.</summary>
    public class Collider : Component
    {
        internal static readonly List<Collider> s_all = new List<Collider>();
        public Vector3 size = new Vector3(1f, 2f, 1f);
        public Vector3 center;
        public Bounds bounds => new Bounds(transform.position + center, size);

        void Awake() => s_all.Add(this);
        void OnDestroy() => s_all.Remove(this);
    }

    public static class LayerMask
    {
        static readonly string[] s_layers =
        {
            "Default", "TransparentFX", "Ignore Raycast", "character_trigger", "Water", "UI", "", "", "effect", "static_solid",
            "terrain", "vehicle", "piece", "piece_nonsolid", "item", "character", "character_net", "character_ghost", "hitbox",
            "character_noenv", "Default_small",
        };

        public static int NameToLayer(string layerName) => Array.IndexOf(s_layers, layerName);

        public static int GetMask(params string[] layerNames) =>
            layerNames.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (mask, l) => mask | 1 << l);
    }

    public static class Physics
    {
        /// <summary>Every collider whose box comes within the radius of the segment between the two points.</summary>
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // queryTriggerInteraction is ignored, since colliders in this stub have no trigger
            // flag to test.
            var count = 0;
            foreach (var collider in Collider.s_all)
            {
                if (count == results.Length) break;
                if ((layerMask & 1 << collider.gameObject.layer) == 0) continue;
                if (SegmentDistance(collider.bounds, point0, point1) <= radius) results[count++] = collider;
            }
            return count;
        }

        // The distance to a box is convex along the segment, so a ternary search finds its least.
        static float SegmentDistance(Bounds box, Vector3 a, Vector3 b)
        {
            float Distance(float t) { var p = Vector3.Lerp(a, b, t); return (box.ClosestPoint(p) - p).magnitude; }
            float lo = 0f, hi = 1f;
            for (var i = 0; i < 40; i++)
            {
                var m1 = lo + (hi - lo) / 3f;
                var m2 = hi - (hi - lo) / 3f;
                if (Distance(m1) <= Distance(m2)) hi = m2; else lo = m1;
            }
            return Distance((lo + hi) * 0.5f);
        }
    }

    public class AnimationClip : Object
    {
        public float length;
    }

    /// <summary>A bundle in the placeholder format: one clip name a line ('#' a comment), each a blank clip.</summary>
    public class AssetBundle : Object
    {
        // As in the engine, an asset is read from the stream when it is loaded, so the stream must
        // stay open while the bundle is used.
        readonly Stream m_stream;
        AssetBundle(Stream stream) => m_stream = stream;

        public static AssetBundle LoadFromStream(Stream stream) => new AssetBundle(stream);

        public T LoadAsset<T>(string name) where T : Object
        {
            m_stream.Position = 0;
            using (var reader = new StreamReader(m_stream, System.Text.Encoding.UTF8, true, 1024, true))
                return typeof(T) == typeof(AnimationClip) && name[0] != '#' && reader.ReadToEnd().Split('\n').Any(l => l.Trim() == name)
                    ? (T)(Object)new AnimationClip { name = name } : null;
        }
    }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftUpperArm, RightUpperArm, LeftHand, RightHand, UpperChest,
    }

    public enum AvatarIKGoal { LeftFoot, RightFoot, LeftHand, RightHand }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
        public int nameHash => Animator.StringToHash(name);
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash, tagHash;
        public float normalizedTime;
    }

    /// <summary>A controller's clips, parameters and states (each a full path and a tag); the first state is the default.</summary>
    public class RuntimeAnimatorController : Object
    {
        internal AnimationClip[] m_clips = new AnimationClip[0];
        internal AnimatorControllerParameter[] m_parameters = new AnimatorControllerParameter[0];
        internal (int path, int tag)[] m_states = new (int, int)[0];

        protected RuntimeAnimatorController() { }

        public RuntimeAnimatorController(string name, AnimationClip[] clips, AnimatorControllerParameter[] parameters,
            params (string path, string tag)[] states)
        {
            this.name = name;
            m_clips = clips;
            m_parameters = parameters;
            m_states = states.Select(s => (Animator.StringToHash(s.path), Animator.StringToHash(s.tag ?? ""))).ToArray();
        }
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        readonly Dictionary<AnimationClip, AnimationClip> m_overrides = new Dictionary<AnimationClip, AnimationClip>();

        public AnimatorOverrideController(RuntimeAnimatorController controller)
        {
            runtimeAnimatorController = controller;
            m_clips = controller.m_clips;
            m_parameters = controller.m_parameters;
            m_states = controller.m_states;
        }

        public RuntimeAnimatorController runtimeAnimatorController { get; }
        public int overridesCount => m_clips.Length;

        public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            overrides.Clear();
            overrides.AddRange(m_clips.Select(c => new KeyValuePair<AnimationClip, AnimationClip>(c,
                m_overrides.TryGetValue(c, out var o) ? o : null)));
        }

        public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            foreach (var pair in overrides.Where(p => p.Key != null))
                m_overrides[pair.Key] = pair.Value;
        }

        /// <summary>The clip played in place of the named one: its override, else itself.</summary>
        public AnimationClip this[string clipName]
        {
            get
            {
                var clip = m_clips.FirstOrDefault(c => c.name == clipName);
                return clip != null && m_overrides.TryGetValue(clip, out var o) && o != null ? o : clip;
            }
        }
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<int, float> m_values = new Dictionary<int, float>();
        RuntimeAnimatorController m_controller;
        int m_state, m_next;
        float m_time;
        bool m_transition;
        readonly Dictionary<AvatarIKGoal, (float position, float rotation)> m_ik = new Dictionary<AvatarIKGoal, (float, float)>();

        /// <summary>The humanoid skeleton's bones, set when the model is built.</summary>
        public readonly Dictionary<HumanBodyBones, Transform> bones = new Dictionary<HumanBodyBones, Transform>();

        /// <summary>What the last SetLookAtWeight asked for.</summary>
        public float lookAtWeight { get; private set; }

        /// <summary>
        /// Computes its own hash rather than the engine's, so ids from it match only other ids made
        /// by this stub, never hashes saved from the real engine.
        /// </summary>
        public static int StringToHash(string name)
        {
            unchecked
            {
                var hash = (int)2166136261;
                foreach (var c in name) hash = (hash ^ c) * 16777619;
                return hash;
            }
        }

        /// <summary>Setting another controller resets its parameters and states, as the engine does.</summary>
        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => m_controller;
            set
            {
                m_controller = value;
                m_values.Clear();
                m_state = value != null && value.m_states.Length > 0 ? value.m_states[0].path : 0;
                m_time = 0f;
                m_transition = false;
            }
        }

        public AnimatorControllerParameter[] parameters => m_controller?.m_parameters.ToArray() ?? new AnimatorControllerParameter[0];
        public int layerCount => m_controller != null ? 1 : 0;

        bool Has(int hash) => m_controller != null && m_controller.m_parameters.Any(p => p.nameHash == hash);
        /// <summary>
        /// A parameter the controller lacks is dropped silently, where the engine logs a warning.
        /// </summary>
        void Set(int hash, float value) { if (Has(hash)) m_values[hash] = value; }
        float Get(int hash) => m_values.TryGetValue(hash, out var v) ? v : 0f;

        public bool GetBool(int id) => Get(id) != 0f;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public void SetBool(int id, bool value) => Set(id, value ? 1f : 0f);
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public int GetInteger(int id) => (int)Get(id);
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public void SetInteger(int id, int value) => Set(id, value);
        public void SetInteger(string name, int value) => SetInteger(StringToHash(name), value);
        public float GetFloat(int id) => Get(id);
        public void SetFloat(int id, float value) => Set(id, value);
        /// <summary>
        /// Nothing here consumes or resets a trigger. Once set, it reads as true through GetBool
        /// until the controller is replaced, whereas the engine clears it when a transition uses
        /// it.
        /// </summary>
        public void SetTrigger(string name) => Set(StringToHash(name), 1f);

        AnimatorStateInfo Info(int state) => new AnimatorStateInfo
        {
            fullPathHash = state,
            tagHash = m_controller?.m_states.FirstOrDefault(s => s.path == state).tag ?? 0,
            normalizedTime = m_time,
        };

        /// <summary>
        /// layerIndex is ignored; every call reads the single state that layerCount admits.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => Info(m_state);
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => m_transition ? Info(m_next) : default;
        public bool IsInTransition(int layerIndex) => m_transition;

        bool HasState(int state) => m_controller != null && m_controller.m_states.Any(s => s.path == state);

        public void Play(string stateName, int layer = -1, float normalizedTime = 0f) => Play(StringToHash(stateName), layer, normalizedTime);

        /// <summary>
        /// The layer argument is ignored, and an unknown state is skipped without the warning the
        /// engine logs.
        /// </summary>
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = 0f)
        {
            if (!HasState(stateNameHash)) return;
            m_state = stateNameHash;
            m_time = normalizedTime;
            m_transition = false;
        }

        /// <summary>
        /// fixedTransitionDuration and layer are ignored. The fade ends on the next Update with a
        /// positive step, whatever duration was asked for.
        /// </summary>
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1)
        {
            if (!HasState(stateHashName)) return;
            m_next = stateHashName;
            m_transition = true;
        }

        /// <summary>A step with time ends a cross-fade in its target state.</summary>
        public void Update(float deltaTime)
        {
            // Unlike the engine, which evaluates clips and advances time, this only finishes a
            // pending cross-fade. normalizedTime otherwise stays at the value Play set.
            if (deltaTime <= 0f || !m_transition) return;
            m_state = m_next;
            m_time = 0f;
            m_transition = false;
        }

        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => bones.TryGetValue(humanBoneId, out var bone) ? bone : null;

        public void SetIKPositionWeight(AvatarIKGoal goal, float value) => m_ik[goal] = (value, GetIKRotationWeight(goal));
        public void SetIKRotationWeight(AvatarIKGoal goal, float value) => m_ik[goal] = (GetIKPositionWeight(goal), value);
        public float GetIKPositionWeight(AvatarIKGoal goal) => m_ik.TryGetValue(goal, out var w) ? w.position : 0f;
        public float GetIKRotationWeight(AvatarIKGoal goal) => m_ik.TryGetValue(goal, out var w) ? w.rotation : 0f;

        /// <summary>
        /// Stores only weight; bodyWeight, headWeight, eyesWeight and clampWeight have no effect in
        /// this stub.
        /// </summary>
        public void SetLookAtWeight(float weight, float bodyWeight, float headWeight, float eyesWeight, float clampWeight) =>
            lookAtWeight = weight;
    }
}

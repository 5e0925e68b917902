// Stand-in for the Unity engine (UnityEngine): only the members that the mod and its host call.
// No renderer and no collision solver: Physics.Simulate moves bodies by gravity and velocity, and
// the host's part advances Time and holds keys down.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public static Vector3 ClampMagnitude(Vector3 vector, float maxLength) =>
            vector.sqrMagnitude > maxLength * maxLength ? vector.normalized * maxLength : vector;
        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal)
        {
            float sqrMag = Dot(planeNormal, planeNormal);
            return sqrMag < float.Epsilon ? vector : vector - planeNormal * (Dot(vector, planeNormal) / sqrMag);
        }
        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Exp(float power) => (float)Math.Exp(power);
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float InverseLerp(float a, float b, float value) => a != b ? Clamp01((value - a) / (b - a)) : 0f;
        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }
    }

    /// <summary>
    /// A destroyed object, like a missing one, is false and equals null.
    /// </summary>
    public class Object
    {
        static readonly List<Object> live = new List<Object>();
        bool destroyed;

        protected Object() => live.Add(this);

        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) =>
            a is null ? b is null || b.destroyed : b is null ? a.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Returns every live object of the type in creation order, with no check for active
        /// objects, whereas Unity skips inactive ones and promises no order.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object => live.OfType<T>().ToArray();

        /// <summary>
        /// Destroys at once, with the children of a GameObject; an enabled behaviour gets OnDisable,
        /// then each component OnDestroy.
        /// </summary>
        public static void Destroy(Object obj)
        {
            // Unlike Unity, which defers destruction to the end of the frame, the object is gone
            // and false as soon as this returns.
            if (!obj) return;
            if (obj is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform.children.ToArray()) Destroy(child.gameObject);
                gameObject.transform.parent = null;
                foreach (Component component in gameObject.components.ToArray()) Destroy(component);
            }
            else if (obj is Component component)
            {
                if (component is Behaviour behaviour && behaviour.enabled) Call(obj, "OnDisable");
                Call(obj, "OnDestroy");
                component.gameObject.components.Remove(component);
            }
            obj.destroyed = true;
            live.Remove(obj);
        }

        internal static void Call(object target, string method) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, Type.EmptyTypes, null)?.Invoke(target, null);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }

        /// <summary>
        /// The name is dropped; Unity would store it as the object's name.
        /// </summary>
        public GameObject(string name) => transform = AddComponent<Transform>();

        /// <summary>
        /// Puts the component on this object, then calls its Awake.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            T component = Activator.CreateInstance<T>();
            component.gameObject = this;
            components.Add(component);
            // Unity also calls OnEnable on an active object after Awake; this stub calls only
            // Awake.
            Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() where T : Component => components.OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component) where T : Component => component = GetComponent<T>();
        public T[] GetComponentsInChildren<T>() where T : Component =>
            GetComponents<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>())).ToArray();

        /// <summary>
        /// Calls the named method on every MonoBehaviour of this object, as the engine calls Update.
        /// </summary>
        public void SendMessage(string methodName)
        {
            // A method that no behaviour has passes silently, whereas Unity's SendMessage by
            // default logs an error when nothing receives it.
            foreach (MonoBehaviour behaviour in GetComponents<MonoBehaviour>()) Call(behaviour, methodName);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() where T : Component => gameObject.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) where T : Component => gameObject.TryGetComponent(out component);
        public T[] GetComponentsInChildren<T>() where T : Component => gameObject.GetComponentsInChildren<T>();
        public T GetComponentInParent<T>() where T : Component =>
            GetComponent<T>() ?? transform.parent?.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && this;
    }

    public class MonoBehaviour : Behaviour { }

    /// <summary>
    /// Positions are world positions; no rotation is modelled, so up stays as set.
    /// </summary>
    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        public Vector3 position;
        public Vector3 up = Vector3.up;

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }
    }

    public enum ForceMode { Acceleration, VelocityChange }

    /// <summary>
    /// Forces change the velocity at once; Physics.Simulate moves the body. No rotation is modelled.
    /// </summary>
    public class Rigidbody : Component
    {
        public Vector3 linearVelocity;
        public float mass = 1f;
        public bool isKinematic;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Vector3 worldCenterOfMass => transform.position;

        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (!isKinematic) linearVelocity += mode == ForceMode.Acceleration ? force * Time.fixedDeltaTime : force;
        }

        /// <summary>
        /// Ignores worldPoint and returns the linear velocity, since no spin is modelled; Unity
        /// adds the part that the angular velocity gives at that point.
        /// </summary>
        public Vector3 GetPointVelocity(Vector3 worldPoint) => linearVelocity;
        /// <summary>
        /// Empty, as no body ever sleeps here.
        /// </summary>
        public void WakeUp() { }
    }

    public class Collider : Component
    {
        public bool isTrigger;
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();

        public static void IgnoreCollision(Collider a, Collider b, bool ignore)
        {
            if (ignore) { ignored.Add((a, b)); ignored.Add((b, a)); }
            else { ignored.Remove((a, b)); ignored.Remove((b, a)); }
        }

        public static bool GetIgnoreCollision(Collider a, Collider b) => ignored.Contains((a, b));

        /// <summary>
        /// One physics step: gravity, then each free body moves by its velocity.
        /// </summary>
        public static void Simulate(float step)
        {
            foreach (Rigidbody body in Object.FindObjectsOfType<Rigidbody>())
            {
                if (body.isKinematic) continue;
                body.linearVelocity += gravity * step;
                body.position += body.linearVelocity * step;
            }
        }
    }

    /// <summary>
    /// Advanced by the host's part after each fixed step.
    /// </summary>
    public static class Time
    {
        public static float fixedDeltaTime = 0.02f;
        public static float time, unscaledTime;
    }

    /// <summary>
    /// Only four keys, and their numbers differ from Unity's; the config parses them by name.
    /// </summary>
    public enum KeyCode { UpArrow, DownArrow, RightArrow, LeftArrow }

    public static class Input
    {
        /// <summary>
        /// The keys that the host's part holds down.
        /// </summary>
        public static readonly HashSet<KeyCode> HeldKeys = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => HeldKeys.Contains(key);
    }
}

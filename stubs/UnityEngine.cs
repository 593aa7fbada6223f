// Stand-in for Unity's engine core (UnityEngine): objects with Unity's null rules, GameObjects and
// components, the player loop that sends Awake, Update, OnGUI, OnDisable and OnDestroy, and the
// input, time, screen and device statics. No engine runs behind it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }
    public enum KeyCode { None, Escape, F10 }
    public enum CursorLockMode { None, Locked, Confined }

    public class Object
    {
        private bool destroyed;
        public string name;
        public HideFlags hideFlags;

        // A destroyed object compares equal to null and reads false, as in Unity.
        public static implicit operator bool(Object value) { return !ReferenceEquals(value, null) && !value.destroyed; }
        public static bool operator ==(Object left, Object right) { return left ? ReferenceEquals(left, right) : !right; }
        public static bool operator !=(Object left, Object right) { return !(left == right); }
        public override bool Equals(object other) { return base.Equals(other); }
        public override int GetHashCode() { return base.GetHashCode(); }

        // Immediate, unlike Unity's end-of-frame destroy.
        public static void Destroy(Object target)
        {
            if (!target) return;
            target.OnDestroying();
            target.destroyed = true;
        }

        internal virtual void OnDestroying() { }

        // Components of type T on active GameObjects, in creation order.
        public static T[] FindObjectsOfType<T>()
        {
            return GameObject.all.Where(o => o.activeInHierarchy).SelectMany(o => o.components).OfType<T>().ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;
        public string tag = "Untagged";
        public int layer;

        public GameObject(string name) { this.name = name; all.Add(this); AddComponent<Transform>(); }

        public Transform transform { get { return (Transform)components[0]; } }
        public bool activeInHierarchy { get { return active && (!transform.parent || transform.parent.gameObject.activeInHierarchy); } }
        /// <summary>
        /// Only sets the flag. Unlike Unity, no OnDisable or OnEnable is sent to the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) { active = value; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            // Only Awake is sent, and it is sent even on an inactive GameObject. Unity also sends
            // OnEnable and holds Awake back until the object is active.
            var component = (Component)Activator.CreateInstance(type, true);
            component.name = name;
            component.gameObject = this;
            components.Add(component);
            PlayerLoop.Send(component, "Awake");
            return component;
        }

        // Lookups match interfaces too; includeInactive also searches inactive GameObjects.
        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children) child.gameObject.Collect(found, includeInactive);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform at = transform; at; at = at.parent)
            {
                T found = at.gameObject.GetComponent<T>();
                if (found != null && (includeInactive || at.gameObject.activeInHierarchy)) return found;
            }
            return default(T);
        }

        internal override void OnDestroying()
        {
            transform.parent = null;
            foreach (Transform child in transform.children.ToArray()) Destroy(child.gameObject);
            foreach (Component component in components.ToArray().Reverse()) Destroy(component);
            all.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T GetComponentInParent<T>(bool includeInactive = false) { return gameObject.GetComponentInParent<T>(includeInactive); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }

        internal override void OnDestroying()
        {
            if (this is Behaviour && ((Behaviour)this).enabled && gameObject.activeInHierarchy) PlayerLoop.Send(this, "OnDisable");
            PlayerLoop.Send(this, "OnDestroy");
            gameObject.components.Remove(this);
        }
    }

    public sealed class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        /// <summary>
        /// A plain field that stays (0, 0, 1) unless assigned; in Unity, forward is computed from
        /// the rotation.
        /// </summary>
        public Vector3 forward = new Vector3(0f, 0f, 1f);

        public Transform parent
        {
            get { return parentTransform; }
            set { if (parentTransform) parentTransform.children.Remove(this); parentTransform = value; if (value) value.children.Add(this); }
        }

        public Vector3 position
        {
            // Sums local positions only, ignoring the parents' rotation and scale, which Unity's
            // world position applies.
            get { return parent ? parent.position + localPosition : localPosition; }
            set { localPosition = parent ? value - parent.position : value; }
        }

        public Transform root { get { return parent ? parent.root : this; } }
    }

    public class Behaviour : Component
    {
        private bool on = true;

        public bool enabled
        {
            get { return on; }
            // Turning a behaviour back on sends nothing here; Unity sends OnEnable.
            set { bool was = on; on = value; if (was && !value && gameObject.activeInHierarchy) PlayerLoop.Send(this, "OnDisable"); }
        }
    }

    public class MonoBehaviour : Behaviour { }
    public class Rigidbody : Component { }
    public class Joint : Component { }

    // The engine's frame: this frame's keys, Update on every enabled behaviour, the main camera's
    // render, then OnGUI. Each frame moves the clock on by Time.captureDeltaTime.
    public static class PlayerLoop
    {
        public static void Frame(params KeyCode[] keys)
        {
            Time.frameCount++;
            Time.unscaledTime += Time.captureDeltaTime;
            Input.down.UnionWith(keys);
            // No Start, FixedUpdate or LateUpdate is sent, unlike Unity's loop.
            foreach (MonoBehaviour behaviour in Live()) if (behaviour && behaviour.enabled) Send(behaviour, "Update");
            Camera main = Camera.main;
            if (main) main.Render();
            GUI.shown.Clear();
            foreach (MonoBehaviour behaviour in Live()) if (behaviour && behaviour.enabled) Send(behaviour, "OnGUI");
            Input.down.Clear();
            GUI.click = GUI.typed = null;
            GUI.slide = null;
        }

        private static List<MonoBehaviour> Live() { return Object.FindObjectsOfType<MonoBehaviour>().ToList(); }

        internal static void Send(object target, string message)
        {
            MethodInfo method = target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (method != null) method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float captureDeltaTime;
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        public static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }
        /// <summary>
        /// An axis missing from the dictionary reads 0; Unity throws ArgumentException for an axis
        /// that is not set up.
        /// </summary>
        public static float GetAxis(string axisName) { float value; axes.TryGetValue(axisName, out value); return value; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080; Unity reports the real screen or window size.
        /// </summary>
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// A settable field; Unity's is a read-only property reporting the actual device.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType = GraphicsDeviceType.Vulkan;
    }

    public static class Mathf
    {
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
        public static float Clamp01(float value) { return Clamp(value, 0f, 1f); }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one { get { return new Vector3(1f, 1f, 1f); } }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public Vector3 normalized { get { float length = (float)Math.Sqrt(sqrMagnitude); return length > 0f ? this * (1f / length) : this; } }
        public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
        public static Vector3 Cross(Vector3 a, Vector3 b) { return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color)
        {
            return string.Concat(new[] { color.r, color.g, color.b }.Select(c => ((int)Math.Round(Mathf.Clamp01(c) * 255f)).ToString("X2")));
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }
}

// Stand-in for Unity's rendering (UnityEngine, UnityEngine.Rendering): renderers, materials and
// shaders as plain property bags, a camera whose Render runs its pre- and post-render callbacks
// and keeps what its command buffers drew and what each renderer's slots held, and frustum
// geometry. Nothing is rasterised.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] materials = new Material[0];
        /// <summary>
        /// isVisible is a plain field that stays true unless set, unlike Unity, where it is
        /// read-only and set by culling.
        /// </summary>
        public bool enabled = true, forceRenderingOff, isVisible = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;

        public Material[] sharedMaterials
        {
            get { return (Material[])materials.Clone(); }
            set { materials = (Material[])value.Clone(); }
        }

        public void GetSharedMaterials(List<Material> result) { result.Clear(); result.AddRange(materials); }
        /// <summary>
        /// Bounds are a unit cube at the transform's position, unlike Unity, which gives the
        /// world-space bounds of the mesh.
        /// </summary>
        public Bounds bounds { get { return new Bounds(transform.position, Vector3.one); } }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public class Material : Object
    {
        private readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        private readonly Dictionary<int, Color> colours = new Dictionary<int, Color>();
        private readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        public Shader shader;
        public int renderQueue = (int)RenderQueue.Geometry;
        public bool enableInstancing;

        public Material(Shader shader) { this.shader = shader; }

        /// <summary>
        /// A property exists only once it has been set, unlike Unity, which answers from the
        /// shader's properties. A fresh Standard material lacks _Color until SetColor.
        /// </summary>
        public bool HasProperty(string name) { int id = Shader.PropertyToID(name); return floats.ContainsKey(id) || colours.ContainsKey(id); }
        public float GetFloat(string name) { float value; floats.TryGetValue(Shader.PropertyToID(name), out value); return value; }
        public int GetInt(string name) { return (int)GetFloat(name); }
        public void SetFloat(string name, float value) { floats[Shader.PropertyToID(name)] = value; }
        public void SetInt(string name, int value) { SetFloat(name, value); }
        public Color GetColor(string name) { Color value; colours.TryGetValue(Shader.PropertyToID(name), out value); return value; }
        public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }
        public void SetColor(int nameID, Color value) { colours[nameID] = value; }
        /// <summary>
        /// Only override tags are read and searchFallbacks is ignored, unlike Unity, which also
        /// looks in the shader's own tags.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue) { string value; return tags.TryGetValue(tag, out value) ? value : defaultValue; }
        public void SetOverrideTag(string tag, string value) { tags[tag] = value; }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        public bool isSupported = true;

        public static int PropertyToID(string name) { int id; if (!ids.TryGetValue(name, out id)) ids.Add(name, id = ids.Count + 1); return id; }

        // Every shader name is known; a destroyed shader is loaded again.
        public static Shader Find(string name) { Shader shader; if (!found.TryGetValue(name, out shader) || !shader) found[name] = shader = new Shader { name = name }; return shader; }
    }

    public sealed class Camera : Behaviour
    {
        private readonly List<(CameraEvent, CommandBuffer)> buffers = new List<(CameraEvent, CommandBuffer)>();
        public int cullingMask = -1;
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f;
        // What the last Render drew from the command buffers, and each renderer's slots during it.
        public readonly List<(Renderer renderer, Material material, int submesh)> drawn = new List<(Renderer, Material, int)>();
        public readonly Dictionary<Renderer, Material[]> slots = new Dictionary<Renderer, Material[]>();

        public static Camera main { get { return FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera"); } }
        public static Camera current { get; private set; }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) { buffers.Add((evt, buffer)); }
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) { buffers.Remove((evt, buffer)); }

        public void Render()
        {
            FireOnPreRender(this);
            drawn.Clear();
            slots.Clear();
            foreach (var buffer in buffers) drawn.AddRange(buffer.Item2.draws);
            // Every enabled renderer is recorded, with no culling by cullingMask, isVisible,
            // forceRenderingOff or the frustum. Unity draws only what passes culling.
            foreach (Renderer renderer in FindObjectsOfType<Renderer>()) if (renderer.enabled) slots[renderer] = renderer.sharedMaterials;
            FireOnPostRender(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void FireOnPreRender(Camera cam) { current = cam; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void FireOnPostRender(Camera cam) { current = null; }
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
    }

    public struct Plane
    {
        public Vector3 normal;
        public float distance;
        /// <summary>
        /// The normal is kept as given, unlike Unity, which normalises it first, so a non-unit
        /// normal scales distances here.
        /// </summary>
        public Plane(Vector3 inNormal, Vector3 inPoint) { normal = inNormal; distance = -Vector3.Dot(inNormal, inPoint); }
        public float GetDistanceToPoint(Vector3 point) { return Vector3.Dot(normal, point) + distance; }
    }

    public static class GeometryUtility
    {
        // Left, right, bottom, top, near and far, each facing into the view from the camera's
        // position, view direction and vertical field of view.
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            Vector3 at = camera.transform.position, forward = camera.transform.forward.normalized;
            // Right is built from world up, so camera roll plays no part. Unity derives the planes
            // from the camera's projection and view matrices.
            Vector3 right = Vector3.Cross(new Vector3(0f, 1f, 0f), forward).normalized, up = Vector3.Cross(forward, right);
            float tanV = (float)Math.Tan(camera.fieldOfView * Math.PI / 360.0), tanH = tanV * Screen.width / Screen.height;
            planes[0] = new Plane((right + forward * tanH).normalized, at);
            planes[1] = new Plane((forward * tanH - right).normalized, at);
            planes[2] = new Plane((up + forward * tanV).normalized, at);
            planes[3] = new Plane((forward * tanV - up).normalized, at);
            planes[4] = new Plane(forward, at + forward * camera.nearClipPlane);
            planes[5] = new Plane(forward * -1f, at + forward * camera.farClipPlane);
        }

        // A box is outside when even its corner furthest along a plane's normal lies behind it.
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            foreach (Plane plane in planes)
            {
                Vector3 n = plane.normal, e = bounds.extents;
                Vector3 corner = bounds.center + new Vector3(n.x < 0f ? -e.x : e.x, n.y < 0f ? -e.y : e.y, n.z < 0f ? -e.z : e.z);
                if (plane.GetDistanceToPoint(corner) < 0f) return false;
            }
            return true;
        }
    }

    // Immediate-mode GUI: each control adds what it shows to shown, controls on one row joined.
    // A click by label, typed text or a slider value, set before a frame, goes to the control it
    // fits; no control takes input while enabled is false.
    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static Color color = Color.white;
        public static bool enabled = true;
        public static readonly List<string> shown = new List<string>();
        public static string click, typed;
        public static float? slide;
        private static float row = float.NaN;

        private static void Show(Rect rect, string text)
        {
            if (rect.y == row && shown.Count > 0) shown[shown.Count - 1] += "  " + text;
            else shown.Add(text);
            row = rect.y;
        }

        private static bool Clicked(string text) { if (!enabled || click != text) return false; click = null; return true; }
        private static string Greyed() { return enabled ? "" : " (greyed out)"; }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) { Show(clientRect, "== " + text + " =="); func(id); return clientRect; }
        public static void Box(Rect position, string text) { Show(position, "== " + text + " =="); }
        public static void Label(Rect position, string text) { Show(position, color.Equals(Color.white) ? text : "#" + ColorUtility.ToHtmlStringRGB(color) + " " + text); }
        public static bool Toggle(Rect position, bool value, string text) { if (Clicked(text)) value = !value; Show(position, (value ? "[x] " : "[ ] ") + text + Greyed()); return value; }
        public static bool Button(Rect position, string text) { bool hit = Clicked(text); Show(position, "(" + text + ")" + Greyed()); return hit; }
        /// <summary>
        /// This does nothing, unlike Unity, where dragging inside the rect moves the window.
        /// </summary>
        public static void DragWindow(Rect position) { }

        public static string TextField(Rect position, string text, int maxLength)
        {
            if (enabled && typed != null) { text = typed.Length > maxLength ? typed.Substring(0, maxLength) : typed; typed = null; }
            Show(position, "<" + text + ">");
            return text;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            if (enabled && slide.HasValue) { value = Mathf.Clamp(slide.Value, leftValue, rightValue); slide = null; }
            Show(position, "slider " + value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
            return value;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum RenderQueue { Geometry = 2000, AlphaTest = 2450, Transparent = 3000 }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum CameraEvent { BeforeImageEffects }
    public enum GraphicsDeviceType { Null, Vulkan }

    public sealed class CommandBuffer
    {
        internal readonly List<(Renderer, Material, int)> draws = new List<(Renderer, Material, int)>();
        public string name;
        public void Clear() { draws.Clear(); }
        public void Release() { draws.Clear(); }
        /// <summary>
        /// The shader pass is dropped, so draws differing only in pass look alike in Camera.drawn.
        /// </summary>
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass) { draws.Add((renderer, material, submeshIndex)); }
    }
}

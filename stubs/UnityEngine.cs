// Stand-in for UnityEngine, the Unity engine's scripting API, which cannot be had here. It holds only
// what TruckStorage, its example and its tests call, in plain C#: objects and components, transforms,
// the frame loop and coroutines, box raycasts, resources, JSON, and materials and meshes with no
// renderer. The host's part runs frames with Application.RunFrame, presses keys with Input.PressKey,
// registers prefabs with Resources.Register and sets Application.persistentDataPath.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }
    public enum FindObjectsInactive { Exclude, Include }
    public enum KeyCode { None, F6 = 287, F7, F8, F9 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat }
    public enum FilterMode { Point, Bilinear }

    public class Object
    {
        internal bool destroyed;
        public string name = "";

        private static bool Dead(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || Dead(a) && Dead(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            // Only a GameObject can be cloned here: passing a component throws
            // InvalidCastException, whereas Unity copies the component's whole object and returns
            // the copy's component.
            var clone = ((GameObject)(Object)original).Clone(null);
            clone.name = original.name + "(Clone)";
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            foreach (var behaviour in clone.transform.GetComponentsInChildren<MonoBehaviour>(true)) MonoBehaviour.Call(behaviour, "Awake");
            return (T)(Object)clone;
        }

        /// <summary>
        /// Destruction happens at once here, calling OnDestroy and making the object compare equal
        /// to null immediately; Unity waits until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (var component in go.components.ToArray()) if (!(component is Transform)) Destroy(component);
                go.transform.SetParent(null, false);
                go.transform.destroyed = true;
                GameObject.Scene.Remove(go);
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                if (component is MonoBehaviour) MonoBehaviour.Call(component, "OnDestroy");
            }
            obj.destroyed = true;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Live<T>().ToArray();

        // Nothing here deactivates an object, so inactive ones are never left out.
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => Live<T>().FirstOrDefault();

        private static IEnumerable<T> Live<T>() => GameObject.Scene.ToArray().SelectMany(g => g.components.OfType<T>());
    }

    public sealed class GameObject : Object
    {
        // Objects of the running scene; a prefab handed to Resources.Register leaves it.
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Scene.Add(this);
        }

        public Transform transform { get; }
        public bool activeInHierarchy => !destroyed;
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour) MonoBehaviour.Call(component, "Awake");
            return component;
        }

        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(name);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            copy.transform.SetParent(parent, false);
            foreach (var component in components.Where(c => !(c is Transform)))
            {
                // MemberwiseClone copies fields shallowly, so a clone shares lists and arrays with
                // its original and still points at the original's objects; Unity's Instantiate
                // copies serialized collections and redirects references inside the copied
                // hierarchy to the copies.
                var clone = component.Copy();
                clone.gameObject = copy;
                if (clone is MonoBehaviour behaviour) behaviour.started = false;
                copy.components.Add(clone);
            }
            foreach (var child in transform.children) child.gameObject.Clone(copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        internal Component Copy() => (Component)MemberwiseClone();
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        private sealed class Routine
        {
            public MonoBehaviour Owner;
            public IEnumerator Body;
            public float Wait;

            // Runs the body to its next yield; false once it has ended.
            public bool Step()
            {
                if (!Body.MoveNext()) return false;
                // Any yield other than WaitForSeconds counts as one frame, so a yielded nested
                // coroutine or IEnumerator is neither run nor waited for, unlike in Unity.
                Wait = Body.Current is WaitForSeconds w ? w.seconds : 0f;
                return true;
            }
        }

        private static readonly List<Routine> Routines = new List<Routine>();
        internal bool started;

        public void StartCoroutine(IEnumerator routine)
        {
            var running = new Routine { Owner = this, Body = routine };
            if (running.Step()) Routines.Add(running);
        }

        internal static void StepRoutines(float deltaTime)
        {
            foreach (var routine in Routines.ToArray())
            {
                // A routine started during this frame's Start or Update is counted down in the
                // same frame, so yield null, or a wait no longer than deltaTime, resumes in that
                // same frame; Unity resumes it in a later frame at the earliest.
                routine.Wait -= deltaTime;
                if (routine.Owner == null || routine.Wait <= 0f && !routine.Step()) Routines.Remove(routine);
            }
        }

        // The engine calls the messages Awake, Start, Update and OnDestroy by name, private or not.
        internal static void Call(object target, string message)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(target, null);
                    return;
                }
            }
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        internal Transform() { }

        public Transform parent { get; private set; }
        public Transform root => parent == null ? this : parent.root;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            var inParent = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parent == null ? inParent : parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var inParent = parent == null ? point : parent.InverseTransformPoint(point);
            var local = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var worldPosition = position;
            var worldRotation = rotation;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (!worldPositionStays) return;
            position = worldPosition;
            rotation = worldRotation;
        }

        /// <summary>
        /// Only a direct child whose name matches exactly is found; Unity's Transform.Find also
        /// accepts a path such as "a/b" through the hierarchy.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.gameObject.name == n);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => Descendants().SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();

        internal IEnumerable<Transform> Descendants() => new[] { this }.Concat(children.ToArray().SelectMany(c => c.Descendants()));
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);

        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        // The engine turns about Z, then X, then Y.
        public static Quaternion Euler(float x, float y, float z) => Axis(0f, 1f, 0f, y) * Axis(1f, 0f, 0f, x) * Axis(0f, 0f, 1f, z);

        private static Quaternion Axis(float ax, float ay, float az, float degrees)
        {
            var half = degrees * Math.PI / 360.0;
            var s = (float)Math.Sin(half);
            return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(half));
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            return u * (2f * Vector3.Dot(u, v)) + v * (q.w * q.w - Vector3.Dot(u, u)) + Vector3.Cross(u, v) * (2f * q.w);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f, 1f);

        public static Color Lerp(Color from, Color to, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(from.r + (to.r - from.r) * t, from.g + (to.g - from.g) * t, from.b + (to.b - from.b) * t, from.a + (to.a - from.a) * t);
        }

        public static Color operator *(Color c, float d) => new Color(c.r * d, c.g * d, c.b * d, c.a * d);
    }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;

        // Gradient noise over a shuffled lattice, scaled into [0, 1].
        private static readonly int[] Lattice = Shuffled();

        private static int[] Shuffled()
        {
            var order = Enumerable.Range(0, 256).ToArray();
            var random = new System.Random(1);
            for (var i = order.Length - 1; i > 0; i--)
            {
                var j = random.Next(i + 1);
                (order[i], order[j]) = (order[j], order[i]);
            }
            return order.Concat(order).ToArray();
        }

        public static float PerlinNoise(float x, float y)
        {
            var x0 = (int)Math.Floor(x);
            var y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            int xi = x0 & 255, yi = y0 & 255;
            float Corner(int cx, int cy, float dx, float dy)
            {
                var hash = Lattice[Lattice[xi + cx] + yi + cy];
                return ((hash & 1) == 0 ? dx : -dx) + ((hash & 2) == 0 ? dy : -dy);
            }
            float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);
            float Mix(float a, float b, float t) => a + (b - a) * t;
            float u = Fade(fx), v = Fade(fy);
            var n = Mix(Mix(Corner(0, 0, fx, fy), Corner(1, 0, fx - 1f, fy), u), Mix(Corner(0, 1, fx, fy - 1f), Corner(1, 1, fx - 1f, fy - 1f), u), v);
            // Noise here comes from its own lattice and is clamped into [0, 1], so its values
            // differ from Unity's Mathf.PerlinNoise, which can also stray slightly outside that
            // range.
            return Clamp01((n + 1f) * 0.5f);
        }
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }
        internal static void Set(float value) => deltaTime = value;
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        // The key counts as pressed down during the next frame only.
        public static void PressKey(KeyCode key) => Pressed.Add(key);

        internal static void NextFrame()
        {
            Down.Clear();
            Down.UnionWith(Pressed);
            Pressed.Clear();
        }
    }

    public static class Application
    {
        public static string persistentDataPath { get; set; } = "";

        // One frame: Start on behaviours not yet started, Update on all, then the coroutines.
        public static void RunFrame(float deltaTime)
        {
            Time.Set(deltaTime);
            Input.NextFrame();
            var behaviours = Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None);
            foreach (var behaviour in behaviours.Where(b => b != null && !b.started))
            {
                behaviour.started = true;
                MonoBehaviour.Call(behaviour, "Start");
            }
            // Only Start and Update are sent; OnEnable, FixedUpdate and LateUpdate, which Unity
            // also calls, are never called here.
            foreach (var behaviour in behaviours.Where(b => b != null)) MonoBehaviour.Call(behaviour, "Update");
            MonoBehaviour.StepRoutines(deltaTime);
        }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class Collider : Component
    {
        public bool isTrigger;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal bool Contains(Vector3 worldPoint)
        {
            var local = transform.InverseTransformPoint(worldPoint) - center;
            return Math.Abs(local.x) <= size.x / 2f && Math.Abs(local.y) <= size.y / 2f && Math.Abs(local.z) <= size.z / 2f;
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity, angularVelocity;
    }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
        public Vector3 point;
    }

    public static class Physics
    {
        // Every box collider the ray enters within maxDistance; one the ray starts inside is not hit.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance)
        {
            var hits = new List<RaycastHit>();
            foreach (var box in Object.FindObjectsByType<BoxCollider>(FindObjectsSortMode.None))
            {
                var start = box.transform.InverseTransformPoint(origin) - box.center;
                var step = box.transform.InverseTransformPoint(origin + direction) - box.center - start;
                float[] s = { start.x, start.y, start.z }, d = { step.x, step.y, step.z }, half = { box.size.x / 2f, box.size.y / 2f, box.size.z / 2f };
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                for (var i = 0; i < 3; i++)
                {
                    if (Math.Abs(d[i]) < 1e-9f)
                    {
                        if (Math.Abs(s[i]) > half[i]) exit = float.NegativeInfinity;
                        continue;
                    }
                    float t1 = (-half[i] - s[i]) / d[i], t2 = (half[i] - s[i]) / d[i];
                    enter = Math.Max(enter, Math.Min(t1, t2));
                    exit = Math.Min(exit, Math.Max(t1, t2));
                }
                var distance = enter * direction.magnitude;
                if (enter > exit || enter < 0f || distance > maxDistance) continue;
                hits.Add(new RaycastHit { collider = box, distance = distance, point = origin + direction * enter });
            }
            return hits.ToArray();
        }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object => Assets.TryGetValue(path, out var asset) ? asset as T : null;

        // Makes the object a prefab asset under this path: it leaves the scene, as assets are not in it.
        public static void Register(string path, GameObject prefab)
        {
            Assets[path] = prefab;
            foreach (var t in prefab.transform.Descendants()) GameObject.Scene.Remove(t.gameObject);
        }
    }

    public static class JsonUtility
    {
        /// <summary>
        /// These options write public fields and public settable properties; Unity's JsonUtility
        /// writes public fields and private ones marked SerializeField but never properties, so the
        /// same type can give different JSON here.
        /// </summary>
        private static readonly JsonSerializerOptions Compact = new JsonSerializerOptions { IncludeFields = true, IgnoreReadOnlyProperties = true };
        private static readonly JsonSerializerOptions Pretty = new JsonSerializerOptions(Compact) { WriteIndented = true };

        public static string ToJson(object obj, bool prettyPrint) => JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? Pretty : Compact);
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type) => JsonSerializer.Deserialize(json, type, Compact);
    }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        private Color[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { pixels = new Color[width * height]; }
        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
        public Color[] GetPixels() => (Color[])pixels.Clone();
        // Uploads the pixels to the graphics card, which this stand-in has not.
        public void Apply() { }
    }

    public class Shader : Object
    {
        private static readonly Shader Standard = new Shader { name = "Standard", properties = new[] { "_Color", "_MainTex", "_Glossiness", "_Metallic", "_BumpMap", "_EmissionColor" } };
        internal string[] properties = new string[0];

        /// <summary>
        /// Only Standard is known; any other name gives null here, whereas Unity finds any shader
        /// included in the build.
        /// </summary>
        public static Shader Find(string name) => name == Standard.name ? Standard : null;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public Shader shader;

        public Material(Shader shader) { this.shader = shader; }

        public Texture mainTexture => GetTexture("_MainTex");
        public bool HasProperty(string name) => shader != null && shader.properties.Contains(name);
        public Texture GetTexture(string name) => values.TryGetValue(name, out var value) ? value as Texture : null;
        /// <summary>
        /// A float that was never set gives 0 here, whereas Unity gives the shader's default for
        /// that property.
        /// </summary>
        public float GetFloat(string name) => values.TryGetValue(name, out var value) ? (float)value : 0f;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        // Shader keywords choose a shader variant when rendering; nothing renders here.
        public void EnableKeyword(string keyword) { }
    }

    public class Mesh : Object
    {
        private int[][] submeshes = new int[0][];
        /// <summary>
        /// These arrays are plain fields, so editing an element of one changes the mesh at once;
        /// Unity's getters return a fresh copy each time.
        /// </summary>
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];

        public int subMeshCount
        {
            get => submeshes.Length;
            set => Array.Resize(ref submeshes, value);
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        /// <summary>
        /// The channel is ignored and every call fills uv; Unity fills uv2 and the later channels
        /// for channels 1 and up.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) => uv = uvs.ToArray();
        /// <summary>
        /// No index is checked against the vertex count here; Unity refuses triangles that point
        /// past the vertices.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh) => submeshes[submesh] = triangles.ToArray();
        public int[] GetTriangles(int submesh) => submeshes[submesh];
        // Bounds serve culling when rendering; nothing renders here.
        public void RecalculateBounds() { }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials = new Material[0];
    }

    public class MeshRenderer : Renderer { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

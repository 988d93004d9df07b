// Stand-in for the Unity engine: the members the mod calls, plain, with a frame loop (Engine) that
// the example and tests drive. Physics knows axis-aligned box colliders only; nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;
namespace UnityEngine
{
    /// <summary>
    /// Equality here is exact, as for any record struct, whereas Unity's == for Vector3 and
    /// Quaternion treats values that differ by a tiny amount as equal.
    /// </summary>
    public record struct Vector3(float x, float y, float z = 0f)
    {
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 down => new(0, -1, 0);
        public static Vector3 right => new(1, 0, 0);
        public static Vector3 forward => new(0, 0, 1);
        public float this[int axis] => axis == 0 ? x : axis == 1 ? y : z;
        public float magnitude => MathF.Sqrt(Dot(this, this));
        /// <summary>
        /// Any nonzero length is normalized here, whereas Unity gives zero for vectors shorter than
        /// about 1e-5.
        /// </summary>
        public Vector3 normalized => magnitude > 0 ? this * (1 / magnitude) : zero;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float f) => new(a.x * f, a.y * f, a.z * f);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 ProjectOnPlane(Vector3 v, Vector3 normal) => v - normal * (Dot(v, normal) / Dot(normal, normal));
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }
    public record struct Quaternion(float x, float y, float z, float w)
    {
        public static Quaternion identity => new(0, 0, 0, 1);
        static Quaternion Axis(Vector3 axis, float degrees)
        {
            Vector3 v = axis * MathF.Sin(degrees * MathF.PI / 360f);
            return new(v.x, v.y, v.z, MathF.Cos(degrees * MathF.PI / 360f));
        }
        // Unity's order: z first, then x, then y.
        public static Quaternion Euler(float x, float y, float z) => Axis(Vector3.up, y) * Axis(Vector3.right, x) * Axis(Vector3.forward, z);
        public static Quaternion LookRotation(Vector3 forward)
        {
            Vector3 f = forward.normalized;
            return Euler(-MathF.Asin(f.y) * 180f / MathF.PI, MathF.Atan2(f.x, f.z) * 180f / MathF.PI, 0);
        }
        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);
        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 u = new(q.x, q.y, q.z), t = Vector3.Cross(u, v) * 2;
            return v + t * q.w + Vector3.Cross(u, t);
        }
    }
    public record struct Color(float r, float g, float b, float a = 1f)
    {
        public static Color white => new(1, 1, 1);
    }
    public static class Mathf
    {
        public const float PI = MathF.PI;
        public static float Cos(float f) => MathF.Cos(f);
        public static float Sin(float f) => MathF.Sin(f);
    }
    public static class Cursor { public static bool visible; }
    public enum PrimitiveType { Cube }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public static class LayerMask
    {
        static readonly string[] Layers = ["Default", "PhysGrabObject", "RoomVolume"];
        public static int NameToLayer(string name) => Array.IndexOf(Layers, name);
        /// <summary>
        /// This sums the bits, whereas Unity skips unknown names and ORs the rest. Here an unknown
        /// name adds 1 &lt;&lt; -1, which C# shifts as 1 &lt;&lt; 31, and a repeated name carries
        /// into the next layer.
        /// </summary>
        public static int GetMask(params string[] names) => names.Sum(name => 1 << NameToLayer(name));
    }
    public class Object
    {
        public string name;
        internal bool destroyed;
        public static bool operator ==(Object a, Object b) => a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        // At the end of the frame, as in Unity.
        public static void Destroy(Object target) => Engine.Doomed.Add((GameObject)target);
        /// <summary>
        /// Only this object's scene changes, so its children keep the old scene and are destroyed
        /// at the next load, whereas Unity moves the whole hierarchy.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) => ((GameObject)target).scene = default;
        /// <summary>
        /// The search looks only among components, so FindObjectsOfType&lt;GameObject&gt; finds
        /// nothing here, unlike in Unity.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            [.. Engine.Objects.Where(o => o.activeInHierarchy).SelectMany(o => o.parts.OfType<T>())];
        // Copies the components by type. The copy is active: assets stay inactive here, outside any scene.
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = new(original.name + "(Clone)") { layer = original.layer, tag = original.tag };
            copy.SetActive(false);
            // Only component types are copied here, with their fields left at defaults, and
            // children are not cloned, whereas Unity copies field values and the whole hierarchy.
            foreach (Component part in original.parts.Skip(1)) copy.AddComponent(part.GetType());
            copy.transform.SetPositionAndRotation(position, rotation);
            copy.SetActive(true);
            return copy;
        }
    }
    public sealed class Material : Object
    {
        readonly Dictionary<string, Color> colors = [];
        public Material(Material source = null) { if (source != null) colors = new(source.colors); }
        public void SetColor(string property, Color color) => colors[property] = color;
    }
    public sealed class Mesh : Object
    {
        public Vector3[] vertices = [];
        public int[] triangles = [];
        public void SetVertices(List<Vector3> list) => vertices = [.. list];
        public void SetTriangles(List<int> list, int submesh) => triangles = [.. list];
        // Nothing is drawn here, so there are no normals to compute.
        public void RecalculateNormals() { }
    }
    public sealed class GameObject : Object
    {
        internal readonly List<Component> parts = [];
        bool self = true;
        public int layer;
        public string tag = "Untagged";
        public Scene scene = SceneManager.GetActiveScene();
        public GameObject(string name) { this.name = name; Engine.Objects.Add(this); AddComponent<Transform>(); }
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject primitive = new(type.ToString());
            primitive.AddComponent<MeshFilter>().sharedMesh = new() { name = type.ToString() };
            primitive.AddComponent<MeshRenderer>().sharedMaterial = new();
            primitive.AddComponent<BoxCollider>();
            return primitive;
        }
        public Transform transform => (Transform)parts[0];
        public bool activeInHierarchy => self && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) { self = value; Engine.Wake(this); }
        public Component AddComponent(Type type)
        {
            Component part = (Component)Activator.CreateInstance(type, true);
            part.gameObject = this;
            parts.Add(part);
            Engine.Wake(this);
            return part;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component GetComponent(Type type) => parts.Find(type.IsInstanceOfType);
        public T GetComponent<T>() where T : class => GetComponent(typeof(T)) as T;
        public Component GetComponentInChildren(Type type, bool includeInactive) => !includeInactive && !activeInHierarchy ? null :
            GetComponent(type) ?? transform.children.Select(child => child.gameObject.GetComponentInChildren(type, includeInactive)).FirstOrDefault(found => found is not null);
        public Component GetComponentInParent(Type type) => GetComponent(type) ?? transform.parent?.gameObject.GetComponentInParent(type);
    }
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) where T : class => (component = GetComponent<T>()) != null;
        public Component GetComponentInChildren(Type type, bool includeInactive) => gameObject.GetComponentInChildren(type, includeInactive);
        public Component GetComponentInParent(Type type) => gameObject.GetComponentInParent(type);
    }
    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = [];
        public Transform parent { get; private set; }
        public Vector3 localPosition, localScale = Vector3.one;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 right => rotation * Vector3.right;
        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * Vector3.Scale(parent.lossyScale, localPosition);
            set
            {
                if (parent == null) { localPosition = value; return; }
                Vector3 local = Quaternion.Inverse(parent.rotation) * (value - parent.position), scale = parent.lossyScale;
                localPosition = new(local.x / scale.x, local.y / scale.y, local.z / scale.z);
            }
        }
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 at = position; Quaternion turn = rotation;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            // World scale is not kept here because localScale stays as it was, whereas Unity also
            // adjusts it so the object keeps its size.
            if (worldPositionStays) SetPositionAndRotation(at, turn);
        }
        public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation) { position = newPosition; rotation = newRotation; }
    }
    public class MonoBehaviour : Component
    {
        internal bool awake, started;
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new(this, routine);
            Engine.Routines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }
        // Unity calls Awake, Start and OnDestroy by name, whatever their access.
        internal void Call(string method) => GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, [])?.Invoke(this, null);
    }
    public sealed class Coroutine
    {
        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new();
        float wake;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }
        // False once the routine has ended or its object is destroyed or inactive.
        internal bool Step()
        {
            while (stack.Count > 0 && owner != null && owner.gameObject.activeInHierarchy)
            {
                if (wake > Engine.Time) return true;
                IEnumerator top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) stack.Push(nested);
                else { if (top.Current is WaitForSeconds wait) wake = Engine.Time + wait.seconds; return true; }
            }
            return false;
        }
    }
    public sealed class WaitForSeconds(float seconds) { internal readonly float seconds = seconds; }
    public sealed class MeshFilter : Component { public Mesh sharedMesh; }
    public sealed class MeshRenderer : Component { public Material sharedMaterial; }
    public sealed class Rigidbody : Component { }
    public class Collider : Component { public bool isTrigger; }
    public sealed class BoxCollider : Collider { }
    public struct RaycastHit { public Vector3 point; public Collider collider; }
    public static class Physics
    {
        static IEnumerable<(BoxCollider box, Vector3 min, Vector3 max)> Boxes(int mask, QueryTriggerInteraction triggers) =>
            from box in Object.FindObjectsOfType<BoxCollider>()
            where (mask >> box.gameObject.layer & 1) != 0 && (triggers != QueryTriggerInteraction.Ignore || !box.isTrigger)
            let half = box.transform.lossyScale * .5f
            select (box, box.transform.position - half, box.transform.position + half);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            hit = default;
            float nearest = maxDistance;
            foreach (var (box, min, max) in Boxes(layerMask, triggers))
            {
                // Because near starts at 0, a box that contains the origin is hit at the origin,
                // whereas Unity's raycast ignores colliders the origin is inside.
                float near = 0, far = nearest;
                for (int axis = 0; axis < 3; axis++)
                {
                    if (direction[axis] == 0) { if (origin[axis] < min[axis] || origin[axis] > max[axis]) far = -1; continue; }
                    // Distances are measured in multiples of direction's length, so maxDistance
                    // matches Unity's only when direction has length 1.
                    float a = (min[axis] - origin[axis]) / direction[axis], b = (max[axis] - origin[axis]) / direction[axis];
                    near = Math.Max(near, Math.Min(a, b)); far = Math.Min(far, Math.Max(a, b));
                }
                if (near <= far) { nearest = near; hit = new() { point = origin + direction * near, collider = box }; }
            }
            return hit.collider != null;
        }
        /// <summary>
        /// The orientation is ignored and boxes are compared axis-aligned, whereas Unity turns the
        /// query box by it.
        /// </summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction triggers) =>
            [.. from found in Boxes(layerMask, triggers)
                where Enumerable.Range(0, 3).All(axis => center[axis] + halfExtents[axis] >= found.min[axis] && center[axis] - halfExtents[axis] <= found.max[axis])
                select found.box];
    }
    public static class Resources
    {
        internal static readonly Dictionary<string, Object> Assets = [];
        public static T Load<T>(string path) where T : Object => Assets.GetValueOrDefault(path) as T;
    }
    /// <summary>The stand-in's frame loop: time, Awake on activation, Start, coroutines, end-of-frame destroys.</summary>
    public static class Engine
    {
        public static float Time { get; private set; }
        internal static readonly List<GameObject> Objects = [], Doomed = [];
        internal static readonly List<Coroutine> Routines = [];
        public static void Frame(float seconds = .02f)
        {
            Time += seconds;
            foreach (GameObject o in Objects.ToArray())
                foreach (MonoBehaviour behaviour in o.parts.OfType<MonoBehaviour>().ToArray())
                    if (o.activeInHierarchy && !behaviour.started) { behaviour.started = true; behaviour.Call("Start"); }
            foreach (Coroutine routine in Routines.ToArray()) if (!routine.Step()) Routines.Remove(routine);
            while (Doomed.Count > 0) { Kill(Doomed[0]); Doomed.RemoveAt(0); }
        }
        public static void Run(float seconds) { for (float t = 0; t < seconds; t += .02f) Frame(); }
        internal static void Wake(GameObject o)
        {
            if (!o.activeInHierarchy) return;
            foreach (MonoBehaviour behaviour in o.parts.OfType<MonoBehaviour>().ToArray())
                if (!behaviour.awake) { behaviour.awake = true; behaviour.Call("Awake"); }
            foreach (Transform child in o.transform.children.ToArray()) Wake(child.gameObject);
        }
        internal static void Kill(GameObject o)
        {
            if (o == null) return;
            foreach (Transform child in o.transform.children.ToArray()) Kill(child.gameObject);
            foreach (Component part in o.parts)
            {
                if (part is MonoBehaviour behaviour && behaviour.awake) behaviour.Call("OnDestroy");
                part.destroyed = true;
            }
            o.destroyed = true;
            Objects.Remove(o);
            o.transform.parent?.children.Remove(o.transform);
        }
    }
}
namespace UnityEngine.SceneManagement
{
    public readonly record struct Scene(int handle);
    public static class SceneManager
    {
        static Scene active = new(1);
        public static Scene GetActiveScene() => active;
        // A new level is a new scene: the old scene's objects are destroyed.
        public static void LoadScene(string sceneName)
        {
            Scene old = active;
            active = new(old.handle + 1);
            foreach (GameObject o in Engine.Objects.ToArray()) if (o.scene == old) Engine.Kill(o);
        }
    }
}

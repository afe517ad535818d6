// Stand-in for Unity: objects, components, coroutines and the clock, without rendering or physics.
using System.Collections;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    internal const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    public virtual string name { get; set; }
    public static GameObject Instantiate(GameObject original, Transform parent) => Clone(original, parent, null);
    /// <summary>
    /// The rotation argument is ignored in this stub, whereas Unity applies it to the clone.
    /// </summary>
    public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) => Clone(original, null, position);
    private static GameObject Clone(GameObject original, Transform parent, Vector3? position)
    {
        var map = new Dictionary<object, object>();
        var copy = Copy(original, parent, map);
        copy.name = original.name + "(Clone)";
        if (position.HasValue) copy.transform.position = position.Value;
        // Every declared field of each copied component is copied, with references to source
        // objects remapped to their copies; Unity copies only serialized fields.
        foreach (var pair in map.Where(p => p.Key is Component && !(p.Key is Transform)))
            for (var t = pair.Key.GetType(); t != typeof(MonoBehaviour) && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(Declared))
                {
                    object v = f.GetValue(pair.Key);
                    f.SetValue(pair.Value, v != null && map.TryGetValue(v, out var m) ? m : v);
                }
        copy.Awaken();
        return copy;
    }

    private static GameObject Copy(GameObject src, Transform parent, Dictionary<object, object> map)
    {
        var go = new GameObject(src.name) { layer = src.layer, m_active = src.m_active };
        Transform s = src.transform, t = go.transform;
        t.SetParent(parent, false);
        (t.localPosition, t.localEulerAngles, t.localScale, map[src], map[s]) = (s.localPosition, s.localEulerAngles, s.localScale, go, t);
        foreach (var c in src.m_components.Skip(1)) map[c] = go.Add((Component)Activator.CreateInstance(c.GetType(), true));
        foreach (var child in s.m_children) Copy(child.gameObject, t, map);
        return go;
    }

    /// <summary>
    /// Only components can be destroyed here: a GameObject argument fails the cast and throws,
    /// while Unity's DestroyImmediate also destroys whole GameObjects.
    /// </summary>
    public static void DestroyImmediate(Object obj) => ((Component)obj).gameObject.m_components.Remove((Component)obj);
}

public enum PrimitiveType { Cylinder }

public class GameObject : Object
{
    internal readonly List<Component> m_components = new();
    internal bool m_active = true;
    public int layer;
    public GameObject(string name = "New Game Object") => Add(new Transform()).name = name;
    public Transform transform => (Transform)m_components[0];
    public bool activeSelf => m_active;
    public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        var go = new GameObject(type.ToString());
        go.AddComponent<MeshRenderer>();
        go.AddComponent<Collider>();
        return go;
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        var c = Add((Component)Activator.CreateInstance(type, true));
        if (activeInHierarchy) c.Awaken();
        return c;
    }

    internal Component Add(Component c)
    {
        c.gameObject = this;
        m_components.Add(c);
        return c;
    }

    public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
    public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive) => !includeInactive && !activeInHierarchy ? new T[0]
        : m_components.OfType<T>().Concat(transform.m_children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
    public void SetActive(bool value) { m_active = value; Awaken(); }

    internal void Awaken()
    {
        if (!activeInHierarchy) return;
        foreach (var c in m_components.ToArray()) c.Awaken();
        foreach (var child in transform.m_children.ToArray()) child.gameObject.Awaken();
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    internal virtual void Awaken() { }
}

public class Transform : Component
{
    internal readonly List<Transform> m_children = new();
    public Transform parent { get; private set; }
    public Vector3 localPosition, localEulerAngles, localScale = new Vector3(1f, 1f, 1f);
    public Vector3 position
    {
        // World position is just the sum of local positions up the parent chain, ignoring parent
        // rotation and scale, unlike Unity.
        get => parent == null ? localPosition : parent.position + localPosition;
        set => localPosition = parent == null ? value : value - parent.position;
    }

    public void SetParent(Transform p, bool worldPositionStays)
    {
        var pos = position;
        parent?.m_children.Remove(this);
        (parent = p)?.m_children.Add(this);
        if (worldPositionStays) position = pos;
    }

    /// <summary>
    /// Matches only a direct child by exact name; Unity's Find also accepts slash-separated paths.
    /// </summary>
    public Transform Find(string n) => m_children.FirstOrDefault(c => c.name == n);
}

public class MonoBehaviour : Component
{
    private static readonly List<Coroutine> s_running = new();
    private bool m_awake;
    internal override void Awaken()
    {
        if (m_awake) return;
        m_awake = true;
        for (var t = GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            if (t.GetMethod("Awake", Declared) is MethodInfo awake) { awake.Invoke(this, null); return; }
    }

    public Coroutine StartCoroutine(IEnumerator routine)
    {
        var c = new Coroutine();
        c.m_stack.Push(routine);
        if (c.Step()) s_running.Add(c);
        return c;
    }

    public void StopCoroutine(Coroutine routine) => s_running.Remove(routine);
    public static void Frame()
    {
        float now = Time.realtimeSinceStartup;
        (Time.deltaTime, Time.time) = (now - Time.time, now);
        foreach (var c in s_running.ToArray())
        {
            try { if (s_running.Contains(c) && !c.Step()) s_running.Remove(c); }
            catch (Exception e) { s_running.Remove(c); Console.WriteLine(e); }
        }
    }
}

public sealed class Coroutine
{
    internal readonly Stack<IEnumerator> m_stack = new();
    private Func<bool> m_wait;
    internal bool Step()
    {
        while (m_stack.Count > 0)
        {
            if (m_wait != null && !m_wait()) return true;
            m_wait = null;
            var top = m_stack.Peek();
            if (!top.MoveNext()) { m_stack.Pop(); continue; }
            // A yielded Coroutine is not awaited in this stub and only delays one frame, while
            // Unity waits for it to finish.
            switch (top.Current)
            {
                case IEnumerator nested: m_stack.Push(nested); continue;
                case WaitForSeconds w: float end = Time.time + w.m_seconds; m_wait = () => Time.time >= end; break;
                case AsyncOperation op: m_wait = () => op.isDone; break;
            }
            return true;
        }
        return false;
    }
}

public sealed class WaitForSeconds
{
    internal readonly float m_seconds;
    public WaitForSeconds(float seconds) => m_seconds = seconds;
}

public class AsyncOperation
{
    private volatile bool m_done;
    public bool isDone { get => m_done; internal set => m_done = value; }
}

public static class Time
{
    private static readonly Stopwatch s_clock = Stopwatch.StartNew();
    public static float time { get; internal set; }
    public static float deltaTime { get; internal set; }
    public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;
}

public static class Mathf
{
    public static int CeilToInt(float f) => (int)Math.Ceiling(f);
}

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => a + b * -1f;
    public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Math.Max(0f, Math.Min(1f, t));
    public static float Distance(Vector3 a, Vector3 b) { var d = a - b; return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z); }
}

public struct Quaternion
{
    public Vector3 eulerAngles;
    public static Quaternion identity => default;
    public static Quaternion Euler(float x, float y, float z) => new Quaternion { eulerAngles = new Vector3(x, y, z) };
}

public struct Color
{
    public float r, g, b, a;
    public Color(float r, float g, float b) => (this.r, this.g, this.b, a) = (r, g, b, 1f);
}

public class Texture : Object { }
public class Texture2D : Texture { public static readonly Texture2D whiteTexture = new Texture2D { name = "white" }; }

public class Material : Object
{
    private readonly Dictionary<string, object> m_props;
    public Material(params string[] properties) => m_props = properties.ToDictionary(p => p, p => (object)null);
    public Material(Material source) => (name, m_props) = (source.name, new Dictionary<string, object>(source.m_props));
    public bool HasProperty(string n) => m_props.ContainsKey(n);
    public void SetTexture(string n, Texture t) => m_props[n] = t;
    /// <summary>
    /// A material lacking the property throws KeyNotFoundException here, for mainTexture and color
    /// alike, where Unity logs an error instead.
    /// </summary>
    public Texture mainTexture { get => m_props["_MainTex"] as Texture; set => SetTexture("_MainTex", value); }
    public Color color { get => m_props["_Color"] is Color c ? c : default; set => m_props["_Color"] = value; }
}

public class Renderer : Component { public Material sharedMaterial; }
public class MeshRenderer : Renderer { }
public class Collider : Component { }
public class Sprite : Object { }

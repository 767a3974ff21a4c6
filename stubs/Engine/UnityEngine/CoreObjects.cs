// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Behaviour, MonoBehaviour,
// Transform): a plain hierarchy with Unity's null rule, copies and destruction. No engine behind it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public enum HideFlags { None = 0, HideAndDontSave = 61 }

public class Object
{
    // Every live object, in creation order; Resources.FindObjectsOfTypeAll and the frame loop read it.
    internal static readonly List<Object> Live = new();
    private bool _destroyed;

    public string name { get; set; } = "";
    public HideFlags hideFlags { get; set; }

    public Object() => Live.Add(this);

    // A destroyed object compares equal to null, as in Unity.
    public static bool operator ==(Object a, Object b)
    {
        bool an = a is null || a._destroyed, bn = b is null || b._destroyed;
        return an || bn ? an && bn : ReferenceEquals(a, b);
    }
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object o) => o is Object other ? this == other : o is null && _destroyed;
    public override int GetHashCode() => base.GetHashCode();
    public override string ToString() => name;

    public static T Instantiate<T>(T original) where T : Object => (T)Copy(original, null, false);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
        (T)Copy(original, parent, worldPositionStays);

    private static Object Copy(Object original, Transform parent, bool worldPositionStays)
    {
        if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
        GameObject source = original is Component c ? c.gameObject : (GameObject)original;
        var map = new Dictionary<Object, Object>();
        GameObject copy = CopyTree(source, map);
        copy.name = source.name + "(Clone)";
        copy.transform._parent = null;
        // Fields that point inside the copied tree point at the copies, as in Unity.
        foreach (var pair in map)
        {
            if (pair.Value is not Component comp) continue;
            for (Type t = comp.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.GetValue(comp) is Object o && map.TryGetValue(o, out Object mapped) && f.Name != "_gameObject")
                        f.SetValue(comp, mapped);
        }
        if (parent != null) copy.transform.SetParent(parent, worldPositionStays);
        // Awake runs on every copied MonoBehaviour, even under an inactive object; Unity calls
        // Awake only once the object is active in the hierarchy.
        foreach (Object o in map.Values) if (o is MonoBehaviour mb) mb.Invoke("Awake");
        return original is Component oc ? map[oc] : copy;
    }

    private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
    {
        var go = new GameObject(source.name) { hideFlags = source.hideFlags, layer = source.layer };
        go._active = source._active;
        Live.Remove(go._components[0]);
        go._components.Clear();
        map[source] = go;
        foreach (Component comp in source._components)
        {
            var copy = (Component)comp.MemberwiseClone();
            copy._gameObject = go;
            Live.Add(copy);
            go._components.Add(copy);
            map[comp] = copy;
        }
        go.transform._children = new List<Transform>();
        foreach (Transform child in source.transform._children)
        {
            GameObject c = CopyTree(child.gameObject, map);
            c.transform._parent = go.transform;
            go.transform._children.Add(c.transform);
        }
        return go;
    }

    /// <summary>
    /// Destruction happens at once, children first, with OnDestroy run and the object gone from
    /// Live before this returns; Unity defers it to the end of the frame. A Transform throws here,
    /// where Unity logs an error instead.
    /// </summary>
    public static void Destroy(Object obj)
    {
        if (obj == null) return;
        if (obj is GameObject go)
        {
            foreach (Transform child in go.transform._children.ToList()) Destroy(child.gameObject);
            foreach (Component comp in go._components.ToList()) Kill(comp);
            go.transform._parent?._children.Remove(go.transform);
            Kill(go);
        }
        else if (obj is Transform) throw new InvalidOperationException("Can't destroy Transform component.");
        else if (obj is Component comp)
        {
            comp.gameObject._components.Remove(comp);
            Kill(comp);
        }
        else Kill(obj);
    }

    private static void Kill(Object o)
    {
        if (o is MonoBehaviour mb) mb.Invoke("OnDestroy");
        o._destroyed = true;
        Live.Remove(o);
    }

    /// <summary>
    /// Does nothing here; Unity moves the root object into a scene that survives scene loads.
    /// </summary>
    public static void DontDestroyOnLoad(Object target) { }

    public static T[] FindObjectsOfType<T>() where T : Object =>
        Live.OfType<T>().Where(o => o is not Component c || c.gameObject.activeInHierarchy).ToArray();
}

public static class Resources
{
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
}

public partial class GameObject : Object
{
    internal readonly List<Component> _components = new();
    internal bool _active = true;

    public GameObject(string name) : this(name, Type.EmptyTypes) { }
    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        _components.Add(new Transform { _gameObject = this });
        foreach (Type t in components) AddComponent(t);
    }

    public Transform transform => (Transform)_components[0];
    public int layer { get; set; }
    public bool activeSelf => _active;
    public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    /// <summary>
    /// Only sets the flag; Unity also runs OnEnable or OnDisable on the object's behaviours when
    /// the active state changes.
    /// </summary>
    public void SetActive(bool value) => _active = value;

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        var comp = (Component)Activator.CreateInstance(type, true);
        comp._gameObject = this;
        if (comp is Transform t)
        {
            // A RectTransform takes the place of the plain Transform, keeping its place in the tree.
            Transform old = transform;
            t._parent = old._parent; t._children = old._children;
            t.localPosition = old.localPosition; t.localRotation = old.localRotation; t.localScale = old.localScale;
            foreach (Transform child in t._children) child._parent = t;
            if (t._parent != null) t._parent._children[t._parent._children.IndexOf(old)] = t;
            _components[0] = t;
            Live.Remove(old);
            return t;
        }
        _components.Add(comp);
        // Awake runs even when the object is inactive; Unity defers it until the object becomes
        // active.
        if (comp is MonoBehaviour mb) mb.Invoke("Awake");
        return comp;
    }

    public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();
    public T[] GetComponents<T>() => _components.OfType<T>().ToArray();
    public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var list = new List<T>();
        Collect(this, includeInactive, list);
        return list.ToArray();
    }
    private static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
    {
        if (!includeInactive && !go.activeInHierarchy) return;
        list.AddRange(go._components.OfType<T>());
        foreach (Transform child in go.transform._children) Collect(child.gameObject, includeInactive, list);
    }
    public T GetComponentInParent<T>()
    {
        for (Transform t = transform; t != null; t = t.parent)
        {
            T found = t.gameObject.GetComponent<T>();
            if (found != null) return found;
        }
        return default;
    }
}

public class Component : Object
{
    internal GameObject _gameObject;
    public GameObject gameObject => _gameObject;
    public Transform transform => _gameObject.transform;
    public new string name => _gameObject.name;
    public T GetComponent<T>() => _gameObject.GetComponent<T>();
    public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);
    public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();
}

public class Behaviour : Component
{
    /// <summary>
    /// A plain flag; in Unity, changing it on a MonoBehaviour runs OnEnable or OnDisable.
    /// </summary>
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour
{
    private static readonly Dictionary<(Type, string), MethodInfo> Methods = new();
    internal bool _started;

    // Unity calls its messages by name, public or not, declared anywhere up the class chain.
    internal void Invoke(string message)
    {
        MethodInfo m = Find(GetType(), message);
        if (m == null) return;
        try { m.Invoke(this, null); }
        catch (TargetInvocationException e) { Console.WriteLine($"[Error  : Unity] {e.InnerException}"); }
    }

    internal static MethodInfo Find(Type type, string message)
    {
        if (Methods.TryGetValue((type, message), out MethodInfo found)) return found;
        for (Type t = type; t != null && found == null && t != typeof(MonoBehaviour); t = t.BaseType)
            found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
        return Methods[(type, message)] = found;
    }
}

public class Transform : Component
{
    internal Transform _parent;
    internal List<Transform> _children = new();

    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;

    public Transform parent => _parent;
    public int childCount => _children.Count;
    public Transform GetChild(int index) => _children[index];

    public void SetParent(Transform p, bool worldPositionStays)
    {
        Vector3 pos = position, scale = lossyScale;
        Quaternion rot = rotation;
        _parent?._children.Remove(this);
        _parent = p;
        p?._children.Add(this);
        if (!worldPositionStays) return;
        position = pos;
        rotation = rot;
        Vector3 ps = p != null ? p.lossyScale : Vector3.one;
        localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
    }

    public Vector3 position
    {
        get => _parent != null ? _parent.TransformPoint(localPosition) : localPosition;
        set => localPosition = _parent != null ? _parent.InverseTransformPoint(value) : value;
    }
    public Quaternion rotation
    {
        get => _parent != null ? _parent.rotation * localRotation : localRotation;
        set => localRotation = _parent != null ? Quaternion.Inverse(_parent.rotation) * value : value;
    }
    public Vector3 eulerAngles => rotation.eulerAngles;
    public Vector3 lossyScale => _parent != null ? Vector3.Scale(_parent.lossyScale, localScale) : localScale;

    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 up => rotation * Vector3.up;

    public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
    public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
    public void LookAt(Vector3 worldPosition, Vector3 worldUp)
    {
        if ((worldPosition - position).sqrMagnitude > 1e-10f) rotation = Quaternion.LookRotation(worldPosition - position, worldUp);
    }

    public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
    public Vector3 InverseTransformPoint(Vector3 p)
    {
        Vector3 local = Quaternion.Inverse(rotation) * (p - position), s = lossyScale;
        return new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
    }
}

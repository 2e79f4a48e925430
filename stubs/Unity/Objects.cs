// Stand-in for the Unity engine: the object model (Object, GameObject, Component, Behaviour, MonoBehaviour,
// ScriptableObject) (not the real engine). A destroyed object compares equal to null.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public class Object
{
    internal string _name = "";
    internal bool _destroyed, _dying;
    // Assets (everything that is not a GameObject or a component), weakly held for Resources.
    private static readonly List<WeakReference<Object>> Assets = new List<WeakReference<Object>>();
    private static int _assetCap = 256;

    public Object()
    {
        if (this is GameObject || this is Component) return;
        lock (Assets)
        {
            Assets.Add(new WeakReference<Object>(this));
            if (Assets.Count <= _assetCap) return;
            Assets.RemoveAll(w => !w.TryGetTarget(out var o) || o._destroyed);
            _assetCap = Math.Max(256, Assets.Count * 2);
        }
    }

    internal static List<Object> LiveAssets()
    {
        lock (Assets)
            return Assets.Select(w => w.TryGetTarget(out var o) && !o._destroyed ? o : null).Where(o => !(o is null)).ToList();
    }

    public string name
    {
        get => this is Component c ? c._go._name : _name;
        set { if (this is Component c) c._go._name = value; else _name = value; }
    }

    public static bool operator ==(Object a, Object b)
    {
        bool an = a is null || a._destroyed, bn = b is null || b._destroyed;
        return an || bn ? an && bn : ReferenceEquals(a, b);
    }
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => !(o is null) && !o._destroyed;
    public override bool Equals(object other) => other is Object o ? this == o : other == null && _destroyed;
    public override int GetHashCode() => base.GetHashCode();

    public static void Destroy(Object obj) { if (!(obj is null)) EngineHost.DeferDestroy(obj); }
    public static void DestroyImmediate(Object obj) { if (!(obj is null)) EngineHost.DestroyNow(obj); }

    // Marks the object's GameObject to survive EngineHost.UnloadScene (only roots are looked at there).
    public static void DontDestroyOnLoad(Object target)
    {
        var go = target as GameObject ?? (target as Component)?._go;
        if (!(go is null)) go._persistent = true;
    }

    /// <summary>
    /// worldPositionStays is never passed on to the clone. In Unity, true keeps the clone's world
    /// placement under the new parent instead of treating its transform as local.
    /// </summary>
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays = false) where T : Object
        => Cloner.Clone(original, parent, false, default, default);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent = null) where T : Object
        => Cloner.Clone(original, parent, true, position, rotation);

    // Live components (or GameObjects) of active objects, in creation order.
    public static T[] FindObjectsOfType<T>() where T : Object => SceneObjects<T>(true).ToArray();

    internal static List<T> SceneObjects<T>(bool activeOnly) where T : Object
    {
        var r = new List<T>();
        foreach (var g in EngineHost.Scene)
        {
            if (g._destroyed || (activeOnly && !g.activeInHierarchy)) continue;
            if (g is T gt) r.Add(gt);
            foreach (var c in g._comps) if (c is T x) r.Add(x);
        }
        return r;
    }
}

[AttributeUsage(AttributeTargets.Field)]
public sealed class SerializeField : Attribute { }

public enum PrimitiveType { Cube }

public sealed class GameObject : Object
{
    internal readonly List<Component> _comps = new List<Component>();
    internal bool _active = true, _persistent;

    /// <summary>
    /// Any int is stored here. Unity accepts only layers 0 to 31 and logs an error for other
    /// values.
    /// </summary>
    public int layer { get; set; }

    public GameObject(string name, params Type[] components)
    {
        _name = name;
        var tt = components?.LastOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
        Add(tt, false);
        EngineHost.Scene.Add(this);
        if (components == null) return;
        foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
    }

    public Transform transform => (Transform)_comps[0];
    public bool activeSelf => _active;
    public bool activeInHierarchy => _active && !_destroyed && (transform._parent is null || transform._parent._go.activeInHierarchy);

    public void SetActive(bool value)
    {
        if (_active == value) return;
        _active = value;
        EngineHost.SyncTree(this);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type componentType) => Add(componentType, true);

    internal Component Add(Type type, bool sync)
    {
        var c = (Component)Activator.CreateInstance(type, true);
        c._go = this;
        _comps.Add(c);
        EngineHost.Register(c);
        if (sync && c is MonoBehaviour mb) mb.Sync();
        return c;
    }

    public Component GetComponent(Type type)
    {
        foreach (var c in _comps) if (type.IsInstanceOfType(c)) return c;
        return null;
    }
    public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

    public T GetComponentInParent<T>(bool includeInactive = false)
    {
        for (var t = transform; !(t is null); t = t._parent)
            if (includeInactive || t._go.activeInHierarchy)
                foreach (var c in t._go._comps) if (c is T x) return x;
        return default;
    }

    public T GetComponentInChildren<T>(bool includeInactive = false)
    {
        var all = GetComponentsInChildren<T>(includeInactive);
        return all.Length > 0 ? all[0] : default;
    }

    // Depth-first, this object first; inactive objects are skipped unless includeInactive.
    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var r = new List<T>();
        Collect(this, r, includeInactive);
        return r.ToArray();
    }
    private static void Collect<T>(GameObject g, List<T> r, bool inactive)
    {
        if (!inactive && !g.activeInHierarchy) return;
        foreach (var c in g._comps) if (c is T x) r.Add(x);
        foreach (var ch in g.transform._children) Collect(ch._go, r, inactive);
    }

    // An active GameObject with that name.
    public static GameObject Find(string name)
    {
        foreach (var g in EngineHost.Scene) if (!g._destroyed && g._name == name && g.activeInHierarchy) return g;
        return null;
    }

    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        var go = new GameObject("Cube");
        go.AddComponent<MeshFilter>().sharedMesh = Mesh.UnitCube;
        go.AddComponent<MeshRenderer>().sharedMaterial = Material.DefaultMaterial;
        go.AddComponent<BoxCollider>();
        return go;
    }
}

public class Component : Object
{
    internal GameObject _go;
    public GameObject gameObject => _go;
    public Transform transform => _go.transform;
    public T GetComponent<T>() => _go.GetComponent<T>();
    public T GetComponentInParent<T>(bool includeInactive = false) => _go.GetComponentInParent<T>(includeInactive);
    public T GetComponentInChildren<T>(bool includeInactive = false) => _go.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _go.GetComponentsInChildren<T>(includeInactive);
}

/// <summary>
/// Unlike Unity's Behaviour, this one has no enabled or isActiveAndEnabled. MonoBehaviour.Sync
/// therefore treats a script as enabled whenever its GameObject is active in the hierarchy.
/// </summary>
public class Behaviour : Component { }

public class MonoBehaviour : Behaviour
{
    internal System.Reflection.MethodInfo[] _msgs;
    internal bool _awoken, _on, _started, _hadRoutines;

    public Coroutine StartCoroutine(IEnumerator routine) => EngineHost.StartCoroutine(this, routine);

    // Brings the lifecycle in line with the current active/enabled state: Awake once, OnEnable/OnDisable on change.
    internal void Sync()
    {
        bool act = !_destroyed && !_dying && _go.activeInHierarchy;
        if (act && !_awoken)
        {
            _awoken = true;
            Send(EngineHost.Awake);
            act = !_destroyed && !_dying && _go.activeInHierarchy;
        }
        if (act != _on)
        {
            _on = act;
            Send(act ? EngineHost.OnEnable : EngineHost.OnDisable);
        }
        if (!act && _hadRoutines) EngineHost.StopRoutines(this);
    }

    internal void Send(int message)
    {
        var mi = _msgs[message];
        if (mi == null) return;
        try { if (mi.Invoke(this, null) is IEnumerator routine) StartCoroutine(routine); }  // e.g. IEnumerator Start()
        catch (Exception e)
        {
            EngineHost.LogException(this, mi.Name, e is System.Reflection.TargetInvocationException t && t.InnerException != null ? t.InnerException : e);
        }
    }
}

public class ScriptableObject : Object
{
    /// <summary>
    /// This only constructs the object. Unity also runs Awake and OnEnable on a new
    /// ScriptableObject, and neither is called here.
    /// </summary>
    public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
}

public static class Resources
{
    // Every live object of that type: GameObjects and components (active or not) and assets.
    public static T[] FindObjectsOfTypeAll<T>() where T : Object
    {
        var r = Object.SceneObjects<T>(false);
        r.AddRange(Object.LiveAssets().OfType<T>());
        return r.ToArray();
    }
}

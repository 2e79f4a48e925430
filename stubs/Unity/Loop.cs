// Stand-in for the Unity engine: the frame loop, lifecycle messages, destruction, coroutines, Time and Input
// (not the real engine). The real engine runs frames itself; here the host calls EngineHost.RunFrame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public static class EngineHost
{
    internal const int Awake = 0, OnEnable = 1, Start = 2, Update = 3, LateUpdate = 4, OnDisable = 5, OnDestroy = 6;
    /// <summary>
    /// This stub only ever sends these seven messages; Unity also sends FixedUpdate, OnGUI,
    /// OnApplicationQuit and others.
    /// </summary>
    private static readonly string[] MsgNames = { "Awake", "OnEnable", "Start", "Update", "LateUpdate", "OnDisable", "OnDestroy" };
    private static readonly Dictionary<Type, MethodInfo[]> MsgCache = new Dictionary<Type, MethodInfo[]>();

    internal static readonly List<GameObject> Scene = new List<GameObject>();
    internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
    internal static readonly List<Collider> Colliders = new List<Collider>();
    private static readonly List<Coroutine> Routines = new List<Coroutine>();
    private static readonly List<Object> Pending = new List<Object>();
    private static bool _dirty;

    // Runs one frame: Starts, Updates, coroutines, LateUpdates, deferred destroys, then clears one-frame input.
    public static void RunFrame(float deltaTime)
    {
        Time.deltaTime = deltaTime;
        Time.time += deltaTime;
        Time.frameCount++;
        for (int i = 0; i < Behaviours.Count; i++)
        {
            var b = Behaviours[i];
            if (b._on && !b._started) { b._started = true; b.Send(Start); }
        }
        int n = Behaviours.Count;
        for (int i = 0; i < n; i++)
        {
            var b = Behaviours[i];
            if (b._on && b._started && b._msgs[Update] != null) b.Send(Update);
        }
        int rn = Routines.Count;
        for (int i = 0; i < rn; i++)
        {
            var r = Routines[i];
            if (!r._done && Time.frameCount >= r._frame) r.Step();
        }
        for (int i = 0; i < n; i++)
        {
            var b = Behaviours[i];
            if (b._on && b._started && b._msgs[LateUpdate] != null) b.Send(LateUpdate);
        }
        while (Pending.Count > 0)
        {
            var list = Pending.ToArray();
            Pending.Clear();
            foreach (var o in list) DestroyNow(o);
        }
        Input.EndFrame();
        if (!_dirty) return;
        _dirty = false;
        Scene.RemoveAll(g => g._destroyed);
        Behaviours.RemoveAll(b => b._destroyed);
        Colliders.RemoveAll(c => c._destroyed);
        Routines.RemoveAll(r => r._done);
    }

    // Like loading a new scene: every root not marked DontDestroyOnLoad is destroyed at once.
    public static void UnloadScene()
    {
        foreach (var g in Scene.ToArray())
            if (!g._destroyed && g.transform._parent is null && !g._persistent) DestroyNow(g);
    }

    internal static void Register(Component c)
    {
        if (c is MonoBehaviour mb)
        {
            mb._msgs = Messages(mb.GetType());
            Behaviours.Add(mb);
        }
        else if (c is Collider col) Colliders.Add(col);
    }

    private static MethodInfo[] Messages(Type t)
    {
        if (MsgCache.TryGetValue(t, out var m)) return m;
        m = new MethodInfo[MsgNames.Length];
        const BindingFlags f = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        for (int i = 0; i < m.Length; i++)
            for (var k = t; m[i] == null && k != typeof(MonoBehaviour); k = k.BaseType)
                m[i] = k.GetMethod(MsgNames[i], f, null, Type.EmptyTypes, null);
        return MsgCache[t] = m;
    }

    internal static void LogException(MonoBehaviour where, string what, Exception e)
        => Console.Error.WriteLine($"{e.GetType().FullName}: {e.Message} (in {where.GetType().Name}.{what})\n{e.StackTrace}");

    // Re-evaluates the lifecycle state of a GameObject and its children, parent first.
    internal static void SyncTree(GameObject g)
    {
        for (int i = 0; i < g._comps.Count; i++) (g._comps[i] as MonoBehaviour)?.Sync();
        foreach (var ch in g.transform._children.ToArray()) SyncTree(ch._go);
    }

    internal static void DeferDestroy(Object o)
    {
        if (!o._destroyed && !Pending.Exists(p => ReferenceEquals(p, o))) Pending.Add(o);
    }

    internal static void DestroyNow(Object o)
    {
        if (o._destroyed || o._dying) return;
        switch (o)
        {
            case GameObject g:
                var all = new List<GameObject>();
                CollectTree(g, all);
                foreach (var x in all)
                    for (int i = 0; i < x._comps.Count; i++)
                        if (x._comps[i] is MonoBehaviour mb && !mb._dying) { mb._dying = true; Retire(mb); }
                foreach (var x in all)
                {
                    x._destroyed = true;
                    foreach (var c in x._comps) c._destroyed = true;
                }
                g.transform.Reparent(null);
                break;
            case Transform _:
                Console.Error.WriteLine("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            case Component c:
                c._dying = true;
                if (c is MonoBehaviour m) Retire(m);
                c._destroyed = true;
                c._go._comps.Remove(c);
                break;
            default:
                o._destroyed = true;
                break;
        }
        _dirty = true;
    }

    private static void CollectTree(GameObject g, List<GameObject> all)
    {
        if (g._dying) return;
        g._dying = true;
        all.Add(g);
        foreach (var ch in g.transform._children.ToArray()) CollectTree(ch._go, all);
    }

    private static void Retire(MonoBehaviour mb)
    {
        if (mb._on) { mb._on = false; mb.Send(OnDisable); }
        if (mb._awoken) mb.Send(OnDestroy);
        if (mb._hadRoutines) StopRoutines(mb);
    }

    internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
    {
        if (owner._destroyed || !owner._go.activeInHierarchy)
        {
            Console.Error.WriteLine($"Coroutine couldn't be started because the game object '{owner.name}' is inactive!");
            return null;
        }
        var c = new Coroutine(owner, routine);
        owner._hadRoutines = true;
        Routines.Add(c);
        c.Step();
        return c;
    }

    internal static void StopRoutines(MonoBehaviour owner)
    {
        foreach (var r in Routines) if (ReferenceEquals(r._owner, owner)) r._done = true;
        _dirty = true;
    }
}

// A running coroutine: each yield resumes it on the next frame.
public sealed class Coroutine
{
    internal readonly MonoBehaviour _owner;
    private readonly IEnumerator _routine;
    internal int _frame;
    internal bool _done;

    internal Coroutine(MonoBehaviour owner, IEnumerator routine) { _owner = owner; _routine = routine; }

    internal void Step()
    {
        bool more;
        try { more = _routine.MoveNext(); }
        catch (Exception e) { EngineHost.LogException(_owner, "coroutine", e); more = false; }
        // Whatever the routine yields, it resumes on the next frame; in Unity, WaitForSeconds
        // waits out its time, and a yielded coroutine or IEnumerator waits for that routine to
        // finish.
        if (more) _frame = Time.frameCount + 1;
        else _done = true;
    }
}

/// <summary>
/// This Time has no timeScale: deltaTime is whatever the host passes to RunFrame, while in Unity it
/// is scaled by Time.timeScale.
/// </summary>
public static class Time
{
    public static float deltaTime { get; internal set; }
    public static float time { get; internal set; }
    public static int frameCount { get; internal set; }
}

/// <summary>
/// This stub has only GetKeyDown; Unity's Input also has GetKey for a held key and GetKeyUp.
/// </summary>
public static class Input
{
    private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
    public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    // Host: the key counts as pressed during the next frame (cleared at its end).
    public static void SimulateKeyDown(KeyCode key) => Down.Add(key);
    internal static void EndFrame() => Down.Clear();
}

public enum KeyCode
{
    None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
    Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Delete = 127,
    UpArrow = 273, DownArrow, RightArrow, LeftArrow,
    RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    Mouse0 = 323, Mouse1, Mouse2
}

// Stand-in for the game Valheim (assembly_valheim): networking - ZDO, ZDOID, ZPackage, ZNetView, ZNetScene.
// Not the real game; everything runs in this one process, RPCs included.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    // FNV-1a, 32 bit, over the UTF-16 code units: the same on every run.
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in s)
            {
                h ^= c;
                h *= 16777619;
            }
            return (int)h;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public readonly long UserID;
    public readonly uint ID;

    public ZDOID(long user, uint id)
    {
        UserID = user;
        ID = id;
    }

    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() * 397 ^ (int)ID;
}

public static class ZDOMan
{
    // This process's peer id: chosen once, never 0.
    private static readonly long s_sessionID = new System.Random().Next(1, int.MaxValue);
    private static uint s_nextID;

    public static long GetSessionID() => s_sessionID;
    public static ZDOID NewID() => new ZDOID(s_sessionID, ++s_nextID);
}

public static class ZDOVars
{
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
}

// A networked object's data: typed values by int key (each type its own store), and an owner peer.
public class ZDO
{
    public ZDOID m_uid;
    private long m_owner;
    private readonly Dictionary<(Type, int), object> m_values = new Dictionary<(Type, int), object>();

    public ZDO(ZDOID uid, long owner)
    {
        m_uid = uid;
        m_owner = owner;
    }

    private T Get<T>(int key, T def) => m_values.TryGetValue((typeof(T), key), out object v) ? (T)v : def;
    private void Put<T>(int key, T v) => m_values[(typeof(T), key)] = v;

    public void Set(int key, int v) => Put(key, v);
    public void Set(int key, float v) => Put(key, v);
    public void Set(int key, bool v) => Put(key, v);
    public void Set(int key, string v) => Put(key, v);
    public void Set(int key, long v) => Put(key, v);

    public int GetInt(int key, int def = 0) => Get(key, def);
    public float GetFloat(int key, float def = 0f) => Get(key, def);
    public bool GetBool(int key, bool def = false) => Get(key, def);
    public string GetString(int key, string def = "") => Get(key, def);
    public long GetLong(int key, long def = 0L) => Get(key, def);

    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
}

// A binary message: what is written is read back in the same order.
public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public void Write(int v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v);

    public int ReadInt() => m_reader.ReadInt32();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();

    public byte[] GetArray() => m_stream.ToArray();
}

// Ties a GameObject to its ZDO and carries RPCs between the views of that ZDO.
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    private static readonly List<ZNetView> s_live = new List<ZNetView>();
    private ZDO m_zdo;
    private readonly Dictionary<int, Action<long, object>> m_functions = new Dictionary<int, Action<long, object>>();

    private void Awake()
    {
        m_zdo = new ZDO(ZDOMan.NewID(), ZDOMan.GetSessionID());
        s_live.Add(this);
    }

    private void OnDestroy()
    {
        s_live.Remove(this);
        m_zdo = null;
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo.IsOwner();
    public void ClaimOwnership() => m_zdo.SetOwner(ZDOMan.GetSessionID());

    public void Register<T>(string name, Action<long, T> handler)
    {
        m_functions[name.GetStableHashCode()] = (sender, arg) => handler(sender, (T)arg);
    }

    public void InvokeRPC(string method, params object[] args) => InvokeRPC(m_zdo.GetOwner(), method, args);

    // Only this peer exists here: a call to Everybody or to this peer reaches every live view of the
    // ZDO that registered the method; a call to any other peer has no one to arrive at.
    public void InvokeRPC(long target, string method, params object[] args)
    {
        long self = ZDOMan.GetSessionID();
        if (m_zdo == null || (target != Everybody && target != self)) return;
        int hash = method.GetStableHashCode();
        foreach (ZNetView v in s_live.ToArray())
        {
            if (v.m_zdo != m_zdo || !v.m_functions.TryGetValue(hash, out Action<long, object> f)) continue;
            object arg = args.Length > 0 ? args[0] : null;
            if (arg is ZPackage p) arg = new ZPackage(p.GetArray());
            f(self, arg);
        }
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject p in m_prefabs)
        {
            if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
        }
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject go) ? go : null;
}

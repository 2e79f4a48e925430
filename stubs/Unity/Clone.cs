// Stand-in for the Unity engine: Object.Instantiate's hierarchy copy with Unity's serialisation rules
// (not the real engine). References into the copied hierarchy are pointed at the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace UnityEngine;

internal static class Cloner
{
    private sealed class RefEq : IEqualityComparer<Object>
    {
        public bool Equals(Object a, Object b) => ReferenceEquals(a, b);
        public int GetHashCode(Object o) => RuntimeHelpers.GetHashCode(o);
    }

    private const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    private static readonly Dictionary<Type, FieldInfo[]> CompFields = new Dictionary<Type, FieldInfo[]>();
    private static readonly Dictionary<Type, FieldInfo[]> PlainFields = new Dictionary<Type, FieldInfo[]>();

    internal static T Clone<T>(T original, Transform parent, bool placed, Vector3 pos, Quaternion rot) where T : Object
    {
        // This stub copies only GameObjects and components; Unity's Instantiate also copies other
        // Objects, such as ScriptableObjects and materials.
        var src = original as GameObject ?? (original as Component)?._go
                  ?? throw new ArgumentException("Instantiate: this stand-in copies GameObjects and components only");
        var map = new Dictionary<Object, Object>(new RefEq());
        var pairs = new List<(Component, Component)>();
        var root = Copy(src, map, pairs);
        root._name = src._name + "(Clone)";
        foreach (var (s, d) in pairs)
            foreach (var f in Fields(s.GetType())) f.SetValue(d, Map(f.GetValue(s), map, 0));

        var rt = root.transform;
        rt.Reparent(parent);
        if (placed) { rt.position = pos; rt.rotation = rot; }
        EngineHost.SyncTree(root);  // Awake/OnEnable, parent first, if the copy is active
        return (T)map[original];
    }

    // Structure first (objects, transforms, components via their constructors); fields are copied afterwards.
    private static GameObject Copy(GameObject s, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
    {
        var st = s.transform;
        var d = new GameObject(s._name, st.GetType()) { layer = s.layer };
        d._active = s._active;
        var dt = d.transform;
        dt.localPosition = st.localPosition;
        dt.localRotation = st.localRotation;
        dt.localScale = st.localScale;
        map[s] = d;
        map[st] = dt;
        pairs.Add((st, dt));
        for (int i = 1; i < s._comps.Count; i++)
        {
            var sc = s._comps[i];
            var dc = d.Add(sc.GetType(), false);
            map[sc] = dc;
            pairs.Add((sc, dc));
        }
        foreach (var ch in st._children) Copy(ch._go, map, pairs).transform.Reparent(dt);
        return d;
    }

    // Built-in components (this assembly) copy all their fields; others the public and [SerializeField] ones.
    private static FieldInfo[] Fields(Type t)
    {
        if (CompFields.TryGetValue(t, out var fs)) return fs;
        var list = new List<FieldInfo>();
        for (var k = t; k != typeof(Transform) && k != typeof(MonoBehaviour) && k != typeof(Behaviour) && k != typeof(Component); k = k.BaseType)
            foreach (var f in k.GetFields(Declared))
                if (k.Assembly == typeof(Object).Assembly ? Copyable(f) : Serialized(f)) list.Add(f);
        return CompFields[t] = list.ToArray();
    }

    private static FieldInfo[] Plain(Type t)
    {
        if (PlainFields.TryGetValue(t, out var fs)) return fs;
        var list = new List<FieldInfo>();
        for (var k = t; k != null && k != typeof(object) && k != typeof(ValueType); k = k.BaseType)
            foreach (var f in k.GetFields(Declared)) if (Serialized(f)) list.Add(f);
        return PlainFields[t] = list.ToArray();
    }

    private static bool Copyable(FieldInfo f) => !f.IsInitOnly && !f.IsNotSerialized && Serializable(f.FieldType);
    private static bool Serialized(FieldInfo f) => (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && Copyable(f);

    // What Unity would serialise: primitives, enums, strings, Objects, built-in structs, [Serializable] types,
    // and one-dimensional arrays and List<T> of those. Dictionaries, delegates and the like are not.
    private static bool Serializable(Type t)
    {
        if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
        if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
        if (t.IsAbstract || typeof(Delegate).IsAssignableFrom(t) || (t.Namespace ?? "").StartsWith("System")) return false;
        return t.IsSerializable || (t.IsValueType && t.Assembly == typeof(Object).Assembly);
    }

    private static object Map(object v, Dictionary<Object, Object> map, int depth)
    {
        // A null field of a [Serializable] plain class stays null in the copy; Unity's serializer
        // keeps no nulls for such fields and gives the copy a new instance.
        if (v is null || v is string) return v;
        if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
        var t = v.GetType();
        if (t.IsArray)
        {
            var a = (Array)v;
            var r = Array.CreateInstance(t.GetElementType(), a.Length);
            for (int i = 0; i < a.Length; i++) r.SetValue(Map(a.GetValue(i), map, depth), i);
            return r;
        }
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
        {
            var r = (IList)Activator.CreateInstance(t);
            foreach (var e in (IList)v) r.Add(Map(e, map, depth));
            return r;
        }
        if (t.IsPrimitive || t.IsEnum || !t.IsSerializable) return v;  // plain values and built-in structs
        if (depth > 10) return t.IsValueType ? v : null;  // Unity stops nesting plain classes this deep
        var c = t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null
            ? FormatterServices.GetUninitializedObject(t)
            : Activator.CreateInstance(t, true);
        foreach (var f in Plain(t)) f.SetValue(c, Map(f.GetValue(v), map, depth + 1));
        return c;
    }
}

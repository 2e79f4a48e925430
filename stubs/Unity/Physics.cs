// Stand-in for the Unity engine: layers, box colliders and the two physics queries the plug-in makes
// (OverlapSphere, Raycast), computed exactly against oriented boxes (not the real engine; no simulation).
using System;

namespace UnityEngine;

public struct LayerMask
{
    // Fixed layer table (index = layer number).
    private static readonly string[] Names =
    {
        "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null,
        "effect", "character", "piece", "terrain", "item", "Default_small", "static_solid", "piece_nonsolid"
    };

    public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Names, layerName);

    public static int GetMask(params string[] layerNames)
    {
        int m = 0;
        foreach (var n in layerNames)
        {
            int l = NameToLayer(n);
            if (l >= 0) m |= 1 << l;
        }
        return m;
    }
}

public enum QueryTriggerInteraction { Ignore = 1, Collide = 2 }

public struct RaycastHit
{
    public Vector3 point { get; internal set; }
}

public class Collider : Component { }

public class BoxCollider : Collider
{
    private Vector3 _center, _size = Vector3.one;
    public Vector3 center { get => _center; set { _center = value; _stamp = -1; } }
    public Vector3 size { get => _size; set { _size = value; _stamp = -1; } }

    // World box cache (centre, unit axes, half-lengths), rebuilt when the transform's matrix or the box changes.
    internal int _stamp = -1;
    internal Vector3 _c;
    internal readonly Vector3[] _u = new Vector3[3];
    internal readonly float[] _h = new float[3];

    internal void UpdateBox()
    {
        var t = transform;
        var m = t.localToWorldMatrix;
        if (_stamp == t._stamp) return;
        for (int i = 0; i < 3; i++)
        {
            var a = m.MultiplyVector(i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward);
            float len = a.magnitude;
            _u[i] = len > 0f ? a / len : Vector3.zero;
            _h[i] = Math.Abs(i == 0 ? _size.x : i == 1 ? _size.y : _size.z) * 0.5f * len;
        }
        _c = m.MultiplyPoint3x4(_center);
        _stamp = t._stamp;
    }
}

public static class Physics
{
    // Every box collider on an active object in the mask whose world box touches the sphere (no collider is a trigger here).
    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        var r = new System.Collections.Generic.List<Collider>();
        foreach (var c in EngineHost.Colliders)
        {
            if (!Counts(c, layerMask)) continue;
            var b = (BoxCollider)c;
            b.UpdateBox();
            var d = position - b._c;
            var q = b._c;
            for (int i = 0; i < 3; i++) q += b._u[i] * Mathf.Clamp(Vector3.Dot(d, b._u[i]), -b._h[i], b._h[i]);
            if ((q - position).sqrMagnitude <= radius * radius) r.Add(c);
        }
        return r.ToArray();
    }

    // Nearest box hit along the ray (slab test); a ray starting inside a box does not hit that box.
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
        QueryTriggerInteraction queryTriggerInteraction)
    {
        hitInfo = default;
        var dir = direction.normalized;
        if (dir.sqrMagnitude == 0f) return false;
        float best = maxDistance;
        bool found = false;
        foreach (var c in EngineHost.Colliders)
        {
            if (!Counts(c, layerMask)) continue;
            var b = (BoxCollider)c;
            b.UpdateBox();
            var o = origin - b._c;
            Vector3[] u = b._u;
            float[] h = b._h;
            float t0 = float.NegativeInfinity, t1 = float.PositiveInfinity;
            bool miss = false;
            for (int i = 0; i < 3 && !miss; i++)
            {
                float od = Vector3.Dot(o, u[i]), dd = Vector3.Dot(dir, u[i]);
                if (Math.Abs(dd) < 1e-9f) { miss = Math.Abs(od) > h[i]; continue; }
                float ta = (-h[i] - od) / dd, tb = (h[i] - od) / dd;
                if (ta > tb) (ta, tb) = (tb, ta);
                if (ta > t0) t0 = ta;
                t1 = Math.Min(t1, tb);
                miss = t0 > t1;
            }
            if (miss || t0 < 0f || t0 > best) continue;
            best = t0;
            found = true;
            hitInfo = new RaycastHit { point = origin + dir * t0 };
        }
        return found;
    }

    private static bool Counts(Collider c, int mask)
        => !c._destroyed && c is BoxCollider && ((mask >> c._go.layer) & 1) != 0 && c._go.activeInHierarchy;
}

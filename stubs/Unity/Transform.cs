// Stand-in for the Unity engine: Transform hierarchy with real position/rotation/scale maths, and RectTransform
// as plain layout data (not the real engine).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public enum Space { World = 0, Self = 1 }

public class Transform : Component, IEnumerable
{
    internal Transform _parent;
    internal readonly List<Transform> _children = new List<Transform>();

    protected Transform() { }

    private Vector3 _lp, _ls = Vector3.one;
    private Quaternion _lr = Quaternion.identity;
    // Cached local-to-world matrix; a valid one implies a valid parent's, so invalidation stops early.
    private Matrix4x4 _l2w;
    private bool _valid;
    internal int _stamp;  // changes whenever the cached matrix is rebuilt
    private static int _stamps;

    public Vector3 localPosition { get => _lp; set { _lp = value; Invalidate(); } }
    public Quaternion localRotation { get => _lr; set { _lr = value; Invalidate(); } }
    public Vector3 localScale { get => _ls; set { _ls = value; Invalidate(); } }

    private void Invalidate()
    {
        if (!_valid) return;
        _valid = false;
        foreach (var c in _children) c.Invalidate();
    }

    public Transform parent => _parent;
    public void SetParent(Transform p) => SetParent(p, true);

    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (ReferenceEquals(p, _parent)) return;
        for (var a = p; !(a is null); a = a._parent) if (ReferenceEquals(a, this)) return; // no cycles
        Vector3 pos = position, scale = lossyScale;
        Quaternion rot = rotation;
        Reparent(p);
        if (worldPositionStays) SetWorld(pos, rot, scale);
        EngineHost.SyncTree(_go);
    }

    internal void Reparent(Transform p)
    {
        _parent?._children.Remove(this);
        _parent = p;
        p?._children.Add(this);
        Invalidate();
    }

    internal void SetWorld(Vector3 pos, Quaternion rot, Vector3 scale)
    {
        position = pos;
        rotation = rot;
        var ps = _parent is null ? Vector3.one : _parent.lossyScale;
        localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
    }

    public Vector3 position
    {
        get => _parent is null ? localPosition : _parent.localToWorldMatrix.MultiplyPoint3x4(localPosition);
        set => localPosition = _parent is null ? value : _parent.worldToLocalMatrix.MultiplyPoint3x4(value);
    }

    public Quaternion rotation
    {
        get => _parent is null ? localRotation : _parent.rotation * localRotation;
        set => localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
    }

    // Per-axis product of the scales up the chain (exact while no rotated parent scales non-uniformly).
    public Vector3 lossyScale => _parent is null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

    public Matrix4x4 localToWorldMatrix
    {
        get
        {
            if (_valid) return _l2w;
            var m = Matrix4x4.TRS(_lp, _lr, _ls);
            _l2w = _parent is null ? m : _parent.localToWorldMatrix * m;
            _valid = true;
            _stamp = ++_stamps;
            return _l2w;
        }
    }
    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

    public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);

    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 right => rotation * Vector3.right;

    public void Rotate(Vector3 eulers, Space relativeTo = Space.Self) => Turn(Quaternion.Euler(eulers), relativeTo);
    public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self) => Turn(Quaternion.AngleAxis(angle, axis), relativeTo);
    private void Turn(Quaternion q, Space s)
    {
        if (s == Space.Self) localRotation = localRotation * q;
        else rotation = q * rotation;
    }

    public bool IsChildOf(Transform p)
    {
        for (var t = this; !(t is null); t = t._parent) if (ReferenceEquals(t, p)) return true;
        return false;
    }

    public int childCount => _children.Count;
    public Transform GetChild(int index) => _children[index];

    public IEnumerator GetEnumerator()
    {
        for (int i = 0; i < _children.Count; i++) yield return _children[i];
    }
}

/// <summary>
/// These values are stored only and never move the transform, unlike Unity, where anchoredPosition
/// and sizeDelta drive the rect and its local position.
/// </summary>
public sealed class RectTransform : Transform
{
    private RectTransform() { }
    public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
    public Vector2 anchoredPosition { get; set; }
}

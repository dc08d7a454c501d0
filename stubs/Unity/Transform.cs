// Stand-in for UnityEngine.Transform and RectTransform: parent and children, sibling order,
// local and world pose (scale taken per axis, without skew).
namespace UnityEngine;

public class Transform : Component
{
    internal readonly List<Transform> Children = new();
    private Transform? _parent;
    private Vector3 _localPosition = Vector3.zero;
    private Quaternion _localRotation = Quaternion.identity;
    private Vector3 _localScale = Vector3.one;

    public override Transform transform => this;

    public Transform? parent
    {
        get => _parent;
        set => SetParent(value, true);
    }

    public Transform root => _parent == null ? this : _parent.root;

    public int childCount => Children.Count;

    public Transform GetChild(int index) => Children[index];

    /// <summary>
    /// A root transform always gives 0 here, and SetSiblingIndex leaves a root where it is. In
    /// Unity, root objects keep an order among the roots of their scene, and both methods use that
    /// order.
    /// </summary>
    public int GetSiblingIndex() => _parent == null ? 0 : _parent.Children.IndexOf(this);

    public void SetSiblingIndex(int index)
    {
        if (_parent == null) return;
        var list = _parent.Children;
        list.Remove(this);
        list.Insert(Math.Clamp(index, 0, list.Count), this);
    }

    public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

    public void SetParent(Transform? p) => SetParent(p, true);

    public void SetParent(Transform? p, bool worldPositionStays)
    {
        if (p == this) return;
        Vector3 pos = position, scale = lossyScale;
        Quaternion rot = rotation;
        _parent?.Children.Remove(this);
        _parent = p;
        p?.Children.Add(this);
        if (!worldPositionStays) return;
        position = pos;
        rotation = rot;
        var ps = p == null ? Vector3.one : p.lossyScale;
        _localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
    }

    public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
    public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
    public Vector3 localScale { get => _localScale; set => _localScale = value; }

    public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

    public Vector3 position
    {
        get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
        set => _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
        set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
    }

    public Vector3 up => rotation * Vector3.up;
    public Vector3 right => rotation * Vector3.right;

    public void SetPositionAndRotation(Vector3 worldPosition, Quaternion worldRotation)
    {
        position = worldPosition;
        rotation = worldRotation;
    }

    public Vector3 TransformPoint(Vector3 local) => position + rotation * Vector3.Scale(lossyScale, local);

    public Vector3 InverseTransformPoint(Vector3 world)
    {
        var v = Quaternion.Inverse(rotation) * (world - position);
        var s = lossyScale;
        return new Vector3(Div(v.x, s.x), Div(v.y, s.y), Div(v.z, s.z));
    }

    /// <summary>A child by name, or a descendant by a slash path of names.</summary>
    public Transform? Find(string path)
    {
        Transform? cur = this;
        foreach (var part in path.Split('/'))
        {
            cur = cur.Children.FirstOrDefault(c => c.name == part);
            if (cur == null) return null;
        }
        return cur;
    }

    internal new T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
    {
        var found = new List<T>();
        Collect(found, includeInactive);
        return found.ToArray();
    }

    private void Collect<T>(List<T> found, bool includeInactive) where T : Component
    {
        if (!includeInactive && !gameObject.activeSelf) return;
        foreach (var c in gameObject.Components)
            if (c is T t && !c.WasCollected) found.Add(t);
        foreach (var child in Children) child.Collect(found, includeInactive);
    }

    internal void CopyLocal(Transform from)
    {
        _localPosition = from._localPosition;
        _localRotation = from._localRotation;
        _localScale = from._localScale;
    }

    /// <summary>Gives this transform's place in the hierarchy to its replacement.</summary>
    internal void HandOver(Transform next)
    {
        next.CopyLocal(this);
        if (_parent != null)
        {
            _parent.Children[_parent.Children.IndexOf(this)] = next;
            next._parent = _parent;
            _parent = null;
        }
        foreach (var child in Children) { child._parent = next; next.Children.Add(child); }
        Children.Clear();
    }

    private static float Div(float a, float b) => Math.Abs(b) < 1e-12f ? 0f : a / b;
}

public sealed class RectTransform : Transform
{
    public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
    public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
    public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
    public Vector2 sizeDelta { get; set; } = new(100f, 100f);
    public Vector2 anchoredPosition { get; set; } = Vector2.zero;
}

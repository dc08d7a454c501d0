// Stand-in for UnityEngine.Object, GameObject, Component, Behaviour, MonoBehaviour and
// ScriptableObject: a live object registry, a scene hierarchy and Unity's destroyed-equals-null.
using System.Reflection;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

[Flags]
public enum HideFlags
{
    None = 0,
    HideInHierarchy = 1,
    HideInInspector = 2,
    DontSaveInEditor = 4,
    NotEditable = 8,
    DontSaveInBuild = 16,
    DontUnloadUnusedAsset = 32,
    DontSave = 52,
    HideAndDontSave = 61,
}

public enum FindObjectsSortMode { None, InstanceID }

public class Object : Il2CppObjectBase
{
    // Every object not yet destroyed, in creation order.
    internal static readonly List<Object> _live = new();

    private string _name = "";

    public Object() => _live.Add(this);

    public Object(IntPtr pointer) : base(pointer) => _live.Add(this);

    public virtual string name
    {
        get => _name;
        set => _name = value ?? "";
    }

    public HideFlags hideFlags { get; set; }

    /// <summary>True for assets loaded from a bundle: they are not scene objects.</summary>
    internal bool IsAsset { get; set; }

    /// <summary>
    /// Destroys at once in this stub, while Unity delays destruction until after the current Update
    /// loop, so there the object stays usable until then.
    /// </summary>
    public static void Destroy(Object obj)
    {
        if (obj is null || obj.WasCollected) return;
        obj.OnDestroy();
    }

    /// <summary>
    /// Empty in this stub, where Unity moves the object to a scene that survives scene loads.
    /// </summary>
    public static void DontDestroyOnLoad(Object target) { }

    internal virtual void OnDestroy()
    {
        WasCollected = true;
        _live.Remove(this);
    }

    public static T Instantiate<T>(T original) where T : Object => (T)CloneOf(original, null);

    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneOf(original, parent);

    private static Object CloneOf(Object original, Transform? parent)
    {
        if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
        // Only GameObjects and components can be cloned here; Unity's Instantiate also copies
        // other objects such as materials and ScriptableObjects.
        GameObject go = original switch
        {
            GameObject g => g,
            Component c => c.gameObject,
            _ => throw new NotSupportedException($"Instantiate of {original.GetType().Name}"),
        };
        var copy = GameObject.CloneHierarchy(go, parent, out var map);
        copy.name = go.name + "(Clone)";
        return map[original];
    }

    /// <summary>
    /// The sort mode is ignored: results come in the live list's creation order, where Unity sorts
    /// by instance ID when asked.
    /// </summary>
    public static Il2CppReferenceArray<Object> FindObjectsByType(Il2CppSystem.Type type, FindObjectsSortMode sortMode)
    {
        var found = new List<Object>();
        foreach (var o in _live.ToArray())
        {
            if (o.IsAsset || !type.ManagedType.IsInstanceOfType(o)) continue;
            if (o is Component c && !c.gameObject.activeInHierarchy) continue;
            if (o is GameObject g && !g.activeInHierarchy) continue;
            found.Add(o);
        }
        return new Il2CppReferenceArray<Object>(found.ToArray());
    }

    public override string ToString() => $"{name} ({GetType().Name})";

    // Unity compares a destroyed object equal to null.
    public static bool operator ==(Object? a, Object? b)
    {
        bool aNull = a is null || a.WasCollected, bNull = b is null || b.WasCollected;
        if (aNull || bNull) return aNull && bNull;
        return ReferenceEquals(a, b);
    }

    public static bool operator !=(Object? a, Object? b) => !(a == b);

    public static implicit operator bool(Object? o) => o != null;

    public override bool Equals(object? other) => other is Object o ? this == o : other is null && this == null;

    public override int GetHashCode() => Pointer.GetHashCode();
}

public class ScriptableObject : Object
{
    /// <summary>
    /// Unlike Unity, no Awake or OnEnable is called on the new instance.
    /// </summary>
    public static ScriptableObject CreateInstance(Il2CppSystem.Type type)
        => (ScriptableObject)Activator.CreateInstance(type.ManagedType, true)!;

    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(new Il2CppSystem.Type(typeof(T)));
}

public sealed class GameObject : Object
{
    internal readonly List<Component> Components = new();
    private Transform _transform;
    private bool _active = true;
    private int _layer;

    public GameObject() : this("New Game Object") { }

    public GameObject(string name)
    {
        this.name = name;
        _transform = new Transform();
        Attach(_transform);
    }

    public Transform transform => _transform;

    public GameObject gameObject => this;

    public int layer
    {
        get => _layer;
        set => _layer = value;
    }

    public bool activeSelf => _active;

    public bool activeInHierarchy => _active && (_transform.parent == null || _transform.parent.gameObject.activeInHierarchy);

    /// <summary>
    /// Only sets the flag in this stub; Unity also calls OnEnable or OnDisable on the affected
    /// behaviours.
    /// </summary>
    public void SetActive(bool value) => _active = value;

    private void Attach(Component c)
    {
        c.Owner = this;
        c.IsAsset = IsAsset;
        Components.Add(c);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        if (!ClassInjector.IsRegistered(type))
            throw new InvalidOperationException($"Type {type.FullName} is not registered in IL2CPP (ClassInjector.RegisterTypeInIl2Cpp).");
        // A RectTransform takes the place of the plain Transform, as in Unity.
        if (type == typeof(RectTransform) && _transform is not RectTransform)
        {
            var rect = new RectTransform();
            Attach(rect);
            _transform.HandOver(rect);
            Components.Remove(_transform);
            _transform.WasCollected = true;
            _live.Remove(_transform);
            _transform = rect;
            return rect;
        }
        var ctor = type.GetConstructor(new[] { typeof(IntPtr) });
        var component = ctor != null
            ? (Component)ctor.Invoke(new object[] { NewPointer() })
            : (Component)Activator.CreateInstance(type, true)!;
        Attach(component);
        return component;
    }

    public T? GetComponent<T>() where T : Component => (T?)Components.FirstOrDefault(c => c is T && !c.WasCollected);

    public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component
        => _transform.GetComponentsInChildren<T>(includeInactive);

    internal override void OnDestroy()
    {
        foreach (var child in _transform.Children.ToArray()) Destroy(child.gameObject);
        _transform.SetParent(null, false);
        foreach (var c in Components.ToArray()) c.DestroySelf();
        base.OnDestroy();
    }

    // Copies the hierarchy under go; references between the copied objects point at the copies,
    // others (meshes, materials, outside bones) are shared.
    internal static GameObject CloneHierarchy(GameObject go, Transform? parent, out Dictionary<Object, Object> map)
    {
        map = new Dictionary<Object, Object>();
        var copy = CopyNode(go, parent, map);
        foreach (var pair in map)
            if (pair.Value is Component c) c.Relink(map);
        return copy;
    }

    private static GameObject CopyNode(GameObject go, Transform? parent, Dictionary<Object, Object> map)
    {
        var copy = new GameObject(go.name) { _active = go._active, _layer = go._layer, hideFlags = go.hideFlags };
        map[go] = copy;
        if (go._transform is RectTransform) copy.AddComponent<RectTransform>();
        copy._transform.CopyLocal(go._transform);
        map[go._transform] = copy._transform;
        if (parent != null) copy._transform.SetParent(parent, false);
        foreach (var c in go.Components)
        {
            if (c is Transform || c.WasCollected) continue;
            var cc = copy.AddComponent(c.GetType());
            c.CopyTo(cc);
            map[c] = cc;
        }
        foreach (var child in go._transform.Children.ToArray())
            CopyNode(child.gameObject, copy._transform, map);
        return copy;
    }
}

public class Component : Object
{
    internal GameObject Owner = null!;

    public Component() { }

    public Component(IntPtr pointer) : base(pointer) { }

    public GameObject gameObject => Owner;

    public virtual Transform transform => Owner.transform;

    public override string name
    {
        get => Owner?.name ?? base.name;
        set { if (Owner != null) Owner.name = value; else base.name = value; }
    }

    public T? GetComponent<T>() where T : Component => Owner.GetComponent<T>();

    public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component
        => transform.GetComponentsInChildren<T>(includeInactive);

    /// <summary>Copies this component's state onto a fresh copy of it.</summary>
    internal virtual void CopyTo(Component copy) { }

    /// <summary>Points a copied component's references at the copies of copied objects.</summary>
    internal virtual void Relink(Dictionary<Object, Object> map) { }

    internal void DestroySelf()
    {
        WasCollected = true;
        _live.Remove(this);
    }

    internal override void OnDestroy()
    {
        Owner.Components.Remove(this);
        base.OnDestroy();
    }
}

public class Behaviour : Component
{
    public Behaviour() { }

    public Behaviour(IntPtr pointer) : base(pointer) { }

    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour
{
    public MonoBehaviour() { }

    public MonoBehaviour(IntPtr pointer) : base(pointer) { }

    private static readonly Dictionary<(Type, string), MethodInfo?> _messages = new();

    // Unity calls its messages by name, whatever their access.
    internal void SendMessage(string message)
    {
        // Only this component receives the message here; Unity's SendMessage calls the method on
        // every MonoBehaviour of the GameObject.
        var key = (GetType(), message);
        if (!_messages.TryGetValue(key, out var method))
            _messages[key] = method = GetType().GetMethod(message,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
        method?.Invoke(this, null);
    }
}

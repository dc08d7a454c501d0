// Stand-in for Il2CppInterop's array wrappers over native IL2CPP arrays.
using System.Collections;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays;

public abstract class Il2CppArrayBase<T> : IEnumerable<T>
{
    /// <summary>
    /// Items live in a managed array in this stub, while the library's arrays wrap memory that the
    /// IL2CPP runtime owns.
    /// </summary>
    private readonly T[] _items;

    protected Il2CppArrayBase(T[] items) => _items = items;

    public int Length => _items.Length;
    public int Count => _items.Length;

    public T this[int index]
    {
        get => _items[index];
        set => _items[index] = value;
    }

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public static implicit operator Il2CppArrayBase<T>(T[] items) => new Il2CppWrappedArray<T>(items);

    private sealed class Il2CppWrappedArray<TItem>(TItem[] items) : Il2CppArrayBase<TItem>(items);
}

public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
{
    public Il2CppReferenceArray(long size) : base(new T[size]) { }
    public Il2CppReferenceArray(T[] items) : base((T[])items.Clone()) { }

    public static implicit operator Il2CppReferenceArray<T>(T[] items) => new(items);
}

public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
{
    public Il2CppStructArray(long size) : base(new T[size]) { }
    public Il2CppStructArray(T[] items) : base((T[])items.Clone()) { }

    public static implicit operator Il2CppStructArray<T>(T[] items) => new(items);
}

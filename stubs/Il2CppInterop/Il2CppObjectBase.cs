// Stand-in for Il2CppInterop's object wrapper: every wrapped native object has a pointer that
// identifies it, and knows when the native side destroyed it.
namespace Il2CppInterop.Runtime.InteropTypes;

public abstract class Il2CppObjectBase
{
    // Pointers only grow, so a destroyed object's pointer is never handed out again.
    private static long _nextPointer = 0x10000;

    public IntPtr Pointer { get; }

    public bool WasCollected { get; internal set; }

    protected Il2CppObjectBase() => Pointer = NewPointer();

    protected Il2CppObjectBase(IntPtr pointer) => Pointer = pointer == IntPtr.Zero ? NewPointer() : pointer;

    internal static IntPtr NewPointer() => new(Interlocked.Add(ref _nextPointer, 0x10));

    public T? TryCast<T>() where T : Il2CppObjectBase => this as T;

    public T Cast<T>() where T : Il2CppObjectBase
        => this as T ?? throw new InvalidCastException($"Can't cast object of type {GetType().Name} to type {typeof(T).Name}");
}

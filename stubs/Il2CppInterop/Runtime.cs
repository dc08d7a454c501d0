// Stand-in for Il2CppInterop's runtime helpers: type handles, class injection and delegate
// conversion between managed and IL2CPP delegates.
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
    }

    public static class DelegateSupport
    {
        public static T ConvertDelegate<T>(Delegate source) where T : Delegate
            => (T)Delegate.CreateDelegate(typeof(T), source.Target, source.Method);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> _registered = new();

        public static bool IsTypeRegisteredInIl2Cpp<T>() where T : class => IsRegistered(typeof(T));

        public static void RegisterTypeInIl2Cpp<T>() where T : class
        {
            if (!_registered.Add(typeof(T)))
                throw new InvalidOperationException($"Type {typeof(T).FullName} is already registered in IL2CPP.");
        }

        // The host's own types live in the IL2CPP runtime already; a plug-in's types must be
        // injected before the runtime can create them.
        internal static bool IsRegistered(Type type)
            => type.Assembly == typeof(ClassInjector).Assembly || _registered.Contains(type);
    }
}

namespace Il2CppSystem
{
    public sealed class Type(System.Type managed)
    {
        public System.Type ManagedType { get; } = managed;
    }
}

namespace Il2CppSystem.Collections.Generic
{
    // The IL2CPP runtime's own collections, as the game's fields hold them.
    public class List<T> : System.Collections.Generic.List<T>
    {
        public List() { }
        public List(System.Collections.Generic.IEnumerable<T> items) : base(items) { }
    }

    public class Dictionary<TKey, TValue> : System.Collections.Generic.Dictionary<TKey, TValue> where TKey : notnull
    {
    }
}

// Stand-in for Il2CppInterop, the bridge MelonLoader puts between managed mods and the IL2CPP game.
// Here every game object is already managed, so a cast is a plain type test.
namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public T TryCast<T>() where T : class => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppStructArray<T> where T : struct
    {
        readonly T[] items;
        public Il2CppStructArray(long size) => items = new T[size];
        public Il2CppStructArray(T[] values) => items = (T[])values.Clone();
        public int Length => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
    }
}

namespace Il2CppInterop.Runtime
{
    /// <summary>
    /// Has no members here, unlike Il2CppInterop's IL2CPP class, which holds the runtime helpers.
    /// </summary>
    public static class IL2CPP { }
}

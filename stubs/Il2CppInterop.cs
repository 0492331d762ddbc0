// Stand-in for Il2CppInterop's array wrappers and Il2CppSystem's list, over managed storage.
namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T>
    {
        private readonly T[] _items;

        internal Il2CppArrayBase(T[] items) { _items = items; }

        public int Length => _items.Length;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }
    }

    public sealed class Il2CppStructArray<T>(long size) : Il2CppArrayBase<T>(new T[size]) where T : struct;
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>
    /// A managed List subclass here, whereas Il2CppSystem's List is an interop wrapper around a
    /// native IL2CPP list.
    /// </summary>
    public class List<T> : System.Collections.Generic.List<T>;
}

// Stand-in for Il2CppInterop and the game's Il2CppSystem types: plain managed objects with the
// pointer, cast and array surface the mod uses. No native runtime sits behind them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _next = 0x10000;
        private IntPtr _pointer = NewPointer();

        private static IntPtr NewPointer() => new IntPtr(Interlocked.Add(ref _next, 0x10));

        /// <summary>A distinct address for every object, as a native pointer would be.</summary>
        public IntPtr Pointer => _pointer;

        /// <summary>
        /// Always false in this stub, while with Il2CppInterop it turns true once the native object
        /// behind the wrapper has been collected.
        /// </summary>
        public virtual bool WasCollected => false;

        /// <summary>
        /// Here it is a plain managed cast that returns this same object, or null when the managed
        /// class isn't T. Il2CppInterop instead checks the native class and wraps the same pointer
        /// in a new T.
        /// </summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;

        /// <summary>A copy made with MemberwiseClone gets an address of its own.</summary>
        internal void Repoint() => _pointer = NewPointer();
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>Lets Instantiate copy a container and remap what it holds.</summary>
    internal interface ICopyable
    {
        object CopyWith(Func<object, object> remap);
    }

    public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>, ICopyable
    {
        private T[] _items;

        protected Il2CppArrayBase(long size) => _items = new T[size];
        protected Il2CppArrayBase(T[] items) => _items = (T[])items.Clone();

        public int Length => _items.Length;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();

        object ICopyable.CopyWith(Func<object, object> remap)
        {
            var copy = (Il2CppArrayBase<T>)MemberwiseClone();
            copy.Repoint();
            copy._items = Array.ConvertAll(_items, x => (T)remap(x));
            return copy;
        }
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppStructArray(long size) : base(size) { }
        public Il2CppStructArray(T[] items) : base(items) { }
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppReferenceArray(long size) : base(size) { }
        public Il2CppReferenceArray(T[] items) : base(items) { }
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Type GetIl2CppType() => new Type(GetType());
    }

    /// <summary>The runtime type of an object, with the names the interop layer reports.</summary>
    public class Type : Object
    {
        private readonly System.Type _type;
        public Type(System.Type type) => _type = type;
        public string Namespace => _type.Namespace;
        /// <summary>
        /// Names come from the managed stub class, so Namespace keeps the Il2Cpp prefix of these
        /// stub namespaces; the game's runtime types report theirs without it.
        /// </summary>
        public string Name => _type.Name;
    }
}

namespace Il2CppSystem.Collections.Generic
{
    using Il2CppInterop.Runtime.InteropTypes.Arrays;

    public class List<T> : Object, ICopyable
    {
        private System.Collections.Generic.List<T> _items = new System.Collections.Generic.List<T>();

        public int Count => _items.Count;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public void Add(T item) => _items.Add(item);
        public void RemoveAt(int index) => _items.RemoveAt(index);

        object ICopyable.CopyWith(Func<object, object> remap)
        {
            var copy = new List<T>();
            foreach (var x in _items) copy.Add((T)remap(x));
            return copy;
        }
    }

    public class Dictionary<TKey, TValue> : Object
    {
        private readonly System.Collections.Generic.Dictionary<TKey, TValue> _items = new System.Collections.Generic.Dictionary<TKey, TValue>();

        public int Count => _items.Count;
        public TValue this[TKey key] { get => _items[key]; set => _items[key] = value; }
        public bool TryGetValue(TKey key, out TValue value) => _items.TryGetValue(key, out value);
        public bool Remove(TKey key) => _items.Remove(key);
    }
}

// Stand-in for Il2CppInterop's array wrappers: each holds a managed array and converts to and from T[].
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IList<T>, IReadOnlyList<T>
    {
        /// <summary>
        /// The elements live in a managed array, not in IL2CPP's native memory, so reads and writes
        /// through the indexer never reach the game's runtime.
        /// </summary>
        private readonly T[] _items;

        protected Il2CppArrayBase(T[] items)
        {
            _items = items ?? Array.Empty<T>();
        }

        public int Length => _items.Length;

        public int Count => _items.Length;

        public bool IsReadOnly => false;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public static implicit operator T[](Il2CppArrayBase<T> array)
        {
            if (array == null) return null;
            var copy = new T[array._items.Length];
            Array.Copy(array._items, copy, copy.Length);
            return copy;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();

        public int IndexOf(T item) => Array.IndexOf(_items, item);

        public bool Contains(T item) => IndexOf(item) >= 0;

        public void CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);

        void IList<T>.Insert(int index, T item) => throw new NotSupportedException("IL2CPP arrays have a fixed length");

        void IList<T>.RemoveAt(int index) => throw new NotSupportedException("IL2CPP arrays have a fixed length");

        void ICollection<T>.Add(T item) => throw new NotSupportedException("IL2CPP arrays have a fixed length");

        void ICollection<T>.Clear() => throw new NotSupportedException("IL2CPP arrays have a fixed length");

        bool ICollection<T>.Remove(T item) => throw new NotSupportedException("IL2CPP arrays have a fixed length");
    }

    public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long size)
            : base(new T[size])
        {
        }

        public Il2CppStructArray(T[] items)
            : base(Copy(items))
        {
        }

        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new Il2CppStructArray<T>(items);

        private static T[] Copy(T[] items) => items == null ? Array.Empty<T>() : (T[])items.Clone();
    }

    public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(long size)
            : base(new T[size])
        {
        }

        public Il2CppReferenceArray(T[] items)
            : base(items == null ? Array.Empty<T>() : (T[])items.Clone())
        {
        }

        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new Il2CppReferenceArray<T>(items);
    }

    public sealed class Il2CppStringArray : Il2CppArrayBase<string>
    {
        public Il2CppStringArray(long size)
            : base(new string[size])
        {
        }

        public Il2CppStringArray(string[] items)
            : base(items == null ? Array.Empty<string>() : (string[])items.Clone())
        {
        }

        public static implicit operator Il2CppStringArray(string[] items) => items == null ? null : new Il2CppStringArray(items);
    }
}

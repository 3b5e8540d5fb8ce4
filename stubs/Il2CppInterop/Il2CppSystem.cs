// Stand-in for the Il2CppSystem types the plug-in uses: thin wrappers of their .NET counterparts.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        public Object()
        {
        }

        public Object(System.IntPtr pointer)
            : base(pointer)
        {
        }
    }

    /// <summary>A native delegate without arguments, built from a managed one.</summary>
    public sealed class Action : Object
    {
        /// <summary>
        /// Only the managed delegate is kept; no native delegate is created, and Invoke calls the
        /// managed delegate directly.
        /// </summary>
        private readonly System.Action _invoke;

        public Action(System.Action invoke)
        {
            _invoke = invoke;
        }

        public void Invoke() => _invoke?.Invoke();

        public static implicit operator Action(System.Action invoke) => invoke == null ? null : new Action(invoke);

        public static Action operator +(Action left, Action right)
        {
            if (left == null) return right;
            if (right == null) return left;
            return new Action((System.Action)System.Delegate.Combine(left._invoke, right._invoke));
        }

        public static Action operator -(Action left, Action right)
        {
            if (left == null || right == null) return left;
            var rest = (System.Action)System.Delegate.Remove(left._invoke, right._invoke);
            return rest == null ? null : new Action(rest);
        }
    }
}

namespace Il2CppSystem.Collections
{
    /// <summary>A native enumerator; here it steps a managed one (coroutines are built from these).</summary>
    public class IEnumerator : Object
    {
        public IEnumerator(System.Collections.IEnumerator managed)
        {
            Managed = managed;
        }

        public System.Collections.IEnumerator Managed { get; }

        public object Current => Managed?.Current;

        public bool MoveNext() => Managed != null && Managed.MoveNext();

        public void Reset() => Managed?.Reset();
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Object
    {
        private readonly System.Collections.Generic.List<T> _items = new();

        public List()
        {
        }

        public List(IEnumerable<T> items)
        {
            _items.AddRange(items);
        }

        public int Count => _items.Count;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public void Add(T item) => _items.Add(item);

        public bool Remove(T item) => _items.Remove(item);

        public bool Contains(T item) => _items.Contains(item);

        public void Clear() => _items.Clear();

        public T[] ToArray() => _items.ToArray();

        /// <summary>
        /// This returns the managed System.Collections.Generic enumerator rather than an
        /// Il2CppSystem one, so foreach over the list runs entirely in managed code.
        /// </summary>
        public System.Collections.Generic.List<T>.Enumerator GetEnumerator() => _items.GetEnumerator();
    }
}

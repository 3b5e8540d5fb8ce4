// Stand-in for Il2CppInterop: the base of every object that lives on the IL2CPP side.
// Here every object is a plain .NET object with a unique fake native pointer.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long s_nextPointer = 0x10000;
        private static readonly Dictionary<IntPtr, WeakReference<Il2CppObjectBase>> s_live = new();
        private static readonly object s_gate = new();
        private static int s_sweepAt = 4096;

        private readonly IntPtr _pointer;

        public Il2CppObjectBase()
            : this(IntPtr.Zero)
        {
        }

        /// <summary>Injected types pass the pointer their creator allocated; zero asks for a fresh one.</summary>
        public Il2CppObjectBase(IntPtr pointer)
        {
            _pointer = pointer != IntPtr.Zero ? pointer : AllocatePointer();
            lock (s_gate)
            {
                s_live[_pointer] = new WeakReference<Il2CppObjectBase>(this);
                if (s_live.Count >= s_sweepAt) Sweep();
            }
        }

        public IntPtr Pointer => _pointer;

        public static IntPtr AllocatePointer() => new IntPtr(Interlocked.Add(ref s_nextPointer, 0x10));

        /// <summary>The object that owns a pointer, if it is still alive.</summary>
        public static Il2CppObjectBase FromPointer(IntPtr pointer)
        {
            lock (s_gate)
                return s_live.TryGetValue(pointer, out var weak) && weak.TryGetTarget(out var target) ? target : null;
        }

        /// <summary>Drops the entries of collected objects once the table has doubled since the last sweep.</summary>
        private static void Sweep()
        {
            var dead = new List<IntPtr>();
            foreach (var pair in s_live)
                if (!pair.Value.TryGetTarget(out _)) dead.Add(pair.Key);
            foreach (IntPtr key in dead) s_live.Remove(key);
            s_sweepAt = Math.Max(4096, s_live.Count * 2);
        }

        public T Cast<T>() where T : Il2CppObjectBase
        {
            if (this is T typed) return typed;
            throw new InvalidCastException($"Can't cast object of type {GetType().Name} to type {typeof(T).Name}");
        }

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    /// <summary>Keeps a member out of the IL2CPP side of an injected type; nothing to do here.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event)]
    public sealed class HideFromIl2CppAttribute : Attribute
    {
    }
}

namespace Il2CppInterop.Runtime.Runtime
{
    /// <summary>Maps a native pointer back to the managed object that owns it.</summary>
    public static class Il2CppObjectPool
    {
        public static T Get<T>(System.IntPtr ptr) where T : InteropTypes.Il2CppObjectBase =>
            ptr == System.IntPtr.Zero ? null : InteropTypes.Il2CppObjectBase.FromPointer(ptr) as T;
    }
}

// Stand-in for Il2CppInterop's class injector: records which managed types were registered.
using System;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> s_registered = new();
        private static readonly object s_gate = new();

        public static void RegisterTypeInIl2Cpp<T>() where T : class => RegisterTypeInIl2Cpp(typeof(T));

        /// <summary>Registering twice is harmless, as with the real injector (it only logs).</summary>
        public static void RegisterTypeInIl2Cpp(Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            lock (s_gate) s_registered.Add(type);
        }

        public static bool IsTypeRegisteredInIl2Cpp<T>() where T : class => IsTypeRegisteredInIl2Cpp(typeof(T));

        public static bool IsTypeRegisteredInIl2Cpp(Type type)
        {
            lock (s_gate) return s_registered.Contains(type);
        }
    }
}

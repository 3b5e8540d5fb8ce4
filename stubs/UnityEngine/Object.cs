// Stand-in for UnityEngine.Object: identity, names, destruction (with Unity's "destroyed equals null")
// and the registry of live objects that FindObjectsOfType and the frame loop read.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public class Object : Il2CppSystem.Object
    {
        private static readonly List<Object> s_live = new();
        private static readonly List<Object> s_pendingDestroy = new();
        private string _name = string.Empty;
        private bool _destroyed;

        public Object()
        {
            s_live.Add(this);
        }

        public Object(IntPtr pointer)
            : base(pointer)
        {
            s_live.Add(this);
        }

        public virtual string name
        {
            get => _name;
            set => _name = value ?? string.Empty;
        }

        public HideFlags hideFlags { get; set; }

        internal bool IsDestroyed => _destroyed;

        internal bool KeptAcrossScenes { get; set; }

        /// <summary>
        /// The ID is taken from the native pointer shifted right by four, so objects built without
        /// a pointer share one ID; Unity instead hands out its own instance IDs from the engine.
        /// </summary>
        public int GetInstanceID() => unchecked((int)(Pointer.ToInt64() >> 4));

        public static implicit operator bool(Object exists) => exists is not null && !exists._destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aGone = !a;
            bool bGone = !b;
            if (aGone || bGone) return aGone && bGone;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;

        public override int GetHashCode() => Pointer.GetHashCode();

        public override string ToString() => _destroyed ? "null" : $"{name} ({GetType().FullName})";

        /// <summary>Destroys the object at the end of the current frame, as Unity does.</summary>
        public static void Destroy(Object obj)
        {
            if (!obj || s_pendingDestroy.Contains(obj)) return;
            s_pendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            obj.DestroyNow();
        }

        /// <summary>
        /// Here this only sets a flag on the root object, after walking up from a component or
        /// child; Unity moves the root GameObject into a separate scene that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            if (!target) return;
            Object root = target is Component c ? c.gameObject.transform.root.gameObject : target is GameObject g ? g.transform.root.gameObject : target;
            root.KeptAcrossScenes = true;
        }

        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object => new Il2CppReferenceArray<T>(Find<T>(false).ToArray());

        public static Il2CppArrayBase<T> FindObjectsOfType<T>(bool includeInactive) where T : Object => new Il2CppReferenceArray<T>(Find<T>(includeInactive).ToArray());

        /// <summary>Live objects of a type; components and objects of inactive GameObjects only when asked.</summary>
        internal static List<T> Find<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (Object obj in s_live.ToArray())
            {
                if (obj._destroyed || obj is not T typed) continue;
                if (!includeInactive)
                {
                    GameObject owner = obj is Component c ? c.gameObject : obj as GameObject;
                    if (owner != null && !owner.activeInHierarchy) continue;
                    if (obj is Behaviour b && !b.enabled) continue;
                }
                found.Add(typed);
            }
            return found;
        }

        internal static List<Object> AllLive() => new List<Object>(s_live);

        /// <summary>Runs the destructions asked for during the frame.</summary>
        internal static void FlushDestroyed()
        {
            while (s_pendingDestroy.Count > 0)
            {
                Object obj = s_pendingDestroy[0];
                s_pendingDestroy.RemoveAt(0);
                if (obj) obj.DestroyNow();
            }
        }

        internal virtual void DestroyNow()
        {
            _destroyed = true;
            s_live.Remove(this);
        }
    }
}

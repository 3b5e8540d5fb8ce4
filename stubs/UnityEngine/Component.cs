// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour: components bound to a GameObject,
// the enabled flag, and Unity's message lifecycle (Awake, OnEnable, Start, Update, LateUpdate, OnGUI,
// OnDisable, OnDestroy) that EngineHost drives.
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        /// <summary>
        /// Unity's RequireComponent also has constructors taking two or three types, stored in
        /// m_Type1 and m_Type2; this stub takes only one, so a class that needs several components
        /// must repeat the attribute once per type.
        /// </summary>
        public RequireComponent(Type requiredComponent)
        {
            m_Type0 = requiredComponent;
        }

        public Type m_Type0;
    }

    public class Component : Object
    {
        private GameObject _gameObject;

        public Component()
        {
        }

        public Component(IntPtr pointer)
            : base(pointer)
        {
        }

        public GameObject gameObject => _gameObject;

        public Transform transform => _gameObject?.transform;

        public override string name
        {
            get => _gameObject != null ? _gameObject.name : base.name;
            set
            {
                if (_gameObject != null) _gameObject.name = value;
                else base.name = value;
            }
        }

        public string tag
        {
            get => _gameObject.tag;
            set => _gameObject.tag = value;
        }

        public bool CompareTag(string other) => _gameObject.CompareTag(other);

        public T GetComponent<T>() => _gameObject.GetComponent<T>();

        public Component GetComponent(Type type) => _gameObject.GetComponent(type);

        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);

        public Il2CppArrayBase<T> GetComponentsInChildren<T>() where T : Il2CppObjectBase => _gameObject.GetComponentsInChildren<T>(false);

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Il2CppObjectBase => _gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive) => _gameObject.GetComponentInParent<T>(includeInactive);

        internal void Bind(GameObject owner) => _gameObject = owner;

        /// <summary>The components a type asks for with [RequireComponent], added before it.</summary>
        internal static IEnumerable<Type> RequiredBy(Type type)
        {
            foreach (RequireComponent required in type.GetCustomAttributes<RequireComponent>(true))
                if (required.m_Type0 != null) yield return required.m_Type0;
        }

        internal override void DestroyNow()
        {
            if (IsDestroyed) return;
            if (this is MonoBehaviour behaviour) behaviour.ShutDown();
            _gameObject?.RemoveComponent(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public Behaviour()
        {
        }

        public Behaviour(IntPtr pointer)
            : base(pointer)
        {
        }

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour behaviour) behaviour.RefreshLifecycle();
            }
        }

        public bool isActiveAndEnabled => _enabled && !IsDestroyed && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly List<MonoBehaviour> s_all = new();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new();
        private bool _awoken;
        private bool _live;
        private bool _started;

        public MonoBehaviour()
        {
            s_all.Add(this);
        }

        /// <summary>Injected types are built by the engine through this pointer constructor.</summary>
        public MonoBehaviour(IntPtr pointer)
            : base(pointer)
        {
            s_all.Add(this);
        }

        public Coroutine StartCoroutine(Il2CppSystem.Collections.IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (gameObject == null || !gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            return Coroutine.Start(this, routine.Managed);
        }

        /// <summary>Live behaviours in creation order: the ones EngineHost sends frame messages to.</summary>
        internal static List<MonoBehaviour> Running()
        {
            var running = new List<MonoBehaviour>();
            foreach (MonoBehaviour behaviour in s_all)
                if (behaviour._live) running.Add(behaviour);
            return running;
        }

        internal bool Live => _live;

        /// <summary>Brings the messages in line with the flags: Awake on first activation, then OnEnable/OnDisable.</summary>
        internal void RefreshLifecycle()
        {
            if (IsDestroyed || gameObject == null) return;
            bool active = gameObject.activeInHierarchy;
            if (active && !_awoken)
            {
                _awoken = true;
                Send("Awake");
                if (IsDestroyed) return;
            }
            bool live = active && enabled;
            if (live && !_live)
            {
                _live = true;
                Send("OnEnable");
            }
            else if (!live && _live)
            {
                _live = false;
                if (!active) Coroutine.StopAll(this);
                Send("OnDisable");
            }
        }

        /// <summary>Start runs once, before the first Update the behaviour gets.</summary>
        internal void EnsureStarted()
        {
            if (_started || !_live) return;
            _started = true;
            Send("Start");
        }

        internal void ShutDown()
        {
            Coroutine.StopAll(this);
            if (_live)
            {
                _live = false;
                Send("OnDisable");
            }
            if (_awoken) Send("OnDestroy");
            s_all.Remove(this);
        }

        internal bool HasMessage(string message) => Find(GetType(), message) != null;

        /// <summary>Calls a message method if the type declares one; an exception is logged, as Unity does, and the frame goes on.</summary>
        internal void Send(string message)
        {
            MethodInfo method = Find(GetType(), message);
            if (method == null) return;
            try
            {
                method.Invoke(this, null);
            }
            catch (TargetInvocationException error)
            {
                Debug.LogException(error.InnerException ?? error, this);
            }
        }

        private static MethodInfo Find(Type type, string message)
        {
            lock (s_messages)
            {
                if (s_messages.TryGetValue((type, message), out MethodInfo cached)) return cached;
                MethodInfo found = null;
                for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (found != null) break;
                }
                s_messages[(type, message)] = found;
                return found;
            }
        }
    }
}

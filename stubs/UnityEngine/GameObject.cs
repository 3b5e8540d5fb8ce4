// Stand-in for UnityEngine.GameObject: a named node holding components, active flags and a transform.
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new();
        private bool _activeSelf = true;

        public GameObject()
            : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            base.name = name ?? string.Empty;
            Attach(new Transform());
        }

        public Transform transform { get; private set; }

        public GameObject gameObject => this;

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (IsDestroyed || !_activeSelf) return false;
                Transform parent = transform.parent;
                return parent == null || parent.gameObject.activeInHierarchy;
            }
        }

        /// <summary>
        /// Any string can be set as a tag here, and CompareTag just compares the strings. Unity
        /// throws when the tag is not defined in the project's tag list, both when it is set and
        /// when it is compared.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool CompareTag(string other) => tag == other;

        /// <summary>Changes the flag and sends OnEnable/OnDisable (and a first Awake) through the subtree.</summary>
        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            RefreshSubtree();
        }

        internal void RefreshSubtree()
        {
            foreach (Component component in _components.ToArray())
                if (component is MonoBehaviour behaviour) behaviour.RefreshLifecycle();
            for (int i = 0; i < transform.childCount; i++) transform.GetChild(i).gameObject.RefreshSubtree();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Creates the component: an injected type through its (IntPtr) constructor, as the interop layer
        /// does, else its parameterless one; then Awake and OnEnable when the object is active.
        /// </summary>
        public Component AddComponent(Type type)
        {
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
                throw new ArgumentException($"Can't add component of type {type?.Name}");
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && transform is not RectTransform) return ReplaceTransform(new RectTransform());
                return transform;
            }
            foreach (Type required in Component.RequiredBy(type))
                if (GetComponent(required) == null) AddComponent(required);
            var component = (Component)Create(type);
            Attach(component);
            if (component is MonoBehaviour behaviour) behaviour.RefreshLifecycle();
            return component;
        }

        private static object Create(Type type)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            ConstructorInfo pointerCtor = type.GetConstructor(flags, null, new[] { typeof(IntPtr) }, null);
            if (pointerCtor != null) return pointerCtor.Invoke(new object[] { Il2CppObjectBase.AllocatePointer() });
            ConstructorInfo plain = type.GetConstructor(flags, null, Type.EmptyTypes, null);
            if (plain == null) throw new MissingMethodException($"{type.FullName} has neither an (IntPtr) nor a parameterless constructor");
            return plain.Invoke(null);
        }

        private void Attach(Component component)
        {
            component.Bind(this);
            _components.Add(component);
            if (component is Transform t) transform = t;
        }

        private Component ReplaceTransform(RectTransform replacement)
        {
            Transform old = transform;
            _components.Remove(old);
            Attach(replacement);
            _components.Remove(replacement);
            _components.Insert(0, replacement);
            replacement.TakeOver(old);
            return replacement;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in _components)
                if (component is T typed && !component.IsDestroyed) return typed;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component component in _components)
                if (type.IsInstanceOfType(component) && !component.IsDestroyed) return component;
            return null;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            T own = GetComponent<T>();
            if (own != null) return own;
            for (int i = 0; i < transform.childCount; i++)
            {
                T found = transform.GetChild(i).gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        public Il2CppArrayBase<T> GetComponentsInChildren<T>() where T : Il2CppObjectBase => GetComponentsInChildren<T>(false);

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Il2CppObjectBase
        {
            var found = new List<T>();
            CollectInChildren(found, includeInactive);
            return new Il2CppReferenceArray<T>(found.ToArray());
        }

        internal void CollectInChildren<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component component in _components)
                if (component is T typed && !component.IsDestroyed) found.Add(typed);
            for (int i = 0; i < transform.childCount; i++)
                transform.GetChild(i).gameObject.CollectInChildren(found, includeInactive);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal override void DestroyNow()
        {
            if (IsDestroyed) return;
            for (int i = transform.childCount - 1; i >= 0; i--) transform.GetChild(i).gameObject.DestroyNow();
            foreach (Component component in _components.ToArray()) component.DestroyNow();
            transform.SetParent(null, false);
            base.DestroyNow();
        }

        internal void RemoveComponent(Component component) => _components.Remove(component);
    }
}

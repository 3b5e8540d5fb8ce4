// Stand-in for UnityEngine.Transform and RectTransform: the hierarchy, local and world placement, and the
// plain rect layout of UI elements (anchors, pivot, size) from which GetWorldCorners is computed.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        private readonly List<Transform> _children = new();
        private Transform _parent;
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        public Transform()
        {
        }

        public Transform(IntPtr pointer)
            : base(pointer)
        {
        }

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t._parent != null) t = t._parent;
                return t;
            }
        }

        public int childCount => _children.Count;

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= _children.Count) throw new UnityException("Transform child out of bounds");
            return _children[index];
        }

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (newParent == _parent) return;
            for (Transform t = newParent; t != null; t = t._parent)
                if (t == this) throw new InvalidOperationException("A transform can't become a child of itself or of its children");
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            bool wasActive = gameObject != null && gameObject.activeInHierarchy;
            _parent?._children.Remove(this);
            _parent = newParent;
            newParent?._children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                Vector3 parentScale = newParent != null ? newParent.lossyScale : Vector3.one;
                localScale = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y), Divide(worldScale.z, parentScale.z));
            }
            if (gameObject != null && wasActive != gameObject.activeInHierarchy) gameObject.RefreshSubtree();
        }

        private static float Divide(float a, float b) => MathF.Abs(b) < 1e-8f ? a : a / b;

        /// <summary>A child by name, or a path of names "a/b/c" below this transform.</summary>
        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform child in current._children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t._parent)
                if (t == other) return true;
            return false;
        }

        /// <summary>
        /// The loop runs over a copy of the children, so reparenting during a foreach does not
        /// change what it visits; Unity's enumerator reads the live child list by index.
        /// </summary>
        public IEnumerator GetEnumerator() => new List<Transform>(_children).GetEnumerator();

        public virtual Vector3 localPosition
        {
            get => _localPosition;
            set => _localPosition = value;
        }

        public virtual Vector3 localScale
        {
            get => _localScale;
            set => _localScale = value;
        }

        public Vector3 position
        {
            get => _parent != null ? _parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = _parent != null ? _parent.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => _parent != null ? _parent.rotation * _localRotation : _localRotation;
            set => _localRotation = _parent != null ? Quaternion.Inverse(_parent.rotation) * value : value;
        }

        public Vector3 lossyScale => _parent != null ? Vector3.Scale(_parent.lossyScale, localScale) : localScale;

        public Vector3 forward => rotation * Vector3.forward;

        /// <summary>
        /// The point is scaled by lossyScale, rotated, then offset; Unity applies the full
        /// local-to-world matrix, so the two can differ when a rotated parent has non-uniform
        /// scale.
        /// </summary>
        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (point - position);
            Vector3 scale = lossyScale;
            return new Vector3(Divide(local.x, scale.x), Divide(local.y, scale.y), Divide(local.z, scale.z));
        }

        /// <summary>Takes the place of the transform it replaces (a RectTransform added to a GameObject).</summary>
        internal void TakeOver(Transform old)
        {
            _localPosition = old._localPosition;
            _localRotation = old._localRotation;
            _localScale = old._localScale;
            Transform oldParent = old._parent;
            if (oldParent != null)
            {
                int index = oldParent._children.IndexOf(old);
                oldParent._children[index] = this;
                _parent = oldParent;
                old._parent = null;
            }
            foreach (Transform child in old._children)
            {
                child._parent = this;
                _children.Add(child);
            }
            old._children.Clear();
            old.DestroyNow();
        }
    }

    public sealed class RectTransform : Transform
    {
        private Vector2 _anchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 _anchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 _anchoredPosition;
        private Vector2 _sizeDelta = new Vector2(100f, 100f);
        private Vector2 _pivot = new Vector2(0.5f, 0.5f);
        private float _z;

        public RectTransform()
        {
        }

        public RectTransform(IntPtr pointer)
            : base(pointer)
        {
        }

        public Vector2 anchorMin { get => _anchorMin; set => _anchorMin = value; }

        public Vector2 anchorMax { get => _anchorMax; set => _anchorMax = value; }

        public Vector2 pivot { get => _pivot; set => _pivot = value; }

        public Vector2 anchoredPosition { get => _anchoredPosition; set => _anchoredPosition = value; }

        public Vector2 sizeDelta { get => _sizeDelta; set => _sizeDelta = value; }

        /// <summary>The rect in local space: its size from the anchors in the parent's rect plus sizeDelta, placed by the pivot.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = Size();
                return new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                if (DrivingCanvas() != null) return base.localPosition;
                if (parent is not RectTransform owner) return base.localPosition;
                Vector2 reference = owner.AnchorReference(_anchorMin, _anchorMax, _pivot);
                return new Vector3(reference.x + _anchoredPosition.x, reference.y + _anchoredPosition.y, _z);
            }
            set
            {
                if (parent is RectTransform owner && DrivingCanvas() == null)
                {
                    Vector2 reference = owner.AnchorReference(_anchorMin, _anchorMax, _pivot);
                    _anchoredPosition = new Vector2(value.x - reference.x, value.y - reference.y);
                    _z = value.z;
                }
                base.localPosition = value;
            }
        }

        public override Vector3 localScale
        {
            get
            {
                Canvas canvas = DrivingCanvas();
                return canvas != null ? new Vector3(canvas.scaleFactor, canvas.scaleFactor, canvas.scaleFactor) : base.localScale;
            }
            set => base.localScale = value;
        }

        /// <summary>Bottom left, top left, top right, bottom right in world space (screen pixels under an overlay canvas).</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4) return;
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        private Vector2 Size()
        {
            Canvas canvas = DrivingCanvas();
            if (canvas != null) return new Vector2(Screen.width / canvas.scaleFactor, Screen.height / canvas.scaleFactor);
            Vector2 parentSize = ParentSize();
            return new Vector2(parentSize.x * (_anchorMax.x - _anchorMin.x) + _sizeDelta.x, parentSize.y * (_anchorMax.y - _anchorMin.y) + _sizeDelta.y);
        }

        private Vector2 ParentSize() => parent is RectTransform owner ? owner.rect.size : Vector2.zero;

        /// <summary>The point in this rect's local space that a child's anchors and pivot refer to.</summary>
        private Vector2 AnchorReference(Vector2 childMin, Vector2 childMax, Vector2 childPivot)
        {
            Rect r = rect;
            return new Vector2(
                r.xMin + r.width * Mathf.LerpUnclamped(childMin.x, childMax.x, childPivot.x),
                r.yMin + r.height * Mathf.LerpUnclamped(childMin.y, childMax.y, childPivot.y));
        }

        /// <summary>A root overlay canvas sizes its RectTransform to the screen, centred on it.</summary>
        private Canvas DrivingCanvas()
        {
            if (gameObject == null) return null;
            Canvas canvas = gameObject.GetComponent<Canvas>();
            // Screen Space - Camera canvases are handled here like overlays, sized to the screen
            // and centred in pixel coordinates; Unity places them in front of worldCamera at its
            // plane distance. Reading this also rewrites the stored local position on every call.
            if (canvas == null || !canvas.enabled || !canvas.isRootCanvas || canvas.renderMode == RenderMode.WorldSpace) return null;
            base.localPosition = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
            return canvas;
        }

    }
}

// Stand-in for UnityEngine's cameras, canvases, renderers, sprites, textures and fonts: just the
// geometry the plug-in measures (a plain pinhole projection, overlay canvases in screen pixels).
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }

        public Vector3 center { get; set; }

        public Vector3 extents { get; set; }

        public Vector3 size
        {
            get => extents * 2f;
            set => extents = value * 0.5f;
        }

        public Vector3 min => center - extents;

        public Vector3 max => center + extents;

        public void Encapsulate(Vector3 point)
        {
            Vector3 lo = Vector3.Min(min, point);
            Vector3 hi = Vector3.Max(max, point);
            center = (lo + hi) * 0.5f;
            extents = (hi - lo) * 0.5f;
        }
    }

    public class Camera : Behaviour
    {
        public Camera()
        {
        }

        public Camera(IntPtr pointer)
            : base(pointer)
        {
        }

        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera camera in Find<Camera>(false))
                    if (camera.CompareTag("MainCamera")) return camera;
                return null;
            }
        }

        public static Il2CppReferenceArray<Camera> allCameras => new Il2CppReferenceArray<Camera>(Find<Camera>(false).ToArray());

        public float fieldOfView { get; set; } = 60f;

        public bool orthographic { get; set; }

        /// <summary>Half the view's height in world units when orthographic.</summary>
        public float orthographicSize { get; set; } = 5f;

        /// <summary>The viewport in normalised screen coordinates.</summary>
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        public Rect pixelRect => new Rect(rect.x * Screen.width, rect.y * Screen.height, rect.width * Screen.width, rect.height * Screen.height);

        /// <summary>Pixels from the bottom left of the screen; z is the depth along the view, negative behind the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 view = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            Rect pixels = pixelRect;
            float halfHeight = orthographic ? orthographicSize : MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * view.z;
            float aspect = pixels.height > 0f ? pixels.width / pixels.height : 1f;
            float nx = view.x / (halfHeight * aspect);
            float ny = view.y / halfHeight;
            return new Vector3(pixels.x + (nx + 1f) * 0.5f * pixels.width, pixels.y + (ny + 1f) * 0.5f * pixels.height, view.z);
        }
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2,
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public Canvas()
        {
        }

        public Canvas(IntPtr pointer)
            : base(pointer)
        {
        }

        public RenderMode renderMode { get; set; }

        public Camera worldCamera { get; set; }

        public float scaleFactor { get; set; } = 1f;

        public bool isRootCanvas
        {
            get
            {
                for (Transform t = transform.parent; t != null; t = t.parent)
                    if (t.gameObject.GetComponent<Canvas>() != null) return false;
                return true;
            }
        }
    }

    /// <summary>
    /// Only alpha is kept here; Unity's CanvasGroup also carries interactable, blocksRaycasts and
    /// ignoreParentGroups, which this class lacks.
    /// </summary>
    public sealed class CanvasGroup : Behaviour
    {
        public CanvasGroup()
        {
        }

        public CanvasGroup(IntPtr pointer)
            : base(pointer)
        {
        }

        public float alpha { get; set; } = 1f;

    }

    public static class RectTransformUtility
    {
        /// <summary>Without a camera world points are screen points (overlay canvases); with one, the camera projects them.</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null) return new Vector2(worldPoint.x, worldPoint.y);
            Vector3 screen = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(screen.x, screen.y);
        }
    }

    public class Renderer : Component
    {
        public Renderer()
        {
        }

        public Renderer(IntPtr pointer)
            : base(pointer)
        {
        }

        public bool enabled { get; set; } = true;

        /// <summary>The world-space box around the renderer's local bounds, through its transform.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds();
                var world = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3(i & 1, (i >> 1) & 1, (i >> 2) & 1);
                    world.Encapsulate(transform.TransformPoint(local.min + Vector3.Scale(local.size, corner)));
                }
                return world;
            }
        }

        /// <summary>
        /// A plain Renderer gives a zero-size box at its transform's position here, while Unity
        /// takes a renderer's bounds from the mesh or other geometry it draws.
        /// </summary>
        internal virtual Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.zero);
    }

    public sealed class SpriteRenderer : Renderer
    {
        public SpriteRenderer()
        {
        }

        public SpriteRenderer(IntPtr pointer)
            : base(pointer)
        {
        }

        public Sprite sprite { get; set; }

        public Color color { get; set; } = Color.white;

        internal override Bounds LocalBounds() => sprite != null ? sprite.bounds : base.LocalBounds();
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public Rect rect { get; private set; }

        public Vector2 pivot { get; private set; }

        public float pixelsPerUnit { get; private set; } = 100f;

        /// <summary>The sprite's box in its own units, around the pivot.</summary>
        public Bounds bounds
        {
            get
            {
                var size = new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f);
                var center = new Vector3((rect.width * 0.5f - pivot.x) / pixelsPerUnit, (rect.height * 0.5f - pivot.y) / pixelsPerUnit, 0f);
                return new Bounds(center, size);
            }
        }

        /// <summary>A sprite over part of a texture; pivot is normalised, as in Unity.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit > 0f ? pixelsPerUnit : 100f,
                name = texture != null ? texture.name : "Sprite",
            };
        }
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }

        public virtual int height { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private Color[] _pixels;

        public Texture2D(int width, int height)
        {
            base.width = Math.Max(1, width);
            base.height = Math.Max(1, height);
            _pixels = new Color[base.width * base.height];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            _pixels[y * width + x] = color;
        }

        /// <summary>Uploads the pixels to the GPU in Unity; nothing is rendered here.</summary>
        public void Apply()
        {
            Applied = true;
        }

        internal bool Applied { get; private set; }
    }

    public sealed class Font : Object
    {
        public Font()
        {
        }

        public Font(string name)
        {
            base.name = name;
        }

        public int fontSize { get; private set; }

        /// <summary>The plain metrics the stand-in measures text with: 1.25 em per line.</summary>
        public int lineHeight => (int)MathF.Round(fontSize * TextMeasure.LineFactor);

        /// <summary>
        /// Unity builds a native font from the given OS font names in this method; here only the
        /// first name, or "Dynamic Font" when no names are given, and the size are stored, and no
        /// glyphs exist.
        /// </summary>
        public static void Internal_CreateDynamicFont(Font self, string[] _names, int size)
        {
            if (self == null) throw new ArgumentNullException(nameof(self));
            self.name = _names != null && _names.Length > 0 ? _names[0] : "Dynamic Font";
            self.fontSize = size;
        }

        public static void Internal_CreateDynamicFont(Font self, Il2CppStringArray _names, int size) =>
            Internal_CreateDynamicFont(self, (string[])_names, size);
    }
}

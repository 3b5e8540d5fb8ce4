// Stand-in host control for the engine: the one class a host program or test drives. It runs frames
// (time, input, Update, coroutines, LateUpdate, OnGUI), feeds keys and the wheel, and keeps what the
// last frame's IMGUI Repaint pass drew.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public static class EngineHost
    {
        private static readonly List<DrawnItem> s_drawing = new();
        private static readonly HashSet<KeyCode> s_pendingKeys = new();
        private static List<DrawnItem> s_drawn = new();
        private static float s_pendingScroll;
        private static bool s_recording;

        /// <summary>One thing IMGUI drew: Kind is Label, Box or Texture; Rect is in GUI pixels (origin top left).</summary>
        public sealed record DrawnItem(string Kind, string Text, Rect Rect, int FontSize, Color Color);

        /// <summary>What the last frame's Repaint pass drew, in drawing order.</summary>
        public static IReadOnlyList<DrawnItem> Drawn => s_drawn;

        /// <summary>Exceptions that engine messages and coroutines threw (Unity logs them and goes on).</summary>
        public static List<Exception> Exceptions { get; } = new();

        /// <summary>The mouse in screen pixels with the origin at the top left, as IMGUI sees it.</summary>
        public static Vector2 MousePosition { get; set; }

        /// <summary>The key is down (GetKeyDown true) during the next frame only.</summary>
        public static void PressKey(KeyCode key) => s_pendingKeys.Add(key);

        /// <summary>The wheel turns during the next frame, positive away from the user: Input.mouseScrollDelta.y is the turn, and the ScrollWheel event's delta.y its opposite, as in the engine.</summary>
        public static void Scroll(float delta) => s_pendingScroll += delta;

        /// <summary>Runs one frame: time, input, Start/Update, coroutines, LateUpdate, OnGUI passes, end of frame, destruction.</summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            if (deltaTime < 0f) throw new ArgumentOutOfRangeException(nameof(deltaTime));
            Time.deltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            Time.time += Time.deltaTime;
            Time.frameCount++;

            Input.Down.Clear();
            Input.Down.UnionWith(s_pendingKeys);
            s_pendingKeys.Clear();
            float scroll = s_pendingScroll;
            s_pendingScroll = 0f;
            Input.mouseScrollDelta = new Vector2(0f, scroll);
            Input.mousePosition = new Vector3(MousePosition.x, UnityEngine.Screen.height - MousePosition.y, 0f);

            Send("Update");
            Coroutine.RunFrame();
            Send("LateUpdate");

            if (scroll != 0f)
            {
                Gui(EventType.Layout, Vector2.zero);
                Gui(EventType.ScrollWheel, new Vector2(0f, -scroll));
            }
            Gui(EventType.Layout, Vector2.zero);
            s_drawing.Clear();
            s_recording = true;
            try
            {
                Gui(EventType.Repaint, Vector2.zero);
            }
            finally
            {
                s_recording = false;
            }
            s_drawn = new List<DrawnItem>(s_drawing);

            Object.FlushDestroyed();
            Input.Down.Clear();
            Input.mouseScrollDelta = Vector2.zero;
        }

        /// <summary>The last frame's drawn text, one item per line, "[x,y wxh] text", sorted by y then x; textures only when asked.</summary>
        public static string Screen(bool includeTextures = false)
        {
            var text = new StringBuilder();
            foreach (DrawnItem item in s_drawn.Where(d => includeTextures || d.Kind != "Texture")
                         .OrderBy(d => d.Rect.y).ThenBy(d => d.Rect.x))
            {
                text.Append(string.Format(CultureInfo.InvariantCulture, "[{0:0},{1:0} {2:0}x{3:0}] ",
                    item.Rect.x, item.Rect.y, item.Rect.width, item.Rect.height));
                text.Append(item.Kind == "Texture" ? "(texture)" : item.Text);
                text.Append('\n');
            }
            return text.ToString();
        }

        internal static void Record(string kind, string text, Rect rect, GUIStyle style, Color color)
        {
            if (!s_recording || Event.current == null || Event.current.type != EventType.Repaint) return;
            s_drawing.Add(new DrawnItem(kind, text ?? string.Empty, rect, style != null ? style.EffectiveFontSize : 0, color));
        }

        private static void Send(string message)
        {
            foreach (MonoBehaviour behaviour in MonoBehaviour.Running())
            {
                behaviour.EnsureStarted();
                if (behaviour.Live) behaviour.Send(message);
            }
        }

        /// <summary>One IMGUI pass: every live behaviour with OnGUI sees the same event, so one that uses it stops the others reacting.</summary>
        private static void Gui(EventType type, Vector2 delta)
        {
            List<MonoBehaviour> running = MonoBehaviour.Running().Where(b => b.HasMessage("OnGUI")).ToList();
            var current = new Event { type = type, delta = delta, mousePosition = MousePosition };
            foreach (MonoBehaviour behaviour in running)
            {
                behaviour.EnsureStarted();
                if (!behaviour.Live) continue;
                Event.current = current;
                try
                {
                    behaviour.Send("OnGUI");
                }
                finally
                {
                    Event.current = null;
                }
            }
        }
    }
}

// Stand-in for the engine's immediate-mode GUI (UnityEngine): nothing is rendered; every window,
// label and button text of a pass is recorded in order, and a button can be clicked by its text.
// Only the members that the plugin, the example and the tests call.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        public delegate void WindowFunction(int id);
        private static readonly List<string> _pass = new List<string>();
        private static readonly Dictionary<string, int> _seen = new Dictionary<string, int>();
        private static string _clickText;
        private static int _clickOccurrence;

        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;
        /// <summary>What the last complete pass drew: "window T", "label T", "button T" or "button (disabled) T".</summary>
        public static IReadOnlyList<string> LastPass { get; private set; } = new List<string>();

        /// <summary>The button with this text, at this occurrence in the pass, returns true once in the next pass.</summary>
        public static void Click(string text, int occurrence = 1) { _clickText = text; _clickOccurrence = occurrence; }

        internal static void BeginPass() { _pass.Clear(); _seen.Clear(); enabled = true; color = Color.white; }
        internal static void EndPass() { LastPass = _pass.ToArray(); _clickText = null; }

        internal static bool Record(string kind, string text)
        {
            if (kind != "button") { _pass.Add(kind + " " + text); return false; }
            _pass.Add(enabled ? "button " + text : "button (disabled) " + text);
            _seen.TryGetValue(text, out int n);
            _seen[text] = ++n;
            if (text != _clickText || n != _clickOccurrence || !enabled) return false;
            _clickText = null;
            return true;
        }

        /// <summary>
        /// This returns the rect it was given, and DragWindow does nothing, so a window never moves
        /// here, unlike Unity, where dragging changes the returned rect.
        /// </summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            Record("window", text);
            func(id);
            return clientRect;
        }
        public static void Label(Rect position, string text, GUIStyle style) { Record("label", text); }
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DragWindow(Rect position) { }
    }

    public sealed class GUILayoutOption { }

    public static class GUILayout
    {
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.Record("label", text); }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Record("button", text);
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        /// <summary>
        /// The position comes back unchanged, unlike Unity, which returns the new offset after the
        /// user scrolls.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// The rect always sits at (0, 0) with the asked size, unlike Unity, which places it in the
        /// current layout.
        /// </summary>
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => new Rect(0f, 0f, width, height);
    }

    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { MiddleLeft = 3, MiddleCenter = 4 }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        public static GUIStyle none => new GUIStyle();
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
    }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        private readonly int _width;
        private readonly Color[] _pixels;
        public Texture2D(int width, int height) { _width = width; _pixels = new Color[width * height]; }
        public void SetPixel(int x, int y, Color color) { _pixels[y * _width + x] = color; }
        public void Apply() { }
    }
}

// Stand-in for Unity IMGUI (GUI, GUILayout, GUIStyle, Texture2D) and uGUI (UnityEngine.UI Button/Text, UnityEngine.Events): draws nothing, records each control drawn per frame; the host clicks and types.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class Texture : Object { public int width, height; }

    public class Texture2D : Texture
    {
        Color[] pixels;
        public Texture2D(int width, int height) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
        /// <summary>
        /// Does nothing here, whereas Unity's Apply uploads the pixels set so far to the GPU, and
        /// they don't show until it is called.
        /// </summary>
        public void Apply() { }
    }

    /// <summary>
    /// These are fixed values here, whereas Unity reports the current screen or window size.
    /// </summary>
    public static class Screen { public static int width => 1920; public static int height => 1080; }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIStyleState { public Texture2D background; public Color textColor = Color.black; }

    public class GUIStyle
    {
        public GUIStyleState normal = new(), hover = new(), active = new();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public RectOffset padding = new(), margin = new();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            static GUIStyleState S(GUIStyleState s) => new() { background = s.background, textColor = s.textColor };
            static RectOffset R(RectOffset r) => new(r.left, r.right, r.top, r.bottom);
            normal = S(other.normal); hover = S(other.hover); active = S(other.active);
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            padding = R(other.padding); margin = R(other.margin);
        }
    }

    public class GUISkin { public GUIStyle window = new(), box = new(), label = new(), button = new(), textField = new(); }

    public sealed class GUILayoutOption { internal GUILayoutOption() { } }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static List<(string kind, string caption)> Drawn = new(), LastFrame = new();
        public static bool enabled = true;
        public static Color color = Color.white;
        public static GUISkin skin = new();
        static readonly List<(string caption, int nth)> pending = new(), clicks = new();
        static string typed;

        // Host: during the next frame the nth button drawn with this caption returns true once (if GUI.enabled when drawn).
        public static void Click(string caption, int nth = 1) => pending.Add((caption, nth));
        // Host: the next TextField call returns this text once.
        public static void Type(string text) => typed = text;

        /// <summary>
        /// Calls func at once and returns clientRect unchanged, whereas the rect Unity returns can
        /// change when the user drags the window.
        /// </summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style = null) { Record("window", text); func(id); return clientRect; }
        /// <summary>
        /// Empty here, whereas in Unity this lets the user drag the window by the given area.
        /// </summary>
        public static void DragWindow(Rect position) { }
        public static void DrawTexture(Rect position, Texture image) { }

        internal static void Record(string kind, string caption) => Drawn.Add((kind, caption));
        internal static bool Button(string text)
        {
            Record("button", text);
            var nth = Drawn.Count(d => d.kind == "button" && d.caption == text);
            var i = clicks.FindIndex(c => c.caption == text && c.nth == nth);
            if (i < 0) return false;
            clicks.RemoveAt(i);
            if (!enabled) Debug.LogWarning($"GUI: button '{text}' is disabled; click ignored.");
            return enabled;
        }
        internal static string TextField(string text) { if (typed != null) { text = typed; typed = null; } Record("textfield", text); return text; }
        internal static void BeginFrame() { Drawn = new(); clicks.AddRange(pending); pending.Clear(); }
        internal static void Prepare() { enabled = true; color = Color.white; }
        internal static void EndFrame()
        {
            foreach (var (caption, nth) in clicks) Debug.LogWarning($"GUI: no button '{caption}' (#{nth}) was drawn; click ignored.");
            clicks.Clear(); LastFrame = Drawn; Drawn = new();
        }
        internal static void Reset() { Drawn = new(); LastFrame = new(); pending.Clear(); clicks.Clear(); typed = null; skin = new(); Prepare(); }
    }

    public static class GUILayout
    {
        /// <summary>
        /// The returned option keeps neither the width nor the expand flag, and the layout calls
        /// ignore all options, whereas Unity sizes controls by them.
        /// </summary>
        public static GUILayoutOption Width(float width) => new();
        public static GUILayoutOption ExpandWidth(bool expand) => new();
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        /// <summary>
        /// Returns the position that was passed in, whereas Unity returns the position after any
        /// scrolling by the user.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static void Label(string text, params GUILayoutOption[] options) => GUI.Record("label", text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Record("label", text);
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Button(text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Button(text);
        public static string TextField(string text, params GUILayoutOption[] options) => GUI.TextField(text);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.TextField(text);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    [Serializable]
    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (var l in listeners.ToArray()) l(); }
    }
}

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour { public string text; }

    // The host reads the caption from GetComponentInChildren<Text>() and clicks with onClick.Invoke().
    public class Button : MonoBehaviour
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new();
        public bool interactable = true;
    }
}

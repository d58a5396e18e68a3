// Stand-in for the Unity engine's keyboard input and immediate-mode GUI. Each OnGUI pass records what
// it draws as lines of text (GUI.Drawn) for the host to read; GUI.Click and Input.Press are the host's
// controls, taking effect in the next frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Insert, Delete, Home, End, PageUp, PageDown,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();

        /// <summary>The host presses a key; it is down in the next frame only.</summary>
        public static void Press(KeyCode key) { pressed.Add(key); }

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);

        internal static void BeginFrame()
        {
            down.Clear();
            down.UnionWith(pressed);
            pressed.Clear();
        }
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            wordWrap = other.wordWrap;
            normal.textColor = other.normal.textColor;
        }
        public int fontSize { get; set; }
        public bool wordWrap { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
    }

    public sealed class GUISkin
    {
        public GUIStyle box { get; } = new GUIStyle();
        public GUIStyle label { get; } = new GUIStyle();
    }

    public sealed class GUILayoutOption { }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        /// <summary>What the last OnGUI pass drew, a line a control; a disabled control ends in " (disabled)".</summary>
        public static readonly List<string> Drawn = new List<string>();
        private static readonly Dictionary<string, int> seen = new Dictionary<string, int>();
        private static string clickText;
        private static int clickIndex;

        public static bool enabled { get; set; } = true;
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>The host clicks the nth control (from 0) showing this text, in the next OnGUI pass.</summary>
        public static void Click(string text, int nth = 0)
        {
            clickText = text;
            clickIndex = nth;
        }

        public static bool Button(Rect position, string text) => Control("[" + text + "]", text);

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            Drawn.Add("== " + text + " ==");
            func(id);
            return clientRect;
        }

        public static void Box(Rect position, string text, GUIStyle style) { Drawn.Add("| " + text + " |"); }

        public static void DragWindow(Rect position) { }

        internal static void BeginPass()
        {
            Drawn.Clear();
            seen.Clear();
            enabled = true;
        }

        internal static void EndPass() { clickText = null; }

        /// <summary>Records a control and tells whether the host's click lands on it.</summary>
        internal static bool Control(string shown, string text)
        {
            Drawn.Add(enabled ? shown : shown + " (disabled)");
            seen.TryGetValue(text, out var count);
            seen[text] = count + 1;
            return enabled && text == clickText && count == clickIndex;
        }
    }

    public static class GUILayout
    {
        public static void BeginVertical() { }
        public static void EndVertical() { }
        public static void BeginHorizontal() { }
        public static void EndHorizontal() { }
        public static void Space(float pixels) { }
        public static void Label(string text) { GUI.Drawn.Add(text); }
        public static void Label(string text, GUIStyle style) { GUI.Drawn.Add(text); }
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Control("[" + text + "]", text);
        public static bool Toggle(bool value, string text) => GUI.Control((value ? "[x] " : "[ ] ") + text, text) ? !value : value;
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
    }
}

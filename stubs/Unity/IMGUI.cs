// Stand-in for the Unity engine's immediate-mode GUI (GUI, GUILayout, Event): nothing is drawn.
// Each control is written as a line to Drawn, and the host hands in clicks, typing and key events.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { Repaint, KeyDown, Used }

    public class Event
    {
        public static Event current = new Event();

        public EventType type = EventType.Repaint;
        public KeyCode keyCode;

        public void Use() => type = EventType.Used;
    }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public bool wordWrap;
        public int fontSize;
        public bool richText;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            wordWrap = other.wordWrap;
            fontSize = other.fontSize;
            richText = other.richText;
            normal.textColor = other.normal.textColor;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public class GUILayoutOption { }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        /// <summary>What the controls drew in this frame, a line each.</summary>
        public static readonly List<string> Drawn = new List<string>();
        /// <summary>The start of the label of a button that the host clicks in this frame.</summary>
        public static string PendingClick;
        /// <summary>Text the host types into the next text field, which takes the focus.</summary>
        public static string PendingText;

        public static GUISkin skin = new GUISkin();
        public static bool enabled = true;

        private static string nextControlName = "";
        private static string focusedControl = "";

        public static Rect Window(int id, Rect rect, WindowFunction func, string text)
        {
            Drawn.Add("window: " + text);
            func(id);
            return rect;
        }

        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add("  label: " + text);

        public static void SetNextControlName(string name) => nextControlName = name;

        public static string GetNameOfFocusedControl() => focusedControl;

        public static void DragWindow(Rect position) { }

        internal static bool Button(string text)
        {
            Drawn.Add("  button: [" + text + "]" + (enabled ? "" : " (disabled)"));
            if (!enabled || PendingClick == null || !text.StartsWith(PendingClick)) return false;
            PendingClick = null;
            return true;
        }

        internal static string TextField(string text, int maxLength)
        {
            string name = nextControlName;
            nextControlName = "";
            if (PendingText != null)
            {
                focusedControl = name;
                text += PendingText;
                if (text.Length > maxLength) text = text.Substring(0, maxLength);
                PendingText = null;
            }
            Drawn.Add("  field: [" + text + "]");
            return text;
        }
    }

    public static class GUILayout
    {
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void FlexibleSpace() { }
        public static void Space(float pixels) { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }

        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Button(text);

        public static void Label(string text, params GUILayoutOption[] options) => GUI.Drawn.Add("  label: " + text);

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Label(text);

        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => GUI.TextField(text, maxLength);

        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption();
    }

    public static class GUILayoutUtility
    {
        public static Rect GetLastRect() => new Rect(0, 0, 400, 22);
    }
}

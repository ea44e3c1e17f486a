// Stand-in for Unity's IMGUI (GUI, GUILayout, GUIStyle, GUISkin, Font, Screen) and Input. A window's
// draw is recorded as text lines the host can print; the host can type into a text field or press a
// button, and the control returns that on the next pass, as a user's input would.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold }

    public class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(string[] names, int size) => null;
    }

    public class GUIStyle
    {
        public bool richText, wordWrap;
        public FontStyle fontStyle;
        public int fontSize;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { }
    }

    public class GUISkin : Object
    {
        public Font font;
        public GUIStyle label = new GUIStyle(), toggle = new GUIStyle();
    }

    public class GUILayoutOption { }

    public static class Screen
    {
        public static int width = 1920, height = 1080;
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static GUISkin skin = new GUISkin();
        public static void DragWindow() { }
    }

    public static class GUILayout
    {
        /// <summary>What the windows drew in the last OnGUI pass, one line per control.</summary>
        public static readonly List<string> Drawn = new List<string>();
        static readonly Dictionary<int, string> typed = new Dictionary<int, string>();
        static readonly HashSet<string> pressed = new HashSet<string>();
        static int field;
        static string row;

        /// <summary>Text the user types into the text field with this draw index; shown on the next pass.</summary>
        public static void Type(int fieldIndex, string text) { typed[fieldIndex] = text; }
        /// <summary>Presses the button with this caption on the next pass.</summary>
        public static void Press(string caption) { pressed.Add(caption); }

        internal static void BeginPass() { Drawn.Clear(); field = 0; }

        public static Rect Window(int id, Rect rect, GUI.WindowFunction draw, string title, params GUILayoutOption[] options)
        {
            Drawn.Add("== window \"" + title + "\"");
            draw(id);
            Drawn.Add("== end window");
            return rect;
        }

        public static GUILayoutOption Width(float w) => new GUILayoutOption();

        public static void Space(float pixels) { }

        public static void Label(string text, params GUILayoutOption[] options) => Put(text);

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Put(text);

        public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
        {
            int i = field++;
            string shown;
            if (typed.TryGetValue(i, out shown)) { typed.Remove(i); if (shown.Length > maxLength) shown = shown.Substring(0, maxLength); }
            else shown = text;
            Put("[" + i + ": " + shown + "]");
            return shown;
        }

        public static bool Button(string caption, params GUILayoutOption[] options)
        {
            Put("<" + caption + ">");
            return pressed.Remove(caption);
        }

        public static void BeginHorizontal(params GUILayoutOption[] options) { row = ""; }

        public static void EndHorizontal()
        {
            if (row != null && row.Length > 0) Drawn.Add(row);
            row = null;
        }

        static void Put(string text)
        {
            if (row != null) row += (row.Length > 0 ? " " : "") + text;
            else Drawn.Add(text);
        }
    }

    public enum KeyCode { G, LeftAlt, RightAlt }

    /// <summary>Scripted keys: the host holds keys for one frame.</summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();

        public static void Press(params KeyCode[] keys) { foreach (var k in keys) { held.Add(k); down.Add(k); } }
        internal static void Release() { held.Clear(); down.Clear(); }

        public static bool GetKey(KeyCode k) => held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => down.Contains(k);
    }
}

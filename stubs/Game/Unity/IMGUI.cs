// Stand-in for the Unity engine's immediate-mode GUI: each pass records what windows, labels, buttons and toggles
// show as lines of text; a button or toggle whose label the host asked to press answers true once.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    /// <summary>The text screen that the GUI passes write to, and the presses the host asks for.</summary>
    public static class GuiScreen
    {
        static readonly List<string> lines = new List<string>();
        static List<string> row;
        static int depth;
        static string pendingPress, pendingText;
        static int pendingSkip;
        static bool pendingNth;
        public static bool PressMatched { get; private set; }
        public static IReadOnlyList<string> Lines => lines;

        public static void BeginPass() { lines.Clear(); row = null; depth = 0; PressMatched = false; }
        public static void EndPass() { FlushRow(); }
        /// <summary>Asks for a press of the control with this label on the next pass; LABEL#N presses the Nth of that label.</summary>
        public static void Press(string label)
        {
            int hash = label.LastIndexOf('#');
            int n = 0;
            bool nth = hash > 0 && int.TryParse(label.Substring(hash + 1), out n) && n > 0;
            pendingSkip = nth ? n - 1 : 0; pendingNth = nth;
            pendingPress = nth ? label.Substring(0, hash) : label; PressMatched = false;
        }
        public static bool PressPending => pendingPress != null;
        public static void CancelPress() => pendingPress = null;
        /// <summary>Gives the next text field this text.</summary>
        public static void Type(string text) => pendingText = text;

        internal static void Add(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            text = text.Replace("\n", " / ");
            if (row != null) row.Add(text);
            else lines.Add(new string(' ', depth * 2) + text);
        }
        internal static void BeginRow() { FlushRow(); row = new List<string>(); }
        internal static void FlushRow()
        {
            var r = row; row = null;
            if (r != null && r.Count > 0) Add(string.Join("  ", r));
        }
        internal static void Enter(string title) { FlushRow(); lines.Add(new string(' ', depth * 2) + "=== " + title + " ==="); depth++; }
        internal static void Leave() { FlushRow(); depth = Math.Max(0, depth - 1); }

        internal static bool Pressed(string label)
        {
            if (pendingPress == null) return false;
            var clean = Strip(label);
            if (!string.Equals(clean, pendingPress.Trim(), StringComparison.OrdinalIgnoreCase)) return false;
            if (pendingSkip-- > 0) return false;
            // A greyed-out control takes no press; the Nth of a label is that one, not the next one that answers.
            if (!GUI.enabled) { if (pendingNth) pendingPress = null; return false; }
            pendingPress = null; PressMatched = true;
            return true;
        }
        internal static string Text(string current)
        {
            if (pendingText == null) return current;
            var t = pendingText; pendingText = null;
            return t;
        }
        // Rich-text tags are left out so a label reads as the player sees it.
        public static string Strip(string text)
        {
            if (text == null) return "";
            var sb = new StringBuilder();
            bool tag = false;
            foreach (char c in text)
            {
                if (c == '<') tag = true;
                else if (c == '>' && tag) tag = false;
                else if (!tag) sb.Append(c);
            }
            return sb.ToString().Trim();
        }
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class GUIStyleState
    {
        public Color textColor = Color.white;
        public Texture2D background;
    }

    public class GUIStyle
    {
        public string name = "";
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState(),
            onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState();
        public RectOffset margin = new RectOffset(4, 4, 2, 2), padding = new RectOffset(4, 4, 2, 2), border = new RectOffset(), overflow = new RectOffset();
        public bool wordWrap, richText = true, stretchWidth = true, stretchHeight;
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public int fontSize;
        public float fixedHeight, fixedWidth;
        public TextClipping clipping;
        public GUIStyle() { }
        /// <summary>
        /// Unlike Unity's copy constructor, this one does not copy border and overflow, so the copy
        /// keeps its own empty offsets.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active);
            focused = Copy(other.focused); onNormal = Copy(other.onNormal); onHover = Copy(other.onHover); onActive = Copy(other.onActive);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            wordWrap = other.wordWrap; richText = other.richText; stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
            alignment = other.alignment; fontStyle = other.fontStyle; fontSize = other.fontSize;
            fixedHeight = other.fixedHeight; fixedWidth = other.fixedWidth; clipping = other.clipping;
        }
        static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { textColor = s.textColor, background = s.background };
        public static GUIStyle none { get; } = new GUIStyle { name = "none" };
        /// <summary>
        /// Sizes here are fixed at 8 units per character of text and 20 high, and CalcHeight always
        /// gives 20, whereas Unity measures the text with the style's font.
        /// </summary>
        public Vector2 CalcSize(GUIContent content) => new Vector2(8 * (content?.text?.Length ?? 0), 20);
        public float CalcHeight(GUIContent content, float width) => 20;
    }

    public class GUISkin : Object
    {
        public GUIStyle label = new GUIStyle { name = "label" }, button = new GUIStyle { name = "button" }, box = new GUIStyle { name = "box" },
            window = new GUIStyle { name = "window" }, toggle = new GUIStyle { name = "toggle" }, textField = new GUIStyle { name = "textfield" },
            textArea = new GUIStyle { name = "textarea" }, scrollView = new GUIStyle { name = "scrollview" },
            horizontalScrollbar = new GUIStyle { name = "horizontalscrollbar" }, verticalScrollbar = new GUIStyle { name = "verticalscrollbar" },
            horizontalSlider = new GUIStyle { name = "horizontalslider" }, horizontalSliderThumb = new GUIStyle { name = "horizontalsliderthumb" };
        public Font font;
    }

    public class Font : Object { }

    public class GUIContent
    {
        public string text = "", tooltip = "";
        public Texture image;
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip ?? ""; }
        public GUIContent(Texture image) { this.image = image; }
        public static GUIContent none { get; } = new GUIContent("");
    }

    public sealed class GUILayoutOption
    {
        internal readonly string kind; internal readonly float value;
        internal GUILayoutOption(string kind, float value) { this.kind = kind; this.value = value; }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static GUISkin skin { get; set; } = new GUISkin { name = "GameSkin" };
        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static int depth { get; set; }
        public static string tooltip { get; set; } = "";

        static string Disabled(string text) => enabled ? text : "(" + text + ")";

        public static Rect Window(int id, Rect rect, WindowFunction func, string text) => Window(id, rect, func, text, skin.window);
        public static Rect Window(int id, Rect rect, WindowFunction func, GUIContent content) => Window(id, rect, func, content?.text, skin.window);
        /// <summary>
        /// The rect is always returned as passed in, and DragWindow below does nothing, so a window
        /// never moves here as it can when dragged in Unity.
        /// </summary>
        public static Rect Window(int id, Rect rect, WindowFunction func, string text, GUIStyle style)
        {
            GuiScreen.Enter(GuiScreen.Strip(text));
            try { func(id); }
            finally { GuiScreen.Leave(); }
            return rect;
        }
        public static void DragWindow(Rect rect) { }
        public static void DragWindow() { }
        public static void FocusWindow(int id) { }
        public static void BringWindowToFront(int id) { }

        public static void Label(Rect rect, string text) => GuiScreen.Add(GuiScreen.Strip(text));
        public static void Label(Rect rect, string text, GUIStyle style) => Label(rect, text);
        public static void Label(Rect rect, GUIContent content) => Label(rect, content?.text);
        public static void Label(Rect rect, GUIContent content, GUIStyle style) => Label(rect, content?.text);
        public static void Box(Rect rect, string text) => GuiScreen.Add(GuiScreen.Strip(text));
        public static void Box(Rect rect, string text, GUIStyle style) => Box(rect, text);
        public static void Box(Rect rect, GUIContent content, GUIStyle style) => Box(rect, content?.text);
        public static bool Button(Rect rect, string text)
        {
            GuiScreen.Add("[" + Disabled(GuiScreen.Strip(text)) + "]");
            return GuiScreen.Pressed(text);
        }
        public static bool Button(Rect rect, string text, GUIStyle style) => Button(rect, text);
        public static bool Button(Rect rect, GUIContent content) => Button(rect, content?.text);
        public static bool Button(Rect rect, GUIContent content, GUIStyle style) => Button(rect, content?.text);
        public static bool Toggle(Rect rect, bool value, string text) => GUILayout.Toggle(value, text);
        public static bool Toggle(Rect rect, bool value, string text, GUIStyle style) => GUILayout.Toggle(value, text);
        public static string TextField(Rect rect, string text) => GUILayout.TextField(text);
        // A drawn texture (an icon) shows on the text screen as the texture's name.
        public static void DrawTexture(Rect rect, Texture image) => GuiScreen.Add("[" + Name(image) + "]");
        public static void DrawTexture(Rect rect, Texture image, ScaleMode scaleMode) => DrawTexture(rect, image);
        public static void DrawTexture(Rect rect, Texture image, ScaleMode scaleMode, bool alphaBlend) => DrawTexture(rect, image);
        public static void DrawTexture(Rect rect, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) => DrawTexture(rect, image);
        static string Name(Texture image) => (image?.name ?? "").Substring((image?.name ?? "").LastIndexOf('/') + 1);
        // A bar drawn as the left part of a texture shows on the text screen as the texture's name and the part shown.
        public static void DrawTextureWithTexCoords(Rect rect, Texture image, Rect texCoords) =>
            GuiScreen.Add("[" + Name(image) + " " + (texCoords.width * 100).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " %]");
        /// <summary>
        /// The scroll position always comes back as passed in, unlike Unity, which returns the
        /// position after the player scrolls.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scroll, Rect view) => scroll;
        public static Vector2 BeginScrollView(Rect position, Vector2 scroll, Rect view, bool alwaysHorizontal, bool alwaysVertical) => scroll;
        public static void EndScrollView() { }
        public static void EndScrollView(bool handleScrollWheel) { }
        public static void BeginGroup(Rect rect) { }
        public static void EndGroup() { }
        /// <summary>
        /// Returns the value unchanged, unlike Unity, where the player can drag the slider to a new
        /// value.
        /// </summary>
        public static float HorizontalSlider(Rect rect, float value, float left, float right) => value;
    }

    public static class GUILayout
    {
        /// <summary>
        /// These options are built but never read here, and the style arguments below are ignored
        /// as well, whereas Unity's layout sizes controls by them.
        /// </summary>
        public static GUILayoutOption Width(float w) => new GUILayoutOption("width", w);
        public static GUILayoutOption Height(float h) => new GUILayoutOption("height", h);
        public static GUILayoutOption MinWidth(float w) => new GUILayoutOption("minWidth", w);
        public static GUILayoutOption MaxWidth(float w) => new GUILayoutOption("maxWidth", w);
        public static GUILayoutOption MinHeight(float h) => new GUILayoutOption("minHeight", h);
        public static GUILayoutOption MaxHeight(float h) => new GUILayoutOption("maxHeight", h);
        public static GUILayoutOption ExpandWidth(bool e) => new GUILayoutOption("expandWidth", e ? 1 : 0);
        public static GUILayoutOption ExpandHeight(bool e) => new GUILayoutOption("expandHeight", e ? 1 : 0);

        public static Rect Window(int id, Rect rect, GUI.WindowFunction func, string text, params GUILayoutOption[] options) => GUI.Window(id, rect, func, text);
        public static Rect Window(int id, Rect rect, GUI.WindowFunction func, string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Window(id, rect, func, text);
        public static Rect Window(int id, Rect rect, GUI.WindowFunction func, GUIContent content, params GUILayoutOption[] options) => GUI.Window(id, rect, func, content?.text);

        public static void Label(string text, params GUILayoutOption[] options) => GuiScreen.Add(GuiScreen.Strip(text));
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Label(text);
        public static void Label(GUIContent content, params GUILayoutOption[] options) => Label(content?.text);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => Label(content?.text);
        /// <summary>
        /// A texture label adds nothing to the text screen, unlike Unity, which draws the image.
        /// </summary>
        public static void Label(Texture image, params GUILayoutOption[] options) { }
        public static void Label(Texture image, GUIStyle style, params GUILayoutOption[] options) { }
        public static void Box(string text, params GUILayoutOption[] options) => Label(text);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) => Label(text);

        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Button(default, text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Button(default, text);
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => GUI.Button(default, content?.text);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Button(default, content?.text);
        public static bool Button(Texture image, GUIStyle style, params GUILayoutOption[] options) => GUI.Button(default, "image");

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            string clean = GuiScreen.Strip(text);
            GuiScreen.Add((value ? "[x] " : "[ ] ") + (GUI.enabled ? clean : "(" + clean + ")"));
            return GuiScreen.Pressed(text) ? !value : value;
        }
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => Toggle(value, text);
        public static bool Toggle(bool value, GUIContent content, params GUILayoutOption[] options) => Toggle(value, content?.text);
        public static bool Toggle(bool value, GUIContent content, GUIStyle style, params GUILayoutOption[] options) => Toggle(value, content?.text);

        public static string TextField(string text, params GUILayoutOption[] options) => TextField(text, int.MaxValue);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
        {
            var t = GuiScreen.Text(text ?? "");
            if (t.Length > maxLength) t = t.Substring(0, maxLength);
            GuiScreen.Add("<" + t + ">");
            return t;
        }
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => TextField(text);
        /// <summary>
        /// Returns the value unchanged, unlike Unity, where the player can move the slider.
        /// </summary>
        public static float HorizontalSlider(float value, float left, float right, params GUILayoutOption[] options) => value;

        /// <summary>
        /// Space and FlexibleSpace leave no mark on the text screen, while Unity inserts empty
        /// space in the layout.
        /// </summary>
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) => GuiScreen.BeginRow();
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => GuiScreen.BeginRow();
        public static void EndHorizontal() => GuiScreen.FlushRow();
        public static void BeginVertical(params GUILayoutOption[] options) => GuiScreen.FlushRow();
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => GuiScreen.FlushRow();
        public static void BeginVertical(string text, GUIStyle style, params GUILayoutOption[] options) { GuiScreen.FlushRow(); GuiScreen.Add(text); }
        public static void EndVertical() => GuiScreen.FlushRow();
        /// <summary>
        /// The scroll position always comes back as passed in, unlike Unity, which returns it after
        /// the player scrolls.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scroll, params GUILayoutOption[] options) => scroll;
        public static Vector2 BeginScrollView(Vector2 scroll, GUIStyle style, params GUILayoutOption[] options) => scroll;
        public static Vector2 BeginScrollView(Vector2 scroll, bool alwaysHorizontal, bool alwaysVertical, params GUILayoutOption[] options) => scroll;
        public static Vector2 BeginScrollView(Vector2 scroll, GUIStyle horizontal, GUIStyle vertical, params GUILayoutOption[] options) => scroll;
        public static void EndScrollView() { }
        public static void BeginArea(Rect rect) { }
        public static void BeginArea(Rect rect, GUIStyle style) { }
        public static void EndArea() { }
    }

    public static class GUILayoutUtility
    {
        static Rect last = new Rect(0, 0, 100, 20);
        /// <summary>
        /// Gives a rect at the origin with just the asked size instead of a laid-out position, and
        /// GetLastRect returns the last such rect rather than the last control laid out as in
        /// Unity.
        /// </summary>
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => last = new Rect(0, 0, width, height);
        public static Rect GetRect(float width, float height, GUIStyle style, params GUILayoutOption[] options) => last = new Rect(0, 0, width, height);
        public static Rect GetLastRect() => last;
    }
}

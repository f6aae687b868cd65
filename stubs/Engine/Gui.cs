// Stand-in for the game engine: the immediate-mode GUI (events, controls, windows, groups, scroll
// views, a plain stacking layout) with the engine's rules, and a record of what each Repaint drew,
// so that the example can print the screen and click a control by its text. Text has a fixed width
// per character; nothing is rasterised.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Layout = 8, Ignore = 11, Used = 12
    }

    [Flags]
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }

    public sealed class Event
    {
        EventType t;
        public Event() { }
        public Event(Event o)
        {
            t = o.t; rawType = o.rawType; screenPosition = o.screenPosition; button = o.button; keyCode = o.keyCode;
            character = o.character; modifiers = o.modifiers; delta = o.delta; clickCount = o.clickCount;
        }
        public static Event current { get; set; }
        public EventType type { get => t; set => t = value; }
        public EventType rawType { get; internal set; }
        /// <summary>Where the pointer is on the screen, top-left origin.</summary>
        public Vector2 screenPosition;
        public Vector2 mousePosition { get => GUIClip.ToLocal(screenPosition); set => screenPosition = GUIClip.ToScreen(value); }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }
        public Vector2 delta { get; set; }
        public int clickCount { get; set; }
        public bool shift => (modifiers & EventModifiers.Shift) != 0;
        public bool control => (modifiers & EventModifiers.Control) != 0;
        public bool alt => (modifiers & EventModifiers.Alt) != 0;
        public bool command => (modifiers & EventModifiers.Command) != 0;
        public bool isMouse => t == EventType.MouseDown || t == EventType.MouseUp || t == EventType.MouseDrag || t == EventType.MouseMove;
        public bool isKey => t == EventType.KeyDown || t == EventType.KeyUp;
        /// <summary>
        /// Use only marks events other than Repaint and Layout as used and leaves those two
        /// untouched without a word, while Unity reports an error when Use is called on them.
        /// </summary>
        public void Use() { if (t != EventType.Repaint && t != EventType.Layout) t = EventType.Used; }
        internal static Event Make(EventType type) => new Event { t = type, rawType = type };
        public override string ToString() => "Event:" + t;
    }

    public class ExitGUIException : Exception { }

    public enum TextAnchor { UpperLeft = 0, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow = 0, Clip = 1 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum FocusType { Keyboard = 1, Passive = 2 }

    public class GUIContent
    {
        public string text { get; set; } = "";
        public string tooltip { get; set; } = "";
        public Texture image { get; set; }
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip ?? ""; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(string text, Texture image) { this.text = text ?? ""; this.image = image; }
        public GUIContent(string text, Texture image, string tooltip) { this.text = text ?? ""; this.image = image; this.tooltip = tooltip ?? ""; }
        public GUIContent(GUIContent o) { text = o.text; tooltip = o.tooltip; image = o.image; }
        /// <summary>
        /// Each read gives a fresh empty content here, while Unity's GUIContent.none is one shared
        /// instance.
        /// </summary>
        public static GUIContent none => new GUIContent("");
        internal static GUIContent Of(string s) => new GUIContent(s);
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.white;
    }

    public class GUIStyle
    {
        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public RectOffset margin { get; set; } = new RectOffset(0, 0, 0, 0);
        public RectOffset border { get; set; } = new RectOffset(0, 0, 0, 0);
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }
        public Vector2 contentOffset { get; set; }

        public GUIStyle() { }
        public GUIStyle(GUIStyle o)
        {
            if (o == null) return;
            name = o.name;
            normal = Copy(o.normal); hover = Copy(o.hover); active = Copy(o.active); focused = Copy(o.focused);
            padding = new RectOffset(o.padding.left, o.padding.right, o.padding.top, o.padding.bottom);
            margin = new RectOffset(o.margin.left, o.margin.right, o.margin.top, o.margin.bottom);
            border = new RectOffset(o.border.left, o.border.right, o.border.top, o.border.bottom);
            alignment = o.alignment; clipping = o.clipping; font = o.font; fontSize = o.fontSize; fontStyle = o.fontStyle;
            wordWrap = o.wordWrap; richText = o.richText; fixedWidth = o.fixedWidth; fixedHeight = o.fixedHeight;
            stretchWidth = o.stretchWidth; stretchHeight = o.stretchHeight; contentOffset = o.contentOffset;
        }
        static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor };

        public static GUIStyle none => new GUIStyle { name = "none" };
        public static implicit operator GUIStyle(string name) => GUI.skin.Find(name) ?? none;

        int Size => fontSize > 0 ? fontSize : 13;
        /// <summary>Fixed width per character: 0.55 of the font size.</summary>
        internal float CharWidth => Size * 0.55f;
        public float lineHeight => Mathf.Ceil(Size * 1.3f);

        /// <summary>
        /// Tags are dropped when their name begins with b, i, color or size, matched by prefix,
        /// while Unity's rich text recognises only its own tag names; the plain text is what the
        /// record stores and what sizes are measured from.
        /// </summary>
        static string Plain(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '<')
                {
                    int end = s.IndexOf('>', i);
                    string tag = end > i ? s.Substring(i + 1, end - i - 1).TrimStart('/') : "";
                    if (end > i && (tag.StartsWith("b") || tag.StartsWith("i") || tag.StartsWith("color") || tag.StartsWith("size")))
                    { i = end; continue; }
                }
                sb.Append(s[i]);
            }
            return sb.ToString();
        }
        internal static string Shown(string s) => Plain(s);

        public Vector2 CalcSize(GUIContent c)
        {
            string t = richText ? Plain(c?.text) : (c?.text ?? "");
            var lines = t.Split('\n');
            float w = lines.Max(l => l.Length) * CharWidth, h = lines.Length * lineHeight;
            if (c?.image != null) { w += c.image.width; h = Math.Max(h, c.image.height); }
            w += padding.horizontal; h += padding.vertical;
            if (fixedWidth > 0) w = fixedWidth;
            if (fixedHeight > 0) h = fixedHeight;
            return new Vector2(w, h);
        }

        public float CalcHeight(GUIContent c, float width)
        {
            if (fixedHeight > 0) return fixedHeight;
            return WrapLines(richText ? Plain(c?.text) : (c?.text ?? ""), width - padding.horizontal) * lineHeight + padding.vertical;
        }

        internal int WrapLines(string t, float width)
        {
            if (!wordWrap) return Math.Max(1, t.Split('\n').Length);
            int perLine = Math.Max(1, (int)(width / CharWidth));
            int n = 0;
            foreach (var para in t.Split('\n'))
            {
                int len = 0, lines = 1;
                foreach (var word in para.Split(' '))
                {
                    int add = len == 0 ? word.Length : word.Length + 1;
                    if (len > 0 && len + add > perLine) { lines++; len = word.Length; }
                    else len += add;
                    while (len > perLine) { lines++; len -= perLine; }
                }
                n += lines;
            }
            return Math.Max(1, n);
        }

        /// <summary>
        /// Draw only adds a record of kind style holding the content's text; the hover, active, on
        /// and focus flags are ignored and nothing is rendered, while Unity draws the style's
        /// background and text for that state.
        /// </summary>
        public void Draw(Rect r, GUIContent c, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) => GUIRecord.Add("style", c?.text, r);
    }

    public sealed class GUISkin : Object
    {
        public Font font { get; set; }
        public GUIStyle box { get; set; } = Make("box", TextAnchor.UpperCenter, 4);
        public GUIStyle button { get; set; } = Make("button", TextAnchor.MiddleCenter, 4);
        public GUIStyle toggle { get; set; } = Make("toggle", TextAnchor.UpperLeft, 2, 16);
        public GUIStyle label { get; set; } = Make("label", TextAnchor.UpperLeft, 2, wrap: true);
        public GUIStyle textField { get; set; } = Make("textfield", TextAnchor.UpperLeft, 3);
        public GUIStyle textArea { get; set; } = Make("textarea", TextAnchor.UpperLeft, 3, wrap: true);
        public GUIStyle window { get; set; } = Make("window", TextAnchor.UpperCenter, 6, top: 20);
        public GUIStyle horizontalSlider { get; set; } = Make("horizontalslider", TextAnchor.UpperLeft, 0);
        public GUIStyle horizontalSliderThumb { get; set; } = Make("horizontalsliderthumb", TextAnchor.UpperLeft, 0);
        public GUIStyle verticalSlider { get; set; } = Make("verticalslider", TextAnchor.UpperLeft, 0);
        public GUIStyle verticalSliderThumb { get; set; } = Make("verticalsliderthumb", TextAnchor.UpperLeft, 0);
        public GUIStyle horizontalScrollbar { get; set; } = Make("horizontalscrollbar", TextAnchor.UpperLeft, 0);
        public GUIStyle verticalScrollbar { get; set; } = Make("verticalscrollbar", TextAnchor.UpperLeft, 0);
        public GUIStyle scrollView { get; set; } = Make("scrollview", TextAnchor.UpperLeft, 0);
        public GUIStyle[] customStyles { get; set; } = new GUIStyle[0];

        static GUIStyle Make(string name, TextAnchor a, int pad, int left = -1, int top = -1, bool wrap = false) => new GUIStyle
        {
            name = name, alignment = a, wordWrap = wrap,
            padding = new RectOffset(left >= 0 ? left : pad, pad, top >= 0 ? top : pad, pad),
            margin = new RectOffset(4, 4, 2, 2)
        };

        internal GUIStyle Find(string name)
        {
            foreach (var s in new[] { box, button, toggle, label, textField, textArea, window, horizontalSlider, horizontalSliderThumb,
                verticalSlider, verticalSliderThumb, horizontalScrollbar, verticalScrollbar, scrollView }.Concat(customStyles))
                if (string.Equals(s?.name, name, StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }
    }

    /// <summary>One control drawn in the last Repaint, in screen coordinates.</summary>
    public sealed class DrawnControl
    {
        public string Kind, Text;
        public Rect Rect;
        public bool Enabled;
        public override string ToString() =>
            Kind + " \"" + Text + "\" " + (int)Rect.x + "," + (int)Rect.y + " " + (int)Rect.width + "x" + (int)Rect.height + (Enabled ? "" : " (disabled)");
    }

    /// <summary>The record of the last full Repaint.</summary>
    public static class GUIRecord
    {
        static List<DrawnControl> building = new List<DrawnControl>();
        public static List<DrawnControl> Last { get; private set; } = new List<DrawnControl>();
        internal static bool Recording;
        internal static void Begin() { building = new List<DrawnControl>(); Recording = true; }
        internal static void End() { Last = building; Recording = false; }
        internal static void Add(string kind, string text, Rect local)
        {
            if (!Recording || Event.current == null || Event.current.type != EventType.Repaint) return;
            Rect s = GUIClip.RectToScreen(local);
            if (!GUIClip.Visible(s)) return;
            building.Add(new DrawnControl { Kind = kind, Text = GUIStyle.Shown(text ?? ""), Rect = s, Enabled = GUI.enabled });
        }
    }

    /// <summary>Groups, scroll views and windows shift and clip what they hold; the GUI matrix maps it onto the screen.</summary>
    internal static class GUIClip
    {
        struct Clip { public Vector2 offset; public Rect clip; }
        static readonly Stack<Clip> stack = new Stack<Clip>();
        static Vector2 Offset => stack.Count > 0 ? stack.Peek().offset : Vector2.zero;

        internal static void Reset() => stack.Clear();
        internal static void Push(Rect r, Vector2 scroll)
        {
            Vector2 o = Offset + r.position;
            Rect screen = RectToScreen(r);
            if (stack.Count > 0)
            {
                Rect p = stack.Peek().clip;
                screen = Rect.MinMaxRect(Math.Max(p.xMin, screen.xMin), Math.Max(p.yMin, screen.yMin), Math.Min(p.xMax, screen.xMax), Math.Min(p.yMax, screen.yMax));
            }
            stack.Push(new Clip { offset = o - scroll, clip = screen });
        }
        internal static void Pop() { if (stack.Count > 0) stack.Pop(); }
        internal static bool Visible(Rect screen)
        {
            if (stack.Count == 0) return true;
            return screen.Overlaps(stack.Peek().clip) || screen.width <= 0 || screen.height <= 0;
        }
        internal static bool Inside(Vector2 screenPoint) => stack.Count == 0 || stack.Peek().clip.Contains(screenPoint);
        internal static Vector2 ToScreen(Vector2 local) => GUI.matrix.MultiplyPoint3x4(local + Offset);
        // The GUI matrix's inverse, worked out again only when the matrix changes: controls read the pointer's
        // local position one after another.
        static Matrix4x4 invertedFrom = Matrix4x4.identity, inverted = Matrix4x4.identity;
        internal static Vector2 ToLocal(Vector2 screen)
        {
            if (GUI.matrix != invertedFrom) { invertedFrom = GUI.matrix; inverted = invertedFrom.inverse; }
            return (Vector2)inverted.MultiplyPoint3x4(screen) - Offset;
        }
        internal static Rect RectToScreen(Rect r)
        {
            Vector2 a = ToScreen(r.min), b = ToScreen(r.max);
            return Rect.MinMaxRect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Max(a.x, b.x), Math.Max(a.y, b.y));
        }
    }

    public static partial class GUI
    {
        public delegate void WindowFunction(int id);
        static GUISkin defaultSkin;
        static GUISkin currentSkin;
        public static GUISkin skin { get => currentSkin ?? (defaultSkin ?? (defaultSkin = new GUISkin { name = "Builtin" })); set => currentSkin = value; }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static string tooltip { get; set; } = "";
        internal static string nextTooltip = "";
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        internal static bool Over(Rect r)
        {
            var e = Event.current;
            return e != null && r.Contains(e.mousePosition) && GUIClip.Inside(e.screenPosition);
        }

        static void Tip(GUIContent c, Rect r)
        {
            if (c != null && !string.IsNullOrEmpty(c.tooltip) && Event.current.type == EventType.Repaint && Over(r)) nextTooltip = c.tooltip;
        }

        // ---- drawing only ----
        public static void Label(Rect r, string text) => Label(r, new GUIContent(text), skin.label);
        public static void Label(Rect r, string text, GUIStyle style) => Label(r, new GUIContent(text), style);
        public static void Label(Rect r, GUIContent c) => Label(r, c, skin.label);
        public static void Label(Rect r, Texture t) => DrawTexture(r, t);
        public static void Label(Rect r, GUIContent c, GUIStyle style) { Tip(c, r); GUIRecord.Add("label", c?.text, r); }
        public static void Box(Rect r, string text) => Box(r, new GUIContent(text), skin.box);
        public static void Box(Rect r, string text, GUIStyle style) => Box(r, new GUIContent(text), style);
        /// <summary>
        /// A box with no text leaves no record and nothing is drawn, while Unity draws the box's
        /// background even when it is empty.
        /// </summary>
        public static void Box(Rect r, GUIContent c, GUIStyle style) { Tip(c, r); if (!string.IsNullOrEmpty(c?.text)) GUIRecord.Add("box", c.text, r); }
        public static void DrawTexture(Rect r, Texture t) => DrawTexture(r, t, ScaleMode.StretchToFill, true);
        public static void DrawTexture(Rect r, Texture t, ScaleMode m) => DrawTexture(r, t, m, true);
        public static void DrawTexture(Rect r, Texture t, ScaleMode m, bool alphaBlend) => DrawTexture(r, t, m, alphaBlend, 0);
        public static void DrawTexture(Rect r, Texture t, ScaleMode m, bool alphaBlend, float aspect)
        {
            // A texture is recorded by its name only, and only when it has one and the rect has
            // area; the scale mode, blending and aspect are ignored, while Unity draws any texture
            // it is given.
            if (t != null && t.name.Length > 0 && r.width > 0 && r.height > 0) GUIRecord.Add("texture", t.name, r);
        }
        /// <summary>
        /// The texture coordinates are ignored, so this records the same entry as DrawTexture,
        /// while Unity draws only the part of the texture that uv selects.
        /// </summary>
        public static void DrawTextureWithTexCoords(Rect r, Texture t, Rect uv) => DrawTexture(r, t);
        public static void DrawTextureWithTexCoords(Rect r, Texture t, Rect uv, bool alphaBlend) => DrawTexture(r, t);

        // ---- controls ----
        public static bool Button(Rect r, string text) => Button(r, new GUIContent(text), skin.button);
        public static bool Button(Rect r, string text, GUIStyle style) => Button(r, new GUIContent(text), style);
        public static bool Button(Rect r, GUIContent c) => Button(r, c, skin.button);
        public static bool Button(Rect r, Texture t) => Button(r, new GUIContent(t), skin.button);
        public static bool Button(Rect r, Texture t, GUIStyle style) => Button(r, new GUIContent(t), style);
        public static bool Button(Rect r, GUIContent c, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            Tip(c, r);
            return Clickable(id, r, "button", c?.text);
        }

        internal static bool Clickable(int id, Rect r, string kind, string text)
        {
            var e = Event.current;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && Over(r)) { GUIUtility.hotControl = id; e.Use(); }
                    return false;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                        if (Over(r)) { changed = true; return true; }
                    }
                    return false;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    return false;
                case EventType.Repaint:
                    GUIRecord.Add(kind, text, r);
                    return false;
            }
            return false;
        }

        public static bool Toggle(Rect r, bool value, string text) => Toggle(r, value, new GUIContent(text), skin.toggle);
        public static bool Toggle(Rect r, bool value, string text, GUIStyle style) => Toggle(r, value, new GUIContent(text), style);
        public static bool Toggle(Rect r, bool value, GUIContent c) => Toggle(r, value, c, skin.toggle);
        public static bool Toggle(Rect r, bool value, GUIContent c, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            Tip(c, r);
            return Clickable(id, r, value ? "toggle[x]" : "toggle[ ]", c?.text) ? !value : value;
        }

        public static int Toolbar(Rect r, int selected, string[] texts) => SelectionGrid(r, selected, texts, texts.Length);
        public static int SelectionGrid(Rect r, int selected, string[] texts, int xCount) =>
            SelectionGrid(r, selected, texts.Select(t => new GUIContent(t)).ToArray(), xCount);
        public static int SelectionGrid(Rect r, int selected, GUIContent[] items, int xCount)
        {
            int n = items.Length;
            if (n == 0) return selected;
            xCount = Math.Max(1, xCount);
            int rows = (n + xCount - 1) / xCount;
            float w = r.width / xCount, h = r.height / rows;
            int result = selected;
            for (int i = 0; i < n; i++)
            {
                var cell = new Rect(r.x + (i % xCount) * w, r.y + (i / xCount) * h, w, h);
                int id = GUIUtility.GetControlID(FocusType.Passive);
                Tip(items[i], cell);
                if (Clickable(id, cell, i == selected ? "selected" : "button", items[i].text)) result = i;
            }
            return result;
        }

        public static float HorizontalSlider(Rect r, float value, float left, float right) =>
            HorizontalSlider(r, value, left, right, skin.horizontalSlider, skin.horizontalSliderThumb);
        /// <summary>
        /// Both styles are ignored: there is no thumb size or step, and a press or drag reads the
        /// value straight from the pointer's x across the whole width; a Repaint records the value
        /// with up to three decimals instead of drawing a track.
        /// </summary>
        public static float HorizontalSlider(Rect r, float value, float left, float right, GUIStyle slider, GUIStyle thumb)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            var e = Event.current;
            float At() => left + (right - left) * Mathf.Clamp01((e.mousePosition.x - r.x) / Math.Max(1f, r.width));
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && Over(r)) { GUIUtility.hotControl = id; e.Use(); changed = true; return At(); }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) { e.Use(); changed = true; return At(); }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
                case EventType.Repaint:
                    GUIRecord.Add("slider", value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), r);
                    break;
            }
            return value;
        }

        // ---- text ----
        static string pendingName;
        static readonly Dictionary<int, string> names = new Dictionary<int, string>();
        internal static string focusRequest;
        // Focus given by name selects a one-line field's whole text, as the engine's text editor does
        // on focus (a click puts the caret instead), so the first typed key replaces it.
        static int selectedAll;
        public static void SetNextControlName(string name) => pendingName = name;
        public static string GetNameOfFocusedControl() =>
            GUIUtility.keyboardControl != 0 && names.TryGetValue(GUIUtility.keyboardControl, out var n) ? n : "";
        public static void FocusControl(string name)
        {
            var hit = names.FirstOrDefault(kv => kv.Value == name);
            if (hit.Key != 0) GUIUtility.keyboardControl = selectedAll = hit.Key;
            else if (string.IsNullOrEmpty(name)) GUIUtility.keyboardControl = 0;
            else focusRequest = name;
        }
        internal static int NamedControlId(FocusType f)
        {
            int id = GUIUtility.GetControlID(f);
            if (pendingName != null)
            {
                foreach (var k in names.Where(kv => kv.Value == pendingName && kv.Key != id).Select(kv => kv.Key).ToList()) names.Remove(k);
                names[id] = pendingName;
                if (focusRequest == pendingName) { GUIUtility.keyboardControl = selectedAll = id; focusRequest = null; }
                pendingName = null;
            }
            return id;
        }

        public static string TextField(Rect r, string text) => TextField(r, text, -1, skin.textField);
        public static string TextField(Rect r, string text, int maxLength) => TextField(r, text, maxLength, skin.textField);
        public static string TextField(Rect r, string text, GUIStyle style) => TextField(r, text, -1, style);
        /// <summary>
        /// The style is ignored; an empty name with maxLength -1 means no limit, and a character
        /// past maxLength is dropped but still marks the event used.
        /// </summary>
        public static string TextField(Rect r, string text, int maxLength, GUIStyle style) => Typed(r, text, maxLength, false, "field");
        public static string TextArea(Rect r, string text) => TextArea(r, text, -1, skin.textArea);
        public static string TextArea(Rect r, string text, int maxLength, GUIStyle style) => Typed(r, text, maxLength, true, "textarea");

        static string Typed(Rect r, string text, int maxLength, bool multiline, string kind)
        {
            text = text ?? "";
            int id = NamedControlId(FocusType.Keyboard);
            var e = Event.current;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && Over(r)) { GUIUtility.keyboardControl = id; GUIUtility.hotControl = id; selectedAll = 0; e.Use(); }
                    else if (GUIUtility.keyboardControl == id && e.type == EventType.MouseDown) GUIUtility.keyboardControl = 0;
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
                case EventType.KeyDown:
                    if (GUIUtility.keyboardControl != id || !enabled) break;
                    string before = text;
                    bool all = selectedAll == id && !multiline;
                    // There is no caret or selection range: typing appends at the end, Backspace
                    // removes the last character, and Delete, arrows, copy and paste change
                    // nothing unless the whole text was selected by FocusControl; Unity's text
                    // editor supports all of these.
                    if (e.keyCode == KeyCode.Backspace) { text = all ? "" : text.Length > 0 ? text.Substring(0, text.Length - 1) : text; selectedAll = 0; e.Use(); }
                    else if (e.keyCode == KeyCode.Delete) { if (all) text = ""; selectedAll = 0; e.Use(); }
                    else if ((e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) && !multiline) { }
                    else if (e.keyCode == KeyCode.Escape) { }
                    else if ((e.control || e.command) && e.keyCode != KeyCode.None) { }
                    else if (e.character != '\0' && (e.character != '\n' || multiline))
                    {
                        if (all) text = "";
                        selectedAll = 0;
                        if (maxLength < 0 || text.Length < maxLength) text += e.character;
                        e.Use();
                    }
                    else if (e.character == '\0' && e.keyCode != KeyCode.None && !e.control) e.Use();
                    if (text != before) changed = true;
                    break;
                case EventType.Repaint:
                    GUIRecord.Add(GUIUtility.keyboardControl == id ? kind + "*" : kind, text, r);
                    break;
            }
            return text;
        }

        // ---- containers ----
        public static void BeginGroup(Rect r) { GUIClip.Push(r, Vector2.zero); GUILayout.PushArea(new Rect(0, 0, r.width, r.height)); }
        /// <summary>
        /// The style is ignored, so the group draws nothing of its own, while Unity draws the style
        /// around the group.
        /// </summary>
        public static void BeginGroup(Rect r, GUIStyle style) => BeginGroup(r);
        public static void EndGroup() { GUILayout.PopArea(); GUIClip.Pop(); }

        public static Vector2 BeginScrollView(Rect position, Vector2 scroll, Rect view) =>
            BeginScrollView(position, scroll, view, false, false, skin.horizontalScrollbar, skin.verticalScrollbar);
        public static Vector2 BeginScrollView(Rect position, Vector2 scroll, Rect view, bool alwaysH, bool alwaysV) =>
            BeginScrollView(position, scroll, view, alwaysH, alwaysV, skin.horizontalScrollbar, skin.verticalScrollbar);
        /// <summary>
        /// No scrollbars are drawn or can be dragged, and alwaysH, alwaysV and both bar styles are
        /// ignored; only the wheel moves the view, and only vertically, while Unity draws and
        /// handles both scrollbars.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scroll, Rect view, bool alwaysH, bool alwaysV, GUIStyle h, GUIStyle v)
        {
            GUIUtility.GetControlID(FocusType.Passive);
            var e = Event.current;
            float maxX = Math.Max(0, view.width - position.width), maxY = Math.Max(0, view.height - position.height);
            if (e.type == EventType.ScrollWheel && Over(position) && (maxY > 0 || maxX > 0))
            {
                scroll.y += e.delta.y * 20f;
                e.Use();
            }
            scroll.x = Mathf.Clamp(scroll.x, 0, maxX);
            scroll.y = Mathf.Clamp(scroll.y, 0, maxY);
            GUIClip.Push(position, scroll - view.position);
            GUILayout.PushArea(new Rect(view.x, view.y, view.width, view.height));
            return scroll;
        }
        public static void EndScrollView() => EndScrollView(true);
        /// <summary>
        /// The handleScrollWheel flag is ignored, because the wheel is already handled in
        /// BeginScrollView.
        /// </summary>
        public static void EndScrollView(bool handleScrollWheel) { GUILayout.PopArea(); GUIClip.Pop(); }

        // ---- windows ----
        static readonly Dictionary<int, Vector2> windowMoves = new Dictionary<int, Vector2>();
        static int dragWindow = -1;
        static int currentWindow = -1;
        static Rect currentWindowRect;

        public static Rect Window(int id, Rect r, WindowFunction func, string title) => Window(id, r, func, new GUIContent(title), skin.window);
        public static Rect Window(int id, Rect r, WindowFunction func, string title, GUIStyle style) => Window(id, r, func, new GUIContent(title), style);
        public static Rect Window(int id, Rect r, WindowFunction func, GUIContent title) => Window(id, r, func, title, skin.window);
        /// <summary>
        /// The window style is ignored, and the window function runs at once inside this call, with
        /// no ordering or focus between windows, while Unity calls window functions separately from
        /// the code that declares them and keeps windows in a focus order.
        /// </summary>
        public static Rect Window(int id, Rect r, WindowFunction func, GUIContent title, GUIStyle style) => RunWindow(id, r, func, title?.text, false);

        internal static Rect RunWindow(int id, Rect r, WindowFunction func, string title, bool layout)
        {
            // A drag's movement is stored by DragWindow and added to the rect the next time this
            // window is run, then forgotten, so the caller must keep the returned rect for the
            // move to last.
            if (windowMoves.TryGetValue(id, out var move)) { r.position += move; windowMoves.Remove(id); }
            GUIRecord.Add("window", title, r);
            int outer = currentWindow;
            Rect outerRect = currentWindowRect;
            currentWindow = id;
            currentWindowRect = r;
            GUIClip.Push(r, Vector2.zero);
            if (layout) GUILayout.PushArea(new Rect(6, 20, r.width - 12, r.height - 26));
            else GUILayout.PushArea(new Rect(0, 0, r.width, r.height));
            try { func?.Invoke(id); }
            finally
            {
                GUILayout.PopArea();
                GUIClip.Pop();
                currentWindow = outer;
                currentWindowRect = outerRect;
            }
            var e = Event.current;
            // A press anywhere inside the window is used up after its function runs, so behaviours
            // that get input later do not see it.
            if (e.type == EventType.MouseDown && enabled && r.Contains(e.mousePosition) && GUIClip.Inside(e.screenPosition)) e.Use();
            return r;
        }

        public static void DragWindow() => DragWindow(new Rect(0, 0, 10000, 10000));
        public static void DragWindow(Rect area)
        {
            if (currentWindow < 0) return;
            var e = Event.current;
            int id = GUIUtility.GetControlID(FocusType.Passive);
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (Over(area)) { GUIUtility.hotControl = id; dragWindow = currentWindow; e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id && dragWindow == currentWindow)
                    {
                        windowMoves[currentWindow] = (windowMoves.TryGetValue(currentWindow, out var m) ? m : Vector2.zero) + e.delta;
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; dragWindow = -1; e.Use(); }
                    break;
            }
        }

        internal static void ResetState()
        {
            color = Color.white; backgroundColor = Color.white; contentColor = Color.white;
            enabled = true; matrix = Matrix4x4.identity; pendingName = null; currentSkin = null;
            GUIClip.Reset();
        }
    }

    public static class GUIUtility
    {
        internal static int nextId;
        internal static int idBase;
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
        /// <summary>
        /// The hint and focus type are ignored: ids simply count up from a base that GUIPass sets
        /// per behaviour for each pass, so the same controls in the same order get the same ids,
        /// pass after pass.
        /// </summary>
        public static int GetControlID(FocusType focus) => idBase + (++nextId);
        public static int GetControlID(int hint, FocusType focus) => GetControlID(focus);
        public static Vector2 GUIToScreenPoint(Vector2 p) => GUIClip.ToScreen(p);
        public static void RotateAroundPivot(float angle, Vector2 pivot)
        {
            Vector2 s = GUIClip.ToScreen(pivot);
            GUI.matrix = Matrix4x4.Translate(s) * Matrix4x4.Rotate(Quaternion.Euler(0, 0, angle)) * Matrix4x4.Translate(-(Vector3)s) * GUI.matrix;
        }
    }

    public sealed class GUILayoutOption
    {
        internal enum Kind { Width, Height }
        internal readonly Kind kind;
        internal readonly float value;
        internal GUILayoutOption(Kind k, float v) { kind = k; value = v; }
    }

    /// <summary>A plain layout: a vertical group stacks full-width rows, a horizontal group places items left to right.</summary>
    public static class GUILayout
    {
        sealed class Group
        {
            public Rect area;
            public bool horizontal;
            public float cursor;      // y in a vertical group, x in a horizontal one
            public float extent;      // tallest item in a horizontal group, widest in a vertical one
        }
        static readonly Stack<Group> groups = new Stack<Group>();
        static Group Top
        {
            get
            {
                if (groups.Count == 0) groups.Push(new Group { area = new Rect(0, 0, Screen.width, Screen.height) });
                return groups.Peek();
            }
        }
        const float Spacing = 4f;

        internal static void Reset() => groups.Clear();
        internal static void PushArea(Rect r) => groups.Push(new Group { area = r });
        internal static void PopArea() { if (groups.Count > 0) groups.Pop(); }

        static float? Opt(GUILayoutOption[] o, GUILayoutOption.Kind k)
        {
            if (o == null) return null;
            foreach (var x in o) if (x.kind == k) return x.value;
            return null;
        }

        /// <summary>
        /// Each call places its rectangle at once from the running cursor, in every event type;
        /// Unity instead collects sizes in the Layout event and hands out rects in the events after
        /// it, so stretching, flexible space and widths shared across a row are not solved here.
        /// </summary>
        internal static Rect Next(float w, float h, GUILayoutOption[] options, bool stretchWidth)
        {
            var g = Top;
            float fw = Opt(options, GUILayoutOption.Kind.Width) ?? -1, fh = Opt(options, GUILayoutOption.Kind.Height) ?? -1;
            if (fh >= 0) h = fh;
            h = Math.Max(h, 0);
            Rect r;
            if (g.horizontal)
            {
                float width = fw >= 0 ? fw : Math.Max(0, w);
                r = new Rect(g.area.x + g.cursor, g.area.y, width, h);
                g.cursor += width + Spacing;
                g.extent = Math.Max(g.extent, h);
            }
            else
            {
                float width = fw >= 0 ? fw : stretchWidth ? g.area.width : Math.Max(0, w);
                // A vertical group gives a stretching item the group's full width, and other items
                // their own width, with 4 pixels of spacing after each row.
                r = new Rect(g.area.x, g.area.y + g.cursor, Math.Min(width, Math.Max(width, 0)), h);
                g.cursor += h + Spacing;
                g.extent = Math.Max(g.extent, width);
            }
            return r;
        }

        public static GUILayoutOption Width(float w) => new GUILayoutOption(GUILayoutOption.Kind.Width, w);
        public static GUILayoutOption Height(float h) => new GUILayoutOption(GUILayoutOption.Kind.Height, h);

        public static void BeginArea(Rect r) { GUIClip.Push(r, Vector2.zero); PushArea(new Rect(0, 0, r.width, r.height)); }
        public static void BeginArea(Rect r, GUIStyle style) => BeginArea(r);
        public static void EndArea() { PopArea(); GUIClip.Pop(); }

        public static void BeginHorizontal(params GUILayoutOption[] options) => BeginHorizontal(GUIStyle.none, options);
        /// <summary>
        /// The style is ignored, and with no Height option the row's height becomes its tallest
        /// item, which EndHorizontal adds to the parent's cursor.
        /// </summary>
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options)
        {
            var g = Top;
            float h = Opt(options, GUILayoutOption.Kind.Height) ?? 0;
            Rect r = g.horizontal ? new Rect(g.area.x + g.cursor, g.area.y, g.area.width - g.cursor, g.area.height)
                                  : new Rect(g.area.x, g.area.y + g.cursor, g.area.width, Math.Max(0, g.area.height - g.cursor));
            groups.Push(new Group { area = r, horizontal = true, extent = h });
        }
        public static void EndHorizontal()
        {
            if (groups.Count < 2) return;
            var g = groups.Pop();
            var p = Top;
            if (p.horizontal) { p.cursor += g.cursor; p.extent = Math.Max(p.extent, g.extent); }
            else { p.cursor += g.extent + Spacing; p.extent = Math.Max(p.extent, g.cursor); }
        }

        static readonly Dictionary<int, float> scrollHeights = new Dictionary<int, float>();
        static readonly Stack<(int id, Group inner, Rect view)> scrolls = new Stack<(int, Group, Rect)>();
        public static Vector2 BeginScrollView(Vector2 scroll, params GUILayoutOption[] options) => BeginScrollView(scroll, GUIStyle.none, options);
        public static Vector2 BeginScrollView(Vector2 scroll, GUIStyle style, params GUILayoutOption[] options)
        {
            var g = Top;
            // With no Height option the view takes the rest of the group's height, at least 40
            // pixels; its content height comes from the cursor recorded at the previous
            // EndScrollView, so the first pass allows no scrolling, and 16 pixels are left for a
            // bar that is never drawn.
            float height = Opt(options, GUILayoutOption.Kind.Height) ?? Math.Max(40, g.area.height - (g.horizontal ? 0 : g.cursor));
            Rect view = Next(g.area.width, height, options, true);
            int id = GUIUtility.GetControlID(FocusType.Passive);
            float content = scrollHeights.TryGetValue(id, out var ch) ? ch : view.height;
            var e = Event.current;
            if (e.type == EventType.ScrollWheel && GUI.Over(view)) { scroll.y += e.delta.y * 20f; e.Use(); }
            scroll.y = Mathf.Clamp(scroll.y, 0, Math.Max(0, content - view.height));
            // Horizontal scrolling is always reset to 0 in this layout scroll view.
            scroll.x = 0;
            GUIClip.Push(view, scroll);
            var inner = new Group { area = new Rect(0, 0, view.width - 16, 100000) };
            groups.Push(inner);
            scrolls.Push((id, inner, view));
            return scroll;
        }
        public static void EndScrollView()
        {
            if (scrolls.Count == 0) return;
            var (id, inner, view) = scrolls.Pop();
            scrollHeights[id] = inner.cursor;
            PopArea();
            GUIClip.Pop();
        }

        public static void Space(float px)
        {
            var g = Top;
            g.cursor += px;
        }

        public static void Label(string text, params GUILayoutOption[] o) => Label(new GUIContent(text), GUI.skin.label, o);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] o) => Label(new GUIContent(text), style, o);
        public static void Label(GUIContent c, params GUILayoutOption[] o) => Label(c, GUI.skin.label, o);
        public static void Label(Texture t, params GUILayoutOption[] o) { var r = Next(t.width, t.height, o, false); GUI.DrawTexture(r, t); }
        public static void Label(GUIContent c, GUIStyle style, params GUILayoutOption[] o)
        {
            style = style ?? GUI.skin.label;
            var size = style.CalcSize(c);
            // Wrapped labels in a vertical group are measured against the group's width; in a
            // horizontal group they take one line per paragraph.
            float h = style.wordWrap && !Top.horizontal ? style.CalcHeight(c, Top.area.width) : size.y;
            GUI.Label(Next(size.x, h, o, false), c, style);
        }
        public static void Box(string text, params GUILayoutOption[] o) => Box(new GUIContent(text), GUI.skin.box, o);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] o) => Box(new GUIContent(text), style, o);
        public static void Box(GUIContent c, GUIStyle style, params GUILayoutOption[] o) { var s = (style ?? GUI.skin.box).CalcSize(c); GUI.Box(Next(s.x, s.y, o, true), c, style); }

        public static bool Button(string text, params GUILayoutOption[] o) => Button(new GUIContent(text), GUI.skin.button, o);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] o) => Button(new GUIContent(text), style, o);
        public static bool Button(GUIContent c, params GUILayoutOption[] o) => Button(c, GUI.skin.button, o);
        public static bool Button(Texture t, params GUILayoutOption[] o) => Button(new GUIContent(t), GUI.skin.button, o);
        public static bool Button(GUIContent c, GUIStyle style, params GUILayoutOption[] o)
        {
            style = style ?? GUI.skin.button;
            var s = style.CalcSize(c);
            // Buttons are at least 21 pixels tall and stretch across a vertical group; sizes come
            // from fixed-width character counts, not from the font.
            return GUI.Button(Next(s.x, Math.Max(s.y, 21), o, true), c, style);
        }

        public static bool Toggle(bool v, string text, params GUILayoutOption[] o) => Toggle(v, new GUIContent(text), GUI.skin.toggle, o);
        public static bool Toggle(bool v, string text, GUIStyle style, params GUILayoutOption[] o) => Toggle(v, new GUIContent(text), style, o);
        public static bool Toggle(bool v, GUIContent c, params GUILayoutOption[] o) => Toggle(v, c, GUI.skin.toggle, o);
        public static bool Toggle(bool v, GUIContent c, GUIStyle style, params GUILayoutOption[] o)
        {
            style = style ?? GUI.skin.toggle;
            var s = style.CalcSize(c);
            return GUI.Toggle(Next(s.x + 16, Math.Max(s.y, 18), o, false), v, c, style);
        }

        public static string TextField(string text, params GUILayoutOption[] o) => TextField(text, -1, GUI.skin.textField, o);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] o) => TextField(text, maxLength, GUI.skin.textField, o);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] o) => TextField(text, -1, style, o);
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] o)
        {
            var s = (style ?? GUI.skin.textField).CalcSize(new GUIContent(text));
            return GUI.TextField(Next(Math.Max(s.x, 60), Math.Max(s.y, 21), o, true), text, maxLength, style);
        }
        public static string TextArea(string text, params GUILayoutOption[] o)
        {
            var s = GUI.skin.textArea.CalcSize(new GUIContent(text));
            return GUI.TextArea(Next(Math.Max(s.x, 60), Math.Max(s.y, 42), o, true), text, -1, GUI.skin.textArea);
        }

        public static float HorizontalSlider(float v, float left, float right, params GUILayoutOption[] o) =>
            GUI.HorizontalSlider(Next(100, 16, o, true), v, left, right);

        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] o) =>
            GUI.Toolbar(Next(texts.Length * 60, 24, o, true), selected, texts);
        public static int Toolbar(int selected, GUIContent[] items, params GUILayoutOption[] o) =>
            GUI.SelectionGrid(Next(items.Length * 60, 24, o, true), selected, items, items.Length);
        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] o) =>
            SelectionGrid(selected, texts.Select(t => new GUIContent(t)).ToArray(), xCount, o);
        public static int SelectionGrid(int selected, GUIContent[] items, int xCount, params GUILayoutOption[] o)
        {
            int rows = (items.Length + Math.Max(1, xCount) - 1) / Math.Max(1, xCount);
            return GUI.SelectionGrid(Next(xCount * 60, rows * 24, o, true), selected, items, xCount);
        }

        /// <summary>
        /// The layout options and the style are ignored; layout windows place their content 6
        /// pixels in from the sides and 20 from the top.
        /// </summary>
        public static Rect Window(int id, Rect r, GUI.WindowFunction func, string title, params GUILayoutOption[] o) =>
            GUI.RunWindow(id, r, func, title, true);
        public static Rect Window(int id, Rect r, GUI.WindowFunction func, string title, GUIStyle style, params GUILayoutOption[] o) =>
            GUI.RunWindow(id, r, func, title, true);
        public static Rect Window(int id, Rect r, GUI.WindowFunction func, GUIContent title, params GUILayoutOption[] o) =>
            GUI.RunWindow(id, r, func, title?.text, true);
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height) => GUILayout.Next(width, height, null, true);
        public static Rect GetRect(float width, float height, params GUILayoutOption[] o) => GUILayout.Next(width, height, o, true);
        /// <summary>
        /// The style is ignored, so the rect has exactly the width and height asked for.
        /// </summary>
        public static Rect GetRect(float width, float height, GUIStyle style, params GUILayoutOption[] o) => GUILayout.Next(width, height, o, true);
        public static Rect GetRect(GUIContent c, GUIStyle style, params GUILayoutOption[] o) { var s = style.CalcSize(c); return GUILayout.Next(s.x, s.y, o, true); }
    }

    /// <summary>The GUI passes of one frame: each queued input event goes to every OnGUI (after a Layout pass),
    /// then a Layout and a Repaint pass run, and the Repaint is recorded.</summary>
    public static class GUIPass
    {
        static readonly Queue<Event> queue = new Queue<Event>();
        public static void Queue(Event e) => queue.Enqueue(e);
        public static int Pending => queue.Count;

        /// <summary>A mouse event at a screen point (top-left origin), as the engine makes it from the pointer.</summary>
        public static Event Mouse(EventType type, Vector2 screen, int button, Vector2 delta) => new Event
        {
            type = type, rawType = type, screenPosition = screen, button = button, delta = delta,
            clickCount = ClickCount(type, screen, button), modifiers = HeldModifiers()
        };

        static int clicks, lastButton = -1;
        static float lastPress = -1f;
        static Vector2 lastAt;

        /// <summary>A press within half a second of the last one (on the frames' clock), on the same spot with the
        /// same button, counts on from it, as the engine counts double clicks; a release carries the count of its press.</summary>
        static int ClickCount(EventType type, Vector2 at, int button)
        {
            if (type == EventType.MouseUp) return Math.Max(1, clicks);
            if (type != EventType.MouseDown) return 0;
            float now = Time.unscaledTime;
            // Double clicks are counted from the frames' unscaled clock with a fixed half-second
            // window and a 4-pixel radius, not from the system's double-click setting. For
            // example, presses at 1.0 s and 1.3 s give counts 1 and 2, and a third press at 1.9 s
            // starts again at 1.
            clicks = button == lastButton && now - lastPress < 0.5f && (at - lastAt).magnitude < 4f ? clicks + 1 : 1;
            lastPress = now; lastAt = at; lastButton = button;
            return clicks;
        }
        /// <summary>A key event; typed text comes as key events carrying a character.</summary>
        public static Event Key(EventType type, KeyCode key, char character, EventModifiers modifiers) => new Event
        {
            type = type, rawType = type, keyCode = key, character = character, modifiers = modifiers,
            screenPosition = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y)
        };

        static EventModifiers HeldModifiers()
        {
            var m = EventModifiers.None;
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) m |= EventModifiers.Shift;
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) m |= EventModifiers.Control;
            if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) m |= EventModifiers.Alt;
            if (Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand)) m |= EventModifiers.Command;
            return m;
        }

        /// <summary>Each behaviour's GUI.depth as its last OnGUI left it: lower depths are drawn later (on top) and
        /// get input events first.</summary>
        static readonly Dictionary<MonoBehaviour, int> depths = new Dictionary<MonoBehaviour, int>();

        internal static void Run(List<MonoBehaviour> behaviours)
        {
            foreach (var gone in depths.Keys.Where(b => !b).ToList()) depths.Remove(gone);
            // Drawing order: deepest first, then oldest first; input goes the other way round.
            var drawing = behaviours.OrderByDescending(b => depths.TryGetValue(b, out var d) ? d : 0)
                .ThenByDescending(b => b.GetInstanceID()).ToList();
            var input = Enumerable.Reverse(drawing).ToList();
            while (queue.Count > 0)
            {
                var e = queue.Dequeue();
                var before = Event.Make(EventType.Layout);
                before.modifiers = e.modifiers;
                // Each queued event is preceded by its own Layout pass at the event's pointer
                // position, and input passes visit behaviours in reverse drawing order.
                Pass(input, before, e.screenPosition);
                Pass(input, e, e.screenPosition);
            }
            var mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            var layout = Event.Make(EventType.Layout);
            layout.modifiers = HeldModifiers();
            Pass(drawing, layout, mouse);
            GUI.nextTooltip = "";
            GUIRecord.Begin();
            var repaint = Event.Make(EventType.Repaint);
            repaint.modifiers = HeldModifiers();
            try { Pass(drawing, repaint, mouse); }
            finally { GUIRecord.End(); }
        }

        static void Pass(List<MonoBehaviour> behaviours, Event e, Vector2 screenMouse)
        {
            GUI.matrix = Matrix4x4.identity;
            e.screenPosition = screenMouse;
            if (e.type == EventType.Repaint) GUI.tooltip = GUI.nextTooltip;
            foreach (var b in behaviours)
            {
                if (!b || !b.isActiveAndEnabled) continue;
                GUI.ResetState();
                GUILayout.Reset();
                GUIUtility.nextId = 0;
                // Control ids are spread per behaviour from its instance id, so two behaviours
                // never share the same id within one pass.
                GUIUtility.idBase = (b.GetInstanceID() & 0x3fff) * 100000;
                GUI.depth = depths.TryGetValue(b, out var d) ? d : 0;
                Event.current = e;
                // OnGUI is called by name through EngineLoop.Send; an ExitGUIException ends that
                // behaviour's pass quietly, and the behaviour's depth is kept for the next frame's
                // ordering.
                try { EngineLoop.Send(b, "OnGUI"); }
                catch (ExitGUIException) { }
                depths[b] = GUI.depth;
            }
            GUI.ResetState();
            Event.current = null;
        }
    }
}

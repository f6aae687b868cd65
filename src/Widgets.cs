/*
 * Draws immediate-mode controls (buttons, checkboxes, swatches, sliders, number fields, text
 * boxes, tooltips) on an OnGUI overlay, using cached one-pixel and icon textures and cached text
 * styles. Each widget call paints during Repaint and reacts to input during mouse and key events,
 * so the same call runs on every pass. The instance holds state shared by all widgets: the overlay
 * mouse position, popup, modal and clip flags, the current tooltip, the active drag key and the
 * single number field open for typing. Within a pass, widgets are drawn first, then DrawTooltip,
 * and EndFrame comes after every Number call so an open field still being drawn is kept.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LiveryStudio {
// Immediate-mode widgets drawn on a full-screen OnGUI surface, with one shared set of
// hit-testing rules for popups, modals and clipped panels.
internal sealed class Widgets {
    // ---- visual language: built entirely from rectangles and lines ----
    private static readonly Dictionary<int, Texture2D> solids = new Dictionary<int, Texture2D>();
    public static Color C(Rgba c) { return new Color32(c.r, c.g, c.b, c.a); }
    public static Rect R(Box2 b) { return new Rect(b.x, b.y, b.w, b.h); }

    private static Texture2D Solid(Color32 c) {
        // Packs the four channels into one int, so each colour gets exactly one texture; opaque
        // red (255,0,0,255) gives 255 | 255<<24, which is negative but still a unique key.
        int key = c.r | (c.g << 8) | (c.b << 16) | (c.a << 24);
        Texture2D cached;
        // The null check also catches a cached texture that Unity has destroyed, which is then
        // rebuilt.
        if (solids.TryGetValue(key, out cached) && cached != null) return cached;
        cached = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        cached.hideFlags = HideFlags.HideAndDontSave;
        cached.SetPixel(0, 0, c);
        cached.Apply();
        solids[key] = cached;
        return cached;
    }

    // Icons are drawn as antialiased white coverage masks, tinted by the colour they are
    // drawn with.
    private static readonly Dictionary<int, Texture2D> art = new Dictionary<int, Texture2D>();
    private static Texture2D Art(int id, int px) {
        // Icon size is clamped to at most 96, so id*1024+px never collides: icon 3 at 24 px is
        // 3096, and shape ids sit 1000 above icon ids.
        int key = id * 1024 + px;
        Texture2D cached;
        if (art.TryGetValue(key, out cached) && cached != null) return cached;
        // Ids of 1000 and above are shapes, offset by 1000 in DrawShapeIcon.
        float[] coverage = id < 1000 ? IconArt.Render((Icon)id, px) : IconArt.Shape(id - 1000, px);
        cached = new Texture2D(px, px, TextureFormat.RGBA32, false);
        cached.hideFlags = HideFlags.HideAndDontSave;
        cached.filterMode = FilterMode.Bilinear;
        cached.wrapMode = TextureWrapMode.Clamp;
        Color32[] pixels = new Color32[px * px];
        for (int y = 0; y < px; y++) {
            for (int x = 0; x < px; x++) {
                // Coverage rows run top to bottom but texture rows run bottom to top, so each row
                // is flipped.
                pixels[(px - 1 - y) * px + x] = new Color32(255, 255, 255,
                                                            (byte)(coverage[y * px + x] * 255f));
            }
        }
        cached.SetPixels32(pixels);
        cached.Apply();
        art[key] = cached;
        return cached;
    }

    public void DrawIcon(Rect r, Icon icon, Color tint) { DrawArt(r, (int)icon, tint); }
    public void DrawShapeIcon(Rect r, int shape, Color tint) { DrawArt(r, 1000 + shape, tint); }

    private void DrawArt(Rect r, int id, Color tint) {
        // Only Repaint paints; layout and input passes draw nothing.
        if (Event.current.type != EventType.Repaint) return;
        Color was = GUI.color;
        GUI.color = tint;
        // Texture size follows on-screen size: a 20 px rect at PixelScale 1.5 gives a 30 px
        // texture, clamped to 8..96 so each size is cached once.
        GUI.DrawTexture(r, Art(id, Mathf.Clamp(Mathf.RoundToInt(r.width * PixelScale), 8, 96)));
        GUI.color = was;
    }

    // Scales the resolution icons are rendered at to match the real screen.
    public float PixelScale = 1f;

    public static void Fill(Rect r, Color c) {
        if (Event.current.type != EventType.Repaint) return;
        Color was = GUI.color;
        // GUI.color is set to white so the solid texture's own colour shows untinted.
        GUI.color = Color.white;
        GUI.DrawTexture(r, Solid(c));
        GUI.color = was;
    }
    public static void Fill(Rect r, Rgba c) { Fill(r, C(c)); }
    public static void Outline(Rect r, Color c, float w = 1f) {
        // Four strips lie inside the rect's edges, so the outline never grows the rect; corners
        // are painted twice.
        Fill(new Rect(r.x, r.y, r.width, w), c);
        Fill(new Rect(r.x, r.yMax - w, r.width, w), c);
        Fill(new Rect(r.x, r.y, w, r.height), c);
        Fill(new Rect(r.xMax - w, r.y, w, r.height), c);
    }

    // ---- labels ----
    private static readonly Dictionary<int, GUIStyle> styles = new Dictionary<int, GUIStyle>();

    private static GUIStyle Style(int size, bool bold, TextAnchor anchor, bool wrap) {
        // TextAnchor's nine values (0..8) times 4, plus bold 2 and wrap 1, stay below 100, so keys
        // are unique per size: 13 pt bold MiddleCenter is 1300+16+2 = 1318.
        int key = size * 100 + (int)anchor * 4 + (bold ? 2 : 0) + (wrap ? 1 : 0);
        GUIStyle s;
        if (styles.TryGetValue(key, out s)) return s;
        s = new GUIStyle {
            fontSize = size,
            fontStyle = bold ? FontStyle.Bold : FontStyle.Normal,
            alignment = anchor,
            wordWrap = wrap,
            clipping = TextClipping.Clip,     // never overflow the field it is drawn in
            richText = false,
        };
        // The text stays white so GUI.contentColor in Label can tint it to any colour.
        s.normal.textColor = Color.white;
        styles[key] = s;
        return s;
    }

    public static void Label(Rect r, string text, Rgba colour, int size = 13, bool bold = false,
                             TextAnchor anchor = TextAnchor.MiddleLeft, bool wrap = false) {
        Color was = GUI.contentColor;
        GUI.contentColor = C(colour);
        GUI.Label(r, text, Style(size, bold, anchor, wrap));
        GUI.contentColor = was;
    }
    public static void Label(Rect r, string text) { Label(r, text, Theme.Text); }
    public static void Dim(Rect r, string text) { Label(r, text, Theme.Dim); }

    public static float TextWidth(string text, int size = 13, bool bold = false) {
        return Style(size, bold, TextAnchor.MiddleLeft, false)
            .CalcSize(new GUIContent(text)).x;
    }
    public static float TextHeight(string text, float width, int size = 13, bool bold = false) {
        return Style(size, bold, TextAnchor.UpperLeft, true)
            .CalcHeight(new GUIContent(text), width);
    }

    // ---- hit testing: popup, modal and clipping rules ----
    public Vector2 TopMouse;            // mouse in our overlay coordinates
    public Rect Popup;                  // the open color popup's full rect
    public bool PopupOpen;
    public bool Modal;                  // a modal is open
    public bool Overlay;                // the overlay itself is being drawn
    private Rect clip;                  // panel scroll viewport, where widgets are clipped
    private bool clipped;

    public void Clip(Rect visible) { clip = visible; clipped = true; }
    public void Unclip() { clipped = false; }
    private bool Blocked {
        get {
            // Widgets drawn as part of the overlay itself are never blocked; otherwise a modal
            // blocks everything, and an open popup blocks only the area under it.
            if (Overlay) return false;
            if (Modal) return true;
            return PopupOpen && Popup.Contains(TopMouse);
        }
    }
    // Typing is refused whenever a modal or popup is open, wherever the mouse is.
    private bool TextBlocked { get { return !Overlay && (Modal || PopupOpen); } }
    public bool Over(Rect r) {
        // The rect is tested against the current GUI-space mouse, while Popup and the clip rect
        // are tested against TopMouse, so those two must be given in overlay coordinates.
        return r.Contains(Event.current.mousePosition) && !Blocked && (!clipped || clip.Contains(TopMouse));
    }
    public bool Clicked(Rect r, bool enabled = true) {
        Event e = Event.current;
        if (!enabled || Kind(e) != EventType.MouseDown || e.button != 0 || !Over(r)) return false;
        // Using the event stops any later widget in the same pass from also taking this click.
        e.Use();
        return true;
    }

    private string editText = "";

    // ---- tooltips ----
    public string Tip = "";
    private string shownTip = "";
    /// <summary>
    /// Tooltips for Number fields, looked up by the field's key; only fields drawn with a track get
    /// one.
    /// </summary>
    private static readonly Dictionary<string, string> NumberTips =
        new Dictionary<string, string> {
            { "metal", "How metallic the paint looks" }, { "spec", "Strength of the shine" },
            { "gloss", "How sharp the shine is" }, { "objWidth", "Width on the craft" },
            { "objHeight", "Height on the craft" }, { "objAngle", "Turn it round" },
            { "objOpacity", "How solid it is" }, { "cropL", "Trim from the left" },
            { "cropR", "Trim from the right" }, { "cropT", "Trim from the top" },
            { "cropB", "Trim from the bottom" }, { "shapeOutline", "Outline thickness" },
            { "shapeOutlineBar", "Outline thickness" }, { "textOutline", "Outline thickness" },
            { "fontPx", "Sharpness of the lettering" }, { "spacing", "Gap between letters" },
            { "lineSpacing", "Gap between lines" }, { "fillDetail", "How finely Auto splits the surface" },
            { "uiSize", "Scale the whole editor" }, { "brushSize", "Brush width in metres" },
            { "hardness", "Edge softness; lower is softer" }, { "opacity", "How solid the paint is" },
            { "dash", "Length of each dash" }, { "gap", "Space between dashes" },
            { "tolerance", "How different a colour can be and still fill" },
            { "fade", "Opacity at the end of the gradient" }, { "fillOpacity", "How solid the fill is" },
            { "stampWidth", "Stamp width in metres" }, { "stampAngle", "Turn the stamp" },
            { "stampOpacity", "How solid the stamp is" }, { "maskSize", "Brush width in metres" },
            { "magicRange", "How alike colours must be to match" },
            { "groupSize", "Resize the group" }, { "groupTurn", "Turn the group" },
            { "sheetSize", "Resize this layer" },
            { "symmetryTurn", "Turn the mirror line" }, { "symmetryTilt", "Tilt the mirror line" },
            { "camoScale", "Pattern size. Each craft is scaled automatically; adjust to taste" },
            { "camoDensity", "How tightly the pattern is packed" },
            { "camoSeed", "Each number is a different arrangement" },
            { "pickTurn", "Turn the picked shape" }, { "pickSize", "Resize the picked shape" },
        };

    public void Hint(Rect r, string tip) {
        // Set only on Repaint, so the last hovered control in draw order wins.
        if (!string.IsNullOrEmpty(tip) && Event.current.type == EventType.Repaint && Over(r)) Tip = tip;
    }

    public Vector2 Offset;   // where the editor window has been dragged to
    private string editKey;
    private bool editFocus;
    private float tipSince;
    private bool editDrawn;
    private bool editLeft;
    private Rect editArea;
    public bool Editing { get { return editKey != null; } }
    // A pointer press anywhere outside the field that is open commits it.
    public void PointerDown(Vector2 at) {
        // The point is compared with editArea, which is stored in overlay coordinates (box plus
        // Offset), so the caller passes overlay coordinates here.
        if (editKey != null && !editArea.Contains(at)) editLeft = true;
    }
    // A field open when the whole panel stops being drawn must not stay captured, or every
    // later key press would still be typed into it.
    public void EndFrame() {
        // editDrawn is set only while Number draws the open field, so a field not drawn this pass
        // loses its capture.
        if (editKey != null && !editDrawn) editKey = null;
        editDrawn = false;
    }
    public void CancelEdit() { editKey = null; }
    private static EventType Kind(Event e) { return e.type; }

    private static GUIStyle field;
    private static GUIStyle area;
    private static GUIStyle FieldStyle(bool multiline) {
        // Both styles are built together on the first call, so a non-null field means area exists
        // too.
        if (field != null) return multiline ? area : field;
        field = new GUIStyle {
            fontSize = 13, alignment = TextAnchor.MiddleLeft,
            clipping = TextClipping.Clip, padding = new RectOffset(7, 5, 2, 2),
        };
        // Every state gets the same background and text colour, so the field looks the same on
        // hover, focus and press.
        foreach (GUIStyleState s in new[] { field.normal, field.focused, field.hover, field.active }) {
            s.background = Solid(C(Theme.Input));
            s.textColor = C(Theme.Text);
        }
        // Multiline fields wrap downward, anchored from the top.
        area = new GUIStyle(field) { alignment = TextAnchor.UpperLeft, wordWrap = true };
        return multiline ? area : field;
    }

    // ============================== buttons ==============================
    public bool Button(Rect r, string label, string tip = null, bool on = false,
                       bool enabled = true, Rgba? colour = null) {
        bool over = enabled && Over(r);
        // Background priority is: on state, then a custom colour, then hover, then the plain
        // button colour.
        Fill(r, on ? Theme.Accent : (colour ?? (over ? Theme.Hover : Theme.Button)));
        if (over && colour != null) Fill(r, new Color(1f, 1f, 1f, 0.08f));  // brighten a custom colour on hover
        Label(r, label, enabled ? Theme.Text : Theme.Dim, 13, false, TextAnchor.MiddleCenter);
        Hint(r, tip);
        return Clicked(r, enabled);
    }

    public bool IconButton(Rect r, Icon icon, string tip, bool on = false, bool enabled = true, bool group = false) {
        bool over = enabled && Over(r);
        Fill(r, on ? Theme.Accent : (over ? Theme.Hover : Theme.Button));
        // The glyph keeps a 4 px margin on the shorter side; a 28x24 button gets a 16 px square
        // glyph, centred.
        float glyph = Mathf.Min(r.width, r.height) - 8f;
        DrawIcon(new Rect(r.center.x - glyph / 2f, r.center.y - glyph / 2f, glyph, glyph),
                 icon, enabled ? C(Theme.Text) : C(Theme.Dim));
        if (group) {                                    // corner arrow marking a group
            // Five rows, widths 0 to 4, all ending 2 px inside the right edge and stepping down
            // from 7 px above the bottom, form a small triangle in the corner.
            for (int i = 0; i < 5; i++) Fill(new Rect(r.xMax - 2f - i, r.yMax - 7f + i, i, 1f), C(Theme.Dim));
        }
        Hint(r, tip);
        return Clicked(r, enabled);
    }

    public bool ShapeButton(Rect r, int shape, string tip, bool on) {
        Fill(r, on ? Theme.Accent : (Over(r) ? Theme.Hover : Theme.Button));
        DrawShapeIcon(new Rect(r.x + 5f, r.y + 5f, r.width - 10f, r.height - 10f), shape, C(Theme.Text));
        Hint(r, tip);
        return Clicked(r);
    }

    // ============================== checkbox ==============================
    public bool Check(Rect r, string label, bool value, string tip = null) {
        Rect box = new Rect(r.x, r.center.y - 8f, 16f, 16f);
        Fill(box, value ? Theme.Accent : Theme.Input);
        Outline(box, C(Theme.Hover));
        if (value) Fill(new Rect(box.x + 4f, box.y + 4f, 8f, 8f), C(Theme.Text));
        Label(new Rect(r.x + 24f, r.y, r.width - 24f, r.height), label);
        Hint(r, tip);
        // The whole row, label included, toggles the value, not just the box.
        return Clicked(r) ? !value : value;
    }

    // ============================== segments ==============================
    public int Segments(Rect r, string[] labels, int selected, string[] tips = null) {
        // Each button takes an equal share less a 2 px gap: 300 px across three labels gives 98 px
        // buttons at 100 px steps. When given, tips must be at least as long as labels.
        float w = r.width / labels.Length;
        for (int i = 0; i < labels.Length; i++)
            if (Button(new Rect(r.x + i * w, r.y, w - 2f, r.height), labels[i], tips == null ? null : tips[i], i == selected))
                selected = i;
        return selected;
    }

    // ============================== swatch ==============================
    public bool Swatch(Rect r, Color c, string tip, bool marked = false) {
        // Alpha is dropped so a transparent colour still shows its hue.
        Fill(r, new Color(c.r, c.g, c.b, 1f));          // swatches are always opaque
        Outline(r, marked ? C(Theme.Accent) : (Over(r) ? C(Theme.Text) : C(Theme.Border)), marked ? 2 : 1);
        Hint(r, tip);
        return Clicked(r);
    }

    // ============================== track ==============================
    public bool Track(string key, Rect r, ref float position) {
        Rect bar = new Rect(r.x, r.center.y - 2f, r.width, 4f);
        Fill(bar, Theme.Input);
        // Positions outside 0..1 are drawn clamped, so the fill and thumb never leave the bar.
        Fill(new Rect(bar.x, bar.y, bar.width * Mathf.Clamp01(position), 4f), Theme.Accent);
        Fill(new Rect(r.x + r.width * Mathf.Clamp01(position) - 4f, r.center.y - 7f, 8f, 14f), Theme.Text);
        // The hit area reaches 5 px past each end so the thumb can be grabbed at 0 or 1.
        if (!Dragging(key, new Rect(r.x - 5f, r.y, r.width + 10f, r.height))) return false;
        // Max(1, width) avoids dividing by zero on a zero-width track.
        position = Mathf.Clamp01((Event.current.mousePosition.x - r.x) / Mathf.Max(1f, r.width));
        return true;
    }

    // The active drag key is kept here so a drag keeps flowing even after the pointer
    // leaves the widget.
    public string ActiveDrag;

    // Starts a drag on a left press over the rectangle, then keeps reporting it while the
    // mouse drags.
    public bool Dragging(string key, Rect r, bool enabled = true) {
        Event e = Event.current;
        // A left press over the rect claims the drag for this key; later drag events go to the
        // same key wherever the pointer is, so every draggable needs its own key.
        if (enabled && Kind(e) == EventType.MouseDown && e.button == 0 && Over(r)) {
            ActiveDrag = key;
            e.Use();
            return true;
        }
        if (ActiveDrag == key && Kind(e) == EventType.MouseDrag) { e.Use(); return true; }
        return false;
    }

    public bool IsDrag(Event e) { return Kind(e) == EventType.MouseDrag; }

    // ============================== number ==============================
    // Range: maps the value to 0..1 on the track. `Shown` scales the value for display.
    public struct Range {
        public float Min, Max, Shown;
        public bool Log;
        public string Suffix;
        public string Format;
        public Range(float min, float max, string suffix = "", string format = "0.00",
                     float shown = 1f, bool log = false) {
            Min = min; Max = max; Suffix = suffix; Format = format; Shown = shown; Log = log;
        }
        public float ToTrack(float v) {
            // Log mode needs Min above zero. With Min 0.1 and Max 10, v = 1 gives ln(10)/ln(100) =
            // 0.5; linear 0..2 with v = 0.5 gives 0.25. Values below Min are clamped before the
            // log.
            return Mathf.Clamp01(Log ? Mathf.Log(Mathf.Max(v, Min) / Min) / Mathf.Log(Max / Min)
                                     : (v - Min) / (Max - Min));
        }
        public float FromTrack(float t) {
            // Inverse of ToTrack: log t = 0.5 with Min 0.1 and Max 10 gives 0.1 * 100^0.5 = 1.
            return Log ? Min * Mathf.Pow(Max / Min, t) : Mathf.Lerp(Min, Max, t);
        }
    }

    // Label with scrub, the number's own track slider, and a box that opens for typing on
    // one click.
    public bool Number(string key, Rect r, string label, ref float value, Range range,
                       float labelWidth = 66f, bool track = true) {
        bool changed = false;
        string tip;
        // The tooltip covers the row except the 62 px value box, which shows its own hint.
        if (track && NumberTips.TryGetValue(key, out tip))
            Hint(new Rect(r.x, r.y, r.width - 62f, r.height), tip);

        Rect head = new Rect(r.x, r.y, labelWidth, r.height);
        if (labelWidth > 0f) {
            Dim(head, label);
            // Read before Dragging runs, because Dragging uses the event and its type is no longer
            // MouseDrag afterwards.
            bool dragging = IsDrag(Event.current);
            if (Dragging(key + ".scrub", head)) {
                // On the press itself scrubX just records the start point; dragging is false
                // there, so no jump is applied.
                float dx = TopMouse.x - scrubX;
                scrubX = TopMouse.x;
                if (dragging && dx != 0f) {
                    // 300 px of horizontal scrub spans the whole range: 30 px right on a linear
                    // 0..1 range adds 0.1. Log ranges scrub in even ratios.
                    value = range.FromTrack(Mathf.Clamp01(range.ToTrack(value) + dx / 300f));
                    changed = true;
                }
            }
        }
        if (track) {
            float pos = range.ToTrack(value);
            // The track starts 4 px after the label and leaves 62 px for the box plus a 14 px gap.
            // Its drag key is the bare key, separate from the label's ".scrub" key.
            if (Track(key, new Rect(r.x + labelWidth + 4f, r.y, r.width - labelWidth - 62f - 14f, r.height), ref pos)) {
                value = range.FromTrack(pos);
                changed = true;
            }
        }
        Rect box = track ? new Rect(r.xMax - 62f, r.y + 1f, 62f, r.height - 2f)
                         : new Rect(r.x + labelWidth, r.y + 1f, r.width - labelWidth, r.height - 2f);

        if (editKey == key) {
            editDrawn = true;
            Event typed = Event.current;
            // With typing blocked, Return and Escape are ignored and the field stays open.
            bool keyed = GUI.enabled && !TextBlocked;   // a panel that is not on screen types into nothing
            bool entered = keyed && typed.type == EventType.KeyDown
                                 && (typed.keyCode == KeyCode.Return || typed.keyCode == KeyCode.KeypadEnter);
            bool escaped = keyed && typed.type == EventType.KeyDown && typed.keyCode == KeyCode.Escape;
            bool left = editLeft;                       // a press outside commits the field
            // Stored with the window's drag Offset added, so PointerDown compares in the same
            // overlay space wherever the window has been moved.
            editArea = new Rect(box.position + Offset, box.size);
            if (entered || escaped) typed.Use();        // or Return types straight into the text
            editText = NativeTextField(key, box, editText, 12, false);
            Outline(box, C(Theme.Accent));
            // Focus is requested on Repaint, after the named control exists, and only once per
            // opening.
            if (keyed && editFocus && typed.type == EventType.Repaint) {
                // The field must have keyboard focus before it can receive any of the typing.
                GUI.FocusControl(key);
                editFocus = false;
            }
            float typedValue;
            // A comma is read as a decimal point and the invariant culture is used, so "1,5" and
            // "1.5" both give 1.5. Text that fails to parse leaves the value unchanged, though the
            // field still closes.
            if ((entered || left) && float.TryParse(editText.Replace(',', '.'),
                               System.Globalization.NumberStyles.Float,
                               System.Globalization.CultureInfo.InvariantCulture, out typedValue)) {
                // Dividing by Shown turns displayed units back into stored ones: with Shown 100,
                // typing 50 stores 0.5, then the result is clamped to Min..Max.
                value = Mathf.Clamp(typedValue / range.Shown, range.Min, range.Max);
                changed = true;
            }
            // Escape closes without committing; Return or a press outside commits and closes.
            if (entered || left || escaped) {
                // Give the keyboard back, or the editor would swallow the next key press too.
                if (GUI.GetNameOfFocusedControl() == key) GUIUtility.keyboardControl = 0;
                editKey = null;
                editLeft = false;
            }
        } else {
            Fill(box, Theme.Input);
            Outline(box, C(Theme.Border));
            Label(new Rect(box.x + 7f, box.y, box.width - 8f, box.height),
                  (value * range.Shown).ToString(range.Format,
                  System.Globalization.CultureInfo.InvariantCulture) + range.Suffix);
            Hint(box, "Click to type a value");
            // Opening fills the field with the value as displayed, then requests focus on the next
            // Repaint.
            if (!TextBlocked && Clicked(box)) {
                editDrawn = true;
                // Anything the player clicks on instead commits the open field.
                editLeft = false;
                editArea = new Rect(box.position + Offset, box.size);
                editKey = key;
                editText = (value * range.Shown).ToString(range.Format, System.Globalization.CultureInfo.InvariantCulture);
                editFocus = true;
            }
        }
        return changed;
    }

    // ============================== text ==============================
    // A native text field with a border drawn around it.
    public string TextBox(string name, Rect r, string text, int limit = 200, bool multiline = false) {
        string edited = NativeTextField(name, r, text, limit, multiline);
        Outline(r, C(Theme.Border));
        return edited;
    }

    // A named native field; while typing is blocked it is disabled and the text is left as it was.
    private string NativeTextField(string name, Rect rect, string text, int limit, bool multiline) {
        bool was = GUI.enabled;
        bool keyed = was && !TextBlocked;   // a panel that is not on screen types into nothing
        GUI.enabled = keyed;
        try {
            GUI.SetNextControlName(name);
            string value = text ?? "";
            string edited = multiline
                ? GUI.TextArea(rect, value, limit, FieldStyle(true))
                : GUI.TextField(rect, value, limit, FieldStyle(false));
            // While blocked, the disabled field is still drawn but its result is discarded, and
            // the caller's text, even null, is returned unchanged.
            return keyed ? edited : text;
        } finally {
            GUI.enabled = was;
        }
    }

    /// <summary>
    /// One scrub position is shared by every Number field, since only one drag is active at a time.
    /// </summary>
    private float scrubX;

    // ============================== tooltip ==============================
    public void DrawTooltip(float width, float height) {
        if (Event.current.type != EventType.Repaint) return;
        // The timer restarts whenever the hovered tip changes, so moving between controls delays
        // the new tip.
        if (Tip != shownTip) { shownTip = Tip; tipSince = Time.realtimeSinceStartup; }
        // The tip shows only after 0.35 s on the same tip and never during a drag.
        if (Tip.Length > 0 && ActiveDrag == null && (Time.realtimeSinceStartup - tipSince) > 0.35f) {
            GUIStyle s = Style(12, false, TextAnchor.MiddleLeft, false);
            // Width fits the text plus 18 px padding, capped at 520 px. The box is shifted left to
            // stay 4 px inside the right edge and flips above the cursor within 30 px of the
            // bottom.
            float w = Mathf.Min(520f, s.CalcSize(new GUIContent(Tip)).x + 18f);
            float x = Mathf.Min(TopMouse.x + 14f, width - w - 4f);
            float y = TopMouse.y + 22f;
            if (y > height - 30f) y = TopMouse.y - 30f;
            Rect tipBox = new Rect(x, y, w, 24f);
            Fill(tipBox, Theme.Border);
            Outline(tipBox, C(Theme.Hover));
            Label(new Rect(x + 9f, y, w - 9f, 24f), Tip, Theme.Text, 12);
        }
        Tip = "";   // cleared each repaint; hovered controls set it again
    }
}
}

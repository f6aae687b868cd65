/*
 * Builds the paint editor's side panels with immediate-mode GUI, redrawn on every GUI event from
 * the component's own fields. The panels are the list of masked surfaces, the tips for the current
 * tool, the property editor for the selected or template object, picture thumbnails and
 * drag-to-reorder for layers. ObjectProperties first calls one of ImageProperties, TextProperties
 * or ShapeProperties by object kind, then draws the controls shared by all kinds. Each drawer
 * takes a running y by reference and moves it down, so the order of calls sets the layout. Object
 * changes go through Edit as lambdas, while DragLayers keeps draggedLayer, draggingLayer and
 * dropGap from one event to the next.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace LiveryStudio
{
    public sealed partial class Paint3D : MonoBehaviour
    {
        /// <summary>
        /// Draws the mask panel as one scroll view: a help text for the current mask mode, one row
        /// per protected rule with an Unmask button, and a toggle for stacked surfaces. Row
        /// positions are fixed offsets inside the scroll content, so the content height passed to
        /// BeginScroll must grow with the list.
        /// </summary>
        private void DrawMaskList(Box2 box)
        {
            // Sorting a copy gives the rows an ordinal order that stays the same from frame to
            // frame. Because the loop below walks this copy, ToggleProtect can change
            // ProtectedParts during the loop without upsetting the iteration.
            List<string> rules = new List<string>(LiveryPainter.Instance.ProtectedParts);
            rules.Sort(StringComparer.Ordinal);
            PanelHeader(box, "Mask", true, false);
            Rect r = new Rect(box.x + 8f, box.y + FitRow + 4f, box.w - 8f, box.h - FitRow - 8f);
            // The header is already drawn, but the body is skipped below 20 px, so BeginScroll and
            // EndScroll stay paired.
            if (r.height < 20f) { return; }
            float rowW = r.width - 24f;
            // The list area is at least 48 px so the 40 px empty-list hint at y 122 fits. For
            // example, 3 rules take 3 * FitRow.
            float listH = Mathf.Max(48, rules.Count * FitRow);
            // The content height of 214 + listH covers the section under the list, which ends at
            // 130 + listH + 26 + 26 = 182 + listH, plus a margin.
            maskListScroll = BeginScroll(r, maskListScroll, 214f + listH);

            Widgets.Label(new Rect(4f, 2f, rowW, 20f), "Paint area",
                Theme.Text, 13, true, TextAnchor.MiddleLeft, false);
            Widgets.Label(new Rect(4f, 24f, rowW, 66f), maskMode == MaskMode.Wand
                ? "Wand: hover to see a section, [ and ] change its size, click to mask it."
                : maskMode == MaskMode.Magic
                    ? "Magic: drag across the colour you start on."
                    : maskMode == MaskMode.Brush ? "Brush: drag to mask."
                    : maskMode == MaskMode.Erase ? "Erase: drag to unmask."
                    : maskMode == MaskMode.Polygon
                        ? "Polygon: click around an area and close the shape. Drag points to move them, click an edge to add one, right-click or Delete to remove one. Enter masks what the camera sees inside."
                    : "Paint stays underneath and returns when the mask is cleared.",
                Theme.Dim, 12, false, TextAnchor.UpperLeft, true);
            Widgets.Label(new Rect(4f, 96f, rowW, MaskHeading), "Excluded surfaces (" + rules.Count + ")",
                Theme.Text, 13, true, TextAnchor.MiddleLeft, false);
            if (rules.Count == 0)
            {
                Widgets.Label(new Rect(4f, 122f, rowW, 40f),
                    "Choose Whole surface, then click a part of the aircraft.", Theme.Dim,
                    12, false, TextAnchor.UpperLeft, true);
            }
            // Each row is 24 px tall and FitRow apart. The label leaves 94 px for the 84 px
            // Unmask button at the right edge, and the hover hint shows the full label when it is
            // clipped.
            for (int i = 0; i < rules.Count; i++)
            {
                float rowY = 122 + i * FitRow;
                string text = GeometryMaskLabel(rules[i]);
                Rect label = new Rect(4f, rowY, rowW - 94f, 24f);
                Widgets.Label(label, text);
                ui.Hint(label, text);
                if (ui.Button(new Rect(rowW - 84f, rowY, 84f, 24f), "Unmask",
                        "Bring this surface back", false))
                {
                    ToggleProtect(rules[i], false);
                }
            }
            // This section begins under the list area, or under the empty hint, whichever listH
            // allows for.
            float below = 130f + listH;
            Widgets.Label(new Rect(4f, below, rowW, MaskHeading),
                "Surfaces under other surfaces", Theme.Text, 13, true, TextAnchor.MiddleLeft, false);
            if (ui.Button(new Rect(4f, below + 26f, rowW, 26f),
                    separateStacked ? "Painted on their own" : "Share the paint above",
                    "Whether a surface lying under another copies its paint. Applies to newly applied paint.",
                    separateStacked))
            {
                // Flipping the flag also sets rebuildPending, so the change is picked up, and the
                // status line reports the new state.
                separateStacked = !separateStacked;
                rebuildPending = true;
                Touch();
                status = separateStacked
                    ? "Hidden surfaces now take their own paint, or none."
                    : "Surfaces under others share their paint again.";
            }
            EndScroll();
        }

        /// <summary>A protected mesh can belong to several parts. Keep the stable
        /// part and mesh identity as the rule target, but show the recognisable part
        /// name beside the mesh name rather than exposing the internal key.</summary>
        private string GeometryMaskLabel(string rule)
        {
            // A rule is "part/mesh" with an optional suffix: "@..." for a protection ball or "#n"
            // for a piece. Without a '/' the rule cannot be read. Only a '@' or '#' after the
            // first '/' counts as a suffix, and '@' wins over '#'. For example, "wing/Skin#3"
            // gives target "wing/Skin", part "wing", name "Skin" and the label "<title> · piece
            // 3".
            int sep = rule.IndexOf('/');
            if (sep < 0) { return "Unknown surface"; }
            int sphere = rule.LastIndexOf('@');
            int piece = rule.LastIndexOf('#');
            string target = sphere > sep ? rule.Substring(0, sphere)
                : piece > sep ? rule.Substring(0, piece) : rule;
            string part = target.Substring(0, sep);
            string name = target.Substring(sep + 1);
            // Prefer the stored clone's part, then a part with that name.
            Clone stored = cloneOrder.Find(candidate => candidate.key == target
                || PaintKit.InstanceKey(candidate.part, candidate.meshName, 0) == target);
            Part host = stored != null ? stored.part : null;
            // With no matching clone, the first live part whose partInfo name equals the part
            // prefix supplies the title. With neither, the raw prefix is shown.
            if (host == null)
            {
                foreach (Part candidate in LiveryPainter.Instance.Parts)
                {
                    if (candidate != null && candidate.partInfo?.name == part)
                    {
                        host = candidate;
                        break;
                    }
                }
            }
            string title = host?.partInfo?.title ?? part;
            if (sphere > sep)
            {
                int comma = rule.LastIndexOf(',');
                // The radius is the text after the last comma, which must come after the '@'. It
                // is parsed in invariant culture and shown only when a clone was found, because
                // the clone's transform supplies the scale.
                if (comma > sphere && stored != null
                    && float.TryParse(rule.Substring(comma + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float radius))
                {
                    // A protection sphere's radius is in the part's own units.
                    Vector3 scale = stored.tf.lossyScale;
                    // The radius is scaled by the mean of the lossy scale, never below 0.0001. For
                    // example, ",0.5" on a clone scaled (2,2,2) shows "1.00 m", formatted in the
                    // user's culture.
                    radius *= Mathf.Max(0.0001f, (scale.x + scale.y + scale.z) / 3f);
                    return title + " · ball " + radius.ToString("0.00", CultureInfo.CurrentCulture) + " m";
                }
                return title + " · ball";
            }
            if (piece > sep) { return title + " · piece " + rule.Substring(piece + 1); }
            return title + " · mesh " + name;
        }

        /// <summary>Tips for the current tool.</summary>
        private void ToolTips(ref float y, float w)
        {
            // Picks the tip list for the current tool, then draws an optional stamp checkbox, a
            // heading and one bulleted, wrapped paragraph per tip. Tools not matched below fall
            // back to the object selection tips.
            string[] tips;
            if (tool == Tool.Brush)
            {
                tips = new[]
                {
                    "Drag on the aircraft to paint.",
                    "Shift+click: straight line from the last point.",
                    "Shift+drag: keep the stroke straight.",
                    "[ and ] change the brush size.",
                    "Turn Mirror off to paint one side."
                };
            }
            else if (tool == Tool.Eraser)
            {
                // The third eraser tip changes when any imported layers exist, pointing to the
                // convert step instead of the size keys.
                tips = new[]
                {
                    "Drag to remove your brush paint.",
                    "Objects stay: delete them in Layers.",
                    importedLayers > 0
                        ? "To erase imported paint, select its layer and choose Convert to paint."
                        : "[ and ] change the size."
                };
            }
            else if (IsFillTool(tool))
            {
                tips = new[]
                {
                    "Choose Area, Part, Aircraft, Gradient, Band or Camo above.",
                    "Band paints a stripe right around; Camo: set it up on its card and apply it to the whole craft.",
                    "Area: hover to preview a section. Shift+click adds to the last fill.",
                    "Auto picks the section; [ and ] or Shift+wheel step smaller or larger.",
                    "For a gradient, drag from its start to its end.",
                    "The end colour is the second swatch."
                };
            }
            else if (tool == Tool.Picker)
            {
                tips = new[]
                {
                    "Click paint to take its colour.",
                    "Choose above whether to take its material too."
                };
            }
            else if (tool == Tool.FreeShape)
            {
                tips = new[]
                {
                    "Click to place each corner.",
                    "Click the first corner, double-click or press Enter to finish.",
                    "Shift snaps edges to 15 degrees.",
                    "Backspace removes the last corner."
                };
            }
            else if (tool == Tool.Line)
            {
                tips = new[]
                {
                    "Drag across the aircraft to draw a line.",
                    "Connected: click point after point; Esc ends.",
                    "Hold Shift to snap the angle.",
                    "The dashed button is above."
                };
            }
            else if (tool == Tool.Stamp)
            {
                tips = new[]
                {
                    "Press Choose image, then click to stamp.",
                    "Width and angle are above."
                };
            }
            else
            {
                tips = new[]
                {
                    "Click an object to select it.",
                    "Or pick the Shape, Text or Image tool to add one."
                };
            }

            // Only the Stamp tool gets this checkbox. It is drawn above the heading and takes 32
            // px.
            if (tool == Tool.Stamp)
            {
                stampUsesPaint = ui.Check(new Rect(4f, y, w, 24f), "Use paint colour", stampUsesPaint,
                    "Paints the picture in your current colour (on by itself for white art)");
                y += 32f;
            }
            Widgets.Label(new Rect(4f, y, w, 20f), "What you can do",
                Theme.Text, 13, true, TextAnchor.MiddleLeft, false);
            y += 26f;
            foreach (string tip in tips)
            {
                // Each tip is measured at its wrapped width so that y moves by its real height
                // plus 8 px. The 4 px bullet sits 7 px down to line up with the first text line.
                float h = Widgets.TextHeight(tip, w - 18f, 13, false);
                Widgets.Fill(new Rect(8f, y + 7f, 4f, 4f), Theme.Accent);
                Widgets.Label(new Rect(20f, y, w - 18f, h + 2f), tip, Theme.Dim, 13, false,
                    TextAnchor.UpperLeft, true);
                y += h + 8f;
            }
        }

        /// <summary>
        /// A placed object is edited in place. A template holds the defaults for the next object:
        /// its fit choice goes to the textSurface, shapeSurface or imageSurface fields, and the
        /// panel returns right after Width. Templates never show the link, size-lock, angle,
        /// opacity, tint, crop, material or repeat controls.
        /// </summary>
        private void ObjectProperties(PaintObject o, ref float y, float w)
        {
            bool placed = !IsTemplate(o);
            // Kind-specific controls come first and move y. The shared controls follow below them.
            if (o.kind == ObjKind.Image) { ImageProperties(o, ref y, w); }
            else if (o.kind == ObjKind.Text) { TextProperties(o, ref y, w); }
            else { ShapeProperties(o, ref y, w); }

            // Width and height share this range of 0.05 to 30 m.
            Widgets.Range wrapRange = new Widgets.Range(0.05f, 30f, " m", "0.00", 1f, true);
            if (Wraps(o.kind))
            {
                // Free-form shapes skip the surface fit and Across parts block.
                bool free = o.kind == ObjKind.Shape && IsFree(o);
                if (!free)
                {
                    Widgets.Dim(new Rect(4f, y, w, 20f), "Surface fit");
                    y += MaskHeading;
                    // Segments returns an index that is cast straight to ImageSurface, so
                    // imageSurfaces must list its labels in the enum's order.
                    ImageSurface current = placed ? o.surfaceFit : SurfaceFor(o.kind);
                    ImageSurface chosen = (ImageSurface)ui.Segments(new Rect(4f, y, w, 26f),
                        imageSurfaces, (int)current);
                    y += 32f;
                    if (chosen != current)
                    {
                        if (placed) { ChangeImageFit(o, chosen); }
                        else if (o.kind == ObjKind.Text) { textSurface = chosen; }
                        else if (o.kind == ObjKind.Shape) { shapeSurface = chosen; }
                        else { imageSurface = chosen; }
                    }
                    Rect acrossBox = new Rect(4f, y, w, 24f);
                    // Across parts is greyed out under the Flat fit. It is lit only when it is
                    // available and o.wrapAcross is set.
                    bool acrossAvailable = (placed ? o.surfaceFit : SurfaceFor(o.kind))
                        != ImageSurface.Flat;
                    string acrossTip = acrossAvailable
                        ? "Continue onto attached paintable parts that touch the fuselage"
                        : "Choose Auto or Wrap to change the wrap scope";
                    if (ui.Button(acrossBox, "Across parts", acrossTip,
                        acrossAvailable && o.wrapAcross, acrossAvailable))
                    {
                        ChangeWrapScope(o);
                    }
                    y += FitRow;
                    // Only offered where a mirrored copy exists or will be made.
                    if (o.kind == ObjKind.Image
                        && (placed ? Pair(o) != null : mirror && !RadialOn))
                    {
                        if (ui.Button(new Rect(4f, y, w, 24f), "Mirror picture",
                            "Show the other side as a mirror image, facing the opposite way. Off: both sides read the same way.",
                            o.mirrorArt, true))
                        {
                            SetMirrorArt(o, !o.mirrorArt);
                        }
                        y += FitRow;
                    }
                }
            }
            // Shown only for objects without a wrap that are templates or have a view of 2 or
            // more.
            if (o.wrap == null && (!placed || o.view >= 2))
            {
                if (ui.Button(new Rect(4f, y, w, 24f), "Paint covered surfaces",
                    "Also paint wings and fins hidden behind it in a side view, such as the inner face of a twin fin. Off: it lands only on the surface you see; use symmetry for the other side.",
                    o.paintBehind, true))
                {
                    SetPaintBehind(o, !o.paintBehind);
                }
                y += FitRow;
            }

            // Linked objects, with a nonzero pairId or ring, offer Unlink. Unlinked placed objects
            // offer linking, with the label following RadialOn.
            if (placed && (o.pairId != 0 || o.ring != 0))
            {
                if (ui.Button(new Rect(4f, y, w, 24f), "Unlink copies",
                    "Make each copy its own object, so they move and change separately. Undo links them again.", false))
                {
                    Unlink(o);
                }
                y += FitRow;
            }
            else if (placed)
            {
                string label = RadialOn ? "Add radial copies" : "Add mirrored copy";
                if (ui.Button(new Rect(4f, y, w, 24f), label,
                    "Give this object linked symmetry copies from where it is now", false))
                {
                    LinkCopies(o);
                }
                y += FitRow;
            }

            if (o.wrap != null)
            {
                // When the wrap has lost its part, a notice is shown instead of the title.
                Widgets.Dim(new Rect(4f, y, w, 20f), o.wrap.part != null
                    ? "Wrapped to " + o.wrap.part.partInfo.title : "Original wrap surface unavailable");
                y += 24f;
            }
            float width = o.widthM;
            // SetSide gets the width as the edited side and the height as the other side. The
            // aspect lock is passed only for placed objects, so a template's width never drags its
            // height along.
            if (ui.Number("objWidth", new Rect(4f, y, w, 24f), "Width", ref width, wrapRange, 66f))
            {
                Edit(o, () => ObjectTransform.SetSide(ref o.widthM, ref o.heightM,
                    width, placed && o.lockAspect), false);
            }
            y += FitRow;
            // Templates stop here.
            if (!placed) { return; }
            float height = o.heightM;
            if (ui.Number("objHeight", new Rect(4f, y, w, 24f), "Height", ref height,
                wrapRange, 66f))
            {
                Edit(o, () => ObjectTransform.SetSide(ref o.heightM, ref o.widthM,
                    height, o.lockAspect), false);
            }
            y += FitRow;
            if (ui.IconButton(new Rect(70f, y, 26f, 26f),
                o.lockAspect ? Icon.Lock : Icon.Unlock,
                o.lockAspect ? "Proportions locked (click to stretch freely)"
                             : "Stretching freely (click to lock proportions)",
                o.lockAspect))
            {
                // Discrete toggles clear gestureOpen before their Edit. Typed text sets it after
                // its Edit.
                gestureOpen = false;
                Edit(o, () => o.lockAspect = !o.lockAspect, false);
            }
            Widgets.Dim(new Rect(102f, y, w - 100f, 26f),
                o.lockAspect ? "Proportions locked" : "Free stretch");
            y += 32f;
            float degrees = o.rotation;
            if (ui.Number("objAngle", new Rect(4f, y, w, 24f), "Angle", ref degrees,
                new Widgets.Range(-180f, 180f, "°", "0", 1f, false), 66f))
            {
                Edit(o, () => o.rotation = degrees, false);
            }
            y += FitRow;
            float alpha = o.opacity;
            // Opacity is stored from 0.05 to 1 and shown multiplied by 100, so 0.5 reads "50 %".
            // It cannot go below 5 %.
            if (ui.Number("objOpacity", new Rect(4f, y, w, 24f), "Opacity", ref alpha,
                new Widgets.Range(0.05f, 1f, " %", "0", 100f, false), 66f))
            {
                Edit(o, () => o.opacity = alpha, false);
            }
            y += 32f;
            // Edit runs only when the checkbox actually changed. The colour swatch sits beside it
            // at x 96.
            bool tinted = ui.Check(new Rect(4f, y, 80f, 24f), "Tint", o.useTint,
                "Recolours the object; white art takes the colour exactly");
            if (tinted != o.useTint) { gestureOpen = false; Edit(o, () => o.useTint = tinted, false); }
            PropertySwatch(96f, y, "Colour", o.tint, ColourTarget.Tint);
            y += MaskHeading + 10f;
            // showCrop is a panel field, not part of the object, so flipping it needs no Edit.
            if (ui.Button(new Rect(4f, y, 130f, 24f), (showCrop ? "Hide" : "Show") + " crop",
                "Show the trim handles on the picture"))
            {
                showCrop = !showCrop;
            }
            y += 30f;
            if (showCrop)
            {
                // Each crop edge is a fraction of 0 to 0.9 of the picture, shown as a percent.
                // Each Edit also caps opposite edges to a sum of 0.95, using the other edge's
                // value when the lambda runs. For example, with cropR at 0.4, entering a left crop
                // of 0.9 stores min(0.9, 0.55) = 0.55, which leaves 5 % visible.
                Widgets.Range crop = new Widgets.Range(0f, 0.9f, " %", "0", 100f, false);
                float l = o.cropL, r = o.cropR, t = o.cropT, b = o.cropB;
                if (ui.Number("cropL", new Rect(4f, y, w, 24f), "Crop left", ref l, crop, 66f))
                {
                    Edit(o, () => o.cropL = Mathf.Min(l, 0.95f - o.cropR), false);
                }
                y += FitRow;
                if (ui.Number("cropR", new Rect(4f, y, w, 24f), "Crop right", ref r, crop, 66f))
                {
                    Edit(o, () => o.cropR = Mathf.Min(r, 0.95f - o.cropL), false);
                }
                y += FitRow;
                if (ui.Number("cropT", new Rect(4f, y, w, 24f), "Crop top", ref t, crop, 66f))
                {
                    Edit(o, () => o.cropT = Mathf.Min(t, 0.95f - o.cropB), false);
                }
                y += FitRow;
                if (ui.Number("cropB", new Rect(4f, y, w, 24f), "Crop bottom", ref b, crop, 66f))
                {
                    Edit(o, () => o.cropB = Mathf.Min(b, 0.95f - o.cropT), false);
                }
                y += 30f;
            }
            if (ui.Button(new Rect(4f, y, w, 24f), "Use the current material",
                "Gives this object the material set in the Material panel"))
            {
                gestureOpen = false;
                // The material is read at click time and captured by the lambda as a fixed byte.
                byte use = CurrentMaterial();
                Edit(o, () => o.mat = use, false);
            }
            y += 30f;
            // Repeat rows are offered only when ring is 0. Inside a row (rowCount > 0) the fields
            // show and change the row itself. Otherwise they set repeatCount and repeatRows for
            // the next drag.
            if (o.ring == 0)
            {
                bool inRow = o.rowCount > 0;
                Widgets.Dim(new Rect(4f, y, w, 20f), inRow ? "Repeat: this row moves and changes as one" : "Repeat");
                y += MaskHeading;
                float count = inRow ? o.rowCount : repeatCount;
                if (ui.Number("repeatCount", new Rect(4f, y, w, 24f), "Count", ref count,
                    new Widgets.Range(2f, 40f, "", "0", 1f, false), 66f))
                {
                    // Typed counts are rounded and clamped to 2 to MaxRepeat. A row is resized
                    // only when the count really changes, so an unchanged value makes no Edit.
                    int n = Mathf.Clamp(Mathf.RoundToInt(count), 2, MaxRepeat);
                    if (inRow) { if (n != o.rowCount) { SetRowSize(o, n, o.rowRows); } }
                    else { repeatCount = n; }
                }
                y += FitRow;
                float rows = inRow ? o.rowRows : repeatRows;
                if (ui.Number("repeatRows", new Rect(4f, y, w, 24f), "Rows", ref rows,
                    new Widgets.Range(1f, 8f, "", "0", 1f, false), 66f))
                {
                    // Rows are rounded and clamped to 1 to MaxRepeatRows, and SetRowSize keeps the
                    // current count.
                    int n = Mathf.Clamp(Mathf.RoundToInt(rows), 1, MaxRepeatRows);
                    if (inRow) { if (n != o.rowRows) { SetRowSize(o, o.rowCount, n); } }
                    else { repeatRows = n; }
                }
                y += FitRow;
                if (ui.Button(new Rect(4f, y, w, 24f), repeatArmed ? "Now drag on the aircraft..."
                    : inRow ? "Drag the row out again" : "Drag out a row",
                    "Then drag on the aircraft from this object to where the row should end. The copies appear as you drag, exactly where they will stay. Count objects fill that length evenly, this one included. Afterwards the row follows this object: move, resize or recolour it and the rest follow. With more than one row the drag sets the far corner of a box.",
                    repeatArmed))
                {
                    // The button arms and disarms the drag. Only arming writes a status line.
                    repeatArmed = !repeatArmed;
                    if (repeatArmed) { status = "Drag from the object to where the row should end. Esc cancels."; }
                }
                y += FitRow;
                if (inRow)
                {
                    if (ui.Button(new Rect(4f, y, w, 24f), "Split the row",
                        "Make every one its own object, so they move and change separately. Undo joins them again.", false))
                    {
                        gestureOpen = false;
                        SplitRow(o);
                    }
                    y += FitRow;
                }
                y += 2f;
            }
        }

        /// <summary>A labelled colour swatch; opens the studio's Colour panel for that target.</summary>
        private void PropertySwatch(float x, float y, string label, Color value, ColourTarget which)
        {
            Widgets.Dim(new Rect(x, y, 56f, 24f), label);
            // The swatch is highlighted while this target owns the Colour panel. A click makes it
            // the target and opens the panel.
            if (ui.Swatch(new Rect(x + 58f, y + 1f, 22f, 22f), value,
                "Click, then choose the colour in the Colour panel", colourTarget == which))
            {
                colourTarget = which;
                colourOpen = true;
            }
        }

        /// <summary>
        /// Draws either a free-form corner count or a grid of preset buttons, then the
        /// point-editing toggle for placed shapes, the fill and outline swatches and the outline
        /// width.
        /// </summary>
        private void ShapeProperties(PaintObject o, ref float y, float w)
        {
            if (IsFree(o))
            {
                Widgets.Dim(new Rect(4f, y, w, 22f), "Free-form, " + FreeShape.Count(o.points) + " corners");
                y += 26f;
            }
            else
            {
                // Cells are 36 px wide, and there are at least 5 columns. For example, w 200 gives
                // 5 columns and w 300 gives 8.
                int columns = Mathf.Max(5, (int)(w / 36f));
                for (int i = 0; i < ShapeNames.Length; i++)
                {
                    // The loop index is copied so that each lambda captures its own shape number
                    // rather than the shared loop variable.
                    int shape = i;
                    Rect box = new Rect(4 + (i % columns) * 36, y + (i / columns) * 34, 33f, 31f);
                    if (ui.ShapeButton(box, i, ShapeNames[i], o.shape == i))
                    {
                        gestureOpen = false;
                        Edit(o, () => o.shape = shape, true);
                    }
                }
                // The row count is rounded up. For example, 12 shapes in 5 columns make 3 rows, so
                // y moves 3 * 34 + 6 = 108 px.
                y += ((ShapeNames.Length + columns - 1) / columns) * 34 + 6;
            }

            if (!IsTemplate(o))
            {
                // The button reads as active only when point mode is on and this exact object is
                // selected.
                bool editing = PointMode && ReferenceEquals(selected, o);
                if (ui.Button(new Rect(4f, y, w, 26f),
                    editing ? "Done editing points" : "Edit points",
                    "Move, add and remove corners (turns a preset into a free-form shape)", editing))
                {
                    if (editing) { LeavePointMode(); } else { EditPoints(o); }
                }
                y += 32f;
            }
            PropertySwatch(4f, y, "Fill", o.fill, ColourTarget.ShapeFill);
            PropertySwatch(120f, y, "Outline", o.outline, ColourTarget.ShapeOutline);
            y += 30f;
            float ring = o.shapeOutline;
            // The outline width ranges from 0 to 60 px.
            if (ui.Number("shapeOutline", new Rect(4f, y, w, 24f), "Outline", ref ring, new Widgets.Range(0f, 60f, " px", "0", 1f, false), 66f))
            {
                Edit(o, () => o.shapeOutline = ring, true);
            }
            y += 30f;
        }

        private void TextProperties(PaintObject o, ref float y, float w)
        {
            // The text is limited to 400 characters.
            string words = ui.TextBox("objText", new Rect(4f, y, w, 54f), o.text, 400, true);
            // A changed string is applied through Edit, then gestureOpen is set.
            if (words != o.text) { Edit(o, () => o.text = words, true); gestureOpen = true; }
            y += 60f;
            Widgets.Dim(new Rect(4f, y, 66f, 24f), "Font");
            Rect chosen = new Rect(70f, y, w - 66f, 24f);
            // When the font is not installed, the label and hint say a substitute is used.
            bool installed = HasFont(o.font);
            if (ui.Button(chosen, installed ? FontLabel(o.font) : FontLabel(o.font) + "  (substitute)",
                installed ? "Choose a font" : "This computer doesn't have that font, so the text is drawn in Arial or a similar one"))
            {
                // Opening or closing the font list also resets its scroll to the top.
                fontsOpen = !fontsOpen;
                fontScroll = Vector2.zero;
            }
            y += 30f;

            if (ui.IconButton(new Rect(4f, y, 28f, 26f), Icon.Bold, "Bold", o.bold))
            {
                gestureOpen = false;
                Edit(o, () => o.bold = !o.bold, true);
            }
            if (ui.IconButton(new Rect(36f, y, 28f, 26f), Icon.Italic, "Italic", o.italic))
            {
                gestureOpen = false;
                Edit(o, () => o.italic = !o.italic, true);
            }
            // The alignment index, 0 to 2, picks the icon, the AlignNames entry and the value
            // stored in o.align.
            Icon[] alignments = { Icon.AlignLeft, Icon.AlignCentre, Icon.AlignRight };
            for (int a = 0; a < 3; a++)
            {
                // The index is copied for the lambda, as with the shape buttons.
                int align = a;
                if (ui.IconButton(new Rect(82 + a * 32, y, 28f, 26f), alignments[a],
                    "Align " + AlignNames[a].ToLowerInvariant(), o.align == a))
                {
                    gestureOpen = false;
                    Edit(o, () => o.align = align, true);
                }
            }
            y += 32f;
            // Resolution ranges from 16 to 300 px. Letter spacing ranges from -2 to 10, and line
            // gap from 0.6 to 2.
            float res = o.fontPx;
            if (ui.Number("fontPx", new Rect(4f, y, w, 24f), "Resolution", ref res, new Widgets.Range(16f, 300f, " px", "0", 1f, false), 66f))
            {
                Edit(o, () => o.fontPx = res, true);
            }
            y += FitRow;
            float space = o.spacing;
            if (ui.Number("spacing", new Rect(4f, y, w, 24f), "Spacing", ref space, new Widgets.Range(-2f, 10f, "", "0.0", 1f, false), 66f))
            {
                Edit(o, () => o.spacing = space, true);
            }
            y += FitRow;
            float line = o.lineSpacing;
            if (ui.Number("lineSpacing", new Rect(4f, y, w, 24f), "Line gap", ref line, new Widgets.Range(0.6f, 2f, "", "0.00", 1f, false), 66f))
            {
                Edit(o, () => o.lineSpacing = line, true);
            }
            y += 30f;
            PropertySwatch(4f, y, "Text", o.textColor, ColourTarget.TextFill);
            PropertySwatch(120f, y, "Outline", o.outlineColor, ColourTarget.TextOutline);
            y += 30f;
            float outline = o.outlineW;
            if (ui.Number("textOutline", new Rect(4f, y, w, 24f), "Outline", ref outline, new Widgets.Range(0f, 30f, " px", "0", 1f, false), 66f))
            {
                Edit(o, () => o.outlineW = outline, true);
            }
            y += 30f;
        }

        private void ImageProperties(PaintObject o, ref float y, float w)
        {
            // Shows the file name and the source size sw x sh, or a notice when there is no path.
            Widgets.Dim(new Rect(4f, y, w, 22f),
                string.IsNullOrEmpty(o.path) ? "No image chosen." : Path.GetFileName(o.path) + "  (" + o.sw + " x " + o.sh + ")");
            y += 26f;
            // Offered on the object too, so it can be picked afresh once placed.
            bool native = NativeFileDialog.Available;
            // The choose button takes 55 % of the width when the native dialog is available, and
            // the Library button fills the rest after a 6 px gap. Without it, the choose button
            // spans the full width and Library is not offered.
            if (ui.Button(new Rect(4f, y, native ? w * 0.55f : w, 26f), "Choose image...",
                "Pick a picture from your computer"))
            {
                ChooseImage(false);
            }
            if (native)
            {
                if (ui.Button(new Rect(4f + w * 0.55f + 6f, y, w * 0.45f - 6f, 26f), "Library...",
                    "Pick from the included stamps"))
                {
                    OpenLibrary(false);
                }
            }
            y += 34f;
        }

        /// <summary>
        /// Thumbnails are cached by the source pixel array. Arrays compare by reference, so an
        /// object whose src is replaced with a new array gets a new thumbnail.
        /// </summary>
        private Texture2D Thumb(PaintObject o)
        {
            if (o.src == null) { return null; }
            // A cached entry that Unity reports as null, such as a destroyed texture, is rebuilt.
            if (thumbs.TryGetValue(o.src, out Texture2D cached) && cached != null) { return cached; }
            // Beyond 80 entries, every cached texture is destroyed and the whole cache is cleared,
            // rather than evicting single entries.
            if (thumbs.Count > 80)
            {
                foreach (Texture2D texture in thumbs.Values) { UnityEngine.Object.Destroy(texture); }
                thumbs.Clear();
            }
            // The thumbnail's longer side is at most 48 px.
            cached = Shrink(o.src, o.sw, o.sh, 48);
            thumbs[o.src] = cached;
            return cached;
        }

        /// <summary>
        /// Nearest-neighbour downscale of a row-major w by h pixel array, so the longer side is at
        /// most limit. It never enlarges, because scale is capped at 1.
        /// </summary>
        private static Texture2D Shrink(Color32[] src, int w, int h, int limit)
        {
            float scale = Mathf.Min(1f, limit / (float)Mathf.Max(w, h));
            // For example, 200x100 with limit 48 gives scale 0.24, so nw is 48 and nh is 24.
            int nw = Mathf.Max(1, Mathf.RoundToInt(w * scale)), nh = Mathf.Max(1, Mathf.RoundToInt(h * scale));
            Color32[] small = new Color32[nw * nh];
            for (int y = 0; y < nh; y++)
            {
                // Each target pixel samples the source at its centre, clamped to the last row or
                // column. In the same example, y 0 reads row (0.5 * 100 / 24) = 2, and x 0 reads
                // column (0.5 * 200 / 48) = 2.
                int sy = Mathf.Min(h - 1, (int)((y + 0.5f) * h / nh));
                for (int x = 0; x < nw; x++)
                {
                    int sx = Mathf.Min(w - 1, (int)((x + 0.5f) * w / nw));
                    small[y * nw + x] = src[sy * w + sx];
                }
            }
            // RGBA32 without mipmaps. Clamp stops edge pixels from wrapping when drawn, and Apply
            // uploads the pixels.
            Texture2D texture = new Texture2D(nw, nh, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.SetPixels32(small);
            texture.Apply();
            return texture;
        }

        // -------------------------------------------------------------
        // Reordering layers by dragging them in the list

        /// <summary>Follow a layer being dragged, drawing where it will land, and reorder on release.</summary>
        private void DragLayers(float top, float rowHeight, float width)
        {
            // Runs on every GUI event while a layer is held, with its state kept in fields across
            // events. Nothing happens when no layer is held.
            if (draggedLayer == null) { return; }
            Event e = Event.current;
            int count = paintObjects.Count;
            int from = paintObjects.IndexOf(draggedLayer);
            // If the held layer has left the list, the drag is dropped.
            if (from < 0) { draggedLayer = null; return; }
            if (ui.IsDrag(e))
            {
                // A drag counts only after the cursor moves 6 px up or down from dragFromY, so a
                // plain click never reorders. Once set, the flag stays on.
                draggingLayer |= Mathf.Abs(e.mousePosition.y - dragFromY) > 6f;
                if (draggingLayer)
                {
                    // The gap the layer would drop into, judged by the cursor.
                    dropGap = Mathf.Clamp(Mathf.RoundToInt((e.mousePosition.y - top) / rowHeight), 0, count);
                    // Using the event stops other controls from reacting to the drag.
                    e.Use();
                }
            }
            // Mark the gap.
            if (draggingLayer && dropGap >= 0)
            {
                // A 3 px accent line centred on the gap's boundary.
                Widgets.Fill(new Rect(2f, top + dropGap * rowHeight - 2f, width, 3f), Theme.Accent);
            }
            // rawType sees the mouse-up even after another control has used the event, so the drag
            // state is always cleared.
            if (e.rawType != EventType.MouseUp) { return; }
            if (draggingLayer && dropGap >= 0)
            {
                // Turn the gap into an index in the list.
                int to = Learn.Reordered(count, from, dropGap);
                if (to != from)
                {
                    // The undo point is taken before the list changes, so undo brings back the old
                    // order.
                    ObjectUndoPoint();
                    Touch();
                    PaintObject moved = paintObjects[from];
                    paintObjects.RemoveAt(from);
                    paintObjects.Insert(to, moved);
                    // Group copies are reordered with it, so the pair stays one layer.
                    foreach (PaintObject twin in Twins(moved))
                    {
                        paintObjects.Remove(twin);
                        paintObjects.Insert(paintObjects.IndexOf(moved), twin);
                    }
                    // Many indices can shift, so every object is marked, not just the moved one.
                    foreach (PaintObject o in paintObjects) { MarkObject(o); }
                    status = "Moved " + moved.name + ".";
                }
            }
            // Any mouse-up ends the drag, whether or not anything moved.
            draggedLayer = null;
            draggingLayer = false;
            dropGap = -1;
        }

    }
}

/*
 * Draws the left tool strip, the options bar for the active tool, and a timed warning banner, as
 * immediate-mode GUI calls that run again on every GUI pass. Both strips read and write the
 * component's shared fields directly. A click on a segment or button changes a field such as tip,
 * size, opacity or maskMode, and the next pass draws the new state. Tool changes go through
 * SetTool, and the options bar places controls left to right by carrying a running x. Warn and
 * DrawWarning share the warning, status and warnedAt fields, so the banner depends on what else
 * sets status.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace LiveryStudio
{
    public sealed partial class Paint3D : MonoBehaviour
    {
        #region Tools

        /// <summary>
        /// Stacks one button per tool down the strip, then draws the two colour swatches and the
        /// swap icon below the last button. A grouped button stands for several tools: it is lit
        /// while any tool in its group is active, and its icon shows which one.
        /// </summary>
        private void DrawToolStrip()
        {
            Rect p = Widgets.R(layout.Tools);
            Widgets.Fill(p, Theme.Panel);
            Widgets.Fill(new Rect(p.xMax - 1, p.y, 1, p.height), Theme.Border);
            // y is passed by ref to every ToolButton, which adds 40 per button.
            float y = p.y + 8;
            ToolButton(ref y, Icon.Move, "Move / select", Command.Move, tool == Tool.Select, Tool.Select);
            ToolButton(ref y, Icon.Brush, "Brush", Command.Brush, tool == Tool.Brush, Tool.Brush);
            ToolButton(ref y, Icon.Eraser, "Eraser", Command.Eraser, tool == Tool.Eraser, Tool.Eraser);
            ToolButton(ref y, Icon.Line, "Line", Command.Line, tool == Tool.Line, Tool.Line);
            // The fill button selects lastFill rather than a fixed tool, so clicking it returns to
            // whichever fill tool was used last. Its icon becomes the gradient icon only while
            // Gradient itself is active; every other fill tool shows the fill icon.
            ToolButton(ref y, IsFillTool(tool) ? (tool == Tool.Gradient ? Icon.Gradient : Icon.Fill) : Icon.Fill, "Fill and gradient", Command.Fill, IsFillTool(tool), lastFill, true);
            ToolButton(ref y, Icon.Eyedropper, "Eyedropper", Command.Eyedropper, tool == Tool.Picker, Tool.Picker);
            // Shape and FreeShape share this button. Clicking it while neither is active always
            // picks Shape, and the free-form icon shows only while FreeShape is on.
            ToolButton(ref y, tool == Tool.FreeShape ? Icon.FreeShape : Icon.Shapes, "Shapes", Command.Shape, tool == Tool.Shape || tool == Tool.FreeShape, Tool.Shape, true);
            ToolButton(ref y, Icon.Text, "Text", Command.Text, tool == Tool.Text, Tool.Text);
            // Image and Stamp share one button in the same way: a click from another tool picks
            // Image, and the stamp icon shows only while Stamp is active.
            ToolButton(ref y, tool == Tool.Stamp ? Icon.Stamp : Icon.Image, "Image and stamp", Command.Image, tool == Tool.Image || tool == Tool.Stamp, Tool.Image, true);
            ToolButton(ref y, Icon.Mask, "Mask: keep paint off parts", Command.Mask, tool == Tool.Protect, Tool.Protect);

            // After ten buttons y is p.y + 408, so this gap puts the top swatch at p.y + 428.
            y += 20;
            // The rect named foreground holds color2 and sits 12 px right of and 16 px below the
            // paint swatch. The two overlap, and the paint swatch is drawn afterwards, so it lies
            // on top.
            Rect foreground = new Rect(20, y + 16, 24, 24);
            Rect back = new Rect(8, y, 24, 24);
            // Clicking either swatch points colourTarget at its colour and sets colourOpen. The
            // paint swatch passes colourTarget == Paint as its last argument, while this one
            // always passes false.
            if (ui.Swatch(foreground, color2, "Second colour (gradient end). Click to edit", false))
            {
                colourTarget = ColourTarget.End;
                colourOpen = true;
            }
            if (ui.Swatch(back, color, "Paint colour. Click to edit", colourTarget == ColourTarget.Paint))
            {
                colourTarget = ColourTarget.Paint;
                colourOpen = true;
            }
            // Swap has no button frame: it is an icon plus a hint with its own click test.
            // SwapColours runs on the pass in which Clicked returns true.
            Rect swap = new Rect(33, y - 4, 16, 16);
            ui.DrawIcon(swap, Icon.Swap, Widgets.C(Theme.Dim));
            ui.Hint(swap, Shortcuts.Tip("Swap colours", Command.SwapColours));
            if (ui.Clicked(swap)) SwapColours();
        }

        /// <summary>
        /// Draws one 36 px square at x 8 and moves y down 40, which leaves a 4 px gap. The tooltip
        /// joins the shortcut tip with the Learn.About text for the command. SetTool runs only when
        /// the button was not already on, so clicking the active tool, or a group whose member is
        /// active, keeps the current tool. For example, with Gradient active, clicking the fill
        /// group does not reset the tool to lastFill.
        /// </summary>
        private void ToolButton(ref float y, Icon icon, string name, Command command, bool on, Tool select, bool group = false)
        {
            if (ui.IconButton(new Rect(8, y, 36, 36), icon,
                Shortcuts.Tip(name, command) + ": " + Learn.About(command), on, true, group))
                if (!on) SetTool(select);
            y += 40;
        }

        #endregion

        #region Options bar

        /// <summary>
        /// Writes a caption in the first 126 px, then lays out the active tool's controls from x =
        /// 130. Each branch adds every control's width plus a gap to x. Most branches return, so
        /// branches further down never draw for an earlier tool.
        /// </summary>
        private void DrawOptionsBar()
        {
            Rect r = Widgets.R(layout.Options);
            Widgets.Fill(r, Theme.Panel);
            Widgets.Fill(new Rect(r.x, r.y, r.width, 1), Theme.Border);
            Widgets.Fill(new Rect(r.x, r.yMax - 1, r.width, 1), Theme.Border);
            float y = r.y + 9;
            float x = 130;

            // Every fill-family tool reads Fill. Any tool not named in the chain, such as Protect,
            // falls through to Mask.
            string caption = tool == Tool.Select ? "Move" : tool == Tool.Brush ? "Brush" : tool == Tool.Eraser ? "Eraser" :
                IsFillTool(tool) ? "Fill" : tool == Tool.Picker ? "Eyedropper" : tool == Tool.Shape ? "Shape" :
                tool == Tool.FreeShape ? "Free-form" : tool == Tool.Line ? "Line" : tool == Tool.Text ? "Text" :
                tool == Tool.Image ? "Image" : tool == Tool.Stamp ? "Stamp" : "Mask";
            Widgets.Label(new Rect(16, y, 110, FitRow), caption, Theme.Text, 14, true);

            if (tool == Tool.Brush || tool == Tool.Eraser || tool == Tool.Line)
            {
                bool isLine = tool == Tool.Line;
                // Line uses narrower widths and gaps. For a Round brush, the tip (186 + 16) takes
                // x from 130 to 332, size to 578, hardness to 824 and opacity to 1070, where Wrap
                // is drawn.
                float tipWidth = isLine ? 150f : 186f, slider = isLine ? 150f : 230f, gap = isLine ? 8f : 16f;
                // The chosen segment index is cast straight to BrushTip, so the labels must stay
                // in the enum's order: Round, Soft, Square.
                tip = (BrushTip)ui.Segments(new Rect(x, y, tipWidth, FitRow), new[] { "Round", "Soft", "Square" },
                    (int)tip, new[]
                {
                    "Round tip; Hardness sets how sharp its edge is",
                    "Soft airbrush edge",
                    "Square tip, lined up with the aircraft, for blocks and straight edges"
                });
                x += tipWidth + gap;

                ui.Number("brushSize", new Rect(x, y + 2, slider, 24), "Size", ref size, new Widgets.Range(0.02f, 2f, " m", "0.00", 1, true), 38);
                x += slider + gap;
                // A Soft tip has no hardness control, so the controls after it move left by one
                // slider plus gap.
                if (tip != BrushTip.Soft)
                {
                    ui.Number("hardness", new Rect(x, y + 2, slider, 24), "Hardness", ref hardness, new Widgets.Range(0, 1, " %", "0", 100), 60);
                    x += slider + gap;
                }
                // opacity is the same field that the fill and stamp bars edit, so a value set here
                // carries over to them. Its floor is 0.05, while hardness may go down to 0.
                ui.Number("opacity", new Rect(x, y + 2, slider, 24), "Opacity", ref opacity, new Widgets.Range(0.05f, 1, " %", "0", 100), 56);
                x += slider + gap;
                if (isLine)
                {
                    bool lined = ui.Segments(new Rect(x, y, 126, FitRow), new[] { "Single", "Connected" },
                        lineConnected ? 1 : 0, new[] { "One drag draws one line", "Each click adds a segment from the last end. Esc ends the line" }) == 1;
                    // EndChain runs only on the pass where the mode actually flips, not on every
                    // redraw.
                    if (lined != lineConnected) { lineConnected = lined; EndChain(); }
                    x += 126 + 8;
                    // The dash icon toggles dashed. The Dash and Gap controls, each ranging from
                    // 0.5 to 10, appear only while dashed is on.
                    if (ui.IconButton(new Rect(x, y, FitRow, FitRow), Icon.DashedLine, "Dashed line", dashed, true)) dashed = !dashed;
                    x += 36;
                    if (dashed)
                    {
                        ui.Number("dash", new Rect(x, y + 2, 118, 24), "Dash", ref dashLen, new Widgets.Range(0.5f, 10, "", "0.0"), 32);
                        x += 126;
                        ui.Number("gap", new Rect(x, y + 2, 114, 24), "Gap", ref dashGap, new Widgets.Range(0.5f, 10, "", "0.0"), FitRow);
                        x += 122;
                    }
                }
                // Wrap is one toggle shared by brush, eraser and line. The return after it keeps
                // the fill branch and later branches from drawing.
                if (ui.Button(new Rect(x, y, 56, FitRow), "Wrap", "Carry round and soft strokes round curved surfaces, so they aren't cut off where the surface turns", wrapBrush, true))
                    wrapBrush = !wrapBrush;
                x += 64;
                return;
            }

            if (IsFillTool(tool))
            {
                // RocketLayout is read once, so the band hint and the band controls agree within
                // this pass.
                bool rocket = RocketLayout;
                // all, lab and hints are parallel by index: segment i selects all[i].
                Tool[] all = { Tool.Fill, Tool.FillPart, Tool.FillAll, Tool.Gradient, Tool.Band, Tool.Camo };
                string[] lab = { "Area", "Part", "Aircraft", "Gradient", "Band", "Camo" };
                string[] hints =
                {
                    "Fill the connected area of one colour",
                    "Fill the clicked part",
                    "Fill the whole aircraft",
                    "Drag a gradient (Shift+G)",
                    rocket ? "Drag up or down to wrap a band around the rocket" : "Drag nose to tail to paint a stripe right around",
                    "Camouflage in your choice of style and colours"
                };
                // SetTool runs only when the user picks a different segment, so redrawing never
                // changes the tool by itself. A tool missing from all would give -1, equal to was,
                // and nothing would change.
                int pick = Array.IndexOf(all, tool);
                int was = pick;
                pick = ui.Segments(new Rect(x, y, 440, FitRow), lab, pick, hints);
                if (pick != was) SetTool(all[pick]);
                x += 456;
                // On a rocket, the band can cover the whole rocket or one part. Otherwise
                // bandOnePart is forced false on every pass, and segment 0, Fuselage, maps to
                // bandFuselage true, which is the reverse of the rocket control's mapping.
                if (tool == Tool.Band && rocket) { bandOnePart = ui.Segments(new Rect(x, y, 200, FitRow), new[] { "Whole rocket", "This part" }, bandOnePart ? 1 : 0) == 1; x += 212; }
                if (tool == Tool.Band && !rocket) { bandOnePart = false; bandFuselage = ui.Segments(new Rect(x, y, 200, FitRow), new[] { "Fuselage", "Whole craft" }, bandFuselage ? 0 : 1) == 0; x += 212; }
                if (tool == Tool.Fill)
                {
                    if (ui.Button(new Rect(x, y, 104, FitRow), "Stop at edges", "Stop at window frames, hatches and sharp edges, and carry on round curves. Hover to preview; Shift+click adds to the last fill.", fillLines, true))
                        fillLines = !fillLines;
                    x += 114;
                    // DetailControls draws after Stop at edges and returns the x that follows it;
                    // these controls show only while fillLines is on.
                    if (fillLines) x = DetailControls(x, y);
                    // Tolerance runs from 0 to 0.6.
                    ui.Number("tolerance", new Rect(x, y + 2, 240, 24), "Tolerance", ref tolerance, new Widgets.Range(0, 0.6f, " %", "0", 100), 66);
                    x += 256;
                }
                // Without MaterialShaders the Part recolour segment is never drawn, so turdFill is
                // cleared here to stop an earlier value from staying in effect.
                if ((tool == Tool.FillPart || tool == Tool.FillAll) && !MaterialShaders) turdFill = false;
                if (tool == Tool.FillPart || tool == Tool.FillAll)
                {
                    if (MaterialShaders)
                    {
                        turdFill = ui.Segments(new Rect(x, y, 240, FitRow), new[] { "Decal paint", "Part recolour" }, turdFill ? 1 : 0,
                            new[] { "Paint on top of the parts. Every painted part adds paint pieces to the craft.",
                                    "Changes the part's own Textures Unlimited paint. Adds no paint pieces: the lightest way to give the craft a base colour. Material: Plain keeps each part's own shine." }) == 1;
                        x += 252;
                    }
                    if (turdFill)
                    {
                        // The channel is stored as the segment index, 0 to 4, from Main to All.
                        // This branch returns below, before the shared Opacity control, so Part
                        // recolour never shows Opacity.
                        channel = ui.Segments(new Rect(x, y, 340, FitRow), new[] { "Main", "Second", "Detail", "Both", "All" }, channel,
                            new[] { "Main channel", "Second channel", "Detail channel", "Main and second channels", "Every channel. Canopy tint is left alone." });
                        x += 352;
                        // The Canopy frame button appears only when canopyParts has entries.
                        // CanopyFrame is followed by Touch, the same pairing used after the other
                        // one-shot actions in this file.
                        if (canopyParts.Count > 0 && ui.Button(new Rect(x, y, 130, FitRow), "Canopy frame", "Colour the canopy frame with this paint", false))
                        { CanopyFrame(); Touch(); }
                        return;
                    }
                }
                if (tool == Tool.Gradient)
                {
                    radial = ui.Segments(new Rect(x, y, 150, FitRow), new[] { "Linear", "Radial" }, radial ? 1 : 0) == 1;
                    x += 160;
                    wholeCraft = ui.Segments(new Rect(x, y, 180, FitRow), new[] { "This part", "Aircraft" }, wholeCraft ? 1 : 0) == 1;
                    x += 192;
                    // This End swatch targets color2 just as the strip's second swatch does. Here
                    // its last argument is true while End is the target.
                    Widgets.Dim(new Rect(x, y, 30, FitRow), "End");
                    if (ui.Swatch(new Rect(x + 30, y + 3, MaskHeading, MaskHeading), color2, "Edit the end colour", colourTarget == ColourTarget.End))
                    {
                        colourTarget = ColourTarget.End;
                        colourOpen = true;
                    }
                    x += 64;
                    // endOpacity runs from 0 to 1, so a gradient can fade to nothing, while its
                    // start uses the shared opacity drawn next.
                    ui.Number("fade", new Rect(x, y + 2, 200, 24), "End alpha", ref endOpacity, new Widgets.Range(0, 1, " %", "0", 100), 66);
                    x += 212;
                }
                // Every fill tool except Part recolour ends with this shared opacity control.
                ui.Number("fillOpacity", new Rect(x, y + 2, 210, 24), "Opacity", ref opacity, new Widgets.Range(0.05f, 1, " %", "0", 100), 52);
                return;
            }

            if (tool == Tool.Picker)
            {
                // With MaterialShaders the eyedropper offers Colour + material. Without them the
                // branch ends, and no later branch matches Picker, so the bar shows only the
                // caption.
                if (MaterialShaders)
                {
                    pickMaterial = ui.Segments(new Rect(x, y, 300, FitRow), new[] { "Colour only", "Colour + material" }, pickMaterial ? 1 : 0) == 1;
                    return;
                }
            }
            if (tool == Tool.Shape || tool == Tool.FreeShape)
            {
                x = ShapeTools(x, y);
                // Fill, outline and width controls appear only when Subject returns a shape
                // object. Otherwise control falls through the later branches, none of which match
                // these tools, and the bar holds only what ShapeTools drew.
                PaintObject s = Subject();
                if (s != null && s.kind == ObjKind.Shape)
                {
                    x = ObjectSwatch(x, y, "Fill", s.fill, ColourTarget.ShapeFill);
                    x = ObjectSwatch(x, y, "Outline", s.outline, ColourTarget.ShapeOutline);
                    // The outline width is copied to a local because Number takes it by ref. Edit
                    // writes it to s only when Number returns true, so passes with no change make
                    // no edit.
                    float outline = s.shapeOutline;
                    if (ui.Number("shapeOutlineBar", new Rect(x, y + 2, 210, 24), "Width", ref outline, new Widgets.Range(0, 60, " px", "0"), 44))
                        Edit(s, () => s.shapeOutline = outline, true);
                    x += 222;
                    return;
                }
            }
            // Text has no options of its own: it enters here, skips the Image block and matches no
            // later branch.
            if (tool == Tool.Text || tool == Tool.Image)
            {
                if (tool == Tool.Image)
                {
                    // This control always draws with segment 0 lit, and choosing 1 switches to
                    // Stamp. The Stamp branch draws it the other way round, so the two tools
                    // appear as one two-way setting.
                    if (ui.Segments(new Rect(x, y, 260, FitRow), new[] { "Keep editable", "Stamp into paint" }, 0,
                        new[] { "The picture stays an object you can edit", "Each click paints the picture on (Shift+P)" }) == 1)
                        SetTool(Tool.Stamp);
                    x += 276;
                    if (ui.Button(new Rect(x, y, 140, FitRow), "Choose image...", "Pick a PNG or JPG", false))
                        ChooseImage(false);
                    x += 156;
                    // The Library button is drawn only when NativeFileDialog.Available is true;
                    // otherwise x does not advance past it.
                    if (NativeFileDialog.Available)
                    {
                        if (ui.Button(new Rect(x, y, 100, FitRow), "Library...", "Pick from the included stamps", false))
                            OpenLibrary(false);
                        x += 116;
                    }
                    x = SourceButtons(x, y, 16);
                    return;
                }
            }
            if (tool == Tool.Stamp)
            {
                if (ui.Segments(new Rect(x, y, 260, FitRow), new[] { "Keep editable", "Stamp into paint" }, 1) == 0)
                    SetTool(Tool.Image);
                x += 276;
                if (ui.Button(new Rect(x, y, 140, FitRow), "Choose image...", "Pick a PNG or JPG", false))
                    ChooseImage(true);
                x += 156;
                if (NativeFileDialog.Available)
                {
                    if (ui.Button(new Rect(x, y, 100, FitRow), "Library...", "Pick from the included stamps", false))
                        OpenLibrary(true);
                    x += 116;
                }
                // The third argument to SourceButtons depends on the same mirror and RadialOn test
                // that decides below whether Mirror picture is drawn.
                x = SourceButtons(x, y, mirror && !RadialOn ? 836 : 692);
                // The stamp width runs from 0.05 to 30 m. The angle runs from -180 to 180 degrees,
                // and the stamp opacity is the shared opacity field.
                ui.Number("stampWidth", new Rect(x, y + 2, 220, 24), "Width", ref stampSize, new Widgets.Range(0.05f, 30, " m", "0.00", 1, true), 44);
                x += 232;
                ui.Number("stampAngle", new Rect(x, y + 2, 210, 24), "Angle", ref stampRotation, new Widgets.Range(-180, 180, "°", "0"), 42);
                x += 222;
                ui.Number("stampOpacity", new Rect(x, y + 2, 210, 24), "Opacity", ref opacity, new Widgets.Range(0.05f, 1, " %", "0", 100), 52);
                x += 222;
                // Stamping also paints the image reversed; off, the image is put on the same way on both sides.
                if (mirror && !RadialOn && ui.Button(new Rect(x, y, 130, FitRow), "Mirror picture", "Stamp the other side as a mirror image. Off: both sides read the same way.", stampMirror, true))
                {
                    stampMirror = !stampMirror;
                }
                // x advances by 144 whether or not the mirror button was drawn.
                x += 144;
                return;
            }
            if (tool == Tool.Protect)
            {
                x = MaskOptions(x, y);
                return;
            }
            if (tool == Tool.Select)
            {
                // With nothing selected, the hint is chosen in order: an active group first, then
                // any imported layers, and otherwise the basic instruction.
                PaintObject s = selected;
                if (s == null)
                    Widgets.Dim(new Rect(x, y, 700, FitRow), group != null
                        ? group + ": drag inside the green box to move, a corner to resize, the dot to turn."
                        : importedLayers > 0
                            ? "Select a layer under Loaded livery to move, resize or turn it."
                            : "Click an object on the aircraft, or pick it in Layers.");
                else
                {
                    // Resize and Crop are two buttons over one cropMode flag. Each sets only its
                    // own value, so clicking the lit one changes nothing.
                    if (ui.Button(new Rect(x, y, 72, FitRow), "Resize", "The handles change the size", !cropMode, true)) cropMode = false;
                    x += 74;
                    if (ui.Button(new Rect(x, y, 60, FitRow), "Crop", Shortcuts.Tip("The handles trim the picture", Command.Crop), cropMode, true)) cropMode = true;
                    x += 72;
                    // Reset crop appears only in crop mode. It clears gestureOpen, then zeroes all
                    // four crop edges of s through Edit, and x moves the extra 112 only when the
                    // button is shown.
                    if (cropMode && ui.Button(new Rect(x, y, 100, FitRow), "Reset crop", "Show the whole picture again"))
                    { gestureOpen = false; Edit(s, () => s.cropL = s.cropR = s.cropT = s.cropB = 0); }
                    x += cropMode ? 112 : 0;
                    // The flips, like the crop reset, go through Edit rather than setting the
                    // fields on s directly.
                    if (ui.IconButton(new Rect(x, y, FitRow, FitRow), Icon.FlipH, "Flip left to right", s.flipH, true)) Edit(s, () => s.flipH = !s.flipH);
                    x += 32;
                    if (ui.IconButton(new Rect(x, y, FitRow, FitRow), Icon.FlipV, "Flip top to bottom", s.flipV, true)) Edit(s, () => s.flipV = !s.flipV);
                    x += 44;
                    // Duplicate, Flatten and Delete each run their action and then call Touch.
                    if (ui.IconButton(new Rect(x, y, FitRow, FitRow), Icon.Duplicate, Shortcuts.Tip("Duplicate", Command.Duplicate))) { DuplicateObject(s); Touch(); }
                    x += 32;
                    if (ui.IconButton(new Rect(x, y, FitRow, FitRow), Icon.Bake, "Flatten into paint")) { BakeObject(s); Touch(); }
                    x += 32;
                    if (ui.IconButton(new Rect(x, y, FitRow, FitRow), Icon.Trash, Shortcuts.Tip("Delete", Command.Delete))) { DeleteObject(s); Touch(); }
                    x += 44;
                    // The cast to object makes this a plain reference comparison between selected
                    // and s.
                    if (s.kind == ObjKind.Shape && (object)selected == s)
                    {
                        // One button both starts and ends point editing. While PointMode is on it
                        // reads Done and calls LeavePointMode; otherwise it calls EditPoints on s.
                        if (ui.Button(new Rect(x, y, 110, FitRow), PointMode ? "Done" : "Edit points", PointMode ? "Finish editing corners (Enter)" : "Move, add and remove this shape's corners", PointMode))
                        {
                            if (PointMode) LeavePointMode();
                            else EditPoints(s);
                        }
                        x += 122;
                    }
                    Widgets.Dim(new Rect(x, y, 420, FitRow), "Arrow keys nudge 1 cm (Shift: 10 cm)");
                }
                return;
            }
        }

        /// <summary>
        /// Draws the mask controls and returns the x after them. maskMode holds both kinds of mask:
        /// values from MaskMode.Piece up are surface modes, and values below are area modes. The
        /// first control only reads which side of Piece the current value is on.
        /// </summary>
        private float MaskOptions(float x, float y)
        {
            // The kind, then the shapes belonging to it.
            int kind = maskMode >= MaskMode.Piece ? 1 : 0;
            int chosen = ui.Segments(new Rect(x, y, 200, FitRow), new[] { "Paint area", "Whole surface" }, kind,
                new[] { "Mask an area of the surface, painted by hand or picked by shape and colour",
                        "Take a whole piece or mesh out of the paint" });
            x += 216;
            // Switching kind restores the last mode used in that kind, from lastSurfaceMask or
            // lastAreaMask. For example, a user who had chosen Mesh returns to Mesh, not to Piece.
            if (chosen != kind) maskMode = chosen == 1 ? lastSurfaceMask : lastAreaMask;

            MaskMode was = maskMode;
            if (maskMode >= MaskMode.Piece)
            {
                // Piece is MaskMode.Piece and Mesh is Piece + 1. The segment index is added to
                // Piece, and the current index passed in is maskMode minus Piece.
                maskMode = MaskMode.Piece + ui.Segments(new Rect(x, y, 130, FitRow), new[] { "Piece", "Mesh" }, maskMode - MaskMode.Piece,
                    new[] { "Click one connected piece of a model. Click a highlighted surface to bring it back.",
                            "Click a whole mesh. Click a highlighted surface to bring it back." });
                lastSurfaceMask = maskMode;
                x += 142;
                if (ui.Button(new Rect(x, y, 56, FitRow), "Clear", "Bring back every excluded surface", false)) ClearSurfaceMasks();
                x += 68;
            }
            else
            {
                // Area modes are cast straight from the segment index, so the enum must list Wand,
                // Magic, Brush, Erase and Polygon as 0 to 4.
                maskMode = (MaskMode)ui.Segments(new Rect(x, y, 310, FitRow),
                    new[] { "Wand", "Magic", "Brush", "Erase", "Polygon" }, (int)maskMode,
                    new[] { "Click a section to mask it; click it again to clear it. Shift+click adds to the last one.",
                            "Drag to mask only the colour you start on, within the brush circle",
                            "Drag to mask by hand",
                            "Drag to unmask",
                            "Click points around an area, then press Enter. Masks what the camera sees inside the shape." });
                lastAreaMask = maskMode;
                x += 322;
                // Wand shows DetailControls and Polygon shows its shape settings. Magic, Brush and
                // Erase get a Size slider that edits the same size field the brush uses.
                if (maskMode == MaskMode.Wand)
                    x = DetailControls(x, y);
                else if (maskMode == MaskMode.Polygon)
                {
                    // Edges and direction for what Enter does with the shape
                    polySmooth = ui.Segments(new Rect(x, y, 140, FitRow), new[] { "Straight", "Smooth" }, polySmooth ? 1 : 0,
                        new[] { "Straight edges between points", "Curved edges through the points. Shift+click a point to make it sharp" }) == 1;
                    x += 152;
                    polyUnmask = ui.Segments(new Rect(x, y, 140, FitRow), new[] { "Mask", "Unmask" }, polyUnmask ? 1 : 0,
                        new[] { "Enter masks the inside of the shape", "Enter clears the mask inside the shape" }) == 1;
                    x += 152;
                    // Apply is enabled only when polyPoints holds at least three points. It sets
                    // polyClosed before calling ApplyPoly.
                    if (ui.Button(new Rect(x, y, 60, FitRow), "Apply", "Apply the shape (Enter)", false, polyPoints.Count >= 3))
                    { polyClosed = true; ApplyPoly(); }
                    x += 68;
                }
                else
                {
                    ui.Number("maskSize", new Rect(x, y + 2, 190, 24), "Size", ref size, new Widgets.Range(0.02f, 2f, " m", "0.00", 1, true), 40);
                    x += 200;
                }
                // Moving from Polygon to another area mode calls CancelPoly, so an unfinished
                // polygon does not stay open.
                if (was == MaskMode.Polygon && maskMode != MaskMode.Polygon) CancelPoly();
                if (maskMode == MaskMode.Magic)
                {
                    // Match, shown only for Magic, runs from 8 to 120.
                    ui.Number("magicRange", new Rect(x, y + 2, 180, 24), "Match", ref magicRange, new Widgets.Range(8, 120, "", "0"), 48);
                    x += 190;
                }
                if (ui.Button(new Rect(x, y, 62, FitRow), "Invert", "Swap the masked and open areas: mask one section, then Invert to paint only inside it", false)) InvertMask();
                x += 68;
                if (ui.Button(new Rect(x, y, 56, FitRow), "Clear", "Clear the painted mask", false)) ClearMask();
                x += 68;
            }
            // Mask glass is drawn only when HasCanopyGlass is true, and x advances only then.
            if (HasCanopyGlass)
            {
                if (ui.Button(new Rect(x, y, 90, FitRow), "Mask glass", "Mask all canopy glass again (it starts masked). Press again to paint over it.", false)) ToggleGlassMask();
                x += 98;
            }
            // Always show is drawn for both kinds of mask. The last 108 px in the returned x cover
            // this button and its gap.
            if (ui.Button(new Rect(x, y, 100, FitRow), "Always show", "Keep both kinds of mask highlighted while using other tools", maskAlwaysShown))
            { maskAlwaysShown = !maskAlwaysShown; ShowMaskNow(); }
            return x + 108;
        }

        // A label, already chosen colour, you can tell which is which.
        private float ObjectSwatch(float x, float y, string label, Color value, ColourTarget which)
        {
            // The label width grows by 7 px per character plus 8, so Fill gives 36 and Outline
            // gives 57. The swatch starts at x + width, and the returned x leaves 38 px for the
            // swatch and a gap.
            float width = label.Length * 7 + 8;
            Widgets.Dim(new Rect(x, y, width, FitRow), label);
            if (ui.Swatch(new Rect(x + width, y + 3, MaskHeading, MaskHeading), value,
                "Click, then choose the " + label.ToLowerInvariant() + " colour in the Colour panel", colourTarget == which))
            {
                colourTarget = which;
                colourOpen = true;
            }
            return x + width + 38;
        }

        #endregion

        #region Edging and status

        /// <summary>
        /// Sets status and warning to the same string and records the time. DrawWarning checks that
        /// status still equals warning, so any later change to status hides the banner early.
        /// </summary>
        private void Warn(string message) { status = warning = message; warnedAt = Time.realtimeSinceStartup; }

        /// <summary>Warnings shout in the middle of the screen for six seconds and have gone by the end of it.</summary>
        private void DrawWarning()
        {
            // Elapsed time comes from realtimeSinceStartup, which Time.timeScale does not affect.
            // The status check also ends the banner as soon as status holds another message.
            if (warning == null || Time.realtimeSinceStartup - warnedAt > 6f || status != warning) return;
            Rect view = Widgets.R(layout.View);
            // The width is the text width plus 24 of padding, capped at 40 less than the view. A
            // 300 px message in a wide view gives 324, with a text area of 300. In a 200 px view
            // it gives 160, with a text area of 136, and the text wraps onto more lines.
            float width = Mathf.Min(view.width - 40, Widgets.TextWidth(warning, 13, true) + 24);
            // A view 64 px wide or less leaves no text area, so nothing is drawn.
            if (width <= 24) return;
            float fill = width - 24;
            // The height is at least 30; otherwise it is the wrapped text height, rounded up, plus
            // 12.
            float height = Mathf.Max(30, Mathf.Ceil(Widgets.TextHeight(warning, fill, 13, true)) + 12f);
            // The box is centred horizontally in the view and sits 48 px below its top, filled
            // with a fixed, nearly opaque colour.
            Rect box = new Rect(view.center.x - width / 2, view.y + 48, width, height);
            Widgets.Fill(box, new Color(0.55f, 0.30f, 0.05f, 0.96f));
            Widgets.Label(new Rect(box.x + 12f, box.y, fill, height),
                warning, Theme.Text, 13, true, TextAnchor.MiddleCenter, true);
        }

        #endregion
    }
}

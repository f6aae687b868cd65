/*
 * Lets the user move, resize and turn the paint on the active layer, or on every linked layer, as
 * a live preview that is then kept or reverted. It also saves and reloads layer records on the
 * painter, draws the layer list and its properties, and runs the per-frame interface pass with its
 * keyboard routing. BeginSheetTransform copies each painted view into xf. SetTransform, DragSheet
 * and the property fields then change xfMove, xfScale and xfTurn and set xfStale. RedrawTransform
 * rebuilds the live pixels from those copies. EndSheetTransform either records the copies for undo
 * or writes them back. OnGUI scales the GUI matrix, routes pointer and key input, then draws the
 * panels, the popups and at most one modal window.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LiveryStudio
{
    public sealed partial class Paint3D : MonoBehaviour
    {
        /// <summary>
        /// Snapshots every view of every sheet in TransformSet(active) that holds paint, merges
        /// their content bounds per view in frame-local metres, and derives a shared 3D pivot.
        /// Setting xf is what marks a move as open.
        /// </summary>
        private void BeginSheetTransform()
        {
            // A second call during a move would snapshot pixels that are already warped, and the
            // originals that cancel restores would be lost.
            if (xf != null) return;

            var canvases = new List<XfCanvas>();
            // xfAnchor keeps the sheet the move started from, so the panel heading can still say
            // "layers" if the active sheet changes.
            xfAnchor = active;
            for (var v = 0; v < 4; v++)
            {
                xfHas[v] = false;
                xfTurn[v] = 0f;
            }

            // Per-axis sums for a weighted average of the view centres, used for the pivot below.
            var weighted = Vector3.zero;
            var weights = Vector3.zero;
            foreach (var sheet in TransformSet(active))
            {
                for (var v = 0; v < 4; v++)
                {
                    var pixels = PixelsOf(sheet, v);
                    // Blank views get no snapshot, so the move never rewrites them.
                    if (Blank(pixels)) continue;

                    // The clones keep the snapshot apart from the live arrays. Every later warp
                    // reads from it, and a cancel writes it back.
                    canvases.Add(new XfCanvas
                    {
                        Sheet = sheet,
                        View = v,
                        Pixels = (Color32[])pixels.Clone(),
                        Materials = (byte[])MaterialsOf(sheet, v).Clone()
                    });
                    // The bounds treat Content's results as 0..1 fractions of the canvas, centred
                    // on the frame. For example, minX 0.25 on a 2 m wide frame gives (0.25 - 0.5)
                    // * 2 = -0.5 m.
                    Placement.Content(pixels, cw[v], ch[v], out var minX, out var minY, out var maxX, out var maxY);
                    var frame = frames[v];
                    var bounds = Rect.MinMaxRect((minX - 0.5f) * frame.width, (minY - 0.5f) * frame.height,
                        (maxX - 0.5f) * frame.width, (maxY - 0.5f) * frame.height);
                    // Later sheets widen the union for the same view. The first sheet that has
                    // paint in this view sets it directly.
                    xfContent[v] = xfHas[v]
                        ? Rect.MinMaxRect(Mathf.Min(bounds.xMin, xfContent[v].xMin), Mathf.Min(bounds.yMin, xfContent[v].yMin),
                            Mathf.Max(bounds.xMax, xfContent[v].xMax), Mathf.Max(bounds.yMax, xfContent[v].yMax))
                        : bounds;
                    xfHas[v] = true;
                }
            }

            // Returns before xf is set, so no move opens and the tool and selection stay as they
            // are.
            if (canvases.Count == 0)
            {
                status = "There is no paint on this layer to move yet.";
                return;
            }

            // Each painted view votes for the pivot only along the world axes its plane spans. A
            // frame with right (1,0,0) and up (0,1,0) gets axes (1,1,0), so it sets x and y but
            // not z. A side frame spanning z and y supplies z, and y is averaged across both
            // views.
            for (var v = 0; v < 4; v++)
            {
                if (!xfHas[v]) continue;
                var frame = frames[v];
                var centre = frame.centre + frame.right * xfContent[v].center.x + frame.up * xfContent[v].center.y;
                var axes = new Vector3(Mathf.Abs(frame.right.x) + Mathf.Abs(frame.up.x),
                    Mathf.Abs(frame.right.y) + Mathf.Abs(frame.up.y),
                    Mathf.Abs(frame.right.z) + Mathf.Abs(frame.up.z));
                weighted += Vector3.Scale(centre, axes);
                weights += axes;
            }

            // An axis that no painted view spans (weight at most 0.01) takes frame 0's centre
            // instead.
            var fallback = frames[0].centre;
            xfPivot = new Vector3(
                weights.x > 0.01f ? weighted.x / weights.x : fallback.x,
                weights.y > 0.01f ? weighted.y / weights.y : fallback.y,
                weights.z > 0.01f ? weighted.z / weights.z : fallback.z);
            xf = canvases;
            xfMove = Vector3.zero;
            xfScale = 1f;
            // The object selection and group are cleared and the Select tool is forced, so clicks
            // in the view reach the move box instead of painting.
            selected = null;
            group = null;
            if (tool != Tool.Select) SetTool(Tool.Select);
            status = "Moving " + (active.linked ? "the linked layers" : active.name) +
                     ". Press Apply move or Enter to keep it, Esc to cancel.";
        }

        /// <summary>
        /// Projects the 3D pivot onto the view's frame as metres along right and up from the frame
        /// centre.
        /// </summary>
        private P2 PivotIn(int view)
        {
            var frame = frames[view];
            return new P2(Vector3.Dot(xfPivot - frame.centre, frame.right), Vector3.Dot(xfPivot - frame.centre, frame.up));
        }

        /// <summary>
        /// Any part of the move along the view's normal is dropped. For example, xfMove (0,0,1) on
        /// a frame spanning x and y gives (0,0), so that view does not shift.
        /// </summary>
        private P2 MoveIn(int view)
        {
            var frame = frames[view];
            return new P2(Vector3.Dot(xfMove, frame.right), Vector3.Dot(xfMove, frame.up));
        }

        /// <summary>
        /// Treats the move as identity when there is no offset, the scale is within 0.0001 of 1,
        /// and the four view turns add up to under 0.001 degrees.
        /// </summary>
        private bool Unchanged =>
            xfMove == Vector3.zero &&
            Mathf.Abs(xfScale - 1f) < 0.0001f &&
            Mathf.Abs(xfTurn[0]) + Mathf.Abs(xfTurn[1]) + Mathf.Abs(xfTurn[2]) + Mathf.Abs(xfTurn[3]) < 0.001f;

        /// <summary>
        /// Clamps each move axis to ±60 m and the scale to 0.05..20, then only marks the preview
        /// stale. The pixels are rebuilt later in RedrawTransform, so several changes in one frame
        /// cost one warp.
        /// </summary>
        private void SetTransform(Vector3 move, float scale)
        {
            if (xf == null) return;
            xfMove = new Vector3(Mathf.Clamp(move.x, -60f, 60f), Mathf.Clamp(move.y, -60f, 60f), Mathf.Clamp(move.z, -60f, 60f));
            xfScale = Mathf.Clamp(scale, 0.05f, 20f);
            xfStale = true;
        }

        /// <summary>
        /// Every canvas is rebuilt from its untouched snapshot, never from the current warped
        /// pixels, so repeated drags do not compound resampling blur.
        /// </summary>
        private void RedrawTransform()
        {
            if (!xfStale || xf == null) return;
            xfStale = false;
            foreach (var canvas in xf)
            {
                var view = canvas.View;
                // At identity the snapshot is copied back instead of warped. The clones stop the
                // live sheet from sharing arrays with the snapshot.
                if (Unchanged)
                {
                    SetPixels(canvas.Sheet, view, (Color32[])canvas.Pixels.Clone(), (byte[])canvas.Materials.Clone());
                }
                else
                {
                    // Source and destination are the same canvas size. Placement.Inverse turns
                    // pivot, move, scale and this view's turn into the map that Warp samples with.
                    Placement.Warp(canvas.Pixels, canvas.Materials, cw[view], ch[view], cw[view], ch[view],
                        Placement.Inverse(frames[view].width, frames[view].height, PivotIn(view), MoveIn(view), xfScale, xfTurn[view]),
                        out var pixels, out var materials);
                    SetPixels(canvas.Sheet, view, pixels, materials);
                }

                MarkAll(view);
            }
        }

        /// <summary>
        /// With keep set, commits the move as one undo step. Without it, puts the snapshots back.
        /// </summary>
        private void EndSheetTransform(bool keep)
        {
            if (xf == null) return;

            var changed = !Unchanged;
            // Forces one final rebuild so that changes made since the last redraw are in the
            // pixels before the snapshots are dropped.
            if (changed && keep)
            {
                xfStale = true;
                RedrawTransform();
            }

            var canvases = xf;
            xf = null;
            // Clearing sheetDrag ends any drag on the move box that is still in progress.
            sheetDrag = -1;
            xfStale = false;
            // With no change there is nothing to record or restore, whether the move was kept or
            // cancelled.
            if (!changed) return;

            if (keep)
            {
                // The undo step holds the pre-move pixels, indexed by sheet id * 4 + view. For
                // example, sheet 2, view 3 goes to slot 11.
                var step = new Step();
                foreach (var canvas in canvases)
                {
                    var index = canvas.Sheet.id * 4 + canvas.View;
                    step.px[index] = canvas.Pixels;
                    step.mi[index] = canvas.Materials;
                }

                undo.Add(step);
                // A new edit makes the redo history invalid.
                redo.Clear();
                TrimUndo();
                Touch();
                status = "Layer move applied.";
                return;
            }

            // The snapshots become the live arrays themselves. This is possible because xf has
            // already been dropped and nothing else holds them.
            foreach (var canvas in canvases)
            {
                SetPixels(canvas.Sheet, canvas.View, canvas.Pixels, canvas.Materials);
                MarkAll(canvas.View);
            }

            status = "Layer move cancelled.";
        }

        private Sheet SheetById(int id)
        {
            return sheets.Find(s => s.id == id);
        }

        /// <summary>
        /// Among views that have content, picks the one whose normal points most toward the camera.
        /// Returns -1 when no view has content.
        /// </summary>
        private int FacingSheetView()
        {
            var best = -1;
            var bestFacing = float.MinValue;
            for (var v = 0; v < 4; v++)
            {
                if (!xfHas[v]) continue;
                var facing = Vector3.Dot(frames[v].normal, -cam.transform.forward);
                if (facing > bestFacing)
                {
                    bestFacing = facing;
                    best = v;
                }
            }

            return best;
        }

        /// <summary>
        /// Builds the on-screen move box for the facing view. The content centre is moved by pivot,
        /// move, scale and turn. The size is scaled, with 0.1 as the minimum. The centre is
        /// raised along the normal by SurfaceHeight so the box lies on the model. Returns false
        /// when no move is open or no view has content.
        /// </summary>
        private bool SheetBox(out ObjectTransform.Box box, out Vector3 centre, out int view)
        {
            box = default(ObjectTransform.Box);
            centre = Vector3.zero;
            view = -1;
            if (xf == null) return false;

            view = FacingSheetView();
            if (view < 0) return false;

            var content = xfContent[view];
            var moved = Placement.Move(new P2(content.center.x, content.center.y), PivotIn(view), MoveIn(view), xfScale, xfTurn[view]);
            box.W = Mathf.Max(0.1f, content.width * xfScale);
            box.H = Mathf.Max(0.1f, content.height * xfScale);
            box.Rotation = xfTurn[view];
            var frame = frames[view];
            centre = frame.centre + frame.right * moved.x + frame.up * moved.y + frame.normal * SurfaceHeight(view, moved.x, moved.y);
            return true;
        }

        /// <summary>
        /// The handle point is rotated by the box turn, placed in 3D along the frame axes around
        /// centre, and projected with ToScreen. All handles share the surface height already in
        /// centre.
        /// </summary>
        private Vector2 SheetHandle(ObjectTransform.Box box, Vector3 centre, int view, int handle, Rect rect)
        {
            var local = ObjectTransform.Rotate(ObjectTransform.HandlePoint(box, handle), box.Rotation);
            ToScreen(centre + frames[view].right * local.x + frames[view].up * local.y, rect, out var screen);
            return screen;
        }

        private void DrawSheetBox(Rect view)
        {
            if (!SheetBox(out var box, out var centre, out var sheetFrame)) return;

            var colour = new Color(0.85f, 0.55f, 1f, 0.95f);
            // Outlines the box by joining handles 0..3 in order and wrapping 3 back to 0. Handle 8
            // is the turn handle, drawn larger and in green.
            for (var i = 0; i < 4; i++)
                Line(SheetHandle(box, centre, sheetFrame, i, view), SheetHandle(box, centre, sheetFrame, (i + 1) % 4, view), colour, 2f);
            Line(SheetHandle(box, centre, sheetFrame, 6, view), SheetHandle(box, centre, sheetFrame, 8, view), colour, 1f);
            foreach (var handle in new[] { 0, 1, 2, 3, 8 })
                Dot(SheetHandle(box, centre, sheetFrame, handle, view), handle == 8 ? 5f : 4.5f,
                    handle == 8 ? new Color(0.3f, 1f, 0.5f) : Color.white);
        }

        /// <summary>
        /// Picks the handle closest to the pointer within CloseRadius. With none in reach,
        /// sheetDrag takes WholeBoxDrag, which DragSheet treats as moving the whole box. The press is
        /// refused if the pointer ray misses the view plane.
        /// </summary>
        private bool SheetDown(Vector2 mouse, Vector2 normalised, Rect view)
        {
            if (!SheetBox(out var box, out var centre, out var sheetFrame)) return false;

            var handle = -1;
            var nearest = CloseRadius;
            foreach (var h in new[] { 0, 1, 2, 3, 8 })
            {
                var distance = (SheetHandle(box, centre, sheetFrame, h, view) - mouse).magnitude;
                if (distance < nearest)
                {
                    nearest = distance;
                    handle = h;
                }
            }

            if (!PlanePoint(sheetFrame, centre, normalised, out var local)) return false;

            // Keeps the state at the press, so each drag step is measured from the press rather
            // than added step by step.
            sheetDrag = handle < 0 ? WholeBoxDrag : handle;
            sheetView = sheetFrame;
            sheetPress = centre;
            sheetPressLocal = local;
            sheetStartMove = xfMove;
            sheetStartScale = xfScale;
            sheetStartTurn = xfTurn[sheetFrame];
            return true;
        }

        /// <summary>
        /// Three drag modes apply to the view and plane fixed at the press. WholeBoxDrag moves the
        /// box. Handle 8 turns it. Any other handle scales it.
        /// </summary>
        private void DragSheet(Vector2 normalised, bool shift)
        {
            if (sheetDrag < 0 || !PlanePoint(sheetView, sheetPress, normalised, out var local)) return;

            var frame = frames[sheetView];
            if (sheetDrag == WholeBoxDrag)
            {
                // The plane offset since the press becomes a world move along the frame's right
                // and up, added to the move at the press. The scale is left as it is.
                var delta = local - sheetPressLocal;
                SetTransform(sheetStartMove + frame.right * delta.x + frame.up * delta.y, xfScale);
                return;
            }

            if (sheetDrag == 8)
            {
                // Turns by the change in angle of the pointer around the box centre since the
                // press. Shift snaps the result to 15 degrees: 10 at the press plus a 37 degree
                // sweep gives 47, which snaps to 45. Only this view's turn changes, and it is
                // marked stale directly because SetTransform does not cover turns.
                var turn = sheetStartTurn + (float)((Math.Atan2(local.y, local.x) - Math.Atan2(sheetPressLocal.y, sheetPressLocal.x)) * 180d / Math.PI);
                if (shift) turn = Mathf.Round(turn / 15f) * 15f;
                xfTurn[sheetView] = ObjectTransform.Wrap(turn);
                xfStale = true;
                return;
            }

            // Scale equals the starting scale times the ratio of pointer distances from the
            // centre. For example, pressed 0.5 m out and now 0.75 m out gives ×1.5. The guard
            // avoids dividing by a near-zero distance after a press on the centre.
            if (sheetPressLocal.Length > 0.01f)
                SetTransform(xfMove, sheetStartScale * local.Length / sheetPressLocal.Length);
        }

        /// <summary>
        /// Writes nothing when the layers are in their starting state: no mask and a single
        /// visible, unlinked sheet named "Paint 1". Otherwise every sheet is saved in order.
        /// </summary>
        private void StoreSheets(LiveryPainter painter)
        {
            painter.PaintSheets.Clear();
            if (!HasMask && sheets.Count == 1 && sheets[0].visible && !sheets[0].linked && sheets[0].name == "Paint 1") return;

            foreach (var sheet in sheets)
            {
                var record = new LiveryPaintSheetRecord
                {
                    Name = sheet.name,
                    Visible = sheet.visible,
                    Linked = sheet.linked,
                    Active = sheet == active
                };
                // Stores the whole material table in order, so a stored material byte indexes this
                // list. LoadSheets relies on that order to remap bytes.
                foreach (var mat in mats)
                    record.Materials.Add(new Vector3(mat.spec, mat.gloss, mat.metal));

                // Each painted view keeps its canvas size and frame centre and size. LoadSheets
                // uses them to refit the paint if the model's frames differ.
                for (var v = 0; v < 4; v++)
                {
                    var pixels = PixelsOf(sheet, v);
                    if (Blank(pixels)) continue;
                    record.Pixels[v] = (Color32[])pixels.Clone();
                    record.MaterialMap[v] = (byte[])MaterialsOf(sheet, v).Clone();
                    record.Width[v] = cw[v];
                    record.Height[v] = ch[v];
                    record.FrameCentre[v] = frames[v].centre;
                    record.FrameSize[v] = new Vector2(frames[v].width, frames[v].height);
                }

                painter.PaintSheets.Add(record);
            }
        }

        /// <summary>
        /// Returns false without touching the current sheets when there are no records. At most 8
        /// sheets are loaded.
        /// </summary>
        private bool LoadSheets(LiveryPainter painter)
        {
            if (painter.PaintSheets.Count == 0) return false;

            sheets.Clear();
            active = null;
            Sheet wasActive = null;
            var loaded = new List<Sheet>();
            foreach (var record in painter.PaintSheets)
            {
                if (loaded.Count >= 8) break;

                var sheet = NewSheet(record.Name);
                sheet.visible = record.Visible;
                sheet.linked = record.Linked;
                loaded.Add(sheet);
                if (record.Active) wasActive = sheet;

                // Maps stored material bytes to indices in the current table. Index 0 always stays
                // 0, and an entry with a negative first value also maps to 0. For the others,
                // MaterialIndex is called with true.
                var remap = new byte[256];
                for (var m = 1; m < record.Materials.Count && m < 256; m++)
                {
                    var mat = record.Materials[m];
                    remap[m] = mat.x >= 0f ? MaterialIndex(mat.x, mat.y, mat.z, true) : (byte)0;
                }

                for (var v = 0; v < 4; v++)
                {
                    // A view with no stored pixels is left untouched on the new sheet.
                    if (record.Pixels[v] == null) continue;

                    var frame = frames[v];
                    var materials = new byte[record.MaterialMap[v].Length];
                    for (var i = 0; i < materials.Length; i++)
                        materials[i] = remap[record.MaterialMap[v][i]];

                    // The stored pixels are copied directly when the canvas sizes match and either
                    // Stretch is set or the frame has not moved or resized beyond small
                    // tolerances.
                    var sameSize = record.Width[v] == cw[v] && record.Height[v] == ch[v];
                    if (sameSize && (record.Stretch ||
                                     (frame.centre - record.FrameCentre[v]).sqrMagnitude < 1e-06f &&
                                     Mathf.Abs(frame.width - record.FrameSize[v].x) < 0.003f &&
                                     Mathf.Abs(frame.height - record.FrameSize[v].y) < 0.003f))
                    {
                        sheet.px[v] = (Color32[])record.Pixels[v].Clone();
                        sheet.mi[v] = materials;
                    }
                    else
                    {
                        var shift = frame.centre - record.FrameCentre[v];
                        var shiftX = Vector3.Dot(shift, frame.right);
                        var shiftY = Vector3.Dot(shift, frame.up);
                        var oldWidth = record.FrameSize[v].x;
                        var oldHeight = record.FrameSize[v].y;
                        // Otherwise an affine map takes new 0..1 canvas coordinates to old ones.
                        // For example, with the old width 2 and the new width 4 on the same
                        // centre, u = 0.5 maps to 2*0.5 + (0-2)/2 + 0.5 = 0.5 and u = 0 maps to
                        // -0.5, so the old paint fills the middle half. Stretch or an invalid old
                        // size uses the identity map.
                        var map = record.Stretch || oldWidth <= 0f || oldHeight <= 0f
                            ? new[] { 1f, 0f, 0f, 0f, 1f, 0f }
                            : new[]
                            {
                                frame.width / oldWidth, 0f, (shiftX - frame.width / 2f) / oldWidth + 0.5f,
                                0f, frame.height / oldHeight, (shiftY - frame.height / 2f) / oldHeight + 0.5f
                            };
                        Placement.Warp(record.Pixels[v], materials, record.Width[v], record.Height[v], cw[v], ch[v], map,
                            out sheet.px[v], out sheet.mi[v]);
                    }
                }
            }

            // Non-empty because at least one record exists. The first sheet's arrays become the
            // working px and mi buffers, and its own slots are cleared, so each array has only one
            // holder. Blank views get zeroed arrays of canvas size.
            var first = loaded[0];
            sheets.AddRange(loaded);
            for (var v = 0; v < 4; v++)
            {
                px[v] = first.px[v] ?? new Color32[cw[v] * ch[v]];
                mi[v] = first.mi[v] ?? new byte[cw[v] * ch[v]];
                first.px[v] = null;
                first.mi[v] = null;
            }

            active = first;
            // Activate is called only when a record was flagged active. Otherwise the first sheet
            // stays active.
            if (wasActive != null) Activate(wasActive);
            for (var v = 0; v < 4; v++) MarkAll(v);
            return true;
        }

        /// <summary>
        /// Draws rows from the last sheet to the first, so the newest layer is on top. Returns the
        /// y below the rows.
        /// </summary>
        private float SheetRows(float y, float w, float rowHeight)
        {
            for (var i = sheets.Count - 1; i >= 0; i--)
            {
                var sheet = sheets[i];
                var row = new Rect(2f, y, w, rowHeight - 2f);
                // The active row is highlighted only when no object or group is selected and the
                // Protect tool is not in use.
                if (sheet == active && selected == null && group == null && tool != Tool.Protect)
                    Widgets.Fill(row, Theme.AccentSoft);
                else if (ui.Over(row))
                    Widgets.Fill(row, Theme.Hover);

                var eye = new Rect(6f, y + 5f, MaskHeading, MaskHeading);
                ui.DrawIcon(new Rect(eye.x + 2f, eye.y + 2f, 18f, 18f), sheet.visible ? Icon.Eye : Icon.EyeOff,
                    Widgets.C(sheet.visible ? Theme.Text : Theme.Dim));
                ui.Hint(eye, sheet.visible ? "Hide (hidden layers aren't applied)" : "Show");
                if (ui.Clicked(eye, true))
                {
                    // After a toggle the method returns at once, so the rows below are not drawn
                    // in this pass.
                    ToggleSheetVisible(sheet);
                    return y + rowHeight;
                }

                ui.DrawIcon(new Rect(38f, y + 7f, 18f, 18f), Icon.Brush, Widgets.C(sheet.visible ? Theme.Text : Theme.Dim));

                var link = new Rect(w - 26f, y + 5f, MaskHeading, MaskHeading);
                if (sheet.linked) Widgets.Fill(link, Theme.Accent);
                ui.DrawIcon(new Rect(link.x + 2f, link.y + 2f, 18f, 18f), Icon.Link, Widgets.C(sheet.linked ? Theme.Text : Theme.Dim));
                ui.Hint(link, sheet.linked
                    ? "Linked: moves with the other linked layers (click to unlink)"
                    : "Link, to move and resize together with other linked layers");
                if (ui.Clicked(link, true))
                {
                    ToggleSheetLink(sheet);
                    return y + rowHeight;
                }

                var name = new Rect(64f, y + 4f, w - 94f, 24f);
                if (renamingSheet == sheet)
                {
                    var e = Event.current;
                    var finished = e.type == EventType.KeyDown && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.Escape);
                    // Stored in top-level coordinates by adding ui.Offset, so CloseRename can test
                    // raw mouse positions against it.
                    renameArea = new Rect(name.position + ui.Offset, name.size);
                    var text = ui.TextBox("renameSheet", name, sheet.name, 32, false);
                    // The field takes the keyboard once it exists, or the typing would run shortcuts.
                    if (renameFocus && e.type == EventType.Repaint)
                    {
                        GUI.FocusControl("renameSheet");
                        renameFocus = false;
                    }

                    if (text != sheet.name)
                    {
                        sheet.name = text;
                        Touch();
                    }

                    // Enter or Escape ends the rename. A blank name is replaced by FreeName("Paint
                    // ").
                    if (finished)
                    {
                        if (sheet.name.Trim().Length == 0) sheet.name = FreeName("Paint ");
                        renamingSheet = null;
                        // The keyboard goes back to the shortcuts.
                        if (GUI.GetNameOfFocusedControl() == "renameSheet") GUIUtility.keyboardControl = 0;
                    }
                }
                else
                {
                    Widgets.Label(name, sheet.name, sheet.visible ? Theme.Text : Theme.Dim, 13, false, TextAnchor.MiddleLeft, false);
                    ui.Hint(name, "Click to paint on this layer, double-click to rename");
                    if (ui.Clicked(row, true))
                    {
                        // A second click on the same sheet within 0.4 s starts a rename. Every
                        // click also selects the sheet.
                        if (lastSheetClicked == sheet && Time.realtimeSinceStartup - lastSheetClick < 0.4f)
                        {
                            renamingSheet = sheet;
                            renameFocus = true;
                        }
                        lastSheetClicked = sheet;
                        lastSheetClick = Time.realtimeSinceStartup;
                        SelectSheet(sheet);
                    }
                }

                y += rowHeight;
            }

            return y;
        }

        private void CloseRename(Vector2 at)
        {
            // Runs on each mouse down. It returns when nothing is being renamed or the click lands
            // inside the rename box. Otherwise it ends both kinds of rename and repairs a blank
            // sheet name.
            if (renaming == null && renamingSheet == null || renameArea.Contains(at)) return;
            if (renamingSheet != null && renamingSheet.name.Trim().Length == 0)
                renamingSheet.name = FreeName("Paint ");
            renaming = null;
            renamingSheet = null;
        }

        /// <summary>
        /// Shows a count and a start button when no move is open. During a move it shows the move
        /// and size fields and the apply and cancel buttons.
        /// </summary>
        private void SheetProperties(ref float y, float w)
        {
            if (xf == null)
            {
                Widgets.Dim(new Rect(4f, y, w, 20f), sheets.Count + " of " + 8 + " paint layers. Painting goes to this one.");
                y += 26f;
                if (ui.Button(new Rect(4f, y, w, FitRow), active.linked ? "Move linked layers" : "Move this layer",
                        "Move, resize or turn the paint on this layer", false, true, null))
                    BeginSheetTransform();
                y += 38f;
                return;
            }

            Widgets.Label(new Rect(4f, y, w, 20f), "Move the layer" + (xfAnchor.linked ? "s" : "") + " (metres)",
                Theme.Text, 13, true, TextAnchor.MiddleLeft, false);
            y += 24f;

            var move = xfMove;
            // The facing view is passed only when views 0 and 1 hold no content. Otherwise -1 is
            // passed.
            var facing = !xfHas[0] && !xfHas[1] ? FacingSheetView() : -1;
            if (LayerMoveFields("sheet", facing, ref move, ref y, w)) SetTransform(move, xfScale);

            var scale = xfScale;
            if (ui.Number("sheetSize", new Rect(4f, y, w, 24f), "Size", ref scale,
                    new Widgets.Range(0.05f, 20f, " %", "0", 100f, true), 66f, true))
                SetTransform(xfMove, scale);
            y += 30f;

            if (ui.Button(new Rect(4f, y, w / 2f - 3f, FitRow), "Apply move", "Keep the new position (Enter)", false, true, Theme.Accent))
                EndSheetTransform(true);
            if (ui.Button(new Rect(4f + w / 2f + 3f, y, w / 2f - 3f, FitRow), "Cancel move", "Put the paint back (Esc)", false, true, null))
                EndSheetTransform(false);
            y += 36f;

            Widgets.Dim(new Rect(4f, y, w, 20f), "Drag the purple box on the aircraft too.");
            y += 24f;
        }

        /// <summary>
        /// Lists the layers top first, as the panel shows them, with hidden and linked marks and
        /// whether a move is open.
        /// </summary>
        private string SheetSummary()
        {
            var names = new List<string>();
            for (var i = sheets.Count - 1; i >= 0; i--)
                names.Add(sheets[i].name + (sheets[i].visible ? "" : "(hidden)") + (sheets[i].linked ? "(linked)" : ""));
            return "paint layers " + sheets.Count + " [" + string.Join(", ", names.ToArray()) + "] active " + active.name +
                   (xf != null ? " moving" : "");
        }

        private static MenuItem Item(string label, Action action, string shortcut = "", bool enabled = true, bool isChecked = false)
        {
            return new MenuItem { Label = label, Action = action, Shortcut = shortcut, Enabled = enabled, Checked = isChecked };
        }

        /// <summary>
        /// While any of these is open, shortcuts other than Cancel are ignored and popups are not
        /// drawn.
        /// </summary>
        private bool ModalOpen =>
            dialog != null || filesOpen || explorerOpen || exportPath != null || helpOpen || guidePage >= 0;

        /// <summary>
        /// Closes any open menu. The new dialog replaces any dialog already showing.
        /// </summary>
        private void Ask(string heading, string message, params Choice[] choices)
        {
            menu = null;
            dialog = new Dialog { Title = heading, Message = message, Choices = choices };
        }

        private void RecolourNotice(string message)
        {
            Ask("Part recolour changed nothing", message, new Choice("OK", null, Theme.Accent));
        }

        private void AskText(string heading, string message, string initial, Action<string> entered)
        {
            menu = null;
            dialog = new Dialog { Title = heading, Message = message, Input = initial, Entered = entered };
        }

        private static bool MouseHeld => Input.GetMouseButton(0);

        /// <summary>
        /// Skips everything until the editor is ready, visible and has a camera. The layout and
        /// matrix are rebuilt on every event, so drawing works in unscaled layout units.
        /// </summary>
        private void OnGUI()
        {
            if (!ready || !visible || cam == null) return;
            if (ui == null) ui = new Widgets();
            if (focusStale)
            {
                GUIUtility.keyboardControl = 0;
                focusStale = false;
            }

            var e = Event.current;
            var oldMatrix = GUI.matrix;
            var oldDepth = GUI.depth;
            // rawType is read so that a release still counts after the event has been used during
            // the pass. The finally block needs it to end drags.
            var mouseUp = e.rawType == EventType.MouseUp;
            try
            {
                layout = StudioLayout.Make(Screen.width, Screen.height, uiSize, colourOpen, materialOpen, MaterialShaders);
                GUI.depth = -200;
                GUI.matrix = Matrix4x4.Scale(new Vector3(layout.Scale, layout.Scale, 1f));
                ui.Offset = Vector2.zero;
                ui.PixelScale = layout.Scale;
                ui.TopMouse = e.mousePosition;
                ui.PopupOpen = menu != null || fontsOpen || shapesOpen || symmetryOpen;
                ui.Popup = menu != null ? popup
                    : symmetryOpen ? SymmetryPanelRect()
                    : shapesOpen ? ShapePickerRect()
                    : FontPopupRect();
                ui.Modal = ModalOpen || BusyJob.Active;
                ui.Overlay = false;
                ui.Unclip();

                // A click outside an open popup closes it. Buttons other than the left one close
                // only the menu. The left button closes the font, shape and symmetry popups, and
                // also the menu unless the click is on the top bar, where the event is left for
                // the bar.
                if (e.type == EventType.MouseDown)
                {
                    GUIUtility.keyboardControl = 0;
                    CloseRename(e.mousePosition);
                    ui.PointerDown(e.mousePosition);
                    var onTopBar = e.mousePosition.y < 38f;
                    if (ui.PopupOpen && !ui.Popup.Contains(e.mousePosition) && !ModalOpen)
                    {
                        if (e.button != 0)
                        {
                            menu = null;
                        }
                        else
                        {
                            fontsOpen = false;
                            shapesOpen = false;
                            symmetryOpen = false;
                            if (!onTopBar)
                            {
                                menu = null;
                                e.Use();
                            }
                        }
                    }
                }

                // Keys are handled before drawing, so a shortcut's effect shows in this frame's
                // panels.
                HandleKeys(e);

                // Ctrl, Alt or Cmd with the wheel steps the interface size at most once every 0.07
                // s. Scrolling up (negative delta) enlarges it. The wheel event is consumed either
                // way.
                if (e.type == EventType.ScrollWheel && (e.control || e.alt || e.command) && !BusyJob.Active)
                {
                    if (e.delta.y != 0f && Time.realtimeSinceStartup - uiWheelAt > 0.07f)
                    {
                        uiWheelAt = Time.realtimeSinceStartup;
                        StepUiSize(e.delta.y > 0f ? -1 : 1);
                    }

                    e.Use();
                }

                // Later draws sit on top: the background and view first, then the bars, then the
                // popups and the one modal window.
                Widgets.Fill(new Rect(0f, 0f, layout.Width, layout.Height), Theme.Window);
                DrawView(e);
                DrawSidePanels();
                DrawToolStrip();
                DrawOptionsBar();
                DrawTopBar();
                DrawStatusBar();

                ui.Overlay = true;
                if (!ModalOpen)
                {
                    DrawMenuPopup();
                    DrawFontPopup();
                    DrawShapePicker();
                    DrawSymmetryPanel();
                }

                // Only one modal is drawn, in the same priority order that HandleKeys closes them
                // on Cancel.
                if (dialog != null) DrawDialog();
                else if (filesOpen) DrawFileDialog();
                else if (exportPath != null) DrawExport();
                else if (explorerOpen) DrawExplorer();
                else if (helpOpen) DrawHelp();
                else if (guidePage >= 0) DrawGuide();
                ui.Overlay = false;

                ui.DrawTooltip(layout.Width, layout.Height);
                // Mouse and wheel events are consumed so they do not pass through to other GUI
                // drawn below.
                if (e.isMouse || e.type == EventType.ScrollWheel) e.Use();
                if (e.type == EventType.Repaint)
                {
                    // A successful repaint resets the failure count, so only a run of failing
                    // events with no good repaint leads to GiveUp.
                    guiFailures = 0;
                    ui.EndFrame();
                }
            }
            catch (ExitGUIException)
            {
                // Unity throws ExitGUIException to end a GUI pass early, so it must not be counted
                // as an error.
                throw;
            }
            catch (Exception ex)
            {
                // Each distinct message is logged once. The status bar shows it every time.
                if (guiError != ex.Message)
                {
                    guiError = ex.Message;
                    Debug.LogError("[Studio] interface error: " + ex);
                }

                status = "Interface error (details in KSP.log): " + ex.Message;
                if (++guiFailures > 90) GiveUp(ex.Message);
            }
            finally
            {
                // Runs even after an error, so a drag or gesture cannot stay stuck once the button
                // is released.
                if (mouseUp && ui != null)
                {
                    ui.ActiveDrag = null;
                    gestureOpen = false;
                }

                GUI.matrix = oldMatrix;
                GUI.depth = oldDepth;
            }
        }

        /// <summary>
        /// Tries to keep the work first. If the commit fails it is only logged, and the editor
        /// still notifies the painter and shuts.
        /// </summary>
        private void GiveUp(string reason)
        {
            try
            {
                Commit();
            }
            catch (Exception ex)
            {
                Debug.LogError("[Studio] keeping work failed: " + ex);
            }

            if (LiveryPainter.Instance != null)
                LiveryPainter.Instance.Notify("Livery Studio closed after an interface error: " + reason);
            Shut();
        }

        private void HandleKeys(Event e)
        {
            // Keys are ignored while a text field is editing or a busy job runs.
            if (e.type != EventType.KeyDown || e.keyCode == KeyCode.None) return;
            if (ui.Editing || BusyJob.Active) return;

            // While a control has keyboard focus, only Escape is handled, and it just drops the
            // focus.
            if (GUIUtility.keyboardControl != 0)
            {
                if (e.keyCode == KeyCode.Escape)
                {
                    GUIUtility.keyboardControl = 0;
                    e.Use();
                }

                return;
            }

            // Ctrl and Cmd count as the same modifier when looking up the shortcut.
            var command = Shortcuts.Find(e.keyCode.ToString(), e.control || e.command, e.shift);
            if (command == Command.None) return;

            // With a modal open only Cancel works, and it closes the topmost modal in drawing
            // priority. Help and the guide close together.
            if (ModalOpen)
            {
                if (command != Command.Cancel) return;

                if (dialog != null)
                {
                    dialog = null;
                }
                else if (filesOpen)
                {
                    filesOpen = false;
                }
                else if (exportPath != null)
                {
                    CloseExport();
                }
                else if (explorerOpen)
                {
                    CloseExplorer();
                }
                else
                {
                    helpOpen = false;
                    guidePage = -1;
                }

                e.Use();
                return;
            }

            Run(command, e.shift);
            e.Use();
        }
    }
}

/*
 * Draws the livery workspace over the viewport and acts on it. The camouflage panel reads and
 * writes the camo fields on every IMGUI pass. On a repaint with the mouse up, it compares
 * placement and look keys to decide whether to rebuild the shapes, recolour them or replace the
 * picked one. The fit box runs as a press, drag and release cycle: FitBoxDown finds a handle and
 * calls BeginFitDrag, DragFitBox turns pointer positions in the view's plane into scale factors or
 * a move, FitBoxNow previews them, and EndFitBoxDrag passes the result to StretchLivery, which
 * records an undo step and remaps pictures, sheets, markings and the box. Pins follow the same
 * cycle through PinDown, DragPin and EndPinDrag, and an optional mirrored twin moves with each
 * one. Fields such as fitDrag, fitBox, pins and pinDrag carry this state from one event to the
 * next.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LiveryStudio
{
    // The workspace drawn over the viewport every frame:
    //
    //   - the camouflage panel, with its styles, colours, presets and the
    //     editor for a picked shape.
    //   - the Adjust box that stretches or moves the whole livery in the view
    //     facing the camera.
    //   - the draggable pins, with the twin that mirrors each across the
    //     fuselage, so both sides come out symmetrical from one action.
    public sealed partial class Paint3D : MonoBehaviour
    {
        /// <summary>
        /// Runs on every IMGUI event. Layout and edits happen on each pass, but rebuilding the
        /// pattern waits for a repaint with the mouse button up.
        /// </summary>
        private void DrawCamoPanel(Rect view)
        {
            // Leaving the Camo tool, showing findings or opening the fit panel drops any picked
            // shape, so its outline and edit fields do not linger while the panel is hidden.
            if (tool != Tool.Camo || findings != null || fitPanel)
            {
                Unpick();
                return;
            }
            // Runs before CamoOn and the camo fields are read, so everything below works from the
            // state it leaves.
            RecallCamo();
            bool on = CamoOn;
            // Before a layer exists, a zero style with flow off falls back to Splinter, so the
            // style segments always show a choice.
            if (!on && camoStyle == 0 && !camoFlow) camoStyle = CamoPattern.Style.Splinter;
            bool splinter = camoStyle == CamoPattern.Style.Splinter;
            // A shape counts as picked only on an existing Splinter layer with camoPick a valid
            // index into camoShapes. This check also guards every camoShapes[camoPick] read
            // further down.
            bool picked = on && splinter && camoShapes != null && camoPick >= 0
                && camoPick < camoShapes.Count;
            if (on) DrawShapeOutline(view);
            float width = 300f, x = view.x + 10f + 0f, y = view.y + 46f;
            // The panel is 522 tall when a shape is picked, to fit its editor, 402 with the layer
            // on, and 370 before any layer exists, when only the Apply button follows the common
            // rows.
            Rect panel = new Rect(x, y, width, on ? (picked ? 522 : 402) : 370);
            Widgets.Fill(panel, Theme.Panel);
            Widgets.Outline(panel, Widgets.C(Theme.Hover));
            float pad = x + 10f;
            float top = panel.y + 6f;
            float inner = panel.width - 20f;
            Widgets.Label(new Rect(pad, top, inner, 24f), CamoLayer, Theme.Text, HeadingFontSize, true);
            if (ui.Button(new Rect(pad + inner - 60, top, 60, MaskHeading), "Reset",
                "Restore every camouflage setting to its default.", false, true, null))
                ResetCamoCard();
            top += FitRow;
            // The current style is passed as its index in CamoStyles. The call returns the index
            // of the chosen segment.
            int style = ui.Segments(new Rect(pad, top, inner, 26f), CamoStyleNames,
                Array.IndexOf(CamoStyles, camoStyle), new[] {
                "Large angular shards", "Small pixel blocks",
                "Bold aggressor-squadron shapes",
                "Curved colour patches flow across the body and wings. Size controls their width." });
            // Fields change only when the style really changes. Choosing Patches turns flow on and
            // restores two colours, FlowBaseSeed and a size of 1. Any other style turns flow off
            // and keeps the current count, seed and size.
            if (style >= 0 && CamoStyles[style] != camoStyle)
            {
                camoStyle = CamoStyles[style];
                camoFlow = camoStyle == CamoPattern.Style.Patches;
                if (camoFlow)
                {
                    camoLegacyPatches = false;
                    camoCount = 2;
                    camoSeed = FlowBaseSeed;
                    camoScale = 1f;
                }
            }
            top += 34f;

            Widgets.Dim(new Rect(pad, top, 60, 26f), "Colours");
            // Outside flow mode, the segment index 0 to 2 maps to 2 to 4 colours: picking "4"
            // returns index 2 and sets camoCount to 4.
            if (FlowMode)
            {
                // Flow draws two colours, so the count is fixed and only shown.
                camoCount = 2;
                Widgets.Dim(new Rect(pad + 66f, top, 120f, 26f), "2");
            }
            else
                camoCount = 2 + ui.Segments(new Rect(pad + 66f, top, 120f, 26f),
                    new[] { "2", "3", "4" }, camoCount - 2,
                    new[] { "Two colours", "Three colours", "Four colours" });
            top += 34f;

            for (int n = 0; n < camoCount; n++)
            {
                Rect swatch = new Rect(pad + n * 70, top, 60f, FitRow);
                // Each slot gets its own consecutive ColourTarget. Clicking a swatch makes the
                // Colour panel edit that slot and opens it.
                ColourTarget target = (ColourTarget)(7 + n);
                if (ui.Swatch(swatch, camoColours[n], CamoNames[n] + " colour: click, then choose it in the Colour panel",
                    colourTarget == target))
                {
                    colourTarget = target;
                    colourOpen = true;
                }
                Widgets.Dim(new Rect(swatch.x, top + 29f, 66f, 18f), CamoNames[n]);
            }
            top += 52f;
            for (int set = 0; set < CamoSets.Length; set++)
                if (ui.Button(new Rect(pad + set * 71f, top, 66f, 26f),
                    CamoSetNames[set], CamoSetTips[set], false, true, null))
                {
                    bool flow = camoStyle == CamoPattern.Style.Patches;
                    // On Patches, the first preset uses ArcticPatches instead of CamoSets[0].
                    // Every other case takes the preset's own row.
                    Color32[] fill = flow && set == 0 ? ArcticPatches : CamoSets[set];
                    // The first preset on Patches with three colours uses its own
                    // placement, so switching to or from it places the shapes again.
                    bool arctic = flow && set == 0 && camoCount == 3;
                    // Clearing camoPlaced makes the placement check at the next repaint see a
                    // change and place the shapes again. This happens when the arctic state flips,
                    // or when it stays on while legacy patches are set.
                    if (camoArctic != arctic || (flow && camoLegacyPatches) && arctic) camoPlaced = null;
                    camoArctic = arctic;
                    // Any preset ends the woodland look, which also forces new placement.
                    if (camoWoodland) { camoWoodland = false; camoPlaced = null; }
                    // All four slots are copied, not just camoCount of them, so slots hidden now
                    // already hold the preset if the count is raised later.
                    for (int c = 0; c < 4; c++) camoColours[c] = fill[c];
                }
            top += 36f;

            // Size is kept between 0.5 and 2, and density below between 0.5 and 1.8.
            ui.Number("camoScale", new Rect(pad, top, inner, 24f), "Size",
                ref camoScale, new Widgets.Range(0.5f, 2f, " %", "0", 100f, false), 56f);
            top += 30f;
            ui.Number("camoDensity", new Rect(pad, top, inner, 24f), "Density",
                ref camoDensity, new Widgets.Range(0.5f, 1.8f, " %", "0", 100f, false), 56f);
            top += 30f;
            // The seed is an integer but the number field edits a float, so it is edited through a
            // copy. It is rounded and clamped to 1..999 and written back only when the rounded
            // value differs: typing 12.6 stores 13.
            float seedRead = camoSeed;
            ui.Number("camoSeed", new Rect(pad, top, inner, 24f), "Seed",
                ref seedRead, new Widgets.Range(1f, 999f, "", "0", 1f, false), 56f);
            top += 30f;
            if (Mathf.RoundToInt(seedRead) != camoSeed)
                camoSeed = Mathf.Clamp(Mathf.RoundToInt(seedRead), 1, 999);
            // Only the flag is stored here. Because the look check runs at repaint, ticking the
            // box leads to a recolour or rebuild there, not in this call.
            camoUnderside = ui.Check(new Rect(pad, top, inner, 24f), "Underside", camoUnderside,
                "Also paint the underside, in a matching but different pattern");
            top += 32f;

            // Without a layer the only action is Apply. RebuildCamo(true) creates the layer and
            // places the shapes.
            if (!on)
            {
                if (ui.Button(new Rect(pad, top, inner, 30f), "Apply to the whole craft",
                    "Paints it on a layer of its own", false, true, Theme.Accent)) RebuildCamo(true);
            }
            else
            {
                // Splinter and flow styles get four buttons, each 71 wide, including Baseline.
                // Other styles get three buttons, each 95 wide. Each button is 5 narrower
                // than its slot to leave a gap.
                bool scattered = splinter || FlowMode;
                float act = scattered ? 71f : 95f;
                // Shuffle steps the seed by one and wraps at the top: seed 5 becomes 6, and 999 %
                // 999 + 1 gives 1, keeping it in 1..999.
                if (ui.Button(new Rect(pad, top, act - 5, 26f), "Shuffle",
                    "Generate a different arrangement.", false, true, null))
                { camoAggressorBaseline = false; camoSeed = camoSeed % 999 + 1; }
                // Rebuild keeps the seed and only forces new placement for the current craft.
                if (ui.Button(new Rect(pad + act, top, act - 5, 26f), "Rebuild",
                    "Place the shapes again for this craft.", false, true, null)) camoPlaced = null;
                if (scattered && ui.Button(new Rect(pad + 2 * act, top, act - 5, 26f),
                    "Baseline", "Return to the base pattern and size, keeping the current colours.",
                    false, true, null))
                { camoAggressorBaseline = false;
                    // Baseline restores the base seed and size for the style (SplinterBaseSeed and
                    // SplinterBaseScale, or FlowBaseSeed and 1). It keeps the colours and forces
                    // placement.
                    camoSeed = splinter ? SplinterBaseSeed : FlowBaseSeed;
                    camoScale = splinter ? SplinterBaseScale : 1f; camoPlaced = null; }
                // Remove takes the last slot, at 3 or 2 times act. It deletes the camo sheet and
                // drops the pick, because the shapes it pointed into are gone.
                if (ui.Button(new Rect(pad + (scattered ? 3 : 2) * act, top, act - 5, 26f),
                    "Remove", "Delete the camouflage layer. Undo brings it back.", false, true, null))
                { DeleteSheet(CamoSheet()); Unpick(); }
                top += 34f;

                if (splinter)
                    Widgets.Dim(new Rect(pad, top, inner, 20f),
                        picked ? "Picked shape (outlined)" : "Click a shape to edit; drag to move");
                // Advances even when no hint is drawn, so the rows below keep the same position on
                // every style.
                top += 24f;
            }

            if (picked)
            {
                Widgets.Dim(new Rect(pad, top, 60f, 26f), "Colour");
                string[] names = new string[camoCount];
                for (int n = 0; n < camoCount; n++) names[n] = (n + 1).ToString();
                // The shape's colour index is capped at the current count. A shape painted in the
                // fourth colour shows as the second after the count drops to 2.
                int now = Mathf.Min(camoShapes[camoPick].Colour, camoCount - 1);
                int pick = ui.Segments(new Rect(pad + 66f, top, 40f * camoCount, 26f),
                    names, now, new[] { "Primary colour", "Second colour", "Third colour", "Fourth colour" });
                // SetShapeColour runs only on a real change, so merely drawing the panel never
                // rewrites the shape.
                if (pick != now) SetShapeColour(pick);
                top += 32f;
                // pickTurn and pickSize are only edited here. They take effect at repaint, when
                // they are compared with shownTurn and shownSize.
                ui.Number("pickTurn", new Rect(pad, top, inner, 24f), "Turn",
                    ref pickTurn, new Widgets.Range(-180f, 180f, "°", "0", 1f, false), 56f);
                top += 30f;
                ui.Number("pickSize", new Rect(pad, top, inner, 24f), "Size",
                    ref pickSize, new Widgets.Range(0.3f, 2.5f, " %", "0", 100f, false), 56f);
                top += 32f;
                // Deletes the picked shape. The camoPick check repeats the guard already built
                // into picked.
                if (camoPick >= 0 && ui.Button(new Rect(pad, top, 120f, 26f),
                    "Delete shape", "Remove the picked shape", false, true, null)) DeleteShape();
            }

            // Changes are applied on a repaint while the mouse is up: a new
            // placement rebuilds the shapes, a new look only recolours them, and
            // an edited Turn or Size replaces the picked shape.
            Event ev = Event.current;
            // Waiting until the left button is up keeps a slider drag from rebuilding the pattern
            // on every frame. Only one action runs per repaint, in this order: new placement, then
            // new look, then a shape edit.
            if (ev.type == EventType.Repaint && CamoOn && !ModalOpen && !Input.GetMouseButton(0))
            {
                // A new placement drops the pick first, so camoPick does not point into the
                // rebuilt shape list.
                if (PlaceKey() != camoPlaced) { Unpick(); RebuildCamo(true); }
                else if (LookKey() != camoLook) RebuildCamo(false);
                else if (camoPick >= 0 && (pickTurn != shownTurn || pickSize != shownSize))
                    ReplaceShape(camoShapes[camoPick].To(pickTurn, pickSize));
            }
            // Presses and scrolls over the panel are consumed, so they do not also reach the
            // viewport underneath.
            if ((ev.type == EventType.MouseDown || ev.type == EventType.ScrollWheel)
                && ui.Over(panel)) ev.Use();
        }

        // The box that stretches the whole livery in the view facing the camera.
        // Edited in that view's right and up axes, so one distance means the same
        // on every view. Applied on release.
        private bool FitBoxActive { get {
            // The box is live only in step 1 of the fit panel, with no matching, pinning, group or
            // selection, the Select tool active and the first view's box filled in by ResetFitBox.
            return fitPanel && fitStep == 1 && !matching && !pinning && group == null
                && selected == null && tool == Tool.Select && fitBox[0] != null;
        } }

        /// <summary>
        /// Each view's box is centred on its own axes and spans the frame exactly: a frame 12 wide
        /// gives -6 to 6. A missing frame gives a null box.
        /// </summary>
        private void ResetFitBox()
        {
            for (int i = 0; i < 4; i++)
            {
                LiveryFrame f = frames[i];
                fitBox[i] = f == null ? null : new[]
                    { -f.width / 2f, f.width / 2f, -f.height / 2f, f.height / 2f };
            }
            // Dropping the captured pixels makes the next StretchLivery capture them again from
            // the current sheets.
            fitBasePx = null;
            fitBaseMi = null;
            fitDrag = -1;
        }

        // A copy for the step, so undo puts the size back instead of resizing it again.
        private float[][] FitBoxCopy()
        {
            float[][] copy = new float[4][];
            // Each view's array is cloned, so the copy held by an undo step cannot be altered
            // through fitBox.
            for (int i = 0; i < 4; i++)
                copy[i] = fitBox[i] == null ? null : (float[])fitBox[i].Clone();
            return copy;
        }

        // The plane a view's box lies in. Its depth along the view direction is
        // taken from the centre of the aircraft.
        private Vector3 FitPlane(int view)
        {
            LiveryFrame f = frames[view];
            // Projects the offset from the frame centre to the aircraft centre onto the normal. If
            // the aircraft centre lies 2 units in front of the frame centre along the normal, the
            // plane moves 2 units forward while keeping the frame's sideways position.
            return f.centre + f.normal * Vector3.Dot(craftBounds.center - f.centre, f.normal);
        }

        // A handle of the box: the corners 0 to 3, then the middles of the left,
        // right, top and bottom edges.
        private static P2 BoxPoint(float[] b, int handle)
        {
            // A box is stored as [min x, max x, min y, max y]. The corners run round the
            // rectangle, so indices e and (e + 1) % 4 always share an edge, which the drawing
            // loops rely on.
            float cx = (b[0] + b[1]) / 2, cy = (b[2] + b[3]) / 2;
            switch (handle)
            {
                case 0: return new P2(b[0], b[2]);
                case 1: return new P2(b[1], b[2]);
                case 2: return new P2(b[1], b[3]);
                case 3: return new P2(b[0], b[3]);
                case 4: return new P2(b[0], cy);
                case 5: return new P2(b[1], cy);
                case 6: return new P2(cx, b[3]);
                default: return new P2(cx, b[2]);
            }
        }

        // Where a point of the box stands on screen.
        private bool FitBoxScreen(int view, P2 at, Rect rect, out Vector2 screen)
        {
            return BoxScreen(view, FitPlane(view), at, rect, out screen);
        }

        // A point of a box in a view's axes, about the given plane, on screen.
        private bool BoxScreen(int view, Vector3 plane, P2 at, Rect rect, out Vector2 screen)
        {
            LiveryFrame f = frames[view];
            return ToScreen(plane + f.right * at.x + f.up * at.y, rect, out screen);
        }

        /// <summary>
        /// Taking absolute values makes a scale factor in a frame axis apply to the world axis it
        /// lies along, whichever way the axis points.
        /// </summary>
        private static Vector3 Abs(Vector3 v) { return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z)); }

        // The box as it is being drawn: live while a handle is held in this view.
        private float[] FitBoxNow(int view)
        {
            // During a drag the box from before the drag is used. Other views, and the held view
            // before any real motion, get that box unchanged.
            float[] b = fitDrag >= 0 ? fitDragBox : fitBox[view];
            if (fitDrag < 0 || !fitDragged || view != fitDragView) return b;
            // Each edge is scaled about fitAnchor and then shifted by fitMove. With anchor x 0, an
            // edge at 3 and fitSx 1.5, the edge is drawn at 4.5.
            return new[] { fitAnchor.x + (b[0] - fitAnchor.x) * fitSx + fitMove.x,
                           fitAnchor.x + (b[1] - fitAnchor.x) * fitSx + fitMove.x,
                           fitAnchor.y + (b[2] - fitAnchor.y) * fitSy + fitMove.y,
                           fitAnchor.y + (b[3] - fitAnchor.y) * fitSy + fitMove.y };
        }

        private void DrawFitBox(Rect view)
        {
            // Drawing happens only on repaint, and only once the render texture exists.
            if (Event.current.type != EventType.Repaint || rt == null)
                return;
            // A layer's box being dragged is drawn alone, once it has moved.
            if (fitDrag >= 0 && fitDragGroup != null)
            {
                // Stays hidden until the drag has passed SameSpot. It is drawn in orange, in the
                // plane the drag was pressed in.
                if (!fitDragged) return;
                float[] bb = FitBoxNow(fitDragView);
                Vector2[] c = new Vector2[4];
                for (int i = 0; i < 4; i++)
                    BoxScreen(fitDragView, fitDragPlane, BoxPoint(bb, i), view, out c[i]);
                for (int e = 0; e < 4; e++) Line(c[e], c[(e + 1) % 4], new Color(1f, 0.8f, 0.2f), 2f);
                return;
            }
            if (!FitBoxActive) return;
            // During a drag the box stays in the view it was pressed in, even if the camera turns.
            // Otherwise it follows the facing view, and there is none when FacingView returns a
            // negative value.
            int v = fitDrag >= 0 ? fitDragView : FacingView(null);
            if (v < 0) return;
            Color col = new Color(0.3f, 0.9f, 0.5f, 0.95f);
            Vector2[] p = new Vector2[8];
            if (fitDrag >= 0 && fitDragged)
            {
                // The size before the drag, drawn faint under the live one.
                float[] orig = fitBox[v];
                Color ghost = new Color(1f, 1f, 1f, 0.35f);
                Vector2[] og = new Vector2[4];
                for (int i = 0; i < 4; i++)
                    FitBoxScreen(v, BoxPoint(orig, i), view, out og[i]);
                for (int e = 0; e < 4; e++) Line(og[e], og[(e + 1) % 4], ghost, 1f);
            }
            float[] b = FitBoxNow(v);
            // All eight handles are placed, but the edges use only the four corners.
            for (int i = 0; i < 8; i++) FitBoxScreen(v, BoxPoint(b, i), view, out p[i]);
            for (int e = 0; e < 4; e++) Line(p[e], p[(e + 1) % 4], col, 2);
            // Corners are drawn larger and white, edge middles smaller and orange.
            for (int i = 0; i < 8; i++)
                Dot(p[i], i < 4 ? 6 : 5, i < 4 ? Color.white : new Color(1f, 0.8f, 0.2f));
        }

        // Pick up a handle of the box, or grab the box to move it. Returns false when
        // the press is not on the box, leaving the rest of the studio that point.
        private bool FitBoxDown(Vector2 mouse, Vector2 normalised, Rect view)
        {
            if (!FitBoxActive) return false;
            int v = FacingView(null);
            if (v < 0) return false;
            float[] b = fitBox[v];
            // The nearest handle within 16 pixels wins. Handles that are off screen are skipped.
            int handle = -1; float near = 16f;
            for (int i = 0; i < 8; i++)
            {
                Vector2 s;
                if (!FitBoxScreen(v, BoxPoint(b, i), view, out s)) continue;
                float d = (s - mouse).magnitude;
                if (d < near) { near = d; handle = i; }
            }
            P2 p;
            // The press must also land on the view's plane. The point is needed both for the
            // inside test and as the reference for the drag.
            if (!PlanePoint(v, FitPlane(v), normalised, out p)) return false;
            // A press inside the box on no handle grabs the whole box to move it.
            if (handle < 0 && (p.x < b[0] || p.x > b[1] || p.y < b[2] || p.y > b[3]))
                return false;
            // WholeBoxDrag as the handle marks a move of the whole box, which DragFitBox and
            // EndFitBoxDrag check.
            BeginFitDrag(handle >= 0 ? handle : WholeBoxDrag, v, null, b, FitPlane(v), p);
            return true;
        }

        // Sets the handle being dragged, the view and plane it was pressed in, and
        // the layer whose box it is (null for the whole livery).
        private void BeginFitDrag(int handle, int view, string layer, float[] box, Vector3 plane, P2 press)
        {
            // The box array is stored by reference, not copied. Scaling never writes into it,
            // because the live box is built fresh in FitBoxNow.
            fitDrag = handle;
            fitDragView = view;
            fitDragGroup = layer;
            fitDragBox = box;
            fitDragPlane = plane;
            fitPress = press;
            // Everything is reset to identity, so a press released without motion changes nothing.
            fitDragged = fitDragAll = false;
            fitSx = fitSy = 1f;
            fitMove = new P2(0f, 0f);
            fitAnchor = new P2(0f, 0f);
        }

        // Grow or shrink, in the view the drag began in, about the opposite handle.
        // A side handle pulls only its own axis; a corner scales both alike, and
        // with Shift each direction on its own.
        private void DragFitBox(Vector2 normalised, bool shift)
        {
            P2 p;
            if (fitDrag < 0 || !PlanePoint(fitDragView, fitDragPlane, normalised, out p)) return;
            // Motion under SameSpot is ignored until the first real move, so a click does not
            // nudge the box.
            if (!fitDragged && (p - fitPress).Length < SameSpot) return;
            fitDragged = true;
            LiveryFrame f = frames[fitDragView];
            if (fitDrag == WholeBoxDrag) { fitMove = p - fitPress; status = "Moving the whole livery."; return; }
            float[] b = fitDragBox;
            P2 h = BoxPoint(b, fitDrag), o = BoxPoint(b, ObjectTransform.Opposite(fitDrag));
            // now is where the grabbed handle would be, measured from the opposite handle, because
            // the pointer keeps its pressed offset from the handle. With h.x 5 and o.x -5 the span
            // is 10. Pressed at 4 and dragged to 9, the handle moves to 10, now.x becomes 15, and
            // fitSx is 1.5.
            P2 span = h - o, now = p - (fitPress - h) - o;
            // Handles 0 to 3 are corners and move both axes. Handles 4 and 5 move only x, and 6
            // and 7 only y.
            bool lateral = fitDrag < 4;
            bool byU = lateral || fitDrag == 4 || fitDrag == 5;
            bool byV = lateral || fitDrag == 6 || fitDrag == 7;
            if (fitDragGroup == null)
            {
                // Across the fuselage the whole livery scales about its middle, so
                // it stays symmetrical.
                if (byU && AxisName(f.right) == "Width") o.x = (b[0] + b[1]) / 2;
                if (byV && AxisName(f.up) == "Width") o.y = (b[2] + b[3]) / 2;
                // Recomputed because the anchor may have moved to the middle.
                span = h - o;
                now = p - (fitPress - h) - o;
            }
            fitAnchor = o;
            fitSx = fitSy = 1f;
            // A corner without Shift scales both directions by the same factor.
            fitDragAll = lateral && !shift;
            if (fitDragAll)
                fitSy = fitSx = Mathf.Clamp(now.Dot(span) / Mathf.Max(1e-4f, span.Dot(span)),
                    0.2f, 5f);
            else
            {
                // A near-zero span on an axis leaves that factor at 1 instead of blowing up.
                if (byU && Mathf.Abs(span.x) > 1e-3f) fitSx = Mathf.Clamp(now.x / span.x, 0.2f, 5f);
                if (byV && Mathf.Abs(span.y) > 1e-3f) fitSy = Mathf.Clamp(now.y / span.y, 0.2f, 5f);
            }
            status = fitDragAll ? "Whole livery " + (fitSx * 100f).ToString("0") + " %. Hold Shift to change the two directions separately."
                : (byU ? AxisName(f.right) + " " + (fitSx * 100f).ToString("0") + " %" : "")
                  + (byU && byV ? ", " : "")
                  + (byV ? AxisName(f.up) + " " + (fitSy * 100f).ToString("0") + " %" : "")
                  + ".";
        }

        private string AxisName(Vector3 axis)
        {
            // Names an axis by how it lies in view 0: along its up it is Length, along its right
            // it is Width, otherwise Height, each judged by a dot product above 0.5.
            return Mathf.Abs(Vector3.Dot(axis, frames[0].up)) > 0.5f ? "Length"
                : Mathf.Abs(Vector3.Dot(axis, frames[0].right)) > 0.5f ? "Width" : "Height";
        }

        // Let go of the handle. The new size is planted about the fixed corner, in
        // the plane the drag was pressed in.
        private void EndFitBoxDrag()
        {
            if (fitDrag < 0) return;
            int handle = fitDrag;
            // Cleared before any other check, so a second release, or one without motion, does
            // nothing.
            fitDrag = -1;
            if (!fitDragged) return;
            LiveryFrame f = frames[fitDragView];
            Vector3 scale = Vector3.one;
            // A move keeps the scale at one. A uniform corner scales all three directions.
            // Otherwise each factor goes to the world axis its frame axis lies along: with right
            // along world x, fitSx 1.2 gives (1.2, 1, 1).
            if (handle != WholeBoxDrag)
                scale = fitDragAll ? Vector3.one * fitSx
                    : Vector3.one + Abs(f.right) * (fitSx - 1f) + Abs(f.up) * (fitSy - 1f);
            // The anchor is turned back into a world point in the plane of the drag, and the move
            // into a world vector.
            StretchLivery(fitDragPlane + f.right * fitAnchor.x + f.up * fitAnchor.y, scale,
                f.right * fitMove.x + f.up * fitMove.y, fitDragGroup);
        }

        // Stretch the livery about an anchor that stays put, in all three
        // directions at once, then move it: the pictures of one layer when a layer
        // is given, otherwise every layer, the painted sheets and the markings.
        // The sheets are redrawn from the pixels captured at the start of the fit,
        // so repeated adjustments do not blur them.
        private void StretchLivery(Vector3 anchor, Vector3 scale, Vector3 move, string layer = null)
        {
            // One layer's pictures alone. Captured before, so undo puts back the
            // size it held a moment ago.
            if (layer != null)
            {
                Step held = new Step { placed = PlacementsOf(Pictures(layer)) };
                for (int view = 0; view < 4; view++)
                    StretchImported(view, Straight(p => OnView(view,
                        anchor + Vector3.Scale(FromView(view, p) - anchor, scale) + move)),
                        layer, false);
                // The undo step is recorded after the change and the redo stack is cleared, so an
                // old redo cannot be applied on top of the new size.
                undo.Add(held);
                redo.Clear();
                TrimUndo();
                Touch();
                status = layer + " stretched. Undo puts it back.";
                return;
            }
            List<LiveryPaintLayer> pics = new List<LiveryPaintLayer>();
            foreach (string n in GroupNames()) pics.AddRange(Pictures(n));
            // Markings, picture placements and the box are captured before any view changes.
            Step held2 = new Step
            {
                objs = SnapshotObjects(),
                placed = PlacementsOf(pics),
                fitBox = FitBoxCopy(),
            };
            // The pixels and materials of every painted sheet and view, captured
            // when a fit starts or after anything else has changed them.
            if (fitBasePx == null || fitBaseStamp != changeStamp)
            {
                fitBasePx = new Dictionary<int, Color32[]>();
                fitBaseMi = new Dictionary<int, byte[]>();
                fitScale = Vector3.one;
                fitShift = Vector3.zero;
                foreach (Sheet s in sheets)
                    for (int view = 0; view < 4; view++)
                    {
                        Color32[] px = PixelsOf(s, view);
                        // Blank views are not stored. The key s.id * 4 + view is unique for each
                        // sheet and view pair.
                        if (!Blank(px)) { fitBasePx[s.id * 4 + view] = px;
                            // When a view has no materials, an all-zero array the size of that
                            // canvas is stored, so every stored view has both pixels and
                            // materials.
                            fitBaseMi[s.id * 4 + view] = MaterialsOf(s, view)
                                ?? new byte[cw[view] * ch[view]]; }
                    }
            }
            // Accumulate. Shift first carries the old shift onto the new centre,
            // then takes up the new movement, so each shift stays relative to the
            // anchor it was made about.
            fitShift = Vector3.Scale(scale, fitShift) + anchor - Vector3.Scale(scale, anchor) + move;
            fitScale = Vector3.Scale(scale, fitScale);
            Vector3 totalShift = fitShift;
            // Inverting the total scale and undoing the total shift leads from the current fit
            // back to the captured pixels.
            Vector3 totalBack = new Vector3(1f / fitScale.x, 1f / fitScale.y, 1f / fitScale.z);
            List<PaintObject>[] objs = new List<PaintObject>[4];
            // Markings are grouped by view before anything moves.
            for (int v = 0; v < 4; v++) objs[v] = paintObjects.FindAll(o => o.view == v);
            int movedTotal = 0;
            for (int view = 0; view < 4; view++)
            {
                LiveryFrame f = frames[view];
                int v = view;
                // The step's scale measured in this view's plane. With right along world x and
                // scale (1.5, 1, 1), sRight is 1.5 and sUp is 1.
                float sRight = Vector3.Dot(scale, Abs(f.right));      // in this view's plane
                float sUp = Vector3.Dot(scale, Abs(f.up));
                // A view whose plane neither scales nor moves is left as it is.
                if (Mathf.Abs(sRight - 1f) < 1e-4f && Mathf.Abs(sUp - 1f) < 1e-4f
                    && Mathf.Abs(Vector3.Dot(move, f.right)) < 1e-4f
                    && Mathf.Abs(Vector3.Dot(move, f.up)) < 1e-4f)
                    continue;
                // mapA applies only this step, for pictures, markings and the box. mapA0 below
                // resamples the sheets from the original capture.
                Func<P2, P2> mapA = Straight(p => OnView(v,
                    anchor + Vector3.Scale(FromView(v, p) - anchor, scale) + move));
                // From the accumulated fit back to the pixels captured at its start.
                Func<P2, P2> mapA0 = Straight(p => OnView(v,
                    Vector3.Scale(FromView(v, p) - totalShift, totalBack)));
                StretchImported(view, mapA, null, false);
                StretchSheets(view, mapA0, held2, fitBasePx, fitBaseMi);
                // The area factor stands in for the two this pair is made of, so
                // a height-only pull still moves what it stands on.
                movedTotal += StretchObjects(view, mapA, objs[view], Mathf.Sqrt(sRight * sUp));
                MarkAll(view);
                // The box follows the livery through the same anchor and move.
                float[] bx = fitBox[view];
                // The box follows through the min and max corners, so the stored order holds as
                // long as the factors stay positive.
                P2 bp = mapA(new P2(bx[0], bx[2])), bq = mapA(new P2(bx[1], bx[3]));
                fitBox[view] = new[] { bp.x, bq.x, bp.y, bq.y };
            }
            // Added only after every view has changed, so one undo restores the whole adjustment.
            undo.Add(held2);
            redo.Clear();
            TrimUndo();
            Touch();
            // Recorded after Touch, so the next adjustment treats this one as current and keeps
            // using the pixels captured at the start of the fit.
            fitBaseStamp = changeStamp;
            status = "Livery adjusted" + (movedTotal > 0 ? ", "
                + movedTotal + (movedTotal == 1 ? " marking" : " markings")
                + " moved with it" : "") + ". Undo puts it back.";
            Debug.Log("[Studio] fit box: scale " + scale.ToString("F3") + " move " + move.ToString("F3")
                + ", markings moved " + movedTotal);
        }
        /// <summary>
        /// Samples a map at the origin and at the two unit points, and returns the affine map they
        /// define. The map is then evaluated three times instead of once per point, which is exact
        /// when the map is affine. If (0,0) goes to (1,0), (1,0) to (3,0) and (0,1) to (1,1), then
        /// (2,2) goes to (5,2).
        /// </summary>
        private static Func<P2, P2> Straight(Func<P2, P2> map)
        {
            P2 o = map(new P2(0, 0));
            P2 x = map(new P2(1, 0)) - o;
            P2 y = map(new P2(0, 1)) - o;
            return p => new P2(o.x + x.x * p.x + y.x * p.y, o.y + x.y * p.x + y.y * p.y);
        }

        // Pins: press on the paint and drag it to where it belongs. Each pin keeps
        // the point pressed and where it has been dragged to, in its view's plane.
        private void StartPins()
        {
            // Matching, the selection and any picked group are cleared first, so none of them
            // reacts to a pin press.
            StopMatching();
            selected = null;
            SelectGroup(null);
            // Pins are dragged with the Select tool, so no other tool acts on the press.
            SetTool(Tool.Select);
            // Called before pinning is set, because EndPins does nothing when pinning is already
            // false. This clears any pins from an earlier session.
            EndPins();
            pinning = true;
            status = "Press on the paint and drag it to where it belongs.";
        }

        private void EndPins()
        {
            if (!pinning) return;
            pinning = false;
            pinDrag = pinPicked = null;
            pins.Clear();
            pinStep = null;
            // The preview size, the picked and dragged pins, the pending step and the touched
            // flags of all four views are reset together.
            LiveryPainter.Instance.PreviewSide = 2048;
            for (int i = 0; i < 4; i++) pinTouched[i] = false;
        }

        // Where a pin's point is now. A drag keeps the point on the paint where
        // it was pressed (Start), so the delta is applied in that same plane.
        private Vector3 PinWorld(Pin pin)
        {
            LiveryFrame f = frames[pin.View];
            // From (1, 0) with To (3, 1) puts the point 2 along the view's right and 1 along its
            // up from where it was pressed.
            return pin.Start + f.right * (pin.To.x - pin.From.x) + f.up * (pin.To.y - pin.From.y);
        }

        // The same place on the opposite side of the fuselage, mirrored across
        // the craft's own right axis.
        private Vector3 AcrossCraft(Vector3 world)
        {
            LiveryFrame c = frames[0];
            // Subtracts twice the point's distance along the craft's right axis. A point 0.5 right
            // of centre lands 0.5 to the left.
            return world - 2f * Vector3.Dot(world - c.centre, c.right) * c.right;
        }

        // Adds a pin's twin on the other side of the fuselage, unless the pin lies
        // over the spine or a pin already stands at that place.
        private void AddTwin(Pin pin)
        {
            // The spine test applies only to views 0 and 1. A pin within 0.15 of the centre plane
            // mirrors onto itself, so it gets no twin.
            if (pin.View < 2 && Mathf.Abs(Vector3.Dot(pin.Start - frames[0].centre,
                frames[0].right)) < 0.15f) return;        // over the spine
            // Views 2 and 3 swap with each other (5 - 2 = 3, 5 - 3 = 2). Views 0 and 1 keep their
            // own view and mirror within it.
            int twin = pin.View >= 2 ? 5 - pin.View : pin.View;
            Vector3 at = AcrossCraft(pin.Start);
            P2 from = OnView(twin, at);
            foreach (Pin q in pins) if (q.View == twin && (q.From - from).Length < 0.08f) return;
            Pin p = new Pin { View = twin, Start = at, From = from, To = from, Twin = pin };
            // The pins are linked both ways, so moving or removing either one carries the other.
            pin.Twin = p; pins.Add(p);
        }

        private void MovePin(Pin pin, P2 to)
        {
            // The dragged point is held inside the frame. Its twin is held in its own frame below.
            pin.To = InFrame(pin.View, to);
            if (pin.Twin == null) return;
            // The twin moves by the mirrored motion, expressed in its own view's axes.
            pin.Twin.To = InFrame(pin.Twin.View, pin.Twin.From
                + (OnView(pin.Twin.View, AcrossCraft(FromView(pin.View, pin.To)))
                 - OnView(pin.Twin.View, AcrossCraft(FromView(pin.View, pin.From)))));
        }

        private P2 InFrame(int view, P2 p)
        {
            LiveryFrame f = frames[view];
            // A frame 10 wide holds x between -5 and 5, so 7 becomes 5.
            return new P2(Mathf.Clamp(p.x, -f.width / 2, f.width / 2),
                Mathf.Clamp(p.y, -f.height / 2, f.height / 2));
        }

        private void RemovePin(Pin pin)
        {
            pins.Remove(pin);
            // A pin and its twin are always removed together, and the pick is dropped if it was
            // either of them.
            if (pin.Twin != null) pins.Remove(pin.Twin);
            if (pinPicked == pin || pinPicked == pin.Twin) pinPicked = null;
        }

        // A press either picks an existing pin to move or marks a new spot on the
        // paint facing the viewer.
        private bool PinDown(Vector2 mouse, Vector2 normalised, Rect view)
        {
            if (!pinning) return false;
            // An existing pin within 13 pixels is picked, the nearest one winning.
            Pin near = null; float best = 13f;
            foreach (Pin q in pins)
            {
                // Pins on views turned away from the camera past 0.1 cannot be grabbed.
                if (Vector3.Dot(frames[q.View].normal, -cam.transform.forward) < 0.1f) continue;
                Vector2 s;
                if (!ToView(view, PinWorld(q), out s)) continue;
                float dist = (s - mouse).magnitude;
                if (dist < best) { best = dist; near = q; }
            }
            if (near == null)
            {
                Pick hit;
                // A miss still returns true, so the press is consumed and only the status changes.
                if (!Raycast(ViewRay(normalised), out hit)) { status = "Press on the aircraft."; return true; }
                // A hit with no valid view falls back to the view facing the camera.
                int v = hit.view >= 0 && hit.view < 4 ? hit.view : FacingView(null);
                if (v < 0) { status = "Turn the view to face that part of the paint, then pin it."; return true; }
                P2 at = OnView(v, hit.point);
                // A part of the craft seen at a shallow angle is no use for pinning.
                if (Vector3.Dot(frames[v].normal, -cam.transform.forward) < 0.35f)
                { status = "Turn the view to face that part of the paint, then pin it."; return true; }
                // A second pin within 0.08 of an existing one in the same view is refused, and
                // that pin should be dragged instead.
                foreach (Pin q in pins)
                    if (q.View == v && (q.From - at).Length < 0.08f)
                    { status = "A pin is already there. Drag that one."; return true; }
                near = new Pin { View = v, Start = hit.point, From = at, To = at };
                pins.Add(near);
                if (pinMirror) AddTwin(near);
            }
            // The new or found pin becomes both picked and dragged. pinMoved is reset, so a click
            // alone does not move it.
            pinDrag = pinPicked = near;
            pinMoved = false;
            return true;
        }

        private void DragPin(Vector2 normalised)
        {
            P2 p;
            // p is measured in the plane through the pressed point, so From + p is where the
            // pointer now stands in the view's coordinates.
            if (pinDrag == null || !PlanePoint(pinDrag.View, pinDrag.Start, normalised, out p)) return;
            // The pin stays put until the pointer has moved at least SameSpot from it.
            if (!pinMoved && (pinDrag.From + p - pinDrag.To).Length < SameSpot) return;
            pinMoved = true;
            MovePin(pinDrag, pinDrag.From + p);
            // The preview is rebuilt at most every 0.08 s while dragging.
            if (Time.realtimeSinceStartup - pinLast < 0.08f) return;
            ApplyPins(true);
        }

        private void EndPinDrag()
        {
            if (pinDrag == null) return;
            // The drag is cleared before the final apply, so later drag events do nothing until
            // the next press.
            pinDrag = null;
            // The marking is placed once, on release, by restating the livery.
            ApplyPins(false);
            int n = pins.Count;
            status = n + (n == 1 ? " pin." : " pins.")
                + " Drag a pin again to adjust it, or add more.";
        }
    }
}

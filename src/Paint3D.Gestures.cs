/*
 * Handles several editing gestures in the paint view: dragging out a row or grid of repeated
 * copies of the selected object, building a free-form polygon one click at a time, reshaping a
 * shape's corners, and keeping the list of paint layers ("sheets"). Free-form corners are stored
 * as 2D offsets in the view frame of the first corner's hit, then fitted into a normalised outline
 * with a width and height in metres before an object is made. Corner editing works on corners in
 * the object's local metres, refits through ApplyCorners and leaves the re-render to RenderPoints
 * through pointRender. Every layer keeps its own pixel and material arrays per view, except the
 * active one, whose data lives in the shared px/mi slots, so Activate must swap them before
 * another layer takes over. Each change to the layer list runs through SheetCommand so it is
 * recorded inside a stroke and undone like painting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using UnityEngine;

using ColorU32 = UnityEngine.Color32;
using ColorU = UnityEngine.Color;

namespace LiveryStudio
{
    public sealed partial class Paint3D : MonoBehaviour
    {
        /// <summary>
        /// Follows the pointer during a repeat drag by turning it into a span from the row centre.
        /// The row copies are refilled only when the span really changed and at most once every
        /// 0.05 s of real time. After the first fill, repeatStarted is passed to RepeatFill as true
        /// so later fills work on copies that already exist.
        /// </summary>
        void RepeatDragTo(Vector2 norm)
        {
            if (selected == null || !RepeatSpanAt(norm, out Vector2 toward)) return;
            // A squared distance under 0.0001 means the span moved less than 0.01, which is taken
            // as pointer jitter and ignored.
            if (repeatStarted && (toward - repeatSpan).sqrMagnitude < 0.0001f) return;
            // A span shorter than SameSpot, or a move within 0.05 s of the last fill, does no
            // fill. Before the first fill the span is still recorded so the overlay can show it;
            // after it the move is dropped and the next move past the interval catches up.
            if (toward.magnitude < SameSpot || Time.realtimeSinceStartup - repeatFilledAt < 0.05f)
            {
                if (!repeatStarted) repeatSpan = toward;
                return;
            }
            repeatSpan = toward;
            // A positive rowCount means the object already carries a row, so its own count and
            // rows win over the session's repeatCount and repeatRows.
            int count = selected.rowCount > 0 ? selected.rowCount : repeatCount;
            int rows = selected.rowCount > 0 ? selected.rowRows : repeatRows;
            RepeatFill(selected, toward, count, rows, repeatStarted);
            repeatStarted = true;
            repeatFilledAt = Time.realtimeSinceStartup;
        }
        /// <summary>
        /// Ends a repeat drag. When no fill ever ran, the drag stays armed so a second, longer drag
        /// can set where the row ends; otherwise the row is finished through RowFill and the result
        /// is logged.
        /// </summary>
        void RepeatUp()
        {
            if (!repeatDrag) return;
            repeatDrag = repeatArmed = false;
            if (selected == null) return;
            if (!repeatStarted) { status = "Drag further to set where the row ends."; repeatArmed = true; return; }
            RowFill(selected, true);
            UnityEngine.Debug.Log("[Studio] repeat " + selected.name + ": span " + selected.rowSpan.ToString("F2") + " count " + selected.rowCount + " rows " + selected.rowRows + ", copies " + RowCopies(selected, false).Count);
        }
        /// <summary>
        /// Undo is called only when at least one fill ran during this drag; either way the drag and
        /// its armed state are cleared.
        /// </summary>
        void RepeatCancel() { if (repeatDrag && repeatStarted) Undo(); repeatArmed = repeatDrag = false; }

        /// <summary>
        /// Draws the dragged span as a single line, or, when more than one row is set, as the
        /// outline of the parallelogram spanned along repeatRight and repeatUp, with the span
        /// length in metres beside the far corner. RowWatch runs on every Repaint event, even when
        /// no drag is active.
        /// </summary>
        void DrawRepeatOverlay(Rect view)
        {
            if (Event.current.type == EventType.Repaint) RowWatch();
            if (!repeatDrag || selected == null) return;
            // Maps an offset in the row's right/up plane to a world point; for example P(2, 0)
            // lies 2 m along repeatRight from repeatCentre.
            Vector3 P(float x, float y) => repeatCentre + repeatRight * x + repeatUp * y - Shift;
            ColorU q = new ColorU(1.0f, 0.85f, 0.20f, 0.95f);
            // When either the row start or the far corner cannot be projected, nothing is drawn at
            // all.
            if (!ToScreen(P(0, 0), view, out Vector2 a) || !ToScreen(P(repeatSpan.x, repeatSpan.y), view, out Vector2 c)) return;
            // The two side corners are only needed for the grid outline; if either fails to
            // project, the single diagonal line is drawn instead.
            if (repeatRows > 1 && ToScreen(P(repeatSpan.x, 0), view, out Vector2 b) && ToScreen(P(0, repeatSpan.y), view, out Vector2 d))
            {
                Line(a, b, q, 2f); Line(b, c, q, 2f); Line(c, d, q, 2f); Line(d, a, q, 2f);
            }
            else Line(a, c, q, 2f);
            GUI.Label(new Rect(c.x + 12f, c.y - 12f, 220, MaskHeading), repeatSpan.magnitude.ToString("0.00", CultureInfo.InvariantCulture) + " m");
        }

        // ----------------------------------------------------- linked copies: unlinking

        void Unlink(PaintObject o)
        {
            // Gathers o and every one of its twins, then clears their pair, ring and slot links
            // and their symmetry data so each one behaves on its own. A single undo point covers
            // all of them, and it is taken only when o really has twins.
            List<PaintObject> others = Twins(o);
            if (others.Count == 0) return;
            ObjectUndoPoint();
            others.Add(o);
            // mirrorArt is set back to true for images and to false for every other kind.
            foreach (PaintObject p in others) { p.pairId = p.ring = p.slot = p.slots = 0; p.mirrorArt = p.kind == ObjKind.Image; p.awaitsCopy = false; p.hasSymmetry = false; p.symPivot = p.symDirection = Vector3.zero; }
            status = "Unlinked. Each copy now moves and changes on its own.";
        }

        // ------------------------------------------------------ mirroring

        /// <summary>Mirror position for a point: against the owner's own symmetry when an owner is given,
        /// otherwise against the session mirror.</summary>
        Vector3 MirrorPoint(Vector3 world, PaintObject owner = null)
        {
            // The offset is taken from the pivot, so the reflecting plane passes through the pivot
            // rather than through the world origin.
            Vector3 pivot = owner == null ? MirrorPivot : GroupPivot(owner);
            Vector3 normal = owner == null ? MirrorNormal : GroupDirection(owner);
            return pivot + Symmetry.Reflect(world - pivot, normal);
        }

        // ------------------------------------------------------ free-form shapes

        /* Each point is remembered on the frame it was dropped, so zooming or orbiting afterwards cannot move it */

        Vector3 FreeWorld(P2 p) { LiveryFrame f = frames[freeStart.view]; return freeStart.point + f.right * p.x + f.up * p.y; }
        /// <summary>
        /// Free-form points become world positions through the first corner's frame and are then
        /// projected onto the view.
        /// </summary>
        Vector2 FreeScreen(P2 p, Rect view) { ToScreen(FreeWorld(p), view, out Vector2 s); return s; }
        /// <summary>
        /// Only the points and the hold state are cleared; freeStart is overwritten by the next
        /// first click anyway.
        /// </summary>
        void CancelFree() { freePoints.Clear(); freeHeld = false; }

        /// <summary>
        /// lastFreeClick is reset to 0 so the next click cannot pair with the click before the
        /// removal and count as a double-click.
        /// </summary>
        void RemoveFreePoint()
        {
            if (freePoints.Count > 0) freePoints.RemoveAt(freePoints.Count - 1);
            freeHeld = false; lastFreeClick = 0;
            status = freePoints.Count == 0 ? "Shape cancelled." : "Removed the last corner.";
        }
        /// <summary>
        /// The first click raycasts onto the aircraft and fixes freeStart as the (0, 0) origin of
        /// the drawing plane; later clicks are projected onto that plane in that view. A
        /// double-click, or a click within CloseRadius of the first corner once there are three
        /// corners, finishes the shape. A new corner is marked as held so FreeDrag can move it
        /// until the button is released.
        /// </summary>
        void FreeDown(Vector2 mouse, Vector2 normalised, Rect view, bool shift)
        {
            bool Closing() => freePoints.Count >= 3 && (FreeScreen(freePoints[0], view) - mouse).magnitude <= CloseRadius;
            // Worked out before lastFreeClick is overwritten, so it compares with the previous
            // click: two clicks under 0.35 s apart and under 6 px apart.
            bool doubled = Time.realtimeSinceStartup - lastFreeClick < 0.35f && (mouse - lastFreeMouse).magnitude < 6f;
            lastFreeClick = Time.realtimeSinceStartup; lastFreeMouse = mouse;

            if (freePoints.Count == 0)
            {
                if (!Raycast(ViewRay(normalised), out Pick hit)) { status = "Place the first corner on the aircraft."; return; }
                freeStart = hit;
                freePoints.Add(new P2(0, 0));
                status = "Click to add corners. Click the first corner, double-click or press Enter to finish.";
            }
            else if (doubled || Closing()) { FinishFree(); return; }
            else
            {
                // The 64-corner cap matches the limit used when diamonds insert corners during
                // point editing.
                if (freePoints.Count >= 64) { status = "A shape can have " + 64 + " corners. Press Enter to finish."; return; }
                if (!PlanePoint(freeStart.view, freeStart.point, normalised, out P2 next)) return;
                // With Shift held, the new corner is snapped relative to the corner before it.
                if (shift) next = FreeShape.Snap(freePoints[freePoints.Count - 1], next);
                freePoints.Add(next);
                freeHeld = true;
            }
        }
        /// <summary>
        /// Moves the held last corner while the button stays down; the first corner is never
        /// dragged here because at least two corners are required.
        /// </summary>
        void FreeDrag(Vector2 normalised, bool shift)
        {
            if (!freeHeld || freePoints.Count < 2) return;
            if (!PlanePoint(freeStart.view, freeStart.point, normalised, out P2 p)) return;
            freePoints[freePoints.Count - 1] = shift ? FreeShape.Snap(freePoints[freePoints.Count - 2], p) : p;
        }
        /// <summary>
        /// Fit turns the corners into a normalised outline with a size and a centre. A shape over
        /// 30 m in either direction is refused while its corners are kept, so the user can still
        /// change or cancel it. Otherwise the new object is built from a template copy, centred at
        /// the fitted centre mapped back through the first corner's frame, rendered, and added to
        /// the list with an undo point.
        /// </summary>
        void FinishFree()
        {
            freeHeld = false;
            if (freePoints.Count < 3) { status = "A shape needs at least three corners."; return; }
            float[] fitted = FreeShape.Fit(freePoints, out float w, out float h, out P2 centre);
            if (w > 30f || h > 30f) { status = "That shape is larger than 30 m."; return; }

            creating = ObjKind.Shape;
            // The object gets a fresh id, and pairId is cleared so it cannot inherit the
            // template's link.
            PaintObject o = templates[2].Copy(); o.id = nextObjectId++; o.pairId = 0;
            o.shape = ShapeGeometry.Custom; o.points = fitted; o.src = null;
            o.view = freeStart.view; o.normal = freeStart.normal;
            o.rotation = o.cropL = o.cropR = o.cropT = o.cropB = 0;
            o.flipH = o.flipV = false; o.mat = CurrentMaterial();
            o.lockAspect = false;
            o.renamed = false;
            o.widthM = w; o.heightM = h;
            SetCentre(o, FreeWorld(centre));
            // When rendering fails, the object is never added and no undo point is taken;
            // freePoints remain as they were.
            if (!RenderShape(o)) return;
            o.name = DefaultName(o);
            ObjectUndoPoint();
            paintObjects.Add(o);
            selected = o;
            MarkObject(o);

            // Radial copies take precedence; a mirror twin is only made when radial mode is off.
            if (RadialOn) AddRadialCopies(o);
            else if (mirror)
            {
                RememberSymmetry(o, false);
                // The twin points back at o at once, but o only points at the twin when the mirror
                // raycast hits; on a miss the twin is dropped and o stays unpaired.
                PaintObject p = o.Copy(); p.id = nextObjectId++; p.pairId = o.id;
                if (RaycastMirror(new Pick { point = o.world, normal = o.normal, view = o.view }, out Pick mp, o))
                {
                    o.pairId = p.id;
                    p.view = mp.view; p.normal = mp.normal;
                    // The twin is centred at the reflection of o's position about o's own
                    // symmetry, which RememberSymmetry stored just above.
                    Mirrorize(p, o); SetCentre(p, MirrorPoint(o.world, o));
                    paintObjects.Add(p); MarkObject(p);
                }
            }
            RememberColour(o.fill);
            // The corners are cleared only on success, so any earlier return keeps the shape in
            // progress.
            freePoints.Clear();
            SetTool(Tool.Select);
            selected = o;
            status = "Shape created. Press Edit points to change its corners.";
            UnityEngine.Debug.Log($"[Studio] free-form shape: {FreeShape.Count(o.points)} corners, {w:0.00} x {h:0.00} m");
        }

        // ------------------------------------------------------ editing a shape's points

        bool PointMode => tool == Tool.Select && selected != null && selected.id == pointEdit && IsFree(selected);
        /// <summary>
        /// -1 in vertexDrag and vertexPicked means no corner is being dragged or picked.
        /// </summary>
        void LeavePointMode() { pointEdit = 0; vertexDrag = -1; vertexPicked = -1; }

        /// <summary>
        /// Enters corner editing for a shape. Wrapped images are first switched to a flat fit.
        /// Preset shapes, and free shapes that are flipped or cropped, are first turned within one
        /// Edit into a plain free outline: presets get their outline from FromPreset, flips are
        /// baked into the coordinates and crops and the aspect lock are cleared. This way the
        /// corners shown match what is drawn; for example, with flipH a corner at x 0.2 becomes
        /// 0.8.
        /// </summary>
        void EditPoints(PaintObject o)
        {
            if (o == null || o.kind != ObjKind.Shape) return;
            SetTool(Tool.Select);
            selected = o;
            if (o.wrap != null) ChangeImageFit(o, ImageSurface.Flat);
            if (!IsFree(o) || o.flipH || o.flipV || o.cropL + o.cropR + o.cropT + o.cropB > 0)
            {
                gestureOpen = false; // Edit opens an undo gesture and the points need their own, finished below
                Edit(o, () =>
                {
                    float[] corners = IsFree(o) ? (float[])o.points.Clone() : FreeShape.FromPreset(o.shape);
                    for (int n = 0; n < corners.Length; n += 2)
                    {
                        if (o.flipH) corners[n] = 1f - corners[n];
                        if (o.flipV) corners[n + 1] = 1f - corners[n + 1];
                    }
                    o.points = corners; o.shape = ShapeGeometry.Custom; o.flipH = o.flipV = false;
                    o.cropL = o.cropR = o.cropT = o.cropB = 0; o.lockAspect = false;
                }, false);
                o.src = null;
                MarkObject(o);
                RenderShape(o);
                // The default name is regenerated only when the user has never renamed the object,
                // since it is now a free shape.
                if (!o.renamed) o.name = DefaultName(o);
                MarkObject(o);
                // Carries the converted outline over to a mirror twin, if there is one.
                SyncPair(o);
                gestureOpen = false;
            }
            pointEdit = o.id;
            vertexPicked = -1;
            status = "Drag a corner. Drag a small diamond to add one. Alt-click or Delete removes. Enter when done.";
        }
        /// <summary>
        /// Turns the normalised points into local corner positions in metres, using the object's
        /// width and height.
        /// </summary>
        P2[] Corners(PaintObject o) => FreeShape.Locals(o.points, o.widthM, o.heightM);
        Vector2 LocalScreen(PaintObject o, P2 local, Rect view)
        { ToScreen(LocalToWorld(o, new Vector2(local.x, local.y)), view, out Vector2 s); return s; }
        static P2 Middle(P2 a, P2 b) => (a + b) * 0.5f;

        /// <summary>
        /// Returns true when the click was used. The nearest corner within CloseRadius screen
        /// pixels is removed on an Alt-click and dragged otherwise. Failing that, a midpoint
        /// diamond within 9 px inserts a new corner, provided there are fewer than 64, and starts
        /// dragging it at index n + 1. A click on neither leaves point mode and returns false.
        /// </summary>
        bool PointDown(Vector2 mouse, Vector2 normalised, Rect view, bool remove)
        {
            if (!PointMode) return false;
            PaintObject o = selected; P2[] corners = Corners(o);

            // best starts at CloseRadius, so only corners nearer than that count, and the nearest
            // one wins.
            int hit = -1; float best = CloseRadius;
            for (int n = 0; n < corners.Length; n++)
            {
                float d = (LocalScreen(o, corners[n], view) - mouse).magnitude;
                if (d < best) { best = d; hit = n; }
            }
            if (hit >= 0)
            {
                if (remove) { RemoveCorner(hit); return true; }
                BeginVertex(o, new List<P2>(corners), hit, normalised, false);
                return true;
            }

            /* Between two corners there is a small diamond that adds one */
            for (int n = 0; n < corners.Length; n++)
            {
                // The index wraps around, so the closing edge from the last corner back to the
                // first also has a diamond.
                P2 m = Middle(corners[n], corners[(n + 1) % corners.Length]);
                if ((LocalScreen(o, m, view) - mouse).magnitude < 9f && corners.Length < 64)
                { BeginVertex(o, FreeShape.Inserted(corners, n, m), n + 1, normalised, true); return true; }
            }
            LeavePointMode();
            return false;
        }
        /// <summary>
        /// Records the plane origin, the corners at the start and a grab offset. The grab offset is
        /// the pointer's plane position, unrotated into the object's axes, minus the corner, so the
        /// corner keeps its distance from the pointer instead of jumping to it. An inserted corner
        /// has already changed the outline, so it is applied at once under its own undo point.
        /// </summary>
        void BeginVertex(PaintObject o, List<P2> corners, int index, Vector2 normalised, bool added)
        {
            // When the pointer cannot be placed on the plane, no drag starts and vertexDrag stays
            // as it was.
            if (!PlanePoint(o.view, o.world, normalised, out P2 on)) return;
            vertexOrigin = o.world; vertexStart = corners; vertexDrag = vertexPicked = index; vertexMoved = false;
            vertexGrab = ObjectTransform.Rotate(on, -o.rotation) - corners[index];
            if (added) { ObjectUndoPoint(); vertexMoved = true; ApplyCorners(selected, corners, vertexOrigin); }
        }
        /// <summary>
        /// Every move rebuilds the corners from vertexStart, so the result depends only on the
        /// starting outline and the pointer. The undo point is delayed until the corner moves at
        /// least 0.005 in corner units, so a plain click leaves no undo step.
        /// </summary>
        void DragVertex(Vector2 normalised, bool shift)
        {
            PaintObject o = selected;
            // Projects onto the plane through vertexOrigin, not o.world, because ApplyCorners
            // moves the object's centre during the drag and a moving plane would slide away under
            // the pointer.
            if (vertexDrag < 0 || o == null || !PlanePoint(o.view, vertexOrigin, normalised, out P2 on)) return;

            P2 moved = ObjectTransform.Rotate(on, -o.rotation) - vertexGrab;
            // Shift snaps against the corner before this one in the starting outline, wrapping
            // from corner 0 to the last corner.
            if (shift) moved = FreeShape.Snap(vertexStart[(vertexDrag + vertexStart.Count - 1) % vertexStart.Count], moved);
            if (!vertexMoved)
            {
                if ((moved - vertexStart[vertexDrag]).Length < 0.005f) return; // a click, until the pointer really goes somewhere
                ObjectUndoPoint();
                vertexMoved = true;
                o = selected;
            }

            List<P2> next = new List<P2>(vertexStart);
            next[vertexDrag] = moved;
            ApplyCorners(o, next, vertexOrigin);
        }
        /// <summary>
        /// Refits the outline and quietly refuses shapes over 30 m. The fitted centre is the new
        /// box centre's offset from origin in local axes; it is rotated into the view frame and
        /// added to origin, so the corners that were not moved stay where they are. For example, at
        /// rotation 0 a refit centre of (0.5, 0) moves the object 0.5 m along the frame's right.
        /// Rendering is left to RenderPoints through pointRender.
        /// </summary>
        void ApplyCorners(PaintObject o, List<P2> corners, Vector3 origin)
        {
            float[] fitted = FreeShape.Fit(corners, out float w, out float h, out P2 centre);
            if (w > 30f || h > 30f) return;
            MarkObject(o);
            o.points = fitted; o.widthM = w; o.heightM = h;

            /* The footprint is centred, so moving a corner moves the whole shape and keeps the others still */
            P2 top = ObjectTransform.Rotate(centre, o.rotation);
            LiveryFrame f = frames[o.view];
            SetCentre(o, origin + f.right * top.x + f.up * top.y);
            pointRender = o;
            Touch();
        }
        /// <summary>
        /// Renders the shape waiting in pointRender once. A radial copy passes the change to its
        /// ring through SyncPair and MoveRing; a mirrored shape passes it to its twin, which is
        /// then re-centred at the reflection.
        /// </summary>
        void RenderPoints()
        {
            if (pointRender == null) return;
            PaintObject o = pointRender; pointRender = null;
            // The object may have been deleted or undone since its corners were applied.
            if (!paintObjects.Contains(o)) return;
            MarkObject(o);
            RenderShape(o);
            MarkObject(o);
            /* A radial copy carries its shape and footprint, so the same outline and corners are there */
            if (o.ring != 0)
            { SyncPair(o); MoveRing(o); return; }

            PaintObject twin = Pair(o);
            if (twin == null) return;
            SyncPair(o);
            twin = Pair(o);
            MarkObject(twin);
            SetCentre(twin, MirrorPoint(o.world, o));
            MarkObject(twin);
        }
        /// <summary>
        /// Sets pointRender before rendering, so releasing the button always renders once, even
        /// after a click with no movement.
        /// </summary>
        void EndVertex() { if (vertexDrag < 0) return; vertexDrag = -1; pointRender = selected; RenderPoints(); }
        /// <summary>
        /// Checks the index and keeps at least three corners. The remaining corners are refitted
        /// about the current centre and rendered at once, because no drag end will follow.
        /// </summary>
        void RemoveCorner(int index)
        {
            PaintObject o = selected;
            if (!PointMode || o == null || index < 0 || index >= FreeShape.Count(o.points)) return;
            if (FreeShape.Count(o.points) <= 3) { status = "A shape needs at least three corners."; return; }
            List<P2> left = FreeShape.Removed(Corners(o), index);
            ObjectUndoPoint();
            ApplyCorners(selected, left, o.world);
            RenderPoints();
            vertexPicked = -1;
            status = "Corner removed.";
        }
        /* Square and outlined in black */
        static void Dot(Vector2 at, float half, ColorU fill)
        {
            // The black square is one pixel larger on every side, so the fill drawn on top leaves
            // a 1 px outline.
            Widgets.Fill(new Rect(at.x - half - 1, at.y - half - 1, half * 2 + 2, half * 2 + 2), ColorU.black);
            Widgets.Fill(new Rect(at.x - half, at.y - half, half * 2, half * 2), fill);
        }

        // ------------------------------------------------------ drawing the overlays

        void DrawFreeOverlay(Rect view)
        {
            // The overlay is drawn only while the free-form tool has at least one corner.
            if (tool != Tool.FreeShape || freePoints.Count == 0) return;
            ColorU yellow = new ColorU(1.0f, 0.85f, 0.20f, 0.95f);
            Vector2 first = FreeScreen(freePoints[0], view);
            Vector2 prev = first;
            for (int n = 1; n < freePoints.Count; n++)
            { Vector2 at = FreeScreen(freePoints[n], view); Line(prev, at, yellow, 2f); prev = at; }
            // The rubber band shows only while no corner is held and the pointer is inside the
            // view. Once there are two corners, it also shows the closing line back to the first.
            if (!freeHeld && view.Contains(freePointer))
            {
                Line(prev, freePointer, new ColorU(1.0f, 1.0f, 1.0f, 0.6f), 1f);
                if (freePoints.Count >= 2) Line(freePointer, first, new ColorU(1.0f, 1.0f, 1.0f, 0.3f), 1f);
            }
            for (int n = 0; n < freePoints.Count; n++) Dot(FreeScreen(freePoints[n], view), 3.5f, ColorU.white);
            // The first corner turns green once the shape can close and grows from 5 to 7 when the
            // pointer is within CloseRadius, the same test FreeDown uses to close.
            if (freePoints.Count >= 3) Dot(first, (first - freePointer).magnitude <= CloseRadius ? 7f : 5f, new ColorU(0.30f, 1.0f, 0.50f));
        }

        /// <summary>
        /// Draws the edges, then the midpoint markers, then the corners, so the corners sit on top;
        /// the picked corner is green.
        /// </summary>
        void DrawPointOverlay(Rect view)
        {
            if (!PointMode) return;
            PaintObject o = selected; P2[] corners = Corners(o);
            for (int n = 0; n < corners.Length; n++)
                Line(LocalScreen(o, corners[n], view), LocalScreen(o, corners[(n + 1) % corners.Length], view), new ColorU(0.30f, 0.80f, 1.0f, 0.95f), 2f);
            for (int n = 0; n < corners.Length; n++)
                Dot(LocalScreen(o, Middle(corners[n], corners[(n + 1) % corners.Length]), view), 2.5f, new ColorU(0.30f, 0.80f, 1.0f));
            for (int n = 0; n < corners.Length; n++)
                Dot(LocalScreen(o, corners[n], view), 4.5f, n == vertexPicked ? new ColorU(0.30f, 1.0f, 0.50f) : ColorU.white);
        }

        // --------------------------------------------------------------------- shapes

        Rect ShapePickerRect() => new Rect(130, 82, 332,
            (ShapeNames.Length + 7) / 8 * 40 + 12);

        /// <summary>
        /// Closes itself whenever the tool is not a shape tool. Buttons sit in 8 columns of 40 px
        /// cells; for example, index 10 is column 2, row 1, at an offset of 88, 48 from the panel.
        /// Picking one switches to the Shape tool and stores the index in the template.
        /// </summary>
        void DrawShapePicker()
        {
            if (!shapesOpen) return;
            if (tool != Tool.Shape && tool != Tool.Line && tool != Tool.FreeShape) { shapesOpen = false; return; }
            Rect p = ShapePickerRect();
            Widgets.Fill(p, Theme.Header);
            Widgets.Outline(p, Widgets.C(Theme.Hover), 1f);
            // The current shape is highlighted only while the Shape tool is active.
            int chosen = tool == Tool.Shape ? templates[2].shape : -1;
            for (int n = 0; n < ShapeNames.Length; n++)
            {
                Rect r = new Rect(p.x + 8 + n % 8 * 40, p.y + 8 + n / 8 * 40, 36, 36);
                if (ui.ShapeButton(r, n, ShapeNames[n], chosen == n))
                { shapesOpen = false; SetTool(Tool.Shape); templates[2].shape = n; status = ShapeNames[n] + ": click the aircraft to place it."; }
            }
        }

        /// <summary>
        /// Draws the shape well and the free-form and line buttons starting at x, and returns the x
        /// just past them: 178, then 32, then 44 further on.
        /// </summary>
        float ShapeTools(float x, float y)
        {
            int chosen = templates[2].shape;
            Rect well = new Rect(x, y, 170, FitRow);
            bool hovering = ui.Over(well);
            Widgets.Fill(well, tool == Tool.Shape ? Theme.Accent : (hovering ? Theme.Hover : Theme.Button));
            ui.DrawShapeIcon(new Rect(x + 6, y + 5, 18, 18), chosen, Widgets.C(Theme.Text));
            // The clamp keeps the label in range even when the template's shape index falls
            // outside ShapeNames.
            Widgets.Label(new Rect(x + 30, y, 118, FitRow), ShapeNames[Mathf.Clamp(chosen, 0, ShapeNames.Length - 1)], Theme.Text, 12, false, TextAnchor.MiddleLeft, false);
            ui.DrawIcon(new Rect(x + 150, y + 6, 16, 16), Icon.ChevronDown, Widgets.C(Theme.Text));
            ui.Hint(well, "Choose a shape (" + ShapeNames.Length + " to pick from)");
            // Clicking the well switches to the Shape tool if needed and toggles the picker.
            if (ui.Clicked(well, true)) { if (tool != Tool.Shape) SetTool(Tool.Shape); shapesOpen = !shapesOpen; }
            x += 178;

            if (ui.IconButton(new Rect(x, y, FitRow, FitRow), Icon.FreeShape, Shortcuts.Tip("Free-form shape", Command.FreeShape) + ": click each corner", tool == Tool.FreeShape, true, false)) SetTool(Tool.FreeShape);
            x += 32;
            if (ui.IconButton(new Rect(x, y, FitRow, FitRow), Icon.Line, Shortcuts.Tip("Line", Command.Line), tool == Tool.Line, true, false)) SetTool(Tool.Line);
            return x + 44;
        }

        /* --------------------------------------- livery sheets

         * A livery is up to eight layers. Each one keeps the pixels and the material map of every view. Painting
         * always goes to the active layer, whose pixels live in the working slots. */

        Sheet NewSheet(string name) => new Sheet { id = nextSheetId++, name = name };
        /// <summary>
        /// The first layer starts active, so its pixels live in the working slots rather than in
        /// the sheet.
        /// </summary>
        void StartSheets() { sheets.Clear(); active = NewSheet("Paint 1"); sheets.Add(active); }
        /// <summary>
        /// For the active layer the working slots are read; its own arrays are kept null by
        /// Activate.
        /// </summary>
        ColorU32[] PixelsOf(Sheet s, int v) => s == active ? px[v] : s.px[v];
        byte[] MaterialsOf(Sheet s, int v) => s == active ? mi[v] : s.mi[v];
        /// <summary>
        /// For the active layer, null is replaced by blank arrays sized width × height of the view,
        /// because the working slots must always hold arrays; other layers keep null, meaning
        /// nothing painted.
        /// </summary>
        void SetPixels(Sheet s, int v, ColorU32[] pixels, byte[] materials)
        {
            if (s == active) { px[v] = pixels ?? new ColorU32[cw[v] * ch[v]]; mi[v] = materials ?? new byte[cw[v] * ch[v]]; }
            else { s.px[v] = pixels; s.mi[v] = materials; }
        }
        /// <summary>
        /// A null array, or one where every alpha is 0, counts as blank.
        /// </summary>
        static bool Blank(ColorU32[] pixels) { if (pixels == null) return true; for (int n = 0; n < pixels.Length; n++) if (pixels[n].a != 0) return false; return true; }

        /* Switching never copies the painted texture: only the small active slot swaps, and blank layers are not
         * even set up until something is painted on them. */
        void Activate(Sheet next)
        {
            // Swaps the four views one at a time. The incoming layer's fields are nulled after the
            // move, so its arrays have a single owner, the working slots.
            if (next == active || next == null) return;
            for (int v = 0; v < 4; v++)
            {
                if (Blank(px[v])) { active.px[v] = null; active.mi[v] = null; }
                else { active.px[v] = px[v]; active.mi[v] = mi[v]; }

                px[v] = next.px[v] ?? new ColorU32[cw[v] * ch[v]];
                mi[v] = next.mi[v] ?? new byte[cw[v] * ch[v]];
                next.px[v] = null; next.mi[v] = null;
            }
            active = next;
        }

        /* Lays one layer over what is below it: an opaque pixel replaces it, a translucent one blends in and takes
         * over the material only when it is mostly opaque. */
        void LayOver(ColorU32[] into, byte[] intoMaterials, ColorU32[] top, byte[] topMaterials,
            int width, int x0, int y0, int x1, int y1)
        {
            // A layer never painted in this view adds nothing.
            if (top == null) return;
            Action<int> row = y =>
            {
                // x0 to x1 is inclusive within row y, with width as the row stride.
                int start = y * width + x0, end = y * width + x1;
                for (int n = start; n <= end; n++)
                {
                    ColorU32 c = top[n];
                    if (c.a == 0) continue;
                    // Example: alpha 128 over an opaque pixel blends with weight 128/255, about
                    // 0.5, and takes the top material because 128 > 90; alpha 60 blends but keeps
                    // the lower material.
                    if (c.a == 255 || into[n].a == 0) { into[n] = c; intoMaterials[n] = topMaterials[n]; continue; }
                    Blend(ref into[n], c, c.a / 255f);
                    if (c.a > 90) intoMaterials[n] = topMaterials[n];
                }
            };
            /* Past this many pixels rows run side by side; below it their start-up costs more than the loop */
            if ((long)(x1 - x0 + 1) * (y1 - y0 + 1) > 200000L) Parallel.For(y0, y1 + 1, row);
            else for (int y = y0; y <= y1; y++) row(y);
        }
        /// <summary>
        /// Composites the visible layers in list order onto transparent arrays, so later layers
        /// land on top of earlier ones.
        /// </summary>
        void Flatten(int v, out ColorU32[] pixels, out byte[] materials)
        {
            pixels = new ColorU32[cw[v] * ch[v]];
            materials = new byte[pixels.Length];
            foreach (Sheet s in sheets) if (s.visible) LayOver(pixels, materials, PixelsOf(s, v), MaterialsOf(s, v), cw[v], 0, 0, cw[v] - 1, ch[v] - 1);
        }

        /// <summary>
        /// Records the layer objects with their names and flags; the pixel arrays themselves are
        /// not copied.
        /// </summary>
        SheetList ListNow()
        {
            SheetList l = new SheetList { Active = active, Sheets = new List<SheetState>() };
            foreach (Sheet s in sheets) l.Sheets.Add(new SheetState { Sheet = s, Name = s.name, Visible = s.visible, Linked = s.linked });
            return l;
        }
        /// <summary>
        /// The recorded active layer is activated first, while the layer objects still hold their
        /// arrays; then the list order, names and flags are put back.
        /// </summary>
        void RestoreList(SheetList list)
        {
            Activate(list.Active);
            sheets.Clear();
            foreach (SheetState s in list.Sheets) { s.Sheet.name = s.Name; s.Sheet.visible = s.Visible; s.Sheet.linked = s.Linked; sheets.Add(s.Sheet); }
        }

        /* Order, visibility, renames and clears all work like strokes and transforms: remember the layer list and
         * every view, make the change, and let Undo put them back */
        void SheetCommand(Action change)
        {
            // A drag or layer transform in progress is committed first, so it is not folded into
            // this undo step.
            FinishDrag();
            EndSheetTransform(true);
            BeginStroke();
            stroke.sheetList = ListNow();
            change();
            EndStroke();
            // All four views are marked, because order and visibility change the composite
            // everywhere.
            for (int v = 0; v < 4; v++) MarkAll(v);
        }

        /// <summary>
        /// A running transform is ended unless the chosen layer is its anchor. The object selection
        /// is cleared, and tools that act on objects give way to the Brush.
        /// </summary>
        void SelectSheet(Sheet s)
        {
            FinishDrag();
            if (s != xfAnchor) EndSheetTransform(true);
            Activate(s);
            selected = null; group = null;
            if (tool == Tool.Select || tool == Tool.Image || tool == Tool.Text || tool == Tool.Shape || tool == Tool.FreeShape || tool == Tool.Protect) SetTool(Tool.Brush);
            status = "Painting on " + s.name + ".";
        }
        /// <summary>
        /// Up to 8 layers are allowed. The new layer is placed just above the active one and
        /// becomes active.
        /// </summary>
        void AddSheet()
        {
            if (sheets.Count >= 8) { status = $"A livery can have {8} paint layers."; return; }
            SheetCommand(() => { Sheet s = NewSheet(FreeName("Paint ")); sheets.Insert(sheets.IndexOf(active) + 1, s); Activate(s); });
            selected = null; group = null;
            status = "New paint layer. Paint, fills and erasing now go to " + active.name + ".";
        }
        /// <summary>
        /// Returns the smallest free number; for example, with "Paint 1" and "Paint 3" taken it
        /// returns "Paint 2".
        /// </summary>
        string FreeName(string stem)
        {
            int n = 1;
            for (; ; n++) { string name = stem + n; if (!sheets.Exists(s => s.name == name)) return name; }
        }

        /// <summary>
        /// Clones only the views that are not blank, so the copy is independent while blank views
        /// stay null. The copy is placed just above its source and activated.
        /// </summary>
        void CopySheet(Sheet source)
        {
            if (sheets.Count >= 8) { status = $"A livery can have {8} paint layers."; return; }
            SheetCommand(() =>
            {
                Sheet s = NewSheet(source.name + " copy");
                s.visible = source.visible;
                for (int v = 0; v < 4; v++)
                {
                    ColorU32[] p = PixelsOf(source, v);
                    if (!Blank(p)) { s.px[v] = (ColorU32[])p.Clone(); s.mi[v] = (byte[])MaterialsOf(source, v).Clone(); }
                }
                sheets.Insert(sheets.IndexOf(source) + 1, s);
                Activate(s);
            });
        }
        /// <summary>
        /// At least one layer must remain. Deleting the active layer first activates the one below
        /// it, or, for the bottom layer, index 1, which exists because there are at least two
        /// layers.
        /// </summary>
        void DeleteSheet(Sheet s)
        {
            if (sheets.Count <= 1) { status = "A livery needs at least one paint layer. Use Edit > Clear to empty it."; return; }
            SheetCommand(() =>
            {
                int at = sheets.IndexOf(s);
                if (s == active) Activate(sheets[at > 0 ? at - 1 : 1]);
                sheets.Remove(s);
            });
            status = "Deleted " + s.name + ". Undo brings it back.";
        }
        /// <summary>
        /// A move past either end is ignored without adding an undo step.
        /// </summary>
        void MoveSheet(Sheet s, int direction)
        {
            int at = sheets.IndexOf(s), to = at + direction;
            if (to < 0 || to >= sheets.Count) return;
            SheetCommand(() => { sheets.RemoveAt(at); sheets.Insert(to, s); });
        }
        /// <summary>
        /// Both layers must be visible. Activating the lower layer puts its pixels in the working
        /// slots, and the upper layer's data is then in its own fields, so it can be read directly.
        /// Each view that is not blank is snapshotted before being laid over.
        /// </summary>
        void MergeDown(Sheet top)
        {
            int at = sheets.IndexOf(top);
            if (at <= 0) { status = "There is no layer below to merge into."; return; }
            Sheet below = sheets[at - 1];
            if (!top.visible || !below.visible) { status = "Show both layers before merging them."; return; }

            // Lay the upper layer over the lower one, then drop it from the list.
            SheetCommand(() =>
            {
                Activate(below);
                for (int v = 0; v < 4; v++) { if (Blank(top.px[v])) continue; Snapshot(v); LayOver(px[v], mi[v], top.px[v], top.mi[v], cw[v], 0, 0, cw[v] - 1, ch[v] - 1); }
                sheets.Remove(top);
            });
            status = "Merged into " + below.name + ". Undo separates them again.";
        }
        void ToggleSheetVisible(Sheet s) { SheetCommand(() => s.visible = !s.visible); }
        /// <summary>
        /// The status is read after the command, so it reflects the new link state.
        /// </summary>
        void ToggleSheetLink(Sheet s) { SheetCommand(() => s.linked = !s.linked); status = s.linked ? s.name + " is linked: linked layers move and resize together." : s.name + " is unlinked."; }

        // ------------------------------------------------------------------ helpers

        bool CanPaint()
        {
            // A pending layer transform is ended before any painting, and a hidden active layer
            // refuses paint.
            EndSheetTransform(true);
            if (active.visible) return true;
            status = active.name + " is hidden. Show it before painting.";
            return false;
        }
        /* Move, scale and rotate act on every linked layer together, or on the anchor alone when it is not linked */
        List<Sheet> TransformSet(Sheet anchor) => anchor.linked ? sheets.FindAll(s => s.linked) : new List<Sheet> { anchor };
    }
}

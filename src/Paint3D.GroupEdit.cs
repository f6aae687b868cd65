/*
 * Edits a selected group of loaded livery layers and lists saved liveries for the explorer.
 * Pointer input enters at GroupDown, which picks a box knob, a warp point or the face. DragGroup
 * then turns each cursor position into a point on the view's plane and calls the move, resize,
 * turn, warp or fit code; the number fields in GroupProperties call the same methods. Every change
 * goes through GroupUndoPoint, where the shared gestureOpen flag keeps a whole drag to one undo
 * step. Changed views are flagged in underStale, and RedrawImported later recomposites only those
 * views. The explorer half builds cards in RefreshExplorer, sorts them, loads one queued thumbnail
 * per call and destroys those textures on close or refresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LiveryStudio
{
    public sealed partial class Paint3D : MonoBehaviour
    {
        /// <summary>One undo level for a whole layer, keeping the case the picture was shown as and the
        /// other per-view values of a layer that gives them their own.</summary>
        private void GroupUndoPoint(string name)
        {
            // While gestureOpen is set, an undo step already exists for the current gesture, so
            // later calls in the same drag add nothing and the drag undoes in one step. Callers
            // that need a step of their own clear the flag before calling.
            if (gestureOpen) return;            // a drag that already opened one
            gestureOpen = true;
            Touch();
            // The snapshot covers every view of the group and is taken before any value is
            // written, so undoing restores the state from before the gesture.
            var change = new Step { placed = PlacementsOf(Pictures(name)) };
            // During a stroke the placements ride on the stroke's own step, so the stroke and the
            // placement undo together instead of as two steps.
            if (stroke != null)
            {
                stroke.placed = change.placed;
            }
            else
            {
                undo.Add(change);
                // A new change makes the redo history invalid, so it is dropped.
                redo.Clear();
                TrimUndo();
            }
        }

        /// <summary>A measure moved on every view it reaches, so one fit that spans several views is one
        /// change and one step rather than one per view.</summary>
        private void ChangeGroup(string name, Action<LiveryPaintLayer, int> change)
        {
            var all = Pictures(name);
            if (all.Count == 0) return;
            // unplaced stays true only when no picture in the group is Placed.
            bool unplaced = true;
            foreach (var p in all) unplaced &= !p.Placed;
            // A first adjustment takes the group's computed pivot, and later ones reuse the pivot
            // stored on the first picture. Every change therefore turns and scales about the same
            // centre, however many views the group spans.
            var centre = unplaced ? GroupPivot(name) : all[0].placePivot;
            // The undo point comes before the loop writes anything, so its snapshot holds the old
            // values.
            GroupUndoPoint(name);
            // Views 0 to 3 are walked, and every picture on each view gets the shared pivot, even
            // when the change itself touches only one view.
            for (int v = 0; v < 4; v++)
                foreach (var p in Pictures(name, v))
                {
                    p.placePivot = centre;
                    change(p, v);
                    // A flagged view is recomposited by RedrawImported on its next pass.
                    underStale[v] = true;
                }
        }

        /// <summary>Every layer of the group moves by the same difference, so a separate picture beside a
        /// painted one is not torn away from it.</summary>
        private void MoveGroup(string name, Vector3 move)
        {
            // The move is an absolute offset, not a step, and each axis is clamped separately. For
            // example, (75, -10, 0) becomes (60, -10, 0).
            move = new Vector3(Mathf.Clamp(move.x, -60f, 60f), Mathf.Clamp(move.y, -60f, 60f), Mathf.Clamp(move.z, -60f, 60f));
            ChangeGroup(name, (p, v) => p.placeMove = move);
        }

        private void ResizeGroup(string name, float scale)
        {
            // The clamp matches the Size field's range. For example, a drag that works out to 25
            // is stored as 20.
            scale = Mathf.Clamp(scale, 0.05f, 20f);
            ChangeGroup(name, (p, v) => p.placeScale = scale);
        }

        /// <summary>Turns the group's pictures on one view only.</summary>
        private void TurnGroup(string name, int view, float degrees)
        {
            degrees = ObjectTransform.Wrap(degrees);
            // Only pictures on the given view take the new turn. ChangeGroup still marks every
            // view stale and gives all pictures the shared pivot.
            ChangeGroup(name, (p, v) => { if (v == view) p.placeTurn = degrees; });
        }

        /// <summary>Clear the picture's move, size and turn adjustments so it returns to its registered
        /// placement.</summary>
        private void ResetGroup(string name)
        {
            // Clearing the flag before the change gives the reset its own undo step. Clearing it
            // again afterwards keeps the next drag from merging into that step.
            gestureOpen = false;        // a reset is not part of the drag that came before it
            ChangeGroup(name, (p, v) =>
            {
                p.placeMove = Vector3.zero;
                p.placeScale = 1f;
                p.placeTurn = 0f;
                // A reset also drops the keep-to-parts setting and any warp, not only move, size
                // and turn.
                p.keepParts = false;
                p.placeWarp = null;
            });
            gestureOpen = false;
            status = "Cleared placement adjustments for " + name + ".";
        }

        /// <summary>The group's overall nine points on this side, as the original picture is stretched.</summary>
        private float[] WarpOf(string name, int view)
        {
            // The bounds start inverted so that the first corner sets them. If no picture adds a
            // corner, east stays below west and the method returns null.
            float west = float.MaxValue, south = float.MaxValue, east = float.MinValue, north = float.MinValue;
            var painter = LiveryPainter.Instance;
            foreach (var p in Pictures(name, view))
            {
                // A stored warp is returned as it is. PullWarp gives all pictures on a view the
                // same warp, so the first one found stands for the group.
                if (p.placeWarp != null) return p.placeWarp;
                // Pictures with no content on their canvas add nothing to the box.
                if (!painter.ContentOf(p.canvas, out float u0, out float v0, out float u1, out float v1)) continue;
                // A mirrored picture's horizontal range is flipped. For example, u from 0.2 to 0.5
                // becomes u from 0.5 to 0.8.
                if (p.mirror) { float t = u0; u0 = 1f - u1; u1 = 1f - t; }
                // Where it ends up is covered by whichever way is widest, so a rotated layer's nine
                // points reach every pixel it lands on instead of getting stuck on a narrow axis.
                foreach (var c in new[] { new P2(u0, v0), new P2(u1, v0), new P2(u1, v1), new P2(u0, v1) })
                {
                    // Each content corner is carried through the layer's offset, scale and
                    // rotation into frame coordinates. The box is the union over all the group's
                    // pictures on this view.
                    var e = Placement.CanvasToFrame(c.x, c.y, p.offset.x, p.offset.y, p.scale, p.rotation, 1f, 1f);
                    west = Mathf.Min(west, e.x); east = Mathf.Max(east, e.x);
                    south = Mathf.Min(south, e.y); north = Mathf.Max(north, e.y);
                }
            }
            // The 3 is passed as the grid side, and DrawWarpGrid reads it back through
            // LayerWarp.SideOf.
            return (east < west) ? null : LayerWarp.New(west, south, east, north, 3);
        }

        /// <summary>Where a point of the original shows once the layer has been placed, in pixels.</summary>
        private P2 WarpShown(LiveryPaintLayer picture, int view, P2 uv)
        {
            var frame = frames[view];
            // A grid point is scaled by the frame size. For example, (0.25, 0.5) on a 4 by 2 frame
            // gives (1, 1) before placement is applied.
            var plain = new P2(uv.x * frame.width, uv.y * frame.height);
            if (!picture.Placed) return plain;
            // The world-space pivot and move are projected onto the frame's right and up axes, so
            // the 2D placement can use them.
            var around = new P2(Vector3.Dot(picture.placePivot - frame.centre, frame.right),
                                Vector3.Dot(picture.placePivot - frame.centre, frame.up));
            var move = new P2(Vector3.Dot(picture.placeMove, frame.right),
                              Vector3.Dot(picture.placeMove, frame.up));
            return Placement.Move(plain, around, move, picture.placeScale, picture.placeTurn);
        }

        /// <summary>The point of the original that shows at this spot once the layer has been placed, the
        /// reverse of WarpShown.</summary>
        private P2 WarpHidden(LiveryPaintLayer picture, int view, P2 shown)
        {
            var frame = frames[view];
            var plain = shown;
            if (picture.Placed)
            {
                var around = new P2(Vector3.Dot(picture.placePivot - frame.centre, frame.right),
                                    Vector3.Dot(picture.placePivot - frame.centre, frame.up));
                var move = new P2(Vector3.Dot(picture.placeMove, frame.right),
                                  Vector3.Dot(picture.placeMove, frame.up));
                // The steps of the placement are undone in reverse order: pivot and move are taken
                // off, the point is turned back, and the size is divided out. For example, with
                // scale 2, no turn, the pivot at the origin and a move of (1, 0), the shown point
                // (5, 2) maps back to (2, 1). placeScale must not be zero here.
                var turned = ObjectTransform.Rotate(shown - around - move, -picture.placeTurn);
                plain = around + new P2(turned.x / picture.placeScale, turned.y / picture.placeScale);
            }
            // The result is divided by the frame size, so it comes back in the same units the warp
            // points use.
            return new P2(plain.x / frame.width, plain.y / frame.height);
        }

        /// <summary>A spot on the view's plane lifted onto the model's surface.</summary>
        private Vector3 WarpWorld(int view, P2 at)
        {
            var frame = frames[view];
            // Lifting the point along the frame normal by the measured thickness puts grid points
            // on the model's surface rather than on the flat view plane.
            return frame.centre + frame.right * at.x + frame.up * at.y + frame.normal * SurfaceHeight(view, at.x, at.y);
        }

        /// <summary>Pulls one of the nine points to where the cursor shows it.</summary>
        private void PullWarp(string name, int view, int index, P2 shown)
        {
            var warp = WarpOf(name, view);
            var pictures = Pictures(name, view);
            if (warp == null || pictures.Count == 0) return;
            bool unplaced = true;
            foreach (var p in Pictures(name)) unplaced &= !p.Placed;
            // The pivot is chosen the same way as in ChangeGroup, so a warp and a move made later
            // share one centre.
            var pivot = unplaced ? GroupPivot(name) : Pictures(name)[0].placePivot;
            GroupUndoPoint(name);
            if (unplaced) foreach (var p in Pictures(name)) p.placePivot = pivot;

            // The cursor point is mapped back through the first picture's placement, so the
            // dragged point stays under the cursor even on a moved, resized or turned layer.
            var pulled = LayerWarp.Pulled(warp, index, WarpHidden(pictures[0], view, shown));
            // Every picture on the view shares one warp array. A warp that has returned to flat is
            // stored as null, so the layer counts as unwarped and the Reset warp button is
            // disabled again.
            foreach (var p in pictures) p.placeWarp = LayerWarp.Flat(pulled) ? null : pulled;
            underStale[view] = true;
        }

        /// <summary>Puts the nine points back so the whole group is stretched like the original again.</summary>
        private void ResetWarp(string name)
        {
            // The double clearing around the undo point gives this reset its own undo step, as in
            // ResetGroup.
            gestureOpen = false;
            GroupUndoPoint(name);
            gestureOpen = false;
            // The warp is cleared on all four views, not only on the view facing the user.
            for (int v = 0; v < 4; v++)
                foreach (var p in Pictures(name, v))
                {
                    p.placeWarp = null;
                    underStale[v] = true;
                }
            status = "Warp cleared for " + name + ".";
        }

        private void DrawWarpGrid(Rect view)
        {
            // Only the view the group faces is drawn, matching the view that GroupDown and
            // PullWarp edit.
            int view0 = FacingView(group);
            if (view0 < 0) return;
            var warp = WarpOf(group, view0);
            var pictures = Pictures(group, view0);
            if (warp == null || pictures.Count == 0) return;

            int side = LayerWarp.SideOf(warp);
            var nine = new Vector2[side * side];
            for (int j = 0; j < nine.Length; j++)
                ToScreen(WarpWorld(view0, WarpShown(pictures[0], view0, LayerWarp.Point(warp, j))), view, out nine[j]);
            var amber = new Color(1f, 0.62f, 0.15f, 0.95f);
            for (int j = 0; j < side; j++)
                for (int i = 0; i < side; i++)
                {
                    // The index is row-major. Each point links to its right-hand neighbour and to
                    // the one below, so with side 3 the centre point (k = 4) links to 5 and 7.
                    int k = j * side + i;
                    if (i + 1 < side) Line(nine[k], nine[k + 1], amber, 1f);
                    if (j + 1 < side) Line(nine[k], nine[k + side], amber, 1f);
                }
            // Finer grids get smaller dots.
            foreach (var point in nine) Dot(point, side > 3 ? 2.5f : 5.5f, amber);
        }

        /// <summary>Shows or hides the loaded livery by recompositing each stale view from each picture's own
        /// visibility toggle.</summary>
        private void RedrawImported()
        {
            for (int v = 0; v < 4; v++)
                if (underStale[v])
                {
                    // The flag is cleared before the view is rebuilt, so only a later change can
                    // flag the view again.
                    underStale[v] = false;
                    var layers = LiveryPainter.Instance.FlatLayersOf(v);
                    // The view's picture is null when the loaded livery is hidden or the view has
                    // no flat layers.
                    under[v] = (layers.Count > 0 && showImported) ? ImportedPicture(v, layers) : null;
                    // The detached part posts carry the same picture as the body, so hiding the livery
                    // hides it from them too instead of the part keeping its own copy on screen.
                    BuildPartPictures(v, under[v] == null ? null : EffectiveLayers(v, layers));
                    MarkAll(v);
                }
        }

        // The box the group's placement acts on and where it sits on the model. False when nothing is
        // selected or the picture does not face the model.
        private bool GroupBox(out ObjectTransform.Box box, out Vector3 centre, out int view)
        {
            box = default(ObjectTransform.Box); centre = Vector3.zero; view = -1;
            // The box exists only while the Select tool is active and a group is chosen.
            if (group == null || tool != Tool.Select) return false;
            view = FacingView(group);
            if (view < 0) return false;
            float w, s, e, n;
            // GroupBounds takes its values in the order west, east, south, north, which differs
            // from the order of the local declaration.
            if (!GroupBounds(group, view, out w, out e, out s, out n)) return false;
            var frame = frames[view];
            // Width and height are never below 0.1, so a layer with no extent still gets a
            // box that can be grabbed.
            box.W = Mathf.Max(0.1f, e - w);
            box.H = Mathf.Max(0.1f, n - s);
            // The centre is the middle of the bounds, lifted onto the model's surface at that
            // spot.
            centre = frame.centre + frame.right * ((w + e) / 2f) + frame.up * ((s + n) / 2f)
                   + frame.normal * SurfaceHeight(view, (w + e) / 2f, (s + n) / 2f);
            return true;
        }

        /// <summary>How far out from the model this spot is, from the thickness texture the silhouette was
        /// built from. Zero where nothing is painted to measure.</summary>
        private float SurfaceHeight(int view, float x, float y)
        {
            var f = frames[view];
            // View texels, so the spot is read where the model was measured.
            int u = Mathf.Clamp((int)((x / f.width + 0.5f) * cw[view]), 0, cw[view] - 1);
            int v = Mathf.Clamp((int)((y / f.height + 0.5f) * ch[view]), 0, ch[view] - 1);
            int i = v * cw[view] + u;
            // A texel with no owner was not painted when the model was measured, so it gives zero
            // height instead of its depth value.
            return owner[view][i] == 0 ? 0f : depth[view][i];
        }

        private Vector2 BoxScreen(ObjectTransform.Box box, Vector3 centre, int view, int handle, Rect rect)
        {
            // The handle's box-local point is placed on the view plane around the centre, with no
            // surface lift.
            var p = ObjectTransform.HandlePoint(box, handle);
            var f = frames[view];
            Vector2 s;
            ToScreen(centre + f.right * p.x + f.up * p.y, rect, out s);
            return s;
        }

        private void DrawGroupBox(Rect view)
        {
            ObjectTransform.Box box; Vector3 centre; int v;
            if (!GroupBox(out box, out centre, out v)) return;
            // In warp mode the nine-point grid replaces the box, and the early return keeps the
            // box knobs from being drawn as well.
            if (warpMode) { DrawWarpGrid(view); return; }
            var green = new Color(0.30f, 0.90f, 0.50f, 0.95f);

            // Box outline and the spin stem.
            for (int i = 0; i < 4; i++)
                Line(BoxScreen(box, centre, v, i, view), BoxScreen(box, centre, v, (i + 1) % 4, view), green, 2f);
            // The stem joins knob 6 to the spin handle 8.
            Line(BoxScreen(box, centre, v, 6, view), BoxScreen(box, centre, v, 8, view), green, 1f);

            // Corners resize the layer and the spin handle turns it. The middle ones stretch it one way.
            foreach (int handle in new[] { 0, 1, 2, 3, 8 })
                Dot(BoxScreen(box, centre, v, handle, view), handle == 8 ? 5f : 4.5f,
                    handle == 8 ? new Color(0.30f, 1f, 0.50f) : Color.white);
            // Knobs 4 to 7 are the middle knobs, which GroupDown hands to a one-way fit drag.
            for (int handle = 4; handle < 8; handle++)
                Dot(BoxScreen(box, centre, v, handle, view), 4.5f, new Color(1f, 0.80f, 0.20f));
        }

        /// <summary>Grab a knob of the selected group's box: a corner resizes it, a middle knob of that
        /// edge stretches it one way, the spin handle turns it about its middle. In warp mode the nearest
        /// of the warp points is grabbed instead.</summary>
        private bool GroupDown(Vector2 mouse, Vector2 normalised, Rect view)
        {
            ObjectTransform.Box box; Vector3 centre; int v;
            if (!GroupBox(out box, out centre, out v)) return false;

            if (warpMode)
            {
                var warp = WarpOf(group, v);
                var warpPictures = Pictures(group, v);
                if (warp == null || warpPictures.Count == 0) return false;
                // Only a warp point within 12 screen pixels of the press can be grabbed, and the
                // nearest one wins.
                int point = -1; float nearest = 12f;
                for (int i = 0; i < LayerWarp.PointsOf(warp); i++)
                {
                    Vector2 s;
                    // Points that ToScreen cannot place on screen are skipped.
                    if (!ToScreen(WarpWorld(v, WarpShown(warpPictures[0], v, LayerWarp.Point(warp, i))), view, out s)) continue;
                    float d = (s - mouse).magnitude;
                    if (d < nearest) { nearest = d; point = i; }
                }
                if (point < 0) return false;
                // A warp drag is coded as 200 plus the point index, which keeps it apart from box
                // knobs 0 to 8 and from WholeBoxDrag. DragGroup and EndGroupDrag test for values of
                // 200 and above.
                groupDrag = 200 + point;
                groupView = v;
                groupMoved = false;
                gestureOpen = false;
                // The preview size is lowered for the length of a warp drag and set back to 2048
                // in EndGroupDrag.
                LiveryPainter.Instance.PreviewSide = 1024;
                return true;
            }

            // handle stays -1 when no knob lies within CloseRadius.
            int handle = -1; float best = CloseRadius;
            for (int i = 0; i <= 8; i++)
            {
                float d = (BoxScreen(box, centre, v, i, view) - mouse).magnitude;
                if (d < best) { best = d; handle = i; }
            }

            P2 local;
            // local is the press point on the view plane, measured from the box centre.
            if (!PlanePoint(v, centre, normalised, out local)) return false;
            // A middle knob stretches the layer one way, the opposite edge staying put. That reads as a
            // fit to the part's centre or one edge of it, which the layer's own box does not cover.
            if (handle >= 4 && handle < 8)
            {
                float fw, fe, fs, fn;
                GroupBounds(group, v, out fw, out fe, out fs, out fn);
                var f = frames[v];
                // The bounds' midpoint is taken off the centre, and the press point is shifted by
                // that midpoint. BeginFitDrag then gets the anchor, bounds and press in the same
                // frame coordinates.
                var anchor = centre - f.right * ((fw + fe) / 2f) - f.up * ((fs + fn) / 2f);
                BeginFitDrag(handle, v, group, new[] { fw, fe, fs, fn }, anchor,
                    new P2(local.x + (fw + fe) / 2f, local.y + (fs + fn) / 2f));
                return true;
            }
            // A press on the face moves the layer; without this it had nothing to grab once its box was
            // its only outline and the marker knobs are gone.
            if (handle < 0 && (Mathf.Abs(local.x) > box.W / 2f || Mathf.Abs(local.y) > box.H / 2f)) return false;
            var anyPicture = FirstPicture(group);
            if (anyPicture == null) return false;

            // WholeBoxDrag marks a move of the whole face, distinct from knob codes 0 to 8.
            groupDrag = (handle < 0) ? WholeBoxDrag : handle;
            groupView = v;
            groupMoved = false;
            groupPress = centre;
            groupPressLocal = local;
            var pictures = Pictures(group, v);
            // The starting turn, move and scale are kept, and every drag frame is computed from
            // them and the press point. The changes therefore do not pile up from frame to frame.
            groupStartTurn = pictures[0].placeTurn;
            groupStartMove = anyPicture.placeMove;
            groupStartScale = anyPicture.placeScale;
            return true;
        }

        private void DragGroup(Vector2 normalised, bool shift)
        {
            // A warp drag measures the cursor from the frame centre, the same origin that
            // WarpWorld and WarpHidden use.
            if (groupDrag >= 200 && group != null)
            {
                var f = frames[groupView];
                P2 p;
                if (PlanePoint(groupView, f.centre, normalised, out p))
                    PullWarp(group, groupView, groupDrag - 200, p);
                return;
            }
            P2 point;
            if (groupDrag < 0 || group == null
                || !PlanePoint(groupView, groupPress, normalised, out point)) return;
            // Until the cursor leaves the SameSpot distance, nothing changes, so a plain click on
            // the layer records no undo step.
            if (!groupMoved) { if ((point - groupPressLocal).Length < Paint3D.SameSpot) return; }
            // On the first real movement the flag is cleared, so the drag opens exactly one new
            // undo step that its later frames reuse.
            if (!groupMoved) { groupMoved = true; gestureOpen = false; }
            var f2 = frames[groupView];
            P2 offset = point - groupPressLocal;
            if (groupDrag == WholeBoxDrag)
            {
                // The offset on the plane is turned into a world vector along the frame's right
                // and up axes and added to the starting move.
                MoveGroup(group, groupStartMove + f2.right * offset.x + f2.up * offset.y);
            }
            else if (groupDrag == 8)
            {
                // The turn adds the change in the cursor's angle about the box centre. For
                // example, a press at (1, 0) dragged to (0, 1) adds 90 degrees.
                float angle = groupStartTurn + (float)((Math.Atan2(point.y, point.x) - Math.Atan2(groupPressLocal.y, groupPressLocal.x)) * 180.0 / Math.PI);
                // Shift snaps the angle to 15-degree steps. For example, 47 becomes 45.
                if (shift) angle = Mathf.Round(angle / 15f) * 15f;
                TurnGroup(group, groupView, angle);
            }
            else
            {
                // The scale follows the ratio of distances from the centre. For example, a press
                // 0.5 from the centre dragged out to 1.0 doubles the starting scale. Presses very
                // near the centre are ignored to avoid dividing by almost nothing.
                if (groupPressLocal.Length <= 0.01f) return;
                ResizeGroup(group, groupStartScale * point.Length / groupPressLocal.Length);
            }
        }

        private void EndGroupDrag()
        {
            if (groupDrag < 0) return;
            // After a warp drag the view is marked stale, so it is recomposited at the restored
            // preview size.
            if (groupDrag >= 200) { LiveryPainter.Instance.PreviewSide = 2048; underStale[groupView] = true; }
            groupDrag = -1;
            // Clearing the flag makes the next edit start a new undo step.
            gestureOpen = false;
        }

        private void MakeGroupEditable(string name)
        {
            ImportFlatLayers(name);
            // The selection is dropped once the group has been merged into the paint layer.
            group = null;
            Touch();
        }

        // Settings for the group being adjusted: size, the two axes you can move it across, and its turn.
        private void GroupProperties(ref float y, float w)
        {
            var picture = FirstPicture(group);
            // If the group no longer has any picture, the selection is cleared and no fields are
            // drawn.
            if (picture == null) { group = null; return; }
            Widgets.Label(new Rect(4, y, w, 20), "Move the layer (metres)", Theme.Text, 13, true, TextAnchor.MiddleLeft);
            y += 24;
            var shownView = FacingView(group);
            // Off the facing view, forward is the direction the layer's own picture leaves the model,
            // however the view is turned, with right and up across and along it, so a layer that faces
            // the front is not moved sideways along with it when forward and right are taken from the
            // world instead.
            bool fromAnotherView = shownView >= 2 && Pictures(group, 0).Count == 0 && Pictures(group, 1).Count == 0;
            var move = picture.placeMove;
            // The fields edit a copy of the move, which is applied only when a field reports a
            // change.
            if (LayerMoveFields("group", fromAnotherView ? shownView : -1, ref move, ref y, w)) MoveGroup(group, move);
            float size = picture.placeScale;
            // The size field uses the same limits, 0.05 to 20, as ResizeGroup.
            if (ui.Number("groupSize", new Rect(4, y, w, 24), "Size", ref size, new Widgets.Range(0.05f, 20f, " %", "0", 100f, true), 66)) ResizeGroup(group, size);
            y += Paint3D.FitRow;
            if (shownView >= 0)
            {
                // Turn is stored per view, so the field shows and sets the facing view's first
                // picture only.
                float turn = Pictures(group, shownView)[0].placeTurn;
                if (ui.Number("groupTurn", new Rect(4, y, w, 24), "Turn", ref turn, new Widgets.Range(-180f, 180f, "°", "0", 1f, false), 66)) TurnGroup(group, shownView, turn);
                y += 26;
                Widgets.Dim(new Rect(4, y, w, 20), "Turn applies to the " + LiveryPainter.ViewNames[shownView].ToLowerInvariant() + " side (the one facing you).");
                y += 26;
            }
            bool keep = ui.Check(new Rect(4, y, w, 24), "Keep to its original parts", picture.keepParts,
                                 "Off: once moved, the layer can paint any part it lands on");
            // The double clearing gives the checkbox toggle an undo step of its own.
            if (keep != picture.keepParts) { gestureOpen = false; ChangeGroup(group, (p, v) => p.keepParts = keep); gestureOpen = false; }
            y += 32;

            // Warp stretches the layer on one of its sides as a group, so it stays continuous where it
            // crosses seams.
            bool warped = false;
            // A warp on any picture, on any view, enables Reset warp.
            foreach (var p in Pictures(group)) warped |= p.placeWarp != null;
            if (ui.Button(new Rect(4, y, w / 2f - 3, 26), "Warp",
                          "Pull nine points to bend the layer on the side facing you. The yellow squares on its box stretch it one way.",
                          warpMode, true)) warpMode = !warpMode;
            if (ui.Button(new Rect(4 + w / 2f + 3, y, w / 2f - 3, 26), "Reset warp",
                          "Put the nine points back", false, warped)) ResetWarp(group);
            y += 32;
            // Reset clears all of this layer's move, resize and turn adjustments.
            bool resettable = false;
            // Reset layer is enabled only when at least one picture has been placed.
            foreach (var p in Pictures(group)) resettable |= p.Placed;
            if (ui.Button(new Rect(4, y, w / 2f - 3, 26), "Reset layer", "Clear the layer's move, size and turn adjustments", false, resettable)) ResetGroup(group);
            if (ui.Button(new Rect(4 + w / 2f + 3, y, w / 2f - 3, 26), "Convert to paint", "Combine this layer with the base brush-paint layer so you can erase it", false, true)) MakeGroupEditable(group);
            y += 32;
        }

        /// <summary>Move fields along the model's axes, or across a side view. True when one of them changed.</summary>
        private bool LayerMoveFields(string key, int sideView, ref Vector3 move, ref float y, float w)
        {
            var sideways = new Widgets.Range(-30f, 30f, " m", "0.00", 1f, false);
            bool changed;
            if (sideView >= 2)
            {
                // A side view gets a single Right field along that view's own right axis, in place
                // of Forward and Right.
                changed = LayerMoveField(key + "Across" + sideView, "Right", frames[sideView].right, sideways, ref move, ref y, w);
                Widgets.Dim(new Rect(4, y, w, 20), "Right moves across the " + LiveryPainter.ViewNames[sideView].ToLowerInvariant() + " view.");
                y += 23;
            }
            else
            {
                // Forward uses frames[0].up and Right uses frames[0].right. Up always follows
                // frames[0].normal.
                changed = LayerMoveField(key + "Forward", "Forward", frames[0].up, sideways, ref move, ref y, w);
                changed |= LayerMoveField(key + "Side", "Right", frames[0].right, sideways, ref move, ref y, w);
            }
            changed |= LayerMoveField(key + "Up", "Up", frames[0].normal,
                                      new Widgets.Range(-30f, 30f, " m", "0.00", 1f, false), ref move, ref y, w);
            y += 2;
            return changed;
        }

        private bool LayerMoveField(string key, string label, Vector3 axis, Widgets.Range range,
                                    ref Vector3 move, ref float y, float w)
        {
            // The field shows the move's component along the axis. On a change only that component
            // is replaced, leaving the others alone. For example, with a unit x axis, a move of
            // (2, 0, 1) and the field set to 5, the move becomes (5, 0, 1).
            float current = Vector3.Dot(move, axis);
            float value = current;
            bool changed = ui.Number(key, new Rect(4, y, w, 24), label, ref value, range, 66);
            if (changed) move += axis * (value - current);
            y += Paint3D.FitRow;
            return changed;
        }
        private float ImportedRows(float y, float w, float rowHeight)
        {
            var hide = new Rect(6, y + 5, Paint3D.MaskHeading, Paint3D.MaskHeading);
            ui.DrawIcon(new Rect(hide.x + 2, hide.y + 2, 18, 18), showImported ? Icon.Eye : Icon.EyeOff,
                        Widgets.C(showImported ? Theme.Text : Theme.Dim));
            ui.Hint(hide, "Show or hide in this preview only");
            if (ui.Clicked(hide))
            {
                showImported = !showImported;
                // Toggling the loaded livery's visibility rebuilds the underlay, which this
                // preview shows.
                RebuildUnderlay();
            }

            // The expand/collapse arrow for the whole group.
            var expand = new Rect(34, y + 5, Paint3D.MaskHeading, Paint3D.MaskHeading);
            ui.DrawIcon(new Rect(expand.x + 3, expand.y + 3, 16, 16), importedOpen ? Icon.ChevronDown : Icon.ChevronRight, Widgets.C(Theme.Dim));
            var head = new Rect(60, y + 4, w - 64, 24);
            var all = GroupNames();
            Widgets.Label(head, "Loaded livery (" + all.Count + " layers)", Theme.Text, 13, false, TextAnchor.MiddleLeft);
            ui.Hint(head, "Select an individual layer below to move, resize or turn it.");
            if (ui.Clicked(expand) || ui.Clicked(head)) importedOpen = !importedOpen;
            y += rowHeight;
            if (!importedOpen) return y;

            // Groups are listed from last to first.
            for (int i = all.Count - 1; i >= 0; i--)
            {
                var name = all[i];
                var all2 = Pictures(name);
                bool visible = false, moved = false;
                // A row counts as visible if any of its pictures is visible, and as moved if any
                // of them is Placed.
                foreach (var p in all2) { visible |= p.visible; moved |= p.Placed; }
                var row = new Rect(22f, y, w - 20, rowHeight - 2);
                if (group == name) Widgets.Fill(row, Theme.AccentSoft);
                else if (ui.Over(row)) Widgets.Fill(row, Theme.Hover);

                // Hide / show.
                var show = new Rect(28f, y + 5, Paint3D.MaskHeading, Paint3D.MaskHeading);
                ui.DrawIcon(new Rect(show.x + 2, show.y + 2, 18, 18), visible ? Icon.Eye : Icon.EyeOff,
                            Widgets.C(visible ? Theme.Text : Theme.Dim));
                ui.Hint(show, visible ? "Hide this layer (also when applying)" : "Show this layer");
                if (ui.Clicked(show))
                {
                    gestureOpen = false;
                    // The undo point is recorded before the visibility flips, so undo brings back
                    // the earlier visibility.
                    GroupUndoPoint(name);
                    gestureOpen = false;
                    // Every picture of the group takes the same new state, so a group of mixed
                    // visibility becomes all hidden.
                    foreach (var p in all2) p.visible = !visible;
                    // All four views are flagged, because the group may have pictures on any of
                    // them.
                    for (int v = 0; v < 4; v++) underStale[v] = true;
                }

                // The name, chosen by clicking it.
                var label = new Rect(58, y + 4, w - 62, 24);
                Widgets.Label(label, name + (moved ? "  • moved" : ""), visible ? Theme.Text : Theme.Dim,
                              13, false, TextAnchor.MiddleLeft);
                ui.Hint(label, "Select " + name + " to move, resize or turn it.");
                // Clicking anywhere in the row selects the group.
                if (ui.Clicked(row)) SelectGroup(name);
                y += rowHeight;
            }
            return y;
        }


        /// <summary>The Exports folder beside the livery folder.</summary>
        private static string ExportFolder
        {
            // The path goes up one level from the livery folder and into Exports.
            get { return Path.Combine(LiveryPainter.DirectoryPath, "../Exports"); }
        }

        private void OpenExplorer(bool fit = false)
        {
            menu = null;
            explorerOpen = true; fitFromExplorer = fit;
            explorerNotice = "";
            // Opening always rebuilds the list, so cards show what is on disk now.
            RefreshExplorer();
        }

        private void RefreshExplorer(string select = null)
        {
            // Thumbnails are destroyed before the list is cleared, since the clear walks the
            // current cards.
            ClearExplorerPictures();
            liveries.Clear();
            explorerSelection = null;
            explorerScroll = Vector2.zero;
            // Only non-library presets are listed here.
            bool library = false;
            foreach (var path in LiveryPainter.Instance.ReadyPresets(library))
            {
                // The defaults stand when the preset cannot be read, so a broken file still
                // appears as an SPH card with no craft name.
                var card = new LiveryCard
                {
                    Path = path,
                    Name = Path.GetFileNameWithoutExtension(path),
                    Modified = File.GetLastWriteTime(path),
                    Building = "SPH",
                    Craft = ""
                };
                try
                {
                    var preset = LiveryArchive.ReadSavedDesign(path);
                    // Any building value other than VAB is shown as SPH.
                    card.Building = preset.GetValue("building") == "VAB" ? "VAB" : "SPH";
                    card.Craft = preset.GetValue("craft") ?? "";
                    var local = LiveryArchive.LocalPicture(LiveryPainter.DirectoryPath, card.Name + "/thumb.png", false);
                    // A card without its own thumb.png falls back to a picture taken from the
                    // preset's views.
                    card.Picture = File.Exists(local) ? local : LegacyPicture(preset);
                }
                catch (Exception e) { Debug.LogWarning("[Studio] listing " + card.Name + ": " + e.Message); }
                liveries.Add(card);
                // The card whose path matches select becomes the selection again after a refresh.
                if (path == select) explorerSelection = card;
            }
            SortExplorer();
        }

        // A preset from before the explorer's own thumbnail: the first visible view that has one,
        // preferring a side, so it still shows a body on an explorer card.
        private static string LegacyPicture(ConfigNode preset)
        {
            string first = null;
            var all = new List<ConfigNode>(preset.GetNodes("LAYER"));
            // Layers at the top level and the views inside each paint sheet are searched together,
            // in that order.
            foreach (var sheet in preset.GetNodes("PAINTSHEET")) all.AddRange(sheet.GetNodes("VIEW"));
            foreach (var view in all)
            {
                var file = view.GetValue("png");
                // Views with no png, or marked not visible, are skipped, as are pictures whose
                // file is missing.
                if (string.IsNullOrEmpty(file) || view.GetValue("visible") == "False") continue;
                var local = LiveryArchive.LocalPicture(LiveryPainter.DirectoryPath, file, false);
                if (!File.Exists(local)) continue;
                var azimuth = view.GetValue("view");
                // The first Left or Right view is returned at once. Otherwise the first usable
                // view wins, and null comes back when none has a picture.
                if (azimuth == "Left" || azimuth == "Right") return local;
                if (first == null) first = local;
            }
            return first;
        }

        private void SortExplorer()
        {
            liveries.Sort((a, b) =>
            {
                // When sorting by name, the date is ignored. When sorting by date, the newest
                // comes first and ties are broken by name, ignoring case.
                int cmp = sortByName ? 0 : b.Modified.CompareTo(a.Modified);
                if (cmp == 0) cmp = StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name);
                return cmp;
            });
        }

        private void ClearExplorerPictures()
        {
            queuedThumbnail = null;
            foreach (var item in liveries)
            {
                // Thumbnails are Unity textures, so they are destroyed explicitly. Looked is reset
                // so each one can be loaded again later.
                if (item.Thumbnail != null) Destroy(item.Thumbnail);
                item.Thumbnail = null;
                item.Looked = false;
            }
        }

        private void LoadExplorerThumbnail()
        {
            var item = queuedThumbnail;
            queuedThumbnail = null;
            // Only one queued card is handled per call. A card already looked at is not tried
            // again, even if its load failed.
            if (!explorerOpen || item == null || item.Looked) return;
            item.Looked = true;
            // Pictures over 16,000,000 bytes are skipped. Those that load are shrunk with a size
            // argument of 384 before they are kept.
            try { if (new FileInfo(item.Picture).Length <= 16000000 && LoadImagePixels(item.Picture, out var pixels, out int width, out int height)) item.Thumbnail = Shrink(pixels, width, height, 384); }
            catch (Exception e) { Debug.LogWarning("[Studio] livery thumbnail: " + e.Message); }
        }

        private void CloseExplorer()
        {
            explorerOpen = false;
            ClearExplorerPictures();
        }

        private bool ExplorerShows(LiveryCard card, string search)
        {
            // An empty search text matches every card, because IndexOf returns 0 for an empty
            // string. The hangar filter applies unless all hangars are shown.
            return (allHangars || card.Building == LiveryPainter.CurrentBuilding)
                && (card.Name.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
                    || card.Craft.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}

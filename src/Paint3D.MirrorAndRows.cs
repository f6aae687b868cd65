/*
 * Mirrors paint objects across a symmetry plane, links a new object to a matching copy already on
 * the other side, and builds and edits repeated rows of one object across the surface. A mirrored
 * copy's turn and flip come from reflecting the picture's up and sideways directions through the
 * group's plane normal and reading them back in the copy's own view frame, with a flat-plane path
 * when LegacyMirror holds. A row lives on its first object (rowCount, rowRows, rowSpan and the eye
 * and axes saved at repeat time). Its copies carry rowOf equal to the first's id, and their
 * mirrored partners carry the negative of that id. RowFill rebuilds the copies from that data and
 * stores a snapshot in rowSeen, and RowWatch refills any row whose first object no longer matches
 * its snapshot. Box editing needs DrawRowBox to have run on a repaint before RowDown, and RowDown
 * before RowDragTo, because they share rowQuad, rowHandle, rowRectFor and the press-time values.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace LiveryStudio
{
    public sealed partial class Paint3D : MonoBehaviour
    {
        /// <summary>
        /// Builds one log line from the screen, layout scale, tool settings, the selected object,
        /// undo depth and the craft report, then points the user at the log. The selection is read
        /// once into a local so every part of the line describes the same object.
        /// </summary>
        private void WriteReport()
        {
            PaintObject picked = selected;
            Debug.Log("[Studio] report: screen " + Screen.width + "x" + Screen.height
                + " scale " + layout.Scale.ToString("0.###")
                + " render " + (rt == null ? "none" : rt.width + "x" + rt.height)
                + " | tool " + tool + " size " + size.ToString("0.###")
                + " mirror " + mirror + " soft light " + softLight
                + " | objects " + paintObjects.Count + " selected "
                + (picked == null ? "none" : picked.name + " " + picked.kind + " "
                    + picked.widthM.ToString("0.###") + "x" + picked.heightM.ToString("0.###")
                    + " rot " + picked.rotation.ToString("0.#") + " view " + picked.view.ToString())
                + " | imported layers " + importedLayers + " undo " + undo.Count
                + " unsaved " + unsaved + " | " + LiveryPainter.Instance.CraftReport());
            status = "Report written to KSP.log (search for [Studio] report).";
        }
        /// <summary>
        /// True only for a non-null shape whose shape index equals ShapeGeometry.Custom; null or any
        /// other kind gives false.
        /// </summary>
        private static bool IsFree(PaintObject o) { return o != null && o.kind == ObjKind.Shape && o.shape == ShapeGeometry.Custom; }
        /// <summary>
        /// Outside the legacy case, the picture's up direction at this rotation in the source view
        /// is reflected through the plane normal, and the angle that gives that direction in the
        /// target view's right/up frame is returned, wrapped by ObjectTransform.Wrap. stampCopy
        /// only changes the legacy result.
        /// </summary>
        private float MirroredRotation(int fromView, float rotation, int toView, Vector3 normal, bool stampCopy = false)
        {
            if (LegacyMirror(normal))
                // A stamped copy takes the opposite turn; any other copy keeps it.
                return stampCopy ? -rotation : rotation;
            LiveryFrame from = frames[fromView];
            LiveryFrame to = frames[toView];
            return ObjectTransform.Wrap(Symmetry.RotationFor(Symmetry.Reflect(Symmetry.PictureUp(from.right, from.up, rotation), normal), to.right, to.up));
        }
        // A stamp copy flips art when its mirror has opposite screen handedness from the
        // original's
        private bool StampFlips(int fromView, float rotation, int toView, Vector3 normal)
        {
            // On a legacy plane a stamped copy always flips.
            if (LegacyMirror(normal)) return true;
            LiveryFrame from = frames[fromView];
            LiveryFrame to = frames[toView];
            // Subtracting 90 degrees gives each picture's sideways axis; when the reflected source
            // axis points against the copy's own axis (negative dot), the copy reads reversed.
            return Vector3.Dot(Symmetry.Reflect(Symmetry.PictureUp(from.right, from.up, rotation - 90f), normal),
                               Symmetry.PictureUp(to.right, to.up, MirroredRotation(fromView, rotation, toView, normal, true) - 90f)) < 0f;
        }
        /// <summary>
        /// Sets only the copy's rotation, flip, reflected state and crops, choosing one of three
        /// paths: both objects wrapped on a part, a legacy flat plane, or the general frame
        /// reflection. Position is left to the caller.
        /// </summary>
        private void Mirrorize(PaintObject copy, PaintObject from)
        {
            Vector3 normal = GroupDirection(from);
            if (from.wrap != null && from.wrap.part != null && copy.wrap != null && copy.wrap.part != null)
            {
                // The wrapped image's up vector is reflected and the copy's angle is read from it
                // in the copy's own wrap.
                Vector3 up = WrappedImageUp(from.wrap, from.world, from.view, from.rotation);
                copy.rotation = WrappedImageAngle(copy.wrap, copy.world, copy.view, Symmetry.Reflect(up, normal));
                // On a wrap, shapes and text stop at the new rotation and keep their flip and
                // crops.
                if (from.kind != ObjKind.Image) return;
                // Same handedness test as StampFlips, but measured in wrapped image space.
                Vector3 sideways = Symmetry.Reflect(WrappedImageUp(from.wrap, from.world, from.view, from.rotation - 90f), normal);
                MirrorPicture(copy, from, Vector3.Dot(sideways, WrappedImageUp(copy.wrap, copy.world, copy.view, copy.rotation - 90f)) < 0f);
                return;
            }
            if (LegacyMirror(normal))
            {
                copy.rotation = from.rotation; // flat plane: no twist to conjugate
                if (from.kind == ObjKind.Image)
                {
                    // A picture that asks for mirror art takes the opposite turn before its crops
                    // and reflected state are mirrored.
                    if (from.mirrorArt) copy.rotation = ObjectTransform.Wrap(-from.rotation);
                    MirrorPicture(copy, from, true);
                }
                // Only shapes continue; for them the rotation set above is replaced by its
                // negation, the flip bit always inverts and the crop sides always swap.
                if (from.kind != ObjKind.Shape) return;
                copy.rotation = ObjectTransform.Wrap(-from.rotation);
                copy.flipH = !from.flipH;
                copy.cropL = from.cropR; copy.cropR = from.cropL;
                return;
            }
            // General case: the rotation is conjugated through the plane, and text keeps it
            // without any flip.
            copy.rotation = MirroredRotation(from.view, from.rotation, copy.view, normal);
            if (from.kind == ObjKind.Text) return; // text is typography, not a mirrored asset
            LiveryFrame source = frames[from.view], target = frames[copy.view];
            bool handednessFlips = Vector3.Dot(Symmetry.Reflect(Symmetry.PictureUp(source.right, source.up, from.rotation - 90f), normal),
                                               Symmetry.PictureUp(target.right, target.up, copy.rotation - 90f)) < 0f;
            if (from.kind == ObjKind.Image) MirrorPicture(copy, from, handednessFlips);
            else
            {
                // Only where the copy's screen handedness differs is the flip bit
                // inverted and the crop sides swapped
                copy.flipH = (from.flipH != handednessFlips);
                // Example: source flipH false, cropL 0.1, cropR 0 with handednessFlips true gives
                // a copy with flipH true, cropL 0 and cropR 0.1.
                copy.cropL = handednessFlips ? from.cropR : from.cropL;
                copy.cropR = handednessFlips ? from.cropL : from.cropR;
            }
        }
        /// <summary>
        /// The copy is reversed only when the source asks for mirror art and the copy's handedness
        /// differs. Example: source reflected false, mirrorArt true, handednessFlips true gives a
        /// copy with reflected true and crops swapped; with mirrorArt false the copy keeps the
        /// source's reflected state and crops.
        /// </summary>
        private static void MirrorPicture(PaintObject copy, PaintObject from, bool handednessFlips)
        {
            bool flip = from.mirrorArt && handednessFlips;
            copy.reflected = (from.reflected != flip);
            copy.cropL = flip ? from.cropR : from.cropL;
            copy.cropR = flip ? from.cropL : from.cropR;
        }
        /// <summary>
        /// Template objects only take the flag, with no undo point, marking or pair sync. For real
        /// objects the object is marked before and after the change, and turning the option off
        /// also clears reflected so the object is not left reversed.
        /// </summary>
        private void SetMirrorArt(PaintObject o, bool on)
        {
            if (IsTemplate(o)) { o.mirrorArt = on; return; }
            ObjectUndoPoint();
            MarkObject(o);
            o.mirrorArt = on;
            if (!on) o.reflected = false;
            MarkObject(o);
            SyncPair(o);
            status = on ? "The other side now shows a mirror image." : "Both sides read the same way.";
        }
        /// <summary>
        /// Same pattern as SetMirrorArt, except the object is marked once after the change and no
        /// other field is reset.
        /// </summary>
        private void SetPaintBehind(PaintObject o, bool on)
        {
            if (IsTemplate(o)) { o.paintBehind = on; return; }
            ObjectUndoPoint();
            o.paintBehind = on;
            MarkObject(o);
            SyncPair(o);
            status = on ? "Covered wings and fins behind it take this paint too." : "It now lands only on the surface you see.";
        }
        /// <summary>
        /// An object that already has twins is left alone. Otherwise an undo point is taken before
        /// either linking an existing copy or adding new ones, so both outcomes undo in one step.
        /// </summary>
        private void LinkCopies(PaintObject o)
        {
            if (Twins(o).Count > 0) return;
            ObjectUndoPoint();
            // A matching copy already on the other side is linked instead of
            // adding another one on top of it
            if (!RadialOn && AdoptCopy(o, 0.05f)) return;
            // "Add symmetry" must put a copy on the other side even when the global
            // Mirrored toggle is off; AddCopies reads that flag
            bool wasMirror = mirror;
            mirror = true;
            string failure = AddCopies(o, CentreOf(o));
            // Only a failure restores the previous toggle; after a successful add the Mirrored
            // toggle stays on.
            if (failure != null) mirror = wasMirror;
            else status = RadialOn ? "Radial copies added." : "Mirrored copy added.";
            Debug.Log("[Studio] add symmetry to " + o.name + ": " + (failure ?? "done"));
        }
        /// <summary>
        /// Equal paths count as the same picture at once, so non-picture objects are matched by
        /// path alone. Pictures with different paths must have equal sw, sh and pixel count, and
        /// then every seventh pixel is compared: alpha must match, and colour is checked only where
        /// alpha is above zero. Example: 100 pixels gives 15 samples, at indices 0, 7, and so on up
        /// to 98.
        /// </summary>
        private static bool SamePicture(PaintObject a, PaintObject b)
        {
            if (a.path == b.path) return true;
            if (a.kind != ObjKind.Image || a.src == null || b.src == null
                || a.sw != b.sw || a.sh != b.sh || a.src.Length != b.src.Length) return false;
            // Same dimensions but no shared path: compare coarse pixels
            for (int i = 0; i < a.src.Length; i += 7)
                if (a.src[i].a != b.src[i].a
                    || (a.src[i].a > 0 && (a.src[i].r != b.src[i].r || a.src[i].g != b.src[i].g || a.src[i].b != b.src[i].b)))
                    return false;
            return true;
        }
        /// <summary>
        /// RememberSymmetry runs first so that MirrorPoint reflects o's centre through o's own
        /// symmetry. A candidate must be unlinked, of the same kind, wrapped exactly when o is, the
        /// same picture, with the same text and shape, a compatible point array, and width and
        /// height within 1 cm. It must also sit within `within` metres of the mirrored point; the
        /// first such candidate in list order wins.
        /// </summary>
        private bool AdoptCopy(PaintObject o, float within)
        {
            RememberSymmetry(o, false);
            Vector3 target = MirrorPoint(CentreOf(o).point, o);
            foreach (PaintObject candidate in paintObjects)
            {
                if (candidate == o || Twins(candidate).Count > 0 || candidate.kind != o.kind
                    || candidate.wrap == null != (o.wrap == null) || !SamePicture(o, candidate)
                    || candidate.text != o.text || candidate.shape != o.shape
                    || candidate.points != o.points && (candidate.points == null || o.points == null || candidate.points.Length != o.points.Length)
                    || Mathf.Abs(candidate.widthM - o.widthM) > 0.01f || Mathf.Abs(candidate.heightM - o.heightM) > 0.01f)
                    continue;
                // Squared distances are compared, so 0.05 m becomes 0.0025.
                Vector3 distance = CentreOf(candidate).point - target;
                if (distance.sqrMagnitude > within * within) continue;
                // The link is written both ways, and the candidate takes o's symmetry settings so
                // that later syncs reflect through the same plane.
                candidate.pairId = o.id; o.pairId = candidate.id;
                candidate.hasSymmetry = o.hasSymmetry; candidate.symPivot = o.symPivot; candidate.symDirection = o.symDirection;
                o.awaitsCopy = candidate.awaitsCopy = false;
                status = "Linked with the matching copy on the other side."; return true;
            }
            return false;
        }
        /// <summary>
        /// Linear search; returns null when no object has the id.
        /// </summary>
        private PaintObject ObjectById(int id) { foreach (PaintObject o in paintObjects) if (o.id == id) return o; return null; }
        /// <summary>
        /// rowOf 0 with rowCount 0 marks the object as neither a row's first nor a copy; rowRows
        /// goes back to 1, and span, eye and axes are left as they were.
        /// </summary>
        private static void ClearRow(PaintObject o) { o.rowOf = o.rowCount = 0; o.rowRows = 1; }
        private static void KeepRow(PaintObject into, PaintObject from)
        { into.rowOf = from.rowOf; into.rowCount = from.rowCount; into.rowRows = from.rowRows;
          into.rowSpan = from.rowSpan; into.rowEye = from.rowEye; into.rowRight = from.rowRight; into.rowUp = from.rowUp; }
        /// <summary>
        /// Copies do not include o itself. With partners set, the mirrored partners, tagged with
        /// the negated id, are added too.
        /// </summary>
        private List<PaintObject> RowCopies(PaintObject o, bool partners)
        {
            List<PaintObject> found = new List<PaintObject>();
            foreach (PaintObject c in paintObjects)
                if (c.rowOf == o.id || (partners && c.rowOf == -o.id)) found.Add(c);
            return found;
        }
        /// <summary>
        /// Removes every copy and partner; the first object's own row fields are left unchanged.
        /// </summary>
        private void RemoveRow(PaintObject o)
        { foreach (PaintObject c in RowCopies(o, true)) { MarkObject(c); paintObjects.Remove(c); } }
        /// <summary>
        /// Saves the camera pose and the object's centre for later span measurement. Shift is added
        /// so the centre is in the same space as the camera position.
        /// </summary>
        private void RepeatAim(PaintObject o)
        {
            Transform t = cam.transform;
            repeatEye = t.position; repeatRight = t.right; repeatUp = t.up; repeatFacing = t.forward;
            repeatCentre = CentreOf(o).point + Shift;
            repeatAcross = o.reflected && Pair(o) != null;
        }
        /// <summary>
        /// Intersects the view ray with the plane through repeatCentre that faces repeatFacing. A
        /// dot below 0.05 means the ray runs almost along the plane or away from it, so there is no
        /// span. The hit is expressed along the right and up axes saved at aim time; for example, a
        /// hit 2 m right of and 0.5 m above the centre gives a span of (2, 0.5).
        /// </summary>
        private bool RepeatSpanAt(Vector2 norm, out Vector2 span)
        {
            span = Vector2.zero;
            Ray ray = ViewRay(norm);
            float turn = Vector3.Dot(ray.direction, repeatFacing);
            if (turn < 0.05f) return false;
            Vector3 d = ray.origin + ray.direction * (Vector3.Dot(repeatCentre - ray.origin, repeatFacing) / turn) - repeatCentre;
            span = new Vector2(Vector3.Dot(d, repeatRight), Vector3.Dot(d, repeatUp));
            return true;
        }
        // Every cell offset across the span, up to MaxRepeat along and
        // MaxRepeatRows high; the original itself is not listed
        private static List<Vector2> RepeatOffsets(Vector2 span, int count, int rows)
        {
            List<Vector2> offsets = new List<Vector2>();
            count = Mathf.Clamp(count, 1, MaxRepeat);
            rows = Mathf.Clamp(rows, 1, MaxRepeatRows);
            if (rows == 1)
            {
                // Single row: count 4 with span (3, 0) gives (1,0), (2,0) and (3,0). Count 1 adds
                // nothing, so the division by count - 1 never runs.
                for (int i = 1; i < count; i++) offsets.Add(span * (i / (float)(count - 1)));
                return offsets;
            }
            // Grid: count 3, rows 2 and span (2, 1) give (1,0), (2,0), (0,1), (1,1) and (2,1);
            // with count 1 every cell sits at x 0. Rows is at least 2 here, so dividing by rows -
            // 1 is defined.
            for (int row = 0; row < rows; row++)
                for (int column = 0; column < count; column++)
                    if (column + row > 0) // the original sits at the first press
                        offsets.Add(new Vector2(count > 1 ? span.x * column / (count - 1) : 0f,
                                                span.y * row / (rows - 1)));
            return offsets;
        }
        /// <summary>
        /// Stores the row settings on the first object and fills the row. Radially linked objects
        /// are refused.
        /// </summary>
        private void RepeatFill(PaintObject o, Vector2 span, int count, int rows, bool again = false)
        {
            if (o == null) return;
            if (o.ring != 0)
            {
                Warn("Unlink the radial copies before repeating.");
                return;
            }
            // On the mirrored side the row is built from the original and the
            // partner mirrors it
            PaintObject partner = Pair(o);
            // The row is always owned by the side that is not reflected, and the selection moves
            // there with it.
            if (o.reflected && partner != null)
            { o = partner; selected = o; }
            // When again is set, no new undo point is taken.
            if (!again) ObjectUndoPoint();
            MarkObject(o);
            o.rowOf = 0;
            // At least two are kept here, so a row always has at least one copy to place.
            o.rowCount = Mathf.Clamp(count, 2, MaxRepeat);
            o.rowRows = Mathf.Clamp(rows, 1, MaxRepeatRows);
            o.rowSpan = span;
            // The eye is stored relative to the centre, so when the first object moves the rays
            // start from the same relative position. Aimed from the reflected side, they are
            // mirrored over to this side.
            Vector3 plane = repeatAcross ? GroupDirection(o) : Vector3.zero;
            o.rowEye = Symmetry.Reflect(repeatEye - repeatCentre, plane);
            o.rowRight = Symmetry.Reflect(repeatRight, plane);
            o.rowUp = Symmetry.Reflect(repeatUp, plane);
            RowFill(o, true);
        }
        /// <summary>
        /// Rebuilds a row's copies from the first object's stored settings. Existing copies are
        /// reused in order and keep their ids, and partners are rebuilt from scratch. With say set,
        /// a status line reports how many fitted.
        /// </summary>
        private void RowFill(PaintObject o, bool say)
        {
            List<Vector2> offsets = RepeatOffsets(o.rowSpan, o.rowCount, o.rowRows);
            // ground is the shortest nonzero cell offset. Copies closer than a quarter of it
            // (0.0625 is 0.25 squared) to one already placed are skipped. If every offset is zero,
            // ground stays at float.MaxValue, its square overflows to infinity, and every position
            // counts as too close.
            float ground = float.MaxValue;
            foreach (Vector2 off in offsets)
                if (off.sqrMagnitude > 1e-6f) ground = Mathf.Min(ground, off.magnitude);
            Vector3 centre = CentreOf(o).point + Shift;
            Vector3 origin = centre + o.rowEye;
            // Existing copies are listed before anything is removed so their ids can be handed on
            // in order.
            List<PaintObject> existing = RowCopies(o, false);
            bool symmetric = Pair(o) != null;
            // Mirrored partners are always dropped and rebuilt below, since each copy may land
            // somewhere else.
            foreach (PaintObject c in RowCopies(o, true))
                if (c.rowOf < 0) { MarkObject(c); paintObjects.Remove(c); }
            // Spacing is checked in unshifted space, the same space CentreOf returns for the
            // copies.
            List<Vector3> reached = new List<Vector3> { centre - Shift };
            int extras = 0, unmirrored = 0;
            foreach (Vector2 off in offsets)
            {
                // Each cell is aimed from the stored eye through the centre plus the offset along
                // the stored axes; cells whose ray hits nothing are skipped.
                if (!Raycast(new Ray(origin, centre + o.rowRight * off.x + o.rowUp * off.y - origin), out Pick hit)) continue;
                PaintObject copy = o.Copy();
                ClearRow(copy); copy.rowOf = o.id; copy.pairId = 0; copy.awaitsCopy = false;
                if (!PlaceOnShell(copy, o, hit))
                {
                    // Off the original's shell: only a surface facing the eye takes a copy
                    if (Vector3.Dot(hit.normal, (origin - hit.point - Shift).normalized) < 0.3f || !PlaceLike(copy, o, hit, true)) continue;
                }
                Vector3 at = CentreOf(copy).point;
                bool tooClose = false;
                foreach (Vector3 done in reached)
                    if ((done - at).sqrMagnitude < 0.0625f * ground * ground) tooClose = true;
                if (tooClose) continue; // too close to a copy already placed
                reached.Add(at);
                // A reused copy takes the old copy's id and list position, so whatever refers to
                // that id keeps working.
                if (extras < existing.Count)
                { PaintObject c = existing[extras]; MarkObject(c); copy.id = c.id; paintObjects[paintObjects.IndexOf(c)] = copy; }
                else { copy.id = nextObjectId++; paintObjects.Add(copy); }
                MarkObject(copy); extras++;
                // AddMirrorObject returns non-null when it could not place a partner, and that
                // copy is counted as unmirrored; a placed partner is tagged with the negative id
                // so RowCopies can find it.
                if (symmetric)
                {
                    if (AddMirrorObject(copy, CentreOf(copy)) != null) unmirrored++;
                    else { PaintObject cp = Pair(copy); if (cp != null) { ClearRow(cp); cp.rowOf = -o.id; } }
                }
            }
            // A skipped position must not keep a copy from an earlier fill
            for (int i = extras; i < existing.Count; i++) { MarkObject(existing[i]); paintObjects.Remove(existing[i]); }
            // The snapshot is what RowWatch later compares against.
            rowSeen[o.id] = o.Copy();
            if (!say) return;
            // asked counts the original too. Example: 4 offsets with 2 placed gives "3 in the row
            // (2 did not fit the surface)".
            int asked = offsets.Count + 1;
            status = (extras + 1) + " in the row" + (extras + 1 < asked ? " (" + (asked - extras - 1) + " did not fit the surface)" : "")
                     + (unmirrored > 0 ? "; " + unmirrored + " without a mirrored partner" : "") + ". Move or resize the first one and the row follows.";
        }
        /// <summary>
        /// Places a copy on the original's wrapped shell by mapping the hit into wrap coordinates
        /// and picking back from them. It fails unless the original is wrapped on a part, hit.clone
        /// is set, and the re-pick lands within 20 cm of the hit. On success the copy shares the
        /// original's anchor fields and wrap, takes (u, v) as its offset, and is always marked
        /// wrapAcross.
        /// </summary>
        private bool PlaceOnShell(PaintObject c, PaintObject like, Pick hit)
        {
            if (like.wrap?.part == null || hit.clone == null) return false;
            bool across = like.wrapAcross;
            WingFloor along = across ? like.wing : default(WingFloor);
            // One bounded retry on the floor under the first placement
            for (int attempt = 0; attempt < 2; attempt++)
            {
                WrapMap start = MapImage(like.wrap, like.world, like.view, along);
                if (!WrapCoordinates(like.wrap, true, start, hit, out float u, out float v)) return false;
                if (!WrappedObjectPick(like.wrap, true, start, u, v, out Pick landed)) return false;
                if ((landed.point - hit.point).sqrMagnitude > 0.04f) return false; // 20 cm: beyond it is no match
                c.view = like.view; c.world = like.world; c.normal = like.normal; c.uv = like.uv;
                c.wrap = like.wrap; c.wrapOffset = new Vector2(u, v); c.wrapAcross = true; c.wing = along;
                // A copy that already has a floor is done after one pass. Otherwise the floor
                // under the new spot is looked up, and if there is one the mapping is done once
                // more along it.
                if (attempt == 1 || along.On) return true;
                along = FloorUnder(c);
                if (!along.On) return true;
            }
            return true;
        }
        /// <summary>
        /// Places a copy at a hit the way the original is anchored. For a wrapped original, a
        /// failed wrap lookup rejects the hit only when the original's surface fit is Wrap;
        /// otherwise the copy falls back to a flat placement with its wrap fields cleared.
        /// </summary>
        private bool PlaceLike(PaintObject c, PaintObject like, Pick hit, bool across)
        {
            WrapSpot spot = default(WrapSpot);
            if (like.wrap != null)
            {
                if (!TryWrap(hit, like.surfaceFit == ImageSurface.Wrap, out spot)
                    && like.surfaceFit == ImageSurface.Wrap) return false;
                // A found wrap spot replaces the hit, so view, point, normal and uv below come
                // from the wrap's anchor.
                if (spot.wrap != null) hit = spot.anchor;
            }
            c.view = hit.view; c.world = hit.point; c.normal = hit.normal; c.uv = hit.uv;
            if (like.wrap == null) return true;
            if (spot.wrap == null) { c.wrap = null; c.wrapOffset = Vector2.zero; c.wrapAcross = false; c.wing = default(WingFloor); return true; }
            c.wrap = spot.wrap; c.wrapOffset = spot.offset;
            // `across` is the caller's hint; a spot found on a wing carries that
            // wing's floor
            c.wrapAcross = across || spot.fromWing;
            c.wing = spot.fromWing ? spot.wing : (c.wrapAcross && c.wrap.part != null ? FloorUnder(c) : default(WingFloor));
            return true;
        }

        // ---- Row editing: select any member, drag its box ----
        private Vector2 RowMid { get { return rowAlong * ((rowLow.x + rowHigh.x) * 0.5f) + rowDown * ((rowLow.y + rowHigh.y) * 0.5f); } }
        /// <summary>
        /// Projects the point onto the box's own axes, so the test also works for a turned box.
        /// </summary>
        private bool InRowBox(Vector2 p)
        {
            float a = Vector2.Dot(p, rowAlong), d = Vector2.Dot(p, rowDown);
            return a >= rowLow.x && a <= rowHigh.x && d >= rowLow.y && d <= rowHigh.y;
        }
        /// <summary>
        /// Maps any member to the row's first object; Mathf.Abs lets a mirrored partner's negative
        /// rowOf reach the first as well. If that object is not a row's first, its pair is used
        /// when the pair is one, and otherwise the result is null.
        /// </summary>
        private PaintObject RowFirst(PaintObject o)
        {
            if (o == null) return null;
            if (o.rowOf != 0) o = ObjectById(Mathf.Abs(o.rowOf));
            if (o != null && o.rowCount == 0) { PaintObject p = Pair(o); o = p != null && p.rowCount > 0 ? p : null; }
            return o;
        }
        // The yellow box around a row, for ANY member, measured off the screen
        // size of every member and turned along the row's own axis
        private bool RowBounds(PaintObject o, Rect view)
        {
            Vector3 at = CentreOf(o).point;
            Vector3 eyeRight = cam.transform.right;
            // Along the row's own long axis
            Vector3 spread = o.rowRows > 1 ? o.rowRight : o.rowRight * o.rowSpan.x + o.rowUp * o.rowSpan.y;
            Vector2 along = Vector2.right;
            // The axis is projected by stepping half a metre along it; a step shorter than 1 pixel
            // or off screen leaves the axis horizontal.
            if (spread.sqrMagnitude > 1e-6f && ToScreen(at, view, out Vector2 body) && ToScreen(at + spread.normalized * 0.5f, view, out Vector2 tip) && (tip - body).sqrMagnitude > 1f)
                along = (tip - body).normalized;
            // Keeping x non-negative stops the box from turning end over end when the axis points
            // left.
            if (along.x < 0f) along = -along;
            Vector2 down = new Vector2(-along.y, along.x);
            float twist = Mathf.Atan2(-along.y, along.x);
            float lx = float.MaxValue, ly = float.MaxValue, hx = float.MinValue, hy = float.MinValue;
            int seen = 0;
            List<PaintObject> members = RowCopies(o, false);
            members.Add(o);
            foreach (PaintObject m in members)
            {
                Vector3 mat = CentreOf(m).point;
                if (!ToScreen(mat, view, out Vector2 mc) || !ToScreen(mat + eyeRight * 0.5f, view, out Vector2 er)) continue;
                // Doubling the half-metre step along the camera's right gives pixels per metre at
                // that member's depth.
                float px = (er - mc).magnitude * 2f; // screen pixels per metre here
                float halfW = m.widthM * 0.5f * px, halfH = m.heightM * 0.5f * px;
                float a = m.rotation * Mathf.Deg2Rad - twist;
                float cosA = Mathf.Abs(Mathf.Cos(a)), sinA = Mathf.Abs(Mathf.Sin(a));
                // Extents of the member's turned box along the row axes. Example: halfW 10 and
                // halfH 5 at 90 degrees relative to the row give extentX 5 and extentY 10.
                float extentX = halfW * cosA + halfH * sinA, extentY = halfW * sinA + halfH * cosA;
                float along2 = Vector2.Dot(mc, along), down2 = Vector2.Dot(mc, down);
                lx = Mathf.Min(lx, along2 - extentX); hx = Mathf.Max(hx, along2 + extentX);
                ly = Mathf.Min(ly, down2 - extentY); hy = Mathf.Max(hy, down2 + extentY);
                seen++;
            }
            // If no member projects onto the screen, the box state is left unchanged and false is
            // returned.
            if (seen == 0) return false;
            rowAlong = along; rowDown = down;
            // The box is padded by 4 pixels on each side; corners run from low/low clockwise
            // through high/low, high/high and low/high.
            rowLow = new Vector2(lx - 4f, ly - 4f); rowHigh = new Vector2(hx + 4f, hy + 4f);
            rowQuad[0] = along * rowLow.x + down * rowLow.y;
            rowQuad[1] = along * rowHigh.x + down * rowLow.y;
            rowQuad[2] = along * rowHigh.x + down * rowHigh.y;
            rowQuad[3] = along * rowLow.x + down * rowHigh.y;
            rowHandle = (rowQuad[0] + rowQuad[1]) * 0.5f - down * 26f; // above the first row
            return true;
        }
        private void DrawRowBox(PaintObject o, Rect view)
        {
            // Only repaint events draw the box. rowRectFor is reset first, so a box that cannot be
            // measured is not hit-tested by RowDown.
            if (Event.current.type != EventType.Repaint) return;
            rowRectFor = 0; rowBoxView = view;
            if (!RowBounds(o, view)) return;
            rowRectFor = o.id;
            Color box = new Color(1f, 0.85f, 0.2f, 0.95f);
            for (int i = 0; i < 4; i++) Line(rowQuad[i], rowQuad[(i + 1) % 4], box, 2f);
            Line((rowQuad[0] + rowQuad[1]) * 0.5f, rowHandle, box, 2f);
            foreach (Vector2 p in rowQuad)
            {
                // Each corner is a 12-pixel black square under a 10-pixel white one, and the turn
                // handle below is drawn the same way in green.
                Widgets.Fill(new Rect(p.x - 6, p.y - 6, 12, 12), Color.black);
                Widgets.Fill(new Rect(p.x - 5, p.y - 5, 10, 10), Color.white);
            }
            Widgets.Fill(new Rect(rowHandle.x - 7, rowHandle.y - 7, 14, 14), Color.black);
            Widgets.Fill(new Rect(rowHandle.x - 6, rowHandle.y - 6, 12, 12), new Color(0.3f, 1f, 0.45f));
        }
        // True while the press is on the row box; behaves like the object's own
        // drag on that object (the row's first one), size and rotation apply to
        // EVERY member, and a body drag slides the row over the surface
        private bool RowDown(Vector2 mouse, Vector2 norm, Rect view)
        {
            // Hit-tests the box drawn for the current selection. The turn handle, within 13
            // pixels, is checked before the corners, within 12, and both before the body.
            if (tool != Tool.Select || PointMode) return false;
            PaintObject box = (selected != null && selected.rowCount > 0 && rowRectFor == selected.id) ? selected : null;
            int drag = 0; // 1 body, 2 corner (size), 3 handle (turn)
            if (box != null)
            {
                if ((rowHandle - mouse).sqrMagnitude < 13f * 13f) drag = 3;
                else foreach (Vector2 c in rowQuad) if ((c - mouse).sqrMagnitude < 12f * 12f) drag = 2;
                if (drag == 0 && InRowBox(mouse)) drag = 1;
            }
            if (drag == 0) // not on the box: a click on ANY member picks its whole row
            {
                // The press goes through only if it hits an object that belongs to a row, which is
                // then picked for a body drag.
                if (!Raycast(ViewRay(norm), out Pick hit)) return false;
                box = RowFirst(HitObject(hit));
                if (box == null) return false;
                drag = 1;
            }
            selected = box; group = null; rowView = view; rowPress = mouse; rowMoved = false;
            // If the row's centre is off screen the press is still taken, but no drag is started
            // from it.
            if (!ToScreen(CentreOf(box).point, view, out rowCentre)) return true;
            rowWidth = box.widthM; rowHeight = box.heightM;
            rowSpanAtPress = box.rowSpan; rowRightAtPress = box.rowRight; rowUpAtPress = box.rowUp;
            rowTurn = box.rotation;
            // The angle at press is measured from the centre to the mouse, so a turn is the change
            // in that angle.
            rowAngleAtPress = Mathf.Atan2(mouse.y - rowCentre.y, mouse.x - rowCentre.x) * Mathf.Rad2Deg;
            rowDrag = drag;
            return true;
        }
        private void RowDragTo(Vector2 mouse)
        {
            PaintObject o = selected;
            // A selection that is not a row's first ends the drag.
            if (o == null || o.rowCount == 0) { rowDrag = 0; return; }
            if (!rowMoved)
            {
                // A 3-pixel dead zone keeps a click from adding undo history.
                if ((mouse - rowPress).sqrMagnitude < 3f * 3f) return;
                ObjectUndoPoint(); // one history item for the whole drag
                rowMoved = true;
            }
            if (rowDrag == 2)
            {
                // The handle keeps the mouse's distance from the row's centre; every
                // member follows the new box, its art scaled the same
                float factor = Mathf.Clamp((mouse - rowCentre).magnitude / Mathf.Max(1f, (rowPress - rowCentre).magnitude), 0.1f, 10f);
                MarkObject(o);
                o.widthM = Mathf.Clamp(rowWidth * factor, 0.05f, 30f);
                o.heightM = Mathf.Clamp(rowHeight * factor, 0.05f, 30f);
                // The span scales with the width
                o.rowSpan = rowSpanAtPress * (o.widthM / rowWidth);
                MarkObject(o);
                SyncPair(o);
            }
            else if (rowDrag == 3)
            {
                // Holding Shift snaps the turn to steps of 15 degrees.
                float turn = -Mathf.DeltaAngle(rowAngleAtPress, Mathf.Atan2(mouse.y - rowCentre.y, mouse.x - rowCentre.x) * Mathf.Rad2Deg);
                if (Event.current != null && Event.current.shift) turn = Mathf.Round(turn / 15f) * 15f;
                float c = Mathf.Cos(turn * Mathf.Deg2Rad), s = Mathf.Sin(turn * Mathf.Deg2Rad);
                MarkObject(o);
                o.rotation = Mathf.DeltaAngle(0f, rowTurn + turn);
                // The row axes turn by the same angle within their own plane. Example: a 90 degree
                // turn gives rowRight equal to the old rowUp and rowUp equal to the negated old
                // rowRight.
                o.rowRight = rowRightAtPress * c + rowUpAtPress * s;
                o.rowUp = rowUpAtPress * c - rowRightAtPress * s;
                MarkObject(o);
                SyncPair(o);
            }
            else
            {
                // The centre follows the mouse's movement since the press; the screen point is
                // turned into view coordinates with y inverted before the ray is cast.
                Vector2 target = rowCentre + (mouse - rowPress);
                if (!Raycast(ViewRay(new Vector2((target.x - rowView.x) / rowView.width, 1f - (target.y - rowView.y) / rowView.height)), out Pick hit)) return; // off the surface: hold
                PaintObject before = o.Copy();
                if (!PlaceLike(before, o, hit, o.wrapAcross)) return; // off both ends: do not move
                PaintObject partner = Pair(o);
                // The old partner is removed and a new one is built for the moved object, since
                // the pair has to be placed again.
                if (partner != null) { MarkObject(partner); paintObjects.Remove(partner); }
                MarkObject(o);
                before.pairId = 0;
                // The placed copy replaces the first object at the same list position and becomes
                // the selection; the row's copies are later refilled by RowWatch once the first no
                // longer matches its snapshot.
                paintObjects[paintObjects.IndexOf(o)] = before;
                selected = before;
                MarkObject(before);
                if (partner != null) AddMirrorObject(before, CentreOf(before));
            }
        }

        // ---- Row upkeep for direct object changes ----
        private static bool SameObject(PaintObject a, PaintObject b)
        { foreach (FieldInfo f in objectFields) if (!object.Equals(f.GetValue(a), f.GetValue(b))) return false; return true; }
        // A row whose first object changed since its last fill is filled again
        private void RowWatch()
        {
            // Nothing is refilled while a repeat span is being dragged.
            if (repeatDrag) return;
            if (selected != null && selected.rowOf != 0)
            {
                PaintObject box = ObjectById(Mathf.Abs(selected.rowOf));
                // Selecting a copy moves the selection to its row's first object.
                if (box != null && box.rowCount > 0) selected = box; // spacing works from any copy
            }
            // Just rebuilt: the fill wrote the same snapshot, so the comparison
            // below is known in advance and would conclude the same
            if (Time.realtimeSinceStartup - repeatFilledAt < 0.05f) return;
            PaintObject box2 = null;
            foreach (PaintObject o in paintObjects)
                if (o.rowCount > 0 && (!rowSeen.TryGetValue(o.id, out PaintObject old) || !SameObject(o, old))) { box2 = o; break; }
            if (box2 == null) return;
            RowFill(box2, false);
            repeatFilledAt = Time.realtimeSinceStartup;
        }
        // Sets how many along and how many rows, then fills the row again
        private void SetRowSize(PaintObject o, int count, int rows)
        {
            if (o == null || o.rowCount == 0) return;
            // Counts are clamped as in RepeatFill before the row is filled again and the fit is
            // reported.
            Edit(o, () => { o.rowCount = Mathf.Clamp(count, 2, MaxRepeat); o.rowRows = Mathf.Clamp(rows, 1, MaxRepeatRows); }, false);
            RowFill(o, true);
        }
        /// <summary>
        /// Ends a row while keeping every object. Row fields are cleared on the first, its copies
        /// and their partners, mirror links are kept, and the snapshot is dropped so RowWatch no
        /// longer tracks it.
        /// </summary>
        private void SplitRow(PaintObject o)
        {
            if (o == null || o.rowCount == 0) return;
            ObjectUndoPoint();
            foreach (PaintObject copy in RowCopies(o, true)) ClearRow(copy);
            ClearRow(o);
            rowSeen.Remove(o.id);
            status = "Split. Each one is now its own object.";
        }
        // True when an armed repeat takes the press: it aims from the selected
        // object and starts measuring the span under the pointer
        private bool RepeatDown(Vector2 norm)
        {
            if (!repeatArmed) return false;
            // Without a usable selection the repeat is disarmed and the press is passed on.
            if (selected == null || IsTemplate(selected)) { repeatArmed = false; return false; }
            RepeatAim(selected);
            repeatStarted = false;
            // repeatDrag is set only when a span could be measured under the pointer.
            repeatDrag = RepeatSpanAt(norm, out repeatSpan);
            return true; // consume: a click picking it would collapse 'repeat'
        }
    }
}

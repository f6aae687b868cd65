/*
 * Manages the text, shape and image objects that sit on top of the painted model across its four
 * views. It renders their pixels, maps their boxes between world space and each view's texture
 * pixels, and composites them over the sheets into display buffers. It also keeps symmetry
 * partners in step, records undo snapshots and bakes objects permanently into the paint pixels.
 * Any change to an object's place or look is bracketed by MarkObject before and after, so that
 * both the old and the new bounds are repainted by Compose. Objects draw in paintObjects order, so
 * a later object lies on top and is hit-tested first.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LiveryStudio
{
    public sealed partial class Paint3D : MonoBehaviour
    {
        // --- paint objects -------------------------------------------------------------------
        // Text or shapes that sit on the model and ride with it. An object is a pixel block and
        // a position: compositing relocates it, so moving one is a repaint of its own bounds.

        bool RenderShape(PaintObject o)
        {
            // Renders a preset or free shape into a square RGBA block stored on the object. It
            // fills the polygon's coverage, optionally adds an outline band, and blends the two.
            // Any exception is reported through objectStatus and leaves the previous src, sw and
            // sh untouched, because they are assigned only at the end.
            try
            {
                // Free shapes render at 1024 unless a vertex is being dragged (vertexDrag >= 0),
                // when 512 keeps each redraw cheaper. Preset shapes always use 512.
                int s = IsFree(o) && vertexDrag < 0 ? 1024 : 512;
                float[] cov = FillCoverage(IsFree(o) ? Convert(FreeShape.Picture(o.points, s)) : ShapePoints(o.shape, s), s);
                float[] band = null;
                // Outline widths of 0.1 or less draw no band, and band stays null.
                if (o.shapeOutline > 0.1f)
                {
                    // The outline is measured from the boundary cells of the filled interior.
                    bool[] inside = new bool[s * s];
                    for (int i = 0; i < inside.Length; i++)
                        inside[i] = cov[i] > 0.5f;
                    bool[] edge = new bool[s * s];
                    for (int q = 0; q < s; q++)
                        for (int r = 0; r < s; r++)
                        {
                            int i = q * s + r;
                            if (!inside[i]) continue;
                            // The border test short-circuits before the neighbour reads, so i - 1,
                            // i + 1, i - s and i + s are only read for cells with all four
                            // neighbours inside the grid.
                            if (r == 0 || q == 0 || r == s - 1 || q == s - 1
                                || !inside[i - 1] || !inside[i + 1] || !inside[i - s] || !inside[i + s])
                                edge[i] = true;
                        }
                    // dist holds, for every cell inside or outside, the distance to the nearest
                    // edge cell, so the band spreads both inward and outward from the fill's
                    // boundary row.
                    float[] dist = DistanceToTrue(edge, s, s);
                    band = new float[s * s];
                    // shapeOutline is measured on a 1024 grid and scaled to s. With outline 8 and
                    // s = 512 the width is 4, so a cell at distance 3 gets alpha 1, one at 4 gets
                    // 0.5, and one at 5 gets 0.
                    for (int i = 0; i < band.Length; i++)
                        band[i] = Mathf.Clamp01(o.shapeOutline * s / 1024f - dist[i] + 0.5f);
                }

                // Two layers under one source-over blend: the outline band over the fill.
                Color32[] d = new Color32[s * s];
                Color fill = o.fill;
                Color oc = o.outline;
                for (int q = 0; q < s; q++)
                    for (int r = 0; r < s; r++)
                    {
                        int i = q * s + r;
                        float fa = Mathf.Clamp01(cov[i]) * fill.a;
                        float oa = band != null ? band[i] * oc.a : 0f;
                        // Outline over fill, source-over: with oa = 0.5 and fa = 1, a = 1 and the
                        // colour is half outline and half fill.
                        float a = oa + fa * (1f - oa);
                        // Fully transparent cells keep the default all-zero Color32, and skipping
                        // them also avoids dividing by a zero alpha.
                        if (a <= 0f) continue;
                        float cr = (oc.r * oa + fill.r * fa * (1f - oa)) / a;
                        float cg = (oc.g * oa + fill.g * fa * (1f - oa)) / a;
                        float cb = (oc.b * oa + fill.b * fa * (1f - oa)) / a;
                        // Rows are written bottom-up (q goes to s - 1 - q), so row 0 of the
                        // coverage grid lands on the last row of the block. Adding 0.5 before the
                        // byte cast rounds to nearest.
                        d[(s - 1 - q) * s + r] = new Color32((byte)(cr * 255f + 0.5f), (byte)(cg * 255f + 0.5f),
                                                             (byte)(cb * 255f + 0.5f), (byte)(a * 255f + 0.5f));
                    }
                o.src = d;
                o.sw = s;
                o.sh = s;
                return true;
            }
            catch (Exception e)
            {
                // Returns false so that callers such as NewObject and PlaceObject can see that no
                // pixels were made.
                objectStatus = "Shape could not be drawn: " + e.Message;
                Debug.LogWarning("[Paint3D] shape: " + e);
                return false;
            }
        }

        /// <summary>
        /// Re-renders text or shape pixels, then lets ObjectTransform.Reheight adjust the height
        /// from the old and new pixel sizes. Images are not re-rendered and report success.
        /// </summary>
        bool Regenerate(PaintObject o)
        {
            // An object without pixels counts as 0 by 0, so a first render passes zeros as the old
            // size.
            int oldW = o.src == null ? 0 : o.sw;
            int oldH = o.src == null ? 0 : o.sh;
            bool ok = o.kind == ObjKind.Text ? RenderText(o) : o.kind == ObjKind.Shape ? RenderShape(o) : true;
            // Image heights are never changed here. For the other kinds, a failed render or an
            // empty width leaves heightM as it was.
            if (ok && o.kind != ObjKind.Image && o.sw > 0)
                o.heightM = ObjectTransform.Reheight(o.widthM, o.heightM, oldW, oldH, o.sw, o.sh);
            return ok;
        }

        /// <summary>
        /// Texture pixels per unit of frame width for view v. For example, a 2048-pixel view over a
        /// frame width of 4 gives 512.
        /// </summary>
        float PxPerM(int v)
        {
            return cw[v] / frames[v].width;
        }

        void LocalBox(PaintObject o, out float x0, out float x1, out float y0, out float y1)
        {
            // Extents of the object's box, around its centre and in its own unrotated axes, as
            // worked out by ObjectTransform.Visible from size, crop and rotation.
            ObjectTransform.Visible(BoxOf(o), out x0, out x1, out y0, out y1);
        }

        static ObjectTransform.Box BoxOf(PaintObject o)
        {
            return new ObjectTransform.Box
            {
                W = o.widthM, H = o.heightM,
                CropL = o.cropL, CropR = o.cropR, CropT = o.cropT, CropB = o.cropB,
                Rotation = o.rotation
            };
        }

        Vector3 LocalToWorld(PaintObject o, Vector2 local)
        {
            // Rotates the local point by the object's rotation, then lays it along the view
            // frame's right and up axes from the object's centre. This is the inverse of
            // WorldToLocal.
            float cos = Mathf.Cos(o.rotation * Mathf.Deg2Rad);
            float sin = Mathf.Sin(o.rotation * Mathf.Deg2Rad);
            LiveryFrame f = frames[o.view];
            return o.world + f.right * (local.x * cos - local.y * sin) + f.up * (local.x * sin + local.y * cos);
        }

        Vector2 WorldToLocal(PaintObject o, Vector3 world)
        {
            // Projects the offset onto the frame's right and up axes, dropping any other
            // component, then rotates by minus the rotation back into the object's own axes.
            LiveryFrame f = frames[o.view];
            Vector3 d = world - o.world;
            float x = Vector3.Dot(d, f.right);
            float y = Vector3.Dot(d, f.up);
            float cos = Mathf.Cos(-o.rotation * Mathf.Deg2Rad);
            float sin = Mathf.Sin(-o.rotation * Mathf.Deg2Rad);
            return new Vector2(x * cos - y * sin, x * sin + y * cos);
        }

        void SetCentre(PaintObject o, Vector3 world)
        {
            // Wrapped objects are never moved by setting world directly. A wrapped object whose
            // part is null is left unchanged.
            if (o.wrap != null)
            {
                // Across-wrapped objects move only their wrap offset, by the displacement measured
                // along the view's right and up. world itself stays put, so repeated calls keep
                // adding to the offset.
                if (o.wrapAcross && o.wrap.part != null)
                {
                    LiveryFrame f = frames[o.view];
                    Vector3 d = world - o.world;
                    o.wrapOffset += new Vector2(Vector3.Dot(d, f.right), Vector3.Dot(d, f.up));
                    return;
                }
                Pick p;
                // Re-picks the point on the wrapped surface. If that pick fails, the object stays
                // where it was.
                if (o.wrap.part != null
                    && WrappedPick(o.wrap, MapImage(o.wrap, world, o.view, default(WingFloor)), 0f, 0f, out p, false))
                    SetWrappedAnchor(o, p);
                return;
            }
            o.world = world;
            o.uv = UV(frames[o.view], world);
        }

        void SetWrappedAnchor(PaintObject o, Pick pick)
        {
            // The anchor takes the picked point and normal, but view is kept, so the uv is
            // recomputed in the object's existing view frame.
            o.world = pick.point;
            o.normal = pick.normal;
            o.uv = UV(frames[o.view], o.world);
        }

        void ObjectRect(PaintObject o, out int rx0, out int ry0, out int rx1, out int ry1)
        {
            // Gives a pixel rectangle in view v that contains the rotated box, with a 2-pixel
            // margin, clamped to the texture.
            int v = o.view;
            float ppm = PxPerM(v);
            float cxp = o.uv.x * cw[v];
            float cyp = o.uv.y * ch[v];
            float x0, x1, y0, y1;
            LocalBox(o, out x0, out x1, out y0, out y1);
            float cos = Mathf.Abs(Mathf.Cos(o.rotation * Mathf.Deg2Rad));
            float sin = Mathf.Abs(Mathf.Sin(o.rotation * Mathf.Deg2Rad));
            // The largest extent on each side is used, so the rectangle is symmetric about the
            // centre even when cropping has shifted the box off-centre.
            float hw = Mathf.Max(Mathf.Abs(x0), Mathf.Abs(x1)) * ppm;
            float hh = Mathf.Max(Mathf.Abs(y0), Mathf.Abs(y1)) * ppm;
            // Bounding extents of a rotated rectangle. With hw = 50, hh = 25 and a rotation of 90
            // degrees: ex = 0 + 25 + 2 = 27 and ey = 50 + 0 + 2 = 52.
            float ex = hw * cos + hh * sin + 2f;
            float ey = hw * sin + hh * cos + 2f;
            // After clamping, a centre far outside the texture can leave rx1 below rx0 (or ry1
            // below ry0), which gives an empty range in the loops that use it.
            rx0 = Mathf.Max(0, (int)(cxp - ex));
            rx1 = Mathf.Min(cw[v] - 1, (int)(cxp + ex));
            ry0 = Mathf.Max(0, (int)(cyp - ey));
            ry1 = Mathf.Min(ch[v] - 1, (int)(cyp + ey));
        }

        bool PaintsView(PaintObject o, int v)
        {
            // Flat objects paint only their own view. Wrapped objects paint every view while their
            // part exists, and no view once it is null.
            if (o.wrap == null)
                return o.view == v;
            return o.wrap.part != null;
        }

        void BoundsInView(PaintObject o, int v, out int x0, out int y0, out int x1, out int y1)
        {
            if (o.wrap != null)
            {
                WrappedRectangle(o, v, out x0, out y0, out x1, out y1);
                return;
            }
            ObjectRect(o, out x0, out y0, out x1, out y1);
        }

        void MarkObject(PaintObject o)
        {
            // Objects without pixels draw nothing, so there is nothing to repaint for them.
            if (o == null || o.src == null) return;
            for (int v = 0; v < 4; v++)
            {
                if (!PaintsView(o, v)) continue;
                int x0, y0, x1, y1;
                BoundsInView(o, v, out x0, out y0, out x1, out y1);
                Mark(v, x0, y0, x1, y1);
            }
        }

        ObjectComposite.Source SourceOf(PaintObject o, int v)
        {
            // The source centre is the object's uv scaled to view v's pixels, and the pixel scale
            // is that view's PxPerM.
            return new ObjectComposite.Source
            {
                Pixels = o.src, Width = o.sw, Height = o.sh, Box = BoxOf(o),
                FlipH = o.flipH, FlipV = o.flipV, Reflect = o.reflected,
                UseTint = o.useTint, Tint = o.tint, Opacity = o.opacity,
                CentreX = o.uv.x * cw[v], CentreY = o.uv.y * ch[v], PxPerM = PxPerM(v),
                Material = o.mat
            };
        }

        void CompositeObject(PaintObject o, int v, Color32[] dst, byte[] dstMi, int x0, int y0, int x1, int y1, int step, int wrapTarget = 0)
        {
            // The object's own bounds are clipped to the requested rectangle before drawing, so
            // only the dirty area is touched.
            if (!o.visible || o.src == null || !PaintsView(o, v)) return;
            int bx0, by0, bx1, by1;
            BoundsInView(o, v, out bx0, out by0, out bx1, out by1);
            bx0 = Mathf.Max(bx0, x0);
            by0 = Mathf.Max(by0, y0);
            bx1 = Mathf.Min(bx1, x1);
            by1 = Mathf.Min(by1, y1);
            ObjectComposite.Source source = SourceOf(o, v);
            if (o.wrap != null)
            {
                // Wrapped objects are rasterised across the surface, and wrapTarget is passed only
                // on this path.
                RasterWrappedImage(o, v, source, dst, dstMi, bx0, by0, bx1, by1, wrapTarget, step, null);
                return;
            }
            ObjectComposite.Draw(source, dst, dstMi, owner[v], cw[v], bx0, by0, bx1, by1, step, true);
        }

        /// <summary>
        /// Estimates the work needed to composite a rectangle: the summed overlap of every drawable
        /// object with it. Wrapped objects count four times over.
        /// </summary>
        long ObjectArea(int v, int x0, int y0, int x1, int y1)
        {
            long area = 0L;
            foreach (PaintObject o in paintObjects)
            {
                if (!o.visible || !PaintsView(o, v) || o.src == null) continue;
                int bx0, by0, bx1, by1;
                BoundsInView(o, v, out bx0, out by0, out bx1, out by1);
                // Bounds are inclusive. Bounds 10..19 against a rectangle 15..30 overlap 19 - 15 +
                // 1 = 5 columns, and a zero or negative result skips the object.
                long w = Mathf.Min(bx1, x1) - Mathf.Max(bx0, x0) + 1;
                long h = Mathf.Min(by1, y1) - Mathf.Max(by0, y0) + 1;
                if (w > 0L && h > 0L)
                    area += w * h * (o.wrap != null ? 4 : 1);
            }
            return area;
        }

        void RecompositeRect(int v, int x0, int y0, int x1, int y1, int step)
        {
            // Rebuilds the displayed composite buffers cx and cmi for view v, with nothing
            // skipped.
            Compose(v, cx[v], cmi[v], x0, y0, x1, y1, step, null);
        }

        /// <summary>
        /// Builds the composite for a rectangle in a fixed order: base pixels, then visible sheets
        /// in list order, then objects in list order, then HideMasked last. Objects listed in skip
        /// with pictures drawn elsewhere are left out.
        /// </summary>
        void Compose(int v, Color32[] dst, byte[] dstMi, int x0, int y0, int x1, int y1, int step, Dictionary<int, CrispShown> skip)
        {
            int w = cw[v];
            Color32[] below = under[v];
            // One visible sheet and nothing under it: its pixels are the composite.
            bool single = below == null && sheets.Count == 1 && active.visible;
            for (int y = y0; y <= y1; y++)
            {
                int row = y * w;
                int len = x1 - x0 + 1;
                // With a single sheet, its paint pixels and material ids are copied straight in.
                // Otherwise the base is the under layer, or transparent black, with material ids
                // cleared to zero.
                if (single)
                {
                    Array.Copy(px[v], row + x0, dst, row + x0, len);
                    Array.Copy(mi[v], row + x0, dstMi, row + x0, len);
                }
                else
                {
                    if (below != null)
                        Array.Copy(below, row + x0, dst, row + x0, len);
                    else
                        Array.Clear(dst, row + x0, len);
                    Array.Clear(dstMi, row + x0, len);
                }
            }
            // When FromDragCache fills the rectangle, the sheets are not laid again. The
            // single-sheet case already holds its sheet's pixels.
            if (!single && !FromDragCache(v, dst, dstMi, x0, y0, x1, y1))
            {
                foreach (Sheet sheet in sheets)
                    if (sheet.visible)
                        LayOver(dst, dstMi, PixelsOf(sheet, v), MaterialsOf(sheet, v), w, x0, y0, x1, y1);
            }
            foreach (PaintObject o in paintObjects)
                if (!Overlaid(skip, o))
                    CompositeObject(o, v, dst, dstMi, x0, y0, x1, y1, step, 0);
            HideMasked(v, dst, dstMi, x0, y0, x1, y1);
        }

        static bool Overlaid(Dictionary<int, CrispShown> skip, PaintObject o)
        {
            CrispShown shown;
            // An object is skipped only when skip has an entry for its id that reports at least
            // one picture.
            return skip != null && skip.TryGetValue(o.id, out shown) && shown.pictures > 0;
        }

        // --- doing and undoing ---------------------------------------------------------------

        List<PaintObject> SnapshotObjects()
        {
            // Each object is copied with Copy and in list order, so restoring a snapshot also
            // restores the stacking order.
            List<PaintObject> copy = new List<PaintObject>(paintObjects.Count);
            foreach (PaintObject o in paintObjects)
                copy.Add(o.Copy());
            return copy;
        }

        void ObjectUndoPoint()
        {
            // Inside an open stroke, only the first snapshot is kept, so undoing the stroke
            // returns to the objects as they were before its first change.
            Touch();
            if (stroke != null)
            {
                if (stroke.objs == null)
                    stroke.objs = SnapshotObjects();
                return;
            }
            // A new step outside a stroke starts a new branch, so redo is cleared, and TrimUndo
            // then applies its limit.
            undo.Add(new Step { objs = SnapshotObjects() });
            redo.Clear();
            TrimUndo();
        }

        PaintObject NewObject(PaintObject from, Pick p)
        {
            // The new object copies the template's settings but gets a fresh id, no partner, no
            // reflection, the picked place and the current material.
            PaintObject o = from.Copy();
            o.id = nextObjectId++;
            o.pairId = 0;
            o.reflected = false;
            o.view = p.view;
            o.world = p.point;
            o.normal = p.normal;
            o.uv = p.uv;
            o.mat = CurrentMaterial();
            o.renamed = false;
            o.name = DefaultName(o);
            // Text and shapes are redrawn from their settings. An image keeps its pixels and takes
            // its height from their aspect ratio: 800 by 400 pixels at a width of 2 gives a height
            // of 1.
            if (o.kind != ObjKind.Image)
            {
                o.src = null;
                Regenerate(o);
            }
            else if (o.src != null && o.sw > 0)
                o.heightM = o.widthM * o.sh / o.sw;
            return o;
        }

        static string Short(string s)
        {
            // Null becomes empty and newlines become spaces. Anything longer than 18 characters is
            // cut to 18 and followed by "...".
            s = (s ?? "").Replace("\n", " ");
            if (s.Length <= 18) return s;
            return s.Substring(0, 18) + "...";
        }

        void PlaceObject(Pick p, bool mirrorCopy)
        {
            // Placing an image with no picture or path opens the image chooser instead, and
            // nothing is placed.
            if (creating == ObjKind.Image && (template.src == null || string.IsNullOrEmpty(template.path)))
            {
                ChooseImage(false);
                return;
            }
            WrapSpot spot = default(WrapSpot);
            ImageSurface surface = Wraps(creating) ? SurfaceFor(creating) : ImageSurface.Flat;
            // Only the Wrap fit aborts when wrapping fails. Other non-flat fits still place the
            // object, and whether it wraps follows spot.wrap.
            if (surface != ImageSurface.Flat && !TryWrap(p, surface == ImageSurface.Wrap, out spot) && surface == ImageSurface.Wrap)
            {
                Warn("Nothing was placed. Can't wrap here: " + wrapRefusal + ". Try Auto or Flat.");
                Debug.Log("[Studio] surface fit Wrap refused while placing: " + wrapRefusal);
                return;
            }
            // The undo point is taken before the object is created, so the step holds the list
            // without it.
            ObjectUndoPoint();
            PaintObject o = NewObject(template, spot.wrap != null ? spot.anchor : p);
            // An object whose pixels could not be made is not added.
            if (o.src == null) return;
            o.wrap = spot.wrap;
            o.wrapOffset = spot.offset;
            o.wing = spot.wing;
            if (spot.fromWing)
                o.wrapAcross = true;
            // surfaceFit is recorded only for kinds that can wrap, and later decides how the
            // mirror copy may wrap.
            if (Wraps(creating))
                o.surfaceFit = surface;
            paintObjects.Add(o);
            selected = o;
            MarkObject(o);
            if (mirrorCopy)
                AddCopies(o, p);
            // After placing, the tool returns to Select so the next press grabs the new object
            // rather than placing another.
            tool = Tool.Select;
            colourTarget = ColourTarget.Paint;
            RememberColour(o.kind == ObjKind.Text ? o.textColor : o.kind == ObjKind.Shape ? o.fill : color);
            if (!o.awaitsCopy)
                objectStatus = "Placed. Drag it, use its handles, or edit it in Properties.";
        }

        // --- symmetry ------------------------------------------------------------------------

        string AddCopies(PaintObject o, Pick source)
        {
            // Returns null when a copy was made, or the reason none was. awaitsCopy remembers a
            // refusal so a later move can add the copy.
            string refusal = null;
            if (RadialOn)
            {
                AddRadialCopies(o);
                // Radial copying counts as refused while o.ring is still 0.
                if (o.ring == 0)
                    refusal = "no matching surface round the rocket";
            }
            else
                refusal = AddMirrorObject(o, source);
            o.awaitsCopy = refusal != null;
            if (refusal != null)
                status = "No symmetry copy yet: " + refusal + ". Move the image and one is added where it fits.";
            return refusal;
        }

        Pick CentreOf(PaintObject o)
        {
            // Wrapped objects with a part are centred where the wrap map places their offset. If
            // that pick fails, or the object is flat, the stored anchor fields are used.
            Pick p;
            if (o.wrap?.part != null && WrappedObjectPick(o.wrap, o.wrapAcross, Map(o), o.wrapOffset.x, o.wrapOffset.y, out p))
                return p;
            return new Pick { point = o.world, normal = o.normal, view = o.view, uv = o.uv };
        }

        bool MirroredSpot(Pick source, bool wrapped, out Pick hit)
        {
            // The mirror raycast is tried first. For wrapped objects there is no second attempt.
            if (RaycastMirror(source, out hit, null))
                return true;
            if (wrapped || !LegacyMirror(MirrorNormal))
                return false;
            // The legacy path reflects the point and normal, then casts back along the normal from
            // 0.3 outside over 0.6 against layer 28 only, ignoring triggers. Shift is added for
            // the physics query and removed from the hit.
            Vector3 at = MirrorPoint(source.point, null);
            Vector3 n = Symmetry.Reflect(source.normal, MirrorNormal);
            RaycastHit rh;
            if (!Physics.Raycast(new Ray(at + n * 0.3f + Shift, -n), out rh, 0.6f, 1 << CloneLayer, QueryTriggerInteraction.Ignore))
                return false;
            int v = frames[0].ViewOf(n);
            hit = new Pick { point = rh.point - Shift, normal = n, view = v, uv = UV(frames[v], rh.point - Shift) };
            return true;
        }

        /// <summary>
        /// Creates the mirrored partner of original and links the two by pairId both ways. It
        /// returns null on success, or a reason and no copy.
        /// </summary>
        string AddMirrorObject(PaintObject original, Pick source)
        {
            RememberSymmetry(original, false);
            Pick at;
            if (!MirroredSpot(source, original.wrap != null, out at))
                return "there is no surface at the mirrored spot";
            WrapSpot spot = default(WrapSpot);
            if (original.wrap != null)
            {
                // A mirrored point within 0.02 of the source (0.0004 squared) counts as the same
                // spot, so a wrapped image on the centreline gets no copy.
                if ((at.point - source.point).sqrMagnitude < 0.0004f)
                    return "the image is on the centreline";
                if (!TryWrap(at, original.surfaceFit == ImageSurface.Wrap, out spot))
                    return "the other side can't wrap there (" + wrapRefusal + ")";
                at = spot.anchor;
            }
            PaintObject copy = original.Copy();
            // The copy starts with no row, ring or partner of its own before it is linked.
            ClearRow(copy);
            copy.id = nextObjectId++;
            copy.pairId = 0;
            copy.ring = 0;
            copy.view = at.view;
            copy.world = at.point;
            copy.normal = at.normal;
            copy.uv = at.uv;
            copy.wrap = spot.wrap;
            copy.wrapOffset = spot.offset;
            if (spot.fromWing)
            {
                copy.wrapAcross = true;
                copy.wing = spot.wing;
            }
            copy.pairId = original.id;
            original.pairId = copy.id;
            copy.hasSymmetry = original.hasSymmetry;
            copy.symPivot = original.symPivot;
            copy.symDirection = original.symDirection;
            Mirrorize(copy, original);
            // For across-wrapped pairs, the partner's wrap offset is the original's offset
            // direction reflected in the group's symmetry direction.
            if (original.wrapAcross && original.wrap?.part != null && copy.wrap?.part != null)
                SetPartnerWrapOffset(copy, Symmetry.Reflect(WrapOffsetDirection(original), GroupDirection(original)));
            // A successful copy clears the waiting flag on both objects.
            copy.awaitsCopy = original.awaitsCopy = false;
            paintObjects.Add(copy);
            MarkObject(copy);
            return null;
        }

        PaintObject Pair(PaintObject o)
        {
            // Linear search by id. A pairId that no longer matches any object gives null.
            if (o == null || o.pairId == 0) return null;
            foreach (PaintObject p in paintObjects)
                if (p.id == o.pairId)
                    return p;
            return null;
        }

        void SyncPair(PaintObject o)
        {
            // Ring members are synced with each of their twins instead of with a single partner.
            if (o != null && o.ring != 0)
            {
                foreach (PaintObject twin in Twins(o))
                    SyncRingMember(o, twin);
                return;
            }
            PaintObject partner = Pair(o);
            if (partner == null) return;
            // The partner's old bounds are marked before it is replaced, and the new object's
            // bounds after, so both areas repaint.
            MarkObject(partner);
            // The partner takes everything from o but its own identity and place.
            PaintObject synced = o.Copy();
            synced.id = partner.id;
            synced.pairId = partner.pairId;
            synced.world = partner.world;
            synced.normal = partner.normal;
            synced.uv = partner.uv;
            synced.view = partner.view;
            synced.wrap = partner.wrap;
            synced.wrapOffset = partner.wrapOffset;
            synced.wing = partner.wing;
            synced.name = o.name;
            KeepRow(synced, partner);
            Mirrorize(synced, o);
            // The replacement takes the partner's list slot, so its stacking position is kept, and
            // the selection follows it.
            int i = paintObjects.IndexOf(partner);
            paintObjects[i] = synced;
            if (selected == partner)
                selected = synced;
            MarkObject(synced);
        }

        void MovePair(PaintObject o)
        {
            // Ring members move their whole ring instead of a single partner.
            if (o != null && o.ring != 0)
            {
                MoveRing(o);
                return;
            }
            PaintObject partner = Pair(o);
            if (partner == null) return;
            Pick at = new Pick { point = o.world, normal = o.normal, view = o.view };
            // Across-wrapped pairs move by mirroring the wing floor and the offset direction, with
            // no raycast.
            if (o.wrapAcross && o.wrap?.part != null && partner.wrap?.part != null)
            {
                MarkObject(partner);
                partner.wing = MirrorFloor(o.wing, GroupPivot(o), GroupDirection(o));
                SetPartnerWrapOffset(partner, Symmetry.Reflect(WrapOffsetDirection(o), GroupDirection(o)));
                MarkObject(partner);
                return;
            }
            Pick hit;
            // If the mirrored raycast misses, or a wrapped partner would land on a different part,
            // the partner stays where it is.
            if (!RaycastMirror(at, out hit, o) || partner.wrap != null && hit.clone.part != partner.wrap.part)
                return;
            MarkObject(partner);
            if (partner.wrap != null)
                SetWrappedAnchor(partner, hit);
            else
            {
                partner.view = hit.view;
                partner.world = hit.point;
                partner.normal = hit.normal;
                partner.uv = hit.uv;
                Mirrorize(partner, o);
            }
            MarkObject(partner);
        }

        // --- objects: order, baking, hit test --------------------------------------------------

        void DeleteObject(PaintObject o)
        {
            // One undo step covers the object, its twins and their rows.
            if (o == null) return;
            ObjectUndoPoint();
            List<PaintObject> twins = Twins(o);
            // Rows are removed before the objects, and each object's bounds are marked before it
            // leaves the list so its pixels are repainted.
            if (o.rowCount > 0)
                RemoveRow(o);
            foreach (PaintObject t in twins)
                if (t.rowCount > 0)
                    RemoveRow(t);
            MarkObject(o);
            paintObjects.Remove(o);
            foreach (PaintObject t in twins)
            {
                MarkObject(t);
                paintObjects.Remove(t);
            }
            if (selected == o || twins.Contains(selected))
                selected = null;
        }

        /// <summary>
        /// The duplicate is unpaired and outside any ring, offset 0.3 right and 0.3 down in its
        /// view. A wrapped duplicate moves as SetCentre allows.
        /// </summary>
        void DuplicateObject(PaintObject o)
        {
            if (o == null) return;
            ObjectUndoPoint();
            PaintObject copy = o.Copy();
            copy.id = nextObjectId++;
            copy.pairId = 0;
            copy.ring = 0;
            copy.name = o.name + " copy";
            SetCentre(copy, o.world + frames[o.view].right * 0.3f + frames[o.view].up * -0.3f);
            paintObjects.Add(copy);
            selected = copy;
            MarkObject(copy);
        }

        void MoveObjectInOrder(PaintObject o, int dir)
        {
            // dir = 1 moves the object one place later, drawing it above its neighbour. dir = -1
            // moves it below. Moves past either end do nothing.
            int from = paintObjects.IndexOf(o);
            int to = from + dir;
            if (o == null || to < 0 || to >= paintObjects.Count) return;
            ObjectUndoPoint();
            paintObjects[from] = paintObjects[to];
            paintObjects[to] = o;
            MarkObject(o);
        }

        /// <summary>
        /// Merges the object and its twins into the paint pixels and removes them from the list. If
        /// no stroke is open it opens its own, so the pixel and object changes undo as one step.
        /// </summary>
        void BakeObject(PaintObject o)
        {
            if (o == null) return;
            // Any sheet transform in progress is finished first.
            EndSheetTransform(true);
            bool own = stroke == null;
            if (own)
                BeginStroke();
            ObjectUndoPoint();
            List<PaintObject> twins = Twins(o);
            List<PaintObject> all = new List<PaintObject>(twins);
            all.Add(o);
            // Row copies are baked before their owners.
            foreach (PaintObject t in all)
                if (t.rowCount > 0)
                    foreach (PaintObject r in RowCopies(t, true))
                        BakeObjectPixels(r);
            BakeObjectPixels(o);
            foreach (PaintObject t in twins)
                BakeObjectPixels(t);
            if (selected == o || twins.Contains(selected))
                selected = null;
            if (own)
                EndStroke();
        }

        void BakeObjectPixels(PaintObject o)
        {
            // Each painted view is snapshotted before the object is drawn into px and mi at full
            // resolution. Marking then refreshes the display.
            for (int v = 0; v < 4; v++)
            {
                if (!PaintsView(o, v)) continue;
                int x0, y0, x1, y1;
                BoundsInView(o, v, out x0, out y0, out x1, out y1);
                Snapshot(v);
                CompositeObject(o, v, px[v], mi[v], x0, y0, x1, y1, 1, 0);
                Mark(v, x0, y0, x1, y1);
            }
            paintObjects.Remove(o);
        }

        void BakeAll()
        {
            bool own = stroke == null;
            if (own)
                BeginStroke();
            // Iterates over a copy because BakeObject removes twins too. Contains skips objects
            // already baked as someone's twin.
            foreach (PaintObject o in new List<PaintObject>(paintObjects))
                if (paintObjects.Contains(o))
                    BakeObject(o);
            if (own)
                EndStroke();
        }

        PaintObject HitObject(Pick p)
        {
            // Searches from the top of the stacking order, so the object drawn last wins a click.
            for (int i = paintObjects.Count - 1; i >= 0; i--)
            {
                PaintObject o = paintObjects[i];
                if (!o.visible || !PaintsView(o, p.view) || o.src == null) continue;
                Vector2 local;
                if (o.wrap == null)
                    local = WorldToLocal(o, p.point);
                else
                {
                    float u, w;
                    // Wrapped objects are tested in surface coordinates, relative to their offset
                    // and rotated back by the rotation. Points the map can't place are skipped.
                    if (!WrapCoordinates(o, Map(o), p, out u, out w)) continue;
                    P2 r = ObjectTransform.Rotate(new P2(u - o.wrapOffset.x, w - o.wrapOffset.y), -o.rotation);
                    local = new Vector2(r.x, r.y);
                }
                float x0, x1, y0, y1;
                LocalBox(o, out x0, out x1, out y0, out y1);
                if (local.x >= x0 && local.x <= x1 && local.y >= y0 && local.y <= y1)
                    return o;
            }
            return null;
        }

        /// <summary>
        /// Select presses pick an object and record where the drag started, and later calls move
        /// it. With another tool, the first press places a new object of the tool's kind.
        /// </summary>
        void ObjectToolApply(Pick p, bool first)
        {
            if (tool == Tool.Select)
            {
                if (first)
                {
                    PaintObject hit = HitObject(p);
                    group = null;
                    selected = hit;
                    // movePending delays the undo point until the first real move, so a click that
                    // only selects adds no step.
                    objectDrag = movePending = hit != null;
                    wrapGrab = default(P2);
                    if (hit != null)
                    {
                        dragFromView = hit.view;
                        dragFromRotation = hit.rotation;
                    }
                    float gu, gv;
                    // wrapGrab keeps where on a wrapped object it was grabbed, so dragging doesn't
                    // snap its centre to the pointer.
                    if (hit != null && hit.wrap != null && WrapCoordinates(hit, Map(hit), p, out gu, out gv))
                        wrapGrab = new P2(gu - hit.wrapOffset.x, gv - hit.wrapOffset.y);
                }
                else if (objectDrag && selected != null)
                {
                    if (selected.wrap != null && selected.wrapAcross)
                    {
                        // Coordinates are taken with the wing floor cleared. A pointer on the
                        // object's part but outside the map also clears the wing.
                        WrapMap flat = Map(selected);
                        flat.wing = default(WingFloor);
                        float u, w;
                        if (!WrapCoordinates(selected, flat, p, out u, out w)) return;
                        WrapMap map = Map(selected);
                        float mu, mw;
                        bool offMap = p.clone.part == selected.wrap.part && !map.Coordinates(p.point, out mu, out mw);
                        if (movePending)
                        {
                            ObjectUndoPoint();
                            movePending = false;
                        }
                        MarkObject(selected);
                        selected.wrapOffset = new Vector2(u - wrapGrab.x, w - wrapGrab.y);
                        selected.wing = offMap ? default(WingFloor) : FloorUnder(selected);
                        MovePair(selected);
                        MarkObject(selected);
                        return;
                    }
                    // An ordinary wrapped object can be dragged only while the pointer stays on
                    // its own part and the surface pick, shifted back by the grab offset,
                    // succeeds.
                    if (selected.wrap != null
                        && (selected.wrap.part != p.clone.part
                            || !WrappedPick(selected.wrap, MapImage(selected.wrap, p.point, selected.view, default(WingFloor)), -wrapGrab.x, -wrapGrab.y, out p, false)))
                        return;
                    if (movePending)
                    {
                        ObjectUndoPoint();
                        movePending = false;
                    }
                    MarkObject(selected);
                    if (selected.wrap == null)
                    {
                        // Flat objects may cross into another view, and their rotation is carried
                        // over from the view and rotation at the start of the drag.
                        selected.rotation = CarriedRotation(dragFromView, dragFromRotation, p.view);
                        selected.view = p.view;
                        selected.world = p.point;
                        selected.uv = p.uv;
                    }
                    else
                        SetWrappedAnchor(selected, p);
                    selected.normal = p.normal;
                    MovePair(selected);
                    MarkObject(selected);
                }
            }
            else if (first)
            {
                creating = tool == Tool.Image ? ObjKind.Image : tool == Tool.Text ? ObjKind.Text : ObjKind.Shape;
                PlaceObject(p, mirror);
            }
        }

        Vector2 HandleLocal(PaintObject o, int h)
        {
            // Handle h's point in the object's unrotated local axes, from its box.
            P2 p = ObjectTransform.HandlePoint(BoxOf(o), h);
            return new Vector2(p.x, p.y);
        }

        bool ToScreen(Vector3 world, Rect view, out Vector2 p)
        {
            // Scales camera pixels from the render target to the rect, flipping y to count from
            // the top. Points behind the camera return false.
            Vector3 s = cam.WorldToScreenPoint(world + Shift);
            p = new Vector2(view.x + s.x * view.width / rt.width,
                            view.y + (rt.height - s.y) * view.height / rt.height);
            return s.z > 0f;
        }

        // A handle's screen position. The rotate handle of a wrapped object that can't be seen
        // is placed out from the top handle, away from the object's centre.
        bool TryHandleScreen(PaintObject o, int h, Rect view, out Vector2 screen)
        {
            // Flat handles go through LocalToWorld. Wrapped handles are placed through the wrap
            // map, and none are shown once the part is null.
            if (o.wrap == null)
                return ToScreen(LocalToWorld(o, HandleLocal(o, h)), view, out screen);
            screen = default(Vector2);
            if (o.wrap.part == null) return false;
            WrapMap map = Map(o);
            P2 local = ObjectTransform.Rotate(ObjectTransform.HandlePoint(BoxOf(o), h), o.rotation);
            if (VisibleWrapHandle(o, map, local, view, out screen))
                return true;
            Vector2 top, centre;
            Vector3 mid;
            // The fallback is used only for handle 8 and only if handle 6 and the centre both
            // project. Because the inner call uses h = 6, it cannot fall back again.
            if (h != 8 || !TryHandleScreen(o, 6, view, out top) || !WrappedObjectPoint(o, map, 0f, 0f, out mid) || !ToScreen(mid, view, out centre))
                return false;
            // The point is 18 pixels past the top handle along the line from the centre, and it
            // counts only if it lies inside the view rect.
            screen = top + (top - centre).normalized * 18f;
            return view.Contains(screen);
        }
    }
}

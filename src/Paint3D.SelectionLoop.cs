/*
 * Builds and previews a curved selection loop, draws its overlay, and keeps the mask rows, hidden
 * mesh sides, unpainted-click messages and the background paint check. The loop's world points
 * (polyPoints with polySharp corner flags) are turned into screen points, then into a Hermite
 * outline by PolyOutline, then into a scanline bitmap by PolyCompute. PolyCompute runs every owned
 * pixel of the four paint views through each symmetry copy from PolyCopies and keeps the pixels
 * that land inside the bitmap and are not hidden behind nearer geometry. The mask rows read
 * keepOff and autoGlassAt, and recount only when maskSerial changes. HideUnseenSides fills
 * clone.hidden, which ClickedUnpainted later reads to explain a click.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LiveryStudio
{
    public sealed partial class Paint3D : MonoBehaviour
    {
        // Shows the path the drag is building. The build only runs once the points stop changing, so dragging stays light.
        private void PolyRefresh()
        {
            // polyDrag below zero means no point is held. A preview with fewer than three points,
            // during a drag, or while the camera orbits or pans would be stale at once, so none is
            // built.
            if (polyPoints.Count < 3 || polyDrag >= 0 || orbiting || panning)
            {
                // Resetting polyShownKey lets the same loop preview again later. Without the
                // reset, redrawing an identical shape would hit the equality check below and show
                // nothing.
                if (polyPoints.Count < 3 && polyShownKey != "") { ClearHighlight(); polyShownKey = ""; }
                return;
            }
            // The key holds every input of the result: each point to four decimals with 's' for a
            // corner or 'r' for a round point, the smoothing flag, the symmetry, and the camera's
            // position, rotation and field of view.
            var key = new System.Text.StringBuilder();
            for (int i = 0; i < polyPoints.Count; i++)
                key.Append(polyPoints[i].ToString("F4")).Append(polySharp[i] ? 's' : 'r');
            key.Append(polySmooth).Append(SymmetryName()).Append(cam.transform.position.ToString("F4")).Append(cam.transform.rotation.ToString("F5")).Append(cam.fieldOfView);
            string shape = key.ToString();
            // A new key restarts the timer and returns. If the key first appears at 2.00 s, the
            // calls at 2.05 and 2.10 return, and the first call from 2.15 s onward builds,
            // provided that key is not already shown.
            if (shape != polyKey) { polyKey = shape; polyKeySince = Time.realtimeSinceStartup; return; }
            if (shape == polyShownKey || Time.realtimeSinceStartup - polyKeySince < 0.15f) return;

            ClearHighlight();
            var watch = System.Diagnostics.Stopwatch.StartNew();
            int[][] box;
            var masks = PolyCompute(out box);
            // The key is stored before the null check, so a loop with a point behind the camera is
            // not recomputed every frame while nothing changes.
            polyShownKey = shape;
            if (masks == null) return;
            // There is one slot per paint view. A null mask means the loop reached nothing in that
            // view, and each box holds minX, minY, maxX, maxY in texture pixels.
            for (int i = 0; i < 4; i++) if (masks[i] != null)
            {
                fillShown[i] = masks[i];
                fillShownBox[i] = box[i];
                Mark(i, box[i][0], box[i][1], box[i][2], box[i][3]);
            }
            Debug.Log("[Studio] polygon preview in " + watch.ElapsedMilliseconds + " ms");
        }

        /// <summary>
        /// Returns null as soon as one point fails ToScreen, so the overlay draws no partial path.
        /// </summary>
        private List<Vector2> PolyScreen(Rect view)
        {
            var pts = new List<Vector2>(polyPoints.Count);
            foreach (var p in polyPoints)
            {
                Vector2 s;
                if (!ToScreen(p, view, out s)) return null;
                pts.Add(s);
            }
            return pts;
        }

        // The drawn path. Smooth curves through the points unless marked a corner. Closed polygons wrap.
        private List<Vector2> PolyOutline(List<Vector2> pts, bool closed)
        {
            // Twelve outline samples are reserved per segment.
            int count = pts.Count;
            var outline = new List<Vector2>(count * 12);
            // With fewer than two points there is no segment, so the points come back unchanged.
            if (count < 2) { outline.AddRange(pts); return outline; }
            Vector2[] tangent = new Vector2[count];
            if (polySmooth) for (int i = 0; i < count; i++)
            {
                if (polySharp[i]) continue;
                // At the ends of an open path the missing neighbour is the point itself, so the
                // first tangent is half the step to the next point. For p0 (0,0) and p1 (4,2), the
                // tangent is (2,1).
                Vector2 prev = closed || i > 0 ? pts[(i - 1 + count) % count] : pts[i];
                Vector2 next = closed || i < count - 1 ? pts[(i + 1) % count] : pts[i];
                // A point that is a corner, or any point when smoothing is off, keeps a zero
                // tangent. With both tangents zero, the two Hermite weights sum to one, so the
                // segment stays on the straight line from a to b.
                tangent[i] = (next - prev) * 0.5f;
            }
            // A closed path gains the wrapping segment from the last point back to the first.
            int segments = closed ? count : count - 1;
            for (int i = 0; i < segments; i++)
            {
                Vector2 a = pts[i], b = pts[(i + 1) % count], ta = tangent[i], tb = tangent[(i + 1) % count];
                // Each segment adds its start and eleven points inside it, and the next segment
                // supplies its end.
                for (int n = 0; n < 12; n++)
                {
                    float u = n / 12f, u2 = u * u, u3 = u2 * u;
                    outline.Add((2 * u3 - 3 * u2 + 1) * a + (u3 - 2 * u2 + u) * ta + (-2 * u3 + 3 * u2) * b + (u3 - u2) * tb);
                }
            }
            // Segments stop short of their end points, so an open path needs its final point
            // appended.
            if (!closed) outline.Add(pts[count - 1]);
            return outline;
        }

        // The path's copies under symmetry, one transform per copy. The first is the path itself.
        private List<Matrix4x4> PolyCopies()
        {
            // The identity copy always comes first, so the loop itself is always tested.
            var copies = new List<Matrix4x4> { Matrix4x4.identity };
            if (!mirror) return copies;
            // Add samples f at the origin and the three unit axes, stores the axis images as
            // columns and the origin image as the translation. This reproduces f exactly when f is
            // affine.
            void Add(Func<Vector3, Vector3> f)
            {
                Vector3 o = f(Vector3.zero);
                Vector3 x = f(Vector3.right) - o, y = f(Vector3.up) - o, z = f(Vector3.forward) - o;
                var m = Matrix4x4.identity;
                m.SetColumn(0, x); m.SetColumn(1, y); m.SetColumn(2, z);
                m.SetColumn(3, new Vector4(o.x, o.y, o.z, 1f));
                copies.Add(m);
            }
            if (!RadialOn)
            {
                Add(p => MirrorPivot + Symmetry.Reflect(p - MirrorPivot, MirrorNormal));
                return copies;
            }
            // There are radialCount - 1 extra copies. With radialCount 4, they are turned back by
            // -90, -180 and -270 degrees.
            for (int i = 1; i < radialCount; i++)
            {
                // back is declared inside the loop body, so each lambda captures its own angle
                // rather than the last one.
                float back = -360f * i / radialCount;
                Add(p => Symmetry.Around(p, symmetryAxis, RadialDirection, back));
            }
            return copies;
        }

        // Which texture pixels the closed loop covers, and the box on each paint texture where that happens. Null when a point is behind the camera.
        // Rasterises the outline, then tests every painted pixel of each view against that bitmap.
        private bool[][] PolyCompute(out int[][] boxes)
        {
            // Each view gets a box only once it has its first hit; views with no hit keep null.
            boxes = new int[4][];
            var target = rt;
            int W = target.width, H = target.height;
            var screen = new List<Vector2>(polyPoints.Count);
            foreach (var p in polyPoints)
            {
                // Points get Shift added before projection, and each copy's transform below adds
                // the same Shift, so the loop and the texels meet in the same space.
                var s = cam.WorldToScreenPoint(p + Shift);
                if (s.z <= 0) return null;
                screen.Add(new Vector2(s.x, s.y));
            }
            var outline = PolyOutline(screen, true);
            // The outline's screen bounds are clamped to the render target rt, and the bitmap
            // covers only this box.
            float sx0 = float.MaxValue, sy0 = float.MaxValue, sx1 = float.MinValue, sy1 = float.MinValue;
            foreach (var v in outline) { sx0 = Mathf.Min(sx0, v.x); sy0 = Mathf.Min(sy0, v.y); sx1 = Mathf.Max(sx1, v.x); sy1 = Mathf.Max(sy1, v.y); }
            int bx0 = Mathf.Max(0, Mathf.FloorToInt(sx0)), by0 = Mathf.Max(0, Mathf.FloorToInt(sy0));
            int bx1 = Mathf.Min(W - 1, Mathf.CeilToInt(sx1)), by1 = Mathf.Min(H - 1, Mathf.CeilToInt(sy1));
            // A loop entirely off the target yields four empty views rather than null, so the
            // preview shows nothing without being treated as a failure.
            if (bx1 < bx0 || by1 < by0) return new bool[4][];
            int bw = bx1 - bx0 + 1, bh = by1 - by0 + 1;
            var mask = new bool[bw * bh];
            var xs = new List<float>();
            for (int y = 0; y < bh; y++)
            {
                // The fill samples pixel centres. Each row gathers the x positions where outline
                // edges cross it, sorts them, and fills between pairs, which is the even-odd rule:
                // areas a self-crossing loop covers twice stay empty.
                float sy = by0 + y + 0.5f;
                xs.Clear();
                for (int i = 0; i < outline.Count; i++)
                {
                    Vector2 a = outline[i], b = outline[(i + 1) % outline.Count];
                    // An edge counts only when its two ends lie on opposite sides of sy. A vertex
                    // exactly on the row is then counted once, and horizontal edges never reach
                    // the division.
                    if (a.y <= sy == b.y <= sy) continue;
                    xs.Add(a.x + (sy - a.y) / (b.y - a.y) * (b.x - a.x));
                }
                xs.Sort();
                for (int i = 0; i + 1 < xs.Count; i += 2)
                {
                    // This keeps the columns whose centres fall between the two crossings.
                    // Crossings at 10.3 and 14.6 with bx0 0 give from ceil(9.8)=10 and to
                    // floor(14.1)=14, so centres 10.5 to 14.5 are filled.
                    int from = Mathf.Max(0, Mathf.CeilToInt(xs[i] - 0.5f - bx0));
                    int to = Mathf.Min(bw - 1, Mathf.FloorToInt(xs[i + 1] - 0.5f - bx0));
                    for (int x = from; x <= to; x++) mask[y * bw + x] = true;
                }
            }

            // Depth of whatever the click would hit, one ray per sample. Depth alone cannot tell a seam from a surface a few pixels in front of it.
            Vector3 eye = cam.transform.position, view = cam.transform.forward;
            // PolyRay uses the inverse view-projection to turn normalised screen positions back
            // into rays.
            var inv = (cam.projectionMatrix * cam.worldToCameraMatrix).inverse;

            // The sample spacing grows with the loop's area, keeping the rays to about sixty thousand.
            int maskStep = Mathf.Max(1, Mathf.CeilToInt(Mathf.Sqrt((float)bw * bh / 60000f)));
            // Ceiling division gives a partial last cell its own sample. For a 600 by 400 box, the
            // step is ceil(sqrt(4)) = 2, giving 300 by 200 samples.
            int cols = (bw + maskStep - 1) / maskStep, rows = (bh + maskStep - 1) / maskStep;
            var maskDepth = new float[cols * rows];
            for (int y = 0; y < rows; y++) for (int x = 0; x < cols; x++)
            {
                // Each sample sits at its cell's centre, clamped inside the box for the partial
                // last cell.
                int px = Mathf.Min(bw - 1, x * maskStep + maskStep / 2), py = Mathf.Min(bh - 1, y * maskStep + maskStep / 2);
                // SurfaceDepth returns float.MaxValue when nothing is hit, and that value means a
                // miss in the filling step below.
                maskDepth[y * cols + x] = SurfaceDepth(
                    PolyRay(new Vector2((bx0 + px + 0.5f) / W, (by0 + py + 0.5f) / H), inv), eye, view);
            }

            // A coarser sample can step over a surface one pixel wide at the loop's edge. Where it misses, a neighbour that hit covers for it: a missing surface is the costlier error.
            var maskNear = (float[])maskDepth.Clone();
            for (int y = 0; y < rows; y++) for (int x = 0; x < cols; x++)
            {
                // Only missed cells change, taking the nearest depth in their 3x3 neighbourhood.
                // Reading from the unmodified maskDepth stops a fill from spreading further than
                // one cell.
                if (maskDepth[y * cols + x] != float.MaxValue) continue;
                for (int ny = Mathf.Max(0, y - 1); ny <= Mathf.Min(rows - 1, y + 1); ny++)
                for (int nx = Mathf.Max(0, x - 1); nx <= Mathf.Min(cols - 1, x + 1); nx++)
                    maskNear[y * cols + x] = Mathf.Min(maskNear[y * cols + x], maskDepth[ny * cols + nx]);
            }

            // World size of one pixel at unit depth.
            float worldPerPixel = cam.orthographic ? 2f * cam.orthographicSize / H : 2f * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) / H;
            // As an example of worldPerPixel, a 60 degree perspective view at H 1080 gives
            // 2·tan(30°)/1080 ≈ 0.00107 world units per pixel at depth 1.
            var result = new bool[4][];

            // Rather than moving the loop, each copy moves every painted pixel and tests it
            // against the one bitmap. A pixel whose mirrored or rotated image falls inside the
            // loop is selected.
            foreach (var copy in PolyCopies())
            {
                // The copy's own transform: local to clip space, and the camera's depth plane in local space.
                var transform = cam.projectionMatrix * cam.worldToCameraMatrix * Matrix4x4.Translate(Shift) * copy;
                var fromWorld = Matrix4x4.Translate(Shift) * copy;
                // The camera's depth plane, view·p − view·eye, is pulled back through fromWorld
                // with the transpose. Its dot product with a frame-local point then gives that
                // point's depth after the copy transform.
                Vector4 localPlane = fromWorld.transpose * new Vector4(view.x, view.y, view.z, -Vector3.Dot(eye, view));

                for (int f = 0; f < 4; f++)
                {
                    var frame = frames[f];
                    int w = cw[f], h = ch[f];
                    int[] own = owner[f];
                    float[] surfDepth = depth[f];
                    // Views without an owner map have no painted pixels to test.
                    if (own == null) continue;

                    // The first pixel's centre and the steps per pixel across, up and along the normal.
                    Vector3 unit0 = frame.centre - frame.right * (frame.width * 0.5f) - frame.up * (frame.height * 0.5f)
                        + frame.right * (frame.width * 0.5f / w) + frame.up * (frame.height * 0.5f / h);
                    // A pixel's local position is unit0 + x·across + y·up + d·normal. Because clip
                    // coordinates and plane depth are linear in that position, they are built from
                    // these steps instead of a matrix multiply per pixel.
                    Vector4 start = transform * new Vector4(unit0.x, unit0.y, unit0.z, 1f);
                    // Casting a Vector3 to Vector4 gives w 0, so the steps are not translated,
                    // while start carries w 1.
                    Vector4 across = transform * (Vector4)(frame.right * (frame.width / w));
                    Vector4 up = transform * (Vector4)(frame.up * (frame.height / h));
                    Vector4 normal = transform * (Vector4)frame.normal;
                    float start2 = Vector4.Dot(localPlane, new Vector4(unit0.x, unit0.y, unit0.z, 1f));
                    float across2 = Vector4.Dot(localPlane, (Vector4)(frame.right * (frame.width / w)));
                    float up2 = Vector4.Dot(localPlane, (Vector4)(frame.up * (frame.height / h)));
                    float normal2 = Vector4.Dot(localPlane, (Vector4)frame.normal);

                    for (int y = 0; y < h; y++)
                    {
                        float cameraX = start.x + y * up.x, cameraY = start.y + y * up.y, cameraW = start.w + y * up.w, plane = start2 + y * up2;
                        for (int x = 0; x < w; x++)
                        {
                            int i = y * w + x;
                            // Owner 0 marks a pixel that no part owns.
                            if (own[i] == 0) continue;
                            float d = surfDepth[i];
                            float projectedX = cameraX + x * across.x + d * normal.x;
                            float projectedY = cameraY + x * across.y + d * normal.y;
                            float clip = cameraW + x * across.w + d * normal.w;
                            // A pixel behind the camera has no screen position.
                            if (clip <= 0) continue;
                            // Clip space is mapped to screen pixels relative to the box. Anything
                            // outside the box cannot be in the bitmap.
                            float sx = (projectedX / clip * 0.5f + 0.5f) * W - bx0;
                            if (sx < 0 || sx >= bw) continue;
                            float sy = (projectedY / clip * 0.5f + 0.5f) * H - by0;
                            if (sy < 0 || sy >= bh) continue;
                            // Truncation is enough here because both values are already known to
                            // be non-negative.
                            int column = (int)sx, row = (int)sy;
                            if (!mask[row * bw + column]) continue;

                            // The slack covers this surface's noise and a few pixels of the sampled depth.
                            float surfaceDepth = plane + x * across2 + d * normal2;
                            // As an example of the slack, maskStep 2, worldPerPixel 0.00107 and
                            // depth 10 give 0.03 + 3·2·0.0107 ≈ 0.094.
                            float slack = 0.03f + 3 * maskStep * worldPerPixel * (cam.orthographic ? 1f : surfaceDepth);
                            // A pixel farther than the nearest sampled hit in its cell, plus the
                            // slack, is behind what a click there would reach and is skipped. A
                            // cell with no hit nearby stays at MaxValue, so it rejects nothing.
                            if (surfaceDepth > maskNear[Mathf.Min(rows - 1, row / maskStep) * cols + Mathf.Min(cols - 1, column / maskStep)] + slack) continue;

                            // The box starts inverted (min at w,h, max at -1), so the first pixel
                            // sets all four bounds.
                            if (result[f] == null) { result[f] = new bool[w * h]; boxes[f] = new[] { w, h, -1, -1 }; }
                            result[f][i] = true;
                            int[] mine = boxes[f];
                            if (x < mine[0]) mine[0] = x;
                            if (y < mine[1]) mine[1] = y;
                            if (x > mine[2]) mine[2] = x;
                            if (y > mine[3]) mine[3] = y;
                        }
                    }
                }
            }
            return result;
        }

        // Depth along the view of what the ray reaches first, looking past glass.
        private float SurfaceDepth(Ray ray, Vector3 eye, Vector3 forward)
        {
            // At most six glass layers are passed. A ray still hitting glass after that counts as
            // a miss.
            for (int guard = 0; guard < 6; guard++)
            {
                RaycastHit hit;
                // Only colliders on layer 28 within 1000 units count, and triggers are ignored.
                if (!Physics.Raycast(ray, out hit, 1000f, 1 << CloneLayer, QueryTriggerInteraction.Ignore)) return float.MaxValue;
                Clone clone;
                if (byCollider.TryGetValue(hit.collider, out clone) && clone.glass)
                {
                    ray.origin = hit.point + ray.direction * 0.002f;  // glass: look past it
                    continue;
                }
                // Measuring along the camera's forward matches the plane depth that PolyCompute
                // compares against.
                return Vector3.Dot(hit.point - eye, forward);
            }
            return float.MaxValue;
        }

        private void DrawPolyOverlay(Rect view)
        {
            // An overlay that cannot place every point draws nothing.
            if (!PolygonActive || polyPoints.Count == 0) return;
            var pts = PolyScreen(view);
            if (pts == null) return;
            Color accent = new Color(1f, 0.85f, 0.2f, 0.95f);
            var outline = PolyOutline(pts, polyClosed);
            // PolyOutline does not repeat the first point for a closed path, so the closing line
            // is drawn separately.
            for (int i = 0; i + 1 < outline.Count; i++) Line(outline[i], outline[i + 1], accent, 2f);
            if (polyClosed && outline.Count > 1) Line(outline[outline.Count - 1], outline[0], accent, 2f);
            bool hovering = view.Contains(freePointer);
            // While an open path is being built and the pointer is over the view, faint lines run
            // from the last point to the pointer and from the pointer back to the first point.
            if (!polyClosed && hovering && polyDrag < 0)
            {
                Line(pts[pts.Count - 1], freePointer, new Color(1, 1, 1, 0.6f), 1f);
                if (pts.Count >= 2) Line(freePointer, pts[0], new Color(1, 1, 1, 0.3f), 1f);
            }
            int hover = hovering ? PolyPointAt(freePointer, view) : -1;
            for (int i = 0; i < pts.Count; i++)
            {
                var fill = polySharp[i] ? new Color(1f, 0.55f, 0.2f) : Color.white;
                // The first point turns green once an open path reaches three points, the count
                // PolyRefresh needs to preview.
                if (i == 0 && !polyClosed && pts.Count >= 3) fill = new Color(0.3f, 1f, 0.5f);
                // The radius is 6 for the hovered or dragged point, 5 for the picked one and 4
                // otherwise.
                Dot(pts[i], i == hover || i == polyDrag ? 6 : (i == polyPicked ? 5 : 4), fill);
            }
        }

        private void SetAutoGlass(List<int>[] pixels)
        {
            // autoCanopies holds the distinct keys of canopy clones whose parts are stock, in
            // cloneOrder order.
            autoCanopies = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(
                System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(cloneOrder, c => c.canopy && StockPart(c.part)), c => c.key)));
            for (int i = 0; i < 4; i++)
            {
                var at = new bool[cw[i] * ch[i]];
                // Indices are deduplicated and out-of-range ones dropped. For a 100-pixel view,
                // [5, 5, -1, 7] keeps [5, 7]. The bool array gives constant-time lookups and the
                // list keeps the order.
                var list = new List<int>();
                foreach (int p in pixels[i])
                    if (p >= 0 && p < at.Length && !at[p]) { at[p] = true; list.Add(p); }
                autoGlassAt[i] = at;
                autoGlass[i] = list;
            }
            // Bumping maskSerial makes RefreshMaskRows recount on its next call.
            maskSerial++;
        }

        // Counts the masked pixels that are automatic canopy glass and those masked by hand. While a stroke runs, at most every 0.3 s.
        private void RefreshMaskRows()
        {
            // The count is skipped while the serial is unchanged. During a stroke, even a changed
            // serial waits until 0.3 s have passed since the last count.
            if (rowsSerial == maskSerial || (stroke != null && Time.realtimeSinceStartup - rowsAt < 0.3f)) return;
            rowsSerial = maskSerial;
            rowsAt = Time.realtimeSinceStartup;
            glassMasked = 0; paintedMasked = 0;
            for (int i = 0; i < 4; i++)
            {
                var off = keepOff[i]; if (off == null) continue;
                var beneath = autoGlassAt[i];
                // Glass is compared only when both arrays have the same size. Otherwise every
                // masked pixel counts as masked by hand.
                bool comparable = beneath != null && beneath.Length == off.Length;
                for (int p = 0; p < off.Length; p++) if (off[p])
                {
                    if (comparable && beneath[p]) glassMasked++; else paintedMasked++;
                }
            }
        }

        // A glass row goes in when the mask covers canopy glass, or when a canopy is kept out of the paint.
        private bool GlassRow
        {
            get
            {
                var kept = LiveryPainter.Instance.ProtectedParts;
                // A glass row also appears when a canopy key is protected, even with no glass
                // pixels masked.
                return glassMasked > 0 || autoCanopies.Exists(kept.Contains);
            }
        }

        private bool SurfacesRow
        {
            get
            {
                var kept = LiveryPainter.Instance.ProtectedParts;
                // The row appears only when the protected set holds keys beyond the canopies. Kept
                // {a, b, c} with only a a canopy gives 3 > 1, so it shows.
                return kept.Count > System.Linq.Enumerable.Count(autoCanopies, kept.Contains);
            }
        }

        private float MaskRowsHeight(float rowHeight)
        {
            RefreshMaskRows();
            int rows = (GlassRow ? 1 : 0) + (paintedMasked > 0 ? 1 : 0) + (SurfacesRow ? 1 : 0);
            // Returning zero when there are no rows lets the panel add no space at all, not even
            // the heading.
            return rows == 0 ? 0f : MaskHeading + rows * rowHeight + 6f;
        }

        // Clears the automatic glass mask. It stays in the undo history, so the canopies come back the same way.
        private void RemoveGlassMask()
        {
            var kept = LiveryPainter.Instance.ProtectedParts;
            ClearFillPreview();
            // The stroke opens before the protected set and the pixels change, so undo captures
            // both in one step.
            BeginStroke();
            // The set from before the canopy keys are removed is kept with the same comparer. It
            // goes on the stroke, and a rebuild is flagged, only when the removal changed
            // something.
            var rest = new HashSet<string>(kept, kept.Comparer);
            foreach (string key in autoCanopies) kept.Remove(key);
            if (!rest.SetEquals(kept)) { stroke.protection = rest; rebuildPending = true; }
            // Null view lists become empty ones, so MaskGlassPixels always receives four lists.
            MaskGlassPixels(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(autoGlass, p => p ?? new List<int>())), false);
            EndStroke();
            chainActive = false;
            objectStatus = "Canopy glass mask removed. Undo or Mask glass brings it back.";
        }

        private void ClearPaintedMask()
        {
            ClearFillPreview();
            BeginStroke();
            // Only views with a mask are touched.
            for (int i = 0; i < 4; i++) if (keepOff[i] != null)
            {
                var off = MaskToChange(i);
                var beneath = autoGlassAt[i];
                bool auto = beneath != null && beneath.Length == off.Length;
                // Masked pixels that are not automatic glass are cleared. When the sizes do not
                // match, every masked pixel is cleared.
                for (int p = 0; p < off.Length; p++) if (off[p] && (!auto || !beneath[p])) off[p] = false;
                // Each touched view is marked in full.
                MarkAll(i);
            }
            EndStroke();
            status = "Mask cleared. Everything under it shows again.";
        }

        private void ClearMaskedSurfaces()
        {
            var kept = LiveryPainter.Instance.ProtectedParts;
            var rest = new HashSet<string>(kept, kept.Comparer);
            kept.RemoveWhere(k => !autoCanopies.Contains(k));
            // Every protected key except the automatic canopies is removed, and the set from
            // before the change goes to SurfacesChanged.
            SurfacesChanged(rest, "Masked surfaces take paint again.");
        }

        private void OpenMask(bool surfaces)
        {
            // The drag finishes and the selection drops before the tool switch, so neither carries
            // into the mask tool.
            FinishDrag();
            selected = null;
            group = null;
            SetTool(Tool.Protect);
            // The mask tool reopens in the last mode used for surfaces or for areas.
            maskMode = surfaces ? lastSurfaceMask : lastAreaMask;
            status = "Mask tool: masked areas show in red. Pick a paint layer to paint again.";
        }

        // The mask rows as part of the mask tool's own panel, under its own heading.
        private float MaskRows(float y, float w, float rowHeight)
        {
            // The height check also refreshes the counts, so the row tests below use current
            // numbers.
            if (MaskRowsHeight(rowHeight) == 0f) return y;
            Widgets.Label(new Rect(6f, y + 2f, w - 8f, 18f), "Masks", Theme.Dim, 12, true, TextAnchor.MiddleLeft, false);
            y += MaskHeading;
            // The three row conditions match MaskRowsHeight, so the height reserved equals the
            // height drawn.
            if (GlassRow) y = MaskRow(y, w, rowHeight, "glass", "Canopy glass (auto)", "Stock canopy glass, masked automatically. Click to edit it with the Mask tool", "Remove the automatic glass mask (Undo brings it back)", RemoveGlassMask, false);
            if (paintedMasked > 0) y = MaskRow(y, w, rowHeight, "painted", "Mask", "Areas you masked. Click to edit them with the Mask tool", "Clear this mask", ClearPaintedMask, false);
            if (SurfacesRow) y = MaskRow(y, w, rowHeight, "surfaces", "Masked surfaces", "Pieces and meshes you masked. Click to edit them with the Mask tool", "Bring back every masked surface", ClearMaskedSurfaces, true);
            Widgets.Fill(new Rect(2f, y + 2f, w, 1f), Theme.Border);
            return y + 6f;
        }

        private float MaskRow(float y, float w, float rowHeight, string id, string name, string hint, string trashHint, System.Action remove, bool surfaces)
        {
            var row = new Rect(2f, y, w, rowHeight - 2f);
            // Relational operators bind tighter than ==, so the row is softened when the mask
            // tool's mode kind matches it, with modes at or beyond Piece being the surface
            // kind.
            bool softened = tool == Tool.Protect && maskMode >= MaskMode.Piece == surfaces;
            if (softened) Widgets.Fill(row, Theme.AccentSoft);
            else if (ui.Over(row)) Widgets.Fill(row, Theme.Hover);

            var eye = new Rect(6f, y + 5f, MaskHeading, MaskHeading);
            bool shown = MaskShown;
            ui.DrawIcon(new Rect(eye.x + 2f, eye.y + 2f, 18f, 18f), shown ? Icon.Eye : Icon.EyeOff, Widgets.C(shown ? Theme.Text : Theme.Dim));
            ui.Hint(eye, maskAlwaysShown ? "Stop highlighting masks in other tools" : "Highlight masks in red while using other tools");
            // The eye and bin return early, so the same click is not also taken by the row below,
            // which would open the mask tool.
            if (ui.Clicked(eye, true)) { maskAlwaysShown = !maskAlwaysShown; ShowMaskNow(); return y + rowHeight; }

            ui.DrawIcon(new Rect(38f, y + 7f, 18f, 18f), Icon.Mask, Widgets.C(Theme.Text));

            var bin = new Rect(w - 26f, y + 5f, MaskHeading, MaskHeading);
            ui.DrawIcon(new Rect(bin.x + 2f, bin.y + 2f, 18f, 18f), Icon.Trash, Widgets.C(Theme.Dim));
            ui.Hint(bin, trashHint);
            if (ui.Clicked(bin, true)) { remove(); return y + rowHeight; }

            var label = new Rect(64f, y + 4f, w - 94f, 24f);
            Widgets.Label(label, name, Theme.Text, 13, false, TextAnchor.MiddleLeft, false);
            ui.Hint(label, hint);

            // The whole-row click is tested last, after the icons on top of it.
            if (ui.Clicked(row, true)) OpenMask(surfaces);
            return y + rowHeight;
        }

        // A mesh side that covers fewer than twelve pixels of its part in its own view takes no paint, so its triangles are removed from the overlay.
        private void HideUnseenSides()
        {
            // There is one count per part id and view. Row 0 collects unowned pixels, so ids up to
            // partIndex.Count fit.
            int[,] pixelsOf = new int[partIndex.Count + 1, 4];
            for (int view = 0; view < 4; view++)
                if (owner[view] != null) foreach (int id in owner[view])
                    if (id != 0) pixelsOf[id, view]++;

            int hiddenSides = 0;
            foreach (var clone in byCollider.Values)
            {
                // Parts that are not paintable, have no overlay, or are painted on the whole side
                // are left alone.
                if (!clone.paintable || clone.overlay == null || LiveryPainter.Instance.PaintsWholeSide(clone.part)) continue;
                for (int view = 0; view < 4; view++)
                {
                    // Unless stacked surfaces are separated, a view where the part shares occluded
                    // fin paint is skipped.
                    if (!separateStacked && LiveryPainter.SharesOccludedFinPaint(clone.part, view)) continue;
                    // A side is kept when it has twelve or more pixels, or when its submesh is
                    // already empty, which also stops it being counted twice.
                    if (pixelsOf[clone.partId, view] >= 12 || clone.overlay.GetIndexCount(view) == 0) continue;
                    // Triangles of the hidden view are marked -1 in triView and recorded in
                    // clone.hidden, which ClickedUnpainted uses to explain clicks on them.
                    clone.overlay.SetTriangles(new int[0], view);
                    hiddenSides++;
                    for (int t = 0; t < clone.triView.Length; t++)
                    {
                        if (clone.triView[t] != view) continue;
                        clone.triView[t] = -1;
                        (clone.hidden ?? (clone.hidden = new HashSet<int>())).Add(t);
                    }
                }
            }
            Debug.Log("[Paint3D] " + hiddenSides + " mesh sides are hidden from their view and take no paint");
        }

        /// <summary>
        /// Unlike SurfaceDepth, this takes the first layer-28 hit within 500 units, glass included.
        /// </summary>
        private bool RawHit(Vector2 normalised, out Clone clone, out int triangle)
        {
            clone = null;
            triangle = -1;
            RaycastHit hit;
            if (!Physics.Raycast(ViewRay(normalised), out hit, 500f, 1 << CloneLayer, QueryTriggerInteraction.Ignore)) return false;
            if (!byCollider.TryGetValue(hit.collider, out clone)) return false;
            triangle = hit.triangleIndex;
            return true;
        }

        // Says why a click did nothing.
        private void ClickedUnpainted(Vector2 normalised)
        {
            int triangle;
            Clone clone;
            if (!RawHit(normalised, out clone, out triangle)) return;
            // With the part fill tool and turdFill on, a click on such a part runs TurdFill on it
            // instead of explaining.
            if (tool == Tool.FillPart && turdFill) { TurdFill(new List<Part> { clone.part }); Touch(); return; }
            string name = clone.part.partInfo.title;
            // The checks run in order: refused part, then hidden triangle, then a triangle stacked
            // in some view (this last only for stroke tools). A click matching none leaves the
            // status unchanged.
            if (clone.refused)
                status = name + (LiveryPainter.NeverPainted(clone.part)
                    ? " takes no paint: Apply never paints landing gear, weapons, rails or flight computers."
                    : " is not one of the parts this livery paints.");
            else if (clone.hidden != null && clone.hidden.Contains(triangle))
                status = "This face of " + name + " is hidden behind other parts in its view, so Apply cannot paint it.";
            else if (StrokeTool && triangle >= 0 && clone.stacked != null && System.Array.Exists(clone.stacked, view => view != null && triangle < view.Length && view[triangle]))
                status = "Surfaces under others are painted on their own, and no paint view reaches this face.";
        }

        // Checks the paint and estimates the painted craft's size as a background job.
        private void RunPaintCheck()
        {
            var painter = LiveryPainter.Instance;
            // Nothing starts without a painter or while another job runs. Commit comes first so
            // the check sees the latest paint.
            if (painter == null || BusyJob.Active) return;
            Commit();
            var found = new List<PaintFinding>();
            findings = null;
            fitPanel = false;
            StopMatching();
            BusyJob.Run("Checking the paint", CheckSteps(painter, found),
                failure => { status = "Paint check failed: " + failure; }, null);
        }

        /// <summary>
        /// Progress runs 0 to 0.4 for the check, 0.4 to 0.95 for the build, then 0.97 for
        /// measuring. A build step at 0.5 reports 0.675.
        /// </summary>
        private IEnumerable<WorkStep> CheckSteps(LiveryPainter painter, List<PaintFinding> found)
        {
            foreach (var step in painter.CheckPaintSteps(found))
            {
                var forwarded = step;
                forwarded.Fraction *= 0.4f;
                yield return forwarded;
            }

            ConfigNode craft = null;
            // craft is set through the callback, so it is read only after the build steps have all
            // run.
            foreach (var step in painter.BuildSteps(result => craft = result, true))
            {
                var forwarded = step;
                forwarded.Fraction = 0.4f + 0.55f * step.Fraction;
                forwarded.Label = "Estimating the size: " + step.Label;
                yield return forwarded;
            }

            // The blocking step is reported before the synchronous measuring work.
            yield return WorkStep.Blocking(0.97f, "Measuring the painted craft");
            // Defaults are set before the try, so a failure leaves "unavailable" with no warning
            // and only a log line.
            sizeLine = "Size estimate unavailable.";
            sizeWarning = null;
            pieceLine = "";
            try
            {
                pieceLine = PieceLine(craft);
                LiveryMerge.Merge(craft);
                long bytes = LiveryPainter.CraftBytes(craft);
                bool mods = LmpSizeCheck;
                // Summary and Warning get the same byte and threshold inputs, so the line and the
                // warning agree.
                sizeLine = CraftSize.Summary(bytes, mods, 10240000L, 25000000L);
                sizeWarning = CraftSize.Warning(bytes, mods, 10240000L, 25000000L);
                Debug.Log("[Studio] check: " + pieceLine + " " + bytes + " bytes. " + sizeLine + (sizeWarning == null ? "" : " " + sizeWarning));
            }
            catch (Exception e) { Debug.LogWarning("[Studio] size estimate: " + e.Message); }

            craftLine = CraftLine(found);
            showSpots = false;
            findings = found;
            findingPicked = -1;
            // findingsSerial records changeSerial at the time of the check.
            findingsSerial = changeSerial;
            status = "Paint check: " + craftLine + " " + pieceLine;
        }

        private void ShowFinding(int index)
        {
            findingPicked = index;
            var finding = findings[index];
            // A normal shorter than the 0.1 threshold falls back to looking along up.
            Vector3 view = finding.Normal.sqrMagnitude < 0.1f ? Vector3.up : finding.Normal;
            // For normal (0, 0, 1), yaw is atan2(0, -1) = 180° and pitch is 0. Pitch is clamped to
            // ±80°.
            Look(Mathf.Atan2(-view.x, -view.z) * Mathf.Rad2Deg,
                Mathf.Clamp(Mathf.Asin(Mathf.Clamp(view.y, -1f, 1f)) * Mathf.Rad2Deg, -80f, 80f));
            // The focus point gets the same Shift as the polygon points.
            target = finding.Centre + Shift;
            // Distance grows with the finding's size. Area 1 gives 6, and area 0.01 gives 0.6,
            // raised to 4.
            dist = Mathf.Clamp(Mathf.Sqrt(finding.Area) * 6f, 4f, 30f);
        }
    }
}

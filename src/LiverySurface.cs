/*
 * Builds one decal piece for each model part that a placed livery canvas lands on in a view frame.
 * Split samples the placed canvas over a square grid of the frame and asks the surface cache which
 * claimed part each cell hits. It grows a per-part box of painted cells and a front-to-back depth
 * range. It may then adopt parts that got no painted cell. For each region it sizes a texture,
 * fills it row by row from the same sampler (cut to the part's footprint where one exists), bleeds
 * the edges, and sets the piece's placement and projection depth.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace LiveryStudio {
    // Renders the canvas onto each part's own surface, one piece per part the painted area lands on.
    public static class LiverySurface {
        /// <summary>
        /// Cells per side of the frame's scan grid; region boxes, paint extents and footprints are
        /// all indexed in these cells.
        /// </summary>
        const int GridSize = 384;
        /// <summary>
        /// Multiplies the canvas's pixel density per world unit to give the target piece height in
        /// pixels, before the 210 cap.
        /// </summary>
        const float BaseFactor = 1.25f;
        const float DetailFactor = 1.25f;

        /// <summary>
        /// Accumulates one part's painted cells and depths. The min fields start at 10000, front at
        /// MinValue and back at MaxValue, so the first cell or depth seen replaces them.
        /// </summary>
        sealed class Region {
            public Part part;
            public int minX = 10000, maxX, minY = 10000, maxY;
            public float front = float.MinValue, back = float.MaxValue;
        }

        // The back stop of a liveried part. Studio surfaces and procedural tanks seen from the side use
        // the part's full model depth; other parts use a shallow span only when their depth stays within
        // the 0.35..2 spread band, and otherwise keep the scanned back depth.
        static float ProjectionBack(Region region, LiveryFrame frame, bool studioSurface) {
            bool any = false;
            Bounds local = new Bounds();
            // Unions the world-space bounds of enabled, active, non-particle renderers into one
            // axis-aligned box.
            foreach (Renderer r in region.part.FindModelComponents<Renderer>()) {
                if (!r.enabled || !r.gameObject.activeInHierarchy || r is ParticleSystemRenderer) continue;
                if (!any) { local = r.bounds; any = true; } else local.Encapsulate(r.bounds);
            }
            // A part with no such renderer falls back to the scanned back depth.
            if (!any) return region.back;
            Vector3 extents = local.extents;
            // Half-thickness of the world box along an axis. For extents (1, 2, 0.5) and axis (0,
            // 0, 1) it gives 0.5.
            Func<Vector3, float> depth = axis => Mathf.Abs(axis.x) * extents.x
                + Mathf.Abs(axis.y) * extents.y + Mathf.Abs(axis.z) * extents.z;
            float modelDepth = depth(frame.normal);
            if (studioSurface || (frame.view > 1 && region.part.partInfo.name.StartsWith("proceduralTank"))) {
                // The back face of the model box sits 0.02 behind it. For centre depth 3 and model
                // depth 0.5 the result is 2.48.
                return Vector3.Dot(local.center - frame.centre, frame.normal) - modelDepth - 0.02f;
            }
            float tangentDepth = depth(frame.right);
            float thinDepth = depth(frame.up);
            float thickness = Mathf.Min(tangentDepth, thinDepth);
            // The 0.001 floor keeps a flat part from dividing by zero. Model depth 0.5 over
            // thickness 1 gives 0.5, inside the band.
            float spread = modelDepth / Mathf.Max(0.001f, thickness);
            // Outside the 0.35..2 spread band retain the conservative scanned back depth.
            if (spread < 0.35f || spread > 2f) return region.back;
            // Min keeps the result no nearer than the scanned back. With centre depth 3, model
            // depth 0.5 and view 0 this gives 3.175, and a scanned back of 2.9 wins.
            return Mathf.Min(region.back, Vector3.Dot(local.center - frame.centre, frame.normal)
                + modelDepth * (frame.view > 1 ? 0f : 0.35f));
        }

        // Whether any triangle of the part's readable meshes faces the frame's direction. The face normal
        // is flipped to agree with the vertex normals where the mesh has them.
        static bool HasFacingSurface(Part part, LiveryFrame frame) {
            foreach (MeshFilter filter in part.FindModelComponents<MeshFilter>()) {
                Renderer renderer = filter.GetComponent<Renderer>();
                Mesh mesh = filter.sharedMesh;
                // Vertex and index arrays can only be read from readable meshes, so other meshes
                // are skipped.
                if (renderer != null && renderer.enabled && renderer.gameObject.activeInHierarchy
                    && mesh != null && mesh.isReadable) {
                    Vector3[] vertices = mesh.vertices;
                    Vector3[] normals = mesh.normals;
                    int[] triangles = mesh.triangles;
                    Matrix4x4 localToWorld = filter.transform.localToWorldMatrix;
                    // The inverse transpose keeps normals perpendicular to surfaces under
                    // non-uniform scale.
                    Matrix4x4 normalToWorld = localToWorld.inverse.transpose;
                    for (int i = 0; i < triangles.Length; i += 3) {
                        // The face normal comes from the cross product of two world-space triangle
                        // edges, so it follows the winding order.
                        Vector3 faceNormal = Vector3.Cross(
                            localToWorld.MultiplyVector(vertices[triangles[i + 1]] - vertices[triangles[i]]),
                            localToWorld.MultiplyVector(vertices[triangles[i + 2]] - vertices[triangles[i]]))
                            .normalized;
                        // This check runs only when every vertex has a normal. The three vertex
                        // normals are summed and the winding normal is reversed if it points
                        // against them.
                        if (normals.Length == vertices.Length && Vector3.Dot(faceNormal,
                            normalToWorld.MultiplyVector(normals[triangles[i]]
                            + normals[triangles[i + 1]] + normals[triangles[i + 2]])) < 0f)
                            faceNormal = -faceNormal;
                        // Faces within a sliver of edge-on (a dot product of 0.025 or less) do not
                        // count as facing.
                        if (Vector3.Dot(faceNormal, frame.normal) > 0.025f) return true;
                    }
                }
            }
            return false;
        }

        static bool Faces(SurfaceCache cache, Part part, LiveryFrame frame) {
            // Renderer-derived scene results are keyed uniquely per (part, view).
            long key = (long)part.GetInstanceID() << 3 | (uint)frame.view;
            if (!cache.Facing.TryGetValue(key, out bool faces))
                cache.Facing[key] = faces = HasFacingSurface(part, frame);
            return faces;
        }

        // Fills each transparent texel from an opaque neighbour's colour, keeping alpha zero, for up to
        // reach passes, so bilinear filtering at the coverage's edge does not smear in a foreign colour.
        static void BleedEdges(UnityEngine.Color32[] px, int w, int h, int reach) {
            // Opacity is snapshotted so that filled texels, which keep alpha zero, can still act
            // as sources in later passes.
            var opaque = new bool[px.Length];
            for (int i = 0; i < px.Length; i++) opaque[i] = px[i].a > 0;
            var next = new List<int>();
            var src = new List<int>();
            for (int pass = 0; pass < reach; pass++) {
                next.Clear();
                src.Clear();
                // Candidates are gathered before any are written, so each pass grows the coverage
                // by exactly one texel ring.
                for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) {
                    int i = y * w + x;
                    if (opaque[i]) continue;
                    // The neighbour is chosen in a fixed order: left, right, the row below (y -
                    // 1), then the row above.
                    int from = x > 0 && opaque[i - 1] ? i - 1 : x < w - 1 && opaque[i + 1] ? i + 1
                        : y > 0 && opaque[i - w] ? i - w : y < h - 1 && opaque[i + w] ? i + w : -1;
                    if (from >= 0) { next.Add(i); src.Add(from); }
                }
                // Stops early once no transparent texel borders the coverage.
                if (next.Count == 0) break;
                for (int k = 0; k < next.Count; k++) {
                    Color32 c = px[src[k]];
                    px[next[k]] = new Color32(c.r, c.g, c.b, 0);
                }
                for (int k = 0; k < next.Count; k++) opaque[next[k]] = true;
            }
        }

        /// <summary>
        /// Returns the pieces for every region that produced at least one visible texel. The list
        /// may be empty.
        /// </summary>
        public static List<LiveryPiece> Split(Texture2D canvas, LiveryFrame frame, IList<Part> parts,
            float scale, Vector2 offset, float rotation, bool mirror, bool binaryAlpha = true,
            bool fullPart = false, bool skinOnly = false, int resolution = 0, SurfaceCache cache = null,
            bool studioSurface = false, Func<float, float, bool> masked = null, bool shareCovered = true) {
            // When no cache is passed, one is built for these parts and released here.
            bool ownedCache = cache == null;
            if (ownedCache) cache = new SurfaceCache(parts);
            // Runs the cache's scan of this frame to completion and discards the values it yields,
            // before any lookup.
            foreach (float _ in cache.ScanView(frame)) { }
            var claim = new HashSet<Part>();
            // Only claimed parts can own grid cells or be adopted. Never-painted parts and
            // existing livery parts are left out.
            foreach (Part p in parts) if (!LiveryPainter.NeverPainted(p) && !LiveryMerge.IsLiveryPart(p)) claim.Add(p);

            var regions = new Dictionary<Part, Region>();
            int count = GridSize * GridSize;
            var hit = new bool[count];
            var luma = new float[count];
            var paint = new bool[count];
            float radians = rotation * Mathf.Deg2Rad;
            Color32[] source = canvas.GetPixels32();
            int sw = canvas.width, sh = canvas.height;
            float cos = Mathf.Cos(radians), sin = Mathf.Sin(radians);
            // Maps a frame UV back through the placement onto the canvas and samples it.
            Color32 Sample(float u, float v) {
                if (masked != null && masked(u, v)) return new Color32(0, 0, 0, 0);
                // Inverts the placement: the offset from the frame centre, then the rotation, then
                // division by scale. With no rotation, scale 2 and u 0.75, cx is 0.25 / 2 + 0.5 =
                // 0.625.
                float rx = u - 0.5f - offset.x, ry = v - 0.5f - offset.y;
                float cx = (rx * cos + ry * sin) / scale + 0.5f;
                float cy = (-rx * sin + ry * cos) / scale + 0.5f;
                // Mirroring folds the left half onto the right, so cx 0.3 samples 0.7.
                if (mirror) cx = Mathf.Abs(cx - 0.5f) + 0.5f;
                if (cx < 0f || cx >= 1f || cy < 0f || cy >= 1f) return new Color32(0, 0, 0, 0);
                // Two clamped taps in each axis, with colours weighted by opacity, so a bilinear edge
                // still fades toward the colour the canvas was painted in.
                float fx = cx * sw - 0.5f, fy = cy * sh - 0.5f;
                int x0 = Mathf.Clamp(Mathf.FloorToInt(fx), 0, sw - 1), y0 = Mathf.Clamp(Mathf.FloorToInt(fy), 0, sh - 1);
                int x1 = Mathf.Min(sw - 1, x0 + 1), y1 = Mathf.Min(sh - 1, y0 + 1);
                float tx = Mathf.Clamp01(fx - x0), ty = Mathf.Clamp01(fy - y0);
                Color32 c00 = source[y0 * sw + x0], c01 = source[y0 * sw + x1];
                Color32 c10 = source[y1 * sw + x0], c11 = source[y1 * sw + x1];
                float w00 = (1f - tx) * (1f - ty), w01 = tx * (1f - ty), w10 = (1f - tx) * ty, w11 = tx * ty;
                float alpha = c00.a * w00 + c01.a * w01 + c10.a * w10 + c11.a * w11;
                // In binary mode at least half coverage (127) is needed. Otherwise any coverage
                // passes.
                if (alpha < (binaryAlpha ? 127f : 1f)) return new Color32(0, 0, 0, 0);
                // Colours are weighted by their own alpha and then divided by total alpha. A red
                // texel at 255 and a transparent black one, each weighted 0.5, give alpha 127.5
                // and red 255 rather than 127.
                float r = (c00.r * c00.a * w00 + c01.r * c01.a * w01 + c10.r * c10.a * w10 + c11.r * c11.a * w11) / alpha;
                float g = (c00.g * c00.a * w00 + c01.g * c01.a * w01 + c10.g * c10.a * w10 + c11.g * c11.a * w11) / alpha;
                float b = (c00.b * c00.a * w00 + c01.b * c01.a * w01 + c10.b * c10.a * w10 + c11.b * c11.a * w11) / alpha;
                // The 0.5 rounds to the nearest byte. Binary mode forces full opacity.
                return new Color32((byte)Mathf.Min(255f, r + 0.5f), (byte)Mathf.Min(255f, g + 0.5f),
                    (byte)Mathf.Min(255f, b + 0.5f),
                    binaryAlpha ? (byte)255 : (byte)Mathf.Clamp(Mathf.RoundToInt(alpha), 0, 255));
            }

            // The paint extent is tracked only for studio surfaces. Max values are exclusive (x +
            // 1), so min < max means some cell had paint.
            int minPaintX = GridSize, maxPaintX = 0, minPaintY = GridSize, maxPaintY = 0;
            for (int y = 0; y < GridSize; y++) {
                for (int x = 0; x < GridSize; x++) {
                    float u = (x + 0.5f) / GridSize, v = (y + 0.5f) / GridSize;
                    int i = y * GridSize + x;
                    // One direct sample can miss paint at a boundary. With a set resolution, four offset
                    // taps are tried only to find partial coverage.
                    Color32 s = Sample(u, v);
                    // The retry taps sit 0.3 of a cell off on each diagonal and run only while the
                    // sample is still transparent.
                    for (int ss = 0; resolution > 0 && s.a == 0 && ss < 4; ss++)
                        s = Sample(u + ((ss & 1) == 0 ? -0.3f : 0.3f) / GridSize,
                            v + (ss < 2 ? -0.3f : 0.3f) / GridSize);
                    paint[i] = s.a > 8;
                    luma[i] = (0.2126f * s.r + 0.7152f * s.g + 0.0722f * s.b) / 255f;
                    if (studioSurface && s.a > 0) {
                        minPaintX = Mathf.Min(minPaintX, x); maxPaintX = Mathf.Max(maxPaintX, x + 1);
                        minPaintY = Mathf.Min(minPaintY, y); maxPaintY = Mathf.Max(maxPaintY, y + 1);
                    }
                    // Cells whose ray meets no claimed part own nothing and are skipped.
                    if (!cache.Nearest(frame.view, i, claim, out SurfaceCache.Candidate[] cands, out int best))
                        continue;
                    RaycastHit rayHit = cands[best].Hit;
                    Part owner = cands[best].Owner;
                    hit[i] = true;
                    // A transparent cell is recorded as hit but does not grow any region.
                    if (s.a == 0) continue;
                    if (!regions.TryGetValue(owner, out Region region))
                        regions.Add(owner, region = new Region { part = owner });
                    region.minX = Mathf.Min(region.minX, x);
                    region.maxX = Mathf.Max(region.maxX, x);
                    region.minY = Mathf.Min(region.minY, y);
                    region.maxY = Mathf.Max(region.maxY, y);
                    // Depth is measured along the frame normal from the frame centre. Front keeps
                    // the largest value and back the smallest.
                    float depth = Vector3.Dot(rayHit.point - frame.centre, frame.normal);
                    region.front = Mathf.Max(region.front, depth);
                    region.back = Mathf.Min(region.back, depth);
                }
            }

            // Claimed parts the scan gave no painted pixel may still be adopted: procedural wings when
            // painting whole parts, and covered parts sharing occluded paint on a studio surface.
            foreach (Part skin in claim) {
                if (regions.ContainsKey(skin)) continue;
                bool proceduralWing = fullPart && skin.partInfo.name.StartsWith("B9.Aero.Wing.Procedural.");
                // A flat skin is adopted only when the studio surface got some paint and the part
                // shares occluded paint in this view.
                bool flatSkin = studioSurface && shareCovered && minPaintX < maxPaintX
                    && LiveryPainter.SharesOccludedFinPaint(skin, frame.view);
                if ((proceduralWing || flatSkin)
                    && Faces(cache, skin, frame)) {
                    // The zero box is a placeholder. Adopted parts only arise in full-part or
                    // studio mode, where the model bounds replace it, and without renderers front
                    // stays MinValue and the region is dropped below.
                    regions.Add(skin, new Region { part = skin,
                        minX = 0, maxX = 0, minY = 0, maxY = 0,
                        front = float.MinValue, back = float.MaxValue });
                }
            }
            if (ownedCache) cache.Dispose();

            var pieces = new List<LiveryPiece>();
            foreach (Region region in regions.Values) {
                // The painted coverage's bounding box, padded by a texel and a half per side.
                float bumpU = (region.minX + region.maxX + 1f) / (2f * GridSize);
                float bumpV = (region.minY + region.maxY + 1f) / (2f * GridSize);
                float worldW = (region.maxX - region.minX + 3f) / GridSize * frame.width;
                float worldH = (region.maxY - region.minY + 3f) / GridSize * frame.height;

                if (fullPart || studioSurface) {
                    // The part's own model bounds set the piece's centre and spans.
                    float left = float.MaxValue, right = float.MinValue, bottom = left, top = right,
                        nose = right, tail = left;
                    foreach (Renderer mr in region.part.FindModelComponents<Renderer>()) {
                        if (!mr.enabled || !mr.gameObject.activeInHierarchy || mr is ParticleSystemRenderer) continue;
                        Bounds b = mr.bounds;
                        for (int corner = 0; corner < 8; corner++) {
                            // The eight corners of each renderer's world box are taken relative to
                            // the frame centre and projected onto the frame's right, up and normal
                            // axes.
                            Vector3 world = b.center + Vector3.Scale(b.extents, new Vector3(
                                (corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f,
                                (corner & 4) == 0 ? -1f : 1f)) - frame.centre;
                            float tangent = Vector3.Dot(world, frame.right);
                            float vertical = Vector3.Dot(world, frame.up);
                            float front = Vector3.Dot(world, frame.normal);
                            left = Mathf.Min(left, tangent); right = Mathf.Max(right, tangent);
                            bottom = Mathf.Min(bottom, vertical); top = Mathf.Max(top, vertical);
                            nose = Mathf.Max(nose, front); tail = Mathf.Min(tail, front);
                        }
                    }
                    // Only true when at least one renderer contributed a corner.
                    if (left < float.MaxValue) {
                        if (studioSurface && !fullPart) {
                            // Normal studio placements keep to their painted raster.
                            left = Mathf.Max(left, (minPaintX / (float)GridSize - 0.5f) * frame.width);
                            right = Mathf.Min(right, (maxPaintX / (float)GridSize - 0.5f) * frame.width);
                            bottom = Mathf.Max(bottom, (minPaintY / (float)GridSize - 0.5f) * frame.height);
                            top = Mathf.Min(top, (maxPaintY / (float)GridSize - 0.5f) * frame.height);
                        }
                        // A model box that misses the painted extent yields no piece.
                        if (left > right || bottom > top) continue;
                        // The clamped box centre is converted back to frame UV, and a margin of
                        // 0.08 world units is added to each span.
                        bumpU = (left + right) / (2f * frame.width) + 0.5f;
                        bumpV = (bottom + top) / (2f * frame.height) + 0.5f;
                        worldW = right - left + 0.08f;
                        worldH = top - bottom + 0.08f;
                        // The front is raised to the model's nearest corner so the piece sits in
                        // front of the whole part.
                        region.front = Mathf.Max(region.front, nose);
                        // The scan assigns one paint point to one owner, so a procedural wing need not
                        // hold any scanned depth interval; its model box sets the back instead.
                        if (region.part.partInfo.name.StartsWith("B9.Aero.Wing.Procedural."))
                            region.back = Mathf.Min(region.back, tail);
                    }
                    // Drops adopted regions that got neither a scanned depth nor a model box.
                    if (region.front == float.MinValue) continue;
                }

                // Canvas pixels per world unit on the tighter axis. For a 1024-pixel canvas, scale
                // 1 and a frame width of 10 this is 102.4, so widthPx becomes min(210, 128) = 128.
                float packed = Mathf.Min(sw / (scale * frame.width), sh / (scale * frame.height));
                float widthPx = Mathf.Min(210f, BaseFactor * packed);
                float heightPx = widthPx;
                // The default texel cap is 1536. A set resolution is clamped to 64..1536 and
                // allows a taller detail target.
                int limit = 1536;
                if (resolution > 0) {
                    heightPx = Mathf.Max(widthPx, DetailFactor * packed);
                    limit = Mathf.Clamp(resolution, 64, 1536);
                }
                // widthRatio is used as world units per texel, so each span is a texel count times
                // it.
                PieceSize.Fit(worldW, worldH, heightPx, limit, true, out int outW, out int outH, out float widthRatio);
                float spanH = outH * widthRatio;
                float spanW = outW * widthRatio;

                int parentLocal = 0;
                // A footprint covering fewer than 24 cells is discarded, and the piece is then not
                // cut to it.
                bool[] foot = cache.Footprint(frame.view, region.part, 4, out parentLocal);
                if (parentLocal < 24) foot = null;

                Color32[] texels = new Color32[outW * outH];
                int visible = 0;

                // Each row writes only its own texels. The shared visible flag is set atomically,
                // and any row with an opaque texel sets it.
                Parallel.For(0, outH, y => {
                    bool any = false;
                    for (int x = 0; x < outW; x++) {
                        // Texel centres map to frame UV around the region centre, across the
                        // fitted spans.
                        float u = bumpU + ((x + 0.5f) / outW - 0.5f) * spanW / frame.width;
                        float v = bumpV + ((y + 0.5f) / outH - 0.5f) * spanH / frame.height;
                        int u0 = (int)(u * GridSize), v0 = (int)(v * GridSize);
                        // An edge texel can fall outside the grid.
                        if (u0 < 0 || v0 < 0 || u0 >= GridSize || v0 >= GridSize) continue;
                        // Texels outside the part's footprint stay transparent.
                        if (foot != null && !foot[v0 * GridSize + u0]) continue;
                        Color32 c = Sample(u, v);
                        texels[y * outW + x] = c;
                        any |= c.a > 0;
                    }
                    if (any) Interlocked.Exchange(ref visible, 1);
                });
                // A piece whose texels are all transparent is dropped.
                if (visible == 0) continue;

                // Pieces cut to a footprint bleed their edge colour into the transparent border.
                if (foot != null) BleedEdges(texels, outW, outH, 8);

                Texture2D cover = PaintKit.NewCanvas(outW, outH);
                cover.SetPixels32(texels);
                cover.Apply();

                // The piece sits 0.02 in front of the region's front, faces against the frame
                // normal and is scaled by its world height.
                pieces.Add(new LiveryPiece {
                    parent = region.part,
                    position = frame.Point(bumpU, bumpV) + frame.normal * (region.front + 0.02f),
                    rotation = Quaternion.LookRotation(-frame.normal, frame.up),
                    scale = spanH,
                    depth = region.front - (studioSurface ? ProjectionBack(region, frame, true) : skinOnly
                            ? region.back
                            : ProjectionBack(region, frame, false)) + (skinOnly ? 0.025f : 0.05f),
                    texture = cover
                });
            }
            return pieces;
        }
    }
}

/*
 * The scene's canvases and what shows them. Raster fills a view's owner, facet and depth buffers
 * from one triangle in managed code, nearest surface winning; BuildOverlay gives each clone one
 * submesh per view whose UVs are that view's canvas, and ShowExcluded tints the triangles the
 * protected surfaces take out. After the clones are built, SeparateStacked finds the surfaces that
 * lie wholly under others in their view, OverlapSeams lets each view's surfaces reach two pixels
 * past their edges so filtering never shows a seam, and ExtendSavedPaint carries saved paint into
 * that margin. The dirty and draft rectangles, the preview upload (ShowRect, FlushAll), the paint
 * read back from the painter's 3D paint layers (LoadExisting), the material ball and the crisp
 * object pictures (SmallLayers) are here too.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace LiveryStudio
{
    public sealed partial class Paint3D : MonoBehaviour
    {
        /// <summary>
        /// Per view, the margin pixels OverlapSeams gave an owner, each followed by the pixel it
        /// copied, in the order they were added; ExtendSavedPaint reads them. Null until a build.
        /// </summary>
        private readonly List<int>[] seamMargin = new List<int>[4];

        /// <summary>
        /// Copies the rows of an inclusive rectangle between two canvases of the given width.
        /// </summary>
        private void CopyRows(Color32[] from, Color32[] to, int width, int x0, int y0, int x1, int y1)
        {
            int length = x1 - x0 + 1;
            if (length <= 0) return;
            for (int y = y0; y <= y1; y++) Array.Copy(from, y * width + x0, to, y * width + x0, length);
        }

        /// <summary>
        /// A flat object in a side view lands only on the surface seen, unless it is set to paint
        /// the covered surfaces behind it too ("Paint covered surfaces").
        /// </summary>
        private bool FrontOnly(PaintObject o, int v)
        {
            return o.wrap == null && v >= 2 && !o.paintBehind;
        }

        /// <summary>
        /// The object drawn on its own, sharper than the canvas: one picture covering the square
        /// round its box in view v at gain times the canvas's detail (at most 4096 pixels a side),
        /// placed by offset and scale as a layer on that view. scratch and scratchMaterials are used
        /// when large enough. The parts the picture lands on are added to onlyParts when it is
        /// given; a picture on one part is anchored to it. Wrapped objects follow their wrap map at
        /// the canvas's own detail, so only flat ones are given here.
        /// </summary>
        private IEnumerable<LiveryPaintLayer> SmallLayers(PaintObject o, float gain, int v, LiveryPainter painter,
            Color32[] scratch, byte[] scratchMaterials, HashSet<int> onlyParts)
        {
            if (!o.visible || o.src == null || o.wrap != null || o.view != v) yield break;
            int x0, y0, x1, y1;
            ObjectRect(o, out x0, out y0, out x1, out y1);
            if (x1 < x0 || y1 < y0) yield break;
            // The square is a share of both the frame's width and height, as layers are placed.
            float share = Mathf.Max((x1 - x0 + 1f) / cw[v], (y1 - y0 + 1f) / ch[v]);
            Vector2 mid = new Vector2((x0 + x1 + 1) * 0.5f / cw[v], (y0 + y1 + 1) * 0.5f / ch[v]);
            Vector2 corner = mid - Vector2.one * (share * 0.5f);
            gain = Mathf.Max(1f, gain);
            gain *= Mathf.Min(1f, 4096f / (share * Mathf.Max(cw[v], ch[v]) * gain));
            int w = Mathf.Max(1, Mathf.CeilToInt(share * cw[v] * gain));
            int h = Mathf.Max(1, Mathf.CeilToInt(share * ch[v] * gain));
            int n = w * h;
            Color32[] pixels = scratch != null && scratch.Length >= n ? scratch : new Color32[n];
            byte[] materials = scratchMaterials != null && scratchMaterials.Length >= n ? scratchMaterials : new byte[n];
            Array.Clear(pixels, 0, n);
            Array.Clear(materials, 0, n);
            // The canvas's owners under the square, at the picture's detail.
            int[] owners = new int[n];
            for (int j = 0; j < h; j++)
            {
                int sy = Mathf.Clamp(Mathf.FloorToInt((corner.y + (j + 0.5f) / h * share) * ch[v]), 0, ch[v] - 1);
                for (int i = 0; i < w; i++)
                {
                    int sx = Mathf.Clamp(Mathf.FloorToInt((corner.x + (i + 0.5f) / w * share) * cw[v]), 0, cw[v] - 1);
                    owners[j * w + i] = owner[v][sy * cw[v] + sx];
                }
            }
            ObjectComposite.Source source = SourceOf(o, v);
            source.CentreX = (o.uv.x - corner.x) / share * w;
            source.CentreY = (o.uv.y - corner.y) / share * h;
            source.PxPerM = PxPerM(v) * gain;
            ObjectComposite.Draw(source, pixels, materials, owners, w, 0, 0, w - 1, h - 1, 1, true);

            var covered = new Dictionary<int, int>();
            bool any = false;
            for (int k = 0; k < n; k++)
            {
                if (pixels[k].a == 0) continue;
                any = true;
                if (owners[k] == 0) continue;
                int count;
                covered.TryGetValue(owners[k], out count);
                covered[owners[k]] = count + 1;
            }
            if (!any) yield break;
            if (onlyParts != null) onlyParts.UnionWith(covered.Keys);

            Texture2D canvas = PaintKit.NewCanvas(w, h);
            if (pixels.Length == n) canvas.SetPixels32(pixels);
            else
            {
                Color32[] exact = new Color32[n];
                Array.Copy(pixels, exact, n);
                canvas.SetPixels32(exact);
            }
            canvas.Apply();
            LiveryFrame f = frames[v];
            var layer = new LiveryPaintLayer
            {
                name = "3D paint objects crisp " + o.name, canvas = canvas, scale = share,
                offset = mid - new Vector2(0.5f, 0.5f), detail = true, frontOnly = FrontOnly(o, v),
                hasFrame = true, frameCentre = f.centre, frameSize = new Vector2(f.width, f.height)
            };
            if (o.mat != 0 && o.mat < mats.Count)
            {
                PaintMat m = mats[o.mat];
                layer.matSpec = m.spec;
                layer.matGloss = m.gloss;
                layer.matMetal = m.metal;
            }
            if (covered.Count == 1)
                foreach (int id in covered.Keys) painter.AnchorObjectLayer(layer, partIndex[id - 1]);
            yield return layer;
        }

        /// <summary>
        /// Uploads a rectangle of view v's composite to its preview texture. When some objects
        /// are shown as crisp pictures, the texture shows the display copy, which leaves those
        /// objects out where an overlay covers the rectangle and otherwise follows the composite.
        /// </summary>
        private void ShowRect(int v, int x0, int y0, int x1, int y1, int step)
        {
            int w = x1 - x0 + 1, h = y1 - y0 + 1;
            if (w <= 0 || h <= 0) return;
            Color32[] pixels = cx[v];
            if (shownPx[v] != null)
            {
                if (Overlays(v, x0, y0, x1, y1))
                    Compose(v, shownPx[v], shownMi[v], x0, y0, x1, y1, step, crispShown[v]);
                else
                    CopyRows(cx[v], shownPx[v], cw[v], x0, y0, x1, y1);
                pixels = shownPx[v];
            }
            Upload(preview[v], pixels, v, x0, y0, w, h);
        }

        /// <summary>
        /// No view holds a draft, and drags start again at full detail.
        /// </summary>
        private void ResetDraft()
        {
            for (int v = 0; v < 4; v++) ClearDraft(v);
            dragStep = 1;
        }

        private void ClearDraft(int v)
        {
            draft[v] = false;
            draftX0[v] = draftY0[v] = int.MaxValue;
            draftX1[v] = draftY1[v] = -1;
        }

        /// <summary>
        /// Nothing is marked in view v: the rectangle is empty, minimums above maximums.
        /// </summary>
        private void ResetDirty(int v)
        {
            dx0[v] = dy0[v] = int.MaxValue;
            dx1[v] = dy1[v] = -1;
        }

        /// <summary>
        /// Brings the painter's 3D paint layers into the first layer when no paint sheets were
        /// stored, which is how a livery in its starting state (one plain "Paint 1") keeps its
        /// paint. Each layer is laid over in order at the canvas's size, moved to this craft's
        /// frame first when it was drawn on another, with its material. Object layers ("3D paint
        /// objects") are left out: the objects come back as objects.
        /// </summary>
        private void LoadExisting(LiveryPainter p)
        {
            int loaded = 0;
            for (int v = 0; v < 4; v++)
            {
                LiveryFrame f = frames[v];
                bool any = false;
                foreach (LiveryPaintLayer layer in p.PaintLayersOf(v))
                {
                    if (!layer.visible || layer.canvas == null
                        || layer.name.StartsWith("3D paint objects", StringComparison.Ordinal)) continue;
                    Texture2D picture = layer.canvas;
                    bool moved = layer.hasFrame && ((f.centre - layer.frameCentre).sqrMagnitude >= 1e-06f
                        || Mathf.Abs(f.width - layer.frameSize.x) >= 0.003f || Mathf.Abs(f.height - layer.frameSize.y) >= 0.003f);
                    if (moved && layer.frameSize.x > 0.01f && layer.frameSize.y > 0.01f)
                        picture = LiveryRemap.Resample(layer.canvas, layer.frameCentre, layer.frameSize, f, cw[v], ch[v]);
                    var placed = new LiveryPaintLayer
                    {
                        canvas = picture, scale = layer.scale, offset = layer.offset, rotation = layer.rotation,
                        mirror = layer.mirror, opacity = layer.opacity
                    };
                    Texture2D drawn = LiveryComposite.Render(new[] { placed }, cw[v], ch[v]);
                    Color32[] pixels = drawn.GetPixels32();
                    Destroy(drawn);
                    if (picture != layer.canvas) Destroy(picture);
                    byte material = layer.HasMaterial ? MaterialIndex(layer.matSpec, layer.matGloss, layer.matMetal, true) : (byte)0;
                    byte[] materials = new byte[pixels.Length];
                    if (material != 0)
                        for (int i = 0; i < pixels.Length; i++) if (pixels[i].a != 0) materials[i] = material;
                    LayOver(px[v], mi[v], pixels, materials, cw[v], 0, 0, cw[v] - 1, ch[v] - 1);
                    any = true;
                    loaded++;
                }
                if (any) MarkAll(v);
            }
            if (loaded > 0) Debug.Log("[Paint3D] " + loaded + " 3D paint layers read into " + active.name);
        }

        /// <summary>
        /// The see-through specular shader the paint skins use: they set _SpecColor and _Shininess
        /// and sit in the transparent queue.
        /// </summary>
        private Shader PreviewShader()
        {
            return Shader.Find("KSP/Alpha/Translucent Specular") ?? Shader.Find("Legacy Shaders/Transparent/Specular");
        }

        /// <summary>
        /// With separateStacked, finds each paintable triangle that covers pixels of its view but is
        /// seen at none of them, because another surface lies over it. Such triangles are marked in
        /// clone.stacked, leave the preview overlay, and get a stacked-hide rule for their part and
        /// view, so Apply gives them no copy of the paint above. Without it, every rule and mark
        /// from before is dropped and covered surfaces share the paint above.
        /// </summary>
        private void SeparateStacked()
        {
            LiveryPainter painter = LiveryPainter.Instance;
            painter.StackedHide.Clear();
            foreach (Clone clone in cloneOrder) clone.stacked = null;
            if (!separateStacked) return;
            int stackedTris = 0;
            foreach (Clone clone in cloneOrder)
            {
                if (!clone.paintable || clone.triView == null) continue;
                int[] tris = clone.mesh.triangles;
                Vector3[] verts = clone.mesh.vertices;
                Matrix4x4 world = clone.world;
                bool[][] stacked = null;
                for (int t = 0; t < clone.triView.Length; t++)
                {
                    int v = clone.triView[t];
                    if (v < 0) continue;
                    bool seen;
                    int covered = CoverPixels(v, frames[v], world.MultiplyPoint3x4(verts[tris[t * 3]]),
                        world.MultiplyPoint3x4(verts[tris[t * 3 + 1]]), world.MultiplyPoint3x4(verts[tris[t * 3 + 2]]),
                        clone.partId, 0, false, out seen);
                    if (covered == 0 || seen) continue;
                    if (stacked == null) stacked = new bool[4][];
                    if (stacked[v] == null) stacked[v] = new bool[clone.triView.Length];
                    stacked[v][t] = true;
                    stackedTris++;
                }
                if (stacked == null) continue;
                clone.stacked = stacked;
                // The same list rule PaintKit.HideRule reads: instance key, vertex count, survey.
                string instance = PaintKit.InstanceKey(clone.part, clone.meshName, 0u);
                for (int v = 0; v < 4; v++)
                {
                    if (stacked[v] == null) continue;
                    string rule = instance + "~" + clone.mesh.vertexCount + "~" + KeepOffData.Write(stacked[v]);
                    string key = LiveryPainter.StackedKey(clone.part, v);
                    string before;
                    painter.StackedHide[key] = painter.StackedHide.TryGetValue(key, out before) ? before + ";" + rule : rule;
                }
                BuildOverlay(clone);
            }
            Debug.Log("[Paint3D] " + stackedTris + " triangles lie under other surfaces and take their own paint");
        }

        /// <summary>
        /// Lets every view's surfaces reach two pixels past their edges: an unowned pixel next to
        /// an owned one takes that pixel's owner, depth and facing, one ring at a time. Filtering
        /// at the edge of a view's part of the craft then reads paint, not the empty canvas, and
        /// the margins are kept for ExtendSavedPaint.
        /// </summary>
        private void OverlapSeams()
        {
            int added = 0;
            for (int v = 0; v < 4; v++)
            {
                int w = cw[v], h = ch[v];
                int[] own = owner[v];
                var margin = new List<int>();
                var ring = new List<int>();
                for (int pass = 0; pass < 2; pass++)
                {
                    ring.Clear();
                    for (int y = 0; y < h; y++)
                        for (int x = 0; x < w; x++)
                        {
                            int i = y * w + x;
                            if (own[i] != 0) continue;
                            int from = OwnedNeighbour(own, w, h, x, y);
                            if (from < 0) continue;
                            ring.Add(i);
                            ring.Add(from);
                        }
                    // A ring is found whole before it is written, so it only grows one pixel.
                    for (int k = 0; k < ring.Count; k += 2)
                    {
                        int i = ring[k], from = ring[k + 1];
                        own[i] = own[from];
                        depth[v][i] = depth[v][from];
                        facet[v][i] = facet[v][from];
                    }
                    margin.AddRange(ring);
                }
                seamMargin[v] = margin;
                added += margin.Count / 2;
            }
            Debug.Log("[Paint3D] " + added + " margin pixels round the views' surfaces");
        }

        /// <summary>
        /// An owned pixel beside (x, y), the four sides first and then the corners, or -1.
        /// </summary>
        private static int OwnedNeighbour(int[] own, int w, int h, int x, int y)
        {
            if (x > 0 && own[y * w + x - 1] != 0) return y * w + x - 1;
            if (x < w - 1 && own[y * w + x + 1] != 0) return y * w + x + 1;
            if (y > 0 && own[(y - 1) * w + x] != 0) return (y - 1) * w + x;
            if (y < h - 1 && own[(y + 1) * w + x] != 0) return (y + 1) * w + x;
            for (int dy = -1; dy <= 1; dy += 2)
                for (int dx = -1; dx <= 1; dx += 2)
                {
                    int nx = x + dx, ny = y + dy;
                    if (nx >= 0 && ny >= 0 && nx < w && ny < h && own[ny * w + nx] != 0) return ny * w + nx;
                }
            return -1;
        }

        /// <summary>
        /// Carries the saved paint of every layer into the margin pixels OverlapSeams added: a
        /// clear margin pixel takes the paint and material of the pixel it copied, ring by ring,
        /// so paint made before the margin existed reaches past the seam too.
        /// </summary>
        private void ExtendSavedPaint()
        {
            for (int v = 0; v < 4; v++)
            {
                List<int> margin = seamMargin[v];
                if (margin == null || margin.Count == 0) continue;
                bool changed = false;
                foreach (Sheet sheet in sheets)
                {
                    Color32[] pixels = PixelsOf(sheet, v);
                    byte[] materials = MaterialsOf(sheet, v);
                    if (pixels == null || materials == null) continue;
                    for (int k = 0; k < margin.Count; k += 2)
                    {
                        int i = margin[k], from = margin[k + 1];
                        if (pixels[i].a != 0 || pixels[from].a == 0) continue;
                        pixels[i] = pixels[from];
                        materials[i] = materials[from];
                        changed = true;
                    }
                }
                if (changed) MarkAll(v);
            }
        }

        /// <summary>
        /// The material panel's ball: a sphere at BallPosition, far enough from the clones that
        /// neither camera sees the other's subject, filmed into ballRt by its own camera. Before
        /// each of its renders the ball takes the current colour and material.
        /// </summary>
        private void BuildBall()
        {
            var ball = new GameObject("Paint3DBall") { layer = CloneLayer };
            objects.Add(ball);
            ball.transform.position = BallPosition;
            ball.AddComponent<MeshFilter>().sharedMesh = SphereMesh(0.5f, 24, 16);
            var look = new Material(Shader.Find("KSP/Specular"));
            var ballRenderer = ball.AddComponent<MeshRenderer>();
            ballRenderer.sharedMaterial = look;
            ballRenderer.shadowCastingMode = ShadowCastingMode.Off;
            ballRenderer.receiveShadows = false;

            var camObj = new GameObject("Paint3DBallCamera") { layer = CloneLayer };
            objects.Add(camObj);
            camObj.transform.position = BallPosition - Vector3.forward * 2.4f;
            camObj.transform.rotation = Quaternion.LookRotation(Vector3.forward, Vector3.up);
            var ballCam = camObj.AddComponent<Camera>();
            ballCam.cullingMask = 1 << CloneLayer;
            ballCam.clearFlags = CameraClearFlags.SolidColor;
            ballCam.backgroundColor = new Color(0.16f, 0.19f, 0.24f);
            ballCam.fieldOfView = 30f;
            ballCam.nearClipPlane = 0.1f;
            // Ten metres reach the ball and stop far short of the clones.
            ballCam.farClipPlane = 10f;
            ballCam.allowHDR = false;
            ballRt = new RenderTexture(128, 128, 24);
            ballCam.targetTexture = ballRt;

            Camera.CameraCallback tint = null;
            tint = c =>
            {
                // The hook goes with the studio.
                if (this == null) { Camera.onPreCull -= tint; return; }
                if (c != ballCam) return;
                look.color = color;
                PaintKit.ApplyPaintMaterial(look, spec, gloss, metal, color);
            };
            Camera.onPreCull += tint;
        }

        /// <summary>
        /// A UV sphere of the given radius, with normals, around its origin.
        /// </summary>
        private static Mesh SphereMesh(float radius, int around, int down)
        {
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            for (int j = 0; j <= down; j++)
            {
                float polar = Mathf.PI * j / down;
                for (int i = 0; i <= around; i++)
                {
                    float azimuth = 2f * Mathf.PI * i / around;
                    var n = new Vector3(Mathf.Sin(polar) * Mathf.Cos(azimuth), Mathf.Cos(polar), Mathf.Sin(polar) * Mathf.Sin(azimuth));
                    verts.Add(n * radius);
                    normals.Add(n);
                    uvs.Add(new Vector2((float)i / around, 1f - (float)j / down));
                }
            }
            var tris = new List<int>();
            for (int j = 0; j < down; j++)
                for (int i = 0; i < around; i++)
                {
                    int a = j * (around + 1) + i, b = a + around + 1;
                    tris.Add(a); tris.Add(a + 1); tris.Add(b);
                    tris.Add(a + 1); tris.Add(b + 1); tris.Add(b);
                }
            var mesh = new Mesh();
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Recomposes the whole of view v and uploads it, dropping any mark or draft it held.
        /// </summary>
        private void FlushAll(int v)
        {
            ClearDraft(v);
            ResetDirty(v);
            RecompositeRect(v, 0, 0, cw[v] - 1, ch[v] - 1, 1);
            ShowRect(v, 0, 0, cw[v] - 1, ch[v] - 1, 1);
            UpdatePartPictures(v, 0, 0, cw[v] - 1, ch[v] - 1, 1);
        }

        /// <summary>
        /// Draws one triangle of a part into view's buffers: every pixel whose centre it covers
        /// and where it lies nearer the viewer than what is there takes the part's id as owner,
        /// the triangle's depth there, and its facing (the flat normal turned toward the view,
        /// packed as SurfaceFill reads it).
        /// </summary>
        private void Raster(int view, LiveryFrame f, Vector3 a, Vector3 b, Vector3 c, int partId)
        {
            Vector3 flat = Vector3.Cross(b - a, c - a).normalized;
            if (Vector3.Dot(flat, f.normal) < 0f) flat = -flat;
            bool seen;
            CoverPixels(view, f, a, b, c, partId, SurfaceFill.Pack(flat), true, out seen);
        }

        /// <summary>
        /// Walks the pixels whose centres a triangle covers in a view and returns how many. With
        /// write, each pixel where the triangle is nearer than the depth buffer takes it; without,
        /// seen tells whether the triangle shows at any of them: the pixel's owner is the part and
        /// its depth within DepthSlack of the triangle's. The walk without write stops at the first
        /// pixel where it shows, so the count is then only of the pixels walked so far.
        /// </summary>
        private int CoverPixels(int view, LiveryFrame f, Vector3 a, Vector3 b, Vector3 c, int partId, int facing, bool write, out bool seen)
        {
            seen = false;
            int w = cw[view], h = ch[view];
            // Pixel centres sit at whole numbers: pixel x covers u from x / w to (x + 1) / w.
            Vector2 pa = UV(f, a), pb = UV(f, b), pc = UV(f, c);
            float ax = pa.x * w - 0.5f, ay = pa.y * h - 0.5f;
            float bx = pb.x * w - 0.5f, by = pb.y * h - 0.5f;
            float cx0 = pc.x * w - 0.5f, cy0 = pc.y * h - 0.5f;
            float area = (bx - ax) * (cy0 - ay) - (by - ay) * (cx0 - ax);
            // Seen edge on, a triangle covers nothing.
            if (Mathf.Abs(area) < 1e-9f) return 0;
            float za = Depth(f, a), zb = Depth(f, b), zc = Depth(f, c);
            int minX = Mathf.Max(0, Mathf.CeilToInt(Mathf.Min(ax, bx, cx0)));
            int maxX = Mathf.Min(w - 1, Mathf.FloorToInt(Mathf.Max(ax, bx, cx0)));
            int minY = Mathf.Max(0, Mathf.CeilToInt(Mathf.Min(ay, by, cy0)));
            int maxY = Mathf.Min(h - 1, Mathf.FloorToInt(Mathf.Max(ay, by, cy0)));
            float inverse = 1f / area;
            // A shared edge is covered from both sides; the depth test settles it.
            const float Edge = -1e-5f;
            float slack = write ? 0f : DepthSlack(view);
            int[] own = owner[view];
            float[] deep = depth[view];
            int[] faces = facet[view];
            int covered = 0;
            for (int y = minY; y <= maxY; y++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    float wa = ((bx - x) * (cy0 - y) - (by - y) * (cx0 - x)) * inverse;
                    float wb = ((cx0 - x) * (ay - y) - (cy0 - y) * (ax - x)) * inverse;
                    float wc = 1f - wa - wb;
                    if (wa < Edge || wb < Edge || wc < Edge) continue;
                    covered++;
                    float d = wa * za + wb * zb + wc * zc;
                    int i = y * w + x;
                    if (!write)
                    {
                        if (own[i] == partId && Mathf.Abs(deep[i] - d) <= slack)
                        {
                            seen = true;
                            return covered;
                        }
                        continue;
                    }
                    if (d <= deep[i]) continue;
                    deep[i] = d;
                    own[i] = partId;
                    faces[i] = facing;
                }
            }
            return covered;
        }

        /// <summary>
        /// The clone's overlay: one submesh per view holding the triangles given that view, with
        /// each vertex's UV on that view's canvas. A vertex used in two views is written once for
        /// each. Triangles without a view, and those lying under others when stacked surfaces are
        /// separated, are left out. Vertices are in the mesh's own space, as the overlay sits on
        /// the clone.
        /// </summary>
        private void BuildOverlay(Clone c)
        {
            Mesh mesh = c.mesh;
            int[] tris = mesh.triangles;
            Vector3[] verts = mesh.vertices;
            Vector3[] normals = mesh.normals;
            bool hasNormals = normals != null && normals.Length == verts.Length;
            var outVerts = new List<Vector3>();
            var outNormals = new List<Vector3>();
            var outUvs = new List<Vector2>();
            var indices = new List<int>[4];
            var made = new int[4][];
            for (int v = 0; v < 4; v++) indices[v] = new List<int>();
            for (int t = 0; t < c.triView.Length; t++)
            {
                int v = c.triView[t];
                if (v < 0) continue;
                if (c.stacked != null && c.stacked[v] != null && c.stacked[v][t]) continue;
                if (made[v] == null)
                {
                    made[v] = new int[verts.Length];
                    for (int i = 0; i < made[v].Length; i++) made[v][i] = -1;
                }
                for (int k = 0; k < 3; k++)
                {
                    int i = tris[t * 3 + k];
                    if (made[v][i] < 0)
                    {
                        made[v][i] = outVerts.Count;
                        outVerts.Add(verts[i]);
                        if (hasNormals) outNormals.Add(normals[i]);
                        outUvs.Add(UV(frames[v], c.world.MultiplyPoint3x4(verts[i])));
                    }
                    indices[v].Add(made[v][i]);
                }
            }
            Mesh overlay = c.overlay;
            overlay.Clear();
            overlay.indexFormat = IndexFormat.UInt32;
            overlay.SetVertices(outVerts);
            if (hasNormals) overlay.SetNormals(outNormals);
            overlay.SetUVs(0, outUvs);
            overlay.subMeshCount = 4;
            for (int v = 0; v < 4; v++) overlay.SetTriangles(indices[v], v);
            overlay.RecalculateBounds();
        }

        /// <summary>
        /// Tints the triangles that protection takes out of a paintable mesh, so a masked surface
        /// shows as masked rather than as bare: a child of the clone holding just those triangles,
        /// drawn red and see-through over the clone. Without any, an earlier tint is removed. A
        /// canopy is kept out for its glass and shows as it is.
        /// </summary>
        private void ShowExcluded(Clone c, List<int> l)
        {
            if (c.excluded != null)
            {
                // A rebuild of the views replaces the tint; its mesh and material go with it.
                MeshFilter tinted = c.excluded.GetComponent<MeshFilter>();
                if (tinted != null && tinted.sharedMesh != null) Destroy(tinted.sharedMesh);
                if (c.excluded.sharedMaterial != null) Destroy(c.excluded.sharedMaterial);
                Destroy(c.excluded.gameObject);
                c.excluded = null;
            }
            if (l.Count == 0 || c.canopy) return;
            int[] tris = c.mesh.triangles;
            var picked = new int[l.Count * 3];
            for (int k = 0; k < l.Count; k++)
                for (int j = 0; j < 3; j++) picked[k * 3 + j] = tris[l[k] * 3 + j];
            var mesh = new Mesh { indexFormat = IndexFormat.UInt32 };
            mesh.vertices = c.mesh.vertices;
            Vector3[] normals = c.mesh.normals;
            if (normals != null && normals.Length == mesh.vertexCount) mesh.normals = normals;
            mesh.SetTriangles(picked, 0);
            mesh.RecalculateBounds();

            var shown = new GameObject("excluded") { layer = CloneLayer };
            shown.transform.SetParent(c.tf, false);
            shown.AddComponent<MeshFilter>().sharedMesh = mesh;
            var tint = new Material(PreviewShader()) { mainTexture = Texture2D.whiteTexture, renderQueue = 3000 };
            tint.color = new Color(1f, 0.2f, 0.2f, 0.35f);
            var tintRenderer = shown.AddComponent<MeshRenderer>();
            tintRenderer.sharedMaterial = tint;
            tintRenderer.shadowCastingMode = ShadowCastingMode.Off;
            tintRenderer.receiveShadows = false;
            c.excluded = tintRenderer;
        }
    }
}

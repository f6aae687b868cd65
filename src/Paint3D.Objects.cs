/*
 * Makes and places the pixels of the studio's paint objects. RenderText lays text out with a
 * TrueType font, from the Fonts folder or from the computer's own font files; RenderShape, beside
 * it, fills outlines through ShapePoints, Convert and FillCoverage, and both draw their outline
 * bands from DistanceToTrue. ReadPictureFile and LoadImageBytes read pictures: PNG and JPEG through
 * the engine's decoder, BMP, TGA and GIF through ImageFile, each shrunk to MaxPicture a side.
 * A wrapped object lives in the coordinates of a wrap map: WrappedPick turns coordinates into a
 * pick on the surface, ShellThere checks that a shell goes on round, WrappedRectangle bounds an
 * object in a view and RasterWrappedImage paints it texel by texel by reading each texel's own
 * point back into the map. DrawWrappedOutline and DrawWrappedCopies outline wrapped objects and
 * their symmetry copies on screen. RaycastMirror finds where a point's mirror image lands, and
 * FromDragCache keeps each view's laid sheets while an object is dragged, so a move lays only the
 * objects again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LiveryStudio
{
    public sealed partial class Paint3D : MonoBehaviour
    {
        /// <summary>
        /// The longest side a picture keeps once read: larger ones are shrunk by whole steps,
        /// the size ImageFile's refusal asks people to stay within.
        /// </summary>
        private const int MaxPicture = 4096;
        /// <summary>
        /// Text objects are set at 120 px unless changed, and their spacing and outline width are
        /// given at that resolution, so a sharper resolution adds detail without changing the look.
        /// </summary>
        private const float TextBasePx = 120f;
        /// <summary>
        /// Where a font that can't be found is drawn instead: Arial, or the sans serif most like
        /// it that the computer has.
        /// </summary>
        private static readonly string[] SubstituteFonts = { "Arial", "Liberation Sans", "Arimo", "Helvetica", "DejaVu Sans", "Noto Sans" };
        /// <summary>
        /// The computer's own font files, listed once, and the full font name each file holds,
        /// read once the first time a name is not found by its file name.
        /// </summary>
        private static List<string> systemFontPaths;
        private static Dictionary<string, string> systemFontFiles;
        /// <summary>
        /// Fonts already looked up by name, null for a name the computer doesn't have.
        /// </summary>
        private static readonly Dictionary<string, TrueTypeFont> systemFonts = new Dictionary<string, TrueTypeFont>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The laid sheets of one view, with what they were laid from: the last undo step, the
        /// base pixels, the active layer's pixels and the layer list's order and visibility.
        /// </summary>
        private sealed class DragCache
        {
            public Color32[] Px;
            public byte[] Mi;
            public Step Last;
            public Color32[] Under, Active;
            public int Sheets;
        }
        private readonly DragCache[] dragCache = new DragCache[4];
        /// <summary>
        /// The world points WrappedRectangle last placed for a wrapped object, and the object's
        /// state they were placed for, so the four views of one MarkObject place them once.
        /// </summary>
        private object wrapSampleKey;
        private Vector3[] wrapSamples;
        private bool[] wrapSampled;

        // --- symmetry ------------------------------------------------------------------------

        /// <summary>
        /// Reflects the point and its normal through the owner's stored plane, or through the
        /// session mirror when there is no owner, and casts back along the reflected normal from
        /// 0.3 outside. The hit counts only within 0.25 of the reflected point (0.0625 squared),
        /// so a surface that merely lies behind it is no mirror spot.
        /// </summary>
        private bool RaycastMirror(Pick p, out Pick mirrored, PaintObject o)
        {
            Vector3 direction = o == null ? MirrorNormal : GroupDirection(o);
            Vector3 world = MirrorPoint(p.point, o);
            Vector3 normal = Symmetry.Reflect(p.normal, direction);
            if (!Raycast(new Ray(world + normal * 0.3f + Shift, -normal), out mirrored))
                return false;
            return (mirrored.point - world).sqrMagnitude < 0.0625f;
        }

        /// <summary>
        /// The tools that work on objects: Select, and Image, Text and Shape, which place them.
        /// Stamp paints pixels and FreeShape builds its outline first, so neither counts.
        /// </summary>
        private static bool IsObjectTool(Tool t)
        {
            return t == Tool.Select || t == Tool.Image || t == Tool.Text || t == Tool.Shape;
        }

        // --- rendering -----------------------------------------------------------------------

        /// <summary>
        /// Renders the text in its font at fontPx and, with an outline over 0.1 px, a band of
        /// outlineW around the letters, with the letters laid over it. Like RenderShape, a failure
        /// is reported through objectStatus and leaves the old pixels untouched.
        /// </summary>
        private bool RenderText(PaintObject o)
        {
            try
            {
                TrueTypeFont font = TextFont(o.font);
                if (font == null)
                {
                    objectStatus = "Text could not be drawn: no font was found. Import a .ttf font file.";
                    return false;
                }
                float scale = o.fontPx / TextBasePx;
                float ring = o.outlineW * scale;
                string[] lines = (o.text ?? "").Replace("\r", "").Split('\n');
                int w, h;
                // The padding leaves room for the outline outside the letters.
                float[] cov = font.Text(lines, o.fontPx, o.spacing * scale, o.lineSpacing, o.align,
                    Mathf.Ceil(Mathf.Max(0f, ring)) + 2f, o.bold, o.italic, out w, out h);
                float[] band = null;
                if (ring > 0.1f)
                {
                    bool[] inside = new bool[w * h];
                    for (int i = 0; i < inside.Length; i++)
                        inside[i] = cov[i] > 0.5f;
                    // The band spreads outward from the letters: 1 inside and up to the width, then
                    // fading over one pixel.
                    float[] dist = DistanceToTrue(inside, w, h);
                    band = new float[w * h];
                    for (int i = 0; i < band.Length; i++)
                        band[i] = Mathf.Clamp01(ring - dist[i] + 0.5f);
                }
                Color32[] d = new Color32[w * h];
                Color fill = o.textColor;
                Color oc = o.outlineColor;
                for (int q = 0; q < h; q++)
                    for (int r = 0; r < w; r++)
                    {
                        int i = q * w + r;
                        float fa = Mathf.Clamp01(cov[i]) * fill.a;
                        float oa = band != null ? band[i] * oc.a : 0f;
                        // Letters over outline, source-over.
                        float a = fa + oa * (1f - fa);
                        if (a <= 0f) continue;
                        float cr = (fill.r * fa + oc.r * oa * (1f - fa)) / a;
                        float cg = (fill.g * fa + oc.g * oa * (1f - fa)) / a;
                        float cb = (fill.b * fa + oc.b * oa * (1f - fa)) / a;
                        // The mask's first row is the top, which is the block's last row.
                        d[(h - 1 - q) * w + r] = new Color32((byte)(cr * 255f + 0.5f), (byte)(cg * 255f + 0.5f),
                                                             (byte)(cb * 255f + 0.5f), (byte)(a * 255f + 0.5f));
                    }
                o.src = d;
                o.sw = w;
                o.sh = h;
                return true;
            }
            catch (Exception e)
            {
                objectStatus = "Text could not be drawn: " + e.Message;
                Debug.LogWarning("[Paint3D] text: " + e);
                return false;
            }
        }

        /// <summary>
        /// The font a text object is drawn in. Keys with FilePrefix come from the Fonts folder and
        /// other names from the computer's font files. A font that can't be found is replaced by
        /// Arial or a similar one, then by any font at hand.
        /// </summary>
        private static TrueTypeFont TextFont(string face)
        {
            FileFont file;
            if (face != null && face.StartsWith(FilePrefix) && FileFonts.TryGetValue(face, out file))
                return file.Font;
            TrueTypeFont found = face != null && !face.StartsWith(FilePrefix) ? SystemFont(face) : null;
            foreach (string similar in SubstituteFonts)
                if (found == null) found = SystemFont(similar);
            foreach (FileFont any in FileFonts.Values)
                if (found == null) found = any.Font;
            if (found == null)
                foreach (string path in SystemFontPaths())
                    if ((found = ReadFont(path)) != null) break;
            return found;
        }

        /// <summary>
        /// A computer font by its full name ("Arial", "Arial Black"). A file named after the font
        /// is tried first; otherwise every font file is read once for its name. A name that only
        /// starts a font's name, followed by a space, takes the shortest such font.
        /// </summary>
        private static TrueTypeFont SystemFont(string name)
        {
            TrueTypeFont font;
            if (systemFonts.TryGetValue(name, out font)) return font;
            string compact = name.Replace(" ", "");
            foreach (string path in SystemFontPaths())
            {
                if (!string.Equals(Path.GetFileNameWithoutExtension(path), compact, StringComparison.OrdinalIgnoreCase)) continue;
                TrueTypeFont named = ReadFont(path);
                if (named != null && string.Equals(named.Name, name, StringComparison.OrdinalIgnoreCase)) { font = named; break; }
            }
            if (font == null)
            {
                string file, best = null;
                if (!SystemFontIndex().TryGetValue(name, out file))
                {
                    foreach (KeyValuePair<string, string> entry in SystemFontIndex())
                        if (entry.Key.StartsWith(name + " ", StringComparison.OrdinalIgnoreCase) && (best == null || entry.Key.Length < best.Length))
                        {
                            best = entry.Key;
                            file = entry.Value;
                        }
                }
                if (file != null) font = ReadFont(file);
            }
            return systemFonts[name] = font;
        }

        /// <summary>Every .ttf and .otf file in the computer's font folders, listed once.</summary>
        private static List<string> SystemFontPaths()
        {
            if (systemFontPaths != null) return systemFontPaths;
            systemFontPaths = new List<string>();
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var folders = new List<string> { Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
                "/Library/Fonts", "/System/Library/Fonts", "/usr/share/fonts", "/usr/local/share/fonts" };
            if (!string.IsNullOrEmpty(local)) folders.Add(Path.Combine(local, "Microsoft/Windows/Fonts"));
            if (!string.IsNullOrEmpty(home))
            {
                folders.Add(Path.Combine(home, "Library/Fonts"));
                folders.Add(Path.Combine(home, ".fonts"));
                folders.Add(Path.Combine(home, ".local/share/fonts"));
            }
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string folder in folders)
            {
                try
                {
                    if (string.IsNullOrEmpty(folder) || !seen.Add(Path.GetFullPath(folder)) || !Directory.Exists(folder)) continue;
                    foreach (string path in Directory.GetFiles(folder, "*.*", SearchOption.AllDirectories))
                        if (FontFile(path)) systemFontPaths.Add(path);
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[Studio] fonts in " + folder + ": " + e.Message);
                }
            }
            return systemFontPaths;
        }

        /// <summary>
        /// Full font name to file for every computer font that loads; when two files hold the same
        /// name, the first one listed keeps it.
        /// </summary>
        private static Dictionary<string, string> SystemFontIndex()
        {
            if (systemFontFiles != null) return systemFontFiles;
            systemFontFiles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string path in SystemFontPaths())
            {
                TrueTypeFont font = ReadFont(path);
                if (font != null && !systemFontFiles.ContainsKey(font.Name)) systemFontFiles[font.Name] = path;
            }
            Debug.Log("[Studio] " + systemFontFiles.Count + " computer fonts found for text");
            return systemFontFiles;
        }

        /// <summary>
        /// Null for a file over 30,000,000 bytes, the limit ImportFont keeps, for one that can't be
        /// read, and for one that isn't TrueType.
        /// </summary>
        private static TrueTypeFont ReadFont(string path)
        {
            try { return new FileInfo(path).Length > 30000000L ? null : TrueTypeFont.Load(File.ReadAllBytes(path)); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Coverage of a polygon in page coordinates (y down, 0 to s) on an s by s grid whose first
        /// row is the top: each cell holds the part of it inside, by the nonzero winding rule, so a
        /// ring's inner circle, traced the other way round, stays empty.
        /// </summary>
        private float[] FillCoverage(P2[] pts, int s)
        {
            return TrueTypeFont.Fill(new List<P2[]> { pts }, s, s);
        }

        /// <summary>The outline of preset shape number shape inside a square of side s.</summary>
        private P2[] ShapePoints(int shape, int s)
        {
            return ShapeGeometry.Points(shape, s);
        }

        /// <summary>
        /// A free outline from FreeShape.Picture as a polygon for FillCoverage. Both use the same
        /// page coordinates, so the corners carry over one for one; a corner dragged onto the one
        /// before it is dropped, since it adds no edge.
        /// </summary>
        private P2[] Convert(P2[] pts)
        {
            var polygon = new List<P2>(pts.Length);
            foreach (P2 p in pts)
                if (polygon.Count == 0 || p.x != polygon[polygon.Count - 1].x || p.y != polygon[polygon.Count - 1].y)
                    polygon.Add(p);
            return polygon.ToArray();
        }

        /// <summary>
        /// The exact distance from every cell to the nearest true cell, in cells: 0 on a true cell,
        /// 1 beside one, about 1.41 diagonally. With no true cell at all every distance is
        /// enormous. The squared distances are found a column at a time and then a row at a time
        /// from the lower envelope of parabolas over each line.
        /// </summary>
        private float[] DistanceToTrue(bool[] edge, int w, int h)
        {
            const double Far = 1e20;
            double[] grid = new double[w * h];
            for (int i = 0; i < grid.Length; i++)
                grid[i] = edge[i] ? 0.0 : Far;
            int n = Math.Max(w, h);
            double[] line = new double[n], result = new double[n], bounds = new double[n + 1];
            int[] apex = new int[n];
            for (int x = 0; x < w; x++)
            {
                for (int y = 0; y < h; y++) line[y] = grid[y * w + x];
                Envelope(line, h, result, apex, bounds);
                for (int y = 0; y < h; y++) grid[y * w + x] = result[y];
            }
            float[] dist = new float[w * h];
            for (int y = 0; y < h; y++)
            {
                Array.Copy(grid, y * w, line, 0, w);
                Envelope(line, w, result, apex, bounds);
                for (int x = 0; x < w; x++) dist[y * w + x] = (float)Math.Sqrt(result[x]);
            }
            return dist;
        }

        /// <summary>
        /// One line of the distance transform: result[q] is the least (q - p)² + f[p] over every p.
        /// apex and bounds hold the parabolas of the lower envelope and where each takes over.
        /// </summary>
        private static void Envelope(double[] f, int n, double[] result, int[] apex, double[] bounds)
        {
            int k = 0;
            apex[0] = 0;
            bounds[0] = double.NegativeInfinity;
            bounds[1] = double.PositiveInfinity;
            for (int q = 1; q < n; q++)
            {
                double s = ((f[q] + (double)q * q) - (f[apex[k]] + (double)apex[k] * apex[k])) / (2.0 * q - 2.0 * apex[k]);
                while (s <= bounds[k])
                {
                    k--;
                    s = ((f[q] + (double)q * q) - (f[apex[k]] + (double)apex[k] * apex[k])) / (2.0 * q - 2.0 * apex[k]);
                }
                k++;
                apex[k] = q;
                bounds[k] = s;
                bounds[k + 1] = double.PositiveInfinity;
            }
            k = 0;
            for (int q = 0; q < n; q++)
            {
                while (bounds[k + 1] < q) k++;
                double d = q - apex[k];
                result[q] = d * d + f[apex[k]];
            }
        }

        // --- pictures ------------------------------------------------------------------------

        /// <summary>
        /// Reads a picture file. problem says what is wrong, in words for the panel, when it
        /// returns false.
        /// </summary>
        private static bool ReadPictureFile(string file, out Color32[] px, out int w, out int h, out string problem)
        {
            px = null;
            w = h = 0;
            byte[] data;
            try { data = File.ReadAllBytes(file); }
            catch (Exception e)
            {
                problem = "The file can't be read: " + e.Message;
                return false;
            }
            return ReadPicture(data, Path.GetFileName(file), out px, out w, out h, out problem);
        }

        /// <summary>
        /// Reads picture bytes, the name telling a TGA by its extension. ImageFile.Problem refuses
        /// what can't be used before anything is decoded; PNG and JPEG are decoded by the engine
        /// and BMP, TGA and GIF by ImageFile.Decode. A picture over MaxPicture a side is shrunk by
        /// ImageFile.Fit. Rows come out bottom-up, as textures keep them.
        /// </summary>
        private static bool ReadPicture(byte[] data, string name, out Color32[] px, out int w, out int h, out string problem)
        {
            px = null;
            w = h = 0;
            ImageFile.Kind kind;
            problem = ImageFile.Problem(data, name, out kind);
            if (problem != null) return false;
            ImageFile.Picture picture;
            if (kind == ImageFile.Kind.Png || kind == ImageFile.Kind.Jpeg)
            {
                if (!LoadImageBytes(data, out px, out w, out h))
                {
                    problem = "The picture is damaged: it can't be decoded.";
                    return false;
                }
                if (Math.Max(w, h) <= MaxPicture) return true;
                byte[] rgba = new byte[px.Length * 4];
                for (int i = 0; i < px.Length; i++)
                {
                    rgba[i * 4] = px[i].r; rgba[i * 4 + 1] = px[i].g; rgba[i * 4 + 2] = px[i].b; rgba[i * 4 + 3] = px[i].a;
                }
                picture = new ImageFile.Picture { Width = w, Height = h, Rgba = rgba };
            }
            else
            {
                try { picture = ImageFile.Decode(data, kind); }
                catch (InvalidDataException e)
                {
                    problem = e.Message;
                    return false;
                }
            }
            picture = ImageFile.Fit(picture, MaxPicture);
            w = picture.Width;
            h = picture.Height;
            px = new Color32[w * h];
            for (int i = 0; i < px.Length; i++)
                px[i] = new Color32(picture.Rgba[i * 4], picture.Rgba[i * 4 + 1], picture.Rgba[i * 4 + 2], picture.Rgba[i * 4 + 3]);
            return true;
        }

        /// <summary>
        /// Decodes PNG or JPEG bytes through a scratch texture, which is destroyed again. False
        /// for no bytes or bytes the engine can't decode.
        /// </summary>
        private static bool LoadImageBytes(byte[] png, out Color32[] px, out int w, out int h)
        {
            px = null;
            w = h = 0;
            if (png == null || png.Length == 0) return false;
            Texture2D scratch = PaintKit.NewCanvas(2, 2);
            try
            {
                if (!PaintKit.LoadPng(scratch, png)) return false;
                px = scratch.GetPixels32();
                w = scratch.width;
                h = scratch.height;
                return true;
            }
            finally
            {
                UnityEngine.Object.Destroy(scratch);
            }
        }

        // --- wrapped objects -----------------------------------------------------------------

        /// <summary>
        /// The surface pick at wrap coordinates x, y: a ray is cast in along the map's outward
        /// direction at that point, from well outside the shell, and then, if something else is in
        /// front, from just outside it. The hit counts only if it maps back to within 0.04 of x and
        /// y, through WrapCoordinates with across. Points past half a turn, or under the wing of an
        /// across map, have no pick here; WrappedObjectPick then looks along the wing.
        /// </summary>
        private bool WrappedPick(ImageWrap wrap, WrapMap map, float x, float y, out Pick pick, bool across)
        {
            pick = default(Pick);
            if (wrap == null || wrap.part == null) return false;
            WrapMap at = map.At(x, y);
            Vector3 origin, outward;
            if (!at.Direction(x, y, out origin, out outward)) return false;
            for (int attempt = 0; attempt < 2; attempt++)
            {
                float reach = attempt == 0 ? at.radius * 2f + 0.5f : at.radius * 1.3f + 0.05f;
                Pick hit;
                float hx, hy;
                if (!Raycast(new Ray(origin + outward * reach + Shift, -outward), out hit) || hit.clone == null
                    || !WrapCoordinates(wrap, across, map, hit, out hx, out hy)
                    || Mathf.Abs(hx - x) > 0.04f || Mathf.Abs(hy - y) > 0.04f) continue;
                pick = hit;
                return true;
            }
            return false;
        }

        /// <summary>
        /// True when a cast in along the map's outward direction at x, y lands on the wrap's own
        /// part within 15 % of the radius from the axis, the same tolerance as the bulge test in
        /// FindImageWrap.
        /// </summary>
        private bool ShellThere(ImageWrap wrap, WrapMap map, float x, float y)
        {
            WrapMap at = map.At(x, y);
            Vector3 origin, outward;
            if (!at.Direction(x, y, out origin, out outward)) return false;
            Pick hit;
            if (!Raycast(new Ray(origin + outward * (at.radius * 2f + 0.5f) + Shift, -outward), out hit)
                || hit.clone == null || hit.clone.part != wrap.part) return false;
            return Mathf.Abs(Vector3.ProjectOnPlane(hit.point - origin, at.axis).magnitude - at.radius) <= at.radius * 0.15f;
        }

        /// <summary>
        /// True for a lifting surface, a part whose name marks a procedural wing, or a part
        /// fixed to one through its parents. seen remembers each part asked about, so a part is
        /// judged once, and one met again on its own way up counts as no wing.
        /// </summary>
        private bool FlyingSurface(int partId, Dictionary<int, bool> seen)
        {
            if (partId <= 0 || partId > partIndex.Count) return false;
            bool known;
            if (seen.TryGetValue(partId, out known)) return known;
            seen[partId] = false;
            Part part = partIndex[partId - 1];
            bool flying = part.FindModuleImplementing<ModuleLiftingSurface>() != null
                || part.partInfo != null && part.partInfo.name.StartsWith("B9.Aero.Wing")
                || part.parent != null && FlyingSurface(partIndex.IndexOf(part.parent) + 1, seen);
            return seen[partId] = flying;
        }

        /// <summary>
        /// The pixel rectangle of view v that a wrapped object can paint, or an empty one (x1
        /// below x0) when none of it lands in the view. A grid over the cropped box is placed on
        /// the shell at the two radii between which the map accepts points (0.77 and 1.27 of the
        /// radius), so every texel the raster can accept lies inside. Across objects reach onto
        /// other parts, so their grid is picked on the surface instead. The rectangle grows by
        /// half the widest gap between neighbouring grid points plus 2 pixels. The grid's world
        /// points are kept for the object's state, so the four views of one MarkObject share them.
        /// </summary>
        private void WrappedRectangle(PaintObject o, int v, out int x0, out int y0, out int x1, out int y1)
        {
            x0 = y0 = 0;
            x1 = y1 = -1;
            if (o.wrap == null || o.wrap.part == null) return;
            const int N = 6, Layer = (N + 1) * (N + 1);
            object key = (o, o.wrap, o.wrap.part, partsBuilt, o.view, o.world, o.wrapOffset, o.wrapAcross, o.wing.On, o.wing.Point, o.wing.Normal,
                new Vector4(o.widthM, o.heightM, o.rotation, 0f), new Vector4(o.cropL, o.cropR, o.cropT, o.cropB));
            if (!key.Equals(wrapSampleKey))
            {
                // Two layers of grid points, inner and outer radius, each (N + 1) squared.
                wrapSamples = new Vector3[2 * Layer];
                wrapSampled = new bool[2 * Layer];
                wrapSampleKey = key;
                WrapMap map = Map(o);
                float l, r, b, t;
                LocalBox(o, out l, out r, out b, out t);
                float cos = Mathf.Cos(o.rotation * Mathf.Deg2Rad), sin = Mathf.Sin(o.rotation * Mathf.Deg2Rad);
                for (int j = 0; j <= N; j++)
                    for (int i = 0; i <= N; i++)
                    {
                        float lx = l + (r - l) * i / N, ly = b + (t - b) * j / N;
                        float cx = lx * cos - ly * sin, cy = lx * sin + ly * cos;
                        int slot = j * (N + 1) + i;
                        if (o.wrapAcross)
                        {
                            wrapSampled[slot] = WrappedObjectPoint(o, map, cx, cy, out wrapSamples[slot]);
                            continue;
                        }
                        float x = cx + o.wrapOffset.x, y = cy + o.wrapOffset.y;
                        WrapMap station = map.At(x, y);
                        Vector3 origin, outward;
                        if (!station.Direction(x, y, out origin, out outward)) continue;
                        wrapSamples[slot] = origin + outward * station.radius * 0.77f;
                        wrapSamples[Layer + slot] = origin + outward * station.radius * 1.27f;
                        wrapSampled[slot] = wrapSampled[Layer + slot] = true;
                    }
            }
            LiveryFrame frame = frames[v];
            Vector2[] at = new Vector2[2 * Layer];
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            for (int k = 0; k < at.Length; k++)
            {
                if (!wrapSampled[k]) continue;
                Vector2 uv = UV(frame, wrapSamples[k]);
                at[k] = new Vector2(uv.x * cw[v], uv.y * ch[v]);
                minX = Mathf.Min(minX, at[k].x); maxX = Mathf.Max(maxX, at[k].x);
                minY = Mathf.Min(minY, at[k].y); maxY = Mathf.Max(maxY, at[k].y);
            }
            if (minX > maxX) return;
            float gap = 0f;
            for (int k = 0; k < at.Length; k++)
            {
                int i = k % (N + 1), j = k / (N + 1) % (N + 1);
                if (!wrapSampled[k]) continue;
                if (i < N && wrapSampled[k + 1]) gap = Mathf.Max(gap, (at[k + 1] - at[k]).magnitude);
                if (j < N && wrapSampled[k + N + 1]) gap = Mathf.Max(gap, (at[k + N + 1] - at[k]).magnitude);
            }
            float margin = gap * 0.5f + 2f;
            x0 = Mathf.Max(0, Mathf.FloorToInt(minX - margin));
            y0 = Mathf.Max(0, Mathf.FloorToInt(minY - margin));
            x1 = Mathf.Min(cw[v] - 1, Mathf.CeilToInt(maxX + margin));
            y1 = Mathf.Min(ch[v] - 1, Mathf.CeilToInt(maxY + margin));
        }

        /// <summary>
        /// Paints a wrapped object into a rectangle of view v. Each texel that a part owns is read
        /// back into the wrap map from its own world point and, if that lands in the object's box,
        /// takes the object's colour there. A texel of the host part maps as the shell; with
        /// across off, only parts of the same round body follow it, and with across on any close
        /// neighbour that WrapMap.AllowAttachedProjection lets through maps as attached surface.
        /// A nonzero wrapTarget limits the painting to that part id. Every step-th texel is worked
        /// out and fills its step by step block, like ObjectComposite.Draw. The last argument is
        /// null at every call and plays no part.
        /// </summary>
        private void RasterWrappedImage(PaintObject o, int v, ObjectComposite.Source source, Color32[] dst, byte[] dstMi, int x0, int y0, int x1, int y1, int wrapTarget, int step, object unused)
        {
            if (o.wrap == null || o.wrap.part == null || x1 < x0 || y1 < y0) return;
            WrapMap map = Map(o);
            int width = cw[v];
            int[] own = owner[v];
            int host = partIndex.IndexOf(o.wrap.part) + 1;
            // How each part id maps: 0 not at all, 1 as the shell, 2 as attached surface.
            var how = new Dictionary<int, int>();
            float cos = Mathf.Cos(o.rotation * Mathf.Deg2Rad), sin = Mathf.Sin(o.rotation * Mathf.Deg2Rad);
            step = Math.Max(1, step);
            for (int y = y0; y <= y1; y += step)
                for (int x = x0; x <= x1; x += step)
                {
                    int id = own[y * width + x];
                    if (id == 0 || wrapTarget != 0 && id != wrapTarget) continue;
                    int mapping;
                    if (!how.TryGetValue(id, out mapping))
                    {
                        mapping = id == host ? 1
                            : !o.wrapAcross ? (SameShell(o.wrap, id) ? 1 : 0)
                            : Array.IndexOf(WrapNeighbours(o.wrap.part), id) >= 0
                              && WrapMap.AllowAttachedProjection(RoundWrapNeighbours(o.wrap).Contains(id), v) ? 2 : 0;
                        how[id] = mapping;
                    }
                    float u, w;
                    if (mapping == 0 || !map.Coordinates(PixelWorld(v, x, y), mapping == 2, out u, out w)) continue;
                    // Measured from the object's centre and turned back into its own axes.
                    float cx = u - o.wrapOffset.x, cy = w - o.wrapOffset.y;
                    Color32 c;
                    if (!ObjectComposite.Texel(source, cx * cos + cy * sin, -cx * sin + cy * cos, out c)) continue;
                    for (int by = y; by < y + step && by <= y1; by++)
                        for (int bx = x; bx < x + step && bx <= x1; bx++)
                        {
                            int i = by * width + bx;
                            if (own[i] != 0 && (wrapTarget == 0 || own[i] == wrapTarget))
                                ObjectComposite.Put(dst, dstMi, i, c, source.Material);
                        }
                }
        }

        /// <summary>
        /// Outlines a box of an object wrapped at anchor: 12 points along each side are placed
        /// through WrappedObjectPick and neighbours are joined where both can be seen and lie
        /// no more than three spacings apart, so a jump across a gap between parts stays open.
        /// False when fewer than half of the points could be placed, and the caller then draws
        /// something flat instead.
        /// </summary>
        private bool DrawWrappedOutline(ImageWrap wrap, Pick anchor, ObjectTransform.Box box, Rect view, Color colour, bool across, Vector2 offset, WingFloor wing)
        {
            if (wrap == null || wrap.part == null) return false;
            const int Per = 12;
            WrapMap map = MapImage(wrap, anchor.point, anchor.view, wing);
            float l, r, b, t;
            ObjectTransform.Visible(box, out l, out r, out b, out t);
            P2[] corners = { new P2(l, b), new P2(r, b), new P2(r, t), new P2(l, t) };
            float spacing = Mathf.Max(r - l, t - b) / Per;
            float limit = Mathf.Max(0.01f, 9f * spacing * spacing);
            int placed = 0;
            bool hadPrev = false;
            Vector3 prev = default(Vector3);
            for (int k = 0; k <= 4 * Per; k++)
            {
                // The last point is the first again, closing the outline.
                int side = k / Per % 4;
                P2 local = corners[side] + (corners[(side + 1) % 4] - corners[side]) * (k % Per / (float)Per);
                P2 chart = ObjectTransform.Rotate(local, box.Rotation);
                Vector3 point;
                bool on = WrappedObjectPoint(wrap, across, map, chart.x + offset.x, chart.y + offset.y, out point);
                if (on && k < 4 * Per) placed++;
                bool seen = on && WrapPointVisible(point);
                if (seen && hadPrev && (point - prev).sqrMagnitude <= limit)
                    GuideLine(prev, point, view, colour, 2f);
                hadPrev = seen;
                prev = point;
            }
            return placed * 2 >= 4 * Per;
        }

        /// <summary>
        /// Outlines where the symmetry copies of an object about to be placed at a wrap spot would
        /// go, the way PlaceObject makes them. A mirror copy sits at the mirrored pick of the
        /// pointer, wrapped there (from a wing too when rings is set) unless it is on the
        /// centreline; radial copies sit where RadialPick turns the anchor, on a round part only.
        /// Each takes the reflected or spun picture up as its turn and, spanning flat parts, the
        /// reflected or spun wrap offset and wing floor.
        /// </summary>
        private void DrawWrappedCopies(ImageWrap wrap, Pick anchor, WrapSpot spot, ObjectTransform.Box box, Rect view, bool spanFlat, bool rings)
        {
            if (wrap == null || wrap.part == null) return;
            Color colour = new Color(.4f, .9f, 1f, 0.75f);
            WrapMap map = MapImage(wrap, spot.anchor.point, spot.anchor.view);
            Vector3 up = WrappedImageUp(wrap, spot.anchor.point, spot.anchor.view, box.Rotation);
            Vector3 drift = map.Right * spot.offset.x + map.Up * spot.offset.y;
            if (!RadialOn)
            {
                Pick at;
                WrapSpot copy;
                if (!RaycastMirror(anchor, out at, null) || (at.point - anchor.point).sqrMagnitude < 0.0004f
                    || !TryWrap(at, rings, out copy)) return;
                Vector2 offset = copy.offset;
                WingFloor floor = copy.fromWing ? copy.wing : default(WingFloor);
                if (spanFlat && copy.wrap.part != null)
                {
                    offset = OffsetIn(copy, Symmetry.Reflect(drift, MirrorNormal));
                    if (!copy.fromWing) floor = MirrorFloor(spot.wing, MirrorPivot, MirrorNormal);
                }
                ObjectTransform.Box mirrored = box;
                mirrored.Rotation = WrappedImageAngle(copy.wrap, copy.anchor.point, copy.anchor.view, Symmetry.Reflect(up, MirrorNormal));
                DrawWrappedOutline(copy.wrap, copy.anchor, mirrored, view, colour, spanFlat || copy.fromWing, offset, floor);
                return;
            }
            Pick source = new Pick { point = spot.anchor.point, normal = spot.anchor.normal, view = spot.anchor.view };
            for (int step = 1; step < radialCount; step++)
            {
                Pick at;
                if (!RadialPick(source, step, radialCount, out at) || (at.point - source.point).sqrMagnitude < 0.0004f) continue;
                ImageWrap round = FindImageWrap(at);
                if (round == null) continue;
                float degrees = 360f * step / radialCount;
                WrapSpot copy = new WrapSpot { wrap = round, anchor = at };
                ObjectTransform.Box turned = box;
                turned.Rotation = WrappedImageAngle(round, at.point, at.view, Symmetry.Spin(up, RadialDirection, degrees));
                Vector2 offset = spanFlat ? OffsetIn(copy, Symmetry.Spin(drift, RadialDirection, degrees)) : Vector2.zero;
                DrawWrappedOutline(round, at, turned, view, colour, spanFlat, offset,
                    spanFlat ? SpinFloor(spot.wing, symmetryAxis, RadialDirection, degrees) : default(WingFloor));
            }
        }

        /// <summary>
        /// A world offset along the copy's own map axes, as SetPartnerWrapOffset does for a
        /// placed copy.
        /// </summary>
        private Vector2 OffsetIn(WrapSpot copy, Vector3 offset)
        {
            WrapMap map = MapImage(copy.wrap, copy.anchor.point, copy.anchor.view);
            return new Vector2(Vector3.Dot(offset, map.Right), Vector3.Dot(offset, map.Up));
        }

        // --- composing -----------------------------------------------------------------------

        /// <summary>
        /// Once a dragged object has really moved (by the pointer, a handle or a corner), the
        /// view's base and visible sheets are laid once, for the whole view, and kept; every
        /// rectangle composed during the drag is then copied from them, so only the objects are
        /// laid again. The laid copy is made afresh when an undo step is added or taken back, or
        /// the base, the active layer's pixels or the layers' order or visibility change, and it
        /// is dropped as soon as no drag is going on, in a stroke or while a layer is being moved.
        /// </summary>
        private bool FromDragCache(int v, Color32[] dst, byte[] mi, int x0, int y0, int x1, int y1)
        {
            bool dragging = objectDrag && !movePending || handleDrag >= 0 && handleMoved || vertexDrag >= 0 && vertexMoved;
            if (!dragging || stroke != null || xf != null)
            {
                for (int i = 0; i < dragCache.Length; i++) dragCache[i] = null;
                return false;
            }
            Step last = undo.Count > 0 ? undo[undo.Count - 1] : null;
            int shown = sheets.Count;
            foreach (Sheet sheet in sheets)
                shown = shown * 31 + sheet.id * 2 + (sheet.visible ? 1 : 0);
            int w = cw[v];
            DragCache c = dragCache[v];
            if (c == null || c.Last != last || c.Under != under[v] || c.Active != px[v] || c.Sheets != shown)
            {
                int n = w * ch[v];
                c = new DragCache { Px = new Color32[n], Mi = new byte[n], Last = last, Under = under[v], Active = px[v], Sheets = shown };
                if (under[v] != null) Array.Copy(under[v], c.Px, n);
                foreach (Sheet sheet in sheets)
                    if (sheet.visible)
                        LayOver(c.Px, c.Mi, PixelsOf(sheet, v), MaterialsOf(sheet, v), w, 0, 0, w - 1, ch[v] - 1);
                dragCache[v] = c;
            }
            int len = x1 - x0 + 1;
            for (int y = y0; y <= y1; y++)
            {
                Array.Copy(c.Px, y * w + x0, dst, y * w + x0, len);
                Array.Copy(c.Mi, y * w + x0, mi, y * w + x0, len);
            }
            return true;
        }
    }
}

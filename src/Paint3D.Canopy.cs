/*
 * Finds the canopy glass on stock crewed parts and turns it into per-view pixel lists, then sets
 * or clears those pixels in the keep-off mask as one undoable stroke. Glass comes from a hand-made
 * texel mask when CanopyGlass has one; otherwise it comes from PaintKit's per-triangle guess,
 * thinned to darker pixels unless that guess is complete. Each triangle is rasterised against the
 * owner and depth buffers, so only visible pixels of its own part count. The same class draws the
 * symmetry chip, settings panel and guides, and the outlines that preview where objects and
 * symmetric copies will land. It also aims the camera and sets its distance so the whole craft
 * fits in view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LiveryStudio
{
    public sealed partial class Paint3D : MonoBehaviour
    {
        /// <summary>
        /// Returns four pixel-index lists, one per view, and adds each part-and-mesh label's newly
        /// found pixel count to perPart when it is given. Counts add up when two clones share a
        /// label.
        /// </summary>
        private List<int>[] GlassPixels(Dictionary<string, int> perPart = null)
        {
            var lists = new List<int>[4];
            for (var v = 0; v < 4; v++) lists[v] = new List<int>();
            foreach (Clone c in cloneOrder)
            {
                // Only paintable stock parts with crew capacity can carry canopy glass here; all
                // other clones add nothing.
                if (!c.paintable || c.part == null || c.part.partInfo == null ||
                    c.part.CrewCapacity <= 0 || !StockPart(c.part)) continue;
                var hand = CanopyGlass.Of(c.part.partInfo.name, c.meshName, c.mesh);
                bool table = hand == null;
                bool[] auto = null;
                bool complete = false;
                // The hand mask wins; the automatic per-triangle mask is only asked for when there
                // is none, and a mesh with neither is skipped.
                if (table && (auto = PaintKit.AutoCanopyMask(c.mesh, c.meshName, c.part.partInfo.name, out complete)) == null)
                {
                    continue;
                }
                // Snapshot of the total so far, so the perPart count below is just this clone's
                // share.
                int before = 0;
                for (var v = 0; v < 4; v++) before += lists[v].Count;
                var tris = c.mesh.triangles;
                var verts = c.mesh.vertices;
                var uv = c.mesh.uv;
                Matrix4x4 W = c.world;
                // The hand mask is looked up by UV, so a mesh whose UV array does not match its
                // vertex array is skipped.
                if (auto == null && uv.Length != verts.Length) continue;
                var found = new List<int>[4];
                for (var v = 0; v < 4; v++) found[v] = new List<int>();
                for (var t = 0; t < c.triView.Length; t++)
                {
                    int v = c.triView[t];
                    // A negative view means the triangle is not drawn in any view.
                    if (v < 0) continue;
                    Vector3 a = verts[tris[t * 3]], b = verts[tris[t * 3 + 1]], d = verts[tris[t * 3 + 2]];
                    if (auto != null)
                    {
                        // The automatic mask has one flag per triangle; triangles past its end
                        // count as not glass.
                        if (t >= auto.Length || !auto[t]) continue;
                        Cover(v, W.MultiplyPoint3x4(a), W.MultiplyPoint3x4(b), W.MultiplyPoint3x4(d),
                            c.partId, found[v], null, default(Vector2), default(Vector2), default(Vector2));
                    }
                    else Cover(v, W.MultiplyPoint3x4(a), W.MultiplyPoint3x4(b), W.MultiplyPoint3x4(d),
                        c.partId, found[v], hand, uv[tris[t * 3]], uv[tris[t * 3 + 1]], uv[tris[t * 3 + 2]]);
                }
                // A complete automatic mask or a hand mask is taken as is; an incomplete automatic
                // mask is narrowed by DarkOnly.
                for (var v = 0; v < 4; v++)
                    if (found[v].Count > 0)
                        lists[v].AddRange(complete || auto == null ? (IEnumerable<int>)found[v] : DarkOnly(v, c.partId, found[v]));
                if (perPart != null)
                {
                    var n = 0;
                    for (var v = 0; v < 4; v++) n += lists[v].Count;
                    var label = c.part.partInfo.title + " · " + c.meshName + (auto == null ? " (stock mask)" : " (table)");
                    // A missing label reads as 0, so the first clone with a label stores just its
                    // own count.
                    perPart.TryGetValue(label, out var old);
                    perPart[label] = old + n - before;
                }
            }
            return lists;
        }
        /// <summary>
        /// Keeps the pixels darker than the part's painted skin. The brightest quarter of the
        /// part's own pixels sets a threshold; with no fill look, nothing is filtered out.
        /// </summary>
        private List<int> DarkOnly(int view, int id, List<int> pixels)
        {
            EnsureFillViews();
            var look = fillViews[view].Look;
            if (look == null) return pixels;
            var hist = new int[256];
            var total = 0;
            for (int i = 0, n = owner[view].Length; i < n; i++)
                if (owner[view][i] == id) { hist[Luma(look[i])]++; total++; }
            // Walks down from 255, adding up counts, and stops at the first level where at least a
            // quarter of the part's pixels are at or above it. For example, with 100 pixels of
            // which 25 are at 200 or brighter, skin becomes 200. With no pixels, total / 4 is 0
            // and skin stays 255.
            var skin = 255;
            var below = 0;
            for (var level = 255; level >= 0; level--)
            {
                below += hist[level];
                if (below >= total / 4) { skin = level; break; }
            }
            return pixels.FindAll(i => Luma(look[i]) < skin * 0.75f);
        }
        /// <summary>
        /// Integer weighted brightness, 0.3 red, 0.6 green, 0.1 blue; pure white gives 2550 / 10 =
        /// 255, so the result always fits the 256-entry histogram.
        /// </summary>
        private static int Luma(Color32 c) => (c.r * 3 + c.g * 6 + c.b) / 10;
        /// <summary>
        /// Rasterises one world-space triangle into a view's canvas and appends the indices of
        /// pixels that belong to part id and pass the depth test. When texels is given, each pixel
        /// must also fall on glass at its interpolated UV.
        /// </summary>
        private void Cover(int view, Vector3 a, Vector3 b, Vector3 c, int id, List<int> into,
            CanopyGlass.Texels texels = null, Vector2 ta = default(Vector2), Vector2 tb = default(Vector2), Vector2 tc = default(Vector2))
        {
            LiveryFrame f = frames[view];
            int w = cw[view], ht = ch[view];
            Vector2 ua = UV(f, a), ub = UV(f, b), uc = UV(f, c);
            Vector2 pa = new Vector2(ua.x * w, ua.y * ht), pb = new Vector2(ub.x * w, ub.y * ht), pc = new Vector2(uc.x * w, uc.y * ht);
            // The triangle's pixel bounding box, clamped to the canvas so off-canvas triangles
            // cost nothing.
            int minX = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(pa.x, pb.x, pc.x)));
            int maxX = Mathf.Min(w - 1, Mathf.CeilToInt(Mathf.Max(pa.x, pb.x, pc.x)));
            int minY = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(pa.y, pb.y, pc.y)));
            int maxY = Mathf.Min(ht - 1, Mathf.CeilToInt(Mathf.Max(pa.y, pb.y, pc.y)));
            // Twice the signed screen area; a near-zero value means a degenerate triangle with no
            // usable barycentric weights.
            float den = (pb.y - pc.y) * (pa.x - pc.x) + (pc.x - pb.x) * (pa.y - pc.y);
            if (Mathf.Abs(den) < 1e-6f) return;
            float da = Depth(f, a), db = Depth(f, b), dc = Depth(f, c);
            for (int y = minY; y <= maxY; y++)
                for (int x = minX; x <= maxX; x++)
                {
                    // Barycentric weights of the pixel centre; the small negative tolerance keeps
                    // pixels that lie exactly on a shared edge, so one pixel can be added by both
                    // triangles. Setting a mask flag twice changes nothing.
                    float wa = ((pb.y - pc.y) * (x + 0.5f - pc.x) + (pc.x - pb.x) * (y + 0.5f - pc.y)) / den;
                    float wb = ((pc.y - pa.y) * (x + 0.5f - pc.x) + (pa.x - pc.x) * (y + 0.5f - pc.y)) / den;
                    float wc = 1f - wa - wb;
                    if (wa < -0.001f || wb < -0.001f || wc < -0.001f) continue;
                    int i = y * w + x;
                    // The owner buffer already says which part drew this pixel, so glass cannot
                    // spill onto a neighbouring part.
                    if (owner[view][i] != id) continue;
                    // The depth is interpolated linearly on screen and must reach the stored depth
                    // within 0.001, so triangles hidden behind another surface of the same part
                    // are dropped.
                    if (wa * da + wb * db + wc * dc < depth[view][i] - 0.001f) continue;
                    if (texels != null && !texels.At(wa * ta + wb * tb + wc * tc)) continue;
                    into.Add(i);
                }
        }
        /// <summary>
        /// Writes on into the keep-off mask for every listed pixel and refreshes each changed view.
        /// maskSerial is bumped on every call, even when no pixel changes.
        /// </summary>
        private void MaskGlassPixels(List<int>[] pixels, bool on)
        {
            maskSerial++;
            // Clearing a view that never had a mask array has nothing to undo, so that case is
            // skipped rather than allocating an array.
            for (var v = 0; v < 4; v++)
                if (pixels[v].Count != 0 && (on || keepOff[v] != null))
                {
                    // Outside a stroke, the live mask is made on first use; inside one, writes go
                    // to the array MaskToChange gives for that view.
                    var mask = stroke == null ? keepOff[v] ?? (keepOff[v] = new bool[cw[v] * ch[v]])
                                              : MaskToChange(v);
                    foreach (int i in pixels[v]) mask[i] = on;
                    MarkAll(v);
                }
        }
        /// <summary>
        /// Toggles canopy protection as one stroke. The glass part keys are added to or removed
        /// from the protected set, and the glass pixels are masked or unmasked to match.
        /// </summary>
        private void ToggleGlassMask()
        {
            HashSet<string> masked = LiveryPainter.Instance.ProtectedParts;
            List<int>[] pixels = GlassPixels();
            // Keys of every stock clone flagged as canopy, even ones whose glass yields no pixels.
            List<string> keys = cloneOrder.Where(c => c.canopy && StockPart(c.part))
                                          .Select(c => c.key).Distinct().ToList();
            if (keys.Count == 0 && pixels.All(p => p.Count == 0))
            {
                objectStatus = "No canopy glass found on this craft. Use the Wand with Shading on.";
                return;
            }
            // Clearing happens only when every canopy key is already protected and every glass
            // pixel is already masked; any gap means this call masks instead. With no keys, All is
            // true, so the pixels alone decide.
            bool clear = keys.All(masked.Contains);
            for (var v = 0; v < 4 && clear; v++)
                foreach (int i in pixels[v])
                    if (keepOff[v] == null || !keepOff[v][i]) { clear = false; break; }
            ClearFillPreview();
            // The stroke must be open before the set and mask change, so that stroke.protection
            // can be set and the pixel writes go through MaskToChange.
            BeginStroke();
            // Copy with the same comparer, so the change check compares keys the way the live set
            // does.
            var before = new HashSet<string>(masked, masked.Comparer);
            foreach (string key in keys)
                if (clear) masked.Remove(key);
                else masked.Add(key);
            // The old set is stored on the stroke only when it really changed, so undo restores it
            // and the surfaces are rebuilt once.
            if (!before.SetEquals(masked))
            {
                stroke.protection = before;
                rebuildPending = true;
            }
            MaskGlassPixels(pixels, !clear);
            EndStroke();
            chainActive = false;
            objectStatus = clear ? "Canopy glass takes paint again." : "Canopy glass masked. Erase or Clear the mask to paint it.";
        }
        /// <summary>
        /// Records a change to the protected set as its own undo step. The caller must pass the set
        /// as it was before the change; an unchanged set leaves undo, redo and status untouched.
        /// </summary>
        private void SurfacesChanged(HashSet<string> before, string message)
        {
            if (before.SetEquals(LiveryPainter.Instance.ProtectedParts)) return;
            undo.Add(new Step { protection = before });
            redo.Clear();
            TrimUndo();
            chainActive = false;
            objectStatus = message;
            rebuildPending = true;
            Touch();
        }
        /// <summary>
        /// The chip sits 10 px in from the view's left edge and 44 px above its bottom; the
        /// settings button and panel are placed from it.
        /// </summary>
        private Rect SymmetryChip()
        {
            Rect v = Widgets.R(layout.View);
            return new Rect(v.x + 10f, v.yMax - 44f, 148f, 34f);
        }
        private Rect SymmetryMoreButton()
        {
            Rect b = SymmetryChip();
            return new Rect(b.xMax + 4f, b.y, 34f, 34f);
        }
        private Rect SymmetryPanelRect()
        {
            Rect b = SymmetryChip();
            // The panel is 290 px tall with advanced settings, 150 px when the radial count row
            // shows, and 116 px otherwise; it opens 6 px above the chip.
            float height = symmetryAdvanced ? 290f : mirror && radialMode ? 150f : 116f;
            return new Rect(b.x, b.y - height - 6f, 360f, height);
        }
        /// <summary>
        /// Steps to the next (way 1) or previous (way -1) symmetry setting. In mirror mode this
        /// just toggles on and off.
        /// </summary>
        private void CycleSymmetry(int way)
        {
            if (!radialMode) mirror = !mirror;
            else
            {
                // Radial mode cycles through Off and then each entry of Symmetry.Counts. A
                // radialCount not in the list reads as the first entry, because Max turns
                // IndexOf's -1 into 0.
                int steps = Symmetry.Counts.Length + 1, at = !mirror ? 0 : 1 + Mathf.Max(0, Array.IndexOf(Symmetry.Counts, radialCount));
                // The double modulo keeps a backward step in range: with three counts, steps is 4,
                // and going back from Off gives ((0 - 1) % 4 + 4) % 4 = 3, the last count.
                at = ((at + way) % steps + steps) % steps;
                mirror = at > 0;
                if (mirror) radialCount = Symmetry.Counts[at - 1];
            }
            SymmetryChanged();
        }
        private void SymmetryChanged()
        {
            Touch();
            // The guides stay on screen for 1.6 seconds after any change, even when not pinned.
            guidesUntil = Time.realtimeSinceStartup + 1.6f;
            status = "Symmetry: " + SymmetryName() + ".";
        }
        /// <summary>
        /// The chip button cycles forward on left click. Right click is read here from the raw
        /// event and consumed so nothing else acts on it.
        /// </summary>
        private void DrawSymmetryChip()
        {
            if (ModalOpen) return;
            Rect r = SymmetryChip();
            Event e = Event.current;
            string value = !mirror ? "Off" : radialMode ? "Radial x" + radialCount : "Mirror";
            if (ui.Button(r, "", "Symmetry: click or X for the next, right-click or Shift+X for the one before",
                mirror, true, Theme.Bar))
                CycleSymmetry(1);
            ui.DrawIcon(new Rect(r.x + 9f, r.y + 7f, 20f, 20f), Icon.Mirror, Widgets.C(Theme.Text));
            Widgets.Label(new Rect(r.x + 36f, r.y, r.width - 40f, r.height), value, Theme.Text, 13, true, TextAnchor.MiddleLeft, false);
            if (e.type == EventType.MouseDown && e.button == 1 && ui.Over(r)) { CycleSymmetry(-1); e.Use(); }
            Rect more = SymmetryMoreButton();
            if (ui.Button(more, "...", "Symmetry settings", symmetryOpen, true, Theme.Bar))
            {
                // Opening the panel closes the menu and the font and shape popups, so only one of
                // these is open at a time.
                symmetryOpen = !symmetryOpen;
                menu = null;
                fontsOpen = shapesOpen = false;
            }
        }
        /// <summary>
        /// Draws the symmetry panel. Every control that changes the symmetry sets shape, so
        /// SymmetryChanged runs once at the end however many controls changed.
        /// </summary>
        private void DrawSymmetryPanel()
        {
            if (!symmetryOpen) return;
            Rect p = SymmetryPanelRect();
            Widgets.Fill(p, Theme.Panel);
            Widgets.Outline(p, Widgets.C(Theme.Hover), 1f);
            float x = p.x + 14f, y = p.y + 8f;
            Widgets.Label(new Rect(x, y, 285f, 24f), "Symmetry", Theme.Text, 14, true, TextAnchor.MiddleLeft, false);
            if (ui.Button(new Rect(p.xMax - 42f, y, FitRow, 24f), "X", "Close symmetry settings")) { symmetryOpen = false; return; }
            // 0 is Off, 1 is Mirror, 2 is Radial; mirror is the on switch and radialMode picks the
            // kind.
            int kind = !mirror ? 0 : radialMode ? 2 : 1;
            int next = ui.Segments(new Rect(x, y + 32f, 332f, FitRow), new[] { "Off", "Mirror", "Radial" }, kind);
            bool shape = next != kind;
            // Picking Off leaves radialMode as it was, so turning symmetry back on keeps the last
            // kind.
            if (shape) { mirror = next != 0; if (next != 0) radialMode = next == 2; }
            float row = y + 68f;
            if (mirror && radialMode)
            {
                var labels = new string[Symmetry.Counts.Length];
                for (var i = 0; i < labels.Length; i++) labels[i] = "x" + Symmetry.Counts[i];
                // at is -1 when radialCount is not a listed count; the chosen >= 0 check keeps
                // such a non-selection from indexing Counts.
                int at = Array.IndexOf(Symmetry.Counts, radialCount);
                int chosen = ui.Segments(new Rect(x, row, 332f, 26f), labels, at);
                if (chosen != at && chosen >= 0) { radialCount = Symmetry.Counts[chosen]; shape = true; }
                row += 34f;
            }
            if (ui.Button(new Rect(x, row, 108f, 26f), symmetryAdvanced ? "Advanced -" : "Advanced +",
                "Axis, turn and tilt", symmetryAdvanced)) symmetryAdvanced = !symmetryAdvanced;
            if (ui.Button(new Rect(x + 114f, row, 80f, 26f), "Guides", "Keep the symmetry guides visible", symmetryGuides))
                symmetryGuides = !symmetryGuides;
            Widgets.Dim(new Rect(x + 204f, row, 130f, 26f), "X / Shift+X");
            if (symmetryAdvanced)
            {
                // Advanced controls are placed from the panel's bottom, using the lowest 140 px of
                // the 290 px panel.
                row = p.yMax - 140f;
                bool radial = radialMode;
                // Mirror and radial keep separate axis, turn and tilt, so the controls edit
                // whichever kind is active.
                int basis = radial ? radialBasis : mirrorBasis;
                int across = ui.Segments(new Rect(x, row, 332f, 26f), new[] { "Across (X)", "Up (Y)", "Length (Z)" }, basis);
                if (across != basis) { if (radial) radialBasis = across; else mirrorBasis = across; shape = true; }
                float heading = radial ? radialHeading : mirrorHeading, tilt = radial ? radialTilt : mirrorTilt;
                shape |= ui.Number("symmetryTurn", new Rect(x, row + 34f, 332f, 24f), "Turn", ref heading,
                    new Widgets.Range(-180f, 180f, "°", "0", 1f, false), 42f);
                shape |= ui.Number("symmetryTilt", new Rect(x, row + 64f, 332f, 24f), "Tilt", ref tilt,
                    new Widgets.Range(-90f, 90f, "°", "0", 1f, false), 42f);
                // Both angles are written back through SafeAngle every frame the panel draws,
                // whether or not they were edited.
                if (radial) { radialHeading = SafeAngle(heading); radialTilt = SafeAngle(tilt); }
                else { mirrorHeading = SafeAngle(heading); mirrorTilt = SafeAngle(tilt); }
                if (ui.Button(new Rect(x, row + 98f, 90f, 26f), "Reset", "Reset this orientation"))
                {
                    // Reset puts the radial axis on Up (Y) and the mirror on Across (X), the
                    // second and first axis choices.
                    if (radial) { radialBasis = 1; radialHeading = radialTilt = 0f; }
                    else { mirrorBasis = 0; mirrorHeading = mirrorTilt = 0f; }
                    shape = true;
                }
                Widgets.Dim(new Rect(x + 100f, row + 98f, 234f, 26f), "Existing paint stays put.");
            }
            if (shape) SymmetryChanged();
        }
        /// <summary>
        /// Draws a world-space segment clipped to the view rect. The segment is dropped whole if
        /// either end fails ToScreen.
        /// </summary>
        private void GuideLine(Vector3 a, Vector3 b, Rect view, Color colour, float width = 1f)
        {
            Vector2 pa, pb;
            if (!ToScreen(a, view, out pa) || !ToScreen(b, view, out pb)) return;
            Vector2 delta = pb - pa;
            float start = 0f, end = 1f;
            // Clips the segment to the view in Liang-Barsky style: each axis narrows the kept
            // parameter range [start, end], and an empty range means nothing is drawn.
            if (ClipGuideAxis(pa.x, delta.x, view.xMin, view.xMax, ref start, ref end) &&
                ClipGuideAxis(pa.y, delta.y, view.yMin, view.yMax, ref start, ref end))
                Line(pa + delta * start, pa + delta * end, colour, width);
        }
        /// <summary>
        /// Narrows [start, end] to the part of origin + t * delta that lies in [min, max] on one
        /// axis. For example, origin -50, delta 200 and range 0 to 100 give 0.25 and 0.75.
        /// </summary>
        private static bool ClipGuideAxis(float origin, float delta, float min, float max, ref float start, ref float end)
        {
            // A segment almost parallel to this axis is either wholly inside or wholly outside on
            // it, and the range is left unchanged.
            if (Mathf.Abs(delta) < 0.0001f) return origin >= min && origin <= max;
            float first = (min - origin) / delta, second = (max - origin) / delta;
            start = Mathf.Max(start, Mathf.Min(first, second));
            end = Mathf.Min(end, Mathf.Max(first, second));
            return start <= end;
        }
        /// <summary>
        /// Draws the axis, ring and spokes for radial symmetry, or a grid in the mirror plane.
        /// Drawing happens only on Repaint while symmetry is on and the panel is open, the guides
        /// are pinned or the 1.6 s window has not run out.
        /// </summary>
        private void DrawSymmetryGuides(Rect view)
        {
            if (!mirror || (!symmetryOpen && !symmetryGuides && !(Time.realtimeSinceStartup < guidesUntil) || Event.current.type != EventType.Repaint))
                return;
            Vector3 dir = RadialOn ? RadialDirection : MirrorNormal, pivot = RadialOn ? symmetryAxis : MirrorPivot;
            // Crossing with forward, or with up when dir is close to the z axis, avoids a
            // near-zero cross product. a and b then span the plane square to dir.
            Vector3 a = Vector3.Cross(dir, Mathf.Abs(dir.z) < 0.8f ? Vector3.forward : Vector3.up).normalized;
            Vector3 b = Vector3.Cross(dir, a);
            // Guide size follows the craft's bounds, with a floor of 1 so a tiny craft still shows
            // guides.
            float extent = Mathf.Max(1f, craftBounds.extents.magnitude);
            Color strong = new Color(0.3f, 0.8f, 1f, 0.65f), faint = new Color(0.3f, 0.8f, 1f, 0.15f);
            if (RadialOn)
            {
                // Slides the pivot along the axis to the level of the craft's centre, so the ring
                // sits around the middle of the craft.
                pivot += Vector3.Project(craftBounds.center - pivot, dir);
                GuideLine(pivot - dir * extent, pivot + dir * extent, view, strong, 2f);
                float radius = extent * .38f;
                // Circle of radius 0.38 of the extent as 64 chords of pi / 32 each, together a
                // full turn.
                for (var i = 0; i < 64; i++)
                {
                    float u = i * Mathf.PI / 32f, v = (i + 1) * Mathf.PI / 32f;
                    GuideLine(pivot + radius * (a * Mathf.Cos(u) + b * Mathf.Sin(u)), pivot + radius * (a * Mathf.Cos(v) + b * Mathf.Sin(v)), view, faint);
                }
                // One spoke per copy, spaced 2 pi / radialCount apart.
                for (var i = 0; i < radialCount; i++)
                {
                    float u = 2f * Mathf.PI * i / radialCount;
                    GuideLine(pivot, pivot + radius * (a * Mathf.Cos(u) + b * Mathf.Sin(u)), view, strong);
                }
            }
            else
            {
                // Thirteen lines each way, spaced extent / 6, from -extent to +extent; the two
                // outer lines use the strong colour.
                for (var step = -6; step <= 6; step++)
                {
                    float o = step * extent / 6f;
                    GuideLine(pivot + a * o - b * extent, pivot + a * o + b * extent, view, step == -6 || step == 6 ? strong : faint);
                    GuideLine(pivot + b * o - a * extent, pivot + b * o + a * extent, view, step == -6 || step == 6 ? strong : faint);
                }
            }
        }
        /// <summary>
        /// Returns the object to preview for a tool, or null when none can be shown. Text and shape
        /// previews are regenerated from a copy of the template at most every 0.4 s, or when the
        /// kind changes, instead of on every repaint.
        /// </summary>
        private PaintObject Placing(ObjKind kind)
        {
            PaintObject tmpl = templates[(int)kind];
            // A decal is previewed from the template itself and only once it has a source image, a
            // positive width and a path.
            if (kind == ObjKind.Image)
                return tmpl.src != null && tmpl.sw > 0 && !string.IsNullOrEmpty(tmpl.path) ? tmpl : null;
            if (ghost == null || ghost.kind != kind || Time.realtimeSinceStartup - ghostMade > .4f)
            {
                PaintObject g = tmpl.Copy();
                g.src = null;
                ghostMade = Time.realtimeSinceStartup;
                ghost = Regenerate(g) ? g : null;
            }
            return ghost;
        }
        /// <summary>
        /// Previews where the current tool will place: the object's own outline, wrapped or flat,
        /// and then flat outlines for its symmetric copies. Brush-type tools only get the copies,
        /// and only while symmetry is on.
        /// </summary>
        private void DrawPlacementGhosts(Rect view, Vector2 mouse, bool overView)
        {
            if (Event.current.type != EventType.Repaint || ModalOpen || ui.PopupOpen || !overView || tool == Tool.Select) return;
            bool objects = tool == Tool.Image || tool == Tool.Text || tool == Tool.Shape;
            PaintObject draft = objects ? Placing(tool == Tool.Image ? ObjKind.Image : tool == Tool.Text ? ObjKind.Text : ObjKind.Shape) : null;
            if (objects && draft == null) return;
            if (!objects && !mirror) return;
            Pick hit;
            // Screen y grows downward while view UV y grows upward, hence the 1 - ... flip.
            Vector2 uv = new Vector2((mouse.x - view.x) / view.width, 1f - (mouse.y - view.y) / view.height);
            if (!Raycast(ViewRay(uv), out hit)) return;
            if (draft != null)
            {
                ObjectTransform.Box draftBox = BoxOf(draft);
                // A decal's preview height follows its source image's aspect: for example, a 2 m
                // wide decal from a 400 by 100 image is 0.5 m tall.
                if (draft.kind == ObjKind.Image) draftBox.H = draft.widthM * draft.sh / (float)draft.sw;
                int draftWrap = Wraps(draft.kind) ? (int)SurfaceFor(draft.kind) : (int)ImageSurface.Flat;
                bool draftWrings = draftWrap == (int)ImageSurface.Wrap;
                bool wrappedGhost = false;
                bool wrappedLine = false;
                var ghostColour = new Color(1f, 0.85f, 0.2f, 0.95f);
                // A wrapping kind first tries to follow the surface; if TryWrap fails, or the
                // outline cannot be drawn, the flat rectangle below is drawn instead.
                if (draftWrap != (int)ImageSurface.Flat && TryWrap(hit, draftWrings, out WrapSpot wrapSpot))
                {
                    wrappedGhost = true;
                    bool spanFlat = draft.wrapAcross || wrapSpot.fromWing;
                    wrappedLine = DrawWrappedOutline(wrapSpot.wrap, wrapSpot.anchor, draftBox, view, ghostColour,
                        spanFlat, wrapSpot.offset, wrapSpot.wing);
                    if (mirror) DrawWrappedCopies(wrapSpot.wrap, hit, wrapSpot, draftBox, view, spanFlat, draftWrings);
                }
                // The fallback rectangle lies in the hit view's picture plane; it turns orange
                // when a ring wrap was wanted but could not be found.
                if (!wrappedLine)
                {
                    ObjectTransform.Visible(draftBox, out float left, out float right, out float bottom, out float top);
                    LiveryFrame u = frames[hit.view];
                    Vector3 heightDir = Symmetry.PictureUp(u.right, u.up, draftBox.Rotation - 90f);
                    Vector3 widthDir = Symmetry.PictureUp(u.right, u.up, draftBox.Rotation);
                    DrawPlacementRectangle(hit.point, heightDir, widthDir, Rect.MinMaxRect(left, bottom, right, top),
                        view, draftWrings && !wrappedGhost ? new Color(1f, .45f, .15f, .95f) : ghostColour);
                }
                // Wrapped previews draw their own symmetric copies, and a failed ring wrap shows
                // none.
                if (wrappedGhost || draftWrings) return;
            }
            if (!mirror || !IsObjectTool(tool)) return;
            foreach (Pick h in SymmetryCopies(hit))
            {
                float w = tool == Tool.Stamp ? stampSize : tool == Tool.Text || tool == Tool.Image || tool == Tool.Shape ? (draft ?? template).widthM : size;
                // A stamp keeps its image's aspect. For a stamp with zero width, or for the brush
                // and eraser, the outline is square.
                float hh = tool == Tool.Stamp && stampW > 0 ? w * stampH / stampW : tool == Tool.Text || tool == Tool.Image || tool == Tool.Shape ? (draft ?? template).heightM : w;
                LiveryFrame f = frames[h.view];
                float rot = tool == Tool.Stamp ? stampRotation : IsObjectTool(tool) ? template.rotation : 0f;
                // Radial copies turn by the ring angle between the hit and the copy; mirror copies
                // get the reflected rotation.
                float spin = RadialOn ? Turned(hit.view, rot, h.view, RingAngle(hit.point, h.point), null) : MirroredRotation(hit.view, rot, h.view, MirrorNormal, tool == Tool.Stamp);
                // Brush and eraser outlines stay aligned to the copy's view frame; other tools
                // rotate with the computed spin.
                Vector3 pw = tool == Tool.Brush || tool == Tool.Eraser ? f.right : Symmetry.PictureUp(f.right, f.up, spin - 90f), ph = tool == Tool.Brush || tool == Tool.Eraser ? f.up : Symmetry.PictureUp(f.right, f.up, spin);
                DrawPlacementRectangle(h.point, pw, ph, new Rect(-w / 2f, -hh / 2f, w, hh), view, new Color(.4f, .9f, 1f, 0.75f));
            }
        }
        /// <summary>
        /// Outlines a rectangle in the plane spanned by right and up, centred on centre, with
        /// bounds measured along those axes.
        /// </summary>
        private void DrawPlacementRectangle(Vector3 centre, Vector3 right, Vector3 up, Rect bounds, Rect view, Color colour)
        {
            Vector3 a = centre + right * bounds.xMin + up * bounds.yMin, b = centre + right * bounds.xMax + up * bounds.yMin;
            Vector3 c = centre + right * bounds.xMax + up * bounds.yMax, d = centre + right * bounds.xMin + up * bounds.yMax;
            GuideLine(a, b, view, colour); GuideLine(b, c, view, colour); GuideLine(c, d, view, colour); GuideLine(d, a, view, colour);
        }
        /// <summary>
        /// Adds the eight corners of b to the points FrameCraft must keep on screen.
        /// </summary>
        private void AddFitPoints(Bounds b)
        {
            // Bits 0, 1 and 2 of i pick the sign on x, y and z; for example, i = 5 is binary 101,
            // giving (+x, -y, +z).
            for (var i = 0; i < 8; i++)
                fitPoints.Add(b.center + Vector3.Scale(b.extents,
                    new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f)));
        }
        /// <summary>
        /// Turns the camera to look along a surface normal: the first angle comes from atan2 of -x
        /// and -z, the second from asin of y, kept within ±85 degrees.
        /// </summary>
        private void Face(Vector3 n)
        {
            // For a straight up or down normal, atan2 has no meaningful answer, so the first angle
            // is set to 0.
            bool poleward = Mathf.Abs(n.x) < 1e-3f && Mathf.Abs(n.z) < 1e-3f;
            Look(poleward ? 0f : Mathf.Atan2(-n.x, -n.z) * Mathf.Rad2Deg,
                Mathf.Clamp(Mathf.Asin(Mathf.Clamp(n.y, -1f, 1f)) * Mathf.Rad2Deg, -85f, 85f));
        }
        private void ShowSide(int view)
        {
            Face(frames[view].normal);
            FrameCraft();
        }
        private void ShowThreeQuarter()
        {
            // A steeper second angle is used when view 0's normal is mostly vertical.
            Look(35f, Mathf.Abs(frames[0].normal.y) > .5f ? 25 : 15);
            FrameCraft();
        }
        /// <summary>
        /// Centres the orbit on the craft and finds the shortest distance at which every fit point
        /// is inside the frame at the current yaw and pitch. It must run after the camera is aimed.
        /// </summary>
        private void FrameCraft()
        {
            target = craftBounds.center + Shift;
            // With no camera or no fit points, the distance falls back to 1.05 times the diagonal
            // of the craft's bounds.
            if (cam == null || fitPoints.Count == 0) { dist = craftBounds.size.magnitude * 1.05f; return; }
            float t = Mathf.Tan(cam.fieldOfView * .5f * Mathf.Deg2Rad);
            // Unity's field of view is vertical, so aspect turns it into the horizontal
            // half-tangent; 0.93 and 0.88 leave a margin at the sides and top.
            float halfWidth = t * cam.aspect * .93f, halfHeight = t * .88f;
            // Rotates the points into camera-aligned axes, with pitch clamped the same way Face
            // clamps it.
            Quaternion inverse = Quaternion.Inverse(Quaternion.Euler(Mathf.Clamp(pitch, -85f, 85f), yaw, 0f));
            // Starts at 0.5, so the camera never sits closer than that, and the distance is capped
            // at 150 below.
            float needed = .5f;
            foreach (Vector3 p in fitPoints)
            {
                Vector3 q = inverse * (p - craftBounds.center);
                needed = Mathf.Max(needed, ViewFit.Distance(q.x, q.y, q.z, halfWidth, halfHeight));
            }
            dist = Mathf.Min(needed, 150f);
        }
    }
}

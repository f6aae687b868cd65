/*
 * The fills' share of the section searches they have in common with the mask wand. An area fill
 * either takes the section the idle preview is showing (PreviewedSections) or floods the colour
 * under the pointer across every crease (FloodFill, the same search as a section with lines and
 * creases ignored). In Part recolour mode the part and aircraft fills change the parts' own
 * Textures Unlimited colours (TurdFill), read and written through reflection, kept for Discard in
 * recoloured and for undo on the stroke. Canopy frame paints a band round the canopy glass.
 * MaskedPatch finds the connected masked area under a pick, for the wand to clear.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace LiveryStudio
{
    public sealed partial class Paint3D : MonoBehaviour
    {
        /// <summary>Width of the band Canopy frame paints round the glass, in metres.</summary>
        private const float FrameBand = 0.06f;

        /// <summary>The mask tool is in Wand mode, which picks sections like the fill.</summary>
        private bool WandActive
        {
            get { return tool == Tool.Protect && maskMode == MaskMode.Wand; }
        }

        /// <summary>
        /// Changes the parts' own Textures Unlimited colours to the paint colour, in the channel
        /// chosen on the bar (Both is main and second; All leaves canopy tint sections alone). The
        /// plain material keeps each part's shine; any other material sets its specular and
        /// metallic as well. One undo step; parts without recolourable sections are named in a
        /// notice when nothing changed at all.
        /// </summary>
        private void TurdFill(List<Part> parts)
        {
            int[] channels = channel == 0 ? new[] { 0 } : channel == 1 ? new[] { 1 } : channel == 2 ? new[] { 2 }
                : channel == 3 ? new[] { 0, 1 } : new[] { 0, 1, 2 };
            bool plain = !customMaterial;
            bool own = stroke == null;
            if (own) BeginStroke();
            int recolouredParts = 0;
            var untouched = new List<string>();
            var seen = new HashSet<Part>();
            foreach (Part part in parts)
            {
                if (part == null || part.Modules == null || LiveryMerge.IsLiveryPart(part) || !seen.Add(part)) continue;
                bool any = false;
                for (int m = 0; m < part.Modules.Count; m++)
                {
                    PartModule module = part.Modules[m];
                    if (module == null || module.moduleName != "KSPTextureSwitch") continue;
                    foreach (string section in TuSections(module))
                    {
                        if (channel == 4 && CanopyTint(section)) continue;
                        Array before = TuGet(module, section);
                        if (before == null) continue;
                        Array after = (Array)before.Clone();
                        bool changed = false;
                        foreach (int c in channels)
                        {
                            if (c >= after.Length) continue;
                            object data = after.GetValue(c);
                            if (data == null || !Recolour(data, plain)) continue;
                            changed |= !data.Equals(before.GetValue(c));
                            after.SetValue(data, c);
                        }
                        if (!changed) continue;
                        // The colours from before the first recolour are what Discard puts back.
                        string key = part.persistentId + "/" + m + "/" + section;
                        if (!recoloured.ContainsKey(key)) recoloured[key] = new TuState { module = module, section = section, colors = before };
                        if (!stroke.tu.Exists(t => t.module == module && t.section == section))
                            stroke.tu.Add(new TuState { module = module, section = section, colors = before });
                        TuSet(module, section, after);
                        any = true;
                    }
                }
                if (any) recolouredParts++;
                else untouched.Add(part.partInfo != null ? part.partInfo.title : part.name);
            }
            if (own) EndStroke();
            chainActive = false;
            if (recolouredParts == 0)
                RecolourNotice((untouched.Count == 0 ? "No part was clicked" : string.Join(", ", untouched.ToArray()))
                    + " has no Textures Unlimited colour to change in this channel. Decal paint paints any part.");
            else
                status = "Recoloured " + recolouredParts + (recolouredParts == 1 ? " part." : " parts.")
                    + (untouched.Count > 0 ? " " + untouched.Count + " had no colour to change." : "");
        }

        /// <summary>The colour sections of a texture-switch module: its own list, or its one section.</summary>
        private static string[] TuSections(PartModule module)
        {
            MethodInfo names = module.GetType().GetMethod("getSectionNames", Type.EmptyTypes);
            if (names != null && names.Invoke(module, null) is string[] listed) return listed;
            FieldInfo single = module.GetType().GetField("sectionName");
            return single != null && single.GetValue(module) is string name ? new[] { name } : new string[0];
        }

        /// <summary>A section's colours, one entry per channel, or null where it has none.</summary>
        private static Array TuGet(PartModule module, string section)
        {
            MethodInfo get = module.GetType().GetMethod("getSectionColors", new[] { typeof(string) });
            return get == null ? null : get.Invoke(module, new object[] { section }) as Array;
        }

        /// <summary>
        /// Sets one channel's boxed recolouring data to the paint colour, keeping its alpha, and to
        /// the material unless plain. False when the data has no colour to set.
        /// </summary>
        private bool Recolour(object data, bool plain)
        {
            Type type = data.GetType();
            FieldInfo colour = type.GetField("color");
            if (colour == null || colour.FieldType != typeof(Color)) return false;
            Color was = (Color)colour.GetValue(data);
            colour.SetValue(data, new Color(color.r, color.g, color.b, was.a));
            if (!plain)
            {
                FieldInfo specular = type.GetField("specular"), metallic = type.GetField("metallic");
                if (specular != null && specular.FieldType == typeof(float)) specular.SetValue(data, spec);
                if (metallic != null && metallic.FieldType == typeof(float)) metallic.SetValue(data, metal);
            }
            return true;
        }

        /// <summary>A section that tints canopy glass, which recolouring every channel leaves alone.</summary>
        private static bool CanopyTint(string section)
        {
            string name = (section ?? "").ToLowerInvariant();
            return name.Contains("canopy") || name.Contains("glass") || name.Contains("window");
        }

        /// <summary>
        /// Paints, as decal paint, a band of the canopy parts round their glass: the part's pixels
        /// within FrameBand of the automatic glass mask, in every view, as one undo step. Masked
        /// pixels are left alone, and so is the glass.
        /// </summary>
        private void CanopyFrame()
        {
            var ids = new HashSet<int>();
            foreach (Part part in canopyParts) ids.Add(partIndex.IndexOf(part) + 1);
            var made = new Color32((byte)(color.r * 255 + 0.5f), (byte)(color.g * 255 + 0.5f), (byte)(color.b * 255 + 0.5f), (byte)(255 * opacity));
            byte material = CurrentMaterial();
            bool own = stroke == null;
            if (own) BeginStroke();
            long painted = 0;
            for (int v = 0; v < ViewCount; v++)
            {
                bool[] glass = autoGlassAt[v];
                List<int> panes = autoGlass[v];
                int w = cw[v], h = ch[v];
                if (glass == null || panes == null || panes.Count == 0 || owner[v] == null || glass.Length != w * h) continue;
                int reach = Mathf.Max(1, Mathf.RoundToInt(FrameBand * PxPerM(v)));
                // Only the box round the glass, widened by the band, can be touched.
                int bx0 = w, by0 = h, bx1 = -1, by1 = -1;
                foreach (int i in panes)
                {
                    bx0 = Mathf.Min(bx0, i % w); bx1 = Mathf.Max(bx1, i % w);
                    by0 = Mathf.Min(by0, i / w); by1 = Mathf.Max(by1, i / w);
                }
                bx0 = Mathf.Max(0, bx0 - reach); by0 = Mathf.Max(0, by0 - reach);
                bx1 = Mathf.Min(w - 1, bx1 + reach); by1 = Mathf.Min(h - 1, by1 + reach);
                bool[] near = NearGlass(glass, w, bx0, by0, bx1, by1, reach);
                int bw = bx1 - bx0 + 1;
                bool touched = false;
                for (int y = by0; y <= by1; y++)
                    for (int x = bx0; x <= bx1; x++)
                    {
                        int i = y * w + x;
                        if (glass[i] || !near[(y - by0) * bw + x - bx0] || !ids.Contains(owner[v][i])) continue;
                        if (keepOff[v] != null && keepOff[v][i]) continue;
                        if (!touched) { Snapshot(v); touched = true; }
                        px[v][i] = made;
                        mi[v][i] = material;
                        painted++;
                    }
                if (touched) Mark(v, bx0, by0, bx1, by1);
            }
            if (own) EndStroke();
            chainActive = false;
            status = painted == 0 ? "No canopy frame found to paint round the glass." : "Canopy frame painted.";
        }

        /// <summary>
        /// For the box x0..x1, y0..y1, whether a glass pixel lies within reach across and within
        /// reach up or down: a square grown round the glass, by running counts along rows and then
        /// along columns.
        /// </summary>
        private static bool[] NearGlass(bool[] glass, int w, int x0, int y0, int x1, int y1, int reach)
        {
            int bw = x1 - x0 + 1, bh = y1 - y0 + 1;
            var rows = new bool[bw * bh];
            for (int y = 0; y < bh; y++)
            {
                int count = 0, row = (y0 + y) * w;
                // The window round x holds x - reach .. x + reach; it is primed up to x + reach - 1.
                for (int x = 0; x < reach && x < bw; x++) if (glass[row + x0 + x]) count++;
                for (int x = 0; x < bw; x++)
                {
                    if (x + reach < bw && glass[row + x0 + x + reach]) count++;
                    if (x - reach - 1 >= 0 && glass[row + x0 + x - reach - 1]) count--;
                    rows[y * bw + x] = count > 0;
                }
            }
            var near = new bool[bw * bh];
            for (int x = 0; x < bw; x++)
            {
                int count = 0;
                for (int y = 0; y < reach && y < bh; y++) if (rows[y * bw + x]) count++;
                for (int y = 0; y < bh; y++)
                {
                    if (y + reach < bh && rows[(y + reach) * bw + x]) count++;
                    if (y - reach - 1 >= 0 && rows[(y - reach - 1) * bw + x]) count--;
                    near[y * bw + x] = count > 0;
                }
            }
            return near;
        }

        /// <summary>
        /// The sections the highlight shows, when the pick is inside them: what the pointer was
        /// resting on is what the click means. Null when nothing is shown there, so the click
        /// searches its own spots.
        /// </summary>
        private List<SurfaceFill.Region> PreviewedSections(Pick p)
        {
            if (previewSections == null || previewSections.Count == 0 || fillShown[p.view] == null) return null;
            int at = PixelAt(p, cw[p.view], ch[p.view]);
            return fillShown[p.view][at] ? previewSections : null;
        }

        /// <summary>
        /// Fills the area of the clicked colour round the pick: the section search with drawn lines
        /// and creases ignored, so it runs on over the whole part until the paint changes (or a
        /// surface steps away in depth, or the mask starts).
        /// </summary>
        private void FloodFill(Pick p)
        {
            if (!PrepareSection(p, false, out int view, out int at, out SurfaceFill.Rules rules)) return;
            rules.CreaseCosine = -2f;
            var levels = SurfaceFill.Explore(fillViews, view, at, rules,
                (v, i, offer) => OtherViews(p.clone.partId, v, i, offer));
            if (levels != null) PaintSection(levels.SectionFor(fillViews, SurfaceFill.CoarsenessOf(0f)));
        }

        /// <summary>Whether the picked pixel is masked.</summary>
        private bool Masked(Pick p)
        {
            bool[] off = keepOff[p.view];
            return off != null && off[PixelAt(p, cw[p.view], ch[p.view])];
        }

        /// <summary>
        /// The connected masked area under the pick, as a section: masked pixels joined side by
        /// side in a view, going on into the other views where the surface leaves this one. Null
        /// when the pick is not on the mask.
        /// </summary>
        private SurfaceFill.Region MaskedPatch(Pick p)
        {
            if (!Masked(p)) return null;
            var patch = new SurfaceFill.Region { Mask = new bool[ViewCount][], Box = new int[ViewCount][] };
            var waiting = new Queue<int>();
            Action<int, int> take = (v, i) =>
            {
                if (keepOff[v] == null || !keepOff[v][i] || owner[v][i] == 0) return;
                bool[] mask = patch.Mask[v];
                if (mask == null)
                {
                    mask = patch.Mask[v] = new bool[cw[v] * ch[v]];
                    patch.Box[v] = new[] { cw[v], ch[v], -1, -1 };
                }
                if (mask[i]) return;
                mask[i] = true;
                patch.Count++;
                int[] box = patch.Box[v];
                int x = i % cw[v], y = i / cw[v];
                if (x < box[0]) box[0] = x;
                if (y < box[1]) box[1] = y;
                if (x > box[2]) box[2] = x;
                if (y > box[3]) box[3] = y;
                waiting.Enqueue(v << 24 | i);
            };
            take(p.view, PixelAt(p, cw[p.view], ch[p.view]));
            while (waiting.Count > 0)
            {
                int key = waiting.Dequeue(), view = key >> 24, at = key & 0xFFFFFF;
                int w = cw[view], x = at % w, y = at / w, id = owner[view][at];
                // Masked pixels of other parts alongside join as well; only where the part itself
                // ends in this view can the patch go on in another one.
                bool rim = x + 1 >= w || x == 0 || y + 1 >= ch[view] || y == 0;
                if (x + 1 < w) { take(view, at + 1); rim |= owner[view][at + 1] != id; }
                if (x > 0) { take(view, at - 1); rim |= owner[view][at - 1] != id; }
                if (y + 1 < ch[view]) { take(view, at + w); rim |= owner[view][at + w] != id; }
                if (y > 0) { take(view, at - w); rim |= owner[view][at - w] != id; }
                if (rim) OtherViews(id, view, at, take);
            }
            return patch.Count == 0 ? null : patch;
        }
    }
}

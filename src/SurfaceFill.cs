/*
 * Finds the connected section of a part's surface under one pixel, for the fill tool and the mask
 * wand. Each of the four paint views is given as a View: who owns each pixel, its packed facing
 * normal, its depth, a picture of the bare part (Look), the paint shown on it and the pixels kept
 * off. A section grows pixel by pixel and stops at another part, a crease sharper than the rules
 * allow, a step in depth, kept-off pixels and paint of another colour (with FollowShading each step
 * is compared with its neighbour instead of with the clicked colour, for the bare picture too).
 * Drawn lines (FindEdges) do not stop it outright: Explore records for every pixel the strongest
 * line that had to be crossed to reach it, so one search holds every section from the finest
 * (stopping at faint lines) to the coarsest (crossing them all). Levels keeps that result; a
 * coarseness is an edge strength, and SectionFor gives the pixels reached without crossing a
 * stronger line. Where a section reaches the edge of its part in one view, the caller's callback
 * offers the matching pixels of the other views, so a section wraps round the part.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LiveryStudio
{
    public static class SurfaceFill
    {
        /// <summary>
        /// The strongest edge value and the coarsest coarseness; one byte a pixel holds a level plus
        /// one, so the top stays below 255.
        /// </summary>
        private const int EdgeTop = 254;

        /// <summary>
        /// Edge strength of every pixel of the view's bare picture: the largest difference in any
        /// colour channel from a 4-neighbour of the same part. Gentle shading changes a little from
        /// pixel to pixel and stays low; a drawn line or a hatch outline stands out. Without a picture
        /// every value is 0, so only shape and paint divide sections.
        /// </summary>
        public static int[] FindEdges(SurfaceFill.View v)
        {
            int w = v.Width, h = v.Height;
            var edges = new int[w * h];
            if (v.Look == null || v.Owner == null) return edges;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x, own = v.Owner[i];
                    if (own == 0) continue;
                    int strongest = 0;
                    if (x + 1 < w && v.Owner[i + 1] == own) strongest = Math.Max(strongest, Step(v.Look[i], v.Look[i + 1]));
                    if (x > 0 && v.Owner[i - 1] == own) strongest = Math.Max(strongest, Step(v.Look[i], v.Look[i - 1]));
                    if (y + 1 < h && v.Owner[i + w] == own) strongest = Math.Max(strongest, Step(v.Look[i], v.Look[i + w]));
                    if (y > 0 && v.Owner[i - w] == own) strongest = Math.Max(strongest, Step(v.Look[i], v.Look[i - w]));
                    edges[i] = Math.Min(strongest, EdgeTop);
                }
            return edges;
        }

        /// <summary>
        /// The edge strength above which a pixel stops a section at this detail: the coarseness of
        /// that detail, since a section at coarseness c crosses every line up to c.
        /// </summary>
        public static int EdgeLimit(float detail)
        {
            return CoarsenessOf(detail);
        }

        /// <summary>
        /// Detail 1 stops at every line (coarseness 0) and detail 0 crosses them all. The square
        /// spends more of the slider on the faint lines, where sections change most: detail 0.45
        /// gives 0.55² × 254 = 77.
        /// </summary>
        public static int CoarsenessOf(float detail)
        {
            float open = 1f - Mathf.Clamp01(detail);
            return Mathf.RoundToInt(open * open * EdgeTop);
        }

        /// <summary>The inverse of CoarsenessOf: 77 gives back about 0.45.</summary>
        public static float DetailOf(int coarseness)
        {
            return 1f - Mathf.Sqrt(Mathf.Clamp(coarseness, 0, EdgeTop) / (float)EdgeTop);
        }

        /// <summary>
        /// Every section round pixel at of the given view, nested by coarseness. Null when that pixel
        /// belongs to no part or is kept off. across(view, pixel, offer) is called for pixels at the
        /// edge of the part in their view and offers the same surface point in the other views.
        /// </summary>
        public static SurfaceFill.Levels Explore(SurfaceFill.View[] views, int view, int at, SurfaceFill.Rules rules, Action<int, int, Action<int, int>> across)
        {
            SurfaceFill.View start = views[view];
            if (start.Owner == null || start.Owner[at] == 0) return null;
            if (start.Blocked != null && start.Blocked[at]) return null;
            var search = new Search(views, rules, across, start.Owner[at], PaintAt(start, at));
            search.Run(view, at);
            return search.Result();
        }

        /// <summary>
        /// Cosine of the angle between two normals packed by Pack. A missing normal (0) gives 0.
        /// </summary>
        public static float Cosine(int a, int b)
        {
            if (a == 0 || b == 0) return 0f;
            float ax = Unpack(a >> 20), ay = Unpack(a >> 10), az = Unpack(a);
            float bx = Unpack(b >> 20), by = Unpack(b >> 10), bz = Unpack(b);
            float lengths = (ax * ax + ay * ay + az * az) * (bx * bx + by * by + bz * bz);
            if (lengths <= 0f) return 0f;
            return (ax * bx + ay * by + az * bz) / Mathf.Sqrt(lengths);
        }

        /// <summary>
        /// A direction in one int: ten bits for each of x, y and z from -1..1, and bit 30 set so a
        /// packed normal is never 0, which stands for none. A zero vector packs to 0.
        /// </summary>
        public static int Pack(Vector3 normal)
        {
            if (normal.sqrMagnitude < 1e-12f) return 0;
            normal.Normalize();
            return 1 << 30 | Quantise(normal.x) << 20 | Quantise(normal.y) << 10 | Quantise(normal.z);
        }

        private static int Quantise(float f)
        {
            return Mathf.Clamp(Mathf.RoundToInt((f + 1f) * 511.5f), 0, 1023);
        }

        private static float Unpack(int bits)
        {
            return (bits & 1023) / 511.5f - 1f;
        }

        /// <summary>The largest difference in one colour channel, for FindEdges.</summary>
        private static int Step(Color32 a, Color32 b)
        {
            return Math.Max(Math.Abs(a.r - b.r), Math.Max(Math.Abs(a.g - b.g), Math.Abs(a.b - b.b)));
        }

        /// <summary>
        /// Difference between two paint colours over four channels, 0..1020. Colours are weighed by
        /// their alpha, so any two fully clear pixels are the same however their colour bytes were
        /// left.
        /// </summary>
        private static int Difference(Color32 a, Color32 b)
        {
            return Math.Abs(a.r * a.a - b.r * b.a) / 255 + Math.Abs(a.g * a.a - b.g * b.a) / 255
                 + Math.Abs(a.b * a.a - b.b * b.a) / 255 + Math.Abs(a.a - b.a);
        }

        private static bool Same(Color32 a, Color32 b)
        {
            return a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a;
        }

        private static Color32 PaintAt(SurfaceFill.View v, int i)
        {
            return v.Paint == null ? default(Color32) : v.Paint[i];
        }

        /// <summary>
        /// One search: a flood that always goes on from the pixel reached across the weakest line,
        /// so each pixel ends with the strongest line on its easiest way from the start.
        /// </summary>
        private sealed class Search
        {
            private readonly SurfaceFill.View[] views;
            private readonly SurfaceFill.Rules rules;
            private readonly Action<int, int, Action<int, int>> across;
            private readonly Action<int, int> offer;
            private readonly int part;
            private readonly Color32 clicked;
            /// <summary>Per view, the level a pixel was reached at plus one; 0 is not reached.</summary>
            private readonly byte[][] reach;
            private readonly bool[][] done;
            private readonly List<int>[] queue = new List<int>[EdgeTop + 1];
            private readonly long[] reachedAt = new long[EdgeTop + 1];
            // The pixel being spread from, read by Offer.
            private int fromView, fromPixel, fromLevel;

            public Search(SurfaceFill.View[] views, SurfaceFill.Rules rules, Action<int, int, Action<int, int>> across, int part, Color32 clicked)
            {
                this.views = views;
                this.rules = rules;
                this.across = across;
                this.part = part;
                this.clicked = clicked;
                reach = new byte[views.Length][];
                done = new bool[views.Length][];
                offer = Offer;
            }

            public void Run(int view, int at)
            {
                Reach(view, at, 0);
                for (int level = 0; level <= EdgeTop; level++)
                {
                    List<int> waiting = queue[level];
                    if (waiting == null) continue;
                    // The list can grow while it is walked: pixels reached without a stronger line
                    // join this same level.
                    for (int k = 0; k < waiting.Count; k++)
                    {
                        int key = waiting[k], v = key >> 24, i = key & 0xFFFFFF;
                        if (done[v][i] || reach[v][i] != level + 1) continue;
                        done[v][i] = true;
                        reachedAt[level]++;
                        Spread(v, i, level);
                    }
                    queue[level] = null;
                }
            }

            private void Spread(int v, int i, int level)
            {
                SurfaceFill.View view = views[v];
                int w = view.Width, x = i % w, y = i / w;
                bool rim = false;
                if (x + 1 < w) rim |= !Try(v, i, v, i + 1, level, true); else rim = true;
                if (x > 0) rim |= !Try(v, i, v, i - 1, level, true); else rim = true;
                if (y + 1 < view.Height) rim |= !Try(v, i, v, i + w, level, true); else rim = true;
                if (y > 0) rim |= !Try(v, i, v, i - w, level, true); else rim = true;
                // Only where the part ends in this view can it go on in another one.
                if (rim && across != null)
                {
                    fromView = v; fromPixel = i; fromLevel = level;
                    across(v, i, offer);
                }
            }

            private void Offer(int v, int i)
            {
                if (v >= 0 && v < views.Length && views[v].Owner != null && i >= 0 && i < views[v].Owner.Length)
                    Try(fromView, fromPixel, v, i, fromLevel, false);
            }

            /// <summary>
            /// Reaches pixel j of view u from pixel i of view v when the rules allow the step. False
            /// only when j belongs to another part (or none), which marks the rim of the part.
            /// </summary>
            private bool Try(int v, int i, int u, int j, int level, bool sameView)
            {
                SurfaceFill.View from = views[v], to = views[u];
                if (to.Owner[j] != part) return false;
                if (done[u] != null && done[u][j]) return true;
                if (to.Blocked != null && to.Blocked[j]) return true;
                // Depths of different views are measured along different normals, so the step is
                // only compared inside one view.
                if (sameView && from.Depth != null && Mathf.Abs(from.Depth[i] - to.Depth[j]) > rules.DepthStep) return true;
                // Neighbours on one triangle, or in one flat paint, compare equal at once.
                if (from.Facing != null && to.Facing != null && from.Facing[i] != to.Facing[j]
                    && Cosine(from.Facing[i], to.Facing[j]) < rules.CreaseCosine) return true;
                Color32 reference = rules.FollowShading ? PaintAt(from, i) : clicked, paint = PaintAt(to, j);
                if (!Same(reference, paint) && Difference(reference, paint) > rules.PaintTolerance) return true;
                if (rules.FollowShading && from.Look != null && to.Look != null && !Same(from.Look[i], to.Look[j])
                    && Difference(from.Look[i], to.Look[j]) > rules.PaintTolerance) return true;
                int edge = to.Edges == null ? 0 : Mathf.Clamp(to.Edges[j], 0, EdgeTop);
                Reach(u, j, Math.Max(level, edge));
                return true;
            }

            private void Reach(int v, int i, int level)
            {
                byte[] levels = reach[v];
                if (levels == null)
                {
                    int size = views[v].Width * views[v].Height;
                    levels = reach[v] = new byte[size];
                    done[v] = new bool[size];
                }
                if (levels[i] != 0 && levels[i] <= level + 1) return;
                levels[i] = (byte)(level + 1);
                (queue[level] ?? (queue[level] = new List<int>())).Add(v << 24 | i);
            }

            /// <summary>
            /// The stops are the coarseness values at which the section grows by a third or more
            /// (and by at least 64 pixels), starting from the first one of 64 pixels or from the
            /// whole section if it is smaller. The kept one stays the same over the widest span of
            /// detail, which is the clearest section round the spot.
            /// </summary>
            public SurfaceFill.Levels Result()
            {
                long total = 0;
                foreach (long n in reachedAt) total += n;
                var stops = new List<int>();
                long size = 0, shown = 0;
                for (int c = 0; c <= EdgeTop; c++)
                {
                    size += reachedAt[c];
                    if (size == 0) continue;
                    bool first = stops.Count == 0 && size >= Math.Min(64L, total);
                    bool grown = stops.Count > 0 && size >= shown + Math.Max(64L, shown / 3);
                    if (first || grown) { stops.Add(c); shown = size; }
                }
                // What little the section still gains after the last stop belongs to it, so the
                // coarsest stop is the whole of what the hard limits enclose.
                if (size > shown)
                    for (int c = EdgeTop; c >= 0; c--)
                        if (reachedAt[c] > 0) { stops[stops.Count - 1] = c; break; }
                int kept = 0;
                float widest = -1f;
                for (int k = 0; k < stops.Count; k++)
                {
                    float span = DetailOf(stops[k]) - (k + 1 < stops.Count ? DetailOf(stops[k + 1]) : 0f);
                    if (span > widest) { widest = span; kept = k; }
                }
                return new SurfaceFill.Levels(reach, stops, kept);
            }
        }

        public class View
        {
            public int Width;
            public int Height;
            public int[] Owner;
            public int[] Facing;
            public float[] Depth;
            public Color32[] Look;
            public Color32[] Paint;
            public bool[] Blocked;
            public int[] Edges;
        }

        /// <summary>
        /// A found section: its pixel count, a mask per view (null where it has no pixel) and each
        /// view's inclusive box, minimum x, minimum y, maximum x, maximum y.
        /// </summary>
        public class Region
        {
            public int Count;
            public bool[][] Mask;
            public int[][] Box;
        }

        public struct Rules
        {
            public int PaintTolerance;
            public float CreaseCosine;
            public float DepthStep;
            public bool FollowShading;
        }

        /// <summary>The sections one search found, from fine to coarse.</summary>
        public class Levels
        {
            private readonly byte[][] reach;
            private readonly List<int> stops;
            private readonly int kept;

            internal Levels(byte[][] reach, List<int> stops, int kept)
            {
                this.reach = reach;
                this.stops = stops;
                this.kept = kept;
            }

            /// <summary>The coarseness of each distinct section, and the index of the clearest.</summary>
            public List<int> Stops(out int kept)
            {
                kept = this.kept;
                return stops;
            }

            /// <summary>The pixels reached without crossing a line stronger than coarseness.</summary>
            public SurfaceFill.Region SectionFor(SurfaceFill.View[] views, int coarseness)
            {
                int limit = Mathf.Clamp(coarseness, 0, EdgeTop) + 1;
                var region = new SurfaceFill.Region { Mask = new bool[views.Length][], Box = new int[views.Length][] };
                for (int v = 0; v < views.Length && v < reach.Length; v++)
                {
                    byte[] levels = reach[v];
                    if (levels == null) continue;
                    int w = views[v].Width;
                    bool[] mask = null;
                    int[] box = null;
                    for (int i = 0; i < levels.Length; i++)
                    {
                        if (levels[i] == 0 || levels[i] > limit) continue;
                        if (mask == null) { mask = new bool[levels.Length]; box = new[] { w, views[v].Height, -1, -1 }; }
                        mask[i] = true;
                        region.Count++;
                        int x = i % w, y = i / w;
                        if (x < box[0]) box[0] = x;
                        if (y < box[1]) box[1] = y;
                        if (x > box[2]) box[2] = x;
                        if (y > box[3]) box[3] = y;
                    }
                    region.Mask[v] = mask;
                    region.Box[v] = box;
                }
                return region;
            }
        }
    }
}

/*
 * Warp grids for imported layers and pins. A grid is a float array: the box it was laid over
 * (west, south, east, north), then side x side points as x, y pairs, row by row from the north,
 * west to east in each row, so k + 1 is east of k and k + side south of it; a 3 x 3 grid has
 * 4 + 18 = 22 numbers. All values are view-frame fractions measured from the frame centre
 * (metres divided by the frame's width or height), the units WarpOf, WarpShown and WarpHidden
 * use. Each point is where the box's matching regular point shows; inside the box a spot moves
 * with the cell around it (bilinear between the cell's four points), outside the box nothing
 * moves. Apply and Redraw resample pictures through the grid by finding, for every output pixel,
 * the warped cell that covers it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LiveryStudio
{
    public static class LayerWarp
    {
        /// <summary>
        /// A picture (fields ox, oy, scale) carried through the warp: new pixels covering where the
        /// picture lands, with their own fields a, b (offset) and c (scale), at the source's pixel
        /// density and with no side longer than side.
        /// </summary>
        public static Color32[] Apply(Color32[] px, int w, int h, float ox, float oy, float scale, float[] warp, int side, out int nw, out int nh, out float a, out float b, out float c)
        {
            float west = ox - scale / 2f, east = ox + scale / 2f, south = oy - scale / 2f, north = oy + scale / 2f;
            // The warp is bilinear in each cell, so the landed picture's bounds are reached at its
            // corners, where its edges cross grid lines, or at grid points inside it.
            int n = SideOf(warp);
            var xs = new List<float> { west, east };
            var ys = new List<float> { south, north };
            for (int i = 0; i < n; i++)
            {
                float gx = Lerp(warp[0], warp[2], i, n), gy = Lerp(warp[1], warp[3], i, n);
                if (gx > west && gx < east) xs.Add(gx);
                if (gy > south && gy < north) ys.Add(gy);
            }
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            foreach (float x in xs)
                foreach (float y in ys)
                {
                    P2 to = Forward(warp, new P2(x, y));
                    minX = Math.Min(minX, to.x); maxX = Math.Max(maxX, to.x);
                    minY = Math.Min(minY, to.y); maxY = Math.Max(maxY, to.y);
                }
            a = (minX + maxX) / 2f;
            b = (minY + maxY) / 2f;
            c = Math.Max(maxX - minX, maxY - minY);
            Placement.Size(c * w / scale, c * h / scale, side, out nw, out nh);
            var back = new Backward(warp);
            float ca = a, cb = b, cc = c;
            Placement.Resample(px, null, w, h, nw, nh, (float u, float v, out float su, out float sv) =>
            {
                su = sv = 0f;
                if (!back.Source(new P2(ca + (u - 0.5f) * cc, cb + (v - 0.5f) * cc), out P2 from)) return false;
                su = (from.x - ox) / scale + 0.5f;
                sv = (from.y - oy) / scale + 0.5f;
                return true;
            }, out Color32[] result, out _);
            return result;
        }

        /// <summary>The same warp on a grid of n x n points over the same box. A grid that already has
        /// n or more points a side comes back as it is, so refining never coarsens a warp.</summary>
        public static float[] Fine(float[] warp, int n)
        {
            if (SideOf(warp) >= n) return warp;
            return PulledAll(New(warp[0], warp[1], warp[2], warp[3], n), p => Forward(warp, p));
        }

        /// <summary>True when every point sits on its regular spot (within 0.00001), so the grid
        /// changes nothing.</summary>
        public static bool Flat(float[] warp)
        {
            int n = SideOf(warp);
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    int k = 4 + 2 * (j * n + i);
                    if (Math.Abs(warp[k] - Lerp(warp[0], warp[2], i, n)) > 1e-5f
                        || Math.Abs(warp[k + 1] - Lerp(warp[3], warp[1], j, n)) > 1e-5f) return false;
                }
            return true;
        }

        /// <summary>Where a spot shows once warped: inside the box it follows its cell, outside it stays.</summary>
        public static P2 Forward(float[] warp, P2 p)
        {
            float w = warp[0], s = warp[1], e = warp[2], n = warp[3];
            if (!(p.x >= w && p.x <= e && p.y >= s && p.y <= n) || e <= w || n <= s) return p;
            int side = SideOf(warp);
            // Rows count from the north, so gy grows southwards.
            float gx = (p.x - w) / (e - w) * (side - 1), gy = (n - p.y) / (n - s) * (side - 1);
            int i = Mathf.Clamp((int)gx, 0, side - 2), j = Mathf.Clamp((int)gy, 0, side - 2);
            float tx = gx - i, ty = gy - j;
            P2 p00 = Point(warp, j * side + i), p10 = Point(warp, j * side + i + 1);
            P2 p01 = Point(warp, (j + 1) * side + i), p11 = Point(warp, (j + 1) * side + i + 1);
            return p00 * ((1 - tx) * (1 - ty)) + p10 * (tx * (1 - ty)) + p01 * ((1 - tx) * ty) + p11 * (tx * ty);
        }

        /// <summary>A flat grid of count x count points over the box west, south, east, north.</summary>
        public static float[] New(float w, float s, float e, float n, int count)
        {
            var warp = new float[4 + 2 * count * count];
            warp[0] = w; warp[1] = s; warp[2] = e; warp[3] = n;
            for (int j = 0; j < count; j++)
                for (int i = 0; i < count; i++)
                {
                    int k = 4 + 2 * (j * count + i);
                    warp[k] = Lerp(w, e, i, count);
                    warp[k + 1] = Lerp(n, s, j, count);
                }
            return warp;
        }

        /// <summary>Point i, counted row by row from the north-west corner.</summary>
        public static P2 Point(float[] warp, int i)
        {
            return new P2(warp[4 + 2 * i], warp[5 + 2 * i]);
        }

        /// <summary>How many points the grid has: side x side.</summary>
        public static int PointsOf(float[] warp)
        {
            return (warp.Length - 4) / 2;
        }

        /// <summary>A copy with point index moved to to; the box stays.</summary>
        public static float[] Pulled(float[] warp, int index, P2 to)
        {
            var pulled = (float[])warp.Clone();
            pulled[4 + 2 * index] = to.x;
            pulled[5 + 2 * index] = to.y;
            return pulled;
        }

        /// <summary>A copy with every point passed through map; the box stays.</summary>
        public static float[] PulledAll(float[] warp, Func<P2, P2> map)
        {
            var pulled = (float[])warp.Clone();
            for (int i = 0; i < PointsOf(warp); i++)
            {
                P2 to = map(Point(warp, i));
                pulled[4 + 2 * i] = to.x;
                pulled[5 + 2 * i] = to.y;
            }
            return pulled;
        }

        /// <summary>
        /// A whole view canvas (w x h, covering the frame) and its materials redrawn through the
        /// warp at the same size: paint moves with the grid, and where it moved away from, inside
        /// the box, the canvas is left clear.
        /// </summary>
        public static void Redraw(Color32[] src, byte[] mi, int w, int h, float[] warp, out Color32[] px, out byte[] outMi)
        {
            var back = new Backward(warp);
            Placement.Resample(src, mi, w, h, w, h, (float u, float v, out float su, out float sv) =>
            {
                su = sv = 0f;
                if (!back.Source(new P2(u - 0.5f, v - 0.5f), out P2 from)) return false;
                su = from.x + 0.5f;
                sv = from.y + 0.5f;
                return true;
            }, out px, out outMi);
        }

        /// <summary>
        /// The grid carried into another frame: every value x becomes x * scale + shift on its own
        /// axis, scale being the old frame's size over the new one's and shift the old centre's
        /// offset from the new, in new-frame fractions. A point at 0.25 of a 10 m frame refit to a
        /// 12.5 m frame on the same centre moves to 0.2.
        /// </summary>
        public static float[] Reframed(float[] warp, P2 scale, P2 shift)
        {
            var moved = new float[warp.Length];
            for (int k = 0; k < warp.Length; k++)
                moved[k] = (k & 1) == 0 ? warp[k] * scale.x + shift.x : warp[k] * scale.y + shift.y;
            return moved;
        }

        /// <summary>Points on a side of the grid: 3 for a 22-number grid.</summary>
        public static int SideOf(float[] warp)
        {
            return (int)Math.Round(Math.Sqrt((warp.Length - 4) / 2.0));
        }

        /// <summary>Whether n numbers can be a grid: the box and side x side points, side 2 or more.</summary>
        public static bool ValidLength(int n)
        {
            if (n < 12 || (n - 4) % 2 != 0) return false;
            int side = (int)Math.Round(Math.Sqrt((n - 4) / 2.0));
            return side * side * 2 + 4 == n;
        }

        /// <summary>The regular spot i of count between from and to.</summary>
        private static float Lerp(float from, float to, int i, int count)
        {
            return i == count - 1 ? to : from + (to - from) * i / (count - 1);
        }

        /// <summary>
        /// The warp run backwards: for a spot where something shows, the spot of the original that
        /// shows there. The warped cells are sorted into buckets by their bounds, so a lookup tries
        /// only the few cells near the spot. Read-only once built, so rows can share it.
        /// </summary>
        private sealed class Backward
        {
            private readonly float[] warp;
            private readonly int side, buckets;
            private readonly float x0, y0, bw, bh;
            private readonly List<int>[] cells;

            public Backward(float[] warp)
            {
                this.warp = warp;
                side = SideOf(warp);
                int count = (side - 1) * (side - 1);
                float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
                for (int i = 0; i < PointsOf(warp); i++)
                {
                    P2 p = Point(warp, i);
                    minX = Math.Min(minX, p.x); maxX = Math.Max(maxX, p.x);
                    minY = Math.Min(minY, p.y); maxY = Math.Max(maxY, p.y);
                }
                buckets = Math.Max(1, side - 1);
                x0 = minX; y0 = minY;
                bw = Math.Max(1e-6f, (maxX - minX) / buckets);
                bh = Math.Max(1e-6f, (maxY - minY) / buckets);
                cells = new List<int>[buckets * buckets];
                for (int c = 0; c < count; c++)
                {
                    Quad(c, out P2 a, out P2 b, out P2 d, out P2 e);
                    int bx0 = Bucket(Math.Min(Math.Min(a.x, b.x), Math.Min(d.x, e.x)), x0, bw);
                    int bx1 = Bucket(Math.Max(Math.Max(a.x, b.x), Math.Max(d.x, e.x)), x0, bw);
                    int by0 = Bucket(Math.Min(Math.Min(a.y, b.y), Math.Min(d.y, e.y)), y0, bh);
                    int by1 = Bucket(Math.Max(Math.Max(a.y, b.y), Math.Max(d.y, e.y)), y0, bh);
                    for (int by = by0; by <= by1; by++)
                        for (int bx = bx0; bx <= bx1; bx++)
                            (cells[by * buckets + bx] ?? (cells[by * buckets + bx] = new List<int>())).Add(c);
                }
            }

            /// <summary>
            /// The original spot for q: inside a warped cell, its place in that cell mapped back to
            /// the regular grid; outside every cell and outside the box, q itself (that part never
            /// moved); inside the box but under no cell, nothing (the paint there moved away).
            /// </summary>
            public bool Source(P2 q, out P2 from)
            {
                float fx = (q.x - x0) / bw, fy = (q.y - y0) / bh;
                if (fx >= 0f && fy >= 0f && fx <= buckets && fy <= buckets)
                {
                    var list = cells[Math.Min((int)fy, buckets - 1) * buckets + Math.Min((int)fx, buckets - 1)];
                    if (list != null)
                        foreach (int c in list)
                        {
                            Quad(c, out P2 a, out P2 b, out P2 d, out P2 e);
                            if (!Unbilinear(q, a, b, d, e, out float s, out float t)) continue;
                            int i = c % (side - 1), j = c / (side - 1);
                            from = new P2(Lerp(warp[0], warp[2], i, side) + s * (warp[2] - warp[0]) / (side - 1),
                                          Lerp(warp[3], warp[1], j, side) - t * (warp[3] - warp[1]) / (side - 1));
                            return true;
                        }
                }
                from = q;
                return !(q.x >= warp[0] && q.x <= warp[2] && q.y >= warp[1] && q.y <= warp[3]);
            }

            private int Bucket(float v, float origin, float size)
            {
                return (int)Mathf.Clamp((float)Math.Floor((v - origin) / size), 0f, buckets - 1);
            }

            /// <summary>Cell c's four points: north-west, north-east, south-west, south-east.</summary>
            private void Quad(int c, out P2 a, out P2 b, out P2 d, out P2 e)
            {
                int i = c % (side - 1), j = c / (side - 1);
                a = Point(warp, j * side + i);
                b = Point(warp, j * side + i + 1);
                d = Point(warp, (j + 1) * side + i);
                e = Point(warp, (j + 1) * side + i + 1);
            }

            /// <summary>
            /// Solves q = (1-s)(1-t) a + s(1-t) b + (1-s) t d + s t e for s and t in 0..1 (with a
            /// hair of slack so neighbouring cells leave no seam): the quadratic in t, then s from
            /// the better-conditioned axis.
            /// </summary>
            private static bool Unbilinear(P2 q, P2 a, P2 b, P2 d, P2 e, out float s, out float t)
            {
                const double Slack = 1e-4;
                double ex = b.x - a.x, ey = b.y - a.y, fx = d.x - a.x, fy = d.y - a.y;
                double gx = a.x - b.x - d.x + e.x, gy = a.y - b.y - d.y + e.y;
                double hx = q.x - a.x, hy = q.y - a.y;
                double k2 = gx * fy - gy * fx;
                double k1 = ex * fy - ey * fx + hx * gy - hy * gx;
                double k0 = hx * ey - hy * ex;
                s = t = 0f;
                double t1, t2;
                if (Math.Abs(k2) <= 1e-9 * Math.Abs(k1))
                {
                    if (k1 == 0) return false;
                    t1 = t2 = -k0 / k1;
                }
                else
                {
                    double disc = k1 * k1 - 4 * k0 * k2;
                    if (disc < 0) return false;
                    double root = -0.5 * (k1 + (k1 < 0 ? -Math.Sqrt(disc) : Math.Sqrt(disc)));
                    t1 = root / k2;
                    t2 = root != 0 ? k0 / root : t1;
                }
                for (int which = 0; which < 2; which++)
                {
                    double tt = which == 0 ? t1 : t2;
                    if (tt < -Slack || tt > 1 + Slack) continue;
                    double dx = ex + gx * tt, dy = ey + gy * tt;
                    double ss = Math.Abs(dx) >= Math.Abs(dy) ? (hx - fx * tt) / dx : (hy - fy * tt) / dy;
                    if (double.IsNaN(ss) || ss < -Slack || ss > 1 + Slack) continue;
                    s = (float)Math.Min(1, Math.Max(0, ss));
                    t = (float)Math.Min(1, Math.Max(0, tt));
                    return true;
                }
                return false;
            }
        }
    }
}

/*
 * A smooth map of a view's plane (metres along the frame's right and up) built from pairs of
 * points: each from point is carried exactly onto its to point. It is a stretch along the two
 * axes plus a smooth pull around each point that fades to nothing at the reach (a Wendland
 * bump, (1 - r)^4 (4r + 1) of the distance over the reach), so paint beyond the reach of every
 * point keeps the stretch alone. Pins use no stretch: paint away from the pins stays put. Point
 * matching fits the stretch to the pairs and pulls only what the stretch leaves over. A map never
 * changes once made, so one map can be read from many threads at once.
 */
using System;
using UnityEngine;

namespace LiveryStudio
{
    public class MatchMap
    {
        private const string TooClose = "Two of the spots are too close together to move apart. Remove one of them and try again.";
        private const string Folds = "These pairs would squash or flip the paint. Check that each pair runs from a spot on the paint to where it belongs.";

        // The stretch: x' = sx x + tx, y' = sy y + ty.
        private readonly float sx, sy, tx, ty;
        // The pulls: centres, each one's weight and the distance at which they fade out.
        private readonly P2[] centres, weights;
        private readonly float reach;

        private MatchMap(float sx, float sy, float tx, float ty, P2[] centres, P2[] weights, float reach)
        {
            this.sx = sx; this.sy = sy; this.tx = tx; this.ty = ty;
            this.centres = centres; this.weights = weights; this.reach = reach;
        }

        /// <summary>
        /// Pins: each from point goes to its to point, paint nearer than reach follows smoothly and
        /// paint further from every pin stays where it is. A pin whose from and to agree holds its
        /// spot. With reach at least 2.5 times the longest pull, a single pin never folds the paint
        /// over.
        /// </summary>
        public static MatchMap Pinned(P2[] from, P2[] to, float reach)
        {
            var pulls = new P2[from.Length];
            for (int i = 0; i < from.Length; i++) pulls[i] = to[i] - from[i];
            return new MatchMap(1f, 1f, 0f, 0f, from, Solve(from, pulls, reach), reach);
        }

        /// <summary>
        /// Point matching: a stretch and shift along each axis fitted to the pairs (least squares),
        /// then smooth pulls that put every from point exactly on its to point. One pair shifts;
        /// two pairs apart along an axis stretch that axis, so the nose and tail of a longer craft
        /// both land. An axis along which the from points hardly spread (under a tenth of the
        /// other's spread) is only shifted. Throws ArgumentException, with a message for the user,
        /// when there is no pair, two spots coincide, or the pairs would squash or mirror the paint.
        /// </summary>
        public static MatchMap Fit(P2[] from, P2[] to)
        {
            if (from == null || to == null || from.Length == 0 || from.Length != to.Length)
                throw new ArgumentException("Click a spot on the paint and then where it belongs first.");
            int n = from.Length;
            float mx = 0f, my = 0f, nx = 0f, ny = 0f;
            for (int i = 0; i < n; i++) { mx += from[i].x; my += from[i].y; nx += to[i].x; ny += to[i].y; }
            mx /= n; my /= n; nx /= n; ny /= n;
            float vx = 0f, vy = 0f, cx = 0f, cy = 0f;
            for (int i = 0; i < n; i++)
            {
                float dx = from[i].x - mx, dy = from[i].y - my;
                vx += dx * dx; vy += dy * dy;
                cx += dx * (to[i].x - nx); cy += dy * (to[i].y - ny);
            }
            // Spread as a standard deviation, in metres; a centimetre is no spread at all.
            float spreadX = (float)Math.Sqrt(vx / n), spreadY = (float)Math.Sqrt(vy / n);
            float least = Math.Max(0.01f, 0.1f * Math.Max(spreadX, spreadY));
            float sx = spreadX >= least ? cx / vx : 1f;
            float sy = spreadY >= least ? cy / vy : 1f;
            // The studio's size range: anything outside it, or a negative factor, is a mistake.
            if (!(sx >= 0.05f && sx <= 20f && sy >= 0.05f && sy <= 20f)) throw new ArgumentException(Folds);
            float tx = nx - sx * mx, ty = ny - sy * my;

            // What the stretch leaves over is pulled into place around each point.
            var left = new P2[n];
            float most = 0f, west = float.MaxValue, east = float.MinValue, south = float.MaxValue, north = float.MinValue;
            for (int i = 0; i < n; i++)
            {
                left[i] = to[i] - new P2(sx * from[i].x + tx, sy * from[i].y + ty);
                most = Math.Max(most, left[i].Length);
                west = Math.Min(west, from[i].x); east = Math.Max(east, from[i].x);
                south = Math.Min(south, from[i].y); north = Math.Max(north, from[i].y);
            }
            if (most < 1e-5f) return new MatchMap(sx, sy, tx, ty, new P2[0], new P2[0], 1f);
            // The pulls reach across the whole set of points, and at least 2.5 times the longest
            // pull, as pins do, so a lone pull cannot fold the paint.
            float reach = Math.Max(2.5f * most, Math.Max(east - west, north - south));
            var map = new MatchMap(sx, sy, tx, ty, from, Solve(from, left, reach), reach);
            for (int i = 0; i < n; i++)
                if (map.Determinant(from[i]) <= 0f) throw new ArgumentException(Folds);
            return map;
        }

        /// <summary>Where p goes.</summary>
        public P2 Apply(P2 p)
        {
            var q = new P2(sx * p.x + tx, sy * p.y + ty);
            for (int i = 0; i < centres.Length; i++)
            {
                float r = (p - centres[i]).Length / reach;
                if (r < 1f) q = q + weights[i] * Bump(r);
            }
            return q;
        }

        /// <summary>The bump at distance r (in reaches): 1 at the centre, 0 from 1 on, smooth throughout.</summary>
        private static float Bump(float r)
        {
            float o = 1f - r;
            return o * o * o * o * (4f * r + 1f);
        }

        /// <summary>How the map stretches area at p; zero or below means the paint folds over there.</summary>
        private float Determinant(P2 p)
        {
            double a = sx, b = 0, c = 0, d = sy;
            for (int i = 0; i < centres.Length; i++)
            {
                P2 off = p - centres[i];
                float r = off.Length / reach;
                if (r >= 1f || r <= 0f) continue;
                // d bump / d p = -20 (1 - r)^3 off / reach^2.
                double o = 1.0 - r, g = -20.0 * o * o * o / (reach * reach);
                a += weights[i].x * g * off.x; b += weights[i].x * g * off.y;
                c += weights[i].y * g * off.x; d += weights[i].y * g * off.y;
            }
            return (float)(a * d - b * c);
        }

        /// <summary>
        /// The weight of each centre's bump so that together they give each centre exactly its
        /// pull: the system of bumps between centres, solved by elimination with partial pivoting.
        /// The bump is positive definite, so only centres on the same spot leave it unsolvable.
        /// </summary>
        private static P2[] Solve(P2[] centres, P2[] pulls, float reach)
        {
            int n = centres.Length;
            var m = new double[n, n + 2];
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++)
                {
                    float r = (centres[i] - centres[j]).Length / reach;
                    m[i, j] = r < 1f ? Bump(r) : 0.0;
                }
                m[i, n] = pulls[i].x;
                m[i, n + 1] = pulls[i].y;
            }
            for (int k = 0; k < n; k++)
            {
                int best = k;
                for (int i = k + 1; i < n; i++) if (Math.Abs(m[i, k]) > Math.Abs(m[best, k])) best = i;
                if (Math.Abs(m[best, k]) < 1e-12) throw new ArgumentException(TooClose);
                if (best != k)
                    for (int j = 0; j < n + 2; j++) { double swap = m[k, j]; m[k, j] = m[best, j]; m[best, j] = swap; }
                for (int i = k + 1; i < n; i++)
                {
                    double f = m[i, k] / m[k, k];
                    if (f == 0) continue;
                    for (int j = k; j < n + 2; j++) m[i, j] -= f * m[k, j];
                }
            }
            var weights = new P2[n];
            var wx = new double[n];
            var wy = new double[n];
            for (int i = n - 1; i >= 0; i--)
            {
                double x = m[i, n], y = m[i, n + 1];
                for (int j = i + 1; j < n; j++) { x -= m[i, j] * wx[j]; y -= m[i, j] * wy[j]; }
                wx[i] = x / m[i, i];
                wy[i] = y / m[i, i];
                weights[i] = new P2((float)wx[i], (float)wy[i]);
            }
            return weights;
        }
    }
}

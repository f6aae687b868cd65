/*
 * Builds the outline of each preset shape as a polygon inside a square of side s. Points picks a
 * shape by number and collects its vertices. Round outlines come from Polar offsets added to a
 * centre, and angular ones from Unit, which reads pairs of 0..1 coordinates and places them with
 * Mapped. Every outline keeps a margin of 6 % of s on each side. Names gives each shape's display
 * name at the index of its shape number.
 */
using System;
using System.Collections.Generic;

namespace LiveryStudio {
    public static class ShapeGeometry {
        public const int Custom = 100;

        /// <summary>
        /// The shape number selects a branch, and any number without a case, 9 included, falls to
        /// the default chevron. The returned vertices are listed in outline order, and for most
        /// shapes the first vertex is not repeated at the end.
        /// </summary>
        public static P2[] Points(int shape, float s) {
            // For s = 100, m = 6, end = 94 and c = 50, so every shape spans roughly 6 to 94 on
            // both axes.
            float m = s * 0.06f, end = s - m, c = s / 2f;
            var v = new List<P2>();
            switch (shape) {
                case 0: // rectangle
                    v.AddRange(new[] { new P2(m, m), new P2(end, m), new P2(end, end), new P2(m, end) });
                    break;
                case 1: // rounded rectangle
                    {
                        // The corner radius is 18 % of s, so for s = 100 each corner arc has
                        // radius 18 around a centre 24 in from two sides.
                        float r = s * 0.18f;
                        float[] ang = { 270f, 0f, 90f, 180f };
                        // The corners go in the order (end-r, m+r), (end-r, end-r), (m+r, end-r),
                        // (m+r, m+r). Each arc sweeps 90 degrees from the angle where the previous
                        // one stopped, so the straight sides come from joining one arc's last
                        // point to the next arc's first.
                        for (int cnr = 0; cnr < 4; cnr++) {
                            float cx = cnr < 2 ? end - r : m + r, cy = cnr == 0 || cnr == 3 ? m + r : end - r;
                            var ctr = new P2(cx, cy);
                            for (int t = 0; t <= 12; t++)
                                v.Add(ctr + Polar((ang[cnr] + 90f * t / 12f) * (float)Math.PI / 180f, r));
                        }
                    }
                    break;
                case 2: // ellipse
                    // Both axes use the same radius c - m, so within the square this traces a
                    // circle sampled at 160 points.
                    for (int t = 0; t < 160; t++)
                        v.Add(new P2(c, c) + Polar(2f * (float)Math.PI * t / 160f, c - m));
                    break;
                case 3: // triangle
                    v.AddRange(new[] { new P2(c, m), new P2(end, end), new P2(m, end) });
                    break;
                case 4: // right triangle
                    v.AddRange(new[] { new P2(m, m), new P2(end, end), new P2(m, end) });
                    break;
                case 5: // diamond
                    v.AddRange(new[] { new P2(c, m), new P2(end, c), new P2(c, end), new P2(m, c) });
                    break;
                case 6: // hexagon
                    // The first vertex is at angle 0, so one corner points along +x rather than a
                    // flat side.
                    for (int t = 0; t < 6; t++)
                        v.Add(new P2(c, c) + Polar(t * (float)Math.PI / 3f, c - m));
                    break;
                case 7: // star
                    // Ten points alternate between the outer radius and 42 % of it, starting at
                    // angle -π/2, which gives five tips and five notches.
                    for (int t = 0; t < 10; t++)
                        v.Add(new P2(c, c) + Polar(-(float)Math.PI / 2f + t * (float)Math.PI / 5f,
                            t % 2 == 0 ? c - m : (c - m) * 0.42f));
                    break;
                case 8: // arrow
                    // The shaft runs from 0.35s to 0.65s across, and the head starts at 0.58s and
                    // reaches its point at (end, c).
                    v.AddRange(new[] { new P2(m, s * 0.35f), new P2(s * 0.58f, s * 0.35f), new P2(s * 0.58f, m), new P2(end, c), new P2(s * 0.58f, end), new P2(s * 0.58f, s * 0.65f), new P2(m, s * 0.65f) });
                    break;
                case 10: // trapezoid
                    // From here on, shapes are given as x,y pairs in a 0..1 box. Unit scales them
                    // into the margin box, so 0 lands on m and 1 lands on end.
                    Unit(v, s, 0.24f, 0f, 0.76f, 0f, 1f, 1f, 0f, 1f);
                    break;
                case 11: // right trapezoid
                    Unit(v, s, 0f, 0f, 0.62f, 0f, 1f, 1f, 0f, 1f);
                    break;
                case 12: // parallelogram
                    Unit(v, s, 0.3f, 0f, 1f, 0f, 0.7f, 1f, 0f, 1f);
                    break;
                case 13: // pentagon
                    for (int t = 0; t < 5; t++) v.Add(new P2(c, c) + Polar(-(float)Math.PI / 2f + t * (float)Math.PI * 2f / 5f, c - m));
                    break;
                case 14: // octagon
                    for (int t = 0; t < 8; t++) v.Add(new P2(c, c) + Polar((float)Math.PI / 8f + t * (float)Math.PI / 4f, c - m));
                    break;
                case 15: // cross
                    Unit(v, s, 0.33f, 0f, 0.67f, 0f, 0.67f, 0.33f, 1f, 0.33f, 1f, 0.67f, 0.67f, 0.67f, 0.67f, 1f, 0.33f, 1f, 0.33f, 0.67f, 0f, 0.67f, 0f, 0.33f, 0.33f, 0.33f);
                    break;
                case 16: // semicircle
                    // The angles run from π to 2π around a unit-box centre of y = 0.75. The arc
                    // rises from y = 0.75 to 0.25 and comes back, which leaves the flat edge at
                    // 0.75 and the half-disc centred vertically.
                    for (int t = 0; t <= 40; t++)
                    {
                        double a = Math.PI + Math.PI * t / 40.0;
                        v.Add(Mapped(s, 0.5f + 0.5f * (float)Math.Cos(a), 0.75f + 0.5f * (float)Math.Sin(a)));
                    }
                    break;
                case 17: // quarter circle
                    // The corner (0,1) comes first. The arc that follows is centred on that corner
                    // with radius 1 and runs from (0,0) at angle -π/2 to (1,1) at angle 0.
                    v.Add(Mapped(s, 0f, 1f));
                    for (int t = 0; t <= 28; t++)
                    {
                        double a = -Math.PI / 2.0 + Math.PI / 2.0 * t / 28.0;
                        v.Add(Mapped(s, (float)Math.Cos(a), 1f + (float)Math.Sin(a)));
                    }
                    break;
                case 18: // ring
                    // The outer circle is traced forward and the inner circle, at 62 % of the
                    // radius, backward. Both include their angle-0 point twice, which joins them
                    // into one outline through a seam at angle 0.
                    for (int t = 0; t <= 40; t++) v.Add(new P2(c, c) + Polar(2f * (float)Math.PI * t / 40f, c - m));
                    for (int t = 40; t >= 0; t--) v.Add(new P2(c, c) + Polar(2f * (float)Math.PI * t / 40f, (c - m) * 0.62f));
                    break;
                case 19: // lightning
                    Unit(v, s, 0.56f, 0f, 0.16f, 0.56f, 0.44f, 0.56f, 0.32f, 1f, 0.86f, 0.38f, 0.56f, 0.38f, 0.78f, 0f);
                    break;
                case 20: // crescent
                    // This outer arc, of radius 0.5 in the unit box, runs from π/3 to 5π/3 through
                    // the left side. At 5π/3 it reaches (0.75, 0.067).
                    for (int t = 0; t <= 32; t++)
                    {
                        double a = Math.PI / 3.0 + (Math.PI * 5.0 / 3.0 - Math.PI / 3.0) * t / 32.0;
                        v.Add(Mapped(s, 0.5f + 0.5f * (float)Math.Cos(a), 0.5f + 0.5f * (float)Math.Sin(a)));
                    }
                    // The inner arc is centred at (0.75, 0.5) with radii 0.3 and 0.433. At t = 0
                    // it would start at (0.75, 0.067) and at t = 24 it would end at (0.75, 0.933),
                    // the outer arc's two ends. The loop skips both of those points and bows left
                    // to x = 0.45 at its middle.
                    for (int t = 1; t < 24; t++)
                    {
                        float u = t / 24f;
                        double a = Math.PI * 3.0 / 2.0 - Math.PI * u;
                        v.Add(Mapped(s, 0.75f + 0.3f * (float)Math.Cos(a), 0.5f + 0.433f * (float)Math.Sin(a)));
                    }
                    break;
                case 21: // shield
                    Unit(v, s, 0f, 0f, 1f, 0f, 1f, 0.52f, 0.86f, 0.76f, 0.5f, 1f, 0.14f, 0.76f, 0f, 0.52f);
                    break;
                case 22: // splinter shard
                    Unit(v, s, 0.08f, 0.22f, 0.58f, 0f, 0.72f, 0.3f, 1f, 0.24f, 0.66f, 1f, 0.5f, 0.62f, 0f, 0.78f);
                    break;
                case 23: // double chevron
                    // Two chevrons are traced as one outline. The first returns to (0,0), the path
                    // runs along the top edge to x = 0.44 to trace the second, and it then comes
                    // back to (0,0).
                    Unit(v, s, 0f, 0f, 0.28f, 0f, 0.56f, 0.5f, 0.28f, 1f, 0f, 1f, 0.28f, 0.5f, 0f, 0f, 0.44f, 0f, 0.72f, 0f, 1f, 0.5f, 0.72f, 1f, 0.44f, 1f, 0.72f, 0.5f, 0.44f, 0f, 0f, 0f);
                    break;
                default: // chevron
                    v.AddRange(new[] { new P2(m, m), new P2(s * 0.62f, m), new P2(end, c), new P2(s * 0.62f, end), new P2(m, end), new P2(s * 0.38f, c) });
                    break;
            }
            return v.ToArray();
        }

        /// <summary>
        /// This maps 0..1 onto the same margin box as m and end. For s = 100, x = 0 gives 6, x =
        /// 0.5 gives 50 and x = 1 gives 94.
        /// </summary>
        static P2 Mapped(float s, float x, float y) {
            return new P2(s * (0.06f + 0.88f * x), s * (0.06f + 0.88f * y));
        }

        /// <summary>
        /// The values are read two at a time as one vertex each, in order, so the count must be
        /// even or xy[i + 1] runs past the end.
        /// </summary>
        static void Unit(List<P2> into, float s, params float[] xy) {
            for (int i = 0; i < xy.Length; i += 2)
                into.Add(Mapped(s, xy[i], xy[i + 1]));
        }

        /// <summary>
        /// The angle is in radians and the result is an offset from the origin, so callers add the
        /// centre themselves.
        /// </summary>
        static P2 Polar(float angle, float radius) {
            return new P2((float)Math.Cos(angle) * radius, (float)Math.Sin(angle) * radius);
        }

        /// <summary>
        /// Index n names shape number n. Index 9 is "Chevron", matching the default branch that 9
        /// reaches.
        /// </summary>
        public static readonly string[] Names = {
            "Rectangle", "Rounded rectangle", "Ellipse", "Triangle", "Right triangle",
            "Diamond", "Hexagon", "Star", "Arrow", "Chevron", "Trapezoid", "Right trapezoid",
            "Parallelogram", "Pentagon", "Octagon", "Cross", "Semicircle", "Quarter circle",
            "Ring", "Lightning bolt", "Crescent", "Shield", "Splinter shard", "Double chevron"
        };
    }
}

/*
 * Works out how strongly a brush tip covers a pixel at a given offset from its centre and how far
 * apart stamps fall along a stroke. It also has two helpers that lock a drag to a direction or a
 * line. Coverage builds a CoverageProfile on every call. A caller stamping many pixels can keep
 * one profile and call At or AtSquaredDistance, reusing the values worked out from the radius.
 */
using System;

namespace LiveryStudio {
    // The pixel arithmetic behind the brush, kept free of Unity types.
    public static class StrokeMath {
        // Coverage of a tip of radius r, hardness hardness, at offset (dx,dy).
        public static float Coverage(BrushTip tip, float dx, float dy, float r, float hardness) {
            return new CoverageProfile(tip, r, hardness).At(dx, dy);
        }

        // Stamp spacing for a tip of the given diameter.
        public static float Spacing(float diameter) {
            // The spacing is 35 % of the diameter, clamped to 0.4..3. A diameter of 4 gives 1.4,
            // and a diameter of 20 gives 7, which is clamped to 3.
            return Math.Max(0.4f, Math.Min(3f, diameter * 0.35f));
        }

        // Snap a direction to the nearest 45 degrees.
        public static void Snap45(float dx, float dy, out float x, out float y) {
            const double tau = Math.PI / 4;
            // For dx = 1 and dy = 0.9, the angle is about 0.733 rad, which is 0.93 steps of π/4.
            // That rounds to 1, so the output is (0.707, 0.707), always of unit length.
            double a = Math.Round(Math.Atan2(dy, dx) / tau) * tau;
            x = (float)Math.Cos(a); y = (float)Math.Sin(a);
        }

        // Project onto the line u through o.
        public static void Along(float ox, float oy, float ux, float uy,
                                 float px, float py, out float x, out float y) {
            // t is the signed distance along the line only when u has unit length, as Snap45's
            // output does.
            float t = (px - ox) * ux + (py - oy) * uy;
            x = ox + ux * t; y = oy + uy * t;
        }

        // A tip's coverage with its per-radius values worked out once.
        internal readonly struct CoverageProfile {
            readonly BrushTip tip;
            readonly float radius, coreSquared, edgeSquared, hard, feather;

            public CoverageProfile(BrushTip tip, float radius, float hardness) {
                this.tip = tip;
                this.radius = radius;
                edgeSquared = radius * radius;
                // Hardness is clamped to 0..1 and also capped at 1 - 1.25/radius, so small tips
                // always keep a soft edge. With radius 5 and hardness 1, hard becomes 0.75, and
                // any radius of 1.25 or less gives hard 0.
                hard = Math.Max(0f, Math.Min(Math.Min(hardness, 1f - 1.25f / radius), 1f));
                // The floor keeps the division in AtDistance finite even if hard reaches 1.
                feather = Math.Max(0.001f, 1f - hard);
                float core = radius * hard;
                coreSquared = core * core;
            }

            public float At(float dx, float dy) {
                // A square tip measures the larger of the two axis offsets, so its coverage is
                // constant along square rings rather than circles.
                if (tip == BrushTip.Square) return AtDistance(Math.Max(Math.Abs(dx), Math.Abs(dy)));
                return AtSquaredDistance(dx * dx + dy * dy);
            }

            public float AtSquaredDistance(float squared) {
                if (squared > edgeSquared) return 0;
                // A Round tip inside its hard core returns 1 without a square root. A Soft tip
                // never takes this path, because its curve falls from the very centre.
                if (tip == BrushTip.Round && squared <= coreSquared) return 1;
                return AtDistance((float)Math.Sqrt(squared));
            }

            /// <summary>
            /// With radius 10 and hard 0.5, the feather is 0.5. A distance of 7.5 normalises to
            /// 0.75, giving 1 - 0.25/0.5 = 0.5. A Soft tip at that distance has 0.25 remaining and
            /// gives 0.0625 × 2.5 = 0.156.
            /// </summary>
            float AtDistance(float distance) {
                float normalised = distance / radius;
                if (normalised > 1) return 0;
                if (tip == BrushTip.Soft) {
                    float remaining = 1 - normalised;
                    return remaining * remaining * (3 - 2 * remaining);
                }
                if (normalised <= hard) return 1;
                return Math.Max(0f, 1f - (normalised - hard) / feather);
            }
        }
    }
}

/*
 * Unwraps points on a craft's rounded shell into flat design coordinates and back, treating the
 * shell as a cylinder: arc length around it and distance along it, with arcHorizontal choosing
 * which becomes x. With a ShellProfile set, each method first builds the one-station map for its
 * point through Station or At, whose copy has no profile, and reruns itself on that copy. FitShell
 * finds the circle a sampled ring lies on. UnderWing and AlongWing drop points behind a wing or
 * lay them along its face, and Pointer and Direction turn rays and coordinates into positions. The
 * enums list tools, commands, brush tips and shapes.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
namespace LiveryStudio
{
    internal struct WrapMap
    {
        /// <summary>
        /// top counts only when its squared length exceeds 0.5; left zero, TopAngle uses radial as
        /// up.
        /// </summary>
        public Vector3 anchor, centre, axis, radial, tangent, top;
        /// <summary>
        /// arcSign and axialSign multiply the unwrapped coordinates, so they set which way x and y
        /// run; Station copies them unchanged.
        /// </summary>
        public float radius, arcSign, axialSign;
        public bool arcHorizontal;
        public ShellProfile profile;
        public WingFloor wing;
        /// <summary>
        /// Ramps the extra reach in AlongWing over a quarter turn, and in WingReach marks the
        /// quarter arc past which reach grows.
        /// </summary>
        const float Shoulder = 1.5707964f; // 90°
        /// <summary>
        /// The cut-off angle from up when the wing has no usable normal.
        /// </summary>
        const float NoFloorLimit = 1.7453293f; // 100°
        const float FloorSlack = 0.04f;
        /// <summary>
        /// FitShell takes its count from the ring it is given, not from this constant; with 24
        /// samples its step runs from 2 to 8.
        /// </summary>
        public const int RingSamples = 24;

        // Which radial direction is up, so "past the shoulder" means past the wing instead.
        float TopAngle(out Vector3 up, out Vector3 side)
        {
            up = top.sqrMagnitude > 0.5f ? top : radial;
            // waterline is up's angle from radial toward tangent, the same angle Coordinates
            // measures; side is a quarter turn further round in that plane.
            float waterline = Mathf.Atan2(Vector3.Dot(up, tangent), Vector3.Dot(up, radial));
            side = tangent * Mathf.Cos(waterline) - radial * Mathf.Sin(waterline);
            return waterline;
        }
        // Below the wing's slope, clamped at its vertical ends. The slope comes from the mesh
        // (0f normal where there is none) and its sides from where the face meets the hull.
        bool UnderWing(Vector3 shellPoint)
        {
            if (!wing.On) return false;
            Vector3 outward, sideways; TopAngle(out outward, out sideways);
            Vector3 offset = shellPoint - centre;
            float reach = Vector3.Dot(offset, outward);
            // A normal with squared length under 0.5 counts as absent, and then only the angle
            // from up decides: straight down (180°) is under the wing, 90° is not.
            if (wing.Normal.sqrMagnitude < 0.5f)
                return Mathf.Abs(Mathf.Atan2(Vector3.Dot(offset, sideways), reach)) > NoFloorLimit;
            Vector3 c = wing.Point - centre;
            float cs = Vector3.Dot(c, sideways), co = Vector3.Dot(c, outward);
            // The plane's change in outward height per unit sideways; the divisor is kept at 0.5
            // or more, so it stays positive.
            float slope = -Vector3.Dot(wing.Normal, sideways)
                / Mathf.Max(0.5f, Vector3.Dot(wing.Normal, outward));
            float floor = co, side = cs < 0f ? -radius : radius;
            // Three passes alternate between the plane's height at side and the ring's sideways
            // extent at that height, closing in on where plane meets hull. E.g. radius 1, cs 0.5,
            // co 0, slope 0: floor 0, side 1, unchanged after that.
            for (int i = 0; i < 3; i++)
            {
                // Capping the floor at 0.95 radius keeps side at least about 0.31 radius from the
                // middle.
                floor = Mathf.Clamp(co + slope * (side - cs), -radius, radius * 0.95f);
                side = (cs < 0f ? -1f : 1f) * Mathf.Sqrt(Mathf.Max(0f, radius * radius - floor * floor));
            }
            // Only this one height is compared: with floor 0, reach -0.05 is excluded and -0.03
            // kept.
            return reach < floor - FloorSlack;
        }

        // Which of 24 samples are on a circle, and its centre and radius.
        // A rounded rectangle can look circular over half of itself, so every circle is traced
        // through the whole ring and the one that collects the most points without a gap wins
        // over the one that looks best over one side of it.
        public static bool FitShell(Vector2[] ring, bool[] seen, float guess,
            out Vector2 middle, out float size)
        {
            middle = Vector2.zero; size = 0f;
            int count = ring.Length, best = 0;
            float bestScore = float.MaxValue;
            var used = new bool[count]; var bestUsed = new bool[count];
            // Each candidate is the circle through three seen samples step apart, tried from every
            // start index.
            for (int step = 2; step <= count / 3; step++)
            for (int from = 0; from < count; from++)
            {
                int m = (from + step) % count, far = (from + step * 2) % count;
                if (!seen[from] || !seen[m] || !seen[far]) continue;
                Vector2 c; float sizeOf;
                if (!FitCircle(ring[from], ring[m], ring[far], out c, out sizeOf)) continue;
                // With guess 10 only radii from 4 to 16 are traced.
                if (sizeOf < guess * 0.4f || sizeOf > guess * 1.6f) continue;
                int hits = 0, run = 0, longest = 0; float spread = 0f;
                // Two laps: the first sets hits, error and used; the second only extends run, so a
                // run crossing index 0 is measured whole.
                for (int reading = 0; reading < count * 2; reading++)
                {
                    int p = reading % count;
                    bool fits = false;
                    if (seen[p])
                    {
                        float dx = ring[p].x - c.x, dy = ring[p].y - c.y;
                        float off = Mathf.Abs(Mathf.Sqrt(dx * dx + dy * dy) - sizeOf);
                        // A sample fits within 3.5% of the radius of the circle, e.g. 0.35 at
                        // radius 10; unseen samples never fit and break a run.
                        fits = off <= sizeOf * 0.035f;
                        if (reading < count && fits) { hits++; spread += off; }
                    }
                    if (reading < count) used[p] = fits;
                    run = fits ? run + 1 : 0;
                    // The cap stops a ring that fits everywhere from reporting a run of up to
                    // twice count.
                    longest = Math.Max(longest, Math.Min(run, count));
                } // around the back and on with it, so a run may wrap past the start
                if (hits < 9 || longest < 7) continue; // most of a shell, contiguous
                // More hits wins; equal hits go to the smaller summed error, and an equal later
                // candidate never replaces an earlier one.
                if (hits < best || (hits == best && spread >= bestScore)) continue;
                best = hits; bestScore = spread; middle = c; size = sizeOf;
                // used is rewritten on every trace, so the winner's flags are copied out.
                Array.Copy(used, bestUsed, count);
            }
            if (best == 0) return false;
            // Re-solve over everything the fit agreed with.
            LeastSquaresCircle(ring, bestUsed, ref middle, ref size);
            return true;
        }
        /// <summary>
        /// Least-squares circle about the mean of the flagged points; FitShell passes at least 9
        /// flags, so n is never zero from there.
        /// </summary>
        static void LeastSquaresCircle(Vector2[] points, bool[] use, ref Vector2 middle, ref float size)
        {
            double mx = 0, my = 0; int n = 0;
            for (int i = 0; i < points.Length; i++) if (use[i]) { mx += points[i].x; my += points[i].y; n++; }
            mx /= n; my /= n;
            double a = 0, b = 0, c = 0, d = 0, e = 0, f = 0;
            for (int i = 0; i < points.Length; i++)
            {
                if (!use[i]) continue;
                // Writing the circle as u² + v² = 2ux + 2vy + k, the sums give d = 2(ax + by), e =
                // 2(bx + cy) and, since u and v average to zero, k = f/n.
                double u = points[i].x - mx, v = points[i].y - my, w = u * u + v * v;
                a += u * u; b += u * v; c += v * v; d += u * w; e += v * w; f += w;
            }
            double det = a * c - b * b;
            // Points in a line leave the caller's circle as it was.
            if (Math.Abs(det) < 1e-12) return;
            double x = (d * c - e * b) / (2 * det), y = (e * a - d * b) / (2 * det);
            middle = new Vector2((float)(x + mx), (float)(y + my));
            // k equals r² - x² - y², so r² = x² + y² + f/n.
            size = (float)Math.Sqrt(x * x + y * y + f / n);
        }
        // The circle through three points, or nothing for three in a line.
        public static bool FitCircle(Vector2 a, Vector2 b, Vector2 c, out Vector2 middle, out float size)
        {
            middle = Vector2.zero; size = 0f;
            // d is four times the triangle's signed area; near zero means the points are nearly in
            // a line.
            float d = 2f * (a.x * (b.y - c.y) + b.x * (c.y - a.y) + c.x * (a.y - b.y));
            if (Mathf.Abs(d) < 1e-4f) return false;
            float aa = a.x * a.x + a.y * a.y, bb = b.x * b.x + b.y * b.y, cc = c.x * c.x + c.y * c.y;
            // E.g. (1,0), (0,1), (-1,0) give d = 4, centre (0,0) and size 1.
            middle = new Vector2((aa * (b.y - c.y) + bb * (c.y - a.y) + cc * (a.y - b.y)) / d,
                                 (aa * (c.x - b.x) + bb * (a.x - c.x) + cc * (b.x - a.x)) / d);
            float dx = a.x - middle.x, dy = a.y - middle.y;
            size = Mathf.Sqrt(dx * dx + dy * dy);
            return true;
        }

        public static bool AllowAttachedProjection(bool roundNeighbour, int view)
        { return roundNeighbour || view == 0; }
        public Vector3 Right { get { return arcHorizontal ? tangent * arcSign : axis * axialSign; } }
        public Vector3 Up { get { return arcHorizontal ? axis * axialSign : tangent * arcSign; } }
        public bool Coordinates(Vector3 point, out float x, out float y)
        {
            return Coordinates(point, false, out x, out y);
        }
        // The map of the ring around one station of the profile's run.
        public WrapMap Station(float s)
        {
            if (profile == null) return this;
            var m = this;
            profile.At(s, out m.centre, out m.radius);
            // Clearing profile sends the copy down the plain-circle path, so its calls don't
            // recurse.
            m.profile = null;
            return m;
        }
        float StationOf(float x, float y)
        {
            // The anchor's station plus the design's along-axis coordinate, multiplied by
            // axialSign.
            return Vector3.Dot(anchor - profile.origin, axis)
                + (arcHorizontal ? y : x) * axialSign;
        }
        // The map a layer's point really lies along, wherever the run has got it.
        public WrapMap At(float x, float y)
        { return profile != null ? Station(StationOf(x, y)) : this; }
        // Around the ring first, then along.
        public bool Coordinates(Vector3 point, bool attachedSurface, out float x, out float y)
        {
            if (profile != null)
                return Station(Vector3.Dot(point - profile.origin, axis))
                    .Coordinates(point, attachedSurface, out x, out y);
            x = y = 0f;
            Vector3 offset = point - centre;
            // Measured from anchor, so the along coordinate is zero at the anchor's station.
            float axial = Vector3.Dot(point - anchor, axis) * axialSign;
            float radial = Vector3.Dot(offset, this.radial), tangent = Vector3.Dot(offset, this.tangent);
            float d = radial * radial + tangent * tangent;
            // Accepted squared distance is 0.6 to 1.6 radius squared, about 0.77 to 1.26 radii;
            // attached points have no outer limit.
            if (d < this.radius * this.radius * 0.6f || (!attachedSurface && d > this.radius * this.radius * 1.6f)) return false;
            float angle = Mathf.Atan2(tangent, radial);
            if (!attachedSurface && UnderWing(point)) return false; // flat debris behind the wing
            // Past 90° it carries on along the wing's face (arcs) and its nearest skirt (axis)
            // instead of turning the corner at the hip. The curve is continuous through 90°,
            // so every point has exactly one place on it; where two skirts would meet, the
            // nearest one wins.
            float unwrapped = angle * radius;
            // Inside the radius the plain arc stands: 0.5 rad on radius 2 gives 1.
            if (attachedSurface && d > this.radius * this.radius)
                unwrapped = AlongWing(angle, Mathf.Sqrt(d));
            unwrapped *= arcSign;
            x = arcHorizontal ? unwrapped : axial;
            y = arcHorizontal ? axial : unwrapped;
            return true;
        }
        // Where a point past 90° lands along the curve, ringwards and tailwards of the wing's face.
        float AlongWing(float angle, float reach)
        {
            Vector3 up, side;
            float waterline = TopAngle(out up, out side);
            // Wrapped to -π..π so its sign tells which side of the top the point is on.
            float past = angle - waterline;
            while (past > Mathf.PI) past -= Mathf.PI * 2f;
            while (past < -Mathf.PI) past += Mathf.PI * 2f;
            float out_ = reach * Mathf.Cos(past), aside = reach * Mathf.Abs(Mathf.Sin(past));
            float along;
            // Beyond the radius in height: the plain arc plus the extra reach, weighted by how far
            // round, up to a quarter turn.
            if (Mathf.Abs(out_) >= radius) along = past * radius + (reach - radius)
                * Mathf.Clamp(past / Shoulder, -1f, 1f);
            else { float f = Mathf.Acos(out_ / radius);
                   along = Mathf.Sign(past) * (f * radius + aside - radius * Mathf.Sin(f)); }
            return waterline * radius + along;
        }
        // Where a shell point sits on the curve, for links: the curve's outward direction at
        // that point, how far out it reaches and how far from the top it is.
        public void WingReach(float x, float y, out Vector3 outwards, out float reach, out float distance)
        {
            if (profile != null)
            {
                var m = At(x, y);
                m.WingReach(x, y, out outwards, out reach, out distance);
                return;
            }
            Vector3 up, side; float waterline = TopAngle(out up, out side);
            // The coordinate times arcSign minus the waterline's arc length; DistanceFromTop
            // returns its absolute value.
            float position = (arcHorizontal ? x : y) * arcSign - waterline * radius;
            outwards = side * (position < 0f ? -1f : 1f);
            distance = Mathf.Abs(position);
            // Radius 1, distance 2 gives 1 + (2 - 1.571) ≈ 1.43.
            reach = radius + Mathf.Max(0f, distance - radius * Shoulder);
        }
        // How far a coordinate along the curve is from where its waterline stands.
        public float DistanceFromTop(float x, float y)
        {
            if (profile != null)
            {
                var m = At(x, y); return m.DistanceFromTop(x, y);
            }
            Vector3 up, side; float waterline = TopAngle(out up, out side);
            return Mathf.Abs((arcHorizontal ? x : y) * arcSign - waterline * radius);
        }
        // The point the pointer ray hits, around the craft or along the profile's run.
        public bool Pointer(Vector3 origin, Vector3 direction, out float x, out float y)
        {
            x = y = 0f;
            if (profile == null) return PointerOnCylinder(origin, direction, out x, out y, out float _);
            // Starts at the anchor's station; each pass hits that station's cylinder and moves s
            // by the hit's axial offset from that station's centre.
            float s = Vector3.Dot(anchor - profile.origin, axis);
            // Always four passes; x and y come from the last.
            for (int pass = 0; pass < 4; pass++)
            {
                if (!Station(s).PointerOnCylinder(origin, direction, out x, out y, out float along)) return false;
                s += along;
            }
            return true;
        }
        bool PointerOnCylinder(Vector3 origin, Vector3 direction, out float x, out float y, out float axialHit)
        {
            x = y = axialHit = 0f;
            Vector3 o = origin - centre;
            // Dropping the axis parts turns the cylinder into a circle in the plane across the
            // axis.
            Vector3 oh = o - axis * Vector3.Dot(o, axis);
            Vector3 dh = direction - axis * Vector3.Dot(direction, axis);
            float a = Vector3.Dot(dh, dh);
            if (a < 1e-6f) return false;
            float b = Vector3.Dot(oh, dh);
            // Near root of a t² + 2bt + (|oh|² - r²) = 0; a negative discriminant is clamped to
            // zero, so a miss lands at its closest approach to the axis.
            float t = (-b - Mathf.Sqrt(Mathf.Max(0f, b * b - a * (Vector3.Dot(oh, oh) - radius * radius)))) / a;
            // From inside the cylinder the near root lies behind the origin, so the far root is
            // taken.
            if (t < 0f && (b * b - a * (Vector3.Dot(oh, oh) - radius * radius)) > 0f)
                t = (-b + Mathf.Sqrt(b * b - a * (Vector3.Dot(oh, oh) - radius * radius))) / a;
            if (t < 0f) return false;
            Vector3 side = oh + dh * t;
            if (side.sqrMagnitude < 1e-6f) return false;
            float height = Vector3.Dot(o + direction * t, axis);
            axialHit = height;
            // Pushed out to exactly the radius, so only the wing test in Coordinates can reject
            // it.
            return Coordinates(centre + axis * height + side.normalized * radius, out x, out y);
        }
        // The step along the craft and the direction outward, for a coordinate.
        public bool Direction(float x, float y, out Vector3 origin, out Vector3 outward)
        {
            if (profile != null) return At(x, y).Direction(x, y, out origin, out outward);
            float location = (arcHorizontal ? x : y) * arcSign / radius;
            float height = (arcHorizontal ? y : x) * axialSign;
            origin = centre + axis * (Vector3.Dot(anchor - centre, axis) + height);
            outward = radial * Mathf.Cos(location) + tangent * Mathf.Sin(location);
            // Fails past half a turn or under the wing; origin and outward are set either way.
            return Mathf.Abs(location) <= Mathf.PI && !UnderWing(origin + outward * radius);
        }
    }
    /// <summary>
    /// Values follow declaration order from 0, so inserting a name renumbers every later one.
    /// </summary>
    public enum Icon
    {
        Move, Brush, Eraser, Fill, Gradient, Eyedropper, Shapes, Text, Image, Mask,
        Line, DashedLine, Mirror, Undo, Redo,
        Eye, EyeOff, Duplicate, Trash, Up, Down, Bake, Lock, Unlock, FlipH, FlipV,
        AlignLeft, AlignCentre, AlignRight, Bold, Italic, Frame, Close, 
        ChevronDown, ChevronRight, Swap, Stamp,
        FreeShape, EditPoints, Link, NewLayer
    };
    public enum Command
    {
        None, Move, Brush, Eraser, Fill, Gradient, Eyedropper, Shape, Line, Text, Image,
        Stamp, Mask, SwapColours, SizeDown, SizeUp, Undo, Redo, Copy, Cut, Paste, Duplicate,
        Delete, NudgeLeft, NudgeRight, NudgeUp, NudgeDown, Cancel, Open, Save, SaveAs,
        Frame, ViewTop, ViewSide, ViewThreeQuarter, ViewUnder, Help, FreeShape, Confirm,
        ViewLeft, Crop, UiLarger, UiSmaller, UiReset,
        SymmetryNext, SymmetryPrevious
    };
    public enum BrushTip { Round, Soft, Square }
    public enum ShapeKind
    {
        Line, Rectangle, RoundedRectangle, Ellipse, Triangle, RightTriangle, Diamond,
        Pentagon, Hexagon, Octagon, Star, Star6, Arrow, Cross, Heart, Lightning
    }
    // The floor between the wing and wherever its face meets the hull: a point on the plane and
    // its outward normal, in craft space. Without a normal only the cap angle applies.
    internal struct WingFloor { public bool On; public Vector3 Point, Normal; }
    /// <summary>
    /// Stored in one byte; None is 0, the default.
    /// </summary>
    public enum LossReason : byte
    { None, OffCraft, OtherSide, Blocked }
}

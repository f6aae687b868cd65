/*
 * Supports a livery painter with five independent helpers. ColourMemory keeps the first colour
 * noted for each part key and compares later colours with it field by field, with numbers matched
 * within a tolerance; it is the only class holding state, a dictionary kept until Clear.
 * CraftFacing classes a craft as aircraft or rocket from its nose direction and proportions.
 * CraftSize turns a byte count into an optional warning or a summary line, with an allowance for
 * LunaMultiplayer. FreeShape moves decal outlines between stored fractions, plate coordinates,
 * page pixels and text, and IconArt rasterises icons into coverage arrays through a private Pen
 * that draws signed-distance shapes on a 24-unit grid.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LiveryStudio
{
    /// <summary>
    /// The colour already on a part, remembered. Redoing the same colour must change nothing.
    /// COMPARE NUMBERS, not strings: "1,0,0,1" and "1, 0, 0, 1" are the same red and must be one
    /// snapshot, not two.
    /// </summary>
    public sealed class ColourMemory
    {
        /// <summary>
        /// Largest difference between two numeric fields that still counts as the same colour: 1.0
        /// and 1.002 match, 1.0 and 1.004 do not.
        /// </summary>
        public const double Tolerance = 0.003;

        struct Paint { public string Set; public string Data; }
        /// <summary>
        /// One entry per part key, holding the colour that part had when it was first noted.
        /// </summary>
        readonly Dictionary<string, Paint> seen = new Dictionary<string, Paint>();

        public int Count { get { return seen.Count; } }
        public void Clear() { seen.Clear(); }

        /// <summary>
        /// Only the first note for a key is kept, so noting again after a repaint never overwrites
        /// the remembered original; only Clear forgets it.
        /// </summary>
        public void Note(string key, string set, string data)
        {
            if (!seen.ContainsKey(key)) seen[key] = new Paint { Set = set, Data = data };
        }

        /// <summary>False when this part's colour is already its OWN colour - no change, no snapshot.</summary>
        public bool Changed(string key, string set, string data)
        {
            Paint was;
            // A key that was never noted returns false, the same answer as an unchanged colour, so
            // unseen parts are never reported as changed; otherwise the stored colour is compared
            // with Same.
            return seen.TryGetValue(key, out was) && !Same(was.Set, was.Data, set, data);
        }

        public string Before(string key)
        {
            Paint was;
            // Gives the remembered set and data joined with " | " for display, or the "(not seen)"
            // marker when the key has no entry.
            return seen.TryGetValue(key, out was) ? was.Set + " | " + was.Data : "(not seen)";
        }

        public static bool Same(string setA, string dataA, string setB, string dataB)
        {
            // The set name must match exactly, case included, with null treated as an empty string
            // on either side.
            if (!string.Equals(setA ?? "", setB ?? "", StringComparison.Ordinal)) return false;
            // Splitting on both separators lets "1,0,0,1" and "1;0;0;1" line up field by field; a
            // field such as " 0" still parses because NumberStyles.Float allows leading and
            // trailing white space.
            var a = (dataA ?? "").Split(';', ',');
            var b = (dataB ?? "").Split(';', ',');
            // A different field count is always a difference, even when the fields both sides
            // share agree.
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
            {
                double x, y;
                // Fields that both parse are compared within Tolerance, read with the invariant
                // culture so a comma is never taken as a decimal point; if either side does not
                // parse, the two fields must match as trimmed text.
                if (double.TryParse(a[i], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                    && double.TryParse(b[i], NumberStyles.Float, CultureInfo.InvariantCulture, out y))
                { if (Math.Abs(x - y) > Tolerance) return false; }
                else if (a[i].Trim() != b[i].Trim()) return false;
            }
            // Every field matched; two null data strings also reach here, each becoming one empty
            // field that matches as text.
            return true;
        }
    }

    /// <summary>
    /// Which way a craft points, judged from its SHAPE, not from what anyone decided. A rocket is
    /// tall and its nose points UP; an aircraft is long and its nose points FORWARD.
    /// </summary>
    public static class CraftFacing
    {
        /// <summary>
        /// Compared strictly: a component of exactly 0.7 does not count as pointing that way.
        /// </summary>
        const float Clear = 0.7f;    // the nose must be clearly one way, not on the shoulder of the angle
        /// <summary>
        /// Also a strict ratio: with a length of 10 the height must be over 12 to count as tall,
        /// and the same the other way round.
        /// </summary>
        const float Longer = 1.2f;   // and the body clearly longer than it is tall

        public static bool IsPlane(bool inSph, float noseY, float noseZ, float height, float length)
        {
            // With inSph true the craft is a plane unless both rocket tests pass: nose clearly up
            // or down, and height over 1.2 times length; a tall craft with a level nose stays a
            // plane. The negated comparisons also make a NaN input come out as a plane.
            if (inSph) return !(Math.Abs(noseY) > Clear) || !(height > length * Longer);
            // Otherwise the answer is rocket unless the nose points clearly along positive Z and
            // the length exceeds 1.2 times the height; noseZ 0.9 with length 15 and height 10
            // qualifies, since 15 is over 12.
            return noseZ > Clear && length > height * Longer;
        }
    }

    /// <summary>
    /// How big a painted craft is, and whether it will survive the trip to a LunaMultiplayer server.
    /// LMP sends a craft's FILE GZipped, so the number that matters is what the server will accept
    /// AFTER compressing - taken as this craft's own size plus about 1.3%.
    /// </summary>
    public static class CraftSize
    {
        /// <summary>
        /// These constants are the defaults for the limit parameters of Warning and Summary;
        /// callers may pass other limits.
        /// </summary>
        public const long LmpLimit = 10 * 1024 * 1000L;   // LMP: 10 MB, 1024-based
        public const long DefaultLimit = 25 * 1000 * 1000L; // past this a craft will not load quickly by default

        public static string Warning(long craftBytes, bool lmp, long lmpLimit = LmpLimit, long defaultLimit = DefaultLimit)
        {
            // Only for LunaMultiplayer is the size scaled by 1.013 and rounded up to a whole byte:
            // 8,100,000 bytes becomes 8,205,300.
            var sent = lmp ? (long)Math.Ceiling(craftBytes * 1.013) : craftBytes;
            var limit = lmp ? lmpLimit : defaultLimit;
            // Null means no warning. For LunaMultiplayer warnings start at four fifths of the
            // limit in integer arithmetic: the default 10,240,000 gives 8,192,000, so 8,205,300
            // warns while 8,104,000 does not. Otherwise nothing is said until the size is strictly
            // over the limit.
            if (lmp ? sent < limit * 4 / 5 : sent <= limit) return null;
            if (!lmp) return "The painted craft is " + Mb(sent) + ", over the " + Mb(limit) + " limit. It will be slow to load and share.";
            // Between four fifths and the limit the craft is only called close, and exactly at the
            // limit it is still close; strictly above it, the craft is reported as not loading on
            // the server.
            return "LunaMultiplayer would send about " + Mb(sent) + " of its " + Mb(limit) + " limit. "
                + (sent > limit ? "The craft works for you but will not load onto a LunaMultiplayer server."
                                : "It is close: flight data could push it over.");
        }

        /// <summary>What the number is, said while it is still within limits.</summary>
        public static string Summary(long craftBytes, bool lmp, long lmpLimit = LmpLimit, long defaultLimit = DefaultLimit)
        {
            // Unlike Warning this always returns text and applies no threshold; without
            // LunaMultiplayer the raw size is shown with no compression allowance.
            if (!lmp) return "Painted craft: about " + Mb(craftBytes) + " (warns over " + Mb(defaultLimit) + ")";
            // Uses the same 1.3 percent allowance and rounding up as Warning, so both messages
            // give the same figure for one craft.
            return "Painted craft: about " + Mb((long)Math.Ceiling(craftBytes * 1.013)) + " of LMP's " + Mb(lmpLimit);
        }

        /// <summary>
        /// Counts 1,000,000 bytes to the MB and rounds up to the next hundredth: 8,205,300 bytes is
        /// 820.53 ten-thousands, ceiling 821, shown as "8.21 MB"; the default LunaMultiplayer limit
        /// shows as "10.24 MB". Decimal arithmetic keeps the rounding exact.
        /// </summary>
        static string Mb(long bytes) { return (Math.Ceiling(bytes / 10000m) / 100m).ToString("0.00", CultureInfo.InvariantCulture) + " MB"; }
    }

    /// <summary>Points on a plate, as fractions of its own size.</summary>
    public static class FreeShape
    {
        /// <summary>
        /// Margin plus Inner plus Margin is 1, so fraction 0 lands 6 percent in from one edge and
        /// fraction 1 lands 6 percent in from the other.
        /// </summary>
        public const float Margin = 0.06f;
        public const float Inner = 0.88f;
        /// <summary>
        /// Fit's floor of 0.044 on a drawn span, divided by Inner, gives exactly this 0.05 for the
        /// card.
        /// </summary>
        public const float MinExtent = 0.05f;  // a card may not collapse to a line
        /// <summary>
        /// Matches Read's cap of 128 values and bounds how many points FromPreset samples.
        /// </summary>
        public const int MaxPoints = 64;

        /// <summary>
        /// Points are stored flat as x, y pairs; a null array has no points and an odd trailing
        /// value is ignored.
        /// </summary>
        public static int Count(float[] points) { return points == null ? 0 : points.Length / 2; }

        public static P2 Local(float[] points, int i, float width, float height)
        {
            // Centres on the plate and flips y so fraction 0 is at the top: x 0 gives -0.44 width,
            // x 1 gives +0.44 width, y 0 gives +0.44 height; 0.44 is half of Inner.
            return new P2(
                (Margin + Inner * points[i * 2] - 0.5f) * width,
                (0.44f - Inner * points[i * 2 + 1]) * height);
        }

        /// <summary>The card as it sits on the plate.</summary>
        public static P2[] Locals(float[] points, float width, float height)
        {
            // Applies Local to every stored pair; a null array gives an empty result.
            var v = new P2[Count(points)];
            for (int i = 0; i < v.Length; i++) v[i] = Local(points, i, width, height);
            return v;
        }

        /// <summary>
        /// A card from a shape already drawn in the plate's own axes. The card is CENTRED on its
        /// bounding box, and the page works in the same centred fractions.
        /// </summary>
        public static float[] Fit(IList<P2> metres, out float width, out float height, out P2 centre)
        {
            // Bounds start inverted so the first point sets all four; an empty list leaves the
            // centre at 0, 0, both sizes at the minimum and an empty array.
            float l = float.MaxValue, r = float.MinValue, b = float.MaxValue, t = float.MinValue;
            foreach (var m in metres) { l = Math.Min(l, m.x); r = Math.Max(r, m.x); b = Math.Min(b, m.y); t = Math.Max(t, m.y); }
            centre = new P2((l + r) / 2, (b + t) / 2);

            // A zero span, as for points along one line, is raised to 0.044 so the divisions below
            // stay finite and the card keeps MinExtent once divided by Inner.
            var w = Math.Max(0.044f, r - l);
            var h = Math.Max(0.044f, t - b);
            // The card is larger than the drawn shape, which fills only its Inner part: a shape
            // 0.88 wide gives a card 1 wide.
            width = w / Inner; height = h / Inner;

            var p = new float[metres.Count * 2];
            for (int i = 0; i < metres.Count; i++)
            {
                // Puts the bounding box on 0..1 with its centre at 0.5 and y flipped to match
                // Local; fed back through Local with the returned sizes, a point comes out as its
                // offset from centre, since (0.06 + 0.88 × (0.5 + dx / w) − 0.5) × w / 0.88
                // reduces to dx.
                p[i * 2] = 0.5f + (metres[i].x - centre.x) / w;
                p[i * 2 + 1] = 0.5f - (metres[i].y - centre.y) / h;
            }
            return p;
        }

        /// <summary>On the page.</summary>
        public static P2[] Picture(float[] points, float size)
        {
            var v = new P2[Count(points)];
            // Page coordinates keep y growing downward, unlike Local: with size 100, fraction 0
            // lands at 6 and fraction 1 at 94.
            for (int i = 0; i < v.Length; i++) v[i] = new P2(size * (Margin + Inner * points[i * 2]), size * (Margin + Inner * points[i * 2 + 1]));
            return v;
        }

        /// <summary>Where a preset lands when the painter chooses Free.</summary>
        public static float[] FromPreset(int shape)
        {
            // Preset points are taken at size 1 and mapped back through the inverse of Picture, so
            // a point at 0.06 becomes fraction 0 and one at 0.94 becomes 1.
            var src = ShapeGeometry.Points(shape, 1f);
            // A preset with more than 52 points is thinned to 24; smaller ones keep every point,
            // since their count is already under MaxPoints.
            var n = Math.Min(src.Length, src.Length > 52 ? 24 : MaxPoints);
            var v = new float[n * 2];
            for (int i = 0; i < n; i++)
            {
                // Index i × count / n picks evenly spaced sources: with 100 points and n of 24, i
                // of 6 takes point 25. The product is formed in long so it cannot overflow int.
                var p = src[(int)((long)i * src.Length / n)];                          // evenly spaced
                v[i * 2] = (p.x - Margin) / Inner;
                v[i * 2 + 1] = (p.y - Margin) / Inner;
            }
            return v;
        }

        public static List<P2> Inserted(IList<P2> corners, int after, P2 at)
        { var v = new List<P2>(corners); v.Insert(after + 1, at); return v; }

        /// <summary>
        /// A corner is removed only while more than three remain, so an outline never drops below
        /// the three points Read requires; a copy is returned either way.
        /// </summary>
        public static List<P2> Removed(IList<P2> corners, int index)
        { var v = new List<P2>(corners); if (v.Count > 3) v.RemoveAt(index); return v; }

        /// <summary>Snaps the direction from one point to another to steps of 15 degrees.</summary>
        public static P2 Snap(P2 from, P2 to)
        {
            var d = to - from;
            var step = Math.PI / 12;          // 15 degrees
            // Atan2 gives the direction in radians and rounding to whole multiples of pi/12 snaps
            // it, while the length is kept: a drag of (10, 1) lies near 5.7 degrees, snaps to 0
            // and ends about 10.05 along x from the start.
            var angle = Math.Round(Math.Atan2(d.y, d.x) / step) * step;
            return from + new P2((float)Math.Cos(angle), (float)Math.Sin(angle)) * d.Length;
        }

        /// <summary>"X Y;X Y;X Y".</summary>
        public static string Write(float[] points)
        {
            // Each point becomes "x y" with at most five decimals in the invariant culture, joined
            // by ';', the exact form Read accepts; a null array writes an empty string.
            var parts = new string[Count(points)];
            for (int i = 0; i < parts.Length; i++)
                parts[i] = points[i * 2].ToString("0.#####", CultureInfo.InvariantCulture) + " " + points[i * 2 + 1].ToString("0.#####", CultureInfo.InvariantCulture);
            return string.Join(";", parts);
        }

        /// <summary>Three to 64 points; anything else is not a card.</summary>
        public static float[] Read(string text)
        {
            // Null or empty text is no card.
            if (string.IsNullOrEmpty(text)) return null;
            var v = new List<float>();
            foreach (var pair in text.Split(';'))
            {
                // Exactly one space must separate x and y; a double space, a stray ';' at the end
                // or any unparsable number rejects the whole text instead of skipping the pair.
                var xy = pair.Split(' ');
                float x, y;
                if (xy.Length != 2 || !float.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) || !float.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y)) return null;
                v.Add(x); v.Add(y);
            }
            // Fewer than three points or more than MaxPoints gives null: "0 0;1 0" has only two
            // points and is refused.
            return v.Count < 6 || v.Count > 128 ? null : v.ToArray();
        }
    }

    public static class IconArt
    {
        /// <summary>Coverage in 0..1, row 0 on top.</summary>
        public static float[] Render(Icon icon, int size)
        {
            // Every case draws on a 24 by 24 unit grid that Pen scales to size pixels, counted
            // from the top left; an icon with no case returns an all-zero array.
            var p = new Pen(size);
            switch (icon)
            {
                case Icon.Move:
                    p.Fill(6, 3, 6, 19, 10.2f, 15, 12.8f, 21, 15.6f, 19.8f, 13, 14, 19, 14); break;
                case Icon.Brush:
                    p.Line(20, 4, 11.5f, 12.5f, 3);                                      // handle
                    p.Fill(9, 12, 12, 15, 10.5f, 18.2f, 7.5f, 20, 3.5f, 20.5f, 5.6f, 18, 5.8f, 14.8f); break;  // tip
                case Icon.Eraser:
                    p.Path(1.8f, true, 3.5f, 15, 13.5f, 5, 20.5f, 12, 12.5f, 20, 8.5f, 20);  // body, outlined so the dark part stays visible
                    p.Fill(3.5f, 15, 8, 10.5f, 15, 17.5f, 12.5f, 20, 8.5f, 20);              // the washed part
                    p.Line(12, 20.5f, 21, 20.5f, 1.8f); break;                          // floor
                case Icon.Fill:
                    p.Path(1.8f, true, 4, 12, 11, 5, 18, 12, 11, 19);                // bucket
                    p.Fill(4, 12, 18, 12, 11, 19);
                    p.Line(8, 3, 11, 5, 1.8f);                                       // handle
                    p.Fill(20, 13.5f, 22.3f, 17.6f, 20, 20, 17.7f, 17.6f); break;    // drop at the rim
                case Icon.Gradient:
                    p.Box(3.5f, 5, 17, 14, 1.6f);                         // outline
                    p.FillBox(4, 5.5f, 5, 13, false);                  // bands, thinning to the right
                    p.FillBox(10.2f, 5.5f, 3, 13, false);
                    p.FillBox(14.6f, 5.5f, 1.8f, 13, false);
                    p.FillBox(17.8f, 5.5f, 0.9f, 13, false); break;
                case Icon.Eyedropper:
                    p.Line(4.5f, 19.5f, 5.5f, 18.5f, 2);                             // tip
                    p.Path(1.7f, true, 6, 15.5f, 13, 8.5f, 15.5f, 11, 8.5f, 18, 5.5f, 18.5f);  // bowl
                    p.Line(11.5f, 7, 17, 12.5f, 2.2f);                               // body
                    p.Line(15.5f, 8.5f, 19, 5, 4.6f); break;                             // grip
                case Icon.Shapes:
                    p.Box(3, 3, 11.5f, 11.5f, 1.8f);
                    // The erased disc is 1.2 units larger in radius than the drawn one, cutting a
                    // gap into the box outline around the disc.
                    p.Disc(15, 15, 6.8f, true);
                    p.Disc(15, 15, 5.6f, false); break;
                case Icon.Text:
                    p.Line(5, 5, 19, 5, 2.4f);                                           // bar
                    p.Line(5, 5, 5, 8, 1.8f);                                            // serifs
                    p.Line(19, 5, 19, 8, 1.8f);
                    p.Line(12, 5, 12, 19, 2.4f);                                         // stem
                    p.Line(9, 19.5f, 15, 19.5f, 1.8f); break;                            // foot
                case Icon.Image:
                    p.Box(3, 4.5f, 18, 15, 1.8f);
                    p.Disc(8.5f, 9.5f, 1.9f, false);
                    p.Fill(4.5f, 18, 10, 12.5f, 12.8f, 15.2f, 16, 11, 19.5f, 15.5f, 19.5f, 18); break;
                case Icon.Mask:
                    // A SHIELD, not a mask-shaped circle: a mask is a confinement.
                    p.Path(1.8f, true, 12, 3, 20, 6, 19, 14, 12, 21, 5, 14, 4, 6);
                    p.Line(8.5f, 15.5f, 15.5f, 8.5f, 2); break;                          // the bar it holds
                case Icon.Stamp:
                    // A handle over a foot over a table - the shape of a stamp.
                    p.Disc(12, 6.5f, 3.5f, false);
                    p.FillBox(10, 8, 4, 6, false);
                    p.Fill(5, 17, 6.5f, 13.5f, 17.5f, 13.5f, 19, 17);
                    p.Line(5, 20, 19, 20, 2); break;                                     // the printed surface
                case Icon.Line:
                    p.Line(6, 18, 18, 6, 2);
                    p.Disc(5.5f, 18.5f, 2.4f, false);                                   // a terminal at each end
                    p.Disc(18.5f, 5.5f, 2.4f, false); break;
                case Icon.DashedLine:
                    // ONE pen weight across all three dashes.
                    p.Line(4, 20, 7.5f, 16.5f, 2.4f);
                    p.Line(10.2f, 13.8f, 13.8f, 10.2f, 2.4f);
                    p.Line(16.5f, 7.5f, 20, 4, 2.4f); break;
                case Icon.Mirror:
                    // Dashes down the middle, a triangle either side.
                    Dashes(p, true);
                    p.Fill(9, 7, 9, 17, 2.5f, 17);                                       // normal
                    p.Path(1.4f, true, 15, 7, 15, 17, 21.5f, 17); break;               // mirrored, outlined so its dark part stays visible
                case Icon.FlipH:
                    Dashes(p, true);
                    p.Fill(3, 12, 9, 7, 9, 17);
                    p.Path(1.4f, true, 21, 12, 15, 7, 15, 17); break;
                case Icon.FlipV:
                    Dashes(p, false);
                    p.Fill(12, 3, 17, 9, 7, 9);
                    p.Path(1.4f, true, 12, 21, 17, 15, 7, 15); break;
                case Icon.Undo:
                    // The arc sweeps 220 degrees from the left side over the top and round past
                    // the right; the arrowhead sits under its start on the left.
                    p.Arc(13, 14, 6.5f, 180, 400, 2);
                    p.Fill(2.5f, 12, 10.5f, 12, 6.5f, 17.5f); break;
                case Icon.Redo:
                    p.Arc(11, 14, 6.5f, 140, 360, 2);
                    p.Fill(13.5f, 12, 21.5f, 12, 17.5f, 17.5f); break;
                case Icon.Eye:
                    EyeShape(p); break;
                case Icon.EyeOff:
                    EyeShape(p);
                    p.Line(4.5f, 19.5f, 19.5f, 4.5f, 4, true);                           // punched out FIRST, so the slash sits on the eye
                    p.Line(5, 19, 19, 5, 1.8f); break;
                case Icon.Duplicate:
                    p.Box(4, 4, 11, 11, 1.7f);
                    p.FillBox(8, 8, 13, 13, true);                                       // a gap between the two, so the back one reads as back
                    p.Box(9, 9, 11, 11, 1.7f); break;
                case Icon.Trash:
                    p.Line(4, 6.5f, 20, 6.5f, 2);
                    p.Path(1.7f, false, 9, 6, 9.5f, 3.8f, 14.5f, 3.8f, 15, 6);
                    p.Path(1.7f, false, 6.5f, 8, 7.5f, 20.5f, 16.5f, 20.5f, 17.5f, 8);
                    p.Line(10, 10, 10.3f, 17.5f, 1.4f);
                    p.Line(14, 10, 13.7f, 17.5f, 1.4f); break;
                case Icon.Up:
                    p.Path(2.4f, false, 6, 14.5f, 12, 8.5f, 18, 14.5f); break;
                case Icon.Down:
                    p.Path(2.4f, false, 6, 9.5f, 12, 15.5f, 18, 9.5f); break;
                case Icon.ChevronDown:
                    p.Fill(7, 9.5f, 17, 9.5f, 12, 15.5f); break;
                case Icon.ChevronRight:
                    p.Fill(9.5f, 7, 15.5f, 12, 9.5f, 17); break;
                case Icon.Bake:
                    p.Line(12, 3, 12, 11.5f, 2.2f);                                      // stem, drawn from above the tray so it reads as going INTO it
                    p.Fill(7.5f, 10, 16.5f, 10, 12, 15.5f);                              // head, held INSIDE the lip
                    p.Path(2, false, 4, 15, 4, 20, 20, 20, 20, 15); break;               // tray
                case Icon.Lock:
                    p.FillBox(5.5f, 11, 13, 9.5f, false);
                    // Angles from 180 to 360 have a negative sine, so with rows counted downward
                    // the arc is the upper half of the circle.
                    p.Arc(12, 10, 4.2f, 180, 360, 2);                                    // shackle, closed
                    p.Disc(12, 15.5f, 1.5f, true); break;
                case Icon.Unlock:
                    p.Box(5.5f, 11, 13, 9.5f, 1.7f);                              // body OUTLINED
                    p.Arc(9, 8, 4.2f, 180, 360, 2);                            // shackle, lifted on its right
                    p.Line(13.2f, 8, 13.2f, 11, 2); break;
                case Icon.AlignLeft:
                    Rows(p, 0f); break;
                case Icon.AlignCentre:
                    Rows(p, 0.5f); break;
                case Icon.AlignRight:
                    Rows(p, 1f); break;
                case Icon.Bold:
                    p.Path(3, false, 7.5f, 5, 7.5f, 19, 14, 19, 16.5f, 17, 16.5f, 14, 14, 12, 7.5f, 12);
                    p.Path(3, false, 7.5f, 5, 13.5f, 5, 15.5f, 7, 15.5f, 10, 13.5f, 12); break;
                case Icon.Italic:
                    p.Line(14.5f, 5, 9.5f, 19, 2.2f);
                    p.Line(11.5f, 5, 18, 5, 2);
                    p.Line(6, 19, 12.5f, 19, 2); break;
                case Icon.Frame:
                    p.Path(2, false, 4, 9, 4, 4, 9, 4);
                    p.Path(2, false, 15, 4, 20, 4, 20, 9);
                    p.Path(2, false, 20, 15, 20, 20, 15, 20);
                    p.Path(2, false, 9, 20, 4, 20, 4, 15);
                    p.Disc(12, 12, 2.5f, false); break;
                case Icon.Close:
                    p.Line(6.5f, 6.5f, 17.5f, 17.5f, 2.2f);
                    p.Line(17.5f, 6.5f, 6.5f, 17.5f, 2.2f); break;
                case Icon.FreeShape:
                    // The corners ARE the shape's: a dart, not a triangle of this pen's making.
                    p.Path(1.8f, true, 4.5f, 18.5f, 7, 6, 18.5f, 4.5f, 15, 11.5f, 20, 18);
                    foreach (var c in new[] { new[] { 4.5f, 18.5f }, new[] { 7f, 6f }, new[] { 18.5f, 4.5f }, new[] { 15f, 11.5f }, new[] { 20f, 18f } })
                        p.FillBox(c[0] - 2.2f, c[1] - 2.2f, 4.4f, 4.4f, false);
                    break;
                case Icon.EditPoints:
                    p.Path(1.6f, false, 4, 19, 9, 7, 19, 9);
                    p.FillBox(1.6f, 16.6f, 4.8f, 4.8f, false);
                    p.FillBox(6.6f, 4.6f, 4.8f, 4.8f, false);
                    p.FillBox(16.6f, 6.6f, 4.8f, 4.8f, false);
                    p.Fill(13, 12, 13, 22, 15.8f, 19.4f, 17.6f, 22.6f, 19.6f, 21.5f, 17.8f, 18.4f, 21.4f, 18.4f);  // pointer
                    break;
                case Icon.Link:
                    p.Path(1.9f, true, 4, 14.5f, 8.5f, 10, 12, 10, 12, 13.5f, 7.5f, 18, 4, 18);
                    p.Path(1.9f, true, 12, 6, 16.5f, 6, 20, 6, 20, 9.5f, 15.5f, 14, 12, 14, 12, 10.5f);
                    p.Line(9.5f, 14.5f, 14.5f, 9.5f, 1.9f); break;
                case Icon.NewLayer:
                    p.Box(4, 4, 16, 16, 1.7f);
                    p.Line(12, 8, 12, 16, 2.2f);
                    p.Line(8, 12, 16, 12, 2.2f); break;
                case Icon.Swap:
                    // From 270 to 360 degrees the arc runs from the top of the circle round to its
                    // right side, with an arrowhead drawn at each end.
                    p.Arc(9, 15, 8, 270, 360, 1.8f);
                    p.Fill(5, 7, 10, 3.5f, 10, 10.5f);
                    p.Fill(13.5f, 14, 20.5f, 14, 17, 19); break;
            }
            return p.Coverage;
        }

        /// <summary>The layout-card icon: ONE shape at its pen size.</summary>
        public static float[] Shape(int shape, int size)
        {
            var p = new Pen(size);
            // Points are asked for at 24, the span of the pen's grid, and the outline is filled
            // solid.
            var m = ShapeGeometry.Points(shape, 24);
            var pts = new float[m.Length * 2];
            for (int i = 0; i < m.Length; i++) { pts[i * 2] = m[i].x; pts[i * 2 + 1] = m[i].y; }
            p.Fill(pts);
            return p.Coverage;
        }

        /// <summary>Dashes down (vertical) or across the middle.</summary>
        static void Dashes(Pen p, bool vertical)
        {
            // t runs 3, 8, 13, 18: four dashes 2.6 units long with 2.4-unit gaps, on the line at
            // 12.
            for (float t = 3; t < 21; t += 5)
                if (vertical) p.Line(12, t, 12, t + 2.6f, 1.5f);
                else p.Line(t, 12, t + 2.6f, 12, 1.5f);
        }

        /// <summary>Four rows of unequal length (16, 10, 14, 8) at one shared pen weight.</summary>
        static void Rows(Pen p, float align)
        {
            var widths = new[] { 16f, 10f, 14f, 8f };
            for (int i = 0; i < 4; i++)
            {
                // The slack of 16 minus the row width is shared out by align: 0 keeps every row
                // flush at x 4, 1 flush at 20, and 0.5 centres, so a 10-unit row runs from 7 to
                // 17. Rows sit 4.4 units apart from y 5.5.
                float left = 4 + (16 - widths[i]) * align;
                p.Line(left, 5.5f + i * 4.4f, left + widths[i], 5.5f + i * 4.4f, 2f);
            }
        }

        // An almond outline with the pupil inside.
        static void EyeShape(Pen p)
        {
            p.Path(1.7f, true, 2.5f, 12, 7, 7, 12, 5.8f, 17, 7, 21.5f, 12, 17, 17, 12, 18.2f, 7, 17);
            p.Disc(12, 12, 3.2f, false);
        }

        /// <summary>Coverage raised on strokes, shapes and outline-punched knockouts.</summary>
        sealed class Pen
        {
            /// <summary>
            /// Coverage per pixel, row-major at y × size + x; scale converts grid units to pixels,
            /// 1 at size 24 and 2 at size 48.
            /// </summary>
            public readonly float[] Coverage;
            readonly int size;
            readonly float scale;
            public Pen(int size) { this.size = size; scale = size / 24f; Coverage = new float[size * size]; }

            void Apply(Func<float, float, float> distance, bool erase)
            {
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                    {
                        // Each pixel centre is taken into grid units, its signed distance measured
                        // there and turned back into pixels; half a pixel minus that is coverage,
                        // so a centre on the edge gets 0.5 and full coverage starts half a pixel
                        // inside.
                        float c = 0.5f - distance((x + 0.5f) / scale, (y + 0.5f) / scale) * scale;
                        if (c <= 0) continue;
                        if (c > 1) c = 1;
                        int i = y * size + x;
                        // Drawing keeps the larger coverage so overlaps never add past 1; erasing
                        // scales down only what is already there, so an erase affects earlier
                        // calls and not later ones.
                        Coverage[i] = erase ? Coverage[i] * (1 - c) : Math.Max(Coverage[i], c);
                    }
            }

            static float Segment(float px, float py, float ax, float ay, float bx, float by)
            {
                float dx = bx - ax, dy = by - ay, l = dx * dx + dy * dy;
                // Projects the point onto the segment, clamped to its ends; a zero-length segment
                // measures to its single point.
                float t = l > 0 ? Math.Max(0, Math.Min(1, ((px - ax) * dx + (py - ay) * dy) / l)) : 0;
                float ex = px - ax - dx * t, ey = py - ay - dy * t;
                return (float)Math.Sqrt(ex * ex + ey * ey);
            }

            public void Line(float ax, float ay, float bx, float by, float width, bool erase = false)
            {
                // Distance minus half the width makes a stroke of that width with round ends.
                Apply((x, y) => Segment(x, y, ax, ay, bx, by) - width / 2, erase);
            }

            public void Path(float width, bool closed, params float[] v)
            {
                // A closed path also joins the last point back to the first, while an open one
                // stops one edge short: three points give three edges against two.
                for (int points = v.Length / 2, i = 0; i + (closed ? 0 : 1) < points; i++)
                { var j = (i + 1) % points; Line(v[i * 2], v[i * 2 + 1], v[j * 2], v[j * 2 + 1], width); }
            }

            public void Fill(params float[] v)
            {
                int n = v.Length / 2;
                Apply((x, y) =>
                {
                    bool inside = false; float nearest = float.MaxValue;
                    for (int i = 0, j = n - 1; i < n; j = i++)
                    {
                        float ax = v[i * 2], ay = v[i * 2 + 1], bx = v[j * 2], by = v[j * 2 + 1];
                        // Even-odd crossing test on a ray toward positive x; the division runs
                        // only when the edge straddles y, so its ends differ in y and it never
                        // divides by zero.
                        if ((ay > y) != (by > y) && x < (bx - ax) * (y - ay) / (by - ay) + ax) inside = !inside;
                        nearest = Math.Min(nearest, Segment(x, y, ax, ay, bx, by));
                    }
                    // Inside points get the negated distance to the nearest edge, so Apply fills
                    // them fully and softens only the outline.
                    return inside ? -nearest : nearest;
                }, false);
            }

            public void FillBox(float x, float y, float w, float h, bool erase = false)
            {
                // Distance is the larger overshoot past any side: negative inside, zero on the
                // edge; outside a corner it takes the larger of the two overshoots rather than the
                // diagonal distance.
                Apply((px, py) => Math.Max(Math.Max(x - px, px - x - w), Math.Max(y - py, py - y - h)), erase);
            }

            /// <summary>
            /// The outline is stroked along the edges, so half the width falls outside the given
            /// rectangle.
            /// </summary>
            public void Box(float x, float y, float w, float h, float width)
            { Path(width, true, x, y, x + w, y, x + w, y + h, x, y + h); }

            public void Disc(float cx, float cy, float r, bool erase = false)
            {
                // Positive outside the radius and negative inside, so the disc is filled solid.
                Apply((x, y) => (float)Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) - r, erase);
            }

            public void Arc(float cx, float cy, float r, float from, float to, float width)
            {
                var p = new float[50];
                // Takes 25 points, 50 values, from the start angle to the end angle inclusive, in
                // degrees; as rows grow downward, rising angles turn clockwise on screen.
                for (int i = 0; i <= 24; i++)
                {
                    double a = (from + (to - from) * i / 24f) * Math.PI / 180;
                    p[i * 2] = cx + (float)Math.Cos(a) * r;
                    p[i * 2 + 1] = cy + (float)Math.Sin(a) * r;
                }
                Path(width, false, p);
            }
        }
    }
}

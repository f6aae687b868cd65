/*
 * Parses a TrueType font held in memory and turns lines of text into an anti-aliased coverage
 * mask. Load checks the table directory, records table offsets and a few header values, then picks
 * the best cmap subtable, which GlyphIndex and Lookup use to map characters to glyph indices. Get
 * reads each glyph's advance and outline once, walking composite glyphs recursively through
 * Outline and flattening quadratic contours with Flatten and Curve, and caches the result by glyph
 * index. Text lays out lines from those glyphs with scale, alignment, spacing, an italic shear and
 * a bold widening. Fill then scan-converts the combined polygons with a nonzero winding rule.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace LiveryStudio
{
    /// <summary>
    /// Minimal TrueType reader for the text tool. This reads the font directly:
    /// the cmap gives glyph indices, the loca/glyf tables give the outlines, which
    /// are flattened and scan-converted into a coverage mask. Composite glyphs,
    /// cmap formats 0/4/6/12 and both loca widths are handled.
    /// </summary>
    public sealed class TrueTypeFont
    {
        public string Name { get; private set; }
        public int UnitsPerEm { get; private set; }

        /// <summary>
        /// Glyph is a struct, but Contours is a list reference, so every copy handed out from the
        /// cache shares the same contour list.
        /// </summary>
        public struct Glyph
        {
            public float Advance;          // in font units
            public List<P2[]> Contours;    // flattened, font units, y up
        }

        /// <summary>
        /// Every reader below indexes straight into this array, so a truncated file surfaces as
        /// IndexOutOfRangeException, which Load and Get catch.
        /// </summary>
        readonly byte[] d;
        /// <summary>
        /// Maps a table tag to its absolute byte offset in d, filled from the directory in Load; a
        /// repeated tag keeps the last entry.
        /// </summary>
        readonly Dictionary<string, int> tables = new Dictionary<string, int>();
        /// <summary>
        /// Keyed by glyph index rather than character, so characters that map to the same glyph,
        /// including every unmapped one at index 0, share one entry.
        /// </summary>
        readonly Dictionary<int, Glyph> cache = new Dictionary<int, Glyph>();
        int glyphCount;
        /// <summary>
        /// Count of full advance/side-bearing pairs in hmtx; glyphs past it reuse the last advance.
        /// </summary>
        int longMetrics;
        /// <summary>
        /// 0 means loca holds 16-bit offsets stored halved, any other value means 32-bit offsets.
        /// </summary>
        int locaFormat;
        /// <summary>
        /// Absolute offset of the chosen cmap subtable, set by PickMap together with cmapFormat and
        /// symbol.
        /// </summary>
        int cmap;
        int cmapFormat;
        bool symbol;

        TrueTypeFont(byte[] data) { d = data; }

        /// <summary>
        /// Big-endian readers, since TrueType stores values most significant byte first; U32
        /// returns long so values above int.MaxValue stay positive.
        /// </summary>
        int U8(int o) { return d[o]; }
        int U16(int o) { return (d[o] << 8) | d[o + 1]; }
        int S16(int o) { return (short)U16(o); }
        long U32(int o) { return ((long)U16(o) << 16) | (uint)U16(o + 2); }

        /// <summary>
        /// Returns null instead of throwing when the data is not TrueType, lacks a required table,
        /// has a nonpositive units-per-em or has no usable cmap; reads past the end are caught the
        /// same way.
        /// </summary>
        public static TrueTypeFont Load(byte[] data)
        {
            try
            {
                var f = new TrueTypeFont(data);
                long tag = f.U32(0);
                if (tag != 0x00010000L && tag != 0x74727565 /* 'true' */) return null;
                int num = f.U16(4);
                for (int i = 0; i < num; i++)
                {
                    // The directory follows the 12-byte offset table, and each 16-byte record
                    // holds tag, checksum, offset and length; for i = 2 the record starts at byte
                    // 44 and its offset is read at byte 52.
                    int e = 12 + i * 16;
                    f.tables[Encoding.ASCII.GetString(data, e, 4)] = (int)f.U32(e + 8);
                }
                foreach (string t in new[] { "head", "maxp", "hhea", "hmtx", "cmap", "loca", "glyf" })
                    if (!f.tables.ContainsKey(t)) return null;
                // In head, offset 18 is unitsPerEm and 50 is indexToLocFormat; maxp+4 is numGlyphs
                // and hhea+34 is numberOfHMetrics.
                f.UnitsPerEm = f.U16(f.tables["head"] + 18);
                f.locaFormat = f.S16(f.tables["head"] + 50);
                f.glyphCount = f.U16(f.tables["maxp"] + 4);
                f.longMetrics = f.U16(f.tables["hhea"] + 34);
                if (f.UnitsPerEm <= 0 || !f.PickMap()) return null;
                f.Name = f.ReadName();
                return f;
            }
            catch (IndexOutOfRangeException) { return null; }
            catch (ArgumentException) { return null; }
        }

        // cmap subtable selection, by unicode coverage
        bool PickMap()
        {
            // Each 8-byte encoding record holds platform, encoding and a subtable offset relative
            // to the start of cmap.
            int t = tables["cmap"], n = U16(t + 2);
            int best = -1;
            for (int i = 0; i < n; i++)
            {
                int pid = U16(t + 4 + i * 8), enc = U16(t + 6 + i * 8);
                int o = t + (int)U32(t + 8 + i * 8);
                int fmt = U16(o);
                if (fmt != 0 && fmt != 4 && fmt != 6 && fmt != 12) continue;
                // Windows full Unicode outranks Windows BMP, then any Unicode platform, then
                // Windows symbol, then anything else in a supported format; ties keep the earlier
                // record because the comparison is strict.
                int score = (pid == 3 && enc == 10) ? 5 : (pid == 3 && enc == 1) ? 4
                    : (pid == 0) ? 3 : (pid == 3 && enc == 0) ? 2 : 1;
                if (score > best) { best = score; cmap = o; cmapFormat = fmt;
                    symbol = pid == 3 && enc == 0; }
            }
            // Fails only when no record points at format 0, 4, 6 or 12.
            return best >= 0;
        }

        // Full name; falls back to family name, then a fixed placeholder
        string ReadName()
        {
            int nt;
            if (!tables.TryGetValue("name", out nt)) return "Unnamed font";
            // The string area offset is relative to the name table; each 12-byte record gives
            // platform, encoding, language, name id, length and offset.
            int n = U16(nt + 2), str = nt + U16(nt + 4);
            string best = null, typo = null;
            for (int i = 0; i < n; i++)
            {
                int r = nt + 6 + i * 12;
                int pid = U16(r), lang = U16(r + 4), id = U16(r + 6);
                int len = U16(r + 8), o = str + U16(r + 10);
                if (id != 1 && id != 4) continue;
                // Platform 1 strings are read as single bytes, all others as UTF-16 big-endian.
                string s = pid == 1 ? Encoding.ASCII.GetString(d, o, len)
                                    : Encoding.BigEndianUnicode.GetString(d, o, len);
                s = s.Replace("\0", "").Trim();
                if (s.Length == 0) continue;
                // A Windows US English string replaces an earlier pick; otherwise the first
                // non-empty string per id is kept, and the full name (id 4) wins over the family
                // name (id 1).
                bool en = pid == 3 && lang == 0x0409;
                if (id == 4 && (typo == null || en)) typo = s;
                if (id == 1 && (best == null || en)) best = s;
            }
            return typo ?? best ?? "Unnamed font";
        }

        public int GlyphIndex(int c)
        {
            int g = Lookup(c);
            // symbol fonts keep characters in the 0xF000 range
            if (g == 0 && symbol && c < 256) g = Lookup(0xF000 + c);
            return g < glyphCount ? g : 0;   // guard against bogus indices
        }

        int Lookup(int c)
        {
            // Format 0 is a 256-byte array of glyph ids after a 6-byte header.
            if (cmapFormat == 0) return c < 256 ? U8(cmap + 6 + c) : 0;
            if (cmapFormat == 6)
            {
                // Format 6 is a dense array covering firstCode up to firstCode+entryCount-1; with
                // first 32 and count 95, c = 65 reads entry 33.
                int first = U16(cmap + 6), count = U16(cmap + 8);
                if (c < first || c >= first + count) return 0;
                return U16(cmap + 10 + (c - first) * 2);
            }
            if (cmapFormat == 12)
            {
                // Each 12-byte group maps startChar..endChar to consecutive glyphs from
                // startGlyph; groups are scanned in order and the first one containing c wins.
                long groups = U32(cmap + 12);
                for (int i = 0; i < groups; i++)
                {
                    int g = cmap + 16 + i * 12;
                    if (c < U32(g) || c > U32(g + 4)) continue;
                    return (int)(U32(g + 8) + c - U32(g));
                }
                return 0;
            }
            // format 4: segment mapping to deltas
            if (c > 0xFFFF) return 0;
            // segCountX2 is halved; endCode, startCode, idDelta and idRangeOffset follow as
            // parallel arrays, with a 2-byte pad after endCode.
            int seg = U16(cmap + 6) / 2;
            int ends = cmap + 14, starts = ends + seg * 2 + 2;
            int deltas = starts + seg * 2, ranges = deltas + seg * 2;
            for (int i = 0; i < seg; i++)
            {
                // Segments are sorted by end code, so the first one ending at or above c is the
                // only candidate; if its start is above c the character is unmapped.
                if (c > U16(ends + i * 2)) continue;
                int start = U16(starts + i * 2);
                if (c < start) return 0;
                int range = U16(ranges + i * 2);
                int delta = U16(deltas + i * 2);
                // Delta arithmetic wraps modulo 65536: with delta 65506 and c = 65 the glyph is
                // (65 + 65506) & 0xFFFF = 35.
                if (range == 0) return (c + delta) & 0xFFFF;
                // idRangeOffset counts bytes from its own slot, so the address is that slot plus
                // the offset plus two bytes per code past start.
                int g = U16(ranges + i * 2 + range + (c - start) * 2);
                return g == 0 ? 0 : (g + delta) & 0xFFFF;
            }
            return 0;
        }

        /// <summary>
        /// False means glyph 0, either unmapped or an index past glyphCount.
        /// </summary>
        public bool Has(int c) { return GlyphIndex(c) != 0; }

        public Glyph Get(int c)
        {
            int index = GlyphIndex(c);
            Glyph g;
            if (cache.TryGetValue(index, out g)) return g;
            int h = tables["hmtx"];
            // The advance is the first field of each 4-byte hmtx record; the index is clamped to
            // the last long metric, so with longMetrics 3 glyph 10 reads record 2. It stays in
            // font units and Text scales it.
            g = new Glyph
            {
                Advance = U16(h + Math.Min(index, Math.Max(0, longMetrics - 1)) * 4),
                Contours = new List<P2[]>()
            };
            // Begins with the identity transform; a malformed outline drops all contours but still
            // caches the advance, so the glyph renders as blank space.
            try { Outline(index, 1, 0, 0, 1, 0, 0, g.Contours, 0); }
            catch (IndexOutOfRangeException) { g.Contours.Clear(); }
            cache[index] = g;
            return g;
        }

        /// <summary>
        /// a, b, c, dd, e, f define x' = a*x + c*y + e and y' = b*x + dd*y + f from glyph units to
        /// the caller's space; each component composes its own matrix onto this one.
        /// </summary>
        void Outline(int index, float a, float b, float c, float dd, float e, float f,
                     List<P2[]> into, int depth)
        {
            // The depth limit stops composites that refer back to themselves.
            if (index < 0 || index >= glyphCount || depth > 5) return;   // empty / cyclic
            int loca = tables["loca"];
            long at = locaFormat == 0 ? U16(loca + index * 2) * 2L : U32(loca + index * 4);
            long next = locaFormat == 0 ? U16(loca + index * 2 + 2) * 2L : U32(loca + index * 4 + 4);
            // Equal consecutive loca entries mark a glyph with no outline, such as a space.
            if (next <= at) return;
            int g = tables["glyf"] + (int)at;
            int contours = S16(g);
            // Skips numberOfContours and the four bounding-box values.
            int p = g + 10;
            if (contours < 0)   // composite: stack of transformed components
            {
                int flags;
                do
                {
                    flags = U16(p);
                    int glyph = U16(p + 2);
                    p += 4;
                    float x = 0, y = 0;
                    // Flag 1 selects 16-bit arguments over bytes and flag 2 marks them as x/y
                    // offsets; without flag 2 the arguments are skipped and the offset stays zero.
                    if ((flags & 1) != 0) { if ((flags & 2) != 0) { x = S16(p); y = S16(p + 2); } p += 4; }
                    else { if ((flags & 2) != 0) { x = (sbyte)d[p]; y = (sbyte)d[p + 1]; } p += 2; }
                    float m00 = 1, m10 = 0, m01 = 0, m11 = 1;
                    // Scales are 2.14 fixed point, so 16384 is 1.0: 0x08 is one uniform scale,
                    // 0x40 separate x and y scales, 0x80 a full 2x2 matrix.
                    if ((flags & 0x08) != 0) { m00 = m11 = S16(p) / 16384f; p += 2; }
                    else if ((flags & 0x40) != 0) { m00 = S16(p) / 16384f; m11 = S16(p + 2) / 16384f; p += 4; }
                    else if ((flags & 0x80) != 0) { m00 = S16(p) / 16384f; m10 = S16(p + 2) / 16384f;
                        m01 = S16(p + 4) / 16384f; m11 = S16(p + 6) / 16384f; p += 8; }
                    // The new linear part is the parent matrix times the component matrix, and the
                    // component offset is pushed through the parent matrix before e and f are
                    // added.
                    Outline(glyph, a * m00 + c * m10, b * m00 + dd * m10,
                               a * m01 + c * m11, b * m01 + dd * m11,
                               a * x + c * y + e, b * x + dd * y + f, into, depth + 1);
                } while ((flags & 0x20) != 0);
                return;
            }
            // Each entry is the last point index of a contour, so the point count is the final
            // entry plus one.
            int[] end = new int[contours];
            for (int i = 0; i < contours; i++) end[i] = U16(p + i * 2);
            p += contours * 2;
            if (contours == 0) return;
            int points = end[contours - 1] + 1;
            // Skips the instruction length word and the instruction bytes.
            p += 2 + U16(p);   // instructions, ignored
            byte[] flags2 = new byte[points];
            for (int i = 0; i < points; i++)
            {
                byte fl = d[p++];
                flags2[i] = fl;
                // Flag 8 means the next byte repeats this flag that many more times; repeats stop
                // at the point count.
                if ((fl & 8) != 0) { int rep = d[p++]; while (rep-- > 0 && i + 1 < points) flags2[++i] = fl; }
            }
            int[] px = new int[points], py = new int[points];
            int v = 0;
            for (int i = 0; i < points; i++)
            {
                // Flag 2 reads an unsigned byte whose sign comes from flag 16; without flag 2,
                // flag 16 repeats the previous x, else a signed 16-bit delta follows. Deltas
                // accumulate, so 100 then -20 give x = 100, 80.
                if ((flags2[i] & 2) != 0) { int dx = d[p++]; v += (flags2[i] & 16) != 0 ? dx : -dx; }
                else if ((flags2[i] & 16) == 0) { v += S16(p); p += 2; }
                px[i] = v;
            }
            v = 0;
            for (int i = 0; i < points; i++)
            {
                // Same scheme for y with flags 4 and 32; all x data precedes all y data.
                if ((flags2[i] & 4) != 0) { int dy = d[p++]; v += (flags2[i] & 32) != 0 ? dy : -dy; }
                else if ((flags2[i] & 32) == 0) { v += S16(p); p += 2; }
                py[i] = v;
            }
            int first = 0;
            foreach (int last in end)
            {
                int n = last - first + 1;
                // Contours under two points are dropped, but first still advances past them.
                if (n >= 2)
                {
                    var pt = new P2[n];
                    var on = new bool[n];
                    for (int i = 0; i < n; i++)
                    {
                        float tx = px[first + i], ty = py[first + i];
                        pt[i] = new P2(a * tx + c * ty + e, b * tx + dd * ty + f);
                        on[i] = (flags2[first + i] & 1) != 0;
                    }
                    into.Add(Flatten(pt, on));
                }
                first = last + 1;
            }
        }

        // Quadratics with implicit on-curve points between adjacent off-curve ones
        static P2[] Flatten(P2[] p, bool[] on)
        {
            int n = p.Length;
            // The walk starts at the first on-curve point; when every point is off-curve, the
            // midpoint of the last and first points is used as the start and the walk begins at
            // index 0.
            int start = Array.IndexOf(on, true);
            P2 origin = start >= 0 ? p[start] : (p[0] + p[n - 1]) * 0.5f;
            if (start < 0) start = n - 1;
            var outPts = new List<P2> { origin };
            P2 cur = origin;
            P2? control = null;
            for (int k = 1; k <= n; k++)
            {
                int i = (start + k) % n;
                bool q = on[i];
                P2 pt = p[i];
                if (q)
                {
                    if (control != null) Curve(outPts, cur, control.Value, pt);
                    else outPts.Add(pt);
                    cur = pt; control = null;
                }
                else
                {
                    if (control != null)
                    {
                        // Two off-curve points in a row imply an on-curve point halfway between
                        // them, where one quadratic ends and the next begins.
                        P2 mid = (control.Value + pt) * 0.5f;
                        Curve(outPts, cur, control.Value, mid);
                        cur = mid;
                    }
                    control = pt;
                }
            }
            // A contour ending on a control point is closed with a curve back to the origin.
            if (control != null) Curve(outPts, cur, control.Value, origin);
            return outPts.ToArray();
        }

        static void Curve(List<P2> into, P2 a, P2 c, P2 b)
        {
            // Each quadratic becomes 8 line segments from the Bernstein form; the start point a is
            // not re-added because the caller already emitted it.
            const int steps = 8;
            for (int i = 1; i <= steps; i++)
            {
                float t = i / (float)steps, it = 1 - t;
                into.Add(a * (it * it) + c * (2 * it * t) + b * (t * t));
            }
        }

        // Coverage mask from filled contours, anti-aliased 4x vertically, exact horizontally
        public static float[] Fill(List<P2[]> contours, int width, int height)
        {
            // Each pixel row is sampled at 4 scanlines, at offsets 0.125, 0.375, 0.625 and 0.875,
            // and each sample adds a quarter of the covered horizontal length.
            var mask = new float[width * height];
            var xs = new List<KeyValuePair<float, int>>();
            for (int row = 0; row < height; row++)
                for (int s = 0; s < 4; s++)
                {
                    float scan = row + (s + 0.5f) / 4f;
                    xs.Clear();
                    foreach (var poly in contours)
                        for (int i = 0; i < poly.Length; i++)
                        {
                            P2 a = poly[i], bb = poly[(i + 1) % poly.Length];
                            // An edge counts only when its ends lie on opposite sides of the
                            // scanline, so horizontal edges never cross and the division below
                            // never divides by zero.
                            if (a.y > scan != bb.y > scan)
                                xs.Add(new KeyValuePair<float, int>(
                                    a.x + (scan - a.y) * (bb.x - a.x) / (bb.y - a.y),
                                    bb.y > a.y ? 1 : -1));
                        }
                    xs.Sort((l, r) => l.Key.CompareTo(r.Key));
                    int winding = 0;
                    for (int k = 0; k + 1 < xs.Count; k++)
                    {
                        // Nonzero winding: the span up to the next crossing is filled while the
                        // running sum of edge directions is nonzero, so overlapping same-direction
                        // contours stay filled and opposite-direction holes stay empty.
                        winding += xs[k].Value;
                        if (winding == 0) continue;
                        // Span ends are clamped to the mask; a span from 2.5 to 4.25 adds 0.5/4 to
                        // column 2, 1/4 to column 3 and 0.25/4 to column 4.
                        float from = Math.Max(0, Math.Min(width, xs[k].Key));
                        float to = Math.Max(0, Math.Min(width, xs[k + 1].Key));
                        for (int col = (int)from; col < width && col < to; col++)
                            mask[row * width + col] +=
                                (Math.Min(col + 1, to) - Math.Max(col, from)) / 4f;
                    }
                }
            for (int i = 0; i < mask.Length; i++) if (mask[i] > 1) mask[i] = 1;
            return mask;
        }

        // Renders lines to a coverage mask sized exactly to the text, plus padding
        public float[] Text(string[] lines, float size, float spacing, float lineSpacing,
                            int align, float pad, bool bold, bool italic,
                            out int width, out int height)
        {
            // Font units to pixels: a 2048-unit em at size 32 gives 0.015625.
            float scale = size / UnitsPerEm;
            float top = 0, bottom = 0;
            // Top and bottom come from the real outlines of these glyphs in pixels, y up; if none
            // reaches above the baseline, fixed fractions of size are used instead.
            foreach (char c in "Hg0")   // a typical ascender/cap/figure range
                foreach (var poly in Get(c).Contours)
                    foreach (P2 pt in poly)
                    { top = Math.Max(top, pt.y * scale); bottom = Math.Min(bottom, pt.y * scale); }
            if (top <= 0) { top = size * 0.75f; bottom = -size * 0.22f; }

            // With top 24, bottom -7 and lineSpacing 1, the line pitch is 31 * 1.22 = 37.82
            // pixels.
            float lead = (top - bottom) * 1.22f * lineSpacing;
            // Bold widens every advance by 3.5% of size as well as thickening the mask afterwards.
            float weight = bold ? size * 0.035f : 0;
            float slant = italic ? 0.22f : 0;   // shear, not a second typeface
            var widths = new float[lines.Length];
            float widest = 1;
            for (int i = 0; i < lines.Length; i++)
            {
                float w = 0;
                foreach (char c in lines[i]) w += Get(c).Advance * scale + weight + spacing;
                // Spacing follows every character, so the trailing one is removed; an empty line
                // stays at width 0, and widest starts at 1 so all-empty input still has a positive
                // width.
                widths[i] = Math.Max(0, w - (lines[i].Length > 0 ? spacing : 0));
                widest = Math.Max(widest, widths[i]);
            }
            // The shear moves a line's top right by slant times its height, so that much extra
            // width is reserved.
            float slantRoom = slant * (top - bottom);
            width = Math.Max(8, (int)Math.Ceiling(widest + slantRoom + pad * 2));
            height = Math.Max(8, (int)Math.Ceiling(lead * (lines.Length - 1) + (top - bottom) + pad * 2));

            var polys = new List<P2[]>();
            for (int i = 0; i < lines.Length; i++)
            {
                // align 2 right-aligns inside the padding, 0 left-aligns, and any other value
                // centres.
                float pen = align == 2 ? width - pad - widths[i] - slantRoom
                          : align == 0 ? pad
                          : (width - widths[i] - slantRoom) / 2;
                // The shear moves points below the baseline left by slant times their depth;
                // adding -slant*bottom shifts the line so its lowest point lands at the pen
                // position.
                float bias = -slant * bottom;   // italic line foot stays on the margin
                pen += bias;
                // Mask rows run downward, so y is flipped, with the first baseline top pixels
                // below the padding.
                float baseline = pad + i * lead + top;
                foreach (char c in lines[i])
                {
                    Glyph g = Get(c);
                    foreach (var poly in g.Contours)
                    {
                        var sp = new P2[poly.Length];
                        for (int j = 0; j < poly.Length; j++)
                            sp[j] = new P2(pen + poly[j].x * scale + slant * poly[j].y * scale,
                                           baseline - poly[j].y * scale);
                        polys.Add(sp);
                    }
                    pen += g.Advance * scale + weight + spacing;
                }
            }
            float[] mask = Fill(polys, width, height);
            // Needs a weight of at least one pixel, reached at size of about 28.6; each pixel
            // takes the largest coverage among itself and the shift pixels to its left, so strokes
            // grow rightward.
            if (bold && weight >= 1)   // a second, shifted fill reads heavier
            {
                // Reads come from the untouched mask so the shift does not cascade along a row.
                float[] bolder = (float[])mask.Clone();
                int shift = (int)Math.Round(weight);
                for (int row = 0; row < height; row++)
                    for (int col = 0; col < width; col++)
                        for (int s = 1; s <= shift && col - s >= 0; s++)
                            bolder[row * width + col] = Math.Max(bolder[row * width + col],
                                                                 mask[row * width + col - s]);
                return bolder;
            }
            return mask;
        }
    }
}

/*
 * The camouflage generator behind the studio's camouflage card. A pattern works in the aircraft
 * frame of view 0: x across, y out along that view's normal, z along the craft. Splinter is a list
 * of angular shapes, each a flat outline in the x/z plane that reaches through the craft along y,
 * with later shapes lying over earlier ones and the base colour showing where none lies. Digital,
 * Aggressor and Patches (shown as "Flow") are computed at each point from seeded value noise, so
 * they need no list. Everything follows from the seed, the size in metres, the density and the
 * number of colours, so the same settings give the same pattern on the same craft.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace LiveryStudio
{
    public class CamoPattern
    {
        /// <summary>
        /// The order is fixed by CamoStyles and CamoStyleNames, and the names are written into
        /// saved CAMO nodes.
        /// </summary>
        public enum Style
        {
            Splinter,
            Digital,
            Aggressor,
            Patches,
        }

        /// <summary>At most this many shapes are placed in one box; RecallCamo keeps 120 in all.</summary>
        private const int MostPerBox = 60;

        private readonly Style style;
        private readonly int seed;
        private readonly float size;
        private readonly float density;
        private readonly int colours;
        private readonly System.Random random;

        /// <summary>Splinter: shapes scattered anywhere, as older liveries placed them, instead of one to a cell.</summary>
        public bool Legacy;
        /// <summary>
        /// The preset's own colour shares: on splinter (arctic) fewer shapes, so the base colour
        /// covers more; on the computed styles (woodland) the base colour covers less.
        /// </summary>
        public bool Shares;
        /// <summary>Splinter: the aggressor baseline layout, fewer and larger shapes.</summary>
        public bool Bold;

        private List<CamoShape> shapes = new List<CamoShape>();
        /// <summary>Shape indices by grid cell, lowest first, so a lookup only tests nearby shapes.</summary>
        private readonly Dictionary<long, List<int>> cells = new Dictionary<long, List<int>>();

        /// <summary>
        /// size is the pattern's measure in metres (a splinter shape's spacing), density 0.5 to 1.8
        /// and colours 2 to 4, the first of them being the base colour.
        /// </summary>
        public CamoPattern(Style style, int seed, float size, float density, int colours)
        {
            this.style = style;
            this.seed = seed;
            this.size = Mathf.Max(0.01f, size);
            this.density = Mathf.Max(0.1f, density);
            this.colours = Mathf.Clamp(colours, 1, 4);
            random = new System.Random(seed);
        }

        /// <summary>
        /// Splinter shapes for the box x0..x1 by z0..z1, in the order they are painted. Each call
        /// continues the seed's sequence, so a second box gets different shapes.
        /// </summary>
        public List<CamoShape> Place(float x0, float z0, float x1, float z1)
        {
            var placed = new List<CamoShape>();
            float spacing = size / Mathf.Sqrt(density);
            if (Shares) spacing *= 1.25f;
            if (Bold) spacing *= 1.6f;
            int nx, nz;
            // The spacing grows until the box holds no more than MostPerBox shapes.
            for (;;)
            {
                nx = Mathf.Max(1, Mathf.CeilToInt((x1 - x0) / spacing));
                nz = Mathf.Max(1, Mathf.CeilToInt((z1 - z0) / spacing));
                if (nx * nz <= MostPerBox) break;
                spacing *= 1.1f;
            }
            float reach = spacing * (Bold ? 0.8f : 0.62f);
            for (int j = 0; j < nz; j++)
                for (int i = 0; i < nx; i++)
                {
                    float cx, cz;
                    if (Legacy)
                    {
                        cx = x0 + Next() * (x1 - x0);
                        cz = z0 + Next() * (z1 - z0);
                    }
                    else
                    {
                        cx = x0 + (i + 0.5f + (Next() - 0.5f) * 0.7f) * spacing;
                        cz = z0 + (j + 0.5f + (Next() - 0.5f) * 0.7f) * spacing;
                    }
                    // Three to five corners round the centre, at uneven angles and distances,
                    // then drawn out along one direction so the shape reads as a shard.
                    int corners = 3 + random.Next(3);
                    float start = Next() * Mathf.PI * 2f;
                    float along = Next() * Mathf.PI;
                    float stretch = 1.3f + Next() * 0.5f;
                    float ca = Mathf.Cos(along), sa = Mathf.Sin(along);
                    var basis = new float[corners * 2];
                    for (int k = 0; k < corners; k++)
                    {
                        float angle = start + (k + (Next() - 0.5f) * 0.5f) * Mathf.PI * 2f / corners;
                        float radius = reach * (0.55f + 0.6f * Next());
                        float px = Mathf.Cos(angle) * radius * stretch, pz = Mathf.Sin(angle) * radius / stretch;
                        basis[k * 2] = px * ca - pz * sa;
                        basis[k * 2 + 1] = px * sa + pz * ca;
                    }
                    int colour = colours < 2 ? 0 : 1 + random.Next(colours - 1);
                    placed.Add(new CamoShape(cx, 0f, cz, 0f, 1f, colour, basis));
                }
            return placed;
        }

        /// <summary>Takes these shapes as the pattern's own; the list is not copied.</summary>
        public void Use(List<CamoPattern.CamoShape> shapes)
        {
            this.shapes = shapes ?? new List<CamoShape>();
            cells.Clear();
            for (int i = 0; i < this.shapes.Count; i++)
            {
                CamoShape s = this.shapes[i];
                float x0, z0, x1, z1;
                s.Bounds(out x0, out z0, out x1, out z1);
                for (int cz = Cell(z0); cz <= Cell(z1); cz++)
                    for (int cx = Cell(x0); cx <= Cell(x1); cx++)
                    {
                        List<int> list;
                        if (!cells.TryGetValue(Key(cx, cz), out list)) cells[Key(cx, cz)] = list = new List<int>();
                        list.Add(i);
                    }
            }
        }

        /// <summary>
        /// The index of the uppermost shape over the point, or -1 where the base colour shows. A
        /// shape reaches through the craft, so the depth y does not matter.
        /// </summary>
        public int ShapeAt(float x, float y, float z)
        {
            List<int> list;
            if (!cells.TryGetValue(Key(Cell(x), Cell(z)), out list)) return -1;
            for (int k = list.Count - 1; k >= 0; k--)
                if (shapes[list[k]].Contains(x, z)) return list[k];
            return -1;
        }

        /// <summary>Which of the colours paints the point: 0 is the base colour.</summary>
        public int ColourAt(float x, float y, float z)
        {
            switch (style)
            {
                case Style.Splinter:
                {
                    int i = ShapeAt(x, y, z);
                    return i < 0 ? 0 : Mathf.Clamp(shapes[i].Colour, 0, colours - 1);
                }
                case Style.Digital:
                {
                    // Square blocks: the noise is read once per block, at its corner.
                    float block = size * 0.08f;
                    float bx = Mathf.Floor(x / block) * block, bz = Mathf.Floor(z / block) * block;
                    float n = 0.6f * Noise(bx, bz, size * 0.9f, 0) + 0.4f * Noise(bx, bz, size * 0.35f, 1);
                    return Band((n - 0.5f) * 2.6f + 0.5f, (Noise(bx, bz, size * 0.7f, 4) - 0.5f) * 2.6f + 0.5f);
                }
                case Style.Aggressor:
                {
                    // Broad shapes with hard edges, their outlines bent by a second noise.
                    float bend = size * 0.9f;
                    float wx = x + (Noise(x, z, size * 1.1f, 7) - 0.5f) * bend;
                    float wz = z + (Noise(x + 31.7f, z - 17.3f, size * 1.1f, 8) - 0.5f) * bend;
                    return Band((Noise(wx, wz, size * 1.4f, 2) - 0.5f) * 2.2f + 0.5f,
                                (Noise(wx, wz, size * 1.8f, 9) - 0.5f) * 2.2f + 0.5f);
                }
                default:
                {
                    // Flow: curved bands across the craft, as wide as the size asks, each band
                    // split into the base colour and the next pattern colour.
                    float phase = z / (size * 1.6f) + (Noise(x, z, size * 2.5f, 3) - 0.5f) * 1.6f
                                + (Noise(x, z, size * 0.9f, 5) - 0.5f) * 0.4f;
                    float band = Mathf.Floor(phase);
                    float share = Mathf.Clamp(0.45f * density, 0.2f, 0.8f);
                    if (phase - band >= share || colours < 2) return 0;
                    int k = (int)band % (colours - 1);
                    return 1 + (k < 0 ? k + colours - 1 : k);
                }
            }
        }

        /// <summary>
        /// Two values 0..1 (clamped) to a colour: where t is in its lowest share the base colour
        /// shows, elsewhere pick chooses among the others, so each has patches of its own rather
        /// than rims round another's. Density shrinks the base colour's share.
        /// </summary>
        private int Band(float t, float pick)
        {
            float share = Mathf.Clamp((Shares ? 0.3f : 0.45f) / density, 0.1f, 0.85f);
            if (Mathf.Clamp01(t) < share || colours < 2) return 0;
            return 1 + Mathf.Min(colours - 2, (int)(Mathf.Clamp01(pick) * (colours - 1)));
        }

        /// <summary>Smooth value noise 0..1 with features about `scale` metres apart.</summary>
        private float Noise(float x, float z, float scale, int salt)
        {
            float gx = x / scale, gz = z / scale;
            int ix = Mathf.FloorToInt(gx), iz = Mathf.FloorToInt(gz);
            float fx = gx - ix, fz = gz - iz;
            fx = fx * fx * (3f - 2f * fx);
            fz = fz * fz * (3f - 2f * fz);
            float a = Hash(ix, iz, salt), b = Hash(ix + 1, iz, salt);
            float c = Hash(ix, iz + 1, salt), d = Hash(ix + 1, iz + 1, salt);
            return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fz);
        }

        private float Hash(int x, int z, int salt)
        {
            unchecked
            {
                uint h = (uint)(x * 374761393 + z * 668265263 + (seed * 31 + salt) * 1274126177);
                h = (h ^ (h >> 13)) * 1274126177u;
                h ^= h >> 16;
                return (h & 0xFFFFFF) / 16777215f;
            }
        }

        private float Next() { return (float)random.NextDouble(); }

        private int Cell(float v) { return Mathf.FloorToInt(v / size); }

        private static long Key(int x, int z) { return ((long)x << 32) ^ (uint)z; }

        /// <summary>
        /// One splinter shape: its centre (X across, Y out, Z along), its turn and size, and its
        /// outline as x/z pairs about the centre as it lies now, turned and sized. The outline it
        /// was made with is kept, so turning and sizing again never wears it down.
        /// </summary>
        public class CamoShape
        {
            public float X;
            public float Y;
            public float Z;
            /// <summary>Degrees, anticlockwise.</summary>
            public float Turn;
            public float Scale;
            public float[] Outline;
            public int Colour;
            private readonly float[] basis;

            internal CamoShape(float x, float y, float z, float turn, float scale, int colour, float[] basis)
            {
                X = x; Y = y; Z = z; Turn = turn; Scale = scale; Colour = colour;
                this.basis = basis;
                float c = Mathf.Cos(turn * Mathf.Deg2Rad) * scale, s = Mathf.Sin(turn * Mathf.Deg2Rad) * scale;
                Outline = new float[basis.Length];
                for (int k = 0; k + 1 < basis.Length; k += 2)
                {
                    Outline[k] = basis[k] * c - basis[k + 1] * s;
                    Outline[k + 1] = basis[k] * s + basis[k + 1] * c;
                }
            }

            /// <summary>
            /// Reads what Write wrote; null when the text is not a shape: a wrong count, a number
            /// that does not parse or is not finite, or fewer than three corners.
            /// </summary>
            public static CamoPattern.CamoShape Read(string s)
            {
                if (string.IsNullOrEmpty(s)) return null;
                string[] parts = s.Split(',');
                if (parts.Length < 12 || parts.Length % 2 != 0) return null;
                var values = new float[parts.Length];
                for (int i = 0; i < parts.Length; i++)
                    if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])
                        || float.IsNaN(values[i]) || float.IsInfinity(values[i])) return null;
                var basis = new float[parts.Length - 6];
                Array.Copy(values, 6, basis, 0, basis.Length);
                return new CamoShape(values[0], values[1], values[2], values[3], values[4],
                                     Mathf.Clamp((int)values[5], 0, 3), basis);
            }

            /// <summary>X, Y, Z, turn, scale, colour, then the outline it was made with, comma separated.</summary>
            public string Write()
            {
                var text = new StringBuilder();
                foreach (float v in new[] { X, Y, Z, Turn, Scale })
                    text.Append(v.ToString("R", CultureInfo.InvariantCulture)).Append(',');
                text.Append(Colour);
                foreach (float v in basis) text.Append(',').Append(v.ToString("R", CultureInfo.InvariantCulture));
                return text.ToString();
            }

            /// <summary>A copy standing at another centre.</summary>
            public CamoPattern.CamoShape Moved(float x, float y, float z)
            {
                return new CamoShape(x, y, z, Turn, Scale, Colour, basis);
            }

            /// <summary>A copy with another turn and size, from the outline it was made with.</summary>
            public CamoPattern.CamoShape To(float turn, float scale)
            {
                return new CamoShape(X, Y, Z, turn, scale, Colour, basis);
            }

            internal void Bounds(out float x0, out float z0, out float x1, out float z1)
            {
                x0 = z0 = float.MaxValue; x1 = z1 = float.MinValue;
                for (int k = 0; k + 1 < Outline.Length; k += 2)
                {
                    x0 = Mathf.Min(x0, X + Outline[k]); x1 = Mathf.Max(x1, X + Outline[k]);
                    z0 = Mathf.Min(z0, Z + Outline[k + 1]); z1 = Mathf.Max(z1, Z + Outline[k + 1]);
                }
            }

            /// <summary>Whether the outline holds the point, by counting the edges a ray crosses.</summary>
            internal bool Contains(float x, float z)
            {
                float px = x - X, pz = z - Z;
                bool inside = false;
                int n = Outline.Length / 2;
                for (int i = 0, j = n - 1; i < n; j = i++)
                {
                    float xi = Outline[i * 2], zi = Outline[i * 2 + 1], xj = Outline[j * 2], zj = Outline[j * 2 + 1];
                    if ((zi > pz) != (zj > pz) && px < (xj - xi) * (pz - zi) / (zj - zi) + xi) inside = !inside;
                }
                return inside;
            }
        }

        /// <summary>Lays fins flat so the pattern runs up them as it runs across the wings.</summary>
        public static class Mix2
        {
            /// <summary>
            /// Turns the point a quarter turn about the craft's length axis: a fin's height becomes
            /// its place across, and its place across becomes its depth.
            /// </summary>
            public static void Unfold(ref float x, ref float y)
            {
                float across = x;
                x = y;
                y = -across;
            }
        }
    }
}

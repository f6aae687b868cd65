using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace LiveryStudio
{
    // The rules for what is kept off, and the surveys packed to text.
    public static class KeepOffData
    {
        // Returns what it replaced, which is all undo ever needs to compare.
        public static HashSet<string> ToggleGeometry(HashSet<string> rules, string key, bool wholeMesh)
        {
            HashSet<string> previous = new HashSet<string>(rules, rules.Comparer);
            if (!rules.Remove(key))
            {
                // Turning a whole mesh off is the mesh's rule on its own, so
                // the finer rules under it go.
                if (wholeMesh) rules.RemoveWhere(rule => rule.StartsWith(key + "#", StringComparison.Ordinal));
                rules.Add(key);
            }
            return previous;
        }

        // Whole-set replace, which is how one undo entry per press stays
        // exact no matter how many rules a tick turned off.
        public static HashSet<string> SwapGeometry(HashSet<string> rules, HashSet<string> previous)
        {
            HashSet<string> own = new HashSet<string>(rules, rules.Comparer);
            rules.Clear();
            rules.UnionWith(previous);
            return own;
        }

        // The survey is one bit per cluster, in order, lowest bit first,
        // then deflated.
        public static string Write(bool[] mask)
        {
            byte[] bits = new byte[(mask.Length + 7) / 8];
            for (int i = 0; i < mask.Length; i++)
                if (mask[i]) bits[i >> 3] |= (byte)(1 << (i & 7));
            using (MemoryStream ms = new MemoryStream())
            {
                using (DeflateStream z = new DeflateStream(ms, CompressionMode.Compress, true))
                    z.Write(bits, 0, bits.Length);
                // '/' and '=' are swapped for '-' and '.'.
                return Convert.ToBase64String(ms.ToArray()).Replace('/', '-').Replace('=', '.');
            }
        }

        // Null when the text is not a survey of the length it claims.
        public static bool[] Read(string text, int length)
        {
            try
            {
                byte[] bits = new byte[(length + 7) / 8];
                using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(text.Replace('-', '/').Replace('.', '='))))
                using (DeflateStream z = new DeflateStream(ms, CompressionMode.Decompress))
                {
                    int filled = 0, n;
                    while (filled < bits.Length && (n = z.Read(bits, filled, bits.Length - filled)) > 0) filled += n;
                    // Too few bytes, or any left over, is a damaged survey.
                    if (filled != bits.Length || z.ReadByte() >= 0) return null;
                }
                bool[] mask = new bool[length];
                for (int i = 0; i < length; i++) mask[i] = (bits[i >> 3] & (1 << (i & 7))) != 0;
                return mask;
            }
            catch (FormatException) { return null; }
            catch (InvalidDataException) { return null; }
        }

        // One survey in another picture's coordinates, through the object
        // space they share: p = 0.5 + (u - 0.5) * size + offset. Each target
        // texel is read at its centre.
        public static bool[] Reframe(bool[] from, int fromW, int fromH,
                                     float fromX, float fromY, float fromWidth, float fromHeight,
                                     int toW, int toH,
                                     float toX, float toY, float toWidth, float toHeight)
        {
            bool[] to = new bool[toW * toH];
            for (int y = 0; y < toH; y++)
            {
                int row = (int)Math.Floor(((toY + ((y + 0.5f) / toH - 0.5f) * toHeight - fromY) / fromHeight + 0.5f) * fromH);
                if (row < 0 || row >= fromH) continue;
                for (int x = 0; x < toW; x++)
                {
                    int column = (int)Math.Floor(((toX + ((x + 0.5f) / toW - 0.5f) * toWidth - fromX) / fromWidth + 0.5f) * fromW);
                    if (column >= 0 && column < fromW) to[y * toW + x] = from[row * fromW + column];
                }
            }
            return to;
        }
    }
}

/*
 * The texture size of a paint piece. A piece covers a box of the craft measured in world units;
 * its texels are square and laid at a wanted density, unless the longer side would then pass the
 * texel limit, in which case the density drops until that side fits.
 */
using System;

namespace LiveryStudio
{
    public static class PieceSize
    {
        /// <summary>
        /// Fits a w by h world box at texelsPerUnit within limit texels a side. outW and outH are
        /// the texture size, at least 1; ratio is the world size of one texel, so outW * ratio
        /// and outH * ratio are the spans the texture covers. With cover the sides are rounded
        /// up, so those spans are never smaller than the box; otherwise to the nearest texel.
        /// For example a 2 by 0.5 box at 128 texels a unit within 1536 gives 256 by 64 and
        /// 1/128; an 18 by 3 box gives 1536 by 256 at 18/1536.
        /// </summary>
        public static void Fit(float w, float h, float texelsPerUnit, int limit, bool cover, out int outW, out int outH, out float ratio)
        {
            float longest = Math.Max(w, h);
            float density = texelsPerUnit;
            if (longest * density > limit) density = limit / longest;
            outW = Side(w * density, limit, cover);
            outH = Side(h * density, limit, cover);
            ratio = 1f / density;
        }

        static int Side(float texels, int limit, bool cover)
        {
            // The small allowance keeps float error from adding a texel to an exact fit.
            int n = cover ? (int)Math.Ceiling(texels - 0.001f) : (int)Math.Round(texels);
            return Math.Min(limit, Math.Max(1, n));
        }
    }
}

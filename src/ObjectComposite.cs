/*
 * Draws one paint object's pixel block into a view's colour and material buffers. A Source holds
 * the block (rows bottom-up, like a texture) and where it sits: its centre in view pixels, the
 * view's pixels per metre, its box (size, crops and turn, in metres about the centre), the flips,
 * the tint, the opacity and the material the object paints with. Draw walks the view pixels of a
 * rectangle, turns each back into the object's own axes, samples the block bilinearly and lays the
 * result over what is there the way layers are laid: an opaque texel replaces the pixel, a
 * translucent one blends in and takes over the material only when it is mostly opaque. Texel and
 * Put are the two halves of that walk, for callers that find the object's axes some other way
 * (a wrapped object measures them on the surface).
 */
using System;
using UnityEngine;

namespace LiveryStudio
{
    public static class ObjectComposite
    {
        /// <summary>
        /// Visits every step-th pixel of the inclusive rectangle and fills the step by step block
        /// from it, so a step of 2 does a quarter of the work for a coarser picture. With onParts,
        /// pixels that no part owns (owner 0) are left alone, as brushes leave them.
        /// </summary>
        public static void Draw(ObjectComposite.Source s, Color32[] dst, byte[] dstMi, int[] owner, int width, int x0, int y0, int x1, int y1, int step, bool onParts)
        {
            if (s == null || s.Pixels == null || s.Width <= 0 || s.Height <= 0 || s.PxPerM <= 0f) return;
            step = Math.Max(1, step);
            float turn = s.Box.Rotation * Mathf.Deg2Rad;
            float cos = Mathf.Cos(turn), sin = Mathf.Sin(turn);
            for (int y = y0; y <= y1; y += step)
                for (int x = x0; x <= x1; x += step)
                {
                    // The pixel centre's offset from the object's centre along the frame's right
                    // and up, turned back by the rotation into the object's own axes.
                    float dx = (x + 0.5f - s.CentreX) / s.PxPerM, dy = (y + 0.5f - s.CentreY) / s.PxPerM;
                    Color32 c;
                    if (!Texel(s, dx * cos + dy * sin, -dx * sin + dy * cos, out c)) continue;
                    for (int by = y; by < y + step && by <= y1; by++)
                        for (int bx = x; bx < x + step && bx <= x1; bx++)
                        {
                            int i = by * width + bx;
                            if (onParts && owner != null && owner[i] == 0) continue;
                            Put(dst, dstMi, i, c, s.Material);
                        }
                }
        }

        /// <summary>
        /// The object's colour at a point of its own axes, in metres from its centre, with opacity
        /// and tint applied. False outside the cropped box or where the texel is fully clear. The
        /// box is the uncropped W by H about the centre; a horizontal flip and a reflection each
        /// mirror the picture inside it, so the two together cancel.
        /// </summary>
        public static bool Texel(Source s, float lx, float ly, out Color32 colour)
        {
            colour = default(Color32);
            if (!s.measured)
            {
                ObjectTransform.Visible(s.Box, out s.left, out s.right, out s.bottom, out s.top);
                s.measured = true;
            }
            if (lx < s.left || lx > s.right || ly < s.bottom || ly > s.top || s.Box.W <= 0f || s.Box.H <= 0f) return false;
            float u = lx / s.Box.W + 0.5f, v = ly / s.Box.H + 0.5f;
            if (s.FlipH != s.Reflect) u = 1f - u;
            if (s.FlipV) v = 1f - v;
            // Bilinear over the four nearest texels, weighted by alpha so a clear neighbour adds no
            // dark fringe.
            float fx = Mathf.Clamp(u * s.Width - 0.5f, 0f, s.Width - 1), fy = Mathf.Clamp(v * s.Height - 0.5f, 0f, s.Height - 1);
            int ax = (int)fx, ay = (int)fy;
            int bx = Math.Min(ax + 1, s.Width - 1), by = Math.Min(ay + 1, s.Height - 1);
            float tx = fx - ax, ty = fy - ay;
            float r = 0f, g = 0f, b = 0f, a = 0f;
            Gather(s.Pixels[ay * s.Width + ax], (1f - tx) * (1f - ty), ref r, ref g, ref b, ref a);
            Gather(s.Pixels[ay * s.Width + bx], tx * (1f - ty), ref r, ref g, ref b, ref a);
            Gather(s.Pixels[by * s.Width + ax], (1f - tx) * ty, ref r, ref g, ref b, ref a);
            Gather(s.Pixels[by * s.Width + bx], tx * ty, ref r, ref g, ref b, ref a);
            if (a <= 0f) return false;
            r /= a; g /= a; b /= a;
            a *= s.Opacity;
            // A tint multiplies, so white art takes the tint's colour exactly.
            if (s.UseTint) { r *= s.Tint.r; g *= s.Tint.g; b *= s.Tint.b; a *= s.Tint.a; }
            if (a * 255f < 0.5f) return false;
            colour = new Color32(Byte(r), Byte(g), Byte(b), Byte(a));
            return true;
        }

        static void Gather(Color32 c, float weight, ref float r, ref float g, ref float b, ref float a)
        {
            float w = weight * c.a / 255f;
            r += c.r / 255f * w; g += c.g / 255f * w; b += c.b / 255f * w; a += w;
        }

        static byte Byte(float f) { return (byte)(Mathf.Clamp01(f) * 255f + 0.5f); }

        /// <summary>
        /// Lays one colour over pixel i: opaque, or over a clear pixel, it replaces the pixel and
        /// its material; otherwise the two blend source-over and the material changes only above
        /// an alpha of 90. Alpha 128 over an opaque pixel gives about half of each.
        /// </summary>
        public static void Put(Color32[] dst, byte[] dstMi, int i, Color32 c, byte material)
        {
            if (c.a == 0) return;
            if (c.a == 255 || dst[i].a == 0)
            {
                dst[i] = c;
                dstMi[i] = material;
                return;
            }
            Paint3D.Blend(ref dst[i], c, c.a / 255f);
            if (c.a > 90) dstMi[i] = material;
        }

        /// <summary>
        /// One object's pixels and placement in one view. CentreX and CentreY are in view pixels
        /// (uv times the view size) and PxPerM converts metres to those pixels.
        /// </summary>
        public class Source
        {
            public Color32[] Pixels;
            public int Width;
            public int Height;
            public ObjectTransform.Box Box;
            public bool FlipH;
            public bool FlipV;
            public bool Reflect;
            public bool UseTint;
            public Color Tint;
            public float Opacity;
            public float CentreX;
            public float CentreY;
            public float PxPerM;
            public byte Material;
            // The cropped box's extents, worked out from Box on first use.
            internal bool measured;
            internal float left, right, bottom, top;
        }
    }
}

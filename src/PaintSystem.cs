/*
 * Holds the data for paint layers, saved sheets and saved objects, and turns layer canvases into
 * new textures. LiveryRemap carries one layer's canvas into another frame's rectangle, and
 * LiveryComposite stacks every visible layer into one RGBA canvas in the order the layers are
 * enumerated. Both copy source pixels into arrays first and fill a fresh pixel array row by row in
 * parallel. Only after that do they build a texture through PaintKit.NewCanvas, so every texture
 * call stays outside the parallel loops. Both sample bilinearly and weight colour by alpha, so
 * texels with no alpha lend no colour to the result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace LiveryStudio
{
    public sealed class PaintFinding
    {
        public int View;
        /// <summary>
        /// Starts at -1, so an unset value is not read as view 0.
        /// </summary>
        public int OtherView = -1;
        public LossReason Reason;
        public bool Equipment;
        public float Area;
        public Vector3 Centre, Normal;
        public readonly List<Vector3> Points = new List<Vector3>();
        public readonly List<Vector3> Normals = new List<Vector3>();
        public string Part = "";
    }

    /// <summary>
    /// A single paint layer.
    /// </summary>
    public class LiveryPaintLayer
    {
        public string name = "Paint";
        public string partNames = "";
        public string hostPart = "";
        public Texture2D canvas;          // working canvas
        public float scale = 1f;          // scale about the centre
        public float opacity = 1f;
        public bool visible = true;

        // Geometric frame in the object's local space.
        public int surface;
        public uint hostId;               // persistentId of the host part
        public Vector3 hostPosition;      // host local position at capture
        public Vector2 offset;            // centre offset, as a fraction of the frame

        public bool detail;
        public bool frontOnly;
        public bool mirror;               // mirrored horizontally about the centre

        // Whole-layer translate/scale/rotate.
        public Vector3 placeMove;
        public float placeScale = 1f;
        public Vector3 placePivot;        // scaled/rotated about here
        public float placeTurn;           // added on top of `rotation`

        public bool keepParts;

        public float[] placeWarp;

        /// <summary>
        /// True when any whole-layer transform differs from identity, using small tolerances so
        /// float drift does not count. Example: a placeScale of 1.00005 is still unplaced, and a
        /// placeTurn of 0.0005 is too. Any non-null placeWarp counts as placed, whatever its
        /// contents.
        /// </summary>
        public bool Placed
        {
            get { return placeMove != Vector3.zero || Mathf.Abs(placeScale - 1f) > 0.0001f || Mathf.Abs(placeTurn) > 0.001f || placeWarp != null; }
        }

        // Surface material values.
        public float matSpec = -1;        // -1 = unused
        public float matGloss = 0.5f, matMetal;
        public Color matTint = Color.white;
        /// <summary>
        /// Any negative matSpec counts as no material, not only the -1 default.
        /// </summary>
        public bool HasMaterial
        {
            get { return matSpec >= 0f; }
        }

        public float rotation;            // degrees
        public bool hasFrame;
        public Vector3 frameCentre;
        public Vector2 frameSize;         // size on the two in-plane axes
    }

    /// <summary>
    /// Serialised form of one paint sheet.
    /// </summary>
    public sealed class LiveryPaintSheetRecord
    {
        /// <summary>
        /// Pixels, MaterialMap, Width, Height, FrameCentre and FrameSize are parallel arrays of
        /// four, and the same index picks the matching entry in each one.
        /// </summary>
        public bool Linked, Active, Stretch;
        public string Name = "Paint";
        public bool Visible = true;
        public readonly List<Vector3> Materials = new List<Vector3>();
        public readonly Color32[][] Pixels = new Color32[4][];
        public readonly byte[][] MaterialMap = new byte[4][];
        public readonly int[] Width = new int[4];
        public readonly int[] Height = new int[4];
        public readonly Vector3[] FrameCentre = new Vector3[4];
        public readonly Vector2[] FrameSize = new Vector2[4];
    }

    /// <summary>
    /// A saved object: its part tree in .craft node form and its PNG.
    /// </summary>
    public sealed class LiveryObjectRecord
    {
        public ConfigNode node;
        public byte[] png;
    }

    /// <summary>Moves a layer between two frames' canvases: the same world
    /// region, resampled into the new frame's rectangle.</summary>
    public static class LiveryRemap
    {
        /// <summary>
        /// The target frame's centre offset is projected onto the target's own right and up axes,
        /// so the old frame is taken to share those axes and only its centre and size may differ.
        /// Target pixels that fall outside the old frame, or whose four source texels all have zero
        /// alpha, stay as default Color32, which is fully transparent.
        /// </summary>
        public static Texture2D Resample(Texture2D src, Vector3 oldCentre, Vector2 oldSize, LiveryFrame target, int width, int height)
        {
            Color32[] from = src.GetPixels32();
            int sw = src.width, sh = src.height;
            Color32[] to = new Color32[width * height];
            // ox and oy are in world units, measured along the target axes from the old centre to
            // the new one.
            Vector3 d = target.centre - oldCentre;
            float ox = Vector3.Dot(d, target.right);
            float oy = Vector3.Dot(d, target.up);
            float newW = target.width, newH = target.height, oldW = oldSize.x, oldH = oldSize.y;

            System.Threading.Tasks.Parallel.For(0, height, y =>
            {
                for (int x = 0; x < width; x++)
                {
                    // u and v run from -0.5 to just under 0.5 across the target, sampled at pixel
                    // centres.
                    float u = (x + 0.5f) / width - 0.5f, v = (y + 0.5f) / height - 0.5f;
                    // Worked case: newW = oldW = W, and the target centre lies 0.25·W to the right
                    // of the old centre, so ox = 0.25·W. The target's middle pixel (u = 0) then
                    // reads from su = 0.75, three quarters of the way across the old canvas.
                    float su = (ox + u * newW) / oldW + 0.5f, sv = (oy + v * newH) / oldH + 0.5f;
                    // The test is half-open, [0,1), so a texel on the far edge is never sampled
                    // twice.
                    if (su < 0f || su >= 1f || sv < 0f || sv >= 1f) continue;

                    // Subtracting half a texel puts integer coordinates at texel centres; without
                    // it the image would shift by half a texel.
                    float fx = su * sw - 0.5f, fy = sv * sh - 0.5f;
                    // The clamps repeat the edge texel at the borders, so the index never leaves
                    // the array.
                    int x0 = Mathf.Clamp(Mathf.FloorToInt(fx), 0, sw - 1), y0 = Mathf.Clamp(Mathf.FloorToInt(fy), 0, sh - 1);
                    int x1 = Mathf.Min(sw - 1, x0 + 1), y1 = Mathf.Min(sh - 1, y0 + 1);
                    float tx = Mathf.Clamp01(fx - x0), ty = Mathf.Clamp01(fy - y0);
                    Color32 a = from[y0 * sw + x0], b = from[y0 * sw + x1], c = from[y1 * sw + x0], e = from[y1 * sw + x1];

                    // Every term weighted by the alpha it carries: a transparent texel's colour is garbage,
                    // and a plain average of the four would drag the new pixel towards it.
                    float wa = (1 - tx) * (1 - ty) * a.a, wb = tx * (1 - ty) * b.a, wc = (1 - tx) * ty * c.a, wd = tx * ty * e.a;
                    float sum = wa + wb + wc + wd;
                    if (sum <= 0f) continue;
                    // Alpha is the plain bilinear mix of the four alphas, while colour is divided
                    // by the alpha-weighted sum, so a half-covered edge keeps the colour of its
                    // opaque neighbour.
                    to[y * width + x] = new Color32(
                        (byte)((a.r * wa + b.r * wb + c.r * wc + e.r * wd) / sum + 0.5f),
                        (byte)((a.g * wa + b.g * wb + c.g * wc + e.g * wd) / sum + 0.5f),
                        (byte)((a.b * wa + b.b * wb + c.b * wc + e.b * wd) / sum + 0.5f),
                        (byte)Mathf.Clamp((1 - tx) * (1 - ty) * a.a + tx * (1 - ty) * b.a +
                                          (1 - tx) * ty * c.a + tx * ty * e.a + 0.5f, 0, 255));
                }
            });

            Texture2D tex = PaintKit.NewCanvas(width, height);
            tex.SetPixels32(to); tex.Apply();
            return tex;
        }
    }

    /// <summary>Flattens layers into an RGBA canvas.</summary>
    public static class LiveryComposite
    {
        /// <summary>
        /// Layers are composited in enumeration order, and each later layer goes over the result so
        /// far. Pixels that no layer covers stay fully transparent.
        /// </summary>
        public static Texture2D Render(IEnumerable<LiveryPaintLayer> layers, int width, int height)
        {
            Color32[] result = new Color32[width * height];

            foreach (var layer in layers)
            {
                // Hidden layers, layers with no opacity and layers with no canvas add nothing and
                // are skipped whole.
                if (!layer.visible || layer.opacity <= 0f || layer.canvas == null) continue;
                Color32[] src = layer.canvas.GetPixels32();
                int sw = layer.canvas.width, sh = layer.canvas.height;
                // Cosine and sine are worked out once per layer, not once per pixel.
                float rot = layer.rotation * Mathf.Deg2Rad;
                float co = Mathf.Cos(rot), si = Mathf.Sin(rot);

                System.Threading.Tasks.Parallel.For(0, height, y =>
                {
                    for (int x = 0; x < width; x++)
                    {
                        // map canvas pixel -> layer UV (inverse rotate + scale)
                        float tu = (x + 0.5f) / width - 0.5f - layer.offset.x;
                        float tv = (y + 0.5f) / height - 0.5f - layer.offset.y;
                        // The pixel offset is rotated by the negative angle and divided by scale,
                        // the inverse of how the layer is placed. So with scale 2, a pixel 0.25
                        // from the centre reads the layer at 0.125.
                        float u = (tu * co + tv * si) / layer.scale + 0.5f;
                        float v = (-tu * si + tv * co) / layer.scale + 0.5f;
                        // Folds the left half onto the right, so u = 0.3 reads the texel at 0.7
                        // and the left side reflects the right.
                        if (layer.mirror) u = Mathf.Abs(u - 0.5f) + 0.5f;
                        if (u < 0f || u >= 1f || v < 0f || v >= 1f) continue;

                        // bilinear sample -- the source and canvas resolutions routinely differ, so nearest-neighbour
                        // would alias every rotated or scaled layer into stair-stepped garbage.
                        float fx = u * sw - 0.5f, fy = v * sh - 0.5f;
                        int x0 = Mathf.Clamp(Mathf.FloorToInt(fx), 0, sw - 1), y0 = Mathf.Clamp(Mathf.FloorToInt(fy), 0, sh - 1);
                        int x1 = Mathf.Min(sw - 1, x0 + 1), y1 = Mathf.Min(sh - 1, y0 + 1);
                        float tx = Mathf.Clamp01(fx - x0), ty = Mathf.Clamp01(fy - y0);
                        Color32 a = src[y0 * sw + x0], b = src[y0 * sw + x1], c = src[y1 * sw + x0], e = src[y1 * sw + x1];

                        // Premultiply by alpha BEFORE blending: a fully transparent source texel's RGB is invisible by definition,
                        // and a straight bilinear mix would bleed it into the neighbouring pixels.
                        float wa = (1 - tx) * (1 - ty), wb = tx * (1 - ty), wc = (1 - tx) * ty, wd = tx * ty;
                        float am = a.a * wa + b.a * wb + c.a * wc + e.a * wd;
                        // am is the sampled coverage on a 0–255 scale. When it is zero nothing is
                        // drawn, which also keeps the divisions below away from zero.
                        if (am <= 0f) continue;
                        // pr, pg and pb come out as straight colour, not premultiplied: the
                        // alpha-weighted average of the four texels.
                        float pr = (a.r * a.a * wa + b.r * b.a * wb + c.r * c.a * wc + e.r * e.a * wd) / am;
                        float pg = (a.g * a.a * wa + b.g * b.a * wb + c.g * c.a * wc + e.g * e.a * wd) / am;
                        float pb = (a.b * a.a * wa + b.b * b.a * wb + c.b * c.a * wc + e.b * e.a * wd) / am;

                        int i = y * width + x;
                        Color32 dst = result[i];
                        // This is the standard over operator. Example: red (pr = 255) at full
                        // coverage and 0.5 opacity over opaque black gives la = 0.5, da = 1 and oa
                        // = 1, so r = 127.5, which rounds to 128. Because la > 0 here, oa is never
                        // zero.
                        float la = am / 255f * layer.opacity;
                        float da = dst.a / 255f;
                        float oa = la + da * (1 - la);
                        result[i] = new Color32(
                            Byte((pr * la + dst.r * da * (1 - la)) / oa),
                            Byte((pg * la + dst.g * da * (1 - la)) / oa),
                            Byte((pb * la + dst.b * da * (1 - la)) / oa),
                            Byte(oa * 255f));
                    }
                });
            }

            Texture2D tex = PaintKit.NewCanvas(width, height);
            tex.SetPixels32(result); tex.Apply();
            return tex;
        }

        /// <summary>
        /// Rounds to the nearest whole number and clamps to 0–255, so float error just past the
        /// range does not wrap around.
        /// </summary>
        private static byte Byte(float value)
        {
            return (byte)Mathf.Clamp(Mathf.RoundToInt(value), 0, 255);
        }
    }
}

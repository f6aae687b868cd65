/*
 * Box and handle maths shared by paint objects, the layer-move box, the group box and the fit box.
 * A box is measured around its centre in its own unrotated axes (x right, y up, metres); its
 * rotation turns it counter-clockwise in the view's right/up plane, the way LocalToWorld lays it
 * out. Crops are fractions of the full width or height trimmed from each edge, and the visible
 * part is what the handles sit on. Handles: 0 to 3 are the corners bottom-left, bottom-right,
 * top-right, top-left, so i and (i + 1) % 4 share an edge; 4 to 7 are the middles of the left,
 * right, top and bottom edges; 8 is the turn knob above the top middle, on a stem from 6. The fit
 * box's own BoxPoint uses the same numbering, and Opposite pairs 0-2, 1-3, 4-5 and 6-7.
 * A Drag keeps the box and the point pressed, so every result is worked out from the press and
 * never piles up from one mouse step to the next.
 */
using System;
using UnityEngine;

namespace LiveryStudio
{
    public static class ObjectTransform
    {
        /// <summary>
        /// The turn knob's stem, as a share of the longer visible side, so the knob stands clear
        /// of handle 6 on any size of box.
        /// </summary>
        private const float Stem = 0.2f;

        /// <summary>Handle h of the box, in its unrotated axes around the centre; -1 or any other
        /// number gives the middle of the visible part.</summary>
        public static P2 HandlePoint(ObjectTransform.Box b, int handle)
        {
            Visible(b, out float left, out float right, out float bottom, out float top);
            float cx = (left + right) / 2f, cy = (bottom + top) / 2f;
            switch (handle)
            {
                case 0: return new P2(left, bottom);
                case 1: return new P2(right, bottom);
                case 2: return new P2(right, top);
                case 3: return new P2(left, top);
                case 4: return new P2(left, cy);
                case 5: return new P2(right, cy);
                case 6: return new P2(cx, top);
                case 7: return new P2(cx, bottom);
                case 8: return new P2(cx, top + Stem * Math.Max(right - left, top - bottom));
                default: return new P2(cx, cy);
            }
        }

        /// <summary>The handle across the box from this one: a corner's diagonal partner, the middle of
        /// the other side. The turn knob and anything else have none (-1).</summary>
        public static int Opposite(int handle)
        {
            switch (handle)
            {
                case 0: return 2;
                case 1: return 3;
                case 2: return 0;
                case 3: return 1;
                case 4: return 5;
                case 5: return 4;
                case 6: return 7;
                case 7: return 6;
                default: return -1;
            }
        }

        /// <summary>
        /// The height after text or a shape was drawn again at newW x newH pixels: the width stays,
        /// and the height follows the new picture's proportions, keeping any stretch the user gave
        /// it. A first drawing (old size 0) takes the picture's own proportions: 2 m wide at 400 x
        /// 100 px gives 0.5 m. A drawing that is empty leaves the height alone.
        /// </summary>
        public static float Reheight(float w, float h, int oldW, int oldH, int newW, int newH)
        {
            if (newW <= 0 || newH <= 0) return h;
            if (oldW <= 0 || oldH <= 0) return w * newH / newW;
            // The stretch is the height over what the old proportions alone would give.
            return h * ((float)newH / newW) / ((float)oldH / oldW);
        }

        /// <summary>Turns a point counter-clockwise by degrees about the origin: (1, 0) by 90 gives (0, 1).</summary>
        public static P2 Rotate(P2 p, float degrees)
        {
            double r = degrees * Math.PI / 180.0;
            float c = (float)Math.Cos(r), s = (float)Math.Sin(r);
            return new P2(p.x * c - p.y * s, p.x * s + p.y * c);
        }

        /// <summary>Sets one side; with the aspect kept the other side grows or shrinks by the same
        /// factor: 2 x 1 with the width set to 4 becomes 4 x 2.</summary>
        public static void SetSide(ref float side, ref float other, float value, bool keepAspect)
        {
            if (keepAspect && side > 0f) other *= value / side;
            side = value;
        }

        /// <summary>
        /// The visible part of the box after cropping, around its centre in its own unrotated axes:
        /// a 2 m wide box with CropL 0.25 shows from -0.5 to 1. The rotation does not enter, since
        /// the extents are in the box's own axes.
        /// </summary>
        public static void Visible(ObjectTransform.Box b, out float left, out float right, out float bottom, out float top)
        {
            left = -b.W / 2f + b.CropL * b.W;
            right = b.W / 2f - b.CropR * b.W;
            bottom = -b.H / 2f + b.CropB * b.H;
            top = b.H / 2f - b.CropT * b.H;
        }

        /// <summary>An angle brought into -180..180: 190 gives -170, -540 gives 180.</summary>
        public static float Wrap(float degrees)
        {
            float d = (float)Math.IEEERemainder(degrees, 360.0);
            return d <= -180f ? d + 360f : d;
        }

        /// <summary>An object's box: full size in metres, turn in degrees and the crop of each edge.</summary>
        public struct Box
        {
            public float W;
            public float H;
            public float Rotation;
            public float CropL;
            public float CropR;
            public float CropT;
            public float CropB;
        }

        /// <summary>
        /// One handle drag. Points are in the drag's plane axes (the view's right and up, or the
        /// wrap's surface axes), measured from the box centre as it was at the press.
        /// </summary>
        public class Drag
        {
            // Sizes follow the studio's limits for objects, 0.05 to 30 m.
            private const float Least = 0.05f, Most = 30f;
            // Crop limits of the properties panel: 0.9 of an edge, 0.95 of two opposite edges.
            private const float CropEdge = 0.9f, CropPair = 0.95f;

            private readonly Box box;
            private readonly int handle;
            private readonly P2 start;

            public Drag(ObjectTransform.Box b, int handle, P2 start)
            {
                box = b;
                this.handle = handle;
                this.start = start;
            }

            /// <summary>
            /// The rotation with the pointer's turn about the centre since the press added: pressed
            /// at (1, 0) and now at (0, 1) adds 90. Snap rounds to 15 degrees.
            /// </summary>
            public float Turn(P2 p, bool snap)
            {
                float angle = box.Rotation + (float)((Math.Atan2(p.y, p.x) - Math.Atan2(start.y, start.x)) * 180.0 / Math.PI);
                if (snap) angle = Mathf.Round(angle / 15f) * 15f;
                return Wrap(angle);
            }

            /// <summary>
            /// Crops with the held handle: the edges it stands on follow the pointer, the others keep
            /// their crop. The pointer keeps its distance from the handle, so a press beside the
            /// handle does not make the edge jump.
            /// </summary>
            public void Crop(P2 p, out float l, out float r, out float t, out float b)
            {
                l = box.CropL; r = box.CropR; t = box.CropT; b = box.CropB;
                P2 at = HandlePoint(box, handle) + Rotate(p - start, -box.Rotation);
                float w = Math.Max(box.W, 1e-6f), h = Math.Max(box.H, 1e-6f);
                if (handle == 0 || handle == 3 || handle == 4) l = Mathf.Clamp((at.x + w / 2f) / w, 0f, Math.Min(CropEdge, CropPair - r));
                if (handle == 1 || handle == 2 || handle == 5) r = Mathf.Clamp((w / 2f - at.x) / w, 0f, Math.Min(CropEdge, CropPair - l));
                if (handle == 0 || handle == 1 || handle == 7) b = Mathf.Clamp((at.y + h / 2f) / h, 0f, Math.Min(CropEdge, CropPair - t));
                if (handle == 2 || handle == 3 || handle == 6) t = Mathf.Clamp((h / 2f - at.y) / h, 0f, Math.Min(CropEdge, CropPair - b));
            }

            /// <summary>
            /// Resizes with the held handle about the opposite handle, or about the middle with
            /// fromCentre. Corners size both ways, the middle knobs one way. With keepAspect a corner
            /// scales both sides alike (the pointer projected onto the diagonal) and a middle knob
            /// takes the other side along about the middle. move is how far the box centre goes, in
            /// the drag's plane axes: a 2 m box pulled by its right middle knob to 3 m moves 0.5 m
            /// right.
            /// </summary>
            public void Resize(P2 p, bool keepAspect, bool fromCentre, out float w, out float h, out P2 move)
            {
                Visible(box, out float left, out float right, out float bottom, out float top);
                P2 centre = new P2((left + right) / 2f, (bottom + top) / 2f);
                P2 held = HandlePoint(box, handle);
                P2 anchor = fromCentre || Opposite(handle) < 0 ? centre : HandlePoint(box, Opposite(handle));
                P2 span = held - anchor;
                P2 now = held + Rotate(p - start, -box.Rotation) - anchor;
                bool byX = handle < 4 || handle == 4 || handle == 5;
                bool byY = handle < 4 || handle == 6 || handle == 7;
                float sx = 1f, sy = 1f;
                if (keepAspect && handle < 4)
                    sx = sy = now.Dot(span) / Math.Max(1e-8f, span.Dot(span));
                else
                {
                    if (byX && Math.Abs(span.x) > 1e-6f) sx = now.x / span.x;
                    if (byY && Math.Abs(span.y) > 1e-6f) sy = now.y / span.y;
                    if (keepAspect) { if (!byY) sy = sx; else if (!byX) sx = sy; }
                }
                // The factors are held to the size limits; a locked aspect keeps one factor for both.
                float wide = Math.Max(box.W, 1e-6f), high = Math.Max(box.H, 1e-6f);
                sx = Mathf.Clamp(sx, Least / wide, Most / wide);
                sy = Mathf.Clamp(sy, Least / high, Most / high);
                if (keepAspect)
                {
                    float s = handle < 4 ? Math.Min(sx, sy) : byX ? sx : sy;
                    s = Mathf.Clamp(s, Math.Max(Least / wide, Least / high), Math.Min(Most / wide, Most / high));
                    sx = sy = s;
                }
                w = box.W * sx;
                h = box.H * sy;
                // A side that is not being sized keeps its place; a locked side grows about the middle.
                float ax = byX ? anchor.x : centre.x, ay = byY ? anchor.y : centre.y;
                move = Rotate(new P2(ax * (1f - sx), ay * (1f - sy)), box.Rotation);
            }
        }
    }
}

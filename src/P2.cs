/*
 * A 2D point or vector of floats, used for shape outlines, view-plane points and warp grids.
 */
using System;

namespace LiveryStudio
{
    public struct P2
    {
        public float x, y;

        public P2(float x, float y) { this.x = x; this.y = y; }

        public float Length { get { return (float)Math.Sqrt(x * x + y * y); } }

        public float Dot(P2 o) { return x * o.x + y * o.y; }

        public static P2 operator +(P2 a, P2 b) { return new P2(a.x + b.x, a.y + b.y); }
        public static P2 operator -(P2 a, P2 b) { return new P2(a.x - b.x, a.y - b.y); }
        public static P2 operator *(P2 a, float s) { return new P2(a.x * s, a.y * s); }

        public override string ToString() { return "(" + x + ", " + y + ")"; }
    }
}

/*
 * A colour of four bytes, used by the 2D paint window's pixels and the studio's palette.
 */

namespace LiveryStudio
{
    public struct Rgba
    {
        public byte r, g, b, a;

        public Rgba(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        /// <summary>Fully transparent black.</summary>
        public static Rgba Clear { get { return new Rgba(0, 0, 0, 0); } }
    }
}

/*
 * A screen box of the studio's layout: left, top, width and height in GUI pixels (y down).
 */

namespace LiveryStudio
{
    public struct Box2
    {
        public float x, y, w, h;

        public Box2(float x, float y, float w, float h) { this.x = x; this.y = y; this.w = w; this.h = h; }

        /// <summary>
        /// Turns a GUI point into the box's 0..1 viewport point, y running up as in the view rays;
        /// false when the point lies outside the box.
        /// </summary>
        public bool TryViewportPoint(P2 screen, out P2 local)
        {
            local = new P2(w > 0f ? (screen.x - x) / w : 0f, h > 0f ? 1f - (screen.y - y) / h : 0f);
            return w > 0f && h > 0f && screen.x >= x && screen.x < x + w && screen.y >= y && screen.y < y + h;
        }
    }
}

/*
 * Returns the camera distance at which a point at depth z and offset (x, y) lands on the tighter
 * screen edge, e.g. x 2, tanH 0.5 gives 4 - z.
 */
using System;

namespace LiveryStudio
{
    /// <summary>
    /// Camera distance that puts a point of depth z at view-space offset (x, y) on
    /// the screen edge of a perspective camera whose half-angle tangents are given.
    /// </summary>
    public static class ViewFit
    {
        public static float Distance(float x, float y, float z,
                                     float tanH, float tanV)
        {
            return Math.Max(Math.Abs(x) / tanH, Math.Abs(y) / tanV) - z;
        }
    }
}

/*
 * Symmetry maths for the 3D studio: reflecting through a mirror plane, turning about a radial
 * axis, the mirror normal or radial axis built from the panel's axis, turn and tilt, reading a
 * picture's up direction out of a view frame and back, and the editor's own symmetry setting.
 * Turns use the engine's Quaternion.AngleAxis, so Spin, Around and the studio's RingAngle agree
 * on which way a positive angle goes. A picture's rotation is counter-clockwise in the frame's
 * right/up plane, as ObjectTransform.Rotate and LocalToWorld have it: rotation 90 points the
 * picture's up along -right.
 */
using System;
using UnityEngine;

namespace LiveryStudio
{
    public static class Symmetry
    {
        /// <summary>The radial counts the chip and the panel offer, in the order the chip cycles through
        /// them after Off (three, so the chip has four steps).</summary>
        public static int[] Counts = { 3, 4, 6 };

        /// <summary>A vector reflected through the plane across normal (through the origin); a zero
        /// normal leaves it as it is.</summary>
        public static Vector3 Reflect(Vector3 v, Vector3 normal)
        {
            Vector3 n = normal.normalized;
            return v - n * (2f * Vector3.Dot(v, n));
        }

        /// <summary>A point turned by degrees about the axis along direction through pivot.</summary>
        public static Vector3 Around(Vector3 p, Vector3 pivot, Vector3 direction, float degrees)
        {
            return pivot + Spin(p - pivot, direction, degrees);
        }

        /// <summary>
        /// The mirror normal or radial axis: basis 0, 1, 2 is the world's X (across), Y (up) or Z
        /// (length); tilt leans it first (X and Z up towards +Y, Y towards +Z), then turn swings it
        /// about the vertical. Basis 0 with no turn and no tilt is Vector3.right, the plain
        /// left-right mirror; basis 1 is Vector3.up, the rocket's axis.
        /// </summary>
        public static Vector3 Direction(int basis, float heading, float tilt)
        {
            Vector3 axis, lean;
            switch (basis)
            {
                case 1: axis = Vector3.up; lean = Vector3.right; break;
                case 2: axis = Vector3.forward; lean = Vector3.left; break;
                default: axis = Vector3.right; lean = Vector3.forward; break;
            }
            Vector3 d = Quaternion.AngleAxis(heading, Vector3.up) * (Quaternion.AngleAxis(tilt, lean) * axis);
            return d.normalized;
        }

        /// <summary>
        /// The editor's symmetry: mode is its count less one (0 is none, 1 is a pair, up to 7 for
        /// eight), vab says its method is radial. on is false for no symmetry; the mirror method
        /// reads as a mirror, the radial method as radial with the editor's count, 2 to 8.
        /// </summary>
        public static void FromEditor(int mode, bool vab, out bool on, out bool radial, out int count)
        {
            on = mode > 0;
            radial = vab;
            count = Mathf.Clamp(mode + 1, 2, 8);
        }

        /// <summary>The picture's up direction at this rotation in a frame's right/up plane: rotation 0
        /// is up, and rotation - 90 gives the picture's right.</summary>
        public static Vector3 PictureUp(Vector3 right, Vector3 up, float rotation)
        {
            double r = rotation * Math.PI / 180.0;
            return right * (float)-Math.Sin(r) + up * (float)Math.Cos(r);
        }

        /// <summary>The rotation whose picture up, in the frame right/up2, points the way up does once
        /// laid into that plane; the reverse of PictureUp.</summary>
        public static float RotationFor(Vector3 up, Vector3 right, Vector3 up2)
        {
            return Mathf.Atan2(-Vector3.Dot(up, right), Vector3.Dot(up, up2)) * Mathf.Rad2Deg;
        }

        /// <summary>A vector turned by degrees about axis (through the origin).</summary>
        public static Vector3 Spin(Vector3 v, Vector3 axis, float degrees)
        {
            return Quaternion.AngleAxis(degrees, axis) * v;
        }

        /// <summary>The vector at unit length, or fallback when it is too short to have a direction.</summary>
        public static Vector3 Unit(Vector3 v, Vector3 fallback)
        {
            return v.sqrMagnitude > 1e-10f ? v.normalized : fallback;
        }
    }
}

// SCAFFOLD: replace every throwing body with the real code.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LiveryStudio
{
    public static class Symmetry
    {
        public static Vector3 Reflect(Vector3 v, Vector3 normal) { throw new NotImplementedException("scaffold"); }
        public static Vector3 Around(Vector3 p, Vector3 axis, Vector3 pivot, float degrees) { throw new NotImplementedException("scaffold"); }
        public static int[] Counts;
        public static Vector3 Direction(int basis, float heading, float tilt) { throw new NotImplementedException("scaffold"); }
        public static void FromEditor(int mode, bool vab, out bool radial, out bool mirror, out int count) { throw new NotImplementedException("scaffold"); }
        public static Vector3 PictureUp(Vector3 right, Vector3 up, float rotation) { throw new NotImplementedException("scaffold"); }
        public static float RotationFor(Vector3 up, Vector3 right, Vector3 up2) { throw new NotImplementedException("scaffold"); }
        public static Vector3 Spin(Vector3 v, Vector3 axis, float degrees) { throw new NotImplementedException("scaffold"); }
        public static Vector3 Unit(Vector3 v, Vector3 fallback) { throw new NotImplementedException("scaffold"); }
    }
}

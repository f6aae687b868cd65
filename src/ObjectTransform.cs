// SCAFFOLD: replace every throwing body with the real code.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LiveryStudio
{
    public static class ObjectTransform
    {
        public static P2 HandlePoint(ObjectTransform.Box b, int handle) { throw new NotImplementedException("scaffold"); }
        public static int Opposite(int handle) { throw new NotImplementedException("scaffold"); }
        public static float Reheight(float w, float h, int oldW, int oldH, int newW, int newH) { throw new NotImplementedException("scaffold"); }
        public static P2 Rotate(P2 p, float degrees) { throw new NotImplementedException("scaffold"); }
        public static void SetSide(ref float side, ref float other, float value, bool keepAspect) { throw new NotImplementedException("scaffold"); }
        public static void Visible(ObjectTransform.Box b, out float left, out float right, out float bottom, out float top) { throw new NotImplementedException("scaffold"); }
        public static float Wrap(float degrees) { throw new NotImplementedException("scaffold"); }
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
        public class Drag
        {
            public Drag(ObjectTransform.Box b, int handle, P2 start) { throw new NotImplementedException("scaffold"); }
            public float Turn(P2 p, bool snap) { throw new NotImplementedException("scaffold"); }
            public void Crop(P2 p, out float l, out float r, out float t, out float b) { throw new NotImplementedException("scaffold"); }
            public void Resize(P2 p, bool keepAspect, bool fromCentre, out float w, out float h, out P2 move) { throw new NotImplementedException("scaffold"); }
        }
    }
}

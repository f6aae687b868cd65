// SCAFFOLD: replace every throwing body with the real code.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LiveryStudio
{
    public static class ObjectComposite
    {
        public static void Draw(ObjectComposite.Source s, Color32[] dst, byte[] dstMi, int[] owner, int width, int x0, int y0, int x1, int y1, int step, bool b) { throw new NotImplementedException("scaffold"); }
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
        }
    }
}

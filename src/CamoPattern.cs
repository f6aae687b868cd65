// SCAFFOLD: replace every throwing body with the real code.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LiveryStudio
{
    public class CamoPattern
    {
        public int ShapeAt(float x, float y, float z) { throw new NotImplementedException("scaffold"); }
        public void Use(List<CamoPattern.CamoShape> shapes) { throw new NotImplementedException("scaffold"); }
        public enum Style
        {
            Splinter,
            Digital,
            Aggressor,
            Patches,
        }
        public class CamoShape
        {
            public static CamoPattern.CamoShape Read(string s) { throw new NotImplementedException("scaffold"); }
            public string Write() { throw new NotImplementedException("scaffold"); }
            public CamoPattern.CamoShape Moved(float x, float y, float z) { throw new NotImplementedException("scaffold"); }
            public CamoPattern.CamoShape To(float turn, float scale) { throw new NotImplementedException("scaffold"); }
            public float X;
            public float Y;
            public float Z;
            public float Turn;
            public float Scale;
            public float[] Outline;
            public int Colour;
        }
        public static class Mix2
        {
            public static void Unfold(ref float x, ref float y) { throw new NotImplementedException("scaffold"); }
        }
    }
}

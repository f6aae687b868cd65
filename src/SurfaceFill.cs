// SCAFFOLD: replace every throwing body with the real code.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LiveryStudio
{
    public static class SurfaceFill
    {
        public static int[] FindEdges(SurfaceFill.View v) { throw new NotImplementedException("scaffold"); }
        public static int EdgeLimit(float detail) { throw new NotImplementedException("scaffold"); }
        public static int CoarsenessOf(float detail) { throw new NotImplementedException("scaffold"); }
        public static float DetailOf(int coarseness) { throw new NotImplementedException("scaffold"); }
        public static SurfaceFill.Levels Explore(SurfaceFill.View[] views, int view, int at, SurfaceFill.Rules rules, Action<int, int, Action<int, int>> across) { throw new NotImplementedException("scaffold"); }
        public static float Cosine(int a, int b) { throw new NotImplementedException("scaffold"); }
        public static int Pack(Vector3 normal) { throw new NotImplementedException("scaffold"); }
        public class View
        {
            public int Width;
            public int Height;
            public int[] Owner;
            public int[] Facing;
            public float[] Depth;
            public Color32[] Look;
            public Color32[] Paint;
            public bool[] Blocked;
            public int[] Edges;
        }
        public class Region
        {
            public int Count;
            public bool[][] Mask;
            public int[][] Box;
        }
        public struct Rules
        {
            public int PaintTolerance;
            public float CreaseCosine;
            public float DepthStep;
            public bool FollowShading;
        }
        public class Levels
        {
            public List<int> Stops(out int kept) { throw new NotImplementedException("scaffold"); }
            public SurfaceFill.Region SectionFor(SurfaceFill.View[] views, int coarseness) { throw new NotImplementedException("scaffold"); }
        }
    }
}

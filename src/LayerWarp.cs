// SCAFFOLD: replace every throwing body with the real code.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LiveryStudio
{
    public static class LayerWarp
    {
        public static Color32[] Apply(Color32[] px, int w, int h, float ox, float oy, float scale, float[] warp, int side, out int nw, out int nh, out float a, out float b, out float c) { throw new NotImplementedException("scaffold"); }
        public static float[] Fine(float[] warp, int n) { throw new NotImplementedException("scaffold"); }
        public static bool Flat(float[] warp) { throw new NotImplementedException("scaffold"); }
        public static P2 Forward(float[] warp, P2 p) { throw new NotImplementedException("scaffold"); }
        public static float[] New(float w, float s, float e, float n, int count) { throw new NotImplementedException("scaffold"); }
        public static P2 Point(float[] warp, int i) { throw new NotImplementedException("scaffold"); }
        public static int PointsOf(float[] warp) { throw new NotImplementedException("scaffold"); }
        public static float[] Pulled(float[] warp, int index, P2 to) { throw new NotImplementedException("scaffold"); }
        public static float[] PulledAll(float[] warp, Func<P2, P2> map) { throw new NotImplementedException("scaffold"); }
        public static void Redraw(Color32[] src, byte[] mi, int w, int h, float[] warp, out Color32[] px, out byte[] outMi) { throw new NotImplementedException("scaffold"); }
        public static float[] Reframed(float[] warp, P2 scale, P2 shift) { throw new NotImplementedException("scaffold"); }
        public static int SideOf(float[] warp) { throw new NotImplementedException("scaffold"); }
        public static bool ValidLength(int n) { throw new NotImplementedException("scaffold"); }
    }
}

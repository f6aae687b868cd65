// SCAFFOLD: replace every throwing body with the real code.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LiveryStudio
{
    public struct P2
    {
        public float x;
        public float y;
        public P2(float x, float y) { throw new NotImplementedException("scaffold"); }
        public float Length { get { throw new NotImplementedException("scaffold"); } }
        public float Dot(P2 o) { throw new NotImplementedException("scaffold"); }
        public static P2 operator +(P2 a, P2 b) { throw new NotImplementedException("scaffold"); }
        public static P2 operator -(P2 a, P2 b) { throw new NotImplementedException("scaffold"); }
        public static P2 operator *(P2 a, float s) { throw new NotImplementedException("scaffold"); }
    }
}

// SCAFFOLD: replace every throwing body with the real code.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LiveryStudio
{
    public struct Rgba
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;
        public Rgba(byte r, byte g, byte b, byte a) { throw new NotImplementedException("scaffold"); }
        public static Rgba Clear { get { throw new NotImplementedException("scaffold"); } }
    }
}

// SCAFFOLD: replace every throwing body with the real code.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LiveryStudio
{
    public static class PngPack
    {
        public static bool Strong { get { throw new NotImplementedException("scaffold"); } }
        public class Queue
        {
            public void Add(Texture2D t, Action<byte[]> done) { throw new NotImplementedException("scaffold"); }
            public void Drain() { throw new NotImplementedException("scaffold"); }
            public int Pending { get { throw new NotImplementedException("scaffold"); } }
        }
    }
}

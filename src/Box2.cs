// SCAFFOLD: replace every throwing body with the real code.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LiveryStudio
{
    public struct Box2
    {
        public float x;
        public float y;
        public float w;
        public float h;
        public bool TryViewportPoint(P2 screen, out P2 local) { throw new NotImplementedException("scaffold"); }
    }
}

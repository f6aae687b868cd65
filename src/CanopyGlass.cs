// SCAFFOLD: replace every throwing body with the real code.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LiveryStudio
{
    public static class CanopyGlass
    {
        public static CanopyGlass.Texels Of(string part, string mesh, Mesh m) { throw new NotImplementedException("scaffold"); }
        public class Texels
        {
            public bool At(Vector2 uv) { throw new NotImplementedException("scaffold"); }
        }
    }
}

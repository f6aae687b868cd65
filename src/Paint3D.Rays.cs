// SCAFFOLD: replace every throwing body with the real code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace LiveryStudio
{
    public sealed partial class Paint3D : MonoBehaviour
    {
        private Ray ViewRay(Vector2 normalised) { throw new NotImplementedException("scaffold"); }
        private bool Raycast(Ray r, out Pick hit) { throw new NotImplementedException("scaffold"); }
        private Vector2 UV(LiveryFrame f, Vector3 world) { throw new NotImplementedException("scaffold"); }
        private float Depth(LiveryFrame f, Vector3 world) { throw new NotImplementedException("scaffold"); }
        private bool WrapPointVisible(Vector3 p) { throw new NotImplementedException("scaffold"); }
        private int PixelAt(Pick p, int w, int h) { throw new NotImplementedException("scaffold"); }
        private bool ViewportOf(Vector3 world, out Vector2 v) { throw new NotImplementedException("scaffold"); }
        private Vector2 ScreenIn(Rect view, Vector2 p) { throw new NotImplementedException("scaffold"); }
        private bool Buried(Pick p) { throw new NotImplementedException("scaffold"); }
    }
}

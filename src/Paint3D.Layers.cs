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
        private bool Overlays(int v, int x0, int y0, int x1, int y1) { throw new NotImplementedException("scaffold"); }
    }
}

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
        private bool LoadImagePixels(string file, out Color32[] px, out int w, out int h) { throw new NotImplementedException("scaffold"); }
        private bool Place(string label, string hint, bool here, bool enabled, int indent, ref float y) { throw new NotImplementedException("scaffold"); }
        private void LoadStamp(string file) { throw new NotImplementedException("scaffold"); }
        private string[] FontNames() { throw new NotImplementedException("scaffold"); }
        private Font GetFont(string face) { throw new NotImplementedException("scaffold"); }
    }
}

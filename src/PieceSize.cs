// SCAFFOLD: replace every throwing body with the real code.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LiveryStudio
{
    public static class PieceSize
    {
        public static void Fit(float w, float h, float heightPx, int limit, bool b, out int outW, out int outH, out float ratio) { throw new NotImplementedException("scaffold"); }
    }
}

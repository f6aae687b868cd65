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
        private void Mark(int v, int x0, int y0, int x1, int y1) { throw new NotImplementedException("scaffold"); }
        private void MarkAll(int v) { throw new NotImplementedException("scaffold"); }
        private void Touch() { throw new NotImplementedException("scaffold"); }
        private void TrimUndo() { throw new NotImplementedException("scaffold"); }
        private void Undo() { throw new NotImplementedException("scaffold"); }
        private void Snapshot(int v) { throw new NotImplementedException("scaffold"); }
        private void Redo() { throw new NotImplementedException("scaffold"); }
        private void Flush(int v, bool b) { throw new NotImplementedException("scaffold"); }
    }
}

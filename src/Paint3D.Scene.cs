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
        private void CopyRows(Color32[] from, Color32[] to, int width, int x0, int y0, int x1, int y1) { throw new NotImplementedException("scaffold"); }
        private bool FrontOnly(PaintObject o, int v) { throw new NotImplementedException("scaffold"); }
        private IEnumerable<LiveryPaintLayer> SmallLayers(PaintObject o, float gain, int v, LiveryPainter painter, Color32[] scratch, byte[] scratchMaterials, HashSet<int> onlyParts) { throw new NotImplementedException("scaffold"); }
        private void ShowRect(int v, int x0, int y0, int x1, int y1, int step) { throw new NotImplementedException("scaffold"); }
        private void ResetDraft() { throw new NotImplementedException("scaffold"); }
        private void ResetDirty(int v) { throw new NotImplementedException("scaffold"); }
        private void LoadExisting(LiveryPainter p) { throw new NotImplementedException("scaffold"); }
        private Shader PreviewShader() { throw new NotImplementedException("scaffold"); }
        private void SeparateStacked() { throw new NotImplementedException("scaffold"); }
        private void OverlapSeams() { throw new NotImplementedException("scaffold"); }
        private void ExtendSavedPaint() { throw new NotImplementedException("scaffold"); }
        private void BuildBall() { throw new NotImplementedException("scaffold"); }
        private void FlushAll(int v) { throw new NotImplementedException("scaffold"); }
        private void Raster(int view, LiveryFrame f, Vector3 a, Vector3 b, Vector3 c, int partId) { throw new NotImplementedException("scaffold"); }
        private void BuildOverlay(Clone c) { throw new NotImplementedException("scaffold"); }
        private void ShowExcluded(Clone c, List<int> l) { throw new NotImplementedException("scaffold"); }
    }
}

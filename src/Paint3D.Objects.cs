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
        private bool RaycastMirror(Pick p, out Pick mirrored, PaintObject o) { throw new NotImplementedException("scaffold"); }
        private bool DrawWrappedOutline(ImageWrap wrap, Pick anchor, ObjectTransform.Box box, Rect view, Color colour, bool across, Vector2 offset, WingFloor wing) { throw new NotImplementedException("scaffold"); }
        private void DrawWrappedCopies(ImageWrap wrap, Pick anchor, WrapSpot spot, ObjectTransform.Box box, Rect view, bool spanFlat, bool rings) { throw new NotImplementedException("scaffold"); }
        private static bool IsObjectTool(Tool t) { throw new NotImplementedException("scaffold"); }
        private bool WrappedPick(ImageWrap wrap, WrapMap map, float x, float y, out Pick pick, bool across) { throw new NotImplementedException("scaffold"); }
        private static bool ReadPictureFile(string file, out Color32[] px, out int w, out int h, out string problem) { throw new NotImplementedException("scaffold"); }
        private bool RenderText(PaintObject o) { throw new NotImplementedException("scaffold"); }
        private static bool LoadImageBytes(byte[] png, out Color32[] px, out int w, out int h) { throw new NotImplementedException("scaffold"); }
        private float[] FillCoverage(P2[] pts, int s) { throw new NotImplementedException("scaffold"); }
        private P2[] ShapePoints(int shape, int s) { throw new NotImplementedException("scaffold"); }
        private P2[] Convert(P2[] pts) { throw new NotImplementedException("scaffold"); }
        private float[] DistanceToTrue(bool[] edge, int w, int h) { throw new NotImplementedException("scaffold"); }
        private void WrappedRectangle(PaintObject o, int v, out int x0, out int y0, out int x1, out int y1) { throw new NotImplementedException("scaffold"); }
        private void RasterWrappedImage(PaintObject o, int v, ObjectComposite.Source source, Color32[] dst, byte[] dstMi, int x0, int y0, int x1, int y1, int wrapTarget, int step, object unknownNullArg) { throw new NotImplementedException("scaffold"); }
        private bool FromDragCache(int v, Color32[] dst, byte[] mi, int x0, int y0, int x1, int y1) { throw new NotImplementedException("scaffold"); }
        private bool FlyingSurface(int partId, Dictionary<int, bool> seen) { throw new NotImplementedException("scaffold"); }
        private bool ShellThere(ImageWrap wrap, WrapMap map, float x, float y) { throw new NotImplementedException("scaffold"); }
    }
}

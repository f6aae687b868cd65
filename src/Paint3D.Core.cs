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
        internal bool Visible { get { throw new NotImplementedException("scaffold"); } }
        internal void Commit() { throw new NotImplementedException("scaffold"); }
        internal static void Open() { throw new NotImplementedException("scaffold"); }
        internal Func<float, float, bool> MaskCut(int view, LiveryFrame frame) { throw new NotImplementedException("scaffold"); }
        internal bool OfferImage(byte[] png, string name, out string problem) { throw new NotImplementedException("scaffold"); }
        private PaintObject template { get { throw new NotImplementedException("scaffold"); } }
        private string SavedLiveryPath() { throw new NotImplementedException("scaffold"); }
        private static IEnumerable<WorkStep> Chain(IEnumerable<WorkStep> a, IEnumerable<WorkStep> b) { throw new NotImplementedException("scaffold"); }
        private static IEnumerable<WorkStep> ApplyCraftSteps(LiveryPainter painter, ShipConstruct craft, string title, string missingPreset, bool misorientedPaint) { throw new NotImplementedException("scaffold"); }
        private static void TuSet(PartModule m, string section, Array colours) { throw new NotImplementedException("scaffold"); }
        private void OpenFailed(string message) { throw new NotImplementedException("scaffold"); }
        private static IEnumerable<WorkStep> OpenSteps() { throw new NotImplementedException("scaffold"); }
        private void Swap(Step s) { throw new NotImplementedException("scaffold"); }
        private void UpdateCamera() { throw new NotImplementedException("scaffold"); }
        private void RestoreLight(Camera c) { throw new NotImplementedException("scaffold"); }
        private void Label(string text, ref float y) { throw new NotImplementedException("scaffold"); }
        private void StepSection(int d) { throw new NotImplementedException("scaffold"); }
        private void SetColour(Color c) { throw new NotImplementedException("scaffold"); }
        private void ShowEnd(bool end) { throw new NotImplementedException("scaffold"); }
        private void HandleViewport(Event e, Rect view) { throw new NotImplementedException("scaffold"); }
        private void OpenSource(StudioApi.Source s) { throw new NotImplementedException("scaffold"); }
    }
}

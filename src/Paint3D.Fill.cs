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
        private bool WandActive { get { throw new NotImplementedException("scaffold"); } }
        private void TurdFill(List<Part> parts) { throw new NotImplementedException("scaffold"); }
        private void CanopyFrame() { throw new NotImplementedException("scaffold"); }
        private List<SurfaceFill.Region> PreviewedSections(Pick p) { throw new NotImplementedException("scaffold"); }
        private void FloodFill(Pick p) { throw new NotImplementedException("scaffold"); }
        private bool Masked(Pick p) { throw new NotImplementedException("scaffold"); }
        private SurfaceFill.Region MaskedPatch(Pick p) { throw new NotImplementedException("scaffold"); }
    }
}

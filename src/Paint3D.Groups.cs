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
        private List<string> GroupNames() { throw new NotImplementedException("scaffold"); }
        private List<LiveryPaintLayer> Pictures(string group) { throw new NotImplementedException("scaffold"); }
        private List<LiveryPaintLayer> Pictures(string group, int view) { throw new NotImplementedException("scaffold"); }
        private Vector3 GroupPivot(string group) { throw new NotImplementedException("scaffold"); }
        private List<Placed> PlacementsOf(List<LiveryPaintLayer> l) { throw new NotImplementedException("scaffold"); }
        private void RestorePlacements(List<Placed> placed) { throw new NotImplementedException("scaffold"); }
        private void SelectGroup(string g) { throw new NotImplementedException("scaffold"); }
        private int FacingView(string g) { throw new NotImplementedException("scaffold"); }
        private bool GroupBounds(string group, int view, out float w, out float e, out float s, out float n) { throw new NotImplementedException("scaffold"); }
        private LiveryPaintLayer FirstPicture(string group) { throw new NotImplementedException("scaffold"); }
        private void RebuildUnderlay() { throw new NotImplementedException("scaffold"); }
    }
}

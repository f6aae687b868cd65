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
        private void RebuildCamo(bool place) { throw new NotImplementedException("scaffold"); }
        private Sheet CamoSheet() { throw new NotImplementedException("scaffold"); }
        private Vector3 UndersideShift(LiveryFrame f) { throw new NotImplementedException("scaffold"); }
        private void PrepareCamo(bool b) { throw new NotImplementedException("scaffold"); }
    }
}

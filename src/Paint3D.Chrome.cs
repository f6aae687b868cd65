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
        private bool MaterialShaders { get { throw new NotImplementedException("scaffold"); } }
        private float SourceButtons(float x, float y, int n) { throw new NotImplementedException("scaffold"); }
        private void UsePreset(Preset p) { throw new NotImplementedException("scaffold"); }
    }
}

// SCAFFOLD: replace every throwing body with the real code.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LiveryStudio
{
    public static class NativeFileDialog
    {
        public static bool Available { get { throw new NotImplementedException("scaffold"); } }
        public static bool Open(string title, string filter, string folder, out string chosen) { throw new NotImplementedException("scaffold"); }
        public static bool Save(string title, string filter, string folder, string name, out string chosen) { throw new NotImplementedException("scaffold"); }
    }
}

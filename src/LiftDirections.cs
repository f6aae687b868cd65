// SCAFFOLD: replace every throwing body with the real code.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LiveryStudio
{
    public static class LiftDirections
    {
        public static Vector3[] For(Vector3[] vertices, Vector3[] normals) { throw new NotImplementedException("scaffold"); }
    }
}

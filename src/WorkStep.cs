// SCAFFOLD: replace every throwing body with the real code.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LiveryStudio
{
    public struct WorkStep
    {
        public float Fraction;
        public string Label;
        public bool CanCancel;
        public bool NextFrame;
        public bool MustShow;
        public WorkStep(float fraction, string label, bool canCancel = false, bool nextFrame = false) { throw new NotImplementedException("scaffold"); }
        public static WorkStep Blocking(float fraction, string label) { throw new NotImplementedException("scaffold"); }
    }
}

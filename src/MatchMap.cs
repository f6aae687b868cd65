// SCAFFOLD: replace every throwing body with the real code.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LiveryStudio
{
    public class MatchMap
    {
        public static MatchMap Pinned(P2[] from, P2[] to, float reach) { throw new NotImplementedException("scaffold"); }
        public static MatchMap Fit(P2[] from, P2[] to) { throw new NotImplementedException("scaffold"); }
        public P2 Apply(P2 p) { throw new NotImplementedException("scaffold"); }
    }
}

// SCAFFOLD: replace every throwing body with the real code.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LiveryStudio
{
    public static class Learn
    {
        public static Learn.Page[] Guide;
        public static string About(Command c) { throw new NotImplementedException("scaffold"); }
        public static int Reordered(int count, int from, int gap) { throw new NotImplementedException("scaffold"); }
        public class Page
        {
            public string Title;
            public Learn.Line[] Lines;
        }
        public class Line
        {
            public Icon Icon;
            public string Text;
        }
    }
}

// SCAFFOLD: replace every throwing body with the real code.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LiveryStudio
{
    public static class Theme
    {
        public static Rgba Accent;
        public static Rgba AccentSoft;
        public static Rgba Bar;
        public static Rgba Border;
        public static Rgba Button;
        public static Rgba Danger;
        public static Rgba Dim;
        public static Rgba Handle;
        public static Rgba Header;
        public static Rgba Hover;
        public static Rgba Input;
        public static Rgba Panel;
        public static Rgba Text;
        public static Rgba View;
        public static Rgba Window;
    }
}

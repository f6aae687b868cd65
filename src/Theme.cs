/*
 * The studio's palette: a dark interface with light text and one blue accent, shared by the
 * widgets, the busy panel and every studio panel.
 */

namespace LiveryStudio
{
    public static class Theme
    {
        public static readonly Rgba Window = new Rgba(24, 26, 30, 255);
        public static readonly Rgba View = new Rgba(40, 44, 50, 255);
        public static readonly Rgba Panel = new Rgba(32, 35, 40, 245);
        public static readonly Rgba Bar = new Rgba(28, 31, 36, 255);
        public static readonly Rgba Header = new Rgba(44, 48, 55, 255);
        public static readonly Rgba Border = new Rgba(62, 67, 76, 255);
        public static readonly Rgba Button = new Rgba(52, 57, 65, 255);
        public static readonly Rgba Hover = new Rgba(70, 76, 87, 255);
        public static readonly Rgba Input = new Rgba(20, 22, 26, 255);
        public static readonly Rgba Handle = new Rgba(150, 158, 170, 255);
        public static readonly Rgba Text = new Rgba(228, 231, 236, 255);
        public static readonly Rgba Dim = new Rgba(140, 147, 158, 255);
        public static readonly Rgba Accent = new Rgba(58, 130, 246, 255);
        public static readonly Rgba AccentSoft = new Rgba(58, 130, 246, 70);
        public static readonly Rgba Danger = new Rgba(214, 69, 65, 255);
    }
}

/*
 * The screen layout of the 3D studio, in layout units: the GUI matrix scales them by Scale onto
 * the screen's pixels. The top bar and the options bar run across the whole width, the status bar
 * along the bottom; between them sit the tool strip on the left, the side column on the right and
 * the craft view in the middle. The side column stacks the colour, material, properties and layers
 * panels; a folded panel keeps only its header row, and the material panel takes no room at all
 * without material shaders. Where the column is too short for everything, the open colour panel
 * shrinks to its header, which DrawColourPanel takes as folded. The sizes follow what each panel
 * draws inside its box.
 */
using UnityEngine;

namespace LiveryStudio
{
    public class StudioLayout
    {
        /// <summary>The screen height the studio is drawn for at interface size 1.</summary>
        const float DesignHeight = 1080f;
        /// <summary>
        /// The smallest layout the studio fits in: the options bar's longer rows, the tool strip,
        /// and the modal windows at a usable size.
        /// </summary>
        const float LeastWidth = 1280f, LeastHeight = 720f;
        /// <summary>Top bar: 26-px buttons at y 6. Options bar: FitRow controls at y 9.</summary>
        const float TopHeight = 38f, OptionsHeight = 46f, StatusHeight = 30f;
        /// <summary>Tool strip: 36-px buttons at x 8. Side column: panels laid out 24 px narrower than it.</summary>
        const float ToolsWidth = 52f, SideWidth = 340f;
        /// <summary>A panel's header row, FitRow tall; all a folded panel shows.</summary>
        const float HeaderHeight = 28f;
        /// <summary>
        /// The open colour panel: header, tabs, the 140-px picker, the hex and RGB row and the
        /// recent colours, 276 in all; the open material panel: header, preview and fields, two
        /// rows of finishes and a note, 210.
        /// </summary>
        const float ColourHeight = 276f, MaterialHeight = 210f;
        /// <summary>
        /// The layers panel's share of the room left under the colour and material panels, and the
        /// least room the two keep: a few rows of each.
        /// </summary>
        const float LayersShare = 0.45f, LeastRest = 240f;

        public float Width;
        public float Height;
        public float Scale;
        public Box2 Colour;
        public Box2 Layers;
        public Box2 Material;
        public Box2 Options;
        public Box2 Properties;
        public Box2 Side;
        public Box2 Status;
        public Box2 Tools;
        public Box2 Top;
        public Box2 View;

        /// <summary>
        /// The layout for a screen of w by h pixels at interface size ui, with the colour and
        /// material panels open or folded, and the material panel shown only with shaders.
        /// </summary>
        public static StudioLayout Make(int w, int h, float ui, bool colour, bool material, bool shaders)
        {
            StudioLayout l = new StudioLayout();
            l.Scale = ScaleFor(w, h, ui);
            l.Width = Mathf.Max(1, w) / l.Scale;
            l.Height = Mathf.Max(1, h) / l.Scale;
            float top = TopHeight + OptionsHeight, bottom = l.Height - StatusHeight, tall = bottom - top;
            l.Top = new Box2(0f, 0f, l.Width, TopHeight);
            l.Options = new Box2(0f, TopHeight, l.Width, OptionsHeight);
            l.Status = new Box2(0f, bottom, l.Width, StatusHeight);
            l.Tools = new Box2(0f, top, ToolsWidth, tall);
            l.Side = new Box2(l.Width - SideWidth, top, SideWidth, tall);
            l.View = new Box2(ToolsWidth, top, l.Width - ToolsWidth - SideWidth, tall);

            float x = l.Side.x, y = top;
            float materialH = !shaders ? 0f : material ? MaterialHeight : HeaderHeight;
            float colourH = colour && tall - materialH - ColourHeight >= LeastRest ? ColourHeight : HeaderHeight;
            l.Colour = new Box2(x, y, SideWidth, colourH);
            y += colourH;
            l.Material = new Box2(x, y, SideWidth, materialH);
            y += materialH;
            // Properties and layers share what is left, the layers panel taking the smaller part.
            float rest = bottom - y, layers = Mathf.Round(rest * LayersShare);
            l.Properties = new Box2(x, y, SideWidth, rest - layers);
            l.Layers = new Box2(x, y + rest - layers, SideWidth, layers);
            return l;
        }

        /// <summary>
        /// The GUI scale: the screen height over 1080 times the interface size, lowered where the
        /// screen would then hold less than the smallest layout. A 1600 x 900 screen at size 1
        /// gives 0.833, a 1920 x 1080 layout; at size 2 it gives 1.25, a 1280 x 720 layout.
        /// </summary>
        public static float ScaleFor(int w, int h, float ui)
        {
            float wanted = Mathf.Max(1, h) / DesignHeight * ui;
            return Mathf.Min(wanted, Mathf.Min(Mathf.Max(1, w) / LeastWidth, Mathf.Max(1, h) / LeastHeight));
        }
    }
}

/*
 * The studio's help texts: a one-line tip for each command, shown with the tool buttons, and the
 * pages of the getting-started guide, each a title and up to four lines of an icon and a sentence
 * or two. Reordered turns a drop gap in the layers list, which shows the top object first, into
 * the object's new place in the list.
 */

namespace LiveryStudio
{
    public static class Learn
    {
        /// <summary>One page of the guide: four lines at most fit its 360-px panel.</summary>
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

        static Line L(Icon icon, string text) { return new Line { Icon = icon, Text = text }; }

        public static readonly Learn.Page[] Guide =
        {
            new Page
            {
                Title = "Getting started: look around",
                Lines = new[]
                {
                    L(Icon.Move, "Right-drag turns the camera round the aircraft, middle-drag moves it and the wheel zooms."),
                    L(Icon.Frame, "The buttons at the top right of the view jump to the top, side, 3/4 and under views; the last one frames the whole aircraft (F)."),
                    L(Icon.Mirror, "Symmetry copies your work to the other side, or round the aircraft. Set it with the chip at the bottom left of the view (X)."),
                    L(Icon.Undo, "Ctrl+Z undoes and Ctrl+Y redoes. Help > Keyboard shortcuts lists every key."),
                }
            },
            new Page
            {
                Title = "Paint",
                Lines = new[]
                {
                    L(Icon.Brush, "Brush (B) paints where you drag. Size, hardness and opacity are on the bar above the view; [ and ] change the size."),
                    L(Icon.Eraser, "Eraser (E) takes brush paint off again. Objects stay until you delete them."),
                    L(Icon.Fill, "Fill (G) fills an area, a part or the whole aircraft. The same button holds gradient, band and camouflage."),
                    L(Icon.Eyedropper, "Eyedropper (I) takes a colour from the paint. Click the colour swatches below the tools to edit the colours."),
                }
            },
            new Page
            {
                Title = "Markings",
                Lines = new[]
                {
                    L(Icon.Shapes, "Shapes (U), Text (T) and Image (P) add objects: set them up in Properties, then click the aircraft to place them."),
                    L(Icon.Move, "Move (V) selects an object. Drag it to move it, pull the white squares to resize it and the green dot to turn it."),
                    L(Icon.Stamp, "Stamp (Shift+P) paints a picture straight into the paint, once for every click."),
                    L(Icon.Bake, "Flatten into paint turns a finished object into brush paint, which the eraser can then work on."),
                }
            },
            new Page
            {
                Title = "Layers and masks",
                Lines = new[]
                {
                    L(Icon.NewLayer, "Paint goes on paint layers, up to eight. Objects lie above them; drag a row in Layers to change the order."),
                    L(Icon.Eye, "The eye on a row shows or hides that layer or object."),
                    L(Icon.Mask, "Mask (K) keeps paint off an area or off whole surfaces. Canopy glass starts masked."),
                }
            },
            new Page
            {
                Title = "Save and apply",
                Lines = new[]
                {
                    L(Icon.Down, "File > Save livery (Ctrl+S) keeps the livery in your library. File > Open livery (Ctrl+O) lists the saved ones."),
                    L(Icon.Eye, "Check paint shows where paint would be lost, how many paint pieces it makes and how big the craft file gets."),
                    L(Icon.Redo, "Apply to craft saves the livery and puts it on this craft. Craft > Undo last apply puts the craft back as it was."),
                }
            },
        };

        /// <summary>A one-line tip for a command; empty for None.</summary>
        public static string About(Command c)
        {
            switch (c)
            {
                case Command.Move: return "select an object, then drag to move it, resize it or turn it";
                case Command.Brush: return "paint freehand on the aircraft";
                case Command.Eraser: return "remove brush paint";
                case Command.Fill: return "fill an area, a part or the whole aircraft, or paint a gradient, band or camouflage";
                case Command.Gradient: return "drag to blend the paint colour into the second colour";
                case Command.Eyedropper: return "click paint to take its colour";
                case Command.Shape: return "place a shape, or draw your own with free-form";
                case Command.Line: return "drag a straight line, solid or dashed";
                case Command.Text: return "place lettering in any font";
                case Command.Image: return "place a picture you can still edit, or stamp it into the paint";
                case Command.Stamp: return "click to paint a picture into the paint";
                case Command.Mask: return "keep paint off areas or whole surfaces";
                case Command.SwapColours: return "swap the paint colour and the second colour";
                case Command.SizeDown: return "make the brush smaller, or step to a smaller section";
                case Command.SizeUp: return "make the brush larger, or step to a larger section";
                case Command.Undo: return "take back the last change";
                case Command.Redo: return "do again what was undone";
                case Command.Copy: return "copy the selected object";
                case Command.Cut: return "copy the selected object and remove it";
                case Command.Paste: return "place the copied object at the pointer";
                case Command.Duplicate: return "make a copy of the selected object";
                case Command.Delete: return "delete the selected object, point or corner";
                case Command.NudgeLeft:
                case Command.NudgeRight:
                case Command.NudgeUp:
                case Command.NudgeDown: return "move the selected object 1 cm, or 10 cm with Shift";
                case Command.Cancel: return "stop the drag, or close the menu or window";
                case Command.Open: return "open a saved livery";
                case Command.Save: return "save the livery in your library";
                case Command.SaveAs: return "save the livery under a new name";
                case Command.Frame: return "fit the whole aircraft in the view";
                case Command.ViewTop: return "look from the top, or at the front of a rocket";
                case Command.ViewSide: return "look at the right side";
                case Command.ViewLeft: return "look at the left side";
                case Command.ViewThreeQuarter: return "look from a three-quarter angle";
                case Command.ViewUnder: return "look from underneath, or at the back of a rocket";
                case Command.Help: return "list the keyboard shortcuts";
                case Command.FreeShape: return "click corners to draw a shape of your own";
                case Command.Confirm: return "finish the layer move, line, polygon, shape or corner editing";
                case Command.Crop: return "switch the handles to trimming the picture";
                case Command.UiLarger: return "make the interface larger";
                case Command.UiSmaller: return "make the interface smaller";
                case Command.UiReset: return "set the interface to 100 %";
                case Command.SymmetryNext: return "step to the next symmetry setting";
                case Command.SymmetryPrevious: return "step to the previous symmetry setting";
                default: return "";
            }
        }

        /// <summary>
        /// The new index of the item at from, dropped into gap (0 above the first row shown, count
        /// below the last) of a list of count shown last item first. The index is in the list after
        /// the item is taken out, as RemoveAt then Insert expects. With 3 items, the first dropped
        /// into gap 0, the top, goes to index 2; dropped into gap 2 or 3, next to itself, it stays.
        /// </summary>
        public static int Reordered(int count, int from, int gap)
        {
            // The row the item is shown in, and the row it is shown in once dropped: a gap below
            // the item's own row loses one row when the item leaves it.
            int shown = count - 1 - from;
            int row = gap <= shown ? gap : gap - 1;
            return count - 1 - row;
        }
    }
}

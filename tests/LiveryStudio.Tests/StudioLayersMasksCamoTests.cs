/*
 * The 3D studio's paint layers, masks, symmetry and camouflage, worked as a person works them: the
 * launcher button, clicks on what the screen shows, drags on the craft in the top view, typed
 * text. What came of it is read from the screen and from what the studio hands the painter on
 * File > Close studio > Keep and close: the layer records, the paint the craft would take (the
 * "3D paint" layers) and the symmetry settings with the mask. Each test leaves the painter with a
 * new empty livery, so the next studio opens clean.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LiveryStudio;
using UnityEngine;
using Xunit;

public class StudioLayersMasksCamoTests
{
    // In the top view of the example plane (1600 x 900 screen): the left wing spans x 210..600 at
    // y 450..640, the fuselage x 605..760 from the nose at y 130 to the tail at y 800, and the
    // right wing mirrors the left.
    static readonly Vector2 WingFrom = new Vector2(300, 560), WingTo = new Vector2(500, 560);
    const string Red = "D61717", Blue = "1E5AFF", Green = "20C040";

    static LiveryPainter Painter => LiveryPainter.Instance;

    /// <summary>The studio on that craft, turned to the top view.</summary>
    static Paint3D Open(string craft = Game.SampleCraft)
    {
        var studio = World.OpenStudio(craft);
        // Work an earlier test kept for its session is offered back: not wanted here.
        if (World.Shows("Recover unsaved work?")) World.Click("Delete it");
        Game.Key("1");
        Game.Frames(3);
        return studio;
    }

    /// <summary>File > Close studio, keeping the work for the session.</summary>
    static void KeepAndClose()
    {
        World.CloseStudio("Keep and close");
        Assert.Null(Paint3D.Instance);
    }

    /// <summary>Closes what is open, drops the session's autosave and starts a new empty livery.</summary>
    static void Clean()
    {
        World.CloseStudio();
        World.ForgetKeptWork();
    }

    static string Status => GUIRecord.Last.Where(c => c.Kind == "label" && c.Rect.y > Screen.height - 30 && c.Rect.x > 700 && c.Rect.x < 800)
        .Select(c => c.Text).FirstOrDefault() ?? "";

    /// <summary>Types a colour into the colour panel's hex field.</summary>
    static void Colour(string hex) => World.Retype(HexField, hex);

    /// <summary>The colour panel's hex field.</summary>
    static DrawnControl HexField => GUIRecord.Last.First(c => c.Kind.StartsWith("field") && c.Rect.x > 1300 && c.Rect.y < 300);

    static void Type(string text) { Game.Type(text); Game.Key("Return"); }

    /// <summary>A drag on the craft, then the pointer off the view (where the brush outline is not drawn).</summary>
    static void Stroke(Vector2 from, Vector2 to)
    {
        Game.Drag(from, to);
        Away();
    }

    /// <summary>A click on the craft: one dab of the brush.</summary>
    static void Dab(Vector2 at)
    {
        Game.Click(at);
        Away();
    }

    static void Away() => Game.Point(new Vector2(Screen.width - 100, 200));

    // ---- the layers panel: the heading, the rows under it and the action bar at its foot ----

    static Rect Heading => GUIRecord.Last.Last(c => c.Kind == "label" && c.Text == "Layers").Rect;
    static float Scale => Heading.height / 28f;
    static readonly string[] MaskRows = { "Mask", "Canopy glass (auto)", "Masked surfaces", "Masks" };

    /// <summary>The rows of the layer list, top first.</summary>
    static List<string> Layers()
    {
        var h = Heading;
        return GUIRecord.Last.Where(c => (c.Kind == "label" || c.Kind.StartsWith("field")) && c.Rect.y > h.yMax
                && c.Rect.y < Screen.height - 60 * Scale && Math.Abs(c.Rect.x - (h.x + 54 * Scale)) < 3 && !MaskRows.Contains(c.Text))
            .OrderBy(c => c.Rect.y).Select(c => c.Text).ToList();
    }

    static Rect Row(string name) => GUIRecord.Last.Last(c => c.Text == name && c.Rect.y > Heading.yMax).Rect;

    /// <summary>The action bar: 0 new layer, 1 up, 2 down, 3 duplicate, 4 merge down, 5 delete.</summary>
    static void Bar(int button)
    {
        float s = Scale, x = button == 0 ? Heading.x + 16 * s : Heading.x + (172 + 32 * (button - 1)) * s;
        Game.Click(new Vector2(x, Screen.height - 48 * s));
    }

    static void Eye(string name) => Game.Click(new Vector2(Heading.x + 7 * Scale, Row(name).center.y));
    static void Link(string name) => Game.Click(new Vector2(Heading.x + 293 * Scale, Row(name).center.y));

    /// <summary>The value box on the same row as a field's label, in the side panel or a card.</summary>
    static Vector2 Value(string label, float fromX = 1300)
    {
        var head = GUIRecord.Last.Last(c => c.Kind == "label" && c.Text == label && c.Rect.x > fromX - 50 && c.Rect.x < fromX + 300);
        return GUIRecord.Last.Last(c => c.Kind == "label" && Math.Abs(c.Rect.y - head.Rect.y) < 3 && c.Rect.x > head.Rect.x + 100).Rect.center;
    }

    /// <summary>The thin lines drawn over the craft in the view: the layer move box and its turn stem.</summary>
    static List<Rect> ViewLines() => GUIRecord.Last.Where(c => c.Kind == "texture" && c.Rect.x > 52 * Scale && c.Rect.x < Screen.width - 340 * Scale
        && c.Rect.y > 84 * Scale && c.Rect.y < Screen.height - 60 * Scale && Math.Min(c.Rect.width, c.Rect.height) < 2.5f).Select(c => c.Rect).ToList();

    // ---- what the studio shows on the craft ----

    /// <summary>The picture the craft wears in the studio for a view (the one most of its meshes wear).</summary>
    static Color32[] Shown(int view) => UnityEngine.Object.FindObjectsOfType<MeshRenderer>().Where(r => r.sharedMaterials.Length == 4)
        .Select(r => r.sharedMaterials[view]?.mainTexture as Texture2D).Where(t => t != null)
        .GroupBy(t => t).OrderByDescending(g => g.Count()).First().Key.GetPixels32();

    static int PaintShown(int view = 0) => Shown(view).Count(c => c.a > 0);

    /// <summary>Bare masked pixels the studio shows in red in a view.</summary>
    static int RedShown(int view = 0) => Shown(view).Count(c => c.a > 0 && c.r >= 200 && c.g <= 60 && c.b <= 60);

    // ---- what the studio handed the painter ----

    static LiveryPaintSheetRecord Record(string name) => Painter.PaintSheets.Single(r => r.Name == name);

    /// <summary>The painted pixels of view 0 of a layer record, by colour (alpha left out).</summary>
    static Dictionary<string, int> Colours(Color32[] pixels)
    {
        var counts = new Dictionary<int, int>();
        if (pixels != null)
            foreach (var c in pixels)
                if (c.a > 0)
                {
                    int key = c.r << 16 | c.g << 8 | c.b;
                    counts[key] = counts.TryGetValue(key, out int n) ? n + 1 : 1;
                }
        return counts.ToDictionary(c => c.Key.ToString("X6"), c => c.Value);
    }

    /// <summary>The paint the craft takes in a view: its "3D paint" layers laid together.</summary>
    static Color32[] Output(int view)
    {
        Color32[] all = null;
        foreach (var layer in Painter.PaintLayersOf(view).Where(l => l.name == "3D paint"))
        {
            var px = layer.canvas.GetPixels32();
            all ??= new Color32[px.Length];
            for (int i = 0; i < px.Length; i++) if (px[i].a > 0) all[i] = px[i];
        }
        return all;
    }

    /// <summary>The canvas width of a view, as the studio logs it when it builds.</summary>
    static int CanvasWidth(int view)
    {
        string line = World.Log.First(l => l.StartsWith("[Paint3D] frame " + view + " "));
        return int.Parse(line.Substring(line.LastIndexOf("canvas ") + 7).Split('x')[0], CultureInfo.InvariantCulture);
    }

    static float MetresWide(int view)
    {
        string line = World.Log.First(l => l.StartsWith("[Paint3D] frame " + view + " "));
        return float.Parse(line.Substring(line.IndexOf(" size ") + 6).Split(' ')[0], CultureInfo.InvariantCulture);
    }

    /// <summary>Mean column and the column and row span of the painted pixels.</summary>
    static (float mean, int wide, int tall) Spread(Color32[] pixels, int width)
    {
        int n = 0, x0 = int.MaxValue, x1 = -1, y0 = int.MaxValue, y1 = -1;
        double sum = 0;
        for (int i = 0; i < pixels.Length; i++)
            if (pixels[i].a > 0)
            {
                int x = i % width, y = i / width;
                n++; sum += x;
                x0 = Math.Min(x0, x); x1 = Math.Max(x1, x); y0 = Math.Min(y0, y); y1 = Math.Max(y1, y);
            }
        return n == 0 ? (-1, 0, 0) : ((float)(sum / n), x1 - x0 + 1, y1 - y0 + 1);
    }

    /// <summary>The mask of a view, from the MASK node the studio saved with the symmetry.</summary>
    static bool[] Mask(int view)
    {
        var node = Painter.SymmetrySettings?.GetNodes("MASK").FirstOrDefault(m => m.GetValue("view") == view.ToString());
        if (node == null) return null;
        int w = int.Parse(node.GetValue("width")), h = int.Parse(node.GetValue("height"));
        return KeepOffData.Read(node.GetValue("data"), w * h);
    }

    // =============================== paint layers ===============================

    [Fact]
    public void ANewLayer_TakesTheNextStroke_AndADoubleClickRenamesIt()
    {
        try
        {
            Open();
            Bar(0);
            Assert.Equal(new[] { "Paint 2", "Paint 1" }, Layers());
            Stroke(WingFrom, WingTo);
            Game.Click(Row("Paint 2").center);
            Game.Click(Row("Paint 2").center);
            Type("Stripes");
            Assert.Equal(new[] { "Stripes", "Paint 1" }, Layers());
            Assert.True(World.Shows("Paint layer: Stripes"));
            // Return gives the keyboard back: E picks the eraser again.
            Game.Key("e");
            Assert.True(World.Shows("Eraser"));
            for (int i = 0; i < 7; i++) Bar(0);                             // eight at most
            Assert.True(World.Shows("8 of 8 paint layers. Painting goes to this one."));
            KeepAndClose();

            Assert.Equal(new[] { "Paint 1", "Stripes" }, Painter.PaintSheets.Take(2).Select(r => r.Name));
            Assert.Equal(8, Painter.PaintSheets.Count);
            Assert.Null(Record("Paint 1").Pixels[0]);
            Assert.Equal(new[] { Red }, Colours(Record("Stripes").Pixels[0]).Keys);
        }
        finally { Clean(); }
    }

    [Fact]
    public void LayerButtons_DuplicateMoveMergeDelete_AndHiddenLayersNeitherTakeNorGivePaint()
    {
        try
        {
            Open();
            Dab(new Vector2(400, 560));                                     // red on Paint 1
            Bar(0);
            Colour(Blue);
            Dab(new Vector2(680, 500));                                     // blue on the fuselage, on Paint 2
            Bar(3);
            Assert.Equal(new[] { "Paint 2 copy", "Paint 2", "Paint 1" }, Layers());
            Bar(2);
            Assert.Equal(new[] { "Paint 2", "Paint 2 copy", "Paint 1" }, Layers());
            Bar(1);
            Assert.Equal(new[] { "Paint 2 copy", "Paint 2", "Paint 1" }, Layers());
            Bar(2);
            Bar(4);                                                         // the copy into Paint 1
            Assert.Equal(new[] { "Paint 2", "Paint 1" }, Layers());
            Game.Click(Row("Paint 2").center);
            Bar(5);
            Assert.Equal(new[] { "Paint 1" }, Layers());
            Game.Key("ctrl+z");
            Assert.Equal(new[] { "Paint 2", "Paint 1" }, Layers());
            Game.Click(Row("Paint 2").center);
            Colour(Green);
            Dab(new Vector2(400, 600));                                     // green on Paint 2
            Eye("Paint 2");
            Game.Click(Row("Paint 2").center);
            Dab(new Vector2(400, 500));
            Assert.Equal("Paint 2 is hidden. Show it before painting.", Status);
            Bar(4);
            Assert.Equal("Show both layers before merging them.", Status);
            Link("Paint 2");
            Link("Paint 1");
            KeepAndClose();

            Assert.Equal(new[] { "Paint 1", "Paint 2" }, Painter.PaintSheets.Select(r => r.Name));
            Assert.Equal(new[] { Red, Blue }, Colours(Record("Paint 1").Pixels[0]).Keys.OrderBy(k => k != Red));
            Assert.Equal(new[] { Blue, Green }, Colours(Record("Paint 2").Pixels[0]).Keys.OrderBy(k => k != Blue));
            Assert.False(Record("Paint 2").Visible);
            Assert.True(Record("Paint 1").Linked && Record("Paint 2").Linked);
            // The craft takes only the shown layer.
            Assert.Equal(new[] { Red, Blue }, Colours(Output(0)).Keys.OrderBy(k => k != Red));
        }
        finally { Clean(); }
    }

    [Fact]
    public void MovingLinkedLayers_PreviewsOnTheBox_CancelPutsThemBack_AndApplyKeepsTheMoveSizeAndTurn()
    {
        try
        {
            Open();
            Stroke(WingFrom, WingTo);                                       // on Paint 1, left as it is
            Bar(3);
            Bar(3);                                                         // two copies of it
            Link("Paint 1 copy");
            Link("Paint 1 copy copy");
            World.Click("Move linked layers");
            float left = ViewLines().Min(r => r.x);
            Game.Click(Value("Right"));
            Type("1");
            Assert.InRange(ViewLines().Min(r => r.x) - left, 100f, 160f);   // 1 m is about 130 px here
            World.Click("Cancel move");
            Assert.Equal("Layer move cancelled.", Status);

            World.Click("Move linked layers");
            Game.Click(Value("Right"));
            Type("1");
            Game.Click(Value("Size"));
            Type("50");
            var stem = ViewLines().OrderByDescending(r => r.height).First();
            Game.Drag(new Vector2(stem.center.x, stem.y), new Vector2(stem.center.x + 80, stem.y));
            World.Click("Apply move");
            Assert.Equal("Layer move applied.", Status);
            KeepAndClose();

            int width = CanvasWidth(0);
            float perMetre = width / MetresWide(0);
            var red = Spread(Record("Paint 1").Pixels[0], width);
            foreach (var moved in new[] { "Paint 1 copy", "Paint 1 copy copy" })
            {
                var blue = Spread(Record(moved).Pixels[0], width);
                Assert.InRange(blue.mean - red.mean, 0.9f * perMetre, 1.1f * perMetre);
                Assert.True(blue.wide < 0.75f * red.wide, moved + " " + blue.wide + " against " + red.wide);
                Assert.True(blue.tall > 3 * red.tall, moved + " " + blue.tall + " against " + red.tall);
            }
        }
        finally { Clean(); }
    }

    // =============================== masks ===============================

    [Fact]
    public void AMaskedBand_IsLeftUnpaintedByAStrokeAcrossIt()
    {
        try
        {
            Open();
            Game.Key("k");
            World.Click("Brush");
            Stroke(new Vector2(300, 540), new Vector2(500, 540));
            Assert.True(RedShown() > 0);
            Game.Key("b");
            Colour(Blue);
            Stroke(new Vector2(400, 500), new Vector2(400, 600));
            KeepAndClose();

            int width = CanvasWidth(0);
            var mask = Mask(0);
            var paint = Output(0);
            Assert.Contains(true, mask);
            Assert.DoesNotContain(Enumerable.Range(0, paint.Length), i => paint[i].a > 0 && mask[i]);
            // Down the middle of the stroke on the left wing the paint stops at the band and goes on past it.
            int column = (int)Enumerable.Range(0, paint.Length).Where(i => paint[i].a > 0 && i % width < width / 2).Average(i => i % width);
            var rows = Enumerable.Range(0, paint.Length / width);
            var painted = rows.Where(y => paint[y * width + column].a > 0).ToList();
            var masked = rows.Where(y => mask[y * width + column]).ToList();
            Assert.NotEmpty(masked);
            Assert.Contains(painted, y => y < masked.Min());
            Assert.Contains(painted, y => y > masked.Max());
        }
        finally { Clean(); }
    }

    [Fact]
    public void MaskModes_BrushEraseInvertClearWand_AndTheRedShowsInOtherToolsOnlyWhenAlwaysShown()
    {
        try
        {
            Open();
            Game.Key("k");
            World.Click("Brush");
            Stroke(new Vector2(300, 520), new Vector2(500, 520));
            int brushed = RedShown();
            Assert.True(brushed > 0);
            World.Click("Erase");
            Stroke(new Vector2(300, 520), new Vector2(380, 520));
            int left = RedShown();
            Assert.InRange(left, 1, brushed - 1);

            Game.Key("b");
            Assert.Equal(0, RedShown());                                    // hidden under the brush
            Game.Key("k");
            Assert.Equal(left, RedShown());
            World.Click("Always show");
            Game.Key("b");
            Assert.Equal(left, RedShown());                                 // shown under the brush too
            Game.Key("k");
            World.Click("Invert");
            Assert.True(RedShown() > 10 * left);
            World.Click("Clear");
            Assert.Equal(0, RedShown());
            Assert.Equal("Mask cleared. Everything under it shows again.", Status);
            World.Click("Wand");
            Game.Click(new Vector2(400, 560));
            Assert.True(RedShown() > 0);
            Game.Click(new Vector2(400, 560));
            Assert.Equal(0, RedShown());
        }
        finally { Clean(); }
    }

    static Rect Outline()
    {
        var lines = ViewLines();
        return Rect.MinMaxRect(lines.Min(r => r.xMin), lines.Min(r => r.yMin), lines.Max(r => r.xMax), lines.Max(r => r.yMax));
    }

    [Fact]
    public void APolygonMask_TakesPointsMovedAddedAndRemoved_UnmaskClearsIt_AndMagicMasksOnlyTheColourItStartsOn()
    {
        try
        {
            Open();
            Game.Key("k");
            World.Click("Polygon");
            World.Click("Straight");
            foreach (var corner in new[] { new Vector2(300, 500), new Vector2(500, 500), new Vector2(500, 600), new Vector2(300, 600), new Vector2(300, 500) })
                Game.Click(corner);
            Assert.StartsWith("Shape closed.", Status);
            var shape = Outline();
            Assert.InRange(shape.xMin, 295, 305);
            Assert.InRange(shape.yMax, 595, 605);
            Game.Drag(new Vector2(500, 600), new Vector2(540, 640));         // a corner moved out
            Assert.InRange(Outline().xMax, 535, 545);
            Assert.InRange(Outline().yMax, 635, 645);
            Game.Click(new Vector2(400, 500));                                // a point added on the top edge
            Game.Drag(new Vector2(400, 500), new Vector2(400, 470));
            Assert.InRange(Outline().yMin, 465, 475);
            Game.Click(new Vector2(400, 470), 1);                             // and removed again
            Assert.Equal("Point removed.", Status);
            Assert.InRange(Outline().yMin, 495, 505);
            Game.Key("Return");
            Assert.Equal("Area masked. Ctrl+Z undoes it.", Status);
            Assert.True(RedShown() > 0);

            World.Click("Unmask");
            foreach (var corner in new[] { new Vector2(280, 480), new Vector2(560, 480), new Vector2(560, 660), new Vector2(280, 660) })
                Game.Click(corner);
            World.Click("Apply");
            Assert.Equal("Area unmasked.", Status);
            Assert.Equal(0, RedShown());

            Game.Key("b");
            Colour(Blue);
            Dab(new Vector2(400, 560));
            Game.Key("k");
            World.Click("Magic");
            Stroke(new Vector2(400, 560), new Vector2(440, 560));
            KeepAndClose();
            var mask = Mask(0);
            var blue = Record("Paint 1").Pixels[0];
            Assert.Contains(true, mask);
            Assert.DoesNotContain(Enumerable.Range(0, mask.Length), i => mask[i] && blue[i].a == 0);
        }
        finally { Clean(); }
    }

    [Fact]
    public void StockCanopyGlass_StartsMasked_MaskGlassTogglesIt_AndPiecesAndMeshesLeaveAndRejoinThePaint()
    {
        var canopy = new Vector2(680, 240);
        var wing = new Vector2(400, 560);
        try
        {
            Open("Canopy Plane.craft");
            Assert.True(World.Shows("Canopy glass (auto)"));
            Dab(canopy);
            Assert.Equal("This surface takes no paint.", Status);
            Assert.Equal(0, PaintShown());
            Game.Key("k");
            World.Click("Mask glass");
            Assert.False(World.Shows("Canopy glass (auto)"));
            Game.Key("b");
            Dab(canopy);
            int painted = PaintShown();
            Assert.True(painted > 0);
            Game.Key("k");
            World.Click("Mask glass");
            Assert.True(World.Shows("Canopy glass (auto)"));

            World.Click("Whole surface");
            Game.Click(wing);
            Assert.True(World.Shows("Example wing · piece 0"));
            Game.Key("b");
            Dab(wing);
            Assert.Equal(painted, PaintShown());                            // the masked piece takes none
            Game.Key("k");
            Game.Click(Value("Example wing · piece 0"));                      // its Unmask button
            Assert.False(World.Shows("Example wing · piece 0"));
            Game.Key("b");
            Dab(wing);
            Assert.True(PaintShown() > painted);

            Game.Key("k");
            World.Click("Mesh");
            Game.Click(wing);
            Assert.True(World.Shows("Example wing · mesh wing"));
            World.Click("Clear");
            Assert.False(World.Shows("Example wing · mesh wing"));
            Assert.True(World.Shows("Canopy glass (auto)"));                // Clear leaves the glass masked
        }
        finally { Clean(); }
    }

    // =============================== symmetry ===============================

    [Fact]
    public void MirrorSymmetry_CopiesAStrokeOnTheLeftWingOntoTheRightWing()
    {
        try
        {
            Open();
            Assert.True(World.Shows("Mirror"));
            Stroke(WingFrom, WingTo);
            KeepAndClose();

            int width = CanvasWidth(0);
            var paint = Output(0);
            var left = Enumerable.Range(0, paint.Length).Where(i => paint[i].a > 0 && i % width < width / 2).ToList();
            var right = Enumerable.Range(0, paint.Length).Where(i => paint[i].a > 0 && i % width >= width / 2).ToList();
            Assert.NotEmpty(left);
            Assert.InRange(right.Count, left.Count * 0.95, left.Count * 1.05);
            int mirrored = left.Count(i => paint[i - i % width + width - 1 - i % width].a > 0);
            Assert.True(mirrored > left.Count * 0.95, mirrored + " of " + left.Count + " mirrored");
        }
        finally { Clean(); }
    }

    /// <summary>Runs frames until the given seconds have passed, as a person waits with the pointer off the view.</summary>
    static void Wait(float seconds)
    {
        Away();
        float until = Time.realtimeSinceStartup + seconds;
        while (Time.realtimeSinceStartup < until) Game.Frames(1);
    }

    [Fact]
    public void SymmetryOff_Radial_Axis_AndGuides()
    {
        try
        {
            Open();
            World.Click("Mirror");                                          // the chip: off
            Assert.Equal("Symmetry: off.", Status);
            Stroke(WingFrom, WingTo);
            var top = Shown(0);
            int width = CanvasWidth(0);
            Assert.Contains(Enumerable.Range(0, top.Length), i => top[i].a > 0 && i % width < width / 2);
            Assert.DoesNotContain(Enumerable.Range(0, top.Length), i => top[i].a > 0 && i % width >= width / 2);

            World.Click("...");
            World.Click("Radial");
            World.Click("x4");
            World.Click("Advanced +");
            World.Click("Length (Z)");
            Assert.Equal("Symmetry: radial x4.", Status);
            World.Click("X");
            Wait(1.7f);
            Assert.Empty(ViewLines());                                      // the guides show for a while only
            World.Click("...");
            World.Click("Guides");
            World.Click("X");
            Wait(1.7f);
            Assert.NotEmpty(ViewLines());                                   // pinned

            Game.Key("3");                                                  // the right side
            Dab(new Vector2(600, 598));                                     // on the fuselage's side
            for (int v = 1; v < 4; v++) Assert.True(PaintShown(v) > 0, "view " + v);
            KeepAndClose();
            var saved = Painter.SymmetrySettings;
            Assert.Equal(("True", "True", "4", "2"), (saved.GetValue("enabled"), saved.GetValue("radial"), saved.GetValue("count"), saved.GetValue("radialAxis")));
        }
        finally { Clean(); }
    }

    // =============================== camouflage ===============================

    /// <summary>The camouflage card's swatch above a colour's name.</summary>
    static void Swatch(string name)
    {
        var label = GUIRecord.Last.Last(c => c.Kind == "label" && c.Text == name && c.Rect.x < 400).Rect;
        Game.Click(new Vector2(label.x + 30 * Scale, label.y - 15 * Scale));
    }

    /// <summary>The colour panel's hex field's text.</summary>
    static string Hex => HexField.Text;

    [Fact]
    public void Camouflage_PaintsEveryPaintedPixelOfTheCraft_InTheCardsColours()
    {
        try
        {
            Open();
            Game.Key("g");
            World.Click("Aircraft");
            Dab(new Vector2(400, 560));                                     // the whole craft red, on Paint 1
            World.Click("Camo");
            World.Click("Apply to the whole craft");
            Assert.Equal("Camouflage painted on its own layer, Camouflage. Undo takes it off.", Status);
            Assert.Equal(new[] { "Paint 1", "Camouflage" }, Layers());
            Swatch("Primary");
            Colour(Green);
            Swatch("Second");
            string second = Hex;
            Swatch("Third");
            string third = Hex;
            Away();
            Game.Frames(2);
            KeepAndClose();

            Assert.Equal(new[] { "Camouflage", "Paint 1" }, Painter.PaintSheets.Select(r => r.Name));
            foreach (int v in new[] { 0, 1 })                                  // the top and the underside
            {
                var camo = Record("Camouflage").Pixels[v];
                var fill = Record("Paint 1").Pixels[v];
                Assert.DoesNotContain(Enumerable.Range(0, camo.Length), i => camo[i].a > 0 != fill[i].a > 0);
                Assert.Equal(new[] { Green, second, third }.OrderBy(c => c), Colours(camo).Keys.OrderBy(c => c));
            }
        }
        finally { Clean(); }
    }

    static int Changed(Color32[] a, Color32[] b) => Enumerable.Range(0, a.Length).Count(i => a[i].r != b[i].r || a[i].g != b[i].g || a[i].b != b[i].b || a[i].a != b[i].a);

    [Fact]
    public void CamouflageCard_AShapeRecolouredTurnedSizedDeletedAndRebuilt_ShuffleBaselineSeedColoursPresetFlowUnderside_AndRemove()
    {
        try
        {
            Open();
            Game.Key("g");
            World.Click("Camo");
            World.Click("Apply to the whole craft");
            var first = Shown(0);

            // A shape picked by clicking round the craft until one is under the pointer.
            foreach (var at in new[] { new Vector2(680, 300), new Vector2(680, 450), new Vector2(400, 560), new Vector2(950, 540), new Vector2(680, 650), new Vector2(300, 600) })
            {
                Game.Click(at);
                if (Status.StartsWith("Shape picked.")) break;
            }
            Assert.Equal("Shape picked. Drag to move it, or change it on the card.", Status);
            Assert.True(World.Shows("Delete shape"));
            World.Click("2");
            var second = Shown(0);
            World.Click("3");
            var third = Shown(0);
            var recoloured = Enumerable.Range(0, third.Length).Where(i => !second[i].Equals(third[i])).ToList();
            Assert.NotEmpty(recoloured);
            Assert.Single(recoloured.Select(i => third[i]).Distinct());      // the one shape, all in the third colour
            Game.Click(Value("Turn", 60));
            Type("45");
            var turned = Shown(0);
            Assert.True(Changed(third, turned) > 0);
            Game.Click(Value("Size", 60));
            Type("150");
            var sized = Shown(0);
            Assert.True(Changed(turned, sized) > 0);
            World.Click("Delete shape");
            Assert.True(Changed(sized, Shown(0)) > 0);
            Assert.True(World.Shows("Click a shape to edit; drag to move"));
            World.Click("Rebuild");                                         // the shapes placed again from the seed
            Assert.Equal(0, Changed(first, Shown(0)));

            // Shuffle steps the seed and lays out another pattern; Baseline brings back the first.
            World.Click("Shuffle");
            Assert.True(World.Shows("109"));
            Assert.True(Changed(first, Shown(0)) > first.Length / 10);
            World.Click("Baseline");
            Assert.True(World.Shows("108"));
            Assert.Equal(0, Changed(first, Shown(0)));
            Game.Click(Value("Seed", 60));
            Type("5");
            Assert.True(Changed(first, Shown(0)) > first.Length / 10);
            World.Click("4");
            var four = Colours(Shown(0)).Keys.ToList();
            Assert.Equal(4, four.Count);
            World.Click("Desert");
            Assert.Equal(4, Colours(Shown(0)).Keys.Except(four).Count());      // a preset's four colours
            World.Click("Flow");
            Assert.Equal(2, Colours(Shown(0)).Count);

            int under = PaintShown(1);
            World.Click("Underside");
            Away();
            Game.Frames(2);
            Assert.True(PaintShown(1) < under / 10, PaintShown(1) + " of " + under + " left under");
            World.Click("Remove");
            Assert.Equal(new[] { "Paint 1" }, Layers());
            Assert.Equal(0, PaintShown(0));
        }
        finally { Clean(); }
    }
}

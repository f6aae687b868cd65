// Tests of the painter's launcher button, the classic flat-layer window opened from the studio's
// File menu, and the 2D paint window it opens on a layer: each is driven through the screen as a
// person would, and checked by the layer's pixels, the files written and what the screen shows.
using System;
using System.IO;
using System.Linq;
using KSP.UI.Screens;
using LiveryStudio;
using UnityEngine;
using Xunit;

public class FlatLayerWindowTests : IDisposable
{
    /// <summary>After each test the classic window is closed (which ends painting) and what the tests saved is
    /// removed: their liveries, drawings and the autosaves a new livery leaves behind.</summary>
    public void Dispose()
    {
        if (LiveryPainter.Instance == null) return;
        if (World.Shows("Flat layers") && !BusyJob.Active) Game.Click(GUIRecord.Last.Last(c => c.Text == "Close" && c.Rect.x < 500).Rect.center);
        foreach (var name in new[] { "Classic Test", "Ready Made" })
        {
            File.Delete(Path.Combine(LiveryPainter.DirectoryPath, name + ".cfg"));
            if (Directory.Exists(Path.Combine(LiveryPainter.DirectoryPath, name))) Directory.Delete(Path.Combine(LiveryPainter.DirectoryPath, name), true);
        }
        if (Directory.Exists(Drawings)) foreach (var name in new[] { "my-decal", "wide strip", "not a picture" }) File.Delete(Path.Combine(Drawings, name + ".png"));
        while (LiveryPainter.Instance.AutosaveWriting) Game.Frames(1);
        if (Directory.Exists(LiveryPainter.AutosaveRoot)) Directory.Delete(LiveryPainter.AutosaveRoot, true);
    }

    static LiveryPainter Painter => LiveryPainter.Instance;
    static ApplicationLauncherButton Launcher => ApplicationLauncher.Instance.Buttons[0];
    static bool StudioShown => Paint3D.Instance != null && Paint3D.Instance.Visible;
    static string Drawings => Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "LiveryStudio", "Drawings");

    /// <summary>The studio, then File > Advanced: the classic window once the craft update has run, with a new
    /// empty livery (the painter keeps its livery from one opening to the next).</summary>
    static void OpenClassic()
    {
        World.OpenStudio();
        AnswerRecovery();
        Advanced();
        World.Click("Setup");
        World.Click("Start a new empty livery");
        World.Click("Paint");
    }

    /// <summary>Work left unsaved by an earlier studio (an autosave) is offered on opening; it is left for later.</summary>
    static void AnswerRecovery()
    {
        if (World.Shows("Recover unsaved work?")) World.Click("Later");
    }

    static void WaitForStudio()
    {
        World.WaitForStudio();
        AnswerRecovery();
    }

    /// <summary>File > Advanced, and waits for the classic window.</summary>
    static void Advanced()
    {
        World.Click("File");
        World.Click("Advanced: flat layers and 2D editor");
        for (int i = 0; i < 300 && (BusyJob.Active || !World.Shows("Flat layers")); i++) Game.Frames(1);
    }

    /// <summary>The classic window with a new empty livery, and a layer's paint window in it.</summary>
    static void OpenPaint(bool small = true)
    {
        OpenClassic();
        PaintNewLayer(small);
    }

    /// <summary>Flat layers tab, a new layer on the top view (the window keeps the view last chosen), and its
    /// paint window.</summary>
    static void PaintNewLayer(bool small = true)
    {
        World.Click("Flat layers");
        World.Click("Top");
        World.Click("+ Layer");
        World.Click("Paint layer");
        // A 64 px canvas keeps the pixel checks quick.
        if (small) Side("64");
    }

    /// <summary>The selected layer's picture, which the paint window edits in place.</summary>
    static Texture2D Canvas => Painter.FlatLayersOf(0).Last().canvas;
    static Rect PaintWindow => GUIRecord.Last.First(c => c.Kind == "window" && c.Text.StartsWith("Paint layer")).Rect;
    static bool Painting => GUIRecord.Last.Any(c => c.Kind == "window" && c.Text.StartsWith("Paint layer"));

    /// <summary>Where pixel (x, y), counted from the bottom row, shows on the screen: the picture is fitted
    /// into the window's view beside the sidebar.</summary>
    static Vector2 At(float x, float y)
    {
        Rect w = PaintWindow;
        Texture2D c = Canvas;
        var view = new Rect(w.x + 12, w.y + 110, w.width - 297, w.height - 166);
        float s = Mathf.Min(view.width / c.width, view.height / c.height);
        return new Vector2(view.x + (view.width - c.width * s) / 2 + (x + 0.5f) * s, view.y + (view.height - c.height * s) / 2 + (c.height - y - 0.5f) * s);
    }

    /// <summary>The sidebar scrolls: it is wound to the top, then down until the control is wholly in view.</summary>
    static Vector2 SideFind(string text, int index = 0)
    {
        Rect w = PaintWindow;
        var side = new Rect(w.xMax - 275, w.y + 110, 265, w.height - 150);
        Game.Wheel(side.center, -100);
        for (int i = 0; i < 20; i++)
        {
            var hits = GUIRecord.Last.Where(c => c.Text == text && c.Kind != "label" && side.Contains(c.Rect.min) && side.Contains(c.Rect.max)).ToList();
            if (hits.Count > index) return hits[index].Rect.center;
            Game.Wheel(side.center, 5);
        }
        throw new ArgumentException("the sidebar has no " + text);
    }
    static void Side(string text) => Game.Click(SideFind(text));
    /// <summary>A colour's swatch button, whose text also says whether it is edited and how transparent it is.</summary>
    static void Swatch(string colour)
    {
        SideFind("Swap");
        Rect w = PaintWindow;
        Game.Click(GUIRecord.Last.Last(c => c.Kind == "button" && c.Text.Contains(colour) && c.Rect.x > w.xMax - 280).Rect.center);
    }

    /// <summary>Drags the sidebar slider under the label starting with that text to a fraction of its track.</summary>
    static void SideSlider(string label, float fraction)
    {
        SideFind(label.Length == 1 ? "Transparent" : "Grid");
        var shown = GUIRecord.Last.SkipWhile(c => !(c.Kind == "label" && c.Text.StartsWith(label) && c.Rect.x > PaintWindow.xMax - 280)).ToList();
        Rect track = shown.First(c => c.Kind == "slider").Rect;
        Game.Drag(track.center, new Vector2(track.x + track.width * fraction, track.center.y));
    }

    /// <summary>Fill all in the paint window, which is then closed; on the Paint tab the title "My livery" is
    /// replaced by this one; then the Setup tab.</summary>
    static void FillAndName(string title)
    {
        Side("Fill all");
        World.Click("Close");
        Game.Frames(2);
        World.Click("Paint");
        World.Retype(GUIRecord.Last.First(c => c.Kind.StartsWith("field")), title);
        World.Click("Setup");
    }

    static Color32 Px(int x, int y) => Pixel(Canvas, x, y);
    static Color32 Pixel(Texture2D t, int x, int y) => t.GetPixels32()[y * t.width + x];
    static int Opaque(Texture2D t) => t.GetPixels32().Count(p => p.a > 0);
    static int Opaque(Texture2D t, Func<int, int, bool> where)
    {
        var px = t.GetPixels32();
        int n = 0;
        for (int i = 0; i < px.Length; i++) if (px[i].a > 0 && where(i % t.width, i / t.width)) n++;
        return n;
    }
    static string StatusLine => GUIRecord.Last.Last(c => c.Kind == "label" && c.Rect.y > PaintWindow.yMax - 60 && c.Text.Contains(" x ")).Text;

    // ---------------------------------------------------------------- the jobs

    [Fact]
    public void Launcher_OpensTheStudio_GoesOffWhenTheStudioCloses_AndOpensItAgain()
    {
        World.Editor();
        Assert.False(Launcher.IsOn);
        World.PressLauncher();
        WaitForStudio();
        Assert.True(StudioShown);
        Assert.True(Launcher.IsOn);

        World.CloseStudio();
        Assert.Null(Paint3D.Instance);
        Assert.False(Launcher.IsOn);

        World.PressLauncher();
        WaitForStudio();
        Assert.True(StudioShown);
        World.CloseStudio();
    }

    [Fact]
    public void ClassicWindow_FromTheFileMenu_AddsAScannedLayer_AndSavesTheLiveryToAFile()
    {
        OpenClassic();
        Assert.Null(Paint3D.Instance);
        Assert.True(World.Shows("Livery Studio: advanced (flat layers)"));
        World.Click("Flat layers");
        World.Click("Top");
        World.Click("+ Layer");
        Assert.True(World.Shows("Layer 1"));
        Assert.True(World.Shows("Top scanned. Paint a layer over the aircraft."));
        Assert.Equal((1024, 725), (Canvas.width, Canvas.height));
        World.Click("Paint layer");
        FillAndName("Classic Test");
        World.Click("Save livery to a file");
        Assert.True(World.Shows("Saved layered preset Classic Test"));
        string cfg = Path.Combine(LiveryPainter.DirectoryPath, "Classic Test.cfg");
        Assert.Contains("Layer 1", File.ReadAllText(cfg));
        var picture = new Texture2D(2, 2);
        Assert.True(picture.LoadImage(File.ReadAllBytes(Path.Combine(LiveryPainter.DirectoryPath, "Classic Test", "Top-000.png"))));
        Assert.Equal(new Color32(26, 26, 26, 255), Pixel(picture, 10, 10));

        World.Click("Close");
        Assert.False(World.Shows("Livery Studio: advanced (flat layers)"));
    }

    [Fact]
    public void PaintLayer_ABrushStrokeReachesTheLayer_AndSavesAsAPng()
    {
        OpenPaint(small: false);
        Assert.True(World.Shows("Paint layer: Layer 1"));
        Game.Drag(At(100, 300), At(600, 300));
        Side("Save");
        Assert.Contains("saved my-decal.png", StatusLine);
        World.Click("Close");
        Game.Frames(2);
        Assert.False(Painting);

        // The layer holds the stroke: dark brush pixels along it, nothing away from it.
        Assert.Equal(new Color32(26, 26, 26, 255), Px(350, 300));
        Assert.Equal(0, Px(350, 200).a);
        var saved = new Texture2D(2, 2);
        Assert.True(saved.LoadImage(File.ReadAllBytes(Path.Combine(Drawings, "my-decal.png"))));
        Assert.Equal(Canvas.GetPixels32(), saved.GetPixels32());
    }

    // ------------------------------------------------------- the launcher's rules

    [Fact]
    public void Launcher_WhileAJobRuns_SaysSoAndGoesBackOff_AndFromAPaintWindowEndsPaintingKeepingTheStroke()
    {
        // An apply from the flat-layer window is a job that leaves the game's UI shown: the studio can't open during it.
        OpenClassic();
        World.WaitForUi();
        string saved = Path.Combine(LiveryPainter.DirectoryPath, Painter.SafeTitle);
        bool had = File.Exists(saved + ".cfg");
        World.Click("Apply to this craft");
        Assert.True(BusyJob.Active);
        Game.Launcher(1);
        Assert.True(World.Shows("Livery Studio opens once the current job has finished."));
        Assert.False(Launcher.IsOn);
        Assert.Null(Paint3D.Instance);
        World.Click("Cancel");
        for (int i = 0; i < 300 && BusyJob.Active; i++) Game.Frames(1);
        // The apply saves the livery first; the file it may have made is freed again.
        if (!had && File.Exists(saved + ".cfg")) File.Delete(saved + ".cfg");
        if (!had && Directory.Exists(saved)) Directory.Delete(saved, true);

        World.PressLauncher();
        WaitForStudio();
        Advanced();
        PaintNewLayer();
        Game.Drag(At(10, 32), At(50, 32));
        World.PressLauncher();
        Assert.Null(DrawWindow.Instance);
        WaitForStudio();
        Assert.True(StudioShown);
        Assert.False(Painting);
        Assert.True(Opaque(Painter.FlatLayersOf(0).Last().canvas) > 0);
        World.CloseStudio();
    }

    // ------------------------------------------------------ the classic window's rules

    static string[] Rows() => GUIRecord.Last.Where(c => c.Kind.StartsWith("toggle") && c.Rect.x > 55 && c.Rect.x < 70)
        .Select(c => (c.Kind == "toggle[x]" ? "*" : "") + c.Text).ToArray();

    [Fact]
    public void LayerList_DuplicateUpDownDeleteAndRename_KeepTheOrderAndTheSelection()
    {
        OpenClassic();
        World.Click("Flat layers");
        World.Click("Top");
        // The first scan of an empty view gives it a blank layer; + Layer adds one above.
        World.Click("Scan / refresh");
        Assert.Equal(new[] { "*Paint" }, Rows());
        World.Click("+ Layer");
        World.Click("Duplicate");
        Assert.Equal(new[] { "*Layer 2 copy", "Layer 2", "Paint" }, Rows());
        World.Click("Down");
        World.Click("Down");
        World.Click("Down");
        Assert.Equal(new[] { "Layer 2", "Paint", "*Layer 2 copy" }, Rows());
        World.Click("Up");
        Assert.Equal(new[] { "Layer 2", "*Layer 2 copy", "Paint" }, Rows());
        World.Click("Delete");
        Assert.Equal(new[] { "*Layer 2", "Paint" }, Rows());
        World.Click("Paint");
        Assert.Equal(new[] { "Layer 2", "*Paint" }, Rows());
        Game.Click(GUIRecord.Last.First(c => c.Kind.StartsWith("field") && c.Text == "Paint").Rect.center);
        Game.Type(" stripe");
        Assert.Equal(new[] { "Layer 2", "*Paint stripe" }, Rows());
        Assert.Equal(new[] { "Paint stripe", "Layer 2" }, Painter.FlatLayersOf(0).Select(l => l.name).ToArray());
        // The surface and detail choices belong to the selected layer.
        World.Click("Wings");
        World.Click("High detail (1024 px)");
        Assert.Equal((2, true), (Painter.FlatLayersOf(0)[0].surface, Painter.FlatLayersOf(0)[0].detail));
        Assert.Equal((0, false), (Painter.FlatLayersOf(0)[1].surface, Painter.FlatLayersOf(0)[1].detail));
        // Another view has its own stack.
        World.Click("Bottom");
        Assert.Empty(Rows());
    }

    [Fact]
    public void Placement_SlidersAndTheShowBoxRedrawThePreview_ResetPutsItBack_AndPaintingBakesAMovedLayer()
    {
        OpenPaint(small: false);
        Side("Fill all");
        World.Click("Close");
        Game.Frames(2);
        // The preview is only drawn, never named on the screen, so it is read from the painter.
        var previews = (Texture2D[])typeof(LiveryPainter).GetField("previews", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Painter);
        int full = Opaque(previews[0]);
        Assert.Equal(previews[0].width * previews[0].height, full);

        Game.Wheel(new Vector2(250, 400), 20);
        var sliders = GUIRecord.Last.Where(c => c.Kind == "slider" && c.Rect.x < 500).Select(c => c.Rect).ToList();
        // Scale from 1 to about 0.4 of the view.
        Game.Drag(sliders[1].center, new Vector2(sliders[1].x + sliders[1].width * 0.2f, sliders[1].center.y));
        Game.Frames(1);
        var layer = Painter.FlatLayersOf(0).Last();
        Assert.InRange(layer.scale, 0.35f, 0.45f);
        Assert.InRange(Opaque(previews[0]), full * 0.1f, full * 0.2f);
        World.Click("Reset placement");
        Game.Frames(1);
        Assert.Equal(1f, layer.scale);
        Assert.Equal(full, Opaque(previews[0]));
        // The box beside a row hides its layer.
        Game.Wheel(new Vector2(250, 400), -20);
        Game.Click(GUIRecord.Last.First(c => c.Kind == "toggle[x]" && c.Text == "").Rect.center);
        Game.Frames(1);
        Assert.Equal(0, Opaque(previews[0]));
        Game.Click(GUIRecord.Last.First(c => c.Kind == "toggle[ ]" && c.Text == "").Rect.center);
        Game.Wheel(new Vector2(250, 400), 20);

        // Painting a scaled layer first draws it at its true size.
        sliders = GUIRecord.Last.Where(c => c.Kind == "slider" && c.Rect.x < 500).Select(c => c.Rect).ToList();
        Game.Drag(sliders[1].center, new Vector2(sliders[1].x + sliders[1].width * 0.25f, sliders[1].center.y));
        Game.Wheel(new Vector2(250, 400), -20);
        World.Click("Paint layer");
        Assert.True(Painting);
        Assert.Equal(1f, layer.scale);
        Assert.InRange(Opaque(Canvas), full * 0.2f, full * 0.3f);
    }

    [Fact]
    public void SwitchingTheViewOrClosingTheWindow_EndsPainting_AndKeepsTheStroke()
    {
        OpenPaint();
        Game.Drag(At(10, 32), At(50, 32));
        World.Click("Bottom");
        Game.Frames(2);
        Assert.False(Painting);
        Assert.True(Px(30, 32).a > 0);

        World.Click("Top");
        World.Click("Paint layer");
        Game.Drag(At(30, 10), At(30, 50));
        Game.Click(GUIRecord.Last.Last(c => c.Text == "Close" && c.Rect.x < 500).Rect.center);
        Game.Frames(2);
        Assert.False(Painting);
        Assert.False(World.Shows("Flat layers"));
        Assert.True(Px(30, 10).a > 0);
    }

    [Fact]
    public void AReadyMadeLivery_LoadsBackItsLayersAndColours_AndANewEmptyLiveryClearsThem()
    {
        OpenPaint();
        FillAndName("Ready Made");
        World.Click("Capture current part colours");
        Assert.True(World.Shows("Captured 2 base-colour sections."));
        World.Click("Save livery to a file");
        World.Click("Start a new empty livery");
        Assert.True(World.Shows("0 recolourable part sections stored"));
        World.Click("Paint");
        Assert.True(World.Shows("In progress: 0 3D paint layer(s), 0 flat layer(s)."));
        Assert.Equal("My livery", Painter.Title);

        // The new livery is nobody's copy: saving it from the studio asks nothing about the last one.
        World.Click("Back to Livery Studio");
        WaitForStudio();
        World.Click("File");
        World.Click("Save livery");
        Assert.False(World.Shows("Update it"));
        if (World.Shows("Keep both")) World.Click("Keep both");
        for (int i = 0; i < 300 && BusyJob.Active; i++) Game.Frames(1);
        // Saved under its own name (a free one if another test saved "My livery"), which is then freed again.
        Assert.StartsWith("My livery", Painter.Title);
        Assert.True(File.Exists(Path.Combine(LiveryPainter.DirectoryPath, Painter.SafeTitle + ".cfg")));
        File.Delete(Path.Combine(LiveryPainter.DirectoryPath, Painter.SafeTitle + ".cfg"));
        Directory.Delete(Path.Combine(LiveryPainter.DirectoryPath, Painter.SafeTitle), true);
        Advanced();
        World.Click("Paint");

        World.Click("Start from a ready-made livery");
        // The list holds every saved livery, so it may need scrolling.
        var listed = new Rect(30, 97, 470, 360);
        for (int i = 0; i < 30 && !GUIRecord.Last.Any(c => c.Text == "Ready Made" && listed.Contains(c.Rect.min) && listed.Contains(c.Rect.max)); i++)
            Game.Wheel(listed.center, 3);
        World.Click("Ready Made");
        Assert.True(World.Shows("Loaded Ready Made. Layers remain editable; Apply fits this craft."));
        Assert.True(World.Shows("In progress: 0 3D paint layer(s), 1 flat layer(s)."));
        Assert.Equal("Ready Made", Painter.Title);
        Assert.Equal(64 * 64, Opaque(Canvas));
        World.Click("Setup");
        Assert.True(World.Shows("2 recolourable part sections stored"));
    }

    // ----------------------------------------------------- the paint window's rules

    [Fact]
    public void PixelTools_PencilSprayEraserFillPickerMirrorAndTheirSettings_PaintWhereTheyShould()
    {
        OpenPaint();
        World.Click("Pencil");
        Game.Drag(At(10, 60), At(50, 60));
        Assert.Equal(41, Opaque(Canvas));

        World.Click("Spray");
        Game.Drag(At(10, 45), At(50, 45));
        // Spray scatters dots at 0.6 of the opacity over a disc 1.5 times the size: some of the band, not all.
        int sprayed = Opaque(Canvas, (x, y) => y < 55);
        Assert.InRange(sprayed, 40, 400);
        Assert.Contains(new Color32(26, 26, 26, 153), Canvas.GetPixels32());

        World.Click("Eraser");
        Game.Drag(At(0, 45), At(63, 45));
        Assert.True(Opaque(Canvas, (x, y) => y < 55) < sprayed);
        Assert.Equal(41, Opaque(Canvas, (x, y) => y == 60));

        // A closed outline holds the fill; tolerance 0 stops at the first other colour.
        Side("Clear");
        Side("Rect");
        Game.Drag(At(10, 10), At(40, 40));
        World.Click("Fill");
        Game.Click(At(25, 25));
        Assert.Equal(255, Px(25, 25).a);
        Assert.Equal(0, Px(55, 55).a);

        // Right-click picks into the second colour, left-click into the first.
        World.Click("Picker");
        Game.Click(At(55, 55), 1);
        Assert.True(World.Shows("> Secondary (0%)"));
        Game.Click(At(25, 25));
        Assert.True(World.Shows("#1A1A1AFF"));

        // Tolerance 0 fills only the exact colour clicked, so a soft dab's faint rim stays; 300 takes it in.
        Side("Clear");
        World.Click("Brush");
        SideSlider("Hardness", 0f);
        Game.Click(At(32, 32));
        World.Click("Fill");
        SideSlider("Tolerance", 0f);
        Game.Click(At(2, 2));
        Assert.Contains(Canvas.GetPixels32(), p => p.a > 0 && p.a < 40);
        Side("Clear");
        World.Click("Brush");
        Game.Click(At(32, 32));
        World.Click("Fill");
        SideSlider("Tolerance", 1f);
        Game.Click(At(2, 2));
        Assert.DoesNotContain(Canvas.GetPixels32(), p => p.a > 0 && p.a < 40);

        // Keys pick tools and size the brush while the pointer is over the window; opacity thins the paint.
        Side("Clear");
        Game.Point(At(32, 32));
        Game.Key("E");
        Assert.Contains(GUIRecord.Last, c => c.Kind == "selected" && c.Text == "Eraser");
        Game.Key("B");
        for (int i = 0; i < 4; i++) Game.Key("RightBracket");
        Assert.True(World.Shows("Size 17"));
        SideSlider("Hardness", 1f);
        SideSlider("Opacity", 0.5f);
        Game.Click(At(32, 32));
        Assert.InRange(Opaque(Canvas, (x, y) => y == 32), 15, 18);
        Assert.InRange((int)Px(32, 32).a, 120, 136);

        // Mirrors copy each dab across the centre lines.
        Side("Clear");
        SideSlider("Opacity", 1f);
        Game.Key("LeftBracket");
        Game.Key("LeftBracket");
        Game.Key("LeftBracket");
        Game.Key("LeftBracket");
        Side("Mirror left-right");
        Side("Mirror top-bottom");
        Game.Click(At(10, 10));
        foreach (var (x, y) in new[] { (10, 10), (53, 10), (10, 53), (53, 53) }) Assert.Equal(255, Px(x, y).a);
        Assert.Equal(0, Px(32, 32).a);
    }

    [Fact]
    public void Shapes_OutlineFilledAndBoth_UseTheTwoColours_ShiftSquaresThem_AndEveryShapeDraws()
    {
        OpenPaint();
        // Second colour: red from the palette at full strength.
        Swatch("Secondary");
        SideSlider("A", 1f);
        Game.Click(PaletteSwatch(3));
        Swatch("Primary");

        Side("Rect");
        Side("Both");
        Game.Drag(At(10, 10), At(50, 50));
        Assert.Equal(new Color32(26, 26, 26, 255), Px(10, 30));
        Assert.Equal(new Color32(204, 26, 26, 255), Px(30, 30));
        Side("Clear");
        Side("Outline");
        Game.Drag(At(10, 10), At(50, 50));
        Assert.Equal(0, Px(30, 30).a);
        Side("Clear");
        Side("Filled");
        Game.Drag(At(10, 10), At(50, 50));
        Assert.Equal(new Color32(26, 26, 26, 255), Px(30, 30));

        // Shift makes the box square on its longer side.
        Side("Clear");
        Input.SetKey(KeyCode.LeftShift, true);
        Game.Drag(At(10, 10), At(50, 20));
        Input.SetKey(KeyCode.LeftShift, false);
        Assert.Equal(255, Px(30, 45).a);

        foreach (var shape in new[] { "Line", "Round", "Ellipse", "Triangle", "R-tri", "Diamond", "Penta", "Hexa", "Octa", "Star", "Star 6", "Arrow", "Cross", "Heart", "Bolt" })
        {
            Side("Clear");
            Side(shape);
            Game.Drag(At(8, 8), At(56, 50));
            int n = Opaque(Canvas);
            Assert.True(n > 300, shape + " drew " + n);
            Assert.Equal(n, Opaque(Canvas, (x, y) => x >= 4 && x <= 60 && y >= 4 && y <= 54));
        }
    }

    static Vector2 PaletteSwatch(int n)
    {
        SideFind("Transparent");
        Rect w = PaintWindow;
        var side = new Rect(w.xMax - 275, w.y + 110, 265, w.height - 150);
        return GUIRecord.Last.Where(c => c.Kind == "button" && c.Text == "" && side.Contains(c.Rect.center)).ElementAt(n).Rect.center;
    }

    [Fact]
    public void Selection_MovesCopiesCutsPastesAndDeletes()
    {
        OpenPaint();
        Game.Click(At(20, 20));
        int dot = Opaque(Canvas);
        World.Click("Select");
        Game.Drag(At(12, 12), At(28, 28));
        // A click inside the marquee lifts the pixels and puts them straight back.
        Game.Click(At(20, 20));
        Assert.Equal(dot, Opaque(Canvas));
        // Dragging inside the marquee lifts the pixels and moves them.
        Game.Drag(At(20, 20), At(44, 20));
        Assert.Equal(0, Px(20, 20).a);
        Assert.Equal(255, Px(44, 20).a);

        Side("Copy");
        Side("Paste");
        // A paste lands at the top left, and moves like a selection.
        Assert.Equal(2 * dot, Opaque(Canvas));
        Assert.Equal(dot, Opaque(Canvas, (x, y) => x < 17 && y > 46));
        Game.Drag(At(8, 56), At(8, 36));
        Assert.Equal(dot, Opaque(Canvas, (x, y) => x < 17 && y > 26 && y < 46));
        Game.Point(At(30, 30));
        Game.Key("Delete");
        Assert.Equal(dot, Opaque(Canvas));

        Game.Drag(At(36, 12), At(52, 28));
        Side("Cut");
        Assert.Equal(0, Opaque(Canvas));
        Game.Point(At(30, 30));
        Game.Key("ctrl+v");
        Assert.Equal(dot, Opaque(Canvas));
        Game.Key("ctrl+z");
        Assert.Equal(0, Opaque(Canvas));
    }

    [Fact]
    public void CanvasEdits_FlipTurnInvertResizeAndFill_UndoAndRedoBringBackTheSize()
    {
        OpenPaint(small: false);
        Game.Click(At(100, 100));
        Side("Flip H");
        Assert.Equal(255, Px(1023 - 100, 100).a);
        Side("Flip V");
        Assert.Equal(255, Px(1023 - 100, 724 - 100).a);
        // Turning left takes the top right corner to the top left.
        Side("Rot L");
        Assert.Equal((725, 1024), (Canvas.width, Canvas.height));
        Assert.Equal(255, Px(100, 1023 - 100).a);
        Side("Invert");
        Assert.Equal(new Color32(229, 229, 229, 255), Px(100, 1023 - 100));
        World.Click("Undo");
        World.Click("Undo");
        Assert.Equal((1024, 725), (Canvas.width, Canvas.height));
        Assert.Equal(255, Px(1023 - 100, 724 - 100).a);
        World.Click("Redo");
        Assert.Equal((725, 1024), (Canvas.width, Canvas.height));
        Game.Point(At(300, 300));
        Game.Key("ctrl+y");
        Assert.Equal(new Color32(229, 229, 229, 255), Px(100, 1023 - 100));

        Side("256");
        Assert.Equal((256, 256), (Canvas.width, Canvas.height));
        Side("Fill all");
        Assert.Equal(256 * 256, Opaque(Canvas));
        Side("Clear");
        Assert.Equal(0, Opaque(Canvas));
        Game.Key("ctrl+z");
        Assert.Equal(256 * 256, Opaque(Canvas));
    }

    [Fact]
    public void Colours_SwatchesSlidersHexPaletteSwapAndTransparent_SetWhatIsPainted()
    {
        OpenPaint();
        // The hex field takes six digits and keeps the alpha.
        Game.Click(SideFind("1A1A1A"));
        for (int i = 0; i < 6; i++) Game.Key("Backspace");
        Game.Type("00ff80");
        Assert.True(World.Shows("#00FF80FF"));
        Game.Click(At(10, 10));
        Assert.Equal(new Color32(0, 255, 128, 255), Px(10, 10));

        // The sliders edit the colour chosen by its swatch: here the second, half transparent.
        Swatch("Secondary");
        SideSlider("A", 0.5f);
        Assert.Contains(GUIRecord.Last, c => c.Text.StartsWith("> Secondary (5"));
        Game.Click(At(30, 30), 1);
        Assert.InRange((int)Px(30, 30).a, 120, 135);
        Assert.Equal((255, 255, 255), (Px(30, 30).r, Px(30, 30).g, Px(30, 30).b));

        // A palette swatch sets the edited colour; Swap trades the two.
        Game.Click(PaletteSwatch(7));
        Side("Swap");
        Game.Click(At(50, 10));
        Assert.Equal((26, 128, 204), (Px(50, 10).r, Px(50, 10).g, Px(50, 10).b));

        // Transparent paints nothing.
        Swatch("Primary");
        Side("Transparent");
        Game.Click(At(50, 50));
        Assert.Equal(0, Px(50, 50).a);
    }

    [Fact]
    public void Drawings_ImportResizesWithinTheLimits_AndAFileThatIsNoPngIsRefused()
    {
        OpenPaint();
        Directory.CreateDirectory(Drawings);
        var big = new Texture2D(2048, 8);
        big.SetPixels32(Enumerable.Repeat(new Color32(0, 0, 255, 255), 2048 * 8).ToArray());
        File.WriteAllBytes(Path.Combine(Drawings, "wide strip.png"), big.EncodeToPNG());
        File.WriteAllText(Path.Combine(Drawings, "not a picture.png"), "text");
        Side("Refresh list");

        Side("wide strip");
        Assert.Contains("loaded wide strip", StatusLine);
        Assert.Equal((1536, 16), (Canvas.width, Canvas.height));
        Assert.Equal(new Color32(0, 0, 255, 255), Px(700, 8));
        Side("not a picture");
        Assert.Contains("not a PNG", StatusLine);
        Assert.Equal((1536, 16), (Canvas.width, Canvas.height));
        World.Click("Undo");
        Assert.Equal((64, 64), (Canvas.width, Canvas.height));
    }
}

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

public class FlatLayerWindowTests
{
    static LiveryPainter Painter => LiveryPainter.Instance;
    static ApplicationLauncherButton Launcher => ApplicationLauncher.Instance.Buttons[0];
    static bool StudioShown => Paint3D.Instance != null && Paint3D.Instance.Visible;
    static string Drawings => Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "LiveryStudio", "Drawings");

    /// <summary>The studio, then File > Advanced: the classic window once the craft update has run, with a new
    /// empty livery (the painter keeps its livery from one opening to the next).</summary>
    static void OpenClassic()
    {
        World.OpenStudio();
        World.Click("File");
        World.Click("Advanced: flat layers and 2D editor");
        WaitForClassic();
        World.Click("Setup");
        World.Click("Start a new empty livery");
        World.Click("Paint");
    }

    static void WaitForClassic()
    {
        for (int i = 0; i < 300 && (BusyJob.Active || !World.Shows("Flat layers")); i++) Game.Frames(1);
    }

    /// <summary>Flat layers tab, a new layer on the top view, and its paint window.</summary>
    static void OpenPaint(bool small = true)
    {
        OpenClassic();
        World.Click("Flat layers");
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

    /// <summary>Drags the sidebar slider under the label starting with that text to a fraction of its track.</summary>
    static void SideSlider(string label, float fraction)
    {
        SideFind(label.Length == 1 ? "Transparent" : "Grid");
        var shown = GUIRecord.Last.SkipWhile(c => !(c.Kind == "label" && c.Text.StartsWith(label) && c.Rect.x > PaintWindow.xMax - 280)).ToList();
        Rect track = shown.First(c => c.Kind == "slider").Rect;
        Game.Drag(track.center, new Vector2(track.x + track.width * fraction, track.center.y));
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
        Game.Launcher(1);
        for (int i = 0; i < 900 && !StudioShown; i++) Game.Frames(1);
        Assert.True(StudioShown);
        Assert.True(Launcher.IsOn);

        World.CloseStudio();
        Assert.Null(Paint3D.Instance);
        Assert.False(Launcher.IsOn);

        Game.Launcher(1);
        for (int i = 0; i < 900 && !StudioShown; i++) Game.Frames(1);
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
        World.Click("+ Layer");
        Assert.True(World.Shows("Layer 1"));
        Assert.True(World.Shows("Top scanned. Paint a layer over the aircraft."));
        Assert.Equal(1024, Canvas.width);
        Canvas.SetPixels32(Enumerable.Repeat(new Color32(200, 30, 30, 255), Canvas.width * Canvas.height).ToArray());

        World.Click("Paint");
        Game.Click(GUIRecord.Last.First(c => c.Kind.StartsWith("field")).Rect.center);
        for (int i = 0; i < 9; i++) Game.Key("Backspace");
        Game.Type("Classic Test");
        World.Click("Setup");
        World.Click("Save livery to a file");
        Assert.True(World.Shows("Saved layered preset Classic Test"));
        string cfg = Path.Combine(LiveryPainter.DirectoryPath, "Classic Test.cfg");
        Assert.Contains("Layer 1", File.ReadAllText(cfg));
        var picture = new Texture2D(2, 2);
        Assert.True(picture.LoadImage(File.ReadAllBytes(Path.Combine(LiveryPainter.DirectoryPath, "Classic Test", "Top-000.png"))));
        Assert.Equal(new Color32(200, 30, 30, 255), Pixel(picture, 10, 10));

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
        World.OpenStudio();
        World.Click("File");
        World.Click("Advanced: flat layers and 2D editor");
        // The craft update after the studio closes is a job: the studio can't open during it.
        Assert.True(BusyJob.Active);
        Game.Launcher(1);
        Assert.True(World.Shows("Livery Studio opens once the current job has finished."));
        Assert.False(Launcher.IsOn);
        Assert.Null(Paint3D.Instance);

        WaitForClassic();
        World.Click("Flat layers");
        World.Click("+ Layer");
        World.Click("Paint layer");
        Side("64");
        Game.Drag(At(10, 32), At(50, 32));
        Game.Launcher(1);
        Assert.Null(DrawWindow.Instance);
        for (int i = 0; i < 900 && !StudioShown; i++) Game.Frames(1);
        Assert.True(StudioShown);
        Assert.False(Painting);
        Assert.True(Opaque(Painter.FlatLayersOf(0).Last().canvas) > 0);
        World.CloseStudio();
    }
}

// Tests of the 3D studio's own work, run as a person at the editor does it: opening and closing the
// studio (job 16), the brush, eraser and lines (17), the fills, part recolour, gradient, eyedropper
// and band (18), and undo, shortcuts, menus, views, lighting, interface size, the guide, the
// shortcut list and the report (23). Paint is read where the studio hands it on: the painter's
// "3D paint" layers after File > Close studio > Keep and close. Places on the craft are found from
// the studio camera's picture, and checked against the parts of the example plane: its left wing
// is a 3 x 1.5 m box centred at (-2.1, 0, -0.2), its fuselage a 1.25 m cylinder along z.
using System;
using System.Collections.Generic;
using System.Linq;
using KSP.UI.Screens;
using LiveryStudio;
using UnityEngine;
using Xunit;

public class StudioPaintJobTests
{
    // ------------------------------------------------------------------
    // The person's side
    // ------------------------------------------------------------------

    /// <summary>The studio on the example plane, looking straight down, symmetry as asked.</summary>
    static Paint3D Studio(bool mirror = false)
    {
        var studio = World.OpenStudio();
        Game.Key("1");
        if (!mirror) World.Click("Mirror");
        return studio;
    }

    /// <summary>Types a value into the number field showing that text.</summary>
    static void TypeInto(string shown, string value)
    {
        World.Click(shown);
        for (int i = 0; i < 8; i++) Game.Key("Backspace");
        Game.Type(value);
        Game.Key("Return");
    }

    /// <summary>File > Close studio > Keep and close; then the paint the painter holds, per view.</summary>
    static Canvas[] KeepAndClose()
    {
        World.Click("File");
        World.Click("Close studio");
        World.Click("Keep and close");
        for (int i = 0; i < 60 && Paint3D.Instance != null; i++) Game.Frames(1);
        return Enumerable.Range(0, 4).Select(Canvas.Of).ToArray();
    }

    static void Shift(bool down) => Input.SetKey(KeyCode.LeftShift, down);

    static string Status => GUIRecord.Last.Where(c => c.Kind == "label" && c.Rect.y > 860 && c.Rect.x > 700 && c.Rect.x < 800)
        .Select(c => c.Text).LastOrDefault();

    // ------------------------------------------------------------------
    // Where things are
    // ------------------------------------------------------------------

    static Camera StudioCamera => Camera.allCameras.First(c => c.name == "Paint3DCamera");

    /// <summary>The craft view on the screen, at interface size 100 %.</summary>
    static Rect ViewOnScreen()
    {
        var l = StudioLayout.Make(Screen.width, Screen.height, 1f, true, true, true);
        return new Rect(l.View.x * l.Scale, l.View.y * l.Scale, l.View.w * l.Scale, l.View.h * l.Scale);
    }

    /// <summary>
    /// How far the studio's copy of the craft lies from the craft in the editor: every copied mesh
    /// sits at its original's place moved by the same amount.
    /// </summary>
    static Vector3 SceneOffset()
    {
        var copies = UnityEngine.Object.FindObjectsOfType<GameObject>().Where(g => g.name == "clone" && g.layer == 28).ToList();
        var originals = EditorLogic.fetch.ship.parts.SelectMany(p => p.FindModelComponents<MeshFilter>())
            .Where(f => f.GetComponent<MeshRenderer>() != null).ToList();
        Assert.Equal(originals.Count, copies.Count);
        Vector3 sum = Vector3.zero;
        foreach (var c in copies) sum += c.transform.position;
        foreach (var o in originals) sum -= o.transform.position;
        return sum / copies.Count;
    }

    /// <summary>The point of the editor's craft under a screen point of the studio's view.</summary>
    static bool Under(Vector2 screen, Vector3 offset, out Vector3 point)
    {
        var r = ViewOnScreen();
        var ray = StudioCamera.ViewportPointToRay(new Vector3((screen.x - r.x) / r.width, 1f - (screen.y - r.y) / r.height, 0f));
        point = default;
        if (!Physics.Raycast(ray, out RaycastHit hit, 1000f, 1 << 28)) return false;
        point = hit.point - offset;
        return true;
    }

    /// <summary>The craft points under a drag from a to b, finely spaced.</summary>
    static List<Vector3> Track(Vector2 a, Vector2 b)
    {
        var offset = SceneOffset();
        var points = new List<Vector3>();
        for (int i = 0; i <= 200; i++)
            if (Under(Vector2.Lerp(a, b, i / 200f), offset, out var p)) points.Add(p);
        return points;
    }

    static Vector2 OnScreen(Vector3 craftPoint)
    {
        var vp = StudioCamera.WorldToViewportPoint(craftPoint + SceneOffset());
        var r = ViewOnScreen();
        return new Vector2(r.x + vp.x * r.width, r.y + (1f - vp.y) * r.height);
    }

    static Color32 Red = new Color32(214, 23, 23, 255), Blue = new Color32(20, 31, 92, 255);

    /// <summary>
    /// One view's paint as the painter holds it: its "3D paint" layers laid over each other, with
    /// the frame they were made for, so a canvas pixel can be placed on the craft.
    /// </summary>
    sealed class Canvas
    {
        public Color32[] Px;
        public int W, H;
        public LiveryFrame Frame;
        public Vector2 Size;

        public static Canvas Of(int view)
        {
            var layers = LiveryPainter.Instance.PaintLayersOf(view);
            var frame = LiveryPainter.Instance.FrameOf(view);
            if (layers.Count == 0) return new Canvas { Px = new Color32[0], Frame = frame };
            var c = new Canvas { W = layers[0].canvas.width, H = layers[0].canvas.height, Frame = frame, Size = layers[0].frameSize };
            c.Px = new Color32[c.W * c.H];
            foreach (var layer in layers)
            {
                var px = layer.canvas.GetPixels32();
                for (int i = 0; i < px.Length; i++) if (px[i].a > 0) c.Px[i] = px[i];
            }
            return c;
        }

        public int Painted => Px.Count(p => p.a > 0);
        public float PerMetre => W / Size.x;

        /// <summary>Where a craft point falls on the canvas, in the frame's own metres.</summary>
        public Vector2 Metres(Vector3 p) => new Vector2(Vector3.Dot(p - Frame.centre, Frame.right), Vector3.Dot(p - Frame.centre, Frame.up));
        public Vector2 Metres(int i) => new Vector2(((i % W) + 0.5f) / W * Size.x - Size.x / 2f, ((i / W) + 0.5f) / H * Size.y - Size.y / 2f);
        public Color32 At(Vector3 p)
        {
            var m = Metres(p);
            int x = (int)((m.x / Size.x + 0.5f) * W), y = (int)((m.y / Size.y + 0.5f) * H);
            return Px.Length == 0 ? default : Px[y * W + x];
        }

        /// <summary>The painted pixels farther than reach from every point of the track.</summary>
        public int Outside(List<Vector3> track, float reach)
        {
            var near = track.Select(Metres).ToList();
            int n = 0;
            for (int i = 0; i < Px.Length; i++)
                if (Px[i].a > 0 && !near.Any(q => (q - Metres(i)).sqrMagnitude <= reach * reach)) n++;
            return n;
        }

        /// <summary>The painted pixels and all pixels within a rectangle of the frame (metres).</summary>
        public int PaintedIn(Rect metres, out int all)
        {
            int n = 0;
            all = 0;
            for (int i = 0; i < Px.Length; i++)
            {
                if (!metres.Contains(Metres(i))) continue;
                all++;
                if (Px[i].a > 0) n++;
            }
            return n;
        }
    }

    /// <summary>The left wing's top in the top view's metres, shrunk (or grown) by a margin.</summary>
    static Rect LeftWing(Canvas c, float margin)
    {
        Vector2 a = c.Metres(new Vector3(-3.6f, 0.05f, -0.95f)), b = c.Metres(new Vector3(-0.6f, 0.05f, 0.55f));
        return Rect.MinMaxRect(Mathf.Min(a.x, b.x) + margin, Mathf.Min(a.y, b.y) + margin, Mathf.Max(a.x, b.x) - margin, Mathf.Max(a.y, b.y) - margin);
    }

    /// <summary>A point on the top of a wing (x below -0.6 on the left one, above 0.6 on the right), on the screen.</summary>
    static Vector2 Wing(float x, float z) => OnScreen(new Vector3(x, 0.05f, z));

    // ------------------------------------------------------------------
    // Job 16: opening and closing the studio
    // ------------------------------------------------------------------

    [Fact]
    public void TheStudio_BuildsItsScene_HoldsTheEditor_AndAsksBeforeClosingOnUnsavedWork()
    {
        World.Editor();
        Assert.False(InputLockManager.lockStack.ContainsKey("LiveryStudio"));
        ApplicationLauncher.Instance.Buttons[0].SetFalse(true);
        World.PressLauncher();
        World.WaitForStudio();
        if (World.Shows("Close guide")) World.Click("Close guide");

        // The scene: a camera and a lamp of its own and a copy of every mesh of the craft, with
        // a canvas per view (the log names the four frames); the window is drawn every frame.
        Assert.True(InputLockManager.IsLocked(ControlTypes.All));
        Assert.False(KSP.UI.UIMasterController.Instance.uiShown);
        var objects = UnityEngine.Object.FindObjectsOfType<GameObject>();
        Assert.Single(objects, g => g.name == "Paint3DCamera");
        Assert.Single(objects, g => g.name == "Paint3DLight");
        SceneOffset();
        for (int v = 0; v < 4; v++) Assert.Contains(World.Log, l => l.StartsWith("[Paint3D] frame " + v + " centre"));
        for (int i = 0; i < 3; i++) { Game.Frames(1); Assert.True(World.Shows("Livery Studio")); }

        Game.Drag(new Vector2(600, 470), new Vector2(760, 470));
        World.Click("File");
        World.Click("Close studio");
        Assert.True(World.Shows("Close Livery Studio?"));
        foreach (var choice in new[] { "Apply to craft", "Keep and close", "Discard", "Cancel" })
            Assert.Contains(GUIRecord.Last, c => c.Text == choice && c.Rect.y > 400);
        World.Click("Cancel");
        Assert.NotNull(Paint3D.Instance);
        Assert.True(InputLockManager.IsLocked(ControlTypes.All));

        World.Click("File");
        World.Click("Close studio");
        World.Click("Discard");
        Game.Frames(6);
        Assert.Null(Paint3D.Instance);
        Assert.False(InputLockManager.lockStack.ContainsKey("LiveryStudio"));
        Assert.True(KSP.UI.UIMasterController.Instance.uiShown);
        Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<GameObject>(), g => g.layer == 28 || g.name == "Paint3DCamera");
        Assert.All(Enumerable.Range(0, 4), v => Assert.Equal(0, Canvas.Of(v).Painted));
        Assert.False(ApplicationLauncher.Instance.Buttons[0].IsOn);
    }

    [Fact]
    public void KeptWork_GoesToThePainter_AndOpensAgainStillUnsaved_AndEscapeCancelsTheQuestion()
    {
        Studio();
        Game.Drag(Wing(-3.2f, 0.3f), Wing(-1f, 0.3f));
        World.Click("File");
        World.Click("Close studio");
        Game.Key("Escape");
        Assert.False(World.Shows("Close Livery Studio?"));
        Assert.NotNull(Paint3D.Instance);
        try
        {
            var kept = KeepAndClose();
            Assert.True(kept[0].Painted > 0);
            Assert.True(World.Shows("Changes kept for this session. Apply or save to make them permanent."));

            // Opened again on the same craft, the kept paint is there to pick up with the eyedropper.
            World.OpenStudio();
            Assert.Contains(World.Log, l => l.Contains("3D paint layers read into"));
            Game.Key("1");
            Game.Key("z");
            Assert.True(World.Shows("141F5C"));
            Game.Key("i");
            Game.Click(Wing(-2.1f, 0.3f));
            Assert.True(World.Shows("D61717"));
            // The work is still unsaved, so the close button asks again.
            Game.Click(new Vector2(1583, 16));
            Assert.True(World.Shows("Close Livery Studio?"));
            World.Click("Discard");
        }
        finally { World.ForgetKeptWork(); }
    }

    // ------------------------------------------------------------------
    // Job 17: brush, eraser, lines
    // ------------------------------------------------------------------

    [Fact]
    public void ABrushStroke_PaintsAlongItsTrackAndNowhereElse_AndUndoTakesAStrokeBack()
    {
        Studio();
        Vector2 a = Wing(-3.2f, 0.3f), b = Wing(-1f, 0.3f), c = Wing(-3.2f, -0.5f), d = Wing(-1f, -0.5f);
        var first = Track(a, b);
        var second = Track(c, d);
        Game.Drag(a, b);
        Game.Drag(c, d);
        Game.Key("ctrl+z");
        Assert.Equal("Undone. Redo puts it back.", Status);
        try
        {
            var top = KeepAndClose()[0];
            float radius = 0.125f;
            Assert.Equal(0, top.Outside(first, radius + 1.5f / top.PerMetre));
            Assert.All(first, p => Assert.Equal(Red, top.At(p)));
            Assert.All(second, p => Assert.Equal(0, top.At(p).a));
            Assert.All(new[] { 1, 2, 3 }, v => Assert.Equal(0, Canvas.Of(v).Painted));
        }
        finally { World.ForgetKeptWork(); }
    }

    [Fact]
    public void BrushDabs_FollowTipHardnessOpacityAndSize()
    {
        Studio();
        var offset = SceneOffset();
        // Single clicks on the left wing, each one dab: round at 60 % hardness, then a square
        // tip, a round one at full hardness, one at half opacity, and a larger one.
        var spots = new[] { new Vector3(-3.1f, 0.05f, 0.1f), new Vector3(-2.4f, 0.05f, 0.1f), new Vector3(-1.7f, 0.05f, 0.1f),
                            new Vector3(-3.1f, 0.05f, -0.6f), new Vector3(-2.2f, 0.05f, -0.55f) };
        Game.Click(OnScreen(spots[0]));
        World.Click("Square");
        Game.Click(OnScreen(spots[1]));
        World.Click("Round");
        TypeInto("60 %", "100");
        Game.Click(OnScreen(spots[2]));
        TypeInto("100 %", "50");
        Game.Click(OnScreen(spots[3]));
        TypeInto("50 %", "100");
        Game.Key("RightBracket");
        Assert.True(World.Shows("Brush 0.30 m"));
        Game.Click(OnScreen(spots[4]));
        try
        {
            var top = KeepAndClose()[0];
            float r = 0.125f, px = 1f / top.PerMetre;
            Func<int, float, List<Color32>> dab = (k, reach) => Enumerable.Range(0, top.Px.Length)
                .Where(i => top.Px[i].a > 0 && (top.Metres(i) - top.Metres(spots[k])).magnitude <= reach).Select(i => top.Px[i]).ToList();
            var round = dab(0, 0.2f);
            var square = dab(1, 0.2f);
            var hard = dab(2, 0.2f);
            var faint = dab(3, 0.2f);
            var large = dab(4, 0.25f);
            Assert.Equal(round.Count + square.Count + hard.Count + faint.Count + large.Count, top.Painted);
            // A round dab covers the disc, a square one the square round it.
            Assert.InRange(round.Count, Mathf.PI * (r - px) * (r - px) / (px * px), Mathf.PI * (r + px) * (r + px) / (px * px));
            Assert.InRange(square.Count / (float)round.Count, 4f / Mathf.PI * 0.95f, 4f / Mathf.PI * 1.05f);
            // 60 % hardness softens the rim; full hardness leaves it solid.
            Assert.True(round.Count(p => p.a < 200) > round.Count / 5);
            Assert.True(hard.Count(p => p.a == 255) > hard.Count * 0.9f);
            Assert.Equal(128, faint.Max(p => p.a));
            Assert.InRange(large.Count / (float)hard.Count, 1.2f * 1.2f * 0.93f, 1.2f * 1.2f * 1.07f);
        }
        finally { World.ForgetKeptWork(); }
    }

    [Fact]
    public void TheEraser_TakesPaintOffAlongItsTrackOnly_AndMirrorPaintsTheOtherWingToo()
    {
        Studio(mirror: true);
        Game.Key("RightBracket");
        Game.Key("RightBracket");
        Vector2 a = Wing(-3.2f, 0.3f), b = Wing(-1f, 0.3f), e0 = Wing(-2.1f, 0.5f), e1 = Wing(-2.1f, -0.1f);
        Game.Drag(a, b);
        Game.Key("e");
        Game.Key("LeftBracket");
        Game.Key("LeftBracket");
        var erased = Track(e0, e1);
        var painted = Track(a, b);
        Game.Drag(e0, e1);
        try
        {
            var top = KeepAndClose()[0];
            // The copy: each painted pixel has its mirror image across the craft's centre line.
            int mirrored = 0;
            for (int i = 0; i < top.Px.Length; i++)
                if (top.Px[i].a > 0 && top.Px[(i / top.W) * top.W + top.W - 1 - i % top.W].a > 0) mirrored++;
            Assert.True(mirrored > top.Painted * 0.99f);
            Assert.True(top.PaintedIn(LeftWing(top, 0f), out _) * 2 > top.Painted * 0.99f);
            // The eraser's track is clear, the rest of the stroke is not.
            Assert.All(erased.Where(p => painted.Any(q => (q - p).magnitude < 0.1f)), p => Assert.Equal(0, top.At(p).a));
            Assert.All(painted.Where(p => erased.All(q => (q - p).magnitude > 0.3f)), p => Assert.Equal(Red, top.At(p)));
        }
        finally { World.ForgetKeptWork(); }
    }

    [Fact]
    public void Lines_AreStraight_Dashed_OrConnected_AndShiftClickDrawsOnFromTheLastPoint()
    {
        Studio();
        Game.Key("shift+u");
        Assert.True(World.Shows("Line"));
        // A single line, dashed: dash 3 and gap 2 brush widths.
        Vector2 a = Wing(-3.3f, -0.8f), b = Wing(-0.9f, -0.8f);
        var dashedTrack = Track(a, b);
        // The dashed button: the icon after Single / Connected on the options bar.
        Game.Click(new Vector2(758, 51));
        Assert.True(World.Shows("Dash") && World.Shows("Gap"));
        Game.Drag(a, b);
        Assert.StartsWith("Line ", Status);
        // Connected: three clicks make two segments; Escape ends it; undo takes the second back.
        Game.Click(new Vector2(758, 51));
        World.Click("Connected");
        Vector2 c0 = Wing(-3.3f, 0.35f), c1 = Wing(-1.5f, 0.35f), c2 = Wing(-1.5f, -0.45f);
        var firstSegment = Track(c0, c1);
        var secondSegment = Track(c1, c2);
        Game.Click(c0);
        Assert.Equal("Click the next point.  Esc or Enter ends the line.", Status);
        Game.Click(c1);
        Game.Click(c2);
        Game.Key("Escape");
        Assert.Equal("Line ended.", Status);
        Game.Key("ctrl+z");
        // Shift+click with the brush goes straight on from where the last stroke ended.
        Game.Key("b");
        Vector2 s0 = Wing(3.2f, 0.3f), s1 = Wing(1.2f, -0.6f);
        var straight = Track(s0, s1);
        Game.Click(s0);
        Shift(true);
        Game.Click(s1);
        Shift(false);
        try
        {
            var top = KeepAndClose()[0];
            float size = 0.25f, period = (3f + 2f) * size, dash = (3f - 1f) * size;
            float along = 0f;
            for (int i = 0; i < dashedTrack.Count; i++)
            {
                if (i > 0) along += (dashedTrack[i] - dashedTrack[i - 1]).magnitude;
                float phase = along % period;
                if (phase < dash - size) Assert.Equal(Red, top.At(dashedTrack[i]));
                else if (phase > dash + size / 2f + 0.02f && phase < period - size / 2f - 0.02f) Assert.Equal(0, top.At(dashedTrack[i]).a);
            }
            Assert.All(firstSegment, p => Assert.Equal(Red, top.At(p)));
            Assert.All(secondSegment.Where(p => firstSegment.All(q => (q - p).magnitude > 0.2f)), p => Assert.Equal(0, top.At(p).a));
            Assert.All(straight, p => Assert.Equal(Red, top.At(p)));
            Assert.Equal(0, top.Outside(dashedTrack.Concat(firstSegment).Concat(straight).ToList(), 0.125f + 1.5f / top.PerMetre));
        }
        finally { World.ForgetKeptWork(); }
    }

    // ------------------------------------------------------------------
    // Job 18: fills, part recolour, gradient, eyedropper, band
    // ------------------------------------------------------------------

    static void AssertNear(Color32 want, Color32 got, int slack = 1)
    {
        Assert.True(Math.Abs(want.r - got.r) <= slack && Math.Abs(want.g - got.g) <= slack && Math.Abs(want.b - got.b) <= slack
            && Math.Abs(want.a - got.a) <= slack, "expected " + want + ", got " + got);
    }

    static Color32 Mix(float t, byte alpha = 255)
    {
        Color c = Color.Lerp(new Color(0.84f, 0.09f, 0.09f), new Color(0.08f, 0.12f, 0.36f), t);
        return new Color32((byte)(c.r * 255f + 0.5f), (byte)(c.g * 255f + 0.5f), (byte)(c.b * 255f + 0.5f), alpha);
    }

    [Fact]
    public void AnAreaFill_FillsTheClickedWingTopUpToItsEdges_AndKeepsThePaintOnIt()
    {
        Studio();
        var stripe = Track(Wing(-3.2f, 0.3f), Wing(-1f, 0.3f));
        Game.Drag(Wing(-3.2f, 0.3f), Wing(-1f, 0.3f));
        Game.Key("z");
        Game.Key("g");
        Assert.True(World.Shows("Stop at edges"));
        Game.Click(Wing(-2f, -0.5f));
        try
        {
            var kept = KeepAndClose();
            var top = kept[0];
            // The whole top and nothing past its edges but the margin of a few pixels the studio
            // paints round every surface.
            float px = 1f / top.PerMetre;
            int inside = top.PaintedIn(LeftWing(top, 1.5f * px), out int all);
            Assert.Equal(all, inside);
            Assert.Equal(top.Painted, top.PaintedIn(LeftWing(top, -3f * px), out _));
            Assert.All(stripe, p => Assert.Equal(Red, top.At(p)));
            // The chosen colour exactly: its channels are rounded to bytes, not cut.
            Assert.Equal(Blue, top.At(new Vector3(-2f, 0.05f, -0.5f)));
            Assert.All(new[] { 1, 2, 3 }, v => Assert.Equal(0, kept[v].Painted));
        }
        finally { World.ForgetKeptWork(); }
    }

    [Fact]
    public void WithoutStopAtEdges_AFillRunsRoundTheWing_APartFillCoversThePart_AndAnAircraftFillEverything()
    {
        Studio();
        Game.Key("g");
        World.Click("Stop at edges");
        Game.Click(Wing(-2f, -0.5f));
        Game.Key("z");
        World.Click("Part");
        Game.Click(OnScreen(new Vector3(0f, 0.62f, 0f)));
        Assert.Equal("Filled the part.", Status);
        World.Click("Aircraft");
        TypeInto("100 %", "50");
        Game.Click(Wing(2f, 0f));
        Assert.Equal("Filled the aircraft.", Status);
        try
        {
            var kept = KeepAndClose();
            Color32 half = new Color32(Blue.r, Blue.g, Blue.b, 128);
            // The area fill reached the wing's underside; the aircraft fill went over it at half strength.
            foreach (var v in new[] { 0, 1 })
            {
                AssertNear(Mix(0.5f), kept[v].At(new Vector3(-2f, 0f, -0.2f)), 2);
                AssertNear(half, kept[v].At(new Vector3(2f, 0f, -0.2f)));
                AssertNear(Blue, kept[v].At(new Vector3(0f, 0f, 0f)));
            }
            foreach (var v in new[] { 2, 3 })
            {
                AssertNear(Blue, kept[v].At(new Vector3(0.62f, 0f, 0.8f)));
                AssertNear(half, kept[v].At(new Vector3(0.6f, 0f, 2.05f)));
                AssertNear(half, kept[v].At(new Vector3(0f, 1.23f, -0.9f)));
            }
        }
        finally { World.ForgetKeptWork(); }
    }

    [Fact]
    public void PartRecolour_ChangesThePartsOwnColours_AndUndoAndDiscardPutThemBack()
    {
        Studio();
        var fuselage = EditorLogic.fetch.ship.parts.First(p => p.partInfo.name == "ex-fuselage");
        var main = fuselage.Modules.OfType<KSPTextureSwitch>().First(m => m.sectionName == "Main");
        RecoloringData[] before = main.getSectionColors("Main");
        Assert.Equal(new Color(0.78f, 0.12f, 0.12f, 1f), before[1].color);
        Game.Key("g");
        World.Click("Part");
        World.Click("Part recolour");
        Game.Click(OnScreen(new Vector3(0f, 0.62f, 0f)));
        Assert.Equal("Recoloured 1 part.", Status);
        var after = main.getSectionColors("Main");
        // Both (main and second) takes the paint colour; the detail channel and the shine stay.
        Assert.Equal(new Color(0.84f, 0.09f, 0.09f, 1f), after[0].color);
        Assert.Equal(new Color(0.84f, 0.09f, 0.09f, 1f), after[1].color);
        Assert.Equal(before[2], after[2]);
        Assert.Equal(before[0].specular, after[0].specular);
        Assert.Equal(0, Canvas.Of(0).Painted);
        Game.Key("ctrl+z");
        Assert.Equal(before, main.getSectionColors("Main"));
        Game.Key("ctrl+y");
        Assert.Equal(after, main.getSectionColors("Main"));
        World.CloseStudio();
        Assert.Equal(before, main.getSectionColors("Main"));
    }

    [Fact]
    public void Gradients_RunLinearAlongAPart_OrRadialOverTheAircraft()
    {
        Studio();
        Game.Key("shift+g");
        World.Click("Radial");
        World.Click("Aircraft");
        Game.Drag(Wing(2.1f, -0.2f), Wing(2.7f, -0.2f));
        World.Click("Linear");
        World.Click("This part");
        Game.Drag(Wing(-3.3f, -0.2f), Wing(-0.9f, -0.2f));
        try
        {
            var kept = KeepAndClose();
            var top = kept[0];
            foreach (float x in new[] { -3.5f, -3.3f, -2.7f, -2.1f, -1.5f, -0.9f, -0.7f })
                AssertNear(Mix(Mathf.Clamp01((x + 3.3f) / 2.4f)), top.At(new Vector3(x, 0.05f, 0.3f)), 3);
            foreach (float d in new[] { 0f, 0.15f, 0.3f, 0.45f, 0.6f, 1f })
                AssertNear(Mix(Mathf.Clamp01(d / 0.6f)), top.At(new Vector3(2.1f + d, 0.05f, -0.2f)), 3);
            // Past the radius, the rest of the aircraft takes the end colour.
            AssertNear(Blue, top.At(new Vector3(0f, 0.62f, 0f)), 3);
            AssertNear(Blue, kept[2].At(new Vector3(0f, 1.23f, -0.9f)), 3);
        }
        finally { World.ForgetKeptWork(); }
    }

    [Fact]
    public void ABand_GoesRoundTheFuselageOrTheWholeCraft_AndTheEyedropperTakesUpAPaintedColour()
    {
        Studio();
        Game.Key("g");
        World.Click("Band");
        Assert.True(World.Shows("Fuselage"));
        Game.Drag(OnScreen(new Vector3(0f, 0.62f, 0.6f)), OnScreen(new Vector3(0f, 0.62f, 0.9f)));
        Game.Key("z");
        World.Click("Whole craft");
        Game.Drag(OnScreen(new Vector3(0f, 0.62f, -0.6f)), OnScreen(new Vector3(0f, 0.62f, -0.3f)));
        Assert.Equal("Band applied.", Status);
        Game.Key("b");
        Game.Key("z");
        Game.Drag(Wing(2.5f, 0.3f), Wing(1.5f, 0.3f));
        Game.Key("z");
        Assert.True(World.Shows("141F5C"));
        Game.Key("i");
        Game.Click(Wing(2f, 0.3f));
        Assert.True(World.Shows("D61717"));
        Assert.Equal("Picked #D61717 with the plain material.", Status);
        Game.Click(Wing(-2f, -0.8f));
        Assert.Equal("There is no paint here to pick up.", Status);
        try
        {
            var kept = KeepAndClose();
            foreach (var v in new[] { 0, 1 })
            {
                var c = kept[v];
                // Round the fuselage only, between its two ends along the craft.
                AssertNear(Red, c.At(new Vector3(0f, 0f, 0.75f)));
                Assert.Equal(0, c.At(new Vector3(0f, 0f, 0.45f)).a);
                Assert.Equal(0, c.At(new Vector3(0f, 0f, 1.05f)).a);
                Assert.Equal(0, c.At(new Vector3(-0.9f, 0f, 0.5f)).a);
                // The second band crosses the wings too.
                AssertNear(Blue, c.At(new Vector3(0f, 0f, -0.45f)));
                AssertNear(Blue, c.At(new Vector3(-2f, 0f, -0.45f)));
                AssertNear(Blue, c.At(new Vector3(3f, 0f, -0.45f)));
                Assert.Equal(0, c.At(new Vector3(-2f, 0f, -0.15f)).a);
            }
            foreach (var v in new[] { 2, 3 })
                AssertNear(Red, kept[v].At(new Vector3(0.62f, 0f, 0.75f)));
        }
        finally { World.ForgetKeptWork(); }
    }

    // ------------------------------------------------------------------
    // Job 23: undo, shortcuts, menus, views, lighting, interface size, guide, list, report
    // ------------------------------------------------------------------

    /// <summary>The options bar's caption: the name of the tool in hand.</summary>
    static string Caption => GUIRecord.Last.Last(c => c.Kind == "label" && c.Rect.x < 20 && c.Rect.y > 30 && c.Rect.y < 60).Text;

    static Vector3 Looking => StudioCamera.transform.forward;

    static void AssertDirection(Vector3 want, Vector3 got) => Assert.True(Vector3.Angle(want, got) < 6f, "looking " + got + ", not " + want);

    [Fact]
    public void Shortcuts_SwitchToolsAndViews_AndTheHelpMenuShowsTheGuideTheShortcutListAndTheReport()
    {
        World.OpenStudio();
        var tools = new[] { ("v", "Move"), ("e", "Eraser"), ("g", "Fill"), ("i", "Eyedropper"), ("u", "Shape"), ("shift+u", "Line"),
                            ("t", "Text"), ("p", "Image"), ("shift+p", "Stamp"), ("k", "Mask"), ("l", "Free-form"), ("b", "Brush") };
        foreach (var (key, caption) in tools)
        {
            Game.Key(key);
            Assert.Equal(caption, Caption);
        }
        Game.Key("shift+g");
        Assert.True(Caption == "Fill" && World.Shows("Linear") && World.Shows("Radial"));
        Game.Key("b");
        Game.Key("RightBracket");
        Assert.True(World.Shows("Brush 0.30 m"));
        Game.Key("LeftBracket");
        Assert.True(World.Shows("Brush 0.25 m"));
        Game.Key("z");
        Assert.True(World.Shows("141F5C"));
        Game.Key("x");
        Assert.True(World.Shows("Off"));
        Game.Key("x");
        Assert.True(World.Shows("Mirror"));

        Game.Key("1");
        AssertDirection(Vector3.down, Looking);
        Game.Key("2");
        AssertDirection(Vector3.right, Looking);
        Game.Key("3");
        AssertDirection(Vector3.left, Looking);
        Game.Key("5");
        AssertDirection(Vector3.up, Looking);
        Game.Key("4");
        Assert.True(Looking.y < -0.2f && Looking.x > 0.2f && Looking.z > 0.2f);

        // The shortcut list names every binding; Escape closes it.
        Game.Key("F1");
        Assert.True(World.Shows("Keyboard shortcuts"));
        foreach (var b in Shortcuts.All) Assert.True(World.Shows(b.Label), b.Label);
        Game.Key("Escape");
        Assert.False(World.Shows("Keyboard shortcuts"));
        Game.Key("ctrl+shift+s");
        Assert.True(World.Shows("Save livery as"));
        Game.Key("Escape");
        Game.Key("ctrl+o");
        Assert.True(World.Shows("Livery explorer"));
        Game.Key("Escape");
        Assert.False(World.Shows("Livery explorer"));

        World.Click("Help");
        World.Click("Getting started guide");
        Assert.True(World.Shows("Page 1 of 5"));
        for (int page = 2; page <= 5; page++) { World.Click("Next"); Assert.True(World.Shows("Page " + page + " of 5")); }
        World.Click("Back");
        Assert.True(World.Shows("Page 4 of 5"));
        World.Click("Close guide");
        Assert.False(World.Shows("Page 4 of 5"));
        World.Click("Help");
        World.Click("Keyboard shortcuts");
        Assert.True(World.Shows("Keyboard shortcuts") && World.Shows("Shortcut list"));
        World.Click("Close");
        World.Log.Clear();
        World.Click("Help");
        World.Click("Write diagnostic report to KSP.log");
        Assert.Contains(World.Log, l => l.StartsWith("[Studio] report: screen 1600x900") && l.Contains("tool Brush size 0.25 mirror True") && l.Contains("parts 6"));
        World.CloseStudio();
    }

    [Fact]
    public void UndoAndRedo_WorkFromKeysButtonsAndTheEditMenu_AndANewStrokeDropsWhatCouldBeRedone()
    {
        Studio();
        Vector2[] at = { Wing(-3.2f, 0.3f), Wing(-1f, 0.3f), Wing(-3.2f, -0.5f), Wing(-1f, -0.5f), Wing(1f, 0f), Wing(3f, 0f) };
        var first = Track(at[0], at[1]);
        var second = Track(at[2], at[3]);
        var third = Track(at[4], at[5]);
        Game.Drag(at[0], at[1]);
        Game.Drag(at[2], at[3]);
        Game.Key("ctrl+z");
        Game.Key("ctrl+shift+z");
        Assert.Equal("Redone.", Status);
        World.Click("Undo");
        World.Click("Edit");
        World.Click("Undo");
        Game.Key("ctrl+z");
        Assert.Equal("Nothing to undo.", Status);
        World.Click("Redo");
        Game.Drag(at[4], at[5]);
        Game.Key("ctrl+y");
        Assert.Equal("Nothing to redo.", Status);
        World.Click("Edit");
        World.Click("Undo");
        World.Click("Edit");
        World.Click("Redo");
        try
        {
            var top = KeepAndClose()[0];
            Assert.All(first.Concat(third), p => Assert.Equal(Red, top.At(p)));
            Assert.All(second, p => Assert.Equal(0, top.At(p).a));
        }
        finally { World.ForgetKeptWork(); }
    }

    [Fact]
    public void TheViewButtons_Orbit_Pan_Zoom_AndFraming_MoveTheCameraAndPaintNothing()
    {
        World.OpenStudio();
        foreach (var (button, item, look) in new[] { ("Top", "Top", Vector3.down), ("Left", "Left side", Vector3.right),
                                                     ("Right", "Right side", Vector3.left), ("Under", "Under", Vector3.up) })
        {
            World.Click("4");
            World.Click(button);
            AssertDirection(look, Looking);
            World.Click("3/4");
            World.Click("View");
            World.Click(item);
            AssertDirection(look, Looking);
        }
        World.Click("3/4");
        Vector3 before = Looking;
        Game.Drag(new Vector2(600, 470), new Vector2(700, 470), 1);
        Assert.InRange(Vector3.Angle(before, Looking), 30f, 50f);
        Assert.Equal(before.y, Looking.y, 3);
        // The craft's middle, where the camera aims, follows a middle-button drag.
        var parts = EditorLogic.fetch.ship.parts.SelectMany(p => p.FindModelComponents<MeshRenderer>()).Select(m => m.bounds).ToList();
        Bounds all = parts[0];
        foreach (var b in parts) all.Encapsulate(b);
        Vector2 seen = OnScreen(all.center);
        Game.Drag(new Vector2(600, 470), new Vector2(650, 440), 2);
        Assert.True((OnScreen(all.center) - seen - new Vector2(50, -30)).magnitude < 3f, "panned from " + seen + " to " + OnScreen(all.center));
        float far = (StudioCamera.transform.position - SceneOffset()).magnitude;
        Game.Wheel(new Vector2(600, 470), 1);
        Assert.True((StudioCamera.transform.position - SceneOffset()).magnitude > far);

        // F frames the whole aircraft from where the camera looks.
        Game.Key("f");
        var r = ViewOnScreen();
        foreach (var b in parts)
            for (int corner = 0; corner < 8; corner++)
            {
                var p = OnScreen(b.center + Vector3.Scale(b.extents, new Vector3(corner & 1, (corner >> 1) & 1, (corner >> 2) & 1) * 2f - Vector3.one));
                Assert.True(r.Contains(p), b + " outside the view at " + p);
            }
        // Looking round changes nothing: the studio closes without asking.
        World.Click("File");
        World.Click("Close studio");
        Assert.False(World.Shows("Close Livery Studio?"));
    }

    [Fact]
    public void InterfaceSize_AndLighting_ComeFromKeysWheelAndViewMenu_AndStayForTheNextOpening()
    {
        World.OpenStudio();
        try
        {
            float height = GUIRecord.Last.Last(c => c.Text == "File").Rect.height;
            Game.Key("ctrl+Equals");
            Assert.Equal("Interface size 110 %.", Status);
            Assert.Equal(height * 1.1f, GUIRecord.Last.Last(c => c.Text == "File").Rect.height, 1);
            Game.Key("ctrl+Minus");
            Game.Key("ctrl+Minus");
            Assert.Equal("Interface size 90 %.", Status);
            Input.SetKey(KeyCode.LeftControl, true);
            Game.Wheel(new Vector2(600, 470), -1);
            Input.SetKey(KeyCode.LeftControl, false);
            Assert.Equal("Interface size 100 %.", Status);
            Game.Key("ctrl+KeypadPlus");
            Assert.Equal("Interface size 110 %.", Status);
            Game.Key("ctrl+0");
            Assert.Equal("Interface size 100 %.", Status);
            World.Click("View");
            World.Click("100 %");
            for (int i = 0; i < 6; i++) Game.Key("Backspace");
            Game.Type("120");
            Game.Key("Return");
            Game.Frames(2);
            Assert.Equal("Interface size 120 %.", Status);
            Game.Key("Escape");

            // Flat lighting shines along the view; soft lighting from above and to the side.
            var lamp = UnityEngine.Object.FindObjectsOfType<Light>().Single(l => l.name == "Paint3DLight");
            Assert.True(Quaternion.Angle(lamp.transform.rotation, StudioCamera.transform.rotation) < 0.5f);
            World.Click("View");
            World.Click("Soft lighting (material preview)");
            Game.Frames(1);
            Assert.True(Quaternion.Angle(lamp.transform.rotation, StudioCamera.transform.rotation) > 20f);

            World.CloseStudio();
            World.OpenStudio();
            Assert.Equal(height * 1.2f, GUIRecord.Last.Last(c => c.Text == "File").Rect.height, 1);
            lamp = UnityEngine.Object.FindObjectsOfType<Light>().Single(l => l.name == "Paint3DLight");
            Assert.True(Quaternion.Angle(lamp.transform.rotation, StudioCamera.transform.rotation) > 20f);
        }
        finally
        {
            Game.Key("ctrl+0");
            World.Click("View");
            World.Click("Flat lighting (true paint colours)");
            World.CloseStudio();
        }
    }
}

// Tests of putting paint on the craft: the paint check, Apply to craft and Undo apply, and the
// paint module building and drawing the pieces an apply made. Each starts from the editor and
// paints with the studio or the flat-layer window as a person does.
using System;
using System.IO;
using System.Linq;
using LiveryStudio;
using UnityEngine;
using Xunit;

public class ApplyJobTests : IDisposable
{
    static string PluginData => Path.Combine(Game.Root, "GameData", "LiveryStudio", "PluginData");
    static string Library => Path.Combine(PluginData, "Liveries");

    readonly string[] libraryBefore, craftsBefore;

    public ApplyJobTests()
    {
        World.Start();
        libraryBefore = Directory.GetFileSystemEntries(Library);
        craftsBefore = Directory.GetFiles(Path.GetDirectoryName(Game.CraftPath(Game.SampleCraft)));
    }

    /// <summary>The tests that follow find the painter with a new, empty livery, and the library and the
    /// crafts as they were.</summary>
    public void Dispose()
    {
        World.CloseStudio();
        LiveryPainter.Instance?.NewLivery();
        foreach (var entry in Directory.GetFileSystemEntries(Library).Except(libraryBefore))
            if (Directory.Exists(entry)) Directory.Delete(entry, true); else File.Delete(entry);
        foreach (var craft in Directory.GetFiles(Path.GetDirectoryName(Game.CraftPath(Game.SampleCraft))).Except(craftsBefore))
            File.Delete(craft);
    }

    /// <summary>Runs frames until the condition holds, failing after a few thousand.</summary>
    static void Until(Func<bool> done, string what, int frames = 4000)
    {
        for (int i = 0; i < frames && !done(); i++) Game.Frames(1);
        Assert.True(done(), "waited for " + what + "; the log:\n" + string.Join("\n", World.Log.TakeLast(30))
            + "\non the screen:\n" + string.Join("\n", GUIRecord.Last.Where(c => c.Kind != "texture").Select(c => c.ToString())));
    }

    static ConfigNode[] Pieces(ConfigNode craft) => craft.GetNodes("PART").SelectMany(p => p.GetNodes("MODULE"))
        .Where(m => m.GetValue("name") == "ModuleLiveryMaster").SelectMany(m => m.GetNodes("PIECE")).ToArray();

    /// <summary>The studio on the craft with a new, empty livery.</summary>
    static Paint3D FreshStudio(string craft = Game.SampleCraft)
    {
        World.Editor(craft);
        LiveryPainter.Instance.NewLivery();
        return World.OpenStudio(craft);
    }

    /// <summary>A brush stroke across the middle of the default view.</summary>
    static void Stroke() => Game.Drag(new Vector2(600, 450), new Vector2(720, 460));

    [Fact]
    public void ApplyFromTheCloseDialog_PutsPiecesOnTheParts_AndUndoApplyGivesTheOldCraftBack()
    {
        FreshStudio();
        var plain = EditorLogic.fetch.ship.SaveShip();
        Stroke();
        World.Click("File");
        World.Click("Close studio");
        Assert.True(World.Shows("Close Livery Studio?"));
        World.Click("Apply to craft");
        Until(() => Paint3D.Instance == null && !BusyJob.Active && World.Log.Any(l => l.StartsWith("[LiveryMaster] built")), "the apply");

        // The craft before and after, as files.
        var before = ConfigNode.Load(Path.Combine(PluginData, "before-livery.craft"));
        Assert.Empty(Pieces(before));
        Assert.Equal(plain.GetNodes("PART").Select(p => p.GetValue("part")), before.GetNodes("PART").Select(p => p.GetValue("part")));
        var applied = ConfigNode.Load(Path.Combine(PluginData, "applied-livery.craft"));
        var pieces = Pieces(applied);
        Assert.NotEmpty(pieces);
        var names = applied.GetNodes("PART").Select(p => p.GetValue("part")).ToList();
        Assert.Equal(names, before.GetNodes("PART").Select(p => p.GetValue("part")));
        foreach (var piece in pieces)
        {
            Assert.Contains(piece.GetValue("parent"), names);
            Assert.Equal("Top", piece.GetValue("layer"));
            var picture = new Texture2D(2, 2);
            Assert.True(picture.LoadImage(PaintKit.Decode(piece.GetValue("data"))));
            Assert.Contains(picture.GetPixels32(), c => c.a > 127);
        }
        // The stroke across the middle of the view lies on the fuselage.
        Assert.Contains(pieces, p => p.GetValue("parent").StartsWith("ex-fuselage_"));
        // The pieces name the livery, saved in the library with its layer.
        string preset = pieces[0].GetValue("preset");
        Assert.All(pieces, p => Assert.Equal(preset, p.GetValue("preset")));
        var saved = ConfigNode.Load(Path.Combine(Library, preset + ".cfg")).GetNode("LIVERY_PRESET").GetNodes("LAYER").Single();
        Assert.Equal("Top", saved.GetValue("view"));
        Assert.True(File.Exists(Path.Combine(Library, saved.GetValue("png"))));

        // The editor holds the painted craft, and says so.
        Assert.Equal(pieces.Length, Pieces(EditorLogic.fetch.ship.SaveShip()).Length);
        Assert.Contains(GUIRecord.Last, c => c.Text == "Applied " + pieces.Length + " paint pieces. Save the craft to keep it.");

        // Undo apply, from the flat-layer window's footer: the studio opened on the painted craft.
        World.PressLauncher();
        Until(() => Paint3D.Instance != null && Paint3D.Instance.Visible && !BusyJob.Active, "the studio");
        Game.Frames(2);
        if (World.Shows("Close guide")) World.Click("Close guide");
        Assert.Equal(pieces.Length, Pieces(EditorLogic.fetch.ship.SaveShip()).Length);
        World.Click("File");
        World.Click("Advanced: flat layers and 2D editor");
        Until(() => !BusyJob.Active && World.Shows("Undo apply"), "the flat-layer window");
        World.Click("Undo apply");
        Game.Frames(3);
        Assert.Empty(Pieces(EditorLogic.fetch.ship.SaveShip()));
        Assert.Equal(names, EditorLogic.fetch.ship.SaveShip().GetNodes("PART").Select(p => p.GetValue("part")));
        World.Click("Close");
    }

    [Fact]
    public void ThePaintModule_BuildsThePiecesOfALoadedCraft_BatchesSolidOnes_AndDrawsThemForEachCameraThatSeesThem()
    {
        // The painted sample craft (a top piece on the fuselage, one on a wing) with a second,
        // bottom piece on the fuselage: loaded as Apply loads the painted craft.
        World.Start();
        var craft = ConfigNode.Load(Game.CraftPath("Painted Plane"));
        var master = craft.GetNodes("PART")[0].GetNodes("MODULE").Single(m => m.GetValue("name") == "ModuleLiveryMaster");
        var under = master.GetNodes("PIECE").Single(p => p.GetValue("parent").StartsWith("ex-fuselage_")).CreateCopy();
        under.SetValue("pos", "0,0,0.7");
        under.SetValue("rot", "0,1,0,0");
        under.SetValue("layer", "Bottom");
        under.SetValue("data", master.GetNodes("PIECE").Single(p => p.GetValue("parent").StartsWith("ex-wing_")).GetValue("data"));
        master.AddNode(under);
        craft.Save(Game.CraftPath("Two Sided Plane"));
        World.Editor("Two Sided Plane");
        Until(() => World.Log.Any(l => l.StartsWith("[LiveryMaster] built")), "the paint");
        string built = World.Log.Single(l => l.StartsWith("[LiveryMaster] built"));
        Assert.StartsWith("[LiveryMaster] built 3, kept 0, unresolved 0 of 3; draws ", built);
        int draws = int.Parse(built.Split("; draws ")[1].Split(';')[0]);

        // Each draw is for the editor's camera and lies on a part of the craft; the fuselage's two
        // pieces share one material holding both pictures.
        var parts = EditorLogic.fetch.ship.parts;
        var main = UnityEngine.Object.FindObjectsOfType<Camera>().Single(c => c.name == "Main Camera");
        Game.Frames(1);
        var drawn = Graphics.Drawn.Where(d => d.Camera == main).ToList();
        Assert.Equal(draws, drawn.Count);
        Assert.Contains(drawn, d => d.Material.shader.name == "LiveryStudio/Cutout4" && d.Material.GetTexture("_Tex0") != d.Material.GetTexture("_Tex1"));
        var surfaces = parts.SelectMany(p => p.FindModelComponents<Renderer>()).Select(r => r.bounds).ToList();
        foreach (var d in drawn)
            foreach (var v in d.Mesh.vertices)
            {
                var world = d.Matrix.MultiplyPoint3x4(v);
                Assert.Contains(surfaces, b => { b.Expand(0.05f); return b.Contains(world); });
            }
        // In the fuselage's combined mesh, each picture's slot covers one side: one above the
        // axis, the other below.
        var fuselage = drawn.First(d => d.Material.shader.name == "LiveryStudio/Cutout4" && d.Material.GetTexture("_Tex0") != d.Material.GetTexture("_Tex1"));
        var heights = fuselage.Mesh.vertices.Select(v => fuselage.Matrix.MultiplyPoint3x4(v).y).ToArray();
        var slots = fuselage.Mesh.uv2.Select(uv => Mathf.RoundToInt(uv.y)).ToArray();
        var sides = Enumerable.Range(0, 2).Select(slot => Enumerable.Range(0, heights.Length).Where(i => slots[i] == slot).Select(i => heights[i]).ToList()).ToList();
        Assert.All(sides, side => Assert.NotEmpty(side));
        Assert.True(sides[0].Max() < 0.01f && sides[1].Min() > -0.01f || sides[1].Max() < 0.01f && sides[0].Min() > -0.01f);

        // Another camera looking at the craft draws the same; one looking away, or one that leaves
        // out the default layer, draws nothing.
        var other = new GameObject("Second camera").AddComponent<Camera>();
        other.transform.position = new Vector3(0, 20, 0);
        other.transform.rotation = Quaternion.LookRotation(Vector3.down, Vector3.forward);
        var away = new GameObject("Looking away").AddComponent<Camera>();
        away.transform.position = new Vector3(0, 20, 0);
        away.transform.rotation = Quaternion.LookRotation(Vector3.up, Vector3.forward);
        var masked = new GameObject("UI camera").AddComponent<Camera>();
        masked.cullingMask = 1 << 5;
        Game.Frames(1);
        Assert.Equal(draws, Graphics.Drawn.Count(d => d.Camera == other));
        Assert.DoesNotContain(Graphics.Drawn, d => d.Camera == away || d.Camera == masked);
        UnityEngine.Object.Destroy(other.gameObject);
        UnityEngine.Object.Destroy(away.gameObject);
        UnityEngine.Object.Destroy(masked.gameObject);
        Game.Frames(1);
    }

    /// <summary>In the flat-layer window, a new layer on the view's tab filled all over in the 2D paint window.</summary>
    static void FilledFlatLayer(string view)
    {
        World.Click("Flat layers");
        World.Click(view);
        World.Click("+ Layer");
        World.Click("Paint layer");
        World.Click("Fill");
        var canvas = GUIRecord.Last.Single(c => c.Kind == "window" && c.Text.StartsWith("Paint layer")).Rect;
        Game.Click(new Vector2(canvas.x + 300, canvas.y + 300));
        Game.Click(GUIRecord.Last.Last(c => c.Text == "Close").Rect.center);
    }

    static void OpenFlatLayers()
    {
        World.Click("File");
        World.Click("Advanced: flat layers and 2D editor");
        Until(() => !BusyJob.Active && World.Shows("Flat layers"), "the flat-layer window");
    }

    static void BackToStudio()
    {
        World.Click("Paint");
        World.Click("Back to Livery Studio");
        Until(() => Paint3D.Instance != null && Paint3D.Instance.Visible && !BusyJob.Active, "the studio");
        Game.Frames(2);
    }

    static void CheckPaint()
    {
        World.Click("Check paint");
        Until(() => !BusyJob.Active && World.Log.Any(l => l.StartsWith("[Studio] check: ")), "the paint check");
        Game.Frames(2);
    }

    static string[] Rows() => GUIRecord.Last.Select(c => c.Text).Where(t => t.Length > 3 && char.IsDigit(t[0]) && t.Substring(1, 3) == ".  ").ToArray();

    [Fact]
    public void PaintCheck_ListsWherePaintWouldBeLost_WithReasons_MarksOnTheCraft_AndTheCraftSize()
    {
        // A top-view flat layer filled all over: most of it misses the craft, and along the
        // fuselage's flanks it lands on surfaces facing the side views.
        FreshStudio();
        OpenFlatLayers();
        FilledFlatLayer("Top");
        BackToStudio();
        CheckPaint();
        Assert.Contains(GUIRecord.Last, c => c.Text.EndsWith("m² of your paint will not reach the craft (3 spots)."));
        Assert.Contains(GUIRecord.Last, c => c.Text == "Painted craft: about 0.02 MB (warns over 25.00 MB)");
        World.Click("Show spots");
        var rows = Rows();
        Assert.Equal(3, rows.Length);
        Assert.StartsWith("1.  Top: misses the craft  (", rows[0]);
        Assert.StartsWith("2.  Top: lands on another side  (0.1", rows[1]);
        Assert.StartsWith("3.  Top: lands on another side  (0.1", rows[2]);
        // Marks on the craft, and numbered tags for the spots facing the camera.
        Assert.True(GUIRecord.Last.Count(c => c.Kind == "texture" && c.Rect.width <= 6) > 100);
        Assert.Contains(GUIRecord.Last, c => c.Kind == "label" && c.Text == "1");
        World.Click(rows[0]);
        Assert.True(World.Shows(PaintLoss.Explain(LossReason.OffCraft, null, "")));
        World.Click(rows[1]);
        Assert.Contains(GUIRecord.Last, c => c.Text.StartsWith("Here the craft's surface faces the Left view") || c.Text.StartsWith("Here the craft's surface faces the Right view"));
    }

    [Fact]
    public void PaintCheck_ArtInFrontOfPartsTheLiveryLeavesBare_IsBlocked_GroupedByPart_AndListedLast()
    {
        // A livery for the wings alone: one opaque top-view picture over the whole craft.
        FreshStudio();
        string library = Library;
        Directory.CreateDirectory(Path.Combine(library, "Wings only"));
        var picture = new Texture2D(64, 46);
        picture.SetPixels32(Enumerable.Repeat(new Color32(30, 60, 220, 255), 64 * 46).ToArray());
        File.WriteAllBytes(Path.Combine(library, "Wings only", "top.png"), picture.EncodeToPNG());
        var preset = new ConfigNode("LIVERY_PRESET");
        preset.AddValue("craft", "Example Plane");
        preset.AddValue("version", 2);
        preset.AddValue("title", "Wings only");
        var layer = preset.AddNode("LAYER");
        layer.AddValue("view", "Top");
        layer.AddValue("name", "Blue");
        layer.AddValue("png", "Wings only/top.png");
        preset.AddNode("TARGET").AddValue("part", "ex-fuselage");
        var file = new ConfigNode();
        file.AddNode(preset);
        file.Save(Path.Combine(library, "Wings only.cfg"));

        OpenFlatLayers();
        World.Click("Paint");
        World.Click("Start from a ready-made livery");
        // The list scrolls when the library holds many liveries.
        var list = Game.Find("Start from a ready-made livery");
        for (int i = 0; i < 20 && !World.Shows("Wings only"); i++) Game.Wheel(list + new Vector2(0, 60), 3);
        World.Click("Wings only");
        Until(() => !BusyJob.Active, "the livery");
        BackToStudio();
        CheckPaint();
        World.Click("Show spots");
        // The two wings are one group, summed; the parts in the way come after the other spots,
        // largest first, and get no number on the craft.
        var rows = Rows();
        Assert.Equal(6, rows.Length);
        Assert.StartsWith("1.  Top: misses the craft", rows[0]);
        Assert.Equal("4.  Example wing: not painted  (8.9 m²)", rows[3]);
        Assert.Equal("5.  Example cockpit: not painted  (1.2 m²)", rows[4]);
        Assert.Equal("6.  Example jet engine: not painted  (1.0 m²)", rows[5]);
        Assert.Contains(GUIRecord.Last, c => c.Kind == "label" && c.Text == "1");
        Assert.DoesNotContain(GUIRecord.Last, c => c.Kind == "label" && (c.Text == "4" || c.Text == "5" || c.Text == "6"));
        World.Click(rows[3]);
        Assert.True(World.Shows("Example wing stands in front of this art but is not painted by this livery, so the art is lost there. Let the livery paint that part, or move the art."));
    }

    /// <summary>The notice the painter shows over the editor, if any.</summary>
    static string Notice() => GUIRecord.Last.Where(c => c.Kind == "box").Select(c => c.Text).FirstOrDefault();

    /// <summary>A copy of a sample craft with one line changed, saved beside it.</summary>
    static string Changed(string craft, string from, string to, string name)
    {
        World.Start();
        string text = File.ReadAllText(Game.CraftPath(craft));
        Assert.Contains(from, text);
        string path = Game.CraftPath(name);
        File.WriteAllText(path, text.Replace(from, to));
        return path;
    }

    [Fact]
    public void Apply_RefusesPaintItCannotKeep_UnlessTheStudioWasToldToReplaceIt()
    {
        // Paint saved by a newer version: the studio says it can't apply, the flat-layer window's
        // Apply fails with the same words, and the craft keeps its paint.
        World.OpenStudio(Changed("Painted Plane", "paintFormat = 1", "paintFormat = 2", "Newer Paint Plane"));
        World.Click("Apply to craft");
        Assert.True(World.Shows("Can't apply to this craft"));
        World.Click("OK");
        OpenFlatLayers();
        World.Click("Apply to this craft");
        Until(() => !BusyJob.Active && Notice() != null, "the apply");
        Assert.Equal("Apply failed: This craft's paint was saved by a newer Livery Studio. Update the mod to see it; it is kept as it is.", Notice());
        Assert.Equal("2", EditorLogic.fetch.ship.SaveShip().GetNodes("PART")[0].GetNodes("MODULE").Single(m => m.GetValue("name") == "ModuleLiveryMaster").GetValue("paintFormat"));
        World.Click("Close");

        // Paint from a livery that isn't in the library: the flat-layer window refuses, the studio
        // asks, and replacing puts on only what the studio shows (here nothing).
        World.OpenStudio("Painted Plane");
        if (World.Shows("OK")) World.Click("OK");
        World.Click("File");
        World.Click("Advanced: flat layers and 2D editor");
        Until(() => !BusyJob.Active && World.Shows("Apply to this craft"), "the flat-layer window");
        World.Click("Apply to this craft");
        Until(() => !BusyJob.Active && Notice() != null && Notice().StartsWith("Apply"), "the apply");
        Assert.StartsWith("Apply failed: This craft's livery \"Example livery\" isn't in the Liveries folder", Notice());
        Assert.Equal(2, Pieces(EditorLogic.fetch.ship.SaveShip()).Length);
        BackToStudio();
        if (World.Shows("OK")) World.Click("OK");
        World.Click("Apply to craft");
        Assert.True(World.Shows("Replace this aircraft's paint?"));
        World.Click("Replace the paint");
        Until(() => Paint3D.Instance == null && !BusyJob.Active && Notice() != null && Notice().StartsWith("Applied"), "the apply");
        Assert.Empty(Pieces(EditorLogic.fetch.ship.SaveShip()));
    }

    [Fact]
    public void ApplyingASavedLivery_UsesItsFileAsItIs_AndCancellingLeavesTheCraftUnchanged()
    {
        FreshStudio();
        Stroke();
        Game.Key("ctrl+s");
        Until(() => !BusyJob.Active && World.Log.Any(l => l.StartsWith("[Studio] Saving the livery")), "the save");
        string file = Directory.GetFiles(Library, "*.cfg").Except(libraryBefore).Single();
        var saved = File.GetLastWriteTimeUtc(file);
        World.Click("Apply to craft");
        Until(() => Paint3D.Instance == null && World.Shows("Applying the livery") && World.Shows("Cancel"), "the apply's progress");
        World.Click("Cancel");
        Until(() => !BusyJob.Active, "the cancel");
        Game.Frames(2);
        Assert.Equal("Apply cancelled. The craft is unchanged.", Notice());
        Assert.Empty(Pieces(EditorLogic.fetch.ship.SaveShip()));
        Assert.DoesNotContain(World.Log, l => l.StartsWith("[ShipConstruction] loaded"));
        Assert.Equal(saved, File.GetLastWriteTimeUtc(file));
        Assert.Single(World.Log, l => l.StartsWith("[Studio] Saving the livery"));
    }

    [Fact]
    public void ALargePaintedCraft_IsWarnedOf_AndTheWarningCanUndoTheApply()
    {
        // A craft of over 8 MB, checked against the multiplayer limit.
        string big = Changed(Game.SampleCraft, "description = A small jet with a texture-switch fuselage and no paint.",
            "description = " + new string('x', 8400000), "Big Plane");
        FreshStudio(big);
        World.Click("Craft");
        World.Click("Check size for LunaMultiplayer when applying");
        try
        {
            // A stroke in the studio and a flat layer over the whole top view, applied from the
            // flat-layer window's footer: the notice says how much paint missed the craft.
            Stroke();
            // The paint check measures it against that limit too.
            CheckPaint();
            Assert.Contains(GUIRecord.Last, c => c.Text.StartsWith("Painted craft: about 8.") && c.Text.EndsWith(" of LMP's 10.24 MB"));
            Assert.Contains(GUIRecord.Last, c => c.Text.StartsWith("LunaMultiplayer would send about 8.") && c.Text.EndsWith("It is close: flight data could push it over."));
            OpenFlatLayers();
            FilledFlatLayer("Top");
            World.Click("Apply to this craft");
            Until(() => !BusyJob.Active && World.Shows("Large painted craft"), "the size warning");
            Assert.Contains(GUIRecord.Last, c => c.Text.StartsWith("LunaMultiplayer would send about 8.5"));
            Assert.Matches(@"^Applied \d+ paint pieces\. 24\.\d\d m² of your paint did not reach the craft: open Livery Studio and press Check paint\. Save the craft to keep it\.$", Notice());
            Assert.NotEmpty(Pieces(EditorLogic.fetch.ship.SaveShip()));
            World.Click("Undo apply");
            Game.Frames(2);
            Assert.False(World.Shows("Large painted craft"));
            Assert.Empty(Pieces(EditorLogic.fetch.ship.SaveShip()));
            Assert.EndsWith("before-livery.craft", World.Log.Last(l => l.StartsWith("[ShipConstruction] loaded")));
        }
        finally
        {
            World.OpenStudio(big);
            World.Click("Craft");
            World.Click("Check size for LunaMultiplayer when applying");
        }
    }
}

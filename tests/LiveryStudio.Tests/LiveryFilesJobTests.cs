// Tests of the livery files (saving, saving as, opening, fitting to another aircraft, the library and
// the old folder moved into it), the autosave and its recovery, and the parts' base colours stored in
// a livery, run as a person uses them: the studio's menus, keys and dialogs, and the classic window.
// Each test starts in a freshly entered editor, so the painter holds nothing from other tests, and
// removes the liveries, crafts and autosaves it made.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LiveryStudio;
using UnityEngine;
using Xunit;

public class LiveryFilesJobTests
{
    static string Library => LiveryPainter.DirectoryPath;
    static string PluginData => Path.Combine(KSPUtil.ApplicationRootPath, "GameData/LiveryStudio/PluginData");

    /// <summary>Each test here starts from an empty library, whatever earlier tests saved in it.</summary>
    public LiveryFilesJobTests()
    {
        World.Start();
        if (!Directory.Exists(Library)) return;
        foreach (var file in Directory.GetFiles(Library)) File.Delete(file);
        foreach (var folder in Directory.GetDirectories(Library)) Directory.Delete(folder, true);
    }

    // ---------------------------------------------------------------- livery files --

    [Fact]
    public void ASavedLivery_IsItsFileFolderPicturesAndThumb_AndOpensAgainWithItsPaint()
    {
        Fresh();
        try
        {
            World.OpenStudio();
            Paint();
            SaveAs("VF Red stripe");
            var preset = Preset("VF Red stripe");
            Assert.Equal("VF Red stripe", preset.GetValue("title"));
            Assert.Equal("Example Plane", preset.GetValue("craft"));
            var pictures = preset.GetNodes("LAYER").Select(l => l.GetValue("png")).ToList();
            Assert.NotEmpty(pictures);
            Assert.All(pictures, p => Assert.StartsWith("VF Red stripe/", p));
            int painted = pictures.Sum(p => Opaque(Path.Combine(Library, p)));
            Assert.True(painted > 1000, painted + " painted pixels");
            Assert.True(Opaque(Path.Combine(Library, "VF Red stripe", "thumb.png")) > 0);

            Menu("File", "New livery");
            Settle();
            Assert.True(TitleShows("My livery"));
            Menu("File", "Open livery...");
            World.Click("VF Red stripe");
            World.Click("Open");
            Settle();
            Assert.True(TitleShows("VF Red stripe"));
            // The paint came back with it: saving over its own file writes the same pictures again.
            foreach (var p in pictures) File.Delete(Path.Combine(Library, p));
            Game.Key("ctrl+s");
            Settle();
            Assert.True(World.Shows("Saved \"VF Red stripe\"."));
            int again = Painted(Library, Preset("VF Red stripe"));
            Assert.InRange(again, painted * 0.98, painted * 1.02);
        }
        finally { Forget("VF Red stripe"); }
    }

    [Fact]
    public void ALiveryOfAnotherAircraft_IsOfferedFitted_AndItsSourceIsNeverOverwrittenUnasked()
    {
        Fresh();
        try
        {
            World.OpenStudio();
            Paint();
            SaveAs("VF Fit source");
            string source = File.ReadAllText(Path.Combine(Library, "VF Fit source.cfg"));

            World.OpenStudio("Long Plane");
            Menu("File", "Open livery...");
            World.Click("VF Fit source");
            World.Click("Open");
            Assert.True(World.Shows("This livery was made for a different aircraft"));
            World.Click("Fit to this aircraft");
            Settle();
            Assert.True(TitleShows("VF Fit source on Long Plane"));

            // Saving this work under the source's name asks, and Keep both leaves the source alone.
            Menu("File", "Save as...");
            Retype("VF Fit source");
            Game.Key("Return");
            Assert.True(World.Shows("\"VF Fit source\" is already in use"));
            World.Click("Keep both");
            Settle();
            var copy = Preset("VF Fit source 2");
            Assert.Equal("Long Plane", copy.GetValue("craft"));
            Assert.True(Painted(Library, copy) > 1000);
            Assert.Equal(source, File.ReadAllText(Path.Combine(Library, "VF Fit source.cfg")));
        }
        finally { Forget("VF Fit source", "VF Fit source 2"); }
    }

    [Fact]
    public void TheOldLiveriesFolder_IsMovedIntoTheLibraryOnce_KeepingWhatWouldClash()
    {
        Fresh();
        string old = Path.Combine(KSPUtil.ApplicationRootPath, "GameData/LiveryStudio/Liveries");
        try
        {
            Directory.CreateDirectory(Path.Combine(old, "VF Old"));
            File.WriteAllText(Path.Combine(old, "VF Old.cfg"), "LIVERY_PRESET\n{\n\tversion = 2\n\ttitle = VF Old\n}\n");
            File.WriteAllBytes(Path.Combine(old, "VF Old", "thumb.png"), new byte[] { 1, 2, 3 });
            File.WriteAllText(Path.Combine(Library, "VF Clash.cfg"), "library's own");
            File.WriteAllText(Path.Combine(old, "VF Clash.cfg"), "old folder's");
            // The move is made once a game; starting the game again is what lets it run here.
            typeof(LiveryPainter).GetField("libraryMoved", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
            Fresh();
            Assert.True(File.Exists(Path.Combine(Library, "VF Old.cfg")));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(Library, "VF Old", "thumb.png")));
            Assert.Equal("library's own", File.ReadAllText(Path.Combine(Library, "VF Clash.cfg")));
            Assert.Equal(new[] { Path.Combine(old, "VF Clash.cfg") }, Directory.GetFileSystemEntries(old));
            // Later editor visits leave the old folder alone.
            File.Delete(Path.Combine(old, "VF Clash.cfg"));
            File.WriteAllText(Path.Combine(old, "VF Late.cfg"), "late");
            Fresh();
            Assert.True(File.Exists(Path.Combine(old, "VF Late.cfg")));
            Assert.False(File.Exists(Path.Combine(Library, "VF Late.cfg")));
        }
        finally { Forget("VF Old", "VF Clash"); if (Directory.Exists(old)) Directory.Delete(old, true); }
    }

    [Fact]
    public void TheClassicWindow_CapturesColours_SavesALivery_AndStartsFromItInTheReadyMadeList()
    {
        Fresh();
        try
        {
            World.OpenStudio();
            Paint();
            Menu("File", "Advanced: flat layers and 2D editor");
            Settle();
            World.Click("Setup");
            World.Click("Capture current part colours");
            Assert.True(World.Shows("2 recolourable part sections stored"));
            World.Click("Paint");
            Game.Click(Game.Find("My livery"));
            Retype("VF Classic");
            World.Click("Setup");
            World.Click("Save livery to a file");
            Assert.True(World.Shows("Saved layered preset VF Classic"));
            var preset = Preset("VF Classic");
            Assert.Equal(2, preset.GetNodes("BASECOLOR").Length);
            Assert.True(Painted(Library, preset) > 1000);

            World.Click("Start a new empty livery");
            World.Click("Paint");
            Assert.True(World.Shows("In progress: 0 3D paint layer(s), 0 flat layer(s)."));
            World.Click("Start from a ready-made livery");
            World.Click("VF Classic");
            Assert.True(World.Shows("Loaded VF Classic. Layers remain editable; Apply fits this craft."));
            Assert.True(World.Shows("In progress: " + preset.GetNodes("LAYER").Length + " 3D paint layer(s), 0 flat layer(s)."));
            World.Click("Setup");
            Assert.True(World.Shows("2 recolourable part sections stored"));
        }
        finally { Forget("VF Classic"); }
    }

    // ---------------------------------------------------------------- autosave --

    [Fact]
    public void UnsavedWork_IsAutosavedWhenItRests_OfferedAfterACrash_AndRecoveredIntoItsOwnFile()
    {
        Fresh();
        try
        {
            World.OpenStudio();
            Paint();
            SaveAs("VF Recovered");
            int saved = Painted(Library, Preset("VF Recovered"));
            // Unsaved edits are autosaved, at most once a minute.
            int before = Autosaves();
            Game.Drag(new Vector2(700, 520), new Vector2(900, 520));
            for (int i = 0; i < 70 && Autosaves() == before; i++) Wait(1);
            Assert.Equal(before + 1, Autosaves());
            Game.Drag(new Vector2(700, 380), new Vector2(900, 380));
            Wait(30);
            Assert.Equal(before + 1, Autosaves());
            Wait(35);
            Assert.Equal(before + 2, Autosaves());
            string slot = Assert.Single(Slots());
            var autosave = ConfigNode.Load(Path.Combine(slot, "autosave.cfg")).GetNode("LIVERY_PRESET");
            var note = autosave.GetNode("AUTOSAVE");
            Assert.Equal(new[] { "VF Recovered", "Example Plane", "VF Recovered" }, new[] { note.GetValue("title"), note.GetValue("craft"), note.GetValue("preset") });
            int autosaved = Painted(slot, autosave);
            Assert.True(autosaved > saved, autosaved + " painted pixels autosaved, " + saved + " saved");

            // The game goes away without the studio being closed, and the editor is entered anew.
            EditorDriver.StartAndLoadVessel(Game.CraftPath(Game.SampleCraft), EditorFacility.SPH);
            Game.Frames(3);
            World.OpenStudio();
            Assert.True(World.Shows("Recover unsaved work?"));
            Assert.Contains(GUIRecord.Last, c => c.Text == "\"VF Recovered\" was not saved. Autosaved " + note.GetValue("time") + " on Example Plane.");
            World.Click("Recover");
            Settle();
            Assert.Contains(GUIRecord.Last, c => c.Text.StartsWith("Recovered \"VF Recovered\""));
            // Still the work of its own file: saving updates it without asking.
            Game.Key("ctrl+s");
            Settle();
            Assert.True(World.Shows("Saved \"VF Recovered\"."));
            Assert.InRange(Painted(Library, Preset("VF Recovered")), autosaved * 0.99, autosaved * 1.01);
            // Saved work needs its autosave no more.
            Assert.Empty(Slots());
        }
        finally { Forget("VF Recovered"); }
    }

    [Fact]
    public void Autosaving_KeepsTheNewestFiveSlots_AndDropsTheDraftsOfOtherSessions()
    {
        Fresh();
        try
        {
            var made = new List<string>();
            for (int n = 1; n <= 6; n++) made.Add(OldSlot("2020-01-0" + n + "_10-00-00", "Old work " + n, new DateTime(2020, 1, n, 10, 0, 0, DateTimeKind.Utc)));
            string draft = Path.Combine(LiveryPainter.AutosaveRoot, "2020-01-07_10-00-00.draft");
            Directory.CreateDirectory(draft);
            World.OpenStudio();
            // The newest leftover is offered, and the others are counted.
            Assert.Contains(GUIRecord.Last, c => c.Text == "\"Old work 6\" was not saved. Autosaved 2020-01-06 10:00 on Example Plane. File > Recover autosaved work lists 5 more.");
            World.Click("Later");
            Paint();
            Menu("File", "Close studio");
            World.Click("Keep and close");
            Settle();
            while (LiveryPainter.Instance.AutosaveWriting) Game.Frames(1);
            var kept = Slots();
            Assert.Equal(5, kept.Count);
            Assert.Contains(LiveryPainter.Instance.AutosaveSlot, kept);
            Assert.Equal(made.Skip(2).ToArray(), kept.Where(s => s != LiveryPainter.Instance.AutosaveSlot).OrderBy(s => s).ToArray());
            Assert.False(Directory.Exists(draft));
        }
        finally { Forget(); }
    }

    [Fact]
    public void DeleteIt_RemovesTheOfferedAutosave_AndLater_KeepsItUnderTheFileMenu()
    {
        Fresh();
        try
        {
            string slot = OldSlot("2021-03-04_05-06-07", "Old work", new DateTime(2021, 3, 4, 5, 6, 7, DateTimeKind.Utc));
            World.OpenStudio();
            Assert.True(World.Shows("Recover unsaved work?"));
            World.Click("Later");
            Assert.True(World.Shows("Kept. It is under File > Recover autosaved work."));
            Menu("File", "Recover autosaved work...", "Old work  2021-03-04 05:06");
            World.Click("Delete it");
            Assert.True(World.Shows("Delete this autosave?"));
            World.Click("Delete");
            Assert.False(Directory.Exists(slot));
            Assert.True(World.Shows("Autosave deleted."));
            Menu("File", "Recover autosaved work...");
            Assert.DoesNotContain(GUIRecord.Last, c => c.Text.StartsWith("Old work"));
        }
        finally { Forget(); }
    }

    // ---------------------------------------------------------------- part base colours --

    [Fact]
    public void StoredPartColours_AreSavedInTheLivery_AndUseSavedColoursPutsThemBackOnApply()
    {
        Fresh();
        try
        {
            World.OpenStudio();
            var fuselage = EditorLogic.fetch.ship.parts.First(p => p.partInfo.name == "ex-fuselage");
            var original = Switches(fuselage).Select(m => m.persistentData).ToArray();
            Menu("Craft", "Use the livery's saved part colours");
            Assert.True(World.Shows("This livery has no saved file yet."));
            Menu("Craft", "Store current part colours in livery");
            SaveAs("VF Colours");
            var stored = Preset("VF Colours").GetNodes("BASECOLOR");
            Assert.Equal(new[] { "Main", "Stripe" }, stored.Select(c => c.GetValue("section")));
            Assert.All(stored, c => Assert.Equal("ex-fuselage", c.GetValue("part")));
            Assert.Equal(new[] { "ex-white", "ex-stripe" }, stored.Select(c => c.GetNode("MODULE").GetValue("currentTextureSet")));
            Assert.Equal(original, stored.Select(c => c.GetNode("MODULE").GetValue("persistentData")));

            // The fuselage takes the paint colour, then the livery's saved colours are chosen again.
            World.Click("Top");
            Game.Key("g");
            World.Click("Part");
            World.Click("Part recolour");
            Game.Click(new Vector2(660, 450));
            Assert.True(World.Shows("Recoloured 1 part."));
            Assert.NotEqual(original[0], Switches(fuselage)[0].persistentData);
            Menu("Craft", "Use the livery's saved part colours");
            var applied = Apply().GetNodes("PART").First(p => p.GetValue("part").StartsWith("ex-fuselage_"));
            Assert.Equal(original, applied.GetNodes("MODULE").Where(m => m.GetValue("name") == "KSPTextureSwitch").Select(m => m.GetValue("persistentData")));
            fuselage = EditorLogic.fetch.ship.parts.First(p => p.partInfo.name == "ex-fuselage");
            Assert.Equal(original, Switches(fuselage).Select(m => m.persistentData));
        }
        finally { Forget("VF Colours"); }
    }

    [Fact]
    public void ALiveryFittedToAnotherAircraft_BringsItsPartColours_OverThatCraftsOwnTextureSet()
    {
        Fresh();
        // The longer example craft with its fuselages switched to bare metal in the game.
        string metal = WriteCraft("VF Long Metal", "Long Plane", "VF Long Metal", "ex-metal");
        try
        {
            World.OpenStudio();
            Menu("Craft", "Store current part colours in livery");
            SaveAs("VF Colour source");
            World.OpenStudio("VF Long Metal");
            Assert.Equal("ex-metal", Switches(EditorLogic.fetch.ship.parts.First(p => p.partInfo.name == "ex-fuselage"))[0].currentTextureSet);
            Menu("File", "Open livery...");
            World.Click("VF Colour source");
            World.Click("Open");
            World.Click("Fit to this aircraft");
            Settle();
            var applied = Apply();
            Assert.Equal("VF Long Metal", applied.GetValue("ship"));
            // Both fuselages take the one fuselage's colours the livery stores.
            var fuselages = applied.GetNodes("PART").Where(p => p.GetValue("part").StartsWith("ex-fuselage_")).ToList();
            Assert.Equal(2, fuselages.Count);
            Assert.All(fuselages, f => Assert.Equal(new[] { "ex-white", "ex-stripe" },
                f.GetNodes("MODULE").Where(m => m.GetValue("name") == "KSPTextureSwitch").Select(m => m.GetValue("currentTextureSet"))));
        }
        finally { Forget("VF Colour source", "VF Colour source on VF Long Metal"); File.Delete(metal); }
    }

    [Fact]
    public void PartColoursChangedInTheGame_OnACraftWearingTheLivery_AreKeptWhenTheStudioOpensItAndApplies()
    {
        Fresh("Painted Plane");
        // The same craft after its fuselage was switched to bare metal in the game and saved.
        string metal = WriteCraft("VF Painted Metal", "Painted Plane", null, "ex-metal");
        try
        {
            World.OpenStudio("Painted Plane");
            World.Click("OK");
            Menu("Craft", "Store current part colours in livery");
            SaveAs("Example livery");
            Fresh("VF Painted Metal");
            World.OpenStudio("VF Painted Metal");
            var fuselage = Apply().GetNodes("PART").First(p => p.GetValue("part").StartsWith("ex-fuselage_"));
            Assert.Equal("ex-metal", fuselage.GetNodes("MODULE").First(m => m.GetValue("name") == "KSPTextureSwitch").GetValue("currentTextureSet"));
            Assert.Equal("ex-metal", Preset("Example livery").GetNodes("BASECOLOR").First(c => c.GetValue("section") == "Main").GetNode("MODULE").GetValue("currentTextureSet"));
        }
        finally { Forget("Example livery"); File.Delete(metal); }
    }

    // ---------------------------------------------------------------- helpers --

    /// <summary>
    /// A newly entered editor with the craft and no autosaves, so the painter starts empty. Entering
    /// the editor again also ends a studio left open in any state.
    /// </summary>
    static void Fresh(string craft = Game.SampleCraft)
    {
        World.Start();
        if (Directory.Exists(LiveryPainter.AutosaveRoot)) Directory.Delete(LiveryPainter.AutosaveRoot, true);
        EditorDriver.StartAndLoadVessel(Game.CraftPath(craft), EditorFacility.SPH);
        Game.Frames(3);
        World.Log.Clear();
    }

    /// <summary>A stroke across the aircraft in the studio's opening view.</summary>
    static void Paint() => Game.Drag(new Vector2(700, 450), new Vector2(900, 460));

    static void Menu(params string[] items) { foreach (var item in items) World.Click(item); }

    /// <summary>
    /// Frames until no long job has run for a few frames (one job can queue the next) and any
    /// studio it opens shows.
    /// </summary>
    static void Settle()
    {
        for (int i = 0, idle = 0; i < 3000 && idle < 3; i++)
        {
            Game.Frames(1);
            idle = BusyJob.Active || Paint3D.Instance != null && !Paint3D.Instance.Visible ? 0 : idle + 1;
        }
    }

    /// <summary>Apply to craft in the studio, with the craft file it writes made anew.</summary>
    static ConfigNode Apply()
    {
        string applied = Path.Combine(PluginData, "applied-livery.craft");
        File.Delete(applied);
        World.Click("Apply to craft");
        Settle();
        Assert.True(File.Exists(applied), "no applied craft");
        return ConfigNode.Load(applied);
    }

    /// <summary>Empties the text field that has the keyboard, or the last one drawn, and types the text.</summary>
    static void Retype(string text)
    {
        var field = GUIRecord.Last.LastOrDefault(c => c.Kind == "field*") ?? GUIRecord.Last.Last(c => c.Kind.StartsWith("field"));
        if (field.Kind != "field*") Game.Click(field.Rect.center);
        // Backspace pressed as fast as typing goes, one key after another within the frame.
        for (int i = 0; i < field.Text.Length; i++) GUIPass.Queue(GUIPass.Key(EventType.KeyDown, KeyCode.Backspace, '\0', EventModifiers.None));
        Game.Type(text);
    }

    static void SaveAs(string name)
    {
        Menu("File", "Save as...");
        Retype(name);
        Game.Key("Return");
        Settle();
    }

    static bool TitleShows(string title) => GUIRecord.Last.Any(c => c.Kind.StartsWith("field") && c.Text == title);

    static ConfigNode Preset(string name) => ConfigNode.Load(Path.Combine(Library, name + ".cfg")).GetNode("LIVERY_PRESET");

    static int Opaque(string png)
    {
        var picture = new Texture2D(2, 2);
        Assert.True(picture.LoadImage(File.ReadAllBytes(png)), png);
        return picture.GetPixels32().Count(p => p.a > 0);
    }

    /// <summary>Painted pixels in all the layer pictures of a preset, whose paths start at root.</summary>
    static int Painted(string root, ConfigNode preset) => preset.GetNodes("LAYER").Sum(l => Opaque(Path.Combine(root, l.GetValue("png"))));

    /// <summary>Removes the liveries and autosaves a test made, and leaves a fresh editor behind it.</summary>
    static void Forget(params string[] names)
    {
        Fresh();
        foreach (var name in names)
        {
            File.Delete(Path.Combine(Library, name + ".cfg"));
            if (Directory.Exists(Path.Combine(Library, name))) Directory.Delete(Path.Combine(Library, name), true);
        }
        if (Directory.Exists(LiveryPainter.AutosaveRoot)) Directory.Delete(LiveryPainter.AutosaveRoot, true);
    }

    /// <summary>The autosaves the studio has started since the log was cleared.</summary>
    static int Autosaves() => World.Log.Count(l => l.StartsWith("[Studio] autosave started"));

    /// <summary>Seconds passing with the studio idle: the engine's clock runs fast meanwhile.</summary>
    static void Wait(float seconds)
    {
        float until = Time.realtimeSinceStartup + seconds;
        float was = EngineLoop.SecondsPerFrame;
        EngineLoop.SecondsPerFrame = 5f;
        try { for (int i = 0; i < 2000 && Time.realtimeSinceStartup < until; i++) Game.Frames(1); }
        finally { EngineLoop.SecondsPerFrame = was; }
        while (LiveryPainter.Instance.AutosaveWriting) Game.Frames(1);
    }

    /// <summary>Published autosave slots.</summary>
    static List<string> Slots() => !Directory.Exists(LiveryPainter.AutosaveRoot) ? new List<string>()
        : Directory.GetDirectories(LiveryPainter.AutosaveRoot).Where(d => File.Exists(Path.Combine(d, "autosave.cfg"))).Select(Path.GetFullPath).ToList();

    /// <summary>An autosave slot an earlier session left, saved at that time.</summary>
    static string OldSlot(string name, string title, DateTime at)
    {
        string slot = Path.GetFullPath(Path.Combine(LiveryPainter.AutosaveRoot, name));
        Directory.CreateDirectory(slot);
        File.WriteAllText(Path.Combine(slot, "autosave.cfg"), "LIVERY_PRESET\n{\n\tversion = 2\n\ttitle = " + title + "\n\tAUTOSAVE\n\t{\n\t\ttitle = " + title +
            "\n\t\tcraft = Example Plane\n\t\tpreset = \n\t\ttime = " + at.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) + "\n\t}\n}\n");
        Directory.SetLastWriteTimeUtc(slot, at);
        return slot;
    }

    /// <summary>A craft file made from another craft: renamed unless ship is null, its fuselages' texture set changed.</summary>
    static string WriteCraft(string file, string from, string ship, string fuselageSet)
    {
        string text = File.ReadAllText(Game.CraftPath(from)).Replace("currentTextureSet = ex-white", "currentTextureSet = " + fuselageSet);
        if (ship != null) text = text.Replace("ship = " + from, "ship = " + ship);
        string path = Game.CraftPath(file);
        File.WriteAllText(path, text);
        return path;
    }

    static KSPTextureSwitch[] Switches(Part part) => part.Modules.OfType<KSPTextureSwitch>().ToArray();
}

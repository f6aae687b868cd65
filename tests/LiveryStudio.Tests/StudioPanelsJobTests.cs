/*
 * The studio's panels as a person uses them, from the launcher button: the livery explorer,
 * imported layer groups and fitting a livery to another aircraft (job 24), livery ZIPs (25), the
 * picture browser, fonts and the colour and material panels (26), and picture sources other
 * plug-ins add through StudioApi (27); then the maps and rules those rest on. Liveries with flat
 * layers are written the way LiveryPainter saves them, with the view frames of the craft they
 * were made on. The points clicked on the aircraft are where the example plane (or the longer
 * one) shows its fuselage or wing, in the studio's first view or its top view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using LiveryStudio;
using UnityEngine;
using Xunit;

/// <summary>
/// UI tests driven through World and Game, with assertions on GUIRecord.Last, the list of controls
/// drawn in the most recent frame. Every helper that finds a control by its text or position reads
/// that list, so it must run after a frame has drawn the screen it expects. Each test that opens
/// the studio also closes it, so the next test starts from a closed studio.
/// </summary>
public class StudioPanelsJobTests
{
    // ---- job 24: the livery explorer, imported layer groups, fitting to this aircraft ----

    [Fact]
    public void TheLiveryExplorer_SearchesHangarsAndSorts_AndOpensTheChosenLivery()
    {
        World.Editor();
        // The three write times differ, so newest-first puts Anvil, then Crane, then Bison.
        // Bison's thumbnail is three bytes that are not a picture, which gives the one "No
        // preview" card. Crane is saved for the VAB and for the craft "Rocket One".
        SaveFlatLivery("Explorer Anvil", when: new DateTime(2024, 5, 1));
        SaveFlatLivery("Explorer Bison", when: new DateTime(2020, 5, 1), thumb: new byte[] { 1, 2, 3 });
        SaveFlatLivery("Explorer Crane", "VAB", "Rocket One", when: new DateTime(2022, 5, 1));
        World.OpenStudio();
        World.Click("File");
        World.Click("Open livery...");
        Search("explorer");
        // A few frames let the explorer load the cards and their thumbnails before they are read.
        Game.Frames(4);
        // Newest first, this hangar only; the card whose picture can't be read says so.
        Assert.Equal(new[] { "Explorer Anvil", "Explorer Bison" }, Cards("Explorer "));
        Assert.Single(GUIRecord.Last, c => c.Text == "No preview");
        World.Click("All hangars");
        // With both hangars listed, the VAB livery takes its date-ordered place between the other
        // two.
        Assert.Equal(new[] { "Explorer Anvil", "Explorer Crane", "Explorer Bison" }, Cards("Explorer "));
        World.Click("Newest first");
        // Switching away from "Newest first" gives Anvil, Bison, Crane. That is name order and not
        // an order by date.
        Assert.Equal(new[] { "Explorer Anvil", "Explorer Bison", "Explorer Crane" }, Cards("Explorer "));
        // The search also finds a livery by the craft it was made for.
        Search("rocket");
        Assert.Equal(new[] { "Explorer Crane" }, Cards("Explorer "));
        Search("explorer anvil");
        // A single click only selects the card. The detail line then shows the title and, after "
        // • ", the craft it was saved on.
        Game.Click(Card("Explorer Anvil"));
        Assert.True(World.Shows("Explorer Anvil • Example Plane"));
        World.Click("Open");
        // The livery saved by SaveFlatLivery has one layer, so the status reads "1 layers".
        WaitFor("Loaded livery (1 layers)");
        Assert.Contains(GUIRecord.Last, c => c.Kind == "field" && c.Text == "Explorer Anvil");
        Assert.True(World.Shows("Stripe"));

        // A double click on a card opens it too.
        World.Click("File");
        World.Click("Open livery...");
        Search("explorer bison");
        // Two clicks in a row with no frames waited in between count as a double click and open
        // the livery without the Open button.
        Game.Click(Card("Explorer Bison"));
        Game.Click(Card("Explorer Bison"));
        WaitFor("Loaded livery (1 layers)");
        Assert.Contains(GUIRecord.Last, c => c.Kind == "field" && c.Text == "Explorer Bison");
        World.CloseStudio();
    }

    [Fact]
    public void AnImportedLayerGroup_MovesSizesTurnsAndWarps_ResetsAndBecomesPaint()
    {
        World.Editor();
        string path = SaveFlatLivery("Group moves");
        World.OpenStudio();
        Open("Group moves");
        // GroupBox reads the box in a straight view, so the top view is chosen and drawn before
        // the group is selected.
        World.Click("Top");
        Game.Frames(2);
        World.Click("Stripe");
        Assert.True(World.Shows("Layer: Stripe"));
        Box box = GroupBox();
        // Each GroupBox call reads the outline again, because every drag before it moves or
        // resizes the box.
        Drag(box.Centre, box.Centre + new Vector2(100, 0));
        Assert.True(World.Shows("Stripe  • moved"));
        box = GroupBox();
        Vector2 corner = new Vector2(box.Right, box.Bottom);
        // Dragging the bottom-right corner to 1.5 times its distance from the centre scales the
        // group by about 1.5. The saved placeScale is checked against this value.
        Drag(corner, box.Centre + (corner - box.Centre) * 1.5f);
        box = GroupBox();
        // The spin knob sits straight above the centre. Dragging it to a point level with the
        // centre and to its right turns the group about a quarter turn, so placeTurn is asserted
        // near -90.
        Drag(box.Spin, box.Centre + new Vector2(200, 0));
        World.Click("Warp");
        // This box was read before the turn. Its centre is unchanged by the turn, so dragging from
        // it in warp mode still grabs the group.
        Drag(box.Centre, box.Centre + new Vector2(40, 40));
        Save("Group moves");
        ConfigNode layer = Layers(path).Single(l => l.GetValue("name") == "Stripe");
        Vector3 move = ConfigNode.ParseVector3(layer.GetValue("placeMove"));
        Assert.InRange(move.magnitude, 0.5f, 1f);
        Assert.InRange(float.Parse(layer.GetValue("placeScale"), System.Globalization.CultureInfo.InvariantCulture), 1.45f, 1.55f);
        Assert.InRange(float.Parse(layer.GetValue("placeTurn"), System.Globalization.CultureInfo.InvariantCulture), -93f, -87f);
        // placeWarp is stored as one comma-separated list, parsed with the invariant culture like
        // the other values.
        float[] warp = layer.GetValue("placeWarp").Split(',').Select(v => float.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        Assert.Equal(22, warp.Length);
        // The warp drag must leave the grid bent, so Flat is expected to be false.
        Assert.False(LayerWarp.Flat(warp));

        World.Click("Reset warp");
        World.Click("Reset layer");
        // The eye left of the group's row in Layers hides it, for applying too.
        Vector2 eye = GUIRecord.Last.Last(c => c.Text == "Stripe").Rect.position + new Vector2(-16, 10);
        Game.Click(eye);
        Save("Group moves");
        layer = Layers(path).Single(l => l.GetValue("name") == "Stripe");
        Assert.False(layer.HasValue("placeMove"));
        // After both resets, no placeMove value is written. Hiding the group is saved as visible =
        // False.
        Assert.Equal("False", layer.GetValue("visible"));
        // The second click shows the group again. A hidden group is left out when applied, so
        // without this the converted paint would not hold the stripe.
        Game.Click(eye);

        World.Click("Convert to paint");
        // Once converted, the livery no longer reports its single loaded layer.
        Assert.False(World.Shows("Loaded livery (1 layers)"));
        Save("Group moves");
        layer = Layers(path).Single();
        Assert.Equal("3D paint", layer.GetValue("name"));
        // Red is (220, 20, 20, 255). An opaque pixel with red 220 shows that the stripe reached
        // the painted picture.
        Assert.Contains(Pixels(Path.Combine(LiveryPainter.DirectoryPath, layer.GetValue("png"))), p => p.a == 255 && p.r == 220);
        World.CloseStudio();
    }

    [Fact]
    public void OpenAndFit_OnALongerCraft_StretchesTheLiveryWithTheBox_PinsAndMatchPoints()
    {
        World.Editor();
        SaveFlatLivery("Short stripe");
        // The livery was saved on the editor's craft but is opened here on "Long Plane", so it has
        // to be fitted.
        World.OpenStudio("Long Plane");
        World.Click("File");
        World.Click("Open and fit to this aircraft...");
        Search("short stripe");
        Game.Click(Card("Short stripe"));
        World.Click("Open and fit");
        WaitFor("Fit to this aircraft");
        Assert.Contains("[Studio] fitted \"Short stripe\" to Long Plane", World.Log);
        Assert.Contains(GUIRecord.Last, c => c.Kind == "field" && c.Text == "Short stripe on Long Plane");
        World.Click("Top");
        Game.Frames(2);
        // The fit box spans the whole top view; its right side squeezes the livery across the fuselage.
        Rect fit = Lines();
        // Pulling the box's right edge 100 pixels inward scales only x. The logged scale starts
        // "(0.7" while y and z stay 1.000.
        Drag(new Vector2(fit.xMax, fit.center.y), new Vector2(fit.xMax - 100, fit.center.y));
        Assert.True(World.Shows("Livery adjusted. Undo puts it back."));
        Assert.Contains(World.Log, l => l.StartsWith("[Studio] fit box: scale (0.7") && l.Contains(", 1.000, 1.000)"));

        World.Click("Pins");
        // A drag on the aircraft in pin mode adds one pin and moves the paint under it.
        Drag(new Vector2(680, 400), new Vector2(700, 370));
        Assert.True(World.Shows("1 pin. Drag a pin again to adjust it, or add more."));
        World.Click("Done");
        Assert.True(World.Shows("Pinned. Undo puts the paint back as it was before the pins."));

        World.Click("Match points");
        // Four clicks, two at each end of the aircraft, make the two pairs the message counts.
        foreach (var spot in new[] { new Vector2(670, 300), new Vector2(670, 260), new Vector2(690, 700), new Vector2(690, 740) }) Game.Click(spot);
        Assert.True(World.Shows("2 pairs. Add more or press Stretch to match."));
        World.Click("Stretch to match");
        // The fitted livery has only the one stripe layer and no markings, which is why the log
        // reports moving 0 markings.
        Assert.Contains("[Studio] matched 2 points on 1 view(s), moved 0 markings", World.Log);
        World.Click("Done");
        Assert.True(World.Shows("Fit finished. Save it under File to keep it."));
        Save("Short stripe on Long Plane");
        ConfigNode layer = Layers(Path.Combine(LiveryPainter.DirectoryPath, "Short stripe on Long Plane.cfg")).Single();
        // The pins and match points end up in the saved layer's placeWarp.
        Assert.True(layer.HasValue("placeWarp"));
        World.CloseStudio();
    }

    [Fact]
    public void FittedMarkingsThatLoseTheirSurface_AreFlagged_UntilMovedOrRemoved()
    {
        World.OpenStudio();
        NewLivery();
        World.Click("Top");
        // The t key picks the text tool. The next click on the aircraft places a text marking.
        Game.Key("t");
        // The wing's leading edge: with mirror symmetry a copy lands on the other wing.
        Game.Click(new Vector2(1000, 460));
        Assert.True(World.Shows("Properties: Text: Text"));
        // The livery title is read from the field drawn at the very top of the window, whose y is
        // below 10.
        string title = GUIRecord.Last.First(c => c.Kind == "field" && c.Rect.y < 10).Text;
        Save(title);
        World.CloseStudio();

        World.OpenStudio("Long Plane");
        World.Click("File");
        World.Click("Open and fit to this aircraft...");
        Search(title);
        Game.Click(Card(title));
        World.Click("Open and fit");
        WaitFor("2 markings need checking. Drag a marking to move it. Its flag clears once it has moved.");
        Assert.True(World.Shows("Move both sides together: On"));
        // The marking and its mirrored twin are both flagged with the same distance after fitting
        // onto the longer craft.
        Assert.Equal(2, GUIRecord.Last.Count(c => c.Text.EndsWith("Text: Text, moved 2.6 m")));
        // The first flagged marking is in the middle of the view; moving it moves its twin too.
        Drag(new Vector2(680, 460), new Vector2(700, 470));
        Assert.True(World.Shows("No marking needs checking. Drag a marking to move it. Its flag clears once it has moved."));
        World.Click("Remove");
        Assert.True(World.Shows("2  Markings (0)"));
        World.Click("Done");
        Assert.True(World.Shows("Fit finished. Save it under File to keep it."));
        World.CloseStudio();
    }

    // ---- job 25: livery ZIPs ----

    [Fact]
    public void AnExportedZip_CarriesTheFontItsTextUses_AndImportsAsANewLivery()
    {
        World.Editor();
        string fonts = Path.Combine(KSPUtil.ApplicationRootPath, "GameData/LiveryStudio/Fonts");
        // The font is deleted first so that ImportFont copies it in fresh. The copy is then the
        // font the text uses and the one the ZIP can carry.
        if (File.Exists(Path.Combine(fonts, "DejaVuSansMono.ttf"))) File.Delete(Path.Combine(fonts, "DejaVuSansMono.ttf"));
        World.OpenStudio();
        NewLivery();
        World.Click("Top");
        Game.Key("t");
        ImportFont("DejaVuSansMono.ttf");
        // The click places the text after the font is chosen, so the marking uses DejaVu Sans
        // Mono.
        Game.Click(new Vector2(680, 450));
        string title = GUIRecord.Last.First(c => c.Kind == "field" && c.Rect.y < 10).Text;
        World.Click("File");
        World.Click("Export livery to ZIP...");
        World.Click("Save and export");
        WaitFor("Include used fonts");
        string small = GUIRecord.Last.First(c => c.Text.StartsWith("Editable livery ZIP • ")).Text;
        World.Click("Include used fonts");
        // The label after "Editable livery ZIP • " changes when fonts are included. The ZIP is
        // expected to grow by the font file.
        Assert.NotEqual(small, GUIRecord.Last.First(c => c.Text.StartsWith("Editable livery ZIP • ")).Text);
        World.Click("Save ZIP...");
        // Exports sits in a folder named Exports beside the livery folder. It is found by going up
        // one level from DirectoryPath.
        string zip = Path.GetFullPath(Path.Combine(LiveryPainter.DirectoryPath, "../Exports", title + ".zip"));
        Assert.True(World.Shows("Saved " + title + ".zip in " + Path.GetDirectoryName(zip) + "."));
        using (var archive = ZipFile.OpenRead(zip))
        {
            var entries = archive.Entries.Select(e => e.FullName).ToList();
            Assert.Contains("fonts/DejaVuSansMono.ttf", entries);
            Assert.Contains("livery/preset.cfg", entries);
            Assert.Contains("manifest.cfg", entries);
            Assert.Contains("thumbnail.png", entries);
        }
        World.Click("Done");

        // On a computer without the font: the import offers to bring it along.
        File.Delete(Path.Combine(fonts, "DejaVuSansMono.ttf"));
        World.Click("DejaVu Sans Mono");
        World.Click("Reload");
        World.Click("File");
        World.Click("Import livery ZIP...");
        Game.Click(Game.Find(title + ".zip"));
        Assert.True(World.Shows("Include fonts"));
        World.Click("Include fonts");
        string copy = title + " 2";
        // A livery named like the title already exists, so the import saves a copy with " 2" added
        // to the name.
        Assert.True(World.Shows("Imported “" + copy + "”."));
        Assert.Contains(GUIRecord.Last, c => c.Kind == "label" && c.Text == copy);
        Assert.True(File.Exists(Path.Combine(fonts, "DejaVuSansMono.ttf")));
        Assert.True(File.Exists(Path.Combine(LiveryPainter.DirectoryPath, copy, "thumb.png")));
        // The imported preset points its text at the font by name with a "file:" prefix.
        Assert.Contains(File.ReadAllLines(Path.Combine(LiveryPainter.DirectoryPath, copy + ".cfg")), l => l.Trim() == "font = file:DejaVu Sans Mono");

        // Imported again, the font is already there and is skipped.
        World.Click("Close");
        World.Click("File");
        World.Click("Import livery ZIP...");
        Game.Click(Game.Find(title + ".zip"));
        World.Click("Include fonts");
        // The third import gets " 3". The font file already exists in Fonts, so it is counted as
        // skipped and not copied again.
        Assert.True(World.Shows("Imported “" + title + " 3”. 1 bundled font skipped."));
        World.Click("Close");
        World.CloseStudio();
    }

    // ---- job 26: the picture browser, fonts, the colour and material panels ----

    [Fact]
    public void ThePictureBrowser_ShowsTheLibraryByCategory_SearchesIt_AndRemembersWhatWasUsed()
    {
        World.Editor();
        string stamps = Path.Combine(KSPUtil.ApplicationRootPath, "GameData/LiveryStudio/PluginData/Stamps");
        // Pictures are written into the library's Stamps folder. Each subfolder becomes a
        // category.
        File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(stamps, "Flags")).FullName, "red-flag.png"), Png(60, 40, Red));
        // stripe.png sits one level deeper, in Decals/Old, yet is listed under Decals.
        File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(stamps, "Decals", "Old")).FullName, "stripe.png"), Png(64, 16, Red));
        // Creating "My pictures/sub" makes both folders at once. Parent gives the outer one, which
        // then holds a subfolder to list.
        string pictures = Directory.CreateDirectory(Path.Combine(Game.Root, "My pictures", "sub")).Parent.FullName;
        File.WriteAllBytes(Path.Combine(pictures, "photo.png"), Png(80, 50, Red));
        // broken.png has a picture's extension but text content. Clicking it gives the format
        // error.
        File.WriteAllText(Path.Combine(pictures, "broken.png"), "not a picture");
        World.OpenStudio();
        Game.Key("p");
        World.Click("Choose image...");
        Assert.True(World.Shows("LIBRARY"));
        Assert.True(World.Shows("Markings"));   // a category the plug-in ships
        World.Click("Decals");
        Assert.True(World.Shows("stripe"));
        Assert.False(World.Shows("red-flag"));
        World.Click("Flags");
        Assert.True(World.Shows("red-flag"));
        World.Click("Search the library");
        Game.Type("stripe");
        Assert.True(World.Shows("1 match"));
        // The search narrows the library to one match. Picking its tile arms placement for the
        // next click on the aircraft.
        Game.Click(Tile("stripe"));
        Assert.True(World.Shows("Click the aircraft to place stripe.png."));
        Game.Click(new Vector2(680, 450));
        Assert.True(World.Shows("Properties: Image: stripe.png"));

        Game.Key("p");
        World.Click("Choose image...");
        World.Click("Recent");
        Assert.True(World.Shows("Recently used"));
        // The picture just placed shows up under Recent by its name without the extension.
        Assert.Contains(GUIRecord.Last, c => c.Kind == "label" && c.Text == "stripe");
        World.Click("Pictures");
        TypeFolder(pictures);
        Assert.True(World.Shows("▸ sub"));
        Game.Click(Tile("broken"));
        Assert.True(World.Shows("That isn't a PNG, JPG, BMP, TGA or GIF picture."));
        World.Log.Clear();
        World.Click("Open folder");
        // Open folder hands the folder's file URI to OpenURL. The log collects that call.
        Assert.Contains("[OpenURL] " + new Uri(pictures).AbsoluteUri, World.Log);
        Game.Click(Tile("photo"));
        // The details line shows the picked picture's file name and its size in pixels.
        Assert.True(World.Shows("photo.png  (80 x 50)"));
        World.CloseStudio();
    }

    [Fact]
    public void Fonts_ListTheComputersAndImportedOnes_SearchAndImportATrueTypeFile()
    {
        World.Editor();
        string fonts = Path.Combine(KSPUtil.ApplicationRootPath, "GameData/LiveryStudio/Fonts");
        // The imported copy of DejaVu Serif is removed first, so the serif is found among the
        // computer's fonts and the import later is a real copy.
        if (File.Exists(Path.Combine(fonts, "DejaVuSerif.ttf"))) File.Delete(Path.Combine(fonts, "DejaVuSerif.ttf"));
        World.OpenStudio();
        Game.Key("t");
        OpenFontList();
        World.Click("All fonts");
        Assert.True(World.Shows("DejaVu Sans Mono"));
        // The search field is the control 60 pixels right of its "Search" label.
        Game.Click(Game.Find("Search") + new Vector2(60, 0));
        Game.Type("serif");
        // Each row of the computer's fonts is its name beside a drawn sample; whatever this computer has, the search keeps only names holding it.
        var samples = GUIRecord.Last.Where(c => c.Text == "AB 054").ToList();
        var listed = GUIRecord.Last.Where(c => c.Kind == "label" && c.Text != "AB 054"
            && samples.Any(s => s.Rect.x > c.Rect.x && Mathf.Abs(s.Rect.center.y - c.Rect.center.y) < 2)).Select(c => c.Text).ToList();
        Assert.All(listed, f => Assert.Contains("serif", f, StringComparison.OrdinalIgnoreCase));
        Assert.Contains("DejaVu Serif", listed);
        World.Click("DejaVu Serif");
        // After picking it, the font's name shows to the right of x 1300. Rgb and OpenFontList
        // look for their labels there too.
        Assert.Contains(GUIRecord.Last, c => c.Text == "DejaVu Serif" && c.Rect.x > 1300);

        ImportFont("DejaVuSerif.ttf");
        Assert.True(File.Exists(Path.Combine(fonts, "DejaVuSerif.ttf")));
        Assert.True(World.Shows("Imported DejaVu Serif. Check its licence before sharing a livery."));
        // The list closes after an import, so it is opened again to see the new entry.
        OpenFontList();
        Assert.True(World.Shows("DejaVu Serif"));
        World.CloseStudio();
    }

    [Fact]
    public void TheColourPanel_TakesHexRgbSwatchesAndPartPaints_AndTheMaterialPanelFinishes()
    {
        World.OpenStudio();
        // Clicking the hex field and deleting its six digits empties it for the new value.
        Game.Click(Game.Find("D61717"));
        for (int i = 0; i < 6; i++) Game.Key("Backspace");
        Game.Type("00FF80");
        // 00FF80 reads as R 0, G 255, B 128.
        Assert.Equal(new[] { "0", "255", "128" }, Rgb());
        Game.Click(Game.Find("R") + new Vector2(36, 0));
        // R holds "0", so one backspace clears it before 200 is typed.
        Game.Key("Backspace");
        Game.Type("200");
        Game.Key("Return");
        // Return applies the value. 200 is C8 in hex, so the hex becomes C8FF80.
        Assert.True(World.Shows("C8FF80"));
        // Dragging on the picker's plane to its top-right corner keeps the hue at full colour.
        Vector2 plane = Game.Find("Picker") + new Vector2(0, 40);
        // The drag ends 60 pixels above its start, level in x with the "Part paints" button.
        Drag(plane, new Vector2(Game.Find("Part paints").x, plane.y - 60));
        Assert.Equal("255", Rgb()[1]);
        World.Click("Swatches");
        // The click lands on a swatch 20 pixels left of and 38 below the "Picker" tab. The picker
        // then shows that swatch's colour, CD1818.
        Game.Click(Game.Find("Picker") + new Vector2(-20, 38));
        World.Click("Picker");
        Assert.True(World.Shows("CD1818"));
        World.Click("Part paints");
        Game.Click(Game.Find("Search") + new Vector2(60, 0));
        Game.Type("red");
        // The part-paint search "red" hides names without it, such as "Sky blue".
        Assert.False(World.Shows("Sky blue"));
        World.Click("Racing red");
        World.Click("Picker");
        Assert.True(World.Shows("C81E1E"));
        // A colour taken from a part paint comes with a material, which shows as Custom.
        Assert.True(World.Shows("Material: Custom"));
        World.Click("Material: Custom");
        World.Click("Chrome");
        Assert.True(World.Shows("Material: Chrome"));
        World.Click("Plain (default)");
        Assert.True(World.Shows("Material: Plain"));
        World.CloseStudio();
    }

    // ---- job 27: picture sources from other plug-ins ----

    [Fact]
    public void APictureSourceFromAnotherPlugin_ShowsOnTheImageBar_AndPlacesWhatItOffers()
    {
        string error = null;
        // The callback offers a 40 by 20 red PNG when the source's button is clicked. The out
        // parameter keeps any error for the assertion after the click.
        StudioApi.AddImageSource("test.photos", "Photos", "Photographs", () => StudioApi.OfferImage(Png(40, 20, Red), "hangar photo", out error));
        try
        {
            World.OpenStudio();
            Game.Key("p");
            World.Click("Photos");
            // error is still null only if OfferImage gave no error.
            Assert.Null(error);
            Assert.True(World.Shows("Click the aircraft to place hangar photo."));
            Game.Click(new Vector2(680, 450));
            Assert.True(World.Shows("Properties: Image: hangar photo"));
            Assert.True(World.Shows("hangar photo  (40 x 20)"));
        }
        finally { StudioApi.RemoveImageSource("test.photos"); World.CloseStudio(); }
    }

    [Fact]
    public void PictureSources_ReplacedInPlace_MoreThanFitGoToTheSourcesMenu_AndOfferingNeedsAnOpenStudio()
    {
        World.Editor();
        // With the studio closed, OfferImage returns false and puts the reason in error.
        Assert.False(StudioApi.OfferImage(Png(4, 4, Red), "x", out string error));
        Assert.Equal("Livery Studio isn't open.", error);
        var ran = new List<string>();
        var ids = Enumerable.Range(0, 12).Select(i => "test.many" + i).ToList();
        try
        {
            StudioApi.AddImageSource("test.first", "First", null, () => ran.Add("old"));
            // id.Substring(9) cuts off "test.many" (nine characters), so the names carry 0 to 11.
            // Each name has two lines.
            foreach (string id in ids) StudioApi.AddImageSource(id, "A long source name " + id.Substring(9) + "\nwith more words", null, () => ran.Add(id));
            // Adding "test.first" again keeps its place but changes its name and callback. The new
            // callback throws.
            StudioApi.AddImageSource("test.first", "Renamed", null, () => throw new InvalidOperationException("no camera"));
            StudioApi.AddImageSource("test.none", "   ", null, () => ran.Add("none"));
            // A name that is only spaces is not registered.
            Assert.DoesNotContain(StudioApi.Sources, s => s.Id == "test.none");
            World.OpenStudio();
            Game.Key("p");
            Assert.False(World.Shows("First"));
            // "Renamed" stays before the many sources, in the place of the first registration. The
            // text looked up is the name's start with its line break read as a space.
            Assert.True(Game.Find("Renamed").x < Game.Find("A long source name 0 w").x);
            World.Click("Renamed");
            // The exception from the callback is caught, and its message is shown after "couldn't
            // open: ".
            Assert.True(World.Shows("Renamed couldn't open: no camera"));
            World.Click("More ▾");
            World.Click("A long source name 11 ");
            // Only the source clicked ran. The replaced "old" callback and the unregistered "none"
            // never ran.
            Assert.Equal(new[] { "test.many11" }, ran);

            // Three bytes are not a picture, so OfferImage refuses them even while the studio is
            // open.
            Assert.False(StudioApi.OfferImage(new byte[] { 1, 2, 3 }, "x", out error));
            Assert.Equal("That isn't a PNG, JPG, BMP, TGA or GIF picture.", error);
            StudioApi.RemoveImageSource("test.first");
            Game.Frames(2);
            Assert.False(World.Shows("Renamed"));
        }
        finally
        {
            // Removing an id that was never added, such as test.none, is part of the cleanup here
            // as well.
            foreach (string id in ids.Concat(new[] { "test.first", "test.none" })) StudioApi.RemoveImageSource(id);
            World.CloseStudio();
        }
    }

    // ---- the maps fitting rests on ----

    [Fact]
    public void MatchPointsLandExactly_PinsLeaveFarPaint_AMirroringMatchIsRefused_AndAWarpMovesOnlyInsideItsBox()
    {
        var from = new[] { new P2(-2, 0), new P2(2, 0.2f), new P2(0, 1.5f) };
        var to = new[] { new P2(-3, 0.1f), new P2(3.2f, 0), new P2(0.3f, 2f) };
        MatchMap fit = MatchMap.Fit(from, to);
        // With three pairs that are not on one line, the fitted map sends each from point onto its
        // to point within 0.001.
        for (int i = 0; i < from.Length; i++) Assert.True((fit.Apply(from[i]) - to[i]).Length < 1e-3f, "pair " + i);
        // Two pairs apart along x stretch that axis alone.
        MatchMap stretch = MatchMap.Fit(new[] { new P2(-1, 0), new P2(1, 0) }, new[] { new P2(-2, 0), new P2(2, 0) });
        // The x distance between the points doubles from 2 to 4, so x 0.5 maps to 1. Both pairs
        // have y 0, so y 3 stays 3.
        Assert.True((stretch.Apply(new P2(0.5f, 3)) - new P2(1, 3)).Length < 1e-4f);
        // Swapping the two targets would flip the x axis, and Fit rejects that mirroring with
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => MatchMap.Fit(new[] { new P2(-1, 0), new P2(1, 0) }, new[] { new P2(1, 0), new P2(-1, 0) }));

        MatchMap pinned = MatchMap.Pinned(new[] { new P2(0, 0) }, new[] { new P2(0.2f, 0) }, 1f);
        Assert.True((pinned.Apply(new P2(0, 0)) - new P2(0.2f, 0)).Length < 1e-4f);
        // (3, 3) lies about 4.2 from the pin and comes back exactly unchanged.
        Assert.Equal(new P2(3, 3), pinned.Apply(new P2(3, 3)));

        // A warp grid: its pulled point shows where it was pulled, a spot outside the box stays.
        float[] grid = LayerWarp.New(-1, -1, 1, 1, 3);
        // A new grid over the square from -1 to 1 is flat until a point is pulled.
        Assert.True(LayerWarp.Flat(grid));
        float[] pulled = LayerWarp.Pulled(grid, 4, new P2(0.3f, 0.1f));
        // Point 4 of the grid is the one at the centre, and pulling it to (0.3, 0.1) makes Forward
        // send (0, 0) there.
        Assert.True((LayerWarp.Forward(pulled, new P2(0, 0)) - new P2(0.3f, 0.1f)).Length < 1e-5f);
        // (-0.5, 0) lies halfway between the fixed edge at x -1 and the pulled centre, so it moves
        // half the pull, (0.15, 0.05), to (-0.35, 0.05).
        Assert.True((LayerWarp.Forward(pulled, new P2(-0.5f, 0)) - new P2(-0.35f, 0.05f)).Length < 1e-5f);
        // (2, 0) is outside the grid's box and is returned unchanged.
        Assert.Equal(new P2(2, 0), LayerWarp.Forward(pulled, new P2(2, 0)));
    }

    // ---- helpers ----

    static readonly Color32 Red = new Color32(220, 20, 20, 255);

    static byte[] Png(int w, int h, Color32 colour)
    {
        // An uncompressed RGBA32 texture without mipmaps holds the colour exactly, so the PNG's
        // pixels equal colour.
        var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
        t.SetPixels32(Enumerable.Repeat(colour, w * h).ToArray());
        t.Apply();
        return t.EncodeToPNG();
    }

    static Color32[] Pixels(string file)
    {
        // LoadImage resizes the texture to the file's picture, so the 2 by 2 starting size does
        // not matter.
        var t = new Texture2D(2, 2);
        t.LoadImage(File.ReadAllBytes(file));
        return t.GetPixels32();
    }

    /// <summary>
    /// Saves a livery as LiveryPainter does: name.cfg holding LIVERY_PRESET, with one flat layer
    /// named Stripe on the top view (a red bar across the middle of a picture in the view's
    /// proportions), its PNG and thumb.png in the folder name, and the view frames of the craft in
    /// the editor.
    /// </summary>
    static string SaveFlatLivery(string name, string building = "SPH", string craft = null, DateTime? when = null, byte[] thumb = null)
    {
        var parts = EditorLogic.fetch.ship.parts;
        string folder = Path.Combine(LiveryPainter.DirectoryPath, name);
        // Any folder left from an earlier run is deleted, so only this layer's PNG and thumbnail
        // are in it.
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Directory.CreateDirectory(folder);
        LiveryFrame top = LiveryFrame.Make(0, parts);
        // The picture's height follows the proportions of frame 0. For example, a frame twice as
        // wide as high gives 512 by 256.
        int w = 512, h = Mathf.RoundToInt(512 * top.height / top.width);
        var bar = new Texture2D(w, h, TextureFormat.RGBA32, false);
        var px = new Color32[w * h];
        // For a 512 by 256 picture, the bar fills rows 102 to 152 and columns 128 to 383. The
        // other pixels keep the default Color32, which is fully transparent.
        for (int y = h * 2 / 5; y < h * 3 / 5; y++) for (int x = w / 4; x < w * 3 / 4; x++) px[y * w + x] = Red;
        bar.SetPixels32(px);
        bar.Apply();
        File.WriteAllBytes(Path.Combine(folder, "Top-000.png"), bar.EncodeToPNG());
        // A thumb given by the caller is written as it is, even if it is not a picture.
        File.WriteAllBytes(Path.Combine(folder, "thumb.png"), thumb ?? Png(64, 32, Red));
        var preset = new ConfigNode("LIVERY_PRESET");
        preset.AddValue("craft", craft ?? EditorLogic.fetch.ship.shipName);
        preset.AddValue("building", building);
        preset.AddValue("version", 2);
        preset.AddValue("title", name);
        var layer = preset.AddNode("LAYER");
        layer.AddValue("view", "Top"); layer.AddValue("png", name + "/Top-000.png"); layer.AddValue("name", "Stripe");
        layer.AddValue("visible", true); layer.AddValue("opacity", 1); layer.AddValue("surface", 0); layer.AddValue("parts", "");
        layer.AddValue("detail", false); layer.AddValue("scale", 1); layer.AddValue("offset", "0,0"); layer.AddValue("rotation", 0); layer.AddValue("mirror", false);
        // One FRAME is written for each of the four views, with the centre and size of that view
        // on the editor's craft.
        for (int v = 0; v < 4; v++)
        {
            LiveryFrame f = LiveryFrame.Make(v, parts);
            var node = preset.AddNode("FRAME");
            node.AddValue("view", LiveryPainter.ViewNames[v]);
            node.AddValue("centre", ConfigNode.WriteVector(f.centre));
            node.AddValue("size", ConfigNode.WriteVector(new Vector2(f.width, f.height)));
        }
        var file = new ConfigNode();
        file.AddNode(preset);
        string path = Path.Combine(LiveryPainter.DirectoryPath, name + ".cfg");
        file.Save(path);
        // The write time is set after saving, because saving would otherwise give the file the
        // current time.
        if (when.HasValue) File.SetLastWriteTime(path, when.Value);
        return path;
    }

    /// <summary>File > New livery, discarding what is unsaved, and waits for the blank livery.</summary>
    static void NewLivery()
    {
        World.Click("File");
        World.Click("New livery");
        Game.Frames(2);
        // The discard prompt only appears when there are unsaved changes.
        if (World.Shows("Discard and open")) World.Click("Discard and open");
        World.WaitForStudio(600);
    }

    /// <summary>
    /// A quick drag: press, one move to the end point, release. Every move of a layer group or a
    /// pin redraws the views it touches, so a drag of few moves keeps the tests short.
    /// </summary>
    static void Drag(Vector2 from, Vector2 to)
    {
        Game.Point(from);
        // A frame after the pointer moves lets the studio see the hover before the button goes
        // down.
        EngineLoop.Frame();
        Input.SetMouseButton(0, true);
        GUIPass.Queue(GUIPass.Mouse(EventType.MouseDown, from, 0, Vector2.zero));
        EngineLoop.Frame();
        Game.Point(to);
        // The drag event carries the whole move as its delta.
        GUIPass.Queue(GUIPass.Mouse(EventType.MouseDrag, to, 0, to - from));
        EngineLoop.Frame();
        Input.SetMouseButton(0, false);
        GUIPass.Queue(GUIPass.Mouse(EventType.MouseUp, to, 0, Vector2.zero));
        Game.Frames(2);
    }

    static ConfigNode[] Layers(string path) => ConfigNode.Load(path).GetNode("LIVERY_PRESET").GetNodes("LAYER");

    static void WaitFor(string text)
    {
        // Polls for up to 600 frames. The assertion after it reports the missing text if it never
        // appeared.
        for (int i = 0; i < 600 && !World.Shows(text); i++) Game.Frames(1);
        Assert.True(World.Shows(text), "the screen never showed \"" + text + "\"");
    }

    /// <summary>File > Save livery, and waits for the studio to say it saved.</summary>
    static void Save(string title)
    {
        World.Click("File");
        World.Click("Save livery");
        WaitFor("Saved \"" + title + "\".");
    }

    /// <summary>Types into the explorer's search box, replacing what it held.</summary>
    static void Search(string text)
    {
        Rect label = GUIRecord.Last.Last(c => c.Text == "Search").Rect;
        // The field is the one to the right of the last "Search" label, on the same row within 3
        // pixels.
        DrawnControl box = GUIRecord.Last.First(c => c.Kind.StartsWith("field") && c.Rect.x > label.xMax && Mathf.Abs(c.Rect.y - label.y) < 3);
        World.Retype(box, text);
        Game.Frames(2);
    }

    /// <summary>The names of the explorer's cards that start with prefix, in the order shown.</summary>
    static List<string> Cards(string prefix)
    {
        Rect list = GUIRecord.Last.Last(c => c.Text == "Search").Rect;
        Rect foot = GUIRecord.Last.Last(c => c.Text == "Double-click a livery to open it").Rect;
        // Cards lie between 20 below the search row and 40 above the footer hint. Lines holding "
        // • " are detail lines, not card titles. Sorting by y then x gives reading order across a
        // grid.
        return GUIRecord.Last.Where(c => c.Kind == "label" && c.Rect.y > list.yMax + 20 && c.Rect.y < foot.y - 40 && c.Text.StartsWith(prefix) && !c.Text.Contains(" • "))
            .OrderBy(c => c.Rect.y).ThenBy(c => c.Rect.x).Select(c => c.Text).ToList();
    }

    /// <summary>
    /// Last picks the most recently drawn label with that name, which is the card in the explorer
    /// and not an earlier use of the name.
    /// </summary>
    static Vector2 Card(string name) => GUIRecord.Last.Last(c => c.Kind == "label" && c.Text == name).Rect.center;

    /// <summary>File > Open livery..., and opens the one card the search leaves.</summary>
    static void Open(string name)
    {
        World.Click("File");
        World.Click("Open livery...");
        Search(name);
        Game.Click(Card(name));
        World.Click("Open");
        WaitFor("Loaded livery (1 layers)");
    }

    /// <summary>The screen rectangle the lines drawn over the view enclose (a box, its stem and knobs).</summary>
    static Rect Lines()
    {
        // Only white line textures between x 200 and 1300 and y 60 and 860 are taken. Their outer
        // bounds give one rectangle.
        var lines = GUIRecord.Last.Where(c => c.Kind == "texture" && c.Text == "UnityWhite" && c.Rect.x > 200 && c.Rect.x < 1300 && c.Rect.y > 60 && c.Rect.y < 860).Select(c => c.Rect).ToList();
        return Rect.MinMaxRect(lines.Min(r => r.xMin), lines.Min(r => r.yMin), lines.Max(r => r.xMax), lines.Max(r => r.yMax));
    }

    struct Box { public float Left, Right, Top, Bottom; public Vector2 Centre, Spin; }

    /// <summary>The selected group's box in a straight view: its outline, and the turn knob on the stem above it.</summary>
    static Box GroupBox()
    {
        // The lines are filtered like in Lines but without the y limits.
        var lines = GUIRecord.Last.Where(c => c.Kind == "texture" && c.Text == "UnityWhite" && c.Rect.x > 200 && c.Rect.x < 1300).Select(c => c.Rect).ToList();
        // The wider-than-tall lines are the box's top and bottom edges. Together they bound the
        // outline.
        Rect across = lines.Where(r => r.width > r.height).Aggregate((a, b) => Rect.MinMaxRect(Mathf.Min(a.xMin, b.xMin), Mathf.Min(a.yMin, b.yMin), Mathf.Max(a.xMax, b.xMax), Mathf.Max(a.yMax, b.yMax)));
        var box = new Box { Left = across.xMin, Right = across.xMax, Top = across.yMin, Bottom = across.yMax };
        box.Centre = new Vector2((box.Left + box.Right) / 2, (box.Top + box.Bottom) / 2);
        // The knob's y is the highest point of any line, the top of the stem above the box.
        box.Spin = new Vector2(box.Centre.x, lines.Min(r => r.yMin));
        return box;
    }

    static string[] Rgb()
    {
        return new[] { "R", "G", "B" }.Select(n =>
        {
            Rect label = GUIRecord.Last.First(c => c.Text == n && c.Rect.x > 1300).Rect;
            // Each value is the control starting at its letter label's right edge, within 30
            // pixels and on the same row within 3 pixels.
            return GUIRecord.Last.First(c => c.Rect.x >= label.xMax - 1 && c.Rect.x < label.xMax + 30 && Mathf.Abs(c.Rect.y - label.y) < 3).Text;
        }).ToArray();
    }

    /// <summary>A picture tile in the browser, by the name shown under it.</summary>
    static Vector2 Tile(string name) => GUIRecord.Last.Last(c => c.Kind == "label" && c.Text == name).Rect.center + new Vector2(0, -40);

    /// <summary>Types a folder into the browser's folder box in place of the one shown.</summary>
    static void TypeFolder(string folder)
    {
        // The folder box is the only field whose text starts with "/".
        DrawnControl box = GUIRecord.Last.First(c => c.Kind.StartsWith("field") && c.Text.StartsWith("/"));
        World.Retype(box, folder);
        Game.Frames(2);
    }

    /// <summary>The text tool's font list, opened from the font row in Properties.</summary>
    static void OpenFontList()
    {
        // If the Import font... button is visible, the list is already open and another click is
        // not needed.
        if (World.Shows("Import font...")) return;
        Rect font = GUIRecord.Last.First(c => c.Text == "Font" && c.Rect.x > 1300).Rect;
        // The control just right of the "Font" label, on its row, opens the list.
        Game.Click(GUIRecord.Last.First(c => c.Rect.x >= font.xMax - 1 && Mathf.Abs(c.Rect.y - font.y) < 3).Rect.center);
    }

    /// <summary>Font list > Import font..., and picks the file from the computer's DejaVu folder.</summary>
    static void ImportFont(string file)
    {
        OpenFontList();
        World.Click("Import font...");
        // The file is taken from the computer's DejaVu TrueType folder, so that folder must hold
        // the requested file.
        TypeFolder("/usr/share/fonts/truetype/dejavu");
        Game.Click(Game.Find(file));
    }
}

/*
 * Livery ZIP export and import (LiveryArchive): a saved livery packed, written, checked and
 * installed again, and archives that Inspect must refuse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using LiveryStudio;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test gets its own temporary game root holding an empty livery library. The tests drive
/// LiveryArchive from saving through Prepare, WriteZip, Inspect and Install, and also hand Inspect
/// damaged or incomplete ZIPs.
/// </summary>
public class LiveryArchiveTests : IDisposable
{
    /// <summary>
    /// gameRoot is read by the field initializer, before the constructor replaces
    /// KSPUtil.ApplicationRootPath, so it keeps the previous root for Dispose to put back.
    /// </summary>
    readonly string root, library, gameRoot = KSPUtil.ApplicationRootPath;

    public LiveryArchiveTests()
    {
        // A new GUID, written as 32 hex digits without hyphens, gives every test instance its own
        // folder, so tests never see each other's files.
        root = Path.Combine(Path.GetTempPath(), "livery-archive-" + Guid.NewGuid().ToString("N"));
        // The game root points at the temporary folder, ending with a separator, until Dispose
        // restores it.
        KSPUtil.ApplicationRootPath = root + Path.DirectorySeparatorChar;
        // The library sits in the GameData/LiveryStudio/PluginData/Liveries layout under the
        // temporary root.
        library = Path.Combine(root, "GameData", "LiveryStudio", "PluginData", "Liveries");
        Directory.CreateDirectory(library);
    }

    /// <summary>
    /// The recursive delete also removes the ZIPs, the font folder and OtherLibrary made under
    /// root.
    /// </summary>
    public void Dispose() { Directory.Delete(root, true); KSPUtil.ApplicationRootPath = gameRoot; }

    /// <summary>
    /// Red is shade and blue is 255 minus shade, so shade 10 gives red 10 and blue 245. Green
    /// counts through 0..250 by pixel index. Different sizes and shades give every picture distinct
    /// bytes, so byte comparisons show which picture ended up where.
    /// </summary>
    static byte[] Png(int w, int h, byte shade)
    {
        // The texture is RGBA32 with no mipmaps.
        var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
        var px = new Color32[w * h];
        for (int i = 0; i < px.Length; i++) px[i] = new Color32(shade, (byte)(i % 251), (byte)(255 - shade), 255);
        t.SetPixels32(px);
        t.Apply();
        return t.EncodeToPNG();
    }

    /// <summary>
    /// Saves a livery as LiveryPainter does: name.cfg holding LIVERY_PRESET, its pictures in the
    /// folder name with paths relative to the library, and thumb.png in that folder. Two layers
    /// share one picture; a paint sheet view has a colour and a material picture; a text object
    /// uses a file font and an image object has its own PNG.
    /// </summary>
    string SaveLivery(string name, Dictionary<string, byte[]> pictures)
    {
        string folder = Path.Combine(library, name);
        Directory.CreateDirectory(folder);
        // This is the single file that both LAYER nodes below point at.
        pictures["Top-000.png"] = Png(16, 8, 10);
        pictures["sheet-0-Left.png"] = Png(8, 8, 120);
        pictures["sheet-0-Left-material.png"] = Png(8, 8, 200);
        pictures["obj-7.png"] = Png(4, 4, 60);
        // Only the dictionary's pictures are written here. The caller keeps the dictionary to
        // compare bytes later.
        foreach (var p in pictures) File.WriteAllBytes(Path.Combine(folder, p.Key), p.Value);
        // The thumbnail is left out of the dictionary, so no test compares its bytes.
        File.WriteAllBytes(Path.Combine(folder, "thumb.png"), Png(32, 32, 90));
        var preset = new ConfigNode("LIVERY_PRESET");
        preset.AddValue("craft", "Test plane");
        preset.AddValue("building", "SPH");
        preset.AddValue("version", 2);
        preset.AddValue("title", name);
        // Top and Bottom both name Top-000.png, which gives Prepare a duplicate to store only
        // once.
        foreach (string view in new[] { "Top", "Bottom" })
        {
            var layer = preset.AddNode("LAYER");
            layer.AddValue("view", view);
            layer.AddValue("png", name + "/Top-000.png");
            layer.AddValue("name", "Stripes");
        }
        var sheet = preset.AddNode("PAINTSHEET");
        sheet.AddValue("name", "Paint 1");
        var v = sheet.AddNode("VIEW");
        v.AddValue("view", "Left");
        v.AddValue("png", name + "/sheet-0-Left.png");
        v.AddValue("material", name + "/sheet-0-Left-material.png");
        var text = preset.AddNode("OBJECT");
        text.AddValue("id", 6);
        text.AddValue("kind", "Text");
        text.AddValue("font", "file:Test Sans");
        var image = preset.AddNode("OBJECT");
        image.AddValue("id", 7);
        image.AddValue("png", name + "/obj-7.png");
        // The preset goes inside an unnamed root node, so the saved file holds LIVERY_PRESET at
        // its top level.
        var file = new ConfigNode();
        file.AddNode(preset);
        string path = Path.Combine(library, name + ".cfg");
        file.Save(path);
        return path;
    }

    string Font()
    {
        string fonts = Path.Combine(root, "Fonts");
        Directory.CreateDirectory(fonts);
        string path = Path.Combine(fonts, "TestSans-Regular.ttf");
        // Only the font's file path is passed to Prepare here. The bytes are fixed filler.
        File.WriteAllBytes(path, new byte[] { 0, 1, 0, 0, 0, 4, 0, 128, 0, 3, 0, 32, 1, 2, 3, 4 });
        return path;
    }

    string WriteFile(string name, byte[] bytes)
    {
        string path = Path.Combine(root, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public void Saved_livery_goes_through_a_zip_and_installs_under_a_new_name()
    {
        var pictures = new Dictionary<string, byte[]>();
        string saved = SaveLivery("Racer", pictures);
        string font = Font();

        // The font is passed separately from the saved preset, and FontCount reports how many
        // fonts were packed.
        LiveryArchive.Package packed = LiveryArchive.Prepare(saved, new[] { font });
        // The shared layer picture is stored once: four pictures, thumbnail, font, preset, manifest.
        Assert.Equal(8, packed.Files.Count);
        Assert.Equal(1, packed.FontCount);
        // Pictures are renamed under livery/images with numbers, and the shared layer picture
        // comes out as 000.png.
        Assert.Equal(pictures["Top-000.png"], packed.Files["livery/images/000.png"]);
        // The saved preset itself is left as it was.
        Assert.Equal("Racer/Top-000.png", LiveryArchive.ReadSavedDesign(saved).GetNode("LAYER").GetValue("png"));

        // Inspect takes a path, so the ZIP bytes are written to disk first.
        string zip = WriteFile("Racer.zip", LiveryArchive.WriteZip(packed));
        LiveryArchive.Package received = LiveryArchive.Inspect(zip);
        Assert.Equal("Racer", received.Name);
        Assert.Equal(1, received.FontCount);
        Assert.Equal(packed.Files.Count, received.Files.Count);
        // Every packed entry must come back byte for byte after the round trip.
        foreach (var entry in packed.Files) Assert.Equal(entry.Value, received.Files[entry.Key]);

        string other = Path.Combine(root, "OtherLibrary");
        Directory.CreateDirectory(other);
        // The install goes into a different library under a different name, so the pictures can't
        // keep their Racer/ paths.
        LiveryArchive.Install(received, other, "Racer 2");
        ConfigNode installed = LiveryArchive.ReadSavedDesign(Path.Combine(other, "Racer 2.cfg"));
        Assert.Equal("Racer 2", installed.GetValue("title"));
        var layers = installed.GetNodes("LAYER");
        // After the install, the two layers still share one picture path.
        Assert.Equal(layers[0].GetValue("png"), layers[1].GetValue("png"));
        // LocalPicture resolves a preset's picture path against the given library folder.
        Assert.Equal(pictures["Top-000.png"], File.ReadAllBytes(LiveryArchive.LocalPicture(other, layers[0].GetValue("png"))));
        ConfigNode view = installed.GetNode("PAINTSHEET").GetNode("VIEW");
        Assert.Equal(pictures["sheet-0-Left.png"], File.ReadAllBytes(LiveryArchive.LocalPicture(other, view.GetValue("png"))));
        Assert.Equal(pictures["sheet-0-Left-material.png"], File.ReadAllBytes(LiveryArchive.LocalPicture(other, view.GetValue("material"))));
        Assert.Equal(pictures["obj-7.png"], File.ReadAllBytes(LiveryArchive.LocalPicture(other, installed.GetNodes("OBJECT")[1].GetValue("png"))));
        Assert.True(File.Exists(Path.Combine(other, "Racer 2", "thumb.png")));

        // Installing under a name already in use fails and leaves no half-written files behind.
        Assert.ThrowsAny<IOException>(() => LiveryArchive.Install(received, other, "Racer 2"));
        // After the failed second install, only the first install's folder and cfg file are left.
        Assert.Equal(new[] { Path.Combine(other, "Racer 2") }, Directory.GetDirectories(other));
        Assert.Equal(new[] { Path.Combine(other, "Racer 2.cfg") }, Directory.GetFiles(other));
    }

    [Fact]
    public void Inspect_refuses_a_damaged_entry_an_unsafe_name_and_a_missing_picture()
    {
        // A fresh dictionary and font keep this test apart from the other one.
        LiveryArchive.Package packed = LiveryArchive.Prepare(SaveLivery("Racer", new Dictionary<string, byte[]>()), new[] { Font() });
        byte[] good = LiveryArchive.WriteZip(packed);

        // A CRC in the central directory that no longer matches its entry.
        byte[] damaged = (byte[])good.Clone();
        // The record for 001.png is located by its name, not by a fixed offset.
        int record = DirectoryRecord(damaged, "livery/images/001.png");
        // In a central directory record, the CRC-32 starts 16 bytes after the signature. XOR with
        // 0x55 changes that byte, so the stored CRC stops matching the data.
        damaged[record + 16] ^= 0x55;
        var e = Assert.Throws<InvalidDataException>(() => LiveryArchive.Inspect(WriteFile("damaged.zip", damaged)));
        Assert.Equal("Damaged archive entry: livery/images/001.png", e.Message);

        // An entry whose name would climb out of the images folder, written by another ZIP tool.
        var unsafeZip = new MemoryStream();
        // leaveOpen is true because the archive writes its central directory when disposed, and
        // unsafeZip must still be readable afterwards. The extra entry reuses the bytes of
        // 000.png, so only its name is wrong.
        using (var archive = new ZipArchive(unsafeZip, ZipArchiveMode.Create, true))
            foreach (var entry in new Dictionary<string, byte[]>(packed.Files) { ["livery/images/../../evil.png"] = packed.Files["livery/images/000.png"] })
                using (Stream s = archive.CreateEntry(entry.Key).Open()) s.Write(entry.Value, 0, entry.Value.Length);
        e = Assert.Throws<InvalidDataException>(() => LiveryArchive.Inspect(WriteFile("unsafe.zip", unsafeZip.ToArray())));
        Assert.Equal("Unexpected archive entry: livery/images/../../evil.png", e.Message);

        // A picture the preset refers to that the ZIP lacks.
        packed.Files.Remove("livery/images/002.png");
        e = Assert.Throws<InvalidDataException>(() => LiveryArchive.Inspect(WriteFile("missing.zip", LiveryArchive.WriteZip(packed))));
        Assert.Equal("The ZIP is missing a picture referenced by the livery.", e.Message);
    }

    /// <summary>Offset of the central directory record naming entry.</summary>
    static int DirectoryRecord(byte[] zip, string entry)
    {
        // Names are matched as UTF-8 bytes, the same encoding the ZIP stores them in here.
        byte[] name = System.Text.Encoding.UTF8.GetBytes(entry);
        // The loop stops once the fixed 46-byte record header plus the name would run past the end
        // of the array. A match needs the PK\1\2 signature, the low byte of the name length at
        // offset 28, and the name bytes from offset 46.
        for (int at = 0; at + 46 + name.Length <= zip.Length; at++)
            if (zip[at] == 0x50 && zip[at + 1] == 0x4b && zip[at + 2] == 1 && zip[at + 3] == 2 && zip[at + 28] == name.Length &&
                new ReadOnlySpan<byte>(zip, at + 46, name.Length).SequenceEqual(name))
                return at;
        // Reaching this line means no central directory record carries the name.
        throw new InvalidOperationException("No directory record for " + entry);
    }
}

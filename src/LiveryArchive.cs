/*
 * Builds shareable livery archives from a saved preset, and checks and installs archives received
 * from others. Prepare reads the preset, copies every picture it references into flat numbered
 * image entries and rewrites the references to match. It then adds the thumbnail, the fonts, the
 * rewritten preset and a manifest, and WriteZip compresses the result. Inspect works the other way
 * from ZIP bytes, checking names and sizes, CRCs, the manifest and preset, and the picture
 * references. Install writes a checked Package into a staging folder and moves it into place.
 * Every file passes through Add, so the count and size limits hold on both paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace LiveryStudio
{
    internal static class LiveryArchive
    {
        /// <summary>
        /// Byte limits: MaxZip caps the compressed archive, MaxTotal the sum of unpacked entries
        /// and MaxFile any single entry, while MaxFiles caps the entry count; the error messages
        /// quote them as 25, 80 and 16 MB and 500 files.
        /// </summary>
        const int MaxZip = 25000000, MaxTotal = 80000000, MaxFile = 16000000, MaxFiles = 500;
        const string Manifest = "manifest.cfg", Preset = "livery/preset.cfg", Images = "livery/images/";
        const string Thumbnail = "thumbnail.png", Fonts = "fonts/";

        /// <summary>
        /// Archive contents held in memory, filled by Prepare or Inspect and used by WriteZip or
        /// Install.
        /// </summary>
        internal sealed class Package
        {
            internal ConfigNode Design;
            /// <summary>
            /// Keys are archive paths compared without regard to case, so Add treats two entries
            /// that differ only in case as duplicates.
            /// </summary>
            internal readonly Dictionary<string, byte[]> Files =
                new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            internal long Bytes;
            internal int FontCount;
            internal string Name { get { return LiveryNames.Clean(Design.GetValue("title")); } }
        }

        /// <summary>
        /// Yields every node and key that can hold a picture path, so Prepare, Inspect and Install
        /// all rewrite or check the same set. A VIEW gives both its png and material values, and an
        /// OBJECT counts only when it has a png value.
        /// </summary>
        static IEnumerable<KeyValuePair<ConfigNode, string>> Pictures(ConfigNode preset)
        {
            foreach (ConfigNode node in preset.GetNodes("LAYER"))
                yield return new KeyValuePair<ConfigNode, string>(node, "png");
            foreach (ConfigNode sheet in preset.GetNodes("PAINTSHEET"))
                foreach (ConfigNode view in sheet.GetNodes("VIEW")) {
                    yield return new KeyValuePair<ConfigNode, string>(view, "png");
                    yield return new KeyValuePair<ConfigNode, string>(view, "material");
                }
            foreach (ConfigNode obj in preset.GetNodes("OBJECT"))
                if (obj.HasValue("png")) yield return new KeyValuePair<ConfigNode, string>(obj, "png");
        }

        /// <summary>
        /// Returns the child node called name; the brace scan before ConfigNode.Parse rejects
        /// unbalanced braces and nesting deeper than 24.
        /// </summary>
        static ConfigNode ReadNode(byte[] bytes, string name)
        {
            if (bytes.Length > 1000000) throw new InvalidDataException("The livery metadata is too large.");
            // The strict encoding throws on invalid UTF-8, and a leading byte order mark is
            // dropped before parsing.
            string text = Utf8.GetString(bytes).TrimStart('\uFEFF');
            int depth = 0;
            foreach (string raw in text.Split('\n')) {
                string line = raw.Trim();
                int comment = line.IndexOf("//", StringComparison.Ordinal);
                if (comment >= 0) line = line.Substring(0, comment);
                foreach (char c in line) {
                    if (c == '{') depth++;
                    if (c == '}') depth--;
                    if (depth < 0 || depth > 24) throw new InvalidDataException("Invalid structure in " + name + ".");
                }
            }
            if (depth != 0) throw new InvalidDataException("Invalid structure in " + name + ".");
            ConfigNode data = ConfigNode.Parse(text);
            ConfigNode node = data == null ? null : data.GetNode(name);
            if (node == null) throw new InvalidDataException("Missing " + name + ".");
            return node;
        }

        internal static ConfigNode ReadSavedDesign(string path)
        {
            ConfigNode design = ReadNode(ReadFile(path), "LIVERY_PRESET");
            CheckVersion(design);
            return design;
        }
        static void CheckVersion(ConfigNode design)
        {
            string version = design.GetValue("version");
            if (version != "1" && version != "2") throw new InvalidDataException("Unsupported livery preset version.");
        }

        /// <summary>
        /// Works on a fresh copy of the preset read from disk, so rewriting its picture references
        /// leaves the saved file untouched. The preset entry is added after the loop because it
        /// must carry the rewritten archive paths.
        /// </summary>
        internal static Package Prepare(string path, IEnumerable<string> fonts)
        {
            var package = new Package { Design = ReadSavedDesign(path) };
            string library = Path.GetDirectoryName(path);
            var titled = new Dictionary<string, string>(StringComparer.Ordinal);
            // Pictures are numbered in first-seen order of their resolved full path. For example,
            // two layers that use one file and a view that uses another give 000.png, 000.png and
            // 001.png, and the shared file is stored once.
            foreach (var item in Pictures(package.Design)) {
                string source = LocalPicture(library, item.Key.GetValue(item.Value));
                string target;
                if (!titled.TryGetValue(source, out target)) {
                    target = Images + titled.Count.ToString("D3") + ".png";
                    titled.Add(source, target);
                    Add(package, target, ReadFile(source), Path.GetFileName(source));
                }
                // Points the reference at the archive entry, which is what Inspect later matches
                // against the ZIP's file list.
                item.Key.SetValue(item.Value, target, false);
            }
            // The optional thumbnail sits in a folder named after the preset file, so mustExist is
            // false here.
            string thumb = LocalPicture(library, Path.GetFileNameWithoutExtension(path) + "/thumb.png", false);
            if (File.Exists(thumb)) Add(package, Thumbnail, ReadFile(thumb), Thumbnail);
            foreach (string font in fonts) {
                string entry = Fonts + Path.GetFileName(font);
                if (!EntryAllowed(entry)) throw new InvalidDataException("This font filename cannot be shared: " + Path.GetFileName(font));
                Add(package, entry, ReadFile(font), Path.GetFileName(font));
            }
            Add(package, Preset, Utf8.GetBytes(package.Design.ToString()), Preset);
            var manifest = new ConfigNode("LIVERY_ARCHIVE");
            manifest.AddValue("version", "1");
            manifest.AddValue("title", package.Name);
            Add(package, Manifest, Utf8.GetBytes(manifest.ToString()), Manifest);
            return package;
        }

        /// <summary>
        /// Turns a preset-relative picture path into a full path inside library. It rejects rooted
        /// paths, names that are not PNG, and any path that leaves the library or passes through a
        /// reparse point.
        /// </summary>
        internal static string LocalPicture(string library, string relative, bool mustExist = true)
        {
            if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative))
                throw new InvalidDataException("The livery contains an invalid picture path.");
            string root = Path.GetFullPath(library).TrimEnd(Path.DirectorySeparatorChar);
            string file = Path.GetFullPath(Path.Combine(root, relative.Replace('\\', Path.DirectorySeparatorChar)));
            // Comparing with a trailing separator stops a sibling folder such as library2 from
            // passing as part of library; a path like ../other/x.png resolves outside root and is
            // rejected.
            if (!file.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) ||
                !file.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The livery refers to a picture outside its library.");
            // Walks from the file up to root, without checking root itself, and tests each
            // existing part for the reparse point attribute.
            for (string item = file; item != root; item = Path.GetDirectoryName(item))
                if ((Directory.Exists(item) || File.Exists(item)) &&
                    (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("The livery refers to a linked picture path.");
            if (mustExist && !File.Exists(file)) throw new FileNotFoundException("Picture is missing: " + Path.GetFileName(file));
            return file;
        }

        static byte[] ReadFile(string file)
        {
            using (FileStream stream = File.OpenRead(file)) return Read(stream, stream.Length, Path.GetFileName(file));
        }
        /// <summary>
        /// Reads exactly length bytes. A short stream fails as truncated and a single extra byte
        /// fails as oversized, so a wrong declared size is caught either way. The cast to int is
        /// sound because the callers pass either MaxFile or MaxZip as limit.
        /// </summary>
        static byte[] Read(Stream stream, long length, string entry, int limit = MaxFile)
        {
            if (length <= 0 || length > limit) throw new InvalidDataException(entry + " is empty or exceeds 16 MB.");
            byte[] output = new byte[(int)length];
            int offset = 0;
            while (offset < output.Length) {
                int read = stream.Read(output, offset, output.Length - offset);
                if (read == 0) throw new InvalidDataException("Truncated archive entry: " + entry);
                offset += read;
            }
            if (stream.ReadByte() != -1) throw new InvalidDataException("Entry exceeds its declared size: " + entry);
            return output;
        }
        /// <summary>
        /// Both packing and inspecting add every file through here, so the duplicate, count and
        /// total-size checks apply to both.
        /// </summary>
        static void Add(Package data, string path, byte[] bytes, string label)
        {
            if (data.Files.ContainsKey(path)) throw new InvalidDataException("Duplicate file: " + label);
            // The 500th entry is still accepted. The 501st entry, or one that pushes the total
            // past MaxTotal, fails, and the message names the largest entry added so far to help
            // shrink the livery.
            if (data.Files.Count == MaxFiles || data.Bytes + bytes.Length > MaxTotal) {
                var sizes = new List<KeyValuePair<string, byte[]>>(data.Files);
                sizes.Sort((a, b) => b.Value.Length.CompareTo(a.Value.Length));
                string largest = sizes.Count == 0 ? "" : " Largest archive entry so far: " + sizes[0].Key + ".";
                throw new InvalidDataException("The livery exceeds 500 files or 80 MB unpacked at " + label + "." + largest);
            }
            data.Files.Add(path, bytes);
            data.Bytes += bytes.Length;
            if (path.StartsWith(Fonts, StringComparison.Ordinal)) data.FontCount++;
        }
        /// <summary>
        /// Allows the three fixed entries, or a flat file name under images or fonts that
        /// LiveryNames.Clean leaves unchanged, with .png for images and .ttf or .otf for fonts. For
        /// example, fonts/a.ttf passes while fonts/a/b.ttf fails on the slash.
        /// </summary>
        static bool EntryAllowed(string path)
        {
            if (path == Manifest || path == Preset || path == Thumbnail) return true;
            bool image = path.StartsWith(Images, StringComparison.Ordinal);
            if (!image && !path.StartsWith(Fonts, StringComparison.Ordinal)) return false;
            string name = path.Substring(image ? Images.Length : Fonts.Length);
            if (name != LiveryNames.Clean(name) || name.IndexOfAny(new[] { '/', '\\' }) >= 0) return false;
            string extension = Path.GetExtension(name).ToLowerInvariant();
            return image ? extension == ".png" : extension == ".ttf" || extension == ".otf";
        }

        /// <summary>
        /// Nothing is decompressed until every entry name and declared size has passed, including
        /// the running total. Decompression then uses exact-length reads and CRC checks, followed
        /// by manifest and preset parsing and the picture cross-checks.
        /// </summary>
        internal static Package Inspect(string path)
        {
            var package = new Package();
            byte[] bytes;
            using (var stream = File.OpenRead(path)) {
                if (stream.Length > MaxZip) throw new InvalidDataException("The ZIP exceeds 25 MB.");
                bytes = Read(stream, stream.Length, Path.GetFileName(path), MaxZip);
            }
            List<SimpleZip.Entry> entries = SimpleZip.List(bytes, MaxFiles);
            long total = 0;
            foreach (var item in entries) {
                if (!EntryAllowed(item.Name)) throw new InvalidDataException("Unexpected archive entry: " + item.Name);
                if (item.Length <= 0 || item.Length > MaxFile) throw new InvalidDataException(item.Name + " is empty or exceeds 16 MB.");
                total += item.Length;
                if (total > MaxTotal) throw new InvalidDataException("The ZIP exceeds 80 MB unpacked.");
            }
            // Read holds each entry to the length declared in the listing, so one that inflates to
            // more than it claims fails before its CRC is compared.
            foreach (var item in entries) using (Stream stream = SimpleZip.Open(bytes, item)) {
                byte[] content = Read(stream, item.Length, item.Name);
                if (SimpleZip.Crc(content) != item.Crc) throw new InvalidDataException("Damaged archive entry: " + item.Name);
                Add(package, item.Name, content, item.Name);
            }
            byte[] manifest;
            if (!package.Files.TryGetValue(Manifest, out manifest) || ReadNode(manifest, "LIVERY_ARCHIVE").GetValue("version") != "1")
                throw new InvalidDataException("Unsupported livery archive.");
            byte[] data;
            if (!package.Files.TryGetValue(Preset, out data)) throw new InvalidDataException("The ZIP contains no livery preset.");
            package.Design = ReadNode(data, "LIVERY_PRESET");
            CheckVersion(package.Design);
            // The check runs both ways: every picture reference must name an existing image entry,
            // and every image entry except the thumbnail must be referenced.
            var referenced = new HashSet<string>(StringComparer.Ordinal);
            var present = new HashSet<string>(package.Files.Keys, StringComparer.Ordinal);
            foreach (var item in Pictures(package.Design)) {
                string picture = item.Key.GetValue(item.Value) ?? "";
                if (!picture.StartsWith(Images, StringComparison.Ordinal) || !present.Contains(picture))
                    throw new InvalidDataException("The ZIP is missing a picture referenced by the livery.");
                referenced.Add(picture);
            }
            foreach (var file in package.Files) if (file.Key == Thumbnail || file.Key.StartsWith(Images, StringComparison.Ordinal)) {
                if (file.Key != Thumbnail && !referenced.Contains(file.Key)) throw new InvalidDataException("The ZIP contains an unused livery picture.");
                ImageFile.Kind kind;
                int width, height;
                // Every image must be a valid PNG, and the thumbnail is also limited to 1024
                // pixels on each side.
                if (ImageFile.Problem(file.Value, file.Key, out kind) != null || kind != ImageFile.Kind.Png ||
                    (file.Key == Thumbnail && (!ImageFile.Size(file.Value, kind, out width, out height) || width > 1024 || height > 1024)))
                    throw new InvalidDataException("Invalid PNG: " + file.Key);
            }
            return package;
        }

        /// <summary>
        /// Uses the same compressed limit that Inspect enforces, so an archive written here can be
        /// read back in.
        /// </summary>
        internal static byte[] WriteZip(Package package)
        {
            byte[] zip = SimpleZip.Write(package.Files);
            if (zip.Length > MaxZip) throw new InvalidDataException("The compressed ZIP exceeds 25 MB.");
            return zip;
        }

        /// <summary>
        /// Creates path only if it does not already exist. If writing fails, the partial file is
        /// deleted before the exception is rethrown.
        /// </summary>
        internal static void WriteNew(string path, byte[] data)
        {
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) try {
                    stream.Write(data, 0, data.Length);
                    stream.Flush();
                } catch { stream.Dispose(); File.Delete(path); throw; }
        }

        /// <summary>
        /// Picture references are rewritten to name/asset- plus the entry's file name, which
        /// matches the files written into the staging folder. If any step fails, the finally block
        /// removes the written files, the folder wherever it ended up, and the temp preset.
        /// </summary>
        internal static void Install(Package package, string library, string name)
        {
            string final = Path.Combine(library, name), meta = final + ".cfg";
            string part = Path.Combine(library, ".import-" + Guid.NewGuid().ToString("N")), temp = part + ".tmp";
            var written = new List<string>();
            bool directoryMoved = false, complete = false;
            // Working on a copy leaves package.Design unchanged, so the same package can be
            // installed again under another name.
            ConfigNode preset = package.Design.CreateCopy();
            preset.SetValue("title", name, true);
            foreach (var item in Pictures(preset))
                item.Key.SetValue(item.Value, name + "/asset-" + Path.GetFileName(item.Key.GetValue(item.Value)), false);
            Directory.CreateDirectory(part);
            try {
                foreach (var file in package.Files)
                    if (file.Key == Thumbnail || file.Key.StartsWith(Images, StringComparison.Ordinal)) {
                        string entry = file.Key == Thumbnail ? "thumb.png" : "asset-" + Path.GetFileName(file.Key);
                        WriteNew(Path.Combine(part, entry), file.Value);
                        written.Add(entry);
                    }
                WriteNew(temp, Utf8.GetBytes(preset.ToString()));
                // Directory.Move and File.Move throw if the target already exists, so an existing
                // livery with this name is not overwritten.
                Directory.Move(part, final);
                directoryMoved = true;
                File.Move(temp, meta);
                complete = true;
            } finally {
                if (!complete) {
                    foreach (string entry in written) File.Delete(Path.Combine(directoryMoved ? final : part, entry));
                    // A non-recursive delete is enough here because every file written into the
                    // folder is listed in written and has just been removed.
                    Directory.Delete(directoryMoved ? final : part, false);
                    File.Delete(temp);
                }
            }
        }
        /// <summary>
        /// Writes no byte order mark, and throws on invalid input bytes instead of replacing them.
        /// </summary>
        static readonly System.Text.UTF8Encoding Utf8 = new System.Text.UTF8Encoding(false, true);
    }
}

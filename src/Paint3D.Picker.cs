/*
 * Runs the in-scene picture picker and works out which attached parts share a round body with a
 * painted wrap. Opening the picker resets the browse state and nulls fileFolderListed and
 * browseKey. The next DrawFileDialog then rereads the folder through ListFolder and lays out the
 * grid again through BuildBrowseItems. Drawing paints only the laid-out items inside the scroll
 * view and queues their missing thumbnails, which LoadOneThumb fills a few milliseconds per frame.
 * A click goes through ChooseFile, which picks archive, font, stamp or image loading from the mode
 * flags. The wrap half walks parent and child links from a host part, caches close neighbours as
 * 1-based ids into partIndex, and tests each one for a matching axis and radius.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using UnityEngine;

namespace LiveryStudio
{
    public sealed partial class Paint3D : MonoBehaviour
    {
        /// <summary>
        /// Opens the image picker in place: the same dialog, laid out on top of whatever is
        /// open.
        /// </summary>
        void OpenFiles(bool forStamp)
        {
            // A file-picker mode left open must not trap the stamp dialog inside it.
            if (filesForFont || filesForArchive) { filesForFont = filesForArchive = false; browseDir = imageDir; inLibrary = imagesInLibrary; }
            // ChooseFile reads filesForStamp to decide whether the chosen file becomes a stamp or
            // a placed image.
            filesForStamp = forStamp;
            filesOpen = true;
            menu = null;
            fontsOpen = false;
            // Nulling fileFolderListed and browseKey makes the next draw list the folder again and
            // redo the layout, even when browseDir is unchanged.
            fileFolderListed = null;
            showRecent = false;
            libraryQuery = "";
            // With libraryAll null, IndexLibrary walks the library again, so pictures added since
            // the last opening appear.
            libraryAll = null;
            browseKey = null;
            fileScroll = Vector2.zero;
            // Start somewhere sensible the first time: the library, since that is where the
            // good pictures are.
            if (string.IsNullOrEmpty(browseDir) || !Directory.Exists(browseDir))
            {
                // An existing library pulls the first opening into it, and an inLibrary that is
                // already true stays true.
                inLibrary = inLibrary || HasLibrary;
                // StampDir is used inside the library, or for a stamp whenever the folder exists;
                // otherwise the start is the Pictures folder found by FirstFolder.
                browseDir = (inLibrary || (forStamp && Directory.Exists(StampDir)))
                    ? StampDir : FirstFolder("Pictures", Environment.SpecialFolder.MyPictures);
            }
        }

        /// <summary>
        /// Opens the operating system's own file picker, so you can choose a file from
        /// anywhere. Hands the chosen file to <paramref name="choose"/> and closes the
        /// in-scene dialog, which would otherwise be sitting open behind it.
        ///
        /// Returns false when the native dialog is unavailable, so the caller can fall back
        /// to the in-scene one rather than leaving you with nothing.
        /// </summary>
        bool PickFromComputer(string title, string filter, Action<string> choose)
        {
            // Start where you were rather than at the system default each time.
            string chosen;
            if (!NativeFileDialog.Open(title, filter, computerFolder, out chosen)) return false;
            if (chosen == null) return true;   // cancelled: leave things as they were

            // GetDirectoryName throws ArgumentException on a malformed path; the remembered folder
            // is then left as it was.
            try { computerFolder = Path.GetDirectoryName(chosen); } catch (ArgumentException) { }

            // fileError is cleared before choose, so any text it holds afterwards came from this
            // choice and can be moved into status.
            fileError = "";
            // The mode flags are cleared first, so ChooseFile treats a native pick as a picture
            // and never as an archive or a font.
            filesForFont = filesForArchive = false;
            choose(chosen);
            // This closes the picker even when choose left it open, as ChooseFile does for a
            // failed stamp, so an error survives only through status.
            filesOpen = false;
            if (fileError.Length > 0) status = fileError;
            return true;
        }

        /// <summary>
        /// Chooses a picture with the system's file picker, falling back to the in-scene
        /// picker when that is unavailable.
        /// </summary>
        void ChooseImage(bool forStamp)
        {
            // The lambda sets filesForStamp itself because the in-scene picker may never have been
            // opened to set it; when the native dialog is missing, OpenFiles sets it instead.
            if (PickFromComputer("Choose an image", PictureFilter,
                file => { filesForStamp = forStamp; ChooseFile(file); })) return;
            OpenFiles(forStamp);
        }

        /// <summary>Opens the picker straight into the library, which is where pictures live.</summary>
        void OpenLibrary(bool forStamp)
        {
            OpenFiles(forStamp);
            // OpenFiles may leave browseDir on a computer folder; this moves to the library root
            // with inLibrary true, and does nothing when StampDir is missing.
            if (Directory.Exists(StampDir)) BrowseImageFolder(StampDir, true);
        }

        /// <summary>Reads the folder on screen into the two lists the picker draws from.</summary>
        void ListFolder()
        {
            // The listed folder is recorded before reading, so a folder that fails is not read
            // again every frame; DrawFileDialog calls here only when browseDir differs from it.
            fileFolderListed = browseDir;
            // The lists are about to change, so the cached layout key is dropped.
            browseKey = null;
            folderList.Clear();
            fileList.Clear();
            fileError = "";

            try
            {
                if (!Directory.Exists(browseDir)) { fileError = inLibrary ? "The Stamps library folder is missing." : "Folder not found."; return; }

                // Inside the library, reparse-point folders are left out, the same rule
                // IndexLibrary's walk follows.
                foreach (string d in Directory.EnumerateDirectories(browseDir))
                    if (VisibleImageFolder(d) && !(inLibrary && LinkedFolder(d))) folderList.Add(d);

                // Which files count depends on the mode: .zip only for archives, font files for
                // fonts, otherwise pictures. Outside the library, refused formats are listed too,
                // though LoadOneThumb never decodes them.
                foreach (string f in Directory.EnumerateFiles(browseDir))
                    if (filesForArchive ? string.Equals(Path.GetExtension(f), ".zip", StringComparison.OrdinalIgnoreCase)
                        : filesForFont ? FontFile(f) : PickerImage(f, !inLibrary)) fileList.Add(f);
            }
            catch (Exception e) { fileError = "Cannot read this folder: " + e.Message; }

            // Sorting also runs after an error, over whatever was gathered before the exception.
            folderList.Sort(StringComparer.OrdinalIgnoreCase);
            fileList.Sort(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A real folder that people can create and browse. Folders whose names begin with
        /// "." or "$" are hidden support areas and are left out.
        /// </summary>
        static bool VisibleImageFolder(string path)
        {
            // Only the last path segment is tested, so Pics/.cache is hidden while Pics/cache is
            // shown.
            string name = Path.GetFileName(path);
            return !name.StartsWith(".", StringComparison.Ordinal) &&
                   !name.StartsWith("$", StringComparison.Ordinal);
        }

        static bool LinkedFolder(string path)
        {
            // Reparse points cover symbolic links and junctions; skipping them keeps a recursive
            // walk from following a link back into a folder already visited.
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }

        static bool PickerImage(string path, bool includeUnsupported)
        {
            // The extension is lowercased before the lookup, so .PNG and .png match the same
            // entry; the Refused list counts only when includeUnsupported is set.
            string e = Path.GetExtension(path).ToLowerInvariant();
            return Array.IndexOf(ImageFile.Extensions, e) >= 0 ||
                   (includeUnsupported && Array.IndexOf(ImageFile.Refused, e) >= 0);
        }

        /// <summary>
        /// Lists every picture in the library, once, until the picker is opened again.
        /// </summary>
        void IndexLibrary()
        {
            // libraryAll doubles as the done flag; OpenFiles nulls it, so the walk runs once per
            // opening of the picker.
            if (libraryAll != null) return;
            libraryAll = new List<string>();
            // Categories are reset with the index, so DrawPlaces never shows categories left from
            // an older walk.
            libraryCategories = new List<string>();
            // A missing library leaves both lists empty but not null, so later calls return at
            // once.
            if (!Directory.Exists(StampDir)) return;

            // Walk the whole library. Folders directly inside <see cref="StampDir"/> become
            // the categories on the Places bar.
            var stack = new Stack<string>();
            // An explicit stack walks the tree depth-first without recursion; the visiting order
            // does not matter because both lists are sorted at the end.
            stack.Push(StampDir);
            while (stack.Count > 0)
            {
                string d = stack.Pop();
                // A folder that cannot be read records fileError, and the walk carries on with the
                // rest of the stack.
                try
                {
                    foreach (string f in Directory.EnumerateFiles(d))
                        if (PickerImage(f, false)) libraryAll.Add(f);

                    foreach (string sub in Directory.EnumerateDirectories(d))
                    {
                        if (!VisibleImageFolder(sub) || LinkedFolder(sub)) continue;
                        stack.Push(sub);
                        // Only the first folder popped is StampDir itself, so only its direct
                        // subfolders become categories.
                        if (d == StampDir) libraryCategories.Add(sub);   // one per top folder
                    }
                }
                catch (Exception e) { fileError = "Some Library folders could not be read: " + e.Message; }
            }

            libraryAll.Sort(StringComparer.OrdinalIgnoreCase);
            libraryCategories.Sort(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Makes sure a folder path ends with a separator, so prefix matching can't
        /// accidentally treat "Decals" and "Decals Old" as the same tree.</summary>
        static string Inside(string folder)
        {
            // Any trailing separators are trimmed before one is added: Stamps/Decals and
            // Stamps/Decals/ both become Stamps/Decals plus one separator, which Stamps/Decals
            // Old/x.png does not start with.
            return folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
        }

        /// <summary>Every library image at or below <paramref name="folder"/>, at any depth.</summary>
        List<string> LibraryUnder(string folder)
        {
            // This filters the cached index, so IndexLibrary must have filled libraryAll first;
            // the match is case-insensitive on the whole path prefix.
            string prefix = Inside(folder);
            return libraryAll.FindAll(f => f.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Opens a folder's own pictures, in place, and scrolls back to the top.</summary>
        void BrowseImageFolder(string folder, bool library)
        {
            // Only state changes here: fileFolderListed null makes the next DrawFileDialog list
            // the folder, and browseKey null forces a fresh layout.
            browseDir = folder;
            inLibrary = library;
            showRecent = false;
            fileFolderListed = null;
            browseKey = null;
            libraryQuery = "";          // "which folder am I in", not a half-finished search
            fileScroll = Vector2.zero;
        }

        /// <summary>Shows the pictures used most recently, which is usually the one wanted next.</summary>
        void ShowRecent()
        {
            // browseDir and inLibrary are kept, and the folder is not listed again, because Recent
            // draws from recentImages rather than from the folder lists.
            showRecent = true;
            libraryQuery = "";
            fileScroll = Vector2.zero;
            browseKey = null;
        }

        /// <summary>Remembers a chosen picture, most recent first, without storing the picture itself.</summary>
        void AddRecent(string file)
        {
            // Removing any case-insensitive match first keeps one entry per file and moves a
            // re-chosen file to the front. With RecentLimit 3, [b,c,d] plus c gives [c,b,d], and
            // then e gives [e,c,b,d], trimmed to [e,c,b].
            recentImages.RemoveAll(f => string.Equals(f, file, StringComparison.OrdinalIgnoreCase));
            recentImages.Insert(0, file);
            if (recentImages.Count > RecentLimit) recentImages.RemoveRange(RecentLimit, recentImages.Count - RecentLimit);
            SavePrefs();
        }

        /// <summary>
        /// Opens the folder on screen in the computer's own file manager, so pictures can be
        /// copied, sorted or tidied away without leaving KSP.
        /// </summary>
        void OpenImageFolder()
        {
            try
            {
                // GetFullPath turns a relative browseDir into an absolute one and throws on
                // malformed text typed into the folder box; the catch turns that into fileError.
                string folder = Path.GetFullPath(browseDir);
                if (!Directory.Exists(folder)) { fileError = "Folder not found."; return; }
                OpenLocalFolder(folder);
                // An earlier error is cleared only after the folder was handed over without an
                // exception.
                fileError = "";
            }
            catch (Exception e) { fileError = "Cannot open this folder: " + e.Message; }
        }

        static void OpenLocalFolder(string folder)
        {
            string path = Path.GetFullPath(folder);
            // Outside Windows the folder goes to Application.OpenURL as a file URI, built from the
            // absolute path that Uri requires.
            if (Application.platform != RuntimePlatform.WindowsPlayer)
            {
                Application.OpenURL(new Uri(path).AbsoluteUri);
                return;
            }

            // On Windows, shell-executing a folder path opens it in the file manager; the using
            // releases the Process handle at once without waiting on the window.
            var startInfo = new ProcessStartInfo();
            startInfo.FileName = path;
            startInfo.UseShellExecute = true;
            using (Process.Start(startInfo)) { }
        }

        /// <summary>
        /// Fills in thumbnails for a few milliseconds per frame. Loading them all at once stalls
        /// the game for seconds, and a stall while scrolling is exactly the moment it is most noticeable.
        /// </summary>
        void LoadOneThumb()
        {
            // Thumbnails are built only while the picker is open; otherwise the queue is left
            // untouched.
            if (!filesOpen) return;
            var spent = Stopwatch.StartNew();
            // The 6 ms budget is checked before each file, so one slow image can overrun it, and
            // at least one file is tried whenever the queue is not empty.
            while (thumbQueue.Count > 0 && spent.ElapsedMilliseconds < 6)
            {
                string file = thumbQueue.Dequeue();
                // Each repaint refills the queue, so repeats are common, and entries already built
                // are skipped cheaply.
                if (fileThumbs.ContainsKey(file)) continue;
                Color32[] px; int w, h;
                Texture2D thumb = null;
                try
                {
                    // Refused formats and files of 20,000,000 bytes or more are never decoded and
                    // end up with a null entry.
                    if (Array.IndexOf(ImageFile.Refused, Path.GetExtension(file).ToLowerInvariant()) < 0 &&
                        new FileInfo(file).Length < 20000000L && LoadImagePixels(file, out px, out w, out h))
                        thumb = Shrink(px, w, h, ThumbPixels);
                }
                catch (Exception e) { UnityEngine.Debug.LogWarning("[Studio] thumbnail: " + e.Message); }
                fileThumbs[file] = thumb;   // remember a failure too, so it isn't retried every frame
            }
        }

        /// <summary>
        /// Lays out everything the window is about to draw, once, when one of the things
        /// that decide the layout has actually changed: the folder, the search, the scroll
        /// width, the thumbnail size, or something being added to the recent list.
        /// </summary>
        void BuildBrowseItems(float width, string query)
        {
            // The key joins every input that moves a tile. List lengths are used rather than
            // contents, which is enough because ListFolder nulls browseKey whenever it rereads the
            // lists.
            string key = showRecent + "|" + inLibrary + "|" + browseDir + "|" + query + "|" +
                thumbSize + "|" + width + "|" + recentImages.Count + "|" + fileList.Count + "|" + folderList.Count;
            if (key == browseKey) return;
            browseKey = key;

            browseItems.Clear();
            bool pictures = PicturesWanted;
            // Picture mode lays out square cells with 4 extra height, and list mode one item per
            // FitRow-high row. For example, width 616 with 4 per row gives cell 150 and tileH 154,
            // drawn 146 wide and 150 tall after the 4-pixel gutter.
            int perRow = pictures ? TilesPerRow[thumbSize] : 1;
            float cell = (width - 16f) / perRow;
            float tileH = pictures ? cell + 4 : FitRow;
            float y = 0;

            if (showRecent)
            {
                // What this computer used last, so the usual thing is one click away.
                var kept = recentImages.FindAll(File.Exists);
                Heading("Recently used", kept.Count + (kept.Count == 1 ? " picture" : " pictures"), null);
                Pictures(kept);
            }
            else if (inLibrary)
            {
                // The index must exist before the search or LibraryUnder reads libraryAll.
                IndexLibrary();

                if (query.Length > 0)
                {
                    // Searching a library is searching the WHOLE library, whatever folder
                    // you started in - otherwise the box would be lying about what it does.
                    string prefix = Inside(StampDir);
                    // The prefix keeps hits inside StampDir's tree, and only the file name is
                    // matched, case-insensitively, so red finds Red_Stripe.png but not every
                    // picture in a folder named red.
                    var hits = libraryAll.FindAll(f => f.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
                        Path.GetFileName(f).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
                    Heading("Search the whole library", hits.Count + (hits.Count == 1 ? " match" : " matches"), null);
                    Pictures(hits);
                }
                else
                {
                    // Everything at the level you're standing at, then - as its own section,
                    // with its name as a heading - every picture below it, at any depth.
                    Pictures(fileList);
                    foreach (string f in folderList)
                    {
                        var contents = LibraryUnder(f);
                        if (contents.Count == 0) continue;   // an empty folder earns no heading
                        Heading(Path.GetFileName(f), contents.Count + (contents.Count == 1 ? " picture" : " pictures"), f);
                        Pictures(contents);
                    }
                }
            }
            else
            {
                // Somewhere on the computer: the folders, four across, then the pictures,
                // both narrowed by the search.
                float folderW = (width - 16f) / 4f;
                var foldersToShow = query.Length == 0 ? folderList
                    : folderList.FindAll(f => f.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
                for (int i = 0; i < foldersToShow.Count; i++)
                    browseItems.Add(new BrowseItem
                    {
                        Folder = true, Path = foldersToShow[i], Label = Path.GetFileName(foldersToShow[i]),
                        Rect = new Rect((i % 4) * folderW, y + (i / 4) * 30, folderW - 6, 26),
                    });
                // For example, 9 folders fill three rows, so y moves by 90, plus a 6 gap before
                // the pictures whenever any folder is shown.
                y += Mathf.Ceil(foldersToShow.Count / 4f) * 30;
                if (foldersToShow.Count > 0) y += 6;
                Pictures(query.Length == 0 ? fileList
                    : fileList.FindAll(f => Path.GetFileName(f).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0));
            }

            // browseHeight is the scroll content height, with 8 to spare at the bottom.
            browseHeight = y + 8;

            // A heading and the pictures under it, each within the same list.
            void Heading(string title, string note, string openable)
            {
                // Heading and Pictures share y with the enclosing method, so each section starts
                // where the last one ended.
                browseItems.Add(new BrowseItem
                {
                    Rect = new Rect(0, y, width, 24), Heading = true,
                    Path = openable, Label = title, Note = note,
                });
                y += 24;
            }

            // The pictures, flowing row by row in the current tile size.
            void Pictures(List<string> files)
            {
                // For example, 5 files at 4 per row put the fifth at column 0 of row 1 and advance
                // y by two tile heights.
                for (int i = 0; i < files.Count; i++)
                    browseItems.Add(new BrowseItem
                    {
                        Rect = new Rect((i % perRow) * cell, y + (i / perRow) * tileH, cell - 4, tileH - 4),
                        Folder = false, Path = files[i], Label = Path.GetFileName(files[i]),
                    });
                y += Mathf.Ceil(files.Count / (float)perRow) * tileH;
            }
        }

        // ---------- the file window ----------

        /// <summary>
        /// The picker: places along the left, the folders and pictures in the wide middle,
        /// and the hovered picture's name and the buttons along the foot. The whole window
        /// is centred and scales with the screen.
        /// </summary>
        void DrawFileDialog()
        {
            // The folder is listed again only when browseDir has changed since the last listing,
            // including a path typed into the folder box.
            if (fileFolderListed != browseDir) ListFolder();

            // The window is at most 1000 by 700 and shrinks to leave a margin on small screens.
            float W = Mathf.Min(1000f, layout.Width - 32f);
            float H = Mathf.Min(700, layout.Height - 24);
            Rect window = ModalFrame(W, H, filesForArchive ? "Choose a livery ZIP" : filesForFont ? "Choose a font file" : filesForStamp ? "Choose a stamp picture" : "Choose an image");

            // The left column: where you can start from.
            if (DrawPlaces(new Rect(window.x + 12f, window.y + 46, 190f, window.height - 104))) return;

            // The header row: where you are, the search, and the thumbnail size.
            float x0 = window.x + 190f + 24f;   // the browse column
            float y0 = window.y + 46;
            float bw = window.xMax - 12f - x0;
            // Each Draw helper returns true after it has switched place, and this frame stops
            // drawing, so nothing is drawn from the old layout.
            if (DrawWhere(x0, y0, bw)) return;
            y0 += 36;

            // Leading and trailing spaces in the search box take no part in matching or in the
            // layout key.
            string query = libraryQuery.Trim();

            // The folders and the pictures are one band.
            Rect listBox = new Rect(x0, y0, bw, window.yMax - y0 - 58);
            // The layout must be ready before the loop, which only reads browseItems;
            // BuildBrowseItems returns at once while its key is unchanged.
            BuildBrowseItems(listBox.width, query);
            // Cleared on every pass and set again by the hovered tile, so the foot goes blank once
            // the pointer leaves the tiles.
            hoveredFile = null;

            // The thumbnail queue is rebuilt on every repaint from the rows actually drawn,
            // so only pictures on screen are loaded.
            if (Event.current.type == EventType.Repaint) thumbQueue.Clear();

            fileScroll = BeginScroll(listBox, fileScroll, browseHeight);

            // The rows were laid out once, above; this only draws the ones that are actually
            // on screen.
            foreach (BrowseItem item in browseItems)
            {
                Rect tile = item.Rect;
                // A tile is skipped when it ends above the view or starts below it, so
                // DrawBrowseItem, and the thumbnail queueing inside it, runs only for visible
                // tiles.
                if (tile.yMax < fileScroll.y || tile.y > fileScroll.y + listBox.height) continue;
                // EndScroll must still be paired with BeginScroll when a click returns early.
                if (DrawBrowseItem(item, tile)) { EndScroll(); return; }
            }
            // The empty message names the search term when one is set, and for archive mode it
            // always says that no ZIP is here.
            if (browseItems.Count == 0)
                Widgets.Dim(new Rect(4, 4, listBox.width - 24, 24),
                    filesForArchive ? "No livery ZIP files here." : query.Length > 0 ? "Nothing matches “" + query + "”." :
                    filesForFont ? "No folders or font files here." : "No folders or pictures here.");

            EndScroll();

            // The foot: hovering a thumbnail shows its name, so a row of look-alike masks is tellable apart.
            bool canBrowse = NativeFileDialog.Available && PicturesWanted;
            // An error takes the place of the hovered name and is drawn in the brighter text
            // colour.
            Widgets.Label(new Rect(window.x + 16, window.yMax - 46, window.width - (canBrowse ? 520 : 330), 38),
                fileError.Length > 0 ? fileError : hoveredFile ?? "",
                fileError.Length > 0 ? Theme.Text : Theme.Dim, 12, false, TextAnchor.MiddleLeft, true);
            // Cancel only closes the picker; the mode flags stay until OpenFiles or a native pick
            // resets them.
            if (ui.Button(new Rect(window.xMax - 142, window.yMax - 42, 126, 30), "Cancel"))
                filesOpen = false;
            // The button is disabled in Recent, which has no single folder, and when browseDir
            // does not exist.
            if (ui.Button(new Rect(window.xMax - 300, window.yMax - 42, 150, 30),
                "Open folder", "Show this folder in your file explorer", enabled: !showRecent && Directory.Exists(browseDir)))
                OpenImageFolder();

            // The system's own picker is offered only where pictures are being chosen.
            if (canBrowse)
                if (ui.Button(new Rect(window.xMax - 494, window.yMax - 42, 186, 30), "Browse computer...",
                    "Pick a picture anywhere with your system's file explorer"))
                    PickFromComputer("Choose an image", PictureFilter, file => ChooseFile(file));
        }

        /// <summary>
        /// Returns true once a click has switched place, so DrawFileDialog stops drawing this
        /// frame.
        /// </summary>
        bool DrawPlaces(Rect area)
        {
            Widgets.Fill(area, Theme.Bar);
            float y = area.y + 6;

            // In order: Recent, then the Library root, then every category underneath it,
            // then your computer. Searches still always cover the whole library; this only
            // chooses where the Library walk starts.
            if (PicturesWanted)
            {
                if (Place("Recent", "Pictures you used lately", showRecent, recentImages.Count > 0, 0, ref y))
                { ShowRecent(); return true; }

                if (HasLibrary)
                {
                    // Indexing here fills libraryCategories before they are listed, and costs
                    // nothing after the first call per opening.
                    IndexLibrary();
                    Label("LIBRARY", ref y);
                    // Both sides are compared as full paths, so a relative StampDir still matches
                    // browseDir.
                    bool atRoot = inLibrary && !showRecent && string.Equals(
                        Path.GetFullPath(browseDir), Path.GetFullPath(StampDir), StringComparison.OrdinalIgnoreCase);
                    if (Place("All pictures", "Every library picture, by category", atRoot, true, 0, ref y))
                    { BrowseImageFolder(StampDir, true); return true; }

                    // Categories are indented under the library.
                    foreach (string cat in libraryCategories)
                    {
                        // A category is highlighted when browseDir is that folder or anywhere
                        // below it; Inside on both sides stops Decals Old from matching Decals.
                        bool here = inLibrary && !showRecent &&
                            Inside(Path.GetFullPath(browseDir)).StartsWith(Inside(Path.GetFullPath(cat)), StringComparison.OrdinalIgnoreCase);
                        if (Place(Path.GetFileName(cat), null, here, true, CategoryIndent, ref y))
                        { BrowseImageFolder(cat, true); return true; }
                    }
                }
            }

            Label("COMPUTER", ref y);
            var quick = new List<KeyValuePair<string, string>>();
            // Exports is offered only when choosing an archive and the export folder exists.
            if (filesForArchive && Directory.Exists(ExportFolder))
                quick.Add(new KeyValuePair<string, string>("Exports", Path.GetFullPath(ExportFolder)));
            quick.Add(new KeyValuePair<string, string>("Downloads", FirstFolder("Downloads", Environment.SpecialFolder.UserProfile)));
            quick.Add(new KeyValuePair<string, string>("Desktop", FirstFolder("Desktop", Environment.SpecialFolder.DesktopDirectory)));
            quick.Add(new KeyValuePair<string, string>("Pictures", FirstFolder("Pictures", Environment.SpecialFolder.MyPictures)));
            quick.Add(new KeyValuePair<string, string>("Documents", FirstFolder("Documents", Environment.SpecialFolder.Personal)));
            foreach (var q in quick)
            {
                // Trailing slashes are trimmed on both sides, so Downloads/ and Downloads compare
                // equal.
                bool here = !inLibrary && !showRecent &&
                    string.Equals(browseDir.TrimEnd('/', '\\'), q.Value.TrimEnd('/', '\\'), StringComparison.OrdinalIgnoreCase);
                if (Place(q.Key, q.Value, here, true, 0, ref y))
                { BrowseImageFolder(q.Value, false); return true; }
            }
            return false;
        }

        /// <summary>The top bar: where you are, search, thumbnail size.</summary>
        bool DrawWhere(float x, float y, float width)
        {
            // The search box gets a third of the width, capped at 260, so a width of 786 gives
            // 260; the size selector takes 95 only in picture mode, and the place line
            // gets the rest less 16.
            float searchW = Mathf.Min(260f, width * 0.34f);
            float scaleW = PicturesWanted ? 95 : 0;
            float whereW = width - searchW - scaleW - 16f;

            if (showRecent)
            {
                Widgets.Label(new Rect(x, y, whereW, FitRow), "Recently used", Theme.Text, HeadingFontSize, true, TextAnchor.MiddleLeft, false);
            }
            else if (inLibrary)
            {
                // WHERE you are is spelled out as a path: Library > the folders you opened,
                // each a button, so jumping back up is one click and never a dead end.
                string lib = Path.GetFullPath(StampDir);
                string current = Path.GetFullPath(browseDir);
                // The crumbs start at the library root, and each segment of browseDir below it
                // adds the path built so far. Stamps/Flags/EU gives Library, Flags and EU, each
                // clickable except the last.
                var crumbs = new List<string> { lib };
                // A browseDir outside the library leaves only the Library crumb.
                if (current.StartsWith(Inside(lib), StringComparison.OrdinalIgnoreCase))
                {
                    string walk = lib;
                    foreach (string seg in current.Substring(Inside(lib).Length)
                        .Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries))
                        crumbs.Add(walk = Path.Combine(walk, seg));
                }

                float cx = x;
                // Crumbs stop once fewer than 20 pixels are left, and the last one drawn is
                // clipped to the remaining space.
                for (int i = 0; i < crumbs.Count && cx < x + whereW - 20f; i++)
                {
                    string name = i == 0 ? "Library" : Path.GetFileName(crumbs[i]);
                    bool last = i == crumbs.Count - 1;
                    float cw = Widgets.TextWidth(name, HeadingFontSize, last) + 16;
                    Rect r = new Rect(cx, y, Mathf.Min(cw, x + whereW - cx), FitRow);
                    if (!last && ui.Over(r)) Widgets.Fill(r, Theme.Hover);
                    Widgets.Label(r, name, last ? Theme.Text : Theme.Dim, HeadingFontSize, last, TextAnchor.MiddleCenter, false);
                    if (!last && ui.Clicked(r)) { BrowseImageFolder(crumbs[i], true); return true; }
                    cx += cw;
                    if (!last) { Widgets.Label(new Rect(cx, y, 16, FitRow), "›", Theme.Dim, HeadingFontSize, false, TextAnchor.MiddleCenter, false); cx += 16; }
                }
            }
            else
            {
                // Somewhere on the computer: up a level is how you reach anywhere.
                DirectoryInfo up = Directory.Exists(browseDir) ? Directory.GetParent(browseDir) : null;
                // Up is disabled at a root, where GetParent returns null, and when browseDir does
                // not exist.
                if (ui.Button(new Rect(x, y, 46, FitRow), "Up", "The folder above this one", enabled: up != null))
                { BrowseImageFolder(up.FullName, false); return true; }
                string typed = ui.TextBox("folder", new Rect(x + 52, y, whereW - 52, FitRow), browseDir, 400);
                // A typed path replaces browseDir at once; since fileFolderListed then differs,
                // the next draw lists it again, and a folder that does not exist shows Folder not
                // found.
                if (typed != browseDir) { browseDir = typed; fileScroll = Vector2.zero; }
            }

            // The search box, with a hint while it is empty.
            float rightEdge = x + width - scaleW - (scaleW > 0 ? 8 : 0);
            // The query is kept untrimmed in the box; DrawFileDialog trims it for matching.
            libraryQuery = ui.TextBox("librarySearch", new Rect(rightEdge - searchW, y, searchW, FitRow), libraryQuery, 100);
            // The hint is drawn over the empty box and names the scope the search will actually
            // cover.
            if (libraryQuery.Length == 0)
                Widgets.Label(new Rect(rightEdge - searchW + 8, y, searchW - 16f, FitRow),
                    inLibrary && !showRecent ? "Search the library" : "Search this folder",
                    Theme.Dim, 12, false, TextAnchor.MiddleLeft, false);

            // The thumbnail size, only where pictures are shown.
            if (scaleW > 0)
            {
                int pick = ui.Segments(new Rect(x + width - scaleW, y, scaleW, FitRow),
                    new[] { "S", "M", "L" }, thumbSize, new[] { "Small thumbnails", "Medium thumbnails", "Large thumbnails" });
                // The scroll is reset because the old offset would land on a different tile, and
                // the new size changes the layout key, so the tiles are laid out again.
                if (pick != thumbSize) { thumbSize = pick; fileScroll = Vector2.zero; }
            }
            return false;
        }

        /// <summary>
        /// Returns true when a click has changed place or chosen a file, telling the caller to stop
        /// drawing.
        /// </summary>
        bool DrawBrowseItem(BrowseItem item, Rect tile)
        {
            if (item.Heading)
            {
                // Only library section headings carry a path and open that folder; Recent and
                // search headings have none and do not react to clicks.
                bool openable = item.Path != null;
                if (openable && ui.Over(tile)) Widgets.Fill(tile, Theme.Hover);
                float tw = Widgets.TextWidth(item.Label, HeadingFontSize, true);
                Widgets.Label(new Rect(tile.x + 6, tile.y, tw + 4, tile.height), item.Label, Theme.Text, HeadingFontSize, true, TextAnchor.MiddleLeft, false);
                Widgets.Label(new Rect(tile.x + tw + 18, tile.y, tile.width - tw - 24f, tile.height),
                    item.Note + (openable ? "   Open ›" : ""), Theme.Dim, 12, false, TextAnchor.MiddleLeft, false);
                Widgets.Fill(new Rect(tile.x, tile.yMax, tile.width, 1f), Theme.Border);
                // inLibrary is passed through, so a section opens in the same mode it was shown
                // in.
                if (openable && ui.Clicked(tile)) { BrowseImageFolder(item.Path, inLibrary); return true; }
                return false;
            }

            if (item.Folder)
            {
                if (ui.Button(tile, "▸ " + item.Label, item.Path)) { BrowseImageFolder(item.Path, inLibrary); return true; }
                return false;
            }

            string file = item.Path;
            bool over = ui.Over(tile);
            Widgets.Fill(tile, over ? Theme.Hover : Theme.Button);

            if (PicturesWanted)
            {
                // A thumbnail not loaded yet is queued on this repaint and filled in later.
                Texture2D th;
                // Only repaint events queue, so the layout and input passes of a frame add
                // nothing. A failed load stored as null counts as present and is never queued
                // again.
                if (!fileThumbs.TryGetValue(file, out th) && Event.current.type == EventType.Repaint)
                    thumbQueue.Enqueue(file);

                Rect preview = new Rect(tile.x + 6, tile.y + 6, tile.width - 12f, tile.height - (thumbSize == 0 ? 12 : 30));
                Widgets.Fill(preview, StampPreviewBackground);
                // A null thumbnail, pending or failed, leaves only the plain preview background.
                if (th != null)
                    GUI.DrawTexture(preview, th, ScaleMode.ScaleToFit, true);

                // Small tiles have no room for a name; the larger ones show it underneath.
                if (thumbSize > 0)
                    Widgets.Label(new Rect(tile.x + 4, tile.yMax - 22f, tile.width - 8, 20),
                        Path.GetFileNameWithoutExtension(file), Theme.Text, 11, false,
                        TextAnchor.MiddleCenter, false);
            }
            else
            {
                Widgets.Label(new Rect(tile.x + 8, tile.y + 2, tile.width - 16, tile.height - 4),
                    item.Label, Theme.Text, 13, false, TextAnchor.MiddleLeft, false);
            }
            if (over)
            {
                // In the library and Recent views the parent folder's name is put in front, since
                // pictures from many folders are mixed there.
                string indexed = (inLibrary || showRecent)
                    ? Path.GetFileName(Path.GetDirectoryName(file)) + " / " : "";
                hoveredFile = indexed + Path.GetFileName(file);
            }
            // ChooseFile may close the picker, so the caller is told to stop drawing.
            if (ui.Clicked(tile)) { ChooseFile(file); return true; }
            return false;
        }

        void ChooseFile(string file)
        {
            // Cleared first, so the foot and PickFromComputer show only errors that come from this
            // choice.
            fileError = "";
            if (filesForArchive) { InspectArchive(file, archiveOpens); return; }
            if (filesForFont) { ImportFont(file); return; }

            // A stamp is never tied to a part: it lands on the aircraft and you drag it.
            if (filesForStamp)
            {
                // The picker stays open when LoadStamp leaves stamp null, so another picture can
                // be tried, and only a loaded stamp goes into Recent.
                LoadStamp(file);
                filesOpen = stamp == null;
                if (stamp != null) AddRecent(file);
                return;
            }

            // A selected image object is reloaded in place; otherwise templates[0] receives the
            // picture, and IsTemplate then recognises it to begin placing.
            Paint3D.PaintObject target = selected != null && selected.kind == Paint3D.ObjKind.Image
                ? selected : templates[0];
            bool loaded = false;
            gestureOpen = false;   // a picture about to load by code must never read as the user's gesture
            // loaded is set inside the lambda handed to Edit and read after Edit returns.
            Edit(target, () => { loaded = LoadImageInto(target, file); });
            // On a failed load the picker stays open, so another file can be chosen.
            if (loaded)
            {
                AddRecent(file);
                filesOpen = false;

                // When nothing was placed yet, carry straight on to placing the picture on the
                // aircraft rather than demanding a second action.
                if (IsTemplate(target))
                {
                    creating = Paint3D.ObjKind.Image;
                    status = "Click the aircraft to place " + Path.GetFileName(file) + ".";
                }
            }
        }

        static bool Wraps(ObjKind kind) { return true; }

        /// <summary>
        /// The surface an object of this kind is drawn into.
        /// </summary>
        ImageSurface SurfaceFor(ObjKind kind)
        {
            // Every kind other than Shape and Text, Image included, draws into imageSurface.
            switch (kind)
            {
                case ObjKind.Shape: return shapeSurface;
                case ObjKind.Text: return textSurface;
                default: return imageSurface;
            }
        }

        /// <summary>
        /// Every paintable clone of a part, grouped by part the first time it is asked for.
        /// </summary>
        List<Clone> PaintClones(Part part)
        {
            // The grouping is built once from byCollider and reused on every later call. A part
            // with no paintable clone gets the shared noClones list, so callers must treat the
            // result as read-only.
            if (clonesByPart == null)
            {
                clonesByPart = new Dictionary<Part, List<Clone>>();
                foreach (Clone c in byCollider.Values)
                    if (c.paintable) { List<Clone> list; if (!clonesByPart.TryGetValue(c.part, out list)) clonesByPart[c.part] = list = new List<Clone>(); list.Add(c); }
            }
            List<Clone> found; return clonesByPart.TryGetValue(part, out found) ? found : noClones;
        }

        /// <summary>
        /// Parts attached to the host, up to three links away, whose painted bounds touch or
        /// nearly touch. Returned as part ids and cached per host.
        /// </summary>
        int[] WrapNeighbours(Part host)
        {
            int[] cached;
            // Results are cached per host, and this method never drops them.
            if (wrapNeighbours.TryGetValue(host, out cached)) return cached;
            var ids = new List<int>();
            // seen starts with the host, so the host never lists itself and a part reached by two
            // routes is added once.
            var seen = new HashSet<Part> { host };
            var frontier = new List<Part> { host };
            var related = new List<Part>();
            // Only parents and children are followed, and only when the gap between their
            // bounds is at most 5 cm.
            for (int ring = 0; ring < 3 && frontier.Count > 0; ring++)
            {
                var next = new List<Part>();
                foreach (Part part in frontier)
                {
                    // A frontier part without paint bounds contributes no neighbours.
                    Bounds a; if (!TryPaintBounds(part, out a)) continue;
                    related.Clear();
                    if (part.parent != null) related.Add(part.parent);
                    related.AddRange(part.children);
                    foreach (Part b in related)
                    {
                        // ids are 1-based positions in partIndex, so 0 means the part is not
                        // indexed and it is dropped; RoundWrapNeighbour undoes the +1.
                        int index = partIndex.IndexOf(b) + 1; if (index == 0 || seen.Contains(b)) continue;
                        Bounds near;
                        if (!TryPaintBounds(b, out near)) continue;
                        // axis holds the gap between the two boxes on each axis, zero wherever
                        // they overlap. A gap of 0.03 on y passes, while 0.06 fails because 0.0036
                        // exceeds 0.0025.
                        Vector3 axis = Vector3.Max(Vector3.zero, Vector3.Max(a.min - near.max, near.min - a.max));
                        if (axis.sqrMagnitude > 0.05f * 0.05f) continue;
                        seen.Add(b); next.Add(b); ids.Add(index);
                    }
                }
                frontier = next;
            }
            return wrapNeighbours[host] = ids.ToArray();
        }

        /// <summary>True when the part with this id continues the same round body as the host.</summary>
        bool RoundWrapNeighbour(ImageWrap host, int id)
        {
            // Ids outside 1 to partIndex.Count are rejected before indexing.
            if (id <= 0 || id > partIndex.Count) return false;
            Part peer = partIndex[id - 1];
            // The peer's up axis must lie within about 14 degrees of frames[0].up, in either
            // direction, since the absolute dot product is tested.
            if (Mathf.Abs(Vector3.Dot(peer.transform.up, frames[0].up)) < 0.97f) return false;
            // mouth is the host's local centre in world space, and the probe below runs from it
            // along frames[0].up.
            Vector3 mouth = host.part.transform.TransformPoint(host.localCentre), radial = frames[0].up;
            Bounds hb; if (TryPaintBounds(peer, out hb))
            {
                // along is how far the peer's box centre lies from mouth along that axis after
                // removing Shift, and reach is the box's half-extent projected onto the axis.
                float along = Vector3.Dot(hb.center - Shift - mouth, radial), reach = Mathf.Abs(radial.x) * hb.extents.x + Mathf.Abs(radial.y) * hb.extents.y + Mathf.Abs(radial.z) * hb.extents.z;
                // probe steps back from the box centre toward mouth by reach times 0.75, keeping
                // the sign of along: along 3 and reach 2 give probe 1.5.
                float probe = along - Mathf.Sign(along) * reach * 0.75f;
                Vector3 point; float outer;
                // When SampleShell finds a surface, its result alone decides: the point must lie
                // within host.radius times 0.3 of the axis, and outer must be between 0.65
                // and 1.4 radii.
                if (SampleShell(peer, mouth + radial * probe, host.radius, out point, out outer))
                    return Vector3.ProjectOnPlane(point - mouth, radial).magnitude <= host.radius * 0.3f && outer >= host.radius * 0.65f && outer <= host.radius * 1.4f;
            }
            // The fallback accepts a single paintable clone centred within 0.3 radii of the axis,
            // nearly round, and sized between 0.65 and 1.4 radii. Nearly round means
            // its smaller extent is at least 0.72 of the larger: with radius 1.25, extents 1.0 and
            // 0.9 pass both tests.
            foreach (Clone duplicate in PaintClones(peer))
            {
                Bounds b = duplicate.mesh.bounds; Transform t = duplicate.tf;
                float offset = Vector3.ProjectOnPlane(t.TransformPoint(b.center) - Shift - mouth, frames[0].up).magnitude;
                float a = ScaledExtent(t, b.extents, frames[0].right), n = ScaledExtent(t, b.extents, frames[0].normal);
                if (offset <= host.radius * 0.30f && Mathf.Min(a, n) >= 0.72f * Mathf.Max(a, n) && Mathf.Min(a, n) >= host.radius * 0.65f && Mathf.Max(a, n) <= host.radius * 1.4f) return true;
            }
            return false;
        }

        /// <summary>The neighbours that continue the host's round body, worked out once per wrap.</summary>
        HashSet<int> RoundWrapNeighbours(ImageWrap host)
        {
            // Cached on the wrap itself and reused on every later call; the set is the subset of
            // the host's close neighbours that pass RoundWrapNeighbour.
            if (host.roundNeighbours != null) return host.roundNeighbours;
            var near = new HashSet<int>();
            foreach (int id in WrapNeighbours(host.part)) if (RoundWrapNeighbour(host, id)) near.Add(id);
            return host.roundNeighbours = near;
        }

        bool AllowsWrapNeighbour(ImageWrap wrap, Pick hit)
        {
            // The hit must come from one of the host's close neighbours;
            // WrapMap.AllowAttachedProjection then decides from whether that part continues the
            // round body and from hit.view.
            return Array.IndexOf(WrapNeighbours(wrap.part), hit.clone.partId) >= 0 &&
                WrapMap.AllowAttachedProjection(RoundWrapNeighbours(wrap).Contains(hit.clone.partId), hit.view);
        }

        bool SameShell(ImageWrap wrap, int partId)
        {
            // While partsBuilt is false this returns false without touching either cache.
            return partsBuilt && RoundWrapNeighbours(wrap).Contains(partId);
        }

        /// <summary>Combined bounds of all clones for this host; false when none exist.</summary>
        bool TryPaintBounds(Part host, out Bounds bounds)
        {
            // The union starts from the first clone's bounds rather than from this default box,
            // which would pull the world origin into the result.
            bounds = new Bounds();
            bool any = false;
            foreach (Clone c in PaintClones(host))
            {
                // Renderer bounds are in world space, so the union and the gap tests in
                // WrapNeighbours are in world space too.
                Bounds b = c.tf.GetComponent<MeshRenderer>().bounds;
                if (any) bounds.Encapsulate(b);
                else bounds = b;
                any = true;
            }
            return any;
        }
    }
}

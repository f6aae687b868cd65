/*
 * Runs the livery explorer, ZIP import and export, thumbnail capture and polygon masking inside
 * the studio's IMGUI window. The explorer rebuilds its filtered card list every frame. It frees
 * the textures of rows scrolled out of view and queues at most one card at a time for a preview.
 * Import runs from a picker to InspectArchive, which asks the user to confirm, and then to
 * InstallArchive, which can also install bundled fonts. Export saves the livery first if needed,
 * builds the ZIP in memory in PrepareExport and writes it in SaveArchive. The polygon handlers
 * share polyPoints and polySharp as parallel lists, and ApplyPoly turns a closed shape into one
 * undoable mask stroke.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LiveryStudio
{
    public sealed partial class Paint3D : MonoBehaviour
    {
        /// <summary>
        /// Draws the explorer modal once per IMGUI pass, handling search, hangar filter, sort, the
        /// card grid and the open buttons; double-clicking a selected card or pressing a button
        /// closes it and opens or fits that livery.
        /// </summary>
        void DrawExplorer()
        {
            // Caps the window at 880×635 but leaves 32 and 24 pixels of margin on smaller layouts.
            float w = Mathf.Min(880, layout.Width - 32), h = Mathf.Min(635, layout.Height - 24);
            Rect win = ModalFrame(w, h, "Livery explorer");
            float left = win.x + 16, y = win.y + 46;
            Widgets.Label(new Rect(left, y, 55, FitRow), "Search");
            string search = ui.TextBox("liverySearch", new Rect(left + 56, y, w - 320, FitRow), explorerQuery, 100, false);
            // A changed query resets the scroll so the shorter filtered list is not viewed from a
            // stale offset.
            if (search != explorerQuery) { explorerQuery = search; explorerScroll = Vector2.zero; }
            if (ui.Button(new Rect(win.xMax - 242, y, 120, FitRow), "All hangars", "Show liveries from every hangar", allHangars, true)) { allHangars = !allHangars; explorerScroll = Vector2.zero; }
            if (ui.Button(new Rect(win.xMax - 114, y, 98, FitRow), sortByName ? "Name A–Z" : "Newest first", "Change the sort order")) { sortByName = !sortByName; SortExplorer(); explorerScroll = Vector2.zero; }
            string query = explorerQuery.Trim();
            // The filtered list is rebuilt from liveries on every pass with the trimmed query, so
            // typing takes effect on the next frame without any cache.
            List<LiveryCard> shown = liveries.FindAll(card => ExplorerShows(card, query));
            Rect list = new(left, y + 38, w - 32, h - 166);
            // One column per 200 pixels, clamped to 2–4; the full 848-pixel list gives 4 columns,
            // and with cell = (848 − 16) / 4 each cell is 208 wide.
            int perRow = Mathf.Clamp((int)(list.width / 200), 2, 4);
            float cell = (list.width - 16) / perRow;
            // Content height is rows × 174; for example 9 cards at 4 per row give ceil(2.25) = 3
            // rows, 522 pixels.
            explorerScroll = BeginScroll(list, explorerScroll, Mathf.Ceil(shown.Count / (float)perRow) * 174);
            for (int i = 0; i < shown.Count; i++)
            {
                LiveryCard card = shown[i];
                // Card 5 with 4 per row sits in column 1, row 1, at (208, 174); the card is 7
                // pixels narrower and 7 shorter than its slot, which leaves the gaps.
                Rect cell1 = new((i % perRow) * cell, (i / perRow) * 174, cell - 7, 167);
                // Rows that have scrolled out of view keep their rectangle but not their texture
                if (cell1.yMax < explorerScroll.y || cell1.y > explorerScroll.y + list.height)
                {
                    // Resetting Looked lets the card be queued again when it scrolls back, so only
                    // visible rows ever hold a thumbnail texture.
                    if (card.Thumbnail != null) { Destroy(card.Thumbnail); card.Thumbnail = null; card.Looked = false; }
                    continue;
                }

                // A card is queued only while no other card is, so at most one card waits for its
                // preview at a time.
                if (!card.Looked && card.Picture != null && queuedThumbnail == null) queuedThumbnail = card;
                // Selection colour wins over hover, which wins over the plain button colour.
                Widgets.Fill(cell1, explorerSelection == card ? Theme.AccentSoft : ui.Over(cell1) ? Theme.Hover : Theme.Button);
                Rect picture = new(cell1.x + 5, cell1.y + 5, cell1.width - 10, 97);
                Widgets.Fill(picture, Theme.View);
                // While a picture is waiting to be loaded the box stays blank; "No preview"
                // appears only when there is no picture or loading it gave no texture.
                if (card.Thumbnail != null) GUI.DrawTexture(picture, card.Thumbnail, ScaleMode.ScaleToFit, true);
                else if (card.Picture == null || card.Looked) Widgets.Label(picture, "No preview", Theme.Dim, 12, false, TextAnchor.MiddleCenter, false);

                Widgets.Label(new Rect(cell1.x + 6, cell1.y + 104, cell1.width - 12, 40), card.Name, Theme.Text, 12, true, TextAnchor.MiddleLeft, true);
                // The date uses the current culture's short date pattern.
                Widgets.Dim(new Rect(cell1.x + 6, cell1.y + 145, cell1.width - 12, 17), card.Building + "  " + card.Modified.ToString("d", System.Globalization.CultureInfo.CurrentCulture));
                ui.Hint(cell1, card.Craft.Length == 0 ? card.Name : card.Name + " • " + card.Craft);
                if (ui.Clicked(cell1))
                {
                    // A double-click opens the card only if the card is already selected, so the
                    // first click of any card just selects it.
                    if (explorerSelection == card && Event.current.clickCount > 1)
                    {
                        // EndScroll must run before the early return so the scroll view begun
                        // above is closed in this pass.
                        CloseExplorer(); if (fitFromExplorer) FitLivery(card.Path, false); else OpenLivery(card.Path); EndScroll(); return;
                    }
                    explorerSelection = card;
                }
            }
            // These coordinates are inside the scroll content, not the window.
            if (shown.Count == 0) Widgets.Dim(new Rect(6, 5, list.width - 22, 35), "No matching liveries.");
            EndScroll();
            LiveryCard sel = explorerSelection;
            // A pending notice, for example an import result, replaces the selected card's name in
            // this line.
            Widgets.Label(new Rect(left, win.yMax - 75, w - 32, 27), explorerNotice.Length > 0 ? explorerNotice : sel != null ? sel.Name + (sel.Craft.Length == 0 ? "" : " • " + sel.Craft) : "", Theme.Dim, 12, false, TextAnchor.MiddleLeft, false);
            y = win.yMax - 42; Widgets.Dim(new Rect(left, y, win.width - 470, 30), "Double-click a livery to open it");
            // Both open buttons are disabled without a selection; the accent colour marks the
            // default action, fit or plain open, set by fitFromExplorer.
            if (ui.Button(new Rect(win.xMax - 422, y, 148, 30), "Open and fit", "Open it and fit it to this craft", false, sel != null, fitFromExplorer ? Theme.Accent : (Rgba?)null)) { CloseExplorer(); FitLivery(sel.Path, false); }
            if (ui.Button(new Rect(win.xMax - 266, y, 120, 30), "Open", "Open it as it was made", false, sel != null, fitFromExplorer ? (Rgba?)null : Theme.Accent)) { CloseExplorer(); OpenLivery(sel.Path); }
            if (ui.Button(new Rect(win.xMax - 138, y, 122, 30), "Close")) CloseExplorer();
        }

        /// <summary>Lets the user pick a livery ZIP, with the system dialog if there is one, otherwise with the built-in browser.</summary>
        void OpenArchivePicker(bool open)
        {
            // Kept in a field because the built-in browser opened below is not passed the open
            // flag.
            archiveOpens = open;
            // When PickFromComputer reports that the system dialog handled the pick,
            // InspectArchive runs from its callback and the built-in browser is not needed.
            if (PickFromComputer(open ? "Open a livery ZIP" : "Import a livery ZIP", "Livery ZIP|*.zip", file => InspectArchive(file, open))) return;
            // The browser's folder is saved only when it is not already in archive or font mode,
            // so a second call does not overwrite it with the archive folder.
            if (!filesForArchive && !filesForFont) { imageDir = browseDir; imagesInLibrary = inLibrary; }
            // Archive, font and stamp browsing are exclusive modes of the same file browser.
            filesForArchive = true; filesForFont = filesForStamp = false;
            filesOpen = true; menu = null; fontsOpen = false;
            // Starts in the Exports folder if it exists, otherwise in Downloads or the user
            // profile through FirstFolder.
            BrowseImageFolder(Directory.Exists(ExportFolder) ? Path.GetFullPath(ExportFolder) : FirstFolder("Downloads", Environment.SpecialFolder.UserProfile), false);
        }

        /// <summary>Reads a chosen ZIP and asks whether to open or import it, and whether to bring its bundled fonts along.</summary>
        /// <param name="file">The chosen ZIP.</param>
        /// <param name="open">Whether the livery should be opened after importing it.</param>
        void InspectArchive(string file, bool open)
        {
            try
            {
                // Anything thrown while reading the archive lands in the catch below and is shown
                // through fileError.
                LiveryArchive.Package package = LiveryArchive.Inspect(file);
                filesOpen = false;
                // For example: "Adds editable livery “Racer” to your library. 12 files, 3.40 MB
                // unpacked."
                string text = (open ? "Opens" : "Adds") + " editable livery “" + package.Name + "”" + (open ? " and keeps it in your library. " : " to your library. ") + package.Files.Count + " files, " + Megabytes(package.Bytes) + " unpacked.";
                string verb = open ? "Open" : "Import";
                // Without fonts the dialog offers the action and Cancel; with fonts, a third
                // choice installs them, and the plain choice leaves them out. Cancel has a null
                // action.
                if (package.FontCount == 0)
                    Ask(verb + " livery ZIP", text, new[] { new Choice(verb, () => InstallArchive(package, false, open), Theme.Accent), new Choice("Cancel", null, null) });
                else
                    Ask(verb + " livery ZIP", text + " Includes " + package.FontCount + (package.FontCount == 1 ? " font file. Import it" : " font files. Import them") + " only if you have permission.",
                        new[] { new Choice(verb + " livery", () => InstallArchive(package, false, open), Theme.Accent), new Choice("Include fonts", () => InstallArchive(package, true, open), null), new Choice("Cancel", null, null) });
            }
            catch (Exception e) { fileError = "Could not import ZIP: " + e.Message; }
        }

        /// <summary>Imports a selected ZIP in the foreground and optionally opens it for editing.</summary>
        /// <param name="package">The package the user confirmed.</param>
        /// <param name="withFonts">Whether compatible bundled fonts should be installed too.</param>
        /// <param name="open">Whether the imported livery should be opened, rather than shown in the explorer.</param>
        void InstallArchive(LiveryArchive.Package package, bool withFonts, bool open)
        {
            try
            {
                // The files are installed under the name FreeName returns, which may differ from
                // package.Name, and every later message and path uses that name.
                string name = LiveryPainter.Instance.FreeName(package.Name);
                LiveryArchive.Install(package, LiveryPainter.DirectoryPath, name);
                // When fonts are declined every bundled font counts as skipped; with 3 fonts
                // declined the message ends "3 bundled fonts skipped."
                int skipped = withFonts ? InstallArchiveFonts(package) : package.FontCount;
                // The installed livery is reached as name.cfg in the livery directory, for opening
                // or for selecting in the explorer.
                string saved = Path.Combine(LiveryPainter.DirectoryPath, name + ".cfg");
                string extra = skipped > 0 ? " " + skipped + (skipped == 1 ? " bundled font skipped." : " bundled fonts skipped.") : "";
                // Opening returns before the explorer code, so the status line carries the message
                // instead of the explorer notice.
                if (open) { status = "Imported “" + name + "”." + extra; CloseExplorer(); OpenLivery(saved); return; }
                if (!explorerOpen) OpenExplorer(false);
                // The query is cleared and all hangars shown so the new card cannot be hidden by
                // the current filter.
                explorerQuery = ""; allHangars = true; RefreshExplorer(saved); explorerNotice = "Imported “" + name + "”." + extra;
            }
            catch (Exception e) { if (explorerOpen) explorerNotice = "Import failed: " + e.Message; else Warn("Import failed: " + e.Message); }
        }

        /// <summary>Installs only the bundled font files that this edition of the studio can read.</summary>
        /// <param name="package">The imported archive.</param>
        /// <returns>How many archive fonts were skipped or already present.</returns>
        int InstallArchiveFonts(LiveryArchive.Package package)
        {
            int skipped = 0, imported = 0;
            // Seeded with installed font keys, ignoring case, and grown as fonts install, so two
            // copies of one font inside the archive install only once.
            HashSet<string> have = new(FileFonts.Keys, StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, byte[]> entry in package.Files)
            {
                // Only entries under "fonts/" are considered, and the prefix must match case
                // exactly.
                if (!entry.Key.StartsWith("fonts/", StringComparison.Ordinal)) continue;
                try
                {
                    TrueTypeFont font = TrueTypeFont.Load(entry.Value);
                    // An unreadable font, or a font whose prefixed name is already known, counts
                    // as skipped.
                    if (font == null || have.Contains(FilePrefix + font.Name)) { skipped++; continue; }
                    // A linked folder throws inside the per-font try, so it is counted as one more
                    // skipped font rather than aborting the import.
                    Directory.CreateDirectory(OwnFontFolder); if (LinkedFolder(OwnFontFolder)) throw new IOException("The Fonts folder is linked.");
                    string ext = Path.GetExtension(entry.Key);
                    // LiveryNames.Free picks a file stem that does not collide with a file already
                    // in the folder, keeping the original extension.
                    string saved = LiveryNames.Free(Path.GetFileNameWithoutExtension(entry.Key), name => File.Exists(Path.Combine(OwnFontFolder, name + ext)));
                    LiveryArchive.WriteNew(Path.Combine(OwnFontFolder, saved + ext), entry.Value);
                    have.Add(FilePrefix + font.Name); imported++;
                }
                // A malformed bundled font is skipped rather than failing the whole import
                catch (Exception e) { skipped++; Debug.LogWarning("[Studio] imported font: " + e.Message); }
            }
            // Fonts are forgotten only when a new one was written, so nothing is re-read after a
            // run in which every font was skipped.
            if (imported > 0) ForgetFonts();
            return skipped;
        }

        /// <summary>Exports the open livery as a ZIP, saving it first when it has unsaved changes or no file yet.</summary>
        void ExportCurrentLivery()
        {
            // Closes any open menu before the export flow starts.
            menu = null;
            // With no unsaved changes and an existing file, the export uses the file on disk
            // directly.
            if (!unsaved && File.Exists(SavedLiveryPath())) { OpenExport(SavedLiveryPath()); return; }
            // The export is chained after the save steps, so it runs only once saving has
            // finished; a failure reports through status and no export opens.
            Ask("Save before exporting?", "The ZIP holds the saved livery, so “" + LiveryPainter.Instance.SafeTitle + "” is saved first.", new[]
            {
                new Choice("Save and export", () => WithSameFileCheck(() => BusyJob.Run("Saving the livery", Then(SaveSteps(), () => OpenExport(SavedLiveryPath())), message => status = "Save failed: " + message, null)), Theme.Accent),
                new Choice("Cancel", null, null)
            });
        }

        /// <summary>Runs the given steps, then the action once the last one has finished.</summary>
        static IEnumerable<WorkStep> Then(IEnumerable<WorkStep> steps, Action after)
        {
            // The steps run lazily as the caller enumerates, with nothing running before that.
            foreach (WorkStep step in steps) yield return step;
            // Runs only when enumeration reaches the end; if a step throws or the caller stops
            // early, the action never runs.
            after();
        }

        /// <summary>Opens the export window for a saved livery file.</summary>
        void OpenExport(string path)
        {
            // Each export starts with fonts excluded and no result, so the window opens in its
            // save state.
            exportPath = path; exportFonts = false; exportResult = null;
            PrepareExport();
        }

        /// <summary>Builds the ZIP in memory, with the livery's installed fonts when they are wanted.</summary>
        void PrepareExport()
        {
            // Both are reset first so a failure leaves exportZip null, which disables the Save
            // button.
            exportZip = null; exportError = null;
            try
            {
                ConfigNode design = LiveryArchive.ReadSavedDesign(exportPath);
                HashSet<string> fonts = new(StringComparer.OrdinalIgnoreCase);
                // Collects the files of every font referenced by an OBJECT node whose value has
                // FilePrefix and matches an installed file font; duplicates fold through the set.
                foreach (ConfigNode node in design.GetNodes("OBJECT"))
                {
                    string font = node.GetValue("font");
                    if (font != null && font.StartsWith(FilePrefix, StringComparison.Ordinal) && FileFonts.TryGetValue(font, out FileFont file)) fonts.Add(file.Path);
                }
                // Set whether or not fonts are wanted, so the checkbox appears whenever the livery
                // uses any.
                exportHasFonts = fonts.Count > 0;
                // With fonts unwanted an empty list is passed, so the ZIP holds only the livery.
                LiveryArchive.Package package = LiveryArchive.Prepare(exportPath, exportFonts ? fonts : (IEnumerable<string>)Array.Empty<string>());
                exportZip = LiveryArchive.WriteZip(package);
            }
            catch (Exception e) { exportError = e.Message; }
        }

        /// <summary>Closes the export window and drops the prepared ZIP.</summary>
        void CloseExport()
        {
            exportZip = null;
            exportPath = exportResult = null;
        }

        /// <summary>A byte count in megabytes with two decimals.</summary>
        static string Megabytes(long size) => (size / 1e6).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " MB";

        /// <summary>Shows the result of a livery ZIP export and lets the user open either the file or its folder.</summary>
        void DrawExport()
        {
            Rect win = ModalFrame(Mathf.Min(620, layout.Width - 24), 242, "Export livery ZIP");
            float left = win.x + 16, y = win.y + 44;
            string name = Path.GetFileNameWithoutExtension(exportPath);
            Widgets.Label(new Rect(left, y, win.width - 32, 27), name, Theme.Text, 14, true);
            // A saved result wins over an error, and an error wins over the size line.
            string detail = exportResult == null ? exportError ?? "Editable livery ZIP • " + Megabytes(exportZip.Length) : "Saved " + Path.GetFileName(exportResult) + " in " + Path.GetDirectoryName(exportResult) + ".";
            Widgets.Label(new Rect(left, y + 30, win.width - 32, 45), detail, Theme.Text, 13, false, TextAnchor.MiddleLeft, true);
            // Toggling the checkbox rebuilds the ZIP at once, so the size shown and the bytes
            // saved match the choice.
            if (exportResult == null && exportHasFonts) { bool wanted = ui.Check(new Rect(left, y + 80, 180, 27), "Include used fonts", exportFonts); if (wanted != exportFonts) { exportFonts = wanted; PrepareExport(); } Widgets.Label(new Rect(left, y + 109, win.width - 32, 29), "Only include fonts you have permission to redistribute.", Theme.Dim, 12, false, TextAnchor.MiddleLeft, false); }
            // Save is disabled while no ZIP is prepared.
            if (exportResult == null)
            { if (ui.Button(new Rect(left, win.yMax - 43, 124, 30), "Save ZIP...", NativeFileDialog.Available ? "Choose where to save it" : "Saves it in PluginData/Exports", false, exportZip != null, Theme.Accent)) SaveArchive(); }
            else if (ui.Button(new Rect(left, win.yMax - 43, 124, 30), "Open folder"))
            { try { OpenLocalFolder(Path.GetDirectoryName(exportResult)); } catch (Exception e) { if (explorerOpen) explorerNotice = "Cannot open export folder: " + e.Message; else Warn("Cannot open export folder: " + e.Message); CloseExport(); } }
            // Cancel and Done both close the window; only the label differs.
            if (ui.Button(new Rect(win.xMax - 144, win.yMax - 43, 128, 30), exportResult == null ? "Cancel" : "Done")) CloseExport();
        }

        /// <summary>Writes the prepared ZIP where the user chooses, or to the plugin's Exports folder without overwriting another ZIP.</summary>
        void SaveArchive()
        {
            try
            {
                // Starts in the last folder chosen if it still exists, otherwise Downloads or the
                // user profile.
                string lastFolder = exportFolderChosen != null && Directory.Exists(exportFolderChosen) ? exportFolderChosen : FirstFolder("Downloads", Environment.SpecialFolder.UserProfile);
                // A true result means the system dialog ran; a null path means the user cancelled.
                // A missing .zip is appended, and the user's chosen file is written over.
                if (NativeFileDialog.Save("Export livery ZIP", "Livery ZIP|*.zip", lastFolder, Path.GetFileNameWithoutExtension(exportPath) + ".zip", out string chosen))
                { if (chosen == null) return; if (!chosen.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) chosen += ".zip"; File.WriteAllBytes(chosen, exportZip); exportFolderChosen = Path.GetDirectoryName(chosen); exportResult = chosen; return; }
                // Without a system dialog the ZIP goes to the Exports folder; a linked folder
                // throws into the catch and shows as exportError.
                string folder = Path.GetFullPath(ExportFolder); Directory.CreateDirectory(folder); if (LinkedFolder(folder)) throw new IOException("The Exports folder is linked.");
                // LiveryNames.Free keeps an existing ZIP from being replaced, and WriteNew writes
                // the new file.
                string stem = LiveryNames.Free(Path.GetFileNameWithoutExtension(exportPath), name => File.Exists(Path.Combine(folder, name + ".zip"))), path = Path.Combine(folder, stem + ".zip");
                LiveryArchive.WriteNew(path, exportZip); exportResult = path;
            }
            catch (Exception e) { exportError = e.Message; }
        }

        /// <summary>Renders the aircraft from a fixed view and returns the PNG shown in the browser.</summary>
        internal byte[] LiveryThumbnail()
        {
            // Returns null when there is no camera or the studio is not ready, and the browser
            // then has no picture.
            if (!cam || !ready) return null;
            // Every camera and orbit value changed below is saved here, and the finally block
            // restores it even if rendering throws.
            RenderTexture before = cam.targetTexture, previous = RenderTexture.active;
            float aspect = cam.aspect, near = cam.nearClipPlane, far = cam.farClipPlane;
            float yawBefore = yaw, pitchBefore = pitch, distanceBefore = dist; Vector3 targetBefore = target;
            RenderTexture surface = null; Texture2D shot = null;
            // The thumbnail shows the design without the protected-area overlay
            bool maskBefore = maskAlwaysShown; Tool toolBefore = tool;
            try
            {
                // Both the always-show setting and the Protect tool are dropped before ShowMaskNow
                // refreshes, so the overlay is not captured.
                if (MaskShown)
                {
                    maskAlwaysShown = false;
                    if (tool == Tool.Protect) tool = Tool.Select;
                    ShowMaskNow();
                }
                // A pooled 384×196 target with a 24-bit depth buffer and 4× antialiasing; the
                // aspect is matched so the craft is not stretched.
                surface = RenderTexture.GetTemporary(384, 196, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default, 4);
                cam.targetTexture = surface; cam.aspect = 384 / 196f;
                // Fixed yaw and pitch, with one pair for rocket layouts and one for others;
                // FrameCraft and UpdateCamera then place the camera before the single render.
                yaw = RocketLayout ? 215 : 122; pitch = RocketLayout ? 12 : 17; FrameCraft(); UpdateCamera(); cam.Render();
                RenderTexture.active = surface;
                // ReadPixels reads from RenderTexture.active, which is why surface is made active
                // first.
                shot = new Texture2D(384, 196, TextureFormat.RGB24, false); shot.ReadPixels(new Rect(0, 0, 384, 196), 0, 0, false);
                return ImageConversion.EncodeToPNG(shot);
            }
            catch (Exception e) { Debug.LogWarning("[Studio] capturing thumbnail: " + e.Message); return null; }
            finally
            {
                // Runs after the PNG has been encoded, so restoring the view does not affect the
                // returned bytes.
                maskAlwaysShown = maskBefore; tool = toolBefore; ShowMaskNow(); RestoreLight(cam);
                RenderTexture.active = previous; cam.targetTexture = before; cam.aspect = aspect; yaw = yawBefore; pitch = pitchBefore; dist = distanceBefore; target = targetBefore; UpdateCamera(); cam.nearClipPlane = near; cam.farClipPlane = far;
                // The texture is destroyed and the temporary target released on both success and
                // failure.
                if (shot != null) Destroy(shot); if (surface != null) RenderTexture.ReleaseTemporary(surface);
            }
        }

        // Polygon masking

        /// <summary>True while the Protect tool is in polygon mode.</summary>
        bool PolygonActive => tool == Tool.Protect && maskMode == MaskMode.Polygon;

        /// <summary>True while a polygon has been started but not yet closed and applied.</summary>
        bool PolygonDrawing => PolygonActive && polyPoints.Count > 0;

        /// <summary>Throws away a polygon still being drawn, without applying or reporting a mask change.</summary>
        void CancelPoly()
        {
            // Recorded before clearing so the cancel message appears only when a shape was
            // actually dropped.
            bool was = polyPoints.Count > 0;
            // polyDrag, polyPicked and polyRight use -1 for no point.
            polyPoints.Clear(); polySharp.Clear(); polyClosed = false; polyDrag = polyPicked = polyRight = -1;
            // The highlight is cleared only when one was shown.
            if (polyShownKey != "") { ClearHighlight(); polyShownKey = ""; }
            if (was && PolygonActive) status = "Polygon cancelled.";
        }

        /// <summary>Removes one point and any edge that touches it. A negative index removes the last placed point.</summary>
        void RemovePolyPoint(int index)
        {
            if (polyPoints.Count == 0) return;
            // An out-of-range index is treated like a negative one and removes the last point.
            if (index < 0 || index >= polyPoints.Count) index = polyPoints.Count - 1;
            // Both lists are removed at the same index to keep them parallel.
            polyPoints.RemoveAt(index); polySharp.RemoveAt(index); polyPicked = -1;
            // A shape with fewer than three points cannot stay closed.
            if (polyPoints.Count < 3) polyClosed = false;
            status = polyPoints.Count == 0 ? "Polygon cancelled." : "Point removed.";
        }

        /// <summary>A ray through a normalised screen position.</summary>
        Ray PolyRay(Vector2 normalised, Matrix4x4? unproject = null)
        {
            // Without a given matrix it inverts the camera's view-projection, taking clip space
            // back to world space.
            Matrix4x4 inverse = unproject ?? (cam.projectionMatrix * cam.worldToCameraMatrix).inverse;
            // Maps 0..1 to −1..1; a position of 0.75 becomes 0.5.
            float x = normalised.x * 2 - 1, y = normalised.y * 2 - 1;
            // Clip depths −1 and 1 are the near and far planes, so the ray spans the whole view
            // depth.
            Vector3 near = inverse.MultiplyPoint(new Vector3(x, y, -1)), far = inverse.MultiplyPoint(new Vector3(x, y, 1));
            return new Ray(near, far - near);
        }

        /// <summary>Hits the aircraft exactly where the cursor is, or nothing.</summary>
        bool PolyHit(Vector2 normalised, out Vector3 world)
        {
            world = default;
            // Casts up to 500 units against the single physics layer in the mask, ignoring
            // triggers; a collider not in byCollider counts as a miss.
            if (!Physics.Raycast(PolyRay(normalised), out RaycastHit hit, 500, 1 << CloneLayer, QueryTriggerInteraction.Ignore) || !byCollider.ContainsKey(hit.collider)) return false;
            // Stored points have Shift subtracted; other code adds it back when comparing with the
            // rendered scene.
            world = hit.point - Shift; return true;
        }

        /// <summary>
        /// Where a placed point lies: on the aircraft under the cursor if possible, otherwise on the nearest piece of
        /// it within a few pixels of that spot (a gap between parts, the rim of a round one), or at the depth of a neighbouring point.
        /// </summary>
        /// <returns>False when the cursor is nowhere near the aircraft at all.</returns>
        bool PolyPlace(Vector2 normalised, out Vector3 world, int near)
        {
            // A direct hit wins, and the search below runs only on a miss.
            if (PolyHit(normalised, out world)) return true;
            Ray ray = PolyRay(normalised);
            float along = -1;
            // Several rings so a thin part is not missed just because its nearest piece is a pixel or two away
            for (int ring = 1; ring <= 8 && along < 0; ring++)
                for (int spoke = 0; spoke < 16; spoke++)
                {
                    // 16 spokes 22.5° apart, with each ring 0.008 of the view height further out;
                    // x is scaled by height/width so the rings are round on screen.
                    float angle = spoke * Mathf.PI / 8, radius = ring * 0.008f;
                    if (PolyHit(normalised + new Vector2(Mathf.Cos(angle) * radius * cam.pixelHeight / cam.pixelWidth, Mathf.Sin(angle) * radius), out Vector3 near2))
                    {
                        // Unity normalises a Ray's direction, so this dot product is the distance
                        // along the cursor ray to the nearby hit.
                        float safe = Vector3.Dot(near2 + Shift - ray.origin, ray.direction);
                        // The loop stops after the first ring with any hit and keeps that ring's
                        // nearest depth.
                        if (along < 0 || safe < along) along = safe;
                    }
                }
            // With nothing nearby, the depth of the neighbouring point is used instead.
            if (along < 0 && near >= 0 && near < polyPoints.Count) along = Vector3.Dot(polyPoints[near] + Shift - ray.origin, ray.direction);
            // Zero or negative depth means nothing was found or the point lies behind the camera.
            if (along <= 0) return false;
            world = ray.origin + ray.direction * along - Shift; return true;
        }

        /// <summary>The placed point nearest the cursor within the grab distance, or -1.</summary>
        int PolyPointAt(Vector2 mouse, Rect view)
        {
            // Grab radius 9 pixels; with <= a later point at the same distance wins.
            int best = -1; float short_ = 9;
            for (int i = 0; i < polyPoints.Count; i++)
                if (ToScreen(polyPoints[i], view, out Vector2 on) && (on - mouse).magnitude is float distance && distance <= short_) { short_ = distance; best = i; }
            return best;
        }

        /// <summary>Which edge the cursor is on, as the index of its starting point, or -1.</summary>
        int PolyEdgeAt(Vector2 mouse, Rect view)
        {
            if (!polyClosed) return -1;
            List<Vector2> anchors = PolyScreen(view); if (anchors == null) return -1;
            // The outline holds 12 samples per edge, so segment i belongs to edge i / 12; segment
            // 30 is on edge 2.
            List<Vector2> on = PolyOutline(anchors, true);
            // An edge must be within 7 pixels, closer than the 9-pixel point radius, so points are
            // preferred when both are near.
            int best = -1; float short_ = 7;
            for (int i = 0; i < on.Count; i++)
            {
                float distance = SegmentDistance(mouse, on[i], on[(i + 1) % on.Count]);
                if (distance < short_) { short_ = distance; best = i / 12; }
            }
            return best;
        }

        static float SegmentDistance(Vector2 p, Vector2 a, Vector2 b)
        {
            // Projects p onto the segment clamped to its ends; a segment of near-zero length
            // measures from a.
            Vector2 edge = b - a; float along = edge.sqrMagnitude < 1e-6f ? 0 : Mathf.Clamp01(Vector2.Dot(p - a, edge) / edge.sqrMagnitude);
            return ((a + edge * along) - p).magnitude;
        }

        /// <summary>Picks a point up, or adds one on an edge, or closes the shape, or starts a new one.</summary>
        void PolyDown(Vector2 mouse, Vector2 normalised, Rect view, bool shift)
        {
            // Checks run in order: point, edge, then a new point; the first that applies returns.
            int point = PolyPointAt(mouse, view);
            // The first point closes the shape as soon as there are three of them
            if (point == 0 && !polyClosed && polyPoints.Count >= 3) { polyClosed = true; status = "Shape closed. Drag points, click an edge to add one, then press Enter to " + (polyUnmask ? "unmask." : "mask."); return; }
            // Shift-click on a point toggles sharpness without moving it; a plain click picks it
            // and starts a drag.
            if (point >= 0) { if (shift) { polySharp[point] = !polySharp[point]; status = polySharp[point] ? "Sharp point." : "Smooth point."; return; } polyPicked = polyDrag = point; return; }
            int edge = PolyEdgeAt(mouse, view);
            if (edge >= 0)
            {
                // The new point takes its depth fallback from the edge's starting point, and the
                // cap of 64 points applies here too.
                if (polyPoints.Count >= 64 || !PolyPlace(normalised, out Vector3 added, edge)) return;
                // Inserted right after the edge start so the outline order stays intact.
                polyPoints.Insert(edge + 1, added); polySharp.Insert(edge + 1, shift); polyPicked = polyDrag = edge + 1;
                return;
            }
            // Once closed, clicks away from points and edges only show help.
            if (polyClosed) { status = "Drag a point, click an edge to add one, Enter to apply, Esc to cancel."; return; }
            if (polyPoints.Count >= 64) { status = "A polygon can have " + 64 + " points. Press Enter to close it."; return; }
            // The last placed point gives the depth fallback; for the first point, -1 means only a
            // real hit near the aircraft counts.
            if (!PolyPlace(normalised, out Vector3 placed, polyPoints.Count - 1)) { status = "Start the shape on the aircraft."; return; }
            polyPoints.Add(placed); polySharp.Add(shift); polyPicked = polyPoints.Count - 1;
            // The prompt changes once three points make closing possible.
            status = polyPoints.Count < 3 ? "Keep clicking around the area. Shift+click: sharp point." : "Click the first point or press Enter to close the shape.";
        }

        /// <summary>Carries the held point across the aircraft as the cursor moves.</summary>
        void PolyDragTo(Vector2 normalised)
        {
            if (polyDrag < 0 || polyDrag >= polyPoints.Count) return;
            // If no place is found, the point stays where it was.
            if (PolyPlace(normalised, out Vector3 placed, polyDrag)) polyPoints[polyDrag] = placed;
        }

        /// <summary>
        /// Remembers which point was under the cursor when the right button went down.
        /// </summary>
        void PolyRightDown(Vector2 mouse, Rect view) { polyRight = PolyPointAt(mouse, view); polyRightMoved = false; }

        /// <summary>
        /// Deletes the point only when polyRightMoved is still false, so a right-drag does not
        /// remove anything.
        /// </summary>
        void PolyRightUp() { if (polyRight >= 0 && !polyRightMoved) RemovePolyPoint(polyRight); polyRight = -1; }

        /// <summary>Enter twice: once to close the shape, again to apply it.</summary>
        void PolyConfirm()
        {
            // Refuses to close or apply a shape with fewer than three points.
            if (polyPoints.Count < 3) { status = "A polygon needs at least three points."; return; }
            if (!polyClosed) { polyClosed = true; status = "Shape closed. Press Enter again to " + (polyUnmask ? "unmask." : "mask."); return; }
            ApplyPoly();
        }

        /// <summary>Masks or unmasks the pixels inside the closed shape as one undoable stroke.</summary>
        void ApplyPoly()
        {
            System.Diagnostics.Stopwatch work = System.Diagnostics.Stopwatch.StartNew();
            // Returns one array per mask plus its bounds, or null when part of the shape is behind
            // the camera.
            bool[][] paint = PolyCompute(out int[][] bounds);
            if (paint == null) { status = "Turn the view so the whole shape is in front of the camera."; return; }
            // BeginStroke and EndStroke bracket all four masks so Ctrl+Z undoes the change in one
            // step.
            long changed = 0; BeginStroke();
            for (int m = 0; m < 4; m++)
            {
                if (paint[m] == null) continue;
                bool[] seen = MaskToChange(m), shape = paint[m];
                // Counts every pixel inside the shape, including those that already had the target
                // state.
                for (int i = 0; i < shape.Length; i++) if (shape[i]) { seen[i] = !polyUnmask; changed++; }
                // Only the bounds of the changed area are marked for this mask.
                Mark(m, bounds[m][0], bounds[m][1], bounds[m][2], bounds[m][3]);
            }
            EndStroke();
            Debug.Log("[Studio] polygon mask: " + polyPoints.Count + " points, " + changed + " px " + (polyUnmask ? "unmasked" : "masked") + " in " + work.ElapsedMilliseconds + " ms");
            // CancelPoly clears the shape and sets its own message, which the next line replaces.
            CancelPoly();
            status = changed == 0 ? "Nothing visible inside the shape."
                : polyUnmask ? "Area unmasked."
                : "Area masked. Ctrl+Z undoes it.";
        }
    }
}

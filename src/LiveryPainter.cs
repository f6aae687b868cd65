/*
 * Holds a livery as four per-view layer stacks (Top, Bottom, Right, Left) and drives everything
 * done with it in the editor: the flat-layer window, saving and loading preset files with their
 * PNG pictures, background autosaves, remembering part base colours, fitting a preset to another
 * aircraft, checking where art would miss the craft, and Apply with undo. Long jobs are iterators
 * of WorkStep that a runner advances over frames, and synchronous wrappers simply drain them.
 * Apply runs in a fixed order: save the preset, store the craft for undo, check the paint, cut
 * decal pieces into a saved copy of the craft, merge them, then reload the editor from that copy.
 * The ownReload and reloadPending flags tell the following frames that such a reload was started
 * here and not by the player. Base colours move between the live texture-switch modules,
 * colourMemory snapshots and the stored BASECOLOR nodes in colors.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LiveryStudio
{
    /// <summary>
    /// Not marked to start once, so a fresh instance is made on each editor entry; Awake and
    /// OnDestroy pair up per visit, and Instance always refers to the live one.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.EditorAny, false)]
    public sealed class LiveryPainter : MonoBehaviour
    {
        /// <summary>
        /// The index into this array is the view number used everywhere: 0 and 1 are Top and
        /// Bottom, 2 and 3 are the side views. Preset files store these names, and Array.IndexOf
        /// maps them back, so a node with any other view name is skipped on load.
        /// </summary>
        public static readonly string[] ViewNames = new[] { "Top", "Bottom", "Right", "Left" };
        private const string AutosaveFolder = "autosave";
        /// <summary>
        /// Cap on pieces waiting in the PNG pack queue while decals are cut: at least 16, otherwise
        /// two per logical processor, so 4 cores give 16 and 12 cores give 24.
        /// </summary>
        private static readonly int PackBacklog = Math.Max(16, Environment.ProcessorCount * 2);
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only when it still points at the instance being
        /// destroyed.
        /// </summary>
        public static LiveryPainter Instance { get; private set; }
        // The livery library, in the mod's own data folder. A library left in the older place
        // beside it is moved there once.
        public static string DirectoryPath
        {
            // Path building is cheap, but the first read per game process also triggers the
            // one-time library move, because libraryMoved is static and survives editor visits.
            get
            {
                var folder = System.IO.Path.Combine(KSPUtil.ApplicationRootPath, "GameData/LiveryStudio");
                var library = System.IO.Path.Combine(folder, "PluginData/Liveries");
                if (!libraryMoved)
                {
                    // The flag is set before moving, so a move that fails part-way is not retried
                    // on every read; MoveLibrary logs its own failure.
                    libraryMoved = true;
                    MoveLibrary(System.IO.Path.Combine(folder, "Liveries"), library);
                }
                return library;
            }
        }

        /// <summary>
        /// Moves every entry from the old folder into the library unless an entry of that name
        /// already exists there; clashing entries stay behind, so the old folder is deleted only
        /// once it is empty. Any IO error is logged and swallowed, so reading DirectoryPath never
        /// throws because of the move.
        /// </summary>
        private static void MoveLibrary(string old, string library)
        {
            try
            {
                if (!System.IO.Directory.Exists(old)) { return; }
                System.IO.Directory.CreateDirectory(library);
                foreach (var entry in System.IO.Directory.GetFileSystemEntries(old))
                {
                    var target = System.IO.Path.Combine(library, System.IO.Path.GetFileName(entry));
                    if (!System.IO.File.Exists(target) && !System.IO.Directory.Exists(target)) { System.IO.Directory.Move(entry, target); }
                }
                if (System.IO.Directory.GetFileSystemEntries(old).Length == 0) { System.IO.Directory.Delete(old); }
            }
            catch (Exception e) { Debug.LogWarning("[LiveryPainter] could not move the old livery library: " + e.Message); }
        }

        // Saved work of the current editor session lives here.
        public static string AutosaveRoot => System.IO.Path.Combine(
            KSPUtil.ApplicationRootPath, "GameData/LiveryStudio/PluginData/" + AutosaveFolder);

        /// <summary>
        /// Set when the player loads a craft and consumed once by SyncColours, which then lets the
        /// craft's live colours replace the stored ones.
        /// </summary>
        private bool craftReloaded;
        /// <summary>
        /// True from the painter's own LoadShipFromFile (Apply or Undo) until Update finishes the
        /// delayed refresh; while set, the load and modify events and the colour polling in Update
        /// are ignored.
        /// </summary>
        private bool ownReload;
        private static bool libraryMoved;
        /// <summary>
        /// Backdrop and foreground composites handed to the paint window for the selected layer;
        /// this class owns them and destroys the old pair on the next Paint and in OnDestroy.
        /// </summary>
        private Texture2D paintUnderlay;
        private Texture2D paintOverlay;
        /// <summary>
        /// File name, without .cfg, of the loaded or saved preset; null for a new, fitted or
        /// never-saved livery. presetTitle holds the title at that moment, so a later rename is
        /// detected by comparing it with title.
        /// </summary>
        private string presetName;
        private string presetTitle;
        private Vector2 layerScroll;
        private KSP.UI.Screens.ApplicationLauncherButton button;
        private Texture2D icon;
        private Vector2 scroll;
        /// <summary>
        /// The view selected in the flat-layers tab; switching it closes any open paint window.
        /// </summary>
        private int view;
        private int tab;
        private bool showPresets;
        private GUIStyle bigButton;
        private GUIStyle smallText;
        /// <summary>
        /// Craft file written by Apply just before it changes the craft; Undo reloads it, and each
        /// Apply overwrites it, so only the latest Apply can be undone.
        /// </summary>
        private string undoPath;
        private bool visible;
        /// <summary>
        /// Apply is queued by setting applyPending and started in Update; reloadPending and
        /// refreshAt schedule the clean-up that follows the painter's own craft reload.
        /// </summary>
        private bool applyPending;
        private bool reloadPending;
        private float refreshAt;
        private bool pointerLock;
        /// <summary>
        /// Approval captured when the studio asked for Apply; consumed once in Update and passed to
        /// ApplySteps.
        /// </summary>
        private ApplyApproval pendingApplyApproval;
        public ConfigNode SymmetrySettings;
        public ConfigNode CamoSettings;
        private string notice;
        private string studioCraft;
        private string studioLink;
        private float noticeUntil;
        /// <summary>
        /// Raised by any change to layers or colours and cleared by a save or a plain load; leaving
        /// the studio checks it.
        /// </summary>
        private bool unsavedWork;
        /// <summary>
        /// Largest allowed difference, in degrees as returned by Quaternion.Angle, between a master
        /// part's stored projection rotation and the one this craft's layout expects.
        /// </summary>
        private const float ProjectionAngleTolerance = 0.25f;
        /// <summary>
        /// Building and craft name recorded in the loaded or saved preset; an overwrite keeps the
        /// building, and NameTaken uses the craft name to decide whether saving over the file needs
        /// consent.
        /// </summary>
        private string presetBuilding;
        private string presetCraft;
        internal bool SeatObjects;
        /// <summary>
        /// Total seconds spent in LiverySurface.Split, added per batch and written to the Apply
        /// log.
        /// </summary>
        private double SplitSeconds;
        private readonly ColourMemory colourMemory = new();
        /// <summary>
        /// The selected layer per view: null when the view's stack is empty, otherwise an element
        /// of that stack; every removal re-picks the topmost layer so the selection never points at
        /// a removed layer.
        /// </summary>
        private readonly Layer[] layers = new Layer[4];
        /// <summary>
        /// Per-view layer lists in painting order: index 0 is painted first, and the last entry is
        /// on top. The layers tab lists them in reverse so its top row is the top layer.
        /// </summary>
        private readonly List<Layer>[] stacks = { new List<Layer>(), new List<Layer>(), new List<Layer>(), new List<Layer>() };
        /// <summary>
        /// The scan of each view, null until Scan runs; it sets the canvas size of every new flat
        /// layer in that view.
        /// </summary>
        private readonly Texture2D[] backgrounds = new Texture2D[4];
        private readonly Texture2D[] previews = new Texture2D[4];
        /// <summary>
        /// Starts true so each preview is composited the first time the view is drawn.
        /// </summary>
        private readonly bool[] dirty = { true, true, true, true };
        /// <summary>
        /// Stored BASECOLOR nodes (part, role, normalized position, module index, section and a
        /// saved MODULE); StoredColour picks the best match for a live section from these.
        /// </summary>
        private readonly List<ConfigNode> colors = new();
        /// <summary>
        /// Part names the livery targets; when non-empty only these parts take paint, and wings are
        /// painted as a whole side.
        /// </summary>
        private readonly HashSet<string> targetParts = new();
        /// <summary>
        /// EXCLUDE nodes with a part name, a normalized position and an optional radius; see
        /// PaintExcluded.
        /// </summary>
        private readonly List<ConfigNode> exclusions = new();
        /// <summary>
        /// Part names joined into every piece's liveryHide rules by SkipRules.
        /// </summary>
        public readonly HashSet<string> ProtectedParts = new();
        /// <summary>
        /// Extra hide rules per part and view, keyed by StackedKey; while any rule exists, no batch
        /// counts as a studio surface.
        /// </summary>
        public Dictionary<string, string> StackedHide = new();
        private Rect window = new Rect(30, 45, 470, 650);
        private string title = "My livery";
        private string status = "Load a craft, then scan a view.";
        /// <summary>
        /// Starts at -1 so the first poll in Update always notes colours, even for a craft with no
        /// parts.
        /// </summary>
        private int notedPartCount = -1;
        private string[] presets = new string[0];
        /// <summary>
        /// Resolution handed to the warp and turn resampling in Effective; it is part of that cache
        /// key, so changing it rebuilds every resampled picture.
        /// </summary>
        public int PreviewSide = 2048;

        public readonly List<LiveryObjectRecord> ObjectRecords = new();
        public readonly List<LiveryPaintSheetRecord> PaintSheets = new();
        /// <summary>
        /// Folder of the session's autosave, created on the first autosave and reused by each later
        /// one until cleared or released.
        /// </summary>
        private string autosaveSlot;
        private System.Threading.Thread autosaveThread;
        /// <summary>
        /// Written by the background writer thread and read and cleared on the main thread through
        /// TakeAutosaveError, so each error is reported once.
        /// </summary>
        private volatile string autosaveError;
        /// <summary>
        /// Byte cache shared with the DeferredFiles sink of every autosave; ReleaseAutosave joins
        /// the writer thread before clearing it under its own lock.
        /// </summary>
        private readonly Dictionary<int, byte[]> autosavePictures = new();
        public string RecoveredNotice;

        public bool AutosaveWriting => autosaveThread != null && autosaveThread.IsAlive;
        public string AutosaveSlot => autosaveSlot;
        public string TakeAutosaveError() { var e = autosaveError; autosaveError = null; return e; }

        /// <summary>
        /// Writes the livery to the autosave slot without blocking on picture encoding. Returns
        /// false when there is no craft or the previous write is still running, so writes never
        /// overlap. The preset file is built on the main thread, because it reads layers and live
        /// parts; the pictures go through DeferredFiles and are written on a background thread, and
        /// only after they are all written is the slot published.
        /// </summary>
        public bool Autosave()
        {
            if (!HasCraft || AutosaveWriting) { return false; }
            if (autosaveSlot == null) { autosaveSlot = AutosaveStore.NewSlot(AutosaveRoot, DateTime.Now); }
            var slot = autosaveSlot;
            var draft = AutosaveStore.Begin(slot);
            var folder = System.IO.Path.Combine(draft, "livery");
            System.IO.Directory.CreateDirectory(folder);
            var files = new DeferredFiles(autosavePictures);
            var preset = new ConfigNode("LIVERY_PRESET");
            // The saved file's craft and building go along, so recovered work still saves over its
            // own file without asking, as it would have before.
            if (presetCraft != null) { preset.AddValue("craft", presetCraft); preset.AddValue("building", presetBuilding ?? ""); }
            // The iterator is drained at once, without yielding. EffectiveColours includes colour
            // edits not yet committed without changing colors, so an autosave never changes what
            // Save would store.
            foreach (var step in WritePreset(preset, SafeName(title), "livery", folder, files, EffectiveColours(out _))) { }
            var note = preset.AddNode("AUTOSAVE");
            note.AddValue("title", title);
            note.AddValue("craft", EditorLogic.fetch.ship.shipName ?? "");
            note.AddValue("preset", presetName ?? "");
            note.AddValue("time", DateTime.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture));
            var file = new ConfigNode();
            file.AddNode(preset);
            file.Save(System.IO.Path.Combine(draft, "autosave.cfg"));
            // The writer runs as a background thread, so it cannot keep the game process alive;
            // any exception is stored for TakeAutosaveError and logged, never thrown into Unity.
            autosaveThread = new System.Threading.Thread(() =>
            {
                try
                {
                    files.Run();
                    AutosaveStore.Publish(slot);
                }
                catch (Exception ex) { autosaveError = ex.Message; Debug.LogWarning("[Studio] autosave: " + ex); }
            })
            { IsBackground = true };
            autosaveThread.Start();
            // Pruning starts right away while the writer may still be running; the current slot
            // and a count of 5 are passed to the store.
            AutosaveStore.Prune(AutosaveRoot, slot, 5);
            return true;
        }

        /// <summary>
        /// Blocks the main thread until the writer finishes, so a slot is never removed or
        /// forgotten while its pictures are still being written.
        /// </summary>
        private void FinishAutosaveThread()
        {
            if (autosaveThread == null) { return; }
            autosaveThread.Join();
            autosaveThread = null;
        }

        /// <summary>
        /// Called after a successful save: the session's autosave is no longer needed, so its slot
        /// is deleted. A failed delete is only logged, and the slot is forgotten either way.
        /// </summary>
        public void ClearAutosave()
        {
            FinishAutosaveThread();
            if (autosaveSlot != null) { try { AutosaveStore.Remove(autosaveSlot); } catch (Exception e) { Debug.LogWarning("[Studio] autosave: " + e.Message); } }
            autosaveSlot = null;
        }

        /// <summary>
        /// Forgets the slot but leaves its files on disk; with autosaveSlot null it is no longer
        /// the slot passed to Leftovers as the current one, so it can be offered for recovery.
        /// </summary>
        private void ReleaseAutosave()
        {
            FinishAutosaveThread();
            autosaveSlot = null;
            lock (autosavePictures) { autosavePictures.Clear(); }
        }

        public List<AutosaveInfo> AutosaveLeftovers()
        {
            // Each leftover slot's autosave.cfg is read; slots without an AUTOSAVE note are
            // skipped, and missing values get defaults. An exception ends the scan but keeps what
            // was found so far.
            var found = new List<AutosaveInfo>();
            try
            {
                foreach (var slot in AutosaveStore.Leftovers(AutosaveRoot, autosaveSlot))
                {
                    var file = ConfigNode.Load(System.IO.Path.Combine(slot, "autosave.cfg"));
                    var preset = file?.GetNode("LIVERY_PRESET");
                    var note = preset?.GetNode("AUTOSAVE");
                    if (note == null) { continue; }
                    found.Add(new AutosaveInfo
                    {
                        Slot = slot,
                        Title = note.GetValue("title") ?? "My livery",
                        Craft = note.GetValue("craft") ?? "",
                        Preset = note.GetValue("preset") ?? "",
                        Time = note.GetValue("time") ?? "",
                    });
                }
            }
            catch (Exception e) { Debug.LogWarning("[Studio] autosave list: " + e.Message); }
            return found;
        }

        public IEnumerable<WorkStep> RecoverSteps(AutosaveInfo info)
        {
            // A plain load that skips colour adoption, because recovered colours must stay as
            // saved. The load sets presetName from the file name and clears unsavedWork and
            // autosaveSlot, so the lines below run after the last step and restore the recovered
            // identity.
            foreach (var step in LoadPresetSteps(System.IO.Path.Combine(info.Slot, "autosave.cfg"), false, true)) { yield return step; }
            title = info.Title;
            // An empty stored preset name means the work was never saved under a name.
            presetName = info.Preset.Length == 0 ? null : info.Preset;
            presetTitle = title;
            unsavedWork = true;
            // Recovered work keeps writing into its own slot, so the next autosave updates it
            // instead of starting another.
            autosaveSlot = info.Slot;
            status = "Recovered \"" + title + "\" from " + info.Time + ". Save or apply to keep it.";
            RecoveredNotice = status;
            Debug.Log("[Studio] recovered autosave " + System.IO.Path.GetFileName(info.Slot));
        }

        // The craft's own base-colour controls, read from the parts so a fresh load is included.
        private IEnumerable<ColourSection> LiveSections()
        {
            // Lazy: every enumeration saves the modules anew, so callers always see the current
            // colours; with no ship it yields nothing.
            if (EditorLogic.fetch == null || EditorLogic.fetch.ship == null) { yield break; }
            foreach (var part in EditorLogic.fetch.ship.Parts)
            {
                // Livery pieces carry no base colours, so they are skipped here and in every
                // colour lookup.
                if (part == null || LiveryMerge.IsLiveryPart(part)) { continue; }
                for (var i = 0; i < part.Modules.Count; i++)
                {
                    var module = part.Modules[i];
                    if (module.moduleName != "KSPTextureSwitch") { continue; }
                    var saved = new ConfigNode("MODULE");
                    module.Save(saved);
                    // Key is persistentId and module index, for example "1234567/3"; Values is the
                    // full module save that ColourNode stores when the live colour is kept.
                    yield return new ColourSection
                    {
                        Part = part, Module = i, Key = part.persistentId + "/" + i,
                        Values = saved, Set = saved.GetValue("currentTextureSet"), Data = saved.GetValue("persistentData"),
                    };
                }
            }
        }

        private void NoteColours()
        {
            // Gives colourMemory each live section's key, texture set and persistent data, so
            // later Changed calls compare against them.
            foreach (var section in LiveSections()) { colourMemory.Note(section.Key, section.Set, section.Data); }
        }

        private void ResetColourMemory()
        {
            // Clearing first drops sections of removed parts, so only the sections present now are
            // remembered.
            colourMemory.Clear();
            NoteColours();
        }

        // Sections whose colours changed since they were last noted.
        public int PendingColourChanges
        {
            get
            {
                // Recomputed on every read by saving every texture-switch module of the craft;
                // UnchangedPresetForApply and SyncColours rely on it.
                var count = 0;
                foreach (var section in LiveSections())
                {
                    if (colourMemory.Changed(section.Key, section.Set, section.Data)) { count++; }
                }
                return count;
            }
        }

        private ConfigNode ColourNode(ColourSection section, ConfigNode values, Bounds bounds)
        {
            // Same fields as CaptureColors writes, so StoredColour can match nodes from either;
            // the position is normalized inside the craft bounds and the module values are copied.
            var saved = new ConfigNode("BASECOLOR");
            saved.AddValue("part", section.Part.partInfo.name);
            saved.AddValue("role", Role(section.Part.partInfo.name));
            saved.AddValue("position", ConfigNode.WriteVector(Normalize(section.Part.transform.position, bounds)));
            saved.AddValue("module", section.Module);
            saved.AddValue("section", Section(section.Part.Modules[section.Module]));
            saved.AddNode(values.CreateCopy());
            return saved;
        }

        // The base colours to store: the stored ones when no section changed, otherwise one node per
        // live section, keeping the stored colour where that section is unchanged.
        private List<ConfigNode> EffectiveColours(out int changed)
        {
            // Materialized once, because each walk of LiveSections saves the modules again.
            var sections = new List<ColourSection>(LiveSections());
            changed = 0;
            foreach (var section in sections)
            {
                if (colourMemory.Changed(section.Key, section.Set, section.Data)) { changed++; }
            }
            // Nothing changed: a copy of the stored list is returned, so the caller cannot alter
            // colors through it.
            if (changed == 0) { return new List<ConfigNode>(colors); }
            var result = new List<ConfigNode>();
            var bounds = CraftBounds(Parts);
            foreach (var section in sections)
            {
                // Per section: unchanged sections keep the stored best match, changed ones take
                // their live values; with no stored colours, or no match found, the live values
                // are used. Example: three sections with one changed give two stored matches and
                // one live node.
                var stored = colors.Count != 0 && !colourMemory.Changed(section.Key, section.Set, section.Data)
                    ? StoredColour(section.Part, section.Module, bounds) : null;
                result.Add(ColourNode(section, stored ?? section.Values, bounds));
            }
            return result;
        }

        // Stores the live colours of changed sections.
        private int CommitColours()
        {
            // Returns the number of changed sections; with none, colors and colourMemory stay as
            // they are.
            var effective = EffectiveColours(out var changed);
            if (changed > 0)
            {
                colors.Clear();
                colors.AddRange(effective);
                // The new snapshot makes the colours just committed count as unchanged from now
                // on.
                ResetColourMemory();
                unsavedWork = true;
            }
            return changed;
        }

        // When the craft of the loaded livery is reloaded, its live colours replace the stored ones
        // if any section differs from them.
        private int AdoptCraftColours()
        {
            // Only when colours are stored and the craft's linked livery is the loaded preset,
            // compared case-insensitively on cleaned names; otherwise nothing is adopted and the
            // memory is left alone.
            var linked = LinkedPreset();
            if (colors.Count == 0 || linked == null || presetName == null || !string.Equals(linked, SafeName(presetName), StringComparison.OrdinalIgnoreCase))
            { return 0; }
            var changed = 0;
            var bounds = CraftBounds(Parts);
            var effective = new List<ConfigNode>();
            foreach (var section in LiveSections())
            {
                var stored = StoredColour(section.Part, section.Module, bounds);
                // A section counts as changed only when it has a stored match whose set or data
                // differs; sections with no match add live values without raising the count.
                // Example: 5 sections, 1 differs, 1 unmatched gives changed 1 and all 5 live nodes
                // stored.
                if (stored != null && !ColourMemory.Same(stored.GetValue("currentTextureSet"), stored.GetValue("persistentData"),
                    section.Set, section.Data)) { changed++; }
                effective.Add(ColourNode(section, section.Values, bounds));
            }
            if (changed > 0)
            {
                colors.Clear();
                colors.AddRange(effective);
                unsavedWork = true;
            }
            // Runs even when nothing was adopted, so the live colours become the new baseline
            // either way.
            ResetColourMemory();
            return changed;
        }

        public int SyncColours()
        {
            var adopted = 0;
            // The reload flag is consumed here, so a reload's colours are adopted at most once.
            if (craftReloaded) { craftReloaded = false; adopted = AdoptCraftColours(); }
            NoteColours();
            // Sum of sections adopted from a reload and sections still reported as changed;
            // PrepareForStudio and Apply report this number.
            return adopted + PendingColourChanges;
        }

        public void UseSavedColours()
        {
            // Reads the preset file named by presetName; throws when the livery was never saved or
            // its file is gone.
            var path = presetName == null ? null : System.IO.Path.Combine(DirectoryPath, SafeName(presetName) + ".cfg");
            if (path == null || !System.IO.File.Exists(path)) { throw new InvalidOperationException("This livery has no saved file yet."); }
            var stored = ConfigNode.Load(path).GetNode("LIVERY_PRESET");
            colors.Clear();
            foreach (var node in stored.GetNodes("BASECOLOR")) { colors.Add(node.CreateCopy()); }
            // Dropping a pending reload keeps the next SyncColours from overwriting the colours
            // just loaded with the craft's live ones.
            craftReloaded = false;
            ResetColourMemory();
            unsavedWork = true;
            status = colors.Count == 0
                ? "The saved livery stores no part colours; Apply leaves the parts as they are."
                : "Using the livery's saved part colours. Apply to put them on the craft.";
        }

        private void OnCraftLoaded(ShipConstruct ship, KSP.UI.Screens.CraftBrowserDialog.LoadType type)
        {
            // The painter's own reloads keep the colour state they set up.
            if (ownReload) { return; }
            craftReloaded = true;
            // A reload starts a fresh colour snapshot.
            ResetColourMemory();
        }
        /// <summary>
        /// Player edits to the ship are noted, except during the painter's own reload.
        /// </summary>
        private void OnShipModified(ShipConstruct ship) { if (!ownReload) { NoteColours(); } }

        // Whether a check layer has opaque art at this point of the view.
        private static bool HasArt(CheckLayer check, float u, float v)
        {
            // Maps a view point (u, v in 0..1) into the layer's picture by undoing its offset,
            // rotation and scale. Example: scale 0.5, no offset or rotation, u = 0.75 gives x =
            // 0.25 / 0.5 + 0.5 = 1.0, outside, so a half-scale picture covers u from 0.25 to 0.75.
            var layer = check.Layer;
            var du = u - 0.5f - layer.offset.x;
            var dv = v - 0.5f - layer.offset.y;
            var x = (du * check.Cos + dv * check.Sin) / layer.scale + 0.5f;
            var y = (-du * check.Sin + dv * check.Cos) / layer.scale + 0.5f;
            // Mirroring folds the left half onto the right: x = 0.2 samples x = 0.8.
            if (layer.mirror) { x = Mathf.Abs(x - 0.5f) + 0.5f; }
            if (x < 0f || x >= 1f || y < 0f || y >= 1f) { return false; }
            // The Min calls keep an index on the last row or column when rounding reaches it;
            // pixels are row-major, and alpha 127 or more counts as art.
            return check.Pixels[Mathf.Min(check.H - 1, (int)(y * check.H)) * check.W + Mathf.Min(check.W - 1, (int)(x * check.W))].a >= 127;
        }

        private List<CheckLayer> CheckLayers(int view, IList<Part> parts)
        {
            var found = new List<CheckLayer>();
            // One snapshot per drawn layer, in stacking order; Effective first turns any placement
            // into plain offset, scale and rotation, so HasArt only handles those.
            foreach (var item in stacks[view])
            {
                var layer = Effective(item, view);
                if (!layer.visible || layer.opacity <= 0f || layer.canvas == null) { continue; }
                var allowed = AllowedParts(layer, parts);
                var paintable = new HashSet<Part>();
                // A layer's Allowed set holds the parts it may paint that also take paint at all.
                for (var i = 0; i < parts.Count; i++) { if (allowed[i] && TakesPaint(parts[i])) { paintable.Add(parts[i]); } }
                var radians = layer.rotation * Mathf.Deg2Rad;
                found.Add(new CheckLayer
                {
                    Layer = layer, Pixels = layer.canvas.GetPixels32(), W = layer.canvas.width, H = layer.canvas.height,
                    Allowed = paintable, Cos = Mathf.Cos(radians), Sin = Mathf.Sin(radians),
                });
            }
            return found;
        }

        public static bool NeverPainted(Part part)
        {
            // Wheels, launch clamps and parts whose lower-case name contains any of the listed
            // words never take paint.
            if (part.Modules.Contains("ModuleWheelBase") || part.Modules.Contains("KSPWheelBase") || part.Modules.Contains("LaunchClamp")) { return true; }
            var name = part.partInfo.name.ToLowerInvariant();
            return name.Contains("gear") || name.Contains("rail") || name.Contains("baha") || name.Contains("controller") || name.Contains("pilotai");
        }

        private static bool TakesPaint(Part part) { return !NeverPainted(part) && !LiveryMerge.IsLiveryPart(part); }

        /// <summary>
        /// True only for wings while the livery targets specific part types.
        /// </summary>
        public bool PaintsWholeSide(Part part) { return targetParts.Count > 0 && IsWing(part); }

        public bool PaintsPart(Part part, IList<Part> parts)
        {
            // A part takes the livery when it takes paint, is targeted or nothing is targeted, and
            // no exclusion rule covers it.
            if (TakesPaint(part) && (targetParts.Count == 0 || targetParts.Contains(part.partInfo.name)))
            { return !PaintExcluded(part, parts); }
            return false;
        }

        // Finds the areas of visible art that would not land on a paintable surface, and why.
        public IEnumerable<WorkStep> CheckPaintSteps(List<PaintFinding> findings)
        {
            // For each view with drawn layers, samples a 384 by 384 grid; for every cell where
            // some layer has art it finds where the paint would land and, if nowhere, why.
            // Progress gives each view a quarter: 60 percent of it for the surface scan and 40 for
            // the grid.
            const int Grid = 384;
            var parts = Parts;
            // Parts the livery as a whole paints; a hit on one of them counts as landing even when
            // the layer itself may not paint that part.
            var open = new HashSet<Part>();
            foreach (var part in parts) { if (PaintsPart(part, parts)) { open.Add(part); } }
            var frames = new LiveryFrame[4];
            var views = new List<CheckLayer>[4];
            for (var i = 0; i < 4; i++)
            {
                frames[i] = LiveryFrame.Make(i, parts);
                views[i] = CheckLayers(i, parts);
            }
            using (var cache = new SurfaceCache(parts))
            {
                for (var v = 0; v < 4; v++)
                {
                    if (views[v].Count == 0) { continue; }
                    var frame = frames[v];
                    var label = "Checking the " + ViewNames[v].ToLowerInvariant() + " paint";
                    foreach (var fraction in cache.ScanView(frame)) { yield return new WorkStep((v + 0.6f * fraction) / 4f, label, true); }
                    var art = new bool[Grid * Grid];
                    var lands = new bool[Grid * Grid];
                    var lost = new byte[Grid * Grid];
                    var point = new Vector3[Grid * Grid];
                    var normal = new Vector3[Grid * Grid];
                    var blocker = new Part[Grid * Grid];
                    var other = new int[Grid * Grid];
                    for (var y = 0; y < Grid; y++)
                    {
                        // Every 32 rows the step yields for a frame; Physics.SyncTransforms then
                        // pushes any transform changes to the physics scene before the next
                        // raycasts.
                        if (y % 32 == 0)
                        {
                            yield return new WorkStep((v + 0.6f + 0.4f * y / Grid) / 4f, label, true);
                            Physics.SyncTransforms();
                        }
                        for (var x = 0; x < Grid; x++)
                        {
                            var u = (x + 0.5f) / Grid;
                            var w = (y + 0.5f) / Grid;
                            var cell = y * Grid + x;
                            // Layers are tried bottom to top; the first layer whose art lands ends
                            // the loop, and a cell keeps the highest-valued loss reason over the
                            // layers that missed.
                            foreach (var layer in views[v])
                            {
                                if (lands[cell]) { break; }
                                if (!HasArt(layer, u, w)) { continue; }
                                art[cell] = true;
                                var reason = LossReason.None;
                                var hitPoint = frame.Point(u, w);
                                var hitNormal = frame.normal;
                                Part hitBlocker = null;
                                var otherView = -1;
                                // Nearest succeeds when the closest surface belongs to a part this
                                // layer may paint. With candidates but no success, the nearest
                                // owner decides: a part the livery does not paint blocks the art,
                                // one it does paint counts as landing.
                                if (cache.Nearest(v, cell, layer.Allowed, out var candidates, out var best))
                                {
                                    hitPoint = candidates[best].Hit.point;
                                    hitNormal = candidates[best].Hit.normal;
                                    lands[cell] = true;
                                }
                                else if (candidates != null)
                                {
                                    if (!open.Contains(candidates[0].Owner))
                                    {
                                        reason = LossReason.Blocked;
                                        hitBlocker = candidates[0].Owner;
                                        hitPoint = candidates[0].Hit.point;
                                        hitNormal = candidates[0].Hit.normal;
                                    }
                                    else { lands[cell] = true; }
                                }
                                else if (!frame.AnyHit(u, w, cache.Proxies, out var hit)) { reason = LossReason.OffCraft; }
                                else
                                {
                                    // The hit faces another view; the art is lost to that side
                                    // only when the facing view has no art at that point,
                                    // otherwise that view paints it.
                                    var facing = frame.ViewOf(hit.normal);
                                    if (facing != v && !PaintedAt(views[facing], frames[facing], hit.point))
                                    {
                                        reason = LossReason.OtherSide;
                                        otherView = facing;
                                        hitPoint = hit.point;
                                        hitNormal = hit.normal;
                                    }
                                    else { lands[cell] = true; }
                                }
                                // Reasons are compared by their byte values, so the larger value
                                // wins when several layers miss the same cell.
                                if ((byte)reason > lost[cell])
                                {
                                    lost[cell] = (byte)reason;
                                    point[cell] = hitPoint;
                                    normal[cell] = hitNormal;
                                    blocker[cell] = hitBlocker;
                                    other[cell] = otherView;
                                }
                            }
                            // Any landing layer clears the cell, whatever earlier layers recorded.
                            if (lands[cell]) { lost[cell] = 0; }
                        }
                    }
                    // Area of one cell in square metres: a 12 by 6 m frame gives 12/384 times
                    // 6/384, about 0.000488 m².
                    var cellArea = frame.width / Grid * (frame.height / Grid);
                    foreach (var region in PaintLoss.Regions(Grid, art, lost))
                    {
                        // PaintLoss.Regions groups lost cells into regions; each becomes one
                        // finding whose area is its cell count times the cell area.
                        var finding = new PaintFinding { View = v, Reason = region.Reason, Area = region.Cells.Count * cellArea };
                        var sum = Vector3.zero;
                        var normalSum = Vector3.zero;
                        foreach (var cell in region.Cells) { sum += point[cell]; normalSum += normal[cell]; }
                        var mean = sum / region.Cells.Count;
                        var nearest = float.MaxValue;
                        // The centre is the sampled hit point nearest the mean, not the mean
                        // itself, so it lies on a surface even when the region curves and its mean
                        // would sit in the air.
                        var centre = region.Cells[0];
                        foreach (var cell in region.Cells)
                        {
                            var distance = (point[cell] - mean).sqrMagnitude;
                            if (distance < nearest) { nearest = distance; centre = cell; }
                        }
                        finding.Centre = point[centre];
                        finding.Normal = normalSum.normalized;
                        finding.OtherView = other[centre];
                        if (blocker[centre] != null)
                        {
                            // A blocker that takes no paint is reported as equipment without a
                            // name; a paintable blocker is named by its title.
                            finding.Equipment = !TakesPaint(blocker[centre]);
                            if (!finding.Equipment) { finding.Part = blocker[centre].partInfo.title; }
                        }
                        // At most about 250 sample points per region: 1000 cells give stride 4 and
                        // 250 points, 300 cells give stride 1 and all 300.
                        var stride = Mathf.Max(1, region.Cells.Count / 250);
                        for (var i = 0; i < region.Cells.Count; i += stride)
                        {
                            finding.Points.Add(point[region.Cells[i]]);
                            finding.Normals.Add(normal[region.Cells[i]]);
                        }
                        findings.Add(finding);
                    }
                }
            }
            GroupBlocked(findings);
            foreach (var finding in findings)
            {
                Debug.Log("[PaintCheck] " + ViewNames[finding.View] + " " + PaintLoss.Short(finding.Reason) + (finding.Equipment ? " (equipment)" : "")
                    + " " + finding.Area.ToString("0.00") + " m2 at " + finding.Centre.ToString("F2") + (finding.Part.Length > 0 ? " " + finding.Part : "")
                    + (finding.OtherView >= 0 ? " -> " + ViewNames[finding.OtherView] : ""));
            }
            Debug.Log("[PaintCheck] " + findings.Count + " areas");
        }

        // Blocked areas are merged per blocking part, equipment into one group, and listed after the rest.
        private static void GroupBlocked(List<PaintFinding> findings)
        {
            // Sorted by area, largest first, so the first finding of each blocking part becomes
            // its group and keeps its own centre and view.
            findings.Sort((a, b) => b.Area.CompareTo(a.Area));
            var byPart = new Dictionary<string, PaintFinding>();
            var kept = new List<PaintFinding>();
            var grouped = new List<PaintFinding>();
            foreach (var finding in findings)
            {
                if (finding.Reason != LossReason.Blocked) { kept.Add(finding); continue; }
                // All equipment shares the key "", so it merges into one group; paintable blockers
                // group by part title.
                var key = finding.Equipment ? "" : finding.Part;
                if (!byPart.TryGetValue(key, out var group))
                {
                    byPart[key] = finding;
                    grouped.Add(finding);
                    continue;
                }
                group.Area += finding.Area;
                group.Points.AddRange(finding.Points);
                group.Normals.AddRange(finding.Normals);
                // -2 marks a group spread over more than one view.
                if (group.View != finding.View) { group.OtherView = -2; }
            }
            // Named blockers come before equipment; each kind is ordered by merged area, largest
            // first, and all blocked groups come after the other findings.
            grouped.Sort((a, b) => a.Equipment != b.Equipment ? (a.Equipment ? 1 : -1) : b.Area.CompareTo(a.Area));
            findings.Clear();
            findings.AddRange(kept);
            findings.AddRange(grouped);
        }

        private static bool PaintedAt(List<CheckLayer> layers, LiveryFrame frame, Vector3 world)
        {
            // Projects the world point onto the frame's right and up axes into u and v (0..1
            // across the frame), then asks every layer of that view whether it has art there,
            // ignoring which parts the layers may paint.
            var offset = world - frame.centre;
            var u = Vector3.Dot(offset, frame.right) / frame.width + 0.5f;
            var v = Vector3.Dot(offset, frame.up) / frame.height + 0.5f;
            foreach (var layer in layers) { if (HasArt(layer, u, v)) { return true; } }
            return false;
        }

        private void Awake()
        {
            Instance = this;
            GameEvents.onEditorLoad.Add(OnCraftLoaded);
            GameEvents.onEditorShipModified.Add(OnShipModified);
            // 32 by 32, so the pixel array below has 1024 entries filled with a fixed opaque
            // pattern.
            icon = PaintKit.NewCanvas(32, 32);
            var pixels = new Color32[1024];
            for (var y = 0; y < 32; y++) for (var x = 0; x < 32; x++)
            pixels[y * 32 + x] = new Color32((byte)(x < 12 ? 65 : 220), (byte)(y < 12 ? 100 : 190), (byte)(x + y < 35 ? 230 : 60), 255);
            icon.SetPixels32(pixels); icon.Apply();
            // Also creates the library folder, which triggers the one-time library move.
            RefreshList();
        }

        private void Update()
        {
            // While nothing is remembered, polls every 60 frames and takes a snapshot when the
            // part count changes, so a craft built after the scene opened still gets a colour
            // baseline.
            if (colourMemory.Count == 0 && !ownReload && UnityEngine.Time.frameCount % 60 == 0)
            {
                var count = EditorLogic.fetch == null || EditorLogic.fetch.ship == null ? 0 : EditorLogic.fetch.ship.parts.Count;
                if (count != notedPartCount) { notedPartCount = count; NoteColours(); }
            }
            // Added once the launcher is ready; turning it on hides this window, ends any painting
            // and opens the 3D studio, turning it off hides this window.
            if (button == null && KSP.UI.Screens.ApplicationLauncher.Ready)
                button = KSP.UI.Screens.ApplicationLauncher.Instance.AddModApplication(() => { visible = false; EndPainting(); Paint3D.Open(); }, () => { visible = false; }, null, null, null, null, KSP.UI.Screens.ApplicationLauncher.AppScenes.SPH | KSP.UI.Screens.ApplicationLauncher.AppScenes.VAB, icon);
            // Apply waits until no other job runs; the approval is taken and cleared before the
            // job starts, so a later request queues a fresh one.
            if (applyPending && !BusyJob.Active)
            {
                var approval = pendingApplyApproval;
                applyPending = false;
                pendingApplyApproval = null;
                BusyJob.Run("Applying the livery", ApplySteps(approval), message => Notify("Apply failed: " + message), () => Notify("Apply cancelled. The craft is unchanged."));
            }
            // Runs once the delay after the painter's own reload has passed and the new ship
            // exists: events count again, colours get a fresh baseline, and scans of the old craft
            // are dropped.
            if (reloadPending && Time.realtimeSinceStartup > refreshAt && EditorLogic.fetch != null && EditorLogic.fetch.ship != null)
            {
                reloadPending = false;
                ownReload = false;
                ResetColourMemory();
                for (var i = 0; i < 4; i++) if (backgrounds[i] != null) { UnityEngine.Object.Destroy(backgrounds[i]); backgrounds[i] = null; }
                status += " Save the craft to keep it.";
            }
            // Input.mousePosition counts y from the bottom of the screen and GUI rectangles from
            // the top, hence Screen.height minus y.
            var inside = visible && window.Contains(new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y));
            // The control lock is set every frame the pointer is over the window and removed once
            // when it leaves.
            if (inside) { InputLockManager.SetControlLock((ControlTypes)57040923788288L, "LiveryPainter"); pointerLock = true; }
            else if (pointerLock) { InputLockManager.RemoveControlLock("LiveryPainter"); pointerLock = false; }
        }

        private void OnDestroy()
        {
            InputLockManager.RemoveControlLock("LiveryPainter");
            GameEvents.onEditorLoad.Remove(OnCraftLoaded);
            GameEvents.onEditorShipModified.Remove(OnShipModified);
            if (button != null && KSP.UI.Screens.ApplicationLauncher.Instance != null) KSP.UI.Screens.ApplicationLauncher.Instance.RemoveModApplication(button);
            EndPainting();
            ClearLayers();
            if (paintUnderlay != null) UnityEngine.Object.Destroy(paintUnderlay);
            if (paintOverlay != null) UnityEngine.Object.Destroy(paintOverlay);
            if (icon != null) UnityEngine.Object.Destroy(icon);
            if (Instance == this) Instance = null;
        }

        private void RefreshList()
        {
            System.IO.Directory.CreateDirectory(DirectoryPath);
            // Full paths of the .cfg files, sorted so the list order is stable.
            presets = System.IO.Directory.GetFiles(DirectoryPath, "*.cfg");
            Array.Sort(presets);
        }

        public System.Collections.Generic.IList<Part> Parts
        {
            get
            {
                // Throws with a message meant for the status line, so callers run under Guard or
                // catch it; the live parts list is returned, not a copy.
                if (EditorLogic.fetch == null || EditorLogic.fetch.ship == null || EditorLogic.fetch.ship.parts.Count == 0) throw new InvalidOperationException("Load a craft first");
                return EditorLogic.fetch.ship.parts;
            }
        }

        private void OnGUI()
        {
            // The notice and the build bar are drawn even while this window is hidden.
            DrawNotice();
            DrawPaintingBar();
            if (!visible || Paint3D.Instance != null && Paint3D.Instance.Visible) return;
            GUI.skin = HighLogic.Skin;
            // Styles are built lazily, because GUI.skin can only be read inside OnGUI.
            if (bigButton == null)
            {
                bigButton = new GUIStyle(GUI.skin.button) { fontSize = 17, fontStyle = FontStyle.Bold, fixedHeight = 52 };
                smallText = new GUIStyle(GUI.skin.label) { wordWrap = true, fontSize = 12 };
            }
            // Height follows the screen, up to 700 px, leaving 55 px for the bar at the top.
            window.height = Mathf.Min(700, Screen.height - 55);
            window = GUILayout.Window(731992, window, Draw, "Livery Studio: advanced (flat layers)", GUILayout.Width(470));
        }

        private void Draw(int id)
        {
            tab = GUILayout.Toolbar(tab, new[] { "Paint", "Flat layers", "Setup" });
            GUILayout.Space(4);
            // The layers tab gets a taller scroll area for its preview and sliders.
            scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(tab == 1 ? 470 : 360));
            if (tab == 0) { DrawPaintTab(); }
            else if (tab == 1) { DrawLayersTab(); }
            else { DrawSetupTab(); }
            GUILayout.EndScrollView();
            GUILayout.Label(status, smallText, GUILayout.Height(44));
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(new GUIContent("Apply to this craft", "Puts your paint on this craft"), GUILayout.Height(34))) { RequestApply(); }
            // Undo is enabled only while the pre-Apply craft file exists.
            GUI.enabled = !string.IsNullOrEmpty(undoPath) && System.IO.File.Exists(undoPath);
            if (GUILayout.Button("Undo apply", GUILayout.Height(34), GUILayout.Width(110))) { Guard(UndoApply); }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            if (GUILayout.Button("Close")) { visible = false; EndPainting(); }
            GUI.DragWindow(new Rect(0, 0, 470, 22));
        }

        /// <summary>
        /// Files whose names contain "base colours" are kept out of the ready-made list.
        /// </summary>
        private static bool HiddenPreset(string name) { return name.IndexOf("base colours", StringComparison.OrdinalIgnoreCase) >= 0; }

        private void DrawPaintTab()
        {
            GUILayout.Label("Livery name");
            title = GUILayout.TextField(title, 64);
            GUILayout.Space(8);
            if (GUILayout.Button("Back to Livery Studio", bigButton)) { visible = false; EndPainting(); Guard(Paint3D.Open); }
            GUILayout.Label("Paint straight onto the aircraft: brush, fills, PNG stamps, metallic and gloss materials, and part recolours.", smallText);
            GUILayout.Space(10);
            var ready = new List<string>();
            foreach (var existing in presets) { if (!HiddenPreset(System.IO.Path.GetFileNameWithoutExtension(existing))) { ready.Add(existing); } }
            var opening = GUILayout.Toggle(showPresets, (showPresets ? "v " : "> ") + "Start from a ready-made livery (" + ready.Count + ")", "Button");
            // The list is re-read from disk each time it is opened.
            if (opening && !showPresets) { RefreshList(); }
            showPresets = opening;
            if (showPresets)
            {
                foreach (var file in ready) if (GUILayout.Button(System.IO.Path.GetFileNameWithoutExtension(file)))
                {
                    var path = file;
                    Guard(() => LoadPreset(path));
                    showPresets = false;
                }
                if (ready.Count == 0) { GUILayout.Label("No saved liveries yet.", smallText); }
            }
            GUILayout.Space(10);
            var layerCount = 0;
            var paintLayerCount = 0;
            // Layers are told apart by name alone: names starting with "3D paint" are 3D paint
            // layers, all others flat layers.
            for (var i = 0; i < 4; i++) foreach (var it in stacks[i]) { if (it.name.StartsWith("3D paint", StringComparison.Ordinal)) { paintLayerCount++; } else { layerCount++; } }
            GUILayout.Label("In progress: " + paintLayerCount + " 3D paint layer(s), " + layerCount + " flat layer(s).", smallText);
            GUILayout.Label("When you are happy, press Apply to this craft below.", smallText);
            GUILayout.Space(8);
            var pieces = 0; var masters = 0; var held = 0;
            // Counting needs a loaded craft; without one Parts throws, and the counts stay zero.
            try { LiveryMerge.Count(Parts, out pieces, out masters, out held); } catch { }
            GUILayout.Label(masters > 0 ? "On this craft: " + held + " paint pieces." : pieces > 0 ? "On this craft: " + pieces + " separate decal parts." : "No painted decals on this craft yet.", smallText);
            GUILayout.BeginHorizontal();
            GUI.enabled = true;
            GUILayout.EndHorizontal();
        }

        private void DrawLayersTab()
        {
            GUILayout.Label("Flat-art workflow: scan a view, then add and place art on a layer.", smallText);
            var selected = GUILayout.SelectionGrid(view, ViewNames, 4);
            // The open paint window belongs to the old view, so it is closed before switching.
            if (selected != view) { EndPainting(); view = selected; }
            GUILayout.Label("Layers (top row paints on top)");
            layerScroll = GUILayout.BeginScrollView(layerScroll, GUILayout.Height(105));
            // Drawn from the end of the stack, so the top row is the layer painted last.
            for (var i = stacks[view].Count - 1; i >= 0; i--)
            {
                var item = stacks[view][i];
                GUILayout.BeginHorizontal();
                var visible = GUILayout.Toggle(item.visible, "", GUILayout.Width(22));
                if (visible != item.visible) { EndPainting(); item.visible = visible; Invalidate(view); }
                // Pressing another layer's button selects it; pressing the selected one does
                // nothing.
                if (GUILayout.Toggle(item == layers[view], item.name, "Button") && item != layers[view]) { EndPainting(); layers[view] = item; }
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("+ Layer")) Guard(() => AddLayer(view));
            // Duplicate, Up, Down and Delete need a selected layer.
            GUI.enabled = layers[view] != null;
            if (GUILayout.Button("Duplicate")) Guard(() => DuplicateLayer(view));
            // Up moves the layer one place later in the stack, so it is painted over its
            // neighbour; Down moves it one place earlier.
            if (GUILayout.Button(new GUIContent("Up", "Move selected layer above its neighbour"))) MoveLayer(view, 1);
            if (GUILayout.Button("Down")) MoveLayer(view, -1);
            if (GUILayout.Button("Delete")) RemoveLayer(view);
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Scan / refresh")) Guard(() => Scan(view));
            if (GUILayout.Button(new GUIContent("Paint layer", "Paint this layer over the aircraft and other layers; commits its placement into pixels"))) Guard(() => Paint(view));
            GUILayout.EndHorizontal();
            var selectedLayer = layers[view];
            if (selectedLayer == null) return;
            selectedLayer.name = GUILayout.TextField(selectedLayer.name, 48);
            selectedLayer.surface = GUILayout.SelectionGrid(selectedLayer.surface, new[] { "All skins", "Airframe", "Wings" }, 3);
            selectedLayer.detail = GUILayout.Toggle(selectedLayer.detail, new GUIContent("High detail (1024 px)", "Fits a tightly cropped, skin-depth decal."));
            if (!string.IsNullOrEmpty(selectedLayer.hostPart)) { GUILayout.Label("Bound to one exterior panel"); }
            if (backgrounds[view] != null)
            {
                var canvas = GUILayoutUtility.GetRect(420, 150);
                var aspect = (float)backgrounds[view].width / backgrounds[view].height;
                var height = Mathf.Min(canvas.height, canvas.width / aspect);
                var width = height * aspect;
                var rect = new Rect(canvas.center.x - width / 2, canvas.center.y - height / 2, width, height);
                GUI.DrawTexture(rect, backgrounds[view]);
                // The layers composited at up to 1024 px, redrawn when changed and not while painting.
                if (previews[view] == null || dirty[view] && DrawWindow.Instance == null) { if (previews[view] != null) { UnityEngine.Object.Destroy(previews[view]); } previews[view] = CompositeView(view, 1024); dirty[view] = false; }
                if (previews[view] != null) { GUI.DrawTexture(rect, previews[view], ScaleMode.StretchToFill, true); }
            }
            GUI.enabled = DrawWindow.Instance == null;
            // Cleared so that only edits to the sliders below mark the preview dirty.
            GUI.changed = false;
            Slider("Opacity", ref selectedLayer.opacity, 0, 1);
            Slider("Scale", ref selectedLayer.scale, 0.005f, 2);
            // Offsets are fractions of the view, from -0.5 to 0.5 on each axis.
            var x = selectedLayer.offset.x; var yy = selectedLayer.offset.y;
            Slider("Span offset", ref x, -0.5f, 0.5f);
            Slider("Chord / height offset", ref yy, -0.5f, 0.5f);
            selectedLayer.offset = new Vector2(x, yy);
            Slider("Rotation", ref selectedLayer.rotation, -180, 180);
            selectedLayer.mirror = GUILayout.Toggle(selectedLayer.mirror, "Mirror exactly about the view centre");
            if (GUI.changed) { Invalidate(view); }
            if (GUILayout.Button("Reset placement")) { selectedLayer.scale = 1; selectedLayer.rotation = 0; selectedLayer.offset = Vector2.zero; selectedLayer.mirror = false; Invalidate(view); }
            GUI.enabled = true;
        }

        private void DrawSetupTab()
        {
            GUILayout.Label("Base colours");
            GUILayout.Label("Remember the colours of this craft's recolourable parts so a livery can restore them.", smallText);
            if (targetParts.Count > 0) { GUILayout.Label("This livery paints " + targetParts.Count + " airframe part types.", smallText); }
            if (GUILayout.Button("Capture current part colours")) Guard(CaptureColors);
            GUILayout.Label(colors.Count + " recolourable part sections stored", smallText);
            GUILayout.Space(8);
            GUILayout.Label("Liveries");
            if (GUILayout.Button("Edit this craft's saved livery")) Guard(LoadCraftPreset);
            if (GUILayout.Button("Save livery to a file")) Guard(SavePreset);
            // Clears layers, colours, targets, exclusions and protected parts, forgets the saved
            // livery the work came from, and resets the title and status.
            if (GUILayout.Button("Start a new empty livery")) { EndPainting(); ClearLayers(); colors.Clear(); targetParts.Clear(); exclusions.Clear(); ProtectedParts.Clear(); presetName = null; presetCraft = null; presetBuilding = null; title = "My livery"; status = "New livery. Open the 3D painter or scan a view."; }
        }

        private void Guard(Action action)
        {
            // Every button action runs here: an exception ends the action, shows its message in
            // the status line and is logged.
            try { action(); }
            catch (Exception ex) { status = ex.Message; Debug.LogError("[LiveryPainter] " + ex); }
        }

        private static void Slider(string label, ref float value, float min, float max)
        {
            GUILayout.Label(label + " " + value.ToString("0.00"));
            value = GUILayout.HorizontalSlider(value, min, max);
        }

        private void EndPainting() { if (DrawWindow.Instance != null) { DrawWindow.Instance.Dismiss(); } }
        private void Invalidate(int index) { dirty[index] = true; }
        /// <summary>
        /// Forgets the autosave slot (its files stay), the resampled picture cache, sheets,
        /// settings, objects and stack-hide rules, and destroys every layer picture, scan and
        /// preview. Colours, targets and exclusions are left for ResetLayers.
        /// </summary>
        private void ClearLayers()
        {
            ReleaseAutosave();
            ForgetTurned();
            PaintSheets.Clear();
            SymmetrySettings = null;
            CamoSettings = null;
            StackedHide.Clear();
            ObjectRecords.Clear();
            for (var i = 0; i < 4; i++)
            {
                foreach (var layer in stacks[i]) if (layer.canvas != null) UnityEngine.Object.Destroy(layer.canvas);
                stacks[i].Clear(); layers[i] = null;
                if (backgrounds[i] != null) UnityEngine.Object.Destroy(backgrounds[i]); backgrounds[i] = null;
                if (previews[i] != null) UnityEngine.Object.Destroy(previews[i]); previews[i] = null;
                dirty[i] = true;
            }
        }

        public void AddLayer(int index)
        {
            EndPainting();
            // Without a scan the view is scanned first; on an empty view that scan creates the
            // blank first layer itself, which is named and returned instead of adding a second.
            if (backgrounds[index] == null)
            {
                var firstScan = stacks[index].Count == 0;
                Scan(index);
                if (firstScan) { layers[index].name = "Layer 1"; return; }
            }
            // The new picture matches the scan size, for example 1024 by 512, and is filled with
            // default Color32 values, which have alpha 0, so it starts fully transparent.
            var layer = new Layer { name = "Layer " + (stacks[index].Count + 1), canvas = PaintKit.NewCanvas(backgrounds[index].width, backgrounds[index].height) };
            layer.canvas.SetPixels32(new Color32[layer.canvas.width * layer.canvas.height]); layer.canvas.Apply();
            stacks[index].Add(layer); layers[index] = layer; Invalidate(index);
        }

        public void DuplicateLayer(int index)
        {
            EndPainting();
            var source = layers[index];
            if (source == null) { return; }
            // The copy gets its own picture from Instantiate, and is inserted directly above the
            // source.
            var copy = new Layer { name = source.name + " copy", canvas = UnityEngine.Object.Instantiate(source.canvas), scale = source.scale, offset = source.offset, rotation = source.rotation, mirror = source.mirror, opacity = source.opacity, visible = source.visible, surface = source.surface, partNames = source.partNames, hostPart = source.hostPart, hostId = source.hostId, hostPosition = source.hostPosition, detail = source.detail };
            stacks[index].Insert(stacks[index].IndexOf(source) + 1, copy); layers[index] = copy; Invalidate(index);
        }

        public void MoveLayer(int index, int direction)
        {
            EndPainting();
            // direction is +1 for up or -1 for down; a move past either end of the stack, or with
            // no selection, does nothing. Example: three layers with the top one selected and +1
            // gives j = 3 and no move.
            var i = stacks[index].IndexOf(layers[index]); var j = i + direction;
            if (i < 0 || j < 0 || j >= stacks[index].Count) return;
            var item = stacks[index][i]; stacks[index].RemoveAt(i); stacks[index].Insert(j, item); Invalidate(index);
        }

        public void RemoveLayer(int index)
        {
            EndPainting();
            var removed = layers[index]; if (removed == null) return;
            stacks[index].Remove(removed);
            if (removed.canvas != null) UnityEngine.Object.Destroy(removed.canvas);
            // The new top layer becomes selected, or nothing when the stack is empty.
            layers[index] = stacks[index].Count == 0 ? null : stacks[index][stacks[index].Count - 1];
            Invalidate(index);
        }

        public Texture2D CompositeView(int index, int maximum)
        {
            // The size is the largest of the scan and all layer pictures, at least 2 by 2; when
            // the longer side exceeds maximum, both sides shrink by the same ratio, so 2048 by
            // 1024 with maximum 1024 becomes 1024 by 512. The caller owns the returned texture.
            var width = backgrounds[index] == null ? 2 : backgrounds[index].width;
            var height = backgrounds[index] == null ? 2 : backgrounds[index].height;
            foreach (var layer in stacks[index])
                if (layer.canvas != null) { width = Mathf.Max(width, layer.canvas.width); height = Mathf.Max(height, layer.canvas.height); }
            if (maximum > 0 && Mathf.Max(width, height) > maximum)
            {
                var ratio = maximum / (float)Mathf.Max(width, height);
                width = Mathf.RoundToInt(width * ratio); height = Mathf.RoundToInt(height * ratio);
            }
            return LiveryComposite.Render(stacks[index], width, height);
        }

        // The 3D paint layers of a view, in stacking order.
        public List<LiveryPaintLayer> PaintLayersOf(int view)
        {
            // The live layer objects are returned, not copies.
            var found = new List<LiveryPaintLayer>();
            foreach (var layer in stacks[view]) if (layer.name.StartsWith("3D paint", StringComparison.Ordinal)) found.Add(layer);
            return found;
        }

        // A one-line summary of the craft's parts and paint pieces.
        public string CraftReport()
        {
            int pieces, masters, held;
            var craftParts = Parts;
            LiveryMerge.Count(craftParts, out pieces, out masters, out held);
            return "parts " + craftParts.Count + " | separate decals " + pieces + " | master parts " + masters + " holding " + held + " pieces";
        }

        // The key of a part's stacked-hide rule for one view.
        internal static string StackedKey(Part part, int view)
        { return part.craftID + "/" + part.persistentId + "/" + view; }

        // The hide rules for a piece on this part: the protected parts, then any stacked-hide rule for the view.
        private string SkipRules(Part part, int view)
        {
            // Protected parts first, then the view's stack-hide rule, joined by semicolons:
            // protected {a, b} with rule "c" gives "a;b;c".
            var joined = string.Join(";", new List<string>(ProtectedParts).ToArray());
            if (!StackedHide.TryGetValue(StackedKey(part, view), out var stacked)) { return joined; }
            return joined.Length == 0 ? stacked : joined + ";" + stacked;
        }

        public void ResetLayers()
        {
            EndPainting();
            // Unlike ClearLayers, this also forgets colours, targets, exclusions and protected
            // parts.
            ClearLayers(); colors.Clear(); targetParts.Clear(); exclusions.Clear(); ProtectedParts.Clear();
        }

        /// <summary>
        /// Without an approval, ApplySteps refuses a missing linked livery and misoriented paint.
        /// </summary>
        public void RequestApply() { QueueApply(null); }

        // Studio entry: the approval is bound to the exact craft, so Apply still refuses if the craft
        // changed or a prompt was not confirmed.
        internal void RequestStudioApply(ShipConstruct craft, string missingPreset, bool misorientedPaint,
            string presetToReuse, byte[] thumbnail)
        {
            // Each flag records a prompt the player confirmed; ApplySteps compares them with the
            // craft's state when Apply actually runs.
            QueueApply(new ApplyApproval { Craft = craft, MissingPreset = missingPreset,
                MisorientedPaint = misorientedPaint, PresetToReuse = presetToReuse, Thumbnail = thumbnail });
        }

        // Painting stops before an Apply is queued; it runs on a later frame.
        private void QueueApply(ApplyApproval approval)
        {
            // The last request before Update starts the job wins.
            EndPainting();
            pendingApplyApproval = approval;
            applyPending = true;
        }

        public LiveryFrame FrameOf(int view) { return LiveryFrame.Make(view, Parts); }

        // A view's flat layers: those that are not 3D paint and have a picture.
        public List<LiveryPaintLayer> FlatLayersOf(int view)
        {
            // Layers without a picture are left out.
            var found = new List<LiveryPaintLayer>();
            foreach (var layer in stacks[view])
            { if (!layer.name.StartsWith("3D paint", StringComparison.Ordinal) && layer.canvas != null) { found.Add(layer); } }
            return found;
        }

        // Replace a view's 3D paint layers with the given set, keeping its flat layers. The given
        // canvases are used as they are.
        public void ReplacePaintLayers(int view, IList<LiveryPaintLayer> items)
        {
            // Walks from the end so removals do not shift the indexes still to be visited; the old
            // 3D paint pictures are destroyed.
            for (var i = stacks[view].Count - 1; i >= 0; i--)
            {
                if (stacks[view][i].name.StartsWith("3D paint", StringComparison.Ordinal))
                {
                    if (stacks[view][i].canvas != null) { UnityEngine.Object.Destroy(stacks[view][i].canvas); }
                    stacks[view].RemoveAt(i);
                }
            }
            Layer last = null;
            foreach (var item in items)
            {
                // Each item's picture is taken over, and later destroyed by this class with the
                // layer; surface is forced to all skins, and fields not listed keep their
                // defaults.
                var layer = new Layer
                {
                    name = item.name, canvas = item.canvas, matSpec = item.matSpec, matGloss = item.matGloss,
                    matMetal = item.matMetal, matTint = item.matTint, surface = 0, hasFrame = item.hasFrame,
                    frameCentre = item.frameCentre, frameSize = item.frameSize, hostPart = item.hostPart,
                    hostId = item.hostId, hostPosition = item.hostPosition, detail = item.detail,
                    frontOnly = item.frontOnly, scale = item.scale, offset = item.offset,
                };
                stacks[view].Add(layer);
                last = layer;
            }
            // The last new layer becomes selected; with none, the old selection stays if it
            // survived, or the top layer is picked.
            if (last != null) { layers[view] = last; }
            else if (layers[view] != null && !stacks[view].Contains(layers[view]))
            { layers[view] = stacks[view].Count > 0 ? stacks[view][stacks[view].Count - 1] : null; }
            Invalidate(view);
        }

        public void Scan(int index)
        {
            EndPainting();
            // Throws through Parts when there is no craft; the old scan is destroyed only after
            // the new frame was made.
            var frame = LiveryFrame.Make(index, Parts);
            if (backgrounds[index] != null) UnityEngine.Object.Destroy(backgrounds[index]);
            // Rendered with 1024 passed as the size limit; its size becomes the size of the view's
            // new flat layers.
            backgrounds[index] = frame.Render(Parts, 1024);
            // The first scan of an empty view gives it a blank layer to paint on.
            if (layers[index] == null && stacks[index].Count == 0)
            {
                var first = new Layer { canvas = PaintKit.NewCanvas(backgrounds[index].width, backgrounds[index].height) };
                first.canvas.SetPixels32(new Color32[first.canvas.width * first.canvas.height]);
                first.canvas.Apply();
                stacks[index].Add(first); layers[index] = first;
            }
            status = ViewNames[index] + " scanned. Paint a layer over the aircraft.";
            Invalidate(index);
            Debug.Log("[LiveryPainter] scan " + ViewNames[index] + " centre=" + frame.centre.ToString("F4") + " width=" + frame.width + " height=" + frame.height);
        }

        public void Paint(int index)
        {
            EndPainting();
            // Scanning may itself create the first layer, so a layer is added only when there is
            // still none.
            if (backgrounds[index] == null || layers[index] == null) { Scan(index); }
            if (layers[index] == null) { AddLayer(index); }
            var layer = layers[index];
            layer.visible = true;
            // Painting happens on the layer's own picture, in its own grid. A moved, rotated, scaled
            // or mirrored layer is first redrawn in its true orientation, unless it is a detail layer,
            // whose backdrop is turned to its grid instead.
            var cutWin = layer.detail && !layer.mirror;
            if (!cutWin && (layer.scale != 1f || layer.rotation != 0f || layer.offset != Vector2.zero || layer.mirror))
            {
                var opacity = layer.opacity;
                // The bake is rendered at full opacity so the pixels are not faded; the layer's
                // opacity is restored and still applies when compositing.
                layer.opacity = 1;
                var upright = LiveryComposite.Render(new[] { layer }, layer.canvas.width, layer.canvas.height);
                layer.opacity = opacity;
                UnityEngine.Object.Destroy(layer.canvas);
                layer.canvas = upright;
                layer.scale = 1; layer.rotation = 0; layer.offset = Vector2.zero; layer.mirror = false;
            }
            if (paintUnderlay != null) UnityEngine.Object.Destroy(paintUnderlay);
            if (paintOverlay != null) UnityEngine.Object.Destroy(paintOverlay);
            // The scan and the layers before the selected one form the backdrop; the layers after
            // it are drawn over the painting.
            var under = new List<LiveryPaintLayer> { new LiveryPaintLayer { canvas = backgrounds[index] } };
            var over = new List<LiveryPaintLayer>();
            var below = false;
            foreach (var item in stacks[index])
            {
                if (item == layers[index]) { below = true; }
                else (below ? over : under).Add(item);
            }
            // Both composites are rendered at the selected picture's size, so they line up pixel
            // for pixel.
            paintUnderlay = LiveryComposite.Render(under, layer.canvas.width, layer.canvas.height);
            paintOverlay = LiveryComposite.Render(over, layer.canvas.width, layer.canvas.height);
            if (cutWin)
            {
                // The backdrop is turned, scaled and shifted into the layer's own grid.
                var radians = -layer.rotation * Mathf.Deg2Rad;
                var cos = Mathf.Cos(radians);
                var sin = Mathf.Sin(radians);
                // The backdrop gets the inverse placement: scale 1/scale, rotation negated, offset
                // rotated back and divided by scale. Example: scale 0.5, no rotation, offset (0.1,
                // 0) gives backdrop scale 2 and offset (-0.2, 0).
                var shift = -new Vector2(cos * layer.offset.x - sin * layer.offset.y, sin * layer.offset.x + cos * layer.offset.y) / layer.scale;
                Texture2D Turn(Texture2D source) => LiveryComposite.Render(new[]
                {
                    new LiveryPaintLayer { canvas = source, scale = 1f / layer.scale, rotation = -layer.rotation, offset = shift },
                }, layer.canvas.width, layer.canvas.height);
                var turnedUnder = Turn(paintUnderlay);
                var turnedOver = Turn(paintOverlay);
                UnityEngine.Object.Destroy(paintUnderlay); UnityEngine.Object.Destroy(paintOverlay);
                paintUnderlay = turnedUnder; paintOverlay = turnedOver;
            }
            // When painting ends the window hands back the picture, which replaces the layer's
            // picture and marks the view dirty.
            DrawWindow.OpenCanvas(layer.canvas, paintUnderlay, texture => { layer.canvas = texture; Invalidate(index); }, paintOverlay, layer.opacity, layer.name);
        }

        // The bounds of a picture's visible pixels, remembered per picture.
        public bool ContentOf(Texture2D canvas, out float a0, out float b0, out float a1, out float b1)
        {
            // Cached per texture: an empty array means no visible pixels. Entries are dropped when
            // Effective replaces a resampled picture, and all at once by ForgetTurned.
            if (!contents.TryGetValue(canvas, out var fields))
            {
                var ok = Placement.Content(canvas.GetPixels32(), canvas.width, canvas.height, out var u0, out var v0, out var u1, out var v1);
                contents[canvas] = ok ? new[] { u0, v0, u1, v1 } : new float[0];
                fields = contents[canvas];
            }
            // Outputs are zero and the result false when the picture has no visible content.
            a0 = b0 = a1 = b1 = 0;
            if (fields.Length == 0) { return false; }
            a0 = fields[0]; b0 = fields[1]; a1 = fields[2]; b1 = fields[3];
            return true;
        }

        // The warp a livery stored: empty or malformed means a rigid picture, never a distorted one.
        private static float[] ReadWarp(string text)
        {
            if (string.IsNullOrEmpty(text)) { return null; }
            var parts = text.Split(',');
            // Anything wrong gives null, which loads the layer unwarped: an unexpected value
            // count, an unparsable number, NaN, or a magnitude over 20, which also catches
            // infinities. "1,2,x" gives null.
            if (!LayerWarp.ValidLength(parts.Length)) { return null; }
            var values = new float[parts.Length];
            for (var i = 0; i < parts.Length; i++)
            {
                if (!float.TryParse(parts[i], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out values[i])
                    || float.IsNaN(values[i]) || Mathf.Abs(values[i]) > 20f) { return null; }
            }
            return values;
        }

        // A placed layer expressed through the classic fields at this view. A warped or turned
        // picture is resampled to the view and kept until its placement changes.
        public LiveryPaintLayer Effective(LiveryPaintLayer layer, int view)
        {
            // Unplaced layers and layers without a picture are returned unchanged, as the same
            // object. For placed ones the returned canvas is either the layer's own picture or a
            // cached resample, so callers must not destroy it.
            if (!layer.Placed || layer.canvas == null) { return layer; }
            var frame = LiveryFrame.Make(view, Parts);
            var effective = new Layer
            {
                name = layer.name, surface = layer.surface, partNames = layer.partNames,
                hostPart = layer.hostPart, hostId = layer.hostId, hostPosition = layer.hostPosition,
                detail = layer.detail, frontOnly = layer.frontOnly,
                canvas = layer.canvas, rotation = layer.rotation, opacity = layer.opacity,
                mirror = layer.mirror, visible = layer.visible, matSpec = layer.matSpec,
                matGloss = layer.matGloss, matMetal = layer.matMetal, matTint = layer.matTint,
                hasFrame = layer.hasFrame, frameCentre = layer.frameCentre, frameSize = layer.frameSize,
            };
            // Part targeting is dropped unless the placement keeps it, so a moved picture paints
            // whatever lies under it.
            if (!layer.keepParts) { effective.partNames = ""; effective.hostPart = ""; effective.surface = 0; }
            // The pivot and the move are projected onto this view's right and up axes, in metres,
            // before Placement.Fields turns them into offset and scale.
            var pivot = new P2(Vector3.Dot(layer.placePivot - frame.centre, frame.right),
                Vector3.Dot(layer.placePivot - frame.centre, frame.up));
            var move = new P2(Vector3.Dot(layer.placeMove, frame.right), Vector3.Dot(layer.placeMove, frame.up));
            Placement.Fields(layer.offset.x, layer.offset.y, layer.scale, frame.width, frame.height,
                pivot, move, layer.placeScale, out var fieldX, out var fieldY, out var fieldScale);
            effective.offset = new Vector2(fieldX, fieldY);
            effective.scale = fieldScale;
            // Rigid placements need no resampling; a turn of 0.001 degrees or less counts as none.
            if (layer.placeWarp == null && Mathf.Abs(layer.placeTurn) <= 0.001f) { return effective; }
            var painted = new P2(pivot.x + move.x, pivot.y + move.y);
            // The key holds every input of the resample, written with "R" so any change of a float
            // changes the key; the picture enters by instance id and the warp by its array's
            // identity hash.
            var key = fieldX.ToString("R") + "|" + fieldY.ToString("R") + "|" + fieldScale.ToString("R")
                + "|" + layer.placeTurn.ToString("R") + "|" + painted.x.ToString("R") + "|" + painted.y.ToString("R")
                + "|" + frame.width.ToString("R") + "|" + layer.canvas.GetInstanceID() + "|"
                + (layer.placeWarp == null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(layer.placeWarp)) + "|" + PreviewSide;
            if (!turned.TryGetValue(layer, out var via) || via.Key != key || via.Canvas == null)
            {
                var source = layer.canvas;
                var created = false;
                // Rotation and mirroring are baked into a temporary picture first, which is why
                // the result carries rotation 0 and no mirror.
                if (layer.mirror || Mathf.Abs(layer.rotation) > 0.001f)
                {
                    source = LiveryComposite.Render(new[] { new LiveryPaintLayer { canvas = layer.canvas, rotation = layer.rotation, mirror = layer.mirror } },
                        layer.canvas.width, layer.canvas.height);
                    created = true;
                }
                var width = source.width; var height = source.height;
                var vScale = fieldScale; var vOff = new Vector2(fieldX, fieldY);
                var pixels = source.GetPixels32();
                if (created) { UnityEngine.Object.Destroy(source); }
                if (layer.placeWarp != null)
                {
                    float wx, wy, ws;
                    // The warp returns new pixels, a new size and new plain fields, which go
                    // through Placement.Fields again to give the view offset and scale.
                    pixels = LayerWarp.Apply(pixels, width, height, layer.offset.x, layer.offset.y, layer.scale,
                        layer.placeWarp, PreviewSide, out width, out height, out wx, out wy, out ws);
                    Placement.Fields(wx, wy, ws, frame.width, frame.height, pivot, move, layer.placeScale,
                        out vOff.x, out vOff.y, out vScale);
                }
                if (Mathf.Abs(layer.placeTurn) > 0.001f)
                {
                    int tw, th;
                    float tx, ty, ts;
                    pixels = Placement.Turn(pixels, width, height, vOff.x, vOff.y, vScale, frame.width, frame.height,
                        painted, layer.placeTurn, PreviewSide, out tw, out th, out tx, out ty, out ts);
                    width = tw; height = th; vOff = new Vector2(tx, ty); vScale = ts;
                }
                // The outdated picture is removed from the content cache and destroyed before the
                // new one replaces it.
                if (via != null && via.Canvas != null) { contents.Remove(via.Canvas); UnityEngine.Object.Destroy(via.Canvas); }
                var built = PaintKit.NewCanvas(width, height);
                built.SetPixels32(pixels); built.Apply();
                turned[layer] = via = new TurnedPicture { Key = key, Canvas = built, Scale = vScale, Offset = vOff };
            }
            effective.canvas = via.Canvas;
            effective.scale = via.Scale;
            effective.offset = via.Offset;
            effective.rotation = 0;
            effective.mirror = false;
            return effective;
        }

        private sealed class TurnedPicture { public string Key; public Texture2D Canvas; public float Scale; public Vector2 Offset; }
        /// <summary>
        /// Keyed by the source layer object, so each layer holds at most one resampled picture.
        /// </summary>
        private readonly Dictionary<LiveryPaintLayer, TurnedPicture> turned = new();
        private readonly Dictionary<Texture2D, float[]> contents = new();

        private void ForgetTurned()
        {
            foreach (var via in turned.Values) if (via.Canvas != null) UnityEngine.Object.Destroy(via.Canvas);
            turned.Clear(); contents.Clear();
        }

        // Flat layers of this name are set aside with their positions; PutBack returns them.
        public List<KeyValuePair<int, LiveryPaintLayer>> TakeNamed(int view, string name)
        {
            // Removes flat layers with exactly this name and returns each with its index in the
            // stack, so PutBack can restore the order.
            var taken = new List<KeyValuePair<int, LiveryPaintLayer>>();
            for (var i = 0; i < stacks[view].Count; i++)
            {
                var layer = stacks[view][i];
                if (layer.name != name || layer.name.StartsWith("3D paint", StringComparison.Ordinal)) { continue; }
                taken.Add(new KeyValuePair<int, LiveryPaintLayer>(i, layer));
            }
            foreach (var pair in taken) { stacks[view].Remove((Layer)pair.Value); }
            if (layers[view] != null && !stacks[view].Contains(layers[view]))
            { layers[view] = stacks[view].Count > 0 ? stacks[view][stacks[view].Count - 1] : null; }
            Invalidate(view);
            return taken;
        }
        public void PutBack(int view, List<KeyValuePair<int, LiveryPaintLayer>> taken)
        {
            // Inserted in ascending index order and clamped to the list length. Example: layers
            // taken from indexes 1 and 3 of five go back to 1 and then 3, restoring the order when
            // nothing else changed.
            foreach (var pair in taken) { stacks[view].Insert(Mathf.Min(pair.Key, stacks[view].Count), (Layer)pair.Value); }
            if (layers[view] == null && stacks[view].Count > 0) { layers[view] = stacks[view][stacks[view].Count - 1]; }
            Invalidate(view);
        }
        public bool HasCraft { get { return EditorLogic.fetch != null && EditorLogic.fetch.ship != null && EditorLogic.fetch.ship.parts.Count > 0; } }
        public string Title { get { return title; } set { title = value; } }
        public string SafeTitle { get { return SafeName(title); } }
        public string Status { get { return status; } }
        public bool CanUndoApply { get { return !string.IsNullOrEmpty(undoPath) && System.IO.File.Exists(undoPath); } }
        // Changed since the last save or load: leaving the studio should not discard this silently.
        public bool HasUnsavedWork { get { return unsavedWork; } }

        internal string UnchangedPresetForApply
        {
            get
            {
                // Gives presetName only when the loaded preset is saved, still titled as saved,
                // its file exists and no colour edits are pending; otherwise null, and Apply saves
                // first.
                return unsavedWork || string.IsNullOrEmpty(presetName) || title != presetTitle || !PresetExists(presetName)
                    || PendingColourChanges != 0 ? null : presetName;
            }
        }

        // Outcome notice shown for a few seconds.
        public void Notify(string message) { notice = message; status = message; noticeUntil = Time.realtimeSinceStartup + 7f; }

        private void DrawPaintingBar()
        {
            // The bar appears only after a build has run 0.3 s, and not while a job is running or
            // the studio is shown.
            if (!ModuleLiveryMaster.Building || BusyJob.Active || ModuleLiveryMaster.BuildSeconds < 0.3f) { return; }
            if (Paint3D.Instance != null && Paint3D.Instance.Visible) { return; }
            BusyJob.Bar(new Rect(Screen.width / 2 - 220, 116, 440, 40), "Placing paint on the craft", ModuleLiveryMaster.BuildProgress);
        }

        private GUIStyle noticeStyle;
        private void DrawNotice()
        {
            if (string.IsNullOrEmpty(notice) || Time.realtimeSinceStartup > noticeUntil) { return; }
            if (Paint3D.Instance != null && Paint3D.Instance.Visible) { return; }
            // Built lazily, because the skin can only be used inside OnGUI.
            if (noticeStyle == null) { noticeStyle = new GUIStyle(HighLogic.Skin.box) { wordWrap = true, fontSize = 14, alignment = TextAnchor.MiddleCenter }; }
            GUI.Box(new Rect(Screen.width / 2 - 300, 60, 600, 46), notice, noticeStyle);
        }

        public void StudioClosed(bool unsaved)
        {
            // The studio reports whether it left unsaved work; the launcher button is turned off
            // to match the hidden window.
            unsavedWork = unsaved;
            visible = false;
            if (button != null) { button.SetFalse(false); }
        }

        public void ShowClassic()
        {
            visible = true;
            RefreshList();
        }

        // The saved liveries, leaving out base-colour presets unless asked for.
        public List<string> ReadyPresets(bool includeHidden = false)
        {
            // Re-reads the folder each call and returns full paths.
            RefreshList();
            var ready = new List<string>();
            foreach (var existing in presets)
            { if (includeHidden || !HiddenPreset(System.IO.Path.GetFileNameWithoutExtension(existing))) { ready.Add(existing); } }
            return ready;
        }

        public string OtherFileOnSave
        {
            get
            { return string.IsNullOrEmpty(presetName) || string.Equals(SafeName(presetName), SafeTitle, StringComparison.OrdinalIgnoreCase)
                || !PresetExists(SafeName(presetName)) ? null : presetName; }
        }

        /// <summary>
        /// Expects a cleaned name without extension.
        /// </summary>
        public bool PresetExists(string name) { return System.IO.File.Exists(System.IO.Path.Combine(DirectoryPath, name + ".cfg")); }

        // Start a fresh empty livery.
        public void NewLivery()
        {
            ResetLayers();
            // FreeName avoids any name that already has a file or folder in the library.
            title = FreeName("My livery");
            presetName = null; presetCraft = null; presetBuilding = null; unsavedWork = false;
            status = "New livery.";
        }

        // The livery the craft's paint was made from, if any.
        private string LinkedPreset()
        {
            // The first part with a livery master naming a preset wins; the name is cleaned like
            // file names.
            foreach (var part in Parts)
            {
                var master = part.GetComponent<ModuleLiveryMaster>();
                if (master != null && !string.IsNullOrEmpty(master.PresetName)) { return SafeName(master.PresetName); }
            }
            return null;
        }

        public string MissingLivery
        {
            get
            {
                var linked = LinkedPreset();
                // Null when nothing is linked, its file exists, or it is the preset loaded now.
                return linked == null || PresetExists(linked) || string.Equals(linked, presetName, StringComparison.OrdinalIgnoreCase) ? null : linked;
            }
        }

        internal static bool ProjectionMismatch(string layer, Quaternion rotation, Quaternion[] expected)
        {
            // Only view names map to an expected rotation; any other layer name never counts as a
            // mismatch.
            var index = Array.IndexOf(ViewNames, layer);
            return index >= 0 && Quaternion.Angle(rotation, expected[index]) > ProjectionAngleTolerance;
        }

        internal bool HasMisorientedPaint()
        {
            if (!HasCraft) { return false; }
            var parts = Parts;
            Quaternion[] expected = null;
            // Parts are indexed by persistent id and by "name_craftID", the same form BuildSteps
            // uses to find a piece's parent.
            var byId = new Dictionary<uint, Part>();
            var byName = new Dictionary<string, Part>();
            foreach (var part in parts)
            {
                if (part == null || part.partInfo == null) { continue; }
                byId[part.persistentId] = part;
                byName[part.partInfo.name + "_" + part.craftID] = part;
            }
            foreach (var part in parts)
            {
                if (part == null) { continue; }
                var master = part.GetComponent<ModuleLiveryMaster>();
                if (master == null) { continue; }
                // The expected rotations are worked out only when a master part exists, and then
                // only once.
                if (expected == null)
                {
                    var plane = LiveryFrame.PlaneLayout(parts);
                    expected = new Quaternion[ViewNames.Length];
                    for (var i = 0; i < expected.Length; i++) { expected[i] = LiveryFrame.ProjectionRotation(i, plane); }
                }
                if (master.HasMisorientedPaint(expected, byId, byName)) { return true; }
            }
            return false;
        }

        public string ColourNotice { get; private set; }

        public IEnumerable<WorkStep> PrepareForStudio()
        {
            // The craft's own livery is opened first, so the colour sync compares against the
            // livery that will be shown.
            foreach (var step in OpenCraftLivery()) { yield return step; }
            var changes = SyncColours();
            ColourNotice = changes > 0 ? "Your part colour changes on " + changes + " sections are included. Apply and Save keep them." : null;
        }

        // Opens the craft's own livery when the studio sees a different craft or link than last time.
        private IEnumerable<WorkStep> OpenCraftLivery()
        {
            // Acts only on the first open or when the craft name or its linked livery changed
            // since the last open. A missing linked file starts a new livery unless work is
            // unsaved, and the link is forgotten so the next open checks again. A different craft
            // with no link also starts fresh. An existing linked file is loaded unless it is
            // already loaded or unsaved work would be replaced.
            var linked = LinkedPreset();
            var craftName = EditorLogic.fetch.ship.shipName;
            var firstOpen = studioCraft == null;
            var otherCraft = !firstOpen && studioCraft != craftName;
            var otherLink = !firstOpen && linked != studioLink;
            studioCraft = craftName;
            studioLink = linked;
            if (!firstOpen && !otherCraft && !otherLink) { yield break; }
            if (MissingLivery != null && !unsavedWork)
            {
                studioLink = null;
                NewLivery();
            }
            else if (linked == null && otherCraft && !unsavedWork) { NewLivery(); }
            else if (linked != null && PresetExists(linked))
            {
                if (string.Equals(linked, presetName, StringComparison.OrdinalIgnoreCase)) { yield break; }
                if (unsavedWork) { status = "Showing unsaved work on \"" + title + "\". File > Edit this craft's livery switches."; }
                else
                {
                    foreach (var step in LoadPresetSteps(System.IO.Path.Combine(DirectoryPath, linked + ".cfg"))) { yield return step; }
                }
            }
        }

        public string CraftPresetPath()
        {
            var linked = LinkedPreset();
            // Throws with a message for the status line when there is no link or its file is gone.
            if (linked == null || !PresetExists(linked)) { throw new InvalidOperationException("This craft has no linked livery. Use File > Open livery."); }
            return System.IO.Path.Combine(DirectoryPath, linked + ".cfg");
        }

        // A copy of a layer; 3D paint gets its own picture, other layers share theirs.
        private static LiveryPaintLayer CopyLayer(LiveryPaintLayer source)
        {
            var copy = new Layer
            {
                name = source.name, surface = source.surface, partNames = source.partNames, hostPart = source.hostPart,
                hostId = source.hostId, hostPosition = source.hostPosition, detail = source.detail, frontOnly = source.frontOnly,
                canvas = source.canvas, scale = source.scale, rotation = source.rotation, opacity = source.opacity,
                offset = source.offset, mirror = source.mirror, visible = source.visible, matSpec = source.matSpec,
                matGloss = source.matGloss, matMetal = source.matMetal, matTint = source.matTint, hasFrame = source.hasFrame,
                frameCentre = source.frameCentre, frameSize = source.frameSize, placeMove = source.placeMove,
                placePivot = source.placePivot, placeScale = source.placeScale, placeTurn = source.placeTurn,
                placeWarp = source.placeWarp, keepParts = source.keepParts,
            };
            // Only 3D paint gets a new picture with copied pixels; flat layers share the source's
            // picture, so it must stay alive while either layer uses it.
            if (source.name.StartsWith("3D paint", StringComparison.Ordinal) && source.canvas != null)
            {
                copy.canvas = PaintKit.NewCanvas(source.canvas.width, source.canvas.height);
                copy.canvas.SetPixels32(source.canvas.GetPixels32());
                copy.canvas.Apply();
            }
            return copy;
        }

        public State TakeState()
        {
            // Layers are copied through CopyLayer; objects, sheets and protected parts go into new
            // lists that hold the same record objects.
            var state = new State
            {
                Symmetry = SymmetrySettings?.CreateCopy(),
                Stacks = new List<LiveryPaintLayer>[4],
                Objects = new List<LiveryObjectRecord>(ObjectRecords),
                Sheets = new List<LiveryPaintSheetRecord>(PaintSheets),
                Protected = new List<string>(ProtectedParts),
                Title = title,
            };
            for (var i = 0; i < 4; i++)
            {
                state.Stacks[i] = new List<LiveryPaintLayer>();
                foreach (var layer in stacks[i]) { state.Stacks[i].Add(CopyLayer(layer)); }
            }
            return state;
        }

        public void RestoreState(State state)
        {
            // Layers are copied again on restore, so the same State can be restored more than
            // once.
            SymmetrySettings = state.Symmetry?.CreateCopy();
            for (var i = 0; i < 4; i++)
            {
                stacks[i].Clear();
                foreach (var layer in state.Stacks[i]) { stacks[i].Add((Layer)CopyLayer(layer)); }
                // The top layer of each view becomes selected.
                layers[i] = stacks[i].Count > 0 ? stacks[i][stacks[i].Count - 1] : null;
                Invalidate(i);
            }
            ObjectRecords.Clear();
            ObjectRecords.AddRange(state.Objects);
            PaintSheets.Clear();
            PaintSheets.AddRange(state.Sheets);
            ProtectedParts.Clear();
            foreach (var part in state.Protected) { ProtectedParts.Add(part); }
            title = state.Title;
        }

        public List<LiveryPaintLayer> TakeFlatLayers(int view)
        {
            var taken = FlatLayersOf(view);
            // Removes the same layers FlatLayersOf returned; the caller gets those objects back
            // through RestoreFlatLayers.
            stacks[view].RemoveAll(item => !item.name.StartsWith("3D paint", StringComparison.Ordinal) && item.canvas != null);
            if (layers[view] != null && !stacks[view].Contains(layers[view]))
            { layers[view] = stacks[view].Count > 0 ? stacks[view][stacks[view].Count - 1] : null; }
            Invalidate(view);
            return taken;
        }

        public void RestoreFlatLayers(int view, List<LiveryPaintLayer> items)
        {
            // Inserted at the bottom in the given order, so the flat layers sit below any 3D paint
            // that stayed.
            for (var i = 0; i < items.Count; i++) { stacks[view].Insert(i, (Layer)items[i]); }
            if (layers[view] == null && stacks[view].Count > 0) { layers[view] = stacks[view][stacks[view].Count - 1]; }
            Invalidate(view);
        }

        public static string CurrentBuilding
        { get { return EditorDriver.editorFacility == EditorFacility.VAB ? "VAB" : "SPH"; } }

        private readonly Dictionary<string, KeyValuePair<DateTime, string>> buildings = new();

        private static string BuildingOf(ConfigNode preset)
        { return preset != null && preset.GetValue("building") == "VAB" ? "VAB" : "SPH"; }
        private static string CraftName { get { return EditorLogic.fetch == null || EditorLogic.fetch.ship == null ? "" : EditorLogic.fetch.ship.shipName ?? ""; } }
        /// <summary>
        /// Taken when either the .cfg or a folder of that name exists.
        /// </summary>
        public bool LiveryExists(string name) { return PresetExists(name) || System.IO.Directory.Exists(System.IO.Path.Combine(DirectoryPath, name)); }
        public string FreeName(string name) { return LiveryNames.Free(name, LiveryExists); }

        // Names the user agreed to replace, keyed by name and craft.
        private readonly HashSet<string> replaceAllowed = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Consent is keyed by cleaned title and craft name, so it covers only this name on this
        /// craft.
        /// </summary>
        public void AllowReplace() { replaceAllowed.Add(SafeTitle + "|" + CraftName); }

        // The studio asks before replacing another craft's livery. Overwriting your own
        // (one file per craft, or re-saving) and saving under a fresh name are free.
        public bool NameTaken { get
        {
            // A name is taken when a livery of that name exists, no consent was given, and the
            // file is not this craft's own. Example: saving "Red" while "Red" was loaded from
            // another craft counts as taken.
            return LiveryExists(SafeTitle) && !replaceAllowed.Contains(SafeTitle + "|" + CraftName)
                && (!OwnFile || presetCraft != CraftName);
        } }
        private bool OwnFile { get { return !string.IsNullOrEmpty(presetName) && string.Equals(SafeName(presetName), SafeTitle, StringComparison.OrdinalIgnoreCase); } }
        public string OtherOwner { get { return OwnFile && !string.IsNullOrEmpty(presetCraft) && presetCraft != CraftName ? presetCraft : null; } }

        public IEnumerable<WorkStep> SavePresetSteps(byte[] thumbnail = null)
        {
            // Commit any in-progress paint so it is saved, not lost
            var painter = Paint3D.Instance;
            // Open 3D paint is committed first, and its thumbnail is used when the caller gave
            // none.
            if (painter != null) { painter.Commit(); if (thumbnail == null) { thumbnail = painter.LiveryThumbnail(); } }
            // Saving must never overwrite an existing livery unasked: anything unconfirmed saves
            // under a free name instead.
            string renamed = null;
            // Without consent the title moves to a free name, so an existing livery is never
            // overwritten unasked.
            if (NameTaken)
            {
                renamed = SafeTitle;
                title = FreeName(title);
                Debug.Log("[Studio] name \"" + renamed + "\" is taken, saving as \"" + title + "\"");
            }
            CommitColours();
            EndPainting();
            var name = SafeName(title);
            var folder = System.IO.Path.Combine(DirectoryPath, name);
            System.IO.Directory.CreateDirectory(folder);
            // Keep a livery's editor when it is overwritten; only new liveries follow where you are building.
            var building = OwnFile && presetBuilding != null ? presetBuilding : CurrentBuilding;
            var preset = new ConfigNode("LIVERY_PRESET");
            preset.AddValue("craft", CraftName);
            preset.AddValue("building", building);
            // Pictures are written through LiveryFiles during the steps, and the .cfg only after
            // all of them.
            foreach (var step in WritePreset(preset, name, name, folder, new LiveryFiles(), colors)) { yield return step; }
            var file = new ConfigNode();
            file.AddNode(preset);
            file.Save(System.IO.Path.Combine(DirectoryPath, name + ".cfg"));
            SaveThumbnail(folder, thumbnail);
            // AllowReplace lets later saves of this name on this craft overwrite without renaming.
            presetName = name; presetBuilding = building; presetCraft = CraftName; presetTitle = title; unsavedWork = false; AllowReplace();
            // The work is safely saved, so the session's autosave slot is deleted.
            ClearAutosave();
            RefreshList();
            status = "Saved layered preset " + name + (renamed == null ? "" : " (\"" + renamed + "\" was already in use)");
        }

        // One preset file's contents. Layer pictures go through the sink so the autosave can write
        // them from its own thread.
        private IEnumerable<WorkStep> WritePreset(ConfigNode preset, string name, string relative, string folder, LiveryFiles files, List<ConfigNode> colourNodes)
        {
            // The title value is the cleaned file name, and picture paths are written relative to
            // the library root through the relative argument.
            preset.AddValue("version", 2);
            preset.AddValue("title", name);
            if (SymmetrySettings != null) { preset.AddNode(SymmetrySettings.CreateCopy()); }
            if (CamoSettings != null) { preset.AddNode(CamoSettings.CreateCopy()); }
            for (var i = 0; i < 4; i++)
            {
                for (var n = 0; n < stacks[i].Count; n++)
                {
                    var layer = stacks[i][n];
                    if (layer.canvas == null) { continue; }
                    // Each view is a quarter of the progress, split by layer position.
                    yield return new WorkStep((i + (float)n / stacks[i].Count) / 4, "Saving the livery pictures", true);
                    // Named after the view and the stack index in three digits, for example
                    // Top-002.png; layers without a picture are skipped but still use up their
                    // index.
                    var imageName = ViewNames[i] + "-" + n.ToString("D3") + ".png";
                    files.Picture(System.IO.Path.Combine(folder, imageName), layer.canvas);
                    var node = preset.AddNode("LAYER");
                    // Booleans are written as "True" or "False", and the loader compares with
                    // those exact strings.
                    node.AddValue("view", ViewNames[i]); node.AddValue("png", relative + "/" + imageName); node.AddValue("name", layer.name); node.AddValue("visible", layer.visible); node.AddValue("opacity", layer.opacity); node.AddValue("surface", layer.surface); node.AddValue("parts", layer.partNames); node.AddValue("detail", layer.detail);
                    if (layer.frontOnly) { node.AddValue("frontOnly", true); }
                    if (!string.IsNullOrEmpty(layer.hostPart)) { node.AddValue("hostPart", layer.hostPart); node.AddValue("hostId", layer.hostId); node.AddValue("hostPosition", ConfigNode.WriteVector(layer.hostPosition)); }
                    node.AddValue("scale", layer.scale); node.AddValue("offset", ConfigNode.WriteVector(layer.offset)); node.AddValue("rotation", layer.rotation); node.AddValue("mirror", layer.mirror);
                    // Placement fields are written only for placed layers or ones keeping their
                    // part targets, using "R" in the invariant culture so they read back exactly.
                    if (layer.Placed || layer.keepParts)
                    {
                        node.AddValue("placeMove", ConfigNode.WriteVector(layer.placeMove)); node.AddValue("placePivot", ConfigNode.WriteVector(layer.placePivot));
                        node.AddValue("placeScale", layer.placeScale.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                        node.AddValue("placeTurn", layer.placeTurn.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                        node.AddValue("keepParts", layer.keepParts);
                        if (layer.placeWarp != null)
                        { node.AddValue("placeWarp", string.Join(",", Array.ConvertAll(layer.placeWarp, value => value.ToString(layer.placeWarp.Length > 22 ? "0.#####" : "R", System.Globalization.CultureInfo.InvariantCulture)))); }
                    }
                    if (layer.hasFrame) { node.AddValue("frameCentre", ConfigNode.WriteVector(layer.frameCentre)); node.AddValue("frameSize", ConfigNode.WriteVector(layer.frameSize)); }
                    if (layer.HasMaterial) { node.AddValue("matSpec", layer.matSpec); node.AddValue("matGloss", layer.matGloss); node.AddValue("matMetal", layer.matMetal); node.AddValue("matTint", layer.matTint.r.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "," + layer.matTint.g.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "," + layer.matTint.b.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)); }
                }
            }
            // The craft's view frames are recorded so another aircraft can be compared against
            // them and fitted.
            if (HasCraft)
            {
                for (var i = 0; i < 4; i++)
                {
                    var frame = LiveryFrame.Make(i, Parts);
                    var node = preset.AddNode("FRAME");
                    node.AddValue("view", ViewNames[i]);
                    node.AddValue("centre", ConfigNode.WriteVector(frame.centre));
                    node.AddValue("size", ConfigNode.WriteVector(new Vector2(frame.width, frame.height)));
                }
            }
            // Sheets take the last 20 percent of the progress; each view stores the colour picture
            // and a material picture.
            for (var i = 0; i < PaintSheets.Count; i++)
            {
                var record = PaintSheets[i];
                var sheet = preset.AddNode("PAINTSHEET");
                sheet.AddValue("name", record.Name);
                sheet.AddValue("visible", record.Visible);
                sheet.AddValue("linked", record.Linked);
                sheet.AddValue("active", record.Active);
                for (var m = 0; m < record.Materials.Count; m++)
                { sheet.AddNode("MATERIAL").AddValue("value", ConfigNode.WriteVector(record.Materials[m])); }
                for (var v = 0; v < 4; v++)
                {
                    if (record.Pixels[v] == null) { continue; }
                    yield return new WorkStep(0.8f + 0.2f * i / PaintSheets.Count,
                        "Saving paint layer " + record.Name, true);
                    var image = "sheet-" + i + "-" + ViewNames[v];
                    var node = sheet.AddNode("VIEW");
                    node.AddValue("view", ViewNames[v]);
                    files.Pixels(System.IO.Path.Combine(folder, image + ".png"),
                        record.Pixels[v], record.Width[v], record.Height[v]);
                    var map = new Color32[record.MaterialMap[v].Length];
                    // Each material byte goes into the red channel of an opaque pixel; the loader
                    // reads it back from the red channel.
                    for (var m = 0; m < map.Length; m++) { map[m] = new Color32(record.MaterialMap[v][m], 0, 0, 255); }
                    files.Pixels(System.IO.Path.Combine(folder, image + "-material.png"),
                        map, record.Width[v], record.Height[v]);
                    node.AddValue("png", relative + "/" + image + ".png");
                    node.AddValue("material", relative + "/" + image + "-material.png");
                    node.AddValue("centre", ConfigNode.WriteVector(record.FrameCentre[v]));
                    node.AddValue("size", ConfigNode.WriteVector(record.FrameSize[v]));
                }
            }
            foreach (var record in ObjectRecords)
            {
                var copy = record.node.CreateCopy();
                // An object's own PNG bytes are written as obj-<id>.png and its node is pointed at
                // that relative path.
                if (record.png != null)
                {
                    var objectName = "obj-" + copy.GetValue("id") + ".png";
                    files.Bytes(System.IO.Path.Combine(folder, objectName), record.png);
                    copy.SetValue("png", relative + "/" + objectName, true);
                }
                preset.AddNode(copy);
            }
            foreach (var part in targetParts) preset.AddNode("TARGET").AddValue("part", part);
            foreach (var exclude in exclusions) preset.AddNode(exclude.CreateCopy());
            foreach (var part in ProtectedParts) preset.AddNode("PROTECT").AddValue("part", part);
            // The colour nodes come from the caller: stored colours for Save, effective ones for
            // the autosave.
            foreach (var colour in colourNodes) { preset.AddNode(colour.CreateCopy()); }
        }

        /// <summary>
        /// Drains the load without showing progress.
        /// </summary>
        public void LoadPreset(string path) { foreach (var _ in LoadPresetSteps(path, false, false)) { } }

        // PNG paths stored in a preset are relative to the livery folder itself.
        private string presetRoot;
        /// <summary>
        /// Picture paths resolve against the folder of the preset being read; before any load, the
        /// library folder.
        /// </summary>
        private string PresetRoot { get { return presetRoot ?? DirectoryPath; } }

        public IEnumerable<WorkStep> LoadPresetSteps(string path, bool fit = false, bool recovering = false)
        {
            // Checked eagerly, since this method is not an iterator: a missing, unreadable or
            // wrong-version file throws at the call, before the current livery is cleared.
            if (!System.IO.File.Exists(path)) { throw new System.IO.FileNotFoundException("Livery file is missing: " + System.IO.Path.GetFileName(path), path); }
            var preset = ConfigNode.Load(path)?.GetNode("LIVERY_PRESET");
            if (preset == null) { throw new System.IO.InvalidDataException("Could not read the livery in " + System.IO.Path.GetFileName(path)); }
            var version = preset.GetValue("version");
            if (version != "1" && version != "2") { throw new System.IO.InvalidDataException("Unsupported livery preset version"); }
            return ReadPresetSteps(path, preset, fit, recovering);
        }

        private IEnumerable<WorkStep> ReadPresetSteps(string path, ConfigNode preset, bool fit, bool recovering)
        {
            // Everything below runs on the first step, and the current livery is cleared before
            // any picture is read.
            EndPainting();
            presetRoot = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path));
            title = preset.GetValue("title") ?? System.IO.Path.GetFileNameWithoutExtension(path);
            // Marked unsaved while loading, so a load that fails part-way is not taken for saved
            // work; a finished load clears it.
            presetName = null; presetCraft = preset.GetValue("craft"); presetBuilding = BuildingOf(preset); presetTitle = title; unsavedWork = true; ClearLayers();
            SymmetrySettings = preset.HasNode("SYMMETRY") ? preset.GetNode("SYMMETRY").CreateCopy() : null;
            CamoSettings = preset.HasNode("CAMO") ? preset.GetNode("CAMO").CreateCopy() : null;
            LiveryFrame[] fittedFrames = null;
            Vector3? sourceFitCentre = null;
            var fitRatios = Vector3.one;
            if (fit && HasCraft)
            {
                var craftParts = Parts;
                fittedFrames = new LiveryFrame[4];
                for (var i = 0; i < fittedFrames.Length; i++) { fittedFrames[i] = LiveryFrame.Make(i, craftParts); }
                // For a fit, this craft's four frames are made first and compared with the frames
                // stored in the preset.
                fitRatios = LayerFitRatios(preset, fittedFrames, out sourceFitCentre);
            }
            var layerNodes = preset.GetNodes("LAYER");
            var loaded = 0;
            foreach (var node in layerNodes)
            {
                // The fraction is taken before counting this layer, so the first layer reports 0.
                var fraction = loaded / (float)layerNodes.Length;
                loaded++;
                yield return new WorkStep(fraction, "Loading " + title + " (layer " + loaded + " of " + layerNodes.Length + ")");
                var view = Array.IndexOf(ViewNames, node.GetValue("view"));
                if (view < 0) continue;
                var relative = node.GetValue("png");
                var imagePath = System.IO.Path.GetFullPath(System.IO.Path.Combine(PresetRoot, relative));
                // GetFullPath resolves "..", so a path leading out of the preset folder is
                // refused; adding the separator also refuses a sibling folder sharing the prefix,
                // such as Liveries2 next to Liveries.
                if (!imagePath.StartsWith(System.IO.Path.GetFullPath(PresetRoot) + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new System.IO.InvalidDataException("PNG must be inside Liveries");
                var item = new Layer { name = node.GetValue("name") ?? ViewNames[view] + " paint", canvas = PaintKit.NewCanvas(2, 2) };
                if (!PaintKit.LoadPng(item.canvas, System.IO.File.ReadAllBytes(imagePath), false)) throw new System.IO.InvalidDataException("Invalid PNG");
                // Surfaces are clamped to 0 to 2: all skins, airframe, wings.
                if (int.TryParse(node.GetValue("surface"), out var surface)) item.surface = Mathf.Clamp(surface, 0, 2);
                item.partNames = node.GetValue("parts") ?? ""; item.hostPart = node.GetValue("hostPart") ?? ""; item.detail = node.GetValue("detail") == "True"; item.frontOnly = node.GetValue("frontOnly") == "True";
                // A missing or invalid host id leaves 0.
                uint.TryParse(node.GetValue("hostId"), out item.hostId);
                if (node.HasValue("hostPosition")) item.hostPosition = ConfigNode.ParseVector3(node.GetValue("hostPosition"));
                // Only finite numbers are taken; scale is clamped to 0.005 to 2 and opacity to 0
                // to 1.
                if (Finite(node, "scale", out var scale)) item.scale = Mathf.Clamp(scale, .005f, 2); if (Finite(node, "rotation", out var rotation)) item.rotation = rotation; if (Finite(node, "opacity", out var opacity)) item.opacity = Mathf.Clamp01(opacity);
                if (node.HasValue("offset")) item.offset = ConfigNode.ParseVector2(node.GetValue("offset"));
                item.mirror = node.GetValue("mirror") == "True"; item.visible = node.GetValue("visible") != "False";
                // Placement is read only when a move was stored; a missing pivot reads as the
                // origin.
                if (node.HasValue("placeMove"))
                {
                    item.placeMove = ConfigNode.ParseVector3(node.GetValue("placeMove"));
                    item.placePivot = ConfigNode.ParseVector3(node.GetValue("placePivot") ?? "0,0,0");
                    if (Finite(node, "placeScale", out var placeScale)) { item.placeScale = Mathf.Clamp(placeScale, 0.05f, 20f); }
                    if (Finite(node, "placeTurn", out var placeTurn)) { item.placeTurn = placeTurn; }
                    item.keepParts = node.GetValue("keepParts") == "True";
                    item.placeWarp = ReadWarp(node.GetValue("placeWarp"));
                }
                if (fit)
                {
                    // Surface targeting belongs to the source craft and is dropped.
                    item.partNames = ""; item.hostPart = ""; item.hostId = 0; item.surface = 0; item.keepParts = false;
                    // A placed layer's move and pivot are scaled to this aircraft's proportions.
                    if (fittedFrames != null && item.Placed)
                    {
                        // The move and the pivot both scale along the Top frame's axes, with
                        // LayerFitRatios giving the factors.
                        var top = fittedFrames[0];
                        item.placeMove = ScaleFitOffset(item.placeMove, top, fitRatios);
                        // The pivot keeps its offset from the source centre, scaled, around this
                        // craft's Top centre; without a stored source frame it sits at the centre.
                        item.placePivot = top.centre + (sourceFitCentre.HasValue
                            ? ScaleFitOffset(item.placePivot - sourceFitCentre.Value, top, fitRatios) : Vector3.zero);
                    }
                    if (node.HasValue("frameSize") && fittedFrames != null)
                    {
                        var frame = fittedFrames[view];
                        item.hasFrame = true; item.frameCentre = frame.centre; item.frameSize = new Vector2(frame.width, frame.height);
                    }
                }
                else if (node.HasValue("frameCentre") && node.HasValue("frameSize"))
                {
                    item.hasFrame = true; item.frameCentre = ConfigNode.ParseVector3(node.GetValue("frameCentre")); item.frameSize = ConfigNode.ParseVector2(node.GetValue("frameSize"));
                    try
                    {
                        var frame = LiveryFrame.Make(view, Parts);
                        var frameShift = frame.centre - item.frameCentre;
                        // A frame a few millimetres off is the same view.
                        var changed = frameShift.sqrMagnitude > 1e-6f || Mathf.Abs(frame.width - item.frameSize.x) > 0.003f
                            || Mathf.Abs(frame.height - item.frameSize.y) > 0.003f;
                        if (changed && item.name.StartsWith("3D paint objects crisp", StringComparison.Ordinal))
                        {
                            // The stored art is kept; only its fields move to the new frame.
                            var displacement = item.frameCentre + frame.right * (item.offset.x * item.frameSize.x)
                                + frame.up * (item.offset.y * item.frameSize.y) - frame.centre;
                            item.offset = new Vector2(Vector3.Dot(displacement, frame.right) / frame.width,
                                Vector3.Dot(displacement, frame.up) / frame.height);
                            item.scale *= item.frameSize.x / frame.width;
                            item.frameCentre = frame.centre;
                            item.frameSize = new Vector2(frame.width, frame.height);
                        }
                        else if (changed && item.frameSize.x > 0.01f && item.frameSize.y > 0.01f)
                        {
                        // The picture grows or shrinks with the frame, clamped to 64 to 4096 px:
                        // 1024 px over 10 m refit to 12 m gives 1229 px.
                        var width = Mathf.Clamp(Mathf.RoundToInt(item.canvas.width * frame.width / item.frameSize.x), 64, 4096);
                        var height = Mathf.Clamp(Mathf.RoundToInt(item.canvas.height * frame.height / item.frameSize.y), 64, 4096);
                        var adapted = LiveryRemap.Resample(item.canvas, item.frameCentre, item.frameSize, frame, width, height);
                        UnityEngine.Object.Destroy(item.canvas); item.canvas = adapted;
                        if (item.placeWarp != null)
                        {
                            // The picture moved to the new frame: its warp moves with it.
                            item.placeWarp = LayerWarp.Reframed(item.placeWarp,
                                new P2(item.frameSize.x / frame.width, item.frameSize.y / frame.height),
                                new P2(Vector3.Dot(item.frameCentre - frame.centre, frame.right) / frame.width,
                                       Vector3.Dot(item.frameCentre - frame.centre, frame.up) / frame.height));
                        }
                        item.frameCentre = frame.centre; item.frameSize = new Vector2(frame.width, frame.height);
                        }
                    }
                    catch (InvalidOperationException) { }
                }
                if (node.HasValue("matSpec"))
                {
                    float.TryParse(node.GetValue("matSpec"), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out item.matSpec);
                    float.TryParse(node.GetValue("matGloss"), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out item.matGloss);
                    float.TryParse(node.GetValue("matMetal"), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out item.matMetal);
                    item.matTint = PaintKit.ParseTint(node.GetValue("matTint"));
                }
                // Each loaded layer becomes selected, so the last layer of each view ends
                // selected.
                stacks[view].Add(item); layers[view] = item;
            }
            foreach (var saved in preset.GetNodes("PAINTSHEET"))
            {
                var sheet = new LiveryPaintSheetRecord
                {
                    Name = saved.GetValue("name") ?? "Paint",
                    Visible = saved.GetValue("visible") != "False",
                    Linked = saved.GetValue("linked") == "True",
                    Active = saved.GetValue("active") == "True",
                    Stretch = fit,
                };
                var materials = saved.GetNodes("MATERIAL");
                for (var m = 0; m < materials.Length; m++)
                { var values = materials[m]; sheet.Materials.Add(ConfigNode.ParseVector3(values.GetValue("value"))); }
                foreach (var values in saved.GetNodes("VIEW"))
                {
                    var v = Array.IndexOf(ViewNames, values.GetValue("view"));
                    if (v < 0) { continue; }
                    yield return new WorkStep(0.95f, "Loading paint layer " + sheet.Name);
                    var pixels = DecodePixels(values.GetValue("png"), out var width, out var height);
                    var material = DecodePixels(values.GetValue("material"), out var materialWidth, out var materialHeight);
                    // The colour and material pictures must be the same size, because the material
                    // map is indexed per pixel.
                    if (materialWidth != width || materialHeight != height) { throw new System.IO.InvalidDataException("Paint layer pictures don't match"); }
                    sheet.Pixels[v] = pixels;
                    sheet.Width[v] = width;
                    sheet.Height[v] = height;
                    sheet.MaterialMap[v] = new byte[material.Length];
                    for (var i = 0; i < material.Length; i++) { sheet.MaterialMap[v][i] = material[i].r; }
                    sheet.FrameCentre[v] = ConfigNode.ParseVector3(values.GetValue("centre") ?? "0,0,0");
                    sheet.FrameSize[v] = ConfigNode.ParseVector2(values.GetValue("size") ?? "0,0");
                }
                PaintSheets.Add(sheet);
            }
            foreach (var saved in preset.GetNodes("OBJECT"))
            {
                var record = new LiveryObjectRecord { node = saved.CreateCopy() };
                if (saved.HasValue("png"))
                {
                    var file = System.IO.Path.GetFullPath(System.IO.Path.Combine(PresetRoot, saved.GetValue("png")));
                    // The object's PNG is read only when it lies inside the preset folder and
                    // exists; otherwise the record is kept without one.
                    if (file.StartsWith(System.IO.Path.GetFullPath(PresetRoot) + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                        && System.IO.File.Exists(file)) { record.png = System.IO.File.ReadAllBytes(file); }
                }
                if (fittedFrames != null) { FitObject(record.node, preset, fittedFrames); }
                ObjectRecords.Add(record);
            }
            exclusions.Clear();
            foreach (var node in preset.GetNodes("EXCLUDE")) exclusions.Add(node.CreateCopy());
            ProtectedParts.Clear(); foreach (var node in preset.GetNodes("PROTECT")) if (node.HasValue("part")) ProtectedParts.Add(node.GetValue("part"));
            targetParts.Clear(); foreach (var node in preset.GetNodes("TARGET")) if (node.HasValue("part")) targetParts.Add(node.GetValue("part"));
            colors.Clear(); foreach (var node in preset.GetNodes("BASECOLOR")) colors.Add(node.CreateCopy());
            status = "Loaded " + title + ". Layers remain editable; Apply fits this craft.";
            // The file name without .cfg becomes the preset name, and the load counts as saved;
            // set before the adoption, which compares the craft's link with it and marks adopted
            // colours unsaved.
            presetName = System.IO.Path.GetFileNameWithoutExtension(path); unsavedWork = false;
            craftReloaded = false; ResetColourMemory();
            if (!fit && !recovering) { AdoptCraftColours(); }
            if (fit)
            {
                // Fitted work belongs to this aircraft now: it gets a new name and is unsaved, so the
                // source file is not rewritten.
                targetParts.Clear();
                exclusions.Clear();
                SeatObjects = true;
                var craftName = EditorLogic.fetch.ship.shipName;
                // " on <craft>" is added once, then FreeName avoids clashing with an existing
                // livery.
                if (!title.EndsWith(" on " + craftName)) { title = title + " on " + craftName; }
                title = FreeName(title);
                presetName = null; presetCraft = null; presetBuilding = null; unsavedWork = true;
                status = "Fitted to this aircraft. Check markings and both sides of the fins.";
                Debug.Log("[Studio] fitted \"" + System.IO.Path.GetFileNameWithoutExtension(path) + "\" to " + craftName);
            }
        }

        private static bool Finite(ConfigNode node, string key, out float value)
        {
            // False for a missing or unparsable value, NaN or an infinity; value is left undefined
            // for the caller then.
            return float.TryParse(node.GetValue(key), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value)
                && !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private Color32[] DecodePixels(string relative, out int w, out int h)
        {
            // A null path becomes "", which resolves to the preset folder itself; that fails the
            // prefix check, since the folder lacks the trailing separator, and throws.
            var path = System.IO.Path.GetFullPath(System.IO.Path.Combine(PresetRoot, relative ?? ""));
            if (!path.StartsWith(System.IO.Path.GetFullPath(PresetRoot) + System.IO.Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase)) { throw new System.IO.InvalidDataException("PNG must be inside Liveries"); }
            var texture = PaintKit.NewCanvas(2, 2);
            try
            {
                if (!PaintKit.LoadPng(texture, System.IO.File.ReadAllBytes(path), false)) { throw new System.IO.InvalidDataException("Invalid PNG"); }
                w = texture.width; h = texture.height;
                return texture.GetPixels32();
            }
            finally { UnityEngine.Object.Destroy(texture); }
        }

        // The view frame a preset recorded in its FRAME nodes, falling back to a layer's frame.
        private static bool SavedFrame(ConfigNode preset, int view, out Vector3 centre, out Vector2 size)
        {
            // Zero centre and size when neither kind of node has a frame for this view.
            centre = Vector3.zero; size = Vector2.zero;
            foreach (var node in preset.GetNodes("FRAME"))
            {
                if (node.GetValue("view") != ViewNames[view]) { continue; }
                centre = ConfigNode.ParseVector3(node.GetValue("centre"));
                size = ConfigNode.ParseVector2(node.GetValue("size"));
                return true;
            }
            foreach (var node in preset.GetNodes("LAYER"))
            {
                if (node.GetValue("view") != ViewNames[view] || !node.HasValue("frameCentre") || !node.HasValue("frameSize")) { continue; }
                centre = ConfigNode.ParseVector3(node.GetValue("frameCentre"));
                size = ConfigNode.ParseVector2(node.GetValue("frameSize"));
                return true;
            }
            return false;
        }

        // How the layer fields scale from the source frames to this craft's frames: the first top or
        // bottom frame gives x and y, the first side frame gives z, and y too when no top or bottom
        // frame was saved.
        private static Vector3 LayerFitRatios(ConfigNode preset, LiveryFrame[] here, out Vector3? sourceCentre)
        {
            // Example: source Top frame 10 by 8 m, here 12 by 8 gives x 1.2 and y 1; a source side
            // frame 10 by 3, here 12 by 3.3 gives z 1.1. The first frame found in any view also
            // gives the source centre.
            sourceCentre = null;
            var ratios = Vector3.one;
            var sideAdopted = false;
            var bellyAdopted = false;
            for (var i = 0; i < here.Length; i++)
            {
                // Once a frame of a kind has been used, later views of that kind are skipped;
                // frames with a zero or negative size never count.
                if (i < 2 ? sideAdopted : bellyAdopted) { continue; }
                if (!SavedFrame(preset, i, out var centre, out var size) || size.x <= 0f || size.y <= 0f) { continue; }
                if (!sourceCentre.HasValue) { sourceCentre = centre; }
                if (i < 2)
                {
                    sideAdopted = true;
                    ratios.x = here[i].width / size.x;
                    ratios.y = here[i].height / size.y;
                }
                else
                {
                    bellyAdopted = true;
                    if (!sideAdopted) { ratios.y = here[i].width / size.x; }
                    ratios.z = here[i].height / size.y;
                }
            }
            return ratios;
        }

        // An offset scaled along the top view's axes by the fit ratios.
        private static Vector3 ScaleFitOffset(Vector3 offset, LiveryFrame top, Vector3 ratios)
        {
            // Splits the offset along the Top frame's right, up and normal axes and scales each
            // part by its ratio.
            return top.right * (Vector3.Dot(offset, top.right) * ratios.x)
                + top.up * (Vector3.Dot(offset, top.up) * ratios.y)
                + top.normal * (Vector3.Dot(offset, top.normal) * ratios.z);
        }

        // Move and resize one saved object record to fit the fitted aircraft, relative to the frame
        // it was saved against.
        private void FitObject(ConfigNode node, ConfigNode preset, LiveryFrame[] fittedFrames)
        {
            // Records without a valid view number are left untouched.
            if (!int.TryParse(node.GetValue("view"), out var view) || view < 0 || view >= fittedFrames.Length) { return; }
            var symmetric = ((node.GetValue("pairId") ?? "0") != "0" || (node.GetValue("ring") ?? "0") != "0")
                && node.HasValue("symPivot") && node.HasValue("symDirection");
            // Symmetric groups are always fitted against the Top frame, so every member moves the
            // same way.
            if (symmetric) { view = 0; }
            if (!SavedFrame(preset, view, out var sourceCentre, out var sourceSize) || sourceSize.x <= 0f || sourceSize.y <= 0f) { return; }
            var here = fittedFrames[view];
            var worldOffset = ConfigNode.ParseVector3(node.GetValue("world") ?? "0,0,0") - sourceCentre;
            var scaleX = here.width / sourceSize.x;
            var scaleY = here.height / sourceSize.y;
            // Uniform scale is the geometric mean: 1.2 and 0.8333 give 1.0.
            var uniform = Mathf.Sqrt(scaleX * scaleY);
            Vector3 newWorld;
            if (symmetric)
            {
                // A symmetric group scales uniformly about the centre, its pivot with it.
                newWorld = here.centre + worldOffset * uniform;
                var symPivot = ConfigNode.ParseVector3(node.GetValue("symPivot"));
                node.SetValue("symPivot", ConfigNode.WriteVector(here.centre + (symPivot - sourceCentre) * uniform), true);
            }
            else
            {
                // Other objects scale separately along the view's right and up axes; depth along
                // the normal keeps its source distance.
                newWorld = here.centre
                    + here.right * (Vector3.Dot(worldOffset, here.right) * scaleX)
                    + here.up * (Vector3.Dot(worldOffset, here.up) * scaleY)
                    + here.normal * Vector3.Dot(worldOffset, here.normal);
            }
            node.SetValue("world", ConfigNode.WriteVector(newWorld), true);
            var size = ConfigNode.ParseVector2(node.GetValue("size") ?? "1,1");
            // Object size always scales uniformly, so its proportions are kept.
            node.SetValue("size", ConfigNode.WriteVector(size * uniform), true);
        }

        // Is this file only a camouflage pack: a CAMO node, no objects, only 3D paint layers, a
        // Camouflage sheet, and every other sheet blank?
        public bool CamoOnly(string path)
        {
            try
            {
                var preset = ConfigNode.Load(path)?.GetNode("LIVERY_PRESET");
                if (preset == null || !preset.HasNode("CAMO") || preset.GetNodes("OBJECT").Length != 0) { return false; }
                var root = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path));
                var hasCamo = false;
                foreach (var layer in preset.GetNodes("LAYER"))
                { if (!(layer.GetValue("name") ?? "").StartsWith("3D paint")) { return false; } }
                foreach (var sheet in preset.GetNodes("PAINTSHEET"))
                {
                    // The sheet named Camouflage is skipped; every other sheet must be blank in
                    // all its views.
                    if (sheet.GetValue("name") == "Camouflage") { hasCamo = true; continue; }
                    foreach (var view in sheet.GetNodes("VIEW"))
                    { if (!BlankPng(root, view.GetValue("png"))) { return false; } }
                }
                return hasCamo;
            }
            catch (Exception) { return false; }
        }

        private static bool BlankPng(string root, string relative)
        {
            // A view without a picture path counts as blank; a path outside the folder or a
            // missing file does not.
            if (string.IsNullOrEmpty(relative)) { return true; }
            var path = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, relative));
            if (!path.StartsWith(System.IO.Path.GetFullPath(root) + System.IO.Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase) || !System.IO.File.Exists(path)) { return false; }
            var picture = PaintKit.NewCanvas(2, 2);
            try
            {
                if (!PaintKit.LoadPng(picture, System.IO.File.ReadAllBytes(path), false)) { return false; }
                var pixels = picture.GetPixels32();
                // Blank means every pixel has alpha 0.
                for (var i = 0; i < pixels.Length; i++) { if (pixels[i].a != 0) { return false; } }
                return true;
            }
            finally { UnityEngine.Object.Destroy(picture); }
        }

        // Was this preset made for a different aircraft? True when its target parts are not mostly
        // present here, or its frames do not match this craft's proportions.
        public bool MadeForAnotherAircraft(string path)
        {
            if (!HasCraft) { return false; }
            try
            {
                var preset = ConfigNode.Load(path)?.GetNode("LIVERY_PRESET");
                if (preset == null) { return false; }
                var targets = preset.GetNodes("TARGET");
                if (targets.Length > 0)
                {
                    var names = new HashSet<string>();
                    foreach (var part in Parts) { if (part.partInfo != null) { names.Add(part.partInfo.name); } }
                    var found = 0;
                    foreach (var target in targets) if (names.Contains(target.GetValue("part"))) found++;
                    // Fewer than 75 percent of the targets present counts as another aircraft: 5
                    // of 8 is below 6.
                    if (found < targets.Length * 0.75f) { return true; }
                }
                for (var i = 0; i < 4; i++)
                {
                    if (!SavedFrame(preset, i, out var centre, out var size)) { continue; }
                    var here = LiveryFrame.Make(i, Parts);
                    // A view more than 20 percent wider or taller than its saved frame counts too:
                    // a saved width of 10 m against 12.5 m here.
                    if (Mathf.Abs(here.width - size.x) > size.x * 0.2f || Mathf.Abs(here.height - size.y) > size.y * 0.2f) { return true; }
                }
                return false;
            }
            catch (Exception ex) { Debug.LogWarning("[LiveryPainter] could not check " + path + ": " + ex.Message); return false; }
        }

        // Lifting surfaces and procedural wings seen in a side view.
        internal static bool SharesOccludedFinPaint(Part part, int view)
        {
            // Only side views (index 2 and up), and only lifting surfaces or parts whose names
            // start with the given prefix.
            return view >= 2 && (part.FindModuleImplementing<ModuleLiftingSurface>() != null || part.partInfo.name.StartsWith("B9.Aero.Wing"));
        }

        public static string LimitKey(LiveryPaintLayer layer)
        {
            // Layers with the same surface, part list and host give the same key.
            return layer.surface + "|" + layer.partNames + "|" + layer.hostPart + "|" + layer.hostId;
        }

        public bool[] AllowedParts(LiveryPaintLayer layer, IList<Part> listed)
        {
            // The whole craft is used to find the host and the bounds, while the result is indexed
            // like listed, which may be a subset.
            var parts = Parts;
            var allowed = new bool[listed.Count];
            Part host = null;
            if (!string.IsNullOrEmpty(layer.hostPart))
            {
                var bounds = CraftBounds(parts);
                var nearest = float.MaxValue;
                foreach (var item in parts) if (item.partInfo.name == layer.hostPart)
                    {
                        // The craft ID is the host's exact identity; the recorded position is the fallback.
                        if (item.craftID == layer.hostId) { host = item; break; }
                        // Among parts of the host's name, the one whose normalized position is
                        // nearest the recorded one wins unless one matches the craft id exactly.
                        var distance = Vector3.Distance(Normalize(item.transform.position, bounds), layer.hostPosition);
                        if (distance < nearest) { host = item; nearest = distance; }
                    }
            }
            // Bounds are computed only when exclusion rules exist; otherwise PaintExcluded returns
            // before using them.
            var excluded = exclusions.Count == 0 ? default : CraftBounds(parts);
            for (var i = 0; i < listed.Count; i++)
            {
                var part = listed[i];
                // A part takes this layer when the livery targets it, it is not excluded, the layer's
                // surface and part list include it, and it is the layer's host if there is one.
                var untargeted = targetParts.Count > 0 && !targetParts.Contains(part.partInfo.name);
                // An empty part list allows every part; otherwise the part name must be one of the
                // semicolon-separated entries.
                var listedPart = string.IsNullOrEmpty(layer.partNames) || Array.IndexOf(layer.partNames.Split(';'), part.partInfo.name) >= 0;
                // Surface 0 allows all parts, 1 non-wings, 2 wings.
                var skin = layer.surface == 0 || layer.surface == (IsWing(part) ? 2 : 1);
                allowed[i] = !untargeted && skin && listedPart && !PaintExcluded(part, excluded)
                    && (string.IsNullOrEmpty(layer.hostPart) || part == host);
            }
            return allowed;
        }
        private static bool IsWing(Part part)
        {
            var name = part.partInfo.name;
            // Procedural wings by name prefix, and slats by one exact name.
            return name.StartsWith("B9.Aero.Wing.Procedural.") || name == "straightslat";
        }

        public void UndoApply()
        {
            EndPainting();
            if (string.IsNullOrEmpty(undoPath) || !System.IO.File.Exists(undoPath)) throw new InvalidOperationException("Nothing to undo");
            // Colours edited since the last save or load are stored before the craft is restored.
            CommitColours();
            ownReload = true;
            EditorLogic.LoadShipFromFile(undoPath);
            status = "Restored the craft before Apply.";
            // Events are ignored during the reload; Update clears the flag about 3 s later and
            // refreshes colours and scans.
            reloadPending = true; refreshAt = Time.realtimeSinceStartup + 3f;
        }

        public bool HasNewerPaint
        {
            get
            {
                foreach (var part in Parts)
                {
                    var master = part == null ? null : part.GetComponent<ModuleLiveryMaster>();
                    // A piece saved in a format this code cannot read makes the whole craft refuse
                    // Apply.
                    if (master != null && master.Unsupported) { return true; }
                }
                return false;
            }
        }

        public void Apply()
        {
            // Runs the steps inline and stops at the first step that asks to continue on a later
            // frame, leaving the rest unrun.
            foreach (var step in ApplySteps()) { if (step.NextFrame) { return; } }
        }

        public IEnumerable<WorkStep> ApplySteps() { return ApplySteps(null); }

        private IEnumerable<WorkStep> ApplySteps(ApplyApproval approval)
        {
            // These checks run on the first step, before anything is saved: the approved craft
            // must still be the one loaded, and a missing link or misoriented paint must have been
            // confirmed.
            if (approval != null && (EditorLogic.fetch == null || approval.Craft != EditorLogic.fetch.ship))
            { throw new InvalidOperationException("The craft changed while Apply was pending. Open Livery Studio and check its paint before applying."); }
            if (HasNewerPaint) { throw new InvalidOperationException("This craft's paint was saved by a newer Livery Studio. Update the mod to see it; it is kept as it is."); }
            var missing = MissingLivery;
            if (missing != null && (approval == null || missing != approval.MissingPreset)) { throw new InvalidOperationException("This craft's livery \"" + missing + "\" isn't in the Liveries folder, so applying would remove its paint. Apply from Livery Studio to confirm."); }
            if ((approval == null || !approval.MisorientedPaint) && HasMisorientedPaint()) { throw new InvalidOperationException("The existing paint faces a different direction. Open Livery Studio to review it before applying."); }
            var total = System.Diagnostics.Stopwatch.StartNew();
            // Colours are synced before saving, so reloaded or edited colours are stored and
            // counted in the final message.
            var kept = SyncColours();
            // An unchanged, already saved preset is reused rather than saved again.
            var unchanged = approval?.PresetToReuse;
            // Progress bands: saving 0 to 10 percent, checking 10 to 25, cutting 25 to 90, merging
            // at 92, loading at 94, placing from 96.
            if (unchanged == null) { foreach (var step in SavePresetSteps(approval?.Thumbnail)) { yield return new WorkStep(step.Fraction * 0.1f, step.Label, true); } }
            else if (UnchangedPresetForApply != unchanged) { throw new InvalidOperationException("The loaded preset or colours changed before Apply. Open Livery Studio and review them before applying."); }
            var folder = System.IO.Path.Combine(KSPUtil.ApplicationRootPath, "GameData/LiveryStudio/PluginData");
            System.IO.Directory.CreateDirectory(folder);
            undoPath = System.IO.Path.Combine(folder, "before-livery.craft");
            // Saved before the new paint exists, so Undo returns to the craft as it was before
            // this Apply.
            EditorLogic.fetch.ship.SaveShip().Save(undoPath);
            var findings = new List<PaintFinding>();
            foreach (var step in CheckPaintSteps(findings)) { yield return new WorkStep(0.1f + 0.15f * step.Fraction, step.Label, true); }
            ConfigNode result = null;
            if (!PngPack.Strong) { Debug.Log("[LiveryPainter] Ionic.Zip is not available: paint is stored without the extra compression"); }
            // BuildSteps hands the finished craft to the callback only after its last step.
            foreach (var step in BuildSteps(built => result = built)) { yield return new WorkStep(0.25f + 0.65f * step.Fraction, step.Label, true); }
            var fitted = "Applied the livery.";
            Debug.Log("[Studio] apply: decals built after " + total.Elapsed.TotalSeconds.ToString("0.0") + " s (cutting " + SplitSeconds.ToString("0.0") + " s)");
            yield return WorkStep.Blocking(0.92f, "Merging the paint");
            var merged = LiveryMerge.Merge(result);
            if (merged > 0) fitted = "Applied " + merged + " paint pieces.";
            yield return WorkStep.Blocking(0.94f, "Loading the painted craft");
            var saved = System.IO.Path.Combine(folder, "applied-livery.craft");
            result.Save(saved);
            // Measured on the file just written, before the editor loads it.
            var sizeWarning = SizeWarning(saved);
            ownReload = true;
            EditorLogic.LoadShipFromFile(saved);
            reloadPending = true; refreshAt = Time.realtimeSinceStartup + 3f;
            yield return new WorkStep(0.96f, "Placing the paint on the craft");
            // Waits 30 frames for the loaded parts to start building, then until building ends,
            // showing its progress.
            for (var wait = 0; wait < 30; wait++) { yield return new WorkStep(0.96f, "Placing the paint on the craft", false, true); }
            while (ModuleLiveryMaster.Building) { yield return new WorkStep(0.96f + 0.04f * ModuleLiveryMaster.BuildProgress, "Placing the paint on the craft", false, true); }
            Debug.Log("[Studio] apply: finished after " + total.Elapsed.TotalSeconds.ToString("0.0") + " s");
            var lost = 0f;
            // Areas blocked by equipment are left out; a nonzero loss is shown as at least 0.01
            // m².
            foreach (var finding in findings) { if (!finding.Equipment) { lost += finding.Area; } }
            if (lost > 0) { fitted += " " + Mathf.Max(lost, 0.01f).ToString("0.00") + " m² of your paint did not reach the craft: open Livery Studio and press Check paint."; }
            Debug.Log("[Studio] apply message: " + fitted);
            if (kept > 0) { fitted += " Kept your colour changes on " + kept + " part sections."; }
            Notify(fitted + " Save the craft to keep it.");
            if (sizeWarning != null) { ShowSizeWarning(sizeWarning); }
        }

        // Craft sizes that draw a warning: the multiplayer size check, and the general default.
        internal const long LmpSizeLimit = 10240000;
        /// <summary>
        /// Both limits are in bytes, compared with the size of the saved craft file.
        /// </summary>
        internal const long DefaultSizeLimit = 25000000;
        private static string SizeWarning(string path)
        {
            try
            {
                // Any error while measuring gives no warning and is only logged.
                var size = new System.IO.FileInfo(path).Length;
                var check = Paint3D.LmpSizeCheck;
                var warning = LiveryStudio.CraftSize.Warning(size, check, LmpSizeLimit, DefaultSizeLimit);
                Debug.Log("[Studio] apply: craft " + size + " bytes, LMP check " + (check ? "on" : "off")
                    + (warning == null ? "" : ". " + warning));
                return warning;
            }
            catch (Exception ex) { Debug.LogWarning("[Studio] size check: " + ex.Message); return null; }
        }

        // The size of a craft as saved to a file.
        internal static long CraftBytes(ConfigNode craft)
        {
            var temp = System.IO.Path.GetTempFileName();
            // The temporary file is deleted whether saving succeeded or threw.
            try { if (!craft.Save(temp)) { throw new System.IO.IOException("Could not write the craft."); } return new System.IO.FileInfo(temp).Length; }
            finally { System.IO.File.Delete(temp); }
        }

        // Offers to undo an Apply that made a large craft.
        private void ShowSizeWarning(string warning)
        {
            var boxes = new List<DialogGUIBase>
            {
                new DialogGUIButton("Keep the paint", () => { }, true),
                new DialogGUIButton("Undo apply", () => { try { UndoApply(); } catch (Exception ex) { Notify("Undo failed: " + ex.Message); } }, true),
            };
            PopupDialog.SpawnPopupDialog(new Vector2(.5f, .5f), new Vector2(.5f, .5f),
                new MultiOptionDialog("LiveryStudioSize", warning + "\n\nFewer or smaller decals make a smaller craft.",
                    "Large painted craft", HighLogic.UISkin, boxes.ToArray()),
                false, HighLogic.UISkin, true, "");
        }

        private static void SaveThumbnail(string folder, byte[] thumbnail)
        {
            if (thumbnail == null) { return; }
            var path = System.IO.Path.Combine(folder, "thumb.png");
            // Written to a unique temporary file and then moved or swapped into place, so an
            // existing thumbnail is never left half-written; a leftover temporary file is deleted
            // in any case.
            var temporary = path + "." + Guid.NewGuid().ToString("N");
            try
            {
                LiveryArchive.WriteNew(temporary, thumbnail);
                if (System.IO.File.Exists(path)) { System.IO.File.Replace(temporary, path, null); }
                else { System.IO.File.Move(temporary, path); }
            }
            catch (Exception e) { Debug.LogWarning("[Studio] saving thumbnail: " + e.Message); }
            finally
            {
                try { if (System.IO.File.Exists(temporary)) { System.IO.File.Delete(temporary); } }
                catch (Exception e) { Debug.LogWarning("[Studio] cleaning up thumbnail: " + e.Message); }
            }
        }

        private static string SafeName(string name) { return LiveryNames.Clean(name); }

        /// <summary>
        /// Bounds are computed only when there are rules.
        /// </summary>
        private bool PaintExcluded(Part part, IList<Part> parts) { return exclusions.Count > 0 && PaintExcluded(part, CraftBounds(parts)); }
        // A part is excluded when a rule names it and its normalized position lies within the rule's radius.
        private bool PaintExcluded(Part part, Bounds bounds)
        {
            if (exclusions.Count == 0) return false;
            var position = Normalize(part.transform.position, bounds);
            foreach (var rule in exclusions)
            {
                if (rule.GetValue("part") != part.partInfo.name) continue;
                // The radius is in normalized units, a fraction of the craft's extent on each
                // axis; a missing or invalid radius is 0.02, about 0.4 m on a 20 m axis.
                if (!float.TryParse(rule.GetValue("radius"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var r)) r = 0.02f;
                if ((position - ConfigNode.ParseVector3(rule.GetValue("position"))).sqrMagnitude <= r * r) return true;
            }
            return false;
        }


        public void SavePreset()
        {
            foreach (var _ in SavePresetSteps()) { }
        }

        // Turns the livery into decal pieces attached to a copy of the craft, and hands that craft on.
        public IEnumerable<WorkStep> BuildSteps(Action<ConfigNode> done, bool preview = false)
        {
            // A preview leaves 3D paint, colours and the paint window alone, and skips the colour
            // and status updates.
            if (!preview)
            {
                if (Paint3D.Instance != null) { Paint3D.Instance.Commit(); }
                CommitColours();
                EndPainting();
            }
            var ship = EditorLogic.fetch.ship;
            // All changes go into this saved copy; the live craft is only replaced when the caller
            // loads the result.
            var craft = ship.SaveShip();
            if (!preview) { ApplyColors(craft); }
            foreach (var partNode in craft.GetNodes("PART"))
            {
                if (LiveryMerge.IsNewer(partNode)) { throw new InvalidOperationException("This craft's paint was saved by a newer Livery Studio. Update the mod to see it; it is kept as it is."); }
            }
            var parts = Parts;
            var partNodes = craft.GetNodes("PART");
            var removed = new HashSet<string>();
            // Earlier livery pieces are removed: every PART holding a piece module with a layer;
            // their names let links to them be dropped below. partNodes is a snapshot, so it still
            // lists the removed nodes.
            foreach (var partNode in partNodes)
            {
                foreach (var module in partNode.GetNodes("MODULE"))
                {
                    if (module.GetValue("name") == "ModuleLiveryPiece" && !string.IsNullOrEmpty(module.GetValue("liveryLayer")))
                    {
                        removed.Add(partNode.GetValue("part"));
                        craft.RemoveNode(partNode);
                    }
                }
            }
            LiveryMerge.RemovePaint(craft, removed);
            foreach (var partNode in craft.GetNodes("PART"))
            {
                for (var i = partNode.values.Count - 1; i >= 0; i--)
                {
                    if (partNode.values[i].name == "link" && removed.Contains(partNode.values[i].value)) { partNode.values.Remove(partNode.values[i]); }
                }
            }
            // Names and persistent ids come from one counter, so each piece uses at least two
            // values; a generated name already in use is skipped.
            uint nextId = 3100000000u;
            var usedNames = new HashSet<string>();
            foreach (var partNode in partNodes) { usedNames.Add(partNode.GetValue("part")); }
            var pieces = 0;
            var byName = new Dictionary<string, ConfigNode>();
            foreach (var partNode in partNodes)
            {
                var partName = partNode.GetValue("part");
                if (partName != null) { byName[partName] = partNode; }
            }
            // Each piece's texture goes to the queue with a callback that fills the piece's
            // drawData once packed; Drain and Pending are polled so no more than PackBacklog
            // pieces wait.
            var queue = new PngPack.Queue();
            var bounds = CraftBounds(parts);
            using (var cache = new SurfaceCache(parts))
            {
                for (var index = 0; index < 4; index++)
                {
                    var frame = LiveryFrame.Make(index, parts);
                    var viewName = ViewNames[index].ToLowerInvariant();
                    // Only while the 3D studio exists does it supply a mask cut for this view.
                    var maskCut = Paint3D.Instance != null ? Paint3D.Instance.MaskCut(index, frame) : null;
                    var effective = new List<Layer>();
                    foreach (var layer in stacks[index]) { effective.Add((Layer)Effective(layer, index)); }
                    if (stacks[index].Count > 0)
                    {
                        // Surfaces are read only for views that have layers; each view spends 45
                        // percent of its quarter here.
                        foreach (var fraction in cache.ScanView(frame))
                        { yield return new WorkStep((index + 0.45f * fraction) / 4f, "Reading the " + viewName + " surfaces", true); }
                    }
                    var batches = new List<FitBatch>();
                    var plain = new List<Layer>();
                    var shownAt = new Dictionary<Layer, int>();
                    // First index of each layer in the view, used to build batch keys.
                    for (var i = 0; i < effective.Count; i++) { if (!shownAt.ContainsKey(effective[i])) { shownAt[effective[i]] = i; } }

                    // Groups the parts by the set of candidate layers that paint them; each group is one batch.
                    void AddBatches(List<Layer> candidates, int order, bool detail)
                    {
                        // Parts are grouped by the exact set of layers that paint them, keyed by
                        // those layers' indexes: if layers 0 and 1 both paint the wings but only 0
                        // paints the fuselage, the keys "0,1" and "0" make two batches.
                        var grouped = new Dictionary<string, FitBatch>();
                        var hosts = new Dictionary<Layer, Part>();
                        var names = new Dictionary<Layer, string[]>();
                        foreach (var layer in candidates) { if (!string.IsNullOrEmpty(layer.partNames)) { names[layer] = layer.partNames.Split(';'); } }
                        foreach (var layer in candidates)
                        {
                            if (string.IsNullOrEmpty(layer.hostPart)) { continue; }
                            Part host = null;
                            var nearest = float.MaxValue;
                            foreach (var part in parts)
                            {
                                if (part.partInfo.name != layer.hostPart) { continue; }
                                if (part.craftID == layer.hostId) { host = part; break; }
                                var distance = Vector3.Distance(Normalize(part.transform.position, bounds), layer.hostPosition);
                                if (distance < nearest) { host = part; nearest = distance; }
                            }
                            hosts[layer] = host;
                        }
                        foreach (var part in parts)
                        {
                            if (LiveryMerge.IsLiveryPart(part)) { continue; }
                            if (targetParts.Count > 0 && !targetParts.Contains(part.partInfo.name)) { continue; }
                            if (PaintExcluded(part, bounds)) { continue; }
                            // Matching applies the layer's visibility, opacity, picture, surface,
                            // part list and host; targets and exclusions were checked just above.
                            var matching = candidates.FindAll(item => item.visible && item.opacity > 0f && item.canvas != null
                                && (item.surface == 0 || item.surface == (IsWing(part) ? 2 : 1))
                                && (string.IsNullOrEmpty(item.partNames) || Array.IndexOf(names[item], part.partInfo.name) >= 0)
                                && (string.IsNullOrEmpty(item.hostPart) || hosts[item] == part));
                            if (matching.Count == 0) { continue; }
                            var key = string.Join(",", matching.ConvertAll(item => (shownAt.TryGetValue(item, out var at) ? at : -1).ToString()).ToArray());
                            if (!grouped.TryGetValue(key, out var batch))
                            {
                                batch = new FitBatch { layers = matching, order = order, detail = detail };
                                grouped[key] = batch;
                                batches.Add(batch);
                            }
                            batch.targets.Add(part);
                        }
                    }

                    // Consecutive plain layers share batches; each detail or material layer gets
                    // its own batch. Example: plain A, plain B, detail C, plain D give A and B
                    // order 2, C order 3, D order 4.
                    for (var i = 0; i < effective.Count; i++)
                    {
                        var layer = effective[i];
                        if (!layer.detail && !layer.HasMaterial) { plain.Add(layer); continue; }
                        if (plain.Count > 0)
                        {
                            AddBatches(plain, i, false);
                            plain = new List<Layer>();
                        }
                        AddBatches(new List<Layer> { layer }, i + 1, layer.detail);
                    }
                    if (plain.Count > 0) { AddBatches(plain, effective.Count, false); }

                    var batchNumber = 0;
                    foreach (var batch in batches)
                    {
                        var progress = (index + 0.45f + 0.55f * batchNumber / Math.Max(1, batches.Count)) / 4f;
                        batchNumber++;
                        yield return new WorkStep(progress, "Cutting " + viewName + " paint (" + batchNumber + " of " + batches.Count + ", " + pieces + " so far)", true);
                        var first = batch.layers[0];
                        // Several layers, or one below full opacity, are composited at the largest
                        // picture size with placement baked in, so Split gets identity placement;
                        // a single opaque layer goes with its own placement.
                        var composite = batch.layers.Count > 1 || first.opacity < 1f;
                        // Detail pieces are named after their layer, except crisp object layers,
                        // which stay Base paint.
                        var named = batch.detail && !first.name.StartsWith("3D paint objects crisp", StringComparison.Ordinal);
                        var allPaint = batch.layers.TrueForAll(item => item.name.StartsWith("3D paint", StringComparison.Ordinal));
                        // Only batches of 3D paint alone, with no stack-hide rules, are studio
                        // surfaces.
                        var studioSurface = allPaint && StackedHide.Count == 0;
                        var width = 2;
                        var height = 2;
                        foreach (var layer in batch.layers) { width = Mathf.Max(width, layer.canvas.width); height = Mathf.Max(height, layer.canvas.height); }
                        var picture = composite ? LiveryComposite.Render(batch.layers, width, height) : first.canvas;
                        var timer = System.Diagnostics.Stopwatch.StartNew();
                        var cut = LiverySurface.Split(picture, frame, batch.targets,
                            composite ? 1f : first.scale, composite ? Vector2.zero : first.offset,
                            composite ? 0f : first.rotation, !composite && first.mirror,
                            !composite && !batch.detail && !allPaint, !named && targetParts.Count > 0, named,
                            batch.detail ? 1536 : 0, cache, studioSurface, maskCut,
                            batch.layers.Count != 1 || !first.frontOnly);
                        SplitSeconds += timer.Elapsed.TotalSeconds;
                        if (composite) { UnityEngine.Object.Destroy(picture); }
                        foreach (var piece in cut)
                        {
                            queue.Drain();
                            // Cutting pauses, yielding frames, while the pack queue holds
                            // PackBacklog pieces or more.
                            while (queue.Pending >= PackBacklog)
                            {
                                yield return new WorkStep((index + 0.45f) / 4f, "Packing " + viewName + " paint (" + pieces + " so far)", true);
                                queue.Drain();
                            }
                            string name;
                            do { name = "liverystudio-piece_" + nextId++; } while (usedNames.Contains(name));
                            usedNames.Add(name);
                            var node = new ConfigNode("PART");
                            node.AddValue("part", name);
                            node.AddValue("partName", "Part");
                            node.AddValue("persistentId", nextId++);
                            var parentName = piece.parent.partInfo.name + "_" + piece.parent.craftID;
                            // The parent is found by "name_craftID", matching the part values in
                            // the saved craft; a missing parent throws.
                            byName.TryGetValue(parentName, out var parentNode);
                            if (parentNode == null) { throw new System.IO.InvalidDataException("Surface parent disappeared"); }
                            parentNode.AddValue("link", name);
                            var toParent = Quaternion.Inverse(piece.parent.transform.rotation);
                            // Position and rotation relative to the parent are stored, so the
                            // piece follows the parent when the craft is loaded.
                            var attach = toParent * (piece.position - piece.parent.transform.position);
                            node.AddValue("pos", ConfigNode.WriteVector(piece.position));
                            node.AddValue("rot", ConfigNode.WriteQuaternion(piece.rotation));
                            node.AddValue("attPos", ConfigNode.WriteVector(attach));
                            node.AddValue("attPos0", ConfigNode.WriteVector(attach));
                            node.AddValue("attRot", "0,0,0,1");
                            node.AddValue("attRot0", ConfigNode.WriteQuaternion(toParent * piece.rotation));
                            node.AddValue("mir", "1,1,1");
                            node.AddValue("symMethod", "Mirror");
                            node.AddValue("istg", -1);
                            node.AddValue("dstg", 0);
                            node.AddValue("sidx", -1);
                            node.AddValue("sqor", -1);
                            node.AddValue("sepI", -1);
                            node.AddValue("attm", 1);
                            node.AddValue("srfN", "srfAttach," + parentName + ",section,0|0|0.1,0|0|-1,0|0|0.1");
                            var module = node.AddNode("MODULE");
                            module.AddValue("name", "ModuleLiveryPiece");
                            module.AddValue("isEnabled", true);
                            // Left empty here and filled by the queue callback once the picture is
                            // packed.
                            module.AddValue("drawData", "");
                            queue.Add(piece.texture, data => module.SetValue("drawData", PaintKit.Encode(data), false));
                            module.AddValue("drawWidth", piece.texture.width);
                            module.AddValue("drawHeight", piece.texture.height);
                            module.AddValue("scale", piece.scale);
                            module.AddValue("depth", piece.depth);
                            module.AddValue("opacity", 1);
                            module.AddValue("cutoff", 0);
                            module.AddValue("wear", 0);
                            module.AddValue("projectMultiple", false);
                            // Orders pieces by batch first and view second: order 3 in the Right
                            // view (2) gives 14.
                            module.AddValue("liveryOrder", batch.order * 4 + index);
                            module.AddValue("liveryElement", named ? first.name : "Base paint");
                            // The piece's hide rules: protected parts and the stack rule for this
                            // parent and view, the studio-surface marker when set, then two fixed
                            // rules.
                            module.AddValue("liveryHide", SkipRules(piece.parent, index) + (studioSurface ? ";@studio-surface" : "") + ";@paint-glass;@glass-rules");
                            module.AddValue("liveryFullSkin", targetParts.Count > 0);
                            if (first.HasMaterial)
                            {
                                module.AddValue("matSpec", first.matSpec);
                                module.AddValue("matGloss", first.matGloss);
                                module.AddValue("matMetal", first.matMetal);
                                module.AddValue("matTint", first.matTint.r.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "," + first.matTint.g.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "," + first.matTint.b.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
                            }
                            module.AddValue("liveryLayer", ViewNames[index]);
                            // Pieces name the preset they will be saved under: the loaded name
                            // while the title is unchanged, otherwise the cleaned title.
                            module.AddValue("liveryPreset", title == presetTitle ? presetName : SafeName(title));
                            craft.AddNode(node);
                            UnityEngine.Object.Destroy(piece.texture);
                            pieces++;
                        }
                    }
                }
            }
            // Pieces still packing are drained before the craft is handed on.
            while (queue.Pending > 0)
            {
                yield return new WorkStep(0.99f, "Packing the last pieces", true);
                queue.Drain();
            }
            if (!preview)
            {
                status = "Fitted " + pieces + " paint pieces.";
                Debug.Log("[LiveryPainter] " + status);
            }
            done(craft);
        }

        // Base colours: stored by part, section and position.

        public void CaptureColors()
        {
            // Replaces every stored colour with the current state of all texture-switch sections;
            // positions are normalized inside the current bounds.
            colors.Clear();
            var parts = Parts;
            var bounds = CraftBounds(parts);
            foreach (var part in parts)
            {
                if (LiveryMerge.IsLiveryPart(part)) { continue; }
                for (var i = 0; i < part.Modules.Count; i++)
                {
                    var module = part.Modules[i];
                    if (module.moduleName != "KSPTextureSwitch") continue;
                    var entry = new ConfigNode("BASECOLOR");
                    entry.AddValue("part", part.partInfo.name);
                    entry.AddValue("role", Role(part.partInfo.name));
                    entry.AddValue("position", ConfigNode.WriteVector(Normalize(part.transform.position, bounds)));
                    entry.AddValue("module", i);
                    entry.AddValue("section", Section(module));
                    var saved = new ConfigNode("MODULE");
                    module.Save(saved);
                    entry.AddNode(saved);
                    colors.Add(entry);
                }
            }
            // The capture becomes the baseline, and a pending reload adoption is dropped.
            craftReloaded = false; ResetColourMemory();
            status = "Captured " + colors.Count + " base-colour sections.";
        }

        private static Bounds CraftBounds(IList<Part> parts)
        {
            // Starts as a 1 cm box around the first part and grows over the pivots of all
            // non-livery parts; an empty list would throw, so callers pass Parts, which is never
            // empty.
            var bounds = new Bounds(parts[0].transform.position, Vector3.one * 0.01f);
            foreach (var part in parts) { if (!LiveryMerge.IsLiveryPart(part)) { bounds.Encapsulate(part.transform.position); } }

            return bounds;
        }

        private static Vector3 Normalize(Vector3 pos, Bounds bounds)
        {
            var size = bounds.size;
            // Gives each axis as a 0 to 1 fraction of the bounds; sizes under 1 cm are treated as
            // 1 cm, so a flat axis with size 0 divides by 0.01 instead of zero.
            return new Vector3((pos.x - bounds.min.x) / Mathf.Max(0.01f, size.x), (pos.y - bounds.min.y) / Mathf.Max(0.01f, size.y), (pos.z - bounds.min.z) / Mathf.Max(0.01f, size.z));
        }

        // Binds a layer to a host part by craft id, with its normalized position as the fallback.
        internal void AnchorObjectLayer(LiveryPaintLayer layer, Part host)
        {
            layer.hostPart = host.partInfo.name;
            layer.hostId = host.craftID;
            // The position fallback is stored normalized, so it still finds the host on a moved or
            // resized craft.
            layer.hostPosition = Normalize(host.transform.position, CraftBounds(Parts));
        }

        private static string Role(string name)
        {
            // Checked in order, so a name containing both "wing" and "tank" is a wing; names
            // matching none keep their own name as role and only match entries of that same part.
            var lower = name.ToLowerInvariant();
            if (lower.Contains("wing") || lower.Contains("elevon")) return "wing";
            if (lower.Contains("cockpit")) return "cockpit";
            if (lower.Contains("intake")) return "intake";
            if (lower.Contains("tank") || lower.Contains("fuselage")) return "body";
            return name;
        }

        private static string Section(PartModule module)
        {
            // Read through reflection from a public field named sectionName; modules without it
            // give "".
            var field = module.GetType().GetField("sectionName");
            return field == null ? "" : (string)field.GetValue(module);
        }

        private void ApplyColors(ConfigNode craft)
        {
            var parts = Parts;
            var bounds = CraftBounds(parts);
            var craftParts = craft.GetNodes("PART");
            // The live parts and the saved PART nodes are paired by index, and module index m is
            // used both among the node's MODULE entries and in the live part's modules.
            for (var p = 0; p < parts.Count; p++)
            {
                var part = parts[p];
                var modules = craftParts[p].GetNodes("MODULE");
                for (var m = 0; m < modules.Length; m++)
                {
                    var node = modules[m];
                    if (node.GetValue("name") != "KSPTextureSwitch") continue;
                    var stored = StoredColour(part, m, bounds);
                    if (stored == null) continue;
                    node.SetValue("currentTextureSet", stored.GetValue("currentTextureSet"), true);
                    var data = stored.GetValue("persistentData");
                    // Persistent data is written only when the stored entry has it.
                    if (data != null) node.SetValue("persistentData", data, true);
                }
            }
        }

        private ConfigNode StoredColour(Part part, int i, Bounds bounds)
        {
            var current = new ConfigNode("MODULE");
            part.Modules[i].Save(current);
            var role = Role(part.partInfo.name);
            var section = Section(part.Modules[i]);
            var module = i.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var position = Normalize(part.transform.position, bounds);
            ConfigNode best = null;
            var bestScore = float.MaxValue;
            foreach (var entry in colors)
            {
                // Only entries of the same role compete. The score is the squared distance between
                // normalized positions, plus 2 for another section, 10 for another part, or 4 for
                // the same part with another module index; the lowest wins and ties keep the
                // first.
                if (entry.GetValue("role") != role) continue;
                var saved = entry.GetNode("MODULE");
                if (saved == null) continue;
                var sameSection = entry.GetValue("section") == section;
                var score = (ConfigNode.ParseVector3(entry.GetValue("position")) - position).sqrMagnitude;
                if (!sameSection) score += 2;
                if (entry.GetValue("part") != part.partInfo.name)
                    score += 10;
                else if (entry.GetValue("module") != module)
                    score += 4;
                if (score < bestScore) { bestScore = score; best = saved; }
            }

            if (best == null) return null;
            var texture = best.GetValue("currentTextureSet");
            // A texture set is allowed when it is the one the live module uses or the part's
            // configuration lists it for this section.
            var allowed = texture == current.GetValue("currentTextureSet");
            foreach (var setup in part.partInfo.partConfig.GetNodes("MODULE"))
            {
                if (setup.GetValue("name") != "KSPTextureSwitch" || setup.GetValue("sectionName") != section) continue;
                foreach (var value in setup.GetValues("textureSet")) if (value == texture) allowed = true;
            }

            // The donor may have picked a set this target's section never declared. Take any
            // recolourable set the target really has in this section instead.
            if (!allowed)
            {
                var databaseSets = GameDatabase.Instance.GetConfigNodes("KSP_TEXTURE_SET");
                foreach (var setup in part.partInfo.partConfig.GetNodes("MODULE"))
                {
                    if (setup.GetValue("name") != "KSPTextureSwitch" || setup.GetValue("sectionName") != section) continue;
                    foreach (var value in setup.GetValues("textureSet"))
                    {
                        foreach (var set in databaseSets)
                        {
                            if (set.GetValue("name") == value && string.Equals(
                                set.GetValue("recolorable"), "true", StringComparison.OrdinalIgnoreCase))
                            {
                                // Otherwise any recolourable set this section lists replaces it;
                                // when several qualify, the last one found wins.
                                texture = value;
                                allowed = true;
                            }
                        }
                    }
                }
            }

            if (!allowed) return null;
            // The copy keeps the donor's persistent data with the chosen set.
            var copy = best.CreateCopy();
            copy.SetValue("currentTextureSet", texture, true);
            return copy;
        }

        public void LoadCraftPreset()
        {
            foreach (var part in Parts)
            {
                var master = part.GetComponent<ModuleLiveryMaster>();
                // Loads the first linked livery found and rescans the selected view.
                if (master != null && !string.IsNullOrEmpty(master.PresetName)) { LoadPreset(System.IO.Path.Combine(DirectoryPath, SafeName(master.PresetName) + ".cfg")); Scan(view); return; }
            }
            throw new InvalidOperationException("This craft has no linked preset. Choose a saved preset below.");
        }

        private sealed class ColourSection
        {
            public Part Part;
            public int Module;
            public string Key;
            public string Set;
            public string Data;
            public ConfigNode Values;
        }

        /// <summary>
        /// Per-layer data read once for the paint check: the resolved layer, its pixels and size,
        /// the parts it may paint, and the cosine and sine of its rotation.
        /// </summary>
        private sealed class CheckLayer
        {
            public LiveryPaintLayer Layer;
            public Color32[] Pixels;
            public int W;
            public int H;
            public HashSet<Part> Allowed;
            public float Cos;
            public float Sin;
        }

        /// <summary>
        /// The only layer type stored in the stacks; PutBack and RestoreFlatLayers cast back to it,
        /// so they must only get layers that came from this class.
        /// </summary>
        private sealed class Layer : LiveryPaintLayer { }

        /// <summary>
        /// One cut job: layers composited together, the parts they paint, and the order written to
        /// every piece.
        /// </summary>
        private sealed class FitBatch
        {
            public List<Layer> layers;
            public int order;
            public bool detail;
            public List<Part> targets = new();
        }

        /// <summary>
        /// Prompts the studio confirmed, bound to the craft they were shown for.
        /// </summary>
        private sealed class ApplyApproval
        {
            public ShipConstruct Craft;
            public bool MisorientedPaint;
            public string MissingPreset;
            public string PresetToReuse;
            public byte[] Thumbnail;
        }

        /// <summary>
        /// Layers, objects, sheets, symmetry, protected parts and title, taken by TakeState and put
        /// back by RestoreState.
        /// </summary>
        public sealed class State
        {
            internal ConfigNode Symmetry;
            internal List<LiveryPaintLayer>[] Stacks;
            internal List<LiveryObjectRecord> Objects;
            internal List<LiveryPaintSheetRecord> Sheets;
            internal List<string> Protected;
            internal string Title;
        }
    }
}

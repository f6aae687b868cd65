/*
 * Keeps livery paint pieces on a part module: it reads them from the craft's config node and
 * writes them back, builds projected meshes for them over several frames, and draws them for each
 * camera. OnLoad fills the piece list. OnStart hooks camera and game events and schedules a first
 * rebuild, which LateUpdate starts once its delay has passed and then advances within a per-frame
 * time budget. Editor edits move pieces to the root part's module through a save and a load, while
 * in flight pieces whose part now sits on another loaded vessel go to that vessel's root module.
 * Pieces left by a destroyed module go to a Remains object that keeps drawing them. Pictures are
 * shared through a static reference-counted texture table, and a static set of modules with
 * rebuilds running feeds the progress properties.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace LiveryStudio
{
    // Paint travels with the part it is on: the craft file carries the
    // pictures and the paint instructions in PIECE nodes on the module.
    //
    // OnLoad only reads them. The geometry is built later, from LateUpdate,
    // once OnStart has given the part a moment to settle.
    public class ModuleLiveryMaster : PartModule
    {
        /// <summary>
        /// The studio's apply of an unchanged livery already on file: the painter's own apply is
        /// asked for, bound to this craft and to the prompts the studio put before it, and reuses the
        /// saved preset instead of saving it again. A linked livery that is missing was confirmed in
        /// the studio before this is reached, so it goes along as confirmed.
        /// </summary>
        internal static void ApplyDocumented(ShipConstruct craft, string presetToReuse, byte[] thumbnail, bool misorientedPaint)
        {
            LiveryPainter painter = LiveryPainter.Instance;
            if (painter == null) throw new InvalidOperationException("Open the Livery Painter first");
            painter.RequestStudioApply(craft, painter.MissingLivery, misorientedPaint, presetToReuse, thumbnail);
        }

        /// <summary>
        /// Live pieces, each with its saved settings and, once built, its host object, meshes and
        /// materials; a piece's geometry belongs to it and is freed through ClearGeometry or
        /// Dispose.
        /// </summary>
        private readonly List<Piece> pieces = new List<Piece>();

        // Pieces that could not be read, kept as they are for the next save.
        private readonly List<ConfigNode> broken = new List<ConfigNode>();

        /// <summary>
        /// LateUpdate starts a rebuild only once this is set and rebuildAt has passed, and clears
        /// it before starting, so an edit made during a build queues another one.
        /// </summary>
        private bool dirty = true;
        /// <summary>
        /// Whether Render and the game event handlers are registered; Hook checks it so they are
        /// never added twice or removed when absent.
        /// </summary>
        private bool hooked;
        /// <summary>
        /// Set by OnStart, or by whichever module hands pieces over; LateUpdate does nothing before
        /// it is set.
        /// </summary>
        private bool started;
        /// <summary>
        /// Real time, from realtimeSinceStartup, before which a pending rebuild waits.
        /// </summary>
        private float rebuildAt;

        // The rebuild carries its locals across frames, so it is an iterator:
        // LateUpdate spends at most 40 ms of each frame on it.
        private System.Collections.Generic.IEnumerator<bool> job;
        /// <summary>
        /// When the current rebuild began, for BuildSeconds.
        /// </summary>
        private float jobStarted;
        /// <summary>
        /// Pieces the current rebuild has grouped so far; BuildProgress divides it by the piece
        /// count.
        /// </summary>
        private int jobDone;
        /// <summary>
        /// Every module with a rebuild still running; the set is static so the progress properties
        /// can sum over all modules.
        /// </summary>
        private static readonly HashSet<ModuleLiveryMaster> building = new HashSet<ModuleLiveryMaster>();

        // Paint saved in a newer format, written by OnLoad and kept as it is.
        private ConfigNode unknown;

        // Set while the scene is being left: paint is then sent nowhere.
        internal static bool Leaving;
        /// <summary>
        /// Reused by ShapeOf for vertex reads so no list is allocated per mesh; its contents are
        /// only meaningful during one call.
        /// </summary>
        private static readonly List<Vector3> shapeVertices = new List<Vector3>();

        /// <summary>
        /// Real time of the next Rehome check in flight; zero forces a check on the next
        /// LateUpdate.
        /// </summary>
        private float rehomeAt;

        /// <summary>
        /// Passed to OwnPaint.Bake with every bake.
        /// </summary>
        private const float SteepLimit = 0.25f;
        /// <summary>
        /// Camera kind codes cached by CameraKind; zero stands for any other camera.
        /// </summary>
        private const int EffectsCamera = 1;
        private const int RadarNamed = 2;

        public int PieceCount
        {
            get { return pieces.Count; }
        }

        /// <summary>
        /// True while the module holds a node it cannot read; such a module never builds, rehomes
        /// or drops its paint.
        /// </summary>
        public bool Unsupported
        {
            get { return unknown != null; }
        }

        // Whether the module still carries any paint, readable or not: a
        // module that holds none removes itself.
        public bool Holds
        {
            get { return pieces.Count > 0 || broken.Count > 0 || unknown != null; }
        }

        /// <summary>
        /// True on parts whose definition is named liverystudio-paint: OnStart hides their own
        /// model and Drop never removes their module.
        /// </summary>
        private bool Legacy
        {
            get { return part.partInfo != null && part.partInfo.name == "liverystudio-paint"; }
        }

        /// <summary>
        /// The preset of the first piece in list order that names one, or an empty string when none
        /// does.
        /// </summary>
        public string PresetName
        {
            get
            {
                foreach (Piece paint in pieces)
                {
                    if (!string.IsNullOrEmpty(paint.preset))
                    {
                        return paint.preset;
                    }
                }

                return "";
            }
        }

        /// <summary>
        /// Replaces everything the module held: the running rebuild is dropped, and existing
        /// geometry and picture references are released before the lists are cleared, so a second
        /// load neither leaks nor draws stale paint.
        /// </summary>
        public override void OnLoad(ConfigNode node)
        {
            job = null;
            building.Remove(this);
            Teardown();
            pieces.Clear();
            broken.Clear();
            unknown = null;

            // A node in a format PaintFormat cannot read is copied whole and no pieces are read
            // from it; OnSave writes that copy back unchanged.
            if (!PaintFormat.Reads(node))
            {
                unknown = node.CreateCopy();
                dirty = false;
                Debug.LogWarning("[LiveryMaster] This craft's paint was saved by a newer Livery Studio. Update the mod to see it; it is kept as it is.");
                ScreenMessages.PostScreenMessage(
                    "This craft's paint was saved by a newer Livery Studio. Update the mod to see it; it is kept as it is.",
                    8f,
                    ScreenMessageStyle.UPPER_LEFT);
                return;
            }

            // Each PIECE is read on its own: any exception from ReadPiece keeps a copy of that
            // node in broken, so one bad piece neither stops the others nor is lost at the next
            // save.
            foreach (ConfigNode child in node.GetNodes("PIECE"))
            {
                try
                {
                    pieces.Add(ReadPiece(child));
                }
                catch (Exception e)
                {
                    broken.Add(child.CreateCopy());
                    Debug.LogWarning("[LiveryMaster] kept an unreadable paint piece as it is: " + e.Message);
                }
            }

            dirty = true;
        }

        /// <summary>
        /// Missing or unparseable values fall back to the same defaults the Piece fields carry, so
        /// a node written with fewer keys still reads; parentPid stays 0 when absent, which
        /// FindParent and SendHome treat as no persistent id.
        /// </summary>
        private static Piece ReadPiece(ConfigNode n)
        {
            Piece paint = new Piece();
            paint.parentId = n.GetValue("parent") ?? "";
            uint.TryParse(n.GetValue("parentPid"), out paint.parentPid);
            paint.data = n.GetValue("data") ?? "";
            if (n.HasValue("pos"))
            {
                paint.pos = ConfigNode.ParseVector3(n.GetValue("pos"));
            }

            if (n.HasValue("rot"))
            {
                paint.rot = ConfigNode.ParseQuaternion(n.GetValue("rot"));
            }

            // Numbers are read with the invariant culture, so a decimal point reads the same on
            // every system locale; a missing gloss, for example, gives 0.5.
            paint.spec = Float(n, "spec", -1f);
            paint.gloss = Float(n, "gloss", 0.5f);
            paint.metal = Float(n, "metal", 0f);
            // The tint is kept as raw text and parsed by PaintKit.ParseTint only when a material
            // is made.
            paint.tint = n.GetValue("tint") ?? "1,1,1";
            paint.scale = Float(n, "scale", 1f);
            paint.depth = Float(n, "depth", 0.1f);
            paint.opacity = Float(n, "opacity", 1f);
            paint.cutoff = Float(n, "cutoff", 0f);
            paint.wear = Float(n, "wear", 0f);
            paint.layer = n.GetValue("layer") ?? "";
            paint.preset = n.GetValue("preset") ?? "";
            paint.element = n.GetValue("element") ?? "";
            paint.hide = n.GetValue("hide") ?? "";
            // Only text that parses as true turns full skin on; missing or malformed text gives
            // false.
            paint.fullSkin = bool.TryParse(n.GetValue("fullSkin"), out bool full) && full;
            // TryParse leaves 0 when the text is malformed, while a missing key is set to -1 just
            // below, so an absent order reads as -1 and an order of "x" reads as 0.
            int.TryParse(n.GetValue("order"), NumberStyles.Integer, CultureInfo.InvariantCulture, out paint.order);
            if (!n.HasValue("order"))
            {
                paint.order = -1;
            }
            return paint;
        }

        /// <summary>
        /// A module holding an unreadable node writes only that node back, whatever else it holds.
        /// </summary>
        public override void OnSave(ConfigNode node)
        {
            if (unknown != null)
            {
                PaintFormat.Keep(unknown, node);
                return;
            }

            // In flight, pieces whose part now belongs to another vessel are sent away first so
            // they are not also saved here; the rest take their part's current persistent id and
            // its name_craftID key, the same key FindParent and SendHome match against.
            if (HighLogic.LoadedSceneIsFlight && !Leaving)
            {
                Rehome();
                foreach (Piece paint in pieces)
                {
                    if (paint.parentPart != null && paint.parentPart.partInfo != null)
                    {
                        paint.parentPid = paint.parentPart.persistentId;
                        paint.parentId = paint.parentPart.partInfo.name + "_" + paint.parentPart.craftID;
                    }
                }
            }

            // With no pieces the node gets nothing, not even the format marker.
            if (pieces.Count == 0 && broken.Count == 0)
            {
                return;
            }

            // The marker is set rather than added, so it appears once even when OnSave runs twice
            // into one node, as it does in MoveToRoot.
            node.SetValue("paintFormat", "1", true);
            foreach (Piece p in pieces)
            {
                ConfigNode n = node.AddNode("PIECE");
                n.AddValue("parent", p.parentId);
                n.AddValue("parentPid", p.parentPid);
                n.AddValue("pos", ConfigNode.WriteVector(p.pos));
                n.AddValue("rot", ConfigNode.WriteQuaternion(p.rot));
                n.AddValue("scale", p.scale);
                n.AddValue("depth", p.depth);
                n.AddValue("opacity", p.opacity);
                n.AddValue("cutoff", p.cutoff);
                n.AddValue("wear", p.wear);
                n.AddValue("order", p.order);
                n.AddValue("layer", p.layer);
                n.AddValue("preset", p.preset);
                n.AddValue("element", p.element);
                n.AddValue("hide", p.hide);
                n.AddValue("fullSkin", p.fullSkin);
                n.AddValue("spec", p.spec);
                n.AddValue("gloss", p.gloss);
                n.AddValue("metal", p.metal);
                n.AddValue("tint", p.tint);
                n.AddValue("data", p.data);
            }

            // Unreadable pieces are written back exactly as they were read.
            foreach (ConfigNode n in broken)
            {
                node.AddNode(n.CreateCopy());
            }
        }

        /// <summary>
        /// Returns the fallback both when the key is absent and when its text is not a number.
        /// </summary>
        private static float Float(ConfigNode n, string key, float fallback)
        {
            return float.TryParse(n.GetValue(key), NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : fallback;
        }

        /// <summary>
        /// Marks the module started; only when it holds paint does it register its handlers and
        /// schedule the first rebuild, 0.3 s later in the editor and 1.5 s later in flight.
        /// </summary>
        public override void OnStart(StartState state)
        {
            // A liverystudio-paint part shows nothing of its own and collides with nothing.
            if (Legacy)
            {
                foreach (Renderer r in part.FindModelComponents<Renderer>())
                {
                    r.enabled = false;
                }
                foreach (Collider c in part.FindModelComponents<Collider>())
                {
                    c.enabled = false;
                }
            }

            started = true;
            if (!Holds)
            {
                return;
            }

            Hook(true);
            dirty = true;
            rebuildAt = Time.realtimeSinceStartup + (HighLogic.LoadedSceneIsEditor ? 0.3f : 1.5f);
        }

        /// <summary>
        /// Registers or removes Render on the static Camera.onPreCull together with the three game
        /// event handlers; a module left hooked would keep receiving them after it is gone, so
        /// OnDestroy and Drop unhook.
        /// </summary>
        private void Hook(bool on)
        {
            if (on == hooked)
            {
                return;
            }

            hooked = on;
            if (on)
            {
                Camera.onPreCull += Render;
                GameEvents.onEditorShipModified.Add(OnShipModified);
                GameEvents.onVesselWasModified.Add(OnVesselModified);
                GameEvents.onEditorPartEvent.Add(OnPartEvent);
            }
            else
            {
                Camera.onPreCull -= Render;
                GameEvents.onEditorShipModified.Remove(OnShipModified);
                GameEvents.onVesselWasModified.Remove(OnVesselModified);
                GameEvents.onEditorPartEvent.Remove(OnPartEvent);
            }
        }

        /// <summary>
        /// Every editor edit schedules a rebuild 0.4 s later, pushing the wait back while edits
        /// keep coming, and then checks whether the root has changed.
        /// </summary>
        private void OnShipModified(ShipConstruct ship)
        {
            dirty = true;
            rebuildAt = Time.realtimeSinceStartup + 0.4f;
            MoveToRoot(ship);
        }

        private void OnPartEvent(ConstructionEventType type, Part p)
        {
            // Picking a part up fires no ship edit event, so the paint is
            // moved to the root here too.
            if (type == ConstructionEventType.PartPickedUp && EditorLogic.fetch != null)
            {
                MoveToRoot(EditorLogic.fetch.ship);
            }
        }

        // In the editor the paint lives on the root part: when the root
        // changes, the pieces held here move to the new root's module.
        private void MoveToRoot(ShipConstruct ship)
        {
            Part root = EditorLogic.RootPart;
            // Nothing moves outside the editor, from a liverystudio-paint part, from an unreadable
            // node, from an empty module, onto this module's own part, or for a part that is no
            // longer in the ship.
            if (!HighLogic.LoadedSceneIsEditor || Legacy || unknown != null || !Holds || root == null ||
                root == part || root.Modules == null || ship == null || !ship.parts.Contains(part))
            {
                return;
            }

            // The root gets a module when it has none; a root that already holds an unreadable
            // node keeps it and receives nothing.
            ModuleLiveryMaster master = root.Modules.GetModule<ModuleLiveryMaster>() ??
                                        root.AddModule(nameof(ModuleLiveryMaster), true) as ModuleLiveryMaster;
            if (master == null || master == this || master.unknown != null)
            {
                return;
            }

            // The pieces go through a save and a load, so the new root holds
            // exactly what would have been written out.
            ConfigNode node = new ConfigNode("MODULE");
            // The root's own pieces are written first and this module's are appended, so after the
            // load the root holds both sets, in that order.
            master.OnSave(node);
            OnSave(node);
            master.OnLoad(node);

            // The root's module may have just been added and never started, so it is started and
            // hooked here, with its rebuild 0.3 s away.
            master.started = true;
            master.Hook(true);
            master.rebuildAt = Time.realtimeSinceStartup + 0.3f;
            // This module is now empty: its handlers are removed and its geometry released, and
            // its next LateUpdate drops it.
            Hook(false);

            job = null;
            building.Remove(this);
            Teardown();
            pieces.Clear();
            broken.Clear();

            Debug.Log("[LiveryMaster] moved " + master.pieces.Count + " paint pieces to the new root " + root.partInfo.name);
        }

        /// <summary>
        /// Any vessel change makes every module check for rehoming on its next LateUpdate; only a
        /// change to this part's own vessel also schedules a rebuild 0.5 s later.
        /// </summary>
        private void OnVesselModified(Vessel v)
        {
            rehomeAt = 0f;
            if (part != null && v == part.vessel)
            {
                dirty = true;
                rebuildAt = Time.realtimeSinceStartup + 0.5f;
            }
        }

        // Paint whose part now sits on another loaded vessel moves to that
        // vessel's root; checked once a second in flight.
        private void Rehome()
        {
            // The next check is scheduled before anything else, so even an early return waits a
            // full second.
            rehomeAt = Time.realtimeSinceStartup + 1f;
            if (unknown != null || pieces.Count == 0)
            {
                return;
            }

            DropDestroyed();

            // Pieces handed on are removed here without being disposed, because the receiving
            // module now owns their geometry and picture references.
            HashSet<Piece> sent = SendHome(pieces, part);
            if (sent != null)
            {
                pieces.RemoveAll(sent.Contains);
            }
        }

        // Paint whose part was destroyed goes with it.
        private void DropDestroyed()
        {
            // Walks backwards so RemoveAt skips nothing. The cast to object separates a piece
            // never bound to a part, whose reference is truly null and which FindParent may still
            // resolve, from one whose part was destroyed, which only compares equal to null
            // through Unity's overloaded operator.
            for (int i = pieces.Count - 1; i >= 0; i--)
            {
                Piece p = pieces[i];
                if ((object)p.parentPart == null)
                {
                    continue;
                }
                if (p.parentPart == null)
                {
                    Dispose(p);
                    pieces.RemoveAt(i);
                }
            }
        }

        // Hands each piece to the root module of the loaded vessel its part
        // is on now; returns the pieces that went, or null when none did.
        private static HashSet<Piece> SendHome(List<Piece> from, Part holder)
        {
            // Both collections are made only when needed, so the common case of nothing to send
            // allocates nothing and returns null.
            Dictionary<Part, List<Piece>> byVessel = null;
            HashSet<string> idsVerified = null;

            foreach (Piece p in from)
            {
                // A live parent is used as it is; a piece whose parent is unset or destroyed is
                // looked up by its saved ids below.
                Part parent = p.parentPart;
                if (parent == null && p.parentPid != 0)
                {
                    // The ids of the holder's vessel are gathered once per call, in both the
                    // persistent id form and the name_craftID form; with no holder, as from
                    // Remains, the set stays empty.
                    if (idsVerified == null)
                    {
                        idsVerified = new HashSet<string>();
                        if (holder != null && holder.vessel != null)
                        {
                            foreach (Part hp in holder.vessel.parts)
                            {
                                if (hp != null && hp.partInfo != null)
                                {
                                    idsVerified.Add(hp.persistentId.ToString());
                                    idsVerified.Add(hp.partInfo.name + "_" + hp.craftID);
                                }
                            }
                        }
                    }

                    // Paint pointing at a part of the holder's own vessel
                    // stays where it is.
                    if (idsVerified.Contains(p.parentPid.ToString()) || idsVerified.Contains(p.parentId))
                    {
                        continue;
                    }

                    // The loaded part found by persistent id must also carry the saved
                    // name_craftID, so a different part with the same persistent id does not take
                    // the paint.
                    if (!FlightGlobals.FindLoadedPart(p.parentPid, out parent) || parent == null ||
                        parent.partInfo == null || parent.partInfo.name + "_" + parent.craftID != p.parentId)
                    {
                        continue;
                    }
                }

                // Paint on an unloaded vessel stays with its holder for now.
                if (parent == null || parent.vessel == null || !parent.vessel.loaded)
                {
                    continue;
                }

                Part root = parent.vessel.rootPart;
                // Paint whose vessel root is the holder itself stays where it is, and a dead root
                // receives nothing.
                if (root == null || root == holder || root.Modules == null || root.State == PartStates.DEAD)
                {
                    continue;
                }

                List<Piece> list;
                if (byVessel == null)
                {
                    byVessel = new Dictionary<Part, List<Piece>>();
                }
                if (!byVessel.TryGetValue(root, out list))
                {
                    byVessel[root] = list = new List<Piece>();
                }
                list.Add(p);
            }

            if (byVessel == null)
            {
                return null;
            }

            HashSet<Piece> sent = new HashSet<Piece>();
            foreach (KeyValuePair<Part, List<Piece>> kv in byVessel)
            {
                // Each receiving root gets a module when it has none; a module holding an
                // unreadable node is skipped, and its pieces stay with the caller.
                ModuleLiveryMaster master = kv.Key.Modules.GetModule<ModuleLiveryMaster>() ??
                                            kv.Key.AddModule(nameof(ModuleLiveryMaster), true) as ModuleLiveryMaster;
                if (master == null || master.unknown != null)
                {
                    continue;
                }

                // The pieces move with their geometry as built; the receiver is marked dirty and
                // started, and its RebuildOwn keeps pieces whose part and shape still match rather
                // than building them again.
                master.pieces.AddRange(kv.Value);
                foreach (Piece p in kv.Value)
                {
                    sent.Add(p);
                }
                master.started = true;
                master.enabled = true;
                master.Hook(true);
                master.dirty = true;
                master.rebuildAt = Time.realtimeSinceStartup + 0.5f;
                Debug.Log("[LiveryMaster] " + kv.Value.Count + " paint pieces now belong to " + kv.Key.vessel.vesselName +
                          " (root " + (kv.Key.partInfo == null ? "?" : kv.Key.partInfo.name) + ")");
            }

            return sent;
        }

        /// <summary>
        /// Unhooks and drops any running rebuild first. In flight, pieces are first offered to the
        /// vessels their parts are on, and Remains then takes those still drawing; Teardown runs
        /// last so it disposes only what neither took.
        /// </summary>
        private void OnDestroy()
        {
            Hook(false);
            job = null;
            building.Remove(this);
            if (HighLogic.LoadedSceneIsFlight && !Leaving)
            {
                try
                {
                    HashSet<Piece> sent = unknown == null && pieces.Count > 0 ? SendHome(pieces, part) : null;
                    if (sent != null)
                    {
                        pieces.RemoveAll(sent.Contains);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError("[LiveryMaster] " + e);
                }
                Remains.Keep(pieces);
            }
            Teardown();
        }

        /// <summary>
        /// Drives the module each frame: drop it when empty, rehome once a second in flight, start
        /// a rebuild when due, then advance that rebuild.
        /// </summary>
        private void LateUpdate()
        {
            // A module holding an unreadable node never builds or drops itself, and nothing runs
            // before OnStart.
            if (unknown != null || !started)
            {
                return;
            }

            if (!Holds && job == null)
            {
                Drop();
                return;
            }

            // A module that gained pieces through SendHome or MoveToRoot may not have been hooked
            // yet.
            if (!hooked)
            {
                Hook(true);
            }

            if (HighLogic.LoadedSceneIsFlight && !Leaving && Time.realtimeSinceStartup >= rehomeAt)
            {
                Rehome();
                if (!Holds && job == null)
                {
                    Drop();
                    return;
                }
            }

            // A new rebuild replaces any one still running and starts over from the first piece.
            if (dirty && Time.realtimeSinceStartup >= rebuildAt)
            {
                dirty = false;
                job = Rebuild();
                jobStarted = Time.realtimeSinceStartup;
                jobDone = 0;
                building.Add(this);
            }

            if (job == null)
            {
                return;
            }

            // Steps the iterator until 40 ms of this frame are spent. Each step builds one part's
            // pieces and the clock is only checked between steps, so a long step can run past the
            // budget once before the next frame starts afresh.
            Stopwatch timer = Stopwatch.StartNew();
            try
            {
                while (timer.ElapsedMilliseconds < 40)
                {
                    if (!job.MoveNext())
                    {
                        job = null;
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                // An exception ends this rebuild; pieces keep whatever geometry had been built,
                // and the next edit sets dirty again.
                Debug.LogError("[LiveryMaster] " + e);
                job = null;
            }
            if (job == null)
            {
                building.Remove(this);
            }
        }

        /// <summary>
        /// Lets other code remove a module that holds nothing, the same way LateUpdate does, but
        /// never while a rebuild runs.
        /// </summary>
        internal void DropIfEmpty()
        {
            if (!Holds && job == null)
            {
                Drop();
            }
        }

        /// <summary>
        /// Removes the module from the part's module list as well as destroying the component, so
        /// the list holds no destroyed module; a liverystudio-paint part keeps its module.
        /// </summary>
        private void Drop()
        {
            if (part == null || Legacy || part.Modules == null)
            {
                return;
            }
            Hook(false);
            part.Modules.Remove(this);
            Destroy(this);
        }

        /// <summary>
        /// The parts that pieces are resolved against: the whole ship in the editor, the part's
        /// vessel in flight, or an empty list when the part has no vessel.
        /// </summary>
        private IList<Part> AllParts()
        {
            if (HighLogic.LoadedSceneIsEditor && EditorLogic.fetch != null && EditorLogic.fetch.ship != null)
            {
                return EditorLogic.fetch.ship.parts;
            }

            return part.vessel != null ? part.vessel.parts : (IList<Part>)new List<Part>();
        }

        /// <summary>
        /// Frees what a build made: the piece's meshes and draw targets, unbatched bakes, a batch
        /// material it leads, and its host object. The piece's own material, body and texture stay
        /// for the next BuildOwn, and parentPart and shape are cleared so the next rebuild looks
        /// the part up again.
        /// </summary>
        private static void ClearGeometry(Piece p)
        {
            foreach (Mesh m in p.meshes)
            {
                if (m != null)
                {
                    UnityEngine.Object.Destroy(m);
                }
            }
            p.meshes.Clear();
            p.targets.Clear();

            foreach (Baked b in p.baked)
            {
                if (b.mesh != null)
                {
                    UnityEngine.Object.Destroy(b.mesh);
                }
            }
            p.baked.Clear();
            p.leader = null;

            // Only a batch material is destroyed here; a per-piece material is made once in
            // BuildOwn and reused across rebuilds.
            if (p.batchMaterial)
            {
                if (p.material != null)
                {
                    UnityEngine.Object.Destroy(p.material);
                }
                p.material = null;
                p.batchMaterial = false;
            }

            if (p.root != null)
            {
                UnityEngine.Object.Destroy(p.root);
            }
            p.root = null;
            p.parentPart = null;
            p.shape = null;
        }

        /// <summary>
        /// Frees everything a piece holds, including its own materials and its reference to the
        /// shared picture; if the piece is built again, it acquires a fresh reference.
        /// </summary>
        private static void Dispose(Piece p)
        {
            ClearGeometry(p);
            if (p.material != null)
            {
                UnityEngine.Object.Destroy(p.material);
            }
            p.material = null;
            if (p.body != null)
            {
                UnityEngine.Object.Destroy(p.body);
            }
            p.body = null;
            // The cast to object releases the picture reference even when the texture itself was
            // already destroyed, so the user count still drops.
            if ((object)p.texture != null)
            {
                Release(p.data);
            }
            p.texture = null;
            p.picture = null;
        }

        /// <summary>
        /// Shared textures keyed by the encoded picture data, compared ordinally.
        /// </summary>
        private static readonly Dictionary<string, Picture> pictures = new Dictionary<string, Picture>(StringComparer.Ordinal);

        // One texture per picture, shared and counted by every piece that shows it.
        private static Picture Acquire(string data)
        {
            // Data seen for the first time, or data whose texture was destroyed, is decoded again;
            // a new Picture is stored only once its texture has loaded, so a failed load leaves no
            // entry and returns null.
            if (!pictures.TryGetValue(data, out Picture picture))
            {
                picture = new Picture();
            }

            if (picture.texture == null)
            {
                Texture2D t = PaintKit.NewCanvas(2, 2);
                if (!PaintKit.LoadPng(t, PaintKit.Decode(data), !OwnPaint.Active))
                {
                    UnityEngine.Object.Destroy(t);
                    return null;
                }
                if (OwnPaint.Active)
                {
                    // Read once per picture: pieces with soft edges are not batched.
                    picture.soft = OwnPaint.SoftAlpha(t);
                    // Apply with makeNoLongerReadable set frees the CPU copy of the pixels, which
                    // is why SoftAlpha must read them first.
                    t.Apply(false, true);
                }
                t.wrapMode = TextureWrapMode.Clamp;
                t.filterMode = FilterMode.Bilinear;
                picture.texture = t;
                pictures[data] = picture;
            }

            // Every successful acquire counts one user, matched by one Release in Dispose.
            picture.users++;
            return picture;
        }

        private static void Release(string data)
        {
            // Data never acquired is ignored. The texture is destroyed and the entry removed only
            // on the last release: two pieces sharing a picture leave it alive after the first
            // release and free it after the second.
            if (!pictures.TryGetValue(data, out Picture picture) || --picture.users > 0)
            {
                return;
            }

            if (picture.texture != null)
            {
                UnityEngine.Object.Destroy(picture.texture);
            }
            pictures.Remove(data);
        }

        // Rebuilds still spread over frames, across every module, so the
        // progress of the wait can be shown.
        public static bool Building
        {
            get
            {
                // Destroyed modules compare equal to null through Unity's operator and are pruned
                // here.
                building.RemoveWhere(m => m == null);
                return building.Count > 0;
            }
        }

        public static float BuildProgress
        {
            get
            {
                // The ratio of pieces grouped to pieces held across all building modules, or 1
                // when none is building; 3 of 4 on one module and 0 of 6 on another give 3 / 10 =
                // 0.3.
                float done = 0;
                float total = 0;
                foreach (ModuleLiveryMaster m in building)
                {
                    if (m != null)
                    {
                        done += m.jobDone;
                        total += m.pieces.Count;
                    }
                }
                return total > 0 ? done / total : 1f;
            }
        }

        public static float BuildSeconds
        {
            get
            {
                // The age of the oldest rebuild still running, in real seconds.
                float longest = 0;
                foreach (ModuleLiveryMaster m in building)
                {
                    if (m != null)
                    {
                        longest = Mathf.Max(longest, Time.realtimeSinceStartup - m.jobStarted);
                    }
                }
                return longest;
            }
        }

        /// <summary>
        /// Disposes every piece's geometry and picture reference but leaves the list itself as it
        /// is; callers clear it.
        /// </summary>
        private void Teardown()
        {
            foreach (Piece p in pieces)
            {
                Dispose(p);
            }
        }

        /// <summary>
        /// Yields the part's mesh renderers that are active, have a shared material and pass
        /// OwnPaint.Eligible; a renderer found twice is listed once.
        /// </summary>
        private static IEnumerable<MeshRenderer> PaintableRenderers(Part parent)
        {
            // Meshes under a jettison transform that has not been jettisoned
            // count as well.
            List<MeshRenderer> found = new List<MeshRenderer>(parent.FindModelComponents<MeshRenderer>());
            foreach (ModuleJettison j in parent.FindModulesImplementing<ModuleJettison>())
            {
                if (j.isJettisoned || j.jettisonTransform == null)
                {
                    continue;
                }
                foreach (MeshRenderer r in j.jettisonTransform.GetComponentsInChildren<MeshRenderer>())
                {
                    if (!found.Contains(r))
                    {
                        found.Add(r);
                    }
                }
            }
            foreach (MeshRenderer r in found)
            {
                if (r.gameObject.activeInHierarchy && r.sharedMaterial != null && OwnPaint.Eligible(r))
                {
                    yield return r;
                }
            }
        }

        // A fingerprint of a part's paintable meshes: paint built against a
        // different one is rebuilt.
        private static Shape ShapeOf(Part parent, List<MeshRenderer> renderers)
        {
            Shape shape = new Shape();
            bool editor = HighLogic.LoadedSceneIsEditor;
            foreach (MeshRenderer r in renderers)
            {
                MeshFilter f = r.GetComponent<MeshFilter>();
                Mesh source = f == null ? null : PaintKit.SourceMesh(parent, r.transform, f.sharedMesh);
                if (source == null)
                {
                    continue;
                }

                // Instance ids and vertex counts everywhere; transforms, bounds
                // and a vertex checksum only in the editor.
                shape.ids.Add(r.GetInstanceID());
                shape.ids.Add(source.GetInstanceID());
                shape.ids.Add(source.vertexCount);

                if (!editor)
                {
                    continue;
                }

                // The part-relative matrix is read down its first four columns of three rows each:
                // n = 0..2 give column 0, and n = 9..11 give the translation.
                Matrix4x4 local = parent.transform.worldToLocalMatrix * r.transform.localToWorldMatrix;
                for (int n = 0; n < 12; n++)
                {
                    shape.values.Add(local[n % 3, n / 3]);
                }
                Bounds b = source.bounds;
                shape.values.Add(b.center.x);
                shape.values.Add(b.center.y);
                shape.values.Add(b.center.z);
                shape.values.Add(b.size.x);
                shape.values.Add(b.size.y);
                shape.values.Add(b.size.z);
                if (source.isReadable)
                {
                    List<Vector3> v = shapeVertices;
                    source.GetVertices(v);
                    double sum = 0;
                    for (int j = 0; j < v.Count; j++)
                    {
                        Vector3 p = v[j];
                        // A position-weighted checksum: each vertex adds x + 3y + 7z, weighted 1
                        // to 13 by its index modulo 13, so a moved or reordered vertex usually
                        // changes the average.
                        sum += (p.x + 3 * p.y + 7 * p.z) * (j % 13 + 1);
                    }
                    // The Max keeps a mesh with no vertices from dividing by zero.
                    shape.values.Add((float)(sum / Mathf.Max(1, v.Count)));
                }
            }
            return shape;
        }

        /// <summary>
        /// Shapes are compared element by element, so renderers or meshes met in a different order
        /// count as a different shape.
        /// </summary>
        private sealed class Shape
        {
            public readonly List<int> ids = new List<int>();
            public readonly List<float> values = new List<float>();

            public bool Matches(Shape o)
            {
                if (o == null || o.ids.Count != ids.Count || o.values.Count != values.Count)
                {
                    return false;
                }
                for (int n = 0; n < ids.Count; n++)
                {
                    if (ids[n] != o.ids[n])
                    {
                        return false;
                    }
                }
                for (int n = 0; n < values.Count; n++)
                {
                    // Values may differ by up to 0.003 and still match, so small float drift does
                    // not force a rebuild.
                    if (Mathf.Abs(values[n] - o.values[n]) > 0.003f)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Tries the persistent id first and then the name_craftID key, returning null when neither
        /// resolves; a parentPid of 0 always goes straight to the key.
        /// </summary>
        private static Part FindParent(Piece paint, Dictionary<uint, Part> byPid, Dictionary<string, Part> byId)
        {
            Part parent;
            if (paint.parentPid != 0 && byPid.TryGetValue(paint.parentPid, out parent))
            {
                return parent;
            }
            byId.TryGetValue(paint.parentId, out parent);
            return parent;
        }

        // Whether any piece, turned with its part, no longer lines up with the
        // projections of its layer.
        internal bool HasMisorientedPaint(Quaternion[] projections, Dictionary<uint, Part> byPid, Dictionary<string, Part> byId)
        {
            foreach (Piece paint in pieces)
            {
                Part part = FindParent(paint, byPid, byId);
                // A piece's world rotation is its part's rotation times its stored local rotation.
                if (part != null && LiveryPainter.ProjectionMismatch(paint.layer, part.transform.rotation * paint.rot, projections))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Lists every part once by persistent id and once by name_craftID, then hands over to
        /// RebuildOwn, passing each of its steps on as one step of this iterator.
        /// </summary>
        private IEnumerator<bool> Rebuild()
        {
            Stopwatch timer = Stopwatch.StartNew();

            // Paint whose part was destroyed is dropped before the parts are listed.
            if (HighLogic.LoadedSceneIsFlight && !Leaving)
            {
                DropDestroyed();
            }

            Dictionary<uint, Part> byPid = new Dictionary<uint, Part>();
            Dictionary<string, Part> byId = new Dictionary<string, Part>();
            foreach (Part candidate in AllParts())
            {
                if (candidate == null || candidate.partInfo == null)
                {
                    continue;
                }
                // A later part with the same key overwrites an earlier one in each dictionary.
                byPid[candidate.persistentId] = candidate;
                byId[candidate.partInfo.name + "_" + candidate.craftID] = candidate;
            }

            // Without the paint shader nothing is built, and existing geometry is left as it is.
            if (!OwnPaint.Active)
            {
                Debug.LogError("[LiveryMaster] the paint shader bundle is missing or unsupported: livery paint is not drawn");
                yield break;
            }
            IEnumerator<bool> own = RebuildOwn(byPid, byId, timer);
            while (own.MoveNext())
            {
                yield return true;
            }
        }

        /// <summary>
        /// Groups pieces by part, then for each part either keeps the existing geometry or rebuilds
        /// and re-batches all of that part's pieces; it yields once before each part, so LateUpdate
        /// checks its budget between parts.
        /// </summary>
        private IEnumerator<bool> RebuildOwn(Dictionary<uint, Part> byPid, Dictionary<string, Part> byId, Stopwatch timer)
        {
            Dictionary<Part, List<Piece>> byParent = new Dictionary<Part, List<Piece>>();
            int built = 0, kept = 0, lost = 0;
            foreach (Piece p in pieces)
            {
                // Counted while grouping, before any part is built, so progress reaches the full
                // count within the first step.
                jobDone++;
                // A piece with geometry keeps the part it was built on, even when its saved ids
                // would now name another part.
                Part part = p.root != null ? p.parentPart : null;
                if (part == null)
                {
                    part = FindParent(p, byPid, byId);
                }
                if (part == null)
                {
                    // A piece whose part cannot be found loses its geometry but stays in the list,
                    // and is tried again on the next rebuild.
                    ClearGeometry(p);
                    lost++;
                    continue;
                }

                List<Piece> list;
                if (!byParent.TryGetValue(part, out list))
                {
                    byParent[part] = list = new List<Piece>();
                }
                list.Add(p);
            }

            foreach (KeyValuePair<Part, List<Piece>> pair in byParent)
            {
                yield return true;
                Part parent = pair.Key;
                List<Piece> list = pair.Value;
                int keptBefore = built;
                int lostBefore = lost;
                try
                {
                    List<MeshRenderer> renderers = new List<MeshRenderer>(PaintableRenderers(parent));
                    Shape shape = ShapeOf(parent, renderers);

                    // Geometry is kept only when every piece on the part is built, bound to this
                    // very part and built against a matching shape; one mismatch rebuilds them
                    // all, because batching joins the pieces of one part.
                    bool unchanged = true;
                    foreach (Piece paint in list)
                    {
                        if (paint.root == null || paint.parentPart != parent || !shape.Matches(paint.shape))
                        {
                            unchanged = false;
                            break;
                        }
                    }
                    if (unchanged)
                    {
                        kept += list.Count;
                        continue;
                    }

                    // All pieces of the part are cleared before any is built, so a batch leader's
                    // combined meshes never outlive its followers.
                    foreach (Piece p in list)
                    {
                        ClearGeometry(p);
                    }

                    foreach (Piece paint in list)
                    {
                        if (BuildOwn(paint, parent, renderers))
                        {
                            paint.shape = shape;
                            built++;
                        }
                        else
                        {
                            lost++;
                        }
                    }
                    // Runs after every piece of the part is built, since it gathers the solid ones
                    // together.
                    BatchSolids(list);
                }
                catch (Exception e)
                {
                    // A part that fails takes only its own paint with it:
                    // keep drawing what is left.
                    Debug.LogError("[LiveryMaster] paint on " + parent.name + " failed: " + e);
                    foreach (Piece p in list)
                    {
                        ClearGeometry(p);
                    }
                    // Restores the built count to its value before this part and counts every
                    // piece of this part as unresolved.
                    built = keptBefore;
                    lost = lostBefore + list.Count;
                }
            }

            // One draw call per target; followers in a batch have no targets of their own.
            int drawCalls = 0;
            foreach (Piece p in pieces)
            {
                drawCalls += p.targets.Count;
            }
            Debug.Log("[OwnPaint] " + OwnPaint.Stats());
            Debug.Log("[LiveryMaster] built " + built + ", kept " + kept + ", unresolved " + lost + " of " + pieces.Count +
                      "; draws " + drawCalls + "; " + timer.ElapsedMilliseconds + " ms");
        }

        // Solid pieces on one part that agree on skin, finish, tint and detail
        // share one material, up to four pictures at a time, and are drawn as
        // one combined mesh per host transform.
        private static void BatchSolids(List<Piece> list)
        {
            Dictionary<string, List<Piece>> shared = new Dictionary<string, List<Piece>>();
            foreach (Piece p in list)
            {
                if (!p.solid)
                {
                    continue;
                }

                // The key joins everything the shared material depends on, so only pieces that
                // differ in nothing but their picture share one.
                string key = p.fullSkin + "|" + p.spec + "|" + p.gloss + "|" + p.metal + "|" + p.tint + "|" + p.Detail;
                List<Piece> group;
                if (!shared.TryGetValue(key, out group))
                {
                    shared[key] = group = new List<Piece>();
                }
                group.Add(p);
            }

            foreach (List<Piece> group in shared.Values)
            {
                // Pieces are placed in order, so the first piece of each chunk has the lowest
                // order, and that order sets the material's.
                group.Sort((a, b) => a.order.CompareTo(b.order));

                // First fit: each piece joins the first chunk that has room and no piece on its
                // layer, otherwise it opens a new chunk; layers A, A, B give chunk one with A and
                // B and chunk two with A.
                List<List<Piece>> chunks = new List<List<Piece>>();
                foreach (Piece p in group)
                {
                    List<Piece> home = null;
                    foreach (List<Piece> chunk in chunks)
                    {
                        if (chunk.Count >= 4)
                        {
                            continue;
                        }

                        // Two pieces on the same layer never share a chunk.
                        bool crossed = false;
                        foreach (Piece c in chunk)
                        {
                            if (c.layer == p.layer)
                            {
                                crossed = true;
                                break;
                            }
                        }
                        if (!crossed)
                        {
                            home = chunk;
                            break;
                        }
                    }
                    if (home == null)
                    {
                        chunks.Add(home = new List<Piece>());
                    }
                    home.Add(p);
                }

                foreach (List<Piece> chunk in chunks)
                {
                    // The first piece leads the chunk: it owns the batch material and the combined
                    // meshes, and the others only point to it.
                    Piece leader = chunk[0];
                    int order = chunk[0].order;

                    Texture[] textures = new Texture[4];
                    for (int i = 0; i < 4; i++)
                    {
                        // Unused slots repeat the leader's picture, so the material always gets
                        // four textures.
                        textures[i] = i < chunk.Count ? chunk[i].texture : leader.texture;
                    }
                    leader.material = OwnPaint.NewBatchMaterial(textures, leader.fullSkin, leader.spec, leader.gloss, leader.metal,
                        PaintKit.ParseTint(leader.tint), order);
                    leader.batchMaterial = true;

                    // Bakes are grouped by the renderer transform they were made for, together
                    // with each mesh's index in the chunk, which is also the slot of its texture.
                    Dictionary<Transform, List<Mesh>> byHost = new Dictionary<Transform, List<Mesh>>();
                    Dictionary<Transform, List<int>> byTexture = new Dictionary<Transform, List<int>>();
                    for (int i = 0; i < chunk.Count; i++)
                    {
                        foreach (Baked b in chunk[i].baked)
                        {
                            if (!byHost.ContainsKey(b.tf))
                            {
                                byHost[b.tf] = new List<Mesh>();
                                byTexture[b.tf] = new List<int>();
                            }
                            byHost[b.tf].Add(b.mesh);
                            byTexture[b.tf].Add(i);
                        }
                    }

                    foreach (KeyValuePair<Transform, List<Mesh>> host in byHost)
                    {
                        // One combined mesh per host transform, drawn with that transform's
                        // matrix.
                        Mesh mesh = OwnPaint.Combine(host.Value, byTexture[host.Key]);
                        leader.meshes.Add(mesh);
                        leader.targets.Add(new PaintTarget(host.Key, mesh, new TargetBounds(mesh.bounds)));
                    }

                    // Centre and radius over the whole chunk, so distance culling
                    // never skips a piece of it that is still in view.
                    Vector3 centre = Vector3.zero;
                    // Two pieces with centres (0,0,0) radius 1 and (2,0,0) radius 0.5 give the
                    // centre (1,0,0) and the radius max(1 + 1, 1 + 0.5) = 2.
                    foreach (Piece p in chunk)
                    {
                        centre += p.cullCentre;
                    }
                    centre /= chunk.Count;
                    float radius = 0;
                    foreach (Piece p in chunk)
                    {
                        radius = Mathf.Max(radius, (p.cullCentre - centre).magnitude + p.cullRadius);
                    }
                    leader.cullCentre = centre;
                    leader.cullRadius = radius;

                    // The separate bakes are freed once combined; followers keep no geometry and
                    // are drawn through their leader.
                    foreach (Piece p in chunk)
                    {
                        foreach (Baked b in p.baked)
                        {
                            if (b.mesh != null)
                            {
                                UnityEngine.Object.Destroy(b.mesh);
                            }
                        }
                        p.baked.Clear();
                        if (p != leader)
                        {
                            p.leader = leader;
                        }
                    }
                }
            }
        }

        // Builds a piece: the part's meshes near the picture are trimmed for
        // its layer and baked into a projection. Solid pieces keep their bakes
        // for BatchSolids; the rest draw them with their own material.
        private bool BuildOwn(Piece p, Part parent, List<MeshRenderer> renderers)
        {
            // The picture is acquired once per piece and kept across rebuilds until Dispose
            // releases it; a picture that will not load makes the piece count as unresolved.
            if ((object)p.texture == null)
            {
                p.picture = Acquire(p.data);
                if (p.picture == null)
                {
                    return false;
                }
                p.texture = p.picture.texture;
            }
            // Split means full opacity and a picture without soft edges; only such a piece can be
            // solid, and only when OwnPaint.CanBatch allows batching.
            bool split = p.opacity >= 0.999f && (p.picture == null || !p.picture.soft);
            p.solid = split && OwnPaint.CanBatch;

            // Pieces that are not solid draw with a material of their own, made once and kept by
            // ClearGeometry.
            if (!p.solid && p.material == null)
            {
                p.material = OwnPaint.NewMaterial(p.texture, p.opacity, p.cutoff, p.fullSkin, p.spec, p.gloss, p.metal,
                    PaintKit.ParseTint(p.tint), p.order, split);
            }

            // Soft-edged pictures at full opacity get a separate body material
            // as well, drawn over the piece's own.
            if (!split && p.body == null && p.opacity >= 0.999f && OwnPaint.CanSplitSoft)
            {
                p.body = OwnPaint.NewBodyMaterial(p.texture, p.fullSkin, p.spec, p.gloss, p.metal, PaintKit.ParseTint(p.tint), p.order);
                // The piece's material exists here, since a piece that is not split is never
                // solid.
                OwnPaint.SetBehindBody(p.material);
            }

            // The host object carries the piece's position and rotation under the part transform,
            // so it follows the part, and ClearGeometry destroys it.
            GameObject host = new GameObject("LiveryPiece");
            host.transform.SetParent(parent.transform, false);
            host.transform.localPosition = p.pos;
            host.transform.localRotation = p.rot;
            p.parentPart = parent;
            p.root = host;

            // Quad size from the picture, so nothing is stretched.
            float aspect = Mathf.Max(0.01f, p.texture.width / (float)p.texture.height);
            // A 512 by 256 picture at scale 2 gives a 4 by 2 quad; the minimum on the aspect keeps
            // it above zero.
            float quadW = p.scale * aspect;
            float quadH = p.scale;
            float thickness = Mathf.Max(0.0001f, p.depth);

            // The same centre and radius the batched path gets in BatchSolids.
            Transform hostTf = host.transform;
            // Stored in the part's local space; Draw turns it back into world space with the
            // part's transform.
            p.cullCentre = parent.transform.InverseTransformPoint(hostTf.position);
            // Half the quad's diagonal plus the depth: for the 4 by 2 quad at depth 0.1 that is
            // 0.5 × 4.47 + 0.1 ≈ 2.34.
            p.cullRadius = 0.5f * new Vector2(quadW, quadH).magnitude + Mathf.Abs(p.depth);

            // View layers reach much further through the part than its depth.
            float probe = Array.IndexOf(LiveryPainter.ViewNames, p.layer) >= 0 ? thickness * 30f : thickness;
            // The box, in world space, admits only renderers whose bounds touch the space the
            // projection can reach; with depth 0.1 a view layer probes 3 units deep.
            Bounds box = new Bounds(hostTf.position, Vector3.zero);
            // The bits of c pick the corner: bit 0 the x side, bit 1 the y side, bit 2 the z side,
            // each at half the extent.
            for (int c = 0; c < 8; c++)
            {
                box.Encapsulate(hostTf.TransformPoint(new Vector3(
                    ((c & 1) - 0.5f) * quadW,
                    (((c >> 1) & 1) - 0.5f) * quadH,
                    (((c >> 2) & 1) - 0.5f) * probe)));
            }
            // Expand grows the size by 0.02 in all, so meshes that just touch the box still count.
            box.Expand(0.02f);

            foreach (MeshRenderer fm in renderers)
            {
                // Renderer bounds are in world space, the same space as the box.
                if (!box.Intersects(fm.bounds))
                {
                    continue;
                }
                MeshFilter fm2 = fm.GetComponent<MeshFilter>();
                Mesh source = fm2 == null ? null : PaintKit.SourceMesh(p.parentPart, fm.transform, fm2.sharedMesh);
                if (source == null)
                {
                    continue;
                }

                // The mesh is trimmed for the piece; where nothing trimmed
                // comes back, the source mesh is baked as it is.
                Mesh cut = PaintKit.TrimMesh(fm.transform, source, hostTf, p.layer, p.fullSkin, p.order, p.hide, p.parentPid);
                // The trimmed mesh is only an input to the bake and is destroyed straight after
                // it.
                Mesh baked = OwnPaint.Bake(cut != null ? cut : source, fm.transform, hostTf, quadW, quadH, thickness, SteepLimit);
                if (cut != null)
                {
                    UnityEngine.Object.Destroy(cut);
                }
                // A bake that yields nothing adds no target.
                if (baked == null)
                {
                    continue;
                }

                if (p.solid)
                {
                    // Combined with its siblings in BatchSolids.
                    p.baked.Add(new Baked { tf = fm.transform, mesh = baked });
                    continue;
                }

                // Unbatched bakes are drawn directly against the renderer's transform.
                p.meshes.Add(baked);
                p.targets.Add(new PaintTarget(fm.transform, baked, new TargetBounds(baked.bounds)));
            }
            // A piece counts as built even when no renderer gave it a mesh.
            return true;
        }

        /// <summary>
        /// Frustum planes of the camera being drawn, refilled before each Draw that culls.
        /// </summary>
        private static readonly Plane[] renderPlanes = new Plane[6];

        // The frustum helpers are looked up by reflection, since not every
        // Unity version has them; without them nothing is frustum culled.
        private static readonly Action<Matrix4x4, Plane[]> calculatePlanes =
            BindGeometry<Action<Matrix4x4, Plane[]>>("CalculateFrustumPlanes", typeof(Matrix4x4), typeof(Plane[]));

        private static readonly Func<Plane[], Bounds, bool> testPlanes =
            BindGeometry<Func<Plane[], Bounds, bool>>("TestPlanesAABB", typeof(Plane[]), typeof(Bounds));

        /// <summary>
        /// Finds the static GeometryUtility method with exactly these parameter types and binds it
        /// as a delegate, or returns null when there is none.
        /// </summary>
        private static T BindGeometry<T>(string name, params Type[] args) where T : Delegate
        {
            MethodInfo method = typeof(GeometryUtility).GetMethod(name, args);
            return method == null ? null : (T)Delegate.CreateDelegate(typeof(T), method);
        }

        // Local bounds of a target, tested against the camera's frustum in world space.
        private sealed class TargetBounds
        {
            public readonly Bounds local;

            public TargetBounds(Bounds local)
            {
                this.local = local;
            }

            /// <summary>
            /// Each world extent sums the absolute matrix entries times the local extents, which
            /// bounds the turned box: a 90 degree turn about z with extents (2,1,0) gives world
            /// extents (1,2,0).
            /// </summary>
            public bool IsVisible(Transform transform, Plane[] planes)
            {
                // World AABB of the transformed local bounds.
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 c = m.MultiplyPoint3x4(local.center);
                Vector3 e = local.extents;
                Vector3 world = new Vector3(
                    Mathf.Abs(m.m00) * e.x + Mathf.Abs(m.m01) * e.y + Mathf.Abs(m.m02) * e.z,
                    Mathf.Abs(m.m10) * e.x + Mathf.Abs(m.m11) * e.y + Mathf.Abs(m.m12) * e.z,
                    Mathf.Abs(m.m20) * e.x + Mathf.Abs(m.m21) * e.y + Mathf.Abs(m.m22) * e.z);
                Bounds b = new Bounds(c, world * 2f);
                b.Expand(0.02f);
                // Draw calls this only when both delegates are bound.
                return testPlanes.Invoke(planes, b);
            }
        }

        /// <summary>
        /// One draw: a mesh, the transform whose matrix places it, and its bounds for culling.
        /// </summary>
        private readonly struct PaintTarget
        {
            public readonly TargetBounds bounds;
            public readonly Transform transform;
            public readonly Mesh mesh;

            public PaintTarget(Transform transform, Mesh mesh, TargetBounds bounds)
            {
                this.bounds = bounds;
                this.transform = transform;
                this.mesh = mesh;
            }
        }

        /// <summary>
        /// Registered on Camera.onPreCull, so it runs for every camera before that camera culls.
        /// </summary>
        private void Render(Camera camera)
        {
            if (part == null)
            {
                return;
            }
            Draw(pieces, camera);
        }

        // Camera kinds by instance id: the atmospheric effects capture cameras
        // and the radar camera are told apart by name.
        private static readonly Dictionary<int, int> cameraKinds = new Dictionary<int, int>();

        /// <summary>
        /// Caches the kind by instance id: names starting with AtmoFxCamera are effects cameras and
        /// the exact name RadarCamera is the radar. The cache is emptied once it holds 256 entries,
        /// so it cannot grow without limit as cameras come and go.
        /// </summary>
        private static int CameraKind(Camera camera)
        {
            int id = camera.GetInstanceID();
            if (cameraKinds.TryGetValue(id, out int kind))
            {
                return kind;
            }
            if (cameraKinds.Count >= 256)
            {
                cameraKinds.Clear();
            }
            string name = camera.name;
            kind = name.StartsWith("AtmoFxCamera", StringComparison.Ordinal) ? EffectsCamera : name == "RadarCamera" ? RadarNamed : 0;
            cameraKinds[id] = kind;
            return kind;
        }

        // Draws the pieces for one camera, skipping small distant detail and
        // targets outside the frustum.
        private static void Draw(List<Piece> list, Camera camera)
        {
            // Pieces are drawn on layer 0, so a camera whose culling mask leaves out layer 0 gets
            // nothing.
            if ((camera.cullingMask & 1) == 0)
            {
                return;
            }

            int kind = CameraKind(camera);
            // Effects capture cameras never draw paint; the radar camera skips it only while
            // BdArmoryRadar.IsSampling reports it.
            if (kind == EffectsCamera)
            {
                return;
            }

            if (kind == RadarNamed && BdArmoryRadar.IsSampling(camera))
            {
                return;
            }

            // Frustum culling is used only when both delegates are bound and the camera is not
            // stereo; otherwise every target is drawn.
            bool culled = calculatePlanes != null && testPlanes != null && !camera.stereoEnabled;
            if (culled)
            {
                calculatePlanes(camera.cullingMatrix, renderPlanes);
            }

            // A scale of zero or less turns distance culling off for this camera.
            float px = PaintCull.Scale(camera);
            Vector3 eye = camera.transform.position;
            Vessel active = px > 0 ? FlightGlobals.ActiveVessel : null;
            try
            {
                for (int i = 0; i < list.Count; i++)
                {
                    Piece paint = list[i];
                    // Batch followers have no material of their own and are skipped here, because
                    // their leader draws them; pieces not yet built, or whose part is gone, are
                    // skipped as well.
                    if (paint.material == null || paint.parentPart == null)
                    {
                        continue;
                    }

                    // Distance culling never touches base elements, pieces on the active vessel or
                    // pieces without a radius; the part-relative centre is turned into world space
                    // for the test.
                    if (px > 0 && paint.cullRadius > 0 && !(active != null && paint.parentPart.vessel == active) &&
                        PaintCull.Culls(paint.Detail) &&
                        PaintCull.TooSmall(px, eye, paint.parentPart.transform.TransformPoint(paint.cullCentre), paint.cullRadius, paint.Detail, paint.parentPart, active))
                    {
                        continue;
                    }

                    // Walks backwards so a target whose transform was destroyed can be removed
                    // during the walk.
                    for (int i2 = paint.targets.Count - 1; i2 >= 0; i2--)
                    {
                        PaintTarget t = paint.targets[i2];
                        Transform transform = t.transform;
                        if (transform == null)
                        {
                            paint.targets.RemoveAt(i2);
                            continue;
                        }
                        if (!culled || t.bounds.IsVisible(transform, renderPlanes))
                        {
                            // Drawn on layer 0 for this camera only, with the part's property
                            // block, casting no shadows but receiving them.
                            Graphics.DrawMesh(t.mesh, transform.localToWorldMatrix, paint.material, 0, camera, 0, paint.parentPart.mpb, false, true);
                            if (paint.body != null)
                            {
                                // The body material is drawn over the same mesh in a second call.
                                Graphics.DrawMesh(t.mesh, transform.localToWorldMatrix, paint.body, 0, camera, 0, paint.parentPart.mpb, false, true);
                            }
                        }
                    }
                }
            }
            finally
            {
            }
        }

        // Paint whose module went away while its part lives on keeps drawing
        // here until it can be sent home or its part is gone.
        private sealed class Remains : MonoBehaviour
        {
            private readonly List<Piece> kept = new List<Piece>();

            /// <summary>
            /// Takes only pieces that still draw: bound to a live part, with a host object, and
            /// either with targets or as a batch follower. They leave the given list, so its owner
            /// no longer disposes them, and go to a new object.
            /// </summary>
            public static void Keep(List<Piece> from)
            {
                List<Piece> alive = from.FindAll(p => p.parentPart != null && p.root != null && (p.targets.Count > 0 || p.leader != null));
                if (alive.Count == 0)
                {
                    return;
                }
                from.RemoveAll(alive.Contains);
                new GameObject("LiveryRemains").AddComponent<Remains>().kept.AddRange(alive);
            }

            /// <summary>
            /// Hooked only while enabled, so a disabled or destroyed object stops drawing.
            /// </summary>
            private void OnEnable()
            {
                Camera.onPreCull += Render;
            }

            private void OnDisable()
            {
                Camera.onPreCull -= Render;
            }

            private void Render(Camera camera)
            {
                Draw(kept, camera);
            }

            private void LateUpdate()
            {
                // Pieces whose part is gone are disposed, walking backwards for RemoveAt.
                for (int i = kept.Count - 1; i >= 0; i--)
                {
                    if (kept[i].parentPart == null)
                    {
                        Dispose(kept[i]);
                        kept.RemoveAt(i);
                    }
                }
                if (!Leaving && kept.Count > 0)
                {
                    // Tried every frame with no holder, so nothing counts as staying: any piece
                    // whose part is on a loaded vessel goes to that vessel's root.
                    HashSet<Piece> sent = SendHome(kept, null);
                    if (sent != null)
                    {
                        kept.RemoveAll(sent.Contains);
                    }
                }
                // The object removes itself once it holds nothing.
                if (kept.Count == 0)
                {
                    Destroy(gameObject);
                }
            }

            private void OnDestroy()
            {
                // Whatever is left when the object goes, as when the scene is left, is disposed.
                foreach (Piece p in kept)
                {
                    Dispose(p);
                }
                kept.Clear();
            }
        }

        /// <summary>
        /// Saved settings come first, with defaults that match ReadPiece's fallbacks, then the
        /// runtime state that a build fills and ClearGeometry or Dispose frees.
        /// </summary>
        private sealed class Piece
        {
            public string parentId = "";
            public uint parentPid;
            public Vector3 pos;
            public Quaternion rot = Quaternion.identity;
            public float scale = 1f;
            public float depth = 0.1f;
            public float opacity = 1f;
            public float cutoff;
            public float wear;
            public float spec = -1f;
            public float gloss = 0.5f;
            public float metal;
            public string tint = "1,1,1";
            public int order = -1;
            public bool fullSkin;
            public string layer = "";
            public string preset = "";
            public string element = "";
            public string hide = "";

            // Base elements are never culled at distance; everything else
            // counts as detail.
            public bool IsBase
            {
                get { return element == "Base" || element == "Base paint"; }
            }

            public bool Detail
            {
                get { return !IsBase; }
            }

            public string data = "";
            /// <summary>
            /// The part the geometry was built on; null until built and after ClearGeometry, and
            /// equal to null through Unity's operator once that part is destroyed.
            /// </summary>
            public Part parentPart;
            /// <summary>
            /// The host object under the part transform; it is set only while the piece has
            /// geometry.
            /// </summary>
            public GameObject root;
            /// <summary>
            /// Per-renderer bakes of a solid piece, kept only until BatchSolids combines them.
            /// </summary>
            public readonly List<Baked> baked = new List<Baked>();
            public readonly List<PaintTarget> targets = new List<PaintTarget>();
            public Material material;
            public Material body;
            public Texture2D texture;
            public Picture picture;
            public readonly List<Mesh> meshes = new List<Mesh>();
            /// <summary>
            /// The chunk leader that draws this piece, set only on batch followers.
            /// </summary>
            public Piece leader;
            public bool solid;
            /// <summary>
            /// Whether material is a batch material this piece leads, which ClearGeometry destroys.
            /// </summary>
            public bool batchMaterial;
            /// <summary>
            /// The part shape this geometry was built against.
            /// </summary>
            public Shape shape;
            /// <summary>
            /// Centre in the part's local space and radius for distance culling; a leader's cover
            /// its whole chunk.
            /// </summary>
            public Vector3 cullCentre;
            public float cullRadius;
        }

        /// <summary>
        /// A shared texture with its user count, and whether its alpha has soft edges as measured
        /// once on load.
        /// </summary>
        private sealed class Picture
        {
            public Texture2D texture;
            public int users;
            public bool soft;
        }

        /// <summary>
        /// A bake waiting for BatchSolids, with the renderer transform it belongs to.
        /// </summary>
        private sealed class Baked
        {
            public Transform tf;
            public Mesh mesh;
        }
    }
}

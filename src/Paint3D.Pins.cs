/*
 * Fits existing paint and markings onto the current aircraft in two ways: pins dragged in one of
 * four views warp the paint smoothly around them, and matched point pairs fit a stretch that is
 * applied to one view, or to both sides. Both paths push the same transform through three kinds of
 * content. Imported layer warps take the forward map, and markings take it too before they are
 * re-seated on the surface. Sheet pixels are resampled through a map. Positions are compared in
 * each view's 2D plane (OnView/FromView). The fit panel drives all of this: step 1 lines up the
 * paint, step 2 checks markings whose seating was flagged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace LiveryStudio
{
    public sealed partial class Paint3D : MonoBehaviour
    {
        /// <summary>
        /// Builds a normalised warp grid over the view's unit square. Pins whose start lies within
        /// SameSpot of an earlier pin's start are dropped, so two pins never pull one point two
        /// ways. Reach starts as the chosen fraction of the frame's larger side and grows to 2.5
        /// times the longest drag. A 1 m drag therefore influences at least 2.5 m around it.
        /// </summary>
        float[] PinWarp(int view, List<Pin> mine)
        {
            LiveryFrame f = frames[view];
            float reach = PinReaches[pinReach] * Mathf.Max(f.width, f.height);
            List<P2> from = new List<P2>();
            List<P2> to = new List<P2>();
            foreach (Pin pin in mine)
            {
                bool taken = false;
                foreach (P2 at in from) taken |= (at - pin.From).Length < SameSpot;
                if (taken) continue;
                from.Add(pin.From);
                to.Add(pin.To);
                reach = Mathf.Max(reach, 2.5f * (pin.To - pin.From).Length);
            }
            MatchMap map = MatchMap.Pinned(from.ToArray(), to.ToArray(), reach);
            // Grid points are in -0.5..0.5 units. Each point is scaled to frame metres, mapped,
            // and scaled back, because the pin map works in metres.
            return LayerWarp.PulledAll(LayerWarp.New(-0.5f, -0.5f, 0.5f, 0.5f, PinGrid), p =>
            {
                P2 moved = map.Apply(new P2(p.x * f.width, p.y * f.height));
                return new P2(moved.x / f.width, moved.y / f.height);
            });
        }

        /// <summary>
        /// Re-applies every pin from the state saved before pinning began, so repeated calls never
        /// stack warps. The first call saves objects and layer placements into pinStep and pushes
        /// it as one undo step. Later calls restore from it. With live set, a smaller preview and
        /// no Touch keep dragging responsive.
        /// </summary>
        void ApplyPins(bool live)
        {
            Stopwatch clock = Stopwatch.StartNew();
            LiveryPainter ed = LiveryPainter.Instance;
            pinApplying = true;
            try
            {
            if (pinStep == null)
            {
                List<LiveryPaintLayer> shown = new List<LiveryPaintLayer>();
                foreach (string g in GroupNames()) shown.AddRange(Pictures(g));
                pinStep = new Step();
                pinStep.objs = SnapshotObjects();
                pinStep.placed = PlacementsOf(shown);
                undo.Add(pinStep);
                redo.Clear();
                TrimUndo();
            }
            // Placements and objects are reset to the snapshot before warping. Copies are used, so
            // the saved objects stay untouched for the next call.
            RestorePlacements(pinStep.placed);
            // Marked once for the objects being discarded here, and again at the end for their
            // replacements.
            foreach (PaintObject o in paintObjects) MarkObject(o);
            List<PaintObject> objs = new List<PaintObject>(pinStep.objs.Count);
            foreach (PaintObject o in pinStep.objs) objs.Add(o.Copy());
            paintObjects = objs;
            selected = null;
            ed.PreviewSide = live ? 1024 : 2048;
            for (int viewIndex = 0; viewIndex < 4; viewIndex++)
            {
                int view = viewIndex;
                LiveryFrame f = frames[view];
                List<Pin> mine = pins.FindAll(p => p.View == view);
                // A view stays touched after its last pin is removed, so its paint is still
                // restored from the originals below.
                if (mine.Count > 0) pinTouched[view] = true;
                if (!pinTouched[view]) continue;
                    foreach (Sheet s in sheets)
                    {
                        // Key packs sheet and view as id*4+view, which holds because views run
                        // 0..3. Originals are captured only the first time a sheet/view is seen,
                        // and blank sheets are never stored.
                        int k = s.id * 4 + view;
                        if (pinStep.px.ContainsKey(k)) continue;
                        Color32[] p = PixelsOf(s, view);
                        if (!Blank(p))
                        {
                            pinStep.px[k] = p;
                            pinStep.mi[k] = MaterialsOf(s, view) ?? new byte[cw[view] * ch[view]];
                        }
                    }
                    underStale[view] = true;
                    // No pins left in this view: put back clones of the originals. Writing the
                    // stored arrays directly would let later edits change the snapshot.
                    if (mine.Count == 0)
                    {
                        foreach (Sheet s in sheets)
                        {
                            if (!pinStep.px.ContainsKey(s.id * 4 + view)) continue;
                            SetPixels(s, view, (Color32[])pinStep.px[s.id * 4 + view].Clone(),
                                (byte[])pinStep.mi[s.id * 4 + view].Clone());
                        }
                        MarkAll(view);
                        continue;
                    }
                    float[] grid = PinWarp(view, mine);
                    Func<P2, P2> map = at =>
                    {
                        P2 s0 = LayerWarp.Forward(grid, new P2(at.x / f.width, at.y / f.height));
                        return new P2(s0.x * f.width, s0.y * f.height);
                    };
                    // Layers and objects take the forward map. Sheets are redrawn from the
                    // untouched originals through the grid, so every apply starts from clean
                    // pixels.
                    StretchImported(view, map, null, true);
                    foreach (Sheet s in sheets)
                    {
                        int k = s.id * 4 + view;
                        Color32[] orig;
                        if (!pinStep.px.TryGetValue(k, out orig)) continue;
                        Color32[] px;
                        byte[] mi;
                        LayerWarp.Redraw(orig, pinStep.mi[k], cw[view], ch[view], grid, out px, out mi);
                        SetPixels(s, view, px, mi);
                    }
                    StretchObjects(view, map, paintObjects.FindAll(o => o.view == view), 1f);
                    MarkAll(view);
            }
            foreach (PaintObject o in paintObjects) MarkObject(o);
            if (!live) Touch();
            }
            finally
            {
                pinApplying = false;
                pinLast = Time.realtimeSinceStartup;
            }
            if (live) { lastPinMs = clock.ElapsedMilliseconds; return; }
            UnityEngine.Debug.Log("[Studio] pins: " + pins.Count + " applied in " + clock.ElapsedMilliseconds + " ms");
        }

        /// <summary>
        /// Drawn only on Repaint while pinning. A pin is skipped when its view faces away from the
        /// camera by more than 0.1, measured as the dot product of the view normal with the
        /// direction toward the camera.
        /// </summary>
        void DrawPins(Rect view)
        {
            if (!pinning || Event.current.type != EventType.Repaint || rt == null) return;
            foreach (Pin pin in pins)
            {
                if (Vector3.Dot(frames[pin.View].normal, -cam.transform.forward) < 0.1f) continue;
                Vector2 at, from;
                if (!ToView(view, PinWorld(pin), out at)) continue;
                // A line from the pin's start is drawn only once it has moved more than 0.03. The
                // picked pin gets a larger white ring under its dot.
                if ((pin.To - pin.From).Length > 0.03f && ToView(view, pin.Start, out from))
                    Line(from, at, new Color(1, 1, 1, 0.6f), 1f);
                if (pin == pinPicked) Dot(at, 9f, Color.white);
                // Full orange marks the picked pin, a single pin, or the earlier of a twin pair in
                // the list. The later twin gets a paler orange, so a mirrored pair reads as one
                // original and one copy.
                Dot(at, 6f, pin == pinPicked || pin.Twin == null || pins.IndexOf(pin) < pins.IndexOf(pin.Twin)
                    ? new Color(1f, 0.55f, 0f) : new Color(1f, 0.8f, 0.45f));
            }
        }

        void PinPanel(Rect r, float y)
        {
            Widgets.Label(new Rect(r.x + 10, y, r.width - 20, 88), "Press on the paint and drag it to where it belongs. Paint further away stays put. Click without dragging to hold a spot in place. Drag a pin again to adjust it.",
                Theme.Text, 12, false, TextAnchor.UpperLeft, true);
            y += 78f;
            Rect m = new Rect(r.x + 8, y, r.width - 16, 24);
            if (ui.Button(m, "Same pin on the other side: " + (pinMirror ? "On" : "Off"), "A new pin gets a matching pin on the craft's other side", pinMirror, true))
                pinMirror = !pinMirror;
            y += FitRow;
            Rect reach = new Rect(r.x + 8, y, r.width - 16, 24);
            if (ui.Button(reach, "A pin pulls the paint around it: " + PinReachNames[pinReach], "How far from a pin the paint follows it", false, true))
            {
                // Reach cycles through the three settings. Existing pins are re-applied at once at
                // full quality.
                pinReach = (pinReach + 1) % 3;
                if (pins.Count > 0) ApplyPins(false);
            }
            y += 32f;
            if (FitButton(r.x + 8, y, 104, "pinremove", "Remove pin", pinPicked != null))
            {
                RemovePin(pinPicked);
                ApplyPins(false);
            }
            if (FitButton(r.x + 118, y, 104, "pinclear", "Remove all", pins.Count > 0))
            {
                pins.Clear();
                pinPicked = null;
                ApplyPins(false);
            }
            if (FitButton(r.x + 228, y, 94, "pindone", "Done", true))
            {
                // The count is taken before EndPins, so the message reflects the pins that were
                // placed.
                int n = pins.Count;
                EndPins();
                status = n == 0 ? "No pins were placed." : "Pinned. Undo puts the paint back as it was before the pins.";
            }
        }

        /// <summary>
        /// Re-seats every marking on the surface and rebuilds the fit flags from scratch. Markings
        /// that slid more than 0.05 m or found no surface stay flagged. fitPending makes the next
        /// DrawFitPanel pass open the fit flow.
        /// </summary>
        void SeatFittedObjects()
        {
            int unseated = 0;
            int slidCount = 0;
            fitFlags.Clear();
            foreach (PaintObject o in paintObjects)
            {
                float slid;
                bool seated = SeatObject(o, out slid);
                FlagFit(o, seated, slid);
                if (!seated) unseated++;
                else if (slid > 0.05f) slidCount++;
            }
            for (int view = 0; view < 4; view++) MarkAll(view);
            UnityEngine.Debug.Log("[Studio] fitted markings seated: " + (paintObjects.Count - unseated)
                + ", moved to reach the craft: " + slidCount + ", without a surface: " + unseated);
            foreach (KeyValuePair<int, string> flag in fitFlags)
                UnityEngine.Debug.Log("[Studio] fit check: " + paintObjects.Find(o => o.id == flag.Key).name + " " + flag.Value);
            fitPending = true;
        }

        /// <summary>
        /// Clears the flag only when seating succeeded with at most 0.05 m of slide. Otherwise it
        /// records a message and where the marking stands now. SettleFitFlags compares against that
        /// spot to notice when the user has moved it.
        /// </summary>
        void FlagFit(PaintObject o, bool seated, float slid)
        {
            if (seated && slid <= 0.05f)
            {
                fitFlags.Remove(o.id);
                fitSpots.Remove(o.id);
                return;
            }
            fitFlags[o.id] = seated ? "moved " + slid.ToString("0.0") + " m" : "no surface";
            fitSpots[o.id] = FitSpot(o);
        }

        static Vector3 FitSpot(PaintObject o)
        {
            return o.world + new Vector3(o.wrapOffset.x, o.wrapOffset.y, 0f);
        }

        /// <summary>
        /// Returns false and leaves the object unchanged when no ray hits. On a hit, old wrap state
        /// is cleared before any new wrap is looked up, so a marking never keeps a wrap from its
        /// old place.
        /// </summary>
        bool SeatObject(PaintObject o, out float moved)
        {
            Vector3 facing = frames[o.view].normal;
            Pick hit;
            if (!SeatPick(o.world, facing, out hit, out moved)) return false;
            o.view = hit.view;
            o.world = hit.point;
            o.normal = hit.normal;
            o.uv = hit.uv;
            o.wrap = null;
            o.wrapOffset = Vector2.zero;
            o.wrapAcross = false;
            o.wing = default(WingFloor);
            WrapSpot spot;
            // Flat markings, or ones with no wrap under them, stay at the plain hit and still
            // count as seated.
            if (o.surfaceFit == ImageSurface.Flat || !FindWrapUnder(o, o.surfaceFit == ImageSurface.Wrap, out spot)) return true;
            if (spot.anchor.clone != null)
            {
                o.view = spot.anchor.view;
                o.world = spot.anchor.point;
                o.normal = spot.anchor.normal;
                o.uv = spot.anchor.uv;
            }
            o.wrap = spot.wrap;
            o.wrapOffset = spot.offset;
            o.wing = spot.wing;
            if (spot.fromWing) o.wrapAcross = true;
            return true;
        }

        /// <summary>
        /// Tries nine rays along -facing, starting 80 units out. Each ray moves from the object's
        /// own position toward the line through the bounds centre along facing. The first hit wins,
        /// and moved is the distance slid toward that line. With across at 2 m, a hit on step 3
        /// gives 0.75 m. Step 0 gives 0 m.
        /// </summary>
        bool SeatPick(Vector3 world, Vector3 facing, out Pick hit, out float moved)
        {
            Vector3 centre = craftBounds.center;
            Vector3 across = Vector3.ProjectOnPlane(world - centre, facing);
            Vector3 axis = world - across;
            for (int step = 0; step <= 8; step++)
            {
                if (Raycast(new Ray(axis + across * (1f - step / 8f) + facing * 80f + Shift, -facing), out hit))
                {
                    moved = across.magnitude * step / 8f;
                    return true;
                }
            }
            hit = default(Pick);
            moved = 0f;
            return false;
        }

        /// <summary>
        /// Opening the panel ends any matching or pinning. The fit box is reset only when it has
        /// never been set.
        /// </summary>
        void OpenFitPanel()
        {
            fitPanel = true;
            findings = null;
            fitScroll = Vector2.zero;
            fitSeen.Clear();
            StopMatching();
            EndPins();
            if (fitBox[0] == null) ResetFitBox();
        }

        void ResetFitTools()
        {
            fitPanel = false;
            bothSides = false;
            fitStep = 1;
            fitFlags.Clear();
            fitSpots.Clear();
            fitSeen.Clear();
            fitLinked.Clear();
            StopMatching();
            EndPins();
            for (int i = 0; i < 4; i++) fitBox[i] = null;
            fitBasePx = null;
            fitBaseMi = null;
        }

        void StopMatching()
        {
            matching = false;
            matchView = -1;
            pending = null;
            matchFrom.Clear();
            matchTo.Clear();
        }

        /// <summary>
        /// Turning on links each marking that has no twin yet and for which AdoptCopy succeeds with
        /// 0.6, recording only the pairs made here. Turning off unlinks just those, so pairs that
        /// existed before survive. One undo point covers the change.
        /// </summary>
        void SetBothSides(bool on)
        {
            if (on == bothSides) return;
            bothSides = on;
            ObjectUndoPoint();
            if (on)
            {
                PaintObject keep = selected;
                int linked = 0;
                // Iterates over a copy, so the loop is unaffected if paintObjects changes during
                // it.
                foreach (PaintObject o in new List<PaintObject>(paintObjects))
                {
                    if (Twins(o).Count > 0 || !AdoptCopy(o, 0.6f)) continue;
                    linked++;
                    fitLinked.Add(o.id);
                }
                // The saved selection is put back once linking finishes.
                selected = keep;
                status = linked == 0
                    ? "No unlinked markings had a matching copy on the other side. Linked ones already move together."
                    : linked + (linked == 1 ? " pair" : " pairs") + " linked: moving one side moves the other.";
            }
            else
            {
                foreach (PaintObject o in paintObjects)
                {
                    if (!fitLinked.Contains(o.id)) continue;
                    PaintObject other = Pair(o);
                    if (other != null) other.pairId = 0;
                    o.pairId = 0;
                }
                fitLinked.Clear();
                status = "The sides move separately again.";
            }
            UnityEngine.Debug.Log("[Studio] both sides " + on + ": " + status);
        }

        /// <summary>
        /// Projects a world point onto the view plane as metres along the frame's right and up from
        /// its centre. Depth is dropped, so FromView returns a point on the frame plane, not the
        /// original point.
        /// </summary>
        P2 OnView(int view, Vector3 world)
        {
            LiveryFrame f = frames[view];
            Vector3 d = world - f.centre;
            return new P2(Vector3.Dot(d, f.right), Vector3.Dot(d, f.up));
        }

        Vector3 FromView(int view, P2 p)
        {
            LiveryFrame f = frames[view];
            return f.centre + f.right * p.x + f.up * p.y;
        }

        void StartMatching()
        {
            StopMatching();
            matching = true;
            selected = null;
            SelectGroup(null);
            SetTool(Tool.Select);
            status = "Click a spot on the paint, then where it belongs. Right-drag still turns the view.";
        }

        /// <summary>
        /// Returns true whenever matching is active, so the click is consumed even when it misses
        /// the aircraft. The view is fixed by the first click, and every later pair is measured in
        /// it.
        /// </summary>
        bool MatchDown(Vector2 normalised)
        {
            if (!matching) return false;
            Pick hit;
            if (!Raycast(ViewRay(normalised), out hit))
            {
                status = "Click on the aircraft.";
                return true;
            }
            if (matchView < 0) matchView = FacingView(null);
            if (matchView < 0) { status = "Turn to a side, top or bottom first."; return true; }
            AddMatchPoint(OnView(matchView, hit.point));
            return true;
        }

        /// <summary>
        /// Points arrive in pairs. A first click within 0.05 (squared distance 0.0025) of an
        /// existing start point is refused. The second click completes the pair with the pending
        /// start.
        /// </summary>
        void AddMatchPoint(P2 spot)
        {
            if (!pending.HasValue)
            {
                foreach (P2 used in matchFrom)
                {
                    P2 d = used - spot;
                    if (d.x * d.x + d.y * d.y < 0.0025f)
                    {
                        status = "That spot is already used.";
                        return;
                    }
                }
                pending = spot;
                status = "Now click where it belongs.";
                return;
            }
            matchFrom.Add(pending.Value);
            matchTo.Add(spot);
            pending = null;
            status = matchFrom.Count + (matchFrom.Count == 1 ? " pair." : " pairs.") + " Add more or press Stretch to match.";
        }

        /// <summary>
        /// When both sides are on and the view index is 2 or higher, it also applies to 5 -
        /// matchView, pairing 2 with 3. For the other view, points are mirrored through world space
        /// before fitting.
        /// </summary>
        void ApplyMatch()
        {
            if (matchFrom.Count == 0 || matchView < 0) return;
            List<int> views = new List<int> { matchView };
            if (bothSides && matchView >= 2) views.Add(5 - matchView);
            List<LiveryPaintLayer> shown = new List<LiveryPaintLayer>();
            foreach (string g in GroupNames()) shown.AddRange(Pictures(g));
            Step step = new Step { objs = SnapshotObjects(), placed = PlacementsOf(shown) };
            int moved = 0;
            try
            {
                foreach (int view in views)
                {
                    P2[] from = matchFrom.ToArray();
                    P2[] to = matchTo.ToArray();
                    if (view != matchView)
                    {
                        for (int i = 0; i < from.Length; i++)
                        {
                            from[i] = OnView(view, MirrorPoint(FromView(matchView, from[i]), null));
                            to[i] = OnView(view, MirrorPoint(FromView(matchView, to[i]), null));
                        }
                    }
                    // Layers and markings move points, so they take from→to. Sheets are resampled
                    // by looking up each destination pixel's source, so they take the reverse fit.
                    MatchMap forward = MatchMap.Fit(from, to);
                    MatchMap backward = MatchMap.Fit(to, from);
                    StretchImported(view, forward.Apply, null, false);
                    StretchSheets(view, backward.Apply, step, null, null);
                    moved += StretchObjects(view, forward.Apply, null, 1f);
                    MarkAll(view);
                }
            }
            catch (ArgumentException ex)
            {
                status = ex.Message;
                return;
            }
            undo.Add(step);
            redo.Clear();
            TrimUndo();
            Touch();
            UnityEngine.Debug.Log("[Studio] matched " + matchFrom.Count + " points on " + views.Count + " view(s), moved " + moved + " markings");
            StopMatching();
            status = "Stretched to match. Undo puts it back.";
        }

        /// <summary>
        /// Replaces each group's layer warp in this view with one pulled through the map. The map
        /// runs between shown and hidden coordinates by way of WarpShown and WarpHidden. If only is
        /// given, just that group is processed. A group with no pictures here or no warp is
        /// skipped.
        /// </summary>
        void StretchImported(int view, Func<P2, P2> map, string only = null, bool fine = false)
        {
            List<string> names;
            if (only != null) names = new List<string> { only };
            else names = GroupNames();
            foreach (string name in names)
            {
                List<LiveryPaintLayer> shown = Pictures(name, view);
                if (shown.Count == 0) continue;
                float[] warp = WarpOf(name, view);
                if (warp == null) continue;
                // When no picture in the group has been placed yet, all of them get the group
                // pivot first, so they share one pivot.
                bool unplaced = true;
                foreach (LiveryPaintLayer pic in Pictures(name)) unplaced &= !pic.Placed;
                if (unplaced)
                {
                    Vector3 pivot = GroupPivot(name);
                    foreach (LiveryPaintLayer pic in Pictures(name)) pic.placePivot = pivot;
                }
                if (fine)
                {
                    // With fine set, the grid is refined before pulling. Span is 32 times the
                    // larger of warp[2]-warp[0] and warp[3]-warp[1]. A span of 8 or less gives 9,
                    // 16 or less gives 17, and anything larger gives PinGrid. For example, 0.4
                    // gives 12.8, which gives 17.
                    float span = 32f * Mathf.Max(warp[2] - warp[0], warp[3] - warp[1]);
                    warp = LayerWarp.Fine(warp, span <= 8f ? 9 : span <= 16f ? 17 : PinGrid);
                }
                LiveryPaintLayer first = shown[0];
                float[] pulled = LayerWarp.PulledAll(warp, at => WarpHidden(first, view, map(WarpShown(first, view, at))));
                // One pulled grid is shared by every shown picture. A flat result is stored as
                // null.
                foreach (LiveryPaintLayer pic in shown) pic.placeWarp = LayerWarp.Flat(pulled) ? null : pulled;
                underStale[view] = true;
            }
        }

        /// <summary>
        /// Resamples each non-blank sheet in this view through back, which maps destination frame
        /// metres to source metres. If from holds an entry for the key, it is the source, and its
        /// materials come from fromMaterials. The pixels before the change are recorded into step
        /// first.
        /// </summary>
        void StretchSheets(int view, Func<P2, P2> back, Step step, Dictionary<int, Color32[]> from = null, Dictionary<int, byte[]> fromMaterials = null)
        {
            LiveryFrame f = frames[view];
            int w = cw[view];
            int h = ch[view];
            foreach (Sheet s in sheets)
            {
                int k = s.id * 4 + view;
                Color32[] current = PixelsOf(s, view);
                Color32[] source = current;
                byte[] materials = MaterialsOf(s, view);
                Color32[] held;
                if (from != null && from.TryGetValue(k, out held))
                {
                    source = held;
                    materials = fromMaterials[k];
                }
                if (Blank(source)) continue;
                if (materials == null) materials = new byte[w * h];
                Color32[] pixels = new Color32[w * h];
                byte[] mats_ = new byte[w * h];
                // Each row writes only its own slots in pixels and mats_, so rows can run in
                // parallel.
                Parallel.For(0, h, y =>
                {
                    for (int x = 0; x < w; x++)
                    {
                        // Pixel centres map to metres and back. With w=4 and width 2, x=0 gives
                        // -0.75 m, and an identity back returns sx=0.
                        P2 src = back(new P2(((x + 0.5f) / w - 0.5f) * f.width, ((y + 0.5f) / h - 0.5f) * f.height));
                        float sx = (src.x / f.width + 0.5f) * w - 0.5f;
                        float sy = (src.y / f.height + 0.5f) * h - 0.5f;
                        int x0 = (int)Math.Floor(sx);
                        int y0 = (int)Math.Floor(sy);
                        float fx = sx - x0;
                        float fy = sy - y0;
                        float r = 0f, g = 0f, b = 0f, weight = 0f;
                        for (int corner = 0; corner < 4; corner++)
                        {
                            int cx = x0 + (corner & 1);
                            int cy = y0 + (corner >> 1);
                            if (cx < 0 || cy < 0 || cx >= w || cy >= h) continue;
                            Color32 c = source[cy * w + cx];
                            // Bilinear weights are multiplied by source alpha, so colour is
                            // averaged only over visible texels. A transparent neighbour lowers
                            // alpha without darkening the colour.
                            float wt = ((corner & 1) == 0 ? 1f - fx : fx) * (corner < 2 ? 1f - fy : fy) * c.a;
                            r += c.r * wt;
                            g += c.g * wt;
                            b += c.b * wt;
                            weight += wt;
                        }
                        // Below 0.5 total weight the pixel stays transparent. Alpha is the summed
                        // weight rounded and capped at 255.
                        if (weight < 0.5f) continue;
                        pixels[y * w + x] = new Color32((byte)(r / weight + 0.5f), (byte)(g / weight + 0.5f),
                            (byte)(b / weight + 0.5f), (byte)Math.Min(255f, weight + 0.5f));
                        // Materials are indices, so they are taken from the nearest texel, not
                        // blended.
                        int mx = Mathf.Clamp(x0 + (fx >= 0.5f ? 1 : 0), 0, w - 1);
                        int my = Mathf.Clamp(y0 + (fy >= 0.5f ? 1 : 0), 0, h - 1);
                        mats_[y * w + x] = materials[my * w + mx];
                    }
                });
                step.px[k] = current ?? new Color32[w * h];
                step.mi[k] = MaterialsOf(s, view) ?? new byte[w * h];
                SetPixels(s, view, pixels, mats_);
            }
        }

        /// <summary>
        /// Moves each marking by the displacement of its centre in the view plane, then re-seats it
        /// on the surface. Markings moving less than 0.005 (sum of axes) are skipped unless resize
        /// differs from 1. Sizes are clamped to 0.05..30. Returns how many markings moved.
        /// </summary>
        int StretchObjects(int view, Func<P2, P2> map, List<PaintObject> only = null, float resize = 1f)
        {
            int moved = 0;
            List<PaintObject> list = only ?? paintObjects.FindAll(o => o.view == view);
            foreach (PaintObject o in list)
            {
                P2 was = OnView(view, CentreOf(o).point);
                P2 now = map(was);
                if (Math.Abs(now.x - was.x) + Math.Abs(now.y - was.y) < 0.005f && Math.Abs(resize - 1f) < 0.0001f) continue;
                MarkObject(o);
                LiveryFrame f = frames[view];
                o.world = CentreOf(o).point + f.right * (now.x - was.x) + f.up * (now.y - was.y);
                o.widthM = Mathf.Clamp(o.widthM * resize, 0.05f, 30f);
                o.heightM = Mathf.Clamp(o.heightM * resize, 0.05f, 30f);
                float slid;
                bool seated = SeatObject(o, out slid);
                FlagFit(o, seated, slid);
                MarkObject(o);
                moved++;
            }
            return moved;
        }

        List<PaintObject> FitFlagged()
        {
            return paintObjects.FindAll(o => fitFlags.ContainsKey(o.id));
        }

        /// <summary>
        /// Flagged markings come first, both groups keeping list order. Step 2 therefore opens on a
        /// marking that needs attention.
        /// </summary>
        List<PaintObject> FitOrder()
        {
            List<PaintObject> list = FitFlagged();
            list.AddRange(paintObjects.FindAll(o => !fitFlags.ContainsKey(o.id)));
            return list;
        }

        bool FitHasPaint()
        {
            if (importedLayers > 0) return true;
            foreach (Sheet s in sheets)
                for (int view = 0; view < 4; view++)
                    if (!Blank(PixelsOf(s, view))) return true;
            return false;
        }

        /// <summary>
        /// Clears fitPending first, so the flow starts only once per request. It does nothing when
        /// there are no markings and no paint. Step 1 is skipped when there is no paint to line up.
        /// </summary>
        void BeginFitFlow()
        {
            fitPending = false;
            if (paintObjects.Count == 0 && !FitHasPaint()) return;
            OpenFitPanel();
            ResetFitBox();
            SetTool(Tool.Select);
            SetFitStep(FitHasPaint() ? 1 : 2);
            if (fitStep == 1) ShowSide(0);
        }

        void SetFitStep(int step)
        {
            fitStep = step;
            fitScroll = Vector2.zero;
            StopMatching();
            EndPins();
            selected = null;
            SelectGroup(null);
            if (step == 1)
            {
                status = "Step 1: drag the box to line the paint up with this aircraft.";
                return;
            }
            // Entering step 2 links both sides automatically when there is more than one marking.
            if (!bothSides && paintObjects.Count > 1) SetBothSides(true);
            List<PaintObject> order = FitOrder();
            if (order.Count > 0) ShowMarking(order[0]);
            status = "Step 2: drag each marking where it belongs.";
        }

        void FinishFit()
        {
            fitPanel = false;
            StopMatching();
            EndPins();
            status = "Fit finished. Save it under File to keep it.";
        }

        /// <summary>
        /// Once a flagged marking has been moved more than 0.01 m from its recorded spot, its flag
        /// is dropped and it is remembered in fitSeen. This waits until no object or handle drag is
        /// in progress.
        /// </summary>
        void SettleFitFlags()
        {
            if (objectDrag || handleDrag >= 0 || fitSpots.Count == 0) return;
            foreach (PaintObject o in paintObjects)
            {
                Vector3 spot;
                if (!fitSpots.TryGetValue(o.id, out spot)) continue;
                if ((FitSpot(o) - spot).sqrMagnitude <= 0.0001f) continue;
                fitFlags.Remove(o.id);
                fitSpots.Remove(o.id);
                fitSeen.Add(o.id);
            }
        }

        /// <summary>
        /// Height depends on the panel's mode. In step 1 a row is added per imported group, and in
        /// step 2 each list of markings adds a heading and rows. The panel is capped at the view
        /// height minus 110.
        /// </summary>
        Rect FitRect(Rect view)
        {
            float height;
            if (matching) height = 104f;
            else if (pinning) height = 172f;
            else if (fitStep == 1)
            {
                int groups = importedLayers > 0 ? GroupNames().Count : 0;
                height = 136f + (groups > 0 ? MaskHeading + groups * FitRow : 0f) + 42f;
            }
            else
            {
                int flagged = FitFlagged().Count;
                int rest = paintObjects.Count - flagged;
                height = 102f + (flagged > 0 ? MaskHeading + flagged * FitRow : 0f)
                    + (rest > 0 ? MaskHeading + rest * FitRow : 0f) + 76f;
            }
            return new Rect(view.x + 10f, view.y + 46f, 330f, Mathf.Min(view.height - 110f, 36f + height));
        }

        void DrawFitPanel(Rect view)
        {
            // Starts a pending fit flow once parts are built and a camera exists, then draws the
            // panel if it is open.
            if (fitPending && partsBuilt && cam != null) BeginFitFlow();
            if (!fitPanel) return;
            if (Event.current.type == EventType.Repaint) SettleFitFlags();
            if (matching) DrawMatchMarks(view);
            Rect panel = FitRect(view);
            Widgets.Fill(panel, Theme.Panel);
            Widgets.Outline(panel, Widgets.C(Theme.Hover), 1f);
            Widgets.Label(new Rect(panel.x + 10, panel.y + 6, panel.width - 44, 24),
                matching ? "Match points" : pinning ? "Pins" : "Fit to this aircraft",
                Theme.Text, HeadingFontSize, true, TextAnchor.MiddleLeft, false);
            if (ui.IconButton(new Rect(panel.xMax - 32, panel.y + 6, 24, 24), Icon.Close, "Close", false, true, false))
            {
                fitPanel = false;
                StopMatching();
                EndPins();
                return;
            }
            float y = panel.y + 36f;
            if (matching)
            {
                Widgets.Label(new Rect(panel.x + 10, y, panel.width - 20, 62),
                    (matchView < 0 ? "Turn to a side, top or bottom first. " : LiveryPainter.ViewNames[matchView] + " view, " + matchFrom.Count + " pairs. ")
                    + (pending.HasValue ? "Now click where it belongs." : "Click a spot on the paint."),
                    Theme.Text, 12, false, TextAnchor.UpperLeft, true);
                y += 66f;
                if (FitButton(panel.x + 8, y, 118, "matchapply", "Stretch to match", matchFrom.Count > 0))
                {
                    ApplyMatch();
                    return;
                }
                if (FitButton(panel.x + 132, y, 90, "matchback", "Remove last", matchFrom.Count > 0 || pending.HasValue))
                {
                    // Remove last drops a half-made pair first. Only then does it remove the
                    // latest complete pair.
                    if (pending.HasValue) pending = null;
                    else
                    {
                        matchFrom.RemoveAt(matchFrom.Count - 1);
                        matchTo.RemoveAt(matchTo.Count - 1);
                    }
                }
                if (FitButton(panel.x + 228, y, 94, "matchcancel", "Cancel", true)) StopMatching();
            }
            else if (pinning)
            {
                PinPanel(panel, y);
            }
            else
            {
                float half = (panel.width - 20f) / 2f;
                Rect one = new Rect(panel.x + 8, y, half, 26);
                Rect two = new Rect(panel.x + 12 + half, y, half, 26);
                if (ui.Button(one, "1  Paint", "Move and resize the whole livery", fitStep == 1, true) && fitStep != 1)
                    SetFitStep(1);
                if (ui.Button(two, "2  Markings (" + paintObjects.Count + ")", "Put each marking where it belongs", fitStep == 2, paintObjects.Count > 0) && fitStep != 2)
                    SetFitStep(2);
                y += 30f;
                if (fitStep == 1) PaintStep(panel, y);
                else MarkingStep(panel, y);
            }
            Event e = Event.current;
            // Mouse presses and scrolls over the panel are used up here, so they do not also reach
            // the 3D view.
            if ((e.type == EventType.MouseDown || e.type == EventType.ScrollWheel) && ui.Over(panel)) e.Use();
        }
    }
}

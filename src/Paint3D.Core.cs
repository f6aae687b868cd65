/*
 * The studio's core: opening and closing, the frame, the pointer in the 3D view, and the joins to the
 * painter. Open makes the studio's GameObject and builds the scene through BusyJob; OpenSteps does the
 * same after a livery switch and applies what the static carry brought along, and only then is the
 * studio ready, shown and holding the editor. Update is the frame: it follows the view's size with the
 * render target, releases drags Unity lost, refreshes the previews that wait for a quiet moment, runs
 * the autosave and the queued thumbnails, and pushes each view's dirty paint to the screen. OnDestroy
 * frees everything the build made, so the next opening starts clean. HandleViewport turns the pointer
 * into the gesture of whatever lies under it or of the current tool. Commit hands the open work to the
 * painter: the layer records, the objects, the symmetry and camouflage settings, and the paint as
 * "3D paint" layers that Apply cuts into pieces. Swap trades a Step's stored state with the live one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace LiveryStudio
{
    public sealed partial class Paint3D : MonoBehaviour
    {
        // ------------------------------------------------------------------
        // Opening and closing
        // ------------------------------------------------------------------

        /// <summary>
        /// True while the studio is on screen: built and not yet closing. An instance being built or
        /// torn down is not visible, so the painter's own window and the other mods leave it alone.
        /// </summary>
        internal bool Visible { get { return visible && ready; } }

        /// <summary>The shared template of the kind being created: image, text or shape.</summary>
        private PaintObject template { get { return templates[(int)creating]; } }

        /// <summary>
        /// Opens the studio from the launcher or the painter's window. A studio that already exists,
        /// on screen or still being built, is left as it is. The scene is built as a job, so the bar
        /// and the editor block cover it, and the studio shows itself when the job ends.
        /// </summary>
        internal static void Open()
        {
            LiveryPainter painter = LiveryPainter.Instance;
            if (painter == null || Instance != null) return;
            // A fresh opening carries nothing over from an earlier studio.
            carry = null;
            if (!BusyJob.Run("Opening Livery Studio", OpenSteps(), message =>
                {
                    if (Instance != null) Instance.OpenFailed(message);
                    else { painter.StudioClosed(painter.HasUnsavedWork); painter.Notify("Livery Studio couldn't open: " + message); }
                }))
            {
                // Another job holds the editor; the launcher goes back off so it can be pressed again.
                painter.StudioClosed(painter.HasUnsavedWork);
                painter.Notify("Livery Studio opens once the current job has finished.");
            }
        }

        /// <summary>
        /// Makes the studio and builds its scene, then shows it. Without a carry this is a fresh
        /// opening: the painter first opens the craft's own livery and syncs the part colours, and the
        /// studio offers any autosave left behind and says when the craft's livery is missing. With a
        /// carry, left by a livery switch, the tool, colours, symmetry, baseline, unsaved flags, the
        /// fit and camouflage requests and the recoloured parts come back from it.
        /// </summary>
        private static IEnumerable<WorkStep> OpenSteps()
        {
            LiveryPainter painter = LiveryPainter.Instance;
            if (painter == null) throw new InvalidOperationException("Open the Livery Painter first");
            Carry keep = carry;
            // Awake publishes Instance, so a failure from here on finds the half-built studio.
            Paint3D studio = new GameObject("Paint3D").AddComponent<Paint3D>();
            float start = 0f;
            if (keep == null)
            {
                // The bar gives the craft's livery the first part only when there was one to open.
                foreach (WorkStep step in painter.PrepareForStudio())
                {
                    start = 0.3f;
                    yield return new WorkStep(0.3f * step.Fraction, step.Label, false, step.NextFrame);
                }
            }
            foreach (WorkStep step in studio.BuildSteps())
                yield return new WorkStep(start + (1f - start) * step.Fraction, step.Label, false, step.NextFrame);
            studio.Show(painter, keep);
        }

        /// <summary>
        /// The last step of an opening: takes the baseline, applies the carry, marks the studio
        /// ready, holds the editor and says what the user should know first.
        /// </summary>
        private void Show(LiveryPainter painter, Carry keep)
        {
            baseline = painter.TakeState();
            unsaved = baselineUnsaved = painter.HasUnsavedWork;
            if (keep != null)
            {
                // A livery that brought its own symmetry keeps it; otherwise the user's settings travel.
                if (painter.SymmetrySettings == null)
                {
                    mirror = keep.Mirror;
                    radialMode = keep.Radial;
                    radialCount = keep.Count;
                }
                SetTool(keep.Tool);
                SetColour(keep.Colour);
                color2 = keep.Second;
                if (keep.Baseline != null) baseline = keep.Baseline;
                baselineUnsaved = keep.BaselineDirty;
                unsaved = keep.Dirty;
                recoloured = keep.Recoloured ?? new Dictionary<string, TuState>();
                // A camouflage pack is placed again for this craft; other fitted liveries open the fit panel.
                if (keep.CamoOnly) RefitCamo();
                else if (keep.AdjustImported) fitPending = true;
            }
            carry = null;
            Camera.onPreCull += LightFor;
            Camera.onPostRender += RestoreLight;
            ready = true;
            visible = true;
            focusStale = true;
            EditorGuard.Hold("studio", true);
            if (painter.RecoveredNotice != null)
            {
                status = painter.RecoveredNotice;
                painter.RecoveredNotice = null;
            }
            else if (keep == null && painter.ColourNotice != null)
            {
                status = painter.ColourNotice;
            }
            if (keep == null)
            {
                // The guide opens by itself once, the first time the studio is used.
                if (!guideSeen)
                {
                    guideSeen = true;
                    guidePage = 0;
                    SavePrefs();
                }
                OfferRecovery();
                // A missing livery is explained after the recovery question, once that is answered.
                string lost = painter.MissingLivery;
                if (lost != null) ExplainMissingLivery(lost);
            }
            Debug.Log("[Studio] open" + (keep == null ? "" : " after a switch") + ", unsaved " + unsaved);
        }

        /// <summary>
        /// Reports an opening that failed. The studio that was being built is removed, the launcher
        /// goes back off and the painter says why, since there is no studio status line to show it.
        /// </summary>
        private void OpenFailed(string message)
        {
            Debug.LogWarning("[Studio] open failed: " + message);
            Paint3D half = Instance;
            if (half != null && !half.ready)
            {
                half.visible = false;
                Destroy(half.gameObject);
            }
            LiveryPainter painter = LiveryPainter.Instance;
            if (painter == null) return;
            painter.StudioClosed(painter.HasUnsavedWork);
            painter.Notify("Livery Studio couldn't open: " + message);
        }

        /// <summary>
        /// Frees what the build made: the scene objects, the copied and new materials, the baked and
        /// overlay meshes, the textures and the render targets. The scene lights are given back and
        /// the editor is released, so a second opening starts from nothing.
        /// </summary>
        private void OnDestroy()
        {
            Camera.onPreCull -= LightFor;
            Camera.onPostRender -= RestoreLight;
            foreach (Light l in mutedLights) if (l != null) l.enabled = true;
            mutedLights.Clear();
            EditorGuard.Release("studio");
            foreach (GameObject o in objects) if (o != null) Destroy(o);
            objects.Clear();
            foreach (Material m in raised) if (m != null) Destroy(m);
            raised.Clear();
            foreach (Mesh m in posed) if (m != null) Destroy(m);
            posed.Clear();
            foreach (Clone c in cloneOrder)
            {
                if (c.overlay != null) Destroy(c.overlay);
                if (c.skin != null) foreach (Material m in c.skin) if (m != null) Destroy(m);
                if (c.excluded != null)
                {
                    MeshFilter tinted = c.excluded.GetComponent<MeshFilter>();
                    if (tinted != null && tinted.sharedMesh != null) Destroy(tinted.sharedMesh);
                    if (c.excluded.sharedMaterial != null) Destroy(c.excluded.sharedMaterial);
                }
            }
            cloneOrder.Clear();
            byCollider.Clear();
            for (int v = 0; v < 4; v++)
            {
                foreach (CrispShown shown in crispShown[v].Values)
                    foreach (UnityEngine.Object owned in shown.owned) if (owned != null) Destroy(owned);
                crispShown[v].Clear();
                foreach (PartPicture picture in partPictures[v]) if (picture.Texture != null) Destroy(picture.Texture);
                partPictures[v].Clear();
                if (preview[v] != null) Destroy(preview[v]);
                preview[v] = null;
            }
            if (rt != null) { rt.Release(); Destroy(rt); rt = null; }
            if (ballRt != null) { ballRt.Release(); Destroy(ballRt); ballRt = null; }
            foreach (Texture2D t in thumbs.Values) if (t != null) Destroy(t);
            thumbs.Clear();
            foreach (Texture2D t in fileThumbs.Values) if (t != null) Destroy(t);
            fileThumbs.Clear();
            foreach (Texture2D t in fontSamples.Values) if (t != null) Destroy(t);
            fontSamples.Clear();
            ClearExplorerPictures();
            liveries.Clear();
            if (svTexture != null) Destroy(svTexture);
            if (hueTexture != null) Destroy(hueTexture);
            if (stamp != null) Destroy(stamp);
            if (Instance == this) Instance = null;
        }

        // ------------------------------------------------------------------
        // The frame
        // ------------------------------------------------------------------

        /// <summary>
        /// Runs once a frame while the studio is shown. An error is logged once per message and shown
        /// in the status line, so a fault in one part of the frame does not stop the others for good.
        /// </summary>
        private void Update()
        {
            if (!ready || !visible) return;
            try
            {
                SizeView();
                ReleaseStuckDrags();
                // An object whose redraw waited for a panel drag is drawn once that drag has ended.
                if (ui == null || ui.ActiveDrag == null) RenderPending();
                RefreshLine();
                RedrawTransform();
                RedrawImported();
                if (rebuildPending && !EditInProgress()) RebuildViews();
                UpdateFillPreview();
                AutosaveTick();
                ExplainPendingMissingLivery();
                LoadOneThumb();
                LoadExplorerThumbnail();
                RenderOneSample();
                for (int v = 0; v < 4; v++) Flush(v, true);
                UpdateCrisp();
                UpdateCamera();
            }
            catch (Exception ex)
            {
                if (guiError != ex.Message)
                {
                    guiError = ex.Message;
                    Debug.LogError("[Studio] frame error: " + ex);
                }
                status = "Interface error (details in KSP.log): " + ex.Message;
            }
        }

        /// <summary>
        /// Keeps the render target the size of the view on screen, so the picture is never stretched
        /// and framing uses the view's true shape. The craft is framed the first time the view has a
        /// size.
        /// </summary>
        private void SizeView()
        {
            if (layout == null || cam == null) return;
            int w = Mathf.Clamp(Mathf.RoundToInt(layout.View.w * layout.Scale), 64, 4096);
            int h = Mathf.Clamp(Mathf.RoundToInt(layout.View.h * layout.Scale), 64, 4096);
            if (rt == null || rt.width != w || rt.height != h)
            {
                RenderTexture old = rt;
                rt = new RenderTexture(w, h, 24);
                cam.targetTexture = rt;
                cam.aspect = (float)w / h;
                if (old != null) { old.Release(); Destroy(old); }
            }
            if (frameWhenSized)
            {
                frameWhenSized = false;
                FrameCraft();
            }
        }

        /// <summary>
        /// After a change to the masked surfaces, every triangle is given its view again from the
        /// current protected set, so masked surfaces stop taking paint and come back when unmasked.
        /// The paint itself stays where it is.
        /// </summary>
        private void RebuildViews()
        {
            rebuildPending = false;
            for (int v = 0; v < 4; v++)
            {
                Array.Clear(owner[v], 0, owner[v].Length);
                Array.Clear(facet[v], 0, facet[v].Length);
                for (int i = 0; i < depth[v].Length; i++) depth[v][i] = float.MinValue;
            }
            int skipped = 0;
            // Surfaces under others are found again from the new owners, so the old marks go first.
            foreach (Clone c in cloneOrder) c.stacked = null;
            foreach (Clone c in cloneOrder) skipped += AssignViews(c);
            SeparateStacked();
            HideUnseenSides();
            OverlapSeams();
            // The fill views were pictured from the old owners, so they are made again on the next fill,
            // and the imported livery is drawn again onto the new owners.
            fillViews = null;
            ClearFillPreview();
            RebuildUnderlay();
            for (int v = 0; v < 4; v++) MarkAll(v);
            Debug.Log("[Studio] views rebuilt for the masked surfaces, " + skipped + " triangles left out");
        }

        /// <summary>
        /// Places the camera on its orbit: turned by pitch and yaw, dist back from the target, which
        /// already includes Shift. The clip planes follow the distance, so a far orbit keeps the whole
        /// craft and a close one keeps its surface.
        /// </summary>
        private void UpdateCamera()
        {
            if (cam == null) return;
            Quaternion turn = Quaternion.Euler(Mathf.Clamp(pitch, -85f, 85f), yaw, 0f);
            cam.transform.rotation = turn;
            cam.transform.position = target - turn * Vector3.forward * dist;
            cam.nearClipPlane = Mathf.Max(0.1f, dist * 0.01f);
            cam.farClipPlane = Mathf.Max(200f, dist + craftBounds.size.magnitude * 2f);
        }

        /// <summary>
        /// Before the studio camera culls: the scene's own lights that reach the clones' layer are
        /// switched off, so only the studio lamp lights the craft, and the lamp follows the camera.
        /// Flat lighting shines straight along the view, so paint shows its true colour; soft lighting
        /// comes from above and to the side, so the shine of materials shows.
        /// </summary>
        private void LightFor(Camera c)
        {
            if (c != cam || cam == null || lamp == null) return;
            // Lights come and go with the editor scene, so the list is taken again every two seconds.
            if (Time.realtimeSinceStartup - lightsListedAt > 2f)
            {
                sceneLights = FindObjectsOfType<Light>();
                lightsListedAt = Time.realtimeSinceStartup;
            }
            foreach (Light l in sceneLights)
            {
                if (l == null || l == lamp || !l.enabled || (l.cullingMask & (1 << CloneLayer)) == 0) continue;
                l.enabled = false;
                mutedLights.Add(l);
            }
            lamp.enabled = true;
            lamp.transform.rotation = softLight ? cam.transform.rotation * Quaternion.Euler(35f, -25f, 0f) : cam.transform.rotation;
        }

        /// <summary>
        /// After the studio camera has rendered, also after a thumbnail capture: the scene lights
        /// muted for it are switched back on.
        /// </summary>
        private void RestoreLight(Camera c)
        {
            if (c == null || c != cam) return;
            foreach (Light l in mutedLights) if (l != null) l.enabled = true;
            mutedLights.Clear();
        }

        /// <summary>
        /// Turns the camera onto the rocket's nose (true) or its engines (false), along the craft's
        /// long axis, and frames the craft from there.
        /// </summary>
        private void ShowEnd(bool end)
        {
            Face(end ? frames[0].up : -frames[0].up);
            FrameCraft();
        }

        // ------------------------------------------------------------------
        // Handing the work to the painter
        // ------------------------------------------------------------------

        /// <summary>
        /// Stores the open work in the painter: a layer move still open is kept, a drag is finished,
        /// then the layer records, the objects, the symmetry with its mask and, while it is applied,
        /// the camouflage go into the painter, and each view's paint replaces the view's "3D paint"
        /// layers, which Apply cuts into pieces. A studio that is still being built has nothing to give.
        /// </summary>
        internal void Commit()
        {
            LiveryPainter painter = LiveryPainter.Instance;
            if (painter == null || !ready) return;
            EndSheetTransform(true);
            FinishDrag();
            RenderPending();
            RenderPoints();
            StoreSheets(painter);
            painter.ObjectRecords.Clear();
            foreach (PaintObject o in paintObjects)
            {
                byte[] png;
                ConfigNode node = ObjectToNode(o, out png);
                painter.ObjectRecords.Add(new LiveryObjectRecord { node = node, png = png });
            }
            painter.SymmetrySettings = SaveSymmetry();
            if (CamoSheet() != null) RememberCamo(true);
            for (int v = 0; v < 4; v++) painter.ReplacePaintLayers(v, PaintLayers(painter, v));
        }

        /// <summary>
        /// One view's work as painter layers. The visible paint layers go in layers named "3D paint",
        /// one per material used, which LoadExisting can read back when no layer records were stored.
        /// The objects not tied to a part go in "3D paint objects" layers in the same way, and each
        /// object wrapped round a part gets a layer of its own anchored to that part, so Apply puts it
        /// on that part only. Masked pixels are left out of all of them.
        /// </summary>
        private List<LiveryPaintLayer> PaintLayers(LiveryPainter painter, int v)
        {
            List<LiveryPaintLayer> made = new List<LiveryPaintLayer>();
            if (px[v] == null) return made;
            int w = cw[v], h = ch[v];
            Color32[] pixels;
            byte[] materials;
            Flatten(v, out pixels, out materials);
            HideMasked(v, pixels, materials, 0, 0, w - 1, h - 1);
            AddByMaterial(made, v, pixels, materials, "3D paint", null);
            // The objects not tied to a part share one frame, made for the first of them.
            Color32[] loose = null;
            byte[] looseMaterials = null;
            foreach (PaintObject o in paintObjects)
            {
                if (!o.visible || o.src == null || !PaintsView(o, v)) continue;
                Part host = o.wrap != null ? o.wrap.part : null;
                if (host == null)
                {
                    if (loose == null)
                    {
                        loose = new Color32[w * h];
                        looseMaterials = new byte[w * h];
                    }
                    CompositeObject(o, v, loose, looseMaterials, 0, 0, w - 1, h - 1, 1, 0);
                    continue;
                }
                Color32[] own = new Color32[w * h];
                byte[] ownMaterials = new byte[w * h];
                CompositeObject(o, v, own, ownMaterials, 0, 0, w - 1, h - 1, 1, 0);
                HideMasked(v, own, ownMaterials, 0, 0, w - 1, h - 1);
                AddByMaterial(made, v, own, ownMaterials, "3D paint objects", layer => painter.AnchorObjectLayer(layer, host));
            }
            if (loose != null)
            {
                HideMasked(v, loose, looseMaterials, 0, 0, w - 1, h - 1);
                AddByMaterial(made, v, loose, looseMaterials, "3D paint objects", null);
            }
            return made;
        }

        /// <summary>
        /// Splits a view's pixels by material into whole-frame layers, one for each material that has
        /// any visible pixel, carrying that material's values. Each layer remembers the frame it was
        /// made for, so the painter refits it when the craft changes.
        /// </summary>
        private void AddByMaterial(List<LiveryPaintLayer> into, int v, Color32[] pixels, byte[] materials, string name,
            Action<LiveryPaintLayer> anchor)
        {
            Dictionary<byte, Color32[]> parts = new Dictionary<byte, Color32[]>();
            for (int i = 0; i < pixels.Length; i++)
            {
                if (pixels[i].a == 0) continue;
                Color32[] part;
                if (!parts.TryGetValue(materials[i], out part)) parts[materials[i]] = part = new Color32[pixels.Length];
                part[i] = pixels[i];
            }
            List<byte> order = new List<byte>(parts.Keys);
            order.Sort();
            foreach (byte m in order)
            {
                PaintMat mat = mats[Mathf.Clamp(m, 0, mats.Count - 1)];
                Texture2D canvas = PaintKit.NewCanvas(cw[v], ch[v]);
                canvas.SetPixels32(parts[m]);
                canvas.Apply();
                LiveryPaintLayer layer = new LiveryPaintLayer
                {
                    name = name, canvas = canvas, matSpec = mat.spec, matGloss = mat.gloss, matMetal = mat.metal,
                    hasFrame = true, frameCentre = frames[v].centre, frameSize = new Vector2(frames[v].width, frames[v].height)
                };
                if (anchor != null) anchor(layer);
                into.Add(layer);
            }
        }

        /// <summary>
        /// The mask of one view as a test over another frame's 0..1 coordinates, for cutting paint
        /// pieces: a point is cut when it lands on a masked pixel of the studio's own frame for that
        /// view. Null when the view has no mask.
        /// </summary>
        internal Func<float, float, bool> MaskCut(int view, LiveryFrame frame)
        {
            if (!ready || view < 0 || view > 3 || frame == null) return null;
            bool[] off = keepOff[view];
            if (off == null || Array.IndexOf(off, true) < 0) return null;
            LiveryFrame mine = frames[view];
            int w = cw[view], h = ch[view];
            return (u, v) =>
            {
                Vector2 at = UV(mine, frame.Point(u, v));
                if (at.x < 0f || at.x >= 1f || at.y < 0f || at.y >= 1f) return false;
                return off[Mathf.Min(h - 1, (int)(at.y * h)) * w + Mathf.Min(w - 1, (int)(at.x * w))];
            };
        }

        /// <summary>
        /// Takes a picture offered by another mod and makes it the picture to place: a selected image
        /// takes it in place, otherwise the image tool gets it and the next click puts it on the
        /// aircraft. The bytes are read as a picture file is, by ReadPicture, so other mods get the same
        /// formats, refusals and shrinking. False with a reason when the studio isn't ready or the
        /// picture can't be used.
        /// </summary>
        internal bool OfferImage(byte[] png, string name, out string problem)
        {
            problem = null;
            if (!Visible) { problem = "Livery Studio isn't open."; return false; }
            Color32[] pixels;
            int w, h;
            if (!ReadPicture(png, name, out pixels, out w, out h, out problem)) return false;
            string label = string.IsNullOrEmpty(name) ? "Picture" : name.Trim();
            if (label.Length == 0) label = "Picture";
            // A selected image is replaced in place, the same as choosing a file for it.
            bool inPlace = selected != null && selected.kind == ObjKind.Image && tool == Tool.Select;
            if (!inPlace) SetTool(Tool.Image);
            PaintObject target = inPlace ? selected : templates[(int)ObjKind.Image];
            // A picture set by code is never part of a gesture the user is making.
            gestureOpen = false;
            Edit(target, () => SetPicture(target, pixels, w, h, label));
            filesOpen = false;
            if (IsTemplate(target))
            {
                creating = ObjKind.Image;
                status = "Click the aircraft to place " + label + ".";
            }
            Debug.Log("[Studio] picture offered: " + label + " (" + w + " x " + h + ")");
            return true;
        }

        /// <summary>The livery's saved file under its current name, or null when there is none.</summary>
        private string SavedLiveryPath()
        {
            if (LiveryPainter.Instance == null) return null;
            string path = configPath();
            return File.Exists(path) ? path : null;
        }

        // ------------------------------------------------------------------
        // Jobs
        // ------------------------------------------------------------------

        /// <summary>
        /// Runs one sequence of steps after another under one bar: the first fills its first half,
        /// the second its second half. Labels and the flags of each step are kept.
        /// </summary>
        private static IEnumerable<WorkStep> Chain(IEnumerable<WorkStep> a, IEnumerable<WorkStep> b)
        {
            foreach (WorkStep step in a)
            {
                WorkStep half = step;
                half.Fraction = 0.5f * step.Fraction;
                yield return half;
            }
            foreach (WorkStep step in b)
            {
                WorkStep half = step;
                half.Fraction = 0.5f + 0.5f * step.Fraction;
                yield return half;
            }
        }

        /// <summary>
        /// The craft's share of a save-and-apply, run after the save under the same bar: the studio
        /// closes without an autosave, since the work was just saved, and the painter is asked to
        /// apply the livery saved under the settled name, with the prompts the user confirmed. The
        /// painter refuses if that name no longer is the loaded, unchanged livery.
        /// </summary>
        private static IEnumerable<WorkStep> ApplyCraftSteps(LiveryPainter painter, ShipConstruct craft, string title,
            string missingPreset, bool misorientedPaint)
        {
            yield return WorkStep.Blocking(1f, "Closing the studio");
            Paint3D studio = Instance;
            if (studio != null)
            {
                studio.unsaved = studio.baselineUnsaved = false;
                studio.recoloured.Clear();
                studio.applying = true;
                studio.Shut();
            }
            painter.RequestStudioApply(craft, missingPreset, misorientedPaint, title, null);
        }

        /// <summary>
        /// Puts saved colours back on one colour section of a part's texture switch module, through
        /// the module's own setSectionColors, as Discard does for parts recoloured in this session.
        /// </summary>
        private static void TuSet(PartModule m, string section, Array colours)
        {
            if (m == null || colours == null) return;
            MethodInfo set = m.GetType().GetMethod("setSectionColors", BindingFlags.Public | BindingFlags.Instance);
            if (set == null)
            {
                Debug.LogWarning("[Studio] " + m.moduleName + " can't take colours back: no setSectionColors");
                return;
            }
            set.Invoke(m, new object[] { section, colours });
        }

        /// <summary>
        /// Trades everything a Step holds with the live state, so the same Step undoes a change and,
        /// swapped again, redoes it. Pixels come before the layer list, so a merge gets its lower
        /// layer's pixels back before the upper layer returns to the list. Each kind of content is
        /// exchanged in place: pixels and materials per layer and view, masks per view, the layer
        /// list, part colours, taken imported layers, objects, placements, camouflage, the masked
        /// surfaces, the fit box and whether a line chain was open and where it went on from.
        /// </summary>
        private void Swap(Step s)
        {
            if (s == null) return;
            LiveryPainter painter = LiveryPainter.Instance;
            // Sheets are found in the live list or in the list the step brings back.
            Func<int, Sheet> sheetOf = id =>
            {
                Sheet found = SheetById(id);
                if (found == null && s.sheetList != null)
                    foreach (SheetState state in s.sheetList.Sheets) if (state.Sheet.id == id) found = state.Sheet;
                return found;
            };
            bool[] touched = new bool[4];
            foreach (int key in new List<int>(s.px.Keys))
            {
                Sheet sheet = sheetOf(key / 4);
                int v = key % 4;
                if (sheet == null) continue;
                Color32[] livePixels = PixelsOf(sheet, v);
                byte[] liveMaterials = MaterialsOf(sheet, v);
                byte[] storedMaterials;
                s.mi.TryGetValue(key, out storedMaterials);
                SetPixels(sheet, v, s.px[key], storedMaterials);
                s.px[key] = livePixels;
                s.mi[key] = liveMaterials;
                touched[v] = true;
            }
            if (s.sheetList != null)
            {
                SheetList now = ListNow();
                RestoreList(s.sheetList);
                s.sheetList = now;
                for (int v = 0; v < 4; v++) touched[v] = true;
            }
            foreach (int v in new List<int>(s.keep.Keys))
            {
                bool[] live = keepOff[v];
                keepOff[v] = s.keep[v];
                s.keep[v] = live;
                touched[v] = true;
                maskSerial++;
            }
            foreach (TuState state in s.tu)
            {
                Array live = TuGet(state.module, state.section);
                TuSet(state.module, state.section, state.colors);
                if (live != null) state.colors = live;
            }
            bool underlay = false;
            if (painter != null)
            {
                foreach (int v in new List<int>(s.flat.Keys))
                {
                    List<LiveryPaintLayer> layers = s.flat[v];
                    if (layers == null || layers.Count == 0) continue;
                    if (painter.FlatLayersOf(v).Contains(layers[0])) s.flat[v] = painter.TakeFlatLayers(v);
                    else painter.RestoreFlatLayers(v, layers);
                    underlay = true;
                }
                foreach (int v in new List<int>(s.named.Keys))
                {
                    List<KeyValuePair<int, LiveryPaintLayer>> taken = s.named[v];
                    if (taken == null || taken.Count == 0) continue;
                    if (painter.FlatLayersOf(v).Contains(taken[0].Value)) s.named[v] = painter.TakeNamed(v, taken[0].Value.name);
                    else painter.PutBack(v, taken);
                    underlay = true;
                }
            }
            if (s.objs != null)
            {
                List<PaintObject> live = paintObjects;
                paintObjects = s.objs;
                s.objs = live;
                // The selection follows its object by id into the list that is live now.
                int picked = selected != null ? selected.id : 0;
                selected = picked == 0 ? null : paintObjects.Find(o => o.id == picked);
                pointRender = pendingRender = null;
                renaming = null;
                for (int v = 0; v < 4; v++) touched[v] = true;
            }
            if (s.placed != null)
            {
                List<LiveryPaintLayer> layers = new List<LiveryPaintLayer>();
                foreach (Placed p in s.placed) layers.Add(p.Layer);
                List<Placed> live = PlacementsOf(layers);
                RestorePlacements(s.placed);
                s.placed = live;
            }
            if (s.hasCamo && painter != null)
            {
                ConfigNode live = painter.CamoSettings;
                painter.CamoSettings = s.camo;
                s.camo = live;
                // The card takes up the settings that are live again.
                RecallCamo();
            }
            if (s.protection != null && painter != null)
            {
                s.protection = KeepOffData.SwapGeometry(painter.ProtectedParts, s.protection);
                rebuildPending = true;
            }
            if (s.fitBox != null)
            {
                for (int v = 0; v < 4 && v < s.fitBox.Length; v++)
                {
                    float[] live = fitBox[v];
                    fitBox[v] = s.fitBox[v];
                    s.fitBox[v] = live;
                }
            }
            // Whether a line chain was open and where it went on from, as BeginStroke recorded them.
            bool chained = chainActive;
            Vector3 chainEnd = lineLastHit;
            chainActive = s.hasChain;
            lineLastHit = s.chain;
            s.hasChain = chained;
            s.chain = chainEnd;
            if (underlay) RebuildUnderlay();
            for (int v = 0; v < 4; v++) if (touched[v]) MarkAll(v);
        }

        // ------------------------------------------------------------------
        // The pointer in the 3D view
        // ------------------------------------------------------------------

        /// <summary>A left press in the view is being followed to its release.</summary>
        private bool viewPressed;
        /// <summary>Where a Shift stroke is measured from, and the direction it locked to (zero until fixed).</summary>
        private Vector2 strokeOrigin, strokeAxis;
        /// <summary>Where the right button went down, so a right-click can be told from a right-drag.</summary>
        private Vector2 rightPress;

        /// <summary>
        /// Routes one event in the 3D view. A left press goes to the first thing that takes it: a
        /// click-to-paste, matching, pins, the fit box, the layer-move box, an armed repeat, the
        /// polygon, a free shape, corner editing, the selection's handles, a repeat row, the imported
        /// layer's box, and then the current tool. Drags carry the gesture on and the release
        /// finishes it. The right button orbits, the middle button pans and the wheel zooms; with
        /// Shift the wheel steps the fill section instead. The pointer is kept in freePointer for the
        /// rubber bands.
        /// </summary>
        private void HandleViewport(Event e, Rect view)
        {
            Vector2 mouse = e.mousePosition;
            freePointer = mouse;
            Func<Vector2, Vector2> norm = m => new Vector2((m.x - view.x) / view.width, 1f - (m.y - view.y) / view.height);
            Vector2 normalised = norm(mouse);

            // A release counts even when a widget used the event on its way.
            if (e.rawType == EventType.MouseUp)
            {
                if (e.button == 0 && viewPressed) { viewPressed = false; LeftUp(mouse, normalised, norm); }
                // The frame's Update has already ended the orbit once the button is up, so the
                // release is not tied to it: PolyRightUp acts only on a point the press was on.
                else if (e.button == 1) { orbiting = false; if (PolygonActive) PolyRightUp(); }
                else if (e.button == 2) panning = false;
                return;
            }
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (!ui.Over(view)) return;
                    if (e.button == 0)
                    {
                        viewPressed = true;
                        LeftDown(e, mouse, normalised, view);
                    }
                    else if (e.button == 1)
                    {
                        orbiting = true;
                        rightPress = mouse;
                        if (PolygonActive) PolyRightDown(mouse, view);
                    }
                    else if (e.button == 2)
                    {
                        panning = true;
                    }
                    e.Use();
                    return;
                case EventType.MouseDrag:
                    if (orbiting && e.button == 1)
                    {
                        yaw += e.delta.x * 0.4f;
                        pitch = Mathf.Clamp(pitch + e.delta.y * 0.4f, -85f, 85f);
                        if ((mouse - rightPress).magnitude > 4f) polyRightMoved = true;
                        UpdateCamera();
                        e.Use();
                        return;
                    }
                    if (panning && e.button == 2)
                    {
                        // One screen pixel moves the target by what it spans at the target's distance:
                        // the drag's delta is in screen pixels, the view in layout units.
                        float perUnit = 2f * dist * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) / Mathf.Max(1f, view.height * layout.Scale);
                        target += (-cam.transform.right * e.delta.x + cam.transform.up * e.delta.y) * perUnit;
                        UpdateCamera();
                        e.Use();
                        return;
                    }
                    if (e.button == 0 && viewPressed)
                    {
                        LeftDrag(e, mouse, normalised, view, norm);
                        e.Use();
                    }
                    return;
                case EventType.ScrollWheel:
                    if (!ui.Over(view) || e.delta.y == 0f) return;
                    if (e.shift && Sectioning) StepSection(e.delta.y > 0f ? -1 : 1);
                    else
                    {
                        dist = Mathf.Clamp(dist * (e.delta.y > 0f ? 1.12f : 1f / 1.12f), 0.5f, 150f);
                        UpdateCamera();
                    }
                    e.Use();
                    return;
            }
        }

        /// <summary>A left press in the view, given to the first gesture that takes it.</summary>
        private void LeftDown(Event e, Vector2 mouse, Vector2 normalised, Rect view)
        {
            // A release Unity lost may have left these set; a new press starts without them.
            rowDrag = 0;
            polyDrag = -1;
            if (pasteOnClick) { PasteAtPointer(mouse); return; }
            if (MatchDown(normalised)) return;
            if (PinDown(mouse, normalised, view)) return;
            if (FitBoxDown(mouse, normalised, view)) return;
            if (xf != null && SheetDown(mouse, normalised, view)) return;
            if (RepeatDown(normalised)) return;
            if (PolygonActive) { PolyDown(mouse, normalised, view, e.shift); return; }
            if (tool == Tool.FreeShape) { FreeDown(mouse, normalised, view, e.shift); return; }
            if (PointDown(mouse, normalised, view, e.alt)) return;
            if (tool == Tool.Select)
            {
                int handle = HandleAt(mouse, view);
                if (handle >= 0) { BeginHandle(handle, normalised); return; }
            }
            if (RowDown(mouse, normalised, view)) return;
            if (GroupDown(mouse, normalised, view)) return;

            Pick p;
            switch (tool)
            {
                case Tool.Select:
                case Tool.Image:
                case Tool.Text:
                case Tool.Shape:
                    if (Raycast(ViewRay(normalised), out p)) { ObjectToolApply(p, true); return; }
                    if (tool == Tool.Select) { selected = null; group = null; }
                    ClickedUnpainted(normalised);
                    return;
                case Tool.Line:
                case Tool.Gradient:
                case Tool.Band:
                    if (CanPaint()) ToolMouseDown(mouse, normalised);
                    return;
                case Tool.Brush:
                case Tool.Eraser:
                    if (!CanPaint()) return;
                    BeginStroke();
                    stroking = true;
                    strokeAxis = Vector2.zero;
                    shiftPending = e.shift;
                    // Shift+click draws straight on from where the last stroke ended.
                    if (e.shift && lastScreen.x >= 0f)
                    {
                        strokeOrigin = lastScreen;
                        StrokeTo(lastScreen, mouse, view, true, StrokeAt);
                    }
                    else
                    {
                        strokeOrigin = mouse;
                        StrokeAt(normalised, true);
                    }
                    lastScreen = mouse;
                    return;
                case Tool.Stamp:
                    if (!CanPaint()) return;
                    if (stamp == null) { status = "Choose a picture to stamp first."; ChooseImage(true); return; }
                    if (!Raycast(ViewRay(normalised), out p)) { ClickedUnpainted(normalised); return; }
                    StampAt(p);
                    return;
                case Tool.Fill:
                    if (!CanPaint()) return;
                    if (!Raycast(ViewRay(normalised), out p)) { ClickedUnpainted(normalised); return; }
                    BeginStroke();
                    AreaFill(p, new List<Pick>(SymmetryCopies(p)));
                    EndStroke();
                    RememberColour(color);
                    return;
                case Tool.FillPart:
                case Tool.FillAll:
                    FillParts(normalised);
                    return;
                case Tool.Picker:
                    PickColour(normalised);
                    return;
                case Tool.Camo:
                    CamoDown(normalised);
                    return;
                case Tool.Protect:
                    if (maskMode == MaskMode.Wand) WandClick(normalised);
                    else if (maskMode >= MaskMode.Piece) ToggleSurface(normalised);
                    else
                    {
                        // Brush, Erase and Magic paint the mask in strokes, through the same dabs.
                        BeginStroke();
                        stroking = true;
                        strokeAxis = Vector2.zero;
                        shiftPending = false;
                        StrokeAt(normalised, true);
                        lastScreen = mouse;
                    }
                    return;
            }
        }

        /// <summary>A left drag: the gesture the press started carries on.</summary>
        private void LeftDrag(Event e, Vector2 mouse, Vector2 normalised, Rect view, Func<Vector2, Vector2> norm)
        {
            if (pinDrag != null) { DragPin(normalised); return; }
            if (fitDrag >= 0) { DragFitBox(normalised, e.shift); return; }
            if (sheetDrag >= 0) { DragSheet(normalised, e.shift); return; }
            if (repeatDrag) { RepeatDragTo(normalised); return; }
            if (polyDrag >= 0) { PolyDragTo(normalised); return; }
            if (freeHeld) { FreeDrag(normalised, e.shift); return; }
            if (vertexDrag >= 0) { DragVertex(normalised, e.shift); return; }
            if (handleDrag >= 0) { DragHandle(normalised, e.shift, e.alt); return; }
            if (rowDrag != 0) { RowDragTo(mouse); return; }
            if (groupDrag >= 0) { DragGroup(normalised, e.shift); return; }
            if (objectDrag)
            {
                Pick p;
                if (Raycast(ViewRay(normalised), out p)) ObjectToolApply(p, false);
                return;
            }
            if (ToolMouseDrag(mouse, norm)) return;
            if (!stroking) return;
            Vector2 to = mouse;
            if (shiftPending)
            {
                // The direction of a Shift drag is fixed by its first real move, to the nearest 45 degrees.
                Vector2 d = mouse - strokeOrigin;
                if (d.magnitude < 4f) return;
                float ax, ay;
                StrokeMath.Snap45(d.x, d.y, out ax, out ay);
                strokeAxis = new Vector2(ax, ay);
                shiftPending = false;
            }
            if (strokeAxis != Vector2.zero)
            {
                float x, y;
                StrokeMath.Along(strokeOrigin.x, strokeOrigin.y, strokeAxis.x, strokeAxis.y, mouse.x, mouse.y, out x, out y);
                to = new Vector2(x, y);
            }
            StrokeTo(lastScreen, to, view, false, StrokeAt);
            lastScreen = to;
        }

        /// <summary>The left button's release: every gesture still open is finished.</summary>
        private void LeftUp(Vector2 mouse, Vector2 normalised, Func<Vector2, Vector2> norm)
        {
            if (camoPressing) CamoUp(normalised);
            ToolMouseUp(mouse, norm);
            RepeatUp();
            rowDrag = 0;
            polyDrag = -1;
            freeHeld = false;
            if (stroking && tool == Tool.Brush) RememberColour(color);
            if (stroking && tool == Tool.Protect) maskSerial++;
            FinishDrag();
        }

        /// <summary>
        /// Lays dabs from one screen point to another through a dab action, spaced as the line tool
        /// spaces them: at most two render pixels apart, or a fifth of the brush on screen when that
        /// is more. A first call lays its one dab at the start; later ones start after it.
        /// </summary>
        private void StrokeTo(Vector2 from, Vector2 to, Rect view, bool first, Action<Vector2, bool> dab)
        {
            Vector2 a = new Vector2((from.x - view.x) / view.width, 1f - (from.y - view.y) / view.height);
            Vector2 b = new Vector2((to.x - view.x) / view.width, 1f - (to.y - view.y) / view.height);
            float pixels = new Vector2((b.x - a.x) * rt.width, (b.y - a.y) * rt.height).magnitude;
            float scaledBrush = size * 0.5f * rt.height / (2f * Mathf.Max(0.5f, dist) * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad));
            float spacing = Mathf.Max(Mathf.Min(2f, DabSpacing(rt.height)), scaledBrush * 0.2f);
            int steps = Mathf.Max(1, Mathf.CeilToInt(pixels / Mathf.Max(0.01f, spacing)));
            if (first) dab(a, true);
            for (int i = 1; i <= steps; i++)
            {
                // A first call that starts and ends on one point lays that one dab only.
                if (first && pixels < 0.01f) break;
                dab(Vector2.Lerp(a, b, i / (float)steps), false);
            }
        }

        /// <summary>One brush or eraser dab at a view point, with its symmetry copies.</summary>
        private void StrokeAt(Vector2 normalised, bool first)
        {
            Pick p;
            if (!Raycast(ViewRay(normalised), out p))
            {
                if (first) ClickedUnpainted(normalised);
                return;
            }
            if (CanStroke(p, first)) Dab(p, first);
            foreach (Pick q in new List<Pick>(SymmetryCopies(p)))
                if (CanStroke(q, false)) Dab(q, false);
        }

        /// <summary>
        /// A wand click: the section under the pointer, and its symmetry copies, is masked as one
        /// step, or, on an area already masked, those masked patches are cleared. What the hover
        /// preview showed is what gets masked. Shift joins the step of the last area click, so one
        /// undo takes both back.
        /// </summary>
        private void WandClick(Vector2 normalised)
        {
            Pick p;
            if (!Raycast(ViewRay(normalised), out p)) { ClickedUnpainted(normalised); return; }
            bool clear = Masked(p);
            List<SurfaceFill.Region> sections = clear ? PatchesAt(p) : PreviewedSections(p);
            if (sections == null)
            {
                sections = new List<SurfaceFill.Region>();
                List<Pick> spots = new List<Pick> { p };
                spots.AddRange(SymmetryCopies(p));
                foreach (Pick spot in spots)
                {
                    SurfaceFill.Region section = SectionAt(spot, true);
                    if (section != null) sections.Add(section);
                }
            }
            ClearFillPreview();
            BeginStroke();
            if ((Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) && lastAreaFill != null
                && undo.Count > 0 && undo[undo.Count - 1] == lastAreaFill)
            {
                undo.RemoveAt(undo.Count - 1);
                stroke = lastAreaFill;
            }
            int changed = 0;
            foreach (SurfaceFill.Region section in sections)
                for (int v = 0; v < 4; v++)
                {
                    bool[] mask = section.Mask[v];
                    if (mask == null) continue;
                    bool[] off = MaskToChange(v);
                    int[] r = section.Box[v];
                    for (int y = r[1]; y <= r[3]; y++)
                        for (int x = r[0]; x <= r[2]; x++)
                        {
                            int i = y * cw[v] + x;
                            if (!mask[i] || off[i] == !clear) continue;
                            off[i] = !clear;
                            changed++;
                        }
                    Mark(v, r[0], r[1], r[2], r[3]);
                }
            lastAreaFill = stroke;
            EndStroke();
            maskSerial++;
            status = changed == 0 ? "Nothing to " + (clear ? "clear" : "mask") + " here."
                : clear ? "Mask cleared from that section." : "Section masked. Shift+click adds more to it.";
        }

        /// <summary>
        /// A Whole surface click: the piece (one connected part of a mesh) or the whole mesh under the
        /// pointer stops taking paint, or, on a masked surface, takes paint again. The masked glass and
        /// refused parts are hit as well, so they can be brought back.
        /// </summary>
        private void ToggleSurface(Vector2 normalised)
        {
            Clone clone;
            int triangle;
            if (!RawHit(normalised, out clone, out triangle) || clone.key == null) { status = "Click a surface of the aircraft."; return; }
            HashSet<string> rules = LiveryPainter.Instance.ProtectedParts;
            string piece = clone.island != null && triangle >= 0 && triangle < clone.island.Length
                ? clone.key + "#" + clone.island[triangle] : null;
            if (rules.Contains(clone.key)) ToggleProtect(clone.key, true);
            else if (piece != null && rules.Contains(piece)) ToggleProtect(piece, false);
            else if (maskMode == MaskMode.Mesh || piece == null) ToggleProtect(clone.key, true);
            else ToggleProtect(piece, false);
        }

        /// <summary>
        /// Part and Aircraft fills. As decal paint they cover every pixel of the clicked part and its
        /// symmetry copies, or of the whole aircraft, with the colour, opacity and material, as one
        /// step. As part recolour they change the parts' own paint instead.
        /// </summary>
        private void FillParts(Vector2 normalised)
        {
            bool all = tool == Tool.FillAll;
            Pick p = default(Pick);
            if (!all && !Raycast(ViewRay(normalised), out p)) { ClickedUnpainted(normalised); return; }
            List<Pick> spots = new List<Pick>();
            if (!all)
            {
                spots.Add(p);
                spots.AddRange(SymmetryCopies(p));
            }
            if (turdFill)
            {
                List<Part> parts = new List<Part>();
                if (all) parts.AddRange(partIndex);
                else foreach (Pick spot in spots) if (!parts.Contains(spot.clone.part)) parts.Add(spot.clone.part);
                TurdFill(parts);
                return;
            }
            if (!CanPaint()) return;
            HashSet<int> ids = new HashSet<int>();
            foreach (Pick spot in spots) ids.Add(spot.clone.partId);
            Color32 made = new Color32((byte)(color.r * 255 + 0.5f), (byte)(color.g * 255 + 0.5f), (byte)(color.b * 255 + 0.5f), (byte)(255 * opacity));
            byte material = CurrentMaterial();
            BeginStroke();
            for (int v = 0; v < 4; v++)
            {
                int w = cw[v], h = ch[v];
                int x0 = w, y0 = h, x1 = -1, y1 = -1;
                // Masked pixels keep what they have, as they do under the brush.
                bool[] off = keepOff[v];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        int i = y * w + x;
                        int who = owner[v][i];
                        if (who == 0 || (!all && !ids.Contains(who)) || (off != null && off[i])) continue;
                        if (x1 < 0) Snapshot(v);
                        if (opacity >= 1f) px[v][i] = made;
                        else Blend(ref px[v][i], new Color32(made.r, made.g, made.b, 255), opacity);
                        if (opacity > 0.35f) mi[v][i] = material;
                        x0 = Mathf.Min(x0, x); x1 = Mathf.Max(x1, x);
                        y0 = Mathf.Min(y0, y); y1 = Mathf.Max(y1, y);
                    }
                if (x1 >= 0) Mark(v, x0, y0, x1, y1);
            }
            EndStroke();
            RememberColour(color);
            status = all ? "Filled the aircraft." : "Filled " + (ids.Count == 1 ? "the part." : ids.Count + " parts.");
        }

        /// <summary>
        /// The eyedropper: takes the colour the clicked surface shows into the colour being edited,
        /// and with Colour + material also the paint's material.
        /// </summary>
        private void PickColour(Vector2 normalised)
        {
            Pick p;
            if (!Raycast(ViewRay(normalised), out p)) { ClickedUnpainted(normalised); return; }
            int v = p.view, i = PixelAt(p, cw[v], ch[v]);
            Color32 shown = ShownOn(p.clone, v)[i];
            if (shown.a == 0) { status = "There is no paint here to pick up."; return; }
            Color picked = shown;
            picked.a = 1f;
            SetTargetColour(picked);
            RememberColour(picked);
            string what = "#" + ColorUtility.ToHtmlStringRGB(picked);
            if (pickMaterial && MaterialShaders)
            {
                // The material beside the colour the clone shows: its part picture's, or the view's.
                byte[] materials = cmi[v];
                foreach (PartPicture picture in partPictures[v])
                    if (picture.Users.Contains(p.clone)) { materials = picture.Materials; break; }
                PaintMat mat = mats[Mathf.Clamp(materials[i], 0, mats.Count - 1)];
                customMaterial = mat.spec >= 0f;
                if (customMaterial)
                {
                    spec = mat.spec;
                    gloss = mat.gloss;
                    metal = mat.metal;
                }
                what += " with " + (customMaterial ? MaterialLabelFor(spec, gloss, metal).ToLowerInvariant() : "the plain") + " material";
            }
            status = "Picked " + what + ".";
        }

        /// <summary>
        /// Stamps the chosen picture into the active paint layer at the pick, at the stamp's width,
        /// angle and opacity, in the paint colour when asked, and into its symmetry copies: turned
        /// round the ring for radial symmetry, mirrored across the plane otherwise, reading reversed
        /// on the far side only while Mirror picture is on. All copies are one step.
        /// </summary>
        private void StampAt(Pick p)
        {
            Color32[] pixels = stamp.GetPixels32();
            int w = stamp.width, h = stamp.height;
            float height = stampW > 0 ? stampSize * stampH / stampW : stampSize * h / Mathf.Max(1, w);
            Func<Pick, float, bool, PaintObject> at = (spot, turn, reversed) => new PaintObject
            {
                kind = ObjKind.Image, src = pixels, sw = w, sh = h, widthM = stampSize, heightM = height,
                rotation = turn, reflected = reversed, opacity = opacity, useTint = stampUsesPaint, tint = color,
                mat = CurrentMaterial(), view = spot.view, world = spot.point, normal = spot.normal, uv = spot.uv,
                surfaceFit = ImageSurface.Flat, lockAspect = true, name = "Stamp"
            };
            List<PaintObject> made = new List<PaintObject> { at(p, stampRotation, false) };
            foreach (Pick q in new List<Pick>(SymmetryCopies(p)))
            {
                if (RadialOn)
                    made.Add(at(q, Turned(p.view, stampRotation, q.view, RingAngle(p.point, q.point), null), false));
                else
                    made.Add(at(q, MirroredRotation(p.view, stampRotation, q.view, MirrorNormal, true),
                        stampMirror && StampFlips(p.view, stampRotation, q.view, MirrorNormal)));
            }
            BeginStroke();
            foreach (PaintObject o in made) BakeObjectPixels(o);
            EndStroke();
            status = made.Count == 1 ? "Stamped." : "Stamped " + made.Count + " times.";
        }

        // ------------------------------------------------------------------
        // Commands, menus and small helpers
        // ------------------------------------------------------------------

        /// <summary>
        /// A heading in the file window's column of places: a small bold dim label in the column's
        /// left inset, moving y past it.
        /// </summary>
        private void Label(string text, ref float y)
        {
            y += 8f;
            Widgets.Label(new Rect(PlacesArea().x + 10f, y, 170f, 18f), text, Theme.Dim, 11, true, TextAnchor.MiddleLeft, false);
            y += 22f;
        }

        /// <summary>
        /// Steps the fill section by d: with Auto, d stops away from the one Auto picked; without, the
        /// Detail moves by 5 % the other way, since a larger section is a coarser one. What is on show
        /// is redrawn at the new step.
        /// </summary>
        private void StepSection(int d)
        {
            if (fillAuto) sectionStep += d;
            else fillDetail = Mathf.Clamp01(fillDetail - 0.05f * d);
            if (exploredSpots.Count > 0) ShowExplored();
        }

        /// <summary>Sets the paint colour and the hex text that names it.</summary>
        private void SetColour(Color c)
        {
            color = c;
            hex = ColorUtility.ToHtmlStringRGB(c);
        }

        /// <summary>
        /// Runs a picture source another mod added. Its own action is expected to hand a picture to
        /// OfferImage; anything it throws is shown instead of breaking the studio.
        /// </summary>
        private void OpenSource(StudioApi.Source s)
        {
            if (s == null || s.Open == null) return;
            menu = null;
            try { s.Open(); }
            catch (Exception ex)
            {
                status = s.Label + " couldn't open: " + ex.Message;
                Debug.LogWarning("[Studio] picture source " + s.Id + ": " + ex);
            }
        }
    }
}

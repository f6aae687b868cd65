/*
 * Draws the layers panel, builds the per-part preview textures and places symmetric copies for a
 * livery painter. All of it lives in one partial MonoBehaviour, so the members share its object
 * and sheet lists and its per-view arrays. The panel lists paint objects top first, then paint
 * layers and imported groups, and its buttons edit the same paintObjects and sheets lists that the
 * compositor reads. PartPictureSteps groups a view's meshes by the exact set of layers they wear
 * and gives each set one texture; UpdatePartPictures then recomposes only a dirty box of each, and
 * Upload sends it. Symmetry settings are read once, from saved data or the editor, then stamped
 * onto each object and used to place and keep ring and mirror copies in step.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace LiveryStudio
{
    public sealed partial class Paint3D : MonoBehaviour
    {
        /// <summary>
        /// Draws one frame of the layers panel inside box: a scrolling list above a 38-pixel action
        /// bar. The bar's buttons act on the selected object or, when nothing is selected, on the
        /// active paint layer.
        /// </summary>
        private void DrawLayersPanel(Box2 box)
        {
            PanelHeader(box, "Layers", true, false);
            Rect list = new Rect(box.x + 2, box.y + FitRow + 2, box.w - 4,
                                 box.h - FitRow - 38 - 2);
            const float Row = 34f;
            // Counts every row the list can hold so the scroll content is tall enough: one per
            // object and per paint layer, plus an imported-layers header and, while it is open,
            // one row per group. With 3 objects, 2 layers and 4 open groups that is 3+2+1+4 = 10
            // rows of 34 pixels below the mask rows.
            int rows = paintObjects.Count + sheets.Count
                     + (importedLayers > 0 ? 1 + (importedOpen ? GroupNames().Count : 0) : 0);
            float maskH = MaskRowsHeight(34f);
            layerScroll = BeginScroll(list, layerScroll, maskH + rows * Row);
            float row = list.width - 18;    // room left of the scrollbar
            // The mask rows come first. layerY is where the object rows begin, and firstY keeps
            // that start for the drag pass after the loop.
            float layerY = MaskRows(0, row, Row);
            float firstY = layerY;

            // Walks the list backwards, so the last object, which ComposePart paints last and so
            // on top, is listed first.
            for (int i = paintObjects.Count - 1; i >= 0; --i)
            {
                PaintObject o = paintObjects[i];
                Rect b = new Rect(2, layerY, row, 32);
                if (o == selected) Widgets.Fill(b, Theme.AccentSoft);
                else if (ui.Over(b)) Widgets.Fill(b, Theme.Hover);

                Rect thumb = new Rect(6, layerY + 5, MaskHeading, MaskHeading);
                //  Eye: show or hide, without touching the object itself.
                Rect eye = thumb;
                ui.DrawIcon(new Rect(eye.x + 2, eye.y + 2, 18, 18),
                            o.visible ? Icon.Eye : Icon.EyeOff,
                            Widgets.C(o.visible ? Theme.Text : Theme.Dim));
                ui.Hint(eye, o.visible ? "Hide" : "Show");
                // The undo point is taken before the change, and the object is marked both before
                // and after the toggle, so both its shown and hidden states are queued for
                // repaint.
                if (ui.Clicked(eye, true))
                { ObjectUndoPoint(); Touch(); MarkObject(o); o.visible = !o.visible; MarkObject(o); }

                Rect pic = new Rect(34, layerY + 3, 26, 26);
                Widgets.Fill(pic, Theme.View);
                Texture2D picture = Thumb(o);
                if (picture != null)
                    GUI.DrawTexture(new Rect(pic.x + 2, pic.y + 2, 22, 22),
                                    picture, ScaleMode.ScaleToFit, true);

                Rect label = new Rect(68, layerY + 4, row - 72, 24);
                if (renaming == o)
                {
                    Event key = Event.current;
                    // Return or Escape is read from the current event before the text box gets it;
                    // the rename ends only after this frame's edit has been applied to the name.
                    bool finish = key.type == EventType.KeyDown
                               && (key.keyCode == KeyCode.Return
                                   || key.keyCode == KeyCode.Escape);
                    // renameArea records the field's rectangle shifted by ui.Offset, out of the
                    // panel's local coordinates.
                    renameArea = new Rect(label.position + ui.Offset, label.size);
                    string fixed_ = ui.TextBox("rename", label, o.name, 40);
                    // The field takes the keyboard once it exists, or the typing would run shortcuts.
                    if (renameFocus && key.type == EventType.Repaint)
                    { GUI.FocusControl("rename"); renameFocus = false; }
                    // Each edited frame sets renamed and calls Touch, not just once per rename.
                    if (fixed_ != o.name)
                    { o.name = fixed_; o.renamed = true; Touch(); }
                    if (finish)
                    {
                        renaming = null;
                        // The keyboard goes back to the shortcuts.
                        if (GUI.GetNameOfFocusedControl() == "rename") GUIUtility.keyboardControl = 0;
                    }
                }
                else
                {
                    Widgets.Label(label, o.name + LinkLabel(o),
                                  o.visible ? Theme.Text : Theme.Dim, 13,
                                  false, TextAnchor.MiddleLeft);
                    ui.Hint(label, "Click to select, drag to reorder, double-click to rename");
                    if (ui.Clicked(b, true))
                    {
                        // Two clicks on the same object within 0.4 seconds start a rename; a
                        // slower click, or a click on another object, only selects it and arms a
                        // drag.
                        if (lastLayerClicked == o
                            && Time.realtimeSinceStartup - lastLayerClick < 0.4f)
                        { renaming = o; renameFocus = true; }
                        lastLayerClicked = o;
                        lastLayerClick = Time.realtimeSinceStartup;
                        SetTool(Tool.Select);
                        selected = o;
                        // No drag is armed on the click that opens a rename. dragFromY records
                        // where the press began, and dropGap -1 means no gap has been chosen yet.
                        draggedLayer = renaming == o ? null : o;
                        dragFromY = Event.current.mousePosition.y;
                        draggingLayer = false;
                        dropGap = -1;
                    }
                }
                layerY += Row;
            }
            DragLayers(firstY, Row, row);

            //  The paint layers keep painting under the objects.
            layerY = SheetRows(layerY, row, Row);
            // Imported rows start below the paint layers, at the height SheetRows returned.
            if (importedLayers > 0) ImportedRows(layerY, row, Row);
            EndScroll();

            float actY = box.y + box.h - 38 + 4;
            Widgets.Fill(new Rect(box.x, actY - 5, box.w, 1), Theme.Border);
            // pair is the left edge of the five right-hand buttons (5 × 32 = 160 pixels), inset by
            // 12, the same inset the new-layer button uses on the left.
            float pair = box.x + box.w - 12f - 160;
            // New layers stop at 8, the same cap that Duplicate paint layer checks.
            if (ui.IconButton(new Rect(box.x + 12f, actY, 32, 32), Icon.NewLayer,
                              "New paint layer", false, sheets.Count < 8))
                AddSheet();
            if (selected != null)
            {
                // Up passes +1 and Down passes -1 to MoveObjectInOrder; the panel lists higher
                // indices higher.
                if (ui.IconButton(new Rect(pair, actY, 32, 32), Icon.Up, "Move up"))
                { MoveObjectInOrder(selected, 1); Touch(); }
                if (ui.IconButton(new Rect(pair + 32, actY, 32, 32), Icon.Down, "Move down"))
                { MoveObjectInOrder(selected, -1); Touch(); }
                if (ui.IconButton(new Rect(pair + 64, actY, 32, 32), Icon.Duplicate,
                                  Shortcuts.Tip("Duplicate", Command.Duplicate), false))
                { DuplicateObject(selected); Touch(); }
                if (ui.IconButton(new Rect(pair + 96, actY, 32, 32), Icon.Bake,
                                  "Flatten into the paint layer")) { BakeObject(selected); Touch(); }
                // Returns right after deleting, so nothing later in this call reads the removed
                // selection.
                if (ui.IconButton(new Rect(pair + 128, actY, 32, 32), Icon.Trash,
                                  Shortcuts.Tip("Delete", Command.Delete), false))
                { DeleteObject(selected); Touch(); return; }
            }
            else
            {
                // k is the active layer's index. If active is not in sheets, k is -1, which leaves
                // Down and Merge down disabled.
                int k = sheets.IndexOf(active);
                //  A group is not a layer: its picture is the sum of its
                //  members, and the member list is the only place to reorder it.
                bool simple = group == null && tool != Tool.Protect;
                // All layer buttons are disabled while a group is open or the Protect tool is in
                // use. Up needs a layer above, Down and Merge down need one below, and Delete
                // needs more than one layer, so at least one layer always remains.
                if (ui.IconButton(new Rect(pair, actY, 32, 32), Icon.Up,
                                  "Move paint layer up", false, simple && k < sheets.Count - 1))
                    MoveSheet(active, 1);
                if (ui.IconButton(new Rect(pair + 32, actY, 32, 32), Icon.Down,
                                  "Move paint layer down", false, simple && k > 0))
                    MoveSheet(active, -1);
                if (ui.IconButton(new Rect(pair + 64, actY, 32, 32), Icon.Duplicate,
                                  "Duplicate paint layer", false, simple && sheets.Count < 8))
                    CopySheet(active);
                if (ui.IconButton(new Rect(pair + 96, actY, 32, 32), Icon.Bake,
                                  "Merge down into the layer below", false, simple && k > 0))
                    MergeDown(active);
                if (ui.IconButton(new Rect(pair + 128, actY, 32, 32), Icon.Trash,
                                  "Delete paint layer", false, simple && sheets.Count > 1))
                    DeleteSheet(active);
            }
        }

        /// <summary>
        /// Runs every step of PartPictureSteps at once and ignores the yields, for callers that
        /// need all pictures built before this call returns.
        /// </summary>
        private void BuildPartPictures(int v, List<LiveryPaintLayer> flat)
        {
            foreach (int _ in PartPictureSteps(v, flat))
            {
            }
        }

        //  A yield is a chance for the game to draw a frame
        private IEnumerable<int> PartPictureSteps(int v, List<LiveryPaintLayer> flat)
        {
            // Old pictures are dropped first, so even an early exit below leaves every mesh on the
            // shared preview and partPictures[v] empty.
            DropPartPictures(v);
            LiveryPainter painter = LiveryPainter.Instance;
            if (painter == null || flat == null) yield break;
            if (flat.Count == 0) yield break;

            //  Each member's identity, once, for the deed and for grouping.
            foreach (LiveryPaintLayer member in flat) { Identity(member); yield return 0; }

            //  Which members paint each of this view's parts.
            List<bool[]> allowed = new List<bool[]>();
            // allowed[i] holds one flag per part in partIndex for member i. It is read below as
            // allowed[i][partId - 1], so part ids count from 1.
            foreach (LiveryPaintLayer member in flat)
                allowed.Add(painter.AllowedParts(member, partIndex));

            // byKey maps a member-set key to its picture. The StringBuilder and the wanted list
            // are reused for every clone instead of being allocated per mesh.
            Dictionary<string, PartPicture> byKey = new Dictionary<string, PartPicture>();
            StringBuilder key = new StringBuilder();
            List<LiveryPaintLayer> wanted = new List<LiveryPaintLayer>();
            foreach (Clone clone in byCollider.Values)
            {
                // Skips meshes that are not paintable or have no per-view materials, those with no
                // triangles in submesh v, and parts the painter does not paint whole-side.
                if (!clone.paintable || clone.skin == null) continue;

                //  Cheap reject first: a cover this view never draws needs
                //  neither the painter's check nor the per-member loop.
                if (clone.overlay.GetIndexCount(v) == 0) continue;
                if (!painter.PaintsWholeSide(clone.part)) continue;

                //  The members this mesh wears, named by identity.
                key.Length = 0;
                wanted.Clear();
                for (int i = 0; i < flat.Count; ++i)
                    if (allowed[i][clone.partId - 1])
                    {
                        wanted.Add(flat[i]);
                        key.Append(Identity(flat[i])).Append(';');
                    }

                PartPicture picture;
                // Only a new member set costs a LiveryComposite render and a yield; a repeated set
                // just joins the existing picture's users and wears its texture.
                if (!byKey.TryGetValue(key.ToString(), out picture))
                {
                    picture = new PartPicture();
                    // Under, Shown and Materials hold one entry per canvas pixel of view v. A set
                    // with no members keeps Under as allocated, so its base is default pixels.
                    picture.Under = new Color32[cw[v] * ch[v]];
                    picture.Shown = new Color32[cw[v] * ch[v]];
                    picture.Materials = new byte[cw[v] * ch[v]];
                    picture.Texture = PaintKit.NewCanvas(cw[v], ch[v]);

                    if (wanted.Count > 0)
                    {
                        //  The group alone, through the same sample the model uses.
                        Texture2D comp = LiveryComposite.Render(wanted, cw[v], ch[v]);
                        // Under takes the group's render, and the temporary texture is destroyed
                        // at once; Shown is filled later by ComposePart.
                        picture.Under = comp.GetPixels32();
                        Destroy(comp);
                    }
                    byKey[key.ToString()] = picture;
                    partPictures[v].Add(picture);
                    picture.Users.Add(clone);
                    clone.skin[v].mainTexture = picture.Texture;
                    yield return 0;
                }
                else
                {
                    picture.Users.Add(clone);
                    clone.skin[v].mainTexture = picture.Texture;
                }
            }

            // Counts meshes across all pictures for the log line, which shows how much sharing the
            // keys achieved.
            int meshes = 0;
            foreach (PartPicture p in partPictures[v]) meshes += p.Users.Count;
            Debug.Log("[Studio] part pictures " + LiveryPainter.ViewNames[v]
                      + ": " + partPictures[v].Count + " on " + meshes + " meshes");
        }

        //  A cheap identity for one layer's art: a hash of the canvas plus the
        //  placement. The canvas hash is cached per texture instance.
        private string Identity(LiveryPaintLayer layer)
        {
            // A null canvas hashes as 0, so only the placement fields tell such layers apart.
            long hash = 0;
            if (layer.canvas != null)
            {
                // The hash is cached by the texture's instance id, so each canvas's pixels are
                // read at most once while pictureHashes keeps the entry.
                if (!pictureHashes.TryGetValue(layer.canvas.GetInstanceID(), out hash))
                {
                    // The cast needs unchecked because the constant exceeds long's range. Each
                    // pixel is then packed into 32 bits (r lowest, a highest), xored into the
                    // running value and multiplied by the prime, with the 64-bit product wrapping.
                    hash = unchecked((long)14695981039346656037UL);
                    Color32[] px = layer.canvas.GetPixels32();
                    for (int i = 0; i < px.Length; ++i)
                        hash = unchecked((hash ^ (uint)(px[i].r | px[i].g << 8 | px[i].b << 16 | px[i].a << 24))
                                         * 1099511628211L);
                    pictureHashes[layer.canvas.GetInstanceID()] = hash;
                }
            }
            // Joins the hash with offset, scale, rotation, mirror, opacity and visibility, so
            // moving or hiding a layer changes its identity without rehashing its pixels.
            return hash + "," + layer.offset.x + "," + layer.offset.y + "," + layer.scale
                 + "," + layer.rotation + "," + layer.mirror + "," + layer.opacity
                 + "," + layer.visible;
        }

        //  Picks up what changed, inside the dirty rectangle, for every
        //  picture of this view. Everything else reads the shared sample, so
        //  one layer edit costs a handful of picture fixes.
        private void UpdatePartPictures(int v, int x0, int y0, int x1, int y1, int step)
        {
            // The bounds are inclusive: x0 = 10 and x1 = 19 give w = 10.
            int w = x1 - x0 + 1;
            int h = y1 - y0 + 1;
            foreach (PartPicture picture in partPictures[v])
            {
                // Recomposes Shown inside the box from Under plus every layer and object.
                ComposePart(v, picture, picture.Shown, picture.Materials,
                            x0, y0, x1, y1, step, null);

                Color32[] pixels = picture.Shown;
                // When the view has no shownPx there is no display variant, so Display is dropped
                // and Shown is uploaded. Otherwise Display is created once as a copy of Shown and
                // then kept current.
                if (shownPx[v] == null)
                {
                    picture.Display = null;
                    picture.DisplayMaterials = null;
                }
                else
                {
                    if (picture.Display == null)
                    {
                        picture.Display = (Color32[])picture.Shown.Clone();
                        picture.DisplayMaterials = (byte[])picture.Materials.Clone();
                    }
                    // Where Overlays reports something in the box, Display is recomposed with
                    // crispShown[v] as the skip set. Otherwise the box's rows are copied from
                    // Shown, so both buffers agree there.
                    if (Overlays(v, x0, y0, x1, y1))
                        ComposePart(v, picture, picture.Display, picture.DisplayMaterials,
                                    x0, y0, x1, y1, step, crispShown[v]);
                    else
                        CopyRows(picture.Shown, picture.Display, cw[v], x0, y0, x1, y1);
                    pixels = picture.Display;
                }
                Upload(picture.Texture, pixels, v, x0, y0, w, h);
            }
        }

        private void ComposePart(int v, PartPicture picture,
                                 Color32[] dst, byte[] dstMi,
                                 int x0, int y0, int x1, int y1, int step,
                                 Dictionary<int, CrispShown> skip)
        {
            // W is the row stride; every index below is row j times W plus the column.
            int W = cw[v];
            int w = x1 - x0 + 1;
            for (int j = y0; j <= y1; ++j)
            {
                // Each row of the box is reset to Under and its material bytes are cleared, so
                // layers go onto a fresh base and never onto the previous result.
                Array.Copy(picture.Under, j * W + x0, dst, j * W + x0, w);
                Array.Clear(dstMi, j * W + x0, w);
            }
            //  Layers, in their narrower mask, then the objects painter's way.
            foreach (Sheet sheet in sheets)
                if (sheet.visible)
                    LayOver(dst, dstMi, PixelsOf(sheet, v), MaterialsOf(sheet, v),
                            W, x0, y0, x1, y1);
            // Objects are composited in list order after every visible layer, so any object covers
            // the layers and later objects cover earlier ones. HideMasked runs last, over all of
            // them.
            foreach (PaintObject o in paintObjects)
                if (!Overlaid(skip, o))
                    CompositeObject(o, v, dst, dstMi, x0, y0, x1, y1, step, 0);
            HideMasked(v, dst, dstMi, x0, y0, x1, y1);
        }

        //  One upload path for the model texture and every panel preview:
        //  whole image when it is cheap to send, partial box otherwise, with
        //  the dirty-mask and mask tints applied to the sent pixels only.
        private void Upload(Texture2D texture, Color32[] pixels, int v,
                            int x0, int y0, int w, int h)
        {
            // fill and on are per-pixel flags for view v. If either is present, the tints need a
            // copy, so the partial path is always taken.
            bool[] fill = fillShown[v];
            bool[] on = MaskShown ? keepOff[v] : null;
            // Sends the whole image when nothing needs tinting and the box covers at least a
            // quarter of the canvas. For a 1024×1024 canvas, a 512×512 box gives 262,144 × 4 =
            // 1,048,576, a tie, so it goes whole. The products are computed in long so they cannot
            // overflow int.
            if (fill == null && on == null && (long)w * h * 4 >= (long)cw[v] * ch[v])
            {
                texture.SetPixels32(pixels);
            }
            else
            {
                // Copies the box row by row into a packed w×h array. Tints are applied to this
                // copy only, so pixels keeps its untinted values.
                Color32[] sub = new Color32[w * h];
                for (int j = 0; j < h; ++j)
                    Array.Copy(pixels, (y0 + j) * cw[v] + x0, sub, j * w, w);
                if (on != null)
                    for (int j = 0; j < h; ++j)
                        for (int i = 0; i < w; ++i)
                            if (on[(y0 + j) * cw[v] + x0 + i])
                                sub[j * w + i] = MaskTint(sub[j * w + i], x0 + i, y0 + j);
                if (fill != null)
                    for (int j = 0; j < h; ++j)
                        for (int i = 0; i < w; ++i)
                            if (fill[(y0 + j) * cw[v] + x0 + i])
                                sub[j * w + i] = Highlight(sub[j * w + i]);
                texture.SetPixels32(x0, y0, w, h, sub);
            }
            // Apply(false) uploads without rebuilding mipmaps.
            texture.Apply(false);
        }

        //  Which peer picture a clone wears for this view: mesh to member,
        //  through the matched sample.
        private Color32[] ShownOn(Clone clone, int v)
        {
            // A linear search over this view's pictures; a clone that wears none of them reads
            // cx[v].
            foreach (PartPicture picture in partPictures[v])
                if (picture.Users.Contains(clone)) return picture.Shown;
            return cx[v];
        }

        //  Back to the shared picture and its own canvas, so the pictures
        //  never drag an update into a world they no longer describe.
        private void DropPartPictures(int v)
        {
            // Each user's skin for the view is pointed back at preview[v] before the picture's
            // texture is destroyed, so no mesh is left on a destroyed texture.
            foreach (PartPicture picture in partPictures[v])
            {
                foreach (Clone clone in picture.Users)
                    if (clone.skin != null && clone.skin[v] != null)
                        clone.skin[v].mainTexture = preview[v];
                Destroy(picture.Texture);
            }
            partPictures[v].Clear();
        }

        //  Whether anything this view draws can sit off its cover part: art of
        //  its own, or a layer that really wears a shell (smokestack, package,
        //  deck). A view that only carries cover-wide layers keeps the per-cover
        //  picture path it always had.
        private bool HasPartArt(int v, IList<LiveryPaintLayer> layers)
        {
            // Checks each layer as the painter resolves it for view v. A layer with no hostPart is
            // skipped, and the first allowed part that the painter paints whole-side makes the
            // answer true.
            LiveryPainter painter = LiveryPainter.Instance;
            foreach (LiveryPaintLayer layer in layers)
            {
                LiveryPaintLayer effective = painter.Effective(layer, v);
                if (string.IsNullOrEmpty(effective.hostPart)) continue;
                bool[] allowed = painter.AllowedParts(effective, partIndex);
                for (int i = 0; i < allowed.Length; ++i)
                    if (allowed[i] && painter.PaintsWholeSide(partIndex[i])) return true;
            }
            return false;
        }

        private Vector3 MirrorNormal => Symmetry.Direction(mirrorBasis, mirrorHeading, mirrorTilt);
        private Vector3 RadialDirection => Symmetry.Direction(radialBasis, radialHeading, radialTilt);
        /// <summary>
        /// A normal within about 0.26 degrees of the x axis (dot above 0.99999) counts as the plain
        /// left-right mirror.
        /// </summary>
        private static bool LegacyMirror(Vector3 normal)
        {
            return Mathf.Abs(Vector3.Dot(normal, Vector3.right)) > 0.99999f;
        }
        private Vector3 MirrorPivot
        {
            get
            {
                // In a rocket layout with a tilted mirror, the pivot is the symmetry axis's x and
                // z at the frame centre's height; otherwise it is frame 0's centre.
                Vector3 c = frames[0].centre;
                if (!RocketLayout || LegacyMirror(MirrorNormal)) return c;
                return new Vector3(symmetryAxis.x, c.y, symmetryAxis.z);
            }
        }
        //  Symmetry belongs to the object, not the whole design. A new design can
        //  initialise it from the editor once; an opened design never grows a new
        //  mirror merely because its earlier source disappeared.
        private Vector3 GroupDirection(PaintObject o)
        {
            // Without stored symmetry, a ring member falls back to up through symmetryAxis and a
            // plain object to right through frame 0's centre; a null object gets right and the
            // centre.
            if (o == null || !o.hasSymmetry) return o != null && o.ring != 0 ? Vector3.up : Vector3.right;
            return o.symDirection;
        }
        private Vector3 GroupPivot(PaintObject o)
        {
            // Uses the same fallback cases as GroupDirection, giving the pivot in place of the
            // direction.
            if (o == null || !o.hasSymmetry) return o != null && o.ring != 0 ? symmetryAxis : frames[0].centre;
            return o.symPivot;
        }
        private void RememberSymmetry(PaintObject o, bool around)
        {
            // Snapshots the current radial or mirror settings onto the object, so later changes to
            // the global settings do not move its copies.
            o.hasSymmetry = true;
            o.symDirection = around ? RadialDirection : MirrorNormal;
            o.symPivot = around ? symmetryAxis : MirrorPivot;
        }
        private ConfigNode SaveSymmetry()
        {
            // Writes every value LoadSymmetry reads, plus the mask. LoadSymmetry does not read the
            // mask back, so InitSymmetry calls LoadMask as well.
            ConfigNode n = new ConfigNode("SYMMETRY");
            n.AddValue("enabled", mirror);
            n.AddValue("radial", radialMode);
            n.AddValue("count", radialCount);
            n.AddValue("mirrorAxis", mirrorBasis);
            n.AddValue("mirrorTurn", Flt(mirrorHeading));
            n.AddValue("mirrorTilt", Flt(mirrorTilt));
            n.AddValue("radialAxis", radialBasis);
            n.AddValue("radialTurn", Flt(radialHeading));
            n.AddValue("radialTilt", Flt(radialTilt));
            SaveMask(n);
            return n;
        }
        private void LoadSymmetry(ConfigNode n)
        {
            mirror = B(n, "enabled", true);
            radialMode = B(n, "radial", false);
            // Clamps the count to 2..8 and the axis indices to 0..2, so any stored node yields a
            // usable setting; a stored count of 12 becomes 8.
            radialCount = Mathf.Clamp((int)F(n, "count", 4f), 2, 8);
            mirrorBasis = Mathf.Clamp((int)F(n, "mirrorAxis", 0f), 0, 2);
            radialBasis = Mathf.Clamp((int)F(n, "radialAxis", 1f), 0, 2);
            mirrorHeading = SafeAngle(F(n, "mirrorTurn", 0f));
            mirrorTilt = SafeAngle(F(n, "mirrorTilt", 0f));
            radialHeading = SafeAngle(F(n, "radialTurn", 0f));
            radialTilt = SafeAngle(F(n, "radialTilt", 0f));
        }
        /// <summary>
        /// NaN and infinities become 0; other values are clamped, not wrapped, so 270 becomes 180.
        /// </summary>
        private static float SafeAngle(float v) { return !float.IsNaN(v) && !float.IsInfinity(v) ? Mathf.Clamp(v, -180f, 180f) : 0f; }
        /// <summary>
        /// Frame 0 faces mostly sideways, with |normal.y| below 0.5, in a rocket layout.
        /// </summary>
        private bool RocketLayout { get { return Mathf.Abs(frames[0].normal.y) < 0.5f; } }
        private bool RadialOn { get { return mirror && radialMode; } }
        //  Read the editor's mode once, before it picks its own default, and
        //  only on a design we have never touched: the symmetry lives in our
        //  own data from then on, the editor's is no longer consulted.
        private void InitSymmetry(IList<Part> parts, bool fresh)
        {
            // Falls back to the first part when the editor has no root part; that part's position
            // becomes the pivot for radial copies.
            Part root = EditorLogic.RootPart != null ? EditorLogic.RootPart : parts[0];
            symmetryAxis = root.transform.position;

            //  A kept livery brings its symmetry with it, even when the rest of
            //  the design is new: the user's mirrors are theirs to lose.
            ConfigNode saved = LiveryPainter.Instance.SymmetrySettings;
            if (saved != null)
            {
                LoadSymmetry(saved);
                LoadMask(saved);
                return;
            }

            // Without saved settings, the editor is consulted only for a fresh design in a rocket
            // layout; otherwise the current fields are left as they are.
            if (!fresh || !RocketLayout) return;
            // Both fields are looked up by reflection at any visibility. A missing mode field
            // leaves the settings unchanged, and a missing method field is treated as radial.
            FieldInfo mode = typeof(EditorLogic).GetField("symmetryMode", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            FieldInfo method = typeof(EditorLogic).GetField("symmetryMethod", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (mode == null) return;
            object m = method == null ? null : method.GetValue(EditorLogic.fetch);
            bool me, ma; int ctx;
            Symmetry.FromEditor(System.Convert.ToInt32(mode.GetValue(EditorLogic.fetch)),
                                m == null || m.ToString() == "Radial", out me, out ma, out ctx);
            // When the editor reports no mirror, radialMode is still switched on, but RadialOn
            // also needs mirror, so symmetry stays off.
            mirror = me; radialMode = ma || !me; radialCount = ctx;
            Debug.Log("[Studio] symmetry from the editor: " + SymmetryName());
        }
        //  The angle by which `to` leads `from`, about the rocket's vertical.
        private float RingAngle(Vector3 from, Vector3 to)
        {
            // Both points are flattened onto the plane across RadialDirection through the axis.
            // Atan2 of the cross product's part along up and of the dot product gives a signed
            // angle in degrees, from -180 to 180.
            Vector3 up = RadialDirection;
            Vector3 a = Vector3.ProjectOnPlane(from - symmetryAxis, up);
            Vector3 b = Vector3.ProjectOnPlane(to - symmetryAxis, up);
            return Mathf.Atan2(Vector3.Dot(up, Vector3.Cross(a, b)),
                               Vector3.Dot(a, b)) * Mathf.Rad2Deg;
        }
        private string SymmetryName()
        {
            if (!mirror) return "off";
            return RadialOn ? "radial x" + radialCount : "mirror";
        }

        //  ---------------------------------------------------------------
        //  Rings: a symmetric group about one axis, painted as one.
        //  ---------------------------------------------------------------

        //  Where a radial copy `step` slots around lands. The point keeps its
        //  radius and height, so it is found on the same panel (or, where the
        //  rocket tapers, on the cover the surface is later snapped to).
        private bool RadialPick(Pick p, int step, int count, out Pick copy,
                                PaintObject owner = null)
        {
            // Spreads the steps evenly: step 1 of 4 is 90 degrees, and a negative step turns the
            // other way.
            float degrees = 360f * step / count;
            // With no owner the current global settings are used; with one, the owner's stored
            // pivot and direction, so an existing ring keeps its own axis.
            Vector3 pivot = owner == null ? symmetryAxis : GroupPivot(owner);
            Vector3 direction = owner == null ? RadialDirection : GroupDirection(owner);
            Vector3 world = Symmetry.Around(p.point, pivot, direction, degrees);
            Vector3 normal = Symmetry.Spin(p.normal, direction, degrees);

            // The ray starts 0.3 units outside the rotated point, plus Shift, and fires back along
            // the rotated normal. A hit counts only within 0.25 units of that point (0.0625
            // squared).
            if (!Raycast(new Ray(world + normal * 0.3f + Shift, -normal), out copy))
                return false;
            //  A sufficiently bowed cover can deliver a cusp/false surface. Keep
            //  the distance limit, then require the actual rotated point the user
            //  previews; never fall back to a mirror image of the source picture.
            return (copy.point - world).sqrMagnitude < 0.0625f;
        }

        //  Where the copies of a pick land. Order is never significant.
        private List<Pick> SymmetryCopies(Pick p)
        {
            // copyPicks is a shared buffer cleared on every call, so a caller must use the result
            // before calling again.
            copyPicks.Clear();
            if (!mirror) return copyPicks;

            Pick copy;
            if (!RadialOn)
            {
                if (RaycastMirror(p, out copy, null)) copyPicks.Add(copy);
                return copyPicks;
            }
            for (int step = 1; step < radialCount; ++step)
            {
                if (!RadialPick(p, step, radialCount, out copy)) continue;
                //  Repeat copies from foldback/intersection surfaces compare in
                //  O(number of copies), allocation-free, on every move event.
                if ((copy.point - p.point).sqrMagnitude < 0.0004f) continue;
                // Copies within 0.02 units (0.0004 squared) of the source or of an earlier copy
                // are dropped, so a ring of 6 on a folded surface may yield fewer than 5 copies.
                bool repeated = false;
                for (int i = 0; i < copyPicks.Count; ++i)
                    if ((copyPicks[i].point - copy.point).sqrMagnitude < 0.0004f) { repeated = true; break; }
                if (!repeated) copyPicks.Add(copy);
            }
            return copyPicks;
        }

        //  How far an object has to be turned about its cover to carry the
        //  same work onto a slot lying `degrees` away -- or to swap its seats
        //  with one that already is. Around the rocket the copy is the copy,
        //  so what stays level in the working frame stays so everywhere;
        //  across the airframe it is the mirror, and turning it is turning
        //  it the wrong way. An object that was never told which turns it
        //  follows the painting frame, which is how the rocket painted before.
        private float Turned(int fromView, float rotation, int toView, float degrees,
                            Vector3? direction = null)
        {
            LiveryFrame f = frames[fromView];
            LiveryFrame t = frames[toView];
            // Builds the picture's up vector in the source frame, spins it about direction
            // (RadialDirection by default), reads it back as an angle in the target frame and
            // wraps it.
            Vector3 picture = Symmetry.PictureUp(f.right, f.up, rotation);
            Vector3 target = direction ?? RadialDirection;
            return ObjectTransform.Wrap(Symmetry.RotationFor(
                Symmetry.Spin(picture, target, degrees), t.right, t.up));
        }

        //  Where an object with no twin has been turned, in a frame that may
        //  describe a different side. A twin takes that side's own frame when
        //  the symmetry point is recomputed, and the turning does not know
        //  there is a symmetry at all; left alone, the pair paints two pictures
        //  turned in opposite senses. Carrying it through the geometric
        //  record's normals is what keeps the answer right at a pole, where
        //  every heading at all belongs to every side.
        private float CarriedRotation(int from, float rotation, int to)
        {
            LiveryFrame a = frames[from];
            LiveryFrame b = frames[to];
            // The same view needs no change. Nearly opposite normals (dot below -0.9) return the
            // rotation as given, because FromToRotation has no single answer for opposed vectors.
            if (from == to || Vector3.Dot(a.normal, b.normal) < -0.9f) return rotation;

            // Otherwise tilts the picture's up by the shortest turn from one normal to the other
            // and reads it back in the target frame.
            Vector3 fell = Quaternion.FromToRotation(a.normal, b.normal)
                           * Symmetry.PictureUp(a.right, a.up, rotation);
            return ObjectTransform.Wrap(Symmetry.RotationFor(fell, b.right, b.up));
        }

        private List<PaintObject> Twins(PaintObject o)
        {
            List<PaintObject> twins = new List<PaintObject>();
            if (o == null) return twins;
            // Ring members match on ring and leave out the object itself by id; an object outside
            // a ring has at most its mirror pair.
            if (o.ring != 0)
            {
                foreach (PaintObject p in paintObjects)
                    if (p.ring == o.ring && p.id != o.id) twins.Add(p);
                return twins;
            }
            PaintObject pair = Pair(o);
            if (pair != null) twins.Add(pair);
            return twins;
        }

        private string LinkLabel(PaintObject o)
        {
            if (o.ring != 0) return "  (radial x" + o.slots + ")";
            return o.pairId != 0 ? "  (mirrored)" : "";
        }
        //  Turns a placed object into a ring and places its copies.
        private void AddRadialCopies(PaintObject o)
        {
            // Symmetry is stamped on the object even when no copy lands.
            RememberSymmetry(o, true);
            Pick p = new Pick { point = o.world, normal = o.normal, view = o.view };
            List<PaintObject> copies = new List<PaintObject>();

            for (int step = 1; step < radialCount; ++step)
            {
                Pick copyPick;
                if (!RadialPick(p, step, radialCount, out copyPick)) continue;
                if ((copyPick.point - o.world).sqrMagnitude < 0.0004f) continue;

                // Each copy gets a fresh id, drops any mirror pair and records its slot. step runs
                // from 1 to radialCount - 1, so with 4 slots the copies sit at 90, 180 and 270
                // degrees.
                PaintObject copy = o.Copy();
                copy.id = nextObjectId++;
                copy.pairId = 0;
                copy.ring = o.id;
                copy.slot = step;
                copy.slots = radialCount;
                // A wrapped source needs a wrap under each copy's pick; a slot without one is
                // skipped.
                if (o.wrap != null)
                {
                    copy.wrap = FindImageWrap(copyPick);
                    if (copy.wrap == null) continue;     // outside the wrapped image
                }
                copy.view = copyPick.view;
                copy.world = copyPick.point;
                copy.normal = copyPick.normal;
                copy.uv = copyPick.uv;
                // The frame-based turn is computed first; for wrapped copies it is replaced by the
                // turn that keeps the image's direction.
                copy.rotation = Turned(o.view, o.rotation, copyPick.view,
                                       360f * step / radialCount);
                if (copy.wrap != null)
                    copy.rotation = WrappedRingRotation(o, copy, 360f * step / radialCount,
                                                        RadialDirection);
                //  The image smear moves with the copy; it is in no frame at all
                //  and would otherwise stay where the original was.
                if (o.wrapAcross && o.wrap?.part != null && copy.wrap?.part != null)
                    SetPartnerWrapOffset(copy,
                                         Symmetry.Spin(WrapOffsetDirection(o), RadialDirection,
                                                       360f * step / radialCount));
                // Spins the wing floor, if it is on, about the axis by the same angle.
                copy.wing = SpinFloor(o.wing, symmetryAxis, RadialDirection,
                                      360f * step / radialCount);
                copies.Add(copy);
            }
            // The object becomes the ring head, with slot 0 and ring equal to its own id, only
            // when at least one copy was placed.
            if (copies.Count == 0) return;

            o.ring = o.id;
            o.slot = 0;
            o.slots = radialCount;
            foreach (PaintObject copy in copies)
            { paintObjects.Add(copy); MarkObject(copy); }
            // Reports a short ring: radialCount 6 with 3 copies placed reads "Placed 4 of 6".
            if (copies.Count < radialCount - 1)
                status = "Placed " + (copies.Count + 1) + " of " + radialCount
                       + " copies: the others had no matching surface.";
        }

        //  Rebuilds one ring member from the edited object, keeping the
        //  member's own seat, slot and wrap.
        private void SyncRingMember(PaintObject o, PaintObject q)
        {
            // Starts from a copy of the edited object, so its look and settings carry over, then
            // restores q's id, seat, view and wrap.
            PaintObject synced = o.Copy();
            synced.id = q.id;
            synced.pairId = 0;
            synced.ring = q.ring;
            synced.slot = q.slot;
            synced.slots = q.slots;
            synced.world = q.world;
            synced.normal = q.normal;
            synced.uv = q.uv;
            synced.view = q.view;
            synced.wrap = q.wrap;
            synced.wrapOffset = q.wrapOffset;
            synced.name = o.name;
            // The angle comes from the slot gap: edited slot 0 and member slot 2 of 4 give 180
            // degrees.
            float degrees = 360f * (q.slot - o.slot) / o.slots;
            synced.wing = SpinFloor(o.wing, GroupPivot(o), GroupDirection(o), degrees);
            bool wrapped = o.wrap != null && o.wrap.part != null
                        && synced.wrap != null && synced.wrap.part != null;
            synced.rotation = wrapped
                ? WrappedRingRotation(o, synced, degrees, GroupDirection(o))
                : Turned(o.view, o.rotation, q.view, degrees, GroupDirection(o));
            // q is marked before it is replaced and the new member after, covering both. The new
            // member keeps q's list index, and the selection follows it.
            MarkObject(q);
            paintObjects[paintObjects.IndexOf(q)] = synced;
            if (selected == q) selected = synced;
            MarkObject(synced);
        }

        //  Carries the other ring members along after the object moved.
        private void MoveRing(PaintObject o)
        {
            Pick p = new Pick { point = o.world, normal = o.normal, view = o.view };
            foreach (PaintObject twin in Twins(o))
            {
                // Slot gaps can be negative: from slot 3 to slot 1 of 4 is -180 degrees.
                float degrees = 360f * (twin.slot - o.slot) / o.slots;
                // A wrap-across member is not re-picked: only its wing floor and wrap offset are
                // spun, and its anchor stays where it is.
                if (o.wrapAcross && o.wrap?.part != null && twin.wrap?.part != null)
                {
                    MarkObject(twin);
                    twin.wing = SpinFloor(o.wing, GroupPivot(o), GroupDirection(o), degrees);
                    SetPartnerWrapOffset(twin,
                                         Symmetry.Spin(WrapOffsetDirection(o), GroupDirection(o), degrees));
                    MarkObject(twin);
                    continue;
                }

                Pick copyPick;
                // A member whose rotated point finds no matching surface keeps its old place.
                if (!RadialPick(p, twin.slot - o.slot, o.slots, out copyPick, o)) continue;
                //  A wrapped member stays on the part its image is wrapped around.
                if (twin.wrap != null && copyPick.clone.part != twin.wrap.part) continue;

                MarkObject(twin);
                if (twin.wrap != null)
                {
                    // A wrapped twin takes its anchor through SetWrappedAnchor; the others take
                    // the pick's place and a frame-based turn.
                    SetWrappedAnchor(twin, copyPick);
                }
                else
                {
                    twin.view = copyPick.view;
                    twin.world = copyPick.point;
                    twin.normal = copyPick.normal;
                    twin.uv = copyPick.uv;
                    twin.rotation = Turned(o.view, o.rotation, copyPick.view, degrees,
                                           GroupDirection(o));
                }
                MarkObject(twin);
            }
        }

        /// <summary>
        /// Returns f with its point turned about pivot and its normal turned by the same angle; a
        /// floor that is not On comes back unchanged.
        /// </summary>
        private static WingFloor SpinFloor(WingFloor f, Vector3 pivot, Vector3 direction, float degrees)
        {
            if (f.On)
            {
                f.Point = Symmetry.Around(f.Point, pivot, direction, degrees);
                f.Normal = Symmetry.Spin(f.Normal, direction, degrees);
            }
            return f;
        }

        /// <summary>
        /// Reflects the point through the plane across direction at pivot, and reflects the normal
        /// across the same plane.
        /// </summary>
        private static WingFloor MirrorFloor(WingFloor f, Vector3 pivot, Vector3 direction)
        {
            if (f.On)
            {
                f.Point = pivot + Symmetry.Reflect(f.Point - pivot, direction);
                f.Normal = Symmetry.Reflect(f.Normal, direction);
            }
            return f;
        }

        //  The turn a wrapped copy needs so its image points where the
        //  source's image points, spun about the ring's direction.
        private float WrappedRingRotation(PaintObject source, PaintObject copy, float degrees,
                                          Vector3 direction)
        {
            // Spins the source image's up by the ring angle, then turns it into the angle the
            // copy's wrap needs to show it that way.
            Vector3 up = WrappedImageUp(source.wrap, source.world, source.view, source.rotation);
            return WrappedImageAngle(copy.wrap, copy.world, copy.view,
                                     Symmetry.Spin(up, direction, degrees));
        }
    }
}

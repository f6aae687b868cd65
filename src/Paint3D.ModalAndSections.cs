/*
 * Draws the status bar hints and size readout, the shared modal frame with the dialog, guide and
 * shortcut list built on it, and the machinery that finds, previews and fills closed surface
 * sections. Section finding renders each of the four views' bare paintable parts once
 * (EnsureFillViews and PictureParts), then for each pick it loads every view's paint and blocked
 * pixels, explores nested detail levels and lets ChooseLevel settle on one. UpdateFillPreview runs
 * every frame and waits until the pointer has rested on one pixel for 0.15 s. It then explores
 * that spot and its symmetry copies and merges the results into the fillShown highlight masks,
 * which AreaFill paints on the next click. All preview state is thrown away whenever FillSettings
 * differs from the stored fillSettings, so a change of tool, mode, tolerance, symmetry or
 * undo/redo depth can never leave a stale highlight.
 */
#nullable disable
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace LiveryStudio
{
public sealed partial class Paint3D : MonoBehaviour
{
    /// <summary>
    /// The hint comes from the first state that matches, in a fixed order: free-shape drawing,
    /// point editing, an active transform box, a selected group, then the current tool. An earlier
    /// state therefore hides the tool's own hint while it lasts.
    /// </summary>
    void DrawStatusBar() {
        DrawWarning();
        var bar = Widgets.R(layout.Status);
        Widgets.Fill(bar, Theme.Bar);
        string tip;
        if (tool == Tool.FreeShape) {
            tip = freePoints.Count == 0
                ? "Click the aircraft to place the first corner."
                : "Click: next corner (Shift snaps).  Finish: first corner, double-click or Enter.  Backspace: undo corner.";
        } else if (PointMode) {
            tip = "Drag corners; drag a diamond to add one.  Alt-click or Delete: remove.  Enter: done.";
        } else if (xf != null) {
            tip = "Drag inside the purple box to move, a corner to resize, the dot to turn.  Enter: apply   Esc: cancel";
        } else if (group != null) {
            tip = warpMode
                ? "Drag an orange point to pull the layer into shape.  Reset warp restores it."
                : "Drag inside the green box to move the layer, a corner to resize, the dot to turn.";
        } else if (tool == Tool.Select) {
            // With no selection the prompt explains how to select. Crop mode replaces the normal
            // move/resize hint only while an object is selected.
            tip = selected == null ? "Click an object to select it, or pick one in Layers."
                : cropMode ? "Drag the orange handles to trim, back out to restore.  Drag inside to move.  C or Esc: done"
                : "Drag to move.  White squares resize, the green dot rotates.  Shift: proportions / snap   Alt: from centre";
        } else if (tool == Tool.Eraser || tool == Tool.Brush) {
            // The extra note about imported paint is added only for the eraser and only when
            // importedLayers is above zero.
            tip = "Drag to " + (tool == Tool.Brush ? "paint" : "erase") + ".  [ ]: brush size"
                + (tool == Tool.Eraser && importedLayers > 0 ? "   To erase imported paint, select its layer and choose Convert to paint." : "");
        } else if (tool == Tool.Shape) {
            tip = "Click the aircraft to place the shape.";
        } else if (tool == Tool.Text) {
            tip = "Set the text in Properties, then click the aircraft.";
        } else if (tool == Tool.Image) {
            tip = "Choose an image, then click the aircraft.";
        } else if (tool == Tool.Stamp) {
            tip = "Click to stamp the picture into the paint.";
        } else if (tool == Tool.Line) {
            tip = lineConnected ? "Click point after point.  Esc: end the line.  Shift: snap the angle"
                                : "Drag across the aircraft.  Shift: snap the angle";
        } else if (tool == Tool.Gradient) {
            tip = "Drag from where the gradient starts to where it ends.";
        } else if (tool == Tool.Band) {
            // RocketLayout swaps the wording between a band dragged edge to edge and a stripe
            // dragged nose to tail; the brush-sized click default differs to match.
            tip = RocketLayout ? "Drag from one edge of the band to the other. A click makes it as tall as the brush."
                              : "Drag nose to tail across the stripe. A click makes it as long as the brush is wide.";
        } else if (tool == Tool.Camo) {
            tip = "Set up the camouflage on its card.  Splinter: click a shape to edit it, drag to move it.";
        } else if (tool == Tool.Picker) {
            tip = "Click paint to pick it up.";
        } else if (tool == Tool.Protect) {
            // Mask modes are tested in order. Any mode not named here falls through to the final
            // surface-keeping hint.
            tip = maskMode == MaskMode.Wand ? "Click a section to mask it, or a masked area to clear it.  Shift+click: add to the last one."
                : maskMode == MaskMode.Magic ? "Start on a colour and drag: only that colour is masked.  [ ]: brush size.  Higher Match takes more shades."
                : maskMode == MaskMode.Brush || maskMode == MaskMode.Erase ? "Drag to " + (maskMode == MaskMode.Brush ? "mask" : "unmask") + ".  [ ]: brush size"
                : maskMode == MaskMode.Polygon ? "Click around the area, then the first point.  Shift: sharp point.  Enter: apply"
                : "Click a surface to keep paint off it, or click a masked one to restore it.";
        } else {
            // Every remaining tool, Fill included, gets the plain fill hint.
            tip = "Click to fill.";
        }
        // The hint column starts at x = 220 and ends at 47% of the bar width, and the status text
        // starts 14 px past that point. On a 1600 px bar the hint is 532 px wide and the status
        // begins at 766.
        Widgets.Dim(new Rect(220, bar.y, bar.width * 0.47f - 220, bar.height),
            tip + "   Right-drag: orbit   Middle-drag: pan   Wheel: zoom");
        Widgets.Label(new Rect(14 + bar.width * 0.47f, bar.y, bar.width * 0.36f, bar.height), status ?? "", Theme.Text, 12, false, TextAnchor.MiddleLeft, false);
        var o = selected;
        // The readout shows a selection's size in metres and its rotation. Without a selection it
        // shows the brush size for the tools that use it, and otherwise nothing.
        string readout = o != null ? o.widthM.ToString("0.00") + " × " + o.heightM.ToString("0.00") + " m   " + o.rotation.ToString("0") + "°"
                       : tool == Tool.Brush || tool == Tool.Eraser || tool == Tool.Line ? "Brush " + size.ToString("0.00") + " m" : "";
        Widgets.Label(new Rect(bar.xMax - 224, bar.y, 210, bar.height), readout, Theme.Text, 12, false, TextAnchor.MiddleRight, false);
    }

    /// <summary>
    /// Darkens the whole screen at 55% black, centres a panel of the given size with a 36 px
    /// header, and returns the panel rect so callers can lay out their contents relative to it.
    /// Callers draw their contents after this call so those contents sit on top.
    /// </summary>
    Rect ModalFrame(float width, float height, string heading) {
        Widgets.Fill(new Rect(0, 0, layout.Width, layout.Height), new Color(0, 0, 0, 0.55f));
        var box = new Rect((layout.Width - width) / 2, (layout.Height - height) / 2, width, height);
        Widgets.Fill(box, Theme.Panel);
        Widgets.Outline(box, Widgets.C(Theme.Hover), 1f);
        Widgets.Fill(new Rect(box.x, box.y, box.width, 36), Theme.Header);
        Widgets.Label(new Rect(box.x + 16, box.y, box.width - 32, 36), heading, Theme.Text, 15, true, TextAnchor.MiddleLeft, false);
        return box;
    }

    /// <summary>
    /// A dialog with Input is a text prompt with OK and Cancel. Otherwise it shows one button per
    /// entry in Choices.
    /// </summary>
    void DrawDialog() {
        var d = dialog;
        int buttons = d.Input != null ? 2 : d.Choices.Length;
        // Width grows by 150 per button with a floor of 480. For example, 2 buttons give 480 and 4
        // give 640.
        float width = Mathf.Max(480, buttons * 150 + 40);
        float textHeight = Widgets.TextHeight(d.Message, width - 32, 13, false);
        // 56 px above the message, the wrapped message height, 40 px for the input row when there
        // is one, and 56 px for the button row.
        float height = 56 + textHeight + (d.Input != null ? 40 : 0) + 56;
        var box = ModalFrame(width, height, d.Title);
        Widgets.Label(new Rect(box.x + 16, box.y + 48, width - 32, textHeight + 4), d.Message, Theme.Text, 13, false, TextAnchor.UpperLeft, true);
        float row = box.yMax - 44;
        if (d.Input != null) {
            // Enter is detected and consumed before the text box is drawn, so the box does not
            // also take the keystroke; it then counts the same as pressing OK.
            var enter = Event.current;
            bool submit = enter.type == EventType.KeyDown && (enter.keyCode == KeyCode.Return || enter.keyCode == KeyCode.KeypadEnter);
            if (submit) enter.Use();
            d.Input = ui.TextBox("dialogInput", new Rect(box.x + 16, box.y + 56 + textHeight, width - 32, FitRow), d.Input, d.Limit, false);
            if (ui.Button(new Rect(box.xMax - 288, row, 130, 30), "OK", null, false, true, Theme.Accent) || submit) {
                // dialog is cleared before the callback runs, so a callback that opens a new
                // dialog is not wiped out afterwards.
                dialog = null;
                d.Entered(d.Input);
            } else if (ui.Button(new Rect(box.xMax - 146, row, 130, 30), "Cancel", null, false, true, null)) dialog = null;
        } else {
            // The buttons are right-aligned in 150 px slots, and the last 140 px button ends 16 px
            // from the panel's right edge.
            float x = box.xMax - 16 - buttons * 150 + 10;
            foreach (var button in d.Choices) {
                if (ui.Button(new Rect(x, row, 140, 30), button.Label, null, false, true, button.Colour)) {
                    dialog = null;
                    if (button.Action != null) button.Action();
                    // Drawing stops at the first pressed button, so the rest of a dialog that has
                    // just closed is not drawn.
                    return;
                }
                x += 150;
            }
        }
    }

    void DrawGuide() {
        // guidePage is clamped only for indexing. A value of -1 means the guide is closed, and the
        // Close and Start painting buttons set it.
        var page = Learn.Guide[Mathf.Clamp(guidePage, 0, Learn.Guide.Length - 1)];
        var box = ModalFrame(640, 360, page.Title);
        float y = box.y + 54;
        foreach (var line in page.Lines) {
            var icon = new Rect(box.x + 22f, y + 4, 36, 36);
            Widgets.Fill(icon, Theme.Button);
            ui.DrawIcon(new Rect(icon.x + 7, icon.y + 7, MaskHeading, MaskHeading), line.Icon, Widgets.C(Theme.Text));
            Widgets.Label(new Rect(box.x + 74, y, box.width - 96, 44), line.Text, Theme.Text, HeadingFontSize, false, TextAnchor.MiddleLeft, true);
            // Each guide line takes 56 px of the fixed 360 px panel.
            y += 56;
        }
        var countArea = new Rect(box.x + 22f, box.yMax - 42, 120, 30);
        Widgets.Dim(countArea, "Page " + (guidePage + 1) + " of " + Learn.Guide.Length);
        bool last = guidePage >= Learn.Guide.Length - 1;
        if (ui.Button(new Rect(box.xMax - 434, box.yMax - 42, 130, 30), "Close guide", null, false, true, null)) { guidePage = -1; return; }
        if (ui.Button(new Rect(box.xMax - 290, box.yMax - 42, 130, 30), "Back", null, false, guidePage > 0, null)) guidePage--;
        // On the last page the forward button reads Start painting and closes the guide instead of
        // advancing.
        if (ui.Button(new Rect(box.xMax - 146, box.yMax - 42, 130, 30), last ? "Start painting" : "Next", null, false, true, Theme.Accent))
            guidePage = last ? -1 : guidePage + 1;
    }

    void DrawHelp() {
        // Bindings are de-duplicated by Label and the first one wins, so several keys sharing a
        // label appear once.
        var all = new List<Shortcuts.Binding>();
        var seen = new HashSet<string>();
        foreach (var binding in Shortcuts.All)
            if (seen.Add(binding.Label)) all.Add(binding);
        // Two columns with the row count rounded up. With 7 entries there are 4 rows: indices 0 to
        // 3 fill the left column and 4 to 6 the right one, 310 px across.
        int columnRows = (all.Count + 1) / 2;
        // The panel height grows by 22 px for each row in a column.
        var box = ModalFrame(640, 100 + columnRows * 22, "Keyboard shortcuts");
        for (int i = 0; i < all.Count; i++) {
            float x = box.x + 20 + i / columnRows * 310;
            float y = box.y + 48 + i % columnRows * 22;
            Widgets.Dim(new Rect(x, y, 110, MaskHeading), all[i].Display);
            Widgets.Label(new Rect(x + 112, y, 190, MaskHeading), all[i].Label);
        }
        if (ui.Button(new Rect(box.xMax - 146, box.yMax - 42, 130, 30), "Close", null, false, true, null)) helpOpen = false;
    }

    /// <summary>
    /// Section finding is in use for Fill when it follows lines, and whenever the wand is active.
    /// </summary>
    bool Sectioning => (tool == Tool.Fill && fillLines) || WandActive;

    /// <summary>
    /// Builds the four fill views only once; a non-null fillViews ends the call at once. For each
    /// view it finds edges and logs the share of owned pixels whose edge value exceeds the limit
    /// for the current fillDetail. For example, 50 such pixels out of 2000 owned ones log as 2.5%.
    /// </summary>
    void EnsureFillViews() {
        if (fillViews != null) return;
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var views = new SurfaceFill.View[4];
        for (int v = 0; v < 4; v++)
            views[v] = new SurfaceFill.View { Width = cw[v], Height = ch[v], Owner = owner[v], Facing = facet[v],
                                              Depth = depth[v], Look = PictureParts(v) };
        string spill = "";
        foreach (var vw in views) {
            vw.Edges = SurfaceFill.FindEdges(vw);
            int painted = 0, hopeless = 0;
            int limit = SurfaceFill.EdgeLimit(fillDetail);
            for (int i = 0; i < vw.Owner.Length; i++) if (vw.Owner[i] != 0) {
                painted++;
                if (vw.Edges[i] > limit) hopeless++;
            }
            spill += " " + (painted == 0 ? 0f : 100f * hopeless / painted).ToString("F1") + "%";
        }
        // Assigned only after all four views have their edges, so a half-built set is never
        // stored.
        fillViews = views;
        Debug.Log("[Studio] fill: pictured the bare parts in " + watch.ElapsedMilliseconds + " ms; line pixels per view" + spill);
    }

    // A picture of the bare paintable parts facing view v, with every other renderer hidden, so fill
    // can follow the model's own lines. Everything changed here is put back afterwards.
    Color32[] PictureParts(int v) {
        var kept = new List<KeyValuePair<MeshFilter, Mesh>>();
        var hidden = new List<KeyValuePair<Renderer, bool>>();
        var made = new List<Mesh>();
        RenderTexture target = null;
        Texture2D picture = null;
        // Every camera and lighting setting changed below is captured first, so the finally block
        // can restore it even when rendering fails.
        bool wasOrtho = cam.orthographic;
        bool wasSoft = softLight;
        float wasSize = cam.orthographicSize;
        float wasNear = cam.nearClipPlane, wasFar = cam.farClipPlane;
        RenderTexture wasTarget = cam.targetTexture;
        RenderTexture wasActive = RenderTexture.active;
        Vector3 wasPosition = cam.transform.position;
        Quaternion wasRotation = cam.transform.rotation;
        try {
            // Each clone's own renderer is hidden along with any enabled child renderers. Only
            // children that were enabled are recorded, and they are switched back on afterwards.
            foreach (var clone in byCollider.Values) {
                var own = clone.tf.GetComponent<MeshRenderer>();
                hidden.Add(new KeyValuePair<Renderer, bool>(own, own.enabled));
                foreach (var extra in clone.tf.GetComponentsInChildren<MeshRenderer>())
                    if (extra != own && extra.enabled) {
                        hidden.Add(new KeyValuePair<Renderer, bool>(extra, true));
                        extra.enabled = false;
                    }
                own.enabled = false;
                // Parts that are not paintable stay hidden for the render.
                if (!clone.paintable) continue;
                var copy = UnityEngine.Object.Instantiate(clone.mesh);
                made.Add(copy);
                // t is a running triangle index across all submeshes, matching the layout of
                // triView. If submesh 0 has 10 triangles, the first triangle of submesh 1 is t =
                // 10.
                int t = 0;
                bool cuts = false;
                for (int m = 0; m < clone.mesh.subMeshCount; m++) {
                    var kept3 = clone.mesh.GetTriangles(m);
                    var list = new List<int>();
                    // t advances for every triangle, kept or not, so it stays aligned with
                    // triView. Triangles beyond the end of triView are dropped.
                    for (int i = 0; i + 2 < kept3.Length; i += 3, t++)
                        if (t < clone.triView.Length && clone.triView[t] == v) {
                            list.Add(kept3[i]); list.Add(kept3[i + 1]); list.Add(kept3[i + 2]); cuts = true;
                        }
                    copy.SetTriangles(list, m);
                }
                // A clone with no triangles facing this view stays hidden. Its copy is still in
                // made and is destroyed in finally.
                if (!cuts) continue;
                var filter = clone.tf.GetComponent<MeshFilter>();
                kept.Add(new KeyValuePair<MeshFilter, Mesh>(filter, filter.sharedMesh));
                // The filter temporarily shows the trimmed copy, and the original mesh is recorded
                // in kept for restoring.
                filter.sharedMesh = copy;
                own.enabled = true;
            }
            var look = frames[v];
            target = new RenderTexture(cw[v], ch[v], 24);
            softLight = false;
            cam.targetTexture = target;
            cam.orthographic = true;
            // Half the frame height as orthographic size, with the frame's aspect, makes the view
            // frame exactly fill the render target.
            cam.orthographicSize = look.height * 0.5f;
            cam.aspect = look.width / look.height;
            cam.nearClipPlane = 0.1f;
            cam.farClipPlane = 200f;
            // The camera sits 80 units out along the view normal and looks back against it, with
            // the frame's up as its up.
            cam.transform.position = look.centre + Shift + look.normal * 80f;
            cam.transform.rotation = Quaternion.LookRotation(-look.normal, look.up);
            // When the camera's right axis points against the frame's right, the render is
            // left-right flipped compared with the view's pixel layout, so each row is reversed
            // below.
            bool mirrored = Vector3.Dot(cam.transform.right, look.right) < 0f;
            cam.Render();
            // ReadPixels reads from the active render texture, so the target must be made active
            // first.
            RenderTexture.active = target;
            picture = new Texture2D(cw[v], ch[v], TextureFormat.RGBA32, false);
            picture.ReadPixels(new Rect(0, 0, cw[v], ch[v]), 0, 0);
            picture.Apply(false);
            var pixels = picture.GetPixels32();
            if (mirrored) for (int row = 0; row < ch[v]; row++) Array.Reverse(pixels, row * cw[v], cw[v]);
            return pixels;
        } catch (Exception e) {
            Debug.LogWarning("[Studio] fill: couldn't picture view " + v + ", so fill follows paint and shape only: " + e.Message);
            return null;
        } finally {
            foreach (var k in kept) k.Key.sharedMesh = k.Value;
            foreach (var hide in hidden) hide.Key.enabled = hide.Value;
            foreach (var copy in made) Destroy(copy);
            softLight = wasSoft;
            cam.targetTexture = wasTarget;
            cam.orthographic = wasOrtho;
            cam.orthographicSize = wasSize;
            cam.nearClipPlane = wasNear; cam.farClipPlane = wasFar;
            if (wasTarget != null) cam.aspect = (float)wasTarget.width / wasTarget.height; else cam.ResetAspect();
            cam.transform.position = wasPosition;
            cam.transform.rotation = wasRotation;
            RenderTexture.active = wasActive;
            // The pixels have already been copied out by GetPixels32, so both the render target
            // and the texture can be destroyed here.
            if (target != null) { target.Release(); Destroy(target); }
            if (picture != null) Destroy(picture);
        }
    }

    // What was clicked as one fillable section and what paint goes in it, or null where the click
    // is not on this clone or not far enough in to find a seam at all.
    SurfaceFill.Region SectionAt(Pick p, bool forMask = false) {
        var track = ExploreAt(p, forMask);
        // ChooseLevel also updates the shown-level counters and, in Auto, fillDetail, before the
        // section is built.
        return track == null ? null : track.levels.SectionFor(fillViews, ChooseLevel(track.levels));
    }

    // Readies the views for a section search from this pick: the paint to follow (or a blank one
    // for the mask), the starting pixel and the rules. False where the pick cannot start one.
    bool PrepareSection(Pick p, bool forMask, out int view, out int at, out SurfaceFill.Rules rules) {
        // The out values are assigned before any early return, as C# requires.
        view = p.view;
        at = 0;
        rules = default(SurfaceFill.Rules);
        // A buried pick is rejected before the views are built.
        if (Buried(p)) return false;
        EnsureFillViews();
        // For masking, the search follows blank paint arrays, so only the model's lines and shape
        // divide sections. These arrays are allocated once and never written here.
        if (forMask && bare == null) {
            bare = new Color32[4][];
            for (int v = 0; v < 4; v++) bare[v] = new Color32[cw[v] * ch[v]];
        }
        for (int v = 0; v < 4; v++) {
            Flush(v, false);
            // The fill search uses the paint shown on the picked clone; the mask search uses the
            // blank arrays.
            fillViews[v].Paint = forMask ? bare[v] : ShownOn(p.clone, v);
            // Blocked pixels from keepOff apply only to fills, while mask searches ignore them.
            fillViews[v].Blocked = forMask ? null : keepOff[v];
        }
        at = PixelAt(p, cw[view], ch[view]);
        // The starting pixel must belong to the picked clone in that view's owner map; otherwise
        // no search starts.
        if (owner[view][at] != p.clone.partId) return false;
        // tolerance runs from 0 to 1 and is scaled across four channels of 255 each, so 0.1
        // becomes 102.
        rules = new SurfaceFill.Rules { PaintTolerance = Mathf.RoundToInt(tolerance * 255f * 4f), CreaseCosine = 0.64f,
                                        DepthStep = 0.06f, FollowShading = fillShading };
        return true;
    }

    // The nested levels for this pick, found once. Nothing here knows which level is in use.
    Explored ExploreAt(Pick p, bool forMask) {
        if (!PrepareSection(p, forMask, out int view, out int at, out SurfaceFill.Rules rules)) return null;
        // The callback lets exploration carry on into the other views, limited to this clone's
        // part through OtherViews.
        var levels = SurfaceFill.Explore(fillViews, view, at, rules,
            (v, i, offer) => OtherViews(p.clone.partId, v, i, offer));
        return levels == null ? null : new Explored { levels = levels, part = p.clone.partId };
    }

    // Whichever detail level gave the section the layout asked for: the one you
    // left it on when that remains, otherwise the nearest one that differs.
    int ChooseLevel(SurfaceFill.Levels levels) {
        // stops holds the available coarseness values, and kept is the index Explore settled on.
        List<int> stops = levels.Stops(out int kept);
        sectionChoices = stops.Count;
        // With Auto off, the wanted coarseness is returned as it is. The nearest stop only sets
        // sectionShown for the readout: stops [2, 5, 9] with want 6 give sectionShown = 1. On a
        // tie the earlier stop wins, because the test is strictly less-than.
        if (!fillAuto) {
            int want = SurfaceFill.CoarsenessOf(fillDetail);
            sectionShown = 0;
            for (int i = 0; i < stops.Count; i++)
                if (Mathf.Abs(stops[i] - want) < Mathf.Abs(stops[sectionShown] - want)) sectionShown = i;
            return want;
        }
        // In Auto, sectionStep offsets from kept and is clamped to the ends. It is then rewritten
        // to the offset actually used, so extra presses past an end do not pile up: with kept 1, 3
        // stops and a step of +5, the result is index 2 and a step of 1.
        sectionShown = Mathf.Clamp(kept + sectionStep, 0, stops.Count - 1);
        sectionStep = sectionShown - kept;
        // fillDetail follows the chosen stop, so turning Auto off starts from what was last shown.
        fillDetail = SurfaceFill.DetailOf(stops[sectionShown]);
        return stops[sectionShown];
    }

    // Where a point given on one view's picture lies on the same clone's other views: along its own
    // normal it is the same surface, and across the seam the next face can have the same colour.
    void OtherViews(int id, int view, int index, Action<int, int> offer) {
        // The pixel index is row-major: x is index % width and y is index / width.
        Vector3 at = PixelWorld(view, index % cw[view], index / cw[view]);
        for (int other = 0; other < 4; other++) {
            if (other == view) continue;
            var uv = UV(frames[other], at);
            // The point is projected into each other view, and a 7×7 window round it is searched
            // for the closest pixel owned by the same part within 0.02 world units (0.0004
            // squared). Only that one pixel is offered.
            int x = (int)(uv.x * cw[other]), y = (int)(uv.y * ch[other]);
            int best = -1;
            float gap = 0.0004f;
            for (int v = Mathf.Max(0, y - 3); v <= Mathf.Min(ch[other] - 1, y + 3); v++)
                for (int u = Mathf.Max(0, x - 3); u <= Mathf.Min(cw[other] - 1, x + 3); u++) {
                    int i = v * cw[other] + u;
                    if (owner[other][i] != id) continue;
                    float d = (PixelWorld(other, u, v) - at).sqrMagnitude;
                    if (d < gap) { gap = d; best = i; }
                }
            if (best >= 0) offer(other, best);
        }
    }

    void FillSection(Pick p) {
        var section = SectionAt(p);
        if (section != null) PaintSection(section);
    }

    // Writes a chosen line-work section into the paint buffers, used for both a single fill and the
    // copies of it that radial symmetry puts round the model.
    void PaintSection(SurfaceFill.Region section) {
        if (section.Count == 0) return;
        // The colour channels are rounded to bytes, and alpha comes from opacity rather than from the
        // colour.
        var made = new Color32((byte)(color.r * 255 + 0.5f), (byte)(color.g * 255 + 0.5f), (byte)(color.b * 255 + 0.5f), (byte)(255 * opacity));
        byte material = CurrentMaterial();
        for (int v = 0; v < 4; v++) if (section.Mask[v] != null) {
            // Each touched view is snapshotted before any pixel in it changes.
            Snapshot(v);
            var mask = section.Mask[v];
            // Box holds inclusive [minX, minY, maxX, maxY]. Only pixels inside it whose mask bit
            // is set are written, and the same box is marked for redraw.
            int[] r = section.Box[v];
            for (int yr = r[1]; yr <= r[3]; yr++)
                for (int xr = r[0]; xr <= r[2]; xr++) {
                    int i = yr * cw[v] + xr;
                    if (!mask[i]) continue;
                    px[v][i] = made;
                    mi[v][i] = material;
                }
            Mark(v, r[0], r[1], r[2], r[3]);
        }
        Debug.Log("[Studio] fill: " + section.Count + " px, detail " + fillDetail.ToString("F2") + (fillAuto ? " (auto)" : ""));
    }

    // A filled area may reach round the model in as many copies as there are radial slices; it goes
    // back as a single stroke. With Shift held it joins the previous fill, so one undo removes both.
    void AreaFill(Pick p, List<Pick> copies) {
        // Shift joins this fill to the previous one only if that fill's stroke is still the latest
        // undo entry. It is taken off the undo list and made the current stroke again, so the new
        // writes go into it.
        if ((Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) && lastAreaFill != null
            && undo.Count > 0 && undo[undo.Count - 1] == lastAreaFill) {
            undo.RemoveAt(undo.Count - 1);
            stroke = lastAreaFill;
        }
        var spots = new List<Pick> { p };
        spots.AddRange(copies);
        // What the highlight was showing is what gets filled, so the pending idle fill is dropped
        // and that section is used. Any other fill method runs over the same spots as it always did.
        var shown = fillLines ? PreviewedSections(p) : null;
        ClearFillPreview();
        if (shown != null) foreach (var section in shown) PaintSection(section);
        else foreach (var spot in spots) {
            if (fillLines) FillSection(spot); else FloodFill(spot);
        }
        lastAreaFill = stroke; // the click leaves a stroke; fills right after it are part of the same work
    }

    // The settings a prepared fill depends on. Detail keeps its own value while Auto is on, which is
    // normal and not a reason to throw the work away.
    FillState FillSettings(float detail) {
        return new FillState {
            tool = tool, mask = maskMode, detail = detail, tolerance = tolerance,
            auto = fillAuto, lines = fillLines, shading = fillShading,
            symmetry = !mirror ? 0 : RadialOn ? 1 + radialCount : 1,
            undo = undo.Count, redo = redo.Count };
    }

    bool FillPreviewShown {
        get { for (int v = 0; v < 4; v++) if (fillShown[v] != null) return true; return false; }
    }

    // Everything the idle preview has made, as if it had never run.
    void ForgetPreview() {
        ClearHighlight();
        exploredSpots.Clear();
        // Resetting fillResting makes the pointer rest anew before another preview appears.
        previewSections = null; previewSpot = -1; previewPointer = null; fillResting = -1;
    }

    void ClearFillPreview() {
        ForgetPreview();
    }

    // Wipes the highlight and redraws where it was.
    void ClearHighlight() {
        for (int v = 0; v < 4; v++) if (fillShown[v] != null) {
            // The old box is read before the highlight is cleared, then marked so the area is
            // redrawn without it.
            int[] r = fillShownBox[v];
            fillShown[v] = null; fillShownBox[v] = null;
            Mark(v, r[0], r[1], r[2], r[3]);
        }
    }

    // Keeps the highlight and the prepared edges in step with what the pointer is over. Runs
    // every frame, but reacts only when the pointer has gone still, so the tiny movements of
    // an ordinary click cannot throw work away; an edit made meanwhile is the one thing that
    // forces a change at once.
    void UpdateFillPreview() {
        // In Auto the detail is passed as -1, so detail changes made by Auto stepping do not reset
        // the preview.
        var want = FillSettings(fillAuto ? -1 : fillDetail);
        // Clearing polyShownKey makes the polygon cut draw again under the new settings.
        if (!want.Same(fillSettings)) { fillSettings = want; ForgetPreview(); polyShownKey = ""; }
        if (PolygonActive) { PolyRefresh(); return; }       // the shape being drawn can show its own cut
        // Nothing changes while a button is held on a sectioning tool, so the small drag of a
        // click keeps the highlight.
        if (Sectioning && MouseHeld && !orbiting && !panning) return;
        if (!Sectioning || fillPointer == null || orbiting || panning || !Raycast(ViewRay(fillPointer.Value), out var p)) {
            if (FillPreviewShown || previewSpot >= 0) ForgetPreview();
            fillResting = -1;
            return;
        }
        int view = p.view, hit = PixelAt(p, cw[view], ch[view]);
        // A pointer that has moved less than 0.002 (4e-6 squared) since the preview was made keeps
        // the current preview.
        if (previewSpot >= 0 && previewPointer != null && (fillPointer.Value - previewPointer.Value).sqrMagnitude < 4e-06f) return;

        // Moving within the section already on show changes nothing.
        if (fillShown[view] != null && fillShown[view][hit]) return;

        // The highlight waits until the pointer has actually stopped on one pixel, not merely
        // slowed down.
        long spot = ((long)view << 32) | (uint)hit;
        if (spot != fillResting) {                       // did not stop there: start again
            if (FillPreviewShown) ForgetPreview();
            fillResting = spot; fillRestingSince = Time.realtimeSinceStartup; return;
        }
        // After 0.15 s of rest the timer is set to -1, so the exploration below runs once for each
        // rest.
        if (fillRestingSince < 0 || Time.realtimeSinceStartup - fillRestingSince < 0.15f) return;
        fillRestingSince = -1;
        previewSpot = spot;
        previewPointer = fillPointer;
        sectionStep = 0;                       // the new spot restarts at its latest level
        exploredSpots.Clear();

        // Over an already-masked area the wand shows the masked patches, and previewSections is
        // left null.
        if (WandActive && Masked(p)) {         // on an already-masked section the wand removes it
            ShowSections(PatchesAt(p));
            previewSections = null;
            return;
        }
        // The spot and its symmetry copies are explored and shown together.
        var copies = new List<Pick> { p };
        copies.AddRange(SymmetryCopies(p));
        foreach (var pick in copies) {
            // Wand exploration searches with blank paint, and fill exploration follows the shown
            // paint.
            var track = ExploreAt(pick, WandActive);
            if (track != null) exploredSpots.Add(track);
        }
        ShowExplored();
    }

    // The masked sections under the pointer and under its symmetry copies.
    List<SurfaceFill.Region> PatchesAt(Pick p) {
        var copies = new List<Pick> { p };
        copies.AddRange(SymmetryCopies(p));
        var patches = new List<SurfaceFill.Region>();
        foreach (var pick in copies) {
            var patch = MaskedPatch(pick);
            if (patch != null) patches.Add(patch);
        }
        return patches;
    }

    // Puts what is being explored on display at the current cut count, and refreshes the readout.
    void ShowExplored() {
        ClearHighlight();
        var sections = new List<SurfaceFill.Region>();
        int kept = -1;
        foreach (var track in exploredSpots) {
            // The level is chosen from the first track and reused for every copy, so symmetry
            // copies show the same level. ChooseLevel's counter updates come from that first track
            // only.
            if (kept < 0) kept = ChooseLevel(track.levels);
            sections.Add(track.levels.SectionFor(fillViews, kept));
        }
        previewSections = sections;
        ShowSections(sections);
        if (sections.Count > 0)
            status = (fillAuto
                ? "Section " + (sectionShown + 1) + " of " + sectionChoices
                : "Detail " + Mathf.RoundToInt(fillDetail * 100) + " %")
                + ".  [ smaller, ] larger (or Shift+wheel).  Click to " + (WandActive ? "mask" : "fill") + " it.";
    }

    // Adds the sections to the highlight, merging them with what is already shown.
    void ShowSections(List<SurfaceFill.Region> sections) {
        foreach (var section in sections) for (int v = 0; v < 4; v++) if (section.Mask[v] != null) {
            var bounds = section.Box[v];
            // The first section's mask and box are cloned, so later merging never alters the
            // region's own arrays.
            if (fillShown[v] == null) { fillShown[v] = (bool[])section.Mask[v].Clone(); fillShownBox[v] = (int[])bounds.Clone(); }
            else {
                var bounds2 = fillShownBox[v];
                // Later sections are OR-ed in and the box grows to their union. Only the new
                // section's box needs marking, because the rest was marked when it was added.
                for (int i = 0; i < fillShown[v].Length; i++) fillShown[v][i] |= section.Mask[v][i];
                bounds2[0] = Mathf.Min(bounds2[0], bounds[0]);
                bounds2[1] = Mathf.Min(bounds2[1], bounds[1]);
                bounds2[2] = Mathf.Max(bounds2[2], bounds[2]);
                bounds2[3] = Mathf.Max(bounds2[3], bounds[3]);
            }
            Mark(v, bounds[0], bounds[1], bounds[2], bounds[3]);
        }
    }
}
}

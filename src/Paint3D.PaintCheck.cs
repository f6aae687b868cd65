/*
 * Draws the paint check panel over the craft view, with its marks on the craft, and the side
 * column's colour, material and properties panels, all in one immediate-mode GUI pass.
 * DrawFindings lays out its rows with the same fixed and wrapped heights that the height
 * properties add up for FindingsRect, so the box and its contents stay in step. Spot points reach
 * the screen through ToView and are filtered by SeeMarks, which caches what the camera can see.
 * The colour panel reads and writes whichever colour colourTarget names through TargetObject,
 * TargetColour and SetTargetColour, and keeps the picker's HSV state in step with changes made
 * elsewhere.
 */
using System;
using System.Collections.Generic;
using KSP.UI.Screens;
using UnityEngine;

namespace LiveryStudio
{
    public sealed partial class Paint3D : MonoBehaviour
    {
        /// <summary>
        /// Decides for each point of each finding whether it faces the camera and is not hidden
        /// behind the craft clone, storing the answers in seenMarks.
        /// </summary>
        private void SeeMarks()
        {
            // The cache is rebuilt only when a new list object is assigned or the camera's world
            // matrix changes; edits made inside the same list object are not picked up.
            if (ReferenceEquals(seenList, findings) &&
                seenFrom == cam.transform.localToWorldMatrix) return;
            seenList = findings;
            seenFrom = cam.transform.localToWorldMatrix;
            // One array per finding, sized to its points, so seenMarks[k][i] lines up with
            // findings[k].Points[i] as DrawFindingMarks reads it.
            seenMarks = new bool[findings.Count][];
            for (int k = 0; k < findings.Count; k++)
            {
                PaintFinding f = findings[k];
                seenMarks[k] = new bool[f.Points.Count];
                for (int i = 0; i < f.Points.Count; i++)
                {
                    // Points are stored without Shift; adding it here matches ToView, which also
                    // adds Shift before projecting.
                    Vector3 dir = f.Points[i] + Shift - cam.transform.position;
                    float d = dir.magnitude;
                    RaycastHit hit;
                    // Off-craft points skip the facing test. For the rest, comparing against 0.05
                    // * d means that for a unit normal the cosine between the normal and the ray
                    // back to the camera must exceed 0.05, which is roughly 87 degrees.
                    bool facing = f.Reason == LossReason.OffCraft ||
                        Vector3.Dot(f.Normals[i], -dir) > 0.05f * d;
                    // The ray stops 0.15 short of the point so the surface the point lies on does
                    // not count as blocking it. Only colliders on CloneLayer are tested, and
                    // triggers are ignored.
                    seenMarks[k][i] = facing && !Physics.Raycast(
                        cam.transform.position, dir / d, out hit, d - 0.15f,
                        1 << CloneLayer, QueryTriggerInteraction.Ignore);
                }
            }
        }

        /// <summary>
        /// Adds up area and spot count over the findings that are not equipment; equipment findings
        /// only add the closing note.
        /// </summary>
        private static string CraftLine(List<PaintFinding> found)
        {
            float blocked = 0f;
            int spots = 0;
            bool gear = false;
            foreach (PaintFinding f in found)
            {
                if (f.Equipment) gear = true; else { blocked += f.Area; spots++; }
            }
            // Max keeps a tiny loss from printing as zero: spots of 0.004 and 0.003 m² sum to
            // 0.007 and show as "0.01 m² ... (2 spots)."
            string text = spots == 0 ? "All of your paint will reach the craft." :
                Mathf.Max(blocked, 0.01f).ToString("0.00") + " m² of your paint will " +
                "not reach the craft (" + spots + (spots == 1 ? " spot)." : " spots).");
            // The gear note is added even when no spots were counted.
            return gear ? text + " Weapons and gear are never painted." : text;
        }

        /// <summary>Paint pieces already on the craft, counted by view and stated in words.</summary>
        private static string PieceLine(ConfigNode craft)
        {
            // One counter per view index 0 to 3.
            int[] counts = new int[4];
            int total = 0;
            foreach (ConfigNode part in craft.GetNodes("PART"))
            {
                string name = part.GetValue("part");
                // Parts without a name, or whose name lacks the piece prefix, are skipped; so are
                // their modules.
                if (name == null || !name.StartsWith("liverystudio-piece")) continue;
                foreach (ConfigNode m in part.GetNodes("MODULE"))
                {
                    if (m.GetValue("name") != "ModuleLiveryPiece") continue;
                    int order;
                    // Modules without a parsable liveryOrder are not counted at all, not even in
                    // total.
                    if (!int.TryParse(m.GetValue("liveryOrder"), out order)) continue;
                    // Wraps any order, negative ones too, into 0 to 3: 7 gives 3 and -1 gives ((-1
                    // % 4) + 4) % 4 = 3.
                    counts[((order % 4) + 4) % 4]++;
                    total++;
                }
            }
            if (total == 0) return "No paint pieces.";
            List<string> parts = new List<string>();
            for (int v = 0; v < 4; v++)
            {
                // Views with no pieces are left out: counts {2, 0, 1, 0} give "3 paint pieces ("
                // plus the first and third view names with 2 and 1.
                if (counts[v] > 0) parts.Add(LiveryPainter.ViewNames[v].ToLowerInvariant() + " " + counts[v]);
            }
            return total + (total == 1 ? " paint piece (" : " paint pieces (") +
                string.Join(", ", parts.ToArray()) + ")";
        }

        /// <summary>
        /// Must match DrawFindings: 22 for the piece line plus 20 when the PieceTip line is shown.
        /// </summary>
        private float PieceHeight
        {
            get { return 22f + (MaterialShaders ? 20f : 0f); }
        }

        private float CraftLineHeight
        {
            // Wrapped height at 310 wide, which equals the label width of box.width - 20 in a 330
            // box, plus 8 padding.
            get { return Widgets.TextHeight(craftLine, 310f, 13, false) + 8f; }
        }

        private float WarningHeight
        {
            // Zero when there is no warning, so the row takes no space.
            get { return sizeWarning != null
                ? Widgets.TextHeight(sizeWarning, 310f, 13, false) + 6f : 0f; }
        }

        private float SpotsHeight
        {
            get
            {
                // Zero while spots are hidden. Otherwise it adds 20 for the "and N smaller spots"
                // line when there are more than nine findings, and 84 for the explanation of a
                // picked spot.
                return showSpots
                    ? Mathf.Min(findings.Count, 9) * FitRow +
                      (findings.Count > 9 ? 20f : 0f) +
                      (findingPicked >= 0 ? 84f : 0f)
                    : 0f;
            }
        }

        private float FindingsHeight
        {
            // Sums the rows in drawing order: 36 title, craft line, piece line, 24 size line,
            // warning, 38 button row, spots. A row added to DrawFindings needs its height here
            // too, or the background and the click-blocking area will not cover it.
            get { return 36f + CraftLineHeight + PieceHeight + 24f + WarningHeight + 38f + SpotsHeight; }
        }

        private Rect FindingsRect(Rect view)
        {
            // DrawFindingMarks also uses this rect to skip marks that would fall under the panel.
            return new Rect(view.x + 10f, view.y + 46f, 330f, FindingsHeight);
        }

        private void DrawFindings(Rect view)
        {
            if (findings == null) return;
            // Marks are drawn before the panel so the panel covers them.
            if (showSpots) DrawFindingMarks(view);

            Rect box = FindingsRect(view);
            Widgets.Fill(box, Theme.Panel);
            Widgets.Outline(box, Widgets.C(Theme.Hover), 1f);
            Widgets.Label(new Rect(box.x + 10f, box.y + 6f, box.width - 44f, 24f),
                "Paint check: whole craft", Theme.Text, 14, true, TextAnchor.MiddleLeft, false);
            if (ui.IconButton(new Rect(box.xMax - 32f, box.y + 6f, 24f, 24f),
                    Icon.Close, "Hide the paint check", false, true, false))
            {
                // Clearing findings hides the check; the early return is needed because the rest
                // of the method reads findings.
                findings = null;
                return;
            }
            float y = box.y + 36f;
            Widgets.Label(new Rect(box.x + 10f, y, box.width - 20f, CraftLineHeight),
                craftLine, Theme.Text, 12, false, TextAnchor.UpperLeft, true);
            y += CraftLineHeight;
            Widgets.Label(new Rect(box.x + 10f, y + 2f, box.width - 20f, 20f),
                pieceLine, Theme.Text, 12, false, TextAnchor.MiddleLeft, false);
            y += 22f;
            if (MaterialShaders)
            {
                Widgets.Label(new Rect(box.x + 10f, y, box.width - 20f, 18f),
                    PieceTip, Theme.Dim, 11, false, TextAnchor.MiddleLeft, false);
                y += 20f;
            }
            Widgets.Label(new Rect(box.x + 10f, y + 2f, box.width - 20f, 20f),
                sizeLine, Theme.Dim, 12, false, TextAnchor.MiddleLeft, false);
            y += 24f;
            if (sizeWarning != null)
            {
                Widgets.Label(new Rect(box.x + 10f, y, box.width - 20f, WarningHeight),
                    sizeWarning, Theme.Handle, 12, false, TextAnchor.UpperLeft, true);
                y += WarningHeight;
            }

            if (ui.Button(new Rect(box.x + 8f, y + 4f, 100f, 26f),
                    "Check again", "Run the check on the paint as it is now", false, true))
            { RunPaintCheck(); return; }
            if (findings.Count > 0 && ui.Button(
                    new Rect(box.x + 114f, y + 4f, 100f, 26f),
                    showSpots ? "Hide spots" : "Show spots",
                    "List where paint is lost and mark it on the craft", false, true))
            { showSpots = !showSpots; findingPicked = -1; return; }
            // The serials differ when the paint was edited after the check last ran.
            if (changeSerial != findingsSerial)
                Widgets.Label(new Rect(box.x + 220f, y + 4f, box.width - 226f, FitRow),
                    "paint changed", Theme.Dim, 12, false, TextAnchor.MiddleLeft, false);
            y += 38f;

            // At most nine rows are listed, matching the numbered tags on the craft; the loop runs
            // only while spots are shown.
            for (int i = 0; i < Mathf.Min(findings.Count, 9) && showSpots; i++)
            {
                PaintFinding f = findings[i];
                // Equipment rows say they are never painted. Blocked rows name the part, cut to 22
                // characters. All others give the view name and the short reason.
                string where = f.Equipment ? "Weapons and gear: never painted"
                    : f.Reason == LossReason.Blocked ? Clip(f.Part, 22) + ": not painted"
                    : LiveryPainter.ViewNames[f.View] + ": " + PaintLoss.Short(f.Reason);
                string row = (i + 1) + ".  " + where + "  (" +
                    f.Area.ToString(f.Area < 1f ? "0.00" : "0.0") + " m²)";
                if (ui.Button(new Rect(box.x + 8f, y, box.width - 16f, 25f), row,
                        "Look at this area", i == findingPicked, true, Theme.Bar))
                    ShowFinding(i);
                y += FitRow;
            }
            if (showSpots && findings.Count > 9)
            {
                Widgets.Label(new Rect(box.x + 10f, y, box.width - 20f, 18f),
                    "and " + (findings.Count - 9) + " smaller spots",
                    Theme.Dim, 12, false, TextAnchor.MiddleLeft, false);
                y += 20f;
            }
            if (showSpots && findingPicked >= 0)
            {
                // findingPicked indexes the full list; it is reset to -1 whenever the spots are
                // toggled.
                PaintFinding f = findings[findingPicked];
                // Equipment findings pass no part name, and findings with no other view pass an
                // empty name.
                Widgets.Label(new Rect(box.x + 10f, y + 2f, box.width - 20f, 80f),
                    PaintLoss.Explain(f.Reason,
                        f.Equipment ? null : f.Part,
                        f.OtherView < 0 ? "" : LiveryPainter.ViewNames[f.OtherView]),
                    Theme.Text, 12, false, TextAnchor.UpperLeft, true);
            }

            // Keep clicks and scrolls on the list from going through to the craft below.
            Event e = Event.current;
            if ((e.type == EventType.MouseDown || e.type == EventType.ScrollWheel) && ui.Over(box))
                e.Use();
        }

        /// <summary>Marks the points of each spot as seen from here and numbers the first
        /// nine. Points the craft hides are left out rather than drawn through it.</summary>
        private void DrawFindingMarks(Rect view)
        {
            // GUI.DrawTexture only paints during Repaint events, and rt is needed to scale screen
            // points into the view.
            if (Event.current.type != EventType.Repaint || rt == null) return;
            Color keep = GUI.color;
            Rect box = FindingsRect(view);
            SeeMarks();
            List<int> order = new List<int>();
            // Walks the findings from last to first, so spot 1's marks are drawn last and end up
            // on top.
            for (int k = findings.Count - 1; k >= 0; k--) order.Add(k);
            foreach (int k in order)
            {
                PaintFinding f = findings[k];
                bool picked = k == findingPicked;
                // The picked spot is drawn magenta at 6 px, the others orange at 4 px.
                GUI.color = picked ? new Color(1f, 0.1f, 0.9f, 1f) : new Color(1f, 0.45f, 0f, 0.85f);
                float size = picked ? 6f : 4f;
                for (int i = 0; i < f.Points.Count; i++)
                {
                    Vector2 at;
                    // A point is skipped when SeeMarks found it hidden, when it lies behind the
                    // camera or outside the view, or when it falls under the panel.
                    if (!seenMarks[k][i] || !ToView(view, f.Points[i], out at) || box.Contains(at)) continue;
                    GUI.DrawTexture(new Rect(at.x - size / 2f, at.y - size / 2f, size, size),
                        Texture2D.whiteTexture);
                }
                // The tint is restored before the number tag so the tag is not tinted.
                GUI.color = keep;
                Vector2 mid;
                // Only the first nine spots get a number, matching the list rows. Blocked spots
                // get none, and neither does a spot whose averaged normal does not face the
                // camera.
                if (k >= 9 || f.Reason == LossReason.Blocked ||
                    Vector3.Dot(f.Normal, -cam.transform.forward) <= 0.05f) continue;
                if (!ToView(view, f.Centre, out mid) || box.Contains(mid)) continue;
                // The tag sits 26 px above the spot's centre so it does not cover the marks.
                Rect tag = new Rect(mid.x - 11f, mid.y - 26f, 22f, 20f);
                Widgets.Fill(tag, Theme.Bar);
                Widgets.Label(tag, (k + 1).ToString(), Theme.Text, 12, true,
                    TextAnchor.MiddleCenter, false);
            }
            GUI.color = keep;
        }

        private static string Clip(string text, int length)
        {
            // Longer text is cut to length - 3 characters plus "...", so the result is exactly
            // length long: a 30-character name clipped to 22 keeps 19 characters.
            return text.Length <= length ? text : text.Substring(0, length - 3) + "...";
        }

        private bool ToView(Rect view, Vector3 world, out Vector2 at)
        {
            // Shift is added to match SeeMarks before projecting through the camera.
            Vector3 screen = cam.WorldToScreenPoint(world + Shift);
            // Scales render-target pixels into the view rect and flips y, because screen y counts
            // up from the bottom. For rt 1000 x 500 and a 500 x 250 view at the origin, screen
            // (200, 100) maps to (100, 200).
            at = new Vector2(
                view.x + screen.x * view.width / rt.width,
                view.y + (rt.height - screen.y) * view.height / rt.height);
            // at is filled in even when false is returned; callers ignore it in that case.
            return screen.z > 0f && view.Contains(at);
        }

        /// <summary>Draws the header row of a side panel and says whether it is open.
        /// Panels that cannot fold keep their state and show no toggle.</summary>
        private bool PanelHeader(Box2 box, string heading, bool open, bool canFold)
        {
            // The header is one FitRow tall, with a 1-pixel border line along its top.
            Rect head = new Rect(box.x, box.y, box.w, FitRow);
            Widgets.Fill(head, Theme.Header);
            Widgets.Fill(new Rect(head.x, head.y, head.width, 1f), Theme.Border);
            if (canFold)
                ui.DrawIcon(new Rect(head.x + 6f, head.y + 6f, 16f, 16f), open ? Icon.Down : Icon.ChevronRight, Widgets.C(Theme.Dim));
            Widgets.Label(new Rect(head.x + (canFold ? 26 : 12), head.y, head.width - 30f, head.height),
                heading, Theme.Text, 13, true);
            // Callers must store the returned value. The arrow is drawn with the old state, so a
            // click shows on the next frame.
            return canFold && ui.Clicked(head) ? !open : open;
        }

        /// <summary>The side column: the colour, material, properties and layers panels.</summary>
        private void DrawSidePanels()
        {
            // Fills the whole column with a 1-pixel border on its left before the panels draw over
            // it.
            Rect side = Widgets.R(layout.Side);
            Widgets.Fill(side, Theme.Panel);
            Widgets.Fill(new Rect(side.x, side.y, 1f, side.height), Theme.Border);
            DrawColourPanel(layout.Colour);
            DrawMaterialPanel(layout.Material);
            DrawPropertiesPanel(layout.Properties);
            DrawLayersPanel(layout.Layers);
        }

        private static string TargetName(ColourTarget t)
        {
            // Every target from Camo1 up is a camouflage slot, indexed by its offset from Camo1
            // into CamoNames.
            if (t >= ColourTarget.Camo1) return "Camouflage " + CamoNames[(int)t - (int)ColourTarget.Camo1].ToLowerInvariant();
            switch (t)
            {
                case ColourTarget.TextOutline: return "Text outline";
                case ColourTarget.TextFill: return "Text";
                case ColourTarget.ShapeOutline: return "Shape outline";
                case ColourTarget.ShapeFill: return "Shape fill";
                case ColourTarget.End: return "Second / gradient end";
                case ColourTarget.Paint: return "Paint";
                // Tint, and any other target not listed, falls through to "Object tint".
                default: return "Object tint";
            }
        }

        private PaintObject TargetObject()
        {
            // Paint, the second colour and camouflage slots belong to no object, so they return
            // null.
            if (colourTarget == ColourTarget.Paint || colourTarget == ColourTarget.End ||
                colourTarget >= ColourTarget.Camo1) return null;
            PaintObject o = Subject();
            if (o == null) return null;
            // Shape targets return the subject only when it is a shape, and text targets only when
            // it is text; tint accepts any object.
            if (colourTarget == ColourTarget.ShapeFill || colourTarget == ColourTarget.ShapeOutline)
                return o.kind == ObjKind.Shape ? o : null;
            if (colourTarget == ColourTarget.TextFill || colourTarget == ColourTarget.TextOutline)
                return o.kind == ObjKind.Text ? o : null;
            return o;
        }

        private Color TargetColour()
        {
            PaintObject o = TargetObject();
            // o is not checked for null. The object cases rely on DrawColourPanel having already
            // moved colourTarget back to Paint when no fitting object exists.
            if (colourTarget >= ColourTarget.Camo1) return camoColours[(int)colourTarget - (int)ColourTarget.Camo1];
            switch (colourTarget)
            {
                case ColourTarget.End: return color2;
                case ColourTarget.ShapeFill: return o.fill;
                case ColourTarget.ShapeOutline: return o.outline;
                case ColourTarget.TextFill: return o.textColor;
                case ColourTarget.TextOutline: return o.outlineColor;
                case ColourTarget.Tint: return o.tint;
                // Paint, and any target not listed, reads the main colour.
                default: return color;
            }
        }

        private void SetTargetColour(Color c)
        {
            // Alpha is forced to 1, so picked colours are always opaque.
            c.a = 1f;
            PaintObject o = TargetObject();
            if (colourTarget >= ColourTarget.Camo1)
                { camoColours[(int)colourTarget - (int)ColourTarget.Camo1] = c; return; }
            switch (colourTarget)
            {
                case ColourTarget.End: color2 = c; return;
                case ColourTarget.ShapeFill: Edit(o, () => { o.fill = c; }, true); return;
                case ColourTarget.ShapeOutline: Edit(o, () => { o.outline = c; }, true); return;
                case ColourTarget.TextFill: Edit(o, () => { o.textColor = c; }, true); return;
                case ColourTarget.TextOutline: Edit(o, () => { o.outlineColor = c; }, true); return;
                // Setting a tint also switches useTint on, so the new tint takes effect.
                case ColourTarget.Tint: Edit(o, () => { o.tint = c; o.useTint = true; }, false); return;
                default:
                // The main paint colour goes through SetColour.
                SetColour(c);
                return;
            }
        }

        private void RememberColour(Color c)
        {
            // Drops any colour within 0.01 summed RGB difference. Remembering (0.5, 0.5, 0.5)
            // while (0.502, 0.5, 0.5) is listed moves it to the front rather than adding a near
            // copy.
            recent.RemoveAll(delegate(Color x)
            {
                return Mathf.Abs(x.r - c.r) + Mathf.Abs(x.g - c.g) + Mathf.Abs(x.b - c.b) < 0.01f;
            });
            recent.Insert(0, c);
            // Keeps at most 12 entries, which is all the recent row shows.
            if (recent.Count > 12) recent.RemoveAt(12);
        }

        private void DrawColourPanel(Box2 box)
        {
            // Falls back to Paint when the target's object is gone, for example when the selection
            // is cleared while a shape fill was targeted; this also keeps TargetColour from
            // reading a null object.
            if (colourTarget != ColourTarget.Paint && colourTarget != ColourTarget.End &&
                colourTarget < ColourTarget.Camo1 && TargetObject() == null)
                colourTarget = ColourTarget.Paint;
            colourOpen = PanelHeader(box,
                "Colour: " + TargetName(colourTarget), colourOpen, true);
            // The body is skipped when the panel is folded or shorter than 200.
            if (!colourOpen || box.h < 200f) return;
            float x = box.x + 12f, y = box.y + FitRow + 8f, w = box.w - 24f;
            colourTab = ui.Segments(new Rect(x, y, w + 2f, 22f),
                new[] { "Picker", "Swatches", "Part paints" }, colourTab);
            y += 30f;
            Color c = TargetColour();
            if (colourTab == 0)
            {
                // The HSV state is refreshed only when the target colour moved by more than 0.002
                // summed RGB away from what the picker last showed, so dragging does not feed back
                // through RGB.
                if (Mathf.Abs(c.r - pickShown.r) + Mathf.Abs(c.g - pickShown.g) +
                    Mathf.Abs(c.b - pickShown.b) > 0.002f)
                {
                    float hh, ss, vv;
                    Color.RGBToHSV(c, out hh, out ss, out vv);
                    // Hue is kept for greys and black, where RGBToHSV cannot give a useful hue, so
                    // raising saturation again resumes the previous hue.
                    if (ss > 0.001f && vv > 0.001f) pickH = hh;
                    pickS = ss;
                    pickV = vv;
                    pickShown = c;
                    hex = ColorUtility.ToHtmlStringRGB(c);
                }
                Rect plane = new Rect(x, y, w - 30f, 140f), strip = new Rect(x + w - 20f, y, 20f, 140f);
                GUI.DrawTexture(plane, SvTexture(pickH), ScaleMode.StretchToFill);
                GUI.DrawTexture(strip, HueTexture(), ScaleMode.StretchToFill);
                // The marker sits at saturation across and 1 - value down, so bright colours are
                // at the top; it turns black over light, pale areas so it stays visible.
                Widgets.Outline(new Rect(plane.x + pickS * plane.width - 5f,
                    plane.y + (1f - pickV) * plane.height - 5f, 10f, 10f),
                    pickV > 0.6f && pickS < 0.5f ? Color.black : Color.white, 2f);
                Widgets.Outline(new Rect(strip.x - 2f, strip.y + pickH * strip.height - 2f,
                    strip.width + 4f, 5f), Color.white, 1f);
                Vector2 mouse = Event.current.mousePosition;
                bool picked = false;
                if (ui.Dragging("sv", plane))
                {
                    // Both axes are clamped, so dragging past the plane's edge pins the value at 0
                    // or 1.
                    pickS = Mathf.Clamp01((mouse.x - plane.x) / plane.width);
                    pickV = Mathf.Clamp01(1f - (mouse.y - plane.y) / plane.height);
                    picked = true;
                }
                if (ui.Dragging("hue", strip))
                {
                    // Hue is clamped to 0..0.999 from the mouse's height on the strip.
                    pickH = Mathf.Clamp((mouse.y - strip.y) / strip.height, 0f, 0.999f);
                    picked = true;
                }
                if (picked)
                {
                    Color picked_colour = Color.HSVToRGB(pickH, pickS, pickV);
                    // Setting pickShown to the new colour stops next frame's refresh from
                    // recomputing hue from RGB.
                    pickShown = picked_colour;
                    hex = ColorUtility.ToHtmlStringRGB(picked_colour);
                    SetTargetColour(picked_colour);
                }
                y += 148f;
                Widgets.Dim(new Rect(x, y, 14f, 24f), "#");
                string exact = ui.TextBox("hex", new Rect(x + 14f, y, 76f, 24f), hex, 6);
                // hex follows every keystroke, but the colour is applied only once six valid hex
                // digits parse.
                if (exact != hex)
                {
                    hex = exact;
                    Color typed;
                    if (exact.Length == 6 && ColorUtility.TryParseHtmlString("#" + exact, out typed))
                    {
                        // A red of -1 can never match, which forces next frame's refresh so the
                        // plane and hue follow the typed colour.
                        pickShown = new Color(-1f, 0f, 0f);
                        SetTargetColour(typed);
                    }
                }
                // The fields show 0 to 255 but hold 0 to 1. Editing one rebuilds the colour from
                // all three, using earlier edits made in the same pass.
                float[] values = { c.r, c.g, c.b };
                string[] names = { "R", "G", "B" };
                for (int i = 0; i < 3; i++)
                {
                    float v = values[i];
                    if (ui.Number("rgb" + i, new Rect(x + 98f + i * 71, y, 68f, 24f), names[i], ref v,
                            new Widgets.Range(0f, 1f, "", "0", 255f, false), 14f, false))
                    { values[i] = v; SetTargetColour(new Color(values[0], values[1], values[2])); }
                }
                y += 32f;
                // Recent colours sit in one row, 26 px apart.
                for (int i = 0; i < recent.Count && i < 12; i++)
                    if (ui.Swatch(new Rect(x + i * 26, y, 21f, 21f), recent[i], "Recent colour")) SetTargetColour(recent[i]);
                if (recent.Count == 0) Widgets.Dim(new Rect(x, y, w, 21f), "Colours you paint with appear here.");
            }
            else if (colourTab == 1)
            {
                for (int i = 0; i < Swatches.Length; i++)
                {
                    // Six swatches per row on a 52 x 44 grid: swatch 7 lands in column 1 of row 1.
                    float cx = x + (i % 6) * 52, cy = y + (i / 6) * 44;
                    if (ui.Swatch(new Rect(cx, cy, 46f, 36f), Swatches[i], SwatchNames[i])) SetTargetColour(Swatches[i]);
                }
            }
            else
            {
                Widgets.Dim(new Rect(x, y, 60f, 24f), "Search");
                presetFilter = ui.TextBox("paintSearch", new Rect(x + 56f, y, w - 56f, 24f), presetFilter, 40);
                y += 30f;
                // A case-insensitive substring filter on the title; an empty search keeps every
                // preset.
                List<Preset> list = new List<Preset>();
                foreach (Preset p in presets)
                    if (presetFilter.Length == 0 ||
                        p.title.IndexOf(presetFilter, StringComparison.OrdinalIgnoreCase) >= 0) list.Add(p);
                Rect scroll = new Rect(x, y, w + 4f, box.y + box.h - y - 6f);
                // Each preset row is 24 high inside the scroll area.
                presetScroll = BeginScroll(scroll, presetScroll, list.Count * 24f);
                for (int i = 0; i < list.Count; i++)
                {
                    Rect row = new Rect(0, i * 24f, scroll.width - 18f, 23f);
                    // Rows outside the scrolled viewport are skipped; row rects are in the scroll
                    // area's own coordinates.
                    if (row.yMax < presetScroll.y || row.y > presetScroll.y + scroll.height) continue;
                    if (ui.Over(row)) Widgets.Fill(row, Theme.Hover);
                    Widgets.Fill(new Rect(2f, row.y + 3f, 24f, 17f), list[i].color);
                    Widgets.Label(new Rect(34f, row.y, row.width - 36f, 23f), list[i].title);
                    // Metallic and specular are shown on a 0 to 255 scale.
                    ui.Hint(row, "Part paint: metallic " + Mathf.RoundToInt(list[i].metal * 255f) +
                        ", specular " + Mathf.RoundToInt(list[i].spec * 255f));
                    if (ui.Clicked(row))
                    { colourTarget = ColourTarget.Paint; UsePreset(list[i]); }
                }
                EndScroll();
            }
        }

        private Texture2D SvTexture(float hue)
        {
            // Created once at 64 x 64 and reused; only its pixels change.
            if (svTexture == null)
            {
                svTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                svTexture.wrapMode = TextureWrapMode.Clamp;
            }
            // Rebuilt only when the hue moves by more than 0.001, so a static picker costs no
            // texture upload each frame.
            if (Mathf.Abs(hue - svHue) > 0.001f)
            {
                Color32[] pixels = new Color32[64 * 64];
                for (int y = 0; y < 64; y++)
                    for (int x = 0; x < 64; x++)
                        pixels[y * 64 + x] = Color.HSVToRGB(hue, x / 63f, y / 63f);
                svTexture.SetPixels32(pixels);
                svTexture.Apply();
                svHue = hue;
            }
            return svTexture;
        }

        private Texture2D HueTexture()
        {
            // Built once and then cached for the life of the component.
            if (hueTexture != null) return hueTexture;
            hueTexture = new Texture2D(1, 128, TextureFormat.RGBA32, false);
            hueTexture.wrapMode = TextureWrapMode.Clamp;
            for (int i = 0; i < 128; i++)
                hueTexture.SetPixel(0, i, Color.HSVToRGB((127 - i) / 128f, 1f, 1f));
            hueTexture.Apply();
            return hueTexture;
        }

        private void DrawMaterialPanel(Box2 box)
        {
            bool dirty = false;
            // Without material shaders the panel is not drawn and the custom material is switched
            // off, so the plain decal material is used.
            if (!MaterialShaders) { customMaterial = false; return; }
            // The header names the finish preset the current values match, or "Custom".
            string label = customMaterial ? MaterialLabelFor(spec, gloss, metal) : "Plain";
            materialOpen = PanelHeader(box, "Material: " + label, materialOpen, true);
            if (!materialOpen) return;
            float x = box.x + 12f, y = box.y + FitRow + 8f, w = box.w - 24f;
            Rect preview = new Rect(x, y, 80f, 80f);
            if (ballRt != null) GUI.DrawTexture(preview, ballRt, ScaleMode.ScaleToFit, false);
            // The |= operator is not short-circuiting, so all three fields are drawn, and an edit
            // to any of them marks the material custom.
            dirty |= ui.Number("metal", new Rect(x + 88f, y, w - 88f, 24f), "Metallic",
                ref metal, new Widgets.Range(0f, 1f, "", "0", 255f, false), 58f, true);
            dirty |= ui.Number("spec", new Rect(x + 88f, y + 28f, w - 88f, 24f), "Specular",
                ref spec, new Widgets.Range(0f, 1f, "", "0", 255f, false), 58f, true);
            dirty |= ui.Number("gloss", new Rect(x + 88f, y + 56f, w - 88f, 24f), "Gloss",
                ref gloss, new Widgets.Range(0f, 1f, "", "0", 255f, false), 58f, true);
            if (dirty) customMaterial = true;
            y += 88f;
            for (int i = 0; i < MaterialNames.Length; i++)
            {
                // Finish buttons are four per row, 77 px apart.
                Rect b = new Rect(x + (i % 4) * 77, y + (i / 4) * 28, 74f, 25f);
                if (ui.Button(b, MaterialNames[i], "Set the shine to match this finish"))
                {
                    // MaterialValues rows hold specular, gloss and metallic in that order, the
                    // same order MaterialLabelFor compares.
                    spec = MaterialValues[i][0];
                    gloss = MaterialValues[i][1];
                    metal = MaterialValues[i][2];
                    customMaterial = true;
                }
            }
            // The button is shown pressed while the plain material is in use.
            if (ui.Button(new Rect(x + 154f, y + 28f, 151f, 25f), "Plain (default)",
                    "Use the normal decal material", !customMaterial))
                customMaterial = false;
            Widgets.Dim(new Rect(x, y + 56f, w, 20f), "View > Soft lighting previews shine.");
        }

        private static string MaterialLabelFor(float s, float g, float m)
        {
            // Returns the first finish whose three values all lie within 0.01 of the given ones.
            for (int i = 0; i < MaterialNames.Length; i++)
            {
                if (Mathf.Abs(MaterialValues[i][0] - s) < 0.01f &&
                    Mathf.Abs(MaterialValues[i][1] - g) < 0.01f &&
                    Mathf.Abs(MaterialValues[i][2] - m) < 0.01f)
                    return MaterialNames[i];
            }
            return "Custom";
        }

        private void DrawPropertiesPanel(Box2 box)
        {
            // With the protect tool, the panel shows the mask list instead of properties.
            if (tool == Tool.Protect) { DrawMaskList(box); return; }
            // A selected group that has at least one picture gets the group properties under the
            // select tool.
            if (group != null && tool == Tool.Select && FirstPicture(group) != null)
            {
                PanelHeader(box, "Layer: " + group, true, false);
                Rect scroll = new Rect(box.x + 8f, box.y + FitRow + 4f, box.w - 8f, box.h - FitRow - 8f);
                if (scroll.height < 20f) return;
                // Content height comes from the previous frame's layout and is updated after this
                // one, so it lags by one frame.
                propertyScroll = BeginScroll(scroll, propertyScroll, propertyHeight);
                float cy = 4f, pw = scroll.width - 22f;
                GroupProperties(ref cy, pw);
                propertyHeight = cy + 8f;
                EndScroll();
                return;
            }
            // While a free shape is being drawn there is no subject, so the panel shows the tool
            // tips.
            PaintObject o = (tool == Tool.FreeShape && freePoints.Count > 0) ? null : Subject();
            // With no subject and no free shape, the active layer's sheet properties are shown.
            if (o == null && tool != Tool.FreeShape)
            {
                PanelHeader(box, "Paint layer: " + active.name, true, false);
                Rect scroll = new Rect(box.x + 8f, box.y + FitRow + 4f, box.w - 8f, box.h - FitRow - 8f);
                if (scroll.height < 20f) return;
                propertyScroll = BeginScroll(scroll, propertyScroll, propertyHeight);
                float cy = 4f, pw = scroll.width - 22f;
                SheetProperties(ref cy, pw);
                if (xf == null) ToolTips(ref cy, pw);
                propertyHeight = cy + 8f;
                EndScroll();
                return;
            }
            PanelHeader(box, o == null ? "Properties" :
                (IsTemplate(o) ? "Properties: next " + o.kind.ToString().ToLowerInvariant() : "Properties: " + o.name), true, false);
            Rect body = new Rect(box.x + 8f, box.y + FitRow + 4f, box.w - 8f, box.h - FitRow - 8f);
            if (body.height < 20f) return;
            propertyScroll = BeginScroll(body, propertyScroll, propertyHeight);
            float y = 4f, w = body.width - 22f;
            // Only the free-shape tool can get here without an object, and it shows its tips.
            if (o == null) ToolTips(ref y, w);
            else ObjectProperties(o, ref y, w);
            propertyHeight = y + 8f;
            EndScroll();
        }
    }
}

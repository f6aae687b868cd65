/*
 * Handles the straight line, gradient and band tools, surface masking, timed autosave with
 * recovery, and the camouflage card with its pickable shapes. Mouse input goes through
 * ToolMouseDown, ToolMouseDrag and ToolMouseUp, which set the drag fields that DrawToolOverlays
 * draws and EditInProgress checks. Line drags only mark the line stale, and RefreshLine decides
 * when to redraw it. Autosave compares the edit serial bumped by MarkChanged against the serial
 * last saved, and it waits until no edit is under way. The camouflage card is written to and read
 * back from a single CAMO node, and PlaceKey and LookKey record the settings it was applied with.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace LiveryStudio
{
  public sealed partial class Paint3D : MonoBehaviour
  {
    /// <summary>
    /// Sets linePreview only around the DrawLine call, then marks the preview as current. It stores
    /// how long the draw took in linePreviewMs, which RefreshLine compares with SmoothMs.
    /// </summary>
    private void PreviewLine()
    {
      Stopwatch sw = Stopwatch.StartNew();
      linePreview = true;
      DrawLine(lastNormStart, lineNormEnd);
      linePreview = false;
      lineStale = false;
      lineDrawn = true;
      linePreviewMs = sw.Elapsed.TotalMilliseconds;
    }

    /// <summary>
    /// Ends the straight line, drawing it once more if a preview is showing
    /// or the end has moved since the last one.
    /// </summary>
    private void FinishLine()
    {
      if (lineDrawn || lineStale)
      {
        DrawLine(lastNormStart, lineNormEnd);
      }
      // All three flags are cleared together, so RefreshLine and the overlay stop at once and
      // EditInProgress no longer holds back the autosave.
      lineActive = lineStale = lineDrawn = false;
      ResetLineRects();
    }

    /// <summary>Redraws the line preview after its end has moved: at once
    /// when previews are quick, otherwise once the end has rested a moment.</summary>
    private void RefreshLine()
    {
      if (lineActive)
      {
        if (lineStale)
        {
          // ToolMouseDrag stamps lineMovedAt on every move. When a preview took SmoothMs or
          // longer, the redraw waits until the end has stayed still for 0.15 seconds.
          if (linePreviewMs < SmoothMs || Time.realtimeSinceStartup - lineMovedAt > 0.15f)
          {
            PreviewLine();
          }
        }
      }
    }
    /// <summary>
    /// Maps texel (x, y) of view v to a world point. Texel centres are spread over the frame's
    /// width and height, so u runs from just above -0.5 to just below 0.5. For example, with cw
    /// 256, x 0 gives 0.5/256 - 0.5, about -0.498. The texel's stored depth then pushes the point
    /// along the frame normal.
    /// </summary>
    private UnityEngine.Vector3 PixelWorld(int v, int x, int y)
    {
      LiveryFrame f = frames[v];
      float u = (x + 0.5f) / cw[v] - 0.5f;
      float eu = (y + 0.5f) / ch[v] - 0.5f;
      return f.centre + f.right * (u * f.width) + f.up * (eu * f.height)
        + f.normal * depth[v][y * cw[v] + x];
    }

    /// <summary>
    /// Blends from the first colour at A to the second at B over every texel
    /// of the part, or of the whole craft when partId is 0. A radial blend
    /// measures the distance from A instead of the position along A to B.
    /// </summary>
    private void ApplyGradient(UnityEngine.Vector3 A, UnityEngine.Vector3 B, int partId)
    {
      UnityEngine.Vector3 seg = B - A;
      float lenSq = seg.sqrMagnitude;
      // When the ends are less than 0.001 apart there is no direction to blend along, so nothing
      // is painted. This also stops the divisions below from dividing by almost zero.
      if (lenSq < 1e-6f) { return; }
      float len = Mathf.Sqrt(lenSq);

      byte mat = CurrentMaterial();
      UnityEngine.Color c0 = color, c1 = color2;
      // The end opacity is a fraction of the start opacity: opacity 0.8 with endOpacity 0.5 fades
      // from 0.8 to 0.4.
      float o0 = opacity, o1 = opacity * endOpacity;

      // Walks views 0 to 3. Each view has its own row-major colour, material and owner arrays of
      // cw[v] by ch[v] entries.
      for (int v = 0; v < 4; v++)
      {
        int w = cw[v], h = ch[v];
        UnityEngine.Color32[] p = px[v];
        byte[] m = mi[v];
        int[] own = owner[v];

        bool touched = false;
        // The box starts inverted so the first painted texel sets it, and Mark then gets only the
        // changed rectangle.
        int minX = w, minY = h, maxX = -1, maxY = -1;

        for (int y = 0; y < h; y++)
        {
          for (int x = 0; x < w; x++)
          {
            int at = y * w + x;
            int who = own[at];
            // Texels with owner 0 belong to no part and are never painted. When a part id is
            // given, texels of other parts are skipped.
            if (who == 0 || (partId != 0 && who != partId)) { continue; }
            // Snapshot runs at most once per view, just before that view's first texel changes. A
            // view with nothing painted is neither snapshotted nor marked.
            if (!touched) { Snapshot(v); touched = true; }

            // World position, not the texel's grid coordinate.
            UnityEngine.Vector3 w3 = PixelWorld(v, x, y);
            // For a linear blend, t is the point's projection onto A to B as a fraction: halfway
            // along gives 0.5, behind A clamps to 0 and past B clamps to 1. For a radial blend,
            // everything on or outside the circle through B gets the end colour.
            float t = Mathf.Clamp01(radial
              ? UnityEngine.Vector3.Distance(w3, A) / len
              : UnityEngine.Vector3.Dot(w3 - A, seg) / lenSq);

            UnityEngine.Color hard = UnityEngine.Color.Lerp(c0, c1, t);
            float alpha = Mathf.Lerp(o0, o1, t);
            // Channels are rounded to the nearest byte by adding 0.5. The colour goes in opaque,
            // and the gradient's alpha is passed to Blend separately.
            Blend(ref p[at], new UnityEngine.Color32((byte)(hard.r * 255f + 0.5f),
              (byte)(hard.g * 255f + 0.5f), (byte)(hard.b * 255f + 0.5f), 255), alpha);
            // The material follows only where the paint is fairly opaque. For example, fading from
            // 1 to 0, only texels with t under 0.65 take it.
            if (alpha > 0.35f) { m[at] = mat; }

            if (x < minX) { minX = x; }
            if (x > maxX) { maxX = x; }
            if (y < minY) { minY = y; }
            if (y > maxY) { maxY = y; }
          }
        }
        if (touched && maxX >= 0) { Mark(v, minX, minY, maxX, maxY); }
      }
    }

    /// <summary>
    /// Toggles the surface in the painter's shared ProtectedParts set and records the change as an
    /// undo step. A new step clears redo, and TrimUndo bounds the stack. The status reads the set
    /// after the toggle, so it reports the new state.
    /// </summary>
    private void ToggleProtect(string key, bool wholeMesh = false)
    {
      HashSet<string> set = LiveryPainter.Instance.ProtectedParts;
      undo.Add(new Step { protection = KeepOffData.ToggleGeometry(set, key, wholeMesh) });
      redo.Clear();
      TrimUndo();
      chainActive = false;
      objectStatus = set.Contains(key) ? "Surface masked. Its paint is kept." : "Surface unmasked.";
      rebuildPending = true;
      Touch();
    }
    /// <summary>Mouse handling for the line, gradient and band tools. Each
    /// returns whether the tool took the event.</summary>

    private bool ToolMouseDown(UnityEngine.Vector2 mouse, UnityEngine.Vector2 normalised)
    {
      switch (tool)
      {
        case Tool.Line:
          LineDown(mouse, normalised);
          return true;
        case Tool.Gradient:
        case Tool.Band:
          Pick pick;
          // A press that misses the craft still returns true, so the event is consumed, but no
          // drag starts.
          if (!Raycast(ViewRay(normalised), out pick))
          {
            objectStatus = "Start on the craft.";
            return true;
          }
          // BeginStroke pairs with the EndStroke in ToolMouseUp, which runs whether or not
          // anything was painted.
          BeginStroke();
          gradDrag = true;
          gradA = pick.point;
          // A band covers the whole craft unless set to one part; a gradient
          // covers one part unless whole craft is on.
          gradPartId = (tool == Tool.Band ? !bandOnePart : wholeCraft) ? 0 : pick.clone.partId;
          gradStartMouse = gradEndMouse = mouse;
          return true;
        default:
          return false;
      }
    }

    /// <summary>
    /// Line drags are checked before gradient drags. norm turns a mouse position into the
    /// normalised view coordinates used for rays.
    /// </summary>
    private bool ToolMouseDrag(UnityEngine.Vector2 mouse,
      System.Func<UnityEngine.Vector2, UnityEngine.Vector2> norm)
    {
      if (lineActive)
      {
        UnityEngine.Vector2 end = mouse;
        if (UnityEngine.Event.current.shift)
        {
          // Snap the direction to 15 degree steps.
          UnityEngine.Vector2 d = mouse - lineStartMouse;
          // For example, a drag at 40 degrees gives 40/15 = 2.67, which rounds to 3, so 45
          // degrees. The drag's length is kept.
          float ang = Mathf.Round(Mathf.Atan2(d.y, d.x) / (Mathf.PI / 12f)) * (Mathf.PI / 12f);
          end = lineStartMouse + new UnityEngine.Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * d.magnitude;
        }
        lineEndMouse = end;
        lineNormEnd = norm(end);
        // Only marks the line stale and stamps the time; RefreshLine does the redraw, so fast
        // mouse movement does not redraw on every event.
        lineStale = true;
        lineMovedAt = Time.realtimeSinceStartup;
        return true;
      }
      if (gradDrag)
      {
        gradEndMouse = mouse;
        return true;
      }
      return false;
    }

    private bool ToolMouseUp(UnityEngine.Vector2 mouse,
      System.Func<UnityEngine.Vector2, UnityEngine.Vector2> norm)
    {
      if (lineActive)
      {
        LineUp(norm, mouse);
        return true;
      }
      if (gradDrag)
      {
        gradDrag = false;
        Pick end;
        // The end is ray cast only on release. During the drag, only the on-screen guide moved.
        bool ok = Raycast(ViewRay(norm(mouse)), out end);
        if (tool == Tool.Band)
        {
          // With the end off the craft the band still goes on, from the
          // start point alone.
          ApplyBand(gradA, ok ? end.point : gradA, gradPartId);
        }
        else if (ok)
        {
          // A gradient needs both ends on the craft. If it is released off the craft, nothing is
          // painted, but the stroke still ends.
          ApplyGradient(gradA, end.point, gradPartId);
          objectStatus = (radial ? "Radial" : "Linear") + " gradient applied.";
        }
        EndStroke();
        return true;
      }
      return false;
    }

    /// <summary>
    /// Overlays are drawn in screen coordinates from the stored mouse points. The end swatch shows
    /// the second colour for a gradient and the first colour for a band.
    /// </summary>
    private void DrawToolOverlays(UnityEngine.Rect view)
    {
      DrawStrokeGuides(view);
      DrawRepeatOverlay(view);
      if (lineActive)
      {
        Line(lineStartMouse, lineEndMouse, new UnityEngine.Color(1f, 1f, 1f, 0.5f), 1f);
        UnityEngine.GUI.Label(new UnityEngine.Rect(lineEndMouse.x + 10, lineEndMouse.y - 12, 120, 22)
          , lineLength.ToString("0.00", CultureInfo.InvariantCulture) + " m");
      }
      if (gradDrag)
      {
        Line(gradStartMouse, gradEndMouse, new UnityEngine.Color(1f, 0.85f, 0.2f, 0.95f), 2f);
        // GUI.color is shared by all IMGUI drawing, so it is saved and restored around the swatch
        // tints.
        UnityEngine.Color prevC = UnityEngine.GUI.color;
        UnityEngine.GUI.color = color;
        UnityEngine.GUI.DrawTexture(new UnityEngine.Rect(gradStartMouse.x - 7, gradStartMouse.y - 7, 14, 14),
          UnityEngine.Texture2D.whiteTexture);
        UnityEngine.GUI.color = tool == Tool.Band ? color : color2;
        UnityEngine.GUI.DrawTexture(new UnityEngine.Rect(gradEndMouse.x - 7, gradEndMouse.y - 7, 14, 14),
          UnityEngine.Texture2D.whiteTexture);
        UnityEngine.GUI.color = prevC;
      }
    }

    /// <summary>Records an edit, for the autosave.</summary>
    private void MarkChanged()
    {
      // A serial rather than a flag lets autosave tell whether edits came after the last save, by
      // comparing it with autosavedSerial.
      changeSerial++;
      changedAt = Time.realtimeSinceStartup;
    }
    /// <summary>
    /// True while a stroke, drag, dialog, held mouse button or background job
    /// is under way, so an autosave waits for it to end.
    /// </summary>
    private bool EditInProgress()
    {
      if (stroking || xf != null || lineActive || gradDrag || handleDrag >= 0 || vertexDrag >= 0 || groupDrag >= 0 || sheetDrag >= 0 || freeHeld || freePoints.Count > 0 || dialog != null)
      {
        return true;
      }
      if (ui != null && ui.ActiveDrag != null) { return true; }
      // A held mouse button counts even outside the tools, so a save never lands in the middle of
      // a click.
      return Input.GetMouseButton(0) || Input.GetMouseButton(1) || Input.GetMouseButton(2)
        || BusyJob.Active;
    }

    /// <summary>
    /// Each call either does nothing or starts one autosave. A reported failure is shown first;
    /// then come the pending-change, timing, idle and writer checks, in that order.
    /// </summary>
    private void AutosaveTick()
    {
      LiveryPainter p = LiveryPainter.Instance;
      if (p == null) { return; }
      string failed = p.TakeAutosaveError();
      if (failed != null)
      {
        status = "Autosave failed: " + failed;
        autosavedSerial = -1;  // try again on the edit after this one
      }
      if (!unsaved || changeSerial == autosavedSerial) { return; }
      float now = Time.realtimeSinceStartup;
      // Due is given the seconds since the last edit and since the last autosave attempt.
      if (!AutosaveStore.Due(now - changedAt, now - autosavedAt)) { return; }
      // Not in the middle of an edit.
      if (EditInProgress()) { return; }
      // Not while an autosave is still being written.
      if (p.AutosaveWriting) { return; }
      AutosaveNow();
    }

    // Commits the work and starts an autosave of it.
    private void AutosaveNow()
    {
      LiveryPainter p = LiveryPainter.Instance;
      Stopwatch sw = Stopwatch.StartNew();
      // autosavedAt is stamped before the attempt, so a failed or refused save also counts as an
      // attempt for Due.
      autosavedAt = Time.realtimeSinceStartup;
      try
      {
        Commit();
        // When Autosave returns false, the serial is not recorded, so a later tick tries again.
        if (!p.Autosave()) { return; }
        autosavedSerial = changeSerial;
        // The logged time covers Commit and the Autosave call.
        Debug.Log("[Studio] autosave started in " + sw.ElapsedMilliseconds + " ms");
      }
      catch (Exception e)
      {
        status = "Autosave failed: " + e.Message;
        Debug.LogWarning("[Studio] autosave: " + e);
      }
    }

    /// <summary>On leaving: drops the autosave when nothing was changed and
    /// none was recovered, and otherwise starts one if the latest state has
    /// not been autosaved yet.</summary>
    private void KeepAutosave()
    {
      LiveryPainter p = LiveryPainter.Instance;
      if (p == null) { return; }
      if (!unsaved)
      {
        if (!baselineUnsaved) { p.ClearAutosave(); }
        return;
      }
      // Only start a write when this state has not been autosaved already.
      if (changeSerial != autosavedSerial)
      {
        // Unlike AutosaveNow, this neither commits first nor waits for edits to end. An exception
        // here is only logged.
        try { if (p.Autosave()) { autosavedSerial = changeSerial; } }
        catch (Exception e) { Debug.LogWarning("[Studio] autosave: " + e); }
      }
    }

    private void OfferRecovery()
    {
      List<AutosaveInfo> found = LiveryPainter.Instance.AutosaveLeftovers();
      // Only the first leftover is offered. The count tells the user how many more the File menu
      // lists.
      if (found.Count > 0) { AskRecover(found[0], found.Count); }
    }

    private void AskRecover(AutosaveInfo info, int count)
    {
      LiveryPainter p = LiveryPainter.Instance;
      string current = EditorLogic.fetch.ship.shipName;
      string note = "\"" + info.Title + "\" was not saved. Autosaved " + info.Time + " on " + info.Craft + ".";
      // Ordinal comparison, so a craft name that differs only in case counts as a different craft
      // and is named in the note.
      if (!string.Equals(current, info.Craft, StringComparison.Ordinal))
      {
        note += " The craft loaded now is " + current + ".";
      }
      if (count > 1) { note += " File > Recover autosaved work lists " + (count - 1) + " more."; }
      Debug.Log("[Studio] offering recovery of " + info.Title);
      Ask("Recover unsaved work?", note,
        new Choice("Recover", delegate {
          // Recover hands SwitchLivery a delegate that returns RecoverSteps(info) for the painter
          // it is given.
          SwitchLivery(delegate (LiveryPainter o)
          {
            return o.RecoverSteps(info);
          }, false);
        }, Theme.Accent),
        new Choice("Delete it", delegate {
          // Deleting asks a second time. Only Delete removes the slot; Cancel and Later leave the
          // autosave in the File menu.
          Ask("Delete this autosave?", "The unsaved work in it will be gone.",
            new Choice("Delete", delegate { AutosaveStore.Remove(info.Slot); status = "Autosave deleted."; }, Theme.Danger),
            new Choice("Cancel", null));
        }, Theme.Danger),
        new Choice("Later", delegate { status = "Kept. It is under File > Recover autosaved work."; }));
    }

    // ----------------------------------------------------------------- camouflage --

    private bool FlowMode
    {
      // Flow is the Patches style, shown as "Flow" on the card.
      get { return camoStyle == CamoPattern.Style.Patches; }
    }

    /// <summary>Whether the card's colours in use match the given palette,
    /// comparing red, green and blue only.</summary>

    private bool MatchesCamoPalette(UnityEngine.Color32[] palette)
    {
      // Only the first camoCount entries are compared, so the palette must have at least that
      // many. Alpha is ignored.
      for (int i = 0; i < camoCount; i++)
      {
        UnityEngine.Color32 a = camoColours[i], b = palette[i];
        if (a.r != b.r || a.g != b.g || a.b != b.b) { return false; }
      }
      return true;
    }

    /// <summary>
    /// Restores the defaults: splinter at base scale and seed, three colours, underside on. All
    /// four colour slots are reset, so raising the count later shows defaults. A null camoPlaced
    /// never equals a PlaceKey string.
    /// </summary>
    private void ResetCamoCard()
    {
      camoStyle = CamoPattern.Style.Splinter;
      camoCount = 3; camoScale = SplinterBaseScale;
      camoDensity = 1f; camoSeed = SplinterBaseSeed; camoUnderside = true;
      camoFlow = camoLegacyPatches = camoArctic = camoWoodland = camoAggressorBaseline = false;
      for (int i = 0; i < 4; i++) { camoColours[i] = CamoDefaultColours[i]; }
      Unpick();
      camoShapes = null;
      camoPlaced = null;
    }

    /// <summary>
    /// Copies the colours in use into a new array of length camoCount, so the caller's array does
    /// not change with the card.
    /// </summary>
    private UnityEngine.Color32[] CamoList()
    {
      UnityEngine.Color32[] list = new UnityEngine.Color32[camoCount];
      for (int i = 0; i < camoCount; i++) { list[i] = camoColours[i]; }
      return list;
    }

    /// <summary>Everything the pattern depends on and Recalculate must rerun.</summary>
    private string PlaceKey()
    {
      // For example, splinter with 3 colours, scale 1, density 1, seed 7 and underside on gives
      // "Splinter 3 1.000 1.000 7 True False False", with a dot as the decimal separator.
      return camoStyle.ToString() + " " + camoCount + " " + camoScale.ToString("0.000") + " "
        + camoDensity.ToString("0.000") + " " + camoSeed + " " + camoUnderside + " "
        + camoAggressorBaseline + " " + camoFlow;
    }

    /// <summary>The opacity, material and colours the pattern is painted
    /// with.</summary>

    private string LookKey()
    {
      // For example, opacity 1 with material 2 and the colours red and black gives "1.000
      // 2FF0000000000".
      string s = opacity.ToString("0.000") + " " + CurrentMaterial();
      for (int i = 0; i < camoCount; i++) { s += ColorUtility.ToHtmlStringRGB(camoColours[i]); }
      return s;
    }
    /// <summary>Whether a camouflage is applied.</summary>
    private bool CamoOn
    {
      get { return CamoSheet() != null && LiveryPainter.Instance.CamoSettings != null; }
    }

    /// <summary>Writes the state down and remembers every setting it went
    /// out with, so only a change to one shows Recalculate.</summary>
    private void RememberCamo(bool applied)
    {
      // Floats use the round-trip "R" format with invariant culture, so RecallCamo reads back the
      // exact value.
      ConfigNode node = new ConfigNode("CAMO");
      node.AddValue("style", camoStyle);
      node.AddValue("colours", camoCount);
      node.AddValue("seed", camoSeed);
      node.AddValue("size", camoScale.ToString("R", CultureInfo.InvariantCulture));
      node.AddValue("density", camoDensity.ToString("R", CultureInfo.InvariantCulture));
      // underside is written only when true. When it is missing, RecallCamo's bool.TryParse leaves
      // it false.
      if (camoUnderside) { node.AddValue("underside", "true"); }
      if (camoStyle == CamoPattern.Style.Splinter && camoAggressorBaseline)
      {
        node.AddValue("layout", AggressorBaselineId);
      }
      // A splinter node with no patchField is read back as legacy patches.
      if (camoStyle == CamoPattern.Style.Splinter && !camoLegacyPatches)
      {
        node.AddValue("patchField", camoFlow ? "flow" : "saddles");
      }
      if (camoStyle == CamoPattern.Style.Splinter && camoArctic) { node.AddValue("shares", "arctic"); }
      if (camoStyle == CamoPattern.Style.Digital && camoWoodland) { node.AddValue("shares", "woodland"); }
      // All four colour slots are written, whatever camoCount is.
      for (int i = 0; i < 4; i++)
      {
        node.AddValue("colour", "#" + ColorUtility.ToHtmlStringRGB(camoColours[i]));
      }
      if (camoShapes != null)
      {
        foreach (CamoPattern.CamoShape shape in camoShapes) { node.AddValue("shape", shape.Write()); }
      }
      // Setting camoSeen to this same node stops RecallCamo from reloading what was just written.
      LiveryPainter.Instance.CamoSettings = camoSeen = node;
      camoPlaced = PlaceKey();
      camoLook = LookKey();
    }

    /// <summary>Restores the card's fields from the stored CAMO node, once
    /// per new node.</summary>
    private void RecallCamo()
    {
      ConfigNode node = LiveryPainter.Instance.CamoSettings;
      // Reference comparison, so repeated calls with an unchanged node keep the current pick and
      // shapes.
      if (node == camoSeen) { return; }
      camoSeen = node;
      Unpick();
      camoShapes = null;
      camoPattern = null;
      camoLegacyPatches = camoArctic = camoWoodland = camoFlow = false;
      // This is set before the null check, so a cleared node turns the baseline layout off.
      camoAggressorBaseline = node != null && node.GetValue("layout") == AggressorBaselineId;
      // With no node, the flags above are cleared, but style, count, colours and the rest keep
      // their current values.
      if (node == null) { return; }
      CamoPattern.Style style;
      // IsDefined also rejects numeric strings that parse to a value outside the enum.
      if (System.Enum.TryParse(node.GetValue("style"), out style) && System.Enum.IsDefined(typeof(CamoPattern.Style), style))
      {
        camoStyle = style;
      }
      int n;
      // Out-of-range values are clamped, not rejected: a stored 6 becomes 4, and a stored 1
      // becomes 2.
      if (int.TryParse(node.GetValue("colours"), out n)) { camoCount = Mathf.Clamp(n, 2, 4); }
      if (int.TryParse(node.GetValue("seed"), out n)) { camoSeed = n; }
      float f;
      if (float.TryParse(node.GetValue("size"), NumberStyles.Float, CultureInfo.InvariantCulture, out f)) { camoScale = Mathf.Clamp(f, 0.5f, 2f); }
      if (float.TryParse(node.GetValue("density"), NumberStyles.Float, CultureInfo.InvariantCulture, out f)) { camoDensity = Mathf.Clamp(f, 0.5f, 1.8f); }
      if (camoStyle == CamoPattern.Style.Splinter && node.GetValue("patchField") == "flow") { camoStyle = CamoPattern.Style.Patches; }
      camoFlow = camoStyle == CamoPattern.Style.Patches;
      // Legacy means splinter with patchField missing or set to anything other than "saddles" or
      // "flow".
      camoLegacyPatches = camoStyle == CamoPattern.Style.Splinter && !camoFlow && node.GetValue("patchField") != "saddles";
      camoArctic = node.GetValue("shares") == "arctic";
      camoWoodland = node.GetValue("shares") == "woodland";
      // bool.TryParse sets camoUnderside to false when the value is missing or unreadable.
      bool.TryParse(node.GetValue("underside"), out camoUnderside);
      UnityEngine.Color col;
      string[] parts = node.GetValues("colour");
      // Reads up to four colours; a missing or unreadable one leaves its slot unchanged.
      for (int i = 0; i < parts.Length && i < 4; i++)
      {
        if (ColorUtility.TryParseHtmlString(parts[i], out col)) { camoColours[i] = col; }
      }
      List<CamoPattern.CamoShape> got = new List<CamoPattern.CamoShape>();
      foreach (string raw in node.GetValues("shape"))
      {
        CamoPattern.CamoShape sh = CamoPattern.CamoShape.Read(raw);
        // Unreadable shapes are dropped, and at most 120 are kept.
        if (sh != null && got.Count < 120) { got.Add(sh); }
      }
      // If no shape could be read, camoShapes stays null, as set above.
      if (got.Count > 0) { camoShapes = got; }
      // The keys come from the values just loaded, so the card matches what was applied.
      camoPlaced = PlaceKey();
      camoLook = LookKey();
    }

    /// <summary>
    /// Reloads the stored settings, then drops the shapes and pattern so RebuildCamo(true) places
    /// everything again from the seed instead of reusing the stored shapes.
    /// </summary>
    private void RefitCamo()
    {
      if (CamoSheet() == null) { return; }
      RecallCamo();
      camoShapes = null;
      camoPattern = null;
      RebuildCamo(true);
      status = "Fitted to this aircraft. The camouflage was placed again with its seed.";
    }

    private void Unpick()
    {
      camoPick = -1;
      camoPressing = false;
    }

    /// <summary>Selects a shape, -1 for none, and loads its turn and size
    /// into the card.</summary>
    private void Pick1(int index)
    {
      camoPick = index;
      // With index -1, turn and size fall back to 0 and 1. The picked and shown values are both
      // set.
      pickTurn = shownTurn = index < 0 ? 0f : camoShapes[index].Turn;
      pickSize = shownSize = index < 0 ? 1f : camoShapes[index].Scale;
    }

    /// <summary>
    /// The point under the cursor in the aircraft frame: across, out and up.
    /// A hit on a downward-facing surface is shifted to the underside
    /// pattern, and a hit on a fin is unfolded.
    /// </summary>
    private bool CamoPoint(UnityEngine.Vector2 normalised, out UnityEngine.Vector3 at)
    {
      // at is zeroed first, so a miss returns false with a defined value.
      at = default(UnityEngine.Vector3);
      Pick pick;
      if (!Raycast(ViewRay(normalised), out pick)) { return false; }
      // Positions are taken relative to view 0's frame, whichever view was hit.
      UnityEngine.Vector3 rel = pick.point - frames[0].centre;
      // The shift applies when the hit texel's stored facet normal has a cosine above 0.35 with
      // the opposite of frame 0's normal, about 70 degrees. It never applies to the rocket layout.
      if (camoUnderside && !RocketLayout
        && SurfaceFill.Cosine(
        facet[pick.view][PixelAt(pick, cw[pick.view], ch[pick.view])],
        SurfaceFill.Pack(-frames[0].normal)) > 0.35f)
      {
        rel += UndersideShift(frames[0]);
      }
      // x, y and z are the offsets along right, normal and up, so y is the depth.
      float x = UnityEngine.Vector3.Dot(rel, frames[0].right), y = UnityEngine.Vector3.Dot(rel, frames[0].normal), z = UnityEngine.Vector3.Dot(rel, frames[0].up);
      if (camoFins != null && camoFins.Contains(pick.clone.partId)) { CamoPattern.Mix2.Unfold(ref x, ref y); }
      at = new UnityEngine.Vector3(x, y, z);
      return true;
    }

    private void CamoDown(UnityEngine.Vector2 normalised)
    {
      // Cleared first, so an early return leaves no drag for CamoUp.
      camoPressing = false;
      // Settings stored elsewhere are loaded before the shape test.
      RecallCamo();
      if (!CamoOn) { status = "Press Apply on the camouflage card first."; return; }
      if (camoStyle != CamoPattern.Style.Splinter || camoShapes == null) { status = "Only splinter has separate shapes. Change this camouflage on its card."; return; }
      // The pattern is prepared only when missing. It is then given the current list, which
      // ReplaceShape and DeleteShape replace with new lists.
      if (camoPattern == null) { PrepareCamo(false); }
      camoPattern.Use(camoShapes);
      UnityEngine.Vector3 at;
      if (!CamoPoint(normalised, out at)) { Unpick(); return; }
      // A negative index means the base colour under the cursor, and Pick1 turns it into no pick.
      Pick1(camoPattern.ShapeAt(at.x, at.y, at.z));
      camoPressing = camoPick >= 0;
      // The press point is kept in normalised view coordinates, so CamoUp and the outline can cast
      // it again.
      camoPressed = normalised;
      status = camoPick < 0 ? "Base colour here: click a shape." : "Shape picked. Drag to move it, or change it on the card.";
    }

    private void CamoUp(UnityEngine.Vector2 normalised)
    {
      if (!camoPressing) { return; }
      camoPressing = false;
      // A release less than 0.006 of the view from the press counts as a click and moves nothing:
      // 5 pixels in a 1000-pixel view is 0.005.
      if (camoPick < 0 || (normalised - camoPressed).magnitude < 0.006f) { return; }
      UnityEngine.Vector3 from, to;
      // Both ends must hit the craft. The shape moves by their difference in the aircraft frame,
      // so a drag 0.3 to the right adds 0.3 to X.
      if (!CamoPoint(camoPressed, out from) || !CamoPoint(normalised, out to)) { return; }
      CamoPattern.CamoShape sh = camoShapes[camoPick];
      ReplaceShape(sh.Moved(sh.X + to.x - from.x, sh.Y + to.y - from.y, sh.Z + to.z - from.z));
    }

    /// <summary>Re-places one shape and repaints; the cast is not redrawn.</summary>
    private void ReplaceShape(CamoPattern.CamoShape made)
    {
      int keep = camoPick;  // picked again after the rebuild
      // A new list is built, so the list object passed earlier to camoPattern.Use is left
      // unchanged.
      camoShapes = new List<CamoPattern.CamoShape>(camoShapes);
      camoShapes[keep] = made;
      RebuildCamo(false);
      Pick1(keep);
    }

    // Per shape: the card's colour applies to the one picked.
    private void SetShapeColour(int colour)
    {
      CamoPattern.CamoShape sh = camoShapes[camoPick];
      // The shape is rebuilt by Moved at its own position before its colour is set, then replaced
      // as a whole.
      CamoPattern.CamoShape made = sh.Moved(sh.X, sh.Y, sh.Z);
      made.Colour = colour;
      ReplaceShape(made);
    }

    /// <summary>
    /// Copies the list before removing and clears the pick, because the indexes after the removed
    /// shape shift down by one.
    /// </summary>
    private void DeleteShape()
    {
      camoShapes = new List<CamoPattern.CamoShape>(camoShapes);
      camoShapes.RemoveAt(camoPick);
      Unpick();
      RebuildCamo(false);
    }

    /// <summary>
    /// Draws only on Repaint events.
    /// </summary>
    private void DrawShapeOutline(UnityEngine.Rect view)
    {
      if (camoPick < 0 || camoShapes == null || UnityEngine.Event.current.type != UnityEngine.EventType.Repaint) { return; }
      CamoPattern.CamoShape s = camoShapes[camoPick];
      LiveryFrame f = frames[0];
      // Outline holds x, y pairs, so n is the number of vertices.
      int n = s.Outline.Length / 2;
      // Where the drag in hand would put it; the shape itself moves on release.
      UnityEngine.Vector2 mousePos = UnityEngine.Event.current.mousePosition;
      // Converts the mouse to normalised view coordinates, flipping y because GUI y runs downward.
      UnityEngine.Vector2 mouse = new UnityEngine.Vector2((mousePos.x - view.x) / view.width, 1f - (mousePos.y - view.y) / view.height);
      if (camoPressing && (mouse - camoPressed).magnitude >= 0.006f)
      {
        UnityEngine.Vector3 from, to;
        if (CamoPoint(camoPressed, out from) && CamoPoint(mouse, out to))
        {
          s = s.Moved(s.X + to.x - from.x, s.Y + to.y - from.y, s.Z + to.z - from.z);
        }
      }
      // Each edge joins vertex i to the next, wrapping to vertex 0 to close the outline.
      for (int i = 0; i < n; i++)
      {
        bool ok = true;
        UnityEngine.Vector2[] at = new UnityEngine.Vector2[2];
        for (int e = 0; e < 2; e++)
        {
          int k = (i + e) % n;
          // The outline lies in the frame's right/up plane at the shape's depth.
          UnityEngine.Vector3 w = f.centre + f.right * (s.X + s.Outline[k * 2]) + f.normal * s.Y + f.up * (s.Z + s.Outline[k * 2 + 1]);
          UnityEngine.Vector2 sh;
          ok &= ViewportOf(w, out sh);
          at[e] = ScreenIn(view, sh);
        }
        UnityEngine.Vector2 a = at[0], b = at[1];
        // An edge is drawn only when both ends project and fall inside the view; a partly hidden
        // edge is dropped, not clipped.
        if (ok && view.Contains(a) && view.Contains(b))
        {
          Line(a, b, new UnityEngine.Color(1f, 0.85f, 0.2f, 0.9f), 2f);
        }
      }
    }
  }
}

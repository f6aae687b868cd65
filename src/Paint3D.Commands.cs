/*
 * Turns keyboard commands, view buttons, top-bar clicks and menu picks into painter actions by
 * sending them through Run, which switches tools, ends or cancels the edit in progress, or moves
 * the camera. DrawView and DrawTopBar run during IMGUI events and call Run when a button is
 * clicked, so clicks and shortcuts share one code path. Menus are not cached: MenuItems rebuilds
 * the list each time OpenMenu or DrawMenuPopup needs it, so enabled and checked states follow the
 * current selection, undo stacks and settings. MenuRect lays the popup out, and BeginScroll and
 * EndScroll scroll it when it is taller than the screen. The confirm methods only open a dialog;
 * the change itself runs when its choice is clicked.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LiveryStudio
{
    public sealed partial class Paint3D : MonoBehaviour
    {
        /// <summary>
        /// Runs one command. Each case returns right after doing its work, so a command never falls
        /// through into a second action. shift only affects the nudge steps.
        /// </summary>
        private void Run(Command command, bool shift)
        {
            switch (command)
            {
                case Command.Move:
                    SetTool(Tool.Select);
                    return;
                case Command.Brush:
                    SetTool(Tool.Brush);
                    return;
                case Command.Eraser:
                    SetTool(Tool.Eraser);
                    return;
                case Command.Fill:
                    // Keeps the current fill tool if it is one, except Gradient; otherwise it goes
                    // back to lastFill. For example, pressing Fill while Band is active keeps
                    // Band, and pressing it from Brush picks the last Fill, FillPart or FillAll
                    // tool used.
                    SetTool(IsFillTool(tool) && tool != Tool.Gradient ? tool : lastFill);
                    return;
                case Command.Gradient:
                    SetTool(Tool.Gradient);
                    return;
                case Command.Eyedropper:
                    SetTool(Tool.Picker);
                    return;
                case Command.Shape:
                    SetTool(Tool.Shape);
                    return;
                case Command.FreeShape:
                    SetTool(Tool.FreeShape);
                    return;
                // Confirm finishes only the innermost open task, checked in this order: sheet
                // transform, chain, polygon, free shape, corner editing. Only when none is open
                // does it turn crop mode off.
                case Command.Confirm:
                    if (xf != null)
                    {
                        EndSheetTransform(true);
                        return;
                    }
                    if (chainActive)
                    {
                        EndChain();
                        return;
                    }
                    if (PolygonDrawing)
                    {
                        PolyConfirm();
                        return;
                    }
                    if (freePoints.Count > 0)
                    {
                        FinishFree();
                        return;
                    }
                    if (PointMode)
                    {
                        LeavePointMode();
                        status = "Corners saved.";
                        return;
                    }
                    cropMode = false;
                    return;
                case Command.Line:
                    SetTool(Tool.Line);
                    return;
                case Command.Text:
                    SetTool(Tool.Text);
                    return;
                case Command.Image:
                    SetTool(Tool.Image);
                    return;
                case Command.Stamp:
                    SetTool(Tool.Stamp);
                    return;
                case Command.Mask:
                    SetTool(Tool.Protect);
                    return;
                case Command.SwapColours:
                    SwapColours();
                    return;
                case Command.SymmetryNext:
                    CycleSymmetry(1);
                    return;
                case Command.SymmetryPrevious:
                    CycleSymmetry(-1);
                    return;
                case Command.SizeDown:
                    if (Sectioning)
                    {
                        StepSection(-1);
                        return;
                    }
                    // Divides the size by 1.2 with a floor of 0.02, so 0.1 becomes about 0.083.
                    // While sectioning, the same key steps the section instead.
                    size = Mathf.Max(0.02f, size / 1.2f);
                    return;
                case Command.SizeUp:
                    if (Sectioning)
                    {
                        StepSection(1);
                        return;
                    }
                    // Multiplies by 1.2 with a cap of 1.5, so 1.4 becomes 1.5 rather than 1.68.
                    size = Mathf.Min(1.5f, size * 1.2f);
                    return;
                case Command.Undo:
                    // Undo first takes back the open edit (discarding the sheet transform,
                    // dropping a polygon or free-shape point) and reaches the undo stack only when
                    // nothing is open and no drag was cancelled.
                    if (xf != null)
                    {
                        EndSheetTransform(false);
                        return;
                    }
                    if (PolygonDrawing)
                    {
                        // Passes -1 here, while Delete passes the picked point polyPicked.
                        RemovePolyPoint(-1);
                        return;
                    }
                    if (freePoints.Count > 0)
                    {
                        RemoveFreePoint();
                        return;
                    }
                    if (!CancelDrag())
                    {
                        Undo();
                    }
                    return;
                case Command.Redo:
                    // Commits any open sheet transform before redoing, so the transform is not
                    // left open on top of redone state.
                    EndSheetTransform(true);
                    Redo();
                    return;
                case Command.Copy:
                    CopyObject();
                    return;
                case Command.Cut:
                    CutObject();
                    return;
                case Command.Paste:
                    // Event.current is only set during an IMGUI event, so this paste depends on
                    // Run being called from OnGUI code.
                    PasteAtPointer(Event.current.mousePosition);
                    return;
                case Command.Duplicate:
                    // Touch follows each change to the objects here, as it does wherever the
                    // livery is edited in this file.
                    if (selected != null)
                    {
                        DuplicateObject(selected);
                        Touch();
                    }
                    return;
                case Command.Delete:
                    if (PolygonDrawing)
                    {
                        RemovePolyPoint(polyPicked);
                        return;
                    }
                    if (freePoints.Count > 0)
                    {
                        RemoveFreePoint();
                        return;
                    }
                    if (PointMode)
                    {
                        RemoveCorner(vertexPicked);
                        return;
                    }
                    if (selected != null)
                    {
                        DeleteObject(selected);
                        Touch();
                    }
                    return;
                case Command.NudgeLeft:
                    Nudge(shift ? -0.1f : -0.01f, 0f);
                    return;
                case Command.NudgeRight:
                    Nudge(shift ? 0.1f : 0.01f, 0f);
                    return;
                case Command.NudgeUp:
                    Nudge(0f, shift ? 0.1f : 0.01f);
                    return;
                case Command.NudgeDown:
                    Nudge(0f, shift ? -0.1f : -0.01f);
                    return;
                // Cancel goes from the most recent task outward: repeat, paste-on-click, sheet
                // transform, drag, polygon, open popups, crop, chain, corner editing. It clears
                // the selection and group only when none of these was active.
                case Command.Cancel:
                    if (repeatArmed || repeatDrag)
                    {
                        RepeatCancel();
                        status = "Repeat cancelled.";
                        return;
                    }
                    if (pasteOnClick)
                    {
                        pasteOnClick = false;
                        status = "Paste cancelled.";
                        return;
                    }
                    if (xf != null)
                    {
                        EndSheetTransform(false);
                        return;
                    }
                    if (!CancelDrag())
                    {
                        if (PolygonDrawing)
                        {
                            CancelPoly();
                            return;
                        }
                        // All popups close together in one press, so Escape never has to be
                        // pressed once per popup.
                        if (menu != null || fontsOpen || shapesOpen || symmetryOpen)
                        {
                            menu = null;
                            fontsOpen = shapesOpen = symmetryOpen = false;
                            return;
                        }
                        if (cropMode)
                        {
                            cropMode = false;
                            return;
                        }
                        if (chainActive)
                        {
                            EndChain();
                            return;
                        }
                        if (PointMode)
                        {
                            LeavePointMode();
                            return;
                        }
                        selected = null;
                        group = null;
                    }
                    return;
                case Command.Open:
                    OpenExplorer(false);
                    return;
                case Command.Save:
                    Save();
                    return;
                case Command.SaveAs:
                    AskSaveAs(new System.Action(SaveNow));
                    return;
                case Command.Crop:
                    // Crop needs a selection and works only with the Select tool, so it switches
                    // to Select before toggling crop mode.
                    if (selected == null)
                    {
                        status = "Select an object to crop it.";
                        return;
                    }
                    if (tool != Tool.Select)
                    {
                        SetTool(Tool.Select);
                    }
                    cropMode = !cropMode;
                    return;
                case Command.Frame:
                    FrameCraft();
                    return;
                // Each view command maps to a ShowSide index. The button and menu labelled Right
                // send ViewSide (index 2), and Left sends ViewLeft (index 3).
                case Command.ViewTop:
                    ShowSide(0);
                    return;
                case Command.ViewSide:
                    ShowSide(2);
                    return;
                case Command.ViewLeft:
                    ShowSide(3);
                    return;
                case Command.ViewThreeQuarter:
                    ShowThreeQuarter();
                    return;
                case Command.ViewUnder:
                    ShowSide(1);
                    return;
                case Command.Help:
                    helpOpen = true;
                    return;
                case Command.UiLarger:
                    StepUiSize(1);
                    return;
                case Command.UiSmaller:
                    StepUiSize(-1);
                    return;
                case Command.UiReset:
                    SetUiSize(1f);
                    return;
            }
        }
        /// <summary>
        /// Sets the camera angles directly; both values are stored as passed, with no clamping.
        /// </summary>
        private void Look(float newYaw, float newPitch)
        {
            yaw = newYaw;
            pitch = newPitch;
        }
        /// <summary>
        /// Draws the fill Auto, Detail and Shading controls in a row from x and returns the x where
        /// the next control can start. Starting at x = 0, Auto covers 0 to 52, Detail 58 to 268 and
        /// Shading 280 to 354, and 360 is returned.
        /// </summary>
        private float DetailControls(float x, float y)
        {
            if (ui.Button(new Rect(x, y, 52f, FitRow), "Auto", "Pick the clearest section under the pointer. [ and ] (or Shift+wheel) step to smaller and larger ones.", fillAuto, true, null))
            {
                fillAuto = !fillAuto;
                // Toggling Auto resets sectionStep, so stepping starts again from the section Auto
                // picks.
                sectionStep = 0;
            }
            x += 58f;
            var before = fillDetail;
            // Detail is stored as 0 to 1 and shown times 100 as a percent. Turning Auto off only
            // for changes larger than 0.0005 stops tiny float differences from the number field
            // from switching Auto off.
            if (ui.Number("fillDetail", new Rect(x, y + 2f, 210f, 24f), "Detail", ref fillDetail, new Widgets.Range(0f, 1f, " %", "0", 100f, false), 48f, true) && Mathf.Abs(fillDetail - before) > 0.0005f)
            {
                fillAuto = false;
            }
            x += 222f;
            if (ui.Button(new Rect(x, y, 74f, FitRow), "Shading", "Follow smooth shading such as canopy glass: each step compares with its neighbour, not with the clicked colour", fillShading, true, null))
            {
                fillShading = !fillShading;
            }
            return x + 80f;
        }

        /// <summary>
        /// Gradient, Band and Camo count as fill tools here, but SetTool never stores them in
        /// lastFill.
        /// </summary>
        private static bool IsFillTool(Tool t)
        {
            return t == Tool.Fill || t == Tool.FillPart || t == Tool.FillAll || t == Tool.Gradient || t == Tool.Band || t == Tool.Camo;
        }

        /// <summary>
        /// Switching tools first closes every half-finished task of the old tool, so the new tool
        /// starts clean. Paste-on-click and repeat are cleared before the same-tool check, so
        /// choosing the active tool again still cancels them.
        /// </summary>
        private void SetTool(Tool next)
        {
            pasteOnClick = false;
            repeatArmed = repeatDrag = false;
            if (next == tool)
            {
                return;
            }
            FinishDrag();
            EndPins();
            chainActive = false;
            // A sheet transform stays open when switching to Select and is committed when
            // switching to any other tool.
            if (next != Tool.Select)
            {
                EndSheetTransform(true);
            }
            group = null;
            CancelFree();
            CancelPoly();
            LeavePointMode();
            if (ui != null)
            {
                ui.CancelEdit();
            }
            renaming = null;
            renamingSheet = null;
            bool maskWasShown = MaskShown;
            tool = next;
            // Entering or leaving the mask tool shows or hides the red mask at once.
            if (MaskShown != maskWasShown) ShowMaskNow();
            fontsOpen = false;
            shapesOpen = false;
            colourTarget = ColourTarget.Paint;
            if (next != Tool.Select)
            {
                cropMode = false;
            }
            // lastFill only ever holds Fill, FillPart or FillAll, which the Fill command goes back
            // to.
            if (IsFillTool(next) && next != Tool.Gradient && next != Tool.Band && next != Tool.Camo)
            {
                lastFill = next;
            }
            // Placement tools start with no selection, so the new image, text or shape is not
            // treated as an edit of the selected object.
            if (next == Tool.Image || next == Tool.Text || next == Tool.Shape || next == Tool.FreeShape)
            {
                selected = null;
            }
        }

        /// <summary>
        /// The primary colour goes through SetColour, while color2 is set directly. The old primary
        /// is saved first because SetColour replaces it.
        /// </summary>
        private void SwapColours()
        {
            var previous = color;
            SetColour(color2);
            color2 = previous;
        }

        /// <summary>
        /// Draws the rendered view, its overlays and the camera buttons, then passes input to
        /// HandleViewport unless a modal dialog is open. Overlays are drawn in call order, so later
        /// ones appear on top.
        /// </summary>
        private void DrawView(Event e)
        {
            var r = Widgets.R(layout.View);
            if (rt != null)
            {
                GUI.DrawTexture(r, rt, ScaleMode.StretchToFill, false);
            }

            var m = e.mousePosition;
            var over = ui.Over(r);
            // fillPointer is only updated on Repaint. It holds the pointer as 0-to-1 view
            // coordinates with y flipped so 0 is at the bottom: the view centre gives (0.5, 0.5)
            // and the top-left corner gives (0, 1). It is null unless the Fill tool or wand is
            // active, no modal or popup is open and the pointer is over the view.
            if (e.type == EventType.Repaint)
            {
                fillPointer = (tool == Tool.Fill || WandActive) && !ModalOpen && !ui.PopupOpen && over
                    ? new Vector2((m.x - r.x) / r.width, 1f - ((m.y - r.y) / r.height))
                    : (Vector2?)null;
            }
            DrawSymmetryGuides(r);
            DrawPlacementGhosts(r, m, over);
            if (over)
            {
                DrawFootprint(r, m);
            }
            DrawFindings(r);
            DrawFitBox(r);
            DrawPins(r);
            DrawFitPanel(r);
            DrawCamoPanel(r);
            DrawSelection(r);
            DrawToolOverlays(r);
            DrawFreeOverlay(r);
            DrawPolyOverlay(r);
            DrawPointOverlay(r);
            DrawGroupBox(r);
            DrawSheetBox(r);
            DrawSymmetryChip();

            var rocket = RocketLayout;
            // The row is placed by counting back from the right edge. For an aircraft, five
            // 58-pixel buttons take 290, so the frame button sits at xMax − 40 to xMax − 14. For a
            // rocket, Nose (58) and Engines (70) are added, and 458 leaves the frame button in the
            // same place.
            var x = r.xMax - (rocket ? 458f : 330f);
            var y = r.y + 10f;
            // names and cmds are matched by index. Only the labels change for rockets; the same
            // five commands are used.
            var names = rocket ? new[] { "Front", "Left", "Right", "3/4", "Back" } : new[] { "Top", "Left", "Right", "3/4", "Under" };
            var cmds = new[] { Command.ViewTop, Command.ViewLeft, Command.ViewSide, Command.ViewThreeQuarter, Command.ViewUnder };
            for (var i = 0; i < names.Length; i++)
            {
                if (ui.Button(new Rect(x, y, 54f, 26f), names[i], Shortcuts.Tip(names[i] + " view", cmds[i]), false, true, Theme.Bar))
                {
                    Run(cmds[i], false);
                }
                x += 58f;
            }
            if (rocket)
            {
                if (ui.Button(new Rect(x, y, 54f, 26f), "Nose", "Look down on the nose", false, true, Theme.Bar))
                {
                    ShowEnd(true);
                }
                x += 58f;
                if (ui.Button(new Rect(x, y, 66f, 26f), "Engines", "Look up at the engines", false, true, Theme.Bar))
                {
                    ShowEnd(false);
                }
                x += 70f;
            }
            if (ui.IconButton(new Rect(x, y, 26f, 26f), Icon.Frame, Shortcuts.Tip("Frame the aircraft", Command.Frame), false, true, false))
            {
                FrameCraft();
            }
            // HandleViewport runs after the buttons and is skipped while a modal is open, so the
            // view gets no pointer input under a dialog.
            if (!ModalOpen)
            {
                HandleViewport(e, r);
            }
        }

        /// <summary>
        /// Draws the top bar from left to right: title, menu tabs, Undo and Redo, then the name
        /// box. The paint check, Apply and Close buttons are placed from the right edge of the
        /// layout.
        /// </summary>
        private void DrawTopBar()
        {
            var r = Widgets.R(layout.Top);
            Widgets.Fill(r, Theme.Bar);
            Widgets.Label(new Rect(14f, 0f, 110f, r.height), "Livery Studio", Theme.Text, 14, true, TextAnchor.MiddleLeft, false);

            var x = 128f;
            foreach (var m in MenuNames)
            {
                var tab = new Rect(x - 8f, 4f, 52f, r.height - 8f);
                // ui.Overlay is turned on only while a tab is drawn and handled, and turned off
                // again before the next one.
                ui.Overlay = true;
                var hovered = !ModalOpen && ui.Over(tab);
                if (menu == m || hovered)
                {
                    Widgets.Fill(tab, Theme.Hover);
                }
                Widgets.Label(tab, m, Theme.Text, 13, false, TextAnchor.MiddleCenter, false);
                if (!ModalOpen)
                {
                    // Besides clicks, hovering over another tab while a top-bar menu is open
                    // switches to that menu, like a desktop menu bar. The IndexOf check means a
                    // popup that is not one of the tabs, such as Recover, is not replaced just by
                    // hovering.
                    if (ui.Clicked(tab, true) || (hovered && menu != null && menu != m && System.Array.IndexOf(MenuNames, menu) >= 0))
                    {
                        // Clicking the tab of the menu that is already open closes it, but only
                        // when the click was used as an event. A hover switch onto the same tab
                        // reopens it instead.
                        if (menu == m && Event.current.type == EventType.Used)
                        {
                            menu = null;
                        }
                        else
                        {
                            OpenMenu(m, x - 8f, 36f);
                        }
                    }
                }
                ui.Overlay = false;
                x += 54f;
            }
            if (ui.Button(new Rect(x, 6f, 64f, 26f), "Undo", Shortcuts.Tip("Undo", Command.Undo), false, undo.Count > 0, null))
            {
                Run(Command.Undo, false);
            }
            if (ui.Button(new Rect(x + 70f, 6f, 64f, 26f), "Redo", "Redo  (Ctrl+Y / Ctrl+Shift+Z)", false, redo.Count > 0, null))
            {
                Run(Command.Redo, false);
            }
            x += 134f;

            var painter = LiveryPainter.Instance;
            if (ui.Button(new Rect(layout.Width - 426f, 6f, 110f, 26f), "Check paint", "Show where paint will be lost on Apply, how many paint pieces it makes and how big the craft file gets", findings != null, true, null))
            {
                RunPaintCheck();
            }
            var right = layout.Width - 450f;
            // Centres the name box where there is room and moves it right of the Undo and Redo
            // buttons when there is not. With Width 1600 and x 400: right = 1150, left = max(420,
            // min(650, 850)) = 650, width = 300. With Width 900: right = 450, left = 420, width =
            // 30. Below that, width becomes 0 and the title is shown without an edit box.
            var left = Mathf.Max(x + 20f, Mathf.Min(layout.Width / 2f - 150f, right - 300f));
            var width = Mathf.Clamp(right - left, 0f, 300f);
            var titleRect = new Rect(left, 7f, width, 24f);
            var name = width > 0f ? ui.TextBox("liveryName", titleRect, painter.Title, 64, false) : painter.Title;
            // Only a real change to the name counts as an edit, so drawing the box each frame does
            // not mark the livery unsaved.
            if (name != painter.Title)
            {
                painter.Title = name;
                Touch();
            }
            ui.Hint(titleRect, "Livery name, used when saving and applying");
            if (unsaved)
            {
                Widgets.Fill(new Rect(titleRect.xMax + 8f, 16f, 7f, 7f), Theme.Handle);
                ui.Hint(new Rect(titleRect.xMax + 4f, 8f, 16f, 22f), "Unsaved changes");
            }

            if (ui.Button(new Rect(layout.Width - 190f, 6f, 138f, 26f), "Apply to craft", "Save the livery and put it on this craft", false, true, Theme.Accent))
            {
                ApplyToCraft();
            }
            if (ui.IconButton(new Rect(layout.Width - 38f, 6f, 26f, 26f), Icon.Close, "Close the studio", false, true, false))
            {
                RequestClose();
            }
        }

        /// <summary>
        /// Saves the anchor position in menuX and menuY before building the rect, because MenuRect
        /// reads them. It also closes the font and shape pickers so only one popup is open.
        /// </summary>
        private void OpenMenu(string name, float x, float y = 36f)
        {
            menu = name;
            menuX = x;
            menuY = y;
            fontsOpen = false;
            shapesOpen = false;
            popup = MenuRect(MenuItems(name));
        }

        /// <summary>
        /// Works out the popup size: 8 plus 26 for each row and 9 for each separator. For 10 rows
        /// and 2 separators, that is 8 + 260 + 18 = 286. The width is the widest label plus the
        /// shortcut column plus 66, at least 300, and no more than the layout width minus 8. The
        /// popup is moved back on screen and its height capped at layout height minus 60.
        /// </summary>
        private Rect MenuRect(List<MenuItem> items)
        {
            var height = 8f;
            var labelWidth = 0f;
            var shortcutWidth = 0f;
            foreach (var item in items)
            {
                height += item.Separator ? 9f : 26f;
                // Slider rows draw their own number field, so their labels are not used for the
                // width.
                if (!item.Separator && !item.Slider)
                {
                    labelWidth = Mathf.Max(labelWidth, Widgets.TextWidth(item.Label, 13, false));
                    if (!string.IsNullOrEmpty(item.Shortcut))
                    {
                        shortcutWidth = Mathf.Max(shortcutWidth, Widgets.TextWidth(item.Shortcut, 12, false));
                    }
                }
            }
            // menuShortcuts is also read by DrawMenuPopup to size the shortcut column. It is 0
            // when no item has a shortcut, so the labels get the full width.
            menuShortcuts = shortcutWidth > 0f ? shortcutWidth + 8f : 0f;
            var width = Mathf.Min(Mathf.Max(300f, labelWidth + menuShortcuts + 66f), layout.Width - 8f);
            var x = Mathf.Max(4f, Mathf.Min(menuX, layout.Width - width - 4f));
            var maxHeight = layout.Height - 60f;
            return new Rect(x, menuY, width, Mathf.Min(height, maxHeight));
        }

        /// <summary>
        /// Builds the items fresh on each call, so enabled and checked flags reflect the state at
        /// that moment. Any name not matched below gets the Help items.
        /// </summary>
        private List<MenuItem> MenuItems(string name)
        {
            var painter = LiveryPainter.Instance;
            var items = new List<MenuItem>();
            if (name == SourcesMenu)
            {
                // Starts at sourcesInline, so sources before that index are left out of this menu.
                for (var i = sourcesInline; i < StudioApi.Sources.Count; i++)
                {
                    var source = StudioApi.Sources[i];
                    // source is declared inside the loop, so each lambda keeps its own source
                    // instead of the last one.
                    items.Add(Item(source.Label, () => OpenSource(source), "", true, false));
                }
                return items;
            }
            if (name == "File")
            {
                items.Add(Item("New livery", () => SwitchLivery(p => NewSteps(p), false, false), "", true, false));
                items.Add(Item("Open livery...", () => OpenExplorer(false), Shortcuts.For(Command.Open), true, false));
                items.Add(Item("Open livery from file...", () => OpenArchivePicker(true), "", true, false));
                items.Add(Item("Open and fit to this aircraft...", () => OpenExplorer(true), "", true, false));
                items.Add(Item("Edit this craft's livery", () => SwitchLivery(p => p.LoadPresetSteps(p.CraftPresetPath(), false, false), false, false), "", true, false));
                items.Add(MenuItem.Line);
                items.Add(Item("Save livery", Save, Shortcuts.For(Command.Save), true, false));
                items.Add(Item("Save as...", () => AskSaveAs(new System.Action(SaveNow)), Shortcuts.For(Command.SaveAs), true, false));
                var leftovers = painter.AutosaveLeftovers().Count;
                // Recover opens as a follow-on menu at the same x. It is disabled when there are
                // no autosaved leftovers.
                items.Add(Item("Recover autosaved work...", () => OpenMenu("Recover", menuX), "", leftovers > 0, false));
                items.Add(MenuItem.Line);
                items.Add(Item("Import livery ZIP...", () => OpenArchivePicker(false), "", true, false));
                items.Add(Item("Export livery to ZIP...", ExportCurrentLivery, "", true, false));
                items.Add(MenuItem.Line);
                items.Add(Item("Advanced: flat layers and 2D editor", () => CloseThen(p => p.ShowClassic()), "", true, false));
                items.Add(Item("Close studio", RequestClose, "", true, false));
            }
            else if (name == "Recover")
            {
                foreach (var item in painter.AutosaveLeftovers())
                {
                    // The copy to info gives each lambda its own entry to recover.
                    var info = item;
                    items.Add(Item(info.Title + "  " + info.Time, () => AskRecover(info, 1), "", true, false));
                }
                if (items.Count == 0)
                {
                    // A disabled placeholder row stops the popup from being empty.
                    items.Add(Item("Nothing to recover", null, "", false, false));
                }
            }
            else if (name == "Edit")
            {
                items.Add(Item("Undo", () => Run(Command.Undo, false), Shortcuts.For(Command.Undo), undo.Count > 0, false));
                items.Add(Item("Redo", () => Run(Command.Redo, false), Shortcuts.For(Command.Redo), redo.Count > 0, false));
                items.Add(MenuItem.Line);
                items.Add(Item("Cut object", CutObject, Shortcuts.For(Command.Cut), selected != null, false));
                items.Add(Item("Copy object", CopyObject, Shortcuts.For(Command.Copy), selected != null, false));
                items.Add(Item("Paste object", BeginPaste, Shortcuts.For(Command.Paste), clipboard != null, false));
                // Duplicate and Delete are only enabled when selected is non-null, so these
                // lambdas use the selection as it is when clicked.
                items.Add(Item("Duplicate object", () => { DuplicateObject(selected); Touch(); }, Shortcuts.For(Command.Duplicate), selected != null, false));
                items.Add(Item("Delete object", () => { DeleteObject(selected); Touch(); }, Shortcuts.For(Command.Delete), selected != null, false));
                items.Add(MenuItem.Line);
                items.Add(Item("Flatten all objects into paint", ConfirmBakeAll, "", paintObjects.Count > 0, false));
                items.Add(Item("Flatten imported layers...", ConfirmMakeEditable, "", importedLayers > 0, false));
                items.Add(Item("Clear this paint layer...", ConfirmClearPaint, "", true, false));
            }
            else if (name == "View")
            {
                items.Add(Item(RocketLayout ? "Front" : "Top", () => Run(Command.ViewTop, false), Shortcuts.For(Command.ViewTop), true, false));
                items.Add(Item("Left side", () => Run(Command.ViewLeft, false), Shortcuts.For(Command.ViewLeft), true, false));
                items.Add(Item("Right side", () => Run(Command.ViewSide, false), Shortcuts.For(Command.ViewSide), true, false));
                items.Add(Item("3/4", () => Run(Command.ViewThreeQuarter, false), Shortcuts.For(Command.ViewThreeQuarter), true, false));
                items.Add(Item(RocketLayout ? "Back" : "Under", () => Run(Command.ViewUnder, false), Shortcuts.For(Command.ViewUnder), true, false));
                if (RocketLayout)
                {
                    items.Add(Item("Nose end", () => ShowEnd(true), "", true, false));
                    items.Add(Item("Engine end", () => ShowEnd(false), "", true, false));
                }
                items.Add(Item("Frame the aircraft", FrameCraft, Shortcuts.For(Command.Frame), true, false));
                items.Add(MenuItem.Line);
                items.Add(Item("Flat lighting (true paint colours)", () => { softLight = false; SavePrefs(); }, "", true, !softLight));
                items.Add(Item("Soft lighting (material preview)", () => { softLight = true; SavePrefs(); }, "", true, softLight));
                items.Add(MenuItem.Line);
                // The slider item has no action. DrawMenuPopup draws it as the interface-size
                // number field.
                items.Add(new MenuItem { Label = "Interface size", Slider = true });
            }
            else if (name == "Craft")
            {
                items.Add(Item("Apply livery to craft", ApplyToCraft, "", true, false));
                items.Add(Item("Check paint before applying", RunPaintCheck, "", true, false));
                items.Add(Item("Adjust fit...", OpenFitPanel, "", paintObjects.Count > 0 || importedLayers > 0, false));
                items.Add(Item("Undo last apply", () => CloseThen(p => p.UndoApply()), "", painter.CanUndoApply, false));
                items.Add(MenuItem.Line);
                items.Add(Item("Check size for LunaMultiplayer when applying", () => { LmpSizeCheck = !LmpSizeCheck; SavePrefs(); }, "", true, LmpSizeCheck));
                items.Add(MenuItem.Line);
                items.Add(Item("Store current part colours in livery", () => { painter.CaptureColors(); status = painter.Status; Touch(); }, "", true, false));
                // Errors from UseSavedColours are shown in the status line instead of escaping the
                // menu action.
                items.Add(Item("Use the livery's saved part colours", () => { try { painter.UseSavedColours(); status = painter.Status; Touch(); } catch (System.Exception exception) { status = exception.Message; } }, "", true, false));
            }
            else
            {
                items.Add(Item("Getting started guide", () => guidePage = 0, "", true, false));
                items.Add(Item("Keyboard shortcuts", () => helpOpen = true, Shortcuts.For(Command.Help), true, false));
                items.Add(Item("Write diagnostic report to KSP.log", WriteReport, "", true, false));
            }
            return items;
        }

        /// <summary>
        /// Rebuilds and draws the open menu each frame, and runs the clicked item. The full content
        /// height is computed without the height cap, so a capped popup scrolls instead of cutting
        /// off items.
        /// </summary>
        private void DrawMenuPopup()
        {
            if (menu == null)
            {
                return;
            }
            var items = MenuItems(menu);
            popup = MenuRect(items);
            Widgets.Fill(popup, Theme.Header);
            Widgets.Outline(popup, Widgets.C(Theme.Border), 1f);
            var content = 8f;
            foreach (var item in items)
            {
                content += item.Separator ? 9f : 26f;
            }
            menuScroll = BeginScroll(popup, menuScroll, content);
            float y = 4f;
            foreach (var item in items)
            {
                if (item.Separator)
                {
                    Widgets.Fill(new Rect(10f, y + 4f, popup.width - 20f, 1f), Theme.Hover);
                    y += 9f;
                    continue;
                }
                var row = new Rect(4f, y, popup.width - 20f, 26f);
                if (item.Slider)
                {
                    // While the interface-size slider is being dragged, uiPending holds the value
                    // so the interface does not resize under the pointer. It is rounded to steps
                    // of 0.05: 1.23 becomes round(24.6) / 20 = 1.25.
                    var slider = uiPending > 0f ? uiPending : uiSize;
                    if (ui.Number("uiSize", new Rect(26f, y + 1f, popup.width - 52f, 24f), item.Label, ref slider, new Widgets.Range(0.5f, UiLargest, " %", "0", 100f, true), 96f, true))
                    {
                        uiPending = Mathf.Round(slider * 20f) / 20f;
                    }
                    ui.Hint(row, "Ctrl + and Ctrl -, or Ctrl or Alt with the mouse wheel");
                    y += 26f;
                    continue;
                }
                if (item.Enabled && ui.Over(row))
                {
                    Widgets.Fill(row, Theme.Accent);
                }
                if (item.Checked)
                {
                    Widgets.Fill(new Rect(12f, y + 10f, 6f, 6f), Theme.Text);
                }
                Widgets.Label(new Rect(26f, y, popup.width - 52f - menuShortcuts, 26f), item.Label, item.Enabled ? Theme.Text : Theme.Dim, 13, false, TextAnchor.MiddleLeft, false);
                Widgets.Label(new Rect(popup.width - 22f - menuShortcuts, y, menuShortcuts, 26f), item.Shortcut, Theme.Dim, 12, false, TextAnchor.MiddleRight, false);
                if (ui.Clicked(row, item.Enabled))
                {
                    // menu is cleared before the action runs, so an action that opens another
                    // menu, such as Recover, keeps its new menu. EndScroll is called before the
                    // early return so BeginScroll stays balanced.
                    menu = null;
                    menuScroll = Vector2.zero;
                    item.Action?.Invoke();
                    EndScroll();
                    return;
                }
                y += 26f;
            }
            EndScroll();
            // The pending size is applied once the mouse button is released, so a drag causes only
            // one resize.
            if (uiPending > 0f && !MouseHeld)
            {
                var finished = uiPending;
                uiPending = 0f;
                SetUiSize(finished);
            }
        }

        /// <summary>
        /// Clips the ui to the popup and moves its offset by the scroll position, so hit tests
        /// inside the scroll view line up with what is drawn. The content width leaves 16 pixels
        /// for the scrollbar. Every call needs a matching EndScroll.
        /// </summary>
        private Vector2 BeginScroll(Rect outer, Vector2 position, float contentHeight)
        {
            ui.Clip(outer);
            ui.Offset = outer.position - position;
            return GUI.BeginScrollView(outer, position, new Rect(0f, 0f, outer.width - 16f, Mathf.Max(contentHeight, outer.height - 1f)), false, false, GUIStyle.none, GUI.skin.verticalScrollbar);
        }

        /// <summary>
        /// Undoes BeginScroll in reverse order and resets the offset to zero, so later widgets are
        /// not shifted.
        /// </summary>
        private void EndScroll()
        {
            GUI.EndScrollView();
            ui.Unclip();
            ui.Offset = Vector2.zero;
        }

        /// <summary>
        /// Nothing is flattened until Flatten is clicked. Cancel has no action and only closes the
        /// dialog.
        /// </summary>
        private void ConfirmBakeAll()
        {
            Ask("Flatten all objects?", "Objects become brush paint and can no longer be moved or resized. Undo can bring them back.",
                new Choice("Flatten", () => { BakeAll(); Touch(); }, Theme.Accent),
                new Choice("Cancel", null, null));
        }

        private void ConfirmMakeEditable()
        {
            Ask("Flatten the imported layers?", "This combines the imported layers into the base brush-paint layer. They lose their individual move, size and turn controls and per-part targeting. Some single-piece art stays as loaded. Undo restores the original layers.",
                new Choice("Flatten imported layers", () => { ImportFlatLayers(); Touch(); }, Theme.Danger),
                new Choice("Cancel", null, Theme.Accent));
        }

        /// <summary>
        /// Names the active layer in the question. The actual clearing is done by ClearPaint, which
        /// runs only when Clear paint is clicked.
        /// </summary>
        private void ConfirmClearPaint()
        {
            Ask("Clear " + active.name + "?", "Other paint layers, objects and the loaded livery stay. Undo can bring the paint back.",
                new Choice("Clear paint", ClearPaint, Theme.Danger),
                new Choice("Cancel", null, null));
        }

        /// <summary>
        /// Commits any open sheet transform first, then clears inside one BeginStroke and EndStroke
        /// pair. Snapshot(i) runs before each pair of px and mi arrays is set to zero, and
        /// MarkAll(i) then marks all of index i after the clear.
        /// </summary>
        private void ClearPaint()
        {
            EndSheetTransform(true);
            BeginStroke();
            for (var i = 0; i < 4; i++)
            {
                Snapshot(i);
                System.Array.Clear(px[i], 0, px[i].Length);
                System.Array.Clear(mi[i], 0, mi[i].Length);
                MarkAll(i);
            }
            EndStroke();
            Touch();
        }
    }
}

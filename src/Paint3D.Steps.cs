/*
 * Runs the studio's long jobs as iterators that `BusyJob` advances one frame at a time, and puts a
 * chain of dialogs in front of saving, applying, closing and switching liveries. Each save path
 * goes through the same-file check, then the overwrite check, then the save job. Apply and switch
 * run their jobs after this window has been destroyed, so those jobs are static, take the painter
 * as an argument and pass settings on through the static `carry`. The undo baseline, the `unsaved`
 * flags and `recoloured` are shared by saving, discarding and switching. Drag handling, pasting
 * and preferences read and write the same editor fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LiveryStudio
{
    /// <summary>
    /// The studio's long jobs, saving, applying and closing, livery switching, pasting and preferences.
    /// The long jobs are enumerables that `BusyJob` runs frame by frame with its bar.
    /// </summary>
    public sealed partial class Paint3D
    {
        /// <summary>The imported layers under the brushwork, drawn view by view so the bar can follow.</summary>
        private IEnumerable<float> UnderlaySteps()
        {
            // Each of the four views owns a quarter of the bar. For v = 2 the steps report (2 +
            // 0.4) / 4 = 0.6, then (2 + 0.7) / 4 = 0.675 for every part-picture step, then 3 / 4 =
            // 0.75. When there is no painter, `flat` is null, `importedLayers` stays 0 and only
            // the part pictures run.
            LiveryPainter painter = LiveryPainter.Instance;
            importedLayers = 0;
            for (int v = 0; v < 4; v++)
            {
                // Cleared first, so a view whose imported layers are gone or hidden keeps no
                // picture from an earlier run.
                under[v] = null;
                List<LiveryPaintLayer> flat = painter == null ? null : painter.FlatLayersOf(v);
                if (flat != null && flat.Count > 0)
                {
                    importedLayers += flat.Count;
                    if (showImported)
                    {
                        under[v] = ImportedPicture(v, flat);
                        yield return (v + 0.4f) / 4;
                    }
                }
                // The part pictures get the effective layers only when an imported picture was
                // built for this view. Every step inside reports the same fraction, so the bar
                // holds still while they run.
                foreach (int step in PartPictureSteps(v, under[v] == null ? null : EffectiveLayers(v, flat)))
                    yield return (v + 0.7f) / 4;
                MarkAll(v);
                yield return (v + 1f) / 4;
            }
        }

        /// <summary>The views' layers as they currently sit, so editing a number updates the pictures underneath.</summary>
        private List<LiveryPaintLayer> EffectiveLayers(int v, List<LiveryPaintLayer> stored)
        {
            // Returns one effective layer per stored layer, in the same order, seen from view v.
            List<LiveryPaintLayer> result = new List<LiveryPaintLayer>();
            foreach (LiveryPaintLayer layer in stored)
                result.Add(LiveryPainter.Instance.Effective(layer, v));
            return result;
        }

        /// <summary>An imported view as one picture, with the exact art limits of the aircraft it came with.</summary>
        private Color32[] ImportedPicture(int v, List<LiveryPaintLayer> stored)
        {
            LiveryPainter painter = LiveryPainter.Instance;
            // Layers are rendered in runs that share a `LimitKey`. Each run is composited only
            // onto pixels whose owning part that run allows. Pixels start fully transparent, so
            // nothing is shown where no run lands.
            Color32[] pixels = new Color32[cw[v] * ch[v]];
            List<LiveryPaintLayer> layers = new List<LiveryPaintLayer>();
            foreach (LiveryPaintLayer layer in stored)
                layers.Add(painter.Effective(layer, v));
            for (int first = 0; first < layers.Count;)
            {
                int last = first + 1;
                // Only consecutive layers are grouped. Keys A, A, B give the runs [0,2) and [2,3).
                // Keys A, B, A give three runs, which keeps the stacking order.
                while (last < layers.Count && LiveryPainter.LimitKey(layers[last]) == LiveryPainter.LimitKey(layers[first]))
                    last++;
                Texture2D group = LiveryComposite.Render(layers.GetRange(first, last - first), cw[v], ch[v]);
                Color32[] got = group.GetPixels32();
                // The rendered texture is destroyed as soon as its pixels have been read, so one
                // texture per run does not pile up.
                Destroy(group);
                bool[] allowed = painter.AllowedParts(layers[first], partIndex);
                for (int i = 0; i < got.Length; i++)
                {
                    Color32 over = got[i];
                    // `owner[v][i]` holds a 1-based part index. A value of 0 means no part covers
                    // the pixel, so the pixel is skipped. Any other value reads `allowed[apiece -
                    // 1]`.
                    int apiece = owner[v][i];
                    if (over.a == 0 || apiece == 0 || !allowed[apiece - 1])
                        continue;
                    // An opaque pixel, or one landing on an empty pixel, replaces it outright.
                    // Anything else is blended by its alpha; alpha 128 blends at 128 / 255 ≈
                    // 0.502.
                    if (over.a == 255 || pixels[i].a == 0) pixels[i] = over;
                    else Blend(ref pixels[i], over, over.a / 255f);
                }
                first = last;
            }
            return pixels;
        }

        /// <summary>Turns the imported flat layers into brush paint, all of them or just the named one.</summary>
        private void ImportFlatLayers() { ImportFlatLayers(null); }

        /// <summary>
        /// Converts the layers under one stroke on `sheets[0]`, so a single undo step brings back
        /// every view. The active sheet is restored afterwards. Views whose layers carry part art
        /// are skipped and reported by name.
        /// </summary>
        private void ImportFlatLayers(string only)
        {
            LiveryPainter painter = LiveryPainter.Instance;
            if (painter == null)
                return;
            EndSheetTransform(true);
            Sheet keep = active;
            Activate(sheets[0]);
            BeginStroke();
            int imported = 0;
            List<string> kept = new List<string>();
            for (int v = 0; v < 4; v++)
            {
                List<LiveryPaintLayer> flat = painter.FlatLayersOf(v);
                if (flat.Count == 0)
                    continue;
                // A null `only` converts every flat layer. Otherwise every layer with that exact
                // name is converted, even if several share it.
                List<LiveryPaintLayer> layers = only == null ? flat : flat.FindAll(l => l.name == only);
                if (layers.Count == 0)
                    continue;
                if (HasPartArt(v, layers))
                {
                    kept.Add(LiveryPainter.ViewNames[v].ToLowerInvariant());
                    continue;
                }
                Color32[] pixels = ImportedPicture(v, layers);
                if (only != null)
                {
                    // Takes the layers stacked above the last converted one. With 5 flat layers
                    // and the last match at index 2, this is GetRange(3, 5 - 1 - 2) = indices 3
                    // and 4.
                    List<LiveryPaintLayer> above = flat.GetRange(flat.LastIndexOf(layers[layers.Count - 1]) + 1, flat.Count - 1 - flat.LastIndexOf(layers[layers.Count - 1]));
                    if (above.Count > 0)
                    {
                        // Converted pixels are faded wherever the layers above cover them, because
                        // those layers stay imported and are drawn over the result. An alpha of
                        // 200 under a cover of 128 becomes 200 * 127 / 255 = 99.
                        Color32[] cover = ImportedPicture(v, above);
                        for (int i = 0; i < pixels.Length; i++)
                            if (cover[i].a > 0)
                                pixels[i].a = (byte)(pixels[i].a * (255 - cover[i].a) / 255);
                    }
                }
                // The view is snapshotted before any of its pixels change, so the stroke can
                // restore them.
                Snapshot(v);
                for (int i = 0; i < pixels.Length; i++)
                {
                    if (pixels[i].a == 0)
                        continue;
                    if (px[v][i].a == 0)
                    {
                        // `mi` is reset only where the brush layer was empty. Pixels that already
                        // had paint keep their value.
                        px[v][i] = pixels[i];
                        mi[v][i] = 0;
                    }
                    else
                    {
                        // Existing brushwork stays on top, and stays editable where it was.
                        Color32 under = px[v][i];
                        Blend(ref pixels[i], under, under.a / 255f);
                        px[v][i] = pixels[i];
                    }
                }
                // The stroke takes the layers out of the painter, which is why undoing the stroke
                // puts them back as imported layers.
                if (only == null)
                    stroke.flat[v] = painter.TakeFlatLayers(v);
                else
                    stroke.named[v] = painter.TakeNamed(v, only);
                imported += layers.Count;
            }
            // The stroke is closed before the sheet is restored. The underlay is rebuilt because
            // the layers it was drawn from have just been taken.
            EndStroke();
            Activate(keep);
            RebuildUnderlay();
            // `+` binds tighter than `??`. With no name and 3 layers this reads "Converted 3
            // imported layers into brush paint. Undo restores them."
            status = imported == 0
                ? "There is no imported livery to convert."
                : "Converted " + (only ?? imported + " imported layers") + " into brush paint. Undo restores " + (only == null ? "them." : "it.");
            // When any view was kept, this message replaces the one above and gives the count plus
            // the kept views.
            if (kept.Count > 0)
                status = (imported == 0 ? "Nothing converted. " : "Converted " + imported + " layers. ") + "Kept as loaded: " + string.Join(" and ", kept.ToArray()) + " (brush paint would lose the fin art).";
            Debug.Log("[Studio] make editable: " + imported + " layers" + (only == null ? "" : " (" + only + ")") + (kept.Count > 0 ? ", kept " + string.Join(",", kept.ToArray()) : ""));
        }

        // === Saving ===

        /// <summary>Runs an action once choosing the name is settled: asks before overwriting a different saved preset.</summary>
        private void WithOverwriteCheck(Action proceed)
        {
            // An untaken name proceeds at once. "Keep both" renames to the painter's free name.
            // "Other name..." goes back through `AskSaveAs`, which runs this check again on the
            // new name. "Cancel" passes null and ends the chain.
            LiveryPainter painter = LiveryPainter.Instance;
            if (!painter.NameTaken)
            {
                proceed();
                return;
            }
            string name = painter.SafeTitle;
            string free = painter.FreeName(name);
            string owner = painter.OtherOwner;
            string why = owner != null
                ? "It was last saved from the aircraft \"" + owner + "\". Replacing it changes what that aircraft opens for editing."
                : "A saved livery already has this name. Replacing it overwrites that file.";
            Ask("\"" + name + "\" is already in use", why + " Keep both saves this one as \"" + free + "\".",
                new Choice("Keep both", () => { painter.Title = free; proceed(); }, Theme.Accent),
                new Choice("Replace it", () => { painter.AllowReplace(); proceed(); }, Theme.Danger),
                new Choice("Other name...", () => AskSaveAs(proceed)),
                new Choice("Cancel", null));
        }

        /// <summary>Runs an action once it is settled whether this name belongs to the work's own saved file.</summary>
        private void WithSameFileCheck(Action proceed)
        {
            // Runs before the overwrite check. "Update it" renames back to the source file and
            // allows the replace, so it skips the overwrite question. "Save a copy" keeps the new
            // name and must still pass the overwrite check.
            LiveryPainter painter = LiveryPainter.Instance;
            string source = painter.OtherFileOnSave;
            if (source == null)
            {
                WithOverwriteCheck(proceed);
                return;
            }
            Ask("Update \"" + source + "\" or save a copy?",
                "This work came from the saved livery \"" + source + "\", but it is now named \"" + painter.SafeTitle + "\". Updating replaces that file and keeps its name. A copy leaves it as it was and adds a second livery.",
                new Choice("Update it", () => { painter.Title = source; painter.AllowReplace(); proceed(); }, Theme.Accent),
                new Choice("Save a copy", () => WithOverwriteCheck(proceed)),
                new Choice("Cancel", null));
        }

        /// <summary>Asks for a name, then runs the confirmation that name still needs.</summary>
        private void AskSaveAs(Action then)
        {
            LiveryPainter painter = LiveryPainter.Instance;
            // Suggests a free name built from the current title plus " edit". The entered name is
            // trimmed before it is used.
            AskText("Save livery as", "Name for the new livery:", painter.FreeName(painter.SafeTitle + " edit"), name =>
            {
                // A name that is empty after trimming ends quietly: the title is unchanged and
                // `then` never runs.
                if (string.IsNullOrEmpty(name.Trim())) return;
                painter.Title = name.Trim();
                WithOverwriteCheck(then);
            });
        }

        private void Save()
        {
            // Save order: same-file check, then overwrite check, then `SaveNow`.
            WithSameFileCheck(SaveNow);
        }

        private void SaveNow()
        {
            BusyJob.Run("Saving the livery", SaveSteps(),
                message => status = "Save failed: " + message);
        }

        private IEnumerable<WorkStep> SaveSteps()
        {
            LiveryPainter painter = LiveryPainter.Instance;
            // Commits pending work first, so the saved preset holds what is on screen. If a save
            // step throws, the lines after the loop never run and the work stays unsaved.
            Commit();
            foreach (WorkStep step in painter.SavePresetSteps())
                yield return new WorkStep(step.Fraction, step.Label);
            // After a save, the saved state becomes the baseline a Discard returns to.
            // `recoloured` is emptied so a later Discard does not undo decal colours that are now
            // saved.
            unsaved = baselineUnsaved = false;
            baseline = painter.TakeState();
            recoloured.Clear();
            status = "Saved \"" + painter.SafeTitle + "\".";
        }

        // === Hand-off to the editor ===

        private static string MissingText(string name)
        {
            return "This aircraft's paint comes from the livery \"" + name + "\", which isn't in your Liveries folder. " +
                   "The paint still displays, but the studio can't show or edit it.";
        }

        /// <summary>Says a missing livery only once the dialog queue is free, then forgets it.</summary>
        private void ExplainPendingMissingLivery()
        {
            // `MissingLivery` is read again when the notice is finally shown, so a livery that has
            // turned up since then is not reported.
            if (!missingNoticePending || ModalOpen)
                return;
            missingNoticePending = false;
            string name = LiveryPainter.Instance.MissingLivery;
            if (name != null)
                ExplainMissingLivery(name);
        }

        private void ExplainMissingLivery(string name)
        {
            // The status line changes at once, even when the dialog has to wait.
            status = "The paint from \"" + name + "\" can't be edited: its livery files aren't here.";
            if (ModalOpen)
            {
                // A dialog is already up; saying this one now would cut it off. Say it once that one closes.
                missingNoticePending = true;
                return;
            }
            missingNoticePending = false;
            Debug.Log("[Studio] missing livery \"" + name + "\": explaining");
            Ask("This paint can't be edited here", MissingText(name) +
                " To edit it, copy that livery's .cfg file and folder into GameData/LiveryStudio/PluginData/Liveries.",
                new Choice("OK", null, Theme.Accent));
        }

        /// <summary>Asks before replacing this craft's paint with the painter's, when the paint came from a livery that is now missing.</summary>
        private void ApplyToCraft()
        {
            // Paint from a newer version blocks the apply. A missing livery asks before its paint
            // is replaced. Every other case goes straight to the orientation check.
            LiveryPainter painter = LiveryPainter.Instance;
            string lost = painter.MissingLivery;
            if (painter.HasNewerPaint)
            {
                Ask("Can't apply to this craft",
                    "This craft's paint was saved by a newer Livery Studio. Update the mod to see it; it is kept as it is.",
                    new Choice("OK", null, Theme.Accent));
                return;
            }
            // The craft is read now, and the dialog callbacks below reuse this same reference.
            ShipConstruct craft = EditorLogic.fetch.ship;
            if (lost == null)
            {
                ConfirmPaintOrientation(craft, null);
                return;
            }
            // Closing will strip the old paint and put the painter's on, so say that is what is about to happen.
            Ask("Replace this aircraft's paint?", MissingText(lost) +
                " Applying removes that paint and puts on only what you see here.",
                new Choice("Replace the paint", () => ConfirmPaintOrientation(craft, lost), Theme.Danger),
                new Choice("Cancel", null));
        }

        private void ConfirmPaintOrientation(ShipConstruct craft, string missingPreset)
        {
            // When no paint is misoriented, this applies without asking and passes `false` for the
            // misoriented flag.
            if (!LiveryPainter.Instance.HasMisorientedPaint())
            {
                ApplyConfirmed(craft, missingPreset, false);
                return;
            }
            Ask("Existing paint faces a different direction",
                "The craft or a painted part may have turned since the paint was applied. Reapplying can move or remove paint. Cancel to keep the current paint, or replace it with the livery shown in the studio.",
                new Choice("Cancel", null, Theme.Accent),
                new Choice("Replace the paint", () => ApplyConfirmed(craft, missingPreset, true), Theme.Danger));
        }

        private void ApplyConfirmed(ShipConstruct craft, string missingPreset, bool misorientedPaint)
        {
            LiveryPainter painter = LiveryPainter.Instance;
            // With no unsaved changes and an unchanged preset on file, the apply uses that preset
            // and skips saving. Otherwise the livery is saved first, and the save and the apply
            // run as one job.
            string presetToReuse = unsaved ? null : painter.UnchangedPresetForApply;
            if (presetToReuse != null)
            {
                // This closes the studio and strips the craft's old paint; the live craft is not reloaded.
                CloseThen(delegate { ModuleLiveryMaster.ApplyDocumented(craft, presetToReuse, null, misorientedPaint); });
                return;
            }
            WithSameFileCheck(delegate
            {
                Commit();
                string title = painter.SafeTitle;
                // `Chain` runs the save steps and then the craft steps under one bar. The title is
                // read after the name checks, so it is the name that was settled.
                BusyJob.Run("Saving the livery", Chain(painter.SavePresetSteps(), ApplyCraftSteps(painter, craft, title, missingPreset, misorientedPaint)),
                    message => status = "Save failed: " + message);
            });
        }

        /// <summary>
        /// Closes the studio and finishes the craft. The work is handed on first, because closing tears
        /// this window down: if the job were run here it would stop being advanced the moment it began,
        /// and freeze. The reload is its own BusyJob, so its bar and its block stay up the whole time.
        /// </summary>
        private void CloseThen(Action<LiveryPainter> action)
        {
            // The painter is read before `Shut` destroys this window, and the job only uses that
            // reference. Failures go to `painter.Notify`, because there is no status line left to
            // show them.
            LiveryPainter painter = LiveryPainter.Instance;
            Commit();
            Shut();
            BusyJob.Run("Updating the craft", CraftSteps(painter, action), message => painter.Notify(message));
        }

        /// <summary>The craft's share of a closing apply: reload, then wait out the strip and the paint.</summary>
        private static IEnumerable<WorkStep> CraftSteps(LiveryPainter painter, Action<LiveryPainter> action)
        {
            // The job blocks at 0.3 and then calls the action. It waits 30 frames at 0.6, then
            // follows `BuildProgress` while the master builds. A progress of 0.5 shows 0.6 + 0.4 *
            // 0.5 = 0.8.
            yield return WorkStep.Blocking(0.3f, "Reloading the craft");
            action(painter);
            for (int wait = 0; wait < 30; wait++)
                yield return new WorkStep(0.6f, "Placing the paint on the craft", false, true);
            while (ModuleLiveryMaster.Building)
                yield return new WorkStep(0.6f + 0.4f * ModuleLiveryMaster.BuildProgress, "Placing the paint on the craft", false, true);
        }

        // === Closing ===

        private void RequestClose()
        {
            // A livery with no unsaved changes closes without asking. "Keep and close" commits,
            // but `unsaved` stays true, so the autosave is kept and the painter is told the work
            // is unsaved.
            if (!unsaved)
            {
                Shut();
                return;
            }
            Ask("Close Livery Studio?", "This livery has changes that haven't been saved to a file.",
                new Choice("Apply to craft", ApplyToCraft, Theme.Accent),
                new Choice("Keep and close", delegate { Commit(); Shut(); LiveryPainter.Instance.Notify("Changes kept for this session. Apply or save to make them permanent."); }),
                new Choice("Discard", Discard, Theme.Danger),
                new Choice("Cancel", null));
        }

        private void Discard()
        {
            // Decal colours go back first, then the painter's state returns to the baseline. The
            // autosave is cleared only when the baseline itself was saved.
            Debug.Log("[Studio] discard");
            foreach (TuState state in recoloured.Values)
                TuSet(state.module, state.section, state.colors);
            if (LiveryPainter.Instance != null && baseline != null)
                LiveryPainter.Instance.RestoreState(baseline);
            if (!baselineUnsaved && LiveryPainter.Instance != null)
                LiveryPainter.Instance.ClearAutosave();
            // `discarding` stops `Shut` from writing an autosave. `unsaved` takes the baseline's
            // flag, so the painter learns whether the work from before the studio is still
            // unsaved.
            discarding = true;
            unsaved = baselineUnsaved;
            Shut();
        }

        private void Shut()
        {
            // An autosave is written on every close except a discard or an apply. Destroying the
            // GameObject ends this component, so nothing should use its fields afterwards.
            if (!discarding && !applying)
                KeepAutosave();
            visible = false;
            LiveryPainter painter = LiveryPainter.Instance;
            if (painter != null)
                painter.StudioClosed(unsaved);
            Destroy(gameObject);
        }

        // === Switching the open livery ===

        private void OpenLivery(string path)
        {
            // A file made for this aircraft loads as it is. Camouflage-only files are fitted
            // without asking. Files from other aircraft ask whether to fit, open unchanged, or
            // cancel.
            if (!File.Exists(path))
            {
                Warn("Livery file is missing: " + Path.GetFileName(path));
                return;
            }
            if (!LiveryPainter.Instance.MadeForAnotherAircraft(path))
            {
                SwitchLivery(painter => painter.LoadPresetSteps(path));
                return;
            }
            if (LiveryPainter.Instance.CamoOnly(path))
            {
                FitLivery(path, true);
                return;
            }
            Ask("This livery was made for a different aircraft",
                "Fit it to this aircraft? The sides stretch to fit, with saved layer adjustments carried over. Original part limits are cleared. You can fine-tune the copy in Layers before applying.",
                new Choice("Fit to this aircraft", () => FitLivery(path), Theme.Accent),
                new Choice("Open unchanged", () => SwitchLivery(painter => painter.LoadPresetSteps(path))),
                new Choice("Cancel", null));
        }

        private void FitLivery(string path, bool camoOnly = false)
        {
            // Passes `true` to `LoadPresetSteps` and marks the carried imported layers for
            // adjustment.
            SwitchLivery(painter => painter.LoadPresetSteps(path, true), true, camoOnly);
        }

        private void SwitchLivery(Func<LiveryPainter, IEnumerable<WorkStep>> load, bool adjustImported = false, bool camoOnly = false)
        {
            // Decal colours are reverted and the autosave cleared only after `load` has returned,
            // so a failed load leaves everything as it was.
            Action switchNow = delegate
            {
                LiveryPainter painter = LiveryPainter.Instance;
                IEnumerable<WorkStep> work;
                try
                {
                    // Reading the files can fail; the current livery is still intact at that point.
                    work = load(painter);
                }
                catch (Exception e)
                {
                    Warn(e.Message);
                    Debug.LogWarning("[Studio] " + e.Message);
                    return;
                }
                // Any decal colour changes belong to the file the user was working on.
                foreach (TuState state in recoloured.Values)
                    TuSet(state.module, state.section, state.colors);
                // An autosave follows the file it was saved to; this work belongs to another file now.
                if (unsaved)
                    painter.ClearAutosave();
                // Symmetry, tool and colour settings travel in the `Carry` to the window opened
                // after the switch. `Recoloured` starts empty because the colours have just been
                // reverted.
                Carry keep = new Carry
                {
                    Mirror = mirror, Radial = radialMode, Count = radialCount, Tool = tool, Colour = color, Second = color2,
                    AdjustImported = adjustImported, CamoOnly = camoOnly, Recoloured = new Dictionary<string, TuState>(),
                };
                visible = false;
                ready = false;
                Destroy(gameObject);
                // One job from the read to the open window, so the bar does not restart when the file finishes.
                BusyJob.Run("Opening the livery", SwitchSteps(painter, work, keep), message => OpenFailed(message));
            };
            // With no unsaved changes the switch happens at once. Otherwise it waits for the
            // "Discard and open" choice.
            if (!unsaved)
            {
                switchNow();
                return;
            }
            Ask("Discard unsaved changes?", "Opening another livery drops the changes you haven't saved.",
                new Choice("Discard and open", switchNow, Theme.Danger),
                new Choice("Cancel", null));
        }

        /// <summary>
        /// Static because the window is already destroyed when this runs. Loading maps to 0 to 0.4
        /// of the bar, and opening maps to 0.4 to 1. A load step at 0.5 shows 0.2, and an open step
        /// at 0.5 shows 0.7.
        /// </summary>
        private static IEnumerable<WorkStep> SwitchSteps(LiveryPainter painter, IEnumerable<WorkStep> load, Carry keep)
        {
            // The file takes the first part of the bar; the rest is the layout and the textures after it.
            foreach (WorkStep step in load)
                yield return new WorkStep(0.4f * step.Fraction, step.Label);
            // The baseline and the unsaved flags are taken after the file has finished loading.
            // `carry` is assigned before `OpenSteps` starts.
            keep.Baseline = painter.TakeState();
            keep.Dirty = keep.BaselineDirty = painter.HasUnsavedWork;
            carry = keep;
            foreach (WorkStep step in OpenSteps())
                yield return new WorkStep(0.4f + 0.6f * step.Fraction, step.Label, false, step.NextFrame);
        }

        /// <summary>Starts a blank livery on the studio's own schedule, so the bar and the block cover it.</summary>
        private static IEnumerable<WorkStep> NewSteps(LiveryPainter painter)
        {
            // As an iterator, `NewSteps` does nothing when called. `NewLivery` runs only once
            // `BusyJob` first advances it.
            painter.NewLivery();
            yield break;
        }

        // === Placing and editing tools ===

        private PaintObject Subject()
        {
            // Object tools edit the selection. Creating tools edit the shared template and set
            // `creating` as a side effect; both `Shape` and `FreeShape` give `ObjKind.Shape`.
            // Every other case returns null.
            if (IsObjectTool(tool) && selected != null)
                return selected;
            if (tool == Tool.Image || tool == Tool.Text || tool == Tool.Shape || tool == Tool.FreeShape)
            {
                creating = tool == Tool.Image ? ObjKind.Image : tool == Tool.Text ? ObjKind.Text : ObjKind.Shape;
                return template;
            }
            return null;
        }

        /// <summary>True for the controls' shared template, which a tool edits without becoming an object until one is placed.</summary>
        private bool IsTemplate(PaintObject o)
        {
            // Matches by reference against the `templates` array.
            return Array.IndexOf(templates, o) >= 0;
        }

        /// <summary>
        /// Only the first edit of a gesture makes an undo point, so a long drag undoes in one step.
        /// The object is marked before and after the change, so both the old state and the new one
        /// are marked.
        /// </summary>
        private void Edit(PaintObject o, Action change, bool rerender = false)
        {
            if (o == null)
                return;
            // A template is not in the object list, so its changes are made without an undo point
            // and become the defaults for the objects made afterwards.
            if (IsTemplate(o))
            {
                change();
                return;
            }
            if (!gestureOpen)
            {
                ObjectUndoPoint();
                gestureOpen = true;
                Touch();
            }
            MarkObject(o);
            change();
            if (rerender)
            {
                // While a panel drag is active, the redraw waits in `pendingRender`. Only the
                // latest object is kept there.
                if (ui.ActiveDrag != null)
                    pendingRender = o;
                else
                    Rerender(o);
            }
            MarkObject(o);
            // The twin follows the same change, so the pair stays matched.
            SyncPair(o);
        }

        private void Rerender(PaintObject o)
        {
            // Templates and deleted objects are not in `paintObjects`, so they are never redrawn
            // here. Images are not regenerated, only renamed.
            if (!paintObjects.Contains(o))
                return;
            MarkObject(o);
            if (o.kind != ObjKind.Image) Regenerate(o);
            // Once renamed, an object keeps its name when its contents change.
            if (!o.renamed) o.name = DefaultName(o);
            MarkObject(o);
            SyncPair(o);
        }

        /// <summary>Redraws the object whose redraw waited for a drag to end.</summary>
        private void RenderPending()
        {
            if (pendingRender != null)
            {
                PaintObject deferred = pendingRender;
                pendingRender = null;
                Rerender(deferred);
            }
        }

        /// <summary>The name an object gets while it still has none, from what it shows rather than how it was started.</summary>
        private static string DefaultName(PaintObject o)
        {
            // The shape index is clamped into range. With five shape names, a shape of 99 is named
            // after index 4.
            if (IsFree(o))
                return "Free-form shape";
            return o.kind == ObjKind.Text ? "Text: " + Short(o.text)
                : o.kind == ObjKind.Shape ? ShapeNames[Mathf.Clamp(o.shape, 0, ShapeNames.Length - 1)]
                : "Image: " + Path.GetFileName(o.path);
        }

        /// <summary>Moves the selected object along its view's right and up directions, taking its twin along.</summary>
        private void Nudge(float right, float up)
        {
            // `gestureOpen` is cleared before and after, so every nudge is its own undo step. Both
            // centres are recorded before the move so `FollowPair` can shift the twin.
            PaintObject o = selected;
            if (o == null)
                return;
            gestureOpen = false;
            PaintObject twin = Pair(o);
            dragCentre = o.world;
            if (twin != null) dragPairCentre = twin.world;
            Edit(o, () => SetCentre(o, o.world + frames[o.view].right * right + frames[o.view].up * up));
            FollowPair(o);
            gestureOpen = false;
        }

        // === Clipboard and host map ===

        private void CopyObject()
        {
            if (selected != null)
            {
                // The clipboard holds a copy, so later edits to the selected object do not change
                // what gets pasted.
                clipboard = selected.Copy();
                status = "Copied " + selected.name + ".";
            }
        }

        private void CutObject()
        {
            if (selected == null) return;
            // The object is copied before it is deleted.
            CopyObject();
            DeleteObject(selected);
            status = "Cut object.";
        }

        private void BeginPaste()
        {
            // Pasting waits for a click, which `PasteAtPointer` then handles.
            if (clipboard == null) return;
            SetTool(Tool.Select);
            pasteOnClick = true;
            status = "Click a paintable surface to paste the object.";
        }

        private void PasteAtPointer(Vector2 pointer)
        {
            if (clipboard == null)
                return;
            // The pointer must be over the view, with no popup open.
            if (!ui.Over(Widgets.R(layout.View)) || ui.PopupOpen)
            {
                status = "Point at a paintable surface to paste the object.";
                return;
            }
            PasteAtView(pointer);
        }

        private void PasteAtView(Vector2 pointer)
        {
            if (clipboard == null)
                return;
            P2 local;
            Pick hit;
            // Converts the pointer into the view and casts a ray. A miss leaves everything
            // unchanged.
            if (!layout.View.TryViewportPoint(new P2(pointer.x, pointer.y), out local) || !Raycast(ViewRay(new Vector2(local.x, local.y)), out hit))
            {
                status = "Point at a paintable surface to paste the object.";
                return;
            }
            // Each paste takes a fresh copy, so the clipboard can be pasted again. Slot, ring,
            // pair and symmetry links are reset so the paste stands on its own.
            PaintObject o = clipboard.Copy();
            o.slot = o.slots = 0;
            o.ring = 0;
            o.pairId = 0;
            o.hasSymmetry = false;
            o.symPivot = o.symDirection = Vector3.zero;
            o.view = hit.view;
            o.world = hit.point;
            o.normal = hit.normal;
            o.uv = hit.uv;
            WrapSpot found = new WrapSpot();
            // A wrap is tried only for kinds that wrap and fits that are not flat. The second
            // argument is true only when `Wrap` was asked for.
            if (Wraps(o.kind) && o.surfaceFit != ImageSurface.Flat)
                TryWrap(hit, o.surfaceFit == ImageSurface.Wrap, out found);
            o.wrap = found.wrap;
            o.wrapOffset = found.offset;
            // A wrap found here moves the object to the wrap's anchor, replacing the ray hit.
            if (found.wrap != null)
            {
                o.view = found.anchor.view;
                o.world = found.anchor.point;
                o.normal = found.anchor.normal;
                o.uv = found.anchor.uv;
            }
            o.wing = found.wing;
            // Crossing the wing seam is part of the wrap, not a spacing problem.
            if (found.fromWing) o.wrapAcross = true;
            // Asking for a wrap onto flat paint only bends the pixels; the object stays a flat decal.
            bool refusedWrap = o.wrap == null && o.surfaceFit == ImageSurface.Wrap;
            if (refusedWrap)
            {
                o.surfaceFit = ImageSurface.Flat;
                o.wrapAcross = false;
            }
            // The rotation is converted from the clipboard object's view into the view it lands
            // on.
            o.rotation = CarriedRotation(clipboard.view, clipboard.rotation, o.view);
            // Drags and modes end before the undo point is made. The undo point comes before the
            // object is added, so one undo removes the paste.
            FinishDrag();
            SetTool(Tool.Select);
            LeavePointMode();
            group = null;
            pasteOnClick = false;
            ObjectUndoPoint();
            o.id = nextObjectId++;
            paintObjects.Add(o);
            selected = o;
            MarkObject(o);
            status = refusedWrap ? "Pasted flat: " + wrapRefusal + "." : "Pasted at the pointer.";
            // A pasted object gets its symmetry copies here rather than when a drag ends.
            o.awaitsCopy = false;
            // Copies are made only when mirroring is on. Their failure reason is only logged.
            string failure = mirror ? AddCopies(o, hit) : null;
            Debug.Log("[Studio] paste " + o.name + " on " + hit.clone.part.partInfo.title + " (view " + hit.view + ", " + o.surfaceFit + "): symmetry " + SymmetryName() + (!mirror ? "" : failure == null ? ", copies made" : ", no copy: " + failure));
        }

        /// <summary>
        /// Returns true when it cancelled something, so the caller knows the key was used.
        /// Free-form points come first. A vertex drag is undone only if the vertex moved.
        /// </summary>
        private bool CancelDrag()
        {
            if (freePoints.Count > 0)
            {
                CancelFree();
                status = "Shape cancelled.";
                return true;
            }
            bool active = stroking || handleDrag >= 0 || lineActive || gradDrag || vertexDrag >= 0;
            if (!active)
                return false;
            if (vertexDrag >= 0)
            {
                vertexDrag = -1;
                pointRender = null;
                if (vertexMoved)
                    Undo();
                return true;
            }
            // A line is only drawn into the picture when it is released, so aborting one just forgets it.
            if (lineActive)
            {
                lineActive = false;
                ResetLineRects();
            }
            gradDrag = false;
            stroking = false;
            shiftPending = false;
            handleDrag = -1;
            objectDrag = false;
            movePending = false;
            // A stroke already painted is taken back as one step, so Undo does not have to retrace it.
            if (stroke != null && !stroke.Empty)
            {
                Step painting = stroke;
                stroke = null;
                Swap(painting);
            }
            else
            {
                stroke = null;
            }
            return true;
        }

        // === Releasing stuck drags ===

        /// <summary>
        /// Frames with no mouse button held, counted since the last one. A drag ends on the button's
        /// release, and Unity can miss that release, leaving the window stuck: strokes run on, panels
        /// follow the mouse, and only a second click gets through.
        /// </summary>
        private int framesReleased;

        /// <summary>
        /// After four frames in a row with no button held, every drag is forced to finish. If the
        /// button is held on frame 0 and released on frames 1 to 4, cleanup runs on frame 4. Orbit
        /// and pan end as soon as their own buttons are up.
        /// </summary>
        private void ReleaseStuckDrags()
        {
            // Every held frame starts the count again: a release missed at the moment a slow drag was
            // letting go of its button would otherwise be reported as stuck.
            framesReleased = MouseHeld ? 0 : framesReleased + 1;
            if (!Input.GetMouseButton(1)) orbiting = false;
            if (!Input.GetMouseButton(2)) panning = false;
            if (framesReleased < 4)
                return;
            freeHeld = false;
            // Also covers group and sheet drags, which `CancelDrag` does not check.
            bool dragging = stroking || handleDrag >= 0 || lineActive || gradDrag || vertexDrag >= 0 || groupDrag >= 0 || sheetDrag >= 0;
            if (dragging)
                FinishDrag();
            // A panel drag takes its value on the frame the mouse comes up, and Unity can miss that click,
            // leaving the control following the mouse.
            if (ui != null && ui.ActiveDrag != null)
            {
                ui.ActiveDrag = null;
                gestureOpen = false;
            }
        }

        /// <summary>
        /// Adds the symmetry copy a cloned object was asking for. It needs the object to be drawn at its
        /// final size first, which a drag only does when the button comes up.
        /// </summary>
        private void AddAwaitedCopy()
        {
            // A copy is made only after a real move or resize, with mirroring on, and only while
            // the object has no twin yet, so it is never made twice.
            bool dragged = (objectDrag && !movePending) || (handleDrag >= 0 && handleMoved);
            if (dragged && selected != null && selected.awaitsCopy && mirror && Twins(selected).Count == 0)
                AddCopies(selected, CentreOf(selected));
        }

        // === Finishing drags ===

        private void FinishDrag()
        {
            // This runs first, because `AddAwaitedCopy` reads `objectDrag` and `handleDrag` before
            // they are reset below.
            AddAwaitedCopy();
            EndVertex();
            EndGroupDrag();
            EndFitBoxDrag();
            EndPinDrag();
            sheetDrag = -1;
            if (lineActive)
                FinishLine();
            gradDrag = false;
            shiftPending = false;
            if (stroke != null)
                EndStroke();
            stroking = false;
            handleDrag = -1;
            objectDrag = false;
            movePending = false;
        }

        // === LmpClient size check ===

        /// <summary>
        /// Whether the size check for the LmpClient mod is on: the user's saved choice, or else
        /// whether LmpClient is loaded.
        /// </summary>
        internal static bool LmpSizeCheck
        {
            // A saved choice always wins. Without one, the loaded assemblies are scanned once and
            // the result is cached in `lmpLoaded` for later reads.
            get
            {
                if (lmpChoice.HasValue)
                    return lmpChoice.Value;
                if (!lmpLoaded.HasValue)
                {
                    lmpLoaded = false;
                    for (int i = 0; i < AssemblyLoader.loadedAssemblies.Count; i++)
                    {
                        System.Reflection.Assembly assembly = AssemblyLoader.loadedAssemblies[i].assembly;
                        if (assembly != null && assembly.GetName().Name == "LmpClient")
                            lmpLoaded = true;
                    }
                }
                return lmpLoaded.Value;
            }
            set { lmpChoice = value; }
        }

        // === Size and view ===

        private void SetUiSize(float size)
        {
            // The size is clamped to 0.5 to `UiLargest` and saved. If the screen's scale is more
            // than 0.001 below the wanted value, the status says so. A 1440-pixel-high screen at
            // size 1.0 wants 1440 / 1080 ≈ 1.333.
            uiSize = Mathf.Clamp(size, 0.5f, UiLargest);
            SavePrefs();
            float wanted = Screen.height / 1080f * uiSize;
            bool limited = StudioLayout.ScaleFor(Screen.width, Screen.height, uiSize) < wanted - 0.001f;
            status = "Interface size " + Mathf.RoundToInt(uiSize * 100f) + " %" + (limited ? " (this screen limits how large it gets)." : ".");
        }

        private void StepUiSize(int way)
        {
            // The size is rounded to the nearest tenth before stepping. 1.23 with way = 1 becomes
            // (12 + 1) / 10 = 1.3.
            SetUiSize((Mathf.Round(uiSize * 10f) + way) / 10f);
        }

        // === Preferences on disk ===

        /// <summary>User preferences: the interface size, the lighting, the guide and the recent images.</summary>
        private static string PrefsFile
        {
            // Built under the game's root folder, next to the Liveries folder.
            get { return Path.Combine(KSPUtil.ApplicationRootPath, "GameData/LiveryStudio/PluginData/studio.cfg"); }
        }

        private void LoadPrefs()
        {
            try
            {
                // With no file, the current values stay. A missing or unreadable size defaults to
                // 1. Flags are true only for the exact text "True". `lmpChoice` is set only when a
                // value is stored. Only the first `RecentLimit` images are kept.
                if (!File.Exists(PrefsFile))
                    return;
                ConfigNode node = ConfigNode.Load(PrefsFile);
                uiSize = Mathf.Clamp(Num(node.GetValue("uiSize"), 1f), 0.5f, UiLargest);
                softLight = node.GetValue("softLight") == "True";
                guideSeen = node.GetValue("guideSeen") == "True";
                string lmpCheck = node.GetValue("lmpSizeCheck");
                if (lmpCheck != null) lmpChoice = lmpCheck == "True";
                recentImages.Clear();
                foreach (string value in node.GetValues("recentImage"))
                    if (recentImages.Count < RecentLimit)
                        recentImages.Add(value);
            }
            catch (Exception e)
            {
                // Values read before an error stay in effect, and the error is only logged.
                Debug.LogWarning("[Studio] preferences: " + e.Message);
            }
        }

        private void SavePrefs()
        {
            try
            {
                // Creates the folder first. `lmpSizeCheck` is written only when the user has
                // chosen, so detection keeps deciding otherwise. Bools are written as "True" or
                // "False", which `LoadPrefs` reads back.
                Directory.CreateDirectory(Path.GetDirectoryName(PrefsFile));
                ConfigNode node = new ConfigNode();
                node.AddValue("uiSize", Flt(uiSize));
                node.AddValue("softLight", softLight);
                node.AddValue("guideSeen", guideSeen);
                if (lmpChoice.HasValue) node.AddValue("lmpSizeCheck", lmpChoice.Value);
                foreach (string path in recentImages)
                    node.AddValue("recentImage", path);
                node.Save(PrefsFile);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Studio] preferences: " + e.Message);
            }
        }
    }
}

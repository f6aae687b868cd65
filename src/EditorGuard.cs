/*
 * Keeps the editor inert while any named holder is registered and hands it back only after all
 * holders are gone and the mouse has been idle. Hold registers a name and applies the locks at
 * once. Update reapplies the raycaster and window suppression while holders remain, then counts
 * idle frames and calls Restore. Everything switched off is recorded on the single lazily created
 * instance, so Restore turns back on exactly what the guard disabled and nothing that was already
 * off.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;

namespace LiveryStudio
{
    // Holds the whole editor closed while the studio is up: an input lock covers the controls,
    // every enabled raycaster is switched off and back on afterwards, and on request the stock UI,
    // the procedural wing window and other mods' label behaviours are hidden too.
    public sealed class EditorGuard : MonoBehaviour
    {
        const string LockId = "LiveryStudio";
        static EditorGuard instance;

        /// <summary>
        /// This is a set, so a name held twice is freed by one Release.
        /// </summary>
        readonly HashSet<string> holders = new HashSet<string>();
        readonly List<BaseRaycaster> muted = new List<BaseRaycaster>();
        readonly List<Behaviour> switchedOff = new List<Behaviour>();
        bool locked;
        bool stockHidden;
        int freeFrames;
        float nextSweep;

        static EditorGuard Get()
        {
            if (instance == null) instance = new GameObject("LiveryEditorGuard").AddComponent<EditorGuard>();
            return instance;
        }

        public static void Hold(string holder, bool hideStockUi)
        {
            EditorGuard g = Get();
            g.holders.Add(holder);
            g.freeFrames = 0;
            // Zeroed so the first label sweep runs at once.
            g.nextLabelLook = 0f;
            if (!g.locked)
            {
                g.locked = true;
                InputLockManager.SetControlLock(ControlTypes.All, LockId);
            }
            g.MuteRaycasters();
            // Stock UI is hidden once per lock, and Holds without the flag never reveal it.
            if (hideStockUi && !g.stockHidden)
            {
                g.stockHidden = true;
                StockUi(false);
                g.HideWingWindow();
                g.HideModLabels();
            }
        }

        /// <summary>
        /// Only drops the name, and unlocking waits for Update. Unknown names or a missing guard
        /// are ignored.
        /// </summary>
        public static void Release(string holder)
        {
            if (instance != null) instance.holders.Remove(holder);
        }

        static FieldInfo wingWindow;
        static bool wingSearched;
        bool wingWindowWasOpen;
        static Type labelMod;
        static bool labelSearched;
        float nextLabelLook;

        // Per-part mods paint labels and overlays straight onto the screen from their own Update,
        // so the guard switches their behaviours off and back on.
        void HideModLabels()
        {
            // The assembly search runs once, and if the type is absent, later calls return at
            // once.
            if (!labelSearched)
            {
                labelSearched = true;
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    labelMod = a.GetType("EditorExtensionsRedux.EditorExtensions", false);
                    if (labelMod != null) break;
                }
            }
            // Limits the whole-scene scan to one every half second.
            if (labelMod == null || Time.realtimeSinceStartup < nextLabelLook) return;
            nextLabelLook = Time.realtimeSinceStartup + 0.5f;
            // The type is only known by reflection, so no typed find.
            foreach (UnityEngine.Object o in FindObjectsOfType(labelMod))
            {
                Behaviour b = o as Behaviour;
                // Only enabled behaviours are recorded, so ones already off stay off after
                // Restore.
                if (b != null && b.enabled)
                {
                    b.enabled = false;
                    switchedOff.Add(b);
                }
            }
        }

        // The procedural wing window is shut for the whole work and reopened afterwards.
        void HideWingWindow()
        {
            if (!wingSearched)
            {
                wingSearched = true;
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type t = a.GetType("WingProcedural.WingProcedural", false);
                    if (t != null) { wingWindow = t.GetField("uiWindowActive"); break; }
                }
            }
            // The flag is set only when the window was open, so Restore never opens one that was
            // closed.
            if (wingWindow != null && (bool)wingWindow.GetValue(null))
            {
                wingWindowWasOpen = true;
                wingWindow.SetValue(null, false);
            }
        }

        void MuteRaycasters()
        {
            // Update repeats this every half second to catch raycasters enabled later.
            foreach (BaseRaycaster r in FindObjectsOfType<BaseRaycaster>())
                if (r.enabled) { r.enabled = false; muted.Add(r); }
        }

        void Update()
        {
            if (!locked) return;
            if (holders.Count > 0)
            {
                // While stock UI is hidden, the window and labels are closed again if anything
                // reopens them.
                if (stockHidden) { HideWingWindow(); HideModLabels(); }
                if (Time.realtimeSinceStartup > nextSweep)
                {
                    nextSweep = Time.realtimeSinceStartup + 0.5f;
                    MuteRaycasters();
                }
                return;
            }
            // Only give the editor back once the mouse has rested for a few frames, so the close
            // click is swallowed completely.
            freeFrames = Input.GetMouseButton(0) || Input.GetMouseButton(1) || Input.GetMouseButton(2) ? 0 : freeFrames + 1;
            if (freeFrames >= 4) Restore();
        }

        void Restore()
        {
            // A second call, such as from OnDestroy after Update has already restored, does
            // nothing.
            if (!locked) return;
            locked = false;
            // Destroyed objects compare equal to null in Unity and are skipped.
            foreach (BaseRaycaster r in muted) if (r != null) r.enabled = true;
            muted.Clear();
            if (stockHidden) { stockHidden = false; StockUi(true); }
            if (wingWindowWasOpen) { wingWindowWasOpen = false; wingWindow.SetValue(null, true); }
            foreach (Behaviour b in switchedOff) if (b != null) b.enabled = true;
            switchedOff.Clear();
            // The control lock goes last, after every surface is back on.
            InputLockManager.RemoveControlLock(LockId);
        }

        // When this object is destroyed everything it switched off is restored first.
        void OnDestroy()
        {
            Restore();
            if (instance == this) instance = null;
        }

        // Fires the stock show or hide event and toggles the stock UI master.
        static void StockUi(bool show)
        {
            // Failures become warnings, so the lock and restore steps still run.
            try
            {
                if (show) GameEvents.onShowUI.Fire();
                else GameEvents.onHideUI.Fire();
                var ui = KSP.UI.UIMasterController.Instance;
                if (ui == null) return;
                if (show) ui.ShowUI(); else ui.HideUI();
            }
            catch (Exception e) { Debug.LogWarning("[Studio] stock UI: " + e.Message); }
        }
    }
}

/*
 * Runs one caller-supplied sequence of work steps over many frames, a time-boxed slice per Update,
 * while OnGUI draws a modal progress panel and swallows input. Run creates the host object, stores
 * the enumerator and callbacks, and takes the "busy" hold on EditorGuard. Update advances the
 * enumerator and keeps each yielded WorkStep for its label, fraction and flags. Finish or
 * OnDestroy disposes the enumerator, clears the static slot and releases the hold. Cancellation
 * and failure reach the caller only through the optional callbacks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace LiveryStudio
{
    // Time-budgeted job runner: it pulls one enumerator up to a time budget per frame and then
    // returns. A full-screen throbber drawn in OnGUI keeps input away until the work is finished.
    public sealed class BusyJob : MonoBehaviour
    {
        /// <summary>
        /// The budget is checked before each MoveNext, so one long step can run past it.
        /// </summary>
        private const float SliceMs = 60f;
        static BusyJob current;
        public static bool Active => current != null;
        IEnumerator<WorkStep> work;
        WorkStep step;
        string heading;
        Action<string> failed;
        Action cancelled;
        /// <summary>
        /// Work starts on the third Update, so the panel is drawn for two frames first.
        /// </summary>
        int frames;
        float started;
        bool cancelRequested;

        /// <summary>
        /// Returns false and starts nothing while another job runs. No step runs here, so the
        /// caller learns of the end only through the callbacks or Active.
        /// </summary>
        public static bool Run(string heading, IEnumerable<WorkStep> steps, Action<string> failed = null,
            Action cancelled = null)
        {
            if (current != null) return false;
            BusyJob job = new GameObject("LiveryBusy").AddComponent<BusyJob>();
            current = job;
            job.heading = heading;
            job.work = steps.GetEnumerator();
            job.failed = failed;
            job.cancelled = cancelled;
            job.started = Time.realtimeSinceStartup;
            job.step = new WorkStep(0, "Starting", false, false);
            // No click or key may reach the editor while a job owns the livery.
            EditorGuard.Hold("busy", false);
            return true;
        }

        void Update()
        {
            if (work == null || ++frames < 3) return;
            // A cancel request waits for a step that allows cancelling, and the flag stays set
            // until then. The callback runs after Finish, so Active is already false inside it.
            if (cancelRequested && step.CanCancel)
            {
                Finish();
                if (cancelled != null) cancelled();
                return;
            }
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                // With 25 ms steps, the checks pass at 0, 25 and 50 ms, so the slice ends near 75
                // ms.
                while (watch.ElapsedMilliseconds < SliceMs)
                {
                    if (!work.MoveNext())
                    {
                        UnityEngine.Debug.Log("[Studio] " + heading + ": "
                            + (Time.realtimeSinceStartup - started).ToString("0.0") + " s");
                        Finish();
                        return;
                    }
                    step = work.Current;
                    // Ending the slice early lets OnGUI draw this step's label before the work
                    // continues.
                    if (step.NextFrame || step.MustShow) break;
                }
            }
            catch (Exception e)
            {
                // The failure is logged and reported to the caller, never raised further.
                UnityEngine.Debug.LogError("[Studio] " + heading + " failed: " + e);
                // The message is read before Finish, so the callback receives it after teardown.
                string message = e.Message;
                Finish();
                if (failed != null) failed(message);
            }
        }

        void Finish()
        {
            IEnumerator<WorkStep> done = work;
            // Clearing work here and current below makes the later OnDestroy skip its cleanup, so
            // nothing is disposed or released twice.
            work = null;
            // Dispose runs the worker's using blocks, so it goes before the busy hold drops.
            if (done != null) done.Dispose();
            if (current == this) current = null;
            EditorGuard.Release("busy");
            Destroy(gameObject);
        }

        // Whatever ends the scene while a job runs must not leave the guard holding the editor.
        void OnDestroy()
        {
            if (current == this)
            {
                current = null;
                if (work != null) work.Dispose();
                EditorGuard.Release("busy");
            }
        }

        void OnGUI()
        {
            GUI.depth = -1000;
            // Translucent over the viewport, darker otherwise.
            Widgets.Fill(new Rect(0, 0, Screen.width, Screen.height), new Color(0.05f, 0.05f, 0.06f,
                Paint3D.Instance != null && Paint3D.Instance.Visible ? 0.55f : 0.8f));
            // At 1440 pixels high the scale is about 1.33, and below 810 pixels it stays at 0.75.
            float scale = Mathf.Max(0.75f, Screen.height / 1080f);
            Matrix4x4 old = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1));
            float w = Screen.width / scale, h = Screen.height / scale;
            Rect panel = new Rect(w / 2 - 260, h / 2 - 76, 520, 152);
            Widgets.Fill(panel, Theme.Panel);
            Widgets.Outline(panel, Widgets.C(Theme.Hover), 1);
            Widgets.Label(new Rect(panel.x + 20, panel.y + 10, 480, 30), heading, Theme.Text, 16,
                true, TextAnchor.MiddleLeft);
            Bar(new Rect(panel.x + 20, panel.y + 48, 480, 40), step.Label, step.Fraction);
            Widgets.Label(new Rect(panel.x + 20, panel.y + 108, 300, 28),
                (Time.realtimeSinceStartup - started).ToString("0") + " s", Theme.Dim, 13, false,
                TextAnchor.MiddleLeft);
            // The button is shown only when a cancel callback was given, and it is greyed while
            // the step forbids cancelling or a request is pending.
            if (cancelled != null)
            {
                Rect cancel = new Rect(panel.xMax - 130, panel.y + 108, 110, 30);
                bool ok = step.CanCancel && !cancelRequested;
                Widgets.Fill(cancel, ok && cancel.Contains(Event.current.mousePosition)
                    ? Theme.Hover : Theme.Button);
                Widgets.Label(cancel, cancelRequested ? "Cancelling..." : "Cancel",
                    ok ? Theme.Text : Theme.Dim, 13, false, TextAnchor.MiddleCenter);
                // A click only sets the flag, and Update then stops the job.
                if (ok && Event.current.type == EventType.MouseDown && cancel.Contains(Event.current.mousePosition))
                    cancelRequested = true;
            }
            // Swallow any pointer or key that reaches here: nothing outside the throbber may react
            // while the job is under way.
            if (Event.current.isMouse || Event.current.isKey
                || Event.current.type == EventType.ScrollWheel) Event.current.Use();
            GUI.matrix = old;
        }

        /// <summary>
        /// The percentage is rounded from the clamped fraction, so 0.426 shows 43 % and anything
        /// above 1 shows a full bar.
        /// </summary>
        public static void Bar(Rect r, string label, float fraction)
        {
            Widgets.Label(new Rect(r.x, r.y, r.width - 50, 22), label, Theme.Text, 13, false,
                TextAnchor.MiddleLeft);
            Widgets.Label(new Rect(r.xMax - 50, r.y, 50, 22),
                Mathf.RoundToInt(Mathf.Clamp01(fraction) * 100) + " %", Theme.Dim, 12, false,
                TextAnchor.MiddleRight);
            Rect track = new Rect(r.x, r.y + 26, r.width, 10);
            Widgets.Fill(track, Theme.Input);
            Widgets.Fill(new Rect(track.x, track.y, track.width * Mathf.Clamp01(fraction),
                track.height), Theme.Accent);
        }
    }
}

/*
 * Undo and redo, the paint snapshots a stroke takes, and the dirty rectangles that bring the
 * preview up to date. A Step holds what one change replaced; Swap trades it with what is live
 * now, so the same record serves both ways: Undo swaps the newest step and files it under redo,
 * Redo swaps it back. Pixels and materials are keyed sheet id * 4 + view. Painting marks
 * rectangles per view; Flush recomposes a view's marked rectangle, uploads it and updates the
 * part pictures, drafting objects at a coarser step while one is being dragged and finishing
 * those rectangles once the drag is over.
 */
using UnityEngine;

namespace LiveryStudio
{
    public sealed partial class Paint3D : MonoBehaviour
    {
        /// <summary>
        /// Adds a rectangle (inclusive, in pixels) to what view v has to recompose. It is clamped
        /// to the canvas, and an empty one, such as the box of an object off the canvas, adds
        /// nothing.
        /// </summary>
        private void Mark(int v, int x0, int y0, int x1, int y1)
        {
            x0 = Mathf.Max(x0, 0);
            y0 = Mathf.Max(y0, 0);
            x1 = Mathf.Min(x1, cw[v] - 1);
            y1 = Mathf.Min(y1, ch[v] - 1);
            if (x1 < x0 || y1 < y0) return;
            dx0[v] = Mathf.Min(dx0[v], x0);
            dy0[v] = Mathf.Min(dy0[v], y0);
            dx1[v] = Mathf.Max(dx1[v], x1);
            dy1[v] = Mathf.Max(dy1[v], y1);
        }

        private void MarkAll(int v)
        {
            Mark(v, 0, 0, cw[v] - 1, ch[v] - 1);
        }

        /// <summary>
        /// Notes an edit: the livery now differs from its file, and the change serial moves on
        /// through MarkChanged, for the autosave, the paint check and the fit's captured pixels.
        /// </summary>
        private void Touch()
        {
            unsaved = true;
            MarkChanged();
        }

        /// <summary>
        /// Bounds the undo list: at most 100 steps, and the pixel snapshots they hold together
        /// under 400 MB. The oldest steps go first; the newest one always stays.
        /// </summary>
        private void TrimUndo()
        {
            const int MaxSteps = 100;
            const long MaxBytes = 400L * 1024 * 1024;
            long bytes = 0;
            foreach (Step s in undo) bytes += StepBytes(s);
            while (undo.Count > 1 && (undo.Count > MaxSteps || bytes > MaxBytes))
            {
                bytes -= StepBytes(undo[0]);
                undo.RemoveAt(0);
            }
        }

        /// <summary>
        /// What a step's pixel, material and mask snapshots take in memory, four bytes a pixel.
        /// </summary>
        private static long StepBytes(Step s)
        {
            long bytes = 0;
            foreach (Color32[] p in s.px.Values) if (p != null) bytes += 4L * p.Length;
            foreach (byte[] m in s.mi.Values) if (m != null) bytes += m.Length;
            foreach (bool[] k in s.keep.Values) if (k != null) bytes += k.Length;
            return bytes;
        }

        /// <summary>
        /// Takes back the newest step and keeps it for Redo. Undoing the step pinning started
        /// ends the pinning, since the pins were made on what it held.
        /// </summary>
        private void Undo()
        {
            if (undo.Count == 0) { status = "Nothing to undo."; return; }
            Step s = undo[undo.Count - 1];
            undo.RemoveAt(undo.Count - 1);
            if (s == pinStep) EndPins();
            Swap(s);
            redo.Add(s);
            Touch();
            status = "Undone. Redo puts it back.";
        }

        private void Redo()
        {
            if (redo.Count == 0) { status = "Nothing to redo."; return; }
            Step s = redo[redo.Count - 1];
            redo.RemoveAt(redo.Count - 1);
            Swap(s);
            undo.Add(s);
            TrimUndo();
            Touch();
            status = "Redone.";
        }

        /// <summary>
        /// Keeps view v of the active layer in the open stroke before its first change in it. Later
        /// calls for the same layer and view keep that first copy, so the stroke goes back to how
        /// the view was when it started. Without an open stroke there is nothing to keep it in.
        /// </summary>
        private void Snapshot(int v)
        {
            if (stroke == null) return;
            int key = active.id * 4 + v;
            if (stroke.px.ContainsKey(key)) return;
            stroke.px[key] = (Color32[])px[v].Clone();
            stroke.mi[key] = (byte[])mi[v].Clone();
        }

        /// <summary>
        /// Brings view v's preview up to date with what was marked. The marked rectangle is
        /// recomposed, the crisp pictures over it are dropped, and it is uploaded and passed to the
        /// part pictures. While an object, handle, corner,
        /// layer or group drag is held, a quick flush composes objects every dragStep pixels and
        /// keeps the rectangle as a draft; the first flush after the drag, or any flush that is
        /// not quick, composes the drafts again at full detail. dragStep grows when a quick flush
        /// is slow and shrinks when it is fast.
        /// </summary>
        private void Flush(int v, bool quick)
        {
            bool dragging = quick && MouseHeld && (objectDrag || handleDrag >= 0 || vertexDrag >= 0 || sheetDrag >= 0 || groupDrag >= 0);
            int x0 = dx0[v], y0 = dy0[v], x1 = dx1[v], y1 = dy1[v];
            if (!dragging && draft[v])
            {
                x0 = Mathf.Min(x0, draftX0[v]);
                y0 = Mathf.Min(y0, draftY0[v]);
                x1 = Mathf.Max(x1, draftX1[v]);
                y1 = Mathf.Max(y1, draftY1[v]);
                ClearDraft(v);
            }
            if (x1 < x0 || y1 < y0) return;
            int step = dragging ? Mathf.Max(1, dragStep) : 1;
            if (step > 1)
            {
                if (!draft[v])
                {
                    draft[v] = true;
                    draftX0[v] = x0; draftY0[v] = y0; draftX1[v] = x1; draftY1[v] = y1;
                }
                else
                {
                    draftX0[v] = Mathf.Min(draftX0[v], x0); draftY0[v] = Mathf.Min(draftY0[v], y0);
                    draftX1[v] = Mathf.Max(draftX1[v], x1); draftY1[v] = Mathf.Max(draftY1[v], y1);
                }
            }
            dragTimer.Reset();
            dragTimer.Start();
            RecompositeRect(v, x0, y0, x1, y1, step);
            DropCrisp(v, x0, y0, x1, y1);
            ShowRect(v, x0, y0, x1, y1, step);
            UpdatePartPictures(v, x0, y0, x1, y1, step);
            ResetDirty(v);
            dragTimer.Stop();
            if (!dragging) return;
            // Aims at about 10 to 30 ms a flush while dragging, with steps of 1 to 8 pixels.
            long ms = dragTimer.ElapsedMilliseconds;
            if (ms > 30 && dragStep < 8) dragStep *= 2;
            else if (ms < 10 && dragStep > 1) dragStep /= 2;
        }
    }
}

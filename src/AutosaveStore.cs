/*
 * The folders of the autosave. Each editing session writes into one slot, a folder under the
 * autosave root named after the time it was made. A save is written into the slot's draft folder
 * beside it and only Publish, once every file is on disk, turns the draft into the slot, so a
 * slot always holds a whole save; the slot it replaces is moved aside first and deleted after.
 * Prune keeps the newest slots, Leftovers lists the ones another session left behind for recovery,
 * and Due says when the next autosave should start. Publish runs on the autosave writer thread
 * while Prune, Remove and Leftovers run on the main thread, so every change to the folders is made
 * under one lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace LiveryStudio
{
    public static class AutosaveStore
    {
        const string Draft = ".draft", Old = ".old";
        /// <summary>Seconds between autosave attempts.</summary>
        const float Interval = 60f;
        /// <summary>Seconds the work must have rested since the last edit.</summary>
        const float Settle = 2f;
        static readonly object Folders = new object();

        /// <summary>
        /// A slot path under root named after the time, such as 2024-05-01_14-03-22; a name some
        /// folder already has gets "-2", "-3" and so on. Nothing is created yet.
        /// </summary>
        public static string NewSlot(string root, DateTime now)
        {
            string stem = Path.Combine(root, now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture));
            lock (Folders)
            {
                string slot = stem;
                for (int n = 2; Directory.Exists(slot) || Directory.Exists(slot + Draft) || Directory.Exists(slot + Old); n++) slot = stem + "-" + n;
                return slot;
            }
        }

        /// <summary>
        /// Starts a save into slot: returns its draft folder, made new and empty, so nothing of an
        /// earlier unfinished write is left in it.
        /// </summary>
        public static string Begin(string slot)
        {
            string draft = slot + Draft;
            lock (Folders)
            {
                if (Directory.Exists(draft)) Directory.Delete(draft, true);
                Directory.CreateDirectory(draft);
            }
            return draft;
        }

        /// <summary>
        /// Makes the finished draft the slot: the previous save is moved aside, the draft moved
        /// into its place, and the previous save deleted.
        /// </summary>
        public static void Publish(string slot)
        {
            string draft = slot + Draft, old = slot + Old;
            lock (Folders)
            {
                if (!Directory.Exists(draft)) throw new DirectoryNotFoundException("The autosave draft is missing.");
                if (Directory.Exists(old)) Directory.Delete(old, true);
                if (Directory.Exists(slot)) Directory.Move(slot, old);
                Directory.Move(draft, slot);
                if (Directory.Exists(old)) Directory.Delete(old, true);
            }
        }

        /// <summary>
        /// Keeps the newest count slots under root, the slot keep always among them, and deletes
        /// the rest with the drafts and set-aside folders of other slots. The draft of keep is
        /// spared, since its writer may still be running.
        /// </summary>
        public static void Prune(string root, string keep, int count)
        {
            lock (Folders)
            {
                if (!Directory.Exists(root)) return;
                string current = keep == null ? null : Path.GetFullPath(keep);
                var slots = Slots(root);
                int kept = current == null ? 0 : 1;
                foreach (string slot in slots)
                {
                    if (Same(slot, current)) continue;
                    if (kept < count) { kept++; continue; }
                    Delete(slot);
                }
                foreach (string folder in Directory.GetDirectories(root))
                {
                    string full = Path.GetFullPath(folder);
                    string owner = full.EndsWith(Draft, StringComparison.Ordinal) ? full.Substring(0, full.Length - Draft.Length)
                        : full.EndsWith(Old, StringComparison.Ordinal) ? full.Substring(0, full.Length - Old.Length) : null;
                    if (owner != null && !Same(owner, current)) Delete(full);
                }
            }
        }

        /// <summary>Deletes a slot with its draft and set-aside folder; missing ones are fine.</summary>
        public static void Remove(string slot)
        {
            lock (Folders)
            {
                Delete(slot);
                Delete(slot + Draft);
                Delete(slot + Old);
            }
        }

        /// <summary>
        /// The published slots under root other than current, newest first, for recovery.
        /// </summary>
        public static IEnumerable<string> Leftovers(string root, string current)
        {
            lock (Folders)
            {
                if (!Directory.Exists(root)) return new List<string>();
                string skip = current == null ? null : Path.GetFullPath(current);
                return Slots(root).FindAll(slot => !Same(slot, skip));
            }
        }

        /// <summary>
        /// True once a minute has passed since the last attempt and the work has rested for two
        /// seconds since its last edit.
        /// </summary>
        public static bool Due(float sinceChange, float sinceSave)
        {
            return sinceSave >= Interval && sinceChange >= Settle;
        }

        /// <summary>Published slot folders under root, newest save first.</summary>
        static List<string> Slots(string root)
        {
            var slots = new List<string>();
            foreach (string folder in Directory.GetDirectories(root))
                if (!folder.EndsWith(Draft, StringComparison.Ordinal) && !folder.EndsWith(Old, StringComparison.Ordinal))
                    slots.Add(Path.GetFullPath(folder));
            // Publish moves a fresh folder into place, so the folder's time is its last save.
            var times = new Dictionary<string, DateTime>();
            foreach (string slot in slots) times[slot] = Directory.GetLastWriteTimeUtc(slot);
            slots.Sort((a, b) => times[a] != times[b] ? times[b].CompareTo(times[a]) : string.CompareOrdinal(b, a));
            return slots;
        }

        static bool Same(string a, string b)
        {
            return b != null && string.Equals(a.TrimEnd(Path.DirectorySeparatorChar), b.TrimEnd(Path.DirectorySeparatorChar), StringComparison.Ordinal);
        }

        static void Delete(string folder)
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }
}

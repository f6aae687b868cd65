/*
 * Serves as the entry point for other mods. They register picture sources in a shared list that
 * the studio reads, and they hand pictures to the editor. OfferImage forwards to the Paint3D
 * instance only while the editor is open, and turns any exception it raises into an error message.
 * Sources are keyed by id, so each id has at most one entry.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LiveryStudio {
    // How another mod asks the studio to do something. The members here are
    // the contract.
    public static class StudioApi {
        // Bumped only when a change would break a mod compiled against the old
        // shape. Adding members does not count.
        public const int Version = 1;

        // A longer label is trimmed rather than rejected.
        const int LabelLimit = 22;

        // True only while the editor is actually on screen.
        public static bool StudioOpen {
            // Both checks are needed: an instance can exist while the editor is hidden.
            get { return Paint3D.Instance != null && Paint3D.Instance.Visible; }
        }

        // Register somewhere the user can bring their own pictures from — a
        // folder of aircraft photographs, say. `open` is run when the source
        // is chosen, and should end by handing a picture to OfferImage.
        //
        // Registering the same id again replaces the earlier entry, so a mod
        // that reloads does not grow a duplicate.
        public static void AddImageSource(string id, string label,
                                          string tooltip, Action open) {
            // Calls with no id or no action are ignored silently, with nothing returned to say so.
            if (string.IsNullOrEmpty(id) || open == null) return;
            // Line breaks become spaces before trimming, so the label stays on one line. A label
            // that is empty after trimming is dropped, and a 30-character label keeps only its
            // first 22.
            label = (label ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            if (label.Length == 0) return;
            if (label.Length > LabelLimit) label = label.Substring(0, LabelLimit);
            tooltip = (tooltip ?? "").Trim();
            if (tooltip.Length == 0) tooltip = "Pictures from " + label;

            var source = new Source { Id = id, Label = label, Tooltip = tooltip, Open = open };
            // Ids are compared with exact string equality. A replaced entry keeps its place in the
            // list instead of moving to the end.
            int at = Sources.FindIndex(s => s.Id == id);
            if (at < 0) Sources.Add(source); else Sources[at] = source;
        }

        public static void RemoveImageSource(string id) {
            // An unknown id leaves the list unchanged.
            Sources.RemoveAll(s => s.Id == id);
        }

        // Hand a picture to the open studio. Returns false with an error when
        // the studio is not open or the picture could not be used.
        public static bool OfferImage(byte[] picture, string name, out string error) {
            // error is set on every path, including success, where the value comes from the
            // instance's own OfferImage.
            if (!StudioOpen) { error = "Livery Studio isn't open."; return false; }
            try {
                return Paint3D.Instance.OfferImage(picture, name, out error);
            } catch (Exception ex) {
                // A mod calling in must never be able to break the editor by
                // handing it something it cannot use.
                error = "The picture couldn't be used: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Entries stay in registration order, and the studio reads them directly from this list.
        /// </summary>
        internal static readonly List<Source> Sources = new List<Source>();

        internal sealed class Source {
            public string Id, Label, Tooltip;
            public Action Open;
        }
    }
}

/*
 * Holds the keyboard map as a fixed table of bindings from a Unity KeyCode name plus Ctrl and
 * Shift state to a Command. Find turns a key press into a command by scanning that table. For and
 * Tip render a command's first binding as readable text. Duplicates checks that no two entries
 * render the same text. Display is the text form all three share, and several commands have more
 * than one binding.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LiveryStudio {
    // Bindings are matched in order, the first whose modifiers equal those
    // held.
    public static class Shortcuts {
        /// <summary>
        /// One row of the table. Key must be spelled as a KeyCode name, because Find compares it by
        /// exact string equality.
        /// </summary>
        public struct Binding {
            public string Key;          // a KeyCode name
            public bool Ctrl, Shift;
            public Command Command;
            public string Label;

            public Binding(Command command, string key, string label,
                           bool ctrl = false, bool shift = false) {
                Command = command; Key = key; Label = label; Ctrl = ctrl; Shift = shift;
            }

            public string Display {
                get {
                    // A few KeyCode names become short symbols, "Alpha" digits lose their prefix
                    // ("Alpha1" becomes "1"), and any other name is shown unchanged.
                    string name = Key == "LeftBracket" ? "[" : Key == "RightBracket" ? "]"
                        : Key.StartsWith("Alpha") ? Key.Substring(5)
                        : Key == "LeftArrow" ? "Left" : Key == "RightArrow" ? "Right"
                        : Key == "UpArrow" ? "Up" : Key == "DownArrow" ? "Down"
                        : Key == "Escape" ? "Esc" : Key == "Equals" ? "+" : Key == "Minus" ? "-"
                        : Key == "KeypadPlus" ? "Num +" : Key == "KeypadMinus" ? "Num -"
                        : Key == "Delete" ? "Del" : Key;
                    // Modifiers always come out in the order Ctrl then Shift, so SaveAs reads
                    // "Ctrl+Shift+S".
                    return (Ctrl ? "Ctrl+" : "") + (Shift ? "Shift+" : "") + name;
                }
            }
        }

        /// <summary>
        /// The nudges are taken as every command whose value lies between NudgeLeft and NudgeDown
        /// inclusive, so this depends on the order of those values in Command.
        /// </summary>
        static bool IsNudge(Command under) {
            return under >= Command.NudgeLeft && under <= Command.NudgeDown;
        }

        // First binding whose key, Ctrl and Shift all match. Shift is not
        // redundant: it is what separates Shape from Line, Gradient from Fill,
        // Save from Save As. Nudges also answer with Shift held.
        public static Command Find(string key, bool ctrl, bool shift) {
            // Ctrl must always match exactly, but a nudge binding also accepts Shift. For example,
            // Shift+LeftArrow still gives NudgeLeft. Ctrl+Shift+Z skips Undo because Undo's Shift
            // is false, and it lands on Redo. Shift+G skips Fill and reaches Gradient.
            foreach (Binding b in All)
                if (b.Key == key && b.Ctrl == ctrl && (b.Shift == shift || (shift && IsNudge(b.Command))))
                    return b.Command;
            // Any unbound combination, such as Ctrl+B, gives None.
            return Command.None;
        }

        /// <summary>
        /// Only the first matching row is reported. Redo therefore shows "Ctrl+Y" rather than
        /// "Ctrl+Shift+Z", and UiLarger shows "Ctrl++".
        /// </summary>
        public static string For(Command command) {
            foreach (Binding b in All)
                if (b.Command == command) return b.Display;
            // An empty string means the command has no binding, and Tip relies on that.
            return "";
        }

        // A tooltip with the command's shortcut appended.
        public static string Tip(string name, Command command) {
            string key = For(command);
            // For example, Tip("Brush", Command.Brush) gives "Brush  (B)", with two spaces before
            // the parenthesis.
            return key.Length == 0 ? name : name + "  (" + key + ")";
        }

        // Shift belongs in an entry's identity: several tools share a letter.
        public static List<string> Duplicates() {
            // A text that appears k times is listed k - 1 times, so an empty result means every
            // binding renders uniquely. "C" for Crop and "Ctrl+C" for Copy count as different.
            var seen = new HashSet<string>();
            var doubled = new List<string>();
            foreach (Binding b in All)
                if (!seen.Add(b.Display)) doubled.Add(b.Display);
            return doubled;
        }

        /// <summary>
        /// The table's order decides which row Find and For reach first. Plain letters such as X
        /// and V are distinct from their Ctrl forms, because Find requires Ctrl to match.
        /// </summary>
        public static readonly Binding[] All = {
            new Binding(Command.Move,          "V", "Move / select"),
            new Binding(Command.Brush,         "B", "Brush"),
            new Binding(Command.Eraser,        "E", "Eraser"),
            new Binding(Command.Fill,          "G", "Fill"),
            new Binding(Command.Gradient,      "G", "Gradient", false, true),
            new Binding(Command.Eyedropper,    "I", "Eyedropper"),
            new Binding(Command.Shape,         "U", "Shape"),
            new Binding(Command.Line,          "U", "Line", false, true),
            new Binding(Command.Text,          "T", "Text"),
            new Binding(Command.Image,         "P", "Image"),
            new Binding(Command.Stamp,         "P", "Stamp", false, true),
            new Binding(Command.Mask,          "K", "Mask"),
            new Binding(Command.SwapColours,   "Z", "Swap colours"),
            new Binding(Command.SymmetryNext,      "X", "Next symmetry setting"),
            new Binding(Command.SymmetryPrevious,  "X", "Previous symmetry setting", false, true),
            new Binding(Command.SizeDown,      "LeftBracket",  "Smaller brush"),
            new Binding(Command.SizeUp,        "RightBracket", "Larger brush"),

            new Binding(Command.Undo,      "Z", "Undo",   true),
            new Binding(Command.Redo,      "Y", "Redo",   true),
            new Binding(Command.Redo,      "Z", "Redo",   true, true),
            new Binding(Command.Copy,      "C", "Copy object",  true),
            new Binding(Command.Cut,       "X", "Cut object",   true),
            new Binding(Command.Paste,     "V", "Paste object", true),
            new Binding(Command.Duplicate, "D", "Duplicate object", true),
            new Binding(Command.Delete,    "Delete",    "Delete object"),
            new Binding(Command.Delete,    "Backspace", "Delete object"),

            new Binding(Command.NudgeLeft,  "LeftArrow",  "Nudge (Shift: further)"),
            new Binding(Command.NudgeRight, "RightArrow", "Nudge"),
            new Binding(Command.NudgeUp,    "UpArrow",    "Nudge"),
            new Binding(Command.NudgeDown,  "DownArrow",  "Nudge"),
            new Binding(Command.Cancel,     "Escape",     "Cancel drag / close menu"),

            new Binding(Command.Open,   "O", "Open livery",   true),
            new Binding(Command.Save,   "S", "Save livery",   true),
            new Binding(Command.SaveAs, "S", "Save as", true, true),
            new Binding(Command.Frame,  "F", "Frame aircraft"),
            new Binding(Command.ViewTop,          "Alpha1", "Top view"),
            new Binding(Command.ViewLeft,         "Alpha2", "Left side view"),
            new Binding(Command.ViewSide,         "Alpha3", "Right side view"),
            new Binding(Command.ViewThreeQuarter, "Alpha4", "3/4 view"),
            new Binding(Command.ViewUnder,        "Alpha5", "Under view"),
            new Binding(Command.Help,             "F1",     "Shortcut list"),

            new Binding(Command.FreeShape, "L", "Free-form shape"),
            new Binding(Command.Confirm,   "Return", "Finish shape / corner editing"),
            new Binding(Command.Crop,      "C", "Crop mode"),

            new Binding(Command.UiLarger,   "Equals",        "Larger interface (or Ctrl+wheel)", true),
            new Binding(Command.UiLarger,   "KeypadPlus",    "Larger interface", true),
            new Binding(Command.UiSmaller,  "Minus",         "Smaller interface (or Ctrl+wheel)", true),
            new Binding(Command.UiSmaller,  "KeypadMinus",   "Smaller interface", true),
            new Binding(Command.UiReset,    "Alpha0",        "Interface at 100 %", true),
        };
    }
}

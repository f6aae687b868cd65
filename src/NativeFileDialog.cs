/*
 * The computer's own file dialogs, run as a separate program whose output is the chosen path:
 * zenity or kdialog on Linux (with a display), osascript on macOS, PowerShell's Windows Forms
 * dialogs on Windows. The program is looked for once. Where none is found, or one fails to run,
 * Available is false and Open and Save return false, and the studio uses its own browser instead.
 * A dialog blocks the game until it closes, as a system dialog does. Filters are written
 * "Label|*.a;*.b", the form the Windows dialogs take.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace LiveryStudio
{
    public static class NativeFileDialog
    {
        enum Kind { None, Zenity, KDialog, AppleScript, PowerShell }

        /// <summary>The dialog program, looked for on first use; null until then.</summary>
        static Kind? found;
        static string programPath;

        /// <summary>True when the computer has a file dialog the studio can run.</summary>
        public static bool Available
        {
            get
            {
                if (!found.HasValue) found = Find(out programPath);
                return found.Value != Kind.None;
            }
        }

        /// <summary>
        /// Asks for a file to open, starting in folder (null for the system's choice). False when
        /// no system dialog could be shown; true otherwise, with chosen null when cancelled.
        /// </summary>
        public static bool Open(string title, string filter, string folder, out string chosen)
        {
            return Run(false, title, filter, folder, null, out chosen);
        }

        /// <summary>
        /// Asks where to save a file, suggesting name in folder. The dialog asks before an existing
        /// file is replaced. False when no system dialog could be shown; true otherwise, with chosen
        /// null when cancelled.
        /// </summary>
        public static bool Save(string title, string filter, string folder, string name, out string chosen)
        {
            return Run(true, title, filter, folder, name ?? "", out chosen);
        }

        static bool Run(bool save, string title, string filter, string folder, string name, out string chosen)
        {
            chosen = null;
            if (!Available) return false;
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                folder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string label, patterns;
            SplitFilter(filter, out label, out patterns);
            ProcessStartInfo start = new ProcessStartInfo
            {
                FileName = programPath,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
                CreateNoWindow = true,
            };
            switch (found.Value)
            {
                case Kind.Zenity:
                    start.Arguments = "--file-selection" + (save ? " --save --confirm-overwrite" : "")
                        + " " + Quote("--title=" + title)
                        + " " + Quote("--filename=" + Path.Combine(folder, save ? name : "") + (save ? "" : Path.DirectorySeparatorChar.ToString()))
                        + " " + Quote("--file-filter=" + label + " | " + patterns.Replace(';', ' '));
                    break;
                case Kind.KDialog:
                    start.Arguments = (save ? "--getsavefilename " + Quote(Path.Combine(folder, name)) : "--getopenfilename " + Quote(folder))
                        + " " + Quote(patterns.Replace(';', ' ') + "|" + label)
                        + " --title " + Quote(title);
                    break;
                case Kind.AppleScript:
                    // The texts go in as arguments, so nothing in them needs AppleScript quoting.
                    // The extensions are plain letters and digits.
                    string types = "";
                    foreach (string p in patterns.Split(';'))
                    {
                        string ext = p.Trim().TrimStart('*', '.');
                        if (ext.Length > 0 && ext != "*") types += (types.Length > 0 ? ", \"" : "\"") + ext + "\"";
                    }
                    string ask = save
                        ? "choose file name with prompt (item 1 of argv) default name (item 3 of argv) default location ((POSIX file (item 2 of argv)) as alias)"
                        : "choose file with prompt (item 1 of argv) default location ((POSIX file (item 2 of argv)) as alias)" + (types.Length > 0 ? " of type {" + types + "}" : "");
                    start.Arguments = "-e " + Quote("on run argv") + " -e " + Quote("return POSIX path of (" + ask + ")") + " -e " + Quote("end run")
                        + " " + Quote(title) + " " + Quote(folder) + " " + Quote(name ?? "");
                    break;
                case Kind.PowerShell:
                    // The script goes in encoded, and the texts in it as single-quoted literals,
                    // so no path or title needs the command line's quoting. A top-most owner keeps
                    // the dialog in front of the game.
                    string script = "[Console]::OutputEncoding = [System.Text.Encoding]::UTF8\n"
                        + "Add-Type -AssemblyName System.Windows.Forms\n"
                        + "$d = New-Object System.Windows.Forms." + (save ? "SaveFileDialog" : "OpenFileDialog") + "\n"
                        + "$d.Title = " + Literal(title) + "\n"
                        + "$d.Filter = " + Literal(label + "|" + patterns) + "\n"
                        + "$d.InitialDirectory = " + Literal(folder) + "\n"
                        + (save ? "$d.FileName = " + Literal(name) + "\n" : "")
                        + "$owner = New-Object System.Windows.Forms.Form -Property @{ TopMost = $true }\n"
                        + "if ($d.ShowDialog($owner) -eq [System.Windows.Forms.DialogResult]::OK) { [Console]::Out.Write($d.FileName) }\n";
                    start.Arguments = "-NoProfile -NonInteractive -STA -EncodedCommand "
                        + Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
                    break;
            }
            try
            {
                string output;
                int code;
                using (Process process = Process.Start(start))
                {
                    output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    code = process.ExitCode;
                }
                // 0 is a choice (PowerShell writes nothing on Cancel) and 1 a cancel, for every
                // program here; anything else means the dialog could not be shown.
                if (code == 1) return true;
                if (code != 0) throw new IOException(Path.GetFileName(programPath) + " ended with code " + code);
                string path = output.Trim('\r', '\n');
                int newline = path.IndexOfAny(new[] { '\r', '\n' });
                if (newline >= 0) path = path.Substring(0, newline);
                chosen = path.Length > 0 ? path : null;
                return true;
            }
            catch (Exception e)
            {
                // One failure is enough: the studio's own browser takes over from here on.
                Debug.LogWarning("[Studio] system file dialog unavailable: " + e.Message);
                found = Kind.None;
                return false;
            }
        }

        /// <summary>Which dialog program this computer has, and where.</summary>
        static Kind Find(out string path)
        {
            path = null;
            try
            {
                switch (Application.platform)
                {
                    case RuntimePlatform.WindowsPlayer:
                    case RuntimePlatform.WindowsEditor:
                        path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
                        return File.Exists(path) ? Kind.PowerShell : Kind.None;
                    case RuntimePlatform.OSXPlayer:
                    case RuntimePlatform.OSXEditor:
                        path = "/usr/bin/osascript";
                        return File.Exists(path) ? Kind.AppleScript : Kind.None;
                }
                // Elsewhere a dialog needs a desktop to open on.
                if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))
                    && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY")))
                    return Kind.None;
                if ((path = OnPath("zenity")) != null) return Kind.Zenity;
                if ((path = OnPath("kdialog")) != null) return Kind.KDialog;
            }
            catch (Exception e) { Debug.LogWarning("[Studio] looking for a file dialog: " + e.Message); }
            return Kind.None;
        }

        static string OnPath(string program)
        {
            foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                if (dir.Length == 0) continue;
                string candidate = Path.Combine(dir, program);
                if (File.Exists(candidate)) return candidate;
            }
            return null;
        }

        /// <summary>"Pictures|*.png;*.jpg" gives "Pictures" and "*.png;*.jpg"; a filter with no label gets "Files".</summary>
        static void SplitFilter(string filter, out string label, out string patterns)
        {
            string f = filter ?? "";
            int bar = f.IndexOf('|');
            label = bar > 0 ? f.Substring(0, bar).Trim() : "Files";
            patterns = (bar >= 0 ? f.Substring(bar + 1) : f).Trim();
            if (patterns.Length == 0) patterns = "*";
        }

        /// <summary>
        /// One command-line argument in double quotes: a quote is escaped, and so are the
        /// backslashes just before a quote or the end.
        /// </summary>
        static string Quote(string arg)
        {
            StringBuilder s = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in arg ?? "")
            {
                if (c == '\\') { slashes++; continue; }
                s.Append('\\', c == '"' ? slashes * 2 + 1 : slashes);
                slashes = 0;
                s.Append(c);
            }
            s.Append('\\', slashes * 2);
            return s.Append('"').ToString();
        }

        /// <summary>A PowerShell single-quoted string, where a quote is written twice.</summary>
        static string Literal(string text)
        {
            return "'" + (text ?? "").Replace("'", "''") + "'";
        }
    }
}

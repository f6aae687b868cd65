/*
 * The example plays the game's part for the plug-in, and no more: it lays out a fresh game folder,
 * loads the game database and parts, registers the plug-in's assembly as the game's loader does,
 * starts the add-ons, enters the vehicle editor with the sample craft and then runs the commands of a
 * script (or standard input), one a line, as a person at the game would: pointer, keys, the app
 * launcher, loading, saving and launching crafts. It prints the log, the screen messages and, on
 * "screen", the controls the last frame drew.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

static class Program
{
    static string lastLine;
    static int repeats;

    static int Main(string[] args)
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        Debug.Sink = Print;
        ScreenMessages.Sink = s => Print("[screen] " + s);
        EngineLoop.OnException = e => Debug.LogException(e);

        Game.Start(Path.Combine(Path.GetTempPath(), "liverystudio-example-game-" + Environment.ProcessId));

        var input = args.Length > 0 ? File.ReadAllLines(args[0]) : ReadStdin();
        foreach (var raw in input)
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Flush();
            Console.WriteLine("> " + line);
            try { if (!Run(line)) break; }
            catch (Exception e) { Print("[example] " + line + ": " + e.GetType().Name + ": " + e.Message); }
        }
        Flush();
        return 0;
    }

    static IEnumerable<string> ReadStdin()
    {
        string l;
        while ((l = Console.ReadLine()) != null) yield return l;
    }

    static bool Run(string line)
    {
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string rest = line.Substring(w[0].Length).Trim();
        switch (w[0].ToLowerInvariant())
        {
            case "quit": return false;
            case "frames": Game.Frames(int.Parse(w[1])); break;
            case "screen": Game.Screen(); break;
            case "click":
                if (w.Length == 3 && float.TryParse(w[1], out float cx) && float.TryParse(w[2], out float cy)) Game.Click(new Vector2(cx, cy), 0);
                else Game.Click(Game.Find(rest), 0);
                break;
            case "rclick": Game.Click(new Vector2(F(w[1]), F(w[2])), 1); break;
            case "drag": Game.Drag(new Vector2(F(w[1]), F(w[2])), new Vector2(F(w[3]), F(w[4])), w.Length > 5 ? int.Parse(w[5]) : 0); break;
            case "key": Game.Key(rest); break;
            case "type": Game.Type(rest); break;
            case "wheel": Game.Wheel(new Vector2(F(w[1]), F(w[2])), F(w[3])); break;
            case "launcher": Game.Launcher(int.Parse(w[1])); break;
            case "load": _ = Editor(); EditorLogic.LoadShipFromFile(Game.CraftPath(rest)); Game.Frames(1); break;
            case "save":
                string path = Game.CraftPath(rest);
                Editor().ship.SaveShip().Save(path);
                Print("[game] saved " + path);
                break;
            case "reroot": Editor().Reroot(Editor().ship.parts.Find(p => p.partInfo.name == rest) ?? throw new ArgumentException("no part " + rest)); Game.Frames(2); break;
            case "launch": Editor().launchVessel(); Game.Frames(3); break;
            case "editor":
                string launched = Path.Combine(Game.Root, "saves", "default", "Ships", "SPH", "Auto-Saved Ship.craft");
                EditorDriver.StartAndLoadVessel(File.Exists(launched) ? launched : Game.CraftPath(Game.SampleCraft), EditorFacility.SPH);
                Game.Frames(3);
                break;
            // Another plug-in's calls (StudioApi): a picture source that offers a file, its removal, and a picture offered at once.
            case "source":
                string[] s = line.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                LiveryStudio.StudioApi.AddImageSource(s[1], s[2], null, () => Offer(s[3]));
                break;
            case "unsource": LiveryStudio.StudioApi.RemoveImageSource(rest); break;
            case "offer": Offer(rest); Game.Frames(2); break;
            case "resume": FlightDriver.StartAndFocusVessel(Path.IsPathRooted(rest) ? rest : Path.Combine(Game.Root, "saves", "default", rest), 0); Game.Frames(3); break;
            default: throw new ArgumentException("unknown command");
        }
        return true;
    }

    static void Offer(string file)
    {
        file = File.Exists(file) || Path.IsPathRooted(file) ? file : Path.Combine(Game.Root, file);
        if (!LiveryStudio.StudioApi.OfferImage(File.ReadAllBytes(file), Path.GetFileName(file), out string error)) Print("[example] picture refused: " + error);
    }

    static EditorLogic Editor() => EditorLogic.fetch ?? throw new InvalidOperationException("not in the editor");

    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>Log lines as they come; an exception shows its message and where it was thrown, and a line
    /// repeated at once is counted rather than printed again.</summary>
    static void Print(string line)
    {
        if (line.StartsWith("[EXC] "))
        {
            var lines = line.Split('\n');
            string at = lines.Skip(1).Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("at ")) ?? "";
            line = lines[0] + (at.Length > 0 ? " (" + at.Split(" in ")[0] + ")" : "");
        }
        if (line == lastLine) { repeats++; return; }
        Flush();
        Console.WriteLine(line);
        lastLine = line;
    }

    static void Flush()
    {
        if (repeats > 0) Console.WriteLine("  (the line above " + repeats + " more time" + (repeats > 1 ? "s" : "") + ")");
        repeats = 0;
        lastLine = null;
    }
}

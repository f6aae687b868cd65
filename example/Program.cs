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
using KSP.UI.Screens;
using UnityEngine;

static class Program
{
    const string SampleCraft = "Example Plane.craft";
    static string root;
    static string lastLine;
    static int repeats;

    static int Main(string[] args)
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        Debug.Sink = Print;
        ScreenMessages.Sink = s => Print("[screen] " + s);
        EngineLoop.OnException = e => Debug.LogException(e);

        string repo = Repo();
        root = Path.Combine(Path.GetTempPath(), "liverystudio-example-game");
        if (Directory.Exists(root)) Directory.Delete(root, true);
        Copy(Path.Combine(repo, "example", "GameData"), Path.Combine(root, "GameData"));
        Copy(Path.Combine(repo, "GameData"), Path.Combine(root, "GameData"));
        Copy(Path.Combine(repo, "example", "Ships"), Path.Combine(root, "Ships"));
        Copy(Path.Combine(repo, "example", "saves"), Path.Combine(root, "saves", "default"));
        KSPUtil.ApplicationRootPath = root + Path.DirectorySeparatorChar;
        Print("[game] game folder " + root);

        // The game's loader: the assemblies it ships (Ionic.Zip) and the plug-in under GameData.
        AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(typeof(Ionic.Zip.ZipFile).Assembly));
        AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(typeof(LiveryStudio.PaintHost).Assembly));
        GameDatabase.Load();
        PartLoader.LoadParts();
        AddonLoader.StartAddons(KSPAddon.Startup.Instantly);
        EngineLoop.Frame();

        EditorDriver.StartAndLoadVessel(CraftPath(SampleCraft), EditorFacility.SPH);
        Frames(3);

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
            case "frames": Frames(int.Parse(w[1])); break;
            case "screen": Screen_(); break;
            case "click":
                if (w.Length == 3 && float.TryParse(w[1], out float cx) && float.TryParse(w[2], out float cy)) Click(new Vector2(cx, cy), 0);
                else Click(Find(rest), 0);
                break;
            case "rclick": Click(new Vector2(F(w[1]), F(w[2])), 1); break;
            case "drag": Drag(new Vector2(F(w[1]), F(w[2])), new Vector2(F(w[3]), F(w[4]))); break;
            case "key": Key(rest); break;
            case "type": Type(rest); break;
            case "wheel": Wheel(new Vector2(F(w[1]), F(w[2])), F(w[3])); break;
            case "launcher":
                var buttons = ApplicationLauncher.Instance == null ? new List<ApplicationLauncherButton>() : ApplicationLauncher.Instance.Buttons;
                int n = int.Parse(w[1]);
                if (n < 1 || n > buttons.Count) throw new ArgumentException("there are " + buttons.Count + " launcher buttons");
                buttons[n - 1].Press();
                Frames(2);
                break;
            case "load": _ = Editor(); EditorLogic.LoadShipFromFile(CraftPath(rest)); Frames(1); break;
            case "save":
                string path = CraftPath(rest);
                Editor().ship.SaveShip().Save(path);
                Print("[game] saved " + path);
                break;
            case "launch": Editor().launchVessel(); Frames(3); break;
            case "editor":
                string launched = Path.Combine(root, "saves", "default", "Ships", "SPH", "Auto-Saved Ship.craft");
                EditorDriver.StartAndLoadVessel(File.Exists(launched) ? launched : CraftPath(SampleCraft), EditorFacility.SPH);
                Frames(3);
                break;
            case "resume": FlightDriver.StartAndFocusVessel(Path.IsPathRooted(rest) ? rest : Path.Combine(root, "saves", "default", rest), 0); Frames(3); break;
            default: throw new ArgumentException("unknown command");
        }
        return true;
    }

    static EditorLogic Editor() => EditorLogic.fetch ?? throw new InvalidOperationException("not in the editor");

    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>A craft by name in the game's Ships/SPH folder, or a path.</summary>
    static string CraftPath(string name)
    {
        if (File.Exists(name) || Path.IsPathRooted(name)) return name;
        if (!name.EndsWith(".craft")) name += ".craft";
        return Path.Combine(root, "Ships", "SPH", name);
    }

    static void Frames(int n) { for (int i = 0; i < n; i++) EngineLoop.Frame(); }

    static void Screen_()
    {
        foreach (var c in GUIRecord.Last) Console.WriteLine("  " + c);
        if (ApplicationLauncher.Instance != null)
            for (int i = 0; i < ApplicationLauncher.Instance.Buttons.Count; i++)
                Console.WriteLine("  launcher " + (i + 1) + (ApplicationLauncher.Instance.Buttons[i].IsOn ? " (on)" : " (off)"));
    }

    /// <summary>The centre of the drawn control with that text: exact matches before partial ones, controls before
    /// labels (some controls are drawn as a label over a clickable area), the last drawn (topmost) first.</summary>
    static Vector2 Find(string text)
    {
        var drawn = GUIRecord.Last.Where(c => c.Kind != "window").ToList();
        bool Control(DrawnControl c) => c.Kind != "label" && c.Kind != "texture" && c.Kind != "box";
        bool Exact(DrawnControl c) => c.Text == text;
        bool Part(DrawnControl c) => c.Text.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
        var hit = drawn.LastOrDefault(c => Control(c) && Exact(c)) ?? drawn.LastOrDefault(Exact)
            ?? drawn.LastOrDefault(c => Control(c) && Part(c)) ?? drawn.LastOrDefault(Part);
        if (hit == null) throw new ArgumentException("nothing on the screen reads \"" + text + "\"");
        return hit.Rect.center;
    }

    static void Point(Vector2 p) => Input.mousePosition = new Vector3(p.x, Screen.height - p.y, 0);

    static void Click(Vector2 at, int button)
    {
        Point(at);
        EngineLoop.Frame();
        Input.SetMouseButton(button, true);
        GUIPass.Queue(GUIPass.Mouse(EventType.MouseDown, at, button, Vector2.zero));
        Frames(2);
        Input.SetMouseButton(button, false);
        GUIPass.Queue(GUIPass.Mouse(EventType.MouseUp, at, button, Vector2.zero));
        Frames(2);
    }

    static void Drag(Vector2 from, Vector2 to)
    {
        Point(from);
        EngineLoop.Frame();
        Input.SetMouseButton(0, true);
        GUIPass.Queue(GUIPass.Mouse(EventType.MouseDown, from, 0, Vector2.zero));
        EngineLoop.Frame();
        const int steps = 8;
        Vector2 last = from;
        for (int i = 1; i <= steps; i++)
        {
            Vector2 p = Vector2.Lerp(from, to, i / (float)steps);
            Point(p);
            GUIPass.Queue(GUIPass.Mouse(EventType.MouseDrag, p, 0, p - last));
            last = p;
            EngineLoop.Frame();
        }
        Input.SetMouseButton(0, false);
        GUIPass.Queue(GUIPass.Mouse(EventType.MouseUp, to, 0, Vector2.zero));
        Frames(2);
    }

    static void Wheel(Vector2 at, float d)
    {
        Point(at);
        Input.mouseScrollDelta = new Vector2(0, -d);
        GUIPass.Queue(GUIPass.Mouse(EventType.ScrollWheel, at, 0, new Vector2(0, d)));
        Frames(2);
    }

    /// <summary>A key with modifiers, e.g. ctrl+s, shift+Delete, Return: modifiers held, key down, key up.</summary>
    static void Key(string combo)
    {
        var parts = combo.Split('+');
        var mods = EventModifiers.None;
        var held = new List<KeyCode>();
        foreach (var m in parts.Take(parts.Length - 1))
            switch (m.ToLowerInvariant())
            {
                case "ctrl": mods |= EventModifiers.Control; held.Add(KeyCode.LeftControl); break;
                case "shift": mods |= EventModifiers.Shift; held.Add(KeyCode.LeftShift); break;
                case "alt": mods |= EventModifiers.Alt; held.Add(KeyCode.LeftAlt); break;
                case "cmd": mods |= EventModifiers.Command; held.Add(KeyCode.LeftCommand); break;
                default: throw new ArgumentException("unknown modifier " + m);
            }
        KeyCode key = KeyName(parts[parts.Length - 1]);
        foreach (var k in held) Input.SetKey(k, true);
        Input.SetKey(key, true);
        GUIPass.Queue(GUIPass.Key(EventType.KeyDown, key, '\0', mods));
        EngineLoop.Frame();
        Input.SetKey(key, false);
        GUIPass.Queue(GUIPass.Key(EventType.KeyUp, key, '\0', mods));
        EngineLoop.Frame();
        foreach (var k in held) Input.SetKey(k, false);
        EngineLoop.Frame();
    }

    static KeyCode KeyName(string name)
    {
        if (name.Length == 1 && char.IsLetter(name[0])) return (KeyCode)Enum.Parse(typeof(KeyCode), name.ToUpperInvariant());
        if (name.Length == 1 && char.IsDigit(name[0])) return (KeyCode)Enum.Parse(typeof(KeyCode), "Alpha" + name);
        return (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
    }

    /// <summary>Typed text: for each character a key event, then one carrying the character, as the engine sends them.</summary>
    static void Type(string text)
    {
        foreach (char c in text)
        {
            KeyCode key = char.IsLetter(c) ? (KeyCode)Enum.Parse(typeof(KeyCode), char.ToUpperInvariant(c).ToString())
                : char.IsDigit(c) ? (KeyCode)Enum.Parse(typeof(KeyCode), "Alpha" + c) : c == ' ' ? KeyCode.Space : KeyCode.None;
            var mods = char.IsUpper(c) ? EventModifiers.Shift : EventModifiers.None;
            GUIPass.Queue(GUIPass.Key(EventType.KeyDown, key, '\0', mods));
            GUIPass.Queue(GUIPass.Key(EventType.KeyDown, KeyCode.None, c, mods));
        }
        Frames(2);
    }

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

    static string Repo()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "example", "Example.csproj"))) return d.FullName;
        throw new DirectoryNotFoundException("the repository holding example/Example.csproj");
    }

    static void Copy(string from, string to)
    {
        if (!Directory.Exists(from)) return;
        foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(to, Path.GetRelativePath(from, f));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(f, target, true);
        }
    }
}

/*
 * The game's side of a session, shared by the example's commands and the tests: it lays out a fresh
 * game folder, loads the database and parts, registers the plug-in's assembly as the game's loader
 * does, starts the add-ons and enters the vehicle editor with a craft; then it moves the pointer,
 * clicks, drags, turns the wheel, presses keys and types as a person would, and finds what the last
 * frame drew.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using KSP.UI.Screens;
using UnityEngine;

public static class Game
{
    public const string SampleCraft = "Example Plane.craft";
    /// <summary>The game folder of this session.</summary>
    public static string Root { get; private set; }

    /// <summary>Starts the game once in a fresh folder and enters the editor with the craft.</summary>
    public static void Start(string folder, string craft = SampleCraft)
    {
        string repo = Repo();
        Root = folder;
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
        Copy(Path.Combine(repo, "example", "GameData"), Path.Combine(Root, "GameData"));
        Copy(Path.Combine(repo, "GameData"), Path.Combine(Root, "GameData"));
        Copy(Path.Combine(repo, "example", "Ships"), Path.Combine(Root, "Ships"));
        Copy(Path.Combine(repo, "example", "saves"), Path.Combine(Root, "saves", "default"));
        KSPUtil.ApplicationRootPath = Root + Path.DirectorySeparatorChar;
        Debug.Log("[game] game folder " + Root);

        // The game's loader: the assemblies it ships (Ionic.Zip) and the plug-in under GameData.
        AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(typeof(Ionic.Zip.ZipFile).Assembly));
        AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(typeof(LiveryStudio.PaintHost).Assembly));
        GameDatabase.Load();
        PartLoader.LoadParts();
        AddonLoader.StartAddons(KSPAddon.Startup.Instantly);
        EngineLoop.Frame();
        EditorDriver.StartAndLoadVessel(CraftPath(craft), EditorFacility.SPH);
        Frames(3);
    }

    /// <summary>Presses the Nth app-launcher button, counting from 1.</summary>
    public static void Launcher(int n)
    {
        var buttons = ApplicationLauncher.Instance == null ? new List<ApplicationLauncherButton>() : ApplicationLauncher.Instance.Buttons;
        if (n < 1 || n > buttons.Count) throw new ArgumentException("there are " + buttons.Count + " launcher buttons");
        // The launcher is part of the game's UI: while that is hidden (as the studio hides it) no one can press it.
        if (KSP.UI.UIMasterController.Instance != null && !KSP.UI.UIMasterController.Instance.uiShown)
            throw new InvalidOperationException("the launcher is hidden with the game's UI");
        buttons[n - 1].Press();
        Frames(2);
    }

    /// <summary>A craft by name in the game's Ships/SPH folder, or a path.</summary>
    public static string CraftPath(string name)
    {
        if (File.Exists(name) || Path.IsPathRooted(name)) return name;
        if (!name.EndsWith(".craft")) name += ".craft";
        return Path.Combine(Root, "Ships", "SPH", name);
    }

    public static void Frames(int n) { for (int i = 0; i < n; i++) EngineLoop.Frame(); }

    public static void Screen()
    {
        foreach (var c in GUIRecord.Last) Console.WriteLine("  " + c);
        if (ApplicationLauncher.Instance != null)
            for (int i = 0; i < ApplicationLauncher.Instance.Buttons.Count; i++)
                Console.WriteLine("  launcher " + (i + 1) + (ApplicationLauncher.Instance.Buttons[i].IsOn ? " (on)" : " (off)")
                    + (KSP.UI.UIMasterController.Instance != null && !KSP.UI.UIMasterController.Instance.uiShown ? ", hidden with the game's UI" : ""));
    }

    /// <summary>The centre of the drawn control with that text: exact matches before partial ones, controls before
    /// labels (some controls are drawn as a label over a clickable area), the last drawn (topmost) first.</summary>
    public static Vector2 Find(string text)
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

    public static void Point(Vector2 p) => Input.mousePosition = new Vector3(p.x, UnityEngine.Screen.height - p.y, 0);

    public static void Click(Vector2 at, int button = 0)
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

    /// <summary>Drags with a mouse button (0 left, 1 right, 2 middle) from one point to another.</summary>
    public static void Drag(Vector2 from, Vector2 to, int button = 0)
    {
        Point(from);
        EngineLoop.Frame();
        Input.SetMouseButton(button, true);
        GUIPass.Queue(GUIPass.Mouse(EventType.MouseDown, from, button, Vector2.zero));
        EngineLoop.Frame();
        const int steps = 8;
        Vector2 last = from;
        for (int i = 1; i <= steps; i++)
        {
            Vector2 p = Vector2.Lerp(from, to, i / (float)steps);
            Point(p);
            GUIPass.Queue(GUIPass.Mouse(EventType.MouseDrag, p, button, p - last));
            last = p;
            EngineLoop.Frame();
        }
        Input.SetMouseButton(button, false);
        GUIPass.Queue(GUIPass.Mouse(EventType.MouseUp, to, button, Vector2.zero));
        Frames(2);
    }

    public static void Wheel(Vector2 at, float d)
    {
        Point(at);
        Input.mouseScrollDelta = new Vector2(0, -d);
        GUIPass.Queue(GUIPass.Mouse(EventType.ScrollWheel, at, 0, new Vector2(0, d)));
        Frames(2);
    }

    /// <summary>A key with modifiers, e.g. ctrl+s, shift+Delete, Return: modifiers held, key down, key up.</summary>
    public static void Key(string combo)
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
    public static void Type(string text)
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

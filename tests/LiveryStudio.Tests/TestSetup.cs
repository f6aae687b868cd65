// The game and engine stand-ins keep one static world (objects, scenes, paths), so test classes
// run one after another, and the game is started once, as the example starts it. The studio is
// opened and closed the way a person does it: the launcher button, and File > Close studio.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using KSP.UI.Screens;
using LiveryStudio;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

static class World
{
    static bool started;
    /// <summary>What the plug-in logged and the screen messages shown since the last Clear.</summary>
    public static readonly List<string> Log = new List<string>();
    /// <summary>What was logged while the game started.</summary>
    public static List<string> StartLog;

    public static void Start()
    {
        if (started) return;
        started = true;
        Debug.Sink = Log.Add;
        ScreenMessages.Sink = s => Log.Add("[screen] " + s);
        Game.Start(Path.Combine(Path.GetTempPath(), "liverystudio-tests-" + System.Environment.ProcessId));
        StartLog = new List<string>(Log);
        System.AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { Directory.Delete(Game.Root, true); } catch (IOException) { } };
    }

    /// <summary>The editor with that craft loaded and no studio open.</summary>
    public static void Editor(string craft = Game.SampleCraft)
    {
        Start();
        if (EditorLogic.fetch == null) { EditorDriver.StartAndLoadVessel(Game.CraftPath(craft), EditorFacility.SPH); Game.Frames(3); }
        CloseStudio();
        EditorLogic.LoadShipFromFile(Game.CraftPath(craft));
        Game.Frames(3);
        Log.Clear();
    }

    /// <summary>Opens the 3D studio from the launcher button on the craft, and waits until it shows.</summary>
    public static Paint3D OpenStudio(string craft = Game.SampleCraft)
    {
        Editor(craft);
        var button = ApplicationLauncher.Instance.Buttons[0];
        if (button.IsOn) button.SetFalse(true);
        PressLauncher();
        WaitForStudio();
        if (Shows("Close guide")) Click("Close guide");
        return Paint3D.Instance;
    }

    /// <summary>Waits, at most that many frames, until the studio shows, and two frames more.</summary>
    public static void WaitForStudio(int frames = 900)
    {
        for (int i = 0; i < frames && (Paint3D.Instance == null || !Paint3D.Instance.Visible); i++) Game.Frames(1);
        Game.Frames(2);
    }

    /// <summary>File > Close studio, giving that answer if it asks about unsaved work (by default discarding it).</summary>
    public static void CloseStudio(string answer = "Discard")
    {
        if (Paint3D.Instance == null) return;
        Game.Frames(1);
        if (Shows("Close guide")) Click("Close guide");
        Click("File");
        Click("Close studio");
        if (Shows(answer)) Click(answer);
        for (int i = 0; i < 300 && Paint3D.Instance != null; i++) Game.Frames(1);
    }

    /// <summary>
    /// Work kept for the session stays with the painter and would open in the next test; a new
    /// livery without an autosave leaves the painter as a fresh start found it.
    /// </summary>
    public static void ForgetKeptWork()
    {
        LiveryPainter.Instance?.ClearAutosave();
        LiveryPainter.Instance?.NewLivery();
    }

    /// <summary>Waits for the game's UI, which the studio and its jobs hide, to come back.</summary>
    public static void WaitForUi()
    {
        for (int i = 0; i < 300 && !KSP.UI.UIMasterController.Instance.uiShown; i++) Game.Frames(1);
    }

    /// <summary>Presses the launcher button once the game's UI is back.</summary>
    public static void PressLauncher()
    {
        WaitForUi();
        Game.Launcher(1);
    }

    /// <summary>Clicks a text field, empties it with a Backspace for each character it shows, and types the text.</summary>
    public static void Retype(DrawnControl field, string text)
    {
        Game.Click(field.Rect.center);
        for (int i = 0; i < field.Text.Length; i++) Game.Key("Backspace");
        Game.Type(text);
    }

    public static bool Shows(string text) => GUIRecord.Last.Any(c => c.Text == text);
    public static void Click(string text) => Game.Click(Game.Find(text));
}

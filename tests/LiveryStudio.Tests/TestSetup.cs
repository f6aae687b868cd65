// The game and engine stand-ins keep one static world (objects, scenes, paths), so test classes
// run one after another, and the game is started once, as the example starts it.
using System.Collections.Generic;
using System.IO;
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
    }
}

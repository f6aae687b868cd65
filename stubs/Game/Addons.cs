// Stand-in for the game: add-on start-up, scenes, the game's events and the paths it keeps.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

public delegate void Callback();
public delegate void Callback<T>(T arg);

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly = -2, EveryScene = -1, MainMenu = 2, Settings = 3, SpaceCentre = 5, EditorAny = 6, Flight = 7, TrackingStation = 8, PSystemSpawn = 9 }
    public Startup startup;
    public bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

public enum GameScenes { LOADING = 0, LOADINGBUFFER = 1, MAINMENU = 2, SETTINGS = 3, CREDITS = 4, SPACECENTER = 5, EDITOR = 6, FLIGHT = 7, TRACKSTATION = 8, PSYSTEM = 9, MISSIONBUILDER = 10 }

public static class KSPUtil
{
    /// <summary>The game folder, ending in a separator; set by the game at start-up.</summary>
    public static string ApplicationRootPath { get; set; } = AppDomain.CurrentDomain.BaseDirectory;
}

public static class AssemblyLoader
{
    public class LoadedAssembly
    {
        public Assembly assembly;
        public string name;
        public LoadedAssembly(Assembly a) { assembly = a; name = a.GetName().Name; }
    }
    public static List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();
}

/// <summary>Makes the add-on classes of the loaded assemblies as the game does: Instantly ones at start-up,
/// the others when their scene loads, honouring once.</summary>
public static class AddonLoader
{
    static readonly HashSet<Type> madeOnce = new HashSet<Type>();

    public static void StartAddons(KSPAddon.Startup when)
    {
        foreach (var la in AssemblyLoader.loadedAssemblies)
            foreach (var t in la.assembly.GetTypes())
            {
                var a = t.GetCustomAttribute<KSPAddon>();
                if (a == null || !typeof(MonoBehaviour).IsAssignableFrom(t)) continue;
                bool matches = a.startup == when || (a.startup == KSPAddon.Startup.EveryScene && when != KSPAddon.Startup.Instantly);
                if (!matches) continue;
                if (a.once && madeOnce.Contains(t)) continue;
                madeOnce.Add(t);
                var go = new GameObject(t.Name);
                go.AddComponent(t);
            }
    }
}

public static class HighLogic
{
    public static GameScenes LoadedScene { get; internal set; } = GameScenes.LOADING;
    public static bool LoadedSceneIsEditor => LoadedScene == GameScenes.EDITOR;
    public static bool LoadedSceneIsFlight => LoadedScene == GameScenes.FLIGHT;
    public static GUISkin Skin { get; set; } = new GUISkin { name = "KSP window" };
    public static GUISkin UISkin { get; set; } = new GUISkin { name = "KSP UI" };

    /// <summary>Leaves the current scene and enters another: the request event, the unload, the scene's own
    /// objects, its add-ons, the ready event, then the scene's start (a flight loads its vessel here; the editor
    /// loads its craft when it starts on the next frame).</summary>
    public static void LoadScene(GameScenes scene)
    {
        GameEvents.onGameSceneLoadRequested.Fire(scene);
        EngineLoop.FlushDestroys();
        EngineLoop.UnloadScene();
        LoadedScene = scene;
        GameScenesSetUp.Build(scene);
        switch (scene)
        {
            case GameScenes.EDITOR: AddonLoader.StartAddons(KSPAddon.Startup.EditorAny); break;
            case GameScenes.FLIGHT: AddonLoader.StartAddons(KSPAddon.Startup.Flight); break;
            case GameScenes.SPACECENTER: AddonLoader.StartAddons(KSPAddon.Startup.SpaceCentre); break;
            case GameScenes.MAINMENU: AddonLoader.StartAddons(KSPAddon.Startup.MainMenu); break;
        }
        GameEvents.onLevelWasLoadedGUIReady.Fire(scene);
        GameScenesSetUp.Started(scene);
    }
}

public class EventVoid
{
    public delegate void OnEvent();
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public string name;
    public EventVoid(string name) { this.name = name; }
    public void Add(OnEvent h) { if (!handlers.Contains(h)) handlers.Add(h); }
    public void Remove(OnEvent h) => handlers.Remove(h);
    public void Fire() { foreach (var h in handlers.ToArray()) Run(() => h()); }
    internal static void Run(Action a)
    {
        try { a(); }
        catch (Exception e) { Debug.LogError("Exception handling event in class " + a.Method.DeclaringType + ":\n" + e); }
    }
}

public class EventData<T>
{
    public delegate void OnEvent(T data);
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public string name;
    public EventData(string name) { this.name = name; }
    public void Add(OnEvent h) { if (!handlers.Contains(h)) handlers.Add(h); }
    public void Remove(OnEvent h) => handlers.Remove(h);
    public void Fire(T data) { foreach (var h in handlers.ToArray()) EventVoid.Run(() => h(data)); }
}

public class EventData<T, U>
{
    public delegate void OnEvent(T a, U b);
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public string name;
    public EventData(string name) { this.name = name; }
    public void Add(OnEvent h) { if (!handlers.Contains(h)) handlers.Add(h); }
    public void Remove(OnEvent h) => handlers.Remove(h);
    public void Fire(T a, U b) { foreach (var h in handlers.ToArray()) EventVoid.Run(() => h(a, b)); }
}

public enum ConstructionEventType { Unknown, PartCreated, PartDeleted, PartPickedUp, PartDropped, PartAttached, PartDetached, PartRootSelected, PartOffset, PartRotated }

public static class GameEvents
{
    public class FromToAction<A, B>
    {
        public A from;
        public B to;
        public FromToAction(A from, B to) { this.from = from; this.to = to; }
    }

    public static EventData<GameScenes> onGameSceneLoadRequested = new EventData<GameScenes>("onGameSceneLoadRequested");
    public static EventData<GameScenes> onLevelWasLoadedGUIReady = new EventData<GameScenes>("onLevelWasLoadedGUIReady");
    public static EventData<ShipConstruct, KSP.UI.Screens.CraftBrowserDialog.LoadType> onEditorLoad =
        new EventData<ShipConstruct, KSP.UI.Screens.CraftBrowserDialog.LoadType>("onEditorLoad");
    public static EventData<ShipConstruct> onEditorShipModified = new EventData<ShipConstruct>("onEditorShipModified");
    public static EventData<ConstructionEventType, Part> onEditorPartEvent = new EventData<ConstructionEventType, Part>("onEditorPartEvent");
    public static EventData<FromToAction<ProtoVessel, ConfigNode>> onProtoVesselLoad = new EventData<FromToAction<ProtoVessel, ConfigNode>>("onProtoVesselLoad");
    public static EventData<Vessel> onVesselLoaded = new EventData<Vessel>("onVesselLoaded");
    public static EventData<Vessel> onVesselWasModified = new EventData<Vessel>("onVesselWasModified");
    public static EventVoid onShowUI = new EventVoid("onShowUI");
    public static EventVoid onHideUI = new EventVoid("onHideUI");
}

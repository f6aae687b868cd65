// Stand-in for the game: the vehicle editor with its ship, craft files, and the flight scene's vessels.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public enum EditorFacility { None = 0, VAB = 1, SPH = 2 }

public static class EditorDriver
{
    public static EditorFacility editorFacility = EditorFacility.SPH;
}

public class ShipConstruct
{
    public List<Part> parts = new List<Part>();
    public List<Part> Parts => parts;
    public string shipName = "Untitled Space Craft";
    public string shipDescription = "";
    public EditorFacility shipFacility = EditorFacility.SPH;

    /// <summary>The craft file's node: ship values, then one PART node for each part.</summary>
    public ConfigNode SaveShip() => CraftFiles.Save(this);
}

public static class ShipConstruction
{
    public static ConfigNode ShipConfig;
}

public class EditorLogic : MonoBehaviour
{
    public static EditorLogic fetch { get; private set; }
    public ShipConstruct ship = new ShipConstruct();
    public static Part RootPart => fetch?.ship?.parts.FirstOrDefault();
    public static Part SelectedPart { get; set; }
    public string symmetryMode = "0";
    public int symmetryMethod;

    void Awake() { fetch = this; }
    void OnDestroy() { if (fetch == this) fetch = null; }

    /// <summary>Replaces the editor's ship with the craft in the file, then fires onEditorLoad.</summary>
    public static ShipConstruct LoadShipFromFile(string path)
    {
        var node = ConfigNode.Load(path);
        if (node == null || fetch == null) return null;
        foreach (var p in fetch.ship.parts) if (p) UnityEngine.Object.Destroy(p.gameObject);
        var ship = CraftFiles.Build(node, PartModule.StartState.Editor);
        fetch.ship = ship;
        SelectedPart = null;
        GameEvents.onEditorLoad.Fire(ship, KSP.UI.Screens.CraftBrowserDialog.LoadType.Normal);
        return ship;
    }
}

public static class FlightDriver
{
    public enum StartupBehaviours { NEW_FROM_FILE = 0, NEW_FROM_CRAFT_NODE = 1, RESUME_SAVED_FILE = 2, RESUME_SAVED_CACHE = 3 }
    public static StartupBehaviours StartupBehaviour = StartupBehaviours.NEW_FROM_FILE;
    public static string newShipToLoadPath;
}

public class ProtoVessel
{
    public ConfigNode node;
    public string vesselName;
    public ProtoVessel(ConfigNode node) { this.node = node; vesselName = node?.GetValue("name"); }
}

public class Vessel : MonoBehaviour
{
    public List<Part> parts = new List<Part>();
    public Part rootPart;
    public bool loaded = true;
    public string vesselName = "";
}

public static class FlightGlobals
{
    public static List<Vessel> Vessels = new List<Vessel>();
    public static Vessel ActiveVessel;
    public static bool FindLoadedPart(uint persistentId, out Part part)
    {
        part = Vessels.Where(v => v && v.loaded).SelectMany(v => v.parts).FirstOrDefault(p => p && p.persistentId == persistentId);
        return part != null;
    }
}

/// <summary>Reads and writes craft files: parts made from their definitions, placed, linked and
/// handed their MODULE nodes. The game helper fills this in.</summary>
public static class CraftFiles
{
    public static ConfigNode Save(ShipConstruct ship) => throw new NotImplementedException("stand-in: craft save");
    public static ShipConstruct Build(ConfigNode craft, PartModule.StartState state) => throw new NotImplementedException("stand-in: craft build");
}

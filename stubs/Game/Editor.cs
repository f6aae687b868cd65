// Stand-in for the game: the vehicle editor with its ship, craft files, the flight scene's vessels and
// vessels loaded from a save, and the scene set-up that the game does on each scene change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

public enum EditorFacility { None = 0, VAB = 1, SPH = 2 }
public enum SymmetryMethod { Radial = 0, Mirror = 1 }

public static class EditorDriver
{
    public static EditorFacility editorFacility = EditorFacility.SPH;
    /// <summary>The craft the editor loads when it starts; null for an empty editor.</summary>
    internal static string shipToLoad;

    /// <summary>Enters the editor of that facility and loads the craft file there.</summary>
    public static void StartAndLoadVessel(string craftPath, EditorFacility facility)
    {
        editorFacility = facility;
        shipToLoad = craftPath;
        HighLogic.LoadScene(GameScenes.EDITOR);
    }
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
    /// <summary>The craft node a flight starts from when FlightDriver says NEW_FROM_CRAFT_NODE.</summary>
    public static ConfigNode ShipConfig;
}

public class EditorLogic : MonoBehaviour
{
    public static EditorLogic fetch { get; private set; }
    public ShipConstruct ship = new ShipConstruct();
    public static Part RootPart => fetch != null && fetch.ship != null ? fetch.ship.parts.FirstOrDefault() : null;
    public static Part SelectedPart { get; set; }
    /// <summary>Symmetry copies minus one, and how they are placed.</summary>
    public int symmetryMode;
    public SymmetryMethod symmetryMethod;

    void Awake()
    {
        fetch = this;
        symmetryMethod = EditorDriver.editorFacility == EditorFacility.SPH ? SymmetryMethod.Mirror : SymmetryMethod.Radial;
    }
    void OnDestroy() { if (fetch == this) { fetch = null; SelectedPart = null; } }

    /// <summary>The editor's start: the craft it was entered with is loaded.</summary>
    void Start()
    {
        if (!string.IsNullOrEmpty(EditorDriver.shipToLoad)) LoadShipFromFile(EditorDriver.shipToLoad);
    }

    /// <summary>Replaces the editor's ship with the craft in the file, then fires onEditorLoad. A craft that names a
    /// part the game doesn't have is not loaded.</summary>
    public static ShipConstruct LoadShipFromFile(string path)
    {
        var node = ConfigNode.Load(path);
        if (node == null || fetch == null) { Debug.LogError("[EditorLogic] cannot load craft " + path); return null; }
        var ship = CraftFiles.Build(node);
        if (ship == null) return null;
        foreach (var p in fetch.ship.parts) if (p) Destroy(p.gameObject);
        fetch.ship = ship;
        SelectedPart = null;
        EditorDriver.shipToLoad = path;
        Debug.Log("[ShipConstruction] loaded \"" + ship.shipName + "\" (" + ship.parts.Count + " parts) from " + path);
        CraftFiles.Start(ship.parts, PartModule.StartState.Editor);
        GameEvents.onEditorLoad.Fire(ship, KSP.UI.Screens.CraftBrowserDialog.LoadType.Normal);
        return ship;
    }

    /// <summary>The editor's re-root tool: the part becomes the root, the parent links between it and the old root
    /// turn round, and the edit is announced as the editor announces it.</summary>
    public void Reroot(Part newRoot)
    {
        if (newRoot == null || !ship.parts.Contains(newRoot) || newRoot == RootPart) return;
        var chain = new List<Part>();
        for (var p = newRoot; p != null; p = p.parent) chain.Add(p);
        newRoot.transform.SetParent(null, true);
        newRoot.parent = null;
        for (int i = 1; i < chain.Count; i++)
        {
            chain[i].children.Remove(chain[i - 1]);
            CraftFiles.Attach(chain[i], chain[i - 1]);
        }
        ship.parts.Remove(newRoot);
        ship.parts.Insert(0, newRoot);
        GameEvents.onEditorPartEvent.Fire(ConstructionEventType.PartRootSelected, newRoot);
        GameEvents.onEditorShipModified.Fire(ship);
    }

    /// <summary>Saves the ship as the game's auto-saved craft and starts a flight with it.</summary>
    public void launchVessel()
    {
        string path = Path.Combine(KSPUtil.ApplicationRootPath, "saves", "default", "Ships", ship.shipFacility.ToString(), "Auto-Saved Ship.craft");
        ship.SaveShip().Save(path);
        FlightDriver.StartWithNewLaunch(path);
    }
}

public static class FlightDriver
{
    public enum StartupBehaviours { NEW_FROM_FILE = 0, NEW_FROM_CRAFT_NODE = 1, RESUME_SAVED_FILE = 2, RESUME_SAVED_CACHE = 3 }
    public static StartupBehaviours StartupBehaviour = StartupBehaviours.NEW_FROM_FILE;
    public static string newShipToLoadPath;
    /// <summary>The save file and vessel a resumed flight starts from.</summary>
    internal static string saveToLoad;
    internal static int vesselToFocus;

    /// <summary>A launch from a craft file: the flight scene builds the vessel from whatever file
    /// newShipToLoadPath names once the scene change has been announced.</summary>
    public static void StartWithNewLaunch(string craftPath)
    {
        StartupBehaviour = StartupBehaviours.NEW_FROM_FILE;
        newShipToLoadPath = craftPath;
        HighLogic.LoadScene(GameScenes.FLIGHT);
    }

    /// <summary>A flight resumed from a save file (its VESSEL nodes, at any depth), focused on one vessel.</summary>
    public static void StartAndFocusVessel(string saveFile, int vesselIndex)
    {
        StartupBehaviour = StartupBehaviours.RESUME_SAVED_FILE;
        saveToLoad = saveFile;
        vesselToFocus = vesselIndex;
        HighLogic.LoadScene(GameScenes.FLIGHT);
    }

    /// <summary>The flight scene's start: the launched craft or the saved vessels are loaded.</summary>
    internal static void StartFlight()
    {
        FlightGlobals.Vessels.Clear();
        FlightGlobals.ActiveVessel = null;
        if (StartupBehaviour == StartupBehaviours.RESUME_SAVED_FILE)
        {
            var save = ConfigNode.Load(saveToLoad);
            if (save == null) { Debug.LogError("[FlightDriver] cannot read save " + saveToLoad); return; }
            var vessels = AllVessels(save).ToList();
            for (int i = 0; i < vessels.Count; i++)
            {
                var v = new ProtoVessel(vessels[i]).Load();
                if (v != null && (i == vesselToFocus || FlightGlobals.ActiveVessel == null)) FlightGlobals.ActiveVessel = v;
            }
            return;
        }
        ConfigNode craft = StartupBehaviour == StartupBehaviours.NEW_FROM_CRAFT_NODE ? ShipConstruction.ShipConfig : ConfigNode.Load(newShipToLoadPath);
        if (craft == null) { Debug.LogError("[FlightDriver] no craft to launch at " + newShipToLoadPath); return; }
        var ship = CraftFiles.Build(craft);
        if (ship == null) return;
        var vessel = Vessel.Make(ship.shipName, ship.parts);
        FlightGlobals.ActiveVessel = vessel;
        Debug.Log("[FlightDriver] launched \"" + vessel.vesselName + "\" (" + vessel.parts.Count + " parts) from " +
            (StartupBehaviour == StartupBehaviours.NEW_FROM_CRAFT_NODE ? "a craft node" : newShipToLoadPath));
        CraftFiles.Start(ship.parts, PartModule.StartState.PreLaunch | PartModule.StartState.Landed);
        GameEvents.onVesselLoaded.Fire(vessel);
    }

    static IEnumerable<ConfigNode> AllVessels(ConfigNode n)
    {
        foreach (var c in n.nodes)
        {
            if (c.name == "VESSEL") yield return c;
            else foreach (var v in AllVessels(c)) yield return v;
        }
    }
}

/// <summary>A vessel as a save file holds it. Made from its VESSEL node: onProtoVesselLoad is fired with the node
/// before anything is read from it, then Load builds the parts.</summary>
public class ProtoVessel
{
    public ConfigNode node;
    public string vesselName;
    public Vessel vesselRef;

    public ProtoVessel(ConfigNode node)
    {
        this.node = node;
        GameEvents.onProtoVesselLoad.Fire(new GameEvents.FromToAction<ProtoVessel, ConfigNode>(this, node));
        vesselName = node?.GetValue("name");
    }

    /// <summary>Builds the vessel's parts from its PART nodes (part name, parent index, position and rotation
    /// relative to the vessel, modules), starts them and fires onVesselLoaded.</summary>
    public Vessel Load()
    {
        var nodes = node.GetNodes("PART");
        var parts = new List<Part>();
        foreach (var pn in nodes)
        {
            var ap = PartLoader.getPartInfoByName(pn.GetValue("name"));
            if (ap == null) { Debug.LogError("[ProtoVessel] " + vesselName + ": no part named " + pn.GetValue("name")); parts.Add(null); continue; }
            var p = CraftFiles.MakePart(ap, pn.GetValue("cid"), pn.GetValue("persistentId"));
            p.transform.position = ConfigNode.ParseVector3(pn.GetValue("position"));
            p.transform.rotation = ConfigNode.ParseQuaternion(pn.GetValue("rotation"));
            parts.Add(p);
        }
        for (int i = 0; i < nodes.Length; i++)
        {
            if (parts[i] == null) continue;
            if (int.TryParse(nodes[i].GetValue("parent"), out int parent) && parent >= 0 && parent < parts.Count && parent != i && parts[parent] != null)
                CraftFiles.Attach(parts[i], parts[parent]);
            CraftFiles.LoadModules(parts[i], nodes[i]);
        }
        int.TryParse(node.GetValue("root"), out int root);
        var rootPart = root >= 0 && root < parts.Count ? parts[root] : null;
        parts = parts.Where(p => p != null).ToList();
        if (parts.Count == 0) return null;
        rootPart = rootPart ?? parts[0];
        parts.Remove(rootPart);
        parts.Insert(0, rootPart);
        vesselRef = Vessel.Make(vesselName ?? "Vessel", parts);
        Debug.Log("[ProtoVessel] loaded \"" + vesselRef.vesselName + "\" (" + parts.Count + " parts)");
        CraftFiles.Start(parts, Situation(node.GetValue("sit")));
        GameEvents.onVesselLoaded.Fire(vesselRef);
        return vesselRef;
    }

    static PartModule.StartState Situation(string sit)
    {
        switch (sit)
        {
            case "PRELAUNCH": return PartModule.StartState.PreLaunch | PartModule.StartState.Landed;
            case "LANDED": return PartModule.StartState.Landed;
            case "SPLASHED": return PartModule.StartState.Splashed;
            case "SUB_ORBITAL": return PartModule.StartState.SubOrbital;
            case "ORBITING": case "ESCAPING": return PartModule.StartState.Orbital;
            case "DOCKED": return PartModule.StartState.Docked;
            default: return PartModule.StartState.Flying;
        }
    }
}

public class Vessel : MonoBehaviour
{
    public List<Part> parts = new List<Part>();
    public Part rootPart;
    public bool loaded = true;
    public string vesselName = "";

    /// <summary>A loaded vessel on its root part's object, holding the parts.</summary>
    internal static Vessel Make(string name, List<Part> parts)
    {
        var v = parts[0].gameObject.AddComponent<Vessel>();
        v.vesselName = name;
        v.parts = parts;
        v.rootPart = parts[0];
        foreach (var p in parts) p.vessel = v;
        FlightGlobals.Vessels.Add(v);
        return v;
    }

    void OnDestroy() => FlightGlobals.Vessels.Remove(this);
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

/// <summary>Reads and writes craft files: parts made from their definitions' prefabs, placed, linked and
/// handed their MODULE nodes; and the craft node of a ship, one PART node per part.</summary>
public static class CraftFiles
{
    static uint nextId = 4000000000u;
    static readonly HashSet<uint> persistentIds = new HashSet<uint>();

    static uint Uint(string s) => uint.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;

    /// <summary>The craft node of a ship: ship values, then for each part (root first) its id, place, links and modules.</summary>
    public static ConfigNode Save(ShipConstruct ship)
    {
        var craft = new ConfigNode("ShipConstruct");
        craft.AddValue("ship", ship.shipName);
        craft.AddValue("version", "1.12.5");
        craft.AddValue("description", ship.shipDescription);
        craft.AddValue("type", ship.shipFacility.ToString());
        var live = ship.parts.Where(p => p).ToList();
        if (live.Count > 0)
        {
            var b = new Bounds(live[0].transform.position, Vector3.zero);
            foreach (var r in live.SelectMany(p => p.FindModelComponents<Renderer>())) b.Encapsulate(r.bounds);
            craft.AddValue("size", ConfigNode.WriteVector(b.size));
        }
        foreach (var p in live)
        {
            var n = craft.AddNode("PART");
            n.AddValue("part", Id(p));
            n.AddValue("partName", "Part");
            n.AddValue("persistentId", p.persistentId);
            n.AddValue("pos", ConfigNode.WriteVector(p.transform.position));
            n.AddValue("attPos", "0,0,0");
            n.AddValue("attPos0", ConfigNode.WriteVector(p.parent != null ? p.transform.localPosition : p.transform.position));
            n.AddValue("rot", ConfigNode.WriteQuaternion(p.transform.rotation));
            n.AddValue("attRot", "0,0,0,1");
            n.AddValue("attRot0", ConfigNode.WriteQuaternion(p.parent != null ? p.transform.localRotation : p.transform.rotation));
            n.AddValue("mir", "1,1,1");
            n.AddValue("symMethod", "Mirror");
            n.AddValue("istg", "-1");
            n.AddValue("dstg", "0");
            n.AddValue("sidx", "-1");
            n.AddValue("sqor", "-1");
            n.AddValue("sepI", "-1");
            n.AddValue("attm", p.surfaceParent != null ? "1" : "0");
            foreach (var child in p.children.Where(c => c && live.Contains(c))) n.AddValue("link", Id(child));
            foreach (var link in p.stackLinks.Where(l => l.Value && live.Contains(l.Value))) n.AddValue("attN", link.Key + "," + Id(link.Value));
            if (p.surfaceParent && live.Contains(p.surfaceParent)) n.AddValue("srfN", "srfAttach," + Id(p.surfaceParent));
            foreach (var m in p.Modules)
                if (m) m.Save(n.AddNode("MODULE"));
        }
        return craft;
    }

    static string Id(Part p) => p.partInfo.name + "_" + p.craftID;

    /// <summary>The parts of a craft node, made, placed, linked and loaded but not yet started; null when the
    /// craft names a part the game doesn't have.</summary>
    public static ShipConstruct Build(ConfigNode craft)
    {
        var nodes = craft.GetNodes("PART");
        var missing = nodes.Select(n => Name(n.GetValue("part"))).Where(n => PartLoader.getPartInfoByName(n) == null).Distinct().ToList();
        if (missing.Count > 0)
        {
            Debug.LogError("[ShipConstruction] craft " + craft.GetValue("ship") + " has missing parts: " + string.Join(", ", missing));
            return null;
        }
        var ship = new ShipConstruct { shipName = craft.GetValue("ship") ?? "Untitled Space Craft", shipDescription = craft.GetValue("description") ?? "" };
        if (Enum.TryParse(craft.GetValue("type"), out EditorFacility facility)) ship.shipFacility = facility;
        var byId = new Dictionary<string, Part>();
        foreach (var n in nodes)
        {
            string id = n.GetValue("part");
            var p = MakePart(PartLoader.getPartInfoByName(Name(id)), id.Substring(id.LastIndexOf('_') + 1), n.GetValue("persistentId"));
            p.transform.position = ConfigNode.ParseVector3(n.GetValue("pos"));
            p.transform.rotation = ConfigNode.ParseQuaternion(n.GetValue("rot"));
            byId[id] = p;
            ship.parts.Add(p);
        }
        foreach (var n in nodes)
        {
            var p = byId[n.GetValue("part")];
            foreach (var link in n.GetValues("link"))
                if (byId.TryGetValue(link.Trim(), out var child)) Attach(child, p);
            foreach (var att in n.GetValues("attN"))
            {
                var bits = att.Split(',');
                if (bits.Length > 1 && byId.TryGetValue(bits[1].Split('|')[0].Trim(), out var other)) p.stackLinks.Add(new KeyValuePair<string, Part>(bits[0].Trim(), other));
            }
            var srf = (n.GetValue("srfN") ?? "").Split(',');
            if (srf.Length > 1 && byId.TryGetValue(srf[1].Split('|')[0].Trim(), out var host)) p.surfaceParent = host;
        }
        foreach (var n in nodes) LoadModules(byId[n.GetValue("part")], n);
        return ship;
    }

    static string Name(string id) => id == null || id.LastIndexOf('_') < 0 ? id : id.Substring(0, id.LastIndexOf('_'));

    /// <summary>A part made from its definition's prefab, with all the prefab's modules (those added at run time too).</summary>
    public static Part MakePart(AvailablePart ap, string craftId, string persistentId)
    {
        var p = UnityEngine.Object.Instantiate(ap.partPrefab);
        p.name = ap.name;
        p.partInfo = ap;
        uint cid = Uint(craftId), pid = Uint(persistentId);
        p.craftID = cid != 0 ? cid : nextId++;
        if (pid == 0 || persistentIds.Contains(pid)) pid = nextId++;
        persistentIds.Add(pid);
        p.persistentId = pid;
        foreach (var m in p.GetComponents<PartModule>()) { m.part = p; p.Modules.Add(m); }
        p.gameObject.SetActive(true);
        return p;
    }

    internal static void Attach(Part child, Part parent)
    {
        child.parent = parent;
        if (!parent.children.Contains(child)) parent.children.Add(child);
        child.transform.SetParent(parent.transform, true);
    }

    /// <summary>Each MODULE node goes to the part's module of that name at the same index, else the first unloaded one
    /// of that name; the module reads its fields and then OnLoad.</summary>
    internal static void LoadModules(Part p, ConfigNode partNode)
    {
        var done = new HashSet<PartModule>();
        var modules = partNode.GetNodes("MODULE");
        for (int i = 0; i < modules.Length; i++)
        {
            string name = modules[i].GetValue("name");
            PartModule m = i < p.Modules.Count && p.Modules[i].moduleName == name && !done.Contains(p.Modules[i]) ? p.Modules[i]
                : p.Modules.FirstOrDefault(x => x.moduleName == name && !done.Contains(x));
            if (m == null) { Debug.LogWarning("[Part] " + p.name + ": no module " + name + " to load"); continue; }
            done.Add(m);
            m.Load(modules[i]);
        }
    }

    /// <summary>The parts' modules are started once every part is in place.</summary>
    public static void Start(List<Part> parts, PartModule.StartState state)
    {
        foreach (var p in parts.ToArray())
            foreach (var m in p.Modules)
            {
                try { m.OnStart(state); }
                catch (Exception e) { Debug.LogException(e); }
            }
    }
}

/// <summary>What the game builds for each scene before its add-ons start (editor: the editor, a camera, the app
/// launcher and the UI master; flight: a camera, the launcher and the UI master), and the scene's own start
/// once they are made.</summary>
internal static class GameScenesSetUp
{
    internal static void Build(GameScenes scene)
    {
        if (scene != GameScenes.EDITOR && scene != GameScenes.FLIGHT) return;
        var camera = new GameObject(scene == GameScenes.EDITOR ? "Main Camera" : "Camera 00").AddComponent<Camera>();
        camera.transform.position = new Vector3(9f, 6f, -12f);
        camera.transform.rotation = Quaternion.LookRotation(-camera.transform.position);
        camera.farClipPlane = 5000f;
        new GameObject("UIMaster").AddComponent<KSP.UI.UIMasterController>();
        new GameObject("ApplicationLauncher").AddComponent<KSP.UI.Screens.ApplicationLauncher>();
        if (scene == GameScenes.EDITOR) new GameObject("EditorLogic").AddComponent<EditorLogic>();
    }

    internal static void Started(GameScenes scene)
    {
        if (scene == GameScenes.FLIGHT) FlightDriver.StartFlight();
    }
}

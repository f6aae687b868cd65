// Stand-in for the game: part definitions, parts, part modules and the game database of config files.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class KSPField : Attribute
{
    public bool isPersistant;
    public string guiName;
    public bool guiActive, guiActiveEditor;
}

public enum PartStates { IDLE = 0, ACTIVE = 1, DEACTIVATED = 2, DEAD = 3, PLACEMENT = 4 }

public class AvailablePart
{
    public string name;
    public string title;
    public string partUrl;
    public ConfigNode partConfig;
    public Part partPrefab;
    public string category;
}

public static class PartLoader
{
    public static List<AvailablePart> LoadedPartsList = new List<AvailablePart>();
    public static AvailablePart getPartInfoByName(string name) => LoadedPartsList.FirstOrDefault(p => p.name == name);
}

/// <summary>The config nodes of every .cfg file under GameData, with the file's url.</summary>
public class GameDatabase
{
    public static GameDatabase Instance { get; private set; } = new GameDatabase();
    public class UrlConfig
    {
        public string url, name, type;
        public ConfigNode config;
    }
    public readonly List<UrlConfig> root = new List<UrlConfig>();

    /// <summary>Reads every .cfg file under the game's GameData folder.</summary>
    public static void Load()
    {
        var db = new GameDatabase();
        string data = Path.Combine(KSPUtil.ApplicationRootPath, "GameData");
        if (Directory.Exists(data))
            foreach (var file in Directory.GetFiles(data, "*.cfg", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                string rel = file.Substring(data.Length + 1).Replace('\\', '/');
                string dir = Path.GetDirectoryName(rel)?.Replace('\\', '/') ?? "";
                var parsed = ConfigNode.Load(file);
                if (parsed == null) continue;
                foreach (var n in parsed.nodes)
                    db.root.Add(new UrlConfig { url = (dir.Length > 0 ? dir + "/" : "") + Path.GetFileNameWithoutExtension(rel) + "/" + (n.GetValue("name") ?? n.name), name = n.GetValue("name") ?? n.name, type = n.name, config = n });
            }
        Instance = db;
    }

    public ConfigNode[] GetConfigNodes(string typeName) => root.Where(u => u.type == typeName).Select(u => u.config).ToArray();
    public UrlConfig[] GetConfigs(string typeName) => root.Where(u => u.type == typeName).ToArray();
}

public class PartModuleList : IEnumerable<PartModule>
{
    readonly List<PartModule> list = new List<PartModule>();
    public int Count => list.Count;
    public PartModule this[int i] => list[i];
    public PartModule this[string name] => list.FirstOrDefault(m => m.moduleName == name);
    public bool Contains(string name) => list.Any(m => m != null && m.moduleName == name);
    public bool Contains<T>() where T : PartModule => list.Any(m => m is T);
    public T GetModule<T>() where T : PartModule => list.OfType<T>().FirstOrDefault();
    public List<T> GetModules<T>() where T : PartModule => list.OfType<T>().ToList();
    public void Add(PartModule m) => list.Add(m);
    public void Remove(PartModule m) => list.Remove(m);
    public IEnumerator<PartModule> GetEnumerator() => list.ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class Part : MonoBehaviour
{
    public AvailablePart partInfo;
    public PartModuleList Modules = new PartModuleList();
    public uint persistentId;
    public uint craftID;
    public Part parent;
    public List<Part> children = new List<Part>();
    public Vessel vessel;
    public ShipConstruct ship;
    public MaterialPropertyBlock mpb = new MaterialPropertyBlock();
    public int CrewCapacity;
    public PartStates State = PartStates.IDLE;
    public string partName => partInfo?.name;
    /// <summary>The attach node links read from or written to a craft file.</summary>
    public List<string> attachLinks = new List<string>();
    public string srfLink;

    static readonly Dictionary<string, Type> moduleTypes = new Dictionary<string, Type>();
    static Type ModuleType(string name)
    {
        if (moduleTypes.TryGetValue(name, out var t)) return t;
        var assemblies = new[] { typeof(Part).Assembly }.Concat(AssemblyLoader.loadedAssemblies.Select(a => a.assembly)).Distinct();
        foreach (var a in assemblies)
        {
            t = a.GetTypes().FirstOrDefault(x => x.Name == name && typeof(PartModule).IsAssignableFrom(x) && !x.IsAbstract);
            if (t != null) break;
        }
        moduleTypes[name] = t;
        return t;
    }

    /// <summary>Adds the module of that class name to this part; null when no class has the name.</summary>
    public PartModule AddModule(string moduleName, bool forceAwake)
    {
        var t = ModuleType(moduleName);
        if (t == null) { Debug.LogWarning("Cannot find a PartModule of typename '" + moduleName + "'"); return null; }
        var m = (PartModule)gameObject.AddComponent(t);
        m.part = this;
        m.moduleName = moduleName;
        Modules.Add(m);
        m.OnAwake();
        return m;
    }
    public PartModule AddModule(string moduleName) => AddModule(moduleName, false);
    public PartModule AddModule(ConfigNode node) => AddModule(node, false);
    public PartModule AddModule(ConfigNode node, bool forceAwake)
    {
        var m = AddModule(node.GetValue("name"), forceAwake);
        m?.Load(node);
        return m;
    }

    public T FindModuleImplementing<T>() where T : class => Modules.OfType<T>().FirstOrDefault();
    public List<T> FindModulesImplementing<T>() where T : class => Modules.OfType<T>().ToList();

    /// <summary>Components of the part's model (the "model" child and everything under it).</summary>
    public List<T> FindModelComponents<T>() where T : Component
    {
        var model = transform.Find("model");
        return model == null ? new List<T>() : model.gameObject.GetComponentsInChildren<T>(true).ToList();
    }
    public T FindModelComponent<T>() where T : Component => FindModelComponents<T>().FirstOrDefault();
    public Transform FindModelTransform(string name)
    {
        var model = transform.Find("model");
        return model?.Descendants().FirstOrDefault(t => t.name == name);
    }
}

public class PartModule : MonoBehaviour
{
    [Flags]
    public enum StartState { None = 0, Editor = 1, PreLaunch = 2, Landed = 4, Docked = 8, Flying = 16, Splashed = 32, SubOrbital = 64, Orbital = 128 }

    public Part part;
    public string moduleName;
    public bool isEnabled = true;
    public Vessel vessel => part?.vessel;

    public virtual void OnAwake() { }
    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnSave(ConfigNode node) { }
    public virtual void OnStart(StartState state) { }

    IEnumerable<FieldInfo> Fields() =>
        GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(f => f.GetCustomAttribute<KSPField>() != null);
    IEnumerable<FieldInfo> Persistent() => Fields().Where(f => f.GetCustomAttribute<KSPField>().isPersistant);

    /// <summary>Reads the module's fields from the node, then hands it to OnLoad.</summary>
    public void Load(ConfigNode node)
    {
        if (node == null) return;
        if (bool.TryParse(node.GetValue("isEnabled"), out bool e)) isEnabled = e;
        foreach (var f in Fields())
        {
            string v = node.GetValue(f.Name);
            if (v == null) continue;
            try
            {
                object value = f.FieldType == typeof(string) ? v
                    : f.FieldType == typeof(Vector3) ? ConfigNode.ParseVector3(v)
                    : f.FieldType.IsEnum ? Enum.Parse(f.FieldType, v)
                    : Convert.ChangeType(v, f.FieldType, System.Globalization.CultureInfo.InvariantCulture);
                f.SetValue(this, value);
            }
            catch (Exception) { }
        }
        OnLoad(node);
    }

    /// <summary>Writes the module's name, its persistent fields, then whatever OnSave adds.</summary>
    public void Save(ConfigNode node)
    {
        node.AddValue("name", moduleName ?? GetType().Name);
        node.AddValue("isEnabled", isEnabled);
        foreach (var f in Persistent()) node.AddValue(f.Name, f.GetValue(this));
        OnSave(node);
    }
}

public class ModuleCommand : PartModule { }
public class ModuleLiftingSurface : PartModule { }
public class ModuleJettison : PartModule
{
    [KSPField] public string jettisonName;
    public bool isJettisoned;
    public Transform jettisonTransform;
    public override void OnStart(StartState state)
    {
        if (!string.IsNullOrEmpty(jettisonName)) jettisonTransform = part.FindModelTransform(jettisonName);
    }
}
public class FlagDecal : PartModule
{
    [KSPField] public string textureQuadName = "";
}

/// <summary>One recolouring channel of that plug-in's texture sets: colour, specular, metallic, detail.</summary>
public struct RecoloringData
{
    public Color color;
    public float specular, metallic, detail;
}

/// <summary>Stand-in for the one other plug-in whose part module the painter reads by name: a part's
/// switchable texture set, with the section it colours and its recolouring data.</summary>
public class KSPTextureSwitch : PartModule
{
    [KSPField(isPersistant = true)] public string sectionName = "";
    [KSPField(isPersistant = true)] public string currentTextureSet = "";
    [KSPField(isPersistant = true)] public string persistentData = "";

    public string[] getSectionNames() => new[] { sectionName };

    /// <summary>The three channels (main, second, detail), kept in persistentData as
    /// "r,g,b,a,specular,metallic,detail" per channel joined by ';'; white where none is kept.</summary>
    public RecoloringData[] getSectionColors(string name)
    {
        var colours = new RecoloringData[3];
        string[] kept = (persistentData ?? "").Split(';');
        for (int c = 0; c < 3; c++)
        {
            float[] f = c < kept.Length ? kept[c].Split(',').Select(v => float.TryParse(v, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float x) ? x : float.NaN).ToArray() : new float[0];
            colours[c] = f.Length == 7 && !f.Any(float.IsNaN)
                ? new RecoloringData { color = new Color(f[0], f[1], f[2], f[3]), specular = f[4], metallic = f[5], detail = f[6] }
                : new RecoloringData { color = Color.white, detail = 1f };
        }
        return colours;
    }

    public void setSectionColors(string name, RecoloringData[] colors)
    {
        persistentData = string.Join(";", colors.Select(d => string.Join(",", new[] { d.color.r, d.color.g, d.color.b, d.color.a,
            d.specular, d.metallic, d.detail }.Select(v => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture)))));
    }
}

// Stand-in for the game: part definitions, parts, part modules and the game database of config files.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Models the game's part data. GameDatabase.Load reads each .cfg file under GameData into typed
/// config entries, and PartLoader.LoadParts turns each PART entry into an AvailablePart. Each
/// AvailablePart has an inactive prefab that persists across scenes, a primitive-mesh model and
/// modules created by class name. PartModule.Load and Save move KSPField fields between a module
/// and its MODULE node by reflection, so the database must be loaded before the parts. A few game
/// and plug-in modules are imitated with little or no behaviour.
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class KSPField : Attribute
{
    public bool isPersistant;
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

/// <summary>Part definitions made from the game database's PART nodes, each with its prefab: an inactive part kept
/// across scenes, its model built from the stand-in MODEL nodes, its modules made and loaded from the MODULE nodes.</summary>
public static class PartLoader
{
    public static List<AvailablePart> LoadedPartsList = new List<AvailablePart>();
    public static AvailablePart getPartInfoByName(string name) => LoadedPartsList.FirstOrDefault(p => p.name == name);

    /// <summary>Compiles every PART node of the database into a part definition.</summary>
    public static void LoadParts()
    {
        LoadedPartsList = new List<AvailablePart>();
        foreach (var url in GameDatabase.Instance.GetConfigs("PART"))
        {
            var cfg = url.config;
            var ap = new AvailablePart
            {
                // The game turns underscores into dots: craft files separate the name from the id with one.
                name = (cfg.GetValue("name") ?? "").Replace('_', '.'),
                title = cfg.GetValue("title") ?? cfg.GetValue("name"),
                category = cfg.GetValue("category") ?? "none",
                partUrl = url.url,
                partConfig = cfg
            };
            var go = new GameObject(ap.name);
            go.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(go);
            var prefab = go.AddComponent<Part>();
            prefab.partInfo = ap;
            int.TryParse(cfg.GetValue("CrewCapacity"), out prefab.CrewCapacity);
            PartModels.Build(prefab, cfg);
            ap.partPrefab = prefab;
            // Only MODULE nodes go onto the prefab. The game also compiles the part's RESOURCE
            // nodes and other part data into it, which is skipped here.
            foreach (var module in cfg.GetNodes("MODULE")) prefab.AddModule(module, true);
            LoadedPartsList.Add(ap);
        }
        Debug.Log("[PartLoader] " + LoadedPartsList.Count + " parts loaded");
    }
}

/// <summary>The stand-in's part models: the game's model files can't be read, so a part's MODEL nodes name
/// primitives instead: <c>primitive = cylinder | cone | box</c>, with <c>radius</c> (cylinder), <c>radiusBottom</c> and
/// <c>radiusTop</c> (cone), <c>height</c>, <c>size = x,y,z</c> (box), <c>sides</c>, <c>position</c>, <c>rotation</c> (Euler
/// degrees), <c>scale</c> and <c>name</c>. Each becomes a child of the part's "model" object with a mesh (normals,
/// uvs, tangents), a mesh filter, a renderer and a mesh collider.</summary>
public static class PartModels
{
    static Shader partShader;

    public static void Build(Part part, ConfigNode cfg)
    {
        var model = new GameObject("model");
        model.transform.SetParent(part.transform, false);
        int i = 0;
        foreach (var m in cfg.GetNodes("MODEL"))
        {
            var g = new GameObject(m.GetValue("name") ?? part.partInfo.name + "_mesh" + i++);
            g.transform.SetParent(model.transform, false);
            if (m.HasValue("position")) g.transform.localPosition = ConfigNode.ParseVector3(m.GetValue("position"));
            if (m.HasValue("rotation")) g.transform.localRotation = Quaternion.Euler(ConfigNode.ParseVector3(m.GetValue("rotation")));
            if (m.HasValue("scale")) g.transform.localScale = ConfigNode.ParseVector3(m.GetValue("scale"));
            var mesh = Primitive(m);
            mesh.name = g.name;
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = g.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = Material(m);
            g.AddComponent<MeshCollider>().sharedMesh = mesh;
        }
    }

    static Material Material(ConfigNode m)
    {
        if (partShader == null) partShader = Shader.Find("KSP/Bumped Specular");
        var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "part texture" };
        Color colour = m.HasValue("color") ? ConfigNode.ParseColor(m.GetValue("color")) : new Color(0.8f, 0.8f, 0.8f, 1f);
        var px = new Color32[16];
        for (int k = 0; k < px.Length; k++) px[k] = colour;
        texture.SetPixels32(px);
        texture.Apply();
        var material = new Material(partShader) { name = "part", mainTexture = texture };
        material.SetColor("_Color", Color.white);
        return material;
    }

    static float F(ConfigNode m, string key, float fallback) =>
        float.TryParse(m.GetValue(key), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : fallback;

    static Mesh Primitive(ConfigNode m)
    {
        var b = new MeshBuilder();
        int sides = Math.Max(3, (int)F(m, "sides", 16));
        float height = F(m, "height", 1);
        switch ((m.GetValue("primitive") ?? "box").Trim().ToLowerInvariant())
        {
            case "cylinder":
                float r = F(m, "radius", 0.625f);
                b.Tube(r, r, height, sides);
                break;
            case "cone":
                b.Tube(F(m, "radiusBottom", 0.625f), F(m, "radiusTop", 0f), height, sides);
                break;
            default:
                Vector3 size = m.HasValue("size") ? ConfigNode.ParseVector3(m.GetValue("size")) : Vector3.one;
                b.Box(size);
                break;
        }
        return b.Mesh();
    }

    /// <summary>Faces with their own vertices, wound clockwise seen from outside (the engine's front faces).</summary>
    sealed class MeshBuilder
    {
        readonly List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
        readonly List<Vector2> uv = new List<Vector2>();
        readonly List<int> tris = new List<int>();

        void Tri(int a, int b, int c, Vector3 outward)
        {
            if (Vector3.Dot(Vector3.Cross(v[b] - v[a], v[c] - v[a]), outward) >= 0) tris.AddRange(new[] { a, b, c });
            else tris.AddRange(new[] { a, c, b });
        }

        int Vertex(Vector3 p, Vector3 normal, Vector2 t) { v.Add(p); n.Add(normal.normalized); uv.Add(t); return v.Count - 1; }

        void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal)
        {
            int i0 = Vertex(a, normal, new Vector2(0, 0)), i1 = Vertex(b, normal, new Vector2(1, 0)),
                i2 = Vertex(c, normal, new Vector2(1, 1)), i3 = Vertex(d, normal, new Vector2(0, 1));
            Tri(i0, i1, i2, normal);
            Tri(i0, i2, i3, normal);
        }

        public void Box(Vector3 size)
        {
            Vector3 e = size * 0.5f;
            foreach (var axis in new[] { Vector3.right, Vector3.up, Vector3.forward })
                foreach (float sign in new[] { 1f, -1f })
                {
                    Vector3 normal = axis * sign;
                    Vector3 u = axis == Vector3.up ? Vector3.right : Vector3.up, w = Vector3.Cross(axis, u);
                    Vector3 c = Vector3.Scale(normal, e);
                    Vector3 du = Vector3.Scale(u, e), dw = Vector3.Scale(w, e);
                    Quad(c - du - dw, c + du - dw, c + du + dw, c - du + dw, normal);
                }
        }

        /// <summary>A cylinder or cone along y, centred on the origin, with caps.</summary>
        public void Tube(float bottom, float top, float height, int sides)
        {
            float y0 = -height / 2, y1 = height / 2;
            float slope = (bottom - top) / Math.Max(1e-6f, height);
            for (int s = 0; s <= sides; s++)
            {
                float a = s * 2 * Mathf.PI / sides;
                var dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                var normal = (dir + Vector3.up * slope).normalized;
                Vertex(dir * bottom + Vector3.up * y0, normal, new Vector2((float)s / sides, 0));
                Vertex(dir * top + Vector3.up * y1, normal, new Vector2((float)s / sides, 1));
            }
            for (int s = 0; s < sides; s++)
            {
                int a = s * 2, c = a + 2;
                float mid = (s + 0.5f) * 2 * Mathf.PI / sides;
                var outward = new Vector3(Mathf.Cos(mid), 0, Mathf.Sin(mid));
                if (bottom > 0 && top > 0) { Tri(a, c, a + 1, outward); Tri(a + 1, c, c + 1, outward); }
                else if (top <= 0) Tri(a, c, a + 1, outward);
                else Tri(a + 1, c, c + 1, outward);
            }
            Cap(bottom, y0, -1, sides);
            Cap(top, y1, 1, sides);
        }

        void Cap(float radius, float y, float sign, int sides)
        {
            if (radius <= 0) return;
            var normal = Vector3.up * sign;
            int centre = Vertex(new Vector3(0, y, 0), normal, new Vector2(0.5f, 0.5f));
            for (int s = 0; s <= sides; s++)
            {
                float a = s * 2 * Mathf.PI / sides;
                Vertex(new Vector3(Mathf.Cos(a) * radius, y, Mathf.Sin(a) * radius), normal, new Vector2(0.5f + Mathf.Cos(a) / 2, 0.5f + Mathf.Sin(a) / 2));
            }
            for (int s = 0; s < sides; s++) Tri(centre, centre + 1 + s, centre + 2 + s, normal);
        }

        public Mesh Mesh()
        {
            var mesh = new Mesh();
            mesh.SetVertices(v);
            mesh.SetNormals(n);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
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
    /// <summary>Stack links (attach node name and the part on it) and the surface link, kept for craft files.</summary>
    internal readonly List<KeyValuePair<string, Part>> stackLinks = new List<KeyValuePair<string, Part>>();
    internal Part surfaceParent;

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
        // Awake has run if the part is active; a prefab's module is woken when the caller forces it.
        if (forceAwake) EngineLoop.ForceAwake(m);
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

    protected void Awake()
    {
        if (part == null) part = GetComponent<Part>();
        if (string.IsNullOrEmpty(moduleName)) moduleName = GetType().Name;
    }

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

    /// <summary>Writes the module's name, its persistent fields, the (here empty) event, action and upgrade
    /// nodes, then whatever OnSave adds.</summary>
    public void Save(ConfigNode node)
    {
        node.AddValue("name", moduleName ?? GetType().Name);
        node.AddValue("isEnabled", isEnabled);
        foreach (var f in Persistent()) node.AddValue(f.Name, f.GetValue(this));
        node.AddNode("EVENTS");
        node.AddNode("ACTIONS");
        node.AddNode("UPGRADESAPPLIED");
        OnSave(node);
    }
}

/// <summary>
/// These two bodies are empty. In the game, ModuleCommand gives the vessel control and handles
/// crew, and ModuleLiftingSurface produces lift and drag.
/// </summary>
public class ModuleCommand : PartModule { }
public class ModuleLiftingSurface : PartModule { }
public class ModuleJettison : PartModule
{
    [KSPField] public string jettisonName;
    public bool isJettisoned;
    public Transform jettisonTransform;
    /// <summary>
    /// This only looks up the named transform. The game's module also shows or hides the shroud and
    /// throws it off in flight, which never happens here, so isJettisoned stays false.
    /// </summary>
    public override void OnStart(StartState state)
    {
        if (!string.IsNullOrEmpty(jettisonName)) jettisonTransform = part.FindModelTransform(jettisonName);
    }
}
/// <summary>
/// This only holds the quad's name. The game's module also puts the flag texture on that quad.
/// </summary>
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
    [KSPField] public string sectionName = "";
    [KSPField(isPersistant = true)] public string currentTextureSet = "";
    [KSPField(isPersistant = true)] public string persistentData = "";

    public string[] getSectionNames() => new[] { sectionName };

    /// <summary>The three channels (main, second, detail), kept in persistentData as
    /// "r,g,b,specular,metallic,detail" per channel joined by ';', as the crafts hold them; white where none is kept.</summary>
    public RecoloringData[] getSectionColors(string name)
    {
        var colours = new RecoloringData[3];
        string[] kept = (persistentData ?? "").Split(';');
        for (int c = 0; c < 3; c++)
        {
            float[] f = c < kept.Length ? kept[c].Split(',').Select(v => float.TryParse(v, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float x) ? x : float.NaN).ToArray() : new float[0];
            colours[c] = f.Length == 6 && !f.Any(float.IsNaN)
                ? new RecoloringData { color = new Color(f[0], f[1], f[2], 1f), specular = f[3], metallic = f[4], detail = f[5] }
                : new RecoloringData { color = Color.white, detail = 1f };
        }
        return colours;
    }

    public void setSectionColors(string name, RecoloringData[] colors)
    {
        persistentData = string.Join(";", colors.Select(d => string.Join(",", new[] { d.color.r, d.color.g, d.color.b,
            d.specular, d.metallic, d.detail }.Select(v => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture)))));
    }
}

/*
 * Builds the 3D preview of the craft and the overlays drawn over it. BuildSteps is consumed step
 * by step: it sizes four per-view canvases, restores saved paint, clones every readable part mesh
 * under one root, sorts renderers into glass and canopy, rasters each triangle into the canvas of
 * the view it faces, and then adds the camera and light. BuildCrisp and CropMesh show sharp
 * pictures by cutting each clone's per-view overlay submesh down to a picture's UV square;
 * UpdateCrisp picks the objects that get them and DropCrisp takes them away again. They
 * read cloneOrder, partIndex and the canvas arrays that BuildSteps fills, so they depend on a
 * finished build. Awake publishes the static Instance and loads the colour presets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace LiveryStudio
{
    public sealed partial class Paint3D : MonoBehaviour
    {
        /// <summary>
        /// Pads the object's view bounds by 4 pixels, builds crisp meshes for each small layer, and
        /// stores the result in crispShown[v][o.id], replacing any earlier entry even when no
        /// picture was found. Every created canvas, material, object and mesh is recorded in
        /// shown.owned.
        /// </summary>
        private CrispShown BuildCrisp(int v, PaintObject o, float gain, LiveryPainter painter, Color32[] scratch,
            byte[] scratchMaterials, Dictionary<Clone, OverlayData> cache)
        {
            var shown = new CrispShown { gain = gain };
            int left, bottom, right, top;
            BoundsInView(o, v, out left, out bottom, out right, out top);
            // Padding is clamped to the canvas; for example left = 2 gives x0 = 0, and right =
            // cw[v] - 2 gives x1 = cw[v] - 1.
            shown.x0 = Mathf.Clamp(left - 4, 0, cw[v] - 1);
            shown.y0 = Mathf.Clamp(bottom - 4, 0, ch[v] - 1);
            shown.x1 = Mathf.Clamp(right + 4, 0, cw[v] - 1);
            shown.y1 = Mathf.Clamp(top + 4, 0, ch[v] - 1);
            // An empty set is handed to SmallLayers when FrontOnly holds, and afterwards only
            // clones whose part id it contains are kept; null means no such filter.
            var onlyParts = FrontOnly(o, v) ? new HashSet<int>() : null;
            foreach (var layer in SmallLayers(o, gain, v, painter, scratch, scratchMaterials, onlyParts))
            {
                shown.pictures++;
                shown.owned.Add(layer.canvas);
                var allowed = painter.AllowedParts(layer, partIndex);
                // The lower-left corner of the layer's square in UV space; with offset (0,0) and
                // scale 0.2 it is (0.4,0.4), so the square covers 0.4 to 0.6 on both axes.
                var corner = layer.offset + Vector2.one * (0.5f - layer.scale * 0.5f);
                Material material = null;
                foreach (var clone in cloneOrder)
                {
                    // allowed is indexed by partId - 1 because part ids are 1-based, taken from
                    // partIndex.Count after each add in BuildSteps.
                    if (!clone.paintable || clone.skin == null || !allowed[clone.partId - 1]) continue;
                    if (onlyParts != null && !onlyParts.Contains(clone.partId)) continue;
                    var cropped = CropMesh(clone, v, corner, layer.scale, cache);
                    if (cropped == null) continue;
                    // One material per layer, made from the first clone that yields a cropped
                    // mesh; layers that touch no clone create none, and later clones reuse it even
                    // if their own skin[v] differs.
                    if (material == null)
                    {
                        material = new Material(clone.skin[v]) { mainTexture = layer.canvas };
                        shown.materials.Add(material);
                        shown.owned.Add(material);
                    }
                    var crisp = new GameObject("crisp");
                    crisp.layer = CloneLayer;
                    crisp.transform.SetParent(clone.tf, false);
                    crisp.AddComponent<MeshFilter>().sharedMesh = cropped;
                    var crispRenderer = crisp.AddComponent<MeshRenderer>();
                    crispRenderer.sharedMaterial = material;
                    crispRenderer.shadowCastingMode = ShadowCastingMode.Off;
                    crispRenderer.receiveShadows = false;
                    shown.owned.Add(crisp);
                    shown.owned.Add(cropped);
                }
            }
            crispShown[v][o.id] = shown;
            if (shown.pictures > 0)
            {
                // Copies of cx[v] and cmi[v] are taken only the first time a view gets pictures,
                // and later builds keep that first copy.
                if (shownPx[v] == null)
                {
                    shownPx[v] = (Color32[])cx[v].Clone();
                    shownMi[v] = (byte[])cmi[v].Clone();
                }
                ShowRect(v, shown.x0, shown.y0, shown.x1, shown.y1, 1);
            }
            return shown;
        }

        /// <summary>
        /// Gives each flat object whose own pixels are finer than its view's canvas, by
        /// CrispLeastGain or more, a crisp picture at that gain, for up to CrispBudgetMs a frame and
        /// never while the left button is held. An object that has one at the same gain is left as
        /// it is; the pictures go again through DropCrisp when their box is recomposed.
        /// </summary>
        private void UpdateCrisp()
        {
            LiveryPainter painter = LiveryPainter.Instance;
            if (MouseHeld || painter == null) return;
            // The clock and the overlay cache are made for the first picture to build; most frames have none.
            System.Diagnostics.Stopwatch timer = null;
            Dictionary<Clone, OverlayData> cache = null;
            foreach (PaintObject o in paintObjects)
            {
                if (!o.visible || o.src == null || o.wrap != null || o.widthM <= 0f) continue;
                float gain = o.sw / (o.widthM * PxPerM(o.view));
                CrispShown shown;
                if (gain < CrispLeastGain || crispShown[o.view].TryGetValue(o.id, out shown) && shown.gain == gain) continue;
                if (cache == null)
                {
                    timer = System.Diagnostics.Stopwatch.StartNew();
                    cache = new Dictionary<Clone, OverlayData>();
                }
                DropCrisp(o.view, o.id);
                BuildCrisp(o.view, o, gain, painter, null, null, cache);
                if (timer.ElapsedMilliseconds > CrispBudgetMs) return;
            }
        }

        /// <summary>
        /// Drops view v's crisp pictures whose padded box shares a pixel with the inclusive box
        /// x0..x1 by y0..y1, as a recompose there may have moved or changed their objects, and
        /// shows each box from the composite again.
        /// </summary>
        private void DropCrisp(int v, int x0, int y0, int x1, int y1)
        {
            foreach (KeyValuePair<int, CrispShown> entry in new List<KeyValuePair<int, CrispShown>>(crispShown[v]))
                if (entry.Value.x0 <= x1 && x0 <= entry.Value.x1 && entry.Value.y0 <= y1 && y0 <= entry.Value.y1)
                    DropCrisp(v, entry.Key);
        }

        private void DropCrisp(int v, int id)
        {
            CrispShown shown;
            if (!crispShown[v].TryGetValue(id, out shown)) return;
            crispShown[v].Remove(id);
            foreach (UnityEngine.Object owned in shown.owned) if (owned != null) Destroy(owned);
            ShowRect(v, shown.x0, shown.y0, shown.x1, shown.y1, 1);
        }

        // The part of a clone's overlay for one view that falls inside the
        // picture's square, with the picture's own texture coordinates.
        private Mesh CropMesh(Clone clone, int v, Vector2 corner, float share, Dictionary<Clone, OverlayData> cache)
        {
            // Returns null when the overlay has no submesh for view v, that submesh is empty, or
            // no triangle reaches the square.
            var overlay = clone.overlay;
            if (overlay.subMeshCount <= v || overlay.GetIndexCount(v) == 0) return null;
            OverlayData data;
            // Vertex data and lift directions are computed once per clone for the life of the
            // cache dictionary the caller passes in.
            if (!cache.TryGetValue(clone, out data))
            {
                data = new OverlayData
                {
                    verts = overlay.vertices, normals = overlay.normals, uvs = overlay.uv,
                    lift = LiftDirections.For(overlay.vertices, overlay.normals)
                };
                cache[clone] = data;
            }
            var tris = overlay.GetTriangles(v);
            var uvs = data.uvs;
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var uv = new List<Vector2>();
            var scale = clone.tf.localScale;
            // The offset is divided by the clone's mean scale so that, once the clone's scale is
            // applied, it stays near 0.0006 in world units; scale (2,2,2) gives 0.0003 locally.
            // The 0.01 floor stops tiny scales from producing a huge lift.
            var lift = 0.0006f / Mathf.Max(0.01f, (scale.x + scale.y + scale.z) / 3f);
            // Lift and normals are used only when there is one normal per vertex; otherwise
            // vertices stay in place and the mesh gets no normals.
            var hasNormals = data.normals.Length == data.verts.Length;
            for (var t = 0; t + 2 < tris.Length; t += 3)
            {
                var a = uvs[tris[t]];
                var b = uvs[tris[t + 1]];
                var c = uvs[tris[t + 2]];
                // A bounding-box test in UV space, so a triangle that only partly overlaps is kept
                // whole and its remapped UVs can fall outside 0 to 1.
                if (Mathf.Max(a.x, b.x, c.x) < corner.x || Mathf.Min(a.x, b.x, c.x) > corner.x + share ||
                    Mathf.Max(a.y, b.y, c.y) < corner.y || Mathf.Min(a.y, b.y, c.y) > corner.y + share) continue;
                for (var k = 0; k < 3; k++)
                {
                    var i = tris[t + k];
                    verts.Add(data.verts[i] + (hasNormals ? data.lift[i] : Vector3.zero) * lift);
                    normals.Add(hasNormals ? data.normals[i] : Vector3.zero);
                    // Remaps into the picture's own 0 to 1 range; with corner (0.4,0.4) and share
                    // 0.2, UV (0.5,0.45) becomes (0.5,0.25).
                    uv.Add((uvs[i] - corner) / share);
                }
            }
            if (verts.Count == 0) return null;
            // Vertices are not shared: each kept triangle owns three, so indices run 0, 1, 2, and
            // so on, and 32-bit indices allow more than 65535 of them.
            var indices = new int[verts.Count];
            for (var i = 0; i < indices.Length; i++) indices[i] = i;
            var mesh = new Mesh { indexFormat = IndexFormat.UInt32 };
            mesh.SetVertices(verts);
            if (hasNormals) mesh.SetNormals(normals);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(indices, 0);
            return mesh;
        }

        public static Paint3D Instance { get; private set; }
        /// <summary>
        /// The last Paint3D to wake becomes Instance; ResetDraft runs before LoadPresets, and the
        /// preferences are read last.
        /// </summary>
        private void Awake() { Instance = this; ResetDraft(); LoadPresets(); LoadPrefs(); }

        private static string StampDir
        {
            get
            {
                var root = Path.Combine(KSPUtil.ApplicationRootPath, "GameData/LiveryStudio");
                var plugins = Path.Combine(root, "PluginData/Stamps");
                var legacy = Path.Combine(root, "Stamps");
                // Prefers PluginData/Stamps and falls back to the older Stamps folder only when
                // PluginData is missing and the older folder exists; if neither exists, the
                // PluginData path is returned.
                return Directory.Exists(plugins) || !Directory.Exists(legacy) ? plugins : legacy;
            }
        }
        private static bool HasLibrary
        {
            get
            {
                // True only when the folder holds at least one file or subfolder; an IOException
                // counts as no library.
                try { return Directory.Exists(StampDir) && Directory.GetFileSystemEntries(StampDir).Length > 0; }
                catch (IOException) { return false; }
            }
        }
        private static float Num(string s, float fallback)
        {
            float n;
            // Parses with the invariant culture so "0.5" reads the same on any locale; null or
            // unparsable text gives the fallback.
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out n) ? n : fallback;
        }
        private void LoadPresets()
        {
            foreach (var preset in GameDatabase.Instance.GetConfigNodes("KSP_COLOR_PRESET"))
            {
                // The colour is a comma list on a 0 to 255 scale; entries with fewer than three
                // values or no name are skipped, and an unparsable component counts as 255, so
                // "255,128,x" becomes (1, 0.502, 1).
                var bits = (preset.GetValue("color") ?? "").Split(',');
                if (bits.Length < 3) continue;
                var name = preset.GetValue("name");
                if (string.IsNullOrEmpty(name)) continue;
                presets.Add(new Preset
                {
                    name = name,
                    title = preset.GetValue("title") ?? name,
                    color = new Color(Num(bits[0], 255f) / 255f, Num(bits[1], 255f) / 255f,
                        Num(bits[2], 255f) / 255f, 1f),
                    spec = Num(preset.GetValue("specular"), 0f) / 255f,
                    metal = Num(preset.GetValue("metallic"), 0f) / 255f
                });
            }
            // Sorting by title, ignoring case, puts same-titled paints next to each other before
            // duplicates are removed.
            presets.Sort((a, b) => string.Compare(a.title, b.title, StringComparison.OrdinalIgnoreCase));

            var seen = new HashSet<string>();
            // RemoveAll keeps the first entry of each key and drops later ones whose title, RGB
            // hex, and specular and metallic values at two decimals all match.
            presets.RemoveAll(p => !seen.Add(p.title + "|" + ColorUtility.ToHtmlStringRGB(p.color) +
                "|" + p.spec.ToString("0.00") + "|" + p.metal.ToString("0.00")));

            // Titles still shared after that get the colour and 0 to 255 values appended, for
            // example "Red  ·  #FF0000 S128 M0", so the entries can be told apart.
            var counts = new Dictionary<string, int>();
            foreach (var p in presets) { int n; counts.TryGetValue(p.title, out n); counts[p.title] = n + 1; }
            foreach (var p in presets)
                if (counts[p.title] > 1)
                    p.title = p.title + "  ·  #" + ColorUtility.ToHtmlStringRGB(p.color) +
                        " S" + Mathf.RoundToInt(p.spec * 255f) + " M" + Mathf.RoundToInt(p.metal * 255f);
            Debug.Log("[Paint3D] " + presets.Count + " distinct paints in the library");
        }
        /// <summary>
        /// renderer.materials gives this renderer its own material copies, so raising them leaves
        /// the shared originals alone. Queues at 3000 or above move up by 500 so glass draws after
        /// the overlay skins, which sit at 3000; every material is recorded in raised, moved or
        /// not.
        /// </summary>
        private void DrawAfterPaint(MeshRenderer renderer)
        {
            foreach (var material in renderer.materials)
            {
                if (material.renderQueue >= 3000) material.renderQueue += 500;
                raised.Add(material);
            }
        }

        /// <summary>
        /// Walks from the mesh's transform up to, but not including, the part's root, matching each
        /// FlagDecal's quad name case-insensitively.
        /// </summary>
        private static bool IsFlag(Part part, Transform mesh)
        {
            foreach (var flag in part.FindModulesImplementing<FlagDecal>())
                for (var t = mesh; t != null && t != part.transform; t = t.parent)
                    if (string.Equals(t.name, flag.textureQuadName, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Matches keywords in the lowercased renderer, material and shader names; without a match,
        /// only a material at render queue 3000 or above counts as glass, and a null material never
        /// does.
        /// </summary>
        internal static bool GlassRenderer(Renderer rend)
        {
            var material = rend.sharedMaterial;
            var text = (rend.name + " " + (material != null
                ? material.name + " " + (material.shader != null ? material.shader.name : "")
                : "")).ToLowerInvariant();
            if (text.Contains("glass") || text.Contains("canopy") || text.Contains("window") || text.Contains("visor") ||
                text.Contains("shockcone") || text.Contains("spike") || text.Contains("transparent")) return true;
            return material != null && material.renderQueue >= 3000;
        }

        /// <summary>
        /// A null part or part info gives an empty URL and so false.
        /// </summary>
        internal static bool StockPart(Part part)
        {
            var url = part != null && part.partInfo != null ? part.partInfo.partUrl ?? "" : "";
            return url.StartsWith("Squad/") || url.StartsWith("SquadExpansion/");
        }

        /// <summary>
        /// Canopy requires a crewed part, a glass renderer that is not a flag quad, and a name free
        /// of the listed words. Spikes and shock cones pass GlassRenderer but fail here, so
        /// BuildSteps treats them as plain glass.
        /// </summary>
        internal static bool CanopyRenderer(Part part, Renderer rend)
        {
            if (part == null || part.CrewCapacity <= 0 || !GlassRenderer(rend) || IsFlag(part, rend.transform))
                return false;
            var name = rend.name.ToLowerInvariant();
            foreach (var word in new[] { "spike", "shockcone", "flag", "door", "hatch" })
                if (name.Contains(word)) return false;
            return true;
        }

        // The rebuild, split into steps so it never runs in one go and the
        // bar can show something while the heavy work is in progress.
        private IEnumerable<WorkStep> BuildSteps()
        {
            // Throws on the first MoveNext when no LiveryPainter exists, before any canvas is
            // touched.
            var painter = LiveryPainter.Instance;
            if (painter == null) throw new InvalidOperationException("Open the Livery Painter first");
            var parts = painter.Parts;

            yield return new WorkStep(0.02f, "Preparing the paint canvases", false, false);
            for (var v = 0; v < 4; v++)
            {
                frames[v] = painter.FrameOf(v);
                var f = frames[v];
                // The longer side of the frame gets 2048 pixels and the shorter side scales by
                // aspect, with a floor of 64; a 4 by 2 frame gives 2048 by 1024, and a 1 by 10
                // frame gives 205 by 2048.
                cw[v] = f.width >= f.height ? 2048 : Mathf.Max(64, Mathf.RoundToInt(2048f * f.width / f.height));
                ch[v] = f.width >= f.height ? Mathf.Max(64, Mathf.RoundToInt(2048f * f.height / f.width)) : 2048;
                px[v] = new Color32[cw[v] * ch[v]];
                mi[v] = new byte[cw[v] * ch[v]];
                cx[v] = new Color32[cw[v] * ch[v]];
                cmi[v] = new byte[cw[v] * ch[v]];
                owner[v] = new int[cw[v] * ch[v]];
                facet[v] = new int[cw[v] * ch[v]];
                depth[v] = new float[cw[v] * ch[v]];
                ResetDirty(v);
                // Every depth entry starts at float.MinValue, the lowest float value.
                for (var i = 0; i < depth[v].Length; i++) depth[v][i] = float.MinValue;
                preview[v] = PaintKit.NewCanvas(cw[v], ch[v]);
            }
            yield return new WorkStep(0.1f, "Restoring paint", false, false);
            StartSheets();
            // LoadExisting runs only when LoadSheets reports that it restored nothing.
            if (!LoadSheets(painter)) LoadExisting(painter);
            mirrorX = frames[0].centre.x;

            glassMaskDone = false;
            InitSymmetry(parts, carry == null);

            root = new GameObject("Paint3DScene");
            root.layer = CloneLayer;
            objects.Add(root);
            var shader = PreviewShader();

            Bounds bounds = new Bounds();
            var first = true;
            var skippedTris = 0;
            var partNumber = 0;
            foreach (var original in parts)
            {
                // Progress is reported before the skip test, so skipped parts still advance the
                // bar; with 20 parts the step for part 11 reports 0.15 + 0.65 * 10 / 20 = 0.475.
                yield return new WorkStep(0.15f + 0.65f * partNumber++ / parts.Count,
                    "Building the aircraft view (part " + partNumber + " of " + parts.Count + ")", false, false);
                // Null and livery parts are skipped before partIndex.Add, so part ids count only
                // kept parts and start at 1.
                if (original == null || LiveryMerge.IsLiveryPart(original)) continue;
                partIndex.Add(original);
                var partId = partIndex.Count;
                var paints = painter.PaintsPart(original, parts);

                foreach (var mf in original.FindModelComponents<MeshFilter>())
                {
                    var mr = mf.GetComponent<MeshRenderer>();
                    var mesh = mf.sharedMesh;
                    // Meshes that are not CPU-readable are skipped because their vertices and
                    // triangles are read below.
                    if (mr == null || mesh == null || !mr.enabled ||
                        !mr.gameObject.activeInHierarchy || !mesh.isReadable) continue;

                    var clone = new GameObject("clone");
                    clone.layer = CloneLayer;
                    clone.transform.SetParent(root.transform, false);
                    // The root sits at the origin, so these local values equal the original's
                    // world pose offset by Shift, and lossyScale carries over the inherited scale.
                    clone.transform.position = mr.transform.position + Shift;
                    clone.transform.rotation = mr.transform.rotation;
                    clone.transform.localScale = mr.transform.lossyScale;
                    clone.AddComponent<MeshFilter>().sharedMesh = mesh;
                    var baseRenderer = clone.AddComponent<MeshRenderer>();
                    baseRenderer.sharedMaterials = mr.sharedMaterials;
                    baseRenderer.shadowCastingMode = ShadowCastingMode.Off;
                    baseRenderer.receiveShadows = false;

                    // The visible clone keeps the original shared mesh; from here on, mesh is the
                    // one from SourceMesh, which feeds the collider, islands and rastering.
                    mesh = PaintKit.SourceMesh(original, mr.transform, mesh);

                    // Copies the original's property block but zeroes the rim and temperature
                    // colours so the preview shows neither tint.
                    var mpb = new MaterialPropertyBlock();
                    mr.GetPropertyBlock(mpb);
                    mpb.SetColor("_RimColor", Color.clear);
                    mpb.SetColor("_TemperatureColor", Color.clear);
                    baseRenderer.SetPropertyBlock(mpb);

                    // Bounds use the originals' world bounds without Shift; Shift is added later,
                    // when target is set.
                    if (first) { bounds = mr.bounds; first = false; }
                    else bounds.Encapsulate(mr.bounds);
                    AddFitPoints(mr.bounds);

                    var key = PaintKit.MeshKey(original, mr.name);
                    var canopy = CanopyRenderer(original, mr);
                    var glass = !canopy && GlassRenderer(mr);
                    // Stock canopies are added to ProtectedParts only while the glass mask has not
                    // yet been applied.
                    if (canopy && !glassMaskDone && StockPart(original)) painter.ProtectedParts.Add(key);

                    var info = new Clone
                    {
                        refused = !paints, glass = glass, canopy = canopy,
                        meshName = mr.name, world = mr.transform.localToWorldMatrix,
                        part = original, partId = partId, mesh = mesh, key = key,
                        island = PaintKit.TriangleIslands(mesh), tf = clone.transform
                    };
                    meshKeys.Add(key + " " + mr.bounds.size.ToString("F2") + " c" +
                        (mr.bounds.center - original.transform.position).ToString("F2"));
                    var collider = clone.AddComponent<MeshCollider>();
                    collider.sharedMesh = mesh;
                    // byCollider maps a clicked collider back to its clone info; flag quads keep a
                    // disabled collider so they cannot be hit.
                    byCollider[collider] = info;
                    if (IsFlag(original, mr.transform)) collider.enabled = false;

                    if (glass || canopy) DrawAfterPaint(baseRenderer);

                    var over = new GameObject("overlay") { layer = CloneLayer };
                    over.transform.SetParent(clone.transform, false);
                    var skinMesh = new Mesh();
                    skinMesh.indexFormat = IndexFormat.UInt32;
                    info.overlay = skinMesh;
                    over.AddComponent<MeshFilter>().sharedMesh = skinMesh;
                    var skinRenderer = over.AddComponent<MeshRenderer>();
                    // One material per view, each textured with that view's preview canvas;
                    // material v pairs with submesh v of the overlay, the one CropMesh reads for
                    // view v.
                    var skinMats = new Material[4];
                    for (var v = 0; v < 4; v++)
                    {
                        skinMats[v] = new Material(shader) { mainTexture = preview[v], renderQueue = 3000 };
                        skinMats[v].SetColor("_SpecColor", new Color(0.3f, 0.3f, 0.3f, 1f));
                        skinMats[v].SetFloat("_Shininess", 0.4f);
                    }
                    info.skin = skinMats;
                    info.skinRenderer = skinRenderer;
                    skinRenderer.sharedMaterials = skinMats;
                    skinRenderer.shadowCastingMode = ShadowCastingMode.Off;
                    skinRenderer.receiveShadows = false;
                    cloneOrder.Add(info);

                    // Runs after skin and skinRenderer are set, because AssignViews enables the
                    // renderer and builds the overlay.
                    skippedTris += AssignViews(info);
                }
                ShowSkinned(original);
            }
            // Pushes the new colliders' transforms to the physics scene before the steps that
            // follow run.
            Physics.SyncTransforms();
            partsBuilt = true;
            LoadObjects(painter);
            ResetFitTools();
            // SeatObjects is a one-shot request cleared here; craftBounds is set early because
            // SeatFittedObjects runs before the general assignment below.
            if (painter.SeatObjects)
            {
                painter.SeatObjects = false;
                craftBounds = bounds;
                SeatFittedObjects();
            }
            SeparateStacked();
            HideUnseenSides();
            OverlapSeams();
            ExtendSavedPaint();

            craftBounds = bounds;
            target = bounds.center + Shift;
            // The camera starts at 1.05 times the bounds' diagonal; a 10 by 4 by 3 craft gives
            // about 11.58 * 1.05 = 12.16.
            dist = bounds.size.magnitude * 1.05f;
            frameWhenSized = true;

            var camObj = new GameObject("Paint3DCamera");
            camObj.layer = CloneLayer;
            objects.Add(camObj);
            cam = camObj.AddComponent<Camera>();
            // Camera and light both see only CloneLayer, so the preview ignores the rest of the
            // scene.
            cam.cullingMask = 1 << CloneLayer;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.16f, 0.19f, 0.24f);
            cam.fieldOfView = 32f;
            cam.nearClipPlane = 0.1f;
            cam.farClipPlane = 200f;
            cam.allowHDR = false;
            cam.renderingPath = RenderingPath.Forward;
            rt = new RenderTexture(1280, 860, 24);
            cam.targetTexture = rt;

            var lightObj = new GameObject("Paint3DLight");
            objects.Add(lightObj);
            lamp = lightObj.AddComponent<Light>();
            lamp.type = LightType.Directional;
            lamp.cullingMask = 1 << CloneLayer;
            lamp.intensity = 0.9f;
            lamp.color = new Color(1f, 0.98f, 0.94f);
            BuildBall();
            var bubble = GlassPixels(null);
            // canopyFound holds if any stock part has a canopy renderer or any per-view list from
            // GlassPixels is non-empty.
            canopyFound = cloneOrder.Exists(c => c.canopy && StockPart(c.part))
                || Array.Exists(bubble, p => p.Count > 0);
            SetAutoGlass(bubble);
            // The mask is applied once, and glassMaskDone, reset at the start of this build,
            // records that it ran.
            if (!glassMaskDone)
            {
                MaskGlassPixels(bubble, true);
                glassMaskDone = true;
            }

            yield return new WorkStep(0.82f, "Drawing the imported livery", false, false);
            // Each fraction p from UnderlaySteps moves the bar from 0.82 by 0.1 * p.
            foreach (var p in UnderlaySteps())
                yield return new WorkStep(0.82f + 0.1f * p, "Drawing the imported livery", false, false);
            // Each view is flushed in its own step, reporting 0.93, 0.945, 0.96 and 0.975.
            for (var v = 0; v < 4; v++)
            {
                yield return new WorkStep(0.93f + 0.015f * v, "Drawing the paint", false, false);
                FlushAll(v);
            }

            for (var v = 0; v < 4; v++)
                Debug.Log("[Paint3D] frame " + v + " centre " + frames[v].centre.ToString("F3") +
                    " size " + frames[v].width.ToString("F3") + " x " + frames[v].height.ToString("F3") +
                    " canvas " + cw[v] + "x" + ch[v]);
            Debug.Log("[Paint3D] meshes: " + string.Join(" | ", new List<string>(meshKeys).ToArray()));
            // skippedTris counts every triangle of refused, glass and protected meshes, not only
            // canopy and spike triangles.
            Debug.Log("[Paint3D] built, " + byCollider.Count + " meshes, " + skippedTris +
                " canopy glass and spike triangles excluded, canvases " + cw[0] + "x" + ch[0] + " / " + cw[2] + "x" + ch[2] + ", " + presets.Count + " TU colour presets");
        }

        // Skinned meshes are baked in their current pose and shown as they
        // are, without a paint overlay.
        private void ShowSkinned(Part part)
        {
            foreach (var skinned in part.FindModelComponents<SkinnedMeshRenderer>())
            {
                // Baked meshes get no collider or overlay, so they cannot be picked or painted;
                // each is kept in posed.
                if (!skinned.enabled || !skinned.gameObject.activeInHierarchy || skinned.sharedMesh == null) continue;
                var baked = new Mesh();
                skinned.BakeMesh(baked);
                posed.Add(baked);
                var shownObj = new GameObject("skinned") { layer = CloneLayer };
                shownObj.transform.SetParent(root.transform, false);
                shownObj.transform.position = skinned.transform.position + Shift;
                shownObj.transform.rotation = skinned.transform.rotation;
                shownObj.AddComponent<MeshFilter>().sharedMesh = baked;
                var shownRenderer = shownObj.AddComponent<MeshRenderer>();
                shownRenderer.sharedMaterials = skinned.sharedMaterials;
                shownRenderer.shadowCastingMode = ShadowCastingMode.Off;
                shownRenderer.receiveShadows = false;
                var mpb = new MaterialPropertyBlock();
                skinned.GetPropertyBlock(mpb);
                mpb.SetColor("_RimColor", Color.clear);
                mpb.SetColor("_TemperatureColor", Color.clear);
                shownRenderer.SetPropertyBlock(mpb);
                Debug.Log("[Paint3D] skinned mesh shown: " + part.partInfo.name + " " + skinned.name);
            }
        }

        // Gives every triangle of the clone the view it faces and rasters it
        // into that view's canvas. Returns how many triangles were left out.
        private int AssignViews(Clone info)
        {
            var painter = LiveryPainter.Instance;
            var mesh = info.mesh;
            var world = info.world;
            var part = info.part;
            // hide may be null, in which case only paintable decides whether a triangle is left
            // out.
            var hide = PaintKit.HideRule(painter.ProtectedParts, info.key,
                PaintKit.InstanceKey(part, info.meshName, 0u), mesh);
            // A mesh is paintable only when its part accepts paint, it is not glass, and its key
            // is not protected.
            var paintable = !info.refused && !info.glass && !painter.ProtectedParts.Contains(info.key);
            info.paintable = paintable;
            info.hidden = null;
            var tris = mesh.triangles;
            var verts = mesh.vertices;
            var normals = mesh.normals;
            info.triView = new int[tris.Length / 3];
            if (paintable && PaintKit.CanopyMask(mesh, info.meshName, part.partInfo.name, tris) != null)
                canopyParts.Add(part);

            // The inverse transpose keeps normals perpendicular to the surface under non-uniform
            // scale.
            var normalMatrix = world.inverse.transpose;
            var skipped = 0;
            var excluded = new List<int>();
            for (var t = 0; t < info.triView.Length; t++)
            {
                // The hide rule is tested at the triangle's centroid in mesh space.
                var hidden = !paintable || hide != null &&
                    hide(t, (verts[tris[t * 3]] + verts[tris[t * 3 + 1]] + verts[tris[t * 3 + 2]]) / 3f);
                // Only meshes that are neither refused nor glass collect their hidden triangles
                // for ShowExcluded, which includes every triangle of a protected mesh.
                if (hidden && !info.refused && !info.glass) excluded.Add(t);
                if (hidden)
                {
                    // A view of -1 marks a triangle that has no canvas.
                    info.triView[t] = -1;
                    skipped++;
                    continue;
                }
                var a = world.MultiplyPoint3x4(verts[tris[t * 3]]);
                var b = world.MultiplyPoint3x4(verts[tris[t * 3 + 1]]);
                var c = world.MultiplyPoint3x4(verts[tris[t * 3 + 2]]);
                // The view is always chosen through frames[0].ViewOf, and the triangle is then
                // rastered with that view's own frame.
                var view = frames[0].ViewOf(Facing(normalMatrix, tris, verts, normals, t, a, b, c));
                info.triView[t] = view;
                this.Raster(view, frames[view], a, b, c, info.partId);
            }
            BuildOverlay(info);
            info.skinRenderer.enabled = paintable;
            ShowExcluded(info, excluded);
            return skipped;
        }

        private static Vector3 Facing(Matrix4x4 normalMatrix, int[] tris, Vector3[] verts, Vector3[] normals, int t,
            Vector3 a, Vector3 b, Vector3 c)
        {
            // The three vertex normals are summed without normalising and moved to world space;
            // zero is passed when the mesh has no normal per vertex.
            var smooth = normals != null && normals.Length == verts.Length
                ? normalMatrix.MultiplyVector(normals[tris[t * 3]] + normals[tris[t * 3 + 1]] + normals[tris[t * 3 + 2]])
                : Vector3.zero;
            return LiveryFrame.SurfaceNormal(a, b, c, smooth);
        }

        // The flat side of a triangle, turned to agree with its vertex normals,
        // but only where those normals bend away from it; zero otherwise.
        private static Vector3 SideOnFacet(int[] tris, Vector3[] verts, Vector3[] normals, int t)
        {
            // No normal per vertex or a degenerate triangle gives zero.
            if (normals.Length != verts.Length) return Vector3.zero;
            var a = tris[t * 3];
            var b = tris[t * 3 + 1];
            var c = tris[t * 3 + 2];
            var flat = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]).normalized;
            if (flat == Vector3.zero) return flat;
            // The flat normal is flipped when the summed vertex normals point the other way.
            if (Vector3.Dot(flat, normals[a] + normals[b] + normals[c]) < 0f) flat = -flat;
            // 0.8 is a cosine of about 37 degrees: with all normals equal to the flat side every
            // dot is 1 and zero is returned, while one normal tilted 45 degrees gives 0.707 and
            // the flat side is returned.
            if (Vector3.Dot(normals[a].normalized, flat) < 0.8f || Vector3.Dot(normals[b].normalized, flat) < 0.8f ||
                Vector3.Dot(normals[c].normalized, flat) < 0.8f) return flat;
            return Vector3.zero;
        }
    }
}

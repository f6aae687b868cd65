/*
 * Tints paint materials, finds cockpit glass triangles, and builds trimmed copies of part meshes
 * for one livery view. TrimMesh is the main path: it turns the hide string into a per-triangle
 * predicate through HideRule (which draws on TriangleIslands and KeepOffData), drops glass through
 * CanopyMask and inline UV tests, and keeps triangles whose normals suit the view. It then
 * optionally slices edge caps with ClipCap, straightens wing normals and lifts vertices. Static
 * dictionaries hold masks, islands and source-mesh choices for the life of the process, and the
 * island entries are keyed by the Mesh object alone, so ForgetIslands must run when a cached
 * mesh's geometry changes. Small helpers load PNGs through reflection, make blank canvases and
 * convert bytes to and from URL-safe Base64.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace LiveryStudio
{
    public static class PaintKit
    {
        public const int MinSize = 16;
        public const int MaxSize = 1536;
        /// <summary>
        /// Marker tokens that may appear among the semicolon-separated hide rules given to
        /// TrimMesh; they switch behaviour rather than naming triangles.
        /// </summary>
        internal const string StudioSurfaceRule = "@studio-surface";
        internal const string PaintGlassRule = "@paint-glass";
        internal const string GlassRulesRule = "@glass-rules";

        /// <summary>
        /// Keyed by part, mesh, vertex count and triangle-index count, not by mesh identity, so two
        /// meshes that match on all four share one result; a null value is stored too, so meshes
        /// without glass are not scanned again.
        /// </summary>
        private static readonly Dictionary<string, bool[]> maskCache = new Dictionary<string, bool[]>();
        /// <summary>
        /// Stored per-triangle glass masks, matched on part name, mesh name and exact vertex count;
        /// the data is expanded by KeepOffData.Read and the exact flag is handed back to the
        /// caller.
        /// </summary>
        private static readonly (string part, string mesh, int vertices, bool exact, string data)[] WindowTriangles =
        {
            ("type-20Cockpit", "body", 1229, true, "Y2CgGvjxHxPUM9AEELQKAA..")
        };
        private static readonly Dictionary<Mesh, int[]> islandCache = new Dictionary<Mesh, int[]>();
        /// <summary>
        /// Keyed by the live mesh's instance ID; entries are checked against reference, vertex
        /// count and bounds before reuse.
        /// </summary>
        private static readonly Dictionary<int, SourceChoice> sourceMeshes = new Dictionary<int, SourceChoice>();
        private static readonly MethodInfo LoadImageMethod = typeof(ImageConversion).GetMethod("LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });

        /// <summary>
        /// A negative spec leaves the material untouched. With spec 0.5 and metal 0 the colour is
        /// plain grey 0.5; with metal 1 it is the tint scaled by Clamp01(0.5 + 0.45 + 0.3) = 1.
        /// Colour times float also scales alpha, which is why alpha is reset to 1 afterwards.
        /// </summary>
        public static void ApplyPaintMaterial(Material m, float spec, float gloss, float metal, Color tint)
        {
            if (m == null || spec < 0f) return;
            Color specColor = Color.Lerp(Color.white * spec, tint * Mathf.Clamp01(spec + 0.45f + 0.3f * metal), metal);
            specColor.a = 1f;
            m.SetColor("_SpecColor", specColor);
            m.SetFloat("_Shininess", Mathf.Clamp(gloss, 0.02f, 1f));
        }

        /// <summary>
        /// Reads "r,g,b" with the invariant culture, so a dot is always the decimal mark; fewer
        /// than three parts gives white and extra parts are ignored. A channel that fails to parse
        /// becomes 0, because TryParse sets its out value to zero, so "1,0.5,x" gives (1, 0.5, 0).
        /// </summary>
        public static Color ParseTint(string value)
        {
            string[] parts = (value ?? "").Split(',');
            float r = 1f;
            float g = 1f;
            float b = 1f;
            if (parts.Length >= 3)
            {
                float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out r);
                float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out g);
                float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out b);
            }
            return new Color(r, g, b, 1f);
        }

        /// <summary>
        /// Here i is the index of the triangle's first corner in tris, so a multiple of three. Each
        /// branch matches one model by mesh name, vertex count and sometimes part name, then tests
        /// the triangle's average UV, its centroid or its first index. When UVs are missing or do
        /// not match the vertex count, the average UV is (1,1).
        /// </summary>
        public static bool IsGlassTriangle(string meshName, Mesh mesh, string partName, Vector3[] vertices, Vector2[] uvs, int[] tris, int i)
        {
            Vector3 center = (vertices[tris[i]] + vertices[tris[i + 1]] + vertices[tris[i + 2]]) / 3f;
            Vector2 uv = uvs != null && uvs.Length == vertices.Length ? (uvs[tris[i]] + uvs[tris[i + 1]] + uvs[tris[i + 2]]) / 3f : Vector2.one;
            if (meshName == "F104" && mesh.vertexCount == 1140)
                return uv.y < 0.26f && uv.x < 0.76f || uv.x > 0.5f && uv.x < 0.76f && uv.y < 0.42f;
            if (meshName == "body" && mesh.vertexCount == 854 && partName == "fightercockpit")
                return uv.y < 0.76f && (uv.x > 0.7f || uv.x > 0.61f && uv.y > 0.25f) || uv.x < 0.105f && uv.y > 0.27f && uv.y < 0.74f;
            if (meshName == "ConeIntake" && mesh.vertexCount == 529)
                return center.z < -0.55f;
            if (meshName == "body" && mesh.vertexCount == 442 && partName == "Type-57-Cockpit")
            {
                // Only the first corner's index is tested, against fixed index ranges, so a
                // triangle counts as glass when its first vertex lies in one of them.
                int index = tris[i];
                return index <= 30 || (index >= 86 && index <= 123) || (index >= 179 && index <= 317);
            }
            if (meshName == "Cockpit" && mesh.vertexCount == 688 && partName == "Mark1Cockpit")
            {
                return (uv.x > 0.15f && uv.x < 0.49f && uv.y > 0.39f && uv.y < 0.72f)
                    || (uv.x > 0.65f && uv.x < 0.76f && uv.y > 0.8f && uv.y < 0.96f)
                    || (uv.x > 0.835f && uv.x < 0.97f && uv.y > 0.56f && uv.y < 0.73f)
                    || (uv.x > 0.76f && uv.x < 0.88f && uv.y > 0.16f && uv.y < 0.42f)
                    || (uv.x > 0.83f && uv.x < 0.975f && uv.y > 0.27f && uv.y < 0.5f)
                    || (uv.x > 0.945f && uv.y > 0.06f && uv.y < 0.14f);
            }
            // Tests for a point inside a rounded rectangle in UV space with centre (0.32, 0.564)
            // and half-sizes 0.158 and 0.147; the UV centre gives 0 < 1 and is glass, while u =
            // 0.48 alone gives just over 1 and is not.
            if (meshName == "Cockpit" && mesh.vertexCount == 559 && partName == "Mark2Cockpit")
                return Mathf.Pow(Mathf.Abs(uv.x - 0.32f) / 0.158f, 3.5f) + Mathf.Pow(Mathf.Abs(uv.y - 0.564f) / 0.147f, 3.5f) < 1f;
            if (meshName == "ball" && mesh.vertexCount == 74 && partName == "J10C")
                return true;
            if (meshName == "IRST" && mesh.vertexCount == 186 && partName == "J10C")
                return uv.x > 0.455f && uv.x < 0.575f && uv.y > 0.58f && uv.y < 0.8f;
            if (meshName == "J10" && mesh.vertexCount == 720 && partName == "J10C")
            {
                return (uv.y > 0.78f && uv.x < 0.68f)
                    || (uv.y > 0.485f && uv.y < 0.55f && uv.x < 0.795f)
                    || (uv.x < 0.19f && uv.y >= 0.55f && uv.y < 0.575f)
                    || (uv.x > 0.535f && uv.x < 0.595f && uv.y >= 0.5f && uv.y < 0.665f);
            }
            return false;
        }

        /// <summary>
        /// Returns one flag per triangle, or null when the mesh is unreadable or no triangle is
        /// glass. Callers that already hold the triangle array pass it as tris; otherwise it is
        /// read from the mesh.
        /// </summary>
        public static bool[] CanopyMask(Mesh mesh, string meshName, string partName, int[] tris = null)
        {
            if (mesh == null || !mesh.isReadable) return null;
            if (tris == null) tris = mesh.triangles;
            string key = partName + "/" + meshName + "/" + mesh.vertexCount.ToString() + "/" + tris.Length.ToString();
            bool[] cached;
            // A cached null also returns here, because TryGetValue succeeds for a stored null.
            if (maskCache.TryGetValue(key, out cached)) return cached;
            Vector3[] vertices = mesh.vertices;
            Vector2[] uvs = mesh.uv;
            int count = tris.Length / 3;
            bool[] mask = new bool[count];
            bool any = false;
            for (int i = 0; i < count; i++)
            {
                if (IsGlassTriangle(meshName, mesh, partName, vertices, uvs, tris, i * 3))
                {
                    mask[i] = true;
                    any = true;
                }
            }
            if (!any)
            {
                maskCache[key] = null;
                return null;
            }
            maskCache[key] = mask;
            return mask;
        }

        /// <summary>
        /// The stored table wins when part, mesh and vertex count all match; otherwise the
        /// rule-based mask is used and exact stays false.
        /// </summary>
        public static bool[] AutoCanopyMask(Mesh mesh, string meshName, string partName, out bool exact)
        {
            exact = false;
            if (mesh == null || !mesh.isReadable) return null;
            foreach (var entry in WindowTriangles)
            {
                if (entry.part == partName && entry.mesh == meshName && entry.vertices == mesh.vertexCount)
                {
                    exact = entry.exact;
                    return KeepOffData.Read(entry.data, mesh.triangles.Length / 3);
                }
            }
            return CanopyMask(mesh, meshName, partName, null);
        }

        /// <summary>
        /// Groups triangles into connected pieces with union-find over vertices. Positions are
        /// first welded on a 1/2000-unit grid, so seam vertices split only for UVs or normals still
        /// connect; for example, x values 0.0002 and 0.00024 both round to cell 0. Each triangle's
        /// island id is the index of the first triangle in its piece, which is the number saved in
        /// "#" hide keys.
        /// </summary>
        public static int[] TriangleIslands(Mesh mesh)
        {
            int[] islands;
            if (islandCache.TryGetValue(mesh, out islands)) return islands;
            int[] tris = mesh.triangles;
            Vector3[] vertices = mesh.vertices;
            int count = tris.Length / 3;
            var welded = new Dictionary<Vector3Int, int>();
            int[] parent = new int[vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                parent[i] = i;
                var cell = new Vector3Int(Mathf.RoundToInt(vertices[i].x * 2000f), Mathf.RoundToInt(vertices[i].y * 2000f), Mathf.RoundToInt(vertices[i].z * 2000f));
                int first;
                // The first vertex in a cell is its own root, so pointing duplicates straight at
                // it is enough.
                if (welded.TryGetValue(cell, out first)) parent[i] = first;
                else welded[cell] = i;
            }
            int Find(int x)
            {
                // Path halving: every step points a node at its grandparent, which keeps later
                // searches short.
                for (; parent[x] != x; x = parent[x])
                    parent[x] = parent[parent[x]];
                return x;
            }
            for (int t = 0; t < count; t++)
            {
                int a = Find(tris[t * 3]);
                int b = Find(tris[t * 3 + 1]);
                int c = Find(tris[t * 3 + 2]);
                // Here b is already a root, so this hangs b's tree under a's. The root of c is
                // then looked up again, because the first link may have changed it.
                parent[b] = a;
                parent[Find(c)] = Find(a);
            }
            var firstTriangle = new Dictionary<int, int>();
            islands = new int[count];
            for (int t = 0; t < count; t++)
            {
                int root = Find(tris[t * 3]);
                if (!firstTriangle.ContainsKey(root)) firstTriangle[root] = t;
                islands[t] = firstTriangle[root];
            }
            islandCache[mesh] = islands;
            return islands;
        }

        public static void ForgetIslands()
        {
            islandCache.Clear();
        }

        /// <summary>
        /// Recognises three key forms: meshKey#id hides a whole island from TriangleIslands;
        /// instanceKey~vertexCount~data hides a KeepOffData triangle list; instanceKey@x,y,z,r
        /// hides triangles whose centroid lies within r of that point. For example,
        /// "P/body!42@0,0.5,0,0.2" hides centroids within 0.2 of (0, 0.5, 0) in mesh space. Returns
        /// null when no key applies; otherwise it returns a predicate over a triangle index and its
        /// centroid.
        /// </summary>
        public static Func<int, Vector3, bool> HideRule(IEnumerable<string> keys, string meshKey, string instanceKey, Mesh mesh)
        {
            HashSet<int> islandIds = null;
            List<Vector4> spheres = null;
            bool[] listed = null;
            string islandPrefix = meshKey + "#";
            string listPrefix = instanceKey + "~";
            string spherePrefix = instanceKey + "@";
            int triangleCount = -1;
            foreach (string key in keys)
            {
                if (key.StartsWith(islandPrefix))
                {
                    int id;
                    if (int.TryParse(key.Substring(meshKey.Length + 1), out id))
                        (islandIds ?? (islandIds = new HashSet<int>())).Add(id);
                }
                else if (key.StartsWith(listPrefix))
                {
                    string[] parts = key.Substring(instanceKey.Length + 1).Split('~');
                    // The list only applies when its recorded vertex count equals this mesh's, so
                    // indices saved for another cut of the mesh are skipped.
                    if (parts.Length != 2 || mesh == null || parts[0] != mesh.vertexCount.ToString()) continue;
                    if (triangleCount < 0) triangleCount = mesh.triangles.Length / 3;
                    bool[] read = KeepOffData.Read(parts[1], triangleCount);
                    if (read == null) continue;
                    if (listed == null)
                    {
                        listed = read;
                    }
                    else
                    {
                        // Several lists for the same instance are merged by OR into the first list
                        // read.
                        for (int n = 0; n < read.Length; n++)
                            listed[n] |= read[n];
                    }
                }
                else if (key.StartsWith(spherePrefix))
                {
                    string[] parts = key.Substring(instanceKey.Length + 1).Split(',');
                    CultureInfo inv = CultureInfo.InvariantCulture;
                    float x, y, z, radius;
                    if (parts.Length == 4
                        && float.TryParse(parts[0], NumberStyles.Float, inv, out x)
                        && float.TryParse(parts[1], NumberStyles.Float, inv, out y)
                        && float.TryParse(parts[2], NumberStyles.Float, inv, out z)
                        && float.TryParse(parts[3], NumberStyles.Float, inv, out radius))
                        (spheres ?? (spheres = new List<Vector4>())).Add(new Vector4(x, y, z, radius));
                }
            }
            if (islandIds == null && spheres == null && listed == null) return null;
            int[] islands = islandIds == null ? null : TriangleIslands(mesh);
            return (int t, Vector3 c) =>
            {
                if (listed != null && listed[t]) return true;
                if (islands != null && islandIds.Contains(islands[t])) return true;
                if (spheres != null)
                {
                    foreach (Vector4 s in spheres)
                        if ((c - new Vector3(s.x, s.y, s.z)).sqrMagnitude <= s.w * s.w) return true;
                }
                return false;
            };
        }

        /// <summary>
        /// Adds "!" and a persistent ID to the mesh key; a non-zero savedPid replaces the part's
        /// own ID, so "P/body" with ID 42 gives "P/body!42".
        /// </summary>
        public static string InstanceKey(Part part, string meshName, uint savedPid = 0u)
        {
            return MeshKey(part, meshName) + "!" + (savedPid != 0u ? savedPid : part == null ? 0u : part.persistentId).ToString();
        }

        /// <summary>
        /// When the live mesh is a re-cut copy of the prefab mesh, this returns the prefab mesh
        /// instead. The copy must have a different vertex count but the same bounds and area. Saved
        /// rules keyed by vertex count and triangle index then keep matching. The prefab node is
        /// found by the chain of names from tf up to, but not including, the part's transform.
        /// </summary>
        public static Mesh SourceMesh(Part part, Transform tf, Mesh live)
        {
            if (live == null || tf == null || part == null || part.partInfo == null || part.partInfo.partPrefab == null) return live;
            int id = live.GetInstanceID();
            SourceChoice cached;
            if (sourceMeshes.TryGetValue(id, out cached) && ReferenceEquals(cached.live, live) && cached.vertices == live.vertexCount && cached.seen == live.bounds)
                return cached.own != null ? cached.own : live;
            // Past 4096 entries the whole cache is dropped rather than trimmed.
            if (sourceMeshes.Count > 4096) sourceMeshes.Clear();
            Mesh own = null;
            string path = null;
            for (Transform node = tf; node != null && node != part.transform; node = node.parent)
                path = path == null ? node.name : node.name + "/" + path;
            // A null path means tf is the part's own transform, so no prefab node is looked up and
            // the live mesh is kept.
            Transform prefabTf = path == null ? null : part.partInfo.partPrefab.transform.Find(path);
            MeshFilter filter = prefabTf == null ? null : prefabTf.GetComponent<MeshFilter>();
            if (filter != null) own = filter.sharedMesh;
            if (own == live || own == null || !own.isReadable || !live.isReadable || own.vertexCount == live.vertexCount || !SameSurface(own, live))
                own = null;
            if (own != null)
                Debug.Log("[LiveryStudio] " + part.partInfo.name + "/" + tf.name + ": mesh was re-cut (" + live.vertexCount.ToString() + " vertices, own " + own.vertexCount.ToString() + "); rules use the part's own mesh");
            sourceMeshes[id] = new SourceChoice { live = live, own = own, seen = live.bounds, vertices = live.vertexCount };
            return own != null ? own : live;
        }

        /// <summary>
        /// Bounds centre and size must agree within 0.002 × (1 + size length); a mesh 2 units
        /// across allows 0.006. Total area must agree within 0.2% of the larger area.
        /// </summary>
        private static bool SameSurface(Mesh a, Mesh b)
        {
            Vector3 size = a.bounds.size;
            float tolerance = 0.002f * (1f + size.magnitude);
            if ((a.bounds.center - b.bounds.center).magnitude > tolerance || (size - b.bounds.size).magnitude > tolerance) return false;
            float areaA = Area(a);
            float areaB = Area(b);
            return Mathf.Abs(areaA - areaB) <= 0.002f * Mathf.Max(areaA, areaB);
        }

        /// <summary>
        /// Sums half the cross-product length of each triangle, which is its area in local units.
        /// </summary>
        private static float Area(Mesh mesh)
        {
            Vector3[] vertices = mesh.vertices;
            int[] tris = mesh.triangles;
            float sum = 0f;
            for (int i = 0; i + 2 < tris.Length; i += 3)
                sum += Vector3.Cross(vertices[tris[i + 1]] - vertices[tris[i]], vertices[tris[i + 2]] - vertices[tris[i]]).magnitude;
            return sum * 0.5f;
        }

        /// <summary>
        /// Uses an empty part name when there is no part or part info, so the key still begins with
        /// "/".
        /// </summary>
        public static string MeshKey(Part part, string meshName)
        {
            return (part == null || part.partInfo == null ? "" : part.partInfo.name) + "/" + meshName;
        }

        /// <summary>
        /// Returns null when nothing would be removed, or a new instantiated mesh that the caller
        /// owns. Steps run in this order: whole-mesh hide, glass-renderer removal, per-triangle
        /// filters (glass, hide rules, view facing), edge caps, wing normal fixes, then lift.
        /// </summary>
        public static Mesh TrimMesh(Transform targetTf, Mesh sourceMesh, Transform decal, string liveryLayer, bool liveryFullSkin, int liveryOrder, string hide = "", uint savedParentPid = 0u)
        {
            if (targetTf == null || sourceMesh == null) return null;
            Mesh source = sourceMesh;
            if (!source.isReadable) return null;
            Part part = targetTf.GetComponentInParent<Part>();
            string meshName = targetTf.name;
            string partName = part == null || part.partInfo == null ? "" : part.partInfo.name;
            string[] rules = string.IsNullOrEmpty(hide) ? null : hide.Split(';');
            Func<int, Vector3, bool> hidden = rules == null ? null : HideRule(rules, MeshKey(part, meshName), InstanceKey(part, meshName, savedParentPid), source);
            // A rule equal to the bare mesh key hides the whole mesh; the copy keeps its vertices
            // but has no triangles.
            if (rules != null && Array.IndexOf(rules, MeshKey(part, meshName)) >= 0)
            {
                Mesh empty = UnityEngine.Object.Instantiate(source);
                for (int s = 0; s < empty.subMeshCount; s++) empty.SetTriangles(new int[0], s);
                return empty;
            }
            bool studioSurface = rules != null && Array.IndexOf(rules, StudioSurfaceRule) >= 0;
            bool paintGlass = rules != null && Array.IndexOf(rules, PaintGlassRule) >= 0;
            Renderer renderer = targetTf.GetComponent<Renderer>();
            bool glassRules = rules != null && Array.IndexOf(rules, GlassRulesRule) >= 0;
            // With the studio-surface rule, renderers that Paint3D.GlassRenderer accepts are
            // emptied, unless the glass-rules token is present and Paint3D.CanopyRenderer also
            // accepts them.
            if (studioSurface && renderer != null && Paint3D.GlassRenderer(renderer) && (!glassRules || !Paint3D.CanopyRenderer(part, renderer)))
            {
                Mesh empty = UnityEngine.Object.Instantiate(source);
                for (int s = 0; s < empty.subMeshCount; s++) empty.SetTriangles(Array.Empty<int>(), s);
                return empty;
            }
            // These tests repeat three branches of IsGlassTriangle; the paint-glass token turns
            // them off, along with the canopy mask and the index filter for the Type-57 cockpit.
            Func<Vector3, Vector2, bool> glass = null;
            if (meshName == "F104" && source.vertexCount == 1140)
                glass = (p, uv) => uv.y < 0.26f && uv.x < 0.76f || uv.x > 0.5f && uv.x < 0.76f && uv.y < 0.42f;
            else if (meshName == "body" && source.vertexCount == 854 && partName == "fightercockpit")
                glass = (p, uv) => uv.y < 0.76f && (uv.x > 0.7f || uv.x > 0.61f && uv.y > 0.25f) || uv.x < 0.105f && uv.y > 0.27f && uv.y < 0.74f;
            else if (meshName == "ConeIntake" && source.vertexCount == 529)
                glass = (p, uv) => p.z < -0.55f;
            if (paintGlass) glass = null;
            // The index is -1 when the layer is not a view name; then no facing test runs and only
            // glass and hide rules trim.
            int view = Array.IndexOf(LiveryPainter.ViewNames, liveryLayer);
            bool type57 = !paintGlass && meshName == "body" && source.vertexCount == 442 && partName == "Type-57-Cockpit";
            int[] tris = source.triangles;
            bool[] canopy = paintGlass ? null : CanopyMask(source, meshName, partName, tris);
            if (glass == null && view < 0 && !type57 && hidden == null && canopy == null) return null;
            bool capped = !liveryFullSkin && (partName.StartsWith("proceduralTank") || partName == "MPR.Cockpit.F104");
            bool orderedCap = !studioSurface && liveryOrder >= 0 && !partName.StartsWith("B9.Aero.Wing.Procedural.") && partName != "straightslat";
            capped |= orderedCap;
            bool wing = partName.StartsWith("B9.Aero.Wing.Procedural.") || partName == "straightslat";
            // Views 0 and 1 set top along or against the decal's facing; views 2 and above use the
            // decal's up as top, with side along or against the facing.
            Vector3 facing = -decal.forward;
            Vector3 top = view == 0 ? facing : view == 1 ? -facing : decal.up;
            Vector3 side = view < 2 ? Vector3.Cross(top, decal.up).normalized : view == 2 ? facing : -facing;
            Matrix4x4 toWorld = targetTf.localToWorldMatrix;
            // The inverse transpose carries normals correctly under non-uniform scale.
            Matrix4x4 normalsToWorld = toWorld.inverse.transpose;
            Vector3[] vertices = source.vertices;
            Vector2[] uvs = source.uv;
            Vector3[] normals = source.normals;
            var kept = new List<int>(tris.Length);
            var keptSub = new List<int>(tris.Length / 3);
            int sub = 0;
            int subEnd = source.subMeshCount > 0 ? (int)source.GetIndexCount(0) : tris.Length;
            bool hasUv = uvs.Length == vertices.Length;
            var bentVertices = new HashSet<int>();
            for (int i = 0; i < tris.Length; i += 3)
            {
                while (i >= subEnd && sub + 1 < source.subMeshCount) subEnd += (int)source.GetIndexCount(++sub);
                Vector3 center = (vertices[tris[i]] + vertices[tris[i + 1]] + vertices[tris[i + 2]]) / 3f;
                Vector2 uvCenter = hasUv ? (uvs[tris[i]] + uvs[tris[i + 1]] + uvs[tris[i + 2]]) / 3f : Vector2.one;
                int first = tris[i];
                // Keeps only triangles whose first index lies outside the glass ranges that
                // IsGlassTriangle uses for this cockpit.
                if (type57 && !(first > 30 && (first < 86 || first > 123) && (first < 179 || first > 317))) continue;
                if (canopy != null && canopy[i / 3]) continue;
                // The predicate gets the triangle number and its centroid in mesh-local space,
                // which is the space that sphere rules are saved in.
                if (hidden != null && hidden(i / 3, center)) continue;
                if (glass != null && glass(center, uvCenter)) continue;
                // Surface mode decides in world space: LiveryFrame picks the best view from the
                // corner positions and summed vertex normals, and the triangle stays only when
                // that view is this one.
                if (view >= 0 && studioSurface)
                {
                    Vector3 p0 = toWorld.MultiplyPoint3x4(vertices[tris[i]]);
                    Vector3 p1 = toWorld.MultiplyPoint3x4(vertices[tris[i + 1]]);
                    Vector3 p2 = toWorld.MultiplyPoint3x4(vertices[tris[i + 2]]);
                    Vector3 smooth = normals.Length == vertices.Length ? normalsToWorld.MultiplyVector(normals[tris[i]] + normals[tris[i + 1]] + normals[tris[i + 2]]) : Vector3.zero;
                    if (LiveryFrame.BestView(LiveryFrame.SurfaceNormal(p0, p1, p2, smooth), top, side) != view) continue;
                }
                else if (view >= 0)
                {
                    // Summed vertex normals when present; otherwise the face cross product. Either
                    // is normalized after the transform.
                    Vector3 normal = normals.Length == vertices.Length
                        ? normals[tris[i]] + normals[tris[i + 1]] + normals[tris[i + 2]]
                        : Vector3.Cross(vertices[tris[i + 1]] - vertices[tris[i]], vertices[tris[i + 2]] - vertices[tris[i]]);
                    normal = normalsToWorld.MultiplyVector(normal).normalized;
                    if (wing)
                    {
                        Vector3 edge1 = toWorld.MultiplyVector(vertices[tris[i + 1]] - vertices[tris[i]]);
                        Vector3 edge2 = toWorld.MultiplyVector(vertices[tris[i + 2]] - vertices[tris[i]]);
                        Vector3 faceNormal = Vector3.Cross(edge1, edge2).normalized;
                        // Flips the face normal to the same side as the smooth normal, because
                        // winding alone does not fix its direction.
                        if (Vector3.Dot(faceNormal, normal) < -0.001f) faceNormal = -faceNormal;
                        // Bent means the face and smooth normals differ by more than 60 degrees
                        // (dot below 0.5); such faces use the face normal, and their vertices are
                        // marked for the normal fix below.
                        bool bent = Vector3.Dot(faceNormal, normal) < 0.5f;
                        // A degenerate triangle normalizes to zero, and this length check keeps
                        // its smooth normal.
                        if ((liveryFullSkin || bent) && faceNormal.sqrMagnitude > 0.5f)
                        {
                            normal = faceNormal;
                            if (bent)
                            {
                                bentVertices.Add(tris[i]);
                                bentVertices.Add(tris[i + 1]);
                                bentVertices.Add(tris[i + 2]);
                            }
                        }
                    }
                    // Drops faces that barely face the view (dot ≤ 0.025). In side views it also
                    // drops faces tilted more than 0.52 toward top, and with full skin those
                    // tilted away from top, unless the part is capped, where ClipCap slices
                    // instead. Wings keep only triangles whose best view is this one.
                    if (Vector3.Dot(normal, facing) <= 0.025f
                        || (view >= 2 && !wing && !capped && (Vector3.Dot(normal, top) > 0.52f || liveryFullSkin && Vector3.Dot(normal, top) < -0.52f))
                        || (wing && LiveryFrame.BestView(normal, top, side) != view))
                        continue;
                }
                kept.Add(tris[i]);
                kept.Add(tris[i + 1]);
                kept.Add(tris[i + 2]);
                keptSub.Add(sub);
            }
            // Only the index list changes, so vertex arrays stay those of the source.
            Mesh trimmed = UnityEngine.Object.Instantiate(source);
            for (int s = 0; s < trimmed.subMeshCount; s++)
            {
                var subTris = new List<int>();
                for (int k = 0; k < keptSub.Count; k++)
                {
                    if (keptSub[k] != s) continue;
                    subTris.Add(kept[k * 3]);
                    subTris.Add(kept[k * 3 + 1]);
                    subTris.Add(kept[k * 3 + 2]);
                }
                trimmed.SetTriangles(subTris, s);
            }
            if (orderedCap)
            {
                // Views 0 and 1 keep the part of each triangle whose world normal is at least 0.52
                // along the facing. Side views clip twice, keeping the band where the normal's dot
                // with top lies between -0.52 and 0.52.
                if (view < 2)
                {
                    ClipCap(trimmed, normalsToWorld, view == 0 ? top : -top, true);
                }
                else
                {
                    ClipCap(trimmed, normalsToWorld, top, false);
                    ClipCap(trimmed, normalsToWorld, -top, false);
                }
            }
            else if (!studioSurface && capped)
            {
                // Capped parts without ordering clip only in view 0, keeping front-facing regions,
                // and in side views, removing the top cap alone.
                if (view == 0 || view >= 2)
                    ClipCap(trimmed, normalsToWorld, top, view == 0);
            }
            // Wing parts never set capped or orderedCap, so trimmed still shares the source vertex
            // layout and the source-length normals array fits it. Normals nearly perpendicular to
            // the facing, or turned away from it, lose their component along the facing and gain a
            // 0.081 share of it. For example, (1,0,0) with facing (0,0,1) becomes (1,0,0.081)
            // normalized, a dot of about 0.081.
            if ((liveryFullSkin || bentVertices.Count > 0) && wing && normals.Length == vertices.Length)
            {
                Vector3 localFacing = targetTf.worldToLocalMatrix.MultiplyVector(facing).normalized;
                int corrected = 0;
                foreach (int index in kept.Distinct())
                {
                    if (!liveryFullSkin && !bentVertices.Contains(index)) continue;
                    Vector3 n = normals[index].normalized;
                    float along = Vector3.Dot(n, localFacing);
                    if (along >= 0.08f) continue;
                    Vector3 flat = n - localFacing * along;
                    normals[index] = flat.sqrMagnitude < 1e-06f ? localFacing : (flat.normalized + localFacing * 0.081f).normalized;
                    corrected++;
                }
                trimmed.normals = normals;
                if (corrected > 0)
                    Debug.Log("[LiveryCoverage] " + partName + "/" + part.craftID.ToString() + " " + meshName + " " + liveryLayer + " corrected angle-clip vertices=" + corrected.ToString());
            }
            bool liftTank = orderedCap && partName == "Rockomax32.BW" && meshName == "Rockomax_32_White";
            // Moves each vertex a fixed world distance, 0.003 in surface mode or 0.002 for the
            // lifted tank, along the direction from LiftDirections. The direction is taken to
            // world space, scaled, and then taken back to local space, so the offset does not
            // depend on part scale.
            if (view >= 0 && (studioSurface || liftTank) && trimmed.normals.Length == trimmed.vertexCount)
            {
                float lift = studioSurface ? 0.003f : 0.002f;
                Matrix4x4 toLocal = targetTf.worldToLocalMatrix;
                Vector3[] moved = trimmed.vertices;
                Vector3[] directions = LiftDirections.For(moved, studioSurface ? source.normals : trimmed.normals);
                for (int i = 0; i < moved.Length; i++)
                {
                    Vector3 worldDir = normalsToWorld.MultiplyVector(directions[i]).normalized;
                    moved[i] += toLocal.MultiplyVector(worldDir * lift);
                }
                trimmed.vertices = moved;
                trimmed.RecalculateBounds();
            }
            return trimmed;
        }

        /// <summary>
        /// Clips every triangle of submesh 0 against a threshold on its world normal, not its
        /// position. The signed distance is dot(normal, top) − 0.52, negated when above is false,
        /// and corners at or above zero are kept. An edge that crosses zero gets a new vertex at t
        /// = dFrom / (dFrom − dTo); dFrom 0.2 and dTo −0.1 give t ≈ 0.667. Output vertices are
        /// never shared, and mesh.Clear drops every attribute not rebuilt here.
        /// </summary>
        private static void ClipCap(Mesh mesh, Matrix4x4 normalsToWorld, Vector3 top, bool above)
        {
            Vector3[] vertices = mesh.vertices;
            Vector3[] normals = mesh.normals;
            Vector2[] uv = mesh.uv;
            Vector4[] tangents = mesh.tangents;
            float Distance(CapVertex v)
            {
                float d = Vector3.Dot(normalsToWorld.MultiplyVector(v.n).normalized, top) - 0.52f;
                return above ? d : -d;
            }
            CapVertex Read(int index)
            {
                return new CapVertex
                {
                    p = vertices[index],
                    n = normals[index],
                    uv = uv[index],
                    tangent = tangents.Length == vertices.Length ? tangents[index] : new Vector4(1f, 0f, 0f, 1f)
                };
            }
            // Without matching normals and UVs the mesh is left as it was.
            if (normals.Length != vertices.Length || uv.Length != vertices.Length) return;
            var outVertices = new List<Vector3>();
            var outNormals = new List<Vector3>();
            var outUvs = new List<Vector2>();
            var outTangents = new List<Vector4>();
            var outTris = new List<int>();
            int[] tris = mesh.triangles;
            for (int i = 0; i < tris.Length; i += 3)
            {
                CapVertex[] corners = { Read(tris[i]), Read(tris[i + 1]), Read(tris[i + 2]) };
                var polygon = new List<CapVertex>(4);
                for (int e = 0; e < 3; e++)
                {
                    CapVertex from = corners[e];
                    CapVertex to = corners[(e + 1) % 3];
                    float dFrom = Distance(from);
                    float dTo = Distance(to);
                    if (dFrom >= 0f) polygon.Add(from);
                    // Reached only when the signs differ, so dFrom − dTo is never zero here.
                    if (dFrom >= 0f != dTo >= 0f) polygon.Add(CapVertex.Lerp(from, to, dFrom / (dFrom - dTo)));
                }
                // The kept polygon has at most four corners and is split into a fan of triangles
                // from its first corner.
                for (int k = 1; k + 1 < polygon.Count; k++)
                {
                    foreach (CapVertex v in new[] { polygon[0], polygon[k], polygon[k + 1] })
                    {
                        outTris.Add(outVertices.Count);
                        outVertices.Add(v.p);
                        outNormals.Add(v.n);
                        outUvs.Add(v.uv);
                        outTangents.Add(v.tangent);
                    }
                }
            }
            mesh.Clear();
            mesh.SetVertices(outVertices);
            mesh.SetNormals(outNormals);
            mesh.SetUVs(0, outUvs);
            mesh.SetTangents(outTangents);
            mesh.SetTriangles(outTris, 0);
            mesh.RecalculateBounds();
        }

        /// <summary>
        /// Calls ImageConversion.LoadImage(Texture2D, byte[], bool) through the cached MethodInfo
        /// and returns its success flag; discardPixels is passed as that method's third argument.
        /// </summary>
        public static bool LoadPng(Texture2D t, byte[] data, bool discardPixels = false)
        {
            return (bool)LoadImageMethod.Invoke(null, new object[] { t, data, discardPixels });
        }

        /// <summary>
        /// Standard Base64 with '=' padding removed, '+' changed to '-' and '/' to '_'; bytes FB FF
        /// give "+/8=" and so "-_8".
        /// </summary>
        public static string Encode(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Undoes Encode and restores the padding: remainder 2 adds "==" and remainder 3 adds "=".
        /// A length leaving remainder 1 gets no padding, and FromBase64String rejects it with a
        /// FormatException.
        /// </summary>
        public static byte[] Decode(string text)
        {
            string padded = text.Replace('-', '+').Replace('_', '/');
            switch (padded.Length % 4)
            {
                case 2: padded += "=="; break;
                case 3: padded += "="; break;
            }
            return Convert.FromBase64String(padded);
        }

        /// <summary>
        /// RGBA32 with no mipmaps, clamped at the edges and sampled bilinearly.
        /// </summary>
        public static Texture2D NewCanvas(int w, int h)
        {
            var canvas = new Texture2D(w, h, TextureFormat.RGBA32, false);
            canvas.wrapMode = TextureWrapMode.Clamp;
            canvas.filterMode = FilterMode.Bilinear;
            return canvas;
        }

        /// <summary>
        /// The vertex attributes carried through ClipCap; Lerp mixes all of them linearly, and
        /// normals are not renormalized.
        /// </summary>
        private struct CapVertex
        {
            public Vector3 p;
            public Vector3 n;
            public Vector2 uv;
            public Vector4 tangent;

            public static CapVertex Lerp(CapVertex a, CapVertex b, float t)
            {
                return new CapVertex
                {
                    p = Vector3.Lerp(a.p, b.p, t),
                    n = Vector3.Lerp(a.n, b.n, t),
                    uv = Vector2.Lerp(a.uv, b.uv, t),
                    tangent = Vector4.Lerp(a.tangent, b.tangent, t)
                };
            }
        }

        /// <summary>
        /// One SourceMesh decision: own is null when the live mesh was kept, and seen and vertices
        /// tell whether the live mesh has changed since.
        /// </summary>
        private struct SourceChoice
        {
            public Mesh live;
            public Mesh own;
            public Bounds seen;
            public int vertices;
        }
    }
}

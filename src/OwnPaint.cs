/*
 * Loads the overlay shaders once from a platform-specific asset bundle, builds materials for
 * single or four-texture batched images, and cuts a part mesh down to the triangles an image frame
 * covers. Bake is the main path: it moves vertices into frame space scaled by width, height and
 * depth, drops triangles lying wholly past one side or too oblique to the frame's facing, tallies
 * each outcome in the static counters, and packs the survivors into a new mesh with frame-based
 * UVs. Combine merges such meshes and stamps each mesh's slot number into uv2.y. Stats reports the
 * counters and resets them. The material builders rely on the Shader getter having run, because
 * that getter also fills cutoutShader and batchShader.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace LiveryStudio {
    internal static class OwnPaint
    {
        /// <summary>
        /// Bake divides frame-space z by depth times this. For example, a depth of 0.1 keeps points
        /// within 1.5 units in front of or behind the frame, since 1.5 / 3 = 0.5.
        /// </summary>
        internal const float DepthScale = 30f;
        /// <summary>
        /// These counters add up over every Bake call and are cleared only by Stats.
        /// </summary>
        public static int Seen, KeptTris, DroppedRect, DroppedDepth, DroppedSteep;
        public static string Stats()
        {
            string s = "triangles seen " + Seen + ", kept " + KeptTris + ", off the picture " + DroppedRect + ", outside depth " + DroppedDepth + ", too steep " + DroppedSteep;
            // The counters are cleared after the text is built, so each report covers only the
            // calls since the previous report.
            DroppedSteep = DroppedDepth = DroppedRect = KeptTris = Seen = 0;
            return s;
        }

        private static Shader shader, cutoutShader, batchShader;
        private static bool tried;
        private const float PaintBrightness = 0.77f;
        public static bool Active { get { return Shader != null; } }
        public static bool CanBatch { get { return Active && batchShader != null && batchShader.isSupported && cutoutShader != null; } }
        private static Shader Shader
        {
            get
            {
                if (tried) return shader;
                // The flag is set before anything is loaded, so a missing or broken bundle is
                // tried only once; after that, every call returns null.
                tried = true;
                string v = Application.platform == RuntimePlatform.LinuxPlayer ? "liverystudio-linux" : (Application.platform == RuntimePlatform.OSXPlayer ? "liverystudio-osx" : "liverystudio");
                string bundle = Path.Combine(KSPUtil.ApplicationRootPath, "GameData/LiveryStudio/Shaders/" + v);
                if (!File.Exists(bundle)) { Debug.LogWarning("[OwnPaint] shader bundle missing: " + bundle); return null; }
                AssetBundle ab = AssetBundle.LoadFromFile(bundle);
                if (ab == null) { Debug.LogWarning("[OwnPaint] shader bundle did not load"); return null; }
                Shader[] all = ab.LoadAllAssets<Shader>();
                shader = all.FirstOrDefault(x => x.name == "LiveryStudio/Overlay");
                cutoutShader = all.FirstOrDefault(x => x.name == "LiveryStudio/Cutout");
                batchShader = all.FirstOrDefault(x => x.name == "LiveryStudio/Cutout4");
                Debug.Log("[OwnPaint] shader " + (shader == null ? "not found in bundle" : shader.name + (shader.isSupported ? "" : " (not supported here)")) + "; cutout " + (cutoutShader == null ? "missing" : cutoutShader.isSupported ? "ok" : "unsupported") + "; batch " + (batchShader == null ? "missing" : batchShader.isSupported ? "ok" : "unsupported") + "; bundle holds " + all.Length + " shaders");
                // An unsupported overlay shader is dropped, which makes Active false. The cutout
                // and batch shaders are kept as they were loaded.
                if (shader != null && !shader.isSupported) shader = null;
                return shader;
            }
        }

        // A renderer that could take the overlay: opaque, and not a particle system.
        public static bool Eligible(Renderer r)
        {
            Material m = r.sharedMaterial;
            if (m == null || m.shader == null) return false;
            if (m.shader.name.IndexOf("Particle", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            // A queue below 3000 falls before Unity's transparent range.
            return m.renderQueue < 3000;
        }
        public static bool SoftAlpha(Texture2D t)
        {
            return t != null && SoftAlpha(t.GetPixels32(), t.width, t.height);
        }
        /// <summary>
        /// Counts visible pixels, meaning alpha of 8 or more. A partly transparent pixel counts as
        /// graded unless its 5x5 neighbourhood holds both a near-opaque and a near-clear pixel,
        /// which is the pattern of a hard anti-aliased edge. The result is true when graded pixels
        /// exceed total/50, clamped to the range 32 to 600. For example, 10,000 visible pixels give
        /// a threshold of 200, and 1,000 visible pixels give 32.
        /// </summary>
        internal static bool SoftAlpha(Color32[] pixels, int w, int h)
        {
            long total = 0, graded = 0;
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
            {
                byte a = pixels[y * w + x].a;
                if (a < 8) continue;
                total++;
                if (a >= 247) continue;
                bool hi = false, lo = false;
                for (int j = Math.Max(0, y - 2); j <= Math.Min(h - 1, y + 2); j++)
                    for (int i = Math.Max(0, x - 2); i <= Math.Min(w - 1, x + 2); i++)
                    { var p = pixels[j * w + i]; hi |= p.a >= 247; lo |= p.a < 8; }
                if (!hi || !lo) graded++;
            }
            return graded > Math.Max(32, Math.Min(total / 50, 600));
        }

        public static Material NewMaterial(Texture texture, float opacity, float cutoff, bool fullSkin, float spec, float gloss, float metal, Color tint, int order, bool solid)
        {
            Shader s = Shader;
            // A solid image uses the cutout shader with a fixed 0.5 cutoff and ignores the opacity
            // and cutoff arguments.
            bool sharp = solid && cutoutShader != null && cutoutShader.isSupported;
            Material m = new Material(sharp ? cutoutShader : s);
            m.SetTexture("_MainTex", texture);
            if (sharp) m.SetFloat("_Cutoff", 0.5f); else { m.SetFloat("_Opacity", opacity); m.SetFloat("_Cutoff", cutoff); }
            if (fullSkin) { m.SetColor("_SpecColor", new Color(0.015f, 0.015f, 0.015f, 1f)); m.SetFloat("_Shininess", 0.03f); }
            if (spec >= 0f) PaintKit.ApplyPaintMaterial(m, spec, gloss, metal, tint);
            // Orders 0 to 49 map to queues 2450 to 2499, so order 7 gives 2457 and order 80 is
            // capped at 2499. Any negative order gives 2350.
            m.renderQueue = order >= 0 ? 2450 + Mathf.Clamp(order, 0, 49) : 2350;
            if (!sharp) m.SetFloat("_Brightness", PaintBrightness);
            return m;
        }
        public static bool CanSplitSoft { get { return Active && cutoutShader != null && cutoutShader.isSupported; } }
        public static Material NewBodyMaterial(Texture texture, bool fullSkin, float spec, float gloss, float metal, Color tint, int order)
        {
            Material m = NewMaterial(texture, 1f, 0f, fullSkin, spec, gloss, metal, tint, order, true);
            // This overrides the cutoff that NewMaterial set, so only nearly opaque pixels draw.
            m.SetFloat("_Cutoff", 0.97f);
            return m;
        }
        public static void SetBehindBody(Material m) { m.SetFloat("_Push", 0.0002f); m.SetFloat("_PushPerMetre", 0.000005f); }

        /// <summary>
        /// Needs at least four textures and uses batchShader as is, so CanBatch should hold first.
        /// </summary>
        public static Material NewBatchMaterial(Texture[] textures, bool fullSkin, float spec, float gloss, float metal, Color tint, int order)
        {
            Material m = new Material(batchShader);
            for (int i = 0; i < 4; i++) m.SetTexture("_Tex" + i, textures[i]);
            m.SetFloat("_Cutoff", 0.5f);
            if (fullSkin) { m.SetColor("_SpecColor", new Color(0.015f, 0.015f, 0.015f, 1f)); m.SetFloat("_Shininess", 0.03f); }
            if (spec >= 0f) PaintKit.ApplyPaintMaterial(m, spec, gloss, metal, tint);
            m.renderQueue = order >= 0 ? 2450 + Mathf.Clamp(order, 0, 49) : 2350;
            return m;
        }

        /// <summary>
        /// meshes and slots are parallel lists. Each input mesh's uv2 is rewritten in place: y
        /// becomes its slot, while x keeps the depth written by Bake. Identity transforms leave
        /// every vertex in its source's local space, and all meshes merge into a single submesh.
        /// </summary>
        public static Mesh Combine(List<Mesh> meshes, List<int> slots)
        {
            var cs = new CombineInstance[meshes.Count];
            int verts = 0;
            for (int i = 0; i < meshes.Count; i++)
            {
                var uv = meshes[i].uv2;
                for (int v = 0; v < uv.Length; v++) uv[v].y = slots[i];
                meshes[i].uv2 = uv;
                cs[i] = new CombineInstance { mesh = meshes[i], transform = Matrix4x4.identity };
                verts += meshes[i].vertexCount;
            }
            var m = new Mesh { name = "LiveryPaintBatch" };
            // Past 65,000 vertices the combined mesh switches to 32-bit indices, because 16-bit
            // indices stop at 65535.
            if (verts > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.CombineMeshes(cs, true, false);
            m.RecalculateBounds();
            return m;
        }

        public static Mesh Bake(Mesh source, Transform renderer, Transform frame, float width, float height, float depth, float steepLimit)
        {
            if (source == null || !source.isReadable) return null;
            var v = source.vertices;
            var n = source.normals;
            // Only submesh 0 is read.
            int[] t = source.GetTriangles(0);
            if (t.Length == 0) return null;

            Matrix4x4 toFrame = frame.worldToLocalMatrix * renderer.localToWorldMatrix;
            Matrix4x4 toWorld = renderer.localToWorldMatrix;
            Vector3 normal = frame.forward;

            var p = new Vector3[v.Length];
            var side = new byte[v.Length];
            for (int i = 0; i < v.Length; i++)
            {
                Vector3 q = toFrame.MultiplyPoint3x4(v[i]);
                q.x /= width; q.y /= height; q.z /= depth * OwnPaint.DepthScale;
                p[i] = q;
                // Bits 1 and 2 mark left and right, 4 and 8 mark below and above, and 16 and 32
                // mark behind and in front. The x and y tests allow 0.001 of slack.
                side[i] = (byte)((q.x < -0.501f ? 1 : 0) | (q.x > 0.501f ? 2 : 0) | (q.y < -0.501f ? 4 : 0) | (q.y > 0.501f ? 8 : 0) | (q.z < -0.5f ? 16 : 0) | (q.z > 0.5f ? 32 : 0));
            }

            var remap = new int[v.Length];
            for (int i = 0; i < remap.Length; i++) remap[i] = -1;
            var ints = new List<int>();
            var keep = new List<int>();
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Seen++;
                // The AND of the three masks is nonzero only when all three vertices lie past the
                // same side, so a triangle that straddles an edge is kept whole. For example, x
                // values of 0.7, 0.9 and 0.3 give masks 2, 2 and 0, which AND to 0, so the
                // triangle is kept.
                byte wall = (byte)(side[t[i]] & side[t[i + 1]] & side[t[i + 2]]);
                if ((wall & 0x0F) != 0) { DroppedRect++; continue; }
                if ((wall & 0x30) != 0) { DroppedDepth++; continue; }
                if (steepLimit > 0f)
                {
                    Vector3 a = toWorld.MultiplyPoint3x4(v[t[i]]), b = toWorld.MultiplyPoint3x4(v[t[i + 1]]), c = toWorld.MultiplyPoint3x4(v[t[i + 2]]);
                    Vector3 whole = Vector3.Cross(b - a, c - a);
                    float wholeLen = whole.magnitude;
                    // steepLimit is a cosine limit against frame.forward, and taking the absolute
                    // value lets back faces pass too. A limit of 0.5 drops faces tilted more than
                    // 60 degrees away. Near-zero-area triangles skip this test and are kept.
                    if (wholeLen > 1e-12f && Mathf.Abs(Vector3.Dot(whole / wholeLen, normal)) < steepLimit) { DroppedSteep++; continue; }
                }
                for (int k = 0; k < 3; k++)
                {
                    int j = t[i + k];
                    // Source vertices are packed in the order they are first used, and each one is
                    // copied once no matter how many kept triangles share it.
                    if (remap[j] < 0) { remap[j] = ints.Count; ints.Add(j); }
                    keep.Add(remap[j]);
                }
            }
            // Kept triangles are counted even when none survive and the method returns null.
            KeptTris += keep.Count / 3;
            if (keep.Count == 0) return null;

            var pos = new Vector3[ints.Count];
            // Normals are copied only when the source has one normal per vertex.
            var nrm = n.Length == v.Length ? new Vector3[ints.Count] : null;
            var uv = new Vector2[ints.Count];
            var uv2 = new Vector2[ints.Count];
            for (int k = 0; k < ints.Count; k++)
            {
                int j = ints[k];
                pos[k] = v[j];
                if (nrm != null) nrm[k] = n[j];
                // Shifting by 0.5 puts the frame's centre at UV 0.5, so x = -0.25 becomes u =
                // 0.25. Triangles that straddle an edge get UVs outside 0 to 1.
                uv[k] = new Vector2(p[j].x + 0.5f, p[j].y + 0.5f);
                // uv2.x carries the scaled depth, and y stays 0 until Combine writes the slot
                // number.
                uv2[k] = new Vector2(p[j].z, 0);
            }
            var m = new Mesh { name = "LiveryPaint" };
            m.vertices = pos;
            if (nrm != null) m.normals = nrm;
            m.uv = uv;
            m.uv2 = uv2;
            m.SetTriangles(keep, 0);
            m.RecalculateBounds();
            return m;
        }
    }
}

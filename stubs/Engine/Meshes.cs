// Stand-in for the game engine: meshes, renderers, mesh colliders and ray casts against their
// triangles in world space, and the frustum tests of GeometryUtility.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        Vector3[] norms = new Vector3[0];
        Vector4[] tans = new Vector4[0];
        Vector2[] uv0 = new Vector2[0], uv1 = new Vector2[0];
        List<int[]> subs = new List<int[]> { new int[0] };
        Bounds b;

        public Mesh() { }
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        /// <summary>
        /// The stub always reports the mesh as readable, unlike Unity, which gives false for a mesh
        /// imported without Read/Write enabled.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => verts.Length;
        public int subMeshCount
        {
            get => subs.Count;
            set
            {
                while (subs.Count < value) subs.Add(new int[0]);
                while (subs.Count > value && subs.Count > 0) subs.RemoveAt(subs.Count - 1);
            }
        }
        public Bounds bounds { get => b; set => b = value; }

        public Vector3[] vertices
        {
            get => (Vector3[])verts.Clone();
            set
            {
                verts = (Vector3[])(value ?? new Vector3[0]).Clone();
                if (norms.Length != verts.Length) norms = new Vector3[0];
                if (uv0.Length != verts.Length) uv0 = new Vector2[0];
                if (uv1.Length != verts.Length) uv1 = new Vector2[0];
                if (tans.Length != verts.Length) tans = new Vector4[0];
                RecalculateBounds();
            }
        }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = Checked(value); }
        public Vector4[] tangents { get => (Vector4[])tans.Clone(); set => tans = Checked(value); }
        public Vector2[] uv { get => (Vector2[])uv0.Clone(); set => uv0 = Checked(value); }
        public Vector2[] uv2 { get => (Vector2[])uv1.Clone(); set => uv1 = Checked(value); }

        T[] Checked<T>(T[] a)
        {
            a = a ?? new T[0];
            if (a.Length != 0 && a.Length != verts.Length)
                throw new ArgumentException("Mesh.set: the supplied array needs to be the same size as the Mesh.vertices array.");
            return (T[])a.Clone();
        }

        public int[] triangles
        {
            get => subs.SelectMany(s => s).ToArray();
            // The stub does not check that the index count is a multiple of three, unlike Unity,
            // which logs an error and rejects such an array. Here a trailing one or two indices
            // are stored and then skipped by the ray cast's loop over whole triangles.
            set { if (Check(value)) subs = new List<int[]> { (int[])value.Clone() }; }
        }

        /// <summary>As in the engine, bad indices are logged as an error and the triangles are not set.</summary>
        bool Check(IEnumerable<int> idx)
        {
            foreach (int i in idx)
                if (i < 0 || i >= verts.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. VertexCount: " + verts.Length);
                    return false;
                }
            if (indexFormat == IndexFormat.UInt16 && verts.Length > 65535)
            {
                Debug.LogError("Failed setting triangles. The number of supplied vertices exceeds the 16-bit index format; use IndexFormat.UInt32.");
                return false;
            }
            return true;
        }

        public int[] GetTriangles(int submesh) => (int[])subs[submesh].Clone();
        public uint GetIndexCount(int submesh) => (uint)subs[submesh].Length;
        public void SetTriangles(int[] tris, int submesh) => SetTriangles(tris, submesh, true);
        /// <summary>
        /// The stub ignores calculateBounds, so the bounds stay as the vertices setter last
        /// computed them. Unity recalculates the bounds here when the flag is true.
        /// </summary>
        public void SetTriangles(int[] tris, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= subs.Count) { Debug.LogError("Failed setting triangles. Submesh index is out of bounds."); return; }
            if (Check(tris)) subs[submesh] = (int[])tris.Clone();
        }
        public void SetTriangles(List<int> tris, int submesh) => SetTriangles(tris.ToArray(), submesh);

        public void GetVertices(List<Vector3> into) { into.Clear(); into.AddRange(verts); }
        public void GetTriangles(List<int> into, int submesh) { into.Clear(); into.AddRange(subs[submesh]); }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> v) => normals = v.ToArray();
        public void SetTangents(List<Vector4> v) => tangents = v.ToArray();
        public void SetUVs(int channel, List<Vector2> v) { if (channel == 0) uv = v.ToArray(); else uv2 = v.ToArray(); }

        public void Clear() => Clear(true);
        /// <summary>
        /// The stub ignores keepVertexLayout and resets every vertex array in the same way. In
        /// Unity the flag decides whether the vertex attribute layout is kept.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            verts = new Vector3[0]; norms = new Vector3[0]; tans = new Vector4[0];
            uv0 = new Vector2[0]; uv1 = new Vector2[0];
            subs = new List<int[]> { new int[0] };
            b = default;
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { b = default; return; }
            Vector3 lo = verts[0], hi = verts[0];
            foreach (var v in verts) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            b = new Bounds((lo + hi) * 0.5f, hi - lo);
        }


        /// <summary>
        /// The stub sets every tangent to (1, 0, 0, 1) whatever the geometry is. Unity computes
        /// tangents from the mesh's normals and UVs.
        /// </summary>
        public void RecalculateTangents() { tans = new Vector4[verts.Length]; for (int i = 0; i < tans.Length; i++) tans[i] = new Vector4(1, 0, 0, 1); }

        public void CombineMeshes(CombineInstance[] combine) => CombineMeshes(combine, true, true);
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes) => CombineMeshes(combine, mergeSubMeshes, true);
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var t = new List<Vector4>();
            var a = new List<Vector2>(); var c = new List<Vector2>();
            var merged = new List<int>(); var separate = new List<int[]>();
            bool anyN = false, anyT = false, anyA = false, anyC = false;
            foreach (var ci in combine)
            {
                var m = ci.mesh;
                if (m == null) continue;
                anyN |= m.norms.Length > 0; anyT |= m.tans.Length > 0; anyA |= m.uv0.Length > 0; anyC |= m.uv1.Length > 0;
            }
            foreach (var ci in combine)
            {
                var m = ci.mesh;
                if (m == null) continue;
                int at = v.Count;
                var mx = useMatrices ? ci.transform : Matrix4x4.identity;
                foreach (var p in m.verts) v.Add(mx.MultiplyPoint3x4(p));
                if (anyN) for (int i = 0; i < m.verts.Length; i++) n.Add(i < m.norms.Length ? mx.MultiplyVector(m.norms[i]).normalized : Vector3.up);
                if (anyT) for (int i = 0; i < m.verts.Length; i++)
                    {
                        Vector4 q = i < m.tans.Length ? m.tans[i] : new Vector4(1, 0, 0, 1);
                        Vector3 d = mx.MultiplyVector(new Vector3(q.x, q.y, q.z)).normalized;
                        t.Add(new Vector4(d.x, d.y, d.z, q.w));
                    }
                if (anyA) for (int i = 0; i < m.verts.Length; i++) a.Add(i < m.uv0.Length ? m.uv0[i] : Vector2.zero);
                if (anyC) for (int i = 0; i < m.verts.Length; i++) c.Add(i < m.uv1.Length ? m.uv1[i] : Vector2.zero);
                var tri = m.subs[Math.Min(ci.subMeshIndex, m.subs.Count - 1)].Select(i => i + at).ToArray();
                if (mergeSubMeshes) merged.AddRange(tri); else separate.Add(tri);
            }
            if (v.Count > 65535) indexFormat = IndexFormat.UInt32;
            Clear();
            verts = v.ToArray(); norms = n.ToArray(); tans = t.ToArray(); uv0 = a.ToArray(); uv1 = c.ToArray();
            subs = mergeSubMeshes ? new List<int[]> { merged.ToArray() } : (separate.Count > 0 ? separate : new List<int[]> { new int[0] });
            RecalculateBounds();
        }

        internal override Object CloneObject()
        {
            var m = (Mesh)base.CloneObject();
            m.subs = subs.Select(s => (int[])s.Clone()).ToList();
            return m;
        }

        internal Vector3[] RawVertices => verts;
        /// <summary>The index arrays of the sub-meshes as they are now (setters replace them, never change them).</summary>
        internal int[][] RawSubMeshes => subs.ToArray();
        internal bool SameSubMeshes(int[][] seen)
        {
            if (seen.Length != subs.Count) return false;
            for (int i = 0; i < seen.Length; i++) if (seen[i] != subs[i]) return false;
            return true;
        }
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        internal override void CopyState(Component from, Func<Object, Object> map) => sharedMesh = ((MeshFilter)from).sharedMesh;
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        Material[] mats = new Material[0];
        bool ownMaterials;
        MaterialPropertyBlock block;
        internal override void CopyState(Component from, Func<Object, Object> map)
        {
            var r = (Renderer)from;
            enabled = r.enabled; mats = (Material[])r.mats.Clone(); shadowCastingMode = r.shadowCastingMode; receiveShadows = r.receiveShadows;
            if (r.block != null) SetPropertyBlock(r.block);
        }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set { mats = (Material[])(value ?? new Material[0]).Clone(); ownMaterials = false; } }
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { mats = value == null ? new Material[0] : new[] { value }; ownMaterials = false; } }
        /// <summary>The first read gives this renderer its own copies of its materials, as the engine does.</summary>
        public Material[] materials
        {
            get
            {
                if (!ownMaterials) { mats = mats.Select(m => m == null ? null : Instantiate(m)).ToArray(); ownMaterials = true; }
                return (Material[])mats.Clone();
            }
            set { sharedMaterials = value; ownMaterials = true; }
        }
        public Material material { get => materials.FirstOrDefault(); set { sharedMaterial = value; ownMaterials = true; } }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public void GetPropertyBlock(MaterialPropertyBlock dest) { if (block != null) dest.CopyFrom(block); else dest.Clear(); }
        public void SetPropertyBlock(MaterialPropertyBlock b)
        {
            if (b == null) { block = null; return; }
            block = new MaterialPropertyBlock();
            block.CopyFrom(b);
        }
        protected virtual Mesh ShownMesh => GetComponent<MeshFilter>()?.sharedMesh;
        public Bounds bounds
        {
            get
            {
                var m = ShownMesh;
                if (m == null) return new Bounds(transform.position, Vector3.zero);
                var lb = m.bounds;
                var mx = transform.localToWorldMatrix;
                Vector3 c = lb.center, e = lb.extents;
                var wb = new Bounds(mx.MultiplyPoint3x4(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    wb.Encapsulate(mx.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return wb;
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        internal override void CopyState(Component from, Func<Object, Object> map) { base.CopyState(from, map); sharedMesh = ((SkinnedMeshRenderer)from).sharedMesh; }
        protected override Mesh ShownMesh => sharedMesh;
        /// <summary>No bones in the stand-in: the baked mesh is the shared mesh as it stands.</summary>
        public void BakeMesh(Mesh into)
        {
            if (into == null) return;
            into.Clear();
            if (sharedMesh == null) return;
            into.indexFormat = sharedMesh.indexFormat;
            into.vertices = sharedMesh.vertices;
            into.normals = sharedMesh.normals;
            into.tangents = sharedMesh.tangents;
            into.uv = sharedMesh.uv;
            into.uv2 = sharedMesh.uv2;
            into.subMeshCount = sharedMesh.subMeshCount;
            for (int s = 0; s < sharedMesh.subMeshCount; s++) into.SetTriangles(sharedMesh.GetTriangles(s), s);
        }
    }

    public sealed class ParticleSystemRenderer : Renderer { }

    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        internal override void CopyState(Component from, Func<Object, Object> map) { enabled = ((Collider)from).enabled; isTrigger = ((Collider)from).isTrigger; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// The stub's ray cast ignores this flag and always tests the mesh's own triangles. Unity
        /// casts against the convex hull when the collider is convex.
        /// </summary>
        public bool convex { get; set; }
        internal override void CopyState(Component from, Func<Object, Object> map)
        {
            base.CopyState(from, map);
            sharedMesh = ((MeshCollider)from).sharedMesh; convex = ((MeshCollider)from).convex;
        }

        // The world-space triangles and their box, kept between ray casts while the mesh data and the pose are the same.
        Mesh castMesh; Vector3[] castSource; int[][] castSubs; Matrix4x4 castPose;
        internal Vector3[] CastVertices; internal int[] CastTriangles; internal Bounds CastBox;

        internal void PrepareCast()
        {
            var mx = transform.localToWorldMatrix;
            if (castMesh == sharedMesh && castSource == sharedMesh.RawVertices && castPose == mx && sharedMesh.SameSubMeshes(castSubs)) return;
            var subs = sharedMesh.RawSubMeshes;
            castMesh = sharedMesh; castSource = sharedMesh.RawVertices; castSubs = subs; castPose = mx;
            CastVertices = castSource.Select(v => mx.MultiplyPoint3x4(v)).ToArray();
            CastTriangles = subs.SelectMany(t => t).ToArray();
            CastBox = new Bounds(CastVertices.Length > 0 ? CastVertices[0] : Vector3.zero, Vector3.zero);
            foreach (var w in CastVertices) CastBox.Encapsulate(w);
        }
        public override Bounds bounds
        {
            get
            {
                if (sharedMesh == null) return base.bounds;
                var mx = transform.localToWorldMatrix;
                var v = sharedMesh.RawVertices;
                if (v.Length == 0) return base.bounds;
                var b = new Bounds(mx.MultiplyPoint3x4(v[0]), Vector3.zero);
                foreach (var p in v) b.Encapsulate(mx.MultiplyPoint3x4(p));
                return b;
            }
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public int triangleIndex { get; set; }
        public Vector3 barycentricCoordinate { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;

        /// <summary>
        /// The stub's body is empty, while Unity pushes pending Transform changes into the physics
        /// scene. No push is needed here, because PrepareCast reads the collider's current
        /// localToWorldMatrix on each cast.
        /// </summary>
        public static void SyncTransforms() { }

        public static bool Raycast(Ray ray, out RaycastHit hit) => Raycast(ray, out hit, float.PositiveInfinity, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance) => Raycast(ray, out hit, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance, int layerMask) => Raycast(ray, out hit, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var all = Cast(ray, maxDistance, layerMask, q);
            if (all.Count == 0) { hit = default; return false; }
            hit = all.OrderBy(h => h.distance).First();
            return true;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            Raycast(new Ray(origin, direction), out hit, maxDistance, layerMask, q);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask) =>
            Raycast(new Ray(origin, direction), out hit, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance) =>
            Raycast(new Ray(origin, direction), out hit, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            Cast(ray, maxDistance, layerMask, q).ToArray();
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask) => RaycastAll(ray, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance) => RaycastAll(ray, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static RaycastHit[] RaycastAll(Ray ray) => RaycastAll(ray, float.PositiveInfinity, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);

        // The mesh colliders on active objects, gathered anew for each ray into this one list.
        static readonly List<MeshCollider> colliders = new List<MeshCollider>();

        /// <summary>Tests the ray against every triangle of every enabled mesh collider on an active object whose layer is in the mask;
        /// one hit per collider, the nearest.</summary>
        static List<RaycastHit> Cast(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            // The stub gathers only mesh colliders, so a ray passes through any other collider
            // type, unlike Unity, whose queries test every collider shape.
            EngineLoop.AllOf(colliders);
            foreach (var mc in colliders)
            {
                if (!mc.enabled || mc.sharedMesh == null) continue;
                if ((layerMask & (1 << mc.gameObject.layer)) == 0) continue;
                if (mc.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                mc.PrepareCast();
                var w = mc.CastVertices;
                var tris = mc.CastTriangles;
                float best = maxDistance;
                if (!Reaches(ray, mc.CastBox, best)) continue;
                RaycastHit? found = null;
                for (int t = 0; t + 2 < tris.Length; t += 3)
                {
                    Vector3 a = w[tris[t]], b = w[tris[t + 1]], c = w[tris[t + 2]];
                    if (!Intersect(ray, a, b, c, out float d, out float u, out float vv) || d > best) continue;
                    best = d;
                    Vector3 n = Vector3.Cross(b - a, c - a).normalized;
                    found = new RaycastHit
                    {
                        point = ray.GetPoint(d), normal = n, distance = d, collider = mc, triangleIndex = t / 3,
                        barycentricCoordinate = new Vector3(1 - u - vv, u, vv)
                    };
                }
                if (found.HasValue) hits.Add(found.Value);
            }
            return hits;
        }

        // Slab test: can the ray meet the box within the distance?
        static bool Reaches(Ray r, Bounds box, float maxDistance)
        {
            float near = 0, far = maxDistance;
            Vector3 lo = box.min, hi = box.max;
            for (int a = 0; a < 3; a++)
            {
                float o = r.origin[a], d = r.direction[a];
                if (Math.Abs(d) < 1e-12f) { if (o < lo[a] - 1e-4f || o > hi[a] + 1e-4f) return false; continue; }
                float t1 = (lo[a] - 1e-4f - o) / d, t2 = (hi[a] + 1e-4f - o) / d;
                if (t1 > t2) (t1, t2) = (t2, t1);
                near = Math.Max(near, t1); far = Math.Min(far, t2);
                if (near > far) return false;
            }
            return true;
        }

        // Moller-Trumbore; a front face winds clockwise seen from the ray's side.
        static bool Intersect(Ray r, Vector3 a, Vector3 b, Vector3 c, out float t, out float u, out float v)
        {
            t = u = v = 0;
            Vector3 e1 = b - a, e2 = c - a, p = Vector3.Cross(r.direction, e2);
            float det = Vector3.Dot(e1, p);
            // Back faces are not hit, as by default in the engine's physics.
            if (det < 1e-12f) return false;
            float inv = 1f / det;
            Vector3 s = r.origin - a;
            u = Vector3.Dot(s, p) * inv;
            if (u < 0 || u > 1) return false;
            Vector3 qv = Vector3.Cross(s, e1);
            v = Vector3.Dot(r.direction, qv) * inv;
            if (v < 0 || u + v > 1) return false;
            t = Vector3.Dot(e2, qv) * inv;
            return t >= 0;
        }
    }

    public static class GeometryUtility
    {
        /// <summary>Left, right, bottom, top, near, far planes of a view-projection matrix, normals inwards.</summary>
        public static void CalculateFrustumPlanes(Matrix4x4 m, Plane[] planes)
        {
            Vector4 r0 = m.GetRow(0), r1 = m.GetRow(1), r2 = m.GetRow(2), r3 = m.GetRow(3);
            Vector4[] p = { r3 + r0, r3 - r0, r3 + r1, r3 - r1, r3 + r2, r3 - r2 };
            // The stub fills at most min(6, planes.Length) entries of an array of any length,
            // unlike Unity, which throws when the array's length is not six.
            for (int i = 0; i < 6 && i < planes.Length; i++)
            {
                Vector3 n = new Vector3(p[i].x, p[i].y, p[i].z);
                float len = n.magnitude;
                planes[i] = new Plane(n / len, p[i].w / len);
            }
        }
        public static Plane[] CalculateFrustumPlanes(Matrix4x4 m) { var a = new Plane[6]; CalculateFrustumPlanes(m, a); return a; }
        public static Plane[] CalculateFrustumPlanes(Camera c) => CalculateFrustumPlanes(c.projectionMatrix * c.worldToCameraMatrix);

        public static bool TestPlanesAABB(Plane[] planes, Bounds b)
        {
            foreach (var p in planes)
            {
                Vector3 n = p.normal, e = b.extents;
                float r = e.x * Math.Abs(n.x) + e.y * Math.Abs(n.y) + e.z * Math.Abs(n.z);
                if (p.GetDistanceToPoint(b.center) + r < 0) return false;
            }
            return true;
        }
    }
}

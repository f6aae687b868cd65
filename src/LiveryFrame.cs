/*
 * Builds an orthographic frame around the craft for one of five views, then uses it to render the
 * craft to a texture and to cast rays onto surface proxies. Make gets the view axes from Axes,
 * which uses PlaneLayout to pick the craft's long axis, and sizes the frame from every visible
 * renderer's bounds. Point maps 0..1 coordinates onto the frame plane; AnyHit, Candidates and the
 * camera in Render all start reach out along normal and look along -normal.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LiveryStudio
{
    public sealed class LiveryFrame
    {
        public Vector3 centre;
        public Vector3 right;
        public Vector3 up;
        public Vector3 normal;
        public Vector3 topAxis;
        /// <summary>
        /// 0 views from the topAxis side, 1 from the opposite side, 2 from world +x, 3 from world
        /// -x, 4 obliquely.
        /// </summary>
        public int view;
        public float width;
        public float height;
        public float reach;

        /// <summary>
        /// u and v run 0..1 across the frame, so (0.5, 0.5) gives centre and (0, 1) the corner at
        /// -right, +up.
        /// </summary>
        public Vector3 Point(float u, float v)
        {
            return centre + right * ((u - 0.5f) * width) + up * ((v - 0.5f) * height);
        }

        /// <summary>
        /// Takes the first command part's nose and the bounds of visible renderers, and leaves the
        /// verdict to CraftFacing.IsPlane; without a command part the nose is zero.
        /// </summary>
        public static bool PlaneLayout(IList<Part> parts)
        {
            Part command = null;
            Bounds bounds = new Bounds();
            bool any = false;
            foreach (Part p in parts)
            {
                if (p == null || LiveryMerge.IsLiveryPart(p)) continue;
                if (command == null && p.FindModuleImplementing<ModuleCommand>() != null) command = p;
                foreach (Renderer r in p.FindModelComponents<Renderer>())
                {
                    if (!r.enabled || r is ParticleSystemRenderer) continue;
                    // The first renderer seeds the bounds, since encapsulating into a default
                    // Bounds would keep the origin inside it.
                    if (any) bounds.Encapsulate(r.bounds); else { bounds = r.bounds; any = true; }
                }
            }
            Vector3 nose = command == null ? Vector3.zero : command.transform.up;
            return CraftFacing.IsPlane(EditorDriver.editorFacility == EditorFacility.SPH, nose.y, nose.z,
                bounds.size.y, bounds.size.z);
        }

        /// <summary>
        /// The long axis is world forward in plane layout and world up otherwise. Views 0, 1 and 4
        /// take that axis flattened onto the view plane as up, so the craft's length runs
        /// vertically in the image; side views use top as up.
        /// </summary>
        static void Axes(int view, bool plane, out Vector3 top, out Vector3 normal, out Vector3 up)
        {
            Vector3 axis = plane ? Vector3.forward : Vector3.up;
            top = plane ? Vector3.up : Vector3.back;
            normal = view == 1 ? -top
                   : view == 2 ? Vector3.right
                   : view == 3 ? Vector3.left
                   : view == 0 ? top
                   : (top + Vector3.right * 0.6f - axis * 0.7f).normalized;
            up = view < 2 || view == 4 ? Vector3.ProjectOnPlane(axis, normal).normalized : top;
        }

        internal static Quaternion ProjectionRotation(int view, bool plane)
        {
            Vector3 normal, up, top;
            Axes(view, plane, out top, out normal, out up);
            return Quaternion.LookRotation(-normal, up);
        }

        public static LiveryFrame Make(int view, IList<Part> parts)
        {
            Vector3 top, normal, up;
            Axes(view, PlaneLayout(parts), out top, out normal, out up);
            Vector3 right = Vector3.Cross(up, -normal).normalized;

            float minRight = float.MaxValue, maxRight = float.MinValue;
            float minUp = float.MaxValue, maxUp = float.MinValue;
            float minDepth = float.MaxValue, maxDepth = float.MinValue;
            foreach (Part p in parts)
            {
                if (p == null || LiveryMerge.IsLiveryPart(p)) continue;
                foreach (Renderer r in p.FindModelComponents<Renderer>())
                {
                    if (!r.enabled || r is ParticleSystemRenderer) continue;
                    Bounds b = r.bounds;
                    for (int i = 0; i < 8; i++)
                    {
                        // Bits 0, 1 and 2 of i pick the sign on x, y and z, covering all eight
                        // bound corners.
                        Vector3 q = b.center + Vector3.Scale(b.extents,
                            new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                        float qr = Vector3.Dot(q, right), qu = Vector3.Dot(q, up), qn = Vector3.Dot(q, normal);
                        minRight = Mathf.Min(minRight, qr); maxRight = Mathf.Max(maxRight, qr);
                        minUp = Mathf.Min(minUp, qu); maxUp = Mathf.Max(maxUp, qu);
                        minDepth = Mathf.Min(minDepth, qn); maxDepth = Mathf.Max(maxDepth, qn);
                    }
                }
            }
            // Only a craft with no enabled non-particle renderer leaves this unchanged, so it
            // throws instead of building an infinite frame.
            if (minRight == float.MaxValue) throw new System.InvalidOperationException("Load a craft first");
            // Width and height get 3% padding and a 0.5 floor: a right span of -2 to 4 gives width
            // 6.18 with centre at 1 along right.
            return new LiveryFrame
            {
                view = view,
                topAxis = top,
                right = right,
                up = up,
                normal = normal,
                centre = right * ((minRight + maxRight) / 2f)
                       + up * ((minUp + maxUp) / 2f)
                       + normal * ((minDepth + maxDepth) / 2f),
                width = Mathf.Max(0.5f, (maxRight - minRight) * 1.03f),
                height = Mathf.Max(0.5f, (maxUp - minUp) * 1.03f),
                reach = maxDepth - minDepth + 4f,
            };
        }

        public int ViewOf(Vector3 worldNormal) { return BestView(worldNormal); }
        int BestView(Vector3 n) { return BestView(n, topAxis, Vector3.right); }
        /// <summary>
        /// Side scores are scaled by 0.6, and a later view must beat the best by 0.0001, so ties go
        /// to the earlier view; a normal halfway between top and world right scores 0.707 against
        /// 0.424 and gets view 0. Never returns 4.
        /// </summary>
        internal static int BestView(Vector3 n, Vector3 top, Vector3 right)
        {
            float vert = Vector3.Dot(n, top);
            float side = 0.6f * Vector3.Dot(n, right);
            int bestView = 0; float best = vert;
            if (-vert > best + 0.0001f) { bestView = 1; best = -vert; }
            if (side > best + 0.0001f) { bestView = 2; best = side; }
            if (-side > best + 0.0001f) { bestView = 3; }
            return bestView;
        }

        internal static Vector3 SurfaceNormal(Vector3 a, Vector3 b, Vector3 c, Vector3 shadingNormal)
        {
            // The face normal is flipped to the shading normal's side, so triangle winding order
            // does not change the result.
            Vector3 face = Vector3.Cross(b - a, c - a).normalized;
            return Vector3.Dot(face, shadingNormal) < 0f ? -face : face;
        }

        public bool AnyHit(float u, float v, SurfaceProxies proxies, out RaycastHit best)
        {
            // The ray starts reach beyond centre and runs 2*reach, clearing the frame's depth by
            // at least 4 at both ends; only colliders in proxies.Owner count.
            Ray ray = new Ray(Point(u, v) + normal * reach, -normal);
            best = default(RaycastHit);
            float nearest = float.MaxValue;
            foreach (RaycastHit h in Physics.RaycastAll(ray, reach * 2f, 1 << SurfaceProxies.Layer, QueryTriggerInteraction.Collide))
            {
                if (h.distance < nearest && proxies.Owner.ContainsKey(h.collider)) { best = h; nearest = h.distance; }
            }
            return nearest < float.MaxValue;
        }

        // Closest first. The caller owns `into` so the hot path can reuse a buffer.
        public void Candidates(float u, float v, SurfaceProxies proxies, List<SurfaceCache.Candidate> into)
        {
            foreach (RaycastHit h in Physics.RaycastAll(new Ray(Point(u, v) + normal * reach, -normal),
                reach * 2f, 1 << SurfaceProxies.Layer, QueryTriggerInteraction.Collide))
            {
                Part owner;
                if (!proxies.Owner.TryGetValue(h.collider, out owner)) continue;
                // Drops hits whose normal faces the viewer by under 0.15 in cosine; views 0 to 3
                // also keep only surfaces BestView assigns to them, while view 4 keeps every
                // facing hit.
                if (Vector3.Dot(h.normal, normal) < 0.15f) continue;
                if (view < 4 && BestView(h.normal) != view) continue;

                // Inserting from the end keeps the list sorted if it arrives sorted; an equal
                // distance goes after existing entries, which are never removed.
                int at = into.Count;
                while (at > 0 && into[at - 1].Hit.distance > h.distance) at--;
                into.Insert(at, new SurfaceCache.Candidate { Owner = owner, Hit = h });
            }
        }

        public Texture2D Render(IList<Part> parts, int size)
        {
            GameObject go = new GameObject("LiveryOrthographicCamera");
            Camera cam = go.AddComponent<Camera>();
            cam.enabled = false;
            cam.orthographic = true;
            cam.orthographicSize = height / 2f;
            cam.aspect = width / height;
            cam.nearClipPlane = 0.02f;
            cam.farClipPlane = reach * 3f;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.12f, 0.15f, 0.18f, 1f);
            cam.transform.position = centre + normal * reach;
            cam.transform.rotation = Quaternion.LookRotation(-normal, up);

            // The light sits on the camera's object, so it shines along the view direction.
            Light sun = go.AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.intensity = 1.1f;
            sun.color = new Color(1f, 0.97f, 0.93f);
            // Light and camera share layer 30, so only the renderers moved there below are drawn
            // and lit.
            sun.cullingMask = 1 << 30;
            cam.cullingMask = 1 << 30;
            cam.allowHDR = false;
            cam.allowMSAA = true;

            Dictionary<GameObject, int> was = new Dictionary<GameObject, int>();
            foreach (Part p in parts)
            {
                if (p == null) continue;
                foreach (Renderer r in p.FindModelComponents<Renderer>())
                {
                    // A repeated object is skipped so its first recorded layer is not overwritten
                    // by 30.
                    if (was.ContainsKey(r.gameObject)) continue;
                    was[r.gameObject] = r.gameObject.layer;
                    r.gameObject.layer = 30;
                }
            }

            // The longer side gets size pixels, both at least 16: width 6, height 3, size 512
            // gives 512 by 256.
            int cw = Mathf.Max(16, Mathf.RoundToInt(size * width / Mathf.Max(width, height)));
            int ch = Mathf.Max(16, Mathf.RoundToInt(size * height / Mathf.Max(width, height)));
            RenderTexture target = new RenderTexture(cw, ch, 24, RenderTextureFormat.ARGB32);
            target.antiAliasing = 4;
            target.Create();
            RenderTexture prev = RenderTexture.active;
            Texture2D canvas = null;
            try
            {
                cam.targetTexture = target;
                cam.Render();
                RenderTexture.active = target;
                canvas = PaintKit.NewCanvas(cw, ch);
                canvas.ReadPixels(new Rect(0, 0, cw, ch), 0, 0);
                canvas.Apply();
            }
            finally
            {
                // Runs even if rendering throws, restoring layers and the active target; objects
                // destroyed in the meantime are skipped.
                foreach (KeyValuePair<GameObject, int> kv in was)
                    if (kv.Key != null) kv.Key.layer = kv.Value;
                RenderTexture.active = prev;
                cam.targetTexture = null;
                target.Release();
                Object.Destroy(target);
                Object.Destroy(go);
            }
            return canvas;
        }
    }
}

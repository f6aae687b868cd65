/*
 * Rays into the preview and the mapping between the craft, the views' canvases and the screen.
 * The clones sit at Shift, so every ray handed to Raycast is in that shifted space, while the
 * points it gives back, like every point the studio keeps, are on the craft itself. A view's
 * canvas is the frame's plane: UV is the inverse of LiveryFrame.Point, and Depth is the distance
 * out along the frame's normal, so a larger depth is nearer the viewer, as in the depth buffers
 * that Raster fills.
 */
using UnityEngine;

namespace LiveryStudio
{
    public sealed partial class Paint3D : MonoBehaviour
    {
        /// <summary>
        /// A ray through a point of the view given from 0 to 1 on both axes, y up. The view shows
        /// the whole render target, so this is the camera's own viewport; the ray is in the
        /// shifted space of the clones.
        /// </summary>
        private Ray ViewRay(Vector2 normalised)
        {
            return cam.ViewportPointToRay(new Vector3(normalised.x, normalised.y, 0f));
        }

        /// <summary>
        /// The first clone the ray meets, looking past glass as SurfaceDepth does. The hit comes
        /// back without Shift, with the view its triangle was given and its place on that view's
        /// canvas. A triangle that has no view (protected, hidden or not paintable) takes the view
        /// its normal faces, so the view is always one of the four.
        /// </summary>
        private bool Raycast(Ray r, out Pick hit)
        {
            hit = default(Pick);
            // At most six glass layers are passed, as in SurfaceDepth.
            for (int guard = 0; guard < 6; guard++)
            {
                RaycastHit h;
                if (!Physics.Raycast(r, out h, 1000f, 1 << CloneLayer, QueryTriggerInteraction.Ignore)) return false;
                Clone clone;
                // Anything on the clone layer that is not a clone (none is expected) ends the
                // search as a miss rather than being looked past.
                if (!byCollider.TryGetValue(h.collider, out clone)) return false;
                if (clone.glass)
                {
                    r.origin = h.point + r.direction * 0.002f;
                    continue;
                }
                Vector3 point = h.point - Shift;
                int triangle = h.triangleIndex;
                int view = clone.triView != null && triangle >= 0 && triangle < clone.triView.Length
                    ? clone.triView[triangle] : -1;
                if (view < 0) view = frames[0].ViewOf(h.normal);
                hit = new Pick
                {
                    clone = clone, point = point, normal = h.normal, view = view, triangle = triangle,
                    uv = UV(frames[view], point)
                };
                return true;
            }
            return false;
        }

        /// <summary>
        /// Where a point falls on a view's canvas, 0 to 1 across the frame's width and height: the
        /// inverse of LiveryFrame.Point, so UV(f, f.Point(u, v)) gives (u, v) back.
        /// </summary>
        private Vector2 UV(LiveryFrame f, Vector3 world)
        {
            Vector3 d = world - f.centre;
            return new Vector2(Vector3.Dot(d, f.right) / f.width + 0.5f, Vector3.Dot(d, f.up) / f.height + 0.5f);
        }

        /// <summary>
        /// How far out along the frame's normal a point lies, from the frame's centre. This is the
        /// value the depth buffers hold and PixelWorld puts back.
        /// </summary>
        private float Depth(LiveryFrame f, Vector3 world)
        {
            return Vector3.Dot(world - f.centre, f.normal);
        }

        /// <summary>
        /// Whether the camera sees a point on the craft (given without Shift): it lies in front of
        /// the camera and nothing stands closer along the line to it. The 2 cm slack lets a point
        /// on the surface, or lifted just off it, count as seen.
        /// </summary>
        private bool WrapPointVisible(Vector3 p)
        {
            Vector3 eye = cam.transform.position;
            Vector3 to = p + Shift - eye;
            float distance = to.magnitude;
            if (distance < 1e-4f || Vector3.Dot(to, cam.transform.forward) <= 0f) return false;
            Pick first;
            if (!Raycast(new Ray(eye, to), out first)) return true;
            return (first.point + Shift - eye).magnitude >= distance - 0.02f;
        }

        /// <summary>
        /// The index of the pixel a pick lands on in a w by h canvas of its view, rows from the
        /// bottom; a pick just off the edge takes the edge pixel.
        /// </summary>
        private int PixelAt(Pick p, int w, int h)
        {
            int x = Mathf.Clamp((int)Mathf.Floor(p.uv.x * w), 0, w - 1);
            int y = Mathf.Clamp((int)Mathf.Floor(p.uv.y * h), 0, h - 1);
            return y * w + x;
        }

        /// <summary>
        /// Where a point on the craft (without Shift) shows in the camera's viewport, 0 to 1 with y
        /// up. False when it lies behind the camera; the point is filled in either way.
        /// </summary>
        private bool ViewportOf(Vector3 world, out Vector2 v)
        {
            Vector3 s = cam.WorldToViewportPoint(world + Shift);
            v = new Vector2(s.x, s.y);
            return s.z > 0f;
        }

        /// <summary>
        /// The GUI point in a view rectangle of a viewport point: x scales across, and y is turned
        /// over because GUI y runs downward.
        /// </summary>
        private Vector2 ScreenIn(Rect view, Vector2 p)
        {
            return new Vector2(view.x + p.x * view.width, view.y + (1f - p.y) * view.height);
        }

        /// <summary>
        /// Whether a pick lies under other geometry in its own view: the pixel it lands on holds
        /// a surface nearer the viewer by more than the depth slack, so paint put there would
        /// land on that surface instead.
        /// </summary>
        private bool Buried(Pick p)
        {
            int v = p.view;
            int at = PixelAt(p, cw[v], ch[v]);
            return owner[v][at] != 0 && depth[v][at] > Depth(frames[v], p.point) + DepthSlack(v);
        }

        /// <summary>
        /// How much nearer a surface must be before it counts as lying over another in a view's
        /// depth buffer: 2 cm plus two pixels' width, so a slanted surface does not bury itself
        /// between neighbouring pixels.
        /// </summary>
        private float DepthSlack(int v)
        {
            return 0.02f + 2f * frames[v].width / cw[v];
        }
    }
}

/*
 * The loaded livery's layer groups as the studio sees them. A group is every flat layer of the
 * painter that carries the same name, on whichever of the four views it lies; the painter keeps
 * the layers, and the studio only reads and places them. This file lists the groups and their
 * pictures, finds the view a group faces and its box there, keeps and puts back their placements
 * for undo, selects a group and rebuilds the imported underlay.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LiveryStudio
{
    public sealed partial class Paint3D : MonoBehaviour
    {
        /// <summary>The group names in the order they first appear, view 0 first, bottom layer first.</summary>
        private List<string> GroupNames()
        {
            var names = new List<string>();
            for (int v = 0; v < 4; v++)
                foreach (LiveryPaintLayer layer in LiveryPainter.Instance.FlatLayersOf(v))
                    if (!names.Contains(layer.name)) names.Add(layer.name);
            return names;
        }

        /// <summary>Every layer of the group, view 0's first, each view's in stacking order.</summary>
        private List<LiveryPaintLayer> Pictures(string group)
        {
            var all = new List<LiveryPaintLayer>();
            for (int v = 0; v < 4; v++) all.AddRange(Pictures(group, v));
            return all;
        }

        /// <summary>The group's layers on one view, in stacking order.</summary>
        private List<LiveryPaintLayer> Pictures(string group, int view)
        {
            return LiveryPainter.Instance.FlatLayersOf(view).FindAll(l => l.name == group);
        }

        private LiveryPaintLayer FirstPicture(string group)
        {
            for (int v = 0; v < 4; v++)
                foreach (LiveryPaintLayer layer in LiveryPainter.Instance.FlatLayersOf(v))
                    if (layer.name == group) return layer;
            return null;
        }

        /// <summary>
        /// Of the views the group has pictures on (any view for null), the one turned most toward
        /// the camera. -1 when none faces it by at least 0.1, or the group has no picture:
        /// callers test for that before indexing frames.
        /// </summary>
        private int FacingView(string g)
        {
            int best = -1;
            float most = float.MinValue;
            Vector3 toward = -cam.transform.forward;
            for (int v = 0; v < 4; v++)
            {
                if (g != null && Pictures(g, v).Count == 0) continue;
                float facing = Vector3.Dot(frames[v].normal, toward);
                if (facing >= 0.1f && facing > most) { most = facing; best = v; }
            }
            return best;
        }

        /// <summary>
        /// Where the group shows in a view, in metres from the frame centre along its right (west
        /// to east) and up (south to north): the visible content of each picture, or its warp
        /// points when warped, carried through the picture's placement. False, with zeros, when
        /// nothing of the group shows there.
        /// </summary>
        private bool GroupBounds(string group, int view, out float w, out float e, out float s, out float n)
        {
            w = s = float.MaxValue;
            e = n = float.MinValue;
            LiveryPainter painter = LiveryPainter.Instance;
            foreach (LiveryPaintLayer p in Pictures(group, view))
            {
                var points = new List<P2>();
                if (p.placeWarp != null)
                {
                    for (int i = 0; i < LayerWarp.PointsOf(p.placeWarp); i++) points.Add(LayerWarp.Point(p.placeWarp, i));
                }
                else
                {
                    float u0, v0, u1, v1;
                    if (!painter.ContentOf(p.canvas, out u0, out v0, out u1, out v1)) continue;
                    // A mirrored picture's content sits mirrored about the canvas centre, as in WarpOf.
                    if (p.mirror) { float t = u0; u0 = 1f - u1; u1 = 1f - t; }
                    foreach (P2 c in new[] { new P2(u0, v0), new P2(u1, v0), new P2(u1, v1), new P2(u0, v1) })
                        points.Add(Placement.CanvasToFrame(c.x, c.y, p.offset.x, p.offset.y, p.scale, p.rotation, 1f, 1f));
                }
                foreach (P2 at in points)
                {
                    P2 shown = WarpShown(p, view, at);
                    w = Mathf.Min(w, shown.x); e = Mathf.Max(e, shown.x);
                    s = Mathf.Min(s, shown.y); n = Mathf.Max(n, shown.y);
                }
            }
            if (e < w) { w = e = s = n = 0f; return false; }
            return true;
        }

        /// <summary>
        /// The middle of the group on the craft. Each view it shows on votes along the world axes
        /// its plane spans, as BeginSheetTransform finds a layer's pivot; an axis no view spans
        /// takes frame 0's centre.
        /// </summary>
        private Vector3 GroupPivot(string group)
        {
            Vector3 weighted = Vector3.zero, weights = Vector3.zero;
            for (int v = 0; v < 4; v++)
            {
                float w, e, s, n;
                if (!GroupBounds(group, v, out w, out e, out s, out n)) continue;
                LiveryFrame f = frames[v];
                Vector3 centre = f.centre + f.right * ((w + e) / 2f) + f.up * ((s + n) / 2f);
                Vector3 axes = Abs(f.right) + Abs(f.up);
                weighted += Vector3.Scale(centre, axes);
                weights += axes;
            }
            Vector3 fallback = frames[0].centre;
            return new Vector3(weights.x > 0.01f ? weighted.x / weights.x : fallback.x,
                               weights.y > 0.01f ? weighted.y / weights.y : fallback.y,
                               weights.z > 0.01f ? weighted.z / weights.z : fallback.z);
        }

        /// <summary>
        /// The placement of each layer as it is now, for an undo step. Warps are kept by
        /// reference: a warp is never written into, only replaced.
        /// </summary>
        private List<Placed> PlacementsOf(List<LiveryPaintLayer> l)
        {
            var placed = new List<Placed>(l.Count);
            foreach (LiveryPaintLayer p in l)
                placed.Add(new Placed
                {
                    Layer = p, Move = p.placeMove, Pivot = p.placePivot, Scale = p.placeScale,
                    Turn = p.placeTurn, Keep = p.keepParts, Visible = p.visible, Warp = p.placeWarp
                });
            return placed;
        }

        /// <summary>Puts the kept placements back; every view is redrawn on its next pass.</summary>
        private void RestorePlacements(List<Placed> placed)
        {
            foreach (Placed p in placed)
            {
                p.Layer.placeMove = p.Move;
                p.Layer.placePivot = p.Pivot;
                p.Layer.placeScale = p.Scale;
                p.Layer.placeTurn = p.Turn;
                p.Layer.keepParts = p.Keep;
                p.Layer.visible = p.Visible;
                p.Layer.placeWarp = p.Warp;
            }
            for (int v = 0; v < 4; v++) underStale[v] = true;
        }

        /// <summary>
        /// Makes g the group the box, the properties and the warp act on, with the Select tool and
        /// no object selected; null only drops the group. Either way warp mode ends and the next
        /// edit opens an undo step of its own.
        /// </summary>
        private void SelectGroup(string g)
        {
            warpMode = false;
            gestureOpen = false;
            if (g == null) { group = null; return; }
            FinishDrag();
            EndSheetTransform(true);
            SetTool(Tool.Select);
            selected = null;
            group = g;
            status = g + " selected. Drag its box on the aircraft, or set it in Properties.";
        }

        /// <summary>
        /// Composes the imported layers again on every view and recounts them, after layers were
        /// taken or given back or the loaded livery was shown or hidden.
        /// </summary>
        private void RebuildUnderlay()
        {
            foreach (float _ in UnderlaySteps())
            {
            }
            for (int v = 0; v < 4; v++) underStale[v] = false;
        }
    }
}

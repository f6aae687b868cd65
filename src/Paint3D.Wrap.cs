/*
 * Decides whether an image can wrap around a round fuselage part, and maps between wrap
 * coordinates and points on the craft. FindImageWrap tests a picked surface for roundness by
 * fitting a ring of rays (SampleShell). MapImage then builds a WrapMap from the ImageWrap, an
 * anchor and a view, and WrappedObjectPick turns coordinates back into surface picks, reaching
 * sideways onto wings when Across parts is on. ChangeImageFit and ChangeWrapScope check every
 * linked copy first and change nothing until all checks pass. wrapRefusal is shared text: the
 * failing check sets it and callers read it for status messages; shells and profiles cache
 * measurements per part.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LiveryStudio
{
    public sealed partial class Paint3D : MonoBehaviour
    {
        bool WrapCoordinates(PaintObject o, WrapMap map, Pick hit, out float x, out float y)
        {
            return WrapCoordinates(o.wrap, o.wrapAcross, map, hit, out x, out y);
        }

        /// <summary>
        /// Returns false with x and y at zero when the hit is not accepted. A hit on the wrap's own
        /// part always maps. With across off, only parts that pass SameShell count. With across on,
        /// AllowsWrapNeighbour decides and the map is asked through its overload taking true.
        /// </summary>
        bool WrapCoordinates(ImageWrap wrap, bool across, WrapMap map, Pick hit, out float x, out float y)
        {
            // Both out values must be assigned before any early return, so they start at zero.
            x = y = 0f;
            if (hit.clone.part == wrap.part) return map.Coordinates(hit.point, out x, out y);
            if (!across) return SameShell(wrap, hit.clone.partId) && map.Coordinates(hit.point, out x, out y);
            return AllowsWrapNeighbour(wrap, hit) && map.Coordinates(hit.point, true, out x, out y);
        }

        /// <summary>
        /// Turns the stored 2D wrap offset into a world vector along the map's Right and Up at the
        /// image's current anchor.
        /// </summary>
        Vector3 WrapOffsetDirection(PaintObject o)
        {
            WrapMap map = MapImage(o.wrap, o.world, o.view);
            return map.Right * o.wrapOffset.x + map.Up * o.wrapOffset.y;
        }

        /// <summary>
        /// Inverse of WrapOffsetDirection: projects a world offset onto this copy's own map axes.
        /// Example: offset (2,0,0) with Right (1,0,0) and Up (0,1,0) gives wrapOffset (2,0).
        /// </summary>
        void SetPartnerWrapOffset(PaintObject copy, Vector3 offset)
        {
            WrapMap map = MapImage(copy.wrap, copy.world, copy.view);
            copy.wrapOffset = new Vector2(Vector3.Dot(offset, map.Right), Vector3.Dot(offset, map.Up));
        }

        /// <summary>
        /// Works in two passes. The first pass finds a WrapSpot for the image and each twin without
        /// touching them. The second pass records an undo point and applies the spots.
        /// </summary>
        void ChangeImageFit(PaintObject image, ImageSurface mode)
        {
            List<PaintObject> group = Twins(image);
            // Putting the image at index 0 makes the j == 0 test refer to the image itself, and
            // keeps spots aligned with group by index.
            group.Insert(0, image);
            WrapSpot[] spots = new WrapSpot[group.Count];
            // Only the first refusal reason among the copies is kept, for the final status text.
            string refusal = null;
            for (int j = 0; j < group.Count; j++)
            {
                PaintObject copy = group[j];
                if (mode == ImageSurface.Flat)
                {
                    Pick flat;
                    // To flatten, the code finds where the wrapped centre (offset included) really
                    // lands and anchors the flat image there. If nothing is found, the anchor
                    // stays default and the object keeps its position.
                    if (copy.wrap?.part != null && WrappedObjectPick(copy.wrap, copy.wrapAcross, Map(copy), copy.wrapOffset.x, copy.wrapOffset.y, out flat))
                        spots[j].anchor = flat;
                }
                else
                {
                    // Copies that are already wrapped keep their wrap and offset. The others
                    // search under their centre, and only the explicit Wrap mode may reach from a
                    // wing.
                    if (copy.wrap?.part != null) spots[j] = new WrapSpot { wrap = copy.wrap, offset = copy.wrapOffset };
                    else FindWrapUnder(copy, mode == ImageSurface.Wrap, out spots[j]);
                    if (spots[j].wrap == null && refusal == null) refusal = wrapRefusal;
                    // Only the main image's failure stops Wrap mode, and it returns before the
                    // undo point, so nothing is changed. Twins that fail simply end up flat in the
                    // second pass.
                    if (j == 0 && mode == ImageSurface.Wrap && spots[0].wrap == null)
                    {
                        Warn("Can't wrap here: " + wrapRefusal + ". Try Auto or Flat.");
                        Debug.Log("[Studio] surface fit Wrap refused for " + copy.name + ": " + wrapRefusal + " (view " + copy.view.ToString()
                            + " at " + (copy.world - frames[0].centre).ToString("F2") + ")");
                        return;
                    }
                }
            }
            // The undo point is taken only after every spot is known, so a refused change leaves
            // no undo entry.
            ObjectUndoPoint();
            int wrapped = 0;
            bool fromWing = false;
            for (int i = 0; i < group.Count; i++)
            {
                PaintObject o = group[i];
                WrapSpot spot = spots[i];
                MarkObject(o);
                LiveryFrame frame = frames[o.view];
                // Captures the image's visible up direction from its state before the change. The
                // rotation can then be recomputed so the picture looks the same in its new frame.
                Vector3 up = o.wrap?.part != null ? WrappedImageUp(o.wrap, o.world, o.view, o.rotation) : Symmetry.PictureUp(frame.right, frame.up, o.rotation);
                if (spot.anchor.clone != null)
                {
                    // A non-null anchor clone means a new surface point was found, so the object
                    // moves onto it, possibly into another view.
                    o.view = spot.anchor.view;
                    o.world = spot.anchor.point;
                    o.normal = spot.anchor.normal;
                    o.uv = spot.anchor.uv;
                }
                // A null spot.wrap, in Flat mode or where no round surface exists, leaves this
                // copy flat.
                o.wrap = spot.wrap;
                o.wrapOffset = spot.offset;
                o.surfaceFit = mode;
                // Flat clears Across parts and the wing floor. A wrap found from a wing turns
                // Across parts on and stores the floor. Otherwise both are left as they were.
                if (mode == ImageSurface.Flat)
                {
                    o.wrapAcross = false;
                    o.wing = default(WingFloor);
                }
                else if (spot.fromWing)
                {
                    o.wrapAcross = true;
                    o.wing = spot.wing;
                    fromWing = true;
                }
                if (spot.anchor.clone != null)
                {
                    // The frame is read again because o.view may have changed. The rotation is
                    // rebuilt from the earlier up vector, using either the new wrap map or the
                    // flat frame.
                    frame = frames[o.view];
                    o.rotation = o.wrap != null ? WrappedImageAngle(o.wrap, o.world, o.view, up) : ObjectTransform.Wrap(Symmetry.RotationFor(up, frame.right, frame.up));
                }
                if (o.wrap != null) wrapped++;
                MarkObject(o);
            }
            // Example: a group of 3 with 2 wrapped gives 1, reported as "1 linked copy stays
            // flat".
            int flatCopies = group.Count - wrapped;
            if (mode == ImageSurface.Flat)
                objectStatus = "Surface fit: flat.";
            else if (image.wrap == null)
                objectStatus = "Auto kept it flat: " + refusal + ".";
            else
                objectStatus = (fromWing ? "Wrapped from the fuselage. Across parts is on." : "Wrapped.")
                    + (flatCopies > 0 ? " " + flatCopies.ToString() + " linked cop" + (flatCopies == 1 ? "y stays" : "ies stay") + " flat: no round surface there." : "");
            Debug.Log("[Studio] surface fit " + mode.ToString() + " on " + image.name + ": " + wrapped.ToString() + " of " + group.Count.ToString() + " wrapped"
                + (fromWing ? " from a wing" : "") + (mode != ImageSurface.Flat && refusal != null ? ", " + refusal : ""));
        }

        /// <summary>
        /// Makes two probes. The first casts from 50 units out along the view's normal, onto
        /// whatever is outermost at the image centre. If that yields no wrap, the second casts
        /// along the object's own stored normal from 0.22 above it. The second hit counts only if
        /// it lies within 0.3 of the centre in the view plane.
        /// </summary>
        bool FindWrapUnder(PaintObject o, bool allowWing, out WrapSpot spot)
        {
            Vector3 normal = frames[o.view].normal;
            spot = default(WrapSpot);
            // This default stays if no ray hits. FindImageWrap and FindWingWrap overwrite it when
            // a surface is hit but refused.
            wrapRefusal = "no paintable surface under the image's centre";
            Pick hit;
            if (Raycast(new Ray(o.world + Shift + normal * 50f, -normal), out hit) && TryWrap(hit, allowWing, out spot))
                return true;

            if (Raycast(new Ray(o.world + Shift + o.normal * 0.22f, -o.normal), out hit)
                && Vector3.ProjectOnPlane(hit.point - o.world, normal).magnitude < 0.3f)
                return TryWrap(hit, allowWing, out spot);
            return false;
        }

        /// <summary>
        /// Records the reason and returns null, so each check can end with a single return
        /// NoWrap(...).
        /// </summary>
        ImageWrap NoWrap(string reason)
        {
            wrapRefusal = reason;
            return null;
        }

        /// <summary>
        /// A round part under the hit always wins, with the hit as anchor and a zero offset. Only
        /// when it is not round, and allowWing is set, is a fuselage sought from the wing.
        /// </summary>
        bool TryWrap(Pick surface, bool allowWing, out WrapSpot spot)
        {
            spot = default(WrapSpot);
            ImageWrap round = FindImageWrap(surface);
            if (round != null)
            {
                spot = new WrapSpot { wrap = round, anchor = surface };
                return true;
            }
            return allowWing && FindWingWrap(surface, out spot);
        }

        /// <summary>
        /// Ranks the hit part's neighbours and probes each in turn for a round spot. It accepts one
        /// only if the wing hit maps to wrap coordinates that lead back to the same point.
        /// </summary>
        bool FindWingWrap(Pick surface, out WrapSpot spot)
        {
            spot = default(WrapSpot);
            if (surface.clone == null) return false;
            Part u = surface.clone.part;
            // FindImageWrap calls below overwrite wrapRefusal, so the wing's own refusal is kept
            // here and restored on failure.
            string saved = wrapRefusal;
            Vector3 up = frames[0].up, axis = frames[0].normal;
            List<KeyValuePair<float, Part>> neighbours = new List<KeyValuePair<float, Part>>();
            foreach (int index in WrapNeighbours(u))
            {
                // WrapNeighbours returns 1-based indices into partIndex.
                Part candidate = partIndex[index - 1];
                Bounds flatBounds;
                if (!TryPaintBounds(candidate, out flatBounds)) continue;
                Vector3 flatCentre = flatBounds.center - Shift - frames[0].centre;
                // Half-size of the bounds projected onto up. Example: up (0,1,0) and extents
                // (1,2,3) give 2.
                float radius = Mathf.Abs(up.x) * flatBounds.extents.x + Mathf.Abs(up.y) * flatBounds.extents.y + Mathf.Abs(up.z) * flatBounds.extents.z;
                // Distance along up from the hit to the candidate's bounds, zero when the hit lies
                // within them.
                float gap = Mathf.Max(0, Mathf.Abs(Vector3.Dot(surface.point - flatBounds.center + Shift, up)) - radius);
                // The sideways distance from the craft centre is rounded to quarter units and
                // weighted by 100, so parts near the centreline sort first. gap only orders parts
                // within a band. Example: offset 0.05 with gap 2 gives key 2, and offset 0.3 with
                // gap 0.5 gives 100.5.
                neighbours.Add(new KeyValuePair<float, Part>(Mathf.Round(Mathf.Abs(Vector3.Dot(flatCentre, frames[0].right)) * 4) * 100 + gap, candidate));
            }
            neighbours.Sort(delegate(KeyValuePair<float, Part> a, KeyValuePair<float, Part> b) { return a.Key.CompareTo(b.Key); });

            foreach (KeyValuePair<float, Part> item in neighbours)
            {
                Part host = item.Value;
                Bounds flat;
                // Skips hosts that don't list the wing back as a neighbour, have no paint bounds,
                // or whose up axis is more than about 14 degrees off the craft length.
                if (Array.IndexOf(WrapNeighbours(host), surface.clone.partId) < 0
                    || !TryPaintBounds(host, out flat)
                    || Mathf.Abs(Vector3.Dot(host.transform.up, up)) < 0.97f) continue;
                Vector3 c = flat.center - Shift;
                Vector3 e = flat.extents;
                float half = Mathf.Abs(e.x * up.x) + Mathf.Abs(e.y * up.y) + Mathf.Abs(e.z * up.z);
                // The wing hit's position along the host, clamped to 80% of the half-length so
                // probes stay on the host.
                float along = Mathf.Clamp(Vector3.Dot(surface.point - c, up), -half * 0.8f, half * 0.8f);
                // Tries the wing's own height first, then halfway to the host middle, then the
                // middle, then 40% of the half-length each way. The first height that verifies
                // wins.
                foreach (float lift in new[] { along, along * 0.5f, 0f, half * 0.4f, -half * 0.4f })
                {
                    Pick beyond;
                    // Accepted only if the ray lands on this host and in view 0.
                    if (!Raycast(new Ray(c + up * lift + axis * 50f + Shift, -axis), out beyond)
                        || beyond.clone.part != host || beyond.view != 0) continue;
                    ImageWrap hostWrap = FindImageWrap(beyond);
                    if (hostWrap == null) continue;
                    // A round host exists but the wing hit is not in view 0. The search ends at
                    // once without trying other hosts, and the reason depends on FlyingSurface.
                    if (surface.view != 0)
                    {
                        wrapRefusal = FlyingSurface(surface.clone.partId, new Dictionary<int, bool>())
                            ? "from a wing, Wrap covers its top side only" : saved;
                        return false;
                    }
                    WingFloor floor = FloorFrom(surface);
                    // Building the map at the host point with the wing floor lets coordinates
                    // reach off the shell onto the wing.
                    WrapMap map = MapImage(hostWrap, beyond.point, beyond.view, floor);
                    Pick landed;
                    // Round trip: the wing hit is turned into coordinates, then back into a pick,
                    // which must land within 0.2 units of the hit (0.04 squared).
                    if (WrapCoordinates(hostWrap, true, map, surface, out float x, out float y) && WrappedObjectPick(hostWrap, true, map, x, y, out landed)
                        && (landed.point - surface.point).sqrMagnitude <= 0.04f)
                    {
                        spot = new WrapSpot { wrap = hostWrap, anchor = beyond, offset = new Vector2(x, y), fromWing = true, wing = floor };
                        return true;
                    }
                }
            }
            // The reason is extended only when FlyingSurface holds; otherwise the wing's saved
            // reason is restored.
            wrapRefusal = FlyingSurface(surface.clone.partId, new Dictionary<int, bool>())
                ? saved + ", and no round fuselage attached to " + u.partInfo.title + " can wrap to that spot" : saved;
            return false;
        }

        /// <summary>
        /// Toggles Across parts for an image and its twins; templates only flip the flag. Turning
        /// it off requires each offset copy's centre to still land on its own shell with across
        /// off. Any failure aborts before the undo point.
        /// </summary>
        void ChangeWrapScope(PaintObject image)
        {
            bool all = !image.wrapAcross;
            if (IsTemplate(image)) { image.wrapAcross = all; return; }
            List<PaintObject> group = Twins(image);
            group.Insert(0, image);
            Pick[] targets = new Pick[group.Count];
            if (!all) for (int j = 0; j < group.Count; j++)
            {
                PaintObject copy = group[j];
                // Copies without a wrap or with a zero offset skip the check. Their target keeps a
                // null clone, so their anchor is left alone below.
                if (copy.wrap?.part != null && copy.wrapOffset != Vector2.zero
                    && !WrappedPick(copy.wrap, MapImage(copy.wrap, copy.world, copy.view), copy.wrapOffset.x, copy.wrapOffset.y, out targets[j], false))
                { objectStatus = "Move the image's centre onto the fuselage before turning Across parts off."; return; }
            }
            ObjectUndoPoint();
            for (int i = 0; i < group.Count; i++)
            {
                PaintObject o = group[i];
                MarkObject(o);
                // Folds the offset into a new anchor at the same surface point, so the image stays
                // put while its offset resets to zero.
                if (targets[i].clone != null) { SetWrappedAnchor(o, targets[i]); o.wrapOffset = Vector2.zero; }
                o.wrapAcross = all;
                // Turning it on measures the wing floor under the image. Turning it off, or an
                // unwrapped copy, clears the floor.
                o.wing = all && o.wrap?.part != null ? FloorUnder(o) : default(WingFloor);
                MarkObject(o);
            }
        }

        /// <summary>
        /// The checks short-circuit in order: the point maps onto the surface, passes
        /// WrapPointVisible, projects to the screen, and falls inside the view rect.
        /// </summary>
        bool VisibleWrapHandle(PaintObject o, WrapMap map, P2 chart, Rect view, out Vector2 screen)
        {
            screen = default(Vector2);
            Vector3 point;
            return WrappedObjectPoint(o, map, chart.x, chart.y, out point) && WrapPointVisible(point)
                && ToScreen(point, view, out screen) && view.Contains(screen);
        }

        bool WrappedObjectPoint(PaintObject o, WrapMap map, float x, float y, out Vector3 point)
        {
            // Adds the object's offset so that chart coordinates are measured from the image
            // centre.
            return WrappedObjectPoint(o.wrap, o.wrapAcross, map, x + o.wrapOffset.x, y + o.wrapOffset.y, out point);
        }

        bool WrappedObjectPoint(ImageWrap wrap, bool across, WrapMap map, float x, float y, out Vector3 point)
        {
            Pick hit;
            // Callers should ignore point when this returns false.
            bool found = WrappedObjectPick(wrap, across, map, x, y, out hit);
            point = hit.point;
            return found;
        }

        /// <summary>
        /// Tries the shell first. If that fails and across is on, it searches sideways for a wing
        /// surface at the requested coordinates. For each side it makes up to 5 casts, adjusting
        /// the sideways length by the difference between expectedTop and the landed DistanceFromTop
        /// until they agree within 0.03.
        /// </summary>
        bool WrappedObjectPick(ImageWrap wrap, bool across, WrapMap map, float x, float y, out Pick pick)
        {
            if (WrappedPick(wrap, map, x, y, out pick, across)) return true;
            if (!across) return false;

            Vector3 axis = frames[0].up;
            // The coordinate along the craft axis: y when the arc runs horizontally, x otherwise,
            // signed by axialSign.
            float arc = (map.arcHorizontal ? y : x) * map.axialSign;
            // Point on the host axis at the anchor's axial position, moved along by arc.
            Vector3 onHost = map.centre + axis * (Vector3.Dot(map.anchor - map.centre, axis) + arc);
            Vector3 outward = frames[0].normal;
            Vector3 sideward;
            float reach, expectedTop;
            map.WingReach(x, y, out sideward, out reach, out expectedTop);
            for (int side = -1; side <= 1; side += 2)
            {
                float length = reach;
                // length must stay positive, so a non-positive reach or an inward overshoot ends
                // this side.
                for (int step = 0; step < 5 && length > 0f; step++)
                {
                    Vector3 origin = onHost + sideward * length;
                    // These two projections put the origin back at onHost's axial position and at
                    // the centre's height along outward, so only its sideward distance varies.
                    origin += axis * Vector3.Dot(onHost - origin, axis);
                    origin += outward * Vector3.Dot(map.centre - origin, outward);
                    // Side +1 starts 3 radii out along frames[0].normal and casts back toward the
                    // centre; side -1 mirrors this from the other side.
                    if (!Raycast(new Ray(origin + Shift + outward * (side * 3f * map.radius), -outward * side), out pick)
                        || !WrapCoordinates(wrap, across, map, pick, out float landedX, out float landedY)
                        || Mathf.Abs(map.arcHorizontal ? y - landedY : x - landedX) > 0.04f) break;
                    // Example: expectedTop 1.0 and landed 0.9 give span 0.1, so the next cast
                    // moves 0.1 further out.
                    float span = expectedTop - map.DistanceFromTop(landedX, landedY);
                    if (Mathf.Abs(span) <= 0.03f) return true;
                    length += span;
                }
            }
            // Cleared so that a failed search never hands back a stale hit.
            pick = default(Pick);
            return false;
        }

        /// <summary>
        /// The wing floor is passed only while Across parts is on.
        /// </summary>
        WrapMap Map(PaintObject o) { return MapImage(o.wrap, o.world, o.view, o.wrapAcross ? o.wing : default(WingFloor)); }

        /// <summary>
        /// Flips the wing normal to face along frames[0].normal. If it is still more than about 26
        /// degrees off (dot below 0.9), the plain frame normal is used instead.
        /// </summary>
        WingFloor FloorFrom(Pick onWing)
        {
            Vector3 inward = frames[0].normal;
            Vector3 normal = Vector3.Dot(onWing.normal, inward) < 0f ? -onWing.normal : onWing.normal;
            return new WingFloor
            {
                On = true,
                Point = onWing.point,
                Normal = Vector3.Dot(normal, inward) > 0.9f ? normal : inward,
            };
        }

        WingFloor FloorUnder(PaintObject o)
        {
            Pick target;
            // The floor here is only marked On, with a default point and normal, so the map may
            // reach past the shell while probing.
            WrapMap map = MapImage(o.wrap, o.world, o.view, new WingFloor { On = true });
            // Returns an empty floor unless the centre lands on a part that is neither the host
            // nor one of its round neighbours.
            if (!o.wrapAcross || !WrappedObjectPick(o.wrap, true, map, o.wrapOffset.x, o.wrapOffset.y, out target)
                || target.clone.part == o.wrap.part || RoundWrapNeighbours(o.wrap).Contains(target.clone.partId)) return default(WingFloor);
            return FloorFrom(target);
        }

        /// <summary>
        /// The anchor's offset from the host centre, projected across the craft axis, gives radial,
        /// and tangent is axis × radial. Views 0 and 1 treat the arc as horizontal. A nonzero sign
        /// stored on the wrap overrides the one derived from this view's frame.
        /// </summary>
        WrapMap MapImage(ImageWrap wrap, Vector3 anchor, int view, WingFloor wing = default(WingFloor))
        {
            Vector3 axis = frames[0].up;
            Vector3 host = wrap.part.transform.TransformPoint(wrap.localCentre);
            Vector3 form = Vector3.ProjectOnPlane(anchor - host, axis);
            Vector3 outward = form.normalized;
            Vector3 sideward = Vector3.Cross(axis, outward);
            LiveryFrame frame = frames[view];
            bool horizontalArc = view < 2;
            return new WrapMap
            {
                profile = ProfileFor(wrap), wing = wing, top = frames[0].normal, anchor = anchor, centre = host, axis = axis, radial = outward, tangent = sideward,
                radius = wrap.radius, arcHorizontal = horizontalArc,
                arcSign = wrap.arcSign != 0f ? wrap.arcSign : Vector3.Dot(sideward, horizontalArc ? frame.right : frame.up) < 0f ? -1 : 1,
                axialSign = wrap.axialSign != 0f ? wrap.axialSign : Vector3.Dot(axis, horizontalArc ? frame.up : frame.right) < 0f ? -1 : 1,
            };
        }

        /// <summary>
        /// Stores the signs worked out at this point. Because MapImage prefers nonzero stored
        /// signs, later maps at other anchors keep the same orientation.
        /// </summary>
        void PinWrapAxes(ImageWrap wrap, Vector3 point, int view)
        {
            if (wrap.part == null) return;
            WrapMap map = MapImage(wrap, point, view);
            wrap.arcSign = map.arcSign;
            wrap.axialSign = map.axialSign;
        }

        /// <summary>
        /// WrappedImageUp and WrappedImageAngle are inverses: one turns a rotation into a world up
        /// vector in the wrap's Right/Up frame, the other turns it back.
        /// </summary>
        Vector3 WrappedImageUp(ImageWrap wrap, Vector3 point, int view, float rotation)
        {
            WrapMap map = MapImage(wrap, point, view);
            return Symmetry.PictureUp(map.Right, map.Up, rotation);
        }

        float WrappedImageAngle(ImageWrap wrap, Vector3 point, int view, Vector3 up)
        {
            WrapMap map = MapImage(wrap, point, view);
            return ObjectTransform.Wrap(Symmetry.RotationFor(up, map.Right, map.Up));
        }

        /// <summary>
        /// Runs checks in order, each refusing through NoWrap with its own reason. The surface must
        /// exist and must not face along the craft axis, and the part must be aligned. The shell
        /// must be round, the hit near its circle, the radius at least 0.12, and the normal must
        /// agree with radial. The shell must also continue both ways. Success pins the axis signs.
        /// </summary>
        ImageWrap FindImageWrap(Pick pick)
        {
            if (pick.clone == null) return NoWrap("no paintable surface there");
            if (Mathf.Abs(Vector3.Dot(pick.normal, frames[0].up)) > 0.75f) return NoWrap("the surface there faces along the craft's length axis");
            Part part = pick.clone.part;
            Vector3 length = frames[0].up;
            if (Mathf.Abs(Vector3.Dot(part.transform.up, length)) < 0.97f)
                return NoWrap(part.partInfo.title + " isn't lined up with the craft");
            Bounds local = pick.clone.mesh.bounds;
            Transform tf = pick.clone.tf;
            Vector3 flatCentre = tf.TransformPoint(local.center) - Shift;
            // The mesh's half-widths across the craft, along frames[0].right and frames[0].normal.
            Vector2 across = new Vector2(ScaledExtent(tf, local.extents, frames[0].right), ScaledExtent(tf, local.extents, frames[0].normal));
            // The mesh centre slid along the craft axis to the hit's station, so the ring is
            // sampled at the hit's height.
            Vector3 probe = flatCentre + length * Vector3.Dot(pick.point - flatCentre, length);
            Vector3 centre; float radius;
            if (!SampleShell(part, probe, Mathf.Max(across.x, across.y), out centre, out radius))
            {
                // If no ring fits, the mesh centre and the hit's distance from it are used. The
                // part then passes only if its widths differ by less than 28%. Example: 1.0 by 0.8
                // passes, 1.0 by 0.7 is refused.
                centre = flatCentre;
                radius = Vector3.ProjectOnPlane(pick.point - flatCentre, length).magnitude;
                if (Mathf.Min(across.x, across.y) < 0.72f * Mathf.Max(across.x, across.y)) return NoWrap(part.partInfo.title + " isn't round enough");
            }
            else if (Mathf.Abs(Vector3.ProjectOnPlane(pick.point - centre, length).magnitude - radius) > radius * 0.15f)
                return NoWrap("that spot is on a bulge, off the round shell of " + part.partInfo.title);
            if (radius < 0.12f) return NoWrap(part.partInfo.title + " isn't round enough");
            ImageWrap found = new ImageWrap
            {
                part = part, localCentre = part.transform.InverseTransformPoint(centre), radius = radius,
                persistentId = part.persistentId, craftId = part.craftID, partName = part.partInfo.name, profiled = true
            };
            WrapMap map = MapImage(found, pick.point, pick.view);
            if (Vector3.Dot(map.radial, Vector3.ProjectOnPlane(pick.normal, length).normalized) < 0.75f)
                return NoWrap("that spot on " + part.partInfo.title + " isn't on its round shell");
            // Probes the shell 0.55 radius each way along the arc; the arc coordinate is x when it
            // runs horizontally.
            float samplingReach = 0.55f * radius;
            if (!ShellThere(found, map, map.arcHorizontal ? samplingReach : 0f, map.arcHorizontal ? 0f : samplingReach)
                || !ShellThere(found, map, map.arcHorizontal ? -samplingReach : 0f, map.arcHorizontal ? 0f : -samplingReach))
                return NoWrap(part.partInfo.title + " doesn't continue round on both sides of that spot");
            PinWrapAxes(found, pick.point, pick.view);
            return found;
        }

        /// <summary>
        /// Returns null without measuring when the wrap isn't profiled, has no part, byCollider is
        /// empty, or a measurement is already running. Cached profiles are returned even before
        /// partsBuilt. Null results are cached as well.
        /// </summary>
        ShellProfile ProfileFor(ImageWrap wrap)
        {
            if (!wrap.profiled || wrap.part == null || byCollider.Count == 0 || measuring) return null;
            ShellProfile cached;
            if (profiles.TryGetValue(wrap.part, out cached)) return cached;
            if (!partsBuilt) return null;

            measuring = true;
            // finally clears measuring even if MeasureProfile throws, so later calls are not
            // blocked for good.
            try { return profiles[wrap.part] = MeasureProfile(wrap); }
            finally { measuring = false; }
        }

        /// <summary>
        /// Spans the axial extent of the host and its round neighbours, then steps out from station
        /// 0 both ways. Each station is centred by the previous one's offset and uses its radius as
        /// the guess.
        /// </summary>
        ShellProfile MeasureProfile(ImageWrap wrap)
        {
            Vector3 axis = frames[0].up;
            Vector3 centre = wrap.part.transform.TransformPoint(wrap.localCentre);
            HashSet<Part> parts = new HashSet<Part> { wrap.part };
            foreach (int index in RoundWrapNeighbours(wrap)) parts.Add(partIndex[index - 1]);
            // Starting at zero keeps station 0 inside the range.
            float from = 0f, to = 0f;
            foreach (Part item in parts)
            {
                Bounds bounds;
                if (!TryPaintBounds(item, out bounds)) continue;
                float position = Vector3.Dot(bounds.center - Shift - centre, axis);
                float reach = Mathf.Abs(axis.x) * bounds.extents.x + Mathf.Abs(axis.y) * bounds.extents.y + Mathf.Abs(axis.z) * bounds.extents.z;
                from = Mathf.Min(from, position - reach);
                to = Mathf.Max(to, position + reach);
            }
            // No finer than ProfileStep, and at most about 80 steps over the span. Example: a 20 m
            // span with a smaller ProfileStep gives a step of 0.25.
            float step = Mathf.Max(ProfileStep, (to - from) / 80f);
            SortedList<float, KeyValuePair<Vector3, float>> stations =
                new SortedList<float, KeyValuePair<Vector3, float>> { { 0f, new KeyValuePair<Vector3, float>(Vector3.zero, wrap.radius) } };
            foreach (int direction in new[] { 1, -1 })
            {
                // Each direction starts again from station 0's offset and radius.
                Vector3 offset = Vector3.zero;
                float size = wrap.radius;
                int skipped = 0;
                // Keys are positive in one direction and negative in the other, so SortedList.Add
                // never meets one twice.
                for (float run = direction * step; run >= from && run <= to; run += direction * step)
                {
                    Vector3 move;
                    float next;
                    if (!MeasureStation(parts, centre + axis * run + offset, size, skipped, out move, out next))
                    {
                        // A failed station keeps offset and size and loosens the next station's
                        // tolerance.
                        skipped++;
                        continue;
                    }
                    offset += move;
                    size = next;
                    skipped = 0;
                    stations.Add(run, new KeyValuePair<Vector3, float>(offset, size));
                }
            }
            if (stations.Count < 2) return null;
            float[] along = new float[stations.Count];
            Vector3[] offsets = new Vector3[stations.Count];
            float[] sizes = new float[stations.Count];
            for (int i = 0; i < stations.Count; i++)
            {
                along[i] = stations.Keys[i];
                offsets[i] = stations.Values[i].Key;
                sizes[i] = stations.Values[i].Value;
            }
            ShellProfile profile = new ShellProfile(centre, axis, along, offsets, sizes, step);
            Debug.Log("[Studio] wrap shell profile on " + wrap.partName + ": " + stations.Count.ToString() + " stations over "
                + (along[along.Length - 1] - along[0]).ToString("F2") + " m, radius " + Smallest(sizes).ToString("F3") + " to " + profile.Widest.ToString("F3"));
            return profile;
        }

        static float Smallest(float[] values)
        {
            // Returns float.MaxValue for an empty array.
            float least = float.MaxValue;
            foreach (float v in values) least = Mathf.Min(least, v);
            return least;
        }

        /// <summary>
        /// Casts 24 rays inward around a ring in the right/normal plane, on layer 28 only
        /// and ignoring triggers, and keeps hits on the given parts. A circle fit is accepted if
        /// its radius change and centre shift are within tolerance. Otherwise, with at least 8
        /// hits, the clamped median distance is used and the centre does not move.
        /// </summary>
        bool MeasureStation(HashSet<Part> parts, Vector3 middle, float size, int skipped, out Vector3 move, out float next)
        {
            move = Vector3.zero;
            next = size;
            Vector3 right = frames[0].right;
            Vector3 normal = frames[0].normal;
            Vector2[] ring = new Vector2[WrapMap.RingSamples];
            bool[] hit = new bool[ring.Length];
            List<float> ranges = new List<float>();
            for (int i = 0; i < ring.Length; i++)
            {
                float a = i * Mathf.PI * 2f / ring.Length;
                // Angle 0 points along frames[0].normal and a quarter turn along frames[0].right.
                Vector3 away = right * Mathf.Sin(a) + normal * Mathf.Cos(a);
                RaycastHit cast;
                Clone clone;
                if (!Physics.Raycast(new Ray(middle + away * (size * 2f + 0.4f) + Shift, -away), out cast,
                    size * 2f + 0.4f, 1 << CloneLayer, QueryTriggerInteraction.Ignore)
                    || !byCollider.TryGetValue(cast.collider, out clone) || !parts.Contains(clone.part)) continue;
                Vector3 flat = cast.point - Shift - middle;
                ring[i] = new Vector2(Vector3.Dot(flat, right), Vector3.Dot(flat, normal));
                hit[i] = true;
                ranges.Add(ring[i].magnitude);
            }
            // Example: size 1 gives 0.23 with no skips and 0.69 after two skipped stations.
            float tolerance = (0.03f + size * 0.2f) * (skipped + 1);
            Vector2 offset;
            float radius;
            if (WrapMap.FitShell(ring, hit, size, out offset, out radius)
                && Mathf.Abs(radius - size) <= tolerance && offset.magnitude <= tolerance)
            {
                move = right * offset.x + normal * offset.y;
                next = radius;
                return true;
            }
            if (ranges.Count < 8) return false;
            ranges.Sort();
            // Median hit distance, clamped to the tolerance band and never below 0.08.
            next = Mathf.Max(0.08f, Mathf.Clamp(ranges[ranges.Count / 2], size - tolerance, size + tolerance));
            return true;
        }

        /// <summary>
        /// Results are cached per part and per station rounded to 1/20 unit along the craft axis.
        /// Failed fits are cached too, with found false.
        /// </summary>
        bool SampleShell(Part part, Vector3 station, float guess, out Vector3 centre, out float radius)
        {
            Vector3 length = frames[0].up, right = frames[0].right, normal = frames[0].normal;
            // Example: a station at 1.23 along the axis gives 24.6, rounded to 25.
            string key = partIndex.IndexOf(part) + ":" + Mathf.RoundToInt(Vector3.Dot(station, length) * 20f);
            Shell shell;
            if (!shells.TryGetValue(key, out shell))
            {
                Vector2[] ring = new Vector2[WrapMap.RingSamples];
                bool[] hit = new bool[WrapMap.RingSamples];
                for (int i = 0; i < ring.Length; i++)
                {
                    float a = i * Mathf.PI * 2f / ring.Length;
                    Vector3 away = right * Mathf.Sin(a) + normal * Mathf.Cos(a);
                    Pick pick;
                    // Rays start 3 guesses plus 0.5 out, and only hits on this part count.
                    if (!Raycast(new Ray(station + away * (guess * 3f + 0.5f) + Shift, -away), out pick) || pick.clone.part != part) continue;
                    Vector3 flat = pick.point - station;
                    ring[i] = new Vector2(Vector3.Dot(flat, right), Vector3.Dot(flat, normal));
                    hit[i] = true;
                }
                Vector2 offset;
                float found;
                if (WrapMap.FitShell(ring, hit, guess, out offset, out found))
                {
                    shell = new Shell { found = true, centre = station + right * offset.x + normal * offset.y, radius = found };
                    // Logs once per part name and radius to two decimals.
                    if (loggedShells.Add(part.partInfo.name + found.ToString("F2")))
                        Debug.Log("[Studio] wrap shell on " + part.partInfo.name + ": radius " + found.ToString("F3")
                            + ", axis " + offset.magnitude.ToString("F3") + " m from the mesh outline's");
                }
                shells[key] = shell;
            }
            centre = shell.centre;
            radius = shell.radius;
            return shell.found;
        }

        /// <summary>
        /// Half-width of a transformed local box along a world direction. The transposed matrix
        /// takes the direction into local axes, scale included, and the box is projected there.
        /// Example: identity transform, extents (1,2,3) and direction (1,0,0) give 1.
        /// </summary>
        static float ScaledExtent(Transform transform, Vector3 extents, Vector3 direction)
        {
            Vector3 local = transform.localToWorldMatrix.transpose.MultiplyVector(direction);
            return Mathf.Abs(local.x) * extents.x + Mathf.Abs(local.y) * extents.y + Mathf.Abs(local.z) * extents.z;
        }

    }
}

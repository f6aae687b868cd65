/*
 * Draws and drives the on-screen editing of the selected paint object, saves and restores paint
 * objects as config nodes, and paints live straight-line previews. Handle drawing, hit-testing and
 * dragging all share one set of handle indices: 0 to 3 are the box corners, 4 to 7 are further
 * resize or crop handles, and 8 is the rotation knob, which is left out in crop mode. BeginHandle
 * captures the drag's start state (centre, pair centre, wrap offset, a Drag built from the box),
 * and DragHandle measures every later mouse position against it. ObjectToNode and ObjectFromNode
 * are mirror images: images travel as separate PNG bytes, while text and shapes are re-rendered
 * from their saved settings on load. DrawLine undoes the previous preview through RestoreLine
 * before dabbing again, using the per-view dirty rectangles kept by ResetLineRects and TrackLine.
 */
using System;
using System.Globalization;
using System.IO;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LiveryStudio
{
    public sealed partial class Paint3D : MonoBehaviour
    {
        /// <summary>
        /// Draws a line of thickness w in GUI pixels by rotating the GUI matrix about a and
        /// stretching the white texture along the rotated x axis. For example, a=(0,0) and b=(0,10)
        /// give an angle of 90° and a length of 10. The rectangle spans -w/2 to +w/2, so the stroke
        /// is centred on the line.
        /// </summary>
        private static void Line(Vector2 a, Vector2 b, Color c, float w)
        {
            // Drawing is only valid during Repaint; layout and input passes return without
            // touching GUI state.
            if (Event.current.type != EventType.Repaint)
            {
                return;
            }

            Matrix4x4 oldMatrix = GUI.matrix;
            Color oldColour = GUI.color;
            GUI.color = c;
            float angle = Mathf.Atan2(b.y - a.y, b.x - a.x) * Mathf.Rad2Deg;
            float length = (b - a).magnitude;
            GUI.matrix = oldMatrix * Matrix4x4.TRS(a, Quaternion.Euler(0f, 0f, angle), Vector3.one);
            GUI.DrawTexture(new Rect(0f, -w / 2f, length, w), Texture2D.whiteTexture);
            // Restoring the matrix and colour matters because later GUI calls in the same pass
            // would otherwise inherit the rotation and tint.
            GUI.matrix = oldMatrix;
            GUI.color = oldColour;
        }

        /// <summary>
        /// Draws the selection overlay: the yellow outline, the faint uncropped outline in crop
        /// mode, the stem to the rotation knob and the handle squares.
        /// </summary>
        private void DrawSelection(Rect view)
        {
            PaintObject o = selected;
            if (!IsObjectTool(tool) || PointMode || o == null || !o.visible || o.src == null)
            {
                return;
            }
            // Row objects show only their row box and get no handles, matching HandleAt, which
            // returns -1 for them.
            if (o.rowCount > 0)
            {
                DrawRowBox(o, view);
                return;
            }

            if (o.wrap != null)
            {
                // A wrap whose part could not be found on load has a null part, so no outline can
                // be mapped onto the hull.
                if (o.wrap.part == null || Event.current.type != EventType.Repaint)
                {
                    return;
                }
                DrawWrappedOutline(
                    o.wrap,
                    new Pick { point = o.world, view = o.view },
                    BoxOf(o),
                    view,
                    new Color(1f, 0.85f, 0.2f, 0.95f),
                    o.wrapAcross,
                    o.wrapOffset,
                    o.wrapAcross ? o.wing : default(WingFloor));
            }
            else
            {
                // Flat objects are outlined by joining the screen positions of corner handles 0 to
                // 3, with (i+1)%4 closing the loop back to 0. A side is skipped if either end does
                // not project onto the view.
                for (int i = 0; i < 4; i++)
                {
                    Vector2 a, b;
                    if (TryHandleScreen(o, i, view, out a) && TryHandleScreen(o, (i + 1) % 4, view, out b))
                    {
                        Line(a, b, new Color(1f, 0.85f, 0.2f, 0.95f), 2f);
                    }
                }
            }

            if (cropMode)
            {
                DrawUncroppedOutline(o, view);
            }

            // The stem runs from handle 6 to the rotation handle 8. It is left out in crop mode
            // because rotation is not offered there.
            if (!cropMode)
            {
                Vector2 middle, stem;
                if (TryHandleScreen(o, 6, view, out middle) && TryHandleScreen(o, 8, view, out stem))
                {
                    Line(middle, stem, new Color(1f, 0.85f, 0.2f, 0.8f), 1f);
                }
            }

            int hi = cropMode ? 7 : 8;
            for (int i = 0; i <= hi; i++)
            {
                Vector2 h;
                if (!TryHandleScreen(o, i, view, out h))
                {
                    continue;
                }
                // l is the half-size in pixels: the rotation knob is drawn 12 px wide, the corners
                // 10 px, and the other handles 8 px.
                int l = i == 8 ? 6 : i < 4 ? 5 : 4;
                Color oldColour = GUI.color;
                GUI.color = cropMode ? new Color(1f, 0.5f, 0.1f) : i == 8 ? new Color(0.3f, 1f, 0.5f) : Color.white;
                GUI.DrawTexture(new Rect(h.x - l, h.y - l, l * 2f, l * 2f), Texture2D.whiteTexture);
                GUI.color = oldColour;
            }
        }

        /// <summary>
        /// Shows the object's full extent before cropping, so the user can see what the crop
        /// handles are trimming. For wrapped objects the box is copied with all four crops zeroed.
        /// For flat objects the corners are built from the full widthM and heightM.
        /// </summary>
        private void DrawUncroppedOutline(PaintObject o, Rect view)
        {
            Color dim = new Color(1f, 1f, 1f, 0.45f);
            if (o.wrap != null)
            {
                ObjectTransform.Box raw = BoxOf(o);
                raw.CropL = 0f;
                raw.CropR = 0f;
                raw.CropT = 0f;
                raw.CropB = 0f;
                DrawWrappedOutline(
                    o.wrap,
                    new Pick { point = o.world, view = o.view },
                    raw,
                    view,
                    dim,
                    o.wrapAcross,
                    o.wrapOffset,
                    o.wrapAcross ? o.wing : default(WingFloor));
                return;
            }
            float hw = o.widthM / 2f;
            float hh = o.heightM / 2f;
            Vector2[] corner =
            {
                new Vector2(-hw, -hh), new Vector2(hw, -hh),
                new Vector2(hw, hh), new Vector2(-hw, hh)
            };
            for (int i = 0; i < 4; i++)
            {
                Vector2 a, b;
                if (ToScreen(LocalToWorld(o, corner[i]), view, out a) && ToScreen(LocalToWorld(o, corner[(i + 1) % 4]), view, out b))
                {
                    Line(a, b, dim, 1f);
                }
            }
        }

        /// <summary>
        /// Returns the handle index nearest the mouse, or -1. Only handles strictly closer than
        /// CloseRadius count, and the nearest one wins when several overlap. The index range
        /// matches DrawSelection, so the rotation handle cannot be grabbed in crop mode.
        /// </summary>
        private int HandleAt(Vector2 mouse, Rect view)
        {
            if (PointMode || selected == null || !selected.visible || selected.src == null)
            {
                return -1;
            }
            if (selected.rowCount > 0)
            {
                return -1;
            }
            int best = -1;
            float bestDist = CloseRadius;
            int last = cropMode ? 7 : 8;
            for (int i = 0; i <= last; i++)
            {
                Vector2 h;
                if (!TryHandleScreen(selected, i, view, out h))
                {
                    continue;
                }
                float d = (h - mouse).magnitude;
                if (d < bestDist)
                {
                    bestDist = d;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>
        /// Turns a normalised view position into 2D coordinates for a handle drag. Flat objects use
        /// the plane of their view. Wrapped objects try, in order: a ray hit on the model mapped
        /// through the wrap, then the wing face plane, then the map's own pointer test. The wrap
        /// offset is subtracted at the end, so the result is measured from the object's anchor.
        /// </summary>
        private bool HandleCoordinates(PaintObject o, Vector3 centre, Vector2 offset, Vector2 normalised, out P2 point)
        {
            if (o.wrap == null)
            {
                return PlanePoint(o.view, centre, normalised, out point);
            }

            point = new P2();
            // Without a resolved part, no wrap map can be built, so the drag is refused.
            if (o.wrap.part == null)
            {
                return false;
            }

            WrapMap map = MapImage(o.wrap, centre, o.view, o.wrapAcross ? o.wing : default(WingFloor));
            Ray ray = ViewRay(normalised);
            float surfaceX = 0f;
            float surfaceY = 0f;
            bool ok = Raycast(ray, out Pick pick) &&
                      WrapCoordinates(o, map, pick, out surfaceX, out surfaceY);
            if (!ok && map.wing.On)
            {
                if (WrappedObjectPick(o.wrap, true, map, offset.x, offset.y, out Pick wrapped))
                {
                    // The face plane goes through the wrapped pick, moved by Shift so that it
                    // lines up with the view ray. The hit is moved back by Shift before mapping,
                    // so the coordinates stay in the same space as o.world.
                    Plane facePlane = new Plane(frames[0].normal, wrapped.point + Shift);
                    if (facePlane.Raycast(ray, out float hitDistance))
                    {
                        ok = map.Coordinates(
                            ray.GetPoint(hitDistance) - Shift,
                            true,
                            out surfaceX,
                            out surfaceY);
                    }
                }
            }
            if (!ok && map.Pointer(
                    ray.origin - Shift,
                    ray.direction,
                    out surfaceX,
                    out surfaceY))
            {
                ok = true;
            }
            if (!ok)
            {
                return false;
            }

            point = new P2(surfaceX - offset.x, surfaceY - offset.y);
            return true;
        }

        /// <summary>
        /// Intersects the view ray with the plane through origin that faces along the view frame's
        /// normal. The hit's offset from origin is then projected onto the frame's right and up
        /// axes. For example, a hit 0.5 along right and 0.2 along up gives (0.5, 0.2). It returns
        /// false when the ray is parallel to the plane or the plane is behind it.
        /// </summary>
        private bool PlanePoint(int view, Vector3 origin, Vector2 normalised, out P2 point)
        {
            point = new P2();
            LiveryFrame fr = frames[view];
            Ray ray = ViewRay(normalised);
            Plane plane = new Plane(fr.normal, origin + Shift);
            if (!plane.Raycast(ray, out float distance))
            {
                return false;
            }
            Vector3 d = ray.GetPoint(distance) - Shift - origin;
            point = new P2(Vector3.Dot(d, fr.right), Vector3.Dot(d, fr.up));
            return true;
        }

        /// <summary>
        /// Starts a handle drag only if the mouse maps onto the object. The centre, pair centre and
        /// wrap offset are stored so that DragHandle can measure each move from the start rather
        /// than build up step by step.
        /// </summary>
        private void BeginHandle(int h, Vector2 normalised)
        {
            PaintObject o = selected;
            P2 point;
            if (o == null || !HandleCoordinates(o, o.world, o.wrapOffset, normalised, out point))
            {
                return;
            }
            handleDrag = h;
            handleMoved = false;
            dragCentre = o.world;
            PaintObject pair = Pair(o);
            if (pair != null)
            {
                dragPairCentre = pair.world;
            }
            dragWrapOffset = o.wrapOffset;
            // Drag takes a copy of the current box and the start point, so all later resize, crop
            // and turn results come from this snapshot.
            drag = new ObjectTransform.Drag(BoxOf(o), h, point);
        }

        /// <summary>
        /// Applies one mouse step of a handle drag. Shift toggles the aspect lock or step rotation,
        /// and alt is passed on to Resize. Mouse positions are mapped around dragCentre and
        /// dragWrapOffset from BeginHandle, not the object's current centre. This keeps the
        /// reference fixed while the object moves.
        /// </summary>
        private void DragHandle(Vector2 normalised, bool shift, bool alt)
        {
            PaintObject o = selected;
            P2 point;
            if (o == null || drag == null || !HandleCoordinates(o, dragCentre, dragWrapOffset, normalised, out point))
            {
                return;
            }
            // An undo point is taken once per drag, at the first real move, so a click without
            // movement leaves no undo entry. selected is read again afterwards, so the rest of the
            // step edits whatever object it holds by then.
            if (!handleMoved)
            {
                ObjectUndoPoint();
                handleMoved = true;
                o = selected;
            }
            // MarkObject is called both before and after each change, so it sees the object at its
            // old place and at its new one.
            MarkObject(o);

            if (handleDrag == 8)
            {
                o.rotation = drag.Turn(point, shift);
            }
            else if (cropMode)
            {
                // Crop changes only the crop fractions, so the pair is synced and the step ends
                // early without moving or resizing anything.
                drag.Crop(point, out o.cropL, out o.cropR, out o.cropT, out o.cropB);
                SyncPair(o);
                MarkObject(o);
                return;
            }
            else
            {
                float width, height;
                P2 move;
                // Shift toggles the aspect lock.
                drag.Resize(
                    point,
                    o.lockAspect != shift,
                    alt,
                    out width,
                    out height,
                    out move);
                // Resize returns a move of the box centre in drag coordinates. A wrap-across
                // object takes this as a change of its wrap offset. Other wrapped objects re-pick
                // their anchor that far from the start centre on the surface. Flat objects shift
                // along the view's right and up axes.
                if (o.wrapAcross && o.wrap != null)
                {
                    o.wrapOffset = dragWrapOffset + new Vector2(move.x, move.y);
                }
                else if (o.wrap != null)
                {
                    // If the moved anchor falls off the surface, the step stops before the size is
                    // applied, so width and height are kept only when a new anchor was found.
                    if (!WrappedPick(o.wrap, MapImage(o.wrap, dragCentre, o.view, default(WingFloor)), move.x, move.y, out Pick start, false))
                    {
                        MarkObject(o);
                        return;
                    }
                    SetWrappedAnchor(o, start);
                }
                else
                {
                    LiveryFrame fr = frames[o.view];
                    SetCentre(o, dragCentre + fr.right * move.x + fr.up * move.y);
                }
                o.widthM = width;
                o.heightM = height;
            }
            if (o.wrap != null)
            {
                // Rotation leaves the centre where it is, so the pair is only moved for resize
                // drags.
                if (handleDrag != 8)
                {
                    MovePair(o);
                }
                SyncPair(o);
            }
            else
            {
                SyncSize(o);
                FollowPair(o);
            }
            MarkObject(o);
        }

        /// <summary>
        /// Moves the object's symmetry partners to follow it. Wrap-across objects and ring objects
        /// have their own movers. Otherwise the mirror twin is placed at its own drag-start centre
        /// plus o's movement since the drag began, passed through Symmetry.Reflect with the group
        /// direction. This depends on dragCentre and dragPairCentre having been set by BeginHandle.
        /// </summary>
        private void FollowPair(PaintObject o)
        {
            if (o != null && o.wrapAcross && o.wrap != null)
            {
                MovePair(o);
                return;
            }
            if (o != null && o.ring != 0)
            {
                MoveRing(o);
                return;
            }
            PaintObject twin = Pair(o);
            if (twin == null)
            {
                return;
            }
            MarkObject(twin);
            Vector3 offset = o.world - dragCentre;
            SetCentre(twin, dragPairCentre + Symmetry.Reflect(offset, GroupDirection(o)));
            MarkObject(twin);
        }

        /// <summary>
        /// Copies o's width and height to every ring twin, or to the single mirror pair, which is
        /// also passed to Mirrorize along with o. With no twin this does nothing.
        /// </summary>
        private void SyncSize(PaintObject o)
        {
            if (o != null && o.ring != 0)
            {
                foreach (PaintObject twin in Twins(o))
                {
                    MarkObject(twin);
                    twin.widthM = o.widthM;
                    twin.heightM = o.heightM;
                    MarkObject(twin);
                }
                return;
            }
            PaintObject twin2 = Pair(o);
            if (twin2 == null)
            {
                return;
            }
            MarkObject(twin2);
            twin2.widthM = o.widthM;
            twin2.heightM = o.heightM;
            Mirrorize(twin2, o);
            MarkObject(twin2);
        }

        /// <summary>
        /// Picks a starting folder for a file dialog. A special folder that exists is used as it
        /// is, unless it is the user profile and name is not "Home". In that case home/name is
        /// tried, then home itself, then the special folder path, and finally "/". For example,
        /// UserProfile with name "Downloads" gives home/Downloads when that folder exists.
        /// </summary>
        private static string FirstFolder(string name, Environment.SpecialFolder special)
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string path = Environment.GetFolderPath(special);
            if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
            {
                if (special != Environment.SpecialFolder.UserProfile || name == "Home")
                {
                    return path;
                }
            }
            if (!string.IsNullOrEmpty(home))
            {
                string candidate = Path.Combine(home, name);
                if (Directory.Exists(candidate))
                {
                    return candidate;
                }
                if (Directory.Exists(home))
                {
                    return home;
                }
            }
            return !string.IsNullOrEmpty(path) ? path : "/";
        }

        /// <summary>
        /// On failure, the reason is shown in both status fields and logged with the file name
        /// only. The object is left unchanged.
        /// </summary>
        private bool LoadImageInto(PaintObject o, string file)
        {
            if (!ReadPictureFile(file,
                    out Color32[] pixels, out int width, out int height, out string problem))
            {
                objectStatus = fileError = problem;
                Debug.LogWarning("[Studio] picture refused: " + Path.GetFileName(file) + ": " + problem);
                return false;
            }
            SetPicture(o, pixels, width, height, file);
            return true;
        }

        /// <summary>
        /// Keeps the object's width and sets its height from the picture's aspect ratio, then
        /// limits the height to 30. For example, width 2 with a 400 x 800 picture gives height 4.
        /// Width 4 with a 100 x 1000 picture gives height 40, which is scaled down to width 3 and
        /// height 30.
        /// </summary>
        private void SetPicture(PaintObject o, Color32[] pixels, int w, int h, string file)
        {
            o.src = pixels;
            o.sw = w;
            o.sh = h;
            o.path = file;
            o.heightM = o.widthM * h / w;
            if (o.heightM > 30f)
            {
                o.widthM *= 30f / o.heightM;
                o.heightM = 30f;
            }
            // A name set by the user is kept, and only automatic names follow the loaded file.
            if (!o.renamed)
            {
                o.name = "Image: " + Path.GetFileName(file);
            }
            objectStatus = "Loaded " + Path.GetFileName(file) + " (" + w + " x " + h + ").";
        }

        /// <summary>
        /// Invariant culture gives a dot as the decimal sign in every locale, and "0.#####" drops
        /// trailing zeros, so 1.25 is written "1.25" and 2 is written "2".
        /// </summary>
        private static string Flt(float v)
        {
            return v.ToString("0.#####", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds the OBJECT config node for one object. An image's pixels are returned separately
        /// as PNG bytes. png stays null for text and shapes, because those are rendered again from
        /// their settings when loaded. Optional keys are written only when they are in use, and
        /// ObjectFromNode and LoadWrap fall back to defaults when a key is missing.
        /// </summary>
        private ConfigNode ObjectToNode(PaintObject o, out byte[] png)
        {
            png = null;
            ConfigNode node = new ConfigNode("OBJECT");
            // The material index is clamped, so an out-of-range index saves the last material. The
            // material's spec, gloss and metal values are stored instead of the index, and the
            // loader maps them back with MaterialIndex.
            PaintMat m = mats[Mathf.Clamp((int)o.mat, 0, mats.Count - 1)];
            node.AddValue("id", o.id);
            node.AddValue("pairId", o.pairId);
            if (o.ring != 0)
            {
                node.AddValue("ring", o.ring);
                node.AddValue("slot", o.slot);
                node.AddValue("slots", o.slots);
            }
            node.AddValue("kind", o.kind.ToString());
            node.AddValue("name", o.name);
            node.AddValue("renamed", o.renamed);
            node.AddValue("visible", o.visible);
            node.AddValue("view", o.view);
            if (o.hasSymmetry)
            {
                node.AddValue("symPivot", ConfigNode.WriteVector(o.symPivot));
                node.AddValue("symDirection", ConfigNode.WriteVector(o.symDirection));
            }
            if (o.wrap != null)
            {
                node.AddValue("wrapPart", o.wrap.partName);
                node.AddValue("wrapPid", o.wrap.persistentId);
                node.AddValue("wrapCraftId", o.wrap.craftId);
                node.AddValue("wrapCentre", ConfigNode.WriteVector(o.wrap.localCentre));
                node.AddValue("wrapRadius", Flt(o.wrap.radius));
                if (o.wrap.profiled)
                {
                    node.AddValue("wrapProfiled", true);
                }
                node.AddValue("wrapArc", Flt(o.wrap.arcSign));
                node.AddValue("wrapAxial", Flt(o.wrap.axialSign));
                node.AddValue("wrapOffset", ConfigNode.WriteVector(o.wrapOffset));
            }
            if (Wraps(o.kind))
            {
                node.AddValue("surfaceFit", (object)o.surfaceFit);
                node.AddValue("wrapAcross", o.wrapAcross);
                if (o.wing.On)
                {
                    node.AddValue("wingPoint", ConfigNode.WriteVector(o.wing.Point));
                    node.AddValue("wingNormal", ConfigNode.WriteVector(o.wing.Normal));
                }
            }
            node.AddValue("world", ConfigNode.WriteVector(o.world));
            node.AddValue("normal", ConfigNode.WriteVector(o.normal));
            node.AddValue("size", ConfigNode.WriteVector(new Vector2(o.widthM, o.heightM)));
            if (o.rowOf != 0)
            {
                node.AddValue("rowOf", o.rowOf);
            }
            if (o.rowCount > 0)
            {
                node.AddValue("rowCount", o.rowCount);
                node.AddValue("rowRows", o.rowRows);
                node.AddValue("rowSpan", ConfigNode.WriteVector(o.rowSpan));
                node.AddValue("rowEye", ConfigNode.WriteVector(o.rowEye));
                node.AddValue("rowRight", ConfigNode.WriteVector(o.rowRight));
                node.AddValue("rowUp", ConfigNode.WriteVector(o.rowUp));
            }
            node.AddValue("paintBehind", o.paintBehind);
            node.AddValue("rotation", Flt(o.rotation));
            node.AddValue("opacity", Flt(o.opacity));
            node.AddValue("flipH", o.flipH);
            node.AddValue("flipV", o.flipV);
            if (o.awaitsCopy)
            {
                node.AddValue("awaitsCopy", true);
            }
            if (o.mirrorArt)
            {
                node.AddValue("mirrorArt", true);
            }
            if (o.reflected)
            {
                node.AddValue("reflected", true);
            }
            node.AddValue("lockAspect", o.lockAspect);
            node.AddValue("crop", ConfigNode.WriteVector(new Vector4(o.cropL, o.cropR, o.cropT, o.cropB)));
            node.AddValue("tint", ConfigNode.WriteColor(o.tint));
            node.AddValue("useTint", o.useTint);
            node.AddValue("matSpec", Flt(m.spec));
            node.AddValue("matGloss", Flt(m.gloss));
            node.AddValue("matMetal", Flt(m.metal));
            if (o.kind == ObjKind.Text)
            {
                // Config values are single-line, so carriage returns are dropped and each newline
                // is written as a literal backslash-n, which ObjectFromNode turns back into a
                // newline.
                node.AddValue("text", (o.text ?? "").Replace("\r", "").Replace("\n", "\\n"));
                node.AddValue("font", o.font);
                node.AddValue("fontPx", Flt(o.fontPx));
                node.AddValue("bold", o.bold);
                node.AddValue("italic", o.italic);
                node.AddValue("textColor", ConfigNode.WriteColor(o.textColor));
                node.AddValue("outlineColor", ConfigNode.WriteColor(o.outlineColor));
                node.AddValue("outlineW", Flt(o.outlineW));
                node.AddValue("align", o.align);
                node.AddValue("spacing", Flt(o.spacing));
                node.AddValue("lineSpacing", Flt(o.lineSpacing));
            }
            else if (o.kind == ObjKind.Shape)
            {
                if (IsFree(o))
                {
                    node.AddValue("points", FreeShape.Write(o.points));
                }
                node.AddValue("shape", o.shape);
                node.AddValue("fill", ConfigNode.WriteColor(o.fill));
                node.AddValue("outline", ConfigNode.WriteColor(o.outline));
                node.AddValue("shapeOutline", Flt(o.shapeOutline));
            }
            else if (o.src != null)
            {
                node.AddValue("path", o.path ?? "");
                // The pixels pass through a temporary canvas only to encode the PNG, and the
                // texture is destroyed right after, so no texture stays alive per save.
                Texture2D tex = PaintKit.NewCanvas(o.sw, o.sh);
                tex.SetPixels32(o.src);
                tex.Apply();
                png = tex.EncodeToPNG();
                Object.Destroy(tex);
            }
            return node;
        }

        /// <summary>
        /// Reads a number through Num and falls back to the default when the key is missing or
        /// cannot be read.
        /// </summary>
        private static float F(ConfigNode n, string key, float fallback)
        {
            return Num(n.GetValue(key), fallback);
        }

        private static bool B(ConfigNode n, string key, bool fallback)
        {
            string v = n.GetValue(key);
            // bool values are written with ToString as "True" or "False". Only the exact string
            // "True" reads as true, and any other present value reads as false.
            return v != null ? v == "True" : fallback;
        }

        /// <summary>
        /// Rebuilds a PaintObject from a node written by ObjectToNode. It returns null when text or
        /// a shape fails to render, or when an image has no usable PNG. LoadObjects then skips that
        /// record.
        /// </summary>
        private PaintObject ObjectFromNode(ConfigNode n, byte[] png)
        {
            var node = n;
            ObjKind kind;
            try
            {
                // A missing or unknown kind falls back to Text rather than failing the whole
                // record.
                kind = (ObjKind)Enum.Parse(typeof(ObjKind), node.GetValue("kind") ?? "Text");
            }
            catch
            {
                kind = ObjKind.Text;
            }
            // Whole numbers are read through F and cast, and the view is clamped into 0..ViewCount-1 so
            // it can index frames and the per-view arrays.
            PaintObject o = new PaintObject
            {
                kind = kind,
                id = (int)F(node, "id", 0f),
                pairId = (int)F(node, "pairId", 0f),
                ring = (int)F(node, "ring", 0f),
                slot = (int)F(node, "slot", 0f),
                slots = (int)F(node, "slots", 0f),
                name = node.GetValue("name") ?? "Object",
                renamed = B(node, "renamed", false),
                visible = B(node, "visible", true),
                view = Mathf.Clamp((int)F(node, "view", 0f), 0, ViewCount - 1)
            };
            o.hasSymmetry = node.HasValue("symPivot") && node.HasValue("symDirection");
            if (o.hasSymmetry)
            {
                o.symPivot = ConfigNode.ParseVector3(node.GetValue("symPivot"));
                // A saved symmetry direction is made unit length through Symmetry.Unit. Ring
                // objects fall back to up and others to right.
                o.symDirection = Symmetry.Unit(
                    ConfigNode.ParseVector3(node.GetValue("symDirection")),
                    o.ring != 0 ? Vector3.up : Vector3.right);
            }
            o.world = ConfigNode.ParseVector3(node.GetValue("world") ?? "0,0,0");
            o.normal = ConfigNode.ParseVector3(node.GetValue("normal") ?? "0,1,0");
            Vector2 size = ConfigNode.ParseVector2(node.GetValue("size") ?? "1,1");
            o.widthM = size.x;
            o.heightM = size.y;
            o.paintBehind = B(node, "paintBehind", true);
            o.rotation = F(node, "rotation", 0f);
            o.opacity = F(node, "opacity", 1f);
            o.flipH = B(node, "flipH", false);
            o.flipV = B(node, "flipV", false);
            o.awaitsCopy = B(node, "awaitsCopy", false);
            o.mirrorArt = B(node, "mirrorArt", false);
            o.reflected = B(node, "reflected", false);
            o.lockAspect = B(node, "lockAspect", true);
            if (node.HasValue("crop"))
            {
                Vector4 crop = ConfigNode.ParseVector4(node.GetValue("crop"));
                o.cropL = crop.x;
                o.cropR = crop.y;
                o.cropT = crop.z;
                o.cropB = crop.w;
            }
            if (node.HasValue("tint"))
            {
                o.tint = ConfigNode.ParseColor(node.GetValue("tint"));
            }
            o.useTint = B(node, "useTint", false);
            float spec = F(node, "matSpec", -1f);
            // A missing matSpec reads as -1 and selects material 0. Otherwise the saved values are
            // mapped to a material index by MaterialIndex.
            o.mat = spec >= 0f ? MaterialIndex(spec, F(node, "matGloss", 0.5f), F(node, "matMetal", 0f), true) : (byte)0;
            // The UV is computed again from the loaded world position and is not stored in the
            // node.
            o.uv = UV(frames[o.view], o.world);

            if (kind == ObjKind.Text)
            {
                o.text = (node.GetValue("text") ?? "Text").Replace("\\n", "\n");
                o.font = node.GetValue("font") ?? "Arial";
                o.fontPx = F(node, "fontPx", 120f);
                o.bold = B(node, "bold", false);
                o.italic = B(node, "italic", false);
                if (node.HasValue("textColor"))
                {
                    o.textColor = ConfigNode.ParseColor(node.GetValue("textColor"));
                }
                if (node.HasValue("outlineColor"))
                {
                    o.outlineColor = ConfigNode.ParseColor(node.GetValue("outlineColor"));
                }
                o.outlineW = F(node, "outlineW", 0f);
                o.align = (int)F(node, "align", 1f);
                o.spacing = F(node, "spacing", 0f);
                o.lineSpacing = F(node, "lineSpacing", 1f);
                if (!RenderText(o))
                {
                    return null;
                }
            }
            else if (kind == ObjKind.Shape)
            {
                o.shape = (int)F(node, "shape", 0f);
                o.points = FreeShape.Read(node.GetValue("points"));
                if (IsFree(o) && o.points == null)
                {
                    return null;
                }
                if (node.HasValue("fill"))
                {
                    o.fill = ConfigNode.ParseColor(node.GetValue("fill"));
                }
                if (node.HasValue("outline"))
                {
                    o.outline = ConfigNode.ParseColor(node.GetValue("outline"));
                }
                o.shapeOutline = F(node, "shapeOutline", 0f);
                if (!RenderShape(o))
                {
                    return null;
                }
            }
            else
            {
                o.path = node.GetValue("path") ?? "";
                if (png == null || !LoadImageBytes(png, out Color32[] pixels, out int w, out int h))
                {
                    return null;
                }
                o.src = pixels;
                o.sw = w;
                o.sh = h;
            }
            // Wrap data is read last, after rendering, so the object's world position and normal
            // are already set for the part search and axis pinning in LoadWrap.
            if (Wraps(kind))
            {
                LoadWrap(node, o);
            }
            return o;
        }

        /// <summary>
        /// Restores a wrap, its surface fit, row settings and wing floor. A wrap is made only when
        /// a part name, a centre and a finite radius of at least 0.12 were saved. A NaN radius
        /// fails the &gt;= test as well.
        /// </summary>
        private void LoadWrap(ConfigNode n, PaintObject o)
        {
            float cylinderRadius = F(n, "wrapRadius", 0f);
            if (n.HasValue("wrapPart") && cylinderRadius >= 0.12f &&
                !float.IsInfinity(cylinderRadius) && n.HasValue("wrapCentre"))
            {
                uint pid, cid;
                uint.TryParse(n.GetValue("wrapPid"), out pid);
                uint.TryParse(n.GetValue("wrapCraftId"), out cid);
                string name = n.GetValue("wrapPart");
                // The part is looked up by persistent id first, then by craft id. An id that is
                // missing or unreadable parses as 0 and is not used for matching.
                Part part = partIndex.Find(p => p.partInfo.name == name && pid != 0 && p.persistentId == pid) ??
                            partIndex.Find(p => p.partInfo.name == name && cid != 0 && p.craftID == cid);
                // As a last resort, a ray is cast down the normal from 0.16 above the saved point.
                // Its hit is accepted only if it lands on a part with the same name within 0.12 of
                // the saved point, since 0.0144 is 0.12 squared. The found ids then replace the
                // saved ones.
                if (part == null &&
                    Raycast(
                        new Ray(o.world + Shift + o.normal * 0.16f, -o.normal),
                        out Pick nudged) &&
                    nudged.clone.part.partInfo.name == name &&
                    (nudged.point - o.world).sqrMagnitude < 0.0144f)
                {
                    part = nudged.clone.part;
                    pid = part.persistentId;
                    cid = part.craftID;
                }
                // The wrap is created even when no part was found. Its part is then null, and
                // DrawSelection and HandleCoordinates skip it.
                o.wrap = new ImageWrap
                {
                    part = part,
                    persistentId = pid,
                    craftId = cid,
                    partName = name,
                    radius = cylinderRadius,
                    localCentre = ConfigNode.ParseVector3(n.GetValue("wrapCentre")),
                    profiled = B(n, "wrapProfiled", false),
                    arcSign = SavedWrapSign(n, "wrapArc"),
                    axialSign = SavedWrapSign(n, "wrapAxial")
                };
                PinWrapAxes(o.wrap, o.world, o.view);
                if (n.HasValue("wrapOffset"))
                {
                    o.wrapOffset = ConfigNode.ParseVector2(n.GetValue("wrapOffset"));
                }
            }

            ImageSurface loadedSurface;
            // Enum.TryParse also accepts numeric strings, so IsDefined rejects numbers outside the
            // enum. An unreadable value defaults to Wrap for wrapped objects and Flat
            // otherwise.
            o.surfaceFit = Enum.TryParse(
                               n.GetValue("surfaceFit"), out loadedSurface) &&
                           Enum.IsDefined(
                               typeof(ImageSurface), loadedSurface)
                ? loadedSurface
                : o.wrap != null ? ImageSurface.Wrap : ImageSurface.Flat;
            o.wrapAcross = B(n, "wrapAcross", false);
            // If rowOf is missing, TryParse leaves it at 0.
            int.TryParse(n.GetValue("rowOf"), out o.rowOf);
            // Row data is used only when the count is positive and all four vectors are present.
            // Otherwise rowCount is forced to 0, so a half-saved row loads as a plain object. A
            // missing rowRows defaults to 1.
            if (int.TryParse(n.GetValue("rowCount"), out o.rowCount) &&
                o.rowCount > 0 && n.HasValue("rowSpan") &&
                n.HasValue("rowEye") && n.HasValue("rowRight") &&
                n.HasValue("rowUp"))
            {
                if (!int.TryParse(n.GetValue("rowRows"), out o.rowRows))
                {
                    o.rowRows = 1;
                }
                o.rowSpan = ConfigNode.ParseVector2(n.GetValue("rowSpan"));
                o.rowEye = ConfigNode.ParseVector3(n.GetValue("rowEye"));
                o.rowRight = ConfigNode.ParseVector3(n.GetValue("rowRight"));
                o.rowUp = ConfigNode.ParseVector3(n.GetValue("rowUp"));
            }
            else
            {
                o.rowCount = 0;
            }

            if (n.HasValue("wingPoint") && n.HasValue("wingNormal"))
            {
                o.wing = new WingFloor
                {
                    On = true,
                    Point = ConfigNode.ParseVector3(n.GetValue("wingPoint")),
                    Normal = ConfigNode.ParseVector3(n.GetValue("wingNormal"))
                };
            }
        }

        /// <summary>
        /// Keeps only exact +1 or -1. Any other value, such as 0.5, or a missing key, becomes 0.
        /// </summary>
        private static float SavedWrapSign(ConfigNode node, string key)
        {
            float sign = F(node, key, 0f);
            return sign == 1f || sign == -1f ? sign : 0f;
        }

        /// <summary>
        /// Restores every saved object record. A record that returns null or throws is skipped,
        /// with throws logged, and the rest keep loading.
        /// </summary>
        private void LoadObjects(LiveryPainter painter)
        {
            foreach (LiveryObjectRecord item in painter.ObjectRecords)
            {
                try
                {
                    PaintObject o = ObjectFromNode(item.node, item.png);
                    if (o == null)
                    {
                        continue;
                    }
                    // Objects without a positive id take the next free id. nextObjectId always
                    // ends above every id seen. For example, ids 3, 0 and 7 with nextObjectId at 1
                    // give 3, then 4 for the zero, then 7, leaving nextObjectId at 8.
                    if (o.id <= 0)
                    {
                        o.id = nextObjectId;
                    }
                    nextObjectId = Mathf.Max(nextObjectId, o.id + 1);
                    paintObjects.Add(o);
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[Paint3D] could not restore an object: " + e.Message);
                }
            }
            // Every view is marked once at the end rather than once per object.
            if (paintObjects.Count > 0)
            {
                for (int v = 0; v < ViewCount; v++) MarkAll(v);
            }
        }

        /// <summary>
        /// Sets each view's line rectangle to empty: the minimums at int.MaxValue and the maximums
        /// at -1. RestoreLine reads lrx1 &lt; 0 as "nothing drawn in this view".
        /// </summary>
        private void ResetLineRects()
        {
            softCover.Clear();
            for (int v = 0; v < ViewCount; v++) { lrx0[v] = int.MaxValue; lry0[v] = int.MaxValue; lrx1[v] = -1; lry1[v] = -1; }
        }

        /// <summary>
        /// Grows the view's inclusive bounding rectangle to cover the given pixel span, so
        /// RestoreLine copies back only what the preview touched.
        /// </summary>
        private void TrackLine(int v, int x0, int y0, int x1, int y1)
        {
            lrx0[v] = Math.Min(lrx0[v], x0); lry0[v] = Math.Min(lry0[v], y0);
            lrx1[v] = Math.Max(lrx1[v], x1); lry1[v] = Math.Max(lry1[v], y1);
        }

        /// <summary>Copy this stroke's stashed pixels back over the tracked line rectangle; no blending.</summary>
        private void RestoreLine()
        {
            // Copies one row at a time in row-major layout with row width cw[v]. For example, with
            // cw 1024 and a rectangle from x 10 to 19 on row 5, 10 values are copied from index
            // 5130. Views whose stash has no entry under active.id*ViewCount+v are left as they are.
            softCover.Clear();
            for (int v = 0; v < ViewCount; v++)
            {
                int key = active.id * ViewCount + v;
                if (lrx1[v] >= 0 && stroke != null && stroke.px.ContainsKey(key))
                {
                    int mw = cw[v], x0 = lrx0[v], w = lrx1[v] - x0 + 1;
                    for (int y = lry0[v]; y <= lry1[v]; y++)
                    {
                        Array.Copy((Array)stroke.px[key], y * mw + x0, px[v], y * mw + x0, w);
                        Array.Copy((Array)stroke.mi[key], y * mw + x0, mi[v], y * mw + x0, w);
                    }
                    Mark(v, x0, lry0[v], lrx1[v], lry1[v]);
                }
            }
            // The rectangles are emptied after restoring, so the next preview tracks only its own
            // dabs.
            ResetLineRects();
        }

        /// <summary>
        /// Live line rendering: restore the previous preview, then dab along
        /// the straight line between the two view points, honouring dashes
        /// and symmetry copies.
        /// </summary>
        private void DrawLine(Vector2 a, Vector2 b)
        {
            // The previous preview is undone first, so moving the end point never leaves older
            // line pixels behind.
            RestoreLine();
            lineTracking = true;
            // p1 is the line's length in render-target pixels. scaledBrush is the brush size
            // (times 0.5) converted into on-screen pixels using the camera distance (at least 0.5)
            // and the vertical field of view.
            float p1 = new Vector2(
                (b.x - a.x) * rt.width, (b.y - a.y) * rt.height).magnitude;
            float scaledBrush = size * 0.5f * rt.height /
                (2f * Mathf.Max(0.5f, dist) *
                 Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad));
            // Dabs are spaced by the larger of the normal dab spacing, limited to 2, and a
            // fraction of the brush: 0.35 while previewing and 0.2 otherwise. steps is at least 1,
            // and the loop runs from 0 to steps, so both end points are sampled. For example, 100
            // px at spacing 4 gives 25 steps and 26 samples.
            float spacing = Mathf.Max(
                Mathf.Min(2f, DabSpacing(rt.height)),
                scaledBrush * (linePreview ? 0.35f : 0.2f));
            int steps = Mathf.Max(1, Mathf.CeilToInt(p1 / spacing));
            bool prev = false;
            Vector3 last = Vector3.zero;
            Vector3 lineStart = Vector3.zero;
            float dashDist = 0f;
            float period = Mathf.Max(0.01f, (dashLen + dashGap) * size);
            bool seenHit = false;
            lineLength = 0f;
            for (int i = 0; i <= steps; i++)
            {
                // A sample that misses the model, or cannot be stroked, resets prev, so the dash
                // distance does not bridge the gap. Only the very first sample is passed to
                // CanStroke as the start.
                if (!Raycast(ViewRay(Vector2.Lerp(a, b, i / (float)steps)), out Pick p) ||
                    !CanStroke(p, i == 0))
                {
                    prev = false;
                    continue;
                }

                lineLastHit = p.point;
                lineHit = true;
                if (!seenHit)
                {
                    lineStart = p.point;
                    seenHit = true;
                }
                // lineLength is the straight distance from the first hit to the latest hit, not
                // the path length along the surface.
                lineLength = Vector3.Distance(lineStart, p.point);
                if (prev)
                {
                    dashDist += Vector3.Distance(p.point, last);
                }
                last = p.point;
                prev = true;
                // dashDist is the summed surface distance between hits. A sample is skipped when
                // its place in the period is at or past max(0.01, dashLen - 1) times size. For
                // example, with size 1, dashLen 3 and dashGap 2, the period is 5 and the limit is
                // 2: dashDist 1 paints, 3 is skipped, and 6 paints, since 6 mod 5 is 1.
                if (dashed && dashDist % period >= Mathf.Max(0.01f, dashLen - 1f) * size)
                {
                    continue;
                }
                Dab(p, false);
                // Each symmetry copy is checked with CanStroke on its own, so a copy that falls
                // off the model is dropped without affecting the original dab.
                foreach (Pick q in SymmetryCopies(p))
                {
                    if (CanStroke(q, false))
                    {
                        Dab(q, false);
                    }
                }
            }
            lineTracking = false;
        }
    }
}

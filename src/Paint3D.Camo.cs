/*
 * Paints the camouflage the card describes onto a paint layer of its own, named CamoLayer. The
 * pattern is a CamoPattern built from the card's style, seed, size, density and colour count and
 * read in view 0's aircraft frame, as CamoPoint reads a click: every painted texel of every view
 * is lifted to its place on the craft, moved aside by UndersideShift when it faces down (so the
 * underside gets a pattern of its own), unfolded when it lies on a fin, and given the colour the
 * pattern has there. One rebuild is one undo step holding the layer's pixels, the layer list when
 * the layer was new, and the settings the camouflage had before.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace LiveryStudio
{
    public sealed partial class Paint3D : MonoBehaviour
    {
        /// <summary>
        /// Paints the camouflage over the whole craft, making its layer at the bottom of the list
        /// when there is none yet. With place set the splinter shapes are placed again from the
        /// seed; otherwise the shapes in camoShapes are kept and only repainted.
        /// </summary>
        private void RebuildCamo(bool place)
        {
            LiveryPainter painter = LiveryPainter.Instance;
            Sheet sheet = CamoSheet();
            if (sheet == null && sheets.Count >= 8)
            {
                status = "A livery can have 8 paint layers. Delete one to make room for the camouflage.";
                return;
            }
            FinishDrag();
            EndSheetTransform(true);
            BeginStroke();
            stroke.hasCamo = true;
            stroke.camo = painter.CamoSettings;
            bool made = sheet == null;
            if (made)
            {
                // A new layer goes under every other, so paint and markings stay on top of it. The
                // list is kept before the change, so undo takes the layer away again.
                stroke.sheetList = ListNow();
                sheet = NewSheet(CamoLayer);
                sheets.Insert(0, sheet);
            }
            PrepareCamo(place);

            Color32[] ink = new Color32[4];
            for (int c = 0; c < 4; c++)
                ink[c] = new Color32((byte)(camoColours[c].r * 255f + 0.5f), (byte)(camoColours[c].g * 255f + 0.5f),
                                     (byte)(camoColours[c].b * 255f + 0.5f), (byte)(255f * opacity));
            byte material = CurrentMaterial();
            LiveryFrame top = frames[0];
            int down = SurfaceFill.Pack(-top.normal);
            bool rocket = RocketLayout;
            bool underside = camoUnderside && !rocket;
            Vector3 aside = UndersideShift(top);
            CamoPattern pattern = camoPattern;
            HashSet<int> fins = camoFins;
            for (int v = 0; v < 4; v++)
            {
                int w = cw[v], h = ch[v], view = v;
                var pixels = new Color32[w * h];
                var materials = new byte[w * h];
                int[] own = owner[view];
                Parallel.For(0, h, y =>
                {
                    for (int x = 0; x < w; x++)
                    {
                        int at = y * w + x;
                        if (own[at] == 0) continue;
                        Vector3 rel = PixelWorld(view, x, y) - top.centre;
                        // A texel facing down takes the underside's own pattern, or no paint at
                        // all when the underside is left out. Rockets have no underside.
                        if (!rocket && SurfaceFill.Cosine(facet[view][at], down) > 0.35f)
                        {
                            if (!underside) continue;
                            rel += aside;
                        }
                        float px = Vector3.Dot(rel, top.right), py = Vector3.Dot(rel, top.normal), pz = Vector3.Dot(rel, top.up);
                        if (fins.Contains(own[at])) CamoPattern.Mix2.Unfold(ref px, ref py);
                        pixels[at] = ink[pattern.ColourAt(px, py, pz)];
                        materials[at] = material;
                    }
                });
                // The pixels are replaced, not written into, so the arrays the step keeps stay as
                // they were. A new layer has nothing to keep.
                int key = sheet.id * 4 + view;
                if (!made && !stroke.px.ContainsKey(key))
                {
                    stroke.px[key] = PixelsOf(sheet, view) ?? new Color32[w * h];
                    stroke.mi[key] = MaterialsOf(sheet, view) ?? new byte[w * h];
                }
                SetPixels(sheet, view, pixels, materials);
                MarkAll(view);
            }
            EndStroke();
            RememberCamo(true);
            status = made ? "Camouflage painted on its own layer, " + CamoLayer + ". Undo takes it off."
                          : "Camouflage updated. Undo puts the last one back.";
            Debug.Log("[Studio] camouflage " + PlaceKey() + (camoShapes != null ? ", " + camoShapes.Count + " shapes" : ""));
        }

        /// <summary>The paint layer the camouflage is painted on, found by its name; null when there is none.</summary>
        private Sheet CamoSheet()
        {
            return sheets.Find(s => s.name == CamoLayer);
        }

        /// <summary>
        /// Where the underside's pattern is read: beside the top's, a little more than the craft's
        /// larger measure across, so the two never share a shape and the underside matches the
        /// top in style but not in layout.
        /// </summary>
        private Vector3 UndersideShift(LiveryFrame f)
        {
            return f.right * (Mathf.Max(f.width, f.height) * 1.2f);
        }

        /// <summary>
        /// Builds camoPattern from the card's settings and notes which parts are fins. With place
        /// set, or when splinter has no shapes yet, the shapes are placed from the seed over the
        /// top and, when it is painted, the underside; the other styles need none.
        /// </summary>
        private void PrepareCamo(bool place)
        {
            LiveryFrame f = frames[0];
            float measure = Mathf.Max(f.width, f.height);
            camoPattern = new CamoPattern(camoStyle, camoSeed, measure * 0.12f * camoScale, camoDensity, camoCount)
            {
                Legacy = camoLegacyPatches,
                Shares = camoArctic || camoWoodland,
                Bold = camoAggressorBaseline,
            };

            // A fin is a lifting surface standing taller, along view 0's normal, than it is wide
            // across the craft; its paint is read unfolded.
            camoFins = new HashSet<int>();
            for (int id = 1; id <= partIndex.Count; id++)
            {
                Part part = partIndex[id - 1];
                if (part == null || part.FindModuleImplementing<ModuleLiftingSurface>() == null) continue;
                Bounds bounds = new Bounds();
                bool any = false;
                foreach (Renderer r in part.FindModelComponents<Renderer>())
                {
                    if (any) bounds.Encapsulate(r.bounds); else { bounds = r.bounds; any = true; }
                }
                if (any && Vector3.Dot(bounds.size, Abs(f.normal)) > Vector3.Dot(bounds.size, Abs(f.right)))
                    camoFins.Add(id);
            }

            if (camoStyle != CamoPattern.Style.Splinter) camoShapes = null;
            else if (place || camoShapes == null)
            {
                // The box reaches half the craft's larger measure each way across, so a fin's
                // unfolded height still lands on shapes, and a twentieth past each end.
                float across = measure * 0.5f + measure * 0.05f;
                float along = f.height * 0.5f + measure * 0.05f;
                // Each top shape stands on the surface seen from view 0, so its outline is drawn
                // on the craft.
                camoShapes = new List<CamoPattern.CamoShape>();
                foreach (CamoPattern.CamoShape s in camoPattern.Place(-across, -along, across, along))
                    camoShapes.Add(s.Moved(s.X, SurfaceHeight(0, s.X, s.Z), s.Z));
                if (camoUnderside && !RocketLayout)
                {
                    float aside = Vector3.Dot(UndersideShift(f), f.right);
                    camoShapes.AddRange(camoPattern.Place(aside - across, -along, aside + across, along));
                }
            }
            camoPattern.Use(camoShapes);
        }
    }
}

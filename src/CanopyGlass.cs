/*
 * Hand-made canopy glass masks: for a known part and mesh, which texels of the mesh's UV map are
 * glass. A mask is a grid of width x height texels over UV 0..1, stored packed by KeepOffData and
 * matched on the part name, the mesh name and the mesh's vertex count, so a remodelled mesh is not
 * read through a mask made for another cut. The masks themselves are data drawn by hand for each
 * model and are not held here, so the table is empty and GlassPixels falls back to the automatic
 * per-triangle mask (PaintKit.AutoCanopyMask). Each mask is unpacked once and kept.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LiveryStudio
{
    public static class CanopyGlass
    {
        /// <summary>
        /// Part name, mesh name, vertex count, the grid's width and height, and the texels packed by
        /// KeepOffData.Write, row by row from UV v = 0.
        /// </summary>
        private static readonly (string part, string mesh, int vertices, int width, int height, string data)[] Masks =
        {
        };

        /// <summary>Unpacked masks by table index; null for an entry that failed to unpack.</summary>
        private static readonly Dictionary<int, Texels> unpacked = new Dictionary<int, Texels>();

        /// <summary>
        /// The hand-made mask for this part's mesh, or null when there is none (or the mesh is
        /// missing or has another vertex count than the mask was drawn for).
        /// </summary>
        public static CanopyGlass.Texels Of(string part, string mesh, Mesh m)
        {
            if (m == null) return null;
            for (int n = 0; n < Masks.Length; n++)
            {
                var entry = Masks[n];
                if (entry.part != part || entry.mesh != mesh || entry.vertices != m.vertexCount) continue;
                if (!unpacked.TryGetValue(n, out Texels texels))
                {
                    bool[] bits = KeepOffData.Read(entry.data, entry.width * entry.height);
                    texels = bits == null ? null : new Texels(bits, entry.width, entry.height);
                    unpacked[n] = texels;
                }
                return texels;
            }
            return null;
        }

        public class Texels
        {
            private readonly bool[] glass;
            private readonly int width, height;

            internal Texels(bool[] glass, int width, int height)
            {
                this.glass = glass;
                this.width = width;
                this.height = height;
            }

            /// <summary>
            /// Whether the texel under uv is glass. UVs outside 0..1 wrap, as a repeating texture
            /// does: 1.25 reads the texel at 0.25.
            /// </summary>
            public bool At(Vector2 uv)
            {
                float u = uv.x - Mathf.Floor(uv.x), v = uv.y - Mathf.Floor(uv.y);
                int x = Math.Min(width - 1, (int)(u * width)), y = Math.Min(height - 1, (int)(v * height));
                return glass[y * width + x];
            }
        }
    }
}

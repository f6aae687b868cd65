/*
 * Which way each vertex of a paint overlay is lifted off the surface under it. A mesh splits its
 * vertices along hard edges and texture seams, so one spot can hold several vertices with
 * different normals; lifting each along its own normal would open cracks along every such edge.
 * Vertices on the same spot (within 0.00001, in the mesh's own units) therefore share one
 * direction: the mean of their unit normals, made unit length again. A spot whose normals cancel
 * out keeps each vertex's own normal.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LiveryStudio
{
    public static class LiftDirections
    {
        /// <summary>Spots closer than this share a direction.</summary>
        private const float Weld = 1e-5f;

        /// <summary>
        /// One unit direction per vertex. A vertex with no normal of its own (normals shorter than
        /// the vertex list) or a zero normal adds nothing to its spot, and on its own gets zero.
        /// </summary>
        public static Vector3[] For(Vector3[] vertices, Vector3[] normals)
        {
            var directions = new Vector3[vertices.Length];
            var sums = new Dictionary<(long, long, long), Vector3>();
            var keys = new (long, long, long)[vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                Vector3 v = vertices[i];
                keys[i] = ((long)Math.Round(v.x / Weld), (long)Math.Round(v.y / Weld), (long)Math.Round(v.z / Weld));
                Vector3 n = i < normals.Length ? normals[i].normalized : Vector3.zero;
                sums[keys[i]] = sums.TryGetValue(keys[i], out Vector3 sum) ? sum + n : n;
            }
            for (int i = 0; i < vertices.Length; i++)
            {
                Vector3 shared = sums[keys[i]];
                directions[i] = shared.sqrMagnitude > 1e-8f ? shared.normalized
                    : i < normals.Length ? normals[i].normalized : Vector3.zero;
            }
            return directions;
        }
    }
}

/*
 * Samples each view on a 384 by 384 grid of rays, stores every cell's proxy hits nearest first,
 * and derives per-part masks from those samples. ScanView must finish for a view before Nearest or
 * Footprint reads it. Views are cached by view index alone, and footprints by view, part instance
 * and grow, for the cache's lifetime.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LiveryStudio
{
    public sealed class SurfaceCache : System.IDisposable
    {
        public const int Scan = 384;
        public struct Candidate { public Part Owner; public RaycastHit Hit; }
        readonly SurfaceProxies proxies;
        readonly Candidate[][][] views = new Candidate[5][][];
        // key (view, part, grow) -> footprint
        readonly Dictionary<(int view, int id, int grow), KeyValuePair<bool[], int>> footprints = new Dictionary<(int, int, int), KeyValuePair<bool[], int>>();
        public readonly Dictionary<long, bool> Facing = new Dictionary<long, bool>();

        public SurfaceCache(IList<Part> parts) { proxies = new SurfaceProxies(parts); }
        public SurfaceProxies Proxies { get { return proxies; } }

        // Incremental so the caller can show progress; yields the fraction of rows done.
        public IEnumerable<float> ScanView(LiveryFrame frame)
        {
            // A finished view is never rescanned; an abandoned scan stores nothing, so the next
            // call starts over.
            if (views[frame.view] != null) yield break;
            Candidate[][] cells = new Candidate[Scan * Scan][];
            List<Candidate> found = new List<Candidate>(8);
            for (int y = 0; y < Scan; y++)
            {
                // Runs once per row, so colliders moved while the enumeration is paused between
                // rows are seen by the next row's rays.
                Physics.SyncTransforms();
                for (int x = 0; x < Scan; x++)
                {
                    found.Clear();
                    frame.Candidates((x + 0.5f) / Scan, (y + 0.5f) / Scan, proxies, found);
                    // Cells with no hits stay null; cell (x, y) sits at index y*Scan+x and samples
                    // the centre of that cell.
                    if (found.Count > 0) cells[y * Scan + x] = found.ToArray();
                }
                yield return (y + 1f) / Scan;
            }
            views[frame.view] = cells;
        }

        /// <summary>
        /// Returns the closest candidate whose owner is in allowed, with its position in the list.
        /// </summary>
        public bool Nearest(int view, int cell, HashSet<Part> allowed, out Candidate[] list, out int index)
        {
            list = views[view][cell];
            index = -1;
            if (list == null) return false;
            for (int i = 0; i < list.Length; i++)
                if (allowed.Contains(list[i].Owner)) { index = i; return true; }
            return false;
        }

        public bool[] Footprint(int view, Part part, int grow, out int cells)
        {
            (int view, int id, int grow) key = (view, part.GetInstanceID(), grow);
            KeyValuePair<bool[], int> hit;
            if (footprints.TryGetValue(key, out hit))
            {
                cells = hit.Value;
                return hit.Key;
            }

            bool[] mask = new bool[Scan * Scan];
            cells = 0;
            Candidate[][] cands = views[view];
            for (int i = 0; i < mask.Length; i++)
            {
                Candidate[] list = cands[i];
                if (list == null) continue;
                for (int j = 0; j < list.Length; j++)
                    if (list[j].Owner == part) { mask[i] = true; break; }
            }

            bool[] grown = new bool[mask.Length];
            // Grows each set cell into a square of side 2*grow+1 clipped to the grid: one interior
            // cell with grow 1 gives 9 cells, a corner cell 4; a negative grow leaves the mask
            // empty.
            for (int y = 0; y < Scan; y++)
                for (int x = 0; x < Scan; x++)
                    if (mask[y * Scan + x])
                        for (int dy = -grow; dy <= grow; dy++)
                            for (int dx = -grow; dx <= grow; dx++)
                            {
                                int nx = x + dx, ny = y + dy;
                                if (nx >= 0 && ny >= 0 && nx < Scan && ny < Scan) grown[ny * Scan + nx] = true;
                            }
            for (int i = 0; i < grown.Length; i++) if (grown[i]) cells++;
            // The cached array is handed to every later caller for this key, so callers share it.
            footprints[key] = new KeyValuePair<bool[], int>(grown, cells);
            return grown;
        }

        public void Dispose() { proxies.Dispose(); }
    }
}

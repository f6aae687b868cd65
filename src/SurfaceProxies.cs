/*
 * Mirrors every enabled, readable mesh of the non-livery parts as a mesh collider on layer 29 at
 * the mesh's world pose and scale, and maps each collider back to its part in Owner. Raycasts use
 * Owner to ignore other colliders on that layer; Dispose destroys the copies and empties the map.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LiveryStudio
{
    public sealed class SurfaceProxies : System.IDisposable
    {
        public const int Layer = 29;
        public readonly Dictionary<Collider, Part> Owner = new Dictionary<Collider, Part>();
        readonly List<GameObject> objects = new List<GameObject>();

        public SurfaceProxies(IEnumerable<Part> parts)
        {
            foreach (Part part in parts)
            {
                if (part == null || LiveryMerge.IsLiveryPart(part)) continue;
                foreach (MeshFilter mf in part.FindModelComponents<MeshFilter>())
                {
                    MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                    Mesh mesh = mf.sharedMesh;
                    if (mr == null || !mr.enabled || mesh == null || !mesh.isReadable || mesh.vertexCount == 0) continue;

                    GameObject go = new GameObject("LiveryProxy") { layer = Layer };
                    go.transform.SetPositionAndRotation(mf.transform.position, mf.transform.rotation);
                    go.transform.localScale = mf.transform.lossyScale;
                    MeshCollider mc = go.AddComponent<MeshCollider>();
                    mc.sharedMesh = mesh;
                    Owner[mc] = part;
                    objects.Add(go);
                }
            }
            // Pushes the new transforms to physics so rays cast right away hit the colliders.
            Physics.SyncTransforms();
        }

        public void Dispose()
        {
            foreach (GameObject go in objects) if (go != null) Object.Destroy(go);
            objects.Clear();
            Owner.Clear();
        }
    }
}

/*
 * Plain data for one livery piece: its parent part, pose, scale, depth and texture.
 */
using UnityEngine;

namespace LiveryStudio
{
    public sealed class LiveryPiece
    {
        public Part parent;
        public Vector3 position;
        public Quaternion rotation;
        public float scale;
        public float depth;
        public Texture2D texture;
    }
}

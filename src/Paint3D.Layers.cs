/*
 * The test the part pictures make before refreshing their display copy: whether any crisp
 * picture, the sharp stand-in BuildCrisp shows for an object, covers part of the box being
 * updated in a view. Where one does, UpdatePartPictures composes that box again without those
 * objects; elsewhere it copies the plain composite.
 */
using UnityEngine;

namespace LiveryStudio
{
    public sealed partial class Paint3D : MonoBehaviour
    {
        /// <summary>
        /// True when a crisp picture with at least one layer is shown over view v and its padded
        /// box shares a pixel with the inclusive box x0..x1 by y0..y1.
        /// </summary>
        private bool Overlays(int v, int x0, int y0, int x1, int y1)
        {
            foreach (CrispShown shown in crispShown[v].Values)
                if (shown.pictures > 0 && shown.x0 <= x1 && x0 <= shown.x1 && shown.y0 <= y1 && y0 <= shown.y1)
                    return true;
            return false;
        }
    }
}

using System;
using System.Collections.Generic;
using BAPointCloudRenderer.ObjectCreation;


namespace VRSketch4
{
    /* How the point cloud is drawn (points of 'pointRadius', from compute buffers), and which of its
     * points are hidden: the operations HidePointsInBounds() and InvertAllPoints() apply in the order
     * they were made; ShowAllPoints() undoes all of them.  Regions are in the point cloud's local
     * coordinates. */
    public class ComputeBufMeshConfiguration : MeshConfiguration
    {
        public float pointRadius = 0.005f;

        readonly List<NotAlignedBounds?> operations = new List<NotAlignedBounds?>();   // null == invert

        public bool PointsAreVisibleByDefault { get; private set; } = true;

        public void HidePointsInBounds(NotAlignedBounds bounds)
        {
            operations.Add(bounds);
        }

        public void InvertAllPoints()
        {
            operations.Add(null);
            PointsAreVisibleByDefault = !PointsAreVisibleByDefault;
        }

        public void ShowAllPoints()
        {
            operations.Clear();
            PointsAreVisibleByDefault = true;
        }
    }
}

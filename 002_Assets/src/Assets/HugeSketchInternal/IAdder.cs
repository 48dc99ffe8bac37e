using System;
using System.Collections.Generic;
using UnityEngine;


namespace HugeSketchInternal
{
    /* What HugeSketch asks of the builders of one of its big meshes (AddRemoveFaces for the faces,
     * AddRemoveEdges for the edges).  The Th_ side is called by the background thread, the
     * MainThread one by the main thread. */
    public interface IAdder
    {
        void Remove(int id);
        void HideTemporarily(int id);
        void UnhideAll();
        void SetAnimation(int id, byte anim);
        void Done();
        /// <summary>
        /// Only the main-thread side takes a Unity Mesh; 'nonempty' and 'bounding_box' are passed
        /// by ref so the caller's own variables are updated in place.
        /// </summary>
        void MainThreadFlush(Mesh mesh, ComputeBuffersUVQ cbs, ref bool nonempty, ref BVH.BBox bounding_box);
        void ExtractMeshMinimal(int id, List<Vector3> out_vectors, List<int> out_triangles, List<int> out_stems);
        string _Debug_AdderInfo();
    }
}

/*
 * Groups the compute buffers and vertex count shared by the edge and light-direction code, and
 * frees them together.
 */
using UnityEngine;

#nullable enable

namespace HugeSketchInternal {

public class ComputeBuffersUVQ {
    public ComputeBuffer? MCompactVertices;
    public ComputeBuffer? MNormals;
    public ComputeBuffer? UVs;
    public ComputeBuffer? Qs;   // size: (maxlen+3)/4 * 4
    /// <summary>
    /// Vertex count that the recompute and readback code dispatches over; Release resets it to 0.
    /// </summary>
    public int back_offset;
    public bool needs_anim_branches;

    public void Release() {
        if (MCompactVertices != null) {
            MCompactVertices.Release();
            MCompactVertices = null;
        }
        if (MNormals != null) {
            MNormals.Release();
            MNormals = null;
        }
        if (UVs != null) {
            UVs.Release();
            UVs = null;
        }
        if (Qs != null) {
            Qs.Release();
            Qs = null;
        }
        back_offset = 0;
    }
}

}

using UnityEngine;


namespace VRSketch4
{
    /* Thin lines (one pixel wide), drawn instanced: see O_InstancedEdgesBase. */
    public class O_InstancedEdges : O_InstancedEdgesBase
    {
        static Mesh line_mesh;

        protected override Mesh GetMesh()
        {
            if (line_mesh == null)
            {
                line_mesh = new Mesh();
                line_mesh.vertices = new Vector3[] { Vector3.zero, Vector3.forward };
                line_mesh.SetIndices(new int[] { 0, 1 }, MeshTopology.Lines, 0);
            }
            return line_mesh;
        }

        /* the line mesh has no width, but the matrix must stay invertible for the shaders */
        protected override float EdgeRadius()
        {
            return 1f;
        }
    }
}

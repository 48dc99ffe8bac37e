using System.Collections.Generic;
using UnityEngine;


namespace VRSketch4
{
    /* Thick edges drawn as instanced cylinders, 'thickness' metres wide whatever the scale of
     * the model.  Where a tool takes O_InstancedEdges, it can be given cylinders instead.
     */
    public class O_InstancedCylinders : O_InstancedEdges
    {
        public float thickness = ToolBase.THICK_LINE;

        const int SIDES = 8;
        static Mesh cylinder_mesh;

        protected override Mesh GetMesh()
        {
            if (cylinder_mesh == null)
            {
                /* radius 1 around the Z axis, from z = 0 to z = 1 */
                var vertices = new List<Vector3>();
                var normals = new List<Vector3>();
                var triangles = new List<int>();
                for (int i = 0; i < SIDES; i++)
                {
                    float a = i * 2 * Mathf.PI / SIDES;
                    var n = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0);
                    vertices.Add(n);
                    vertices.Add(n + Vector3.forward);
                    normals.Add(n);
                    normals.Add(n);
                    int j = 2 * i, k = 2 * ((i + 1) % SIDES);
                    triangles.AddRange(new int[] { j, k, j + 1, k, k + 1, j + 1 });
                }
                cylinder_mesh = new Mesh();
                cylinder_mesh.SetVertices(vertices);
                cylinder_mesh.SetNormals(normals);
                cylinder_mesh.SetTriangles(triangles, 0);
            }
            return cylinder_mesh;
        }

        protected override float EdgeRadius()
        {
            return thickness * 0.5f / this.transform.lossyScale.y;
        }
    }
}

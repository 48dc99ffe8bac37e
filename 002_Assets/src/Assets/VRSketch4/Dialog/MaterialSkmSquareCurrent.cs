/*
 * Builds a shared box mesh, 0.054 units square and .013 deep, with a face at depth .013 and four
 * sides but no face at depth 0. It has no UVs, and it replaces the base sphere mesh.
 */
using UnityEngine;


namespace VRSketch4.Dialog
{
    public class MaterialSkmSquareCurrent : MaterialSphere
    {
        static Mesh cubeMesh;

        protected override void UpdateGeometry()
        {
            if (cubeMesh == null)
            {
                cubeMesh = new Mesh();
                cubeMesh.vertices = new Vector3[]{
                    new Vector3(.027f,.027f,0),
                    new Vector3(.027f,.027f,.013f),
                    new Vector3(.027f,-.027f,0),
                    new Vector3(.027f,-.027f,.013f),
                    new Vector3(-.027f,-.027f,0),
                    new Vector3(-.027f,-.027f,.013f),
                    new Vector3(-.027f,.027f,0),
                    new Vector3(-.027f,.027f,.013f),
                };
                // The first two triangles cover the face through the odd-numbered vertices at
                // depth .013. The remaining eight triangles make the four sides.
                var tris = new int[] {
                    1, 7, 5, 1, 5, 3, 0, 1, 3, 0, 3, 2,
                    2, 3, 5, 2, 5, 4, 4, 5, 7, 4, 7, 6,
                    6, 7, 1, 6, 1, 0 };
                cubeMesh.SetTriangles(tris, 0, true);
            }
            canvasRenderer.SetMesh(cubeMesh);

        }
    }
}

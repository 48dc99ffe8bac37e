/*
 * Draws an skm entry as a flat square 0.054 units wide with a shallow rim, instead of the sphere
 * mesh the base class uses. The mesh is built on the first geometry update and shared by every
 * instance through a static field.
 */
using UnityEngine;


namespace VRSketch4.Dialog
{
    public class MaterialSkmSquare : MaterialSphere
    {
        static Mesh cubeMesh;

        protected override void UpdateGeometry()
        {
            if (cubeMesh == null)
            {
                cubeMesh = new Mesh();
                // The first four vertices form the front face at depth 0. The other eight repeat
                // each corner at depths 0 and .013 so the rim sides get their own UVs.
                cubeMesh.vertices = new Vector3[]{
                    new Vector3(.027f,.027f,0),
                    new Vector3(.027f,-.027f,0),
                    new Vector3(-.027f,-.027f,0),
                    new Vector3(-.027f,.027f,0),
                    // for texture
                    new Vector3(.027f,.027f,0),
                    new Vector3(.027f,.027f,.013f),
                    new Vector3(.027f,-.027f,0),
                    new Vector3(.027f,-.027f,.013f),
                    new Vector3(-.027f,-.027f,0),
                    new Vector3(-.027f,-.027f,.013f),
                    new Vector3(-.027f,.027f,0),
                    new Vector3(-.027f,.027f,.013f),
                };
                // The front face maps the texture once. On the rim, u runs from 0 to 5 along a
                // side and v from 0 to 1 across the depth.
                cubeMesh.uv = new Vector2[]{
                    new Vector2(1,1),
                    new Vector2(1,0),
                    new Vector2(0,0),
                    new Vector2(0,1),
                    new Vector2(0,0),
                    new Vector2(0,1),
                    new Vector2(5,0),
                    new Vector2(5,1),
                    new Vector2(0,0),
                    new Vector2(0,1),
                    new Vector2(5,0),
                    new Vector2(5,1),
                };
                // Two triangles make the front face, then two are added per side. The last side
                // wraps from corners 10/11 back to 4/5.
                var tris = new int[] { 0, 2, 3, 0, 1, 2, 4, 7, 5, 4, 6, 7, 6, 9, 7, 6, 8, 9, 8, 11, 9, 8, 10, 11, 10, 5, 11, 10, 4, 5, };
                cubeMesh.SetTriangles(tris, 0, true);
            }
            canvasRenderer.SetMesh(cubeMesh);

        }
    }
}

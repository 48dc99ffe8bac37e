/*
 * Collects triangles and draws each one as an instance of a shared six-vertex mesh. The mesh holds
 * the unit triangle twice, with opposite winding and opposite normals, so the face shows from both
 * sides. The instance matrix sends the origin to a, (1,0,0) to b and (0,1,0) to c. Its third
 * column is the triangle's unit normal, which affects only the normals, because every mesh vertex
 * has z = 0. Triangles are sent as three points each and appended as they are to blink copies.
 */
using System.Collections.Generic;
using UnityEngine;


namespace VRSketch4
{
    /* Instanced triangles, seen from both sides: each Add(a, b, c) is one copy of a unit
     * triangle (0,0,0) (1,0,0) (0,1,0) mapped onto a, b, c.
     */
    public class O_InstancedFaces : O_Instanced
    {
        struct Triangle
        {
            public Vector3 a, b, c;
        }

        /// <summary>
        /// Emptied by StartAdding; Add and CopyInstancesFrom only append.
        /// </summary>
        List<Triangle> triangles = new List<Triangle>();
        /// <summary>
        /// Static, so one mesh is built on first use and shared by every instance.
        /// </summary>
        static Mesh triangle_mesh;


        public override void StartAdding()
        {
            triangles.Clear();
        }

        public void Add(Vector3 a, Vector3 b, Vector3 c)
        {
            triangles.Add(new Triangle { a = a, b = b, c = c });
        }

        protected override Mesh GetMesh()
        {
            if (triangle_mesh == null)
            {
                triangle_mesh = new Mesh();
                // The vertices are repeated so each side can carry its own normal.
                triangle_mesh.vertices = new Vector3[] {
                    Vector3.zero, Vector3.right, Vector3.up,
                    Vector3.zero, Vector3.right, Vector3.up,
                };
                triangle_mesh.normals = new Vector3[] {
                    Vector3.back, Vector3.back, Vector3.back,
                    Vector3.forward, Vector3.forward, Vector3.forward,
                };
                // 0, 2, 1 is the reversed winding, paired with the back normal; 3, 4, 5 faces the
                // other way, with the forward normal.
                triangle_mesh.triangles = new int[] { 0, 2, 1, 3, 4, 5 };
            }
            return triangle_mesh;
        }

        protected override int InstanceCount => triangles.Count;

        protected override Matrix4x4 InstanceMatrix(int index)
        {
            Triangle t = triangles[index];
            // For a = (1,0,0), b = (3,0,0), c = (1,3,0): u = (2,0,0) and v = (0,3,0), the third
            // column is (0,0,1) and the origin is (1,0,0).
            Vector3 u = t.b - t.a, v = t.c - t.a;
            return AxesMatrix(u, v, Vector3.Cross(u, v).normalized, t.a);
        }

        protected override void SerializeInstance(ISerialization ser, int index)
        {
            Triangle t = triangles[index];
            // The order a, b, c matches DeserializeInstance.
            ser.Add(t.a);
            ser.Add(t.b);
            ser.Add(t.c);
        }

        protected override void DeserializeInstance(IDeserialization deser)
        {
            Vector3 a = deser.NextVector3();
            Vector3 b = deser.NextVector3();
            Add(a, b, deser.NextVector3());
        }

        protected override void CopyInstancesFrom(O_Instanced other)
        {
            // The cast needs 'other' to be an O_InstancedFaces.
            triangles.AddRange(((O_InstancedFaces)other).triangles);
        }
    }
}

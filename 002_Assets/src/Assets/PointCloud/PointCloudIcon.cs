/*
 * Builds one random point mesh on first use and shares it through a static field across all icons.
 * It holds 2400 points on a sphere of radius 0.5, drawn with point topology.
 */
using UnityEngine;


namespace VRSketch4
{
    /* Icon for the Load Point Cloud command, drawing a point cloud */
    public class PointCloudIcon : MonoBehaviour
    {
        const int nbPoints = 2400;
        static Mesh mesh;

        void Start()
        {
            if (mesh == null)
            {
                Vector3[] vertices = new Vector3[nbPoints];
                int[] indices = new int[nbPoints];
                for (int i=0; i<vertices.Length; i++)
                {
                    var v = UnityEngine.Random.onUnitSphere * 0.5f;
                    // Flipping x makes x·y·z non-negative, so the points fill only four of the
                    // eight octants.
                    if (v.x*v.y*v.z < 0) v.x = -v.x;
                    vertices[i] = v;
                    indices[i] = i;
                }
                mesh = new Mesh();
                mesh.vertices = vertices;
                mesh.SetIndices(indices, MeshTopology.Points, 0);
                mesh.RecalculateBounds();
            }
            GetComponent<MeshFilter>().sharedMesh = mesh;
        }
        
    }
}

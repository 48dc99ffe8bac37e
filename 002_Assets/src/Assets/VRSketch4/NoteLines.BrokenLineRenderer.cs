using System;
using System.Collections.Generic;
using UnityEngine;


namespace VRSketch4
{
    public partial class NoteLines
    {
        /* Builds the mesh of thick broken lines (polylines) for the note shader: each segment is a
         * quad of four vertices, at its two ends (p1, p1, p2, p2); a vertex's normal holds the other
         * end and its uv the side (-1 or 1) and the line's scale, so that the shader can widen it. */
        public class BrokenLineRenderer
        {
            readonly Mesh mesh;
            readonly List<Vector3> vertices = new List<Vector3>();
            readonly List<Vector3> others = new List<Vector3>();
            readonly List<Vector2> uvs = new List<Vector2>();
            /// <summary>
            /// Stays in ascending quad order because quads are only appended; MakeMesh relies on
            /// this.
            /// </summary>
            readonly List<int> zero_segments = new List<int>();     // quads whose two ends are the same point

            public BrokenLineRenderer(Mesh mesh)
            {
                this.mesh = mesh;
            }

            public bool IsEmpty => vertices.Count == 0;

            /* the whole line, or only its segment 'segment_index' if that is >= 0; scale 0 means 1 */
            public void AddBrokenLine(Vector3[] pts, float scale, int segment_index)
            {
                if (scale <= 0f)
                    scale = 1f;
                int first = segment_index >= 0 ? segment_index : 0;
                // With a segment index, at most that one segment is added, and none if it is past
                // the end. With fewer than two points, end <= first and nothing is added.
                int end = segment_index >= 0 ? Math.Min(segment_index + 1, pts.Length - 1) : pts.Length - 1;
                for (int i = first; i < end; i++)
                {
                    Vector3 p1 = pts[i], p2 = pts[i + 1];
                    if (p1 == p2)
                        zero_segments.Add(vertices.Count / 4);
                    // This vertex order goes round the quad, so the triangles (0,1,2) and (0,2,3)
                    // in MakeMesh cover it.
                    AddEnd(p1, p2, -1f, scale);
                    AddEnd(p1, p2, 1f, scale);
                    AddEnd(p2, p1, 1f, scale);
                    AddEnd(p2, p1, -1f, scale);
                }
            }

            void AddEnd(Vector3 p, Vector3 other, float side, float scale)
            {
                vertices.Add(p);
                others.Add(other);
                uvs.Add(new Vector2(side, scale));
            }

            /* 'include_all_zero': also draw the segments of length zero (a line that is only a dot) */
            public void MakeMesh(bool include_all_zero)
            {
                var triangles = new List<int>();
                int zero_index = 0;
                for (int quad = 0; quad < vertices.Count / 4; quad++)
                {
                    // Walks zero_segments in step with the quads, so it must be sorted.
                    bool is_zero = zero_index < zero_segments.Count && zero_segments[zero_index] == quad;
                    if (is_zero)
                        zero_index++;
                    if (is_zero && !include_all_zero)
                        continue;
                    int b = quad * 4;
                    triangles.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
                }
                // Clearing first stops old triangles from indexing past the new vertex count.
                mesh.Clear();
                mesh.SetVertices(vertices);
                mesh.SetNormals(others);
                mesh.SetUVs(0, uvs);
                mesh.SetTriangles(triangles, 0);
                mesh.RecalculateBounds();
            }

            /* the segments of a mesh made by MakeMesh(), as a list of points and line indices */
            public static void GetSkeletonLine(Mesh mesh, out Vector3[] vertices, out int[] index_buffer)
            {
                // mesh.vertices and mesh.triangles return arrays, so they are read once outside
                // the loop.
                Vector3[] all = mesh.vertices;
                int[] triangles = mesh.triangles;
                int quads = triangles.Length / 6;
                vertices = new Vector3[quads * 2];
                index_buffer = new int[quads * 2];
                for (int q = 0; q < quads; q++)
                {
                    // Each quad gives six indices. Its first triangle uses b and b+2, which are
                    // the positions p1 and p2.
                    int b = triangles[q * 6];
                    vertices[q * 2] = all[b];
                    vertices[q * 2 + 1] = all[b + 2];
                    index_buffer[q * 2] = q * 2;
                    index_buffer[q * 2 + 1] = q * 2 + 1;
                }
            }
        }
    }
}

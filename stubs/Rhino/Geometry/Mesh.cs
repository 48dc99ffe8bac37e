// Stand-in for RhinoCommon's Rhino.Geometry.Mesh and its lists (Rhino.Geometry.Collections): vertices, faces
// (triangles and quads), face normals, texture coordinates, and the mesh topology (vertices at the same location
// merged into topology vertices, and the topology edges between them), computed as RhinoCommon documents.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    /// <summary>
    /// Only two of RhinoCommon's mesh types are declared here; RhinoCommon's enum also has
    /// Analysis, Preview and Any.
    /// </summary>
    public enum MeshType { Default = 0, Render = 1 }

    /// <summary>
    /// This stub carries no settings. RhinoCommon's MeshingParameters holds the density, tolerance
    /// and edge-length options used to mesh a surface or Brep.
    /// </summary>
    public class MeshingParameters
    {
    }

    public struct MeshFace
    {
        public int A, B, C, D;
        public MeshFace(int a, int b, int c) { A = a; B = b; C = D = c; }
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
        public bool IsQuad => C != D;
    }

    public class Mesh : GeometryBase
    {
        public Mesh()
        {
            Vertices = new MeshVertexList();
            Faces = new MeshFaceList();
            FaceNormals = new MeshFaceNormalList(this);
            TextureCoordinates = new MeshTextureCoordinateList();
        }

        public MeshVertexList Vertices { get; }
        public MeshFaceList Faces { get; }
        public MeshFaceNormalList FaceNormals { get; }
        public MeshTextureCoordinateList TextureCoordinates { get; }

        MeshTopologyVertexList topology_vertices;
        MeshTopologyEdgeList topology_edges;
        int topology_vertex_count = -1, topology_face_count = -1;

        public MeshTopologyVertexList TopologyVertices { get { UpdateTopology(); return topology_vertices; } }
        public MeshTopologyEdgeList TopologyEdges { get { UpdateTopology(); return topology_edges; } }

        void UpdateTopology()
        {
            if (topology_vertex_count == Vertices.Count && topology_face_count == Faces.Count)
                return;
            topology_vertex_count = Vertices.Count;
            topology_face_count = Faces.Count;
            topology_vertices = new MeshTopologyVertexList(Vertices);
            topology_edges = new MeshTopologyEdgeList(Faces, topology_vertices);
        }

        /// <summary>
        /// Here a mesh is valid when it has at least one vertex and one face and every face index
        /// is in range. RhinoCommon's check looks at more of the mesh, so a mesh that passes here
        /// can still be invalid there.
        /// </summary>
        public override bool IsValid =>
            Vertices.Count > 0 && Faces.Count > 0 &&
            Enumerable.Range(0, Faces.Count).All(i =>
            {
                var f = Faces[i];
                return new[] { f.A, f.B, f.C, f.D }.All(v => v >= 0 && v < Vertices.Count);
            });

        public override BoundingBox GetBoundingBox(bool accurate) =>
            new BoundingBox(Enumerable.Range(0, Vertices.Count).Select(i => (Point3d)Vertices[i]));

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < Vertices.Count; i++)
            {
                var p = xform * (Point3d)Vertices[i];
                Vertices[i] = new Point3f((float)p.X, (float)p.Y, (float)p.Z);
            }
            FaceNormals.Clear();
            return true;
        }
    }
}

namespace Rhino.Geometry.Collections
{
    public class MeshVertexList
    {
        readonly List<Point3f> list = new List<Point3f>();
        public int Count => list.Count;
        public Point3f this[int index] { get => list[index]; set => list[index] = value; }
        public int Add(float x, float y, float z) { list.Add(new Point3f(x, y, z)); return list.Count - 1; }
        public int Add(double x, double y, double z) => Add((float)x, (float)y, (float)z);
    }

    public class MeshFaceList
    {
        readonly List<MeshFace> list = new List<MeshFace>();
        public int Count => list.Count;
        public MeshFace this[int index] => list[index];
        public int AddFace(int vertex1, int vertex2, int vertex3) { list.Add(new MeshFace(vertex1, vertex2, vertex3)); return list.Count - 1; }
        public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4) { list.Add(new MeshFace(vertex1, vertex2, vertex3, vertex4)); return list.Count - 1; }
    }

    public class MeshFaceNormalList
    {
        readonly Mesh mesh;
        readonly List<Vector3f> list = new List<Vector3f>();
        internal MeshFaceNormalList(Mesh mesh) { this.mesh = mesh; }
        public int Count => list.Count;
        public Vector3f this[int index] => list[index];
        internal void Clear() => list.Clear();

        /// <summary>Unit normals: (B-A)x(C-A) for a triangle, (C-A)x(D-B) for a quad (right-handed, counter-clockwise faces).</summary>
        public bool ComputeFaceNormals()
        {
            list.Clear();
            var v = mesh.Vertices;
            for (int i = 0; i < mesh.Faces.Count; i++)
            {
                var f = mesh.Faces[i];
                var n = f.IsQuad ? Vector3f.CrossProduct(v[f.C] - v[f.A], v[f.D] - v[f.B])
                                 : Vector3f.CrossProduct(v[f.B] - v[f.A], v[f.C] - v[f.A]);
                n.Unitize();
                list.Add(n);
            }
            return true;
        }
    }

    public class MeshTextureCoordinateList
    {
        readonly List<Point2f> list = new List<Point2f>();
        public int Count => list.Count;
        public Point2f this[int index] => list[index];
        public int Add(float s, float t) { list.Add(new Point2f(s, t)); return list.Count - 1; }
        public int Add(double s, double t) => Add((float)s, (float)t);
    }

    /// <summary>The mesh vertices grouped by identical location, numbered in order of first appearance.</summary>
    public class MeshTopologyVertexList
    {
        readonly List<Point3f> locations = new List<Point3f>();
        readonly int[] topology_index;

        internal MeshTopologyVertexList(MeshVertexList vertices)
        {
            topology_index = new int[vertices.Count];
            var by_location = new Dictionary<Point3f, int>();
            for (int i = 0; i < vertices.Count; i++)
            {
                if (!by_location.TryGetValue(vertices[i], out int t))
                {
                    t = locations.Count;
                    by_location[vertices[i]] = t;
                    locations.Add(vertices[i]);
                }
                topology_index[i] = t;
            }
        }

        public Point3f this[int topologyVertexIndex] => locations[topologyVertexIndex];
        public int TopologyVertexIndex(int vertexIndex) => topology_index[vertexIndex];
    }

    /// <summary>The edges between topology vertices, each with the faces around it.</summary>
    public class MeshTopologyEdgeList
    {
        readonly Dictionary<(int, int), int> index_of = new Dictionary<(int, int), int>();
        readonly List<List<int>> faces = new List<List<int>>();
        readonly List<bool> unwelded = new List<bool>();

        internal MeshTopologyEdgeList(MeshFaceList mesh_faces, MeshTopologyVertexList topology)
        {
            // the mesh vertices that the first face around each edge uses at its two ends (lower topology vertex first)
            var ends = new List<(int, int)>();
            for (int fi = 0; fi < mesh_faces.Count; fi++)
            {
                var f = mesh_faces[fi];
                var corners = f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C };
                for (int k = 0; k < corners.Length; k++)
                {
                    int v0 = corners[k], v1 = corners[(k + 1) % corners.Length];
                    int t0 = topology.TopologyVertexIndex(v0), t1 = topology.TopologyVertexIndex(v1);
                    if (t0 == t1) continue;
                    if (t0 > t1) { (t0, t1) = (t1, t0); (v0, v1) = (v1, v0); }
                    if (!index_of.TryGetValue((t0, t1), out int e))
                    {
                        e = faces.Count;
                        index_of[(t0, t1)] = e;
                        faces.Add(new List<int>());
                        unwelded.Add(false);
                        ends.Add((v0, v1));
                    }
                    if (!faces[e].Contains(fi)) faces[e].Add(fi);
                    if (ends[e] != (v0, v1)) unwelded[e] = true;
                }
            }
        }

        /// <summary>The edge between two topology vertices (in either order), or -1.</summary>
        public int GetEdgeIndex(int topologyVertex1, int topologyVertex2) =>
            index_of.TryGetValue((Math.Min(topologyVertex1, topologyVertex2), Math.Max(topologyVertex1, topologyVertex2)), out int e) ? e : -1;

        /// <summary>The faces around the edge; null for an index that is not an edge (such as -1).</summary>
        public int[] GetConnectedFaces(int topologyEdgeIndex) => InRange(topologyEdgeIndex) ? faces[topologyEdgeIndex].ToArray() : null;

        /// <summary>True when the faces around the edge don't all use the same mesh vertices at its ends; false for an index that is not an edge.</summary>
        public bool IsEdgeUnwelded(int topologyEdgeIndex) => InRange(topologyEdgeIndex) && unwelded[topologyEdgeIndex];

        bool InRange(int topologyEdgeIndex) => topologyEdgeIndex >= 0 && topologyEdgeIndex < faces.Count;
    }
}

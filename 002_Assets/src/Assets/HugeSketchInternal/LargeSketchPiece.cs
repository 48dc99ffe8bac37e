using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;


namespace HugeSketchInternal
{
    /* The faces of one material, copied out of the big face mesh (AddRemoveFaces.ExtractAllMeshInformation)
     * to be saved on their own.  DumpVisibleFaces() writes them in the blocks HugeSketch.LoadLargeSketchMesh()
     * reads back: vertices, normals, texture coordinates (u, v, q), triangles, then 0. */
    public class LargeSketchPiece : HugeSketch.ILargeSketchPiece
    {
        readonly HugeSketch.HSMaterial hsmat;
        /// <summary>
        /// A key added twice keeps only its latest index here, while the earlier vertex stays in
        /// the lists.
        /// </summary>
        readonly Dictionary<int, int> vertex_index = new Dictionary<int, int>();
        readonly List<Vector3> positions = new List<Vector3>();
        readonly List<Vector3> normals = new List<Vector3>();
        readonly List<Vector3> uvqs = new List<Vector3>();
        readonly List<int> triangles = new List<int>();

        public LargeSketchPiece(HugeSketch.HSMaterial hsmat)
        {
            this.hsmat = hsmat;
        }

        public HugeSketch.HSMaterial GetHSMaterial() => hsmat;

        /* 'key' names the source vertex (negative for the back side); returns the new vertex index */
        public int AddVertex(int key, Vector3 position, Vector3 normal, Vector3 uvq)
        {
            // The three lists always grow together, so one index addresses the position, normal
            // and uvq of the same vertex.
            int index = positions.Count;
            positions.Add(position);
            normals.Add(normal);
            uvqs.Add(uvq);
            vertex_index[key] = index;
            return index;
        }

        public bool TryGetVertex(int key, out int index)
        {
            return vertex_index.TryGetValue(key, out index);
        }

        public void AddTriangle(int v1, int v2, int v3)
        {
            triangles.Add(v1);
            triangles.Add(v2);
            triangles.Add(v3);
        }

        public void DumpVisibleFaces(BinaryWriter bw)
        {
            // Each vector block is its header, the count, then x, y, z floats per vector; the
            // header values must match the reader.
            WriteVectors(bw, 0x103, positions);
            WriteVectors(bw, 0x203, normals);
            WriteVectors(bw, 0x303, uvqs);
            // The triangle block holds the index count (three per triangle), then the indices; the
            // final 0 ends the piece.
            bw.Write(0x810);
            bw.Write(triangles.Count);
            foreach (int t in triangles)
                bw.Write(t);
            bw.Write(0);
        }

        static void WriteVectors(BinaryWriter bw, int header, List<Vector3> vectors)
        {
            bw.Write(header);
            bw.Write(vectors.Count);
            foreach (var v in vectors)
            {
                bw.Write(v.x);
                bw.Write(v.y);
                bw.Write(v.z);
            }
        }
    }
}

/*
 * Collects boxes and draws each one as an instance of a single shared line mesh holding the twelve
 * edges of the cube [-1, 1]^3. The instance matrix has the box's dx, dy and dz as columns and its
 * centre as origin, so the cube corner (sx, sy, sz) with signs ±1 lands at center + sx·dx + sy·dy
 * + sz·dz. The boxes are sent and read as four vectors each, and they are appended as they are
 * when a blink copy is made.
 */
using System.Collections.Generic;
using UnityEngine;


namespace VRSketch4
{
    /* The twelve edges of boxes, drawn instanced: each Add(bounds) is one copy of the edges of
     * the cube [-1, 1]^3 mapped onto the box (the frames around groups of StaticGroupFrames).
     */
    public class O_InstancedBoxEdges : O_Instanced
    {
        /// <summary>
        /// Emptied by StartAdding; Add and CopyInstancesFrom only append.
        /// </summary>
        List<NotAlignedBounds> boxes = new List<NotAlignedBounds>();
        /// <summary>
        /// Static, so one mesh is built on first use and shared by every instance.
        /// </summary>
        static Mesh box_mesh;


        public override void StartAdding()
        {
            boxes.Clear();
        }

        public void Add(NotAlignedBounds nabounds)
        {
            boxes.Add(nabounds);
        }

        protected override Mesh GetMesh()
        {
            if (box_mesh == null)
            {
                var vertices = new Vector3[8];
                // Bit 0 of i picks x, bit 1 picks y and bit 2 picks z. For example, i = 5 (binary
                // 101) gives (1, -1, 1).
                for (int i = 0; i < 8; i++)
                    vertices[i] = new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1);
                var indices = new List<int>();
                // Two corners share an edge when their indices differ in one bit. Taking only the
                // corner where that bit is clear counts each edge once: 8 corners × 3 bits / 2 =
                // 12 edges, 24 indices. Corner 0 gives 0-1, 0-2 and 0-4.
                for (int i = 0; i < 8; i++)
                    for (int bit = 1; bit < 8; bit <<= 1)
                        if ((i & bit) == 0)
                        {
                            indices.Add(i);
                            indices.Add(i | bit);
                        }
                box_mesh = new Mesh();
                box_mesh.vertices = vertices;
                // Lines topology is also what DuplicateToBlinkAfterAccept reads through
                // GetTopology(0) to choose the blink material.
                box_mesh.SetIndices(indices.ToArray(), MeshTopology.Lines, 0);
            }
            return box_mesh;
        }

        protected override int InstanceCount => boxes.Count;

        protected override Matrix4x4 InstanceMatrix(int index)
        {
            NotAlignedBounds b = boxes[index];
            return AxesMatrix(b.dx, b.dy, b.dz, b.center);
        }

        protected override void SerializeInstance(ISerialization ser, int index)
        {
            // Written as centre, dx, dy, dz; DeserializeInstance reads them back in the same
            // order.
            NotAlignedBounds b = boxes[index];
            ser.Add(b.center);
            ser.Add(b.dx);
            ser.Add(b.dy);
            ser.Add(b.dz);
        }

        protected override void DeserializeInstance(IDeserialization deser)
        {
            // The first three reads go into locals so they happen in written order; the fourth is
            // read last, as the final constructor argument.
            Vector3 center = deser.NextVector3();
            Vector3 dx = deser.NextVector3();
            Vector3 dy = deser.NextVector3();
            Add(new NotAlignedBounds(center, dx, dy, deser.NextVector3()));
        }

        protected override void CopyInstancesFrom(O_Instanced other)
        {
            // The cast needs 'other' to be an O_InstancedBoxEdges.
            boxes.AddRange(((O_InstancedBoxEdges)other).boxes);
        }
    }
}

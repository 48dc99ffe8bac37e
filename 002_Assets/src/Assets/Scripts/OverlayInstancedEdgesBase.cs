using System.Collections.Generic;
using UnityEngine;


namespace VRSketch4
{
    /* Instanced segments: each Add(p1, p2) is one copy of GetMesh(), a unit segment along Z
     * from (0, 0, 0) to (0, 0, 1) that is stretched from p1 to p2.  'positions' is also the
     * layout of the "EdgeBuffer" that O_InstancedThickEdges hands to its shader.
     */
    public abstract class O_InstancedEdgesBase : O_Instanced
    {
        public struct Pos
        {
            public Vector3 p1, p2;      // 24 bytes
        }

        protected List<Pos> positions = new List<Pos>();


        public override void StartAdding()
        {
            positions.Clear();
        }

        public void Add(Vector3 p1, Vector3 p2)
        {
            positions.Add(new Pos { p1 = p1, p2 = p2 });
        }

        /* half the width of a copy, in the coordinates of the positions */
        protected virtual float EdgeRadius()
        {
            return 0f;
        }

        protected override int InstanceCount => positions.Count;

        protected override Matrix4x4 InstanceMatrix(int index)
        {
            Pos pos = positions[index];
            Vector3 d = pos.p2 - pos.p1;
            Vector3 side = Vector3.Cross(d, Mathf.Abs(d.y) < 0.9f * d.magnitude ? Vector3.up : Vector3.right).normalized;
            Vector3 up = Vector3.Cross(side, d.normalized);
            float r = EdgeRadius();
            return AxesMatrix(side * r, up * r, d, pos.p1);
        }

        protected override void SerializeInstance(ISerialization ser, int index)
        {
            ser.Add(positions[index].p1);
            ser.Add(positions[index].p2);
        }

        protected override void DeserializeInstance(IDeserialization deser)
        {
            Vector3 p1 = deser.NextVector3();
            Add(p1, deser.NextVector3());
        }

        protected override void CopyInstancesFrom(O_Instanced other)
        {
            positions.AddRange(((O_InstancedEdgesBase)other).positions);
        }
    }
}

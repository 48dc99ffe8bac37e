using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;


namespace VRSketch4
{
    /* An overlay that draws many copies of one small mesh (an edge, a triangle, a box...) with
     * GPU instancing, instead of building a mesh: ToolBase.OverlayInstanced() gives one with its
     * material, the tool calls StartAdding() and then the subclass's Add() for each copy.  Each
     * copy is placed by a matrix (InstanceMatrix) that maps the unit mesh (GetMesh) onto it, in
     * the coordinates of this overlay's transform.  The enabled instances are drawn for each
     * camera through DrawMeshCamera.
     */
    public abstract class O_Instanced : Overlay
    {
        public Material material;

        static List<O_Instanced> enabled_instances;
        static readonly Matrix4x4[] batch = new Matrix4x4[1023];   // the most DrawMeshInstanced takes


        public void CheckInstancedMaterial()
        {
            if (material != null && !material.enableInstancing)
                material.enableInstancing = true;
        }

        public virtual void StartAdding()
        {
        }

        protected abstract Mesh GetMesh();
        protected abstract int InstanceCount { get; }
        protected abstract Matrix4x4 InstanceMatrix(int index);
        protected abstract void SerializeInstance(ISerialization ser, int index);
        protected abstract void DeserializeInstance(IDeserialization deser);
        protected abstract void CopyInstancesFrom(O_Instanced other);

        /* the material for a given colour, used for the ghosts of the other players */
        protected virtual Material GetStandardMat(Color col)
        {
            return Selection.GetMaterial(col);
        }

        protected virtual void OnEnable()
        {
            if (enabled_instances == null)
            {
                enabled_instances = new List<O_Instanced>();
                DrawMeshCamera.AddDrawMeshes(DrawAll);
            }
            enabled_instances.Add(this);
        }

        protected virtual void OnDisable()
        {
            enabled_instances?.Remove(this);
        }

        static void DrawAll(Camera camera)
        {
            foreach (var oi in enabled_instances.ToArray())
                if (oi.material != null && oi.InstanceCount > 0)
                    oi.DrawMeshes(camera);
        }

        protected virtual void DrawMeshes(Camera camera)
        {
            Mesh mesh = GetMesh();
            Matrix4x4 local_to_world = this.transform.localToWorldMatrix;
            int total = InstanceCount;
            for (int start = 0; start < total; start += batch.Length)
            {
                int count = Math.Min(batch.Length, total - start);
                for (int i = 0; i < count; i++)
                    batch[i] = local_to_world * InstanceMatrix(start + i);
                Graphics.DrawMeshInstanced(mesh, 0, material, batch, count, null,
                    ShadowCastingMode.Off, false, gameObject.layer, camera);
            }
        }

        internal override void DuplicateToBlinkAfterAccept(OverlayList ovlist, ExecuteOp execute_op)
        {
            var copy = ovlist.NextOverlay<O_Instanced>(this);
            copy.material = execute_op.GetBlinkMat(GetMesh().GetTopology(0), overlay_for_removal);
            copy.CheckInstancedMaterial();
            copy.StartAdding();
            copy.CopyInstancesFrom(this);
        }

        internal override void SerializeOverlay(ISerialization ser)
        {
            ser.Add(material.color);
            int count = InstanceCount;
            ser.Add((float)count);
            for (int i = 0; i < count; i++)
                SerializeInstance(ser, i);
        }

        internal override void DeserializeOverlay(IDeserialization deser, Vector3 scale)
        {
            material = GetStandardMat(deser.NextColor());
            CheckInstancedMaterial();
            StartAdding();
            int count = deser.NextInt();
            for (int i = 0; i < count; i++)
                DeserializeInstance(deser);
        }

        /* a matrix whose columns are the given axes and origin */
        protected static Matrix4x4 AxesMatrix(Vector3 x, Vector3 y, Vector3 z, Vector3 origin)
        {
            return new Matrix4x4(x, y, z, new Vector4(origin.x, origin.y, origin.z, 1));
        }
    }
}

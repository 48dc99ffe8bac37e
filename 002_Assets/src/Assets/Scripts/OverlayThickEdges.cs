/*
 * Draws edge overlays with GPU instancing: one shared line mesh is drawn once per entry in
 * positions using DrawMeshInstancedIndirect. The positions are uploaded in ComputeBuffer batches
 * of up to 1000. StartAdding creates the BatchList and marks it stale. DrawMeshes rebuilds the
 * buffers when they are stale, then draws every batch, and FreeResources releases them. A static
 * set of all live lists lets a domain-unload handler release whatever buffers remain.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace VRSketch4
{
    public class O_InstancedThickEdges : O_InstancedEdgesBase
    {
        /// <summary>
        /// Built on the first GetMesh call and shared by all instances: four line segments from z =
        /// 0 to z = 1, at the corners x, y = ±1. Each index pair joins two vertices that differ
        /// only in z.
        /// </summary>
        static Mesh thickEdgeMesh;
        /// <summary>
        /// Null until StartAdding; while it is null, DrawMeshes draws nothing.
        /// </summary>
        BatchList batch_list;     // lazily created, copied, and deleted from


        protected override Mesh GetMesh()
        {
            if (thickEdgeMesh == null)
            {
                thickEdgeMesh = new Mesh();
                thickEdgeMesh.vertices = new Vector3[] {
                    new Vector3(-1, -1, 0),
                    new Vector3(-1, -1, 1),
                    new Vector3(-1, 1, 0),
                    new Vector3(-1, 1, 1),
                    new Vector3(1, -1, 0),
                    new Vector3(1, -1, 1),
                    new Vector3(1, 1, 0),
                    new Vector3(1, 1, 1)
                };
                thickEdgeMesh.SetIndices(new int[] { 0, 1, 2, 3, 4, 5, 6, 7 }, MeshTopology.Lines, 0);
            }

            return thickEdgeMesh;
        }

        class BatchList
        {
            internal const int BATCH_SIZE = 1000;

            internal class Batch
            {
                internal ComputeBuffer cb_pos = new ComputeBuffer(BATCH_SIZE, 24, ComputeBufferType.Default);
                    // positions, size 24=sizeof(Pos)
                internal ComputeBuffer cb_args = new ComputeBuffer(1, 20, ComputeBufferType.IndirectArguments);
                    // [index_count, instance_count, 0, 0, 0], size 20=sizeof(uint)*5
                internal uint[] uint_args = new uint[5];
                    // above
                internal MaterialPropertyBlock pb = new MaterialPropertyBlock();
                    // Material properties to use the buffer "EdgeBuffer"

                internal void Release()
                {
                    cb_pos.Release();
                    cb_args.Release();
                }
            }

            /// <summary>
            /// Batches are kept and refilled across rebuilds, so their buffers are reallocated only
            /// when more are needed.
            /// </summary>
            internal List<Batch> batches = new List<Batch>();
            /// <summary>
            /// StartAdding sets this to false, and DrawMeshes sets it back to true after
            /// rebuilding.
            /// </summary>
            internal bool up_to_date;

            internal void Release()
            {
                foreach (var b in batches)
                    b.Release();
            }
        }

        protected override void DrawMeshes(Camera camera)
        {
            var bl = batch_list;
            if (bl == null)
                return;
            var mesh = GetMesh();

            if (!bl.up_to_date)
            {
                // prepare the buffers
                int batch_num = 0;
                // Example: 2500 positions fill batches of 1000, 1000 and 500. Leftover batches
                // from an earlier, larger rebuild are popped and released, and zero positions
                // release them all.
                int curr_pos = 0;
                while (true)
                {
                    int how_many = positions.Count - curr_pos;
                    if (how_many == 0)
                        break;

                    if (how_many > BatchList.BATCH_SIZE)
                        how_many = BatchList.BATCH_SIZE;

                    if (batch_num == bl.batches.Count)
                        bl.batches.Add(new BatchList.Batch());
                    var batch = bl.batches[batch_num++];

                    // Copies how_many positions, starting at curr_pos in the list, into the start
                    // of the batch buffer.
                    batch.cb_pos.SetData(positions, curr_pos, 0, how_many);
                    curr_pos += how_many;

                    // The indirect arguments are the index count per instance (8 here) and the
                    // instance count; the other three stay 0.
                    batch.uint_args[0] = mesh.GetIndexCount(0);
                    batch.uint_args[1] = (uint)how_many;
                    batch.cb_args.SetData(batch.uint_args);

                    batch.pb.SetBuffer("EdgeBuffer", batch.cb_pos);
                }
                while (batch_num < bl.batches.Count)
                    bl.batches.Pop().Release();

                bl.up_to_date = true;
            }

            foreach (var batch in bl.batches)
            {
                // Set on every draw, so moving the overlay takes effect without a buffer rebuild.
                batch.pb.SetMatrix("ModelTransformMatrix", this.transform.localToWorldMatrix);
                // A fixed box of size 1000 at the world origin stands in for computed bounds in
                // culling. The draw goes only to the given camera and casts no shadows.
                Graphics.DrawMeshInstancedIndirect(mesh, 0, material,
                    new Bounds(Vector3.zero, Vector3.one * 1000),
                    batch.cb_args, 0, batch.pb, ShadowCastingMode.Off,
                    false, 0, camera);
            }
        }

        protected override Material GetStandardMat(Color col)
        {
            return Selection.GetSelectedEdgeMaterial(col);
        }

        public override void StartAdding()
        {
            base.StartAdding();

            if (batch_list == null)
            {
                // The first list ever created also registers the unload handler, exactly once.
                if (all_batch_lists == null)
                {
                    all_batch_lists = new HashSet<BatchList>();
                    AppDomain.CurrentDomain.DomainUnload += CurrentDomain_DomainUnload;
                }

                batch_list = new BatchList();
                all_batch_lists.Add(batch_list);
            }

            batch_list.up_to_date = false;
        }

        /// <summary>
        /// Releases the GPU buffers and drops the list from the static set, so the unload handler
        /// does not release them again.
        /// </summary>
        internal override void FreeResources()
        {
            if (batch_list != null)
            {
                batch_list.Release();
                all_batch_lists.Remove(batch_list);
                batch_list = null;
            }
        }

        static HashSet<BatchList> all_batch_lists;
        private static void CurrentDomain_DomainUnload(object sender, EventArgs e)
        {
            // cleanup code to prevent "Access Violation" at the end
            foreach (var x in all_batch_lists)
                x.Release();
        }
    }
}

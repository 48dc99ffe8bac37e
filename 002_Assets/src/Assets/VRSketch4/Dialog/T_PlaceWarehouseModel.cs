/*
 * Places a model downloaded from a warehouse at a snapped point. HandleDrag snaps to the closest
 * point, shows a "download" hint with the model's size, and draws a box pointer there.
 * HandleAccept calls reenable and draws the pointer once more with every triangle outlined in the
 * add color. It then sends an edit_download_model operation with the model's URL and the position.
 * mdl and reenable must be set before the tool is used.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BaroqueUI;


namespace VRSketch4.Dialog
{
    class T_PlaceWarehouseModel : ToolBase
    {
        public O_Pointer warehouseBoxPrefab;

        internal Action reenable;
        internal WarehouseData.WarehouseModel mdl;
        Vector3d target_position;

        public override bool EnableMenuButton()
        {
            return false;
        }

        protected override bool HandleHover(Controller controller)
        {
            throw new Exception("should not be used");
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the largest unit is reached. For
        /// example, 1536 gives "1.5 KB", 5 gives "5 B", and anything of 1024 TB or more stays in
        /// TB. The format keeps at most one decimal.
        /// </summary>
        public static string GetModelSizeHint(long model_size)
        {
            string[] suffixes = { "B", "KB", "MB", "GB", "TB" };
            double size = model_size;
            int cnt = 0;
            while (size >= 1024 && cnt < suffixes.Length - 1)
            {
                cnt++;
                size /= 1024;
            }
            return String.Format("{0:0.#} {1}", size, suffixes[cnt]);
        }

        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
        {
            var max_dist = 80;
            var closest = FindClosest(follow_ctrl, max_dist);
            AddOtherInputPointsLockable(other_ctrl, ref closest);
            var opt = new AdjustOpt { follow_ctrl = follow_ctrl };
            AutoAdjust(ref closest, opt);

            string position = "download";
            // The size is appended only when it is positive.
            if (mdl.model_size > 0)
                position = string.Format("{0} ({1})", position, GetModelSizeHint(mdl.model_size));

            CustomHintAndInputPoint(follow_ctrl, closest, position);
            closest.FlashSnatchIcon(true);

            // No insertion offset is applied here; the snapped point itself is sent as the center.
            target_position = closest.GetPoint();

            OverlayPointer(target_position, Quaternion.identity, warehouseBoxPrefab);
        }

        protected override void HandleCancel()
        {
            reenable();
        }

        [Serializable]
        public class KDownloadModel
        {
            public string cmd = "edit_download_model";
            public string model_url;
            public double[] center;
        }

        /// <summary>
        /// Outlines each triangle of each submesh of the pointer's renderers. Vertices go from each
        /// renderer's local space to world, then into model space, matching the model-space
        /// positions used by the other overlays.
        /// </summary>
        void BlinkingWhileWaitingOverlayPointer(O_Pointer ptr)
        {
            // Reused buffer for one triangle's three corners.
            var vv = new Vector3d[3];
            var mat = Selection.GetMaterial(Selection.ADD_COLOR);

            foreach (MeshRenderer rend in ptr.GetComponentsInChildren<MeshRenderer>())
            {
                rend.receiveShadows = true;

                var mesh = rend.GetComponent<MeshFilter>().sharedMesh;

                // Mesh.vertices returns a copy, so converting it in place leaves the shared mesh
                // untouched.
                var unpacked_vertices = mesh.vertices;

                for (int i = 0; i < unpacked_vertices.Length; i++)
                {
                    unpacked_vertices[i] = rend.transform.TransformPoint(unpacked_vertices[i]);
                    unpacked_vertices[i] = model.transform.InverseTransformPoint(unpacked_vertices[i]);
                }

                for (int k = 0; k < mesh.subMeshCount; k++)
                {
                    var triangles = mesh.GetTriangles(k);

                    // The triangle list holds index triples, so it steps by 3.
                    for (int i = 0; i < triangles.Length; i += 3)
                    {
                        int a1 = triangles[i + 0];
                        int a2 = triangles[i + 1];
                        int a3 = triangles[i + 2];

                        vv[0] = (Vector3d)unpacked_vertices[a1];
                        vv[1] = (Vector3d)unpacked_vertices[a2];
                        vv[2] = (Vector3d)unpacked_vertices[a3];

                        OverlayLoop(vv, mat);
                    }
                }
            }
        }

        protected override void HandleAccept()
        {
            reenable();

            var ptr = OverlayPointer(target_position, Quaternion.identity, warehouseBoxPrefab);
            BlinkingWhileWaitingOverlayPointer(ptr);

            ExecuteOp.ExecuteOperations(new List<object> {
                new KDownloadModel {
                    model_url = mdl.model_url,
                    center = KApplyGeometry.Vec3a(target_position),
                },
                ToolBase.FindTool<T_Select>().apply_place_warehouse_model.KeepSelected,
            });
        }
    }
}

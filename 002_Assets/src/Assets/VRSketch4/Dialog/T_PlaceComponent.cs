/*
 * Places a copy of an external component at a snapped point. HandleDrag finds and snaps the
 * closest point, shows a hint, and draws the component's bounds as a box there. The box is offset
 * so the component's insertion point lands on the snapped point. HandleAccept sends an
 * edit_add_component operation with that position and keeps the result selected. Both cancel and
 * accept call reenable.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BaroqueUI;


namespace VRSketch4.Dialog
{
    class T_PlaceComponent : ToolBase
    {
        public Material copyMat;

        /// <summary>
        /// Component to place. It must be set before dragging, since its insertion_point and bounds
        /// are read on each drag.
        /// </summary>
        internal Model.ExternalComponent comp;
        internal Action reenable;

        Vector3d target_position;

        public override bool EnableMenuButton()
        {
            return false;
        }

        protected override bool HandleHover(Controller controller)
        {
            throw new Exception("should not be used");
        }

        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
        {
            var max_dist = 80;
            var closest = FindClosest(follow_ctrl, max_dist);
            AddOtherInputPointsLockable(other_ctrl, ref closest);
            var opt = new AdjustOpt { follow_ctrl = follow_ctrl };
            AutoAdjust(ref closest, opt);

            CustomHintAndInputPoint(follow_ctrl, closest, "place component" + closest.GetText(" on "));

            closest.FlashSnatchIcon(true);

            // The origin is shifted so the insertion point, not the origin, sits on the snapped
            // point. For example, point (2, 0, 3) with insertion point (0.5, 0, 0) gives (1.5, 0,
            // 3).
            target_position = closest.GetPoint() - comp.insertion_point;

            var matpre = Selection.SelectGroup.GetMaterialForGroupSelection(copyMat.color);
            OverlayBox(GetNABounds(), matpre, null, true);
        }

        private NotAlignedBounds GetNABounds()
        {
            // Translation only, so the component is placed without rotation.
            var m = Matrix4x4.Translate((Vector3)target_position);
            var dbounds = new NotAlignedBounds(comp.bounds, m);
            return dbounds;
        }

        protected override void HandleCancel()
        {
            reenable();
        }

        [Serializable]
        public class KAddComponent1
        {
            public string cmd = "edit_add_component";
            public int cdef_id;
            public double[] center;
        }

        protected override void HandleAccept()
        {
            reenable();

            // Draws the box edges once more, at the last position HandleDrag computed.
            OverlayBoxEdges(GetNABounds());

            ExecuteOp.ExecuteOperations(new List<object> {
                new KAddComponent1 {
                    cdef_id = comp.id,
                    center = KApplyGeometry.Vec3a(target_position),
                },
                ToolBase.FindTool<T_Select>().apply_place_component.KeepSelected,
            });
        }
    }
}

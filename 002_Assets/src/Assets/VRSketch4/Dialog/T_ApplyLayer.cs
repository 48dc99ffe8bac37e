/*
 * Lets the user pick groups with a controller ray and apply a layer tag to them. StartTool stores
 * the target layer and resets the picked set. HandleDrag traces a ray, adds unlocked subgroups to
 * selected_groups while the trigger is held, and draws boxes over them. HandleAccept turns the
 * picked groups into a list of operations that ends with a layer change and passes it to
 * ExecuteOp. HandleCancel calls reenable and sets the set to null, so StartTool must run again
 * before the next drag.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BaroqueUI;

namespace VRSketch4.Dialog
{
    class T_ApplyLayer : ToolBase
    {
        public Material applyMat, cantApplyMat, hoverMat, changeMat;

        Model.Layer layer;
        internal Action reenable;
        /// <summary>
        /// Top-level group geometries picked during the current trigger press. It is a HashSet, so
        /// sweeping the ray over the same group twice adds it only once.
        /// </summary>
        HashSet<GroupGeometry> selected_groups;
        /// <summary>
        /// Set once the pick touched a group that belongs with the current selection. That pulls
        /// the whole unlocked selection into the pick and makes HandleAccept choose the
        /// KeepSelected option.
        /// </summary>
        bool selected_the_current_selection;

        public void StartTool(Model.Layer layer)
        {
            this.layer = layer;
            LaserFinder.ClearCache();
            selected_groups = new HashSet<GroupGeometry>();
            selected_the_current_selection = false;
        }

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
            Ray tray; float dist; Selection.Select selgroup;
            LaserFinder.RayTrace(follow_ctrl, out tray, out dist, out selgroup);

            Material mat = cantApplyMat;

            string msg = "pick a group to tag";
            // Only an unlocked subgroup is accepted. IsLocked may overwrite msg with its own
            // reason, which then becomes the hint.
            if (selgroup != null && selgroup.IsSubgroup(false) && !selgroup.IsLocked(ref msg))
            {
                // Add also runs while the trigger is up, so the hovered group gets a box; the set
                // is emptied again below. The selection pull-in happens only for a newly added
                // group while the trigger is pressed.
                if (selected_groups.Add(((Selection.SelectGroup)selgroup).topggeom) && follow_ctrl.triggerPressed)
                {
                    if (!selected_the_current_selection && selection.IsTogetherWithSelection(selgroup))
                    {
                        selected_the_current_selection = true;
                        foreach (var sel in T_Select.GetUnlockedSelection())
                            if (sel is Selection.SelectGroup)
                                selected_groups.Add(((Selection.SelectGroup)sel).topggeom);
                    }
                }
                mat = applyMat;
                msg = String.Format("apply tag '{0}'", layer.DisplayName);
            }

            // With the trigger up the boxes use hoverMat, and the set is cleared right after, so
            // only the group under the ray shows on the next hover.
            DrawSelection(!follow_ctrl.triggerPressed);
            if (!follow_ctrl.triggerPressed)
                selected_groups.Clear();
            ToolBase.CustomHint(follow_ctrl, msg);
            ToolBase.OverlayRay(tray, dist, mat);
        }

        void DrawSelection(bool hover)
        {
            if (selected_groups.Count > 0)
            {
                using (var r = model.geometry.WaitReadAccess())
                {
                    foreach (var ggeom in selected_groups)
                    {
                        var bounds = r.ComputeBounds(ggeom.gdef.cdef);
                        var dbounds = new NotAlignedBounds(bounds, ggeom.GetRotatedGDefMatrix(), 0.0);
                        ToolBase.OverlayBox(dbounds, hover ? hoverMat : changeMat);
                    }
                }
            }
        }

        protected override void HandleCancel()
        {
            reenable();
            selected_groups = null;
        }

        protected override void HandleAccept()
        {
            DrawSelection(false);
            // Captured before HandleCancel, which sets selected_groups to null.
            var sel = selected_groups;
            HandleCancel();
            if (sel.Count == 0)
                return;

            List<object> args = new List<object>();
            foreach (var ggeom in sel)
            {
                var gid = ggeom.gdef.group_id;
                args.Add(new T_Move.KPickGroup { id = gid });
            }
            args.Add(new SettingsLayers.KChangeLayer { name = layer.name, op = "apply" });
            var apply_opt = FindTool<T_Select>().apply_layer;
            // The KeepSelected variant is used when the current selection was part of the pick.
            args.Add(selected_the_current_selection ? apply_opt.KeepSelected : apply_opt);

            ExecuteOp.ExecuteOperations(args);
        }
    }
}

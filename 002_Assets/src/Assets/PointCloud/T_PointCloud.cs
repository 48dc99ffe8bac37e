/*
 * Tool for hiding points inside a box. Hovering a loaded cloud fixes the first corner at the
 * controller and then waits for a press. Dragging sets the second corner and draws the box, and
 * accepting hides the points inside it. Box edges follow the model's referential axes rather than
 * the world axes. The tool menu also inverts visibility or shows all points again.
 */
using BaroqueUI;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace VRSketch4
{
    public class T_PointCloud : ToolBase
    {
        public O_Pointer pcldRemovePointer;
        public Material boundingBoxMaterial;

        Vector3d corner1, corner2;

        NotAlignedBounds GetCurrentBounds()
        {
            // The box centre is the midpoint, and halfsize is half the world-space diagonal.
            var center = (corner1 + corner2) * 0.5;
            var halfsize = (corner2 - corner1) * 0.5;

            var halfsize_ref = model.VectorToReferential(halfsize);  /* so that if it forms a plane aligned with the pcloud axis,
                                                                        this plane stays aligned with the pcloud */
            var halfsize_xyz = model.ReferentialToVector(new Vector3d(halfsize_ref.x, 0, 0));
            var halfsize_y = model.ReferentialToVector(new Vector3d(0, halfsize_ref.y, 0));
            var halfsize_z = model.ReferentialToVector(new Vector3d(0, 0, halfsize_ref.z));

            return new NotAlignedBounds((Vector3)center, (Vector3)halfsize_xyz,
                                        (Vector3)halfsize_y, (Vector3)halfsize_z);
        }

        /// <summary>
        /// Pointer orientation facing the referential forward axis with the referential up.
        /// </summary>
        Quaternion GetCurrentRot()
        {
            var normal = model.ReferentialToVector(Vector3d.forward);
            var up = model.ReferentialToVector(Vector3d.up);
            return Quaternion.LookRotation((Vector3)normal, (Vector3)up);
        }

        protected override bool HandleHover(Controller controller)
        {
            // Without a loaded cloud it shows the can't-use pointer and never starts a drag.
            if (SceneLoader.Get<PointCloudStarter>().mesh_config == null)
            {
                OverlayPointer(GetPos(controller), GetRot(controller), selection.cantUseToolPrefab);
                CustomHint(controller, "no point cloud loaded");
                return false;
            }

            corner1 = GetPos(controller);
            this.OverlayPointer(corner1, GetCurrentRot());
            CustomHint(controller, "hide points from cloud");
            return PressDown(controller);
        }

        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
        {
            corner2 = GetPos(follow_ctrl);
            OverlayPointer(corner2, GetCurrentRot(), pcldRemovePointer);

            var bounds = GetCurrentBounds();
            OverlayBox(bounds, boundingBoxMaterial);
        }

        protected override void HandleAccept()
        {
            var mesh_config = SceneLoader.Get<PointCloudStarter>().mesh_config;
            // The cloud may have been cleared during the drag, so it is checked again.
            if (mesh_config != null)
                mesh_config.HidePointsInBounds(GetCurrentBounds());
        }

        public override IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl)
        {
            var mesh_config = SceneLoader.Get<PointCloudStarter>().mesh_config;

            // The captured mesh_config only sets the checked and enabled state when the menu is
            // built. Through Unity's object bool conversion, a destroyed config counts as false.
            // Each action fetches the config again when clicked, because the cloud may have
            // changed meanwhile.
            return new[]{
                new PopupMenuItem("invert points",
                                  PopupMenuItem.CheckedIf(mesh_config && !mesh_config.PointsAreVisibleByDefault),
                                  PopupMenuItem.ActionIf(mesh_config, new UnityAction(() => {
                        var current_config = SceneLoader.Get<PointCloudStarter>().mesh_config;
                        if (current_config != null)
                            current_config.InvertAllPoints();
                })
                )),
                new PopupMenuItem("show all points",
                                  PopupMenuItem.ActionIf(mesh_config, new UnityAction(() => {
                        var current_config = SceneLoader.Get<PointCloudStarter>().mesh_config;
                        if (current_config != null)
                            current_config.ShowAllPoints();
                })
                )),
            };
        }
    }
}

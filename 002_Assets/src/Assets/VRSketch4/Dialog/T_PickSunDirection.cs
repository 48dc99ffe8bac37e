/*
 * Lets the user aim the sun with a controller ray and shares the result in multiplayer. HandleDrag
 * draws the ray and a light pointer, reverses the direction when the ray points upward so the
 * light always travels downward, and applies it immediately. HandleCancel restores the rotation
 * given to Setup. HandleAccept sends the last model-local direction as shared data when connected
 * to multiplayer. SetSharedSunDirection applies such data, but asks for a retry while this tool is
 * the one in use.
 */
using System;
using UnityEngine;
using BaroqueUI;

namespace VRSketch4.Dialog
{
    class T_PickSunDirection : ToolBase
    {
        public Material forwardLineMat, reverseLineMat;
        public O_Pointer lightOutgoing, lightIncoming;

        Quaternion saved_original_sun_direction;
        /// <summary>
        /// Last direction applied by HandleDrag, in model-local space; HandleAccept sends it.
        /// </summary>
        Vector3 new_model_local_direction;

        public void Setup(Quaternion original_sun_direction)
        {
            saved_original_sun_direction = original_sun_direction;
        }

        public override bool IsEditTool()
        {
            return false;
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
            var pos = GetPos(follow_ctrl);
            Vector3d v = (Vector3d)(GetRot(follow_ctrl) * Vector3.forward);
            // A ray pointing up is taken as pointing at the sun, so the light direction becomes
            // its reverse and the incoming pointer and reverse material are shown.
            var reverse = v.y > 0;
            var line_mat = reverse ? reverseLineMat : forwardLineMat;

            ToolBase.OverlayEdge(pos, pos + 500.0 * v, line_mat, THICK_LINE);

            var ptr_mat = reverse ? lightIncoming : lightOutgoing;
            ToolBase.OverlayPointer(pos, GetRot(follow_ctrl), ptr_mat);

            var trav_direction = (Vector3)v;
            if (reverse)
                trav_direction = -trav_direction;

            new_model_local_direction = trav_direction;
            ChangeSunDirection(trav_direction);
        }

        private static void ChangeSunDirection(Vector3 model_local_direction)
        {
            var target_rotation = Quaternion.LookRotation(model_local_direction);
            // When the sun does not turn with the model, the model rotation is applied to turn the
            // model-local direction into a world rotation.
            if (!SettingsRendering.GetOptionSunTurnsWithModel())
                target_rotation = ToolBase.model.transform.rotation * target_rotation;
            SettingsRendering.SetupSunDirectionManual(target_rotation);
            ToolBase.model.SetShadowInfo();
        }

        protected override void HandleCancel()
        {
            SettingsRendering.SetupSunDirectionManual(saved_original_sun_direction);
            ToolBase.model.SetShadowInfo();
        }

        protected override void HandleAccept()
        {
            VRSketchCloud.IMultiPlayerNetworking net;
            if (SceneLoader.Get<NetworkConn>().IsConnectedMultiplayer(out net))
            {
                Vector3d model_local_sun = (Vector3d)new_model_local_direction;
                net.UpdateSharedData("sun_direction", KApplyGeometry.Vec3a(model_local_sun));
            }
        }

        public static void SetSharedSunDirection(double[] parameters, out bool retry)
        {
            if (ToolBase.GetCurrentlyUsedTool() is T_PickSunDirection)
            {
                // While the local pick is in progress the shared value is not applied; retry tells
                // the caller to deliver it again.
                retry = true;
            }
            else
            {
                retry = false;
                // Null data or data with fewer than three numbers is ignored, yet retry stays
                // false.
                if (parameters != null && parameters.Length >= 3)
                {
                    var model_local_sun_direction = QCommand.Vec3d(parameters);
                    ChangeSunDirection((Vector3)model_local_sun_direction);
                }
            }
        }
    }
}

/*
 * Lets the user turn the custom skybox by dragging a controller ray. HandleDrag draws a reference
 * grid and a large square border on the world ground plane. While the trigger is held, it offsets
 * the skybox orientation by how far the ray's yaw and pitch have moved since the press began.
 * direction_picked tracks whether a press is under way. HandleCancel restores the orientation read
 * at the start of the press, and HandleAccept saves only if a press happened. Setup clears
 * direction_picked.
 */
using System;
using UnityEngine;
using BaroqueUI;

namespace VRSketch4.Dialog
{
    class T_PickSkyOrientation : ToolBase
    {
        public Material hoverLineMat, dragLineMat, groundLineMat;

        internal Action reenable;
        bool direction_picked;
        /// <summary>
        /// Skybox orientation and ray angles (yaw, pitch in degrees) captured when a press starts;
        /// the drag applies the difference from these.
        /// </summary>
        Vector2 initial_position, initial_click_at;

        public void Setup()
        {
            direction_picked = false;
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
            // Draws eleven lines each way at 3-unit spacing, from -15 to +15, on world y = 0,
            // converted to model space. The central line (x == 0) is stretched to 5000 units so it
            // reads as an axis.
            for (int x = -5; x <= +5; x++)
            {
                var dd = x * 3.0f;
                for (int i = 0; i < 2; i++)
                {
                    var len = x != 0 ? 15.0f : 5000.0f;
                    Vector3d pos1, pos2;
                    if (i == 0)
                    {
                        pos1 = (Vector3d)model.transform.InverseTransformPoint(new Vector3(-len, 0, dd));
                        pos2 = (Vector3d)model.transform.InverseTransformPoint(new Vector3(+len, 0, dd));
                    }
                    else
                    {
                        pos1 = (Vector3d)model.transform.InverseTransformPoint(new Vector3(dd, 0, -len));
                        pos2 = (Vector3d)model.transform.InverseTransformPoint(new Vector3(dd, 0, +len));
                    }
                    ToolBase.OverlayEdge(pos1, pos2, groundLineMat, 0.0f);
                }
            }
            // Draws four edges forming the square with world corners (±5000, 0, ±5000). Bit 0 of i
            // picks the starting corner and bit 1 the direction. For example, i = 0 goes from
            // (5000, 0, 5000) to (5000, 0, -5000), and i = 2 goes from (5000, 0, 5000) to (-5000,
            // 0, 5000).
            for (int i = 0; i < 4; i++)
            {
                var delta = (i & 1) == 0 ? 5000.0f : -5000.0f;
                var delta1 = delta;
                var delta2 = (i & 2) == 0 ? +delta : -delta;
                var delta3 = (i & 2) == 0 ? -delta1 : +delta1;
                var pos1 = (Vector3d)model.transform.InverseTransformPoint(new Vector3(delta, 0, delta1));
                var pos2 = (Vector3d)model.transform.InverseTransformPoint(new Vector3(delta2, 0, delta3));
                ToolBase.OverlayEdge(pos1, pos2, groundLineMat, 0.0f);
            }


            var pos = GetPos(follow_ctrl);
            // Ray along the controller's forward, 5000 units long in model space.
            var v = 5000.0 * (Vector3d)(GetRot(follow_ctrl) * Vector3.forward);

            if (!follow_ctrl.triggerPressed)
            {
                ToolBase.OverlayEdge(pos, pos + v, hoverLineMat, THICK_LINE);
                ToolBase.CustomHint(follow_ctrl, null, false, false, "done");
                // Releasing the trigger ends the press, so the next press captures fresh start
                // values.
                direction_picked = false;
            }
            else
            {
                // The ray is converted back to world space before its angles are measured.
                var new_dir = model.transform.TransformVector((Vector3)v);

                if (!direction_picked)
                {
                    initial_position = SkyboxPicker.GetCustomSkyboxOrientation();
                    initial_click_at = GetSkyboxPosition(new_dir);
                    direction_picked = true;
                }
                else
                {
                    // New orientation is the start orientation plus the angle moved since the
                    // press began. For example, start (30, 0), first click at yaw 90, and ray now
                    // at yaw 100 gives (30 - 90 + 100, 0) = (40, 0).
                    SkyboxPicker.SetCustomSkyboxOrientation(initial_position - initial_click_at +
                                                            GetSkyboxPosition(new_dir));
                }

                ToolBase.OverlayEdge(pos, pos + v, dragLineMat, THICK_LINE);
            }
        }

        private Vector2 GetSkyboxPosition(Vector3 forward)
        {
            var rotation = Quaternion.LookRotation(forward);
            var euler = rotation.eulerAngles;

            // eulerAngles gives x in 0..360. Values from 180 up are mapped to -180..0 so pitch
            // stays continuous around level. Unity's x is positive when looking down, so it is
            // negated to make looking up positive.
            if (euler.x >= 180.0f)
                euler.x -= 360.0f;
            return new Vector2(euler.y, -euler.x);
        }

        protected override void HandleCancel()
        {
            if (direction_picked)
                SkyboxPicker.SetCustomSkyboxOrientation(initial_position);
            reenable();
        }

        protected override void HandleAccept()
        {
            if (direction_picked)
                SceneLoader.OneShotEvent(() => SkyboxPicker.SaveInRegistry());
        }

        protected override bool ContinueDragAfterAccept(Controller follow_ctrl, Controller other_ctrl = null)
        {
            return true;
        }
    }
}

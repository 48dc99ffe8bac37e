/*
 * Adds scenes to the model, taken from the user's current head position. HandleDrag draws a
 * pointer just above the controller, turned toward a point three units in front of the head, and
 * shows a hint. HandleAccept sends an edit_add_scene operation with the head position as eye and a
 * point further along the view as target, then flashes the screen. ContinueDragAfterAccept sets
 * more and returns true, so after the first scene the hint switches to the "add more" wording.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BaroqueUI;

namespace VRSketch4.Dialog
{
    class T_PickNewScenes : ToolBase
    {
        public O_Pointer captureScenePointer;

        public override bool EnableMenuButton()
        {
            return false;
        }

        protected override bool HandleHover(Controller controller)
        {
            throw new Exception("should not be used");
        }

        /// <summary>
        /// False until the first accept and only affects the hint text; nothing here sets it back
        /// to false.
        /// </summary>
        internal bool more;

        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
        {
            Vector3d pos = ShiftUpwards(ToolBase.GetPos(follow_ctrl), ToolBase.GetRot(follow_ctrl), 0.02f);
            Vector3 btn_model_world = model.transform.TransformPoint((Vector3)pos);

            Transform head = Baroque.GetHeadTransform();
            Vector3 target = head.position + 3 * head.forward;
            // This is a world-space rotation. It is multiplied by the inverse model rotation below
            // to give the model-local rotation passed with the model-space pos.
            Quaternion local_rotation = Quaternion.LookRotation(target - btn_model_world);

            ToolBase.OverlayPointer(pos, Quaternion.Inverse(ToolBase.model.transform.rotation) * local_rotation,
                                    captureScenePointer);

            ToolBase.CustomHint(follow_ctrl, more ? "add more scenes at your view position"
                                                  : "add scene at your view position");
        }

        [Serializable]
        public class KAddScene
        {
            public string cmd = "edit_add_scene";
            public double[] eye;
            public double[] target;
        }

        protected override void HandleAccept()
        {
            Transform head = Baroque.GetHeadTransform();
            // Head pose is converted into model-local coordinates. The forward vector uses
            // InverseTransformVector, so the model's translation does not shift it.
            Vector3d cam_pos = (Vector3d)model.transform.InverseTransformPoint(head.position);
            Vector3d cam_forward = (Vector3d)model.transform.InverseTransformVector(head.forward);

            double[] target_eye = KApplyGeometry.Vec3a(cam_pos);
            // Target is the eye plus 16 times the model-local forward. For example, eye (0, 1.6,
            // 0) looking along +z in an unscaled model gives target (0, 1.6, 16).
            double[] target_target = KApplyGeometry.Vec3a(cam_pos + cam_forward * 16.0);

            ExecuteOp.ExecuteOperations(new List<object> {
                new KAddScene {
                    eye = target_eye,
                    target = target_target,
                },
                ToolBase.FindTool<T_Teleport>().apply_add_scene,
            });

            SceneLoader.StartCustomCoroutine(Flash());
        }

        /// <summary>
        /// Fades to half-transparent white over 0.05 s, waits slightly longer than that fade, then
        /// fades back to clear over 0.2 s.
        /// </summary>
        static System.Collections.IEnumerator Flash()
        {
            Baroque.FadeToColor(new Color(1.0f, 1.0f, 1.0f, 0.5f), 0.05f);
            yield return new WaitForSeconds(0.05f + 0.01f);
            Baroque.FadeToColor(Color.clear, 0.2f);
        }

        protected override bool ContinueDragAfterAccept(Controller follow_ctrl,
                                                        Controller other_ctrl = null)
        {
            more = true;
            return true;
        }
    }
}

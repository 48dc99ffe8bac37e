/*
 * Tool that lets a controller move the saved photo-camera pose belonging to initial_ctrl. On hover
 * it shows the image frame with the hover material, and a press starts a drag. StartDragging
 * records the camera's offset from the dragging controller in static fields; DragNow reapplies
 * that offset and saves the resulting pose. A grip offers a second path: LocalToolGripDown
 * installs DraggingTracker, which keeps dragging while the grip is held. Cancel restores the pose
 * recorded when the drag started.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BaroqueUI;


namespace VRSketch4
{
    class PhotoDragCamera : ToolBase
    {
        public Material thinHighlightMaterial;
        public Material hoverHighlightMaterial;
        public Material dragHighlightMaterial;

        /// <summary>
        /// Set through SetInitialControllerAndHighlight. When it is null, hovering only shows a
        /// hint and dragging cancels.
        /// </summary>
        Controller initial_ctrl;

        /// <summary>
        /// Per-controller state kept by GetAdditionalData in the static tracks array: which
        /// controller's pose this controller is gripping.
        /// </summary>
        class Track
        {
            internal Controller currently_gripping;
        }

        public const float SHIFT_FRAME_UPWARDS = 0.1f;


        public void SetInitialControllerAndHighlight(Controller initial_ctrl, Material highlight_material = null)
        {
            this.initial_ctrl = initial_ctrl;
            SetHighlight(highlight_material);
        }

        /// <summary>
        /// Example: materials [A, B] become [A, B, thin]; a later call with the hover material
        /// gives [A, B, hover] rather than growing further.
        /// </summary>
        void SetHighlight(Material highlight_material = null)
        {
            if (highlight_material == null)
                highlight_material = thinHighlightMaterial;

            foreach (var r in GetComponentsInChildren<MeshRenderer>())
            {
                Material[] mat = r.sharedMaterials;
                //
                // Add the highlight material to all MeshRenderers.
                // If sometimes it was already added, it only replaces the last
                // sub-mesh; or it uses the same material if it is the last one
                Material last = mat[mat.Length - 1];
                if (last != thinHighlightMaterial &&
                    last != hoverHighlightMaterial &&
                    last != dragHighlightMaterial)
                    Array.Resize(ref mat, mat.Length + 1);
                mat[mat.Length - 1] = highlight_material;
                r.sharedMaterials = mat;
            }
        }

        void AddOverlay(Material highlight_material)
        {
            // find the initial position
            Vector3d initial_position;
            Quaternion initial_rotation;
            T_Photo.FetchSavedPosition(initial_ctrl, out initial_position, out initial_rotation);

            // shift it a bit upwards, to mean that the camera is further away
            initial_position = ShiftUpwards(initial_position, initial_rotation, SHIFT_FRAME_UPWARDS);

            // Called on every hover and drag update, so the frame overlay is re-added each time.
            var tool_photo = FindTool<T_Photo>();
            tool_photo.AddImageFrameOverlay(initial_ctrl, initial_position, initial_rotation,
                                            highlight_material);
        }


        protected override bool HandleHover(Controller controller)
        {
            if (initial_ctrl == null)
            {
                CustomHint(controller, "other controller disappeared");
                return false;
            }

            AddOverlay(hoverHighlightMaterial);
            CustomHint(controller, "move camera");

            // Returning true from StartDragging moves the tool into the drag state.
            if (PressDown(controller))
                return StartDragging(controller);
            return false;
        }

        /// <summary>
        /// Static, so only one drag offset exists at a time; any StartDragging overwrites it,
        /// including one from the grip path.
        /// </summary>
        static Vector3d saved_position;
        static Quaternion saved_rotation;
        static Vector3 origin_position;        // relative
        static Quaternion origin_rotation;     // relative inverse

        bool StartDragging(Controller controller)
        {
            Vector3d ctrl_pos = GetPos(controller);
            Quaternion ctrl_rot = GetRot(controller);

            T_Photo.FetchSavedPosition(initial_ctrl, out saved_position, out saved_rotation);

            // Trace: if the controller then stays still, DragNow gets cam_rot = saved_rotation and
            // cam_pos = ctrl_pos + (saved_position - ctrl_pos) = saved_position, so the pose is
            // unchanged.
            origin_rotation = Quaternion.Inverse(ctrl_rot) * saved_rotation;
            origin_position = Quaternion.Inverse(saved_rotation) * (saved_position - ctrl_pos);

            // Clears the POPUPDLGTOOL update event by passing a null handler.
            tsel_ui.SetUpdateEvent(ToolSelectionUI.UpdateEventNum.POPUPDLGTOOL, null);
            return true;
        }

        static void DragNow(Controller initial_ctrl, Controller follow_ctrl)
        {
            Vector3d ctrl_pos = GetPos(follow_ctrl);
            Quaternion ctrl_rot = GetRot(follow_ctrl);

            Quaternion cam_rot = ctrl_rot * origin_rotation;
            Vector3d cam_pos = ctrl_pos + (Vector3d)(cam_rot * origin_position);

            T_Photo.SavePosition(initial_ctrl, cam_pos, cam_rot);
        }

        /// <summary>
        /// The drag ends as soon as the trigger is released.
        /// </summary>
        protected override bool AlwaysStopAfterTriggerRelease()
        {
            return true;
        }

        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
        {
            if (initial_ctrl == null)
            {
                this.Cancel();
                return;
            }

            DragNow(initial_ctrl, follow_ctrl);

            AddOverlay(dragHighlightMaterial);
        }

        /// <summary>
        /// Puts back the pose recorded by StartDragging. Both cancel and accept set the
        /// PhotoImageFrame flag.
        /// </summary>
        protected override void HandleCancel()
        {
            T_Photo.SavePosition(initial_ctrl, saved_position, saved_rotation);
            PhotoImageFrame.hack_dont_show_up_next_frame = true;
        }

        protected override void HandleAccept()
        {
            PhotoImageFrame.hack_dont_show_up_next_frame = true;
        }


        /// <summary>
        /// Returns true in every case. If this controller already grips initial_ctrl, nothing
        /// changes; otherwise all other grips are cleared, so one controller drags at a time.
        /// </summary>
        public override bool LocalToolGripDown(Controller ctrl)
        {
            var track = ctrl.GetAdditionalData(ref tracks);
            if (track.currently_gripping == initial_ctrl)
            {
                return true;
            }

            foreach (var t in tracks)   // purge gripping from any other controller
                if (t.currently_gripping != null)
                    t.currently_gripping = null;

            track.currently_gripping = initial_ctrl;
            StartDragging(ctrl);
            tsel_ui.SetUpdateEvent(ToolSelectionUI.UpdateEventNum.DRAGCAMERA, DraggingTracker);
            return true;
        }

        static Track[] tracks;

        /// <summary>
        /// Runs as an update event. A controller whose grip is released loses its assignment, and
        /// once none is still dragging, the event removes itself.
        /// </summary>
        static void DraggingTracker(Controller[] active_controllers)
        {
            bool still_dragging = false;
            foreach (var ctrl in Baroque.GetControllers())
            {
                var track = ctrl.GetAdditionalData(ref tracks);
                if (track.currently_gripping != null && ctrl.gripPressed)
                {
                    DragNow(track.currently_gripping, ctrl);
                    still_dragging = true;
                }
                else
                    track.currently_gripping = null;
            }

            if (!still_dragging)
                tsel_ui.SetUpdateEvent(ToolSelectionUI.UpdateEventNum.DRAGCAMERA, null);
        }

        /// <summary>
        /// Uses the same menu as the photo tool itself.
        /// </summary>
        public override IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl)
        {
            return T_Photo.CommonMenuCommands(ctrl);
        }
    }
}

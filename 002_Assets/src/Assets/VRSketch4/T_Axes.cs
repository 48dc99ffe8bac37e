/*
 * Lets the user move the model's reference axes in VR. Hovering finds whether the controller is
 * near one axis line, near several (around the origin) or near none, and pressing starts a drag
 * that, in turn, rotates the frame by that axis, moves the origin, or places the origin on a
 * snapped point. During the drag, the proposed frame is kept in new_origin and new_axes and drawn
 * as lines while the real referential object is hidden. Accept shows the object again and sends
 * the new frame as a geometry operation; cancel only shows it again. The tool menu resets the
 * frame through the same ChangeAxes path.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using BaroqueUI;

namespace VRSketch4
{
    public class T_Axes : ToolBase
    {
        /// <summary>
        /// Indexed by the axis number 0..2 passed to DrawInfiniteLine and DrawThinLine.
        /// </summary>
        public Material[] axesMaterials;
        /// <summary>
        /// Indexed 0..3 by OverlayUVHandle, one pointer per referential_positions entry, with index
        /// 3 for the origin.
        /// </summary>
        public O_Pointer[] axesPointers;

        /// <summary>
        /// The cone hovered at press time: 0..2 rotates the frame by dragging that axis, -1 (no
        /// axis near) places the origin on a snap point, and -2 (several axes near) moves the
        /// origin.
        /// </summary>
        int move_axis;

        InputPoint initial_input_point;
        Vector3d new_origin;
        Vector3d[] new_axes;

        /// <summary>
        /// Set when the grab was on the negative half of the axis line, so the dragged vector is
        /// flipped back to the positive direction.
        /// </summary>
        bool on_negative_axis;

        /// <summary>
        /// Hint words indexed by cone.
        /// </summary>
        readonly string[] AXIS_COLOR = new[] { "red", "blue", "green" };

        Quaternion current_rotation => model.GetAxesTransform().ExtractRotation();

        /// <summary>
        /// Built once in InitializeTool; ChangeAxes appends it after the KMoveAxes command.
        /// </summary>
        KApplyGeometry apply_move_axes;


        // if the handle == 0, 1 or 2, overlay the pointer for the x, z, or y axis move direction
        // if the handle == -1, the direction is the up direction
        // if the handle == -2, there is no context in which the user is supposed to align along this direction: use the default pointer
        Vector3d OverlayUVHandle(int handle, /* handles: x,z,y */ Vector3d? thin_line_from = null)
        {
            // Negative handles share pointer 3 (the origin entry of referential_positions) and the
            // orientation of handle 2.
            int handle_pointer = handle < 0 ? 3 : handle;
            int handle_orientation = handle < 0 ? 2 : handle;

            // The offset 0.15 is divided by the model's y scale, e.g. 0.075 referential units at
            // scale 2; for pointer 3 the entry is zero, so that pointer sits on the origin.
            float ls = 0.15f / model.transform.localScale.y;
            Vector3d origin = model.ReferentialToPosition(referential_positions[handle_pointer] * ls); // slightly smaller
            Vector3d ra = model.ReferentialToVector(referential_positions[handle_orientation]);
            Vector3d rb = model.ReferentialToVector(referential_positions[(handle_orientation + 1) % 3]);
            // The pointer looks along the handle's referential direction, with the next entry
            // (cyclically) as its up vector.
            Quaternion rot = Quaternion.LookRotation(ra, rb);

            OverlayPointer(origin, rot, axesPointers[handle_pointer]);
            if (thin_line_from.HasValue)
                DrawThinLine(thin_line_from.Value, origin, handle == 0 ? 0 : 3 - handle);
            return origin;
        }

        protected override bool HandleHover(Controller ctrl)
        {
            Vector3d origin = model.ReferentialToPosition(Vector3d.zero);
            Vector3d vector = GetPos(ctrl) - origin;
            // Stays -1 when no axis line is within reach, becomes i for exactly one, and -2 for
            // more than one.
            int cone = -1;
            // Squared threshold, compared with the squared distance from the controller to each
            // axis line.
            double th = selection.DistanceEdgeMin();
            th *= th;
            for (int i = 0; i < 3; i++)
            {
                // Zero axes are skipped; the distance to a line is the part of the vector
                // perpendicular to that axis.
                if (model.axes[3 + i].sqrMagnitude > EPSILON * EPSILON)
                    if (Vector3d.ProjectOnPlane(vector, model.axes[3 + i]).sqrMagnitude < th)
                        if (cone == -1) cone = i;
                        else cone = -2;
            }

            // Draws the origin pointer first, then each axis handle with a thin line back to it.
            var center = OverlayUVHandle(-2);
            OverlayUVHandle(0, center);
            OverlayUVHandle(1, center);
            OverlayUVHandle(2, center);

            if (cone >= 0)
            {
                CustomHint(ctrl, "move " + AXIS_COLOR[cone] + " axis");
                var plane = new AffineSpace.Line(origin, model.axes[cone].normalized);
                AlignmentHapticFeedback(plane, ctrl, true);
                this.OverlayPointer(plane.ProjectPointInside(GetPos(ctrl)), current_rotation);
                DrawInfiniteLine(origin, plane.axis, cone, thickness: HALFTHICK_LINE);
            }
            else if (cone == -1)
            {
                // Away from every axis, the new origin is the snapped closest hit.
                var hits = FindClosest(ctrl, 192);
                AutoAdjust(ref hits, new AdjustOpt { hovering = true, follow_ctrl = ctrl });
                CustomHintSticky(ctrl, hits, "set axes origin" + hits.GetText(" on "));
                this.OverlayPointer(hits.GetPoint(), current_rotation);
                hits.FlashSnatchIcon(false);
            }
            else
            {
                CustomHint(ctrl, "move origin");

                // Near two or more lines the controller is close to where they cross, so the
                // haptic snap targets the origin point.
                AlignmentHapticFeedback(new AffineSpace.SinglePoint(origin), ctrl, true);
                this.OverlayPointer(origin, current_rotation);

                for (int i = 0; i < 3; i++)
                    DrawInfiniteLine(origin, model.axes[i], i, thickness: HALFTHICK_LINE);
            }

            // The move starts only on the frame the trigger is pressed; StartMoveOriginOrAxis
            // always returns true.
            return PressDown(ctrl) && StartMoveOriginOrAxis(cone, vector);
        }

        public void DrawInfiniteLine(Vector3d origin, Vector3d axis, int axis_number,
            double length = 1000.0, float thickness = 0.0025f)
        {
            // Zero-length axes draw nothing; otherwise the axis is rescaled to length and drawn
            // from origin - axis to origin + axis.
            double le = axis.magnitude;
            if (le < EPSILON) return;
            axis *= length / le;
            OverlayEdge(origin - axis, origin + axis, axesMaterials[axis_number], thickness);
        }

        public void DrawThinLine(Vector3d p1, Vector3d p2, int axis_number)
        {
            // Thickness 0 is used for the thin connector lines from the handles.
            OverlayEdge(p1, p2, axesMaterials[axis_number], 0.0f);
        }

        private bool StartMoveOriginOrAxis(int axis, Vector3d vector)
        {
            move_axis = axis;
            // The input point starts at the current origin, so origin moves are measured from
            // there.
            initial_input_point = new InputPoint(selection);
            initial_input_point.SetPosition(model.ReferentialToPosition(Vector3d.zero));

            // Only read for axis drags (axis >= 0).
            on_negative_axis = Vector3d.Dot(vector, model.axes[3 + axis]) < 0;

            new_origin = initial_input_point.GetPosition();
            // Starts from the current axes; HandleDrag rewrites it each frame.
            new_axes = new Vector3d[3];
            for (int i = 0; i < 3; i++)
                new_axes[i] = model.axes[i];

            // make _this_ hide
            model.referentialObject.SetActive(false);
            return true;
        }

        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
        {
            // find where the cursor is, and draw the line
            int aabb_max_depth = 192;
            var hits = FindClosest(follow_ctrl, aabb_max_depth);
            AddOtherInputPointsLockable(other_ctrl, ref hits, initial_input_point);

            // if dragging the axis extremity, adjust the point of the input point
            var autoadjust_opt = new AdjustOpt { follow_ctrl = follow_ctrl };
            AutoAdjust(ref hits, autoadjust_opt, initial_input_point);

            string hint = move_axis < 0 ? "move axes" : "rotate axes";
            CustomHintAndInputPoint(follow_ctrl, hits, hint, initial_input_point);

            hits.FlashSnatchIcon(false);

            // Both origin modes (-1 and -2) simply follow the snapped hit point.
            if (move_axis < 0)
            {
                new_origin = hits.GetPoint(); // take a snap point if available
            }
            else
            {
                // new_origin is not changed in axis mode, so it is still the origin at press time.
                Vector3d ctr = new_origin;
                Vector3d vector = hits.GetPoint() - ctr;
                if (on_negative_axis) vector = -vector;

                // must not be an extremity ; find in which directions was the point moved
                double th = selection.DistanceEdgeMin();
                th *= th;
                // Bit i is set when the drag vector has no component along axis (move_axis + i) %
                // 3, i.e. it lies in the plane orthogonal to that axis.
                int mask = 0;
                for (int i = 1; i <= 2; i++)
                {
                    Vector3d v = model.axes[3 + (move_axis + i) % 3];
                    if (v.sqrMagnitude < EPSILON * EPSILON) continue;

                    if (Vector3d.Project(vector, v).sqrMagnitude < EPSILON * EPSILON)
                        mask |= 1 << i;
                }

                // Reset every frame, so the axis that RotateAroundAxis leaves untouched, and all
                // axes when mask is 6, show the model's current values.
                for (int i = 0; i < 3; i++)
                    new_axes[i] = model.axes[i];

                // Example: with move_axis 0, a vector with no component along axis 1 gives mask 2,
                // so the frame turns around axis 1 and only axes 0 and 2 change.
                switch (mask)
                {
                    case 0: // free angle, rotate the other two axes 
                        RotateFreely(vector);
                        break;
                    case 2: // if near the one of the three guidelines, snap rotate around the line
                        RotateAroundAxis((move_axis + 1) % 3, vector);
                        break;
                    case 4: // rotate around the other
                        RotateAroundAxis((move_axis + 2) % 3, vector);
                        break;
                }
            }

            for (int i = 0; i < 3; i++)
                DrawInfiniteLine(new_origin, new_axes[i], i, thickness: HALFTHICK_LINE);
        }

        void RotateAroundAxis(int fixed_axis, Vector3d vector)
        {
            // rotate_axis, rotate_axis + 1, rotate_axis + 2
            Vector3d current_vector = model.axes[move_axis];
            Vector3d rotate_along = model.axes[3 + fixed_axis];
            // Keeps only the part of the drag perpendicular to the fixed axis; if nothing remains,
            // the moved axis stays where it is.
            vector = Vector3d.ProjectOnPlane(vector, rotate_along);

            if (vector.sqrMagnitude < EPSILON * EPSILON)
                vector = current_vector;

            // Rotation around rotate_along that takes the current moved axis to the new vector; it
            // is also applied to the third axis.
            var rot = Quaterniond.FromToRotationAlongAxis(current_vector, vector, rotate_along);

            // The three indices sum to 3, so this gives the remaining one, e.g. move 0 and fixed 2
            // give 1.
            int other_axis = 3 - move_axis - fixed_axis;
            // The moved axis takes the projected drag vector itself, length included.
            new_axes[move_axis] = vector;
            new_axes[other_axis] = rot * model.axes[other_axis];
        }

        void RotateFreely(Vector3d vector)
        {
            Vector3d current_vector = model.axes[move_axis];
            if (vector.sqrMagnitude < EPSILON * EPSILON)
                vector = current_vector;

            // The shortest rotation between the two directions is applied to all three axes; the
            // moved one is then overwritten with the raw vector.
            var rot = Quaterniond.FromToRotation(current_vector, vector);

            for (int i = 0; i < 3; i++)
                new_axes[i] = rot * model.axes[i];
            new_axes[move_axis] = vector;
        }

        protected override bool AlwaysStopAfterTriggerRelease()
        {
            // True only when placing the origin on a snap point.
            return move_axis == -1;
        }

        protected override void HandleCancel()
        {
            // Undoes the hiding done in StartMoveOriginOrAxis.
            model.referentialObject.SetActive(true);
        }

        protected override void HandleAccept()
        {
            HandleCancel();

            // new_axes is held in x, z, y order like the handles, while ChangeAxes takes x, y, z.
            ChangeAxes(new_origin, new_axes[0], new_axes[2], new_axes[1]); // y & z are swapped
        }

        private void ChangeAxes(Vector3d new_origin, Vector3d new_x, Vector3d new_y, Vector3d new_z)
        {
            // The move command and the prebuilt apply step go in one ExecuteOperations call, so
            // InitializeTool must have run first.
            var ops = new List<object>();

            ops.Add(new KMoveAxes()
            {
                org = KApplyGeometry.Vec3a(new_origin),
                x = KApplyGeometry.Vec3a(new_x),
                y = KApplyGeometry.Vec3a(new_y),
                z = KApplyGeometry.Vec3a(new_z)
            });
            ops.Add(apply_move_axes);

            ExecuteOp.ExecuteOperations(ops, ExecuteOp.BlinkSelected.Ignore);
        }

        [System.Serializable]
        public class KMoveAxes
        {
            /// <summary>
            /// cmd names the operation, and the four vectors go as double arrays built by Vec3a.
            /// </summary>
            public string cmd = "edit_move_axes";
            public double[] org, x, y, z;
        }

        protected override void InitializeTool()
        {
            apply_move_axes = KApplyGeometry.Prebuild("Move Axes", GetToolPrefab());
        }

        public override IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl)
        {
            // reset puts the origin at zero with unit right, forward and up as x, y and z; reset
            // orientation does the same but keeps the current origin.
            return new[]
            {
                new PopupMenuItem("reset", () => ChangeAxes(Vector3d.zero, Vector3d.right, Vector3d.forward, Vector3d.up)
                    , "Resets the axes to\nthe original position\nand orientation"),
                new PopupMenuItem("reset orientation",
                    () => ChangeAxes(model.ReferentialToPosition(Vector3d.zero) ,Vector3d.right, Vector3d.forward, Vector3d.up)
                             , "Resets the axes to\nthe original orientation,\nwithout resetting the position")
            };
        }

        /// <summary>
        /// Referential directions in handle order x, z, y, followed by the origin used by negative
        /// handles.
        /// </summary>
        private static readonly Vector3d[] referential_positions = new[] {
            new Vector3d(1.0,0.0,0.0),
            new Vector3d(0.0,0.0,1.0),
            new Vector3d(0.0,1.0,0.0),
            new Vector3d(0.0,0.0,0.0)
        };
    }
}

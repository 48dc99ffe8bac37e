/*
 * Implements an interactive rectangle-drawing tool driven by VR controllers. A press while
 * hovering records the start point and resets all per-drag state. Each drag frame then derives a
 * four-corner rectangle from that start point and the current point, constraining it by typed or
 * recognized lengths and widths, rounding, and optional side locks. Accepting turns the corners
 * into four edge operations plus a prebuilt rectangle geometry operation. In the optional two-step
 * rotated mode, a first accept only fixes a base line, and the drag continues to place the
 * rectangle's other side.
 */
using System;
using System.Collections.Generic;
using UnityEngine;


namespace VRSketch4
{
    /// <summary>
    /// The fields below are per-drag state reset on press in HandleHover and shared by the drag,
    /// lock and accept handlers.
    /// </summary>
    public class T_Rectangle : ToolBase
    {
        /// <summary>
        /// Material used for the two edges parallel to axis_aligned_direction while a side is
        /// locked.
        /// </summary>
        public Material newLockedEdgeMat;
        /// <summary>
        /// Pointer variant overlaid while hovering in rotated mode.
        /// </summary>
        public O_Pointer rectangleTwoSteps;

        Selection.Select initial_selection;
        InputPoint initial_input_point;
        /// <summary>
        /// Corners in order start point, start moved along the axis, current point, current point
        /// moved back along the axis; null until the first regular drag frame.
        /// </summary>
        Vector3d[] rectangle;
        /// <summary>
        /// Unit direction along which the rectangle's "length" (distance 1) is measured; length
        /// edges 0 and 2 run parallel to it.
        /// </summary>
        Vector3d axis_aligned_direction;
        /// <summary>
        /// Normalized copies of the model's three axes, captured at press time.
        /// </summary>
        Vector3d[] normaxes;
        IgnoreSnaps ignore_snap_axis, ignore_snap_start;
        /// <summary>
        /// Zero means "not fixed"; any non-zero value constrains the drag.
        /// </summary>
        double fixed_distance_1, fixed_distance_2;
        double current_distance_1, current_distance_2;
        bool rotated;
        Vector3d rotated_target;
        /// <summary>
        /// Lock point captured when a side is locked; distinct from the out parameter of the same
        /// name in HoverRedLock.
        /// </summary>
        Vector3d? lock_position;
        bool lock_position_mobile;
        /// <summary>
        /// Non-null while a side is locked or a rotated base line is set; its component along
        /// axis_aligned_direction pins the far side.
        /// </summary>
        Vector3d? fixed_rectangle_corner;
        O_TextHint th_width, th_length;

        KApplyGeometry apply_rectangle;


        /// <summary>
        /// Returns true on press to start a drag; until then it only previews the snapped start
        /// point.
        /// </summary>
        protected override bool HandleHover(BaroqueUI.Controller ctrl)
        {
            Selection.Select nselect = FindClosest(ctrl);
            AutoAdjust(ref nselect, new AdjustOpt { hovering = true, follow_ctrl = ctrl });
            CustomHintAndInputPoint(ctrl, nselect, "rectangle" + nselect.GetText(" from "));

            FlashFlat(ctrl, nselect, Selection.ADD_COLOR);
            nselect.FlashSnatchIcon(true);
            if (rotated)
                OverlayPointer(nselect.GetPoint(), GetRot(ctrl), rectangleTwoSteps);
            else
                OverlayPointer(nselect.GetPoint(), GetRot(ctrl));

            // Order matters below: initial_input_point must be positioned before
            // SetAxisAlignedDirection, which builds its snap line through that position.
            if (PressDown(ctrl))
            {
                initial_selection = nselect;
                initial_input_point = new InputPoint(selection);
                initial_input_point.SetPosition(nselect.GetPoint());
                rectangle = null;
                normaxes = new[] { model.axes[0].normalized,
                                               model.axes[1].normalized,
                                               model.axes[2].normalized };
                ignore_snap_start = IgnoreSnaps.AtPoint(initial_input_point.GetPosition());
                // The first model axis is only a default; HandleDragRegular may swap it while no
                // length is fixed.
                SetAxisAlignedDirection(normaxes[0]);
                fixed_distance_1 = 0.0;
                fixed_distance_2 = 0.0;
                current_distance_1 = 0.0;
                current_distance_2 = 0.0;
                fixed_rectangle_corner = null;
                rotated_target = initial_input_point.GetPosition();
                th_width = th_length = null;
                // Spoken or recognized numbers feed both distances at once through
                // OnNumbersRecognized.
                StartListening(OnNumbersRecognized);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Also rebuilds the snap filter so snapping ignores targets on the line through the start
        /// point along the new direction.
        /// </summary>
        void SetAxisAlignedDirection(Vector3d dir)
        {
            axis_aligned_direction = dir;
            ignore_snap_axis = IgnoreSnaps.InSubspace(new AffineSpace.Line(
                initial_input_point.GetPosition(), axis_aligned_direction));
        }

        /// <summary>
        /// Chooses between two candidate axes by comparing the cursor offsets along them. A margin
        /// of the minimum edge selection distance prevents flickering: with dx 0.30, dy 0.10 and
        /// margin 0.05, axis nx wins; with dx 0.12 and dy 0.10, nothing changes.
        /// </summary>
        void SwapAxisAlignedDirection(double dx, double dy,
                                      int nx, int ny)
        {
            double sel_dist = selection.DistanceEdgeMin();

            int nmain;
            if (dx > dy + sel_dist)
                nmain = nx;
            else if (dy > dx + sel_dist)
                nmain = ny;
            else
                return;     /* ambiguous */

            Vector3d dir = normaxes[nmain];
            if (dir != axis_aligned_direction)
                SetAxisAlignedDirection(dir);
        }

        /// <summary>
        /// Combines the current measured distances with the recognized values, updating both fixed
        /// distances by reference.
        /// </summary>
        void OnNumbersRecognized(char operation, double value1, double value2)
        {
            RecognizeNumbers.Apply(operation,
                                   current_distance_1, current_distance_2,
                                   value1, value2,
                                   ref fixed_distance_1, ref fixed_distance_2);
        }

        /// <summary>
        /// Typed-number callback for the length; OnNumberTyped2 is the same for the width.
        /// </summary>
        void OnNumberTyped1(char operation, double value1)
        {
            RecognizeNumbers.Apply(operation, current_distance_1, value1,
                                   out fixed_distance_1);
        }

        void OnNumberTyped2(char operation, double value2)
        {
            RecognizeNumbers.Apply(operation, current_distance_2, value2,
                                   out fixed_distance_2);
        }


        protected override bool CurrentlyRedLocked()
        {
            return fixed_rectangle_corner != null;
        }

        /// <summary>
        /// Decides whether the other controller is locking a side of the rectangle. Returns Locked
        /// while a lock holds, Unlocked when a single edge is merely hovered, and None otherwise.
        /// </summary>
        protected override LockableInputPointSetting.LockResult HoverRedLock(Vector3d other_pos, out Vector3d lock_position, bool click, out string custom_hint)
        {
            // Default output when nothing is locked; callers receiving None should not rely on it.
            lock_position = this.lock_position.HasValue ? this.lock_position.Value : Vector3d.zero;
            custom_hint = "lock side";

            if (fixed_rectangle_corner != null)
            {
                // While already locked and not clicking, report the stored lock point without
                // re-testing edges.
                if (!click)
                {
                    if (!this.lock_position.HasValue)
                        return LockableInputPointSetting.LockResult.None;

                    // A lock on an edge through the moving corner follows the current corner,
                    // keeping only the stored coordinate along the axis.
                    if (lock_position_mobile)
                    {
                        lock_position = rectangle[2];
                        lock_position[axis_aligned_direction] =
                            this.lock_position.Value[axis_aligned_direction];
                    }
                    return LockableInputPointSetting.LockResult.Locked;
                }
                else
                {
                    // Clicking while locked releases the lock and both fixed distances.
                    fixed_rectangle_corner = null;
                    fixed_distance_1 = 0.0;
                    fixed_distance_2 = 0.0;
                    // Clearing click makes the releasing click fall through only as a hover, so it
                    // cannot lock another edge in the same click.
                    click = false;
                }
            }

            if (rectangle != null)
            {
                double selection_dist = selection.DistanceVertexMin();

                // Counts edges within vertex selection distance of other_pos; near a corner two
                // edges match, so no lock is offered.
                int edge_index = 0, nfound = 0;
                // (j + 1) & 3 wraps edge 3 back to corner 0.
                for (int j = 0; j < 4; j++)
                {
                    if (other_pos.IsBetweenPoints(rectangle[j],
                                                  rectangle[(j + 1) & 3],
                                                  selection_dist))
                    {
                        edge_index = j;
                        nfound++;
                    }
                }

                if (nfound == 1)
                    {
                    var edge_p = rectangle[edge_index];
                    var edge_q = rectangle[(edge_index + 1) & 3];
                    double edge_len = Vector3d.Distance(edge_p, edge_q);

                    // A degenerate edge has no usable direction.
                    if (edge_len < EPSILON)
                        return LockableInputPointSetting.LockResult.None;

                    var dir = (edge_q - edge_p) / edge_len;
                    lock_position = new AffineSpace.Line(edge_p, dir).
                        ProjectPointInside(other_pos);

                    if (click)
                    {
                        SetAxisAlignedDirection(dir);
                        // Edge 0 or 2 yields corner 1, and edge 1 or 3 yields corner 3; the length
                        // along the new axis is taken as the locked edge's length.
                        fixed_rectangle_corner = rectangle[1 + ((edge_index & 1) << 1)];
                        fixed_distance_1 = edge_len;
                        this.lock_position = lock_position;
                        // Edges 1 and 2 contain the current corner rectangle[2], so their lock
                        // follows it; edges 0 and 3 contain the fixed start point.
                        lock_position_mobile = (edge_index == 1 || edge_index == 2);
                        return LockableInputPointSetting.LockResult.Locked;
                    }
                    else
                        return LockableInputPointSetting.LockResult.Unlocked;
                }
            }

            return LockableInputPointSetting.LockResult.None;
        }

        /// <summary>
        /// In rotated mode the first drag draws only the base line, until ContinueDragAfterAccept
        /// sets fixed_rectangle_corner.
        /// </summary>
        protected override void HandleDrag(BaroqueUI.Controller follow_ctrl, BaroqueUI.Controller other_ctrl = null)
        {
            if (rotated && fixed_rectangle_corner == null)
                HandleDragInitialLine(follow_ctrl, other_ctrl);
            else
                HandleDragRegular(follow_ctrl, other_ctrl);
        }

        /// <summary>
        /// Tracks the base-line endpoint in rotated_target, honoring a typed length measured from
        /// the start point.
        /// </summary>
        void HandleDragInitialLine(BaroqueUI.Controller follow_ctrl, BaroqueUI.Controller other_ctrl = null)
        {
            Selection.Select nselect = FindClosest(follow_ctrl);
            AddOtherInputPointsLockable(other_ctrl, ref nselect, initial_input_point);

            var ao = new AdjustOpt
            {
                force_ip_overlay = true,
                thick_ip_overlay = true,
                fixed_distance_origin = initial_input_point.GetPosition(),
                fixed_distance = fixed_distance_1,
                follow_ctrl = follow_ctrl,
                ignore_snaps = ignore_snap_start
            };
            AutoAdjust(ref nselect, ao, initial_input_point);
            CustomHintAndInputPoint(follow_ctrl, nselect, "draw base" + nselect.GetText(" to "), initial_input_point);

            rotated_target = nselect.GetPoint();

            nselect.FlashSnatchIcon(true);
            current_distance_1 = OverlayDistanceKeypad(
                other_ctrl, initial_selection.GetPoint(), nselect.GetPoint(), (fixed_distance_1 != 0.0),
                OnNumberTyped1, out th_length);

            // Clearing the rectangle makes accept and side locking ignore stale corners during
            // this step.
            rectangle = null;
        }


        /// <summary>
        /// Computes r from the snapped cursor, applies length and width constraints in turn, then
        /// rebuilds and overlays the rectangle.
        /// </summary>
        void HandleDragRegular(BaroqueUI.Controller follow_ctrl, BaroqueUI.Controller other_ctrl = null)
        {
            Selection.Select nselect = FindClosest(follow_ctrl);
            AddOtherInputPointsLockable(other_ctrl, ref nselect, initial_input_point);

            var ao = new AdjustOpt
            {
                follow_ctrl = follow_ctrl,
                ignore_snaps = ignore_snap_axis
            };
            var tok = AutoAdjustStart(ref nselect, ao, initial_input_point);
            CustomHintAndInputPoint(follow_ctrl, nselect, "draw rectangle" + nselect.GetText(" to "), initial_input_point);

            Vector3d p = initial_selection.GetPoint();
            Vector3d r = nselect.GetPoint();

            // While no length is fixed, the axis may follow the cursor: if the cursor shares the
            // start's coordinate along one model axis, the rectangle lies in that axis plane, and
            // the length axis is chosen between the other two.
            if (fixed_distance_1 == 0.0)
            {
                double dx = Math.Abs(p[normaxes[0]] - r[normaxes[0]]);
                double dy = Math.Abs(p[normaxes[1]] - r[normaxes[1]]);
                double dz = Math.Abs(p[normaxes[2]] - r[normaxes[2]]);

                if (dx < EPSILON)
                    SwapAxisAlignedDirection(dy, dz, 1, 2);
                else if (dy < EPSILON)
                    SwapAxisAlignedDirection(dx, dz, 0, 2);
                else if (dz < EPSILON)
                    SwapAxisAlignedDirection(dx, dy, 0, 1);
            }

            if (fixed_distance_1 != 0.0)
            {
                // Without a locked corner, r snaps to exactly the fixed length on whichever side
                // of p it lies; if r sits level with p along the axis, it is left alone.
                if (fixed_rectangle_corner == null)
                {
                    double fixed_value = p[axis_aligned_direction];
                    double other = r[axis_aligned_direction];
                    if (Math.Abs(other - fixed_value) > EPSILON)
                    {
                        if (other > fixed_value)
                            other = fixed_value + fixed_distance_1;
                        else
                            other = fixed_value - fixed_distance_1;
                        r[axis_aligned_direction] = other;
                        nselect.Adjust(r);
                    }
                }
                else
                {
                    // With a locked corner, the far side is pinned to the corner's axis component
                    // regardless of the cursor.
                    r[axis_aligned_direction] = fixed_rectangle_corner.Value[axis_aligned_direction];
                }
            }
            else
            {
                // unfixed distance_1; round distance to cm
                double d = r[axis_aligned_direction] - p[axis_aligned_direction];
                // The rounded point is kept only if it still lies in the snap subspace found by
                // AutoAdjustStart.
                if (TryRoundDistanceToCmScale(ref d))
                {
                    Vector3d candidate = r;
                    candidate[axis_aligned_direction] =
                        d + p[axis_aligned_direction];
                    if (tok.subspace.Contains(candidate))
                    {
                        r = candidate;
                        nselect.Adjust(r);
                    }
                }
            }

            if (fixed_distance_2 != 0.0)
            {
                // The offset from p with its axis component removed is the width vector. For
                // example, a perpendicular offset of 3 and 4 (length 5) with fixed width 10
                // becomes 6 and 8, while r keeps its axis component.
                Vector3d pr = r - p;
                pr[axis_aligned_direction] = 0.0;
                if (pr.sqrMagnitude > EPSILON * EPSILON)
                {
                    pr = pr.normalized * fixed_distance_2;
                    double fixed_value = r[axis_aligned_direction];
                    r = p + pr;
                    r[axis_aligned_direction] = fixed_value;
                    nselect.Adjust(r);
                }
            }
            else
            {
                /* undetermined distance_2; round distance to cm, but pick
                 * a direction for the second vector orthogonal to the first
                 */
                Vector3d other_dir = new Vector3d(
                    axis_aligned_direction.y, -axis_aligned_direction.x, 0.0);
                // (y, -x, 0) is short when the axis is close to z, so a second perpendicular built
                // from z and x is used instead.
                if (other_dir.sqrMagnitude < 0.5)
                    other_dir = new Vector3d(
                        axis_aligned_direction.z, 0.0, -axis_aligned_direction.x);
                other_dir = other_dir.normalized;
                var third_axis = Vector3d.Cross(axis_aligned_direction, other_dir);

                double delta = r[third_axis] - p[third_axis];
                // Rounding needs r to lie in the plane of the axis and one perpendicular; if it is
                // off along third_axis, the two perpendiculars are swapped and the test is
                // repeated, and rounding is skipped when both are off.
                if (Math.Abs(delta) >= EPSILON)
                {
                    /* I don't know at all -- just swap */
                    Vector3d tmp = third_axis;
                    third_axis = other_dir;
                    other_dir = tmp;
                    delta = r[third_axis] - p[third_axis];
                }
                if (Math.Abs(delta) < EPSILON)
                {
                    double d = r[other_dir] - p[other_dir];
                    if (TryRoundDistanceToCmScale(ref d))
                    {
                        Vector3d candidate = r;
                        candidate[other_dir] = d + p[other_dir];
                        if (tok.subspace.Contains(candidate))
                        {
                            r = candidate;
                            nselect.Adjust(r);
                        }
                    }
                }
            }

            // Must close the token opened by AutoAdjustStart after every nselect.Adjust above.
            AutoAdjustDone(nselect, tok);

            nselect.FlashSnatchIcon(true);

            // o and q share the axis component of r and p respectively, so p-o and r-q are the
            // length edges and o-r and q-p are the width edges.
            Vector3d o = p;
            o[axis_aligned_direction] = r[axis_aligned_direction];
            Vector3d q = r;
            q[axis_aligned_direction] = p[axis_aligned_direction];

            if (rectangle == null)
                rectangle = new Vector3d[4];
            rectangle[0] = p;
            rectangle[1] = o;
            rectangle[2] = r;
            rectangle[3] = q;


            UnityEngine.Material material1, material2;
            // Colors the length and width edges by their alignment with the model axes.
            GetEdgeMaterials(o - p, q - p, out material1, out material2);

            bool locked = (fixed_rectangle_corner != null);

            OverlayEdge(p, o, locked ? newLockedEdgeMat : material1, THICK_LINE, false, false);
            OverlayEdge(o, r, material2, THICK_LINE, false, false);
            OverlayEdge(r, q, locked ? newLockedEdgeMat : material1, THICK_LINE, false, false);
            OverlayEdge(q, p, material2, THICK_LINE, false, false);

            // With a locked corner the length keypad gets no callback, so only the width can be
            // typed.
            RecognizeNumbers.NumberRecognized numbers_recognized = 
                (fixed_rectangle_corner != null ? null : new RecognizeNumbers.NumberRecognized(OnNumberTyped1));
            current_distance_1 = OverlayDistanceKeypad(     /* first distance */
                other_ctrl, p, o, (fixed_distance_1 != 0.0),
                numbers_recognized, out th_length);
            current_distance_2 = OverlayDistanceKeypad(     /* second distance */
                other_ctrl, o, r, (fixed_distance_2 != 0.0),
                OnNumberTyped2, out th_width, false, fixed_distance_1 == 0.0);
        }

        /// <summary>
        /// Picks colors for two perpendicular edges. When both edges report extra 1 and differ in
        /// alignment bits, edge2 takes the union and edge1 its complement within the three bits;
        /// for example, alignments 1 and 2 become 4 and 3.
        /// </summary>
        public static void GetEdgeMaterials(Vector3d edge1, Vector3d edge2,
            out UnityEngine.Material edge1_mat, out UnityEngine.Material edge2_mat)
        {
            int edge1_extra, edge2_extra;
            int edge1_alignment = AlignmentOfEdge(edge1, out edge1_extra);
            int edge2_alignment = AlignmentOfEdge(edge2, out edge2_extra);

            if (edge1_extra == 1 && edge2_extra == 1 &&
                edge1_alignment != edge2_alignment)
            {
                /* use the direction not shared with the first edge */
                edge2_alignment |= edge1_alignment;
                edge1_alignment = edge2_alignment ^ 7;
            }

            edge1_mat = Selection.GetMaterial(Selection.COLOR_FOR_ALIGNMENT[edge1_alignment]);
            edge2_mat = Selection.GetMaterial(Selection.COLOR_FOR_ALIGNMENT[edge2_alignment]);
        }


        /// <summary>
        /// In rotated mode the first accept is handled by ContinueDragAfterAccept instead.
        /// </summary>
        protected override void HandleAccept()
        {
            if (rotated && fixed_rectangle_corner == null)
                return;

            th_width = th_length = null;

            if (rectangle != null)
            {
                // Normal from the two sides meeting at corner 0, used to overlay the filled
                // polygon.
                var normal = Vector3d.Cross(rectangle[1] - rectangle[0],
                                            rectangle[3] - rectangle[0]);
                OverlayConvexPolygon(rectangle, normal, null, null);

                // add edges and rectangle geometry
                double[] v0 = KApplyGeometry.Vec3a(rectangle[0]);
                double[] v1 = KApplyGeometry.Vec3a(rectangle[1]);
                double[] v2 = KApplyGeometry.Vec3a(rectangle[2]);
                double[] v3 = KApplyGeometry.Vec3a(rectangle[3]);
                // Four edge insertions followed by the prebuilt rectangle geometry, executed
                // together in one ExecuteOperations call.
                var operations = new List<object>();
                operations.Add(new T_Pencil.KAddEdge { v1 = v0, v2 = v1 });
                operations.Add(new T_Pencil.KAddEdge { v1 = v1, v2 = v2 });
                operations.Add(new T_Pencil.KAddEdge { v1 = v2, v2 = v3 });
                operations.Add(new T_Pencil.KAddEdge { v1 = v3, v2 = v0 });
                operations.Add(apply_rectangle);

                ExecuteOp.ExecuteOperations(operations, ExecuteOp.BlinkSelected.Ignore, null);
            }
        }

        /// <summary>
        /// Returns true to keep dragging after the rotated base line is accepted, turning it into a
        /// locked first side.
        /// </summary>
        protected override bool ContinueDragAfterAccept(BaroqueUI.Controller follow_ctrl, BaroqueUI.Controller other_ctrl = null)
        {
            if (rotated && fixed_rectangle_corner == null)
            {
                var start = initial_input_point.GetPosition();
                var target = rotated_target;
                var distance = Vector3d.Distance(start, target);

                // A zero-length base line sets nothing, so the drag continues with the base step
                // still pending.
                if (distance > EPSILON)
                {
                    // The base line becomes the length axis, its end becomes the locked corner,
                    // and its length becomes the fixed length; the side-lock point is cleared.
                    SetAxisAlignedDirection((target - start) / distance);
                    fixed_rectangle_corner = rotated_target;
                    fixed_distance_1 = distance;
                    lock_position = null;
                    lock_position_mobile = false;
                }
                return true;
            }
            return false;
        }

        protected override void InitializeTool()
        {
            // Builds the rectangle geometry operation once, reused by every HandleAccept.
            apply_rectangle = KApplyGeometry.Prebuild("Rectangle", GetToolPrefab());
        }

        public override void SwitchToToolOnController(BaroqueUI.Controller ctrl)
        {
            // Each switch to this tool starts in axis-aligned mode.
            rotated = false;
        }

        public override IEnumerable<PopupMenuItem> ToolMenuCommands(BaroqueUI.Controller ctrl)
        {
            // Relabels the on-screen distance hints so they match the menu entries below.
            if (th_width != null && th_width.isActiveAndEnabled)
                th_width.ChangeText("width");
            if (th_length != null && th_length.isActiveAndEnabled)
                th_length.ChangeText("length");

            // The length entry receives false while a corner is locked, matching the keypad
            // withheld in HandleDragRegular; the last item toggles rotated mode.
            return new[] {
                LockMenuItem(true),
                DistanceMenuItem("set length...", ctrl, current_distance_1,
                    OnNumberTyped1, (fixed_rectangle_corner == null)),
                DistanceMenuItem("set width...", ctrl, current_distance_2,
                    OnNumberTyped2, true),
                PopupMenuItem.separator,
                new PopupMenuItem(
                    "2-steps rotated rectangle",
                    PopupMenuItem.CheckedIf(rotated),
                    () => rotated = !rotated,
                    "To draw a rectangle that is\nnot aligned on any axis")
            };
        }
    }
}

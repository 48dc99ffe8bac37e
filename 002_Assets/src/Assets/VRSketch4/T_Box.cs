/*
 * Draws a box in one of two modes and adds it to the model as six quad faces. In the default mode,
 * pressing fixes a start corner and dragging sets the opposite corner in referential coordinates.
 * Each length can be typed (kept in fixed_distance, where zero means free) or is rounded when the
 * rounded point still fits the snap constraint. In the 3-step mode, toggled from the tool menu,
 * rotated_corners collects a first edge, a base edge and a height, each new edge pushed orthogonal
 * to what is already drawn, and ContinueDragAfterAccept keeps the drag going until three corners
 * exist. HandleAccept then builds eight corners and sends the faces with the prebuilt apply_box
 * step.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.Events;
using BaroqueUI;


using Vector3 = UnityEngine.Vector3;

namespace VRSketch4
{
    public class T_Box : ToolBase
    {
        public Material newEdgeMat;

        /// <summary>
        /// Pointer shown while hovering in 3-step mode.
        /// </summary>
        public O_Pointer boxThreeSteps;

        InputPoint initial_input_point;
        /// <summary>
        /// Typed length per referential dimension; 0 means not fixed.
        /// </summary>
        double[] fixed_distance = new double[3];
        /// <summary>
        /// Start corner and current opposite corner in referential coordinates.
        /// </summary>
        Vector3d initial_point_ref, target_point_ref;
        /// <summary>
        /// Lengths last shown by the distance hints, used as the base when a typed operation is
        /// applied.
        /// </summary>
        double[] current_distance = new double[3];
        O_TextHint[] th_length = new O_TextHint[3];

        /// <summary>
        /// null selects the aligned mode; otherwise it holds the corners after the start point, the
        /// last one being the corner currently dragged.
        /// </summary>
        List<Vector3d> rotated_corners;

        /// <summary>
        /// Dimension order for number entry and hints: 0, then 2, then 1.
        /// </summary>
        readonly static int[] ORDER = { 0, 2, 1 };

        IgnoreSnaps ignore_snaps;
        Vector3d lock_position;

        KApplyGeometry apply_box;

        protected override bool HandleHover(Controller ctrl)
        {
            Selection.Select hits = FindClosest(ctrl, 80);
            AutoAdjust(ref hits, new AdjustOpt { hovering = true, follow_ctrl = ctrl });

            CustomHintAndInputPoint(ctrl, hits, "box" + hits.GetText(" from "));
            FlashFlat(ctrl, hits, Selection.ADD_COLOR);
            hits.FlashSnatchIcon(true);

            if (rotated_corners != null)
                OverlayPointer(hits.GetPoint(), GetRot(ctrl), boxThreeSteps);
            else
                this.OverlayPointer(hits.GetPoint(), GetRot(ctrl));

            if (PressDown(ctrl))
            {
                initial_input_point = new InputPoint(selection);
                initial_input_point.SetPosition(hits.GetPoint());
                initial_point_ref = model.PositionToReferential(hits.GetPoint());
                target_point_ref = initial_point_ref;

                // Each new box starts with all lengths free and no hints, and the corner list is
                // emptied while 3-step mode stays on.
                fixed_distance = new double[3]; // means: auto
                current_distance = new double[3];
                ThLengthClear();
                if (rotated_corners != null) rotated_corners.Clear();

                UpdateIgnoreSnaps();

                // Registers OnNumbersRecognized for typed numbers.
                StartListening(OnNumbersRecognized);
                return true;
            }
            return false;
        }

        private void UpdateIgnoreSnaps()
        {
            if (initial_input_point == null) return;
            // Aligned mode ignores snaps along the model planes through the start point; rotated
            // mode ignores those in the subspace spanned by the start point and every corner
            // except the last, which is still moving.
            if (rotated_corners == null)
            {
                ignore_snaps = IgnoreSnaps.AlongModelPlanes(initial_input_point.GetPosition());
            }
            else
            {
                AffineSpace.AffineSubspace space = new AffineSpace.SinglePoint(initial_input_point.GetPosition());
                int n = rotated_corners.Count;
                for (int k = 0; k < n - 1; k++)
                    space = space.UnionPoint(rotated_corners[k]);

                ignore_snaps = IgnoreSnaps.InSubspace(space);
            }
        }

        void OnNumbersRecognized(char operation, double value1, double value2)
        {
            int axis;
            int axis2 = 3;
            // A plain entry fills the first free dimension in ORDER (the third if the first two
            // are fixed) and, with a positive second value, the next free one after it. Example:
            // with nothing fixed, values 2 and 3 set dimensions 0 and 2.
            if (operation == ' ')
            {
                for (axis = 0; axis < 2; axis++)
                    if (fixed_distance[ORDER[axis]] == 0.0) break;
                if (value2 > 0)
                {
                    for (axis2 = axis + 1; axis2 < 3; axis2++)
                        if (fixed_distance[ORDER[axis2]] == 0.0) break;
                }
            }
            else
            {
                // Any other operation changes the last fixed dimension in ORDER, or dimension 0 if
                // none is fixed.
                for (axis = 2; axis > 0; axis--)
                    if (fixed_distance[ORDER[axis]] != 0.0) break;
            }
            RecognizeNumbers.Apply(operation, current_distance[ORDER[axis]], value1, out fixed_distance[ORDER[axis]]);
            if (axis2 < 3)
                RecognizeNumbers.Apply(operation, current_distance[ORDER[axis2]], value2, out fixed_distance[ORDER[axis2]]);
        }

        RecognizeNumbers.NumberRecognized OnNumberTyped(int d)
        {
            // Callback bound to one dimension, for the keypad and menu entries.
            return (operation, value) => RecognizeNumbers.Apply(operation, current_distance[d], value, out fixed_distance[d]);
        }

        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
        {
            int aabb_max_depth = 80;
            var hits = FindClosest(follow_ctrl, aabb_max_depth);
            AddOtherInputPointsLockable(other_ctrl, ref hits, initial_input_point);

            AdjustOpt autoadjust_opt = new AdjustOpt { follow_ctrl = follow_ctrl, ignore_snaps = ignore_snaps };
            string hint = "draw box";
            AffineSpace.AffineSubspace snap_subspace = null, union_subspace = null;
            if (rotated_corners != null)
            {
                // The first drag frame in 3-step mode creates the moving corner.
                if (rotated_corners.Count == 0)
                    rotated_corners.Add(hits.GetPoint());
                int count = rotated_corners.Count;

                if (count == 1)
                {
                    // First edge: its length from the start point can be fixed through
                    // fixed_distance[0].
                    autoadjust_opt = new AdjustOpt
                    {
                        force_ip_overlay = true,
                        thick_ip_overlay = true,
                        fixed_distance_origin = initial_input_point.GetPosition(),
                        fixed_distance = fixed_distance[0],
                        follow_ctrl = follow_ctrl,
                        ignore_snaps = ignore_snaps
                    };
                    hint = "draw first edge";
                }
                else
                {
                    if (count == 2) hint = "draw base";

                    // Later steps: the new edge starts at the previous corner and snaps in the
                    // subspace orthogonal to all corners already drawn.
                    union_subspace = new AffineSpace.SinglePoint(initial_input_point.GetPosition());
                    for (int k = 0; k < count - 1; k++)
                        union_subspace = union_subspace.UnionPoint(rotated_corners[k]);

                    snap_subspace = union_subspace.Orthogonal(rotated_corners[count - 2]);
                }
            }

            AdjustToken autoadjust;
            // If that orthogonal constraint has no intersection with the snap, retry without it.
            while (true)
            {
                try
                {
                    autoadjust = AutoAdjustStart(ref hits, autoadjust_opt, initial_input_point, snap_subspace);
                }
                catch (AffineSpace.EmptyIntersection)
                {
                    snap_subspace = null;
                    continue;
                }
                break;
            }

            CustomHintAndInputPoint(follow_ctrl, hits, hint + hits.GetText(" to "), initial_input_point);

            // Rounds distances if there is no snap and no user input
            Vector3d p1ref = initial_point_ref;
            Vector3d p2ref = model.PositionToReferential(hits.GetPoint());

            if (rotated_corners == null)
            {
                for (int d = 0; d < 3; d++)
                {
                    // Fixed lengths come first: the coordinate moves to exactly that length on the
                    // controller's side, and a coordinate within EPSILON of the start is left
                    // alone. Example: start 0.2, controller 0.5 and fixed 0.1 give 0.3; controller
                    // -0.1 gives 0.1.
                    if (fixed_distance[d] == 0)
                        continue;
                    double mn = p1ref[d];
                    double mx = p2ref[d];

                    if (System.Math.Abs(mx - mn) > EPSILON)
                    {
                        mx = mx > mn ? mn + fixed_distance[d] : mn - fixed_distance[d];
                        p2ref[d] = mx;
                    }
                }
                // Free lengths are rounded, and the rounded value is kept only if that point still
                // lies in the subspace the snap constrains to.
                for (int d = 0; d < 3; d++)
                {
                    if (fixed_distance[d] != 0)
                        continue;
                    var dist_curr = p2ref[d] - p1ref[d];
                    if (TryRoundDistanceToCmScale(ref dist_curr))
                    {
                        var ref_rounded = p2ref;
                        ref_rounded[d] = dist_curr + p1ref[d];
                        if (autoadjust.subspace.Contains(model.ReferentialToPosition(ref_rounded)))
                        {
                            p2ref = ref_rounded;
                        }
                    }
                }
                // Moves the hit to the adjusted corner, so the snap display and later reads use
                // it.
                hits.Adjust(model.ReferentialToPosition(p2ref));
            }
            else
            {
                Vector3d p2 = hits.GetPoint();
                int count = rotated_corners.Count;
                // Shifts p2 by the offset between the previous corner and p2's projection, leaving
                // only the part of the new edge perpendicular to the corners drawn so far.
                if (union_subspace != null)
                {
                    var pproj = union_subspace.ProjectPointInside(p2);
                    p2 += rotated_corners[count - 2] - pproj;
                }
                rotated_corners[count - 1] = p2;
            }
            // In 3-step mode p2ref is just the hit's referential position.
            target_point_ref = p2ref;

            AutoAdjustDone(hits, autoadjust);

            hits.FlashSnatchIcon(true);

            DrawBox();

            if (rotated_corners == null)
            {
                // Hints walk from the start along one dimension at a time in ORDER, tracing three
                // edges of the box.
                bool darker = false;
                for (int k = 0; k < 3; k++)
                    AddDistanceHint(ref p1ref, ORDER[k], other_ctrl, ref darker);
            }
            else ThLengthClear();
        }

        private void AddDistanceHint(ref Vector3d p1ref, int d, Controller other_ctrl, ref bool darker)
        {
            // Changes only dimension d, then advances p1ref so the next hint starts at the end of
            // this edge.
            Vector3d p2ref = p1ref;
            p2ref[d] = target_point_ref[d];

            Vector3d p1 = model.ReferentialToPosition(p1ref);
            Vector3d p2 = model.ReferentialToPosition(p2ref);

            current_distance[d] = OverlayDistanceKeypad(other_ctrl, p1, p2, fixed_distance[d] != 0.0, OnNumberTyped(d), out th_length[d], hide_if_zero: true, darker);

            // Once a free dimension has been shown, the hints after it are drawn darker.
            darker |= fixed_distance[d] == 0.0;
            p1ref = p2ref;
        }

        private void DrawBox()
        {
            NotAlignedBounds bounds;
            if (rotated_corners == null)
            {
                // The box is built in referential space and placed with the axes transform, so it
                // follows the model's frame.
                Vector3d vmax = target_point_ref;
                Vector3d vmin = initial_point_ref;
                var plain_bounds = new Bounds((vmax + vmin) * 0.5, vmax - vmin);

                bounds = new NotAlignedBounds(plain_bounds, model.GetAxesTransform());
            }
            else
            {
                // Nothing is drawn before the first edge is complete.
                if (rotated_corners.Count <= 1) return;

                Vector3 p0 = initial_input_point.GetPosition();

                Vector3 p1 = rotated_corners[0];
                Vector3 p2 = rotated_corners[1];
                // With two corners p3 equals p2, so the third half-extent is zero and only the
                // base is drawn.
                Vector3 p3 = rotated_corners.Count == 2 ? p2 : rotated_corners[2];
                // The center is the midpoint of the start and far corners; each half-extent is
                // half of one edge.
                bounds = new NotAlignedBounds(
                    (p0 + p3) * 0.5f,
                    (p1 - p0) * 0.5f,
                    (p2 - p1) * 0.5f,
                    (p3 - p2) * 0.5f);
            }
            OverlayBoxEdges(bounds, newEdgeMat, THICK_LINE);
        }

        private void ThLengthClear()
        {
            for (int d = 0; d < 3; d++)
                th_length[d] = null;
        }

        protected override void HandleAccept()
        {
            // In 3-step mode nothing is created until all three corners exist.
            if (rotated_corners != null && rotated_corners.Count < 3)
                return;

            ThLengthClear();
            DrawBox();


            System.Func<int, Vector3d> corner;
            if (rotated_corners == null)
            {
                Vector3d v1r = target_point_ref;
                Vector3d v2r = initial_point_ref;

                // True when the axes are left-handed; i = 7 - i then takes the opposite corner for
                // every index, which mirrors the winding of all six faces.
                bool neg = Vector3d.Dot(Vector3d.Cross(model.axes[0], model.axes[1]), model.axes[2]) < 0;

                // Corner index i picks the min or max per dimension from its bits: x uses max when
                // bit 0 is clear, while y and z use max when their bit is set.
                corner = i =>
                {
                    if (neg) i = 7 - i;

                    return model.ReferentialToPosition(new Vector3d(
                    (i & (1 << 0)) != 0 ? System.Math.Min(v1r.x, v2r.x) : System.Math.Max(v1r.x, v2r.x),
                    (i & (1 << 1)) == 0 ? System.Math.Min(v1r.y, v2r.y) : System.Math.Max(v1r.y, v2r.y),
                    (i & (1 << 2)) == 0 ? System.Math.Min(v1r.z, v2r.z) : System.Math.Max(v1r.z, v2r.z)
                    ));
                };
            }
            else
            {
                Vector3d p0 = initial_input_point.GetPosition();
                // Edges in drawing order. Corner i adds d1, d2 and d3 for bits 0, 1 and 2, with
                // bit 2 inverted when the edges' triple product is non-negative, so the face order
                // follows the edges' handedness.
                Vector3d d1 = rotated_corners[0] - p0;
                Vector3d d2 = rotated_corners[1] - rotated_corners[0];
                Vector3d d3 = rotated_corners[2] - rotated_corners[1];
                bool neg = (Vector3d.Dot(Vector3d.Cross(d1, d2), d3) >= 0);

                corner = i =>
                {
                    Vector3d p = p0;
                    if ((i & 1) != 0) p += d1;
                    if ((i & 2) != 0) p += d2;
                    if ((i & 4) != 0 ^ neg) p += d3;
                    return p;
                };
            }

            // Six quads over the eight corners, each corner shared by three faces, with the same
            // index order in both modes.
            var corners1 = new List<Vector3d>() { corner(0), corner(2), corner(3), corner(1) }; // front
            var corners2 = new List<Vector3d>() { corner(4), corner(5), corner(7), corner(6) }; // back
            var corners3 = new List<Vector3d>() { corner(0), corner(1), corner(5), corner(4) }; // bottom
            var corners4 = new List<Vector3d>() { corner(1), corner(3), corner(7), corner(5) }; // right
            var corners5 = new List<Vector3d>() { corner(3), corner(2), corner(6), corner(7) }; // top
            var corners6 = new List<Vector3d>() { corner(2), corner(0), corner(4), corner(6) }; // left

            // Six face commands followed by the prebuilt apply_box step, sent in one
            // ExecuteOperations call.
            var ops = new List<object>
            {
                new T_Extrude.KAddFace()
                {
                    v_list = KApplyGeometry.Vec3a(corners1)
                },
                new T_Extrude.KAddFace()
                {
                    v_list = KApplyGeometry.Vec3a(corners2)
                },
                new T_Extrude.KAddFace()
                {
                    v_list = KApplyGeometry.Vec3a(corners3)
                },
                new T_Extrude.KAddFace()
                {
                    v_list = KApplyGeometry.Vec3a(corners4)
                },
                new T_Extrude.KAddFace()
                {
                    v_list = KApplyGeometry.Vec3a(corners5)
                },
                new T_Extrude.KAddFace()
                {
                    v_list = KApplyGeometry.Vec3a(corners6)
                },
                apply_box
            };

            ExecuteOp.ExecuteOperations(ops, ExecuteOp.BlinkSelected.Ignore);

        }


        protected override bool ContinueDragAfterAccept(Controller follow_ctrl, Controller other_ctrl = null)
        {
            // Only in 3-step mode with one or two corners: starts the next step instead of ending
            // the drag.
            if (rotated_corners != null && rotated_corners.Count > 0 && rotated_corners.Count < 3)
            {
                int count = rotated_corners.Count;
                // A new moving corner is appended only if the last edge has nonzero length;
                // otherwise the same step continues. Example: after the first edge the count
                // becomes 2 and the hint reads draw base.
                if (rotated_corners[count - 1] != initial_input_point.GetPosition() &&
                    (count < 2 || rotated_corners[count - 1] != rotated_corners[count - 2]))
                    rotated_corners.Add(rotated_corners[count - 1]);
                UpdateIgnoreSnaps();

                return true;
            }
            else return false;
        }

        protected override void InitializeTool()
        {
            // Built once; HandleAccept appends apply_box to the face commands.
            apply_box = KApplyGeometry.Prebuild("Box", GetToolPrefab());
        }

        public override void SwitchToToolOnController(Controller ctrl)
        {
            // Every switch to this tool starts in aligned mode.
            rotated_corners = null;
        }

        public override IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl)
        {
            string[] names = new[] { "width", "height", "length" };
            var commands = new List<PopupMenuItem>();
            for (int k = 0; k < 3; k++)
            {
                int d = ORDER[k];
                // When the menu is built, any active length hint is relabelled with its dimension
                // name.
                if (th_length[d] != null && th_length[d].isActiveAndEnabled)
                    th_length[d].ChangeText(names[d]);

                commands.Add(DistanceMenuItem("set " + names[d] + "...", ctrl, current_distance[d], OnNumberTyped(d), rotated_corners == null));
            }
            commands.Add(PopupMenuItem.separator);
            // Toggles the mode, then refreshes the snap exclusion for the current start point, if
            // there is one.
            commands.Add(new PopupMenuItem("3-steps rotated box",
                                       PopupMenuItem.CheckedIf(rotated_corners != null),
                                       () => { if (rotated_corners != null) rotated_corners = null; else rotated_corners = new List<Vector3d>(); UpdateIgnoreSnaps(); },
                                       "To draw a box that is not\naligned on the three axes"));
            return commands;
        }
    }
}

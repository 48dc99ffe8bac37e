/*
 * Lets the user draw a regular polygon, or a circle made of nsides segments when smoothed is set.
 * Hovering snaps to a point, and a press fixes that point as the center. Dragging sets the radius
 * and picks the drawing plane, and accepting sends an edit command. StartDrawingCircle builds the
 * candidate planes and resets the radius state that HandleDrag reads and updates on each drag
 * call. HandleDrag fills planar_curve and circle_radius_vector, which HandleAccept turns into a
 * transform matrix, while a typed radius reaches fixed_radius through OnNumbersRecognized.
 */
using VRSketch4.AffineSpace;
using BaroqueUI;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Plane = VRSketch4.AffineSpace.Plane;

namespace VRSketch4
{
    public class T_Circle : ToolBase
    {
        public Material newEdgeMat;
        public string hintName;
        public string operationName;
        public bool smoothed;
        public int nsides;
        /// <summary>
        /// Bounds kept by MoveScrollWheel; every preset offered in ToolMenuCommands also falls
        /// inside them.
        /// </summary>
        const int NSIDES_MIN = 3, NSIDES_MAX = 120;
        /// <summary>
        /// Points from the center to the first vertex. It equals the dragged vector when inscribed,
        /// and is rotated and lengthened when circumscribed.
        /// </summary>
        Vector3d circle_radius_vector;
        InputPoint start_input_point;
        /// <summary>
        /// Holds nsides + 1 points with the last repeating the first, or null when the radius is
        /// below EPSILON, which makes HandleAccept do nothing.
        /// </summary>
        Vector3d[] planar_curve;
        /// <summary>
        /// A fixed_radius of 0 means no radius has been typed; current_radius is the distance last
        /// shown on the keypad overlay.
        /// </summary>
        double fixed_radius, current_radius;
        Plane[] snap_ruler_to_planes;
        Plane circle_plane;
        IgnoreSnaps ignore_snaps;
        KApplyGeometry apply_circle_or_polygon;
        /// <summary>
        /// Toggled from the menu, but GetCircumscribed ignores it when smoothed is set.
        /// </summary>
        bool setting_circumscribed;

        protected override string GetStatToolName()
        {
            return smoothed ? "T_Circle" : "T_CircleForPolygon";
        }
        protected override bool HandleHover(Controller ctrl)
        {
            var closest = FindClosest(ctrl, 80);
            AutoAdjust(ref closest, new AdjustOpt() { hovering = true, follow_ctrl = ctrl });

            CustomHintAndInputPoint(ctrl, closest, hintName + closest.GetText(" from "));
            closest.FlashSnatchIcon(true);
            OverlayPointer(closest.GetPoint(), GetRotConstrained(ctrl, closest.GetSubspace()));

            if (PressDown(ctrl))
            {
                StartDrawingCircle(closest);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Face planes of the selected geometry come first, so index 0 prefers a face. Then come
        /// the three axis planes through the center, with dir % 3 visiting axes 1, 2 and 0. The
        /// result always has at least three entries.
        /// </summary>
        private IEnumerable<Plane> ComputeSnapRulerToPlanes()
        {
            var fegeoms = start_input_point.single_selection.GetAbstractGeometries(other_groups_ok: true);
            if (fegeoms != null)
                foreach (var fegeom in fegeoms)
                    if (fegeom is FaceGeometry)
                        yield return ((FaceGeometry)fegeom).GetLocalPlane();
            for (int dir = 1; dir <= 3; dir++)
            {
                var normal = model.axes[dir % 3];
                yield return Plane.FromPointAndNormal(start_input_point.GetPosition(), normal);
            }
        }

        void StartDrawingCircle(Selection.Select closest)
        {
            start_input_point = new InputPoint(selection);
            start_input_point.SetPosition(closest, null);
            ignore_snaps = IgnoreSnaps.AtPoint(start_input_point.GetPosition());

            snap_ruler_to_planes = ComputeSnapRulerToPlanes().ToArray();

            // Safe to index because ComputeSnapRulerToPlanes always yields the three axis planes.
            circle_plane = snap_ruler_to_planes[0];
            planar_curve = null;
            fixed_radius = 0;
            current_radius = 0;
            UpdateTextOnControllers();

            StartListening(OnNumbersRecognized);
        }

        void OnNumbersRecognized(char operation, double value1)
        {
            // Derives fixed_radius from the typed operation applied to the radius currently shown.
            RecognizeNumbers.Apply(operation, current_radius, value1, out fixed_radius);
        }

        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
        {
            var closest = FindClosest(follow_ctrl, 64);


            // A null result keeps the previous plane; only an actual switch of plane gives a
            // haptic pulse.
            var new_plane = CircularRuler.FindCommonPlaneToAlignTo(snap_ruler_to_planes, closest, circle_plane);
            var aligned_plane = new_plane;
            if (new_plane == null)
                new_plane = circle_plane;
            else if (new_plane != circle_plane)
            {
                circle_plane = new_plane;
                SendHapticPulse(follow_ctrl, false);
            }

            Vector3d center = start_input_point.GetPosition();


            AddOtherInputPoints(other_ctrl);
            var adjust_opt = new AdjustOpt()
            {
                follow_ctrl = follow_ctrl,
                fixed_distance_origin = center,
                fixed_distance = (aligned_plane != null) ? fixed_radius : 0,
                ignore_snaps = ignore_snaps,
            };
            try
            {
                AutoAdjust(ref closest, adjust_opt, start_input_point, aligned_plane);
            }
            catch (EmptyIntersection)
            {
                // Falls back to the unaligned path, so a typed radius is still applied through
                // AdjustAtDistance.
                aligned_plane = null;
            }

            Vector3d end_position = new_plane.ProjectPointInside(closest.GetPoint());
            if (fixed_radius != 0 && aligned_plane == null)
            {
                // If no point at that distance is found, the projected point is kept.
                var temp = new_plane.AdjustAtDistance(center, end_position, fixed_radius);
                if (temp.HasValue)
                    end_position = temp.Value;
            }


            var radius_vector = end_position - center;
            double radius = radius_vector.magnitude;

            // A near-zero radius shows only a marker at the center, and clears the curve so accept
            // creates nothing.
            if (radius < EPSILON)
            {
                OverlayPointer(center, Quaternion.identity, selection.smallSpherePrefab, newEdgeMat);
                planar_curve = null;
            }
            else
            {
                CustomHintAndInputPoint(follow_ctrl, closest,
                                    "draw " + hintName, start_input_point);
                OverlayPointer(end_position, Quaternion.identity, selection.verySmallSpherePrefab, newEdgeMat);
                closest.FlashSnatchIcon(true);
                var mat = Selection.GetMaterial(Color.gray);
                OverlayEdge(closest.GetPoint(), end_position, mat);

                OverlayPointer(start_input_point.GetPosition(), Quaternion.identity,
                               selection.smallSpherePrefab, Selection.GetMaterial(Color.black));



                bool circumscribed = GetCircumscribed(follow_ctrl);
                if (!circumscribed)
                    circle_radius_vector = radius_vector;
                else
                {
                    // The drawn point becomes the middle of an edge. With nsides = 4, the radius
                    // vector is turned 45 degrees and divided by cos(45°) ≈ 0.707, so a 1 m drag
                    // gives vertices about 1.414 m out.
                    double half_angle = Math.PI / nsides;
                    double inner_tangent = Math.Cos(half_angle);
                    var side_vector = Quaterniond.AngleAxis(180.0 / nsides, new_plane.normal);
                    circle_radius_vector = (side_vector * radius_vector) / inner_tangent;
                    radius /= inner_tangent;
                }
                var rad = radius_vector;
                // With an odd count, the point opposite a vertex is an edge middle at radius ×
                // cos(π/n), and the point opposite an edge middle is a vertex at radius /
                // cos(π/n). The guide line is shortened or lengthened to match.
                if ((nsides & 0x1) == 1)
                    rad *= circumscribed ? 1/InnerTangentRadiusFraction() : InnerTangentRadiusFraction();
                OverlayEdgeForAlignment(center + radius_vector, center - rad,
                                        HALFTHICK_LINE);

                // LookRotation maps local +Z to circle_radius_vector and +Y to the plane normal.
                // The loop's v = (sin, 0, cos) therefore puts vertex 0 on circle_radius_vector and
                // steps round the plane, by 60° each for nsides = 6.
                var rot = Quaternion.LookRotation(circle_radius_vector, new_plane.normal);
                // The array is reused across drags and only reallocated when nsides has changed.
                if (planar_curve == null || planar_curve.Length != nsides + 1)
                    planar_curve = new Vector3d[nsides + 1];

                for (int i = 0; i < nsides; i++)
                {
                    const float step = (float)(2 * Math.PI);
                    float angle = step * i / nsides;
                    var v = new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle));
                    v = rot * v;
                    planar_curve[i] = center + radius * (Vector3d)v;
                }
                // Repeating the first point closes the loop, so edge i always runs from point i to
                // point i + 1.
                planar_curve[nsides] = planar_curve[0];

                int align_index;
                int alignment_type = AlignmentOfEdge(radius_vector, out align_index);
                var color_align = Selection.COLOR_FOR_ALIGNMENT[alignment_type];
                var mat2 = Selection.GetMaterial(color_align);
                for (int i = 0; i < nsides; i++)
                    OverlayEdge(planar_curve[i], planar_curve[i + 1], mat2, THICK_LINE);

                // The returned distance becomes the base that a typed operation is applied to.
                current_radius = OverlayDistanceKeypad(other_ctrl, center, end_position, fixed_radius != 0, OnNumbersRecognized);
            }
        }

        double InnerTangentRadiusFraction()
        {
            double half_angle = Math.PI / nsides;
            return Math.Cos(half_angle);
        }

        /// <summary>
        /// Builds the command from the last state left by HandleDrag.
        /// </summary>
        protected override void HandleAccept()
        {
            // Read before HandleCancel, which sets circle_plane to null.
            var expected_plane = circle_plane.normal;
            HandleCancel();
            if (planar_curve == null) return;

            // Take(nsides) drops the repeated closing point.
            OverlayConvexPolygon(planar_curve.Take(nsides).ToArray(), expected_plane, null);

            Vector3d center = start_input_point.GetPosition();
            var centiX = circle_radius_vector;
            var centiZ = expected_plane;
            // A third axis perpendicular to both the radius and the normal.
            var centiY = Vector3d.Cross(circle_radius_vector, expected_plane);

            // 39.37007874015748 is inches per meter; the squared form scales squared lengths.
            const double meter_to_fractional_inch2 = 39.37007874015748 * 39.37007874015748;
            double new_r2 = circle_radius_vector.sqrMagnitude * meter_to_fractional_inch2;
            centiX *= 39.37007874015748;
            // Z and Y are rescaled to the same length as X, so all three axes carry the radius in
            // inches.
            centiZ *= Math.Sqrt(new_r2 / centiZ.sqrMagnitude);
            centiY *= Math.Sqrt(new_r2 / centiY.sqrMagnitude);

            Matrix4x4d rot_matrix = Matrix4x4d.GetMatrixFrom3x3(centiX, centiZ, centiY);

            // In transl_matrix * rot_matrix the rotation and scale act first and the translation
            // to the center last.
            var transl_matrix = Matrix4x4d.GetTranslationMatrix(center);
            
            var list = new List<object>();
            list.Add(new KCircle()
            {
                numsegs = nsides,
                smooth = smoothed ? 1 : 0,
                delta = KApplyGeometry.Matrix16a(transl_matrix * rot_matrix),
            });
            // The circle edit runs first, and the prebuilt geometry operation follows it in the
            // same batch.
            list.Add(apply_circle_or_polygon);

            ExecuteOp.ExecuteOperations(list);
        }

        /// <summary>
        /// Serialized payload for ExecuteOperations; cmd names the edit and is the same for every
        /// instance.
        /// </summary>
        [Serializable]
        public class KCircle
        {
            public int numsegs;
            public int smooth;
            public double[] delta;

            public string cmd = "edit_circle";
        }

        protected override void InitializeTool()
        {
            // Built once per tool from operationName, then reused by every accept.
            apply_circle_or_polygon = KApplyGeometry.Prebuild(operationName, GetToolPrefab());
        }

        protected override void HandleCancel()
        {
            // Also runs at the start of HandleAccept, so it must not clear planar_curve,
            // circle_radius_vector or start_input_point.
            snap_ruler_to_planes = null;
            circle_plane = null;
            RemoveTextOnControllers();
        }

        void UpdateTextOnControllers()
        {
            // Shows the side count in large type above the word "sides".
            string t = string.Format("<size=180>{0}</size>\nsides", nsides);
            SetTextOnControllersWithWheel(t);
        }

        protected override void MoveScrollWheel(bool up)
        {
            // Each wheel step changes the count by one, clamped to 3..120, and the controller text
            // is refreshed even at a bound.
            if (up && nsides < NSIDES_MAX) ++nsides;
            if (!up && nsides > NSIDES_MIN) --nsides;
            UpdateTextOnControllers();
        }

        bool GetCircumscribed(Controller ctrl)
        {
            // The controller argument is unused; a smoothed circle is always inscribed.
            return !smoothed && setting_circumscribed;
        }

        void SwitchCircumscribed(Controller ctrl)
        {
            setting_circumscribed = !setting_circumscribed;
        }

        public override IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl)
        {
            var result = new List<PopupMenuItem>();
            // Preset side counts shown as three rows of the digits menu.
            var numbers = new int[][] { new[] { 3, 4, 5, 6, 7, 8, 9, 10 },
                                        new[] { 12, 15, 16, 18, 20, 24, 25, 27 },
                                        new[] { 30, 32, 36, 40, 45, 48, 50, 60 } };
            AddDigitsMenu(result, "number of sides", numbers, nsides, (n) =>
            {
                nsides = n;
                UpdateTextOnControllers();
            });

            result.Add(PopupMenuItem.separator);
            // Opens a distance entry seeded with the current radius, whose result goes through
            // OnNumbersRecognized.
            result.Add(DistanceMenuItem("set radius...", ctrl, current_radius, OnNumbersRecognized, active: true));
            if (!smoothed)
            {
                bool circumscribed = GetCircumscribed(ctrl);
                result.Add(new PopupMenuItem("circumscribed", PopupMenuItem.CheckedIf(circumscribed),
                                             () => SwitchCircumscribed(ctrl),
                                             hint:
                    "Inscribed: the radius you draw ends on\na vertex of the new polygon.\nCircumscribed: the radius ends on\nthe middle of an edge instead."));
            }

            return result;
        }
    }
}

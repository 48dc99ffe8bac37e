/*
 * Implements a freehand curve tool that records controller positions into a polyline and submits
 * it as a curve-adding operation. While hovering, it finds the closest selection and, depending on
 * the persisted snap mode, picks a plane normal, which it shows as a small square around the
 * hovered point. Pressing fixes that plane and starts recording from the hovered point. Each drag
 * projects the controller onto the plane, if one was fixed, and samples a new point once enough
 * time and distance have passed. Accepting appends the last projected position and runs the
 * add-curve command followed by the prebuilt apply-geometry step.
 */
using BaroqueUI;
using System.Collections.Generic;
using UnityEngine;
using VRSketch4.AffineSpace;
using Plane = VRSketch4.AffineSpace.Plane;

namespace VRSketch4
{
    public class T_FreeHand : ToolBase
    {
        /// <summary>
        /// A new point is recorded only when both this interval and recordIntervalDistance are
        /// exceeded since the last recorded point.
        /// </summary>
        public float recordIntervalTime = 0.1f;   // unit: second
        public float recordIntervalDistance = 0.005f; // unit: meter (?)
        public Material newCurveMat;
        List<Vector3d> recorded_points;
        Timed.Time prev_time;
        /// <summary>
        /// Last drag position after any plane projection; accept appends it so the curve ends where
        /// the controller stopped, even between samples.
        /// </summary>
        Vector3d snapped_position;
        /// <summary>
        /// Null means drawing is unconstrained; set on each press from the hover normal.
        /// </summary>
        Plane forced_plane;
        KApplyGeometry apply_freehand;

        /// <summary>
        /// Returns the local normal of the face whose squared inside-face distance to the
        /// controller is smallest, or zero if none. The section plane takes over, replacing closest
        /// and hint, when its squared distance is below both the face threshold and that best face
        /// distance. Its normal is then absolute rather than local.
        /// </summary>
        Vector3d FindBestFaceNormal(Vector3d ctrl_pos, ref Selection.Select closest,
                                    ref string hint)
        {
            // Compare the control position snapping on all faces it tries to snap,
            // and pick the closest.
            Vector3 pos = (Vector3)ctrl_pos;
            var normal = Vector3d.zero;
            float bestdist = float.PositiveInfinity;

            var lst = closest.GetAbstractGeometries(true);
            if (lst != null)
                foreach (var ag in lst)
                {
                    var face_ag = ag as FaceGeometry;
                    if (face_ag != null)
                    {
                        float dist = face_ag.SqrDistanceToPointFromInsideFace(pos);
                        if (dist < bestdist)
                        {
                            bestdist = dist;
                            normal = face_ag.GetLocalPlane().normal; // local
                        }
                    }
                }

            // Also try on the section plane
            Plane sectionplane;
            if (T_SectionPlane.TryGetSectionPlane(out sectionplane))
            {
                double sdist = sectionplane.SignedDistanceToPoint(ctrl_pos);
                sdist *= sdist;
                // The signed distance was squared just above so it is compared on the same squared
                // scale as the face distances.
                if (sdist < selection.DistanceFaceMin())
                {
                    if (sdist < bestdist)
                    {
                        closest = new T_SectionPlane.SelectSectionPlane();
                        closest.Adjust(ctrl_pos);

                        normal = sectionplane.normal;  // absolute
                        hint = "draw freehand on section plane";
                    }
                }
            }
            return normal;
        }

        protected override bool HandleHover(Controller ctrl)
        {
            var closest = ClosestWithFaceLowPriority(ctrl);
            AutoAdjust(ref closest, new AdjustOpt { hovering = true, follow_ctrl = ctrl });

            string extra = "draw freehand" + closest.GetText(" from ");
            FlashFlat(ctrl, closest, Selection.SELECTED_COLOR);
            closest.FlashSnatchIcon(false);

            OverlayPointer(closest.GetPoint(), GetRot(ctrl));

            /* To find the plane we're trying to snap to.  Often, but not
             * always, it is the normal to the face on which we try to
             * draw the line.
             *
             * note that the normals handled here are in local coordinates,
             * if not zero.
             */
            Vector3d _snap_plane_normal;
            // Any value other than 1 to 4, including 0 or a stray registry value, falls to default
            // and disables snapping.
            switch (SnapToPlane)
            {
                default:  /*  0 - off */
                    _snap_plane_normal = Vector3d.zero;
                    break;
                case 1:  /*  1 - face */
                    _snap_plane_normal = FindBestFaceNormal(GetPos(ctrl), ref closest, ref extra);
                    break;
                case 2: /*  2 - XY */
                    _snap_plane_normal = model.axes[4];
                    break;
                case 3: /*  3 - XZ */
                    _snap_plane_normal = model.axes[5];
                    break;
                case 4: /*  4 - YZ */
                    _snap_plane_normal = model.axes[3];
                    break;
            }
            // Runs after the switch because face mode may have replaced closest and extra with the
            // section plane selection and hint.
            CustomHintAndInputPoint(ctrl, closest, extra);

            Vector3d normal = _snap_plane_normal;
            // Squared magnitudes at or below 1e-10 count as no plane, so the indicator is skipped
            // and no plane is forced.
            if (normal.sqrMagnitude > 0.0000000001)
            {
                /* Draw an indicator showing the plane to which
                 * we will snap the freehand drawing.
                 */
                normal = normal.normalized;
                // This vector is perpendicular to the normal, since x*z - z*x = 0, but vanishes
                // when the normal lies along Y. For normal (0,1,0) it is (0,0,0), so the fallback
                // gives (1,0,0).
                var axX = new Vector3d(normal.z, 0, -normal.x);
                if (axX.sqrMagnitude < 0.0000000001)
                    axX = new Vector3d(normal.y, -normal.x, 0);   // a not good choice

                axX = axX.normalized;
                // Cross of two perpendicular unit vectors, so axY is unit length and completes the
                // square's axes.
                var axY = Vector3d.Cross(normal, axX);

                // Dividing by the model's Y scale keeps the square a fixed world size. At scale 2,
                // size is 0.03 local units, and the square spans twice that per side.
                double size = 0.06 / model.transform.lossyScale.y;   // NOTE USES SCALE Y
                axX = axX * size;
                axY = axY * size;

                var p0 = closest.GetPoint();
                Material lightmat, darkmat;
                T_Rectangle.GetEdgeMaterials(axX, axY, out lightmat, out darkmat);

                // Four edges of the square around p0, alternating the dark and light materials.
                OverlayEdge(p0 - axX - axY, p0 - axX + axY, darkmat, HALFTHICK_LINE);
                OverlayEdge(p0 - axX + axY, p0 + axX + axY, lightmat, HALFTHICK_LINE);
                OverlayEdge(p0 + axX + axY, p0 + axX - axY, darkmat, HALFTHICK_LINE);
                OverlayEdge(p0 + axX - axY, p0 - axX - axY, lightmat, HALFTHICK_LINE);
            }
            else
                normal = Vector3d.zero;

            bool doit = (PressDown(ctrl));
            if (doit)
            {
                // The plane passes through the hovered point, so the stroke stays in the plane
                // shown by the indicator.
                forced_plane = (normal == Vector3d.zero) ? null :
                    Plane.FromPointAndNormal(closest.GetPoint(), normal);
                StartFreeHand(closest);
            }
            return doit;
        }

        void StartFreeHand(Selection.Select closest)
        {
            Vector3d pos = closest.GetPoint();
            // Recording starts at the snapped hover point, not the raw controller position.
            recorded_points = new List<Vector3d> { pos };
            prev_time = Timed.time;
        }

        Selection.Select ClosestWithFaceLowPriority(Controller ctrl)
        {
            /* The FindClosest() function returns the prefered Select argument
             * in case everything is so close that the difference doesn't matter.
             * We want faces, if available, to be as close as anything else
             * (e.g. lines vertices).  We still create the possibility of
             * drawing on only lines and vertices.  It is supposed to be helpful
             * for drawing on a wireframe model -- maybe.
             */
            return FindClosest(ctrl, 64);
        }

        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
        {

            Vector3d pos = GetPos(follow_ctrl);
            if (forced_plane != null)
            {
                var oldpos = pos;
                pos = forced_plane.ProjectPointInside(pos);
                OverlayEdge(oldpos, pos, Selection.GetMaterial(Color.gray));
            }
            snapped_position = pos;

            // Both conditions must hold. With defaults, a point moved 0.01 after 0.05 s is skipped
            // until 0.1 s have passed since the previous sample.
            if (Timed.time - prev_time >= recordIntervalTime && Vector3d.Distance(recorded_points.Last(), pos) >= recordIntervalDistance)
            {
                recorded_points.Add(pos);
                prev_time = Timed.time;
            }

            // The whole recorded polyline is overlaid again on every drag call.
            for (int i = 1; i < recorded_points.Count; i++)
                OverlayEdge(recorded_points[i - 1], recorded_points[i], newCurveMat);
        }

        protected override void HandleAccept()
        {
            // A press with no recorded movement leaves a single point, so nothing is submitted.
            if (recorded_points.Count > 1)
            {
                if (snapped_position != recorded_points.Last())
                    recorded_points.Add(snapped_position);

                for (int i = 1; i < recorded_points.Count; i++)
                    OverlayEdge(recorded_points[i - 1], recorded_points[i]);

                // The curve is added first, then the prebuilt freehand apply step runs on it.
                var operations = new List<object> {
                    new KAddCurve { v_list=KApplyGeometry.Vec3a(recorded_points) },
                    apply_freehand };

                ExecuteOp.ExecuteOperations(operations, ExecuteOp.BlinkSelected.Ignore);
                recorded_points = null;
            }
        }

        /// <summary>
        /// Serializable command payload naming the add-curve edit, with points converted by
        /// KApplyGeometry.Vec3a.
        /// </summary>
        [System.Serializable]
        public class KAddCurve
        {
            public string cmd = "edit_add_curve";
            public double[] v_list;
        }

        protected override void InitializeTool()
        {
            // Built once here and reused by every accepted stroke.
            apply_freehand = KApplyGeometry.Prebuild("Freehand curve", GetToolPrefab());
        }

        /// <summary>
        /// Lazily loaded from the registry on first read, defaulting to 1 (face) when absent or
        /// unparsable. The setter writes the new value through to the registry.
        /// </summary>
        static int? _snap_to_plane;
        private static int SnapToPlane
        {
            get
            {
                if (_snap_to_plane == null)
                {
                    string v = MessageBox.ReadRegistry("unity_freehand_snap_to_plane", "1");
                    if (!int.TryParse(v, out var n)) n = 1;  // I don't like exceptions
                    _snap_to_plane = n;
                }
                return _snap_to_plane.Value;
            }
            set
            {
                _snap_to_plane = value;
                MessageBox.WriteRegistry("unity_freehand_snap_to_plane", value.ToString());
            }
        }

        /// <summary>
        /// The menu indices 0 to 4 match the cases of the snap mode switch, so selecting an entry
        /// stores its index directly.
        /// </summary>
        public override IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl)
        {
            return new[] {
                new PopupMenuItem("snap to plane", PopupMenuItem.ECheckbox.Centered),

                new PopupMenuItem(new[] { zl(0, "off"), zl(1, "face"), zl(2, "XY"),
                                          zl(3, "XZ"), zl(4, "YZ") },
                    index => SnapToPlane = index,
                             "Force drawn line to be inside a plane.\n" +
                                  "The 'face' mode also snaps to section plane,\n" +
                                  "when enabled.")
            };
        }

        /// <summary>
        /// Prefixes a check mark when num is the current snap mode, marking the active menu entry.
        /// </summary>
        internal static string zl(int num, string text)
        {
            if (num == SnapToPlane)
                text = "\u2713" + text;
            return text;
        }
    }
}

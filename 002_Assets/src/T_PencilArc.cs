/*
 * Implements an arc tool. A press while hovering fixes the arc start, the drag then places the end
 * and a bulge point, and accepting emits either a circular-arc command or a straight-edge command.
 * HandleHover calls StartPencilArc to reset the per-operation state. HandleDrag then runs every
 * frame: it recomputes the circle from the chord and the bulge, may snap the center so the arc is
 * tangent to edges or faces at its endpoints, and fills current_segments for the preview. Spoken
 * or typed numbers lock the chord length and the bulge height through the fixed_distance fields,
 * which later frames read. ContinueDragAfterAccept lets a first drag lock the length and a second
 * drag set the bulge, and HandleAccept builds the command from the last frame's state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace VRSketch4 {

public class T_PencilArc : ToolBase {

    // ---------- main fields ----------

    public Material newArcMat;
    /// <summary>
    /// Used instead of newArcMat for every preview segment in a frame where the center snapped to a
    /// tangent.
    /// </summary>
    public Material newArcTangentMat;
    public Material tangentEdgeMat;
    public Material tangentFaceMat;
    /// <summary>
    /// Drawn from the raw bulge pointer position to its projection onto the bisecting plane, when
    /// no tangent snap is active.
    /// </summary>
    public Material middleLineMat;
    public O_Pointer pencilArcStart;
    public O_Pointer pencilArcEnd;
    public O_Pointer pencilArcMiddle;
    /// <summary>
    /// Number of segments in the arc; the scroll wheel keeps it between NSIDES_MIN and NSIDES_MAX.
    /// </summary>
    public int nsides;

    const int NSIDES_MIN = 2;
    const int NSIDES_MAX = 60;

   /// <summary>
   /// Serialized arc: the center, an x axis pointing toward angle 0 (the apex), a plane normal, a
   /// radius, and a symmetric angle range split into numsegs segments. HandleAccept fills it.
   /// </summary>
   [System.Serializable]
    public class KArc {   // json format
        public double[] center;
        public double[] xaxis;
        public double[] normal;
        public double radius;
        public double start_angle;
        public double end_angle;
        public int numsegs;
        public string cmd = "edit_arc";   // for tweakview
    }

    // --- local fields used during the operation
    InputPoint initial_input_point;
    InputPoint end_input_point;
    Vector3d arc_start;
    Vector3d arc_end;
    Vector3d arc_middle;
    /// <summary>
    /// True only when a controller drove the bulge point during the latest HandleDrag. HandleAccept
    /// refuses to build anything without it, and ContinueDragAfterAccept uses its absence to detect
    /// the end of the first drag.
    /// </summary>
    bool middle_choosen;
    Vector3d arc_center;
    Selection.Select closest_start;
    Selection.Select closest_end;

    /// <summary>
    /// Half of the angle the arc spans; the preview and the command run from -angle_end to
    /// +angle_end, with 0 at the apex.
    /// </summary>
    double angle_end;   //!< in radians
    double radius;
    /// <summary>
    /// Unit vector from the bulge point toward the chord midpoint; the circle center lies on the
    /// line through the midpoint along it.
    /// </summary>
    Vector3d x_axis;

    /// <summary>
    /// Polyline of the last preview, from arc_start to arc_end, redrawn by HandleAccept.
    /// </summary>
    List<Vector3d> current_segments;

    /// <summary>
    /// Zero means unlocked; a nonzero value forces the chord length (1) or the bulge height (2) on
    /// each later frame.
    /// </summary>
    double fixed_distance_1;
    double fixed_distance_2;
    /// <summary>
    /// Distances measured in the last frame, used as the base values when numbers are recognized or
    /// typed.
    /// </summary>
    double current_distance_1;
    double current_distance_2;
    bool current_distance_2_active;

    ToolBase.IgnoreSnaps ignore_snaps;
    ArcDrawn arc_drawn;
    /// <summary>
    /// Bitmask from the previous frame: bit 1 means the start is tangent-snapped, bit 2 the end.
    /// </summary>
    int was_snapped;

    /// <summary>
    /// No, then Starting when the other trigger is pressed, then Yes once it is released; in Yes
    /// both controllers drive the arc.
    /// </summary>
    DoubleHandedMode double_handed_mode;
    enum ArcDrawn { No, Arc, StraightSegment };
    enum DoubleHandedMode { No, Starting, Yes };

    KApplyGeometry apply_arc;
    KApplyGeometry apply_arc_straight;

    // ---------- main operation ----------

    protected override bool HandleHover(BaroqueUI.Controller ctrl)
    {
        Selection.Select closest = FindClosest(ctrl);
        AutoAdjust(ref closest, new AdjustOpt { hovering = true, follow_ctrl = ctrl });
        CustomHintAndInputPoint(
            ctrl, closest, "arc" + closest.GetText(" from "));
        FlashFlat(ctrl, closest, Selection.SELECTED_COLOR);
        closest.FlashSnatchIcon(true);

        OverlayPointer(closest.GetPoint(), GetRot(ctrl), pencilArcStart);

        // The press fixes the start where the hover snapped to, and returns true to begin the
        // drag.
        if (PressDown(ctrl))
        {
            StartPencilArc(closest);
            return true;
        }
        return false;
    }

    void StartPencilArc(Selection.Select closest)
    {
        // All three points coincide, so the chord stays zero until a drag moves the end;
        // HandleAccept rejects that case.
        arc_middle = arc_end = arc_start = closest.GetPoint();
        ignore_snaps = ToolBase.IgnoreSnaps.AtPoint(arc_start);
        middle_choosen = false;
        arc_drawn = ArcDrawn.No;
        double_handed_mode = DoubleHandedMode.No;
        initial_input_point = new InputPoint(ToolBase.selection);
        initial_input_point.SetPosition(arc_start);
        end_input_point = new InputPoint(ToolBase.selection);
        closest_start = closest;
        closest_end = null;
        was_snapped = 0;
        current_segments = new List<Vector3d>();
        UpdateTextOnControllers();

        fixed_distance_1 = 0;
        fixed_distance_2 = 0;
        current_distance_1 = 0;
        current_distance_2 = 0;
        current_distance_2_active = false;

        // From here on, spoken numbers may set both locked distances at once.
        StartListening(OnNumbersRecognized);
    }

    void OnNumbersRecognized(char operation, double value1, double value2)
    {
        RecognizeNumbers.Apply(operation, current_distance_1, current_distance_2,
                               value1, value2, ref fixed_distance_1, ref fixed_distance_2);
    }
    void OnNumberTyped1(char operation, double value1)
    {
        RecognizeNumbers.Apply(operation, current_distance_1, value1, out fixed_distance_1);
    }
    void OnNumberTyped2(char operation, double value2)
    {
        RecognizeNumbers.Apply(operation, current_distance_2, value2, out fixed_distance_2);
    }

    protected override void HandleDrag(BaroqueUI.Controller follow_ctrl,
           BaroqueUI.Controller other_ctrl=null)
    {
        BaroqueUI.Controller start_ctrl = null, end_ctrl = null;

        // These flags describe only the current frame, so they are reset before being recomputed
        // below.
        arc_drawn = ArcDrawn.No;
        middle_choosen = false;
        other_ctrl_can_teleport = false;
        // Losing the second controller drops any two-handed mode.
        if (other_ctrl == null)
            double_handed_mode = DoubleHandedMode.No;

        // First phase: no length is locked, so follow_ctrl moves the end, and in two-handed mode
        // the other controller moves the bulge.
        if (fixed_distance_1 == 0)
        {
            start_ctrl = follow_ctrl;
            if (double_handed_mode != DoubleHandedMode.No)   // "yes" or "starting"
                end_ctrl = other_ctrl;
        }
        else
        {
            Debug.Assert(arc_start != arc_end);
            // Keeps the current direction and rescales the chord to the locked length, e.g. start
            // (0,0,0), end (2,0,0) and a locked 5 give end (5,0,0).
            if (Math.Abs(fixed_distance_1 - Vector3d.Distance(arc_start, arc_end)) > EPSILON) {
                Vector3d direction = arc_end - arc_start;
                // A near-zero chord has no direction to rescale along, so the operation is
                // cancelled.
                if (direction.sqrMagnitude < EPSILON * EPSILON) {
                    Cancel();   /* too small */
                    return;
                }
                arc_end = arc_start + direction * (fixed_distance_1 / direction.magnitude);
            }
            // Second phase: the length is locked, so the following controller now moves the bulge.
            double_handed_mode = DoubleHandedMode.No;
            end_ctrl = follow_ctrl;
        }

        Selection.Select closest_middle = null;
        if (start_ctrl != null)
        {
            // start_ctrl positions arc_end, with the fixed-distance origin at arc_start so that a
            // typed length measures the chord.
            closest_end = FindClosest(start_ctrl);
            AdjustOpt opt = new AdjustOpt {
                follow_ctrl = start_ctrl,
                fixed_distance_origin = arc_start,
                align_isocele = true,
                ignore_snaps = ignore_snaps,
            };
            AutoAdjust(ref closest_end, opt, initial_input_point);
            arc_end = closest_end.GetPoint();
            closest_end.FlashSnatchIcon(false);

            var rot = GetRot(start_ctrl);
            OverlayPointer(arc_end, rot, pencilArcEnd);
        }

        int snapped = 0;
        bool start_ctrl_cannot_teleport = (double_handed_mode == DoubleHandedMode.No);
        // The other controller gets the distance keypad only when it is not itself driving the
        // arc.
        BaroqueUI.Controller keypad_ctrl = start_ctrl_cannot_teleport ? other_ctrl : null;

        current_distance_2_active = false;
        if (arc_start != arc_end)
        {
            Vector3d middle = (arc_start + arc_end) * 0.5;
            // Plane through the chord midpoint, perpendicular to the chord; it holds every point
            // equidistant from both ends, so the bulge and the center are kept inside it.
            AffineSpace.Plane end_wall = AffineSpace.Plane.FromPointAndNormal(
                middle, (arc_end - arc_start).normalized);
            bool old_arrow_still_displayed = false;

            if (end_ctrl != null)
            {
                closest_middle = FindClosest(end_ctrl);
                // The bulge input point is constrained to the bisecting plane's direction before
                // snapping.
                end_input_point.SetPositionWithForcedPlaneDirection(middle, end_wall.normal);
                AdjustOpt opt = new AdjustOpt {
                    follow_ctrl = end_ctrl,
                    fixed_distance_origin = middle,
                    fixed_distance_origin_not_for_remotes = true,
                };
                AdjustToken token = AutoAdjustStart(ref closest_middle, opt, end_input_point);
                AutoAdjustDone(closest_middle, token);
                arc_middle = closest_middle.GetPoint();
                string text2 = "bulge" + closest_middle.GetText(" to ");
                CustomHintAndInputPoint(end_ctrl, closest_middle, text2, end_input_point);
                closest_middle.FlashSnatchIcon(false);
                OverlayPointer(arc_middle, GetRot(end_ctrl), pencilArcMiddle);
                middle_choosen = true;
                // Projected onto the bisecting plane, so the bulge stays equidistant from both
                // ends. If the projection moved it noticeably, or no input overlay was drawn, an
                // alignment arrow is drawn below.
                arc_middle = end_wall.ProjectPointInside(arc_middle);
                old_arrow_still_displayed = !token.ip_overlay_drawn || Vector3d.Distance2(arc_middle, closest_middle.GetPoint()) > EPSILON * EPSILON;

                /* fix the distance to middle */
                if (fixed_distance_2 != 0)
                {
                    // The bulge keeps its direction from the midpoint but gets the locked height;
                    // a bulge already within EPSILON of the chord has no direction and is left
                    // unchanged.
                    Vector3d central_dir = arc_middle - middle;
                    double len = central_dir.magnitude;
                    if (len > EPSILON)
                    {
                        central_dir *= (fixed_distance_2 / len);
                        arc_middle = middle + central_dir;
                    }
                }
            }
            else {
                // Without a bulge controller the arc stays flat, so the straight-segment branch
                // below is taken.
                arc_middle = middle;
            }

            /* hint and input for end */
            if (start_ctrl != null) {
                string text = "arc end" + closest_end.GetText(" at ");
                CustomHintAndInputPoint(start_ctrl, closest_end, text, initial_input_point);
            }

            /* overlays */
            current_segments.Clear();

            // The sagitta, i.e. the height of the bulge above the chord midpoint. Under EPSILON
            // the result is a straight edge.
            double curve_height = Vector3d.Distance(arc_middle, middle);
            if (curve_height < EPSILON)
            {
                current_segments.Add(arc_start);
                current_segments.Add(arc_end);
                OverlayEdgeForAlignment(arc_end, arc_start, THICK_LINE, false, false);
                arc_drawn = ArcDrawn.StraightSegment;
            }
            else
            {
                // closest_middle is non-null here, because a nonzero height needs a bulge
                // controller.
                x_axis = middle - arc_middle;     /* from the circle to the middle */
                Vector3d demi_chord = middle - arc_start;
                double length = demi_chord.magnitude;

                // Signed distance from the midpoint to the center, from (d+h)² = L² + d²: L=1, h=1
                // gives d=0 (a semicircle). L=1, h=3 gives d=-4/3, so the center lies on the bulge
                // side and the radius is 5/3.
                double center_offset = 0.5 * (length * length / curve_height - curve_height);

                x_axis = x_axis.normalized;
                demi_chord = demi_chord.normalized;
                // Normal of the arc plane; ApplyTangent keeps only edges lying in this plane.
                Vector3d z_axis = Vector3d.Cross(x_axis, demi_chord);

                arc_center = middle + x_axis * center_offset;
                snapped = SnapToTangents(middle, x_axis, z_axis, ref arc_center);
                if (snapped != 0) {
                    // Bits set now but not in the last frame mark a snap that just began; e.g. was
                    // 1, now 3 gives 3 & ~1 = 2, so only the end pulses.
                    if ((snapped & ~was_snapped & 1) != 0)
                        // start arrow starting to snap => pulse
                        SendHapticPulse(end_ctrl);
                    if ((snapped & ~was_snapped & 2) != 0)
                        // end arrow starting to snap => pulse
                        SendHapticPulse(start_ctrl != null ? start_ctrl : end_ctrl);
                    // The snapped center moves along the bisecting line, so only its offset is
                    // recomputed. The arc still meets both ends but no longer passes through the
                    // pointed bulge.
                    center_offset = Vector3d.Dot(x_axis, arc_center - middle);
                }
                // With L=1 and d=0 this gives π/2, so the arc spans π; a negative d gives more
                // than π/2, i.e. more than a semicircle.
                angle_end = Math.Atan2(length, center_offset);
                radius = Math.Sqrt(length * length + center_offset * center_offset);
                Vector3d current = arc_start;
                current_segments.Add(current);

                // The angle steps from -angle_end (excluded, that is arc_start) to +angle_end. At
                // ±angle_end the point is center - x·d ± dir·L, i.e. exactly the two ends, so the
                // last point equals arc_end.
                for (int i = 1; i <= nsides; i++)
                {
                    double angle = angle_end * (2 * i - nsides) / nsides;
                    Vector3d next = (arc_center
                                     - x_axis * (radius * Math.Cos(angle))
                                     + demi_chord * (radius * Math.Sin(angle)));

                    Material mat = snapped != 0 ? newArcTangentMat : newArcMat;

                    current_segments.Add(next);
                    OverlayEdge(current, next, mat, THICK_LINE, false, false);
                    current = next;
                }

                if (snapped == 0) {
                    OverlayEdge(closest_middle.GetPoint(), arc_middle, middleLineMat, 0, false, false);
                    if (old_arrow_still_displayed) {
                        OverlayEdge(middle, arc_middle,
                            Selection.GetMaterial(Selection.COLOR_FOR_ALIGNMENT[0]), 0, false, false);
                    }
                }
        	    // Shows and returns the bulge height; the locked flag tells it whether the value
        	    // was typed.
        	    current_distance_2 = OverlayDistanceKeypad(
                    keypad_ctrl, middle, arc_middle, fixed_distance_2 != 0,
                    OnNumberTyped2);
                current_distance_2_active = true;

                arc_drawn = ArcDrawn.Arc;
            }
        }

        if (double_handed_mode == DoubleHandedMode.No) {
            AddOtherInputPoints(other_ctrl, "click to vary both end+buldge");
        }

        current_distance_1 = OverlayDistanceKeypad(
            keypad_ctrl, arc_start, arc_end, fixed_distance_1 != 0, OnNumberTyped1);

        // The two-handed state machine advances at most one step per frame. In Starting,
        // other_ctrl is non-null because a missing controller resets the mode earlier in this
        // method.
        if (double_handed_mode == DoubleHandedMode.No &&
            other_ctrl != null && other_ctrl_can_teleport && PressDown(other_ctrl))
        {
            double_handed_mode = DoubleHandedMode.Starting;
        }
        else if (double_handed_mode == DoubleHandedMode.Starting)
            if (!other_ctrl.triggerPressed)
                double_handed_mode = DoubleHandedMode.Yes;

        was_snapped = snapped;
    }

    /// <summary>
    /// Returns a bitmask (1 start, 2 end) of the tangencies found. Each one narrows fixed_space
    /// from the bisecting line to a single center, and a second tangency is accepted only if it
    /// yields that same point. On any snap the center is moved into the constrained space.
    /// </summary>
    int SnapToTangents(Vector3d plane_center, Vector3d x_axis, Vector3d z_axis,
                       ref Vector3d arc_center)
    {
        AffineSpace.Line bisecting_line = new AffineSpace.Line(plane_center, x_axis);
        AffineSpace.AffineSubspace fixed_space = bisecting_line;
        int result = 0;

        if (ApplyTangent(closest_start, arc_start, bisecting_line, ref fixed_space, z_axis))
            result |= 1;
        if (ApplyTangent(closest_end, arc_end, bisecting_line, ref fixed_space, z_axis))
            result |= 2;

        if (result != 0)
            arc_center = fixed_space.ProjectPointInside(arc_center);
        return result;
    }

    /// <summary>
    /// Looks among the geometries under the endpoint's snap for the edge or face whose tangency the
    /// current center comes closest to satisfying, within the minimum vertex distance. It then
    /// turns that into a required center on the bisecting line and overlays the touched element.
    /// </summary>
    bool ApplyTangent(Selection.Select closest, Vector3d arc_start_or_end,
                      AffineSpace.Line bisecting_line,
                      ref AffineSpace.AffineSubspace fixed_space,
                      Vector3d z_axis)
    {
        if (closest.GetAbstractGeometries(other_groups_ok: true) is List<AbstractGeometry> agl)
        {
            double best_dist = ToolBase.selection.DistanceVertexMin();

            SymEdge? best_edge = null;
            double best_points_dist = best_dist;
            FaceGeometry best_face = null;
            Vector3d offset = arc_center - arc_start_or_end;

            foreach (AbstractGeometry geom in agl)
            {
                foreach (SymEdge edge in geom.EnumEdges())
                {
                    // Only edges passing through this endpoint, and lying in the arc plane, can be
                    // tangent there.
                    if (!arc_start_or_end.IsBetweenPoints(edge.v1, edge.v2, EPSILON))
                        continue;
                    Vector3d edge_direction = edge.v2 - edge.v1;
                    if (Math.Abs(Vector3d.Dot(edge_direction, z_axis)) > EPSILON)
                        continue;
                    // The distance left after projecting onto the edge's in-plane normal is the
                    // component of center-minus-endpoint along the edge; it is zero when the
                    // radius is perpendicular to the edge, i.e. at tangency.
                    Vector3d closest_point_edge = Vector3d.Project(offset,
                                                    Vector3d.Cross(edge_direction, z_axis));
                    double current_dist = Vector3d.Distance(offset, closest_point_edge);

                    if (current_dist < best_dist)
                    {
                        best_dist = current_dist;
                        best_edge = edge;
                    }
                }

                if (geom is FaceGeometry face_geom)
                {
                    AffineSpace.Plane plane = face_geom.GetLocalPlane();

                    // Likewise, the in-plane part of the radius must vanish for the arc to be
                    // tangent to the face, so the radius has to lie along the face normal.
                    Vector3d closest_points_face = Vector3d.Project(offset, plane.normal);
                    double current_points_dist = Vector3d.Distance(offset, closest_points_face);

                    if (current_points_dist < best_points_dist)
                    {
                        best_points_dist = current_points_dist;
                        best_face = face_geom;
                    }
                }
            }

            // An edge match is tried first; the face is tried only if the edge gives no consistent
            // point.
            if (best_edge.HasValue)
            {
                SymEdge edge = best_edge.Value;
                // Centers that make the radius perpendicular to the edge form the plane through
                // the endpoint normal to the edge; its intersection with the bisecting line is the
                // tangent center.
                AffineSpace.AffineSubspace line = AffineSpace.Plane.FromPointAndNormal(
                    arc_start_or_end, (edge.v2 - edge.v1).normalized);

                if (AffineSpace.AffineSubspace.TryIntersect(ref line, bisecting_line))
                    if (line is AffineSpace.SinglePoint intersection
                            && fixed_space.Contains(intersection.position))
                    {
                        fixed_space = intersection;
                        OverlayEdge(edge.v1, edge.v2, tangentEdgeMat, THICKER_LINE, false, false);
                        return true;
                    }
            }
            if (best_face != null) 
            {
                Vector3d normal = best_face.GetLocalPlane().normal.normalized;

                // Centers for face tangency lie on the face normal through the endpoint.
                AffineSpace.AffineSubspace line = new AffineSpace.Line(arc_start_or_end, normal);

                if (AffineSpace.AffineSubspace.TryIntersect(ref line, bisecting_line))
                {
                    if (line is AffineSpace.SinglePoint intersection
                        && fixed_space.Contains(intersection.position))
                    {
                        fixed_space = intersection;
                        // The face plane is local, so the group matrix is applied to the face
                        // before it is overlaid.
                        Matrix4x4d parent_matrix = best_face.group_geom.matrix;
                        FaceDefinition fdef = FaceDefinition.TemporaryTransformedFace(
                            best_face.fdef, parent_matrix);
                        OverlayFace(fdef, mat: tangentFaceMat);
                        return true;
                    }
                }
            }
        }
        return false;
    }


    protected override void HandleAccept()
    {
        RemoveTextOnControllers();

        // The arc_drawn state of the last HandleDrag frame decides what is built; no bulge or no
        // chord produces nothing.
        if (arc_start == arc_end || !middle_choosen)
            return;   /* too small */

        List<object> klist;

        switch (arc_drawn)
        {
        case ArcDrawn.Arc:
            // The negated axes give KArc an x axis from the center toward the apex, where the
            // preview loop has angle 0.
            Vector3d Zaxis = Vector3d.Cross(x_axis, arc_end - arc_start).normalized;
            klist = new List<object> {
                    new KArc {
                        center = KApplyGeometry.Vec3a(arc_center),
                        xaxis = KApplyGeometry.Vec3a(-x_axis),
                        normal = KApplyGeometry.Vec3a(-Zaxis),
                        radius = KApplyGeometry.Scale(radius),
                        start_angle = -angle_end,
                        end_angle = angle_end,
                        numsegs = nsides,
                    },
                    apply_arc
            };
            break;
        case ArcDrawn.StraightSegment:
            klist = new List<object> {
                new T_Pencil.KAddEdge {  // this class is in T_Pencil.cs
                    v1 = KApplyGeometry.Vec3a(arc_start),
                    v2 = KApplyGeometry.Vec3a(arc_end),
                },
                apply_arc_straight,
            };
            break;
        default:
            return;
        }

        // Redraws the final preview polyline before the operations run.
        for (int i = 1; i < current_segments.Count; i++)
            OverlayEdge(current_segments[i - 1], current_segments[i],
                        null, 0, false, false);

        ExecuteOp.ExecuteOperations(klist);
    }

    protected override void InitializeTool()
    {
        // Prebuilt once per tool and appended to each command list in HandleAccept.
        apply_arc = KApplyGeometry.Prebuild("Arc", GetToolPrefab());
        apply_arc_straight = KApplyGeometry.Prebuild("Arc (straight)", GetToolPrefab());
    }


    protected override bool ContinueDragAfterAccept(BaroqueUI.Controller follow_ctrl,
                                                    BaroqueUI.Controller other_ctrl=null)
    {
        // After a first drag with no bulge, the current chord length is locked and the drag
        // continues. The next drag then moves only the bulge; a chord under EPSILON ends the
        // operation instead.
        if (arc_start != arc_end && !middle_choosen && fixed_distance_1 == 0)
        {
            /* this is what occurs if the user waited a short while
             * at the end of the first drag
             */
            fixed_distance_1 = Vector3d.Distance(arc_start, arc_end);
            if (fixed_distance_1 < EPSILON)
                return false;

            UpdateTextOnControllers();
            return true;
        }
        return false;
    }

    protected override bool DragClickBothControllers()
    {
        // The base class treats clicks from both controllers as drag clicks only once two-handed
        // mode is fully on.
        return double_handed_mode == DoubleHandedMode.Yes;
    }


    // --------------------------------------------------

    void UpdateTextOnControllers()
    {
        string str = string.Format("<size=180>{0}</size>\nsegs", nsides);
        SetTextOnControllersWithWheel(str);
    }

    /// <summary>
    /// Changes by one per notch and stops at the bounds, e.g. 60 stays 60 on up.
    /// </summary>
    protected override void MoveScrollWheel(bool up)
    {
        if (up && nsides < NSIDES_MAX)
            nsides++;
        if (!up && nsides > NSIDES_MIN)
            nsides--;
        UpdateTextOnControllers();
    }

    public override IEnumerable<PopupMenuItem> ToolMenuCommands(
                                                  BaroqueUI.Controller ctrl)
    {
        var result = new List<PopupMenuItem>();
        // All menu choices fall within the range the scroll wheel allows.
        int[][] digits = {
            new int[] { 2, 3, 4, 5, 6, 7, 8, 9 },
            new int[] {10,12,15,16,18,20,24,25 },
            new int[] {27,30,32,36,40,45,48,50 },
        };
        AddDigitsMenu(result, "number of segments", digits, nsides, delegate(int n) {
            nsides = n;
            UpdateTextOnControllers();
        });

        result.Add(PopupMenuItem.separator);
        result.Add(DistanceMenuItem(
            "set length...", ctrl, current_distance_1,
            OnNumberTyped1));
        // The bulge item is active only when the last frame drew a curved arc, since no bulge
        // distance exists otherwise.
        result.Add(DistanceMenuItem(
            "set bulge...", ctrl, current_distance_2,
            OnNumberTyped2, current_distance_2_active));

        return result;
    }
}

}

/*
 * Implements a tape-measure tool with four modes, chosen from the tool's context menu: laser
 * pointer, two-point laser measure, touch measure with angles, and guide point/line placement. The
 * chosen mode is stored in the registry and restored on initialization. The tool passes ToolBase's
 * hover, drag, accept and cancel callbacks to the current IHandler. That handler is a fresh
 * instance created from the mode's type whenever the mode changes, the toolbox button is clicked
 * or the tool is cancelled, so each of those discards any measurement in progress. The guide mode
 * writes the shared explicit_guide_point, which the static helpers draw and offer to remove. The
 * utilities at the end trace the controller's laser, draw it, and snap its hit to a nearby vertex,
 * edge or face using an angular distance test.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BaroqueUI;
using VRSketch4.AffineSpace;

namespace VRSketch4 {

public class T_TapeMeasure : ToolBase {
    /// <summary>
    /// Contract for a mode: Hover returns true when a press should start a drag, Drag is then
    /// forwarded with the following controller and possibly the other one, Accept ends the drag,
    /// and AlwaysStopAfterTriggerRelease is reported as is to ToolBase.
    /// </summary>
    private interface IHandler {
        bool Hover(T_TapeMeasure tm, Controller ctrl);
        void Drag(T_TapeMeasure tm, Controller follow_ctrl, Controller other_ctrl = null);
        void Accept(T_TapeMeasure tm);
        bool AlwaysStopAfterTriggerRelease();
    }

    /// <summary>
    /// class_type must implement IHandler and have a parameterless constructor, because
    /// ReloadHandler creates it with Activator.CreateInstance and casts it; reg_name is the value
    /// saved in the registry, and ui_name and tool_menu_hint fill the menu item.
    /// </summary>
    private struct HandlerDesc {
        public Type class_type;
        public string reg_name;
        public string ui_name;
        public string tool_menu_hint;
    }

    /// <summary>
    /// The order of this array is the menu order, and the first entry is the fallback mode when the
    /// registry holds no matching name.
    /// </summary>
    private static readonly HandlerDesc[] handler_descs = new HandlerDesc[] {
        new HandlerDesc {
            class_type = typeof(PlainHandler),
            reg_name = "plain",
            ui_name = "laser pointer",
            tool_menu_hint = "Useful to point to things.\nThis mode only shows the approximate\ndistance to what you point to.",
        },
        new HandlerDesc {
            class_type = typeof(RemoteHandler),
            reg_name = "remote",
            ui_name = "distances by laser",
            tool_menu_hint = "Pick two points with a laser.\nShows the distance between them.",
        },
        new HandlerDesc {
            class_type = typeof(TouchHandler),
            reg_name = "touch",
            ui_name = "distances and angles by touch",
            tool_menu_hint = "Measure distances and angles by drawing lines\nin the same way as with the Line tool.",
        },
        new HandlerDesc {
            class_type = typeof(GuideHandler),
            reg_name = "guide",
            ui_name = "guide point/line",
            tool_menu_hint = "Place the guide point or guide line.\nIn VR Sketch you can only have\none guide point or line at a time.",
        },
    };

    private HandlerDesc current_desc = handler_descs[0];
    private IHandler handler;
    /// <summary>
    /// True from a Hover that returned true until Accept or a reload; it keeps Drag and Accept from
    /// reaching a handler that never started a drag.
    /// </summary>
    private bool handler_dragging;

    protected override void InitializeTool() {
        // The default "" matches no reg_name, so a missing or unknown registry value leaves
        // current_desc at the plain mode.
        string reg = MessageBox.ReadRegistry("unity_tape_measure", "");
        foreach (HandlerDesc d in handler_descs)
            if (d.reg_name == reg) {
                current_desc = d;
                break;
            }
        ReloadHandler();
    }

    /// <summary>
    /// Replacing the handler here drops any measurement of the old mode; the registry write makes
    /// the choice survive to the next InitializeTool.
    /// </summary>
    private void ChangeSubTool(HandlerDesc new_desc) {
        current_desc = new_desc;
        ReloadHandler();
        MessageBox.WriteRegistry("unity_tape_measure", new_desc.reg_name);
    }

    private void ReloadHandler() {
        // A new instance every time, so all per-mode fields (previous measures, pending guide
        // edits) start empty.
        handler = (IHandler)Activator.CreateInstance(current_desc.class_type);
        handler_dragging = false;
        LaserFinder.ClearCache();
    }

    public override void HandleClickToolBoxButton() {
        ReloadHandler();
    }

    protected override bool HandleHover(Controller ctrl) {
        // The handler's answer both tells ToolBase to begin dragging and is remembered so that
        // later Drag and Accept calls are only forwarded for a drag this handler actually started.
        handler_dragging = handler.Hover(this, ctrl);
        return handler_dragging;
    }

    protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null) {
        // Without a started drag the call is not forwarded and the tool cancels instead.
        if (handler_dragging)
            handler.Drag(this, follow_ctrl, other_ctrl);
        else
            Cancel();
    }

    protected override void HandleAccept() {
        if (handler_dragging) {
            // Cleared before calling the handler so a repeated accept does not reach the handler
            // twice.
            handler_dragging = false;
            handler.Accept(this);
        }
    }

    protected override void HandleCancel() {
        ReloadHandler();
    }

    /// <summary>
    /// Plain mode answers true; the remote, touch and guide modes answer false.
    /// </summary>
    protected override bool AlwaysStopAfterTriggerRelease() {
        return handler.AlwaysStopAfterTriggerRelease();
    }

    public override bool IsEditTool() {
        return false;
    }

    public override bool ShouldShowReferencial() {
        return true;
    }

    public override IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl) {
        var items = new List<PopupMenuItem>();
        foreach (HandlerDesc d in handler_descs) {
            // A local copy per iteration is what the lambda captures, so each menu item switches
            // to its own mode; the checkbox compares types rather than whole descriptors.
            HandlerDesc desc = d;
            items.Add(new PopupMenuItem(desc.ui_name,
                                        desc.class_type == current_desc.class_type ?
                                            PopupMenuItem.ECheckbox.Checked :
                                            PopupMenuItem.ECheckbox.NotChecked,
                                        () => ChangeSubTool(desc),
                                        desc.tool_menu_hint));
        }
        items.Add(PopupMenuItem.separator);
        items.Add(LockMenuItem(true));
        return items;
    }

    public static void AddGuidePointCommands(List<PopupMenuItem> items) {
        // The menu entry only appears when a guide exists; its text depends on whether the guide
        // has a forced line direction.
        if (explicit_guide_point != null) {
            string text = explicit_guide_point.HasForcedLineDirection() ? "remove guide line" : "remove guide point";
            items.Add(new PopupMenuItem(text, () => explicit_guide_point = null,
                                        "The guide point and guide line are the\nyellow sphere and dashed line placed\nwith the Tape Measure tool"));
        }
    }

    public static void AddOverlayExplicitGuidePoint() {
        // Precondition: explicit_guide_point is not null, as it is dereferenced without a check.
        var point = explicit_guide_point;
        Vector3d p = point.GetPosition();
        OverlayPointer(p, Quaternion.identity, selection.inputPointFromTapeMeasurePrefab);
        Vector3d u;
        if (point.HasForcedLineDirection(out u)) {
            // Each half of the dashed line is 10 divided by the model's vertical scale, capped at
            // 100: with scale.y 0.5 it is 20 units each way, and with scale.y 0.05 the 200 is
            // capped to 100.
            double length = Mathf.Min(10 / model.transform.localScale.y, 100);
            var material = Selection.GetThickDashedLineMaterial(FindTool<T_TapeMeasure>().guideLineColor);
            OverlayEdge(p, p - length * u, material);
            OverlayEdge(p, p + length * u, material);
        }
    }

    // ---------- PlainHandler ----------

    private class PlainHandler : IHandler {
        /// <summary>
        /// Draws the controller pointer and the laser; distance is the laser's arcHitTime and is
        /// only meaningful when the trace hit something, which the return value reports.
        /// </summary>
        protected virtual bool Render(T_TapeMeasure tm, Controller ctrl, out double distance) {
            tm.OverlayPointer(GetPos(ctrl), GetRot(ctrl));
            LaserFinder.ResultDetails laser_details;
            bool result = tm.ProjectLaser(ctrl, out laser_details);
            distance = laser_details.arcHitTime;
            return result;
        }

        bool IHandler.Hover(T_TapeMeasure tm, Controller ctrl) {
            double x;
            bool b = Render(tm, ctrl, out x);
            string text = b ? "distance: " + Distance2Text(x, true, false) : "context menu to change modes";
            CustomHint(ctrl, text);
            // A press starts a drag even when the laser misses; Drag then shows an empty text
            // until it hits.
            return PressDown(ctrl);
        }

        void IHandler.Drag(T_TapeMeasure tm, Controller follow_ctrl, Controller other_ctrl) {
            double distance;
            string s = Render(tm, follow_ctrl, out distance) ? Distance2Text(distance, false, false) : "";
            tm.SetTextOnControllersNoWheel(s);
        }

        void IHandler.Accept(T_TapeMeasure tm) {
        }

        /// <summary>
        /// Plain mode keeps no result, so the drag stops as soon as the trigger is released.
        /// </summary>
        bool IHandler.AlwaysStopAfterTriggerRelease() {
            return true;
        }
    }

    // ---------- RemoteHandler ----------

    private class RemoteHandler : IHandler {
        /// <summary>
        /// drawn_with_controller is the controller that last dragged, so the finished measure is
        /// redrawn only while that controller hovers. Both endpoints survive the drag until the
        /// next press or a reload.
        /// </summary>
        private Controller         drawn_with_controller;
        private Selection.Select   initial_closest, final_closest;

        /// <summary>
        /// Enlarges the snap icon in proportion to its distance from the controller once that
        /// distance exceeds 1, so a far target stays visible: at 3 units away it is scaled 3 times,
        /// and within 1 unit it is left unchanged.
        /// </summary>
        private void RenderClosest(Controller ctrl, Selection.Select closest) {
            if (closest != null) {
                var pointer = closest.FlashSnatchIcon(true);
                float dist = Vector3.Distance(ctrl.position, model.transform.TransformPoint((Vector3)closest.GetPoint()));
                float squash = dist / 1;     /* magic value: max distance at which it is still rendered the smallest */
                if (squash > 1)
                    pointer.transform.localScale *= squash;
            }
        }

        bool IHandler.Hover(T_TapeMeasure tm, Controller ctrl) {
            tm.OverlayPointer(GetPos(ctrl), GetRot(ctrl));
           
            if (ctrl == drawn_with_controller)
                OverlayCurrentMeasure(false);
            
            string hint;
            var closest = tm.ProjectLaserOnBorders(ctrl, out hint);
            RenderClosest(ctrl, closest);

            CustomHint(ctrl, "measure" + (closest != null ? closest.GetText(" from ") : ""));
            if (PressDown(ctrl)) {
                // Every new press clears the previous measure, even one that does not start a new
                // measure because the laser found nothing.
                RemovePreviousMeasure();
                return (closest != null) && StartMeasureAtDistance(closest);
            }
            else
                return false;
        }

        /// <summary>
        /// Records the first endpoint; the second is only set during Drag.
        /// </summary>
        private bool StartMeasureAtDistance(Selection.Select closest) {
            initial_closest = closest;
            return true;
        }

        private void OverlayCurrentMeasure(bool active) {
            // Nothing is drawn until a Drag has produced a second endpoint, or while the laser
            // misses and final_closest is null.
            if (initial_closest != null && final_closest != null) {
                Vector3d initial_pos = initial_closest.GetPoint();
                Vector3d final_pos = final_closest.GetPoint();

                var ss = Distance2Text(Vector3d.Distance(initial_pos, final_pos), true, true);
                OverlayTextHint(initial_pos, final_pos, active, ss);
                OverlayEdgeForAlignment(final_pos, initial_pos, 0, true, false);
            }
        }

        private void RemovePreviousMeasure() {
            drawn_with_controller = null;
            initial_closest = final_closest = null;
        }

        void IHandler.Drag(T_TapeMeasure tm, Controller follow_ctrl, Controller other_ctrl) {
            RenderClosest(follow_ctrl, initial_closest);
            string hint;
            // initial_closest is non-null here because Hover only starts a drag when it is.
            // Passing its point as attractor lets the second endpoint snap to the perpendicular
            // foot or to an axis-aligned position relative to the first.
            final_closest = tm.ProjectLaserOnBorders(follow_ctrl, out hint, initial_closest.GetPoint());
            RenderClosest(follow_ctrl, final_closest);
            OverlayCurrentMeasure(true);
            drawn_with_controller = follow_ctrl;
            CustomHint(follow_ctrl, hint);
        }

        void IHandler.Accept(T_TapeMeasure tm) {
        }

        /// <summary>
        /// The measure stays visible after release, and the next press replaces it.
        /// </summary>
        bool IHandler.AlwaysStopAfterTriggerRelease() {
            return false;
        }
    }

    // ---------- TouchHandler ----------

    private class TouchHandler : IHandler {
        /// <summary>
        /// The two input points are the measure's endpoints and stay alive after the drag so Hover
        /// can redraw them. newly_drawn_with_controller is set by Accept and drives the angle
        /// suppression explained below.
        /// </summary>
        private InputPoint              initial_input_point, target_input_point;
        private Controller              drawn_with_controller;
        private bool                    newly_drawn_with_controller;

        bool IHandler.Hover(T_TapeMeasure tm, Controller ctrl) {
            // AutoAdjust may move closest to a snapped position and may consider up to 4 input
            // points while hovering.
            var closest = FindClosest(ctrl, 80);

            var opt = new AdjustOpt() {
                hovering = true,
                max_inputpoints = 4,
                follow_ctrl = ctrl,
            };
            AutoAdjust(ref closest, opt);
            closest.FlashSnatchIcon(true);

            if (ctrl == drawn_with_controller)
                DrawPreviousMeasureResults(closest, ctrl.triggerPressed);

            string hint;
            if (closest is Selection.SelectVoid)
                hint = "measure from point";
            else
                hint = "measure" + closest.GetText(" from ");
            
            CustomHintAndInputPoint(ctrl, closest, hint);
            return PressDown(ctrl) && StartMeasure(closest);
        }

        private bool StartMeasure(Selection.Select closest) {
            // Both endpoints start at the press position; only target_input_point moves during the
            // drag.
            Vector3d p = closest.GetPoint();
            target_input_point = new InputPoint(selection);
            target_input_point.SetPosition(p);
            initial_input_point = new InputPoint(selection);
            initial_input_point.SetPosition(p);
            return true;
        }

        void IHandler.Drag(T_TapeMeasure tm, Controller follow_ctrl, Controller other_ctrl) {
            var closest = FindClosest(follow_ctrl, 80);
            // The other controller can contribute lockable input points, with the start point
            // passed as reference.
            tm.AddOtherInputPointsLockable(other_ctrl, ref closest, initial_input_point);

            var opt = new AdjustOpt() {
                fixed_distance_origin = initial_input_point.GetPosition(),
                follow_ctrl = follow_ctrl,
            };
            AutoAdjust(ref closest, opt, initial_input_point);

            Vector3d closest_p = closest.GetPoint();
            drawn_with_controller = follow_ctrl;
            closest.FlashSnatchIcon(true);

            Vector3d initial_pos = initial_input_point.GetPosition();
            Vector3d final_pos = closest_p;
            OverlayEdgeForAlignment(final_pos, initial_pos, 0, true, false);

            string hint;
            double dist = Vector3d.Distance(initial_pos, final_pos);
            // At 0.00001 or less the measure counts as zero length: the target is pinned exactly
            // onto the start point and no hint text is given.
            if (dist > 0.00001) {
                OverlayTextHint(final_pos, initial_pos, false,
                                Distance2Text(dist, true, true), (Vector3)final_pos);

                hint = closest.GetText("to ");
            }
            else {
                closest_p = initial_pos;
                hint = null;
            }

            target_input_point.SetPosition(closest_p);
            CustomHintAndInputPoint(follow_ctrl, closest, hint, initial_input_point);
        }

        private bool DrawPreviousMeasureResults(Selection.Select closest, bool trigger_pressed) {
            // Returns false when no measure has been made yet or its length is negligible, and
            // then draws nothing.
            if (initial_input_point == null)
                return false;

            Vector3d initial_off = initial_input_point.GetPosition();
            Vector3d final_off   = target_input_point.GetPosition();
            double dist = Vector3d.Distance(initial_off, final_off);

            if (dist < 0.00001)     /* abort if initial and final_off are too close */
                return false;

            /* newly_drawn_with_controller is true if we just ended a sequence.
             * We then skip drawing the angle for one frame even if the controller's trigger is pressed,
               because the user would often (if he places both points by stacking them) do an
               unintended press on the trigger when doing the second click, which would result in
               an angle to be displayed with a correspondance of nearly 180 degrees. */
            bool with_angle = newly_drawn_with_controller && trigger_pressed;
            // Once the trigger is released the suppression ends, so any later press shows the
            // angle.
            if (!trigger_pressed)
                newly_drawn_with_controller = false;

            OverlayEdgeForAlignment(final_off, initial_off, 0, true, false);
            OverlayTextHint(final_off, initial_off, false, Distance2Text(dist, true, true),
                            with_angle ? (Vector3)final_off : (Vector3?)null);

            if (!with_angle) {
                // The angle is taken at the measure's end point, between the measured segment and
                // the point currently hovered.
                Vector3d last_point = closest.GetPoint();
                DrawAngle(initial_off, final_off, last_point);
            }

            /* always re-add the two input points, in case they have been
               removed from the Selection by a "tooltip changing".  I don't know
               why the selection is then cleared, probably a bug in ToolBase,
               but anyway it's much cleaner to always re-add them here ---
               and that's also why we put the call to "DrawPrevious" here and
               not in the caller */
            selection.AddInputPoint(initial_input_point);
            selection.AddInputPoint(target_input_point);
            return true;
        }

        private void DrawAngle(Vector3d v1d, Vector3d v2d, Vector3d v3d) {
            // Computes the angle at v2d between v2d to v1d and v2d to v3d, and returns without
            // drawing when either arm has near-zero length.
            double dist1 = Vector3d.Distance(v1d, v2d);
            double dist2 = Vector3d.Distance(v2d, v3d);
            if (dist1 < 0.00001 || dist2 < 0.00001)
                return;

            double cosa = Vector3d.Dot(v1d - v2d, v3d - v2d) / (dist1 * dist2);
            // Angles within a few tenths of a degree of 0 or 180 produce no angle overlay, because
            // their cosine lies outside the ±0.99999 range.
            if (cosa < -0.99999 || cosa > 0.99999)
                return;

            double angle = Math.Acos(cosa) * (180 / Math.PI);
            string s;
            // Truncation decides the format: 90.000001 gives "90°", 45.5 gives "45.5°", 33.27
            // gives "~ 33.3°", and 89.999999 gives "~ 90.0°" because (int) truncates to 89.
            if (Math.Abs(angle - (int)angle) < 0.00001)
                s = string.Format("{0}°", (int)angle);
            else if (Math.Abs(10*angle - (int)(10*angle)) < 0.00001)
                s = string.Format("{0:F1}°", angle);
            else
                s = string.Format("~ {0:F1}°", angle);

            OverlayEdgeForAlignment(v2d, v3d, 0, false, false);

            // The arc radius is 0.12 world units converted by the model scale and clamped to the
            // shorter arm, so the arc never reaches past either endpoint.
            double length = 0.12 / model.transform.localScale.magnitude;
            length = Math.Min(Math.Min(length, dist1), dist2);

            /* make an arc, a little more than 2 pixels per steps */
            int steps = 2 + 2 * (int)(angle / 20);
            // The arms' cross product is the rotation axis, so each step rotates v1 about the
            // normal of the plane holding both arms.
            var general_rotation = Vector3d.Cross(v1d - v2d, v3d - v2d);
            var sub_rotation = Quaternion.AngleAxis((float)(angle / steps),
                                                    (Vector3)general_rotation);
            Vector3 v1 = (Vector3)((v1d - v2d).normalized * length);
            Vector3 v2 = (Vector3)((v3d - v2d).normalized * length);
            var lst = new List<Vector3>();
            for (int i = 0; i < steps; i++) {
                lst.Add((Vector3)v2d + v1);
                v1 = sub_rotation * v1;
            }
            // The last point is placed directly on the second arm, not by one more rotation, so
            // rounding in the repeated rotation does not move the arc's end.
            lst.Add((Vector3)v2d + v2);
            var material = Selection.GetMaterial(selection.textHintPrefab.colors[1]);
            OverlayLoop(lst, material);
            // The label sits between the two middle arc points; for 90° those are lst[4] and
            // lst[5], at 36° and 45° from the first arm.
            OverlayTextHint((Vector3d)lst[(steps/2) - 1], (Vector3d)lst[steps/2], false, s);
        }

        void IHandler.Accept(T_TapeMeasure tm) {       /* called on end of dragging */
            // Makes the next DrawPreviousMeasureResults skip the angle while the trigger is still
            // held from this drag.
            newly_drawn_with_controller = true;
        }

        bool IHandler.AlwaysStopAfterTriggerRelease() {
            return false;
        }
    }

    // ---------- GuideHandler ----------

    private class GuideHandler : IHandler {
        /// <summary>
        /// removing is true when the press landed on the existing guide and stays true only while
        /// the drag has zero length. A fixed_distance of 0 means no typed distance, and
        /// current_distance is the last displayed length, used as the base for typed operations.
        /// </summary>
        private bool                removing;
        private InputPoint          initial_input_point;
        private Vector3d            target_point;
        private double              fixed_distance, current_distance;

        bool IHandler.Hover(T_TapeMeasure tm, Controller ctrl) {
            var closest = FindClosest(ctrl, 80);

            var opt = new AdjustOpt() {
                hovering = true,
                max_inputpoints = 5,
                follow_ctrl = ctrl,
            };
            AutoAdjust(ref closest, opt);
            closest.FlashSnatchIcon(true);

            // The squared threshold 1e-10 means the hovered point must be within 1e-5 of the
            // existing guide to offer removal; Drag and Accept use the same threshold.
            bool remove = (explicit_guide_point != null) &&
                          (Vector3d.Distance2(explicit_guide_point.GetPosition(),
                                              closest.GetPoint()) < 1e-10);

            string hint = "place guide line";
            if (remove)
                hint += " (double-click to remove)";
            CustomHintAndInputPoint(ctrl, closest, hint);
            return PressDown(ctrl) && StartPlaceGuideLine(closest, remove);
        }

        private bool StartPlaceGuideLine(Selection.Select closest, bool removing) {
            target_point = closest.GetPoint();
            initial_input_point = new InputPoint(selection);
            initial_input_point.SetPosition(target_point);
            fixed_distance = 0;
            current_distance = 0;
            this.removing = removing;
            // Registers OnNumbersRecognized so that numbers entered during the drag can fix the
            // guide line's length.
            StartListening(OnNumbersRecognized);
            return true;
        }

        void OnNumbersRecognized(char operation, double value1) {
            // Combines the operation and value with the currently shown length into
            // fixed_distance, which the next Drag passes to AutoAdjust.
            RecognizeNumbers.Apply(operation, current_distance,
                                    value1, out fixed_distance);
        }

        void IHandler.Drag(T_TapeMeasure tm, Controller follow_ctrl, Controller other_ctrl) {
            var closest = FindClosest(follow_ctrl, 80);
            // The other controller can contribute lockable input points, with the start point
            // passed as reference.
            tm.AddOtherInputPointsLockable(other_ctrl, ref closest, initial_input_point);

            var opt = new AdjustOpt() {
                fixed_distance_origin = initial_input_point.GetPosition(),
                fixed_distance = fixed_distance,
                follow_ctrl = follow_ctrl,
            };
            AutoAdjust(ref closest, opt, initial_input_point);

            this.target_point = closest.GetPoint();

            Vector3d initial_pos = initial_input_point.GetPosition();
            Vector3d final_pos = target_point;

            bool drawn = (Vector3d.Distance2(initial_pos, final_pos) >= 1e-10);
            // Once the drag leaves the start point, removal is abandoned for the rest of this drag
            // even if the controller comes back.
            removing = removing && !drawn;
            OverlayPointer(target_point, Quaternion.identity, removing ? tm.removingGuidePoint : tm.movingGuidePoint);

            if (drawn) {
                OverlayEdgeForAlignment(final_pos, initial_pos, 0, true, false);
                // The keypad overlay is only shown for a non-zero line, and its returned length
                // becomes current_distance for later typed operations.
                current_distance = OverlayDistanceKeypad(other_ctrl, final_pos, initial_pos,
                                                         fixed_distance != 0,
                                                         OnNumbersRecognized,
                                                         d => Distance2Text(d, true, true));
            }
            CustomHintAndInputPoint(follow_ctrl, closest,
                                    removing ? (explicit_guide_point.HasForcedLineDirection() ?
                                                    "remove guide line" :
                                                    "remove guide point")
                                    : (drawn ? ("draw guide line" + closest.GetText(" to "))
                                             :  ("place guide point" + closest.GetText(" on "))),
                                    initial_input_point);
        }

        void IHandler.Accept(T_TapeMeasure tm) {       /* called on end of dragging */
            // Only one guide exists at a time: a removal clears it, and a new placement replaces
            // the old one.
            if (removing) {
                explicit_guide_point = null;
            }
            else {
                Vector3d initial_pos = initial_input_point.GetPosition();
                Vector3d final_pos = target_point;
                // A zero-length drag makes a guide point; otherwise the guide sits at the drag's
                // end with its line direction pointing back toward the start.
                bool just_point = (Vector3d.Distance2(initial_pos, final_pos) < 1e-10);
                var new_ip = new InputPoint(selection);
                if (just_point)
                    new_ip.SetPosition(target_point);
                else
                    new_ip.SetPositionWithForcedLineDirection(target_point, (initial_pos - final_pos).normalized);
                explicit_guide_point = new_ip;
            }
        }

        bool IHandler.AlwaysStopAfterTriggerRelease() {
            return false;
        }
    }


    // ----------------------------------------------------------------------


    public Material laserHitMat, laserMissMat, selectionFace1Mat, selectionFace2Mat;
    /// <summary>
    /// Pointer prefabs drawn at the guide's position during a guide drag, one for moving and one
    /// for removing.
    /// </summary>
    public O_Pointer movingGuidePoint, removingGuidePoint;
    public Color guideLineColor;


    // ---------- utilities ----------

    private struct CtrlInfo {
        /// <summary>
        /// Carries the controller position that aag divides by, computed once per projection.
        /// </summary>
        public Vector3d ctrl_pos;
    }

    /// <summary>
    /// Returns null with an empty hint when the laser misses. Otherwise it prefers a vertex of the
    /// hit face over an interior edge point over the face itself, and with an attractor it may move
    /// the point onto the attractor's perpendicular foot or an axis line.
    /// </summary>
    private Selection.Select ProjectLaserOnBorders(Controller ctrl, out string hint, Vector3d? attractor = null) {
        LaserFinder.ResultDetails laser_details;
        bool laser_r = ProjectLaser(ctrl, out laser_details);
        if (!laser_r) {
            hint = "";
            return null;
        }

        var ccfg = new CtrlInfo { ctrl_pos = GetPos(ctrl) };
        Line ray = new Line((Vector3d)laser_details.ray.origin, ((Vector3d)laser_details.ray.direction).normalized);
        
        /* edges */
        double edge_dist = 0.001;
        SymEdge edge_edge = default(SymEdge);
        Vector3d? edge_edge_p = null;
        /* vertices */
        double vertex_dist = 0.0013;
        Vector3d? vertex_p = null;
        foreach (SymEdge edge in laser_details.face_geom.EnumEdges()) {
            double d1 = Distance2BetweenRayAndPoint(ray, edge.v1);
            double d2 = aag(d1, edge.v1, ref ccfg);
            if (d2 < vertex_dist) {
                vertex_dist = d2;
                vertex_p = edge.v1;
            }

            Vector3d p;
            if (TryClosestEdgePointIfNotOnEnds(ray, edge, out p)) {
                double d3 = Distance2BetweenRayAndPoint(ray, p);
                double d4 = aag(d3, p, ref ccfg);
                if (d4 < edge_dist) {
                    edge_dist = d4;
                    edge_edge = edge;
                    edge_edge_p = p;
                }
            }
        }
        var sel = SceneLoader.Get<Selection>();
        // A vertex match wins even when an edge point is angularly closer.
        if (vertex_p.HasValue) {
            /* selection is a vertex */
            hint = "to vertex";
            return sel.SelectArtificialVertex(vertex_p.Value);
        }

        Selection.Select selector;
        if (edge_edge_p.HasValue) {
            /* selection is an edge */
            Vector3d point = edge_edge_p.Value;
            Vector3d p1 = edge_edge.v1;
            Vector3d p2 = edge_edge.v2;
            // The last argument is the edge parameter of the hit point: a point at the edge's
            // midpoint gives (0.5·|p2-p1|²)/|p2-p1|² = 0.5.
            selector = sel.TurnToSelection(edge_edge.v1, edge_edge.v2,
                             Vector3d.Dot(point - p1, p2 - p1) / Vector3d.Dot(p2 - p1, p2 - p1));
        }
        else {
            /* face */
            selector = sel.TurnToSelection(laser_details.face_geom,
                                       (Vector3d?)laser_details.GetHitPoint());
        }

        hint = selector.GetText("to ");

        if (attractor.HasValue) {
            /* projections return the point if it is inside the face, which itself is a subspace
               of one of the three planes of the model */
            Vector3d point = selector.GetPoint();
            var subspace = selector.GetSubspace();
            Vector3d projected = subspace.ProjectPointInside(attractor.Value);
            // 0.0017 is about 2.4° off the ray; the projected point must also lie within the
            // selected element.
            if (aag(Vector3d.Distance2(projected, point), point, ref ccfg) < 0.0017 &&
                selector.ContainsPoint(projected)) {
                hint = "closest point";
                return new Selection.SelectSubspace {
                    position = projected,
                    subspace = subspace,
                };
            }

            // Tries lines through the attractor along each of the three model axes; a match lowers
            // the threshold slightly below its own value, so on a tie the earlier axis is kept.
            double attractor_dist = 0.0017;
            var model = SceneLoader.Get<Model>();
            for (int i = 0; i < 3; i++) {
                AffineSubspace line = new Line(attractor.Value, model.axes[i].normalized);
                SinglePoint single = null;
                if (AffineSubspace.TryIntersect(ref line, subspace))
                    single = line as SinglePoint;
                if (single != null) {
                    double very_dist = aag(Vector3d.Distance2(single.position, point), point, ref ccfg);
                    if (very_dist < attractor_dist && selector.ContainsPoint(single.position)) {
                        attractor_dist = very_dist - 1e-10;
                        // Adjust moves the existing selector, so a later axis that is closer still
                        // overrides an earlier one.
                        selector.Adjust(single.position);
                        hint = "along axis";
                    }
                }
            }
        }

        return selector;
    }

    private bool ProjectLaser(Controller ctrl, out LaserFinder.ResultDetails laser_details) {
        // Draws the laser and returns true only on a hit with positive length; a hit of length
        // zero or less returns false and draws nothing.
        bool laser_r = LaserFinder.RayTraceAnywhere(ctrl, out laser_details);

        float laser_length = laser_details.arcHitTime;

        if (!laser_r) {
            // On a miss the laser is drawn 15 world units long, converted into model units.
            laser_length = model.transform.InverseTransformVector
                                    (LaserFinder.RayDirection(ctrl) * 15).magnitude;
        }

        if (laser_length > 0) {
            Material laser_material = laser_r ? laserHitMat : laserMissMat;
            // Very long hits are drawn only up to 1000 units.
            if (laser_length > 1000) laser_length = 1000;

            Ray world_ray = laser_details.ray;
            OverlayEdge((Vector3d)world_ray.origin, (Vector3d)(world_ray.origin + laser_length * world_ray.direction),
                        laser_material, 0, false, false);
            return laser_r;
        }
        return false;
    }

    private static double Distance2BetweenRayAndPoint(Line ray, Vector3d point) {
        // Squared perpendicular distance from the point to the ray's line; a NaN becomes infinity
        // so every threshold comparison rejects the point.
        Vector3d closest = ray.ProjectPointInside(point);
        double distance = Vector3d.Distance2(closest, point);
        if (double.IsNaN(distance))
            distance = double.PositiveInfinity;
        return distance;
    }

    /// <summary>
    /// Returns the edge point closest to the ray only when it lies strictly inside the edge; for an
    /// edge of length 2, an along value of 0 or 2 is rejected, leaving the ends to the vertex test.
    /// </summary>
    private static bool TryClosestEdgePointIfNotOnEnds(Line ray, SymEdge edge, out Vector3d point) {
        point = Vector3d.zero;
        Vector3d axis = edge.v2 - edge.v1;
        double norm = axis.magnitude;

        /* ignore degenerate edges, e.g. when two model vertices are at the same location */
        if (norm < EPSILON)
            return false;

        // The edge line uses a unit axis, so along is a distance from v1 and is compared with the
        // edge length norm.
        Line edgeline = new Line(edge.v1, axis / norm);

        double along = edgeline.PointAlongLineClosestTo(ray);

        /* and checks here that the closest point is not one of the end points */
        if (along > 0 && along < norm) {
            point = edge.v1 + along * edgeline.axis;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Worked example: a ray passing 0.05 from a vertex 1 unit away gives 0.0025, above the 0.0013
    /// vertex threshold; at 2 units away it gives 0.000625 and snaps, so far targets are easier to
    /// hit.
    /// </summary>
    private static double aag(double dist2, Vector3d v, ref CtrlInfo ccfg) {      /* "angle amplifying global" */
        /* Return 'dist2' divided by the squared distance between the controller and 'v'.
         * When 'dist2' is the squared distance between the ray and 'v', the result is
         * the sine squared of the angle between the ray and the direction towards 'v'.
         */
        return dist2 / Vector3d.Distance2(ccfg.ctrl_pos, v);
    }
}

}

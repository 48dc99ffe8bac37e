/*
 * Draws box outlines around the child groups of the current group, turns touchpad or joystick
 * motion into discrete left or right steps, and shows a text label with an optional scroll wheel
 * on each controller. StaticGroupFrames reads the model geometry under read access and feeds each
 * child's bounds to one of two box-edge components. SwipeDetection keeps per-controller state in
 * one static array that DeactivateOverlays can drop. TextOnController builds its controller parts
 * lazily on the first SetText and registers TrackTouchpadPosition with ToolSelectionUI. Deactivate
 * falls back to the highest usage still set, and tears everything down when none remain.
 */
using UnityEngine;
using UnityEngine.UI;
using BaroqueUI;
using Timed = BaroqueUI.Timed;

namespace VRSketch4 {
    public class StaticGroupFrames : MonoBehaviour {
        /// <summary>
        /// Returns false with default bounds when the group's definition has no external bounds.
        /// Otherwise it builds the bounds through the rotated definition matrix, padded by 0.01
        /// plus expand_extra.
        /// </summary>
        public static bool TryGetNABounds(GroupGeometry topggeom, out NotAlignedBounds nabounds, float expand_extra = 0)
        {
            var bounds = topggeom.gdef.cdef.external_cdef_bounds;
            if (bounds == null)
            {
                nabounds = new NotAlignedBounds();
                return false;
            }
            nabounds = new NotAlignedBounds(bounds.Value, topggeom.GetRotatedGDefMatrix(), 0.01f + expand_extra);
            return true;
        }

        public void UpdateGroupFrames() {
            // At least two O_InstancedBoxEdges are expected on this object: index 0 takes plain
            // groups and index 1 takes component instances.
            var boxedges = GetComponents<O_InstancedBoxEdges>();
            boxedges[0].StartAdding();
            boxedges[1].StartAdding();
            bool had_anon = false, had_tagged = false;
            var model = SceneLoader.Get<Model>();
            if (model.frameAroundGroups && model.geometry != null) {
                using (Geometry.ReadAccess ga = model.geometry.WaitReadAccess()) {
                    // Only direct children of the current group are framed, not deeper
                    // descendants.
                    var topggeom = ga.CurrentGroup();
                    if (topggeom.children != null) {
                        foreach (var ggeom in topggeom.children) {
                            NotAlignedBounds nabounds;
                            // Children whose definition has no external bounds get no frame.
                            if (TryGetNABounds(ggeom, out nabounds)) {
                                O_InstancedBoxEdges bedges;
                                if (ggeom.gdef.cdef.is_component_instance) {
                                    bedges = boxedges[1];
                                    had_tagged = true;
                                }
                                else {
                                    bedges = boxedges[0];
                                    had_anon = true;
                                }
                                ToolBase.OverlayBoxEdges(bedges, nabounds);
                            }
                        }
                    }
                }
            }
            // Each component stays enabled only if it received a box this call, so with framing
            // off both end up disabled.
            boxedges[0].enabled = had_anon;
            boxedges[1].enabled = had_tagged;
        }
    }
    
    public static class SwipeDetection {
        class RecordTouchpadPosition
        {
            /// <summary>
            /// Null until the first touched sample, and reset when the finger lifts, so a new touch
            /// re-anchors x_org.
            /// </summary>
            Vector2? prev_pos = null;
            float x_org;
            float turning_triggered;

            internal int TrackControllerTouchpad(BaroqueUI.Controller ctrl, float touchpad_size_before_activation)
            {
                int ret = 0;
                if (!ctrl.touchpadTouched)
                    prev_pos = null;
                else
                {
                    var pos = ctrl.touchpadPosition;
                    if (prev_pos != null)
                    {
                        var diff = pos - prev_pos.Value;
                        // Positive when motion is mostly vertical. For example, dy=0.05 and dx=0.1
                        // give 0.1, so the anchor drifts 0.1 toward the finger, capped at pos.x,
                        // and a vertical stroke never builds up enough horizontal distance to
                        // fire.
                        float speedx = 4 * Mathf.Abs(diff.y) - Mathf.Abs(diff.x);
                        if (speedx > 0)
                        {
                            if (x_org < pos.x)
                            {
                                x_org += speedx;
                                if (x_org > pos.x)
                                    x_org = pos.x;
                            }
                            else
                            {
                                x_org -= speedx;
                                if (x_org < pos.x)
                                    x_org = pos.x;
                            }
                        }
                        // With the default threshold of 0.5, an anchor at 0 and a finger at 0.6
                        // returns +1.
                        if (Mathf.Abs(x_org - pos.x) > touchpad_size_before_activation)
                        {
                            ret = pos.x > x_org ? 1 : -1;
                            // Clearing the shared static array drops the state of every
                            // controller, so this anchor is not reused by later calls through
                            // TrackController.
                            record_touchpad_positions = null;
                        }
                    }
                    else
                        x_org = pos.x;
                    prev_pos = pos;
                }
                return ret;
            }

            /// <summary>
            /// Reads the same axis as a joystick only while the pad is not touched. A push past
            /// 0.81 fires once and latches the direction until x falls below 0.35 in that
            /// direction: after a right push, x=0.5 keeps the latch and x=0.3 releases it.
            /// </summary>
            internal int TrackControllerJoystick(BaroqueUI.Controller ctrl)
            {
                if (ctrl.touchpadTouched)
                    return 0;
                Vector2 pos = ctrl.touchpadPosition;
                if (turning_triggered != 0)
                {
                    if (turning_triggered * pos.x < 0.35f)
                        turning_triggered = 0;
                }
                else
                {
                    if (Mathf.Abs(pos.x) > 0.81f)    // a fairly large value
                    {
                        int ret = pos.x > 0 ? 1 : -1;
                        turning_triggered = ret;
                        return ret;
                    }
                }
                return 0;
            }
        }
        static RecordTouchpadPosition[] record_touchpad_positions;

        public static int TrackController(BaroqueUI.Controller ctrl, float touchpad_size_before_activation = 0.5f)
        {
            // Both trackers run on every call so each keeps its state current, and a touchpad
            // swipe takes priority over the joystick.
            var rec = ctrl.GetAdditionalData(ref record_touchpad_positions);
            int r = rec.TrackControllerTouchpad(ctrl, touchpad_size_before_activation);
            int rj = rec.TrackControllerJoystick(ctrl);
            return r == 0 ? rj : r;
        }

        public static void DeactivateOverlays() {
            record_touchpad_positions = null;
        }
    }


    public class TextOnController : MonoBehaviour {
        public GameObject extraControllerPart;

        /// <summary>
        /// Per-controller part, shown only while the controller is tracked and the active usage has
        /// text.
        /// </summary>
        class ExtraInstance
        {
            internal GameObject go;
            internal bool with_text;

            internal void UpdateActive(BaroqueUI.Controller ctrl)
            {
                if (go != null)
                    go.SetActive(ctrl.isTrackingWithSomeConfidence && with_text);
            }
        }
        ExtraInstance[] instances;
        /// <summary>
        /// Set to 95% of the delay, so the Invoke at the full delay normally finds it reached.
        /// </summary>
        Timed.Time temporary_end;

        /// <summary>
        /// Mirrors whether the active usage has a moved callback.
        /// </summary>
        public static bool scroll_wheels_active {
            get;
            private set;
        }

        /// <summary>
        /// Order is priority: the highest set value becomes active_usage, and _Count sizes
        /// wheel_usages.
        /// </summary>
        public enum Usage {
            Tool,
            ToolOverride,
            Scale,
            Temporary,
            _Count,
        };

        /// <summary>
        /// scroll_y is passed by ref so the handler can consume or adjust it. from_joystick is the
        /// pad y when untouched and 0 while touched.
        /// </summary>
        public delegate void ScrollWheelMoved(BaroqueUI.Controller controller, ref float scroll_y, float from_joystick);

        /// <summary>
        /// Kept hidden until the first SetText calls _Activate.
        /// </summary>
        private void Start() {
            gameObject.SetActive(false);
        }
        private void _Activate() {
            instances = new ExtraInstance[0];

            //which hand
            foreach (var ctrl in Baroque.GetControllers())
            {
                GameObject go = null;
                // No-op default, so models not listed keep the placement Instantiate gives under
                // the controller.
                System.Action adjust_go_location = () => { };
                switch (ctrl.controllerModel)
                {
                    case Controller.Model.OculusTouch:
                    case Controller.Model.Other:
                        adjust_go_location = () => {
                            // The lambdas read go, so they must run only after Instantiate assigns
                            // it at the next step. Index 0 is mirrored to the negative side here,
                            // while the Pico branch mirrors index 1.
                            float side = ctrl.index == 0 ? -1 : 1;
                            Vector3 pos = new Vector3(side * 0.0439f, 0.0084f, -0.02f);
                            go.transform.localPosition = pos;
                        };
                        break;
                    case Controller.Model.PicoNeo3:
                        adjust_go_location = () => {
                            float side = ctrl.index == 1 ? -1 : 1;
                            go.transform.localPosition = new Vector3(side * 0.0312f, 0.0257f, 0.0144f);
                            go.transform.localRotation = Quaternion.Euler(-93.258f, side * 4.33f, -90f);
                        };
                        break;
                }
                go = Instantiate(extraControllerPart, ctrl.transform, false);
                adjust_go_location();

                // Stores the part in this controller's slot of instances.
                ctrl.GetAdditionalData(ref instances).go = go;
            }

            gameObject.SetActive(true);
            
            var tsUI = SceneLoader.Get<ToolSelectionUI>();
            // From here on TrackTouchpadPosition is called through ToolSelectionUI's update event.
            tsUI.SetUpdateEvent(ToolSelectionUI.UpdateEventNum.TEXTONCTRL, TrackTouchpadPosition);
        }
        private void _Deactivate() {
            foreach (var extra_instance in instances)
                if (extra_instance.go != null)
                    extra_instance.go.DestroyGameObject();
            instances = null;
            // Unity's bool check skips SetActive when this component has already been destroyed.
            if (this)
                gameObject.SetActive(false);
            // Turns the scroll wheel off on every controller and unregisters the update event,
            // undoing _Activate.
            foreach (var ctrl in Baroque.GetControllers())
                ctrl.SetScrollWheel(false);
            scroll_wheels_active = false;

            var tsUI = SceneLoader.Get<ToolSelectionUI>();
            tsUI.SetUpdateEvent(ToolSelectionUI.UpdateEventNum.TEXTONCTRL, null);
        }

        struct WheelUsage {
            internal bool active;
            internal string text;
            internal ScrollWheelMoved moved;
        }
        /// <summary>
        /// Indexed by Usage. An entry stays set until Deactivate clears it, even when a higher
        /// usage hides it.
        /// </summary>
        WheelUsage[] wheel_usages = new WheelUsage[(int)Usage._Count];
        int active_usage = -1;

        class WheelPositionY {
            internal float? prev_touchpad_y;
            internal float scroll_y;
        }
        /// <summary>
        /// Per-controller accumulators, dropped whenever active_usage changes so scrolling starts
        /// fresh for the new usage.
        /// </summary>
        WheelPositionY[] wheel_position_y;

        /// <summary>
        /// Returns true only when the active usage has a handler and it was called.
        /// </summary>
        bool SendMovedEvent(BaroqueUI.Controller controller, WheelPositionY wp) {
            if (active_usage >= 0 && wheel_usages[active_usage].moved != null) {
                float from_joystick = controller.touchpadTouched ? 0 : controller.touchpadPosition.y;
                wheel_usages[active_usage].moved(controller, ref wp.scroll_y, from_joystick);
                return true;
            }
            return false;
        }

        private void TrackTouchpadPosition(BaroqueUI.Controller[] active_controllers) {
            foreach (var ctrl in Baroque.GetControllers()) {
                var extra_instance = ctrl.GetAdditionalData(ref instances);
                extra_instance.UpdateActive(ctrl);
                WheelPositionY wp = ctrl.GetAdditionalData(ref wheel_position_y);
                bool scroll_y0 = true;

                // scroll wheel: track position when touching the touchpad
                if (ctrl.isReady && ctrl.touchpadTouched && !ctrl.touchpadPressed) {
                    // Both axes are summed, so a move from (0,0) to (0.1,0.05) adds 0.15 to
                    // scroll_y.
                    float y = ctrl.touchpadPosition.y + ctrl.touchpadPosition.x;
                    float? prev_y = wp.prev_touchpad_y;
                    wp.prev_touchpad_y = y;
                    // The first touched sample only records a baseline.
                    if (prev_y.HasValue) {
                        wp.scroll_y += y - prev_y.Value;
                        if (SendMovedEvent(ctrl, wp))
                            scroll_y0 = false;
                    }
                }
                else {
                    wp.prev_touchpad_y = null;
                }

                // scroll wheel: joystick position when the touchpad is not touched
                var joy_pos = ctrl.touchpadPosition;
                // Dead zone: a length under 0.001 counts as centred.
                if (!ctrl.isReady || ctrl.touchpadTouched || joy_pos.sqrMagnitude < 0.000001f) {
                }
                else {
                    // At full deflection on one axis this adds 2.4 per second, so y=1 held for 0.5
                    // s adds 1.2.
                    wp.scroll_y += (joy_pos.y + joy_pos.x) * Time.deltaTime * 2.4f;
                    if (SendMovedEvent(ctrl, wp))
                        scroll_y0 = false;
                }

                // reset ScrollY if it was not touched
                if (scroll_y0)
                    wp.scroll_y = 0;
            }
        }

        public void SetText(Usage usage, string rich_text, ScrollWheelMoved moved = null, float temporary_delay = 5) {
            if (instances == null)
                _Activate();

            // A higher usage takes over immediately. A lower one only stores its text until the
            // higher ones are deactivated.
            if ((int)usage > active_usage) {
                active_usage = (int)usage;
                wheel_position_y = null;
            }
            wheel_usages[(int)usage].active = true;
            wheel_usages[(int)usage].text = rich_text;
            wheel_usages[(int)usage].moved = moved;
            if ((int)usage == active_usage) {
                if (rich_text != null)
                {
                    var god_text = GetComponentInChildren<Text>();
                    // The prefix tags are 7 and 8 characters long, so Substring strips them
                    // exactly.
                    if (rich_text.StartsWith("<left!>"))
                    {
                        god_text.text = rich_text.Substring(7);
                        god_text.alignment = TextAnchor.MiddleLeft;
                    }
                    else if (rich_text.StartsWith("<right!>"))
                    {
                        god_text.text = rich_text.Substring(8);
                        god_text.alignment = TextAnchor.MiddleRight;
                    }
                    else
                    {
                        god_text.text = rich_text;
                        god_text.alignment = TextAnchor.MiddleCenter;
                    }
                    GetComponent<BaroqueUI.Dialog>().ScheduleRendering();
                }
                // Shows or hides each controller's part depending on whether the active usage has
                // text.
                foreach (var ctrl in Baroque.GetControllers()) {
                    var extra_instance = ctrl.GetAdditionalData(ref instances);
                    extra_instance.with_text = rich_text != null;
                    extra_instance.UpdateActive(ctrl);
                }
                foreach (var ctrl in Baroque.GetControllers())
                    ctrl.SetScrollWheel(moved != null);
                scroll_wheels_active = moved != null;
            }
            if (usage == Usage.Temporary) {
                // Calling again pushes temporary_end later, so an earlier pending TemporaryEnd
                // finds it not reached and reschedules.
                temporary_end = Timed.time + 0.95f * temporary_delay;
                Invoke("TemporaryEnd", temporary_delay);
            }
            else if (active_usage == (int)Usage.Temporary)
                Deactivate(Usage.Temporary);
        }
        private void TemporaryEnd() {
            if (Timed.time >= temporary_end)
                Deactivate(Usage.Temporary);
            else {
                // Waits one second past the recorded end, leaving a margin before the next check.
                Invoke("TemporaryEnd", temporary_end - Timed.time + 1);
            }
        }

        public void Deactivate(Usage usage) {
            // Nothing to do before the first SetText.
            if (instances == null)
                return;

            wheel_usages[(int)usage].active = false;
            wheel_usages[(int)usage].text = null;
            wheel_usages[(int)usage].moved = null;

            // Walks down to the highest usage still set, clearing the scroll accumulators at each
            // step.
            while (active_usage >= 0 && !wheel_usages[active_usage].active) {
                active_usage--;
                wheel_position_y = null;
            }
            if (active_usage < 0)
                _Deactivate();
            else
                SetText((Usage)active_usage, wheel_usages[active_usage].text, wheel_usages[active_usage].moved);
        }

        /// <summary>
        /// Checks every stored usage, not just the active one.
        /// </summary>
        public bool ScrollWheelEnabled() {
            foreach (var wu in wheel_usages)
                if (wu.moved != null)
                    return true;
            return false;
        }
    }
}

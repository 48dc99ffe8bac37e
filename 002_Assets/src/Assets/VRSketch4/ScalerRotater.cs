/*
 * Turns the controllers' grip buttons into moving, scaling and rotating the Model transform.
 * DoTracking is registered with ToolSelectionUI in Start and runs on each update: it starts grips
 * through GripDown, ends them through GripUp, and calls GripDrag while a grip is held. GripDrag
 * reads the controller positions and writes the model's scale, rotation about the vertical and
 * position. With one grip the model follows the controller and Sr_scrollWheelMove, handed to
 * TextOnController as a scroll callback, chooses the scale; with two grips the distance between
 * the controllers sets the scale and their horizontal direction sets the heading. GripDown
 * captures grip_globalcenter, grip_scale and grip_rotation, every later GripDrag reads them, and
 * GripUp re-runs GripDown on the remaining controller so they stay consistent.
 */
using UnityEngine;
using BaroqueUI;
using VRSketch4.Dialog;

namespace VRSketch4 {
    public class ScalerRotater : MonoBehaviour {
        public O_TextHint textHintPrefab;
        public Transform crossPrefab;
        /// <summary>
        /// Two-hand mode set in GripDown; Ambiguous is settled into Scaling or Rotating at the end
        /// of GripDrag once the controllers have moved far enough, while Unrestricted applies scale
        /// and rotation together.
        /// </summary>
        enum Mode {
            SingleHand,         // move around the big 3D object Model
            Ambiguous,
            Scaling,            // moving apart implies scaling
            Rotating,           // moving apart implies rotation
            Unrestricted,       // no ambiguity
        };
        /// <summary>
        /// grip_first is null when nothing is gripped; grip_second is set only while grip_first is
        /// set, and releasing grip_first promotes grip_second.
        /// </summary>
        Controller grip_first, grip_second;
        Quaternion? grip_rotation;        // rotation between the model and the mid-point of two controllers
        Vector3 grip_globalcenter;      // mid-point of two controllers
        float grip_scale;               // scale betw. controllers' distance and the model's scale
        bool prev_clamp;                // True if the scale has been clamped, with the controllers saying so
        /// <summary>
        /// Scale chosen by Sr_scrollWheelMove, then applied and cleared by the next single-hand
        /// GripDrag.
        /// </summary>
        float? wheel_set_scale;
        /// <summary>
        /// Height the model is held at while Rotating or while blocked_y lies in the future;
        /// GripDown re-reads it, and GripUp sets it to infinity after a scaling gesture so the next
        /// two-hand grip re-reads it.
        /// </summary>
        float original_model_y;
        float original_model_scale;
        Timed.Time blocked_y;         // in rotation mode, the original_model_y is not updated
        /// <summary>
        /// Model-space axis closest to world up, from CurrentModelVectorUp; each two-hand GripDrag
        /// refreshes it and GripUp compares it to detect a change.
        /// </summary>
        Vector3 model_vector_up;
        Mode mode;
        /// <summary>
        /// Controller positions when the second grip began; GripDrag measures movement from them to
        /// settle the Ambiguous mode.
        /// </summary>
        Vector3 ambiguous_org_first_pos, ambiguous_org_second_pos;

        void Start() {
            ToolSelectionUI tool_selection_ui = SceneLoader.Get<ToolSelectionUI>();
            tool_selection_ui.SetUpdateEvent(ToolSelectionUI.UpdateEventNum.SCALERROTATER,
                                             new ControllersUpdateEvent(DoTracking));
        }

        void DoTracking(Controller[] controllers)
        {
            // A controller that already holds a grip is skipped; otherwise a local tool on the
            // controller gets first refusal, and the grip reaches GripDown only if
            // LocalToolGripDown returns false.
            foreach (var c in controllers)
                if (GripPressed(c) && c != grip_first && c != grip_second)
                {
                    var tool = LocalTool.FromController(c);
                    if (tool != null && tool.FetchLocalToolBase(c).LocalToolGripDown(c))
                        continue;
                    GripDown(c);
                }

            // The second grip is released first so that when both buttons go up in one frame,
            // GripUp(grip_second) turns grip_first into a single-hand grip and GripUp(grip_first)
            // then clears it; the reverse order would leave a released controller as grip_first
            // until the next frame.
            if (grip_second != null && !GripPressed(grip_second)) GripUp(grip_second);
            if (grip_first != null && !GripPressed(grip_first))   GripUp(grip_first);

            // Without any grip, the joystick drives continuous movement instead.
            if (grip_first != null) GripDrag();
            else T_Teleport.DoJoystickTrackingForContinuousMovement(controllers);
        }

        /// <summary>
        /// Deactivating this GameObject or clearing the GrabSketch permission makes every grip read
        /// as released, so DoTracking ends any grip in progress.
        /// </summary>
        bool GripPressed(Controller ctrl)
        {
            return ctrl.gripPressed
                && ctrl.isReady
                && gameObject.activeSelf
                && SceneLoader.Get<Model>().allowed_actions[(int)Model.Actions.GrabSketch];
        }

        /// <summary>
        /// True when world up, seen in model space, is more vertical than horizontal, whatever its
        /// sign, because CurrentModelVectorUp then returns Vector3.up; otherwise its y is 0.
        /// </summary>
        public static bool ModelIsStraightUp()
        {
            return CurrentModelVectorUp().y > 0;
        }

        public static bool CurrentlyGripping()
        {
            return SceneLoader.Get<ScalerRotater>().grip_first != null;
        }

        /// <summary>
        /// Expresses world up in the model's local frame and returns local up when that vector is
        /// mostly vertical, else its horizontal part normalized; a model lying on its side
        /// therefore reports a horizontal local axis.
        /// </summary>
        static Vector3 CurrentModelVectorUp()
        {
            var trmodel = SceneLoader.Get<Model>().transform;
            Vector3 v = trmodel.InverseTransformVector(Vector3.up);
            if (VectorIsMoreVerticalThanHorizontal(v))
                return Vector3.up;
            v.y = 0;
            return v.normalized;
        }

        static bool VectorIsMoreVerticalThanHorizontal(Vector3 v, float factor=1.0f)
        {
            // Compares squared components to avoid square roots; with factor 1 the vector must be
            // more than 45° from the horizontal.
            return (v.y * v.y > (v.x * v.x + v.z * v.z) * factor);
        }

        void GripDown(Controller controller)
        {
            Vector3 new_gg;
            var model = SceneLoader.Get<Model>();
            var trmodel = model.transform;
            // Without geometry the grip is not taken, so DoTracking retries on the next frame
            // while the button stays down.
            if (model.geometry == null)
                return;

            // This branch is also taken when GripUp calls GripDown with grip_first to restart as a
            // single-hand grip.
            if (controller == grip_first || grip_first == null)
            {
                grip_first = controller;
                grip_second = null;
                new_gg = controller.position;
                original_model_y = trmodel.position.y;
                mode = Mode.SingleHand;
            }
            else
            {
                // The stored height is kept unless the model has moved more than 0.041 vertically
                // since it was recorded; an infinite value left by GripUp after scaling is always
                // replaced here.
                if (Mathf.Abs(trmodel.position.y - original_model_y) > 0.041f)    /* warehouse delta */
                    original_model_y = trmodel.position.y;
                original_model_scale = trmodel.localScale.y;

                grip_second = controller;
                new_gg = (grip_first.position + grip_second.position) * 0.5f;
                model_vector_up = CurrentModelVectorUp();

                var line = grip_second.position - grip_first.position;

                // A line steeper than about 57.7° from the horizontal (y² > 2.5·(x²+z²)) is
                // treated as scaling; otherwise the settings option decides between starting
                // Ambiguous and applying scale and rotation together.
                if (VectorIsMoreVerticalThanHorizontal(line, 2.5f))
                    mode = Mode.Scaling;
                else
                {
                    mode = SettingsOptions.GetRestrictScaleOrRotateOption() ? Mode.Ambiguous : Mode.Unrestricted;
                    ambiguous_org_first_pos = grip_first.position;
                    ambiguous_org_second_pos = grip_second.position;
                }

                // Cleared so that the first two-hand GripDrag captures the offset between the
                // model's rotation and the controllers' heading instead of turning the model.
                grip_rotation = null;
                // Keeps scale proportional to the controllers' distance: scale 2 at distance 0.5
                // gives 4, so spreading the controllers to 0.75 yields scale 3.
                grip_scale = trmodel.localScale.y / line.magnitude;
            }
            grip_globalcenter = new_gg;
            // Starting as clamped means that reaching a snapped value at once gives no haptic
            // pulse; a pulse needs a frame without a snap first.
            prev_clamp = true;
            wheel_set_scale = null;
            // Reset here; GripUp sets it afterwards when a rotation ends.
            blocked_y = Timed.Time.Zero;
        }

        /// <summary>
        /// Runs on each update while a grip is held. It records where the previous grip center lies
        /// in model space, changes the scale and rotation, then translates the model so that the
        /// same model point comes back under the new center; with one grip this drags the model,
        /// and with two it makes scaling and rotating pivot on the controllers' midpoint.
        /// </summary>
        void GripDrag()
        {
            var model = SceneLoader.Get<Model>();
            var trmodel = model.transform;

            // Must be taken before the scale or rotation change below, because the final
            // translation compares it with where that point ends up.
            var org_gg_local = trmodel.InverseTransformPoint(grip_globalcenter);

            Vector3 new_gg;
            float new_scale, snap;
            bool rotation_has_changed = false;
            string text = null;

            if (grip_second == null)
            {
                new_gg = grip_first.position;
                // A non-finite tracking position leaves the model untouched for this frame.
                if (!CheckFinite.IsFinite(new_gg)) return;

                if (wheel_set_scale != null)
                {
                    new_scale = (float)wheel_set_scale;
                    trmodel.localScale = Vector3.one * new_scale;
                }
                else
                {
                    new_scale = trmodel.localScale.y;
                }
                // Here the snap only labels the scale, with a tight relative tolerance: 2.005
                // shows as exactly 2 : 1, while 2.2 shows as an approximate value.
                snap = DoSnap(new_scale, 0.0051f);   /* warehouse delta */
            }

            else
            {
                new_gg = (grip_first.position + grip_second.position) * 0.5f;
                var new_line = grip_second.position - grip_first.position;
                if (!CheckFinite.IsFinite(new_gg) || !CheckFinite.IsFinite(new_line)) return;

                // Refreshed before this frame's rotation is applied, so GripUp compares against
                // the axis as of the start of the last drag.
                model_vector_up = CurrentModelVectorUp();

                Quaternion new_rotation;

                // Outside Rotating, Ambiguous included, the scale follows the controllers'
                // distance and snaps to 1, 2 or 5 times a power of ten within 7% (see DoSnap).
                if (mode != Mode.Rotating)
                {
                    var new_dist = new_line.magnitude;
                    new_line /= new_dist;
                    new_scale = new_dist * grip_scale;
                    snap = DoSnap(new_scale, 0.07f);
                    if (snap != 0)
                    {
                        new_scale = snap;

                        // Both controllers pulse only on entering a snapped value, not on every
                        // frame spent in it.
                        if (!prev_clamp)
                        {
                            prev_clamp = true;
                            grip_first.HapticPulse(500);
                            grip_second.HapticPulse(500);
                        }
                    }
                    else
                        prev_clamp = false;
                }
                else
                {
                    // Rotating holds the scale captured at GripDown, undoing any scaling done
                    // while the mode was Ambiguous.
                    new_scale = original_model_scale;
                    snap = 0;
                    prev_clamp = false;
                }

                // Only the horizontal part of the line counts, so the model turns about the
                // vertical axis.
                new_rotation = Quaternion.LookRotation(new Vector3(new_line.x, 0, new_line.z));

                // Scaling never rotates; the other modes capture grip_rotation on their first
                // frame and afterwards keep the model at that same offset from the line's heading.
                if (mode != Mode.Scaling)
                    if (grip_rotation == null)
                    {
                        grip_rotation = (Quaternion.Inverse(new_rotation) * trmodel.rotation);
                    }
                    else
                    {
                        trmodel.rotation = new_rotation * (Quaternion)grip_rotation;
                        rotation_has_changed = true;
                    }

                trmodel.localScale = Vector3.one * new_scale;

                // The cross marks the pivot while rotation is possible; it follows the model's
                // rotation if the model stands up, and otherwise the controllers' heading.
                EnableCross(mode == Mode.Rotating || mode == Mode.Ambiguous);
                if (cross != null)
                    cross.SetPositionAndRotation(new_gg, ModelIsStraightUp() ? trmodel.rotation : new_rotation);
            }
            // A wheel scale is used once, and Sr_scrollWheelMove must set it again.
            wheel_set_scale = null;
            // Label examples: a snap of 20 shows 20 : 1, a snap of 0.05 shows 1 : 20, and an
            // unsnapped 0.4 shows about 1 : 2.5.
            switch (mode)
            {
                case Mode.Ambiguous:
                    text = "<size=150>⇆</size>";
                    break;
                case Mode.Rotating:
                    text = "";
                    break;
                default:
                    if (snap != 0)
                    {
                        if (snap == 1)
                            text = "<size=90>scale</size>\n1 : 1";
                        else if (snap > 1)
                            text = string.Format("<size=90>scale</size>\n{0:F0}<size=90> : 1</size>", snap);
                        else
                            text = string.Format("<size=90>scale</size>\n<size=90>1 : </size>{0:F0}", 1 / snap);
                    }
                    else
                    {
                        if (new_scale > 1)
                            text = string.Format("<size=90>scale ~</size>\n<size=90>{0:F1} : 1</size>", new_scale);
                        else
                            text = string.Format("<size=90>scale ~</size>\n<size=90>1 : {0:F1}</size>", 1 / new_scale);
                    }
                    break;
            }

            // With one grip the label sits on the controller and its scroll input feeds
            // Sr_scrollWheelMove; with two grips it is drawn on a line between the controllers.
            if (grip_second == null)
            {
                SceneLoader.Get<TextOnController>().SetText(
                    TextOnController.Usage.Scale, text,
                    Sr_scrollWheelMove, 5);
                HideVisualFeedback();
            }
            else
            {
                SceneLoader.Get<TextOnController>().Deactivate(TextOnController.Usage.Scale);
                ShowVisualFeedback(grip_first.position, grip_second.position, text);
            }

            var new_gg_local = trmodel.TransformPoint(org_gg_local);
            Vector3 new_position = trmodel.position;
            // Shifts the model by the gap between the new center and the place the old center's
            // model point moved to, which pins that point under the hands.
            new_position += new_gg - new_gg_local;

            // Height lock: during rotation, and for a short time after it ends, vertical hand
            // motion does not move the model.
            if (mode == Mode.Rotating || blocked_y > Timed.time)
                new_position.y = original_model_y;

            trmodel.position = new_position;

            grip_globalcenter = new_gg;
            ToolBase.ChangedTopLevelScalePositionRotation();

            // A rotation refreshes the shadow information; otherwise the sketch is asked to
            // recompute incrementally.
            if (rotation_has_changed)
                model.SetShadowInfo();
            else
                SceneLoader.Get<VSM_VRSketch>().RecomputeIncrementalIfFar();

            if (mode == Mode.Ambiguous)
            {
                var delta_first = grip_first.position - ambiguous_org_first_pos;
                var delta_second = grip_second.position - ambiguous_org_second_pos;
                // The decision waits until the two controllers have moved more than 0.06 in total
                // from where the second grip began.
                if (delta_first.magnitude + delta_second.magnitude > 0.06f)
                {
                    // Once the controllers have moved enough, decide between Scaling and Rotating.
                    // Project the movement of each controller on the original line between them,
                    // giving d1 and d2; the mode is Scaling if abs(d1-d2) is greater than a fixed
                    // threshold.  In other words, determine the same thing between
                    // the following segments:
                    //     A1------------A2
                    //     B1------------B2
                    // If A1, A2, B1, B2 were all on the same line, B2-A2 would be smaller than B1-A1
                    // iff we're contracting the space, and B2-A2 would be larger than B1-A1 iff we're
                    // expanding the space.  Here, this is the same, except A1, A2, B1, B2 are not on
                    // the same line, merely they "flow" in a similar direction.
                    var dir = (ambiguous_org_second_pos - ambiguous_org_first_pos).normalized;
                    // Example: with the original line along x, hands pulling apart by 0.04 each
                    // project to −0.04 and +0.04, and the difference of 0.08 exceeds 0.0468, so
                    // the mode becomes Scaling; both hands moving 0.04 sideways project to 0 and
                    // 0, so it becomes Rotating.
                    var delta = Mathf.Abs(Vector3.Dot(dir, delta_first) - Vector3.Dot(dir, delta_second));
                    if (delta > 0.0468f)   /* warehouse delta */
                        mode = Mode.Scaling;
                    else
                        mode = Mode.Rotating;
                }
            }
        }

        /// <summary>
        /// Toggles the tilt: a standing model is given the ±x or ±z axis closest to the head's
        /// forward direction as the axis that ApplyTilting brings to world up, and a tilted one
        /// gets local up back, pivoting at the controller position.
        /// </summary>
        public static void TiltOrUntiltModel(Controller ctrl)
        {
            Vector3 new_up;
            if (ModelIsStraightUp())
            {
                // if the model is currently going up: then tilting it means
                // rotating it to the axis of the head
                var head_forward = Baroque.GetHeadTransform().forward;
                if (Mathf.Abs(head_forward.x) > Mathf.Abs(head_forward.z))
                    new_up = new Vector3(Mathf.Sign(head_forward.x), 0, 0);
                else
                    new_up = new Vector3(0, 0, Mathf.Sign(head_forward.z));
                new_up.Normalize();
            }
            else
            {
                // if the model is tilted: then untilting it means restoring it to up
                new_up = Vector3.up;
            }
            SceneLoader.Get<ScalerRotater>().ApplyTilting(new_up, ctrl.position);
        }

        /// <summary>
        /// Returns 0 when no snap applies. Otherwise it returns 1, 2 or 5 times a power of ten, or
        /// the reciprocal of such a value, when the target lies within a relative tolerance of
        /// snap_dist of it, or the limit 0.00001 or 10000 for targets beyond them.
        /// </summary>
        float DoSnap(float target, float snap_dist)
        {
            float result = 0f;
            if (target <= 0.00001f)            /* warehouse delta */
            {
                result = 0.00001f;          /* warehouse delta */
            }
            else if (target >= 10000f)
            {
                result = 10000f;
            }
            else
            {
                // Scales below 1 are snapped through their reciprocal, so 1 : 20 snaps like 20 :
                // 1.
                bool inverted = (target < 1);
                if (inverted)
                    target = 1 / target;

                // Divides by powers of ten until target is at most 7, which leaves it in (0.7, 7].
                long rounder = 1;
                while (target > 7 * rounder)
                    rounder *= 10;

                target /= rounder;

                // The tolerance grows with the candidate, so it is relative; with snap_dist 0.07 a
                // target of 0.048 inverts to 20.83, rounder becomes 10, and 2.083 lies within 0.14
                // of 2, so the result is 20, returned as 0.05.
                if (Mathf.Abs(target - 1) < snap_dist)
                    result = 1;
                else if (Mathf.Abs(target - 2) < 2 * snap_dist)
                    result = 2;
                else if (Mathf.Abs(target - 5) < 5 * snap_dist)
                    result = 5;

                if (result != 0)
                {
                    result *= rounder;
                    if (inverted)
                        result = 1 / result;
                }
            }
            return result;
        }

        /// <summary>
        /// Acts only with one grip. Scrolling multiplies the scale by e^(0.666·scroll_y), and the
        /// scale to apply goes into wheel_set_scale for the next GripDrag. scroll_y is written back
        /// as the log ratio between the wanted scale and the applied one, and is 0 when nothing
        /// snapped; at scale 1, a scroll of 0.1 asks for 1.069, snaps to 1 and hands back 0.1.
        /// </summary>
        void Sr_scrollWheelMove(Controller controller, ref float scroll_y, float from_joystick)
        {
            if (grip_second != null)
                return;

            var trmodel = SceneLoader.Get<Model>().transform;
    
            float new_scale = trmodel.localScale.y;
            new_scale *= Mathf.Exp(scroll_y * 0.666f);
    
            float snap = DoSnap(new_scale, 0.07f);
            if (snap != 0)
            {
                if (!prev_clamp)
                {
                    prev_clamp = true;
                    controller.HapticPulse(500);
                }
            }
            else
            {
                snap = new_scale;
                prev_clamp = false;
            }

            scroll_y = Mathf.Log(new_scale / snap) / 0.666f;
            wheel_set_scale = snap;
        }
    
        /// <summary>
        /// Ends one grip. If a controller is still gripping and the model's up axis differs from
        /// the one recorded in the last drag, the grip ends and ApplyTilting brings the recorded
        /// axis to world up around the last center; otherwise GripDown restarts a single-hand grip.
        /// With no grip left, the Model handles the warehouse.
        /// </summary>
        void GripUp(Controller controller)
        {
            HideVisualFeedback();
            SceneLoader.Get<TextOnController>().Deactivate(TextOnController.Usage.Scale);
            if (controller == grip_first)
                grip_first = grip_second;
            grip_second = null;
            if (grip_first != null)
            {
                if (model_vector_up != CurrentModelVectorUp())
                {
                    grip_first = null;
                    ApplyTilting(model_vector_up, grip_globalcenter);
                }
                else
                {
                    Mode old_mode = mode;
                    GripDown(grip_first);
                    Debug.Assert(grip_second == null);

                    // After scaling, the stored height is made infinite so that the next two-hand
                    // GripDown re-reads it; after rotating, the height stays locked for half a
                    // second of single-hand dragging.
                    if (old_mode == Mode.Scaling)
                    {    /* if scaling, then don't keep the old model height */
                        original_model_y = float.PositiveInfinity;
                    }
                    else if (old_mode == Mode.Rotating)
                    {
                        blocked_y = Timed.time + 0.5f;
                    }
                }
            }
            else
            {
                Model model = SceneLoader.Get<Model>();
                // The out-of-bounds check runs only when WarehouseAppearsOrDisappears returns
                // false.
                if (!model.WarehouseAppearsOrDisappears(null, null, false, allow_in_ground:true))
                    model.WarehouseDisappearsIfHighlyOutOfBounds();
            }
        }

        /// <summary>
        /// Turns the model so that the model-space vector new_vector_up points to world up: the
        /// vector is taken to world space, the shortest rotation from it to up is prepended to the
        /// current rotation, and that rotation is passed to Model.WarehouseAppearsOrDisappears with
        /// center.
        /// </summary>
        void ApplyTilting(Vector3 new_vector_up, Vector3 center)
        {
            Model model = SceneLoader.Get<Model>();
            var trmodel = model.transform;
            Vector3 m = trmodel.TransformVector(new_vector_up);
            Quaternion q_rot = Quaternion.FromToRotation(m, Vector3.up);
            Quaternion new_rotation = q_rot * trmodel.rotation;   /* note that "m" points from Earth's center, in world coord */
            model.WarehouseAppearsOrDisappears(new_rotation, center, true, false);
        }

        bool line_active;
        O_TextHint text_hint;
        Transform cross;
        Mesh mesh_line;
        /// <summary>
        /// Shows or hides the line drawn by this GameObject's own MeshRenderer; the two-vertex mesh
        /// from z −0.5 to 0.5 is built once and kept, so the transform set in ShowVisualFeedback
        /// stretches it between the controllers.
        /// </summary>
        void EnableLine(bool active)
        {
            if (line_active == active) return;
            line_active = active;

            if (line_active)
            {
                var mesh = mesh_line;
                if (mesh == null) {
                    mesh = mesh_line = new Mesh();
                    mesh.SetVertices(new System.Collections.Generic.List<Vector3> {
                        new Vector3(0, 0, -0.5f), new Vector3(0, 0, 0.5f) });
                    mesh.SetIndices(new int[] { 0, 1 }, MeshTopology.Lines, 0);
                }
                gameObject.GetComponent<MeshFilter>().sharedMesh = mesh;
            }
            var renderer = gameObject.GetComponent<MeshRenderer>();
            renderer.enabled = line_active;
        }
        /// <summary>
        /// Creates or destroys the cross instance; cross is null whenever no cross exists.
        /// </summary>
        void EnableCross(bool active)
        {
            if (!active)
            {
                if (cross != null)
                    DestroyExtensions.DestroyGameObjectImmediate(cross.gameObject);
                cross = null;
            }
            else
            {
                if (cross == null)
                    cross = Instantiate(crossPrefab);
            }
        }
        void HideText()
        {
            if (text_hint != null)
                DestroyExtensions.DestroyGameObjectImmediate(text_hint.gameObject);
            text_hint = null;
        }
        void ShowVisualFeedback(Vector3 start, Vector3 end, string text)
        {
            // Equal points give a zero direction, which Quaternion.LookRotation cannot use, so the
            // feedback is hidden instead.
            if (start == end)
            {
                HideVisualFeedback();
                return;
            }

            EnableLine(true);

            transform.position = (start + end) * 0.5f;
            transform.rotation = Quaternion.LookRotation(end - start);
            // A uniform scale by the length makes the unit mesh reach exactly from start to end.
            transform.localScale = (end - start).magnitude * Vector3.one;

            if (text_hint == null)
                text_hint = Instantiate(textHintPrefab);
            text_hint.SetPositionAndText(start, end, 3, text, pcenter:null, from_near_headset:false);
        }
        void HideVisualFeedback()
        {
            EnableLine(false);
            EnableCross(false);
            HideText();
        }
    }

}

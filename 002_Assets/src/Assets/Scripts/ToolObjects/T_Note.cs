/*
 * Draws and erases freehand notes with a VR controller. Each controller has a ColorChoice holding
 * the color picked on its touchpad, and Color.clear means erase. HandleHover updates that color
 * every frame and shows the pointer overlays; in laser mode these are projected onto a plane hit
 * by the controller's ray. A press then calls StartNote, which creates a recorder (cloud or local,
 * drawing or erasing) and a position getter. HandleDrag feeds the recorder until HandleAccept or
 * HandleCancel finishes it and clears the field. Laser mode and straight-line mode are static, so
 * every instance shares them, and laser mode is also persisted in the registry.
 */
using System.Collections.Generic;
using UnityEngine;
using VRSketch4;
using VRSketch4.AffineSpace;
using VRSketch4.Dialog;

namespace VRSketch4
{
    public partial class T_Note : ToolBase
    {

        /// <summary>
        /// Palette laid out around the touchpad circle; TrackPoint takes an index modulo its
        /// length, so it must not be empty.
        /// </summary>
        public Color[] allColors;
        public Material baseMat;
        public O_Pointer eraseNotePointer;
        public O_Pointer straightLinePointer;
        public float recordIntervalDistance = 0.0005f;

        /// <summary>
        /// Passed by ref to ctrl.GetAdditionalData, which hands back the ColorChoice belonging to
        /// that controller.
        /// </summary>
        ColorChoice[] color_choices;
        /// <summary>
        /// Set by StartNote and cleared by HandleAccept or HandleCancel; HandleDrag cancels the
        /// drag if it finds this null.
        /// </summary>
        INoteRecorder recorder;
        private MaterialCache mcache;
        /// <summary>
        /// True when the stroke was started by holding the stylus button; releasing that button
        /// then accepts the stroke.
        /// </summary>
        bool tracking_stylus;
        private KApplyGeometry apply_draw_note;
        private KApplyGeometry apply_erase_note;

        static bool draw_straight_line = false;
        /// <summary>
        /// Null until first read from the registry by GetLaserMode, then cached.
        /// </summary>
        static bool? _laser_mode = null;
        /// <summary>
        /// A missing or non-integer registry value counts as 0, so laser mode is off; any positive
        /// integer turns it on.
        /// </summary>
        private static bool GetLaserMode()
        {
            if (!_laser_mode.HasValue)
            {
                string s = MessageBox.ReadRegistry("unity_note_laser");
                int v;
                if (!int.TryParse(s, out v))
                    v = 0;
                _laser_mode = v > 0;
            }
            return _laser_mode.Value;
        }
        /// <summary>
        /// Updates the cache as well as the registry, so later reads never go back to the registry.
        /// </summary>
        static void SetLaserMode(bool value)
        {
            _laser_mode = value;
            MessageBox.WriteRegistry("unity_note_laser", value ? "1" : "0");
        }

        /// <summary>
        /// Performs the same reset as ColorChoice.Cancel on every controller: restores a color
        /// still being previewed and disarms the quick-release wait.
        /// </summary>
        public override void HandleClickToolBoxButton()
        {
            if (color_choices != null)
                foreach (var cc in color_choices)
                {
                    if (cc.change_color)
                    {
                        cc.color = cc.saved_color;
                        cc.change_color = false;
                    }
                    cc.releasing.seconds = 0;
                }
        }

        /// <summary>
        /// Touchpad color-picking state for one controller; saved_color is the color before picking
        /// began, restored on cancel.
        /// </summary>
        class ColorChoice
        {
            internal Color saved_color;
            internal bool change_color;
            /// <summary>
            /// Deadline of the quick-release wait; only a value of 0 arms a new 0.25 s wait, and
            /// the value -1 set on finger-up keeps it from being re-armed.
            /// </summary>
            internal BaroqueUI.Timed.Time releasing;
            internal bool touchpad_was_touched;

            internal void Cancel()
            {
                if (change_color)
                {
                    color = saved_color;
                    change_color = false;
                }
                releasing.seconds = 0;
            }

            // the current color
            internal Color color = Color.red;
        }

        /// <summary>
        /// Runs every hover frame. Holding grip cancels the pick, touch and release handle the
        /// quick-release delay, and touchpad position past the hysteresis ring selects a color by
        /// angle.
        /// </summary>
        void TrackPoint(BaroqueUI.Controller ctrl, ColorChoice cc)
        {
            if (ctrl.gripPressed)
            {
                cc.Cancel();
                return;
            }

            // Looks at both this frame and the previous one, so the frame right after the finger
            // lifts is still handled as part of the pick.
            bool are_we_changing_to_color =
                    ctrl.touchpadTouched               // currently touching?  maybe not after "quick-release"
                    || cc.touchpad_was_touched;        // last frame?  (otherwise, ignore this rule)
            cc.touchpad_was_touched = ctrl.touchpadTouched;

            if (are_we_changing_to_color)
            {
                // Lifting the finger keeps the chosen color, because change_color is cleared
                // without restoring saved_color.
                if (!ctrl.touchpadTouched || ctrl.controllerModel == BaroqueUI.Controller.Model.Knuckles)
                {
                    // The finger is actually up or the controller is a Knuckles, which doesn't allow
                    // "quick-release" at all because the user must keep the finger touching the touchpad.
                    cc.change_color = false;
                    cc.releasing.seconds = -1;
                    return;
                }
                else
                {
                    // start quick-release mode, or actually wait until it finishes
                    if (cc.releasing.seconds == 0)
                        cc.releasing = BaroqueUI.Timed.time + 0.25f;
                    // While the wait runs no color is chosen, so a short tap that ends within 0.25
                    // s changes nothing.
                    if (BaroqueUI.Timed.time < cc.releasing)
                        return;
                    // fall-through
                }
            }

            Vector2 p = ctrl.touchpadPosition;
            if (!cc.change_color)
            {
                // Picking starts only beyond a radius of about 0.63 (squared 0.4) and stops only
                // below about 0.55 (squared 0.3), so a finger resting near the edge doesn't
                // flicker on and off.
                if (p.sqrMagnitude < 0.4f)    // 0.4 - 0.3 is hysteresis
                    return;
                // Remembered so Cancel or a grip press can restore the color from before the
                // preview.
                cc.saved_color = cc.color;
                cc.change_color = true;
            }
            else
            {
                if (p.sqrMagnitude < 0.3f)
                {
                    cc.change_color = false;
                    return;
                }
            }
            // Atan2(x, -y) is 0 with the finger at the bottom; dividing by 2π gives -0.5..0.5, and
            // adding 1 keeps it positive so the modulo yields a valid index. With 8 colors,
            // p=(1,0) gives 0.25+1=1.25, times 8 is 10, and 10%8 gives index 2.
            float relangle = Mathf.Atan2(p.x, -p.y) / (2 * Mathf.PI);
            relangle += 1f;
            int index = Mathf.RoundToInt(relangle * allColors.Length) % allColors.Length;
            // The haptic pulse fires only when the index lands on a different color.
            if (allColors[index] != cc.color)
            {
                cc.color = allColors[index];
                ctrl.HapticPulse(500);
            }
        }

        void DrawNotePointer(ColorChoice cc, Vector3d pos, Quaternion rot)
        {
            var nc = SceneLoader.Get<NetworkConn>();
            O_Pointer localToolPrefab;
            // The straight-line pointer is used only in straight mode and never while viewing a
            // cloud model; otherwise the GrayTool prefab is used.
            if (nc.IsViewingCloudModel() || !draw_straight_line)
                localToolPrefab = GetComponent<GrayTool>().toolPrefab;
            else
                localToolPrefab = straightLinePointer;

            var pointer = ToolBase.OverlayPointer(pos, rot, localToolPrefab);
            ColorizePointer(cc, pointer.transform);
        }

        /// <summary>
        /// Per-frame hover. It updates the color, draws the overlays and hint, and starts a note on
        /// a press or while the stylus is held. In laser mode a press does nothing unless the ray
        /// hit a planar selection.
        /// </summary>
        protected override bool HandleHover(BaroqueUI.Controller ctrl)
        {
            string action_name = "draw note";      //default
            ColorChoice cc = ctrl.GetAdditionalData(ref color_choices);
            TrackPoint(ctrl, cc);
            AffineSpace.Plane opt_plane = null;
            bool active = true;
            bool use_stylus = false;

            Vector3d pos = ToolBase.GetPos(ctrl);
            if (GetLaserMode())
            {
                Ray ray;
                float distance;
                Selection.Select select;
                bool ok = LaserFinder.RayTrace(ctrl, out ray, out distance, out select);

                Color for_overlay = cc.color != Color.clear ? cc.color : Color.white;
                opt_plane = ok && select != null ? select.GetSubspace() as AffineSpace.Plane : null;
                if (opt_plane != null)
                {
                    Vector3d normal = opt_plane.normal;
                    // Any alignsign other than 1 selects entry 7 of the alignment color table.
                    int align = AlignmentOfEdge(normal, out var alignsign);
                    if (alignsign != 1)
                        align = 7;
                    Color overlay_color = Selection.COLOR_FOR_ALIGNMENT[align];

                    // The ray hit point (origin plus distance along direction) is projected into
                    // the plane and becomes the note's start point.
                    pos = opt_plane.ProjectPointInside((Vector3d)(ray.origin + distance * ray.direction));

                    var len = ToolBase.selection.ScaleDistance(0.12);
                    OverlaySquareOnPlane(pos, normal, len, Selection.GetMaterial(overlay_color), HALFTHICK_LINE);

                    Quaternion rot = ToolBase.GetRotConstrained(ctrl, opt_plane) * Quaternion.Euler(0f, 180f, 0f);

                    if (cc.color != Color.clear)
                    {
                        DrawNotePointer(cc, pos, rot);
                    }
                    else
                    {
                        ToolBase.OverlayPointer(pos, rot, eraseNotePointer);
                        ToolBase.OverlaySphereAtRadius(pos, ToolBase.selection.DistanceVertexMin());
                    }

                    // The ray overlay is drawn at 60% brightness when a plane is hit and at 33%
                    // when nothing usable is hit.
                    for_overlay *= 0.6f;
                }
                else
                {
                    active = false;
                    for_overlay *= 0.33f;
                }
                ToolBase.OverlayRay(ray, distance, Selection.GetUnlitMaterial(for_overlay));

                if (cc.color != Color.clear)
                    action_name = "draw note on plane";
                else
                    action_name = "erase notes near plane";
            }
            else
            {
                if (cc.color != Color.clear)
                {
                    DrawNotePointer(cc, pos, ToolBase.GetRot(ctrl));
                }
                else
                {
                    ToolBase.OverlayPointer(pos, ToolBase.GetRot(ctrl), eraseNotePointer);
                    ToolBase.OverlaySphereAtRadius(pos, ToolBase.selection.DistanceVertexMin());
                    action_name = "erase notes";
                }
                // Holding the stylus button starts a note even without a trigger press.
                use_stylus = ctrl.GetButton(BaroqueUI.EControllerButton.Stylus);
            }

            ToolBase.CustomHint(ctrl, action_name,
                    false, false, null, "choose color");

            // The single | evaluates PressDown even when the stylus is already held.
            if ((ToolBase.PressDown(ctrl) | use_stylus) && active)
            {
                StartNote(ctrl, cc, pos, opt_plane, use_stylus);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The first MeshRenderer gets the color at 75% brightness and every later one the full
        /// color; materials are cached per color.
        /// </summary>
        private void ColorizePointer(ColorChoice cc, Transform displayed)
        {
            if (mcache == null)
                mcache = new MaterialCache(baseMat);

            Material material = mcache.Get(cc.color * 0.75f);

            foreach (var mr in displayed.GetComponentsInChildren<MeshRenderer>())
            {
                mr.sharedMaterial = material;
                material = mcache.Get(cc.color);
            }
        }

        private static Vector3d RayDirection(BaroqueUI.Controller ctrl)
        {
            return LaserFinder.RayDirection(ctrl);
        }

        /// <summary>
        /// Chooses the recorder class from cloud versus local and draw versus erase (Color.clear).
        /// Without a plane the recorder samples the controller position; with a plane it samples
        /// the damped ray-plane intersection.
        /// </summary>
        private void StartNote(BaroqueUI.Controller follow_ctrl, ColorChoice cc, Vector3d start_pt,
                               AffineSpace.Plane opt_plane, bool stylus_press)
        {
            cc.change_color = false;

            this.tracking_stylus = stylus_press;
            var nc = SceneLoader.Get<NetworkConn>();
            if (nc.IsViewingCloudModel())
            {
                if (cc.color != Color.clear)
                    recorder = new VRSketchCloud.CloudNote.NoteRecorder();
                else
                    recorder = new VRSketchCloud.CloudNote.NoteEraser();
            }
            else
            {
                if (cc.color != Color.clear)
                    recorder = new GameObject("Recorder").AddComponent<NoteRecorder>();
                else recorder = new NoteEraser();
            }

            PositionGetter pos_getter;
            if (opt_plane == null)
            {
                pos_getter = ToolBase.GetPos;
            }
            else
            {
                Vector3d prev_position = start_pt;
                Color overlay_color = cc.color != Color.clear ? cc.color : Color.white;
                overlay_color *= 0.78f;
                var line_mat = Selection.GetUnlitMaterial(overlay_color);
                // The starting direction is weighted 1.5 against 1 for the current direction, so
                // the initial aim dominates the mix.
                Vector3d original_direction = RayDirection(follow_ctrl) * 1.5;
                Vector3d dampened_direction = original_direction;
                var dampened_time = BaroqueUI.Timed.time;
                
                pos_getter = (ctrl) => 
                {
                    Vector3d pos = ToolBase.GetPos(ctrl);
                    Vector3d direction = RayDirection(ctrl);
                    Vector3d direction_mix = (original_direction + direction).normalized;

                    /* Damping: the direction depends on the previous direction, mixed a bit with the new one,
                       with a weight that decays with the elapsed time.  This reduces quick fluctuations.
                    */

                    float delta_time = BaroqueUI.Timed.time - dampened_time;
                    dampened_time = BaroqueUI.Timed.time;

                    // The previous direction keeps weight exp(-5·dt). At about 90 frames per
                    // second (dt≈0.011) that is about 0.95, while after a 0.2 s gap it falls to
                    // about 0.37.
                    direction_mix = Vector3d.LerpUnclamped(direction_mix, dampened_direction, Mathf.Exp(delta_time * -5)).normalized;
                    dampened_direction = direction_mix;
                    // Damping end
                    
                    AffineSubspace final_mix = new Line(pos, direction_mix);
                    // If the line misses the plane, for example when parallel, the last valid
                    // position is returned unchanged.
                    if (AffineSubspace.TryIntersect(ref final_mix, opt_plane))
                    {    
                        var final_position = final_mix.ProjectPointInside(pos);
                        // An intersection behind the controller is replaced by the perpendicular
                        // projection of the controller position onto the plane.
                        if (Vector3d.Dot(final_position - pos, direction_mix) < 0)
                            final_position = opt_plane.ProjectPointInside(pos);
                        ToolBase.OverlayEdge(pos, final_position, line_mat, 0, false, false);
                        prev_position = final_position;
                    }
                    return prev_position;
                };
            }
            // The start point is narrowed to a float Vector3 here, while later samples come from
            // pos_getter.
            recorder.StartRecording(this, (Vector3)start_pt, cc.color, pos_getter, draw_straight_line);
        }


        /// <summary>
        /// Packs the color into a uint with red in bits 0–7, green in 8–15 and blue in 16–23, plus
        /// bit 24 set. Erase mode shows gray; pure red gives 0x010000FF.
        /// </summary>
        protected override CustomizeController.ETouchpadHighlight TouchpadHighlight(BaroqueUI.Controller ctrl)
        {
            ColorChoice cc = ctrl.GetAdditionalData(ref color_choices);
            Color32 col = cc.color != Color.clear ? ((Color32)cc.color) : (Color32)Color.gray;
            uint val = (uint)(col.r | (col.g << 8) | (col.b << 16) | 0x01000000);
            return (CustomizeController.ETouchpadHighlight)val;
        }

        protected override bool AlwaysStopAfterTriggerRelease()
        {
            return true;
        }

        protected override void HandleDrag(BaroqueUI.Controller follow_ctrl, BaroqueUI.Controller other_ctrl = null)
        {
            if (recorder == null)
            {
                Cancel();
            }
            else if (tracking_stylus && !follow_ctrl.GetButton(BaroqueUI.EControllerButton.Stylus))
            {
                // HandleAccept clears recorder before Cancel runs, so HandleCancel then has
                // nothing left to discard.
                HandleAccept();
                Cancel();
            }
            else
                recorder.Drag(follow_ctrl);
        }

        protected override void HandleCancel()
        {
            if (recorder != null)
            {
                recorder.Cancel();
                recorder = null;
            }
        }

        /// <summary>
        /// The field is cleared before Accept, so the tool drops the recorder even if Accept
        /// throws.
        /// </summary>
        protected override void HandleAccept()
        {
            var r = recorder;
            recorder = null;
            if (r != null)
                r.Accept();
        }

        public override IEnumerable<PopupMenuItem> ToolMenuCommands(BaroqueUI.Controller ctrl)
        {
            var nc = SceneLoader.Get<NetworkConn>();
            bool not_cloud = !nc.IsViewingCloudModel();          // cannot use the "straight" feature when viewing cloud models

            // While viewing a cloud model, straight mode is forced off each time the menu is
            // built.
            if (!not_cloud)
                draw_straight_line = false;

            // Captured when the menu is built; the toggle writes the opposite of this snapshot.
            bool laser_mode = GetLaserMode();
            string tag_name = SettingsLayers.current_notes_layer_name;

            // An empty tag name is shown as a dash in the menu label.
            if (string.IsNullOrEmpty(tag_name))
                tag_name = "—";

            return new PopupMenuItem[] { 
                new PopupMenuItem("laser mode",
                   PopupMenuItem.CheckedIf(laser_mode),
                   () => SetLaserMode(!laser_mode),
                   "When checked, draw with a laser on the\nplane of an existing face." +
                   "  When unchecked,\ndraw in 3D where the controller is."),
                new PopupMenuItem("curvy drawings",
                   PopupMenuItem.CheckedIf(!draw_straight_line),
                   PopupMenuItem.ActionIf(not_cloud, () => draw_straight_line = !draw_straight_line),
                   not_cloud ? "Uncheck this to draw straight\nlines instead of curvy ones" :
                   "The straight mode is not supported when viewing cloud models"),
                new PopupMenuItem($"tags... (currently '{tag_name}')",
                   () => SceneLoader.OneShotEvent(delegate
                     {
                         var dialog = PopupDialogsContainer.OpenDialog<SettingsDialog>(ctrl);
                         dialog.ActivatePage<SettingsLayers>();
                     }),
                   "Open the tags page, where you can\nchange which tag the notes are drawn with")
            };
        }


        /// <summary>
        /// Prebuilds apply-geometry entries from the draw prefab and from the erase pointer.
        /// </summary>
        protected override void InitializeTool()
        {
            apply_draw_note = KApplyGeometry.Prebuild("Draw note", GetToolPrefab());
            apply_erase_note = KApplyGeometry.Prebuild("Erase note", eraseNotePointer.gameObject);
        }

        public override bool IsEditTool()
        {
            return false;
        }

        /// <summary>
        /// The tool is available when connected for edits or connected remotely.
        /// </summary>
        protected override bool WorksWithConnection()
        {
            var nc = SceneLoader.Get<NetworkConn>();
            return nc.IsConnectedForEdits() || nc.IsConnectedRemotely();
        }

        /// <summary>
        /// Sends only when connected for edits; otherwise returns false without sending anything.
        /// </summary>
        bool ExecuteNoteOperation(List<object> msgs)
        {
            var nc = SceneLoader.Get<NetworkConn>();
            if (nc.IsConnectedForEdits())
            {
                bool ok = nc.ExecuteOperations(msgs);
                return ok;
            }
            else
                return false;
        }


        /// <summary>
        /// Serializable command sent as "edit_set_note". One constructor builds a full note from a
        /// QNoteLine; the other builds a deletion that leaves pts null and color and scale at 0.
        /// </summary>
        [System.Serializable]
        public class KSetNote
        {
            public int key;
            public int erase;
            public uint color;
            public string layer;
            public float[] pts;
            public float scale;

            public string cmd = "edit_set_note";

            public KSetNote(QNoteLine qnl)
            {
                key = qnl.key;
                color = qnl.color;
                pts = NoteLines.Vec3aFloat(qnl);
                // Rejects notes whose flattened point array has fewer than two floats.
                if(pts.Length < 2) throw new System.Exception("KSetNote: note's pts is too short (hidden note?)");
                layer = qnl.newlayer;
                scale = qnl.scale;
            }

            // constructor for deleting notes
            public KSetNote(int key, int erase, string layer)
            {
                this.key = key;
                this.erase = erase;
                this.layer = layer;
            }
        }
    }
}

/*
 * Implements the teleport tool. While hovering, it shows either a blinking ring or, over an
 * animated group, a drag hint that hands the press to the animation tool. Pressing starts a drag
 * in which HandleTeleport aims the Teleporter arc each frame. On accept, AcceptTeleport either
 * jumps, walks there in steps, or returns to the warehouse when the beam points up and behind the
 * head. The walk is a coroutine that starts one TeleportingStep every 1/frequency seconds and
 * records a static position delay that GetPositionDelay reports, and a button snapshot ends the
 * walk on any newly pressed button. Continuous movement is split in two: HandleCustomJoystick arms
 * per-controller flags during hover, and the static DoJoystickTrackingForContinuousMovement
 * consumes them, shifting the model opposite to the intended motion, with ground-following and
 * wall-sliding physics casts in the Outside tableau.
 */
using BaroqueUI;
using Model = VRSketch4.Model;
using VRSketch4.Dialog;
using VRSketchCloud;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Timed = BaroqueUI.Timed;


namespace VRSketch4
{
    public class T_Teleport : ToolBase
    {
	// ============================== Serialization ==============================

        protected override void SerializeExtraOverlays(ISerialization ser)
        {
            // Only the Teleporter's current overlay is written, and only when one exists; with no
            // overlay nothing extra is serialized.
            var overlay = SceneLoader.Get<Teleporter>().GetCurrentOverlay();
            if (overlay != null)
                overlay.SerializeOverlayWithId(ser);
        }


	// ============================== Hand and scene level logic ==============================

        public GrayTool configurationPrefab;
        public Sprite backToWarehouseSprite;
        public Sprite lookLeftSprite;
        public Sprite lookRightSprite;
        public Sprite undoViewSprite;
        public Sprite rallySprite;

        public override void PrepareMenuOptions(AddGrayedToolDelegate add_tool)
        {
            // The settings button is cloned under the same parent as this tool and offset by
            // (-0.25, -0.13, 0) locally. add_tool then pairs it with this tool's own GrayTool.
            var configuration = Instantiate(configurationPrefab, transform.parent);
            configuration.executeCmd = ShowSettingsDialog;
            configuration.transform.localPosition = new Vector3(-0.25f, -0.13f, 0f);
            add_tool(configuration, GetComponent<GrayTool>());
        }

        void ShowSettingsDialog(Controller ctrl)
        {
            // Opening the dialog for this controller is the whole effect; the returned dialog is
            // not used here.
            SettingsDialog dialog = PopupDialogsContainer.OpenDialog<SettingsDialog>(ctrl);
        }

        /// <summary>
        /// Built once in InitializeTool; other classes in the assembly can read it but not replace
        /// it.
        /// </summary>
        internal KApplyGeometry apply_add_scene { get; private set; }
        protected override void InitializeTool()
        {
            apply_add_scene = KApplyGeometry.Prebuild("Add scene", null);
        }

        public O_Pointer teleportRingPrefab;
        /// <summary>
        /// One static ring is shared by every caller of GetBlinkingTeleportRing. It is created
        /// lazily from the prefab on the T_Teleport that FindTool returns.
        /// </summary>
        private static O_Pointer teleportRing;
        /// <summary>
        /// Overwritten when the ring is first built. Because the loop reassigns it per renderer,
        /// every renderer ends up tinted from the colour of the last renderer visited.
        /// </summary>
        static Color base_color = Color.clear;

        public O_Pointer interactClosePointer;

        public static O_Pointer GetBlinkingTeleportRing(float alpha = 1f)
        {
            // The sine keeps the level between 0.75 and 1.25, which makes the ring pulse over
            // time. alpha only scales the alpha channel after that, and the same ring object is
            // returned to every caller.
            ChangeEmissionBrightness(1f + 0.25f * Mathf.Sin(Timed.time.MultiplyModulo(5f, 2 * System.Math.PI)), alpha);
            return teleportRing;
        }

        static void ChangeEmissionBrightness(float level, float alpha)
        {
            // Built on first use only, so every later call just recolours the existing instance.
            if (teleportRing == null)
            {
                teleportRing = Instantiate(FindTool<T_Teleport>().teleportRingPrefab);
                GrayTool.Prefabify(teleportRing.gameObject);
                foreach (var rend in teleportRing.GetComponentsInChildren<Renderer>())
                {
                    // Reading Renderer.material gives the renderer its own material instance.
                    // Writing that back makes sharedMaterial point at the instance, so the colour
                    // writes below change this ring and not the prefab's asset.
                    rend.material = rend.material;
                    base_color = GetMaterialColor(rend.sharedMaterial);
                }
            }
            // Alpha is scaled twice: first by level, then by the alpha argument. For example, base
            // (0.4, 0.8, 1, 1) at level 1.25 with alpha 0.5 gives (0.5, 1, 1.25, 0.625).
            var col = base_color * level;
            col.a *= alpha;
            foreach (var rend in teleportRing.GetComponentsInChildren<Renderer>())
                rend.sharedMaterial.color = col;
        }
        /// <summary>
        /// Per-drag state: StartTeleport resets both flags, HandleTeleport updates them each frame,
        /// and AcceptTeleport reads them to choose between arc teleport, warehouse return or
        /// nothing.
        /// </summary>
        bool back_to_warehouse;
        bool beam_enabled;

        protected override bool HandleHover(Controller ctrl)
        {
            GroupGeometry hovering_over_anim_ggeom;

            string hint = null;
            bool teleport_is_primary_hint = true;
            // The first entry of model.allowed_actions gates teleporting. HandleTeleport checks
            // the same entry, so disabling it also stops an ongoing drag.
            bool can_teleport = model.allowed_actions[0];

            O_Pointer overlay = null;
            // Hovering an animated group takes priority over teleporting, even when teleporting is
            // allowed.
            if (T_Animation.TryFindHover(ctrl, out hovering_over_anim_ggeom))
            {
                T_Animation.DrawMode draw_mode;
                // Groups with a gdef.animation can be dragged. Others are highlighted as invalid
                // and still swallow the press, so it does not become a teleport.
                if (hovering_over_anim_ggeom.gdef.animation != null)
                {
                    hint = "drag animated component";
                    overlay = interactClosePointer;
                    draw_mode = T_Animation.DrawMode.HighlightAtDistance;
                }
                else
                {
                    hint = "complex animation: cannot drag";
                    overlay = selection.cantUseToolPrefab;
                    draw_mode = T_Animation.DrawMode.Invalid;
                }
                T_Animation.HighlightAnimationGroup(ctrl, hovering_over_anim_ggeom, draw_mode);
                teleport_is_primary_hint = false;
            }
            else if (can_teleport)
            {
                // Snap turning only happens while the model is upright and not being gripped.
                if (ScalerRotater.ModelIsStraightUp() && !ScalerRotater.CurrentlyGripping())
                {
                    int hold_dir = SwipeDetection.TrackController(ctrl);
                    if (hold_dir != 0)
                    {
                        // An option above 1 is a snap angle applied per swipe, e.g. 30 with
                        // hold_dir -1 turns by -30. Option 1 means smooth turning, which
                        // HandleCustomJoystick arms instead.
                        int choice = SettingsOptions.GetJoystickTurnAngleOption();
                        if (choice > 1)
                        {
                            Model.TeleportingTurnInPlace.TurnModel(choice * hold_dir);
                            ctrl.HapticPulse();
                        }
                    }
                }

                hint = "teleport";
                overlay = GetBlinkingTeleportRing();
            }

            // The overlay follows the controller's pose; when neither branch chose one, none is
            // drawn.
            if (overlay != null)
                OverlayPointer(GetPos(ctrl), GetRot(ctrl), overlay);

            CustomHint(ctrl, hint, teleport_is_primary_hint);

            if (PressDown(ctrl))
            {
                // A press over an animated group never starts a teleport here; the animation tool
                // is started later by the deferred event.
                if (hovering_over_anim_ggeom != null)
                {
                    //
                    // The delayed effect is to avoid ever returning "true".  If we
                    // were returning "true", then we would accidentally drag the
                    // ToolBoxState towards this tool, if it is rendered at closer
                    // distance than the ToolBoxState.
                    SceneLoader.OneShotEvent(delegate
                    {
                        // Rechecked when the deferred event runs, because another tool may have
                        // started or the controller may no longer be ready by then.
                        if (GetCurrentlyUsedTool() == null && ctrl.isReady)
                        {
                            var tool_anim = FindTool<T_Animation>();
                            if (tool_anim.StartAnimation(false, hovering_over_anim_ggeom, ctrl))
                                StartUsingTool(tool_anim, ctrl);
                        }
                    });
                }
                else if (can_teleport)
                {
                    StartTeleport(ctrl);
                    // This is the only path that returns true, so only a teleport press claims the
                    // controller for this tool's drag.
                    return true;
                }
            }
            else
                HandleCustomJoystick(ctrl);

            return false;
        }

        protected override CustomizeController.ETouchpadHighlight TouchpadHighlight(Controller ctrl)
        {
            // The same touchpad highlight is reported regardless of state.
            return CustomizeController.ETouchpadHighlight.MenuIconLeftRight;
        }

        /// <summary>
        /// Set during the drag when the arc lands on an animated group. HandleAccept leaves it in
        /// place; ContinueDragAfterAccept consumes and clears it.
        /// </summary>
        GroupGeometry pointing_to_anim_ggeom;

        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
        {
            // Cleared on every drag frame, before the arc is updated.
            other_ctrl_can_teleport = false;

            // check_anim_ggeom asks TeleportDrag to report any animated group under the arc
            // through anim.anim_ggeom.
            var anim = new Teleporter.TeleportAnim { check_anim_ggeom = true };
            // HandleTeleport returns false only when teleporting has been disallowed, which
            // cancels the whole drag.
            if (HandleTeleport(follow_ctrl, ref anim))
            {
                CustomHint(follow_ctrl);    // clear the custom hint, now that we have highlighted the animgroup or not
                pointing_to_anim_ggeom = anim.anim_ggeom;
                if (pointing_to_anim_ggeom != null)
                {
                    // Clickable groups get an opaque highlight; the rest are marked invalid but
                    // are still remembered, so accepting will not teleport onto them.
                    var draw_mode = VRSketch4.DynComp.AnimationContext.GroupIsClickable(pointing_to_anim_ggeom.gdef) ?
                        T_Animation.DrawMode.HighlightOpaque : T_Animation.DrawMode.Invalid;
                    T_Animation.HighlightAnimationGroup(follow_ctrl, pointing_to_anim_ggeom, draw_mode);
                }
            }
            else
                Cancel();
        }

        protected override void HandleAccept()
        {
            // When the arc ends on an animated group, the arc is dropped instead of teleporting;
            // ContinueDragAfterAccept then starts the animation.
            if (pointing_to_anim_ggeom == null)
                AcceptTeleport();
            else
                CancelTeleport();
        }

        protected override bool ContinueDragAfterAccept(Controller follow_ctrl, Controller other_ctrl = null)
        {
            var anim_ggeom = pointing_to_anim_ggeom;
            if (anim_ggeom != null)
            {
                // Cleared before starting the animation so a later accept or cancel does not reuse
                // it. The true argument differs from the hover path's false.
                pointing_to_anim_ggeom = null;
                var tool_anim = FindTool<T_Animation>();
                if (tool_anim.StartAnimation(true, anim_ggeom, follow_ctrl))
                    StartUsingTool(tool_anim, follow_ctrl);
            }
            // This tool's drag always ends here; when an animation starts, control passes to that
            // tool.
            return false;
        }

        protected override void HandleCancel()
        {
            // Forgetting the group keeps a cancelled drag from starting an animation.
            pointing_to_anim_ggeom = null;
            CancelTeleport();
        }

        public override void HandleClickToolBoxButton()
        {
            T_Animation.ResetAnimationFinder();
        }

	protected override bool AlwaysStopAfterTriggerRelease() { return true; }
        public override bool IsEditTool() { return false; }


	// ============================== Menu ==============================

        static readonly float[] RUNNING_STRIDES = new float[4] { 0f, 0.75f, 1.2f, 2.4f };
        /// <summary>
        /// These two arrays are parallel with the four transport-mode entries (teleport, walk, jog,
        /// run). Index 0 holds zeros, which makes GetRunParameters return false and selects the
        /// single-jump teleport.
        /// </summary>
        static readonly float[] RUNNING_FREQUENCY = new float[4] { 0f, 2.0f, 2.75f, 3.0f };

        /// <summary>
        /// Keys under which the chosen stride and frequency persist through MessageBox's registry
        /// helpers.
        /// </summary>
        const string strideKeyName = "unity_running_stride";
        const string frequencyKeyName = "unity_running_frequency";

        /// <summary>
        /// -1 marks "not loaded yet". GetRunParameters loads both values from the registry the
        /// first time frequency is found negative.
        /// </summary>
        static float _running_stride = -1, _running_frequency = -1;

        public override IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl)
        {
            var teleporter = SceneLoader.Get<Teleporter>();
            // gravity_setting 0 to 3 matches the short/regular/long/flat labels, which get a
            // checkmark when they match the current setting.
            int setting = teleporter.gravity_setting;
            float stride = 0f, frequency = 0f;
            GetRunParameters(out stride, out frequency);
            bool cont_moves = SettingsOptions.GetContinuousMovementOption();

            // Checkmarks and enabled states are computed when the menu is built. The delegates
            // read live state again when clicked.
            return new[]
            {
                new PopupMenuItem("curve of teleport arc", PopupMenuItem.ECheckbox.Centered),
                new PopupMenuItem(new[] {
                      ((setting == 0) ? "✓" : "") + "short",
                      ((setting == 1) ? "✓" : "") + "regular",
                      ((setting == 2) ? "✓" : "") + "long",
                      ((setting == 3) ? "✓" : "") + "flat", },
                      delegate (int new_setting)
                      {
                          // Passed the index of the chosen label, so it stays within 0 to 3.
                          teleporter.gravity_setting = new_setting;
                      }, hint:
                          "Shape of the teleport arc, from\n"
                          + "strongly curved reaching only nearby\n"
                          + "locations, to completely straight"),

                new PopupMenuItem("transport mode", PopupMenuItem.ECheckbox.Centered),
                new PopupMenuItem(new[] {
                      ((Mathf.Abs(stride - RUNNING_STRIDES[0]) < 0.01f &&
                        Mathf.Abs(frequency - RUNNING_FREQUENCY[0]) < 0.01f) ? "✓" : "") + "teleport",
                      ((Mathf.Abs(stride - RUNNING_STRIDES[1]) < 0.01f &&
                        Mathf.Abs(frequency - RUNNING_FREQUENCY[1]) < 0.01f) ? "✓" : "") + "walk",
                      ((Mathf.Abs(stride - RUNNING_STRIDES[2]) < 0.01f &&
                        Mathf.Abs(frequency - RUNNING_FREQUENCY[2]) < 0.01f) ? "✓" : "") + "jog",
                      ((Mathf.Abs(stride - RUNNING_STRIDES[3]) < 0.01f &&
                        Mathf.Abs(frequency - RUNNING_FREQUENCY[3]) < 0.01f) ? "✓" : "") + "run",
                      },
                      (int set) =>
                      {
                          // set indexes the same arrays used for the checkmarks. The 0.01
                          // tolerance there lets values re-read from their two-decimal registry
                          // form still match.
                          _running_stride = RUNNING_STRIDES[set];
                          _running_frequency = RUNNING_FREQUENCY[set];
                          // Stored with two decimals, e.g. 0.75 as "0.75", and parsed back with
                          // float.TryParse in GetRunParameters.
                          MessageBox.WriteRegistry(strideKeyName, string.Format("{0:F2}", _running_stride));
                          MessageBox.WriteRegistry(frequencyKeyName, string.Format("{0:F2}", _running_frequency));
                      },
                      hint: "How you are transported to the target:\n"
                      + "'teleport' is a single blink where you appear\n"
                      + "at the destination immediately; the alternatives\n"
                      + "are going there at walk/jog/run speed.\n"
                      + "These modes are done as a series of 'jumps'."),

                new PopupMenuItem("continuous movements",
                      PopupMenuItem.CheckedIf(cont_moves),
                      () => SettingsOptions.SetContinuousMovementOption(!cont_moves),
                      hint: "Lets you walk around with the joystick up/down\n"
                      + "or touching the touchpad near the top/bottom.\n"
                      + "It is more natural at first try than teleporting.\n"
                      + "Known to cause motion sickness to some people, either\n"
                      + "quickly or after a while. In that case, please take\n"
                      + "a break, and consider disabling this feature for the\n"
                      + "best experience."),

                PopupMenuItem.separator,

                new PopupMenuItem("flip world 90°",
                      PopupMenuItem.CheckedIf(!ScalerRotater.ModelIsStraightUp()),
                      () => ScalerRotater.TiltOrUntiltModel(ctrl),
                      hint: "Flip the model on its side,\n"
                      + "90° from the direction you\n"
                      + "are facing now"),

                PopupMenuItem.separator,

                new PopupMenuItem("go to warehouse", backToWarehouseSprite,
                                  new Color(0.75f, 0, 0),
                                  () => new Model.TeleportingBackToWarehouse().Start(),
                                  hint: "Go back to the warehouse scene\n"
                                  + "where every model starts"),

                new PopupMenuItem("go back", undoViewSprite, new Color(0.75f, 0, 0),
                                  PopupMenuItem.ActionIf(
                                      Model.TeleportingBase.location_before_most_recent_teleport != null,
                                      delegate
                                      {
                                          // Re-read at click time because the menu's enabled check
                                          // ran when the menu was built. The field is cleared
                                          // before Start, and a null is skipped.
                                          var state = Model.TeleportingBase.location_before_most_recent_teleport;
                                          Model.TeleportingBase.location_before_most_recent_teleport = null;
                                          if (state != null)
                                              state.Start();
                                      }),
                                  hint: "Cancel the latest teleport"),

                new PopupMenuItem("list of scenes...", delegate
                {
                    // Opens the same settings dialog as the configuration button, then switches it
                    // to the scenes page.
                    SettingsDialog dialog = PopupDialogsContainer.OpenDialog<SettingsDialog>(ctrl);
                    dialog.ActivatePage<SettingsScenes>();
                }),

                new PopupMenuItem("“rally” everybody here", rallySprite, new Color(0.75f, 0, 0),
                  PopupMenuItem.ActionIf(
                      SceneLoader.Get<NetworkConn>().IsConnectedMultiplayer(out IMultiPlayerNetworking _),
                      () => SceneLoader.OneShotEvent(() => SettingsCollaborators.RallyToMe())),
                      hint: "In multiplayer, this forces everybody\n"
                      + "else to teleport to your location.\n"
                      + "Note: for best results, everybody\n"
                      + "must use VR Sketch version 19 or more."),

                PopupMenuItem.separator,

                new PopupMenuItem("turn left", lookLeftSprite, new Color(0f, 0.75f, 0),
                          () => _Turn(ctrl, -1)),
                new PopupMenuItem("turn right", lookRightSprite, new Color(0f, 0.75f, 0),
                          () => _Turn(ctrl, +1)),

            };
        }

        /// <summary>
        /// The first call, or any call while frequency is still negative, loads both values; an
        /// empty or unparsable entry becomes 0. Later calls return the cached values.
        /// </summary>
        static bool GetRunParameters(out float stride,
                                     out float frequency)
        {
            if (_running_frequency < 0f)
            {
                string s = MessageBox.ReadRegistry(strideKeyName, "");
                if (s == "" || !float.TryParse(s, out _running_stride))
                    _running_stride = 0;
                s = MessageBox.ReadRegistry(frequencyKeyName, "");
                if (s == "" || !float.TryParse(s, out _running_frequency))
                    _running_frequency = 0;
            }
            stride = _running_stride;
            frequency = _running_frequency;
            // True only when both values are positive, e.g. the walk preset (0.75, 2.0). Teleport
            // (0, 0), or anything missing from the registry, returns false.
            return (stride > 0f && frequency > 0f);
        }

        static void _Turn(Controller ctrl, int direction)
        {
            // direction is -1 or +1, so each menu turn is a quarter turn to the left or right.
            var state = new Model.TeleportingTurnInPlace(ctrl, direction * 90.0f);
            state.Start();
        }


	// ============================== Process event during teleport ==============================

        public void StartTeleport(Controller ctrl)
        {
            // Resets the per-drag state at the start of a drag, so the first HandleTeleport call
            // raises the arc with TeleportDown.
            back_to_warehouse = false;
            beam_enabled = false;
            pointing_to_anim_ggeom = null;
        }

        public bool HandleTeleport(Controller follow_ctrl)
        {
            // Variant without animated-group detection, for callers that need only the arc and its
            // icons.
            var anim = new Teleporter.TeleportAnim { check_anim_ggeom = false };
            return HandleTeleport(follow_ctrl, ref anim);
        }

        public bool HandleTeleport(Controller follow_ctrl, ref Teleporter.TeleportAnim anim)
        {
            // A false return tells HandleDrag to cancel.
            if (!model.allowed_actions[0])
                return false;

            var teleporter = SceneLoader.Get<Teleporter>();

            Vector3 beam_start, beam_direction;
            teleporter.BeamOriginAndDirection(follow_ctrl, out beam_start, out beam_direction);
            // Normalized so the 0.8 threshold below compares against the cosine of the angle from
            // vertical.
            beam_direction = beam_direction.normalized;

            back_to_warehouse = false;
            // A y above 0.8 is within about 37 degrees of straight up. Only then is the head's
            // facing checked.
            if (beam_direction.y > 0.8f)
            {
                var forward = Baroque.GetHeadTransform().forward;
                forward.y = 0f;
                // With the head's forward flattened, a dot product of zero or less means the beam
                // leans up and behind or beside the head; that selects the warehouse return
                // instead of an arc.
                back_to_warehouse = Vector3.Dot(forward, beam_direction) <= 0f;
            }

            if (back_to_warehouse)
            {
                // Switching to the warehouse mode drops the arc and clears beam_enabled, so
                // pointing forward again calls TeleportDown again.
                teleporter.CancelArc();
                beam_enabled = false;
            }
            else
            {
                // TeleportDown runs once per arc, not every frame.
                if (!beam_enabled)
                {
                    teleporter.TeleportDown();
                    beam_enabled = true;
                }

                // A fresh list each frame; TeleportDrag fills it with the icons to draw for this
                // frame.
                var icons = new System.Collections.Generic.List<Teleporter.TeleportIcon>();
                teleporter.TeleportDrag(follow_ctrl, icons, ref anim);
                foreach (var icon in icons)
                {
                    // The icon faces horizontally from the controller toward its centre; the y
                    // component is removed so the icons stay upright.
                    var direction = icon.center - follow_ctrl.position;
                    direction.y = 0f;
                    var rot = Quaternion.LookRotation(direction);
                    // Position and rotation are converted from world space into model.transform's
                    // local frame before overlaying.
                    OverlayPointer(model.transform.InverseTransformPoint(icon.center),
                                   Quaternion.Inverse(model.transform.rotation) * rot,
                                   icon.selected ? icon.icon_active : icon.icon_inactive);
                }
            }
            return true;
        }

        public void AcceptTeleport()
        {
            // With an active arc, TeleportUp supplies the destination, and a false result
            // teleports nowhere. In warehouse mode any arc is cancelled first, and then
            // TeleportingBackToWarehouse runs. When neither flag is set, accepting does nothing.
            if (beam_enabled)
            {
                if (!back_to_warehouse)
                {
                    Vector3 global_dest_pt;
                    if (SceneLoader.Get<Teleporter>().TeleportUp(out global_dest_pt))
                        StartTeleportingTo(global_dest_pt);
                    return;
                }
                SceneLoader.Get<Teleporter>().CancelArc();
            }
            if (back_to_warehouse)
            {
                new Model.TeleportingBackToWarehouse().Start();
            }
        }

        public void CancelTeleport()
        {
            // Dropping the arc is the only cancel action; the per-drag flags are reset by the next
            // StartTeleport.
            SceneLoader.Get<Teleporter>().CancelArc();
        }

        public void StartTeleportingTo(Vector3 global_dest_pt)
        {
            // The destination is kept in model-local coordinates so later steps can still aim at
            // it after the model has moved.
            var local_dest_pt = model.transform.InverseTransformPoint(global_dest_pt);
            float stride, frequency;
            // Walking needs positive run parameters and a model scale of 1 within EPSILON on y.
            // Otherwise a single regular teleport is used.
            if (!GetRunParameters(out stride, out frequency) ||
                Mathf.Abs(model.transform.localScale.y - 1f) > EPSILON)
            {
                new Model.TeleportingRegular { destination_position = local_dest_pt }.Start();
            }
            else
            {
                // Only one walk runs at a time; a new destination stops the previous coroutine.
                if (_walk_coro != null)
                    SceneLoader.StopCustomCoroutine(_walk_coro);
                // Snapshots the buttons that are currently held, so releasing the accept press
                // does not stop the walk but any newly pressed button does.
                ResetButtonPressed();
                _walk_coro = SceneLoader.StartCustomCoroutine(_DoWalk(stride, frequency, local_dest_pt));
            }
            
        }

        /// <summary>
        /// Per-controller snapshot of the four buttons, fetched through GetAdditionalData with
        /// button_checks as its storage.
        /// </summary>
        class ButtonCheck
        {
            internal bool trigger, grip, touchpad, menu;
        }
        void ResetButtonPressed()
        {
            foreach (var ctrl in Baroque.GetControllers())
            {
                var bc = ctrl.GetAdditionalData<ButtonCheck>(ref button_checks);
                bc.trigger = ctrl.triggerPressed;
                bc.grip = ctrl.gripPressed;
                bc.touchpad = ctrl.touchpadPressed;
                bc.menu = ctrl.menuPressed;
            }
        }

        public void HandActionStopWalking()
        {
            // Dropping the snapshots makes AnyNewButtonPressed return true, so a running walk
            // stops at its next frame.
            button_checks = null;
        }

        bool AnyNewButtonPressed()
        {
            // With no snapshot, any call counts as a new press.
            if (button_checks == null)
                return true;
            foreach (var ctrl in Baroque.GetControllers())
            {
                var bc = ctrl.GetAdditionalData<ButtonCheck>(ref button_checks);
                // A button counts only if it is down now but was up in the snapshot; one held
                // since the snapshot is ignored.
                if (ctrl.triggerPressed && !bc.trigger) return true;
                if (ctrl.gripPressed && !bc.grip) return true;
                if (ctrl.touchpadPressed && !bc.touchpad) return true;
                if (ctrl.menuPressed && !bc.menu) return true;
            }
            return false;
        }

        /// <summary>
        /// Handle of the running walk coroutine, kept so StartTeleportingTo can stop it before
        /// starting another.
        /// </summary>
        private Coroutine _walk_coro;
        private ButtonCheck[] button_checks;

        IEnumerator _DoWalk(float stride, float frequency, Vector3 dest_pt)
        {
            int num_steps = 0;

            // Skips one frame before the first step.
            yield return null;
            Vector3 delta;
            while (true)
            {
                // The remaining offset is recomputed from the current camera position each loop,
                // so the steps adjust to where the previous step actually landed.
                delta = Model.TeleportingRegular.ComputeCameraPositionDelta(dest_pt);
                float remaining_length = delta.magnitude;
                if (remaining_length <= stride)
                    break;   /* last step */

                // The remaining distance is split into equal steps no longer than stride. For
                // example, 5 with stride 1.2 gives ceil(4.17) = 5 steps of 1.0. The next loop sees
                // 4 and makes 4 steps of 1.0.
                delta /= Mathf.Ceil(remaining_length / stride);

                var tp = new Model.TeleportingStep
                {
                    fadeout_time = 0,
                    model_offset = delta,
                };
                // Only the first step records the location for "go back", so "go back" returns to
                // where the walk began.
                if (num_steps++ > 0)
                    tp.KeepOldStateTeleportingBack();    // don't overwrite location_before_most_recent_teleport
                tp.Start();
            
                PhotoImageFrame.SkipNextFrame();

                // One step lasts 1/frequency seconds, e.g. 0.5 s at the walk setting. Speed is
                // therefore at most stride times frequency: 1.5, 3.3 or 7.2 per second for walk,
                // jog and run.
                Timed.Time end_time = Timed.time + 1.0f/frequency;
                position_delay_end_time = end_time;
                // position_delay_per_second times the remaining time equals the whole step at its
                // start and falls to zero at its end, which smooths each jump for
                // GetPositionDelay.
                position_delay_per_second = delta * frequency;
                do
                {
                    // The wait is checked every frame, so a new button press ends the walk
                    // mid-step without the final exact teleport.
                    yield return null;
                    if (AnyNewButtonPressed())
                        yield break;
                } while (Timed.time < end_time);
            }
            // The final teleport lands exactly on dest_pt. Here delta is the whole last offset, at
            // most stride, because the loop broke before dividing it.
            var tp_end = new Model.TeleportingRegular
            {
                fadeout_time = 0,
                destination_position = dest_pt,
            };
            if (num_steps++ > 0)
                tp_end.KeepOldStateTeleportingBack();   // don't overwrite location_before_most_recent_teleport
            tp_end.Start();

            PhotoImageFrame.SkipNextFrame();

            // The last jump is eased over one step period like the others.
            position_delay_end_time = Timed.time + 1.0f/frequency;
            position_delay_per_second = delta * frequency;
        }

        /// <summary>
        /// Static so GetPositionDelay can be called without a tool instance; both values are
        /// written only by the walk coroutine.
        /// </summary>
        static Vector3 position_delay_per_second;
        static Timed.Time position_delay_end_time;
        
        public static Vector3 GetPositionDelay()
        {
            /* Return the position delay (when autowalking).  As we render the frame,
               the scene's position already includes this delay.  This method
               just returns that position delay corrected by the remaining time
               before the end of the delay. */
            Timed.Time now = Timed.time;
            // Outside the delay window the result is zero, so nothing is offset once the last
            // step's period ends.
            if (now < position_delay_end_time)
                return position_delay_per_second * (position_delay_end_time - now);
            else
                return Vector3.zero;
        }


	// ============================== Continuous movement ==============================

        static bool continuous_movement = false;

        /// <summary>
        /// Flags set by HandleCustomJoystick during hover and cleared when
        /// DoJoystickTrackingForContinuousMovement reads them, so input counts only on frames where
        /// hover re-armed them.
        /// </summary>
        class TrackCM { internal bool updown, leftright; };
        static TrackCM[] controllers_tracking_movement;

        public static void DoJoystickTrackingForContinuousMovement(Controller[] controllers)
        {
            // Nothing moves when the model has no geometry.
            if (model.geometry == null)
                return;

            var movement = Vector3.zero;
            float turning = 0f;

            foreach (var ctrl in controllers)
            {
                // Each controller's own tracker; the movement and turn from several controllers
                // add up.
                var ctrl_tracker = ctrl.GetAdditionalData<TrackCM>(ref controllers_tracking_movement);

                if (ctrl_tracker.updown)
                {
                    ctrl_tracker.updown = false;
                    // The threshold is lower while the touchpad is touched (0.75) than otherwise
                    // (0.9). A pressed touchpad never moves.
                    float threshold = ctrl.touchpadTouched ? 0.75f : 0.9f;
                    // The vertical axis must dominate by 1.25 times. For example, y 0.95 with x
                    // 0.5 moves, while y 0.95 with x 0.8 does not, since 0.8 × 1.25 = 1.0.
                    if (!ctrl.touchpadPressed &&
                        Mathf.Abs(ctrl.touchpadPosition.y) > threshold &&
                        Mathf.Abs(ctrl.touchpadPosition.y) > Mathf.Abs(ctrl.touchpadPosition.x) * 1.25f)
                    {
                        var head = Baroque.GetHeadTransform();
                        // Averaging the controller and head forward, flattened, steers between
                        // where the hand points and where the user looks.
                        Vector3 d = ctrl.forward + head.forward;
                        d.y = 0;
                        d.Normalize();
                        // Full deflection gives about 2.1 units per second before the frame-time
                        // scaling below; a negative y moves backwards.
                        d *= 2.1f * ctrl.touchpadPosition.y;
                        movement += d;
                    }
                }

                if (ctrl_tracker.leftright)
                {
                    ctrl_tracker.leftright = false;
                    float threshold = ctrl.touchpadTouched ? 0.75f : 0.9f;
                    if (!ctrl.touchpadPressed &&
                        Mathf.Abs(ctrl.touchpadPosition.x) > threshold &&
                        Mathf.Abs(ctrl.touchpadPosition.x) > Mathf.Abs(ctrl.touchpadPosition.y) * 1.25f)
                    {
                        // Smooth turning is 145 per second, signed by the stick's side, and is
                        // applied only when there is no movement.
                        turning += Mathf.Sign(ctrl.touchpadPosition.x) * 145f;
                    }
                }
            }

            // With no input, a single TeleportingContinuousMovementDone state closes a movement
            // that was in progress; idle frames after that do nothing.
            if (movement == Vector3.zero && turning == 0f)
            {
                if (continuous_movement)
                {
                    var done = new Model.TeleportingContinuousMovementDone { fadeout_time = 0f };
                    done.Start();
                    continuous_movement = false;
                }
                return;
            }

            // Speed becomes per-frame displacement, so movement does not depend on frame rate.
            Vector3 motion = movement * Time.deltaTime;

            if (TableauChanger.currentTableau == TableauChanger.Tableau.Outside)
            {
                //
                // We must stay on the ground plane (unless walking through walls
                // is enabled), and not penetrate any collider.
                // 
                var head = Baroque.GetHeadTransform().position;
                head.y = 0.100f;              /* always at least 10cm from the floor */

                // pt is where the viewer's feet would be after this frame's motion.
                var pt = head + motion;
                RaycastHit hitInfo;

                //
                // (1) "On the ground plane": raycasts downwards from the tip of
                // the "eye" (where the "eye" is 50cm high reference point, with
                // the actual camera 9cm above it below). Note: there's a bug
                // if this point is inside a collider.
                //
                if (SphereCastIncludingAtStartingPosition(
                        pt + 0.5099f * Vector3.up, 0.100f,
                        Vector3.down, out hitInfo, 1.5296999f,
                        263168))
                {
                    // A zero distance comes from the starting-overlap check in
                    // SphereCastIncludingAtStartingPosition.
                    if (hitInfo.distance < EPSILON)
                    {
                        /* particular case: already walking into a penetration:
                           damp the speed to prevent too much movement */
                        motion *= 0.4f;
                    }
                    else
                    {
                        // The sphere starts 0.6099 above world y 0, so flat ground at 0 is hit at
                        // 0.5099 and adds nothing. Ground 0.2 higher is hit at 0.3099 and raises
                        // motion.y by 0.2; since the model moves by -motion, the viewer steps up.
                        motion.y += 0.5099f - hitInfo.distance;
                    }
                }
                else
                {
                    /* else, just continue walking, without updating pt any further
                       note that it can be a mistake: when we start falling, we should
                       immediately drop down quite a bit; but the next frame we would
                       return here and just walk horizontally.  It gives the feeling
                       of falling back on the ground after touchdown. */
                }

                //
                // (2) "Do not penetrate any collider": casts a capsule horizontally
                // from the "knee", a reference point 8.5cm above the ground (just
                // below the camera), sliding along the walls that are hit.
                //
                if (!SettingsOptions.GetWalkThroughWallsOption())
                {
                    const float radius = 0.085f;
                    const float tol1 = 0.085f;     // dist from above position pt to bottom of capsule
                    const float tol2 = 0.100f;     // extra security to not penetrate geometry
                    var old_head = Baroque.GetHeadTransform().position;
                    // The capsule runs from head height down to 0.5099 + tol1 above the floor,
                    // e.g. a head at 1.7 gives a height of 1.1051. EXTRATHICK_LINE keeps the
                    // height positive for a very low head.
                    float height = Mathf.Max(old_head.y - 0.5099f - tol1, EXTRATHICK_LINE);

                    /* (2a) a preliminary check if we are already penetrating geometry */
                    Vector3 new_pt = old_head;
                    // At most four slides per frame. Motion still left after the fourth is
                    // dropped, because only new_pt counts below.
                    for (int i = 0; i < 4; i++)
                    {
                        float motion_length = motion.magnitude;
                        if (motion_length < EPSILON)
                            break;

                        var start = new_pt;
                        Vector3 motion_dir = motion / motion_length;
                        // The capsule starts tol1 ahead along the motion.
                        start += motion_dir * tol1;

                        int layerMask = 263168;

                        if (!CapsuleCastIncludingAtStartingPosition(
                                start, start + Vector3.down * height, radius,
                                motion_dir, out hitInfo, motion_length + tol2,
                                layerMask))
                        {
                            /* no penetration, so we are free to move to the destination
                               as computed earlier */
                            new_pt += motion;
                            break;
                        }

                        // Already overlapping at the start: stop here and keep only the progress
                        // already made.
                        if (hitInfo.distance < EPSILON)
                        {
                            /* we are already penetrating geometry */
                            break;
                        }

                        /* something is within distance motion.magnitude from the
                           capsule.  Ideally, we want to stop when the distance from
                           the capsule and hitInfo.point is exactly tol2; remove this
                           amount of distance from 'virtual_movement': */
                        var virtual_movement = motion_dir *
                                          Mathf.Max(0f, (hitInfo.distance - tol2) * 0.5f);
                        // Halving the approach is cautious: a hit at 0.5 advances (0.5 - 0.1) ×
                        // 0.5 = 0.2, and a hit closer than tol2 advances nothing.
                        new_pt += virtual_movement;
                        motion -= virtual_movement;

                        /* now, we slide along the wall so we won't actually
                           reach new_pt yet.  We compute the first wall we hit and
                           remove that movement component from motion */
                        float ddd = Vector3.Dot(hitInfo.normal, motion);
                        // Motion that no longer points into the hit surface ends the loop without
                        // applying what is left of it.
                        if (ddd > -EPSILON)
                            break;
                        
                        // Removing the component along the normal leaves motion sliding along the
                        // surface.
                        motion -= hitInfo.normal * ddd;
                        continue;       // redo with the new, thinner, motion
                    }
                    // Whatever progress the loop allowed becomes the final motion, including any
                    // vertical step from the ground check.
                    motion = new_pt - old_head;
                }
            }

            // The world moves opposite to the viewer's intended motion.
            model.transform.position -= motion;

            /* rotate around our current head position */
            if (turning != 0f && movement == Vector3.zero)
            {
                // Per-frame angle, e.g. 145 × 0.011 ≈ 1.6 at 90 frames per second.
                float angle = turning * Time.deltaTime;
                Model.TeleportingTurnInPlace.TurnModel(angle);
            }
            // Called after position and rotation change in the same frame.
            ChangedTopLevelScalePositionRotation();

            continuous_movement = true;
        }

        /// <summary>
        /// Physics.SphereCast does not report colliders that the sphere already overlaps at its
        /// origin, so CheckSphere runs first. Its hit carries only distance 0, and the callers read
        /// nothing else from it.
        /// </summary>
        static bool SphereCastIncludingAtStartingPosition(
                    Vector3 origin, float radius, Vector3 direction,
                    out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            if (Physics.CheckSphere(origin, radius, layerMask))
            {
                hitInfo = new RaycastHit { distance = 0f };
                return true;
            }
            return Physics.SphereCast(origin, radius, direction, out hitInfo,
                                      maxDistance, layerMask);
        }

        /// <summary>
        /// Same starting-overlap handling as the sphere version. The wall loop breaks on distance 0
        /// before it would read the empty normal.
        /// </summary>
        static bool CapsuleCastIncludingAtStartingPosition(
                    Vector3 point1, Vector3 point2, float radius, Vector3 direction,
                    out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            if (Physics.CheckCapsule(point1, point2, radius, layerMask))
            {
                hitInfo = new RaycastHit { distance = 0f };
                return true;
            }
            return Physics.CapsuleCast(point1, point2, radius, direction, out hitInfo,
                                       maxDistance, layerMask);
        }

        protected override bool HandleCustomJoystick(Controller ctrl)
        {
            bool custom_mode = SettingsOptions.GetContinuousMovementOption();
            // Turn option 1 selects smooth turning here, while HandleHover uses options above 1 as
            // snap angles.
            bool turn_mode = SettingsOptions.GetJoystickTurnAngleOption() == 1;

            var ctrl_tracker = ctrl.GetAdditionalData<TrackCM>(ref controllers_tracking_movement);
            // The flags are rewritten on every hover frame without a press, so turning an option
            // off takes effect on the next call.
            ctrl_tracker.updown = custom_mode;
            ctrl_tracker.leftright = turn_mode;

            // Reports whether either continuous mode claimed the joystick this frame.
            return custom_mode || turn_mode;
        }
    }
}

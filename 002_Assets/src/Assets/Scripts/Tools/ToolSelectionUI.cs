/*
 * Runs a VR toolbox for picking tools with tracked controllers. A touch-press hides the active
 * tools and shows an arc of tool icons. Dragging either carries the arc with the controller or
 * moves the controller across an arc fixed in space, and the nearest icon is highlighted. Release
 * gives the chosen tool to that controller's ToolController, or runs the entry's command. Shared
 * state: menuOptions is non-null only while the toolbox is open, selected_menu_option indexes into
 * it, and its first grayedTools.Length entries are the top-level tools while later ones are
 * submenu items built per opening. Per-frame controller updates fan out through the _update_events
 * slots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;
using BaroqueUI;
using VRSketch4.Dialog;

namespace VRSketch4
{
    public class ToolSelectionUI : MonoBehaviour
    {
        /// <summary>
        /// One slot per kind of per-frame controller handler; _COUNT sizes the slot array, and
        /// Gt_onControllersUpdate calls the slots in this declaration order.
        /// </summary>
        [Serializable]
        public enum UpdateEventNum
        {
            SCALERROTATER, POPUPDLGTOOL, TOOL, TEXTONCTRL, DRAGCAMERA, TEXTNOTES, VERTICALLAZYLIST, PHOTOPREVIEW, SERIALIZE,
            _COUNT
        };
        public static readonly UpdateEventNum[] _UE_SUSPEND = new UpdateEventNum[]{ UpdateEventNum.SCALERROTATER, UpdateEventNum.TOOL, UpdateEventNum.TEXTNOTES };

        public GameObject textHint;
        public Shader customShader;
        public GameObject grayToolConnectingLine;
        public PopupMenu popupMenuPrefab;
        public Transform disabledMarkerPrefab;

        Model model;
        /// <summary>
        /// Top-level tool icons found under this object at Start; an icon's array index is the tool
        /// number handed to ToolController.SetSelectedTool, and index 0 is the fallback used by
        /// ChooseTeleportToolInsteadOfOtherTool.
        /// </summary>
        GrayTool[] grayedTools;
        /// <summary>
        /// Null while the toolbox is closed; when open it starts with grayedTools in the same
        /// order, followed by submenu items added through PrepareMenuOptions.
        /// </summary>
        List<GrayTool> menuOptions;

        ConsoleViewer consoleViewer;

        /// <summary>
        /// Each slot holds a multicast delegate or null; null slots are skipped when dispatching.
        /// </summary>
        BaroqueUI.ControllersUpdateEvent[] _update_events = new ControllersUpdateEvent[(int)UpdateEventNum._COUNT];

        /// <summary>
        /// Per-controller storage filled through Controller.GetAdditionalData; set to null when
        /// tools are torn down at startup.
        /// </summary>
        ToolController[] ctrl_info;
        /// <summary>
        /// Every ToolController initialized through GetToolController, in creation order; the loops
        /// that activate, cancel or adjust tools walk this list.
        /// </summary>
        List<ToolController> tool_controllers;

        /// <summary>
        /// Pointer object returned by Controller.SetPointer while the toolbox is open;
        /// SerializeOverlays reads its Overlay.
        /// </summary>
        Transform cursor_transform;

        /// <summary>
        /// Index into menuOptions of the highlighted entry, or null when nothing is highlighted.
        /// </summary>
        int? selected_menu_option;

        /// <summary>
        /// Controller offset in the toolbox's unscaled local units, accumulated while dragging;
        /// reset to (0, -0.07) on each opening.
        /// </summary>
        Vector2 shift;
        Vector3 previousControllerPos;

        /// <summary>
        /// False while the toolbox is open; ActivateTools and DeactivateTools flip it.
        /// </summary>
        public bool tools_activated { get; private set; }
        /// <summary>
        /// True when at least one controller's selected tool reports IsEditTool, as computed by
        /// AdjustContextForTools.
        /// </summary>
        public bool any_editing_tool { get; private set; }

        public ControllersUpdateEvent GetUpdateEvent(UpdateEventNum num) { return _update_events[(int)num]; }
        /// <summary>
        /// Set replaces every handler in the slot, while Add below chains another handler onto it.
        /// </summary>
        public void SetUpdateEvent(UpdateEventNum num, ControllersUpdateEvent ev) { _update_events[(int)num] = ev; }
        public void AddUpdateEvent(UpdateEventNum num, ControllersUpdateEvent ev) { _update_events[(int)num] += ev; }

        /// <summary>
        /// Registers with the point-cloud starter, bends each top-level icon onto the arc,
        /// subscribes the toolbox handlers to the global tracker, then hides the toolbox and the
        /// console viewer.
        /// </summary>
        void Start()
        {
            SceneLoader.Get<PointCloudStarter>().AddGrayTool(this);

            model = SceneLoader.Get<Model>();

            // The order returned here fixes the tool indices used everywhere else.
            grayedTools = GetComponentsInChildren<GrayTool>();
            foreach (GrayTool grayTool in grayedTools)
                AdjustGrayTool(grayTool);

            ctrl_info = null;
            tool_controllers = new List<ToolController>();

            var gt = Controller.GlobalTracker(this);

            gt.onTouchPressDown += Gt_onToolBoxDown;
            gt.onTouchPressDrag += Gt_onToolBoxDrag;
            gt.onTouchPressUp += Gt_onToolBoxUp;
            gt.onControllersUpdate += Gt_onControllersUpdate;
            gt.onMenuClick += Gt_onMenuClick;

            // menuOptions is still null here, so this only deactivates the icons and hides the
            // hint.
            HideGrayedTools();

            consoleViewer = FindObjectOfType<ConsoleViewer>();
            if (consoleViewer != null)
                consoleViewer.gameObject.SetActive(false);
        }

        /// <summary>
        /// Menu clicks are ignored while the toolbox is open or updates are suspended, and closing
        /// a temporary dialog consumes the click instead of opening the action menu.
        /// </summary>
        private void Gt_onMenuClick(Controller controller)
        {
            if (tools_activated && !ToolBase.ControllersUpdateWasSuspended())
            {
                if (PopupDialog.CloseExistingTemporaryDialog()) return;

                ToolBase gt = ToolBase.GetToolBaseForController(controller);
                ToolPopupMenu.ActionMenuClick(controller, gt);
            }
        }

        /// <summary>
        /// Invokes the non-null slots in enum order, passing every controller each frame.
        /// </summary>
        private void Gt_onControllersUpdate(Controller[] controllers)
        {
            foreach (ControllersUpdateEvent ev in _update_events)
                if (ev != null)
                    ev(controllers);
        }

        /// <summary>
        /// Cancels any operation, tells each existing controller's tool that the toolbox button was
        /// clicked, deactivates tools, then drops all per-controller records so controllers are
        /// registered again through GetToolController.
        /// </summary>
        public void StartupDeactivate()
        {
            ToolCancel();
            if (ctrl_info != null)
            {
                foreach (ToolController ti in ctrl_info)
                {
                    if (ti.tool != null)
                        ti.tool.HandleClickToolBoxButton();
                }
            }
            DeactivateTools();
            ctrl_info = null;
            tool_controllers.Clear();
        }
        /// <summary>
        /// Cancels, sets up the selection, then activates tools; this does nothing to tools if they
        /// are already active.
        /// </summary>
        public void StartupActivate()
        {
            ToolCancel();
            SceneLoader.Get<Selection>().Setup();
            ActivateTools();
        }

        /// <summary>
        /// Recomputes the global context from the tools the controllers hold. Without EDIT
        /// permission every controller is forced onto the default tool. The flags are ORed over all
        /// controllers, so one edit tool is enough to show the console viewer and stop animations.
        /// The referential object stays hidden in tutorial mode.
        /// </summary>
        private void AdjustContextForTools()
        {
            int default_tool = FindDefaultTool();

            if (!model.allowed_actions[(int)Permissions.ACTION.EDIT])
                foreach (ToolController tc in tool_controllers)
                    tc.SetSelectedTool(default_tool, grayedTools[default_tool].toolName);

            any_editing_tool = false;
            bool show_ref_obj = false;
            foreach (ToolController tc in tool_controllers)
            {
                ToolBase tool = tc.GetSelectedTool();
                any_editing_tool |= tool.IsEditTool();
                show_ref_obj |= tool.ShouldShowReferencial();
            }
            model.referentialObject.SetActive(show_ref_obj && !model.tutorial);

            if (consoleViewer != null)
                consoleViewer.gameObject.SetActive(any_editing_tool);

            if (any_editing_tool)
                T_Animation.DeactivateAnimations(true, false);
        }

        /// <summary>
        /// Returns the tool index to force when editing is not allowed. With no tutorial tool this
        /// is 0. Otherwise every controller first gets a ToolController, and the last icon whose
        /// prefab matches is found. Example: a match at index 3 with EDIT allowed sets every
        /// controller to 3 once, clears tutorialTool and returns 0. Without EDIT it returns 3 and
        /// keeps tutorialTool, so later calls force 3 again.
        /// </summary>
        private int FindDefaultTool()
        {
            int default_tool = 0;
            if (model.tutorialTool != null)
            {
                foreach (Controller ctrl in Baroque.GetControllers())
                    GetToolController(ctrl);
                for (int i = 0; i < grayedTools.Length; i++)
                    if (grayedTools[i].toolPrefab == model.tutorialTool)
                        default_tool = i;

                if (model.allowed_actions[(int)Permissions.ACTION.EDIT])
                {
                    foreach (ToolController tc in tool_controllers)
                        tc.SetSelectedTool(default_tool, grayedTools[default_tool].toolName);
                    model.tutorialTool = null;
                    default_tool = 0;
                }
            }
            return default_tool;
        }

        /// <summary>
        /// Moves controllers with no tool, or whose tool the predicate selects, onto tool 0 and
        /// activates it there, then refreshes the context.
        /// </summary>
        public void ChooseTeleportToolInsteadOfOtherTool(Func<ToolBase, bool> remove)
        {
            foreach (ToolController tc in tool_controllers)
            {
                if (tc.tool == null || remove(tc.tool))
                {
                    tc.SetSelectedTool(0, grayedTools[0].toolName);
                    tc.ActivateTool();
                }
            }

            AdjustContextForTools();
        }

        /// <summary>
        /// Saves the flat layout position and wraps it onto the arc. tool_xyz, the point used for
        /// hit-testing during drags, gets the vertical tweak, but the visible position does not.
        /// Example: local x = 0.1 gives an angle of 0.2 rad, so the icon sits at about (0.0993, y,
        /// -0.00997) and is turned about 11.5 degrees around Y.
        /// </summary>
        private void AdjustGrayTool(GrayTool grayedTool)
        {
            grayedTool.original_xyz = grayedTool.transform.localPosition;

            Quaternion rotation;
            Vector2 center_pos = grayedTool.original_xyz;
            Vector3 curve_pos = GetCurvingEffect(center_pos, out rotation);
            Vector3 tool_pos = curve_pos;
            tool_pos.y += grayedTool.tweakVerticalPosition;
            grayedTool.tool_xyz = tool_pos;
            grayedTool.transform.localPosition = curve_pos;
            grayedTool.transform.localRotation *= rotation;

            ChangeMaterialsToCustomShader(grayedTool.gameObject);
        }

        /// <summary>
        /// Maps each source material to its custom-shader copy, so icons that shared a material
        /// still share one after conversion.
        /// </summary>
        private Dictionary<Material, Material> mat_mapping = new Dictionary<Material, Material>();

        /// <summary>
        /// Toggles the inaccessible look and returns at once when the state is unchanged. The
        /// marker child is created once and found again by name on later calls. The tool's meshes
        /// and canvases are switched off, but the marker's own canvas is left alone.
        /// </summary>
        private void MakeGrayToolInaccessible(GrayTool grayedTool, bool inaccessible)
        {
            if (grayedTool.marked_inaccessible == inaccessible) return;

            Transform marker_tr = grayedTool.transform.Find("MarkAsInaccessible");
            if (inaccessible)
            {
                if (marker_tr == null)
                {
                    marker_tr = Instantiate(disabledMarkerPrefab, grayedTool.transform);
                    marker_tr.gameObject.name = "MarkAsInaccessible";
                    marker_tr.transform.localPosition = Vector3.zero;
                    marker_tr.transform.localRotation = Quaternion.identity;
                    // Cancels the tool's own Y scale, e.g. a tool scaled 0.5 gets a marker scaled
                    // 2.
                    float o_scale = 1f / grayedTool.transform.localScale.y;
                    marker_tr.transform.localScale = Vector3.one * o_scale;
                }
                marker_tr.gameObject.SetActive(true);

                grayedTool.SetExtensionToolName(" (not active)");
            }
            else
            {
                if (marker_tr != null)
                    marker_tr.gameObject.SetActive(false);

                grayedTool.SetExtensionToolName("");
            }

            foreach (MeshRenderer mr in grayedTool.GetComponentsInChildren<MeshRenderer>())
                mr.enabled = !inaccessible;

            // Exclude the canvas on marker_tr
            Canvas cv_disabled = marker_tr != null ? marker_tr.GetComponentInChildren<Canvas>() : null;

            foreach (Canvas cv in grayedTool.GetComponentsInChildren<Canvas>())
                if (cv != cv_disabled)
                    cv.enabled = !inaccessible;

            grayedTool.marked_inaccessible = inaccessible;
        }

        /// <summary>
        /// Places a copy of the prefab inside the given icon. Its Overlay and GrayTool components
        /// are stripped so the copy is only a visual, not a menu entry. It is centred and shrunk to
        /// 72 percent.
        /// </summary>
        public static void AddSmallerIconInsideUndoRedo(GrayTool grayedTool, GameObject smallerIconPrefab)
        {
            GameObject go = Instantiate(smallerIconPrefab, grayedTool.transform);
            Component cp;

            cp = go.GetComponent<Overlay>();
            if (cp != null)
                cp.DestroyComponent();

            cp = go.GetComponent<GrayTool>();
            if (cp != null)
                cp.DestroyComponent();

            go.transform.localPosition = Vector3.zero;
            go.transform.localScale *= 0.72f;
        }

        /// <summary>
        /// While the toolbox is open, each menu entry gets a PotentiallyShow call every physics
        /// step.
        /// </summary>
        private void FixedUpdate()
        {
            if (menuOptions != null)
            {
                foreach (var gt in menuOptions)
                    gt.PotentiallyShow();
            }
        }

        public ToolBase GetTool(int index) { return grayedTools[index].GetComponent<ToolBase>(); }
        /// <summary>
        /// Both controller lookups create and initialize a ToolController on first use.
        /// </summary>
        public ToolBase GetTool(Controller controller) { return GetToolController(controller).tool; }
        public GrayTool GetGrayTool(Controller controller) { return grayedTools[GetToolController(controller).selected_tool]; }

        /// <summary>
        /// Cancels the follow-tool state globally and then each controller's current operation.
        /// </summary>
        public void ToolCancel()
        {
            ToolBase.CancelFollowTool();
            foreach (var ts in tool_controllers)
                ts.Cancel();
        }

        /// <summary>
        /// Builds menuOptions only on the first call of an opening; each later call, made whenever
        /// the highlight changes, reuses the list and passes reused_options to EnsureSelected. Each
        /// submenu item is linked to its parent, bent onto the arc and appended unless it opts out.
        /// Then the icons are refreshed and the text hint is placed over the highlighted entry, or
        /// hidden.
        /// </summary>
        private void ShowGrayedTools()
        {
            bool reused_options = menuOptions != null;
            if (!reused_options)
            {
                menuOptions = new List<GrayTool>(grayedTools);
                selected_menu_option = null;
                for (int i = 0; i < grayedTools.Length; i++)
                    GetTool(i).PrepareMenuOptions((GrayTool grayedTool, GrayTool parentTool) =>
                    {
                        grayedTool.submenuFrom = parentTool;

                        AdjustGrayTool(grayedTool);
                        if (!grayedTool.dont_readd_to_menu_options)
                            menuOptions.Add(grayedTool);
                    });
            }

            foreach (var gt in menuOptions)
                gt.ToolBoxActivate();

            // The index may point past grayedTools into the submenu items.
            GrayTool selected_gt = selected_menu_option != null ? menuOptions[selected_menu_option.Value] : null;

            GrayTool.UpdateMaterialColorOnTopLevelTools(menuOptions, selected_gt);

            if (selected_gt == null)
            {
                textHint.SetActive(false);
                return; // ok
            }

            selected_gt.EnsureSelected(menuOptions, reused_options);

            textHint.SetActive(selected_gt.toolName != null);
            if (selected_gt.toolName != null)
            {
                textHint.transform.localPosition = selected_gt.transform.localPosition;
                textHint.transform.localRotation = selected_gt.transform.localRotation;
                if (selected_gt.toolNameAlternatePosition)
                {
                    // Offsets the hint 12.5 mm up and 55 mm back in its own rotated frame and
                    // tilts it 12 degrees.
                    textHint.transform.localPosition += textHint.transform.localRotation * new Vector3(0, +12.5e-3f, -5.5e-2f);
                    textHint.transform.localRotation *= Quaternion.Euler(-12, 0, 0);
                }
                textHint.GetComponentInChildren<Text>().text = selected_gt.toolName;
                textHint.GetComponentInChildren<Image>().color = selected_gt.textHintColor;
                // The coroutine captures the computed local position before the next line parks
                // the hint far away, so this order matters.
                StartCoroutine(AdjustLocalPosition(textHint.transform, textHint.transform.localPosition));
                textHint.transform.position = new Vector3(0, 2000, 0);
                // we adjust the local position after a fixed update to avoid
                // apparent darkening of the tool hint...
            }
        }
        /// <summary>
        /// Restores the saved local position one fixed update later.
        /// </summary>
        private static IEnumerator AdjustLocalPosition(Transform tr, Vector3 localpos)
        {
            yield return new WaitForFixedUpdate();
            tr.localPosition = localpos;
        }

        /// <summary>
        /// Destroys only the submenu items, the entries past grayedTools, because the top-level
        /// icons are permanent children. Nulling menuOptions then marks the toolbox closed for the
        /// drag, release and FixedUpdate code.
        /// </summary>
        private void HideGrayedTools()
        {
            if (menuOptions != null)
            {
                for (int i = grayedTools.Length; i < menuOptions.Count; i++)
                    menuOptions[i].DestroyGrayTool();
                menuOptions = null;
            }
            foreach (GrayTool gt in grayedTools)
                gt.ToolBoxDeactivate();
            textHint.SetActive(false);
        }

        /// <summary>
        /// A ToolController whose ctrl is still null is treated as new: it is listed, initialized
        /// and, if tools are currently active, activated at once, so late-appearing controllers
        /// match the others.
        /// </summary>
        private ToolController GetToolController(Controller ctrl)
        {
            ToolController result = ctrl.GetAdditionalData(ref ctrl_info);
            if (result.ctrl == null)
            {
                tool_controllers.Add(result);
                result.Initialize(this, ctrl);
                if (tools_activated)
                    result.ActivateTool();
            }
            return result;
        }

        /// <summary>
        /// Pointers are cleared on every call, but overlays and tools are activated only on the
        /// inactive-to-active transition.
        /// </summary>
        private void ActivateTools()
        {
            foreach (var controller in Baroque.GetControllers())
                controller.SetPointer(null);
            cursor_transform = null;

            if (!tools_activated)
            {
                ToolBase.ActivateOverlays();
                foreach (var ts in tool_controllers)
                    ts.ActivateTool();
                tools_activated = true;
            }
        }

        /// <summary>
        /// Shows the selected tool's prefab as the pointer only for an accessible top-level tool;
        /// submenu or inaccessible entries pass null to SetPointer.
        /// </summary>
        private void ShowCursor(Controller ctrl)
        {
            if (selected_menu_option == null)
            {
                cursor_transform = null;
                ctrl.SetPointer(null);
            }
            else
            {
                GameObject cur_prefab = null;
                if (selected_menu_option.Value < grayedTools.Length)
                {
                    GrayTool gt = grayedTools[selected_menu_option.Value];
                    if (!gt.marked_inaccessible)
                        cur_prefab = gt.toolPrefab.gameObject;
                }
                cursor_transform = ctrl.SetPointer(cur_prefab);
            }
        }

        /// <summary>
        /// The tool teardown runs only when tools were active, but pointers and controller hints
        /// are cleared on every call.
        /// </summary>
        private void DeactivateTools()
        {
            if (tools_activated)
            {
                tools_activated = false;
                ToolBase.DeactivateOverlays();
                ToolBase.CancelFollowTool();
                foreach (var ts in tool_controllers)
                    ts.DeactivateTool();
            }

            foreach (var controller in Baroque.GetControllers())
            {
                controller.SetPointer(null);
                controller.SetControllerHints(null, null, null, null, null, null);
            }
            cursor_transform = null;
        }

        /// <summary>
        /// Does nothing while the toolbox is open; in that case LeaveToolBox later activates tools
        /// anyway.
        /// </summary>
        public void ReactivateTools()
        {
            if (tools_activated)
            {
                DeactivateTools();
                ActivateTools();
            }
        }

        /// <summary>
        /// Picks the test that marks icons inaccessible. When viewing a cloud model, every edit
        /// tool is marked and the name list is ignored. Otherwise names are matched against the
        /// tool's class name, and null marks none. Icons without a ToolBase are left untouched.
        /// When editing is forbidden or a tutorial tool is pending, the tools are cancelled and the
        /// context is recomputed.
        /// </summary>
        public void UpdateAllowedActions(string[] inaccessible_names = null)
        {
            Func<ToolBase, bool> test_inaccessible_name;

            if (!SceneLoader.Get<NetworkConn>().IsViewingCloudModel())
            {
                if (inaccessible_names == null)
                {
                    test_inaccessible_name = tb => false;
                }
                else
                {
                    // Matching is exact and case-sensitive on Type.Name, which has no namespace,
                    // e.g. "T_Scale".
                    HashSet<string> isn = new HashSet<string>(inaccessible_names.ToArray());
                    test_inaccessible_name = tb => isn.Contains(tb.GetType().Name);
                }
            }
            else
            {
                test_inaccessible_name = tb => tb.IsEditTool();
            }

            foreach (GrayTool gt in grayedTools)
            {
                ToolBase toolbase = gt.GetComponent<ToolBase>();
                if (toolbase != null)
                    MakeGrayToolInaccessible(gt, test_inaccessible_name(toolbase));
            }

            if (!model.allowed_actions[(int)Permissions.ACTION.EDIT] || model.tutorialTool != null)
            {
                ToolCancel();
                AdjustContextForTools();
                ReactivateTools();
            }

            // Passing true also finds a T_Select on an inactive object.
            GrayTool undo_gt = GetComponentInChildren<T_Select>(true).undoPrefab;
            string undo_name = undo_gt.toolName;
            if (model.allowed_actions[(int)Permissions.ACTION.UNDO])
                undo_gt.SetExtensionToolName("");
            else
                undo_gt.SetExtensionToolName(" (disabled)");
        }

        /// <summary>
        /// Unless only orientation or animation changed, it stops animations and drops the local
        /// selections of the scale and copy-along-spline tools.
        /// </summary>
        public void ModelWasUpdated(bool orient_anim_only = false)
        {
            if (!orient_anim_only)
            {
                T_Animation.DeactivateAnimations(true, true);
                T_Scale.DeactivateLocalSelection();
                T_CopyAlongSpline.DeactivateLocalSelection();
            }
        }

        /// <summary>
        /// All three must hold: EDIT permission, textures fully loaded and the selection ready.
        /// </summary>
        public bool CanShowMenuNow()
        {
            return model.allowed_actions[(int)Permissions.ACTION.EDIT] &&
                           model.geometry.textures_complete &&
                           Selection.IsReady();
        }

        /// <summary>
        /// Always cancels the current operation and notifies the controller's current tool, even
        /// when the menu cannot open. Opening then deactivates tools, resets the drag origin and
        /// shift, scales the toolbox from settings and shows icons and cursor. In fixed mode it
        /// places the toolbox once. The immediate drag call positions everything before the first
        /// real drag event.
        /// </summary>
        private void Gt_onToolBoxDown(Controller controller)
        {
            if (ToolBase.ControllersUpdateWasSuspended())
                return;

            ToolCancel();
            ToolController ctrl = GetToolController(controller);
            if (ctrl.tool != null)
                ctrl.tool.HandleClickToolBoxButton();

            if (!CanShowMenuNow())
                return;
            
            DeactivateTools();
            previousControllerPos = controller.position;
            shift = new Vector2(0f, -0.07f);
            transform.localScale = Vector3.one * SettingsOptions.GetToolboxSize();
            ShowGrayedTools();
            ShowCursor(controller);
            // Start time for the icon growth animation in fixed mode.
            toolbox_initial_time = Timed.time;
            toolbox_fixed_in_space = SettingsOptions.GetToolboxFixed();
            if (toolbox_fixed_in_space)
                MoveToolboxToFixedPosition(controller);
            Gt_onToolBoxDrag(controller);
            ToolBase.RemoveTextOnControllers();
        }

        /// <summary>
        /// Returns a yaw angle in degrees. The controller's forward vector is turned by the
        /// rotation that takes (0, 1.2, 0) minus the unit head-to-controller direction onto world
        /// up, and the yaw of the result is read. It returns 0 when the controller is at the head
        /// position.
        /// </summary>
        private float GetControllerMainEulerAngle(Controller controller)
        {
            var controllerCameraForward = controller.transform.forward;
            var vectorCamWorldToTool = (controller.position - Baroque.GetHeadTransform().position);
            if ((vectorCamWorldToTool).sqrMagnitude < 1e-9)
                return 0;

            var vectorFromToolToWorldUp = new Vector3(0.0f, 1.2f, 0.0f) - vectorCamWorldToTool.normalized;
            if (vectorFromToolToWorldUp.sqrMagnitude < 1e-9)
                return 0;

            Quaternion rotateHorizonUpToVertical = Quaternion.FromToRotation(vectorFromToolToWorldUp, Vector3.up);

            var rotatedCameraForward = rotateHorizonUpToVertical * controllerCameraForward;
            return Quaternion.LookRotation(rotatedCameraForward).eulerAngles.y;
        }

        /// <summary>
        /// Places the fixed toolbox once, yaw only; with the starting shift of (0, -0.07) its
        /// origin lands 7 cm above the controller in world Y.
        /// </summary>
        private void MoveToolboxToFixedPosition(Controller controller)
        {
            var knobToSceneComponent = GetControllerMainEulerAngle(controller);
            CheckFinite.Check(knobToSceneComponent);
            Quaternion rot = Quaternion.Euler(0, knobToSceneComponent, 0);
            transform.rotation = rot;
            transform.position = controller.position - (Vector3)shift;
        }
        
        BaroqueUI.Timed.Time toolbox_initial_time;
        bool toolbox_fixed_in_space;

        /// <summary>
        /// Scales icons from half size toward full size with tweak = 1 - 0.5 * exp(-60 t): at t = 0
        /// it is 0.5, and at t = 0.05 s it is about 0.975. An original_size of 0 means not yet
        /// captured, and it is captured on the first call.
        /// </summary>
        private void GrowToolboxIcons()
        {
            float diff_t = Timed.time - toolbox_initial_time;
            float tweak = Mathf.Lerp(1.0f, 0.5f, Mathf.Exp(-diff_t * 60.0f));

            foreach (var result in menuOptions)
            {
                if (result.original_size == 0)
                    result.original_size = result.transform.localScale.y;
                result.transform.localScale = Vector3.one * (result.original_size * tweak);
            }
        }

        /// <summary>
        /// Adds the controller's movement since the last call, taken in the toolbox's yaw frame, to
        /// shift, then moves the toolbox so it follows the controller. The returned point equals
        /// GetCurvingEffect(shift), because sine is odd and cosine even. It is therefore the
        /// controller's position on the arc, in the same space as each entry's tool_xyz.
        /// </summary>
        private Vector3 MoveToolbox(Controller controller)
        {            
            var knobToSceneComponent = GetControllerMainEulerAngle(controller);
            CheckFinite.Check(knobToSceneComponent);
            Quaternion rot = Quaternion.Euler(0, knobToSceneComponent, 0);
            if (!CheckFinite.IsFinite(shift)) shift = Vector2.zero;
            // The test below is written as !(magnitude < 5), so a NaN magnitude also resets the
            // step to zero.
            Vector3 diff = controller.position - previousControllerPos;
            if (!(diff.magnitude < 5)) diff = Vector3.zero; // suppress spurious very large shifts at start of move. 5 means 5 meters.
            CheckFinite.Check(diff);

            float tool_selection_ui_frame_scale = transform.localScale.y; // frame-shrink appropriate for amount of articulation produced by shift by controller
            // Example: with a toolbox scale of 0.5, a 1 cm hand movement adds 2 cm to shift.
            diff /= tool_selection_ui_frame_scale;

            // The horizontal gain grows with speed and caps at 1 m/s: 1.0 at rest, about 1.22 at
            // 0.5 m/s, and 1.5 at 1 m/s or faster.
            float controller_speed = Mathf.Pow(1.5f, controller.velocity.magnitude < 1 ? controller.velocity.magnitude : 1);
            shift.x += Vector3.Dot(rot * Vector3.right, diff) * controller_speed;
            shift.y += Vector3.Dot(rot * Vector3.up, diff);

            Quaternion xyz_curve;
            var xyz = GetCurvingEffect(-shift, out xyz_curve);
            CheckFinite.Check(shift);

            previousControllerPos = controller.position;
            
            Vector3 xyz1 = new Vector3(xyz.x, xyz.y, 0.007f - xyz.z) * tool_selection_ui_frame_scale;
            Quaternion rot2 = rot * xyz_curve;
            transform.rotation = rot2;
            transform.position = controller.position + rot2 * xyz1;

            // replicate the shear effect we get when the toolbox is in curved rotation mode
            xyz.x = -xyz.x;
            xyz.y = -xyz.y;
            return xyz;
        }

        /// <summary>
        /// Projects the controller onto the arc in toolbox space. The arc is a circle of radius 0.5
        /// centred 0.5 behind the origin, so z is shifted to that centre, x and z are rescaled to
        /// radius 0.5, and y is kept. Points near or behind the centre, or farther than about 0.714
        /// or nearer than 0.25 from it (f outside 0.7..2), return (0, 0, -100), far from every
        /// entry. Example: local (0.1, 0, 0.1) gives radius 0.608, f 0.822 and a result of (0.082,
        /// 0, -0.007).
        /// </summary>
        private Vector3 ComputeShiftFromFixedToolbox(Controller controller)
        {
            Vector3 ret = new Vector3(0, 0, -100);

            Vector3 p = transform.InverseTransformPoint(controller.position);

            if (p.z < -0.5f + 5e-3f)
                return ret;
            p.z += 0.5f;
            // target distance is 0.5
            float f = 0.5f / new Vector2(p.x, p.z).magnitude;

            // lets assume we are in the allowed frustum..
            if (f < 0.7f || f > 2f) // allowed values for f
                return ret;
            p.x *= f;
            p.z *= f;
            p.z -= 0.5f;

            return p;
        }

        /// <summary>
        /// Hit-tests the controller against every visible entry and moves the highlight. The limit
        /// is 45 mm in fixed mode and 30 mm otherwise. The current entry's squared distance is
        /// multiplied by 0.7, so it holds on slightly longer. Storing 1.01 times the best distance
        /// makes a later entry win only by beating it by more than 1 percent.
        /// </summary>
        private void Gt_onToolBoxDrag(Controller controller)
        {
            if (menuOptions == null)
                return;

            if (ToolBase.ControllersUpdateWasSuspended())
            {
                // Leave the toolbox mode
                LeaveToolBox();
                return;
            }

            Vector3 xyz;

            if (toolbox_fixed_in_space)
            {
                GrowToolboxIcons();
                xyz = ComputeShiftFromFixedToolbox(controller);
            } else
            {
                xyz = MoveToolbox(controller);
            }

            int? nextSelectedTool = null;
            float closest2 = float.PositiveInfinity;
            float closest_to_visible_2 = float.PositiveInfinity;
            // Example with a moving toolbox: the highlighted entry at 35 mm gives 1225 mm squared
            // times 0.7, about 857, under the 900 limit, so it stays highlighted.
            float distance2_max = toolbox_fixed_in_space ? 45e-3f * 45e-3f : 30e-3f * 30e-3f;

            Action<int, float> VerifyDistance = (i, reduction_factor) =>
            {
                if (menuOptions[i].fully_hidden)
                    return;

                var dist = (xyz - GetToolXYZ(menuOptions[i])).sqrMagnitude;

                if (dist < closest_to_visible_2 && menuOptions[i].gameObject.activeSelf)
                    closest_to_visible_2 = dist;

                if (i == selected_menu_option)
                    dist *= reduction_factor;

                if (dist > distance2_max)
                    return;

                if (dist < closest2)
                {
                    nextSelectedTool = i;
                    closest2 = dist * 1.01f;
                }
            };

            for (int i = 0; i < menuOptions.Count; i++)
                VerifyDistance(i, 0.7f);

            // When nothing is in range, the current entry is retried with a stronger factor. 0.45
            // stretches the 30 mm limit to about 45 mm, and 0.15 to about 77 mm. If that also
            // fails, the highlight is still kept while any active entry lies within 75 mm.
            if (nextSelectedTool == null && selected_menu_option != null)
            {
                var menuOption = menuOptions[selected_menu_option.Value];
                VerifyDistance(selected_menu_option.Value, menuOption.executeCmd != null && menuOption.onSelectMat == null ? 0.45f : 0.15f);
                if (nextSelectedTool == null && closest_to_visible_2 < 75e-3f * 75e-3f)
                    nextSelectedTool = selected_menu_option;
            }

            // A haptic pulse fires only when landing on an entry, not when the highlight clears;
            // the icons and cursor are then rebuilt for the new highlight.
            if (nextSelectedTool != selected_menu_option)
            {
                if (nextSelectedTool != null)
                    controller.HapticPulse(500);
                selected_menu_option = nextSelectedTool;
                ShowGrayedTools();
                ShowCursor(controller);
            }
        }

        /// <summary>
        /// Hiding first nulls menuOptions, then the context is recomputed from the controllers'
        /// tools before they are reactivated.
        /// </summary>
        private void LeaveToolBox()
        {
            HideGrayedTools();
            AdjustContextForTools();
            ActivateTools();
        }

        /// <summary>
        /// On release, an accessible top-level entry becomes this controller's tool, and an
        /// accessible submenu entry is only reported by name. An inaccessible entry just closes the
        /// toolbox. executeCmd runs after LeaveToolBox, so the command sees the toolbox closed and
        /// tools active.
        /// </summary>
        private void Gt_onToolBoxUp(Controller controller)
        {
            if (menuOptions == null)
                return;

            GrayTool exec_command = null;

            if (selected_menu_option != null)
            {
                int sel_opt = selected_menu_option.Value;
                var menuOption = menuOptions[sel_opt];
                exec_command = menuOption;
                if (!menuOption.marked_inaccessible)
                {
                    if (sel_opt >= grayedTools.Length)
                        ToolController.ReportTool(controller, menuOption.toolName);

                    if (sel_opt < grayedTools.Length)
                    {
                        ToolController ctrl2 = GetToolController(controller);
                        ctrl2.ForceSwitching();
                        ctrl2.SetSelectedTool(sel_opt, menuOption.toolName);
                    }
                }
                else
                    exec_command = null;
            }
            LeaveToolBox();
            if (exec_command != null && exec_command.executeCmd != null)
                exec_command.executeCmd(controller);
        }

        /// <summary>
        /// Climbs submenuFrom links to the top-level icon and assigns its index to the controller.
        /// If that icon is not in grayedTools, nothing is assigned, but the context is still
        /// refreshed and tools reactivated.
        /// </summary>
        public void ChangeSelectedTool(Controller controller, GrayTool gt)
        {
            while (gt.submenuFrom != null)
                gt = gt.submenuFrom;

            for (int i = 0; i < grayedTools.Length; i++)
                if (grayedTools[i] == gt)
                    GetToolController(controller).SetSelectedTool(i, gt.toolName);
            AdjustContextForTools();
            ReactivateTools();
        }

        /// <summary>
        /// Only materials using the Standard shader are swapped, inactive renderers included.
        /// Assigning the edited array back is what applies the change, and the cache means each
        /// source material is copied once.
        /// </summary>
        private void ChangeMaterialsToCustomShader(GameObject go)
        {
            Shader standardShader = Shader.Find("Standard");
            foreach (var renderer in go.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i].shader != standardShader)
                        continue;

                    Material new_mat;
                    if (!mat_mapping.TryGetValue(materials[i], out new_mat))
                    {
                        new_mat = new Material(materials[i]);
                        new_mat.shader = customShader;
                        mat_mapping[materials[i]] = new_mat;
                    }
                    materials[i] = new_mat;
                }
                renderer.sharedMaterials = materials;
            }
        }

        /// <summary>
        /// Radius of the arc the toolbox icons are wrapped onto, in unscaled toolbox units.
        /// </summary>
        const float CURVING_EFFECT = 0.5f;

        /// <summary>
        /// Wraps a flat point onto a vertical cylinder of radius 0.5 whose front touches the
        /// origin. x is taken as arc length, y is kept, and the rotation is the matching yaw.
        /// Example: x = 0.785 is a quarter turn, giving (0.5, y, -0.5) and 90 degrees.
        /// </summary>
        private Vector3 GetCurvingEffect(Vector2 position, out Quaternion rotation)
        {
            float angle = position.x / CURVING_EFFECT;
            rotation = Quaternion.Euler(0, angle * Mathf.Rad2Deg, 0);
            return new Vector3(
                CURVING_EFFECT * Mathf.Sin(angle),
                position.y,
                CURVING_EFFECT * (Mathf.Cos(angle) - 1));
        }

        private Vector3 GetToolXYZ(GrayTool grayedTool)
        {
            return grayedTool.tool_xyz;
        }

        /// <summary>
        /// Writes overlays for the active menu entries, then for the cursor if it carries an
        /// Overlay; this writes nothing while the toolbox is closed, since the cursor is cleared on
        /// close.
        /// </summary>
        public void SerializeOverlays(ISerialization ser)
        {
            if (menuOptions != null)
            {
                foreach (var gt in menuOptions)
                    if (gt.gameObject.activeSelf)
                        gt.SerializeOverlayWithId(ser);
            }

            if (cursor_transform != null)
            {
                Overlay ov = cursor_transform.GetComponent<Overlay>();
                if (ov != null)
                    ov.SerializeOverlayWithId(ser);
            }
        }

    }
}

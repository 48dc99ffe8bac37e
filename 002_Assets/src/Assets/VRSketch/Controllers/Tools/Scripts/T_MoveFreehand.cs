/*
 * Moves or copies selected faces, edges or groups so that they follow the controller's pose
 * freehand, or drags a section plane. On hover it picks the closest item and shows a hint. On
 * press, StartMovement collects what to move, hides the originals in move mode, and builds a
 * temporary shadow object for groups. Each drag frame rebuilds freehand_matrix from the controller
 * pose relative to the start pose, and draws overlays with it. For a single group that matrix is
 * also snapped against nearby faces found by a background search. Accepting sends a command list
 * to ExecuteOp, and in copy mode the drag can continue for further copies. A lone group can
 * instead be dropped into a physics fall, and the pose where it comes to rest becomes the final
 * matrix.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;




namespace VRSketch4
{
    public class T_MoveFreehand : ToolBase
    {

        /// <summary>
        /// Pointer shown while in copy mode; its game object is also the icon for the prebuilt copy
        /// command in InitializeTool.
        /// </summary>
        public O_Pointer copyIcon;

        /// <summary>
        /// Colour for overlays and blinking feedback in move mode.
        /// </summary>
        public Material moveMat;
        /// <summary>
        /// Colour for overlays in copy mode.
        /// </summary>
        public Material copyMat;
        /// <summary>
        /// Outline colour for faces drawn as whole polygons.
        /// </summary>
        public Material blackMat;
        /// <summary>
        /// Outline colour for the face a group is snapping to.
        /// </summary>
        public Material outlineSnappingMat;
        /// <summary>
        /// Prefab handed to TransferTemporarilyAllContent when moving groups, where the originals
        /// are hidden.
        /// </summary>
        public MeshFilter groupsMoveMeshPrefab;
        /// <summary>
        /// Prefab handed to TransferTemporarilyAllContent when copying groups, where the originals
        /// stay visible.
        /// </summary>
        public MeshFilter groupsCopyMeshPrefab;



        /// <summary>
        /// Restores any temporarily hidden geometry and destroys a pending freefaller.
        /// </summary>
        override public void HandleClickToolBoxButton()
        {
            ShowAllGeometry();
        }


        /// <summary>
        /// Faces and edges being moved; set in StartMovement and nulled in HandleCancel, which
        /// makes CouldFreeFall and WillContinue return false.
        /// </summary>
        private List<T_Rotate.MoveFaceOrEdge> move_faces_or_edges;
        /// <summary>
        /// Groups being moved; a count of exactly one, with no faces or edges, enables snapping and
        /// freefall.
        /// </summary>
        private List<GroupGeometry> move_subgroups;
        /// <summary>
        /// True when a selection existed at press time; accepting then uses the KeepSelected
        /// variant of the apply command.
        /// </summary>
        private bool keep_selected;
        /// <summary>
        /// Copy or move mode; toggled by scroll up or the menu, and reset to move in
        /// SwitchToToolOnController.
        /// </summary>
        private bool copy;
        private bool lock_z;
        /// <summary>
        /// Controller pose at the start of the drag; ComputeFreehandMatrix measures the motion
        /// relative to it, and a freefall pick-up rewrites it.
        /// </summary>
        private Vector3d freehand_start_position;
        private Quaternion freehand_start_orientation;
        /// <summary>
        /// Rigid transform applied to everything being moved; rebuilt every drag frame and sent
        /// with the move command on accept.
        /// </summary>
        private Matrix4x4 freehand_matrix;
        /// <summary>
        /// Temporary copy of the moved groups' content; during a fall it is owned by freefaller and
        /// this field is null.
        /// </summary>
        private GameObject groups_shadow;
        /// <summary>
        /// Non-null when the drag moves a section plane instead of geometry.
        /// </summary>
        private T_SectionPlane.SelectSectionPlane drag_section_plane;
        private FreeFaller freefaller;
        /// <summary>
        /// Set when a falling group was picked up by the other controller, so HandleDrag follows
        /// that one.
        /// </summary>
        private bool switched_controllers;
        /// <summary>
        /// Freefall request from scroll down or the menu; only acted on in HandleDrag when
        /// CouldFreeFall is true.
        /// </summary>
        private bool ask_for_freefall;
        /// <summary>
        /// Set after the first accept in copy mode; blocks mode toggling and makes ExecuteMove copy
        /// the last copied entities again.
        /// </summary>
        private bool is_already_continuing;
        /// <summary>
        /// Result holder shared between the background face search and the main thread; guarded by
        /// locking on the object itself.
        /// </summary>
        private FacesNearCenters faces_near_centers;
        /// <summary>
        /// Snapped faces from the previous frame, indexed by box side; used to report only changes.
        /// </summary>
        private FaceGeometry[] prev_faces_near_centers;
        private BkgndThread.Dispatcher dispatcher_group_borders = new BkgndThread.Dispatcher();



        /// <summary>
        /// Chooses the overlay pointer for the current mode.
        /// </summary>
        O_Pointer GetPointer()
        {
            return copy ? copyIcon : GetComponent<GrayTool>().toolPrefab;
        }

        /// <summary>
        /// Returns true only when the trigger is pressed this frame and StartMovement accepted the
        /// hovered item. Bit 0 of the search mask is added only in copy mode.
        /// </summary>
        override protected bool HandleHover(BaroqueUI.Controller ctrl)
        {
            int mask = 1 << 3 | 1 << 5 | 1 << 7;
            if (copy) mask |= 1 << 0;
            var closest = ToolBase.FindClosest(ctrl, mask);

            AlignmentHapticFeedback(closest, ctrl, true);

            string txt;
            Selection.SelectGroup group = null;

            var has_sel = selection.HasSelection();
            // A section plane gets its own hint; everything else is described as a freehand move
            // of the selection, face, edge or hovered item.
            if (!(closest is T_SectionPlane.SelectSectionPlane)) {
                if (!has_sel)
                    FlashFlat(ctrl, closest, Selection.SELECTED_COLOR);
                txt = "freehand move ";
                if (has_sel)
                    txt = txt + "selection" + closest.GetText(" from ");
                else if (closest is Selection.SelectOnFace)
                    txt += "face";
                else if (closest is Selection.SelectAlongEdge)
                    txt += "edge";
                else
                    txt = closest.GetText(txt);
                // Picks the group for the gravity highlight: the hovered group, or else the only
                // selected item if it is a group; locked groups get none.
                if (closest is Selection.SelectGroup)
                    group = (Selection.SelectGroup)closest;
                else if (selection.currently_selected.Count == 1)
                    group = selection.currently_selected[0] as Selection.SelectGroup;
                if (group != null && group.IsLocked())
                    group = null;
            }
            else {
                FlashFlat(ctrl, closest, Selection.SELECTED_COLOR);
                txt = "move section plane";
            }

            OverlayPointer(closest.GetPoint(), GetRot(ctrl), GetPointer());
            CustomHintSticky(ctrl, closest, txt);

            if (group != null)
                ApplyHighVisGravity3(ctrl.position, !has_sel);
            else
                ClearHighVisGravity3();

            // PressDown is tested first, so StartMovement runs only on a press.
            return PressDown(ctrl) && StartMovement(ctrl, closest);
        }

        /// <summary>
        /// Prepares the drag state and returns whether the drag starts. A vertex is handed to
        /// T_Move on a later one-shot event, and only if no tool is in use and the controller is
        /// ready; false is returned so this tool does not start.
        /// </summary>
        bool StartMovement(BaroqueUI.Controller ctrl, Selection.Select closest)
        {
            if (closest is Selection.SelectVertex closest_vertex) {
                SceneLoader.OneShotEvent(() => {
                if (GetCurrentlyUsedTool() == null && ctrl.isReady) {
                    var tool_move = FindTool<T_Move>();
                    if (tool_move.StartMovementOfSingleVertex(ctrl, closest_vertex))
                        StartUsingTool(tool_move, ctrl, false);
                }});
                return false;
            }

            // Resets the per-drag flags and records the start pose that ComputeFreehandMatrix
            // compares against.
            switched_controllers = false;
            ask_for_freefall = false;
            is_already_continuing = false;
            freehand_start_position = GetPos(ctrl);
            freehand_start_orientation = GetRot(ctrl);
            drag_section_plane = null;
            // Section planes get empty lists, so CouldFreeFall and WillContinue are false, and
            // nothing is hidden.
            if (closest is T_SectionPlane.SelectSectionPlane) {
                drag_section_plane = (T_SectionPlane.SelectSectionPlane)closest;
                move_subgroups = new List<GroupGeometry>();
                move_faces_or_edges = new List<T_Rotate.MoveFaceOrEdge>();
                return true;
            }
            // With no selection, pointing at empty space starts nothing.
            if (!selection.HasSelection() && closest is Selection.SelectVoid) {
                return false;
            }

            List<T_Rotate.MoveFaceOrEdge> lst1;
            List<GroupGeometry> lst2;
            // FindWhatToMove fills both lists; if both are empty there is no drag.
            T_Rotate.FindWhatToMove(closest, out lst1, out lst2);
            if (lst1.Count == 0 && lst2.Count == 0) {   // nothing found to move
                return false;
            }
            move_subgroups = lst2;
            move_faces_or_edges = lst1;
            keep_selected = selection.HasSelection();
            StartMovementForMoveOrCopy();
            return true;
        }

        /// <summary>
        /// Sets up the hiding and the shadow for the current mode. It is also called again when the
        /// mode flips mid-drag; ShowAllGeometry first undoes the previous setup, so switching modes
        /// does not stack hidden or shadow objects.
        /// </summary>
        void StartMovementForMoveOrCopy()
        {
            ShowAllGeometry();
            if (drag_section_plane != null)
                return;

            // In move mode the originals are hidden, including the vertices marked in point_moves;
            // in copy mode they stay visible.
            if (!copy) {
                HashSet<FaceEdgeDefinition> defs = new HashSet<FaceEdgeDefinition>();
                foreach (var fd in move_faces_or_edges)
                {
                    defs.Add(fd.fedef);
                    HideTemporarilyIgnoreVertices(fd.fedef, fd.point_moves);
                }
                HideTemporarily(defs);

                TransferTemporarilyGroups(groupsMoveMeshPrefab, hide: true);
            }
            else {
                TransferTemporarilyGroups(groupsCopyMeshPrefab, hide: false);
            }

            UpdateTextOnControllers();
            ApplyGravityRows();
        }

        /// <summary>
        /// At present only clears the gravity highlight.
        /// </summary>
        void ApplyGravityRows()
        {
            ClearHighVisGravity3();
        }

        void ClearHighVisGravity3()
        {
            Shader.SetGlobalVector("HighVisGravity3", Vector4.zero);
        }

        /// <summary>
        /// Sets the global HighVisGravity3 shader vector to (f, -f*y, 2, 0), with f 100 for the
        /// icon-only case and 20 otherwise. For example, a controller at y 1.5 in the non-icon case
        /// gives (20, -30, 2, 0).
        /// </summary>
        void ApplyHighVisGravity3(Vector3 ctrl_position, bool for_icon_only = false)
        {
            float f = for_icon_only ? 100 : 20;
            Shader.SetGlobalVector("HighVisGravity3",
                                   new Vector4(f, -f * ctrl_position.y, 2, 0));
        }

        /// <summary>
        /// Wheel labels: the current mode next to the up arrow, and FALL next to the down arrow
        /// only when a fall is possible.
        /// </summary>
        void UpdateTextOnControllers()
        {
            string txt = "<right!><size=90>";
            txt += copy ? "copy" : "move";
            txt += "</size> ▲   \n";
            if (CouldFreeFall())
                txt += "<size=90><i>FALL</i></size> ";
            txt += "▼   ";

            SetTextOnControllersWithWheel(txt);
        }

        override protected string GetStatToolName() {
            return drag_section_plane != null ? "T_MoveFreehandSectionPlane" : "T_MoveFreehand";
        }

        /// <summary>
        /// Ignored while falling. Scroll up flips the mode unless a copy drag is already
        /// continuing, and redoes the setup only while the tool is in use. Scroll down only records
        /// a freefall request while the tool is in use.
        /// </summary>
        override protected void MoveScrollWheel(bool up)
        {
            if (freefaller != null)
                return /* ignored */;

            if (up) {
                /* scroll up: toggle the mode */
                if (!is_already_continuing) {
                    copy = !copy;
                    var ctrl = GetControllerUsingTool();
                    if (ctrl != null)
                        StartMovementForMoveOrCopy();
                }
            }
            else {
                /* scroll down: ask for freefall while dragging */
                ask_for_freefall = GetControllerUsingTool() != null;
            }
        }

        /// <summary>
        /// Menu version of the mode switch; it is a no-op for the current mode, and it also skips
        /// the re-setup while a group is falling.
        /// </summary>
        void SwapMoveCopy(bool to_copy)
        {
            if (copy == to_copy || is_already_continuing)
                return;
            copy = to_copy;
            if (GetControllerUsingTool() != null && freefaller == null)
                StartMovementForMoveOrCopy();
        }

        /// <summary>
        /// Destroys the shadow, restores geometry hidden by the base tool, destroys any freefaller
        /// object and clears the highlight. The freefaller test uses Unity's object-to-bool check.
        /// </summary>
        void ShowAllGeometry()
        {
            if (groups_shadow != null) {
                groups_shadow.DestroyGameObjectImmediate();
                groups_shadow = null;
            }
            ToolBase.ShowAllGeometry();
            if (freefaller)
                freefaller.gameObject.DestroyGameObject();
            freefaller = null;
            ClearHighVisGravity3();
        }

        /// <summary>
        /// Builds groups_shadow only when groups are moved. When a fall is possible, the single
        /// group is passed as the last argument, the hide flag is passed twice, and the numeric
        /// argument is 25000 instead of 100000.
        /// </summary>
        void TransferTemporarilyGroups(MeshFilter groups_prefab, bool hide)
        {
            if (move_subgroups.Count > 0) {
                if (CouldFreeFall())
                    groups_shadow = TransferTemporarilyAllContent(
                        move_subgroups, groups_prefab, 25000, hide, hide, move_subgroups[0]);
                else
                    groups_shadow = TransferTemporarilyAllContent(
                        move_subgroups, groups_prefab, 100000, hide, false, null);
            }
        }

        /// <summary>
        /// Builds a matrix that rotates by the change in controller rotation and maps the start
        /// grip point onto the current controller position. Example: start (0,1,0), no rotation,
        /// controller now at (0.2,1,0): translation is (0.2,1,0) - (0,1,0) = (0.2,0,0).
        /// </summary>
        void ComputeFreehandMatrix(BaroqueUI.Controller follow_ctrl)
        {
            var ctrl_rotation = GetRot(follow_ctrl);
            var rotation = ctrl_rotation * Quaternion.Inverse(freehand_start_orientation);

            // With the vertical axis kept, only the horizontal heading of the rotated forward
            // vector is used, so the result has no tilt.
            if (lock_z) {
                var v = rotation * Vector3.forward;
                v.y = 0;
                rotation = Quaternion.LookRotation(v);
            }

            var old_start_position = rotation * (Vector3)freehand_start_position;
            var ctrl_position = (Vector3)GetPos(follow_ctrl) - old_start_position;

            freehand_matrix = Matrix4x4.TRS(ctrl_position, rotation, Vector3.one);

            // Snapping runs only for a lone group; the haptic pulse fires when the set of snapped
            // faces changes.
            if (move_faces_or_edges.Count == 0 && move_subgroups.Count == 1 &&
                    AdjustFreehandPositionRotation(GetPos(follow_ctrl)))
                SendHapticPulse(follow_ctrl, false);
        }

        override protected void HandleDrag(BaroqueUI.Controller follow_ctrl, BaroqueUI.Controller other_ctrl = null)
        {
            overlay_selection_color = Color.clear;

            // While falling, physics drives the pose instead of the controller.
            if (freefaller != null) {
                HandleDragWhileFreefalling(follow_ctrl, other_ctrl);
                return;
            }

            if (switched_controllers && other_ctrl != null)
                follow_ctrl = other_ctrl;

            OverlayPointer(GetPos(follow_ctrl), GetRot(follow_ctrl), GetPointer());

            ComputeFreehandMatrix(follow_ctrl);
            Matrix4x4d freehand_matrix_d = freehand_matrix;
            // The section plane receives the matrix and handles its own display.
            if (drag_section_plane != null) {
                drag_section_plane.MoveHandleDrag(freehand_matrix_d);
                return;
            }

            Material mat = copy ? copyMat : moveMat;

            // Black edges outline whole moved faces; the mode colour is used for partial edges,
            // cylinders and faces.
            var instanced_edges_black = OverlayInstanced<O_InstancedEdges>(
                selection.instancedEdgesPrefab, blackMat);
            var instanced_edges = OverlayInstanced<O_InstancedEdges>(
                selection.instancedEdgesPrefab, mat);
            var instanced_cylinders = OverlayInstanced<O_InstancedCylinders>(
                selection.instancedCylindersPrefab, mat);
            var instanced_faces = OverlayInstanced<O_InstancedFaces>(
                selection.instancedFacesPrefab, mat);

            // A face whose point_moves are all true is drawn as one transformed polygon. Otherwise
            // its outer loop and holes are drawn point by point. next_point_moves is passed by ref
            // through the loop and every hole, so point_moves is consumed in that order.
            foreach (var fd in move_faces_or_edges) {
                int next_point_moves = 0;
                
                if (fd.fedef is FaceDefinition) {
                    FaceDefinition fdef = (FaceDefinition)fd.fedef;
                    if (!fd.point_moves.Contains(false)) {
                        /* the whole face can be drawn as a big polygon */
                        FaceDefinition fdef2 = T_Rotate.GetRotatedFace(fdef, ref freehand_matrix_d);
                        OverlayGeneralPolygon(instanced_faces, instanced_edges_black, fdef2);
                    }
                    else {
                        /* edges or single points will be moved around */
                        T_Rotate.OverlayRotLoop(instanced_cylinders, instanced_edges,
                            fdef.loop.EnumVertices(), fd,
                            ref freehand_matrix_d, ref next_point_moves, copy, freehand_start_position);
                        if (fdef.holes != null)
                            for (int i = 0; i < fdef.holes.Length; i++)
                                T_Rotate.OverlayRotLoop(instanced_cylinders, instanced_edges,
                                    fdef.holes[i].EnumVertices(), fd,
                                    ref freehand_matrix_d, ref next_point_moves, copy, freehand_start_position);
                    }
                }
                else {
                    var points = fd.fedef.EnumVertices();
                    T_Rotate.OverlayRotLoop(instanced_cylinders, instanced_edges,
                        points, fd,
                        ref freehand_matrix_d, ref next_point_moves, copy, freehand_start_position);
                }
            }

            // Draws each group's bounding box transformed by freehand_matrix times the group's own
            // matrix, under a geometry read lock.
            if (move_subgroups.Count > 0) {
                /* compute the bounds of all subgroups/cubes we need to move */
                using (Geometry.ReadAccess geom = selection.geometry.WaitReadAccess()) {
                    foreach (var sub in move_subgroups) {
                        Bounds bounds = geom.ComputeBounds(sub.gdef.cdef);
                        Matrix4x4 gdef_mat = (Matrix4x4)sub.GetRotatedGDefMatrix();
                        gdef_mat = freehand_matrix * gdef_mat;
                        var nab = new NotAlignedBounds(bounds, gdef_mat);
                        OverlayBoxEdges(instanced_cylinders, nab);
                    }
                }
                // Places the shadow at the translation and rotation of the current matrix.
                if (groups_shadow != null) {
                    var mat2 = (Matrix4x4d)freehand_matrix;
                    groups_shadow.transform.localPosition = mat2.ExtractPosition();
                    groups_shadow.transform.localRotation = mat2.ExtractRotation();
                }
            }

            if (CouldFreeFall()) {
                ApplyHighVisGravity3(follow_ctrl.position, for_icon_only: false);
                // A pending freefall request hands the shadow to physics, and the method returns
                // before the continue hint.
                if (ask_for_freefall) {
                    StartFreefalling(follow_ctrl);
                    ContinueLockingUsingTool();
                    return;
                }
            }
            else
                ClearHighVisGravity3();

            if (is_already_continuing)
                CustomHint(follow_ctrl, null, false, false, "done");
        }

        /// <summary>
        /// Checks the falling group each frame. It cancels if the group fell below y_limit, and
        /// accepts once it has slept for two consecutive physics steps. A press on either
        /// controller lifts it back into a normal drag.
        /// </summary>
        void HandleDragWhileFreefalling(BaroqueUI.Controller follow_ctrl, BaroqueUI.Controller other_ctrl = null)
        {
            Debug.Assert(move_subgroups.Count == 1);

            if (freefaller.IsTooFarDown()) {
                /* it went off groundlevel: cancel */
                Cancel();
                return;
            }

            // Before accepting, the resting pose is copied into freehand_matrix so that
            // ExecuteMove commits the place where it landed.
            if (freefaller.sleep_count >= 2) {
                /* it went to sleep: accept */
                TransferFreefallerBackToMatrix();
                ExecuteMove(freefall: true);
                lock_temp_hidden = true;
                SceneLoader.OneShotEvent((System.Action)(() => lock_temp_hidden = false));
                Cancel();
                return;
            }
            if (PressDown(follow_ctrl) || other_ctrl != null && PressDown(other_ctrl)) {
                /* take it off again.  Allows to drag it where it wants and to drop
                 * it again when it is there.
                 */
                TransferFreefallerBackToMatrix();
                ApplyGravityRows();
                // Follows whichever controller pressed; the other controller wins only when
                // follow_ctrl did not press.
                switched_controllers = !PressDown(follow_ctrl);
                if (switched_controllers)
                    follow_ctrl = other_ctrl;

                // Rewrites the start pose so that ComputeFreehandMatrix reproduces the current
                // matrix. Rotation becomes ctrl_rot * inverse(R^-1 * ctrl_rot) = R, and
                // translation becomes ctrl - R*R^-1*(ctrl - p) = p, so the group does not jump.
                var mat2 = (Matrix4x4d)freehand_matrix;
                Vector3 position = mat2.ExtractPosition();
                Quaternion rotation = mat2.ExtractRotation();
                Vector3 diff = (Vector3)GetPos(follow_ctrl) - position;

                freehand_start_position = (Vector3d)(Quaternion.Inverse(rotation) * diff);
                freehand_start_orientation = Quaternion.Inverse(rotation) * GetRot(follow_ctrl);
                // Clears the request so the group does not fall again immediately.
                ask_for_freefall = false;
            }
        }

        /// <summary>
        /// One face found beyond a side of the moved box. axis is 0 to 2 and sign is -1 or +1;
        /// dist, face_center_point and use_me are refreshed each frame on the main thread.
        /// </summary>
        class FaceGeomDist
        {
            public int axis;
            public int sign;
            public FaceGeometry fgeom;
            public double dist;
            public Vector3 face_center_point;
            public bool use_me;
        }

        /// <summary>
        /// Its list reference is swapped wholesale under a lock on this object.
        /// </summary>
        class FacesNearCenters
        {
            public List<FaceGeomDist> lst = new List<FaceGeomDist>();
        }

        /// <summary>
        /// Snaps the lone moved group to nearby parallel faces by editing freehand_matrix. It
        /// schedules a background search and uses the latest list that search stored, possibly from
        /// an earlier frame. It returns true only when the set of snapped faces changed.
        /// </summary>
        bool AdjustFreehandPositionRotation(Vector3d ctrl_position)
        {
            /* Movement of the (only) subgroup: from the rotational part of the freehand
             * matrix, compute which axes of the group's bounding box we can align to the
             * nearest parallel face, provided the nearest face is closer than the
             * vertex_min distance.
             */
            if (faces_near_centers == null)
                faces_near_centers = new FacesNearCenters();
            // Local copy captured by the background closure, so a HandleCancel that nulls the
            // field does not affect a running search.
            FacesNearCenters faces_near_centers1 = faces_near_centers;
            Geometry geometry = selection.geometry;
            Debug.Assert(move_subgroups.Count == 1);
            GroupGeometry move_subgroup = move_subgroups[0];

            Bounds bounds;
            // If the read lock is not available right away, this frame skips snapping.
            using (Geometry.ReadAccess geom = geometry.TryReadAccess()) {
                if (geom == null)
                    return false;           /* skip this update */
                bounds = geom.ComputeBounds(move_subgroup.gdef.cdef);
            }
            Matrix4x4 gdef_mat = (Matrix4x4)move_subgroup.GetRotatedGDefMatrix();
            var nab1 = new NotAlignedBounds(bounds, freehand_matrix * gdef_mat);
            NotAlignedBounds nabounds1 = nab1;

            // For each of the six box sides, the background job finds the closest face from the
            // side's center that is near-parallel to that axis and not part of the moved group. It
            // then replaces the shared list in one step.
            dispatcher_group_borders.Schedule(new ThreadStart(
                delegate {
                    Geometry.BVHAccess bvh;
                    if (!geometry.TryBVHAccess(out bvh)) {
                        /* No BVH available right now (probably, it is being constructed): cannot do this.  We
                         * probably will be called again after the background thread is finished.
                         */
                        return;
                    }
                    using (bvh) {
                        double COS_DELTA = Math.Cos(10.5 * Math.PI / 180); /* cos(10.5°) */
                        List<FaceGeomDist> lst1_ = new List<FaceGeomDist>();
                        for (int axis = 0; axis < 3; axis++) {
                            Vector3 v_para = nabounds1.GetAxis(axis);
                            Vector3d d_stdn = ((Vector3d)v_para).normalized;
                            for (int sign = -1; sign <= 1; sign += 2) {
                                Vector3 start = nabounds1.center + sign * v_para;
                                AbstractGeometry geom = ClosestFinder.SearchClosestGeometry(
                                    bvh, start, 3, delegate (FaceGeometry fgeom) {
                                        /* skip the faces of the subgroup being moved */
                                        GroupGeometry group = fgeom.group_geom;
                                        // Inside an active hierarchy, climbs the parents until one
                                        // is active itself; reaching the moved group or running
                                        // out of parents rejects the face.
                                        if (group.is_active_rec) {
                                            while (!group.is_active_self) {
                                                if (group == move_subgroup)
                                                    return false;
                                                group = group.parent;
                                                if (group == null)
                                                    return false;
                                            }
                                        }
                                        // The absolute value accepts normals facing either way;
                                        // cos(10.5°) is about 0.983.
                                        return Math.Abs(Vector3d.Dot(fgeom.GetLocalPlane().normal, d_stdn)) > COS_DELTA;
                                    });
                                if (geom is FaceGeometry) {
                                    lst1_.Add(new FaceGeomDist { fgeom = (FaceGeometry)geom, axis = axis, sign = sign });
                                }
                            }
                        }
                        lock (faces_near_centers1) {
                            faces_near_centers1.lst = lst1_;
                        }
                    }
                }));

            List<FaceGeomDist> lst;
            lock (faces_near_centers1) {
                lst = faces_near_centers1.lst;
            }
            // An empty list also forgets the previous result, so the next non-empty result counts
            // as a change.
            if (lst.Count == 0) {
                prev_faces_near_centers = null;
                return false;
            }
            // Distances are recomputed against this frame's box, then sorted so that the nearest
            // face on each axis is tried first.
            foreach (FaceGeomDist fgd in lst) {
                Vector3 face_center_point = nab1.center + fgd.sign * nab1.GetAxis(fgd.axis);
                fgd.face_center_point = face_center_point;
                fgd.dist = fgd.fgeom.GetLocalPlane().AbsoluteDistanceToPoint(face_center_point);
                fgd.use_me = false;
            }
            lst.Sort((fgd1, fgd2) => fgd1.dist.CompareTo(fgd2.dist));

            /* adjust the rotational part of freehand_matrix: attempt to rotate the group over up to 3
             * orthogonal axes, but only if it is the rotation of the bounding box over the nearest face
             * parallel to each of the three axes.
             */
            int aligned_axes = 0;
            Vector3 only_one_align_vector = Vector3.zero;
            // The alignment tolerance of 13.125° is looser than the 10.5° used by the search.
            double cos_align = Math.Cos(13.125 * Math.PI / 180);   /* cos(13.125°) */

            foreach (FaceGeomDist fgd in lst)
            {
                // At most one face per box axis is used, tracked by the aligned_axes bitmask.
                if ((aligned_axes & (1 << fgd.axis)) != 0)
                    continue;               /* this axis was already aligned */

                AffineSpace.Plane plane = fgd.fgeom.GetLocalPlane();

                Vector3 axis_n = nab1.GetAxis(fgd.axis).normalized;
                float cos_pn_axis = Vector3.Dot((Vector3)plane.normal, axis_n);

                if (Math.Abs(cos_pn_axis) < cos_align)
                    continue;               /* the face's normal is already at a different angle */

                if (plane.AbsoluteDistanceToPoint(fgd.face_center_point) >
                        selection.DistanceVertexMin())
                    continue;               /* the face is too far away */

                // The normal is flipped to the same side as the box axis, so the rotation is the
                // smallest one.
                Vector3 selected_axis_n = (Vector3)(cos_pn_axis < 0 ? -plane.normal : plane.normal);
                Quaternion rot = Quaternion.FromToRotation(axis_n, selected_axis_n);
                /* the axis is not orthogonal with the other previously found axes: skip that face, *
                 * or stop looking for anything else at all if we found two conflicting rotations.  */
                if (aligned_axes == 0) {
                    only_one_align_vector = selected_axis_n;
                }
                else if ((axis_n - selected_axis_n).sqrMagnitude > 1e-10) {/* tilted */
                    Vector3 desired = rot * only_one_align_vector;
                    if ((desired - only_one_align_vector).sqrMagnitude > 1e-10 || only_one_align_vector == Vector3.zero)
                        continue;
                    only_one_align_vector = Vector3.zero;
                } else {
                    rot = Quaternion.identity;  /* aligned already */
                }
                // The rotation is applied about the controller position, so the grip point stays
                // under the hand.
                freehand_matrix =
                    Matrix4x4.Translate((Vector3)ctrl_position) * Matrix4x4.Rotate(rot) *
                        Matrix4x4.Translate(-(Vector3)ctrl_position) * freehand_matrix;
                // The box is rebuilt so later axes are tested in the rotated orientation.
                nab1 = new NotAlignedBounds(bounds, freehand_matrix * gdef_mat);
                fgd.use_me = true;
                aligned_axes |= 1 << fgd.axis;
            }

            /* adjust the translational part of freehand_matrix: project each face onto its
             * plane, accumulate the differences in 'diff' for later application to freehand_matrix.
             */
            Vector3d diff;
            // For each used face, adds the offset from the box side's center to its
            // ProjectPointInside result on the face plane; with one face per axis, the offsets
            // combine into one translation.
            diff = Vector3d.zero;
            foreach (FaceGeomDist fgd in lst) {
                if (fgd.use_me) {
                    /* align axis */
                    AffineSpace.Plane plane = fgd.fgeom.GetLocalPlane();
                    Vector3 axis_v = nab1.GetAxis(fgd.axis);
                    Vector3d position = (Vector3d)(nab1.center + fgd.sign * axis_v);
                    Vector3d local_point = plane.ProjectPointInside(position);

                    diff += local_point - position;
                }
            }
            freehand_matrix = Matrix4x4.Translate((Vector3)diff) * freehand_matrix;
            nab1 = new NotAlignedBounds(bounds, freehand_matrix * gdef_mat);

            /* follow up: computing the snappable face, and its overlay. */
            FaceGeometry[] resulting = new FaceGeometry[6];
            foreach (FaceGeomDist fgd in lst) {
                if (fgd.use_me) {
                    FaceGeometry fgeom = fgd.fgeom;
                    var bounds_to_snap = fgeom.EnumVerticesBoundary();
                    /* cut the bounds_to_snap by the planes of our movement bounding box along the *
                     * two axes orthogonal to the face.                                            */
                    for (int crossed_axis = 0; crossed_axis < 3; crossed_axis++) {
                        if (crossed_axis == fgd.axis)
                            continue;

                        Vector3 axis_v = (Vector3)nab1.GetAxis(crossed_axis);
                        Vector3d axis_n = ((Vector3d)axis_v).normalized;

                        AffineSpace.Plane plane = AffineSpace.Plane.FromPointAndNormal(nab1.center + axis_v, -axis_n);
                        bounds_to_snap = plane.BoundaryInHalfSpace(bounds_to_snap);
                        plane = AffineSpace.Plane.FromPointAndNormal(nab1.center - axis_v, +axis_n);
                        bounds_to_snap = plane.BoundaryInHalfSpace(bounds_to_snap);
                    }
                    OverlayPolygon(bounds_to_snap.ToArray(), fgeom.GetLocalPlane(),
                        outlineSnappingMat);
                    int index = fgd.axis + (fgd.sign < 0 ? 3 : 0);
                    resulting[index] = fgeom;
                }
            }
            // Returns true only when the snapped faces differ from last frame, so each snap change
            // gives one haptic pulse.
            if (prev_faces_near_centers != null &&
                   Enumerable.SequenceEqual(resulting, prev_faces_near_centers))
                return false;
            prev_faces_near_centers = resulting;
            return true;
        }

        /// <summary>
        /// Drops the drag and snapping state, restores geometry, and cancels a section plane drag.
        /// </summary>
        override protected void HandleCancel()
        {
            move_faces_or_edges = null;
            move_subgroups = null;
            faces_near_centers = null;
            prev_faces_near_centers = null;

            ShowAllGeometry();
            if (drag_section_plane != null)
                drag_section_plane.MoveHandleCancel();
        }

        /// <summary>
        /// The finally block cleans up even if the accept throws, except when a copy drag
        /// continues.
        /// </summary>
        override protected void HandleAccept()
        {
            try {
                MoveFreehandAccept();
            }
            finally {
                if (!WillContinue())
                    HandleCancel();
            }
        }

        /// <summary>
        /// Continues only in copy mode; the continuing flag and labels are set on a later one-shot
        /// event.
        /// </summary>
        override protected bool ContinueDragAfterAccept(BaroqueUI.Controller follow_ctrl,
             BaroqueUI.Controller other_ctrl = null)
        {
            if (WillContinue()) {
                SceneLoader.OneShotEvent((System.Action)(() => {
                    UpdateTextOnControllers();
                    is_already_continuing = true;
                }));
                return true;
            }
            else {
                HandleCancel();
                return false;
            }
        }

        /// <summary>
        /// Null lists make the comparisons false, so this is true only for exactly one group with
        /// no faces or edges.
        /// </summary>
        bool CouldFreeFall()
        {
            return move_faces_or_edges?.Count == 0 && move_subgroups?.Count == 1;
        }

        bool WillContinue()
        {
            /* whether HandleDrag() should be active */
            return drag_section_plane == null
                && copy
                && move_faces_or_edges != null
                && move_subgroups != null;
        }

        /// <summary>
        /// A section plane commits itself. Otherwise keep_selected is dropped for continuing copies
        /// before the move runs.
        /// </summary>
        void MoveFreehandAccept()
        {
            if (drag_section_plane != null) {
                drag_section_plane.MoveHandleAccept();
                return;
            }

            keep_selected &= !WillContinue();

            ExecuteMove(freefall: false);
        }

        /// <summary>
        /// Builds the command list: first what to pick (the last copied entities when continuing,
        /// which always copies), then a KMove with the matrix and copy flag, then the mode's apply
        /// command.
        /// </summary>
        void ExecuteMove(bool freefall)
        {
            if (is_already_continuing)
                copy = true;

            var op = is_already_continuing
                ? new List<object> { new KSimpleCommand("edit_pick_last_copied_entities") }
                : T_Rotate.PickFacesOrEdgesOrGroups(move_faces_or_edges, move_subgroups, copy);

            // The waiting overlays are drawn before the commands are executed.
            BlinkingWhileWaitingOverlays(freefall);

            op.Add(new T_Move.KMove {
                delta = KApplyGeometry.Matrix16a((Matrix4x4d)freehand_matrix),
                copy = copy ? 1 : 0,
            });

            var apply = copy ? apply_copy_freehand : apply_move_freehand;
            op.Add(keep_selected ? apply.KeepSelected : apply);

            ExecuteOp.ExecuteOperations(op);
        }

        /// <summary>
        /// Outside copy mode and freefall the moved originals blink; the moved edges and any group
        /// shadow are also shown at the new matrix.
        /// </summary>
        void BlinkingWhileWaitingOverlays(bool freefall)
        {
            if (!copy && !freefall)
                T_Rotate.BlinkingWhileWaitingOverlayMove(move_faces_or_edges, move_subgroups, moveMat);
            var c = OverlayInstanced<O_InstancedEdges>(selection.instancedEdgesPrefab, moveMat);
            T_Rotate.BlinkingWhileWaitingOverlaysNew(c, freehand_matrix, copy, freehand_start_position,
                                                     move_faces_or_edges);

            if (groups_shadow != null)
                T_Move.BlinkingWhileWaitingOverlayGroups(move_subgroups, new List<GameObject> { groups_shadow },
                                                         1, freehand_matrix);
        }

        /// <summary>
        /// Prebuilt apply commands for each mode, created in InitializeTool.
        /// </summary>
        KApplyGeometry apply_move_freehand;
        KApplyGeometry apply_copy_freehand;

        override protected void InitializeTool()
        {
            var prefab = GetToolPrefab();
            apply_move_freehand = KApplyGeometry.Prebuild("Move freehand", prefab);
            apply_copy_freehand = KApplyGeometry.Prebuild("Copy freehand", copyIcon.gameObject);
            ClearHighVisGravity3();
        }

        /// <summary>
        /// Attached to the shadow during a fall. It destroys its object once the tool no longer
        /// points to it, and counts consecutive physics steps in which the body sleeps. A missing
        /// rigidbody counts as sleeping, so such a fall is accepted after two steps.
        /// </summary>
        class FreeFaller : MonoBehaviour
        {
            public Rigidbody rigidbody1;
            public T_MoveFreehand t_movefreehand;
            public int sleep_count;
            public float y_limit;
            public Mesh own_mesh;

            void FixedUpdate()
            {
                if (t_movefreehand == null || t_movefreehand.freefaller != this) {
                    gameObject.DestroyGameObject();
                    return;
                }

                if (rigidbody1 == null || rigidbody1.IsSleeping())
                    ++sleep_count;
                else
                    sleep_count = 0;
            }

            /// <summary>
            /// Without a rigidbody the group never counts as too far down.
            /// </summary>
            internal bool IsTooFarDown()
            {
                return rigidbody1 != null && rigidbody1.worldCenterOfMass.y < y_limit;
            }

            /// <summary>
            /// Releases the inflated collision mesh built for this fall.
            /// </summary>
            void OnDestroy()
            {
                if (own_mesh != null)
                    own_mesh.DestroyMesh();
            }
        }

        /// <summary>
        /// Builds a convex collider from all vertices of the shadow's meshes and adds a gravity
        /// rigidbody while the object is inactive. It then gives the object to a FreeFaller and
        /// clears groups_shadow. With no vertices, no physics components are added.
        /// </summary>
        void StartFreefalling(BaroqueUI.Controller drag_ctrl)
        {
            Debug.Assert(groups_shadow != null);
            ask_for_freefall = false;

            var vertices = new List<Vector3>();
            foreach (MeshFilter filter in groups_shadow.GetComponentsInChildren<MeshFilter>())
            {
                Mesh mesh = filter.sharedMesh;
                vertices.AddRange(mesh.vertices);
            }

            Mesh inflated;
            Rigidbody rbody;
            if (vertices.Count == 0) {
                inflated = null;
                rbody = null;
            }
            else {
                inflated = MeshMaker.InflatedFromSetOfPoints(vertices);
                using (groups_shadow.TemporarilyInactive()) {
                    var collider1 = groups_shadow.AddComponent<MeshCollider>();
                    collider1.convex = true;
                    collider1.sharedMesh = inflated;
                    rbody = groups_shadow.AddComponent<Rigidbody>();
                    rbody.useGravity = true;
                }
            }
            groups_shadow.layer = 12;    /* falling things are on layer 12 */
            freefaller = groups_shadow.AddComponent<FreeFaller>();
            freefaller.own_mesh = inflated;
            freefaller.rigidbody1 = rbody;
            freefaller.t_movefreehand = this;
            /* compute the limit below which the falling geometry is discarded */
            Bounds bounds = ToolBase.model.GetWorldBoundsIncludingY0();
            // Example: model bounds from y 0 to y 2 give a limit of 0 - 3.5*2 = -7.
            freefaller.y_limit = bounds.min.y - 3.5f * (bounds.max.y - bounds.min.y);

            if (rbody != null) {
                rbody.velocity = Vector3.zero;
                rbody.angularVelocity = Vector3.zero;
                if (drag_ctrl != null) {
                    rbody.angularVelocity = drag_ctrl.angularVelocity;
                    // With linear velocity at zero, GetPointVelocity gives only the spin part at
                    // the controller. Subtracting it makes the point under the controller move at
                    // exactly the controller's velocity.
                    rbody.velocity = drag_ctrl.velocity - rbody.GetPointVelocity(drag_ctrl.position);
                }
                rbody.WakeUp();
            }

            groups_shadow = null;
            ClearHighVisGravity3();
        }

        /// <summary>
        /// Removes a component of type T from groups_shadow if one exists.
        /// </summary>
        void _FFDestroy<T>() where T: Component
        {
            T comp = groups_shadow.GetComponent<T>();
            if (comp != null)
                comp.DestroyComponent();
        }

        /// <summary>
        /// Reads the falling object's pose back into freehand_matrix and takes the object back as
        /// the shadow. groups_shadow must be set before the removals, because _FFDestroy acts on
        /// it.
        /// </summary>
        void TransferFreefallerBackToMatrix()
        {
            freehand_matrix = Matrix4x4.TRS(freefaller.transform.localPosition,
                                            freefaller.transform.localRotation, Vector3.one);
            groups_shadow = freefaller.gameObject;
            _FFDestroy<FreeFaller>();
            _FFDestroy<Rigidbody>();
            _FFDestroy<MeshCollider>();
            freefaller = null;
        }

        /// <summary>
        /// Each switch to this tool starts in move mode, with no continuing copy.
        /// </summary>
        override public void SwitchToToolOnController(BaroqueUI.Controller ctrl)
        {
            is_already_continuing = false;
            copy = false;
        }

        /// <summary>
        /// The freefall item is enabled only during a drag where a fall is possible, and it only
        /// sets the request that HandleDrag acts on.
        /// </summary>
        override public IEnumerable<PopupMenuItem> ToolMenuCommands(BaroqueUI.Controller ctrl)
        {
            return new PopupMenuItem[] {
                new PopupMenuItem("copy", PopupMenuItem.BulletIf(copy),
                                        () => SwapMoveCopy(to_copy: true)),
                new PopupMenuItem("move", PopupMenuItem.BulletIf(!copy),
                                      () => SwapMoveCopy(to_copy: false)),
                PopupMenuItem.separator,
                new PopupMenuItem("keep vertical axis", PopupMenuItem.CheckedIf(lock_z),
                                      delegate { lock_z = !lock_z; },
                                  "only rotate in a horizontal\nplane (no tilt)"),
                PopupMenuItem.separator,
                new PopupMenuItem("make group fall", "▼",
                                      PopupMenuItem.ActionIf(GetControllerUsingTool() != null
                                                                 && CouldFreeFall(),
                                          () => ask_for_freefall = true),
                                  "when moving or copying a group,\nuse this menu item or scroll down\n"
                                  + "to make it fall (gives it gravity,\nbounces off the rest of the model)"),
            };
        }
    }
}

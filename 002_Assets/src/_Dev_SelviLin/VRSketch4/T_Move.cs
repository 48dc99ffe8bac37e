/*
 * A VR tool that drags selected geometry, or a section plane handle, by a vector and then executes
 * the move, a copy or an array of copies. On press, HandleHover calls StartMovement, which records
 * the start point and sorts the faces, edges and groups touched by the selection into
 * MoveFaceOrEdge entries and move_subgroups. Each HandleDrag frame snaps the cursor, sets delta,
 * and redraws one preview per copy. HandleAccept turns the entries into pick commands, a KMove and
 * an apply step, and runs them together. The scroll wheel or the menu changes ncopies; crossing
 * zero rebuilds the shared lists through StartMovementForCopy or StartMovementForMove.
 */
using UnityEngine;
using System.Collections.Generic;
using Debug = UnityEngine.Debug;
using Path = System.IO.Path;
using BaroqueUI;
using VRSketch4.AffineSpace;
using Plane = VRSketch4.AffineSpace.Plane;

namespace VRSketch4
{
    /// <summary>
    /// Tool state lives in fields that StartMovement fills, HandleDrag updates every frame and
    /// MoveAccept reads; HandleCancel clears the preview objects after both cancel and accept.
    /// </summary>
    public class T_Move : ToolBase
    {
        /// <summary>
        /// HandleDrag draws previews in moveMat while ncopies is 0 and in copyMat otherwise;
        /// blackMat draws the outlines of full face previews.
        /// </summary>
        public Material moveMat, copyMat, blackMat;
        /// <summary>
        /// Passed to TransferTemporarilyAllContent with hide set to true, so the original groups
        /// vanish while their shadow is dragged.
        /// </summary>
        public MeshFilter groupsMoveMeshPrefab;
        /// <summary>
        /// Passed with hide set to false, since a copy leaves the original groups in place.
        /// </summary>
        public MeshFilter groupsCopyMeshPrefab;
        /// <summary>
        /// Icon for the four copy, array and steps entries built in InitializeTool; the two plain
        /// move entries use the tool prefab.
        /// </summary>
        public GameObject copyIcon;

        /// <summary>
        /// Either the current selection or just the object under the cursor; it is kept so that
        /// switching between move and copy can rebuild the lists without a new press.
        /// </summary>
        Selection.Select[] sel_list;

        /// <summary>
        /// One face or edge touched by the drag, plus how it may change: shifted whole, rotated
        /// about an axis, or with only some points moved.
        /// </summary>
        struct MoveFaceOrEdge
        {
            public FaceEdgeDefinition fedef;    // may be null: no existing face
            public bool can_shift;              // true: can only add the shift delta, because the whole face is in the selection
            public bool can_rotate;             // true: can only rotate around rotation_axis (at the center of the face)
            public Vector3d rotation_axis;
            /// <summary>
            /// ShiftLoop reads this with one counter that runs through the outer loop and then each
            /// hole in turn; for an edge it has two entries, for v1 and v2.
            /// </summary>
            public bool[] point_moves;          // true for each point that moves (vertices or edges)

            /// <summary>
            /// Supplies the endpoints for edge previews and, when fedef is null, for the
            /// KPickNewEdge command.
            /// </summary>
            public SymEdge copy_edge;           // another way to specify a new edge explicitly
        }
        /// <summary>
        /// Null while a section plane is dragged; HandleDrag and MoveAccept check
        /// drag_section_plane before they read it.
        /// </summary>
        List<MoveFaceOrEdge> move_faces_or_edges;

        /// <summary>
        /// Top-level group geometry of each unlocked selected group; locked groups are left out in
        /// both move and copy mode.
        /// </summary>
        List<GroupGeometry> move_subgroups;

        /// <summary>
        /// Position of the hovered object at press time; delta, the distance readout and the
        /// fixed-distance snap are all measured from here.
        /// </summary>
        Vector3d source_position;
        /// <summary>
        /// When ncopies is below -1, HandleDrag divides this into a single step, so MoveAccept
        /// sends the step and not the full drag.
        /// </summary>
        Vector3d delta;     // vector, delta from start; can be a snap
        InputPoint initial_input_point;
        /// <summary>
        /// WholeSpace unless a partial face needs plane limits, null in copy and section plane
        /// modes; HandleDrag applies it only while the cursor stays close to it.
        /// </summary>
        AffineSubspace subspace_for_planar_faces;

        /// <summary>
        /// Set from numbers typed on the keypad; when above zero, AutoAdjust holds the point at
        /// this distance from source_position.
        /// </summary>
        double fixed_distance;
        /// <summary>
        /// Length of the current drag as last shown; typed numbers are combined with it, and the
        /// distance menu item starts from it.
        /// </summary>
        double current_distance;

        /// <summary>
        /// True when the drag began from an existing selection; MoveAccept then picks the
        /// keep-selected variant of the apply step.
        /// </summary>
        bool keep_selected;

        /// <summary>
        /// 0 means move, 1 or -1 one copy, n &gt; 1 an array at delta, 2·delta, ... n·delta, and n
        /// &lt; -1 means |n| copies in equal steps ending at the cursor.
        /// </summary>
        int ncopies;
        const int NCOPIES_MIN = -100;
        const int NCOPIES_MAX = 100;

        /// <summary>
        /// Corners that snapped on the previous frame; a haptic pulse fires only when a corner is
        /// newly added.
        /// </summary>
        int prev_corner_bitmask;
        /// <summary>
        /// Computed once per press by CanEverCopy; when false, the wheel and the copy menu entries
        /// change nothing.
        /// </summary>
        bool can_ever_copy;
        /// <summary>
        /// Non-null means this drag moves a section plane handle; StartMovementForMove resets it to
        /// null.
        /// </summary>
        T_SectionPlane.SelectSectionPlane drag_section_plane;

        /// <summary>
        /// Entry i is the shadow object for copy i + 1; entry 0 comes from
        /// TransferTemporarilyGroups and the others are clones made in HandleDrag.
        /// </summary>
        List<GameObject> groups_shadows;     // for now we permit only 1 group; but multiple copies of such a group if ncopies > 0

        /// <summary>
        /// Built at the start point, and passed to every AutoAdjust call during the drag.
        /// </summary>
        IgnoreSnaps ignore_snaps;

        /// <summary>
        /// Runs each frame before a drag starts: it shows the hint, highlight and pointer for the
        /// closest object, and on a press returns true only if a movement could be started.
        /// </summary>
        protected override bool HandleHover(Controller ctrl)
        {
            bool has_selection = selection.HasSelection();

            int max_possible_corners = 0xA0;
            Selection.Select closest = FindClosest(ctrl, max_possible_corners);

            string top_hint;
            if (CanEverCopy(closest, has_selection))
                top_hint = "move/copy ";
            else
                top_hint = "move ";
            // With a selection the hint names the whole selection; without one it names the
            // hovered object.
            CustomHintSticky(ctrl, closest, (has_selection) ? (top_hint + "selection") : closest.GetText(top_hint));

            AlignmentHapticFeedback(closest, ctrl, true);
            // The hovered object is highlighted only when it alone would move, or when it is a
            // section plane, which moves by itself even if something is selected.
            if (!has_selection || closest is T_SectionPlane.SelectSectionPlane)
                FlashFlat(ctrl, closest, Selection.SELECTED_COLOR);

            Quaternion rot = GetRotConstrained(ctrl, closest.GetSubspace());
            OverlayPointer(closest.GetPoint(), rot);
            closest.FlashSnatchIcon(true);

            if (PressDown(ctrl))
                if (StartMovement(ctrl, closest, has_selection))
                    return true;
            return false;
        }

        /// <summary>
        /// Decides whether copy mode may ever be offered for this drag: never for a section plane,
        /// always with a selection, never for a lone vertex, and otherwise yes.
        /// </summary>
        bool CanEverCopy(Selection.Select closest, bool selected)
        {
            // maybe we can't copy, anyway, from the selection; but from a single object that we then transition to, we can always copy
            if (closest is T_SectionPlane.SelectSectionPlane)
                return false;
            if (selected)
                return true;
            if (closest is Selection.SelectVertex)
                return false;
            return true;    //true: can always copy if we transition to closest (later)
        }

        /// <summary>
        /// Shared across the ShiftLoop calls for one face, so that the point counter continues from
        /// the outer loop into the holes, and so the last fixed and last moved points reach
        /// GetShiftedFace.
        /// </summary>
        private struct ShiftInfo
        {
            public int ii;
            public Vector3d fixed_example, moving_example;
        }

        /// <summary>
        /// Returns a new loop with each point moved by delta when the whole face shifts or its
        /// point_moves entry is set. With point_moves {false, true, true, false} on a square, only
        /// the second and third corners move; moving_example ends as the third, fixed_example as
        /// the fourth.
        /// </summary>
        FaceDefinition.Loop ShiftLoop(FaceDefinition.Loop loop, MoveFaceOrEdge move_face, Vector3d delta, ref ShiftInfo info)
        {
            Vector3d[] new_points = new Vector3d[loop.Length];
            var ii = info.ii;
            var out_count = 0;
            for (int i = 0; i < loop.Length; i++)
            {
                Vector3d v = (Vector3d)loop[i];
                // can_shift is tested first, so faces that shift whole need no point_moves array.
                if (move_face.can_shift || move_face.point_moves[ii])
                {
                    v += delta;
                    info.moving_example = v;
                }
                else
                {
                    info.fixed_example = v;
                }
                // out_count always equals i, because every point is kept, moved or not.
                new_points[out_count++] = v;
                ii++;
            }
            info.ii = ii;
            return new FaceDefinition.Loop(new_points);
        }

        /// <summary>
        /// Destroys the group shadow objects before the base class restores the hidden geometry, so
        /// both previews and originals return to normal together.
        /// </summary>
        void ShowAllGeometry()
        {
            if (groups_shadows != null)
            {
                foreach (var gdo in groups_shadows)
                    DestroyExtensions.DestroyGameObjectImmediate(gdo);
                groups_shadows = null;
            }
            ToolBase.ShowAllGeometry();
        }

        /// <summary>
        /// One shadow object holds every moving group; if the transfer returns null, groups_shadows
        /// stays null and the group previews fall back to box outlines.
        /// </summary>
        void TransferTemporarilyGroups(MeshFilter groups_prefab, bool hide)
        {
            if (move_subgroups.Count > 0)
            {
                var go = TransferTemporarilyAllContent(move_subgroups, groups_prefab, 100000, hide, false);
                if (go != null)
                    groups_shadows = new List<GameObject> { go };
            }
        }

        /// <summary>
        /// Builds the move lists from sel_list. Group selections add their geometry; all other
        /// selections add their vertices. Each face or edge returned near those vertices is then
        /// classified. The work is done in locals and copied to the fields only at the end, so the
        /// early false returns leave the fields as they were.
        /// </summary>
        bool StartMovementForMove()
        {
            var move_subgroups = new List<GroupGeometry>();
            List<Vector3d> all_vertices = new List<Vector3d>();
            foreach (var sel in sel_list)
                if (!sel.IsSubgroup(false))
                    all_vertices.AddRange(sel.EnumVertices());
                else if (!sel.IsLocked())
                {
                    var sel_group = (Selection.SelectGroup)sel;
                    move_subgroups.Add(sel_group.topggeom);
                }

            // Nothing movable, for example only locked groups are selected.
            if (all_vertices.Count == 0 && move_subgroups.Count == 0)
                return false;

            // Starts unrestricted; each face that cannot rotate narrows it with another plane.
            AffineSubspace subspace_for_planar_faces = WholeSpace.singleton;

            var move_faces_or_edges = new List<MoveFaceOrEdge>();
            // Reused for each face: entry k is true when the face's k-th vertex matches a selected
            // vertex.
            List<bool> face_moves = new List<bool>();
            if (all_vertices.Count > 0)
                using (var access = selection.geometry.WaitBVHAccess())
                {
                    foreach (var face_or_edge in access.AllCurrentFacesAndEdgesNear(all_vertices))
                    {
                        if (face_or_edge is FaceDefinition)
                        {
                            var face = (FaceDefinition)face_or_edge;

                            // for faces, check if all vertices are in the selection; if so, we can just move the face but not modify it
                            int n = 0;
                            face_moves.Clear();
                            foreach (var v in face.EnumVertices())
                            {
                                bool located = false;
                                // Two points match when their squared distance is below 1e-10,
                                // that is, closer than about 1e-5.
                                foreach (var v2 in all_vertices)
                                    if ((v2 - v).sqrMagnitude < 1e-10)
                                    {
                                        located = true;
                                        n++;
                                        break;
                                    }
                                face_moves.Add(located);
                            }

                            // The BVH query may return faces that share no vertex with the
                            // selection; these stay as they are.
                            if (n == 0)
                            {   // no point in face in the selection
                                continue;
                            }
                            else if (n == face_moves.Count)
                            {
                                // entire face in selection: we can only move it
                                move_faces_or_edges.Add(new MoveFaceOrEdge { fedef = face, can_shift = true });
                            }
                            else
                            {
                                // move the face so that the points in face_moves move in a fixed way,
                                // and the points in !face_moves don't move.
                                // This can only be achieved by rotations.  We do this by trying to compute
                                // an axis of rotation around which all the the points in face_moves move.
                                // At the end, fall back to being limited inside the given plane.

                                List<Vector3d> fixed_points = new List<Vector3d>();
                                List<Vector3d> moving_points = new List<Vector3d>();
                                int kk = 0;
                                foreach (var v in face.EnumVertices())
                                {
                                    if (face_moves[kk++])
                                        moving_points.Add(v);
                                    else
                                        fixed_points.Add(v);
                                }

                                // The span of each point set tells the shape: dimension 0 is a
                                // single point, 1 a line, 2 a plane.
                                var subspace_fixed = AffineSubspace.UnionOfPoints(fixed_points);
                                var subspace_moving = AffineSubspace.UnionOfPoints(moving_points);
                                int dim_fixed = subspace_fixed.Dimension();
                                int dim_moving = subspace_moving.Dimension();

                                Vector3d? one_axis = null;
                                // A hinge axis exists only when both sets are points or lines. Two
                                // lines must be parallel, as in a square whose two corners on one
                                // side are dragged and which hinges on the opposite side. One line
                                // gives its own axis. Two single points give no axis, and the face
                                // falls back to a plane limit.
                                if (dim_fixed <= 1 && dim_moving <= 1)
                                {
                                    if (dim_fixed == 1 && dim_moving == 1)
                                    {
                                        // special case for finite lines: allow rotation only if collinear
                                        var l1 = ((Line)subspace_fixed).axis;
                                        var l2 = ((Line)subspace_moving).axis;
                                        // A dot product above 0.99999 between unit axes means the
                                        // two lines are treated as parallel.
                                        if (System.Math.Abs(Vector3d.Dot(l1, l2)) > 0.99999)
                                            one_axis = l1;
                                    }
                                    else if (dim_fixed == 1)
                                    {
                                        one_axis = ((Line)subspace_fixed).axis;
                                    }
                                    else if (dim_moving == 1)
                                    {
                                        one_axis = ((Line)subspace_moving).axis;
                                    }
                                }

                                if (one_axis != null)
                                {
                                    var moving_example = moving_points[0];
                                    var fixed_example = fixed_points[0];
                                    var axis = one_axis.Value;

                                    // Two possible rotations, axis or -axis.  The one chosen rotates the vector
                                    // from fixed_example to "moving_example" so that it becomes parallel to the
                                    // vector from fixed_example to the (moving) cursor position.
                                    var vec1 = Vector3d.Cross(moving_example - fixed_example, axis);
                                    // The axis sign is chosen so that the cross product of (moving
                                    // − fixed) with the axis points along the face normal.
                                    // GetShiftedFace repeats that product, so before any drag the
                                    // rebuilt face keeps its original orientation.
                                    if (Vector3d.Dot(vec1, face.plane.normal) < 0)
                                        axis = -axis;

                                    move_faces_or_edges.Add(new MoveFaceOrEdge
                                    {
                                        fedef = face,
                                        can_rotate = true,
                                        rotation_axis = axis,
                                        point_moves = face_moves.ToArray()
                                    });
                                }
                                else
                                {
                                    // rotation failed; implement simple move of individual points
                                    var plane = Plane.FromPointAndNormal(source_position, face.plane.normal);
                                    if (!AffineSubspace.TryIntersect(ref subspace_for_planar_faces, plane))
                                        return false;

                                    move_faces_or_edges.Add(new MoveFaceOrEdge
                                    {
                                        fedef = face,
                                        point_moves = face_moves.ToArray()
                                    });
                                }
                            }
                        }
                        else if (face_or_edge is EdgeDefinition)
                        {
                            var edge = (EdgeDefinition)face_or_edge;
                            // b1 and b2 record whether each endpoint matches a selected vertex,
                            // using the same 1e-10 squared tolerance.
                            bool b1 = false, b2 = false;
                            foreach (var v in all_vertices)
                            {
                                b1 = b1 || ((edge.v1 - v).sqrMagnitude < 1e-10);
                                b2 = b2 || ((edge.v2 - v).sqrMagnitude < 1e-10);
                            }
                            // Edges with neither endpoint selected are not affected; edges with
                            // one or both move those endpoints.
                            if (b1 || b2)
                            {
                                var point_moves = new bool[] { b1, b2 };
                                move_faces_or_edges.Add(new MoveFaceOrEdge
                                {
                                    fedef = edge,
                                    point_moves = point_moves,
                                    copy_edge = edge.AsEdge(),
                                });
                            }
                        }
                    }
                }

            drag_section_plane = null;

            this.move_subgroups = move_subgroups;
            this.move_faces_or_edges = move_faces_or_edges;
            this.subspace_for_planar_faces = subspace_for_planar_faces;
            // Restores everything first, so geometry hidden by an earlier mode is visible again
            // before the new set is hidden.
            ShowAllGeometry();

            // we need to disable faces first, to not just rehighlight them with alignment lines when the mouse hovers them;
            // also, we could rehighlight an entire face if only a few vertices are hovered
            {
                // Faces and edges are hidden through a set, so each one appears once even when it
                // is listed more than once.
                var set = new HashSet<FaceEdgeDefinition>();
                foreach (MoveFaceOrEdge move_face in move_faces_or_edges)
                {
                    set.Add(move_face.fedef);
                    ToolBase.HideTemporarilyIgnoreVertices(move_face.fedef, move_face.point_moves);
                }
                ToolBase.HideTemporarily(set);
            }

            TransferTemporarilyGroups(groupsMoveMeshPrefab, true);

            // Can still be false when selected vertices lie on no face or edge and no group moves.
            return IsNonEmpty();
        }

        /// <summary>
        /// Section plane mode keeps no geometry lists; HandleDrag, MoveAccept and HandleCancel pass
        /// the work to drag_section_plane instead.
        /// </summary>
        void StartMovementForSectionPlane(Selection.Select closest)
        {
            drag_section_plane = (T_SectionPlane.SelectSectionPlane)closest;
            move_subgroups = null;
            move_faces_or_edges = null;
            subspace_for_planar_faces = null;
        }

        /// <summary>
        /// Copy mode takes only whole faces, which shift as a unit, segments along edges, which
        /// become new edges with fedef null, and unlocked groups. Vertex-only selections add
        /// nothing, so a false return makes ChangeNCopies show "can't copy".
        /// </summary>
        bool StartMovementForCopy()
        {
            move_subgroups = new List<GroupGeometry>();
            move_faces_or_edges = new List<MoveFaceOrEdge>();
            subspace_for_planar_faces = null;

            foreach (var sel in sel_list)
            {
                if (sel is Selection.SelectOnFace)
                {
                    var sel_face = (Selection.SelectOnFace)sel;
                    move_faces_or_edges.Add(
                        new MoveFaceOrEdge
                        {
                            fedef = sel_face.face,
                            can_shift = true
                        }
                    );
                }
                else if (sel is Selection.SelectAlongEdge)
                {
                    var sel_face = (Selection.SelectAlongEdge)sel;
                    var edge = new SymEdge(sel_face.p1, sel_face.p2);
                    var point_moves = new bool[] { true, true };
                    move_faces_or_edges.Add(
                        new MoveFaceOrEdge
                        {
                            fedef = null,
                            point_moves = point_moves,
                            copy_edge = edge,
                        }
                    );
                }
                else if (sel.IsSubgroup(false))
                {
                    if (!sel.IsLocked())
                    {
                        var sel_group = (Selection.SelectGroup)sel;
                        move_subgroups.Add(sel_group.topggeom);
                    }
                }
            }
            ShowAllGeometry();  // so that it shows the new object even if the old one is lifted just below

            // hide is false because copying leaves the originals where they are.
            TransferTemporarilyGroups(groupsCopyMeshPrefab, false);

            return IsNonEmpty();
        }

        /// <summary>
        /// True when at least one face, edge or group will be moved.
        /// </summary>
        bool IsNonEmpty()
        {
            return move_faces_or_edges.Count > 0 || move_subgroups.Count > 0;
        }

        /// <summary>
        /// Public entry for dragging one vertex: the selection is cleared first so that
        /// SelectionOrSingle returns only this vertex, and selected is false, so copying is never
        /// offered.
        /// </summary>
        public bool StartMovementOfSingleVertex(Controller ctrl, Selection.SelectVertex closest)
        {
            selection.ClearSelection();
            return StartMovement(ctrl, closest, false);
        }

        /// <summary>
        /// source_position and ignore_snaps are set before StartMovementForMove, because its plane
        /// fallback builds planes through source_position. Drag state is reset only after a
        /// successful start, and listening for typed numbers begins last.
        /// </summary>
        private bool StartMovement(Controller ctrl, Selection.Select closest, bool selected)
        {
            source_position = closest.GetPoint();
            ignore_snaps = IgnoreSnaps.AtPoint(source_position);

            // Without a selection this is just the closest object, which is why a lone hovered
            // face or edge can be moved.
            sel_list = ToolBase.selection.SelectionOrSingle(closest);

            if (closest is T_SectionPlane.SelectSectionPlane)
            {
                StartMovementForSectionPlane(closest);
            }
            else
            {
                if (!StartMovementForMove())
                    return false;
            }

            initial_input_point = new InputPoint(ToolBase.selection);
            initial_input_point.SetPosition(source_position);

            delta = Vector3d.zero;
            fixed_distance = 0;
            current_distance = 0;

            keep_selected = selected;
            ncopies = 0;
            prev_corner_bitmask = 0;

            // Group border snapping is enabled only when exactly one group moves with no loose
            // faces or edges, since RestrictSubspaceForGroup measures the box of move_subgroups[0]
            // alone.
            if (move_subgroups != null && move_subgroups.Count == 1 && move_faces_or_edges != null && move_faces_or_edges.Count == 0)
                group_borders = new GroupBorders();
            else
                group_borders = null;

            can_ever_copy = CanEverCopy(closest, selected);
            UpdateTextOnControllers();
            ToolBase.StartListening(OnNumbersRecognized);
            return true;
        }

        /// <summary>
        /// Also runs after every accept: it turns off border snapping, removes shadows and
        /// hidden-geometry state, and clears the controller text.
        /// </summary>
        protected override void HandleCancel()
        {
            group_borders = null;
            ShowAllGeometry();  // also removes groups_shadow
            RemoveTextOnControllers();

            if (drag_section_plane != null)
                drag_section_plane.MoveHandleCancel();
        }

        /// <summary>
        /// Controller label for the current mode; for example ncopies = -4 gives "4 steps".
        /// cannot_copy shows "can't copy" after a failed switch to copy mode. Nothing is shown when
        /// copying can never happen.
        /// </summary>
        void UpdateTextOnControllers(bool cannot_copy = false)
        {
            if (!can_ever_copy)
            {
                RemoveTextOnControllers();
                return;
            }

            string text;
            if (cannot_copy)
                text = "can't\ncopy";
            else if (ncopies == 0)
                text = "move";
            else if (ncopies == 1 || ncopies == -1)
                text = "<size=180>1</size>\ncopy";
            else if (ncopies > 1)
                text = string.Format("<size=180>{0}</size>\n<size=90>copies</size>", ncopies);
            else
                text = string.Format("<size=180>{0}</size>\n<size=90>steps</size>", -ncopies);

            SetTextOnControllersWithWheel(text);
        }

        /// <summary>
        /// Each wheel notch changes ncopies by one within [-100, 100], so going from 1 to -1 passes
        /// through 0 and switches back to move mode on the way.
        /// </summary>
        protected override void MoveScrollWheel(bool up)
        {
            int n = ncopies;
            if (up && ncopies < NCOPIES_MAX)
                n += 1;
            if (!up && ncopies > NCOPIES_MIN)
                n -= 1;
            ChangeNCopies(n);
        }

        /// <summary>
        /// Switching from 0 to non-zero rebuilds the lists for copying. If that finds nothing,
        /// ncopies goes back to 0 but old_ncopies keeps the requested count, so the second test
        /// rebuilds move mode too. If move mode then fails, the drag is cancelled.
        /// </summary>
        void ChangeNCopies(int new_ncopies)
        {
            if (!can_ever_copy)
                return;

            int old_ncopies = ncopies;
            ncopies = new_ncopies;
            UpdateTextOnControllers();
            if (old_ncopies == 0 && ncopies != 0)
                if (!StartMovementForCopy())
                {
                    old_ncopies = ncopies;
                    ncopies = 0;
                    UpdateTextOnControllers(true);
                }
            if (old_ncopies != 0 && ncopies == 0)
                if (!StartMovementForMove())
                    Cancel();
        }

        /// <summary>
        /// Combines the typed value with the current drag length by the given operation, and stores
        /// the result as the distance to hold.
        /// </summary>
        void OnNumbersRecognized(char operation, double value1)
        {
            RecognizeNumbers.Apply(operation, current_distance, value1, out fixed_distance);
        }

        /// <summary>
        /// Adds the total span to the readout: with a distance d, ncopies = 4 shows the text for
        /// 4·d after "×4", and ncopies = -3 shows the text for d/3 after "/3".
        /// </summary>
        string Distance2TextMulDiv(double distance)
        {
            var text = Distance2Text(distance);
            if (ncopies > 1)
                text = string.Format("{0} (×{1} = {2})", text, ncopies, Distance2Text(distance * ncopies));
            else if (ncopies < -1)
                text = string.Format("{0} (/{1} = {2})", text, -ncopies, Distance2Text(distance / -ncopies));
            return text;
        }

        /// <summary>
        /// Reports a different tool name while a section plane handle is dragged.
        /// </summary>
        protected override string GetStatToolName()
        {
            if (drag_section_plane != null)
                return "T_MoveSectionPlane";
            else
                return "T_Move";
        }

        /// <summary>
        /// Each frame finds and snaps the target point under the limits, sets delta, and draws one
        /// preview per copy; section plane drags only pass the delta to the plane.
        /// </summary>
        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
        {
            overlay_selection_color = Color.clear;      // no highlight under cursor

            // The lowest bit is added to the search flags only while a fixed distance is set.
            int close_max_corners = 80;
            if (fixed_distance > 0)
                close_max_corners |= 0x01;
            Selection.Select closest = FindClosest(follow_ctrl, close_max_corners);

            AddOtherInputPointsLockable(other_ctrl, ref closest, initial_input_point);

            // The planar-face limit holds only while the cursor stays within the vertex snap
            // distance of it, so pulling farther away frees the drag.
            var restrict_subspace = subspace_for_planar_faces;
            if (restrict_subspace != null &&
                restrict_subspace.AbsoluteDistanceToPoint(closest.GetPoint()) > ToolBase.selection.DistanceVertexMin())
            {
                restrict_subspace = null;
            }

            int corner_bitmask;
            // May narrow the limit further so that corners of the moving group's box land on
            // nearby geometry; corner_bitmask tells which corners did.
            var restrict_subspace_2 = RestrictSubspaceForGroup(restrict_subspace, closest.GetPoint(), out corner_bitmask);
            // AutoAdjust throws EmptyIntersection when the snap cannot meet the limit. Each
            // failure relaxes one thing: first the group borders are dropped, then the snap of the
            // closest object is given up, and then every limit is removed.
            while (true)
            {
                try
                {
                    AutoAdjust(ref closest, new AdjustOpt
                    {
                        force_ip_overlay = true,
                        fixed_distance_origin = source_position,
                        fixed_distance = fixed_distance,
                        follow_ctrl = follow_ctrl,
                        ignore_snaps = ignore_snaps,
                    },
                    initial_input_point, restrict_subspace_2);
                    break;      // from loop
                }
                catch (EmptyIntersection)
                {
                }

                // True only when the border step really narrowed the planar limit, so dropping
                // back to the planar limit changes something.
                if (restrict_subspace_2 != restrict_subspace && restrict_subspace_2 != null)
                {
                    restrict_subspace_2 = restrict_subspace;
                }
                else if (!(closest is Selection.SelectVoid))
                {
                    closest = closest.GiveUpSelection(GetPos(follow_ctrl));
                }
                else
                {
                    restrict_subspace_2 = null;  // keep going unrestricted, without the group_borders restrictions
                }
                // After any failure the border corners no longer hold, so no corner spheres or
                // pulses are shown.
                corner_bitmask = 0;
            }

            if ((corner_bitmask & ~prev_corner_bitmask) != 0)    // if there are new bits
                SendHapticPulse(follow_ctrl);
            prev_corner_bitmask = corner_bitmask;

            string what_text;
            if (ncopies == 0)
                what_text = "move";
            else if (ncopies == 1 || ncopies == -1)
                what_text = "copy";
            else if (ncopies > 1)
                what_text = "array";
            else
                what_text = "steps";
            CustomHintAndInputPoint(follow_ctrl, closest, what_text + closest.GetText(" to "), initial_input_point);

            // True when a planar limit exists and the final point lies more than EPSILON from it;
            // the face previews then show outlines plus lines from the cursor to each point.
            bool restrict_is_plane = (subspace_for_planar_faces != null &&
                subspace_for_planar_faces.AbsoluteDistanceToPoint(closest.GetPoint()) > EPSILON);

            delta = closest.GetPoint() - source_position;

            var distance_origin = source_position;
            var distance_position = distance_origin + delta;
            // The readout measures the full drag, before any division into steps.
            current_distance = OverlayDistanceKeypad(other_ctrl,
                distance_origin, distance_position, (fixed_distance != 0),
                new RecognizeNumbers.NumberRecognized(OnNumbersRecognized),
                Distance2TextMulDiv);

            Material mat = (ncopies == 0) ? moveMat : copyMat;
            // In steps mode a drag of 2.0 with ncopies = -4 gives delta 0.5, and the previews sit
            // at 0.5, 1.0, 1.5 and 2.0, ending at the cursor.
            if (ncopies < -1)
                delta /= -ncopies;

            var cdelta = delta;
            int n_overlay = 1;
            // In move mode this is 0, but the loop below still draws once, at delta.
            int total_copies = (ncopies >= 0) ? ncopies : -ncopies;

            var overlay_black_lines = OverlayInstanced<O_InstancedEdges>(ToolBase.selection.instancedEdgesPrefab, blackMat, false);
            var overlay_move_lines = OverlayInstanced<O_InstancedEdges>(ToolBase.selection.instancedEdgesPrefab, mat, false);
            var overlay_move_cyls = OverlayInstanced<O_InstancedCylinders>(ToolBase.selection.instancedCylindersPrefab, mat, false);
            var overlay_copy_faces = OverlayInstanced<O_InstancedFaces>(ToolBase.selection.instancedFacesPrefab, mat, false);

            while (true)
            {
                if (drag_section_plane != null)
                {
                    drag_section_plane.MoveHandleDrag(delta);
                    break;
                }

                foreach (var move_face in move_faces_or_edges)
                {
                    if (move_face.fedef is FaceDefinition)
                    {
                        FaceDefinition.Loop loop;
                        // Null when a rotating face has no defined normal at this offset; that
                        // face is not drawn this frame.
                        var shifted = GetShiftedFace(move_face, cdelta, out loop);
                        if (shifted == null)
                        {
                            continue;
                        }
                        if (restrict_is_plane)
                        {
                            OverlayGeneralPolygonBorder(overlay_move_cyls, shifted);
                            for (int i = 0; i < loop.Length; i++)
                                OverlayEdge(overlay_move_lines, closest.GetPoint(), loop[i]);
                        }
                        else
                        {
                            OverlayGeneralPolygon(overlay_copy_faces, overlay_black_lines, shifted);
                        }
                    }
                    else
                    {
                        var v1 = move_face.copy_edge.v1;
                        var v2 = move_face.copy_edge.v2;
                        // Only the marked endpoints move; a copied edge moves both.
                        if (move_face.point_moves[0])
                            v1 += cdelta;
                        if (move_face.point_moves[1])
                            v2 += cdelta;
                        OverlayEdge(overlay_move_cyls, v1, v2);
                    }
                }
                if (move_subgroups.Count > 0)
                {
                    using (var read_access = ToolBase.selection.geometry.WaitReadAccess())
                    {
                        foreach (var gg in move_subgroups)
                        {
                            // The box is the group's content bounds, placed with its rotated
                            // matrix and then shifted by this copy's offset.
                            var bounds = read_access.ComputeBounds(gg.gdef.cdef);
                            var matrix = (Matrix4x4)gg.GetRotatedGDefMatrix();
                            var nadelta = new NotAlignedBounds(bounds, matrix);
                            nadelta.center += (Vector3)cdelta;
                            OverlayBoxEdges(overlay_move_cyls, nadelta);

                            // Corner spheres appear only on the copy at the cursor: copy 1 in
                            // move, copy and array modes, and the last step in steps mode.
                            if (corner_bitmask != 0 && n_overlay == (ncopies >= 0 ? 1 : -ncopies))
                            {
                                for (int dz = -1; dz <= 1; dz += 2)
                                    for (int dy = -1; dy <= 1; dy += 2)
                                        for (int dx = -1; dx <= 1; dx += 2)
                                        {
                                            // Same corner numbering as RestrictSubspaceForGroup: z
                                            // sets bit 4, y bit 2 and x bit 1, so (+1, −1, +1) is
                                            // corner 5.
                                            int corner_num = (dz == 1 ? 0x4 : 0) | (dy == 1 ? 0x2 : 0) | (dx == 1 ? 0x1 : 0);
                                            if ((corner_bitmask & (1 << corner_num)) != 0)
                                            {
                                                Vector3d p = (Vector3d)(nadelta.center + nadelta.dx * dx + nadelta.dy * dy + nadelta.dz * dz);
                                                OverlayPointer(p, Quaternion.identity, ToolBase.selection.smallSpherePrefab, mat);
                                            }
                                        }
                            }
                        }
                    }

                    if (groups_shadows != null)
                    {
                        var ii = n_overlay - 1;
                        // The first time a copy index goes past the list, the first shadow is
                        // cloned under the same parent, but only if it has a mesh.
                        if (ii == groups_shadows.Count && groups_shadows[0].GetComponent<MeshFilter>().sharedMesh != null)
                            groups_shadows.Add(GameObject.Instantiate(groups_shadows[0], groups_shadows[0].transform.parent));
                        if (ii < groups_shadows.Count)
                            groups_shadows[ii].transform.localPosition = (Vector3)cdelta;
                    }
                }


                // The next copy goes to n_overlay · delta, for example 3·delta for the third
                // member of an array.
                if (n_overlay < total_copies)
                {
                    n_overlay += 1;
                    cdelta = delta * n_overlay;
                }
                else
                {
                    break;
                }
            }

            // Extra shadows left after the copy count drops are destroyed, but the first is always
            // kept, because move mode has a total of 0.
            if (groups_shadows != null)
                while (groups_shadows.Count > 1 && groups_shadows.Count > total_copies)
                    DestroyExtensions.DestroyGameObjectImmediate(groups_shadows.Pop());

            closest.FlashSnatchIcon(true);
        }

        /// <summary>
        /// Overload for callers that need only the face, not its outer loop.
        /// </summary>
        FaceDefinition GetShiftedFace(MoveFaceOrEdge move_face, Vector3d cdelta)
        {
            FaceDefinition.Loop loop;
            return GetShiftedFace(move_face, cdelta, out loop);
        }

        /// <summary>
        /// Rebuilds the face at an offset, with the outer loop and holes shifted under one
        /// ShiftInfo. A rotating face gets a new normal from the cross product of its last moving
        /// and fixed points with the axis; if that is near zero, as when a moving point lands on
        /// the axis line, it returns null. The face has entity id 0 and the default material, and
        /// this class uses it only for previews.
        /// </summary>
        FaceDefinition GetShiftedFace(MoveFaceOrEdge move_face, Vector3d cdelta, out FaceDefinition.Loop loop)
        {
            var face = (FaceDefinition)move_face.fedef;
            var info = new ShiftInfo();
            info.ii = 0;
            loop = ShiftLoop(face.loop, move_face, cdelta, ref info);
            FaceDefinition.Loop[] holes = null;
            if (face.holes != null)
            {
                holes = new FaceDefinition.Loop[face.holes.Length];
                for (int i = 0; i < face.holes.Length; i++)
                    holes[i] = ShiftLoop(face.holes[i], move_face, cdelta, ref info);
            }
            var normal = face.plane.normal;
            if (move_face.can_rotate)
            {
                // cross two vectors with axis to rotate around to get the normal.
                normal = Vector3d.Cross(
                    info.moving_example - info.fixed_example,
                    move_face.rotation_axis);
                if (normal.sqrMagnitude < 1e-10)
                    return null;
                normal = normal.normalized;
            }
            var plane = Plane.FromPointAndNormal(loop[0], normal);
            var mat = model.materials.GetDefaultMaterial();
            return new FaceDefinition(0, loop, holes, plane, mat, mat);
        }

        /// <summary>
        /// A limit found by the border search: a subspace for the cursor point, how far its
        /// geometry was from a box corner, and which corner it came from.
        /// </summary>
        struct SubspaceDist
        {
            public double dist;
            public AffineSubspace subspace;
            public int corner_num;
        }

        /// <summary>
        /// Holds the most recent list from the background search; it is empty until the first
        /// search finishes.
        /// </summary>
        class GroupBorders
        {
            public List<SubspaceDist> subspace_dist = new List<SubspaceDist>();     // starts empty at the beginning
        }

        /// <summary>
        /// Null disables border snapping; StartMovement sets it and HandleCancel clears it.
        /// </summary>
        GroupBorders group_borders;
        BkgndThread.Dispatcher dispatcher_group_borders = new BkgndThread.Dispatcher();

        /// <summary>
        /// Schedules a search for geometry near the eight corners of the moved group box and
        /// returns limits from the last finished search, which may be from an earlier frame or
        /// empty. Limits are tried nearest first, and each is kept only if intersecting with it
        /// leaves the cursor within the margin. The bitmask marks the corners whose limits were
        /// kept.
        /// </summary>
        AffineSubspace RestrictSubspaceForGroup(AffineSubspace restrict_subspace, Vector3d closest_point, out int corner_bitmask)
        {
            // The delegate locks this local instance, so a later reset of the field does not
            // affect the work already scheduled.
            var group_borders = this.group_borders;
            if (group_borders == null)
            {
                corner_bitmask = 0;
                return restrict_subspace;
            }
            var move_subgroup = move_subgroups[0];
            var geometry = selection.geometry;
            var cdelta = (Vector3)(closest_point - source_position);
            dispatcher_group_borders.Schedule(delegate
            {
                Geometry.BVHAccess access;
                // When the BVH cannot be had right away, this round is skipped and the previous
                // list stays in use.
                if (!geometry.TryBVHAccess(out access))
                    return;
                using (access)
                {
                    var bounds = access.read_access.ComputeBounds(move_subgroup.gdef.cdef);
                    var glob = new NotAlignedBounds(bounds, move_subgroup.GetRotatedGDefMatrix());
                    glob.center += cdelta;
                    List<SubspaceDist> subspace_dist_list = new List<SubspaceDist>();
                    for (int dz = -1; dz <= 1; dz += 2)
                    {
                        var pz = glob.center + dz * glob.dz;
                        for (int dy = -1; dy <= 1; dy += 2)
                        {
                            var py = pz + dy * glob.dy;
                            for (int dx = -1; dx <= 1; dx += 2)
                            {
                                Vector3 px = py + dx * glob.dx;

                                var geom = ClosestFinder.SearchClosestGeometry(access, px, 64, null);
                                if (geom == null)
                                    continue;

                                int corner_num = (dz == 1 ? 0x4 : 0) | (dy == 1 ? 0x2 : 0) | (dx == 1 ? 0x1 : 0);
                                Vector3d p = (Vector3d)px;
                                // Moves each limit from the corner onto the cursor. With a floor
                                // at z = 0, a corner at z = 0.2 and the cursor at z = 1.5, the
                                // floor becomes the plane z = 1.3; holding the cursor there places
                                // the corner on the floor.
                                var translation = Matrix4x4d.GetTranslationMatrix(closest_point - p);
                                subspace_dist_list.Add(new SubspaceDist
                                {
                                    dist = Mathf.Sqrt(geom.SqrDistanceToPoint(px)),
                                    subspace = geom.GetSubspace().Transform(translation),
                                    corner_num = corner_num,
                                });

                                Vector3d vert;
                                double vert_dist = geom.ClosestVertex(p, out vert);
                                // A vertex of that geometry close to the corner adds a point
                                // limit, converted with the geometry's group matrix, so a corner
                                // can land exactly on the vertex.
                                if (vert_dist < selection.DistanceVertexMin())
                                {
                                    Vector3d vert_inv = geom.group_geom.matrix.MultiplyPoint(vert);
                                    subspace_dist_list.Add(new SubspaceDist
                                    {
                                        dist = vert_dist,
                                        subspace = new SinglePoint(vert_inv).Transform(translation),
                                        corner_num = corner_num,
                                    });
                                }

                                // the object center must move on a line parallel to the edge
                                // (the closest point will be on the edge, but we don't care)
                                var subspace = geom.GetSubspace();
                                // Only surfaces add an edge line; geometry of dimension 1 or less
                                // already gave its own subspace above.
                                if (subspace.Dimension() > 1)
                                {
                                    SymEdge edge;
                                    double dist = geom.ClosestEdge(p, out edge);
                                    if (dist < selection.DistanceEdgeMin())
                                    {
                                        Vector3d va = edge.v1;
                                        Vector3d vb = edge.v2;
                                        // A zero-length edge has no direction, so it gives no
                                        // line.
                                        if (va != vb)
                                        {
                                            subspace_dist_list.Add(new SubspaceDist
                                            {
                                                dist = dist,
                                                subspace = new Line(va, (vb - va).normalized).Transform(translation),
                                                corner_num = corner_num,
                                            });
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Nearest first, because the greedy intersection below favours limits that are
                    // tried earlier.
                    subspace_dist_list.Sort((s1, s2) => s1.dist.CompareTo(s2.dist));
                    // The whole list is swapped in under the lock and is not changed afterwards,
                    // so the reader below iterates it outside the lock.
                    lock (group_borders)
                        group_borders.subspace_dist = subspace_dist_list;
                }
            });

            List<SubspaceDist> subspace_dist_list_getter;
            lock (group_borders)
            {
                subspace_dist_list_getter = group_borders.subspace_dist;
            }

            // Keeps a limit only when the cursor would move less than a third of the vertex snap
            // distance to meet it.
            double margin = ToolBase.selection.DistanceVertexMin() / 3;
            AffineSubspace result = WholeSpace.singleton;
            corner_bitmask = 0;
            foreach (var sd in subspace_dist_list_getter)
            {
                var result2 = result;
                // For example, a floor plane and then a wall plane intersect in a line; the wall
                // is kept only if that line passes within the margin of the cursor.
                if (AffineSubspace.TryIntersect(ref result2, sd.subspace))
                    if (result2.AbsoluteDistanceToPoint(closest_point) < margin)
                    {
                        result = result2;
                        corner_bitmask |= 1 << sd.corner_num;
                    }
            }
            return result;
        }

        /// <summary>
        /// HandleCancel runs in finally, so previews, shadows and text are cleared even if building
        /// the commands throws.
        /// </summary>
        protected override void HandleAccept()
        {
            try
            {
                MoveAccept();
            }
            finally
            {
                HandleCancel();
            }
        }

        /// <summary>
        /// Collects one pick command for each face or edge and each group, then one KMove with the
        /// delta and copy count, then the apply step for the mode, and executes them all as one
        /// list. A section plane accepts by itself, and a zero delta does nothing.
        /// </summary>
        private void MoveAccept()
        {
            RemoveTextOnControllers();
            if (drag_section_plane != null)
            {
                drag_section_plane.MoveHandleAccept();
                return;
            }

            // A squared length below 1e-10 counts as no movement.
            if (delta.sqrMagnitude < 1e-10)
                return;

            var to_exec = new List<object>();

            foreach (var move_face in move_faces_or_edges)
            {
                // Only copied edge segments have no fedef; they are sent as new edges by their
                // endpoints.
                if (move_face.fedef == null)
                {
                    to_exec.Add(new KPickNewEdge
                    {
                        v1 = KApplyGeometry.Vec3a(move_face.copy_edge.v1),
                        v2 = KApplyGeometry.Vec3a(move_face.copy_edge.v2),
                    });
                    continue;
                }
                int id = move_face.fedef.entity_id;
                // Whole faces are picked by id; otherwise only the coordinates of the moving
                // points are sent, three numbers per point, in the same order as point_moves.
                if (move_face.can_shift)
                {
                    if (move_face.fedef is FaceDefinition)
                        to_exec.Add(new KPickFace { id = id });
                    else
                        Debug.LogWarning("T_Move can_shift: not a FaceDefinition!");
                }
                else
                {
                    var v_list = new List<double>();
                    int jj = 0;
                    foreach (var p in move_face.fedef.EnumVertices())
                    {
                        if (move_face.point_moves[jj++])
                            v_list.AddRange(KApplyGeometry.Vec3a(p));
                    }
                    to_exec.Add(new KPickVertices { id = id, v_list = v_list.ToArray() });
                }
            }

            foreach (var group_geom in move_subgroups)
                to_exec.Add(new KPickGroup { id = group_geom.gdef.group_id });


            // Steps mode sends the divided delta with |ncopies| copies, so the copies fall at
            // delta, 2·delta, ... and the last one at the cursor.
            var copy_count = ncopies >= 0 ? ncopies : -ncopies;
            BlinkingWhileWaitingOverlays(copy_count);

            var delta_a = KApplyGeometry.Vec3a(delta);
            to_exec.Add(new KMove { delta = delta_a, copy = copy_count });

            // 0 means move, 1 copy, 2 array, 3 steps; adding 4 gives the matching keep-selected
            // entry.
            int iopt;
            if (ncopies == 0)
                iopt = 0;
            else if (ncopies == 1 || ncopies == -1)
                iopt = 1;
            else if (ncopies > 1)
                iopt = 2;
            else
                iopt = 3;

            to_exec.Add(keep_selected ? apply_move[iopt + 4].KeepSelected : apply_move[iopt]);
            ExecuteOp.ExecuteOperations(to_exec);
        }

        KApplyGeometry[] apply_move;
        /// <summary>
        /// Builds the eight apply steps once, in the order used by the iopt index in MoveAccept.
        /// </summary>
        protected override void InitializeTool()
        {
            GameObject prefab = GetToolPrefab();
            apply_move = new KApplyGeometry[8];
            apply_move[0] = KApplyGeometry.Prebuild("Move", prefab);
            apply_move[1] = KApplyGeometry.Prebuild("Copy", copyIcon);
            apply_move[2] = KApplyGeometry.Prebuild("Array", copyIcon);
            apply_move[3] = KApplyGeometry.Prebuild("Copy Steps", copyIcon);
            apply_move[4] = KApplyGeometry.Prebuild("Move selected", prefab);
            apply_move[5] = KApplyGeometry.Prebuild("Copy selected", copyIcon);
            apply_move[6] = KApplyGeometry.Prebuild("Array selected", copyIcon);
            apply_move[7] = KApplyGeometry.Prebuild("Copy Steps selected", copyIcon);
        }

        /// <summary>
        /// Draws previews that stay while the operation runs: one at each multiple of delta up to
        /// total_copies. In move mode it first draws the original positions with the removal flag
        /// set, then treats the count as 1 so that the moved position is drawn once.
        /// </summary>
        void BlinkingWhileWaitingOverlays(int total_copies)
        {
            if (total_copies == 0)
            {
                foreach (var move_face in move_faces_or_edges)
                {
                    if (move_face.fedef is FaceDefinition)
                    {
                        var face = (FaceDefinition)move_face.fedef;
                        OverlayGeneralPolygonBorder(face, moveMat, 0, true);
                    }
                    else
                    {
                        var v1 = move_face.copy_edge.v1;
                        var v2 = move_face.copy_edge.v2;
                        OverlayEdge(v1, v2, moveMat, 0, false, true);
                    }
                }
                BlinkingWhileWaitingOverlaySimpleGroups(move_subgroups, true);
                total_copies = 1;
            }
            var overlay_move_lines = OverlayInstanced<O_InstancedEdges>(ToolBase.selection.instancedEdgesPrefab, moveMat, false);
            for (int i = 1; i <= total_copies; i++)
            {
                var cdelta = delta * i;
                foreach (var move_face in move_faces_or_edges)
                {
                    if (move_face.fedef is FaceDefinition)
                    {
                        var shifted = GetShiftedFace(move_face, cdelta);
                        if (shifted != null)
                            OverlayGeneralPolygonBorder(overlay_move_lines, shifted);
                    }
                    else
                    {
                        var v1 = move_face.copy_edge.v1;
                        var v2 = move_face.copy_edge.v2;
                        if (move_face.point_moves[0])
                            v1 += cdelta;
                        if (move_face.point_moves[1])
                            v2 += cdelta;
                        overlay_move_lines.Add(v1, v2);
                    }
                }
                var fcdelta = Matrix4x4.Translate((Vector3)cdelta);
                BlinkingWhileWaitingOverlayGroups(move_subgroups, groups_shadows, i, fcdelta);
            }
        }

        /// <summary>
        /// Draws the group boxes where they now stand, with no offset.
        /// </summary>
        public static void BlinkingWhileWaitingOverlaySimpleGroups(List<GroupGeometry> move_subgroups, bool for_removal)
        {
            BlinkingWhileWaitingOverlaySimpleGroups(move_subgroups, Matrix4x4.identity, for_removal);
        }

        /// <summary>
        /// Draws each group's content bounds as box edges, placed by fcdelta applied after the
        /// group's rotated matrix.
        /// </summary>
        public static void BlinkingWhileWaitingOverlaySimpleGroups(List<GroupGeometry> move_subgroups, Matrix4x4 fcdelta, bool for_removal)
        {
            if (move_subgroups.Count > 0)
            {
                using (var read_access = ToolBase.selection.geometry.WaitReadAccess())
                {
                    foreach (var gg in move_subgroups)
                    {
                        var bounds = read_access.ComputeBounds(gg.gdef.cdef);
                        var nabounds = new NotAlignedBounds(bounds, fcdelta * (Matrix4x4)gg.GetRotatedGDefMatrix());
                        ToolBase.OverlayBoxEdges(nabounds, null, 0, false, for_removal);
                    }
                }
            }
        }

        /// <summary>
        /// c is the 1-based copy number. When a shadow exists for that copy, each of its meshes is
        /// copied into an overlay mesh with the vertices moved by fcdelta; otherwise the group is
        /// shown as box edges.
        /// </summary>
        public static void BlinkingWhileWaitingOverlayGroups(List<GroupGeometry> move_subgroups,
            List<GameObject> groups_shadows, int c, Matrix4x4 fcdelta)
        {
            bool did_it_something = false;
            if (groups_shadows != null)
                if (c <= groups_shadows.Count)
                {
                    var go = groups_shadows[c - 1];
                    foreach (var mesh_filter in go.GetComponentsInChildren<MeshFilter>())
                    {
                        var mesh = mesh_filter.sharedMesh;
                        if (mesh == null)
                            continue;

                        var overlay_mesh = OverlayMesh(null);
                        Vector3[] vertices = mesh.vertices;
                        for (int j = 0; j < vertices.Length; j++)
                            vertices[j] = fcdelta.MultiplyPoint(vertices[j]);
                        MeshMaker.SetVerticesAndIndexFormat(overlay_mesh, vertices);

                        var normals = mesh.normals;
                        CheckFinite.Check(normals);
                        // Normals are copied unchanged; the caller in this class passes only a
                        // translation, which leaves normals valid.
                        overlay_mesh.normals = normals;
                        overlay_mesh.subMeshCount = mesh.subMeshCount;
                        for (int jj = 0; jj < mesh.subMeshCount; jj++)
                        {
                            var ix = mesh.GetIndices(jj);
                            // Bounds are skipped per submesh and computed once after all index
                            // sets are in.
                            overlay_mesh.SetIndices(ix, mesh.GetTopology(jj), jj, calculateBounds: false);
                        }
                        overlay_mesh.RecalculateBounds();
                        did_it_something = true;
                    }
                }
            if (!did_it_something)
                BlinkingWhileWaitingOverlaySimpleGroups(move_subgroups, fcdelta, false);
        }

        /// <summary>
        /// Command records collected by MoveAccept and run by ExecuteOperations; cmd names the
        /// operation and id is the face or edge entity_id.
        /// </summary>
        [System.Serializable]
        public class KPickFace
        {
            public string cmd = "edit_pick_face";
            public int id;
        }

        /// <summary>
        /// id is the group_id of the group to move or copy.
        /// </summary>
        [System.Serializable]
        public class KPickGroup
        {
            public string cmd = "edit_pick_group";
            public int id;
        }

        /// <summary>
        /// v_list holds x, y, z for each moving point of the face or edge, in vertex order.
        /// </summary>
        [System.Serializable]
        public class KPickVertices
        {
            public string cmd = "edit_pick_vertices";
            public int id;
            public double[] v_list;
        }

        /// <summary>
        /// The endpoints of an edge segment that is copied as a new edge.
        /// </summary>
        [System.Serializable]
        public class KPickNewEdge
        {
            public string cmd = "edit_pick_new_edge";
            public double[] v1, v2;
        }

        /// <summary>
        /// delta is the offset for one step; copy is 0 for a plain move, otherwise the number of
        /// copies.
        /// </summary>
        [System.Serializable]
        public class KMove
        {
            public string cmd = "edit_move";
            public double[] delta;
            public int copy;
        }
        
        /// <summary>
        /// Builds the tool menu. Copy count and steps entries appear only during a drag that can
        /// copy; the copy, move, lock and distance entries are always listed, with copy and move
        /// enabled only while a drag is active.
        /// </summary>
        public override IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl)
        {
            bool is_active = GetControllerUsingTool() != null;

            var list = new List<PopupMenuItem>();
            if (is_active && can_ever_copy)
            {
                int[][] digits = new int[][] {
                    new[]{ 1,2,3,4,5,6,7,8 },
                    new[]{ 9,10,12,15,16,18,20,24 },
                    new[]{ 25,30,32,36,40,45,48,50 },
                };
                // Picking a count keeps the current sign, so steps mode stays steps: picking 5
                // while ncopies is -3 gives -5.
                AddDigitsMenu(list, "number of copies", digits, ncopies >= 0 ? ncopies : -ncopies,
                    (int n) => { if (ncopies < 0) n = -n; ChangeNCopies(n); });

                list.Add(new(
                    "divide distance in steps",
                    checkbox: PopupMenuItem.CheckedIf(ncopies < -1),
                    on_click: delegate
                    {
                        // Flips between array and steps with the same count, for example 5 and -5;
                        // from move or a single copy it goes straight to 2 steps.
                        int new_ncopies = -ncopies;
                        if (ncopies >= -1 && ncopies <= 1)
                            new_ncopies = -2;
                        ChangeNCopies(new_ncopies);
                    },
                    hint: "put copies between the start and end point,\ninstead of beyond the end point"));
                list.Add(PopupMenuItem.separator);
            }
            // Switches to a single copy only from move mode, so an array count already chosen is
            // kept.
            list.Add(new("copy",
                checkbox: PopupMenuItem.BulletIf(is_active && ncopies != 0),
                on_click: PopupMenuItem.ActionIf(is_active && can_ever_copy, delegate{ if (ncopies == 0) ChangeNCopies(1); })));
            list.Add(new("move",
                checkbox: PopupMenuItem.BulletIf(!is_active || ncopies == 0),
                on_click: PopupMenuItem.ActionIf(is_active, delegate { ChangeNCopies(0); })));

            list.Add(PopupMenuItem.separator);
            list.Add(LockMenuItem(active: true));
            list.Add(DistanceMenuItem("set distance...", ctrl, current_distance, OnNumbersRecognized));

            return list;
        }
    }
}

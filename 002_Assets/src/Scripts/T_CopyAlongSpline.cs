/*
 * Lets the user build a path out of edges and then either place copies of a picked group at even
 * spacing along that path or wrap a polygonal tube around it. Hover keeps the static edge set
 * `locally_selected` in step with the global selection. Two background jobs run per controller:
 * one finds the path edge nearest the controller, and one grows the connected chain under the
 * pointer. A press calls `StartSelectEdges`, `StartCopyAlongSpline` or `StartTube`, and each of
 * these sets `mode`. Drag then redraws the preview for that mode, and accept turns the preview
 * into an operation list for `ExecuteOp.ExecuteOperations`. The static fields outlive one
 * activation and are reset through `ClearDispatchers`.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using BaroqueUI;
using BaroqueUI.Protocol;
using System.Linq;


namespace VRSketch4
{
    public partial class T_CopyAlongSpline : ToolBase
    {
        /// <summary>
        /// Serves two purposes in `HandleDragCopyAlongSpline`: it caps how many transforms go into
        /// `copies` (the default copy counts toward the cap), and it is the divisor that gives the
        /// smallest allowed spacing, `total_length / maximumNumberOfCopies`.
        /// </summary>
        public int maximumNumberOfCopies;

        /// <summary>
        /// Used for the instanced wire previews: the box outline of each pending copy and the rings
        /// and side lines of the pending tube.
        /// </summary>
        public Material greenEdgesMat;
        /// <summary>
        /// Used for the line from the path start to the controller while copying, and for the
        /// radius guide lines while dragging a tube.
        /// </summary>
        public Material futureRadiusMat;
        /// <summary>
        /// Used for the hover guide lines toward the nearest edge and for the sphere drawn on a
        /// group that can be copied.
        /// </summary>
        public Material greenMat;
        /// <summary>
        /// Drawn at the hover point and turned so that its forward axis follows the nearest path
        /// edge.
        /// </summary>
        public O_Pointer circlePointer;
        
        /// <summary>
        /// Static, so other code can drop the path edges and every controller's cached hover state
        /// without a tool instance.
        /// </summary>
        public static void DeactivateLocalSelection()
        {
            ClearDispatchers(false);
        }


        // ------------------------------------------------------------

        // The Dispatchers is a glorified dictionary stored as a list:
        // it gives for each controller index (0 or 1) a helper object.

        class Dispatchers
        {
            //
            public BkgndThread.Compute<SymEdge?> dispatcher_nearest_edge;
            /// <summary>
            /// Holds the answer of the last finished nearest-edge job. Hover reuses it while the
            /// next job is still running, and it stays null until the first job finishes.
            /// </summary>
            public SymEdge? nearest_edge;

            /// <summary>
            /// `current_spline` is the chain being highlighted, and is read only on the main
            /// thread. `auto_spline` is where the background chain job drops its result.
            /// </summary>
            public HashSet<SymEdge> current_spline;
            public HashSet<SymEdge> auto_spline;

            //
            public BkgndThread.Dispatcher dispatcher_auto_spline = new BkgndThread.Dispatcher();
            /// <summary>
            /// Guards `auto_spline`: the scheduled delegate writes it under this lock, and
            /// `HandleHover` takes and clears it under the same lock.
            /// </summary>
            public object auto_spline_lock = new object();
        }

        /// <summary>
        /// Picks which branch `HandleDrag` and `HandleAccept` run. `None` is set by `ClearAll` and
        /// makes both of them do nothing mode-specific.
        /// </summary>
        enum Mode
        {
            None,
            SelectEdges,
            CopyAlongSpline,
            Tube,
        }

        /// <summary>
        /// Static, so the per-controller helpers are shared by every instance of the tool. The
        /// array is created and filled by `ctrl.GetAdditionalData`.
        /// </summary>
        static Dispatchers[] dispatchers;
        /// <summary>
        /// The path edges. The set is static, so it keeps its contents after the tool is left,
        /// until a full clear or a sync from the selection replaces it.
        /// </summary>
        static HashSet<SymEdge> locally_selected = new HashSet<SymEdge>();
        /// <summary>
        /// The selection `Version` seen at the last sync. Because the field is typed `object`, the
        /// comparison in `HandleHover` is a reference comparison. Setting it to null forces a
        /// resync on the next hover.
        /// </summary>
        static object locally_selected_from_version;
        /// <summary>
        /// True while `locally_selected` mirrors edges taken from the global selection. In that
        /// state `ChooseSplineFromSelection` writes the narrowed path back into the selection, and
        /// accept does not keep the set.
        /// </summary>
        static bool locally_selected_from_selection;

        Mode mode;
        /// <summary>
        /// Prebuilt in `InitializeTool`. `AcceptCopyAlongSpline` and `AcceptTube` each append their
        /// own one as the last item of the list they execute.
        /// </summary>
        KApplyGeometry apply_copy_along;
        KApplyGeometry apply_tube;


        /// <summary>
        /// Always resets the per-controller nearest-edge and chain state. It leaves `auto_spline`
        /// and `dispatcher_auto_spline` alone, so a pending chain job can still deliver a result
        /// later.
        /// </summary>
        private static void ClearDispatchers(bool keep_locally_selected)
        {
            if (!keep_locally_selected)
            {
                locally_selected.Clear();
                // `Clear` keeps the set's storage, so `TrimExcess` is what lets a large path's
                // memory go.
                locally_selected.TrimExcess();
                locally_selected_from_version = null;
                locally_selected_from_selection = false;
            }
            if (dispatchers != null)
            {
                foreach (var d in dispatchers)
                    if (d != null)
                    {
                        d.current_spline = null;
                        d.dispatcher_nearest_edge = null;
                        d.nearest_edge = null;
                    }
            }
        }

        /// <summary>
        /// Drops every preview (`copies`, `tube_sections`, `copy_group`) and the mode, so no later
        /// drag or accept can act on stale data.
        /// </summary>
        void ClearAll(bool keep_locally_selected)
        {
            copies = null;
            tube_sections = null;
            copy_group = null;
            mode = Mode.None;

            ClearDispatchers(keep_locally_selected);
        }
        
        /// <summary>
        /// Also reached through `HandleCancel`, so a cancel resets as fully as this button does,
        /// including the path edges.
        /// </summary>
        public override void HandleClickToolBoxButton(){ ClearAll(false); }


        // ------------------------------------------------------------


        protected override bool HandleHover(BaroqueUI.Controller ctrl)
        {
            // *** reset the "locally selected" edges ***
            if (locally_selected_from_version != selection.currently_selected.Version)
            {
                /* Each time the selection changed, sync "locally_selected"
                 * with the selected edge(s).
                 */
                var sel_edges = (from sel in selection.currently_selected.OfType<Selection.SelectAlongEdge>()
                                   select sel.AsEdge()).ToArray();
 
                // Whenever the selection holds edge items, they replace the path entirely rather
                // than adding to it, and the path is marked as coming from the selection.
                if (sel_edges.Length > 0)
                {
                    locally_selected = new HashSet<SymEdge>(sel_edges);
                    locally_selected_from_selection = true;
                }
                else if (locally_selected_from_selection)
                {
                    /* Only clear 'locally_selected' if the selection becomes empty and we
                     * are the ones that caused the selection to become non-empty.
                     */
                    locally_selected.Clear();
                    // Once cleared, later hovers see the flag as false, so a path the user builds
                    // by clicking edges is not wiped by the selection staying empty.
                    locally_selected_from_selection = false;
                }

                // Stored after either branch, so the sync above runs only once for each selection
                // change.
                locally_selected_from_version = selection.currently_selected.Version;
            }


            // ------------------------------------------------------------

            /* Collect the hover information: 'closest' points to the
             * nearest point either on a visible selectable component, or
             * where the controller's ray hits the drag plane if no object
             * is selectable near enough.
             *
             * Additionally, 'nearest_edge' is the locally selected edge nearest
             * to the controller in space.
             */

            var p_of_ctrl = GetPos(ctrl);


            /* Hack to get a constantly-updated result of "which edge is
             * the nearest from the controller", in a thread.  But it's
             * attached to the controller 'ctrl', so it has to be cleared
             * as soon as the current hover ends.  This is done in
             * "ClearDispatchers(keep_locally_selected: false)".
             */
            var disp = ctrl.GetAdditionalData(ref dispatchers);
            // A new job starts only when none is pending and there are path edges. Because a
            // finished job is dropped below, the nearest edge keeps being recomputed while the
            // hover goes on.
            if (disp.dispatcher_nearest_edge == null
                && locally_selected.Count > 0)
            {
                var local_sel = locally_selected.ToArray();     // querying a HashSet from a thread may cause crashes?
                disp.dispatcher_nearest_edge = new BkgndThread.Compute<SymEdge?>(
                    delegate
                    {
                        // Linear scan for the smallest `DistanceToSegment2`; on a tie the first
                        // edge found wins. An empty copy would return null.
                        SymEdge? answer = null;
                        double closest_dist = double.PositiveInfinity;
                        foreach (var edge in local_sel)
                        {
                            // `p_of_ctrl` is captured when the job is created, so the answer
                            // refers to where the controller was then, not where it is now.
                            double candidate = p_of_ctrl.DistanceToSegment2(edge.v1, edge.v2);
                            if (candidate < closest_dist)
                            {
                                closest_dist = candidate;
                                answer = edge;
                            }
                        }
                        return answer;
                    });
            }
            SymEdge? nearest_edge = null;
            if (disp.dispatcher_nearest_edge != null)
            {
                // The check does not block. When the job is done, its answer is cached and the
                // dispatcher is cleared so that the next hover starts a fresh job. Until then the
                // previous answer is used.
                if (disp.dispatcher_nearest_edge.TryGetAnswer(out nearest_edge))
                {
                    disp.dispatcher_nearest_edge = null;
                    disp.nearest_edge = nearest_edge;
                }
                else
                    nearest_edge = disp.nearest_edge;
            }


            // Bits for `FindClosest` that decide what kinds of thing may be picked. Which bits are
            // added depends on whether a nearest path edge exists and, when it does, on whether
            // the path came from the selection.
            int mask = 1025;

            if (nearest_edge != null)
            {
                mask |= 2080;

                if (locally_selected_from_selection)
                    mask |= 2;
            }
            else
            {
                mask |= 4;
            }

            var closest = FindClosest(ctrl, mask);

            AlignmentHapticFeedback(closest, ctrl, true);


            // This branch handles an edge under the pointer while the path was built by local
            // clicks: it toggles the whole connected chain through that edge, not just the one
            // edge.
            var closest_isedge = closest as Selection.SelectAlongEdge;
            if (closest_isedge != null && !locally_selected_from_selection)
            {
                /* this is if we want to auto-detect a connected spline on the "closest"
                 * clicked piece; but only use it if the selection was not emptied
                 */
                if (disp.current_spline == null)
                    disp.current_spline = new HashSet<SymEdge>();

                var e = closest_isedge.AsEdge();
                // If the pointed edge is not in the chain already shown, a finished background
                // chain is adopted here and checked again. The lock keeps the handover atomic with
                // respect to the writing thread.
                bool contains = disp.current_spline.Contains(e);

                if (!contains)
                {
                    lock (disp.auto_spline_lock)
                    {
                        if (disp.auto_spline != null)
                        {
                            disp.current_spline = disp.auto_spline;
                            disp.auto_spline = null;
                            contains = disp.current_spline.Contains(e);
                        }
                    }
                }
                // No known chain contains the edge yet. A chain job is scheduled and the hover
                // returns with only a gray marker, so the highlight appears on a later frame once
                // the job's result contains `e`.
                if (!contains)
                {
                    ShowLocalSelection();

                    // Read before the delegate is built, so the job holds this geometry object
                    // even if `selection.geometry` changes later.
                    var geometry = selection.geometry;
                    disp.dispatcher_auto_spline.Schedule(delegate
                    {
                        var dst = new HashSet<SymEdge> { e };
                        using (var access = geometry.WaitBVHAccess())
                        {
                            // Extends from `e` in both directions, once from `e` and once from
                            // `e.Reverse()`, so the set holds the full chain on either side of the
                            // pointed edge.
                            T_Select.SelectLineExtension(access, e, dst, true);
                            T_Select.SelectLineExtension(access, e.Reverse(), dst, true);
                        }
                        lock (disp.auto_spline_lock)
                        {
                            disp.auto_spline = dst;
                        }
                    });
                    OverlayPointer(closest.GetPoint(), Quaternion.identity, selection.verySmallSpherePrefab,
                                    Selection.GetMaterial(Color.gray));
                    return false;
                }

                // Passing the chain skips those edges in the dimmed path drawing, so they are
                // drawn only once, in the strong toggle colour below.
                ShowLocalSelection(disp.current_spline);
                // The whole chain is removed or added according to whether this one edge is
                // already in the path, even if the chain's other edges are in a mixed state.
                bool is_sel = locally_selected.Contains(closest_isedge.AsEdge());
                var color = is_sel ? Selection.DELETE_COLOR : Selection.ADD_COLOR;
                OverlayPointer(closest.GetPoint(), Quaternion.identity, selection.verySmallSpherePrefab,
                                Selection.GetMaterial(color));
                var mat = Selection.GetSelectedEdgeMaterial(color);
                var io = OverlayInstanced<O_InstancedThickEdges>(selection.instancedThickEdgesPrefab, mat);
                foreach (var edge in disp.current_spline)
                    io.Add(edge.v1, edge.v2);
                // For example, one edge gives "select edge" and five give "select 5 edges".
                string blah = disp.current_spline.Count == 1 ? "edge" : string.Format("{0} edges", disp.current_spline.Count);
                CustomHintSticky(ctrl, closest, (is_sel ? "deselect " : "select ") + blah);

                // `StartSelectEdges` always returns true, so any press here enters `SelectEdges`
                // mode.
                return PressDown(ctrl) && StartSelectEdges(disp.current_spline, is_sel);
            }

            if (nearest_edge != null)
            {
                ShowLocalSelection();

                // With path edges present, pointing at a group that has a `topggeom` offers to
                // copy it along the path. Anything else offers a tube.
                var group = closest as Selection.SelectGroup;
                if (group != null && group.topggeom != null)
                {
                    FlashFlat(ctrl, group, Selection.ADD_COLOR);

                    OverlayPointer(group.GetPoint(), Quaternion.identity, selection.smallSpherePrefab, greenMat);
                    CustomHintSticky(ctrl, closest, string.Format("copy {0} along path", group._GetText("")));

                    return PressDown(ctrl) && StartCopyAlongSpline(group);
                }
                else
                {
                    /* under the controller:
                     * - the exact point
                     * - the point actually projected on the edge
                     * - that point moved towards the controller's line
                     *   (this is different if the user wants to create
                     *   a non-right angle with the edge) */

                    Vector3d point = closest.GetPoint();
                    // `secondPointOnEdge` adds to `point` only the part of the offset to
                    // `projectedPointOnEdge` that runs along the edge. The two guide lines are
                    // therefore one segment parallel to the edge and one segment across it.
                    // Example: an edge along x, `point` (2,1,0), projected point (1,0,0). The
                    // offset is (-1,-1,0), its part along x is (-1,0,0), so `secondPointOnEdge` is
                    // (1,1,0).
                    Vector3d P1 = nearest_edge.Value.v1, P2 = nearest_edge.Value.v2;
                    Vector3d projectedPointOnEdge = point.MoveBetweenPoints(P1, P2);
                    Vector3d secondPointOnEdge =
                        point + Vector3d.Project(projectedPointOnEdge - point, P2 - P1);

                    OverlayEdge(point, secondPointOnEdge, greenMat, HALFTHICK_LINE);
                    OverlayEdge(secondPointOnEdge, projectedPointOnEdge,
                        greenMat, HALFTHICK_LINE);

                    // `LookRotation` points the circle's forward axis along the edge, so the
                    // circle previews a tube cross-section.
                    var rot = Quaternion.LookRotation((Vector3)(P2 - P1));
                    OverlayPointer(point, rot, circlePointer);

                    string hint = "click for a tube; or pick a component to copy";
                    if (!locally_selected_from_selection)
                        hint = "click for a tube; or pick a component; or pick more edges";
                    CustomHint(ctrl, hint);

                    return PressDown(ctrl) && StartTube(point, nearest_edge.Value);
                }
            }
            else
            {
                // With no path edges the only action is building a path, so a press here does
                // nothing.
                ShowLocalSelection();

                OverlayPointer(closest.GetPoint(), GetRot(ctrl));

                CustomHint(ctrl, "click on edges to define the path");
                return false;
            }
        }


        // ------------------------------------------------------------


        void ShowLocalSelection(HashSet<SymEdge> except_on = null)
        {
            /* Show the locally selected edges, in a desaturated version */
            if (locally_selected.Count > 0)
            {
                // A 75% blend from black toward `ADD_COLOR`, so path edges read as a darker
                // version of the add colour.
                var desat_color = Color.Lerp(Color.black, Selection.ADD_COLOR, 0.75f);
                var mat = Selection.GetSelectedEdgeMaterial(desat_color);
                var io = OverlayInstanced<O_InstancedThickEdges>(selection.instancedThickEdgesPrefab, mat);
                foreach (var edge in locally_selected)
                    if (except_on == null || !except_on.Contains(edge))
                        io.Add(edge.v1, edge.v2);
            }
        }


        /// <summary>
        /// Static, and it works only on its arguments. Every edge is indexed by its two endpoints,
        /// converted to single precision for the lookup. Two chains are then grown from the ends of
        /// the edge nearest `source_pt`. Each edge is used at most once, and growth stops at a dead
        /// end or a fork. Example with the closed triangle A-B-C and AB nearest: the chain from A
        /// takes CA and then BC, the chain from B finds nothing left, and the result is [B,C,A,B].
        /// Its first and last points are equal.
        /// </summary>
        public static bool Th_TryFindCurrentSpline(Vector3d source_pt,
            IEnumerable<SymEdge> currently_selected_edges, out List<Vector3d> points)
        {
            /* Finds a single spline from a collection of edges, starting
             * in 'source_pt'.  Indeed the 'currently_selected_edges' could be
             * one or more disconnected splines.  We only keep the spline
             * that contains the edge closest to source_pt.
             *
             * Returns false if no spline at all can be found, which
             * happens if the collection of edges is empty.
             */
            var remaining = new gp
            {
                edges = new HashSet<SymEdge>(),
                pts_to_edge = new Vector3Bag<SymEdge>(),
            };
            foreach (var edge in currently_selected_edges)
            {
                remaining.edges.Add(edge);
                remaining.pts_to_edge.Add((Vector3)edge.v1, edge);
                remaining.pts_to_edge.Add((Vector3)edge.v2, edge);
            }
            SymEdge edge_close_to_source = default(SymEdge);

            // Checked after the index is built, so an empty input leaves `points` null and returns
            // false before `edge_close_to_source` is used.
            if (remaining.edges.Count == 0)
            {
                points = null;
                return false;
            }

            /* store in edge_close_to_source the first edge to connect
             * from, i.e. the edge closest to source_pt
             */
            var closest_dist = double.PositiveInfinity;
            foreach (var edge in remaining.edges)
            {
                double dist = source_pt.DistanceToSegment2(edge.v1, edge.v2);
                if (dist < closest_dist)
                {
                    closest_dist = dist;
                    edge_close_to_source = edge;
                }
            }
            var dst1 = new List<Vector3d>() { edge_close_to_source.v1 };
            var dst2 = new List<Vector3d>() { edge_close_to_source.v2 };
            // The starting edge is removed so that neither chain can walk back over it.
            remaining.edges.Remove(edge_close_to_source);

            while (ExtendSpline(dst1, ref remaining)) { }
            while (ExtendSpline(dst2, ref remaining)) { }

            // `dst1` is reversed and `dst2` is appended, so the points run from one far end,
            // through the starting edge, to the other far end without a gap.
            points = dst1;
            points.Reverse();
            points.AddRange(dst2);

            /* the ordering of 'points' is now in some order that looks
             * good for a human, but not necessarily the order from
             * source_pt (closest extremity of the chain) :-/
             */
            if (Vector3d.Distance2(source_pt, points[0]) >
                Vector3d.Distance2(source_pt, points.Last()))
                points.Reverse();          /* fix that */

            return true;
        }


        /// <summary>
        /// Returns true only in `SelectEdges` mode. Copy and tube drags leave this to the base
        /// class.
        /// </summary>
        protected override bool AlwaysStopAfterTriggerRelease()
        {
            return mode == Mode.SelectEdges;
        }

        protected override void HandleDrag(BaroqueUI.Controller follow_ctrl,
            BaroqueUI.Controller other_ctrl = null)
        {
            // `SelectEdges` only redraws the path. `None` matches no case and draws nothing.
            switch (mode)
            {
                case Mode.SelectEdges:
                    ShowLocalSelection();
                    break;

                case Mode.CopyAlongSpline:
                    HandleDragCopyAlongSpline(follow_ctrl);
                    break;

                case Mode.Tube:
                    HandleDragTube(follow_ctrl, other_ctrl);
                    break;
            }
        }

        protected override void HandleCancel()
        {
            HandleClickToolBoxButton();
        }

        protected override void HandleAccept()
        {
            // The path is kept only after a selection click on a path built by local clicks. After
            // a copy or a tube, or when the path mirrors the selection, `ClearAll` empties it.
            bool keep_locally_selected = false;
            switch (mode)
            {
                case Mode.CopyAlongSpline:
                    AcceptCopyAlongSpline();
                    break;

                case Mode.Tube:
                    AcceptTube();
                    break;

                case Mode.SelectEdges:
                    if (!locally_selected_from_selection)
                        keep_locally_selected = true;
                    break;
            }

            ClearAll(keep_locally_selected);
        }


        // ------------------------------------------------------------

        protected override void InitializeTool()
        {
            // Both are built once here so that each accept can append a ready-made apply step.
            apply_copy_along = KApplyGeometry.Prebuild("Copy Along", GetToolPrefab());
            apply_tube = KApplyGeometry.Prebuild("Tube", GetToolPrefab());
        }


        // ------------------------------------------------------------

        [StructLayout(LayoutKind.Auto)]
        struct gp
        {
            /* "pseudo-global variables" to pass to ExtendSpline() */
            public Vector3Bag<SymEdge> pts_to_edge;
            /// <summary>
            /// Passed by `ref`, so removals from `edges` made by one `ExtendSpline` call are seen
            /// by the next call and by the second chain.
            /// </summary>
            public HashSet<SymEdge> edges;
        }

        /* appends to 'dst' the far end of the one remaining edge that continues it; false at an end or a fork */
        static bool ExtendSpline(List<Vector3d> dst, ref gp remaining)
        {
            // Unused edges touching the last point are collected. `Distinct` merges repeated
            // entries, such as an edge whose two endpoints share one key. Exactly one candidate
            // continues the chain; zero means a dead end and two or more mean a fork.
            Vector3d last = dst[dst.Count - 1];
            var next = remaining.pts_to_edge.EnumValues((Vector3)last).Where(remaining.edges.Contains).Distinct().ToList();
            if (next.Count != 1)
                return false;
            remaining.edges.Remove(next[0]);
            // The endpoint nearer `last` is the one already shared, so the other endpoint is
            // appended. If both are equally near, `v2` is taken.
            dst.Add(Vector3d.Distance2(next[0].v1, last) <= Vector3d.Distance2(next[0].v2, last) ? next[0].v2 : next[0].v1);
            return true;
        }

        /// <summary>
        /// Toggles the whole chain: removal when the pointed edge was already a path edge, union
        /// otherwise.
        /// </summary>
        bool StartSelectEdges(HashSet<SymEdge> current_spline, bool is_sel)
        {
            if (is_sel)
            {
                foreach (var edge in current_spline)
                    locally_selected.Remove(edge);
            }
            else
            {
                locally_selected.UnionWith(current_spline);
            }
            mode = Mode.SelectEdges;
            return true;
        }

        //

        Vector3d controller_click_pt;
        /// <summary>
        /// Sum of the segment lengths of the chosen path. It is set by `ChooseSplineFromSelection`
        /// and sets the smallest copy spacing.
        /// </summary>
        double total_length;

        /// <summary>
        /// Narrows the path to the single chain nearest `point0` and rebuilds the edges from
        /// consecutive points. Example: points [A,B,C] with |AB|=2 and |BC|=3 give two edges and a
        /// `total_length` of 5. `controller_click_pt` is kept as the anchor that copy transforms
        /// are measured from.
        /// </summary>
        bool ChooseSplineFromSelection(Vector3d point0, out List<Vector3d> pts)
        {
            /* picking a spline from roughly 'point0' */
            controller_click_pt = point0;
            if (!Th_TryFindCurrentSpline(controller_click_pt, locally_selected,
                out pts))
                return false;

            /* update the set of currently selected edges to match the 'pts'
             */
            locally_selected.Clear();
            total_length = 0;
            for (int i = 1; i < pts.Count; ++i)
            {
                Vector3d p1 = pts[i - 1], p2 = pts[i];
                total_length += Vector3d.Distance(p1, p2);
                locally_selected.Add(new SymEdge(p1, p2));
            }
            // When the path mirrors the selection, the selection is replaced with the narrowed
            // edges. Any other branches the user had selected are dropped from it.
            if (locally_selected_from_selection)
            {
                selection.ClearSelection();
                foreach (var e in locally_selected)
                    selection.AddToSelection(e.v1, e.v2);
            }

            return true;
        }


        /// <summary>
        /// The numeric values match the menu positions 0 to 3 passed to `SetRotationMode` and
        /// `RotationMenuText`.
        /// </summary>
        enum RotationMode
        {
            Free = 0,
            AvoidTwist = 1,
            XYPlane = 2,
            NoRotation = 3,
        }

        /// <summary>
        /// Null until the first read, after which the registry is not read again. `SetRotationMode`
        /// overwrites it.
        /// </summary>
        static int? _rotation_mode = null;

        static RotationMode GetRotationMode()
        {
            if (_rotation_mode == null)
            {
                /* initialise */
                var val = MessageBox.ReadRegistry("unity_copy_along_rot", "");
                int i;
                // A missing or non-numeric stored value falls back to `AvoidTwist`. An
                // out-of-range integer is still cast, and in `HandleDragCopyAlongSpline` it
                // reaches the `default` branch, which behaves like `Free`.
                if (!int.TryParse(val, out i))
                    i = (int)RotationMode.AvoidTwist;
                _rotation_mode = i;
            }
            return (RotationMode)_rotation_mode.Value;
        }

        static void SetRotationMode(int value)
        {
            /* set and save into the registry */
            _rotation_mode = value;
            // Saved as decimal text, so the `int.TryParse` in `GetRotationMode` reads it back.
            MessageBox.WriteRegistry("unity_copy_along_rot", value.ToString());
        }

        internal static string RotationMenuText(int num, string text)
        {
            // Four leading spaces are always added, and the current mode also gets a check mark in
            // front. For example, "no twist" with `AvoidTwist` active becomes "✓    no twist".
            text = "    " + text;
            if (num == (int)GetRotationMode())
            {
                text = "✓" + text;
            }
            return text;
        }


        /// <summary>
        /// Oriented box of the group's definition under its rotated matrix. Each copy's preview box
        /// is derived from it, and its largest axis decides `remove_original`.
        /// </summary>
        NotAlignedBounds selected_nabounds;
        Selection.SelectGroup copy_group;

        bool StartCopyAlongSpline(Selection.SelectGroup selected_group)
        {
            // Only groups with a `topggeom` can be copied, because their bounds and `group_id`
            // come from it.
            if (selected_group == null || selected_group.topggeom == null)
                return false;


            // The read access is released at the end of the `using` block, before
            // `ChooseSplineFromSelection`, which can change the selection.
            using (var access = selection.geometry.WaitReadAccess())
            {
                GroupGeometry selected_group_geom = selected_group.topggeom;
                var cdefBoundsRef = access.ComputeBounds(selected_group_geom.gdef.cdef);
                var rotMatrix = (Matrix4x4)selected_group_geom.GetRotatedGDefMatrix();
                selected_nabounds = new NotAlignedBounds(cdefBoundsRef, rotMatrix);
            }

            if (!ChooseSplineFromSelection(selected_group.GetPoint(),
                                           out spline_pts))
                return false;

            // The mode switches only after a path is found, so a failure leaves the previous mode
            // and previews as they were.
            copies = null;
            copy_group = selected_group;
            mode = Mode.CopyAlongSpline;
            remove_original = false;

            return true;
        }


        // ------------------------------------------------------------

        List<Vector3d> spline_pts;
        /// <summary>
        /// Full transforms for the pending copies. When an entry was added as the default copy, it
        /// is a plain translation from the click point to the path start and sits at index 0.
        /// </summary>
        List<Matrix4x4d> copies;
        /// <summary>
        /// Set during drag and cut back on accept for locked groups. When true, entry 0 is applied
        /// to the original instead of making a copy.
        /// </summary>
        bool remove_original;

        void HandleDragCopyAlongSpline(BaroqueUI.Controller follow_ctrl)
        {
            // The spacing along the path is the controller's distance from the path start, with a
            // lower limit of `total_length / maximumNumberOfCopies`. For example, a length of 10
            // with a cap of 20 never spaces copies closer than 0.5.
            double radius = Vector3d.Distance(GetPos(follow_ctrl), spline_pts[0]);
            radius = Math.Max(radius, total_length / maximumNumberOfCopies);


            /* pointers */
            OverlayPointer(spline_pts[0], Quaternion.identity, selection.verySmallSpherePrefab,
                            Selection.GetMaterial(Color.gray));
            OverlayPointer(GetPos(follow_ctrl), Quaternion.identity, selection.verySmallSpherePrefab,
                            Selection.GetMaterial(Color.gray));
            OverlayEdge(spline_pts[0], GetPos(follow_ctrl), futureRadiusMat, 0f);


            // `rotate_controller` piles up the smallest turn between each pair of consecutive
            // segments. `rotate` is the version of it after the mode adjustment, and it is what
            // goes into each copy's transform.
            Quaterniond rotate = Quaterniond.identity;
            Quaterniond rotate_controller = Quaterniond.identity;
            var pts = spline_pts;
            Vector3d currentPoint = pts[0];
            double remainingLength = radius;
            int ib = 1;

            // The list is reused and refilled on every drag frame, so accept always sees the
            // latest preview.
            if (copies == null)
                copies = new List<Matrix4x4d>();
            else
                copies.Clear();
            var rotation_mode = GetRotationMode();

            /* default copy */
            Vector3d v = currentPoint - controller_click_pt;
            remove_original = false;
            // A click point that lies on the path start (within 1e-5) adds no default copy.
            if (v.sqrMagnitude > 1e-5 * 1e-5)
            {
                copies.Add(Matrix4x4d.GetTranslationMatrix(v));
                float max_dim = Mathf.Max(selected_nabounds.dx.sqrMagnitude,
                                          selected_nabounds.dy.sqrMagnitude,
                                          selected_nabounds.dz.sqrMagnitude);
                // Both sides are squared lengths. The original is moved rather than duplicated
                // when the offset is under 13% of the longest box axis. For example, with a
                // longest axis of 1 the threshold is 0.13.
                if (v.sqrMagnitude < max_dim * 0.13f * 0.13f)
                    remove_original = true;
            }

            /* copies along the path */
            Vector3d? horizontal = null;
            while (ib < pts.Count)
            {
                double local_length = Vector3d.Distance(currentPoint, pts[ib]);
                // The walk places a copy when the remaining spacing fits on the current segment,
                // and otherwise carries the leftover into the next segment. Example with spacing 1
                // on a 2.5-long first segment: copies land at 1 and at 2, the walk then moves to
                // the vertex with 0.5 left, and the next copy lands 0.5 into the second segment.
                // The 0.000005 slack lets a copy land exactly on a vertex.
                if (remainingLength <= local_length + 0.000005)
                {
                    /* The next copy is on the edge between two original spline
                     * points, so we need to move the previous copy of the
                     * selection geometry towards it.
                     */
                    Vector3d linearDirection = (pts[ib] - pts[ib - 1]).normalized;
                    Vector3d movedPoint = currentPoint + linearDirection * remainingLength;
                    // The right-hand factor moves the click point to the origin, then the rotation
                    // is applied, then the result is moved to `movedPoint`. The group's picked
                    // point therefore lands on the path.
                    copies.Add(
                        Matrix4x4d.GetTranslationRotationMatrix(movedPoint, rotate) *
                        Matrix4x4d.GetTranslationMatrix(-controller_click_pt));

                    // Checked after adding, so the list never holds more than
                    // `maximumNumberOfCopies` entries, including the default copy.
                    if (copies.Count >= maximumNumberOfCopies)
                        break;

                    currentPoint = movedPoint;
                    remainingLength = radius;
                }
                else
                {
                    /* The next copy is at an original spline point, or beyond.
                     * Don't create a new copy yet; just update the local coordinate
                     * transform 'rotate'.
                     */
                    Vector3d begin = pts[ib];
                    // Rotation is updated only at inner vertices. The final vertex has no outgoing
                    // segment to turn toward.
                    if (ib + 1 < pts.Count)
                    {
                        Vector3d next = pts[ib + 1];
                        // `currentPoint` lies on the segment ending at `begin`, so `begin -
                        // currentPoint` is the incoming direction and `next - begin` is the
                        // outgoing one.
                        Quaterniond minrot = Quaterniond.FromToRotation(begin - currentPoint, next - begin);

                        /* update the rotation q_result = minrot * q_result */
                        rotate_controller = minrot * rotate_controller;

                        switch (rotation_mode)
                        {
                            case RotationMode.AvoidTwist:
                                /* specialized mode for "RotationMode.AvoidTwist":
                                 * use the initial 'horizontal' for the rotation
                                 * of all selected points about the spline line.  This will
                                 * project it in the horizontal plane, then use it as the
                                 * horizontal reference for copies.
                                 */
                                if (horizontal == null)
                                {
                                    /* initialise 'horizontal' to be horizontal and
                                     * perpendicular to the first edge
                                     */
                                    Vector3d hdir = pts[1] - pts[0];
                                    // This is the first edge's direction turned 90° about the
                                    // vertical with its height dropped. For example, (1,0,0) gives
                                    // (0,0,-1).
                                    horizontal = new Vector3d(hdir.z, 0, -hdir.x);
                                }
                                Vector3d rotated_horizontal = rotate_controller * horizontal.Value;
                                // Dropping the y component and rotating from the carried bar onto
                                // its flattened form removes any tilt of the bar, so copies keep
                                // it level.
                                Vector3d projected_horizontal = new Vector3d(
                                    rotated_horizontal.x, 0, rotated_horizontal.z);
                                rotate = Quaterniond.FromToRotation(rotated_horizontal,
                                    projected_horizontal) * rotate_controller;
                                break;

                            // Applies the extra turn that brings the rotated up vector back to
                            // world up, so copies never tilt.
                            case RotationMode.XYPlane:
                                /* forces the "up" vector to be "up" */
                                rotate = Quaterniond.FromToRotation(rotate_controller * Vector3d.up,
                                                                    Vector3d.up) * rotate_controller;
                                break;

                            case RotationMode.NoRotation:
                                rotate = Quaterniond.identity;
                                break;

                            // Covers `Free` and any unknown value: the accumulated turn is used as
                            // it is.
                            default:
                                rotate = rotate_controller;
                                break;
                        }
                    }

                    /* Move to the next original spline point (not creating the next
                     * copy yet, but updating 'rotate')
                     */
                    currentPoint = begin;
                    ib += 1;
                    remainingLength -= local_length;
                }
            }

            /* Finally draw the copies */

            /* Hack: we draw a lot of edges.  This is slow, so let's use
             * an InstanceEdges to have a bit of performance.
             */
            var gizmo = OverlayInstanced<O_InstancedEdges>(selection.instancedEdgesPrefab, greenEdgesMat);
            // One box is drawn per copy, by carrying the original oriented bounds through that
            // copy's transform.
            foreach (var cp in copies)
            {
                NotAlignedBounds na2 = new NotAlignedBounds(selected_nabounds, (Matrix4x4)cp);
                OverlayBoxEdges(gizmo, na2);
            }
        }

        void AcceptCopyAlongSpline()
        {
            if (copies == null || copies.Count == 0)
                return;

            // The group is picked first, so the moves that follow act on it.
            int group_id = copy_group.topggeom.gdef.group_id;
            var ops = new List<object>
            {
                new T_Move.KPickGroup { id = group_id },
            };
            // Each move after the first is preceded by a command that repicks what was just
            // copied, so every later move again acts on a full group.
            bool has_edit_copy = false;    /* after an op that will move only the last-copied
                                            * CPlane / CPolyline / CText / etc., add an edit
                                            * op to tell the server to copy the full last-copy
                                            * group
                                            */
            remove_original &= !copy_group.IsLocked();

            // When the original is to be moved, index 0 is skipped in the loop and applied last
            // with `copy = 0`. Example: three copies with `remove_original` give copy moves for
            // entries 1 and 2, then a plain move by entry 0.
            for (int i = remove_original ? 1 : 0; i < copies.Count; ++i)
            {
                if (has_edit_copy)
                    ops.Add(new KSimpleCommand("edit_pick_last_copied_entities"));
                ops.Add(new T_Move.KMove { copy = 1, delta = KApplyGeometry.Matrix16a(copies[i]) });
                has_edit_copy = true;
            }
            if (remove_original)
            {
                if (has_edit_copy)
                    ops.Add(new KSimpleCommand("edit_pick_last_copied_entities"));
                ops.Add(new T_Move.KMove { copy = 0, delta = KApplyGeometry.Matrix16a(copies[0]) });
            }

            // The apply step goes last, after all picks and moves.
            ops.Add(apply_copy_along);

            ExecuteOp.ExecuteOperations(ops);
        }


        // ------------------------------------------------------------

        struct TubeSection
        {
            /// <summary>
            /// `center` is a path point. `edge_direction` is the incoming segment direction, which
            /// is zero for the first section. `split_plane` passes through `center` and bisects the
            /// incoming and outgoing directions. `points` is this section's ring.
            /// </summary>
            public Vector3d center;
            public Vector3d edge_direction;
            public AffineSpace.Plane split_plane;
            public Vector3d[] points;
        }

        /// <summary>
        /// The ring is allocated lazily and reallocated whenever `tube_n_sides` has changed. The
        /// list holds structs, so the changed struct must be written back for the new array to stay
        /// in the list.
        /// </summary>
        Vector3d[] _get_points(int index)
        {
            var section = tube_sections[index];
            var points = section.points;
            if (points == null || points.Length != tube_n_sides)
            {
                section.points = points = new Vector3d[tube_n_sides];
                tube_sections[index] = section;
            }
            return points;
        }

        /// <summary>
        /// The number of vertices per ring. The menu can change it, and `_get_points` adjusts the
        /// arrays to match.
        /// </summary>
        int tube_n_sides = 24;

        List<TubeSection> tube_sections;
        /// <summary>
        /// The half-open range of sections that is drawn and turned into faces. A closed path
        /// leaves out its two padding sections.
        /// </summary>
        int tube_range_start, tube_range_stop;

        /// <summary>
        /// The normalized first segment direction. Ring 0 is built in the plane perpendicular to
        /// it.
        /// </summary>
        Vector3d tube_start_direction;
        SymEdge tube_nearest_edge;
        bool tube_valid;

        bool StartTube(Vector3d point0, SymEdge nearest_edge)
        {
            List<Vector3d> pts;
            if (!ChooseSplineFromSelection(point0, out pts))
                return false;

            /* For a closed spline, add one extra point at each end */
            bool closed = Vector3d.Distance2(pts[0], pts.Last()) < 1e-5 * 1e-5;
            if (closed)
            {
                Vector3d v = pts[pts.Count - 2];
                Vector3d w = pts[1];
                pts.Insert(0, v);
                pts.Add(w);
            }
            tube_start_direction = (pts[1] - pts[0]).normalized;

            var sections = new List<TubeSection>();
            Vector3d prev_edge_direction = Vector3d.zero;
            for (int j = 0; j < pts.Count; ++j)
            {
                // At the first point there is no previous direction and at the last there is no
                // next one, so the bisector is just the single segment direction there, which
                // makes the end caps perpendicular to the path.
                Vector3d edge_direction = (j == pts.Count - 1 ? Vector3d.zero
                                                        : (pts[j + 1] - pts[j]).normalized);
                Vector3d center = pts[j];
                Vector3d bisector = (prev_edge_direction + edge_direction).normalized;

                sections.Add(new TubeSection
                {
                    center = center,
                    edge_direction = (j > 0 ? (pts[j] - pts[j - 1]).normalized : Vector3d.zero),
                    split_plane = AffineSpace.Plane.FromPointAndNormal(center, bisector),
                });

                prev_edge_direction = edge_direction;
            }

            fixed_distance = 0;

            tube_sections = sections;
            tube_nearest_edge = nearest_edge;
            tube_valid = false;

            if (closed)
            {
                tube_range_start = 1;
                tube_range_stop = sections.Count - 1;
            }
            else
            {
                tube_range_start = 0;
                tube_range_stop = sections.Count;
            }
            // Faces need at least two sections in range. A one-point open path fails here.
            if (tube_range_stop < tube_range_start + 2)
                return false;

            // ---

            current_distance = 0;
            fixed_distance = 0;

            // From here on, typed numbers reach `OnNumbersRecognized` and set `fixed_distance`.
            StartListening(OnNumbersRecognized);
            mode = Mode.Tube;


            return true;
        }

        void OnNumbersRecognized(char operation, double value1)
        {
            // The typed value is combined with the live `current_distance` using the recognized
            // operation, and the result becomes the fixed radius.
            RecognizeNumbers.Apply(operation, current_distance, value1,
                out fixed_distance);
        }


        /// <summary>
        /// `current_distance` is the radius measured on the last drag frame and shown on the
        /// keypad. A `fixed_distance` above `EPSILON` overrides the dragged radius.
        /// </summary>
        double current_distance, fixed_distance;

        /// <summary>
        /// Builds ring 0 around section 0 and then carries each ring point along the next section's
        /// incoming direction onto that section's split plane. The rings therefore follow the path
        /// and meet at mitred joints. Returns false if the radius vector is parallel to the start
        /// direction, or if a line does not meet a plane in exactly one point.
        /// </summary>
        bool FixRadius(double tube_radius, Vector3d tube_radius_v)
        {
            var points = _get_points(0);
            Vector3d center = tube_sections[0].center;

            // For example, 24 sides give a step of 2π/24, which is 15°.
            double angle_step = 2 * Math.PI / tube_n_sides;

            Vector3d radius1 = Vector3d.ProjectOnPlane(tube_radius_v, tube_start_direction);
            double radius1_len = radius1.magnitude;
            if (radius1_len < EPSILON)
                return false;
            // Scaled to exactly `tube_radius`. Since `tube_start_direction` is a unit vector
            // perpendicular to it, the cross product below has the same length, so the ring is
            // circular.
            radius1 *= (tube_radius / radius1_len);

            Vector3d radius2 = Vector3d.Cross(tube_start_direction, radius1);
            for (int j = 0; j < tube_n_sides; ++j)
            {
                double angle = j * angle_step;
                points[j] = center + radius1 * Math.Cos(angle) + radius2 * Math.Sin(angle);
            }

            for (int i = 1; i < tube_sections.Count; ++i)
            {
                Vector3d[] old_points = _get_points(i);
                TubeSection sec = tube_sections[i];
                for (int j = 0; j < points.Length; ++j)
                {
                    AffineSpace.AffineSubspace try_line = new AffineSpace.Line(points[j], sec.edge_direction);
                    AffineSpace.SinglePoint result;
                    if (!AffineSpace.AffineSubspace.TryIntersect(ref try_line, sec.split_plane) ||
                        (result = try_line as AffineSpace.SinglePoint) == null)
                        return false;

                    old_points[j] = result.position;
                }
                // The next section is projected from the ring just computed, so every ring derives
                // from ring 0 through all the sections before it.
                points = old_points;
            }

            return true;
        }


        void DrawTubePreview(List<TubeSection> sections, int start, int stop)
        {
            var gizmo = OverlayInstanced<O_InstancedEdges>(selection.instancedEdgesPrefab, greenEdgesMat);

            Vector3d[] old_points = null;
            for (int i = start; i < stop; ++i)
            {
                Vector3d[] pts = sections[i].points;
                // The index `(j == 0 ? pts.Length : j) - 1` connects vertex 0 back to the last
                // vertex, closing each ring.
                for (int j = 0; j < pts.Length; ++j)
                    OverlayEdge(gizmo, pts[(j == 0 ? pts.Length : j) - 1], pts[j]);
                // Lengthwise lines join matching vertices of consecutive rings. The first ring in
                // the range has no predecessor.
                if (old_points != null)
                {
                    for (int j = 0; j < pts.Length; ++j)
                        OverlayEdge(gizmo, old_points[j], pts[j]);
                }
                old_points = pts;
            }
        }

        void HandleDragTube(BaroqueUI.Controller follow_ctrl,
            BaroqueUI.Controller other_ctrl)
        {
            // Bits for `FindClosest` while dragging a tube. They are separate from the hover mask.
            const int TUBE_MASK = 80;

            Selection.Select closest = FindClosest(follow_ctrl, TUBE_MASK);
            AddOtherInputPointsLockable(other_ctrl, ref closest);
            Vector3d closest_point = closest.GetPoint();

            /* In free drag/tube mode, show a little sphere that
             * represents what is actually is going to be at the center
             * of the new tube.
             */
            var mat = Selection.GetMaterial(Color.gray);
            OverlayPointer(closest_point, Quaternion.identity, selection.smallSpherePrefab, mat);

            /* The new tube is going to connect with the "nearest edge" below. */
            Vector3d P1 = tube_nearest_edge.v1, P2 = tube_nearest_edge.v2;

            /* Points at the two ends of the spline */
            Vector3d projectedPointOnEdge = closest_point.MoveBetweenPoints(P1, P2);
            Vector3d secondPointOnEdge = closest_point +
                Vector3d.Project(projectedPointOnEdge - closest_point, P2 - P1);

            /* Minimal distance between the two ends.  If this distance
             * is zero, we can't actually do anything.
             */
            double radius = Vector3d.Distance(projectedPointOnEdge, secondPointOnEdge);

            if (radius < EPSILON)
            {
                tube_valid = false;
                return;
            }

            if (fixed_distance > EPSILON)
            {
                /* Extend the distance between the ends between these two
                 * points, and move the "closest_point" correspondingly.
                 */
                Vector3d p1 = Vector3d.LerpUnclamped(projectedPointOnEdge,
                    secondPointOnEdge, fixed_distance / radius);
                Vector3d new_closest_point = closest_point + (p1 - secondPointOnEdge);
                OverlayEdge(closest_point, new_closest_point, futureRadiusMat, HALFTHICK_LINE);

                radius = fixed_distance;
                closest_point = new_closest_point;
                secondPointOnEdge = p1;
            }

            /* Visualization of what will change */
            OverlayEdge(closest_point, secondPointOnEdge, futureRadiusMat, HALFTHICK_LINE);
            OverlayEdge(secondPointOnEdge, projectedPointOnEdge, futureRadiusMat, HALFTHICK_LINE);

            // The keypad shows the radius for `other_ctrl` and returns the distance it measured,
            // which `OnNumbersRecognized` later combines with typed input.
            current_distance = OverlayDistanceKeypad(other_ctrl, 
                secondPointOnEdge, projectedPointOnEdge,
                fixed_distance != 0,
                new RecognizeNumbers.NumberRecognized(OnNumbersRecognized));

            // Rebuilds every ring for the current radius. On failure the preview is skipped and
            // `tube_valid` stops accept from running.
            tube_valid = FixRadius(radius, secondPointOnEdge - projectedPointOnEdge);
            if (!tube_valid)
                return;

            DrawTubePreview(tube_sections, tube_range_start, tube_range_stop);
        }

        void AcceptTube()
        {
            if (!tube_valid)
                return;

            var ops = new List<object>();
            var pts = new List<Vector3d>(new Vector3d[4]);

            // Every pair of consecutive rings in range gets `tube_n_sides` quads. `jplast` starts
            // at the last index so that the first quad closes the ring. For example, an open
            // three-point path with 24 sides gives 2 × 24 = 48 faces.
            for (int i = tube_range_start + 1; i < tube_range_stop; ++i)
            {
                Vector3d[] plast = tube_sections[i - 1].points;
                Vector3d[] plast2 = tube_sections[i].points;
                int jplast = plast.Length - 1;
                for (int j = 0; j < plast.Length; ++j)
                {
                    // The vertex order is current, previous and previous on the next ring, then
                    // current on the next ring, so every quad has the same winding.
                    pts[0] = plast[j];
                    pts[1] = plast[jplast];
                    pts[2] = plast2[jplast];
                    pts[3] = plast2[j];
                    ops.Add(new T_Extrude.KAddFace { v_list = KApplyGeometry.Vec3a(pts) });

                    jplast = j;
                }
            }

            // The apply step goes last, after all faces.
            ops.Add(apply_tube);
            ExecuteOp.ExecuteOperations(ops);
        }

        //

        public override IEnumerable<PopupMenuItem> ToolMenuCommands(BaroqueUI.Controller ctrl)
        {
            var l = new List<PopupMenuItem>();

            int[][] values = {
                new[] { 3,  4,  5,  6,  7,  8,  9, 10},
                new[] {12, 15, 16, 18, 20, 24, 25, 27},
                new[] {30, 32, 36, 40, 45, 48, 50, 60},
            };
            // Three rows of eight choices. The current `tube_n_sides` is passed in, and a choice
            // only changes the field. Rings are resized by `_get_points` on the next preview.
            AddDigitsMenu(l, "tube: number of sides", values, tube_n_sides, delegate (int n)
            {
                tube_n_sides = n;
            });

            // Typed radius input goes through the same handler as the keypad, so it also sets
            // `fixed_distance`.
            l.Add(DistanceMenuItem("tube radius...", ctrl, current_distance,
                new RecognizeNumbers.NumberRecognized(OnNumbersRecognized)));

            l.Add(PopupMenuItem.separator);

            l.Add(new PopupMenuItem("copy component rotation", PopupMenuItem.ECheckbox.Centered));
         
            // The choices are passed in order, so the chosen index equals the `RotationMode` value
            // that `SetRotationMode` stores.
            l.Add(new PopupMenuItem(
                new string[]
                {
                    RotationMenuText(0, "free 3D"),
                    RotationMenuText(1, "no twist"),
                    RotationMenuText(2, "XY plane"),
                    RotationMenuText(3, "none"),
                },
                new UnityEngine.Events.UnityAction<int>(SetRotationMode),
                "component copies are rotated:\n• free 3D: rotate freely\n• no twist: draw a horizontal bar and keep it horizontal\n• XY plane: keep the vertical\n• none: no rotation"));

            return l;
        }
    }
}

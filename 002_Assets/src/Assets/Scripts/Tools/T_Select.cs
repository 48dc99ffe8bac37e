/*
 * Implements the select tool and the selection helpers that other tools call. Hover finds the
 * closest face, edge or subgroup, then shows a hint and a flash; a press toggles that entity and
 * records in drag_adding whether the rest of the drag adds or removes. The menu builders return
 * PopupMenuItem lists, with some entries enabled by the model's allowed_actions. Commands are
 * plain serializable objects handed to ExecuteOp.ExecuteOperations; for save and group changes,
 * the desktop's answer is what updates the model. The apply_* edits are built once in
 * InitializeTool and stay null until then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BaroqueUI;

namespace VRSketch4
{
    /* The select tool (touch faces, edges and groups with the controller to add them to the
     * selection or remove them), and what all the tools do with the selection: the pick
     * messages that name the selected entities to the desktop, undo / redo / save, opening and
     * closing groups, and the undo labels of the edits made from the dialogs.
     */
    public class T_Select : ToolBase
    {
        public GrayTool undoPrefab, redoPrefab;       // command items of the toolbox, above this tool

        const int SELECT_MASK = 40;     // like the eraser: faces, edges and groups (also inside them)

        /// <summary>
        /// Set on each press: true when the pressed entity was not selected, and also when nothing
        /// selectable was hit.
        /// </summary>
        bool drag_adding;

        /// <summary>
        /// Assigned only in InitializeTool; the private setters keep other classes from replacing
        /// them.
        /// </summary>
        internal KApplyGeometry apply_add_layer { get; private set; }
        internal KApplyGeometry apply_delete_layer { get; private set; }
        internal KApplyGeometry apply_rename_layer { get; private set; }
        internal KApplyGeometry apply_show_layer { get; private set; }
        internal KApplyGeometry apply_hide_layer { get; private set; }
        internal KApplyGeometry apply_layer { get; private set; }
        internal KApplyGeometry apply_layer_transfer_notes { get; private set; }
        internal KApplyGeometry apply_delete_component { get; private set; }
        internal KApplyGeometry apply_rename_component { get; private set; }
        internal KApplyGeometry apply_replace_component { get; private set; }
        internal KApplyGeometry apply_place_component { get; private set; }
        internal KApplyGeometry apply_place_warehouse_model { get; private set; }
        internal KApplyGeometry apply_delete_scene { get; private set; }
        internal KApplyGeometry apply_rename_scene { get; private set; }


        [Serializable]
        public class KSave
        {
            public string cmd = "save";
            public string name;         // null: the desktop answers "model_filename_save" with the file name
        }

        [Serializable]
        public class KOpenCloseGroup
        {
            public string cmd = "edit_open_close_group";
            public int open_id;         // group to open, or 0
            public int close;           // number of levels to close, -1 for all
        }


        protected override void InitializeTool()
        {
            apply_add_layer = KApplyGeometry.Prebuild("Add Tag");
            apply_delete_layer = KApplyGeometry.Prebuild("Delete Tag");
            apply_rename_layer = KApplyGeometry.Prebuild("Rename Tag");
            apply_show_layer = KApplyGeometry.Prebuild("Show Tag");
            apply_hide_layer = KApplyGeometry.Prebuild("Hide Tag");
            apply_layer = KApplyGeometry.Prebuild("Apply Tag");
            apply_layer_transfer_notes = KApplyGeometry.Prebuild("Move Notes to Tag");
            apply_delete_component = KApplyGeometry.Prebuild("Delete Component");
            apply_rename_component = KApplyGeometry.Prebuild("Rename Component");
            apply_replace_component = KApplyGeometry.Prebuild("Replace Components");
            apply_place_component = KApplyGeometry.Prebuild("Place Component");
            apply_place_warehouse_model = KApplyGeometry.Prebuild("Place Model");
            apply_delete_scene = KApplyGeometry.Prebuild("Delete Scene");
            apply_rename_scene = KApplyGeometry.Prebuild("Rename Scene");
        }


        /******************** the tool ********************/

        static bool CanBeSelected(Selection.Select sel)
        {
            // Edges always qualify. Faces qualify only when a face is attached, and groups only
            // when IsSubgroup(false) holds.
            return sel is Selection.SelectAlongEdge ||
                   (sel is Selection.SelectOnFace && ((Selection.SelectOnFace)sel).face != null) ||
                   sel.IsSubgroup(false);
        }

        protected override bool HandleHover(Controller controller)
        {
            var closest = FindClosest(controller, SELECT_MASK);
            bool selectable = CanBeSelected(closest);
            // IsSelected is asked only about selectable entities; for anything else 'selected'
            // stays false.
            bool selected = selectable && selection.IsSelected(closest);
            string hint;
            if (selectable)
            {
                hint = closest.GetText(selected ? "deselect " : "select ");
                FlashFlat(controller, closest, selected ? Selection.SELECTED_COLOR : Selection.ADD_COLOR);
                AlignmentHapticFeedback(closest, controller, true);
            }
            else
                hint = selection.HasSelection() ? "deselect all" : "select";
            // The pointer and hint are drawn on every hover frame, whether or not the trigger is
            // pressed.
            OverlayPointer(GetPos(controller), GetRot(controller));
            CustomHint(controller, hint);

            // Returns true only on the frame of the press, after the selection has changed.
            if (!PressDown(controller))
                return false;

            /* a click toggles what it touches, and the drag goes on adding (or removing) */
            drag_adding = !selected;
            // Pressing where nothing is selectable clears everything, which matches the "deselect
            // all" hint.
            if (!selectable)
                selection.ClearSelection();
            else if (selected)
                selection.RemoveSelection(closest);
            else
                selection.EnsureSelection(closest);
            return true;
        }

        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
        {
            var closest = FindClosest(follow_ctrl, SELECT_MASK);
            OverlayPointer(GetPos(follow_ctrl), GetRot(follow_ctrl));
            if (!CanBeSelected(closest))
                return;
            // EnsureSelection and RemoveSelection report whether anything changed, so the pulse
            // fires once per newly touched entity, not on every frame spent over it.
            bool changed = drag_adding ? selection.EnsureSelection(closest) : selection.RemoveSelection(closest);
            if (changed)
                SendHapticPulse(follow_ctrl, false);
        }

        protected override bool AlwaysStopAfterTriggerRelease()
        {
            return true;
        }

        public override void PrepareMenuOptions(AddGrayedToolDelegate add_tool)
        {
            // Undo sits 2.5 cm to the left of this tool and redo 2.5 cm to the right; both go
            // through ExecuteUndoRedo and its permission check.
            AddCommandItem(add_tool, undoPrefab, -0.025f, ctrl => ExecuteUndoRedo("edit_undo"));
            AddCommandItem(add_tool, redoPrefab, 0.025f, ctrl => ExecuteUndoRedo("edit_redo"));
        }

        void AddCommandItem(AddGrayedToolDelegate add_tool, GrayTool prefab, float dx, GrayTool.ExecuteCmdDelegate cmd)
        {
            // Without a prefab, that toolbox item is simply left out.
            if (prefab == null)
                return;
            var gt = Instantiate(prefab, transform.parent);
            // Placed relative to this tool's GrayTool.original_xyz, 5 cm higher.
            gt.transform.localPosition = GetComponent<GrayTool>().original_xyz + new UnityEngine.Vector3(dx, 0.05f, 0f);
            gt.executeCmd = cmd;
            add_tool(gt, GetComponent<GrayTool>());
        }

        public override IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl)
        {
            return SelectionToolMenuCommands(ctrl, laser: false);
        }

        /* the menu of the select tools (this one and T_LaserSelect) */
        public IEnumerable<PopupMenuItem> SelectionToolMenuCommands(Controller ctrl, bool laser)
        {
            var geometry = selection.geometry;
            // "open group" is enabled only when exactly one unlocked subgroup is selected, and it
            // opens that group.
            var groups = GetUnlockedSelection().OfType<Selection.SelectGroup>().Where(g => g.IsSubgroup(true)).ToArray();
            // With 'laser', the entry targets this tool and is shown checked. Otherwise it targets
            // the T_LaserSelect found by FindTool, and the entry is left out when none is found.
            var tool = laser ? (ToolBase)this : FindTool<T_LaserSelect>();
            var result = new List<PopupMenuItem>
            {
                new PopupMenuItem("open group", PopupMenuItem.ActionIf(groups.Length == 1,
                    () => { selection.ClearSelection(); ActionOpenCloseGroup(groups[0].topggeom, 0, false); })),
                new PopupMenuItem("close group", PopupMenuItem.ActionIf(!geometry.CurrentGroupIsTopLevel(),
                    () => { selection.ClearSelection(); ActionOpenCloseGroup(null, 1, false); })),
            };
            // "close group" closes one level and is disabled at top level; "close all groups"
            // appears only when at least two levels are open.
            if (geometry.CurrentGroupIsMoreThanOneLevelDeep())
                result.Add(new PopupMenuItem("close all groups",
                    () => { selection.ClearSelection(); ActionOpenCloseGroup(null, 0, true); }));
            if (tool != null)
                result.Add(new PopupMenuItem("laser", PopupMenuItem.CheckedIf(laser),
                    () => tsel_ui.ChangeSelectedTool(ctrl, tool.GetComponent<GrayTool>()),
                    "select far away faces and groups\nwith a laser ray"));
            result.Add(new PopupMenuItem("entity info", () => Dialog.PopupDialogsContainer.OpenDialog<Dialog.EntityInfoDlg>(ctrl),
                "Show information about the selection\n(updated when it changes)"));
            result.Add(PopupMenuItem.separator);
            result.AddRange(T_Eraser.HideMenuItems());
            // Save passes a null name, so the desktop first answers with the file name it would
            // use.
            result.Add(new PopupMenuItem("save", PopupMenuItem.ActionIf(model.allowed_actions[Model.AA_SAVING], () => ExecuteSave(null)),
                "Save the model on the desktop"));
            return result;
        }

        /* the first items of the menu of any edit tool; 'hover' are the entities under the controller */
        public List<PopupMenuItem> PrepareCommonMenuOptionsForAnyEditTool(IEnumerable<Selection.Select> hover)
        {
            // Both undo and redo are greyed out together by the single UNDO permission.
            bool may_undo = model.allowed_actions[(int)Permissions.ACTION.UNDO];
            var result = new List<PopupMenuItem>
            {
                new PopupMenuItem("undo", PopupMenuItem.ActionIf(may_undo, () => ExecuteUndoRedo("edit_undo"))),
                new PopupMenuItem("redo", PopupMenuItem.ActionIf(may_undo, () => ExecuteUndoRedo("edit_redo"))),
            };
            // Only hovered entities not yet selected are offered; the label names the first one,
            // and choosing it selects all of them.
            var to_select = hover.Where(sel => CanBeSelected(sel) && !selection.IsSelected(sel)).ToArray();
            if (to_select.Length > 0)
                result.Add(new PopupMenuItem(to_select[0].GetText("select "),
                    () => { foreach (var sel in to_select) selection.EnsureSelection(sel); }));
            if (selection.HasSelection())
                result.Add(new PopupMenuItem("deselect all", selection.ClearSelection));
            result.Add(PopupMenuItem.separator);
            return result;
        }

        /* options about the selected edges: extend the selection along their lines */
        public static IEnumerable<PopupMenuItem> GetSelectedEdgeOptions(bool at_top)
        {
            // Yields nothing unless at least one edge is selected. The separator comes after the
            // two items when they are at the top, and before them otherwise.
            if (!selection.currently_selected.Any(sel => sel is Selection.SelectAlongEdge))
                yield break;
            if (!at_top)
                yield return PopupMenuItem.separator;
            yield return new PopupMenuItem("select connected line", () => ExtendSelectedEdges(false),
                "Select the edges that continue the\nselected edges, up to a branch");
            yield return new PopupMenuItem("select whole curve", () => ExtendSelectedEdges(true),
                "Select the other segments of the\ncurves of the selected edges");
            if (at_top)
                yield return PopupMenuItem.separator;
        }

        static void ExtendSelectedEdges(bool curves_only)
        {
            // Collects edges from every selected edge first; the selection changes only after the
            // BVH access is released.
            var dst = new HashSet<SymEdge>();
            using (var access = selection.geometry.WaitBVHAccess())
            {
                // Works on a snapshot of the selected edges.
                foreach (var sel in selection.currently_selected.OfType<Selection.SelectAlongEdge>().ToArray())
                {
                    var e = sel.AsEdge();
                    dst.Add(e);
                    // Walks both ways: from v2 along e, then from v1 along the reversed edge.
                    SelectLineExtension(access, e, dst, curves_only);
                    SelectLineExtension(access, e.Reverse(), dst, curves_only);
                }
            }
            foreach (var e in dst)
                selection.EnsureSelection(selection.TurnToSelection(e.v1, e.v2));
        }

        /* Adds to 'dst' the edges that continue 'e' beyond its end v2, as long as there is exactly
         * one other edge at each vertex (and, with 'curves_only', it belongs to a curve). */
        public static void SelectLineExtension(Geometry.BVHAccess access, SymEdge e, HashSet<SymEdge> dst, bool curves_only)
        {
            var current = e;
            while (true)
            {
                // Each step looks at the far end of the current edge.
                Vector3d v = current.v2;
                var next_edges = new HashSet<SymEdge>();
                foreach (var fedef in access.AllCurrentFacesAndEdgesNear(new List<Vector3d> { v }))
                    foreach (var edge in fedef.EnumEdges())
                    {
                        if (curves_only && !fedef.EdgeIsPartOfCurve(edge))
                            continue;
                        // Edges touching v are oriented so their v1 is at v, reversing those that
                        // end there. Squared distances are compared against EPSILON squared.
                        if (Vector3d.Distance2(edge.v1, v) < EPSILON * EPSILON)
                            next_edges.Add(edge);
                        else if (Vector3d.Distance2(edge.v2, v) < EPSILON * EPSILON)
                            next_edges.Add(edge.Reverse());
                    }
                // The current edge is dropped so that only the other edges at v are counted.
                next_edges.Remove(current);
                // Zero other edges is a dead end and two or more is a branch; either ends the
                // walk.
                if (next_edges.Count != 1)
                    return;
                current = next_edges.First();
                // An edge already in dst means the line closed on itself or reached edges from
                // another start, so the walk stops instead of looping forever.
                if (!dst.Add(current))
                    return;     // looped back
            }
        }

        /* Double-click on a face: adds the faces that share an edge with the given ones; with
         * 'all_connected' (triple-click), all the faces connected to them. */
        public static void SelectAdjacents(List<Selection.Select> sels, bool all_connected)
        {
            // A breadth-first walk over faces, one ring of neighbours at a time.
            var queue = new Queue<FaceDefinition>();
            var seen = new HashSet<FaceDefinition>();
            foreach (var sel in sels)
            {
                var face = (sel as Selection.SelectOnFace)?.face;
                // A duplicated or face-less seed is skipped; each valid seed is selected too.
                if (face != null && seen.Add(face))
                {
                    queue.Enqueue(face);
                    selection.EnsureSelection(sel);
                }
            }
            using (var access = selection.geometry.WaitBVHAccess())
            {
                bool first_ring = true;
                while (queue.Count > 0)
                {
                    // Only the faces queued before this ring are processed in it, which keeps the
                    // ring count exact.
                    int ring = queue.Count;
                    for (int i = 0; i < ring; i++)
                    {
                        var face = queue.Dequeue();
                        var near = access.AllCurrentFacesAndEdgesNear(face.EnumVertices().ToList());
                        foreach (var other in near.OfType<FaceDefinition>())
                        {
                            // A face that only touches at a vertex is skipped. On a cube, one face
                            // picks up its four side neighbours but not the opposite face.
                            if (seen.Contains(other) || !face.EnumEdges().Any(other.ContainsEdge))
                                continue;
                            seen.Add(other);
                            selection.EnsureSelection(selection.TurnToSelection(other));
                            // Without all_connected nothing is queued, so the walk never goes past
                            // the first ring.
                            if (all_connected)
                                queue.Enqueue(other);
                        }
                    }
                    // A double-click stops after the first ring.
                    if (first_ring && !all_connected)
                        break;
                    first_ring = false;
                }
            }
        }


        /******************** the selection, for all the tools ********************/

        /* the selected entities that may be edited: not locked groups or components */
        public static IEnumerable<Selection.Select> GetUnlockedSelection()
        {
            // Locked entities stay selected but are left out here, so callers never edit them.
            return selection.currently_selected.Where(sel => !sel.IsLocked());
        }

        public static bool AnyUnlockedSelection()
        {
            return GetUnlockedSelection().Any();
        }

        public static IEnumerable<GroupGeometry> EnumUnlockedSelectedComponentInstances()
        {
            foreach (var sel in GetUnlockedSelection())
            {
                var group = sel as Selection.SelectGroup;
                // Only subgroups whose definition is a component instance; what is yielded is the
                // group's topggeom.
                if (group != null && group.IsSubgroup(false) && group.topggeom.gdef.cdef.is_component_instance)
                    yield return group.topggeom;
            }
        }

        /* Adds to 'm' the message that names 'sel' to the desktop, before an operation on the
         * picked entities (delete, hide, move...).  With 'add', 'sel' also joins the selection.
         */
        public static void AddPickMsg(List<object> m, Selection.Select sel, bool add)
        {
            if (sel is Selection.SelectOnFace)
            {
                var face = ((Selection.SelectOnFace)sel).face;
                // A face without an id gets no message and is not added to the selection either,
                // because the method returns early.
                if (face == null || face.entity_id == 0)
                    return;
                m.Add(new T_Move.KPickFace { id = face.entity_id });
            }
            else if (sel is Selection.SelectAlongEdge)
            {
                var edge = (Selection.SelectAlongEdge)sel;
                // Edges are named by their endpoint coordinates rather than by an id.
                m.Add(new T_Move.KPickNewEdge { v1 = KApplyGeometry.Vec3a(edge.p1), v2 = KApplyGeometry.Vec3a(edge.p2) });
            }
            else if (sel is Selection.SelectGroup && sel.IsSubgroup(false))
            {
                int id = ((Selection.SelectGroup)sel).topggeom.gdef.group_id;
                // A group id of 0 is skipped in the same way as a face id of 0.
                if (id == 0)
                    return;
                m.Add(new T_Move.KPickGroup { id = id });
            }
            else
                return;
            // Reached only when a pick message was added.
            if (add)
                selection.EnsureSelection(sel);
        }


        /******************** commands ********************/

        static void ExecuteUndoRedo(string cmd)
        {
            // Does nothing without the UNDO permission; the menu entries and the toolbox buttons
            // both come through here.
            if (!model.allowed_actions[(int)Permissions.ACTION.UNDO])
                return;
            // The selection is cleared before the command is sent.
            selection.ClearSelection();
            ExecuteOp.ExecuteOperations(new List<object> { new KSimpleCommand(cmd) });
        }

        /* Saves the model on the desktop.  Without a name, the desktop answers with the file name
         * it would use ("model_filename_save", -1), and once the user agrees the save is sent
         * again with that name. */
        public static void ExecuteSave(string filename)
        {
            // A null filename produces the "model_filename_save" exchange described above.
            ExecuteOp.ExecuteOperations(new List<object> { new KSave { name = filename } });
        }

        /* Opens the group 'open_ggeom', or closes 'close_levels' levels of groups (all of them
         * with 'close_all'); the desktop changes its active group and sends the update back. */
        public static void ActionOpenCloseGroup(GroupGeometry open_ggeom, int close_levels, bool close_all)
        {
            // Closing at top level sends nothing.
            if (open_ggeom == null && selection.geometry.CurrentGroupIsTopLevel())
                return;
            // Open one group: open_id = its group id and close = 0. Close one level: open_id = 0
            // and close = 1. Close all: open_id = 0 and close = -1.
            var op = new KOpenCloseGroup
            {
                open_id = open_ggeom != null ? open_ggeom.gdef.group_id : 0,
                close = close_all ? -1 : close_levels,
            };
            ExecuteOp.ExecuteOperations(new List<object> { op });
        }
    }
}

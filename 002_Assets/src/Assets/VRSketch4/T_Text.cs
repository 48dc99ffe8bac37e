/*
 * Implements the text-note tool: on hover it finds the nearest text note around the controller
 * and, depending on the collider hit, a press opens the voice player, starts moving the text pivot
 * or arrow end, or opens text editing; with no note near, a press starts adding a note whose
 * leader points at the closest scene element. StartAddText and StartMoveText set mode and the
 * fields that HandleDrag, HandleAccept and HandleCancel later read. Every committed change is a
 * two-item list, a KAddText or KMoveText record followed by a prebuilt KApplyGeometry, passed to
 * ExecuteOp.ExecuteOperations. InitializeTool must run before any commit, since it creates those
 * KApplyGeometry objects. Erase and ChangeText reach the tool instance through FindTool and reuse
 * the same ExecuteMove path.
 */
using UnityEngine;
using UnityEngine.Events;
using System.Collections.Generic;
using System;
using BaroqueUI;

namespace VRSketch4
{
    public class T_Text : ToolBase
    {
        public const string DEFAULT_TEXT = "enter text...";

        /// <summary>
        /// Per-controller slot holding the note last hovered, read back by ToolMenuCommands so the
        /// context menu acts on that note.
        /// </summary>
        private class DpyOnCtrl { public TextNoteDisplay dpy; }
        /// <summary>
        /// Physics layer index; PickTextEntity shifts it into a layer mask so its overlap query
        /// sees only colliders on this layer.
        /// </summary>
        private const int TEXT_NOTE_LAYER = 9;
        private static O_Pointer cantDoThat { get { return selection.cantUseToolPrefab; } }

        public O_Pointer textToolAddPointer;
        public O_Pointer textToolEditPointer;
        public O_Pointer textToolMovePointer;
        public Material lineNewMat;

        /// <summary>
        /// Set by StartAddText or StartMoveText; the drag, accept and cancel handlers switch on it.
        /// </summary>
        enum Mode { Add, MoveTextPivot, MoveArrowEnd }
        Mode mode;
        /// <summary>
        /// Last dragged position; the accept handlers commit this value instead of re-reading the
        /// controller.
        /// </summary>
        Vector3d new_position;
        /// <summary>
        /// Filled lazily through ctrl.GetAdditionalData by ref; set back to null when the toolbox
        /// button is clicked.
        /// </summary>
        DpyOnCtrl[] dpys_on_controller;

        KApplyGeometry apply_add_text;
        KApplyGeometry apply_move_text;
        KApplyGeometry apply_edit_text;
        KApplyGeometry apply_erase_text;
        KApplyGeometry apply_arrow_style;
        internal KApplyGeometry apply_record_set { get; private set; }
        internal KApplyGeometry apply_record_erase { get; private set; }

        Selection.Select add_end_closest;
        InputPoint initial_input_point;
        TextNoteDisplay move_dpy;
        IgnoreSnaps ignore_snaps;

        [Serializable]
        public class KAddText
        {
            /// <summary>
            /// Filled with KApplyGeometry.Vec3a output from a position.
            /// </summary>
            public double[] arrowend;
            public double[] textpivot;
            public string text;
            public string cmd = "edit_add_text";
        }

        [Serializable]
        public class KMoveText
        {
            /// <summary>
            /// ExecuteMove fills this from the display's entity_id; callers set only the fields for
            /// their action: erase = 1, text with settext = 1, flags, or one of textpivot and
            /// arrowend.
            /// </summary>
            public int id;
            public int erase;
            public int flags;
            public int record;
            public double[] arrowend;
            public double[] textpivot;
            public string text;
            public int settext;
            public string cmd = "edit_move_text";
        }

        internal static GameObject FirstChildObject(GameObject go)
        {
            // Needs at least one child; GetChild(0) throws on a childless transform.
            return go.transform.GetChild(0).gameObject;
        }

        public override void HandleClickToolBoxButton()
        {
            dpys_on_controller = null;
        }

        public static TextNoteDisplay PickTextEntity(Vector3 global_position, out Collider closest_coll)
        {
            closest_coll = null;
            // If colliders on text notes cannot be enabled, nothing can be picked, so the result
            // is null and closest_coll stays null.
            if (!SceneLoader.Get<TextNotes>().EnableCollidersOnTextNotes())
                return null;

            float closest = float.PositiveInfinity;
            TextNoteDisplay closest_dpy = null;
            // Searches a 0.05 radius and includes trigger colliders, so notes whose colliders are
            // triggers are still found.
            foreach (var coll in Physics.OverlapSphere(global_position, 0.05f, 1 << TEXT_NOTE_LAYER, QueryTriggerInteraction.Collide))
            {
                float dist;
                BoxCollider coll_box = coll as BoxCollider;
                if (coll_box != null)
                {
                    // Box distance is measured in the box's local XY plane, ignoring z: the offset
                    // from the center, minus half the size, per axis, and the larger of the two.
                    // Example: size (0.2, 0.1), local point (0.15, 0.02) gives (0.05, -0.03), so
                    // dist = 0.05; a point inside gives a negative value and ranks ahead.
                    var vec = coll_box.transform.InverseTransformPoint(global_position);
                    vec = new Vector2(vec.x, vec.y) - (Vector2)coll_box.center;
                    vec = new Vector2(Mathf.Abs(vec.x), Mathf.Abs(vec.y)) - (Vector2)coll_box.size * 0.5f;
                    dist = Mathf.Max(vec.x, vec.y);
                }
                else
                {
                    // Spheres use the world distance to their center; any other collider type is
                    // skipped.
                    SphereCollider coll_sphere = coll as SphereCollider;
                    if (coll_sphere != null)
                        dist = Vector3.Distance(coll_sphere.transform.TransformPoint(coll_sphere.center), global_position);
                    else
                        continue;
                }

                // A closer collider only becomes the best if a TextNoteDisplay can be found for
                // it, so colliders without one never shadow a farther note.
                if (dist < closest)
                {
                    var dpy = coll.GetComponentInChildren<TextNoteDisplay>();
                    if (dpy == null && coll.GetComponent<O_Pointer>() != null)
                    {
                        //it's an O_Pointer -> get its parent transform, which should be the actual text
                        //(this logic is needed for the loudspeaker hilight/sound replay)
                        dpy = coll.transform.parent.GetComponentInChildren<TextNoteDisplay>();
                    }
                    if (dpy != null)
                    {
                        closest = dist;
                        closest_coll = coll;
                        closest_dpy = dpy;
                    }
                }
            }
            return closest_dpy;
        }

        protected override bool HandleHover(Controller ctrl)
        {
            // Cleared on every hover so a target from an earlier frame is never used by the drag
            // or accept that follows.
            add_end_closest = null;
            move_dpy = null;

            TextNoteDisplay text_under_tool = PickTextEntity(ctrl.position, out Collider closest_coll);
            // Stores the hovered note, or null, for the context menu.
            var ctrl_data = ctrl.GetAdditionalData(ref dpys_on_controller);
            ctrl_data.dpy = text_under_tool;

            if (text_under_tool != null)
            {
                TextNotes.Highlight(text_under_tool, false);
                // A sphere collider is a handle (loudspeaker or move handle); any other hit
                // collider means the text body, which leads to editing.
                SphereCollider coll_sphere = closest_coll as SphereCollider;
                if (coll_sphere != null)
                {
                    if (text_under_tool.loudspeakerPointer != null &&
                        closest_coll.gameObject == text_under_tool.loudspeakerPointer.gameObject)
                    {
                        //we are hovering the control box with the loudspeaker on it
                        text_under_tool.HighlightLoudspeaker(false);
                        CustomHint(ctrl, text_under_tool.has_sound ? "listen" : "record your voice");
                        // The start call runs only on press; StartSound returns false, so no drag
                        // begins.
                        return PressDown(ctrl) && StartSound(ctrl, text_under_tool);
                    }
                    else
                    {
                        CustomHint(ctrl, "move text");
                        OverlayPointer(coll_sphere.center, GetRot(ctrl), textToolMovePointer);
                        // StartMoveText returns true, which begins a drag handled by
                        // HandleDragMove.
                        return PressDown(ctrl) && StartMoveText(ctrl, text_under_tool);
                    }
                }
                else
                {
                    //changing the text
                    CustomHint(ctrl, "edit text");

                    OverlayPointer(GetPos(ctrl), GetRot(ctrl), textToolEditPointer);
                    // StartEditText returns false: editing happens in TextNoteEdit, not through a
                    // drag.
                    return PressDown(ctrl) && StartEditText(ctrl, text_under_tool);
                }
            }
            else if (!Dialog.SettingsRendering.GetOptionTextLabels())
            {
                // Only adding is blocked by this option; existing notes are handled by the branch
                // above first.
                CustomHint(ctrl, "Text Labels disabled (Settings, Rendering)");
                OverlayPointer(GetPos(ctrl), GetRot(ctrl), cantDoThat);
                return false;
            }
            else
            {
                //add custom text under the pencil
                var closest = FindClosest(ctrl, 32);
                // An empty description means the element has nothing to name, so a generic hint is
                // used.
                string text = closest.GetText("attach text to ");
                if (text == "")
                    text = "add text pointing here";
                CustomHintSticky(ctrl, closest, text);

                OverlayPointer(closest.GetPoint(), GetRot(ctrl), textToolAddPointer);
                // StartAddText keeps this element as the fixed arrow end for the drag.
                return PressDown(ctrl) && StartAddText(closest);
            }
        }

        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
        {
            switch (mode)
            {
                case Mode.Add:
                    HandleDragAdd(follow_ctrl);
                    break;
                case Mode.MoveTextPivot:
                case Mode.MoveArrowEnd:
                    HandleDragMove(follow_ctrl, other_ctrl);
                    break;
            }
        }

        protected override void HandleCancel()
        {
            // Only moves need undoing, because MoveTo changes the display during the drag; adding
            // changes nothing before accept.
            switch (mode)
            {
                case Mode.MoveTextPivot:
                case Mode.MoveArrowEnd:
                    HandleCancelMove();
                    break;
            }
        }

        protected override void HandleAccept()
        {
            switch (mode)
            {
                case Mode.Add:
                    HandleAcceptAdd();
                    break;
                case Mode.MoveTextPivot:
                case Mode.MoveArrowEnd:
                    HandleAcceptMove();
                    break;
            }
        }

        protected override void InitializeTool()
        {
            // These three take the first child of a pointer prefab as their visual; the other four
            // have none.
            apply_add_text = KApplyGeometry.Prebuild("Text", FirstChildObject(GetToolPrefab()));
            apply_move_text = KApplyGeometry.Prebuild("Move Text", FirstChildObject(textToolMovePointer.gameObject));
            apply_edit_text = KApplyGeometry.Prebuild("Edit Text", FirstChildObject(textToolEditPointer.gameObject));
            apply_erase_text = KApplyGeometry.Prebuild("Erase Text");
            apply_arrow_style = KApplyGeometry.Prebuild("Text Arrow style");
            apply_record_set = KApplyGeometry.Prebuild("Record Voice");
            apply_record_erase = KApplyGeometry.Prebuild("Erase Recording");
        }

        /* Add the text */

        bool StartAddText(Selection.Select closest)
        {
            mode = Mode.Add;
            add_end_closest = closest;
            return true;
        }

        void HandleDragAdd(Controller follow_ctrl)
        {
            // The text pivot follows the controller while the arrow end stays on the element
            // picked at press time.
            new_position = GetPos(follow_ctrl);
            OverlayPointer(new_position, GetRot(follow_ctrl), textToolAddPointer);
            var arrow_start = add_end_closest.GetPoint();
            OverlayEdge(new_position, arrow_start, lineNewMat, HALFTHICK_LINE, false, false);
            // ComputeArrowEnd yields the two arrowhead points, each drawn as an edge to
            // arrow_start.
            TextNotes.ComputeArrowEnd((Vector3)new_position, (Vector3)arrow_start, out Vector3 p1, out Vector3 p2);
            OverlayEdge(p1, arrow_start, lineNewMat, HALFTHICK_LINE, false, false);
            OverlayEdge(p2, arrow_start, lineNewMat, HALFTHICK_LINE, false, false);
        }

        void HandleAcceptAdd()
        {
            // The default text is replaced by the edge length, the face area, or the group's
            // definition name, depending on what the leader points at.
            string text = DEFAULT_TEXT;

            var add_edge = add_end_closest as Selection.SelectAlongEdge;
            if (add_edge != null)
            {
                text = Distance2Text(Vector3d.Distance(add_edge.p1, add_edge.p2));
            }
            else
            {
                var add_face = add_end_closest as Selection.SelectOnFace;
                if (add_face != null && add_face.face != null)
                {
                    text = Area2Text(add_face.face.FaceArea());
                }
                else
                {
                    var add_group = add_end_closest as Selection.SelectGroup;
                    if (add_group != null && add_group.topggeom != null)
                    {
                        var cdef = add_group.topggeom.gdef.cdef;
                        text = cdef.cdef_name;
                        // Unnamed definitions get a label by kind, with image checked before
                        // component.
                        if (string.IsNullOrEmpty(text))
                            text = cdef.is_image ? "image" :
                                cdef.is_component_instance ? "component" : "group";
                    }
                }
            }

            var history = new List<object>();
            history.Add(new KAddText
            {
                arrowend = KApplyGeometry.Vec3a(add_end_closest.GetPoint()),
                textpivot = KApplyGeometry.Vec3a(new_position),
                text = text,
            });
            history.Add(apply_add_text);
            OverlayEdge(new_position, add_end_closest.GetPoint(), null);
            ExecuteOp.ExecuteOperations(history);
                
        }

        //------------

        bool StartMoveText(Controller ctrl, TextNoteDisplay dpy)
        {
            Vector3d ctrl_position = GetPos(ctrl);

            Vector3d selected_position;
            // Moves whichever end is nearer by squared distance; example: 0.1 from pivot and 0.3
            // from arrow end gives 0.01 < 0.09, so the pivot. Notes with the NoLeader style always
            // move the pivot.
            if (Vector3d.Distance2(ctrl_position, dpy.d_textpivot) < Vector3d.Distance2(ctrl_position, dpy.d_arrowend) ||
                dpy.style == TextDefinition.Style.NoLeader)
            {
                mode = Mode.MoveTextPivot;
                selected_position = dpy.d_textpivot;
            }
            else
            {
                mode = Mode.MoveArrowEnd;
                selected_position = dpy.d_arrowend;
            }
            // Remembers the starting position, used by HandleCancelMove to restore it and as the
            // reference point while dragging.
            initial_input_point = new InputPoint(selection);
            initial_input_point.SetPosition(selected_position);
            // Passed to AutoAdjust when the arrow end is dragged.
            ignore_snaps = IgnoreSnaps.AtPoint(selected_position);
            move_dpy = dpy;
            return true;
        }

        void HandleDragMove(Controller follow_ctrl, Controller other_ctrl = null)
        {
            Selection.Select add_closest;
            // The arrow end is snapped to scene geometry through FindClosest and AutoAdjust; the
            // pivot follows the controller freely as a SelectVoid.
            if (mode == Mode.MoveArrowEnd)
            {
                const int cast_length = 80;
                add_closest = FindClosest(follow_ctrl, cast_length);
            }
            else
                add_closest = new Selection.SelectVoid { position = GetPos(follow_ctrl) };

            // The other controller may add lockable input points relative to the starting point.
            AddOtherInputPointsLockable(other_ctrl, ref add_closest, initial_input_point);

            if (mode == Mode.MoveArrowEnd)
            {
                AdjustOpt opts = new AdjustOpt
                {
                    follow_ctrl = follow_ctrl,
                    ignore_snaps = ignore_snaps,
                };
                AutoAdjust(ref add_closest, opts, initial_input_point);
                CustomHintAndInputPoint(follow_ctrl,
                    add_closest, "move leader" + add_closest.GetText(" to "), initial_input_point);
            }

            new_position = add_closest.GetPoint();
            OverlayPointer(new_position, GetRot(follow_ctrl), textToolAddPointer);

            // MoveTo fails when move_dpy is null, in which case the drag is cancelled.
            if (!MoveTo(new_position))
                Cancel();
        }

        /// <summary>
        /// Live preview only: writes the dragged end straight into the display and updates the
        /// leader; the lasting change is issued by HandleAcceptMove.
        /// </summary>
        bool MoveTo(Vector3d pos)
        {
            if (move_dpy != null)
            {
                switch (mode)
                {
                    case Mode.MoveTextPivot: move_dpy.d_textpivot = pos; break;
                    case Mode.MoveArrowEnd: move_dpy.d_arrowend = pos; break;
                }
                move_dpy.UpdateLeaderLength();
                return true;
            }
            else return false;
        }

        void HandleCancelMove()
        {
            // Restores the dragged end, still chosen by mode, to its starting position.
            MoveTo(initial_input_point.GetPosition());
            move_dpy = null;
        }

        void HandleAcceptMove()
        {
            // Only the moved end is set; the other array stays null in the record.
            var new_pos_a = KApplyGeometry.Vec3a(new_position);

            var h = new KMoveText();
            switch (mode)
            {
                case Mode.MoveTextPivot: h.textpivot = new_pos_a; break;
                case Mode.MoveArrowEnd: h.arrowend = new_pos_a; break;
            }
            ExecuteMove(move_dpy, h, apply_move_text);
        }

        void ExecuteMove(TextNoteDisplay dpy, KMoveText op, KApplyGeometry apply, Vector3d[] org_pos = null)
        {
            // A null display or an entity_id of 0 issues no operation.
            if (dpy == null)
                return;

            op.id = dpy.entity_id;
            if (op.id == 0)
                return;     //not supposed to happen; ignore

            var history = new List<object>();
            history.Add(op);
            history.Add(apply);

            // Only Erase passes org_pos, drawing an edge from the old pivot to the old arrow end.
            if (org_pos != null)
                OverlayEdge(org_pos[0], org_pos[1], null, 0f, false, true);

            ExecuteOp.ExecuteOperations(history);
        }

        //------------

        public static void Erase(TextNoteDisplay dpy)
        {
            // Static entry point that uses the tool instance's prebuilt apply objects.
            T_Text tool = FindTool<T_Text>();
            Vector3d[] org_pos = new Vector3d[] { dpy.d_textpivot, dpy.d_arrowend };
            tool.ExecuteMove(dpy, new KMoveText { erase = 1 }, tool.apply_erase_text, org_pos);
        }

        bool StartEditText(Controller ctrl, TextNoteDisplay dpy)
        {
            TextNoteEdit.Start(ctrl, dpy);
            // Starting an edit closes any open audio player dialog.
            Dialog.PopupDialogsContainer.CloseDialog<Dialog.AudioDlgPlayer>();
            return false;
        }

        public static bool ChangeText(TextNoteDisplay dpy, string newtext)
        {
            // Empty text is refused, returning false with no change, unless the note has a
            // recording.
            if (newtext == "" && !dpy.has_sound)
                return false;
            T_Text tool = FindTool<T_Text>();
            tool.ExecuteMove(dpy,
                new KMoveText { text = newtext, settext = 1 },
                tool.apply_edit_text);
            return true;
        }

        public static bool StartSound(Controller ctrl, TextNoteDisplay dpy, bool auto_close = false)
        {
            // Any open player is closed first, then a new one is opened bound to dpy; returning
            // false keeps hover from starting a drag.
            Dialog.PopupDialogsContainer.CloseDialog<Dialog.AudioDlgPlayer>();
            if (dpy == null)
                return false;
            var dlg = Dialog.PopupDialogsContainer.OpenDialog<Dialog.AudioDlgPlayer>(ctrl, onMenu: true);
            dlg.dpy = dpy;
            dlg.AutoClose = auto_close;
            return false;
        }

        /* Context menu stuff */

        public override IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl)
        {
            // Uses the note stored by the last HandleHover on this controller.
            var dpy = ctrl.GetAdditionalData(ref dpys_on_controller).dpy;
            // A nullable style leaves every style entry unchecked when no note is hovered.
            var style = dpy == null ? (TextDefinition.Style?)null : dpy.style;

            return new PopupMenuItem[]
            {
                new PopupMenuItem("tape player",
                    PopupMenuItem.ActionIf(dpy != null, () => StartSound(ctrl, dpy))),
                PopupMenuItem.separator,
                new PopupMenuItem("arrow style", PopupMenuItem.ECheckbox.Centered),
                new PopupMenuItem("open arrow", PopupMenuItem.CheckedIf(style == TextDefinition.Style.Arrow),
                    StyleAction(102)),
                new PopupMenuItem("dot", PopupMenuItem.CheckedIf(style == TextDefinition.Style.Dot),
                    StyleAction(166)),
                new PopupMenuItem("no arrow", PopupMenuItem.CheckedIf(style == TextDefinition.Style.NoArrow),
                    StyleAction(38)),
                new PopupMenuItem("hidden leader", PopupMenuItem.CheckedIf(style == TextDefinition.Style.NoLeader),
                    StyleAction(6)),
            };

            // Each style entry sends a KMoveText carrying only its flags value; the action is
            // disabled when no note is hovered.
            UnityAction StyleAction(int flags) =>
                PopupMenuItem.ActionIf(dpy != null, () =>
                    ExecuteMove(dpy, new KMoveText { flags = flags }, apply_arrow_style));
        }
    }
}

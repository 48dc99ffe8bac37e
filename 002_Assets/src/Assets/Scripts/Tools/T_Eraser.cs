/*
 * The eraser tool works out what the controller is over: a guide point or line, a text entity, a
 * note line, a section plane, or scene geometry. On trigger press it either removes that thing at
 * once or starts a drag that gathers geometry into the selection. HandleHover picks the kind and
 * shows feedback, and a press stores the kind in erase_kind; for a single erase it also saves the
 * current selection and replaces it with the hovered item. HandleDrag keeps adding geometry under
 * the controller, and HandleAccept turns the unlocked selection into pick messages followed by a
 * delete command and an applier. Static helpers build the same kind of message list for hide,
 * unhide all, cut and paste in place, using appliers prebuilt in InitializeTool.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace VRSketch4
{


    public class T_Eraser : ToolBase
    {
        /// <summary>
        /// Its gameObject is the prefab given to the hide applier in InitializeTool.
        /// </summary>
        public O_Pointer hidePointer;
        /// <summary>
        /// Prefab given to the unhide-all applier in InitializeTool.
        /// </summary>
        public GameObject unhideAllIcon;


        /// <summary>
        /// Non-null only during a note-line erase drag; while set, HandleDrag, HandleAccept and
        /// HandleCancel forward to it and skip geometry handling.
        /// </summary>
        T_Note.Erase note_erase;
        /// <summary>
        /// Reset to Unknown on every hover and set only when a press is seen, so HandleDrag and
        /// HandleAccept read the kind chosen at press time.
        /// </summary>
        EraseKind erase_kind;
        /// <summary>
        /// Selection saved before a non-Selection erase replaces it with the hovered item, so
        /// HandleAccept can put it back; null otherwise.
        /// </summary>
        Selection.Select[] original_selection;
        /// <summary>
        /// Text display found by the last PickTextEntity call; a TextEntity press erases this one.
        /// </summary>
        TextNoteDisplay erase_dpy;
        /// <summary>
        /// Last vertex whose edges EnsureSelection added, so repeated drag frames over the same
        /// vertex do not re-add them.
        /// </summary>
        Vector3d _cache_vertex;

        /// <summary>
        /// Each applier is built once in InitializeTool and appended last to an operation list.
        /// </summary>
        KApplyGeometry apply_erase;
        KApplyGeometry apply_hide;
        KApplyGeometry apply_unhide_all;
        KApplyGeometry apply_paste_in_place;


        enum EraseKind
        {
            Unknown = 0,
            Single = 1,
            Selection = 2,
            SectionPlane = 3,
            GuidePoint = 4,
            NoteLine = 5,
            TextEntity = 6,
        }


        /// <summary>
        /// The "F" format appends the enum name, e.g. "T_EraserSelection", or "T_EraserUnknown"
        /// when no press set a kind.
        /// </summary>
        protected override string GetStatToolName()
        {
            return "T_Eraser" + erase_kind.ToString("F");
        }


        /// <summary>
        /// The point test comes first, within the vertex distance; the line test runs only if the
        /// guide has a forced direction, within the edge distance. If the line exists but is too
        /// far, space is reset to null and false is returned. The caller must ensure
        /// explicit_guide_point is non-null.
        /// </summary>
        bool GuidePointOrLineSelected(Vector3d pos, out AffineSpace.AffineSubspace space)
        {
            InputPoint ip = explicit_guide_point;
            if (Vector3d.Distance(ip.GetPosition(), pos) < selection.DistanceVertexMin())
            {
                space = new AffineSpace.SinglePoint(ip.GetPosition());
                return true;
            }
            Vector3d guidedir;
            if (ip.HasForcedLineDirection(out guidedir))
            {
                space = new AffineSpace.Line(ip.GetPosition(), guidedir);
                if (space.AbsoluteDistanceToPoint(pos) < selection.DistanceEdgeMin())
                    return true;
            }
            space = null;
            return false;
        }


        /// <summary>
        /// Priority order is guide point, then text entity, then closest geometry. Returns true
        /// only when the press starts a drag (note line or geometry erase); immediate erases and
        /// plain hovers return false.
        /// </summary>
        protected override bool HandleHover(BaroqueUI.Controller ctrl)
        {
            EraseKind eraseKind;
            string etext;
            Selection.Select erase_sel = null;

            AffineSpace.AffineSubspace explicitly_guided_space;

            if (explicit_guide_point != null &&
                GuidePointOrLineSelected(GetPos(ctrl), out explicitly_guided_space))
            {
                eraseKind = EraseKind.GuidePoint;
                etext = "remove guide point/line";

                Vector3d point_on_space =
                    explicitly_guided_space.ProjectPointInside(GetPos(ctrl));
                OverlayPointer(point_on_space, GetRot(ctrl), 0.022f);
                OverlayPointer(point_on_space, Quaternion.identity, selection.snatchIconGroupPrefabs[0]);
                CustomHint(ctrl, etext);
                AlignmentHapticFeedback(explicitly_guided_space, ctrl, true);
            }

            else if (PickTextEntity(ctrl))
            {
                eraseKind = EraseKind.TextEntity;
                etext = "remove text";

                OverlayPointer(GetPos(ctrl), GetRot(ctrl), 0.022f);
                CustomHint(ctrl, etext);
            }
            else
            {
                // The hover search combines 40 with 128, while the drag search in HandleDrag
                // passes only 40.
                int mask = 40;
                mask |= 128;
                erase_sel = FindClosest(ctrl, mask);
                AlignmentHapticFeedback(erase_sel, ctrl, true);

                Vector3d note_drag_target;
                // A note line counts only when no geometry was found (SelectVoid) and the
                // controller is within edge distance of a note line.
                if (erase_sel is Selection.SelectVoid &&
                    SceneLoader.Get<NoteLines>().HoverOverNodeLine(
                       GetPos(ctrl), selection.DistanceEdgeMin(), out note_drag_target))
                { // overlapping a node line

                    eraseKind = EraseKind.NoteLine;
                    etext = "erase note";
                    OverlayPointer(erase_sel.GetPoint(), GetRot(ctrl), 0.022f);
                    OverlayPointer(note_drag_target, GetRot(ctrl),
                                   selection.snatchIconPrefabs[0]);
                }
                else if (erase_sel is T_SectionPlane.SelectSectionPlane)
                {
                    eraseKind = EraseKind.SectionPlane;
                    etext = erase_sel.GetText("remove ");
                    FlashFlat(ctrl, erase_sel, Selection.DELETE_COLOR);
                    OverlayPointer(erase_sel.GetPoint(),
                                  GetRotConstrained(ctrl, erase_sel.GetSubspace()));
                }
                else
                {
                    bool selected = selection.IsSelected(erase_sel);
                    bool selected_focus = (erase_sel is Selection.SelectVoid) && selection.HasSelection();  // click on focus -> erase all

                    List<Selection.SelectAlongEdge> edges = null;
                    if (erase_sel is Selection.SelectVertex)
                    {
                        // vertex clicked -> either both sides are selected or none
                        edges = ((Selection.SelectVertex)erase_sel).FindEdges();
                        foreach (var e in edges)
                            selected = selected || selection.IsSelected(e);

                        // With exactly one adjacent edge, the vertex is treated as that edge, so
                        // the hint reads "edge" and the overlay uses the edge's point.
                        if (edges.Count == 1)
                            erase_sel = edges[0];
                    }
                    // Coloring: a selected target tints the whole selection; a vertex flashes each
                    // adjacent edge; otherwise the item flashes in the locked-group color or the
                    // delete color.
                    if (selected)
                    {
                        overlay_selection_color = DeleteColor();
                    }
                    else if (edges != null)
                    {
                        foreach (var e in edges)
                            FlashFlat(ctrl, e, DeleteColor());
                    }
                    else
                    {
                        if (erase_sel.IsLocked())
                            FlashFlat(ctrl, erase_sel, Selection.LOCKED_GROUP_COLOR);
                        else
                            FlashFlat(ctrl, erase_sel, DeleteColor());
                    }
                    etext = "erase ";
                    // Erasing the selection applies when the target is already selected, or when
                    // the click lands on empty space while something is selected.
                    if (selected || selected_focus)
                    {
                        eraseKind = EraseKind.Selection;
                        etext += "selection";
                    }
                    else
                    {
                        eraseKind = EraseKind.Single;
                        if (erase_sel is Selection.SelectOnFace)
                            etext += "face";
                        else if (erase_sel is Selection.SelectAlongEdge)
                            etext += "edge";
                        else if (erase_sel is Selection.SelectVertex)
                            etext += "edges";
                        else
                        {
                            // The item builds its own hint from the prefix, and IsLocked receives
                            // etext by reference, so it can change the text.
                            etext = erase_sel.GetText(etext);
                            erase_sel.IsLocked(ref etext);
                        }
                    }
                    OverlayPointer(erase_sel.GetPoint(), GetRot(ctrl), 0.022f);
                    erase_sel.FlashSnatchIcon(true);
                }
                CustomHintSticky(ctrl, erase_sel, etext);
            }

            erase_kind = EraseKind.Unknown;
            if (PressDown(ctrl))
            {
                erase_kind = eraseKind;
                note_erase = null;
                original_selection = null;
                // Section plane, guide point and text are removed immediately and return false, so
                // no drag or accept follows.
                if (eraseKind == EraseKind.SectionPlane)
                {
                    T_SectionPlane.EraseSectionPlane();
                    return false;
                }
                if (eraseKind == EraseKind.GuidePoint)
                {
                    explicit_guide_point = null;
                    return false;
                }
                if (eraseKind == EraseKind.NoteLine)
                {
                    note_erase = new T_Note.Erase();
                    return true;
                }
                if (eraseKind == EraseKind.TextEntity)
                {
                    T_Text.Erase(erase_dpy);
                    return false;
                }

                // An infinite x coordinate never equals a real vertex, so the first vertex reached
                // after a press always gets its edges added.
                _cache_vertex = new Vector3d(float.PositiveInfinity, 0, 0);
                // For a single erase, the saved selection is swapped for just the hovered item;
                // the Selection kind keeps the current selection as the thing to delete.
                if (eraseKind != EraseKind.Selection)
                {
                    original_selection = selection.currently_selected.ToArray();
                    selection.ClearSelection();
                    EnsureSelection(erase_sel);
                }
                return true;
            }

            return false;
        }


        /// <summary>
        /// A vertex expands to its adjacent edges, skipped when it equals _cache_vertex; other
        /// items go straight to selection.EnsureSelection. Returns true if any of those calls
        /// reported a change, which HandleDrag turns into a haptic pulse.
        /// </summary>
        bool EnsureSelection(Selection.Select sel)
        {
            bool changed = false;
            if (sel is Selection.SelectVertex)
            {
                if (sel.GetPoint() != _cache_vertex)
                {
                    _cache_vertex = sel.GetPoint();
                    var edges = ((Selection.SelectVertex)sel).FindEdges();
                    foreach (var e in edges)
                        changed |= EnsureSelection(e);
                }
            }
            else if (selection.EnsureSelection(sel))
                changed = true;
            return changed;
        }


        /// <summary>
        /// On a hit, this highlights the text for erasing and gives alignment feedback at its
        /// pivot. For a sphere collider it also shows an icon at the sphere's center. Returns false
        /// and leaves erase_dpy null when nothing is picked.
        /// </summary>
        bool PickTextEntity(BaroqueUI.Controller ctrl)
        {
            Collider col;
            erase_dpy = T_Text.PickTextEntity(ctrl.position, out col);
            if (erase_dpy != null)
            {
                TextNotes.Highlight(erase_dpy, for_erase: true);
                AlignmentHapticFeedback(new AffineSpace.SinglePoint(erase_dpy.d_textpivot), 
                                        ctrl, true);
                SphereCollider scol = col as SphereCollider;
                if (scol != null)
                {
                    // The collider center is taken to world space and then into the model's local
                    // space before being overlaid.
                    Vector3 wp = scol.transform.TransformPoint(scol.center);
                    Vector3 lp = model.transform.InverseTransformPoint(wp);
                    OverlayPointer((Vector3d)lp, Quaternion.identity, selection.snatchIconPrefabs[0]);
                }
                return true;
            }
            return false;
        }


        Color DeleteColor()
        {
            return Selection.DELETE_COLOR;
        }


        /// <summary>
        /// Geometry drags add the closest item under the controller every frame. A pulse fires when
        /// the selection grows; otherwise alignment feedback is given, and a small sphere in the
        /// delete color marks the point. A Selection-kind drag only sets the color, since the set
        /// to delete is fixed.
        /// </summary>
        protected override void HandleDrag(BaroqueUI.Controller follow_ctrl, BaroqueUI.Controller other_ctrl = null)
        {
            if (note_erase != null)
            {
                note_erase.HandleDrag(follow_ctrl);
                return;
            }

            overlay_selection_color = DeleteColor();

            if (erase_kind == EraseKind.Selection)
                return;

            int mask = 40;
            Selection.Select sel = FindClosest(follow_ctrl, mask);
            bool flag = EnsureSelection(sel);
            if (flag)
                SendHapticPulse(follow_ctrl, false);
            else
                AlignmentHapticFeedback(sel, follow_ctrl, true);
            OverlayPointer(sel.GetPoint(), Quaternion.identity,
                selection.verySmallSpherePrefab,
                Selection.GetMaterial(overlay_selection_color));
        }


        protected override bool AlwaysStopAfterTriggerRelease()
        {
            return true;
        }


        /// <summary>
        /// Cancels any note erase and drops the saved-selection reference.
        /// </summary>
        protected override void HandleCancel()
        {
            if (note_erase != null)
            {
                note_erase.Cancel();
                note_erase = null;
            }
            original_selection = null;
        }


        protected override void HandleAccept()
        {
            if (note_erase != null)
            {
                note_erase.Accept();
                note_erase = null;
                return;
            }

            // Pick messages come from the unlocked selection before it is cleared or restored, so
            // the restored original selection is not part of what gets erased.
            List<object> m = new List<object>();
            foreach (Selection.Select sel in T_Select.GetUnlockedSelection())
            {
                T_Select.AddPickMsg(m, sel, false);
            }
            if (erase_kind != EraseKind.Selection)
                selection.ClearSelection();
            if (original_selection != null)
            {
                selection.currently_selected.AddRange(original_selection);
                original_selection = null;
            }
            // With nothing unlocked to erase, no command is sent, though the saved selection has
            // already been restored.
            if (m.Count == 0)
                return;

            m.Add(new KSimpleCommand("edit_delete"));
            m.Add(apply_erase);
            ExecuteOp.ExecuteOperations(m, ExecuteOp.BlinkSelected.ForRemoval, null);
            // The selection is cleared once the operations are executed.
            selection.ClearSelection();
        }


        protected override void InitializeTool()
        {
            // Paste in place gets a null prefab; the others use this tool's prefab, hidePointer's
            // object or unhideAllIcon.
            apply_erase = KApplyGeometry.Prebuild("Erase", GetToolPrefab());
            apply_hide = KApplyGeometry.Prebuild("Hide", hidePointer.gameObject);
            apply_unhide_all = KApplyGeometry.Prebuild("Unhide all", unhideAllIcon);
            apply_paste_in_place = KApplyGeometry.Prebuild("Paste in place", null);
        }

        /// <summary>
        /// Static so other menus can reuse it. Hide is enabled only when some selection is
        /// unlocked. The frame toggle flips model.frameAroundGroups and then refreshes the group
        /// frames. Edge options from T_Select are appended at the end.
        /// </summary>
        static public List<PopupMenuItem> HideMenuItems()
        {
            bool mayhideanything = T_Select.AnyUnlockedSelection();
            var popup_list = new List<PopupMenuItem>{
                 new PopupMenuItem("hide selection",PopupMenuItem.ActionIf(mayhideanything, ExecuteHide)),
                 new PopupMenuItem("unhide all", ExecuteUnhideAll, "Unhide all hidden geometry\n at the current level"),
                 new PopupMenuItem("show frame around groups", PopupMenuItem.CheckedIf(model.frameAroundGroups),
                    () => { model.frameAroundGroups = !model.frameAroundGroups;
                            SceneLoader.Get<StaticGroupFrames>().UpdateGroupFrames(); },
                            "Draw a frame around non-nested\ngroups (in red) and components (in purple).\nCan also be changed permanently in\nthe settings, rendering page"),
            };
            popup_list.AddRange(T_Select.GetSelectedEdgeOptions(false));

            return popup_list;
        }


        /// <summary>
        /// Cut is enabled by an unlocked selection and paste by model.can_paste; a separator and
        /// the hide menu items follow.
        /// </summary>
        public override IEnumerable<PopupMenuItem> ToolMenuCommands(BaroqueUI.Controller ctrl)
        {
            bool mayanything = T_Select.AnyUnlockedSelection();

            var popup_list = new List<PopupMenuItem>{
                 new PopupMenuItem("cut",PopupMenuItem.ActionIf(mayanything, ExecuteCut), "Cut the selection and put\nit in an internal clipboard" ),
                 new PopupMenuItem("paste in place",PopupMenuItem.ActionIf(model.can_paste, ExecutePasteInPlace),
                                    "Paste the most recently cut object\nat its original location (but possibly\nnow inside a different group)"),
                 PopupMenuItem.separator,
            };
            popup_list.AddRange(HideMenuItems());
            return popup_list;
        }


        /// <summary>
        /// Static, so the hide applier is reached through FindTool on the eraser instance. An empty
        /// unlocked selection sends nothing.
        /// </summary>
        static public void ExecuteHide()
        {
            List<object> m = new List<object>();
            foreach (Selection.Select sel in T_Select.GetUnlockedSelection())
            {
#pragma warning disable CS0618
                T_Select.AddPickMsg(m, sel, false);
#pragma warning restore CS0618
            }
            if (m.Count == 0)
                return;

            m.Add(new KSimpleCommand("edit_hide"));
            m.Add(FindTool<T_Eraser>().apply_hide);
            ExecuteOp.ExecuteOperations(m, ExecuteOp.BlinkSelected.ForRemoval, null);
            selection.ClearSelection();
        }


        /// <summary>
        /// No pick messages are built, so the command does not depend on the selection and nothing
        /// blinks.
        /// </summary>
        static public void ExecuteUnhideAll()
        {
            List<object> m = new List<object>
            {
                new KSimpleCommand("edit_unhide_all"),
                FindTool<T_Eraser>().apply_unhide_all
            };
            ExecuteOp.ExecuteOperations(m, ExecuteOp.BlinkSelected.Ignore, null);
        }


        static void ExecuteCut()
        {
            // Returns without doing anything when CheckRubyVersion(100200) fails.
            if (!SceneLoader.Get<NetworkConn>().CheckRubyVersion(100200))
                return;

            List<object> m = new List<object>();
            foreach (Selection.Select sel in T_Select.GetUnlockedSelection())
            {
                T_Select.AddPickMsg(m, sel, false);
            }
            if (m.Count == 0)
                return;

            m.Add(new KSimpleCommand("edit_clipboard_cut"));
            m.Add(FindTool<T_Eraser>().apply_erase);
            ExecuteOp.ExecuteOperations(m, ExecuteOp.BlinkSelected.Ignore, null);

            // can_paste is set only after a non-empty cut is sent, which enables the
            // paste-in-place menu item.
            model.can_paste = true;
        }


        /// <summary>
        /// Sends only the paste command and its applier, so it does not depend on the current
        /// selection.
        /// </summary>
        static void ExecutePasteInPlace()
        {
            List<object> m = new List<object>
            {
                new KSimpleCommand("edit_clipboard_paste_in_place"),
                FindTool<T_Eraser>().apply_paste_in_place
            };
            ExecuteOp.ExecuteOperations(m, ExecuteOp.BlinkSelected.Ignore, null);
        }
    }
}

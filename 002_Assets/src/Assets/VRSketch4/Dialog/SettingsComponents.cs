/*
 * Builds a lazily filled scrolling list of the model's external components, one row per component,
 * and handles their thumbnail icons and per-row actions. PreparePanel rebuilds the rows but keeps
 * one ExternalComponentExtra per component id across rebuilds, so an icon that has already arrived
 * is reused. A row whose image has not been requested queues a request only when the lazy list
 * actually builds that row, and ProcessPendingRequests sends those requests spaced out in time.
 * The static handlers take network commands that replace the component list or attach a decoded
 * thumbnail to the matching extra. Clicking a row starts the placement tool, and its knob opens a
 * menu whose actions send command objects through ExecuteOp.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace VRSketch4.Dialog
{
    public class SettingsComponents : PageDlg
    {
        public RectTransform contentRtr;
        public Transform componentItemPrefab;
        public float marginTop, marginBottom;
        public float componentItemHeight;
        public float minScroll;

        /// <summary>
        /// Keyed by component id. Each PreparePanel swaps in a new dictionary, and extras whose ids
        /// disappeared are cleared so their textures are destroyed.
        /// </summary>
        Dictionary<int, ExternalComponentExtra> component_extras = new Dictionary<int, ExternalComponentExtra>();
        /// <summary>
        /// Holds the request stack of the latest rebuild, so the next rebuild can empty it.
        /// </summary>
        Stack<ExternalComponentExtra> prev_pending_requests = new Stack<ExternalComponentExtra>();

        public override void PreparePanel()
        {
            MaskVerticalLazyList mvl = contentRtr.GetComponentInParent<MaskVerticalLazyList>();
            mvl.ClearItemsList();

            PopulationDlg.DestroyContent(contentRtr);

            List<Model.ExternalComponent> cdefs = SceneLoader.Get<Model>().all_external_components;
            int count = cdefs?.Count ?? 0;
            float total_height = marginTop;

            // Emptying the old stack makes a worker still looping on it stop at its next pop, so
            // rows of an earlier rebuild send no more requests. Extras still marked pending carry
            // over and are queued again when their new rows are built.
            prev_pending_requests.Clear();
            Stack<ExternalComponentExtra> my_pending_requests = new Stack<ExternalComponentExtra>();
            prev_pending_requests = my_pending_requests;

            Dictionary<int, ExternalComponentExtra> new_extras = new Dictionary<int, ExternalComponentExtra>();
            for (int i = 0; i < count; i++)
            {
                // A per-iteration copy, because the row callback runs later and must see this
                // row's index, not the loop's final value.
                int kc = i;
                Model.ExternalComponent comp = cdefs[kc];
                // A component seen for the first time starts with pending_request true. A known
                // one keeps its icon and flag. raw_image is reset because DestroyContent removed
                // the old rows, and the callback sets it again.
                if (!component_extras.TryGetValue(comp.id, out ExternalComponentExtra extra))
                    extra = new ExternalComponentExtra { pending_request = true };
                extra.cdef = comp;
                extra.raw_image = null;
                new_extras[comp.id] = extra;

                // Each row takes a band of componentItemHeight. With marginTop 10 and height 40,
                // rows span 10–50, 50–90, and so on.
                float min_y = total_height;
                total_height += componentItemHeight;
                float max_y = total_height;

                // The lazy list calls this only when the row becomes needed, so icon requests are
                // made only for rows that get built.
                mvl.AddItem(min_y, max_y, (RectTransform parent, float ytop, float ybottom) =>
                {
                    Transform compItem = Instantiate(componentItemPrefab, contentRtr);
                    compItem.localPosition = new Vector3(0, -ybottom, 0);
                    compItem.GetComponentInChildren<Text>().text = comp.name;
                    extra.raw_image = compItem.Find("RawImage").GetComponent<RawImage>();

                    // A row whose image is already settled shows any stored icon at once.
                    // Otherwise the extra is queued for a request.
                    if (extra.pending_request)
                    {
                        // The worker is started only when the stack is empty, and it waits one
                        // frame before popping. Rows built in the same frame all get pushed first
                        // and are then served last-in first.
                        if (my_pending_requests.Count == 0)
                            StartCoroutine(ProcessPendingRequests(my_pending_requests));
                        my_pending_requests.Push(extra);
                    }
                    else
                        extra.Apply();

                    GraphicWithClick knob = compItem.Find("Knob").GetComponent<GraphicWithClick>();
                    Image knob_image = knob.GetComponentInChildren<Image>();
                    knob.onPointerEnter = delegate { knob_image.color = knob.color.CustomizeAlpha(1); };
                    knob.onPointerExit = delegate { knob_image.color = Color.white; };
                    knob.onPointerDown = delegate { StartCoroutine(ShowMenu(comp)); };

                    GameObject knob_go = knob.gameObject;
                    // The knob stays hidden until the pointer enters the row.
                    knob_go.SetActive(false);

                    // Rows alternate in alpha: even rows use 0.4, or 0.5 on hover, and odd rows
                    // use 0.6, or 0.7 on hover.
                    Color inactive_color = new Color(1, 1, 1, kc % 2 == 0 ? 0.4f : 0.6f);
                    Color active_color = new Color(1, 1, 1, kc % 2 == 0 ? 0.5f : 0.7f);
                    GraphicWithClick btn = compItem.GetComponent<GraphicWithClick>();
                    btn.onPointerEnter = delegate
                    {
                        btn.color = active_color;
                        knob_go.SetActive(true);
                    };
                    btn.onPointerExit = delegate
                    {
                        btn.color = inactive_color;
                        knob_go.SetActive(false);
                    };
                    btn.onPointerDown = delegate
                    {
                        // Uses the controller that PopupDialogCanvas last recorded when the click
                        // happens.
                        StartCoroutine(PlaceComponent(PopupDialogCanvas.most_recent_ctrl, compItem, comp));
                    };
                    btn.color = inactive_color;

                    return compItem.gameObject;
                });
            }

            /* Possibility of leaking glyphs are from:
                  - used in previous frame but not anymore (check iterating over component_extras and clear if icon != null);
            */
            foreach (ExternalComponentExtra extra in component_extras.Values)
                if (!new_extras.ContainsKey(extra.cdef.id))
                    extra.Clear();
            component_extras = new_extras;
        }

        /// <summary>
        /// Pops one extra at a time and skips extras already served. It sends a KComponentImage
        /// only when no icon exists yet. After clearing the flag, it waits until the icon arrives
        /// or 0.8 s pass before taking the next one. The flag is not set back to true while the
        /// extra is kept.
        /// </summary>
        IEnumerator ProcessPendingRequests(Stack<ExternalComponentExtra> pending_requests)
        {
            yield return null;
            while (pending_requests.TryPop(out ExternalComponentExtra extra))
            {
                if (!extra.pending_request) continue;
                if (extra.icon == null)
                {
                    var msgs = new List<object> { new KComponentImage { cdef_id = extra.cdef.id } };
                    SceneLoader.Get<NetworkConn>().ExecuteOperations(msgs, false);
                }
                extra.pending_request = false;
                var next_try_time = BaroqueUI.Timed.time + 0.8f;
                while (true)
                {
                    yield return null;
                    if (extra.icon != null || BaroqueUI.Timed.time >= next_try_time) break;
                }
            }
        }

        /// <summary>
        /// Waits while the controller stays enabled and its trigger is held, then opens the error
        /// box on this dialog.
        /// </summary>
        IEnumerator WarnLaterInsertIntoItself(BaroqueUI.Controller ctrl)
        {
            while (ctrl.isActiveAndEnabled && ctrl.triggerPressed)
                yield return null;
            MessageBoxDialog.OpenMessageBoxDialog(
                ctrl, "Error", MessageBoxDialog.RED,
                "Cannot insert a component into itself", transform);
        }

        /// <summary>
        /// The read access is disposed when the using block ends, before either return. An id of 0
        /// never counts as insertion into itself.
        /// </summary>
        bool TryingToInsertIntoItself(BaroqueUI.Controller ctrl, Model.ExternalComponent comp)
        {
            using (var jg_access = SceneLoader.Get<Model>().geometry.WaitReadAccess())
            {
                if (comp.id != 0 && jg_access.CurrentPathContainsCDefId(comp.id))
                {
                    SceneLoader.StartCustomCoroutine(WarnLaterInsertIntoItself(ctrl));
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Waits one frame, then gives up if the controller is gone, operations cannot run, or the
        /// component would go inside itself. It stops the other tools, hands the component to
        /// T_PlaceComponent and shows the row's Mask until the tool calls reenable. The mask is
        /// checked because the row may have been destroyed by then.
        /// </summary>
        IEnumerator PlaceComponent(BaroqueUI.Controller ctrl, Transform compItem, Model.ExternalComponent comp)
        {
            yield return null;
            if (!ctrl || ExecuteOp.ReportIfWeCannotExecuteOperations())
                yield break;
            if (TryingToInsertIntoItself(ctrl, comp)) yield break;

            ToolBase.CancelFollowTool();
            PopupDialogTool.StopAllTrackers();
            T_PlaceComponent tool = GetComponentInChildren<T_PlaceComponent>();
            tool.comp = comp;
            GameObject mask = compItem.Find("Mask").gameObject;
            mask.SetActive(true);
            tool.reenable = delegate
            {
                if (mask) mask.SetActive(false);
            };
            ToolBase.StartUsingTool(tool, ctrl);
        }

        /// <summary>
        /// Lists only direct children of the current group whose definition comes from this
        /// component. The read access stays held for as long as the caller keeps enumerating, and
        /// is released when enumeration ends or is disposed.
        /// </summary>
        IEnumerable<GroupGeometry> EnumSelectFromCDefId(int cdef_id)
        {
            using (var read_access = SceneLoader.Get<Model>().geometry.WaitReadAccess())
            {
                var current_ggeom = read_access.CurrentGroup();
                foreach (var child_ggeom in current_ggeom.children)
                    if (child_ggeom.gdef.cdef.cdef_id == cdef_id)
                        yield return child_ggeom;
            }
        }

        /// <summary>
        /// Builds the menu at the moment it opens, so the instance count and the enabled states are
        /// a snapshot. Rename and delete need an edit connection. Replace also needs at least one
        /// unlocked selected component instance.
        /// </summary>
        IEnumerator ShowMenu(Model.ExternalComponent comp)
        {
            bool can_switch_to_this_component = SceneLoader.Get<NetworkConn>().IsConnectedForEdits();
            int count_selected = EnumSelectFromCDefId(comp.id).Count();
            bool can_replace_selected = can_switch_to_this_component &&
                                        T_Select.EnumUnlockedSelectedComponentInstances().Any();

            var po_items = new List<PopupMenuItem>
            {
                new PopupMenuItem(
                    "rename...",
                    PopupMenuItem.ActionIf(can_switch_to_this_component,
                       delegate { StartCoroutine(RenameComponent(comp)); }),
                    null),
                new PopupMenuItem(
                    "delete",
                    PopupMenuItem.ActionIf(can_switch_to_this_component,
                       delegate { DeleteComponent(comp); })),
                PopupMenuItem.separator,
                new PopupMenuItem(
                    "select instances" + (count_selected > 0 ? $" ({count_selected})" : ""),
                    PopupMenuItem.ActionIf(count_selected > 0,
                        delegate { StartCoroutine(SelectInstances(PopupDialogCanvas.most_recent_ctrl, comp)); })),
                new PopupMenuItem(
                    "replace selected",
                    PopupMenuItem.ActionIf(can_replace_selected,
                        delegate { StartCoroutine(ReplaceSelected(PopupDialogCanvas.most_recent_ctrl, comp)); })),
            };
            return ShowMenuCoroutine(po_items);
        }

        /// <summary>
        /// These serialize as commands. The cmd field names the operation on the receiving side.
        /// </summary>
        [System.Serializable]
        public class KDeleteComponent { public string name; public string cmd = "edit_delete_component"; };
        [System.Serializable]
        public class KRenameComponent { public string name, new_name; public string cmd = "edit_rename_component"; };
        [System.Serializable]
        public class KReplaceInstances { public string name; public string cmd = "edit_replace_instances"; };

        /// <summary>
        /// Sends the delete command and T_Select's follow-up step in a single batch.
        /// </summary>
        void DeleteComponent(Model.ExternalComponent comp)
        {
            var cmds = new List<object> {
                new KDeleteComponent { name = comp.name },
                ToolBase.FindTool<T_Select>().apply_delete_component
            };
            ExecuteOp.ExecuteOperations(cmds, ExecuteOp.BlinkSelected.Ignore);
        }

        /// <summary>
        /// Opens the keypad with the current name filled in. On confirm it sends the old and the
        /// new name, plus a follow-up step that keeps the selection.
        /// </summary>
        IEnumerator RenameComponent(Model.ExternalComponent comp)
        {
            return ShowTextKeypadCoroutine(PopupDialogCanvas.most_recent_ctrl,
                                           "Rename component",
                                           comp.name,
                                           (new_name) =>
            {
                var cmds = new List<object> {
                    new KRenameComponent { name=comp.name, new_name=new_name },
                    ToolBase.FindTool<T_Select>().apply_rename_component.KeepSelected
                };
                ExecuteOp.ExecuteOperations(cmds, ExecuteOp.BlinkSelected.Ignore);
            });
        }

        /// <summary>
        /// Replaces the selection with every instance found by EnumSelectFromCDefId. If no editing
        /// tool is active, it switches this controller to the select tool.
        /// </summary>
        IEnumerator SelectInstances(BaroqueUI.Controller ctrl, Model.ExternalComponent comp)
        {
            yield return null;    // we need this to close the menu
            var tsel_ui = SceneLoader.Get<ToolSelectionUI>();
            if (!tsel_ui.CanShowMenuNow())
                yield break;

            Selection selection = SceneLoader.Get<Selection>();
            selection.ClearSelection();
            foreach (GroupGeometry ggeom in EnumSelectFromCDefId(comp.id))
                selection.AddToSelection(ggeom);

            if (ctrl != null && !tsel_ui.any_editing_tool)
                tsel_ui.ChangeSelectedTool(ctrl, ToolBase.FindTool<T_Select>().GetComponent<GrayTool>());
        }

        IEnumerator ReplaceSelected(BaroqueUI.Controller ctrl, Model.ExternalComponent comp)
        {
            yield return null;    // we need this to close the menu
            if (ExecuteOp.ReportIfWeCannotExecuteOperations())
                yield break;
            if (TryingToInsertIntoItself(ctrl, comp)) yield break;

            /* get the group_ids for all selected component instances */
            var s = new HashSet<GroupDefinition>();
            foreach (var ggeom in T_Select.EnumUnlockedSelectedComponentInstances())
                s.Add(ggeom.gdef);
            if (s.Count == 0) yield break;

            var msgs = new List<object>();
            foreach (var gdef in s)
                msgs.Add(new T_Move.KPickGroup { id = gdef.group_id });

            msgs.Add(new KReplaceInstances { name = comp.name });
            msgs.Add(ToolBase.FindTool<T_Select>().apply_replace_component.KeepSelected);
            ExecuteOp.ExecuteOperations(msgs, ExecuteOp.BlinkSelected.Ignore);
        }

        [System.Serializable]
        public class KComponentImage { public int cdef_id; public string cmd = "component_image"; };

        /// <summary>
        /// The component list is changed in place, and PreparePanel reads that same list. It is
        /// then refreshed only if the page is active.
        /// </summary>
        public static void UpdateComponentList(QCommand cmd)
        {
            /* this is called because the cmd was sent for *all* users because of a global_name
               specified in the cmd.  Updates the list of buttons displayed in *all* settings dialogs
               (this method is static for this reason). */
            List<Model.ExternalComponent> cdefs = SceneLoader.Get<Model>().all_external_components;
            cdefs.Clear();

            // The vectors come in threes per component: min bound, max bound, insertion point.
            // Component 1, for example, uses entries 3, 4 and 5.
            var all_data = QCommand.Vec3dList(cmd.transform);
            for (int i = 0; i < cmd.names.Length; i++)
            {
                Bounds bounds = default;
                bounds.SetMinMax((Vector3)all_data[3 * i], (Vector3)all_data[3 * i + 1]);
                cdefs.Add(new Model.ExternalComponent
                {
                    name = cmd.names[i], id = cmd.id_list[i],
                    bounds = bounds, insertion_point = all_data[3 * i + 2],
                });
            }
            // Case-insensitive order by name sets the row order in the panel.
            cdefs.Sort((Model.ExternalComponent e1, Model.ExternalComponent e2) =>
                          string.Compare(e1.name, e2.name, ignoreCase: true));

            SettingsDialog.RefreshPage<SettingsComponents>();
        }

        /// <summary>
        /// Destroys every stored icon and empties the map, so the next PreparePanel treats each
        /// component as new and requests its image again.
        /// </summary>
        public static void ClearComponentExtras()
        {
            SettingsComponents page = SettingsDialog.GetPage<SettingsComponents>();
            if (page != null)
            {
                foreach (ExternalComponentExtra extra in page.component_extras.Values)
                    extra.Clear();
                page.component_extras.Clear();
            }
        }

        /// <summary>
        /// Ignores ids missing from the map.
        /// </summary>
        public static void UpdateComponentThumbnail(QCommand cmd)
        {
            /* this is called because the cmd was sent for *all* users because of a global_name
               specified in the cmd. */
            SettingsComponents page = SettingsDialog.GetPage<SettingsComponents>();
            if (page != null)
            {
                if (!page.component_extras.TryGetValue(cmd.id, out ExternalComponentExtra extra))
                    return;    // not arrived yet, probably because the page was closed and opened again

                // LoadImage replaces the 1×1 placeholder with the decoded image's size and pixels.
                var texture2d = new Texture2D(1, 1);
                texture2d.LoadImage(cmd._rawdata);

                extra.Clear();    // just to destroy the texture
                extra.icon = texture2d;
                // If the row is not built yet, raw_image is null and nothing shows. The icon stays
                // stored until the row callback calls Apply.
                extra.Apply();
            }
        }

        /// <summary>
        /// Per-component state that outlives row objects: the definition, its thumbnail, the row's
        /// image slot if built, and whether an image request still needs sending.
        /// </summary>
        class ExternalComponentExtra
        {
            public Model.ExternalComponent cdef;
            public Texture2D icon;
            public RawImage raw_image;
            public bool pending_request;

            /// <summary>
            /// Puts the plain white texture back on a built row before destroying the icon.
            /// pending_request is left unchanged.
            /// </summary>
            public void Clear()
            {
                if (icon != null)
                {
                    if (raw_image) raw_image.texture = Texture2D.whiteTexture;
                    icon.DestroyTexture();
                    icon = null;
                }
            }

            /// <summary>
            /// Does nothing until both the icon and a built row exist. It then shows the icon
            /// untinted and removes the row image's Outline.
            /// </summary>
            public void Apply()
            {
                if (icon != null && raw_image)
                {
                    raw_image.texture = icon;
                    raw_image.color = Color.white;
                    var outline = raw_image.GetComponent<Outline>();
                    if (outline) outline.DestroyComponent();
                }
            }
        }
    }
}

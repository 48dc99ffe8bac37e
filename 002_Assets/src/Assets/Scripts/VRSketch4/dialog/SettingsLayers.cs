/*
 * Builds the settings page that lists the model's layers (shown to the user as "tags") and their
 * folders as a lazily built scrolling list, and carries out the actions offered on each row.
 * PreparePanel turns model.all_layers into a folder tree. It then lays rows out top-down by
 * advancing one shared ybottom, and registers each row with a MaskVerticalLazyList as a y-range
 * plus a factory lambda that creates the row's objects only when called. Row callbacks turn user
 * actions into lists of command objects, each a serializable K* payload followed by an apply
 * object from the T_Select tool, and hand them to ExecuteOp.ExecuteOperations. On cloud layers,
 * visibility is changed locally and pushed through NetworkConn instead. The static
 * current_notes_layer_name is shared by every instance; UpdatedLayerList revalidates it and
 * refreshes the page.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using Text = UnityEngine.UI.Text;
using Button = UnityEngine.UI.Button;


namespace VRSketch4.Dialog
{
    /// <summary>
    /// Settings dialog page; the serialized fields below are prefabs and layout constants that
    /// PreparePanel reads while it lays out rows.
    /// </summary>
    public class SettingsLayers : PageDlg
    {
        public RectTransform contentRtr;
        public RectTransform layerItemPrefab;
        public Button addLayerPrefab;
        public Text helpText;
        /// <summary>
        /// Y offset where the first row starts; ybottom grows downward from here, and positions are
        /// later applied as -ybottom.
        /// </summary>
        public float marginTop;
        public float marginBottom;
        public float layerItemHeight;
        public float minScroll;
        /// <summary>
        /// Height reserved for the last slot, which holds either the add button or the help text.
        /// </summary>
        public float addLayerY;
        /// <summary>
        /// Left inset per folder nesting level; with 30, a row two folders deep is inset by 60.
        /// </summary>
        public float folderLevelShiftRight;
        public float folderItemHeight;
        /// <summary>
        /// Extra gap added after every folder's block, whether the folder is expanded or not.
        /// </summary>
        public float folderEndItemHeight;
        public RectTransform folderItemPrefab;

        /// <summary>
        /// Rebuilds the whole page: empties the lazy list and destroys the old content, then
        /// rebuilds the tree and the row layout. The local functions below share ll, ybottom,
        /// can_edit and cloud_layers with this body, and each one advances ybottom as soon as it is
        /// called.
        /// </summary>
        public override void PreparePanel()
        {
            var ll = contentRtr.GetComponentInParent<MaskVerticalLazyList>();
            ll.ClearItemsList();
            PopulationDlg.DestroyContent(contentRtr);

            var model = SceneLoader.Get<Model>();
            var layers = model.all_layers;
            // Taken once per rebuild; row factories that run later still use this snapshot, so a
            // change in connection state only shows after the next PreparePanel.
            var can_edit = SceneLoader.Get<NetworkConn>().IsConnectedForEdits();
            bool cloud_layers = model.cloud_layers;

            /* Build a tree-like structure of the layers and their folders.
             */
            var tree = new Dictionary<Model.LFolder, List<Model.LayerOrFolder>>();
            // Entries whose folder is null go here; tree maps each folder to its direct children.
            var toplevel_list = new List<Model.LayerOrFolder>();
            var seen_folders = new HashSet<Model.LFolder>();
            // Returns the child list of a folder, creating an empty one on first request; null
            // maps to the top-level list.
            List<Model.LayerOrFolder> FolderContent(Model.LFolder folder)
            {
                if (folder == null)
                    return toplevel_list;
                if (!tree.TryGetValue(folder, out var l))
                {
                    l = new List<Model.LayerOrFolder>();
                    tree[folder] = l;
                }
                return l;
            }
            // Climbs from each layer toward the root, adding each item to its parent's list, and
            // stops at the top level or at a folder already seen, so each folder is added to its
            // parent only once. Example: layers A and B in folder F inside G. A adds A to F, F to
            // G and G to the top level; B adds B to F and stops because F was already seen.
            for (int i = 1; i < model.all_layers.Length; i++)
            {
                /* Layer 0 is special and never included in the tree here.
                 */
                Model.LayerOrFolder layer_or_folder = model.all_layers[i];
                while (true)
                {
                    FolderContent(layer_or_folder.folder).Add(layer_or_folder);
                    if (layer_or_folder.folder == null || !seen_folders.Add(layer_or_folder.folder))
                        break;
                    layer_or_folder = layer_or_folder.folder;
                }
            }

            // Running bottom of the laid-out rows, shared by every Add* function below.
            float ybottom = marginTop;

            /* Layer0 at the top */
            if (model.all_layers.Length >= 1)
                AddLayerList(model.all_layers[0], 0, true);

            /* The rest below */
            AddList(null, 0);

            /* The button "Add Tag..." at the bottom */
            float ytop = ybottom;
            // Reserves the final slot now so its y-range is known before the lazy list needs it.
            ybottom = ybottom + addLayerY;
            // ybottom1 is the slot bottom passed in by the lazy list, not the running total; the
            // object is centered horizontally in contentRtr.
            ll.AddItem(ytop, ybottom, (parent, ytop1, ybottom1) =>
            {
                var pos = new Vector3(contentRtr.rect.width * 0.5f, -ybottom1, +0);
                // When viewing a cloud model without cloud layers, the help text takes the
                // button's place.
                if (SceneLoader.Get<NetworkConn>().IsViewingCloudModel() && !cloud_layers)
                {
                    /* Disabled on cloud layers: "you are viewing a cloud model" */
                    var obj = Instantiate(helpText, contentRtr);
                    obj.transform.localPosition = pos;
                    return obj.gameObject;
                }
                else
                {
                    /* Add Tag button */
                    var obj = Instantiate(addLayerPrefab, contentRtr);
                    obj.transform.localPosition = pos;
                    // Called with no folder, so the new layer is requested with folder_id 0.
                    obj.onClick.AddListener(() => AddLayer());
                    obj.interactable = can_edit;
                    return obj.gameObject;
                }
            });
            // The local functions below stay callable from the code above even though they are
            // declared after this return.
            return;


            // Reserves layerItemHeight right away and defers building the row to the factory.
            // reclevel sets the indentation, and is_first marks layer 0.
            void AddLayerList(Model.Layer layer, int reclevel, bool is_first)
            {
                float ytop1 = ybottom;
                ybottom += layerItemHeight;
                ll.AddItem(ytop1, ybottom, (parent, ytop, ybottom) =>
                {
                    var layerItem = Instantiate(layerItemPrefab, parent);
                    ShiftPosition(layerItem, reclevel, ybottom);

                    var text = layerItem.GetComponentInChildren<Text>();
                    text.text = layer.DisplayName;
                    // Rows whose RecVisible is false get their label and toggle graphic dimmed
                    // through CustomizeTextInvisible.
                    bool gray_out = !layer.RecVisible;
                    if (gray_out)
                        CustomizeTextInvisible(text);

                    var visible = layerItem.Find("Visible").GetComponent<Toggle>();
                    visible.isOn = layer.self_visible;
                    // Layer 0's toggle is interactive only on cloud layers; other rows need
                    // can_edit or cloud_layers.
                    visible.interactable = (is_first ? false : can_edit) || cloud_layers;
                    visible.onValueChanged.AddListener(value =>
                    {
                        ChangeLayerVisibility(is_first, layer, value, false);
                    });
                    // A toggle that can't be used loses its hint component.
                    if (!visible.interactable)
                        visible.GetComponent<HintInPopupDialog>().DestroyComponent();
                    if (gray_out)
                        CustomizeTextInvisible(visible.graphic);

                    var knob_go = layerItem.Find("Knob").GetComponent<GraphicWithClick>();
                    var knob_image = knob_go.GetComponentInChildren<Image>();
                    knob_go.onPointerEnter = () => knob_image.color = knob_go.color.CustomizeAlpha(1.0f);
                    knob_go.onPointerExit = () => knob_image.color = Color.white;
                    knob_go.onPointerDown = () => StartCoroutine(ShowMenu(layer));
                    var knob = knob_go.gameObject;
                    // The menu knob is hidden until the pointer enters the row.
                    knob.SetActive(false);

                    var notes_go = layerItem.Find("Notes").GetComponent<GraphicWithClick>();
                    // The notes icon is not used on cloud layers.
                    if (cloud_layers)
                    {
                        notes_go.gameObject.SetActive(false);
                    }
                    else
                    {
                        var layernotes_image = notes_go.GetComponentInChildren<Image>();
                        // The icon shows only on the row of the current notes layer. On hover it
                        // appears at full opacity for that row and at half opacity for the others.
                        layernotes_image.enabled = (layer.name == current_notes_layer_name);
                        notes_go.onPointerEnter = () =>
                        {
                            layernotes_image.enabled = true;
                            layernotes_image.color = (layer.name == current_notes_layer_name)
                                                        ? Color.white
                                                        : Color.white.CustomizeAlpha(0.5f);
                        };
                        notes_go.onPointerExit = () =>
                        {
                            layernotes_image.enabled = (layer.name == current_notes_layer_name);
                        };
                        // Makes this layer the target for new notes. If the layer is not visible,
                        // it is first shown along with its ancestor folders (recursive), and the
                        // page refresh is queued as a one-shot event.
                        notes_go.onPointerDown = () =>
                        {
                            /* note: the whole dialog box will be updated. */
                            current_notes_layer_name = layer.name;
                            if (!layer.RecVisible)
                                ChangeLayerVisibility(is_first, layer, true, recursive: true);
                            SceneLoader.OneShotEvent(SettingsDialog.RefreshPage<SettingsLayers>);
                        };
                    }

                    var group = layerItem.Find("Group").GetComponent<GraphicWithClick>();
                    var group_image = group.GetComponentInChildren<Image>();
                    group.onPointerEnter = () => group_image.color = group.color.CustomizeAlpha(1.0f);
                    group.onPointerExit = () => group_image.color = Color.white;
                    // Starts ApplyLayer with the controller most recently used on the popup.
                    group.onPointerDown = () => StartCoroutine(ApplyLayer(
                        PopupDialogCanvas.most_recent_ctrl, layerItem, layer));
                    var group_go = group.gameObject;
                    group_go.SetActive(false);

                    var inactive_color = Color.clear;
                    var active_color = new Color(1, 1, 1, 0.5f);
                    var wholeitem = layerItem.GetComponent<GraphicWithClick>();
                    wholeitem.onPointerEnter = () =>
                    {
                        wholeitem.color = active_color;
                        knob.SetActive(true);
                        // The group button shows on hover only when edits are allowed.
                        group_go.SetActive(can_edit);
                    };
                    wholeitem.onPointerExit = () =>
                    {
                        wholeitem.color = inactive_color;
                        knob.SetActive(false);
                        group_go.SetActive(false);
                    };
                    wholeitem.color = inactive_color;

                    return layerItem.gameObject;
                });
            }


            // Folder counterpart of AddLayerList, using folderItemHeight. Its visibility toggle
            // depends only on can_edit and changes only the folder itself.
            void AddFolderList(Model.LFolder folder, int reclevel)
            {
                float ytop1 = ybottom;
                ybottom += folderItemHeight;
                ll.AddItem(ytop1, ybottom, (parent, ytop, ybottom) =>
                {
                    var layerItem = Instantiate(folderItemPrefab, parent);
                    ShiftPosition(layerItem, reclevel, ybottom);

                    var text = layerItem.GetComponentInChildren<Text>();
                    text.text = folder.name;
                    bool gray_out = !folder.RecVisible;
                    if (gray_out)
                        CustomizeTextInvisible(text);

                    var visible = layerItem.Find("Visible").GetComponent<Toggle>();
                    visible.isOn = folder.self_visible;
                    visible.interactable = can_edit;
                    visible.onValueChanged.AddListener(value =>
                    {
                        ChangeLayerVisibility(false, folder, value, recursive: false);
                    });
                    if (!visible.interactable)
                        visible.GetComponent<HintInPopupDialog>().DestroyComponent();
                    if (gray_out)
                        CustomizeTextInvisible(visible.graphic);

                    var expand_knob = layerItem.Find("Expand").GetComponent<GraphicWithClick>();
                    var expand_text = expand_knob.GetComponentInChildren<Text>();
                    // An expanded folder shows its arrow rotated by -90 degrees.
                    if (folder.expanded)
                        expand_text.transform.localRotation = Quaternion.Euler(0, 0, -90);
                    expand_knob.onPointerEnter = () =>
                        expand_knob.color = expand_knob.color.CustomizeAlpha(1.0f);
                    expand_knob.onPointerExit = () =>
                        expand_knob.color = expand_knob.color.CustomizeAlpha(0.0f);
                    // Toggling expanded triggers a full rebuild of the list through
                    // ExpandKnobClick.
                    expand_knob.onPointerDown = () => StartCoroutine(ExpandKnobClick(folder));

                    var knob_go = layerItem.Find("Knob").GetComponent<GraphicWithClick>();
                    var knob_image = knob_go.GetComponentInChildren<Image>();
                    knob_go.onPointerEnter = () => knob_image.color = knob_go.color.CustomizeAlpha(1.0f);
                    knob_go.onPointerExit = () => knob_image.color = Color.white;
                    knob_go.onPointerDown = () => StartCoroutine(ShowFolderMenu(folder));
                    var knob = knob_go.gameObject;
                    knob.SetActive(false);

                    // Folder rows keep a dark translucent background even when not hovered, while
                    // layer rows start clear.
                    var inactive_color = new Color(0, 0, 0, 0.23f);
                    var active_color = new Color(0, 0, 0, 0.5f);
                    var wholeitem = layerItem.GetComponent<GraphicWithClick>();
                    wholeitem.onPointerEnter = () =>
                    {
                        wholeitem.color = active_color;
                        knob.SetActive(true);
                    };
                    wholeitem.onPointerExit = () =>
                    {
                        wholeitem.color = inactive_color;
                        knob.SetActive(false);
                    };
                    wholeitem.color = inactive_color;

                    return layerItem.gameObject;
                });
            }


            // Sorts a folder's children in place, with folders first and then names compared
            // case-insensitively in the current culture. It then emits rows depth first, recursing
            // into expanded folders with reclevel + 1. Example: layers "b" and "A" and folder "z"
            // come out as z, A, b.
            void AddList(Model.LFolder parent_folder, int reclevel)
            {
                var content = FolderContent(parent_folder);
                content.Sort((obj1, obj2) =>
                {
                    if ((obj1 is Model.LFolder) != (obj2 is Model.LFolder))
                        return obj1 is Model.LFolder ? -1 : 1;
                    return string.Compare(obj1.name, obj2.name, StringComparison.CurrentCultureIgnoreCase);
                });
                foreach (var layer_or_folder in content)

                    switch (layer_or_folder)
                    {
                        case Model.LFolder folder:
                            if (true)
                            {
                                /* The folder item */
                                AddFolderList(folder, reclevel);
                            }
                            if (folder.expanded)
                            {
                                /* Recursion to add the contents of this folder */
                                AddList(folder, reclevel + 1);
                            }
                            // The gap is added after collapsed folders too, so each folder block
                            // ends with the same spacing.
                            ybottom += folderEndItemHeight;
                            break;

                        case Model.Layer layer:
                            AddLayerList(layer, reclevel, false);
                            break;
                    }
            }

            // ybottom here is the slot bottom handed to the factory. Nested rows are inset on the
            // left and narrowed by the same amount: with a 400-wide content and a 60 inset, the
            // row spans 60 to 400 with width 340.
            void ShiftPosition(RectTransform tr, int reclevel, float ybottom)
            {
                /* Translate the item down to its final position; and shift it right if
                 * it is within a folder.
                 */
                tr.localPosition = new Vector3(0, -ybottom, 0);
                if (reclevel > 0)
                {
                    var shift = reclevel * folderLevelShiftRight;
                    tr.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, shift,
                        contentRtr.rect.width - shift);
                }
            }
        }


        /// <summary>
        /// Waits one frame before flipping expanded, then rebuilds through UpdatedLayerList, which
        /// also rechecks the notes layer.
        /// </summary>
        IEnumerator ExpandKnobClick(Model.LFolder folder)
        {
            yield return null;
            folder.expanded = !folder.expanded;
            UpdatedLayerList();
        }


        /// <summary>
        /// Serializable command payloads, each with its cmd preset, queued ahead of a T_Select
        /// apply object in ExecuteOperations lists; op carries "show" or "hide".
        /// </summary>
        [Serializable]
        public class KChangeLayer
        {
            public string cmd = "edit_change_layer";
            public string name;
            public string op;
        }

        [Serializable]
        public class KChangeLFolder
        {
            /// <summary>
            /// Folders are addressed by entity_id rather than by name.
            /// </summary>
            public string cmd = "edit_change_layer_folder";
            public int id;
            public string op;
        }

        [Serializable]
        public class KAddLayer
        {
            public string cmd = "edit_add_layer";
            /// <summary>
            /// 0 is sent when the new layer goes outside any folder.
            /// </summary>
            public int folder_id = 0;
        }

        [Serializable]
        public class KDeleteLayer
        {
            public string cmd = "edit_delete_layer";
            public string name;
            /// <summary>
            /// Sent as 1 or 0 instead of a bool.
            /// </summary>
            public int remove_geometry;
        }

        [Serializable]
        public class KRenameLayer
        {
            public string cmd = "edit_rename_layer";
            public string name;
            public string new_name;
        }

        [Serializable]
        public class KLayerTransferNotes
        {
            public string cmd = "edit_layer_transfer_notes";
            public string old_layer;
            public string new_layer;
        }


        /// <summary>
        /// Shows the row's Mask, skips one frame, then waits until the trigger is released or the
        /// controller is gone. If the controller is gone or operations can't run, it stops.
        /// Otherwise it cancels the follow tool, stops the popup trackers and starts T_ApplyLayer
        /// for this layer, whose reenable callback hides the mask again.
        /// </summary>
        IEnumerator ApplyLayer(BaroqueUI.Controller ctrl, Transform layerItem, Model.Layer layer)
        {
            /* Wait for the user to release the trigger */
            yield return null;
            var mask = layerItem.Find("Mask").gameObject;
            mask.SetActive(true);
            // Unity's object bool conversion makes a destroyed controller end the wait.
            while (ctrl && ctrl.triggerPressed)
                yield return null;

            if (!ctrl || ExecuteOp.ReportIfWeCannotExecuteOperations())
                yield break;

            ToolBase.CancelFollowTool();
            PopupDialogTool.StopAllTrackers();
            var tool = GetComponentInChildren<T_ApplyLayer>();
            tool.StartTool(layer);
            // Checks mask because the row may have been destroyed by a rebuild before the tool
            // finishes.
            tool.reenable = () => { if (mask) mask.SetActive(false); };
            ToolBase.StartUsingTool(tool, ctrl, wait_for_press_and_release: true);
        }


        /// <summary>
        /// Has two paths. On cloud layers it sets self_visible locally, optionally also on every
        /// ancestor folder, and pushes the change through NetworkConn with no connection check.
        /// Otherwise it needs an edit connection, ignores layer 0, and sends one show or hide op
        /// for the item, an op per ancestor when showing recursively, and the matching select-tool
        /// apply object.
        /// </summary>
        void ChangeLayerVisibility(bool layer0, Model.LayerOrFolder layer_or_folder, bool visibility, bool recursive)
        {
            if (SceneLoader.Get<Model>().cloud_layers)
            {
                layer_or_folder.self_visible = visibility;
                if (visibility && recursive)
                    for (var folder = layer_or_folder.folder; folder != null; folder = folder.folder)
                        folder.self_visible = true;
                SceneLoader.Get<NetworkConn>().ChangeVisibleLayers();
                return;
            }

            if (!SceneLoader.Get<NetworkConn>().IsConnectedForEdits())
                return;

            if (layer0)
                return;

            string op = visibility ? "show" : "hide";
            var ops = new List<object>();
            switch (layer_or_folder)
            {
                case Model.Layer layer:
                    ops.Add(new KChangeLayer { name = layer.name, op = op });
                    break;
                case Model.LFolder folder:
                    ops.Add(new KChangeLFolder { id = folder.entity_id, op = op });
                    break;
                // An item that is neither Layer nor LFolder sends nothing.
                default:
                    return;
            }
            if (visibility && recursive)
            {
                for (var folder = layer_or_folder.folder; folder != null; folder = folder.folder)
                    ops.Add(new KChangeLFolder { id = folder.entity_id, op = op });
            }
            var select_tool = ToolBase.FindTool<T_Select>();
            ops.Add(visibility ? select_tool.apply_show_layer : select_tool.apply_hide_layer);
            ExecuteOp.ExecuteOperations(ops);
        }


        /// <summary>
        /// A null folder gives folder_id 0; ShowFolderMenu passes a folder to create the tag inside
        /// it.
        /// </summary>
        void AddLayer(Model.LFolder in_folder = null)
        {
            var ops = new List<object> {
                new KAddLayer { folder_id = in_folder != null ? in_folder.entity_id : 0 },
                ToolBase.FindTool<T_Select>().apply_add_layer,
            };
            ExecuteOp.ExecuteOperations(ops);
        }


        /// <summary>
        /// Builds the layer's popup menu. Rename and delete are gated by is_editable, which is
        /// false for "Layer0" or when not connected for edits. Both note-transfer items need a
        /// connection, a current notes layer, and a row other than that layer. Each reason string
        /// explains the state. Since this body has no yield, it runs right away and returns
        /// ShowMenuCoroutine's enumerator.
        /// </summary>
        IEnumerator ShowMenu(Model.Layer layer)
        {
            bool is_connected = SceneLoader.Get<NetworkConn>().IsConnectedForEdits();
            bool is_editable = (layer.name != "Layer0") && is_connected;
            bool notes_enabled = false;
            // Placeholder shown in the transfer item labels while they are disabled.
            string current_layer = "—";
            string small_reason;
            string small_reason_sameas_full;
            if (!is_connected)
                small_reason = small_reason_sameas_full = "Cannot tag notes inside cloud models";
            else if (string.IsNullOrEmpty(current_notes_layer_name))
                small_reason = small_reason_sameas_full = "Invalid current tag";
            else if (layer.name == current_notes_layer_name)
                small_reason = small_reason_sameas_full =
                    ("First select the target tag by\nmoving the icon 'Draw notes with this tag'");
            else
            {
                notes_enabled = true;
                current_layer = current_notes_layer_name;
                small_reason = ("Notes with this tag are changed to\n"
                                + "get the currently selected tag");
                small_reason_sameas_full = ("Notes with the currently selected tag\n"
                                + "are changed to get this tag");
            }
            var menu_items = new List<PopupMenuItem>
            {
                new PopupMenuItem("rename...",
                    PopupMenuItem.ActionIf(is_editable, () => StartCoroutine(RenameLayer(layer))),
                    null),
                new PopupMenuItem("delete tag, move content to Untagged",
                    PopupMenuItem.ActionIf(is_editable, () => DeleteLayer(layer, false)),
                    null),
                new PopupMenuItem("delete tag, delete content",
                    PopupMenuItem.ActionIf(is_editable, () => DeleteLayer(layer, true)),
                    null),
                PopupMenuItem.separator,
                new PopupMenuItem($"move notes from '{layer.DisplayName}' to '{Model.Layer.Display(current_layer)}'",
                    PopupMenuItem.ActionIf(notes_enabled, () => TransferNotes(layer.name, current_layer)),
                    small_reason),
                new PopupMenuItem($"move notes from '{Model.Layer.Display(current_layer)}' to '{layer.DisplayName}'",
                    PopupMenuItem.ActionIf(notes_enabled, () => TransferNotes(current_layer, layer.name)),
                    small_reason_sameas_full),
            };
            return ShowMenuCoroutine(menu_items);
        }


        /// <summary>
        /// The first item has no action and only carries its explanation; the second adds a new tag
        /// inside this folder.
        /// </summary>
        IEnumerator ShowFolderMenu(Model.LFolder folder)
        {
            var menu_items = new List<PopupMenuItem>
            {
                new PopupMenuItem("cannot edit folders for now", null,
                    "Not implemented: making new folders or\nreorganizing tags inside folders"),
                new PopupMenuItem("add new tag inside folder",
                    () => AddLayer(folder), null),
            };
            return ShowMenuCoroutine(menu_items);
        }


        /// <summary>
        /// The flag chooses between moving the tag's content to Untagged (0) and deleting it (1).
        /// </summary>
        void DeleteLayer(Model.Layer layer, bool remove_geometry)
        {
            var ops = new List<object> {
                new KDeleteLayer { name = layer.name, remove_geometry = remove_geometry ? 1 : 0 },
                ToolBase.FindTool<T_Select>().apply_delete_layer,
            };
            ExecuteOp.ExecuteOperations(ops);
        }


        /// <summary>
        /// Opens the text keypad for the most recent controller, prefilled with the current name.
        /// Confirming sends the rename with the KeepSelected form of the apply object.
        /// </summary>
        IEnumerator RenameLayer(Model.Layer layer)
        {
            var ctrl = PopupDialogCanvas.most_recent_ctrl;
            return ShowTextKeypadCoroutine(ctrl, "Rename Tag", layer.name, (string new_name) =>
            {
                var ops = new List<object> {
                    new KRenameLayer { name = layer.name, new_name = new_name },
                    ToolBase.FindTool<T_Select>().apply_rename_layer.KeepSelected,
                };
                ExecuteOp.ExecuteOperations(ops);
            });
        }


        /// <summary>
        /// Moves notes from old_layer to new_layer, both given by internal name.
        /// </summary>
        void TransferNotes(string old_layer, string new_layer)
        {
            var ops = new List<object> {
                new KLayerTransferNotes { old_layer=old_layer, new_layer=new_layer },
                ToolBase.FindTool<T_Select>().apply_layer_transfer_notes,
            };
            ExecuteOp.ExecuteOperations(ops);
        }


        /// <summary>
        /// Static, so every page instance and UpdatedLayerList share the current notes layer; it is
        /// compared with layer.name across this page.
        /// </summary>
        public static string current_notes_layer_name;

        /// <summary>
        /// Keeps current_notes_layer_name only if a layer with that name still exists and is
        /// RecVisible. When the name is cleared to null, it falls back to the first layer. Example:
        /// if the chosen layer was deleted, the name becomes null and then layers[0].name. The page
        /// is refreshed afterwards.
        /// </summary>
        public static void UpdatedLayerList()
        {
            var layers = SceneLoader.Get<Model>().all_layers;
            if (!string.IsNullOrEmpty(current_notes_layer_name))
            {
                /* Check because it may have been deleted */
                bool found = false;
                for (int i = 0; i < layers.Length; i++)
                {
                    if (layers[i].name == current_notes_layer_name)
                    {
                        found = layers[i].RecVisible;
                        break;
                    }
                }
                if (!found)
                    current_notes_layer_name = null;
            }
            if (current_notes_layer_name == null && layers.Length > 0)
                current_notes_layer_name = layers[0].name;

            SettingsDialog.RefreshPage<SettingsLayers>();
        }

        /// <summary>
        /// Yields every folder that contains any layer, each exactly once, with ancestors before
        /// descendants. For each layer it climbs through ancestors not yet seen and stacks them,
        /// then pops them so the outermost comes first; climbing stops at a seen folder because its
        /// ancestors were already yielded. Example: a layer in C inside B inside A yields A, B, C.
        /// </summary>
        public static IEnumerable<Model.LFolder> EnumLayerFolders()
        {
            Model.Layer[] all_layers = SceneLoader.Get<Model>().all_layers;
            if (all_layers == null)
                yield break;

            var seen = new HashSet<Model.LFolder>();
            var stack = new Stack<Model.LFolder>();
            foreach (Model.Layer layer in all_layers)
            {
                Model.LFolder parent_folder = layer.folder;
                while (parent_folder != null && seen.Add(parent_folder))
                {
                    stack.Push(parent_folder);
                    parent_folder = parent_folder.folder;
                }
                while (stack.Count > 0)
                    yield return stack.Pop();
            }
        }

        /// <summary>
        /// Same walk as EnumLayerFolders, but the layer is pushed first, so it is yielded after its
        /// newly seen ancestors. Each layer, including layer 0, appears once, as does each folder.
        /// </summary>
        public static IEnumerable<Model.LayerOrFolder> EnumLayersAndFolders()
        {
            Model.Layer[] all_layers = SceneLoader.Get<Model>().all_layers;
            if (all_layers == null)
                yield break;

            var seen = new HashSet<Model.LFolder>();
            var stack = new Stack<Model.LayerOrFolder>();
            foreach (Model.Layer layer in all_layers)
            {
                stack.Push(layer);
                Model.LFolder parent_folder = layer.folder;
                while (parent_folder != null && seen.Add(parent_folder))
                {
                    stack.Push(parent_folder);
                    parent_folder = parent_folder.folder;
                }
                while (stack.Count > 0)
                    yield return stack.Pop();
            }
        }

        /// <summary>
        /// Dims a label or toggle graphic for items that are not visible by passing its color
        /// through CustomizeAlpha(0.57f).
        /// </summary>
        void CustomizeTextInvisible(Graphic graphic)
        {
            Color CustomizeInvisibleLayer(Color c) => c.CustomizeAlpha(0.57f);
            graphic.color = CustomizeInvisibleLayer(graphic.color);
        }
    }
}

/*
 * Builds the scenes settings page as a scrolling list: a warehouse row on top, one row per scene
 * from the model, and an add-scenes button at the bottom. Each row is added to a
 * MaskVerticalLazyList as a builder delegate that creates the row's objects when the list calls
 * it. Clicking a scene row changes scene, by a network operation when connected for edits and
 * otherwise by a local teleport. A knob on the row opens a rename/delete menu that sends edit
 * operations. The page also binds a rotate-world toggle to an option cached in a static field and
 * stored in the registry.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace VRSketch4.Dialog
{
    public class SettingsScenes : PageDlg
    {
        public RectTransform contentRtr;
        public ButtonWithTransition sceneItemPrefab;
        public Transform warehouseItemsPrefab;
        public Button addScenesPrefab;
        public float marginTop, sceneItemHeight, warehouseItemHeight, addScenesY;

        /// <summary>
        /// Null until first read. After that it caches the registry value, so later reads skip the
        /// registry. SetOptionRotateWorld updates the cache and the registry together.
        /// </summary>
        static bool? opt_rotate_world;
        public static bool GetOptionRotateWorld()
        {
            // A missing registry entry defaults to "1", so rotating the world is on unless it has
            // been turned off.
            if (opt_rotate_world == null)
                opt_rotate_world = MessageBox.ReadRegistry("unity_scene_rotate_world", "1") == "1";
            return opt_rotate_world.Value;
        }
        static void SetOptionRotateWorld(bool value)
        {
            opt_rotate_world = value;
            MessageBox.WriteRegistry("unity_scene_rotate_world", value ? "1" : "0");
        }

        public override void PreparePanel()
        {
            // Clears earlier rows and their objects first, so calling PreparePanel again rebuilds
            // the list instead of appending to it.
            var ll = contentRtr.GetComponentInParent<MaskVerticalLazyList>();
            ll.ClearItemsList();
            PopulationDlg.DestroyContent(contentRtr);

            var scenes = SceneLoader.Get<Model>().all_scenes;
            // A null scene list counts as zero scenes, leaving only the warehouse row and the add
            // button.
            int num_scenes = scenes == null ? 0 : scenes.Count;
            float ytop = marginTop;

            // Rows are stacked by carrying ybottom forward as the next ytop. With marginTop 10,
            // warehouseItemHeight 50 and sceneItemHeight 40, the warehouse row spans 10–60, scene
            // 0 spans 60–100, scene 1 spans 100–140, and the add button starts at 140.
            float ybottom = ytop + warehouseItemHeight;
            ll.AddItem(ytop, ybottom, new MaskVerticalLazyList.Builder(
                (RectTransform parent, float ytop1, float ybottom1) =>
                {
                    var go = Instantiate<Transform>(warehouseItemsPrefab, parent);
                    // Each row is placed at the negative of the bottom y the list passes in.
                    go.transform.localPosition = new Vector3(0f, -ybottom1, 0f);
                    var btn_world = go.GetComponentInChildren<ButtonWithTransition>();
                    btn_world.onClick.AddListener(() =>
                    {
                        // Resets every layer and folder whose visibility differs from its default,
                        // then tells the teleport whether any of them changed.
                        bool changed_layers = false;
                        foreach (var layer in SettingsLayers.EnumLayersAndFolders())
                        {
                            if (layer.self_visible != layer.default_visible)
                            {
                                layer.self_visible = layer.default_visible;
                                changed_layers = true;
                            }
                        }
                        var tpos = new Model.TeleportingBackToWarehouse { change_visible_layers = changed_layers };
                        tpos.Start();
                        PopupDialogCanvas.Deselect();
                    });
                    return go.gameObject;
                }));

            for (int index = 0; index < num_scenes; index++)
            {
                var scene = scenes[index];
                // Copy of the loop counter. The click and menu lambdas run later, and capturing
                // index itself would give all of them its final value.
                int scene_index = index;

                ytop = ybottom;
                ybottom += sceneItemHeight;
                // AddItem assigns this before any click can happen. The click lambda reads
                // maskitem only when it runs, so it gets this row's id and not -1.
                int maskitem = -1;
                maskitem = ll.AddItem(ytop, ybottom, new MaskVerticalLazyList.Builder(
                    (RectTransform parent, float ytop1, float ybottom1) =>
                    {
                        var go = Instantiate<ButtonWithTransition>(sceneItemPrefab, parent);
                        go.transform.localPosition = new Vector3(0f, -ybottom1, 0f);
                        go.GetComponentInChildren<Text>().text = scene.name;
                        go.onClick.AddListener(() =>
                        {
                            ll.ScrollToBringItemIntoView(maskitem);
                            // When connected for edits, the scene change goes out as a
                            // KChangeToScene operation by index. Otherwise the model teleports
                            // locally to the scene's location with its hidden layers.
                            if (SceneLoader.Get<NetworkConn>().IsConnectedForEdits())
                            {
                                var operations = new List<object>
                                {
                                    new KChangeToScene { index = scene_index },
                                };
                                SceneLoader.Get<NetworkConn>().ExecuteOperations(operations);
                            }
                            else
                            {
                                SceneLoader.Get<Model>().TeleportCommand(scene.v_location, scene.hidden_layers);
                            }
                        });
                        // The Knob child stays hidden until the row is highlighted or pressed.
                        // Hovering sets its image to the knob colour at full alpha, leaving resets
                        // it to white, and pressing it opens the rename/delete menu for this
                        // scene.
                        var knob = go.transform.Find("Knob").GetComponent<GraphicWithClick>();
                        var knob_image = knob.GetComponentInChildren<Image>();
                        knob.onPointerEnter = () => knob_image.color = knob.color.CustomizeAlpha(1.0f);
                        knob.onPointerExit = () => knob_image.color = Color.white;
                        knob.onPointerDown = () => StartCoroutine(ShowMenu(scene_index, scene.name));
                        var knob_go = knob.gameObject;
                        knob_go.SetActive(false);
                        go.onStateTransition = (ButtonWithTransition.TransitionState state) =>
                        {
                            knob_go.SetActive(state == ButtonWithTransition.TransitionState.Highlighted ||
                                              state == ButtonWithTransition.TransitionState.Pressed);
                        };
                        return go.gameObject;
                    }));
            }

            ytop = ybottom;
            ybottom += addScenesY;
            ll.AddItem(ytop, ybottom, new MaskVerticalLazyList.Builder(
                (RectTransform parent, float ytop1, float ybottom1) =>
                {
                    var go = Instantiate<Button>(addScenesPrefab, parent);
                    // Unlike the other rows, this button is centred horizontally. It is
                    // interactable only when connected for edits, checked at the moment the row is
                    // built.
                    go.transform.localPosition = new Vector3(contentRtr.rect.width * 0.5f, -ybottom1, 0f);
                    go.onClick.AddListener(AddScenes);
                    go.interactable = SceneLoader.Get<NetworkConn>().IsConnectedForEdits();
                    return go.gameObject;
                }));

            var rotate_world = transform.Find("RotateWorld").GetComponent<Toggle>();
            // The toggle shows the cached option and writes each change back through
            // SetOptionRotateWorld.
            rotate_world.isOn = GetOptionRotateWorld();
            rotate_world.onValueChanged.AddListener(SetOptionRotateWorld);

            // While the scene-picking tool is in use, the list scrolls to normalized position
            // zero, which is its bottom, where the add button sits.
            if (ToolBase.GetCurrentlyUsedTool() is T_PickNewScenes)
                GetComponentInChildren<ScrollRect>().normalizedPosition = Vector2.zero;
        }

        /// <summary>
        /// Operation payload: cmd names the command, and index is the scene's position in the
        /// model's scene list.
        /// </summary>
        [System.Serializable] public class KChangeToScene
        {
            public string cmd = "change_to_scene";
            public int index;
        }

        public static void UpdatedSceneList()
        {
            // Rebuilds this page after the scene list has changed.
            SettingsDialog.RefreshPage<SettingsScenes>();
        }

        void AddScenes()
        {
            // Starts the scene-picking tool on the controller that most recently used the popup.
            // Nothing happens if there is no such controller or if
            // ReportIfWeCannotExecuteOperations returns true.
            var ctrl = PopupDialogCanvas.most_recent_ctrl;
            if (ctrl == null || ExecuteOp.ReportIfWeCannotExecuteOperations())
                return;

            var tool = GetComponent<T_PickNewScenes>();
            tool.more = false;
            PopupDialogCanvas.Deselect();
            ToolBase.StartUsingTool(tool, ctrl);
        }

        IEnumerator ShowMenu(int scene_index, string old_name)
        {
            // Read once when the menu opens. Both entries pass it, together with their action, to
            // PopupMenuItem.ActionIf.
            var can_rename_delete = SceneLoader.Get<NetworkConn>().IsConnectedForEdits();
            var list = new List<PopupMenuItem>
            {
                new PopupMenuItem("rename...", PopupMenuItem.ActionIf(can_rename_delete,
                                  () => StartCoroutine(RenameScene(scene_index, old_name)))),
                new PopupMenuItem("delete (no undo!)", PopupMenuItem.ActionIf(can_rename_delete,
                                  () => DeleteScene(scene_index, old_name))),
            };
            return ShowMenuCoroutine(list);
        }

        [System.Serializable] public class KDeleteScene
        {
            public string cmd = "edit_delete_scene";
            public int index;
            public string old_name;
        }

        void DeleteScene(int scene_index, string old_name)
        {
            // Sends the delete and the T_Select tool's apply_delete_scene.KeepSelected entry in a
            // single ExecuteOperations call.
            var operations = new List<object>
            {
                new KDeleteScene { index = scene_index, old_name = old_name },
                ToolBase.FindTool<T_Select>().apply_delete_scene.KeepSelected,
            };
            ExecuteOp.ExecuteOperations(operations);
        }

        [System.Serializable] public class KRenameScene
        {
            public string cmd = "edit_rename_scene";
            public int index;
            public string old_name, new_name;
        }

        IEnumerator RenameScene(int scene_index, string old_name)
        {
            // Opens the text keypad prefilled with the current name. The entered name is sent as
            // KRenameScene together with T_Select's apply_rename_scene.KeepSelected.
            return ShowTextKeypadCoroutine(PopupDialogCanvas.most_recent_ctrl, "Rename Scene",
                    old_name, (string new_name) =>
                    {
                        var operations = new List<object>
                        {
                            new KRenameScene { index = scene_index, old_name = old_name, new_name = new_name },
                            ToolBase.FindTool<T_Select>().apply_rename_scene.KeepSelected,
                        };
                        ExecuteOp.ExecuteOperations(operations);
                    });
        }

        public void ResetOrientation()
        {
            // Starts a turn-in-place teleport about this panel's world position.
            var tpos = new Model.TeleportingTurnInPlace(transform.position);
            tpos.Start();
        }
    }
}

// Stand-in for the dialog prefabs (Unity assets that are not part of the sources): builds in code, inactive, each
// popup dialog the first commit opens with PopupDialogsContainer.OpenDialog<T> or PopupMenu.ShowPopup, with just
// the controls its code looks up or binds, under the names it uses, and the button/slider events its prefab wired
// (persistent calls, which Instantiate copies to the opened dialog).
// The start (Player) calls Build() when it creates the scene.
using System.Linq;
using UnityEditor.Events;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VRSketch4.Dialog
{
    /// <summary>
    /// Builds every popup dialog as an inactive GameObject tree in code. Each builder makes a root
    /// with its dialog component, fills that component's fields with the controls it creates, and
    /// records button, slider and field events as persistent calls. The helpers at the end place
    /// each control by its size and its centre offset, in canvas units, in the parent's local
    /// space.
    /// </summary>
    public static class PopupDialogPrefabs
    {
        /// <summary>
        /// Scale from canvas units to the world: a 600×400 message box panel comes out 0.3 m by 0.2
        /// m, and a 46-unit key is 23 mm wide.
        /// </summary>
        const float CANVAS_SCALE = 0.0005f;     /* 1 canvas unit = 0.5 mm */

        /* the EventSystem with PopupVRInputModule, and the PopupDialogsContainer holding every dialog prefab
         * (the popup menu prefab goes to ToolSelectionUI.popupMenuPrefab) */
        public static PopupDialogsContainer Build(Transform parent)
        {
            var es = new GameObject("EventSystem");
            es.transform.SetParent(parent, false);
            es.AddComponent<EventSystem>();
            es.AddComponent<PopupVRInputModule>();

            var go = new GameObject("PopupDialogsContainer");
            go.transform.SetParent(parent, false);
            var container = go.AddComponent<PopupDialogsContainer>();
            // The holder is deactivated before anything is built under it, so nothing below it is
            // ever active in the hierarchy. Its components get no Awake, OnEnable or Start, and no
            // PopupDialogCanvas of a template enters the list that AllActive walks.
            var prefabs = new GameObject("Prefabs");
            prefabs.SetActive(false);
            prefabs.transform.SetParent(go.transform, false);
            Transform p = prefabs.transform;
            // bullePrefab gets the Image-with-Text from Bulle, which also lies under the inactive
            // holder.
            container.bullePrefab = Bulle(p);
            // Ten templates, each with a different dialog component on its root; the container
            // receives them as an array in this order.
            container.dialogPrefabs = new GameObject[]
            {
                SettingsDialogPrefab(p), MessageBoxPrefab(p), TextKeypadPrefab(p), DistanceKeypadPrefab(p),
                ColorDialogPrefab(p), FileOpenDialogPrefab(p), MaterialsDialogPrefab(p), AudioDlgPlayerPrefab(p),
                TextNoteEditPrefab(p), EntityInfoDlgPrefab(p),
            };
            return container;
        }

        /// <summary>
        /// Unlike the others, the popup menu is built under the caller's parent and not under the
        /// container's holder. Dialog still gives its root a PopupDialog, a PopupDialogTool and a
        /// canvas with a collider. Its item and separator templates sit in an inactive Templates
        /// child, so they are never drawn or hit inside the menu.
        /// </summary>
        public static PopupMenu PopupMenuPrefab(Transform parent)
        {
            var menu = Dialog<PopupMenu>("PopupMenu", parent, 360, 40, out var canvas);
            var templates = Templates(menu.transform);
            // An item is a full-width 360×40 button with an empty label. Its 32×32 Icon at x=-160,
            // near the left end, starts hidden.
            var item = Btn<Button>(templates, "Item", "", 0, 0, 360, 40);
            Add<Image>("Icon", item.transform, 32, 32, -160, 0).gameObject.SetActive(false);
            menu.itemPrefab = item;
            // The separator is a 340×2 line, 10 units narrower than an item on each side.
            menu.separatorPrefab = Add<Image>("Separator", templates, 340, 2).rectTransform;
            return menu;
        }

        /* ---------- the dialogs ---------- */

        static GameObject SettingsDialogPrefab(Transform parent)
        {
            var dlg = Dialog<SettingsDialog>("SettingsDialog", parent, 900, 700, out var canvas);
            dlg.buttonsX = 90;
            dlg.buttonsYFirst = 280;
            dlg.buttonsYStep = -50;
            // The two page-button variants, active and inactive, are 170×44 each. They live in a
            // deactivated PageButtons rect on the root, outside the canvas, so they themselves are
            // never drawn or hit.
            var templates = Rect("PageButtons", dlg.transform, 0, 0);
            templates.gameObject.SetActive(false);
            dlg.settingsBtnActive = Btn<ButtonWithTransition>(templates, "PageButtonActive", "", 0, 0, 170, 44).transform;
            dlg.settingsBtnInactive = Btn<ButtonWithTransition>(templates, "PageButtonInactive", "", 0, 0, 170, 44).transform;
            dlg.titleText = Label(canvas, "Title", "", 600, 50, 90, 320);
            // Pages is a 700×600 area shifted 100 right and 30 down in the 900×700 panel, which
            // leaves a 200-unit strip free on the left. allPages keeps the pages in this order.
            Transform pages = Rect("Pages", canvas, 700, 600, 100, -30);
            dlg.allPages = new PageDlg[]
            {
                RenderingPage(pages), OptionsPage(pages), LayersPage(pages), ScenesPage(pages),
                ComponentsPage(pages), WarehousePage(pages), MicrophonePage(pages),
            };
            return dlg.gameObject;
        }

        static T Page<T>(Transform pages, string name) where T : PageDlg
        {
            // Each page is a 700×600 rect centred in Pages. Its pageName is the same string as its
            // GameObject name, for example "Display", "Tags" or "3D Warehouse".
            var page = Rect(name, pages, 700, 600).gameObject.AddComponent<T>();
            page.pageName = name;
            return page;
        }

        static PageDlg RenderingPage(Transform pages)
        {
            var pg = Page<SettingsRendering>(pages, "Display");
            Transform t = pg.transform;
            // Layout of the rendering page: two columns at x=-170 and x=170, and a row every 45
            // units from y=280 down. Writing "y -= 45" inside a call moves to the next row before
            // that control is placed; the control after it on the same row reuses y. Traced: the
            // edge toggles are at 280, EdgeWidth and HideEdges at 235, HideRest at 190,
            // GroupsFrame at 145, Follows at 100, UseTimeDate at 55, PickSun at 10, Fog at -35,
            // Skybox at -80 and Passthrough at -125.
            float y = 280;
            pg.edgeStyleStandaloneToggle = Tgl(t, "EdgeStyleStandalone", "edges drawn alone", -170, y);
            pg.edgeStyleOnFaceToggle = Tgl(t, "EdgeStyleOnFace", "edges drawn on faces", 170, y);
            pg.edgeWidthSlider = Sld(t, "EdgeWidth", 0, 10, true, -170, y -= 45);
            pg.edgeWidthSlider.gameObject.AddComponent<HintInPopupDialog>();
            // The 40×40 EdgeWidthBulle spans x 0 to 40, just right of the EdgeWidth slider, which
            // spans -320 to -20.
            pg.edgeWidthBulle = Rect("EdgeWidthBulle", t, 40, 40, 20, y);
            pg.hideEdgesToggle = Tgl(t, "HideEdges", "hide edges", 170, y);
            pg.hideRestToggle = Tgl(t, "HideRest", "hide rest of model", -170, y -= 45);
            pg.alphaRestSlider = Sld(t, "AlphaRest", 0, 100, true, 170, y);
            pg.groupsFrameToggle = Tgl(t, "GroupsFrame", "frames around groups", -170, y -= 45);
            pg.textLabelsToggle = Tgl(t, "TextLabels", "text labels", 170, y);
            pg.followsToggle = Tgl(t, "Follows", "shadows follow SketchUp", -170, y -= 45);
            pg.turnsWithModelToggle = Tgl(t, "TurnsWithModel", "sun turns with model", 170, y);
            pg.useTimeDateToggle = Tgl(t, "UseTimeDate", "time of day", -170, y -= 45);
            // The time and date sliders share one 300×80 holder that carries HintInPopupDialog.
            // The holder is centred 20 below the UseTimeDate row, at y=35, and the sliders sit 20
            // above and below its centre, at 55 and 15 on the page. The time slider takes whole
            // values 0–86399, the date slider 0–364.
            var hint = Rect("ShadowTime", t, 300, 80, 170, y - 20).gameObject.AddComponent<HintInPopupDialog>();
            pg.shadowTimeSlider = Sld(hint.transform, "ShadowTimeSlider", 0, 86399, true, 0, 20);
            pg.shadowDateSlider = Sld(hint.transform, "ShadowDateSlider", 0, 364, true, 0, -20);
            pg.buttonPickSun = Btn<Button>(t, "PickSun", "pick sun direction", -170, y -= 45);
            // AddPersistentListener, from UnityEditor.Events, stores a serialized call that
            // Instantiate copies. Its target is a component inside this same tree, so in the
            // opened copy the call goes to the copy's component and not to this template's.
            UnityEventTools.AddPersistentListener(pg.buttonPickSun.onClick, pg.PickSunDirection);
            pg.fogSilder = Sld(t, "Fog", 0, 100, true, -170, y -= 45);
            pg.fogBrightnessSlider = Sld(t, "FogBrightness", 0, 1, false, 170, y);
            // NoFog takes the same spot as the FogBrightness slider, (170, -35).
            pg.noFogText = Label(t, "NoFog", "no fog", 300, 30, 170, y);
            var sky = Btn<Button>(t, "Skybox", "sky image...", -170, y -= 45);
            UnityEventTools.AddPersistentListener(sky.onClick, pg.SkyboxImageButton);
            pg.skyboxOrientationButton = Btn<Button>(t, "SkyOrientation", "sky orientation", 170, y);
            UnityEventTools.AddPersistentListener(pg.skyboxOrientationButton.onClick, pg.ChangeSkyOrientation);
            pg.passthroughDropdown = Drop(t, "Passthrough", -170, y -= 45, "no passthrough");
            pg.buttonCustomWarehouse = Btn<Button>(t, "CustomWarehouse", "set custom warehouse", 170, y);
            pg.buttonCustomWarehouse.gameObject.AddComponent<HintInPopupDialog>();
            pg.settingSliders = new SliderWithText[4];
            string[] names = { "Quality", "Shadows", "AmbientLight", "AmbientOcclusion" };
            // This extra 45-unit step, plus the one the first slider takes, puts the setting
            // sliders two rows below Passthrough. Quality is at (-170,-215), Shadows at
            // (170,-215), AmbientLight at (-170,-260) and AmbientOcclusion at (170,-260).
            y -= 45;
            // Even indices go to the left column and step to a new row; odd indices share that row
            // on the right. Each SliderWithText is 60 high on a 45-unit pitch.
            for (int i = 0; i < 4; i++)
                pg.settingSliders[i] = SliderText(t, names[i], 0, 100, i % 2 == 0 ? -170 : 170, i % 2 == 0 ? (y -= 45) : y);
            pg.fpsText = Label(t, "FPS", "", 200, 30, 250, -280);
            // The two picking tools sit on empty 0×0 children of the page, so every copy of the
            // dialog carries its own instances.
            Tool<T_PickSunDirection>(t, "PickSunDirection");
            Tool<T_PickSkyOrientation>(t, "PickSkyOrientation");
            return pg;
        }

        static PageDlg OptionsPage(Transform pages)
        {
            var pg = Page<SettingsOptions>(pages, "Options");
            Transform t = pg.transform;
            // Options page: rows at y=250, 200, 150, 100, 50 and 0, columns at ±170. The
            // toolbox-size slider takes whole values 10–40 and spans x -250 to 50; its value label
            // spans 100 to 200, to its right.
            pg.toolboxSizeSlider = Sld(t, "ToolboxSize", 10, 40, true, -100, 250);
            pg.toolboxSizeText = Label(t, "ToolboxSizeText", "", 100, 40, 150, 250);
            pg.toolboxFixedToggle = Tgl(t, "ToolboxFixed", "fixed toolbox", -170, 200);
            pg.toolboxScaleOrRotateToggle = Tgl(t, "ScaleOrRotate", "restrict to scale or rotate", 170, 200);
            pg.toolboxShowAllTools = Tgl(t, "ShowAllTools", "show all tools", -170, 150);
            pg.toolboxContinuousMovement = Tgl(t, "ContinuousMovement", "continuous movement", 170, 150);
            pg.toolboxWalkThroughWalls = Tgl(t, "WalkThroughWalls", "walk through walls", -170, 100);
            // Six options, read back as indices 0 to 5 in the order written here.
            pg.toolboxTurnAngle = Drop(t, "TurnAngle", 170, 100, "90°", "45°", "30°", "15°", "smooth", "no turn");
            // A SliderWithText with range 0–30; its value label sits at x=150 on the same row.
            pg.snapSlider = SliderText(t, "SnapScale", 0, 30, -100, 50);
            pg.snapSlider.slider.wholeNumbers = true;
            pg.snapSliderText = Label(t, "SnapScaleText", "", 100, 40, 150, 50);
            pg.roundAlongAxesToggle = Tgl(t, "RoundAlongAxes", "round distances along axes", -170, 0);
            return pg;
        }

        static PageDlg LayersPage(Transform pages)
        {
            var pg = Page<SettingsLayers>(pages, "Tags");
            Transform t = pg.transform;
            pg.contentRtr = ScrollList(t, "List", 660, 500, 0, -20);
            pg.helpText = Label(t, "Help", "", 660, 40, 0, 270);
            // Plain values that SettingsLayers reads. layerItemHeight (50) matches the height of
            // the LayerItem row built below.
            pg.marginTop = 10; pg.marginBottom = 10; pg.layerItemHeight = 50; pg.minScroll = 100;
            pg.addLayerY = 10; pg.folderLevelShiftRight = 30; pg.folderItemHeight = 50; pg.folderEndItemHeight = 10;
            var templates = Templates(t);
            // A tag row is 640 wide, 20 less than the list. It has a name label, a visibility
            // toggle at its left end (x=-290), the icon buttons at its right end, and a hidden
            // full-size Mask.
            var item = Add<GraphicWithClick>("LayerItem", templates, 640, 50);
            Label(item.transform, "Text", "", 400, 50, 0, 0);
            Tgl(item.transform, "Visible", "", -290, 0).gameObject.AddComponent<HintInPopupDialog>();
            // Knob goes to x=290, Notes to 240 and Group to 190. Each is a 40×40 GraphicWithClick
            // holding an Image child named "Image".
            foreach (var name in new[] { "Knob", "Notes", "Group" })
                Add<Image>("Image", Add<GraphicWithClick>(name, item.transform, 40, 40, name == "Knob" ? 290 : name == "Notes" ? 240 : 190, 0).transform, 40, 40);
            Add<Image>("Mask", item.transform, 640, 50).gameObject.SetActive(false);
            // FromLeft re-pivots the row to its left edge. The cast holds because Rect gives every
            // object it builds a RectTransform.
            pg.layerItemPrefab = (RectTransform)FromLeft(item).transform;
            var folder = Add<GraphicWithClick>("FolderItem", templates, 640, 50);
            Label(folder.transform, "Text", "", 400, 50, 0, 0);
            Tgl(folder.transform, "Visible", "", -290, 0).gameObject.AddComponent<HintInPopupDialog>();
            // A folder row has the same label and toggle as a tag row, an expand arrow at x=-240
            // and only the Knob icon on the right.
            Label(Add<GraphicWithClick>("Expand", folder.transform, 40, 40, -240, 0).transform, "Text", "▸", 40, 40);
            Add<Image>("Image", Add<GraphicWithClick>("Knob", folder.transform, 40, 40, 290, 0).transform, 40, 40);
            pg.folderItemPrefab = (RectTransform)FromLeft(folder).transform;
            pg.addLayerPrefab = Btn<Button>(templates, "AddLayer", "add tag", 0, 0);
            Tool<T_ApplyLayer>(t, "ApplyLayer");
            return pg;
        }

        static PageDlg ScenesPage(Transform pages)
        {
            var pg = Page<SettingsScenes>(pages, "Scenes");
            Transform t = pg.transform;
            pg.contentRtr = ScrollList(t, "List", 660, 480, 0, -30);
            pg.marginTop = 10; pg.sceneItemHeight = 50; pg.warehouseItemHeight = 60; pg.addScenesY = 10;
            // This toggle is kept in no field of the page.
            Tgl(t, "RotateWorld", "rotate the world to face the scene", -170, 270);
            var templates = Templates(t);
            // A scene row is a 640×50 ButtonWithTransition with a knob icon at its right end,
            // x=290.
            var scene = Btn<ButtonWithTransition>(templates, "SceneItem", "", 0, 0, 640, 50);
            Add<Image>("Image", Add<GraphicWithClick>("Knob", scene.transform, 40, 40, 290, 0).transform, 40, 40);
            pg.sceneItemPrefab = FromLeft(scene);
            // The warehouse row is a 640×60 rect holding one button of the same size;
            // warehouseItemHeight (60) matches it.
            var wh = Rect("WarehouseItems", templates, 640, 60);
            Btn<ButtonWithTransition>(wh, "Warehouse", "back to the warehouse", 0, 0, 640, 60);
            pg.warehouseItemsPrefab = FromLeft(wh);
            pg.addScenesPrefab = Btn<Button>(templates, "AddScenes", "add scenes...", 0, 0);
            // T_PickNewScenes goes on the page object itself, unlike the tools that Tool puts on
            // child rects.
            pg.gameObject.AddComponent<T_PickNewScenes>();
            return pg;
        }

        static PageDlg ComponentsPage(Transform pages)
        {
            var pg = Page<SettingsComponents>(pages, "Components");
            Transform t = pg.transform;
            pg.contentRtr = ScrollList(t, "List", 660, 560, 0, 0);
            // componentItemHeight is 110, while the ComponentItem built below is 100 high.
            pg.marginTop = 10; pg.marginBottom = 10; pg.componentItemHeight = 110; pg.minScroll = 100;
            var item = Add<GraphicWithClick>("ComponentItem", Templates(t), 640, 100);
            Label(item.transform, "Text", "", 400, 40, 60, 0);
            // The 100×100 thumbnail carries an Outline effect and sits at the left end (x=-270).
            // The label is centred 60 right of the row's centre.
            Add<RawImage>("RawImage", item.transform, 100, 100, -270, 0).gameObject.AddComponent<Outline>();
            Add<Image>("Image", Add<GraphicWithClick>("Knob", item.transform, 40, 40, 290, 0).transform, 40, 40);
            Add<Image>("Mask", item.transform, 640, 100).gameObject.SetActive(false);
            pg.componentItemPrefab = FromLeft(item).transform;
            Tool<T_PlaceComponent>(t, "PlaceComponent");
            return pg;
        }

        static PageDlg WarehousePage(Transform pages)
        {
            var pg = Page<SettingsWarehouse>(pages, "3D Warehouse");
            Transform t = pg.transform;
            var search = Rect("Search", t, 660, 50, 0, 270);
            // Because SearchClick is added before the input field, it comes earlier in hierarchy
            // order. FindTarget keeps the last control whose rect contains the point, so points
            // over the 600-wide field go to the field. Only the 30-unit margins on each side can
            // fall to SearchClick.
            Add<GraphicWithClick>("SearchClick", search, 660, 50);
            pg.searchInputField = Input<InputFieldWithClick>(search, "SearchInput", 0, 0, 600);
            UnityEventTools.AddPersistentListener(pg.searchInputField.onValueChanged, pg.SearchFieldValueChanged);
            pg.contentRtr = ScrollList(t, "Results", 660, 500, 0, -30);
            // contentRtr.parent is the list's Viewport, because ScrollList puts Content under it.
            // The click component therefore covers the whole visible list, not just the scrolled
            // content.
            pg.contentRtr.parent.gameObject.AddComponent<GraphicWithClick>();
            pg.keyboardBox = Rect("KeyboardBox", t, 660, 300, 0, -100);
            // 37 keys at ten per row, in rows at y=100, 50, 0 and -50 of the 660×300 box. The
            // back, clear and Enter row follows at y=-100.
            Keys(pg.keyboardBox, "abcdefghijklmnopqrstuvwxyz0123456789 ", true);
            /* its keyboard types into the search field; KeyboardManager starts when the box is first shown (on the
             * dialog's canvas it would start while the page is hidden, and miss the Enter key's label) */
            pg.keyboardBox.gameObject.AddComponent<PopupDialogCanvas>().initialSelection = pg.searchInputField;
            pg.keyboardBox.gameObject.AddComponent<KeyboardManager>();
            pg.suggestionsRect = Rect("Suggestions", t, 660, 100, 0, 180);
            pg.suggestionsError = Label(t, "SuggestionsError", "", 660, 40, 0, 180);
            pg.labelNoEdit = Label(t, "NoEdit", "not connected for edits", 660, 40, 0, 0).gameObject;
            var templates = Templates(t);
            pg.suggestionsButtonPrefab = Btn<Button>(templates, "Suggestion", "", 0, 0, 200, 40);
            /* a prefab asset of its own: the page reads its label's text settings (GetComponentInChildren<Text>) */
            Resources.Register("PopupDialogPrefabs/Suggestion", pg.suggestionsButtonPrefab.gameObject);
            // A model row has a title label 20 above centre, an author label 20 below, a thumbnail
            // at the left end and a hidden Mask.
            var item = Add<GraphicWithClick>("ModelItem", templates, 640, 100);
            Label(item.transform, "Text", "", 400, 40, 60, 20);
            Label(item.transform, "Author", "", 400, 30, 60, -20);
            Add<RawImage>("RawImage", item.transform, 100, 100, -270, 0);
            Add<Image>("Mask", item.transform, 640, 100).gameObject.SetActive(false);
            pg.componentItemPrefab = FromLeft(item).transform;
            pg.waitIconPrefab = Add<Image>("WaitIcon", templates, 60, 60).transform;
            // loadMoreBtnPrefab is the 640×60 rect, not the button. The "more..." button is
            // centred in it at the default 300×40.
            var more = Rect("LoadMore", templates, 640, 60);
            Btn<Button>(more, "Button", "more...", 0, 0);
            pg.loadMoreBtnPrefab = more;
            pg.marginTop = 10; pg.componentItemHeight = 110;
            Tool<T_PlaceWarehouseModel>(t, "PlaceWarehouseModel");
            return pg;
        }

        static PageDlg MicrophonePage(Transform pages)
        {
            var pg = Page<SettingsMicrophone>(pages, "Microphone");
            Transform t = pg.transform;
            pg.gameObject.AddComponent<AudioSource>();
            pg.helpText = Label(t, "Help", "", 600, 60, 0, 250);
            pg.helpText2 = Label(t, "Help2", "", 600, 60, 0, -200);
            pg.helpText2_1 = Label(t, "Help2_1", "", 600, 60, 0, -260);
            // A 512×128 texture with no depth buffer, shown stretched on the 600×200 SoundGraph
            // RawImage at (0,20).
            pg.soundGraphRenderTexture = new RenderTexture(512, 128, 0);
            pg.matGraph = new Material(Shader.Find("Hidden/Internal-Colored"));
            Add<RawImage>("SoundGraph", t, 600, 200, 0, 20).texture = pg.soundGraphRenderTexture;
            return pg;
        }

        static GameObject MessageBoxPrefab(Transform parent)
        {
            var dlg = Dialog<MessageBoxDialog>("MessageBox", parent, 600, 400, out var canvas);
            // This is the canvas's own Image, created by Dialog, so the colour
            // MessageBoxDialog.Open sets tints the whole 600×400 panel.
            dlg.background = canvas.GetComponent<Image>();
            dlg.titleText = Label(canvas, "Title", "", 560, 50, 0, 160);
            dlg.contentText = Label(canvas, "Content", "", 560, 200, 0, 20);
            dlg.reminderText = Label(canvas, "Reminder", "", 560, 40, 0, -100);
            // The image lies centred on the content text area. Open hides it, and only the
            // reminder overload shows it, when given a texture.
            dlg.image = Add<RawImage>("Image", canvas, 200, 120, 0, 20);
            dlg.dontShowAgainToggle = Tgl(canvas, "DontShowAgain", "don't show again", -120, -140);
            // OK and Yes share (150,-170); Cancel and No share (-150,-170).
            // MessageBoxDialog.SetButtons activates either Yes and No, or OK with Cancel only when
            // an OK label is given, so two buttons never show on one spot.
            dlg.okButton = Btn<Button>(canvas, "OK", "OK", 150, -170, 140);
            dlg.cancelButton = Btn<Button>(canvas, "Cancel", "Cancel", -150, -170, 140);
            dlg.yesButton = Btn<Button>(canvas, "Yes", "Yes", 150, -170, 140);
            dlg.noButton = Btn<Button>(canvas, "No", "No", -150, -170, 140);
            return dlg.gameObject;
        }

        static GameObject TextKeypadPrefab(Transform parent)
        {
            var dlg = Dialog<TextKeypad>("TextKeypad", parent, 700, 400, out var canvas);
            dlg.titleText = Label(canvas, "Title", "", 660, 50, 0, 170);
            // The 660-wide field sits at y=120. Because it is initialSelection,
            // PopupDialogCanvas.Start selects it when a copy starts.
            dlg.inputField = Input<InputField>(canvas, "InputField", 0, 120, 660);
            canvas.GetComponent<PopupDialogCanvas>().initialSelection = dlg.inputField;
            canvas.gameObject.AddComponent<KeyboardManager>();
            // 41 keys at ten per row fill rows y=100, 50, 0 and -50; the row at -100 holds only
            // the final apostrophe. The back, clear and Enter keys go to y=-150, inside the
            // panel's half-height of 200.
            Keys(canvas, "1234567890qwertyuiopasdfghjklzxcvbnm .-_'", true);
            return dlg.gameObject;
        }

        static GameObject DistanceKeypadPrefab(Transform parent)
        {
            // The distance keypad panel is 500×420. Its input field goes across the top and its
            // digits, quarters and columns go below.
            var dlg = Dialog<DistanceKeypad>("DistanceKeypad", parent, 500, 420, out var canvas);
            dlg.inputField = Input<InputField>(canvas, "InputField", 0, 170, 460);
            UnityEventTools.AddPersistentListener(dlg.inputField.onValueChanged, dlg.InputFieldChanged);
            canvas.GetComponent<PopupDialogCanvas>().initialSelection = dlg.inputField;
            canvas.gameObject.AddComponent<KeyboardManager>();
            dlg.digitPanel = Rect("Digits", canvas, 300, 280, -80, -20);
            // 12 keys at three per row, in columns x=-50, 0 and 50 and rows y=100, 50, 0 and -50,
            // all inside the Digits rect at (-80,-20). With letters false only a back key follows,
            // centred at (0,-100).
            Keys(dlg.digitPanel, "7894561230.'", false, 3);
            dlg.digitPanelScaleWithQuartersRow = new Vector3(1f, 0.8f, 1f);
            dlg.quartersRow = Rect("Quarters", canvas, 300, 40, -80, -180).gameObject;
            string[] quarters = { "¼", "½", "¾" };
            // Quarter buttons 1 to 3 sit at x=-100, 0 and 100, each 90 wide, labelled from
            // quarters[q-1].
            for (int q = 1; q <= 3; q++)
            {
                var b = Btn<Button>(dlg.quartersRow.transform, "Quarter" + q, quarters[q - 1], -100 + 100 * (q - 1), 0, 90);
                var setter = b.gameObject.AddComponent<QuarterButton>();
                setter.keypad = dlg;
                setter.quarters = q;
                // A persistent call needs a UnityEngine.Object target and cannot capture
                // variables. So each button carries its own QuarterButton holding the keypad and
                // its count q; a lambda over q could not be recorded.
                UnityEventTools.AddPersistentListener(b.onClick, setter.Click);
            }
            var ops = Rect("Operations", canvas, 120, 280, 180, -20);
            dlg.operationColumn = ops.gameObject;
            // The operation buttons sit at y=105, 35, -35 and -105, 70 apart and 100 wide, in the
            // column at (180,-20).
            UnityEventTools.AddPersistentListener(Btn<Button>(ops, "Add", "+", 0, 105, 100).onClick, dlg.ClickAdd);
            UnityEventTools.AddPersistentListener(Btn<Button>(ops, "Sub", "-", 0, 35, 100).onClick, dlg.ClickSub);
            UnityEventTools.AddPersistentListener(Btn<Button>(ops, "Mul", "*", 0, -35, 100).onClick, dlg.ClickMul);
            UnityEventTools.AddPersistentListener(Btn<Button>(ops, "Div", "/", 0, -105, 100).onClick, dlg.ClickDiv);
            // All four unit columns take the same place as the operations column, (180,-20), and
            // all start inactive. In the NoUnit column the OK button calls ClickM.
            dlg.typingColumn = Column(canvas, "Metric", ("m", dlg.ClickM), ("mm", dlg.ClickMm));
            dlg.typingColumnFeet = Column(canvas, "Feet", ("'", dlg.ClickFeet), ("\"", dlg.ClickInches));
            dlg.typingColumnInches = Column(canvas, "Inches", ("\"", dlg.ClickInches));
            dlg.typingColumnNoUnit = Column(canvas, "NoUnit", ("OK", dlg.ClickM));
            return dlg.gameObject;
        }

        /* the quarter-inch buttons of the distance keypad call ClickQuarterInches(n) */
        public class QuarterButton : MonoBehaviour
        {
            public DistanceKeypad keypad;
            /// <summary>
            /// The count passed to ClickQuarterInches; it is 1, 2 or 3 here.
            /// </summary>
            public int quarters;
            public void Click() { keypad.ClickQuarterInches(quarters); }
        }

        static GameObject Column(Transform canvas, string name, params (string label, UnityEngine.Events.UnityAction action)[] buttons)
        {
            var col = Rect(name, canvas, 120, 280, 180, -20);
            // Buttons go at y=70 and then 0, each 100 wide. A '"' label gives the GameObject name
            // "Inches"; the other labels ("m", "mm", "'", "OK") are used as names just as they
            // are.
            for (int i = 0; i < buttons.Length; i++)
                UnityEventTools.AddPersistentListener(Btn<Button>(col, buttons[i].label == "\"" ? "Inches" : buttons[i].label, buttons[i].label,
                    0, 70 - 70 * i, 100).onClick, buttons[i].action);
            col.gameObject.SetActive(false);
            return col.gameObject;
        }

        static GameObject ColorDialogPrefab(Transform parent)
        {
            var dlg = Dialog<ColorDialog>("ColorDialog", parent, 600, 500, out var canvas);
            dlg.titleText = Label(canvas, "Title", "", 560, 50, 0, 210);
            string[] names = { "R", "G", "B", "A" };
            var sliders = new Slider[4];
            for (int i = 0; i < 4; i++)
            {
                // R, G, B and A sliders at x=130 and y=120, 60, 0 and -60, ranging 0–1 without
                // rounding. All four send onValueChanged to the same ColorChangedFromSliders.
                sliders[i] = Sld(canvas, "Slider" + names[i], 0, 1, false, 130, 120 - 60 * i);
                UnityEventTools.AddPersistentListener(sliders[i].onValueChanged, dlg.ColorChangedFromSliders);
            }
            dlg.sliderR = sliders[0]; dlg.sliderG = sliders[1]; dlg.sliderB = sliders[2]; dlg.sliderA = sliders[3];
            var wheel = Add<ColorWheel>("ColorWheel", canvas, 220, 220, -170, 40);
            // The wheel is 220×220 at (-170,40), so a radius of 110 is half its size; the
            // VRColorPicker on it gets the same radius.
            wheel.radius = 110;
            wheel.colorDialog = dlg;
            wheel.vrColorPicker = wheel.gameObject.AddComponent<VRColorPicker>();
            wheel.vrColorPicker.radius = 110;
            dlg.colorWheel = wheel;
            // The OK button is 160 wide at the bottom (y=-200) of the 600×500 panel.
            UnityEventTools.AddPersistentListener(Btn<Button>(canvas, "OK", "OK", 0, -200, 160).onClick, dlg.ClickButtonOk);
            return dlg.gameObject;
        }

        static GameObject FileOpenDialogPrefab(Transform parent)
        {
            var dlg = Dialog<FileOpenDialog>("FileOpenDialog", parent, 900, 700, out var canvas);
            dlg.titleText = Label(canvas, "Title", "", 860, 50, 0, 320);
            dlg.marginTop = 10; dlg.marginBottom = 10; dlg.fileItemHeight = 40; dlg.fileItemImageHeight = 120;
            dlg.indentationWidth = 20; dlg.extraSpacingHeight = 10; dlg.buttonHeight = 50;
            // Both lists use a plain Mask instead of MaskVerticalLazyList. Directories is 280 wide
            // at x=-300, Files 560 wide at x=150, each 600 high. The files scrollbar ends at
            // x=450, the panel's right edge.
            dlg.directoriesRtr = ScrollList<Mask>(canvas, "Directories", 280, 600, -300, -20);
            dlg.filesRtr = ScrollList<Mask>(canvas, "Files", 560, 600, 150, -20);
            // The 60×60 wait icon is centred over the files list.
            dlg.waitIcon = Add<Image>("Wait", canvas, 60, 60, 150, 0).gameObject;
            var templates = Templates(canvas);
            // A file row is 540×40. An image row is 540×120 with a 160×120 icon at its left end.
            // Both are re-pivoted to the left.
            dlg.fileItemPrefab = (RectTransform)FromLeft(Btn<ButtonWithTransition>(templates, "FileItem", "", 0, 0, 540, 40)).transform;
            var image_item = Btn<ButtonWithTransition>(templates, "FileImageItem", "", 0, 0, 540, 120);
            Add<RawImage>("Icon", image_item.transform, 160, 120, -190, 0);
            dlg.fileItemImagePrefab = (RectTransform)FromLeft(image_item).transform;
            // The extra-button template is a 260×50 rect holding one button of the same size;
            // FromLeft is applied to the rect.
            var extra = Rect("ExtraButton", templates, 260, 50);
            Btn<Button>(extra, "Button", "", 0, 0, 260, 50);
            dlg.fileExtraBtnPrefab = FromLeft(extra);
            return dlg.gameObject;
        }

        static GameObject MaterialsDialogPrefab(Transform parent)
        {
            var dlg = Dialog<MaterialsDialog>("MaterialsDialog", parent, 700, 800, out var canvas);
            // The dropdown starts with the single option "home palette".
            dlg.choosePageDropdown = Drop(canvas, "ChoosePage", 60, 360, "home palette");
            UnityEventTools.AddPersistentListener(dlg.choosePageDropdown.onValueChanged, dlg.ChoosePage);
            dlg.buttonHome = Btn<Button>(canvas, "Home", "⌂", -280, 360, 60);
            UnityEventTools.AddPersistentListener(dlg.buttonHome.onClick, dlg.DoClickHome);
            // One material with Unity's built-in "UI/Default" shader is shared by every highlight
            // and background slot of both panels, and by skmLoadingMat.
            var ui_mat = new Material(Shader.Find("UI/Default"));
            var home = Rect("HomePanel", canvas, 680, 700, 0, -30);
            dlg.spheresContent = MaterialContent<MaterialSphereContent>(home, ui_mat);
            dlg.mainHomePanel = home.gameObject;
            // SkmPanel has the same size and place as HomePanel.
            var skm = Rect("SkmPanel", canvas, 680, 700, 0, -30);
            dlg.skmSquaresContent = MaterialContent<MaterialSkmContent>(skm, ui_mat);
            dlg.skmSquaresContent.skmLoadingMat = ui_mat;
            dlg.mainSkmPanel = skm.gameObject;
            return dlg.gameObject;
        }

        static T MaterialContent<T>(Transform panel, Material ui_mat) where T : MaterialBaseContent
        {
            // The content component goes on the Content RectTransform of a 660×700 lazy list that
            // fills the panel.
            var content = ScrollList(panel, "Materials", 660, 700, 0, 0);
            var mbc = content.gameObject.AddComponent<T>();
            mbc.gridMin = new Vector2(90, 90);
            mbc.extraY = 10;
            mbc.sphereHighlightMat = mbc.sphereHighlightPressedMat = mbc.sphereHighlightCurMat = mbc.defaultBackMat = ui_mat;
            var templates = Templates(panel);
            // A sphere is 80×80. The "current" marker and the highlight are 88×88, 4 units larger
            // on each side.
            mbc.spherePrefab = Add<MaterialSphere>("Sphere", templates, 80, 80);
            mbc.sphereCurrentPrefab = Add<Image>("Current", templates, 88, 88).transform;
            var highlight = Add<MaterialSphere>("Highlight", templates, 88, 88);
            highlight.raycastTarget = false;        /* a border drawn over the sphere: the pointer goes through to it */
            var knob = Add<GraphicWithClick>("Knob", highlight.transform, 36, 36, 50, 30);
            Add<Image>("Image", knob.transform, 36, 36);
            knob.gameObject.SetActive(false);       /* the one it wants is activated */
            // ButtonPlus takes the Knob's spot at (50,30), is 36×36 and also starts inactive. The
            // Name label sits 55 below the highlight's centre.
            Btn<Button>(highlight.transform, "ButtonPlus", "+", 50, 30, 36, 36).gameObject.SetActive(false);
            Label(highlight.transform, "Name", "", 200, 30, 0, -55);
            mbc.sphereHighlightPrefab = highlight.transform;
            return mbc;
        }

        static GameObject AudioDlgPlayerPrefab(Transform parent)
        {
            var dlg = Dialog<AudioDlgPlayer>("AudioDlgPlayer", parent, 500, 200, out var canvas);
            dlg.waveIconImage = Add<RawImage>("WaveIcon", canvas, 60, 100, -200, 20);
            dlg.waveIconDisabled = Color.gray;
            dlg.waveIconReady = Color.white;
            dlg.waveIconPlay = Color.green;
            dlg.waveIconRecord = Color.red;
            // The scrollbar is an Image with ScrollbarWithClick added on it. Its handle is a 20×30
            // Image inside a full-width "Sliding Area".
            var bar = Add<Image>("Scrollbar", canvas, 360, 30, 30, -60).gameObject.AddComponent<ScrollbarWithClick>();
            bar.handleRect = Add<Image>("Handle", Rect("Sliding Area", bar.transform, 360, 30), 20, 30).rectTransform;
            dlg.scrollbar = bar;
            dlg.playButton = Btn<Button>(canvas, "Play", "▶", -60, 30, 70, 70);
            Label(dlg.playButton.transform, "Text2", "▶", 70, 70);      /* shown while it can be clicked (SetButtonActive) */
            UnityEventTools.AddPersistentListener(dlg.playButton.onClick, dlg.ClickPlay);
            // Pause takes the same spot as Play, (-60,30), and has its own Text2 label with the
            // same symbol.
            dlg.pauseButton = Btn<Button>(canvas, "Pause", "❚❚", -60, 30, 70, 70);
            Label(dlg.pauseButton.transform, "Text2", "❚❚", 70, 70);
            UnityEventTools.AddPersistentListener(dlg.pauseButton.onClick, dlg.ClickPause);
            dlg.recButton = Btn<Button>(canvas, "Rec", "●", 40, 30, 70, 70);
            Label(dlg.recButton.transform, "Text2", "●", 70, 70);
            dlg.recButton.gameObject.AddComponent<HintInPopupDialog>();
            UnityEventTools.AddPersistentListener(dlg.recButton.onClick, dlg.ClickRec);
            dlg.closeButton = Btn<Button>(canvas, "Close", "✕", 200, 60, 60, 60);
            // Dialog put PopupDialog on this same root, so the recorded target is the template's
            // PopupDialog. In an opened copy it becomes the copy's PopupDialog, and Close closes
            // that dialog directly.
            UnityEventTools.AddPersistentListener(dlg.closeButton.onClick, dlg.GetComponent<PopupDialog>().DoCloseDialog);
            // The recording label has the same 360×30 rect at (30,-60) as the scrollbar.
            dlg.recordingText = Label(canvas, "Recording", "recording...", 360, 30, 30, -60);
            return dlg.gameObject;
        }

        static GameObject TextNoteEditPrefab(Transform parent)
        {
            var dlg = Dialog<TextNoteEdit>("TextNoteEdit", parent, 700, 500, out var canvas);
            // Articulation has the canvas's size and holds every control. KeyboardManager and
            // initialSelection still go on the canvas.
            dlg.articulation = Rect("Articulation", canvas, 700, 500);
            dlg.inputField = Input<InputField>(dlg.articulation, "InputField", 0, 170, 660);
            // MultiLineNewline makes Enter insert a new line in the note instead of ending the
            // edit.
            dlg.inputField.lineType = InputField.LineType.MultiLineNewline;
            var fit = dlg.inputField.textComponent.gameObject.AddComponent<TextNoteEditText>();
            fit.minimumSize = new Vector2(200, 44);
            fit.margins = new Vector2(10, 10);
            canvas.GetComponent<PopupDialogCanvas>().initialSelection = dlg.inputField;
            canvas.gameObject.AddComponent<KeyboardManager>();
            // 43 keys fill rows y=100 to -100, with the back, clear and Enter row at -150. OK and
            // Cancel sit below, at y=-220, inside the half-height of 250.
            Keys(dlg.articulation, "1234567890qwertyuiopasdfghjklzxcvbnm .,-'?!", true);
            UnityEventTools.AddPersistentListener(Btn<Button>(dlg.articulation, "OK", "OK", 200, -220, 140).onClick, dlg.ClickOK);
            UnityEventTools.AddPersistentListener(Btn<Button>(dlg.articulation, "Cancel", "Cancel", -200, -220, 140).onClick, dlg.ClickCancel);
            return dlg.gameObject;
        }

        static GameObject EntityInfoDlgPrefab(Transform parent)
        {
            var dlg = Dialog<EntityInfoDlg>("EntityInfoDlg", parent, 600, 700, out var canvas);
            dlg.titleText = Label(canvas, "Title", "", 560, 50, 0, 320);
            var content = ScrollList<Mask>(canvas, "InfoPanel", 560, 620, 0, -30);
            // ScrollList<Mask> returns Content. Its parent is the Viewport, and the Viewport's
            // parent is the ScrollRect object, which becomes infoPanelGameObject. That object's
            // verticalScrollbar is the bar ScrollList made.
            dlg.infoPanelGameObject = content.parent.parent.gameObject;
            dlg.contentTransform = content;
            dlg.contentScrollbar = dlg.infoPanelGameObject.GetComponent<ScrollRect>().verticalScrollbar;
            // The entity text is a 540×300 label re-pivoted to the list's left edge.
            dlg.entityInfoText = FromLeft(Label(content, "EntityInfo", "", 540, 300));
            dlg.fullScrollAreaMarginsY = 20;
            dlg.dynCompFontSize = 20;
            dlg.firstGapBeforeIfcBox = 20;
            dlg.gapBetweenIfcBoxes = 10;
            // The IfcBox template is 540×200. Its Label is 20 below centre, and its IfcItem is
            // 520×90 at y=-100, with the Key on the left and the Value inside a ValueBox on the
            // right.
            var box = Rect("IfcBox", Templates(canvas), 540, 200);
            Label(box, "Label", "", 520, 40, 0, -20);
            var item = Add<Image>("IfcItem", box, 520, 90, 0, -100);
            Label(item.transform, "Key", "", 250, 80, -130, 0);
            Label(Add<Image>("ValueBox", item.transform, 250, 80, 130, 0).transform, "Value", "", 240, 80);
            dlg.entityIfcBoxPrefab = FromLeft(box);
            return dlg.gameObject;
        }

        static RectTransform Bulle(Transform parent)
        {
            // A 400×120 Image with a 380×110 Text child, leaving a 10-unit border.
            var bulle = Add<Image>("Bulle", parent, 400, 120);
            Label(bulle.transform, "Text", "", 380, 110);
            return bulle.rectTransform;
        }

        /* ---------- building blocks ---------- */

        /* a dialog root (T, PopupDialog, PopupDialogTool) with its canvas (PopupDialogCanvas, a background Image,
         * the collider through which LocalTool gives the controller the PopupDialogTool) */
        static T Dialog<T>(string name, Transform parent, float w, float h, out Transform canvas) where T : MonoBehaviour
        {
            var root = new GameObject(name);
            // The root is deactivated before any component is added. AddComponent then runs no
            // Awake or OnEnable of T, PopupDialog or PopupDialogTool on the template.
            root.SetActive(false);
            root.transform.SetParent(parent, false);
            T dlg = root.AddComponent<T>();
            root.AddComponent<PopupDialog>();
            root.AddComponent<PopupDialogTool>();
            // The child named "Canvas" is the panel. It carries a w×h Image as background, a
            // Canvas, a PopupDialogCanvas, the collider and LocalTool, all on one object.
            var bg = Add<Image>("Canvas", root.transform, w, h);
            canvas = bg.transform;
            canvas.localScale = Vector3.one * CANVAS_SCALE;
            bg.gameObject.AddComponent<Canvas>();
            bg.gameObject.AddComponent<PopupDialogCanvas>();
            var box = bg.gameObject.AddComponent<BoxCollider>();
            // The collider is sized in the canvas's local units, so w×h covers the panel exactly.
            // Its depth of 0.02/CANVAS_SCALE = 40 units becomes 0.02 m after scaling, centred on
            // the panel: 1 cm in front and 1 cm behind.
            box.size = new Vector3(w, h, 0.02f / CANVAS_SCALE);
            bg.gameObject.AddComponent<LocalTool>();
            return dlg;
        }

        static void Tool<T>(Transform page, string name) where T : ToolBase
        {
            // An empty 0×0 child rect of the page that carries only the tool component.
            Rect(name, page, 0, 0).gameObject.AddComponent<T>();
        }

        /* a list item placed from the list's left edge (its parts stay where they were in it) */
        static T FromLeft<T>(T item) where T : Component
        {
            var rt = (RectTransform)item.transform;
            rt.pivot = new Vector2(0f, 0.5f);
            // Children were placed around the item's centre. After the pivot moves to the left
            // edge, each direct child is shifted right by half the width to keep its place in the
            // rectangle. In a 640-wide row, a knob at 290 becomes 610, still 30 from the right
            // edge.
            foreach (Transform part in rt)
                part.localPosition += new Vector3(rt.rect.width * 0.5f, 0f, 0f);
            return item;
        }

        static Transform Templates(Transform page)
        {
            // A 0×0 inactive holder. GetComponentsInChildren in FindTarget skips inactive objects,
            // so templates under it are never drawn or hit.
            var t = Rect("Templates", page, 0, 0);
            t.gameObject.SetActive(false);
            return t;
        }

        static RectTransform Rect(string name, Transform parent, float w, float h, float x = 0, float y = 0)
        {
            // A new RectTransform has centred anchors, so sizeDelta is its size and localPosition
            // puts its centre at (x, y) from the parent's pivot.
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.sizeDelta = new Vector2(w, h);
            rt.localPosition = new Vector3(x, y, 0);
            return rt;
        }

        static T Add<T>(string name, Transform parent, float w, float h, float x = 0, float y = 0) where T : Component
        {
            return Rect(name, parent, w, h, x, y).gameObject.AddComponent<T>();
        }

        static Text Label(Transform parent, string name, string text, float w = 300, float h = 40, float x = 0, float y = 0)
        {
            var t = Add<Text>(name, parent, w, h, x, y);
            t.text = text;
            return t;
        }

        static T Btn<T>(Transform parent, string name, string label, float x, float y, float w = 300, float h = 40) where T : Button
        {
            // The Image is added first and then the Button on the same object, using that Image as
            // targetGraphic. A full-size child Text named "Text" shows the label.
            var img = Add<Image>(name, parent, w, h, x, y);
            var b = img.gameObject.AddComponent<T>();
            b.targetGraphic = img;
            Label(img.transform, "Text", label, w, h);
            return b;
        }

        static Toggle Tgl(Transform parent, string name, string label, float x, float y)
        {
            // A 320×40 toggle. The 30×30 checkmark sits at x=-140, near the left edge at -160, and
            // the 280-wide label is shifted 20 right.
            var bg = Add<Image>(name, parent, 320, 40, x, y);
            var tg = bg.gameObject.AddComponent<Toggle>();
            tg.targetGraphic = bg;
            tg.graphic = Add<Image>("Checkmark", bg.transform, 30, 30, -140, 0);
            Label(bg.transform, "Label", label, 280, 40, 20, 0);
            return tg;
        }

        static Slider Sld(Transform parent, string name, float min, float max, bool whole, float x, float y)
        {
            var bg = Add<Image>(name, parent, 300, 30, x, y);
            var s = bg.gameObject.AddComponent<Slider>();
            // The fill starts 0 wide and the handle 20 wide, each inside a 300×30 area; the Slider
            // resizes them through their anchors as the value changes.
            s.fillRect = Add<Image>("Fill", Rect("Fill Area", bg.transform, 300, 30), 0, 30).rectTransform;
            s.handleRect = Add<Image>("Handle", Rect("Handle Slide Area", bg.transform, 300, 30), 20, 30).rectTransform;
            s.targetGraphic = s.handleRect.GetComponent<Image>();
            // wholeNumbers is set before the range, so the range and any clamped value are rounded
            // under the final setting.
            s.wholeNumbers = whole;
            s.minValue = min;
            s.maxValue = max;
            Label(bg.transform, "Text", "", 300, 30);
            return s;
        }

        static SliderWithText SliderText(Transform parent, string name, float min, float max, float x, float y)
        {
            // A 320×60 holder. The slider is 10 below centre, with the name label above it and the
            // "-" and "+" marks at x=∓150. A 4×30 Default marker starts at the slider's centre.
            var holder = Rect(name, parent, 320, 60, x, y);
            var st = holder.gameObject.AddComponent<SliderWithText>();
            st.slider = Sld(holder, "Slider", min, max, true, 0, -10);
            st.fillImage = st.slider.fillRect.GetComponent<Image>();
            st.labelText = Label(holder, "Label", name, 200, 25, 0, 20);
            st.minusText = Label(holder, "Minus", "-", 20, 25, -150, 20);
            st.plusText = Label(holder, "Plus", "+", 20, 25, 150, 20);
            st.defaultRtr = Rect("Default", holder, 4, 30, 0, -10);
            return st;
        }

        static Dropdown Drop(Transform parent, string name, float x, float y, params string[] options)
        {
            var img = Add<Image>(name, parent, 300, 40, x, y);
            var d = img.gameObject.AddComponent<Dropdown>();
            d.targetGraphic = img;
            d.captionText = Label(img.transform, "Label", "", 280, 40);
            d.options = options.Select(o => new Dropdown.OptionData(o)).ToList();
            // Tgl's parent is the inactive Templates rect built under the dropdown itself. That
            // whole holder becomes the dropdown template, with its Item toggle 40 below.
            d.template = (RectTransform)Tgl(Templates(img.transform), "Item", "", 0, -40).transform.parent;
            return d;
        }

        static T Input<T>(Transform parent, string name, float x, float y, float w) where T : InputField
        {
            var img = Add<Image>(name, parent, w, 44, x, y);
            var f = img.gameObject.AddComponent<T>();
            f.targetGraphic = img;
            // The text area is 10 narrower than the 44-high field, leaving 5 units on each side.
            f.textComponent = Label(img.transform, "Text", "", w - 10, 44);
            return f;
        }

        /* a vertical ScrollRect whose viewport is a MaskVerticalLazyList (or another mask); returns its content */
        static RectTransform ScrollList(Transform parent, string name, float w, float h, float x, float y)
        {
            return ScrollList<MaskVerticalLazyList>(parent, name, w, h, x, y);
        }

        static RectTransform ScrollList<TMask>(Transform parent, string name, float w, float h, float x, float y) where TMask : Mask
        {
            var sr = Add<ScrollRect>(name, parent, w, h, x, y);
            var viewport = Add<Image>("Viewport", sr.transform, w, h);
            viewport.gameObject.AddComponent<TMask>();
            var content = Rect("Content", viewport.transform, w, h);
            // Content is stretched across the top of the viewport. With sizeDelta (0, h) it is
            // exactly as wide as the viewport and starts h high.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0f, 1f);       /* the pages lay out their items from its left edge */
            content.sizeDelta = new Vector2(0f, h);
            content.anchoredPosition = Vector2.zero;
            // The scrollbar sits just right of the list. For w=660 it is centred at x=340 and
            // spans 330 to 350.
            var bar = Add<Scrollbar>("Scrollbar", sr.transform, 20, h, w * 0.5f + 10, 0);
            bar.direction = Scrollbar.Direction.BottomToTop;
            sr.viewport = viewport.rectTransform;
            sr.content = content;
            sr.horizontal = false;
            sr.verticalScrollbar = bar;
            return content;
        }

        /* VR keyboard keys read by KeyboardManager: "K-x" types x; with 'letters', also back, clear and Enter (S28) */
        static void Keys(Transform parent, string chars, bool letters, int per_row = 10)
        {
            // Key n goes to column n % per_row and row n / per_row. For per_row 10 the columns run
            // x=-225 to 225, 50 apart, and rows start at y=100 going down 50 each. Each key is
            // 46×46, leaving a 4-unit gap.
            int n = 0;
            foreach (char c in chars)
            {
                string name = "K-" + c;
                Btn<Button>(parent, name, c == ' ' ? "space" : c.ToString(), -25 * (per_row - 1) + 50 * (n % per_row), 100 - 50 * (n / per_row), 46, 46);
                n++;
            }
            // Rounds the row count up, so the extra keys go one row below the last partly filled
            // row. For 41 keys the count is 5, which puts them at y=-150.
            int row = (n + per_row - 1) / per_row;
            // With letters, the back key is at x=-150, clear at -50 and the 146-wide S28 key at
            // 100, all on that bottom row. Without letters the back key is centred at x=0.
            Btn<Button>(parent, "K-back", "⌫", letters ? -150 : 0, 100 - 50 * row, 96, 46);
            if (letters)
            {
                Btn<Button>(parent, "K-clear", "clear", -50, 100 - 50 * row, 96, 46);
                Btn<Button>(parent, "S28", "⏎", 100, 100 - 50 * row, 146, 46);
            }
        }
    }
}

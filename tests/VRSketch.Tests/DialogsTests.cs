/*
 * UI tests drive the app's dialogs through a simulated controller: clicks go through
 * PopupVRInputModule, and drags move DeviceState's hands with the trigger held. Each step is
 * followed by a few EngineLoop frames so the UI can catch up. DialogsTests uses its own Desktop
 * fixture, a loopback desktop that has sent an empty model, and covers the settings pages, message
 * boxes and layout. DialogEditsTests uses the shared SceneDesktop and checks which commands the
 * model-editing dialogs send it. Settings, hand poses, tools and open dialogs are shared across
 * the scene collection, so each test puts them back in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using BaroqueUI;
using UnityEngine;
using UnityEngine.UI;
using VRSketch4;
using VRSketch4.Dialog;
using Xunit;

namespace VRSketch.Tests
{
    // The dialogs as a user meets them: the settings dialog opened from the teleport tool's
    // "configuration" icon, its Options page clicked; the message boxes the app queues.
    [Collection("scene")]
    public class DialogsTests : IClassFixture<DialogsTests.Desktop>
    {
        // a desktop on a loopback socket sending an empty model: message boxes wait until a model is loaded
        public class Desktop : IDisposable
        {
            internal readonly TcpClient client = new TcpClient();
            public Desktop()
            {
                // After ConnectDesktop takes the client, the two packets are written straight onto
                // its stream, clearmodel before modelcomplete.
                SceneFixture.ConnectDesktop(client);
                foreach (var cmd in new[] {
                    new QCommand { cmd = "clearmodel", id = 190000, v = new double[] { 2, 0 }, transform = new double[] { 0, 0, 0, 1, 1, 1 } },
                    new QCommand { cmd = "modelcomplete", v = new double[] { 0 } } })
                {
                    var p = GenericThreadConnection.EncodePacket(cmd, null);
                    client.GetStream().Write(p, 0, p.Length);
                }
                // Twenty frames, with about 200 ms of sleeps, give the app time to read both
                // packets before any test opens a dialog.
                Frames(20);
            }
            public void Dispose()
            {
                // Any open message box is closed and the connection shut down while frames still
                // run; only then is the socket disposed.
                PopupDialogsContainer.CloseDialog<MessageBoxDialog>();
                SceneLoader.Get<NetworkConn>().ShutdownConn();
                Frames(2);
                client.Dispose();
            }
        }

        /// <summary>
        /// The parameters only make xUnit build both fixtures before the tests run; nothing is kept
        /// from them.
        /// </summary>
        public DialogsTests(SceneFixture scene, Desktop desktop) { }

        /// <summary>
        /// Every click in this class is sent as controller index 1.
        /// </summary>
        static Controller Ctrl => Baroque.GetControllers()[1];

        internal static void Frames(int n)
        {
            // Each frame is preceded by a 10 ms sleep, so work from other threads, such as socket
            // reads, can arrive.
            for (int i = 0; i < n; i++) { Thread.Sleep(10); EngineLoop.RunFrame(); }
        }

        internal static void Click(Component c) => PopupVRInputModule.Click(c.gameObject, Ctrl);

        /* the options the page remembers once read */
        static readonly FieldInfo[] options = typeof(SettingsOptions).GetFields(BindingFlags.Static | BindingFlags.NonPublic)
                                                                     .Where(f => f.Name.StartsWith("option_")).ToArray();

        /* as a new start of the app: the settings file (with 'content' if given) read again, the options page's
         * remembered values forgotten; returns what the file held */
        static string Restart(string content = null)
        {
            string old = SceneFixture.RestartSettings(content);
            // Clearing each option_ field makes the page read its values again from the reloaded
            // file instead of keeping what it remembered.
            foreach (var f in options)
                f.SetValue(null, null);
            return old;
        }

        /* the teleport tool's "configuration" icon, clicked in the toolbox */
        internal static SettingsDialog OpenSettings()
        {
            GrayTool configuration = null;
            // PrepareMenuOptions hands icons to the callback, and the variable keeps the last one
            // it was handed.
            ToolBase.FindTool<T_Teleport>().PrepareMenuOptions((gt, parent) => configuration = gt);
            // Running the icon's command opens the dialog. The gray tool is then destroyed, and
            // two frames let the dialog appear before it is looked up.
            configuration.executeCmd(Ctrl);
            configuration.DestroyGrayTool();
            Frames(2);
            return PopupDialogsContainer.GetDialog<SettingsDialog>();
        }

        internal static T OpenPage<T>(string name) where T : PageDlg
        {
            var dlg = OpenSettings();
            // The page button is found by its label, for example "Options"; First throws if no
            // button has that text.
            Click(dlg.GetComponentsInChildren<ButtonWithTransition>().First(b => b.GetComponentInChildren<Text>().text == name));
            Frames(2);
            return SettingsDialog.GetPage<T>();
        }

        /* the controller pressing on 'slider' at 'from' (0..1 along it), dragging to 'to' and releasing there */
        internal static void Slide(Slider slider, float from, float to)
        {
            // Fractions are measured along the handle's parent rect, the area the handle moves in,
            // not along the whole slider.
            var area = (RectTransform)slider.handleRect.parent;
            // For example, with xMin -100 and width 200, 0.2 gives local x -60 and 1 gives 100,
            // the right end.
            Vector3 At(float f) => area.TransformPoint(new Vector3(area.rect.xMin + f * area.rect.width, 0, 0));
            // Press, move and release each get two frames, so the pointer registers the press at
            // 'from' before the drag.
            var hand = DeviceState.right;
            var rest = hand.position;
            hand.position = At(from); Frames(2);
            hand.trigger = true; Frames(2);
            hand.position = At(to); Frames(2);
            hand.trigger = false; Frames(2);
            hand.position = rest;
        }

        /* a dialog's button by its name */
        internal static Button Btn(Component dlg, string name) => dlg.GetComponentsInChildren<Button>().First(b => b.name == name);

        [Fact]
        public void OptionsPage_ClickedOptionsDropdownAndSliderAreWrittenToTheSettings_AndShownAgainAfterARestart()
        {
            // The option fields' current values are kept so finally can hand them back to the
            // other tests.
            object[] saved = options.Select(f => f.GetValue(null)).ToArray();
            // Starting from "{}" means nothing is saved, so the page shows its defaults.
            string saved_settings = Restart("{}");
            try
            {
                MessageBox.WriteRegistry("unity_continuous_movement", "1");     // not the first start: no welcome box
                var page = OpenPage<SettingsOptions>("Options");
                Assert.True(page.pageActive && page.gameObject.activeInHierarchy);
                Assert.False(page.toolboxShowAllTools.isOn);                   // nothing saved: not all tools

                Click(page.toolboxShowAllTools);
                Click(page.toolboxWalkThroughWalls);        // walking through walls comes with continuous movement...
                Click(page.toolboxContinuousMovement);      // ...which turned off greys it out, and keeps its flag
                Frames(2);
                Assert.False(page.toolboxWalkThroughWalls.interactable);
                Click(page.toolboxTurnAngle);               // its list shows; "45°" clicked in it
                // The list items are toggles under the canvas rather than under the page, so the
                // search starts from the page's canvas.
                Click(page.GetComponentInParent<Canvas>().GetComponentsInChildren<Toggle>().First(t => t.GetComponentInChildren<Text>().text == "45°"));
                Slide(page.toolboxSizeSlider, 0.2f, 1f);    // to its end: 40

                PopupDialogsContainer.CloseDialog<SettingsDialog>();
                // Restart rereads the file just written and clears the remembered options. What
                // follows therefore checks what was saved, not what the page still held.
                Restart();
                Assert.Equal("1", MessageBox.ReadRegistry("unity_show_all_tools"));
                Assert.Equal("2", MessageBox.ReadRegistry("unity_continuous_movement"));
                page = OpenPage<SettingsOptions>("Options");
                Assert.True(page.toolboxShowAllTools.isOn);
                Assert.True(SettingsOptions.GetShowAllToolsOption());
                Assert.False(page.toolboxContinuousMovement.isOn);
                Assert.True(page.toolboxWalkThroughWalls.isOn);
                // A dropdown's value is the index of the item picked, so "45°" is the second item,
                // at index 1.
                Assert.Equal(1, page.toolboxTurnAngle.value);
                Assert.Equal(40, page.toolboxSizeSlider.value);
            }
            finally
            {
                PopupDialogsContainer.CloseDialog<SettingsDialog>();
                Frames(2);
                // The settings file from before this test is written back, and the option fields
                // get their saved values in the order they were read.
                SceneFixture.RestartSettings(saved_settings);        // the settings as they were for the other tests
                for (int i = 0; i < options.Length; i++)
                    options[i].SetValue(null, saved[i]);
            }
        }

        [Fact]
        public void DisplayPage_SliderSunAndSkyButtonsAct_AndASkyPickedInTheFileBrowserIsUsed()
        {
            // The test picture goes in the user's Pictures folder, which is created if missing;
            // the file browser step below picks it from there.
            string pictures = MessageBox.GetKnownFolderPath(MessageBox.FOLDERID_Pictures), sky = Path.Combine(pictures, "vrsketch-test-sky.jpg");
            Directory.CreateDirectory(pictures);
            // A blank 32 by 16 texture, saved as JPEG, serves as the sky image.
            File.WriteAllBytes(sky, new Texture2D(32, 16).EncodeToJPG(90));
            var hand = DeviceState.right;
            void ClickTrigger() { hand.trigger = true; Frames(2); hand.trigger = false; Frames(2); }
            try
            {
                Assert.Empty(SceneFixture.Exceptions(() =>
                {
                    var page = OpenPage<SettingsRendering>("Display");
                    Slide(page.settingSliders[0].slider, 0.5f, 0.25f);         // quality
                    // A quarter of the way along stores "25" under unity_quality2 right after the
                    // drag.
                    Assert.Equal("25", MessageBox.ReadRegistry("unity_quality2", ""));
                    // The toggle is made off before the sun is picked, whatever state earlier
                    // tests left it in.
                    if (page.useTimeDateToggle.isOn)
                        Click(page.useTimeDateToggle);
                    Click(page.buttonPickSun);                                 // the sun follows the controller until a click
                    Assert.Equal("T_PickSunDirection", ToolBase.GetCurrentlyUsedTool().GetType().Name);
                    // While the pick tool runs, the hand's rotation is set; after a trigger click,
                    // the stored direction must be within 0.01° of Euler(30, 40, 0).
                    hand.rotation = Quaternion.Euler(30, 40, 0);
                    Frames(3);
                    ClickTrigger();
                    Assert.True(Quaternion.Angle(Quaternion.Euler(30, 40, 0), SettingsRendering.GetOptionSunDirectionClampedToHorizon()) < 0.01f);

                    Click(Btn(page, "Skybox"));
                    Frames(3);
                    // The file browser's entries are buttons labelled with file names, so the
                    // picture is picked by its name.
                    Click(PopupDialogsContainer.GetDialog<FileOpenDialog>().GetComponentsInChildren<ButtonWithTransition>()
                          .First(b => b.GetComponentInChildren<Text>().text == Path.GetFileName(sky)));
                    Frames(3);
                    Assert.True(SkyboxPicker.CustomSkybox);
                    Assert.Equal(sky, SkyboxPicker.CustomSkyboxFilename);
                    Click(SettingsDialog.GetPage<SettingsRendering>().skyboxOrientationButton);
                    Assert.Equal("T_PickSkyOrientation", ToolBase.GetCurrentlyUsedTool().GetType().Name);
                    Frames(3);
                    ClickTrigger();
                }));
            }
            finally
            {
                // The hand's rotation, the dialog and the picture file are put back or removed
                // even when an assertion fails.
                hand.rotation = Quaternion.identity;
                PopupDialogsContainer.CloseDialog<SettingsDialog>();
                Frames(2);
                File.Delete(sky);
            }
        }

        /* the rect of 't' lies across 'outer' (left to right) */
        static bool Within(Transform t, Transform outer)
        {
            // Only the x extent is checked: the left and right edges of t's rect, at y 0, are
            // carried into outer's local space.
            var (r, o) = (((RectTransform)t).rect, ((RectTransform)outer).rect);
            float left = outer.InverseTransformPoint(t.TransformPoint(new Vector3(r.xMin, 0))).x, right = outer.InverseTransformPoint(t.TransformPoint(new Vector3(r.xMax, 0))).x;
            // For example, an outer rect of -100..100 with edges at -90 and 95 passes, while an
            // edge at 101 fails.
            return left >= o.xMin && right <= o.xMax;
        }

        [Fact]
        public void ListItemsAndKeypadKeys_LieWithinTheirPanels()
        {
            var tags = OpenPage<SettingsLayers>("Tags");
            // Every button in the tag list must fit across the content's parent; the button's name
            // labels any failure.
            Assert.All(tags.contentRtr.GetComponentsInChildren<Button>(), b => Assert.True(Within(b.transform, tags.contentRtr.parent), b.name));
            Assert.Contains(tags.contentRtr.GetComponentsInChildren<Button>(), b => b.GetComponentInChildren<Text>().text == "add tag");
            PopupDialogsContainer.CloseDialog<SettingsDialog>();
            // The keypad is opened directly once the settings dialog is closed, and its digit
            // buttons are checked against its dialog canvas.
            DistanceKeypad.OpenKeypad(Ctrl, 0f, 1.0, null);
            Frames(2);
            var keypad = PopupDialogsContainer.GetDialog<DistanceKeypad>();
            Assert.All(keypad.digitPanel.GetComponentsInChildren<Button>(), b => Assert.True(Within(b.transform, keypad.GetComponentInChildren<PopupDialogCanvas>().transform), b.name));
            DistanceKeypad.CloseKeypad();
            Frames(2);
        }

        [Fact]
        public void MessageBoxes_ShowOneAtATime_AndTheButtonClickedReachesTheCaller()
        {
            // Boxes are closed one per frame, up to ten, so boxes queued by earlier tests are gone
            // before this test shows its own.
            for (int i = 0; i < 10; i++)        // boxes left by earlier tests
            {
                PopupDialogsContainer.CloseDialog<MessageBoxDialog>();
                Frames(1);
            }
            var nc = SceneLoader.Get<NetworkConn>();
            bool? answer = null;
            int oks = 0;
            // The first box asks yes/no and stores the answer. The second is an error box whose OK
            // callback counts clicks.
            nc.ShowMessageBox("Delete?", false, "Delete the layer and its geometry?", (ctrl, yes) => answer = yes);
            nc.ShowMessageBox("Error", true, "Failed to save file", null, ctrl => oks++);
            Frames(5);
            var box = PopupDialogsContainer.GetDialog<MessageBoxDialog>();
            Assert.Equal("Delete?", box.titleText.text);                   // the second waits
            Assert.True(box.yesButton.gameObject.activeSelf && box.noButton.gameObject.activeSelf && !box.okButton.gameObject.activeSelf);

            Click(box.noButton);
            // The answer is already false right after the click, before any frame runs, so the
            // callback runs within the click.
            Assert.False(answer);
            Frames(3);
            box = PopupDialogsContainer.GetDialog<MessageBoxDialog>();
            Assert.Equal("Error", box.titleText.text);                     // the next one, after the first closed
            // The error flag (true) gives the second box a red background and hides yes, leaving
            // OK.
            Assert.Equal(MessageBoxDialog.RED, box.background.color);
            Assert.False(box.yesButton.gameObject.activeSelf);

            Click(box.okButton);
            Assert.Equal(1, oks);
            Frames(3);
            // After both boxes are answered and three frames run, no message box is left.
            Assert.Null(PopupDialogsContainer.GetDialog<MessageBoxDialog>());
        }
    }

    // The dialogs that edit the model, with ToolsTests' desktop and its model: what they send it.
    [Collection("scene")]
    public class DialogEditsTests : IClassFixture<SceneDesktop>
    {
        /// <summary>
        /// xUnit builds a new instance per test, so setconfig allowed_actions, an array of
        /// Model.AA_READONLY entries all set to 1.0, is sent before every test.
        /// </summary>
        public DialogEditsTests(SceneFixture scene, SceneDesktop desktop)
        {
            SceneDesktop.Send(new QCommand { cmd = "setconfig", name = "allowed_actions", v = Enumerable.Repeat(1.0, Model.AA_READONLY).ToArray() });
        }

        static Controller Ctrl(int i) => Baroque.GetControllers()[i];
        /// <summary>
        /// A 4x4 identity, sixteen numbers, used as the transform of the model commands sent below.
        /// </summary>
        static readonly double[] Identity = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        /// <summary>
        /// Model x and y are scaled by 0.0254 and model y goes to local z; for example, (20, -20)
        /// becomes local (0.508, 0, -0.508) before the model's transform is applied.
        /// </summary>
        static Vector3 ModelPoint(float x, float y, float z = 0) => SceneLoader.Get<Model>().transform.TransformPoint(new Vector3(x, z, y) * 0.0254f);

        /// <summary>
        /// This selects a tool the way controller 1 would, through the tool's GrayTool in the
        /// toolbox UI.
        /// </summary>
        static void UseTool<T>() where T : ToolBase
            => SceneLoader.Get<ToolSelectionUI>().ChangeSelectedTool(Ctrl(1), ToolBase.FindTool<T>().GetComponent<GrayTool>());

        [Fact]
        public void MaterialsDialog_PicksCopiesRenamesRecoloursAndDeletesAMaterial()
        {
            var hand = DeviceState.right;
            var rest = hand.position;
            // PressAt puts the hand on the component's position and clicks the trigger, with two
            // frames per step.
            void PressAt(Component c) { hand.position = c.transform.position; SceneDesktop.Frames(2); hand.trigger = true; SceneDesktop.Frames(2); hand.trigger = false; SceneDesktop.Frames(2); }
            /* the menu of the material's knob, and the command clicked in it */
            MaterialSphere Brick() => PopupDialogsContainer.GetDialog<MaterialsDialog>().GetComponentsInChildren<MaterialSphere>().Single(m => m.materialIndex == 1);
            void Menu(string command)
            {
                hand.position = Brick().transform.position;      // its highlight shows the knob
                SceneDesktop.Frames(3);
                // The knob is pressed, and then the command is clicked in the menu that shows.
                PressAt(Brick().GetComponentInChildren<GraphicWithClick>());
                MenuCommand(command);
            }
            try
            {
                Assert.Empty(SceneFixture.Exceptions(() =>
                {
                    // The model gets one material, Brick, with colour 0x3030c0, before the
                    // bucket's palette opens the materials dialog.
                    SceneDesktop.Send(new QCommand { cmd = "materials", names = new[] { "Brick" }, transform = Identity });
                    SceneDesktop.Send(new QCommand { cmd = "material", name = "Brick", material_def = new QMaterialDef { display_name = "Brick", color = 0x3030c0 } });
                    GrayTool palette = null;                // the bucket's "palette" icon
                    ToolBase.FindTool<T_Bucket>().PrepareMenuOptions((gt, parent) => palette = gt);
                    palette.executeCmd(Ctrl(1));
                    SceneDesktop.Frames(3);
                    PressAt(Brick());
                    Assert.Equal("Brick", SceneLoader.Get<Model>().materials.GetSelectedMaterial().display_name);
                    // Drained before the menu commands, whose messages Received then checks one by
                    // one.
                    SceneDesktop.Drain();

                    Menu("copy material");
                    Assert.Equal("Brick", (string)SceneDesktop.Received("edit_new_material")["name"]);
                    Menu("rename...");
                    var keypad = PopupDialogsContainer.GetDialog<TextKeypad>();
                    keypad.inputField.text = "Tile";
                    // After the S28 button is clicked, edit_rename_material carries the text
                    // typed, Tile.
                    Click(DialogsTests.Btn(keypad, "S28"));
                    Assert.Equal("Tile", (string)SceneDesktop.Received("edit_rename_material")["new_display_name"]);
                    Menu("change color...");                // closed without OK: nothing is sent
                    DialogsTests.Slide(PopupDialogsContainer.GetDialog<ColorDialog>().sliderR, 0.5f, 0f);
                    PopupDialogsContainer.CloseDialog<ColorDialog>();
                    SceneDesktop.Frames(2);
                    Menu("change color...");
                    var colour = PopupDialogsContainer.GetDialog<ColorDialog>();
                    // Raising the low byte of 0x3030c0 from c0 to ff gives 0x3030ff; the two 30
                    // bytes stay as they were.
                    DialogsTests.Slide(colour.sliderR, 0.5f, 1f);
                    Click(DialogsTests.Btn(colour, "OK"));
                    Assert.Equal(0x3030ffu, (uint)SceneDesktop.Received("edit_color_material")["color"]);     // red (low byte) to its end
                    Menu("delete material");
                    Assert.Equal("Brick", (string)SceneDesktop.Received("edit_delete_material")["name"]);
                }));
            }
            finally
            {
                // The hand, the dialog and the tool go back to the rest state the other tests
                // expect.
                hand.position = rest;
                PopupDialogsContainer.CloseDialog<MaterialsDialog>();
                UseTool<T_Teleport>();
            }
        }

        static void Click(Component c) => PopupVRInputModule.Click(c.gameObject, Ctrl(1));

        /* the command clicked in the popup menu shown */
        static void MenuCommand(string text)
        {
            // Single needs exactly one button with that label in the popup menu; the three frames
            // after it let the command act.
            Click(UnityEngine.Object.FindObjectOfType<PopupMenu>().GetComponentsInChildren<Button>().Single(b => b.GetComponentInChildren<Text>().text == text));
            SceneDesktop.Frames(3);
        }

        [Fact]
        public void DisplayPage_ShadowTimeSlider_SendsTheTimeOfDayToTheDesktop()
        {
            // june1 is that day's midnight in Unix seconds, computed as a DateTime difference, and
            // is sent as the desktop's time.
            long june1 = (long)(new DateTime(2026, 6, 1) - new DateTime(1970, 1, 1)).TotalSeconds;
            SceneDesktop.Send(new QCommand { cmd = "shadow_info", v = new double[] { 0, 0, -1, 0, june1 } });   // the desktop's date and time
            try
            {
                var page = DialogsTests.OpenPage<SettingsRendering>("Display");
                // The time-and-date toggle is turned on if it is off; earlier messages are then
                // drained before the slider moves.
                if (!page.useTimeDateToggle.isOn)
                    Click(page.useTimeDateToggle);
                SceneDesktop.Drain();
                DialogsTests.Slide(page.shadowTimeSlider, 0.5f, 0.5f);
                // Pressing and releasing at the slider's middle gives noon of that day: june1 +
                // 43200 seconds, shown as 12:00.
                Assert.Equal(june1 + 12 * 3600, (long)SceneDesktop.Received("shadow_time")["time_t"]);     // noon
                Assert.Equal("12:00", page.shadowTimeSlider.GetComponentInChildren<Text>(true).text);
            }
            finally
            {
                PopupDialogsContainer.CloseDialog<SettingsDialog>();
                SceneDesktop.Frames(2);
            }
        }

        [Fact]
        public void AudioPlayer_OfANote_OpensWithItsButtons_AndItsCloseButtonClosesIt()
        {
            // a text note "A" at (5, 5, 10) with a leader (no group changed: 8 zero bytes first)
            SceneDesktop.Send(new QCommand { cmd = "start_update", id_list = new[] { 0 }, transform = Identity });
            // The payload is 8 zero bytes followed by the encoded entity numbers; start_update
            // comes before it and updatecomplete after.
            SceneDesktop.Send(new QCommand { cmd = "addentities", id = 0 }, new byte[8].Concat(SceneDesktop.Entities(new double[] { 6 + 32, 40, 5, 5, 0, 5, 5, 10, 1, 'A' })).ToArray());
            SceneDesktop.Send(new QCommand { cmd = "updatecomplete", v = new double[] { 0 } });
            var note = SceneLoader.Get<TextNotes>().GetComponentInChildren<TextNoteDisplay>();
            Assert.Empty(SceneFixture.Exceptions(() =>
            {
                T_Text.StartSound(Ctrl(1), note);         // the text tool's "tape player"
                SceneDesktop.Frames(3);
                var player = PopupDialogsContainer.GetDialog<AudioDlgPlayer>();
                // The play button's second child stays hidden while the note has no sound, and the
                // record button is still interactable.
                Assert.False(player.playButton.transform.GetChild(1).gameObject.activeSelf);     // no sound yet: nothing to play
                Assert.True(player.recButton.interactable);
                Click(player.closeButton);
                SceneDesktop.Frames(2);
            }));
            Assert.Null(PopupDialogsContainer.GetDialog<AudioDlgPlayer>());
        }

        [Fact]
        public void EntityInfo_OpensFromTheSelectToolsMenu_AndShowsTheSelection()
        {
            var hand = DeviceState.right;
            try
            {
                Assert.Empty(SceneFixture.Exceptions(() =>
                {
                    UseTool<T_Select>();
                    // With id 10 selected, the info dialog is titled face and its text starts with
                    // "area:"; selecting id 20 later retitles it group.
                    SceneDesktop.Send(new QCommand { cmd = "selection", id_list = new[] { 10 }, v = new double[0] });
                    // The menu button is pressed and released, with two frames each, before the
                    // popup command is clicked.
                    hand.menu = true; SceneDesktop.Frames(2); hand.menu = false; SceneDesktop.Frames(2);
                    MenuCommand("entity info");
                    var info = PopupDialogsContainer.GetDialog<EntityInfoDlg>();
                    Assert.Equal("face", info.titleText.text);
                    Assert.StartsWith("area:", info.entityInfoText.text);
                    SceneDesktop.Send(new QCommand { cmd = "selection", id_list = new[] { 20 }, v = new double[0] });
                    SceneDesktop.Frames(3);
                    Assert.Equal("group", info.titleText.text);         // follows the selection
                }));
            }
            finally
            {
                PopupDialogsContainer.CloseDialog<EntityInfoDlg>();
                UseTool<T_Teleport>();
            }
        }

        [Fact]
        public void ScenesAndComponentsPages_AddASceneAndPlaceAComponentWithTheirTools()
        {
            var hand = DeviceState.right;
            void ClickTrigger() { hand.trigger = true; SceneDesktop.Frames(2); hand.trigger = false; SceneDesktop.Frames(2); }
            try
            {
                Assert.Empty(SceneFixture.Exceptions(() =>
                {
                    var scenes = DialogsTests.OpenPage<SettingsScenes>("Scenes");
                    // After "add scenes...", a trigger click makes the app send edit_add_scene
                    // with an eye value; CancelFollowTool then ends any following tool.
                    Click(scenes.GetComponentsInChildren<Button>().Single(b => b.GetComponentInChildren<Text>().text == "add scenes..."));
                    SceneDesktop.Frames(3);
                    SceneDesktop.Drain();
                    ClickTrigger();                         // a scene where the user stands
                    Assert.NotNull(SceneDesktop.Received("edit_add_scene")["eye"]);
                    ToolBase.CancelFollowTool();

                    // The desktop lists one component, Chair, with definition id 7, which the
                    // placed component must carry as cdef_id.
                    SceneDesktop.Send(new QCommand { cmd = "components", names = new[] { "Chair" }, id_list = new[] { 7 }, transform = new double[] { 0, 0, 0, 10, 10, 30, 0, 0, 0 } });
                    var components = DialogsTests.OpenPage<SettingsComponents>("Components");
                    // Component items are GraphicWithClick objects whose names start with
                    // ComponentItem; Single needs exactly one.
                    Click(components.GetComponentsInChildren<GraphicWithClick>().Single(g => g.name.StartsWith("ComponentItem")));
                    SceneDesktop.Frames(3);
                    hand.position = ModelPoint(5, 5);       // on the face
                    SceneDesktop.Frames(3);
                    SceneDesktop.Drain();
                    ClickTrigger();
                    Assert.Equal(7, (int)SceneDesktop.Received("edit_add_component")["cdef_id"]);
                }));
            }
            finally
            {
                ToolBase.CancelFollowTool();
                PopupDialogsContainer.CloseDialog<SettingsDialog>();
                SceneDesktop.Frames(2);
            }
        }

        [Fact]
        public void DistanceKeypad_TakesALengthByItsKeysAndCloses_AndTheLineIsDrawnThatLong()
        {
            // Both hands move in this test, so both rest positions are saved for finally.
            DeviceState.Hand right = DeviceState.right, left = DeviceState.left;
            var (right_rest, left_rest) = (right.position, left.position);
            try
            {
                UseTool<T_Pencil>();
                right.position = ModelPoint(0, 0);
                SceneDesktop.Frames(3);
                // The right trigger stays held through the keypad entry; releasing it later ends
                // the line.
                right.trigger = true;                       // drawing a line...
                SceneDesktop.Frames(3);
                right.position = ModelPoint(20, -20);
                SceneDesktop.Frames(3);
                // The text hint overlay's click zone gives the point where the left hand clicks
                // the length label.
                ToolBase.GetOverlays().EnumActiveOverlays().OfType<O_TextHint>().Single().GetClickZone(out var length_label, out _, out _);
                left.position = length_label;               // ...the other controller clicks its length
                SceneDesktop.Frames(2);
                left.trigger = true; SceneDesktop.Frames(2); left.trigger = false; SceneDesktop.Frames(2);
                var keypad = PopupDialogsContainer.GetDialog<DistanceKeypad>();
                // Keys are clicked as controller 0: 1, . and 5 make 1.5, and the m key in the
                // typing column then closes the keypad.
                foreach (var key in new[] { "K-1", "K-.", "K-5" })
                    PopupVRInputModule.Click(DialogsTests.Btn(keypad, key).gameObject, Ctrl(0));
                PopupVRInputModule.Click(DialogsTests.Btn(keypad.typingColumn.transform, "m").gameObject, Ctrl(0));
                SceneDesktop.Frames(2);
                Assert.Null(PopupDialogsContainer.GetDialog<DistanceKeypad>());
                SceneDesktop.Drain();
                right.trigger = false;
                SceneDesktop.Frames(3);
                var edge = SceneDesktop.Received("edit_add_edge");
                var (v1, v2) = (edge["v1"].ToObject<double[]>(), edge["v2"].ToObject<double[]>());
                // The edge is 1.5 m in model units, 1.5 / 0.0254 ≈ 59.06, not the dragged distance
                // from (0, 0) to (20, -20) of about 28.28; it is checked to 6 decimals.
                Assert.Equal(1.5 / 0.0254, Math.Sqrt(v1.Zip(v2, (a, b) => (a - b) * (a - b)).Sum()), 6);
            }
            finally
            {
                (right.trigger, right.position, left.position) = (false, right_rest, left_rest);
                // Teleport is the tool the other tests expect to find selected.
                UseTool<T_Teleport>();
            }
        }
    }
}

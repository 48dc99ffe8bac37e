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
    // The dialogs as a user meets them (issue 8): the settings dialog opened from the teleport tool's
    // "configuration" icon, its Options page clicked; the message boxes the app queues.
    [Collection("scene")]
    public class DialogsTests : IClassFixture<DialogsTests.Desktop>
    {
        // a desktop on a loopback socket sending an empty model: message boxes wait until a model is loaded
        public class Desktop : IDisposable
        {
            readonly TcpClient client = new TcpClient();
            public Desktop()
            {
                SceneFixture.ConnectDesktop(client);
                foreach (var cmd in new[] {
                    new QCommand { cmd = "clearmodel", id = 190000, v = new double[] { 2, 0 }, transform = new double[] { 0, 0, 0, 1, 1, 1 } },
                    new QCommand { cmd = "modelcomplete", v = new double[] { 0 } } })
                {
                    var p = GenericThreadConnection.EncodePacket(cmd, null);
                    client.GetStream().Write(p, 0, p.Length);
                }
                Frames(20);
            }
            public void Dispose()
            {
                PopupDialogsContainer.CloseDialog<MessageBoxDialog>();
                SceneLoader.Get<NetworkConn>().ShutdownConn();
                Frames(2);
                client.Dispose();
            }
        }

        public DialogsTests(SceneFixture scene, Desktop desktop) { }

        static Controller Ctrl => Baroque.GetControllers()[1];

        static void Frames(int n)
        {
            for (int i = 0; i < n; i++) { Thread.Sleep(10); EngineLoop.RunFrame(); }
        }

        static void Click(Component c) => PopupVRInputModule.Click(c.gameObject, Ctrl);

        /* the options the page remembers once read */
        static readonly FieldInfo[] options = typeof(SettingsOptions).GetFields(BindingFlags.Static | BindingFlags.NonPublic)
                                                                     .Where(f => f.Name.StartsWith("option_")).ToArray();

        /* as a new start of the app: the settings file (with 'content' if given) read again, the options page's
         * remembered values forgotten; returns what the file held */
        static string Restart(string content = null)
        {
            string old = SceneFixture.RestartSettings(content);
            foreach (var f in options)
                f.SetValue(null, null);
            return old;
        }

        /* the teleport tool's "configuration" icon, clicked in the toolbox */
        static SettingsDialog OpenSettings()
        {
            GrayTool configuration = null;
            ToolBase.FindTool<T_Teleport>().PrepareMenuOptions((gt, parent) => configuration = gt);
            configuration.executeCmd(Ctrl);
            configuration.DestroyGrayTool();
            Frames(2);
            return PopupDialogsContainer.GetDialog<SettingsDialog>();
        }

        static SettingsOptions OpenOptionsPage()
        {
            var dlg = OpenSettings();
            var button = dlg.GetComponentsInChildren<ButtonWithTransition>().First(b => b.GetComponentInChildren<Text>().text == "Options");
            Click(button);
            Frames(2);
            return SettingsDialog.GetPage<SettingsOptions>();
        }

        [Fact]
        public void OptionsPage_ClickedOptionsAreWrittenToTheSettings_AndShownAgainAfterARestart()
        {
            object[] saved = options.Select(f => f.GetValue(null)).ToArray();
            string saved_settings = Restart("{}");
            try
            {
                MessageBox.WriteRegistry("unity_continuous_movement", "1");     // not the first start: no welcome box
                var page = OpenOptionsPage();
                Assert.True(page.pageActive && page.gameObject.activeInHierarchy);
                Assert.False(page.toolboxShowAllTools.isOn);                   // nothing saved: not all tools

                Click(page.toolboxShowAllTools);
                Click(page.toolboxWalkThroughWalls);        // walking through walls comes with continuous movement...
                Click(page.toolboxContinuousMovement);      // ...which turned off greys it out, and keeps its flag
                Frames(2);
                Assert.False(page.toolboxWalkThroughWalls.interactable);

                PopupDialogsContainer.CloseDialog<SettingsDialog>();
                Restart();
                Assert.Equal("1", MessageBox.ReadRegistry("unity_show_all_tools"));
                Assert.Equal("2", MessageBox.ReadRegistry("unity_continuous_movement"));
                page = OpenOptionsPage();
                Assert.True(page.toolboxShowAllTools.isOn);
                Assert.True(SettingsOptions.GetShowAllToolsOption());
                Assert.False(page.toolboxContinuousMovement.isOn);
                Assert.True(page.toolboxWalkThroughWalls.isOn);
            }
            finally
            {
                PopupDialogsContainer.CloseDialog<SettingsDialog>();
                Frames(2);
                SceneFixture.RestartSettings(saved_settings);        // the settings as they were for the other tests
                for (int i = 0; i < options.Length; i++)
                    options[i].SetValue(null, saved[i]);
            }
        }

        [Fact]
        public void MessageBoxes_ShowOneAtATime_AndTheButtonClickedReachesTheCaller()
        {
            for (int i = 0; i < 10; i++)        // boxes left by earlier tests
            {
                PopupDialogsContainer.CloseDialog<MessageBoxDialog>();
                Frames(1);
            }
            var nc = SceneLoader.Get<NetworkConn>();
            bool? answer = null;
            int oks = 0;
            nc.ShowMessageBox("Delete?", false, "Delete the layer and its geometry?", (ctrl, yes) => answer = yes);
            nc.ShowMessageBox("Error", true, "Failed to save file", null, ctrl => oks++);
            Frames(5);
            var box = PopupDialogsContainer.GetDialog<MessageBoxDialog>();
            Assert.Equal("Delete?", box.titleText.text);                   // the second waits
            Assert.True(box.yesButton.gameObject.activeSelf && box.noButton.gameObject.activeSelf && !box.okButton.gameObject.activeSelf);

            Click(box.noButton);
            Assert.False(answer);
            Frames(3);
            box = PopupDialogsContainer.GetDialog<MessageBoxDialog>();
            Assert.Equal("Error", box.titleText.text);                     // the next one, after the first closed
            Assert.Equal(MessageBoxDialog.RED, box.background.color);
            Assert.False(box.yesButton.gameObject.activeSelf);

            Click(box.okButton);
            Assert.Equal(1, oks);
            Frames(3);
            Assert.Null(PopupDialogsContainer.GetDialog<MessageBoxDialog>());
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using BaroqueUI;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using VRSketch4.Dialog;
using Xunit;
using static VRSketch.Tests.DialogsTests;

namespace VRSketch.Tests
{
    // The 3D Warehouse page as a user meets it, its keyboard typing into the search field: WWW's requests for
    // the outside warehouse go to the local services, where the cloud stand-in serves the models of a folder.
    [Collection("scene")]
    public class WarehouseTests : IClassFixture<DialogsTests.Desktop>
    {
        readonly TcpClient desktop;
        public WarehouseTests(SceneFixture scene, DialogsTests.Desktop d) { desktop = d.client; }

        [Fact]
        public void SearchShowsSuggestions_PagesOfMatchingModelsWithThumbnails_NothingForNoMatch_AndAPlacedOneIsDownloaded()
        {
            string dir = Directory.CreateTempSubdirectory("warehouse").FullName;
            foreach (var name in new[] { "garden chair", "office chair", "rocking chair", "table" })
                File.WriteAllText(Path.Combine(dir, name + ".json"), name);
            File.WriteAllBytes(Path.Combine(dir, "office chair.png"), new Texture2D(2, 2).EncodeToJPG(90));
            // Port 0 gets a free loopback port; the listener is stopped so the cloud server can
            // bind it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            using var server = new CloudServer.CloudServer(port, dir, false) { Warehouse = new CloudServer.Warehouse(dir, 2) };
            // Kept and restored in finally, so other tests in the scene collection don't reach
            // this server.
            string local_services = WWW.localServices;
            WWW.localServices = "http://127.0.0.1:" + port;
            try
            {
                var page = OpenPage<SettingsWarehouse>("3D Warehouse");
                void Keys(string keys) { foreach (var k in keys.Split(' ')) Click(page.keyboardBox.Find(k)); }
                string[] Texts(Transform t) => t.GetComponentsInChildren<Text>().Where(x => x.name == "Text").Select(x => x.text).ToArray();
                GraphicWithClick[] Items() => page.contentRtr.GetComponentsInChildren<GraphicWithClick>().Where(g => g.name.StartsWith("ModelItem")).ToArray();
                // Waits up to 300 frames, then asserts, so a page that never updates fails instead
                // of hanging.
                void Run(Func<bool> until) { for (int i = 0; i < 300 && !until(); i++) Frames(1); Assert.True(until()); }

                Keys("K-s K-o K-f K-a S28");                     // "sofa", Enter: no model
                Run(() => page.contentRtr.GetComponentInChildren<Button>() != null);
                Assert.Empty(Items());

                Click(page.searchInputField);                   // back to the keyboard: "ch" shows the chairs' names
                Keys("K-clear K-c K-h");
                // The three chair names come before a fourth text; "table" doesn't match "ch".
                Run(() => Texts(page.suggestionsRect).Length == 4);
                Assert.Equal(new[] { "garden chair", "office chair", "rocking chair" }, Texts(page.suggestionsRect).Take(3));
                Keys("S28");                                    // a first page of two, then the third after "more..."
                Run(() => Items().Length == 2 && Items()[1].GetComponentInChildren<RawImage>().texture != null);
                Assert.Null(Items()[0].GetComponentInChildren<RawImage>().texture);      // no thumbnail in the folder
                Click(page.contentRtr.GetComponentsInChildren<Button>().Single());
                Run(() => Items().Length == 3);
                Assert.Equal(new[] { "garden chair", "office chair", "rocking chair" }, Items().Select(i => Texts(i.transform)[0]));

                Click(Items()[2]);                              // placed with a trigger click: the desktop gets its URL
                Frames(3);
                DeviceState.right.trigger = true; Frames(3); DeviceState.right.trigger = false; Frames(3);
                // A missing download command makes the read time out instead of blocking the test.
                desktop.ReceiveTimeout = 5000;
                var reader = new BinaryReader(desktop.GetStream());
                JObject op;
                do
                {
                    // Each message is an Int32 length, that many bytes of UTF-8 JSON, then
                    // "rawlength" raw bytes to skip.
                    op = JObject.Parse(Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32())));
                    reader.ReadBytes((int?)op["rawlength"] ?? 0);
                } while ((string)op["cmd"] != "edit_download_model");
                // Each model file holds its own name, so this proves the URL serves the clicked
                // model.
                Assert.Equal("rocking chair", new HttpClient().GetStringAsync((string)op["model_url"]).Result);
            }
            finally
            {
                WWW.localServices = local_services;
                // Closed so the next test in the scene starts without this dialog open.
                PopupDialogsContainer.CloseDialog<SettingsDialog>();
                Frames(2);
                Directory.Delete(dir, true);
            }
        }
    }
}

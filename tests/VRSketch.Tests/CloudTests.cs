/*
 * Two end-to-end tests drive the app's NetworkConn against an in-process CloudServer on a free
 * loopback port, with plain WebSockets playing the other parties. The first test visits a cloud
 * model served from a one-packet .qstream file. It then checks the other player's arrival, rename,
 * echoed pose, name tag, forced mute, section plane and rally. The second runs a collaboration
 * session in which one socket hosts the model and another joins it. Every wait goes through Run,
 * which advances EngineLoop frames until a condition holds, so the app's network state only moves
 * while frames run.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BaroqueUI;
using Newtonsoft.Json.Linq;
using UnityEngine;
using VRSketch4;
using VRSketch4.Player;
using VRSketch4.Dialog;
using VRSketchCloud;
using WebSocketSharp;
using Xunit;
using Object = UnityEngine.Object;

namespace VRSketch.Tests
{
    // A cloud model visited through the app's NetworkConn.LoadRemoteModel, its cloud_base_url setting pointing at
    // the stand-in cloud server on 127.0.0.1; the other player is a plain WebSocket.  The MultiPlayer, its ghosts'
    // name tags and its voice child are the Player's (PlayerScene).
    [Collection("scene")]
    public class CloudTests
    {
        [Fact]
        public void CloudModelDownloadsAndFollowsTheOtherPlayer()
        {
            var nc = SceneLoader.Get<NetworkConn>();
            int port = FreePort();
            // The model key comes from the port, so port 50123 gives key m50123, the file
            // m50123.qstream and the URL path /m/m50123.
            string models = Directory.CreateTempSubdirectory("cloud").FullName, key = "m" + port;
            // The served file holds a single encoded packet: a model_filename command naming
            // demo.skp, with no payload. The wait below passes once the app has read that name.
            File.WriteAllBytes(Path.Combine(models, key + ".qstream"),
                GenericThreadConnection.EncodePacket(new QCommand { cmd = "model_filename", name = "demo.skp" }, null));
            // With using var, the server is disposed when the method ends, after the finally block
            // has shut our connection down.
            using var server = new CloudServer.CloudServer(port, models, true);
            bool voice = false;     // the voice client joined the relay
            // The hook only ever sets the flag to true, so a later log line cannot clear it once
            // the voice client has joined.
            Application.LogCallback on_log = (text, stack, type) => voice |= text == "DSound connected";
            Application.logMessageReceivedThreaded += on_log;
            var model = SceneLoader.Get<Model>();
            string base_url = nc.cloud_base_url;
            try
            {
                nc.cloud_base_url = "http://127.0.0.1:" + port;
                nc.LoadRemoteModel(nc.cloud_base_url + "/m/" + key);
                Run(() => model.filename == "demo.skp");     // the compressed model stream, unpacked
                Run(() => DeviceCommands.Screen().Contains("text  DownloadPanel/Canvas/text: network speed: "));
                var cloud = Object.FindObjectOfType<CloudNetworking>();
                var mp = ((IMultiPlayerNetworking)cloud).GetMultiPlayer();

                // The OnMessage handler runs on the WebSocket's thread while the test thread
                // reads, so both collections are concurrent.
                var texts = new ConcurrentQueue<JObject>();
                var poses = new BlockingCollection<byte[]>();
                using var other = new WebSocket("ws://127.0.0.1:" + port);
                bool model_block = false;    // the binary after a "zexec" is the model, the others are positions
                other.OnMessage += (s, e) =>
                {
                    if (e.IsBinary && !model_block)
                        poses.Add(e.RawData);
                    else if (!e.IsBinary)
                        texts.Enqueue(JObject.Parse(e.Data));
                    // This is recomputed after every message, so only the one binary right after a
                    // zexec text is kept out of poses. For a binary message the && stops before
                    // texts.Last() is read.
                    model_block = !e.IsBinary && (string)texts.Last()["cmd"] == "zexec";
                };
                other.Connect();
                other.Send("{\"cmd\":\"hello\",\"username\":\"Zoë\",\"color\":255,\"flags\":2}");
                other.Send("{\"cmd\":\"visit_model\",\"key\":\"" + key + "\"}");
                Run(() => mp.num_other_connected_players == 1);
                var (id, them) = mp.EnumOtherPlayers().Single();
                // Colour 255 arrives as Color.red, and 16711680 (0xFF0000) later arrives as
                // Color.blue, so red sits in the integer's low byte.
                Assert.Equal(("Zoë", Color.red), (them.user_name, them.avatar_color));
                JObject us = null;
                // The connected message the other socket gets describes us: its name is our user
                // name, and its id is what force_mute targets later.
                Run(() => (us = texts.FirstOrDefault(m => (string)m["cmd"] == "connected")) != null);
                Assert.Equal(MultiPlayer.MyUserName, (string)us["name"]);
                Run(() => voice);

                other.Send("{\"cmd\":\"rename_player\",\"username\":\"Zed\",\"color\":16711680,\"flags\":3}");
                Run(() => them.user_name == "Zed");
                Assert.Equal((Color.blue, 3), (them.avatar_color, them.flags));

                // our pose goes out relative to the model; sent back as theirs, their headset shows where our head is
                model.transform.localScale = Vector3.one * 2f;
                // Scale 2, an offset and a 30° turn mean an echoed pose only lands on our head if
                // the model transform is applied one way when sending and undone when receiving.
                model.transform.position = new Vector3(1f, 0f, -3f);
                model.transform.rotation = Quaternion.Euler(0f, 30f, 0f);
                DeviceState.headPosition = new Vector3(0.5f, 1.6f, 2f);
                DeviceState.headRotation = Quaternion.Euler(0f, 90f, 0f);
                EngineLoop.RunFrame();
                Transform ghost = null;     // (it glides there in 0.1 s; poses sent before the move come back first)
                Run(() =>
                {
                    // Each attempt sends a fresh pose and echoes every pose received so far, with
                    // its first four bytes cut off, as if the other player had sent it.
                    cloud.SendPositionUpdate();
                    while (poses.TryTake(out byte[] pose))
                        other.Send(pose.AsSpan(4).ToArray());
                    // This passes once the ghost's first child is active and within 1 mm and 0.1°
                    // of our own head. Earlier poses may still be gliding, which is why the loop
                    // repeats.
                    return (ghost = model.transform.Find("Player " + id)) != null && ghost.childCount > 0 && (ghost = ghost.GetChild(0)).gameObject.activeInHierarchy
                           && Vector3.Distance(DeviceState.headPosition, ghost.position) < 1e-3f && Quaternion.Angle(DeviceState.headRotation, ghost.rotation) < 0.1f;
                });

                Run(() => DeviceCommands.Screen().Contains("text  dialogPrefab(Clone)/Canvas/Text: Zed"));     // its name tag

                // a force_mute received mutes us, which they see; rally and our section plane reach them, theirs us
                other.Send("{\"cmd\":\"force_mute\",\"id\":" + us["id"] + ",\"done\":1}");
                Run(() =>
                {
                    cloud.SendPositionUpdate();
                    // The wait needs our voice sending stopped and a rename_player from us whose
                    // done has bit 1 set. For example, done 3 passes and done 2 does not.
                    return !mp.IsSendingVoiceData && texts.Any(m => (string)m["cmd"] == "rename_player" && ((int)m["done"] & 1) == 1);
                });
                mp.IsSendingVoiceData = true;
                other.Send("{\"cmd\":\"shared_data\",\"name\":\"section_plane\",\"param\":[0,1,0,0,0,1]}");
                Run(() => T_SectionPlane.GotSectionPlane());
                T_SectionPlane.EraseSectionPlane();
                SettingsCollaborators.RallyToMe();
                Run(() => texts.Any(m => (string)m["cmd"] == "teleport") && texts.Any(m => (string)m["name"] == "section_plane"));

                other.Close();
                Run(() => mp.num_other_connected_players == 0 && !mp.EnumOtherPlayers().Any());
            }
            finally
            {
                // Cleanup runs in this order: the log hook and section plane, then the connection,
                // then the URL, model transform and head pose the scene shares with other tests,
                // and last the temp folder.
                Application.logMessageReceivedThreaded -= on_log;
                T_SectionPlane.EraseSectionPlaneNoImmediateUpdate();
                nc.ShutdownConn();
                nc.cloud_base_url = base_url;
                Model.SetNoTransform(model.transform);
                DeviceState.headPosition = new Vector3(0f, 1.7f, 0f);
                DeviceState.headRotation = Quaternion.identity;
                Directory.Delete(models, true);
            }
        }

        // A collaboration session: the host desktop and a second player are plain WebSockets on the stand-in server.
        [Fact]
        public void CollaborationSessionRelaysTheHostsModelTheEditsAndTheOtherPlayer()
        {
            var nc = SceneLoader.Get<NetworkConn>();
            var model = SceneLoader.Get<Model>();
            int port = FreePort();
            using var server = new CloudServer.CloudServer(port, ".", false);
            string base_url = nc.cloud_base_url;
            try
            {
                nc.cloud_base_url = "http://127.0.0.1:" + port;
                var host_in = new BlockingCollection<byte[]>();
                var host_events = new ConcurrentQueue<JObject>();
                using var host = Peer(port, host_in, host_events, "{\"cmd\":\"host_session\",\"key\":\"C42\"}");
                nc.LoadRemoteModel("multiedit:C42");
                Run(() => host_events.Any(m => (string)m["cmd"] == "connected"));
                int me = (int)host_events.Single()["id"];
                // Each packet the host sends is our id as four bytes followed by one encoded
                // command: clearmodel, then the filename, then modelcomplete.
                foreach (var cmd in new[] { new QCommand { cmd = "clearmodel", id = 190000, v = new double[] { 1, 0 }, transform = new double[6] },
                                            new QCommand { cmd = "model_filename", name = "collab.skp" }, new QCommand { cmd = "modelcomplete", v = new double[1] } })
                    host.Send(BitConverter.GetBytes(me).Concat(GenericThreadConnection.EncodePacket(cmd, null)).ToArray());
                Run(() => model.filename == "collab.skp" && Object.FindObjectOfType<CollabCode>().codeText.text == "C42");

                nc.ExecuteOperations(new List<object> { new T_Pencil.KAddEdge() });     // our edit reaches the host
                bool edit = false;
                // Run calls the condition once more after its loop, when the queue may already be
                // empty. The edit || latch keeps a match found earlier counted.
                Run(() => edit || (edit = host_in.TryTake(out byte[] d) && BitConverter.ToInt32(d) == me && (string)Packet(d.AsSpan(4).ToArray()).json["cmd"] == "edit_add_edge"));

                // a second player: our pose reaches it inside the host's stream; sent back as its own, it is its ghost, with its name
                var other_in = new BlockingCollection<byte[]>();
                using var other = Peer(port, other_in, new ConcurrentQueue<JObject>(),
                                       "{\"cmd\":\"hello\",\"username\":\"Zoë\"}", "{\"cmd\":\"visit_model\",\"key\":\"multiedit:C42\"}");
                nc.IsConnectedMultiplayer(out IMultiPlayerNetworking session);
                var mp = session.GetMultiPlayer();
                Run(() => mp.num_other_connected_players == 1);
                int them = mp.EnumOtherPlayers().Single().Key;
                Run(() =>
                {
                    while (other_in.TryTake(out byte[] d))
                        other.Send(GenericThreadConnection.EncodePacket(new KSimpleCommand(""), Packet(d).raw.AsSpan(4).ToArray()));
                    // With ?., a missing ghost gives a null count, and null > 0 is false, so the
                    // wait continues.
                    return model.transform.Find("Player " + them)?.childCount > 0 && Object.FindObjectsOfType<UnityEngine.UI.Text>().Any(t => t.text == "Zoë");
                });

                nc.LoadRemoteModel("multiedit:C43");
                Run(() => PopupDialogsContainer.GetDialog<MessageBoxDialog>()?.titleText.text == "Invalid collaboration code");
                PopupDialogsContainer.CloseDialog<MessageBoxDialog>();
            }
            finally
            {
                nc.ShutdownConn();
                nc.cloud_base_url = base_url;
            }
        }

        static WebSocket Peer(int port, BlockingCollection<byte[]> binary, ConcurrentQueue<JObject> texts, params string[] send)
        {
            var ws = new WebSocket("ws://127.0.0.1:" + port);
            ws.OnMessage += (s, e) => { if (e.IsBinary) binary.Add(e.RawData); else texts.Enqueue(JObject.Parse(e.Data)); };
            ws.Connect();
            foreach (var m in send)
                ws.Send(m);
            return ws;
        }

        /// <summary>
        /// This splits a message laid out as a four-byte length n, then n bytes of UTF-8 JSON, then
        /// raw bytes. With n = 30, the JSON is bytes 4 to 33 and raw starts at byte 34.
        /// </summary>
        static (JObject json, byte[] raw) Packet(byte[] data)
        {
            int n = BitConverter.ToInt32(data);
            return (JObject.Parse(System.Text.Encoding.UTF8.GetString(data, 4, n)), data.AsSpan(4 + n).ToArray());
        }

        /// <summary>
        /// Binding port 0 lets the OS pick a free loopback port. The listener is stopped so the
        /// CloudServer can bind that same number.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// This polls for up to 500 frames with 10 ms sleeps, at least about 5 s, then asserts the
        /// condition once more. Side effects in the condition run again in that last check, and a
        /// condition that held only briefly fails.
        /// </summary>
        static void Run(Func<bool> until)
        {
            for (int i = 0; i < 500 && !until(); i++)
            {
                EngineLoop.RunFrame();
                Thread.Sleep(10);
            }
            Assert.True(until());
        }
    }
}

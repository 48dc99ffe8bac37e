/*
 * Tests the desktop link end to end: each test gets a fresh loopback pair from the constructor, a
 * TcpClient playing the desktop and a TestConnection wrapping the accepted socket, and Dispose
 * shuts both down. Tests write packets built by EncodePacket on the client stream and poll the
 * connection's command queue with WaitFor, or read the connection's replies from that stream as
 * frames of a 32-bit length, UTF-8 JSON and then as many raw bytes as its rawlength field gives.
 * The last two tests call ReadPacket and QEntity directly on in-memory data, with no socket.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using VRSketch4;
using Xunit;

namespace VRSketch.Tests
{
    // The desktop link: GenericThreadConnection over a real loopback socket, and its framing.
    public class LinkTests : IDisposable
    {
        /// <summary>
        /// Connection that also records every outbound packet string, so a test can count and
        /// inspect what was sent.
        /// </summary>
        class TestConnection : GenericThreadConnection
        {
            /// <summary>
            /// Guarded by a lock on itself both where it is filled and where a test reads it.
            /// </summary>
            public readonly List<string> logged = new List<string>();
            /// <summary>
            /// The early flag is passed straight to Start and selects the early message mode used
            /// in EarlyMessageModeServesCachedData.
            /// </summary>
            public TestConnection(Socket socket, bool early) { Start(new SocketBinaryConnection(socket), early); }
            protected override void LogOutboundPacket(string s) { lock (logged) logged.Add(s); }
        }

        readonly TcpClient desktop;          // the plug-in's end
        readonly TestConnection conn;        // the app's end

        public LinkTests() : this(false) { }

        /// <summary>
        /// Port 0 lets the system pick a free port; the client connects first so AcceptSocket finds
        /// the pending connection, and the listener is stopped after since only this one connection
        /// is needed.
        /// </summary>
        LinkTests(bool early_message_mode)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            desktop = new TcpClient();
            desktop.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            conn = new TestConnection(listener.AcceptSocket(), early_message_mode);
            listener.Stop();
        }

        public void Dispose()
        {
            conn.Shutdown();
            desktop.Dispose();
        }

        /// <summary>
        /// Polls up to 500 times with 10 ms sleeps, about 5 seconds, returning the first non-null
        /// result; GetCommand gives null while no command is queued.
        /// </summary>
        static T WaitFor<T>(Func<T> get) where T : class
        {
            for (int i = 0; i < 500; i++)
            {
                var result = get();
                if (result != null) return result;
                Thread.Sleep(10);
            }
            throw new TimeoutException();
        }

        [Fact]
        public void ModelStreamArrivesInOrderWithRawBlocks()
        {
            var entities = new byte[5000];
            new Random(1).NextBytes(entities);
            var stream = new (QCommand cmd, byte[] raw)[]
            {
                (new QCommand { cmd = "clearmodel", id = 190000, v = new double[] { 1, 0 } }, null),
                (new QCommand { cmd = "materials", names = new[] { "red", "wood" } }, null),
                (new QCommand { cmd = "setentities", id = 0, transform = new double[] { 0, 0, 0, 10, 20, 30 } }, entities),
                (new QCommand { cmd = "texture", name = "wood" }, new byte[] { 1, 2, 3 }),
                (new QCommand { cmd = "modelcomplete", v = new double[] { 1 } }, null),
            };
            var bytes = stream.SelectMany(p => GenericThreadConnection.EncodePacket(p.cmd, p.raw)).ToArray();
            var net = desktop.GetStream();
            // The first write stops at byte 3000, inside the 5000-byte raw block of the third
            // packet, so the reader has to join a packet split across two reads.
            net.Write(bytes, 0, 3000);           // split across writes, inside a packet
            Thread.Sleep(20);
            net.Write(bytes, 3000, bytes.Length - 3000);

            foreach (var (sent, raw) in stream)
            {
                var got = WaitFor(conn.GetCommand);
                Assert.Equal(sent.cmd, got.cmd);
                Assert.Equal(sent.id, got.id);
                Assert.Equal(sent.v, got.v);
                Assert.Equal(sent.names, got.names);
                Assert.Equal(sent.transform, got.transform);
                // A packet sent without raw data arrives with an empty array, not null.
                Assert.Equal(raw ?? Array.Empty<byte>(), got._rawdata);
            }
            // All five commands were consumed in order and nothing extra was queued.
            Assert.Null(conn.GetCommand());
            Assert.False(conn.IsDisconnected());
        }

        [Fact]
        public void DisconnectIsSeen()
        {
            // Closing the desktop end makes the connection queue a command named "disconnected".
            desktop.Client.Shutdown(SocketShutdown.Both);
            desktop.Close();
            var got = WaitFor(conn.GetCommand);
            Assert.Equal("disconnected", got.cmd);
            Assert.True(conn.IsDisconnected());
        }

        [Fact]
        public void ToolOperationsAreWrittenAsTheDesktopReadsThem()
        {
            // The test checks that KeepSelected yields a packet with keep_selected 1 while erase
            // itself keeps 0.
            var erase = KApplyGeometry.Prebuild("Erase");
            // Vec3a turns metres with Y up into inches with Z up: (0.0254, 0.0508, -0.0254)
            // becomes (1, -1, 2), that is (x, -z, y) divided by 0.0254.
            var hud = new Vector3d(0.0254, 0.0508, -0.0254);    // metres, Y up
            conn.SendObjs(new List<object> { new KSimpleCommand("edit_delete"), erase.KeepSelected });
            conn.SendObj(new KPositionMsg { m = new float[] { 0 }, v = KApplyGeometry.Vec3a(hud) }, new byte[] { 9, 8 });

            var reader = new BinaryReader(desktop.GetStream());
            // Reads one frame: a length read by BinaryReader, that many bytes of JSON, then
            // rawlength raw bytes, or none when the field is absent.
            JObject Next(out byte[] raw)
            {
                int n = reader.ReadInt32();
                var json = JObject.Parse(Encoding.UTF8.GetString(reader.ReadBytes(n)));
                raw = reader.ReadBytes((int?)json["rawlength"] ?? 0);
                return json;
            }
            Assert.Equal(@"{""cmd"":""edit_delete""}", Next(out var raw1).ToString(Newtonsoft.Json.Formatting.None));
            Assert.Empty(raw1);
            var apply = Next(out _);
            Assert.Equal("apply_geometry", (string)apply["cmd"]);
            Assert.Equal("Erase", (string)apply["name"]);
            Assert.Equal(1, (int)apply["keep_selected"]);
            Assert.Equal(0, erase.keep_selected);                 // the prebuilt one is unchanged
            var pos = Next(out var raw3);
            Assert.Equal(new double[] { 1, -1, 2 }, pos["v"].ToObject<double[]>());   // inches, Z up
            Assert.Equal(new byte[] { 9, 8 }, raw3);

            // One log entry per packet, so the two packets of SendObjs and the one of SendObj give
            // three.
            lock (conn.logged)
                Assert.Equal(3, conn.logged.Count);
            Assert.Contains("edit_delete", conn.logged[0]);
        }

        [Fact]
        public void EarlyMessageModeServesCachedData()
        {
            // A second instance in early message mode, disposed by using; the instance xUnit
            // created for this test stays in normal mode.
            using var t = new LinkTests(true);
            var net = t.desktop.GetStream();
            void Send(object obj, byte[] raw) { var p = GenericThreadConnection.EncodePacket(obj, raw); net.Write(p, 0, p.Length); }
            string Received() => JObject.Parse(ReadJson(net)).ToString(Newtonsoft.Json.Formatting.None);
            // A random 20-byte hash gives a fresh cache entry each run; the cache payload is that
            // hash followed by the JSON of the cached command, and the entry's file, named by the
            // hash in hex, is deleted at the end.
            var hash = new byte[20];
            new Random().NextBytes(hash);
            var cache = hash.Concat(Encoding.UTF8.GetBytes(@"{""cmd"":""texture"",""name"":""wood""}")).ToArray();
            var pixels = new byte[] { 5, 6, 7 };

            // In early mode the connection sends this request as soon as it starts; an unknown
            // hash in a "cache" packet makes it ask again, and the "fcache" reply's raw bytes
            // become the raw data of the cached texture command.
            Assert.Equal(@"{""cmd"":""fcache"",""get"":0}", Received());
            Send(new QCommand { cmd = "cache" }, cache);                  // not cached yet: asked for
            Assert.Equal(@"{""cmd"":""fcache"",""get"":0}", Received());
            Send(new QCommand { cmd = "fcache" }, pixels);
            var got = WaitFor(t.conn.GetCommand);
            Assert.Equal(("texture", "wood"), (got.cmd, got.name));
            Assert.Equal(pixels, got._rawdata);

            Send(new QCommand { cmd = "cache" }, cache);                  // now served from the cache
            Assert.Equal(pixels, WaitFor(t.conn.GetCommand)._rawdata);
            t.conn.StopEarlyMessageMode();
            Send(new QCommand { cmd = "modelcomplete" }, null);
            Assert.Equal("modelcomplete", WaitFor(t.conn.GetCommand).cmd);
            Assert.Equal(@"{""cmd"":""fcache"",""skip"":1}", Received());   // the skipped one, reported at the end
            File.Delete(Path.Combine(UnityEngine.Application.persistentDataPath, "lcache",
                                     string.Concat(hash.Select(b => b.ToString("x2")))));
        }

        /// <summary>
        /// Reads only the length-prefixed JSON part of a frame.
        /// </summary>
        static string ReadJson(Stream net)
        {
            var reader = new BinaryReader(net);
            return Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
        }

        [Fact]
        public void ReadPacketEndAndTruncation()
        {
            var packet = GenericThreadConnection.EncodePacket(new KWarning { html_text = "hi" }, new byte[] { 1, 2, 3 });
            // Zero bytes read gives null; a packet cut anywhere, after 2 bytes of its length or
            // one byte short of its raw data, throws EndOfStreamException.
            Assert.Null(GenericThreadConnection.ReadPacket(new MemoryStream()));
            Assert.Throws<EndOfStreamException>(() => GenericThreadConnection.ReadPacket(new MemoryStream(packet, 0, 2)));
            Assert.Throws<EndOfStreamException>(() => GenericThreadConnection.ReadPacket(new MemoryStream(packet, 0, packet.Length - 1)));
            var whole = new MemoryStream(packet);
            Assert.Equal("warning", GenericThreadConnection.ReadPacket(whole).cmd);
            Assert.Null(GenericThreadConnection.ReadPacket(whole));
        }

        [Fact]
        public void EntityBlocksAreDecoded()
        {
            // two edges and a face with a hole, as the Rhino plug-in's Serializer writes them
            var d = new List<double>();
            void Block(int kind, int id, params double[] entries)
            {
                // Header word: kind in the low 10 bits plus the block length in doubles shifted by
                // 10, counting the header and id; six entries give 1 + (8 << 10) = 8193.
                d.Add(kind + ((entries.Length + 2) << 10)); d.Add(id); d.AddRange(entries);
            }
            // Edge 1 from (0,0,0) to (10,0,0) in inches.
            Block(1, 1, 0, 0, 0, 10, 0, 0);
            Block(1 | 32, 2, 10, 0, 0, 10, 20, 0);                          // hidden
            // A face block whose loops read back below as {1, -2} and then {7}, the second flagged
            // as the last.
            Block(5, 3, 0, 0, 1, 4, 5, 1, -2, 0.5, 7, 0);
            var raw = d.SelectMany(BitConverter.GetBytes).ToArray();

            var q = new QEntity();
            int pos = 0;
            Assert.Equal(1, q.ParseNext(raw, ref pos));
            // Index 3 counts from the first entry after the id, so it reads the second end point;
            // 10 inches become 0.254 m.
            Assert.Equal(new Vector3d(10 * 0.0254, 0, 0), q.ExtractVector(raw, 3));
            Assert.Equal(1, q.ParseNext(raw, ref pos));
            Assert.Equal(32, q.flags & 32);
            // The input point (10, 20, 0) with Z up becomes (0.254, 0, 0.508) with Y up.
            Assert.Equal(new Vector3d(10 * 0.0254, 0, 20 * 0.0254), q.ExtractVector(raw, 3));   // Z up => Y up
            Assert.Equal(5, q.ParseNext(raw, ref pos));
            Assert.Equal(raw.Length, pos);
            Assert.Equal(3, q.id);
            Assert.Equal(5, q.ExtractInt(raw, 4));
            int loop = q.GetFirstLoopPosition();
            Assert.Equal(new[] { 1, -2 }, q.FaceNextLoop(raw, ref loop, out bool eol));
            Assert.False(eol);
            Assert.Equal(new[] { 7 }, q.FaceNextLoop(raw, ref loop, out eol));
            Assert.True(eol);

            // Byte offset 64 is the ninth double, the second block's header; 33 is kind 1 with
            // flag 32 and a length field of 0, which ParseNext rejects with FormatException.
            Buffer.BlockCopy(BitConverter.GetBytes(33.0), 0, raw, 8 * 8, 8);   // second block: length 0
            pos = 0;
            q.ParseNext(raw, ref pos);
            Assert.Throws<FormatException>(() => q.ParseNext(raw, ref pos));
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Rhino;
using Rhino.Geometry;
using RhinoHost;
using VRSketchRhino;
using Xunit;
using QCommand = VRSketch4.QCommand;

namespace VRSketch.Tests
{
    [Collection("scene")]
    public class RhinoTests
    {
        static void Near(double[] expected, double[] actual)
        {
            Assert.Equal(expected.Length, actual.Length);
            for (int i = 0; i < expected.Length; i++)
                Assert.Equal(expected[i], actual[i], 9);
        }

        // The entity blocks of a raw block: header (type + length << 10, id), then the entity's doubles (to 9 decimals).
        static List<(int type, int id, double[] data)> Blocks(byte[] raw)
        {
            var d = new double[raw.Length / 8];
            Buffer.BlockCopy(raw, 0, d, 0, raw.Length);
            var result = new List<(int, int, double[])>();
            for (int i = 0; i < d.Length;)
            {
                long h = (long)d[i];
                result.Add(((int)(h & 1023), (int)d[i + 1], d[(i + 2)..(i + (int)(h >> 10))].Select(x => Math.Round(x, 9)).ToArray()));
                i += (int)(h >> 10);
            }
            return result;
        }

        // The edge block between two points given in inches (either direction); its id is negative when reversed.
        static (int type, int id) Edge(List<(int type, int id, double[] data)> blocks, double[] p, double[] q)
        {
            foreach (var b in blocks.Where(b => (b.type & 0x1f) == 1))
            {
                if (b.data.SequenceEqual(p.Concat(q))) return (b.type, b.id);
                if (b.data.SequenceEqual(q.Concat(p))) return (b.type, -b.id);
            }
            return (0, 0);
        }

        static Mesh MeshOf(string json) => (Mesh)Program.ReadDocument("{\"objects\":[{\"mesh\":" + json + "}]}").Objects.First().Geometry;

        class Capture : Connection
        {
            public List<(QCommand cmd, byte[] raw)> sent = new List<(QCommand, byte[])>();
            public override void Send(QCommand command, byte[] rawdata = null) => sent.Add((command, rawdata));
            public override void Flush() { }
            public override void Close() { }
        }

        [Fact]
        public void VRSketchCommand_SendsTheExampleDocumentToTheListener()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs/Rhino/Host/doc.json")))
                dir = Path.GetDirectoryName(dir);
            VRSketch4.Player.PlayerScene.ReleasePort();     // the plug-in's port, from the scene's app
            var listener = new TcpListener(IPAddress.Loopback, VRSketch4.Player.PlayerScene.PORT);
            listener.Start();
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:1");  // the update check stays on this machine (and fails)
            Program.LoadPlugIn("VRSketchRhino");
            RhinoDoc.ActiveDoc = Program.ReadDocument(File.ReadAllText(Path.Combine(dir, "stubs/Rhino/Host/doc.json")));

            Assert.True(RhinoApp.RunScript("VRSketch", false));
            using (var client = listener.AcceptTcpClient())
            {
                var stream = client.GetStream();
                stream.ReadTimeout = 10000;
                var got = new List<QCommand>();
                while (got.Count == 0 || got[^1].cmd != "texturescomplete")
                    got.Add(VRSketch4.GenericThreadConnection.ReadPacket(stream));

                Assert.Equal(new[] { "clearmodel", "materials", "material", "material", "start_update", "setentities", "setentities",
                                     "modelcomplete", "setconfig", "texture", "texturescomplete" }, got.Select(c => c.cmd));
                Near(new double[] { 0, 0, 0, 250 / 2.54, 110 / 2.54, 100 / 2.54 }, got[0].transform);   // bounding box, cm -> inches
                Assert.Equal(got[1].names, new[] { got[2].name, got[3].name });
                Assert.Equal(("Checker", 2, 2), (got[3].material_def.display_name, got[3].material_def.pixel_width, got[3].material_def.pixel_height));
                Assert.Equal(new[] { 0, 1 }, new[] { got[5].id, got[6].id });
                // the model's two instances of block 1, the first moved by 200 cm along x
                var instances = Blocks(got[5]._rawdata).Where(b => b.type == 3).ToList();
                Assert.Equal(2, instances.Count);
                Near(new double[] { 1, -1, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 200 / 2.54, 0, 0, 1 }, instances[0].data);
                // texture: top row first, B G R A
                Assert.Equal(got[3].name, got[9].name);
                Assert.Equal(new byte[] { 0, 0, 255, 255, 0, 255, 0, 255, 255, 0, 0, 255, 255, 255, 255, 128 }, got[9]._rawdata);
            }

            listener.Stop();
            Assert.False(RhinoApp.RunScript("VRSketch", false));   // nobody listens: the command fails, and says so
        }

        [Fact]
        public void SerializeMesh_Rules()
        {
            double[] P(double x, double y) => new[] { x, y, 0.0 };
            // millimetres: 254 mm = 10 inches. A quad, a triangle welded to its edge 1-2, a triangle with its own
            // vertices (5, 6) on the quad's edge 2-3 (so that edge is unwelded).
            var s = new Serializer(0.001);
            s.SerializeMesh(MeshOf("{\"vertices\":[[0,0,0],[254,0,0],[254,254,0],[0,254,0],[508,127,0],[0,254,0],[254,254,0],[127,508,0]]," +
                                   "\"faces\":[[0,1,2,3],[1,4,2],[6,7,5]]}"), 0, 0);
            var b = Blocks(s.GetBytes());
            Assert.Equal(8, b.Count(x => x.type == 1 || x.type == 0x21));   // 4 + 2 + 2: each shared edge once
            var faces = b.Where(x => x.type == 5).ToList();
            Assert.Equal(new double[] { 0, 0, 1, 0, 0 }, faces[0].data[..5]);
            var e01 = Edge(b, P(0, 0), P(10, 0));
            var e12 = Edge(b, P(10, 0), P(10, 10));
            var e23 = Edge(b, P(10, 10), P(0, 10));
            Assert.Equal(new double[] { e01.id, e12.id, e23.id, Edge(b, P(0, 10), P(0, 0)).id, 0 }, faces[0].data[5..]);
            Assert.Equal(new double[] { Edge(b, P(10, 0), P(20, 5)).id, Edge(b, P(20, 5), P(10, 10)).id, -e12.id, 0 }, faces[1].data[5..]);
            Assert.Equal(-e23.id, faces[2].data[^2]);
            Assert.Equal((1, 0x21, 1), (e01.type, e12.type, e23.type));   // naked: shown; welded: hidden; unwelded: shown

            // textured quads are split on their shorter diagonal: B-D here, A-C in the second (the diagonal is hidden)
            foreach (var (vertices, a, c) in new[] { ("[0,0,0],[254,0,0],[508,254,0],[0,254,0]", P(10, 0), P(0, 10)),
                                                      ("[0,0,0],[254,0,0],[254,254,0],[-254,254,0]", P(0, 0), P(10, 10)) })
            {
                s = new Serializer(0.001);
                s.SerializeMesh(MeshOf("{\"vertices\":[" + vertices + "],\"faces\":[[0,1,2,3]],\"uvs\":[[0,0],[1,0],[1,1],[0,1]]}"), 0, 0);
                b = Blocks(s.GetBytes());
                Assert.Equal(2, b.Count(x => x.type == (5 | 96)));
                Assert.Equal(0x21, Edge(b, a, c).type);
            }
        }

        [Fact]
        public void SerializeMesh_TextureCoordinatesDoNotDependOnTheDocumentUnits()
        {
            // one textured triangle of 2 m, in metres and in centimetres
            double[] Face(double meters_per_unit, int size)
            {
                var s = new Serializer(meters_per_unit);
                s.SerializeMesh(MeshOf("{\"vertices\":[[0,0,0],[" + size + ",0,0],[0," + size + ",0]],\"faces\":[[0,1,2]],\"uvs\":[[0,0],[2,0],[0,2]]}"), 0, 0);
                return Blocks(s.GetBytes()).Single(x => x.type == (5 | 96)).data;
            }
            Near(Face(1, 2), Face(0.01, 200));
        }

        [Fact]
        public void SendModel_InstanceTransformsAreTransposedAndConverted()
        {
            // custom units of one foot: the block's edge and the instance's translation come out in inches
            var doc = Program.ReadDocument("{\"units\":\"CustomUnits\",\"meters_per_unit\":0.3048," +
                                           "\"blocks\":[{\"name\":\"B\",\"objects\":[{\"polyline\":[[0,0,0],[1,0,0]]}]}]," +
                                           "\"objects\":[{\"block\":\"B\",\"transform\":[0,-1,0,1, 1,0,0,2, 0,0,1,0, 0,0,0,1]}]}");
            var conn = new Capture();
            Serializer.SendModel(doc, conn);
            var model = conn.sent.Single(x => x.cmd.cmd == "setentities" && x.cmd.id == 0);
            var block = conn.sent.Single(x => x.cmd.cmd == "setentities" && x.cmd.id == 1);
            Assert.Equal(new double[] { 1, -1, 0, 1, 0, 0, -1, 0, 0, 0, 0, 0, 1, 0, 12, 24, 0, 1 }, Blocks(model.raw).Single().data);
            Assert.Equal(new double[] { 0, 0, 0, 12, 0, 0 }, Blocks(block.raw).Single().data);
        }
    }
}

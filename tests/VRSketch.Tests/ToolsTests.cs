using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using UnityEngine;
using VRSketch4;
using Xunit;

namespace VRSketch.Tests
{
    // What every tool runs through: the selection, overlay lists, T_Select's pick messages going to the desktop.
    [Collection("scene")]
    public class ToolsTests : IClassFixture<ToolsTests.Desktop>
    {
        // The desktop: a loopback socket handed to the Player scene's NetworkConn, which receives a small model
        // through it (once for this class; other classes may load theirs before or after).
        public class Desktop : IDisposable
        {
            readonly TcpClient client = new TcpClient();
            public Desktop() { LoadModel(client); }
            public void Dispose() { client.Dispose(); }
        }

        static BinaryReader desktop_in;
        static NetworkStream desktop_out;

        internal static void Send(QCommand cmd, byte[] raw = null)
        {
            var p = GenericThreadConnection.EncodePacket(cmd, raw);
            desktop_out.Write(p, 0, p.Length);
            Frames(6);
        }

        internal static void Frames(int n)      // with time for the background threads (geometry, closest finder)
        {
            for (int i = 0; i < n; i++) { Thread.Sleep(20); EngineLoop.RunFrame(); }
        }

        /* the next outbound packet 'only' (or any but usage statistics, selection and headset updates) */
        internal static JObject Received(string only = null)
        {
            while (true)
            {
                var json = JObject.Parse(Encoding.UTF8.GetString(desktop_in.ReadBytes(desktop_in.ReadInt32())));
                desktop_in.ReadBytes((int?)json["rawlength"] ?? 0);
                string cmd = (string)json["cmd"];
                if (only != null ? cmd == only : !new[] { "stat", "selection", "position" }.Contains(cmd))
                    return json;
            }
        }

        internal static void Drain()
        {
            while (desktop_out.DataAvailable)
                desktop_in.ReadBytes(desktop_in.ReadInt32());
        }

        internal static byte[] Entities(params double[][] blocks)
        {
            return blocks.SelectMany(b => new double[] { b[0] + (b.Length << 10) }.Concat(b.Skip(1)))
                         .SelectMany(BitConverter.GetBytes).ToArray();
        }
        static double[] Edge(int id, double x1, double y1, double z1, double x2, double y2, double z2, int flags = 0)
            => new double[] { 1 + flags, id, x1, y1, z1, x2, y2, z2 };
        static double[] Face(int id, params double[] loop)      // horizontal, default materials
            => new double[] { 5, id, 0, 0, 1, -1, -1 }.Concat(loop).Append(0).ToArray();
        static double[] Group(int id, int cdef, int flags = 0)
            => new double[] { 3 + flags, id, cdef, -1, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

        static void LoadModel(TcpClient desktop)
        {
            SceneFixture.ConnectDesktop(desktop);
            desktop.ReceiveTimeout = 5000;
            desktop_out = desktop.GetStream();
            desktop_in = new BinaryReader(desktop_out);

            Send(new QCommand { cmd = "clearmodel", id = 190000, v = new double[] { 2, 0 }, transform = new double[] { 0, 0, 0, 40, 40, 40 } });
            var identity = new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
            Send(new QCommand { cmd = "materials", names = new string[0], transform = identity });
            Send(new QCommand { cmd = "start_update", id_list = new[] { 0, 7 }, transform = identity });
            // a 10" square face (10), a lone edge (5), and a group (20) holding a triangle (30)
            Send(new QCommand { cmd = "setentities", id = 0 }, Entities(
                Edge(1, 0, 0, 0, 10, 0, 0, 64), Edge(2, 10, 0, 0, 10, 10, 0, 64), Edge(3, 10, 10, 0, 0, 10, 0, 64), Edge(4, 0, 10, 0, 0, 0, 0, 64),
                Face(10, 1, 2, 3, 4), Edge(5, 0, 0, 20, 10, 0, 20), Group(20, 7)));
            Send(new QCommand { cmd = "setentities", id = 7 }, Entities(
                Edge(31, 0, 0, 30, 10, 0, 30, 64), Edge(32, 10, 0, 30, 0, 10, 30, 64), Edge(33, 0, 10, 30, 0, 0, 30, 64), Face(30, 31, 32, 33)));
            Send(new QCommand { cmd = "modelcomplete", v = new double[] { 0 } });
            for (int i = 0; i < 100 && !Selection.IsReady(); i++) { Thread.Sleep(20); EngineLoop.RunFrame(); }
        }

        static Selection selection => SceneLoader.Get<Selection>();

        static Geometry geometry => SceneLoader.Get<Model>().geometry;
        static Selection.SelectOnFace FaceSel(int id)
            => selection.TurnToSelection(geometry.topggeom.gdef.cdef.face_edge_definitions.OfType<FaceDefinition>().Single(f => f.entity_id == id));
        static Selection.SelectGroup GroupSel(int id) => selection.TryTurnToSelection(geometry.topggeom.children.Single(g => g.gdef.group_id == id));
        static readonly Vector3d E1 = new Vector3d(0, 20, 0) * 0.0254, E2 = new Vector3d(10, 20, 0) * 0.0254;   // the lone edge, metres Y up

        [Fact]
        public void SelectToolClickTogglesWhatItTouchesAndTheDesktopHearsOfIt()
        {
            selection.ClearSelection();
            Send(new QCommand { cmd = "setconfig", name = "allowed_actions", v = Enumerable.Repeat(1.0, Model.AA_READONLY).ToArray() });
            var ctrl = BaroqueUI.Baroque.GetControllers()[1];
            SceneLoader.Get<ToolSelectionUI>().ChangeSelectedTool(ctrl, ToolBase.FindTool<T_Select>().GetComponent<GrayTool>());
            var hand = BaroqueUI.DeviceState.right;
            var rest = hand.position;
            hand.position = SceneLoader.Get<Model>().transform.TransformPoint(new Vector3(5, 0.2f, 5) * 0.0254f);   // on face 10
            Frames(10);
            Drain();
            void Click() { hand.trigger = true; Frames(3); hand.trigger = false; Frames(3); }

            Click();
            Assert.True(selection.currently_selected.Single().SameAs(FaceSel(10)));
            Assert.Equal(new[] { 10 }, Received("selection")["id_list"].ToObject<int[]>());
            Click();
            Assert.False(selection.HasSelection());
            Assert.Empty(Received("selection")["id_list"]);
            hand.position = rest;
            SceneLoader.Get<ToolSelectionUI>().ChangeSelectedTool(ctrl, ToolBase.FindTool<T_Teleport>().GetComponent<GrayTool>());
        }

        [Fact]
        public void SelectionTakesOnlyFacesEdgesAndSubgroups()
        {
            selection.ClearSelection();
            var face = FaceSel(10);
            var group = GroupSel(20);
            Assert.False(selection.EnsureSelection(selection.SelectArtificialVertex(E1)));
            Assert.False(selection.EnsureSelection(new Selection.SelectVoid()));
            Assert.False(selection.EnsureSelection(selection.TryTurnToSelection(geometry.topggeom)));   // the open group itself
            Assert.True(selection.EnsureSelection(face));
            Assert.False(selection.EnsureSelection(FaceSel(10)));                                         // no duplicate
            Assert.True(selection.EnsureSelection(group));
            Assert.True(selection.EnsureSelection(selection.TurnToSelection(E1, E2)));
            Assert.True(selection.IsSelected(selection.TurnToSelection(E2, E1)));                        // either direction
            Assert.True(selection.IsSelected((E1 + E2) / 2));
            Assert.False(selection.IsSelected(new Selection.SelectVoid()));

            group.topggeom.gdef.locked = true;                     // tools edit only what is not locked
            Assert.Equal(new Selection.Select[] { face, selection.currently_selected[2] }, T_Select.GetUnlockedSelection());
            group.topggeom.gdef.locked = false;
            Assert.True(selection.RemoveSelection(FaceSel(10)));
            Assert.False(selection.RemoveSelection(face));
            Assert.Equal(2, selection.currently_selected.Count);
        }

        [Fact]
        public void DesktopSelectionPicksFacesAndGroupsOfTheOpenGroupAndExactEdges()
        {
            selection.EnsureSelection(FaceSel(10));
            // face 30 is inside group 20, 999 doesn't exist; the edge is given reversed and a little off
            Send(new QCommand { cmd = "selection", id_list = new[] { 20, 30, 999 }, v = new double[] { 10, 0, 20.0001, 0, 0, 20 } });
            var selected = selection.currently_selected.ToArray();
            Assert.Equal(2, selected.Length);
            Assert.Equal(20, ((Selection.SelectGroup)selected[0]).topggeom.gdef.group_id);
            Assert.True(selected[1].SameAs(selection.TurnToSelection(E1, E2)));
            Assert.Same(selection.currently_selected.Version, selection.version_selection_in_sketchup);   // not sent back

            Send(new QCommand { cmd = "selection", id_list = new[] { 10 }, v = new double[] { 0, 0, 20, 10, 0, 25 } });   // no such edge
            Assert.Same(geometry.topggeom.gdef.cdef.face_edge_definitions.OfType<FaceDefinition>().Single(),
                         ((Selection.SelectOnFace)selection.currently_selected.Single()).face);
        }

        [Fact]
        public void OverlayListReusesReplacesHidesAndCancels()
        {
            var (pointer, mesh) = (selection.crossPointerPrefab, selection.emptyMeshPrefab);   // two kinds of overlays
            var list = new OverlayList("Test");

            list.Start();
            var p1 = list.NextOverlay(pointer);
            var m1 = list.NextOverlay(mesh);
            var m1_mesh = m1.NewMesh(new Material(Shader.Find("Standard")));
            Assert.False(p1.gameObject.activeSelf);                // shown only at Done()
            list.Done();
            Assert.True(p1.gameObject.activeSelf && m1.gameObject.activeSelf);

            list.Start();
            Assert.Same(p1, list.NextOverlay(pointer));            // same order: the same objects again
            list.Done();
            Assert.False(m1.gameObject.activeSelf);                // not used this time: hidden, kept
            Assert.Equal(new Overlay[] { p1 }, list.EnumActiveOverlays());

            list.Start();
            var m2 = list.NextOverlay(mesh);                       // another kind in the first place: replaced
            list.Done();
            Assert.True(p1 == null && m2 != m1 && m2.gameObject.activeSelf);

            list.Start();
            Assert.Same(m2, list.NextOverlay(mesh));
            Assert.Same(m1, list.NextOverlay(mesh));
            list.CancelCurrentOverlays();                          // as after an accept: nothing of this frame is shown
            list.Done();
            Assert.Empty(list.EnumActiveOverlays());
            Assert.False(m2.gameObject.activeSelf);
            list.Destroy();
            EngineLoop.RunFrame();
            Assert.True(m1 == null && m1_mesh == null);            // the meshes are freed with the list
        }

        [Fact]
        public void EditSendsThePickMessagesOfTheOldSelectionFirstAndBlinksUntilTheDesktopAnswers()
        {
            selection.ClearSelection();
            var m = new List<object>();
            T_Select.AddPickMsg(m, FaceSel(10), add: true);
            T_Select.AddPickMsg(m, selection.TurnToSelection(E1, E2), add: false);
            T_Select.AddPickMsg(m, GroupSel(20), add: true);
            T_Select.AddPickMsg(m, selection.SelectArtificialVertex(E1), add: true);      // vertices aren't picked
            Assert.Equal(new[] { 10, 20 }, new[] { ((T_Move.KPickFace)m[0]).id, ((T_Move.KPickGroup)m[2]).id });
            var edge = (T_Move.KPickNewEdge)m[1];
            Assert.Equal(new double[] { 0, 0, 20, 10, 0, 20 }, edge.v1.Concat(edge.v2).Select(x => Math.Round(x, 9)));
            Assert.Equal(3, m.Count);
            Assert.Equal(2, selection.currently_selected.Count);

            var tool_overlays = ToolBase.GetOverlays();            // as a tool accepting inside its frame, with an edge drawn
            tool_overlays.Start();
            ToolBase.OverlayEdge(E1, E2, new Material(Shader.Find("Standard")));
            ExecuteOp.ExecuteOperations(new List<object> { new KSimpleCommand("edit_delete"), KApplyGeometry.Prebuild("Erase") });
            tool_overlays.Done();
            var sent = Enumerable.Range(0, 6).Select(_ => Received()).ToArray();
            Assert.Equal(new[] { "edit_pick_face", "edit_pick_group", "edit_save_old_selection", "edit_delete", "apply_geometry", "feedback" },
                         sent.Select(j => (string)j["cmd"]));
            Assert.Equal(10, (int)sent[0]["id"]);
            var model = SceneLoader.Get<Model>();
            Assert.Empty(tool_overlays.EnumActiveOverlays());     // the tool's edge went into a blinking copy
            var blink = model.GetComponentsInChildren<ExecuteOp>().Single().GetComponentInChildren<O_Mesh>();
            Assert.Equal(2, blink.GetComponent<MeshFilter>().sharedMesh.vertexCount);
            Send(new QCommand { cmd = "cancelwait", id = (int)sent[5]["id"] });
            Assert.Empty(model.GetComponentsInChildren<ExecuteOp>());
        }
    }
}

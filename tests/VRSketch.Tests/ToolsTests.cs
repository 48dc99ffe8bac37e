using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VRSketch4;
using Xunit;
using static VRSketch.Tests.SceneDesktop;

namespace VRSketch.Tests
{
    // What every tool runs through: the selection, overlay lists, T_Select's pick messages going to the desktop (the tools
    // themselves: EditingToolsTests).
    [Collection("scene")]
    public class ToolsTests : IClassFixture<SceneDesktop>
    {
        static Selection selection => SceneLoader.Get<Selection>();

        static Geometry geometry => SceneLoader.Get<Model>().geometry;
        static Selection.SelectOnFace FaceSel(int id)
            => selection.TurnToSelection(geometry.topggeom.gdef.cdef.face_edge_definitions.OfType<FaceDefinition>().Single(f => f.entity_id == id));
        static Selection.SelectGroup GroupSel(int id) => selection.TryTurnToSelection(geometry.topggeom.children.Single(g => g.gdef.group_id == id));
        static readonly Vector3d E1 = new Vector3d(0, 20, 0) * 0.0254, E2 = new Vector3d(10, 20, 0) * 0.0254;   // the lone edge, metres Y up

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

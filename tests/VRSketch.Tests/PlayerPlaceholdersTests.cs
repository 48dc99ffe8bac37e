using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using VRSketch4;
using Xunit;
using static VRSketch.Tests.ToolsTests;
using DeviceState = BaroqueUI.DeviceState;

namespace VRSketch.Tests
{
    // The Player's placeholders for what the tools read (the scene's and the prefabs' parts), used through the tools
    // as a user would: the controllers, the toolbox, the desktop's commands.
    [Collection("scene")]
    public class PlayerPlaceholdersTests : IClassFixture<ToolsTests.Desktop>
    {
        static Model model => SceneLoader.Get<Model>();
        static ToolSelectionUI tsel => SceneLoader.Get<ToolSelectionUI>();

        public PlayerPlaceholdersTests()
        {
            Send(new QCommand { cmd = "texturescomplete" });
            Send(new QCommand { cmd = "setconfig", name = "allowed_actions", v = Enumerable.Repeat(1.0, Model.AA_READONLY).ToArray() });
            DeviceState.right.position = new Vector3(0.2f, 1.2f, 0.3f);
            DeviceState.right.rotation = Quaternion.identity;
            Frames(3);
        }

        /* moves the right controller to 'to' in small steps (the toolbox follows its speed) */
        static void MoveRight(Vector3 to, int steps = 30)
        {
            Vector3 from = DeviceState.right.position;
            for (int i = 1; i <= steps; i++) { DeviceState.right.position = Vector3.Lerp(from, to, i / (float)steps); Frames(1); }
        }

        /* opens the toolbox, moves the controller onto the item named 'name' (through the items it extends from) and lets go */
        static void PickFromToolbox(string name)
        {
            DeviceState.SetTouchpad(DeviceState.right, 0, 0, "press");
            Frames(2);
            Vector3 start = DeviceState.right.position - new Vector3(0f, -0.07f, 0f) * tsel.transform.localScale.y;
            var path = new System.Collections.Generic.List<GrayTool>();
            for (var gt = tsel.GetComponentsInChildren<GrayTool>(true).Single(g => g.toolName == name); gt != null; gt = gt.submenuFrom)
                path.Insert(0, gt);
            foreach (var gt in path)
            {
                MoveRight(start + gt.original_xyz * tsel.transform.localScale.y);
                Frames(30);         // the items extending from it show
            }
            DeviceState.SetTouchpad(DeviceState.right, 0, 0, "release");
            Frames(3);
            DeviceState.right.position = new Vector3(0.2f, 1.2f, 0.3f);
        }

        [Fact]
        public void TeleportArcMovesTheModel_AndTwoHandGripScalesIt()
        {
            PickFromToolbox("Teleport");
            Vector3 before = model.transform.position;
            DeviceState.right.position = model.transform.TransformPoint(new Vector3(5, 0, 5) * 0.0254f) + Vector3.up * 0.3f;
            DeviceState.right.rotation = DeviceState.Angles(0, 90, 0);     // pointing down at face 10
            DeviceState.right.trigger = true;
            Frames(10);
            DeviceState.right.trigger = false;
            Frames(120);
            Assert.True(Vector3.Distance(before, model.transform.position) > 0.5f, before + " " + model.transform.position);

            float scale = model.transform.localScale.y;
            DeviceState.left.grip = DeviceState.right.grip = true;
            Frames(3);
            MoveRight(DeviceState.right.position + new Vector3(0.3f, 0f, 0f));
            DeviceState.left.grip = DeviceState.right.grip = false;
            Frames(3);
            Assert.True(model.transform.localScale.y > scale * 1.2f, scale + " " + model.transform.localScale.y);
        }

        [Fact]
        public void UndoAndRedoArePickedFromTheToolbox()
        {
            Drain();
            PickFromToolbox("Undo");
            Assert.Equal("edit_undo", (string)Received("edit_undo")["cmd"]);
            PickFromToolbox("Redo");
            Assert.Equal("edit_redo", (string)Received("edit_redo")["cmd"]);
        }

        [Fact]
        public void DesktopPointCloudLoads_AndThePointCloudToolHidesPoints()
        {
            Send(new QCommand { cmd = "point_cloud", name = "scan", v = new double[] { 1000, 0.01 } });
            var pcs = SceneLoader.Get<PointCloudStarter>();
            Assert.True(pcs.IsDisplayingPointCloud());
            PickFromToolbox("Point cloud");
            DeviceState.right.trigger = true;
            Frames(3);
            MoveRight(DeviceState.right.position + new Vector3(0.1f, 0.1f, 0.1f), 5);
            DeviceState.right.trigger = false;
            Frames(3);
            var hidden = (System.Collections.IList)typeof(ComputeBufMeshConfiguration).GetField("operations", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Object.FindObjectOfType<ComputeBufMeshConfiguration>());
            Assert.Single(hidden);
            pcs.ClearPointCloud();
        }
    }
}

using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using VRSketch4;
using Xunit;

namespace VRSketch.Tests
{
    using static SceneDesktop;

    // Each editing tool picked, driven with the controller as the device commands do, and the operation it sends to
    // the desktop, in the desktop's inches (Z up), read from where the controller went.  The model: SceneDesktop's.
    [Collection("scene")]
    public class EditingToolsTests : IClassFixture<SceneDesktop>
    {
        /* numbers sent, within the rounding of lengths to the cm of the expected inches */
        static void Near(JToken sent, params double[] inches)
            => Assert.All(inches.Zip(sent.ToObject<double[]>()), p => Assert.Equal(p.First, p.Second, 0.5));

        [Fact]
        public void Line()
        {
            PickFromToolbox("Line");
            // The tool is read from controller 1, the one the drags drive.
            Assert.IsType<T_Pencil>(SceneLoader.Get<ToolSelectionUI>().GetTool(BaroqueUI.Baroque.GetControllers()[1]));
            Drag(At(0, 0, 0), At(0, 0, 8));
            var add = Sent("edit_add_edge");
            Near(add["v1"], 0, 0, 0);
            Near(add["v2"], 0, 0, 8);
        }

        [Fact]
        public void Rectangle()
        {
            Pick<T_Rectangle>();
            Drag(At(2, 2, 0), At(8, 6, 0));
            Sent("apply_geometry");                   // its four edges, from corner to corner
            // The edges run in order round the rectangle, so the third edge starts at the drag's
            // end corner.
            Near(Operation[0]["v1"], 2, 2, 0);
            Near(Operation[2]["v1"], 8, 6, 0);
        }

        [Fact]
        public void Circle()
        {
            Pick<T_Circle>("Circle");
            Drag(At(5, 5, 0), At(8, 5, 0));
            // delta is a 4x4 matrix: elements 12..14 hold the centre, and the first column's
            // length is the radius, 8 - 5 = 3.
            var delta = Sent("edit_circle")["delta"].ToObject<double[]>();
            Near(new JArray(delta[12], delta[13], delta[14]), 5, 5, 0);
            Assert.Equal(3, new Vector3d(delta[0], delta[1], delta[2]).magnitude, 0.2);
        }

        [Fact]
        public void Arc()
        {
            Pick<T_PencilArc>();
            Drag(At(20, 0, 0), At(30, 0, 0));
            // The first drag gives the chord ends, this click the bulge; (20, 0), (30, 0) and (25,
            // 5) lie on the circle with centre (25, 0) and radius 5.
            Drag(At(25, 5, 0));
            var arc = Sent("edit_arc");
            Near(arc["center"], 25, 0, 0);
            Assert.Equal(5, (double)arc["radius"], 0.2);
        }

        [Fact]
        public void Box()
        {
            Pick<T_Box>();
            Drag(At(20, 0, 0), At(24, 4, 4));
            Sent("apply_geometry");                   // six faces, their corners between the two points
            var v = Operation.Where(j => (string)j["cmd"] == "edit_add_face").SelectMany(j => j["v_list"].ToObject<double[]>()).ToArray();
            Assert.Equal(6 * 4 * 3, v.Length);
            // Every x is 20 or 24, and every y and z is 0 or 4.
            Assert.All(v, (x, i) => Assert.Contains(Math.Round(x), i % 3 == 0 ? new[] { 20.0, 24 } : new[] { 0.0, 4 }));
        }

        [Fact]
        public void PushPull()
        {
            Pick<T_PushPull>();
            Drag(At(5, 5, 0), At(5, 5, 4));
            var pp = Sent("edit_push_pull");
            Assert.Equal(10, (int)pp["id"]);
            // Only the size of the pull is checked, not its sign.
            Assert.Equal(4, Math.Abs((double)pp["distance"]), 0.2);
        }

        [Fact]
        public void Offset()
        {
            Pick<T_Offset>();
            Drag(At(7, 5, 0), At(8, 5, 0));      // from the edge x = 10, 2" in: the square 2..8
            var v1 = Sent("edit_add_edge")["v1"].ToObject<double[]>();
            // The offset square is 2..8, so both x and y of its first vertex lie 3 from the
            // middle, 5.
            Assert.All(v1.Take(2), x => Assert.Equal(3, Math.Abs(x - 5), 0.5));
        }

        [Fact]
        public void Freehand()
        {
            Pick<T_FreeHand>();
            Drag(At(20, 0, 0), At(22, 0, 0), At(24, 2, 0));
            var v = Sent("edit_add_curve")["v_list"].ToObject<double[]>();
            Near(new JArray(v.Take(3)), 20, 0, 0);
            Near(new JArray(v.TakeLast(3)), 24, 2, 0);
        }

        [Fact]
        public void Move()
        {
            Pick<T_Move>();
            Hold(At(3, 3, 30), At(3, 3, 36));     // the group, 6" up: its moving copy shows meanwhile
            Assert.NotNull(SceneLoader.Get<Model>().transform.Find("Shadow")?.GetComponent<UnityEngine.MeshRenderer>());
            // The edit is read only after the trigger is released and some frames have passed.
            Hand.trigger = false;
            Frames(4);
            var move = Sent("edit_move");
            // The translation, elements 12..14: 36 - 30 = 6 up.
            Near(new JArray(move["delta"].Skip(12).Take(3)), 0, 0, 6);
        }

        [Fact]
        public void Rotate()
        {
            Pick<T_Rotate>();
            Drag(At(0, 0, 30), At(10, 0, 30));    // the group, about its corner, from the X axis...
            Drag(At(0, 10, 30));                  // ...a quarter turn to Y
            var delta = Sent("edit_move")["delta"].ToObject<double[]>();
            Assert.Equal(0, delta[0], 0.01);
            // The X axis turned onto Y gives cos 90° = 0 and |sin 90°| = 1; the direction of turn
            // is not checked.
            Assert.Equal(1, Math.Abs(delta[1]), 0.01);
        }

        [Fact]
        public void Scale()
        {
            Pick<T_Scale>();
            Send(new QCommand { cmd = "selection", id_list = new[] { 20 } });   // the group, from the desktop
            Drag(At(0, 0, 30), At(-10, -10, 30)); // the handle at the group's corner, twice as far from the other corner
            var delta = Sent("edit_move")["delta"].ToObject<double[]>();
            Assert.Equal(2, delta[0], 0.1);
            // Scaling by 2 about the far corner at x = 10 gives x' = 2x - 10, hence -10.
            Assert.Equal(-10, delta[12], 0.5);

            // a narrow group added (21: the triangle 1" wide at x = 40), its corner handle 0.5" from the middle one
            var identity = new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
            Send(new QCommand { cmd = "start_update", id_list = new[] { 0 }, transform = identity });
            Send(new QCommand { cmd = "addentities", id = 0 }, BitConverter.GetBytes(0.0).Concat(Entities(
                new double[] { 3, 21, 7, -1, 0.1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 40, 0, 0, 1 })).ToArray());
            Send(new QCommand { cmd = "updatecomplete" });
            Pick<T_Scale>();
            Send(new QCommand { cmd = "selection", id_list = new[] { 21 } });
            Drag(At(40, 0, 30), At(39, -10, 30)); // the corner's handle taken: twice as large about the other corner
            delta = Sent("edit_move")["delta"].ToObject<double[]>();
            // Scaling by 2 about x = 41, the triangle's far side, gives x' = 2x - 41.
            Near(new JArray(delta[0], delta[5], delta[12], delta[13]), 2, 2, -41, -10);
        }

        [Fact]
        public void MoveFreehand()
        {
            Pick<T_MoveFreehand>();
            Drag(At(3, 3, 30), At(3, 3, 36));
            var move = Sent("edit_move");
            Near(new JArray(move["delta"].Skip(12).Take(3)), 0, 0, 6);
        }

        [Fact]
        public void CopyAlongPath()
        {
            Pick<T_CopyAlongSpline>();
            Drag(At(5, 0, 20));                   // the path: the lone edge
            Drag(At(3, 3, 30), At(6, 3, 30));     // the group, copied along it
            // Operation must hold no more than this move, since Operation.First() is expected to
            // be it.
            var move = Sent("edit_move");             // one copy, the point taken at the path's start
            Assert.Equal(20, (int)Operation.First()["id"]);
            Assert.Equal(1, (int)move["copy"]);
            // The group's point (3, 3, 30) goes to the path's start: (3, 3, 30) + (-3, -3, -10) =
            // (0, 0, 20).
            Near(new JArray(move["delta"].Skip(12).Take(3)), -3, -3, -10);
        }

        [Fact]
        public void EditAnimation()
        {
            Pick<T_Animation>();
            MenuItem(At(3, 3, 40), "add animation...");     // pointing at the group
            Drag(At(3, 3, 36), At(3, 3, 42));               // a 6" move up
            var anim = Sent("edit_set_animation");
            // A move up is stored in variable 2; the move along X below is stored in variable 0.
            Assert.Equal((20, 2), ((int)anim["group_id"], (int)anim["varindex"]));
            Assert.Equal(6, (double)anim["amount"], 0.5);

            // a group turned half round (22: group 20's triangle at x = 60..70), moved 6" along X: -6" along its own x
            Send(new QCommand { cmd = "start_update", id_list = new[] { 0 }, transform = new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 } });
            Send(new QCommand { cmd = "addentities", id = 0 }, BitConverter.GetBytes(0.0).Concat(Entities(
                new double[] { 3, 22, 7, -1, -1, 0, 0, 0, 0, -1, 0, 0, 0, 0, 1, 0, 70, 10, 0, 1 })).ToArray());
            Send(new QCommand { cmd = "updatecomplete" });
            Pick<T_Animation>();
            MenuItem(At(67, 7, 40), "add animation...");
            Drag(At(67, 7, 36), At(73, 7, 36));
            anim = Sent("edit_set_animation");
            Assert.Equal((22, 0), ((int)anim["group_id"], (int)anim["varindex"]));
            Assert.Equal(-6, (double)anim["amount"], 0.5);
        }

        [Fact]
        public void Eraser()
        {
            Pick<T_Eraser>();
            Drag(At(5, 0, 20));                   // the lone edge
            var pick = Sent("edit_pick_new_edge");
            // The edge picked is 10" long along X.
            Assert.Equal(10, Math.Abs((double)pick["v1"][0] - (double)pick["v2"][0]), 0.01);
            // The delete follows the pick as the second operation.
            Assert.Equal("edit_delete", (string)Operation[1]["cmd"]);
        }

        [Fact]
        public void PaintBucket()
        {
            Pick<T_Bucket>();
            Drag(At(2, 2, 30));                            // on the red triangle: its material taken
            ClickPointingDown(At(8, 8, 40));               // the laser onto face 10
            // Material 0, taken from the triangle, is applied to face 10.
            Assert.Equal(0, (int)Sent("edit_paint")["matid"]);
            Assert.Equal(10, (int)Operation.Single(j => (string)j["cmd"] == "edit_pick_face")["id"]);
        }

        [Fact]
        public void TexturePosition()
        {
            Pick<T_Bucket>();
            MenuItem(At(5, 5, 0.5), "texture position...");   // over the wooden face 10
            Drag(At(0, 0, 0.2), At(2, 1, 0.2));       // the tile's origin handle, from the corner to (2, 1)
            Drag(At(20, 20, 20));                     // a click away from the face: done
            var uv = Sent("edit_setuv");
            Assert.Equal(10, (int)uv["id"]);
            // The origin moved to (2, 1, 0), and the tile axes keep their 10" length: (12, 1, 0)
            // and (2, 11, 0).
            Near(uv["v_list"], 2, 1, 0, 12, 1, 0, 2, 11, 0);
        }

        [Fact]
        public void Text()
        {
            Pick<T_Text>();
            Drag(At(5, 0, 20), At(5, 0, 26));     // from the lone edge, 6" up
            Near(Sent("edit_add_text")["arrowend"], 5, 0, 20);
            // The arrow ends where the drag began, and the text sits where it ended.
            Near(Operation[0]["textpivot"], 5, 0, 26);
        }

        [Fact]
        public void Axes()
        {
            Pick<T_Axes>();
            Drag(At(5, 5, 0), At(10, 10, 0));     // the origin to the face's corner
            Near(Sent("edit_move_axes")["org"], 10, 10, 0);
        }

        [Fact]
        public void LaserSelect()
        {
            Pick<T_LaserSelect>();
            ClickPointingDown(At(5, 5, 10));               // the laser onto face 10
            Assert.Equal(new[] { 10 }, Received("selection")["id_list"].ToObject<int[]>());
        }

        [Fact]
        public void Select()
        {
            Pick<T_Select>();
            Drain();
            Drag(At(5, 5, 0.2));                  // face 10 selected, then deselected
            Assert.Equal(new[] { 10 }, Received("selection")["id_list"].ToObject<int[]>());
            Drag(At(5, 5, 0.2));
            // A second click on the same face deselects it and sends an empty list.
            Assert.Empty(Received("selection")["id_list"]);
        }

        [Fact]
        public void Note()
        {
            Pick<T_Note>();
            Drag(At(20, 0, 0), At(22, 0, 0), At(24, 2, 0));
            var pts = Sent("edit_set_note")["pts"].ToObject<double[]>().Select(x => x / 0.0254).ToArray();   // metres, Y up
            Near(new JArray(pts.Take(3)), 20, 0, 0);
            // Y up: the desktop's y = 2 comes back as the third coordinate.
            Near(new JArray(pts.TakeLast(3)), 24, 0, 2);
        }
    }
}

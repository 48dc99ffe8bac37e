/*
 * Implements a push/pull tool. Hovering a face and pressing starts an extrusion of that face along
 * its normal, dragging sets the signed distance, and release sends an edit command followed by a
 * prebuilt apply step. At the start, the tool records the source face, the start point and the
 * snap exclusion, decides whether the original face is removed, and hides that face. Each drag
 * recomputes move_distance from the snapped pointer or from a keypad value, then builds the moved
 * target face and draws it with its side walls. The menu toggles face removal while the tool is in
 * use and offers a typed distance.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using BaroqueUI;
using VRSketch4.AffineSpace;
using Plane = VRSketch4.AffineSpace.Plane;

namespace VRSketch4
{
    public class T_PushPull : ToolBase
    {
        public O_Pointer pushPull2;
        public Material newBorderMat, newSummitMat;

        /// <summary>
        /// Shared prefab shown when the hovered selection cannot be pushed or pulled.
        /// </summary>
        private static O_Pointer cantDoThat { get { return selection.cantUseToolPrefab; } }

        // ----------
        protected override bool HandleHover(Controller ctrl)
        {
            Selection.Select closest = FindClosest(ctrl, 35);
            if (closest is Selection.SelectOnFace)
            {
                OverlayPointer(closest.GetPoint(), GetRotConstrained(ctrl, closest.GetSubspace()), pushPull2);
                CustomHintSticky(ctrl, closest, "push/pull");
                FlashFlat(ctrl, closest, Selection.ADD_COLOR);
                // Returns true only when a press starts a push/pull on a face that has a
                // definition. Otherwise the hover continues and returns false.
                if (PressDown(ctrl))
                    if (StartPushPull(closest))
                        return true;
            }
            else if (closest is Selection.SelectGroup)
            {
                // Groups are refused: the selection is replaced by a free point at the controller,
                // and a refusal hint is shown.
                closest = closest.GiveUpSelection(GetPos(ctrl));
                OverlayPointer(GetPos(ctrl), GetRot(ctrl), cantDoThat);
                CustomHint(ctrl, "can't push/pull" + closest.GetText(" "));
            }
            else
            {
                OverlayPointer(GetPos(ctrl), GetRot(ctrl));
            }

            AlignmentHapticFeedback(closest, ctrl, true);
            return false;
        }

        // Info about the initial face.
        private FaceDefinition source_face;
        /// <summary>
        /// Moved copy of the source face, rebuilt on each drag and drawn as the top of the
        /// extrusion.
        /// </summary>
        private FaceDefinition target_face;
        private double move_distance;

        // The distance indicated using the keypad, or 0
        private double fixed_distance;
        // Last mouse position, or, if fixed_distance != 0, its value.
        // Used with the keypad.
        private double current_distance;

        // Specified in the menu
        private bool remove_original_face;


        // The point on the source face where the pull started.
        private Vector3d source_point;
        /// <summary>
        /// Snap exclusion built from the source face plane and passed to AutoAdjustStart on every
        /// drag.
        /// </summary>
        private IgnoreSnaps ignore_snaps;

        /// <summary>
        /// Returns false when the selected face has no definition. Otherwise it resets the
        /// distances and marks the face as internal when another current face near its vertices
        /// contains one of its edges. Internal faces default to removing the original; other faces
        /// keep it as a copy.
        /// </summary>
        bool StartPushPull(Selection.Select closest)
        {
            source_face = ((Selection.SelectOnFace)closest).face;
            if (source_face == null)
                return false;

            move_distance = 0;
            fixed_distance = 0;
            current_distance = 0;
            source_point = closest.GetPoint();
            ignore_snaps = IgnoreSnaps.InSubspace(source_face.plane);

            /* Check (for menu item purposes only) if this face is an internal
             * part of the geometry, which means that another face exists on
             * the same plane as this one.
             */
            bool is_internal = false;
            using (var geo_access = selection.geometry.WaitBVHAccess())
            {
                var vertices = new List<Vector3d>(source_face.EnumVertices());
                foreach (FaceEdgeDefinition it in geo_access.AllCurrentFacesAndEdgesNear(vertices))
                {
                    if (!(it is FaceDefinition))
                        continue;
                    var other_face = (FaceDefinition)it;
                    if (other_face == source_face)
                        continue;
                    foreach (var e in source_face.EnumEdges())
                    {
                        if (other_face.ContainsEdge(e))
                        {
                            is_internal = true;
                            break;
                        }
                    }
                    if (is_internal)
                        break;
                }
            }
            remove_original_face = is_internal;

            // The source face stays hidden while the overlay draws its replacement, and keypad
            // input goes to OnNumbersRecognized from here on.
            HideTemporarily(source_face);

            StartListening(OnNumbersRecognized);

            return true;
        }

        /// <summary>
        /// Combines the typed value with current_distance through the recognized operation and
        /// stores the result as fixed_distance, which overrides the pointer on the next drag.
        /// </summary>
        void OnNumbersRecognized(char operation, double value1)
        {
            double new_distance;
            RecognizeNumbers.Apply(operation, current_distance, value1, out new_distance);
            fixed_distance = new_distance;
        }

        /// <summary>
        /// Returns a new loop with every vertex offset by delta. The input loop is left as it is.
        /// </summary>
        FaceDefinition.Loop ShiftLoop(FaceDefinition.Loop loop, Vector3d delta)
        {
            var vertices = new Vector3d[loop.Length];
            for (int i = 0; i < loop.Length; i++)
                vertices[i] = loop[i] + delta;
            return new FaceDefinition.Loop(vertices);
        }

        // ----------
        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
        {
            AddOtherInputPoints(other_ctrl);

            // mouse point
            Selection.Select closest = FindClosest(follow_ctrl, 80);

            AdjustToken at = AutoAdjustStart(ref closest, new AdjustOpt { max_inputpoints = 1,  follow_ctrl=follow_ctrl, ignore_snaps=ignore_snaps });

            Vector3d normal = source_face.plane.normal;   // normale to the face

            // If the line along the normal through source_point keeps a positive dimension inside
            // the snapped subspace, the snap does not fix a distance, so the selection is given up
            // in favour of the raw controller position.
            if (new Line(source_point, normal).ProjectSubspaceInside(at.subspace).Dimension() > 0)
                closest = closest.GiveUpSelection(GetPos(follow_ctrl));  // cannot keep this Select
            else
                AutoAdjustDone(closest, at);

            CustomHintAndInputPoint(follow_ctrl, closest);

            Vector3d projected_point = closest.GetPoint();
            // Signed distance of the pointer from the source plane along its normal. It matches
            // the new plane built below at distance minus move_distance.
            move_distance = source_face.plane.distance + Vector3d.Dot(normal, projected_point);

            // A keypad value keeps its size but takes the side of the drag: a fixed value of 0.5
            // with the pointer below the face gives -0.5.
            if (fixed_distance != 0)
                move_distance = move_distance > 0 ? fixed_distance : -fixed_distance;
            else if (!Plane.FromPointAndNormal(projected_point, normal).Contains(at.subspace))
                TryRoundDistanceToCmScale(ref move_distance); // without magnetism, round to cm.

            Plane new_plane = new Plane(normal, source_face.plane.distance - move_distance);
            Vector3d movement_vector = normal * move_distance;

            projected_point = new_plane.ProjectPointInside(projected_point);
            // draw move arrow at projected point
            OverlayPointer(projected_point, GetRotConstrained(follow_ctrl, new_plane), pushPull2);

            closest.FlashSnatchIcon(false);

            //draw original face
            if (!remove_original_face)
                OverlayGeneralPolygon(source_face, newSummitMat);

            // create new faces
            FaceDefinition.Loop[] holes = null;
            // Holes are shifted together with the outer loop, so the top face keeps them.
            if (source_face.holes != null)
            {
                holes = new FaceDefinition.Loop[source_face.holes.Length];
                for (int i = 0; i < source_face.holes.Length; i++)
                    holes[i] = ShiftLoop(source_face.holes[i], movement_vector);
            }
            // The target face uses id 0 and the model's default material for both sides.
            SourceMaterial srcm = model.materials.GetDefaultMaterial();
            target_face = new FaceDefinition(
                0, ShiftLoop(source_face.loop, movement_vector), holes,
                new_plane, srcm, srcm);


            //draw faces at direction
            DrawOverlayFaces();

            // display distance text in keypad or as custom hint text
            var original_pos = source_point;
            var keypad_pos = original_pos + movement_vector;
            // current_distance takes the value returned by the keypad overlay, and it is the base
            // for the next typed operation.
            current_distance = OverlayDistanceKeypad(other_ctrl, original_pos, keypad_pos,
                                      fixed_distance != 0, OnNumbersRecognized);

            OverlayEdge(original_pos, keypad_pos, Selection.GetMaterial(Color.gray));
            CustomHintSticky(follow_ctrl, closest, "push/pull" + closest.GetText(" aligned to "));
            if (!(closest is Selection.SelectVoid))
                OverlayEdge(projected_point, keypad_pos, Selection.GetMaterial(Color.gray));
        }


        /// <summary>
        /// Draws the top face, then one quad for each edge of the outer loop and then of each hole
        /// in turn. The inner loop pairs each vertex with its predecessor, starting with the
        /// last-to-first edge, so a loop of n vertices gives n walls. Each quad's normal is its
        /// edge crossed with the move vector.
        /// </summary>
        void DrawOverlayFaces()
        {
            // draw the top of the pull
            var material = newSummitMat;
            OverlayGeneralPolygon(target_face, material);

            // draw the sides
            Vector3d delta = source_face.plane.normal * move_distance;

            var loop = source_face.loop;
            var plane = new[] { new Vector3d(), new Vector3d(), new Vector3d(), new Vector3d()};
            for (int j = 0; ; )
            {
                for (int i = loop.Length - 1, k = 0; k < loop.Length; i = k++)
                {
                    plane[0] = loop[i];
                    plane[1] = loop[k];
                    plane[2] = plane[1] + delta;
                    plane[3] = plane[0] + delta;

                    Vector3 normal = Vector3.Cross((Vector3)(loop[k] - loop[i]), (Vector3)delta);

                    OverlayConvexPolygon(plane, normal, newBorderMat);
                }
                if (source_face.holes == null || source_face.holes.Length == j)
                    break;
                loop = source_face.holes[j++];
            }
        }

        // upon releasing ctrl, perform push/pull.
        protected override void HandleAccept()
        {
            // Below EPSILON, nothing is sent.
            if (Math.Abs(move_distance) < EPSILON)
                return;  // ignore null push-pulls

            DrawOverlayFaces();
            // copy is 0 when the original face is removed and 1 when it is kept, and the distance
            // goes through KApplyGeometry.Scale before sending.
            var cmd = new KPushPull { id=source_face.entity_id,
                                      distance=KApplyGeometry.Scale(move_distance),
                                      copy=remove_original_face ? 0 : 1 };

            // The edit command is followed by the prebuilt apply step created in InitializeTool.
            var commands = new List<object> { cmd, apply_push_pull };
            ExecuteOp.ExecuteOperations(commands, ExecuteOp.BlinkSelected.Ignore);
        }

        [Serializable]
        public class KPushPull
        {
            public string cmd = "edit_push_pull";
            public int id;
            public double distance;
            public int copy;
        }

        KApplyGeometry apply_push_pull;


        protected override void InitializeTool()
        {
            apply_push_pull = KApplyGeometry.Prebuild("Push/Pull", GetToolPrefab());
        }

        // -----------

        public override IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl)
        {
            // The removal toggle works only while a controller is using the tool, because
            // StartPushPull resets remove_original_face at each start. Otherwise the item shows
            // unchecked, with a hint.
            var using_ctrl = GetControllerUsingTool();
            bool using_us = (using_ctrl != null);

            var menu = new List<PopupMenuItem>();
            menu.Add(new PopupMenuItem("remove original face", PopupMenuItem.CheckedIf(using_us && remove_original_face),
                     PopupMenuItem.ActionIf(using_us, () => remove_original_face = !remove_original_face),
                !using_us ? "Start the action to\naccess this menu item" : "Whether the original face should\nbe kept or removed"));

            menu.Add(DistanceMenuItem("set distance...", ctrl, current_distance, OnNumbersRecognized));

            return menu;
        }
    }
}

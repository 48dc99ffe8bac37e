/*
 * Lets the user move a face's texture mapping within the face plane by dragging pins.
 * StartPickingUVs reads the face's existing UVs and a laser hit, and from them derives the
 * world-space origin and two edge vectors of the unit UV cell under the hit. Every later step
 * reads and changes these three shared vectors. HandleDrag grabs the pin nearest a hand and moves
 * it with snapping, while DrawOverlayHandles previews the texture through a matrix built from the
 * vectors. ContinueDragAfterAccept keeps the drag going while a pin is held; otherwise it sends
 * any change as a set-UV command and calls HandleCancel, which frees the per-edit materials.
 */
using UnityEngine;
using static VRSketch4.Materials;
using System;
using System.Collections.Generic;

namespace VRSketch4 {
    public class T_EditUV : ToolBase
    {
        public Material applyMat;
        public Material editUVMat;
        public Material editingUVMat;
        public Material blackMaterial;
        public Material templateOpaqueMat;
        public Material templateTransparentMat;

        public O_Pointer pinOrigin;
        public O_Pointer pinRotate;
        public O_Pointer pinShear;

        public O_Pointer nullPtrPrefab;
        public O_Pointer editUVPointerPrefab;

        /// <summary>
        /// The numeric order matters: values below HANDLES are the grabbable pins scanned by index
        /// in HandleDrag, and values of 4 and up count there as "no pin held".
        /// </summary>
        private enum Handle {
            Origin = 0,
            Rotate = 1,
            Shear = 2,
            Distort = 3,
            Initial = 4,
            NotActive = 5,
        }

        private const int HANDLES = 3;

        private Handle adjust_handle = Handle.NotActive;

        private FaceDefinition adjust_fdef;
        private bool adjust_front_side;
        /// <summary>
        /// Origin and the two edge vectors, in world space, of one UV cell: adjust_p0 has UV (0,0)
        /// relative to the cell, adjust_p0+adjust_p01 has (1,0), and adjust_p0+adjust_p02 has
        /// (0,1).
        /// </summary>
        private Vector3d adjust_p0, adjust_p01, adjust_p02;
        /// <summary>
        /// Offset from the grabbing controller to the grabbed pin, so the pin keeps its distance
        /// from the hand instead of jumping onto it.
        /// </summary>
        private Vector3d p_minus_ctrl;
        /// <summary>
        /// Vectors as first picked, compared on accept to decide whether anything needs sending.
        /// </summary>
        private Vector3d old_p0, old_p01, old_p02;
        /// <summary>
        /// Edge vectors captured when a pin is grabbed; the Rotate case rotates and scales from
        /// these rather than from the current values, so errors do not build up.
        /// </summary>
        private Vector3d click_p01, click_p02;
        /// <summary>
        /// False once a laser ray misses the face plane; accept then cancels without applying.
        /// </summary>
        private bool adjust_valid;

        private BaroqueUI.Controller adjust_ctrl = null;
        private Material adjust_opaque_mat = null;
        private Material adjust_transparent_mat = null;

        private delegate void PointsAdjuster(Vector3 pick_point);
        private PointsAdjuster adjust_points_callback = null;


        public override bool EnableMenuButton() { return false; }
        protected override bool HandleHover(BaroqueUI.Controller controller) { throw new Exception("should not be used"); }

        /// <summary>
        /// Nulls the reference after destroying, so a second HandleCancel finds null and does
        /// nothing.
        /// </summary>
        static private void _DestroyMat(ref Material mat)
        {
            if (mat != null) {
                mat.DestroyMaterial();
                mat = null;
            }
        }

        /// <summary>
        /// Returns false, leaving the tool state untouched, when the face side has no texture or no
        /// active UV source; otherwise it returns whether the initial ray hits the face plane.
        /// </summary>
        public bool StartPickingUVs(BaroqueUI.Controller ctrl, Ray ray1, FaceDefinition fdef, bool on_front)
        {
            using (Geometry.ReadAccess read = model.geometry.WaitReadAccess()) {
                GroupGeometry group = read.CurrentGroup();
                SourceMaterial smat = fdef.GetSourceMaterial(on_front);
                Texture texture = smat.CurrentTexture;
                if (texture == null)
                    return false;
                SourceUV source_uv = new SourceUV(fdef, on_front, group);
                if (!source_uv.Active())
                    return false;

                // Rebuilds the UV cell from a point in the face plane; it is stored so
                // AdjustPoints can run it again while the laser moves in the Initial phase.
                adjust_points_callback = delegate (Vector3 pt0)
                {
                    Vector3 pt1 = pt0 + fdef.ortho_x * 0.05f;
                    Vector3 pt2 = pt0 + fdef.ortho_y * 0.05f;
                    Vector2d uv0 = (Vector2d)source_uv.GetUV(pt0);
                    // Finite differences over a 0.05 step along the plane axes give how UV changes
                    // per unit of distance along ortho_x and ortho_y.
                    Vector2d uv01 = ((Vector2d)source_uv.GetUV(pt1) - uv0) / 0.05f;  // derivative in direction 1
                    Vector2d uv02 = ((Vector2d)source_uv.GetUV(pt2) - uv0) / 0.05f;  // derivative in direction 2
                    double det = (uv01.x * uv02.y - uv01.y * uv02.x);

                    // Inverts that linear UV model by Cramer's rule: it solves uv0 + x*uv01 +
                    // y*uv02 = target_uv for x and y, then returns the matching plane point.
                    Func<Vector2d, Vector3d> map01 = delegate (Vector2d target_uv)
                    {
                        Vector2d r = uv0 - target_uv;
                        double x = (r.y * uv02.x - r.x * uv02.y) / det;
                        double y = (r.x * uv01.y - r.y * uv01.x) / det;
                        return (Vector3d)pt0 + (Vector3d)fdef.ortho_x * x + (Vector3d)fdef.ortho_y * y;
                    };

                    // Floor picks the integer UV cell containing the hit, e.g. uv0 = (2.3, -0.4)
                    // gives (2, -1), so the pins land on that cell's corners at UV (2,-1), (3,-1)
                    // and (2,0).
                    Vector2d uv0_floor = new Vector2d(Math.Floor(uv0.x), Math.Floor(uv0.y));

                    adjust_p0 = old_p0 = map01.Invoke(uv0_floor);
                    adjust_p01 = old_p01 = map01.Invoke(uv0_floor + new Vector2d(1, 0)) - adjust_p0;
                    adjust_p02 = old_p02 = map01.Invoke(uv0_floor + new Vector2d(0, 1)) - adjust_p0;

                };

                adjust_fdef = fdef;
                adjust_front_side = on_front;
                adjust_handle = Handle.Initial;
                adjust_ctrl = ctrl;
                adjust_valid = true;

                // Per-edit copies that carry the face's texture; HandleCancel destroys them.
                adjust_opaque_mat = new Material(templateOpaqueMat);
                adjust_opaque_mat.SetTexture("_MainTex", texture);

                adjust_transparent_mat = new Material(templateTransparentMat);
                adjust_transparent_mat.SetTexture("_MainTex", texture);
            }
            return AdjustPoints(ray1) != null;
        }

        private Vector3? AdjustPoints(Ray ray1)
        {
            Vector3 n = (Vector3)adjust_fdef.plane.normal;
            float d = (float)adjust_fdef.plane.distance;
            // Unity's Plane(normal, point) is given the point -d*n, which lies on the face plane
            // under the convention used by plane.distance here.
            Plane P = new Plane(n, n * -d);
            Vector3? P_pt = LaserFinder.CtrlRayToPlane(ray1, P);
            adjust_valid = P_pt != null;
            if (adjust_valid)
                adjust_points_callback.Invoke(P_pt.Value);
            return P_pt;
        }

        private Vector3d GetAdjustPoint(Handle handle)
        {
            switch (handle) {
            case Handle.Origin:
                return adjust_p0;
            case Handle.Rotate:
                return adjust_p0 + adjust_p01;
            case Handle.Shear:
                return adjust_p0 + adjust_p02;
            case Handle.Distort:
                return adjust_p0 + adjust_p01 + adjust_p02;
            default:
                throw new ArgumentException();
            }
        }

        /// <summary>
        /// While adjust_ctrl is null, any ready controller near the plane can take over the pin
        /// closest to its projected position. The holder keeps it until the trigger is released.
        /// </summary>
        protected override void HandleDrag(BaroqueUI.Controller follow_ctrl, BaroqueUI.Controller other_ctrl = null)
        {
            other_ctrl_can_teleport = false;
            // Both controllers are candidates, which lets either hand grab a pin.
            BaroqueUI.Controller[] take_over_candidates = new BaroqueUI.Controller[other_ctrl == null ? 1 : 2];
            take_over_candidates[0] = follow_ctrl;
            if (other_ctrl != null)
                take_over_candidates[1] = other_ctrl;

            if (adjust_ctrl != null && !adjust_ctrl.isReady)
                adjust_ctrl = null;

            if (adjust_ctrl == null) {
                // The limit is compared against squared distances from Distance2, hence the
                // squaring on the next line.
                double best_dist = selection.ScaleDistance(0.05);  // increase if we want to be able to grab the points while further away
                best_dist *= best_dist;
                int best_i = -1;
                BaroqueUI.Controller best_candidate = follow_ctrl;
                foreach (BaroqueUI.Controller candidate in take_over_candidates) {
                    Vector3d hand_pos = GetPos(candidate);
                    // Hands more than the scaled 0.09 away from the face plane are ignored, even
                    // if their projection is near a pin.
                    if (adjust_fdef.plane.AbsoluteDistanceToPoint(hand_pos) > selection.ScaleDistance(0.09))
                        continue;
                    Vector3d hand_pos_in_plane = adjust_fdef.plane.ProjectPointInside(hand_pos);
                    // Only Origin, Rotate and Shear are scanned; Distort is never picked here.
                    for (int i = 0; i < HANDLES; i++) {
                        double dist = Vector3d.Distance2(GetAdjustPoint((Handle)i), hand_pos_in_plane);
                        if (dist < best_dist) {
                            best_dist = dist;
                            best_i = i;
                            best_candidate = candidate;
                        }
                    }
                }
                if (best_i >= 0) {
                    // The haptic pulse fires only when the selected pin changes, not on every
                    // update.
                    if (adjust_handle != (Handle)best_i) {
                        adjust_handle = (Handle)best_i;
                        best_candidate.HapticPulse(300);
                    }
                    adjust_ctrl = best_candidate;
                    Vector3d adjust_point = GetAdjustPoint(adjust_handle);
                    p_minus_ctrl = adjust_point - GetPos(adjust_ctrl);
                    click_p01 = adjust_p01;
                    click_p02 = adjust_p02;
                } else
                    adjust_handle = Handle.NotActive;
            }

            if (adjust_ctrl != null) {
                if (!StillPressingDown(adjust_ctrl))
                    adjust_ctrl = null;
            } else {
                if (PressDown(follow_ctrl)) adjust_ctrl = follow_ctrl;
                else if (other_ctrl != null && PressDown(other_ctrl)) adjust_ctrl = other_ctrl;
            }

            if (adjust_ctrl != null) {
                // Initial phase: the cell follows the controller's laser hit instead of a pinned
                // grab, with a line drawn from the hand to the hit.
                if (adjust_handle == Handle.Initial) {
                    Vector3? pt0 = AdjustPoints(LaserFinder.CtrlRay(adjust_ctrl));
                    if (pt0 != null)
                        OverlayEdge(GetPos(adjust_ctrl), (Vector3d)pt0.Value, applyMat);
                    DrawOverlayUVRectangle(0, 1, editUVMat);
                    return;
                }

                Vector3d pt = p_minus_ctrl + GetPos(adjust_ctrl);
                pt = adjust_fdef.plane.ProjectPointInside(pt);
                int SIZE = 80;
                // The projected pin position is fed to the snapping search; if snapping finds no
                // intersection, the unsnapped projection is kept.
                var others = FindClosest(adjust_ctrl, SIZE, pt);

                AdjustOpt adjust_opt = new AdjustOpt()
                {
                    follow_ctrl = adjust_ctrl
                };

                try {
                    AutoAdjust(ref others, adjust_opt, null, adjust_fdef.plane);
                    others.FlashSnatchIcon(false);
                    pt = others.GetPoint();
                } catch (AffineSpace.EmptyIntersection) {
                }

                // Projects again so a snapped point off the face plane still keeps the cell inside
                // the plane.
                pt = adjust_fdef.plane.ProjectPointInside(pt);

                switch (adjust_handle) {
                case Handle.Origin:
                    // Only the origin moves; the edge vectors are relative, so the whole grid
                    // translates.
                    adjust_p0 = pt;
                    break;
                case Handle.Rotate:
                    adjust_p01 = pt - adjust_p0;
                    // Adjusting adjust_p02 to handle rotation, so:
                    //      1. Keep scale
                    //      2. Keep relative angle
                    double cm = click_p01.magnitude;
                    // Rotate and scale adjust_p02 along with adjust_p01: if click_p01 had length
                    // 0.2 and the new adjust_p01 has 0.4, adjust_p02 is turned by the same
                    // rotation and doubled. A near-zero click_p01 is skipped to avoid dividing by
                    // it.
                    if (cm > EPSILON) {
                        double m = adjust_p01.magnitude;
                        Quaterniond rot = Quaterniond.FromToRotation(click_p01, adjust_p01);
                        adjust_p02 = rot * click_p02 * (m / cm);
                    }
                    break;
                case Handle.Shear:
                    adjust_p02 = pt - adjust_p0;
                    break;
                case Handle.Distort:
                    break;
                }
            }
            //update interface

            DrawOverlayHandles();
            CustomHint(follow_ctrl);
            if (other_ctrl != null)
                CustomHint(other_ctrl);

            // Initial and NotActive: no pin is held, so a plain pointer marks the controller.
            if ((int)adjust_handle >= 4) {
                OverlayPointer(GetPos(follow_ctrl), GetRot(follow_ctrl), nullPtrPrefab);
            }
        }

        private void DrawOverlayHandles()
        {
            Vector3 n = (Vector3)adjust_fdef.plane.normal;
            // On the front side the normal is flipped before orienting the pins.
            if (adjust_front_side)
                n = -n;
            // The Origin and Rotate pins point their up axis at right angles to adjust_p01 within
            // the plane; the Shear pin points up along adjust_p02.
            Quaternion rot_1 = Quaternion.LookRotation(n, Vector3.Cross(n, (Vector3)adjust_p01));
            Quaternion rot_2 = Quaternion.LookRotation(n, (Vector3)adjust_p02);
            OverlayUVHandle(Handle.Origin, rot_1, pinOrigin);
            OverlayUVHandle(Handle.Rotate, rot_1, pinRotate);
            OverlayUVHandle(Handle.Shear, rot_2, pinShear);

            DrawOverlayUVRectangle(0, 1, editUVMat);

            Vector3d n2 = (Vector3d)adjust_fdef.plane.normal;

            // Builds the map from a world point q to inverse(p01,p02,n)*(q - p0): a point q = p0 +
            // 2*p01 + 0.5*p02 maps to (2, 0.5, 0). This gives the face preview its texture
            // coordinates.
            Matrix4x4 torm = Matrix4x4.identity;
            torm.SetColumn(0, (Vector3)adjust_p01);
            torm.SetColumn(1, (Vector3)adjust_p02);
            torm.SetColumn(2, (Vector3)n2);
            torm = torm.inverse;
            // MultiplyVector applies only the inverted 3x3 part; the result becomes the
            // translation column that subtracts adjust_p0.
            Vector4 vt = torm.MultiplyVector(-(Vector3)adjust_p0);
            vt.w = 1;
            torm.SetColumn(3, vt);
            OverlayFace(adjust_fdef, adjust_opaque_mat, tex_uv:torm);
            OverlayGeneralPolygon(adjust_fdef, blackMaterial, thickness:THICK_LINE);
            DrawOverlayUVRectangle();
        }

        /// <summary>
        /// Corners are adjust_p0 + m*adjust_p01 + m*adjust_p02, each tagged with UV (m, m'). The
        /// default -9..10 spans 19 by 19 cells of tiled texture around the cell.
        /// </summary>
        private void DrawOverlayUVRectangle(int mmin = -9, int mmax = 10, Material rect_mat = null)
        {
            if (rect_mat == null)
                rect_mat = adjust_transparent_mat;
            OverlayUVRectangle(adjust_p0 + mmin * adjust_p01 + mmin * adjust_p02, new Vector2(mmin, mmin), 
                               adjust_p0 + mmax * adjust_p01 + mmin * adjust_p02, new Vector2(mmax, mmin), 
                               adjust_p0 + mmax * adjust_p01 + mmax * adjust_p02, new Vector2(mmax, mmax),
                               adjust_p0 + mmin * adjust_p01 + mmax * adjust_p02, new Vector2(mmin, mmax),
                               rect_mat);
        }

        private void OverlayUVHandle(Handle handle, Quaternion rot, O_Pointer prefab)
        {
            O_Pointer ptr = OverlayPointer(GetAdjustPoint(handle), rot, prefab);
            // Every pin except the one currently selected is shown grayed out.
            ColorizePointer.SetGrayedOutMaterials(ptr.gameObject, adjust_handle != handle);
        }

        protected override bool DragClickBothControllers() { return true; }

        protected override bool AlwaysStopAfterTriggerRelease() { return true; }

        /// <summary>
        /// Returning true keeps the drag going. A held pin or the Initial phase only redraws; any
        /// other state commits and ends the edit.
        /// </summary>
        protected override bool ContinueDragAfterAccept(BaroqueUI.Controller follow_ctrl, BaroqueUI.Controller other_ctrl = null)
        {
            if (!adjust_valid) {
                HandleCancel();
                return false;
            }

            if ((int)adjust_handle < HANDLES || adjust_handle == Handle.Initial) {
                DrawOverlayHandles();
                return true;
            }

            int id = adjust_fdef.entity_id;
            // Nothing is sent when the vectors are unchanged or the face's entity id is 0.
            if ((adjust_p0 != old_p0 || adjust_p01 != old_p01 || adjust_p02 != old_p02) && id != 0) {
                OverlayFace(adjust_fdef, editingUVMat);

                // The three corners with UV (0,0), (1,0) and (0,1) relative to the cell are
                // flattened into a double array for the command.
                var list = new List<Vector3d>() { adjust_p0, adjust_p0 + adjust_p01, adjust_p0 + adjust_p02 };

                double[] v_list = KApplyGeometry.Vec3a(list);

                // The set-UV command and T_Bucket's apply_texture_position are executed together
                // as one list of operations.
                var ops = new List<object>() {
                    new KSetUV() {
                        id = id,
                        front = (adjust_front_side ? 1 : 0),
                        v_list = v_list,
                    },
                    ToolBase.FindTool<T_Bucket>().apply_texture_position,
                };

                ExecuteOp.ExecuteOperations(ops);
            }
            HandleCancel();
            return false;
        }

        /// <summary>
        /// Clears the shared edit state and releases both material copies made in StartPickingUVs.
        /// </summary>
        protected override void HandleCancel()
        {
            adjust_points_callback = null;
            adjust_fdef = null;
            adjust_handle = Handle.NotActive;
            adjust_ctrl = null;
            _DestroyMat(ref adjust_opaque_mat);
            _DestroyMat(ref adjust_transparent_mat);
        }

        /// <summary>
        /// Serialized command payload; front is 1 for the front side and 0 for the back.
        /// </summary>
        [Serializable]
        public class KSetUV
        {
            public string cmd = "edit_setuv";
            public int id;
            public int front;
            public double[] v_list;
        }
    }
}

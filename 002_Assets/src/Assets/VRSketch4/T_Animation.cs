/*
 * Implements a VR tool that finds animated groups near or along a controller's laser, plays their
 * animations, and offers a popup menu to edit, remove or retime them. An AnimationFinder runs hit
 * tests on background dispatchers, one per controller, and hands back the previous result each
 * frame, while a static draw callback renders boxes around clickable groups. Starting an animation
 * builds either a SimpleAnimationParams (one variable, dragged by hand or auto-played with easing)
 * or a ComplexAnimationParams (cells driven by elapsed time). Both move Animator components on a
 * GameObject tree that mirrors the group hierarchy. Animators push their matrices to the first
 * large sketch through numbered slots and record accepted poses in a shared copy-on-write
 * dictionary of position tweaks, from which a tweaked BVH is rebuilt lazily.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using BaroqueUI;
using BVH;
using VRSketch4.Dialog;
using VRSketch4.DynComp;

namespace VRSketch4
{
    /// <summary>
    /// Tool state is split between static fields shared by every instance (finder, tweaks,
    /// animators) and per-instance fields for the running animation and the popup menu.
    /// </summary>
    public class T_Animation : ToolBase
    {
        /// <summary>
        /// Assigned in the inspector. The cube mesh, the cube materials and laserMoveMat are copied
        /// into AnimationFinder's static fields when the first finder is built, so later changes
        /// here don't reach the drawing.
        /// </summary>
        public Mesh cubeMesh;
        public Material cubeMaterial, cubeMaterialHighlight, cubeMaterialEdit, cubeMaterialInvalid;
        public Material laserMoveMat, laserMissMat;
        public O_Pointer interactClosePointer;
        public T_EditAnimation editAnimationTool;

        /// <summary>
        /// Range of slot numbers handed to the large sketch. Slot 0 in Animator.hs_anim means no
        /// slot, and anim_roots is sized LAST_ANIM + 1 so these values index it directly.
        /// </summary>
        const int FIRST_ANIM = 2, LAST_ANIM = 127;
        
        /// <summary>
        /// Dropping the finder discards per-controller search results and avoidance spheres; the
        /// next hover or highlight call builds a fresh one.
        /// </summary>
        public static void ResetAnimationFinder()
        {
            animation_finder = null;
        }

        /// <summary>
        /// Clearing the finder, any pending auto-click and the face-geometry token together means
        /// no stale hover result, queued start or menu coroutine survives reselecting the tool.
        /// </summary>
        public override void HandleClickToolBoxButton()
        {
            animation_finder = null;
            auto_click_when_model_updated = 0;
            StopComputeFaceGeometry();
        }

        /// <summary>
        /// Ends any running animation, releases every animation slot and clears all position
        /// tweaks, optionally keeping the finder and its cached results.
        /// </summary>
        public static void DeactivateAnimations(bool reset_animation_finder = true,
            bool model_was_updated = false)
        {
            var at = FindTool<T_Animation>();
            if (reset_animation_finder)
                animation_finder = null;
            // A running animation is ended through the tool's Cancel before DeactivateAll releases
            // the slots and possibly destroys the animator objects.
            if (at.AnimationIsRunning())
                at.Cancel();
            Animator.DeactivateAll(model_was_updated);
            at.StopComputeFaceGeometry();
            // OR-ing keeps a pending update flag set even when a later call passes false;
            // HandleHover waits for this flag before performing an auto-click.
            at.model_was_updated |= model_was_updated;
        }
        
        
        /* Position tweaks: stores the matrix when an animated group is not at its
         * regular position.  Use properly with lock(position_tweaks_lock) if
         * accessed from a background thread.
         */
        private class PositionTweak
        {
            /// <summary>
            /// Matrix placed in front of the group's own matrix to get its animated placement;
            /// built by Animator.GetPositionTweak.
            /// </summary>
            public Matrix4x4 m;
        }
        /// <summary>
        /// Guards position_tweaks, position_tweaks_immutable and position_tweaked_tree, which are
        /// read from background search threads and written from the main thread.
        /// </summary>
        static object position_tweaks_lock = new object();

        /// <summary>
        /// Callers may read the returned dictionary outside the lock without copying it, because
        /// StorePositionTweak never writes into a dictionary flagged immutable. It is null until an
        /// animator stores a tweak, and again after DeactivateAll.
        /// </summary>
        private static Dictionary<GroupGeometry, PositionTweak> FetchPositionTweaks()
        {
            /* Atomic fetch, and at the same time mark that the dictionary is immutable
             * now, so that any subsequent change makes a copy instead of mutating it
             * in place.
             */
            lock (position_tweaks_lock)
            {
                position_tweaks_immutable = true;
                return position_tweaks;
            }
        }

        /// <summary>
        /// Returns null when no tweak exists, or when the cached tree is stale and read access
        /// can't be taken; the caller then has no tweaked tree for this call.
        /// </summary>
        public static BVH.BVH FetchPositionTweakedTree(Geometry geometry)
        {
            Dictionary<GroupGeometry, PositionTweak> pos_tweaks;
            BVH.BVH pos_tweaked_tree;
            lock (position_tweaks_lock)
            {
                position_tweaks_immutable = true;
                pos_tweaks = position_tweaks;
                pos_tweaked_tree = position_tweaked_tree;
            }
            /* the tree is reset to null whenever the tweaks change: recompute it */
            if (pos_tweaks != null && pos_tweaks.Count > 0 && pos_tweaked_tree == null)
                using (var read_access = geometry.TryReadAccess())
                    if (read_access != null)
                    {
                        // Built outside the lock so other threads can keep fetching and storing
                        // tweaks during the possibly long build.
                        pos_tweaked_tree = ComputePositionTweakedTree(geometry, pos_tweaks);

                        // If another caller installed a tree first, or the tweaks changed, this
                        // call still returns the tree it built but doesn't cache it.
                        lock (position_tweaks_lock)
                            if (position_tweaked_tree == null &&
                                pos_tweaks == position_tweaks) /* check pos_tweaks not changed meanwhile */
                                position_tweaked_tree = pos_tweaked_tree;
                    }
            return pos_tweaked_tree;
        }

        public static GroupGeometry GetClickableGroup(GroupGeometry group)
        {
            /* Walk the ancestors of "group", looking for the outermost group that
             * is clickable (opens the animation).
             */
            GroupGeometry result = null;
            // The walk stops at the first ancestor that is_active_self, or that isn't
            // is_active_rec. Since result is overwritten on each clickable match, the last one
            // found, the highest up, wins; null if none.
            while (group != null && group.is_active_rec && !group.is_active_self)
            {
                if (AnimationContext.GroupIsClickable(group.gdef))
                    result = group;
                group = group.parent;
            }
            return result;
        }

        private static BVH.BVH ComputePositionTweakedTree(Geometry geometry,
            Dictionary<GroupGeometry, PositionTweak> pos_tweaks)
        {
            /* Compute a BVH tree like the regular one, but where all groups that
             * have been animated are considered at their animated position.
             */
            var new_bvh = new BVH.BVH();
            var adder = new BVH.BVH.ObjectsAdder(new_bvh);

            // Each tweaked root starts its own walk; descendants that are themselves keys in
            // pos_tweaks are skipped here because they are walked with their own tweak.
            var pending_gg = new List<GroupGeometry>();
            foreach (var kv in pos_tweaks)
            {
                var ggroot = kv.Key;
                var pt = kv.Value;
                var tweaked_mat = (Matrix4x4d)pt.m;

                pending_gg.Add(ggroot);
                while (pending_gg.Count > 0)
                {
                    var ggeom = pending_gg.Pop();
                    // The root's tweak premultiplies the matrix of every descendant reached, so a
                    // moved parent carries its untweaked children along.
                    var tweaked_mat_inner = tweaked_mat * ggeom.matrix;

                    var tweaked_ggeom = new GroupGeometry(geometry, ggeom.gdef,
                        tweaked_mat_inner, ggeom.material,
                        ggeom.no_casts_shadows, ggeom.no_receives_shadows);
                    /* Used only to compute bounding boxes */
                    var transform = (Matrix4x4)tweaked_mat_inner;

                    // The copy's parent is GetClickableGroup(ggeom), the outermost clickable
                    // ancestor found by that walk and possibly null, rather than ggeom's own
                    // parent.
                    tweaked_ggeom.parent = GetClickableGroup(ggeom);

                    var lst = ggeom.gdef.cdef.face_edge_definitions;
                    if (lst != null)
                        adder.AddObjects(
                            lst.Count,
                            (i) =>
                            {
                                // Entries that aren't FaceDefinition yield null instead of a node;
                                // only faces get a bounding box.
                                var fdef = lst[i] as FaceDefinition;
                                if (fdef == null)
                                    return null;

                                var face_geom = new FaceGeometry
                                {
                                    group_geom = tweaked_ggeom,
                                    fdef = fdef
                                };

                                BBoxBuilder bb = new BVH.BBoxBuilder();
                                // The box covers the face loop's points after the tweaked
                                // transform, so the tree reflects the animated position rather
                                // than the modeled one.
                                for (int j = 0; j < fdef.loop.Length; j++)
                                    bb.Add(transform.MultiplyPoint((Vector3)fdef.loop[j]));
                                face_geom.bbox = bb.GetBBox();

                                return (BVH.BVHNodeBase)face_geom;
                            });
                    foreach (var ggchild in ggeom.children)
                        if (!pos_tweaks.ContainsKey(ggchild))
                            pending_gg.Add(ggchild);
                }
            }

            return new_bvh;
        }

        public override bool IsEditTool()
        {
            return false;
        }

        #region Data

        /// <summary>
        /// Holds one AnimationRequest per controller, the list of component definitions that own
        /// clickable groups, and the overlays to draw this frame. Searches run on each request's
        /// dispatcher and write their outcome under a lock on the request; main-thread calls read
        /// the last outcome, so results lag one search behind the calls that schedule them.
        /// </summary>
        class AnimationFinder
        {
            /// <summary>
            /// Its fields are written by Th_SearchAnimGroup and read by TryGetResult and
            /// TryFindHover, each time inside lock on the request object.
            /// </summary>
            class AnimationRequest : BkgndThread.Dispatcher
            {
                internal GroupGeometry ggeom;
                /// <summary>
                /// 0 when the point touches a box, the ray length to the box entry otherwise;
                /// +infinity when nothing was hit.
                /// </summary>
                internal float f_distance;
                internal Vector3 center_avoidance_sphere;
                /// <summary>
                /// -1 after a touch, so no point can be inside it; +infinity if a hover search
                /// tested no box, in which case every later point counts as inside.
                /// </summary>
                internal float radius_avoidance_sphere;
                internal bool inside_avoidance_sphere;
            }

            /* Avoidance sphere: in hover mode, when no group is touched, we write
             * down a sphere around the explored point in which no group can be
             * touched.  When the point explored next is inside this sphere, we set
             * inside_avoidance_sphere to true and don't search again.
             */

            AnimationRequest[] animation_requests;
            /// <summary>
            /// Built once, lazily, by Th_BuildCDefsWithAnimations on a background thread; written
            /// under lock(this) and read by the draw callback under the same lock.
            /// </summary>
            List<ComponentDefinition> cdefs_with_animations;

            /// <summary>
            /// Static because the draw callback is static and registered only once; they are filled
            /// the first time a finder is constructed.
            /// </summary>
            static Mesh cube_mesh;
            static Material cube_material, cube_material_highlight;
            static Material cube_material_highlight_distance, cube_material_edit, cube_material_invalid;

            /// <summary>
            /// Single dispatcher shared by all finders for building the cdef list, separate from
            /// the per-controller search dispatchers.
            /// </summary>
            static BkgndThread.Dispatcher animation_group_computer = new BkgndThread.Dispatcher();

            /// <summary>
            /// Up to two highlighted groups, slot 0 and slot 1 by controller index, drawn with
            /// their own material and left out of the plain instanced boxes.
            /// </summary>
            GroupGeometry draw_overlay_0, draw_overlay_1;
            DrawMode draw_mode_0, draw_mode_1;
            Matrix4x4? draw_move_rot_matrix;
            bool draw_others;
            /// <summary>
            /// Time.frameCount of the last SetupVisibility; nothing is drawn unless some Add method
            /// ran in the current frame.
            /// </summary>
            int updated_frame_num;
            /// <summary>
            /// Reused instancing buffer of 500 matrices, filled and flushed in batches by
            /// _DrawAnimationBoxes.
            /// </summary>
            static Matrix4x4[] draw_matrices;

            internal AnimationFinder()
            {
                // The static fields double as a first-time flag: the draw callback is registered
                // only once, however many finders get created and dropped.
                if (cube_mesh == null)
                {
                    var at = FindTool<T_Animation>();
                    DrawMeshCamera.AddDrawMeshes(_DrawAnimationBoxes);
                    cube_mesh = at.cubeMesh;
                    cube_material = at.cubeMaterial;
                    cube_material_highlight = at.cubeMaterialHighlight;
                    cube_material_highlight_distance = at.laserMoveMat;
                    cube_material_edit = at.cubeMaterialEdit;
                    cube_material_invalid = at.cubeMaterialInvalid;
                }
            }

            bool VisibilityWasSetupThisFrame
            {
                get { return updated_frame_num == Time.frameCount; }
            }

            /// <summary>
            /// Called by every Add method, so callers must re-add their overlays each frame; the
            /// first call of a new frame wipes the previous frame's overlays and draw_others.
            /// </summary>
            void SetupVisibility()
            {
                if (!VisibilityWasSetupThisFrame)
                {
                    draw_overlay_0 = draw_overlay_1 = null;
                    draw_others = false;
                    updated_frame_num = Time.frameCount;
                }
            }

            internal void AddVisibilityOthers()
            {
                SetupVisibility();
                draw_others = true;
            }

            /// <summary>
            /// Indices other than 0 and 1 set no overlay but still overwrite draw_move_rot_matrix,
            /// which both overlays share; a later call without a matrix clears it.
            /// </summary>
            internal void AddVisibility(int index, GroupGeometry ggeom, DrawMode mode,
                Matrix4x4? move_rot_matrix = null)
            {
                SetupVisibility();
                switch (index)
                {
                    case 0:
                        draw_overlay_0 = ggeom;
                        draw_mode_0 = mode;
                        break;

                    case 1:
                        draw_overlay_1 = ggeom;
                        draw_mode_1 = mode;
                        break;
                }
                draw_move_rot_matrix = move_rot_matrix;
            }
            
            internal static void GetRay(BaroqueUI.Controller ctrl,
                out Vector3 f_position, out Vector3 f_forward)
            {
                /* Convert the ray to the model's local coordinates
                 */
                f_position = (Vector3)ToolBase.GetPos(ctrl);
                f_forward = ToolBase.model.transform.InverseTransformDirection(
                    LaserFinder.RayDirection(ctrl));
            }
            
            /// <summary>
            /// Only schedules the build when the list is missing; the re-check inside the job
            /// avoids rebuilding if a search thread built it meanwhile. If read access can't be
            /// taken, the job gives up and a later call schedules it again.
            /// </summary>
            internal void ComputeCDefsWithAnimation()
            {
                if (cdefs_with_animations == null)
                {
                    var geometry = ToolBase.model.geometry;
                    animation_group_computer.Schedule(() =>
                    {
                        using (var read_access = geometry.TryReadAccess())
                        {
                            if (read_access == null)
                                return;

                            if (cdefs_with_animations == null)
                                Th_BuildCDefsWithAnimations(read_access);
                        }
                    });
                }
            }

            internal bool TryFind(BaroqueUI.Controller ctrl, double distance_max,
                out Vector3 f_position, out Vector3 f_forward, out GroupGeometry anim_ggeom,
                out float f_distance)
            {
                called_laserfinder_raytrace = true;
                /* The search is done by another thread; we return the result of the
                 * previous search.
                 */
                Geometry _geometry = model.geometry;
                var anim_req = ctrl.GetAdditionalData(ref animation_requests);
                Vector3 position, forward;
                GetRay(ctrl, out position, out forward);
                // The ray is captured in locals so the background search uses this frame's values.
                anim_req.Schedule(() =>
                {
                    Th_SearchAnimGroup(_geometry, anim_req, position, forward,
                        (float)distance_max);
                });
                f_position = position;
                f_forward = forward;

                // Reading the result also clears inside_avoidance_sphere, so the search just
                // queued is allowed to store its outcome.
                return TryGetResult(ctrl, out anim_ggeom, out f_distance);
            }

            internal bool TryGetResult(BaroqueUI.Controller ctrl, out GroupGeometry anim_ggeom, out float f_distance)
            {
                var anim_req = ctrl.GetAdditionalData(ref animation_requests);
                lock (anim_req)
                {
                    /* read out the final values */
                    f_distance = anim_req.f_distance;
                    anim_ggeom = anim_req.ggeom;

                    /* clear this because we want to avoid the avoidance sphere kick in */
                    anim_req.inside_avoidance_sphere = false;
                }
                return anim_ggeom != null;
            }

            /// <summary>
            /// Hover search uses the laser's end point only, with no ray. When the previous search
            /// found nothing and the point is still inside the sphere it left, no search is queued,
            /// and the flag makes any search already running discard its result.
            /// </summary>
            internal bool TryFindHover(BaroqueUI.Controller ctrl, out GroupGeometry ggeom)
            {
                var anim_req = ctrl.GetAdditionalData(ref animation_requests);
                var laser_end_pos = (Vector3)ToolBase.GetPos(ctrl);
                lock (anim_req)
                {
                    ggeom = anim_req.ggeom;
                    if (ggeom == null)
                    {
                        var avoid_center = anim_req.center_avoidance_sphere;
                        var avoid_radius = anim_req.radius_avoidance_sphere;
                        if (Vector3.Distance(laser_end_pos, avoid_center) < avoid_radius)
                        {
                            anim_req.inside_avoidance_sphere = true;
                            return false;   /* inside the avoidance sphere */
                        }
                    }
                    anim_req.inside_avoidance_sphere = false;
                    /* else outside the avoidance sphere, keep looking */
                }
                Geometry _geometry = model.geometry;
                Debug.Assert(_geometry != null);
                // The touch threshold is 1.9 times the selection's minimum face distance, wider
                // than the 1.4 factor HandleHover passes to TryFind.
                var distance_to_contact = (float)(1.9 * ToolBase.selection.DistanceFaceMin());
                anim_req.Schedule(() =>
                {
                    Th_SearchAnimGroup(_geometry, anim_req, laser_end_pos, Vector3.zero,
                        distance_to_contact, hover_mode: true);
                });
                // Returns the group from the previous search, not from the one just queued.
                return ggeom != null;
            }
            

            /// <summary>
            /// Returns the group's own matrix when no tweak is stored for it; otherwise the tweak
            /// times that matrix, computed in single precision and converted back.
            /// </summary>
            static Matrix4x4d TweakMatrix(
                Dictionary<GroupGeometry, PositionTweak> pos_tweaks,
                GroupGeometry ggeom)
            {
                /* apply the animation to the box */
                var m = ggeom.matrix;
                PositionTweak tweak;
                if (pos_tweaks != null &&
                    pos_tweaks.TryGetValue(ggeom, out tweak))
                    m = (Matrix4x4d)(tweak.m * (Matrix4x4)m);
                return m;
            }

            /// <summary>
            /// Clamps pt onto the oriented box of the group's component at its animated position,
            /// one box axis at a time. Example: half-size 1 along ex and pt 3 units along ex from
            /// the center give overshoot 2, so pt moves back 2 along ex onto the face; at -3 it
            /// moves forward 2. A point already inside, or failure to get read access, leaves pt
            /// unchanged.
            /// </summary>
            public static Vector3 TryMovePointInsideGroupBoundary(
                Geometry geometry, Vector3 pt, GroupGeometry ggeom)
            {
                var pos_tweaks = FetchPositionTweaks();
                using (var read_access = geometry.TryReadAccess())
                {
                    if (read_access != null)
                    {
                        var bb = read_access.ComputeBounds(ggeom.gdef.cdef);
                        NotAlignedBounds nab = new NotAlignedBounds(bb, TweakMatrix(pos_tweaks, ggeom), 0);

                        Vector3 ex, ey, ez;
                        nab.ComputeOrthonormalBasis(out ex, out ey, out ez);

                        Vector3 box_to_pt = pt - nab.center;
                        float box_half_x = Mathf.Abs(Vector3.Dot(nab.dx, ex));
                        float box_half_y = Mathf.Abs(Vector3.Dot(nab.dy, ey));
                        float box_half_z = Mathf.Abs(Vector3.Dot(nab.dz, ez));
                        float box_to_pt_x = Vector3.Dot(box_to_pt, ex);
                        float box_to_pt_y = Vector3.Dot(box_to_pt, ey);
                        float box_to_pt_z = Vector3.Dot(box_to_pt, ez);
                        float over_box_x = Mathf.Abs(box_to_pt_x) - box_half_x;
                        float over_box_y = Mathf.Abs(box_to_pt_y) - box_half_y;
                        float over_box_z = Mathf.Abs(box_to_pt_z) - box_half_z;
                        if (over_box_x > 0)
                            pt -= ex * (box_to_pt_x > 0 ? over_box_x : -over_box_x);
                        if (over_box_y > 0)
                            pt -= ey * (box_to_pt_y > 0 ? over_box_y : -over_box_y);
                        if (over_box_z > 0)
                            pt -= ez * (box_to_pt_z > 0 ? over_box_z : -over_box_z);
                    }
                }
                return pt;
            }
            
            /// <summary>
            /// Runs on a request's dispatcher. Tests the point against the oriented box of each
            /// clickable group at its tweaked position: the best-scoring touched box wins; without
            /// a touch the first box entered along the ray is kept, or in hover mode the smallest
            /// miss margin is recorded. The outcome goes to anim_req unless TryFindHover flagged
            /// the point as inside the avoidance sphere.
            /// </summary>
            void Th_SearchAnimGroup(Geometry geometry, AnimationRequest anim_req,
                Vector3 f_position, Vector3 f_forward,
                float distance_for_touch_max, bool hover_mode = false)
            {
                /* the group whose box is touched by f_position, if any */
                GroupGeometry a_group = null;

                /* otherwise, the group whose box is reached first along the ray,
                 * and the distance along the ray to reach it
                 */
                GroupGeometry best_any_group = null;
                float best_f_distance = float.PositiveInfinity;

                /* in hover mode, the radius of the avoidance sphere */
                float best_any_result = float.PositiveInfinity;

                var pos_tweaks = FetchPositionTweaks();

                using (var read_access = geometry.TryReadAccess())
                {
                    if (read_access == null)
                        return;     /* failed to acquire the readlock */

                    if (cdefs_with_animations == null)
                        Th_BuildCDefsWithAnimations(read_access);

                    // Every rendered instance of each listed definition is tested, sharing the
                    // bounds computed once per definition.
                    foreach (var cdef in cdefs_with_animations)
                    {
                        if (cdef.rendered_groups == null)
                            continue;

                        /* compute the box of the object in its own coordinates */
                        var bb = read_access.ComputeBounds(cdef);

                        foreach (var ggeom in cdef.rendered_groups)
                        {
                            if (!AnimationContext.GroupIsClickable(ggeom.gdef))
                                continue;

                            /* we use the animated position to compute whether the laser
                             * ray intersects the object
                             */
                            NotAlignedBounds nab = new NotAlignedBounds(bb, TweakMatrix(pos_tweaks, ggeom), 0);
                            Vector3 ex, ey, ez;
                            nab.ComputeOrthonormalBasis(out ex, out ey, out ez);

                            Vector3 box_to_pt = f_position - nab.center;
                            float box_half_x = Mathf.Abs(Vector3.Dot(nab.dx, ex));
                            float box_half_y = Mathf.Abs(Vector3.Dot(nab.dy, ey));
                            float box_half_z = Mathf.Abs(Vector3.Dot(nab.dz, ez));
                            float box_to_pt_x = Vector3.Dot(box_to_pt, ex);
                            float box_to_pt_y = Vector3.Dot(box_to_pt, ey);
                            float box_to_pt_z = Vector3.Dot(box_to_pt, ez);
                            float over_box_x = Mathf.Abs(box_to_pt_x) - box_half_x;
                            float over_box_y = Mathf.Abs(box_to_pt_y) - box_half_y;
                            float over_box_z = Mathf.Abs(box_to_pt_z) - box_half_z;
                            // over_max is negative inside the box and otherwise the largest
                            // per-axis overshoot, not a Euclidean distance: a point 0.3 out on x
                            // and 0.2 out on y scores 0.3.
                            float over_max = Mathf.Max(over_box_x, over_box_y, over_box_z);
                            // Lowering the threshold to each accepted score means a later box wins
                            // only if it scores lower, so the deepest or closest touched box is
                            // chosen.
                            if (over_max < distance_for_touch_max)
                            {
                                distance_for_touch_max = over_max;
                                a_group = ggeom;
                            }
                            else if (hover_mode)
                            {
                                // Margin by which this box missed the threshold. The smallest
                                // becomes the avoidance radius: moving the point by less than that
                                // changes no per-axis overshoot enough to reach any tested box.
                                best_any_result = Mathf.Min(best_any_result,
                                    over_max - distance_for_touch_max);
                            }
                            else if (a_group == null)
                            {
                                /* distance "t" along the ray needed to enter the box */
                                float t = 0f;

                                // Per axis, when the point lies outside on that axis and the ray
                                // heads toward the box along it, the entry distance is the
                                // overshoot divided by the approach rate; the largest over the
                                // three axes is where all slabs are reached. Example: overshoot 2
                                // on x with forward·ex = -1 from the positive side gives t = 2.
                                float forward_x = Vector3.Dot(f_forward, ex);
                                float toward_x = box_to_pt_x >= 0 ? -forward_x : forward_x;
                                if (over_box_x > 1e-05 && toward_x > 1e-05)
                                    t = over_box_x / toward_x;

                                float forward_y = Vector3.Dot(f_forward, ey);
                                float toward_y = box_to_pt_y >= 0 ? -forward_y : forward_y;
                                if (over_box_y > 1e-05 && toward_y > 1e-05)
                                    t = Mathf.Max(t, over_box_y / toward_y);

                                float forward_z = Vector3.Dot(f_forward, ez);
                                float toward_z = box_to_pt_z >= 0 ? -forward_z : forward_z;
                                if (over_box_z > 1e-05 && toward_z > 1e-05)
                                    t = Mathf.Max(t, over_box_z / toward_z);

                                // Boxes that can't be entered before the best hit so far are
                                // skipped without the check below.
                                if (t >= best_f_distance)
                                    continue;

                                /* now verify that f_position+f_forward*t is really
                                 * on the box
                                 */
                                over_box_x = Mathf.Abs(box_to_pt_x + t * forward_x) - box_half_x;
                                over_box_y = Mathf.Abs(box_to_pt_y + t * forward_y) - box_half_y;
                                over_box_z = Mathf.Abs(box_to_pt_z + t * forward_z) - box_half_z;
                                var over_max_2 = Mathf.Max(over_box_x, over_box_y, over_box_z);
                                // The 1e-05 tolerance accepts a point on the box surface; a ray
                                // passing beside the box fails here even with a positive t.
                                if (over_max_2 < 1e-05)
                                {
                                    best_f_distance = t;
                                    best_any_group = ggeom;
                                }
                            }
                        }
                    }
                }

                /* a group touched by f_position takes precedence */
                if (a_group != null)
                {
                    // A radius of -1 means no laser point can lie inside it, so a touch never
                    // leaves an avoidance sphere.
                    best_f_distance = 0;
                    best_any_group = a_group;
                    best_any_result = -1f;
                }

                lock (anim_req)
                {
                    // While TryFindHover reports the point inside the avoidance sphere, the store
                    // is skipped and the previous result and sphere stay in place.
                    if (anim_req.inside_avoidance_sphere)
                        return;
                    anim_req.f_distance = best_f_distance;
                    anim_req.ggeom = best_any_group;
                    anim_req.center_avoidance_sphere = f_position;
                    anim_req.radius_avoidance_sphere = best_any_result;
                }
            }

            /* Build the list of cdefs of clickable groups, starting at
             * read_access.CurrentCDef() and not descending into clickable groups.
             */
            void Th_BuildCDefsWithAnimations(Geometry.ReadAccess read_access)
            {
                var cdefs = new List<ComponentDefinition>();
                List<ComponentDefinition> queue = new List<ComponentDefinition>(){
                                read_access.CurrentCDef()};
                // Visited tracks definitions, not groups, so a definition reached through several
                // groups is listed or explored once.
                var visited = new HashSet<ComponentDefinition>();
                while (queue.Count > 0)
                {
                    var cdef = queue.Pop();
                    if (cdef.subgroups == null)
                        continue;       /* no "interesting" children */

                    foreach (var gdef in cdef.subgroups.Values)
                        if (visited.Add(gdef.cdef))
                        {
                            if (AnimationContext.GroupIsClickable(gdef))
                                cdefs.Add(gdef.cdef);
                            else
                                queue.Add(gdef.cdef);
                        }
                }

                // Published under lock(this) to match the lock the draw callback takes on the
                // finder.
                lock (this)
                    cdefs_with_animations = cdefs;
            }

            /// <summary>
            /// Registered once with DrawMeshCamera and invoked with a camera. Draws instanced plain
            /// boxes for clickable groups in the cdef list when draw_others is set, then the
            /// up-to-two overlay boxes with mode-specific materials.
            /// </summary>
            static void _DrawAnimationBoxes(Camera camera)
            {
                /* in main thread */
                Animator.FlushAnimatedPositions();

                if (animation_finder == null ||
                    !animation_finder.VisibilityWasSetupThisFrame)
                    return;

                IEnumerable<ComponentDefinition> cdefs_with_animations = null;
                if (animation_finder.draw_others)
                {
                    lock (animation_finder)
                        cdefs_with_animations = animation_finder.cdefs_with_animations;
                }
                // With draw_others unset, or before the background list exists, only the overlays
                // are drawn.
                if (cdefs_with_animations == null)
                    cdefs_with_animations = Array.Empty<ComponentDefinition>();

                var geometry = SceneLoader.Get<Model>().geometry;
                if (geometry == null)
                    return;

                if (draw_matrices == null)
                    draw_matrices = new Matrix4x4[500];
                var draw_count = 0;

                var model_matrix = Matrix4x4.identity;
                var t = SceneLoader.Get<Model>().transform;
                // Box matrices are built in the model's space and prefixed with the model's local
                // position, rotation and scale.
                model_matrix.SetTRS(t.localPosition, t.localRotation, t.localScale);
                using (var read_access = geometry.TryReadAccess())
                {
                    if (read_access == null)
                        return;

                    var pos_tweaks = FetchPositionTweaks();

                    foreach (var cdef in cdefs_with_animations)
                    {
                        var bb = read_access.ComputeBounds(cdef);

                        foreach (GroupGeometry ggeom in cdef.rendered_groups)
                        {
                            if (!AnimationContext.GroupIsClickable(ggeom.gdef))
                                continue;

                            if (ggeom == animation_finder.draw_overlay_0 ||
                                ggeom == animation_finder.draw_overlay_1)
                                continue;

                            // A fresh copy of the model matrix per box, since GetGroupMatrix
                            // multiplies into its ref argument.
                            Matrix4x4 local_model_matrix = model_matrix;
                            GetGroupMatrix(ggeom, bb, pos_tweaks, ref local_model_matrix);

                            draw_matrices[draw_count++] = local_model_matrix;
                            // A full buffer is drawn at once and the count reset to 0 through
                            // DrawFlush's return value.
                            if (draw_count == draw_matrices.Length)
                                draw_count = DrawFlush(camera, draw_count);
                        }
                    }
                    if (draw_count > 0)
                        DrawFlush(camera, draw_count);

                    /* draw the group at big size (more visible) when editing the animation */
                    if (animation_finder.draw_move_rot_matrix.HasValue)
                        model_matrix *= animation_finder.draw_move_rot_matrix.Value;
                    // The move/rotate matrix is multiplied after the model matrix, so it applies
                    // in model space to both overlays but never to the instanced boxes drawn
                    // above.
                    DrawExtraGroup(read_access, animation_finder.draw_overlay_0,
                        animation_finder.draw_mode_0, model_matrix, camera, pos_tweaks);
                    DrawExtraGroup(read_access, animation_finder.draw_overlay_1,
                        animation_finder.draw_mode_1, model_matrix, camera, pos_tweaks);
                }
            }

            /// <summary>
            /// Modes not listed in the switch, HighlightAtDistance included, keep the default
            /// laserMoveMat-based material.
            /// </summary>
            static void DrawExtraGroup(Geometry.ReadAccess read_access, GroupGeometry ggeom,
                DrawMode draw_mode, Matrix4x4 model_matrix, Camera camera,
                Dictionary<GroupGeometry, T_Animation.PositionTweak> pos_tweaks)
            {
                if (ggeom == null)
                    return;

                var bb = read_access.ComputeBounds(ggeom.gdef.cdef);
                GetGroupMatrix(ggeom, bb, pos_tweaks, ref model_matrix);

                var mat = cube_material_highlight_distance;
                switch (draw_mode)
                {
                    case DrawMode.Highlight:
                    case DrawMode.HighlightOpaque:
                        mat = cube_material_highlight;
                        break;
                
                    case DrawMode.Invalid:
                        mat = cube_material_invalid;
                        break;

                    case DrawMode.Edit:
                        mat = cube_material_edit;
                        break;
                }

                Graphics.DrawMesh(cube_mesh, model_matrix, mat, 0, camera, 0, null,
                    ShadowCastingMode.Off, false);
            }
            
            /// <summary>
            /// Builds a matrix whose first three columns are twice the box half-axis vectors and
            /// whose translation is the box center, so the cube mesh is stretched over the tweaked
            /// bounds enlarged by the tight-fitting expand, then appends it to model_matrix.
            /// </summary>
            static void GetGroupMatrix(GroupGeometry ggeom, Bounds bb, Dictionary<GroupGeometry, T_Animation.PositionTweak> pos_tweaks,
                ref Matrix4x4 model_matrix)
            {
                /* animated position to use */
                double expand = Selection.SelectGroup.GetTightFittingExpand();
                NotAlignedBounds nab = new NotAlignedBounds(bb, TweakMatrix(pos_tweaks, ggeom), expand);
                var m = Matrix4x4.identity;
                m.SetColumn(0, nab.dx * 2);
                m.SetColumn(1, nab.dy * 2);
                m.SetColumn(2, nab.dz * 2);
                var last_column = (Vector4)nab.center;
                last_column.w = 1;
                m.SetColumn(3, last_column);
                model_matrix = model_matrix * m;
            }

            /// <summary>
            /// Draws the first j buffered matrices; returning 0 lets the caller reset its count in
            /// one statement.
            /// </summary>
            static int DrawFlush(Camera camera, int j)
            {
                Graphics.DrawMeshInstanced(
                    cube_mesh, 0,
                    cube_material,
                    draw_matrices, j,
                    properties: null,
                    castShadows: ShadowCastingMode.Off,
                    receiveShadows: false,
                    layer: 0,
                    camera: camera);

                return 0;
            }
        }

        /// <summary>
        /// Chooses the overlay material in DrawExtraGroup; Highlight and HighlightOpaque share one
        /// material.
        /// </summary>
        public enum DrawMode
        {
            Highlight, HighlightAtDistance, Edit, Invalid, HighlightOpaque
        }

        /// <summary>
        /// MonoBehaviour on a GameObject mirroring one group; its local transform is the group's
        /// animated pose. The slot number hs_anim (0 for none) links it to the large sketch's
        /// animation matrices, and hs_modified_anim, the Time.time of its last flush, picks which
        /// slot to reclaim.
        /// </summary>
        class Animator : MonoBehaviour
        {
            internal Geometry geometry;
            internal GroupGeometry anim_ggeom;
            /// <summary>
            /// Index of the next complex-animation action; StartComplexAnimation reads it and
            /// advances it by one on Accept.
            /// </summary>
            internal int action_number;

            /// <summary>
            /// Euler angles read from the group's attributes and updated by complex cells, stored
            /// with y and z swapped relative to the attribute names.
            /// </summary>
            internal Vector3 _complex_rot;

            Vector3 saved_position;
            Quaternion saved_rotation;
            /// <summary>
            /// +1 for a mirrored original matrix (negative determinant), -1 otherwise; rotations
            /// are multiplied by it both when set and when read back.
            /// </summary>
            float neg_sign;

            byte hs_anim;
            float hs_modified_anim;

            internal void Setup(GroupGeometry anim_ggeom)
            {
                geometry = anim_ggeom.geometry;
                this.anim_ggeom = anim_ggeom;
                // A missing or unparsable attribute leaves the component at 0, since
                // float.TryParse writes 0 on failure.
                float.TryParse(AnimationContext.GetAttr(anim_ggeom, "rotx"), out _complex_rot.x);
                float.TryParse(AnimationContext.GetAttr(anim_ggeom, "roty"), out _complex_rot.z);
                float.TryParse(AnimationContext.GetAttr(anim_ggeom, "rotz"), out _complex_rot.y);
                neg_sign = anim_ggeom.gdef.original_matrix.NegativeDet() ? 1 : -1;
            }

            /// <summary>
            /// Animators marked by UpdateHugeSketchMatrix and not yet flushed; the set also keeps
            /// an animator from being queued twice within a flush.
            /// </summary>
            static HashSet<Animator> update_hugesketch_matrix = new HashSet<Animator>();

            internal static void DeactivateAll(bool model_was_updated)
            {
                /* Cancel all animations in the hugesketches. */
                lock (position_tweaks_lock)
                {
                    position_tweaks = null;
                    position_tweaked_tree = null;
                }

                // TryEndGroupsForAnimation runs first, so slots are released on every call;
                // animator objects are then destroyed only if slots existed or the model changed,
                // otherwise they are kept.
                if (TryEndGroupsForAnimation() ||
                    model_was_updated)
                {
                    if (all_animators != null)
                    {
                        foreach (var go in all_animators.Values)
                            go.DestroyGameObject();
                        all_animators = null;
                    }
                    anim_roots = null;
                }
            }


            /// <summary>
            /// Unity calls this before the component's first frame, after Setup has run in
            /// FindAnimator; it creates animators for the next level of animated subgroups and
            /// records the initial tweak.
            /// </summary>
            void Start()
            {
                /* called in the main thread */
                MakeSubAnimators(anim_ggeom);

                StorePositionTweak();
            }

            /// <summary>
            /// Pose to restore on Cancel, taken each time an animation begins on this animator.
            /// </summary>
            public void StartAnimate()
            {
                saved_position = transform.localPosition;
                saved_rotation = transform.localRotation;
            }

            static void MakeSubAnimators(GroupGeometry anim_ggeom)
            {
                /* Make animators for all subgroups of anim_ggeom that are
                 * clickable for animation or animatable.
                 */

                using (anim_ggeom.geometry.WaitReadAccess())
                {
                    var queue = new List<GroupGeometry>() { anim_ggeom };
                    while (queue.Count > 0)
                    {
                        var ggeom = queue.Pop();
                        // Descent stops at any child that gets an animator; that child's own Start
                        // continues the walk below it.
                        foreach (var ggchild in ggeom.children)
                        {
                            if (AnimationContext.GroupIsClickable(ggchild.gdef) ||
                                AnimationContext.CanBeAnimated(ggchild.gdef))
                                FindAnimator(ggchild);   /* animated child box */
                            else
                                queue.Add(ggchild);      /* non-animated child group */
                        }
                    }
                }
            }

            /// <summary>
            /// The animator's pose relative to the model, times the inverse of the group's matrix,
            /// gives the matrix that moves the group from its modeled place to its animated place.
            /// It depends on localToWorldMatrix, so moving a parent animator changes the result for
            /// every animator below.
            /// </summary>
            Matrix4x4 GetPositionTweak()
            {
                Matrix4x4 ggi = (Matrix4x4)anim_ggeom.inverse;
                Matrix4x4 inside = model.transform.worldToLocalMatrix * transform.localToWorldMatrix;
                return inside * ggi;
            }

            void ComputePositionTweak(Dictionary<GroupGeometry, PositionTweak> d)
            {
                var tw = new PositionTweak();
                tw.m = GetPositionTweak();
                d[anim_ggeom] = tw;
            }

            /// <summary>
            /// Copy-on-write: mutates the current dictionary only while no reader has fetched it,
            /// otherwise copies into a new one. Recursive mode records this animator and every
            /// Animator under it, since GetComponentsInChildren includes this one. Any store drops
            /// the cached tweaked tree.
            /// </summary>
            void StorePositionTweak(bool recursive = false)
            {
                lock (position_tweaks_lock)
                {
                    Dictionary<GroupGeometry, PositionTweak> d;
                    if (position_tweaks != null && !position_tweaks_immutable)
                        d = position_tweaks;
                    else
                    {
                        d = new Dictionary<GroupGeometry, PositionTweak>();
                        if (position_tweaks != null)    /* i.e. position_tweaks_immutable */
                        {
                            foreach (var kv in position_tweaks)
                                d.Add(kv.Key, kv.Value);
                        }
                    }
                    if (recursive)
                    {
                        foreach (var animchild in GetComponentsInChildren<Animator>())
                            animchild.ComputePositionTweak(d);
                    }
                    else
                        ComputePositionTweak(d);

                    position_tweaks_immutable = false;
                    position_tweaks = d;
                    position_tweaked_tree = null;
                }
            }

            internal void Accept()
            {
                StorePositionTweak(recursive: true);
            }

            /// <summary>
            /// Only restores the transform and schedules a flush; the stored tweak is left as it
            /// was.
            /// </summary>
            internal void Cancel()
            {
                transform.localPosition = saved_position;
                transform.localRotation = saved_rotation;
                UpdateHugeSketchMatrix();
            }

            /// <summary>
            /// component 0, 1 or 2 selects x, y or z of the local position; the change reaches the
            /// large sketch at the next flush.
            /// </summary>
            internal void UpdatePosition(int component, float value)
            {
                /* main thread only */
                var p = transform.localPosition;
                p[component] = value;
                transform.localPosition = p;
                UpdateHugeSketchMatrix();
            }

            internal Vector3 GetCurrentPosition()
            {
                return transform.localPosition;
            }

            internal void UpdateRotation(Vector3 rotation)
            {
                /* main thread only */
                _complex_rot = rotation;
                // Rotation is kept unsigned in _complex_rot and applied times neg_sign, so
                // GetCurrentRotation returns the same sign convention, though normalized by
                // Unity's eulerAngles.
                transform.localRotation = Quaternion.Euler(neg_sign * rotation);
                UpdateHugeSketchMatrix();
            }

            internal Vector3 GetCurrentRotation()
            {
                return transform.localRotation.eulerAngles * neg_sign;
            }

            /// <summary>
            /// Returns the lowest free slot from FIRST_ANIM up. With every slot taken, it cancels
            /// the animator with the smallest hs_modified_anim, the one flushed longest ago, and
            /// hands out its slot. Requires anim_roots to be allocated.
            /// </summary>
            static byte ReserveHSAnimNumber()
            {
                int best = -1;
                float best_mod_anim = float.PositiveInfinity;
                for (int i = FIRST_ANIM; i <= LAST_ANIM; i++)
                {
                    if (anim_roots[i] == null)
                        return (byte)i;
                    /* otherwise, we need to cancel one of those kept alive at the moment,
                     * choosing the one that was least recently used
                     */
                    if (anim_roots[i].hs_modified_anim < best_mod_anim)
                    {
                        best_mod_anim = anim_roots[i].hs_modified_anim;
                        best = i;
                    }
                }
                anim_roots[best].CancelAnimation();
                return (byte)best;
            }

            static void ReserveAnimNumbersAhead()
            {
                /* If less than 4 animation numbers are free, cancel the animations
                 * that were least recently modified.
                 */
                if (anim_roots == null)
                    return;   /* all canceled, so whatever */

                int frees = 0;
                for (int i = FIRST_ANIM; i <= LAST_ANIM; i++)
                    if (anim_roots[i] == null)
                        frees++;
                if (frees >= 4)
                    return;

                // Empty entries stay 0 in aa, indices 0 and 1 included, so after sorting there are
                // 2 + frees zeros in front and aa[5] is the (4 - frees)-th oldest stamp. Example:
                // frees = 1 puts zeros at 0..2, aa[5] is the third oldest, and at least three
                // animators are canceled, leaving at least four free slots.
                float[] aa = new float[anim_roots.Length];
                for (int i = FIRST_ANIM; i <= LAST_ANIM; i++)
                    if (anim_roots[i] != null)
                        aa[i] = anim_roots[i].hs_modified_anim;
                Array.Sort(aa);
                float max_mod_anim = aa[5];
                for (int i = FIRST_ANIM; i <= LAST_ANIM; i++)
                    if (anim_roots[i] != null && anim_roots[i].hs_modified_anim <= max_mod_anim)
                        anim_roots[i].CancelAnimation();
            }

            /// <summary>
            /// Frees the slot before telling the background thread to cancel it, then re-stores
            /// tweaks for this animator and its subtree from their current poses.
            /// </summary>
            void CancelAnimation()
            {
                /* called in the main thread */
                var a = hs_anim;
                Debug.Assert(anim_roots[hs_anim] == this);
                anim_roots[hs_anim] = null;
                hs_anim = 0;
                hs_modified_anim = 0;

                geometry.bkgnd_thread.RCancelAnimations(a);
                StorePositionTweak(true);
            }

            /// <summary>
            /// Cancels every slot on the model geometry's background thread without clearing
            /// anim_roots itself; DeactivateAll drops the array right after when this returns true.
            /// </summary>
            static bool TryEndGroupsForAnimation()
            {
                /* return true if there was something to cancel */
                update_hugesketch_matrix.Clear();

                if (anim_roots == null)
                    return false;

                Geometry geom = ToolBase.model.geometry;
                for (int i = FIRST_ANIM; i <= LAST_ANIM; i++)
                    geom.bkgnd_thread.RCancelAnimations(i);

                return true;
            }

            void UpdateHugeSketchMatrix()
            {
                /* called in the main thread; marks the animator to be
                 * updated by FlushAnimatedPositions()
                 */
                update_hugesketch_matrix.Add(this);
            }

            public static void FlushAnimatedPositions()
            {
                /* Called in the main thread.  This function flushes the positions
                 * currently moved by animations, to the HugeSketches.
                 */
                if (update_hugesketch_matrix.Count == 0)
                    return;

                var queue = new List<Animator>(update_hugesketch_matrix);

                // First pass: animators still without a slot get one and are registered with the
                // background thread (old number 0), and ReserveAnimNumbersAhead is queued at most
                // once per flush. Every marked animator gets the current time stamp.
                bool must_reserve_hs_anim = false;
                foreach (Animator anim in queue)
                {
                    if (anim.hs_anim == 0)
                    {
                        byte old_hs_anim = anim.hs_anim;
                        anim.hs_anim = ReserveHSAnimNumber();
                        anim.geometry.bkgnd_thread.RSetAnimation(anim.anim_ggeom,
                                                                 old_hs_anim, anim.hs_anim);
                        /* the first time in this frame that we reserve a new number,
                         * also schedule freeing some numbers ahead
                         */
                        if (!must_reserve_hs_anim)
                        {
                            must_reserve_hs_anim = true;
                            SceneLoader.OneShotEvent(ReserveAnimNumbersAhead);
                        }

                        Debug.Assert(anim_roots[anim.hs_anim] == null);
                        anim_roots[anim.hs_anim] = anim;
                    }
                    anim.hs_modified_anim = Time.time;
                }
                // All matrices go to the first large sketch of the first queued animator's
                // geometry.
                var hs = queue[0].geometry.large_sketches[0];

                var queue2 = new List<Transform>();
                while (queue.Count > 0)
                {
                    Animator anim = queue.Pop();
                    Debug.Assert(anim.hs_anim >= FIRST_ANIM);
                    Debug.Assert(anim.hs_modified_anim != 0);

                    // Each animator's tweak is sent in turn. Direct children with an Animator
                    // holding a slot are queued too, since their tweak comes from world matrices
                    // and changes when the parent moves; adding to update_hugesketch_matrix keeps
                    // any animator from being sent twice.
                    hs.SetAnimationMatrix(anim.hs_anim, anim.GetPositionTweak());
                    queue2.Add(anim.transform);
                    /* "recursively" find animators deeper in the hierarchy of boxes
                     * that have an animation number
                     */
                    while (queue2.Count > 0)
                    {
                        Transform transform = queue2.Pop();
                        // Only direct child transforms are scanned here; deeper animators are
                        // reached when the child animators added to queue are popped in turn.
                        var childcount = transform.childCount - 1;
                        for (int i = childcount; i >= 0; i--)
                        {
                            Transform tchild = transform.GetChild(i);
                            Animator animchild = tchild.GetComponent<Animator>();
                            if (animchild != null && animchild.hs_anim != 0)
                            {
                                if (update_hugesketch_matrix.Add(animchild))
                                    queue.Add(animchild);
                            }
                        }
                    }
                }
                // Cleared at the end so the next frame starts with no pending animators, including
                // the children added above.
                update_hugesketch_matrix.Clear();
            }
        }
        
        /// <summary>
        /// Drives one variable (x, y, z or a rotation) of one animator. Touching makes it follow
        /// the controller by relative drag; clicking at distance plays an eased move from the
        /// current value to the far end of the range or to the next sequence stop.
        /// </summary>
        class SimpleAnimationParams : IAnimationParams
        {
            internal GroupDefinition.Animation gdef_animation;
            internal Animator animator;

            float vMinimum;
            float vMaximum;
            float current;
            Matrix4x4 local_matrix_inverse;
            float? prev_value;
            /// <summary>
            /// auto_start_time stays Zero in drag mode; a non-zero value selects auto-play in
            /// HandleDrag and AlwaysStopAfterTriggerRelease.
            /// </summary>
            float auto_start, auto_stop;
            Timed.Time auto_start_time;
            /// <summary>
            /// Sequence stop the last auto-play aimed at; it wins ties when the closest stop is
            /// chosen.
            /// </summary>
            int current_sequence_index;
            Vector3 current_rot;

            internal SimpleAnimationParams(Animator animator, bool at_distance)
            {
                this.animator = animator;
                this.gdef_animation = animator.anim_ggeom.gdef.animation;

                vMinimum = ImportV((float)gdef_animation.minimum);
                vMaximum = ImportV((float)gdef_animation.maximum);
                // Maps model-local points into the animator's local space as of the start; drag
                // positions are measured in that fixed frame.
                local_matrix_inverse = animator.transform.worldToLocalMatrix *
                                       model.transform.localToWorldMatrix;
                current = GetCurrent();

                Activate(at_distance);
            }

            bool IsRotation
            {
                // Enum values from 3 up are treated as rotations in degrees, with wrap-around in
                // ImportV, ImportVAbs and AnimationBounds.
                get { return (int)gdef_animation.variable >= 3; }
            }

            float ImportV(float v)
            {
                /* in [0, 360[ in case of IsRotation, else returned as is
                 */
                if (IsRotation)
                {
                    // C# float remainder keeps the sign, hence the fix-up: -30 becomes 330.
                    v %= 360;
                    if (v < 0)
                        v += 360;
                }
                return v;
            }

            float ImportVAbs(float v)
            {
                /* in [0, 180] in case of IsRotation, else abs(v)
                 */
                if (IsRotation)
                {
                    v %= 360;
                    if (v < 0)
                        v += 360;
                    // Folds to the shorter angular distance: 270 becomes 90.
                    if (v > 180)
                        v = 360 - v;
                }
                else
                    v = Mathf.Abs(v);
                return v;
            }

            /// <summary>
            /// Limits a value to the range. For rotations the range may wrap: with min 350 and max
            /// 10 the span d is 20; 5 is 15 past the min and returns 365; 100 is 110 past, below
            /// the mid-gap cut 190, so it snaps to 10; 300 is 310 past and snaps to 350. A span
            /// under 0.15 or over 359.85 degrees leaves the rotation free.
            /// </summary>
            float AnimationBounds(float v)
            {
                if (IsRotation)
                {
                    var d = ImportV(vMaximum - vMinimum);       /* [0, 360] */
                    if (d < 0.15f || d > 360 - 0.15f)   /* d too small or d too large */
                        return v;

                    v = ImportV(v - vMinimum);
                    if (v <= d)
                        return v + vMinimum;
                    if (v < 360 - 0.5f * (360 - d))
                        return vMaximum;
                    return vMinimum;
                }
                if (v < vMinimum) v = vMinimum;
                if (v > vMaximum) v = vMaximum;
                return v;
            }

            /// <summary>
            /// Resets drag tracking and clamps the starting value; at distance, it also records the
            /// start time and value and picks auto_stop.
            /// </summary>
            void Activate(bool at_distance)
            {
                prev_value = null;
                current = AnimationBounds(current);
                auto_start_time = Timed.Time.Zero;
                if (at_distance)
                {
                    auto_start_time = Timed.time;
                    auto_start = current;
                    bool going_up;
                    if (gdef_animation.sequence == null)
                    {
                        // Without a sequence it heads to the farther end: with range 0..1 and
                        // current 0.2, d0 = 0.2 < d1 = 0.8, so it goes up to the maximum.
                        var d0 = ImportV(current - vMinimum);
                        var d1 = ImportV(vMaximum - current);
                        if (d0 < d1)
                        {
                            auto_stop = vMaximum;
                            going_up = true;
                        }
                        else
                        {
                            auto_stop = vMinimum;
                            going_up = false;
                        }
                    }
                    else
                    {
                        /* pick the next in the sequence after the closest one,
                         * preferring sequence[current_sequence_index] on ties
                         */
                        int best_i = 0;
                        // Example: stops {0, 90, 180}, current 85, index 0 give distances 85, 5,
                        // 95, so stop 1 is closest and the target is stop 2, 180, going up. From
                        // the last stop the index wraps to 0, and going_up compares that stop with
                        // the closest one, so 180 to 0 goes down.
                        float best_base_d = float.PositiveInfinity;

                        for (int i = 0; i < gdef_animation.sequence.Length; i++)
                        {
                            var base_d = ImportVAbs(gdef_animation.sequence[i] - current);
                            if (i == current_sequence_index)
                                base_d -= 0.0001f;
                            if (base_d < best_base_d)
                            {
                                best_base_d = base_d;
                                best_i = i;
                            }
                        }
                        current_sequence_index = best_i + 1;
                        if (!(current_sequence_index < gdef_animation.sequence.Length))
                            current_sequence_index = 0;
                        /* check the direction relative to "best_i" */
                        auto_stop = gdef_animation.sequence[current_sequence_index];
                        going_up = auto_stop > gdef_animation.sequence[best_i];
                        auto_stop = ImportV(auto_stop);
                    }

                    if (IsRotation)
                    {
                        /* make sure the rotation goes in the chosen direction */
                        if (going_up)
                        {
                            // Example: start 350 going up to stop 10 becomes 350 to 370, so Lerp
                            // passes through 0 instead of sweeping back through 180.
                            if (auto_stop < auto_start + 1e-5f)
                                auto_stop += 360;
                        }
                        else
                        {
                            if (auto_stop > auto_start - 1e-5f)
                                auto_stop -= 360;
                        }
                    }
                }
            }

            /// <summary>
            /// Controller position, taken in model space, expressed in the animator's start frame:
            /// one coordinate for translations, or for rotations the angle in degrees around that
            /// axis via Atan2 (RotX uses y over z). Unknown variables give 0.
            /// </summary>
            float Position2Value(Vector3d position)
            {
                var tr = position;
                var pp = local_matrix_inverse.MultiplyPoint((Vector3)tr);
                switch (gdef_animation.variable)
                {
                    case GroupDefinition.Animation.EVariable.X:
                        return pp.x;

                    case GroupDefinition.Animation.EVariable.Y:
                        return pp.y;

                    case GroupDefinition.Animation.EVariable.Z:
                        return pp.z;

                    case GroupDefinition.Animation.EVariable.RotX:
                        return Mathf.Atan2(pp.y, pp.z) * Mathf.Rad2Deg;

                    case GroupDefinition.Animation.EVariable.RotY:
                        return Mathf.Atan2(pp.z, pp.x) * Mathf.Rad2Deg;

                    case GroupDefinition.Animation.EVariable.RotZ:
                        return Mathf.Atan2(pp.x, pp.y) * Mathf.Rad2Deg;
                }
                return 0;
            }

            /// <summary>
            /// Also refreshes current_rot, so SetCurrent later changes only the one rotation axis
            /// and keeps the other two.
            /// </summary>
            float GetCurrent()
            {
                var pos = animator.GetCurrentPosition();
                current_rot = animator.GetCurrentRotation();
                switch (gdef_animation.variable)
                {
                    case GroupDefinition.Animation.EVariable.X:
                        return pos.x;

                    case GroupDefinition.Animation.EVariable.Y:
                        return pos.y;

                    case GroupDefinition.Animation.EVariable.Z:
                        return pos.z;

                    case GroupDefinition.Animation.EVariable.RotX:
                        return current_rot.x;

                    case GroupDefinition.Animation.EVariable.RotY:
                        return current_rot.y;

                    case GroupDefinition.Animation.EVariable.RotZ:
                        return current_rot.z;
                }
                return 0;
            }

            /// <summary>
            /// current keeps the unbounded value, so drag increments accumulate past a limit and
            /// only the applied value v is bounded; moving back must first undo the overshoot.
            /// </summary>
            void SetCurrent(float next_current)
            {
                current = next_current;

                float v = AnimationBounds(current);
                switch (gdef_animation.variable)
                {
                    case GroupDefinition.Animation.EVariable.X:
                        animator.UpdatePosition(0, v);	/* X=0, Y=1, Z=2 */
                        break;
                    case GroupDefinition.Animation.EVariable.Y:
                        animator.UpdatePosition(1, v);
                        break;
                    case GroupDefinition.Animation.EVariable.Z:
                        animator.UpdatePosition(2, v);
                        break;

                    case GroupDefinition.Animation.EVariable.RotX:
                        current_rot.x = v;
                        animator.UpdateRotation(current_rot);
                        break;
                    case GroupDefinition.Animation.EVariable.RotY:
                        current_rot.y = v;
                        animator.UpdateRotation(current_rot);
                        break;
                    case GroupDefinition.Animation.EVariable.RotZ:
                        current_rot.z = v;
                        animator.UpdateRotation(current_rot);
                        break;
                }
            }

            bool IAnimationParams.HandleDrag(BaroqueUI.Controller ctrl)
            {
                // Auto-play ignores the controller and returns false once the move is done.
                if (auto_start_time.seconds != 0)
                    return AutoAnimate();

                float value = Position2Value(ToolBase.GetPos(ctrl));
                // The first drag frame only records the reference value, so the group doesn't jump
                // to the controller.
                if (prev_value != null)
                {
                    /* Increment by the diff; beware that the diff could be large
                     * if the rotation went round the full circle.
                     */
                    var value2 = current + value - prev_value.Value;
                    SetCurrent(value2);
                }
                prev_value = value;

                return true;
            }

            void IAnimationParams.Cancel()
            {
                animator.Cancel();
            }

            void IAnimationParams.Accept()
            {
                animator.Accept();
            }

            /// <summary>
            /// t runs from 0 to 1 over speed seconds (0.5 when unset). alpha mixes linear t with a
            /// fast-start sine weighted by ease_in percent and a slow-end sine weighted by ease_out
            /// percent: with ease_in 0, ease_out 100 and t = 0.5, slowblend is 0.707 and alpha =
            /// 0.5 + 0.207 × 0.5 ≈ 0.604. At t ≥ 1 it sets the end value and returns false.
            /// </summary>
            bool AutoAnimate()
            {
                float speed = gdef_animation.speed;
                if (speed < 1e-05)
                    speed = 0.5f;

                float t = (float)((Timed.time - auto_start_time) / speed);
                if (t < 1)
                {
                    float fastblend = Mathf.Sin((t - 1) * Mathf.PI / 2) + 1;	/* 0 -> 1 (fast) */
                    float slowblend = Mathf.Sin(t * Mathf.PI / 2);				/* 0 -> 1 (slow) */
                    float alpha = t
                                + (fastblend - t) * gdef_animation.ease_in * 0.01f * (1 - t)
                                + (slowblend - t) * gdef_animation.ease_out * 0.01f * (t);
                    SetCurrent(Mathf.Lerp(auto_start, auto_stop, alpha));
                    return true;
                }
                SetCurrent(auto_stop);
                return false;
            }

            /// <summary>
            /// Drag mode ends on trigger release; auto-play keeps running until AutoAnimate
            /// finishes.
            /// </summary>
            bool IAnimationParams.AlwaysStopAfterTriggerRelease()
            {
                return auto_start_time.seconds == 0;
            }
        }


        /// <summary>
        /// Plays one action of a complex animation: each drag frame passes elapsed seconds to
        /// activate_time, then copies each cell's value onto its animator, until length_time
        /// seconds have passed. cells and current_animators are parallel, with equal lengths.
        /// </summary>
        class ComplexAnimationParams : IAnimationParams
        {
            internal Action<double> activate_time;
            internal Timed.Time start_time; /* started playing at this time */
            internal double length_time; /* total activate_time in the cell animation */
            internal List<DynComp.Cell> cells;
            internal Animator[] current_animators;
            internal Action update_action_number;

            internal List<Func<string>> alerts;

            bool IAnimationParams.HandleDrag(BaroqueUI.Controller ctrl)
            {
                double d = Timed.time.seconds - start_time.seconds;

                if (activate_time != null)
                    activate_time(d);

                // Alerts become one message box the first time through and are then cleared, so it
                // opens once per play; the dialog opens from a one-shot event rather than inside
                // the drag handler.
                if (alerts != null)
                {
                    string title = ("Dynamic Component" +
                                    (alerts.Count <= 1 ? "" : $" ({alerts.Count} alerts)"));
                    string message = string.Join("\n\n",
                            alerts.Select(fn =>
                            {
                                string msg = fn();
                                string msg_lower = msg.ToLowerInvariant();
                                // Each alert becomes rich text by its prefix: HTML is converted, a
                                // leading '<richtext>' (10 characters) is stripped and the rest
                                // kept as is, anything else is escaped.
                                if (msg_lower.StartsWith("<html>"))
                                {
                                    return HtmlToRichText.ConvertHtmlToRichText(
                                            msg,
                                            listIndent: 2, inBodyBlock: false,
                                            inTd: false, divVspacePx: 16);
                                }
                                else if (msg_lower.StartsWith("<richtext>"))
                                {
                                    return msg.Substring(10);
                                }
                                else
                                    return HtmlToRichText.Escape(msg);
                            }));
                    // Unescapes backslash sequences: a doubled backslash is parked as U+FFFE,
                    // literal backslash-n and backslash-t become newline and tab, lone backslashes
                    // are dropped, then parked ones return as single backslashes. Example: a, two
                    // backslashes, b, backslash-n, c becomes a, one backslash, b, newline, c.
                    message = (message
                            .Replace(@"\\", "\uFFFE")
                            .Replace(@"\n", "\n")
                            .Replace(@"\t", "\t")
                            .Replace(@"\", "")
                            .Replace("\uFFFE", @"\"));
                    alerts = null;
                    SceneLoader.OneShotEvent(() =>
                        MessageBoxDialog.OpenMessageBoxDialog(pointer: ctrl,
                            title: title,
                            background_color: MessageBoxDialog.BLACK,
                            content: message,
                            reminder: null,
                            image: null,
                            font_size: null,
                            show_dont_show_again: true,
                            alert_context: null,
                            use_richtext_always: true));
                }

                // Animators are updated every frame, the first included, with whatever the cells
                // hold after activate_time.
                var n = current_animators.Length;
                for (var i = 0; i < n; i++)
                    AutoAnimate(current_animators[i], cells[i]);

                /* Time-based check */
                return d < length_time;
            }

            /// <summary>
            /// Skips non-finite values. Cell names map with y and z swapped: z drives local y
            /// (component 1) and y drives local z (component 2), and rotz and roty likewise go to
            /// _complex_rot.y and .z.
            /// </summary>
            static void AutoAnimate(Animator anim, Cell cell)
            {
                var value = (float)cell.value.AsDouble;
                if (!CheckFinite.IsFinite(value))
                {
                    return;
                }

                switch (cell.name)
                {
                    case "x":
                        _UpdatePosition(anim, cell, 0);
                        break;
                    case "z":
                        _UpdatePosition(anim, cell, 1);
                        break;
                    case "y":
                        _UpdatePosition(anim, cell, 2);
                        break;
                    case "rotx":
                        anim._complex_rot.x = value;
                        anim.UpdateRotation(anim._complex_rot);
                        break;
                    case "rotz":
                        anim._complex_rot.y = value;
                        anim.UpdateRotation(anim._complex_rot);
                        break;
                    case "roty":
                        anim._complex_rot.z = value;
                        anim.UpdateRotation(anim._complex_rot);
                        break;
                }
            }

            static void _UpdatePosition(Animator anim, Cell cell, int component)
            {
                // Positions are scaled by the component's lengthunit before being applied;
                // rotation cells are applied unscaled.
                var len = cell.value.AsDouble * cell.component.lengthunit;
                anim.UpdatePosition(component, (float)len);    /* X=0, Y=1, Z=2 */
            }

            void IAnimationParams.Accept()
            {
                // Advancing the action number only on Accept means a canceled play repeats the
                // same action next time.
                update_action_number();
                foreach (var anim in current_animators)
                    anim.Accept();
            }

            void IAnimationParams.Cancel()
            {
                foreach (var anim in current_animators)
                    anim.Cancel();
            }

            bool IAnimationParams.AlwaysStopAfterTriggerRelease()
            {
                return false;
            }

        }

        /// <summary>
        /// Contract between the tool and an animation: HandleDrag each frame, returning false when
        /// finished, then Accept or Cancel, plus whether trigger release ends it.
        /// </summary>
        interface IAnimationParams
        {
            bool HandleDrag(BaroqueUI.Controller ctrl);
            void Accept();
            void Cancel();
            bool AlwaysStopAfterTriggerRelease();
        }

        #endregion

        #region Animation

        /// <summary>
        /// Shared by all T_Animation instances and by the static helpers; recreated lazily wherever
        /// it is used.
        /// </summary>
        static AnimationFinder animation_finder;

        /// <summary>
        /// Accepted animated placement per group, copy-on-write as described in
        /// FetchPositionTweaks; the tree caches its BVH and is nulled on each change. All three are
        /// guarded by position_tweaks_lock.
        /// </summary>
        static Dictionary<GroupGeometry, PositionTweak> position_tweaks;
        static bool position_tweaks_immutable;
        static BVH.BVH position_tweaked_tree;
        /// <summary>
        /// all_animators maps each group to its mirror GameObject, animated or not; anim_roots maps
        /// slot numbers to animators. Both are allocated together in FindAnimator and dropped by
        /// DeactivateAll.
        /// </summary>
        static Dictionary<GroupGeometry, GameObject> all_animators;
        static Animator[] anim_roots;

        /// <summary>
        /// Token for the current menu coroutine; replacing or nulling it makes a running
        /// _ComputeFaceGeometry stop at its next check.
        /// </summary>
        object compute_face_geometry;
        bool recursive_menu_invocation;
        GroupGeometry recursive_menu_selection;

        /// <summary>
        /// group_id to start automatically once model_was_updated is set; 0 means none.
        /// </summary>
        internal int auto_click_when_model_updated;
        internal bool model_was_updated;

        /// <summary>
        /// Non-null while an animation runs; set by the Start methods and cleared by accept or
        /// cancel.
        /// </summary>
        IAnimationParams anim_params;
        Dictionary<GroupGeometry, int> _action_numbers;
        
        public bool AnimationIsRunning() => anim_params != null;


        /// <summary>
        /// Fails for a group with no simple animation definition; otherwise saves the animator's
        /// pose and builds the params, whose constructor clamps the value and, at distance, picks
        /// the target.
        /// </summary>
        bool StartSimpleAnimation(GroupGeometry anim_ggeom, bool at_distance)
        {
            Debug.Log($"Simple Animation: variable = " +
                      $"{anim_ggeom.gdef.animation?.variable}" +
                      $", at_distance = {at_distance}");
            if (anim_ggeom.gdef.animation == null)
                return false;

            var animator = FindAnimator(anim_ggeom);
            animator.StartAnimate();
            anim_params = new SimpleAnimationParams(animator, at_distance);
            return true;
        }

        bool StartComplexAnimation(GroupGeometry anim_ggeom, bool at_distance, DynComp.AnimationContext ac)
        {
            Debug.Assert(ac != null);
            // Complex animations only play from a click at distance, never from a touch.
            if (!at_distance)
            {
                Debug.Log("Complex Animation: at_distance == false, cancelled");
                return false;
            }

            var click_anim = FindAnimator(anim_ggeom);
            var action_number = click_anim.action_number;   /* absolute action number */
            Debug.Log($"Complex Animation: action_number = {action_number}");

            Action update_action_number = () =>
                    click_anim.action_number = action_number + 1;

            // ExtractAnimation supplies the time callback, the duration, the cells to copy and any
            // alerts for this action number.
            AnimationContext.ExtractAnimation(ac, action_number,
                out Action<double> activate_time, out double length_time,
                out List<Cell> cells, out List<Func<string>> alerts);

            var params_ = new ComplexAnimationParams
            {
                activate_time = activate_time,
                start_time = Timed.time,
                length_time = length_time,
                cells = cells,
                current_animators = new Animator[cells.Count],
                update_action_number = update_action_number,
                alerts = alerts,
            };
            // One animator per cell, found from the cell's component group; each pose is saved for
            // Cancel.
            for (int i = 0; i < params_.current_animators.Length; i++)
            {
                var anim = FindAnimator(params_.cells[i].component.ggeom);
                anim.StartAnimate();
                params_.current_animators[i] = anim;
            }

            anim_params = params_;
            return true;
        }

        /// <summary>
        /// Creates the shared finder on demand so callers outside the tool can use it.
        /// </summary>
        public static bool TryFindHover(BaroqueUI.Controller controller, out GroupGeometry anim_ggeom)
        {
            if (animation_finder == null)
                animation_finder = new AnimationFinder();
            return animation_finder.TryFindHover(controller, out anim_ggeom);
        }

        /// <summary>
        /// Runs each frame while hovering: either performs a pending auto-click, or queries the
        /// finder, draws the laser, box overlays, pointer and hint, and starts an animation when
        /// the trigger is pressed on a found group. Returns true only when an animation started.
        /// </summary>
        protected override bool HandleHover(BaroqueUI.Controller controller)
        {
            if (animation_finder == null)
                animation_finder = new AnimationFinder();

            if (auto_click_when_model_updated != 0)
            {
                /* start the animation of the given group once the model is updated */
                if (!model_was_updated)
                    return false;

                using (var read_access = model.geometry.TryReadAccess())
                {
                    if (read_access == null)
                        return false;

                    // The id is cleared before searching, so a group not found is not retried.
                    // Only children of visited groups are tested, so the current group itself is
                    // never matched.
                    int group_id = auto_click_when_model_updated;
                    auto_click_when_model_updated = 0;
                    var queue = new List<GroupGeometry>() { read_access.CurrentGroup() };
                    while (queue.Count > 0)
                    {
                        var children = queue.Pop().children;
                        foreach (var ggchild in children)
                            if (ggchild.gdef.group_id == group_id && ggchild.gdef.animation != null)
                                return StartAnimation(
                                    at_distance: true,
                                    anim_ggeom: ggchild,
                                    ctrl_for_error_msgs: null);
                        queue.AddRange(children);
                    }
                }
                return false;
            }

            Vector3 f_position;
            Vector3 f_forward;
            // 1.4 times the minimum face distance; the result comes from the previous frame's
            // search.
            bool found = animation_finder.TryFind(controller,
                distance_max: 1.4 * ToolBase.selection.DistanceFaceMin(),
                out f_position, out f_forward, out GroupGeometry anim_ggeom, out float f_distance);
            animation_finder.AddVisibilityOthers();

            O_Pointer pointer_prefab =
                GetComponent<GrayTool>().toolPrefab;
            var help_text = "point & click to trigger animation; touch to drag";
            if (found)
            {
                bool invalid = false;
                // A positive distance means the ray reaches the box; 0 means the laser point
                // touches it.
                if (f_distance > 0)
                {
                    /* the laser ray reaches the box of an animated group */
                    ShowLaser(f_position, f_forward, laserMoveMat, f_distance);
                }
                else
                {
                    /* touching the box of an animated group */
                    f_position = AnimationFinder.TryMovePointInsideGroupBoundary(model.geometry, f_position, anim_ggeom);
                    if (anim_ggeom.gdef.animation != null)
                    {
                        pointer_prefab = interactClosePointer;
                        help_text = "drag";
                    }
                    else
                    {
                        // A touched group without gdef.animation can't be dragged, and
                        // StartComplexAnimation rejects touches, so it is shown as invalid.
                        pointer_prefab = selection.cantUseToolPrefab;
                        help_text = "complex animation: cannot drag";
                        invalid = true;
                    }
                }
                animation_finder.AddVisibility(controller.index, anim_ggeom,
                    invalid ? DrawMode.Invalid :
                    f_distance > 0 ? DrawMode.HighlightAtDistance : DrawMode.Highlight);
            }
            else
            {
                /* no animated group hit */
                ShowLaser(f_position, f_forward, laserMissMat);
            }

            OverlayPointer(f_position, GetRot(controller), pointer_prefab);
            CustomHint(controller, help_text);

            // Short-circuit: PressDown is checked only when something was found; a touch on an
            // invalid group still reaches StartAnimation, which then returns false.
            return found && PressDown(controller) && StartAnimation(
                at_distance: f_distance > 0,
                anim_ggeom: anim_ggeom,
                ctrl_for_error_msgs: controller);
        }

        /// <summary>
        /// 10 m converted to model units through the model's y scale: at scale 0.1 the laser is 100
        /// units long.
        /// </summary>
        void ShowLaser(Vector3 f_position, Vector3 f_forward, Material line_mat)
        {
            const float MAX_RAY_DISTANCE = 10; /* meters */
            ShowLaser(f_position, f_forward, line_mat, MAX_RAY_DISTANCE / model.transform.localScale.y);
        }

        void ShowLaser(Vector3 f_position, Vector3 f_forward, Material line_mat, float f_distance)
        {
            OverlayEdge(f_position, f_position + f_forward * f_distance, line_mat);
        }

        /// <summary>
        /// Creates missing GameObjects for the group and all its ancestors, the root parented to
        /// the model, so the transform hierarchy mirrors the group hierarchy; each starts at the
        /// group's GetRotatedGDefMatrix pose. Requires all_animators to be allocated.
        /// </summary>
        static GameObject FindAnimatorObjectRec(GroupGeometry ggeom)
        {
            if (!all_animators.TryGetValue(ggeom, out var anim))
            {
                GameObject parent;
                if (ggeom.parent != null)
                    parent = FindAnimatorObjectRec(ggeom.parent);
                else
                    parent = model.gameObject;
                anim = new GameObject("Animator");
                anim.transform.SetParent(parent.transform);

                var m = ggeom.GetRotatedGDefMatrix();
                anim.transform.localPosition = m.ExtractPosition();
                anim.transform.localRotation = m.ExtractRotation();
                anim.transform.localScale = m.ExtractScale();

                all_animators.Add(ggeom, anim);
            }
            return anim;
        }

        /// <summary>
        /// Allocates the dictionary and a slot array of LAST_ANIM + 1 entries on first use; adds
        /// and sets up the Animator once per GameObject.
        /// </summary>
        static Animator FindAnimator(GroupGeometry anim_ggeom)
        {
            if (all_animators is null)
            {
                anim_roots = new Animator[LAST_ANIM + 1];
                all_animators = new Dictionary<GroupGeometry, GameObject>();
            }
            var go = FindAnimatorObjectRec(anim_ggeom);
            var anim = go.GetComponent<Animator>();
            if (anim == null)
            {
                anim = go.AddComponent<Animator>();
                anim.Setup(anim_ggeom);
            }
            return anim;
        }

        /// <summary>
        /// Accept comes before Cancel, so the result is committed first and anim_params is already
        /// null; HandleCancel, if reached, finds nothing to undo.
        /// </summary>
        protected override void HandleDrag(BaroqueUI.Controller follow_ctrl, BaroqueUI.Controller other_ctrl = null)
        {
            if (anim_params != null)
            {
                if (!anim_params.HandleDrag(follow_ctrl))
                {
                    /* the animation finished */
                    HandleAccept();
                    Cancel();
                }
            }
            else
                Cancel();
        }

        /// <summary>
        /// True when nothing runs or a simple animation is in drag mode; auto-play keeps going
        /// after release.
        /// </summary>
        protected override bool AlwaysStopAfterTriggerRelease()
        {
            return anim_params == null || anim_params.AlwaysStopAfterTriggerRelease();
        }

        protected override void HandleAccept()
        {
            AcceptAnimation();
        }

        /// <summary>
        /// Commits poses into the tweak dictionary through the params, clears the running state,
        /// then calls tsel_ui with a predicate on ShouldShowReferencial.
        /// </summary>
        public void AcceptAnimation()
        {
            if (anim_params != null)
            {
                anim_params.Accept();
                anim_params = null;
                tsel_ui.ChooseTeleportToolInsteadOfOtherTool(tool => tool.ShouldShowReferencial());
            }
        }

        protected override void HandleCancel()
        {
            if (anim_params != null)
            {
                anim_params.Cancel();
                anim_params = null;
            }
        }


        #endregion

        #region Extra context menu

        /// <summary>
        /// Clears previous run state and the shared finder, then lets AnimationContext choose
        /// between complex and simple. The error callback keeps only the first message, only when a
        /// controller is given, and defers display to _ReportErrorAtEnd.
        /// </summary>
        public bool StartAnimation(bool at_distance, GroupGeometry anim_ggeom,
                            BaroqueUI.Controller ctrl_for_error_msgs)
        {
            anim_params = null;
            animation_finder = null;
            auto_click_when_model_updated = 0;
            anim_error = null;
            StopComputeFaceGeometry();
            return AnimationContext.IsComplexAnimation(anim_ggeom, (msg) =>
            {
                /* error-reporting callback */
                if (anim_error == null &&
                    msg != null &&
                    ctrl_for_error_msgs != null)
                {
                    anim_error = msg;
                    SceneLoader.StartCustomCoroutine(_ReportErrorAtEnd(ctrl_for_error_msgs));
                }
            }, out var ac)
                ? StartComplexAnimation(anim_ggeom, at_distance, ac)
                : StartSimpleAnimation(anim_ggeom, at_distance);   /* else simple animation */
        }

        string anim_error;
        /// <summary>
        /// Waits frame by frame until this tool is no longer in use, so the error box appears after
        /// the animation ends.
        /// </summary>
        IEnumerator _ReportErrorAtEnd(BaroqueUI.Controller ctrl = null)
        {
            while (GetCurrentlyUsedTool() == this)  /* wait until end of the animation */
                yield return null;

            if (anim_error != null)
            {
                MessageBoxDialog.OpenMessageBoxDialog(pointer: ctrl,
                    title: "Animated Component Error",
                    background_color: MessageBoxDialog.RED,
                    content: anim_error,
                    reminder: null,
                    image: null, font_size: null,
                    show_dont_show_again: false,
                    alert_context: null, use_richtext_always: false);

                anim_error = null;
            }
        }

        /// <summary>
        /// Prebuilt in InitializeTool and appended to the operation list after each KSetAnimation.
        /// </summary>
        internal KApplyGeometry apply_set_animation;
        internal KApplyGeometry apply_set_anim_speed;
        internal KApplyGeometry apply_remove_animation;

        /* Called from class ToolPopupMenu when the user fetches T_Animation tool */
        public override IEnumerable<PopupMenuItem> ToolMenuCommands(BaroqueUI.Controller ctrl)
        {
            StopComputeFaceGeometry();
            if (GetControllerUsingTool() != null)
            {
                /* A GrayTool or another ToolBase is attached to the controller -> back off */
                return BuildToolMenuCommands(ctrl, anim_ggeom: null);
            }
            // Otherwise the finder's last result for this controller is reused; reading it also
            // clears the avoidance flag.
            if (animation_finder != null &&
                animation_finder.TryGetResult(ctrl,
                    out GroupGeometry ggeom, out float _ /* distance */))
            {
                /* found a findable animation group => return the menu items;
                 * this includes the most common case where the tool pops up
                 * in HandleHover() and has thus already found the group
                 */
                return BuildToolMenuCommands(ctrl, ggeom);
            }
            // No group known yet: start a background ray trace and return null; the coroutine
            // reopens the menu with recursive_menu_invocation set, reaching the last return below.
            if (!recursive_menu_invocation)
            {
                AnimationFinder.GetRay(ctrl, out var f_position, out var f_forward);
                var ray1 = new Ray(f_position, f_forward);
                compute_face_geometry = new object();
                SceneLoader.StartCustomCoroutine(_ComputeFaceGeometry(ctrl, ray1, compute_face_geometry));
                return null;    /* try again later */
            }
            /* recursive invocation from _ComputeFaceGeometry() */
            return BuildToolMenuCommands(ctrl, recursive_menu_selection);
        }

        void StopComputeFaceGeometry()
        {
            compute_face_geometry = null;
        }

        /// <summary>
        /// Polls the background ray trace once per frame and stops quietly if the token changed. It
        /// then climbs from the hit face's group to the first ancestor with an animation; if none
        /// has one, the hit group itself is kept, giving the menu its add-animation entry.
        /// </summary>
        IEnumerator _ComputeFaceGeometry(BaroqueUI.Controller ctrl, Ray ray1, object signal)
        {
            var geometry1 = model.geometry;
            BkgndThread.Compute<FaceGeometry> compute =
                new BkgndThread.Compute<FaceGeometry>(() =>
                {
                    using (var readaccess = geometry1.WaitBVHAccess())  /* does not require writelock */
                        return LaserFinder.Th_RayTrace(readaccess, ray1, float.PositiveInfinity, in_any_group: false);
                });
            
            FaceGeometry closest_face;
            while (true)
            {
                yield return null;
                if (signal != compute_face_geometry)
                    yield break;

                if (compute.TryGetAnswer(out closest_face))
                    break;
            }
            /* find the animation group to use, if any */

            GroupGeometry anim_ggeom = closest_face?.group_geom;
            for (GroupGeometry ggeom = anim_ggeom; ggeom != null; ggeom = ggeom.parent)
                if (ggeom.gdef.animation != null)
                {
                    anim_ggeom = ggeom;
                    break;  /* 'ggeom' is the first parent group that has animations */
                }
            // A top-level group is never offered; the menu then gets no group.
            if (anim_ggeom != null &&
                anim_ggeom.parent == null)
                anim_ggeom = null;

            recursive_menu_selection = anim_ggeom;
            // The finally resets both fields even if opening the menu throws, so later menu calls
            // take the normal path.
            try
            {
                recursive_menu_invocation = true;
                ToolPopupMenu.ActionMenuClick(ctrl, this);
                /* recursive call to this.ToolMenuCommands via ToolPopupMenu.ActionMenuClick */
            }
            finally
            {
                recursive_menu_invocation = false;
                recursive_menu_selection = null;
            }
        }

        /// <summary>
        /// Marks the group as the edit-mode overlay, with an optional move/rotate matrix, and shows
        /// all other clickable boxes; must be repeated each frame.
        /// </summary>
        public static void ActivateAnimationForEdit(BaroqueUI.Controller ctrl, GroupGeometry anim_ggeom, Matrix4x4? move_rot_matrix = null)
        {
            if (animation_finder == null)
                animation_finder = new AnimationFinder();

            animation_finder.AddVisibilityOthers();
            animation_finder.AddVisibility(ctrl.index, anim_ggeom, DrawMode.Edit, move_rot_matrix);
        }

        /// <summary>
        /// Shows every clickable box this frame and starts the list build if needed; boxes appear
        /// once the background build finishes.
        /// </summary>
        public static void ShowAnimationGroups()
        {
            if (animation_finder == null)
                animation_finder = new AnimationFinder();

            animation_finder.AddVisibilityOthers();
            animation_finder.ComputeCDefsWithAnimation();
        }

        /// <summary>
        /// Sets only the overlay for this controller; unlike the two methods above it doesn't turn
        /// on the other boxes.
        /// </summary>
        public static void HighlightAnimationGroup(BaroqueUI.Controller ctrl, GroupGeometry anim_ggeom,
            DrawMode drawmode = DrawMode.HighlightAtDistance)
        {
            if (animation_finder == null)
                animation_finder = new AnimationFinder();

            animation_finder.AddVisibility(ctrl.index, anim_ggeom, drawmode);
        }

        /// <summary>
        /// current encodes the speed state: -1 no editable animation, 0 custom settings, 1, 2, 3
        /// for the fast, normal and slow presets. A locked group is cleared so edit and remove are
        /// disabled; a group without animation offers add animation.
        /// </summary>
        IEnumerable<PopupMenuItem> BuildToolMenuCommands(BaroqueUI.Controller ctrl, GroupGeometry anim_ggeom, string extra = null)
        {
            int current = -1;
            float speed = 0;
            float ease_in = 0, ease_out = 0;
            bool setting_animation = false;
            string editing_will_be_okay_after_message = null;
            if (anim_ggeom != null)
            {
                ActivateAnimationForEdit(ctrl, anim_ggeom);

                if (anim_ggeom.gdef.locked)
                {
                    extra = "locked " +
                            (anim_ggeom.gdef.cdef.is_component_instance ? "instance" : "group");
                    editing_will_be_okay_after_message = (
                            "cannot edit animation because\nthe component or group is locked");
                    anim_ggeom = null;
                }
                else if (anim_ggeom.gdef.animation != null)
                {
                    speed = anim_ggeom.gdef.animation.speed;
                    if (speed < EPSILON)
                        speed = 0.5f;
                    ease_in = anim_ggeom.gdef.animation.ease_in;
                    ease_out = anim_ggeom.gdef.animation.ease_out;

                    current = 0;
                    // Presets are recognised only with ease_in 0 and ease_out 100, the values
                    // SetAnimSpeed writes; speed 1.0 with those gives current 3 and bullets the
                    // slow item.
                    if (Mathf.Abs(ease_in - 0) < EPSILON && Mathf.Abs(ease_out - 100) < EPSILON)
                    {
                        if (Mathf.Abs(speed - 0.25f) < EPSILON)
                            current = 1;
                        if (Mathf.Abs(speed - 0.5f) < EPSILON)
                            current = 2;
                        if (Mathf.Abs(speed - 1.0f) < EPSILON)
                            current = 3;
                    }
                }
                else
                {
                    setting_animation = true;
                    extra = "add animation...";
                }
            }
            else
                editing_will_be_okay_after_message = (
                    "select a component to\nadd or edit its animation");

            var lst = new List<PopupMenuItem>();

            lst.Add(new PopupMenuItem($"reset all original positions", () => DeactivateAnimations(),
                    hint:
                    "Unlike in SketchUp, animating a group does\n" +
                    "not actually move it in the original model.\n" +
                    "All animations change back to their in-model\n" +
                    "positions when you switch to other tools or\n" +
                    "choose this command."));

            lst.Add(PopupMenuItem.separator);

            lst.Add(new PopupMenuItem(extra ?? "edit animation...",
                PopupMenuItem.ActionIf(anim_ggeom != null, () => EditAnimationMode(ctrl, anim_ggeom)),
                editing_will_be_okay_after_message));

            lst.Add(new PopupMenuItem("remove animation",
                PopupMenuItem.ActionIf(current >= 0, () => RemoveAnimation(anim_ggeom))));

            lst.Add(PopupMenuItem.separator);

            lst.Add(new PopupMenuItem(
                    "normal speed (½ seconds)",
                    PopupMenuItem.BulletIf(current == 2 || setting_animation),
                    PopupMenuItem.ActionIf(current >= 0, () => SetAnimSpeed(anim_ggeom, 0.5f)),
                    "set the animation to complete in 0.5 seconds"));

            lst.Add(new PopupMenuItem(
                    "slow speed (1 second)",
                    PopupMenuItem.BulletIf(current == 3),
                    PopupMenuItem.ActionIf(current >= 0, () => SetAnimSpeed(anim_ggeom, 1.0f)),
                    "set the animation to complete in 1 second"));

            lst.Add(new PopupMenuItem(
                    "fast speed (¼ second)",
                    PopupMenuItem.BulletIf(current == 1),
                    PopupMenuItem.ActionIf(current >= 0, () => SetAnimSpeed(anim_ggeom, 0.25f)),
                    "set the animation to complete in 0.25 seconds"));

            // The summary line gets a bullet only for custom settings.
            if (current >= 0)
            {
                var s = $"current time: {speed:F2}s / easein: {ease_in:F0} / easeout: {ease_out:F0}";
                lst.Add(new PopupMenuItem(s, PopupMenuItem.BulletIf(current == 0)));
            }
            return lst;
        }

        /// <summary>
        /// Reuses one T_EditAnimation instance across calls, creating it from the prefab the first
        /// time.
        /// </summary>
        void EditAnimationMode(BaroqueUI.Controller ctrl, GroupGeometry anim_ggeom)
        {
            var et = FindObjectOfType<T_EditAnimation>();
            if (et == null)
                /* first time only */
                et = Instantiate(editAnimationTool);
            /* this can fail to return true, e.g. if the group has become locked meanwhile */
            if (et.StartEditingAnimation(this, anim_ggeom))
                StartUsingTool(et, ctrl);
        }

        /// <summary>
        /// Builds a two-item operation list, a KSetAnimation for the group's id followed by the
        /// prebuilt apply step.
        /// </summary>
        void RemoveAnimation(GroupGeometry anim_ggeom)
        {
            /* remove animation case */
            var lst = new List<object>();
            lst.Add(new T_EditAnimation.KSetAnimation
            {
                group_id = anim_ggeom.gdef.group_id,
                mask = 4 /* animation only */,
            });
            lst.Add(apply_remove_animation);

            ExecuteOp.ExecuteOperations(lst, blink_selected: ExecuteOp.BlinkSelected.Ignore);
        }

        /// <summary>
        /// Easing is reset to 0/100 along with the speed, matching the preset test in
        /// BuildToolMenuCommands so the chosen item gets its bullet.
        /// </summary>
        void SetAnimSpeed(GroupGeometry anim_ggeom, float new_speed)
        {
            var k = new T_EditAnimation.KSetAnimation
            {
                group_id = anim_ggeom.gdef.group_id,
                mask = 2,
                speed = new_speed,
                easein = 0,
                easeout = 100,
            };

            var lst = new List<object>();
            lst.Add(k);
            lst.Add(apply_set_anim_speed);

            ExecuteOp.ExecuteOperations(lst, blink_selected: ExecuteOp.BlinkSelected.Ignore);
        }

        /// <summary>
        /// The three apply steps used by the menu commands are built here, once per tool
        /// initialisation.
        /// </summary>
        protected override void InitializeTool()
        {
            apply_set_animation = KApplyGeometry.Prebuild("Edit Animation", GetToolPrefab());
            apply_set_anim_speed = KApplyGeometry.Prebuild("Set Animation speed", GetToolPrefab());
            apply_remove_animation = KApplyGeometry.Prebuild("Remove Animation", GetToolPrefab());
        }

        /// <summary>
        /// Always returns false; its only effect is handing a still-pressed controller to the
        /// teleport tool when that is the controller's tool.
        /// </summary>
        protected override bool ContinueDragAfterAccept(BaroqueUI.Controller follow_ctrl, BaroqueUI.Controller other_ctrl = null)
        {
            /* The user might want to teleport right after leaving an animation;
             * this detects it.
             */
            if (!PressDown(follow_ctrl))
                return false;

            ToolBase tool = GetToolBaseForController(follow_ctrl);
            if (tool is T_Teleport tt)
            {
                tt.StartTeleport(follow_ctrl);
                StartUsingTool(tt, follow_ctrl);
                return false;   /* execution moved to the tool, exit this tool */
            }
            return false;
        }
        #endregion
    }
}

/*
 * Runs two worker threads that turn raw model data from the main thread into rendered geometry.
 * One thread takes queued requests in order, usually under the write lock on
 * `geometry._updates_rwlock`; the `R*` methods only enqueue closures for it. The other thread
 * feeds the BVH tree from `queue_bvhtree` under `geometry._bvhtree_rwlock`. A normal cycle is
 * `RStartUpdate`, then `RSetEntities`/`RAddEntities` for each changed definition, then `RFlush`.
 * The start marks affected group geometries and parks them until their data arrives. Parsing the
 * data resumes the tree walk, and the flush pushes the sketch out and signals the BVH thread.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using UnityEngine;


namespace VRSketch4 {

/* The GeomBkgndThread is responsible for handling the Geometry on background threads.
 *
 * It builds the geometry of the component definitions from the raw data that it
 * receives, puts the faces and edges into the HugeSketch, and keeps the BVH tree
 * up to date on a second, lower priority thread.
 **/

public class GeomBkgndThread
{
    /// <summary>
    /// Invoked at the end of every `RFlush` request with the text "Flush" and the
    /// `orient_anim_only` value that was passed to `RFlush`.
    /// </summary>
    public delegate void ProcessCallback(string msg, bool orient_anim_only);
    /// <summary>
    /// Invoked from `Th_ChangeVisibility` when a group becomes Regular while its
    /// `_needs_default_texture_pos_update` flag is still set; the flag is cleared first, so each
    /// such group triggers it once.
    /// </summary>
    public delegate void RefreshComponentDefinitionCallback(ComponentDefinition cdef);

    readonly Geometry geometry;
    readonly BVH.BVH bvh_tree;
    readonly SplashScreen splash_screen;

    /// <summary>
    /// Replaced by a fresh object at every `RStartUpdate`. A component definition whose
    /// `_build_flag.cookie` is this object still waits for data, and its group geometries are
    /// parked in `rendered_groups` instead of being built.
    /// </summary>
    object cookie_wait_for_data;
    /// <summary>
    /// Also fresh at every `RStartUpdate`; set on a definition once its data arrives this cycle. A
    /// cookie left from an earlier cycle matches neither object, which tells the walk that the
    /// definition did not change.
    /// </summary>
    object cookie_got_data;
    /// <summary>
    /// Index 0 runs `Th_ProcessRequests` and index 1 runs `Th_UpdateBVHTree`; `RShutdown` joins
    /// both.
    /// </summary>
    Thread[] bkgnd_threads;

    // parents of the active group
    HashSet<int> parents_of_active_group;
    /// <summary>
    /// Group id of the active group, the last entry of the path given to `RStartUpdate`. For the
    /// path [5, 9, 12] it is 12, and `parents_of_active_group` becomes {0, 5, 9}; the 0 stands for
    /// the root level.
    /// </summary>
    int top_active_group;
    /// <summary>
    /// Returned by `FetchVisibility` for the root group geometry when that root is not itself the
    /// active group; it keeps its value across cycles when `RStartUpdate` gets null.
    /// </summary>
    GroupGeometry.Visibility visibility_outside_current;
    /// <summary>
    /// Slot 0 holds the default material; `Th_GetMaterialFromIndex` shifts the incoming index by
    /// one, so index -1 maps to slot 0.
    /// </summary>
    SourceMaterial[] srcmaterials;
    /// <summary>
    /// Indexed by `gdef.group_layer`; when set, `FetchVisibility` hides groups whose layer is not
    /// `RecVisible`. It stays set until replaced.
    /// </summary>
    Model.Layer[] show_layers;
    public ProcessCallback progress;

    /// <summary>
    /// Volatile because the main thread sets it in `RShutdown` while both workers poll it inside
    /// long loops to bail out early.
    /// </summary>
    volatile bool shutdown;
    /// <summary>
    /// Touched only on the calling thread, between `RStartUpdate` and `RFlush`. While it is set,
    /// `RReorientComponentInstances` defers itself instead of opening a second cycle.
    /// </summary>
    bool in_progress;
    /// <summary>
    /// Makes `Th_WalkPending` descend into unchanged groups off the active path; set by
    /// `RSetLayersForCloud` and reset by the next `RFlush` request.
    /// </summary>
    bool recurse_all_groups;
    /// <summary>
    /// Last reorientation target still waiting to run; later calls overwrite it. Non-null also
    /// means a one-shot event is already scheduled, so no second one is queued.
    /// </summary>
    Vector3? pending_reorient_component_instances;
    public RefreshComponentDefinitionCallback refresh_cdef;
    /// <summary>
    /// One set per animation byte value, allocated on first use with 128 slots, so animation values
    /// must stay below 128.
    /// </summary>
    HashSet<GroupGeometry>[] animated_groups;

    public uint counter_ggeoms;

    /// <summary>
    /// Used as a stack (`Pop` takes from the end) of group geometries still to visit; children are
    /// pushed after their parent is rebuilt, so the walk goes top-down.
    /// </summary>
    List<GroupGeometry> pending_walk = new List<GroupGeometry>();
    /// <summary>
    /// Filled from any thread by `PushRequest` and drained one item at a time by
    /// `Th_ProcessRequests`, so requests run strictly in the order they were pushed.
    /// </summary>
    TwoEndedQueue<PendingRequest> update_requests = new TwoEndedQueue<PendingRequest>();   // high priority queue
    /// <summary>
    /// Keyed by the `face_edge_definitions_version` object a definition had before an incremental
    /// add. It lets `Th_UpdateGroupGeomFromCDef` recognise geometries rendered from that older list
    /// and drop only the removed entries. `Th_ClearAll` empties it at each start and flush.
    /// </summary>
    Dictionary<object, UpdateCDef> record_add_entities = new Dictionary<object, UpdateCDef>();
    /// <summary>
    /// `operation` values of 0 or more mean "add `rendered_geoms` from this index to the end"; -1,
    /// -2 and -3 mean done, remove and finish.
    /// </summary>
    TwoEndedQueue<UpdateBVHTree> queue_bvhtree = new TwoEndedQueue<UpdateBVHTree>();        // slow, low priority queue
    /// <summary>
    /// Maps edge entity id to its parsed edge, only while `Th_BuildNewRawData` runs; it is null
    /// otherwise. `Th_ExtractLoop` reads it and writes back the `used_in_face` mark.
    /// </summary>
    Dictionary<int, SourceEdge> source_edges;

    /// <summary>
    /// Field codes in the vertex header of a full mesh. `Th_BuildFullMesh` records a field's offset
    /// only with the byte length it expects: 24 for position, 1 for edge and 8 for texture
    /// coordinates.
    /// </summary>
    const byte B_POSITION = 0x50, B_EDGE = 0x45, B_TEXCOORDS = 0x54, B_NORMAL = 0x4E;
    const uint NORMAL_PU_MASK = 0x7FFF;
    const int NORMAL_ZSIGN_SHIFT = 15, NORMAL_PV_MASK_SHIFT = 17;
    const int UPDATEBVH_DONE = -1, UPDATEBVH_REMOVE = -2, UPDATEBVH_FINISH = -3;

    // profiling sections
    static BTProfiler.Section bt_start = new BTProfiler.Section("GeomBkgndThread.RStartUpdate");
    /// <summary>
    /// Each profiling section is handed to `PushRequest` by the method it is named after. Requests
    /// without one fall back to `bt_other`.
    /// </summary>
    static BTProfiler.Section bt_flush = new BTProfiler.Section("GeomBkgndThread.RFlush");
    static BTProfiler.Section bt_applymatrepl = new BTProfiler.Section("GeomBkgndThread.RApplyMaterialReplacements");
    static BTProfiler.Section bt_reorient = new BTProfiler.Section("GeomBkgndThread.RReorientComponentInstances");
    static BTProfiler.Section bt_setentities = new BTProfiler.Section("GeomBkgndThread.RSetEntities");
    static BTProfiler.Section bt_addentities = new BTProfiler.Section("GeomBkgndThread.RAddEntities");
    static BTProfiler.Section bt_other = new BTProfiler.Section("GeomBkgndThread.other");     // when used elsewhere

    /// <summary>
    /// Both threads start here, before the constructor returns, so they depend on the queues
    /// already being built by the field initializers.
    /// </summary>
    public GeomBkgndThread(Geometry geometry, BVH.BVH bvh_tree)
    {
        this.geometry = geometry;
        this.bvh_tree = bvh_tree;

        // Only one large sketch is expected; `GetHugeSketch`, `RApplyMaterialReplacements` and
        // `RCancelAnimations` all work on a single sketch.
        Debug.Assert(geometry.large_sketches.Length == 1);

        // Used only by the BVH thread, to report its progress estimate and completion.
        splash_screen = SceneLoader.Get<SplashScreen>();
        bkgnd_threads = new Thread[] {
            BkgndThread.Start(Th_ProcessRequests),          // thread 1
            BkgndThread.Start(Th_UpdateBVHTree),            // thread 2
        };
    }

    public void RShutdown()
    {
        // Set before anything is queued, so requests still waiting ahead of the abort see it and
        // return without heavy work.
        shutdown = true;
        // Queued behind all pending requests, so they run first. Because `run_with_lock` is true,
        // the abort happens inside the write lock, and the `finally` in `Th_ProcessRequests`
        // releases the lock as the abort unwinds.
        PushRequest(() => Thread.CurrentThread.Abort(), run_with_lock: true);
        // Wakes the BVH thread if it is blocked in `BlockDequeue`; the `while (!shutdown)` test
        // alone cannot end that wait.
        queue_bvhtree.Enqueue(new UpdateBVHTree { operation = -3 });   /* -3 == FINISH */

        foreach (var t in bkgnd_threads)
            t.Join();
    }

    // main thread -> background thread

    public void RStartUpdate(int[] id_list, double[] path_group_id,
                             GroupGeometry.Visibility? visibility_outside_current,
                             SourceMaterial[] srcmaterials)
    {
        // Only a warning; the new cycle proceeds and overwrites the state of the unfinished one.
        if (in_progress)   // flush not called since the previous start_update?
            Debug.LogWarning("GeomBkgndThread.in_progress is already true! Maybe due to a crash in the previous StartUpdate/Flush cycle?");
        in_progress = true;

        // Everything inside runs later on the request thread; the arguments are captured as they
        // were passed.
        PushRequest(() =>
        {
            // Drops walk entries and incremental records left from an earlier cycle before new
            // ones are made.
            Th_ClearAll();

            // A null path keeps the previous active group and its parent set.
            if (path_group_id != null)
            {
                parents_of_active_group = new HashSet<int>();
                top_active_group = 0;
                // Each id moves the previous top into the parent set. For the path [5, 9]: 0 is
                // added and top becomes 5, then 5 is added and top becomes 9.
                foreach (var groupid in path_group_id)
                {
                    parents_of_active_group.Add(top_active_group);
                    top_active_group = (int)groupid;
                }
            }
            if (visibility_outside_current.HasValue)
                this.visibility_outside_current = visibility_outside_current.Value;
            if (srcmaterials != null)
                this.srcmaterials = srcmaterials;

            // Restarts the group count that the BVH thread uses for its progress estimate.
            num_groups = 0;
            // Fresh cookies make every definition marked in an earlier cycle count as unchanged,
            // unless it is marked again below.
            cookie_wait_for_data = new object();
            cookie_got_data = new object();

            // A null list, as sent from `RReorientComponentInstances`, only resets the cycle
            // state; no definition is invalidated and no walk happens.
            if (id_list != null)
            {
                /* the id_list contains ids of component definitions whose
                 * rendered_groups we need to rebuild.  For any rendered_groups
                 * that has changed, mark it and all its parents as _needs_update.
                 * Then walk again from the top group geometry.
                 */
                geometry.topggeom._needs_update = true;   // always updated, this makes the loop stop below

                // `Th_FindCDef` passes a ready flag carrying the wait cookie to the lookup. The
                // cookie is also set explicitly below, so every listed definition ends up waiting.
                foreach (int id in id_list)
                {
                    var cdef = Th_FindCDef(id);

                    foreach (GroupGeometry ggeom in cdef.rendered_groups)
                    {
                        // Marks the group and its ancestors until it reaches one that is already
                        // marked. Because the top group was marked first, the climb always stops
                        // there at the latest.
                        for (GroupGeometry g = ggeom; !g._needs_update; g = g.parent)
                            g._needs_update = true;
                    }

                    // The group geometries are unregistered here. `Th_WalkPending` registers them
                    // again as it reaches them, parking them until `Th_ResumeWalking` builds them.
                    cdef.rendered_groups.Clear();
                    cdef._build_flag.cookie = cookie_wait_for_data; // start waiting for qcls to arrive
                }

                // Starts from the top so visibility is recomputed along the marked paths; groups
                // of waiting definitions are parked and the others are rebuilt.
                pending_walk.Add(geometry.topggeom);
                Th_WalkPending();
            }
        }, run_with_lock: true, profsec: bt_start);
    }

    public void RFlush(bool orient_anim_only = false)
    {
        /* This is the final call in the cycle start-update / ... / flush.
         * It finishes background computation and submits work to the main thread
         * before completing.
         */
        Debug.Assert(in_progress);
        // Cleared on the calling thread right away, so a new `RStartUpdate` can follow before this
        // request has run.
        in_progress = false;

        PushRequest(() =>
        {
            // Anything still on the walk stack or in the incremental records is dropped; groups
            // parked for missing data stay registered in their definition's `rendered_groups`.
            Th_ClearAll();
            recurse_all_groups = false;

            // Pushes the accumulated sketch changes out; skipped once shutdown has begun.
            if (!shutdown)
                foreach (var lsketch in geometry.large_sketches)
                    lsketch.Th_Flush();

            // The BVH thread batches only add entries, so this marker stops the batching.
            // Completion is reported after every addition queued before it is in the tree.
            queue_bvhtree.Enqueue(new UpdateBVHTree { operation = -1 });   /* -1 == DONE */

            if (progress != null)
                progress("Flush", orient_anim_only);
        }, run_with_lock: true, profsec: bt_flush);
    }

    public void RApplyMaterialReplacements(Materials._MaterialUpdates matupdates)
    {
        /* Call this after each RFlush().  Replaces all HugeSketch materials with new ones
         * if needed.
         */
        PushRequest(() =>
        {
            HashSet<HugeSketch.HSMaterial> old_materials;
            bool must_walk;

            // The lock guards the copy and reset against the main thread writing new replacements
            // at the same time.
            lock (matupdates)
            {
                // This `return` ends only this request; nothing was replaced, so the sketch is not
                // touched.
                if (matupdates.old_materials.Count == 0)
                    return;

                /* this copy is semi-needed because matupdates is global and may be touched by a
                 * new main-thread update before we are done here
                 */
                old_materials = new HashSet<HugeSketch.HSMaterial>(matupdates.old_materials);
                must_walk = matupdates.must_walk;
                // Reset while still locked, so replacements that arrive later are kept for the
                // next call instead of being lost.
                matupdates.ClearOldMaterials();
            }

            /* If 'must_walk' is set, the faces using the replaced materials need a full
             * walk of the model geometry to be rebuilt.
             */
            Debug.Log("Updating " + old_materials.Count.ToString() + " materials");

            var huge_sketch = geometry.large_sketches[0];

            // The start and done calls bracket the optional full rebuild, so faces recreated in
            // between get the replacement materials.
            huge_sketch.Th_ReplaceMaterialsStart(old_materials);
            if (must_walk)
                Th_RemoveAndRecreate(huge_sketch);
            huge_sketch.Th_ReplaceMaterialsDone();

        }, run_with_lock: true, profsec: bt_applymatrepl);
    }

    /// <summary>
    /// Changed faces are removed from the huge sketch and refilled, but their entries in the BVH
    /// tree are not touched here.
    /// </summary>
    void Th_RemoveAndRecreate(HugeSketch huge_sketch)
    {
        /* A heavy-handed approach to changing materials: visit all component instances
         * in the model, and for every rendered face whose material was replaced, remove
         * it from the huge sketch and fill its mesh again.  The animation of the group
         * is applied again to the new face.
         */
        foreach (ComponentDefinition cdef in Th_AllComponentDefinitions())
        {
            if (cdef.rendered_groups == null)     // not necessary?
                continue;

            foreach (GroupGeometry ggeom in cdef.rendered_groups)
            {
                AbstractGeometry[] rendered_geoms;
                ggeom.Th_RenderedGeometries(out rendered_geoms);
                if (rendered_geoms == null)
                    continue;

                // Animation values of 2 and above are real animations (`RSetAnimation` asserts
                // this), so only those have to be reapplied to recreated faces.
                byte hs_anim = ggeom._hs_anim;
                GeomGroup geomgroup = null;

                for (int i = 0; i < rendered_geoms.Length; i++)
                {
                    var geom = rendered_geoms[i];
                    // A `_ls_index1` of 0 means the geometry is not in the huge sketch, so there
                    // is nothing to remove or refill.
                    if (geom == null || geom._ls_index1 == 0)
                        continue;

                    // Only faces whose material was replaced are removed here; all other geometry
                    // is left in place.
                    if (!huge_sketch.Th_RemoveFaceIfReplacedMaterial(geom._ls_index1, geom._ls_index2))
                        continue;
                    // Marks the geometry as absent before refilling, so it reads as removed if the
                    // refill does not place it again.
                    geom._ls_index1 = 0;

                    /* 'geomgroup' is reused for multiple faces of a single component instance */
                    if (geomgroup == null)
                        geomgroup = new GeomGroup
                        {
                            large_sketch = huge_sketch,
                            transform = (Matrix4x4)ggeom.matrix,
                        };

                    // A face that cannot be filled is dropped from the group's rendered array by
                    // nulling its slot. A filled face gets its group's animation again.
                    if (! geomgroup.FillFaceMesh((FaceGeometry)geom))
                        rendered_geoms[i] = null;
                    else if (hs_anim >= 2)
                        huge_sketch.Th_SetAnimation(geom._ls_index1, geom._ls_index2, hs_anim);
                }
            }
        }

        // One flush after all animation changes, rather than one per face.
        huge_sketch.Th_FlushAfterAnimate();
    }

    void TryToReorientNow()
    {
        // Runs on the main thread from the one-shot event. The pending value is cleared before the
        // call, so a new deferral inside it schedules a fresh event.
        if (pending_reorient_component_instances.HasValue)
        {
            var towards = pending_reorient_component_instances.Value;
            pending_reorient_component_instances = null;
            RReorientComponentInstances(towards);
        }
    }

    void MarkPendingReorient(Vector3 towards)
    {
        /* This can be called in any thread, it ends up calling RReorientComponentInstances
         * with the given position at the next time possible --- either immediately, or
         * just after the pending RFlush().
         */
        if (pending_reorient_component_instances == null)
            SceneLoader.OneShotEvent(TryToReorientNow);
        pending_reorient_component_instances = towards;
    }

    public void RReorientComponentInstances(Vector3 towards)
    {
        // A start/flush cycle is already open and this method opens its own, so the work is
        // deferred until later.
        if (in_progress)
        {
            MarkPendingReorient(towards);
            return;
        }
        /* Reorient the component instances that are always facing the camera.  From this
         * position, it sorts them by distance, and actually reorients the 50 nearest ones.
         */
        using (var g = geometry.TryReadAccess())
        {
            // No read access right now; retry later from a one-shot event. A null resource is
            // allowed in a C# `using` statement.
            if (g == null)
            {
                MarkPendingReorient(towards);
                return;
            }

            /* Look for the visible component instances that have always_facing_camera set
             * to true, skipping the ones that are inside another such component instance.
             */
            List<(float, GroupGeometry)> estimate_distances_sqr =
                new List<(float, GroupGeometry)>();

            foreach (var cdef in g.ComponentsAlwaysFacingCamera())
                foreach (var ggeom in cdef.rendered_groups)
                {
                    // Skips the root group and any group whose parent lies on the path to the
                    // active group.
                    if (ggeom.parent == null || parents_of_active_group.Contains(ggeom.parent.gdef.group_id))
                        continue;
                    if (ggeom.visibility == GroupGeometry.Visibility.Hidden)
                        continue;

                    // Climbs to the first ancestor that also faces the camera; if one exists, this
                    // instance is handled through that ancestor instead.
                    GroupGeometry facing_parent = ggeom.parent;
                    while (facing_parent != null && !facing_parent.gdef.cdef.always_facing_camera)
                        facing_parent = facing_parent.parent;
                    if (facing_parent != null)
                        continue;

                    // A rough squared distance is enough, since it only ranks the candidates.
                    float estimate = ggeom.RoughEstimateOfDistanceSqr(towards);
                    estimate_distances_sqr.Add((estimate, ggeom));
                }
            // Nothing to turn, so no update cycle is opened.
            if (estimate_distances_sqr.Count == 0)
                return;

            /* Do the rotation in the background thread (after reworking the hierarchy
             * with RStartUpdate/RFlush).
             */
            RStartUpdate(null, null, null, null);

            PushRequest(() =>
            {
                // Sorted on the request thread; the list is captured and no longer touched by the
                // main thread. The nearest 50 are kept after sorting.
                estimate_distances_sqr.Sort((t1, t2) => t1.Item1.CompareTo(t2.Item1));
                int count = estimate_distances_sqr.Count;

                if (count > 50)
                    count = 50;

                for (int i = 0; i < count; i++)
                {
                    var ggeom = estimate_distances_sqr[i].Item2;
                    // Built from the parent's current matrix and the definition's original matrix,
                    // so the instance's previous rotation does not affect the new angle.
                    var absolute_matrix = ggeom.parent.matrix * ggeom.gdef.original_matrix;

                    // find the direction of "up" and "left" in the component instance
                    var orig_up = (Vector3)absolute_matrix.MultiplyVector(new Vector3d(0, 1, 0));
                    var orig_left = (Vector3)absolute_matrix.MultiplyVector(new Vector3d(1, 0, 0));
                    // The instance's up axis maps to nearly nothing, so no rotation around it can
                    // be defined.
                    if (orig_up.sqrMagnitude < 1E-10)   // no relation with vertical?
                        continue;

                    // Makes "left" perpendicular to "up"; if they were parallel, nothing is left
                    // and the instance is skipped.
                    orig_left = Vector3.ProjectOnPlane(orig_left, orig_up);
                    if (orig_left.sqrMagnitude < 1E-10)    // no vertical direction anywhere?
                        continue;
                    orig_left = orig_left.normalized;
                    // The cross product of two unit vectors at right angles completes a
                    // right-angled frame: left, up and into.
                    var orig_into = Vector3.Cross(orig_left, orig_up);
                    orig_into = orig_into.normalized;

                    // compute the vector from the position 'towards' to us, projected on the "plane" made by {orig_left, orig_into}
                    var outofus = absolute_matrix.ExtractPosition() - towards;
                    outofus = Vector3.ProjectOnPlane(outofus, orig_up);
                    if (outofus.sqrMagnitude < 1E-6)    // ignore when too close
                        continue;
                    float outofus_left = Vector3.Dot(outofus, orig_left);
                    float outofus_origin = Vector3.Dot(outofus, orig_into);

                    // note the order: (outofus_left, outofus_origin)
                    float angle1 = Mathf.Atan2(outofus_left, outofus_origin);

                    /* recursively update the group in 'ggeom' with the new angle, and rebuild
                     * its children with their parent's adjusted matrix.
                     */
                    SetOrientationAngleRecursively(ggeom, angle1);
                }

            }, run_with_lock: true, profsec: bt_reorient);

            // Closes the cycle; `orient_anim_only` reaches the progress callback so listeners can
            // tell this flush apart from a model change.
            RFlush(orient_anim_only: true);
        }

        // Only the top instance gets the computed angle; every descendant is passed 0 and is
        // rebuilt with `Th_UpdateGroupGeomFromCDef` at its current visibility.
        void SetOrientationAngleRecursively(GroupGeometry ggeom1, float angle1)
        {
            ggeom1.SetOrientationAngle(angle1);

            Th_UpdateGroupGeomFromCDef(ggeom1, ggeom1.visibility);

            foreach (var ggeom2 in ggeom1.children)
                SetOrientationAngleRecursively(ggeom2, 0);
        }
    }

    public void RSetEntities(int cdef_id, byte[] rawdata, Vector3d[] bounds_estimate = null,
                             int flags = 0, string name = null,
                             QDynComp[] dyncomps = null)
    {
        /* Replace a ComponentDefinition with some raw data containing the
         * deserialized faces and edges.
         * This is similar to RAddEntities but the original list is cleared.
         */
        PushRequest(() =>
        {
            // Skips all parsing once shutdown has begun, so the queue drains quickly.
            if (shutdown)
                return;

            var cdef = Th_FindCDef(cdef_id);
            cdef.cdef_name = name;
            // Valid only inside a cycle in which `RStartUpdate` listed this definition; otherwise
            // its cookie is not the wait cookie.
            Debug.Assert(cdef._build_flag.cookie == cookie_wait_for_data);
            // Bit 1 of `flags` carries the always-facing-camera setting; other bits are not read
            // here.
            geometry.Th_SetAlwaysFacingCamera(cdef, (flags & 1) != 0);   /* always facing camera */
            cdef.SetExternalCDefBounds(bounds_estimate);

            // no longer recognize the old edges
            if (cdef.face_edge_definitions != null)
                foreach (var fxedef in cdef.face_edge_definitions)
                    fxedef.entity_id = 0;

            // Non-incremental: the face/edge list, subgroups and texts are rebuilt from scratch.
            Th_BuildNewRawData(cdef, rawdata, dyncomps, false);
            // Builds every group geometry parked for this definition, then continues the walk into
            // their children.
            Th_ResumeWalking(cdef);
        }, run_with_lock: true, profsec: bt_setentities);
    }

    public void RAddEntities(int cdef_id, byte[] rawdata, Vector3d[] bounds_estimate = null,
                             string name = null, QDynComp[] dyncomps = null)
    {
        /* Only add new entities to the ComponentDefinition.
         */
        PushRequest(() =>
        {
            if (shutdown)
                return;

            var cdef = Th_FindCDef(cdef_id);
            cdef.cdef_name = name;

            // Shares the same incremental path that other code can call directly on the request
            // thread.
            _Th_AddEntities(cdef, rawdata, bounds_estimate, dyncomps);

        }, run_with_lock: true, profsec: bt_addentities);
    }

    void _Th_AddEntities(ComponentDefinition cdef, byte[] rawdata,
                         Vector3d[] bounds_estimate = null, QDynComp[] dyncomps = null)
    {
        // Same as RAddEntities but background thread only.

        Debug.Assert(cdef._build_flag.cookie == cookie_wait_for_data);
        Debug.Assert(cdef.face_edge_definitions != null);   // must never be null here

        // Bounds are replaced before the data is parsed.
        cdef.SetExternalCDefBounds(bounds_estimate);

        // In incremental mode the raw data begins with a list of changed ids; see
        // `Th_BuildNewRawData`.
        Th_BuildNewRawData(cdef, rawdata, dyncomps, incremental: true);
        Th_ResumeWalking(cdef);
    }

    public void RRemoveCDefs(int[] id_list)
    {
        /* Remove component definitions */
        PushRequest(() =>
        {
            // Each id is removed in order inside one locked request.
            foreach (int cdef_id in id_list)
                geometry.Th_RemoveComponentDefinitionId(cdef_id);
        }, run_with_lock: true);
    }

    public void RClearGeometry()
    {
        /* Remove everything */
        PushRequest(() =>
        {
            // Clears the geometry under the write lock, after every request queued before it has
            // run.
            geometry.Th_ClearGeometry();
        }, run_with_lock: true);
    }

    public void RSetLayersForCloud(Model.Layer[] layers)
    {
        // XXX ugly hack for now: tell Th_WalkPending to recurse everywhere, even
        // if a group appears to be hidden
        PushRequest(() =>
        {
            // The layer list stays in effect across cycles, but the recursion flag lasts only
            // until the next `RFlush`.
            show_layers = layers;
            recurse_all_groups = true;
        }, run_with_lock: true);
    }

    public void RHideTemporarily(List<AbstractGeometry> geoms)
    {
        /* A bit hackish: all given geometry becomes hidden until RUnhideAll() */
        PushRequest(() =>
        {
            var huge_sketch = GetHugeSketch();
            // The list is read later on the request thread. Geometries with `_ls_index1` of 0 are
            // not in the sketch and are skipped.
            foreach (var geom in geoms)
                if (geom._ls_index1 != 0)
                    huge_sketch.Th_HideTemporarily(geom._ls_index1, geom._ls_index2);
            // One flush for the whole batch of hidden geometry.
            huge_sketch.Th_FlushAfterHide();

        }, run_with_lock: true);
    }

    public void RUnhideAll()
    {
        PushRequest(() =>
        {
            var huge_sketch = GetHugeSketch();
            // Undoes every earlier `RHideTemporarily` at once.
            huge_sketch.UnhideAll();
        }, run_with_lock: true);
    }

    public void RSetAnimation(GroupGeometry root_ggeom, byte old_anim, byte new_anim)
    {
        // Values 0 and 1 are the plain states that `RCancelAnimations` restores, so a real
        // animation must be 2 or more.
        Debug.Assert(new_anim >= 2);
        // the animation is set on root_ggeom together with its whole subtree of geometries

        PushRequest(() =>
        {
            // Allocated on first use. The array has 128 slots, so `new_anim` must be below 128.
            if (animated_groups == null)
                animated_groups = new HashSet<GroupGeometry>[128];
            /* animated_groups is a global collection of all the group geometries that have
             * a given animation.
             */
            var ag = animated_groups[new_anim];
            if (ag == null)
                ag = animated_groups[new_anim] = new HashSet<GroupGeometry>();

            // walk the tree
            var pending = new List<GroupGeometry>();
            pending.Add(root_ggeom);

            while (pending.Count > 0)
            {
                // `Pop` takes from the end of the list, so the subtree is walked depth-first.
                GroupGeometry ggeom = pending.Pop();
                // A group with a different animation stops the descent. A nested subtree with its
                // own animation keeps it, and its children are not visited.
                if (ggeom._hs_anim != old_anim)   // no change?
                    continue;
                // The group is recorded under its new value, so `RCancelAnimations` can later find
                // every group that carries it.
                ag.Add(ggeom);
                Th_SetGroupAnim(ggeom, new_anim);
                pending.AddRange(ggeom.children);
            }

            // One flush for the whole subtree.
            root_ggeom.GetLargeSketch().Th_FlushAfterAnimate();

        }, run_with_lock: true);
    }

    public void RCancelAnimations(int old_anim)
    {
        // remove all animations of the given type

        PushRequest(() =>
        {
            if (animated_groups == null)
                return;
            // Out-of-range values of `old_anim` would throw here, so callers pass values below
            // 128.
            var ag = animated_groups[old_anim];
            if (ag == null)
                return;
            // Cleared before the loop, so groups that get this animation again later start a new
            // set.
            animated_groups[old_anim] = null;

            // Only one group is kept, because the flush below works on the single huge sketch that
            // all groups share.
            GroupGeometry latest = null;
            foreach (var ggeom in ag)
                if (ggeom._hs_anim == old_anim)
                {
                    // Groups that do not receive shadows fall back to 1 rather than 0.
                    byte default_anim = 0;
                    if (ggeom.no_receives_shadows)
                        default_anim = 1;
                    Th_SetGroupAnim(ggeom, default_anim);
                    latest = ggeom;
                }

            if (latest != null)
                latest.GetLargeSketch().Th_FlushAfterAnimate();

        }, run_with_lock: true);
    }

    void Th_SetGroupAnim(GroupGeometry ggeom, byte new_anim)
    {
        // The value is stored on the group even when it has no rendered geometries, so later
        // builds apply it through `Th_UpdateGroupGeomFromCDef`.
        ggeom._hs_anim = new_anim;
        ggeom.Th_RenderedGeometries(out var rendered_geoms);
        if (rendered_geoms != null)
        {
            var huge_sketch = ggeom.GetLargeSketch();
            // Only geometries present in the sketch are updated; the caller does the flush.
            foreach (var geom in rendered_geoms)
                if (geom != null && geom._ls_index1 != 0)
                    huge_sketch.Th_SetAnimation(geom._ls_index1, geom._ls_index2, new_anim);
        }
    }

    public void RExtractToNewMesh(List<AbstractGeometry> geoms, MeshFilter mf, Action back_in_main_thread = null)
    {
        /* Move the given geometries from the huge sketch to the argument MeshFilter.  Must not be
         * called when there are pending changes to the underlying sketch, i.e. we should have called
         * Flush() just before.  Calls back_in_main_thread() in the main thread when the MeshFilter
         * has been assigned.
         */
        PushRequest(() =>
        {
            var huge_sketch = GetHugeSketch();

            /* an iterator that returns (index1, index2) for the AbstractGeometries in 'geoms' */
            IEnumerable<(int, ushort)> geometries()
            {
                foreach (var geom in geoms)
                    if (geom != null && geom._ls_index1 != 0)
                        yield return (geom._ls_index1, geom._ls_index2);
            }

            List<Vector3> vertices = new List<Vector3>();
            List<int> triangles = new List<int>(), stems = new List<int>();
            // `stems` gets line indices and `triangles` gets triangle indices; both index into
            // `vertices`.
            huge_sketch.Th_ExtractMeshMinimal(geometries(), vertices, triangles, stems);

            // The Unity mesh is created and assigned on the main thread. In this event the
            // callback runs first, before the mesh is built.
            SceneLoader.OneShotEvent(() =>
            {
                if (back_in_main_thread != null)
                    back_in_main_thread();

                // Unity's boolean test on objects is false for a destroyed `MeshFilter`, so a
                // filter destroyed in the meantime is skipped.
                if (mf)
                {
                    Mesh m = new Mesh();
                    MeshMaker.SetVerticesAndIndexFormat(m, vertices);
                    // Submesh 0 holds triangles and submesh 1 holds lines; the final `true` lets
                    // Unity recompute bounds from the indices.
                    m.subMeshCount = 2;
                    m.SetIndices(triangles, MeshTopology.Triangles, 0, true);
                    m.SetIndices(stems, MeshTopology.Lines, 1, true);
                    mf.sharedMesh = m;
                }
            });

        }, run_with_lock: true);
    }

    public void RWaitForEventAndDispose(EventWaitHandle ev)
    {
        // a useful hack to synchronize with this thread

        PushRequest(() =>
        {
            // Blocks the request thread until the event is set, without the write lock. Every
            // request queued after this waits until then.
            ev.WaitOne();
            ev.Dispose();
        }, run_with_lock: false);
    }

    public void RDestroyUnityObject(UnityEngine.Object obj)
    {
        PushRequest(() =>
        {
            // The destroy happens only after all earlier requests, and then on the main thread
            // through a one-shot event.
            SceneLoader.OneShotEvent(() => UnityEngine.Object.Destroy(obj));
        }, run_with_lock: false);
    }

    HugeSketch GetHugeSketch() => geometry.large_sketches[0];

    /// <summary>
    /// One queued unit of work; `profsec` may be null, and `run_with_lock` chooses whether the
    /// updates write lock is held.
    /// </summary>
    struct PendingRequest
    {
        public ThreadStart func;
        public BTProfiler.Section profsec;
        public bool run_with_lock;
    }

    /// <summary>
    /// `run_with_lock` defaults to true, so only explicit `false` requests run without the updates
    /// write lock.
    /// </summary>
    void PushRequest(ThreadStart req, bool run_with_lock = true, BTProfiler.Section profsec = null)
    {
        update_requests.Enqueue(new PendingRequest
        {
            func = req,
            profsec = profsec,
            run_with_lock = run_with_lock,
        });
    }


    void Th_ProcessRequests()
    {
        var rwlock = geometry._updates_rwlock;

        /* Wait until there's an update_request to process */
        while (true)
        {
            // Blocks until a request is available; the loop ends only when a request aborts the
            // thread.
            var req = update_requests.BlockDequeue();
            var profsec = req.profsec ?? bt_other;

            // Holding the write lock means code using the read side of `_updates_rwlock` never
            // sees a request half applied.
            if (req.run_with_lock)
            {
                rwlock.EnterWriteLock();
                try
                {
                    req.func();
                }
                finally
                {
                    rwlock.ExitWriteLock();
                }
            }
            else
                req.func();
        }
    }

    ComponentDefinition Th_FindCDef(int? id)
    {
        // The lookup receives a ready flag carrying the current wait cookie. A null id, as used
        // for image groups, asks for a definition without an id.
        var cflag = new ComponentDefinitionReadyFlag { cookie = cookie_wait_for_data };
        return geometry.Th_FindComponentDefinitionFromId(id, cflag);
    }

    IEnumerable<ComponentDefinition> Th_AllComponentDefinitions()
    {
        /* Enumerate all component definitions, visiting subgroups too.
         */
        var set = new HashSet<ComponentDefinition>();
        var top_cdef = geometry.topggeom.gdef.cdef;
        set.Add(top_cdef);
        var pending = new List<ComponentDefinition> { top_cdef };

        while (pending.Count > 0)
        {
            var cdef = pending.Pop();
            if (cdef.subgroups != null)
                foreach (var gdef in cdef.subgroups.Values)
                    if (set.Add(gdef.cdef))
                        pending.Add(gdef.cdef);
        }
        // The traversal finishes before returning, so callers iterate a finished set rather than a
        // lazy one.
        return set;
    }

    GroupGeometry.Visibility FetchVisibility(GroupGeometry ggeom)
    {
        /* the visibility and location of the ggeom is the same as the current group, if any:
         * (1) this ggeom is the current group itself
         * (2) the current group is an ancestor of this ggeom, and all further ancestors
         *     have the default visibility
         */
        if (ggeom.gdef.group_id == top_active_group)
        {
            bool all_are_default_visibility = true;
            var g = ggeom.parent;
            if (g != null)
                for (; g.parent != null; g = g.parent)
                    if (!parents_of_active_group.Contains(g.gdef.group_id))
                    {
                        all_are_default_visibility = false;
                        break;
                    }

            if (all_are_default_visibility)
            {
                // Side effect: the matching geometry becomes the current group in `geometry`.
                geometry._ChangeCurrentGroup(ggeom);
                return GroupGeometry.Visibility.Regular;
            }
        }

        // The root inherits nothing; it takes the visibility set for everything outside the
        // current group.
        if (ggeom.parent == null)
            return visibility_outside_current;

        if (show_layers != null)
        {
            int l = ggeom.gdef.group_layer;
            // A layer index outside the array is ignored, and the group simply inherits.
            if (l >= 0 && l < show_layers.Length && !show_layers[l].RecVisible)
                return GroupGeometry.Visibility.Hidden;
        }

        // Parents are rebuilt before their children are pushed, so the parent's visibility is
        // already the new one.
        return ggeom.parent.visibility;
    }

    void Th_WalkPending()
    {
        /* walk the items of 'pending_walk'. */
        while (pending_walk.Count > 0)
        {
            GroupGeometry ggeom = pending_walk.Pop();

            var new_visibility = FetchVisibility(ggeom);

            // The group and its definition are unchanged and its visibility stays the same.
            if (!ggeom._needs_update && new_visibility == ggeom.visibility)
            {
                /* no visibility change, and no update_group necessary at this level: recurse directly */
                if (!recurse_all_groups && !parents_of_active_group.Contains(ggeom.gdef.group_id))
                    continue;
                pending_walk.AddRange(ggeom.children);
                continue;
            }

            // Tested after the cheap case, so skipping unchanged groups goes on during shutdown
            // while rebuilding stops.
            if (shutdown)
                return;

            ggeom._needs_update = false;

            var cdef = ggeom.gdef.cdef;
            // Cleared on every changed visit, including parked ones; the comment says user code
            // fills it again.
            cdef.ClearGlobalBounds();     // recomputed in user code
            // Parked groups are not pushed further; `Th_ResumeWalking` restarts them once the data
            // arrives.
            if (cdef._build_flag.cookie == cookie_wait_for_data)
            {
                /* if this cdef hasn't been sent from the main thread data yet, then wait for
                 * it to be ready
                 */
                cdef.rendered_groups.Add(ggeom);
                continue;
            }

            // The definition has no new data this cycle. The group only had to be visited because
            // something below it changed.
            if (cdef._build_flag.cookie != cookie_got_data && ggeom.HasGotRenderedGeometries
                && ggeom.visibility == new_visibility)
            {
                /* we have rendered geometries from the last round, but no new data about this
                 * cdef.  Keep them and only walk the children.
                 */
                pending_walk.AddRange(ggeom.children);
                continue;
            }

            /* We have new definitions for this cdef.
             * Update ggeom accordingly, and restore ggeom._needs_update on all its subelements. */
            Th_UpdateGroupGeomFromCDef(ggeom, new_visibility);
        }
    }

    void Th_ResumeWalking(ComponentDefinition cdef)
    {
        // Set first, so groups reached later in this walk see the new data and are rebuilt instead
        // of being parked again.
        cdef._build_flag.cookie = cookie_got_data;

        // Copied because rebuilding adds or removes entries in `rendered_groups` of definitions,
        // possibly this one, while the loop runs.
        var cop = new List<GroupGeometry>(cdef.rendered_groups); /* copy of items to fix */

        // Goes from the last parked group to the first; each is rebuilt with its visibility as
        // computed now.
        for (int i = cop.Count - 1; i >= 0; i--)
        {
            if (shutdown)
                return;
            var ggeom = cop[i];
            Th_UpdateGroupGeomFromCDef(ggeom, FetchVisibility(ggeom));
        }

        // Builds the children pushed by the rebuilds above, and anything else still on the walk
        // stack.
        Th_WalkPending();
    }

    void Th_ClearAll()
    {
        pending_walk.Clear();
        record_add_entities.Clear();
    }

    /// <summary>
    /// Record of one incremental add. `old_size` is the face/edge count before it, and `removes`
    /// holds the old indexes removed, in ascending order.
    /// </summary>
    struct UpdateCDef
    {
        public int old_size;
        public object new_version;
        public List<int> removes;
    }

    void Th_UpdateGroupGeomFromCDef(GroupGeometry ggeom, GroupGeometry.Visibility visibility)
    {
        /* separate entry point to update the faces and mesh from
         * the component definition
         */
        var cdef = ggeom.gdef.cdef;

        var face_edge_definitions = cdef.face_edge_definitions;
        // Data has not arrived yet; an empty list renders no faces while subgroups are still
        // processed.
        if (face_edge_definitions == null)    // not ready yet, but we can show the subgroups
        {
            face_edge_definitions = new List<FaceEdgeDefinition>();
        }

        // Sized for the new definition list. Kept geometries fill the front and `MakeGeometries`
        // adds the rest from `new_count` on.
        AbstractGeometry[] new_geoms = new AbstractGeometry[face_edge_definitions.Count];
        int new_count = 0;

        // very rough test: is ggeom rendered with the correct visibility?

        ggeom.Th_RenderedGeometries(out var rendered_geoms, out object verscomp);

        if (rendered_geoms != null)
        {
            UpdateCDef upcdef;

            // Incremental reuse needs an unchanged visibility and a rendered version that has a
            // record. That record must lead straight to the current version, which means exactly
            // one incremental step since this group was built.
            if (ggeom.visibility == visibility && verscomp != null
                && record_add_entities.TryGetValue(verscomp, out upcdef)
                && upcdef.new_version == cdef.face_edge_definitions_version)
            {
                /* incremental update: keep the geometries that were not removed */
                Debug.Assert(rendered_geoms.Length == upcdef.old_size);

                // Merge walk over the old geometries. With old size 5 and removes [1, 3],
                // `removed` is [g1, g3], `new_geoms` starts [g0, g2, g4], and `new_count` is 3.
                var removes = upcdef.removes;
                int r_cur = 0, r_count = removes.Count;
                // -1 never equals a valid index, so once all removals are used up every remaining
                // geometry is kept.
                int removes_next = r_cur < r_count ? removes[r_cur] : -1;
                var removed = new AbstractGeometry[r_count];

                for (int i = 0; i < rendered_geoms.Length; i++)
                {
                    var r = rendered_geoms[i];
                    if (i == removes_next)
                    {
                        removed[r_cur++] = r;
                        removes_next = r_cur < r_count ? removes[r_cur] : -1;
                    }
                    else
                        new_geoms[new_count++] = r;
                }
                Debug.Assert(r_cur == r_count);
                Debug.Assert(new_count == rendered_geoms.Length - r_count);
                Th_RemoveGeometryList(ggeom, removed);
            }
            else
            {
                // Any other case throws away every rendered geometry of the group; `new_count`
                // stays 0 and everything is rebuilt.
                Th_RemoveGroupGeometry(ggeom);
            }

            if (shutdown)
                return;
        }

        // Visibility is stored even when Hidden. A hidden group gets no geometry and sends nothing
        // to the BVH tree, but its children are still processed.
        Th_ChangeVisibility(ggeom, visibility);

        if (visibility != GroupGeometry.Visibility.Hidden)
        {
            GeomGroup geomgroup = new GeomGroup
            {
                large_sketch = ggeom.GetLargeSketch(),
                transform = (Matrix4x4)ggeom.matrix,
            };
            // Relies on `face_edge_definitions` keeping surviving entries first, in their old
            // order, with new ones appended, as `Th_BuildNewRawData` arranges.
            geomgroup.MakeGeometries(ggeom, new_geoms, face_edge_definitions, new_count);

            // Freshly made geometries start without the group's animation, so it is applied again.
            if (ggeom._hs_anim >= 2)
                Th_SetGroupAnim(ggeom, ggeom._hs_anim);

            stat_egeoms += geomgroup.stat_egeoms;
            stat_fgeoms += geomgroup.stat_fgeoms;
            ++num_groups;

            // Only entries from `new_count` on are new; the kept ones are already in the BVH tree.
            // After a full rebuild, `new_count` is 0 and all entries are added.
            queue_bvhtree.Enqueue(new UpdateBVHTree { operation = new_count, rendered_geoms = new_geoms });
        }

        // next, update the subelements

        GroupGeometry[] children_ggeoms = Array.Empty<GroupGeometry>();

        if (cdef.subgroups != null)
        {
            children_ggeoms = new GroupGeometry[cdef.subgroups.Count];
            int ggeom_count = 0;

            foreach (var subggeom in ggeom.children)
            {
                if (shutdown)
                    return;
                GroupDefinition gdef;
                // A child is reused only if the very same `GroupDefinition` object is still
                // registered under its id. `Th_BuildNewRawData` keeps that object when nothing
                // relevant changed.
                if (cdef.subgroups.TryGetValue(subggeom.gdef.group_id, out gdef)
                    && gdef == subggeom.gdef)
                {
                    /* reuse 'subggeom' */
                    children_ggeoms[ggeom_count++] = subggeom;
                    // The reused child is registered again in its definition's `rendered_groups`.
                    subggeom.gdef.cdef.rendered_groups.Add(subggeom);
                }
                else
                    Th_RemoveGroupGeometryRecursively(subggeom);
            }

            // Some subgroups have no existing child geometry yet.
            if (ggeom_count < children_ggeoms.Length)
            {
                /* But not enough children from 'ggeom.children'.  Mark these, then
                 * search within cdef.subgroups the ones we didn't find, and create new
                 * GroupGeometries for them.  At the end, all marks are removed.
                 */
                int seen_count = ggeom_count;
                // Marks go on the definitions of reused children, so the loop below can skip them
                // without a lookup.
                for (int i = 0; i < seen_count; i++)
                    children_ggeoms[i].gdef._seen_flag = true;

                foreach (var gdef in cdef.subgroups)
                {
                    if (gdef.Value._seen_flag)          // already seen in the previous loop
                        continue;

                    // A subgroup using the default material inherits its parent group's material.
                    var src_mat = gdef.Value.material;
                    if (src_mat.is_default_material)
                    {
                        src_mat = ggeom.material;
                    }

                    // The world matrix is the parent's matrix times the subgroup's original
                    // matrix. Shadow-off flags are inherited with OR, so once off they stay off
                    // below.
                    GroupGeometry new_ggeom = new GroupGeometry(geometry, gdef.Value,
                                                                ggeom.matrix * gdef.Value.original_matrix,
                                                                src_mat,
                                                                ggeom.no_casts_shadows | gdef.Value.no_casts_shadows,
                                                                ggeom.no_receives_shadows | gdef.Value.no_receives_shadows);
                    stat_ggeoms++;
                    new_ggeom.parent = ggeom;
                    // Marked so the walk rebuilds the new child instead of treating it as
                    // unchanged.
                    new_ggeom._needs_update = true;
                    children_ggeoms[ggeom_count++] = new_ggeom;
                    gdef.Value.cdef.rendered_groups.Add(new_ggeom);
                }

                // Removes the marks again; `_seen_flag` lives on shared definitions and must be
                // false before the next use.
                for (int i = 0; i < seen_count; i++)
                    children_ggeoms[i].gdef._seen_flag = false;

                Debug.Assert(ggeom_count == children_ggeoms.Length);
            }

            // Children go on the walk stack and are visited after this call returns to
            // `Th_WalkPending`.
            pending_walk.AddRange(children_ggeoms);
        }
        else if (ggeom.children.Length != 0)
            foreach (var subggeom in ggeom.children)
                Th_RemoveGroupGeometryRecursively(subggeom);

        ggeom.children = children_ggeoms;
    }

    void Th_ChangeVisibility(GroupGeometry ggeom, GroupGeometry.Visibility visibility)
    {
        ggeom.visibility = visibility;

        // The texture-position refresh is delayed until the group is actually shown as Regular.
        if (visibility == GroupGeometry.Visibility.Regular && ggeom._needs_default_texture_pos_update)
        {
            ggeom._needs_default_texture_pos_update = false;
            if (refresh_cdef != null)
                refresh_cdef(ggeom.gdef.cdef);
        }
    }

    void Th_RemoveGeometryList(GroupGeometry ggeom, AbstractGeometry[] geomlst)
    {
        var huge_sketch = ggeom.GetLargeSketch();

        foreach (var geom in geomlst)
            if (geom != null && geom._ls_index1 != 0)
            {
                huge_sketch.Th_Remove(geom._ls_index1, geom._ls_index2);
                geom._ls_index1 = 0;
            }

        // The whole array goes to the BVH thread, which reorders it in place while removing, so
        // the caller must not use it afterwards.
        queue_bvhtree.Enqueue(new UpdateBVHTree { operation = -2,          /* -2 == REMOVE */
                                                  rendered_geoms = geomlst });
    }

    void Th_RemoveGroupGeometry(GroupGeometry ggeom)
    {
        ggeom.Th_RenderedGeometries(out var local_geoms);
        // The group's arrays are detached first, so the geometry list becomes owned by the BVH
        // removal entry.
        ggeom.Th_UpdateRenderedGeometries(null, null);
        Th_RemoveGeometryList(ggeom, local_geoms);
    }

    void Th_RemoveGroupGeometryRecursively(GroupGeometry ggeom)
    {
        // Children are removed first, bottom-up, and each is unregistered from its definition's
        // `rendered_groups`.
        foreach (var subggeom in ggeom.children)
            Th_RemoveGroupGeometryRecursively(subggeom);
        ggeom.children = Array.Empty<GroupGeometry>();

        if (ggeom.HasGotRenderedGeometries)
            Th_RemoveGroupGeometry(ggeom);

        var cdef = ggeom.gdef.cdef;
        cdef.rendered_groups.Remove(ggeom);
    }

    void Th_AddSourceEdge(QEntity qent, byte[] rawdata)
    {
        int flags_softuse = 0;
        if ((qent.flags & 512) != 0)            /* has softuse2 */
        {
            // Where the softuse2 value sits depends on the normals bit. Normals occupy entries 6
            // to 11, so the value is at 12 with normals and at 6 without.
            int odometer = (qent.flags & 256) != 0 ? 12 : 6;
            flags_softuse = qent.ExtractInt(rawdata, odometer);
        }

        var euse = new SourceEdge
        {
            pos1 = qent.ExtractVector(rawdata, 0),
            pos2 = qent.ExtractVector(rawdata, 3),
            hidden = (qent.flags & 32) != 0,
            used_in_face = (qent.flags & 64) != 0,
            soft = (qent.flags & 128) != 0,
            curve = (flags_softuse & 1) != 0,
        };

        if ((qent.flags & 256) != 0)            /* has normals */
        {
            euse.smooth = true;
            euse.normal1 = (Vector3)qent.ExtractVector_NoScale(rawdata, 6);
            euse.normal2 = (Vector3)qent.ExtractVector_NoScale(rawdata, 9);
        }

        // A repeated edge id replaces the earlier entry.
        source_edges[qent.id] = euse;
    }

    void Th_BuildNewRawData(ComponentDefinition cdef, byte[] rawdata, QDynComp[] dyncomps,
                            bool incremental)
    {
        /* Set up the three parts face_edge_definitions, subgroups and text_definitions
         * for the ComponentDefinition 'cdef'.  From the old and/or from the new parts
         * defined in 'rawdata'.
         */
        cdef.ClearThisLevelBounds();   // recomputed in user code

        // Each build gets a fresh version object. The previous one is kept only as the key of the
        // incremental record below.
        var prev_version = cdef.face_edge_definitions_version;
        cdef.face_edge_definitions_version = new object();
        var qent = new QEntity();
        source_edges = new Dictionary<int, SourceEdge>();

        // (1) find all the incremental 'group_id's to remove from the current
        // 'cdef.subgroups' dictionary.

        HashSet<int> changed_groupids = null;
        int rawdata_start;

        if (incremental)
        {
            // Incremental header: a count stored as a double, then that many ids as doubles, 8
            // bytes each. With a count of 2, the ids are at bytes 8 and 16 and the entities start
            // at 24.
            int numids = (int)BitConverter.ToDouble(rawdata, 0);
            changed_groupids = new HashSet<int>();
            for (int i = 0; i < numids; i++)
                changed_groupids.Add((int)BitConverter.ToDouble(rawdata, (1 + i) * 8));

            if (cdef.subgroups != null)
                foreach (var gdef in new List<GroupDefinition>(cdef.subgroups.Values))
                    if (changed_groupids.Contains(gdef.group_id))
                    {
                        cdef.subgroups.Remove(gdef.group_id);
                    }

            rawdata_start = (1 + numids) * 8;

            /* All the entities sent now are also considered changed: add their ids
             * to 'changed_groupids', and record the source edges.
             */
            int rawdata_pos = rawdata_start, size = rawdata.Length;
            // First pass, before any face is parsed. It gathers every entity id and every edge, so
            // faces can use edges that appear after them in the data.
            while (rawdata_pos < size)
            {
                int code = qent.ParseNext(rawdata, ref rawdata_pos);

                changed_groupids.Add(qent.id);

                if (code == 1)                  /* edge */
                    Th_AddSourceEdge(qent, rawdata);
            }

            /* change the lists of FaceEdgeDefinition and TextDefinition accordingly */
            var face_edge_definitions = cdef.face_edge_definitions;
            int fxidx = 0, fxlen = face_edge_definitions.Count;
            // Skips the unchanged prefix. From the first changed entry on, surviving entries are
            // shifted down in place.
            while (fxidx < fxlen && !changed_groupids.Contains(face_edge_definitions[fxidx].entity_id))
                fxidx++;
            var removes = new List<int>();

            // Example: entity ids [a, b, c, d] with b and d changed leave [a, c]; `removes` is [1,
            // 3] and `fxlen` is 4.
            for (int fxsrc = fxidx; fxsrc < fxlen; fxsrc++)
            {
                var fxedef = face_edge_definitions[fxsrc];
                if (!changed_groupids.Contains(fxedef.entity_id))
                    face_edge_definitions[fxidx++] = fxedef;
                else
                {
                    fxedef.entity_id = 0;   // destroyed
                    removes.Add(fxsrc);
                }
            }
            // Cuts the tail left behind by the compaction.
            face_edge_definitions.RemoveRange(fxidx, face_edge_definitions.Count - fxidx);

            if (cdef.text_definitions != null)
            {
                var text_definitions = cdef.text_definitions;
                int txidx = 0, txlen = text_definitions.Count;
                while (txidx < txlen && !changed_groupids.Contains(text_definitions[txidx].entity_id))
                    txidx++;
                for (int txsrc = txidx; txsrc < txlen; txsrc++)
                {
                    var txdef = text_definitions[txsrc];
                    if (!changed_groupids.Contains(txdef.entity_id))
                        text_definitions[txidx++] = txdef;
                    else
                        txdef.entity_id = 0;   // destroyed
                }
                text_definitions.RemoveRange(txidx, text_definitions.Count - txidx);

                // XXX structure is preserved: if it becomes empty, it's never freed
            }

            /* Register the changes to face_edge_definitions, converted to indexes in
             * rendered_geoms.  The 'old_size' check is for a slight paranoia, no particular
             * reason to think there are cases where it may get out of date.
             */
            if (prev_version != null)
                record_add_entities.Add(prev_version,
                    new UpdateCDef
                    {
                        old_size = fxlen,
                        new_version = cdef.face_edge_definitions_version,
                        removes = removes,
                    });
        }
        else
        {
            /* non-incremental build: record the source edges, and throw away all the
             * previous data.
             */
            rawdata_start = 0;

            int rawdata_pos = rawdata_start, size = rawdata.Length;
            while (rawdata_pos < size)
                if (qent.ParseNext(rawdata, ref rawdata_pos) == 1)      /* edge */
                    Th_AddSourceEdge(qent, rawdata);

            // With `subgroups` null, the group reuse checks below always fail, so every group gets
            // a new `GroupDefinition`.
            cdef.subgroups = null;
            cdef.face_edge_definitions = new List<FaceEdgeDefinition>();
            cdef.text_definitions = null;
        }

        // Running total of parsed bytes for `EmitModelStats`; it is never reset.
        stat_gdefbytes += rawdata.Length;

        /* load most of the data here.  Only groups are given an abstract form that is converted
         * later on into GroupGeometry.
         */
        Dictionary<int, string[]> groupid_to_dyncomps = null;
        // Maps group id to its dynamic-component attributes for the group entities parsed below.
        if (dyncomps != null && dyncomps.Length > 0)
        {
            groupid_to_dyncomps = new Dictionary<int, string[]>();
            foreach (var dyncomp in dyncomps)
                groupid_to_dyncomps[dyncomp.id] = dyncomp.attrs;
        }

        // Second pass over the same range with the same parser; code 1 (edges) was already handled
        // and is ignored here.
        for (int rawdata_pos = rawdata_start, size = rawdata.Length; rawdata_pos < size;)
        {
            if (shutdown)
                return;

            switch (qent.ParseNext(rawdata, ref rawdata_pos))
            {
                case 5:                         // face
                    FaceDefinition face_def;
                    // A `KeyNotFoundException` comes from a missing edge id in `source_edges`, or
                    // from `Th_ExtractLoop` rejecting a short loop; either way only this face is
                    // skipped.
                    try
                    {
                        face_def = Th_BuildFaceDefinition(rawdata, qent);
                    }
                    catch (KeyNotFoundException)
                    {
                        Debug.LogWarning("Bogus face, or missing edges of face");
                        break;
                    }
                    cdef.face_edge_definitions.Add(face_def);
                    ++stat_fdefs;
                    break;
                case 3:                         // group
                    {
                        /* Create a GroupDefinition, reusing it from a previous run if the
                         * sub-component, the matrix, the material and the shadow flags are
                         * still the same.
                         */
                        int subc_element_id = qent.ExtractInt(rawdata, 0);
                        var mat = Th_GetMaterialFromIndex(qent.ExtractInt(rawdata, 1));
                        var subc_matrix = QCommand.Matrix(qent.ExtractTransform(rawdata, 2));
                        var subc_cdef = Th_FindCDef(subc_element_id);
                        subc_cdef.is_component_instance = (qent.flags & 32) != 0;

                        /* animations */
                        GroupDefinition.Animation anim = null;
                        int odometer = 18;
                        if ((qent.flags & 64) != 0)     /* has animation */
                        {
                            // -1 means the position of later fields is unknown. It is fixed again
                            // only if the state count at entry 25 is present; with 25 entries or
                            // fewer, no layer or extras are read.
                            odometer = -1;
                            GroupDefinition.Animation.EVariable variable = (GroupDefinition.Animation.EVariable)
                                qent.ExtractInt(rawdata, 18);
                            // Variables below 3 are scaled by 0.0254, the inch-to-meter factor
                            // applied to mesh positions; the others are stored as given.
                            double conv = ((int)variable < 3 ? 0.0254 : 1.0);
                            anim = new GroupDefinition.Animation
                            {
                                variable = variable,
                                current = conv * qent.ExtractDouble(rawdata, 19),
                                minimum = conv * qent.ExtractDouble(rawdata, 20),
                                maximum = conv * qent.ExtractDouble(rawdata, 21),
                            };
                            if (qent.num_entries >= 25)
                            {
                                float speed = (float)qent.ExtractDouble(rawdata, 22);
                                float ease_in = (float)qent.ExtractDouble(rawdata, 23);
                                float ease_out = (float)qent.ExtractDouble(rawdata, 24);

                                anim.speed = speed;
                                anim.ease_in = ease_in;
                                anim.ease_out = ease_out;
                            }
                            if (qent.num_entries >= 26)
                            {
                                int num_states = qent.ExtractInt(rawdata, 25);
                                // A sequence is kept only with 3 or more states that fit in the
                                // entries. In every case the fields after it start at 26 plus the
                                // count.
                                if (num_states >= 3 && num_states <= qent.num_entries - 26)
                                {
                                    var seq = new float[num_states];
                                    for (int j = 0; j < num_states; j++)
                                        seq[j] = (float)(qent.ExtractDouble(rawdata, 26 + j) * conv);
                                    anim.sequence = seq;
                                }
                                odometer = 26 + num_states;
                            }
                        }
                        int group_layer = -1;
                        if (odometer != -1 && (qent.flags & 128) != 0)      /* has group layer */
                            group_layer = qent.ExtractInt(rawdata, odometer++);
                        int extras = 0;
                        if (odometer != -1 && (qent.flags & 512) != 0)      /* has group extras */
                            extras = qent.ExtractInt(rawdata, odometer++);
                        bool no_casts_shadows = ((extras & 1) != 0);
                        bool no_receives_shadows = ((extras & 2) != 0);

                        /* reuse old definition if possible */
                        if (cdef.subgroups != null
                            && cdef.subgroups.TryGetValue(qent.id, out var gdef)
                            && gdef.cdef == subc_cdef
                            && gdef.original_matrix == subc_matrix
                            && gdef.material == mat
                            && gdef.no_casts_shadows == no_casts_shadows
                            && gdef.no_receives_shadows == no_receives_shadows)
                        {
                        }
                        else
                        {
                            gdef = new GroupDefinition
                            {
                                group_id = qent.id,
                                cdef = subc_cdef,
                                original_matrix = subc_matrix,
                                material = mat,
                                no_casts_shadows = no_casts_shadows,
                                no_receives_shadows = no_receives_shadows,
                            };
                            ++stat_gdefs;
                            if (cdef.subgroups == null)
                                cdef.subgroups = new Dictionary<int, GroupDefinition>();
                            cdef.subgroups[qent.id] = gdef;
                        }

                        /* store extra attributes, dependant on the current edit */
                        gdef.animation = anim;
                        gdef.locked = (qent.flags & 256) != 0;
                        gdef.group_layer = group_layer;

                        string[] dynattrs = null;
                        // Groups without an entry get null, which clears attributes left from an
                        // earlier parse.
                        if (groupid_to_dyncomps == null || !groupid_to_dyncomps.TryGetValue(qent.id, out dynattrs))
                            dynattrs = null;
                        gdef.SetAllDynCompAttrs(dynattrs);
                    }
                    break;
                case 4:                         // single image, add an extra face too
                    {
                        /* The image becomes a group with its own component definition,
                         * containing a single rectangular face of the size of the image.
                         */
                        var mat = Th_GetMaterialFromIndex(qent.ExtractInt(rawdata, 0));
                        var subc_matrix = QCommand.Matrix(qent.ExtractTransform(rawdata, 1));

                        /* layer and extras */
                        int odometer = 17;
                        int group_layer = -1;
                        if ((qent.flags & 128) != 0)
                            group_layer = qent.ExtractInt(rawdata, odometer++);
                        int extras = 0;
                        if ((qent.flags & 512) != 0)
                            extras = qent.ExtractInt(rawdata, odometer++);
                        bool no_casts_shadows = ((extras & 1) != 0);
                        bool no_receives_shadows = ((extras & 2) != 0);

                        /* reuse old definition if possible */
                        GroupDefinition gdef;
                        if (cdef.subgroups != null
                            && cdef.subgroups.TryGetValue(qent.id, out gdef)
                            && gdef.cdef.is_image
                            && gdef.original_matrix == subc_matrix
                            && gdef.material == mat
                            && gdef.no_casts_shadows == no_casts_shadows
                            && gdef.no_receives_shadows == no_receives_shadows)
                        {
                        }
                        else
                        {
                            gdef = new GroupDefinition
                            {
                                group_id = qent.id,
                                cdef = Th_FindCDef(null),
                                original_matrix = subc_matrix,
                                material = mat,
                                no_casts_shadows = no_casts_shadows,
                                no_receives_shadows = no_receives_shadows,
                            };

                            if (cdef.subgroups == null)
                                cdef.subgroups = new Dictionary<int, GroupDefinition>();
                            cdef.subgroups[qent.id] = gdef;
                        }
                        gdef.group_layer = group_layer;

                        // The group keeps the default material (index -1 maps to slot 0); the
                        // image material sits only on the face built below.
                        gdef.material = Th_GetMaterialFromIndex(-1);

                        // A rectangle of the image's size in meters in the XZ plane, width along x
                        // and height along z; its plane normal points along -y.
                        var vertices = new Vector3d[4]
                        {
                            new Vector3d(0, 0, 0),
                            new Vector3d(0, 0, mat.height_meters),
                            new Vector3d(mat.width_meters, 0, mat.height_meters),
                            new Vector3d(mat.width_meters, 0, 0)
                        };
                        var flags = new byte[4] { 1, 1, 1, 1 };
                        var face_def0 = new FaceDefinition.Loop(vertices, flags, null);
                        var plane = AffineSpace.Plane.FromPointAndNormal(vertices[0], new Vector3d(0.0, -1.0, 0.0));
                        var uvs = new UnityEngine.Vector3[] {
                            new UnityEngine.Vector3(0, 0, 1), new UnityEngine.Vector3(1f/0.0254f, 0, 0),
                            new UnityEngine.Vector3(0, 1f/0.0254f, 0), new UnityEngine.Vector3(0, 1f/0.0254f, 0)};
                        // Face id 1, no holes, and the image material on both sides.
                        var image_face_def = new FaceDefinition(1, face_def0, null, plane,
                                                          mat, mat)
                        {
                            uv1 = uvs,
                            uv2 = uvs,
                        };

                        // Replaced on every parse, even when the group definition was reused, so a
                        // change in image size takes effect.
                        gdef.cdef.face_edge_definitions = new List<FaceEdgeDefinition> {
                            image_face_def,
                        };
                        gdef.cdef.is_image = true;
                        // Marked as having data, so the walk builds it right away instead of
                        // parking it.
                        gdef.cdef._build_flag.cookie = cookie_got_data;
                    }
                    break;
                case 6:                         // text
                    {
                        var txdef = Th_BuildTextDefinition(rawdata, qent);
                        if (cdef.text_definitions == null)
                            cdef.text_definitions = new List<TextDefinition>();
                        cdef.text_definitions.Add(txdef);
                        // Flag on the shared geometry telling it that at least one text note
                        // exists.
                        geometry.any_text_note = true;
                    }
                    break;
                case 7:                         // triangle mesh
                    Th_BuildFullMesh(cdef, rawdata, qent);
                    break;
            }
        }


        // new source edges not used in any face: create a SketchUp edge here

        foreach (var kv in source_edges)
            if (!kv.Value.used_in_face && !kv.Value.hidden)
            {
                var edge_def = Th_BuildEdgeDefinition(kv.Key, kv.Value);
                cdef.face_edge_definitions.Add(edge_def);
                ++stat_edefs;
            }

        // Dropped so the edge table only exists during a build.
        source_edges = null;
    }


    void Th_BuildFullMesh(ComponentDefinition cdef, byte[] rawdata, QEntity qent)
    {
        /* "full mesh" means an array of triangles, with texture coordinates given
         * for each vertex.
         *
         * Structure:
         *    for each vertex field { B field, B length }
         *    B NULL
         *    int num_indices
         *    for each index
         *        vertex (all fields, 'stride' bytes)
         *    int material
         *    int material_back
         */
        int byte_index = 0, stride = 0;
        int ofs_position = -1, ofs_edge = -1, ofs_texcoords = -1;
        // Header of (code, length) pairs ending at a 0 code. `stride` adds up every field, known
        // or not, while offsets are kept only when the length matches. For P/24, E/1, T/8: stride
        // 33, position at 0, edge at 24, texcoords at 25.
        while (true)
        {
            byte B1 = qent.ExtractRawByte(rawdata, byte_index++);
            if (B1 == 0)
                break;
            int B2 = qent.ExtractRawByte(rawdata, byte_index++);

            switch (B1)
            {
                case B_POSITION:
                    if (B2 == 24)
                        ofs_position = stride;
                    break;
                case B_EDGE:
                    if (B2 == 1)
                        ofs_edge = stride;
                    break;
                case B_TEXCOORDS:
                    if (B2 == 8)
                        ofs_texcoords = stride;
                    break;
            }
            stride += B2;
        }

        // Without a 24-byte position field the vertices cannot be read, and the whole mesh is
        // skipped.
        if (ofs_position < 0)
        {
            Debug.LogWarning("unsupported vertex position in T_MESH");
            return;
        }

        int n_total_indices = qent.ExtractRawInt(rawdata, byte_index);
        byte_index += 4;

        // Indices left over beyond a multiple of 3 are ignored.
        int n_tris = n_total_indices / 3;

        // The two material indices follow all vertex data. With 6 indices and a stride of 33, they
        // sit 198 and 202 bytes after the first vertex.
        int posface = byte_index + stride * n_total_indices;
        int mat_front = qent.ExtractRawInt(rawdata, posface);
        posface += 4;
        int mat_back = qent.ExtractRawInt(rawdata, posface);
        posface += 4;

        var mat1 = Th_GetMaterialFromIndex(mat_front);
        var mat2 = Th_GetMaterialFromIndex(mat_back);
        // Texture coordinates are read only if at least one side is textured.
        if (!mat1.has_texture && !mat2.has_texture)    // discard texcoords
            ofs_texcoords = -1;

        /* load n_tris triangles */
        for (int i = 0; i < n_tris; i++)
        {
            var v0 = AdvanceMeshVertex();
            byte_index += stride;
            var v1 = AdvanceMeshVertex();
            byte_index += stride;
            var v2 = AdvanceMeshVertex();
            byte_index += stride;

            /* triangles with zero area are ignored */
            var vect = Vector3d.Cross(v2.position - v0.position, v1.position - v0.position);
            if (vect == Vector3d.zero)
                continue;
            vect = vect.normalized;

            var loop = new FaceDefinition.Loop(
                new Vector3d[] {
                    v0.position, v1.position, v2.position,
                },
                new byte[] {
                    v0.edge, v1.edge, v2.edge,
                },
                null);
            var plane = AffineSpace.Plane.FromPointAndNormal(v0.position, vect);
            var face_def = new FaceDefinition(qent.id, loop, null, plane, mat1, mat2);

            if (ofs_texcoords >= 0)
            {
                var pos0 = v0.position;
                var uv0 = v0.texcoords;
                var pos1 = v1.position;
                var uv1 = v1.texcoords;
                var pos2 = v2.position;
                var uv2 = v2.texcoords;

                // A fourth point one unit along the normal, with the same uv as v0, makes the
                // texture constant along the normal, so the 4×4 system can be solved.
                var n = pos0 + plane.normal;
                var uv3 = uv0;
                // Each row is (1, x, y, z) of one point. Multiplying the inverse by the four uvs
                // gives coefficients c0..c3 with uv = c0 + c1·x + c2·y + c3·z.
                var matrix = new Matrix4x4d
                {
                    m00 = 1,
                    m01 = pos0.x,
                    m02 = pos0.y,
                    m03 = pos0.z,
                    m10 = 1,
                    m11 = pos1.x,
                    m12 = pos1.y,
                    m13 = pos1.z,
                    m20 = 1,
                    m21 = pos2.x,
                    m22 = pos2.y,
                    m23 = pos2.z,
                    m30 = 1,
                    m31 = n.x,
                    m32 = n.y,
                    m33 = n.z,
                };
                matrix = Matrix4x4d.Inverse(matrix);

                // `_2d_0` is the constant term and `_2d_1` to `_2d_3` are the x, y and z
                // coefficients. Their third components are 1 for the constant term and 0 for the
                // others, because every row of the matrix starts with 1.
                var _2d_0 = Xform(matrix.m00, matrix.m01, matrix.m02, matrix.m03);
                var _2d_1 = Xform(matrix.m10, matrix.m11, matrix.m12, matrix.m13);
                var _2d_2 = Xform(matrix.m20, matrix.m21, matrix.m22, matrix.m23);
                var _2d_3 = Xform(matrix.m30, matrix.m31, matrix.m32, matrix.m33);

                if (mat1.has_texture)
                    face_def.uv1 = new UnityEngine.Vector3[] {
                        ToUV(mat1, _2d_0), ToUV(mat1, _2d_1), ToUV(mat1, _2d_2), ToUV(mat1, _2d_3),
                    };
                if (mat2.has_texture)
                    face_def.uv2 = new UnityEngine.Vector3[] {
                        ToUV(mat2, _2d_0), ToUV(mat2, _2d_1), ToUV(mat2, _2d_2), ToUV(mat2, _2d_3),
                    };

                Vector3d Xform(double row0, double row1, double row2, double row3)
                {
                    return new Vector3d(
                        row0 * uv0.x + row1 * uv1.x + row2 * uv2.x + row3 * uv3.x,
                        row0 * uv0.y + row1 * uv1.y + row2 * uv2.y + row3 * uv3.y,
                        row0 * 1 + row1 * 1 + row2 * 1 + row3 * 1);
                }
            }
            cdef.face_edge_definitions.Add(face_def);
        }

        // Reads the vertex at the current `byte_index`; the caller advances by `stride` after each
        // vertex.
        MeshVertex AdvanceMeshVertex()
        {
            var vert = new MeshVertex { edge = 1 };    // visible
            var vert_position = qent.ExtractRawVec3d(rawdata, byte_index + ofs_position);  // inches
            // Positions arrive in inches and are converted to meters, then y and z are swapped to
            // match the engine's axes.
            vert_position *= 0.0254;
            vert.position = new Vector3d(vert_position.x, vert_position.z, vert_position.y);
            if (ofs_edge >= 0)
                if ((qent.ExtractRawByte(rawdata, byte_index + ofs_edge) & 1) != 0)     /* hidden edge */
                    vert.edge = 0;
            if (ofs_texcoords >= 0)
                vert.texcoords = qent.ExtractRawVec2(rawdata, byte_index + ofs_texcoords);
            return vert;
        }

        // Scales the u and v coefficients by the material's size in inches, in the same units as
        // the positions before conversion.
        UnityEngine.Vector3 ToUV(SourceMaterial mat, Vector3d input)
        {
            input.x *= mat.width_inches;
            input.y *= mat.height_inches;
            return (UnityEngine.Vector3)input;
        }
    }

    EdgeDefinition Th_BuildEdgeDefinition(int edge_id, SourceEdge euse)
    {
        // Edges flagged as part of a curve get a curve definition; the others get a plain one.
        if (euse.curve)
            return new EdgeCurveDefinition(edge_id, euse.pos1, euse.pos2);
        else
            return new EdgeDefinition(edge_id, euse.pos1, euse.pos2);
    }

    FaceDefinition Th_BuildFaceDefinition(byte[] rawdata, QEntity qent)
    {
        /* A face contains loops of edges that appear in some order:
         * first the main outer loop, then the holes.
         */
        int loop_pos = qent.GetFirstLoopPosition();
        bool eol;

        FaceDefinition.Loop main_loop;
        // `eol` is true after the last loop, so a face with only an outer loop has `other_loops`
        // null.
        main_loop = Th_ExtractLoop(qent.FaceNextLoop(rawdata, ref loop_pos, out eol));

        FaceDefinition.Loop[] other_loops = null;
        if (!eol)
        {
            var hole_loops = new List<FaceDefinition.Loop>();
            while (!eol)
            {
                var hole_loop = Th_ExtractLoop(qent.FaceNextLoop(rawdata, ref loop_pos, out eol));
                hole_loops.Add(hole_loop);
            }
            other_loops = hole_loops.ToArray();
        }

        // Entries 0 to 2 hold the normal, unscaled. The plane passes through the first vertex of
        // the outer loop.
        Vector3d vec = qent.ExtractVector_NoScale(rawdata, 0);
        vec = vec.normalized;
        var plane = AffineSpace.Plane.FromPointAndNormal(main_loop[0], vec);

        SourceMaterial mat1 = Th_GetMaterialFromIndex(qent.ExtractInt(rawdata, 3));
        SourceMaterial mat2 = Th_GetMaterialFromIndex(qent.ExtractInt(rawdata, 4));

        Debug.Assert(qent.id != 0);
        var face_def = new FaceDefinition(qent.id, main_loop, other_loops, plane, mat1, mat2);

        /* the uvs appear twice,
         * the first time applying to material 1, the second time to material 2
         */
        int odometer = 5;
        double[] uvs1 = qent.ExtractUVs(rawdata, ref odometer, 32);     /* front uvs */
        QCommand.UVList(uvs1, out face_def.uv1, mat1);
        double[] uvs2 = qent.ExtractUVs(rawdata, ref odometer, 64);     /* back uvs */
        QCommand.UVList(uvs2, out face_def.uv2, mat2);

        // stuff in case there are triangles already computed inside the file
        odometer = qent.IndexFromLoopPos(loop_pos);
        if (qent.num_entries > odometer + 2)
        {
            int numpoints = qent.ExtractInt(rawdata, odometer++);
            if (numpoints > 0)
            {
                int num_tris = qent.ExtractInt(rawdata, odometer++);
                // Needs 3 entries per point and 3 per triangle after the counts; computed in
                // `long` so large counts cannot overflow. With 4 points and 2 triangles, 18
                // entries must remain.
                if (num_tris >= 0 && 3L * numpoints + 3L * num_tris <= (long)qent.num_entries - odometer)
                {
                    var custom_mesh = new FaceDefinition.CustomMesh
                    {
                        points = new UnityEngine.Vector3[numpoints],
                        triangles = new int[num_tris * 3],
                    };
                    for (int i = 0; i < numpoints; i++)
                    {
                        custom_mesh.points[i] = (UnityEngine.Vector3)qent.ExtractVector(rawdata, odometer);
                        odometer += 3;
                    }
                    for (int i = 0; i < num_tris * 3; i++)
                        custom_mesh.triangles[i] = qent.ExtractInt(rawdata, odometer++);

                    face_def.custom_mesh = custom_mesh;
                }
            }
        }

        return face_def;
    }

    TextDefinition Th_BuildTextDefinition(byte[] rawdata, QEntity qent)
    {
        var v1 = qent.ExtractVector(rawdata, 0);
        var v2 = qent.ExtractVector(rawdata, 3);
        int num_chars = qent.ExtractInt(rawdata, 6);
        // The character count is clamped between 0 and the number of entries left after the
        // header.
        num_chars = Math.Max(0, Math.Min(num_chars, qent.num_entries - 7));
        var sb = new StringBuilder(num_chars + 6);
        for (int i = 0; i < num_chars; i++)
        {
            // Each entry is a Unicode code point; `char.ConvertFromUtf32` throws for values
            // outside the valid range or in the surrogate range.
            sb.Append(char.ConvertFromUtf32(qent.ExtractInt(rawdata, 7 + i)));
        }

        TextDefinition.Style style;
        // Without the leader bit the style is NoLeader whatever the other bits say; otherwise bit
        // 128 wins over bit 64.
        if ((qent.flags & 32) == 0)             /* no leader */
            style = TextDefinition.Style.NoLeader;
        else if ((qent.flags & 128) != 0)
            style = TextDefinition.Style.Dot;
        else if ((qent.flags & 64) != 0)
            style = TextDefinition.Style.Arrow;
        else
            style = TextDefinition.Style.NoArrow;

        return new TextDefinition
        {
            entity_id = qent.id,
            v1 = v1,
            v2 = v2,
            text = sb.ToString(),
            style = style,
            has_sound = (qent.flags & 256) != 0,
        };
    }

    SourceMaterial Th_GetMaterialFromIndex(int index)
    {
        // Incoming index -1 means the default material. For example, index 4 reads slot 5.
        index += 1;
        // Indexes outside the array and empty slots fall back to the default material, without
        // counting a use.
        if (index < 0 || index >= srcmaterials.Length || srcmaterials[index] == null)
            return srcmaterials[0];         // default material

        var mat = srcmaterials[index];
        // Usage is counted on every successful lookup, so parsing the same definition again counts
        // its materials again.
        mat.usage_count += 1;
        return mat;
    }

    FaceDefinition.Loop Th_ExtractLoop(int[] edges)
    {
        // Thrown as `KeyNotFoundException` so the face handler in `Th_BuildNewRawData` skips the
        // face like one with a missing edge.
        if (edges.Length < 2)
            throw new KeyNotFoundException("bogus loop");

        Vector3d[] positions = new Vector3d[edges.Length];
        byte[] flags = null;
        UnityEngine.Vector3[] norms = null;

        for (int i = edges.Length - 1; i >= 0; i--)
        {
            int edge_id = edges[i];
            Vector3d v1;
            SourceEdge euse;
            // The sign gives the direction. An edge used forward adds its `pos1`; a negated id
            // means reversed and adds `pos2`. Either way each edge adds the vertex where it starts
            // along the loop.
            if (edge_id >= 0)
            {
                euse = source_edges[edge_id];
                v1 = euse.pos1;
            }
            else
            {
                edge_id = -edge_id;
                euse = source_edges[edge_id];
                v1 = euse.pos2;
            }
            positions[i] = v1;

            if (euse.hidden | euse.soft)
            {
                if (flags == null)
                    flags = new byte[edges.Length];
                flags[i] = 1;
            }
            if (euse.smooth)
            {
                if (flags == null)
                    flags = new byte[edges.Length];
                flags[i] |= 2;
                if (norms == null)
                    norms = new UnityEngine.Vector3[edges.Length];
                // The normals follow the direction of travel. A forward edge puts `normal1` at its
                // own vertex and `normal2` at the next one, wrapping to 0 at the end; a reversed
                // edge swaps them.
                int i1 = i, i2 = i;
                if (edges[i] >= 0)
                    i2 = (i2 + 1 == norms.Length) ? 0 : i2 + 1;
                else
                    i1 = (i1 + 1 == norms.Length) ? 0 : i1 + 1;
                norms[i1] = euse.normal1;
                norms[i2] = euse.normal2;
            }
            if (euse.curve)
            {
                if (flags == null)
                    flags = new byte[edges.Length];
                flags[i] |= 4;
            }

            euse.used_in_face = true;
            // `SourceEdge` is a struct, so the `used_in_face` mark has to be written back into the
            // dictionary.
            source_edges[edge_id] = euse;
        }

        return new FaceDefinition.Loop(positions, flags, norms);
    }


    void Th_UpdateBVHTree()
    {
        /* Background thread filling the bvh_tree from the geometries that are added
         * or removed in the large sketch.
         */
        var pending_adds = new List<UpdateBVHTree>();
        // Drives the random-ish order of additions and removals below.
        var rand = new System.Random();
        num_groups_processed = 0;
        var rwlock = geometry._bvhtree_rwlock;

        while (!shutdown)
        {
            var update = queue_bvhtree.BlockDequeue();

            // The write lock is taken per queue item; `_Th_AddBVHTree` also releases and takes it
            // again between batches.
            rwlock.EnterWriteLock();
            try
            {
                switch (update.operation)
                {
                    case -1:            /* done */
                        splash_screen.Th_BVHTreeComplete();
                        break;
                    case -3:            /* thread stop */
                        // Returning inside the `try` still runs the `finally`, so the lock is
                        // released when the thread stops.
                        return;
                    case -2:            /* removed objects */
                        {
                            var lgeoms = update.rendered_geoms;
                            int end = lgeoms.Length;
                            // Removal walks the array in a scattered order: the removed slot is
                            // filled from the end and the next index is `2·index + 1`, reduced
                            // below `end`. Example: end 4, start 1 removes slot 1, then end 3 and
                            // index 3 wraps to 0.
                            int index = rand.Next(end);
                            while (end > 0)      // remove them in a random-ish order
                            {
                                while (index >= end)
                                    index -= end;
                                var lgeom = lgeoms[index];
                                if (lgeom != null)
                                    bvh_tree.RemoveObject(lgeom);
                                lgeoms[index] = lgeoms[--end];
                                index = index * 2 + 1;   // random-ish
                            }
                        }
                        break;
                    default:            /* >= 0, add from this index up to the end of rendered_geoms */
                        // The loop in `_Th_AddBVHTree` empties the list before it returns, so it
                        // is always empty here before the add.
                        pending_adds.Add(update);
                        _Th_AddBVHTree(pending_adds, rand);
                        break;
                }
            }
            finally
            {
                rwlock.ExitWriteLock();
            }
        }
    }

    void _Th_AddBVHTree(List<UpdateBVHTree> pending_adds, System.Random rand)
    {
        /* add pending objects, picking them in random order from all the additions
         * available in the queue; release the lock between each addition.
         */
        var adder = new BVH.BVH.ObjectsAdder(bvh_tree);
        var rwlock = geometry._bvhtree_rwlock;

        while (true)
        {
            // Collects every add entry waiting at the head. A remove or done entry stops the
            // collecting, so it is handled only after the adds queued before it.
            while (queue_bvhtree.TryPeek(out var peek) && peek.operation >= 0)
                pending_adds.Add(queue_bvhtree.BlockDequeue());

            /* pick a random entry */
            int index = rand.Next(pending_adds.Count);
            var update = pending_adds[index];
            pending_adds[index] = pending_adds[pending_adds.Count - 1];
            pending_adds.RemoveAt(pending_adds.Count - 1);

            Debug.Assert(update.operation >= 0);
            var rendered_geoms = update.rendered_geoms;
            // Adds the entries from `operation` to the end. With 10 geometries and an operation of
            // 7, the objects at 7, 8 and 9 are added.
            int size = rendered_geoms.Length - update.operation;
            adder.AddObjects(size,
                             i => rendered_geoms[update.operation + i]);
            // Progress is reported as batches processed against the groups built this cycle.
            splash_screen.Th_SetBVHTreeEstimate(++num_groups_processed, num_groups);

            // Leaves with the lock held; the caller's `finally` releases it.
            if (pending_adds.Count == 0 || shutdown)
                break;

            // Releasing and taking the lock again between batches lets waiting readers of the BVH
            // tree get in.
            rwlock.ExitWriteLock();
            rwlock.EnterWriteLock();
        }
    }

    /// <summary>
    /// Written on the request thread and read by the BVH thread, hence `volatile`.
    /// </summary>
    volatile int num_groups;
    int num_groups_processed;

    /// <summary>
    /// Reports totals gathered since this object was built; none of the counters is reset.
    /// </summary>
    public void EmitModelStats()
    {
        StatEvent.PingCounter("geometry faces", stat_fgeoms);
        StatEvent.PingCounter("geometry edges", stat_egeoms);
        StatEvent.PingCounter("geometry groups", stat_ggeoms);
        StatEvent.PingCounter("model groups", stat_gdefs);
        StatEvent.PingCounter("model faces", stat_fdefs);
        StatEvent.PingCounter("model edges", stat_edefs);
        StatEvent.PingCounter("model group bytes", stat_gdefbytes);
    }

    long stat_fgeoms, stat_egeoms, stat_ggeoms, stat_gdefs, stat_fdefs, stat_edefs, stat_gdefbytes;
    static BTProfiler.Section bt_updatebvhtree = new BTProfiler.Section("GeomBkgndThread.UpdateBVHTree");

    /// <summary>
    /// One parsed edge: its two end points, flags taken from the entity, optional normals at both
    /// ends, and whether a face loop used it.
    /// </summary>
    struct SourceEdge
    {
        internal Vector3d pos1, pos2;
        internal bool
            hidden,
            used_in_face, soft, smooth, curve;
        internal Vector3 normal1, normal2;
    }

    /// <summary>
    /// One vertex of a full mesh. `edge` is 1 unless the vertex marks a hidden edge.
    /// </summary>
    struct MeshVertex
    {
        public Vector3d position;
        public byte edge;
        public UnityEngine.Vector2 texcoords;
    }

    /// <summary>
    /// One BVH work item; see `queue_bvhtree` for the meaning of `operation`.
    /// </summary>
    struct UpdateBVHTree
    {
        internal int operation;
        internal AbstractGeometry[] rendered_geoms;
    }
}

}   // namespace

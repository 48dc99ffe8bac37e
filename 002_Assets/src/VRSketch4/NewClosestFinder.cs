/*
 * Maps a controller position to the nearest selectable thing and returns it as a Selection.Select.
 * FindClosest schedules Th_Search on the Request kept for that controller and flag set. Meanwhile
 * it answers with the AnswerBuilder that the last finished search stored. That builder captures
 * what was found and is applied to the current position, so a slightly old search still tracks the
 * hand. Th_Search runs vertices, then edges and faces, then optional group frames over one BVH
 * access, threading a score, best_answer, that each later step must beat. The bits of ignore
 * choose which steps run and which snapping applies.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VRSketch4.AffineSpace;


/*
 * NewClosestFinder operates with whatever Geometry is provided.
 *
 * A request is made with a given selection mode, which is a bunch of flags.
 * The result of the enumeration is computing the closest vertex, edge, or face
 * of all non-hidden vertices, edges and faces.  Closest vertices are searched first.
 *
 * Searches run on a background thread; their answers are cached per controller
 * and per selection mode, and reused as long as they are recent enough.
 */
namespace VRSketch4 {
    public static class NewClosestFinder {

        /// <summary>
        /// Seconds: an answer whose search finished longer ago than this, measured by
        /// realtimeSinceStartup, is ignored and the fallback path is used instead.
        /// </summary>
        const double MAX_AGE_ANSWER = 0.667;
        /// <summary>
        /// Margin on squared distances: a candidate must be closer than the current bound by more
        /// than this to replace it, so duplicates at equal distance keep the first one found.
        /// </summary>
        const double EPSILON2 = 2.0000000000000003E-10;

        /// <summary>
        /// Through ctrl.GetAdditionalData this yields, for each controller, a dictionary mapping
        /// the ignore flags to their Request.
        /// </summary>
        static Dictionary<int, Request>[] all_requests;

        /// <summary>
        /// Dropping the array drops every cached Request and its answer together.
        /// </summary>
        public static void ClearCache() {
            all_requests = null;
        }

        public static Selection.Select FindClosest(Selection selection, BaroqueUI.Controller ctrl, Vector3d position,
            int ignore, Dictionary<FaceEdgeDefinition, bool[]> iv = null) {
            // With bit 32 set and the model's frameAroundGroups on, bit 512 is added, which makes
            // Th_Search run the group-frame step; the adjusted flags are also the cache key.
            if ((ignore & 32) != 0) {
                if (SceneLoader.Get<Model>().frameAroundGroups)
                    ignore |= 512;
            }

            Request req;
            Geometry geometry = selection.geometry;
            AnswerBuilder answer_builder = null;

            var all_r = ctrl.GetAdditionalData(ref all_requests);
            // A Request is reused only when both the flags and the very same iv dictionary
            // instance match; a different iv reference replaces it and discards its old answer.
            if (!all_r.TryGetValue(ignore, out req) || req.iv != iv) {
                req = new Request {
                    ignore = ignore,
                    iv = iv,
                };
                all_r[ignore] = req;
            }
            // A search is scheduled on every call, but the answer read below is whatever the
            // latest finished search stored, which may predate this call's position.
            req.Schedule(() => Th_Search(req, geometry, selection, position));

            // Example: at time 10.0 only answers stored at 9.333 or later are used.
            double min_time = BaroqueUI.Timed.realtimeSinceStartup - MAX_AGE_ANSWER;
            // Th_Search writes answer and real_time together under the same lock, so this read
            // sees a matching pair.
            lock (req) {
                if (req.real_time >= min_time)
                    answer_builder = req.answer;
            }

            Selection.Select result;
            if (answer_builder != null) {
                // The builder gets the current position, so edge fractions, face points and
                // intersection points follow the hand even though the geometry was chosen earlier.
                result = answer_builder(selection, position);
            }
            else {
                // Fallback when no recent answer exists: a close section plane (bit 128), then
                // reference points (bit 16 with bits 1 and 256 clear), otherwise an empty
                // selection at the position.
                if ((ignore & 128) != 0) {
                    T_SectionPlane.SelectSectionPlane sec_plane = T_SectionPlane.FindSectionPlaneIfClose(position);
                    if (sec_plane != null)
                        return sec_plane;
                }

                if ((ignore & 257) == 0) {
                    if ((ignore & 16) != 0) {
                        Selection.Select select = FindClosestVertexReferentialBuilder(selection, position);
                        if (select != null)
                            return select;
                    }
                }
                result = VoidBuilder(selection, position);
            }
            return result;
        }

        /*
         * Internal
         */
        delegate Selection.Select AnswerBuilder(Selection selection, Vector3d position);

        /// <summary>
        /// One per controller and flag set; answer and real_time are shared between the worker and
        /// FindClosest and are only touched under lock(req).
        /// </summary>
        class Request : BkgndThread.Dispatcher {
            internal AnswerBuilder answer;
            internal int ignore;
            internal Dictionary<FaceEdgeDefinition, bool[]> iv;
            /// <summary>
            /// Negative infinity makes a Request that has never finished a search fail the age
            /// test.
            /// </summary>
            internal double real_time = double.NegativeInfinity;
        }


        /// <summary>
        /// best_answer is a score: the kind's distance threshold minus the actual distance, so
        /// higher is better and 0 means nothing found. Each step overwrites answer_builder only
        /// when it beats the score so far.
        /// </summary>
        static void Th_Search(Request req, Geometry geometry, Selection selection, Vector3d position) {
            AnswerBuilder answer_builder = null;
            float best_answer = 0;
            Geometry.BVHAccess bvh_access;

            // If no BVH access is obtained, a null answer is still stored with a fresh time, so
            // FindClosest uses its fallback.
            if (geometry.TryBVHAccess(out bvh_access)) {
                using (bvh_access) {
                    /* Step 1: look for vertices close to the current position */
                    if ((req.ignore & 257) == 0) {
                        FindVertex(selection, bvh_access, req, position,
                            ref answer_builder, ref best_answer);
                    }

                    /* Step 2: edges and faces */
                    InterBuilder inter;
                    // Bit 2 alone leaves faces only and bit 4 alone leaves edges only. Both bits
                    // give an empty InterBuilder, whose null geom and score of 0
                    // CollectIntersectionResult rejects.
                    switch (req.ignore & 6) {
                    case 0:
                        inter = PickCommonInter(
                            FindEdge(selection, bvh_access, req, position),
                            FindFace(selection, bvh_access, req, position));
                        break;
                    case 2:
                        inter = FindFace(selection, bvh_access, req, position);
                        break;
                    case 4:
                        inter = FindEdge(selection, bvh_access, req, position);
                        break;
                    default:    /* both flags */
                        inter = new InterBuilder();
                        break;
                    }
                    CollectIntersectionResult(selection, bvh_access, req.ignore, position,
                        ref inter, ref answer_builder, ref best_answer);

                    /* Step 3 (optional): static group frames */
                    if ((req.ignore & 512) != 0) {
                        FindStaticGroupFrame(selection, bvh_access, position,
                            ref answer_builder, ref best_answer);
                    }
                }
            }

            // Time is taken after the search, so the age counts from when the answer became
            // available.
            double real_time = BaroqueUI.Timed.realtimeSinceStartup;
            lock (req) {
                req.real_time = real_time;
                req.answer = answer_builder;
            }
        }

        /// <summary>
        /// Bits 32 and 64 pick the group rule. With neither set, the geometry's group must itself
        /// be active. With 32 alone, is_active_rec suffices, and bit 2048 additionally drops faces
        /// of the active group itself. With 64 set, no group test applies.
        /// </summary>
        static bool AcceptFedef(Request req, AbstractGeometry fedef, out bool[] ignore_vertices) {
            ignore_vertices = null;
            int mask = req.ignore & 96;
            switch (mask) {
            case 0:
                if (!fedef.group_geom.is_active_self)
                    return false;
                break;
            case 32:
                if (!fedef.group_geom.is_active_rec)
                    return false;
                if ((req.ignore & 2048) != 0 &&
                    fedef is FaceGeometry && fedef.group_geom.is_active_self)
                    return false;
                break;
            }

            // For hidden geometry the out array comes from iv and is passed on to the distance
            // queries as the vertices to skip.
            if (fedef.IsHidden) {
                if (!fedef.group_geom.is_active_self)   /* hidden flags are only for current group */
                    return false;
                if (req.iv == null || !req.iv.TryGetValue(
                    fedef.GetFaceEdgeDefinition(), out ignore_vertices))
                    return false;   /* don't select hidden vertices/edges/faces if they don't have
                                       explicitly one or more vertex flagged as ignored */
            }
            return true;
        }

        /// <summary>
        /// Scales the squared distance by 0.9995, so the active group wins near ties: another
        /// group's vertex at squared distance 1.0e-4 loses to an active one at 1.0004e-4, which
        /// scales to about 0.9999e-4.
        /// </summary>
        static float PreferCurrentGroup(AbstractGeometry fedef, float dist) {
            if (fedef.group_geom.is_active_self)
                dist *= 0.9995f;
            return dist;
        }


        /// <summary>
        /// Order matters: FindClosestVertexReferentialBuilder returns the first of these within
        /// range, not the nearest.
        /// </summary>
        static readonly _RefPos[] referential_positions = {
            new _RefPos { pos = new Vector3d(0, 0, 0), name = "origin" },
            new _RefPos { pos = new Vector3d(1, 0, 0), name = "point at x=1" },
            new _RefPos { pos = new Vector3d(0, 0, 1), name = "point at y=1" },
            new _RefPos { pos = new Vector3d(0, 1, 0), name = "point at z=1" },
        };

        struct _RefPos {
            internal Vector3d pos;
            internal String name;
        }


        /*
         * Step 1: find the closest vertex
         */
        static void FindVertex(Selection selection, Geometry.BVHAccess bvh_access,
            Request req, Vector3d position, ref AnswerBuilder answer,
            ref float best_answer) {
            var closest_vertex = Vector3d.zero;
            AbstractGeometry closest_fedef = null;
            // dmin is the widest distance that can still beat best_answer; as this step runs first
            // with best_answer at 0, it is the full vertex threshold.
            float vertex_dist = (float)selection.DistanceVertexMin();
            float dmin = vertex_dist - best_answer;
            if (dmin <= 0)
                return;
            float dmin2 = dmin * dmin;

            // The captured dmin2 is overwritten by each improving leaf, so after Locate it holds
            // the winning squared distance; infinity rejects a leaf.
            bvh_access.Locate(dmin2, (BVH.BVHNodeBase node, float current_dmin2) => {
                /* returns the distance from the *closest border* of the node's bbox */
                if (node is AbstractGeometry) {
                    AbstractGeometry fedef = (AbstractGeometry)node;
                    bool[] ignore_vertices;
                    if (!AcceptFedef(req, fedef, out ignore_vertices))
                        return float.PositiveInfinity;

                    Vector3d candidate_vertex;
                    float candidate_d2 = (float)fedef.ClosestVertex2(position, out candidate_vertex, ignore_vertices);
                    candidate_d2 = PreferCurrentGroup(fedef, candidate_d2);
                    // The comparison uses current_dmin2 supplied by Locate, not the captured
                    // dmin2, and requires the EPSILON2 margin.
                    if (candidate_d2 + EPSILON2 < current_dmin2) {
                        dmin2 = candidate_d2;
                        closest_vertex = candidate_vertex;
                        closest_fedef = fedef;
                        return candidate_d2;
                    }
                    return float.PositiveInfinity;
                }
                else {
                    return node.bbox.SqrDistance((Vector3)position);
                }
            });

            if (closest_fedef == null)
                return;
            // Back to a score: a threshold of 0.05 and a winner at squared distance 0.0004
            // (distance 0.02) give 0.03; the distance is the one already scaled by
            // PreferCurrentGroup.
            best_answer = vertex_dist - Mathf.Sqrt(dmin2);
            // AnswerVertex applies the group matrix to this vertex to get its world position.
            answer = AnswerVertex(bvh_access, closest_fedef.group_geom, closest_vertex);
        }


        /*
         * Step 2.1: try to find the closest edge
         */
        static InterBuilder FindEdge(Selection selection,
            Geometry.BVHAccess bvh_access, Request req, Vector3d position) {
            float vertex_dist = (float)selection.DistanceEdgeMin();
            // The two best distinct edges are kept so PickCommonInter has a runner-up once the
            // first is taken; both slots start at the squared threshold, meaning empty.
            InterBuilder.Best first = new InterBuilder.Best(), second = new InterBuilder.Best();
            first.answer = second.answer = vertex_dist * vertex_dist;

            bvh_access.Locate(second.answer, (BVH.BVHNodeBase node, float current_dmin2) => {
                if (node is AbstractGeometry) {
                    AbstractGeometry fedef = (AbstractGeometry)node;
                    bool[] ignore_vertices;
                    if (!AcceptFedef(req, fedef, out ignore_vertices))
                        return float.PositiveInfinity;

                    SymEdge candidate_edge;
                    // Bit 1024 is passed to ClosestEdge2 as find_midpoint.
                    bool find_midpoint = (req.ignore & 1024) != 0;
                    float candidate_d2 = (float)fedef.ClosestEdge2(position, out candidate_edge,
                        ignore_vertices, find_midpoint);
                    candidate_d2 = PreferCurrentGroup(fedef, candidate_d2);
                    if (candidate_d2 + EPSILON2 < current_dmin2) {
                        // The same edge can be reached through several geometries; repeats are
                        // skipped so that first and second stay different.
                        if (first.edge.HasValue && candidate_edge.Equals(first.edge.Value))
                            return float.PositiveInfinity;  /* won't priviledge the same edge again */
                        if (second.edge.HasValue && candidate_edge.Equals(second.edge.Value))
                            return float.PositiveInfinity;

                        // A candidate closer than first demotes first to second; otherwise it
                        // overwrites second.
                        if (candidate_d2 + EPSILON2 < first.answer) {
                            second = first;
                            first.answer = candidate_d2;
                            first.geom = fedef;
                            first.edge = candidate_edge;
                        }
                        else {
                            second.answer = candidate_d2;
                            second.geom = fedef;
                            second.edge = candidate_edge;
                        }
                        // Returning second.answer rather than the candidate's own distance keeps
                        // the bound wide enough for a runner-up to be found.
                        return second.answer;
                    }
                    return float.PositiveInfinity;
                }
                else {
                    return node.bbox.SqrDistance((Vector3)position);
                }
            });
            // Back to scores: with a threshold of 0.04, a first edge at squared distance 0.0001
            // scores 0.03, while an unfilled slot keeps the squared threshold, scores 0 and has a
            // null geom.
            first.answer = vertex_dist - Mathf.Sqrt(first.answer);
            second.answer = vertex_dist - Mathf.Sqrt(second.answer);
            return new InterBuilder { first = first, second = second };
        }


        /*
         * Step 2.2: try to find the closest face
         */
        static InterBuilder FindFace(Selection selection,
            Geometry.BVHAccess bvh_access, Request req, Vector3d position) {
            float vertex_dist = (float)selection.DistanceFaceMin();
            Vector3 f_position = (Vector3)position;
            InterBuilder.Best first = new InterBuilder.Best(), second = new InterBuilder.Best();
            first.answer = second.answer = vertex_dist * vertex_dist;

            bvh_access.Locate(second.answer, (BVH.BVHNodeBase node, float current_dmin2) => {
                // Only face leaves are candidates; other leaves return infinity and inner BVH
                // nodes return their bbox distance.
                if (node is FaceGeometry) {
                    FaceGeometry fedef = (FaceGeometry)node;
                    bool[] ignore_vertices;
                    if (!AcceptFedef(req, fedef, out ignore_vertices) || ignore_vertices != null)
                        return float.PositiveInfinity;  // we can't represent faces with ignored vertices
                                                        // (it's ok to not select them)

                    float candidate_d2 = fedef.SqrDistanceToPoint(f_position);
                    candidate_d2 = PreferCurrentGroup(fedef, candidate_d2);
                    if (candidate_d2 + EPSILON2 < current_dmin2) {
                        if (candidate_d2 + EPSILON2 < first.answer) {
                            second = first;
                            first.answer = candidate_d2;
                            first.geom = fedef;
                            // A null edge marks a face candidate for SubspaceOf and
                            // CollectIntersectionResult.
                            first.edge = null;
                        }
                        else {
                            second.answer = candidate_d2;
                            second.geom = fedef;
                            second.edge = null;
                        }
                        return second.answer;
                    }
                    return float.PositiveInfinity;
                }
                else if (node is BVH.BVHNode) {
                    return node.bbox.SqrDistance((Vector3)position);
                }
                else
                    return float.PositiveInfinity;
            });
            first.answer = vertex_dist - Mathf.Sqrt(first.answer);
            second.answer = vertex_dist - Mathf.Sqrt(second.answer);
            return new InterBuilder { first = first, second = second };
        }


        /*
         * Step 3: pick intersections
         */
        struct InterBuilder {
            public Best first, second;

            public struct Best {
                public AbstractGeometry geom;
                public SymEdge? edge;
                public float answer;
            }

            public void Pop() {
                first = second;
                second = new Best();
            }
        }


        internal static bool SubspaceContainsEdge(AffineSubspace subspace, SymEdge edge) {
            return subspace.Contains(edge.v1) && subspace.Contains(edge.v2);
        }


        /// <summary>
        /// Two candidates are dependent when they are the same geometry or when either one's edge
        /// lies inside the other's subspace; an empty slot counts as independent, which ends the
        /// Pop loops in PickCommonInter.
        /// </summary>
        static bool AreIndependent(InterBuilder.Best a, InterBuilder.Best b) {
            if (a.geom == null || b.geom == null)
                return true;
            if (a.geom == b.geom)
                return false;
            if (a.edge.HasValue && SubspaceContainsEdge(b.geom.GetSubspace(), a.edge.Value))
                return false;
            if (b.edge.HasValue && SubspaceContainsEdge(a.geom.GetSubspace(), b.edge.Value))
                return false;
            return true;
        }


        static InterBuilder PickCommonInter(InterBuilder inter_edge, InterBuilder inter_face) {
            InterBuilder result = new InterBuilder();

            /*
             * Simple procedure: we build a result with the best answer between edges and faces.
             * Then, we eliminate from subsequent results the candidates that are not independent
             * from it.  As we pop from each kind, we get faster and faster, while bboxes have
             * been refined.
             */
            double epsilon = 1e-5;
            // Edges win unless the face scores more than 1e-5 higher: an edge at 0.03 beats a face
            // at 0.030005 but loses to one at 0.0301.
            if (inter_edge.first.answer > inter_face.first.answer - epsilon) {
                result.first = inter_edge.first;
                inter_edge.Pop();
            }
            else {
                result.first = inter_face.first;
                inter_face.Pop();
            }

            // Each list drops candidates tied to the chosen one; a loop pops at most twice, since
            // after two pops the slot is empty and counts as independent.
            while (!AreIndependent(inter_edge.first, result.first))
                inter_edge.Pop();
            while (!AreIndependent(inter_face.first, result.first))
                inter_face.Pop();

            if (inter_edge.first.answer > inter_face.first.answer - epsilon)
                result.second = inter_edge.first;
            else
                result.second = inter_face.first;
            return result;
        }


        /// <summary>
        /// A non-degenerate edge becomes its infinite line; a face, or an edge with equal
        /// endpoints, uses the geometry's own subspace.
        /// </summary>
        static AffineSubspace SubspaceOf(InterBuilder.Best best) {
            if (best.edge.HasValue) {
                var e = best.edge.Value;
                if (e.v1 != e.v2) {
                    return new Line(e.v1, (e.v2 - e.v1).normalized);
                }
            }
            return best.geom.GetSubspace();
        }


        static void CollectIntersectionResult(Selection selection, Geometry.BVHAccess bvh_access,
            int ignore, Vector3d position,
            ref InterBuilder inter, ref AnswerBuilder answer, ref float best_answer) {
            /* sanity checks */
            if (inter.first.geom == null) {
                // An empty first slot takes the second, so the checks below work on a single
                // candidate.
                inter.first = inter.second;
            }
            else if (inter.second.geom != null && (ignore & 71) == 64) {
                /* Check whether the subspaces generated by "first" and "second" intersect
                 * in a subspace of lower dimension, in which case that intersection is picked.
                 */
                var first_subspace = SubspaceOf(inter.first);
                var second_subspace = SubspaceOf(inter.second);
                var first_dim = Mathf.Min(first_subspace.Dimension(), second_subspace.Dimension());
                var intersection = first_subspace;
                // Only an intersection of lower dimension than both inputs counts, such as two
                // face planes meeting in a line or an edge line crossing a face plane at a point;
                // otherwise the single-candidate fallback below is used.
                if (AffineSubspace.TryIntersect(ref intersection, second_subspace) &&
                        intersection.Dimension() < first_dim) {
                    var intersection_dist = intersection.AbsoluteDistanceToPoint(position);
                    // A point is scored against the vertex threshold and a line against the edge
                    // threshold, and the score must then beat the current one by 1e-5.
                    var kind_dist = intersection.Dimension() == 0 ? selection.DistanceVertexMin() :
                        selection.DistanceEdgeMin();
                    float candidate_answer = (float) (kind_dist - intersection_dist);
                    if (candidate_answer >= best_answer + 1e-5) {
                        best_answer = candidate_answer;
                        answer = AnswerIntersection(intersection, inter.first.geom, inter.second.geom);
                        return;
                    }
                }
            }

            // With the same 1e-5 margin, a vertex from step 1 with an equal score is kept; an
            // empty first slot scores 0 and stops here.
            if (inter.first.answer < best_answer + 1e-5)   /* not accepted unless clearly better */
                return;

            /*
             * Fallback: use either an edge or a face.
             */
            if (inter.first.edge != null) {
                var geom = inter.first.geom.group_geom;
                // Snapping to edge midpoints and face centres needs bits 1 and 8 clear; face
                // centres also require a rectangle or regular polygon.
                bool find_midpoint = (ignore & 9) == 0;
                answer = AnswerEdge(bvh_access, geom, inter.first.edge.Value, find_midpoint);
            }
            else if (inter.first.geom is FaceGeometry) {
                var fgeom = (FaceGeometry)inter.first.geom;
                bool find_center = (ignore & 9) == 0 &&
                                   fgeom.fdef.IsRectangleOrRegularPolygon();
                answer = AnswerFace(fgeom.group_geom, fgeom, find_center);
            }
            else
                return;

            best_answer = inter.first.answer;
        }


        /*
         * Step 4: find static group frames (if selected)
         */
        static void FindStaticGroupFrame(Selection selection,
            Geometry.BVHAccess bvh_access, Vector3d position,
            ref AnswerBuilder answer, ref float best_answer) {
            Vector3 f_position = (Vector3)position;
            Vector3 closest_point = Vector3.zero;
            // Only direct children of the current group are examined, by a plain loop rather than
            // the BVH, and children without external_cdef_bounds are skipped.
            var group = bvh_access.read_access.CurrentGroup();
            GroupGeometry closest_group = null;
            float edge_dist = (float)selection.DistanceEdgeMin();
            // Scored against the edge threshold: if the earlier steps already reach it, nothing
            // here can win and the step returns.
            float dmin = edge_dist - best_answer;
            if (dmin <= 0)
                return;
            float dmin2 = dmin * dmin;

            foreach (var ggeom in group.children) {
                var gdef = ggeom.gdef;
                if (!gdef.cdef.external_cdef_bounds.HasValue)
                    continue;
                var bounds = gdef.cdef.external_cdef_bounds.Value;

                var not_aligned_bounds = new NotAlignedBounds(bounds, ggeom.GetRotatedGDefMatrix(), 0.01f);
                Vector3 candidate_point;
                float candidate_d2 = not_aligned_bounds.Distance2ToFrame(f_position, out candidate_point);
                if (candidate_d2 + EPSILON2 < dmin2) {
                    dmin2 = candidate_d2;
                    closest_group = ggeom;
                    closest_point = candidate_point;
                }
            }

            if (closest_group == null)
                return;
            // closest_point is stored in the answer and becomes the pickpoint, so it stays fixed
            // at its search-time value.
            best_answer = edge_dist - Mathf.Sqrt(dmin2);
            answer = AnswerGroupFrame(closest_group, closest_point);
        }


        /*
         * AnswerBuilder generators for vertices, edges and faces.
         */
        static AnswerBuilder AnswerVertex(Geometry.BVHAccess bvh_access, GroupGeometry ggeom, Vector3d original_vertex) {
            // Collected once per search: every geometry of the same group whose definition
            // contains the vertex, found by descending only into BVH nodes whose bbox holds the
            // vertex in world space.
            var fegeoms = new List<AbstractGeometry>();
            var global_vertex = ggeom.matrix.MultiplyPoint(original_vertex);
            bvh_access.LocateSelect((BVH.BVHNodeBase node_base) => {
                if (node_base is AbstractGeometry) {
                    var fedef = (AbstractGeometry)node_base;
                    if (fedef.group_geom == ggeom) {
                        var edge = fedef.GetFaceEdgeDefinition();
                        if (edge.ContainsVertex(original_vertex))
                            fegeoms.Add(fedef);
                    }
                    return false;
                }
                else {
                    return node_base.bbox.Contains((Vector3)global_vertex);
                }
            });
            bool is_active_self = ggeom.is_active_self;
            // The vertex does not follow the current position. The section plane must still
            // confirm it, and for a group other than the active one the selection is converted
            // through TryTurnToSelection. When that yields null, an empty selection is returned.
            return (selection, current_position) => {
                if (T_SectionPlane.ConfirmPickVertex(global_vertex)) {
                    var result = new Selection.SelectVertex {
                        position = original_vertex,
                        fegeoms = fegeoms,
                    };
                    if (is_active_self)
                        return result;
                    var sel_group = selection.TryTurnToSelection(ggeom, result);
                    if (sel_group != null)
                        return sel_group;
                }
                return VoidBuilder(selection, current_position);
            };
        }

        /// <summary>
        /// Synchronous counterpart for use outside the search: waits for BVH access and fills
        /// sel.fegeoms with the current group's geometries along the edge.
        /// </summary>
        public static void CompleteEdgeFEGeoms(Geometry geometry, Selection.SelectAlongEdge sel) {
            var face_list = new List<AbstractGeometry>();
            using (var bvh_access = geometry.WaitBVHAccess()) {
                Th_GetEdgeGGeoms(bvh_access, sel.AsEdge(), bvh_access.read_access.CurrentGroup(), face_list);
            }
            sel.fegeoms = face_list;
        }

        static void Th_GetEdgeGGeoms(Geometry.BVHAccess bvh_access, SymEdge edge,
            GroupGeometry in_ggeom, List<AbstractGeometry> result) {
            bool is_active_self = in_ggeom.is_active_self;
            // For a non-identity group the edge is moved into the group's local space and compared
            // approximately, since the transform can shift coordinates slightly; the active group
            // itself compares the edge exactly.
            var local_edge = in_ggeom.is_identity
                ? edge
                : new SymEdge(in_ggeom.inverse.MultiplyPoint(edge.v1), in_ggeom.inverse.MultiplyPoint(edge.v2));
            bvh_access.LocateSelect((BVH.BVHNodeBase node_base) => {
                if (node_base is AbstractGeometry) {
                    var fedef = (AbstractGeometry)node_base;
                    if (fedef.group_geom == in_ggeom) {
                        var geom_edge = fedef.GetFaceEdgeDefinition();
                        if (is_active_self
                            ? geom_edge.ContainsEdge(edge)
                            : geom_edge.ContainsApproxEdge(local_edge))
                            result.Add(fedef);
                    }
                    return false;
                }
                else {
                    // BVH descent uses the untransformed edge endpoints, so only nodes whose bbox
                    // holds both endpoints are visited.
                    return node_base.bbox.Contains((Vector3)edge.v1) && node_base.bbox.Contains((Vector3)edge.v2);
                }
            });
        }

        static AnswerBuilder AnswerEdge(Geometry.BVHAccess bvh_access, GroupGeometry ggeom, SymEdge edge,
            bool find_midpoint) {
            var face_list = new List<AbstractGeometry>();
            Th_GetEdgeGGeoms(bvh_access, edge, ggeom, face_list);
            var p1 = edge.v1;
            var p2 = edge.v2;
            bool is_active_self = ggeom.is_active_self;
            return (selection, current_position) => {
                var exact = false;
                if (find_midpoint) {
                    // Near the midpoint, within the vertex threshold, the fraction snaps to
                    // exactly 0.5 and is marked exact.
                    double d = Vector3d.Distance((p1 + p2) * 0.5, current_position);
                    exact = d < selection.DistanceVertexMin();
                }
                double fraction;
                if (exact)
                    fraction = 0.5;
                else {
                    var delta = p2 - p1;
                    // Otherwise the position is projected onto the segment and clamped: p1
                    // (0,0,0), p2 (2,0,0) and position (1.5,1,0) give 0.75, while (-1,0,0) gives
                    // 0.
                    fraction = Vector3d.Dot(current_position - p1, delta) / delta.sqrMagnitude;
                    if (fraction < 0)
                        fraction = 0;
                    if (fraction > 1)
                        fraction = 1;
                }
                // The section plane check may change fraction and exact; only after it passes are
                // the endpoints returned to group-local space.
                if (T_SectionPlane.ConfirmPickEdge(selection, p1, p2, ref fraction, ref exact)) {
                    var q1 = p1;
                    var q2 = p2;
                    if (!ggeom.is_identity) {
                        q1 = ggeom.inverse.MultiplyPoint(p1);
                        q2 = ggeom.inverse.MultiplyPoint(p2);
                    }
                    var result = new Selection.SelectAlongEdge {
                        fegeoms = face_list,
                        p1 = q1,
                        p2 = q2,
                        fraction = fraction,
                        exact_fraction = exact,
                    };
                    if (is_active_self)
                        return result;
                    var sel_group = selection.TryTurnToSelection(ggeom, result);
                    if (sel_group != null)
                        return sel_group;
                }
                return VoidBuilder(selection, current_position);
            };
        }

        static AnswerBuilder AnswerFace(GroupGeometry ggeom, FaceGeometry best_face, bool find_center) {
            bool is_active_self = ggeom.is_active_self;
            return (selection, current_position) => {
                var position = current_position;
                // A point outside the face is first moved to the closest border point.
                if (!best_face.PointInsideFace(position)) {
                    Vector3 border_point;
                    best_face.SqrDistanceFromBorderToPoint((Vector3)position, out border_point);
                    position = (Vector3d)border_point;
                }
                if (T_SectionPlane.ConfirmPickFace(selection, best_face, ref position)) {
                    var plane = best_face.fdef.plane;
                    var face_center = Vector3d.zero;
                    bool exact_pos = false;
                    // The centre is computed in world space through the group matrix and is
                    // snapped to only when it lies within the vertex threshold and the section
                    // plane confirms it.
                    if (find_center) {
                        face_center = best_face.fdef.Center();
                        face_center = best_face.group_geom.matrix.MultiplyPoint(face_center);
                        if (Vector3d.Distance(face_center, position) < selection.DistanceVertexMin())
                            exact_pos = T_SectionPlane.ConfirmPickVertex(face_center);
                    }
                    var result = new Selection.SelectOnFace {
                        face = best_face.fdef,
                        fgeom = best_face,
                        plane = plane,
                        position = best_face.GetLocalPlane().
                            ProjectPointInside(exact_pos ? face_center : position),
                        face_center = exact_pos,
                    };
                    if (is_active_self)
                        return result;
                    // For a group other than the active one, the stored position is moved into
                    // that group's local space before the conversion.
                    result.position = ggeom.inverse.MultiplyPoint(result.position);
                    var sel_group = selection.TryTurnToSelection(ggeom, result);
                    if (sel_group != null)
                        return sel_group;
                }
                return VoidBuilder(selection, current_position);
            };
        }

        static AnswerBuilder AnswerIntersection(AffineSubspace intersection, AbstractGeometry geom1,
            AbstractGeometry geom2) {
            var fegeoms = new List<AbstractGeometry> { geom1, geom2 };
            return (selection, current_position) => {
                // ConfirmPickSubspace returns -1, 0 or another value: -1 is accepted only if the
                // point lies on both geometries within EPSILON2, 0 gives an empty selection, and
                // any other value selects.
                var position = intersection.ProjectPointInside(current_position);
                switch (T_SectionPlane.ConfirmPickSubspace(ref position, intersection)) {
                case -1:  /* wavering */
                    if (geom1.SqrDistanceToPoint((Vector3)position) < EPSILON2 &&
                        geom2.SqrDistanceToPoint((Vector3)position) < EPSILON2)
                        break;
                    return VoidBuilder(selection, current_position);
                case 0:  /* done, but not on the section plane's half-space */
                    return VoidBuilder(selection, current_position);
                }
                return new Selection.SelectSubspace {
                    position = position,
                    subspace = intersection,
                    select_name = intersection.Dimension() == 1 ? "intersection line" : "intersection",
                    fegeoms = fegeoms,
                };
            };
        }



        static AnswerBuilder AnswerGroupFrame(GroupGeometry ggeom, Vector3 closest_point) {
            return (selection, current_position) => {
                // Passing null asks TryTurnToSelection for the group itself; the pickpoint is the
                // frame point found by the search, not the current position.
                var result = selection.TryTurnToSelection(ggeom, null);
                if (result != null) {
                    Debug.Assert(result.GetSubspace().Dimension() == 3);
                    result.pickpoint = (Vector3d)closest_point;
                    return result;
                }
                return VoidBuilder(selection, current_position);
            };
        }



        static Selection.Select VoidBuilder(Selection selection, Vector3d position) {
            return new Selection.SelectVoid {
                position = position,
            };
        }

        /// <summary>
        /// Returns the first reference point, in array order, that is closer than the vertex
        /// threshold by more than 1e-5 after mapping through the model's referential; null lets
        /// FindClosest fall back to an empty selection.
        /// </summary>
        static Selection.Select FindClosestVertexReferentialBuilder(Selection selection, Vector3d current_position) {
            double vertex_dist = selection.DistanceVertexMin();
            var model = SceneLoader.Get<Model>();
            foreach (var _pos in referential_positions) {
                var ref_pos = model.ReferentialToPosition(_pos.pos);
                double d = Vector3d.Distance(ref_pos, current_position);
                if (d < vertex_dist - 1e-5)
                    return new Selection.SelectSubspace {
                        position = ref_pos,
                        subspace = new SinglePoint(ref_pos),
                        select_name = _pos.name,
                    };
            }
            return null;
        }
    }
}

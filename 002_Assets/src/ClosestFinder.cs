/*
 * Finds the geometry nearest to a point by running a bounding-volume-hierarchy search whose
 * callback returns a squared distance for each node, or infinity to reject it. ResetDistances has
 * to run before any search, because SearchClosestGeometry reads the two static radii it loads from
 * the Selection. Nodes that are not AbstractGeometry report their bounding box's squared distance.
 * Geometry leaves are filtered by hidden state, group activity, the ignore bits and the optional
 * face filter. Faces compete through their border distance or, when the point projects inside
 * them, a plane distance padded by delta.
 */
using UnityEngine;

namespace VRSketch4 {
    public static class ClosestFinder {

        /* distance_vertex_min is the search radius.  Faces are reported with their
         * plane distance increased by (distance_vertex_min - distance_face_min), so
         * that edges and vertices close by are preferred over them.
         */
        static double distance_vertex_min;
        static double distance_face_min;

        public static void ResetDistances(Selection selection) {
            distance_vertex_min = selection.DistanceVertexMin();
            distance_face_min = selection.DistanceFaceMin();
        }


        public static AbstractGeometry SearchClosestGeometry(Geometry.BVHAccess bvh_access,
                                                             Vector3 f_position,
                                                             int ignore = 64,
                                                             FaceFilterDelegate face_filter = null) {
            // Locate takes a squared radius, so the radius is squared once here; for example 0.02
            // becomes 0.0004.
            float distance_vertex_min_2 = (float)distance_vertex_min;
            distance_vertex_min_2 *= distance_vertex_min_2;

            // For example, with a vertex radius of 0.02 and a face radius of 0.01, delta is 0.01,
            // so a face 0.005 away scores (0.015)^2 = 0.000225.
            float delta = (float)(distance_vertex_min - distance_face_min);

            // Only bits 32 and 64 of 'ignore' are kept; the switch below tests the result.
            int accept_group = ignore & 96;
            // Edges are skipped only when bit 2 is set together with bit 1 or bit 256; the default
            // 64 sets none of these.
            bool ignore_edge = ((ignore & 257) != 0)
                            && ((ignore & 2) != 0);
            bool ignore_face = (ignore & 4) != 0;

            return (AbstractGeometry)bvh_access.Locate(distance_vertex_min_2,
                        (BVH.BVH.DistanceToNode)((node_base, current_distance_max_2) => {
                            if (node_base is AbstractGeometry) {
                                AbstractGeometry geom = (AbstractGeometry)node_base;
                                if (geom.IsHidden)
                                    return float.PositiveInfinity;
                                // A value of 0 accepts only geometry whose group is_active_self,
                                // and 32 requires is_active_rec; 64 or 96, as with the default,
                                // apply no group check.
                                switch (accept_group) {
                                case 0:
                                    if (!geom.group_geom.is_active_self)
                                        return float.PositiveInfinity;
                                    break;
                                case 32:
                                    if (!geom.group_geom.is_active_rec)
                                        return float.PositiveInfinity;
                                    break;
                                }

                                float distance;

                                if (geom is FaceGeometry) {
                                    FaceGeometry fgeom = (FaceGeometry)geom;

                                    AffineSpace.Plane plane = fgeom.GetLocalPlane();
                                    Vector3 normal = (Vector3)plane.normal;
                                    float plane_dist = Vector3.Dot(normal, f_position) + (float)plane.distance;

                                    // Drops the face before the border and inside tests when its
                                    // plane alone is already no nearer than the best squared
                                    // distance so far.
                                    if (plane_dist * plane_dist >= current_distance_max_2)
                                        return float.PositiveInfinity;

                                    if (face_filter != null && !face_filter(fgeom))
                                        return float.PositiveInfinity;

                                    // With edges ignored, a face can score only through the inside
                                    // projection below; if faces are ignored as well, it scores
                                    // infinity.
                                    float e_dist = ignore_edge ? float.PositiveInfinity
                                                               : fgeom.SqrDistanceFromBorderToPoint(f_position);
                                    distance = e_dist;
                                    if (!ignore_face) {
                                        if (fgeom.PointInsideFace(f_position - plane_dist * normal)) {
                                            /* f_position projects inside the face: use the plane
                                             * distance, increased by 'delta' */
                                            float i_dist = Mathf.Abs(plane_dist) + delta;
                                            i_dist *= i_dist;
                                            // For example, a border distance of 0.0004 becomes
                                            // 0.0003996, so it wins a tie against a padded plane
                                            // distance of 0.0004.
                                            e_dist *= 0.999f;
                                            distance = Mathf.Min(i_dist, e_dist);
                                            /* here, if the face is not closer than the edge, then
                                             * the result will prefer the edge */
                                        }
                                    }
                                }
                                else {
                                    distance = ignore_edge ? float.PositiveInfinity
                                                           : geom.SqrDistanceToPoint(f_position);
                                }
                                if (geom.group_geom.is_active_self)
                                    distance *= 0.9995f;    // slight preference for the active group
                                return distance;
                            }
                            else {
                                // A node that is not a geometry is scored by the squared distance
                                // from the point to its bounding box.
                                return node_base.bbox.SqrDistance(f_position);
                            }
                        }));
        }

        /// <summary>
        /// A filter that returns false removes the face before any of its distances are computed.
        /// </summary>
        public delegate bool FaceFilterDelegate(FaceGeometry fgeom);
    }
}

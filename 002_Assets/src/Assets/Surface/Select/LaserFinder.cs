using BaroqueUI;
using UnityEngine;
using BVH;

namespace VRSketch4 {
public static class LaserFinder
{
    public const float MISS_RAY_DISTANCE = 15;

    /* We have two public functions for raytracing:
     *
     * * RayTrace(): this only hits faces of the active groups, and returns the full
     *   'ray', the 'arcHitTime' along that ray, and the resulting selection.
     *
     * * RayTraceAnywhere(): this hits faces in any group and returns the details
     *   of the hit.
     *
     * Both respect the section plane.
     */

    /* Access to the current Controller's RayTracer additional data created from
     * scratch to remember the ray tracing, and keep track of any background
     * thread that might be running. */
    class RayTracer : BkgndThread.Dispatcher
    {
        internal FaceGeometry face_geom;
        internal bool is_active_self;

        internal ResultDetails? most_recent_details;
    }
    static RayTracer[] ray_tracers;
    public static void ClearCache()
    {
        ray_tracers = null;
    }

    // Detailed info about the ray tracing result
    public struct ResultDetails
    {
        public Ray ray;
        public FaceGeometry face_geom;
        public bool active_self;
        public float arcHitTime;

        public Vector3d GetHitPoint()
        {
            var pt = ray.origin + ray.direction * arcHitTime;
            return face_geom.GetLocalPlane().ProjectPointInside((Vector3d)pt);
        }
    }

    public static Vector3 RayDirection(Controller ctrl)
    {
	    return (ctrl.forward * 2.0f + ctrl.transform.forward).normalized;
    }

    public static Ray CtrlRay(Controller ctrl)
    {
        var model = SceneLoader.Get<Model>();

        var origin = model.transform.InverseTransformPoint(ctrl.position);
        var direction = model.transform.InverseTransformDirection(RayDirection(ctrl));
        if (!CheckFinite.IsFinite(origin))
        {
            origin = Vector3.zero;
            direction = Vector3.down;
        }
        return new Ray(origin, direction);
    }

    public static Vector3? CtrlRayToPlane(Ray ray1, Plane plane)
    {
        float distance;
        if (plane.Raycast(ray1, out distance))
            return ray1.origin + distance * ray1.direction;

        return null;
    }

    public static FaceGeometry Th_RayTrace(Geometry.BVHAccess bvh_access,
                                         Ray ray1, float limited_distance_range,
                                         bool in_any_group)
    {
        if (limited_distance_range == float.PositiveInfinity)
            limited_distance_range = float.MaxValue;    // because BVHNode doesn't accept +infinity
        else if (limited_distance_range <= 0)
            return null;

        return (FaceGeometry)bvh_access.Locate(limited_distance_range, (BVH.BVHNodeBase node_base, float current_distance_max) =>
        {
            if (node_base is FaceGeometry)
            {
                var fgeom = (FaceGeometry)node_base;
                if (!fgeom.IsHidden && (in_any_group || fgeom.group_geom.is_active_rec))
                {
                    float d;
                    if (!fgeom.IntersectCast(ray1, out d))
                        return float.PositiveInfinity;

                    if (fgeom.group_geom.is_active_self)
                        d *= (1 - 0.00050f);
                    return d;
                }
            }
            else if (node_base is BVHNode)
            {
                Bounds bbox = (Bounds)node_base.bbox;
                float distance;
                if (bbox.IntersectRay(ray1, out distance))
                    return distance;
            }
            return float.PositiveInfinity;
        });
    }

    static void IntersectRayWithSectionPlane(Ray full_ray, out Ray limited_ray,
                                             out float distance_min, out float distance_range)
    {
        /* This function finds the segment of a ray that crosses the current section plane.
           Two floats are returned:  the start and length of the limited ray starting after the section
           plane. */

        limited_ray = full_ray;
        distance_min = 0;
        distance_range = float.PositiveInfinity;

        AffineSpace.Plane splane;     // the section plane
        if (!T_SectionPlane.TryGetSectionPlane(out splane))
            return;

        var plane = new Plane((Vector3)splane.normal, (float)splane.distance);
        float distance;

        if (plane.Raycast(full_ray, out distance) && distance >= 0 && distance < float.PositiveInfinity)
        {
            /* distance < +inf: the section plane cuts the ray somewhere
                               ("if distance >= 0", or "if the plane raycast returns true") */
            if (plane.GetSide(full_ray.origin))
            {
                /* if the origin is behind the section plane, we compute the distance_range necessary
                   from the origin to the cut */
                distance_range = distance + 1e-5f;    // a small epsilon just to make sure we reach the cut
            }
            else
            {
                /* else, we compute the distance_min necessary to go from the origin to the cut, and modify
                   the limited_ray so that its origin is at this point. */
                distance_min = distance - 1e-5f;    // a small epsilon just to make sure we reach the cut
                limited_ray.origin += limited_ray.direction * distance_min;
            }
        }
        else
        {
            /* Cases when no section plane interference will occur */
            if (!plane.GetSide(full_ray.origin))
            {
                /* the ray is either parallel to the section plane, or going in the
                   wrong direction (the other side of the plane) and thus never crossing it. */
                distance_range = -1;      // nothing to check, just exit the function earlier
            }
        }
    }

    static bool InternalRayTrace(Controller ctrl, bool in_any_group,
                                out ResultDetails details)
    {
        var full_ray1 = CtrlRay(ctrl);
        details.ray = full_ray1;

        Ray limited_ray1;
        float arc_hit_time_start;
        float limited_distance_range;
        IntersectRayWithSectionPlane(full_ray1,      // => set of limited rays
                                     out limited_ray1,
                                     out arc_hit_time_start,
                                     out limited_distance_range);

        /* Cast the ray, as limited by the section plane; a zero or negative
           'limited_distance_range' means that it is blocked by the section plane */

        var ray_tracer = ctrl.GetAdditionalData(ref ray_tracers);
        var geometry = SceneLoader.Get<Model>().geometry;

        ray_tracer.Schedule(() =>
        {
            FaceGeometry face_geom2 = null;
            bool active_self2 = false;
            Geometry.BVHAccess bvh_access2;
            if (geometry.TryBVHAccess(out bvh_access2))
            {
                using (bvh_access2)
                {
                    face_geom2 = Th_RayTrace(bvh_access2, limited_ray1, limited_distance_range,  // => limited face_geom
                                             in_any_group);
                    if (face_geom2 != null)
                        active_self2 = face_geom2.group_geom.is_active_self;
                }
            }

            lock (ray_tracer)
            {
                ray_tracer.face_geom = face_geom2;
                ray_tracer.is_active_self = active_self2;
            }
        });

        lock (ray_tracer)
        {
            details.face_geom = ray_tracer.face_geom;
            details.active_self = ray_tracer.is_active_self;
        }

        if (details.face_geom != null)
        {
            // Even if hit is behind limited ray, intersect with the (original) full ray and check that
            // full ray hit is beyond limited ray start.
            // Here those two times are converted to arc hit time (comparable).
            // But the times are not directly comparable, because the limited ray frame is different from the full ray frame

            float hit_distance;
            if (details.face_geom.IntersectCast(limited_ray1, out hit_distance)  // arc time of hit on limited ray
                                               && hit_distance <= limited_distance_range)  // limited ray should be known to have not been blocked
            {
                details.arcHitTime = arc_hit_time_start + hit_distance;  // arc time since origin of full ray on full ray (last conversion)
                ray_tracer.most_recent_details = details;
                return true;
            }
            else if (ray_tracer.most_recent_details is ResultDetails)
            {
                details = ray_tracer.most_recent_details.Value;
                return true;
            }
        }

        // No valid ray tracing results available
        details.arcHitTime = float.PositiveInfinity;
        ray_tracer.most_recent_details = null;
        return false;
    }

    /* Returns whether the ray hits anything.  A hit in the active group gives a selection on
       that face; a hit in another group tries to select that group instead. */
    public static bool RayTrace(Controller ctrl, out Ray ray, out float arcHitTime,
                                out Selection.Select closest)
    {
        ToolBase.called_laserfinder_raytrace = true;

        ResultDetails details;

        var result = InternalRayTrace(ctrl, in_any_group: false, details: out details);
        ray = details.ray;
        arcHitTime = details.arcHitTime;
        if (result == true)
        {
            var selection = SceneLoader.Get<Selection>();
            var closest_subgroup = selection.TurnToSelection(details.face_geom);

            if (details.active_self)
            {
                // click in the current group
                closest = closest_subgroup;
                return true;
            }
            else
            {
                /* click in a different group; we select that group completely.
                   Do so even if from here we cannot compute the group because it's a level
                   of subgroups too high (we can't compute that here because we're at a
                   level too low). */
                closest = selection.TryTurnToSelection(details.face_geom.group_geom,
                                                       closest_subgroup);
                return closest != null;
            }
        }
        else
        {
            closest = null;
            return false;
        }
    }


    /* Ignores the groups. */
    public static bool RayTraceAnywhere(Controller ctrl, out ResultDetails details)
    {
        var result = InternalRayTrace(ctrl, in_any_group: true, details: out details);
        return result && details.face_geom != null && details.arcHitTime < float.PositiveInfinity;
    }
}

}

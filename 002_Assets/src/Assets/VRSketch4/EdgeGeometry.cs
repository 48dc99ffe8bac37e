/*
 * Wraps one segment, edef, as an AbstractGeometry and answers distance, closest-vertex and
 * closest-edge queries for it. Each query first calls AsEdge, which moves both endpoints by
 * group_geom's matrix unless that matrix is the identity, so all measurements happen in
 * transformed space. The stored edef itself is never modified.
 */
using UnityEngine;

namespace VRSketch4 {
public class EdgeGeometry : AbstractGeometry
{
    public EdgeDefinition edef;

    public override FaceEdgeDefinition GetFaceEdgeDefinition()
    {
        return edef;
    }

    public SymEdge AsEdge()
    {
        Vector3d a = edef.v1;
        Vector3d b = edef.v2;
        if (!group_geom.is_identity)
        {
            a = group_geom.matrix.MultiplyPoint(a);
            b = group_geom.matrix.MultiplyPoint(b);
        }
        return new SymEdge(a, b);
    }

    public override AffineSpace.AffineSubspace GetSubspace()
    {
        SymEdge edge = AsEdge();
        // When both endpoints coincide there is no direction to normalize, so the subspace falls
        // back to the whole space.
        if (edge.v1 != edge.v2)
            return new AffineSpace.Line(edge.v1, (edge.v2 - edge.v1).normalized);
        return AffineSpace.WholeSpace.singleton;
    }

    public override float SqrDistanceToPoint(Vector3 point)
    {
        SymEdge edge = AsEdge();
        Vector3 pt1 = edge.v1, pt2 = edge.v2;
        Vector3 edge_v = pt2 - pt1;
        Vector3 pt_v = point - pt1;
        // The sign and size of the projection decide the case. Edge (0,0,0)-(2,0,0) and point
        // (1,1,0) give proj 2, which is between 0 and 4, so the perpendicular part (0,1,0) is used
        // and the result is 1. A zero-length edge gives proj 0 and returns the distance to pt1.
        float proj = Vector3.Dot(pt_v, edge_v);
        if (proj <= 0)
            return pt_v.sqrMagnitude;
        if (proj >= edge_v.sqrMagnitude)
            return (point - pt2).sqrMagnitude;

        return Vector3.ProjectOnPlane(pt_v, edge_v).sqrMagnitude;
    }

    public override double ClosestVertex2(Vector3d point,
                                          out Vector3d original_vertex,
                                          bool[] ignore_vertices = null)
    {
        SymEdge edge = AsEdge();
        double dist1 = (point - edge.v1).sqrMagnitude;
        double dist2 = (point - edge.v2).sqrMagnitude;
        // ignore_vertices[0] refers to v1 and ignore_vertices[1] to v2. If both are ignored,
        // infinity <= infinity holds and v1 is returned with an infinite distance.
        if (ignore_vertices != null)
        {
            if (ignore_vertices[0]) dist1 = double.PositiveInfinity;
            if (ignore_vertices[1]) dist2 = double.PositiveInfinity;
        }
        // Distances use the transformed endpoints, but the vertex reported back is the
        // untransformed one from edef. Ties go to v1.
        if (dist1 <= dist2)
        {
            original_vertex = edef.v1;
            return dist1;
        }
        else
        {
            original_vertex = edef.v2;
            return dist2;
        }
    }

    public override double ClosestEdge2(Vector3d point,
                                        out SymEdge edge,
                                        bool[] ignore_vertices = null,
                                        bool ignore_hidden_edges = false)
    {
        edge = AsEdge();
        // Ignoring either endpoint rules out the whole edge.
        if (ignore_vertices != null && (ignore_vertices[0] || ignore_vertices[1]))
            return double.PositiveInfinity;
        return point.DistanceToSegment2(edge.v1, edge.v2);
    }

    public override double AbsoluteDistanceToFaceIfInside(Vector3d point)
    {
        // A segment encloses no area, so no point is ever inside it.
        return double.PositiveInfinity;
    }
};

}

using System;
using System.Collections.Generic;
using System.Linq;
using BaroqueUI;
using VRSketch4.AffineSpace;

namespace VRSketch4 {

/* This describes one of the two ends of a Tool's dragging.
 * 
 * An InputPoint stores:
 * 
 *     - its position;
 * 
 *     - the subspace in which it is allowed to slide (a single point, a line or a plane);
 * 
 *     - the geometries (faces and edges) found under it, and possibly a forced line or
 *       plane direction given by the Tool.
 * 
 * From these it lists the "good" directions to align with:
 * 
 *   - line directions: three of the model axes, the edges of a face that the position lies
 *     on, the normal of such a face, the direction of an edge under it, and the forced line
 *     direction (or the lines perpendicular to the forced plane direction).
 * 
 *   - plane directions: the forced plane direction if any, then three of the model axes.
 * 
 * AddAlignment() tries the line directions first and keeps the one that brings the
 * subspace closest to the requested point; only if none fits, it tries the plane
 * directions.  After that, it may also align along the object that the other controller
 * is hovering over ("remote" alignment).
 */

public class InputPoint
{
    const double EPSILON = 0.00001;

    Selection selection;
    Vector3d position;
    AffineSubspace position_subspace;       // can be larger than a single point
    List<AbstractGeometry> fegeoms;         // for generating forced lines
    Vector3d forced_direction;
    Extent extent;

    public const double ALIGN_FRACTION = 0.04;      // a ratio
    public Selection.Select single_selection { get; private set; }

    public InputPoint(Selection sel)
    {
        this.selection = sel;
    }

    /* A position with dimension 0 */
    public void SetPosition(Vector3d position)
    {
        this.SetPosition(position, null, null);
    }

    /* A select assuming that its subspace has the same dimension as the requested 'position_subspace',
       and its point is in 'position_subspace' as well (and can differ from its point).  This
       typically means that 'position_subspace' is the same as or a projection of 'select.GetSubspace()'. */
    public void SetPosition(Selection.Select single_selection, AffineSubspace position_subspace)
    {
        var fegeoms = single_selection.GetAbstractGeometries(other_groups_ok: true);
        this.SetPosition(single_selection.GetPoint(), position_subspace, fegeoms, single_selection);
    }

    // special internal case for SetPosition(Vector3 pos)
    void SetPosition(Vector3d position, AffineSubspace position_subspace,
                     List<AbstractGeometry> fegeoms, Selection.Select single_selection = null)
    {
        if (position_subspace == null)
            position_subspace = new SinglePoint(position);

        this.position = position;
        this.position_subspace = position_subspace;
        this.fegeoms = fegeoms;
        this.single_selection = single_selection;
    }

    public void SetPositionWithForcedPlaneDirection(Vector3d position, Vector3d forced_plane_direction)
    {
        SetPosition(position);
        this.forced_direction = forced_plane_direction;
        extent = Extent.Plane;
    }

    public void SetPositionWithForcedLineDirection(Vector3d position, Vector3d forced_line_direction)
    {
        SetPosition(position);
        this.forced_direction = forced_line_direction;
        extent = Extent.Line;
    }

    public Vector3d GetPosition()
    {
        return position;
    }

    public bool HasForcedPlaneDirection()
    {
        return extent == Extent.Plane;
    }

    public bool HasForcedLineDirection()
    {
        return extent == Extent.Line;
    }

    public bool HasForcedLineDirection(out Vector3d line_direction)
    {
        line_direction = forced_direction;
        return extent == Extent.Line;
    }

    struct Direction
    {
        internal Vector3d dir;
        internal FaceGeometry orthogonal_to;
    }

    IEnumerable<Direction> GetLineDirections()
    {
        var model = SceneLoader.Get<Model>();
        Direction d;

        d = new Direction();
        d.dir = model.axes[0];
        yield return d;
        d = new Direction();
        d.dir = model.axes[2];
        yield return d;
        d = new Direction();
        d.dir = model.axes[1];
        yield return d;

        if (fegeoms != null)
            foreach (AbstractGeometry fegeom in fegeoms)
            {
                var fedef = fegeom.GetFaceEdgeDefinition();
                if (fedef.entity_id == 0)
                    continue;

                if (fegeom is FaceGeometry) {
                    var fgeom = (FaceGeometry)fegeom;
                    foreach (var edge in fgeom.EnumEdges())
                        if (position.IsBetweenPoints(edge.v1, edge.v2, EPSILON))
                        {
                            d = new Direction();
                            d.dir = edge.v2 - edge.v1;
                            yield return d;
                        }

                    Plane plane = fgeom.GetLocalPlane();
                    d = new Direction();
                    d.dir = plane.normal;
                    d.orthogonal_to = fgeom;
                    yield return d;
                }
                else if (fegeom is EdgeGeometry) {
                    var edge = ((EdgeGeometry)fegeom).AsEdge();
                    d = new Direction();
                    d.dir = edge.v2 - edge.v1;
                    yield return d;
                }
            }

        switch (extent)
        {
            case Extent.Line:
                d = new Direction();
                d.dir = forced_direction;
                yield return d;
                break;

            case Extent.Plane:
                for (var i = 3; i < 6; i++)
                {
                    var cross = Vector3d.Cross(model.axes[i], forced_direction);
                    d = new Direction();
                    d.dir = cross;
                    yield return d;
                }
                break;
        }
    }

    IEnumerable<Direction> GetPlaneDirections()
    {
        if (extent == Extent.Plane)
            yield return new Direction { dir = forced_direction };

        var model = SceneLoader.Get<Model>();
        yield return new Direction { dir = model.axes[3] };
        yield return new Direction { dir = model.axes[5] };
        yield return new Direction { dir = model.axes[4] };
    }

    public enum EInputPointGuide
    {
        None,
        Regular,
        Remote,
        Both,
    }

    public EInputPointGuide AddAlignment(Vector3d v, ref AffineSubspace aasubspace,
                                         ToolBase.IgnoreSnaps ignore_snaps,
                                         Vector3d? v_origin = null)
    {
        var diagonal_length = position_subspace.AbsoluteDistanceToPoint(v);
        EInputPointGuide result = EInputPointGuide.None;

        /************************** Maybe align a direction *************************/

        var min_dist = selection.DistanceEdgeMin();
        var min_dist_two = selection.DistanceVertexMin();

        AffineSubspace chosen_sline = null;
        FaceGeometry orthogonal_to = null;

        foreach (var d in GetLineDirections())
        {
            var dir = d.dir;
            var length = dir.magnitude;
            if (length < EPSILON)
                continue;

            var dist = Vector3d.ProjectOnPlane(v - position, dir).magnitude;
            if (dist >= min_dist && dist >= ALIGN_FRACTION * diagonal_length)
                continue;

            dir /= length;
            var line = new Line(position, dir);
            AffineSubspace sline = aasubspace;

            if (!line.Contains(position_subspace))
                continue;

            if (!AffineSubspace.TryIntersect(ref sline, line))
                continue;

            var dist2 = sline.AbsoluteDistanceToPoint(v);
            if (dist2 > min_dist_two)
                continue;

            if (ToolBase.IgnoreSnaps.Snap(ignore_snaps, sline))
                continue;

            /* We found a new line, "sline", which extends the subspace "aasubspace", or same
               dimension but different position, and so that it reaches v.  We now accept it
               unless it fails the test below for multiple connected subspaces. */

            chosen_sline = sline;
            min_dist_two = sline.AbsoluteDistanceToPoint(v) * 0.96f;
            orthogonal_to = d.orthogonal_to;
        }

        if (chosen_sline != null)
        {
            if (position_subspace.Dimension() == 0 &&
                diagonal_length < selection.DistanceVertexMin() &&
                chosen_sline.Contains(position) &&
                !ToolBase.IgnoreSnaps.Snap(ignore_snaps, position))
            {
                chosen_sline = position_subspace;
                orthogonal_to = null;
            }

            aasubspace = chosen_sline;
            result = EInputPointGuide.Regular;

            if (orthogonal_to != null)
            {
                var fdef = FaceDefinition.TemporaryTransformedFace(orthogonal_to.fdef,
                                                                   orthogonal_to.group_geom.matrix);
                Selection.SelectOnFace.FlashOrthogonalFace(fdef, Selection.REMOTE_ALIGN_COLOR);
            }
        }

        if (result == EInputPointGuide.None)
        {
            /************************** Maybe align a plane *************************/

            min_dist = selection.DistanceFaceMin();
            min_dist_two = selection.DistanceVertexMin();

            AffineSubspace chosen_plane = null;

            foreach (var d in GetPlaneDirections())
            {
                Vector3d normal = d.dir;
                var length = normal.magnitude;
                if (length < EPSILON)
                    continue;

                normal /= length;
                var dist = Vector3d.Project(v - position, normal).magnitude;
                if (dist >= min_dist && dist >= ALIGN_FRACTION * diagonal_length)
                    continue;

                var plane = Plane.FromPointAndNormal(position, normal);
                AffineSubspace splane = aasubspace;

                if (!plane.Contains(position_subspace))
                    continue;

                if (!AffineSubspace.TryIntersect(ref splane, plane))
                    continue;

                var dist2 = splane.AbsoluteDistanceToPoint(v);
                if (dist2 > min_dist_two)
                    continue;

                if (ToolBase.IgnoreSnaps.Snap(ignore_snaps, splane))
                    continue;

                /* We found a new plane, "splane", which extends the subspace "aasubspace", or
                   same dimension but different position, and so that it reaches v. */

                chosen_plane = splane;
                min_dist_two = splane.AbsoluteDistanceToPoint(v) * 0.96f;
            }

            if (chosen_plane != null)
            {
                aasubspace = chosen_plane;
                result = EInputPointGuide.Regular;
            }
        }

        /************************** Maybe align along a whole previous object *************************/

        result |= TryRemoteAlign(v, v_origin, ref aasubspace);

        return result;
    }


    EInputPointGuide TryRemoteAlign(Vector3d v, Vector3d? v_origin, ref AffineSubspace aasubspace)
    {
        if (v_origin.HasValue)
        {
            /* we are resizing an object and another controller is currently hovering over it;
               look for a line or planar alignment with the start point of the original click */
            Matrix4x4d? remaining_matrix = null;

            var select = single_selection;

            var sel_group = select as Selection.SelectGroup;
            if (sel_group != null)
            {
                select = sel_group.item_select;
                if (!sel_group.ggeom.is_identity)
                    remaining_matrix = sel_group.ggeom.matrix;
            }

            var sel_face = select as Selection.SelectOnFace;
            if (sel_face != null)
            {
                // align on target face but from the start point of original face
                AffineSubspace target_plane = sel_face.plane;
                if (remaining_matrix.HasValue)
                    target_plane = target_plane.Transform(remaining_matrix.Value);

                Plane plane = target_plane as Plane;
                if (plane != null)
                    return TryRemoteAlign(plane.normal, v, v_origin.Value, ref aasubspace);
            }
            else
            {
                var sel_edge = select as Selection.SelectAlongEdge;
                if (sel_edge != null)
                {
                    /* align on target edge but from the start point of original edge;
                       note that 'normalized' might loose slight precision, but it doesn't
                       matter, it should still be a direction within a few (float) rounding
                       errors of the true normalized direction */
                    var dir = sel_edge.p2 - sel_edge.p1;
                    if (remaining_matrix.HasValue)
                        dir = remaining_matrix.Value.MultiplyVector(dir);

                    return TryRemoteAlign(dir.normalized, v, v_origin.Value, ref aasubspace);
                }
            }
        }

        return EInputPointGuide.None;
    }

    EInputPointGuide TryRemoteAlign(Vector3d dir, Vector3d v, Vector3d v_origin, ref AffineSubspace aasubspace)
    {
        /* try to add a direction, which is 'dir', vertical alignment from 'v_origin'
           with original direction 'dir' (normalized) */

        Vector3d d = v - v_origin;
        var len = d.magnitude;
        if (len < EPSILON)
            return EInputPointGuide.None;
        var dclose = Vector3d.Project(d, dir);
        var lclose = dclose.magnitude;

        AffineSubspace sub = null;
        int start_from;
        if (lclose > 0.7071f * len)    // if the angle to 'dir' is less than 1/8 of a circle
        {
            /* we are mostly vertical */
            var dfar = (d - dclose).magnitude;
            if (dfar < selection.DistanceEdgeMin() || dfar < 0.02 * len)
                sub = new Line(v_origin, dir);

            start_from = 0;
        }
        else
        {
            var dplane = lclose;
            if (dplane < selection.DistanceFaceMin() || dplane < 0.02 * len)
                sub = Plane.FromPointAndNormal(v_origin, dir);

            start_from = 3;
        }
        if (sub == null)
            return EInputPointGuide.None;

        Model model = SceneLoader.Get<Model>();
        for (int i = start_from; i < start_from + 3; i++)
            if (Vector3d.Cross(dir, model.axes[i]).sqrMagnitude < EPSILON * EPSILON)
                return EInputPointGuide.None;       // we're lined up

        AffineSubspace sline = aasubspace;
        if (!AffineSubspace.TryIntersect(ref sline, sub))
            return EInputPointGuide.None;
        if (sline.AbsoluteDistanceToPoint(v) <= selection.DistanceVertexMin())
        {
            aasubspace = sline;
            return EInputPointGuide.Remote;
        }
        else
            return EInputPointGuide.None;
    }

    public void OverlayRemoteSingleSelection(Vector3d v_origin, Vector3d final_position)
    {
        var color = Selection.REMOTE_ALIGN_COLOR;

        single_selection.FlashPossiblyInsideSubgroup(color);

        color.a = 0.5f;
        ToolBase.OverlayEdge(v_origin, final_position, Selection.GetMaterial(color), 0.006f, false, false);
    }

    public bool ContainsInputPoint(InputPoint other)
    {
        if (position_subspace.Contains(other.position_subspace))
        {
            if (position_subspace.Dimension() == other.position_subspace.Dimension())
                return true;

            /* a line candidate for imprecise snapping would be entirely contained in a plane
               candidate for precise alignment, but then the line will/should essentially
               disappear because the line code checks for lines not parallel to any plane.
               This is however not the case for points: if our line hits the single point
               through eg Selection.SelectionSameLine(), we want it to be handled as the
               line it is, not as a point. */
            var s_line = position_subspace as Line;
            if (s_line != null)
            {
                Model model = SceneLoader.Get<Model>();
                for (int i = 0; i < 3; i++)
                    if (Vector3d.Cross(model.axes[i], s_line.axis).sqrMagnitude < EPSILON * EPSILON)
                        return true;
            }
        }
        return false;
    }

    /* Update the fields of self with the fields of 'other' that are set; the position
       and position_subspace are left unchanged. */
    public void MergeWithNewer(InputPoint other)
    {
        if (other.single_selection != null)
            single_selection = other.single_selection;
        if (other.fegeoms != null)
            fegeoms = other.fegeoms;
        if (other.extent != Extent.Point)
        {
            forced_direction = other.forced_direction;
            extent = other.extent;
        }
    }

    public void MergeWithOlder(InputPoint other)
    {
        if (single_selection == null)
            single_selection = other.single_selection;
        if (fegeoms == null)
            fegeoms = other.fegeoms;
        if (extent == Extent.Point)
        {
            forced_direction = other.forced_direction;
            extent = other.extent;
        }
    }


    enum Extent { Point, Line, Plane }

    public bool RemoveAlignment(ref Selection.Select closest, ToolBase.IgnoreSnaps ignore_snaps)
    {
        return ToolBase.IgnoreSnaps.Snap(ignore_snaps, closest.GetSubspace())
            && position_subspace.Contains(closest.GetSubspace())
            && Vector3d.Distance2(closest.GetPoint(), position) < selection.DistanceVertexMin() * selection.DistanceVertexMin();
    }
}

}

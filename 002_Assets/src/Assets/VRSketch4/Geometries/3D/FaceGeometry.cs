/*
 * Answers distance, nearest-vertex, nearest-edge and ray-hit queries against a flat face whose
 * outer loop and hole loops are stored in the face definition's own coordinates. When the group
 * transform is not the identity, loop vertices are mapped forward through its matrix, and points
 * tested for insideness are mapped back through its inverse. The plane tests drop a point onto the
 * cached plane and pass that foot to PointInsideFace. The loop walkers visit the outer loop first,
 * then each hole in order, keeping a running best squared distance.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using VRSketch4.AffineSpace;

namespace VRSketch4 {
	public class FaceGeometry : AbstractGeometry
	{
		public FaceDefinition fdef;

		public override FaceEdgeDefinition GetFaceEdgeDefinition() {
			return fdef;
		}

		public override AffineSpace.AffineSubspace GetSubspace() {
			return GetLocalPlane();
		}

		// ------------------------------------------------------------

		private AffineSpace.Plane _plane_cache;

		/// <summary>
		/// Computed on the first call and then reused; nothing here clears the cache, so a later
		/// change to group_geom or fdef.plane is not picked up.
		/// </summary>
		public AffineSpace.Plane GetLocalPlane() {
			if (_plane_cache == null) {
				if (group_geom.is_identity)
					_plane_cache = fdef.plane;
				else
					_plane_cache = fdef.plane.Transform(group_geom.matrix).GrowRandomlyToPlane();
			}
			return _plane_cache;
		}

		public bool PointInsideFace(Vector3d point) {
			// fdef tests points in its own coordinates, so a global point is first mapped back
			// through the inverse transform.
			if (!group_geom.is_identity)
				point = group_geom.inverse.MultiplyPoint(point);
			return fdef.PointInsideFace(point);
		}

		public bool PointInsideFace(Vector3 point) {
			if (!group_geom.is_identity)
				point = (Vector3)group_geom.inverse.MultiplyPoint((Vector3d)point);
			return fdef.PointInsideFace(point);
		}

		private Vector3 _FGlobalPt(Vector3d v) {
			if (!group_geom.is_identity)
				v = group_geom.matrix.MultiplyPoint(v);
			return (Vector3)v;
		}

		public override float SqrDistanceToPoint(Vector3 point) {
			var plane = GetLocalPlane();
			var n = (Vector3)plane.normal;
			// Signed offset along the normal, so point - dist_plane*n is the foot on the plane. If
			// that foot lies in the face, the plane distance is the answer; otherwise the border
			// distance is.
			float dist_plane = Vector3.Dot(n, point) + (float)plane.distance;
			if (PointInsideFace(point - dist_plane*n)) {
				// return the square of the distance from the plane
				return dist_plane * dist_plane;
			}
			else {
				return SqrDistanceFromBorderToPoint(point);
			}
		}

		public float SqrDistanceToPointFromInsideFace(Vector3 point) {
			var plane = GetLocalPlane();
			var n = (Vector3)plane.normal;
			float dist_plane = Vector3.Dot(n, point) + (float)plane.distance;
			if (PointInsideFace(point - dist_plane*n)) {
				// return the square of the distance from the plane
				return dist_plane * dist_plane;
			}
			else {
				Vector3 border;
				SqrDistanceFromBorderToPoint(point, out border);
				// XXX this is an approximation: we take [point, border] then try to move it a bit
				//   towards point.  Like this we try to return "slightly more than the distance"
				//   from the border, but constrained to the plane.
				Vector3 delta = border - point;
				// Scaling by 1.01 and then dropping the normal component leaves only the in-plane
				// part. For a point 1 above the plane with the border 3 away sideways, delta (3,
				// -1) becomes (3.03, -1.01) and then (3.03, 0), giving 9.18 rather than 10.
				delta *= 1.01f;
				delta = Vector3.ProjectOnPlane(delta, n);
				return delta.sqrMagnitude;
			}
		}

		public float SqrDistanceFromBorderToPoint(Vector3 point) {
			Vector3 dummy;
			return SqrDistanceFromBorderToPoint(point, out dummy);
		}

		public float SqrDistanceFromBorderToPoint(
				Vector3 point, out Vector3 point_on_border)
		{
			// Starts at infinity with point_on_border = point. Each loop's first edge runs from
			// its last vertex back to the first.
			float best_found = float.PositiveInfinity;
			point_on_border = point;
			FaceDefinition.Loop loop = fdef.loop;
			int hole_i = 0;
			while (true) {
				Vector3 prev_v = _FGlobalPt(loop[loop.Length - 1]);
				for (int i = 0; i < loop.Length; i++) {
					Vector3 v = _FGlobalPt(loop[i]);
					Vector3 delta_v = point - v;
					float dist_v = delta_v.sqrMagnitude;
					if (dist_v < best_found) {
						best_found = dist_v;
						point_on_border = v;
					}
					// we want the projection of 'point' on the 2D line [prev_v, v]
					Vector3 seg_v = prev_v - v;
					double d_coord = Vector3.Dot(delta_v, seg_v);
					// A d_coord strictly between 0 and |seg|^2 means the perpendicular foot lands
					// inside the segment. Feet beyond either end are already covered by the vertex
					// checks.
					if (d_coord > 0 && d_coord < seg_v.sqrMagnitude) {
						// Removing the component along the segment leaves the perpendicular offset
						// from v, so point - projected is the foot on the edge.
						Vector3 projected = Vector3.ProjectOnPlane(delta_v, seg_v);
						float dist_seg = projected.sqrMagnitude;
						if (dist_seg < best_found) {
							best_found = dist_seg;
							point_on_border = point - projected;
						}
					}
					prev_v = v;
				}
				if (fdef.holes == null || fdef.holes.Length == hole_i)
					break;
				loop = fdef.holes[hole_i++];
			}
			return best_found;
		}

		private Vector3d _GlobalPt(Vector3d v) {
			if (!group_geom.is_identity)
				v = group_geom.matrix.MultiplyPoint(v);
			return v;
		}

		public override double ClosestVertex2(
				Vector3d point, out Vector3d original_vertex,
				bool[] ignore_vertices = null)
		{
			// ignore_vertices is indexed over all loops laid end to end: with a 4-vertex outer
			// loop and a 3-vertex hole, the hole's second vertex is index 5. The distance uses the
			// transformed vertex, but original_vertex keeps the untransformed one.
			original_vertex = Vector3d.zero;
			double best_found = double.PositiveInfinity;
			FaceDefinition.Loop loop = fdef.loop;
			int hole_i = 0;
			int index_j = 0;
			while (true) {
				// search for the closest vertex of the given loop
				for (int i = 0; i < loop.Length; i++) {
					Vector3d v = _GlobalPt(loop[i]);
					double dist_v = (point - v).sqrMagnitude;
					if (dist_v < best_found) {
						if (ignore_vertices != null && ignore_vertices[index_j + i])
							continue;
						original_vertex = loop[i];
						best_found = dist_v;
					}
				}
				if (fdef.holes == null || fdef.holes.Length == hole_i)
					break;
				index_j += loop.Length;
				loop = fdef.holes[hole_i++];
			}
			return best_found;
		}

		public override double ClosestEdge2(
				Vector3d point, out SymEdge edge,
				bool[] ignore_vertices = null, bool ignore_hidden_edges = false)
		{
			// A loop's edge ending at vertex i starts at prev_i, wrapping from the last vertex. It
			// is skipped if either end is ignored or, on request, if the loop reports prev_i
			// hidden. The returned SymEdge holds transformed endpoints.
			edge = new SymEdge();
			double best_found = double.PositiveInfinity;
			FaceDefinition.Loop loop = fdef.loop;
			int hole_i = 0;
			int index_j = 0;
			Vector3d prev_v;
			while (true) {
				// search for the closest edge of the given loop
				prev_v = _GlobalPt(loop[loop.Length - 1]);
				int prev_i = loop.Length - 1;
				for (int i = 0; i < loop.Length; i++) {
					Vector3d v = _GlobalPt(loop[i]);
					double dist_segment = point.DistanceToSegment2(prev_v, v);
					if (dist_segment < best_found) {
						// the segment is [v_i, v]: check if we want to ignore it
						bool ignored = (ignore_vertices != null && (ignore_vertices[index_j + prev_i]
							|| ignore_vertices[index_j + i]))
							|| (ignore_hidden_edges && loop.EdgeHidden(prev_i));
						if (!ignored) {
							edge = new SymEdge(prev_v, v);
							best_found = dist_segment;
						}
					}
					prev_v = v;
					prev_i = i;
				}
				if (fdef.holes == null || fdef.holes.Length == hole_i)
					break;
				index_j += loop.Length;
				loop = fdef.holes[hole_i++];
			}
			return best_found;
		}

		public override double AbsoluteDistanceToFaceIfInside(Vector3d point) {
			var plane = GetLocalPlane();
			double dist_plane = Vector3d.Dot(plane.normal, point) + plane.distance;
			if (PointInsideFace(point - dist_plane*plane.normal))
				return Math.Abs(dist_plane);
			return double.PositiveInfinity;
		}

		public double IntersectPlaneCast(Vector3d origin, Vector3d direction) {
			var plane = GetLocalPlane();
			double a = Vector3d.Dot(direction, plane.normal);
			// Near-parallel rays give infinity. For origin (0,5,0), direction (0,-1,0), normal
			// (0,1,0) and distance 0, we get t = 5, a = -1 and d = 5. Hits at or behind the origin
			// also give infinity.
			if (Math.Abs(a) < 1e-5)
				return double.PositiveInfinity;   // almost horizontal
			double t = Vector3d.Dot(origin, plane.normal) + plane.distance;
			// solve the equation <(o + d*t, normal) + distance = 0>, ie.
			// <(origin, normal) + (direction, normal)*t + distance = 0>
			double d = -t / a;
			// return 'd' if it is positive, +infinity otherwise
			return d > 0 ? d : double.PositiveInfinity;
		}

		public bool IntersectCast(Ray ray, out float distance) {
			distance = (float)IntersectPlaneCast((Vector3d)ray.origin, (Vector3d)ray.direction);
			// Infinity survives the float cast, so a missed plane fails here. A plane hit must
			// still fall inside the outline.
			if (distance < float.PositiveInfinity) {
				Vector3 p = ray.origin + distance * ray.direction;
				return PointInsideFace(p);
			}
			return false;
		}

		public IEnumerable<Vector3d> EnumVerticesBoundary() {
			// Only the outer loop is enumerated, without holes; the transform is applied lazily as
			// the sequence is read.
			var vertices = fdef.loop.EnumVertices();
			if (!group_geom.is_identity)
				vertices = vertices.Select(v => group_geom.matrix.MultiplyPoint(v));
			return vertices;
		}
	}
}

/*
 * Represents an oriented box as a center plus three half-axis vectors, built from a Unity Bounds
 * under a matrix or from another such box. Its queries are an enclosing aligned box, the distance
 * to the box's edges, containment tests against the face normals (built from cross products of the
 * axes), and separating-axis overlap tests against aligned or oriented boxes. The overlap tests
 * use ProjectedRange to project both boxes onto candidate axes and report no overlap as soon as
 * one axis separates them.
 */
using System;
using UnityEngine;

namespace VRSketch4 {
	public struct NotAlignedBounds
	{
		public Vector3 center;
		/// <summary>
		/// Half-axes, not unit directions, and they need not be perpendicular: the box is every
		/// center + a*dx + b*dy + c*dz with a, b and c in [-1, 1].
		/// </summary>
		public Vector3 dx;
		public Vector3 dy;
		public Vector3 dz;

		public NotAlignedBounds(Vector3 center, Vector3 dx, Vector3 dy, Vector3 dz)
		{
			this.center = center;
			this.dx = dx;
			this.dy = dy;
			this.dz = dz;
		}

		public NotAlignedBounds(Bounds bounds, Matrix4x4 matrix)
		{
			center = matrix.MultiplyPoint(bounds.center);
			var e = bounds.extents;
			dx = matrix.MultiplyVector(new Vector3(e.x, 0, 0));
			dy = matrix.MultiplyVector(new Vector3(0, e.y, 0));
			dz = matrix.MultiplyVector(new Vector3(0, 0, e.z));
		}

		public NotAlignedBounds(Bounds bounds, Matrix4x4d matrix, double expand=0.0)
		{
			center = (Vector3)matrix.MultiplyPoint((Vector3d)bounds.center);
			var e = bounds.extents;
			// Axes are the matrix's Sideways, Upwards and Forward vectors scaled by the extents.
			// expand is added along a perpendicular unit basis signed like the axes, so a
			// rectangular box moves each face out by expand.
			dx = matrix.Sideways() * e.x;
			dy = matrix.Upwards() * e.y;
			dz = matrix.Forward() * e.z;
			if (expand > 0.0)
			{
				Vector3 dirx, diry, dirz;
				ComputeOrthonormalBasis(out dirx, out diry, out dirz);
				dx += (float)expand * dirx;
				dy += (float)expand * diry;
				dz += (float)expand * dirz;
			}
		}

		public NotAlignedBounds(NotAlignedBounds nabounds, Vector3 translation)
			: this(nabounds.center + translation, nabounds.dx, nabounds.dy, nabounds.dz)
		{  }

		public NotAlignedBounds(NotAlignedBounds nabounds, Matrix4x4 transform_matrix)
		//affine transform only
		{
			center = transform_matrix.MultiplyPoint(nabounds.center);
			dx = transform_matrix.MultiplyVector(nabounds.dx);
			dy = transform_matrix.MultiplyVector(nabounds.dy);
			dz = transform_matrix.MultiplyVector(nabounds.dz);
		}

		public void ComputeOrthonormalBasis(out Vector3 dirx, out Vector3 diry, out Vector3 dirz)
		{
			// dirx is perpendicular to dz and dy, diry to dirx and dz, and dirz to diry and dirx.
			// The three are therefore mutually perpendicular, and each is signed to agree with its
			// own half-axis.
			dirx = _Orthonorm(dz, dy, dx);
			diry = _Orthonorm(dirx, dz, dy);
			dirz = _Orthonorm(diry, dirx, dz);
		}

		private Vector3 _Orthogonal(Vector3 vx, Vector3 vy, Vector3 vz)
		{
			// When vx and vy are nearly parallel, it tries in turn: vz minus its part along the
			// longer of the two, a hand-built perpendicular in the xy or xz plane, then vz, then
			// Vector3.forward.
			Vector3 result = Vector3.Cross(vx, vy);
			if (result.sqrMagnitude < 1e-5 * 1e-5) {
				Vector3 vx1 = vx.sqrMagnitude >= vy.sqrMagnitude ? vx : vy;
				if (vx1.sqrMagnitude > 1e-5 * 1e-5)
					result = Vector3.ProjectOnPlane(vz, vx1);
				if (result.sqrMagnitude < 1e-5 * 1e-5) {
					if (Mathf.Abs(vx1.y) > 1e-5)
						result = new Vector3(vx1.y, -vx1.x, 0);
					else {
						result = new Vector3(vx1.z, 0, -vx1.x);
						if (result.sqrMagnitude < 1e-5 * 1e-5) {
							result = vz;
							if (result.sqrMagnitude < 1e-5 * 1e-5)
								result = Vector3.forward;
						}
					}
				}
			}
			return result;
		}

		private Vector3 _Orthonorm(Vector3 vx, Vector3 vy, Vector3 vz)
		{
			Vector3 result = _Orthogonal(vx, vy, vz);
			result.Normalize();
			if (Vector3.Dot(result, vz) < 0)
				result = -result;
			return result;
		}

		public Bounds AlignedBounds()
		{
			Vector3 vv;
			// Each world half-size is the sum of the half-axes' absolute components on that axis.
			// For example, dx (1,1,0), dy (-1,1,0) and dz (0,0,2) give half-size (2,2,2), so size
			// (4,4,4).
			vv.x = Mathf.Abs(dx.x) + Mathf.Abs(dy.x) + Mathf.Abs(dz.x);
			vv.y = Mathf.Abs(dx.y) + Mathf.Abs(dy.y) + Mathf.Abs(dz.y);
			vv.z = Mathf.Abs(dx.z) + Mathf.Abs(dy.z) + Mathf.Abs(dz.z);
			return new Bounds(center, 2*vv);
		}

		public Vector3 GetAxis(int num)
		{
			switch (num) {
			case 0:
				return dx;
			case 1:
				return dy;
			case 2:
				return dz;
			default:
				throw new ArgumentException();
			}
		}

		public float Distance2ToFrame(Vector3 point, out Vector3 closest_point)
		{
			// move all relative to the center, so point itself becomes the delta
			point -= center;
			// Measures to the box's twelve edges, not its faces. On each of three passes the axes
			// rotate, the signs pick the edge parallel to s3 on the point's side of s1 and s2
			// (Mathf.Sign gives 1 for 0), and the point is projected onto that edge.
			float best = float.PositiveInfinity;
			Vector3 best_point = Vector3.zero;
			Vector3 s1 = dx, s2 = dy, s3 = dz;
			for (int i = 0; i < 3; i++) {
				// find the point closest to 'point' on the surface defined by: s1 * X +- s2 * Y +- s3 = Z
				float f1 = Mathf.Sign(Vector3.Dot(point, s1));
				float f2 = Mathf.Sign(Vector3.Dot(point, s2));
				Vector3 c = s1 * f1 + s2 * f2;
				Vector3 pp1 = point.ProjectOnSegment(c + s3, c - s3);
				float dist = (pp1 - point).sqrMagnitude;
				if (dist < best) {
					best = dist;
					best_point = pp1;
				}
				// cycle the three axis
				Vector3 s4 = s1;
				s1 = s2; s2 = s3; s3 = s4;
			}
			// move back the resulting point
			closest_point = center + best_point;
			return best;
		}

		public delegate bool ContainsPointChecker(Vector3 point);

		public ContainsPointChecker GetContainsPointChecker()
		//XXX if the bounds change, the function's result won't change
		{
			Vector3 center = this.center;
			// ox, oy and oz are face normals. mx = |dx·(dy×dz)| is how far the face at center+dx
			// lies along ox, so a point is inside when each projection stays within its bound.
			Vector3 ox = Vector3.Cross(dy, dz);
			Vector3 oy = Vector3.Cross(dz, dx);
			Vector3 oz = Vector3.Cross(dx, dy);
			float mx = Mathf.Abs(Vector3.Dot(dx, ox));
			float my = Mathf.Abs(Vector3.Dot(dy, oy));
			float mz = Mathf.Abs(Vector3.Dot(dz, oz));

			return delegate(Vector3 point) {
				Vector3 x = point - center;
				return (Mathf.Abs(Vector3.Dot(x, ox)) <= mx
					&& Mathf.Abs(Vector3.Dot(x, oy)) <= my
					&& Mathf.Abs(Vector3.Dot(x, oz)) <= mz);
			};
		}

		public bool Contains(Vector3 point)
		{
			// Uses the same face-normal test as GetContainsPointChecker, computed per call. Points
			// exactly on a face count as inside.
			Vector3 ox, oy, oz;
			// check with the plane <(r, dx) = -|dx|^2 , (r, dx) <= |dx|^2>
			Vector3 r = point - center;
			ox = Vector3.Cross(dx, dy);
			if (Mathf.Abs(Vector3.Dot(r, ox)) > Mathf.Abs(Vector3.Dot(dz, ox)))
				return false;
			// check with the plane <(r, dy) = -|dy|^2 , (r, dy) <= |dy|^2>
			oz = Vector3.Cross(dy, dz);
			if (Mathf.Abs(Vector3.Dot(r, oz)) > Mathf.Abs(Vector3.Dot(dx, oz)))
				return false;
			// check with the plane <(r, dz) = -|dz|^2 , (r, dz) <= |dz|^2>
			oy = Vector3.Cross(dz, dx);
			if (Mathf.Abs(Vector3.Dot(r, oy)) > Mathf.Abs(Vector3.Dot(dy, oy)))
				return false;
			// it's inside all three planes!
			return true;
		}

		public bool Contains(Bounds other)
		{
			Vector3 dx = this.dx, dy = this.dy, dz = this.dz;
			Vector3 ox = other.center - center;
			Vector3 oe = other.extents;
			for (int i=0; i<3; i++) {
				// check with the plane <(r, dx) = -|dx|^2 , (r, dx) <= |dx|^2>
				Vector3 ndz = Vector3.Cross(dx, dy);
				float t = Mathf.Abs(Vector3.Dot(ox, ndz));
				t += Mathf.Abs(oe.x * ndz.x);
				t += Mathf.Abs(oe.y * ndz.y);
				t += Mathf.Abs(oe.z * ndz.z);
				if (t > Mathf.Abs(Vector3.Dot(dz, ndz)))
					return false;
				// cycle axis
				Vector3 tmp = dx;
				dx = dy; dy = dz; dz = tmp;
			}
			return true;
		}

		public bool Contains(NotAlignedBounds other)
		{
			Vector3 dx = this.dx, dy = this.dy, dz = this.dz;
			Vector3 ox = other.center - center;
			for (int i=0; i<3; i++) {
				// check with the plane <(r, dx) = -|dx|^2 , (r, dx) <= |dx|^2>
				Vector3 ndz = Vector3.Cross(dx, dy);
				float t = Mathf.Abs(Vector3.Dot(ox, ndz));
				t += Mathf.Abs(Vector3.Dot(other.dx, ndz));
				t += Mathf.Abs(Vector3.Dot(other.dy, ndz));
				t += Mathf.Abs(Vector3.Dot(other.dz, ndz));
				if (t > Mathf.Abs(Vector3.Dot(dz, ndz)))
					return false;
				// cycle axis
				Vector3 tmp = dx;
				dx = dy; dy = dz; dz = tmp;
			}
			return true;
		}

		private Vector2 ProjectedRange(Vector3 axis)
		{
			// Interval covered by the box projected on axis; the axis need not be unit length,
			// since both compared ranges use the same axis.
			float mid = Vector3.Dot(center, axis);
			float vx = Vector3.Dot(dx, axis), vy = Vector3.Dot(dy, axis), vz = Vector3.Dot(dz, axis);
			float rad = Mathf.Abs(vx) + Mathf.Abs(vy) + Mathf.Abs(vz);
			return new Vector2(mid - rad, mid + rad);
		}

		private static
		Vector2 ProjectedRangeOfAABox(Bounds bounds, Vector3 axis)
		{
			float mid = Vector3.Dot(bounds.center, axis);
			Vector3 tmp = bounds.extents;
			float vx = tmp.x * axis.x, vy = tmp.y * axis.y, vz = tmp.z * axis.z;
			float rad = Mathf.Abs(vx) + Mathf.Abs(vy) + Mathf.Abs(vz);
			return new Vector2(mid - rad, mid + rad);
		}

		private static
		bool RangesSeparated(Vector2 range1, Vector2 range2)
		{
			// Touching ranges do not count as separated.
			return range1.y < range2.x || range2.y < range1.x;
		}

		private bool SeparatedAlongAxis(Bounds other, Vector3 axis)
		{
			if (RangesSeparated(ProjectedRange(axis), ProjectedRangeOfAABox(other, axis)))
				return true;
			return false;
		}
		private bool SeparatedAlongAxis(NotAlignedBounds other, Vector3 axis)
		{
			if (RangesSeparated(ProjectedRange(axis), other.ProjectedRange(axis)))
				return true;
			return false;
		}
		private bool SeparatedAlongNonAAAxis(Bounds other, Vector3 axis)
		{
			// Axis-aligned candidates are skipped because Intersects has already tested the three
			// world axes.
			return !IsAA(axis) && SeparatedAlongAxis(other, axis);
		}

		private static bool IsAA(Vector3 axis)
		{
			// Counts components under 1e-10 in size. Two or more means the axis lies along a world
			// axis or is zero, so zero cross products are skipped as well.
			int zeros = 0;
			if (Mathf.Abs(axis.x) < 1e-5 * 1e-5) ++zeros;
			if (Mathf.Abs(axis.y) < 1e-5 * 1e-5) ++zeros;
			if (Mathf.Abs(axis.z) < 1e-5 * 1e-5) ++zeros;
			return zeros >= 2;
		}

		public bool Intersects(Bounds bounds)
		{
			// A box containing the center is an immediate overlap. Otherwise the world axes are
			// tried, then each own axis n together with n×X, n×Y and n×Z, which are the three
			// vectors built below.
			if (bounds.Contains(center))
				return true;
			if (SeparatedAlongAxis(bounds, new Vector3(1, 0, 0)) || SeparatedAlongAxis(bounds, new Vector3(0, 1, 0))
				|| SeparatedAlongAxis(bounds, new Vector3(0, 0, 1)))
				return false;
			for (int i=0; i<3; i++) {
				Vector3 normal = GetAxis(i);
				if (SeparatedAlongNonAAAxis(bounds, normal)
					|| SeparatedAlongNonAAAxis(bounds, new Vector3(0, normal.z, -normal.y))
					|| SeparatedAlongNonAAAxis(bounds, new Vector3(-normal.z, 0, normal.x))
					|| SeparatedAlongNonAAAxis(bounds, new Vector3(normal.y, -normal.x, 0)))
					return false;
			}
			return true;
		}
		public bool Intersects(NotAlignedBounds bounds)
		{
			// Tries fifteen axes: the other box's three, these three, and their nine cross
			// products. A zero cross product projects both boxes to one point and never separates
			// them.
			if (SeparatedAlongAxis(bounds, bounds.dx) || SeparatedAlongAxis(bounds, bounds.dy)
				|| SeparatedAlongAxis(bounds, bounds.dz))
				return false;
			for (int i=0; i<3; i++) {
				Vector3 normal = GetAxis(i);
				if (SeparatedAlongAxis(bounds, normal)
					|| SeparatedAlongAxis(bounds, Vector3.Cross(normal, bounds.dx))
					|| SeparatedAlongAxis(bounds, Vector3.Cross(normal, bounds.dy))
					|| SeparatedAlongAxis(bounds, Vector3.Cross(normal, bounds.dz)))
					return false;
			}
			return true;
		}
	}
}

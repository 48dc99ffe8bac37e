/*
 * Represents a plane as a unit normal plus an offset, and implements the AffineSubspace operations
 * for dimension 2. Projection, containment and clipping all go through SignedDistanceToPoint.
 * AnyPoint and Directions give the point and orthonormal basis that the base class uses for spans,
 * transforms and containment tests.
 */
using System;
using System.Collections.Generic;

namespace VRSketch4.AffineSpace
{
	// The plane of the points p with Dot(normal, p) + distance == 0 ('normal' is a
	// unit vector), the same convention as UnityEngine.Plane.
	public class Plane : AffineSubspace
	{
		public readonly Vector3d normal;
		public readonly double distance;

		public Plane(Vector3d normal, double distance)
		{
			this.normal = normal;
			this.distance = distance;
		}

		public static Plane FromPointAndNormal(Vector3d point, Vector3d normal)
		{
			// Normalizing before computing the offset keeps the two consistent: normal (0,2,0)
			// through (0,3,0) gives normal (0,1,0) and distance -3.
			normal = normal.normalized;
			return new Plane(normal, -Vector3d.Dot(normal, point));
		}

		public double SignedDistanceToPoint(Vector3d point)
		{
			return Vector3d.Dot(normal, point) + distance;
		}

		public override int Dimension() { return 2; }

		public override Vector3d ProjectPointInside(Vector3d point)
		{
			// This is only a true projection if 'normal' has unit length, which the constructor
			// does not enforce.
			return point - normal * SignedDistanceToPoint(point);
		}

		public override AffineSubspace Orthogonal(Vector3d point) { return new Line(point, normal); }
		public override Plane GrowRandomlyToPlane() { return this; }

		// clips the closed polygon 'boundary' to the half-space where the signed distance
		// is positive (the side 'normal' points to)
		public IEnumerable<Vector3d> BoundaryInHalfSpace(IEnumerable<Vector3d> boundary)
		{
			var points = new List<Vector3d>(boundary);
			var result = new List<Vector3d>();
			for (int i = 0; i < points.Count; i++)
			{
				Vector3d a = points[i], b = points[(i + 1) % points.Count];
				double da = SignedDistanceToPoint(a), db = SignedDistanceToPoint(b);
				if (da >= 0)
					result.Add(a);
				// When an edge crosses the plane, the crossing point lies at fraction da/(da-db)
				// along it: da=1, db=-3 gives 0.25. The signs differ, so da-db is never zero.
				if ((da >= 0) != (db >= 0))
					result.Add(a + (b - a) * (da / (da - db)));
			}
			return result;
		}

		public override string KindName() { return "plane"; }

		public override string AxisOrPlaneName()
		{
			if (Math.Abs(normal.y) > 1 - EPSILON)
				return "horizontal plane";
			if (Math.Abs(normal.y) < EPSILON)
				return "vertical plane";
			return "plane";
		}

		/// <summary>
		/// This is the point of the plane closest to the origin: Dot(normal, -distance*normal) +
		/// distance is 0 for a unit normal.
		/// </summary>
		internal override Vector3d AnyPoint() { return normal * -distance; }

		internal override Vector3d[] Directions()
		{
			// Crossing with 'up' unless the normal is nearly vertical keeps the cross product away
			// from zero. The second vector completes an orthonormal pair.
			Vector3d u = Vector3d.Cross(normal, Math.Abs(normal.y) < 0.9 ? Vector3d.up : Vector3d.right).normalized;
			return new Vector3d[] { u, Vector3d.Cross(normal, u) };
		}

		public override string ToString() { return "Plane(normal " + normal + ", distance " + distance + ")"; }
	}
}

using System;

namespace VRSketch4.AffineSpace
{
	// The line through 'origin' along the unit vector 'axis'.
	public class Line : AffineSubspace
	{
		public readonly Vector3d origin, axis;

		public Line(Vector3d origin, Vector3d axis)
		{
			this.origin = origin;
			this.axis = axis;
		}

		public override int Dimension() { return 1; }

		public override Vector3d ProjectPointInside(Vector3d point)
		{
			return origin + axis * Vector3d.Dot(point - origin, axis);
		}

		public override AffineSubspace Orthogonal(Vector3d point) { return Plane.FromPointAndNormal(point, axis); }

		public override Plane GrowRandomlyToPlane()
		{
			Vector3d normal = Vector3d.Cross(axis, Math.Abs(axis.y) < 0.9 ? Vector3d.up : Vector3d.right);
			return Plane.FromPointAndNormal(origin, normal);
		}

		// the position along this line (as a multiple of 'axis' from 'origin') of the point
		// closest to 'other'; NaN if the lines are parallel
		public double PointAlongLineClosestTo(Line other)
		{
			double dot = Vector3d.Dot(axis, other.axis);
			double denom = 1.0 - dot * dot;
			if (denom < 1e-12)
				return double.NaN;
			Vector3d w = origin - other.origin;
			return (dot * Vector3d.Dot(other.axis, w) - Vector3d.Dot(axis, w)) / denom;
		}

		public override string KindName() { return "line"; }

		public override string AxisOrPlaneName()
		{
			string[] names = { "red axis", "blue axis", "green axis" };    // x, y, z
			for (int i = 0; i < 3; i++)
				if (Math.Abs(axis[i]) > 1 - EPSILON)
					return names[i];
			return "line";
		}

		internal override Vector3d AnyPoint() { return origin; }
		internal override Vector3d[] Directions() { return new Vector3d[] { axis }; }

		public override string ToString() { return "Line(" + origin + ", axis " + axis + ")"; }
	}
}

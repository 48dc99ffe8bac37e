using System;
using System.Collections.Generic;

namespace VRSketch4.AffineSpace
{
	// An affine subspace of the 3D model space: a SinglePoint (dimension 0), a Line (1),
	// a Plane (2) or the WholeSpace (3).  Tools snap points into these and intersect them
	// to combine alignments.  Tolerances are EPSILON in model units (metres).
	public abstract class AffineSubspace
	{
		public const double EPSILON = 1e-5;

		public abstract int Dimension();
		public abstract Vector3d ProjectPointInside(Vector3d point);
		public abstract AffineSubspace Orthogonal(Vector3d point);   // the orthogonal subspace through 'point'
		public abstract Plane GrowRandomlyToPlane();                 // some plane that contains this subspace
		public abstract string KindName();
		public virtual string AxisOrPlaneName() { return KindName(); }

		// a point inside, and an orthonormal basis of the directions
		internal abstract Vector3d AnyPoint();
		internal abstract Vector3d[] Directions();

		public double AbsoluteDistanceToPoint(Vector3d point)
		{
			return Vector3d.Distance(point, ProjectPointInside(point));
		}

		public bool Contains(Vector3d point)
		{
			return AbsoluteDistanceToPoint(point) < EPSILON;
		}

		public bool Contains(AffineSubspace other)
		{
			if (other.Dimension() > Dimension())
				return false;
			Vector3d p = other.AnyPoint();
			if (!Contains(p))
				return false;
			foreach (var dir in other.Directions())
				if (!Contains(p + dir))
					return false;
			return true;
		}

		public bool SameAs(AffineSubspace other)
		{
			return other != null && other.Dimension() == Dimension() && Contains(other);
		}

		// the smallest subspace containing this one and 'point'
		public AffineSubspace UnionPoint(Vector3d point)
		{
			if (Contains(point))
				return this;
			Vector3d p = AnyPoint();
			var dirs = new List<Vector3d>(Directions());
			dirs.Add(point - p);
			return Span(p, dirs);
		}

		// the smallest subspace containing all the points, or null if there are none
		public static AffineSubspace UnionOfPoints(IEnumerable<Vector3d> points)
		{
			AffineSubspace result = null;
			foreach (var p in points)
				result = result == null ? new SinglePoint(p) : result.UnionPoint(p);
			return result;
		}

		// the image of this subspace by the affine transformation 'matrix' (possibly of
		// a lower dimension if the matrix flattens it); a plane keeps its positive side
		// on the image of its positive side, even through a mirroring matrix
		public AffineSubspace Transform(Matrix4x4d matrix)
		{
			var dirs = new List<Vector3d>();
			foreach (var dir in Directions())
				dirs.Add(matrix.MultiplyVector(dir));
			var result = Span(matrix.MultiplyPoint(AnyPoint()), dirs);
			if (this is Plane plane && result is Plane image &&
					Vector3d.Dot(image.normal, matrix.MultiplyVector(plane.normal)) < 0)
				result = new Plane(-image.normal, -image.distance);
			return result;
		}

		// the orthogonal projection of 'other' into this subspace
		public AffineSubspace ProjectSubspaceInside(AffineSubspace other)
		{
			Vector3d p = other.AnyPoint();
			Vector3d proj_p = ProjectPointInside(p);
			var dirs = new List<Vector3d>();
			foreach (var dir in other.Directions())
				dirs.Add(ProjectPointInside(p + dir) - proj_p);
			return Span(proj_p, dirs);
		}

		// a point of this subspace at 'distance' from 'center', as close as possible to
		// 'point'; null if the subspace doesn't come that close to 'center'
		public Vector3d? AdjustAtDistance(Vector3d center, Vector3d point, double distance)
		{
			Vector3d foot = ProjectPointInside(center);
			double h = Vector3d.Distance(center, foot);
			if (Dimension() == 0)
				return Math.Abs(h - distance) < EPSILON ? foot : (Vector3d?)null;
			if (h > distance + EPSILON)
				return null;
			double radius = Math.Sqrt(Math.Max(distance * distance - h * h, 0.0));
			Vector3d dir = ProjectPointInside(point) - foot;
			if (dir.sqrMagnitude < 1e-24)
				dir = Directions()[0];
			return foot + dir.normalized * radius;
		}

		// the intersection; throws EmptyIntersection if there is none
		public AffineSubspace Intersect(AffineSubspace other)
		{
			var result = _Intersect(this, other);
			if (result == null)
				throw new EmptyIntersection();
			return result;
		}

		// replaces 'subspace' with its intersection with 'other' and returns true, or
		// returns false and leaves 'subspace' unchanged if the intersection is empty
		public static bool TryIntersect(ref AffineSubspace subspace, AffineSubspace other)
		{
			var result = _Intersect(subspace, other);
			if (result == null)
				return false;
			subspace = result;
			return true;
		}

		static AffineSubspace _Intersect(AffineSubspace a, AffineSubspace b)
		{
			if (a.Dimension() < b.Dimension())
			{
				var tmp = a; a = b; b = tmp;
			}
			if (a.Contains(b))
				return b;
			if (b.Dimension() == 0)
				return null;

			if (a is Plane pa)
			{
				if (b is Plane pb)
				{
					Vector3d u = Vector3d.Cross(pa.normal, pb.normal);
					double u2 = u.sqrMagnitude;
					if (u2 < EPSILON * EPSILON)
						return null;     // parallel planes
					Vector3d p = (-pa.distance * Vector3d.Cross(pb.normal, u) - pb.distance * Vector3d.Cross(u, pa.normal)) / u2;
					return new Line(p, u.normalized);
				}
				var lb = (Line)b;
				double denom = Vector3d.Dot(pa.normal, lb.axis);
				if (Math.Abs(denom) < EPSILON)
					return null;         // line parallel to the plane
				return new SinglePoint(lb.origin - lb.axis * (pa.SignedDistanceToPoint(lb.origin) / denom));
			}
			else
			{
				var la = (Line)a;
				var lb = (Line)b;
				double dot = Vector3d.Dot(la.axis, lb.axis);
				double denom = 1.0 - dot * dot;
				if (denom < EPSILON * EPSILON)
					return null;         // parallel lines
				Vector3d w = la.origin - lb.origin;
				double d = Vector3d.Dot(la.axis, w), e = Vector3d.Dot(lb.axis, w);
				Vector3d p1 = la.origin + la.axis * ((dot * e - d) / denom);
				Vector3d p2 = lb.origin + lb.axis * ((e - dot * d) / denom);
				if (Vector3d.Distance(p1, p2) >= EPSILON)
					return null;         // skew lines
				return new SinglePoint((p1 + p2) * 0.5);
			}
		}

		// the subspace through 'point' spanned by 'directions' (any length; the ones
		// shorter than EPSILON once made orthogonal to the previous ones are dropped)
		static AffineSubspace Span(Vector3d point, IEnumerable<Vector3d> directions)
		{
			var basis = new List<Vector3d>();
			foreach (var dir in directions)
			{
				Vector3d v = dir;
				foreach (var e in basis)
					v -= e * Vector3d.Dot(v, e);
				if (v.magnitude >= EPSILON)
					basis.Add(v.normalized);
			}
			switch (basis.Count)
			{
				case 0: return new SinglePoint(point);
				case 1: return new Line(point, basis[0]);
				case 2: return Plane.FromPointAndNormal(point, Vector3d.Cross(basis[0], basis[1]));
				default: return WholeSpace.singleton;
			}
		}
	}
}

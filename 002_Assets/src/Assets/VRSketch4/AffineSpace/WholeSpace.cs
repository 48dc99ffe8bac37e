/*
 * Represents all of 3D space as one shared instance. Projection leaves points unchanged, its three
 * directions are the unit axes, and its orthogonal through a point is that single point.
 */
using System;

namespace VRSketch4.AffineSpace
{
	public class WholeSpace : AffineSubspace
	{
		public static readonly WholeSpace singleton = new WholeSpace();

		/// <summary>
		/// Being private, this constructor keeps 'singleton' the only instance.
		/// </summary>
		WholeSpace() { }

		public override int Dimension() { return 3; }
		public override Vector3d ProjectPointInside(Vector3d point) { return point; }
		public override AffineSubspace Orthogonal(Vector3d point) { return new SinglePoint(point); }
		/// <summary>
		/// Throws because no plane holds all of space.
		/// </summary>
		public override Plane GrowRandomlyToPlane() { throw new InvalidOperationException("the whole space is not inside a plane"); }
		public override string KindName() { return "space"; }
		/// <summary>
		/// Every point lies inside, so the origin serves.
		/// </summary>
		internal override Vector3d AnyPoint() { return Vector3d.zero; }
		/// <summary>
		/// There are three directions, matching Dimension() of 3.
		/// </summary>
		internal override Vector3d[] Directions() { return new Vector3d[] { Vector3d.right, Vector3d.up, Vector3d.forward }; }

		public override string ToString() { return "WholeSpace"; }
	}
}

/*
 * Represents a zero-dimensional affine subspace made of one fixed position. Every projection lands
 * on that position, it spans no directions, and its orthogonal through any point is the whole
 * space.
 */
namespace VRSketch4.AffineSpace
{
	public class SinglePoint : AffineSubspace
	{
		public readonly Vector3d position;

		public SinglePoint(Vector3d position)
		{
			this.position = position;
		}

		public override int Dimension() { return 0; }
		public override Vector3d ProjectPointInside(Vector3d point) { return position; }
		/// <summary>
		/// This pairs with WholeSpace.Orthogonal, which turns the whole space into the point passed
		/// in, so the two dimensions add up to 3.
		/// </summary>
		public override AffineSubspace Orthogonal(Vector3d point) { return WholeSpace.singleton; }
		public override Plane GrowRandomlyToPlane() { return Plane.FromPointAndNormal(position, Vector3d.up); }
		public override string KindName() { return "point"; }
		internal override Vector3d AnyPoint() { return position; }
		internal override Vector3d[] Directions() { return new Vector3d[0]; }

		public override string ToString() { return "SinglePoint" + position; }
	}
}

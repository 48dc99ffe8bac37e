namespace BVH
{
	// An inner node of a BVH tree: its bbox encloses its two children.
	public class BVHNode : BVHNodeBase
	{
		internal BVHNodeBase left, right;

		internal BVHNode(BVHNodeBase left, BVHNodeBase right)
		{
			SetChildren(left, right);
		}

		internal void SetChildren(BVHNodeBase left, BVHNodeBase right)
		{
			this.left = left;
			this.right = right;
			left.bvh_parent = this;
			right.bvh_parent = this;
			bbox = BBox.Union(left.bbox, right.bbox);
		}
	}
}

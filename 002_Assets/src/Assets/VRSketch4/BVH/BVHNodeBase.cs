namespace BVH
{
	// An element of a BVH tree: either an inner BVHNode or an object added to the tree
	// (faces and edges of the model, note segments, ...).  The object sets 'bbox' before
	// it is added.
	public abstract class BVHNodeBase
	{
		public BBox bbox;
		internal BVHNode bvh_parent;
	}
}

using UnityEngine;

namespace BVH
{
	// Grows a BBox around the points and boxes added.
	public class BBoxBuilder
	{
		bool has_value;
		BBox bbox;

		public bool IsEmpty { get { return !has_value; } }

		public void Add(Vector3 point)
		{
			Add(new BBox(point, point));
		}

		public void Add(BBox box)
		{
			bbox = has_value ? BBox.Union(bbox, box) : box;
			has_value = true;
		}

		public void Add(BBoxBuilder builder)
		{
			if (builder.has_value)
				Add(builder.bbox);
		}

		// the box (all zero if nothing was added)
		public BBox GetBBox()
		{
			return bbox;
		}

		// the box grown by 'margin' on every side
		public BBox GetBBox(Vector3 margin)
		{
			return new BBox(bbox.min - margin, bbox.max + margin);
		}
	}
}

using System;
using UnityEngine;

namespace BVH
{
	// An axis-aligned bounding box in single precision (what the BVH tree and the
	// renderer work with).
	public struct BBox
	{
		public Vector3 min, max;

		public BBox(Vector3 min, Vector3 max)
		{
			this.min = min;
			this.max = max;
		}

		// the box around two points
		public static BBox Union(Vector3 p1, Vector3 p2)
		{
			return new BBox(
				new Vector3(Math.Min(p1.x, p2.x), Math.Min(p1.y, p2.y), Math.Min(p1.z, p2.z)),
				new Vector3(Math.Max(p1.x, p2.x), Math.Max(p1.y, p2.y), Math.Max(p1.z, p2.z)));
		}

		public static BBox Union(BBox a, BBox b)
		{
			return new BBox(
				new Vector3(Math.Min(a.min.x, b.min.x), Math.Min(a.min.y, b.min.y), Math.Min(a.min.z, b.min.z)),
				new Vector3(Math.Max(a.max.x, b.max.x), Math.Max(a.max.y, b.max.y), Math.Max(a.max.z, b.max.z)));
		}

		public bool Contains(Vector3 p)
		{
			return min.x <= p.x && p.x <= max.x && min.y <= p.y && p.y <= max.y && min.z <= p.z && p.z <= max.z;
		}

		public bool Contains(BBox b)
		{
			return min.x <= b.min.x && b.max.x <= max.x && min.y <= b.min.y && b.max.y <= max.y &&
				   min.z <= b.min.z && b.max.z <= max.z;
		}

		// true if the two boxes overlap or share a border
		public bool Touches(BBox b)
		{
			return min.x <= b.max.x && b.min.x <= max.x && min.y <= b.max.y && b.min.y <= max.y &&
				   min.z <= b.max.z && b.min.z <= max.z;
		}

		// the squared distance from 'p' to the box (0 inside)
		public float SqrDistance(Vector3 p)
		{
			float dx = Math.Max(Math.Max(min.x - p.x, p.x - max.x), 0f);
			float dy = Math.Max(Math.Max(min.y - p.y, p.y - max.y), 0f);
			float dz = Math.Max(Math.Max(min.z - p.z, p.z - max.z), 0f);
			return dx * dx + dy * dy + dz * dz;
		}

		// half the surface area plus the sum of the sides: the cost of a box in the tree
		internal float Cost()
		{
			float x = max.x - min.x, y = max.y - min.y, z = max.z - min.z;
			return x * y + y * z + z * x + x + y + z;
		}

		public static explicit operator Bounds(BBox b)
		{
			return new Bounds((b.min + b.max) * 0.5f, b.max - b.min);
		}

		public override string ToString()
		{
			return "BBox(" + min + ", " + max + ")";
		}
	}
}

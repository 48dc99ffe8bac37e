/*
 * Grows one axis-aligned box from points, boxes and other builders. _has_value tells an empty
 * builder apart from a zero box at the origin, so the first input seeds the box instead of being
 * merged with the origin.
 */
using UnityEngine;

namespace VRSketch4 {
	public struct BoundsBuilder
	{
		private bool _has_value;
		private Bounds _bounds;

		public void Add(Vector3 point) {
			if (!_has_value) {
				_bounds = new Bounds(point, Vector3.zero);
				_has_value = true;
			}
			else {
				_bounds.Encapsulate(point);
			}
		}

		public void Add(Bounds bounds)
		{
			// Zero-size boxes are dropped, so they never pull the box toward their centers.
			if (bounds.size == Vector3.zero)
				return;
			if (!_has_value) {
				_bounds = new Bounds(bounds.center, bounds.size);
				_has_value = true;
			}
			else {
				_bounds.Encapsulate(bounds);
			}
		}

		public void Add(BoundsBuilder builder) {
			if (builder._has_value)
				Add(builder._bounds);
		}

		public void Add(NotAlignedBounds nabounds) {
			Add(nabounds.AlignedBounds());
		}

		public Bounds GetBounds() {
			return _bounds;
		}

		public Bounds GetBoundsIncludingY(float y) {
			// the final bounds are stretched vertically to include the height y
			if (!_has_value)
				return new Bounds(new Vector3(0, y, 0), Vector3.zero);
			// A 0.002-thick span around y is added on the box's vertical center line. An empty
			// builder gives a zero box at height y.
			Bounds result = new Bounds(_bounds.center, _bounds.size);
			result.Encapsulate(new Vector3(result.center.x, y - 0.001f, result.center.z));
			result.Encapsulate(new Vector3(result.center.x, y + 0.001f, result.center.z));
			return result;
		}
	}
}

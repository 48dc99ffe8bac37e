/*
 * Tests values for NaN or infinity component by component; each Check overload runs the matching
 * IsFinite and passes its answer to _Check, which throws ArithmeticException when it is false.
 */
using System;
using UnityEngine;

namespace VRSketch4
{
	// Guards against NaN and infinities before values go to the engine or to the
	// network.  IsFinite() answers; Check() throws with a message naming the value.
	public static class CheckFinite
	{
		public static bool IsFinite(double d) { return double.IsFinite(d); }
		public static bool IsFinite(float f) { return float.IsFinite(f); }
		/// <summary>
		/// Extension methods, so a Vector2 or Vector3 can call v.IsFinite(); every component must
		/// be finite.
		/// </summary>
		public static bool IsFinite(this Vector2 v) { return float.IsFinite(v.x) && float.IsFinite(v.y); }
		public static bool IsFinite(this Vector3 v) { return float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z); }
		public static bool IsFinite(Vector3d v) { return v.IsFinite(); }
		public static bool IsFinite(Quaterniond q) { return double.IsFinite(q.x) && double.IsFinite(q.y) && double.IsFinite(q.z) && double.IsFinite(q.w); }

		/// <summary>
		/// Stops at the first non-finite element; an empty array gives true, and a null array
		/// throws when foreach starts.
		/// </summary>
		public static bool IsFinite(double[] array)
		{
			foreach (var d in array)
				if (!double.IsFinite(d))
					return false;
			return true;
		}

		public static bool IsFinite(float[] array)
		{
			foreach (var f in array)
				if (!float.IsFinite(f))
					return false;
			return true;
		}

		public static bool IsFinite(Vector3[] array)
		{
			foreach (var v in array)
				if (!IsFinite(v))
					return false;
			return true;
		}

		/// <summary>
		/// The message shows the value itself through its ToString.
		/// </summary>
		static void _Check(bool finite, object value)
		{
			if (!finite)
				throw new ArithmeticException("non-finite value: " + value);
		}

		public static void Check(double d) { _Check(IsFinite(d), d); }
		public static void Check(float f) { _Check(IsFinite(f), f); }
		public static void Check(Vector2 v) { _Check(IsFinite(v), v); }
		public static void Check(Vector3 v) { _Check(IsFinite(v), v); }
		public static void Check(Vector3d v) { _Check(IsFinite(v), v); }
		public static void Check(Quaterniond q) { _Check(IsFinite(q), q); }
		/// <summary>
		/// Arrays and lists are named only by their type in the message, not by the failing
		/// element; an empty one passes.
		/// </summary>
		public static void Check(Vector3[] array) { _Check(IsFinite(array), "array of Vector3"); }
		public static void Check(System.Collections.Generic.List<Vector2> list) { _Check(list.TrueForAll(v => IsFinite(v)), "list of Vector2"); }
	}
}

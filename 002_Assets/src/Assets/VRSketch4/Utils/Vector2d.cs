/*
 * Double-precision 2D vector with componentwise addition and subtraction and division by a scalar,
 * filled from UnityEngine.Vector2 by implicit widening.
 */
using UnityEngine;

namespace VRSketch4
{
	// A 2D vector in double precision (texture coordinates being edited).
	public struct Vector2d
	{
		public double x, y;

		public Vector2d(double x, double y)
		{
			this.x = x;
			this.y = y;
		}

		public static Vector2d operator +(Vector2d a, Vector2d b) { return new Vector2d(a.x + b.x, a.y + b.y); }
		public static Vector2d operator -(Vector2d a, Vector2d b) { return new Vector2d(a.x - b.x, a.y - b.y); }
		/// <summary>
		/// Division by zero follows IEEE doubles, giving infinities or NaN instead of throwing.
		/// </summary>
		public static Vector2d operator /(Vector2d a, double d) { return new Vector2d(a.x / d, a.y / d); }

		public static implicit operator Vector2d(Vector2 v) { return new Vector2d(v.x, v.y); }

		public override string ToString()
		{
			return string.Format("({0:F5}, {1:F5})", x, y);
		}
	}
}

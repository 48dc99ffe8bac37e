using System;
using UnityEngine;

namespace VRSketch4
{
	// A 3D vector in double precision: model coordinates are kept as doubles, and
	// only converted to UnityEngine.Vector3 for display.
	public struct Vector3d : IEquatable<Vector3d>
	{
		public double x, y, z;

		public Vector3d(double x, double y, double z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public static readonly Vector3d zero = new Vector3d(0, 0, 0);
		public static readonly Vector3d one = new Vector3d(1, 1, 1);
		public static readonly Vector3d right = new Vector3d(1, 0, 0);
		public static readonly Vector3d up = new Vector3d(0, 1, 0);
		public static readonly Vector3d forward = new Vector3d(0, 0, 1);

		// the unit vector along axis 0 (x), 1 (y) or 2 (z)
		public static Vector3d FromAxis(int axis)
		{
			var v = zero;
			v[axis] = 1;
			return v;
		}

		public double this[int index]
		{
			get
			{
				switch (index)
				{
					case 0: return x;
					case 1: return y;
					case 2: return z;
					default: throw new IndexOutOfRangeException("Invalid Vector3d index");
				}
			}
			set
			{
				switch (index)
				{
					case 0: x = value; break;
					case 1: y = value; break;
					case 2: z = value; break;
					default: throw new IndexOutOfRangeException("Invalid Vector3d index");
				}
			}
		}

		// the coordinate along the unit vector 'axis'; setting it moves the vector along 'axis'
		public double this[Vector3d axis]
		{
			get { return Dot(this, axis); }
			set { this += axis * (value - Dot(this, axis)); }
		}

		public double sqrMagnitude { get { return x * x + y * y + z * z; } }
		public double magnitude { get { return Math.Sqrt(x * x + y * y + z * z); } }

		public Vector3d normalized
		{
			get
			{
				double m = magnitude;
				if (m > 1e-30)
					return new Vector3d(x / m, y / m, z / m);
				return zero;
			}
		}

		public bool IsFinite()
		{
			return double.IsFinite(x) && double.IsFinite(y) && double.IsFinite(z);
		}

		public static double Dot(Vector3d a, Vector3d b)
		{
			return a.x * b.x + a.y * b.y + a.z * b.z;
		}

		public static Vector3d Cross(Vector3d a, Vector3d b)
		{
			return new Vector3d(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
		}

		public static double Distance(Vector3d a, Vector3d b)
		{
			return (a - b).magnitude;
		}

		public static double Distance2(Vector3d a, Vector3d b)
		{
			return (a - b).sqrMagnitude;
		}

		public static Vector3d LerpUnclamped(Vector3d a, Vector3d b, double t)
		{
			return new Vector3d(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
		}

		// the component of 'vector' along 'onNormal' (zero if 'onNormal' is zero)
		public static Vector3d Project(Vector3d vector, Vector3d onNormal)
		{
			double n2 = onNormal.sqrMagnitude;
			if (n2 < 1e-60)
				return zero;
			return onNormal * (Dot(vector, onNormal) / n2);
		}

		public static Vector3d ProjectOnPlane(Vector3d vector, Vector3d planeNormal)
		{
			return vector - Project(vector, planeNormal);
		}

		// the angle in degrees between two vectors
		// the point of the segment [p1, p2] closest to this point
		public Vector3d MoveBetweenPoints(Vector3d p1, Vector3d p2)
		{
			Vector3d p1_p2 = p2 - p1;
			double dot = Dot(this - p1, p1_p2);
			if (dot <= 0)
				return p1;
			double len2 = p1_p2.sqrMagnitude;
			if (dot >= len2)
				return p2;
			return p1 + p1_p2 * (dot / len2);
		}

		// the squared distance from this point to the segment [p1, p2]
		public double DistanceToSegment2(Vector3d p1, Vector3d p2)
		{
			return Distance2(this, MoveBetweenPoints(p1, p2));
		}

		// the distance from this point to the infinite line through p1 and p2
		public double DistanceToLine(Vector3d p1, Vector3d p2)
		{
			Vector3d dir = p2 - p1;
			if (dir.sqrMagnitude < 1e-60)
				return Distance(this, p1);
			return ProjectOnPlane(this - p1, dir).magnitude;
		}

		// true if this point is within 'epsilon' of the segment [p1, p2]
		public bool IsBetweenPoints(Vector3d p1, Vector3d p2, double epsilon)
		{
			return DistanceToSegment2(p1, p2) <= epsilon * epsilon;
		}

		public static Vector3d operator +(Vector3d a, Vector3d b) { return new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z); }
		public static Vector3d operator -(Vector3d a, Vector3d b) { return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z); }
		public static Vector3d operator -(Vector3d a) { return new Vector3d(-a.x, -a.y, -a.z); }
		public static Vector3d operator +(Vector3d a) { return a; }
		public static Vector3d operator *(Vector3d a, double d) { return new Vector3d(a.x * d, a.y * d, a.z * d); }
		public static Vector3d operator *(double d, Vector3d a) { return new Vector3d(a.x * d, a.y * d, a.z * d); }
		public static Vector3d operator /(Vector3d a, double d) { return new Vector3d(a.x / d, a.y / d, a.z / d); }

		public static bool operator ==(Vector3d a, Vector3d b) { return a.x == b.x && a.y == b.y && a.z == b.z; }
		public static bool operator !=(Vector3d a, Vector3d b) { return !(a == b); }

		public bool Equals(Vector3d other) { return this == other; }
		public override bool Equals(object obj) { return obj is Vector3d other && this == other; }
		public override int GetHashCode() { return HashCode.Combine(x, y, z); }

		public override string ToString()
		{
			return string.Format("({0:F5}, {1:F5}, {2:F5})", x, y, z);
		}

		public static implicit operator Vector3d(Vector3 v) { return new Vector3d(v.x, v.y, v.z); }
		public static implicit operator Vector3(Vector3d v) { return new Vector3((float)v.x, (float)v.y, (float)v.z); }
	}
}

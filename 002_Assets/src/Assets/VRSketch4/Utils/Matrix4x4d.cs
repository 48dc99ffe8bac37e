/*
 * Double-precision 4x4 matrix math for model transforms. Builders make translation, scaling and
 * rotation matrices, operator * composes them, and MultiplyPoint and MultiplyVector apply them.
 * Inverse and Orthogonalized derive new matrices from existing ones. Access by index goes through
 * the row-plus-four-times-column indexer, which the product and both UnityEngine.Matrix4x4
 * conversions use. The Extract* and axis methods read columns back as single-precision Unity
 * values.
 */
using System;
using UnityEngine;

namespace VRSketch4
{
	// A 4x4 matrix in double precision, laid out like UnityEngine.Matrix4x4: 'mRC' is
	// row R, column C, and points are column vectors (the translation is m03, m13, m23).
	public struct Matrix4x4d : IEquatable<Matrix4x4d>
	{
		public double m00, m01, m02, m03;
		public double m10, m11, m12, m13;
		public double m20, m21, m22, m23;
		public double m30, m31, m32, m33;

		/// <summary>
		/// Every element not set here stays 0, so this is the identity.
		/// </summary>
		public static readonly Matrix4x4d identity = new Matrix4x4d { m00 = 1, m11 = 1, m22 = 1, m33 = 1 };

		public double this[int row, int column]
		{
			get
			{
				// The combined index is column-major, as in Matrix4x4's single index: row 1,
				// column 2 gives 1 + 8 = 9, which maps to m12; a combined value outside 0..15
				// throws.
				switch (row + 4 * column)
				{
					case 0: return m00; case 1: return m10; case 2: return m20; case 3: return m30;
					case 4: return m01; case 5: return m11; case 6: return m21; case 7: return m31;
					case 8: return m02; case 9: return m12; case 10: return m22; case 11: return m32;
					case 12: return m03; case 13: return m13; case 14: return m23; case 15: return m33;
					default: throw new IndexOutOfRangeException("Invalid matrix index");
				}
			}
			set
			{
				switch (row + 4 * column)
				{
					case 0: m00 = value; break; case 1: m10 = value; break; case 2: m20 = value; break; case 3: m30 = value; break;
					case 4: m01 = value; break; case 5: m11 = value; break; case 6: m21 = value; break; case 7: m31 = value; break;
					case 8: m02 = value; break; case 9: m12 = value; break; case 10: m22 = value; break; case 11: m32 = value; break;
					case 12: m03 = value; break; case 13: m13 = value; break; case 14: m23 = value; break; case 15: m33 = value; break;
					default: throw new IndexOutOfRangeException("Invalid matrix index");
				}
			}
		}

		// affine transformation of a point (the bottom row is taken as 0, 0, 0, 1)
		public Vector3d MultiplyPoint(Vector3d p)
		{
			return new Vector3d(
				m00 * p.x + m01 * p.y + m02 * p.z + m03,
				m10 * p.x + m11 * p.y + m12 * p.z + m13,
				m20 * p.x + m21 * p.y + m22 * p.z + m23);
		}

		/// <summary>
		/// Like MultiplyPoint but without the translation column, so it is meant for directions and
		/// offsets.
		/// </summary>
		public Vector3d MultiplyVector(Vector3d v)
		{
			return new Vector3d(
				m00 * v.x + m01 * v.y + m02 * v.z,
				m10 * v.x + m11 * v.y + m12 * v.z,
				m20 * v.x + m21 * v.y + m22 * v.z);
		}

		/// <summary>
		/// Standard product: entry (i, j) is row i of a dotted with column j of b, so (a *
		/// b).MultiplyPoint(p) applies b first, then a.
		/// </summary>
		public static Matrix4x4d operator *(Matrix4x4d a, Matrix4x4d b)
		{
			var r = new Matrix4x4d();
			for (int i = 0; i < 4; i++)
				for (int j = 0; j < 4; j++)
					r[i, j] = a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j] + a[i, 3] * b[3, j];
			return r;
		}

		public static bool operator ==(Matrix4x4d a, Matrix4x4d b)
		{
			// Exact comparison of all sixteen doubles, with no tolerance; a NaN element makes a
			// matrix unequal to itself.
			return a.m00 == b.m00 && a.m01 == b.m01 && a.m02 == b.m02 && a.m03 == b.m03 &&
				   a.m10 == b.m10 && a.m11 == b.m11 && a.m12 == b.m12 && a.m13 == b.m13 &&
				   a.m20 == b.m20 && a.m21 == b.m21 && a.m22 == b.m22 && a.m23 == b.m23 &&
				   a.m30 == b.m30 && a.m31 == b.m31 && a.m32 == b.m32 && a.m33 == b.m33;
		}

		public static bool operator !=(Matrix4x4d a, Matrix4x4d b) { return !(a == b); }
		public bool Equals(Matrix4x4d other) { return this == other; }
		public override bool Equals(object obj) { return obj is Matrix4x4d other && this == other; }

		public override int GetHashCode()
		{
			// HashCode.Combine takes at most eight values, so each row is hashed first and the
			// four row hashes are then combined.
			return HashCode.Combine(HashCode.Combine(m00, m01, m02, m03), HashCode.Combine(m10, m11, m12, m13),
									HashCode.Combine(m20, m21, m22, m23), HashCode.Combine(m30, m31, m32, m33));
		}

		public static Matrix4x4d GetTranslationMatrix(Vector3d translation)
		{
			var m = identity;
			m.m03 = translation.x;
			m.m13 = translation.y;
			m.m23 = translation.z;
			return m;
		}

		// translation * scaling
		public static Matrix4x4d GetTranslationScalingMatrix(Vector3d translation, Vector3d scaling)
		{
			// Overwriting the diagonal of a translation matrix gives translation * scaling: with
			// translation (1, 2, 3) and scaling (2, 2, 2), the point (1, 0, 0) becomes (3, 2, 3).
			var m = GetTranslationMatrix(translation);
			m.m00 = scaling.x;
			m.m11 = scaling.y;
			m.m22 = scaling.z;
			return m;
		}

		// translation * rotation
		public static Matrix4x4d GetTranslationRotationMatrix(Vector3d translation, Quaterniond rotation)
		{
			return GetMatrixFrom3x3(rotation._MultiplyRight(), rotation._MultiplyUp(), rotation._MultiplyForward(), translation);
		}

		// the matrix whose three first columns are 'x', 'y', 'z' and whose translation is 't'
		public static Matrix4x4d GetMatrixFrom3x3(Vector3d x, Vector3d y, Vector3d z, Vector3d t = default)
		{
			// The bottom row comes out 0, 0, 0, 1, since m30, m31 and m32 keep their default 0.
			return new Matrix4x4d
			{
				m00 = x.x, m01 = y.x, m02 = z.x, m03 = t.x,
				m10 = x.y, m11 = y.y, m12 = z.y, m13 = t.y,
				m20 = x.z, m21 = y.z, m22 = z.z, m23 = t.z,
				m33 = 1,
			};
		}

		Vector3d _Column(int c) { return new Vector3d(this[0, c], this[1, c], this[2, c]); }

		public Vector3 ExtractPosition() { return new Vector3((float)m03, (float)m13, (float)m23); }
		public Vector3 Sideways() { return (Vector3)_Column(0); }
		public Vector3 Upwards() { return (Vector3)_Column(1); }
		public Vector3 Forward() { return (Vector3)_Column(2); }

		/// <summary>
		/// Each axis length is taken without sign, so a mirroring matrix still gives positive
		/// scales; NegativeDet tells that case apart.
		/// </summary>
		public Vector3 ExtractScale()
		{
			return new Vector3((float)_Column(0).magnitude, (float)_Column(1).magnitude, (float)_Column(2).magnitude);
		}

		public Quaternion ExtractRotation()
		{
			Vector3 forward = Forward(), upwards = Upwards();
			// A zero forward or up column has no direction to look along, so it yields identity;
			// otherwise only the directions of the columns matter, not their lengths.
			if (forward.sqrMagnitude == 0f || upwards.sqrMagnitude == 0f)
				return Quaternion.identity;
			return Quaternion.LookRotation(forward, upwards);
		}

		// true if the 3x3 part has a negative determinant (the matrix mirrors)
		public bool NegativeDet()
		{
			// The triple product (x × y) · z is the determinant of the 3x3 part.
			return Vector3d.Dot(Vector3d.Cross(_Column(0), _Column(1)), _Column(2)) < 0;
		}

		// the same translation, with the three axes made orthonormal (Gram-Schmidt, keeping
		// the direction of the x axis and the handedness)
		public static Matrix4x4d Orthogonalized(Matrix4x4d m)
		{
			Vector3d x = m._Column(0), y = m._Column(1), z = m._Column(2);
			// Example: columns x = (2, 0, 0), y = (1, 1, 0), z = (0, 0, -3) give x = (1, 0, 0),
			// then y = (0, 1, 0), then the cross product (0, 0, 1), which is flipped to (0, 0, -1)
			// because it points against the old z.
			x = x.sqrMagnitude > 1e-30 ? x.normalized : Vector3d.right;
			y = Vector3d.ProjectOnPlane(y, x);
			if (y.sqrMagnitude < 1e-30)
				y = Vector3d.ProjectOnPlane(Math.Abs(x.y) < 0.9 ? Vector3d.up : Vector3d.right, x);
			y = y.normalized;
			Vector3d zz = Vector3d.Cross(x, y);
			if (Vector3d.Dot(zz, z) < 0)
				zz = -zz;
			// The old bottom row is dropped: the result always ends in 0, 0, 0, 1.
			return GetMatrixFrom3x3(x, y, zz, m._Column(3));
		}

		// general 4x4 inverse (cofactors); a singular matrix gives non-finite values
		public static Matrix4x4d Inverse(Matrix4x4d m)
		{
			// s0..s5 are the 2x2 minors of the top two rows and c0..c5 those of the bottom two.
			// The determinant is the signed sum of their paired products, and every inverse entry
			// is built from the same twelve values.
			double s0 = m.m00 * m.m11 - m.m10 * m.m01;
			double s1 = m.m00 * m.m12 - m.m10 * m.m02;
			double s2 = m.m00 * m.m13 - m.m10 * m.m03;
			double s3 = m.m01 * m.m12 - m.m11 * m.m02;
			double s4 = m.m01 * m.m13 - m.m11 * m.m03;
			double s5 = m.m02 * m.m13 - m.m12 * m.m03;
			double c5 = m.m22 * m.m33 - m.m32 * m.m23;
			double c4 = m.m21 * m.m33 - m.m31 * m.m23;
			double c3 = m.m21 * m.m32 - m.m31 * m.m22;
			double c2 = m.m20 * m.m33 - m.m30 * m.m23;
			double c1 = m.m20 * m.m32 - m.m30 * m.m22;
			double c0 = m.m20 * m.m31 - m.m30 * m.m21;
			// A zero determinant makes inv infinite, and the entries then become infinite or NaN
			// rather than throwing.
			double inv = 1.0 / (s0 * c5 - s1 * c4 + s2 * c3 + s3 * c2 - s4 * c1 + s5 * c0);
			return new Matrix4x4d
			{
				m00 = (m.m11 * c5 - m.m12 * c4 + m.m13 * c3) * inv,
				m01 = (-m.m01 * c5 + m.m02 * c4 - m.m03 * c3) * inv,
				m02 = (m.m31 * s5 - m.m32 * s4 + m.m33 * s3) * inv,
				m03 = (-m.m21 * s5 + m.m22 * s4 - m.m23 * s3) * inv,
				m10 = (-m.m10 * c5 + m.m12 * c2 - m.m13 * c1) * inv,
				m11 = (m.m00 * c5 - m.m02 * c2 + m.m03 * c1) * inv,
				m12 = (-m.m30 * s5 + m.m32 * s2 - m.m33 * s1) * inv,
				m13 = (m.m20 * s5 - m.m22 * s2 + m.m23 * s1) * inv,
				m20 = (m.m10 * c4 - m.m11 * c2 + m.m13 * c0) * inv,
				m21 = (-m.m00 * c4 + m.m01 * c2 - m.m03 * c0) * inv,
				m22 = (m.m30 * s4 - m.m31 * s2 + m.m33 * s0) * inv,
				m23 = (-m.m20 * s4 + m.m21 * s2 - m.m23 * s0) * inv,
				m30 = (-m.m10 * c3 + m.m11 * c1 - m.m12 * c0) * inv,
				m31 = (m.m00 * c3 - m.m01 * c1 + m.m02 * c0) * inv,
				m32 = (-m.m30 * s3 + m.m31 * s1 - m.m32 * s0) * inv,
				m33 = (m.m20 * s3 - m.m21 * s1 + m.m22 * s0) * inv,
			};
		}

		public override string ToString()
		{
			return string.Format("{0:F5}\t{1:F5}\t{2:F5}\t{3:F5}\n{4:F5}\t{5:F5}\t{6:F5}\t{7:F5}\n{8:F5}\t{9:F5}\t{10:F5}\t{11:F5}\n{12:F5}\t{13:F5}\t{14:F5}\t{15:F5}\n",
				m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33);
		}

		/// <summary>
		/// Widening float to double loses nothing, so this conversion is implicit; the reverse
		/// rounds each element to float and is explicit.
		/// </summary>
		public static implicit operator Matrix4x4d(Matrix4x4 m)
		{
			var r = new Matrix4x4d();
			for (int i = 0; i < 4; i++)
				for (int j = 0; j < 4; j++)
					r[i, j] = m[i, j];
			return r;
		}

		public static explicit operator Matrix4x4(Matrix4x4d m)
		{
			var r = new Matrix4x4();
			for (int i = 0; i < 4; i++)
				for (int j = 0; j < 4; j++)
					r[i, j] = (float)m[i, j];
			return r;
		}
	}
}

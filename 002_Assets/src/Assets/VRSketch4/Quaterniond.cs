/*
 * Double-precision quaternion for rotations, used with Vector3d, with angles taken and returned in
 * degrees. The product and slerp renormalize their result. The constructor is private, so values
 * come from identity, the operators and the static factories. FromToRotation,
 * FromToRotationAlongAxis and the look-rotation helpers all end in _FromRotationCosAxis, which
 * turns a cosine and an axis into half-angle components.
 */
using System;
using UnityEngine;

namespace VRSketch4
{
	// This stores components as doubles, in case you want to save
	// absolute world coordinates in double precision.
	public struct Quaterniond
	{
		public readonly double x, y, z, w;
		private Quaterniond(double x, double y, double z, double w)
		{
			this.x = x;
			this.y = y;
			this.z = z;
			this.w = w;
		}

		/// <summary>
		/// Divides each component by the 4D length, e.g. (0,0,0,2) becomes (0,0,0,1); this keeps
		/// chained products from drifting off unit length.
		/// </summary>
		private static Quaterniond _Normalized(double x, double y, double z, double w)
		{
			double magnitude = System.Math.Sqrt(x * x + y * y + z * z + w * w);
			double factor = 1.0 / magnitude;
			return new Quaterniond(
				x * factor, y * factor, z * factor, w * factor);
		}

		/// <summary>
		/// Hamilton product; rotating a vector by the result applies b first and then a.
		/// </summary>
		public static Quaterniond operator *(Quaterniond a, Quaterniond b)
		{
			return _Normalized(
				a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
				a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
				a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
				a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z
			);
		}

		/// <summary>
		/// Expands the quaternion into a 3x3 rotation matrix; the doubled x, y, z give the factor 2
		/// in each entry. The formula assumes unit length, otherwise the point is also distorted.
		/// </summary>
		public static Vector3d operator *(Quaterniond rotation, Vector3d point)
		{
			double x = rotation.x * 2;
			double y = rotation.y * 2;
			double z = rotation.z * 2;
			double xx = rotation.x * x;
			double yy = rotation.y * y;
			double zz = rotation.z * z;
			double xy = rotation.x * y;
			double xz = rotation.x * z;
			double yz = rotation.y * z;
			double wx = rotation.w * x;
			double wy = rotation.w * y;
			double wz = rotation.w * z;
			return new Vector3d(
				(1.0 - (yy + zz)) * point.x + (xy - wz) * point.y + (xz + wy) * point.z,
				(xy + wz) * point.x + (1.0 - (xx + zz)) * point.y + (yz - wx) * point.z,
				(xz - wy) * point.x + (yz + wx) * point.y + (1.0 - (xx + yy)) * point.z);
		}

		/// <summary>
		/// Builds only the first matrix column, i.e. the rotated (1,0,0), without the other six
		/// terms.
		/// </summary>
		public Vector3d _MultiplyRight()
		{	// same as "rotation * right"
			double yy = y * 2;
			double zz = z * 2;
			double yyx = y * yy;
			double zzx = z * zz;
			double xyx = x * yy;
			double xzx = x * zz;
			double wyx = w * yy;
			double wzx = w * zz;
			return new Vector3d(1.0 - (yyx + zzx), xyx + wzx, xzx - wyx);
		}

		/// <summary>
		/// Second matrix column: the rotated (0,1,0).
		/// </summary>
		public Vector3d _MultiplyUp()
		{	// same as "rotation * up"
			double xx = x * 2f;
			double yy = y * 2f;
			double zz = z * 2f;
			double xxx = x * xx;
			double zzy = z * zz;
			double xyy = x * yy;
			double yzy = y * zz;
			double wxx = w * xx;
			double wzz = w * zz;
			return new Vector3d(xyy - wzz, 1.0 - (xxx + zzy), yzy + wxx);
		}

		/// <summary>
		/// Third matrix column: the rotated (0,0,1).
		/// </summary>
		public Vector3d _MultiplyForward()
		{	// same as "rotation * forward"
			double xx = x * 2f;
			double yy = y * 2f;
			double zz = z * 2f;
			double xxz = x * xx;
			double yyz = y * yy;
			double xyz = x * zz;
			double yzz = y * zz;
			double wxx = w * xx;
			double wyy = w * yy;
			return new Vector3d(xyz + wyy, yzz - wxx, 1.0 - (xxz + yyz));
		}

		public static Quaterniond AngleAxis(double angle, Vector3d axis)
		{
			// PI/360 turns degrees straight into the half angle in radians, e.g. 90 gives d = PI/4
			// and w ≈ 0.707; the axis length is cancelled by the division below.
			double d = angle * (System.Math.PI / 360);
			double magnitude = axis.magnitude;
			if (magnitude == 0.0)
				return identity;
			axis *= System.Math.Sin(d) / magnitude;
			return new Quaterniond(axis.x, axis.y, axis.z, System.Math.Cos(d));
		}

		public static double Dot(Quaterniond a, Quaterniond b)
		{
			return (a.x*b.x + a.y*b.y + a.z*b.z + a.w*b.w);
		}

		/// <summary>
		/// Equals the absolute value of Dot(this, identity): 1 means no rotation, values near 0
		/// mean nearly a half turn.
		/// </summary>
		public double DotIdentity()
		{
			return System.Math.Abs(w);
		}

		// FromToRotation, FromRotationCosAxis based on Eigen's Quaternion FromTwoVectors
		public static Quaterniond FromToRotation(Vector3d fromDirection, Vector3d toDirection)
		{
			// The cross product is used as the rotation axis; its length does not matter because
			// _FromRotationCosAxis rescales it.
			Vector3d axis = Vector3d.Cross(fromDirection, toDirection);
			if (axis.sqrMagnitude < 1e-16)
			{
				// Parallel directions, or a zero input, need no rotation.
				if (Vector3d.Dot(fromDirection, toDirection) > -1e-12)
					return identity;
				// Opposite directions: any axis perpendicular to fromDirection gives the half
				// turn, and taking the longer cross avoids a degenerate axis when fromDirection
				// lies along forward or up.
				Vector3d c1 = Vector3d.Cross(fromDirection, Vector3d.forward);
				Vector3d c2 = Vector3d.Cross(fromDirection, Vector3d.up);
				if (c1.sqrMagnitude > c2.sqrMagnitude)
					axis = c1;
				else
					axis = c2;
			}
			// Normalized so the dot product below is exactly the cosine of the angle.
			fromDirection = fromDirection.normalized;
			toDirection = toDirection.normalized;
			return _FromRotationCosAxis(Vector3d.Dot(fromDirection, toDirection), axis);
		}

		/// <summary>
		/// Uses sin(θ/2)=sqrt((1-cos θ)/2) and cos(θ/2)=sqrt((1+cos θ)/2); cos_angle 0 gives both ≈
		/// 0.707 (a quarter turn), cos_angle -1 gives w = 0 (a half turn).
		/// </summary>
		private static Quaterniond _FromRotationCosAxis(double cos_angle, Vector3d axis)
		{
			if (cos_angle >= 1.0)
			{	// no division by 'magnitude == 0': 'cos_angle >= 1.0' implies that
				// 'axis' is zero
				return identity;
			}
			// Rounding can push the dot slightly below -1, which would make the first square root
			// NaN.
			if (cos_angle < -1.0)
				cos_angle = -1.0;
			double sign_sin = System.Math.Sqrt((1.0 - cos_angle) * 0.5);
			double cos = System.Math.Sqrt((1.0 + cos_angle) * 0.5);
			axis *= sign_sin / axis.magnitude;
			return new Quaterniond(axis.x, axis.y, axis.z, cos);
		}

		// rotation that maps "fromDirection" onto "toDirection" with an
		// additional constraint that it maps 'axis' onto itself.
		public static Quaterniond FromToRotationAlongAxis(
			Vector3d fromDirection, Vector3d toDirection, Vector3d axis)
		{
			fromDirection = fromDirection.normalized;
			toDirection = toDirection.normalized;
			// make it mapping 'axis' onto itself
			if (Vector3d.Dot(axis, Vector3d.Cross(fromDirection, toDirection)) < 0.0)
				axis = -axis;
			// The angle comes only from the unsigned cosine, so the turning direction is carried
			// entirely by the sign of the axis chosen above.
			return _FromRotationCosAxis(Vector3d.Dot(fromDirection, toDirection), axis);
		}
		
		/// <summary>
		/// Conjugate; this equals the inverse only for unit-length quaternions.
		/// </summary>
		public static Quaterniond Inverse(Quaterniond rotation)
		{
			return new Quaterniond(-rotation.x, -rotation.y, -rotation.z, rotation.w);
		}

		public static Quaterniond SlerpUnclamped(Quaterniond a, Quaterniond b, double t)
		{
			double d = Dot(a, b);
			// q and -q give the same rotation; flipping a makes the interpolation take the shorter
			// arc.
			if (d < 0.0)
			{
				a = new Quaterniond(-a.x, -a.y, -a.z, -a.w);
				d = -d;
			}
			double ratio_a, ratio_b;
			const double DOT_FOR_SLERP = 0.9995;
			// For nearly equal inputs sin(omega) is close to zero and the slerp weights would
			// divide by it.
			if (d > DOT_FOR_SLERP)
			{
				// Use linear interpolation instead.
				ratio_a = 1.0 - t;
				ratio_b = t;
			}
			else
			{
				// t is not clamped, so values outside 0..1 extrapolate along the arc.
				double omega = System.Math.Acos(d);
				double omega2 = omega * t;
				ratio_b = System.Math.Sin(omega2) / System.Math.Sin(omega);
				// Equivalent to sin((1-t)·omega)/sin(omega), written with the already computed
				// ratio_b.
				ratio_a = System.Math.Cos(omega2) - d * ratio_b;
			}
			return _Normalized(
				ratio_a * a.x + ratio_b * b.x,
				ratio_a * a.y + ratio_b * b.y,
				ratio_a * a.z + ratio_b * b.z,
				ratio_a * a.w + ratio_b * b.w
			);
		}


		public static readonly Quaterniond identity = new Quaterniond(0.0, 0.0, 0.0, 1.0);

		public readonly void ToAngleAxis(out double angle, out Vector3d axis)
		{
			Vector3d a = new Vector3d(x, y, z);
			// atan2 of the vector length and w gives the half angle in 0..PI, so angle lies in
			// 0..360 degrees; identity yields angle 0 and, since its sine is 0, a zero axis.
			double halfAngle = System.Math.Atan2(a.magnitude, w);
			angle = halfAngle * (2 * 360 / (2 * System.Math.PI));
			double sin = System.Math.Sin(halfAngle);
			if (System.Math.Abs(sin) < 1e-10)
				axis = Vector3d.zero;
			else
				axis = a / sin;
		}

		public override string ToString()
		{
			double angle;
			Vector3d axis;
			ToAngleAxis(out angle, out axis);
			return string.Format("Q(angle={0:F1}, axis={1:F2},{2:F2},{3:F2})",
				angle, axis.x, axis.y, axis.z);
		}

		// TryLookRotation based on Eigen's Quaternion setFromTwoVectors
		public static bool TryLookRotation(Vector3d direction, double epsilon, out Quaterniond result)
		{
			if (!TryLookRotationHorizontal(direction, epsilon, out result))
				return false;
			// _y is the sine of the elevation and _z its cosine; Max absorbs slightly negative
			// rounding. E.g. direction (1,1,0) gives _y = _z ≈ 0.707, a 45 degree tilt.
			double _y = direction.y / direction.magnitude;
			double _z = System.Math.Sqrt(System.Math.Max(1.0 - _y * _y, 0.0));
			Quaterniond q = Quaterniond.FromToRotationAlongAxis(Vector3d.forward,
				new Vector3d(0, _y, _z), Vector3d.right);
			// Multiplying on the right applies the tilt in the already yawed frame.
			result = result * q;
			return true;
		}
		
		public static bool TryLookRotationHorizontal(Vector3d direction, double epsilon, out Quaterniond result)
		{
			Vector3d horizontal_direction = direction;
			horizontal_direction.y = 0;
			// Compared squared against epsilon squared, avoiding a square root; a nearly vertical
			// direction fails with identity.
			if (horizontal_direction.sqrMagnitude < epsilon * epsilon)
			{
				result = Quaterniond.identity;
				return false;
			}
			// Up is kept fixed, so the result is a pure yaw.
			result = FromToRotationAlongAxis(Vector3d.forward, 
				horizontal_direction, Vector3d.up);
			return true;
		}
	}
}

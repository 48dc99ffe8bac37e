// Stand-in for RhinoCommon's Rhino.Geometry points and vectors (Point3d, Point3f, Vector3d, Vector3f, Point2f):
// plain structs with RhinoCommon's documented arithmetic and conversions.
using System;

namespace Rhino.Geometry
{
    public struct Point3d
    {
        public double X, Y, Z;
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        /// <summary>
        /// This stub checks only that the coordinates are finite. RhinoCommon also rejects
        /// coordinates equal to RhinoMath.UnsetValue, so Point3d.Unset counts as valid here.
        /// </summary>
        public bool IsValid => double.IsFinite(X) && double.IsFinite(Y) && double.IsFinite(Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public override bool Equals(object obj) => obj is Point3d p && p == this;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => $"{X},{Y},{Z}";
    }

    public struct Point3f
    {
        public float X, Y, Z;
        public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static Vector3f operator -(Point3f a, Point3f b) => new Vector3f(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3f operator +(Point3f a, Vector3f b) => new Point3f(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static implicit operator Point3d(Point3f p) => new Point3d(p.X, p.Y, p.Z);
        public static bool operator ==(Point3f a, Point3f b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3f a, Point3f b) => !(a == b);
        public override bool Equals(object obj) => obj is Point3f p && p == this;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => $"{X},{Y},{Z}";
    }

    public struct Vector3d
    {
        public double X, Y, Z;
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static implicit operator Vector3d(Vector3f v) => new Vector3d(v.X, v.Y, v.Z);
        public override string ToString() => $"{X},{Y},{Z}";
    }

    public struct Vector3f
    {
        public float X, Y, Z;
        public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public float SquareLength => X * X + Y * Y + Z * Z;
        public float Length => MathF.Sqrt(SquareLength);
        public static Vector3f CrossProduct(Vector3f a, Vector3f b) =>
            new Vector3f(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        /// <summary>Scales this vector to length 1; false (and unchanged) for a zero vector.</summary>
        public bool Unitize()
        {
            float len = Length;
            if (!(len > 0)) return false;
            X /= len; Y /= len; Z /= len;
            return true;
        }
        public override string ToString() => $"{X},{Y},{Z}";
    }

    public struct Point2f
    {
        public float X, Y;
        public Point2f(float x, float y) { X = x; Y = y; }
        public override string ToString() => $"{X},{Y}";
    }
}

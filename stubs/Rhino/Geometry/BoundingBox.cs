// Stand-in for RhinoCommon's Rhino.Geometry.BoundingBox: an axis-aligned box, with RhinoCommon's documented semantics
// (Empty is an invalid box with Min.X > Max.X; Union with an invalid box keeps the other one).
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    public struct BoundingBox
    {
        public Point3d Min, Max;
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
        public BoundingBox(IEnumerable<Point3d> points)
        {
            this = Empty;
            foreach (var p in points)
                Union(p);
        }

        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));
        public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;

        /// <summary>The surface area of the box (0 for an invalid box).</summary>
        public double Area
        {
            get
            {
                if (!IsValid) return 0;
                double dx = Max.X - Min.X, dy = Max.Y - Min.Y, dz = Max.Z - Min.Z;
                return 2 * (dx * dy + dy * dz + dz * dx);
            }
        }

        public void Union(Point3d p)
        {
            if (!IsValid) { Min = Max = p; return; }
            Min = new Point3d(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z));
            Max = new Point3d(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z));
        }

        public void Union(BoundingBox other)
        {
            if (!other.IsValid) return;
            if (!IsValid) { this = other; return; }
            Union(other.Min);
            Union(other.Max);
        }

        /// <summary>Replaces the box by the box around its 8 transformed corners.</summary>
        public bool Transform(Transform xform)
        {
            if (!IsValid) return false;
            var box = Empty;
            for (int i = 0; i < 8; i++)
                box.Union(xform * new Point3d((i & 1) == 0 ? Min.X : Max.X, (i & 2) == 0 ? Min.Y : Max.Y, (i & 4) == 0 ? Min.Z : Max.Z));
            this = box;
            return true;
        }
    }
}

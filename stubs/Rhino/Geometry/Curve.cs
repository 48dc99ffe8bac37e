// Stand-in for RhinoCommon's geometry bases and curves: Rhino.Geometry.GeometryBase, Curve, PolylineCurve, Polyline,
// and Rhino.Collections.Point3dList, with RhinoCommon's documented semantics (the only curves here are polylines).
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Collections;

namespace Rhino.Collections
{
    public class Point3dList : List<Rhino.Geometry.Point3d>
    {
        public Point3dList() { }
        public Point3dList(IEnumerable<Rhino.Geometry.Point3d> points) : base(points) { }
    }
}

namespace Rhino.Geometry
{
    public abstract class GeometryBase : IDisposable
    {
        public virtual bool IsValid => true;
        public abstract BoundingBox GetBoundingBox(bool accurate);
        public abstract bool Transform(Transform xform);
        public void Dispose() { }
    }

    public class Polyline : Point3dList
    {
        public Polyline() { }
        public Polyline(IEnumerable<Point3d> points) : base(points) { }

        /// <summary>At least one segment, valid points and no zero-length segment.</summary>
        public bool IsValid => Count >= 2 && this.All(p => p.IsValid) && Enumerable.Range(1, Count - 1).All(i => this[i] != this[i - 1]);
    }

    public abstract class Curve : GeometryBase
    {
        public abstract bool TryGetPolyline(out Polyline polyline);

        /// <summary>A polyline approximation of the curve (a copy for a polyline curve).</summary>
        public virtual PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumLength, double maximumLength) =>
            TryGetPolyline(out var polyline) ? new PolylineCurve(polyline) : null;
    }

    public class PolylineCurve : Curve
    {
        readonly Polyline polyline;
        public PolylineCurve(IEnumerable<Point3d> points) { polyline = new Polyline(points); }

        public override bool IsValid => polyline.IsValid;
        public Polyline ToPolyline() => new Polyline(polyline);
        public override bool TryGetPolyline(out Polyline polyline) { polyline = ToPolyline(); return true; }
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(polyline);

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < polyline.Count; i++)
                polyline[i] = xform * polyline[i];
            return true;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using BVH;
using UnityEngine;
using VRSketch4;
using VRSketch4.AffineSpace;
using Xunit;
using Plane = VRSketch4.AffineSpace.Plane;

namespace VRSketch.Tests
{
    public class GeometryTests
    {
        /// <summary>
        /// Tolerance is an absolute Euclidean distance, so the default 1e-9 only suits coordinates
        /// of a few units.
        /// </summary>
        static void Near(Vector3d expected, Vector3d actual, double eps = 1e-9)
        {
            Assert.True(Vector3d.Distance(expected, actual) < eps, $"expected {expected}, got {actual}");
        }

        static readonly Vector3d X = Vector3d.right, Y = Vector3d.up, Z = Vector3d.forward;

        // ---------- affine subspaces ----------

        [Fact]
        public void Intersections_PlaneLinePoint()
        {
            // plane y=2 with a slanted line -> the point where the line crosses it
            AffineSubspace s = Plane.FromPointAndNormal(new Vector3d(5, 2, 7), Y);
            // The line starts at y=0 and rises one unit in z per unit in y, so it reaches y=2 at
            // (1, 2, 2).
            Assert.True(AffineSubspace.TryIntersect(ref s, new Line(new Vector3d(1, 0, 0), new Vector3d(0, 1, 1).normalized)));
            Near(new Vector3d(1, 2, 2), ((SinglePoint)s).position);

            // two planes -> their common line
            var line = Plane.FromPointAndNormal(new Vector3d(3, 0, 0), X).Intersect(Plane.FromPointAndNormal(new Vector3d(0, 0, -1), Z));
            // The planes x=3 and z=-1 meet in the vertical line x=3, z=-1, so any y lies on it.
            Assert.Equal(1, line.Dimension());
            Assert.True(line.Contains(new Vector3d(3, 10, -1)) && line.Contains(new Vector3d(3, -4, -1)));

            // crossing lines -> a point; the whole space leaves the other side unchanged
            AffineSubspace l = WholeSpace.singleton;
            Assert.True(AffineSubspace.TryIntersect(ref l, new Line(new Vector3d(0, 1, 0), X)));
            // The first step turns the whole space into the line y=1. Starting at (2,-1,0) and
            // moving along (1,1,0), y reaches 1 after two units in x, at (4, 1, 0).
            Assert.True(AffineSubspace.TryIntersect(ref l, new Line(new Vector3d(2, -1, 0), (X + Y).normalized)));
            Near(new Vector3d(4, 1, 0), ((SinglePoint)l).position);

            // a line inside a plane is kept as it is
            var inside = new Line(new Vector3d(0, 2, 0), X);
            // The test requires the very same line instance back, not an equal copy.
            Assert.Same(inside, Plane.FromPointAndNormal(new Vector3d(5, 2, 5), Y).Intersect(inside));
        }

        [Fact]
        public void Intersections_ParallelAndDegenerateAreEmpty()
        {
            // Every pair is disjoint. The last one is off by only 0.001, so the containment
            // tolerance must be finer than that.
            var cases = new (AffineSubspace, AffineSubspace)[] {
                (Plane.FromPointAndNormal(Vector3d.zero, Y), Plane.FromPointAndNormal(new Vector3d(0, 1, 0), -Y)),   // parallel planes
                (Plane.FromPointAndNormal(Vector3d.zero, Y), new Line(new Vector3d(0, 1, 0), X)),                    // line parallel to plane
                (new Line(Vector3d.zero, X), new Line(new Vector3d(0, 1, 0), X)),                                    // parallel lines
                (new Line(Vector3d.zero, X), new Line(new Vector3d(0, 1, 0), Z)),                                    // skew lines
                (new Line(Vector3d.zero, X), new SinglePoint(new Vector3d(1, 0.001, 0))),                            // point off the line
            };
            foreach (var (a, b) in cases)
            {
                AffineSubspace s = a;
                // A failed TryIntersect must leave the ref argument untouched. Intersect is
                // checked in the opposite order and must throw.
                Assert.False(AffineSubspace.TryIntersect(ref s, b));
                Assert.Same(a, s);
                Assert.Throws<EmptyIntersection>(() => b.Intersect(a));
            }
            // the same plane given with the opposite normal is not empty
            AffineSubspace p = Plane.FromPointAndNormal(new Vector3d(0, 1, 0), Y);
            // Opposite normals on the same plane y=1 still count as one plane, so the result stays
            // two-dimensional.
            Assert.True(AffineSubspace.TryIntersect(ref p, Plane.FromPointAndNormal(new Vector3d(3, 1, 3), -Y)));
            Assert.Equal(2, p.Dimension());
        }

        [Fact]
        public void Projections_DistancesAndUnions()
        {
            // The normal (0,0,5) becomes (0,0,1), giving the plane z=2. The point at z=-3 lies 5
            // below it and projects to (1, 2, 2).
            var plane = Plane.FromPointAndNormal(new Vector3d(0, 0, 2), new Vector3d(0, 0, 5));   // normal gets normalized
            Near(new Vector3d(1, 2, 2), plane.ProjectPointInside(new Vector3d(1, 2, -3)));
            Assert.Equal(-5, plane.SignedDistanceToPoint(new Vector3d(1, 2, -3)), 9);
            Assert.Equal(5, plane.AbsoluteDistanceToPoint(new Vector3d(1, 2, -3)), 9);
            Near(new Vector3d(3, 0, 0), new Line(Vector3d.zero, X).ProjectPointInside(new Vector3d(3, 4, 5)));

            // the coordinate along a unit axis (as the rectangle tool snaps it), read and set
            var v = new Vector3d(1, 2, 3);
            // The component along u=(1,1,0)/√2 is 3/√2. Removing 3/√2·u = (1.5, 1.5, 0) leaves
            // (-0.5, 0.5, 3).
            v[(X + Y).normalized] = 0;
            Near(new Vector3d(-0.5, 0.5, 3), v);
            Assert.Equal(3, v[Z], 12);

            // union of points: collinear -> line, coplanar -> plane, then the whole space; none -> null
            Assert.Null(AffineSubspace.UnionOfPoints(new Vector3d[0]));
            Assert.Equal(1, AffineSubspace.UnionOfPoints(new[] { X, 2 * X, 5 * X }).Dimension());
            // The four points lie in y=0. The sign of the normal is not fixed, so it is flipped up
            // before comparing.
            var pl = AffineSubspace.UnionOfPoints(new[] { Vector3d.zero, X, Z, X + Z });
            Assert.Equal(2, pl.Dimension());
            Near(Y, ((Plane)pl).normal.y > 0 ? ((Plane)pl).normal : -((Plane)pl).normal);
            // Adding a point off the plane yields the shared whole-space instance.
            Assert.Same(WholeSpace.singleton, pl.UnionPoint(Y));

            // projecting a line into another: perpendicular -> a point, slanted -> the line itself
            var axis = new Line(Vector3d.zero, X);
            // A line along z through (2,3,0) collapses onto the x axis at the single point (2, 0,
            // 0).
            Assert.Equal(0, axis.ProjectSubspaceInside(new Line(new Vector3d(2, 3, 0), Z)).Dimension());
            Assert.True(axis.ProjectSubspaceInside(new Line(Vector3d.zero, (X + Y).normalized)).SameAs(axis));
            Assert.True(Plane.FromPointAndNormal(Vector3d.zero, Y).Contains(new Line(new Vector3d(0, 0, 1), X)));
            Assert.False(new Line(Vector3d.zero, X).Contains(Plane.FromPointAndNormal(Vector3d.zero, Y)));

            // the point of the line at distance 5 from (0,3,0), on the side of the given point
            Near(new Vector3d(-4, 0, 0), axis.AdjustAtDistance(new Vector3d(0, 3, 0), new Vector3d(-1, 0, 0), 5).Value);
            // The axis is 3 away from (0,3,0), so no point on it lies at distance 2 and the result
            // is null.
            Assert.Null(axis.AdjustAtDistance(new Vector3d(0, 3, 0), Vector3d.zero, 2));

            // a plane flattened by a transform becomes a line, which can grow back to a plane containing it
            var flatten = Matrix4x4d.GetTranslationScalingMatrix(Vector3d.zero, new Vector3d(1, 0, 1));
            var flat = Plane.FromPointAndNormal(Vector3d.zero, Z).Transform(flatten);
            Assert.Equal(1, flat.Dimension());
            Assert.True(flat.GrowRandomlyToPlane().Contains(flat));
            // through a mirror, a plane's positive side stays on the image of its positive side
            var mirror = Matrix4x4d.GetTranslationScalingMatrix(new Vector3d(0, 0, 3), new Vector3d(1, 1, -1));
            var mirrored = (Plane)Plane.FromPointAndNormal(Vector3d.zero, (Y + Z).normalized).Transform(mirror);
            // (0,1,1) lies √2 ≈ 1.41 on the positive side. The mirror keeps distances, so anything
            // above 1 proves the sign survived.
            Assert.True(mirrored.SignedDistanceToPoint(mirror.MultiplyPoint(new Vector3d(0, 1, 1))) > 1);

            // the engine mesh helper grows flat point sets into a volume through these unions
            Assert.Equal(12, MeshMaker.InflatedFromSetOfPoints(new List<Vector3> { Vector3.zero, Vector3.right, 2 * Vector3.right }).vertices.Length);
            Assert.Equal(9, MeshMaker.InflatedFromSetOfPoints(new List<Vector3> { Vector3.zero, Vector3.right, Vector3.forward, Vector3.one - Vector3.up }).vertices.Length);

            // clipping a polygon to the positive side of a plane
            var clipped = Plane.FromPointAndNormal(new Vector3d(0.5, 0, 0), X).BoundaryInHalfSpace(new[] { Vector3d.zero, X, X + Z, Z }).ToList();
            Assert.Equal(4, clipped.Count);
            Assert.All(clipped, v => Assert.True(v.x >= 0.5 - 1e-12));

            // orthogonal subspace, and the closest point between two lines
            Assert.True(axis.Orthogonal(new Vector3d(7, 0, 0)).SameAs(Plane.FromPointAndNormal(new Vector3d(7, 1, 1), X)));
            Assert.Equal(4, axis.PointAlongLineClosestTo(new Line(new Vector3d(4, 1, 1), Y)), 9);
            // A line parallel to the axis has no single closest point, so the result is NaN.
            Assert.True(double.IsNaN(axis.PointAlongLineClosestTo(new Line(Y, X))));
        }

        [Fact]
        public void FaceArea_IsTheLoopsAreaLessItsHoles()
        {
            // a face of 1 m x 0.5 m in the plane y=0, and the same with a hole of 0.5 m x 0.2 m
            var plane = Plane.FromPointAndNormal(Vector3d.zero, Y);
            // 1 × 0.5 = 0.5 for the outer loop. The hole takes away 0.5 × 0.2 = 0.1, leaving 0.4.
            var loop = new FaceDefinition.Loop(new[] { Vector3d.zero, Z * 0.5, X + Z * 0.5, X });
            Assert.Equal(0.5, new FaceDefinition(1, loop, null, plane, null, null).FaceArea(), 9);
            var hole = new FaceDefinition.Loop(new[] { X * 0.2 + Z * 0.1, X * 0.7 + Z * 0.1, X * 0.7 + Z * 0.3, X * 0.2 + Z * 0.3 });
            Assert.Equal(0.4, new FaceDefinition(1, loop, new[] { hole }, plane, null, null).FaceArea(), 9);
        }

        // ---------- matrices ----------

        [Fact]
        public void Matrix_InverseAndPointTransforms()
        {
            var rot = Quaterniond.AngleAxis(90, Y);
            // Applied right to left, the scale acts first, then the rotation, then the
            // translation.
            var m = Matrix4x4d.GetTranslationRotationMatrix(new Vector3d(1, 2, 3), rot)
                  * Matrix4x4d.GetTranslationScalingMatrix(Vector3d.zero, new Vector3d(2, 2, 2));
            // X scales to (2,0,0), rotates 90° about y to (0,0,-2), and shifts by (1,2,3) to
            // (1,2,1). MultiplyVector skips the shift.
            Near(new Vector3d(1, 2, 1), m.MultiplyPoint(X));     // scale 2, rotate x to -z, translate
            Near(new Vector3d(0, 0, -2), m.MultiplyVector(X));
            var p = new Vector3d(0.3, -7, 11);
            Near(p, Matrix4x4d.Inverse(m).MultiplyPoint(m.MultiplyPoint(p)));

            // a general (not affine) matrix, as the UV solver inverts
            var g = new Matrix4x4d { m00 = 1, m01 = 2, m02 = 0, m03 = 1, m10 = 1, m11 = 0, m12 = 3, m13 = 0,
                                     m20 = 1, m21 = 1, m22 = 1, m23 = 4, m30 = 1, m31 = 5, m32 = 0, m33 = 2 };
            // The bottom row (1,5,0,2) is not (0,0,0,1), so the full 4×4 inverse is exercised
            // rather than an affine shortcut.
            var gi = g * Matrix4x4d.Inverse(g);
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    Assert.Equal(i == j ? 1.0 : 0.0, gi[i, j], 9);

            // to and from the engine's matrix, and the parts extracted for a Transform
            var back = (Matrix4x4d)(Matrix4x4)m;
            Near(m.MultiplyPoint(p), back.MultiplyPoint(p), 1e-4);
            Assert.Equal(new Vector3(1, 2, 3), m.ExtractPosition());
            Assert.Equal(2f, m.ExtractScale().x, 5);
            // Scale is removed, and the 90° turn about y sends forward to +x.
            var fwd = m.ExtractRotation() * Vector3.forward;
            Assert.True((fwd - new Vector3(1, 0, 0)).magnitude < 1e-5f);

            // the engine-side oriented box built from this matrix matches the one built from the float matrix
            var bounds = new Bounds(new Vector3(1, 1, 1), new Vector3(2, 4, 6));
            var nab = new NotAlignedBounds(bounds, m);
            var nabf = new NotAlignedBounds(bounds, (Matrix4x4)m);
            Assert.True((nab.center - nabf.center).magnitude < 1e-4f && (nab.dz - nabf.dz).magnitude < 1e-4f);
            Assert.True(nab.Contains((Vector3)m.MultiplyPoint(new Vector3d(1.9, -0.9, 3.9))));
            Assert.False(nab.Contains((Vector3)m.MultiplyPoint(new Vector3d(2.1, 0, 0))));

            // orthogonalized: unit orthogonal axes, same translation and x direction
            var skew = Matrix4x4d.GetMatrixFrom3x3(2 * X, X + Y, 3 * Z);
            skew.m03 = 5;
            var o = Matrix4x4d.Orthogonalized(skew);
            Near(new Vector3d(6, 1, 0), o.MultiplyPoint(X + Y));
            Assert.True(o != skew && Matrix4x4d.Orthogonalized(Matrix4x4d.identity) == Matrix4x4d.identity);
        }

        // ---------- BVH ----------

        class Leaf : BVHNodeBase
        {
            public Vector3 p;
            /// <summary>
            /// A leaf's box has zero size, placed at its point.
            /// </summary>
            public Leaf(Vector3 p) { this.p = p; bbox = new BBox(p, p); }
        }

        /// <summary>
        /// The fixed seed makes the tree and the expected order repeat. 100 leaves go in one at a
        /// time and the other 200 through the batch adder.
        /// </summary>
        static List<Leaf> MakeTree(out BVH.BVH tree)
        {
            var rnd = new System.Random(4);
            var leaves = Enumerable.Range(0, 300).Select(_ => new Leaf(new Vector3(
                (float)rnd.NextDouble() * 10, (float)rnd.NextDouble() * 10, (float)rnd.NextDouble() * 10))).ToList();
            tree = new BVH.BVH();
            foreach (var leaf in leaves.Take(100))
                tree.AddObject(leaf);
            // The adder is asked for 201 items and the last one is null. The tests below still
            // expect exactly the 300 leaves.
            new BVH.BVH.ObjectsAdder(tree).AddObjects(201, i => i < 200 ? leaves[100 + i] : null);
            return leaves;
        }

        /// <summary>
        /// Both the cutoff and the returned values are squared distances. For an inner node the
        /// value is the distance to its box, which never exceeds the distance to any leaf inside.
        /// </summary>
        static BVHNodeBase Nearest(BVH.BVH tree, Vector3 q, float max2, List<BVHNodeBase> opened = null)
        {
            return tree.Locate(max2, (node, current) => {
                opened?.Add(node);
                return node is Leaf leaf ? (leaf.p - q).sqrMagnitude : node.bbox.SqrDistance(q);
            });
        }

        [Fact]
        public void Bvh_LocateReturnsTheNearest()
        {
            var leaves = MakeTree(out var tree);
            var q = new Vector3(5, 5, 5);
            var expected = leaves.OrderBy(l => (l.p - q).sqrMagnitude).ToList();
            var opened = new List<BVHNodeBase>();
            Assert.Same(expected[0], Nearest(tree, q, float.MaxValue, opened));
            // Visiting fewer nodes than there are leaves shows whole subtrees were skipped.
            Assert.True(opened.Count < leaves.Count, "the search should prune far nodes");

            // nothing within the maximum distance -> null
            Assert.Null(Nearest(tree, new Vector3(50, 50, 50), 1f));

            // after removing the nearest one, the next one is found; bounds cover every leaf
            tree.RemoveObject(expected[0]);
            tree.RemoveObject(expected[0]);   // twice: no effect
            Assert.Same(expected[1], Nearest(tree, q, float.MaxValue));
            Assert.All(leaves.Skip(1), l => Assert.True(tree.GetBounds().Value.Contains(l.p)));
            foreach (var l in expected.Skip(3))
                tree.RemoveObject(l);
            // Only expected[1] and expected[2] remain, so the bounds must shrink exactly to their
            // union.
            Assert.Equal(BBox.Union(expected[1].p, expected[2].p), tree.GetBounds().Value);   // shrunk to the last two
            tree.RemoveObject(expected[1]);
            tree.RemoveObject(expected[2]);
            Assert.Null(tree.GetBounds());
            Assert.Null(Nearest(tree, q, float.MaxValue));
        }

        [Fact]
        public void Bvh_LocateSelectReturnsTheSelectedNodes()
        {
            var leaves = MakeTree(out var tree);
            var box = new BBox(new Vector3(2, 2, 2), new Vector3(4, 6, 5));
            var selected = new List<Leaf>();
            // Returning true descends into a node. Leaves return false since they have no
            // children.
            tree.LocateSelect(node => {
                if (node is Leaf leaf)
                {
                    if (box.Contains(leaf.p))
                        selected.Add(leaf);
                    return false;
                }
                return node.bbox.Touches(box);
            });
            // Sorting both sides by hash code compares them as sets.
            Assert.Equal(leaves.Where(l => box.Contains(l.p)).OrderBy(l => l.GetHashCode()),
                         selected.OrderBy(l => l.GetHashCode()));
            Assert.NotEmpty(selected);

            // the interruptible walk stops at the first null
            int seen = 0;
            // Returning null ends the whole walk, so only the first leaf reached is counted.
            tree.LocateSelect(new BVH.BVH.SelectNodeInterruptible(node => {
                if (node is Leaf) { seen++; return null; }
                return true;
            }));
            Assert.Equal(1, seen);
        }
    }
}

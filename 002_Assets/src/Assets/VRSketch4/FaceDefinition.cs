/*
 * Holds the geometry records for entities. SymEdge is an undirected segment key.
 * FaceEdgeDefinition is the shared contract. FaceDefinition is a planar polygon with optional hole
 * loops, per-edge flag bytes, UV frames and an optional custom triangle mesh. EdgeDefinition and
 * EdgeCurveDefinition are single segments, and TextDefinition holds text. Most face walks visit
 * the outer loop first, then each hole in array order, and close every loop by pairing its last
 * vertex with its first. Two-dimensional queries such as point-in-polygon and plane reduction
 * project onto ortho_x and ortho_y, which the constructor derives from the loop and the plane
 * normal. Anything that changes the loop or plane must recompute those axes, as TransformFaceEdge
 * does.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VRSketch4 {

/// <summary>
/// An undirected segment: (a,b) and (b,a) compare equal, and coordinates must match exactly.
/// </summary>
public struct SymEdge : IEquatable<SymEdge>
{
    public readonly Vector3d v1, v2;

    public SymEdge(Vector3d v1, Vector3d v2)
    {
        this.v1 = v1;
        this.v2 = v2;
    }

    public override int GetHashCode()
    {
        // Addition is commutative, so the reversed edge hashes the same. This keeps the hash
        // consistent with the orientation-free Equals.
        return v1.GetHashCode() + v2.GetHashCode();
    }

    public override bool Equals(object obj)
    {
        return obj is SymEdge && Equals((SymEdge)obj);
    }

    public bool Equals(SymEdge other)
    {
        return ((other.v1 == v1 && other.v2 == v2) ||
                (other.v1 == v2 && other.v2 == v1));
    }

    public SymEdge Reverse()
    {
        return new SymEdge(v2, v1);
    }
}

public abstract class FaceEdgeDefinition
{
    public int entity_id;

    public abstract IEnumerable<Vector3d> EnumVertices();
    public abstract IEnumerable<SymEdge> EnumEdges();
    public abstract bool ContainsVertex(Vector3d vertex);
    public abstract bool ContainsEdge(SymEdge edge);
    public abstract bool ContainsApproxEdge(SymEdge edge);
    public abstract bool EdgeIsPartOfCurve(SymEdge edge);
    public abstract void AddBounds(ref BoundsBuilder builder);
    /// <summary>
    /// Receives both the transform and its inverse. Faces use the inverse to move their UV frames,
    /// while plain edges use only the transform.
    /// </summary>
    public abstract void TransformFaceEdge(ref Matrix4x4d transform,
                                           ref Matrix4x4d inverse);
}

/* The description of a face for its front side.  The back side might
 * have a different material (usually transparent).
 */
public class FaceDefinition : FaceEdgeDefinition
{
    /// <summary>
    /// The flag byte at index i describes the edge from vertex i to vertex i+1, wrapping from the
    /// last vertex to vertex 0. Bits may be combined, and a loop without a flag array has every
    /// flag clear.
    /// </summary>
    public struct Loop
    {                  /* coding for embedded edges.  By default edges */
        public const byte EDGE_SOFT = 1;   /* are not hidden, not soft, not bentcurve */
        public const byte EDGE_SMOOTH = 2;
        public const byte EDGE_CURVE = 4;
        private readonly Vector3d[] _vertices;
        private readonly byte[] _edges_hidden;     /* same array as _vertices. */
        private readonly Vector3[] _normals;       /* maybe null */

        public Loop(Vector3d[] vertices,
                    byte[] edges_hidden = null,
                    Vector3[] normals = null)
        {
            _vertices = vertices;
            _edges_hidden = edges_hidden;
            _normals = normals;
        }

        /// <summary>
        /// The new loop holds a reference to the same flag array. Normals are dropped, so the
        /// result reports HasCustomNormals as false.
        /// </summary>
        public static Loop TemporaryTransformedLoop(Loop loop, Matrix4x4d transform)
        {
            Vector3d[] new_vertices = new Vector3d[loop._vertices.Length];
            for (int index = 0; index < new_vertices.Length; index++)
                new_vertices[index] = transform.MultiplyPoint(loop._vertices[index]);
            return new Loop(new_vertices, loop._edges_hidden);    /* without normals */
        }

        public Vector3d this[int i] {
            get { return _vertices[i]; }
        }

        public int Length {
            get { return _vertices.Length; }
        }

        public bool EdgeHidden(int i)
        {
            // Tests the EDGE_SOFT bit. Loops without flags report no hidden edges.
            return _edges_hidden != null && (_edges_hidden[i] & EDGE_SOFT) != 0;
        }

        public bool EdgeSmooth(int i)
        {
            return _edges_hidden != null && (_edges_hidden[i] & EDGE_SMOOTH) != 0;
        }

        public bool EdgePartOfCurve(int i)
        {
            return _edges_hidden != null && (_edges_hidden[i] & EDGE_CURVE) != 0;
        }

        public bool HasCustomEdgeFlags { get { return _edges_hidden != null; } }
        public bool HasCustomNormals { get { return _normals != null; } }

        /// <summary>
        /// Requires HasCustomNormals, or _normals is null. A zero vector at a vertex means that
        /// vertex has no custom normal.
        /// </summary>
        public bool CustomNormal(int i, out Vector3 normal)
        {
            normal = _normals[i];
            return (normal != Vector3.zero);
        }

        public IEnumerable<Vector3d> EnumVertices()
        {
            return _vertices;
        }

        public IEnumerable<SymEdge> EnumEdges()
        {
            // Starting from the last vertex makes the first edge the closing one, so n vertices
            // yield n edges.
            Vector3d prev = _vertices[_vertices.Length - 1];
            for (int i = 0; i < _vertices.Length; i++)
            {
                var next = _vertices[i];
                yield return new SymEdge(prev, next);
                prev = next;
            }
        }
    };

    public Loop loop;
    public Loop[] holes;
    public AffineSpace.Plane plane;
    public Vector3 ortho_x, ortho_y;   /* orthogonal axis 'x' and 'y' in the
                                        * plane of the face. */
    public Vector3[] uv1;
    public Vector3[] uv2;
    public SourceMaterial mat1;    /* mat2 is for faces with two material sides */
    public SourceMaterial mat2;
    public CustomMesh custom_mesh;


    public FaceDefinition(int entity_id, Loop loop, Loop[] holes,
                          AffineSpace.Plane plane, SourceMaterial mat1, SourceMaterial mat2)
    {
        this.entity_id = entity_id;
        this.loop = loop;
        this.holes = holes;
        this.plane = plane;

        this.mat1 = mat1;
        this.mat2 = mat2;

        Vector3 normal = plane.normal;
        // Uses the chord from vertex 0 to the middle vertex as the x axis. For the square
        // (0,0,0),(1,0,0),(1,1,0),(0,1,0) with normal (0,0,1), the chord is (1,1,0), giving
        // ortho_x (0.707,0.707,0) and ortho_y (-0.707,0.707,0).
        ortho_x = loop[loop.Length >> 1] - loop[0];
        ortho_x = Vector3.ProjectOnPlane(ortho_x, normal);
        // A chord that is near zero or parallel to the normal falls back to a world axis. Choosing
        // Y only when |normal.y| < .5, and X otherwise, keeps the projected length of a unit
        // normal's complement above 0.5.
        if (ortho_x.sqrMagnitude < 1e-7)
        {
            if (Mathf.Abs(normal.y) < .5f)
                ortho_x = new Vector3(0, 1, 0);
            else
                ortho_x = new Vector3(1, 0, 0);
            ortho_x = Vector3.ProjectOnPlane(ortho_x, normal);
        }
        ortho_x = ortho_x.normalized;
        // normal × ortho_x completes an orthonormal in-plane basis, given a unit normal.
        ortho_y = Vector3.Cross(normal, ortho_x);
    }


    /* This applies the transformation 'transform' to all vertices of a copy
     * of the face and returns the transformed FaceDefinition, leaving 'fdef'
     * unchanged, while TransformFaceEdge() modifies the face in place.
     */

    public static FaceDefinition TemporaryTransformedFace(
        FaceDefinition fdef, Matrix4x4d transform)
    {
        var loop = Loop.TemporaryTransformedLoop(fdef.loop, transform);
        Loop[] holes = null;
        if (fdef.holes != null)
        {
            holes = new Loop[fdef.holes.Length];
            for (int j = 0; j < holes.Length; j++)
                holes[j] = Loop.TemporaryTransformedLoop(fdef.holes[j], transform);
        }
        var plane = fdef.plane.Transform(transform).GrowRandomlyToPlane();
        // The copy has entity_id 0 and no uv1, uv2 or custom_mesh. Its loops share the original
        // flag arrays but carry no normals.
        return new FaceDefinition(0, loop, holes, plane, fdef.mat1, fdef.mat2);
    }

    public override void TransformFaceEdge(ref Matrix4x4d transform,
                                           ref Matrix4x4d inverse)
    {
        // The holes array is overwritten element by element, so any other holder of that array
        // sees the change. The plane must be updated before the axes are rebuilt, because the
        // constructor reads both the loop and plane.normal.
        loop = Loop.TemporaryTransformedLoop(loop, transform);
        if (holes != null)
        {
            for (int j = 0; j < holes.Length; j++)
                holes[j] = Loop.TemporaryTransformedLoop(holes[j], transform);
        }
        plane = plane.Transform(transform).GrowRandomlyToPlane();
        // A throwaway face is built only to reuse the constructor's axis derivation.
        var axes = new FaceDefinition(0, loop, holes, plane, mat1, mat2);
        ortho_x = axes.ortho_x;
        ortho_y = axes.ortho_y;
        var new_uv1 = _TransformUV(uv1, ref inverse);
        var new_uv2 = _TransformUV(uv2, ref inverse);
        uv1 = new_uv1;
        uv2 = new_uv2;
    }

    /// <summary>
    /// uv[0] is an origin and uv[1..3] are axis vectors. They become columns of a 3x4 matrix A.
    /// Using A·T⁻¹ means a point moved by T maps to the same texture coordinate as before, since
    /// A·T⁻¹·(T·p) = A·p. Null or non-finite frames are returned unchanged. The output keeps the
    /// input order: origin first, then the three axes.
    /// </summary>
    static Vector3[] _TransformUV(Vector3[] uv, ref Matrix4x4d tr_inverse)
    {
        /* 'uv' is four Vector3 describing the coordinates of four important
         * points of a triangle; 'tr_inverse' is the inverse of the
         * transformation to apply to this triangle.
         */
        if (uv == null || !CheckFinite.IsFinite(uv[0]) || !CheckFinite.IsFinite(uv[1]) ||
            !CheckFinite.IsFinite(uv[2]) || !CheckFinite.IsFinite(uv[3]))
            return uv;

        Matrix4x4d a = new Matrix4x4d() {
            m00 = uv[1].x, m01 = uv[2].x, m02 = uv[3].x, m03 = uv[0].x,
            m10 = uv[1].y, m11 = uv[2].y, m12 = uv[3].y, m13 = uv[0].y,
            m20 = uv[1].z, m21 = uv[2].z, m22 = uv[3].z, m23 = uv[0].z
        };
        a *= tr_inverse;

        Vector3 uvX = new Vector3((float)a.m00, (float)a.m10, (float)a.m20);
        Vector3 uvY = new Vector3((float)a.m01, (float)a.m11, (float)a.m21);
        Vector3 uvZ = new Vector3((float)a.m02, (float)a.m12, (float)a.m22);
        Vector3 uvW = new Vector3((float)a.m03, (float)a.m13, (float)a.m23);
        return new Vector3[] { uvW, uvX, uvY, uvZ };
    }

    public override IEnumerable<SymEdge> EnumEdges()
    {
        Loop current_loop = loop;
        for (int loop_index = 0; ; loop_index++)
        {
            Vector3d prev = current_loop[current_loop.Length - 1];   /* last vertex of the loop */
            for (int i = 0; i < current_loop.Length; i++)
            {
                var next = current_loop[i];
                yield return new SymEdge(prev, next);
                prev = next;
            }

            // loop_index counts how many holes have been visited. Once it equals holes.Length,
            // every hole is done.
            if (holes == null || holes.Length == loop_index)
                break;
            current_loop = holes[loop_index];
        }
    }

    public IEnumerable<SymEdge> EnumHiddenEdges()
    {
        Loop current_loop = loop;
        for (int loop_index = 0; ; loop_index++)
        {
            // Loops without a flag array contribute no hidden edges.
            if (current_loop.HasCustomEdgeFlags)
            {
                int count = current_loop.Length;
                int prev_i = count - 1;
                for (int i = 0; i < count; i++)
                {
                    if (current_loop.EdgeHidden(prev_i))
                        yield return new SymEdge(current_loop[prev_i], current_loop[i]);
                    prev_i = i;
                }
            }
            if (holes == null || holes.Length == loop_index)
                break;
            current_loop = holes[loop_index];
        }
    }

    public IEnumerable<SymEdge> EnumNonHiddenEdges()
    {
        Loop current_loop = loop;
        for (int loop_index = 0; ; loop_index++)
        {
            int count = current_loop.Length;
            int prev_i = count - 1;
            for (int i = 0; i < count; i++)
            {
                // In loops without flags, EdgeHidden is false, so every edge is yielded.
                if (!current_loop.EdgeHidden(prev_i))
                    yield return new SymEdge(current_loop[prev_i], current_loop[i]);
                prev_i = i;
            }
            if (holes == null || holes.Length == loop_index)
                break;
            current_loop = holes[loop_index];
        }
    }

    public IEnumerable<SymEdge> EnumEdges(bool ignore_hidden_edges)
    {
        if (!ignore_hidden_edges)
            return EnumEdges();
        else
            return EnumNonHiddenEdges();
    }

    public bool EdgeIsSmooth(SymEdge edge)
    {
        Loop current_loop = loop;
        for (int loop_index = 0; ; loop_index++)
        {
            // Only loops carrying custom normals are searched. The first edge that matches in
            // either orientation decides the result, and no match gives false.
            if (current_loop.HasCustomNormals)
            {
                int count = current_loop.Length;
                int prev_i = count - 1;
                for (int i = 0; i < count; i++)
                {
                    Vector3d v1 = current_loop[prev_i];
                    Vector3d v2 = current_loop[i];
                    if ((edge.v1 == v1 && edge.v2 == v2) ||
                        (edge.v1 == v2 && edge.v2 == v1))
                        return current_loop.EdgeSmooth(prev_i);
                    prev_i = i;
                }
            }
            if (holes == null || holes.Length == loop_index)
                break;
            current_loop = holes[loop_index];
        }
        return false;
    }

    public override bool EdgeIsPartOfCurve(SymEdge edge)
    {
        Loop current_loop = loop;
        for (int loop_index = 0; ; loop_index++)
        {
            // Only loops with flag arrays are searched. The first match in either orientation
            // decides the result, and no match gives false.
            if (current_loop.HasCustomEdgeFlags)
            {
                int count = current_loop.Length;
                int prev_i = count - 1;
                for (int i = 0; i < count; i++)
                {
                    Vector3d v1 = current_loop[prev_i];
                    Vector3d v2 = current_loop[i];
                    if ((edge.v1 == v1 && edge.v2 == v2) ||
                        (edge.v1 == v2 && edge.v2 == v1))
                        return current_loop.EdgePartOfCurve(prev_i);
                    prev_i = i;
                }
            }
            if (holes == null || holes.Length == loop_index)
                break;
            current_loop = holes[loop_index];
        }
        return false;
    }

    /// <summary>
    /// Yields every corner twice, once forward and once reversed, so each loop gives 2n triplets
    /// and needs at least two vertices. For loop A,B,C the first pair is (B,C,A) and (A,C,B).
    /// </summary>
    public IEnumerable<VertexTriplet> EnumBiDirVertexTriplets()
    {
        Loop current_loop = loop;
        for (int loop_index = 0; ; loop_index++)
        {
            Vector3d pprev = current_loop[current_loop.Length - 2]; /* next-previous vertex of the loop */
            Vector3d prev = current_loop[current_loop.Length - 1]; /* previous vertex of the loop */
            for (int i = 0; i < current_loop.Length; i++)
            {
                var next = current_loop[i];        /* next vertex */
                yield return new VertexTriplet { v1 = pprev, v2 = prev, v3 = next };
                yield return new VertexTriplet { v3 = pprev, v2 = prev, v1 = next };
                pprev = prev;
                prev = next;
            }
            if (holes == null || holes.Length == loop_index)
                break;
            current_loop = holes[loop_index];
        }
    }

    public Vector2 ReduceOnPlane(Vector3 point)
    {
        // Gives coordinates along ortho_x and ortho_y. Any component along the normal is dropped.
        return new Vector2(Vector3.Dot(point, ortho_x), Vector3.Dot(point, ortho_y));
    }

    public Vector2[] ReduceOnPlane(Loop points)
    {
        Vector2[] result = new Vector2[points.Length];
        for (int index = 0; index < points.Length; ++index)
            result[index] = this.ReduceOnPlane(points[index]);

        /*** floating-point workaround: the first and middle points should
             share the same 'y', but sometimes don't exactly ***/
        if (result.Length >= 2 && Mathf.Abs(result[0].y - result[result.Length >> 1].y) < 1e-6)
            result[result.Length >> 1].y = result[0].y;

        return result;
    }

    public Vector3 UnreduceFromPlane(Vector2 point)
    {
        // Rebuilds a 3D point from in-plane coordinates by adding -normal·distance. That offset is
        // the plane point nearest the origin when plane points satisfy dot(normal,p) + distance =
        // 0.
        return point.x * ortho_x + point.y * ortho_y - (Vector3)((Vector3d)plane.normal * plane.distance);
    }

    public Vector3[] UnreduceFromPlane(List<Vector2> point)
    {
        Vector3[] result = new Vector3[point.Count];
        for (int i = 0; i < result.Length; i++)
            result[i] = UnreduceFromPlane(point[i]);
        return result;
    }

    public bool PointInsideFace(Vector3d point)
    {
        // Narrows the point to single precision before testing.
        return PointInsideFace((Vector3)point);
    }

    public bool PointInsideFace(Vector3 point)
    {
        // A custom mesh replaces the loop test entirely, so holes are not consulted in that case.
        // Otherwise the point must be inside the outer loop and outside every hole.
        if (custom_mesh != null)
            return PointInsideCustomMesh(point);

        if (!PointInsidePolygon(point, loop))
            return false;
        if (holes != null)
        {
            foreach (Loop hole in holes)
            {
                if (PointInsidePolygon(point, hole))
                    return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Uses nonzero winding in plane coordinates. Each edge that straddles the point's y and
    /// crosses to its left adds ±1 according to its direction. For the unit square, (0.5,0.5) sees
    /// only the x=0 edge and gets ±1, so it is inside. (1.5,0.5) sees both vertical edges, which
    /// cancel to 0, so it is outside.
    /// </summary>
    bool PointInsidePolygon(Vector3 point, Loop loop)
    {
        Vector2 point2 = this.ReduceOnPlane(point);
        Vector2 pt = this.ReduceOnPlane(loop[0]);
        int val = 0;
        for (int loindex = loop.Length - 1; loindex >= 0; --loindex)
        {
            Vector2 pt1 = this.ReduceOnPlane(loop[loindex]);
            if (pt1.y < point2.y ^ pt.y < point2.y)
            {
                // The straddle test guarantees pt.y differs from pt1.y, so the division is never
                // by zero.
                float f = pt1.x + (pt.x - pt1.x) * (point2.y - pt1.y) / (pt.y - pt1.y);
                if ((double)f < (double)point2.x)
                    val += (double)pt1.y < (double)pt.y ? -1 : 1;
            }
            pt = pt1;
        }
        return val != 0;
    }

    /// <summary>
    /// Returns twice the signed area using only x and y, positive for counter-clockwise order. For
    /// (0,0),(1,0),(0,1) it returns 1.
    /// </summary>
    internal static float SignedTriangleArea(Vector3 p1, Vector3 p2, Vector3 p3)
    {
        return (p1.x - p3.x) * (p2.y - p3.y) - (p2.x - p3.x) * (p1.y - p3.y);
    }

    Vector2 PlaneOf(int i, ref MeshLookup lookup)
        => this.ReduceOnPlane(lookup.cm_points[Mathf.Abs(lookup.cm_tris[i]) - 1]);

    struct MeshLookup
    {
        public FaceDefinition face;
        public Vector3[] cm_points;
        public int[] cm_tris;
    }

    bool PointInsideCustomMesh(Vector3 point)
    {
        MeshLookup lookup = new MeshLookup {
            face = this,
        };
        Vector2 point2 = this.ReduceOnPlane(point);
        lookup.cm_points = custom_mesh.points;
        lookup.cm_tris = custom_mesh.triangles;
        for (int triidx = lookup.cm_tris.Length - 3; triidx >= 0; triidx -= 3)
        {
            Vector2 p1 = PlaneOf(triidx, ref lookup);
            Vector2 p2 = PlaneOf(triidx + 1, ref lookup);
            Vector2 p3 = PlaneOf(triidx + 2, ref lookup);

            float a1 = SignedTriangleArea(p1, p2, point2);
            float a2 = SignedTriangleArea(p2, p3, point2);
            float a3 = SignedTriangleArea(p3, p1, point2);

            // The point counts as inside when all three sub-areas share a sign, with zero allowed,
            // so points on a boundary are inside. Triangles are scanned from last to first and the
            // first hit returns.
            if ((a1 * a2) >= 0 && (a2 * a3) >= 0 && (a3 * a1) >= 0)
                return true;
        }
        return false;
    }

    #region Properties

    public Vector3d Center()
    {
        // This is the plain average of the outer loop vertices, not an area centroid.
        Vector3d result = Vector3d.zero;
        for (int index = 0; index < loop.Length; ++index)
            result += loop[index];
        return result / loop.Length;
    }

    public bool IsRectangleOrRegularPolygon()
    {
        // Quick sanity checks
        if (loop.Length < 4)
            return false;
        if (holes != null && holes.Length != 0)
            return false;

        // For four vertices, the loop must have equal opposite sides (a parallelogram),
        // perpendicular adjacent sides and non-degenerate sides. The rectangle
        // (0,0,0),(2,0,0),(2,1,0),(0,1,0) gives v1 = v2 = (0,1,0), u1 = u2 = (2,0,0) and dot 0, so
        // it passes. Tolerances are absolute, so they depend on scale.
        if (loop.Length == 4)
        {
            // More specialized check for 4 vertices
            Vector3d v1 = loop[3] - loop[0];
            Vector3d v2 = loop[2] - loop[1];
            Vector3d u1 = loop[1] - loop[0];
            Vector3d u2 = loop[2] - loop[3];

            return (((v2 - v1).sqrMagnitude < 1e-5 * 1e-5) &&
                    ((u2 - u1).sqrMagnitude < 1e-5 * 1e-5) &&
                    (Math.Abs(Vector3d.Dot(v1, u1)) < 1e-5 * 1e-5) &&
                    (v1.sqrMagnitude > 1e-5 * 2e-5) &&
                    (v2.sqrMagnitude > 1e-5 * 2e-5));
        }
        else
        {
            // General check for consistent edge lengths and straight angles
            Vector3d v0 = loop[0] - loop[loop.Length - 1];
            // sqr is the length of the closing edge and cross is the squared sine-weighted turn at
            // vertex 0. Every other edge and corner must match these. The last pass checks the
            // closing edge again and the corner at the last vertex, so all n edges and n corners
            // are compared.
            double sqr = v0.sqrMagnitude;
            Vector3d v1 = loop[1] - loop[0];
            double cross = Vector3d.Cross(v1, v0).sqrMagnitude;

            for (int i = 1; i < loop.Length; i++)
            {
                v0 = v1;
                if (Math.Abs(v0.sqrMagnitude - sqr) > 1e-5 * 1e-5)
                    return false;
                v1 = loop[i == loop.Length - 1 ? 0 : i + 1] - loop[i];
                if (Math.Abs(Vector3d.Cross(v1, v0).sqrMagnitude - cross) > 1e-5 * 1e-5)
                    return false;
            }
            return true;
        }
    }

    public SourceMaterial GetSourceMaterial(bool front_side)
    {
        return front_side ? mat1 : mat2;
    }

    public override IEnumerable<Vector3d> EnumVertices()
    {
        // Yields outer loop vertices first, then each hole's vertices. Duplicates shared between
        // loops are not removed.
        int hole_index = 0;
        Loop current_loop = loop;
        while (true)
        {
            int total = current_loop.Length;
            for (int i = 0; i < total; ++i)
                yield return current_loop[i];
            if (holes == null || holes.Length == hole_index)
                break;
            current_loop = holes[hole_index++];
        }
    }

    public override bool ContainsVertex(Vector3d vertex)
    {
        int hole_index = 0;
        Loop current_loop = loop;
        while (true)
        {
            int total = current_loop.Length;
            for (int i = 0; i < total; ++i)
                if (current_loop[i] == vertex)
                    return true;
            if (holes == null || holes.Length == hole_index)
                break;
            current_loop = holes[hole_index++];
        }
        return false;
    }

    /// <summary>
    /// Returns +1 when the edge runs in loop order, -1 when reversed, and 0 when absent. The first
    /// match in outer-then-holes order wins.
    /// </summary>
    public int ContainsEdgeOrientation(SymEdge edge)
    {
        Loop current_loop = loop;
        int loop_index = 0;
        while (true)
        {
            Vector3d prev = current_loop[current_loop.Length - 1];
            for (int i = 0; i < current_loop.Length; i++)
            {
                Vector3d next = current_loop[i];
                if (edge.v1 == prev && edge.v2 == next)
                    return +1;
                if (edge.v2 == prev && edge.v1 == next)
                    return -1;
                prev = next;
            }
            if (holes == null || holes.Length == loop_index)
                break;
            current_loop = holes[loop_index++];
        }
        return 0;
    }

    public override bool ContainsEdge(SymEdge edge)
    {
        return ContainsEdgeOrientation(edge) != 0;
    }

    /// <summary>
    /// Each endpoint must lie within 1e-5 of the matching loop vertex, in either orientation. The
    /// check compares squared distances against 1e-10.
    /// </summary>
    public override bool ContainsApproxEdge(SymEdge edge)
    {
        Loop current_loop = loop;
        int loop_index = 0;
        while (true)
        {
            Vector3d prev = current_loop[current_loop.Length - 1];
            for (int i = 0; i < current_loop.Length; i++)
            {
                Vector3d next = current_loop[i];
                if (Vector3d.Distance2(prev, edge.v1) < 1e-5 * 1e-5 &&
                    Vector3d.Distance2(next, edge.v2) < 1e-5 * 1e-5)
                    return true;
                if (Vector3d.Distance2(prev, edge.v2) < 1e-5 * 1e-5 &&
                    Vector3d.Distance2(next, edge.v1) < 1e-5 * 1e-5)
                    return true;
                prev = next;
            }
            if (holes == null || holes.Length == loop_index)
                break;
            current_loop = holes[loop_index++];
        }
        return false;
    }

    public override void AddBounds(ref BoundsBuilder builder)
    {
        // Only the outer loop's vertices are added.
        for (int i = loop.Length - 1; i >= 0; --i)
            builder.Add(loop[i]);
    }

    /// <summary>
    /// This is the shoelace formula in the (ox,oy) basis. Taking the absolute value makes the
    /// loop's orientation irrelevant. For unit square corners, only the edge (1,1)→(0,1)
    /// contributes (1-0)(1+1) = 2, giving area 1.
    /// </summary>
    double LoopLocalArea(Loop loop, Vector3d ox, Vector3d oy)
    {
        double result = 0;
        Vector3d prev = loop[loop.Length - 1];
        for (int i = 0; i < loop.Length; i++)
        {
            Vector3d next = loop[i];
            double prev_x = Vector3d.Dot(prev, ox);
            double prev_y = Vector3d.Dot(prev, oy);
            double next_x = Vector3d.Dot(next, ox);
            double next_y = Vector3d.Dot(next, oy);
            result += (prev_x - next_x) * (prev_y + next_y);
            prev = next;
        }
        return Math.Abs(result) / 2;
    }

    public double FaceArea()
    {
        Vector3d normal = plane.normal;
        Vector3d p;
        // Builds its own in-plane axis, independent of ortho_x. Both choices are perpendicular to
        // the normal. Picking by |normal.y| keeps p's length at least 0.5 before normalizing.
        if (Math.Abs(normal.y) < 0.5)
            p = new Vector3d(normal.z, 0, -normal.x);
        else
            p = new Vector3d(normal.y, -normal.x, 0);
        p = p.normalized;
        Vector3d q = Vector3d.Cross(normal, p);
        double result = LoopLocalArea(loop, p, q);
        if (holes != null)
        {
            // Each hole's area is subtracted in full.
            foreach (Loop hole in holes)
                result -= LoopLocalArea(hole, p, q);
        }
        return result;
    }
    #endregion

    /// <summary>
    /// triangles holds three 1-based, possibly negative, indices into points per triangle, as read
    /// by PlaneOf.
    /// </summary>
    public class CustomMesh
    {
        public Vector3[] points;
        public int[] triangles;
    }
};

public class EdgeDefinition : FaceEdgeDefinition
{
    /// <summary>
    /// A single segment. Equality-based methods compare coordinates exactly, while
    /// ContainsApproxEdge allows 1e-5.
    /// </summary>
    public Vector3d v1, v2;

    public EdgeDefinition(int entity_id, Vector3d v1, Vector3d v2)
    {
        this.entity_id = entity_id;
        this.v1 = v1;
        this.v2 = v2;
    }

    public override IEnumerable<Vector3d> EnumVertices()
    {
        yield return v1;
        yield return v2;
    }

    public SymEdge AsEdge()
    {
        return new SymEdge(v1, v2);
    }

    public override IEnumerable<SymEdge> EnumEdges()
    {
        yield return AsEdge();
    }

    public override bool ContainsVertex(Vector3d vertex)
    {
        return v1 == vertex || v2 == vertex;
    }

    public override bool ContainsEdge(SymEdge edge)
    {
        return ((edge.v1 == v1 && edge.v2 == v2) ||
                (edge.v2 == v1 && edge.v1 == v2));
    }

    public override bool ContainsApproxEdge(SymEdge edge)
    {
        if (Vector3d.Distance2(v1, edge.v1) < 1e-5 * 1e-5 &&
            Vector3d.Distance2(v2, edge.v2) < 1e-5 * 1e-5)
            return true;
        if (Vector3d.Distance2(v1, edge.v2) < 1e-5 * 1e-5 &&
            Vector3d.Distance2(v2, edge.v1) < 1e-5 * 1e-5)
            return true;
        return false;
    }

    public override void AddBounds(ref BoundsBuilder builder)
    {
        builder.Add(v1);
        builder.Add(v2);
    }

    /// <summary>
    /// Only the transform is applied; the inverse is not needed because a segment carries no UV
    /// frame.
    /// </summary>
    public override void TransformFaceEdge(ref Matrix4x4d transform,
                                           ref Matrix4x4d inverse)
    {
        v1 = transform.MultiplyPoint(v1);
        v2 = transform.MultiplyPoint(v2);
    }

    public override bool EdgeIsPartOfCurve(SymEdge edge)
    {
        // Plain edges are never part of a curve. EdgeCurveDefinition overrides this to always
        // answer true.
        return false;
    }
}

public class EdgeCurveDefinition : EdgeDefinition
{
    public EdgeCurveDefinition(int entity_id, Vector3d v1, Vector3d v2)
        : base(entity_id, v1, v2)
    {
    }

    public override bool EdgeIsPartOfCurve(SymEdge edge)
    {
        return true;
    }
}

public class TextDefinition
{
    public int entity_id;
    public string text;
    public Vector3d v1, v2;
    public Style style;
    public bool has_sound;

    /// <summary>
    /// Stored as a byte. None is an alias of NoLeader, so both names share the value 0.
    /// </summary>
    public enum Style : byte
    {
        NoLeader, NoArrow, Dot, Arrow,
        None = NoLeader,
    };
};

}

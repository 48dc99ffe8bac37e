// Stand-in for LibTessDotNet's Tess (the tessellation library, not served as a package): a small tessellator for
// what Scripts/TriangulatorTess.cs asks: contours (an outer boundary, holes, islands in holes) filled by the
// even-odd rule, output as triangles (ElementType.Polygons, polySize 3). The contours are projected on the plane
// facing their normal; each filled region gets its holes bridged into its outer boundary, then is ear-clipped.
// The output vertices are input vertices (Position and Data kept; no new vertex is made): contours crossing each
// other are not split at their intersections. Triangles wind like the contours' total area (as LibTess does).
using System;
using System.Collections.Generic;

namespace LibTessDotNet
{
    public class Tess
    {
        readonly List<ContourVertex[]> contours = new List<ContourVertex[]>();

        public ContourVertex[] Vertices { get; private set; }
        public int VertexCount { get { return Vertices == null ? 0 : Vertices.Length; } }
        public int[] Elements { get; private set; }

        public void AddContour(ContourVertex[] vertices)
        {
            contours.Add((ContourVertex[])vertices.Clone());
        }

        /* Consumes the contours added so far. */
        public void Tessellate(WindingRule windingRule, ElementType elementType, int polySize)
        {
            if (windingRule != WindingRule.EvenOdd || elementType != ElementType.Polygons || polySize != 3)
                throw new NotSupportedException("this tessellator does even-odd triangles only");

            /* all vertices, and the contours as lists of indices into them */
            var all = new List<ContourVertex>();
            var rings = new List<List<int>>();
            foreach (var c in contours)
            {
                var ring = new List<int>();
                foreach (var v in c) { ring.Add(all.Count); all.Add(v); }
                rings.Add(ring);
            }
            contours.Clear();

            double nx = 0, ny = 0, nz = 0;     // Newell normal
            foreach (var ring in rings)
                for (int i = 0; i < ring.Count; i++)
                {
                    Vec3 a = all[ring[i]].Position, b = all[ring[(i + 1) % ring.Count]].Position;
                    nx += (double)(a.Y - b.Y) * (a.Z + b.Z);
                    ny += (double)(a.Z - b.Z) * (a.X + b.X);
                    nz += (double)(a.X - b.X) * (a.Y + b.Y);
                }
            var pts = new double[all.Count, 2];
            for (int i = 0; i < all.Count; i++)
            {
                Vec3 p = all[i].Position;
                if (Math.Abs(nx) >= Math.Abs(ny) && Math.Abs(nx) >= Math.Abs(nz)) { pts[i, 0] = p.Y; pts[i, 1] = p.Z; }
                else if (Math.Abs(ny) >= Math.Abs(nz)) { pts[i, 0] = p.Z; pts[i, 1] = p.X; }
                else { pts[i, 0] = p.X; pts[i, 1] = p.Y; }
            }

            var tri = new Triangulator2D(pts);
            var cleaned = new List<List<int>>();
            double total_area = 0;
            foreach (var ring in rings)
            {
                var r = tri.Clean(ring);
                if (r.Count < 3) continue;
                double area = tri.Area(r);
                if (area == 0) continue;
                total_area += area;
                cleaned.Add(r);
            }
            List<int> triangles = tri.Triangulate(cleaned);

            /* output: the vertices used, in order of first use */
            var remap = new Dictionary<int, int>();
            var verts = new List<ContourVertex>();
            var elems = new int[triangles.Count];
            for (int t = 0; t < triangles.Count; t += 3)
                for (int k = 0; k < 3; k++)
                {
                    int src = triangles[t + (total_area < 0 ? 2 - k : k)];
                    if (!remap.TryGetValue(src, out int dst))
                    {
                        dst = verts.Count;
                        remap[src] = dst;
                        verts.Add(all[src]);
                    }
                    elems[t + k] = dst;
                }
            Vertices = verts.ToArray();
            Elements = elems;
        }
    }
}

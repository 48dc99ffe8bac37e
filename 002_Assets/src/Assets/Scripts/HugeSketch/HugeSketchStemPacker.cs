using System;
using System.Collections.Generic;
using System.Linq;


namespace VRSketch4
{
    /* The "stem" colour packed into each face vertex of the HugeSketch: three flags (r, g, b) that
     * tell the face shader which of the triangle's sides are drawn edges, and an alpha (0..255,
     * stored with 7 bits) for how strongly.  A side is a stem (a drawn edge) when its two vertices
     * share a flag. */
    public static class HugeSketchStemPacker
    {
        /* the colours of a face's vertices that make stems of the triangles' sides in 'stems' (pairs of
         * vertex indices, lower first) and of no other side; a stem that no flag can mark is left out */
        public static TColor[] Pack(int[] triangles, int vertex_count, HashSet<(int, int)> stems)
        {
            var flags = new int[vertex_count];
            var others = new List<int>[vertex_count];       // the vertices across a side that is not a stem
            for (int i = 0; i < triangles.Length; i++)
            {
                int a = triangles[i], b = triangles[i % 3 == 2 ? i - 2 : i + 1];
                if (a != b && !stems.Contains((Math.Min(a, b), Math.Max(a, b))))
                {
                    (others[a] ??= new List<int>()).Add(b);
                    (others[b] ??= new List<int>()).Add(a);
                }
            }
            bool Clashes(int v, int flag) => others[v] != null && others[v].Any(o => (flags[o] & flag) != 0);
            foreach (var (a, b) in stems)
                for (int flag = 1; flag < 8; flag <<= 1)
                    if (!Clashes(a, flag) && !Clashes(b, flag))
                    {
                        flags[a] |= flag;
                        flags[b] |= flag;
                        break;
                    }
            return flags.Select(f => new TColor((f & 1) != 0, (f & 2) != 0, (f & 4) != 0, f != 0 ? 255u : 0u)).ToArray();
        }

        /* the rule, on two packed HugeSketch vertices */
        public static bool IsStem(uint packed1, uint packed2)
        {
            return (((packed1 & packed2) >> HugeSketch.CompactVertex.STEM_R_SHIFT) & 7) != 0;
        }

        public struct TColor
        {
            public bool r, g, b;
            public uint a;

            public TColor(bool r, bool g, bool b, uint a)
            {
                this.r = r;
                this.g = g;
                this.b = b;
                this.a = a;
            }

            public static readonly TColor None = new TColor(false, false, false, 0);
        }
    }
}

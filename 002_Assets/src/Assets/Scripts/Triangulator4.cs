using System;
using System.Collections.Generic;
using UnityEngine;

namespace VRSketch4
{
    /* [Altered for the needs of VRSketch]
     *
     * Triangulates the polygon defined by given points.
     * @see http://www.geeksforgeeks.org/decomposition-of-simple-polygon-into-triangles/
     *
     * The points will be copied in the returned array, and the triangles too.  Points
     * can be repeated in input.
     *
     * Warning, this code treats the vertical direction "up" as the Y coordinate.
     */
    public class Triangulator4
    {
        private List<Vector2> m_points;
        private Dictionary<Vector2, int> m_points2index;

        // TO KEEP ORDER sorted by higher y desc then lower, insert or binary search item then remove it from list
        private List<Segment> m_segments;

        /* VRSketch:  the first call must be for the outer polygon.  They all define a
         * counterclockwise loop. */
        public Triangulator4(Vector2[] points)
        {
            this.m_segments = new List<Segment>();
            this.m_points = new List<Vector2>();
            this.m_points2index = new Dictionary<Vector2, int>();
            AddLoop(points);
        }
        
        /* VRSketch:  added */
        public void AddHole(Vector2[] points)
        {
            AddLoop(points);
        }
        
        /* VRSketch: added */
        private void AddLoop(Vector2[] points)
        {
            int prev = points.Length - 1;
            for (var i = 0; i < points.Length; i++)
            {
                var p1 = points[i];
                var p2 = points[prev];
                m_points2index[p1] = m_points.Count;    //will overwrite duplicates
                m_points.Add(p1);

                if (p1.y == p2.y) { prev = i; continue; }

                Segment s = p1.y < p2.y ? new Segment{ top = p2, bot = p1 } : new Segment{ top = p1, bot = p2 };
                m_segments.Add(s);

                prev = i;
            }
        }

        /* VRSketch: the points are sometimes added in triangles; in this case the
         * indices are already known.  The caller could also pre-add much more
         * points.  The caller can reuse the same points that are passed to the
         * constructor, but they are no longer there at the same place.
         */
        public List<Vector2> GetPoints()
        {
            return m_points;
        }

        private int GetPointIndex(Vector2 pt)
        {
            int res;
            if (!m_points2index.TryGetValue(pt, out res))
            {
                m_points2index[pt] = res = m_points.Count;
                m_points.Add(pt);
            }
            return res;
        }

        /* VRSketch: this function can only be called once, but it fills the list
         * "triangulation". */
        public int[] Triangulate()
        {
            var triangulation = new List<int>();
            if (m_segments.Count == 0)
                return triangulation.ToArray();

            // Sort desc by Y, asc by A, use temporary array of lines with higher y then lower
            m_segments.Sort((seg1, seg2) => seg1.top.y.CompareTo(seg2.top.y));
            var same_level = new List<Segment>();

            float y_line = m_segments.Last().top.y; // the highest line

            while (true)
            {
                // Flush the segments for which we did all the trianglation on their left

                for (int i = 0; i < same_level.Count; )
                {
                    if (same_level[i].bot.y == y_line)
                    {
                        /* the segment don't need to be triangulated anymore: use it now */
                        same_level[i].Flush();
                        same_level.RemoveAt(i);
                    }
                    else
                        i++;
                }
                
                // Add all lines (as points) with y == y of higher line into temporary array
                while (m_segments.Count > 0 && m_segments.Last().top.y == y_line)
                {
                    same_level.Add(m_segments.Pop());
                }

                /* find the next line (such that same_level is empty we stop) */
                float y_next = float.NegativeInfinity;
                foreach (Segment seg in same_level) y_next = Mathf.Max(y_next, seg.bot.y);
                if (m_segments.Count > 0) y_next = Mathf.Max(y_next, m_segments.Last().top.y);

                if (y_next == float.NegativeInfinity)
                {
                    /* we are done, not more segment in the list */
                    break;
                }

                Debug.Assert(y_next < y_line);

                // Sort each two, order by side of rect being closer to test point
                Debug.Assert(same_level.Count % 2 == 0);
                same_level.Sort((seg1, seg2) => seg1.SideOf(seg2));

                for (var i = 0; i < same_level.Count; i += 2)
                {
                    var seg1 = same_level[i];
                    var seg2 = same_level[i + 1];

                    void EmitTriangle()  //VRSketch: can be called later
                    {
                        var seg1_top = seg1.top;
                        var seg2_top = seg2.top;
                        seg1.Progress(y_next);
                        seg2.Progress(y_next);
                        Debug.Assert(seg1.top.y == y_next);
                        Debug.Assert(seg2.top.y == y_next);

                        if (seg1_top != seg2_top)
                        {
                            triangulation.Add(GetPointIndex(seg1_top));
                            triangulation.Add(GetPointIndex(seg2_top));
                            triangulation.Add(GetPointIndex(seg1.top));
                        }
                        if (seg1.top.x != seg2.top.x)
                        {
                            triangulation.Add(GetPointIndex(seg1.top));
                            triangulation.Add(GetPointIndex(seg2_top));
                            triangulation.Add(GetPointIndex(seg2.top));
                        }
                    }

                    /* VRSketch: Avoid non-overlapping triangles.  When it would
                     * have emitted a triangle where the others segment is the
                     * opposite side, then we postpone this triangle, and we postpone
                     * future triangles where the others segment comes with this
                     * delayed triangle as the opposite side.  We do this simply
                     * by Flush()ing both segments. */
                    if (seg1.delay_opposite == seg2 && seg2.delay_opposite == seg1)
                    { /* no triangle to emit yet, let it grow up some more */ }
                    else
                    {
                        seg1.Flush();
                        seg2.Flush();
                        seg1.delay_opposite = seg2;
                        seg2.delay_opposite = seg1;
                    }

                    seg1.delay = EmitTriangle;
                }

                y_line = y_next;
            }

            return triangulation.ToArray();
        }


        class Segment
        {
            public Vector2 top;
            public Vector2 bot;

            public FEmitTriangle delay;
            public Segment delay_opposite;

            private float XAt(float y)
            {
                /* Assume that bot.y != top.y */
                return bot.x + (y - bot.y) / (top.y - bot.y) * (top.x - bot.x);
            }

            public int SideOf(Segment other)
            {
                float y = (Mathf.Min(top.y, other.top.y) + Mathf.Max(bot.y, other.bot.y)) * 0.5f;
                return XAt(y).CompareTo(other.XAt(y));
            }

            public void Progress(float next_y)
            {
                /* Assume that bot.y != top.y */
                /* Assume that next_y > bot.y */
                top.x = Mathf.LerpUnclamped(bot.x, top.x, (next_y - bot.y) / (top.y - bot.y));
                /* VRSketch: above, do LerpUnclamped rather than Lerp.  I thought that it
                 * would fix the problem of some segments going up when we compute XAt()
                 * for them (because it's inaccurate for them), but presumably that problem
                 * is elsewhere: the segment are bogus, like at the start of the polygon.
                 * The problem of segments going up is hopefully fixed in another way
                 * (line ~220). */
                top.y = next_y;
            }

            private void FlushSingleSided()
            {
                if (delay != null)
                {
                    delay();
                    delay = null;
                }
            }

            public void Flush()
            {
                FlushSingleSided();
                if (delay_opposite != null)
                    delay_opposite.FlushSingleSided();
            }
        }

        private delegate void FEmitTriangle();
    }
}

using System;
using UnityEngine;


namespace VRSketch4
{
    public partial class NoteLines
    {
        /* One segment of a note line, in the NoteLines' BVH: the line's key and the index of the
         * segment's first point. */
        public class NodeLinePoint : BVHNodeSegment
        {
            public int line_key;
            public int segment_index;

            /* the segment's index in 'qnl', if it is still the same segment of that line */
            public bool TryGetSegmentIndexInside(QNoteLine qnl, out int index)
            {
                index = segment_index;
                // The key may now hold a replaced line with fewer points. The range check runs
                // before pts is read.
                if (qnl.pts == null || index < 0 || index + 1 >= qnl.pts.Length)
                    return false;
                GetSegment(out Vector3 p1, out Vector3 p2);
                // Exact comparison works because Min and Max keep the original floats, so an
                // unchanged segment compares equal.
                return qnl.pts[index] == p1 && qnl.pts[index + 1] == p2;
            }
        }
    }
}

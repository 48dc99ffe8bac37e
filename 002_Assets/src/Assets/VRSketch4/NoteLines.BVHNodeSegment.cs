/*
 * Keeps a line segment in a BVH node as only its bounding box plus three flags. SetSegment
 * records, per axis, whether the first end holds the larger coordinate. GetSegment rebuilds both
 * ends from the box corners, and SqrDistance measures a point against that rebuilt segment.
 */
using System;
using UnityEngine;


namespace VRSketch4
{
    public partial class NoteLines
    {
        /* A segment stored in a BVH: its bounding box holds both ends, and the three flags tell
         * which corner is the first end. */
        public class BVHNodeSegment : BVH.BVHNodeBase
        {
            public bool pt1_x_max, pt1_y_max, pt1_z_max;

            public void SetSegment(Vector3 p1, Vector3 p2)
            {
                // Example: p1=(3,0,5), p2=(1,2,5) gives flags true,false,false and box
                // (1,0,5)-(3,2,5); a tie gives false, harmless since min equals max there.
                pt1_x_max = p1.x > p2.x;
                pt1_y_max = p1.y > p2.y;
                pt1_z_max = p1.z > p2.z;
                bbox = new BVH.BBox(Vector3.Min(p1, p2), Vector3.Max(p1, p2));
            }

            public void GetSegment(out Vector3 p1, out Vector3 p2)
            {
                Vector3 min = bbox.min, max = bbox.max;
                p1 = new Vector3(pt1_x_max ? max.x : min.x, pt1_y_max ? max.y : min.y, pt1_z_max ? max.z : min.z);
                p2 = new Vector3(pt1_x_max ? min.x : max.x, pt1_y_max ? min.y : max.y, pt1_z_max ? min.z : max.z);
            }

            public float SqrDistance(Vector3 point)
            {
                GetSegment(out Vector3 p1, out Vector3 p2);
                Vector3 d = p2 - p1;
                float len2 = d.sqrMagnitude;
                // t is the point's projection onto the segment, clamped to [0,1] so the closest
                // point stays between the ends; a zero-length segment falls back to p1.
                float t = len2 > 0f ? Mathf.Clamp01(Vector3.Dot(point - p1, d) / len2) : 0f;
                return (p1 + t * d - point).sqrMagnitude;
            }
        }
    }
}

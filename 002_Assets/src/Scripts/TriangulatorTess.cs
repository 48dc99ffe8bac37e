/*
 * Triangulates a 3D face, with optional holes, using LibTessDotNet. Each point is projected onto a
 * coordinate plane chosen from the face normal by swapping axes. Every loop goes in as a contour,
 * with vertex Data set to a running index across the outer loop and then the holes. After even-odd
 * tessellation, the coordinates are swapped back into v_list, and v_map links each input index to
 * an output vertex. Inputs that the tessellator did not keep are matched to the nearest output
 * vertex. Calls through TriangulateFace are serialized by one static lock.
 */
using System;
using UnityEngine;
using LibTessDotNet;


namespace VRSketch4
{
    public class TriangulatorTess
    {
        private Tess tess = new Tess();

        /* Returns the index in the "points" array after
         * this contour */
        int TessAddContour(FaceDefinition.Loop loop, int pick_plane, int total_points)
        {
            int count = loop.Length;
            var verts = new ContourVertex[count];
            for (int j = 0; j < count; j++)
            {
                var point = loop[j];
                var vert = new Vec3{ X = (float)point.x, Y = (float)point.y, Z = (float)point.z };
                SwitchCoordinates(ref vert, pick_plane);
                verts[j].Position = vert;
                // The numbering continues across loops: an outer loop of 4 points gets 0..3 and
                // returns 4, then a 3-point hole gets 4..6 and returns 7.
                verts[j].Data = total_points++;
            }

            tess.AddContour(verts);

            return total_points;
        }


        /* Copies the coordinates of the point numbered "point_num" from the loop
         * into a local variable.  The point number must be inside the loop.
         */
        bool TessFetchContour(FaceDefinition.Loop loop, ref int point_num,
                              ref Vector3d v)
        {
            if (point_num < loop.Length)
            {
                v = loop[point_num];
                return true;
            }
            else
            {
                // Moves to the next loop's numbering: point 5 with a 4-point outer loop fails
                // here, leaving 1 for hole 0.
                point_num -= loop.Length;
                return false;
            }
        }

        /// <summary>
        /// Each case is a single swap, so calling it twice restores the original; after the swap
        /// the chosen pair sits in X and Y. Other pick_plane values leave P unchanged.
        /// </summary>
        void SwitchCoordinates(ref Vec3 P, int pick_plane)
        {
            float tmp;

            switch (pick_plane)
            {
                case 0:   /* (X, Y) -> (Z, Y) */
                    tmp = P.Z;
                    P.Z = P.X;
                    P.X = tmp;
                    break;
                case 1:   /* (X, Y, Z) -> (X, Z, Y) */
                    tmp = P.Y;
                    P.Y = P.Z;
                    P.Z = tmp;
                    break;
                case 2:     /* identity */
                    break;
            }
        }

        /* Returns false in error case.  In that case, v_map is unspecified,
         * and triangulation is set to none. */
        public bool TriangulateFace(
                         FaceDefinition face_def,
                         out int[] v_map, out int[] triangulation, out Vector3[] v_list)
        {
            // The lock is static, so it serializes calls across all instances, not just this one.
            lock (tess_lock)
                return _TriangulateFace(face_def, out v_map, out triangulation, out v_list);
        }

        bool _TriangulateFace(
                         FaceDefinition face_def,
                         out int[] v_map, out int[] triangulation, out Vector3[] v_list)
        {

            /* compute an "average normal", and call tess with either :
             *   1. X, Y
             *   2. X, Z
             *   3. Z, Y
             *          */
            int pick_plane;
            // The Z test comes first with a lower threshold, so a normal of (0.9, 0.1, 0.3) still
            // uses XY.
            if (Math.Abs(face_def.plane.normal.z) >= 0.25)
                pick_plane = 2; // using XY
            else if (Math.Abs(face_def.plane.normal.y) >= 0.5)
                pick_plane = 1; // using XZ
            else
                pick_plane = 0; // using ZY
            
            /* call tess */
            int total_points = TessAddContour(face_def.loop, pick_plane, 0);
            if (face_def.holes != null)
            {
                for (int i = 0; i < face_def.holes.Length; i++)
                    total_points = TessAddContour(face_def.holes[i], pick_plane, total_points);
            }


            // EvenOdd makes the holes subtract, and polygon size 3 makes Elements a flat list of
            // vertex triples.
            tess.Tessellate(WindingRule.EvenOdd, ElementType.Polygons, 3);

            /* build v_map */
            v_map = new int[total_points];
            // -1 marks an input point with no output vertex yet.
            for (int i = 0; i < total_points; i++)
                v_map[i] = -1;
            var v_count = tess.VertexCount;
            v_list = new Vector3[v_count];
            var verts = tess.Vertices;
            for (var i = 0; i < v_count; i++)
            {
                object data = verts[i].Data;
                // Only vertices carrying an input index are mapped here.
                if (data != null)
                    v_map[(int)data] = i;
                Vec3 P = verts[i].Position;
                // Applying the same swap again returns the point to its original axes.
                SwitchCoordinates(ref P, pick_plane);
                v_list[i] = new Vector3(P.X, P.Y, P.Z);
            }

            /* make sure every point in the original face definition has a v_map entry */
            for (int i = 0; i < total_points; i++)
                if (v_map[i] < 0)
                {
                    int point_num = i;
                    Vector3d v = Vector3d.zero;
                    if (!TessFetchContour(face_def.loop, ref point_num, ref v))
                    {
                        int j = 0;
                        // The point is guaranteed to lie in some hole because i < total_points.
                        while (!TessFetchContour(face_def.holes[j], ref point_num, ref v))
                            j++;
                    }

                    Vector3 v_conv = (Vector3)v;

                    float best = float.PositiveInfinity;
                    for (int j = 0; j < v_count; j++)
                    {
                        float dist = (v_list[j] - v_conv).sqrMagnitude;
                        // The <= comparison sends ties to the later vertex.
                        if (dist <= best)
                        {
                            v_map[i] = j;
                            best = dist;
                        }
                    }

                    // This stays -1 only when there are no output vertices or every distance is
                    // NaN.
                    if (v_map[i] < 0)
                    {
                        Debug.LogWarning("IGNORED INVALID FACE");
                        triangulation = null;
                        return false;
                    }
                }

            triangulation = tess.Elements;
            return true;
        }

        static object tess_lock = new object();
    }
}

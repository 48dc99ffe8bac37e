using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;


namespace VRSketch4 {

/* Puts the faces and edges of one rendered group (a GroupGeometry, placed by 'transform' in the
 * model) into the HugeSketch, on the background thread.  Faces are triangulated (or use the mesh
 * they came with), drawn with their front and back materials (the group's material where a side
 * has the default one) and their texture coordinates, with the visible edges of their loops packed
 * as stems (edges drawn by the face shader itself); stand-alone edges go to the edge meshes.
 */
public class GeomGroup
{
    public HugeSketch large_sketch;
    public Matrix4x4 transform;
    public long stat_fgeoms, stat_egeoms;

    static readonly TriangulatorTess triangulator = new TriangulatorTess();

    /* makes the geometries of face_edge_definitions[first_new..] (the ones before are kept from the
     * previous version) and records them all as the group's rendered geometries */
    public void MakeGeometries(GroupGeometry ggeom, AbstractGeometry[] new_geoms,
                               List<FaceEdgeDefinition> face_edge_definitions, int first_new)
    {
        for (int i = first_new; i < face_edge_definitions.Count; i++)
        {
            AbstractGeometry geom = null;
            var fdef = face_edge_definitions[i] as FaceDefinition;
            if (fdef != null)
            {
                var face_geom = new FaceGeometry { group_geom = ggeom, fdef = fdef };
                var bb = new BVH.BBoxBuilder();
                for (int j = 0; j < fdef.loop.Length; j++)
                    bb.Add(transform.MultiplyPoint3x4((Vector3)fdef.loop[j]));
                face_geom.bbox = bb.GetBBox();
                if (FillFaceMesh(face_geom))
                    geom = face_geom;
            }
            else if (face_edge_definitions[i] is EdgeDefinition edef)
                geom = MakeEdge(ggeom, edef);
            new_geoms[i] = geom;
        }
        ggeom.Th_UpdateRenderedGeometries(new_geoms, ggeom.gdef.cdef.face_edge_definitions_version);
    }

    EdgeGeometry MakeEdge(GroupGeometry ggeom, EdgeDefinition edef)
    {
        Vector3 v1 = transform.MultiplyPoint3x4((Vector3)edef.v1);
        Vector3 v2 = transform.MultiplyPoint3x4((Vector3)edef.v2);
        var edge_geom = new EdgeGeometry { group_geom = ggeom, edef = edef, bbox = BVH.BBox.Union(v1, v2) };
        int edge_mat_index = ggeom.visibility == GroupGeometry.Visibility.Alternate ? 1 : 0;
        large_sketch.Th_AddEdge(v1, v2, edge_mat_index, out edge_geom._ls_index1, out edge_geom._ls_index2);
        stat_egeoms++;
        return edge_geom;
    }

    /* adds the face to the HugeSketch; false if it cannot be drawn (no triangles, no material yet) */
    public bool FillFaceMesh(FaceGeometry face_geom)
    {
        var fdef = face_geom.fdef;
        var ggeom = face_geom.group_geom;

        Vector3[] vertices;
        int[] triangles, v_map = null;
        if (fdef.custom_mesh != null)
        {
            vertices = fdef.custom_mesh.points;
            triangles = new int[fdef.custom_mesh.triangles.Length];
            for (int i = 0; i < triangles.Length; i++)       // 1-based, the sign tells about the edge
                triangles[i] = Math.Abs(fdef.custom_mesh.triangles[i]) - 1;
        }
        else if (!triangulator.TriangulateFace(fdef, out v_map, out triangles, out vertices))
            return false;
        if (triangles == null || triangles.Length < 3 || vertices.Length < 3)
            return false;

        var front = SideMaterial(fdef.mat1, ggeom)?.GetHSMaterial(true);
        var back = SideMaterial(fdef.mat2 ?? fdef.mat1, ggeom)?.GetHSMaterial(false);
        if (front == null || back == null)
            return false;

        var flags = (HugeSketch.EFaceFlags)0;
        if (ggeom.visibility == GroupGeometry.Visibility.Alternate)
            flags |= HugeSketch.EFaceFlags.AltStemColor;
        if (ggeom.no_receives_shadows)
            flags |= HugeSketch.EFaceFlags.NoReceivesShadows;
        if (ggeom.no_casts_shadows)
            flags |= HugeSketch.EFaceFlags.NoCastsShadows;

        Vector3 normal = transform.MultiplyVector((Vector3)fdef.plane.normal).normalized;
        var stems = new HashSet<(int, int)>();      // the visible edges of the loops, as pairs of vertices
        int first = 0;
        foreach (var loop in v_map == null ? new FaceDefinition.Loop[0] : new[] { fdef.loop }.Concat(fdef.holes ?? new FaceDefinition.Loop[0]))
        {
            for (int j = 0; j < loop.Length; j++)
                if (!loop.EdgeHidden(j))
                {
                    int a = v_map[first + j], b = v_map[first + (j + 1) % loop.Length];
                    stems.Add((Math.Min(a, b), Math.Max(a, b)));
                }
            first += loop.Length;
        }
        var stem_colors = HugeSketchStemPacker.Pack(triangles, vertices.Length, stems);

        large_sketch.Th_StartAddFace(normal, front, back, flags, ggeom._hs_zshift);
        for (int j = 0; j < vertices.Length; j++)
            large_sketch.Th_AddVertex(transform.MultiplyPoint3x4(vertices[j]), normal, stem_colors[j]);
        large_sketch.Th_AddTriangulation(triangles);
        large_sketch.Th_AddTextureCoord(MakeUVQMatrixTex(fdef, fdef.uv1, ggeom),
                                        MakeUVQMatrixTex(fdef, fdef.uv2, ggeom));
        large_sketch.Th_FaceComplete(out face_geom._ls_index1, out face_geom._ls_index2);
        stat_fgeoms++;
        return true;
    }

    static SourceMaterial SideMaterial(SourceMaterial mat, GroupGeometry ggeom)
    {
        return mat == null || (mat.is_default_material && ggeom.material != null) ? ggeom.material : mat;
    }

    /* The matrix from model coordinates to texture coordinates (in inches; the texture's size
     * scales them) for one side of a face: 'uv' holds the (u, v, q) of the face's origin, then
     * of its x, y and z axes.  Null if the side has no texture coordinates. */
    public static Matrix4x4? MakeUVQMatrixTex(FaceDefinition fdef, Vector3[] uv, GroupGeometry ggeom)
    {
        if (uv == null || uv.Length < 4 || !CheckFinite.IsFinite(uv))
            return null;
        var m = Matrix4x4.identity;
        m.SetColumn(0, uv[1]);
        m.SetColumn(1, uv[2]);
        m.SetColumn(2, uv[3]);
        m.SetColumn(3, new Vector4(uv[0].x, uv[0].y, uv[0].z, 1f));
        if (ggeom != null && !ggeom.is_identity)
            m = m * (Matrix4x4)ggeom.inverse;
        return m;
    }
}

}   // namespace

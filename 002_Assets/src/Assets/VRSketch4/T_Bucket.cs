/*
 * Runs the paint-bucket tool. It builds a palette of small sphere previews for the quick-access
 * materials. It samples the visible material from a face the controller is near. It paints faces,
 * faces inside groups, or whole groups reached by a laser. When the laser hits nothing,
 * HandleHover traces it and draws overlays; a trigger press starts a drag. During the drag,
 * HandleHover and HandleDrag collect targets into per-side face dictionaries and a group set.
 * HandleAccept turns these into pick commands, then a KPaint command and the "Paint" operation
 * prebuilt in InitializeTool. Static state is shared: the cached sphere meshes, the palette bucket
 * renderer's material (linked once by PrepareMenuOptions), and the whole-groups option read from
 * the registry.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VRSketch4.AffineSpace;
using VRSketch4.Dialog;

namespace VRSketch4
{
    /// <summary>
    /// Holds one drag selection at a time in instance fields. A press in HandleHover resets those
    /// fields and HandleDrag extends them. HandleAccept consumes them and HandleCancel drops them
    /// by setting them to null.
    /// </summary>
    public class T_Bucket : ToolBase
    {
        /// <summary>
        /// Slot 0 of every palette sphere's material array, drawn under the material preview that
        /// sits in slot 1.
        /// </summary>
        public Material tiledCheckerboard;

        /// <summary>
        /// Put into slot 2 of a palette sphere while onSelectMat reports it as selected, replacing
        /// any other outline.
        /// </summary>
        public Material selectedOutlineMaterial;

        /// <summary>
        /// Put into slot 2 of the palette sphere whose material is the model's selected material,
        /// whenever the sphere is not otherwise selected.
        /// </summary>
        public Material currentOutlineMaterial;

        // copyMat is shown over a face on which the "eyedropper" is.
        public Material copyMat;
        // changeMat is shown over a face we will try to paint.
        public Material changeMat;
        /// <summary>
        /// Used instead of copyMat when the face's visible material is already the selected one, so
        /// sampling would change nothing.
        /// </summary>
        public Material copyMatNoop;
        /// <summary>
        /// Used instead of changeMat when the hovered target already carries the selected material,
        /// so painting it would be a no-op.
        /// </summary>
        public Material changeMatNoop;
        /// <summary>
        /// Replaces changeMat (but not changeMatNoop) when the target is a face reached inside a
        /// group or component.
        /// </summary>
        public Material changeMatDigSubgroup;
        /// <summary>
        /// Returned as-is by GetMaterialForPointer for the model's default material; it is never
        /// copied or tinted.
        /// </summary>
        public Material defaultMatForPointer;
        /// <summary>
        /// Template for non-default materials with IsFullyOpaque true; it gets tinted through a
        /// property block or a fresh copy.
        /// </summary>
        public Material genericMatForPointerOpaque;
        /// <summary>
        /// Template for non-default materials that are not fully opaque; otherwise handled exactly
        /// like the opaque one.
        /// </summary>
        public Material genericMatForPointerTransparent;
        ///<summary>Full pointer to use as the paint bucket pointing at a face.</summary>
        public O_Pointer paintBucketWithArrow;

        /// <summary>
        /// Instantiated once per PrepareMenuOptions call as an extra tool; executing it opens
        /// MaterialsDialog and switches to the bucket tool.
        /// </summary>
        public GrayTool tableauMaterialsPrefab;

        /// <summary>
        /// Ray material when the laser target can be painted with a change.
        /// </summary>
        public Material applyMat;
        /// <summary>
        /// Ray material when the target is locked, unsupported or empty.
        /// </summary>
        public Material cantApplyMat;
        /// <summary>
        /// Ray material when the target already has the selected material.
        /// </summary>
        public Material noopApplyMat;

        /// <summary>
        /// Ray material while the laser is on a sphere of the materials dialog (a valid quick
        /// index).
        /// </summary>
        public Material takeSphereMat;
        /// <summary>
        /// Ray material while the laser is inside the materials dialog but not on a sphere.
        /// </summary>
        public Material betweenSpheresMat;

        /// <summary>
        /// Template copied once into face_color_mat at the first press, then re-tinted with the
        /// selected material's colour on every press.
        /// </summary>
        public Material paintingFaceMat;
        /// <summary>
        /// Template copied once into group_color_mat; only its alpha is kept, with the colour
        /// coming from the selected material.
        /// </summary>
        public Material paintingGroupMat;

        /// <summary>
        /// Passed to KApplyGeometry.Prebuild for the "Paint" operation in InitializeTool.
        /// </summary>
        public GameObject paintBucketEmptyPrefab;   // see Prebuild("Paint")

        /// <summary>
        /// Used both as the prefab EnterEditUVMode instantiates when no T_EditUV exists and as the
        /// source of the texture-position pointer in InitializeTool.
        /// </summary>
        public T_EditUV editUVTool;

        // materials prefab, lazily built by GetMatPrefab()
        private GrayTool matPrefab;

        // meshes for matPrefab
        static private Mesh matSphereDoubleMesh, matSphereSingleMesh;

        /// <summary>
        /// Pointer shown by HandleHover when the touched item is an image, which cannot be sampled.
        /// </summary>
        static O_Pointer cantDoThat { get => selection.cantUseToolPrefab; }

        /// <summary>
        /// Builds, or returns from the static cache, a sphere of radius 0.027 used for palette
        /// previews. The grid has 33 rows around the y axis and 17 columns from pole to pole. The
        /// double-sided variant stores each vertex twice: even indices carry inward normals and odd
        /// indices carry outward normals. Each half gets its own sub-mesh so two materials can
        /// render the inside and the outside. Each variant is built at most once and then reused by
        /// every caller.
        /// </summary>
        public static Mesh GetMatSphereMesh(bool double_sided = true)
        {
            Mesh result = double_sided ? matSphereDoubleMesh : matSphereSingleMesh;
            if (result != null)
                return result;

            List<Vector3> positions = new List<Vector3>();
            List<Vector3> normals = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            // table_y sweeps the longitude ay through 0..2π in steps of π/16. That gives 33 rows
            // so the seam has its own duplicate column of vertices, and it lets tex_y run from 0
            // to 2.
            for (int table_y = 0; table_y <= 32; table_y++)
            {
                float ay = table_y * ((float)Math.PI / 16);
                // Forces the last row to use exactly the same angle as the first, so the seam
                // vertices coincide instead of leaving a sliver gap.
                if (table_y == 32) ay = 0f;    // fix the rounding error
                float sin_ay = Mathf.Sin(ay), cos_ay = Mathf.Cos(ay);
                float tex_y = table_y / 16f;
                // table_x from -8 to 8 gives the latitude ax from -π/2 to +π/2, i.e. 17 vertices
                // from pole to pole, mapped to tex_x from 0 to 1.
                for (int table_x = -8; table_x <= 8; table_x++)
                {
                    float ax = table_x * ((float)Math.PI / 16);
                    float sin_ax = Mathf.Sin(ax), cos_ax = Mathf.Cos(ax);
                    float tex_x = (table_x + 8) / 16f;
                    // A point on the unit sphere, with sin_ax as the height. Example: ax = 0 and
                    // ay = 0 give (1, 0, 0); ax = π/2 gives (0, 1, 0), the top pole.
                    Vector3 pos = new Vector3(cos_ay * cos_ax, sin_ax, sin_ay * cos_ax);
                    positions.Add(.027f * pos);
                    // The first copy's normal points inward; in the double-sided case it has an
                    // even index and belongs to sub-mesh 0.
                    normals.Add(-pos);
                    uvs.Add(new Vector2(tex_y, tex_x));
                    if (double_sided)
                    {
                        positions.Add(.027f * pos);
                        normals.Add(pos);
                        uvs.Add(new Vector2(tex_y, tex_x));
                    }
                }
            }
            // 33 rows × 17 columns = 561 vertices, doubled when each vertex has an inward and an
            // outward copy.
            Debug.Assert(positions.Count == 561 * (double_sided ? 2 : 1));
            List<int> triangles = new List<int>();
            for (int table_y = 0; table_y < 32; table_y++)
            {
                // Each row holds 17 vertices, so the same column in the next row is at index + 17.
                int stride = table_y * 17;
                for (int table_x = 0; table_x < 16; table_x++)
                {
                    if (double_sided)
                    {
                        // Indices are doubled to address only the even, inward-normal copies. The
                        // quad (x, x+1, and the next row's x, x+1) is split into two triangles.
                        triangles.Add(2 * (stride + (table_x+1)));
                        triangles.Add(2 * (stride + table_x));
                        triangles.Add(2 * (stride + (table_x+1) + 17));
                        triangles.Add(2 * (stride + (table_x+1) + 17));
                        triangles.Add(2 * (stride + table_x));
                        triangles.Add(2 * (stride + table_x + 17));
                    }
                    else
                    {
                        // The single-sided mesh uses the opposite winding from the double-sided
                        // sub-mesh 0, so its outward side is the one that faces out.
                        triangles.Add(stride + table_x);
                        triangles.Add(stride + (table_x+1));
                        triangles.Add(stride + (table_x+1)+17);
                        triangles.Add(stride + table_x);
                        triangles.Add(stride + (table_x+1)+17);
                        triangles.Add(stride + table_x+17);
                    }
                }
            }
            result = new Mesh();
            // Double-sided spheres need two sub-meshes so a renderer can assign separate materials
            // to the inner and outer faces.
            result.subMeshCount = double_sided ? 2 : 1;
            result.SetVertices(positions);
            result.SetNormals(normals);
            result.SetUVs(0, uvs);
            // The final false skips recomputing bounds per sub-mesh; bounds are computed once at
            // the end.
            result.SetTriangles(triangles, 0, false);
            if (double_sided)
            {
                // same thing, but changing vertices for sub-mesh 1
                for (int i = 0; i < triangles.Count; i += 3)
                {
                    // Swapping the first two indices reverses the winding. Adding 1 moves every
                    // index to the odd, outward-normal copy. Example: triangle (2, 0, 36) becomes
                    // (1, 3, 37).
                    int tmp = triangles[i + 1]; triangles[i + 1] = triangles[i]; triangles[i] = tmp;
                    triangles[i] += 1; triangles[i + 1] += 1; triangles[i + 2] += 1;
                }
                result.SetTriangles(triangles, 1, false);
            }
            // Needed because every SetTriangles call above passed false for bounds calculation.
            result.RecalculateBounds();
            if (double_sided)
                matSphereDoubleMesh = result;
            else
                matSphereSingleMesh = result;
            return result;
        }

        // Returns a disabled, non-kinematic(!) prefab.
        private GrayTool GetMatPrefab()
        {
            if (matPrefab != null)
                return matPrefab;
            Mesh mesh = GetMatSphereMesh();
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // Removing the collider leaves the template non-kinematic, as the comment above notes;
            // no other physics setup is done here.
            go.GetComponent<Collider>().DestroyComponent();
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            matPrefab = go.AddComponent<GrayTool>();
            go.SetActive(false);

            // Set on the template so every instantiated material sphere inherits white hint text.
            matPrefab.textHintColor = Color.white;  //texts of all materials should be white
            return matPrefab;
        }

        /// <summary>
        /// Gives the row lengths of a colour grid: 10 cells for the gray row 0, 8 cells for each of
        /// rows 1..12, and -1 past the last row. These lengths match the entry counts of _COL_GRAY,
        /// _mapping and _COL.
        /// </summary>
        private static int GetColorArrayLineLength(int y)
        {
            if (y == 0)
                return 10;
            else if (y <= 12)
                return 8;
            else
                return -1;
        }

        /// <summary>
        /// Row 0 returns an opaque gray from _COL_GRAY[x]. Any other row picks an entry of _COL
        /// counted from the end, then uses its r, g and b bytes (each 0..4) as indexes into the
        /// 5-entry row _mapping[x]. That row maps each channel level to an output byte.
        /// </summary>
        private static Color32 GetColorForArray(int x, int y)
        {
            if (y == 0)
                return new Color32(_COL_GRAY[x], _COL_GRAY[x], _COL_GRAY[x], 255);
            // Example: y = 1 gives _COL[11], the last entry, and y = 12 gives _COL[0]. This is why
            // rows stop at 12, the length of _COL.
            Color32 col_index = _COL[_COL.Length - y];
            byte[] mapping = _mapping[x];
            return new Color32(mapping[col_index.r], mapping[col_index.g], mapping[col_index.b], 255);
        }

        /// <summary>
        /// Ten gray levels, one per cell of row 0 of the colour grid.
        /// </summary>
        private static readonly byte[] _COL_GRAY = new byte[] {
            0xFF, 0xE2, 0xC6, 0xAA, 0x8E, 0x72, 0x56, 0x3A, 0x1E, 0x00,
        };
        /// <summary>
        /// Twelve hue entries whose channel values 0..4 are indexes into a _mapping row, not colour
        /// bytes; their alpha is not used by GetColorForArray.
        /// </summary>
        private static readonly Color32[] _COL = new Color32[]{
            new Color32(0x04,0x00,0x00,0x04),   // #FF0000
            new Color32(0x04,0x01,0x00,0x04),   // #FF3F00
            new Color32(0x04,0x02,0x00,0x04),   // #FF7F00
            new Color32(0x04,0x03,0x00,0x04),   // #FFBF00
            new Color32(0x04,0x04,0x00,0x04),   // #FFFF00
            new Color32(0x02,0x04,0x00,0x04),   // #7FFF00
            new Color32(0x00,0x04,0x00,0x04),   // #00FF00
            new Color32(0x00,0x04,0x04,0x04),   // #00FFFF
            new Color32(0x00,0x00,0x04,0x04),   // #0000FF
            new Color32(0x02,0x00,0x04,0x04),   // #7F00FF
            new Color32(0x04,0x00,0x04,0x04),   // #FF00FF
            new Color32(0x04,0x00,0x02,0x04),   // #FF007F
        };

        /// <summary>
        /// Eight rows of five output bytes, one row per column 0..7 of the coloured grid rows.
        /// </summary>
        private static readonly byte[][] _mapping = new byte[][]{
             new byte[]{ 0xCC, 0xD8, 0xE5, 0xF2, 0xFF },
             new byte[]{ 0x99, 0xB2, 0xCC, 0xE5, 0xFF },
             new byte[]{ 0x65, 0x8C, 0xB2, 0xD8, 0xFF },
             new byte[]{ 0x32, 0x65, 0x99, 0xCC, 0xFF},
             new byte[]{ 0x00, 0x3F, 0x7F, 0xBF, 0xFF },
             new byte[]{ 0x00, 0x33, 0x66, 0x99, 0xCC },
             new byte[]{ 0x00, 0x26, 0x4C, 0x72, 0x99 },
             new byte[]{ 0x00, 0x19, 0x33, 0x4c, 0x66 },
        };

        /// <summary>
        /// Builds the palette shown next to this tool: one sphere for the default material, then
        /// one per quick-access material, laid out three per row, plus a tableau button that opens
        /// the materials dialog. Material assignment on each sphere is deferred until activation.
        /// The first call also links the bucket's "Paint" renderer to the static fields used by
        /// UpdateMaterialInPaintBucket.
        /// </summary>
        public override void PrepareMenuOptions(AddGrayedToolDelegate add_tool)
        {
            // scene gameobject to instantiate
            GrayTool basemat = GetMatPrefab();

            // fills 'materials'
            List<SourceMaterial> materials = model.materials.GetQuickAccessMaterials();

            var myGrayTool = GetComponent<GrayTool>();

            // Done only once per run, because t_bucket and bucket_material are static. Until this
            // runs, UpdateMaterialInPaintBucket does nothing.
            if (t_bucket == null)
            {
                var o_toolprefab = myGrayTool.GetToolPrefabInstance();
                var t_paint = o_toolprefab.transform.Find("Bucket/Paint");
                // Renderer.material gives this renderer its own material instance.
                // UpdateMaterialInPaintBucket can therefore overwrite its shader and properties
                // without touching shared assets.
                bucket_material = t_paint.GetComponent<Renderer>().material;
                t_bucket = this;
                UpdateMaterialInPaintBucket();
            }

            // build the material spheres
            List<GrayTool> tools2 = new List<GrayTool>();
            // One property block is shared by every sphere's onActivate. It is cleared before each
            // use, so values from a previously activated sphere do not leak.
            var mpb = new MaterialPropertyBlock();
            // Index -1 stands for the default material, so the default sphere always comes first
            // and the loop makes materials.Count + 1 spheres.
            for (int i = -1; i < materials.Count; i++)
            {
                SourceMaterial srcmaterial;
                if (i < 0)
                    srcmaterial = model.materials.GetDefaultMaterial();
                else
                    srcmaterial = materials[i];

                // instantiate the basemat, change the material to make a tool
                GrayTool tool = GameObject.Instantiate(basemat, transform.parent);

                // Runs once, on the first activation or selection of the sphere. It assigns the
                // checkerboard, the pointer material for srcmaterial (coloured through mpb at slot
                // 1), and the current-material outline if applicable. It then sets itself to null
                // so later calls skip it.
                tool.onActivate = delegate ()
                {
                    mpb.Clear();
                    Material srcmat = GetMaterialForPointer(srcmaterial, mpb, out bool new_mat);
                    Material[] srcmats = new Material[]{
                        tiledCheckerboard,
                        srcmat,
                    };
                    // A third material slot is added only for the sphere of the currently selected
                    // material, giving it the current outline.
                    if (srcmaterial == model.materials.GetSelectedMaterial()) {
                        Array.Resize(ref srcmats, 3);
                        srcmats[2] = currentOutlineMaterial;
                    }
                    var r = tool.GetComponent<Renderer>();
                    r.sharedMaterials = srcmats;
                    r.SetPropertyBlock(mpb, 1);
                    // Clearing the delegate is what makes onSelectMat call it at most once.
                    tool.onActivate = null;
                };

                // Updates slot 2 on selection changes. The selected outline takes priority, the
                // current-material outline is shown otherwise, and the array is trimmed back to
                // two slots when neither applies. The array is read back from the renderer, so
                // onActivate must have run first.
                tool.onSelectMat = delegate(bool selected)
                {
                    // Ensures the base materials exist before they are read below, in case the
                    // sphere is selected before it was ever activated.
                    if (tool.onActivate != null)
                        tool.onActivate();
                    var r = tool.GetComponent<Renderer>();
                    Material[] srcmats = r.sharedMaterials;
                    if (selected)
                    {
                        Array.Resize(ref srcmats, 3);
                        srcmats[2] = selectedOutlineMaterial;
                    }
                    else if (srcmaterial == model.materials.GetSelectedMaterial())
                    {
                        Array.Resize(ref srcmats, 3);
                        srcmats[2] = currentOutlineMaterial;
                    }
                    else
                        Array.Resize(ref srcmats, 2);
                    r.sharedMaterials = srcmats;
                };

                // Picking a sphere makes its material the selected one, refreshes the bucket
                // preview, and switches the controller back to this bucket tool.
                tool.executeCmd = delegate(BaroqueUI.Controller ctrl)
                {
                    ActionTakeMaterial(srcmaterial);
                    tsel_ui.ChangeSelectedTool(ctrl, myGrayTool);
                };
                tool.toolName = srcmaterial.display_name;
                tool.toolNameAlternatePosition = true;

                tools2.Add(tool);
            }
            // ii walks the spheres, j counts rows and i counts columns, up to 3 per row. left
            // remembers the first sphere of the previous row.
            int ii = 0;
            GrayTool left = myGrayTool;
            for (int j = 0; ii < tools2.Count; j++)
            {
                GrayTool left_row = left;
                for (int i = 0; i < 3 && ii < tools2.Count; i++)
                {
                    GrayTool t = tools2[ii++];
                    // Offsets from this tool's original position. Example: the fourth sphere (j =
                    // 1, i = 0) goes to (.13, .14, 0) and the sixth (j = 1, i = 2) to (.282, .14,
                    // 0).
                    t.transform.localPosition = myGrayTool.original_xyz +
                        new Vector3(.13f + .076f * i, .06f + .08f * j, 0);
                    // The first sphere of a row is passed the first sphere of the row before (this
                    // tool for row 0); later spheres are passed the sphere placed just before them
                    // in the same row.
                    add_tool(t, left_row);
                    left_row = t;
                    if (i == 0)
                        left = t;
                }
            }

            // Refreshes this tool's label from the current material, which may have changed since
            // the last menu build.
            UpdateToolName(model.materials.GetSelectedMaterial());

            // Placed just above this tool and registered with this tool as its neighbour, separate
            // from the sphere grid.
            var tools_tableau = GameObject.Instantiate(tableauMaterialsPrefab, transform.parent);
            tools_tableau.transform.localPosition = myGrayTool.original_xyz + new Vector3(0, .09f, 0);
            tools_tableau.executeCmd = delegate(BaroqueUI.Controller ctrl)
            {
                PopupDialogsContainer.OpenDialog<MaterialsDialog>(ctrl,
                    0.0f, null, false, false);
                MaterialBaseContent.SwitchToBucketTool(ctrl);
            };
            add_tool(tools_tableau, myGrayTool);
        }

        /// <summary>
        /// Drops the laser cache and the reused sibling set, so the next hover rebuilds them from
        /// the current scene.
        /// </summary>
        public override void HandleClickToolBoxButton()
        {
            LaserFinder.ClearCache();
            _siblings = null;
        }

        ///<summary>Returns true if the normal of the face is on the "front" side,
        /// that is, pointing with the same direction as the controller.</summary>
        private bool OnFront(BaroqueUI.Controller ctrl, Selection.Select closest)
        {
            // A plain face is tested with its own plane normal.
            if (closest is Selection.SelectOnFace closest_face)
                return OnFront(ctrl, closest_face.face);

            // For a face inside a group, the face plane is first transformed by the group's
            // matrix, so the normal is compared in the same space as the ray.
            if (closest is Selection.SelectGroup closest_group &&
                closest_group.item_select is Selection.SelectOnFace closest_gface)
            {
                var face = closest_gface.face;
                var new_plane = face.plane.Transform(closest_group.ggeom.matrix).GrowRandomlyToPlane();
                return OnFront(ctrl, new_plane.normal);
            }

            // Anything that is neither a face nor a face inside a group counts as front.
            return true;
        }

        private bool OnFront(BaroqueUI.Controller ctrl, FaceDefinition face)
        {
            return OnFront(ctrl, face.plane.normal);
        }

        /// <summary>
        /// The ray direction is converted into model space and compared with the normal. The front
        /// side is the one the ray travels against. Example: normal (0, 0, 1) with ray direction
        /// (0, 0, -1) gives a dot of -1, so front; a ray going (0, 0, 1) gives +1, so back. A ray
        /// exactly in the plane counts as front.
        /// </summary>
        private bool OnFront(BaroqueUI.Controller ctrl, Vector3d normal)
        {
            Vector3 ctrl_dir = model.transform.InverseTransformVector(LaserFinder.RayDirection(ctrl));
            return Vector3.Dot((Vector3)normal, ctrl_dir) <= 0;
        }


        ///<summary>Draw an overlay for a face, or for a face in a copy of the face
        /// if ggeoms is not null.</summary>
        private void DrawOverlayOneFace(FaceDefinition fdef,
            HashSet<GroupGeometry> ggeoms, bool on_front,
            Material mat, Material mat2 = null)
        {
            // A null set means a face of the current group, drawn once at its own place. Otherwise
            // the face is drawn once per group geometry, using that group's matrix.
            if (ggeoms == null)
            {
                OverlayFace(fdef, mat, mat2, on_front);
                return;
            }
            foreach (var ggeom in ggeoms)
                OverlayFace(fdef, mat, mat2, on_front, null, ggeom.matrix);
        }

        /// <summary>
        /// Outlines a group by boxing the bounds of its definition's contents, oriented by the
        /// group's rotated definition matrix.
        /// </summary>
        private void DrawOverlayOneGroup(Geometry.ReadAccess read_access,
            GroupGeometry ggeom, Material mat, Material mat2 = null)
        {
            var gdef = ggeom.gdef;
            var bounds = read_access.ComputeBounds(gdef.cdef);
            var bounds_for_transform = new NotAlignedBounds(bounds, ggeom.GetRotatedGDefMatrix());
            OverlayBox(bounds_for_transform, mat, mat2);
        }

        ///<summary>Draw an additional overlay for either a face or a sub-group (top-level)</summary>
        private void DrawOverlayOneItem(Selection.Select closest, bool on_front, Material mat)
        {
            // A plain face is drawn alone, with no group copies.
            if (closest is Selection.SelectOnFace face_closest)
            {
                DrawOverlayOneFace(face_closest.face, null, on_front, mat);
            }
            else if (closest.IsSubgroup(realgroup: true))
            {
                var subgroup = (Selection.SelectGroup)closest;
                // In whole-groups mode, hovering anything inside a group outlines the top-level
                // group's box. TryReadAccess may return null, in which case nothing is drawn this
                // frame.
                if (GetWholeGroupsOption())
                {
                    using (var geom_access = model.geometry.TryReadAccess())
                    {
                        if (geom_access != null)
                            DrawOverlayOneGroup(geom_access, subgroup.topggeom, mat);
                    }
                }
                else
                {
                    if (subgroup.item_select is Selection.SelectOnFace item_select)
                    {
                        // The sibling set is reused across frames to avoid allocating on every
                        // hover. It is reset to null by HandleClickToolBoxButton.
                        if (_siblings == null)
                            _siblings = new HashSet<GroupGeometry>();
                        else
                            _siblings.Clear();

                        // The hovered face is overlaid in every other instance that
                        // AddSiblingGGeoms accepts, because painting it changes them too.
                        AddSiblingGGeoms(_siblings, subgroup.ggeom);

                        DrawOverlayOneFace(item_select.face, _siblings, on_front, mat);
                    }
                }
            }
        }

        /// <summary>
        /// Draws the whole drag selection. Front faces and back faces are drawn with the painting
        /// colour plus changeMat, then selected groups as boxes. Unlike hover drawing, this waits
        /// for read access, so the selection is never skipped.
        /// </summary>
        private void DrawSelection()
        {
            var face_color = face_color_mat;
            var mat = changeMat;
            foreach (var chosen_face_kind in selected_faces_front)
                DrawOverlayOneFace(chosen_face_kind.Key,
                    chosen_face_kind.Value, true, face_color, mat);
            foreach (var chosen_face_kind in selected_faces_back)
                DrawOverlayOneFace(chosen_face_kind.Key,
                    chosen_face_kind.Value, false, face_color, mat);

            var group_color = group_color_mat;
            if (selected_groups.Count > 0)
            {
                using (var geom_access = model.geometry.WaitReadAccess())
                {
                    foreach (var ggeom in selected_groups)
                        DrawOverlayOneGroup(geom_access, ggeom, group_color, mat);
                }
            }
        }

        /// <summary>
        /// Traces the laser, classifies what it hits, and draws the hint, pointer and ray. It
        /// returns true only when the hit can be painted. On a false result, closest may be null.
        /// dig_subgroups is updated in place: it is turned off when the hit belongs to the current
        /// selection, so the whole selection is painted instead of the face inside it.
        /// </summary>
        private bool PickMaterialWithLaserLine(
            BaroqueUI.Controller ctrl,
            out Selection.Select closest, out bool on_front, out Material mat,
            bool check_mat_dialog,  // usually false, see PickMaterialIfAlreadyHovering
            ref bool dig_subgroups,
            bool ignore_selection = false)  // usually false
        {
            // do_trace starts as the trace result and is forced to false below for dialog hits,
            // locked targets and unsupported targets.
            bool do_trace = LaserFinder.RayTrace(ctrl, out Ray ray, out float t_len, out closest);
            string face_group_name = null;
            string tooltip_title = null;
            Material pointer_mat;

            // check the material dialog used in material-selection mode instead
            if (check_mat_dialog && MaterialBaseContent.TryPickMaterialFromRay(ctrl, ray, out int quick_index, out float alt_t_len))
            {
                on_front = true;  // not really important
                closest = null;   // same thing
                mat = null;       // same thing
                // No paint target exists in dialog mode; the ray only shows whether a sphere is
                // under it, and its length comes from the dialog hit.
                pointer_mat = quick_index >= 0 ? takeSphereMat : betweenSpheresMat;
                t_len = alt_t_len;
                if (quick_index >= 0)
                    MaterialBaseContent.EnterTemporarilyFromAfar(quick_index);
                // Clicking on the dialog selects the material directly; this path still returns
                // false, so no painting drag begins.
                if (ctrl.triggerPressed)
                    MaterialBaseContent.ClickOnTemporaryMaterial();
                do_trace = false;
                tooltip_title = "select material";
            }
            else
            {
                // Reset so the code below knows the dialog path was not taken.
                check_mat_dialog = false;
                on_front = OnFront(ctrl, closest);
                mat = changeMat;
                pointer_mat = applyMat;
                
                // Skipped when ignore_selection is set (during HandleDrag), so a drag keeps its
                // initial mode even when it crosses selected items.
                if (dig_subgroups && !ignore_selection)
                    dig_subgroups =
                        closest == null || !selection.IsTogetherWithSelection(closest);

                // Both the overlay and the ray switch to their no-op variants when painting would
                // not change the target's material.
                if (ExistingActualMaterialIsCurrent(closest, on_front, dig_subgroups)) {
                    mat = changeMatNoop;
                    pointer_mat = noopApplyMat;
                }

                bool ok;
                if (closest is Selection.SelectOnFace)
                {
                    face_group_name = "face";
                    ok = true;
                }
                else if (closest != null && closest.IsSubgroup(realgroup: true))
                {
                    // Whole-group mode: the target is the top-level group, named "component" or
                    // "group" for the hint. A locked group blocks painting and lets IsLocked
                    // supply the hint text.
                    if (!dig_subgroups)
                    {
                        var gdef = ((Selection.SelectGroup)closest).topggeom;
                        if (gdef.gdef.cdef.is_component_instance)
                            face_group_name = "component";
                        else
                            face_group_name = "group";
                        if (closest.IsLocked(ref tooltip_title))
                        {
                            face_group_name = null;
                            pointer_mat = cantApplyMat;
                            do_trace = false;
                        }
                        ok = true;
                    }
                    else if (((Selection.SelectGroup)closest).item_select is Selection.SelectOnFace)
                    {
                        face_group_name = "face inside group/component";
                        if (mat == changeMat)
                            mat = changeMatDigSubgroup;
                        // Walks from the face's own group up to, but not including, the top-level
                        // group. Any locked group on the way blocks painting the face.
                        for (var ggeom = ((Selection.SelectGroup)closest).ggeom;
                             ggeom != null && ggeom != ((Selection.SelectGroup)closest).topggeom;
                             ggeom = ggeom.parent) {
                            if (ggeom.gdef.locked) {
                                face_group_name = null;
                                pointer_mat = cantApplyMat;
                                do_trace = false;
                                tooltip_title = "locked group/component";
                                break;
                            }
                        }
                        ok = true;
                    }
                    else
                        ok = false;
                }
                else
                    ok = false;

                // For anything else (empty space or a non-face item in a group), the ray is drawn
                // 15 units long in model space with the can't-apply colour, and closest is
                // cleared.
                if (!ok)
                {
                    closest = null;
                    pointer_mat = cantApplyMat;
                    t_len = model.transform.InverseTransformVector(
                        LaserFinder.RayDirection(ctrl) * 15f).magnitude;
                    do_trace = false;
                }
            }

            // The hint names the selection instead of the item when the item is part of the
            // current selection, because painting then applies to the whole selection.
            if (face_group_name != null)
                tooltip_title = "paint " + (
                   selection.IsTogetherWithSelection(closest) ? "selection" : face_group_name);
            CustomHint(ctrl, tooltip_title, false, false);
            OverlayPointer(GetPos(ctrl), GetRot(ctrl));

            OverlayRay(ray, t_len, pointer_mat);

            return do_trace;
        }

        ///<summary>Shows painting a group or a face, or taking a material from a face.</summary>
        protected override bool HandleHover(BaroqueUI.Controller ctrl)
        {
            // 35 is passed as the reach limit for direct touching. Beyond it the result is
            // SelectVoid and the laser path is used.
            var closest = FindClosest(ctrl, 35);

            AlignmentHapticFeedback(closest, ctrl, true);

            // Per-controller menu state is reset every frame. It stays empty unless a face is
            // found below, which is what ToolMenuCommands checks.
            var take_menu = ctrl.GetAdditionalData<TakeMaterialMenu>(ref take_materials_menu);
            take_menu.fdef = null;
            take_menu.ggeom = null;

            // Laser mode: previews painting and, on press, starts a drag selection. The other
            // branch samples the material of a touched face.
            if (closest is Selection.SelectVoid)
            {
                // The laser digs into groups only when the whole-groups option is off;
                // PickMaterialWithLaserLine may turn this off further.
                bool dig_subgroups = !GetWholeGroupsOption();
                if (!PickMaterialWithLaserLine(ctrl,
                        out closest, out bool on_front, out Material mat,
                        check_mat_dialog: true, dig_subgroups: ref dig_subgroups))
                    return false;

                if (closest != null)
                {
                    // When the hit is part of the selection, the selection's outline is tinted
                    // with the overlay material's outline colour instead of drawing an item
                    // overlay.
                    if (selection.IsTogetherWithSelection(closest))
                        overlay_selection_color = mat.GetColor("g_vOutlineColor");
                    else
                        DrawOverlayOneItem(closest, on_front, mat: mat);

                    // Records the face under the laser so the tool menu can sample it or edit its
                    // texture. ggeom_is_current marks faces of the open group, since only those
                    // allow texture editing.
                    if (closest is Selection.SelectOnFace)
                    {
                        using (var geom_access = model.geometry.TryReadAccess())
                        {
                            if (geom_access != null)
                            {
                                take_menu.fdef = ((Selection.SelectOnFace)closest).face;
                                take_menu.ggeom = geom_access.CurrentGroup();
                                take_menu.ggeom_is_current = true;
                            }
                        }
                    }
                    else if (closest is Selection.SelectGroup)
                    {
                        var group = (Selection.SelectGroup)closest;
                        if (group.item_select is Selection.SelectOnFace face_select)
                        {
                            take_menu.fdef = face_select.face;
                            take_menu.ggeom = group.ggeom;
                            take_menu.ggeom_is_current = false;
                        }
                    }
                    take_menu.on_front = on_front;
                }

                // A press starts a new drag selection and returns true; HandleDrag then extends it
                // and HandleAccept applies it.
                if (PressDown(ctrl))
                {
                    if (face_color_mat == null)
                    {
                        group_color_mat = new Material(paintingGroupMat);
                        face_color_mat = new Material(paintingFaceMat);
                    }
                    // The painting overlays take their RGB from the selected material and keep
                    // each template's own alpha.
                    Color color = model.materials.GetSelectedMaterial().color;
                    color.a = paintingFaceMat.color.a;
                    face_color_mat.color = color;
                    color.a = paintingGroupMat.color.a;
                    group_color_mat.color = color;

                    // empty by default, no selection
                    selected_faces_front = new Dictionary<FaceDefinition, HashSet<GroupGeometry>>();
                    // The per-side face maps hold, for each face, null for a face in the open
                    // group, or the set of group instances to paint it in.
                    selected_faces_back = new Dictionary<FaceDefinition, HashSet<GroupGeometry>>();
                    selected_groups = new HashSet<GroupGeometry>();
                    selected_the_current_selection = false;

                    // If the pressed item is part of the current selection, every selected item is
                    // added first, using whole groups. The flag records whether any of them was
                    // added, so the paint keeps the selection afterwards.
                    if (selection.IsTogetherWithSelection(closest))
                    {
                        foreach (var sel in selection.currently_selected)
                        {
                            selected_the_current_selection |= AddSelection(sel,
                                on_front, dig_subgroups: false);
                        }
                    }

                    // The pressed item itself is always tried too; a duplicate of a selection
                    // entry is ignored by AddSelection.
                    AddSelection(closest, on_front, dig_subgroups);
                    return true;
                }
            }
            else
            {
                // Direct-contact mode: only sampling happens here; painting needs the laser.
                FaceDefinition fdef = PickFace(closest,
                    out GroupGeometry ggeom, out bool ggeom_is_current, out bool is_image);

                Materials.SourceUV existing_source_uv = null;
                SourceMaterial existing_mat = null;
                string mat_status = null;
                bool on_front = true;
                if (fdef != null && ggeom != null)
                {
                    on_front = OnFront(ctrl, fdef);
                    take_menu.fdef = fdef;
                    take_menu.ggeom = ggeom;
                    take_menu.ggeom_is_current = ggeom_is_current;
                    take_menu.on_front = on_front;

                    Material mat = copyMat;
                    existing_mat = ExistingVisibleMaterial(fdef,
                        ggeom, on_front, out existing_source_uv, /* ignore */ out _);
                    // The hint says the face already matches when its visible material is the
                    // selected one, and offers to sample it otherwise.
                    if (existing_mat == model.materials.GetSelectedMaterial())
                    {
                        mat = copyMatNoop;
                        mat_status = string.Format("got '{0}'", existing_mat.display_name);
                    }
                    else
                        mat_status = string.Format("sample material '{0}'", existing_mat.display_name);

                    // The overlay is drawn on the face in its own coordinates, with no group
                    // matrix.
                    OverlayFace(fdef, mat, null, on_front);
                } else if (is_image)
                    mat_status = "can't sample image, explode it first";
                CustomHintSticky(ctrl, closest, mat_status);

                // When a face is touched, the pointer is rotated so its up axis follows the face
                // normal, flipped on the back side, making the bucket lean on the surface.
                Quaternion Rot = GetRot(ctrl);
                if (fdef != null)
                {
                    Vector3 want_up = (Vector3)fdef.plane.normal;
                    if (!on_front)
                        want_up = -want_up;
                    Vector3 result_up = Rot * Vector3.up;
                    Rot = Quaternion.FromToRotation(result_up, want_up) * Rot;
                }
                // Images get the can't-use pointer; everything else gets the bucket with arrow.
                OverlayPointer(closest.GetPoint(), Rot,
                    is_image ? cantDoThat : paintBucketWithArrow);
                // Sampling needs a visible material and a press; the method still returns false,
                // so no drag starts.
                if (existing_mat != null && PressDown(ctrl))
                {
                    ActionTakeMaterial(existing_mat, existing_source_uv);
                }
            }

            // Only a laser press that starts a drag returns true.
            return false;
        }

        /// <summary>
        /// Shader property IDs, looked up on first use by GetMaterialForPointer; zero means not yet
        /// looked up.
        /// </summary>
        private static int _prop_maintex, _prop_color;

        /// <summary>
        /// Returns a pointer material that shows srcmat. With a property block, the shared template
        /// is returned and the colour and texture go into the block, so new_mat is false. Without
        /// one, a new copy is made and tinted, and new_mat is true; the caller owns that copy and
        /// must destroy it, as UpdateMaterialInPaintBucket does.
        /// </summary>
        private Material GetMaterialForPointer(SourceMaterial srcmat,
            MaterialPropertyBlock opt_out_mpb, out bool new_mat)
        {
            // The default material gets its dedicated pointer material, untouched; the property
            // block, if any, is left empty.
            if (srcmat == model.materials.GetDefaultMaterial())
            {
                new_mat = false;
                return defaultMatForPointer;
            }

            if (_prop_color == 0)
            {
                _prop_maintex = Shader.PropertyToID("_MainTex");
                _prop_color = Shader.PropertyToID("_Color");
            }

            var source_mat = srcmat.IsFullyOpaque ? genericMatForPointerOpaque : genericMatForPointerTransparent;
            if (opt_out_mpb == null)
            {
                new_mat = true;
                source_mat = new Material(source_mat);
            }
            else
                new_mat = false;
            var mat_color = srcmat.color;
            var mat_tex = srcmat.CurrentTexture;
            if (mat_tex != null)
            {
                // With a texture, RGB is set to white so the texture shows untinted; the
                // material's alpha is kept.
                mat_color.g = mat_color.b = mat_color.r = 1.0f;
                if (opt_out_mpb != null)
                    opt_out_mpb.SetTexture(_prop_maintex, mat_tex);
                else
                    source_mat.SetTexture(_prop_maintex, mat_tex);
            }
            if (opt_out_mpb != null)
                opt_out_mpb.SetColor(_prop_color, mat_color);
            else
                source_mat.SetColor(_prop_color, mat_color);
            return source_mat;
        }

        /// <summary>
        /// A null result from ExistingActualMaterial never matches, so a null or unsupported target
        /// is always treated as a change.
        /// </summary>
        private bool ExistingActualMaterialIsCurrent(Selection.Select closest, bool on_front, bool dig_subgroups)
        {
            return ExistingActualMaterial(closest, on_front, dig_subgroups) ==
                   model.materials.GetSelectedMaterial();
        }

        /// <summary>Returns the material currently on the face under 'closest', or,
        /// if 'dig_subgroups' is false, on the top-level group under 'closest'.
        /// Returns null otherwise.
        /// </summary>
        private SourceMaterial ExistingActualMaterial(Selection.Select closest, bool on_front, bool dig_subgroups)
        {
            if (closest == null)
                return null;

            if (closest is Selection.SelectOnFace closest_face)
            {
                var face = closest_face.face;
                if (face != null)
                    return on_front ? face.mat1 : face.mat2;
            }
            else if (closest.IsSubgroup(realgroup: true))
            {
                if (dig_subgroups)
                {
                    if (((Selection.SelectGroup)closest).item_select is Selection.SelectOnFace closest_face2)
                    {
                        if (closest_face2.face != null)
                            return on_front ? closest_face2.face.mat1 : closest_face2.face.mat2;
                    }
                }
                else
                {
                    // In whole-groups mode the group's own material is compared, not the face's,
                    // because that is what painting would change.
                    var ggeom = ((Selection.SelectGroup)closest).topggeom;
                    return ggeom.gdef.material;
                }
            }
            return null;
        }

        /// <summary>Returns the face under "closest", or null.  If the face is
        /// inside a subgroup, it is returned transformed by the subgroup's matrix.</summary>
        /// <param name="closest">result of ToolBase.FindClosest</param>
        /// <param name="ggeom">the group geometry containing the face</param>
        /// <param name="ggeom_is_current">true if 'ggeom' is the current group of the model</param>
        /// <param name="is_image">true if closest is a subgroup that is not top-level</param>
        private FaceDefinition PickFace(Selection.Select closest,
            out GroupGeometry ggeom, out bool ggeom_is_current, out bool is_image)
        {
            // All outputs start cleared, so a miss returns null with ggeom null and both flags
            // false.
            FaceDefinition fdef = null;
            ggeom = null;
            ggeom_is_current = false;
            is_image = false;

            if (closest is Selection.SelectOnFace face_select)
            {
                fdef = face_select.face;
                // ggeom_is_current is set even when read access is not available and ggeom stays
                // null; callers check ggeom before using the face.
                using (var geom_access = model.geometry.TryReadAccess())
                {
                    if (geom_access != null)
                        ggeom = geom_access.CurrentGroup();
                }
                ggeom_is_current = true;
            }
            else if (closest.IsSubgroup(realgroup: true))
            {
                // The face is copied into its group's coordinates, so normals and overlays line up
                // with what is drawn.
                ggeom = ((Selection.SelectGroup)closest).ggeom;
                closest = ((Selection.SelectGroup)closest).item_select;
                if (closest is Selection.SelectOnFace face_select2)
                {
                    fdef = FaceDefinition.TemporaryTransformedFace(
                        face_select2.face,
                        ggeom.matrix);
                }
            }
            else
                is_image = closest.IsSubgroup(realgroup: false);  // won't get any further
            // Outside a group, fdef is null unless the hit was a face; is_image is set only for an
            // item that is a subgroup but not a real group.
            return fdef;
        }





        /// <summary>Computes the visible material at the given face on the given side.
        /// source_uv is non-null iff that material has a texture.
        /// </summary>
        private SourceMaterial ExistingVisibleMaterial(FaceDefinition face,
            GroupGeometry ggeom, bool on_front,
            out Materials.SourceUV source_uv,
            out bool from_enclosing)
        {
            // mat1 is the front material and mat2 the back one, matching the on_front convention
            // used elsewhere.
            var mat_on_front = on_front ? face.mat1 : face.mat2;
            source_uv = null;  // most cases

            // A face with the default material shows its enclosing group's material, so that is
            // what sampling returns, with no source UV.
            if (mat_on_front.is_default_material)
            {
                from_enclosing = true;
                return ggeom.material;  /* the enclosing material */
            }

            // Only textured materials capture where the texture lies on this face, so sampling can
            // carry the placement to later paint.
            if (mat_on_front.has_texture)
            {
                source_uv = new Materials.SourceUV(face, on_front, ggeom);
            }
            from_enclosing = false;
            return mat_on_front;
        }

        // -------------------- calls to scene commands --------------------

        private void UpdateToolName(SourceMaterial srcmat)
        {
            // Set the name of the entry (not the preview) based on the name of the material.
            GrayTool myGrayTool = GetComponent<GrayTool>();
            // The plain label is used for the default material and for materials with an empty
            // display name.
            if (srcmat == model.materials.GetDefaultMaterial() || srcmat.display_name == "")
            {
                myGrayTool.toolName = "paint";
            }
            else
            {
                myGrayTool.toolName = "paint \"" + srcmat.display_name + "\"";
            }
        }

        /// <summary>
        /// Image materials are never made the selected material. The bucket preview is refreshed
        /// either way, and source_uv is stored along with the material.
        /// </summary>
        public void ActionTakeMaterial(SourceMaterial srcmat, Materials.SourceUV source_uv = null)
        {
            if (!srcmat.for_image)
            {
                model.materials.SetSelectedMaterial(srcmat, source_uv);
            }

            UpdateMaterialInPaintBucket();
        }

        /// <summary>
        /// Set once by PrepareMenuOptions; while null, UpdateMaterialInPaintBucket returns at once.
        /// </summary>
        private static T_Bucket t_bucket = null;
        private static Material bucket_material = null;
        /// <summary>
        /// Called after the selected material changes. It builds a temporary pointer material,
        /// copies its shader and properties into the bucket's own material instance, updates the
        /// label, and destroys the temporary copy.
        /// </summary>
        public static void UpdateMaterialInPaintBucket()
        {
            if (t_bucket == null)
                return;

            SourceMaterial srcmat = SceneLoader.Get<Materials>().GetSelectedMaterial();
            // Passing null for the property block forces a new material, since the bucket renderer
            // is updated by copying properties, not by a block.
            Material mat = t_bucket.GetMaterialForPointer(srcmat, null, out bool new_mat);
            bucket_material.shader = mat.shader;
            bucket_material.CopyPropertiesFromMaterial(mat);
            t_bucket.UpdateToolName(srcmat);
            // Only copies made by GetMaterialForPointer are destroyed; the shared default pointer
            // material is kept.
            if (new_mat)
                mat.DestroyMaterial();
        }

        // -------------------- selection --------------------

        private HashSet<GroupGeometry> selected_groups;
        /// <summary>
        /// Per-side maps from face to the group instances to paint it in. A null value marks a face
        /// in the open group.
        /// </summary>
        private Dictionary<FaceDefinition, HashSet<GroupGeometry>> selected_faces_front;
        private Dictionary<FaceDefinition, HashSet<GroupGeometry>> selected_faces_back;
        /// <summary>
        /// True when at least one item of the current selection was added; then the paint operation
        /// keeps the selection.
        /// </summary>
        private bool selected_the_current_selection;

        /// <summary>
        /// Painting overlay materials, created at the first press and re-tinted on later presses;
        /// never destroyed here.
        /// </summary>
        private Material face_color_mat, group_color_mat;

        /// <summary>Tells if 'ggeom1' and 'ggeom2' contain both a component (not a toplevel
        /// - only subgroups, transitively), and those both have the same defiition.
        /// </summary>
        private static bool IsSibling(GroupGeometry ggeom1, GroupGeometry ggeom2)
        {
            // Two geometries are siblings when they share a definition chain. The walk goes up
            // both parent chains together, requiring the same cdef at each level and the same
            // group definition at levels below a component. It stops with true at the first level
            // that is a component instance.
            var ggdef1 = ggeom1.gdef;
            var ggdef2 = ggeom2.gdef;
            var cdef1 = ggdef1.cdef;
            var cdef2 = ggdef2.cdef;
            // Different contents at any level means the face is a different one.
            if (cdef1 != cdef2)
                return false;
            // Reaching a component instance at the same definition ends the walk: all instances of
            // a component share its faces.
            if (cdef1.is_component_instance)
                return true;
            // Below a component, both must come from the same group definition.
            if (ggdef1 != ggdef2)
                return false;
            var parent1 = ggeom1.parent;
            var parent2 = ggeom2.parent;
            // Climbs one level in both chains and repeats the test there.
            return IsSibling(parent1, parent2);
        }

        /// <summary>Collects into 'siblings' the given 'ggeom', and all other geoms
        /// that are siblings of 'ggeom'.</summary>
        private static void AddSiblingGGeoms(HashSet<GroupGeometry> siblings, GroupGeometry ggeom)
        {
            // The given geometry is always included, even when it has no siblings.
            siblings.Add(ggeom);

            // Candidates are all rendered groups of the same contents definition; each is added
            // only if IsSibling accepts it.
            foreach (var sibl_ggeom in ggeom.gdef.cdef.rendered_groups)
            {
                if (sibl_ggeom == ggeom)
                    continue;  // present already
                if (IsSibling(ggeom, sibl_ggeom))
                    siblings.Add(sibl_ggeom);
            }
        }
        /// <summary>
        /// Scratch set reused by DrawOverlayOneItem between frames.
        /// </summary>
        private HashSet<GroupGeometry> _siblings = null;

        /// <summary>Combines a Select into all appropriate fields of 'this'.
        /// Returns true if something was added.
        /// </summary>
        private bool AddSelection(Selection.Select closest, bool on_front, bool dig_subgroups)
        {
            // Both the initial press and every drag frame call this, so it must treat items
            // already recorded as no-ops; the result drives haptic feedback.
            bool result = false;
            if (closest is Selection.SelectOnFace closest1)
            {
                var face_def = closest1.face;
                if (face_def != null)
                {
                    // A face of the open group goes into the map for its side with a null value;
                    // the same face on the other side is a separate entry.
                    var face_list = on_front ? selected_faces_front : selected_faces_back;
                    if (!face_list.ContainsKey(face_def))
                    {
                        face_list[face_def] = null;
                        result = true;
                    }
                }
            }
            else if (closest is Selection.SelectGroup closest2)
            {
                // Locked groups, or a missing top-level group, add nothing.
                var ggeom = closest2.topggeom;
                if (ggeom == null)
                    return false;
                if (closest2.IsLocked())
                    return false;
                
                if (!dig_subgroups)
                {
                    // Whole-group mode records the top-level group; HashSet.Add returns false for
                    // one already present.
                    result = selected_groups.Add(ggeom);
                }
                else
                {
                    // Once a top-level group is painted whole, faces inside it are not added
                    // separately.
                    if (selected_groups.Contains(ggeom))
                        return false;
                    bool aok = true;
                    // Walks from the face's group up to the top group. A locked group or a broken
                    // chain (null before reaching the top) rejects the face.
                    for (var sub_ggeom = closest2.ggeom; sub_ggeom != ggeom; sub_ggeom = sub_ggeom.parent)
                        if (sub_ggeom == null || sub_ggeom.gdef.locked)
                        {
                            aok = false;
                            break;
                        }
                    if (!aok)
                        return false;
                    
                    var face_def = (closest2.item_select as Selection.SelectOnFace)?.face;
                    if (face_def != null && !selected_groups.Contains(ggeom))
                    {
                        var face_list = on_front ? selected_faces_front : selected_faces_back;
                        if (!face_list.TryGetValue(face_def, out HashSet<GroupGeometry> faces))
                        {
                            faces = new HashSet<GroupGeometry>();
                            face_list[face_def] = faces;
                        }

                        var parent = closest2.ggeom;
                        // A face first recorded as a plain face has a null set and is not
                        // extended. Otherwise the face's group and its siblings are merged in,
                        // unless that group is already there.
                        if (faces != null && !faces.Contains(parent))
                        {
                            AddSiblingGGeoms(faces, parent);
                            result = true;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Each drag frame traces the laser in the mode chosen at press time, adds any new item
        /// (with a haptic pulse when something was added), then redraws the whole selection.
        /// </summary>
        protected override void HandleDrag(BaroqueUI.Controller follow_ctrl,
            BaroqueUI.Controller other_ctrl = null)
        {
            bool dig_subgroups = !GetWholeGroupsOption();
            if (PickMaterialWithLaserLine(follow_ctrl,
                    out Selection.Select closest, out bool on_front, out Material mat,
                    check_mat_dialog: false, dig_subgroups: ref dig_subgroups,
                    ignore_selection: true))
            {
                if (AddSelection(closest, on_front, dig_subgroups))
                    follow_ctrl.HapticPulse(400);
            }
            DrawSelection();
            // Resets the selection tint that HandleHover may have set, so it shows only while
            // hovering.
            overlay_selection_color = Color.clear;
        }

        protected override bool AlwaysStopAfterTriggerRelease()
        {
            return true;
        }

        /// <summary>
        /// Dropping all three collections ends the drag; they are rebuilt at the next press.
        /// </summary>
        protected override void HandleCancel()
        {
            selected_faces_front = null;
            selected_faces_back = null;
            selected_groups = null;
        }

        /// <summary>
        /// Applies first, because ActionApplyMaterial reads the selection fields that HandleCancel
        /// clears.
        /// </summary>
        protected override void HandleAccept()
        {
            ActionApplyMaterial();
            HandleCancel();
        }

        /// <summary>
        /// Serialized command that picks a face inside nested groups, by a path of ids from the
        /// outermost group down to the face.
        /// </summary>
        [Serializable]
        public class KPickSubface
        {
            public int[] id_list;
            public string cmd = "edit_pick_subface";
        }

        /// <summary>
        /// Serialized paint command. matid is the material index, or -3 when matextfile names an
        /// external file. v_list is filled only when texture placement is sent.
        /// </summary>
        [Serializable]
        public class KPaint
        {
            public int matid;
            public string matextfile;
            public double[] v_list;
            public string cmd = "edit_paint";
        }

        /// <summary>
        /// Wraps the command list so AddCommandsModifyingFace can append to it.
        /// </summary>
        private struct CommandList
        {
            public List<object> msgs;
        }

        /// <summary>
        /// Turns the drag selection into commands. Back faces are picked first, then a marker if
        /// any were picked, then front faces, then groups. A KPaint command and the paint operation
        /// follow. It returns without doing anything when no texture placement is sent and every
        /// target already has the selected material.
        /// </summary>
        private void ActionApplyMaterial()
        {
            // 'matextfile' should be null, or ignored, for builtin materials.
            string matextfile = model.materials.GetSelectedMaterial().external_file_name;
            // Built-in materials are sent by index; external ones by file name, with -3 as the
            // index.
            int matid = matextfile == null ?
                model.materials.GetSelectedMaterialIndex() :
                -3;

            var srcmat = model.materials.GetSelectedMaterial();
            var source_uv = model.materials.GetSelectedMaterialSourceUV();

            // We don't add the paint if it has one of the same material on both sides.
            // If all the faces are only aligned faces this stays false; if there
            // is at least one pair of differening materials or a face without material
            // then this is set to true, and we apply the paint.
            bool has_one_other_mat = false;
            bool has_texture = false;
            var gdata = new CommandList();
            gdata.msgs = new List<object>();
            double[] vertices = null;  // not allocated if not applying materials
            using (var geom_access = model.geometry.WaitReadAccess())
            {
                var current_gdef = geom_access.CurrentGroup();

                // Back faces are compared against mat2, the back material; front faces against
                // mat1.
                foreach (var selected_face_kind in selected_faces_back)
                {
                    var face_def = selected_face_kind.Key;
                    has_one_other_mat |= face_def.mat2 != srcmat;
                    has_texture |= AddCommandsModifyingFace(
                        face_def, selected_face_kind.Value, current_gdef, ref gdata);
                }
                // The marker is added only when back-face picks were emitted.
                if (gdata.msgs.Count > 0)
                    gdata.msgs.Add(new KSimpleCommand("edit_was_from_back"));
                foreach (var selected_face_kind in selected_faces_front)
                {
                    var face_def = selected_face_kind.Key;
                    has_one_other_mat |= face_def.mat1 != srcmat;
                    has_texture |= AddCommandsModifyingFace(
                        face_def, selected_face_kind.Value, current_gdef, ref gdata);
                }
            }

            // Groups are compared against their own material and picked by group id.
            foreach (var ggeom in selected_groups)
            {
                has_one_other_mat |= ggeom.gdef.material != srcmat;
                gdata.msgs.Add(new T_Move.KPickGroup() { id = ggeom.gdef.group_id });
            }

            // Texture placement is sent when at least one face command was emitted and the
            // selected material has an active source UV. Three points of the source face's plane
            // are sent, each with its UV.
            if (has_texture && source_uv != null && source_uv.Active())
            {
                // Origin position
                var plane = source_uv.fdef.plane;
                // A is the point of the source plane nearest the origin; B and C step one unit
                // along the face's in-plane axes.
                var A = plane.normal * -plane.distance;
                var B = A + (Vector3d)source_uv.fdef.ortho_x;
                var C = A + (Vector3d)source_uv.fdef.ortho_y;
                var uv1 = source_uv.GetUV((Vector3)A);
                var uv2 = source_uv.GetUV((Vector3)B);
                var uv3 = source_uv.GetUV((Vector3)C);
                var v_list = new List<Vector3d>();
                v_list.Add(A);  
                v_list.Add(Vector3d.zero);
                v_list.Add(B);
                v_list.Add(Vector3d.zero);
                v_list.Add(C);
                v_list.Add(Vector3d.zero);
                // The writes at 3/4, 9/10 and 15/16 put each UV into the slots of the zero vector
                // that follows A, B and C in the list.
                vertices = KApplyGeometry.Vec3a(v_list);
                vertices[3] = uv1.x;
                vertices[4] = uv1.y;
                vertices[9] = uv2.x;
                vertices[10] = uv2.y;
                vertices[15] = uv3.x;
                vertices[16] = uv3.y;
            }
            else if (!has_one_other_mat) {
                // Nothing would change, so no command is sent and the overlay is not drawn a final
                // time.
                return;
            }

            // Draws the selection once more as it is being applied.
            DrawSelection();

            gdata.msgs.Add(new KPaint()
            {
                matid = matid,
                matextfile = matextfile,
                v_list = vertices
            });
            // The KeepSelected variant is used when the paint covered the current selection, so
            // that selection survives the operation.
            gdata.msgs.Add(selected_the_current_selection ?
                apply_paint.KeepSelected : apply_paint);

            // Runs the command list, blinking nothing, with the painting colour.
            ExecuteOp.ExecuteOperations(gdata.msgs, ExecuteOp.BlinkSelected.Ignore,
                face_color_mat.color);
        }

        /// <summary>
        /// Appends pick commands for one face. A null set emits one KPickFace. A non-empty set
        /// emits one KPickSubface per group instance. An empty set emits nothing and returns false.
        /// The result is true whenever a command was appended.
        /// </summary>
        private static bool AddCommandsModifyingFace(FaceDefinition fdef, HashSet<GroupGeometry> ggeoms, GroupGeometry current_group, ref CommandList commands)
        {
            if (ggeoms == null)
            {
                commands.msgs.Add(new T_Move.KPickFace() { id = fdef.entity_id });
                return true;
            }
            else if (ggeoms.Count > 0)
            {
                foreach (var ggtop in ggeoms)
                {
                    // The path starts with the face id, then group ids going up until the open
                    // group, and is reversed to read outermost first. Example: face 7 in group 3
                    // inside group 5 inside the open group gives [7, 3, 5], which is sent as [5,
                    // 3, 7].
                    var path = new List<int>();
                    path.Add(fdef.entity_id);

                    var current_path = path;

                    var ggeom = ggtop;
                    for (; ggeom != null && ggeom != current_group; ggeom = ggeom.parent)
                        current_path.Add(ggeom.gdef.group_id);

                    current_path.Reverse();
                    commands.msgs.Add(new KPickSubface() { id_list = current_path.ToArray() });
                }
                return true;
            }
            else
                return false;
        }

        internal KApplyGeometry apply_edit_material { get; private set; }

        internal KApplyGeometry apply_rename_material { get; private set; }

        internal KApplyGeometry apply_create_material { get; private set; }
        internal KApplyGeometry apply_delete_material { get; private set; }
        internal KApplyGeometry apply_texture_position { get; private set; }

        /// <summary>
        /// Prebuilds the operations this tool and the material dialogs run. apply_paint must exist
        /// before ActionApplyMaterial runs. The texture-position operation uses the edit-UV
        /// pointer.
        /// </summary>
        protected override void InitializeTool()
        {
            apply_paint = KApplyGeometry.Prebuild("Paint", paintBucketEmptyPrefab);
            apply_edit_material = KApplyGeometry.Prebuild("Edit Material", null);
            apply_rename_material = KApplyGeometry.Prebuild("Rename Material", null);
            apply_create_material = KApplyGeometry.Prebuild("Create Material", null);
            apply_delete_material = KApplyGeometry.Prebuild("Delete Material", null);
            apply_texture_position = KApplyGeometry.Prebuild("Texture position",
                editUVTool.editUVPointerPrefab.gameObject);
        }

        private KApplyGeometry apply_paint;

        /// <summary>
        /// Cached value of the registry option; null until first read.
        /// </summary>
        private static bool? _paint_whole_groups;

        /// <summary>
        /// Reads the option once per run. A missing value defaults to "1", and anything that does
        /// not parse as an integer also counts as true. Example: "0" gives false, "2" or "abc"
        /// gives true.
        /// </summary>
        private static bool GetWholeGroupsOption()
        {
            if (!_paint_whole_groups.HasValue)
            {
                string reg = MessageBox.ReadRegistry("unity_paint_whole_groups", "1");
                _paint_whole_groups = !int.TryParse(reg, out int upgno) || upgno != 0;
            }
            return _paint_whole_groups.Value;
        }

        /// <summary>
        /// Updates the cache and the registry together, so the next read does not need the
        /// registry.
        /// </summary>
        private static void SetWholeGroupsOption(bool value)
        {
            _paint_whole_groups = value;
            MessageBox.WriteRegistry("unity_paint_whole_groups", value ? "1" : "0");
        }

        /// <summary>
        /// Per-controller storage filled through GetAdditionalData; each controller has its own
        /// TakeMaterialMenu.
        /// </summary>
        private TakeMaterialMenu[] take_materials_menu;

        /// <summary>
        /// What HandleHover last found under a controller, kept so the tool menu can act on it.
        /// </summary>
        private class TakeMaterialMenu
        {
            public FaceDefinition fdef;
            public GroupGeometry ggeom;
            public bool ggeom_is_current;
            public bool on_front;
        }

        /// <summary>
        /// Builds the tool menu from the face last hovered with this controller. It offers texture
        /// editing, sampling, adding to the quick palette, and the two painting modes. Without a
        /// hovered face, the sample item is disabled and the palette item uses the selected
        /// material.
        /// </summary>
        public override IEnumerable<PopupMenuItem> ToolMenuCommands(BaroqueUI.Controller ctrl)
        {
            SourceMaterial existingmat = null;
            Materials.SourceUV source_uv = null;
            string txt = "sample material";
            bool enclosingmat = false;
            var take_menu = ctrl.GetAdditionalData<TakeMaterialMenu>(ref take_materials_menu);
            // Both a face and its group are required; the visible material may come from the
            // enclosing group, which enclosingmat reports.
            if (take_menu.fdef != null && take_menu.ggeom != null)
            {
                existingmat = ExistingVisibleMaterial(take_menu.fdef,
                    take_menu.ggeom, take_menu.on_front, out source_uv, out enclosingmat);
                txt = string.Format("sample '{0}'", existingmat.display_name);
            }

            var mats = SceneLoader.Get<Materials>();

            // we know this must not be null
            SourceMaterial existingcurrentmat = existingmat != null ? existingmat :
                mats.GetSelectedMaterial();

            // Without a sampled face, the palette action adds the currently selected material.
            string adding_text;
            if (existingmat == null)
                adding_text = string.Format("add '{0}' to quick palette", existingcurrentmat.display_name);
            else
                adding_text = "sample and add to quick palette";

            bool can_edit_dialog = false;
            string edit_uv_text = "texture position...";
            // Texture editing is allowed only for a face of the open group whose visible material
            // is textured and not inherited from the enclosing group. The menu text explains which
            // condition failed.
            if (existingmat != null)
            {
                if (!take_menu.ggeom_is_current)
                    edit_uv_text = "(face is in a subgroup)";
                else if (existingmat.has_texture)
                    if (enclosingmat)
                        edit_uv_text = "(texture comes from enclosing group)";
                    else
                        can_edit_dialog = true;
            }

            // The ray is captured now, while the menu opens, and used later by the
            // texture-position action.
            var ray = LaserFinder.CtrlRay(ctrl);
            // The palette item is disabled for the default material. When a face was sampled, its
            // material is first made current and then added.
            return new PopupMenuItem[]{
                new PopupMenuItem(edit_uv_text,
                    PopupMenuItem.ActionIf(can_edit_dialog, delegate() {
                        EnterEditUVMode(ctrl, ray, take_menu.fdef, take_menu.on_front);
                    }), null),
                PopupMenuItem.separator,
                new PopupMenuItem(txt,
                    PopupMenuItem.ActionIf(existingmat != null, delegate() {
                        ActionTakeMaterial(existingmat, source_uv);
                    }), null),
                new PopupMenuItem(adding_text as string,
                    PopupMenuItem.ActionIf(existingcurrentmat != mats.GetDefaultMaterial(), delegate() {
                        if (existingmat != null)
                            ActionTakeMaterial(existingmat, source_uv);
                        mats.AddQuickAccessMaterial(existingcurrentmat);
                    }), "The quick palette is the list of\nthe 11 most recent materials shown\nabove the paint bucket in the tools."),
                PopupMenuItem.separator,
                new PopupMenuItem(
                    "paint faces inside groups", PopupMenuItem.BulletIf(!GetWholeGroupsOption()),
                    delegate() { SetWholeGroupsOption(false); },
                    "Paints faces inside groups without\nhaving to open the groups first"),
                new PopupMenuItem(
                    "paint whole groups", PopupMenuItem.BulletIf(GetWholeGroupsOption()),
                    delegate() { SetWholeGroupsOption(true); },
                    "Apply paint to the groups themselves.\nIt shows up on all the faces in the\ngroup that have the 'default' material\n(the normal SketchUp behavior)"),
            };
        }

        /// <summary>
        /// Reuses any T_EditUV already in the scene or instantiates one. The controller switches to
        /// it only when it accepts the face and ray.
        /// </summary>
        private void EnterEditUVMode(BaroqueUI.Controller ctrl, Ray ray1, FaceDefinition fdef, bool on_front)
        {
            var found_tool = FindObjectOfType<T_EditUV>();
            if (found_tool == null)
                found_tool = Instantiate(editUVTool);
            if (found_tool.StartPickingUVs(ctrl, ray1, fdef, on_front))
                StartUsingTool(found_tool, ctrl);
        }
    }
}

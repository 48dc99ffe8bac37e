/*
 * Keeps a whole sketch as a few large GPU meshes and draws them through camera command buffers.
 * Worker-thread Th_ methods build one face at a time (Th_StartAddFace, then vertices,
 * triangulation and texture coordinates, then Th_FaceComplete) and route it into a face MeshInfo
 * chosen by the transparency kind and zshift of its two materials and by free texture and
 * material-pair slots; edges go to the two edge meshes made in Awake. Material-pair bookkeeping in
 * th_bigmeshes changes under updates_lock, and Flush or MaterialsHaveBeenUpdated only raise flags.
 * On the first qualifying camera pre-cull of a frame, the main thread adopts th_bigmeshes as
 * m_bigmeshes, pushes pending geometry and material tables to the GPU, and re-records the opaque,
 * transparent and pseudo-opaque command buffers if anything changed. The shadow buffer is rebuilt
 * on request, and the class also holds a binary mesh loader, the vertex, normal and colour
 * packings, and global lighting settings.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using VRSketch4;
using HugeSketchInternal;
using UnityEngine;
using UnityEngine.Rendering;
using System.Diagnostics;       // for Process...

using Debug = UnityEngine.Debug;

using System.Runtime.InteropServices;


public partial class HugeSketch : MonoBehaviour
{
    /// <summary>
    /// Counts Th_TriggerFacesAdded calls since the last main-thread flush. -1 means an automatic
    /// flush was already requested this cycle, so further calls do nothing. It is volatile because
    /// the worker thread updates it while MainThreadFlushGeometry resets it to 0.
    /// </summary>
    private volatile int intermediate_auto_flush;
    /// <summary>
    /// Frame number of the last pre-cull that ran DoPreCull, so several cameras in one frame cause
    /// only one geometry flush.
    /// </summary>
    private int prev_frame_count;

    const int NUM_EDGE_MESHES = 2;          // Max number of shaders for edges.
    const int NUM_TEXTURES = 55;            // Max number of textures per MeshInfo; indices 0 to NUM_TEXTURES-1
    const int NUM_MATPAIR = 512;            // Max number of material pairs per MeshInfo; indices 0 to NUM_MATPAIR-1
    /// <summary>
    /// Holds the th_bigmeshes index where the last search found a mesh. The next search starts
    /// there and wraps around. It is not updated when a new MeshInfo is appended.
    /// </summary>
    int round_robin_install_matpair = 0;    // The initial index to check in Th_BuildMaterialPair().

    private Vector3 light_direction = Vector3.down;                  // MUST BE NORMALIZED
    /// <summary>
    /// The sign of x selects the edge mode. Above 0 turns on the H_SHOW_EDGES keyword. Below 0
    /// switches to compute-generated high-quality edges, and below -1 also draws back edges. At 0
    /// neither is shown. The whole vector is also sent as MEdgeWidth.
    /// </summary>
    private Vector2 edges_width = new Vector2(1.6f, 2.6f);
    private bool high_quality = true;
    private bool write_mcamera_depth_texture = false;

    public Material faceOpaqueMaterial;
    public Material faceTransparentMaterial;
    public Material edgeMaterial;
    public Material hqEdgeMaterial;
    public Shader shadowVSMDepthShader;
    public ComputeShader hsComputeShader;
    public Color alternateStemColor;
    public GameObject meshCollidersPrefab;

    /// <summary>
    /// Taken by the worker-side material-pair code and by the main-thread flush and shadow rebuild,
    /// around th_bigmeshes and the must_flush and must_refresh_all_materials flags.
    /// </summary>
    private readonly object updates_lock = new object();
    /// <summary>
    /// th_bigmeshes is the worker-thread view and is replaced by a longer array when a face
    /// MeshInfo is appended. m_bigmeshes is the main-thread copy and is refreshed only inside
    /// MainThreadFlushGeometry, so a resize on the worker thread leaves the array being drawn
    /// untouched. Indices 0 and 1 are the edge meshes.
    /// </summary>
    private MeshInfo[] th_bigmeshes;
    private MeshInfo[] m_bigmeshes;

    /// <summary>
    /// Indexed like th_bigmeshes and rebuilt from it whenever a MeshInfo is appended, with null at
    /// the edge-mesh positions. It is empty until the first face MeshInfo exists.
    /// </summary>
    private AddRemoveFaces[] face_adders;      // <= NUM_MATPAIR elements, rounded up for efficiency
    /// <summary>
    /// Same order as th_bigmeshes[0] and [1], so an edge's mesh index doubles as its id2 in
    /// Th_Remove.
    /// </summary>
    private AddRemoveEdges[] edge_adders;      // == NUM_EDGE_MESHES, rounded up for efficiency

    /// <summary>
    /// Set by Flush. It makes the next MainThreadFlushGeometry hand each adder's pending geometry
    /// to its Mesh and GPU buffers.
    /// </summary>
    private bool must_flush;
    /// <summary>
    /// Forces every face MeshInfo's material table and texture bindings to be rebuilt, not only the
    /// ones whose materials_updated is set.
    /// </summary>
    private bool must_refresh_all_materials;
    /// <summary>
    /// Read on the main thread before taking updates_lock. It is raised after must_flush or
    /// must_refresh_all_materials is set, so the main thread picks them up.
    /// </summary>
    private volatile bool pending_updates;
    /// <summary>
    /// Indexed by MeshInfo.transparent_sides (0..9). Item1 is a faceOpaqueMaterial pass and Item2 a
    /// faceTransparentMaterial pass, with -1 meaning none. For entries 7..9, Item1 is instead a
    /// faceTransparentMaterial pass minus 100, or -101 when there is none; this marks the mesh as
    /// pseudo-opaque.
    /// </summary>
    private ValueTuple<int, int>[] shader_passes;

    /// <summary>
    /// Lazy iterator over the main-thread meshes. It skips edge meshes, whose adder is not
    /// AddRemoveFaces, and empty ones. For every other mesh it yields each value of the dictionary
    /// that ExtractAllMeshInformation builds from the Mesh, the texture-coordinate buffers and the
    /// material pairs.
    /// </summary>
    public IEnumerable<ILargeSketchPiece> EnumLargeSketchPieces()
    {
        foreach (var bm in m_bigmeshes)
        {
            var adder = bm.adder as AddRemoveFaces;
            if (adder == null)
                continue;
            if (!bm.nonempty)
                continue;

            var dict = adder.ExtractAllMeshInformation(hsComputeShader, bm.mesh, bm.cb_texcoords, bm.material_pairs);
            foreach (var lsp in dict.Values)
                yield return lsp;
        }
    }

    /// <summary>
    /// Reads a mesh from records until it meets a header of 0. Each record is an int header and an
    /// int element count followed by the data. The header's low byte gives the element type and the
    /// full header gives the target: 0x103 positions, 0x203 normals, 0x302 uv, 0x303 UV channel 0
    /// from 3-vectors, 0x810 triangles. Records with another header but a known low byte are read
    /// and dropped. The result is null, with the Mesh destroyed, unless both positions and
    /// triangles were non-empty. Bad counts, short reads and unknown low bytes throw
    /// InvalidDataException.
    /// </summary>
    public static Mesh LoadLargeSketchMesh(BinaryReader br)
    {
        var mesh = new Mesh();
        // Bit 1 is set by non-empty positions and bit 2 by non-empty triangles; the result needs
        // both.
        int nonempty = 0;
        // Scratch byte buffer shared by every record; r grows it and never shrinks it.
        byte[] large_buffer = Array.Empty<byte>();
        int header;
        while ((header = br.ReadInt32()) != 0)
        {
            float[] vertices1 = null;
            Vector2[] vertices2 = null;
            Vector3[] vertices3 = null;
            int[] triangles1 = null;

            //
            //  Declared format, by the low byte of the header:
            //  > 1, 2 or 3: float32 items, 1, 2 or 3 per element
            //  > 16: triangle indices (int32; start at 0)
            //
            int length1 = br.ReadInt32();
            //
            //  number of 4-byte items for "per_element" items per element, checked
            //  against the int range and against the bytes left in the stream
            //
            int n(int per_element)
            {
                // Computed as long so large counts cannot wrap. For example, length1 = 1000 with 3
                // floats per element gives count 3000 and bytes 12000. That must fit in an int
                // and, on a seekable stream, in the bytes left to read.
                long count = (long)length1 * per_element;
                long bytes = count * sizeof(float);
                if (length1 < 0 || bytes > int.MaxValue)
                    throw new InvalidDataException();
                if (br.BaseStream.CanSeek && bytes > br.BaseStream.Length - br.BaseStream.Position)
                    throw new InvalidDataException();
                return (int)count;
            }
            // This switch only reads and converts the payload; the second switch decides where, if
            // anywhere, it goes.
            switch (header & 0xff)
            {
                case 1:
                    vertices1 = new float[n(1)];
                    r(n(1), sizeof(float), vertices1);
                    break;
                case 2:
                    vertices1 = new float[n(2)];
                    r(n(2), sizeof(float), vertices1);
                    // Records of 2 or 3 floats per element are read as a flat float array and then
                    // regrouped into vectors. vertices1 is cleared so the flat copy is not kept.
                    vertices2 = new Vector2[length1];
                    for (int i = 0, ix = 0; i < length1; i++, ix += 2)
                        vertices2[i] = new Vector2(vertices1[ix], vertices1[ix + 1]);
                    vertices1 = null;
                    break;
                case 3:
                    vertices1 = new float[n(3)];
                    r(n(3), sizeof(float), vertices1);
                    vertices3 = new Vector3[length1];
                    for (int i = 0, ix = 0; i < length1; i++, ix += 3)
                        vertices3[i] = new Vector3(vertices1[ix], vertices1[ix + 1], vertices1[ix + 2]);
                    vertices1 = null;
                    break;
                case 16:
                    triangles1 = new int[n(1)];
                    r(n(1), sizeof(int), triangles1);
                    break;
                default:
                    throw new InvalidDataException();
            }
            switch (header)
            {
                // Switches to 32-bit indices from 65504 vertices on, since a Mesh defaults to
                // 16-bit indices. Unity rejects triangle indices beyond the vertex count, so this
                // record must come before the 0x810 one for the triangles to be accepted.
                case 0x103:
                    if (vertices3.Length >= 65504)
                        mesh.indexFormat = IndexFormat.UInt32;
                    mesh.vertices = vertices3;
                    if (vertices3.Length != 0)
                        nonempty |= 1;
                    break;
                case 0x203:       // normals
                    mesh.normals = vertices3;
                    break;
                case 0x302:       // uv
                    mesh.uv = vertices2;
                    break;
                case 0x303:       // uv2
                    mesh.SetUVs(0, vertices3);
                    break;
                case 0x810:
                    mesh.triangles = triangles1;
                    if (triangles1.Length != 0)
                        nonempty |= 2;
                    break;
            }
            continue;
            //
            //  read into "arr", exactly "count * itemsize" bytes
            //
            void r(int count, int itemsize, Array arr)
            {
                // Reads exactly count * itemsize bytes with a single Read call, so any shorter
                // read throws, then block-copies them into the typed array. When the buffer grows
                // it gets 1/8 extra, capped at int.MaxValue; a 12000-byte request allocates 13500
                // bytes.
                int length = count * itemsize;
                if (large_buffer.Length < length)
                    large_buffer = new byte[(int)Math.Min((long)length + (length >> 3), int.MaxValue)];
                if (br.Read(large_buffer, 0, length) != length)
                    throw new InvalidDataException();
                Buffer.BlockCopy(large_buffer, 0, arr, 0, length);
            }
        }
        if (nonempty != 3)
        {
            Destroy(mesh);
            mesh = null;
        }
        return mesh;
    }
    /// <summary>
    /// Inside HugeSketch, the unqualified InvalidDataException thrown by the loader resolves to
    /// this nested type, not the System.IO one.
    /// </summary>
    public class InvalidDataException : Exception { }

    //======================================================================


    [StructLayout(LayoutKind.Sequential)]
    public struct CompactVertex
    {
        /// <summary>
        /// Layout of packed: bits 0-8 hold the material-pair index (0..511, matching NUM_MATPAIR);
        /// bits 9, 10 and 11 hold the stem R, G and B flags; bits 12-18 hold the 7-bit stem alpha;
        /// bits 19-23 hold the index of the closest default normal (all 29 fit in 5 bits). With the
        /// Vector3 pos, this makes a sequential 16-byte vertex.
        /// </summary>
        public const int MATERIALPAIR_MASK = 512 - 1;
        public const int STEM_R_SHIFT = 9;
        public const int STEM_G_SHIFT = 10;
        public const int STEM_B_SHIFT = 11;
        public const int STEM_A_SHIFT = 12;
        public const int STEM_A_MASK = (1 << (19 - STEM_A_SHIFT)) - 1;
        public const int RNORM_SHIFT = 19;
        public const int RNORM_MASK = (1 << (24 - RNORM_SHIFT)) - 1;
        /// <summary>
        /// Highest zshift index. _GuessZShifts returns at most 28, and GetZShiftVectorFromIndex
        /// divides by 28.
        /// </summary>
        public const int ZSHIFT_MAX = 28;

        public Vector3 pos;
        public uint packed;
    }

    /// <summary>
    /// 29 fixed directions built by _defnorm in steps of 22.5 degrees. The order matters: in
    /// entries 0-7 z is the largest component, in 8-15 x, and in 16-28 y (ties allowed, as
    /// BuildDefaultVectors asserts). Th_AddTextureCoord picks its projection plane from that range.
    /// Entry 2 is +z, 10 is +x and 28 is +y.
    /// </summary>
    static readonly Vector3[] _default_normals = new Vector3[]
    {
        _defnorm(2, 0), _defnorm(3, 0), _defnorm(4, 0), _defnorm(5, 0),
        _defnorm(2, 1), _defnorm(4, 1), _defnorm(10, 1), _defnorm(12, 1),
        _defnorm(-2, 0), _defnorm(-1, 0), _defnorm(0, 0), _defnorm(1, 0),
        _defnorm(-2, 1), _defnorm(0, 1), _defnorm(6, 1), _defnorm(8, 1),
        _defnorm(0, 2), _defnorm(2, 2), _defnorm(4, 2), _defnorm(6, 2), _defnorm(8, 2), _defnorm(10, 2), _defnorm(12, 2), _defnorm(14, 2),
        _defnorm(0, 3), _defnorm(4, 3), _defnorm(8, 3), _defnorm(12, 3),
        _defnorm(0, 4)
    };


    /// <summary>
    /// h turns by h * 22.5 degrees about the y axis, from +x toward +z, and v lifts by v * 22.5
    /// degrees toward +y. For example, h = 4, v = 0 gives (0, 0, 1), and v = 4 gives (0, 1, 0)
    /// whatever h is.
    /// </summary>
    private static Vector3 _defnorm(int h, int v)
    {
        double long_ = h * Math.PI * 2 / 16, lat = v * Math.PI * 2 / 16;
        double sin_long = Math.Sin(long_), cos_long = Math.Cos(long_);
        double sin_lat = Math.Sin(lat), cos_lat = Math.Cos(lat);
        return new Vector3((float)(cos_long * cos_lat), (float)sin_lat, (float)(sin_long * cos_lat));
    }

    /// <summary>
    /// For each default normal n, builds the tangent t = n x up (or right when n is vertical) and
    /// t2 = n x t, both normalised. uuvv stores them as consecutive pairs, which Start copies into
    /// the shared constant buffer. def_uvq_mat holds a matrix with rows t and t2. MultiplyVector(v)
    /// gives (t·v, t2·v, 0) and MultiplyPoint3x4(p) gives (t·p, t2·p, 1), which Th_AddTextureCoord
    /// uses as its default mapping.
    /// </summary>
    private static void BuildDefaultVectors(out Vector3[] uuvv, out Matrix4x4[] def_uvq_mat)
    {
        // two 3-vectors for every normal, to use as tangent and "tangent x normal"
        uuvv = new Vector3[_default_normals.Length * 2];
        def_uvq_mat = new Matrix4x4[_default_normals.Length];
        for (int i = 0; i < _default_normals.Length; i++)
        {
            Vector3 n = _default_normals[i];
            // The bits of i name the axis that must dominate: 16 means y, otherwise 8 means x,
            // otherwise z.
            if ((i & 16) != 0)
                Debug.Assert(Mathf.Abs(n.y) >= Mathf.Max(Mathf.Abs(n.x), Mathf.Abs(n.z)) - 1e-5f, i);
            else if ((i & 8) != 0)
                Debug.Assert(Mathf.Abs(n.x) >= Mathf.Max(Mathf.Abs(n.y), Mathf.Abs(n.z)) - 1e-5f, i);
            else
                Debug.Assert(Mathf.Abs(n.z) >= Mathf.Max(Mathf.Abs(n.x), Mathf.Abs(n.y)) - 1e-5f, i);

            // The cross product with up vanishes for the vertical normal (entry 28), hence the
            // fallback to right.
            Vector3 t = Vector3.Cross(n, Vector3.up);
            if (t.magnitude < 1e-5f)
                t = Vector3.right;
            t = t.normalized;
            Vector3 t2 = Vector3.Cross(n, t).normalized;
            uuvv[i * 2] = t;
            uuvv[i * 2 + 1] = t2;
            def_uvq_mat[i] = new Matrix4x4(new Vector3(t.x, t2.x, 0), new Vector3(t.y, t2.y, 0),
                                           new Vector3(t.z, t2.z, 0), new Vector3(0, 0, 1));
        }
    }

    /// <summary>
    /// Compares by absolute dot product, so n and -n map to the same entry. A component of
    /// magnitude at least 0.9808 returns 28, 2 or 10 at once, with y tested first. Otherwise all 29
    /// entries are scored, and the first highest one wins. The result fills the rnorm bits of
    /// CompactVertex and picks the projection in Th_AddTextureCoord.
    /// </summary>
    private uint ClosestDefaultNormal(Vector3 n)
    {
        //
        //  Look for the closest of the "pre-defined normals".  Return the result as an index in
        //  'default_normals'.
        //
        const float TAXICAB_NORM_THRESHOLD = 0.9808f;
        if (Mathf.Abs(n.y) >= TAXICAB_NORM_THRESHOLD)
            return 28;      // == top
        if (Mathf.Abs(n.z) >= TAXICAB_NORM_THRESHOLD)
            return 2;       // == front
        if (Mathf.Abs(n.x) >= TAXICAB_NORM_THRESHOLD)
            return 10;      // == right
        //
        uint result = 0;
        float best = -1.0f;
        for (uint counter = 0; counter < _default_normals.Length; counter++)
        {
            float score = Mathf.Abs(Vector3.Dot(_default_normals[counter], n));
            if (score > best)
            {
                best = score;
                result = counter;
            }
        }
        return result;
    }

    /// <summary>
    /// Builds a text report per main-thread mesh. GetData on hqedges_args waits for the GPU; its
    /// first int is halved to count edges, since each line has two indices.
    /// </summary>
    public string _Debug_MeshInfo()
    {
        if (m_bigmeshes == null)
            return "no m_bigmeshes";
        var lines = new List<string>();
        int bigmesh_counter = 0;

        foreach (var bm in m_bigmeshes)
        {
            if (lines.Count > 0)
                lines.Add("----------");
            lines.Add($"BigMesh {bigmesh_counter} ({(bm.nonempty ? "nonempty" : "empty")}, transparent_sides = {bm.transparent_sides}, zshift = {bm.zshift})");
            lines.Add(bm.adder._Debug_AdderInfo());
            if (bm.material_pairs != null)
                lines.Add($"{bm.material_pairs.Count(mp => mp != null && mp.IsAssigned)} material pairs");
            if (bm.textures_installed != null)
                lines.Add($"{bm.textures_installed.Count} textures installed");
            if (bm.hqedges_args != null && bm.hqedges_indices != null)
            {
                var data = new int[5];
                bm.hqedges_args.GetData(data);
                lines.Add($"{data[0] / 2} high-quality edges");
            }

            bigmesh_counter += 1;
        }
        lines.Add("----------");
        // _mat_pairs spans all meshes, while each per-mesh line counts only that mesh's assigned
        // slots.
        lines.Add($"total {_mat_pairs.Count} material pairs");
        return string.Join('\n', lines);
    }

    public Mesh[] DebugAllMeshes =>
        m_bigmeshes.Select(meshinfo => meshinfo.mesh).ToArray();

    /// <summary>
    /// Invoked by DoPreCull after the geometry flush, once per frame that has a qualifying camera.
    /// SetAnimationMatrix adds a handler here that removes itself after one call.
    /// </summary>
    public Action<HugeSketch> actionAfterFirstPreCull
    {
        get; set;
    }

    /// <summary>
    /// Sets up the two edge meshes (transparent_sides -1) as both th_bigmeshes and m_bigmeshes, so
    /// face MeshInfos are appended from index 2 on; the second edge mesh draws with
    /// alternateStemColor. Static shader property IDs and the default tangent tables are filled
    /// only by the first Awake, because rnorm_ortho_vectors stays set for later instances.
    /// </summary>
    public void Awake()
    {
        // Kept in a static field that Th_AddTriangulation reads to decide which corner of each
        // triangle is its key vertex.
        is_running_openGL = SystemInfo.graphicsDeviceVersion.StartsWith("OpenGL");

        var th_bm = new MeshInfo[NUM_EDGE_MESHES];
        for (int ffe = 0; ffe < NUM_EDGE_MESHES; ffe++)
            th_bm[ffe] = new MeshInfo
            {
                adder = new AddRemoveEdges(),
                mesh = new Mesh { name = "BigEdgeMesh" + ffe },
                transparent_sides = -1,
                mpb = new MaterialPropertyBlock(),
                cb_texcoords = new ComputeBuffersUVQ(),     // for edge_r_front/edge_r_back
            };
        th_bm[1].mpb.SetColor("_Color", this.alternateStemColor);
        th_bigmeshes = th_bm;
        m_bigmeshes = th_bm;
        face_adders = Array.Empty<AddRemoveFaces>();       // for now
        edge_adders = th_bm.Select(meshinfo => meshinfo.adder as AddRemoveEdges).ToArray();

        if (rnorm_ortho_vectors == null)
        {
            // -- the only one to be computed once

            // The needed properties:
            _prop_CBufMaterialPairColorOrTexID = Shader.PropertyToID("CBufMaterialPairColorOrTexID");
            _prop_MZOffsetSlope = Shader.PropertyToID("MZOffsetSlope");
            _prop_MZOffsetUnit = Shader.PropertyToID("MZOffsetUnit");
            _prop_TexCoordFrontBackUV = Shader.PropertyToID("TexCoordFrontBackUV");
            _prop_TexCoordFrontBackQ = Shader.PropertyToID("TexCoordFrontBackQ");
            _prop_MTexCoordBackOffset = Shader.PropertyToID("MTexCoordBackOffset");
            _prop_GlobMatTexSizes = Shader.PropertyToID("GlobMatTexSizes");
            _prop_GlobMatTexN = new int[NUM_TEXTURES];
            for (int ffg = 0; ffg < NUM_TEXTURES; ffg++)
                _prop_GlobMatTexN[ffg] = Shader.PropertyToID("GlobMatTex" + ffg);
            _prop_MEdgeAnim = Shader.PropertyToID("MEdgeAnim");
            _prop_MCompactVertices = Shader.PropertyToID("MCompactVertices");
            _prop_MNormals = Shader.PropertyToID("MNormals");
            _prop_MRevLightDirection = Shader.PropertyToID("MRevLightDirection");
            _prop_AlternateStemColor = Shader.PropertyToID("AlternateStemColor");
            _prop_CBufHugeSketch = Shader.PropertyToID("CBufHugeSketch");
            _prop_MEdgeWidth = Shader.PropertyToID("MEdgeWidth");
            _prop_MCameraDepthTexture0 = Shader.PropertyToID("MCameraDepthTexture0");

            BuildDefaultVectors(out rnorm_ortho_vectors, out rnorm_default_uvq_matrices);
        }
    }
    /// <summary>
    /// Scratch array of per-slot texture sizes. It is cleared and refilled for each mesh before
    /// being copied into that mesh's property block.
    /// </summary>
    private Vector4[] glob_mat_tex_size = new Vector4[NUM_TEXTURES];

    /// <summary>
    /// One builder shared by all meshes; Setup resets its lists at each command-buffer recording.
    /// </summary>
    private readonly HQEdgesBuilder hqedgesbuilder = new HQEdgesBuilder();

    /// <summary>
    /// Shared by all instances: the tangent pairs uploaded into small_shared_stuff, and the
    /// matching default UV matrices.
    /// </summary>
    static Vector3[] rnorm_ortho_vectors;
    static Matrix4x4[] rnorm_default_uvq_matrices;

    static int _prop_CBufMaterialPairColorOrTexID;
    static int _prop_MZOffsetSlope;
    static int _prop_MZOffsetUnit;
    static int _prop_TexCoordFrontBackUV;
    static int _prop_TexCoordFrontBackQ;
    static int _prop_MTexCoordBackOffset;
    static int _prop_GlobMatTexSizes;
    static int[] _prop_GlobMatTexN;
    static int _prop_MEdgeAnim;
    static int _prop_MCompactVertices;
    static int _prop_MNormals;
    static int _prop_MRevLightDirection;
    static int _prop_AlternateStemColor;
    static int _prop_CBufHugeSketch;
    static int _prop_MEdgeWidth;
    static int _prop_MCameraDepthTexture0;

    /// <summary>
    /// Layout of small_shared_stuff in Vector4 rows: first (ANIMATION_MAX + 1) * 3 = 384 rows,
    /// three per animation matrix, then 29 * 2 = 58 tangent vectors. That is 442 rows, or 7072
    /// bytes.
    /// </summary>
    private static int RNORMORTHOVECTORS_VEC4 => _default_normals.Length * 2;
    private const int RANIMMATRICES_VEC4 = (ANIMATION_MAX + 1) * 3;
    private static int TOTAL_SMALLSHAREDSTUFF_VEC4 => RANIMMATRICES_VEC4 + RNORMORTHOVECTORS_VEC4;

    /// <summary>
    /// Animation numbers 0 and 1 are the non-animated cases and keep identity matrices;
    /// SetAnimationMatrix accepts 2..127.
    /// </summary>
    public const byte NOANIMATION_RECEIVE_SHADOWS = 0;
    public const byte NOANIMATION_NO_RECEIVE_SHADOWS = 1;
    public const int ANIMATION_MIN = 2;
    public const int ANIMATION_MAX = 127;

    /// <summary>
    /// True while _SetAnimationMatrix_Flush is subscribed, so several matrix changes in one frame
    /// cost one upload.
    /// </summary>
    bool _setanimationmatrix_pending = false;

    private static Mesh fullscreenQuad;

    private GraphicsBuffer gb_small_shared_stuff;
    private Vector4[] small_shared_stuff;

    /// <summary>
    /// Scale for the spherical-harmonics sample in high-quality mode. SetGlobalAmbientLight sets it
    /// to Lerp(0, 2, shaped ambient).
    /// </summary>
    private float light_probe_factor = 1.0f;

    /// <summary>
    /// Global alpha for pseudo-opaque meshes (transparent_sides 7..9). At 0 they are hidden. Below
    /// 1 they are drawn through the pseudo-opaque buffer. At 1 they are drawn like their ordinary
    /// counterparts.
    /// </summary>
    private float pseudo_opaque_alpha = 1.0f;

    /// <summary>
    /// Below this alpha, pseudo-opaque meshes cast no shadow; SetPseudoOpaqueAlpha flags a shadow
    /// rebuild when alpha crosses it.
    /// </summary>
    private const float PSEUDO_OPAQUE_ALPHA_SHADOW_THRESHOLD = 0.3973f;

    /// <summary>
    /// Allocates and fills the shared constant buffer, resolves the shader passes, creates the four
    /// command buffers and the light-direction recomputer, and hooks CameraPreCull. pending_updates
    /// starts true, so the first pre-cull builds everything. This relies on Awake having filled
    /// rnorm_ortho_vectors.
    /// </summary>
    public void Start()
    {
        gb_small_shared_stuff = new GraphicsBuffer(GraphicsBuffer.Target.Constant,
                   TOTAL_SMALLSHAREDSTUFF_VEC4, 16);
        small_shared_stuff = new Vector4[TOTAL_SMALLSHAREDSTUFF_VEC4];
        //  Identity matrices
        for (uint i = 0; i <= ANIMATION_MAX; i++)
        {
            small_shared_stuff[(int)i * 3 + 0] = new Vector4(1, 0, 0, 0);
            small_shared_stuff[(int)i * 3 + 1] = new Vector4(0, 1, 0, 0);
            small_shared_stuff[(int)i * 3 + 2] = new Vector4(0, 0, 1, 0);
        }
        //
        Debug.Assert(RNORMORTHOVECTORS_VEC4 == rnorm_ortho_vectors.Length);
        for (int i = 0; i < RNORMORTHOVECTORS_VEC4; i++)
            small_shared_stuff[RANIMMATRICES_VEC4 + i] = rnorm_ortho_vectors[i];
        gb_small_shared_stuff.SetData(small_shared_stuff);

        // A missing pass is treated as an unusable GPU: the user sees a message box and the
        // process is killed rather than returning a negative pass.
        int FindPass(Material material, string pass_name)
        {
            int pass = material.FindPass(pass_name);
            if (pass < 0)
            {
                MessageBox.Show("This computer has no graphic card (GPU), or a very old one.  It cannot run VR.", "VR Sketch");
                Process.GetCurrentProcess().Kill();
            }
            return pass;
        }

        //
        shader_passes = new ValueTuple<int, int>[10];            // for different kinds of transparency
        shader_passes[0] = new ValueTuple<int, int>(FindPass(faceOpaqueMaterial, "OPAQUE_TWO_SIDED"), -1);
        shader_passes[1] = new ValueTuple<int, int>(
            FindPass(faceOpaqueMaterial, "FRONT_OPAQUE_BACK_CULLED"),
            FindPass(faceTransparentMaterial, "FRONT_CULLED_BACK_TRANSPARENT"));
        shader_passes[2] = new ValueTuple<int, int>(-1,
            FindPass(faceTransparentMaterial, "TRANSPARENT_TWO_SIDED"));
        shader_passes[3] = new ValueTuple<int, int>(
            FindPass(faceOpaqueMaterial, "FRONT_OPAQUE_BACK_DEPTHONLY"),
            FindPass(faceTransparentMaterial, "FRONT_CULLED_BACK_TRANSPARENT"));
        shader_passes[4] = new ValueTuple<int, int>(
            FindPass(faceOpaqueMaterial, "FRONT_CULLED_BACK_DEPTHONLY"),
            FindPass(faceTransparentMaterial, "TRANSPARENT_TWO_SIDED"));
        shader_passes[5] = new ValueTuple<int, int>(
            FindPass(faceOpaqueMaterial, "DEPTHONLY_TWO_SIDED"),
            FindPass(faceTransparentMaterial, "TRANSPARENT_TWO_SIDED"));
        shader_passes[6] = new ValueTuple<int, int>(
            FindPass(faceOpaqueMaterial, "CLEAR_MCAMERADEPTHTEXTURE0"), -1);
        // Offsetting by -100 keeps these passes below -1, which MainThreadFlushGeometry reads as
        // pseudo-opaque; adding 100 back recovers the real depth pass. Entry 9 uses -101 for a
        // pseudo-opaque mesh without a depth pass.
        shader_passes[7] = new ValueTuple<int, int>(
            FindPass(faceTransparentMaterial, "DEPTH_PSEUDOOPAQUE_TWO_SIDED") - 100, FindPass(faceTransparentMaterial, "PSEUDOOPAQUE_TWO_SIDED"));
        shader_passes[8] = new ValueTuple<int, int>(
            FindPass(faceTransparentMaterial, "DEPTH_FRONT_PSEUDOOPAQUE_BACK_CULLED") - 100, shader_passes[2].Item2);
        shader_passes[9] = new ValueTuple<int, int>(
            -101, shader_passes[2].Item2);

        cmdbuf_opaque = new CommandBuffer { name = "BigMesh-opaque" };
        cmdbuf_transparent = new CommandBuffer { name = "BigMesh-transparent" };
        cmdbuf_pseudoopaque = new CommandBuffer { name = "BigMesh-pseudoopaque" };
        cmdbuf_shadows = new CommandBuffer { name = "BigMesh-shadows" };
        //
        ldr = new LightDirectionRecomputer(hsComputeShader, "RecomputeLightDirection");
        //
        my_cameras = new HashSet<Camera>();
        // Removed in OnDestroy. Every camera's pre-cull goes through CameraPreCull, which filters
        // them.
        Camera.onPreCull += CameraPreCull;
        pending_updates = true;
        generate_mesh_colliders = meshCollidersPrefab != null;
        //
        InitializeGlobalProperties();
    }

    /// <summary>
    /// Null-tolerant release helpers. Unity objects (Material, Mesh) go through Destroy; GPU
    /// buffers and command buffers go through Release.
    /// </summary>
    private static void ReleaseMe(ComputeBuffer cb)
    {
        if (cb != null)
            cb.Release();
    }
    private static void ReleaseMe(GraphicsBuffer gb)
    {
        if (gb != null)
            gb.Release();
    }
    private static void ReleaseMe(CommandBuffer cmdbuf)
    {
        if (cmdbuf != null)
            cmdbuf.Release();
    }
    private static void ReleaseMe(Material mat)
    {
        if (mat != null)
            Destroy(mat);
    }
    private static void ReleaseMe(Mesh mesh)
    {
        if (mesh != null)
            Destroy(mesh);
    }
    private static void ReleaseMe(ComputeBuffersUVQ cb)
    {
        if (cb != null)
            cb.Release();
    }
    
    /// <summary>
    /// Unhooks pre-cull and detaches the three per-camera buffers from cameras still alive. It then
    /// frees the command buffers, the shared constant buffer and each mesh's GPU resources. The
    /// shadow buffer is only released, because BuildShadowCommandBuffer hands it to its caller and
    /// never attaches it to a camera here.
    /// </summary>
    private void OnDestroy()
    {
        Camera.onPreCull -= CameraPreCull;
        if (my_cameras != null)
        {
            foreach (var cam in my_cameras)
                if (cam != null)
                {
                    cam.RemoveCommandBuffer(CameraEvent.BeforeForwardOpaque, cmdbuf_opaque);
                    cam.RemoveCommandBuffer(CameraEvent.BeforeForwardAlpha, cmdbuf_transparent);
                    cam.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, cmdbuf_pseudoopaque);
                }
            my_cameras = null;
        }
        ReleaseMe(cmdbuf_pseudoopaque);
        ReleaseMe(cmdbuf_transparent);
        ReleaseMe(cmdbuf_opaque);
        ReleaseMe(cmdbuf_shadows);
        ReleaseMe(gb_small_shared_stuff);
        if (m_bigmeshes != null)
            foreach (var meshinfo in m_bigmeshes)
            {
                if (meshinfo.adder is AddRemoveFaces adder)
                    adder.DisposeMeshColliderData();
                ReleaseMe(meshinfo.mesh);
                ReleaseMe(meshinfo.rendering_material_o);
                ReleaseMe(meshinfo.rendering_material_t);
                ReleaseMe(meshinfo.gb_MaterialPairColorOrTexID);
                ReleaseMe(meshinfo.cb_texcoords);
                hqedgesbuilder.Release(meshinfo);
            }
    }

    private static VRSketch4.BTProfiler.Section bt_flushgeom =
           new BTProfiler.Section("HugeSketch.MainThreadFlushGeometry");
    //
    private void MainThreadFlushGeometry()
    {
        // Main-thread half of the update cycle. When pending_updates is set, it adopts
        // th_bigmeshes under the lock, creates the Mesh and materials of new face MeshInfos,
        // repacks material tables where needed, and on must_flush lets each adder push its
        // geometry. The command buffers are then re-recorded, but only if something was pending or
        // the transform matrix differs from the one last recorded; InvalidateCmdbufs zeroes that
        // matrix to force a re-record.
        var matrix = transform.localToWorldMatrix;
        if (pending_updates)
        {
            // Cleared before taking the lock. A Flush arriving while this runs sets it again and
            // is handled on the next frame instead of being lost.
            pending_updates = false;
            lock (updates_lock)
            {
                // th_bigmeshes may have been replaced by a longer array since the last flush; from
                // here on, rendering uses this snapshot.
                m_bigmeshes = th_bigmeshes;

                for (int i = 0; i < m_bigmeshes.Length; i++)
                {
                    var bigmesh = m_bigmeshes[i];

                    // Each face mesh gets its own material copy carrying the depth-offset slope
                    // and unit for its zshift; for example, zshift 14 gives 0.05 and 1.0.
                    Material MakeRenderingMaterial(Material base_mat)
                    {
                        var mat = new Material(base_mat);
                        Vector2 zshift_vector = GetZShiftVectorFromIndex(bigmesh.zshift);
                        mat.SetFloat(_prop_MZOffsetSlope, zshift_vector.x);
                        mat.SetFloat(_prop_MZOffsetUnit, zshift_vector.y);
                        return mat;
                    }

                    uint[] material_attributes = null;
                    if (bigmesh.transparent_sides >= 0)
                    {
                        // A null mesh marks a face MeshInfo appended by the worker since the last
                        // flush. Its Mesh, materials, buffers and property block are created here
                        // on the main thread.
                        if (bigmesh.mesh == null)
                        {
                            (int pass_opaque, int pass_transparent) = shader_passes[
                                bigmesh.transparent_sides];
                            // Pseudo-opaque entries 7 and 8 get a faceOpaqueMaterial copy because
                            // at alpha 1 they fall back to shader_passes[0] and [1], which draw
                            // opaque. Entry 9 falls back to [2], which has no opaque pass.
                            if (pass_opaque != -1 && pass_opaque != -101)
                                bigmesh.rendering_material_o = MakeRenderingMaterial(faceOpaqueMaterial);
                            if (pass_transparent >= 0)
                                bigmesh.rendering_material_t = MakeRenderingMaterial(faceTransparentMaterial);

                            var mx = bigmesh;
                            var s = new Mesh();
                            s.name = "BigMesh " + i + " (" + bigmesh.transparent_sides + " transparent sides)";
                            mx.mesh = s;

                            bigmesh.cb_texcoords = new ComputeBuffersUVQ();
                            bigmesh.mpb = new MaterialPropertyBlock();
                            bigmesh.materials_updated = true;
                        }
                        if (bigmesh.materials_updated || must_refresh_all_materials)
                        {
                            //
                            //  Create the CBufMaterialPairColorOrTexID.  Don't bother maintaining
                            //  the amount of memory used at a minimum
                            //
                            if (material_attributes == null)
                                material_attributes = new uint[NUM_MATPAIR * 4];
                            // Each slot becomes four uints (16 bytes): the front colour or
                            // texture, the back colour or texture, flags, and a zero. Slots are
                            // packed up to the first null slot, which was never allocated; freed
                            // slots are packed too. filled is the byte count and is at least 16.
                            // With three allocated slots it is 48, so the buffer has three 16-byte
                            // elements and 12 uints are uploaded.
                            int filled = NUM_MATPAIR * 16;
                            for (int i_m = 0; i_m < NUM_MATPAIR; i_m++)
                            {
                                _MaterialPair matpair = bigmesh.material_pairs[i_m];
                                if (matpair == null)
                                {
                                    filled = (i_m > 0 ? i_m : 1) * 16;
                                    break;
                                }
                                uint x1 = PackColorOrTexId(bigmesh, matpair.hsmat1);
                                uint x2 = PackColorOrTexId(bigmesh, matpair.hsmat2);
                                uint x3 = (uint)(matpair.face_flags & 1);     // MZZzoffset
                                if ((matpair.face_flags & 2) == 0)
                                    x3 |= 65536u;  // MCastsShadows
                                //
                                material_attributes[i_m * 4] = x1;
                                material_attributes[i_m * 4 + 1] = x2;
                                material_attributes[i_m * 4 + 2] = x3;
                            }
                            // The buffer is recreated only when the needed size changes; otherwise
                            // the existing one is overwritten.
                            if (bigmesh.gb_bytesize_MaterialPairColorOrTexID != filled)
                            {
                                ReleaseMe(bigmesh.gb_MaterialPairColorOrTexID);
                                bigmesh.gb_MaterialPairColorOrTexID = new GraphicsBuffer(
                                   GraphicsBuffer.Target.Constant,
                                   filled / 16, 16);
                                bigmesh.gb_bytesize_MaterialPairColorOrTexID = filled;
                            }
                            bigmesh.gb_MaterialPairColorOrTexID.SetData(
                                         material_attributes, 0, 0, filled / 4);
                            bigmesh.mpb.Clear();
                            // Clearing the property block first drops bindings of textures removed
                            // since the last pass, and texture slots not installed keep a zero
                            // size.
                            Array.Clear(glob_mat_tex_size, 0, NUM_TEXTURES);
                            foreach (var (hstexcopy, local_number) in bigmesh.textures_installed)
                            {
                                var tex = hstexcopy.TextureOrGray;
                                bigmesh.mpb.SetTexture(_prop_GlobMatTexN[local_number], tex);
                                glob_mat_tex_size[local_number] = hstexcopy.texsize;
                            }
                            bigmesh.mpb.SetVectorArray(_prop_GlobMatTexSizes, glob_mat_tex_size);
                            //
                            bigmesh.materials_updated = false;
                        }
                    }
                    // Modifying drops the high-quality edge indices first, because this flush
                    // changes the triangles they were built from. A flush also triggers a
                    // light-direction recompute and, if colliders are enabled and no update is
                    // running, starts the collider coroutine.
                    if (must_flush)
                    {
                        hqedgesbuilder.Modifying(bigmesh);
                        bigmesh.adder.MainThreadFlush(bigmesh.mesh, bigmesh.cb_texcoords,
                            ref bigmesh.nonempty, ref bigmesh.bounds);
                        update_light_direction = true;
                        if (!updating_mesh_colliders && generate_mesh_colliders)
                        {
                            updating_mesh_colliders = true;
                            StartCoroutine(_UpdateMeshCollidersData());
                        }
                    }
                    // Buffer bindings are set again on every pending update because the material
                    // rebuild above clears the property block. Face meshes bind material,
                    // texture-coordinate, normal and vertex buffers. Edge meshes bind only the
                    // animation buffer, which lives in the Qs slot.
                    if (bigmesh.cb_texcoords != null && bigmesh.nonempty)
                    {
                        if (bigmesh.transparent_sides >= 0)
                        {
                            bigmesh.mpb.SetConstantBuffer(_prop_CBufMaterialPairColorOrTexID,
                                bigmesh.gb_MaterialPairColorOrTexID, 0,
                                bigmesh.gb_bytesize_MaterialPairColorOrTexID);
                            bigmesh.mpb.SetInt(_prop_MTexCoordBackOffset, bigmesh.cb_texcoords.back_offset);
                            bigmesh.mpb.SetBuffer(_prop_TexCoordFrontBackUV, bigmesh.cb_texcoords.UVs);
                            bigmesh.mpb.SetBuffer(_prop_TexCoordFrontBackQ, bigmesh.cb_texcoords.Qs);
                            bigmesh.mpb.SetBuffer(_prop_MNormals, bigmesh.cb_texcoords.MNormals);
                            bigmesh.mpb.SetBuffer(_prop_MCompactVertices, bigmesh.cb_texcoords.MCompactVertices);
                        }
                        else
                        {
                            bigmesh.mpb.SetBuffer(_prop_MEdgeAnim, bigmesh.cb_texcoords.Qs);
                        }
                    }
                }
                must_flush = false;
                intermediate_auto_flush = 0;
                must_refresh_all_materials = false;
            }
            // Any pending update marks the shadow buffer stale; it is rebuilt the next time
            // BuildShadowCommandBuffer is called.
            cmdbuf_shadows_needs_update = true;
        }
        else
        {
            // Nothing is pending and the transform matrix matches the last recording, so the
            // existing command buffers are kept.
            if (matrix == update_cmdbufs_matrix)
                return;
        }
        update_cmdbufs_matrix = matrix;

        AddCmdbufPreamble(cmdbuf_opaque);
        AddCmdbufPreamble(cmdbuf_transparent);
        AddCmdbufPreamble(cmdbuf_pseudoopaque);

        // Negative x selects compute-generated edges; below -1, back edges are drawn as well.
        bool hq_edges = edges_width.x < 0f;
        if (hq_edges)
            hqedgesbuilder.Setup(back_edges: edges_width.x < -1f);

        //
        SphericalHarmonicsL2 sh_coeffs = default;
        Color sh_color = default;
        // Lighting inputs are sampled once per recording and shared by all face meshes, only in
        // high-quality mode.
        if (high_quality)
        {
            sh_coeffs = MLightProbeUtility.GetSphericalHarmonicsL2(Vector3.up, light_probe_factor);
            var main_light = GetMainLight();
            sh_color = main_light.color * main_light.intensity;
        }

        if (write_mcamera_depth_texture)
            SetupCmdbufOpaqueForMCameraDepthTexture0();

        //
        if (update_light_direction)
        {
            //
            ldr.ClearAnimFlagsBuffer(m_bigmeshes.Length);
            // Per-vertex light is recomputed on the GPU for every non-empty face mesh, after a
            // geometry flush or after a light change in low-quality mode. Edge meshes are skipped.
            for (int i = 0; i < m_bigmeshes.Length; i++)
            {
                var bigmesh = m_bigmeshes[i];
                if (bigmesh.nonempty && bigmesh.transparent_sides >= 0)
                    ldr.Recompute(bigmesh.cb_texcoords, light_direction, i);
            }
            update_light_direction = false;
        }

        // Draws that need an order are collected as (priority, action) pairs and recorded after
        // sorting. Transparent passes use transparent_sides (1..9), pseudo-opaque depth passes use
        // sides + 40, their colour passes use sides + 50, and edges use 99. Opaque face draws are
        // recorded at once, so in cmdbuf_opaque they come before the edges.
        var blocks = new List<(int, System.Action)>();
        for (int i = 0; i < m_bigmeshes.Length; i++)
        {
            var bigmesh = m_bigmeshes[i];
            if (!bigmesh.nonempty)
                continue;

            if (bigmesh.transparent_sides < 0)
            {
                blocks.Add((99, () =>
                {
                    cmdbuf_opaque.DrawMesh(bigmesh.mesh, matrix,
                        edgeMaterial, submeshIndex: 0, shaderPass: 0, bigmesh.mpb);
                }));
                continue;
            }
            var mpb = bigmesh.mpb;
            if (high_quality)
            {
                MLightProbeUtility.SetSHCoefficients(sh_coeffs, mpb);
                mpb.SetColor("MLightColor0", sh_color);
            }
            (int pass_opaque, int pass_transparent) = shader_passes[bigmesh.transparent_sides];
            // pass_opaque below -1 occurs only for entries 7..9. Alpha 0 skips the mesh. Alpha
            // below 1 records a depth pass (unless the value is -101) and a blended pass into
            // cmdbuf_pseudoopaque. Alpha 1 or more swaps in the passes of entry sides - 7 (for
            // example, 8 uses entry 1) and draws the mesh like an ordinary one.
            if (pass_opaque < -1)
            {
                Debug.Assert(bigmesh.transparent_sides >= 7);
                /* pseudo-opaque */
                if (pseudo_opaque_alpha == 0f)
                    continue;
                if (pseudo_opaque_alpha < 1.0f)
                {
                    if (pass_opaque >= -100)
                        blocks.Add((bigmesh.transparent_sides + 40, () =>
                        {
                            cmdbuf_pseudoopaque.DrawMesh(bigmesh.mesh, matrix,
                                bigmesh.rendering_material_t, submeshIndex: 0, shaderPass: pass_opaque + 100, mpb);
                        }));
                    blocks.Add((bigmesh.transparent_sides + 50, () =>
                    {
                        cmdbuf_pseudoopaque.SetGlobalFloat(Prop.MPostProcessFixAlpha, pseudo_opaque_alpha);
                        cmdbuf_pseudoopaque.DrawMesh(bigmesh.mesh, matrix,
                            bigmesh.rendering_material_t, submeshIndex: 0, shaderPass: pass_transparent, mpb);
                    }));
                    if (hq_edges)
                        hqedgesbuilder.Add(bigmesh);
                    continue;
                }
                (pass_opaque, pass_transparent) = shader_passes[bigmesh.transparent_sides - 7];
            }
            if (pass_opaque >= 0)
                cmdbuf_opaque.DrawMesh(bigmesh.mesh, matrix,
                    bigmesh.rendering_material_o, submeshIndex: 0, shaderPass: pass_opaque, mpb);
            if (pass_transparent >= 0)
                blocks.Add((bigmesh.transparent_sides, () =>
                {
                    // cmdbuf_pseudoopaque sets this same global to pseudo_opaque_alpha, so
                    // transparent draws set it back to 1.
                    cmdbuf_transparent.SetGlobalFloat(Prop.MPostProcessFixAlpha, 1.0f);
                    cmdbuf_transparent.DrawMesh(bigmesh.mesh, matrix,
                        bigmesh.rendering_material_t, submeshIndex: 0, shaderPass: pass_transparent, mpb);
                }));
            if (hq_edges)
                hqedgesbuilder.Add(bigmesh);
        }

        // sort blocks by their priority
        blocks.Sort((t1, t2) => t1.Item1.CompareTo(t2.Item1));
        foreach (var (_, command) in blocks)
            command();

        // Generates missing edge index buffers and records the edge draws after every face draw in
        // cmdbuf_opaque.
        if (hq_edges)
            hqedgesbuilder.Flush(this, matrix);
    }

    /// <summary>
    /// Spreads a counter over zshift values 3..28 by reversing its low 10 bits and taking the
    /// result modulo 26. Counter 1 reverses to 512, and 512 % 26 = 18 gives 21. Counter 2 gives 256
    /// % 26 = 22, so 25.
    /// </summary>
    public static int _GuessZShifts(uint counter)
    {
        uint base0 = 0;
        for (int i = 0; i < 10; i++)
            if ((counter & (1 << i)) != 0)
                base0 |= 1u << (9 - i);
        return 3 + (int)(base0 % 26);
    }

    /// <summary>
    /// Linear in zshift: slope 0.1 and unit 2.0 at zshift 28, both zero at 0.
    /// </summary>
    private static Vector2 GetZShiftVectorFromIndex(int zshift)
    {
        float f = zshift / 28f;
        return new Vector2(0.1f, 2.0f) * f;
    }

    /// <summary>
    /// Records into cmdbuf_opaque, before any face draw, a second colour target
    /// MCameraDepthTexture0. It is a camera-sized R32 float temporary with the quality setting's
    /// MSAA, resolved on store, and is bound next to the camera target with the camera depth. A
    /// full-screen quad is then drawn with the CLEAR_MCAMERADEPTHTEXTURE0 pass. Texel size comes
    /// from the scaled XR eye texture (flip 1) or from Camera.main (flip 0).
    /// </summary>
    private void SetupCmdbufOpaqueForMCameraDepthTexture0()
    {
        var desc = new RenderTextureDescriptor(
            -1, -1, UnityEngine.Experimental.Rendering.GraphicsFormat.R32_SFloat, 0);
        desc.msaaSamples = QualitySettings.antiAliasing;
        desc.bindMS = false;
        cmdbuf_opaque.GetTemporaryRT(_prop_MCameraDepthTexture0, desc);

        float width, height, flip_y_factor;
        if (UnityEngine.XR.XRSettings.enabled)
        {
            width = (int)(UnityEngine.XR.XRSettings.eyeTextureDesc.width
                      * UnityEngine.XR.XRSettings.eyeTextureResolutionScale);
            height = (int)(UnityEngine.XR.XRSettings.eyeTextureDesc.height
                      * UnityEngine.XR.XRSettings.eyeTextureResolutionScale);
            flip_y_factor = 1;
        }
        else
        {
            var cam = Camera.main;
            width = (float)cam.pixelWidth;
            height = (float)cam.pixelHeight;
            flip_y_factor = 0;
        }
        cmdbuf_opaque.SetGlobalVector("_CameraDepthTexture_TexelSize",
                               new Vector4(1.0f / width, 1.0f / height, width, height));
        cmdbuf_opaque.SetGlobalFloat("_MCameraDepthTexture0_Hack_FlipY", flip_y_factor);

        cmdbuf_opaque.SetRenderTarget(
            new RenderTargetBinding(
                new RenderTargetIdentifier[] {
                    BuiltinRenderTextureType.CameraTarget,
                    _prop_MCameraDepthTexture0 },
                new RenderBufferLoadAction[] { RenderBufferLoadAction.Load,
                    RenderBufferLoadAction.DontCare },
                new RenderBufferStoreAction[] { RenderBufferStoreAction.Store,
                    RenderBufferStoreAction.Resolve },
                BuiltinRenderTextureType.CameraTarget,
                RenderBufferLoadAction.Load, RenderBufferStoreAction.Store));

        // Created once and shared by all instances: corners at ±1 with z = 0, drawn with the
        // identity matrix.
        if (fullscreenQuad == null)
        {
            fullscreenQuad = new Mesh();
            fullscreenQuad.vertices = new Vector3[]
            {
                new Vector2(-1, -1), new Vector2(1, -1), new Vector2(1, 1), new Vector2(-1, 1)
            };
            fullscreenQuad.triangles = new int[] { 0, 1, 2, 0, 2, 3 };
        }
        cmdbuf_opaque.DrawMesh(fullscreenQuad, Matrix4x4.identity, faceOpaqueMaterial, 0,
                             shader_passes[6].Item1);
    }

    private HashSet<Camera> my_cameras;

    /// <summary>
    /// An enabled camera, or one carrying a DrawMeshCamera, gets the three command buffers attached
    /// the first time it is seen, and destroyed cameras are pruned from the set then. The geometry
    /// flush runs only for the first such camera in each frame.
    /// </summary>
    private void CameraPreCull(Camera cam)
    {
        if (cam.enabled || cam.GetComponent<DrawMeshCamera>() != null)
        {
            if (!my_cameras.Contains(cam))
            {
                Debug.Log("HugeSketch " + gameObject.name + " starting on camera " +
                          cam.gameObject.name);
                my_cameras.RemoveWhere((Camera c) => c == null || c.gameObject == null);
                my_cameras.Add(cam);
                cam.AddCommandBuffer(CameraEvent.BeforeForwardOpaque, cmdbuf_opaque);
                cam.AddCommandBuffer(CameraEvent.BeforeForwardAlpha, cmdbuf_transparent);
                cam.AddCommandBuffer(CameraEvent.AfterForwardAlpha, cmdbuf_pseudoopaque);
            }

            if (Time.frameCount == prev_frame_count)
                return;
            prev_frame_count = Time.frameCount;

            DoPreCull();
        }
    }

    void DoPreCull()
    {
        MainThreadFlushGeometry();
        actionAfterFirstPreCull?.Invoke(this);
    }

    private CommandBuffer cmdbuf_opaque, cmdbuf_transparent, cmdbuf_pseudoopaque,
        cmdbuf_shadows;
    private bool cmdbuf_shadows_needs_update;

    private Matrix4x4 update_cmdbufs_matrix;

    /// <summary>
    /// Re-records cmdbuf_shadows only when it is flagged stale, and returns it either way. Meshes
    /// are walked from last to first under updates_lock. Stems are skipped. Opaque meshes use
    /// sub-pass 0. Other transparent kinds use sub-pass 1 with material and texture data bound.
    /// Pseudo-opaque meshes cast nothing below the alpha threshold and otherwise are forced to
    /// dither.
    /// </summary>
    public CommandBuffer BuildShadowCommandBuffer()
    {
        if (cmdbuf_shadows_needs_update)
        {
            if (shadow_depth_rendering_material == null)
                shadow_depth_rendering_material = new Material(shadowVSMDepthShader);
            cmdbuf_shadows.Clear();
            var mpb = new MaterialPropertyBlock();
            lock (updates_lock)
            {
                for (int i = m_bigmeshes.Length - 1; i >= 0; i--)
                {
                    var bigmesh = m_bigmeshes[i];
                    if (!bigmesh.nonempty)
                        continue;
                    int sub_pass;
                    bool forced_dithered = false;
                    switch (bigmesh.transparent_sides)
                    {
                        case -1: continue;               // stems
                        case 0:
                            sub_pass = 0; break;         // opaque
                        case 7:                          // pseudo-opaque, dithered
                            if (pseudo_opaque_alpha < PSEUDO_OPAQUE_ALPHA_SHADOW_THRESHOLD)
                                continue;
                            sub_pass = pseudo_opaque_alpha < 1f ? 1 : 0;
                            forced_dithered = true;
                            break;
                        case 8: case 9:                  // pseudo-opaque, cutout (backface)
                            if (pseudo_opaque_alpha < PSEUDO_OPAQUE_ALPHA_SHADOW_THRESHOLD)
                                continue;
                            sub_pass = 1;
                            forced_dithered = true;
                            break;
                        default:
                            sub_pass = 1; break;         // dithered
                    }

                    mpb.SetFloat(Prop.MShadowForceDithering, forced_dithered ? 1f : 0f);

                    mpb.SetBuffer(_prop_MCompactVertices, bigmesh.cb_texcoords.MCompactVertices);
                    mpb.SetBuffer(_prop_MNormals, bigmesh.cb_texcoords.MNormals);
                    if (sub_pass == 1)
                    {
                        mpb.SetConstantBuffer(_prop_CBufMaterialPairColorOrTexID,
                            bigmesh.gb_MaterialPairColorOrTexID, 0,
                            bigmesh.gb_bytesize_MaterialPairColorOrTexID);
                        mpb.SetBuffer(_prop_TexCoordFrontBackUV, bigmesh.cb_texcoords.UVs);
                        mpb.SetBuffer(_prop_TexCoordFrontBackQ, bigmesh.cb_texcoords.Qs);
                        mpb.SetInt(_prop_MTexCoordBackOffset, bigmesh.cb_texcoords.back_offset);
                        //
                        Array.Clear(glob_mat_tex_size, 0, NUM_TEXTURES);
                        // Only textures with transparent pixels are bound for shadows; other slots
                        // stay unbound with zero size.
                        foreach (var (hstex, local_number) in bigmesh.textures_installed)
                        {
                            if (hstex.any_transparent_pixels)
                            {
                                mpb.SetTexture(_prop_GlobMatTexN[local_number], hstex.TextureOrGray);
                                glob_mat_tex_size[local_number] = hstex.texsize;
                            }
                        }
                        mpb.SetVectorArray(_prop_GlobMatTexSizes, glob_mat_tex_size);
                    }
                    cmdbuf_shadows.DrawMesh(bigmesh.mesh, Matrix4x4.identity,
                        shadow_depth_rendering_material, submeshIndex: 0, shaderPass: sub_pass,
                        properties: mpb);
                    mpb.Clear();     // only bigmesh-specific ones are set for each mesh
                }
                cmdbuf_shadows_needs_update = false;
            }
        }
        return cmdbuf_shadows;
    }

    public class HSTexture
    {
        public Texture texture { get; private set; }
        public Vector2 texsize { get; private set; }
        public readonly bool any_transparent_pixels;

        public HSTexture(Texture texture, Vector2 texsize, bool any_transparent_pixels)
        {
            this.texture = texture;
            this.texsize = texsize;
            this.any_transparent_pixels = any_transparent_pixels;
        }

        /// <summary>
        /// A missing texture is drawn with Unity's built-in gray texture.
        /// </summary>
        public Texture TextureOrGray => texture != null ? texture : Texture2D.grayTexture;

        /// <summary>
        /// Takes the new texture and size only when any_transparent_pixels matches.
        /// HSMaterial.AutomaticFlags derives Transparent and Cutout from that value, and those
        /// flags decide which MeshInfo the faces live in; on a mismatch the caller gets false.
        /// </summary>
        public bool TryUpdateWith(HSTexture new_hstex)
        {
            if (any_transparent_pixels == new_hstex.any_transparent_pixels)
            {
                texture = new_hstex.texture;
                texsize = new_hstex.texsize;
                return true;
            }
            else
                return false;
        }
    }

    public class HSMaterial
    {
        [Flags]
        public enum EFlags : byte
        {
            None = 0,
            UseTexcoordQ = 1,
            Transparent = 2,
            HasTexture = 4,
            Cutout = 8,              // if Transparent; else pseudo-opaque
            PseudoOpacity = 16,
        }
        public Color color { get; private set; }
        public readonly HSTexture texture;
        public readonly EFlags flags;

        public bool _forimage;

        public const bool SPECIAL_CASE_FOR_TEXCOORD_Q = true;

        /// <summary>
        /// Colour alpha below 0.99 gives Transparent. A texture with transparent pixels on an
        /// otherwise opaque colour gives Transparent and Cutout. Any texture gives HasTexture. For
        /// example, alpha 1 with such a texture yields kind 'C', while alpha 0.5 with the same
        /// texture yields Transparent and HasTexture, kind 'T'.
        /// </summary>
        public static EFlags AutomaticFlags(Color color, HSTexture texture)
        {
            var result = (EFlags)0;
            bool transparent1 = color.a < 0.99f;
            bool transparent2 = texture != null && texture.any_transparent_pixels;
            if (transparent1 || transparent2)
            {
                result |= EFlags.Transparent;
                if (!transparent1)
                    result |= EFlags.Cutout;
            }
            if (texture != null)
                result |= EFlags.HasTexture;
            return result;
        }

        public HSMaterial(Color color) : this(color, EFlags.None) { }
        public HSMaterial(Color color, EFlags flags)
          : this(color, flags, null) { }
        public HSMaterial(Color color, EFlags flags, HSTexture texture)
        {
            this.color = color;
            this.texture = texture;
            // Caller flags are ORed with the automatic ones, so a caller can add flags such as
            // PseudoOpacity or UseTexcoordQ but cannot remove Transparent.
            this.flags = flags | AutomaticFlags(color, texture);
        }

        public bool IsTransparent => (flags & EFlags.Transparent) != 0;
        public bool UsesTexcoordQ => (flags & EFlags.UseTexcoordQ) != 0;

        /// <summary>
        /// Th_BuildMaterialPair sorts pairs in the order O, T, C. Cutout without Transparent still
        /// reads as 'O'.
        /// </summary>
        public char TransparencyKind =>
            (flags & EFlags.Transparent) == 0 ? 'O' :      // Opaque
            (flags & EFlags.Cutout) == 0 ? 'T' :           // Transparent
            'C';                                           // Cutout

        /// <summary>
        /// Only the colour can change in place. A different flag set, or a different texture
        /// object, makes the caller get false.
        /// </summary>
        public bool TryUpdateWith(HSMaterial new_hsmat)
        {
            if (this.flags == new_hsmat.flags && texture == new_hsmat.texture)
            {
                color = new_hsmat.color;
                return true;
            }
            return false;
        }
    }

    internal class _MaterialPair
    {
        /// <summary>
        /// Marks a slot that is allocated but not assigned. While unassigned, materialpair_index
        /// holds the next free slot instead of the slot's own index.
        /// </summary>
        const ushort MI_NOT_ASSIGNED = ushort.MaxValue;

        public HSMaterial hsmat1, hsmat2;
        public ushort mesh_index;
        public uint materialpair_index;
        public int face_flags;

        /// <summary>
        /// Puts the slot on a free list, with next being the following free slot, or NUM_MATPAIR
        /// for none.
        /// </summary>
        public void InitUnassigned(uint next)
        {
            hsmat1 = null;
            hsmat2 = null;
            mesh_index = MI_NOT_ASSIGNED;
            materialpair_index = next;
            face_flags = 0;
        }

        public bool IsAssigned => mesh_index != MI_NOT_ASSIGNED;
    }
    /// <summary>
    /// Key of _mat_pairs. Equality ignores the order of m1 and m2 but not flags, and GetHashCode
    /// adds the two hash codes so both orders hash alike. A lookup with swapped materials therefore
    /// finds the stored pair, and Th_StartAddFace detects the swap by comparing hsmat1.
    /// </summary>
    public struct TwoMats : IEquatable<TwoMats>
    {
        public readonly HSMaterial m1, m2;
        public readonly int flags;

        public TwoMats(HSMaterial m1, HSMaterial m2, int flags)
        {
            this.m1 = m1;
            this.m2 = m2;
            this.flags = flags;
        }

        public override int GetHashCode()
        {
            return m1.GetHashCode() + m2.GetHashCode() + flags;
        }

        public override bool Equals(object obj) =>
            obj is TwoMats test && Equals(test);

        public bool Equals(TwoMats other) =>
            ((other.m1 == m1 && other.m2 == m2) || (other.m1 == m2 && other.m2 == m1))
                && flags == other.flags;
    }

    /// <summary>
    /// One large mesh and everything needed to draw it. A face MeshInfo holds one transparency kind
    /// and one zshift, with at most NUM_MATPAIR material pairs and NUM_TEXTURES textures. The two
    /// edge meshes have no material tables.
    /// </summary>
    private class MeshInfo
    {
        public IAdder adder;
        public Mesh mesh;

        public bool nonempty;
        public BVH.BBox bounds;

        //
        //  Array of length up to NUM_MATPAIR, recording mostly all material pairs in use
        //  as particular slots (called "material indices" in Adder classes)
        //
        public _MaterialPair[] material_pairs;
        public uint material_pairs_free_list;   // NUM_MATPAIR == empty, or an index into 'material_pairs'
        /// <summary>
        /// -1 for edge meshes; otherwise an index into shader_passes (0..5, or 7..9 for
        /// pseudo-opaque).
        /// </summary>
        public int transparent_sides;
        /// <summary>
        /// The face flags above their low two bits (f &gt;&gt; 2).
        /// </summary>
        public int zshift;

        public Dictionary<HSTexture, int> textures_installed;   // maps texture to local index 0..NUM_TEXTURES-1
        /// <summary>
        /// Counts the material-pair sides using each texture slot; Th_RemoveMaterialPair uninstalls
        /// the texture when its count reaches 0.
        /// </summary>
        public ushort[] texture_usage_count;    // NUM_TEXTURES elements
        /// <summary>
        /// Set whenever the pair or texture tables change, so the next main-thread flush repacks
        /// gb_MaterialPairColorOrTexID and the texture bindings.
        /// </summary>
        public bool materials_updated;
        //
        public Material rendering_material_o, rendering_material_t;
        public MaterialPropertyBlock mpb;
        public GraphicsBuffer gb_MaterialPairColorOrTexID;
        /// <summary>
        /// Current byte size of that buffer, 16 per packed slot; compared against the needed size
        /// to decide on reallocation.
        /// </summary>
        public int gb_bytesize_MaterialPairColorOrTexID;
        public ComputeBuffersUVQ cb_texcoords;
        //
        public HashSet<uint> incomplete_replacements;   // indices into material_pairs

        // data for high-quality edges
        public GraphicsBuffer hqedges_indices, hqedges_args;

        public void CheckValid()
        {
        }
    }

    /// <summary>
    /// Turns a mesh's triangles into line indices with the ExtractRealEdgeIndices kernel and draws
    /// them indirectly. At each recording, Setup clears the lists, and Add queues a mesh for
    /// drawing, and also for generation if its indices were dropped. Flush then generates and
    /// records. Modifying discards the indices whenever a mesh's triangles change.
    /// </summary>
    private class HQEdgesBuilder
    {
        private int kernel_index;
        private int group_size_x;

        static readonly int prop_MBase = Shader.PropertyToID("MBase");
        static readonly int prop_MStop = Shader.PropertyToID("MStop");
        static readonly int prop_MTriangles = Shader.PropertyToID("MTriangles");
        static readonly int prop_RWMIndices = Shader.PropertyToID("RWMIndices");
        static readonly int prop_RWMArgs = Shader.PropertyToID("RWMArgs");

        readonly List<MeshInfo> generate_bigmeshes = new List<MeshInfo>(), render_bigmeshes = new List<MeshInfo>();

        bool back_edges;

        public void Setup(bool back_edges = false)
        {
            generate_bigmeshes.Clear();
            render_bigmeshes.Clear();
            this.back_edges = back_edges;
        }

        public void Modifying(MeshInfo bigmesh)
        {
            ReleaseMe(bigmesh.hqedges_indices);
            bigmesh.hqedges_indices = null;
        }

        public void Release(MeshInfo bigmesh)
        {
            Modifying(bigmesh);
            ReleaseMe(bigmesh.hqedges_args);
            bigmesh.hqedges_args = null;
        }

        public void Add(MeshInfo bigmesh)
        {
            if (bigmesh.hqedges_indices == null)
                generate_bigmeshes.Add(bigmesh);
            render_bigmeshes.Add(bigmesh);
        }

        public void Flush(HugeSketch hs, Matrix4x4 matrix)
        {
            if (generate_bigmeshes.Count > 0)
            {
                var csh = hs.hsComputeShader;
                if (group_size_x == 0)
                {
                    kernel_index = csh.FindKernel("ExtractRealEdgeIndices");
                    csh.GetKernelThreadGroupSizes(
                        kernel_index, out uint t1, out uint t2, out uint t3);
                    group_size_x = (int)t1;
                }
                // Indirect arguments: a vertex count starting at 0, one instance, then zeros. They
                // are reset on every regeneration.
                int[] data = { 0, 1, 0, 0, 0 };
                foreach (var bigmesh in generate_bigmeshes)
                {
                    var subm = bigmesh.mesh.GetSubMesh(0);
                    // count * 6 indices leave room for three two-index lines per triangle.
                    int count = subm.indexCount / 3;

                    if (bigmesh.hqedges_args == null)
                        bigmesh.hqedges_args = new GraphicsBuffer(GraphicsBuffer.Target.IndirectArguments,
                                                                  data.Length, sizeof(int));
                    bigmesh.hqedges_args.SetData(data);

                    // make a new buffer for edge indices
                    bigmesh.hqedges_indices = new GraphicsBuffer(GraphicsBuffer.Target.Structured,
                                                                 count * 6, sizeof(uint));

                    // Making the index buffer structured lets the kernel read it through
                    // GetIndexBuffer; the mesh stays readable.
                    bigmesh.mesh.indexBufferTarget = GraphicsBuffer.Target.Structured;
                    bigmesh.mesh.UploadMeshData(markNoLongerReadable: false);
                    csh.SetInt(prop_MStop, count);
                    csh.SetBuffer(kernel_index, prop_MTriangles, bigmesh.mesh.GetIndexBuffer());
                    csh.SetBuffer(kernel_index, prop_RWMIndices, bigmesh.hqedges_indices);
                    csh.SetBuffer(kernel_index, prop_RWMArgs, bigmesh.hqedges_args);
                    csh.SetBuffer(kernel_index, _prop_MCompactVertices, bigmesh.cb_texcoords.MCompactVertices);

                    // Dispatches in chunks of at most 65280 groups, passing each chunk's first
                    // triangle in MBase. For example, 10,000,000 triangles at 64 threads per group
                    // need 156,250 groups: chunks of 65280, 65280 and 25690, with MBase 0,
                    // 4,177,920 and 8,355,840.
                    int groups = (count + group_size_x - 1) / group_size_x;
                    int base0 = 0;
                    while (groups > 0)
                    {
                        const int MAX_DISPATCH = 65536 - 256;
                        int this_count = Mathf.Min(groups, MAX_DISPATCH);
                        csh.SetInt(prop_MBase, base0);
                        csh.Dispatch(kernel_index, this_count, 1, 1);
                        base0 += this_count * group_size_x;
                        groups -= this_count;
                    }
                }
                generate_bigmeshes.Clear();
            }

            // Front-edge draws collect in this delegate and are recorded after the loop. With
            // back_edges, every pass-1 draw therefore precedes every pass-0 draw in cmdbuf_opaque.
            Action how = null;
            foreach (var bm in render_bigmeshes)
            {
                if (bm.hqedges_indices == null)
                    continue;

                // A separate block per mesh, because the deferred lambda keeps using it after the
                // loop moves on.
                var mpb = new MaterialPropertyBlock();
                mpb.SetConstantBuffer(_prop_CBufMaterialPairColorOrTexID,
                                      bm.gb_MaterialPairColorOrTexID, 0,
                                      bm.gb_bytesize_MaterialPairColorOrTexID);
                mpb.SetBuffer(_prop_MNormals, bm.cb_texcoords.MNormals);
                mpb.SetBuffer(_prop_MCompactVertices, bm.cb_texcoords.MCompactVertices);

                how += () => hs.cmdbuf_opaque.DrawProceduralIndirect(bm.hqedges_indices,
                    matrix, hs.hqEdgeMaterial, 0, MeshTopology.Lines, bm.hqedges_args, 0, mpb);

                if (back_edges)
                    hs.cmdbuf_opaque.DrawProceduralIndirect(bm.hqedges_indices,
                        matrix, hs.hqEdgeMaterial, 1, MeshTopology.Lines, bm.hqedges_args, 0, mpb);
            }
            how?.Invoke();

            render_bigmeshes.Clear();
        }
    }
    private static class KW
    {
        public static GlobalKeyword HShowEdges = GlobalKeyword.Create("H_SHOW_EDGES");
        public static GlobalKeyword HHighQuality = GlobalKeyword.Create("H_HIGH_QUALITY");
    }

    private static class Prop
    {
        public static int MPostProcessFixAlpha = Shader.PropertyToID("MPostProcessFixAlpha");
        public static int MShadowForceDithering = Shader.PropertyToID("MShadowForceDithering");
    }

    /// <summary>
    /// Every recording starts from an empty buffer and sets the keywords, edge width, stem colour
    /// and shared constant buffer, so all three face buffers carry the same globals.
    /// </summary>
    private void AddCmdbufPreamble(CommandBuffer cmdbuf)
    {
        cmdbuf.Clear();
        cmdbuf.SetKeyword(ref KW.HShowEdges, edges_width.x > 0);
        cmdbuf.SetKeyword(ref KW.HHighQuality, high_quality);
        cmdbuf.SetGlobalVector(_prop_MEdgeWidth, edges_width);
        cmdbuf.SetGlobalColor(_prop_AlternateStemColor, alternateStemColor);
        cmdbuf.SetGlobalConstantBuffer(gb_small_shared_stuff, _prop_CBufHugeSketch,
                          0, TOTAL_SMALLSHAREDSTUFF_VEC4 * 16);
    }

    /// <summary>
    /// Any change forces a re-record. Leaving high-quality mode (x going from negative to 0 or
    /// above) also frees every mesh's edge buffers.
    /// </summary>
    public (float, float) EdgesWidth
    {
        get => (edges_width.x, edges_width.y);
        set
        {
            if (value.Item1 != edges_width.x || value.Item2 != edges_width.y)
            {
                bool had_hq_edges = edges_width.x < 0f;
                (edges_width.x, edges_width.y) = value;
                InvalidateCmdbufs();
                if (had_hq_edges && edges_width.x >= 0f)
                    foreach (var meshinfo in m_bigmeshes)
                        hqedgesbuilder.Release(meshinfo);
            }
        }
    }

    /// <summary>
    /// Toggling repacks every material table and schedules a flush, which also re-records the
    /// command buffers.
    /// </summary>
    public bool HighQuality
    {
        get => high_quality;
        set
        {
            if (value != high_quality)
            {
                high_quality = value;
                must_refresh_all_materials = true;
                Flush();
            }
        }
    }

    public bool WriteMCameraDepthTexture0
    {
        get => write_mcamera_depth_texture;
        set
        {
            if (value != write_mcamera_depth_texture)
            {
                write_mcamera_depth_texture = value;
                InvalidateCmdbufs();
            }
        }
    }

    /// <summary>
    /// Applies defaults (full shadows, ambient 0.5) only if no instance has set these globals yet,
    /// detected by the cached property ID still being 0.
    /// </summary>
    private void InitializeGlobalProperties()
    {
        if (_prop_MVSMEnableShadows == 0) SetGlobalShadows(1f);
        if (_prop_MAmbientLightingFactors == 0) SetGlobalAmbientLight(.5f);
    }

    static Light _main_light;
    /// <summary>
    /// Picks the most intense active directional light and caches it in a static field. The search
    /// runs again only after the cached light is destroyed or when none was found, in which case it
    /// logs an error.
    /// </summary>
    public static Light GetMainLight()
    {
        if (_main_light == null)
        {
            foreach (var light in FindObjectsOfType<Light>())
                if (light.isActiveAndEnabled && light.type == LightType.Directional
                    && (_main_light == null || _main_light.intensity < light.intensity))
                    _main_light = light;
            if (_main_light == null)
                Debug.LogError("HugeSketch: main light not found!");
        }
        return _main_light;
    }

    /// <summary>
    /// Zeroing the remembered matrix makes the next MainThreadFlushGeometry re-record, unless the
    /// transform's own matrix is all zeros.
    /// </summary>
    private void InvalidateCmdbufs() => update_cmdbufs_matrix = Matrix4x4.zero;

    // Shader properties that control how the shaders look like.

    static int _prop_MVSMEnableShadows;
    static int _prop_MVSMDarkerAreas;
    static int _prop_MAmbientLightingFactors;

    /// <summary>
    /// A positive fraction sets bit 16 of MVSMEnableShadows and sets MVSMDarkerAreas to 1 -
    /// fraction and that value's 0.75 power; fraction 0.75 gives (0.25, 0.354). A fraction of zero
    /// or less clears the flag and leaves MVSMDarkerAreas unchanged.
    /// </summary>
    public static void SetGlobalShadows(float fraction)
    {
        if (_prop_MVSMEnableShadows == 0)
        {
            _prop_MVSMDarkerAreas = Shader.PropertyToID("MVSMDarkerAreas");
            _prop_MVSMEnableShadows = Shader.PropertyToID("MVSMEnableShadows");
        }
        bool value = fraction > 0;
        const int flag = 1 << 16;
        Shader.SetGlobalInt(_prop_MVSMEnableShadows, value ? flag : 0);
        if (value)
        {
            float dark = 1 - fraction;
            Shader.SetGlobalVector(_prop_MVSMDarkerAreas, new Vector4(dark, Mathf.Pow(dark, 0.75f), 0, 0));
        }
    }

    /// <summary>
    /// Shapes ambient with a 1.2 power, then derives two lighting factors and the light-probe
    /// factor. For ambient 1, v1 = 1 and v2 = 1.47, so MAmbientLightingFactors = (1, 0.47 / 127.5 ≈
    /// 0.0037) and light_probe_factor = 2. A probe-factor change re-records only in high-quality
    /// mode, where the factor is used.
    /// </summary>
    public void SetGlobalAmbientLight(float ambient)
    {
        //
        if (_prop_MAmbientLightingFactors == 0) _prop_MAmbientLightingFactors =
                Shader.PropertyToID("MAmbientLightingFactors");
        //
        // Used to tweak the factors below; making it non-linear makes it more convenient
        //            to tweak the various settings
        ambient = Mathf.Pow(ambient, 1.2f);

        var (v1, v2) = (
                (-0.84f * ambient + 1.84f) * ambient,
                .57f + 0.90f * ambient);
        float f1 = v1, f2 = (v2 - v1) / /*num_normals=*/127.5f;
        Shader.SetGlobalVector(_prop_MAmbientLightingFactors, new Vector2(f1, f2));
        //
        float new_light_probe_factor = Mathf.Lerp(0, 2, ambient);
        if (new_light_probe_factor != this.light_probe_factor)
        {
            this.light_probe_factor = new_light_probe_factor;
            if (high_quality)
                InvalidateCmdbufs();
        }
    }

    /// <summary>
    /// Light probes are sampled only in high-quality mode, so only then is a re-record needed.
    /// </summary>
    public void LightProbesUpdated()
    {
        if (high_quality)
            InvalidateCmdbufs();
    }

    /// <summary>
    /// Every change re-records the buffers. The shadow buffer is marked stale, and
    /// must_recompute_shadows returns true, only when alpha crosses
    /// PSEUDO_OPAQUE_ALPHA_SHADOW_THRESHOLD, where pseudo-opaque meshes enter or leave the shadow
    /// pass.
    /// </summary>
    public void SetPseudoOpaqueAlpha(float new_value,
        out bool must_recompute_shadows)
    {
        must_recompute_shadows = false;

        if (pseudo_opaque_alpha != new_value)
        {
            if ((pseudo_opaque_alpha < PSEUDO_OPAQUE_ALPHA_SHADOW_THRESHOLD)
                != (new_value < PSEUDO_OPAQUE_ALPHA_SHADOW_THRESHOLD))
            {
                cmdbuf_shadows_needs_update = true;
                must_recompute_shadows = true;
            }
            pseudo_opaque_alpha = new_value;
            InvalidateCmdbufs();
        }
    }

    /// <summary>
    /// Ignores moves shorter than 1e-5. The reversed direction becomes a global shader vector at
    /// once. In low-quality mode, the per-vertex light buffers are also recomputed at the next
    /// recording.
    /// </summary>
    public void SetLightDirection(Vector3 light_direction)
    {
        if ((light_direction - this.light_direction).sqrMagnitude > 1e-10f)
        {
            this.light_direction = light_direction;
            var MRevLightDirection = LightDirectionRecomputer.ComputeMRevLightDirection(light_direction);
            Shader.SetGlobalVector(_prop_MRevLightDirection, MRevLightDirection);
            if (!high_quality)
            {
                update_light_direction = true;
                InvalidateCmdbufs();
            }
        }
    }

    /// <summary>
    /// Worker-side lookup from an unordered material pair plus face flags to its slot, across all
    /// face meshes.
    /// </summary>
    private Dictionary<TwoMats, _MaterialPair> _mat_pairs = new Dictionary<TwoMats, _MaterialPair>();

    // th_ : called from thread
    private bool Th_MatPair_TryGet(HSMaterial hsmat1, HSMaterial hsmat2, int face_flags, out _MaterialPair value) =>
            _mat_pairs.TryGetValue(new TwoMats(hsmat1, hsmat2, face_flags), out value);
    private void Th_MatPair_Add(HSMaterial hsmat1, HSMaterial hsmat2, int face_flags, _MaterialPair value) =>
            _mat_pairs[new TwoMats(hsmat1, hsmat2, face_flags)] = value;
    private void Th_MatPair_Remove(HSMaterial hsmat1, HSMaterial hsmat2, int face_flags) =>
            _mat_pairs.Remove(new TwoMats(hsmat1, hsmat2, face_flags));

    /// <summary>
    /// First step of a material replacement. For each face mesh, it lists in
    /// incomplete_replacements the indices of assigned pairs that use any of old_materials. Nothing
    /// is freed yet. Until Th_ReplaceMaterialsDone runs, Th_RemoveFaceIfReplacedMaterial can drop
    /// faces whose pair is listed.
    /// </summary>
    public void Th_ReplaceMaterialsStart(HashSet<HSMaterial> old_materials)      // called from a thread; returns quickly
    {
        lock (updates_lock)
        {
            var bigmeshes = th_bigmeshes;
            foreach (var bm in bigmeshes)
            {
                //
                // See "About incomplete replacements" below.  This method (Th_ReplaceMaterialsStart)
                // is called first.
                //
                if (bm.material_pairs == null)
                    continue;
                // Reset first, so a mesh with no affected pairs ends with null, which
                // Th_RemoveFaceIfReplacedMaterial reads as nothing to do.
                bm.incomplete_replacements = null;
                foreach (var matpair in bm.material_pairs)
                {
                    if (matpair == null || !matpair.IsAssigned)
                        continue;

                    if (old_materials.Contains(matpair.hsmat1) || old_materials.Contains(matpair.hsmat2))
                    {
                        Debug.Assert(bm.material_pairs[matpair.materialpair_index] == matpair);
                        if (bm.incomplete_replacements == null)
                            bm.incomplete_replacements = new HashSet<uint>();
                        bm.incomplete_replacements.Add(matpair.materialpair_index);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Frees every listed pair (key, texture counts, slot) and clears the lists, then asks the main
    /// thread to refresh all material tables.
    /// </summary>
    public void Th_ReplaceMaterialsDone()   // called from a thread; might take a bit more time
    {
        //
        // About incomplete replacements: additionally to Th_ReplaceMaterialsStart(), this
        // is called to enforce the incomplete_replacements fully.  Note that we cannot just
        // update the materials because:
        //
        //    * these material pairs records need a removal; when this is done, all faces
        //          currently using it are scheduled for removal too.
        //    * moreover, there may be multiple material pairs that pair the same two
        //          materials, with different flags (e.g. ZShift).
        //
        lock (updates_lock)
        {
            var bigmeshes = th_bigmeshes;
            foreach (var bm in bigmeshes)
                if (bm.incomplete_replacements != null)
                {
                    foreach (var i in bm.incomplete_replacements)
                    {
                        var matpair = bm.material_pairs[i];
                        Debug.Assert(matpair.materialpair_index == i);
                        Th_RemoveMaterialPair(bm, matpair);
                    }
                    bm.incomplete_replacements = null;
                }
        }
        MaterialsHaveBeenUpdated();
    }


    /// <summary>
    /// Removes face face_id1 of mesh face_id2 if its pair is listed for replacement. The pair index
    /// comes from the low 9 bits of one of the face's vertices; all vertices of a face carry the
    /// same pair index, taken from af.packed.
    /// </summary>
    public bool Th_RemoveFaceIfReplacedMaterial(int face_id1, ushort face_id2)
    {
        var bigmesh = th_bigmeshes[face_id2];
        var dirty = bigmesh.incomplete_replacements;
        if (dirty == null)
            return false;
        var adder = (AddRemoveFaces)bigmesh.adder;
        uint packed = adder.GetPackedInfoForRandomVertexOfFace(face_id1);
        uint matpair_index = packed & (CompactVertex.MATERIALPAIR_MASK);
        if (!dirty.Contains(matpair_index))
            return false;
        adder.Remove(face_id1);
        return true;
    }

    /// <summary>
    /// Undoes Th_BuildMaterialPair for one slot. It drops the _mat_pairs key, decrements the usage
    /// of each side's texture (uninstalling it at 0), and pushes the slot onto the mesh's free
    /// list. Faces still using the slot are left as they are.
    /// </summary>
    private void Th_RemoveMaterialPair(MeshInfo bm, _MaterialPair matpair)
    {
        bm.CheckValid();
        Debug.Assert(matpair.IsAssigned);
        //
        int face_flags = matpair.face_flags;
        Th_MatPair_Remove(matpair.hsmat1, matpair.hsmat2, face_flags);
        //
        void addremove(HSMaterial hsmat)
        {
            if (hsmat.texture == null)
                return;
            if (bm.textures_installed.TryGetValue(hsmat.texture, out int texnum))
            {
                Debug.Assert(bm.texture_usage_count[texnum] > 0);
                bm.texture_usage_count[texnum]--;
                if (bm.texture_usage_count[texnum] == 0)
                    bm.textures_installed.Remove(hsmat.texture);
            }
        };
        addremove(matpair.hsmat1);
        addremove(matpair.hsmat2);
        //
        //  Insert into bm.material_pair_free_list.
        uint matpair_num = matpair.materialpair_index;
        // The index is read before InitUnassigned overwrites it with the old free-list head; the
        // slot then becomes the new head.
        matpair.InitUnassigned(bm.material_pairs_free_list);
        bm.material_pairs_free_list = matpair_num;
        //
        bm.materials_updated = true;
        bm.CheckValid();
    }

    /** Return the lowest int >= 0 not in use.  Assumes the int is never above 63. */
    private static int FirstUnusedIntLowerThan64(IEnumerable<int> used)
    {
        // Finds the lowest clear bit by halving. For used {0, 1, 2}, non_set_bits ends in
        // ...11111000. The 32-, 16-, 8- and 4-bit tests find set bits. The 2-bit test finds none
        // (base0 = 2, shift by 2), and so does the 1-bit test (base0 = 3), so 3 is returned. With
        // all 64 bits used, the result is 63.
        ulong set_bits = 0;
        foreach (var i in used)
            set_bits |= ((ulong)1) << i;
        ulong non_set_bits = ~set_bits;
        int base0 = 0;
        if ((non_set_bits & 0xFFFFFFFF) == 0) { base0 += 32; non_set_bits >>= 32; }
        if ((non_set_bits & 0xFFFF) == 0) { base0 += 16; non_set_bits >>= 16; }
        if ((non_set_bits & 0xFF) == 0) { base0 += 8; non_set_bits >>= 8; }
        if ((non_set_bits & 0xF) == 0) { base0 += 4; non_set_bits >>= 4; }
        if ((non_set_bits & 0x3) == 0) { base0 += 2; non_set_bits >>= 2; }
        if ((non_set_bits & 0x1) == 0) { base0++; non_set_bits >>= 1; }
        return base0;
    }

    /// <summary>
    /// An installed texture packs 0xFF into bits 16-23, the rounded alpha into bits 8-15, and the
    /// local texture number into bits 0-7, plus 128 if UsesTexcoordQ; number 5 at alpha 1 gives
    /// 0x00FFFF05. Otherwise, including a texture not installed in this mesh, the colour is made
    /// linear, premultiplied by alpha, and packed r, g, b, a from the low byte up, so opaque white
    /// gives 0xFFFFFFFF. A null material gives a fixed default.
    /// </summary>
    private static uint PackColorOrTexId(MeshInfo bm, HSMaterial hsmat)
    {
        if (hsmat == null)
            return 0xFF808080u;
        if (hsmat.texture != null && bm.textures_installed.TryGetValue(
                                         hsmat.texture, out int number))
        {
            if (hsmat.UsesTexcoordQ)
                number += 128;
            return (uint)((0xFF << 16) | ((int)Mathf.Round(hsmat.color.a * 255.0f) << 8) | number);
        }
        else
        {
            Color mcol_mult = hsmat.color.linear;
            // premultiplied alpha:
            mcol_mult.r *= mcol_mult.a;
            mcol_mult.g *= mcol_mult.a;
            mcol_mult.b *= mcol_mult.a;
            Color32 mcol = mcol_mult;
            return mcol.r + ((uint)mcol.g << 8) + ((uint)mcol.b << 16) + ((uint)mcol.a << 24);
        }
    }

    /// <summary>
    /// Assigns the materials and flags and increments usage for each side's texture, which must
    /// already be in textures_installed. A texture on both sides is counted twice, matching the two
    /// decrements in Th_RemoveMaterialPair.
    /// </summary>
    private static void AddMatPair(MeshInfo bm, _MaterialPair matpair, HSMaterial hsmat1, HSMaterial hsmat2, int face_flags)
    {
        HSMaterial _Inc(HSMaterial hsmat)
        {
            if (hsmat.texture != null)
            {
                int texnum = bm.textures_installed[hsmat.texture];
                bm.texture_usage_count[texnum]++;
            }
            return hsmat;
        }
        matpair.hsmat1 = _Inc(hsmat1);
        matpair.hsmat2 = _Inc(hsmat2);
        matpair.face_flags = face_flags;
    }

    /// <summary>
    /// Returns the slot for (hsmat1, hsmat2, f), creating it if absent. A new pair is ordered so
    /// hsmat1 has the lower kind in O, T, C, which fixes transparent_sides; PseudoOpacity on the
    /// resulting hsmat1 moves sides 0..2 to 7..9. The pair then needs a face MeshInfo with the same
    /// sides, zshift f &gt;&gt; 2 and a free slot, and it is chosen and filled under updates_lock.
    /// </summary>
    private _MaterialPair Th_BuildMaterialPair(HSMaterial hsmat1, HSMaterial hsmat2, int f)
    {
        if (!Th_MatPair_TryGet(hsmat1, hsmat2, f, out var matpair))
        {
            lock (updates_lock)
            {
                //
                //  Get the transparency and zshift.  The transparency defines which
                //  MeshInfo instance to look in.
                //
                bool swap = false;
                int transparent_sides;
                (char kind1, char kind2) = (hsmat1.TransparencyKind, hsmat2.TransparencyKind);
                switch (kind1, kind2)
                {
                    case ('O', 'O'): transparent_sides = 0; break;
                    case ('O', 'T'): transparent_sides = 1; break;
                    case ('O', 'C'): transparent_sides = 3; break;
                    case ('T', 'O'): transparent_sides = 1; swap = true; break;
                    case ('T', 'T'): transparent_sides = 2; break;
                    case ('T', 'C'): transparent_sides = 4; break;
                    case ('C', 'O'): transparent_sides = 3; swap = true; break;
                    case ('C', 'T'): transparent_sides = 4; swap = true; break;
                    case ('C', 'C'): transparent_sides = 5; break;
                    default: throw new System.Exception("missing transparency case in Th_BuildMaterialPair");
                }
                if (swap)
                {
                    var tmp = hsmat1; hsmat1 = hsmat2; hsmat2 = tmp;
                }
                //
                if ((hsmat1.flags & HSMaterial.EFlags.PseudoOpacity) != 0
                    && transparent_sides <= 2)
                    transparent_sides += 7;

                //
                HSTexture tex1 = hsmat1.texture, tex2 = hsmat2.texture;
                int counter = round_robin_install_matpair;
                int counter_two_free = -1;
                int counter_one_free = -1;
                var bigmeshes = th_bigmeshes;
                MeshInfo bm;
                // Round-robin search from the last hit; edge meshes never match because their
                // sides are -1. A mesh already holding both textures is taken at once. Meshes
                // lacking one or two textures but having room for them are remembered, with the
                // last one in scan order winning. After a full turn, a one-texture candidate beats
                // a two-texture one, and if there is neither, a new MeshInfo is appended.
                while (true)
                {
                    bm = bigmeshes[counter];
                    if (bm.transparent_sides == transparent_sides
                        && bm.zshift == f >> 2
                        && bm.material_pairs_free_list != NUM_MATPAIR)
                    {
                        //
                        //  Check if this MeshInfo can install tex1 and tex2.
                        //
                        int free_texcount = 0;
                        if (tex1 != null && !bm.textures_installed.ContainsKey(tex1))
                            free_texcount++;
                        // When tex2 equals tex1, no second slot is needed.
                        if (tex2 != null && tex2 != tex1 && !bm.textures_installed.ContainsKey(tex2))
                            free_texcount++;
                        if (free_texcount == 0)
                        {
                            round_robin_install_matpair = counter;
                            break;                      // found a MeshInfo with enough parameters
                        }
                        if (free_texcount == 1)
                        {
                            if (bm.textures_installed.Count < NUM_TEXTURES)
                                counter_one_free = counter;
                        }
                        else
                        {
                            if (bm.textures_installed.Count < NUM_TEXTURES - 1)
                                counter_two_free = counter;
                        }
                    }
                    counter += 1;
                    if (counter == bigmeshes.Length) counter = 0;
                    if (counter == round_robin_install_matpair)
                    {
                        counter = counter_one_free;
                        if (counter < 0)
                            counter = counter_two_free;

                        //
                        if (counter < 0)
                        {
                            //
                            //  Create a new mesh_info and install it at "counter = len(th_bigmeshes)"
                            //
                            var new_mesh = new _MaterialPair[NUM_MATPAIR];
                            // The new mesh goes at the end of a resized copy of th_bigmeshes, and
                            // face_adders is rebuilt to keep the same indices. Its Mesh and GPU
                            // objects are made later on the main thread, since mesh is still null.
                            counter = bigmeshes.Length;
                            var mx = new MeshInfo();
                            mx.adder = new AddRemoveFaces(Th_TriggerFacesAdded);
                            mx.transparent_sides = transparent_sides;
                            mx.zshift = f >> 2;
                            mx.textures_installed = new Dictionary<HSTexture, int>();
                            mx.texture_usage_count = new ushort[NUM_TEXTURES];
                            mx.material_pairs = new_mesh;
                            mx.material_pairs_free_list = 0;
                            bm = mx;
                            //
                            Array.Resize(ref bigmeshes, counter + 1);
                            bigmeshes[counter] = bm;     //  the new array
                            this.th_bigmeshes = bigmeshes;
                            this.face_adders = bigmeshes.Select(meshinfo => meshinfo.adder as AddRemoveFaces).ToArray();
                        }
                        //  Install the missing textures:
                        bm = bigmeshes[counter];

                        void UpdateBMTextures(HSTexture tex)
                        {
                            bm.CheckValid();
                            if (tex != null && !bm.textures_installed.ContainsKey(tex))
                            {
                                // Takes the lowest local number not in use, so numbers freed by
                                // removed textures are reused.
                                int number = FirstUnusedIntLowerThan64(bm.textures_installed.Values);
                                Debug.Assert(number < NUM_TEXTURES);
                                bm.textures_installed[tex] = number;
                                Debug.Assert(bm.texture_usage_count[number] == 0);
                                bm.CheckValid();
                            }
                        };
                        UpdateBMTextures(tex1);
                        UpdateBMTextures(tex2);

                        //
                        break;      // done a new MeshInfo with enough parameters
                    }
                }
                //
                // Allocate a matpair from the MeshInfo
                //
                uint mp_num = bm.material_pairs_free_list;    // index into material_pairs
                // Head of the free list. A null slot has never been used, so it is created
                // pointing at the next index. Slots are thus handed out in order 0, 1, 2 until one
                // is freed, and taking slot 511 leaves the head at 512 = NUM_MATPAIR, meaning
                // full.
                matpair = bm.material_pairs[mp_num];
                if (matpair == null)
                {
                    matpair = new _MaterialPair();
                    matpair.InitUnassigned(mp_num + 1);
                    bm.material_pairs[mp_num] = matpair;
                }
                Debug.Assert(!matpair.IsAssigned);
                //
                bm.material_pairs_free_list = matpair.materialpair_index;
                // mesh_index becomes id2 for every face that uses this pair.
                matpair.mesh_index = (ushort)counter;
                matpair.materialpair_index = mp_num;
                //
                AddMatPair(bm, matpair, hsmat1, hsmat2, f);
                Th_MatPair_Add(hsmat1, hsmat2, f, matpair);
                //
                bm.CheckValid();
                bm.materials_updated = true;
            }
        }
        return matpair;
    }
    /// <summary>
    /// State of the face being built. Th_StartAddFace fills it, and the other Th_Add calls read it
    /// until Th_FaceComplete, so only one face can be in progress at a time.
    /// </summary>
    private struct AddFace
    {
        public AddRemoveFaces adder;
        /// <summary>
        /// True when the pair stores the materials in the opposite order to the caller's; normals,
        /// winding and the front and back UV matrices are flipped to match.
        /// </summary>
        public bool reversed;
        public HSMaterial.EFlags hsmat1_flags;
        public HSMaterial.EFlags hsmat2_flags;
        public uint packed;
        public ushort face_id2;
        public int base_vertex;
        public int base_triangles;
        public uint rnorm;
        /// <summary>
        /// Bits ORed into every packed normal of the face.
        /// </summary>
        public uint normal_flags;
        public Vector3 face_normal_possibly_negative;
    }
    private AddFace af;

    public enum EFaceFlags : int
    {
        AltStemColor = 1,
        NoReceivesShadows = 2,
        NoCastsShadows = 4,
    }

    /// <summary>
    /// The low two face-flag bits (AltStemColor, NoReceivesShadows) go into the pair key with
    /// zshift above them, while NoCastsShadows (4) goes per vertex instead. For example,
    /// AltStemColor with zshift 5 gives f = 1 | 5 &lt;&lt; 2 = 21.
    /// </summary>
    private const int FACE_FLAGS_MASK = 3;
    private const int FACE_FLAGS_BITS = 2;
    //
    public void Th_StartAddFace(Vector3 normal, HSMaterial hsmat1, HSMaterial hsmat2,
                                 EFaceFlags face_flags = 0, int zshift = 0)
    {
        // 0x2000 is 1 << NORMAL_ANIMMASK_SHIFT, which is value 1 in the animation field of each
        // packed normal of this face.
        af.normal_flags = (face_flags & EFaceFlags.NoCastsShadows) != 0 ? 0x2000u : 0u;
        int masked_flags = (int)face_flags & FACE_FLAGS_MASK;
        masked_flags |= zshift << FACE_FLAGS_BITS;
        //
        var matpair = Th_BuildMaterialPair(hsmat1, hsmat2, masked_flags);
        // The stored pair may hold the materials swapped, either from ordering by kind or because
        // an existing pair was found with them in the other order.
        af.reversed = matpair.hsmat1 != hsmat1;
        Debug.Assert(af.reversed ? (matpair.hsmat1 == hsmat2 && matpair.hsmat2 == hsmat1)
                                 : (matpair.hsmat1 == hsmat1 && matpair.hsmat2 == hsmat2));
        af.hsmat1_flags = matpair.hsmat1.flags;
        af.hsmat2_flags = matpair.hsmat2.flags;

        af.face_normal_possibly_negative = normal;
        uint rnorm = ClosestDefaultNormal(normal);
        af.rnorm = rnorm;

        // Every vertex of the face carries this pair index and default-normal index; the stem bits
        // are added per vertex.
        af.packed = (rnorm << CompactVertex.RNORM_SHIFT) | matpair.materialpair_index;
        af.face_id2 = matpair.mesh_index;
        af.adder = face_adders[matpair.mesh_index];
        // Counts taken before the face's first vertex and triangle; they are later used to address
        // its vertices and to register the face.
        af.base_vertex = af.adder.GetBaseVertex();
        af.base_triangles = af.adder.GetBaseTriangles();
    }

    /// <summary>
    /// Packed normal layout: bits 0-11 hold x + 2048, bit 12 the sign of z, bits 13-19 the
    /// animation number, and bits 20-31 y as a signed 12-bit value.
    /// </summary>
    const uint NORMAL_PU_MASK = 4095u;
    const int NORMAL_PV_MASK_SHIFT = 20;
    const uint NORMAL_PV_MASK = 4095u;
    const int NORMAL_ZSIGN_SHIFT = 12;
    const int NORMAL_ANIMMASK_SHIFT = 13;
    const uint NORMAL_ANIMMASK = 127;

    /// <summary>
    /// Scales n so that |x| + |y| + |z| = 2044, then keeps rounded x and y and only the sign of z,
    /// because the sum fixes z's magnitude. For example, (1, 0, 0) gives x = 2044, stored as 4092,
    /// and (0, 0, -1) gives 2048 | 4096 = 6144.
    /// </summary>
    private static uint PackNormal(Vector3 n)
    {
        float locally_appr_abs = Mathf.Abs(n.x) + Mathf.Abs(n.y) + Mathf.Abs(n.z);
        n *= 2044.0f / locally_appr_abs;
        int x = Mathf.RoundToInt(n.x), y = Mathf.RoundToInt(n.y);
        uint z = (uint)(n.z < 0.0f ? 4096 : 0);
        return (uint)(y << NORMAL_PV_MASK_SHIFT | ((x + 2048) & 4095)) | z;
    }

    /// <summary>
    /// Replaces bits 13-19 with anim; for example, anim 2 sets 0x4000.
    /// </summary>
    public static uint _NormalWithAnim(uint n, int anim)
    {
        n &= ~(NORMAL_ANIMMASK << NORMAL_ANIMMASK_SHIFT);
        n |= (uint)(anim << NORMAL_ANIMMASK_SHIFT);
        return n;
    }

    /// <summary>
    /// Appends one vertex of the current face. The stem R, G and B flags go to bits 9-11, and the
    /// alpha is halved and shifted by 12 (equal to STEM_A_SHIFT), so 255 becomes 127 &lt;&lt; 12;
    /// these are joined with the face's pair and normal index. The normal is negated for a swapped
    /// pair and packed with the face's normal flags.
    /// </summary>
    public void Th_AddVertex(Vector3 pos, Vector3 normal, HugeSketchStemPacker.TColor stem_color)
    {
        uint pcol = stem_color.a / 2u << NORMAL_ZSIGN_SHIFT;
        if (stem_color.r)
            pcol |= 1 << 9;
        if (stem_color.g)
            pcol |= 1 << 10;
        if (stem_color.b)
            pcol |= 1 << 11;
        if (af.reversed)
            normal = -normal;
        var compact = new CompactVertex
        {
            pos = pos,
            packed = (pcol | af.packed),
        };
        af.adder.AddVertex(compact, PackNormal(normal) | af.normal_flags);
    }

    /// <summary>
    /// Adds the face's triangles, with indices relative to its first vertex, and by default flips
    /// the given winding; reversed XOR the pair swap undoes the flip. Each triangle is rotated,
    /// keeping its winding, so its key vertex (x1, or x3 under OpenGL) is not one of the last two
    /// vertices added; if all three keys fall there, the triangle is dropped. For vertices
    /// 100..103, input (2, 3, 0) becomes (102, 100, 103) and then (100, 103, 102).
    /// </summary>
    public void Th_AddTriangulation(int[] face_triangulation, bool reversed = false)
    {
        int base_vertex = af.base_vertex;
        var adder = af.adder;
        reversed ^= af.reversed;
        int base_key = adder.GetBaseVertex() - 3;

        bool running_openGL = is_running_openGL;
        for (int counter = 0; counter < face_triangulation.Length; counter += 3)
        {
            int x1 = base_vertex + face_triangulation[counter];
            int x2 = base_vertex + face_triangulation[counter + (reversed ? 1 : 2)];
            int x3 = base_vertex + face_triangulation[counter + (reversed ? 2 : 1)];
            int key1 = running_openGL ? x3 : x1;
            int key2 = running_openGL ? x1 : x2;
            int key3 = running_openGL ? x2 : x3;
            if (key1 > base_key)
            {
                if (key2 > base_key)
                {
                    if (key3 > base_key)
                        continue;
                    (x1, x2, x3) = (x3, x1, x2);
                }
                else
                    (x1, x2, x3) = (x2, x3, x1);
            }
            adder.AddTriangle(x1, x2, x3);
        }
    }

    private static bool is_running_openGL;

    /// <summary>
    /// Holds two floats as their raw bits. The int constructor stores a payload in v with a fixed
    /// bit pattern in u; Th_AddTextureCoord uses it for vertices after the third.
    /// </summary>
    public struct UV
    {
        public int u, v;

        public Vector2 AsUV =>
            new Vector2(BitConverter.Int32BitsToSingle(u), BitConverter.Int32BitsToSingle(v));

        public UV(float u, float v)
        {
            this.u = BitConverter.SingleToInt32Bits(u);
            this.v = BitConverter.SingleToInt32Bits(v);
        }

        public UV(int payload)
        {
            this.u = 0x7f800aaa;
            this.v = payload;
        }
    }

    /// <summary>
    /// Stores, for each textured side, one plane mapping per face instead of per-vertex UVs. The
    /// plane through the last vertex gives the dominant axis coordinate (z for rnorm 0-7, x for
    /// 8-15, else y) from the other two. vectic and vectic2 are the 3D steps per unit of those two,
    /// and vectic3 is the point where both are 0. The matrix maps these into the first three UV
    /// slots, later vertices get payloads 1, 2, and so on, and Q is set for UseTexcoordQ.
    /// </summary>
    public void Th_AddTextureCoord(Matrix4x4? front_uvq, Matrix4x4? back_uvq)
    {
        bool has_front_texture = (af.hsmat1_flags & HSMaterial.EFlags.HasTexture) != 0;
        bool has_back_texture = (af.hsmat2_flags & HSMaterial.EFlags.HasTexture) != 0;
        if (!has_front_texture && !has_back_texture)
            return;

        // The pair stores the sides swapped, so the caller's front matrix belongs to the stored
        // back side.
        if (af.reversed)
            (front_uvq, back_uvq) = (back_uvq, front_uvq);
        // Vertices added since Th_StartAddFace, so vertices must be added before texture
        // coordinates.
        int nv = af.adder.GetBaseVertex() - af.base_vertex;
        if (nv < 3)
        {
            Debug.LogWarning("Th_AddTextureCoord: face with less than 3 vertices");
            return;         //do nothing if there are less than three vertices
        }
        var last = af.adder.LastAddedVertexPos;
        var face_normal_possibly_negative = af.face_normal_possibly_negative;
        Vector3 vectic, vectic2, vectic3;
        //
        uint rnorm = af.rnorm;
        if (rnorm < 8)
        {
            // For example, normal (0, 0, 1) and last vertex (2, 3, 5) give vectic (1, 0, 0),
            // vectic2 (0, 1, 0) and vectic3 (0, 0, 5), which is the plane z = 5.
            float nn31 = -face_normal_possibly_negative.x / face_normal_possibly_negative.z;
            float nn32 = -face_normal_possibly_negative.y / face_normal_possibly_negative.z;
            float nn33 = last.z - nn31 * last.x - nn32 * last.y;
            vectic = new Vector3(1, 0, nn31);
            vectic2 = new Vector3(0, 1, nn32);
            vectic3 = new Vector3(0, 0, nn33);
        }
        else if (rnorm < 16)
        {
            float nn31 = -face_normal_possibly_negative.y / face_normal_possibly_negative.x;
            float nn32 = -face_normal_possibly_negative.z / face_normal_possibly_negative.x;
            float nn33 = last.x - nn31 * last.y - nn32 * last.z;
            vectic = new Vector3(nn31, 1, 0);
            vectic2 = new Vector3(nn32, 0, 1);
            vectic3 = new Vector3(nn33, 0, 0);
        }
        else
        {
            float nn31 = -face_normal_possibly_negative.x / face_normal_possibly_negative.y;
            float nn32 = -face_normal_possibly_negative.z / face_normal_possibly_negative.y;
            float nn33 = last.y - nn31 * last.x - nn32 * last.z;
            vectic = new Vector3(1, nn31, 0);
            vectic2 = new Vector3(0, nn32, 1);
            vectic3 = new Vector3(0, nn33, 0);
        }

        void front()
        {
            var matrix = front_uvq ?? rnorm_default_uvq_matrices[rnorm];
            var t2 = matrix.MultiplyVector(vectic);
            var t3 = matrix.MultiplyVector(vectic2);
            var t1 = matrix.MultiplyPoint3x4(vectic3);

            int baseid = af.base_vertex;
            af.adder.SetFrontUV(baseid, new UV(t2.x, t2.y));
            af.adder.SetFrontUV(baseid + 1, new UV(t3.x, t3.y));
            af.adder.SetFrontUV(baseid + 2, new UV(t1.x, t1.y));
            for (int ctd2c = 3; ctd2c < nv; ctd2c++)
                af.adder.SetFrontUV(baseid + ctd2c, new UV(ctd2c - 2));
            if ((af.hsmat1_flags & HSMaterial.EFlags.UseTexcoordQ) != 0)
            {
                af.adder.SetFrontQ(baseid, t2.z);
                af.adder.SetFrontQ(baseid + 1, t3.z);
                af.adder.SetFrontQ(baseid + 2, t1.z);
            }
        }
        void back()
        {
            var matrix = back_uvq ?? rnorm_default_uvq_matrices[rnorm];
            var t2 = matrix.MultiplyVector(vectic);
            var t3 = matrix.MultiplyVector(vectic2);
            var t1 = matrix.MultiplyPoint3x4(vectic3);

            int base_ = af.base_vertex;
            af.adder.SetBackUV(base_, new UV(t2.x, t2.y));
            af.adder.SetBackUV(base_ + 1, new UV(t3.x, t3.y));
            af.adder.SetBackUV(base_ + 2, new UV(t1.x, t1.y));
            for (int ctd2c = 3; ctd2c < nv; ctd2c++)
                af.adder.SetBackUV(base_ + ctd2c, new UV(ctd2c - 2));
            if ((af.hsmat2_flags & HSMaterial.EFlags.UseTexcoordQ) != 0)
            {
                af.adder.SetBackQ(base_, t2.z);
                af.adder.SetBackQ(base_ + 1, t3.z);
                af.adder.SetBackQ(base_ + 2, t1.z);
            }
        }
        if (has_front_texture) front();
        if (has_back_texture) back();
    }

    /// <summary>
    /// Registers the face from its first triangle index. id1 comes from the adder, and id2 is the
    /// MeshInfo index that Th_Remove, Th_HideTemporarily and Th_SetAnimation use.
    /// </summary>
    public void Th_FaceComplete(out int face_id1, out ushort face_id2)
    {
        face_id1 = af.adder.AddFace(af.base_triangles);
        face_id2 = af.face_id2;
    }

    public void Th_SetAnimation(int face_or_edge_id1, ushort face_or_edge_id2, byte animation_number)
    {
        th_bigmeshes[face_or_edge_id2].adder.SetAnimation(face_or_edge_id1, animation_number);
    }

    /// <summary>
    /// Stores the first three rows of the matrix (the fourth is not kept) at rows 3n..3n+2 of
    /// small_shared_stuff; animation 2, for example, uses rows 6-8. The upload waits until after
    /// the next geometry flush and happens once, however many matrices changed.
    /// </summary>
    public void SetAnimationMatrix(byte animation_number, Matrix4x4 transform_matrix)
    {
        Debug.Assert(animation_number >= ANIMATION_MIN);
        Debug.Assert(animation_number <= ANIMATION_MAX);
        int i = animation_number * 3;
        small_shared_stuff[i + 0] = transform_matrix.GetRow(0);
        small_shared_stuff[i + 1] = transform_matrix.GetRow(1);
        small_shared_stuff[i + 2] = transform_matrix.GetRow(2);
        //
        if (!_setanimationmatrix_pending)
        {
            actionAfterFirstPreCull += _SetAnimationMatrix_Flush;
            _setanimationmatrix_pending = true;
        }
    }

    private static void _SetAnimationMatrix_Flush(HugeSketch hs)
    {
        hs.actionAfterFirstPreCull -= _SetAnimationMatrix_Flush;
        hs._setanimationmatrix_pending = false;
        hs.gb_small_shared_stuff.SetData(hs.small_shared_stuff);
    }

    /// <summary>
    /// edge_mat_index picks edge mesh 0 or 1 and doubles as id2, since those meshes are
    /// th_bigmeshes[0] and [1].
    /// </summary>
    public void Th_AddEdge(Vector3 v1, Vector3 v2, int edge_mat_index, out int edge_id1, out ushort edge_id2)
    {
        var adder = edge_adders[edge_mat_index];

        edge_id1 = adder.AddEdge(v1, v2);
        edge_id2 = (ushort)edge_mat_index;
    }

    public void Th_Remove(int face_or_edge_id1, ushort face_or_edge_id2)
    {
        th_bigmeshes[face_or_edge_id2].adder.Remove(face_or_edge_id1);
    }

    public void Th_HideTemporarily(int face_or_edge_id1, ushort face_or_edge_id2)
    {
        th_bigmeshes[face_or_edge_id2].adder.HideTemporarily(face_or_edge_id1);
    }

    public void Th_FlushAfterHide()
    {
        Th_FlushAfterAnimate();
    }

    /// <summary>
    /// Lets every adder finish its batch with Done, then schedules the main-thread flush.
    /// </summary>
    public void Th_FlushAfterAnimate()
    {
        foreach (var meshinfo in th_bigmeshes)
            meshinfo.adder.Done();
        Flush();
    }

    public void UnhideAll()
    {
        foreach (var meshinfo in th_bigmeshes)
            meshinfo.adder.UnhideAll();
        Th_FlushAfterAnimate();
    }

    /// <summary>
    /// Ends a build session. It forgets the current face's adder, flushes, and has the face adders
    /// prepare collider data when colliders are enabled.
    /// </summary>
    public void Th_Flush()
    {
        af.adder = null;
        Th_FlushAfterAnimate();
        Th_RebuildColliders();
    }

    /// <summary>
    /// Called back by face adders. The 12th call since the last main-thread flush sets the counter
    /// to -1, so later calls do nothing until MainThreadFlushGeometry resets it. That call flushes
    /// unless some face adder still counts removed faces.
    /// </summary>
    private void Th_TriggerFacesAdded()
    {
        int counter = intermediate_auto_flush;
        if (counter < 0)
            return;
        counter += 1;
        if (counter < 12)
        {
            intermediate_auto_flush = counter;
        }
        else
        {
            intermediate_auto_flush = -1;
            foreach (var meshinfo in face_adders)
                if (meshinfo != null && meshinfo.RemovedFacesCount > 0)
                    return;
            Th_FlushAfterAnimate();
        }
    }

    /// <summary>
    /// Union of the bounds of the non-empty main-thread meshes in local space; returns false when
    /// no mesh has geometry.
    /// </summary>
    public bool TryGetLocalBounds(out Bounds bounds)
    {
        var bbbuilder = new BVH.BBoxBuilder();
        foreach (var meshinfo in m_bigmeshes)
            if (meshinfo.nonempty)
                bbbuilder.Add(meshinfo.bounds);
        bounds = (Bounds)bbbuilder.GetBBox();
        return !bbbuilder.IsEmpty;
    }

    public bool WaitingToFlush => must_flush;

    /// <summary>
    /// must_flush is set under the lock before pending_updates is raised. The main thread clears
    /// pending_updates before locking, so it sees must_flush once it holds the lock.
    /// </summary>
    private void Flush()
    {
        lock (updates_lock)
        {
            must_flush = true;
        }
        pending_updates = true;
    }

    /** For replace_material(), or after explicit Unhide().  Mostly just triggers a
     *  not-too-early regeneration of the shadow command buffer.
     */
    public void MaterialsHaveBeenUpdated()
    {
        lock (updates_lock)
        {
            must_refresh_all_materials = true;
        }
        pending_updates = true;
    }

    private void Th_RebuildColliders()
    {
        if (generate_mesh_colliders)
            foreach (var adder in face_adders)
                adder?.PrepareMeshColliderData();
    }

    /// <summary>
    /// Coroutine that applies prepared collider data, waiting two frames before each round. A
    /// modified mesh costs an extra frame and another round, and so does a mesh asking to try
    /// again. It ends after a round with neither. The finally block clears updating_mesh_colliders
    /// so the next flush can start it again.
    /// </summary>
    private IEnumerator _UpdateMeshCollidersData()
    {
        try
        {
            while (true)
            {
                yield return null;
                yield return null;
                bool must_retry = false;
                for (int i = 0; i < m_bigmeshes.Length; i++)
                {
                    var bm = m_bigmeshes[i];
                    if (bm.adder is AddRemoveFaces adder)
                    {
                        switch (adder.ApplyMeshColliderData(meshCollidersPrefab, transform))
                        {
                            case AddRemoveFaces.EApplyResult.EModified:
                                yield return null;
                                must_retry = true;
                                break;
                            case AddRemoveFaces.EApplyResult.EMustTryAgain:
                                must_retry = true;
                                break;
                        }
                    }
                }
                if (!must_retry)
                    break;
            }
        }
        finally
        {
            updating_mesh_colliders = false;
        }
    }

    /// <summary>
    /// Writes all face geometry: three ints (a fixed tag, the vector count and the index count),
    /// then each vector as three floats, then the indices.
    /// </summary>
    public void _Debug_Dump(string out_filename)
    {
        var vectors = new List<Vector3>();
        var indices = new List<int>();
        foreach (var meshinfo in m_bigmeshes)
            if (meshinfo.adder is AddRemoveFaces adder)
                adder._Debug_Dump(vectors, indices);

        using (var f = File.Open(out_filename, FileMode.Create))
        {
            _dumpf(f, new List<int>
            {
                0x3842372A,
                vectors.Count, indices.Count
            });
            _dumpv(f, vectors);
            _dumpf(f, indices);
        }
    }

    /// <summary>
    /// The BinaryWriter wraps the caller's stream and is not disposed, so the stream stays open for
    /// the next section.
    /// </summary>
    internal static void _dumpf(System.IO.FileStream f, List<int> a)
    {
        var bw = new System.IO.BinaryWriter(f);
        for (int i = 0; i < a.Count; i++)
            bw.Write(a[i]);
    }

    internal static void _dumpv(System.IO.FileStream f, List<Vector3> a)
    {
        var bw = new System.IO.BinaryWriter(f);
        for (int i = 0; i < a.Count; i++)
        {
            var v = a[i];
            bw.Write(v.x); bw.Write(v.y); bw.Write(v.z);
        }
    }

    /// <summary>
    /// Gathers minimal geometry for the listed ids into cleared lists, then pads any list left
    /// empty: one zero vector, one all-zero triangle, or two zero stem entries.
    /// </summary>
    public void Th_ExtractMeshMinimal(IEnumerable<(int, ushort)> geom_ids,
        List<Vector3> out_vectors, List<int> out_triangles, List<int> out_stems)
    {
        out_vectors.Clear();
        out_triangles.Clear();
        out_stems.Clear();
        foreach (var (face_or_edge_id1, face_or_edge_id2) in geom_ids)
        {
            th_bigmeshes[face_or_edge_id2].adder.ExtractMeshMinimal(
                    face_or_edge_id1, out_vectors, out_triangles, out_stems);
        }
        if (out_vectors.Count == 0) { out_vectors.Add(Vector3.zero); }
        if (out_triangles.Count == 0) { out_triangles.Add(0); out_triangles.Add(0); out_triangles.Add(0); }
        if (out_stems.Count == 0) { out_stems.Add(0); out_stems.Add(0); }
    }

    /// <summary>
    /// Set in Start from whether meshCollidersPrefab is assigned.
    /// </summary>
    private bool generate_mesh_colliders;

    private Material shadow_depth_rendering_material;

    private LightDirectionRecomputer ldr;
    /// <summary>
    /// Set after a geometry flush or a low-quality light change, and consumed at the next
    /// command-buffer recording.
    /// </summary>
    private bool update_light_direction = false;

    /// <summary>
    /// Prevents a second collider coroutine from starting while one is running.
    /// </summary>
    private bool updating_mesh_colliders = false;
}

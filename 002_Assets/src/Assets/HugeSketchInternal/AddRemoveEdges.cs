/*
 * Keeps a growing set of 3D line segments in fixed-size pages of packed arrays, hands out stable
 * integer ids for them, and turns changes into deferred mesh and compute-buffer updates. Callers
 * add, remove, hide, unhide and animate edges by id, and each call marks the touched page dirty.
 * Done then builds one queued action, which MainThreadFlush later runs against a Mesh and optional
 * ComputeBuffersUVQ, with both locking the same queue. Removal moves the last stored edge into the
 * gap, so storage stays dense and the line count is just the number of stored edges.
 * LightDirectionRecomputer separately runs one compute shader kernel over the vertices counted in
 * ComputeBuffersUVQ, batching dispatches and reading results back.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;

#nullable enable

namespace HugeSketchInternal {

public class AddRemoveEdges : IAdder {

    /// <summary>
    /// One stored segment whose two endpoints are uploaded as two consecutive position vertices, so
    /// each slot gives one line.
    /// </summary>
    public struct Edge {
        public Vector3 v1;
        public Vector3 v2;
    }

    /// <summary>
    /// Pages hold 1 &lt;&lt; 13 = 8192 edges, and a full index splits as page = index &gt;&gt; 13,
    /// slot = index &amp; 8191, e.g. 8200 is page 1, slot 8.
    /// </summary>
    const int PAGE_SHIFT = 13;
    const int PAGE_SIZE = 1 << PAGE_SHIFT;
    const int PAGE_MASK = PAGE_SIZE - 1;
    List<EdgePage> edge_pages;
    EdgePage last_page;
    int used_in_last_page;
    List<int> pages_to_invalidate;
    /// <summary>
    /// Indexed by edge id, a slot holds the edge's full index while stored, EDGE_REMOVED while
    /// hidden, or the next free id while free; slot 0 is reserved, so valid ids start at 1.
    /// </summary>
    List<int> edges_by_id;
    /// <summary>
    /// Head of the chain of freed ids threaded through edges_by_id, where any value &lt;= 0 means
    /// empty; removing 5 then 3 gives head 3, edges_by_id[3] = 5, edges_by_id[5] = -1, so AddEdge
    /// reuses 3, then 5, then appends.
    /// </summary>
    int edges_free_list;
    /// <summary>
    /// int.MinValue, which no full index (never negative) or free-list link (at least -1) can
    /// equal.
    /// </summary>
    const int EDGE_REMOVED = -1 << 31;
    /// <summary>
    /// Filled by Done and drained by MainThreadFlush, each time under a lock on this list.
    /// </summary>
    readonly List<MainThreadFlusher> pending_actions = new List<MainThreadFlusher>();
    /// <summary>
    /// Edge capacity of the mesh buffers; -1 until the first Done, so the first Done always
    /// resizes.
    /// </summary>
    int mesh_edges_total = -1;
    /// <summary>
    /// Edges taken out of storage by HideTemporarily, kept with their data for UnhideAll; the same
    /// id can appear more than once.
    /// </summary>
    List<(int, Edge)> hidden_edges = new List<(int, Edge)>();
    /// <summary>
    /// Hidden ids that Remove freed while hidden, which UnhideAll must skip.
    /// </summary>
    HashSet<int> removed_hidden_edges = new HashSet<int>();

    class EdgePage {
        /// <summary>
        /// Set by Invalidate and cleared when Done processes the page, so a page is listed at most
        /// once in pages_to_invalidate between those points.
        /// </summary>
        public bool must_send_to_gpu;
        public readonly int page_base_index;
        /// <summary>
        /// Bounds of the page's edges as of its last processing in Done; Done merges every page's
        /// cached value.
        /// </summary>
        public BVH.BBoxBuilder bbox_builder;
        public Edge[] data = new Edge[PAGE_SIZE];
        public int[] ids = new int[PAGE_SIZE];
        public byte[] manims = new byte[PAGE_SIZE];
        public EdgePage(int page_base_index) {
            this.page_base_index = page_base_index;
        }
    }

    public AddRemoveEdges() {
        // Reserves id 0 and sets up page 0 marked dirty, so the first Done sizes the mesh even
        // with no edges.
        edges_by_id = new List<int> { -1 };
        edges_free_list = -1;
        edge_pages = new List<EdgePage>();
        pages_to_invalidate = new List<int>();
        MakeNewPage();
        Invalidate(last_page);
    }

    public int AddEdge(Vector3 v1, Vector3 v2) {
        // Reuses the free-list head if there is one, else takes the next new id at the end of
        // edges_by_id.
        int edge_id = edges_free_list;
        if (edge_id <= 0)
            edge_id = edges_by_id.Count;
        else
            edges_free_list = edges_by_id[edge_id];

        int res_index = AddEdgeWithId(edge_id, new Edge { v1 = v1, v2 = v2 });
        // A new id is only appended after storing, since AddEdgeWithId does not touch edges_by_id.
        if (edge_id == edges_by_id.Count)
            edges_by_id.Add(res_index);
        else
            edges_by_id[edge_id] = res_index;

        return edge_id;
    }

    /// <summary>
    /// Appends at the end of the last page, opening a new page when it is full; the animation byte
    /// starts at 0.
    /// </summary>
    int AddEdgeWithId(int edge_id, Edge edge) {
        if (used_in_last_page == PAGE_SIZE)
            MakeNewPage();
        var internal_page_index = used_in_last_page;
        ++used_in_last_page;

        var full_index = last_page.page_base_index + internal_page_index;
        last_page.data[internal_page_index] = edge;
        last_page.ids[internal_page_index] = edge_id;
        last_page.manims[internal_page_index] = 0;
        Invalidate(last_page);
        return full_index;
    }

    /// <summary>
    /// Overwrites a stored slot in place and resets its animation; UnhideAll uses it when the id is
    /// already stored again.
    /// </summary>
    void ChangeEdgeWithId(int full_index, Edge edge) {
        var page_num = full_index >> PAGE_SHIFT;
        var internal_page_index = full_index & PAGE_MASK;
        var page = edge_pages[page_num];
        page.data[internal_page_index] = edge;
        page.manims[internal_page_index] = 0;
        Invalidate(page);
    }

    void MakeNewPage() {
        // Page k gets base index k << 13, so it covers full indices k*8192 to k*8192+8191.
        last_page = new EdgePage(edge_pages.Count << PAGE_SHIFT);
        edge_pages.Add(last_page);
        used_in_last_page = 0;
    }

    void Invalidate(EdgePage page) {
        if (!page.must_send_to_gpu) {
            page.must_send_to_gpu = true;
            pages_to_invalidate.Add(page.page_base_index >> PAGE_SHIFT);
        }
    }

    public void Remove(int edge_id) {
        // A hidden edge is no longer stored, so its id is recorded to stop UnhideAll from
        // restoring it; either way the id then goes on the free list.
        if (RemoveEdgeWithoutAddingToFreeList(edge_id) == null)
            removed_hidden_edges.Add(edge_id);

        edges_by_id[edge_id] = edges_free_list;
        edges_free_list = edge_id;
    }

    /// <summary>
    /// Swap-remove: the last stored edge moves into the removed slot and its id is repointed.
    /// Returns the removed edge, or null if the id is hidden. The caller must then overwrite
    /// edges_by_id[edge_id], which may still hold the old index.
    /// </summary>
    Edge? RemoveEdgeWithoutAddingToFreeList(int edge_id) {
        Debug.Assert(edge_id > 0);
        int full_index = edges_by_id[edge_id];
        if (full_index == EDGE_REMOVED)
            return null;

        int page_num = full_index >> PAGE_SHIFT;
        // Same as & PAGE_MASK, since subtraction binds tighter than &.
        int internal_page_index = full_index & PAGE_SIZE - 1;
        // An empty last page is dropped first, so the edge to move comes from the now-last full
        // page; the removed edge cannot be in the empty page.
        if (used_in_last_page == 0) {
            Debug.Assert(edge_pages.Count >= 2);
            edge_pages.RemoveAt(edge_pages.Count - 1);
            last_page = edge_pages[edge_pages.Count - 1];
            used_in_last_page = PAGE_SIZE;
        }

        var current_page = edge_pages[page_num];
        var removed_edge = current_page.data[internal_page_index];

        // If the removed edge is itself the last one, it is copied onto itself and its id keeps
        // that index until the caller resets it.
        used_in_last_page--;
        current_page.data[internal_page_index] = last_page.data[used_in_last_page];
        current_page.manims[internal_page_index] = last_page.manims[used_in_last_page];
        var back_edge_id = current_page.ids[internal_page_index] = last_page.ids[used_in_last_page];
        edges_by_id[back_edge_id] = full_index;

        // Only the receiving page is flagged; the slot freed at the end lies past the edge count
        // that Done uses for the submesh.
        Invalidate(current_page);
        return removed_edge;
    }

    public IEnumerable<(int, Edge, byte)> _AllVisibleEdges() {
        for (int page_num = 0; page_num < edge_pages.Count; ++page_num) {
            var page = edge_pages[page_num];
            // Only the last page is partly filled; every earlier page is full.
            int count = (page_num == edge_pages.Count - 1) ? used_in_last_page : PAGE_SIZE;
            for (int i = 0; i < count; ++i)
                yield return (page.ids[i], page.data[i], page.manims[i]);
        }
    }

    public IEnumerable<int> _AllHiddenEdges() {
        for (int edge_id = 0; edge_id < edges_by_id.Count; ++edge_id)
            if (edges_by_id[edge_id] == EDGE_REMOVED)
                yield return edge_id;
    }

    // IAdder

    public void Done() {
        // Nothing is queued if no page changed since the last Done.
        if (pages_to_invalidate.Count == 0)
            return;

        // Pages before the last are full, e.g. 3 pages with 100 edges in the last give 2*8192+100
        // = 16484.
        int edges_count = (edge_pages.Count - 1) * PAGE_SIZE + used_in_last_page;

        Action<Mesh, ComputeBuffersUVQ>? actions = null;

        if (edges_count > mesh_edges_total) {
            // we need to reindex
            mesh_edges_total = Mathf.Max(mesh_edges_total + mesh_edges_total / 8 + 32, edges_count + edges_count / 16);
            // Copied to a local so the queued lambda keeps this size even if a later Done changes
            // the field first.
            var total = mesh_edges_total;
            actions += (mesh, cbs) => {
                mesh.SetVertexBufferParams(total * 2, new VertexAttributeDescriptor(VertexAttribute.Position));
                mesh.SetIndexBufferParams(total * 2, IndexFormat.UInt32);
                const int chunk_size = 65536;
                int[] inds = new int[chunk_size];
                int indices_left = total * 2;
                // The index buffer is the identity 0..2*total-1, written 65536 at a time, so
                // vertices 2k and 2k+1 form line k and later updates only write vertices.
                for (int start = 0; start < indices_left; start += chunk_size) {
                    int chunk_count = indices_left - start;
                    if (chunk_count > chunk_size)
                        chunk_count = chunk_size;
                    for (int shift = 0; shift < chunk_count; ++shift)
                        inds[shift] = start + shift;
                    mesh.SetIndexBufferData(inds, 0, start, chunk_count);
                }
                if (cbs != null) {
                    cbs.Release();
                    // One 4-byte element per four edges holds their one-byte animation values,
                    // e.g. 31 edges give (31+3)/4 = 8 elements.
                    cbs.Qs = new ComputeBuffer((total + 3) / 4, 4);
                }
            };
            // Resized buffers are rebuilt, so every page is uploaded again; these uploads run
            // after the resize because multicast delegates run in the order added.
            int pages_count = edge_pages.Count;
            for (int page_num = 0; page_num < pages_count; ++page_num)
                ProcessPage(page_num);
        } else {
            // we can just update pages that have changed
            foreach (int page_num in pages_to_invalidate)
                if (page_num < edge_pages.Count)
                    ProcessPage(page_num);
        }

        pages_to_invalidate.Clear();

        actions += (mesh, cbs) => {
            // Draws edges_count lines, but at least one so the range is never empty; bounds come
            // from the returned BVH box instead of being recomputed.
            mesh.SetSubMesh(0, new SubMeshDescriptor {
                topology = MeshTopology.Lines,
                indexStart = 0,
                indexCount = Mathf.Max(edges_count, 1) * 2,
                firstVertex = 0,
                vertexCount = Mathf.Max(edges_count, 1) * 2,
            }, MeshUpdateFlags.DontRecalculateBounds);
        };

        // Merges cached per-page boxes, including pages not reprocessed in this call.
        BVH.BBoxBuilder resulting_bounding_box = new BVH.BBoxBuilder();
        foreach (var page in edge_pages)
            resulting_bounding_box.Add(page.bbox_builder);
        var resulting_bb = resulting_bounding_box.GetBBox();

        lock (pending_actions) {
            pending_actions.Add((Mesh mesh, ComputeBuffersUVQ? cbs, out BVH.BBox bounding_box) => {
                actions(mesh, cbs);
                bounding_box = resulting_bb;
                return edges_count > 0;
            });
        }

        void ProcessPage(int page_num) {
            var page = edge_pages[page_num];
            int count = (page_num == edge_pages.Count - 1) ? used_in_last_page : PAGE_SIZE;
            // The arrays are captured by reference, so the upload reads their contents at flush
            // time.
            var edges = page.data;
            var manims = page.manims;
            actions += (mesh, cbs) => {
                // Page k's edges go to the mesh at offset k << 13, matching their full indices.
                mesh.SetVertexBufferData(edges, 0, page_num << PAGE_SHIFT, count);
                if (cbs != null) {
                    // Bytes are written into 4-byte elements, so byte order decides which byte of
                    // an element each edge lands in.
                    Debug.Assert(BitConverter.IsLittleEndian);
                    // Count is rounded up to a multiple of four, e.g. 5 becomes 8, so only whole
                    // elements are written.
                    cbs.Qs.SetData(manims, 0, page_num << PAGE_SHIFT, (count + 3) & ~3);
                }
            };

            var page_bbox_builder = new BVH.BBoxBuilder();
            if (count == 0) {
                // upload a single default vertex so that the buffer update is never empty
                page.data[0] = default;
                page.manims[0] = default;
                // The lambda captured the variable count, not its value, so this change makes it
                // upload the one default slot.
                count = 1;
            } else {
                // Covers both endpoints of each stored edge; an empty page keeps an empty builder.
                for (int i = 0; i < count; ++i) {
                    var e = page.data[i];
                    page_bbox_builder.Add(e.v1);
                    page_bbox_builder.Add(e.v2);
                }
            }
            page.bbox_builder = page_bbox_builder;

            // Lets the next Invalidate list this page again.
            page.must_send_to_gpu = false;
        }
    }

    delegate bool MainThreadFlusher(Mesh mesh, ComputeBuffersUVQ? cbs, out BVH.BBox bounding_box);

    public void MainThreadFlush(Mesh mesh, ComputeBuffersUVQ? cbs = null) {
        bool _1 = false;
        BVH.BBox _2 = default;
        MainThreadFlush(mesh, cbs, ref _1, ref _2);
    }

    /// <summary>
    /// Runs queued actions in order and empties the queue; nonempty and bounding_box end up with
    /// the last action's results and stay unchanged when nothing is queued.
    /// </summary>
    public void MainThreadFlush(Mesh mesh, ComputeBuffersUVQ? cbs, ref bool nonempty, ref BVH.BBox bounding_box) {
        lock (pending_actions) {
            foreach (var action in pending_actions)
                nonempty = action(mesh, cbs, out bounding_box);
            pending_actions.Clear();
        }
    }

    /// <summary>
    /// Takes the edge out of storage but keeps its id reserved with EDGE_REMOVED, so AddEdge cannot
    /// reuse it. Dropping the id from removed_hidden_edges covers an id removed while hidden,
    /// reused by AddEdge, then hidden again.
    /// </summary>
    public void HideTemporarily(int edge_id) {
        var edge = RemoveEdgeWithoutAddingToFreeList(edge_id);
        if (edge != null) {
            edges_by_id[edge_id] = EDGE_REMOVED;
            hidden_edges.Add((edge_id, edge.GetValueOrDefault()));
        }
        removed_hidden_edges.Remove(edge_id);
    }

    /// <summary>
    /// Re-adds hidden edges in hide order. If an id was hidden, removed, reused and hidden again,
    /// its first entry re-adds the old data and the second overwrites it through ChangeEdgeWithId,
    /// leaving the newest data. Restored edges get animation 0.
    /// </summary>
    public void UnhideAll() {
        bool removed_hidden_empty = removed_hidden_edges.Count == 0;
        foreach (var (edge_id, edge) in hidden_edges) {
            if (!removed_hidden_empty && removed_hidden_edges.Contains(edge_id))
                continue;

            var full_index = edges_by_id[edge_id];
            if (full_index == EDGE_REMOVED) {
                full_index = AddEdgeWithId(edge_id, edge);
                edges_by_id[edge_id] = full_index;
            } else {
                ChangeEdgeWithId(full_index, edge);
            }
        }
        removed_hidden_edges.Clear();
        hidden_edges.Clear();
    }

    public void SetAnimation(int edge_id, byte anim) {
        Debug.Assert(edge_id > 0);
        int full_index = edges_by_id[edge_id];
        // Hidden edges keep no animation value.
        if (full_index == EDGE_REMOVED)
            return;
        int page_num = full_index >> PAGE_SHIFT;
        int internal_page_index = full_index & PAGE_SIZE - 1;
        var current_page = edge_pages[page_num];
        current_page.manims[internal_page_index] = anim;
        Invalidate(current_page);
    }

    public string _Debug_AdderInfo() {
        int edges_count = (edge_pages.Count - 1) * PAGE_SIZE + used_in_last_page;
        return $"{edges_count} edges";
    }

    /// <summary>
    /// Appends the edge's two endpoints and their new vertex indices as stems; out_triangles is not
    /// touched and a hidden edge adds nothing.
    /// </summary>
    public void ExtractMeshMinimal(int edge_id, List<Vector3> out_vectors, List<int> out_triangles,
                                   List<int> out_stems) {
        Debug.Assert(edge_id > 0);
        int full_index = edges_by_id[edge_id];
        if (full_index == EDGE_REMOVED)
            return;
        int page_num = full_index >> PAGE_SHIFT;
        int internal_page_index = full_index & PAGE_SIZE - 1;
        var current_page = edge_pages[page_num];
        var edge = current_page.data[internal_page_index];
        var v_index = out_vectors.Count;
        out_vectors.Add(edge.v1);
        out_vectors.Add(edge.v2);
        out_stems.Add(v_index);
        out_stems.Add(v_index + 1);
    }
}

public class LightDirectionRecomputer {

    private readonly ComputeShader hsComputeShader;
    private readonly int kernel_index;
    private readonly int group_size_x;

    public LightDirectionRecomputer(ComputeShader cs, string kernel_name) {
        hsComputeShader = cs;
        kernel_index = cs.FindKernel(kernel_name);
        // Only the x group size is kept, as dispatches are one-dimensional.
        cs.GetKernelThreadGroupSizes(kernel_index, out var x, out _, out _);
        group_size_x = (int)x;
    }

    /// <summary>
    /// Splits the work into dispatches of at most 65280 groups, setting MBase to the threads
    /// covered so far; with groups of 64 and 10,000,000 vertices that is 65280, 65280 and 25690
    /// groups with MBase 0, 4177920 and 8355840.
    /// </summary>
    void Dispatch(int num_vertices) {
        if (num_vertices == 0)
            return;
        int num_of_groups = (num_vertices + group_size_x - 1) / group_size_x;
        int done_of_groups = 0;
        while (num_of_groups > 0) {
            int this_num_of_groups = Mathf.Min(num_of_groups, (1 << 16) - 256);
            hsComputeShader.SetInt(prop_MBase, done_of_groups);
            hsComputeShader.Dispatch(kernel_index, this_num_of_groups, 1, 1);
            done_of_groups += this_num_of_groups * group_size_x;
            num_of_groups -= this_num_of_groups;
        }
    }

    private static readonly int prop_MNormals = Shader.PropertyToID("MNormals");
    private static readonly int prop_MRWCompactVertices = Shader.PropertyToID("MRWCompactVertices");
    private static readonly int prop_MBase = Shader.PropertyToID("MBase");
    private static readonly int prop_MRevLightDirection = Shader.PropertyToID("MRevLightDirection");

    /// <summary>
    /// Reverses the direction and scales it by 127.95.
    /// </summary>
    public static Vector3 ComputeMRevLightDirection(Vector3 light_direction) => light_direction * (-128f + 0.05f);

    public void ClearAnimFlagsBuffer(int size) {
    }

    /// <summary>
    /// Binds the direction, vertex and normal buffers, then runs the kernel once per vertex below
    /// back_offset.
    /// </summary>
    public void Recompute(ComputeBuffersUVQ cbs, Vector3 light_direction, int anim_flags_index) {
        hsComputeShader.SetVector(prop_MRevLightDirection, ComputeMRevLightDirection(light_direction));
        hsComputeShader.SetBuffer(kernel_index, prop_MRWCompactVertices, cbs.MCompactVertices);
        hsComputeShader.SetBuffer(kernel_index, prop_MNormals, cbs.MNormals);
        Dispatch(cbs.back_offset);
    }

    public struct ReextractedVertex {
        public uint initial_vertex_id;
        public Vector3 front_uvq;
        public Vector3 back_uvq;
    }

    /// <summary>
    /// Gives each vertex the index of the nearest vertex at or before it that is some triangle's
    /// lowest index. With triangles (0,1,2) and (3,4,5) over six vertices, 0 and 3 are marked and
    /// the ids become 0,0,0,3,3,3; vertices before the first mark get 0.
    /// </summary>
    private void FillIBuf(ReextractedVertex[] data, int[] triangles) {
        int count = triangles.Length / 3;
        for (int i = 0; i < count; ++i) {
            // mark the lowest vertex index of each triangle
            var id1 = triangles[i * 3];
            var id2 = triangles[i * 3 + 1];
            var id3 = triangles[i * 3 + 2];
            if (id2 < id1)
                id1 = id2;
            if (id3 < id1)
                id1 = id3;
            data[id1].initial_vertex_id = uint.MaxValue;
        }

        // compress ids
        uint last_id = 0;
        // Each uint.MaxValue mark is replaced in this pass, so no mark remains.
        for (int i = 0; i < data.Length; ++i) {
            if (data[i].initial_vertex_id == uint.MaxValue)
                last_id = (uint)i;
            data[i].initial_vertex_id = last_id;
        }
    }

    public ReextractedVertex[] ReextractMesh(Mesh mesh, ComputeBuffersUVQ cbs) {
        // The mesh triangles must only index vertices below back_offset, the length of data.
        int count = cbs.back_offset;

        var data = new ReextractedVertex[count];
        FillIBuf(data, mesh.triangles);

        // Stride is the marshalled struct size, a uint plus two Vector3s; the buffer is read back
        // whole and released before returning.
        var temp = new ComputeBuffer(count, Marshal.SizeOf<ReextractedVertex>());
        temp.SetData(data);
        hsComputeShader.SetBuffer(kernel_index, "MCompactVertices", cbs.MCompactVertices);
        hsComputeShader.SetBuffer(kernel_index, "MOutput", temp);
        hsComputeShader.SetInt("MTexCoordBackOffset", cbs.back_offset);
        hsComputeShader.SetBuffer(kernel_index, "TexCoordFrontBackUV", cbs.UVs);
        hsComputeShader.SetBuffer(kernel_index, "TexCoordFrontBackQ", cbs.Qs);
        Dispatch(count);

        temp.GetData(data);
        temp.Release();
        return data;
    }

    /// <summary>
    /// Reads back one float3 per vertex that the kernel writes into MOutput2, with MNormals bound
    /// as input.
    /// </summary>
    public Vector3[] ReextractMesh2(ComputeBuffersUVQ cbs) {
        int count = cbs.back_offset;
        var temp = new ComputeBuffer(count, 3 * sizeof(float));
        hsComputeShader.SetBuffer(kernel_index, prop_MNormals, cbs.MNormals);
        hsComputeShader.SetBuffer(kernel_index, "MOutput2", temp);
        Dispatch(count);
        var res = new Vector3[count];
        temp.GetData(res);
        temp.Release();
        return res;
    }
}

}

/*
 * Keeps a large triangle mesh in paged arrays and mirrors it into a Unity Mesh index buffer, into
 * compute buffers for vertex data, and into mesh colliders. Callers add vertices and triangles,
 * then register each contiguous run of triangles as a face with AddFace; Remove, HideTemporarily,
 * UnhideAll and SetAnimation only record changes. Done compacts out removed faces and uses
 * gpu_valid_count_t and gpu_valid_count_v to work out which pages changed since the previous
 * upload. It then queues one closure under a lock on pending_actions, which MainThreadFlush later
 * runs in order against the Mesh and ComputeBuffersUVQ. Done also marks the collider data stale;
 * PrepareMeshColliderData then rebuilds position-only pieces and ApplyMeshColliderData turns them
 * into MeshCollider objects, the two sharing mdata under its lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;

namespace HugeSketchInternal
{
    /// <summary>
    /// Face ids index face_infos; id 0 is a dummy entry added by the constructor, so real faces
    /// start at 1 and 0 can serve as a harmless placeholder id.
    /// </summary>
    public class AddRemoveFaces : IAdder
    {
        // A list of items stored on "pages" of 8192 items each.  Avoids large allocations
        // and wasting memory; note that 8192 is also the number of quads or triangles
        // in the index/vertex buffers that we feed to Unity
        public class PagedList<T>
        {
            /// <summary>
            /// Invoked once for every new page EnsurePages allocates; the constructor sets it only
            /// on face_infos, so it fires when the face table grows by 8192 entries.
            /// </summary>
            public System.Action trigger_callback;
            public int Count { get; private set; }
            List<T[]> pages = new List<T[]>();

            /// <summary>
            /// Returns a reference so callers can change an item in place. Index 10000 maps to page
            /// 1 (10000 &gt;&gt; 13) at offset 1808 (10000 &amp; 8191). There is no check against
            /// Count, so any index inside an allocated page is accepted.
            /// </summary>
            public ref T this[int index] => ref pages[index >> PAGE_SHIFT][index & PAGE_MASK];

            public void Add(T item)
            {
                // A page is allocated only when Count sits exactly on a page boundary: at Count
                // 8192, EnsurePages(2) adds the second page before item 8192 is stored at offset
                // 0.
                if ((Count & PAGE_MASK) == 0)
                    EnsurePages((Count >> PAGE_SHIFT) + 1);
                this[Count++] = item;
            }
            /// <summary>
            /// Grows the page list one zeroed array at a time until page_count pages exist; it
            /// never removes pages.
            /// </summary>
            void EnsurePages(int page_count)
            {
                while (pages.Count < page_count)
                {
                    pages.Add(new T[PAGE_SIZE]);
                    trigger_callback?.Invoke();
                }
            }

            // Move a number of consecutive items from "src" to "dst".  The items in the overlap
            // region between the "src" and "dst" range must not be read afterwards
            public int BlockMoveLeft(int src, int dst, int count)
            {
                // Each step copies the longest run that stays inside a single page on both the
                // source and destination side. For example, src 8000, dst 100, count 500 gives
                // steps of 192 (up to the end of the source page) and then 308, with src
                // continuing at 8192 and dst at 292.
                while (count > 0)
                {
                    int step = count;
                    int step0 = PAGE_SIZE - (src & PAGE_MASK);
                    if (step0 < step)
                        step = step0;
                    int step1 = PAGE_SIZE - (dst & PAGE_MASK);
                    if (step1 < step)
                        step = step1;
                    System.Array.Copy(pages[src >> PAGE_SHIFT], src & PAGE_MASK, pages[dst >> PAGE_SHIFT], dst & PAGE_MASK, step);
                    count -= step;
                    src += step;
                    dst += step;
                }
                // The returned value is the index just past the last item written, i.e. the
                // original dst plus count. DoCompactify uses it as the new vertex count.
                return dst;
            }

            public void SetCountToLowerValue(int new_count)
            {
                Count = new_count;
                // The number of pages kept is new_count rounded up to whole pages: 8193 keeps 2,
                // 8192 keeps 1, 0 keeps none. new_count must not need more pages than are
                // allocated, or RemoveRange throws.
                int last_page = (new_count + PAGE_MASK) >> PAGE_SHIFT;
                pages.RemoveRange(last_page, pages.Count - last_page);
            }

            // Enumerate the pages as arrays of items, counts pairs.  This makes it possible to write
            // faster loops in client code
            public IEnumerable<(T[] items, int start, int count)> EnumPages(int startpos = 0)
            {
                // Yields (array, global index of its first item, items in use) for each page,
                // starting at the page that contains startpos, so earlier items of that page are
                // included too. When the list is empty, it yields a one-item dummy page instead.
                // Otherwise, when startpos is at or past Count, it yields nothing.
                if (Count <= startpos)
                {
                    if (Count == 0)
                        yield return (new T[1], 0, 1);      // at least one page, so that we can look at index 0 in the result
                    yield break;
                }
                // This is the index of the last page in use; every page before it is full. With
                // Count 8192 it is 0, so the single page is yielded by the final line with count
                // 8192. With Count 8193 it is 1, and the final page yields 1 item.
                int full_pages_count = (Count - 1) >> PAGE_SHIFT;
                for (int i = startpos >> PAGE_SHIFT; i < full_pages_count; i++)
                    yield return (pages[i], i << PAGE_SHIFT, PAGE_SIZE);
                yield return (pages[full_pages_count], full_pages_count << PAGE_SHIFT, Count - (full_pages_count << PAGE_SHIFT));
            }
            public IEnumerable<(T[] items, int start, int count)> EnumPages(int startpos, System.Func<int, bool> include_extra)
            {
                // Computed before startpos is shifted, so it records whether any item lies at or
                // after the original position.
                bool anything = (startpos < Count);
                if (Count == 0)
                {
                    yield return (new T[1], 0, 1);      // at least one page, so that we can look at index 0 in the result
                    yield break;
                }
                int full_pages_count = (Count - 1) >> PAGE_SHIFT;
                startpos >>= PAGE_SHIFT;
                // Pages before the page of startpos are yielded only when include_extra accepts
                // their page number; Done uses this to resend older index pages that contain
                // hidden ranges.
                for (int i = 0; i < full_pages_count; i++)
                    if (i >= startpos || include_extra(i))
                        yield return (pages[i], i << PAGE_SHIFT, PAGE_SIZE);
                // The last page is skipped when startpos is at or past Count, unless include_extra
                // asks for it; e.g. Count 100 and startpos 100 yields page 0 only if
                // include_extra(0) is true.
                if (anything || include_extra(full_pages_count))
                    yield return (pages[full_pages_count], full_pages_count << PAGE_SHIFT, Count - (full_pages_count << PAGE_SHIFT));
            }
        }

        // Like a list of tuples of six items, but stored in pages of 8192 each
        public class PagedList6<T1, T2, T3, T4, T5, T6>
        {
            /// <summary>
            /// One page holds six parallel arrays of PAGE_SIZE entries, so the same offset in each
            /// array describes the same vertex.
            /// </summary>
            public struct Page { public T1[] items1; public T2[] items2; public T3[] items3; public T4[] items4; public T5[] items5; public T6[] items6; }
            List<Page> pages = new List<Page>();
            /// <summary>
            /// One bounding box per page, indexed by page number; the array is grown lazily by
            /// SetBBoxForPage and may be longer than the page list.
            /// </summary>
            BVH.BBox[] bboxes = new BVH.BBox[0];

            public int Count { get; private set; }

            /// <summary>
            /// Each accessor returns a reference into the matching array of the page, so the
            /// setters of the outer class write through it directly.
            /// </summary>
            public ref T1 Item1(int index) => ref pages[index >> PAGE_SHIFT].items1[index & PAGE_MASK];
            public ref T2 Item2(int index) => ref pages[index >> PAGE_SHIFT].items2[index & PAGE_MASK];
            public ref T3 Item3(int index) => ref pages[index >> PAGE_SHIFT].items3[index & PAGE_MASK];
            public ref T4 Item4(int index) => ref pages[index >> PAGE_SHIFT].items4[index & PAGE_MASK];
            public ref T5 Item5(int index) => ref pages[index >> PAGE_SHIFT].items5[index & PAGE_MASK];
            public ref T6 Item6(int index) => ref pages[index >> PAGE_SHIFT].items6[index & PAGE_MASK];

            /// <summary>Records the bounding box of a page by its page index. Must then be explicitly
            /// retrieved with GetBBox(), typically once all vertices of that page and all dependent
            /// pages have been populated</summary>
            public void SetBBoxForPage(int index, BVH.BBox bbox)
            {
                // index is an item index, not a page number: Done passes the first item index of
                // the page, and the shift turns it into the page number.
                int page_index = index >> PAGE_SHIFT;
                if (page_index >= bboxes.Length)
                    System.Array.Resize(ref bboxes, pages.Capacity);
                bboxes[page_index] = bbox;
            }

            public BVH.BBox GetTotalBBox()
            {
                BVH.BBoxBuilder builder = new BVH.BBoxBuilder();
                // Limiting the loop to pages.Count leaves out boxes of pages dropped by
                // SetCountToLowerValue that still sit in the array.
                int end_page = Mathf.Min(pages.Count, bboxes.Length);
                for (int page_index = 0; page_index < end_page; page_index++)
                    builder.Add(bboxes[page_index]);
                return builder.GetBBox();
            }

            /// <summary>
            /// Only the compact vertex (item 1) and the packed normal (item 6) are written; items 2
            /// to 5 keep whatever the slot holds until SetFrontUV, SetBackUV, SetFrontQ or SetBackQ
            /// write them.
            /// </summary>
            public void Add(T1 item1, T6 item6)
            {
                if ((Count & PAGE_MASK) == 0)
                    EnsurePages((Count >> PAGE_SHIFT) + 1);
                Item1(Count) = item1;
                Item6(Count) = item6;
                Count++;
            }
            void EnsurePages(int page_count)
            {
                // All six arrays of a page are allocated together, so every page-index lookup in
                // the Item accessors finds all six arrays present; unlike PagedList there is no
                // callback.
                while (pages.Count < page_count)
                {
                    pages.Add(new Page
                    {
                        items1 = new T1[PAGE_SIZE],
                        items2 = new T2[PAGE_SIZE],
                        items3 = new T3[PAGE_SIZE],
                        items4 = new T4[PAGE_SIZE],
                        items5 = new T5[PAGE_SIZE],
                        items6 = new T6[PAGE_SIZE],
                    });
                }
            }
            public int BlockMoveLeft(int src, int dst, int count)
            {
                while (count > 0)
                {
                    // Same step rule as PagedList.BlockMoveLeft; the one step length is applied to
                    // all six arrays so the parallel entries stay aligned.
                    int step = count;
                    int step0 = PAGE_SIZE - (src & PAGE_MASK);
                    if (step0 < step)
                        step = step0;
                    int step1 = PAGE_SIZE - (dst & PAGE_MASK);
                    if (step1 < step)
                        step = step1;
                    var page_src = pages[src >> PAGE_SHIFT];
                    var page_dst = pages[dst >> PAGE_SHIFT];
                    System.Array.Copy(page_src.items1, src & PAGE_MASK, page_dst.items1, dst & PAGE_MASK, step);
                    System.Array.Copy(page_src.items2, src & PAGE_MASK, page_dst.items2, dst & PAGE_MASK, step);
                    System.Array.Copy(page_src.items3, src & PAGE_MASK, page_dst.items3, dst & PAGE_MASK, step);
                    System.Array.Copy(page_src.items4, src & PAGE_MASK, page_dst.items4, dst & PAGE_MASK, step);
                    System.Array.Copy(page_src.items5, src & PAGE_MASK, page_dst.items5, dst & PAGE_MASK, step);
                    System.Array.Copy(page_src.items6, src & PAGE_MASK, page_dst.items6, dst & PAGE_MASK, step);
                    count -= step;
                    src += step;
                    dst += step;
                }
                return dst;
            }


            public void SetCountToLowerValue(int new_count)
            {
                Count = new_count;
                // Same rounding as in PagedList: the page count kept is new_count rounded up to
                // whole pages.
                int last_page = (new_count + PAGE_MASK) >> PAGE_SHIFT;
                pages.RemoveRange(last_page, pages.Count - last_page);
            }

            public IEnumerable<(Page page, int start, int count)> EnumPages(int startpos = 0)
            {
                // Unlike PagedList.EnumPages, an empty list yields nothing here, with no dummy
                // page.
                if (Count <= startpos)
                    yield break;
                int full_pages_count = (Count - 1) >> PAGE_SHIFT;
                for (int i = startpos >> PAGE_SHIFT; i < full_pages_count; i++)
                    yield return (pages[i], i << PAGE_SHIFT, PAGE_SIZE);
                yield return (pages[full_pages_count], full_pages_count << PAGE_SHIFT, Count - (full_pages_count << PAGE_SHIFT));
            }

            /// <summary>
            /// Pages are yielded in the order page_nums gives them; any number past the last page
            /// in use is skipped, and the last page reports only its used item count.
            /// </summary>
            public IEnumerable<(Page page, int start, int count)> EnumPages(IEnumerable<int> page_nums)
            {
                if (Count == 0)
                    yield break;        // nothing
                int full_pages_count = (Count - 1) >> PAGE_SHIFT;
                foreach (int i in page_nums)
                {
                    int count;
                    if (i < full_pages_count)
                        count = PAGE_SIZE;
                    else if (i == full_pages_count)
                        count = Count - (full_pages_count << PAGE_SHIFT);
                    else
                        continue;
                    yield return (pages[i], i << PAGE_SHIFT, count);
                }
            }
        }

        /// <summary>
        /// Collider build state shared between PrepareMeshColliderData and ApplyMeshColliderData;
        /// both lock on this object.
        /// </summary>
        class MeshColliderData
        {
            public List<MeshColliderData.Piece> pieces = new List<Piece>();
            public EState state;
            /// <summary>
            /// Number of leading triangles for which the prepared pieces still match the triangle
            /// list; Done lowers it when compaction rewrites triangles.
            /// </summary>
            public int valid_count_t;

            /// <summary>
            /// Once state is Disposed no later SetState call changes it, so a Done or Prepare after
            /// DisposeMeshColliderData does not revive the collider work.
            /// </summary>
            public void SetState(EState new_state)
            {
                lock (this)
                {
                    if (state != EState.Disposed)
                        state = new_state;
                }
            }

            public class Piece
            {
                public List<Vector3> vertices;
                public List<int> indices;
                /// <summary>
                /// Index just past the last source triangle used for this piece; every piece except
                /// possibly the last ends on a page boundary.
                /// </summary>
                public int source_triangle_end;
                /// <summary>
                /// Set when the piece is rebuilt and cleared when ApplyMeshColliderData builds a
                /// collider from it; ApplyMeshColliderData keeps colliders only for the leading run
                /// of pieces with this flag clear.
                /// </summary>
                public bool updated;
            }
            public enum EState
            {
                /// <summary>
                /// Done moves the state to MustPrepare, PrepareMeshColliderData to ReadyToApply,
                /// and ApplyMeshColliderData back to Idle.
                /// </summary>
                Idle, MustPrepare, ReadyToApply, Disposed,
            }
        }

        // Two PagedList storing the informations about each vertex and each triangle
        private readonly PagedList6<HugeSketch.CompactVertex, HugeSketch.UV, HugeSketch.UV, float, float, uint> vertices;
        /// <summary>
        /// Triangles hold absolute indices into vertices, and the triangles of each face are stored
        /// as one contiguous run starting at its base_triangles.
        /// </summary>
        private readonly PagedList<Triangle> triangles;

        // Parent face information: for each face, where its triangles start and count
        private readonly PagedList<FaceInfo> face_infos;
        /// <summary>
        /// Head of a chain of free face ids: a free entry has base_triangles -42 and stores the
        /// next free id in triangles_count; -1 means the chain is empty.
        /// </summary>
        private int face_infos_freelist = -1;


        /// <summary>
        /// DoCompactify binary-searches this list by base_triangles, so faces must be added in
        /// increasing triangle order.
        /// </summary>
        private List<int> face_ids_in_order;       // face ids in the same order they appear in "triangles"
        private List<int> removed_faces;    // the face ids removed, sorted by their base_triangles (may be empty)
        /// <summary>
        /// Faces whose triangles are replaced by degenerate ones on upload; the whole list is
        /// reapplied at every Done.
        /// </summary>
        private List<int> hidden_faces;
        /// <summary>
        /// Number of leading hidden_faces entries to drop at the next Done; set by UnhideAll, reset
        /// to 0 after use.
        /// </summary>
        private int hidden_faces_show_again;
        int gpu_valid_count_t;            // number of triangles correctly put in the mesh
        int gpu_valid_count_v;            // number of vertices correctly put in the mesh
        int mesh_triangles_total;           // number of triangles in the mesh buffers
        int mesh_vertices_total;            // number of vertices in the mesh buffers
        /// <summary>
        /// Vertex page numbers whose normal array must be resent without the rest of the page; null
        /// when there are none.
        /// </summary>
        HashSet<int> invalidate_normals_only;

        private const int PAGE_SHIFT = 13;
        private const int PAGE_SIZE = 1 << PAGE_SHIFT;            // 8192
        private const int PAGE_MASK = PAGE_SIZE - 1;

        /// <summary>
        /// Describes one face: the start and length of its triangle run, or a freelist link when
        /// the face has been removed.
        /// </summary>
        struct FaceInfo
        {
            public int base_triangles;             // -1 if removed; -42 if in the freelist
            public int triangles_count;
        }
        /// <summary>
        /// Three vertex indices with no other fields; Done hands Triangle arrays directly to
        /// Mesh.SetIndexBufferData.
        /// </summary>
        struct Triangle { public int v1, v2, v3; }

        /// <summary>
        /// Applies one batch of queued mesh changes, reports the bounding box of all vertices
        /// through bounding_box, and returns whether any triangles existed when the batch was
        /// queued.
        /// </summary>
        private delegate bool MainThreadFlusher(Mesh mesh, ComputeBuffersUVQ cbs, out BVH.BBox bounding_box);

        /// <summary>
        /// Flushers queued by Done and run by MainThreadFlush; access is guarded by locking the
        /// list itself.
        /// </summary>
        readonly List<MainThreadFlusher> pending_actions = new List<MainThreadFlusher>();
        readonly MeshColliderData mdata = new MeshColliderData();
        /// <summary>
        /// One collider per prepared piece, in the same order as mdata.pieces.
        /// </summary>
        readonly List<MeshCollider> mcolliders = new List<MeshCollider>();


        public AddRemoveFaces(System.Action trigger_callback = null)
        {
            vertices = new PagedList6<HugeSketch.CompactVertex, HugeSketch.UV, HugeSketch.UV, float, float, uint>();
            triangles = new PagedList<Triangle>();
            face_infos = new PagedList<FaceInfo> { trigger_callback = trigger_callback };
            // Occupying id 0 here makes AddFace hand out ids from 1; the -1 base lets the
            // hidden-face pass in Done skip any entry set to 0.
            face_infos.Add(new FaceInfo { base_triangles = -1, triangles_count = -1 }); // dummy entry 0
            face_ids_in_order = new List<int>();
            removed_faces = new List<int>();
            hidden_faces = new List<int>();
        }

        /// <summary>
        /// The index the next AddVertex will receive; callers add it to the local corner numbers
        /// they pass to AddTriangle.
        /// </summary>
        public int GetBaseVertex()
        {
            return vertices.Count;
        }

        public void AddVertex(HugeSketch.CompactVertex v, uint normal)
        {
            vertices.Add(v, normal);
        }
        /// <summary>
        /// Requires at least one vertex; with an empty list the index -1 maps to page -1 and the
        /// page lookup fails.
        /// </summary>
        public Vector3 LastAddedVertexPos => vertices.Item1(vertices.Count - 1).pos;
        public Vector3 GetVertexPos(int vertex) => vertices.Item1(vertex).pos;

        /// <summary>
        /// A change to a vertex that Done has already uploaded reaches the GPU only if a later Done
        /// enumerates its page again, which happens for the page holding gpu_valid_count_v or after
        /// a buffer reallocation.
        /// </summary>
        public void SetFrontUV(int vertex, HugeSketch.UV uv)
        {
            vertices.Item2(vertex) = uv;
        }
        public void SetBackUV(int vertex, HugeSketch.UV uv)
        {
            vertices.Item3(vertex) = uv;
        }
        public void SetFrontQ(int vertex, float q)
        {
            vertices.Item4(vertex) = q;
        }
        public void SetBackQ(int vertex, float q)
        {
            vertices.Item5(vertex) = q;
        }
        /// <summary>
        /// Unlike SetAnimation, this does not mark the page in invalidate_normals_only.
        /// </summary>
        public void SetNormal(int vertex, uint n)
        {
            vertices.Item6(vertex) = n;
        }

        public int GetBaseTriangles()
        {
            return triangles.Count;
        }

        public void AddTriangle(int v1, int v2, int v3)
        {
            triangles.Add(new Triangle { v1 = v1, v2 = v2, v3 = v3 });
        }

        /// <summary>
        /// Counts every triangle added since base_triangles: if GetBaseTriangles returned 100 and
        /// four triangles followed, the face gets triangles 100 to 103.
        /// </summary>
        public int AddFace(int base_triangles)
        {
            return AddFace(base_triangles, triangles.Count - base_triangles);
        }

        public int AddFace(int base_triangles, int triangles_count)
        {
            FaceInfo new_info = new FaceInfo { base_triangles = base_triangles, triangles_count = triangles_count };

            int face_id;
            // With an empty freelist the id is a fresh slot at the end of face_infos; otherwise
            // the freelist head is reused and the chain advances to the id stored in its
            // triangles_count.
            if (face_infos_freelist < 0)
            {
                face_id = face_infos.Count;
                face_infos.Add(new_info);
            }
            else
            {
                face_id = face_infos_freelist;
                ref FaceInfo f = ref face_infos[face_id];
                UnityEngine.Debug.Assert(f.base_triangles == -42);
                face_infos_freelist = f.triangles_count;
                f = new_info;
            }

            face_ids_in_order.Add(face_id);
            return face_id;
        }
        /// <summary>
        /// Scans every corner of the face's triangles; a face with no triangles yields
        /// (int.MaxValue, -1), so loops from min to max then do nothing.
        /// </summary>
        private (int, int) GetIndicesBounds(FaceInfo f)
        {
            int u = f.base_triangles + f.triangles_count;
            int min_index = int.MaxValue;
            int max_index = -1;
            for (int i = f.base_triangles; i < u; i++)
            {
                Triangle t = triangles[i];
                if (t.v1 < min_index)
                    min_index = t.v1;
                if (t.v2 < min_index)
                    min_index = t.v2;
                if (t.v3 < min_index)
                    min_index = t.v3;
                if (t.v1 > max_index)
                    max_index = t.v1;
                if (t.v2 > max_index)
                    max_index = t.v2;
                if (t.v3 > max_index)
                    max_index = t.v3;
            }
            return (min_index, max_index);
        }
        /// <summary>
        /// Only queues the id; the face stays in every list and on the GPU until Done runs
        /// DoCompactify.
        /// </summary>
        public void Remove(int face_id)
        {
            removed_faces.Add(face_id);
        }

        public uint GetPackedInfoForRandomVertexOfFace(int face_id)
        {
            // Uses the first corner of the first triangle, so the face must exist and have at
            // least one triangle.
            int vertex = triangles[face_infos[face_id].base_triangles].v1;
            var v = vertices.Item1(vertex);
            return v.packed;
        }

        public void HideTemporarily(int face_id)
        {
            hidden_faces.Add(face_id);
        }
        public void UnhideAll()
        {
            // Only the entries present now are released at the next Done; faces hidden after this
            // call and before that Done stay hidden.
            hidden_faces_show_again = hidden_faces.Count;
        }

        public void SetAnimation(int face_id, byte anim)
        {
            FaceInfo info = face_infos[face_id];
            // Every vertex between the smallest and largest index of the face is rewritten,
            // including vertices in that range used only by other faces.
            var (min_index, max_index) = GetIndicesBounds(info);
            for (int i = min_index; i <= max_index; i++)
            {
                ref uint n = ref vertices.Item6(i);
                n = HugeSketch._NormalWithAnim(n, anim);
            }
            if (invalidate_normals_only == null)
                invalidate_normals_only = new HashSet<int>();
            // Marks every vertex page the range touches; for indices 8000 to 8300 that is pages 0
            // and 1.
            for (int page = min_index >> PAGE_SHIFT; page <= max_index >> PAGE_SHIFT; page++)
                invalidate_normals_only.Add(page);
        }

        /// <summary>
        /// Requires at least one queued removal. It frees the removed face ids and closes the gaps
        /// by sliding each run of kept faces left in both triangles and vertices. It assumes each
        /// face's vertices follow the previous face's vertices in the same order as
        /// face_ids_in_order.
        /// </summary>
        void DoCompactify()
        {
            removed_faces.Sort((id0, id1) =>
                face_infos[id0].base_triangles.CompareTo(face_infos[id1].base_triangles));
            // Triangle start of the next removed face; faces are matched to removals by this value
            // while walking face_ids_in_order.
            int next_removed_face = face_infos[removed_faces[0]].base_triangles;

            // binary search for the first removed face in "face_ids_in_order"; the faces
            // before it are unchanged
            int lo = 0, hi = face_ids_in_order.Count - 1;
            while (lo < hi)
            {
                int middle = lo + ((hi - lo) >> 1);
                int id = face_ids_in_order[middle];
                if (face_infos[id].base_triangles < next_removed_face)
                    lo = middle + 1;
                else
                    hi = middle;
            }
            // The first removed face must be found exactly here; this holds only if it appears in
            // face_ids_in_order and face starts increase along that list.
            UnityEngine.Debug.Assert(next_removed_face == face_infos[face_ids_in_order[lo]].base_triangles);
            int f_skip_initial = lo;

            int next_face = f_skip_initial;
            int total_faces = face_ids_in_order.Count;      // before losing some faces
            int removed_faces_count = 0;
            int block_src = -1, block_size = 0;
            int old_v = -1;
            // new_i and new_v are the write positions for kept triangles and vertices, starting
            // right after the last unchanged face.
            int new_i = next_removed_face, new_v = f_skip_initial > 0 ? (_MaxVertexIndex(face_infos[face_ids_in_order[f_skip_initial - 1]]) + 1) : 0;
            // Everything from the first removed face on will move, so the upload and collider
            // watermarks drop to where the unchanged data ends.
            gpu_valid_count_t = Mathf.Min(gpu_valid_count_t, new_i);
            gpu_valid_count_v = Mathf.Min(gpu_valid_count_v, new_v);

            for (int i = f_skip_initial; i < total_faces; i++)
            {
                int face_id = face_ids_in_order[i];
                ref FaceInfo f = ref face_infos[face_id];
                // Example: faces A (triangles 0-9, vertices 0-19), B (10-14, 20-29) and C (15-19,
                // 30-39), with B removed. B frees its id; C opens a block with block_src 15, old_v
                // 30 and block_size -5, and its base becomes 10.
                if (f.base_triangles == next_removed_face)
                {
                    // A removed face ends the current run of kept faces, so that run is moved
                    // before the gap grows.
                    if (block_size != 0)
                    {
                        _MoveBlock(block_src, i - 1);
                        block_size = 0;
                    }

                    f.base_triangles = -42;
                    f.triangles_count = face_infos_freelist;
                    face_infos_freelist = face_id;
                    removed_faces_count++;
                    if (removed_faces_count < removed_faces.Count)
                        next_removed_face = face_infos[removed_faces[removed_faces_count]].base_triangles;
                    else
                        next_removed_face = -1;
                }
                else
                {
                    if (block_size == 0)
                    {
                        // start a new block
                        block_src = f.base_triangles;
                        old_v = _MinVertexIndex(f);
                        // block_size is zero or negative: the distance the run slides left to
                        // reach the write position.
                        block_size = new_i - block_src;
                    }
                    f.base_triangles += block_size;
                    // Kept ids are packed towards the front of the same list; next_face never
                    // passes i, so no id still waiting to be read is overwritten.
                    face_ids_in_order[next_face++] = face_id;       // keep this face
                }
            }
            UnityEngine.Debug.Assert(next_removed_face == -1);      // missing some!
            if (block_size != 0)
                _MoveBlock(block_src, total_faces - 1);

            // The tail now holds only stale ids left over after the kept ones were packed forward.
            face_ids_in_order.RemoveRange(next_face, total_faces - next_face);
            triangles.SetCountToLowerValue(new_i);
            vertices.SetCountToLowerValue(new_v);
            removed_faces.Clear();

            // Copies triangles of faces up to f_last forward from i_start to new_i, shifting each
            // index by v_diff, then slides their vertices. In the example, triangles 15-19 go to
            // 10-14 with indices reduced by 10, and vertices 30-39 move to 20-29.
            void _MoveBlock(int i_start, int f_last)
            {
                var f_list = face_infos[face_ids_in_order[f_last]];
                // f_last's base_triangles is already shifted, so this is the end of the run at its
                // new position.
                int i_end = f_list.base_triangles + f_list.triangles_count;
                int v_diff = new_v - old_v;
                for (int i = new_i; i < i_end; i++)
                {
                    var t = triangles[i_start++];
                    t.v1 += v_diff; t.v2 += v_diff; t.v3 += v_diff;
                    triangles[i] = t;
                }

                var fl = face_infos[face_ids_in_order[f_last]];
                // The indices were shifted before this read, so this is the new end of the run's
                // vertices; in the example 29 + 1 = 30, and the vertex move copies 30 - 20 = 10
                // entries.
                int new_vl = _MaxVertexIndex(fl) + 1;
                new_v = vertices.BlockMoveLeft(old_v, new_v, new_vl - new_v);
                new_i = i_end;
            }

            int _MaxVertexIndex(FaceInfo f0)
            {
                int mindex = -1;
                int endt = f0.base_triangles + f0.triangles_count;
                for (int i = f0.base_triangles; i < endt; i++)
                {
                    ref Triangle t = ref triangles[i];
                    if (t.v1 > mindex)
                        mindex = t.v1;
                    if (t.v2 > mindex)
                        mindex = t.v2;
                    if (t.v3 > mindex)
                        mindex = t.v3;
                }
                return mindex;
            }

            int _MinVertexIndex(FaceInfo f0)
            {
                int mindex = int.MaxValue;
                int endt = f0.base_triangles + f0.triangles_count;
                for (int i = f0.base_triangles; i < endt; i++)
                {
                    ref Triangle t = ref triangles[i];
                    if (t.v1 < mindex)
                        mindex = t.v1;
                    if (t.v2 < mindex)
                        mindex = t.v2;
                    if (t.v3 < mindex)
                        mindex = t.v3;
                }
                return mindex;
            }
        }

        public int RemovedFacesCount => removed_faces.Count;

        public void Done()
        {
            // Compaction runs first so every later step sees the final triangle and vertex counts.
            if (removed_faces.Count != 0)
            {
                DoCompactify();
                mdata.SetState(MeshColliderData.EState.MustPrepare);
            }

            Action<Mesh, ComputeBuffersUVQ> actions = null;

            // Max with 1 gives even an empty mesh a one-vertex buffer. Growth example: capacity 0
            // and 100 vertices give max(32, 106) = 106; then 200 vertices give max(151, 212) =
            // 212. The vertex buffer never shrinks.
            if (Mathf.Max(vertices.Count, 1) > mesh_vertices_total)
            {
                mesh_vertices_total = Mathf.Max(mesh_vertices_total + mesh_vertices_total / 8 + 32, vertices.Count + vertices.Count / 16);
                int total = mesh_vertices_total;
                // The mesh gets only a vertex count with no attributes; all vertex data queued
                // here goes into compute buffers. The front and back halves of UVs and Qs are
                // separated by back_offset.
                actions += (mesh, cbs) =>
                {
                    if (cbs != null)
                        cbs.Release();
                    Debug.Log("SetVertexBufferParams: " + total);
                    mesh.SetVertexBufferParams(total, new VertexAttributeDescriptor[0]);
                    if (cbs != null)
                    {
                        cbs.MCompactVertices = new ComputeBuffer(total, Marshal.SizeOf(typeof(HugeSketch.CompactVertex)));
                        cbs.MNormals = new ComputeBuffer(total, sizeof(uint));
                        cbs.UVs = new ComputeBuffer(2 * total, sizeof(float) * 2);
                        cbs.Qs = new ComputeBuffer(2 * total, sizeof(float));
                        cbs.back_offset = total;
                    }
                };


                // here, if the buffer is reallocated, we need to recopy all vertices
                gpu_valid_count_v = 0;
            }

            // Starts at the page holding the first vertex not yet uploaded, so a partly sent page
            // is resent whole. The closures keep references to the page arrays and read them when
            // MainThreadFlush runs, not now.
            foreach (var (page, write_to_position, array_count) in vertices.EnumPages(gpu_valid_count_v))
            {
                actions += (mesh, cbs) =>
                {
                    if (cbs != null)
                    {
                        cbs.MCompactVertices.SetData(page.items1, 0, write_to_position, array_count);
                        cbs.MNormals.SetData(page.items6, 0, write_to_position, array_count);
                        cbs.UVs.SetData(page.items2, 0, write_to_position, array_count);
                        cbs.UVs.SetData(page.items3, 0, cbs.back_offset + write_to_position, array_count);
                        cbs.Qs.SetData(page.items4, 0, write_to_position, array_count);
                        cbs.Qs.SetData(page.items5, 0, cbs.back_offset + write_to_position, array_count);
                    }
                };
                // A page sent in full already carries its normals, so no separate normal upload is
                // needed for it.
                if (invalidate_normals_only != null)
                    invalidate_normals_only.Remove(write_to_position >> PAGE_SHIFT);
                UnityEngine.Debug.Assert(array_count > 0);

                // Only pages sent in this pass get a new box; earlier pages keep the box stored
                // when they were sent.
                BVH.BBoxBuilder bbox = new BVH.BBoxBuilder();
                for (int j = 0; j < array_count; j++)
                    bbox.Add(page.items1[j].pos);
                vertices.SetBBoxForPage(write_to_position, bbox.GetBBox());
            }

            BVH.BBox resulting_bounding_box = vertices.GetTotalBBox();

            if (invalidate_normals_only != null)
            {
                // Sends just the normal arrays of animated pages not already resent above; pages
                // past the end after compaction are skipped by EnumPages.
                foreach (var (page, write_to_position, array_count) in vertices.EnumPages(invalidate_normals_only))
                {
                    actions += (mesh, cbs) =>
                    {
                        if (cbs != null)
                            cbs.MNormals.SetData(page.items6, 0, write_to_position, array_count);
                    };
                }
                invalidate_normals_only = null;
            }

            gpu_valid_count_v = vertices.Count;
            // gpu_valid_count_t here still reflects compaction but not an index buffer
            // reallocation, so colliders are rebuilt from the first changed triangle on.
            mdata.valid_count_t = Mathf.Min(mdata.valid_count_t, gpu_valid_count_t);
            if (mdata.valid_count_t < triangles.Count)
                mdata.SetState(MeshColliderData.EState.MustPrepare);

            int wanted_triangles_total = Mathf.Max(triangles.Count, 1);
            // Grows like the vertex buffer and also shrinks when the count drops well below
            // capacity. With capacity 30000 the threshold is 10500; 10000 triangles then give a
            // new size of 10000 + 625 = 10625. Either way the index buffer is refilled from
            // triangle 0.
            if (wanted_triangles_total > mesh_triangles_total || wanted_triangles_total < (mesh_triangles_total - 9000) / 2)
            {
                mesh_triangles_total = wanted_triangles_total > mesh_triangles_total ? Mathf.Max(mesh_triangles_total + mesh_triangles_total / 8 + 32, wanted_triangles_total + wanted_triangles_total / 16) : wanted_triangles_total + wanted_triangles_total / 16;
                int total = mesh_triangles_total;
                actions += (mesh, cbs) =>
                {
                    mesh.SetIndexBufferParams(total * 3, IndexFormat.UInt32);
                };
                gpu_valid_count_t = 0;
            }


            // Per triangle page, a set of offsets where hidden ranges start or end. A face at
            // triangle 8100 with 200 triangles adds 8100 and 8192 to page 0, and 0 and 108 to page
            // 1.
            Dictionary<int, HashSet<int>> hidden_switches = null;
            if (hidden_faces.Count > 0)
            {
                hidden_switches = new Dictionary<int, HashSet<int>>();
                int i = 0;
                while (i < hidden_faces.Count)
                {
                    int face_id = hidden_faces[i];
                    var f = face_infos[face_id];
                    int mesh_buffer_start = f.base_triangles;
                    if (mesh_buffer_start < 0)
                    {
                        // A removed face's id may be reused by AddFace; replacing it with the
                        // dummy id 0, whose base is -1, keeps a later face with that id from being
                        // hidden.
                        hidden_faces[i] = 0;
                    }
                    else
                    {
                        int page_num = mesh_buffer_start >> PAGE_SHIFT;
                        mesh_buffer_start &= PAGE_MASK;
                        int mesh_buffer_count = f.triangles_count;
                        HashSet<int> switches;
                        while (true)
                        {
                            if (!hidden_switches.TryGetValue(page_num, out switches))
                                switches = hidden_switches[page_num] = new HashSet<int>();
                            _Add(mesh_buffer_start);
                            int mesh_buffer_end = mesh_buffer_start + mesh_buffer_count;
                            if (mesh_buffer_end <= PAGE_SIZE)
                            {
                                _Add(mesh_buffer_end);
                                break;
                            }
                            else
                            {
                                _Add(PAGE_SIZE);
                                mesh_buffer_count -= PAGE_SIZE - mesh_buffer_start;
                                mesh_buffer_start = 0;
                                page_num += 1;
                            }
                        }

                        void _Add(int index)
                        {
                            // two switches at the same position cancel each other
                            if (!switches.Add(index))
                                switches.Remove(index);
                        }
                    }
                    i++;
                    // Once the entries released by UnhideAll are passed, their switches are
                    // cleared but the page keys stay, so those pages are still resent and come
                    // back visible; the loop then restarts on the remaining entries.
                    if (i == hidden_faces_show_again)
                    {
                        foreach (var hashset in hidden_switches.Values)
                            hashset.Clear();
                        hidden_faces.RemoveRange(0, i);
                        hidden_faces_show_again = 0;
                        i = 0;
                    }
                }
            }

            if (hidden_switches != null)
            {
                Triangle[] stage = null;
                Triangle[] empty_stage = null;

                // Pages before gpu_valid_count_t are resent only if they have a key in
                // hidden_switches.
                foreach (var (page, mesh_buffer_start, mesh_buffer_count) in triangles.EnumPages(gpu_valid_count_t, hidden_switches.ContainsKey))
                {
                    int page_num = mesh_buffer_start >> PAGE_SHIFT;
                    if (hidden_switches.TryGetValue(page_num, out var switches_hashset) &&
                        switches_hashset.Count > 0)
                    {
                        // The sorted offsets pair up as hidden [start, end) ranges; each face adds
                        // exactly two per page it touches and toggling removes them in pairs, so
                        // the count is even.
                        int[] switches = switches_hashset.ToArray();
                        Array.Sort(switches);

                        // special fast case: the whole page is hidden.  We use one shared
                        // array of degenerate triangles for it
                        if (switches.Length == 2 && switches[0] == 0 && switches[1] >= mesh_buffer_count)
                        {
                            if (empty_stage == null)
                                empty_stage = new Triangle[PAGE_SIZE];
                            actions += (mesh, cbs) =>
                            {
                                mesh.SetIndexBufferData(empty_stage, 0,
                                    mesh_buffer_start, mesh_buffer_count, MeshUpdateFlags.Default);
                            };
                        }
                        else
                        {
                            // copy the page into a staging array and replace each hidden range
                            // with degenerate triangles
                            if (stage == null)
                                stage = new Triangle[PAGE_SIZE];
                            // The closures share one staging array, but each one refills it from
                            // its own page right before its upload.
                            actions += (mesh, cbs) =>
                            {
                                Array.Copy(page, stage, mesh_buffer_count);
                                for (int j = 0; j < switches.Length; j++)
                                {
                                    int i1 = switches[j++];
                                    int i2 = switches[j];

                                    // A triangle with three equal corners has zero area; the
                                    // corner comes from the triangle just before the range, or
                                    // from the first triangle when the range starts at offset 0.
                                    int v0 = stage[i1 > 0 ? i1 - 1 : 0].v1;
                                    Triangle t = new Triangle { v1 = v0, v2 = v0, v3 = v0 };
                                    for (int k = i1; k < i2; k++)
                                        stage[k] = t;
                                }
                                mesh.SetIndexBufferData(stage, 0,
                                    mesh_buffer_start, mesh_buffer_count, MeshUpdateFlags.Default);
                            };
                        }
                    }
                    else
                    {
                        actions += (mesh, cbs) =>
                        {
                            mesh.SetIndexBufferData(page, 0,
                                    mesh_buffer_start, mesh_buffer_count, MeshUpdateFlags.Default);
                        };
                    }
                }
            }
            else
            {
                // fast case: no hidden faces, only the pages from gpu_valid_count_t on are uploaded
                foreach (var page in triangles.EnumPages(gpu_valid_count_t))
                {
                    actions += (mesh, cbs) =>
                    {
                        mesh.SetIndexBufferData(page.items, 0, page.start, page.count, MeshUpdateFlags.Default);
                    };
                }
            }

            gpu_valid_count_t = triangles.Count;

            // The submesh always spans at least one triangle and one vertex, matching the minimum
            // buffer sizes above.
            int final_index_count = Mathf.Max(gpu_valid_count_t, 1) * 3;
            int final_vertex_count = Mathf.Max(gpu_valid_count_v, 1);
            actions += (mesh, _) =>
            {
                // Bounds are not recomputed from the mesh, since it has no vertex attributes; the
                // bounding box is returned through the flusher instead.
                mesh.SetSubMesh(0, new SubMeshDescriptor
                {
                    topology = MeshTopology.Triangles,
                    indexStart = 0,
                    indexCount = final_index_count,
                    firstVertex = 0,
                    vertexCount = final_vertex_count,
                    // skip bounds recomputation
                }, MeshUpdateFlags.DontRecalculateBounds);
            };

            bool resulting_nonempty_answer = (triangles.Count > 0);

            bool _ActualMainThreadFlusher(Mesh mesh, ComputeBuffersUVQ cbs, out BVH.BBox bounding_box)
            {
                actions(mesh, cbs);
                bounding_box = resulting_bounding_box;
                return resulting_nonempty_answer;
            }

            // Several Done calls before a flush queue several flushers; MainThreadFlush runs them
            // in the order they were queued.
            lock (pending_actions)
                pending_actions.Add(_ActualMainThreadFlusher);
        }

        public void MainThreadFlush(Mesh mesh, ComputeBuffersUVQ cbs=null)
        {
            bool dummy_nonempty = false;
            BVH.BBox dummy_bounding_box = default;
            MainThreadFlush(mesh, cbs, ref dummy_nonempty, ref dummy_bounding_box);
        }

        public void MainThreadFlush(Mesh mesh, ComputeBuffersUVQ cbs, ref bool nonempty, ref BVH.BBox bounding_box)
        {
            lock (pending_actions)
            {
                // nonempty and bounding_box end up holding the values from the last queued
                // flusher; with nothing queued they keep the caller's values.
                foreach (var action in pending_actions)
                    nonempty = action(mesh, cbs, out bounding_box);
                pending_actions.Clear();
            }
        }

        /// <summary>
        /// Reports the counts reached by the last Done, not what MainThreadFlush has applied.
        /// </summary>
        public string _Debug_AdderInfo()
        {
            return $"{gpu_valid_count_t} triangles, {gpu_valid_count_v} vertices";
        }

        public void PrepareMeshColliderData()
        {
            lock (mdata)
            {
                // Returns at once unless Done marked the data stale; a Disposed state also stops
                // here.
                if (mdata.state != MeshColliderData.EState.MustPrepare)
                    return;         // no change
                int index = 0;
                if (vertices.Count >= 3 && triangles.Count >= 1)
                {
                    var vec2index = new Dictionary<(float, float, float), int>();
                    MeshColliderData.Piece p = null;

                    // first skip the pieces valid as-is
                    int valid_count_t = 0;
                    // Pieces that end at or before the valid triangle count are reused as they
                    // are; the last piece is always rebuilt, so it never stays behind with a
                    // partial page.
                    while (index < mdata.pieces.Count - 1)
                    {
                        if (mdata.pieces[index].source_triangle_end > mdata.valid_count_t)
                            break;
                        valid_count_t = mdata.pieces[index].source_triangle_end;
                        index++;
                    }
                    mdata.valid_count_t = triangles.Count;

                    // we must not start in the middle of a page!
                    UnityEngine.Debug.Assert((valid_count_t & PAGE_MASK) == 0);
                    UnityEngine.Debug.Assert(valid_count_t < triangles.Count);

                    foreach (var (submesh, submesh_index, array_count) in triangles.EnumPages(valid_count_t))
                    {
                        // A null piece forces a new one. A whole page is added to a piece only if
                        // its worst case of three new vertices per triangle stays within the
                        // piece's vertex limit.
                        int new_vertices_count = p == null ? int.MaxValue : p.vertices.Count + 3 * array_count;
                        if (new_vertices_count > 0xfff0)
                        {
                            // must start a new piece
                            if (index < mdata.pieces.Count)
                            {
                                // Existing pieces beyond the kept ones are cleared and refilled in
                                // place rather than reallocated.
                                p = mdata.pieces[index];
                                p.vertices.Clear();
                                p.indices.Clear();
                            }
                            else
                            {
                                p = new MeshColliderData.Piece
                                {
                                    vertices = new List<Vector3>(),
                                    indices = new List<int>(),
                                };
                                mdata.pieces.Add(p);
                            }
                            index++;
                            vec2index.Clear();
                        }
                        for (int i = 0; i < array_count; i++)
                        {
                            Triangle tri = submesh[i];
                            Vector3 d0 = vertices.Item1(tri.v1).pos;
                            Vector3 d1 = vertices.Item1(tri.v2).pos;
                            Vector3 d2 = vertices.Item1(tri.v3).pos;
                            // This is the squared length of the cross product (four times the
                            // squared area); triangles that are nearly degenerate or huge are left
                            // out of the collider.
                            float area2 = Vector3.Cross(d1 - d0, d2 - d0).sqrMagnitude;
                            if (area2 > 1e-10f && area2 < 1e18f)
                            {
                                _AddVertex(d0);
                                _AddVertex(d1);
                                _AddVertex(d2);
                            }

                            // Vertices are merged by exact position within one piece; vec2index is
                            // cleared at each new piece, so its indices stay local to that piece.
                            void _AddVertex(Vector3 v)
                            {
                                var v3 = (v.x, v.y, v.z);
                                if (!vec2index.TryGetValue(v3, out int lindex))
                                {
                                    lindex = p.vertices.Count;
                                    p.vertices.Add(v);
                                    vec2index.Add(v3, p.vertices.Count - 1);
                                }
                                p.indices.Add(lindex);
                            }
                        }
                        // Updated after every page, so the final value is the end of the last page
                        // put into this piece.
                        p.source_triangle_end = submesh_index + array_count;
                        p.updated = true;
                    }
                }
                // Drops unused pieces left from an earlier larger build; with fewer than three
                // vertices or no triangles, index stays 0 and every piece is dropped.
                mdata.pieces.RemoveRange(index, mdata.pieces.Count - index);
            }
            // SetState takes its own lock after the one above is released.
            mdata.SetState(MeshColliderData.EState.ReadyToApply);
        }

        public EApplyResult ApplyMeshColliderData(GameObject meshCollidersPrefab, Transform base_transform)
        {
            // This unlocked read only skips the common no-change case; the state is checked again
            // under the lock below.
            if (mdata.state == MeshColliderData.EState.Idle)
                return EApplyResult.ENoChanges;

            // Returns instead of blocking while PrepareMeshColliderData holds the lock.
            if (!Monitor.TryEnter(mdata))
                return EApplyResult.EMustTryAgain;

            try
            {
                if (mdata.state != MeshColliderData.EState.ReadyToApply)
                {
                    if (mdata.state == MeshColliderData.EState.MustPrepare)
                        return EApplyResult.EMustTryAgain;
                    return EApplyResult.ENoChanges;
                }
                int preserve_pieces = 0;
                // Leading colliders whose pieces were not rebuilt are kept; every collider from
                // the first rebuilt piece on is destroyed with its mesh and created again.
                while (preserve_pieces < mcolliders.Count && preserve_pieces < mdata.pieces.Count && !mdata.pieces[preserve_pieces].updated)
                    preserve_pieces++;

                for (int i = mcolliders.Count - 1; i >= preserve_pieces; i--)
                {
                    var mc = mcolliders[i];
                    var mesh = mc.sharedMesh;
                    UnityEngine.Object.Destroy(mc.gameObject);
                    if (mesh)
                        UnityEngine.Object.Destroy(mesh);
                }
                mcolliders.RemoveRange(preserve_pieces, mcolliders.Count - preserve_pieces);


                for (int i = preserve_pieces; i < mdata.pieces.Count; i++) {
                    var piece = mdata.pieces[i];
                    var mesh = new Mesh();
                    mesh.SetVertices(piece.vertices);
                    mesh.SetTriangles(piece.indices, 0);

                    piece.updated = false;
                    var go = GameObject.Instantiate(meshCollidersPrefab, base_transform, false);
                    var mcollider = go.AddComponent<MeshCollider>();
                    mcolliders.Add(mcollider);
                    mcollider.sharedMesh = mesh;
                    mcollider.enabled = true;
                }
                mdata.state = MeshColliderData.EState.Idle;
                return EApplyResult.EModified;
            }
            finally
            {
                Monitor.Exit(mdata);
            }
        }

        /// <summary>
        /// Empties the pieces and destroys the collider meshes; the Disposed state then makes
        /// PrepareMeshColliderData return early and ApplyMeshColliderData report ENoChanges.
        /// </summary>
        public void DisposeMeshColliderData()
        {
            lock (mdata)
            {
                mdata.pieces.Clear();
                foreach (var c in mcolliders)
                {
                    var mesh = c.sharedMesh;
                    if (mesh)
                        UnityEngine.Object.Destroy(mesh);
                }
                mdata.state = MeshColliderData.EState.Disposed;
            }
        }

        public enum EApplyResult
        {
            /// <summary>
            /// Returned when the lock is busy or the pieces still wait for PrepareMeshColliderData.
            /// </summary>
            EMustTryAgain,
            ENoChanges,
            EModified,
        }


        internal Dictionary<HugeSketch.HSMaterial, LargeSketchPiece> ExtractAllMeshInformation(
            ComputeShader hsComputeShader, Mesh mesh, ComputeBuffersUVQ cbs, HugeSketch._MaterialPair[] material_pairs)
        {
            var lightVectorRecomputer = new LightDirectionRecomputer(hsComputeShader, "ReextractMesh1");
            // The per-vertex front and back UVQ values and the normals read here are indexed by
            // vertex number, like vertices.
            LightDirectionRecomputer.ReextractedVertex[] extra_vertices = lightVectorRecomputer.ReextractMesh(mesh, cbs);
            var normalsRecomputer = new LightDirectionRecomputer(hsComputeShader, "ReextractMesh2");
            var normals = normalsRecomputer.ReextractMesh2(cbs);

            var result = new Dictionary<HugeSketch.HSMaterial, LargeSketchPiece>();

            for (int j = 0; j < triangles.Count; j++)
            {
                var tri = triangles[j];

                var pak = vertices.Item1(tri.v1);
                // The material pair comes from the masked packed value of the triangle's first
                // corner; triangles whose pair is missing or unassigned are skipped.
                var mPair = material_pairs[pak.packed & 0x1FF];
                if (mPair == null || !mPair.IsAssigned)
                    continue;
                _TreatSingleMaterial(mPair.hsmat1, front: true);
                _TreatSingleMaterial(mPair.hsmat2, front: false);
                void _TreatSingleMaterial(HugeSketch.HSMaterial hsmat, bool front)
                {
                    if (!result.TryGetValue(hsmat, out LargeSketchPiece lsp))
                        result[hsmat] = lsp = new LargeSketchPiece(hsmat);

                    int v1 = _GetVertex(lsp, tri.v1, front);
                    int v2 = _GetVertex(lsp, tri.v2, front);
                    int v3 = _GetVertex(lsp, tri.v3, front);
                    // Back-face triangles swap their second and third corners, reversing the
                    // winding to match the negated normal.
                    lsp.AddTriangle(v1, front ? v2 : v3, front ? v3 : v2);
                }
                int _GetVertex(LargeSketchPiece lsp, int vn, bool front)
                {
                    // The back copy is keyed by the bitwise complement, e.g. vertex 5 becomes -6,
                    // so front and back copies stay separate even when both sides use the same
                    // material.
                    int signed_vn = front ? vn : ~vn;
                    if (!lsp.TryGetVertex(signed_vn, out int lspv))
                    {
                        var vertex = vertices.Item1(vn);
                        var nns = normals[vn];

                        lspv = lsp.AddVertex(signed_vn, vertex.pos, front ? nns : -nns,
                             front ? extra_vertices[vn].front_uvq : extra_vertices[vn].back_uvq);
                    }
                    return lspv;
                }
            }

            return result;
        }

        public void ExtractMeshMinimal(int face_id, List<Vector3> out_vectors, List<int> out_triangles, List<int> out_stems)
        {
            FaceInfo v = face_infos[face_id];
            var (min_index, max_index) = GetIndicesBounds(v);
            // Shifts indices so the face's lowest vertex lands at the current end of out_vectors:
            // with 10 vectors already present and min_index 100, delta is -90 and vertex 100
            // becomes 10.
            int delta = out_vectors.Count - min_index;
            // The whole vertex range from min to max is copied, including any vertices in between
            // that the face does not use.
            for (int i = min_index; i <= max_index; i++)
            {
                var vertex = vertices.Item1(i);
                out_vectors.Add(vertex.pos);
            }

            int end_triangles = v.base_triangles + v.triangles_count;
            for (int i = v.base_triangles; i < end_triangles; i++)
            {
                var t = triangles[i];

                out_triangles.Add(t.v1 + delta);
                out_triangles.Add(t.v2 + delta);
                out_triangles.Add(t.v3 + delta);
            }
        }

        internal void _Debug_Dump(List<Vector3> out_pos, List<int> out_triangles)
        {
            // Offsets every index by the positions already in out_pos, so several dumps can be
            // appended into one list.
            int vert_start = out_pos.Count;
            int vcount = vertices.Count;
            for (int i = 0; i < vcount; i++)
                out_pos.Add(GetVertexPos(i));
            int tcount = triangles.Count;
            for (int i = 0; i < tcount; i++)
            {
                Triangle t = triangles[i];
                out_triangles.Add(vert_start + t.v1);
                out_triangles.Add(vert_start + t.v2);
                out_triangles.Add(vert_start + t.v3);
            }
        }
    }
}

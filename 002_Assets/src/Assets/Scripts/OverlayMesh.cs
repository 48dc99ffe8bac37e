/*
 * Wraps the object's MeshRenderer and MeshFilter as an overlay whose geometry is rebuilt through
 * NewMesh, which swaps in a fresh mesh and destroys the previous one. InitResources must run
 * first, because every other method uses the component references it caches. SerializeOverlay
 * writes one or two materials, then a packed header, the vertices, compressed normals and 16-bit
 * indices. DeserializeOverlay reads the same fields in the same order into a mesh from NewMesh.
 */
using UnityEngine;


namespace VRSketch4
{
    public class O_Mesh : Overlay
    {
        /// <summary>
        /// Both references are cached by InitResources and stay null until it runs.
        /// </summary>
        MeshRenderer mesh_renderer;
        MeshFilter mesh_filter;

        internal override void InitResources()
        {
            mesh_renderer = GetComponent<MeshRenderer>();
            mesh_renderer.receiveShadows = false;
            mesh_filter = GetComponent<MeshFilter>();
        }

        internal override void FreeResources()
        {
            // The filter is cleared before the mesh is destroyed, so it never keeps a reference to
            // a destroyed mesh.
            Mesh mesh = mesh_filter.sharedMesh;
            if (mesh != null)
            {
                mesh_filter.sharedMesh = null;
                mesh.DestroyMesh();
            }
        }

        public Mesh NewMesh(Material mat, Material mat2 = null)
        {
            // destroy the current mesh (if any)
            Mesh prev = mesh_filter.sharedMesh;
            // The new mesh is installed before the previous one is destroyed, so the filter always
            // points at a live mesh.
            Mesh m = new Mesh();
            mesh_filter.sharedMesh = m;
            if (prev != null)
                prev.DestroyMesh();

            // With a single sub-mesh and two materials, Unity draws the last sub-mesh once for
            // each extra material, so mat2 acts as a second pass.
            if (mat2 == null)
                mesh_renderer.sharedMaterials = new Material[] { mat };
            else
                mesh_renderer.sharedMaterials = new Material[] { mat, mat2 };
            return m;
        }


        internal override void DuplicateToBlinkAfterAccept(OverlayList ovlist, ExecuteOp execute_op)
        {
            // The O_Mesh comes from ovlist.NextOverlay with this overlay as its argument. Each of
            // its sub-meshes then gets a blink material chosen by that sub-mesh's topology and
            // overlay_for_removal.
            var mb = ovlist.NextOverlay<O_Mesh>(this);
            var mesh = mb.mesh_filter.mesh;

            Material[] mats = new Material[mesh.subMeshCount];
            for (int i = 0; i < mesh.subMeshCount; i++)
                mats[i] = execute_op.GetBlinkMat(mesh.GetTopology(i), overlay_for_removal);

            mb.mesh_renderer.sharedMaterials = mats;
        }


        internal override void SerializeOverlay(ISerialization ser)
        {
            // At least one material is required, because mats[0] is read unconditionally. A
            // missing second slot is written as null.
            var mats = mesh_renderer.sharedMaterials;
            ser.AddPlainOrSilhouetteMat(mats[0]);
            ser.AddPlainOrSilhouetteMat(mats.Length >= 2 ? mats[1] : null);

            Vector3[] vertices, normals;
            int topology;
            int[] index_buffer;
            // A first material using the NoteLines prefab shader marks line-renderer output. That
            // mesh is reduced to its skeleton line, written as Lines topology with no normals.
            if (mats[0].shader != SceneLoader.Get<NoteLines>().materialPrefab.shader)
            {
                // standard mesh
                Mesh mesh = mesh_filter.sharedMesh;
                vertices = mesh.vertices;
                normals = mesh.normals;
                topology = (int)mesh.GetTopology(0);
                index_buffer = mesh.GetIndices(0);
            }
            else
            {
                // line renderer mesh
                Mesh mesh = mesh_filter.sharedMesh;
                NoteLines.BrokenLineRenderer.GetSkeletonLine(mesh, out vertices, out index_buffer);
                normals = new Vector3[0];
                topology = (int)MeshTopology.Lines;
            }

            // A vertex or index count that does not fit the 16-bit fields is written as header 0
            // and index count 0. On reading, that gives an empty mesh with topology 0.
            if (vertices.Length > 65535 || index_buffer.Length > 65535)
            {
                ser.Add(0f);
                ser.AddUShort(0);
                return;
            }

            // Header layout: bits 0-15 hold the vertex count, bit 16 flags the normals, bits 20
            // and up hold the topology. Example: 100 vertices with normals and Lines (3) give 100
            // + 65536 + 3145728 = 3211364.
            int output_header = vertices.Length;
            if (normals.Length != 0 && normals.Length == vertices.Length)
                output_header |= 1 << 16;
            Debug.Assert(topology >= 0 && topology <= 2047);
            output_header |= topology << 20;

            ser.Add((float)output_header);

            foreach (Vector3 v in vertices)
                ser.Add(v);
            // The first normal is written in full, and each later one only as the sign of its dot
            // product with the first. The round trip is therefore exact only for normals parallel
            // or antiparallel to normals[0].
            if ((output_header & (1 << 16)) != 0)
            {
                Vector3 n = normals[0];
                ser.Add(n);
                for (int i = 1; i < vertices.Length; i++)
                    ser.AddSByte((sbyte)(Vector3.Dot(normals[i], n) < 0 ? -1 : 1));
            }

            // The guard above keeps the count within a ushort, and indices are below the vertex
            // count, which is at most 65535.
            ser.AddUShort((ushort)index_buffer.Length);
            foreach (int j in index_buffer)
                ser.AddUShort((ushort)j);
        }

        internal override void DeserializeOverlay(IDeserialization deser, Vector3 scale)
        {
            Material mat1 = deser.NextPlainOrSilhouetteMat();
            Material mat2 = deser.NextPlainOrSilhouetteMat();
            var mesh = NewMesh(mat1, mat2);

            // The header is unpacked the same way it was packed: topology from bits 20 and up,
            // vertex count from the low 16 bits.
            int all = deser.NextInt();
            MeshTopology topology = (MeshTopology)(all >> 20);
            var vertices = new Vector3[all & 0xffff];
            for (int i = 0; i < vertices.Length; i++)
                vertices[i] = deser.NextVector3();
            mesh.vertices = vertices;

            if ((all & (1 << 16)) != 0)
            {
                Vector3 n = deser.NextVector3();
                // After being given to mesh.vertices, the array is reused for the normals: n
                // itself, then n times the stored -1 or +1.
                vertices[0] = n;
                for (int i = 1; i < vertices.Length; i++)
                    vertices[i] = n * deser.NextSByte();
                mesh.normals = vertices;
            }

            int[] index_buffer = new int[deser.NextUShort()];
            for (int i = 0; i < index_buffer.Length; i++)
                index_buffer[i] = deser.NextUShort();
            // Passing true recalculates the bounds from the vertices just set.
            mesh.SetIndices(index_buffer, topology, 0, true);
        }
    }
}

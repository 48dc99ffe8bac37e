using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;


namespace VRSketch4
{
    /* The 3-D notes (freehand lines) of the model, as the desktop side keeps them: each line has a
     * key, a colour, a layer, a scale and its points in model coordinates.  They are drawn as one
     * mesh per colour, under the Model, and their segments are kept in a BVH for the eraser.
     *
     * The raw block of a "notes" or "notes_delta" command holds the points of its lines, in order:
     * for each line an int32 count, then that many points as three float32 (little-endian).  A
     * "notes" command replaces all lines; in a "notes_delta", each line replaces the line with the
     * same key, and a line with no points removes it.
     */
    public partial class NoteLines : MonoBehaviour
    {
        public static readonly Color DELETE_COLOR = new Color(1f, 0.2f, 0.2f, 1f);

        public Material materialPrefab;

        readonly Dictionary<int, QNoteLine> lines = new Dictionary<int, QNoteLine>();
        /// <summary>
        /// The nodes added to the BVH for each line key, kept so they can be removed again. There
        /// is always an entry for each key in 'lines'.
        /// </summary>
        readonly Dictionary<int, NodeLinePoint[]> line_segments = new Dictionary<int, NodeLinePoint[]>();
        readonly Dictionary<uint, GameObject> color_objects = new Dictionary<uint, GameObject>();
        readonly HashSet<uint> dirty_colors = new HashSet<uint>();
        BVH.BVH bvh = new BVH.BVH();
        MaterialCache material_cache;

        /* the scale of new lines: they keep the same width in the world whatever the model's scale */
        public static float CurrentNoteScale => 1f / SceneLoader.Get<Model>().transform.lossyScale.y;

        public Material GetNoteMaterial(Color color)
        {
            // Built on first use, from materialPrefab as it is at that moment.
            if (material_cache == null)
                material_cache = new MaterialCache(materialPrefab);
            return material_cache.Get(color);
        }

        public GameObject CreateRendererLine(Mesh mesh, Color color, Transform parent)
        {
            var go = new GameObject("note line");
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = GetNoteMaterial(color);
            return go;
        }

        public static float[] Vec3aFloat(QNoteLine qnl)
        {
            // A line with null pts gives an empty array.
            var result = new float[(qnl.pts?.Length ?? 0) * 3];
            for (int i = 0; i < result.Length / 3; i++)
            {
                result[i * 3] = qnl.pts[i].x;
                result[i * 3 + 1] = qnl.pts[i].y;
                result[i * 3 + 2] = qnl.pts[i].z;
            }
            return result;
        }

        public bool FetchQNoteLine(int key, out QNoteLine qnl) => lines.TryGetValue(key, out qnl);

        /* a new line drawn here; the desktop side gets it as a KSetNote */
        public QNoteLine AddNewNoteLine(uint color, Vector3[] pts, string newlayer, float scale)
        {
            // One more than the largest key in use, and at least 1. For keys {3, 7} this gives 8.
            // Once the highest key is removed, its number can be given out again.
            int key = 1;
            foreach (int k in lines.Keys)
                key = Math.Max(key, k + 1);
            var qnl = new QNoteLine { key = key, color = color, pts = pts, newlayer = newlayer, scale = scale };
            AddLine(qnl);
            RefreshMeshes();
            return qnl;
        }

        public void HideNoteLine(QNoteLine qnl)
        {
            RemoveLine(qnl.key);
            RefreshMeshes();
        }

        public void ClearNoteLines()
        {
            lines.Clear();
            line_segments.Clear();
            // Replaced wholesale instead of removing each segment.
            bvh = new BVH.BVH();
            foreach (var go in color_objects.Values)
                if (go != null)
                    Destroy(go);
            color_objects.Clear();
            dirty_colors.Clear();
        }

        public void SetNoteLines(QNoteLine[] notes, byte[] rawdata)
        {
            // Clearing first makes a full "notes" command drop every line it does not list.
            ClearNoteLines();
            SetNoteLinesDelta(notes, rawdata);
        }

        public void SetNoteLinesDelta(QCommand command, byte[] rawdata)
        {
            SetNoteLinesDelta(command.notes, rawdata);
        }

        void SetNoteLinesDelta(QNoteLine[] notes, byte[] rawdata)
        {
            if (notes == null)
                return;
            // With null rawdata every line reads zero points and is removed.
            using (var reader = new BinaryReader(new MemoryStream(rawdata ?? Array.Empty<byte>())))
                foreach (var qnl in notes)
                {
                    // Once the block runs out, the remaining lines count as empty and are removed.
                    // A block cut short inside a line throws EndOfStreamException.
                    int count = reader.BaseStream.Position < reader.BaseStream.Length ? reader.ReadInt32() : 0;
                    // The points are written into the command's own QNoteLine, which AddLine then
                    // keeps.
                    qnl.pts = new Vector3[count];
                    for (int i = 0; i < count; i++)
                        qnl.pts[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    // Removing first takes the old segments out of the BVH and marks the old
                    // colour dirty, even if the line's colour has changed.
                    RemoveLine(qnl.key);
                    if (count > 0)
                        AddLine(qnl);
                }
            RefreshMeshes();
        }

        void AddLine(QNoteLine qnl)
        {
            lines[qnl.key] = qnl;
            // A one-point line is kept in 'lines' but has no segments. The eraser cannot find it
            // and the mesh gets no quad for it.
            var segments = new NodeLinePoint[Math.Max(0, qnl.pts.Length - 1)];
            for (int i = 0; i < segments.Length; i++)
            {
                segments[i] = new NodeLinePoint { line_key = qnl.key, segment_index = i };
                segments[i].SetSegment(qnl.pts[i], qnl.pts[i + 1]);
                bvh.AddObject(segments[i]);
            }
            line_segments[qnl.key] = segments;
            dirty_colors.Add(qnl.color);
        }

        void RemoveLine(int key)
        {
            QNoteLine old;
            if (!lines.TryGetValue(key, out old))
                return;
            lines.Remove(key);
            foreach (var seg in line_segments[key])
                bvh.RemoveObject(seg);
            line_segments.Remove(key);
            dirty_colors.Add(old.color);
        }

        /* rebuilds the mesh of each colour whose lines changed */
        void RefreshMeshes()
        {
            foreach (uint color in dirty_colors)
            {
                GameObject go;
                color_objects.TryGetValue(color, out go);
                // Each dirty colour's mesh is rebuilt from every line of that colour, not only
                // from the lines that changed.
                var same_color = new List<QNoteLine>();
                foreach (var qnl in lines.Values)
                    if (qnl.color == color)
                        same_color.Add(qnl);
                if (same_color.Count == 0)
                {
                    if (go != null)
                        Destroy(go);
                    color_objects.Remove(color);
                    continue;
                }
                // UInt32 indices are used because all lines of one colour share one mesh, which
                // can pass 65535 vertices (over 16384 segments).
                if (go == null)
                    color_objects[color] = go = CreateRendererLine(new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 }, QCommand.ColRGB(color),
                                                                   SceneLoader.Get<Model>().transform);
                // The renderer starts empty and MakeMesh clears the mesh, so the mesh holds only
                // the current lines.
                var renderer = new BrokenLineRenderer(go.GetComponent<MeshFilter>().sharedMesh);
                foreach (var qnl in same_color)
                    renderer.AddBrokenLine(qnl.pts, qnl.scale, -1);
                // Keeps the quads of zero-length segments, so a line with repeated points still
                // shows.
                renderer.MakeMesh(include_all_zero: true);
            }
            dirty_colors.Clear();
        }

        /* calls 'found' for every segment closer than 'radius' to 'center', with its squared distance */
        public void HoverOverSegments(Vector3d center, double radius, Action<NodeLinePoint, float> found)
        {
            // The search runs in float model coordinates.
            Vector3 c = center;
            float radius2 = (float)(radius * radius);
            bvh.LocateSelect(delegate (BVH.BVHNodeBase node)
            {
                // A segment lies inside its box, so a box at 'radius' or farther cannot hold a
                // match.
                if (node.bbox.SqrDistance(c) >= radius2)
                    return false;
                var nlp = node as NodeLinePoint;
                if (nlp != null)
                {
                    float d2 = nlp.SqrDistance(c);
                    // Strictly less, so a segment exactly at 'radius' is not reported.
                    if (d2 < radius2)
                        found(nlp, d2);
                }
                return true;
            });
        }

        /* is a note line closer than 'radius' to 'position'?  'target' is its closest point */
        public bool HoverOverNodeLine(Vector3d position, double radius, out Vector3d target)
        {
            NodeLinePoint best = null;
            // Infinity makes the first segment found always win.
            float best_d2 = float.PositiveInfinity;
            HoverOverSegments(position, radius, (nlp, d2) =>
            {
                if (d2 < best_d2)
                {
                    best_d2 = d2;
                    best = nlp;
                }
            });
            // target stays at 'position' when nothing is found.
            target = position;
            if (best == null)
                return false;
            best.GetSegment(out Vector3 p1, out Vector3 p2);
            Vector3 d = p2 - p1;
            float len2 = d.sqrMagnitude;
            // This is the same projection as BVHNodeSegment.SqrDistance, here keeping the point
            // instead of the distance.
            float t = len2 > 0f ? Mathf.Clamp01(Vector3.Dot((Vector3)position - p1, d) / len2) : 0f;
            target = p1 + t * d;
            return true;
        }
    }
}

/*
 * Erases stretches of existing note lines by sweeping a controller through them. Erase builds one
 * NoteEraser, starts it at once, and forwards drag, accept and cancel to it. Each Drag samples the
 * controller position and hovers a sphere over note segments. Every newly hit segment is added to
 * a highlight mesh parented under the model. Accept destroys the highlight, hides each touched
 * line and rebuilds it as separate lines from its untouched runs of segments. It then submits the
 * hide and add messages plus the erase marker as one note operation, while Cancel only destroys
 * the highlight object.
 */
using UnityEngine;
using System.Collections.Generic;

namespace VRSketch4
{
    public partial class T_Note
    {
        class NoteEraser : INoteRecorder
        {
            T_Note t_note;
            /// <summary>
            /// Each entry is a hit point on a line, kept in a set so a repeated hover over the same
            /// point registers once; Accept later reduces these entries to the endpoints of their
            /// segments.
            /// </summary>
            HashSet<NoteLines.NodeLinePoint> erase_segments;
            NoteLines.BrokenLineRenderer erase_renderer;
            GameObject go_erase;
            Dictionary<Vector3, int> vertices;

            /// <summary>
            /// Seconds of controller history kept; the oldest sample still inside this window sets
            /// how far back the swept sphere reaches.
            /// </summary>
            const float TIME_PAST = 0.5f;

            struct Vector3dTime
            {
                internal Vector3d v;
                internal BaroqueUI.Timed.Time t;
            }
            /// <summary>
            /// Samples are kept in time order: Drag enqueues at the back and drops expired ones
            /// from the front.
            /// </summary>
            Queue<Vector3dTime> queue_ctrl_position;

            PositionGetter pos_getter;

            public NoteEraser()
            {
                erase_segments = new HashSet<NoteLines.NodeLinePoint>();

                Mesh erase_mesh = new Mesh();
                erase_renderer = new NoteLines.BrokenLineRenderer(erase_mesh);

                vertices = new Dictionary<Vector3, int>();
                queue_ctrl_position = new Queue<Vector3dTime>();

                // The highlight starts hidden and is only shown once at least one segment has been
                // hit.
                go_erase = SceneLoader.Get<NoteLines>().CreateRendererLine(erase_mesh, NoteLines.DELETE_COLOR, 
                    SceneLoader.Get<Model>().transform);
                go_erase.SetActive(false);
            }

            public void StartRecording(T_Note t_note, Vector3 start_pt, Color color, PositionGetter pos_getter, bool draw_straight_lines)
            {
                this.t_note = t_note;
                this.pos_getter = pos_getter;
            }

            public void Cancel()
            {
                go_erase.DestroyGameObjectImmediate();
            }

            /// <summary>
            /// Hands out increasing indices to distinct points in first-seen order; asking again
            /// for an equal point returns its existing index.
            /// </summary>
            int GetVertexIndex(Vector3 pt)
            {
                int idx;
                if (!vertices.TryGetValue(pt, out idx))
                {
                    idx = vertices.Count;
                    vertices[pt] = idx;
                }
                return idx;
            }

            public void Drag(BaroqueUI.Controller follow_ctrl)
            {
                var note_lines = SceneLoader.Get<NoteLines>();

                Vector3d position = pos_getter(follow_ctrl);
                queue_ctrl_position.Enqueue(new Vector3dTime() { t = BaroqueUI.Timed.time, v = position });
                BaroqueUI.Timed.Time past_to_compare = BaroqueUI.Timed.time - TIME_PAST;
                // The sample just enqueued carries the current time, so it never counts as expired
                // and the queue cannot run empty here.
                while (queue_ctrl_position.Peek().t < past_to_compare)
                    queue_ctrl_position.Dequeue();
                Vector3d position_to_compare = queue_ctrl_position.Peek().v;
                double dist = Vector3d.Distance(position_to_compare, position);

                // hack to make it follow the line at least partially
                double radius = ToolBase.selection.DistanceVertexMin();
                Vector3d middle;
                if (dist <= radius)
                {
                    middle = position;
                }
                else
                {
                    // Stretches the sphere so it covers both the base radius around the current
                    // position and the older sample. Example: radius 1 and dist 5 give a lerp
                    // factor of 4*0.5/5 = 0.4, so middle sits 2 from the current position toward
                    // the old one. The new radius is 3, which reaches 1 beyond the current
                    // position and exactly to the old sample.
                    middle = Vector3d.LerpUnclamped(position, position_to_compare,
                        (dist - radius) * 0.5 / dist);
                    radius = (radius + dist) * 0.5;
                }

                // The callback runs for segments within the sphere; its distance argument is not
                // used.
                note_lines.HoverOverSegments(middle, radius, (NoteLines.NodeLinePoint nlp, float distance2) =>
                {
                    if (erase_segments.Add(nlp))
                    {
                        // First time we picked the line with this NodeLinePoint.
                        // (Note that if a different NodeLinePoint hits a slightly different segment of the
                        // same line, then it is considered as a second erase.)
                        // At this point record which NodeLinePoint is the first one.

                        if (!note_lines.FetchQNoteLine(nlp.line_key, out var qnl) ||
                            !nlp.TryGetSegmentIndexInside(qnl, out var segment_index))
                        {
                            erase_segments.Remove(nlp);  // cancel
                        }
                        else
                        {
                            // Only the hit segment of this line is added to the highlight, at the
                            // line's own scale.
                            erase_renderer.AddBrokenLine(qnl.pts, qnl.scale, segment_index);
                        }
                    }
                });

                // Rebuilt on every drag so the highlight grows as more segments are hit.
                if (!erase_renderer.IsEmpty)
                {
                    erase_renderer.MakeMesh(include_all_zero: false);
                    go_erase.SetActive(true);
                }

                // Uses the same center and radius as the hit test above.
                OverlaySphereAtRadius(middle, radius);
            }

            public void Accept()
            {
                // The highlight object is destroyed first, exactly as on cancel.
                Cancel();

                // grab all broken lines
                Dictionary<int, HashSet<SymEdge>> unique_edges = new Dictionary<int, HashSet<SymEdge>>();   //key -> unique edges

                foreach (NoteLines.NodeLinePoint nlp in erase_segments)
                {
                    if (!unique_edges.TryGetValue(nlp.line_key, out var hs))
                        hs = unique_edges[nlp.line_key] = new HashSet<SymEdge>();

                    // Hits are reduced to the endpoints of their segment so they can be matched
                    // against consecutive point pairs of the line below.
                    nlp.GetSegment(out var v1, out var v2);
                    hs.Add(new SymEdge(v1, v2));
                }

                var note_lines = SceneLoader.Get<NoteLines>();
                // For UNDO/REDO
                List<object> kmsgs = new List<object>();

                // create new lines and fill the gaps between them
                foreach (var kv in unique_edges)
                {
                    // A line that can no longer be fetched is skipped and produces no messages.
                    if (!note_lines.FetchQNoteLine(kv.Key, out var qnl))
                        continue;
                    note_lines.HideNoteLine(qnl);          // filter out note 
                    // Records the hiding of the original line for undo/redo, alongside the pieces
                    // added below.
                    kmsgs.Add(new KSetNote(kv.Key, 1, qnl.newlayer));

                    HashSet<SymEdge> selected_gaps = kv.Value;
                    Vector3[] old_pts = qnl.pts;
                    int start = -1;
                    // Opens a run at a point whose outgoing segment was not erased and closes it
                    // at the next point whose outgoing segment was erased, or at the last point.
                    // Example with points p0..p4 where only segment p1-p2 is erased: the run p0,p1
                    // closes at i=1. A new run opens at i=2 and closes at the last point, giving
                    // lines p0-p1 and p2-p3-p4.
                    for (int i = 0; i < old_pts.Length; i++)
                    {
                        bool was_visited;
                        if (i < old_pts.Length - 1)
                        {
                            SymEdge next_seg = new SymEdge(old_pts[i], old_pts[i + 1]);
                            was_visited = selected_gaps.Contains(next_seg);
                        }
                        else
                            was_visited = true;

                        if (was_visited)
                        {
                            if (start >= 0)
                            {
                                // create a partial line only if there is at least one segment
                                Vector3[] my_pts = new Vector3[i + 1 - start];
                                // Copies points start through i inclusive; because start was set
                                // at an earlier i, each new line has at least two points.
                                System.Array.Copy(old_pts, start, my_pts, 0, i + 1 - start);

                                var new_line = note_lines.AddNewNoteLine(
                                    color: qnl.color, pts: my_pts, newlayer: qnl.newlayer, scale: qnl.scale);
                                kmsgs.Add(new KSetNote(new_line));
                                start = -1;
                            }
                        }
                        else
                        {
                            if (start < 0)
                                start = i;
                        }
                    }
                }

                // No fetchable line was hit, so no operation is executed.
                if (kmsgs.Count == 0)
                    return;
                // The erase marker is appended after all note messages.
                kmsgs.Add(t_note.apply_erase_note);

                // Execute
                t_note.ExecuteNoteOperation(kmsgs);
            }
        }
        /// <summary>
        /// Wraps a single NoteEraser started at construction with a fixed start point, a fixed
        /// color and straight lines off, none of which the eraser's StartRecording stores.
        /// </summary>
        public class Erase
        {
            NoteEraser note_eraser;
            public Erase()
            {
                note_eraser = new NoteEraser();
                note_eraser.StartRecording(FindTool<T_Note>(), Vector3.zero, Color.white,
                    new PositionGetter(GetPos), false);
            }

            public void HandleDrag(BaroqueUI.Controller follow_ctrl)
            {
                note_eraser.Drag(follow_ctrl);
            }

            public void Accept()
            {
                note_eraser.Accept();
            }

            public void Cancel()
            {
                note_eraser.Cancel();
            }
        }

    }
}

using BaroqueUI;
using BVH;
using System.Collections.Generic;
using UnityEngine;
using VRSketch4;

namespace VRSketchCloud
{
	// Container class for note support in the cloud
	public static class CloudNote
	{
		/*----------------------------------------------------------------------------------
		 * 
		 * This module deals with updates to the BVH trees that contain the note edges,
		 * one tree per color.  The resulting mesh is rebuilt and drawn by
		 * "DrawEdgeCollection".
		 *
		 *----------------------------------------------------------------------------------*/

		private class NoteEdge : NoteLines.BVHNodeSegment
		{
			// A node containing one edge.
			internal float scale_adjustment;
		}

		///----------------------------------------------------------------------------------
		///  class NoteEdgeCollection
		///----------------------------------------------------------------------------------

		/// <summary>
		/// Store a collection of multiple edges that all have the same color.  call 
		/// AddEdge() to add a single edge, RemoveEdge() to remove one, or ClearAllNotes() 
		/// to remove all.  
		/// </summary>
		private class NoteEdgeCollection : MonoBehaviour
		{
			/// <summary>
			/// Filled in when the collection is created, so every edge of one color shares one
			/// material.
			/// </summary>
			public Material edgeMaterial;       // Note material for this color, set in GetInstancedEdges()
			public Color color;                 // color of the lines;
			public Mesh edgesMesh;
			public bool recomputeMesh;          // Recompute the mesh for changes

			private void Start()
			{
				// Registered once per component; each camera then draws this collection through
				// DrawEdgeCollection.
				DrawMeshCamera.AddDrawMeshes(DrawEdgeCollection);
			}

			// A single instance for all notes of the given color.
			private BVH.BVH bvh_tree = new BVH.BVH();

			public void ClearAllNotes()
			{
				// Replacing the tree drops every edge at once; the flag makes the next draw
				// rebuild, and with no edges the mesh is then destroyed.
				bvh_tree = new BVH.BVH();
				recomputeMesh = true;
			}

			private static Vector3 GetOrthogonal(Vector3 dir0)
			{
				// A vector orthogonal to dir0
				if (Mathf.Abs(dir0.y) > Mathf.Abs(dir0.x) + Mathf.Abs(dir0.z))
					return new Vector3(dir0.y, -dir0.x, 0);
				else
					return new Vector3(dir0.z, 0, -dir0.x);
			}

			private void DrawEdgeCollection(Camera camera)
			{
				// The mesh is rebuilt from every edge in the tree, not patched, so one added or
				// removed edge costs a full rebuild.
				if (recomputeMesh)
				{
					if (edgesMesh == null)
						edgesMesh = new Mesh();

					NoteLines.BrokenLineRenderer brender = new NoteLines.BrokenLineRenderer(edgesMesh);
					Vector3[] single_segment = new Vector3[2];
					// Returning true for a non-edge node lets the walk go into it; an edge node
					// ends its branch.
					bvh_tree.LocateSelect(delegate (BVHNodeBase node_base)
					{
						NoteEdge node_edge = node_base as NoteEdge;
						if (node_edge != null)
						{
							node_edge.GetSegment(out single_segment[0], out single_segment[1]);
							brender.AddBrokenLine(single_segment, node_edge.scale_adjustment, -1);
							return false;
						}
						return true;
					});
					// With no edges left the mesh is destroyed and set to null, so nothing is
					// drawn; a later rebuild creates a new one.
					if (brender.IsEmpty)
					{
						DestroyExtensions.DestroyMesh(edgesMesh);
						edgesMesh = null;
					}
					else
						brender.MakeMesh(true);
				}

				if (edgesMesh != null)
				{
					Model model = SceneLoader.Get<Model>();
					Graphics.DrawMesh(edgesMesh, model.transform.localToWorldMatrix, edgeMaterial, 0, camera, 0, null, false, false, false);
				}
			}

			public void AddEdge(Vector3 p1, Vector3 p2, float scale_adjustment)
			{
				// Add edges defined by the two points p1/p2.
				NoteEdge node_edge = new NoteEdge
				{
					scale_adjustment = scale_adjustment,
				};

				// Each flag records whether p1 holds the larger coordinate on that axis, and the
				// box is stored as min corner then max corner. Example: p1=(2,0,5), p2=(1,3,5)
				// gives x true, y false, z false (ties count as false), so the box runs from
				// (1,0,5) to (2,3,5).
				node_edge.pt1_x_max = (p1.x > p2.x);
				node_edge.pt1_y_max = (p1.y > p2.y);
				node_edge.pt1_z_max = (p1.z > p2.z);
				node_edge.bbox = new BBox(
					new Vector3((node_edge.pt1_x_max ? p2.x : p1.x), (node_edge.pt1_y_max ? p2.y : p1.y), (node_edge.pt1_z_max ? p2.z : p1.z)),
					new Vector3((node_edge.pt1_x_max ? p1.x : p2.x), (node_edge.pt1_y_max ? p1.y : p2.y), (node_edge.pt1_z_max ? p1.z : p2.z)));

				bvh_tree.AddObject(node_edge);
				recomputeMesh = true;
			}

			public void RemoveEdge(Vector3 pp1, Vector3 pp2)
			{
				BBox look_bbox = BBox.Union(pp1, pp2);
				NoteEdge found_node_edge = null;
				bvh_tree.LocateSelect(delegate (BVHNodeBase node_base)
				{
					if (node_base is NoteEdge)
					{
						// Looking for an edge that exactly matches the given points
						((NoteEdge)node_base).GetSegment(out Vector3 p_bvh1, out Vector3 p_bvh2);
						// Matching is by exact float equality and in order: a segment given as
						// (pp2, pp1) is not found. If several edges match, only one is removed per
						// call.
						if ((p_bvh1 == pp1) && (p_bvh2 == pp2))
							found_node_edge = (NoteEdge)node_base;
						return false;
					}
					// Only subtrees whose box contains the whole target segment can hold it, so
					// other branches are skipped.
					return node_base.bbox.Contains(look_bbox);
				});
				if (found_node_edge != null)
				{
					bvh_tree.RemoveObject(found_node_edge);
					recomputeMesh = true;
				}
			}

			public struct RecEdge
			{
				internal Vector3 p1, p2;
				internal float scale_adj;
			}

			/// <summary>
			/// Squared lower bound on the distance from f_position to the node. For an edge, both
			/// the box distance and the distance to the infinite line are lower bounds, so the
			/// larger one is kept. Example: segment (0,0,0)-(1,0,0) and position (3,1,0) give 5
			/// from the box and 1 from the line, so 5 is returned.
			/// </summary>
			private static float _Distance2(BVHNodeBase node_base, Vector3 f_position)
			{
				float flen2 = node_base.bbox.SqrDistance(f_position);
				NoteEdge node_edge = node_base as NoteEdge;
				if (node_edge != null)
				{
					node_edge.GetSegment(out Vector3 pp1, out Vector3 pp2);
					float plen2 = Vector3.ProjectOnPlane(f_position - pp1, pp2 - pp1).sqrMagnitude;
					flen2 = Mathf.Max(flen2, plen2);
				}
				return flen2;
			}

			public RecEdge[] RemoveEdges(Vector3 position, double distance_max)
			{
				// Find edges close to the given position
				List<NoteEdge>
					removes = null;
				// Squared distances are compared, so no square roots are taken: a distance_max of
				// 0.02 becomes 0.0004.
				float distance_max_2 = (float)(distance_max * distance_max);
				bvh_tree.LocateSelect(delegate (BVHNodeBase node_base)
				{
					// Select/reject the tested node.
					float flen2 = _Distance2(node_base, position);
					// Nodes whose bound reaches the limit are pruned together with everything
					// under them.
					if (flen2 >= distance_max_2)
						return false;
					if (!(node_base is NoteEdge))
						return true;
					if (removes == null)
						removes = new List<NoteEdge>();
					// Edges are only collected here and removed after the walk, so the tree does
					// not change while it is being walked.
					removes.Add((NoteEdge)node_base);
					return false;
				});
				// Null, not an empty array, means nothing was within range; callers test for null.
				if (removes == null)
					return null;
				RecEdge[] ret = new RecEdge[removes.Count];
				int edge_next = 0;
				recomputeMesh = true;
				foreach (NoteEdge node_edge in removes)
				{
					node_edge.GetSegment(out ret[edge_next].p1, out ret[edge_next].p2);
					ret[edge_next].scale_adj = node_edge.scale_adjustment;
					++edge_next;
					bvh_tree.RemoveObject(node_edge);
				}
				return ret;
			}
		}

		// A singleton class containing the multiple NoteEdgeCollections, one per color.
		// instances are created as necessary.
		private static Dictionary<Color, NoteEdgeCollection> note_edges;
		/// <summary>
		/// Collections are created on first use for each color, one GameObject each, and are looked
		/// up by exact Color equality.
		/// </summary>
		private static NoteEdgeCollection GetInstancedEdges(Color col)
		{
			// Returns the instanced set of note edges
			if (note_edges == null)
				note_edges = new Dictionary<Color, NoteEdgeCollection>();

			if (!note_edges.TryGetValue(col, out NoteEdgeCollection edge_coll))
			{
				// 1. Add the new GameObject as a Model structure please
				GameObject note_obj = SceneLoader.Get<Model>().NewGameObjStructure(col.ToString(), null);
				edge_coll = note_obj.AddComponent<NoteEdgeCollection>();

				// 2. Set the component variables
				edge_coll.edgeMaterial = SceneLoader.Get<NoteLines>().GetNoteMaterial(col);
				edge_coll.color = col;
				note_edges[col] = edge_coll;
			}
			return edge_coll;
		}

		// This clears the state of all notes - no individual message will be sent to remove
		// this state on the receiving side.  It is used when we decide to ignore prior state.
		public static void ClearAllNotes()
		{
			if (note_edges == null)
				return;
			foreach (NoteEdgeCollection edge_coll in note_edges.Values)
				edge_coll.ClearAllNotes();
		}

		/*----------------------------------------------------------------------------------
		 * 
		 * Executing and handling commands
		 *
		 *----------------------------------------------------------------------------------*/

		[System.Serializable]
		public class CNote
		{
			public string cmd = "note";
			public uint col;
			public float[] f;

			/// <summary>
			/// The wire format swaps y and z, and MessageNote swaps them back. A delete carries 6
			/// floats and no scale; an add carries 7.
			/// </summary>
			public CNote(Color color, Vector3 p1, Vector3 p2, float scale_adjustment, bool delete = false)
			{
				col = KApplyGeometry.ColRGB(color);
				if (delete)
				{
					cmd = "note_del";
					f = new float[] {
								p1.x, p1.z, p1.y,
								p2.x, p2.z, p2.y,
							};
					return;
				}
				f = new float[] {
						p1.x, p1.z, p1.y,
						p2.x, p2.z, p2.y,
						scale_adjustment,
					};
			}
		}

		// Send a single note operation to the cloud.
		private static void Execute(CNote note)
		{
			List<object> operations = new List<object>();
			operations.Add(note);
			Execute(operations);
		}

		// Send a list of note operations to the cloud.
		private static void Execute(List<object> operations)
		{
			SceneLoader.Get<NetworkConn>().CloudExecuteOperations(operations);
		}

		public static void MessageNote(SCommand command)
		{
			NoteEdgeCollection edge_coll = GetInstancedEdges(QCommand.ColRGB(command.col));
			// Undoes the y/z swap done in CNote.
			Vector3 pp1 = new Vector3(command.f[0], command.f[2], command.f[1]);
			Vector3 pp2 = new Vector3(command.f[3], command.f[5], command.f[4]);
			// A message with only 6 floats, such as a delete, gets scale 0.
			float scale_adjustment = ((command.f.Length > 6) ? command.f[6] : 0);
			if (command.cmd == "note_del")
				edge_coll.RemoveEdge(pp1, pp2);
			else
				edge_coll.AddEdge(pp1, pp2, scale_adjustment);
		}


		///----------------------------------------------------------------------------------
		///  class NoteRecorder
		///----------------------------------------------------------------------------------

		public class NoteRecorder : T_Note.INoteRecorder
		{
			// Note: not a singleton at moment
			const float RECORD_FREQUENCY_HZ = 50f;
			const float RECORD_INTERVAL_DISTANCE = 0.0005f;
			NoteEdgeCollection edge_coll;
			List<Vector3> recorded_points;
			Timed.Time next_update;
			T_Note.PositionGetter pos_getter;

			public void StartRecording(T_Note t_note, Vector3 start_pt, Color color, T_Note.PositionGetter pos_getter, bool draw_straight_lines)
			{
				edge_coll = GetInstancedEdges(color);
				recorded_points = new List<Vector3>() { start_pt };
				// At 50 Hz a new point is taken at most every 0.02 s.
				next_update = Timed.time + 1f / RECORD_FREQUENCY_HZ;
				this.pos_getter = pos_getter;
			}

			public void Cancel()
			{
				// Remove the recorded edges, last first, and send one removal per edge.
				List<object> notes = new List<object>();
				// Edge i joins points i and i+1. With only the start point the loop does not run,
				// and an empty operation list is still sent.
				for (int i = recorded_points.Count - 2; i >= 0; --i)
				{
					Vector3 pp1 = recorded_points[i];
					Vector3 pp2 = recorded_points[i + 1];
					edge_coll.RemoveEdge(pp1, pp2);
					notes.Add(new CNote(edge_coll.color, pp1, pp2, 0f, true));
				}
				Execute(notes);
			}

			public void Drag(BaroqueUI.Controller follow_ctrl)
			{
				// Update the currently stored shape
				if (Timed.time <= next_update)
					return;
				Vector3d nextpt_vw = pos_getter(follow_ctrl);
				Vector3 nextpt3 = (Vector3)nextpt_vw;

				Vector3 curpt3 = recorded_points[recorded_points.Count - 1];

				// The model-space distance times the model's y scale gives the world distance, so
				// with a scale of 2 points must be at least 0.00025 model units apart.
				if (Vector3.Distance(curpt3, nextpt3) * SceneLoader.Get<Model>().transform.lossyScale.y < RECORD_INTERVAL_DISTANCE)
					return;

				recorded_points.Add(nextpt3);

				float scale_adjustment = NoteLines.CurrentNoteScale;

				edge_coll.AddEdge(curpt3, nextpt3, scale_adjustment);
				// Each edge is sent as soon as it is added, and Cancel sends one removal per edge
				// later.
				Execute(new CNote(edge_coll.color, curpt3, nextpt3, scale_adjustment));
				next_update = Timed.time + 1f / RECORD_FREQUENCY_HZ;
			}

			public void Accept()
			{
			}
		}


		///----------------------------------------------------------------------------------
		///  class NoteEraser
		///----------------------------------------------------------------------------------
		/// <summary>
		/// This implements the  mechanism used to remove individual edges from the BVH tree
		/// as the user 'erases' sections of the model.
		/// </summary>
		public class NoteEraser : T_Note.INoteRecorder
		{
			// Remove edges from the note edge structure as the user drags the erase command
			// over the model.
			//
			// The query distance is the minimum selection distance, widened by how far the
			// controller moved during the last TIME_PAST seconds, so that edges along the
			// recent path of the controller are removed too.

			private Dictionary<NoteEdgeCollection, List<NoteEdgeCollection.RecEdge>> old_edges_by_color;

			// Recent controller positions with the time they were recorded, kept for TIME_PAST seconds.
			private Queue<Vector3dTime> queue_ctrl_position;
			struct Vector3dTime
			{
				internal Vector3d v;
				internal Timed.Time t;
			}
			const float TIME_PAST = 0.5f;

			private T_Note.PositionGetter pos_getter;

			public void StartRecording(T_Note t_note, Vector3 start_pt, Color color, T_Note.PositionGetter pos_getter, bool draw_straight_lines)
			{
				old_edges_by_color = new Dictionary<NoteEdgeCollection, List<NoteEdgeCollection.RecEdge>>();
				queue_ctrl_position = new Queue<Vector3dTime>();
				this.pos_getter = pos_getter;
			}

			public void Cancel()
			{
				// The erase command is cancelled: put the erased notes back and send them
				// again.
				List<object> operations = new List<object>();

				foreach (var kvp in old_edges_by_color)
				{
					foreach (NoteEdgeCollection.RecEdge kv in kvp.Value)
					{
						kvp.Key.AddEdge(kv.p1, kv.p2, kv.scale_adj);
						operations.Add(new CNote(kvp.Key.color, kv.p1, kv.p2, kv.scale_adj));
					}
				}
				Execute(operations);
			}

			public void Drag(BaroqueUI.Controller follow_ctrl)
			{
				// As we might have often have to search multiple multi-colored
				// note edge collections we first decide how big the radius of
				// the erase spherical region should be.

				// Remember the current position and drop the ones older than TIME_PAST.
				Vector3d nextpt_vw = pos_getter(follow_ctrl);
				queue_ctrl_position.Enqueue(new Vector3dTime {
					t = Timed.time,
					v = nextpt_vw,
				});
				Timed.Time time_past = Timed.time - TIME_PAST;
				// The entry just queued has time Timed.time, which is never older than time_past,
				// so Peek never runs on an empty queue.
				while (queue_ctrl_position.Peek().t < time_past)
					queue_ctrl_position.Dequeue();
				Vector3d remembered_pt_vw = queue_ctrl_position.Peek().v;

				Selection selection = SceneLoader.Get<Selection>();
				double dist_diff = Vector3d.Distance(remembered_pt_vw, nextpt_vw);
				double dist_selectmin = selection.DistanceVertexMin();
				Vector3d query_pt_vw;
				if (dist_diff <= dist_selectmin)
				{
					query_pt_vw = nextpt_vw;
				}
				else
				{
					// The sphere is moved back toward the older point and grown so that it reaches
					// it. Example: minimum 0.01 and movement 0.05 give a factor of 0.4, so the
					// center sits 0.02 behind the controller with radius 0.03.
					query_pt_vw = Vector3d.LerpUnclamped(nextpt_vw, remembered_pt_vw, (dist_diff - dist_selectmin) * 0.5 / dist_diff);
					dist_selectmin = (dist_diff + dist_selectmin) * 0.5;
				}

				if (note_edges != null)
				{
					foreach (NoteEdgeCollection edge_coll in note_edges.Values)
					{
						NoteEdgeCollection.RecEdge[] rec_edges = edge_coll.RemoveEdges((Vector3)query_pt_vw, dist_selectmin);
						if (rec_edges != null)
						{
							// Erased edges are kept per collection so that Cancel can add them
							// back and send them again.
							if (!old_edges_by_color.TryGetValue(edge_coll, out List<NoteEdgeCollection.RecEdge> colli_edges))
								colli_edges = old_edges_by_color[edge_coll] = new List<NoteEdgeCollection.RecEdge>();
							colli_edges.AddRange(rec_edges);

							// Send database modification messages to other clients
							List<object> operations = new List<object>();
							foreach (NoteEdgeCollection.RecEdge kv in rec_edges)
								operations.Add(new CNote(edge_coll.color, kv.p1, kv.p2, 0f, true));
							Execute(operations);
						}
					}
				}

				ToolBase.OverlaySphereAtRadius(query_pt_vw, dist_selectmin);
			}

			public void Accept()
			{
			}
		}
	}
}

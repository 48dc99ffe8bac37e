/*
 * Offsets a planar polyline or closed loop sideways within its plane and adds the offset edges;
 * the source is a selected face's boundary or a path of selected coplanar edges. Hover fills
 * s_vertices, s_vertices_plane and s_closed_loop through ComputeSelection, then picks the edge
 * nearest the controller and the foot start_point on it. A press calls StartOffset, which fixes
 * move_line perpendicular to that edge. Each drag frame measures a signed distance along
 * move_line, or uses a typed fixed_distance, and rebuilds new_vertices. HandleAccept turns these
 * into edge-adding operations followed by the prebuilt apply_offset operation.
 */
using BaroqueUI;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using VRSketch4.AffineSpace;

namespace VRSketch4 {

	public class T_Offset : ToolBase {

		public Material newSegmentMat;
		public Material lineToEdgeMat;
		public Material lineToLineMat;

		private List<Vector3d> s_vertices;
		private AffineSpace.Plane s_vertices_plane;
		private bool s_closed_loop;
		private Vector3d s_ctrl_position;

		private Vector3d start_point;    // start point of the moving line
		private List<Vector3d> new_vertices;
		private Line move_line;      // line along which we move, perpendicular to the edge at [start_point] inside s_vertices_plane
		private IgnoreSnaps ignore_snaps;
		private double current_distance = 0;
		private double fixed_distance = 0;

		private KApplyGeometry apply_offset;

		private static O_Pointer cantDoThat { get { return selection.cantUseToolPrefab; } }

		protected override bool HandleHover(BaroqueUI.Controller ctrl) {
			// Cleared first so that a hover which finds nothing to offset leaves s_vertices null
			// and falls through to the plain pointer branch.
			s_vertices = null;

			string cant_doit = ComputeSelection(ctrl);
			if (cant_doit != null) {
				CustomHint(ctrl, cant_doit);
				OverlayPointer(GetPos(ctrl), GetRot(ctrl), cantDoThat);
				return false;
			}
			Vector3d edge_dir = Vector3d.zero;
			if (s_vertices != null) {
				SymEdge closest_edge = ClosestEdge(s_ctrl_position);
				edge_dir = closest_edge.v2 - closest_edge.v1;
				// Foot of the perpendicular from the controller onto the edge's line; if it lies
				// outside the segment (beyond EPSILON), there is nothing to offset this frame.
				start_point = Vector3d.Project(s_ctrl_position - closest_edge.v1, edge_dir) + closest_edge.v1;
				if (!start_point.IsBetweenPoints(closest_edge.v1, closest_edge.v2, EPSILON))
					s_vertices = null;
			}
			if (s_vertices != null)
			{
				OverlayPointer(s_ctrl_position, GetRotConstrained(ctrl, s_vertices_plane));
				Vector3d end_point = s_vertices_plane.ProjectPointInside(s_ctrl_position);
				OverlayEdge(s_ctrl_position, end_point, lineToLineMat);
				OverlayEdge(end_point, start_point, lineToEdgeMat);
				OverlayPointer(start_point, Quaternion.identity,
					selection.verySmallSpherePrefab, lineToEdgeMat);

				if (PressDown(ctrl)) {
					StartOffset(edge_dir);
					return true;
				}
			}
			else {
				OverlayPointer(GetPos(ctrl), GetRot(ctrl));
			}
			return false;

		}

		/// <summary>
		/// Uses the face's whole boundary loop as a closed polygon; when face_snapped, the snapped
		/// point on the face replaces the raw controller position.
		/// </summary>
		void FoundSelectionFace(BaroqueUI.Controller ctrl, Selection.SelectOnFace closest_face, bool face_snapped)
		{
			FaceDefinition face = closest_face.face;
			var v = face.loop.EnumVertices();
			s_vertices = new List<Vector3d>(v);
			s_vertices_plane = face.plane;
			s_closed_loop = true;
			s_ctrl_position = face_snapped ? closest_face.GetPoint() : GetPos(ctrl);
			CustomHintSticky(ctrl, closest_face, "offset");
			FlashFlat(ctrl, closest_face, Selection.ADD_COLOR);
		}

		/// <summary>
		/// Returns an error hint, or null on success; null also covers finding nothing usable, with
		/// s_vertices left null. An explicit selection takes priority over whatever face is nearest
		/// the controller.
		/// </summary>
		string ComputeSelection(BaroqueUI.Controller ctrl)
		{
			if (selection.HasSelection()) {
				Selection.SelectOnFace closest_face = null;
				List<SymEdge> edges_on_face = new List<SymEdge>();
				foreach (var sel in selection.currently_selected) {
					if (sel is Selection.SelectOnFace) {
						if (closest_face == null)
							closest_face = (Selection.SelectOnFace)sel;
						else
							return "must select one face, or several edges";
					}
					else if (sel is Selection.SelectAlongEdge) {
						edges_on_face.Add(((Selection.SelectAlongEdge)sel).AsEdge());
					}
					else {
						return "can't offset" + sel.GetText(" ");
					}
				}
				// A face plus edges is accepted only if every edge lies on that face; the edges
				// are then ignored and the face loop is used.
				if (closest_face != null) {
					foreach (var sym_edge in edges_on_face) {
						if (!closest_face.face.ContainsEdge(sym_edge))
							return "must select one face, or several edges";
					}
					FoundSelectionFace(ctrl, closest_face, false);
					return null;
				}

				/* else, we have one or more edges selected */
				var vec_on_edges = new List<Vector3d>();
				foreach (var sym_edge in edges_on_face) {
					vec_on_edges.Add(sym_edge.v1);
					vec_on_edges.Add(sym_edge.v2);
				}
				var aff_vec_on_edges = AffineSubspace.UnionOfPoints(vec_on_edges);
				if (aff_vec_on_edges != null) {
					// Dimension 2 means the edge endpoints span exactly one plane; collinear edges
					// (dimension 1) give no plane to offset in.
					switch (aff_vec_on_edges.Dimension()) {
					case 3:
						return "selected edges are not coplanar";
					case 2:
						break;   /* continue */
					default:
						return "must select one face, or several edges";
					}
					if (!ReorderSimplyConnected(edges_on_face))
						return "selected edges must form a path";

					// Chains the ordered edges into vertices v1, v2, v2...; if the path returns to
					// its first vertex, the duplicate endpoint is dropped and the path is treated
					// as closed.
					s_vertices = new List<Vector3d>() { edges_on_face[0].v1 };
					foreach (var sym_edge in edges_on_face)
						s_vertices.Add(sym_edge.v2);
					s_closed_loop = false;
					if (s_vertices.Last() == s_vertices[0]) {
						s_vertices.Pop();
						s_closed_loop = true;
					}
					s_vertices_plane = (AffineSpace.Plane)aff_vec_on_edges;
					s_ctrl_position = GetPos(ctrl);
					return null;
				}
			}

			// Without a usable explicit selection, the nearest face under the controller is used.
			var closest = ToolBase.FindClosest(ctrl, 35);
			AlignmentHapticFeedback(closest, ctrl, true, 0);
			if (closest is Selection.SelectOnFace)
				FoundSelectionFace(ctrl, (Selection.SelectOnFace)closest, true);
			else if (closest is Selection.SelectGroup)
				return "can't offset" + closest.GetText(" ");

			return null;
		}

		/// <summary>
		/// Reorders and flips edges in place so each edge's v1 equals the previous edge's v2,
		/// growing greedily from edges[0]. When nothing attaches at the tail, the built prefix is
		/// reversed once (each edge flipped, order reversed) so growth continues from the other
		/// end; a second dead end returns false. Example: [(B,C),(A,B),(C,D)] becomes
		/// [(B,C),(C,D),(A,B)], stalls at D, reverses to [(D,C),(C,B),(A,B)], then flips the last
		/// to (B,A), giving D-C-B-A.
		/// </summary>
		bool ReorderSimplyConnected(List<SymEdge> edges, int j=1, bool swapped=false)
		{
			while (j < edges.Count) {
				Vector3d key = edges[j - 1].v2;
				int insert_edge = -1;
				for (int i = j; i < edges.Count; i++) {
					if (edges[i].v1 == key) {
						insert_edge = i;
						break;
					}
					if ((edges[i].v2 == key)) {
						edges[i] = new SymEdge(edges[i].v2, edges[i].v1);
						insert_edge = i;
						break;
					}
				}
				if (insert_edge >= 0) {
					SymEdge x = edges[j];
					edges[j] = edges[insert_edge];
					edges[insert_edge] = x;
					j++;
				}
				else {
					if (swapped)
						return false;
					for (int k = 0; k < j; k++)     /* swap that part */
						edges[k] = new SymEdge(edges[k].v2, edges[k].v1);
					for (int i = 0; i < j - 1 - i; i++) {
						SymEdge x = edges[i];
						edges[i] = edges[j - 1 - i];
						edges[j - 1 - i] = x;
					}
					return ReorderSimplyConnected(edges, j, swapped: true);
				}
			}
			return true;
		}

		/// <summary>
		/// Walks consecutive pairs (previous, v), starting with the closing pair (last, first) for
		/// a closed loop but skipping it for an open path, and keeps the pair with the smallest
		/// DistanceToSegment2. The edge keeps the vertex order, which fixes the sign of the offset
		/// normal.
		/// </summary>
		SymEdge ClosestEdge(Vector3d target_point)
		{
			double closest_distance = double.PositiveInfinity;
			SymEdge result = new SymEdge();
			Vector3d previous_vertex = s_vertices.Last();
			bool to_skip = !s_closed_loop;
			foreach (Vector3d v in s_vertices) {
				if (!to_skip) {
					var dist = target_point.DistanceToSegment2(previous_vertex, v);
					if (dist < closest_distance) {
						result = new SymEdge(previous_vertex, v);
						closest_distance = dist;
					}
				}
				else
					to_skip = false;
				previous_vertex = v;
			}
			return result;
		}

		void StartOffset(Vector3d edge_dir)
		{
			// The axis is edge direction cross plane normal, the same product used per edge in
			// HandleDrag, so a positive distance moves vertices the way the axis points.
			move_line = new Line(start_point, Vector3d.Cross(edge_dir, s_vertices_plane.normal).normalized);
			// The plane through start_point with the move axis as normal contains the picked
			// edge's line.
			ignore_snaps = IgnoreSnaps.InSubspace(
				AffineSpace.Plane.FromPointAndNormal(start_point, move_line.axis));
			new_vertices = null;
			current_distance = fixed_distance = 0;
			StartListening(OnNumbersRecognized);
		}

		void OnNumbersRecognized(char operation, double value1)
		{
			// A nonzero fixed_distance overrides the dragged distance in HandleDrag.
			RecognizeNumbers.Apply(operation, current_distance, value1, out fixed_distance);
		}

		protected override void HandleDrag(BaroqueUI.Controller follow_ctrl, BaroqueUI.Controller other_ctrl = null)
		{
			AddOtherInputPoints(other_ctrl);

			var closest = FindClosest(follow_ctrl, 80);
			var autoadj = new AdjustOpt() { max_inputpoints = 1, follow_ctrl = follow_ctrl, ignore_snaps = ignore_snaps };
			var at = AutoAdjustStart(ref closest, autoadj);
			// Centimetre rounding applies only while no distance is typed and the snap subspace
			// contains the whole move line; the rounded point then replaces the snap target.
			if (fixed_distance == 0 && at.subspace.Contains(move_line)) {
				var dist = Vector3d.Dot(move_line.axis, closest.GetPoint() - start_point);
				if (TryRoundDistanceToCmScale(ref dist)) {
					Vector3d p = start_point + dist * move_line.axis;
					closest.Adjust(p);
					at.subspace = new SinglePoint(p);
				}
			}
			AutoAdjustDone(closest, at);

			CustomHintAndInputPoint(follow_ctrl, closest);

			double distance;

			if (fixed_distance == 0) {
				OverlayPointer(start_point, Quaternion.identity,
					selection.verySmallSpherePrefab, lineToEdgeMat);
				closest.FlashSnatchIcon(includes_void: true);
				Vector3d pt = closest.GetPoint();
				// The dragged point is projected onto the plane and then onto move_line; its
				// signed coordinate along the axis from start_point is the offset distance.
				pt = s_vertices_plane.ProjectPointInside(pt);
				OverlayEdge(closest.GetPoint(), pt, lineToLineMat);
				Vector3d pt2 = move_line.ProjectPointInside(pt);
				OverlayEdge(pt, pt2, lineToLineMat);
				distance = Vector3d.Dot(move_line.axis, pt2 - start_point);
			}
			else {
				// A typed distance takes its sign from the side of start_point, along the axis,
				// that the controller is on.
				distance = Vector3d.Dot(move_line.axis, closest.GetPoint() - start_point) >= 0 ? fixed_distance : -fixed_distance;
			}
			Vector3d v1 = start_point;
			Vector3d v2 = start_point + distance * move_line.axis;
			OverlayEdge(v1, v2, lineToEdgeMat);
			current_distance = OverlayDistanceKeypad(
					other_ctrl, v1, v2, fixed_distance != 0, OnNumbersRecognized);

			/* compute new_vertices */
			new_vertices = new List<Vector3d>();
			// On an open path, segment_start equals segment_end on the first step and next_end
			// equals segment_end on the last, so the zero normal is replaced by the other. A
			// closed loop wraps through indices Count-1 and 0.
			Vector3d segment_start = s_vertices[s_closed_loop ? s_vertices.Count - 1 : 0];
			Vector3d segment_end = s_vertices[0];
			for (int i = 1; i <= s_vertices.Count; i++) {
				Vector3d next_end = s_vertices[i < s_vertices.Count ? i : (s_closed_loop ? 0 : i - 1)];
				Vector3d normal1 = Vector3d.Cross(segment_end - segment_start, s_vertices_plane.normal);
				Vector3d normal2 = Vector3d.Cross(next_end - segment_end, s_vertices_plane.normal);
				if (normal1 == Vector3d.zero)
					normal1 = normal2;
				if (normal2 == Vector3d.zero)
					normal2 = normal1;
				normal1 = normal1.normalized;
				normal2 = normal2.normalized;
				// Scales the sum of the two unit edge normals so its projection on each normal
				// equals distance, keeping both adjacent offset edges at that distance. At a right
				// angle n1+n2=(1,1) and ps=1, giving (d,d); on a straight run ps=2, giving d along
				// the normal. When ps is at most EPSILON, the sum stays unscaled.
				Vector3d change = normal1 + normal2;
				double ps = Vector3d.Dot(change, normal1);
				if (ps > EPSILON)
					change *= distance / ps;
				new_vertices.Add(segment_end + change);
				segment_start = segment_end;
				segment_end = next_end;
			}
			/* OverlayEdge()s */
			segment_end = new_vertices.Last();
			// The closing edge from the last new vertex back to the first is drawn only for a
			// closed loop.
			bool to_skip = !s_closed_loop;
			foreach (Vector3d v in new_vertices) {
				if (!to_skip)
					OverlayEdge(segment_end, v, newSegmentMat, THICK_LINE);
				else
					to_skip = false;
				segment_end = v;
			}
		}

		protected override void HandleAccept()
		{
			// new_vertices stays null until a drag frame has run since StartOffset.
			if (new_vertices == null)
				return;
			var operations = new List<object>();
			Vector3d segment_start = new_vertices.Last();
			bool to_skip = !s_closed_loop;
			foreach (Vector3d v in new_vertices) {
				if (!to_skip) {
					operations.Add(new T_Pencil.KAddEdge {
						v1 = KApplyGeometry.Vec3a(segment_start),
						v2 = KApplyGeometry.Vec3a(v) });
					OverlayEdge(segment_start, v);
				}
				else
					to_skip = false;
				segment_start = v;
			}
			// apply_offset is appended after all edge additions, so it is last in the batch.
			operations.Add(apply_offset);
			ExecuteOp.ExecuteOperations(operations);
		}

		protected override void InitializeTool()
		{
			apply_offset = KApplyGeometry.Prebuild("Offset", GetToolPrefab());
		}

		public override IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl) {
			var l = new List<PopupMenuItem>();
			l.Add(DistanceMenuItem("set distance...", ctrl, current_distance, OnNumbersRecognized));
			return l;
		}

	}

}

/*
 * Draws straight edges: a press starts from the snapped point under the controller, dragging picks
 * a snapped end point, optionally at a typed length, and accepting sends an edge-adding operation
 * followed by the prebuilt apply_line operation. After an accept, ContinueDragAfterAccept restarts
 * the stroke from the end point so consecutive lines form a chain, unless both ends lie on one
 * existing edge. The static got_msg_found_faces flag is cleared when a chain continues and, once
 * set during a continued stroke, cancels the drag.
 */
using BaroqueUI;
using System.Collections.Generic;
using UnityEngine;
using VRSketch4.AffineSpace;

namespace VRSketch4 {

	public class T_Pencil : ToolBase {

		public O_Pointer pencilActivePrefab;

		Selection.Select initial_selection;
		Selection.Select target_selection;
		InputPoint initial_input_point;
		IgnoreSnaps ignore_snaps;
		double fixed_distance;
		double current_distance;

		/// <summary>
		/// True once ContinueDragAfterAccept has restarted the stroke from the previous line's end
		/// point.
		/// </summary>
		bool continue_drawing;

		KApplyGeometry apply_line;

		public static bool got_msg_found_faces { get; set; }

		protected override bool HandleHover(BaroqueUI.Controller ctrl) {
			Selection.Select closest = ToolBase.FindClosest(ctrl, 80);
			AutoAdjust(ref closest, new AdjustOpt { hovering = true, follow_ctrl = ctrl });
			CustomHintAndInputPoint(ctrl, closest, "line" + closest.GetText(" from "));
			FlashFlat(ctrl, closest, Selection.SELECTED_COLOR);
			closest.FlashSnatchIcon(includes_void: true);
			OverlayPointer(closest.GetPoint(), GetRot(ctrl));
			if (PressDown(ctrl)) {
				StartPencil(closest);
				return true;
			}
			return false;
		}

		void StartPencil(Selection.Select closest)
		{
			initial_selection = closest;
			target_selection = null;
			// The start point's InputPoint is also the origin for a typed length and the point
			// whose snaps are ignored.
			initial_input_point = new InputPoint(selection);
			initial_input_point.SetPosition(initial_selection.GetPoint());
			ignore_snaps = IgnoreSnaps.AtPoint(initial_input_point.GetPosition());
			fixed_distance = 0;
			current_distance = 0;
			continue_drawing = false;
			StartListening(OnNumbersRecognized);
		}

		void OnNumbersRecognized(char operation, double value1)
		{
			RecognizeNumbers.Apply(operation, current_distance, value1, out fixed_distance);
		}

		protected override void HandleDrag(BaroqueUI.Controller follow_ctrl, BaroqueUI.Controller other_ctrl = null)
		{
			// Only continued strokes react to the flag; the first stroke of a chain ignores it.
			if (continue_drawing && got_msg_found_faces) {
                Cancel();
                return;
            }

			var closest = FindClosest(follow_ctrl, 80);
			AddOtherInputPointsLockable(other_ctrl, ref closest, initial_input_point);

			var autoadj = new AdjustOpt {
				force_ip_overlay = true,
				thick_ip_overlay = true,
				fixed_distance_origin = initial_input_point.GetPosition(),
				fixed_distance = fixed_distance,
				follow_ctrl = follow_ctrl,
				ignore_snaps = ignore_snaps
			};
			AutoAdjust(ref closest, autoadj, ip: initial_input_point);

			// Ending on the start point means no line: target_selection is cleared, so
			// HandleAccept adds nothing and ContinueDragAfterAccept ends the chain.
			bool too_short = (initial_selection.GetPoint() == closest.GetPoint());
			string action = too_short ? "stop drawing" :
				(continue_drawing ? "continue drawing" : "draw line") + closest.GetText(" to ");
			CustomHintAndInputPoint(follow_ctrl, closest, action, initial_input_point);
			OverlayPointer(closest.GetPoint(), GetRot(follow_ctrl), pencilActivePrefab);

			if (too_short) {
				target_selection = null;
			}
			else {
				target_selection = closest;
				closest.FlashSnatchIcon(includes_void: false);
				current_distance = OverlayDistanceKeypad(
					other_ctrl, initial_selection.GetPoint(), closest.GetPoint(), fixed_distance != 0,
					OnNumbersRecognized);
			}
		}

		protected override void HandleAccept()
		{
			if (target_selection == null)
				return;

			Vector3d v1 = initial_selection.GetPoint(), v2 = target_selection.GetPoint();
			OverlayEdge(v1, v2);

			var v1a = KApplyGeometry.Vec3a(v1);
			var v2a = KApplyGeometry.Vec3a(v2);
			// signal is set to 1 here; T_Offset builds KAddEdge without setting it, leaving 0.
			var operations = new List<object> {
				new KAddEdge { v1=v1a, v2=v2a, signal=1 },
				apply_line
			};
			ExecuteOp.ExecuteOperations(operations);
		}

		protected override void InitializeTool()
		{
			apply_line = KApplyGeometry.Prebuild("Line", GetToolPrefab());
		}

		protected override bool ContinueDragAfterAccept(BaroqueUI.Controller follow_ctrl, BaroqueUI.Controller other_ctrl = null)
		{
			if (target_selection == null)
				return false;

			// If the start and end both lie on one existing edge, the chain stops instead of
			// continuing.
			List<Selection.SelectAlongEdge> prev_edges = initial_selection.FindEdges();
			List<Selection.SelectAlongEdge> next_edges = target_selection.FindEdges();
			foreach (Selection.SelectAlongEdge prev_edge in prev_edges) {
				foreach (Selection.SelectAlongEdge next_edge in next_edges) {
					if (prev_edge.SameAs(next_edge))
						return false;     /* same edge, stop */
				}
			}
			// The next stroke starts from an artificial vertex at the previous end point with
			// reset lengths and snap ignores; continue_drawing is set afterwards because
			// StartPencil clears it.
			StartPencil(selection.SelectArtificialVertex(target_selection.GetPoint()));
			continue_drawing = true;
            got_msg_found_faces = false;
			return true;
		}

		public override IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl)
		{
			var l = new List<PopupMenuItem>();
			l.AddRange(T_Select.GetSelectedEdgeOptions(true));
			l.Add(LockMenuItem(true));                  // lock ON
            l.Add(DistanceMenuItem("set length...", ctrl, current_distance, OnNumbersRecognized));
			return l;
		}

		/// <summary>
		/// Serializable payload passed to ExecuteOp; cmd names the operation and v1/v2 hold end
		/// points converted by KApplyGeometry.Vec3a.
		/// </summary>
		[System.Serializable]
		public class KAddEdge {
			public double[] v1;
			public double[] v2;
			public int signal;
			public string cmd = "edit_add_edge";
		}

	}
}

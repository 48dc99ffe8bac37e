/*
 * Implements an interactive rotation tool. A press while hovering fixes the rotation center and
 * gathers what will turn. A first drag phase picks an initial direction, and a second phase
 * measures the angle around a plane chosen from snap candidates while previewing the rotated
 * result. FindWhatToMove fills move_faces_or_edges with per-vertex move flags and move_subgroups
 * with whole groups, and these lists feed the live preview, the overlays drawn while the operation
 * runs and the final pick list. ncopies chooses between plain rotation, rotated copies and an
 * angle divided into steps; accepting turns the rotation matrix and picks into operations, and
 * HandleCancel resets the state afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;
using UnityEngine.Events;
using BaroqueUI;


namespace VRSketch4
{
	public class T_Rotate : ToolBase
	{
		public Material moveMat;
		public Material copyMat;
		public Material blackMat;
		public Material newEdgeMat;
		public MeshFilter groupsMoveMeshPrefab;
		public MeshFilter groupsCopyMeshPrefab;

		public O_Pointer rotate2Prefab;
		public O_Pointer rotate2DisabledPrefab;
		public GameObject copyIcon;

		/// <summary>
		/// Bounds for ncopies as changed by the scroll wheel; the menu paths call ChangeNCopies
		/// without this clamp.
		/// </summary>
		const int NCOPIES_MIN = -100;
		const int NCOPIES_MAX = 100;
		/// <summary>
		/// Squared tolerance, so point comparisons can use Distance2 and avoid a square root.
		/// </summary>
		const double EPSILON_POINT2 = EPSILON * EPSILON;

		InputPoint start_input_point;
		InputPoint rotation_initial_input_point;
		/// <summary>
		/// Rotation center, fixed in GoToStep1 from the hovered point and unchanged for the rest of
		/// the drag.
		/// </summary>
		Vector3d source_position;

		Vector3d rotation_initial_vector;    /* useful only after is_rotate "step 2" */
		/// <summary>
		/// False during the direction-picking phase and true during the angle phase; HandleDrag and
		/// ToolMenuCommands branch on it.
		/// </summary>
		bool rotation_initial_vector_picked;

		/// <summary>
		/// One face or edge touched by the selection, with one flag per vertex telling whether that
		/// vertex rotates; edges always carry exactly two flags, for v1 and v2.
		/// </summary>
		internal struct MoveFaceOrEdge
		{
			internal FaceEdgeDefinition fedef;
			internal bool[] point_moves;
		}
		List<MoveFaceOrEdge> move_faces_or_edges;
		List<GroupGeometry> move_subgroups;
		/// <summary>
		/// Rotation about source_position rebuilt every frame in HandleStep3; RotateAccept skips
		/// the operation when it is still the identity.
		/// </summary>
		Matrix4x4d rotation_matrix;

		bool keep_selected;
		/// <summary>
		/// Zero means rotate without copying, a positive value is the number of rotated copies, and
		/// a value below -1 divides the measured angle into -ncopies steps, each step producing a
		/// copy; -1 is shown and applied as a single copy.
		/// </summary>
		int ncopies;
		bool can_ever_copy;
		T_SectionPlane.SelectSectionPlane drag_section_plane;
		/// <summary>
		/// State of the temporary group display: -1 forces a rebuild on the next
		/// HideOrShowTemporarily call, 0 means copy shadows with originals visible, 1 means
		/// originals hidden for a plain move.
		/// </summary>
		int groups_shadows_hidden;
		List<GameObject> groups_shadows;
		IgnoreSnaps ignore_snaps;

		// temporaries
		CircularRuler.RulerOrientation ruler_orientation;
		AffineSpace.Plane[] snap_ruler_to_planes;
		AffineSpace.Plane previous_plane;
		/// <summary>
		/// Per-step angle from the previous frame in step mode, used to keep the chosen step
		/// continuous as the cursor crosses ±180°.
		/// </summary>
		double old_angle;
		/// <summary>
		/// Last displayed angle, compared each frame so a haptic pulse fires only when the snapped
		/// angle changes.
		/// </summary>
		double old_angle_for_haptics;

		/// <summary>
		/// Drops every per-drag list and restores hidden geometry; a dragged section plane is told
		/// to cancel its own pending move too.
		/// </summary>
		protected override void HandleCancel()
		{
			move_faces_or_edges = null;
			move_subgroups = null;
			ShowAllGeometry();
			ToolBase.RemoveTextOnControllers();
			start_input_point = null;
			rotation_initial_input_point = null;
			snap_ruler_to_planes = null;
			previous_plane = null;
			if (drag_section_plane != null)
				drag_section_plane.MoveHandleCancel();
		}

		/// <summary>
		/// While no selection exists, the hovered element becomes the rotation target and is
		/// flashed; with a selection, the whole selection rotates. Returns true only when the
		/// trigger is pressed and GoToStep1 accepts the target.
		/// </summary>
		protected override bool HandleHover(Controller ctrl)
		{
			bool selected = selection.HasSelection();
			int sel = 160;
			if (!selected)
				sel |= 256;
			Selection.Select closest = FindClosest(ctrl, sel);
			AutoAdjust(ref closest, new AdjustOpt { hovering = true, follow_ctrl = ctrl });
			string tname = "rotate ";
			CustomHintAndInputPoint(ctrl, closest, selected ? tname + "selection" : closest.GetText(tname));
			if (!selected)
				FlashFlat(ctrl, closest, Selection.SELECTED_COLOR);
			closest.FlashSnatchIcon(true);
			OverlayPointer(closest.GetPoint(), GetRotConstrained(ctrl, closest.GetSubspace()));
			return PressDown(ctrl) && GoToStep1(closest, selected);
		}

		/// <summary>
		/// Collects vertices from every non-group selection and whole unlocked groups from group
		/// selections, then scans the faces and edges near those vertices. A vertex counts as
		/// moving when it lies within EPSILON of any collected point, so faces sharing a selected
		/// corner deform with it. Faces or edges with no moving vertex are skipped.
		/// </summary>
		internal static void FindWhatToMove(Selection.Select closest, out List<MoveFaceOrEdge> move_faces_or_edges, out List<GroupGeometry> move_subgroups)
		{
			move_subgroups = new List<GroupGeometry>();
			List<Vector3d> points = new List<Vector3d>();
			foreach (var sel in selection.SelectionOrSingle(closest))
				if (!sel.IsSubgroup(false))
					points.AddRange(sel.EnumVertices());
				else if (!sel.IsLocked())
					move_subgroups.Add(((Selection.SelectGroup)sel).topggeom);

			move_faces_or_edges = new List<MoveFaceOrEdge>();
			// Reused buffer for one face's flags; ToArray below copies it before the next Clear.
			var moves = new List<bool>();

			using (var ge = selection.geometry.WaitBVHAccess())
				foreach (FaceEdgeDefinition fe in ge.AllCurrentFacesAndEdgesNear(points))
				{
					if (fe is FaceDefinition)
					{
						var fa = (FaceDefinition)fe;
						int moves_count = 0;
						moves.Clear();
						// Flags are stored in this enumeration order; OverlayRotLoop and
						// PickFacesOrEdgesOrGroups read them as the outer loop's vertices followed
						// by each hole's in turn.
						foreach (Vector3d vtx in fa.EnumVertices())
						{
							bool moveme = false;
							foreach (Vector3d pnt in points)
								if (Vector3d.Distance2(vtx, pnt) < EPSILON_POINT2)
								{
									moveme = true;
									moves_count++;
									break;
								}
							moves.Add(moveme);
						}
						if (moves_count == 0)
							continue;
						move_faces_or_edges.Add(new MoveFaceOrEdge { fedef = fa, point_moves = moves.ToArray() });
					}
					else if (fe is EdgeDefinition)
					{
						var ed = (EdgeDefinition)fe;
						bool moved1 = false, moved2 = false;
						foreach (var pnt in points)
						{
							moved1 |= Vector3d.Distance2(ed.v1, pnt) < EPSILON_POINT2;
							moved2 |= Vector3d.Distance2(ed.v2, pnt) < EPSILON_POINT2;
						}
						if (moved1 || moved2)
						{
							move_faces_or_edges.Add(new MoveFaceOrEdge { fedef = ed, point_moves = new bool[2] { moved1, moved2 } });
						}
					}
				}
		}

		/// <summary>
		/// Records the center and what to move in locals, and only copies them into the fields once
		/// the target is accepted. A section plane is accepted even with nothing else to move,
		/// since only the plane itself will follow the rotation.
		/// </summary>
		bool GoToStep1(Selection.Select closest, bool selected)
		{
			source_position = closest.GetPoint();
			ignore_snaps = IgnoreSnaps.AtPoint(source_position);

			List<MoveFaceOrEdge> move_faces_or_edges;
			List<GroupGeometry> move_subgroups;
			FindWhatToMove(closest, out move_faces_or_edges, out move_subgroups);

			drag_section_plane = null;     /* cannot rotate only one plane, but can move it */
			if (closest is T_SectionPlane.SelectSectionPlane)
				drag_section_plane = (T_SectionPlane.SelectSectionPlane)closest;
			else if (move_faces_or_edges.Count == 0 && move_subgroups.Count == 0)
				return false;

			start_input_point = new InputPoint(selection);
			start_input_point.SetPosition(closest, null);

			this.move_subgroups = move_subgroups;
			this.move_faces_or_edges = move_faces_or_edges;

			rotation_initial_vector_picked = false;
			rotation_initial_vector = Vector3d.zero;
			keep_selected = selected;
			// Every drag starts as a plain rotation, whatever count the previous drag used.
			ncopies = 0;

			this.can_ever_copy = CanEverCopy(closest);
			return true;
		}

		bool CanEverCopy(Selection.Select closest)
		{
			return !(closest is T_SectionPlane.SelectSectionPlane);  /* cannot copy a section plane, only move it */
		}

		/// <summary>
		/// Example: at ncopies = 100 a scroll up keeps n = 100, while a scroll down gives 99.
		/// </summary>
		protected override void MoveScrollWheel(bool up)
		{
			int n = ncopies;
			if (up && ncopies < NCOPIES_MAX) n++;
			if (!up && ncopies > NCOPIES_MIN) n--;
			ChangeNCopies(n);
		}

		/// <summary>
		/// Ignored entirely for a section plane, so its count stays 0 and the preview remains a
		/// plain move.
		/// </summary>
		void ChangeNCopies(int n)
		{
			if (!can_ever_copy)
				return;
			ncopies = n;
			UpdateTextOnControllers();
			HideOrShowTemporarily();
		}

		/// <summary>
		/// Negative counts show the step count as a positive number, so -4 displays "4 steps" while
		/// both 1 and -1 display "1 copy".
		/// </summary>
		void UpdateTextOnControllers()
		{
			if (!can_ever_copy)
			{
				RemoveTextOnControllers();
				return;
			}
			string txt;
			if (ncopies == 0)
				txt = "no\ncopy";
			else if (ncopies == 1 || ncopies == -1)
				txt = "<size=180>1</size>\ncopy";
			else if (ncopies > 1)
				txt = string.Format("<size=180>{0}</size>\n<size=90>copies</size>", ncopies);
			else
				txt = string.Format("<size=180>{0}</size>\n<size=90>steps</size>", -ncopies);
			SetTextOnControllersWithWheel(txt);
		}

		protected override bool DragClickBothControllers()
		{
			return true;       /* allow to stop here */
		}

		/// <summary>
		/// Gives the section-plane drag a statistics name distinct from an ordinary rotation.
		/// </summary>
		protected override string GetStatToolName()
		{
			if (drag_section_plane != null)
				return "T_RotateSectionPlane";
			return "T_Rotate";
		}

		/// <summary>
		/// The first phase picks the initial direction; after ContinueDragAfterAccept sets the
		/// flag, frames measure the angle.
		/// </summary>
		protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
		{
			if (!rotation_initial_vector_picked)
				HandleStep2(follow_ctrl);
			else
				HandleStep3(follow_ctrl);
		}

		/// <summary>
		/// Destroys the group shadow objects before asking the base class to restore hidden
		/// geometry, so no stale shadows survive a mode switch or cancel.
		/// </summary>
		void ShowAllGeometry()
		{
			if (groups_shadows != null)
			{
				foreach (var go in groups_shadows)
					go.DestroyGameObjectImmediate();
				groups_shadows = null;
			}
			ToolBase.ShowAllGeometry();
		}

		/// <summary>
		/// Builds one shadow object holding the content of every moved group; when hide is true the
		/// originals are hidden while it is shown.
		/// </summary>
		void TransferTemporarilyGroups(MeshFilter groups_prefab, bool hide)
		{
			if (move_subgroups.Count > 0)
			{
				GameObject go = ToolBase.TransferTemporarilyAllContent(move_subgroups, groups_prefab,
											  100000, hide, false, null);
				if (go != null)
					groups_shadows = new List<GameObject> { go };
			}
		}

		/// <summary>
		/// Acts only in the angle phase and only when the mode changed since the last call, using
		/// groups_shadows_hidden to avoid rebuilding every frame. Copy mode shows originals plus
		/// copy-colored shadows; move mode hides the moving faces, edges and groups, leaving the
		/// live preview in their place.
		/// </summary>
		void HideOrShowTemporarily()
		{
			if (rotation_initial_vector_picked)
			{
				if (ncopies != 0)
				{
					if (groups_shadows_hidden != 0)
					{
						ShowAllGeometry();
						TransferTemporarilyGroups(groupsCopyMeshPrefab, false);
						groups_shadows_hidden = 0;
					}
				}
				else
				{
					if (groups_shadows_hidden != 1)
					{
						ShowAllGeometry();

						var vertices = new HashSet<FaceEdgeDefinition>();
						foreach (var fa in move_faces_or_edges)
						{
							vertices.Add(fa.fedef);
							HideTemporarilyIgnoreVertices(fa.fedef, fa.point_moves);
						}
						HideTemporarily(vertices);

						TransferTemporarilyGroups(groupsMoveMeshPrefab, true);
						groups_shadows_hidden = 1;
					}
				}
			}
		}

		/// <summary>
		/// Candidate planes for the circular ruler, all containing the line from the center along
		/// the initial direction. Planes of faces at the start point that contain this line come
		/// first, then up to three planes whose normals are the cross product of the direction with
		/// each model axis; a direction parallel to an axis drops that axis's plane.
		/// </summary>
		IEnumerable<AffineSpace.Plane> ComputeSnapRulerToPlanes()
		{
			List<AbstractGeometry> fegeoms = start_input_point.single_selection.GetAbstractGeometries(other_groups_ok: true);

			if (fegeoms != null)
			{
				var line = new AffineSpace.Line(source_position, rotation_initial_vector.normalized);
				foreach (var fegeom in fegeoms)
					if (fegeom is FaceGeometry)
					{
						var plane = ((FaceGeometry)fegeom).GetLocalPlane();
						if (plane.Contains(line))       /* the line contained in the face's plane, if any */
							yield return plane;
					}
			}
			int dir;
			for (dir = 1; dir <= 3; dir++)
			{
				Vector3d axis = model.axes[dir % 3];
				var normal = Vector3d.Cross(rotation_initial_vector, axis);
				if (normal.sqrMagnitude < EPSILON_POINT2)   /* should never occur */
					continue;
				yield return AffineSpace.Plane.FromPointAndNormal(source_position, normal.normalized);
			}
		}

		protected override bool ContinueDragAfterAccept(Controller follow_ctrl, Controller other_ctrl = null)
		{
			// Only the first accept of the direction phase continues the drag, and only if
			// HandleStep2 found a point far enough from the center; otherwise returning false lets
			// HandleAccept end the drag.
			if (!rotation_initial_vector_picked && rotation_initial_vector != Vector3d.zero)
			{
				rotation_initial_vector_picked = true;
				rotation_initial_input_point = new InputPoint(selection);
				rotation_initial_input_point.SetPosition(source_position + rotation_initial_vector);
				snap_ruler_to_planes = ComputeSnapRulerToPlanes().ToArray();
				// The first candidate becomes the initial ruler plane, so face planes win over
				// axis planes when present.
				previous_plane = snap_ruler_to_planes[0];
				ruler_orientation.SetOrientation(snap_ruler_to_planes[0].normal, rotation_initial_vector);
				old_angle = 0;
				old_angle_for_haptics = 0;
				// Forces HideOrShowTemporarily to rebuild the display for the current ncopies.
				groups_shadows_hidden = -1;
				HideOrShowTemporarily();
				UpdateTextOnControllers();
				return true;
			}
			return false;
		}

		/// <summary>
		/// Strictly more than EPSILON away from the center; a pick at the center gives no usable
		/// direction.
		/// </summary>
		bool FarEnough(Selection.Select closest)
		{
			return Vector3d.Distance2(closest.GetPoint(), source_position) > EPSILON_POINT2;
		}

		/// <summary>
		/// Each frame either sets rotation_initial_vector to the offset from the center to the
		/// snapped point, or resets it to zero when that point is too close, so a later accept
		/// knows whether a direction exists.
		/// </summary>
		void HandleStep2(Controller follow_ctrl)
		{
			Selection.Select closest = FindClosest(follow_ctrl, 64);
			AdjustOpt adj = new AdjustOpt { follow_ctrl = follow_ctrl, fixed_distance_origin = source_position, ignore_snaps = ignore_snaps };
			AutoAdjust(ref closest, adj, start_input_point);

			if (FarEnough(closest))
			{
				CustomHintSticky(follow_ctrl, closest, "initial direction");
				OverlayEdgeForAlignment(closest.GetPoint(), source_position, THICK_LINE);
				rotation_initial_vector = closest.GetPoint() - source_position;
				// The arrow pointer faces back along the direction, toward the center.
				var quat = UnityEngine.Quaternion.LookRotation(-(Vector3)rotation_initial_vector);
				OverlayPointer(closest.GetPoint(), quat, rotate2Prefab);
				FlashFlat(follow_ctrl, closest, Selection.SELECTION_COLOR);
			}
			else
			{
				CustomHint(follow_ctrl, "↔ pick initial direction");
				OverlayPointer(closest.GetPoint(), GetRot(follow_ctrl), rotate2DisabledPrefab);
				rotation_initial_vector = Vector3d.zero;
			}
			closest.FlashSnatchIcon(false);
		}

		/// <summary>
		/// Preview wrapper: copy mode follows ncopies, and the center is the press point.
		/// </summary>
		void OverlayRotLoop(O_InstancedEdges oi_thick, O_InstancedEdges oi_thin, IEnumerable<Vector3d> loop,
			MoveFaceOrEdge move_face, Matrix4x4d mat, ref int ii)
		{
			OverlayRotLoop(oi_thick, oi_thin, loop, move_face, ref mat, ref ii, ncopies != 0, start_input_point.GetPosition());
		}

		/// <summary>
		/// Draws one loop of a face or edge under mat. Moving vertices are transformed and get a
		/// thin spoke from the transformed center; fixed vertices stay in place. Edges are then
		/// drawn between consecutive vertices, starting with last-to-first to close the loop. In
		/// copy mode an edge is drawn only when both ends move, since only such edges are
		/// duplicated. ii is the flag offset of this loop and is advanced past it for the next
		/// hole.
		/// </summary>
		internal static void OverlayRotLoop(O_InstancedEdges oi_thick, O_InstancedEdges oi_thin, IEnumerable<Vector3d> loop,
			MoveFaceOrEdge move_face, ref Matrix4x4d mat, ref int ii, bool copying, Vector3d center)
		{
			Vector3d[] loopv = loop.ToArray();
			center = mat.MultiplyPoint(center);

			for (int i = 0; i < loopv.Length; i++)
			{
				if (move_face.point_moves[ii + i])
				{
					var vertex = loopv[i]; vertex = mat.MultiplyPoint(vertex); loopv[i] = vertex;
					OverlayEdge(oi_thin, center, vertex);
				}
			}

			int count = loopv.Length - 1;
			for (int i = 0; i < loopv.Length; i++)
			{

				bool overlay = true;
				if (copying)
				{
					bool moveprec = move_face.point_moves[ii + count];
					bool movethis = move_face.point_moves[ii + i];
					overlay = moveprec & movethis;
				}
				if (overlay)
					OverlayEdge(oi_thick, loopv[count], loopv[i]);
				count = i;
			}

			ii += loopv.Length;
		}

		/// <summary>
		/// Returns a loop with every vertex transformed by delta and advances ii by the loop
		/// length; ii does not affect the result.
		/// </summary>
		static FaceDefinition.Loop ShiftLoop(FaceDefinition.Loop loop, ref Matrix4x4d delta, ref int ii)
		{
			Vector3d[] lst = new Vector3d[loop.Length];
			int count = ii;
			int baseval = 0;
			for (int i = 0; i < loop.Length; i++)
			{
				var vertex = loop[i]; vertex = delta.MultiplyPoint(vertex);
				lst[baseval++] = vertex;
				count++;
			}
			ii = count;
			return new FaceDefinition.Loop(lst, null, null);
		}

		/// <summary>
		/// Builds a fully rotated copy of a face for preview: outer loop and holes transformed,
		/// normal rotated as a direction, plane anchored on the first rotated vertex, default
		/// material on both sides.
		/// </summary>
		internal static FaceDefinition GetRotatedFace(FaceDefinition source_face, ref Matrix4x4d cdelta)
		{
			int ii = 0;
			var loop = ShiftLoop(source_face.loop, ref cdelta, ref ii);
			FaceDefinition.Loop[] holes = null;
			if (source_face.holes != null)
			{
				holes = new FaceDefinition.Loop[source_face.holes.Length];
				for (int i = 0; i < holes.Length; i++)
					holes[i] = ShiftLoop(source_face.holes[i], ref cdelta, ref ii);
			}

			Vector3d normal = source_face.plane.normal;
			normal = cdelta.MultiplyVector(normal);
			var plane = AffineSpace.Plane.FromPointAndNormal(loop[0], normal);

			var df_material = ToolBase.model.materials.GetDefaultMaterial();
			return new FaceDefinition(0, loop, holes, plane, df_material, df_material);
		}

		void HandleStep3(Controller ctrl)
		{
			double angle;
			Quaterniond trot_relative;
			// Prevents the base overlay from tinting the selection in the angle phase.
			overlay_selection_color = Color.clear;

			Selection.Select closest = FindClosest(ctrl, 64);
			Vector3d closest_point1 = closest.GetPoint();
			// A plane found near the cursor becomes the ruler plane with a haptic pulse when it
			// changes; with none, the previous plane is kept and angle snapping is turned off
			// through use_closest.
			AffineSpace.Plane plane = CircularRuler.FindCommonPlaneToAlignTo(
					  snap_ruler_to_planes, closest, previous_plane);
			bool use_closest = plane != null;
			bool replaced_by_ruler = false;

			if (plane != null)
			{
				if (plane != previous_plane)
				{
					previous_plane = plane;
					SendHapticPulse(ctrl);
				}
			}
			else
				plane = previous_plane;

			/* compute the angle */
			Vector3d start = source_position;
			Vector3d closest_point = closest.GetPoint();
			// The angle is measured from the cursor projected onto the ruler plane, not from the
			// raw cursor.
			Vector3d ruler_point = plane.ProjectPointInside(closest_point);
			ruler_orientation.SetOrientation(plane.normal, rotation_initial_vector);

			// Returns the ruler radius, used below as the snapping zone and the display length.
			float distance = CircularRuler.OverlayRuler(start, ruler_orientation,
				0.2f, 0, forced_color: null);  /* bad but ok: this overlays ruler arcs and subdivisions,
								   which doesn't look too good here */
			{
				Vector3d ruler_vec = rotation_initial_vector;
				// Lengthens the initial-direction line to at least the ruler radius, never
				// shortening it.
				if (ruler_vec.sqrMagnitude < distance * distance)
					ruler_vec *= distance / ruler_vec.magnitude;
				OverlayEdgeForAlignment(source_position + ruler_vec, source_position, THICK_LINE);
			}
			double closest_distance = Vector3d.Distance(start, ruler_point);
			CheckFinite.Check(closest_distance);

			/* option 'no rotation at all' in case we are really close to the center */
			if (closest_distance < EPSILON)
			{
				angle = 0;
				trot_relative = Quaterniond.identity;
			}
			else
			{
				string s = "rotate";
				Vector3d v_x = ruler_orientation.start;                        /* normalized */
				Vector3d v_y = Vector3d.Cross(ruler_orientation.axis, ruler_orientation.start);

				// Angle of a point in the ruler basis, with v_x along the start direction and v_y
				// perpendicular in the plane. Example: a point one unit along v_y from the center
				// gives atan2(1, 0) = 90°.
				Func<Vector3d, double> generic_result = (closest_point_x) =>
				{
					double cosa = Vector3d.Dot(v_x, closest_point_x - start);
					double sina = Vector3d.Dot(v_y, closest_point_x - start);
					angle = Math.Atan2(sina, cosa);     /* -pi to pi */
					angle *= 180 / Math.PI;             /* -180 to 180 degrees */
					return angle;
				};

				// Inside the ruler, the angle snaps to 15° in its inner two thirds and to 5°
				// further out. Example: with radius 0.2 and cursor distance 0.1, 0.1 < 0.133 gives
				// 15°, and a raw 37° becomes round(2.47) × 15 = 30°. The cursor is then moved to
				// the snapped direction at the same distance.
				if (closest_distance < distance && use_closest)
				{
					/* check if the cursor lands inside the "angle sphere", in which case we
					   clamp the angle to its snapping value */
					AffineSpace.AffineSubspace simplify_ruler = AffineSpace.Plane.FromPointAndNormal(
												start, ruler_orientation.axis);
					if (!AffineSpace.AffineSubspace.TryIntersect(ref simplify_ruler, closest.GetSubspace()))
						closest = closest.GiveUpSelection(closest_point1);    /* XXX this should never happen, but happens :-( */

					angle = generic_result(closest_point1);
					double snap_size = closest_distance < distance * 0.666 ? 15 : 5;
					angle = Math.Round(angle / snap_size) * snap_size;

					Vector3d vec = v_x * Math.Cos(angle * Math.PI / 180.0) +
						v_y * Math.Sin(angle * Math.PI / 180.0);
					CheckFinite.Check(vec);

					if (AffineSpace.AffineSubspace.TryIntersect(ref simplify_ruler,
																		new AffineSpace.Line(start, vec)))
					{
						Vector3d point = start + vec * closest_distance;
						point = simplify_ruler.ProjectPointInside(point);
						closest.Adjust(point);

						if (angle != old_angle_for_haptics)
							SendHapticPulse(ctrl);

						s = string.Format("rotate by {0:F0}°", Math.Abs(angle));
						// The snapped point replaces both the cursor and the ruler point, so the
						// later projection test treats it as exact.
						ruler_point = closest_point = closest.GetPoint();   /* <- op with geometry */
						replaced_by_ruler = true;
					}
					else
						/* should rarely occur */
						angle = generic_result(ruler_point);
				}
				else
					angle = generic_result(ruler_point);

				// Guards the rotation computation when the projected point sits on the center even
				// though the cursor did not.
				if (Vector3d.Distance2(start, ruler_point) < EPSILON_POINT2)
				{
					/* too close to compute sane angles */
					angle = 0;
					trot_relative = Quaterniond.identity;
				}
				else
				{
					CustomHintSticky(ctrl, closest, s);

					// Rotation about the ruler axis taking the start direction onto the projected
					// cursor direction.
					trot_relative = Quaterniond.FromToRotationAlongAxis(
							ruler_orientation.start, ruler_point - start, ruler_orientation.axis);
					CheckFinite.Check(trot_relative);
				}
			}
			CheckFinite.Check(angle);
			old_angle_for_haptics = angle;
			// When the projection moved the point, a gray segment shows how the cursor was
			// projected onto the ruler plane.
			if (Vector3d.Distance2(ruler_point, closest_point) > EPSILON_POINT2)  /* not really replaced */
			{
				var gray_mat = Selection.GetMaterial(Color.gray);
				OverlayEdge(closest_point, ruler_point, gray_mat, 0);
				OverlayPointer(ruler_point, Quaternion.identity, selection.verySmallSpherePrefab, newEdgeMat);
				closest.FlashSnatchIcon(true);
			}
			else if (replaced_by_ruler || !(closest is Selection.SelectVoid))
				closest.FlashSnatchIcon(true);
			else
				OverlayPointer(closest_point, Quaternion.identity, selection.verySmallSpherePrefab, newEdgeMat);

			// Pulls a snapped point out to the ruler radius so the alignment line spans the ruler.
			if (replaced_by_ruler)
				ruler_point = (ruler_point - start).normalized * distance + start;
			OverlayEdgeForAlignment(ruler_point, source_position, THICK_LINE);

			// Step mode divides the measured angle by n and then picks, among the n equivalent
			// values 360/n apart, the one nearest the previous frame's value. Example with n = 4:
			// a measured 170° gives 42.5°; when the cursor crosses to -170°, -42.5° is shifted by
			// round(85/90) = 1 step to 47.5°, so the steps keep turning smoothly.
			if (ncopies < -1)
			{
				int fst = -ncopies;
				angle /= fst;
				double snap_size = 360.0 / fst;
				double steps = Math.Round((old_angle - angle) / snap_size);
				angle += snap_size * steps;    /* around to have more precision */
				if (angle > 180)
					angle -= 360;
				if (angle < -180)
					angle += 360;
				CheckFinite.Check(angle);
				old_angle = angle;
				trot_relative = Quaterniond.AngleAxis(angle, ruler_orientation.axis);
				CheckFinite.Check(trot_relative);
			}

			angle = Math.Abs(angle);
			string text;
			// An exact whole number shows with no decimals, an exact tenth with one, and anything
			// else with one decimal prefixed by "~".
			if (Math.Abs(angle - Math.Round(angle)) < EPSILON)
				text = string.Format("{0:F0}°", angle);
			else if (Math.Abs(angle * 10.0 - Math.Round(angle * 10.0)) < EPSILON)
				text = string.Format("{0:F1}°", angle);
			else
				text = string.Format("~ {0:F1}°", angle);

			if (ncopies < -1)
				text = string.Format("{0}×{1}", text, (-ncopies));

			Vector3d text_vector = distance * 0.02 * ruler_orientation.start;
			CheckFinite.Check(text_vector);
			OverlayTextHint(start + text_vector, start + trot_relative * text_vector,
							false, text);

			// Translate the center to the origin, rotate, then translate back, giving a rotation
			// about the center.
			var mat1 = Matrix4x4d.GetTranslationMatrix(-start);
			var  mat2 = Matrix4x4d.GetTranslationRotationMatrix(start, trot_relative);
			rotation_matrix = mat2 * mat1;
			var delta = rotation_matrix;

			// ii numbers the copy being drawn and delta is rotation_matrix raised to that power.
			// The loop runs once for a plain move and otherwise once per copy, so copy k is
			// rotated by k times the angle.
			int ii = 1;
			int copies = ncopies >= 0 ? ncopies : -ncopies;
			Material mat = ncopies == 0 ? moveMat : copyMat;

			var outlines = OverlayInstanced<O_InstancedEdges>(selection.instancedEdgesPrefab, blackMat, false);
			var instanced = OverlayInstanced<O_InstancedEdges>(selection.instancedEdgesPrefab, mat, false);
			var instancedCyl = OverlayInstanced<O_InstancedCylinders>(selection.instancedCylindersPrefab, mat, false);
			var instancedF = OverlayInstanced<O_InstancedFaces>(selection.instancedFacesPrefab, mat, false);

			while (true)
			{
				// A section plane follows the single rotation and nothing else is previewed.
				if (drag_section_plane != null)
				{
					drag_section_plane.MoveHandleDrag(delta);
					break;
				}

				foreach (MoveFaceOrEdge move_face in move_faces_or_edges)
				{
					// Flag offset shared across the outer loop and the holes of one face.
					int count = 0;
					if (move_face.fedef is FaceDefinition)
					{
						FaceDefinition move_face1 = (FaceDefinition)move_face.fedef;
						// A face whose vertices all move is drawn as a complete rotated polygon;
						// otherwise only its moving vertices, spokes and edges are drawn.
						bool alltotal = !move_face.point_moves.Contains(false);
						if (alltotal)
						{
							FaceDefinition fa = GetRotatedFace(move_face1, ref delta);
							OverlayGeneralPolygon(instancedF, outlines, fa);
						}
						else
						{
							OverlayRotLoop(instancedCyl, instanced, move_face1.loop.EnumVertices(), move_face, delta, ref count);
							if (move_face1.holes != null)
								for (int ih = 0; ih < move_face1.holes.Length; ih++)
									OverlayRotLoop(instancedCyl, instanced, move_face1.holes[ih].EnumVertices(),
										move_face, delta, ref count);
						}
					}
					else
					{
						var four_points = move_face.fedef.EnumVertices();
						OverlayRotLoop(instancedCyl, instanced, four_points, move_face, delta, ref count);
					}
				}
				if (move_subgroups.Count > 0)
				{
					using (var write = selection.geometry.WaitReadAccess())
						foreach (var group in move_subgroups)
						{
							// Each moved group is outlined by its bounds, placed by the current
							// copy's delta on top of its own transform.
							Bounds bounds = write.ComputeBounds(group.gdef.cdef);
							var nab = new NotAlignedBounds(bounds, delta * group.GetRotatedGDefMatrix());
							OverlayBoxEdges(instancedCyl, nab);
						}
					if (groups_shadows != null)
					{
						// Shadow ix belongs to copy ii. When exactly one shadow is missing and the
						// first has a mesh, the first is cloned, so shadows grow one per frame as
						// the copy count rises.
						int ix = ii - 1;
						if (ix == groups_shadows.Count && groups_shadows[0].GetComponent<MeshFilter>().sharedMesh != null)
							groups_shadows.Add(GameObject.Instantiate(groups_shadows[0], groups_shadows[0].transform.parent));
						if (ix < groups_shadows.Count)
						{
							groups_shadows[ix].transform.localPosition = delta.ExtractPosition();
							groups_shadows[ix].transform.localRotation = delta.ExtractRotation();
							groups_shadows[ix].transform.localScale = delta.ExtractScale();
						}
					}
				}
				if (ii < copies)
				{
					ii++;
					delta = rotation_matrix * delta;
				}
				else
					break;
			}
			// Drops shadows beyond the current copy count, keeping at least one so it can be
			// cloned again.
			if (groups_shadows != null)
				while (groups_shadows.Count > 1 && groups_shadows.Count > copies)
					groups_shadows.Pop().DestroyGameObjectImmediate();
		}

		/// <summary>
		/// Accepting without a picked direction only restores the display. After a rotation,
		/// HandleCancel runs in finally so per-drag state is reset even if RotateAccept throws.
		/// </summary>
		protected override void HandleAccept()
		{
			if (!rotation_initial_vector_picked)
			{
				ShowAllGeometry();
			}
			else
			{
				try
				{
					RotateAccept();
				}
				finally
				{
					HandleCancel();
				}
			}
		}

		/// <summary>
		/// Turns moved geometry into pick records. Fully moved faces and edges are picked whole,
		/// and groups are always picked whole. Partly moved elements give the coordinates of their
		/// moving vertices when rotating. When copying, they give only the edges whose two ends
		/// both move, so a copy never drags fixed vertices along.
		/// </summary>
		internal static List<object> PickFacesOrEdgesOrGroups(List<MoveFaceOrEdge> move_faces_or_edges, List<GroupGeometry> move_subgroups, bool copying)
		{
			var picks = new List<object>();
			foreach (var move_face in move_faces_or_edges)
			{
				int face_id = move_face.fedef.entity_id;
				if (!move_face.point_moves.Contains(false))   // 'all_total'
				{
					if (move_face.fedef is FaceDefinition)
						picks.Add(new T_Move.KPickFace { id = face_id });
					else if (move_face.fedef is EdgeDefinition edge)
						picks.Add(new T_Move.KPickNewEdge { v1 = KApplyGeometry.Vec3a(edge.v1), v2 = KApplyGeometry.Vec3a(edge.v2) });
				}
				else if (!copying)
				{
					List<double> arr = new List<double>();
					int i = 0;
					foreach (Vector3d vertex in move_face.fedef.EnumVertices())
					{
						if (move_face.point_moves[i++])
							arr.AddRange(KApplyGeometry.Vec3a(vertex));
					}
					picks.Add(new T_Move.KPickVertices { id = face_id, v_list = arr.ToArray() });
				}
				else
				{
					/* copying */
					if (move_face.fedef is FaceDefinition)
					{
						FaceDefinition fa = (FaceDefinition)move_face.fedef;
						int count = 0;
						int loop_index = 0;
						FaceDefinition.Loop loop1 = fa.loop;
						while (true)
						{
							// cc starts at the last vertex so the first pair tested is
							// last-to-first, closing the loop as OverlayRotLoop does.
							int cc = loop1.Length - 1;
							for (int i = 0; i < loop1.Length; i++)
							{
								bool prec = move_face.point_moves[count + cc];
								bool curr = move_face.point_moves[count + i];
								if (prec && curr)
								{
									picks.Add(new T_Move.KPickNewEdge { v1 = KApplyGeometry.Vec3a(loop1[cc]), v2 = KApplyGeometry.Vec3a(loop1[i]) });
								}
								cc = i;
							}
							if (fa.holes == null || loop_index >= fa.holes.Length)
								break;
							// Advances the flag offset past the loop just processed before moving
							// on to the next hole.
							count += loop1.Length;
							loop1 = fa.holes[loop_index++];
						}
					}
				}
			}

			foreach (GroupGeometry subgroup in move_subgroups)
				picks.Add(new T_Move.KPickGroup { id = subgroup.gdef.group_id });

			return picks;
		}

		/// <summary>
		/// A section plane applies its own pending move. Otherwise the list handed to ExecuteOp
		/// holds the picks, then the move with the matrix and copy count, then the apply step,
		/// chosen by copy mode and by whether a selection existed at the press.
		/// </summary>
		void RotateAccept()
		{
			if (drag_section_plane != null)     /* perform it there and finish */
				drag_section_plane.MoveHandleAccept();

			else if (rotation_matrix != Matrix4x4d.identity)
			{
				var pickeds = PickFacesOrEdgesOrGroups(move_faces_or_edges, move_subgroups, ncopies != 0);
				int total_copies = ncopies >= 0 ? ncopies : -ncopies;
				BlinkingWhileWaitingOverlays(total_copies);
				pickeds.Add(new T_Move.KMove { delta = KApplyGeometry.Matrix16a(rotation_matrix), copy = total_copies });
				var apply = ncopies == 0 ? apply_rotate : apply_rotate_copy;
				pickeds.Add(keep_selected ? apply.KeepSelected : apply);
				ExecuteOp.ExecuteOperations(pickeds, ExecuteOp.BlinkSelected.Ignore, null);
			}
		}

		/// <summary>
		/// Creates the two apply operations used by RotateAccept: plain rotation with the tool's
		/// icon and copying rotation with copyIcon.
		/// </summary>
		protected override void InitializeTool()
		{
			apply_rotate = KApplyGeometry.Prebuild("Rotate", GetToolPrefab());
			apply_rotate_copy = KApplyGeometry.Prebuild("Rotate copy", copyIcon);
		}

		KApplyGeometry apply_rotate;
		KApplyGeometry apply_rotate_copy;

		/// <summary>
		/// Outlines the original faces, edges and groups in the move material; shown only for a
		/// plain rotation.
		/// </summary>
		internal static void BlinkingWhileWaitingOverlayMove(List<MoveFaceOrEdge> move_faces_or_edges,
						List<GroupGeometry> move_subgroups, Material moveMat)
		{
			foreach (MoveFaceOrEdge move_face in move_faces_or_edges)
			{
				if (move_face.fedef is FaceDefinition)
				{
					FaceDefinition forig = (FaceDefinition)move_face.fedef;
					OverlayGeneralPolygonBorder(forig, moveMat, 0, true);
				}
				else
				{
					var four_points = move_face.fedef.EnumVertices();
					OverlayLoop(four_points, moveMat, false, 0, true);
				}
			}
			T_Move.BlinkingWhileWaitingOverlaySimpleGroups(move_subgroups, true);
		}

		/// <summary>
		/// Draws every moved face or edge rotated by cdelta, restarting the flag offset at 0 for
		/// each element and carrying it across the loop and holes.
		/// </summary>
		internal static void BlinkingWhileWaitingOverlaysNew(O_InstancedEdges oi, Matrix4x4d cdelta,
							  bool copying, Vector3d center, List<MoveFaceOrEdge> move_faces_or_edges)
		{
			foreach (MoveFaceOrEdge move_face in move_faces_or_edges)
			{
				int ii = 0;
				if (move_face.fedef is FaceDefinition)
				{
					FaceDefinition fa = (FaceDefinition)move_face.fedef;
					OverlayRotLoop(oi, oi, fa.loop.EnumVertices(), move_face, ref cdelta, ref ii, copying, center);
					if (fa.holes != null)
						for (int i = 0; i < fa.holes.Length; i++)
							OverlayRotLoop(oi, oi, fa.holes[i].EnumVertices(), move_face, ref cdelta, ref ii, copying, center);
				}
				else
				{
					var four_points = move_face.fedef.EnumVertices();
					OverlayRotLoop(oi, oi, four_points, move_face, ref cdelta, ref ii, copying, center);
				}
			}
		}

		/// <summary>
		/// Draws the result while the operation runs. A plain move shows the originals plus one
		/// rotated position; copies show each copy k rotated by rotation_matrix to the k-th power,
		/// matching the preview.
		/// </summary>
		void BlinkingWhileWaitingOverlays(int total_copies)
		{
			if (total_copies == 0)
			{
				BlinkingWhileWaitingOverlayMove(move_faces_or_edges, move_subgroups, moveMat);
				total_copies = 1;
			}

			var cdelta = rotation_matrix;
			Material mat = ncopies == 0 ? moveMat : copyMat;
			var instanced = OverlayInstanced<O_InstancedEdges>(selection.instancedEdgesPrefab, mat, false);

			for (int ii = 1; ii <= total_copies; ii++)
			{
				BlinkingWhileWaitingOverlaysNew(instanced, cdelta, ncopies != 0, start_input_point.GetPosition(), move_faces_or_edges);
				T_Move.BlinkingWhileWaitingOverlayGroups(move_subgroups, groups_shadows, ii, (Matrix4x4)cdelta);
				cdelta = rotation_matrix * cdelta;
			}
		}

		public override IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl)
		{
			// Menu items act only while the tool is held and the angle phase has begun; otherwise
			// they show state without acting.
			bool enabled = GetControllerUsingTool() != null && rotation_initial_vector_picked;

			var menus = new List<PopupMenuItem>();

			if (enabled && can_ever_copy)
			{
				var copypad = new[] { new[] { 1, 2, 3, 4, 5, 6, 7, 8 },
									  new[] { 9, 10, 12, 15, 16, 18, 20, 24 },
									  new[] { 25, 27, 30, 32, 36, 40, 45, 48 } };
				// Choosing a count keeps the current mode, so in step mode picking 6 stores -6.
				AddDigitsMenu(menus, "number of copies", copypad, ncopies >= 0 ? ncopies : -ncopies,
					n =>
					{
						if (ncopies < 0)
							n = -n;
						ChangeNCopies(n);
					});

				menus.Add(new PopupMenuItem("divide angle in steps", PopupMenuItem.CheckedIf(ncopies < -1), () =>
						{
							// Toggles between copies and steps by negating the count. Counts of
							// -1, 0 and 1 switch to 2 steps, since one step would be the same as
							// one copy.
							int x = -ncopies;
							if (ncopies >= -1 && ncopies <= 1)
								x = -2;
							ChangeNCopies(x);
						}));
				menus.Add(PopupMenuItem.separator);
			}
			// Switches to one copy only from plain rotation, leaving any existing count untouched.
			menus.Add(new PopupMenuItem("copy", PopupMenuItem.BulletIf(enabled && ncopies != 0),
									PopupMenuItem.ActionIf(enabled && can_ever_copy, () =>
									{ if (ncopies == 0) ChangeNCopies(1); })));
			menus.Add(new PopupMenuItem("rotate without copy", PopupMenuItem.BulletIf(!enabled || ncopies == 0),
									PopupMenuItem.ActionIf(enabled, () => ChangeNCopies(0))));
			return menus;
		}
	}
}

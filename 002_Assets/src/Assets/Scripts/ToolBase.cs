/*
 * Abstract base for the editing tools, run by one per-frame handler that ToolSelectionUI calls
 * once ActivateOverlays has registered it. The handler, ControllersUpdate, first resets per-frame
 * state in OverlayStart. It then either lets each controller's tool hover, or drives the one tool
 * being used through the clicking_status state machine in TrackMovements, calling HandleDrag and
 * then HandleAccept. It ends in OverlayDone, which flushes overlays, hints and the selection
 * display. All members share static state: model, selection, the current OverlayList and
 * per-controller data, so every Overlay* helper needs ActivateOverlays first. Snapping runs
 * AutoAdjustStart, which narrows a subspace from the input points, and then AutoAdjustDone, which
 * draws the collected guides at the final point.
 */
using BaroqueUI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VRSketch4.AffineSpace;
using VRSketch4.Dialog;
using Plane = VRSketch4.AffineSpace.Plane;

// Base class for tools.

namespace VRSketch4 {
	/// <summary>
	/// Subclasses implement HandleHover and override the virtual hooks; the static part stores
	/// which tool and controller are being followed and when a click becomes a drag, an accept or a
	/// cancel.
	/// </summary>
	public abstract class ToolBase : MonoBehaviour {
		/// <summary>
		/// Tolerance used to decide whether a referential component is non-zero, whether a
		/// formatted length is a whole step, and whether a fixed distance counts as given.
		/// </summary>
		public const double EPSILON = 1e-5;
		/// <summary>
		/// Filled by InitializeAfterLoading from the SceneLoader and then shared by every tool
		/// instance.
		/// </summary>
		protected static ToolSelectionUI tsel_ui;
		protected static Model model;
		protected static Selection selection;
		/// <summary>
		/// Target of every Overlay* call; null before ActivateOverlays and after
		/// DeactivateOverlays, and swapped out for a while by TemporaryHiddenOverlays and
		/// UpdateSelectionDisplay.
		/// </summary>
		private static OverlayList overlays;
		/// <summary>
		/// Callbacks collected during one frame that must run after all other overlays of that
		/// frame; OverlayDone invokes and clears them before overlays.Done, and OverlayStart clears
		/// them again.
		/// </summary>
		private static OverlayFinishedDelegate overlay_finished;

		/// <summary>
		/// Recomputed in OverlayStart each frame; Color.clear means the selection is not drawn at
		/// all (see UpdateSelectionDisplay).
		/// </summary>
		protected static UnityEngine.Color overlay_selection_color;
		/// <summary>
		/// Reset to null every frame; FindClosest sets it to true when bit 128 of its ignore flags
		/// is set, and OverlayDone then draws the section plane pointer once.
		/// </summary>
		protected static bool? default_section_plane_pointer_should_be_shown = null;

		// this overlaps 40 cm in both directions, but should not be overlapped by any other selection overlay
		// because this overlay must allow finding other overlays and select parts of our group below it
		protected const float CURRENT_GROUP_BOUNDS_EXPAND = 0.42f;

		/// <summary>
		/// A thickness of zero makes OverlayEdge draw a one-pixel mesh line; any positive value
		/// makes it place a cylinder overlay of that thickness instead.
		/// </summary>
		public const float THIN_LINE = 0f;
		public const float HALFTHICK_LINE = 0.0025f;
		public const float THICK_LINE = 0.005f;
		public const float THICKER_LINE = 0.006f;
		public const float EXTRATHICK_LINE = 0.01f;
		public const float EXTRATHICK_FACE = 0.007f;

		/// <summary>
		/// Use inside a using block: the constructor swaps the shared list for a fresh started one,
		/// so overlays drawn in the block land there, and Dispose cancels, finishes and destroys
		/// that list before putting the previous one back. Nested blocks restore their lists in
		/// reverse order.
		/// </summary>
		public class TemporaryHiddenOverlays : IDisposable {
			OverlayList prev_overlays;
			public TemporaryHiddenOverlays() {
				prev_overlays = ToolBase.overlays;
				ToolBase.overlays = new OverlayList("Temporary for blinking", null);
				ToolBase.overlays.Start();
			}
			public void Dispose() {
				ToolBase.overlays.CancelCurrentOverlays();
				ToolBase.overlays.Done();
				ToolBase.overlays.Destroy();
				ToolBase.overlays = prev_overlays;
			}
		}

		/// <summary>
		/// Accumulates thin double-sided slabs into one mesh: each border point becomes two
		/// vertices, the even index shifted along +normal and the odd index along -normal, so the
		/// front and back faces get their own normals.
		/// </summary>
		protected class PolygonBuilder {
			private List<UnityEngine.Vector3> vertices = new List<UnityEngine.Vector3>();
			private List<UnityEngine.Vector3> normals = new List<UnityEngine.Vector3>();
			private List<int> triangles = new List<int>();

			/// <summary>
			/// 0.2 mm in world space turned into model units by dividing by the model's y scale,
			/// e.g. a scale of 0.5 gives 0.4e-3, so the slab stays the same apparent thickness at
			/// any zoom.
			/// </summary>
			public static float PolygonThickness => 0.2e-3f / model.transform.localScale.y;

			internal void AddConvexPolygon(Vector3d[] border, UnityEngine.Vector3 normal) {
				UnityEngine.Vector3 n_pt = normal * PolygonThickness;

				// Starting prev at the last point makes the first point also be tested against the
				// closing edge; a point within 1e-5 of the previous kept point (squared distance
				// below 1e-10) is skipped.
				Vector3d prev = border[border.Length - 1];
				int base0 = vertices.Count;
				for (int i = 0; i < border.Length; i++) {
					Vector3d v = border[i];
					if (Vector3d.Distance2(prev, v) < 1e-10)	// avoid 0-length edges for correct normal
						continue;
					vertices.Add((UnityEngine.Vector3)v + n_pt);
					normals.Add(normal);
					vertices.Add((UnityEngine.Vector3)v - n_pt);
					normals.Add(-normal);
					prev = v;
				}
				// At least three kept points, i.e. six vertex entries, are needed for one
				// triangle.
				if (vertices.Count < base0 + 6)
					return;
				// Fan triangulation from the first point: front triangles are (base0, i-2, i) and
				// back triangles use the odd copies in reverse order so they face the other way.
				// With four kept points, i runs over base0+4 and base0+6, giving two front and two
				// back triangles.
				for (int i = base0 + 4; i < vertices.Count; i += 2) {
					triangles.Add(base0);
					triangles.Add(i - 2);
					triangles.Add(i);
					triangles.Add(base0 + 1);
					triangles.Add(1 + i);
					triangles.Add(1 + i - 2);
				}
			}

			/// <summary>
			/// The bounds give a center and three half-axis vectors; faces lie at center plus or
			/// minus each of them.
			/// </summary>
			internal void AddBox(NotAlignedBounds nabounds, UnityEngine.Material border_mat = null) {
				Vector3d center = (Vector3d)nabounds.center;
				Vector3d dx = (Vector3d)nabounds.dx;
				Vector3d dy = (Vector3d)nabounds.dy;
				Vector3d dz = (Vector3d)nabounds.dz;
				AddBox(center, dx, dy, dz, border_mat);
			}

			internal void AddBox(Vector3d center, Vector3d dx, Vector3d dy, Vector3d dz, UnityEngine.Material border_mat = null) {
				// Each pass rotates the axes so a different one becomes dx, then draws the face at
				// +dx and, after flipping dx, the face at -dx: three passes make the six faces.
				// The same normal serves both opposite faces since each slab is double-sided.
				for (int i = 0; i < 3; i++) {
					var tmp = dx; dx = dy; dy = dz; dz = tmp;
					UnityEngine.Vector3 normal = UnityEngine.Vector3.Cross(dz, dy);
					// A face whose two spanning axes are almost parallel or zero has no usable
					// normal and is skipped.
					if (normal.sqrMagnitude < 1e-10 * 1e-10/*overlapping tiny box*/) continue;
					normal = normal.normalized;
					for (int j = 0; j < 2; j++) {
						Vector3d[] border = new Vector3d[] { center + dx - dy - dz, center + dx - dy + dz, center + dx + dy + dz, center + dx + dy - dz };
						AddConvexPolygon(border, normal);
						// Outlines go through the static OverlayLoop, so this path needs the
						// shared overlay list to be active.
						if (border_mat != null)
							OverlayLoop(border, border_mat);
						dx = -dx;
					}
				}
			}

			internal void ApplyToMesh(UnityEngine.Mesh mesh) {
				// Only valid after something produced triangles; BuildMesh checks this, direct
				// callers must do so themselves.
				Debug.Assert(triangles.Count > 0);
				MeshMaker.SetVerticesAndIndexFormat(mesh, vertices);
				mesh.SetNormals(normals);
				mesh.SetTriangles(triangles, submesh: 0, calculateBounds: true);
			}

			/// <summary>
			/// Returns false, and takes no overlay from the list, when nothing was triangulated.
			/// </summary>
			internal bool BuildMesh(UnityEngine.Material mat, UnityEngine.Material mat2 = null) {
				if (triangles.Count == 0)
					return false;
				UnityEngine.Mesh mesh = OverlayMesh(mat, mat2);
				ApplyToMesh(mesh);
				return true;
			}
		}

		/// <summary>
		/// Replaced by a new object each time the selection overlays are rebuilt or destroyed, so a
		/// reader can detect a change by comparing references.
		/// </summary>
		internal static object selection_overlays_tag;
		/// <summary>
		/// Remembered by UpdateSelectionDisplay; OverlayDone redraws the selection only when the
		/// color or the selection version differs from these.
		/// </summary>
		private static object last_selection_version;
		private static UnityEngine.Color last_selection_color;
		private static OverlayList selection_overlays;

		/// <summary>
		/// InitiateTracking sets 1 when the trigger is already held and 4 otherwise, StartUsingTool
		/// may set 5, and TrackMovements moves between states; 0 makes GetCurrentlyUsedTool and
		/// GetControllerUsingTool return null.
		/// </summary>
		private static int clicking_status; /* 0/1/2/3/4/5 - not pressing/being pressed/moving around/release-holding/release-nomovement/wait-for-press */
		/// <summary>
		/// Bit n set means the trigger of controller index n was already pressed last frame, so
		/// PressDown reports only new presses; -1 marks every trigger as already pressed, so a
		/// trigger held during activation or a modal dialog does not count.
		/// </summary>
		private static int pressing_status;
		/// <summary>
		/// Starts at -1 each frame, loses the bit of each controller whose trigger is up, and is
		/// copied into pressing_status at the end of ControllersUpdate. Example: controller 1
		/// released in frame A clears bit 1; pressed in frame B gives PressDown true there, and bit
		/// 1 is set again for frame C.
		/// </summary>
		private static int pressing_status_next_frame;

		private static BaroqueUI.Controller follow_ctrl;
		private static ToolBase follow_tb;
		/// <summary>
		/// Set by ContinueLockingUsingTool during HandleDrag and cleared right after
		/// TrackMovements, so a tool must call it every frame to stay in status 4.
		/// </summary>
		private static ToolBase locked_using_tb;
		private static StatEvent clicking_stat_event;
		/// <summary>
		/// Set on every fresh press at the end of ControllersUpdate; doubleclick_ctrl is dropped
		/// when that controller moves more than DISTANCE_DBLCLICK_MIN from doubleclick_origin.
		/// </summary>
		private static BaroqueUI.Timed.Time next_doubleclick_time;
		private static UnityEngine.Vector3 doubleclick_origin;
		private static BaroqueUI.Controller doubleclick_ctrl;
		/// <summary>
		/// Cleared at the start of every frame; tool code and ControllersUpdate set it when the
		/// other controller may start a teleport this frame.
		/// </summary>
		protected static bool other_ctrl_can_teleport;
		/// <summary>
		/// Teleport tool driven by the other controller while a tool is in use; non-null from the
		/// press that starts the teleport until accept or cancel.
		/// </summary>
		private static T_Teleport other_ctrl_is_teleporting;

		/// <summary>
		/// A press turns into a drag (status 2) once the controller moves more than 0.05 from where
		/// it was, or once it is held longer than 0.7 s.
		/// </summary>
		private const float DISTANCE_MOVEMENT_MIN = 0.05f;
		private const float DISTANCE_MOVEMENT_TIME = 0.7f;
		private const float DISTANCE_DBLCLICK_MIN = 0.02f;
		/// <summary>
		/// A second press by the same controller within 0.9 s, without moving more than 0.02,
		/// counts as a double click.
		/// </summary>
		private const float DOUBLE_CLICK_DELAY = 0.9f;

		/// <summary>
		/// Recorded by InitiateTracking and read by TrackMovements to decide between click and
		/// drag.
		/// </summary>
		private static BaroqueUI.Timed.Time track_start_time;
		private static UnityEngine.Vector3 initial_ctrl_position;

		/// <summary>
		/// Time before which the joystick will not repeat a scroll step; NegativeInfinity marks the
		/// joystick as back in its dead zone, so the next push steps at once.
		/// </summary>
		private static BaroqueUI.Timed.Time end_joystick_tick;

		/// <summary>
		/// Per face or edge flags handed to NewClosestFinder; filled by
		/// HideTemporarilyIgnoreVertices and dropped by ShowAllGeometry.
		/// </summary>
		private static Dictionary<FaceEdgeDefinition, bool[]> temp_ignore_vertices;

		// temporary hidden geometries...
		private static List<AbstractGeometry> temp_hidden = new List<AbstractGeometry>();
		private static bool invalidate_hidden_geometry = false;
		/// <summary>
		/// While true, ShowAllGeometry leaves hidden the geometries in temp_hidden, the list where
		/// _HideTemporarily records everything it hides.
		/// </summary>
		protected static bool lock_temp_hidden = false;

		/// <summary>
		/// Extra InputPoint that FindAlignment uses besides the selection's input points; while it
		/// is set, ControllersUpdate asks T_TapeMeasure to draw it each frame.
		/// </summary>
		public static InputPoint explicit_guide_point;

		/// <summary>
		/// Per-controller hint state obtained through GetAdditionalData: CustomHint writes it,
		/// SendCustomHint reads it in OverlayDone, and OverlayStart clears it each frame.
		/// </summary>
		private class AnyCustomHint {
			internal string hint;
			internal string touchpad_hint;
			internal string joystick_hint;
			internal BaroqueUI.Controller.CreateCustomHint create_custom_hint;
			internal bool others;
			internal bool all_hints_disabled;
			internal void Clear() {
				hint = null;
				touchpad_hint = null;
				joystick_hint = null;
				create_custom_hint = null;
				// Defaults to true so a controller no tool spoke to this frame still gets the
				// default grip and touchpad hints.
				others = true;
				all_hints_disabled = false;
			}
		}
		private static AnyCustomHint[] custom_hint;

		/// <summary>
		/// Per-controller dwell detector: hovering near the same selectable for 0.3 s while the
		/// controller moves slower than 0.5 turns that spot into a new input point.
		/// </summary>
		private class InputPointCandidate {
			internal BaroqueUI.Timed.Time end_time;
			internal Selection.Select prev_select;
			internal AffineSubspace stick_to_subspace;
			internal void MaterializeNewInputPoint(BaroqueUI.Controller ctrl, Selection.Select closest, InputPoint initial_input_point = null) {
				// end_time.seconds == 0 means idle; a void target or a fast controller puts it
				// back to idle.
				if (!(closest is Selection.SelectVoid) && ctrl.velocity.magnitude < 0.5f) {
					// A locked selection is unwrapped so the dwell compares the underlying target.
					if (closest is LockableInputPointSetting.SelectLocked lck)
						closest = lck.original;
					// First frame near a new target, or the target changed: start the 0.3 s timer
					// on it. Staying near the same target until the timer expires adds an input
					// point at the target's position in its own subspace.
					if (end_time.seconds == 0 || !selection.SelectNear(prev_select, closest)) {
						end_time = BaroqueUI.Timed.time + 0.3f;
						prev_select = closest;
						stick_to_subspace = closest.GetSubspace();
					}
					else if (BaroqueUI.Timed.time >= end_time) {
						InputPoint ip = new InputPoint(selection);
						ip.SetPosition(closest, closest.GetSubspace());
						selection.AddInputPoint(ip);
						end_time.seconds = -1;
					}
				}
				else
					end_time.seconds = 0;
			}
		}
		/// <summary>
		/// One candidate per controller; Cancel sets it to null so every dwell starts over.
		/// </summary>
		private static InputPointCandidate[] input_point_candidates;

		/* normally AdjustAtDistance moves the point on the selected subspace.  This internal technical
		  class can override this behavior so that the returned point belongs instead to a new subspace
		  parallel to the original one. */
		public class IgnoreSnaps {
			/// <summary>
			/// Queried through the static Snap overloads, which treat a null IgnoreSnaps as an
			/// empty set.
			/// </summary>
			private readonly AffineSubspace[] subspaces;

			private IgnoreSnaps(AffineSubspace[] subspaces) {
				this.subspaces = subspaces;
			}
			public static IgnoreSnaps AtPoint(Vector3d pt) {
				return new IgnoreSnaps(new AffineSubspace[] { new SinglePoint(pt) });
			}
			public static IgnoreSnaps AlongModelAxes(Vector3d pt) {
				// Three lines through pt along the first three model axes; AlongModelPlanes uses
				// axes 3 to 5 as plane normals instead.
				return new IgnoreSnaps(new AffineSubspace[] { new Line(pt, model.axes[0].normalized), new Line(pt, model.axes[1].normalized), new Line(pt, model.axes[2].normalized) });
			}
			public static IgnoreSnaps AlongModelPlanes(Vector3d pt) {
				return new IgnoreSnaps(new AffineSubspace[] { Plane.FromPointAndNormal(pt, model.axes[3].normalized), Plane.FromPointAndNormal(pt, model.axes[4].normalized), Plane.FromPointAndNormal(pt, model.axes[5].normalized) });
			}
			public static IgnoreSnaps InSubspace(AffineSubspace subspace) {
				return new IgnoreSnaps(new AffineSubspace[] { subspace });
			}
			public static IgnoreSnaps InSubspaces(IEnumerable<AffineSubspace> subspaces) {
				// Copies the sequence into an array so later changes to the source do not affect
				// the set.
				return new IgnoreSnaps(new List<AffineSubspace>(subspaces).ToArray());
			}

			public int Count {
				get {
					return subspaces.Length;
				}
			}

			/// <summary>
			/// True when the point lies in any listed subspace; the pair form needs both points in
			/// the same subspace, and the subspace form needs it to be contained in one of them.
			/// </summary>
			private bool Snap(Vector3d point) {
				foreach (AffineSubspace subspace in subspaces)
					if (subspace.Contains(point))
						return true;
				return false;
			}
			private bool Snap(Vector3d point1, Vector3d point2) {
				foreach (AffineSubspace subspace in subspaces)
					if (subspace.Contains(point1) && subspace.Contains(point2))
						return true;
				return false;
			}
			private bool Snap(AffineSubspace subspace) {
				foreach (AffineSubspace other in subspaces)
					if (other.Contains(subspace))
						return true;
				return false;
			}

			public static bool Snap(IgnoreSnaps ignore_snaps, Vector3d point) {
				return ignore_snaps != null && ignore_snaps.Snap(point);
			}
			public static bool Snap(IgnoreSnaps ignore_snaps, Vector3d point1, Vector3d point2) {
				return ignore_snaps != null && ignore_snaps.Snap(point1, point2);
			}
			public static bool Snap(IgnoreSnaps ignore_snaps, AffineSubspace subspace) {
				return ignore_snaps != null && ignore_snaps.Snap(subspace);
			}
		}

		/// <summary>
		/// Deferred drawing callback that receives the final position and token once all
		/// adjustments are done; AutoAdjustDone invokes the combined delegate.
		/// </summary>
		public delegate void AOverlay(Vector3d position, AdjustToken aatoken);

		/// <summary>
		/// Options for AutoAdjust: max_inputpoints 0 means all input points (capped at 2 while
		/// hovering, see NumInputPoints), and fixed_distance is used only when
		/// fixed_distance_origin is set.
		/// </summary>
		public struct AdjustOpt {
			public bool hovering;
			public bool force_ip_overlay;
			public bool thick_ip_overlay;
			public bool align_isocele;
			/* what is the maximum number of inputpoints to take in consideration */
			public int max_inputpoints;
			/* if non-null, the point at which attach_distance is a fixed distance */
			public Vector3d? fixed_distance_origin;
			/// <summary>
			/// When true, the base input point gets a null origin in AddAlignment even though
			/// fixed_distance_origin is set.
			/// </summary>
			public bool fixed_distance_origin_not_for_remotes;
			public double fixed_distance;
			/* it's possible not to use global ctrl.position that way */
			public BaroqueUI.Controller follow_ctrl;
			/// <summary>
			/// Null means no subspace is ignored.
			/// </summary>
			public IgnoreSnaps ignore_snaps;
		}

		/// <summary>
		/// Carries the subspace that shrinks as alignments are found, and the chain of overlay
		/// callbacks to run at the end.
		/// </summary>
		public struct AdjustToken {
			internal AffineSubspace subspace;
			internal AOverlay aov;
			internal bool ip_overlay_drawn; // not initialized, set by AddAlignment()
		}

		/// <summary>
		/// Per-controller haptic state: remembers the last alignment subspace so a pulse fires only
		/// when the alignment changes.
		/// </summary>
		private class HapticFeedback {
			// enforces a minimum time interval between two vibrations
			internal const float MIN_TIME_INTERVAL = 0.15f; // seconds
			/// <summary>
			/// Pulse strengths passed to HapticPulse: weaker while hovering, stronger while
			/// dragging or scrolling.
			/// </summary>
			internal const int STRENGTH_HOVERING = 300;
			internal const int STRENGTH_DRAGGING = 500;
			internal int extra_alignment; // '1' if a circle or counterpart arc endpoint
			internal BaroqueUI.Timed.Time silent_before;
			/// <summary>
			/// Starts as the whole space, so the first alignment to any smaller subspace pulses.
			/// </summary>
			internal AffineSubspace subspace = WholeSpace.singleton;
		}
		private static HapticFeedback[] haptic_feedback;

		public delegate void AddGrayedToolDelegate(GrayTool grayedTool, GrayTool parentTool);

		//*********************
		// functions for tools 
		//*********************

		protected virtual void InitializeTool() { }
		/// <summary>
		/// Called once per frame for each idle controller whose tool this is; returning true starts
		/// using the tool with that controller.
		/// </summary>
		protected abstract bool HandleHover(BaroqueUI.Controller controller);
		protected virtual void HandleCancel() { }
		protected virtual void HandleAccept() { }
		/// <summary>
		/// Asked right after HandleAccept; returning true restarts tracking on the same controller
		/// instead of finishing.
		/// </summary>
		protected virtual bool ContinueDragAfterAccept(BaroqueUI.Controller follow_ctrl, BaroqueUI.Controller other_ctrl = null) {
			return false;
		}
		protected virtual void HandleDrag(BaroqueUI.Controller follow_ctrl, BaroqueUI.Controller other_ctrl = null) { }
		/// <summary>
		/// Returning true makes a quick press and release end the use at once, instead of waiting
		/// for a second press in status 3.
		/// </summary>
		protected virtual bool AlwaysStopAfterTriggerRelease() {
			return false;
		}
		protected virtual void MoveScrollWheel(bool up) { }
		protected virtual bool HandleCustomJoystick(BaroqueUI.Controller ctrl) {
			return false;
		}
		protected virtual void SerializeExtraOverlays(ISerialization ser) { }
		public virtual void HandleClickToolBoxButton() { }
		public virtual void SwitchToToolOnController(BaroqueUI.Controller ctrl) { }
		/// <summary>
		/// Returning true makes a press on any controller, not only the followed one, end the
		/// waiting status 3.
		/// </summary>
		protected virtual bool DragClickBothControllers() {
			return false;
		}
		public virtual bool IsEditTool() {  // hides model when RenderModel==Selection, shows editing overlays
			return true;
		}
		public virtual bool ShouldShowReferencial() {
			return IsEditTool();
		}
		protected virtual string GetStatToolName() {
			return GetType().Name;
		}
		public virtual bool LocalToolGripDown(BaroqueUI.Controller ctrl) {
			return false;
		}
		public virtual void PrepareMenuOptions(AddGrayedToolDelegate add_tool) { }
		protected virtual CustomizeController.ETouchpadHighlight TouchpadHighlight(BaroqueUI.Controller ctrl) {
			return CustomizeController.ETouchpadHighlight.MenuIcon;
		}
		/// <summary>
		/// Edit tools need a connection that allows edits; other tools always work.
		/// </summary>
		protected virtual bool WorksWithConnection() {
			return (IsEditTool() ? SceneLoader.Get<NetworkConn>().IsConnectedForEdits() : true);
		}
		public virtual bool EnableMenuButton() {
			return true;
		}

		public virtual IEnumerable<PopupMenuItem> ToolMenuCommands(BaroqueUI.Controller ctrl) {
			/* ctrl is the controller that triggered the popup menu.  It may not be it on
			   which the tool was originally activated.  Always based your cmds on the
			   current state of the tool. */

			return Array.Empty<PopupMenuItem>();
		}

		protected PopupMenuItem DistanceMenuItem(string text, BaroqueUI.Controller ctrl, double distance, RecognizeNumbers.NumberRecognized on_set_number, bool active = true) {
			// The item only does something while some controller is using a tool; clicking it
			// opens the distance keypad seeded with the given distance.
			active &= (GetControllerUsingTool() != null);
			return new PopupMenuItem(text, PopupMenuItem.ActionIf(active, delegate {
				DistanceKeypad.OpenKeypad(ctrl, 0.1f, distance, on_set_number);
			}));
		}

		protected PopupMenuItem LockMenuItem(bool active = true) {
			// Disabled, under the label "lock direction", when no tool is in use or there is no
			// default lock text; the tooltip is omitted while a lock is already in place.
			active &= (GetControllerUsingTool() != null);
			string text = null;
			if (active) {
				text = LockableInputPointSetting.GetDefaultLockMenuText();
			}

			string tooltip = LockableInputPointSetting.CurrentlyLocked() ? null : "Lock movements to the current\naxis or plane, even if you\nmove the controller away\n(like the shift key in SketchUp)";
			if (text == null) {
				return new PopupMenuItem("lock direction", on_click: null, tooltip);
			}
			else {
				return new PopupMenuItem(text,
								   LockableInputPointSetting.LockMenuSelected,
								   tooltip);
			}
		}

		/// <summary>
		/// Adds a title row and then one row per group of numbers, marking the current value with a
		/// check. Example: numbers {{1,2,4}} with current 2 gives the row "1", "✓2", "4", and
		/// clicking cell index 2 calls onChanged(4).
		/// </summary>
		protected void AddDigitsMenu(List<PopupMenuItem> cmds, string title,
						  int[][] numbers, int current, UnityEngine.Events.UnityAction<int> onChanged) {
			cmds.Add(new PopupMenuItem(title, PopupMenuItem.ECheckbox.Centered, on_click: null));
			foreach (int[] number_columns in numbers) {
				var linesep = from i in number_columns
							  let s = i.ToString()
							  select current == i ? ("✓" + s) : s;
				cmds.Add(new PopupMenuItem(linesep.ToArray(),
					delegate (int linesep_index) {
						int new_value = number_columns[linesep_index];
						onChanged(new_value);
					}));
			}
		}

		//****************************************
		// public functions called from the outside 
		//****************************************

		public static void InitializeAfterLoading() {
			// Must run before FindTool can return a tool; InitializeTool is called on every tool
			// under the tool selection UI, inactive ones included.
			tsel_ui = SceneLoader.Get<ToolSelectionUI>();
			model = SceneLoader.Get<Model>();
			selection = SceneLoader.Get<Selection>();
			foreach (ToolBase tool in FindAllTools())
				tool.InitializeTool();
		}

		public static void ActivateOverlays() {
			// Resets click tracking and input points, marks every trigger as already pressed,
			// creates the editing overlay list and only then registers ControllersUpdate, which
			// relies on all of these.
			Debug.Assert(overlays == null);	// not existing OverlayList first time
			clicking_status = 0;
			pressing_status = -1;
			SceneLoader.Get<Selection>().ClearInputPoints();
			LockableInputPointSetting.Reset();
			overlays = new OverlayList("Editing", null);	// only overlays below "Editing", ToolPopupMenu does its own handling
			tsel_ui.SetUpdateEvent(ToolSelectionUI.UpdateEventNum.TOOL, ControllersUpdate);
		}
		public static void DeactivateOverlays() {
			// Unregisters first so ControllersUpdate cannot run on the destroyed list; dropping
			// haptic_feedback resets every controller's haptic state.
			tsel_ui.SetUpdateEvent(ToolSelectionUI.UpdateEventNum.TOOL, null);
			overlays.Destroy();
			overlays = null;
			haptic_feedback = null;
			SwipeDetection.DeactivateOverlays();
		}

		public static object SuspendControllersUpdate(bool hide_editing_icons = false) {
			// Saves and clears every update event listed in _UE_SUSPEND and returns them as an
			// opaque token, which RestoreControllersUpdate must get back unchanged.
			SceneLoader.Get<TextOnController>().SetText(TextOnController.Usage.ToolOverride, null);
			BaroqueUI.ControllersUpdateEvent[] res = new BaroqueUI.ControllersUpdateEvent[ToolSelectionUI._UE_SUSPEND.Length];
			for (int i = 0; i < ToolSelectionUI._UE_SUSPEND.Length; i++) {
				res[i] = tsel_ui.GetUpdateEvent(ToolSelectionUI._UE_SUSPEND[i]);
				tsel_ui.SetUpdateEvent(ToolSelectionUI._UE_SUSPEND[i], null);
			}
			if (hide_editing_icons && overlays != null)
				overlays.GetParent().SetActive(false);
			return res;
		}
		public static void RestoreControllersUpdate(object saved) {
			// Restores the saved events by index, shows the overlays again and marks every trigger
			// as pressed, so a trigger held when the dialog closed is not taken as a new press.
			BaroqueUI.ControllersUpdateEvent[] input = (BaroqueUI.ControllersUpdateEvent[])saved;
			for (int i = 0; i < ToolSelectionUI._UE_SUSPEND.Length; i++)
				tsel_ui.SetUpdateEvent(ToolSelectionUI._UE_SUSPEND[i], input[i]);
			SceneLoader.Get<TextOnController>().Deactivate(TextOnController.Usage.ToolOverride);
			if (overlays != null)
				overlays.GetParent().SetActive(true);
			// lost releases events, seems to work better
			pressing_status = -1;
			ClosedModalDialogButContinueUsingTool();
		}
		public static bool ControllersUpdateWasSuspended() {
			// Judged by the first suspendable slot only.
			return tsel_ui.GetUpdateEvent(ToolSelectionUI._UE_SUSPEND[0]) == null;
		}

		public static T FindTool<T>() where T : ToolBase {
			// The scene lookup includes inactive tools.
			if (tsel_ui == null)    // can be called when all ToolBase's have start()ed,
				return null;        //   but before one calls InitializeAfterLoading()
			return tsel_ui.GetComponentInChildren<T>(true);
		}

		public static ToolBase[] FindAllTools() {
			// Includes inactive tools, so tools not currently shown are also returned.
			return tsel_ui.GetComponentsInChildren<ToolBase>(true);
		}

		// called at the beginning of ControllersUpdate()
		private static void OverlayStart() {
			// Clears the per-frame state: deferred callbacks, custom hints, straight guide
			// lengths, selection color and section-pointer request, before any tool draws.
			overlay_finished = null;
			overlays.Start();

			if (custom_hint != null) {
				foreach (AnyCustomHint v in custom_hint)
					v.Clear();
			}

			// Allocated once and zeroed each frame, since the partial-square guides in
			// overlay_finished only consider straight guides recorded in the same frame.
			if (straight_guides_length == null)
				straight_guides_length = new double[6];
			Array.Clear(straight_guides_length, 0, 6);

			overlay_selection_color = tsel_ui.any_editing_tool ? Selection.SELECTION_COLOR : UnityEngine.Color.clear;

			default_section_plane_pointer_should_be_shown = null;

			// A null value starts a background computation of the current group's bounds; its
			// answer is then polled each frame without blocking.
			if (selection.current_group_bounds == null) {				// must recompute currently showing bounds
				Geometry geometry = selection.geometry;
				selection.current_group_bounds = new BkgndThread.Compute<Bounds?>(delegate () {
					using (Geometry.ReadAccess ra = geometry.TryReadAccess()) {   // this may block for some time:
						if (ra == null)                                     // may be blocked while loading
							return (Bounds?)null;
						if (geometry.CurrentGroupIsTopLevel())      // no need to compute or show
							return new Bounds();
						GroupGeometry gg = ra.CurrentGroup();
						return ra.GetLocalBoundsTransformed(gg.gdef.cdef, model.edit_transform_f_inv);
					}
				});
			}

			Bounds? current_group_bounds;
			// A null answer means read access was not available, so the value is reset and
			// recomputed next frame; an empty Bounds, given for a top-level group, has zero
			// extents and draws nothing.
			if (selection.current_group_bounds.TryGetAnswer(out current_group_bounds)) {
				if (current_group_bounds == null)               // failed to compute it, prepare it for recomputing next frame
					selection.current_group_bounds = null;
				else {
					if (current_group_bounds.Value.extents != UnityEngine.Vector3.zero) {
						Bounds bounds = current_group_bounds.Value;
						bounds.Expand(CURRENT_GROUP_BOUNDS_EXPAND);
						NotAlignedBounds nabounds = new NotAlignedBounds(bounds, model.edit_transform_f);
						OverlayBoxEdges(nabounds, selection.groupBoundingBoxMaterial, thickness: 0.0f, use_uv: true);
					}
				}
			}

			// Only while no tool is in use: a selection changed since the last send is pushed once
			// through a one-shot event.
			if (clicking_status == 0 && selection.currently_selected.Version != selection.version_selection_in_sketchup)
				SceneLoader.OneShotEvent(SendSelectionUpdateToSketchup);

			// Undoes TemporarilyHideOverlays or a hidden suspend, so hiding lasts at most until
			// the next frame.
			if (!overlays.GetParent().activeSelf)
				overlays.GetParent().SetActive(true);
		}

		public static void TemporarilyHideOverlays() {
			if (overlays != null) {
				GameObject parent = overlays.GetParent();
				if (parent != null)
					parent.SetActive(false);
			}
		}

		// Displays a line or a thick cylinder.
		public static void OverlayEdge(Vector3d p1d, Vector3d p2d, UnityEngine.Material mat = null, float thickness = 0.0f,
				bool use_uv = false, bool for_removal = false) {
			// Thin edges become a two-vertex line mesh and thick ones a cylinder overlay; with
			// use_uv the line's u coordinate spans ten times its world length, e.g. an edge 0.5 m
			// long in world space gets u from 0 to 5, so dashed textures repeat by world distance.
			UnityEngine.Vector3 p1 = p1d;
			UnityEngine.Vector3 p2 = p2d;

			if (!p1.IsFinite() || !p2.IsFinite())   // possibly overflow if edges is too large
				return;

			if (thickness <= 0.0) {
				UnityEngine.Mesh mesh = OverlayMesh(mat, for_removal: for_removal);
				mesh.vertices = new UnityEngine.Vector3[] { p1, p2 };
				mesh.SetIndices(new int[] { 0, 1 }, UnityEngine.MeshTopology.Lines, submesh: 0, calculateBounds: true);
				if (use_uv) {
					UnityEngine.Vector3 diff = model.transform.TransformVector((UnityEngine.Vector3)(p2d - p1d));
					UnityEngine.Vector2 totlength = new UnityEngine.Vector2(diff.magnitude * 10, 0);
					if (!totlength.IsFinite())
						totlength = UnityEngine.Vector2.zero;
					mesh.uv = new UnityEngine.Vector2[] { UnityEngine.Vector2.zero, totlength };
				}
			}
			else {
				O_Cylinder cyl = overlays.NextOverlay(selection.cylinderPrefab);
				cyl.SetMaterial(mat);
				cyl.SetPosition(p1, p2, thickness);
			}
		}

		public static void OverlayEdge(O_InstancedEdges oi, Vector3d p1d, Vector3d p2d) {
			oi.Add(p1d, p2d);
		}

		// indicates (x,y,z) = (bit 2,bit 1,bit 0) and dim = number of alignments
		private static int AlignmentOfEdge_Ref(Vector3d direction, out int dim) {
			// Example: direction (0, 2, 0.3) has y and z above EPSILON, so it returns 2 + 4 = 6
			// with dim = 2; an exact axis direction gives dim = 1.
			bool x = Math.Abs(direction.x) > EPSILON;
			bool y = Math.Abs(direction.y) > EPSILON;
			bool z = Math.Abs(direction.z) > EPSILON;
			dim = (x ? 1 : 0) + (y ? 1 : 0) + (z ? 1 : 0);
			return (x ? 1 : 0) + (y ? 2 : 0) + (z ? 4 : 0);
		}
		public static int AlignmentOfEdge(Vector3d direction, out int dim) {
			// The direction is first expressed in the model's referential, so the bits refer to
			// the model axes rather than world axes.
			return AlignmentOfEdge_Ref(model.VectorToReferential(direction), out dim);
		}

		private static void _OverlayEdgePartialSquare(Vector3d p1, Vector3d p2, Material mat) {
			double length;
			// Skips the part already covered by a straight guide recorded this frame in the same
			// signed axis direction. Example: a +x guide of 0.3 and a +x edge of 0.5 draws only
			// the last 0.2; a guide of 0.5 or more draws nothing.
			int direction = _AxisDirection(p1, p2, out length);
			double gl = straight_guides_length[direction];
			if (gl > 0) {
				if (gl >= length)
					return;
				p1 += (p2 - p1).normalized * gl;
			}
			OverlayEdge(p1, p2, mat, 0.0f);
		}
		private static double[] straight_guides_length;
		// straight_guides_length = { x, y, z, -x, -y, -z }

		// Guide overlays for specific alignments.
		public static void OverlayEdgeForAlignment(Vector3d v1d, Vector3d v2d, float thickness,
                 bool thick_dashed = false, bool force_gray = false) {
			// Works in the model referential so that the alignment flags pick the guide color from
			// COLOR_FOR_ALIGNMENT.
			Vector3d p1 = model.PositionToReferential(v1d);
			Vector3d p2 = model.PositionToReferential(v2d);
			int dim;
			int flags = AlignmentOfEdge_Ref(p2 - p1, out dim);
			// Gray means flag 0; a dim of 2 is also treated as 0 so no corner marker is drawn.
			if (force_gray) {
				flags = 0;
				dim = (dim != 2) ? dim : 0;
			}
			UnityEngine.Color color = Selection.COLOR_FOR_ALIGNMENT[flags];
			Material mat = Selection.GetMaterial(color);
			// Draws a small corner marker at p1: v1 is clamped to at most DistanceVertexMin from
			// v0 on each component, and factor keeps the smallest clamping ratio. Example: v0 =
			// (0,0,0), v1 = (1,0.5,0), dvmin 0.1 gives factor 0.1 and v1 = (0.1,0.1,0).
			if (dim == 2) {   // axis-aligned but not parallel to model axes
				Vector3d v0 = p1;
				Vector3d v1 = p2;
				bool show_segment = true;
				double factor = 1.0;
				double dvmin = selection.DistanceVertexMin();
				for (int i = 0; i < 3; i++)
					if (Math.Abs(v1[i] - v0[i]) > dvmin) {
						double newfactor = dvmin / Math.Abs(v1[i] - v0[i]);
						factor = Math.Min(factor, newfactor);
						v1[i] = v0[i] + (v1[i] > v0[i] ? dvmin : -dvmin);
					}
				// For thin guides the diagonal line then starts factor of the way along; when no
				// component needed clamping the marker already spans the whole edge, so the line
				// is skipped.
				if (thickness == 0) {
					if (factor < 1.0)   // compute factor to find the length of the visible part
						p1 += (p2 - p1) * factor;
					else
						show_segment = false;
				}
				Vector3d v2 = v0, v3 = v1;
				// Flags with x set swap the x component, otherwise z; in the example flags 3 gives
				// v2 = (0.1,0,0) and v3 = (0,0.1,0), the two corners of the marker.
				int swap = ((flags & 1) == 1) ? 0 : 2;
				v2[swap] = v1[swap];
				v3[swap] = v0[swap];
				v0 = model.ReferentialToPosition(v0);
				v2 = model.ReferentialToPosition(v2);
				v1 = model.ReferentialToPosition(v1);
				v3 = model.ReferentialToPosition(v3);
				// The two sides starting at v0 are deferred to OverlayDone so they can be
				// shortened by straight guides drawn later in the frame; the two far sides are
				// drawn now.
				overlay_finished += (() => _OverlayEdgePartialSquare(v0, v2, mat));
				overlay_finished += (() => _OverlayEdgePartialSquare(v0, v3, mat));
				OverlayEdge(v2, v1, mat, 0.0f);
				OverlayEdge(v1, v3, mat, 0.0f);
				if (!show_segment)
					return;
			}
			else if (dim == 1 && thickness == 0) {  // record line to decorate
				double length;
				int direction = _AxisDirection(p1, p2, out length);
				straight_guides_length[direction] = Math.Max(straight_guides_length[direction], length);
			}
			v1d = model.ReferentialToPosition(p1);
			if (thick_dashed) {
				mat = Selection.GetThickDashedLineMaterial(color);
				OverlayEdge(v2d, v1d, mat, 0.0f, use_uv: true);   // inversed order to have correct texture orientation
			}
			else
				OverlayEdge(v1d, v2d, mat, thickness);
		}

		/// <summary>
		/// Returns the index of the largest signed component in the order x, y, z, -x, -y, -z, with
		/// ties keeping the earlier one. Example: (0, -3, 1) gives 4 with length 3.
		/// </summary>
		private static int _AxisDirection(Vector3d p1, Vector3d p2, out double length) {
			Vector3d direction = p2 - p1;
			length = direction.x;
			int dir = 0;         //x
			if (direction.y > length) {
				length = direction.y;
				dir = 1;         //y
			}
			if (direction.z > length) {
				length = direction.z;
				dir = 2;         //z
			}
			if (-direction.x > length) {
				length = -direction.x;
				dir = 3;         //-x
			}
			if (-direction.y > length) {
				length = -direction.y;
				dir = 4;         //-y
			}
			if (-direction.z > length) {
				length = -direction.z;
				dir = 5;         //-z
			}
			Debug.Assert(length >= 0.0);
			return dir;
		}

		public static void OverlayRay(UnityEngine.Ray ray, float length, UnityEngine.Material line_mat) {
			if (length > 0.0f) {
				// The cap is 1000 world units turned into model units, then at most 100000 model
				// units.
				float max_length = 1000.0f / model.transform.localScale.y;   // limit length in world coordinates
				length = Mathf.Min(length, max_length, 100000.0f);  // don't explode
				OverlayEdge((Vector3d)ray.origin, (Vector3d)(ray.origin + length * ray.direction), line_mat, 0.0f);
			}
		}

		// Overlay a 2D loop on the main plane.  The material is with respect to model.transform.
		public static void OverlayLoop(FaceDefinition.Loop loop, Material mat,
				bool closed = true, float thickness = 0.0f, bool for_removal = false) {
			// Each overload ends in the List<Vector3> version below, or adds instanced edges.
			OverlayLoop(loop.EnumVertices(), mat, closed, thickness, for_removal);
		}

		public static void OverlayLoop(O_InstancedEdges oi, FaceDefinition.Loop loop) {
			OverlayLoop(oi, loop.EnumVertices());
		}

		public static void OverlayLoop(IEnumerable<Vector3d> loop, Material mat,
				bool closed = true, float thickness = 0.0f, bool for_removal = false) {
			// Converts to single-precision positions for the mesh.
			List<UnityEngine.Vector3> lpos = new List<UnityEngine.Vector3>();
			foreach (Vector3d v in loop)
				lpos.Add(v);
			OverlayLoop(lpos, mat, closed, thickness, for_removal);
		}
		public static void OverlayLoop(O_InstancedEdges oi, IEnumerable<Vector3d> loop) {
			// Adds an edge between consecutive points plus the closing edge from the last point
			// back to the first; an empty loop adds nothing.
			UnityEngine.Vector3? first = null;
			UnityEngine.Vector3 prev = UnityEngine.Vector3.zero;
			foreach (Vector3d v in loop) {
				UnityEngine.Vector3 next = v;
				if (first == null)
					first = next;
				else
					oi.Add(prev, next);
				prev = next;
			}
			if (first != null)
				oi.Add(prev, first.Value);
		}

		public static void OverlayLoop(List<UnityEngine.Vector3> loop, Material mat,
				 bool closed = true, float thickness = 0.0f, bool for_removal = false) {
			// Thin loops are one line-strip mesh, repeating index 0 at the end when closed; thick
			// loops become one cylinder per edge, starting from the last point when closed.
			if (thickness <= 0.0) {
				UnityEngine.Mesh mesh = OverlayMesh(mat, for_removal: for_removal);
				MeshMaker.SetVerticesAndIndexFormat(mesh, loop);
				int n = loop.Count;
				int[] indices = new int[n + (closed ? 1 : 0)];
				for (int i = 0; i < n; i++)
					indices[i] = i;
				if (closed)
					indices[n] = 0;
				mesh.SetIndices(indices, UnityEngine.MeshTopology.LineStrip, submesh: 0, calculateBounds: true);
			}
			else {
				int n = loop.Count;
				Vector3d v1 = (Vector3d)loop[closed ? n - 1 : 0];
				for (int i = closed ? 0 : 1; i < n; i++) {
					Vector3d v2 = (Vector3d)loop[i];
					OverlayEdge(v1, v2, mat, thickness);
					v1 = v2;
				}
			}
		}

		public static void OverlaySquareOnPlane(Vector3d center, Vector3d normal, double edge_size, UnityEngine.Material mat, float thickness = 0.0f) {
			Vector3d offset;
			// Picks a helper vector perpendicular to the normal, avoiding one close to zero:
			// (0,-z,y) when the normal is mostly along y (y² · 0.3 greater than x² + z²), else
			// (-z,0,x).
			if (normal.y * normal.y * 0.3 > normal.x * normal.x + normal.z * normal.z) {
				offset = new Vector3d(0, -normal.z, normal.y);
			}
			else {
				offset = new Vector3d(-normal.z, 0, normal.x);
			}
			// offset gets half the edge size; up has that same length only when normal is a unit
			// vector.
			offset *= 0.5 * edge_size / offset.magnitude;
			Vector3d up = Vector3d.Cross(normal, offset);
			OverlayEdge(center - offset - up, center - offset + up, mat, thickness);
			OverlayEdge(center - offset + up, center + offset + up, mat, thickness);
			OverlayEdge(center + offset + up, center + offset - up, mat, thickness);
			OverlayEdge(center + offset - up, center - offset - up, mat, thickness);
		}

		public static void OverlayHiddenEdge(Vector3d p1, Vector3d p2) {
			// use_uv lets the hidden-edge material's texture repeat by world length.
			OverlayEdge(p1, p2, selection.hiddenEdgeMaterial, 0.0f, use_uv: true);
		}

		protected static Vector3d ShiftUpwards(Vector3d position, UnityEngine.Quaternion rotation, float shift_upwards) {
			// The shift is in world units and is divided by the model scale, then applied along
			// the rotation's up axis.
			shift_upwards /= model.transform.localScale.y;
			UnityEngine.Vector3 up = rotation * new UnityEngine.Vector3(0, shift_upwards, 0);
			return position + (Vector3d)up;
		}
		public void OverlayPointer(Vector3d position, UnityEngine.Quaternion rotation, float shift_upwards) {
			// The instance overloads use the toolPrefab of the GrayTool component on the same
			// object.
			OverlayPointer(ShiftUpwards(position, rotation, shift_upwards), rotation);
		}
		public UnityEngine.GameObject GetToolPrefab() {
			return GetComponent<GrayTool>().toolPrefab.gameObject;
		}
		public void OverlayPointer(Vector3d position, UnityEngine.Quaternion rotation) {
			O_Pointer prefab = GetComponent<GrayTool>().toolPrefab;
			OverlayPointer(position, rotation, prefab);
		}
		public static O_Pointer OverlayPointer(Vector3d position, UnityEngine.Quaternion rotation, O_Pointer prefab) {
            Debug.Assert(prefab != null);
			O_Pointer p = overlays.NextOverlay(prefab);
			p.SetPosition(position, rotation);
			return p;
		}
		public static O_Pointer OverlayPointer(Vector3d position, UnityEngine.Quaternion rotation, O_Pointer prefab, float shift_upwards) {
			return OverlayPointer(ShiftUpwards(position, rotation, shift_upwards), rotation, prefab);
		}
		public static O_PointerWithMat OverlayPointer(Vector3d position, UnityEngine.Quaternion rotation, O_PointerWithMat prefab, UnityEngine.Material mat) {
			Debug.Assert(prefab != null && mat != null);
			O_PointerWithMat p = overlays.NextOverlay(prefab);
			p.SetPosition(position, rotation);
			p.SetMaterial(mat);
			return p;
		}

		// overlay an UV quad with the given material
		protected static void OverlayUVRectangle(Vector3d p1, UnityEngine.Vector2 uv1, Vector3d p2, UnityEngine.Vector2 uv2,
				 Vector3d p3, UnityEngine.Vector2 uv3, Vector3d p4, UnityEngine.Vector2 uv4, UnityEngine.Material mat) {
			// Builds eight vertices: the four corners facing the normal, and a copy facing -normal
			// with reversed triangles, so the quad is seen from both sides; a degenerate quad,
			// cross product below 1e-10, is skipped.
			Vector3d n = Vector3d.Cross(p3 - p1, p2 - p1);              // normal to the quad
			double nmag = n.magnitude;
			if (nmag < 1e-10)   // too small
				return;

			UnityEngine.Mesh mesh = OverlayMesh(mat);
			mesh.vertices = new UnityEngine.Vector3[8] {
				p1, p2, p3, p4, p1, p2, p3, p4
			};
			UnityEngine.Vector3 normal = (UnityEngine.Vector3)(n / nmag);
			mesh.normals = new UnityEngine.Vector3[8] {
				normal, normal, normal, normal, -normal, -normal, -normal, -normal
			};
			mesh.uv = new UnityEngine.Vector2[8] {
				uv1, uv2, uv3, uv4, uv1, uv2, uv3, uv4
			};
			mesh.triangles = new int[12] { 0, 1, 2, 0, 2, 3, 4, 6, 5, 4, 7, 6 };
		}

		public static UnityEngine.Color GetMaterialColor(UnityEngine.Material mat) {
			// Materials without a _Color property fall back to gray.
			if (mat.HasProperty("_Color"))
				return mat.color;
			else
				return UnityEngine.Color.gray;
		}

		private static UnityEngine.Material EdgeOfPolygonMaterial(UnityEngine.Material mat) {
			if (mat == null)
				return null;
			// Darkens the color toward black by the same amount as OverlayGeneralPolygonBorder,
			// for outlines of filled shapes.
			return Selection.GetMaterial(Color.Lerp(GetMaterialColor(mat), Color.black, DISTANCE_MOVEMENT_TIME));
		}

		// render polygon (which can be non-planar)
		// border indicates the exact border of the polygon.
		public static void OverlayConvexPolygon(Vector3d[] border, UnityEngine.Vector3 normal,
				UnityEngine.Material mat, UnityEngine.Material mat2 = null, bool includes_edges = true) {
			// Polygons with fewer than three points draw nothing.
			if (border.Length < 3)
				return;

			float magnormal = normal.magnitude;
			// A near-zero normal skips the fill but still draws the outline; a fill that produced
			// no triangles returns before the outline.
			if (magnormal > EPSILON) {        // not overlapping subspaces or zero-length edges
				PolygonBuilder polb = new PolygonBuilder();
				polb.AddConvexPolygon(border, normal / magnormal);
				if (!polb.BuildMesh(mat, mat2))
					return;
			}

			if (includes_edges)
				OverlayLoop(border, EdgeOfPolygonMaterial(mat));
		}

		public static void OverlayPolygon(Vector3d[] border, Plane plane,
				UnityEngine.Material mat, bool? sides = null) {
			// Wraps the border in a temporary FaceDefinition with the default material, so
			// non-convex borders go through OverlayFace's triangulation.
			if (border.Length < 2)
				return;

			SourceMaterial smat = model.materials.GetDefaultMaterial();
			FaceDefinition.Loop nloop = new FaceDefinition.Loop(border);
			FaceDefinition nface = new FaceDefinition(0, nloop, null, plane, smat, smat);
			OverlayFace(nface, mat, sides: sides);
		}

		public static void OverlayRectangle(O_InstancedFaces oif, Vector3d p1, Vector3d p2, Vector3d p3, Vector3d p4, O_InstancedEdges oie = null) {
			// Split along the p1–p3 diagonal, so the four points should be coplanar and in order.
			oif.Add(p1, p2, p3);
			oif.Add(p1, p3, p4);
			if (oie != null) {
				oie.Add(p1, p2);
				oie.Add(p2, p3);
				oie.Add(p3, p4);
				oie.Add(p4, p1);
			}
		}
		public static void OverlayConvexPolygon(O_InstancedFaces oif, Vector3d[] border, O_InstancedEdges oie = null) {
			// Fan from the first point, so the border must be convex and non-empty.
			Vector3d p0 = border[0];
			for (int i = 2; i < border.Length; i++)
				oif.Add(p0, border[i - 1], border[i]);
			if (oie != null)
				OverlayLoop(oie, border);
		}

		public static void OverlayBox(NotAlignedBounds nabounds, Material mat, Material mat2 = null, bool includes_edges = true) {
			// Edges are drawn while building each face, so shared edges of the box are drawn
			// twice.
			UnityEngine.Material emat = includes_edges ? EdgeOfPolygonMaterial(mat) : null;
			PolygonBuilder polb = new PolygonBuilder();
			polb.AddBox(nabounds, emat);
			polb.BuildMesh(mat, mat2);
		}

		public static void OverlayUVBox(NotAlignedBounds nabounds, UnityEngine.Material mat) {
			Vector3d center = (Vector3d)nabounds.center;
			Vector3d dx = (Vector3d)nabounds.dx;
			Vector3d dy = (Vector3d)nabounds.dy;
			Vector3d dz = (Vector3d)nabounds.dz;
			// Same face walk as PolygonBuilder.AddBox; each face gets the full 0..1 UV square.
			for (int i = 0; i < 3; i++) {
				var tmp = dx; dx = dy; dy = dz; dz = tmp;
				for (int j = 0; j < 2; j++) {
					OverlayUVRectangle(
						center + dx - dy - dz, new UnityEngine.Vector2(0, 0),
						center + dx - dy + dz, new UnityEngine.Vector2(0, 1),
						center + dx + dy + dz, new UnityEngine.Vector2(1, 1),
						center + dx + dy - dz, new UnityEngine.Vector2(1, 0),
						mat);
					dx = -dx;
				}
			}
		}

		public static void OverlayBox(O_InstancedFaces oif, NotAlignedBounds nabounds) {
			Vector3d center = (Vector3d)nabounds.center;
			Vector3d dx = (Vector3d)nabounds.dx;
			Vector3d dy = (Vector3d)nabounds.dy;
			Vector3d dz = (Vector3d)nabounds.dz;
			for (int i = 0; i < 3; i++) {
				var tmp = dx; dx = dy; dy = dz; dz = tmp;
				for (int j = 0; j < 2; j++) {
					OverlayRectangle(oif,
						center + dx - dy - dz,
						center + dx - dy + dz,
						center + dx + dy + dz,
						center + dx + dy - dz);
					dx = -dx;
				}
			}
		}

		public static void OverlayBoxEdges(UnityEngine.Bounds bounds, UnityEngine.Material mat, float thickness, bool use_uv = false, bool for_removal = false) {
			OverlayBoxEdges(new NotAlignedBounds(bounds, UnityEngine.Matrix4x4.identity), mat, thickness, use_uv, for_removal);
		}

		public static void OverlayBoxEdges(NotAlignedBounds nabounds, UnityEngine.Material mat = null, float thickness = 0.0f, bool use_uv = false, bool for_removal = false) {
			Vector3d center = (Vector3d)nabounds.center;
			Vector3d dx = (Vector3d)nabounds.dx;
			Vector3d dy = (Vector3d)nabounds.dy;
			Vector3d dz = (Vector3d)nabounds.dz;
			// Each pass draws the four edges parallel to the current dx, then rotates the axes:
			// three passes give all twelve edges.
			for (int i = 0; i < 3; i++) {
				OverlayEdge(center + dx - dy - dz, center - dx - dy - dz, mat, thickness, use_uv, for_removal);
				OverlayEdge(center + dx - dy + dz, center - dx - dy + dz, mat, thickness, use_uv, for_removal);
				OverlayEdge(center + dx + dy - dz, center - dx + dy - dz, mat, thickness, use_uv, for_removal);
				OverlayEdge(center + dx + dy + dz, center - dx + dy + dz, mat, thickness, use_uv, for_removal);
				var tmp = dx; dx = dy; dy = dz; dz = tmp;
			}
		}

		public static void OverlayBoxEdges(O_InstancedEdges oie, NotAlignedBounds nabounds) {
			Vector3d center = (Vector3d)nabounds.center;
			Vector3d dx = (Vector3d)nabounds.dx;
			Vector3d dy = (Vector3d)nabounds.dy;
			Vector3d dz = (Vector3d)nabounds.dz;
			for (int i = 0; i < 3; i++) {
				OverlayEdge(oie, center + dx - dy - dz, center - dx - dy - dz);
				OverlayEdge(oie, center + dx - dy + dz, center - dx - dy + dz);
				OverlayEdge(oie, center + dx + dy - dz, center - dx + dy - dz);
				OverlayEdge(oie, center + dx + dy + dz, center - dx + dy + dz);
				var tmp = dx; dx = dy; dy = dz; dz = tmp;
			}
		}

		public static void OverlayBoxEdges(O_InstancedBoxEdges oib, NotAlignedBounds nabounds) {
			oib.Add(nabounds);
		}

		// Overlays the given face.
		public static void OverlayFace(FaceDefinition face_def, Material mat, Material mat2 = null, bool? sides = null,
				UnityEngine.Matrix4x4? tex_uv = null, Matrix4x4d? transform = null) {

			// The outer loop and holes are triangulated in plane coordinates and mapped back to
			// 3D, then optionally moved by transform.
			Triangulator4 tri = new Triangulator4(face_def.ReduceOnPlane(face_def.loop));
			if (face_def.holes != null) {
				for (int i = 0; i < face_def.holes.Length; i++)
					tri.AddHole(face_def.ReduceOnPlane(face_def.holes[i]));
			}
			int[] itriangles = tri.Triangulate();
			UnityEngine.Vector3[] poly3d = face_def.UnreduceFromPlane(tri.GetPoints());
			if (transform != null) {
				UnityEngine.Matrix4x4 matrix = (UnityEngine.Matrix4x4)transform;
				for (int i = 0; i < poly3d.Length; i++)
					poly3d[i] = matrix.MultiplyPoint(poly3d[i]);
			}

			List<UnityEngine.Vector3> vertices = new List<UnityEngine.Vector3>();
			List<UnityEngine.Vector3> normals = new List<UnityEngine.Vector3>();
			UnityEngine.Vector3 unitn = (UnityEngine.Vector3)face_def.plane.normal;
			unitn.Normalize();
			UnityEngine.Vector3 n_pt = unitn * PolygonBuilder.PolygonThickness;
			// Indices 0 to base0-1 are the copy shifted along -normal, and base0 onward the copy
			// along +normal.
			foreach (UnityEngine.Vector3 v in poly3d) {
				vertices.Add(v - n_pt);
				normals.Add(-unitn);
			}
			int base0 = vertices.Count;
			foreach (UnityEngine.Vector3 v in poly3d) {
				vertices.Add(v + n_pt);
				normals.Add(unitn);
			}

			int ntris = itriangles.Length;
			int[] triangles = new int[ntris * 2];
			// The +normal copy reuses each triangle with its last two indices swapped, so it faces
			// the opposite way.
			for (int i = 0; i < ntris; i += 3) {
				triangles[i] = itriangles[i];
				triangles[i + 1] = itriangles[i + 1];
				triangles[i + 2] = itriangles[i + 2];
				triangles[ntris + i] = itriangles[i] + base0;
				triangles[ntris + i + 1] = itriangles[i + 2] + base0;
				triangles[ntris + i + 2] = itriangles[i + 1] + base0;
			}
			// sides = true collapses the -normal triangles into degenerate ones, leaving only the
			// +normal side; false does the opposite; null keeps both.
			if (sides != null) {
				int tseg = (bool)sides ? 0 : ntris;
				for (int i = 0; i < ntris; i += 3) {
					int v1 = triangles[tseg + i];
					triangles[tseg + i + 1] = v1;
					triangles[tseg + i + 2] = v1;
				}
			}

			UnityEngine.Mesh mesh = OverlayMesh(mat, mat2);
			MeshMaker.SetVerticesAndIndexFormat(mesh, vertices);
			mesh.SetNormals(normals);
			if (tex_uv != null) {
				List<UnityEngine.Vector2> uv = new List<UnityEngine.Vector2>();
				foreach (UnityEngine.Vector3 v3 in vertices) {
					UnityEngine.Vector3 v2 = ((UnityEngine.Matrix4x4)tex_uv).MultiplyPoint3x4(v3);
					uv.Add(v2);
				}
				CheckFinite.Check(uv);  // detailed error message - exception thrown by API afterwards
				mesh.SetUVs(0, uv);
			}
			mesh.SetTriangles(triangles, submesh: 0, calculateBounds: true);
		}

		public static void OverlayFace(O_InstancedFaces oi, FaceDefinition face_def) {
			OverlayFace(oi.Add, face_def);
		}
		public static void OverlayFace(O_InstancedSelFaces oi, FaceDefinition face_def) {
			OverlayFace(oi.Add, face_def);
		}
		/// <summary>
		/// Same triangulation as above but without thickness or transform, feeding each triangle to
		/// the instanced overlay.
		/// </summary>
		private static void OverlayFace(Action<UnityEngine.Vector3, UnityEngine.Vector3, UnityEngine.Vector3> add, FaceDefinition face_def) {
			Triangulator4 tri = new Triangulator4(face_def.ReduceOnPlane(face_def.loop));
			if (face_def.holes != null) {
				for (int i = 0; i < face_def.holes.Length; i++)
					tri.AddHole(face_def.ReduceOnPlane(face_def.holes[i]));
			}
			int[] itriangles = tri.Triangulate();
			UnityEngine.Vector3[] poly3d = face_def.UnreduceFromPlane(tri.GetPoints());

			int ntris = itriangles.Length;
			for (int i = 0; i < ntris; i += 3) {
				add(poly3d[itriangles[i]], poly3d[itriangles[i + 1]], poly3d[itriangles[i + 2]]);
			}
		}

		public static UnityEngine.Mesh OverlayMesh(UnityEngine.Material mat, UnityEngine.Material mat2 = null, bool for_removal = false) {
			// Reuses the next mesh overlay from the current list, so it needs the list to be
			// active.
			O_Mesh overlay = overlays.NextOverlay(selection.emptyMeshPrefab);
			overlay.overlay_for_removal = for_removal;
			return overlay.NewMesh(mat, mat2);
		}

		public static T OverlayInstanced<T>(T prefab, UnityEngine.Material mat, bool for_removal = false)
				where T : O_Instanced {
			T overlay = overlays.NextOverlay(prefab);
			overlay.overlay_for_removal = for_removal;
			overlay.material = mat;
			overlay.CheckInstancedMaterial();
			overlay.StartAdding();
			return overlay;
		}

		public static void OverlayGeneralPolygon(FaceDefinition face_def,
				UnityEngine.Material mat, UnityEngine.Material mat2 = null, float thickness = 0.0f) {
			OverlayFace(face_def, mat, mat2);
			OverlayGeneralPolygonBorder(face_def, mat, thickness);
		}

		public static void OverlayGeneralPolygon(O_InstancedFaces oif, O_InstancedEdges oie, FaceDefinition face_def) {
			OverlayFace(oif, face_def);
			OverlayGeneralPolygonBorder(oie, face_def);
		}

		public static void OverlayGeneralPolygonBorder(FaceDefinition face_def, Material mat,
				 float thickness = 0.0f, bool for_removal = false) {
			// Outline color is the fill color darkened toward black; holes get the same outline.
			UnityEngine.Material emat = Selection.GetMaterial(Color.Lerp(GetMaterialColor(mat), Color.black, DISTANCE_MOVEMENT_TIME));
			OverlayLoop(face_def.loop, emat, thickness: thickness, for_removal: for_removal);
			if (face_def.holes != null) {
				foreach (FaceDefinition.Loop loop in face_def.holes)
					OverlayLoop(loop, emat, thickness: thickness, for_removal: for_removal);
			}
		}

		public static void OverlayGeneralPolygonBorder(O_InstancedEdges oi, FaceDefinition face_def) {
			OverlayLoop(oi, face_def.loop);
			if (face_def.holes != null) {
				foreach (FaceDefinition.Loop loop in face_def.holes)
					OverlayLoop(oi, loop);
			}
		}

		/// <summary>
		/// Formats a length in meters. Engineering: 0.6096 gives "2'"; 0.5 gives "1.64'", and
		/// because 164.04 hundredths is not whole the result is "~ 1.64'". Architectural: 0.4 is
		/// 125.98 eighths of an inch, rounded to 126, giving "1' 3 ¾''" with a tilde; Fractional
		/// gives "15 ¾''".
		/// </summary>
		public static string Distance2Text(double distance, bool use_tilde_if_not_precise = true, bool extra_precision = false) {
			double x;
			string text;

			switch (model.length_format) {
			case Model.LengthFormat.Engineering:
				double feet = distance / 0.3048;
				if (Math.Abs(feet - (int)(feet + 0.5)) < EPSILON)
					return String.Format("{0:F0}'", feet);
				text = String.Format(extra_precision ? "{0:F3}'" : "{0:F2}'", feet);
				x = feet * (extra_precision ? 1000 : 100);
				break;

			case Model.LengthFormat.Architectural:
			case Model.LengthFormat.Fractional:
				// Counts eighths of an inch; the low three bits choose the fraction glyph and the
				// rest the whole inches.
				x = 8 * (distance / 0.0254);
				int v = (int)(x + 0.5);
				string supplm = "";
				switch (v & 7) {
				case 1:
					supplm = " ⅛";
					break;
				case 2:
					supplm = " ¼";
					break;
				case 3:
					supplm = " ⅜";
					break;
				case 4:
					supplm = " ½";
					break;
				case 5:
					supplm = " ⅝";
					break;
				case 6:
					supplm = " ¾";
					break;
				case 7:
					supplm = " ⅞";
					break;
				}
				int entier = v / 8;
				int feet_part = 0;
				if (model.length_format == Model.LengthFormat.Architectural) {
					feet_part = entier / 12;
					entier %= 12;
				}
				string setspace = supplm == "" ? "    " : "";
				if (feet_part == 0)
					text = String.Format("{0}{1}''{2}", entier, supplm, setspace);
				else
					text = String.Format("{0}' {1}{2}''{3}", feet_part, entier, supplm, setspace);
				break;

			default:    // metric-like in meters or centimeters
				// Metric: at least one meter shows meters with two or three decimals, below that
				// whole millimeters, e.g. 0.25 gives "250 mm" and 1.234 gives "~ 1.23 m".
				if (distance > 0.99999) {       // above 1 meter
					text = String.Format(extra_precision ? "{0:F3} m" : "{0:F2} m", distance);
					x = distance * (extra_precision ? 1000 : 100);
				}
				else {
					x = distance * 1000;
					text = String.Format("{0:F0} mm", x);
				}
				break;
			}

			// x holds the value in the unit of the last shown digit, so the tilde appears whenever
			// rounding dropped more than EPSILON of it.
			if (Math.Abs(x - (int)(x + 0.5)) > EPSILON && use_tilde_if_not_precise)
				text = "~ " + text;
			return text;
		}

		/// <summary>
		/// Converts square meters to square feet or inches with three decimals, e.g. 1 m² in
		/// Engineering gives "10.764 ft²".
		/// </summary>
		public static string Area2Text(double area) {
			string unit;

			switch (model.length_format) {
			case Model.LengthFormat.Engineering:
				unit = "ft";
				area /= (0.3048 * 0.3048);
				break;
			case Model.LengthFormat.Architectural:
			case Model.LengthFormat.Fractional:
				unit = "in";
				area /= (0.0254 * 0.0254);
				break;
			default:
				unit = "m";
				break;
			}
			return String.Format("{0:F3} {1}²", area, unit);
		}

		/// <summary>
		/// Same conversion cubed, e.g. 1 m³ in Engineering gives "35.315 ft³".
		/// </summary>
		public static string Volume2Text(double volume) {
			string unit;

			switch (model.length_format) {
			case Model.LengthFormat.Engineering:
				unit = "ft";
				volume /= (0.3048 * 0.3048 * 0.3048);
				break;
			case Model.LengthFormat.Architectural:
			case Model.LengthFormat.Fractional:
				unit = "in";
				volume /= (0.0254 * 0.0254 * 0.0254);
				break;
			default:
				unit = "m";
				break;
			}
			return String.Format("{0:F3} {1}³", volume, unit);
		}

		/// <summary>
		/// Returns the distance even when the label is hidden.
		/// </summary>
		protected static double OverlayDistanceKeypad(BaroqueUI.Controller other_ctrl, Vector3d p1,
				Vector3d p2, bool highlighted, RecognizeNumbers.NumberRecognized on_set_number, Func<double, string> distance2text = null) {
			O_TextHint texthint;
			return OverlayDistanceKeypad(other_ctrl, p1, p2, highlighted, on_set_number, out texthint, false, false, distance2text);
		}

		protected static double OverlayDistanceKeypad(BaroqueUI.Controller other_ctrl, Vector3d p1,
				Vector3d p2, bool highlighted, RecognizeNumbers.NumberRecognized on_set_number, out O_TextHint texthint,
				bool hide_if_zero = false, bool darker = false, Func<double, string> distance2text=null) {
			// Draws the distance label between the points and makes it a click zone for
			// other_ctrl; with hide_if_zero a distance below EPSILON shows nothing and texthint
			// comes back null.
			double distance = Vector3d.Distance(p1, p2);
			if (hide_if_zero && Math.Abs(distance) < EPSILON) {
				texthint = null;
			}
			else {
				string text = distance2text != null ? distance2text(distance) : Distance2Text(distance);
				texthint = OverlayTextHint(p1, p2, highlighted, text, darker: darker);
				AddClickZone(texthint, other_ctrl, on_set_number, distance);
			}
			return distance;
		}

		protected static O_TextHint OverlayTextHint(Vector3d p1, Vector3d p2, bool highlighted, string text,
				 Vector3d? pcenter = null, bool from_near_headset = false, bool darker = false) {
			O_TextHint texthint = overlays.NextOverlay(selection.textHintPrefab);
			int type = highlighted ? 2 : darker ? 4 : 1;    // 2:selected, 1:ordinary, 4:ordinary-but-darker
			texthint.SetPositionAndText(p1, p2, type, text, pcenter, from_near_headset);
			return texthint;
		}

		protected static void AddClickZone(O_TextHint texthint, BaroqueUI.Controller other_ctrl,
				 RecognizeNumbers.NumberRecognized on_set_number, double input_distance, char initial_op = '\0') {
			// Needs both a controller and a callback; once the zone is set, the other controller
			// cannot teleport this frame, and a fresh press on the zone is passed along.
			if (other_ctrl != null && on_set_number != null) {
				if (DistanceKeypad.SetClickZone(other_ctrl, PressDown(other_ctrl), texthint, input_distance, on_set_number, initial_op))
					other_ctrl_can_teleport = false;
			}
		}

		protected void FlashFlat(BaroqueUI.Controller ctrl, Selection.Select closest, UnityEngine.Color color) {
			// Also registers the target as hovered for the popup menu of that controller.
			closest.Flash(color);
			ToolPopupMenu.AddHoverSelection(ctrl, closest);
		}

		private static void OverlayDone(BaroqueUI.Controller[] controllers) {
			// Order matters: the section pointer and deferred guides are drawn before
			// overlays.Done finalizes the list, then hints and the selection display are updated.
			if (default_section_plane_pointer_should_be_shown == true)
				T_SectionPlane.OverlaySectionPlanePointer(null);

			if (overlay_finished != null) {
				overlay_finished();
				overlay_finished = null;
			}
			overlays.Done();

			foreach (BaroqueUI.Controller ctrl in controllers)
				SendCustomHint(ctrl);

			if (overlay_selection_color != last_selection_color || selection.currently_selected.Version != last_selection_version)
				UpdateSelectionDisplay();

			EntityInfoDlg.UpdateIfSelectionChanged();
		}

		public static void UpdateSelectionDisplay() {
			// Draws the selection through its own OverlayList by swapping it in as the current
			// list, so the Overlay* calls inside FlashSelection land there; locked groups use
			// LOCKED_GROUP_COLOR.
			if (overlay_selection_color != UnityEngine.Color.clear && selection.currently_selected.Count > 0) {
				if (selection_overlays == null)
					selection_overlays = new OverlayList("Selection", null);

				OverlayList save = overlays;
				overlays = selection_overlays;
				overlays.Start();

				Selection.Select.InstancedSelection isel = new Selection.Select.InstancedSelection()
				{ color = overlay_selection_color };
				Selection.Select.InstancedSelection isel_locked = new Selection.Select.InstancedSelection()
				{ color = Selection.LOCKED_GROUP_COLOR };
				foreach (Selection.Select s in selection.currently_selected)
					if (s.IsLocked())
						s.FlashSelection(ref isel_locked);
					else
						s.FlashSelection(ref isel);

				overlays.Done();
				overlays = save;
				selection_overlays_tag = new object();
			}
			else {
				// With no color or an empty selection the list is destroyed, and the tag changes
				// so readers notice.
				if (selection_overlays != null) {
					selection_overlays.Destroy();
					selection_overlays = null;
					selection_overlays_tag = new object();
				}
			}
			last_selection_color = overlay_selection_color;
			last_selection_version = selection.currently_selected.Version;
		}

		/// <summary>
		/// Operation sent over the network connection: cmd is always "selection", with ids and
		/// points filled by each selected item.
		/// </summary>
		[Serializable]
		public class KSelection {
			public int[] id_list;
			public double[] v;
			public string cmd = "selection";
		}

		private static void SendSelectionUpdateToSketchup() {
			// The version is recorded before sending, so repeated one-shot events for the same
			// version send nothing.
			if (selection.currently_selected.Version == selection.version_selection_in_sketchup)
				return;

			selection.version_selection_in_sketchup = selection.currently_selected.Version;

			List<int> id_list = new List<int>();
			List<Vector3d> v_list = new List<Vector3d>();
			foreach (Selection.Select s in selection.currently_selected)
				s.PushUpdate(id_list, v_list);

			List<object> ops = new List<object>();
			ops.Add(new KSelection() { id_list = id_list.ToArray(), v = KApplyGeometry.Vec3a(v_list) });
			SceneLoader.Get<NetworkConn>().ExecuteOperations(ops);
		}

		public static OverlayList GetOverlays() {
			return overlays;
		}

		public static OverlayList GetSelectionOverlays() {
			return selection_overlays;
		}

		public static void SerializeOverlays(ISerialization ser) {		// to loader thread
			if (overlays != null)
				overlays.SerializeOverlays(ser);
			// The followed tool may add its own overlays to the same serialization.
			if (follow_tb != null)
				follow_tb.SerializeExtraOverlays(ser);
		}

		public static void SerializeSelectionOverlays(ISerialization ser) {		// to loader thread also
			if (selection_overlays != null)
				selection_overlays.SerializeOverlays(ser);
		}

		private static void ControllersUpdate(BaroqueUI.Controller[] controllers) {
			if (BaroqueUI.Controller.debugPressed) {
				Debug.Break();
				Debug.LogWarning("Debug break!  Put an actual breakpoint on this line in ToolBase.cs.");
			}

			UnityEngine.Profiling.Profiler.BeginSample("ToolBase.ControllersUpdate");

			// A pending double click is dropped once its controller moves away.
			if (doubleclick_ctrl != null && UnityEngine.Vector3.Distance(doubleclick_origin, doubleclick_ctrl.position) > DISTANCE_DBLCLICK_MIN)
				doubleclick_ctrl = null;

			other_ctrl_can_teleport = false;

			// See pressing_status_next_frame: released triggers clear their bit here.
			pressing_status_next_frame = -1;
			foreach (BaroqueUI.Controller ctrl in controllers)
				if (!ctrl.triggerPressed)
					pressing_status_next_frame &= ~(1 << ctrl.index);

			ToolPopupMenu.ClearHoverSelections();
			OverlayStart();
			// Counts calls to CustomHintAndInputPoint during this frame's hover handling.
			called_custom_hint_and_input_point = 0;

			// Idle: every controller's tool hovers, and the first HandleHover returning true
			// starts that tool and stops the loop.
			if (clicking_status == 0) {
				BaroqueUI.Controller ic_ctrl = null;
				Selection.Select closest_cache = null;
				called_laserfinder_raytrace = false;

				// Highlight selection when hovering controller around
				foreach (BaroqueUI.Controller ctrl in controllers) {
					ToolBase tb = GetToolBaseForController(ctrl);
					if (tb == null)
						continue;
					if (!tb.WorksWithConnection()) {
						HandleHoverNotConnected(ctrl);
						continue;
					}
					int old_called = called_custom_hint_and_input_point;
					called_find_closest = null;
					if (tb.HandleHover(ctrl)) {
						StartUsingTool(tb, ctrl);        // hover handler asked to start clicking
						ic_ctrl = null;
						break;
					}
					// A controller whose hover made no CustomHintAndInputPoint call is taken as
					// idle, and its FindClosest result is kept for reuse.
					if (called_custom_hint_and_input_point == old_called) {
						ic_ctrl = ctrl;		// this ctrl looks idle
						closest_cache = called_find_closest;
					}
				}
				// When another controller is working with input points, the idle one can add input
				// points by dwelling, unless a laser-finder raytrace ran this frame.
				if (called_custom_hint_and_input_point > 0) {
					// idle controller part of InputPoints, always show hint about it
					if (ic_ctrl != null && !called_laserfinder_raytrace)
						AddOtherInputPointsForHover(ic_ctrl, closest_cache);
				}
			}
			else if (follow_ctrl == null) {
				// Tracking state without a controller to follow is cancelled.
				tsel_ui.ToolCancel();
			}
			else {
				ToolBase tb = follow_tb;
				if (tb == null)
					clicking_stat_event.TurnOff();

				TrackMovements(controllers, tb);

				locked_using_tb = null;
				BaroqueUI.Controller other_ctrl = OtherController(follow_ctrl, controllers);
				// TrackMovements reached 0: accept when the followed controller is still present
				// and the connection still allows the tool, otherwise cancel.
				if (clicking_status == 0) {         // stop tracking and %redraw, calls HandleAccept
					LeaveClickMode();
					if (tb != null) {
						if (controllers.Contains(follow_ctrl) && tb.WorksWithConnection()) {
							string ctext = tb.GetStatToolName();
							tb.HandleAccept();
							if (tb.ContinueDragAfterAccept(follow_ctrl, other_ctrl))
								InitiateTracking(tb, follow_ctrl);
							else
								clicking_stat_event.Fire(ctext);
						}
						else
							tb.Cancel();
					}
				}
				else if (tb != null) {              // still tracking, calls HandleDrag
					if (tb.WorksWithConnection()) {
						// Outside a teleport, the other controller may teleport only in status 3;
						// during a teleport it shows a blinking ring and is hidden from the tool
						// by passing null.
						if (other_ctrl_is_teleporting == null) {
							other_ctrl_can_teleport = other_ctrl != null && clicking_status == 3;
						}
						else if (other_ctrl != null) {
							O_Pointer prefab = T_Teleport.GetBlinkingTeleportRing(1.0f);
							OverlayPointer(GetPos(other_ctrl), GetRot(other_ctrl), prefab);
							other_ctrl = null;
						}

						tb.HandleDrag(follow_ctrl, other_ctrl);
						if (other_ctrl_can_teleport) {
							O_Pointer prefab = T_Teleport.GetBlinkingTeleportRing(0.5f);
							OverlayPointer(GetPos(other_ctrl), GetRot(other_ctrl), prefab);
						}
						else if (other_ctrl_is_teleporting != null) {
							other_ctrl_can_teleport = true;
						}
					}
					else
						HandleHoverNotConnected(follow_ctrl);
				}
			}
			if (explicit_guide_point != null)
				T_TapeMeasure.AddOverlayExplicitGuidePoint();

			OtherCtrlTeleportAction(follow_ctrl, controllers);
			OverlayDone(controllers);

			// follow_tb is kept through OverlayDone so SerializeOverlays can still reach it this
			// frame.
			if (clicking_status == 0)
				follow_tb = null;

			// set pressing_status also for off-focus controllers or if tool does not use it
			foreach (BaroqueUI.Controller ctrl in controllers)
				if (PressDown(ctrl)) {
					next_doubleclick_time = BaroqueUI.Timed.time + DOUBLE_CLICK_DELAY;
					doubleclick_origin = ctrl.position;
					doubleclick_ctrl = ctrl;
				}
			pressing_status = pressing_status_next_frame;

			UnityEngine.Profiling.Profiler.EndSample();
		}

		public static ToolBase GetToolBaseForController(BaroqueUI.Controller ctrl) {
			// A tool in use takes over every controller; otherwise an untracked controller gets no
			// tool, and a local tool on the controller takes precedence over the tool selection.
			ToolBase tb = GetCurrentlyUsedTool();
			if (tb != null)
				return tb;
			if (!ctrl.isTrackingWithSomeConfidence)
				return null;
			LocalTool local_tool = LocalTool.FromController(ctrl);
			return local_tool != null ? local_tool.FetchLocalToolBase(ctrl) : tsel_ui.GetTool(ctrl);
		}

		private static void OtherCtrlTeleportAction(BaroqueUI.Controller follow_ctrl, BaroqueUI.Controller[] controllers) {
			// Teleport with the other controller: starts on its fresh press, follows while its
			// trigger is held, and is accepted on release; it is cancelled whenever teleport is
			// not allowed this frame or there is no other controller.
			if (!other_ctrl_can_teleport) {
				CancelOtherCtrlTeleport();
				return;
			}

			BaroqueUI.Controller other_ctrl = OtherController(follow_ctrl, controllers);
			if (other_ctrl == null) {
				CancelOtherCtrlTeleport();
				return;
			}

			if (other_ctrl_is_teleporting == null) {
				if (!PressDown(other_ctrl))
					return;
				other_ctrl_is_teleporting = FindTool<T_Teleport>();
				if (other_ctrl_is_teleporting == null)
					return;
				other_ctrl_is_teleporting.StartTeleport(other_ctrl);
			}

			if (other_ctrl.triggerPressed) {
				if (!other_ctrl_is_teleporting.HandleTeleport(other_ctrl))
					CancelOtherCtrlTeleport();
			}
			else {
				other_ctrl_is_teleporting.AcceptTeleport();
				other_ctrl_is_teleporting = null;
			}
		}

		private static void HandleHoverNotConnected(BaroqueUI.Controller ctrl) {
			// Shows the cannot-use pointer and a hint, and clears the selection.
			OverlayPointer(GetPos(ctrl), GetRot(ctrl), selection.cantUseToolPrefab);
			CustomHint(ctrl, SceneLoader.Get<NetworkConn>().IsViewingCloudModel() ? "cloud models cannot be edited" : "(not connected)");
			selection.ClearSelection();
		}

		// At a certain distance (which is scaled along the model), for now as a "heavy sphere" for textures
		public static void OverlaySphereAtRadius(Vector3d center, double radius) {
			O_SnapDistance.OverlaySnapDistance(overlays, center, radius);
		}

		private static void InitiateTracking(ToolBase tb, BaroqueUI.Controller ctrl) {
			// Status 1 when started by a held trigger; status 4 when started without one, which
			// waits until all triggers are up. Any settings dialog is dimmed unless the tool is a
			// PopupDialogTool.
			follow_ctrl = ctrl;
			track_start_time = BaroqueUI.Timed.unscaledTime;
			initial_ctrl_position = ctrl.position;
			clicking_status = ctrl.triggerPressed ? 1 : 4;
			follow_tb = tb;
			locked_using_tb = null;
			LockableInputPointSetting.Reset();
			if (!((tb as PopupDialogTool) is PopupDialogTool))
				PopupDialogsContainer.ReplaceMaterialWithTransparent<SettingsDialog>(yes_or_no: true);
		}

		public static void StartUsingTool(ToolBase tb, BaroqueUI.Controller ctrl, bool wait_for_press_and_release=false) {
			InitiateTracking(tb, ctrl);
			// Status 5 waits for the next press and then goes straight to drag status 2.
			if (wait_for_press_and_release)
				clicking_status = 5;
			clicking_stat_event.Rearm();
		}

		private static void ClosedModalDialogButContinueUsingTool() {
			// A trigger released while a modal dialog had updates suspended is treated as a click
			// release: status 3 waits for the next press.
			if ((clicking_status == 1 || clicking_status == 2) &&
					follow_tb != null && follow_ctrl != null &&
					!StillPressingDown(follow_ctrl)) {
				clicking_status = 3;
			}
		}

		public static CustomizeController.ETouchpadHighlight IsCurrentlyTracking(BaroqueUI.Controller ctrl) {
			// Priority: suspended updates, then a tool in use, then the hovered tool's own choice
			// when the menu can show.
			if (ControllersUpdateWasSuspended())
				return CustomizeController.ETouchpadHighlight.AlmostHiddenController;

			if (clicking_status != 0)
				return CustomizeController.ETouchpadHighlight.Cancel;

			if (tsel_ui.tools_activated && tsel_ui.CanShowMenuNow()) {
				ToolBase tb = GetToolBaseForController(ctrl);
				if (tb == null)
					return CustomizeController.ETouchpadHighlight.MenuIcon;
				return tb.TouchpadHighlight(ctrl);
			}
			return CustomizeController.ETouchpadHighlight.Plain;
		}

		public static bool ShouldShowMenuButton(BaroqueUI.Controller ctrl) {
			if (!tsel_ui.tools_activated)
				return false;
			ToolBase tb = GetToolBaseForController(ctrl);
			return tb != null && tb.EnableMenuButton();
		}

		private static void TrackMovements(BaroqueUI.Controller[] controllers, ToolBase tb = null) {
			// While the tool keeps calling ContinueLockingUsingTool it stays in status 4, whatever
			// the triggers do.
			if (locked_using_tb != null && locked_using_tb == tb) {
				clicking_status = 4;
				return;
			}

			switch (clicking_status) {
			// Status 1: press and release within 0.7 s without moving 0.05 goes to 3 (click, wait
			// for next press), or straight to 0 for tools that stop on release; moving or holding
			// longer goes to 2, and releasing then ends with 0.
			case 1:
				if (follow_ctrl.triggerPressed) {
					// Position: not moved, stay in status 1;  Duration: is less than DISTANCE_MOVEMENT_TIME, stay in status 1;  Change to status 2;
					if (UnityEngine.Vector3.Distance(initial_ctrl_position, follow_ctrl.position) > DISTANCE_MOVEMENT_MIN ||
							BaroqueUI.Timed.unscaledTime - track_start_time > DISTANCE_MOVEMENT_TIME) {
						clicking_status = 2;
					}
				}
				else {
					clicking_status = 3;
					if (tb == null || tb.AlwaysStopAfterTriggerRelease())
						clicking_status = 0;
				}
				break;

			case 2:
				if (!follow_ctrl.triggerPressed)
					clicking_status = 0;
				break;

			// Status 3 ends on the next press of the followed controller, or of any controller for
			// two-controller tools.
			case 3:
				if (tb != null && tb.DragClickBothControllers()) {
					foreach (BaroqueUI.Controller ctrl in controllers)
						if (ctrl.triggerPressed)
							clicking_status = 0;
				}
				else {
					if (follow_ctrl.triggerPressed)
						clicking_status = 0;
				}
				break;

			// Status 4 waits for all triggers to be up, then behaves like a click release.
			case 4:
				if (controllers.All(ctrl => !ctrl.triggerPressed))
					clicking_status = 3;
				break;

			case 5:
				if (follow_ctrl.triggerPressed)
					clicking_status = 2;
				break;

			// case 0: do nothing
			}
		}

		protected void ContinueLockingUsingTool() {
			locked_using_tb = this;
		}

		public static void CancelFollowTool() {
			if (follow_tb != null) {
				follow_tb.Cancel();
				follow_tb = null;
			}
		}

		public void Cancel() {
			// Leaves click mode, which unhides geometry, before HandleCancel; the dwell candidates
			// and lock are reset so nothing carries into the next use.
			string clicking_stat_event_text = GetStatToolName();
			LeaveClickMode();
			clicking_status = 0;
			HandleCancel();
			doubleclick_ctrl = null;
			input_point_candidates = null;
			LockableInputPointSetting.Reset();
			clicking_stat_event.Fire(clicking_stat_event_text + " cancelled");
		}

		public static BaroqueUI.Controller GetControllerUsingTool() {
			// Both return null while no tool is in use, even if follow_ctrl and follow_tb are
			// still set.
			return clicking_status != 0 ? follow_ctrl : null;
		}

		public static ToolBase GetCurrentlyUsedTool() {
			return clicking_status != 0 ? follow_tb : null;
		}

		private static void CancelOtherCtrlTeleport() {
			if (other_ctrl_is_teleporting != null) {
				other_ctrl_is_teleporting.CancelTeleport();
				other_ctrl_is_teleporting = null;
			}
		}

		private static void LeaveClickMode() {
			// Undoes everything a tool may set up while clicking: hidden geometry, controller
			// text, teleport, number listening, temporary dialogs and the dimmed settings dialog.
			ShowAllGeometry();
			RemoveTextOnControllers();
			CancelOtherCtrlTeleport();
			SceneLoader.Get<RecognizeNumbers>().StopListening();
			PopupDialog.CloseExistingTemporaryDialog();
			PopupDialogsContainer.ReplaceMaterialWithTransparent<SettingsDialog>(yes_or_no: false);
		}

		protected static void StartListening(RecognizeNumbers.NumbersRecognized callback) {
			SceneLoader.Get<RecognizeNumbers>().StartListening(callback);
		}

		protected static void StartListening(RecognizeNumbers.NumberRecognized callback) {
			// Adapts a one-number callback by dropping the second value.
			StartListening((char operation, double value1, double value2) => callback(operation, value1));
		}

		protected static Vector3d GetHeadPosition() {
			// Head position in model coordinates, like GetPos.
			UnityEngine.Vector3 pos = BaroqueUI.Baroque.GetHeadTransform().position;
			pos = model.transform.InverseTransformPoint(pos);
			return (Vector3d)pos;
		}

		private static BaroqueUI.Controller OtherController(BaroqueUI.Controller follow_ctrl, BaroqueUI.Controller[] controllers) {
			// Returns the first controller that is not follow_ctrl, or null when there is none.
			foreach (BaroqueUI.Controller ctrl in controllers)
				if (ctrl != follow_ctrl)
					return ctrl;
			return null;
		}

		protected static bool PressDown(BaroqueUI.Controller controller) {
			// True only on the first frame the trigger is seen down; see pressing_status.
			return controller.triggerPressed && (pressing_status & (1 << controller.index)) == 0;
		}
		protected static bool StillPressingDown(BaroqueUI.Controller controller) {
			return controller.triggerPressed;
		}
		protected static void RepeatPressDownNextFrame(BaroqueUI.Controller controller) {
			// Clears the bit again so a held trigger reports PressDown once more next frame.
			if (PressDown(controller))
				pressing_status_next_frame &= ~(1 << controller.index);
		}
		protected static bool PressDownDoubleClick() {
			// The second press sees the time set by the first, because next_doubleclick_time is
			// only updated after the tools ran.
			return doubleclick_ctrl != null && doubleclick_ctrl.triggerPressed && BaroqueUI.Timed.time < next_doubleclick_time;
		}

		public static Vector3d GetPos(BaroqueUI.Controller controller) {
			UnityEngine.Vector3 ctrl_pos = controller.position;
			// Controller position in model coordinates; a non-finite result, for example from a
			// degenerate model scale, becomes zero.
			Vector3d res = (Vector3d)model.transform.InverseTransformPoint(ctrl_pos);
			return res.IsFinite() ? res : Vector3d.zero;
		}

		public static UnityEngine.Quaternion GetRot(BaroqueUI.Controller controller) {
			return UnityEngine.Quaternion.Inverse(model.transform.rotation) * controller.rotation;
		}

		protected static UnityEngine.Quaternion GetRotConstrained(BaroqueUI.Controller controller, AffineSubspace subspace) {
			// For a plane, forward is turned to the plane normal, flipped to match the
			// controller's facing; for a line, forward is projected perpendicular to the axis; up
			// stays the controller's up.
			UnityEngine.Quaternion crot = GetRot(controller);
			if (subspace is Plane) {
				UnityEngine.Vector3 new_forward = (UnityEngine.Vector3)((Plane)subspace).normal;
				UnityEngine.Vector3 new_up = crot * UnityEngine.Vector3.up;
				if (UnityEngine.Vector3.Dot(new_forward, crot * UnityEngine.Vector3.forward) < 0)
					new_forward = -new_forward;
				crot = UnityEngine.Quaternion.LookRotation(new_forward, new_up);
			}
			else if (subspace is Line) {
				UnityEngine.Vector3 axis = (UnityEngine.Vector3)((Line)subspace).axis;
				UnityEngine.Vector3 up = crot * UnityEngine.Vector3.up;
				UnityEngine.Vector3 forward = crot * UnityEngine.Vector3.forward;
				forward = UnityEngine.Vector3.ProjectOnPlane(forward, axis);
				crot = UnityEngine.Quaternion.LookRotation(forward, up);
			}
			return crot;
		}

		protected static void ContinueButSwitchFollowCtrl(BaroqueUI.Controller ctrl) {
			// Keeps the current tool and status but follows another controller from now on.
			follow_ctrl = ctrl;
		}

		private void Tb_ScrollWheelMoved(BaroqueUI.Controller controller, ref float scroll_y, float from_joystick) {
			// The hovered tool may take the joystick for itself; otherwise the scroll moves are
			// forwarded to MoveScrollWheel of this tool.
			ToolBase tb = tsel_ui.GetTool(controller);
			if (tb != null && tb.HandleCustomJoystick(controller))
				return;

			const float scroll_threshold = 0.33f;
			const float scroll_step = 0.39600003f;

			// Joystick: below 0.6 resets, above 0.82 steps once at once, then after 0.45 s, then
			// every 0.15 s; between the two values nothing changes.
			if (from_joystick != 0) {
				if (Mathf.Abs(from_joystick) < 0.6f) {
					end_joystick_tick = BaroqueUI.Timed.Time.NegativeInfinity;
				}
				else if (Mathf.Abs(from_joystick) > 0.82f) {
					if (BaroqueUI.Timed.time > end_joystick_tick) {
						if (end_joystick_tick == BaroqueUI.Timed.Time.NegativeInfinity)
							end_joystick_tick = BaroqueUI.Timed.time + 0.45f;
						else
							end_joystick_tick = BaroqueUI.Timed.time + 0.15f;
						scroll_y = 0;
						MoveScrollWheel(from_joystick > 0);
						controller.HapticPulse(ToolBase.HapticFeedback.STRENGTH_DRAGGING);
					}
				}
			}
			else if (scroll_y > scroll_threshold) {
				scroll_y -= scroll_step;
				MoveScrollWheel(true);
				controller.HapticPulse(ToolBase.HapticFeedback.STRENGTH_DRAGGING);
			}
			else if (scroll_y < -scroll_threshold) {
				scroll_y += scroll_step;
				MoveScrollWheel(false);
				controller.HapticPulse(ToolBase.HapticFeedback.STRENGTH_DRAGGING);
			}
		}

		protected void SetTextOnControllersNoWheel(string rich_text) {
			SceneLoader.Get<TextOnController>().SetText(TextOnController.Usage.Tool, rich_text, null);
		}
		protected void SetTextOnControllersWithWheel(string rich_text) {
			SceneLoader.Get<TextOnController>().SetText(TextOnController.Usage.Tool, rich_text, Tb_ScrollWheelMoved);
		}
		public static void RemoveTextOnControllers() {
			SceneLoader.Get<TextOnController>().Deactivate(TextOnController.Usage.Tool);
		}

		// Hide (temporarily) in the rendering (RWaitForEventAndDispose means use of GLThread, blocking;
		//  if avoiding blocking, some glitches may occur but overall at most one frame of disappearing geometry each time).
		protected static void HideTemporarily(HashSet<FaceEdgeDefinition> fedefs) {
			// Waits for read access, then hides the rendered geometries of the current group whose
			// face or edge definition is in the set.
			using (Geometry.ReadAccess ra = model.geometry.WaitReadAccess()) {
				GroupGeometry gg = ra.CurrentGroup();
				_HideTemporarily(gg.RenderedGeometries().Where(geom => geom != null && fedefs.Contains(geom.GetFaceEdgeDefinition())));
			}
		}

		protected static void HideTemporarilyIgnoreVertices(FaceEdgeDefinition fedef, bool[] iv) {
			// Recorded only when at least one vertex flag is false; the dictionary is created on
			// first use.
			if (iv != null && iv.Contains(false)) {
				if (temp_ignore_vertices == null)
					temp_ignore_vertices = new Dictionary<FaceEdgeDefinition, bool[]>();
				temp_ignore_vertices[fedef] = iv;
			}
		}

		protected static void HideTemporarily(FaceEdgeDefinition fedef) {
			using (Geometry.ReadAccess ra = model.geometry.WaitReadAccess()) {
				GroupGeometry gg = ra.CurrentGroup();
				_HideTemporarily(gg.RenderedGeometries().Where(geom => geom != null && geom.GetFaceEdgeDefinition() == fedef));
			}
		}

		protected static UnityEngine.GameObject TransferTemporarilyAllContent(IEnumerable<GroupGeometry> ggeoms,
				UnityEngine.MeshFilter mesh_prefab, int total_size_limit = 100000, bool hide = true, bool force_hide = false,
				GroupGeometry use_cube_if_too_complex = null) {
			// Builds a "Shadow" copy of the groups' rendered geometry and hides the originals;
			// when the content is over the size limit and a group is given, a box around that
			// group's bounds is used instead.
			using (Geometry.ReadAccess ra = model.geometry.WaitReadAccess()) {
				UnityEngine.GameObject returned_result = _TransferTempAC(ggeoms, mesh_prefab, total_size_limit, hide, force_hide);

				if (use_cube_if_too_complex != null && returned_result == null) {
					Bounds bounds = ra.ComputeBounds(use_cube_if_too_complex.gdef.cdef);
					NotAlignedBounds nabounds = new NotAlignedBounds(bounds, (UnityEngine.Matrix4x4)use_cube_if_too_complex.matrix);
					PolygonBuilder polb = new PolygonBuilder();
					polb.AddBox(nabounds);
					UnityEngine.Mesh mesh = new UnityEngine.Mesh();
					polb.ApplyToMesh(mesh);
					returned_result = new GameObject("Shadow cube");
					returned_result.transform.SetParent(model.transform, false);
					UnityEngine.MeshFilter instance = UnityEngine.Object.Instantiate(mesh_prefab, returned_result.transform);
					Model.SetNoTransform(instance.transform);
					instance.sharedMesh = mesh;
				}
				return returned_result;
			}
		}

		private static UnityEngine.GameObject _TransferTempAC(IEnumerable<GroupGeometry> ggeoms,
				UnityEngine.MeshFilter mesh_prefab, int total_size_limit, bool hide, bool force_hide) {
			UnityEngine.GameObject result = null;
			try {
				// Find all affected objects and count the number of rendered geometries
				int remaining = total_size_limit;
				List<GroupGeometry> to_explore = new List<GroupGeometry>(ggeoms);
				List<AbstractGeometry[]> found_list = new List<AbstractGeometry[]>();

				while (to_explore.Count > 0) {
					GroupGeometry g = to_explore.Pop();
					to_explore.AddRange(g.children);
					AbstractGeometry[] rendered = g.RenderedGeometries();
					remaining -= rendered.Length;
					if (remaining < 0 && !force_hide)
						return null;
					found_list.Add(rendered);
				}

				IEnumerable<AbstractGeometry> enum_found = found_list.SelectMany(renderered_geometries => renderered_geometries);

				System.Threading.ManualResetEvent wait_event = null;
				// Only within the limit is a mesh built; with force_hide and too much content the
				// originals are still hidden but no shadow is made.
				if (remaining >= 0) {
					if (hide)
						wait_event = new System.Threading.ManualResetEvent(false);
					UnityEngine.MeshFilter instance = UnityEngine.Object.Instantiate(mesh_prefab, model.transform);
					Model.SetNoTransform(instance.transform);
					ExtractToNewMesh(enum_found, instance, back_in_main_thread: delegate () {
						wait_event?.Set();
					});
					result = instance.gameObject;
					result.name = "Shadow";
				}
				else
					result = null;

				// Waiting for the extraction callback first makes the shadow exist before the
				// originals are hidden.
				if (hide) {
					if (wait_event != null)
						model.geometry.bkgnd_thread.RWaitForEventAndDispose(wait_event);
					_HideTemporarily(enum_found);
				}
			}
			catch (NullReferenceException e) {
				Debug.LogException(e);
			}
			return result;
		}

		private static void ExtractToNewMesh(IEnumerable<AbstractGeometry> enum_geoms, UnityEngine.MeshFilter mf, Action back_in_main_thread = null) {
			// Only the first material is replaced, by the transfer material of the same color;
			// extraction runs on the background thread and calls back on the main thread.
			UnityEngine.Renderer renderer = mf.GetComponent<UnityEngine.Renderer>();
			UnityEngine.Material[] materials = renderer.sharedMaterials;
			materials[0] = Selection.GetToolTransferTempMaterial(materials[0].color);
			renderer.sharedMaterials = materials;
			renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
			List<AbstractGeometry> geoms = new List<AbstractGeometry>(enum_geoms);
			model.geometry.bkgnd_thread.RExtractToNewMesh(geoms, mf, back_in_main_thread);
		}

		private static void _HideTemporarily(IEnumerable<AbstractGeometry> enum_geoms) {
			List<AbstractGeometry> geoms = new List<AbstractGeometry>();
			// Already hidden geometries are skipped so they are not recorded, and later unhidden,
			// by this mechanism.
			foreach (AbstractGeometry geom in enum_geoms) {
				if (geom == null || geom.IsHidden)
					continue;
				geom._hidden_flag = true;
				geoms.Add(geom);
			}
			if (geoms.Count > 0) {
				temp_hidden.AddRange(geoms);
				model.geometry.bkgnd_thread.RHideTemporarily(geoms);
			}
		}

		protected static void ShowAllGeometry() {
			// Under read access, clears every recorded hidden flag, unhides all on the background
			// thread and forgets the ignored vertices.
			if (temp_hidden.Count > 0 && !lock_temp_hidden) {	// lock ensures that we don't unhide geometries
																// referenced by Flash()
				using (model.geometry.WaitReadAccess()) {
					foreach (AbstractGeometry geom in temp_hidden) {
						geom._hidden_flag = false;
					}
					model.geometry.bkgnd_thread.RUnhideAll();
					temp_hidden.Clear();
					temp_ignore_vertices = null;
				}
			}
		}

		private static void AddAlignment(Vector3d initial_point, Selection.Select closest,
				InputPoint ip, ref AdjustToken aatoken, AdjustOpt adjust_opt, bool base_ip) {
			AffineSubspace subspace = aatoken.subspace;
			Vector3d point = closest.GetPoint();
			InputPoint.EInputPointGuide overlay = ip.AddAlignment(point, ref subspace, adjust_opt.ignore_snaps,
					adjust_opt.fixed_distance_origin_not_for_remotes ? null : adjust_opt.fixed_distance_origin);
			if (subspace.Dimension() < aatoken.subspace.Dimension()) {	// new subspace: alignment
				double threshold;
				switch (subspace.Dimension()) {
				case 0: threshold = selection.DistanceVertexMin(); break;
				case 1: threshold = selection.DistanceEdgeMin(); break;
				case 2: threshold = selection.DistanceFaceMin(); break;
				// No alignment threshold exists for three or more dimensions, so nothing is drawn,
				// not even a forced overlay.
				default: return;
				}
				Vector3d tmp_pt = subspace.ProjectPointInside(point);   // project (which shortens it)
				if (!IgnoreSnaps.Snap(adjust_opt.ignore_snaps, tmp_pt) && Vector3d.Distance2(initial_point, tmp_pt) / (threshold * threshold) < 0.99f) {
					aatoken.subspace = subspace;
					// The selection is moved to the projected point on the new subspace.
					closest.Adjust(tmp_pt);	// shorten it to avoid glitches
				}
				else {
					overlay = InputPoint.EInputPointGuide.None;
				}
			}
			else {
				overlay = InputPoint.EInputPointGuide.None;
			}

			// With force_ip_overlay the base input point's guide is drawn even without a new
			// alignment.
			if (base_ip && adjust_opt.force_ip_overlay)
				overlay |= InputPoint.EInputPointGuide.Regular;
			// Regular guides draw a line to the input point (thick for the base one when asked),
			// its pointer unless it is the explicit guide point, and register the point with the
			// lock setting; remote guides draw the remote selection instead.
			if ((overlay & InputPoint.EInputPointGuide.Regular) != 0) {
				aatoken.aov += (final_position, aatoken1) => {
					OverlayEdgeForAlignment(final_position, ip.GetPosition(), (base_ip && adjust_opt.thick_ip_overlay) ? THICK_LINE : 0.0f);
					if (ip != explicit_guide_point)
						OverlayPointer(ip.GetPosition(), UnityEngine.Quaternion.identity, selection.inputPointPrefab);
					LockableInputPointSetting.Add(ip, aatoken1.subspace);
				};
				if (base_ip)
					aatoken.ip_overlay_drawn = true;
			}
			if ((overlay & InputPoint.EInputPointGuide.Remote) != 0) {
				aatoken.aov += (final_position, aatoken1) => {
					ip.OverlayRemoteSingleSelection(adjust_opt.fixed_distance_origin.Value, final_position);
					LockableInputPointSetting.Add(ip, aatoken1.subspace);
				};
			}
		}

		private static int NumInputPoints(AdjustOpt adjust_opt) {
			// 0 or more than available means all input points; while hovering with no explicit
			// limit, at most 2. Example: 5 points, hovering, max 0 gives 2; max 3 gives 3.
			int num_ips = adjust_opt.max_inputpoints;
			if (num_ips == 0 || num_ips > selection.input_points.Count)
				num_ips = selection.input_points.Count;
			if (adjust_opt.hovering && adjust_opt.max_inputpoints == 0 && num_ips > 2)
				num_ips = 2;
			return num_ips;
		}

		private static bool RemoveAlignments(ref Selection.Select closest, InputPoint ip, AdjustOpt adjust_opt) {
			// The base point is asked first, then the counted input points; the first one that
			// says the selection must drop its snap wins.
			if (ip != null)
				if (ip.RemoveAlignment(ref closest, adjust_opt.ignore_snaps))
					return true;
			int num_ips = NumInputPoints(adjust_opt);
			for (int i = 0; i < num_ips; i++)
				if (selection.input_points[i].RemoveAlignment(ref closest, adjust_opt.ignore_snaps))
					return true;
			return false;
		}

		private static bool FindAlignment(ref Selection.Select closest, ref AdjustToken aatoken, InputPoint ip,
				AdjustOpt adjust_opt, AffineSubspace restrict_subspace) {
			// Order: base input point, explicit guide point, then the selection's input points,
			// each narrowing the token's subspace further; then the fixed distance is applied, and
			// false means no valid point exists there.
			LockableInputPointSetting.Start(ip);
			Vector3d initial_point = closest.GetPoint();
			Vector3d realtool_point = adjust_opt.follow_ctrl != null ? GetPos(adjust_opt.follow_ctrl) : initial_point;
			// ignore follow_ctrl for many alignments if it's a remote tool
			if (ip != null)
				AddAlignment(realtool_point, closest, ip, ref aatoken, adjust_opt, base_ip: true);
			if (explicit_guide_point != null)
				AddAlignment(realtool_point, closest, explicit_guide_point, ref aatoken, adjust_opt, false);
			int num_ips = NumInputPoints(adjust_opt);
			for (int i = 0; i < num_ips; i++)
				AddAlignment(realtool_point, closest, selection.input_points[i], ref aatoken, adjust_opt, false);
			if (!AdjustAtDistance(ref closest, ref aatoken, adjust_opt, restrict_subspace))
				return false;
			// Haptics are queued as an overlay callback, so they use the final subspace.
			if (adjust_opt.follow_ctrl != null) {
				aatoken.aov += (final_position, aatoken1) => {
					if (!IgnoreSnaps.Snap(adjust_opt.ignore_snaps, final_position))
						AlignmentHapticFeedback(aatoken1.subspace, adjust_opt.follow_ctrl, adjust_opt.hovering, 0, ip);
				};
			}

			return true;
		}

		// Set custom hint (to controller).
		public static void CustomHint(BaroqueUI.Controller ctrl, string hint = null, bool others = false,
				 bool all_hints_disabled = false, string touchpad_hint = null, string joystick_hint = null,
				 BaroqueUI.Controller.CreateCustomHint create_custom_hint = null) {
			// Overwrites every field, so parameters left out reset to their defaults.
			AnyCustomHint v = ctrl.GetAdditionalData(ref custom_hint);
			v.hint = hint;
			v.others = others;
			v.all_hints_disabled = all_hints_disabled;
			v.touchpad_hint = touchpad_hint;
			v.joystick_hint = joystick_hint;
			v.create_custom_hint = create_custom_hint;
		}

		// Send custom hint text to controller.
		private static void SendCustomHint(BaroqueUI.Controller ctrl) {
			AnyCustomHint v = ctrl.GetAdditionalData(ref custom_hint);
			// An empty hint counts as no hint.
			if (v.hint == "")
				v.hint = null;

			string default_touchpad = null, default_grip = null, default_joystick = null;
			// Default hints apply when there is no tool hint or others is set: while idle, the
			// choose-tool and grip hints as the model allows; while a tool is in use, the tool's
			// touchpad hint, or "cancel" when the scroll wheel is not active.
			if (v.others || v.hint == null) {
				if (clicking_status == 0) {     // => no ToolBase tb displayed (else v.hint != null unless 'others' specified)
					if (model.allowed_actions[(int)Model.TouchpadAction.ChooseTool])
						default_touchpad = model.geometry.textures_complete ? "choose tool" : "(loading...)";
					if (model.allowed_actions[(int)Model.TouchpadAction.Global_Move])
						default_grip = "grip/scale";
				}
				else {
					if (v.touchpad_hint != null)
						default_touchpad = v.touchpad_hint;
					else if (!SceneLoader.Get<TextOnController>().ScrollWheelEnabled())
						default_touchpad = "cancel";
				}
			}

			string menu_hint = null;
			if (ToolBase.ShouldShowMenuButton(ctrl))
				menu_hint = "menu";

			// Joystick hints go only to the listed controller models.
			if (ctrl.controllerModel == BaroqueUI.Controller.Model.OculusTouch ||
					ctrl.controllerModel == BaroqueUI.Controller.Model.PicoNeo3 ||
					ctrl.controllerModel == BaroqueUI.Controller.Model.Other ||  // as the Vive Pro v1 hand controllers
					ctrl.controllerModel == BaroqueUI.Controller.Model.Knuckles)
				default_joystick = v.joystick_hint;

			// With all hints disabled, only the custom hint creator is sent.
			if (v.all_hints_disabled)
				ctrl.SetControllerHints(null, null, null, null, null, v.create_custom_hint);
			else
				ctrl.SetControllerHints(v.hint, default_grip, default_joystick, default_touchpad, menu_hint, null);
		}

		// To be called when the closest selected object is a hint (an input point).
		protected static void CustomHintAndInputPoint(BaroqueUI.Controller ctrl, Selection.Select closest,
				 string hint = null, InputPoint ip = null) {
			// Feeds the dwell detector and bumps the counter that ControllersUpdate uses to tell
			// idle controllers apart.
			InputPointCandidate fk = ctrl.GetAdditionalData(ref input_point_candidates);
			fk.MaterializeNewInputPoint(ctrl, closest, ip);

			called_custom_hint_and_input_point++;
			closest.FlashHiddenEdges();

			CustomHint(ctrl, hint);
		}

		protected static void CustomHintSticky(BaroqueUI.Controller ctrl, Selection.Select closest, string hint) {
			// Pins the dwell candidate on this target with end_time set to -1; no input point is
			// created here.
			InputPointCandidate fk = ctrl.GetAdditionalData(ref input_point_candidates);
			fk.end_time.seconds = -1;
			fk.prev_select = closest;
			fk.stick_to_subspace = closest.GetSubspace();

			closest.FlashHiddenEdges();

			CustomHint(ctrl, hint);
		}

		/// <summary>
		/// called_laserfinder_raytrace is reset at the start of each idle frame; the counter and
		/// cached result are per frame too.
		/// </summary>
		static internal bool called_laserfinder_raytrace;
		static int called_custom_hint_and_input_point;
		static Selection.Select called_find_closest;	// we don't want to alter the result of FindClosest

		public static Selection.Select FindClosest(BaroqueUI.Controller ctrl, int ignore = 0) {
			// Show all euclidean axes
			UnityEngine.Material mat = Selection.GetMaterial(Color.black);
			// Draws a small black cross, 6.5 mm in world size, along the model's referential axes
			// at the controller; non-finite arms are skipped.
			Vector3d pos0 = GetPos(ctrl);
			const float size = 0.0065f;
			double fsize = size / model.transform.localScale.y;
			Vector3d psize = model.ReferentialToVector(new Vector3d(fsize, 0, 0));
			if (psize.IsFinite())
				OverlayEdge(pos0 + psize, pos0 - psize, mat, 0.0f);
			psize = model.ReferentialToVector(new Vector3d(0, fsize, 0));
			if (psize.IsFinite())
				OverlayEdge(pos0 + psize, pos0 - psize, mat, 0.0f);
			psize = model.ReferentialToVector(new Vector3d(0, 0, fsize));
			if (psize.IsFinite())
				OverlayEdge(pos0 + psize, pos0 - psize, mat, 0.0f);

			return FindClosest(ctrl, ignore, GetPos(ctrl));
		}

		public static Selection.Select FindClosest(BaroqueUI.Controller ctrl, int ignore, Vector3d pos) {
			// Bit 128 requests the section plane pointer for this frame unless it was already
			// decided; the result is cached for reuse on idle controllers.
			if ((ignore & 128) != 0 && default_section_plane_pointer_should_be_shown == null)
				default_section_plane_pointer_should_be_shown = true;
			Selection.Select result = NewClosestFinder.FindClosest(selection, ctrl, pos, ignore, temp_ignore_vertices);
			called_find_closest = result;
			return result;
		}

		private static void ImposeInitialSubspaceRestriction(Selection.Select closest, ref AffineSubspace subspace, AffineSubspace restrict_subspace) {
			// When the restriction lowers the dimension, the selection is moved onto the
			// intersection.
			AffineSubspace orig_subspace = subspace;
			subspace = subspace.Intersect(restrict_subspace);
			if (subspace.Dimension() < orig_subspace.Dimension()) {	// maybe possible with custom inputpoints?
				Vector3d alt_pt = subspace.ProjectPointInside(closest.GetPoint());
				closest.Adjust(alt_pt);
			}
		}

		protected static AdjustToken AutoAdjustStart(ref Selection.Select closest, AdjustOpt adjust_opt, InputPoint ip = null, AffineSubspace restrict_subspace = null) {
			// Returns the token for AutoAdjustDone. When an input point says the snap must go, or
			// when no valid point exists for the current selection, it gives up the selection for
			// a freer one at the controller position (or the initial point while not clicking) and
			// tries again, until a void selection ends the loop.
			Vector3d initial_point_vector = closest.GetPoint();
			if (RemoveAlignments(ref closest, ip, adjust_opt)) {
				Vector3d initial_point = initial_point_vector;
				if (adjust_opt.follow_ctrl != null)     // click hasn't started yet if so
					initial_point = GetPos(adjust_opt.follow_ctrl);
				closest = closest.GiveUpSelection(initial_point);
			}
			while (true) {
				AffineSubspace subspace = closest.GetSubspace();
				if (restrict_subspace != null)
					ImposeInitialSubspaceRestriction(closest, ref subspace, restrict_subspace);
				AdjustToken aatoken = new AdjustToken() { subspace = subspace };
				if (FindAlignment(ref closest, ref aatoken, ip, adjust_opt, restrict_subspace))
					return aatoken;
				if (closest is Selection.SelectVoid) {              // Try a fixed distance
					// A void selection is placed at the fixed distance from the origin when one is
					// given.
					if (adjust_opt.fixed_distance_origin != null && adjust_opt.fixed_distance >= EPSILON)
						closest.AdjustAtDistance((Vector3d)adjust_opt.fixed_distance_origin, adjust_opt.fixed_distance);
					return aatoken;
				}
				Vector3d point = initial_point_vector;
				if (adjust_opt.follow_ctrl != null)     // click hasn't started yet if so
					point = GetPos(adjust_opt.follow_ctrl);
				closest = closest.GiveUpSelection(point);
			}
		}

		private delegate void OverlayFinishedDelegate();

		protected static void AutoAdjustDone(Selection.Select closest, AdjustToken aatoken) {
			// Runs all queued callbacks once with the final point, in the order they were added.
			LockableInputPointSetting.SetFinalPosition(closest);
			if (aatoken.aov != null)
				aatoken.aov(closest.GetPoint(), aatoken);
		}

		public static void AutoAdjust(ref Selection.Select closest, AdjustOpt adjust_opt,
				 InputPoint ip = null, AffineSubspace restrict_subspace = null) {
			AdjustToken aatoken = AutoAdjustStart(ref closest, adjust_opt, ip, restrict_subspace);
			AutoAdjustDone(closest, aatoken);
		}

		/// <summary>
		/// Current snapping step in meters, recomputed by ChangedSnapDistance; starts at 2 cm.
		/// </summary>
		private static double current_centimeter_scale = 2e-2f;

		private static void ChangedSnapDistance() {
			// Metric example: snap scale 0.0175 at model scale 1 gives reverse_zoom 1, the step
			// stays 1, subdiv 1 uses 0.01, so 1 cm. At model scale 2, reverse_zoom 0.5 gives a
			// step of 0.1 and subdiv 5, so 0.1 × 0.05 = 5 mm.
			double current_scale_step = 1.0;
			double reverse_zoom = SettingsOptions.GetSnapScale() / 0.0175 / model.transform.localScale.y;

			var format = model.length_format;
			switch (format) {
			case Model.LengthFormat.Engineering:
			case Model.LengthFormat.Architectural:
			case Model.LengthFormat.Fractional:
				// Imperial formats compute in feet and convert back at the end.
				reverse_zoom /= 0.3048;                 // because we'll take care of the rest by ourselves
				break;
			// Metric zoom is in meters
			}

			while (reverse_zoom < 0.7 / current_scale_step)
				current_scale_step *= 10;
			current_scale_step = 1.0 / current_scale_step;
			while (reverse_zoom > 7.0 * current_scale_step)
				current_scale_step *= 10;

			current_centimeter_scale = current_scale_step;
			double subdiv = reverse_zoom / current_scale_step;
			if (subdiv > 2.8)
				current_centimeter_scale *= 0.05;
			else if (subdiv > 1.4)
				current_centimeter_scale *= 0.02;
			else
				current_centimeter_scale *= 0.01;

			// convert to meters
			switch (format) {
			case Model.LengthFormat.Engineering:
				current_centimeter_scale *= 0.3048;
				break;
			case Model.LengthFormat.Architectural:
			case Model.LengthFormat.Fractional:
				// Steps of at least 0.49 ft stay whole feet; below that a fixed inch fraction is
				// chosen from reverse_zoom.
				if (current_centimeter_scale > 0.49)     // 1 ft
					current_centimeter_scale *= 0.3048;
				else {
					if (reverse_zoom < 0.45)             // 1/32 in
						current_centimeter_scale = 0.003175;
					else if (reverse_zoom < 0.9)         // 1/16 in
						current_centimeter_scale = 0.0063500;
					else if (reverse_zoom < 1.8)         // 1/8 in
						current_centimeter_scale = 0.0127000;
					else if (reverse_zoom < 3.6)         // 1/4 in
						current_centimeter_scale = 0.0254000;
					else if (reverse_zoom < 7.5)         // 1/2 in
						current_centimeter_scale = 0.0508000;
					else                                 // 6 in
						current_centimeter_scale = 0.1524000;
				}
				break;
			}
			// The selection is told about the new scale last, after the step is known.
			selection.ChangedTopLevelScale(model);
		}

		public static void ChangedTopLevelScalePositionRotation(bool more_changes_coming = false, bool screen_is_black = false) {
			// The snap step is recomputed first; with more_changes_coming the selection version
			// bump and skybox fix wait for the last call.
			ChangedSnapDistance();
			T_SectionPlane.UpdateCutPlaneEffect(update_shadows: false);
			model.ChangedModelScale();
			model.ChangeHoleInGround();
			if (!more_changes_coming && selection != null && selection.currently_selected != null)
				selection.currently_selected.ChangeVersion();
			if (!more_changes_coming)
				SkyboxPicker.FixCustomSkyboxOrientation(screen_is_black);
		}

		// afterwards either nothing constrained to help, or possibly a point on a vertical line over another selected
		// point, and/or with a color change
		private static bool AdjustAtDistance(ref Selection.Select closest, ref AdjustToken aatoken, AdjustOpt adjust_opt, AffineSubspace restrict_subspace) {
			// Cases: no origin leaves the point; a fixed distance puts it at exactly that distance
			// in the subspace, or fails; otherwise only a point on a line that allows rounding is
			// adjusted, by isosceles snapping or by rounding its distance to the origin to the
			// snap step.
			if (adjust_opt.fixed_distance_origin == null)
				return true;
			Vector3d origin = (Vector3d)adjust_opt.fixed_distance_origin;
			AffineSubspace subspace = aatoken.subspace;

			if (adjust_opt.fixed_distance > EPSILON) {
				Vector3d? result = subspace.AdjustAtDistance(origin, closest.GetPoint(), adjust_opt.fixed_distance);
				// false makes AutoAdjustStart give up the selection and retry.
				if (result == null)		// 'origin' shouldn't belong to the intersection
					return false;
				closest.Adjust((Vector3d)result);
				return true;
			}
			else if (!(subspace.Dimension() == 1 && closest.CanRoundToCmScale())) {			// if a line, round to cm scale
				return true;
			}
			else {
				if (adjust_opt.force_ip_overlay || adjust_opt.align_isocele)
					if (AlignForIsoceleTriangle(closest, origin, ref aatoken))
						return true;
				if (adjust_opt.follow_ctrl == null)         // no distance given by tool and no need to round
					return true;
				if (!subspace.Contains(origin))
					return true;
				// else, round distance to 'origin' to current 'cc_scale'
				Vector3d ctrl_post = GetPos(adjust_opt.follow_ctrl);
				double distance = Vector3d.Distance(origin, ctrl_post);
				if (TryRoundDistanceToCmScale(ref distance) && distance > EPSILON) {
					Vector3d previous_point = closest.GetPoint();
					if (closest.AdjustAtDistance(origin, distance) &&
							subspace.Contains(closest.GetPoint()) &&
							Vector3d.Distance(closest.GetPoint(), previous_point) < selection.DistanceVertexMin() ) {
						// nothing, the new point is fine
					}
					else {
						// Otherwise a point at the rounded distance along the same direction is
						// tried, and taken on a new line through the origin only if it is clearly
						// closer to the controller, within 0.95 of the squared distance.
						Vector3d direction = (closest.GetPoint() - origin).normalized;
						Vector3d tmp_point = origin + direction * distance;
						if (Vector3d.Distance2(ctrl_post, tmp_point) < 0.95 * Vector3d.Distance2(ctrl_post, previous_point)) {
							Line tmp_subspace = new Line(origin, direction);
							// The new line must lie inside the restriction, else EmptyIntersection
							// is thrown to the caller.
							if (restrict_subspace != null && !restrict_subspace.Contains(tmp_subspace))
								throw new EmptyIntersection();
							closest = closest.GiveUpSelection(tmp_point);
							aatoken.subspace = tmp_subspace;
						}
						else
							closest.Adjust(previous_point);
					}
				}
				return true;
			}
		}

		private static bool AlignForIsoceleTriangle(Selection.Select closest, Vector3d org, ref AdjustToken aatoken) {
			// Only for points on an edge whose line passes at least half the edge threshold away
			// from the origin.
			if (!(closest is Selection.SelectAlongEdge))
				return false;
			double diff_threshold = selection.DistanceEdgeMin();
			if (aatoken.subspace.AbsoluteDistanceToPoint(org) < diff_threshold * 0.5)
				return false;
			Vector3d vertex = ((Selection.SelectAlongEdge)closest).p1, other1 = ((Selection.SelectAlongEdge)closest).p2;
			// Each edge endpoint lying in the subspace is tried as the apex; a face with the
			// triangle (other1, apex, v3), where the origin lies between apex and v3, makes the
			// point's distance from the apex equal to the origin's, when that changes it by less
			// than the threshold.
			for (int nb = 0; nb < 2; nb++) {
				Vector3d tmp = vertex; vertex = other1; other1 = tmp;
				if (!aatoken.subspace.Contains(vertex))
					continue;
				FaceEdgeDefinition[] fedefs;
				if (!closest.TryGetFaceEdgeDefinitions(out fedefs))
					continue;
				foreach (FaceEdgeDefinition _fe in fedefs) {
					if (!(_fe is FaceDefinition))
						continue;
					FaceDefinition fd = (FaceDefinition)_fe;
					foreach (VertexTriplet vtri in fd.EnumBiDirVertexTriplets()) {
						if (vtri.v1 != other1 || vtri.v2 != vertex)
							continue;
						// got near-triangle; maybe exist other cases
						if (!org.IsBetweenPoints(vtri.v2, vtri.v3, EPSILON))
							continue;
						double distance = Vector3d.Distance(org, vertex);
						double distance1 = Vector3d.Distance(vertex, closest.GetPoint());
						if (Math.Abs(distance1 - distance) < diff_threshold && closest.AdjustAtDistance(vertex, distance)) {
							// The two equal sides are drawn thicker in the isosceles color with
							// the final position.
							aatoken.aov += (final_position, aatoken1) => {
								UnityEngine.Color color = Selection.ISOCELE_ALIGN_COLOR;
								OverlayEdge(org, vertex, Selection.GetMaterial(color), THICKER_LINE);
								OverlayEdge(vertex, final_position, Selection.GetMaterial(color), THICKER_LINE);
							};
							return true;
						}
					}
				}
			}
			return false;
		}

		protected static bool TryRoundDistanceToCmScale(ref double distance) {
			// Only when the rounding option is on, e.g. 0.237 with a 0.01 step becomes 0.24.
			if (SettingsOptions.GetSnapRoundDistanceOption()) {
				distance = current_centimeter_scale * Math.Round(distance / current_centimeter_scale);
				return true;
			}
			return false;
		}

		protected static List<InputPoint> GetInputPoints() {
			return selection.input_points;
		}

		/// <summary>
		/// Default: no red lock; tools override both methods to offer their own lock.
		/// </summary>
		protected virtual bool CurrentlyRedLocked() {
			return false;
		}

		protected virtual LockableInputPointSetting.LockResult HoverRedLock(Vector3d other_pos, out Vector3d lock_position,
				bool click, out string custom_hint) {
			lock_position = Vector3d.zero;
			custom_hint = null;
			return LockableInputPointSetting.LockResult.None;
		}

		// Call only on the ctrl that "do" the raytrace.
		protected void AddOtherInputPointsLockable(BaroqueUI.Controller other_ctrl, ref Selection.Select closest, InputPoint initial_ip = null) {
			// The other controller is ignored while it was over a click zone; the tool's red lock
			// is checked first, and an alignment guide lock replaces it when locked, or when
			// unlocked and the tool found nothing.
			if (LockableInputPointSetting.CurrentlyLocked() || CurrentlyRedLocked())
				other_ctrl_can_teleport = false;

			bool exists_other_ctrl = other_ctrl != null && !DistanceKeypad.ControllerWasOverClickZone();
			Vector3d lock_position = Vector3d.zero;
			Vector3d? other_pos = exists_other_ctrl ? GetPos(other_ctrl) : (Vector3d?)null;

			bool click = exists_other_ctrl && PressDown(other_ctrl);
			bool could_set_background_hint = true;

			Vector3d guide_position;
			string custom_hint = null;
			string custom_hint_when_hovering = null;
			LockableInputPointSetting.LockResult hover_redlock = exists_other_ctrl
				? HoverRedLock(other_pos.Value, out lock_position, click, out custom_hint_when_hovering)
				: LockableInputPointSetting.LockResult.None;

			if (hover_redlock != LockableInputPointSetting.LockResult.Locked) {
				LockableInputPointSetting.LockResult hover_is_aligned =
					LockableInputPointSetting.HoverOverAlignmentGuide(other_pos, selection,
						initial_ip, out guide_position, click);
				if (hover_is_aligned == LockableInputPointSetting.LockResult.Locked ||
						hover_is_aligned == LockableInputPointSetting.LockResult.Unlocked && hover_redlock == LockableInputPointSetting.LockResult.None) {
					hover_redlock = hover_is_aligned;
					lock_position = guide_position;
					custom_hint_when_hovering = "lock alignment";
					could_set_background_hint = false;
				}
			}

			// Locked: a lock pointer (red for the tool's own lock), a "remove lock" hint, and for
			// guide locks a locked wrapper around the selection; unlocked: an unlock pointer and
			// hint, and no input points.
			switch (hover_redlock) {
			case LockableInputPointSetting.LockResult.Locked:
				OverlayPointer(lock_position, UnityEngine.Quaternion.identity, could_set_background_hint ? selection.lockRedPrefab : selection.lockPrefab);
				custom_hint = "remove lock";
				other_ctrl_can_teleport = false;
				if (!could_set_background_hint)
					closest = new LockableInputPointSetting.SelectLocked(closest);
				break;
			case LockableInputPointSetting.LockResult.Unlocked:
				Debug.Assert(exists_other_ctrl);
				OverlayPointer(lock_position, GetRot(other_ctrl), could_set_background_hint ? selection.lockRedUnlockedPrefab : selection.lockUnlockedPrefab);
				CustomHint(other_ctrl, custom_hint_when_hovering);
				other_ctrl_can_teleport = false;
				return;
			}
			AddOtherInputPoints(other_ctrl, custom_hint);
		}

		// Call only on the ctrl that "do" the raytrace.
		protected static void AddOtherInputPoints(BaroqueUI.Controller other_ctrl = null, string custom_hint = null) {
			// The other controller snaps, pulses and shows a cross; finding something blocks
			// teleport, and the tool's hint is used only when there is no "align to" text.
			int ignore = 80;    // input points, and no distance-fixing

			if (other_ctrl == null)
				return;

			Selection.Select joint_select = FindClosest(other_ctrl, ignore);
			AlignmentHapticFeedback(joint_select, other_ctrl, hovering: true, extra_alignment: 0);
			OverlayPointer(joint_select.GetPoint(), UnityEngine.Quaternion.identity, selection.crossPointerPrefab);
			if (!(joint_select is Selection.SelectVoid))
				other_ctrl_can_teleport = false;

			string ctrl_custom_hint = joint_select.GetText("align to ");
			if (custom_hint != null && ctrl_custom_hint == "")
				ctrl_custom_hint = custom_hint;
			CustomHintAndInputPoint(other_ctrl, joint_select, ctrl_custom_hint);
		}

		private static void AddOtherInputPointsForHover(BaroqueUI.Controller idle_ctrl, Selection.Select idle_ctrl_closest) {
			// Reuses the idle controller's cached result from HandleHover when there is one;
			// otherwise it searches itself and shows a transparent cross on a hit.
			int ignore = 84;

			Selection.Select joint_select = idle_ctrl_closest;
			if (joint_select == null) {
				joint_select = FindClosest(idle_ctrl, ignore);
				if (!(joint_select is Selection.SelectVoid))
					OverlayPointer(joint_select.GetPoint(), UnityEngine.Quaternion.identity, selection.crossTransparentPointerPrefab);
			}
			if (joint_select is Selection.SelectVoid)
				return;

			InputPointCandidate fk = idle_ctrl.GetAdditionalData(ref input_point_candidates);
			fk.MaterializeNewInputPoint(idle_ctrl, joint_select);
		}

		protected static void AlignmentHapticFeedback(Selection.Select closest, BaroqueUI.Controller haptic_ctrl, bool hovering, int extra_alignment = 0, InputPoint base_ip = null) {
			AlignmentHapticFeedback(closest.GetSubspace(), haptic_ctrl, hovering, extra_alignment, base_ip);
		}

		protected static void AlignmentHapticFeedback(AffineSubspace subspace, BaroqueUI.Controller haptic_ctrl, bool hovering, int extra_alignment = 0, InputPoint base_ip = null) {
			// Pulses when the new subspace does not contain the previous one, or when
			// extra_alignment grew. Example: whole space then a line pulses; a line then the whole
			// space does not. With a forced plane direction on the base point, equal dimensions
			// never pulse.
			HapticFeedback hf = haptic_ctrl.GetAdditionalData(ref ToolBase.haptic_feedback);
			if (base_ip != null && base_ip.HasForcedPlaneDirection() && subspace.Dimension() == hf.subspace.Dimension()) {
			}
			else if (!subspace.Contains(hf.subspace) || extra_alignment > hf.extra_alignment ) {
				SendHapticPulse(haptic_ctrl, hovering);
			}
			hf.subspace = subspace;
			hf.extra_alignment = extra_alignment;
		}

		protected static void SendHapticPulse(BaroqueUI.Controller ctrl, bool hovering = false) {
			// Rate-limited per controller to one pulse every 0.15 s; pulses are weaker while
			// hovering.
			HapticFeedback data = ctrl.GetAdditionalData(ref haptic_feedback);
			BaroqueUI.Timed.Time time_now = BaroqueUI.Timed.time;

			if (time_now >= data.silent_before) {
				int strength = hovering ? HapticFeedback.STRENGTH_HOVERING : HapticFeedback.STRENGTH_DRAGGING;
				ctrl.HapticPulse(strength);
				data.silent_before = time_now + HapticFeedback.MIN_TIME_INTERVAL;
			}
		}
	}

}

/*
 * Lets the user change the animation of one group by dragging a controller, either as a straight
 * move along one of the group's local axes or as a rotation about one of them.
 * StartEditingAnimation records the group's center, orientation and three axis rulers and enters
 * WaitAxis, where HandleWaitAxis uses the pointer position to decide between a move and a rotation
 * and which axes apply. ContinueDragAfterAccept switches to DragAxis and creates a temporary
 * shadow copy of the group. HandleDragAxis previews the result each frame, and HandleAccept turns
 * it into a KSetAnimation operation executed along with the T_Animation's own operation.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BaroqueUI;
using System.Linq;
using Math = System.Math;
using UnityEngine.SceneManagement;
using UnityEngine.UI;


namespace VRSketch4
{


    public class T_EditAnimation : ToolBase
    {
	/******************** Prefab members ********************/

	public O_Pointer movePointer;
	public O_Pointer rotatePointer;
	public Material groupAnimMat;
	public MeshFilter groupsAnimMeshPrefab;
	
		
	/******************** Class members ********************/

	[System.Serializable]
	public class KSetAnimation
	{
	    // sets the speed and easing of the animation, and maybe also its amount
	    public const int M_SET_AMOUNT = 0b001;
	    public const int M_SET_SPEED  = 0b010;
	    public const int M_REMOVE     = 0b100;
	    /// <summary>
	    /// Operation name sent to ExecuteOp.ExecuteOperations; mask says which of the value fields
	    /// below are meant to be applied.
	    /// </summary>
	    public string cmd = "edit_set_animation";
	    public int group_id;
	    public int mask;
	    /// <summary>
	    /// As filled by HandleAccept: 0 to 2 for a translation and 3 to 5 for a rotation, with the
	    /// local y and z indices swapped (local y gives 2, local z gives 1).
	    /// </summary>
	    public int varindex;
	    public double amount, speed, easein, easeout;
	}

	
	private enum Mode {
	    WaitAxis, DragAxis,
	}
	
	/// <summary>
	/// MARGIN_FAT is the ruler radius in unscaled units. INCHES_IN_METER is about 39.37, so a
	/// 0.0254 m move becomes an amount of 1.
	/// </summary>
	private const float RULER_SCALE = 1.6f;
	private const float MARGIN_FAT = CircularRuler.DEFAULT_SIZE * RULER_SCALE, INCHES_IN_METER = 1f / 0.0254f;

	private T_Animation t_animation;

	private GroupGeometry animate_ggeom;

	private Vector3 animate_center;
	private Quaternion animate_rot;
	
	/// <summary>
	/// One ruler per local axis, each oriented from the group's rotated axes; index i is the ruler
	/// for rotating about local axis i.
	/// </summary>
	private CircularRuler.RulerOrientation[] ruler_orientations;
	/// <summary>
	/// Bit i is set when the hovered point lies on the plane normal to local axis i; zero means the
	/// drag is a move rather than a rotation.
	/// </summary>
	private int mask_rotations;
	
	/// <summary>
	/// Local axis (0 to 2) of the current move or rotation. During a drag it is re-chosen while the
	/// controller is still near its starting point.
	/// </summary>
	private int current_direction;
	/// <summary>
	/// Bit i set means rotation about local axis i is refused, because the group's original matrix
	/// does not map that unit axis onto itself.
	/// </summary>
	private int mask_nonzero_rotations;
	/// <summary>
	/// True while the controller stays within DistanceVertexMin of the drag start, so the axis
	/// choice can still change.
	/// </summary>
	private bool current_direction_near_start_point;
	
	private InputPoint drag_inputpoint;

	/// <summary>
	/// Accumulated preview angle in degrees, kept continuous across the plus or minus 180 wrap and
	/// snapped to 15 degrees near the center.
	/// </summary>
	private double rotation_angle;
	/// <summary>
	/// Angle in degrees of the drag start point around the chosen axis; rotation_angle is measured
	/// from it.
	/// </summary>
	private double initial_angle;
	
	/// <summary>
	/// Move length in meters as shown by the distance keypad; it is read by HandleAccept and by
	/// typed number operations.
	/// </summary>
	private double current_distance;
	/// <summary>
	/// Length typed by the user; when nonzero it replaces the dragged length while keeping the
	/// drag's sign.
	/// </summary>
	private double fixed_distance;
	/// <summary>
	/// True when the move points along the negative local axis; HandleAccept uses it to restore the
	/// sign lost by current_distance.
	/// </summary>
	private bool neg_distance;
	
	/// <summary>
	/// Temporary copy of the group's content, moved and rotated by the same delta as the preview;
	/// destroyed on cancel or accept.
	/// </summary>
	private GameObject shadow_go;
	private Bounds shadow_bounds;

	static private O_Pointer cantDoThat=>selection.cantUseToolPrefab;

	private Mode mode;

	public bool StartEditingAnimation(T_Animation t_animation, GroupGeometry animate_ggeom)
	{
	    this.t_animation = t_animation;
	    this.animate_ggeom = animate_ggeom;
	    
	    T_Animation.DeactivateAnimations(false,false);

	    // All later geometry is in the group's frame: points are moved by -animate_center and
	    // turned by the inverse of animate_rot.
	    this.animate_center = animate_ggeom.matrix.ExtractPosition();
	    this.animate_rot = animate_ggeom.matrix.ExtractRotation();
	    
	    ruler_orientations = new CircularRuler.RulerOrientation[3];
	    var x = (Vector3d)(animate_rot * new Vector3(1,0,0));
	    var y = (Vector3d)(animate_rot * new Vector3(0,1,0));
	    var z = (Vector3d)(animate_rot * new Vector3(0,0,1));
	    // Each ruler gets its rotation axis plus a second axis, which is the next axis cyclically
	    // reversed (x with z, y with x, z with y).
	    ruler_orientations[0].SetOrientation(x, z);
	    ruler_orientations[1].SetOrientation(y, x);
	    ruler_orientations[2].SetOrientation(z, y);

	    // Holds the hovered point on the sphere handle; in DragAxis it is the origin for both
	    // moves and rotation angles.
	    this.drag_inputpoint = new InputPoint(selection);

	    this.mode = Mode.WaitAxis;
	    
	    mask_nonzero_rotations = 0;
	    for (int i=0; i<3; i++) {
		Vector3d unit_vector = Vector3d.zero;
		unit_vector[i] = 1;
		Vector3d local_vector = animate_ggeom.gdef.original_matrix.MultiplyVector(unit_vector);
		// The bit is set unless the original matrix maps axis i onto a parallel vector with
		// positive dot product. For example, an original matrix that turns x by 90 degrees about z
		// sets bit 0 and also bit 1.
		if (Vector3d.Cross(unit_vector, local_vector).sqrMagnitude > EPSILON ||
		    Vector3d.Dot(unit_vector, local_vector) < EPSILON)
		    mask_nonzero_rotations |= (1 << i);
	    }
	    // Always returns true; nothing in this method rejects the group.
	    return true;
	}
	

	protected override bool HandleHover(BaroqueUI.Controller controller)
	{
	    // override ToolBase.HandleHover() which automatically calls tool = null when nothing
	    // is hovered on any controller
	    throw new System.Exception("should not be used");
	}
	
	protected override void HandleDrag(BaroqueUI.Controller follow_ctrl, BaroqueUI.Controller other_ctrl=null)
	{
	    // Every drag frame is routed by mode: WaitAxis while hovering to pick a move or rotation,
	    // DragAxis after the trigger is accepted.
	    switch (mode) {

	    case Mode.WaitAxis:
		HandleWaitAxis(follow_ctrl, other_ctrl);
		break;

	    case Mode.DragAxis:
		HandleDragAxis(follow_ctrl, other_ctrl);
		break;

	    }
	}

	protected override bool ContinueDragAfterAccept(BaroqueUI.Controller follow_ctrl, BaroqueUI.Controller other_ctrl = null)
	{
	    switch (mode) {

	    case Mode.WaitAxis:
		// Resets the preview so the first DragAxis frame re-chooses the axis and starts from zero
		// angle and zero distance.
		current_direction_near_start_point = true;
		rotation_angle = 0;
		mode = Mode.DragAxis;
		current_distance = 0;
		fixed_distance = 0;
		// Typed numbers are only listened for in a move, because they set fixed_distance, which
		// only the move path uses.
		if (mask_rotations == 0)
		    StartListening(OnNumbersRecognized);
		using (var g = selection.geometry.WaitReadAccess()) {
		    // These bounds, in the group's own coordinates, are reused every drag frame to draw
		    // the moved or rotated box.
		    this.shadow_bounds = g.ComputeBounds(animate_ggeom.gdef.cdef);
		}
		this.shadow_go = TransferTemporarilyAllContent(new[] {animate_ggeom},
							       groupsAnimMeshPrefab,
							       200000, true, false, null);
		return true;
	    }
	    return false;
	}

	private void OnNumbersRecognized(char operation, double value1)
	{
	    // Combines the typed value with current_distance according to the operation character, and
	    // stores the result as the fixed length.
	    RecognizeNumbers.Apply(operation, current_distance, value1, out fixed_distance);
	}
	
	private void OverlayGroup(GroupGeometry ggeom, Color color)
	{
	    double margin = Selection.SelectGroup.GetTightFittingExpand();

	    NotAlignedBounds bounds;
	    using (var g = model.geometry.WaitReadAccess()) {
		var the_bounds = g.ComputeBounds(ggeom.gdef.cdef);
		bounds = new NotAlignedBounds(the_bounds, ggeom.matrix, margin);
	    }

	    OverlayBox(bounds, Selection.GetMaterial(color));
	}

	
	private void HandleWaitAxis(BaroqueUI.Controller follow_ctrl, BaroqueUI.Controller other_ctrl=null)
	{
	    const int allowed_what = 80;
	    
	    var select = FindClosest(follow_ctrl, allowed_what);
	    
	    AddOtherInputPoints(other_ctrl, null);
	    
	    /* Compute which of the three axis have been hit, and the potential new possible mask of rotation
	     */
	    double d1 = selection.DistanceFaceMin();
	    // The rotation handle is a shell around the center, from inside_sphere_size out to
	    // margin_size. Both sizes grow with the selection scale and the face snapping distance d1.
	    double margin_size = selection.ScaleDistance(MARGIN_FAT) + d1;
	    double inside_sphere_size = selection.ScaleDistance(0.096f) - 0.3f * d1;

	    Vector3 p = (Vector3)select.GetPoint() - animate_center;
	    float sqr_maginitude = p.sqrMagnitude;
	    
	    AffineSpace.AffineSubspace final_space = null; /* None of the axis hit */
	    
	    mask_rotations = 0;

	    if (sqr_maginitude < margin_size * margin_size &&
		sqr_maginitude > inside_sphere_size * inside_sphere_size)
	    {
		final_space = AffineSpace.WholeSpace.singleton;

		// Moved into the group's frame, so p[i] is the distance from the plane normal to local
		// axis i.
		p = Quaternion.Inverse(animate_rot) * p;
		
		// Each plane within d1 of the point is intersected with the space so far. One plane leaves
		// a 2D space (one rotation axis), two leave a line with two candidate axes, three leave
		// the center point.
		for (int i=0; i<3; i++)
		    if (Math.Abs(p[i]) < d1) {
			Vector3 normal = Vector3.zero;
			normal[i] = 1;
			if (AffineSpace.AffineSubspace.TryIntersect(ref final_space,
					      AffineSpace.Plane.FromPointAndNormal(animate_center, animate_rot * normal))) {
			    mask_rotations |= (1 << i);
			    current_direction = i;
			}
		    }
		// Dimension 3 means no plane was close, and dimension 0 means all three were, that is the
		// center; in both cases the drag falls back to a move.
		if (final_space.Dimension() == 3 || final_space.Dimension() == 0) {
		    final_space = null;  /* we hit the center or something incomprehensible, abort this plan */
		    mask_rotations = 0;
		}
	    
	    }
	    
	    
	    if (final_space == null) {
		var opts = new AdjustOpt {
		    follow_ctrl = follow_ctrl,
		    hovering = true,
		};
		AutoAdjust(ref select, opts);
	    }
	    else {
		Vector3d p1 = select.GetPoint();
		// Snaps the hovered point onto the ring or rings that were hit, so the rotation starts
		// exactly on the ruler.
		p1 = final_space.ProjectPointInside(p1);

		select.Adjust(p1);
		AlignmentHapticFeedback(final_space, follow_ctrl, true);
	    }
		    
	    drag_inputpoint.SetPosition(select.GetPoint());

	    
	    T_Animation.ActivateAnimationForEdit(follow_ctrl, animate_ggeom, null);

	    
	    if (final_space == null) {
		OverlayPointer(select.GetPoint(), GetRot(follow_ctrl), movePointer);
		CustomHint(follow_ctrl, "move");
	    }
	    else {
		// The rotate pointer is aimed from the hovered point toward the center.
		p = animate_center - (Vector3)select.GetPoint();
		OverlayPointer(select.GetPoint(), Quaternion.LookRotation(p), rotatePointer);
		CustomHint(follow_ctrl, "rotate");
		
	    }

	    for (int i = 0; i < 3; i++) {
		bool is_overlined = (mask_rotations & (1 << i)) != 0;
		// A hit axis uses its own color with thickness 0. Any other axis uses the color of the
		// other two bits, for example 0b110 for axis 0, with thickness 1.
		int mask = ((1 << i) ^ (is_overlined ? 0 : (1 | 2 | 4)));
		CircularRuler.OverlayRuler(animate_center, ruler_orientations[i],
					   MARGIN_FAT,
					   is_overlined ? 0 : 1,
					   Selection.COLOR_FOR_ALIGNMENT[mask]);
	    }
	    if (final_space == null) {
		// For a move, draws three axis-colored guide lines through the hovered point, each 2 *
		// margin_size long and aligned with the group's rotation.
		for (int axis = 0; axis < 3; axis++) {
		    p = Vector3.zero;
		    p[axis] = (float)margin_size;
		    p = animate_rot * p;
		    Vector3d p2 = (Vector3d)p;
		    Material mat = Selection.GetMaterial(Selection.COLOR_FOR_ALIGNMENT[1 << axis]);
		    OverlayEdge(select.GetPoint() - p2, select.GetPoint() + p2, mat);
		}
	    }
	}

	
	private void HandleDragAxis(BaroqueUI.Controller follow_ctrl, BaroqueUI.Controller other_ctrl=null)
	{
	    int allowed_what = 80;
	    // The extra bit added to the allowed snap targets only applies while a typed length is
	    // active.
	    if (fixed_distance > 0)
		allowed_what |= 1;
	    
	    var select = FindClosest(follow_ctrl, allowed_what);
	    
	    AddOtherInputPoints(other_ctrl, null);
	    
	    Vector3 newpos = Vector3.zero;
	    Quaternion newrot = Quaternion.identity;
		
	    Matrix4x4 newmat;

	    if (mask_rotations == 0) {
		/* currently implementing a move */
		var opts = new AdjustOpt {
		    follow_ctrl = follow_ctrl,
		};
		// The token's subspace is the snapping constraint; it is narrowed below when the length is
		// rounded and is handed back in AutoAdjustDone.
		var token = AutoAdjustStart(ref select, opts, drag_inputpoint);
		/* move with snapping turned off */
		Vector3d origin = drag_inputpoint.GetPosition();
		Vector3d new_position = select.GetPoint();
		Vector3 delta = (Vector3)(new_position - origin);
		delta = Quaternion.Inverse(animate_rot) * delta;
		
		// Picks the largest local component; ties go to the later axis. For example, delta (0.1,
		// 0.3, 0.2) gives axis 1 (y).
		if (current_direction_near_start_point) {
		    /* special-case: K2 pressed too close from the initial point: try again
		     * with the largest component of global_translate. */
		    float la = Mathf.Abs(delta.x), lb = Mathf.Abs(delta.y), lc = Mathf.Abs(delta.z);
		    current_direction = (la > lb ? (la > lc ? 0 : 2) : (lb > lc ? 1 : 2));
		}
		double d1 = selection.DistanceVertexMin();
		current_direction_near_start_point = (delta.sqrMagnitude < d1 * d1);

		int axis = current_direction;
		Vector3 axis_delta = Vector3.zero;
		// Only the component along the chosen axis survives; the others are dropped.
		axis_delta[axis] = delta[axis];
		bool nonzero_move_along_axis = Mathf.Abs(axis_delta[axis]) > EPSILON;
		if (nonzero_move_along_axis) {
		    if (fixed_distance != 0) {
			axis_delta[axis] = (Mathf.Sign(axis_delta[axis])
					    * (float)fixed_distance);
		    } else {
			var line = new AffineSpace.Line(origin, Vector3d.FromAxis(axis));
			// Rounding to the centimeter is only tried when the snap constraint allows the whole
			// line through origin along world axis `axis`, and the point is within edge distance
			// of that line.
			if (token.subspace.Contains(line) &&
			    line.AbsoluteDistanceToPoint(new_position) < selection.DistanceEdgeMin()) {

			    /* try rounding to the cm */
			    double dist = Vector3d.Dot(line.axis, new_position - origin);
			    if (TryRoundDistanceToCmScale(ref dist)) {
				/* modify target position and delta */
				new_position = origin + dist * line.axis;
				select.Adjust(new_position);
				token.subspace = new AffineSpace.SinglePoint(new_position);
				
				delta = (Vector3)(new_position - origin);
				delta = Quaternion.Inverse(animate_rot) * delta;
				axis_delta[axis] = delta[axis];
			    }
			}
		    }
		}
		axis_delta = animate_rot * axis_delta;
		AutoAdjustDone(select, token);

		var target_position = origin + (Vector3d)axis_delta;
		current_distance = OverlayDistanceKeypad(other_ctrl, origin,
							 target_position, fixed_distance != 0,
							 OnNumbersRecognized);
		// current_distance is kept as a length, so the sign along the local axis is stored here
		// for HandleAccept.
		neg_distance = (Quaternion.Inverse(animate_rot) * axis_delta)[axis] < 0;
		    
		newpos = axis_delta;
		AffineSpace.AffineSubspace subspace;
		if (!nonzero_move_along_axis)
		    subspace = AffineSpace.WholeSpace.singleton;
		else
		    subspace = AffineSpace.Plane.FromPointAndNormal(
					new_position, (Vector3d)axis_delta.normalized);
		OverlayPointer(new_position, GetRotConstrained(follow_ctrl, subspace),
			       movePointer);
		if (nonzero_move_along_axis) {
		    var mat = Selection.GetMaterial(Selection.COLOR_FOR_ALIGNMENT[1 << axis]);
		    var mat2 = Selection.GetMaterial(Selection.COLOR_FOR_ALIGNMENT[(1 << axis) ^ 0b111]);
		    OverlayPointer(target_position, Quaternion.identity, selection.verySmallSpherePrefab, mat);
		    OverlayEdge(origin, target_position, mat, THICK_LINE);
		    OverlayEdge(new_position, target_position, mat2, 0);
		}
	    }
	    else {
		/* currently implementing a rotation */
		var opts = new AdjustOpt {
		    follow_ctrl = follow_ctrl,
		};
		AutoAdjust(ref select, opts);
		Debug.Assert((mask_rotations & (1 << current_direction)) != 0);
		    
		Vector3 p = (Vector3)select.GetPoint() - animate_center;
		p = Quaternion.Inverse(animate_rot) * p;

		// Angle in degrees of a local point around the current axis, using the two other
		// coordinates. For axis 0 it is atan2(z, y).
		Func<Vector3, double> GetAngle = (p1) => {
		    double x, y;
		    switch (current_direction) {
		    case 0: y = p1.y; x = p1.z; break;
		    case 1: y = p1.z; x = p1.x; break;
		    default: y = p1.x; x = p1.y; break;
		    };
		    return Math.Atan2(x, y) * Mathf.Rad2Deg; /* in degrees */
		};
		
		// Near the start, the axis is re-chosen among the hit rings: the one whose plane the point
		// lies closest to. initial_angle is then measured again for that axis.
		if (current_direction_near_start_point) {
		    /* special-case: K2 pressed too close from the initial point: try again
		     * with the largest component of global_translate. */
		    float mincontribution = float.PositiveInfinity;
		    for (int i=0; i<3; i++)
			if ((mask_rotations & (1 << i)) != 0 && Math.Abs(p[i]) < mincontribution) {
			    mincontribution = Math.Abs(p[i]);
			    current_direction = i;
			}

		    Vector3 drag_p = (Vector3)drag_inputpoint.GetPosition() - animate_center;
		    drag_p = Quaternion.Inverse(animate_rot) * drag_p;
		    initial_angle = GetAngle(drag_p);
		}

		double sqr = Vector3d.Distance2(select.GetPoint(), drag_inputpoint.GetPosition());
		double threshold = selection.DistanceVertexMin();
		current_direction_near_start_point = sqr < threshold * threshold;

		double old_rotation = rotation_angle;
		
		// Returning close to the start resets the angle, unless the drag has already turned past
		// 90 degrees, so that a full turn back to the start is kept.
		if (current_direction_near_start_point && Math.Abs(rotation_angle) < 90) {
		    /* back to where the old axis was */
		    for (int i = 0; i < 3; i++) {
			if ((mask_rotations & (1 << i)) != 0)
			    CircularRuler.OverlayRuler(animate_center, ruler_orientations[i],
						       MARGIN_FAT,
						       0, Selection.COLOR_FOR_ALIGNMENT[(1 << i) ^ 0b111]);
		    }
		    rotation_angle = 0;
		}
		else if ((mask_nonzero_rotations & (1 << current_direction)) != 0) {
		    /* cannot rotate along this axis */
		    OverlayPointer(GetPos(follow_ctrl), GetRot(follow_ctrl), cantDoThat);
		    CustomHint(follow_ctrl, "can't rotate along this axis: component already rotated along other axes");
		}
		else {
		    // First wraps the raw difference into [-180, 180]. n then adds or removes one full
		    // turn to stay near the previous value, so the result may go up to about 540 degrees
		    // either way. For example, previous 170 and new -175 give n = 1 and 185.
		    double angle = GetAngle(p) - initial_angle;
		    if (angle < -180) angle += 360;
		    else if (angle > 180) angle -= 360;

		    /* reduce to [-180, 180): make it continuous over time */
		    double n = Math.Round((rotation_angle - angle) / 360);
		    if (n < -1) n = -1; if (n > 1) n = 1;
		    rotation_angle = angle + 360 * n;

		    double max_length2 = selection.ScaleDistance(MARGIN_FAT);
		    sqr = Vector3d.Distance2(select.GetPoint(), animate_center);
		    // Snapping applies only while the controller is within the ruler radius; farther out
		    // the angle is free.
		    if (sqr < max_length2 * max_length2) {
			/* snap to 15 degrees */
			rotation_angle = Math.Round(rotation_angle / 15) * 15;
			if (rotation_angle != old_rotation)
			    SendHapticPulse(follow_ctrl);
		    }

		    CircularRuler.OverlayRuler(animate_center, ruler_orientations[current_direction],
						       MARGIN_FAT,
						       0, Selection.COLOR_FOR_ALIGNMENT[1 << current_direction]);
		    var mat = Selection.GetMaterial(Selection.COLOR_FOR_ALIGNMENT[1 << current_direction]);
		    var o = OverlayInstanced<O_InstancedCylinders>(
			selection.instancedCylindersPrefab, mat);
		    Vector3 pos1 = (Vector3)drag_inputpoint.GetPosition();
		    Vector3 v = pos1 - animate_center;
		    o.Add(animate_center, pos1);
		    Vector3 axis = Vector3.zero;
		    axis[current_direction] = 1;
		    axis = animate_rot * axis;
		    Quaternion q = Quaternion.identity;
		    // The arc is split into 3 segments plus one per 12 degrees, for example 10 segments at
		    // 90 degrees. After the loop q holds the full rotation_angle.
		    int number_of_segments = (3 + (int)(Math.Abs(rotation_angle) / 12));
		    for (int segment = 1; segment <= number_of_segments; segment++) {
			q = Quaternion.AngleAxis((float)(rotation_angle * segment / number_of_segments), axis);
			Vector3 pos2 = animate_center + q * v;
			o.Add(pos1, pos2);
			pos1 = pos2;
		    }
		    o.Add(pos1, animate_center);

		    pos1 = (Vector3)select.GetPoint() - animate_center;
		    
		    Vector3 projpos = Vector3.ProjectOnPlane(pos1, axis);
		    mat = Selection.GetMaterial(Color.gray);
		    OverlayEdge(animate_center + pos1, animate_center + projpos, mat);
		    OverlayEdge(animate_center + projpos, animate_center, mat);

		    newrot = q;
		    // Translation that makes the rotation q turn about animate_center instead of the
		    // origin.
		    newpos = animate_center - q * animate_center;
		}
	    }

	    
	    // The delta is applied on top of the group's matrix. In the near-start and refused-axis
	    // branches newpos and newrot stay identity, so the box shows the group unmoved.
	    newmat = (Matrix4x4)animate_ggeom.matrix;
	    newmat = Matrix4x4.TRS(newpos, newrot, Vector3.one) * newmat;
	    var bounds = new NotAlignedBounds(shadow_bounds, newmat);
	    OverlayBoxEdges(bounds, groupAnimMat, HALFTHICK_LINE);

	    if (shadow_go != null) {
		shadow_go.transform.localPosition = newpos;
		shadow_go.transform.localRotation = newrot;
	    }
	}
	 
	

	
	protected override void HandleCancel()
	{
	    // Removes only the temporary shadow copy; no operation has been sent at this point.
	    if (shadow_go != null)
		shadow_go.DestroyGameObjectImmediate();
	}

	protected override void HandleAccept()
	{
	    /* actually complete the rotation/move */
	    if (mode != Mode.DragAxis)
		return;

	    // The shadow copy is removed before the operation is built.
	    HandleCancel();
	    
	    int direction = current_direction;
	    // Swaps local y and z for the varindex sent in KSetAnimation, as described on that field.
	    if (direction == 1) direction = 2;
	    else if (direction == 2) direction = 1;

	    double amount;
	    if (mask_rotations == 0) {
		// Converts the move to inches, rebuilds it along the local axis in world space, and then
		// maps it through the group's inverse matrix. The amount is the component along
		// current_direction in that space.
		amount = current_distance * INCHES_IN_METER;  /* global translation */
		if (neg_distance) amount = -amount;

		Vector3 global_translation = Vector3.zero;
		global_translation[current_direction] = (float)amount;
			    
		global_translation = animate_rot * global_translation;
		global_translation = ((Matrix4x4)animate_ggeom.inverse).MultiplyVector(global_translation);
		amount = global_translation[current_direction];
	    }
	    else {
		// Rotations use the negated preview angle and the varindex range 3 to 5.
		amount = -rotation_angle; /* rotation */
		direction += 3;
	    }

	    // A zero move or a 0 degree rotation sends nothing and leaves the T_Animation flags
	    // unchanged.
	    if (Math.Abs(amount) < EPSILON)
		return; /* no change */
	    
	    /* there are actual changes to apply: ask the animation to auto-click on this group when
	       it's done. */
	    t_animation.model_was_updated = false;
	    // The group id is stored so the animation tool re-selects this group once the model
	    // reports the update.
	    t_animation.auto_click_when_model_updated = animate_ggeom.gdef.group_id;

	    var list = new List<object>();
	    list.Add(new KSetAnimation {
		    group_id = animate_ggeom.gdef.group_id,
		    mask = KSetAnimation.M_SET_AMOUNT,
		    varindex = direction,
		    amount = amount
		});

	    // Runs in the same batch, after the KSetAnimation entry.
	    list.Add(t_animation.apply_set_animation);
	    ExecuteOp.ExecuteOperations(list);
	}

	public override IEnumerable<PopupMenuItem> ToolMenuCommands(BaroqueUI.Controller ctrl)
	{
	    // The distance entry is enabled only during a move drag, where a typed length is used.
	    return new[] {
		    DistanceMenuItem("set distance...",
				     ctrl, current_distance, OnNumbersRecognized,
				     mode == Mode.DragAxis && mask_rotations == 0)
		};
	}
    }
    
}

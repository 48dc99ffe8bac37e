/*
 * Keeps one global section plane in static state, pushes it to shaders as global clip vectors, and
 * lets the user create, move or delete it with this tool. A new plane is made by pressing at a
 * start point and dragging toward a target: the plane passes through the start and its normal
 * points from the target back to the start. Hover records the start point on press, HandleDrag
 * rewrites display_cutplane each frame, and HandleAccept or HandleCancel finish the drag. Only an
 * accepted (fixed) plane is sent to other players and used by the ConfirmPick helpers, which test
 * picked points against the plane's positive side.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using VRSketch4.AffineSpace;
using Plane = VRSketch4.AffineSpace.Plane;

namespace VRSketch4 {
public class T_SectionPlane : ToolBase
{
    public O_Pointer starPlaneMovingPrefab;
    public O_Pointer starPlaneFixedPrefab;
    public O_Pointer starPlaneSelectPrefab;

    /// <summary>
    /// A value type: assigning display_cutplane copies it, which lets SelectSectionPlane keep an
    /// untouched snapshot for cancel. fixed_plane stays null until FixPlaneNow, so PlaneFixed tells
    /// a plane still being dragged from an accepted one.
    /// </summary>
    private struct CutPlaneParameters
    {
        public bool cutplane_enabled;
        public Vector3d center;
        public Vector3d normal;
        public Quaternion rotation;
        public Plane fixed_plane;

        public CutPlaneParameters(Vector3d center, Vector3d normal, Quaternion rotation)
        {
            this.cutplane_enabled = true;
            this.center = center;
            this.normal = normal;
            this.rotation = rotation;
            this.fixed_plane = null;
        }

        public void FixPlaneNow()
        {
            this.fixed_plane = Plane.FromPointAndNormal(center, normal);
        }

        public bool PlaneFixed { get { return this.fixed_plane != null; } }
    }

    private static readonly int vector_id = Shader.PropertyToID("CutPlane_PlanePos");
    private static readonly int stem_vector_id = Shader.PropertyToID("CutPlane_StemPlanePos");
    private static readonly int shadows_id = Shader.PropertyToID("CutPlane_Shadows");

    /// <summary>
    /// Its default value has cutplane_enabled false, so there is no section plane at startup.
    /// </summary>
    private static CutPlaneParameters display_cutplane;
    /// <summary>
    /// Frame number of the last local interactive change; SetSharedSectionPlane compares it with
    /// the current frame to defer network updates.
    /// </summary>
    private static int display_cutplane_lock = 0;

    /// <summary>
    /// Builds the plane equation n·x + d = 0 with d = -n·center. For normal (0,1,0) and center
    /// (0,2,0), d = -2, giving (0,1,0,-2.0002) for the cut and (0,1,0,-1.9998) for the stem, two
    /// planes offset 0.0002 either side. When update_shadows is set, shadows are recomputed after
    /// the shadow mode is sent.
    /// </summary>
    public static void UpdateCutPlaneEffect(bool update_shadows)
    {
        if (display_cutplane.cutplane_enabled == false)
        {
            Shader.DisableKeyword("CUTPLANE_ENABLED");
        }
        else
        {
            var center = (Vector3)display_cutplane.center;
            var normal = (Vector3)display_cutplane.normal;
            float d = -Vector3.Dot(normal, center);
            var v = (Vector4)normal;
            v.w = d - 0.0002f;
            Shader.SetGlobalVector(vector_id, v);
            v.w = d + 0.0002f;
            Shader.SetGlobalVector(stem_vector_id, v);
            Shader.EnableKeyword("CUTPLANE_ENABLED");

            Shader.SetGlobalFloat(shadows_id, (float)GetShadowMode());
            if (update_shadows)
                SceneLoader.Get<VSM_VRSketch>().RecomputeIncremental();
        }
    }

    /// <summary>
    /// With a zero normal and w of 1000, the plane expression is a constant 1000 at every point;
    /// this overrides the global vector for this one material only.
    /// </summary>
    public static void OverrideCutPlaneParametersToOff(Material mat)
    {
        mat.SetVector(vector_id, new Vector4(0f, 0f, 0f, 1000f));
    }

    /// <summary>
    /// Set in InitializeTool so static methods can reach the prefab fields of the tool instance; it
    /// is null before the tool is initialized.
    /// </summary>
    private static T_SectionPlane prefabs;

    protected override void InitializeTool()
    {
        prefabs = this;
    }

    private enum ShadowMode
    {
        Off,
        On,
        Half
    }
    /// <summary>
    /// Null means the registry has not been read yet; GetShadowMode fills it on first use.
    /// </summary>
    private static int? _shadow_mode;

    internal static string ShadowModeLabel(int num, string text)
    {
        //u2713 is the check mark 
        text = " " + text + " ";
        if (num == (int)GetShadowMode()) text = "\u2713" + text;
        return text;
    }

    public override IEnumerable<PopupMenuItem> ToolMenuCommands(BaroqueUI.Controller ctrl)
    {
        var items = new List<PopupMenuItem>();
        if (!GotSectionPlane())
        {
            items.Add(new PopupMenuItem("remove section plane", (UnityAction)null, (string)null));
            items.Add(PopupMenuItem.separator);

        }
        items.Add(new PopupMenuItem("cut faces cast shadows?", PopupMenuItem.ECheckbox.Centered, (UnityAction)null, (string)null));
        // The three labels are built in the enum order 0, 1, 2, so each label's number matches the
        // ShadowMode value it stands for.
        items.Add(new PopupMenuItem(new[] { ShadowModeLabel(0, "no"), ShadowModeLabel(1, "yes"), ShadowModeLabel(2,"half-strength") }, SetShadowMode, (string)null));
        return items;
    }

    /// <summary>
    /// A missing or non-numeric registry value parses to 0, which is ShadowMode.Off.
    /// </summary>
    private static ShadowMode GetShadowMode()
    {
        if (_shadow_mode == null)
        {
            string value = MessageBox.ReadRegistry("unity_section_shadows", "");
            if (!int.TryParse(value, out int x)) x = 0;
            _shadow_mode = x;
        }
        return (ShadowMode)_shadow_mode;
    }

    /// <summary>
    /// The cache is updated first so the scheduled effect update and menu labels see the new mode;
    /// the value is also persisted as a string.
    /// </summary>
    private static void SetShadowMode(int value)
    {
        _shadow_mode = value;
        SceneLoader.OneShotEvent(() => UpdateCutPlaneEffect(update_shadows: true));
        MessageBox.WriteRegistry("unity_section_shadows", value.ToString());
    }

    public override bool IsEditTool() { return false; }      /* not editing the g_current_model */

    private InputPoint initial_input_point; /* only valid during dragging */
    private Vector3d target_point;
    private SelectSectionPlane closest_existing_plane; /* only used during dragging */
    private bool existing_plane_moved_at_all;          /* only used during dragging */

    /// <summary>
    /// Draws the star pointer at the plane center with the plane's rotation, using the fixed-plane
    /// prefab by default; nothing is drawn when the plane is disabled.
    /// </summary>
    public static void OverlaySectionPlanePointer(O_Pointer prefab = null)
    {
        if (display_cutplane.cutplane_enabled)
        {
            if (prefab == null) prefab = prefabs.starPlaneFixedPrefab;
            OverlayPointer(display_cutplane.center, display_cutplane.rotation, prefab);
            default_section_plane_pointer_should_be_shown = false;
        }
    }

    /// <summary>
    /// Requires an accepted plane. A position qualifies only if it is closer to the plane than the
    /// face snapping distance and within the scaled 0.045 of the plane center; the returned
    /// selection holds the position projected onto the plane.
    /// </summary>
    internal static SelectSectionPlane FindSectionPlaneIfClose(Vector3d position)
    {
        Plane plane;
        if (!TryGetSectionPlane(out plane)) return null;

        /* Don't show any section plane adjust at all, if it is far away from
         * the given position
         */
        const double CLOSE = 0.045;

        if (plane.AbsoluteDistanceToPoint(position) >= selection.DistanceFaceMin())
            return null;
        if (Vector3d.Distance(position, display_cutplane.center) > selection.ScaleDistance(CLOSE))
            return null;

        var sp = new SelectSectionPlane();
        sp.Adjust(position);
        return sp;
    }

    public delegate bool VertexConfirmation(UnityEngine.Vector3 pt);

    /// <summary>
    /// The plane is captured when the delegate is made, so a delegate created earlier keeps testing
    /// against that plane even after the section plane changes. Points pass when at most 0.00002
    /// behind the plane.
    /// </summary>
    public static VertexConfirmation MakeVertexConfirmation()
    {
        Plane plane;
        if (!TryGetSectionPlane(out plane))
            return delegate (Vector3 pt) { return true; };
        else
            return delegate (Vector3 pt) { return plane.SignedDistanceToPoint((Vector3d)pt) > -0.00002; };
    }

    /// <summary>
    /// False during the drag that creates or moves a plane, because fixed_plane is null then.
    /// </summary>
    public static bool GotSectionPlane()
    {
        return display_cutplane.cutplane_enabled && display_cutplane.PlaneFixed;
    }

    public static bool TryGetSectionPlane(out Plane plane)
    {
        if (GotSectionPlane()) {
            plane = display_cutplane.fixed_plane;
            return true;
        } else {
            plane = null;
            return false;
        }
    }

    /// <summary>
    /// Called every drag frame, so the stamp stays within a frame or two of the current one while
    /// the user interacts.
    /// </summary>
    private static void DisplayCutPlaneCurrentlyModified()
    {
        display_cutplane_lock = Time.frameCount;
    }

    /// <summary>
    /// Does nothing outside a multiplayer connection. Without an accepted plane it sends an empty
    /// array, which SetSharedSectionPlane on the other side reads as "no plane" because it has
    /// fewer than 6 values.
    /// </summary>
    private static void SendCutPlaneToOtherPlayers()
    {
        VRSketchCloud.IMultiPlayerNetworking networking;
        if (!SceneLoader.Get<NetworkConn>().IsConnectedMultiplayer(out networking))
            return;

        var data = new double[] { };
        if (GotSectionPlane())
        {
            var l = new List<Vector3d>
            {
                display_cutplane.center,
                display_cutplane.normal,
            };
            data = KApplyGeometry.Vec3a(l);
        }

        networking.UpdateSharedData("section_plane", data);
    }

    /// <summary>
    /// If the local user changed the plane within the last 2 frames (e.g. frame 100 with lock 99),
    /// the update is refused with retry set to true. Otherwise a null or short array disables the
    /// plane; else the first vector is the center and the second, normalized, the normal, and the
    /// plane is fixed at once.
    /// </summary>
    public static void SetSharedSectionPlane(double[] parameters, out bool retry)
    {
        if (Mathf.Abs(display_cutplane_lock - Time.frameCount) <= 2)
        {
            /* Ignore the section plane while moving it interactively */
            retry = true;
            return;
        }

        retry = false;
        if (parameters == null || parameters.Length < 6)
        {
            display_cutplane = new CutPlaneParameters
            {
                cutplane_enabled = false
            };
        }
        else
        {
            Vector3d[] vs = QCommand.Vec3dList(parameters);
            Vector3d center = vs[0];
            Vector3d normal = vs[1].normalized;
            display_cutplane = new CutPlaneParameters(center, normal, Quaternion.LookRotation((Vector3)normal));
            display_cutplane.FixPlaneNow();
        }

        UpdateCutPlaneEffect(update_shadows: true);
    }

    /// <summary>
    /// Resets the state without refreshing shaders or notifying other players; the caller must do
    /// the update itself.
    /// </summary>
    public static void EraseSectionPlaneNoImmediateUpdate()
    {
        if (display_cutplane.cutplane_enabled)
            display_cutplane = new CutPlaneParameters
            {
                cutplane_enabled = false
            };
    }
    /// <summary>
    /// Only acts when a plane is enabled; it then refreshes the shaders with shadows and broadcasts
    /// the empty plane.
    /// </summary>
    public static void EraseSectionPlane()
    {
        if (display_cutplane.cutplane_enabled)
        {
            display_cutplane = new CutPlaneParameters
            {
                cutplane_enabled = false
            };
            UpdateCutPlaneEffect(update_shadows: true);
            SendCutPlaneToOtherPlayers();
        }
    }

        /// <summary>
        /// When the closest hit is the existing plane, it is flashed in the delete color. On press,
        /// a non-plane target erases the current plane so the new drag replaces it; the start point
        /// and a fresh moved flag are recorded, and returning true starts the drag.
        /// </summary>
        protected override bool HandleHover(BaroqueUI.Controller ctrl)
    {
        int layerMask = (1 << Layers.TangiblePointer)
                      | (1 << Layers.Erased)     /* see comments in VRS_VertexFaceModeTool */
                      | (1 << 7);

        var closest = FindClosest(ctrl, layerMask);
        AutoAdjust(ref closest, new AdjustOpt
        {
            hovering = true,
            max_inputpoints = 1,
            follow_ctrl = ctrl,
        });

        var rotation = GetRot(ctrl);
        Vector3d target = closest.GetPoint();
        OverlayPointer(target, rotation);

        closest_existing_plane = closest as SelectSectionPlane;
        string hint;
        if (closest_existing_plane != null) {
            FlashFlat(ctrl, closest_existing_plane, Selection.DELETE_COLOR);
            hint = "move/remove section plane";
        }
        else {
            closest.FlashSnatchIcon(true);
            hint = "section plane" + closest.GetText(" on ");
        }
        CustomHintAndInputPoint(ctrl, closest, hint);

        if (PressDown(ctrl))
        {
            if (closest_existing_plane == null)
                EraseSectionPlane();
            target_point = target;
            initial_input_point = new InputPoint(selection);
            initial_input_point.SetPosition(target);
            existing_plane_moved_at_all = false;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Grabbing an existing plane always ends with the trigger release.
    /// </summary>
    protected override bool AlwaysStopAfterTriggerRelease()
    {
        return closest_existing_plane != null;
    }

    /// <summary>
    /// Stamping the lock first keeps incoming network planes from overwriting the one being
    /// dragged.
    /// </summary>
    protected override void HandleDrag(BaroqueUI.Controller follow_ctrl, BaroqueUI.Controller other_ctrl = null)
    {
        DisplayCutPlaneCurrentlyModified();
        AddOtherInputPoints(other_ctrl);

        int layerMask = (1 << Layers.TangiblePointer)
                      | (1 << Layers.Erased);    /* see comments in VRS_VertexFaceModeTool */

        var closest = FindClosest(follow_ctrl, layerMask);

        if (closest_existing_plane != null) /* move an existing section plane */
        {
            AdjustOpt opt = new AdjustOpt { follow_ctrl = follow_ctrl };
            AutoAdjust(ref closest, opt, initial_input_point);
            Vector3d target = closest.GetPoint();
            Vector3d dragging = target - initial_input_point.GetPosition();

            // Movements shorter than the vertex snapping distance count as zero. Once exceeded,
            // existing_plane_moved_at_all stays true for the rest of the drag, so returning to the
            // start moves by zero instead of reverting to delete mode.
            if (dragging.magnitude < selection.DistanceVertexMin())
                dragging = Vector3d.zero;
            else
                existing_plane_moved_at_all = true;

            if (!existing_plane_moved_at_all) {
                OverlaySectionPlanePointer(prefabs.starPlaneSelectPrefab);
            }
            else {
                CustomHintAndInputPoint(follow_ctrl, closest, ip: initial_input_point);
                closest_existing_plane.MoveHandleDrag(dragging);
            }
            return;
        }

        /* else, we're in the middle of creating a new section plane */

        var adjust_opt = new AdjustOpt
        {
            /* make sure that AutoAdjust displays the inputpoint, one way or another */
            force_ip_overlay = true,
            thick_ip_overlay = true,

            /* move onto the plane */
            fixed_distance_origin = initial_input_point.GetPosition(),

            follow_ctrl = follow_ctrl,
        };
        AutoAdjust(ref closest, adjust_opt, initial_input_point);
        CustomHintAndInputPoint(follow_ctrl, closest, ip: initial_input_point);

        Vector3d p_start = initial_input_point.GetPosition();
        target_point = closest.GetPoint();

        string extra_info = null;
        // Below the face snapping distance the direction is too unreliable, so the plane is erased
        // and a gray sphere marks the start point.
        double distance = Vector3d.Distance(p_start, target_point);
        if (distance < selection.DistanceFaceMin())
        {
            target_point = p_start;
            OverlayPointer(p_start, Quaternion.identity, selection.smallSpherePrefab, Selection.GetMaterial(Color.gray));
            EraseSectionPlane();
        }
        else
        {
            extra_info = "fix orientation" + closest.GetText(" towards ");
            // Unit normal from target back to start. For start (0,0,0) and target (0,0,2),
            // distance is 2 and n = (0,0,-1). The plane is left unfixed here, so pick
            // confirmations ignore it until HandleAccept.
            Vector3d n = (p_start - target_point) / distance;
            display_cutplane = new CutPlaneParameters(p_start, n, Quaternion.LookRotation((Vector3)n));
            UpdateCutPlaneEffect(update_shadows: true);
            OverlaySectionPlanePointer(starPlaneMovingPrefab);
            closest.FlashSnatchIcon(false);
        }
        CustomHintSticky(follow_ctrl, closest, extra_info);
    }

    /// <summary>
    /// True when there is no accepted plane or the point lies no more than 0.00001 behind it.
    /// </summary>
    public static bool ConfirmPickVertex(Vector3d pt)
    {
        Plane plane;
        if (!TryGetSectionPlane(out plane))
            return true;
        return plane.SignedDistanceToPoint(pt) > -0.00001;
    }

    public static int ConfirmPickSubspace(ref Vector3d pt, AffineSubspace subspace)
    {
        /* return -1 if it cannot be picked, 0 if it must be projected, or 1 if it's free. */
        if (ConfirmPickVertex(pt))
            return 1;

        // Reaching here means ConfirmPickVertex failed, so an accepted plane exists and
        // fixed_plane is not null.
        if (!AffineSubspace.TryIntersect(ref subspace, display_cutplane.fixed_plane))
            return 0;

        Vector3d new_pt = subspace.ProjectPointInside(pt);
        // The projected point replaces pt in both outcomes; a projection shorter than the vertex
        // snapping distance gives -1, a longer one gives 0.
        var r = (Vector3d.Distance(pt, new_pt) < selection.DistanceVertexMin()) ? -1 : 0;
        pt = new_pt;
        return r;
    }

    public static bool ConfirmPickEdge(Selection selection, Vector3d p1, Vector3d p2, ref double fraction, ref bool exact_fraction)
    {
        Plane plane;
        if (!TryGetSectionPlane(out plane))
            return true;

        // The fraction is clamped to the segment before testing the point it designates.
        if (fraction < 0.0) fraction = 0.0;
        if (fraction > 1.0) fraction = 1.0;

        Vector3d p = Vector3d.LerpUnclamped(p1, p2, fraction);
        if (plane.SignedDistanceToPoint(p) > -0.00001)
            return true;

        double d1 = plane.SignedDistanceToPoint(p1);
        double d2 = plane.SignedDistanceToPoint(p2);
        if (d1 < EPSILON && d2 < EPSILON) {
            /* section plane cuts through the edge p1-p2 and we need the point of
             * intersection.  This difficult to do exactly here, so instead we return false
             * and fix it next frame.
             */
            return false;
        }
        // Where the line crosses the plane by linear interpolation of signed distances: d1 = 0.3
        // and d2 = -0.1 give 0.3 / 0.4 = 0.75. The result is true only if this crossing is within
        // the vertex snapping distance of the original point.
        fraction = d1 / (d1 - d2);
        exact_fraction = true;
        UnityEngine.Debug.Assert(fraction >= 0.0 && fraction <= 1.0);
        Vector3d newpt = Vector3d.LerpUnclamped(p1, p2, fraction);
        return Vector3d.Distance(p, newpt) < selection.DistanceVertexMin();
    }

    /// <summary>
    /// Points in front of the plane pass at once. Otherwise the section plane is intersected with
    /// the face's plane and the point is projected onto that intersection; point is replaced even
    /// when the result is false.
    /// </summary>
    public static bool ConfirmPickFace(Selection selection, FaceGeometry fgeom, ref Vector3d point)
    {
        if (ConfirmPickVertex(point))
            return true;

        AffineSubspace subspace = display_cutplane.fixed_plane;

        if (!AffineSubspace.TryIntersect(ref subspace, fgeom.GetLocalPlane()))
            return false;

        Vector3d new_point = subspace.ProjectPointInside(point);
        Vector3d old_point = point;
        point = new_point;

        if (!fgeom.PointInsideFace(new_point))
            return false;

        return Vector3d.Distance(old_point, new_point) < selection.DistanceVertexMin();
    }

    /// <summary>
    /// Takes a copy of display_cutplane and fixes the plane in the copy only; the constructor
    /// asserts a plane is enabled. param keeps the position at grab time, so each move is computed
    /// from it and a delta is the total offset since the grab.
    /// </summary>
    public class SelectSectionPlane : Selection.Select
    {
        public Vector3d position;
        CutPlaneParameters param;
        bool moving;

        public SelectSectionPlane()
        {
            UnityEngine.Debug.Assert(display_cutplane.cutplane_enabled);
            this.param = display_cutplane;
            param.FixPlaneNow();
        }

        public override AffineSubspace GetSubspace()
        {
            return param.fixed_plane;
        }
        public override Vector3d GetPoint()
        {
            return position;
        }
        public override string _GetText(string prefix = "")
        {
            return prefix + "section plane";
        }
        public override void Adjust(Vector3d target)
        {
            this.position = param.fixed_plane.ProjectPointInside(target);
        }
        public override void Flash(Color color)
        {
            OverlaySectionPlanePointer(prefabs.starPlaneSelectPrefab);
        }

        /// <summary>
        /// Clearing fixed_plane makes GotSectionPlane false while moving, so picks ignore the plane
        /// until accept or cancel fixes it again.
        /// </summary>
        void Moving(CutPlaneParameters new_param)
        {
            DisplayCutPlaneCurrentlyModified();
            moving = true;
            display_cutplane = new_param;
            display_cutplane.fixed_plane = null;
            UpdateCutPlaneEffect(update_shadows: true);
            OverlaySectionPlanePointer(prefabs.starPlaneMovingPrefab);
        }
        public void MoveHandleDrag(Vector3d delta)
        {
            Moving(new CutPlaneParameters(
                param.center + delta, param.normal, param.rotation));
        }
        /// <summary>
        /// Rotates both the normal and the up vector of the stored rotation, so the pointer
        /// orientation follows the transform instead of being rebuilt only from the normal.
        /// </summary>
        public void MoveHandleDrag(Matrix4x4d transform)
        {
            Vector3d new_normal = transform.MultiplyVector(param.normal).normalized;
            Vector3d new_up = transform.MultiplyVector((Vector3d)(param.rotation * Vector3.up));
            Moving(new CutPlaneParameters(
                transform.MultiplyPoint(param.center), new_normal, Quaternion.LookRotation((Vector3)new_normal, (Vector3)new_up)));
        }

        /// <summary>
        /// Fixes whatever plane the last move left in display_cutplane and broadcasts it.
        /// </summary>
        public void MoveHandleAccept()
        {
            display_cutplane.FixPlaneNow();
            SendCutPlaneToOtherPlayers();
            moving = false;
        }
        /// <summary>
        /// Restores the grab-time snapshot only if a move happened; an unmoved plane is still fixed
        /// and needs no change.
        /// </summary>
        public void MoveHandleCancel()
        {
            if (moving) {
                display_cutplane = param;
                display_cutplane.FixPlaneNow();
                UpdateCutPlaneEffect(update_shadows: true);
                moving = false;
            }
        }
    }

    /// <summary>
    /// Grabbing an existing plane and releasing it without moving deletes it. For a new plane whose
    /// drag ended too short, the plane is disabled, so GotSectionPlane stays false and the
    /// broadcast sends an empty array.
    /// </summary>
    protected override void HandleAccept()
    {
        if (closest_existing_plane != null)
        {
            if (existing_plane_moved_at_all)
                closest_existing_plane.MoveHandleAccept();
            else
                EraseSectionPlane();
        }
        else {
            display_cutplane.FixPlaneNow();
            SendCutPlaneToOtherPlayers();
        }
    }

    /// <summary>
    /// A new plane that was never accepted is removed; an existing plane that was grabbed but not
    /// moved is left as it is.
    /// </summary>
    protected override void HandleCancel()
    {
        if (closest_existing_plane != null)
        {
            if (existing_plane_moved_at_all)
                closest_existing_plane.MoveHandleCancel();
        }
        else if (!display_cutplane.PlaneFixed)
            EraseSectionPlane();
    }

    /// <summary>
    /// The remove command is offered only while an accepted plane exists.
    /// </summary>
    public static void AddSectionPlaneCommands(List<PopupMenuItem> items)
    {
        if (GotSectionPlane())
            items.Add(new PopupMenuItem("remove section plane",
                                        EraseSectionPlane, (string)null));
    }
}
}

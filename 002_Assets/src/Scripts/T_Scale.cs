/*
 * Scales the current selection inside a box that is aligned with the selected group's frame or
 * with the model axes. UpdateSelection must run first, because it sets sel_matrix, its inverse and
 * the box's local center and half-size, which every later step reads. HandleHover draws the
 * handles and starts either Box mode (dragging one handle against a fixed handle or the center) or
 * Wait/Free mode (uniform scaling about the center, driven by the controller's distance). Each
 * drag frame rebuilds loc_scaling_matrix in box-local space and previews it with a shadow mesh and
 * redrawn edges. On accept, ReallyAccept turns sel_matrix * loc_scaling_matrix *
 * sel_matrix_inverse into a move operation; a typed number becomes fixed_factor, which the next
 * hover or drag applies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VRSketch4.AffineSpace;
using UnityEngine.Events;



namespace VRSketch4 {

/// <summary>
/// Implements the ToolBase hooks: HandleHover picks a handle or starts uniform scaling, HandleDrag
/// or HandleDragOutsideBox updates loc_scaling_matrix each frame, and ContinueDragAfterAccept
/// either moves the fixed point or commits and cancels.
/// </summary>
public class T_Scale : ToolBase
{
    /// <summary>
    /// Handle pointer drawn at each box handle; its local y scale also sets the pick radius in
    /// PickBox.
    /// </summary>
    public O_Pointer scaleBoxPrefab;
    /// <summary>
    /// Pointer drawn on the two active handles (moved and fixed) and on a candidate new fixed
    /// point.
    /// </summary>
    public O_Pointer scaleBoxSelectedPrefab;
    /// <summary>
    /// Mesh prefab given to TransferTemporarilyAllContent to build the preview of the selected
    /// groups.
    /// </summary>
    public MeshFilter groupsMoveMeshPrefab;
    /// <summary>
    /// scaleBoxMat outlines the box while hovering; scaleBox1Mat outlines it during a drag, when
    /// the center handle is drawn too.
    /// </summary>
    public Material scaleLineMat, scaleBoxMat, scaleBox1Mat;
    /// <summary>
    /// Drawn from the snap target to the moved handle when the factor was not snapped.
    /// </summary>
    public Material lineToSnappedMat;

    /// <summary>
    /// Material for the instanced preview edges built in DrawPickedEdges.
    /// </summary>
    public Material tempEdgeMat;



    /// <summary>
    /// Static, so it is shared by every instance. When it is non-null it takes precedence over
    /// T_Select's unlocked selection, and ReallyAccept uses its nullness to choose KeepSelected.
    /// </summary>
    static Selection.Select[] locally_selected;  // or null
    /// <summary>
    /// Copy of the array last accepted by UpdateSelection; SequenceEqual against it avoids
    /// recomputing the box on every hover.
    /// </summary>
    static Selection.Select[] prev_selected;
    /// <summary>
    /// Orthogonalized frame that maps box-local coordinates to world coordinates; the inverse is
    /// cached next to it.
    /// </summary>
    Matrix4x4d sel_matrix;
    Matrix4x4d sel_matrix_inverse;
    /// <summary>
    /// Rotation taken from sel_matrix, used to orient handle pointers and the shadow wrapper.
    /// </summary>
    Quaternion sel_approximate_rotation;
    /// <summary>
    /// Center of the selection's bounds in box-local coordinates; the half-size below is zero along
    /// any axis where the selection is flat.
    /// </summary>
    Vector3d sel_loc_center;
    Vector3d sel_loc_halfsize;

    /// <summary>
    /// When true, the fixed point is the box center instead of the handle opposite the moved one.
    /// </summary>
    bool default_center_mode;

    /// <summary>
    /// Handle indices whose components are in {-1,0,1}: picked1 is moved and picked2 is fixed. Wait
    /// mode sets them to zero and one.
    /// </summary>
    Vector3d picked1, picked2;
    /// <summary>
    /// Handle under the other controller during a Box drag, offered as the new fixed point; it is
    /// cleared at the start of each drag frame.
    /// </summary>
    Vector3d? change_picked;
    /// <summary>
    /// Scaling in box-local coordinates; the world transform is sel_matrix * this *
    /// sel_matrix_inverse.
    /// </summary>
    Matrix4x4d loc_scaling_matrix;
    /// <summary>
    /// Wrapper object around the transferred group mesh; its localPosition and localScale follow
    /// the preview.
    /// </summary>
    GameObject groups_shadow;
    /// <summary>
    /// Top groups hidden during the drag, kept for the blinking overlay on accept.
    /// </summary>
    List<GroupGeometry> picked_groups;
    /// <summary>
    /// Each entry is an edge of an affected face plus flags saying whether its first and second
    /// endpoints belong to the selection and therefore move.
    /// </summary>
    List<(SymEdge, bool, bool)> picked_edges;
    /// <summary>
    /// Set by DrawFinalValidShadow only when the scaling differs from identity; ReallyAccept does
    /// nothing while it is false.
    /// </summary>
    bool valid;
    /// <summary>
    /// Reference length for typed numbers: the world half-diagonal while hovering, and the local
    /// handle-to-handle length during a Box drag. Zero disables the keypad entry.
    /// </summary>
    double current_distance;
    /// <summary>
    /// Factor derived from a typed number; zero means none is pending.
    /// </summary>
    double fixed_factor;

    /// <summary>
    /// Vector from the box center to the controller at press time in uniform mode; its length
    /// stands for factor 1.
    /// </summary>
    Vector3d initial_vector;

    /// <summary>
    /// Box is a handle drag. Wait is uniform scaling whose factor is still exactly 1. Free is
    /// uniform scaling with the geometry hidden.
    /// </summary>
    enum Mode { Box, Wait, Free }
    Mode mode;

    /// <summary>
    /// Per-controller record of the last hovered handle, so a haptic pulse fires only when the
    /// hovered handle changes.
    /// </summary>
    class HoverBox
    {
        public Vector3d box;
    }
    HoverBox[] hover_boxes;



    /// <summary>
    /// Clearing both fields makes the next hover fall back to the global selection and recompute
    /// the box.
    /// </summary>
    public static void DeactivateLocalSelection()
    {
        locally_selected = null;
        prev_selected = null;
    }

    /// <summary>
    /// Runs after cancel and after every commit; it restores hidden geometry and destroys the
    /// shadow.
    /// </summary>
    protected override void HandleCancel()
    {
        DeactivateLocalSelection();
        hover_boxes = null;
        picked_groups = null;
        picked_edges = null;
        current_distance = 0;
        fixed_factor = 0;
        ShowAllGeometry();
    }

    // there is always a HandleCancel() after the Accept...
    public override void HandleClickToolBoxButton()
    {
        // Drops any typed factor so the next hover does not apply it.
        current_distance = 0;
        fixed_factor = 0;
    }

    /// <summary>
    /// Sentinel component meaning that no handle was found; callers test only the x component.
    /// </summary>
    const double NOSEL = double.NegativeInfinity;
    /// <summary>
    /// Scans the 27 positions center + x·dx + y·dy + z·dz and keeps the closest one within
    /// sqrt(2)·size. After each hit the threshold becomes 0.8 of that squared distance, so a later
    /// handle must be about 10% closer to replace it. For example, with size 0.01 the first handle
    /// must lie within about 0.0141.
    /// </summary>
    bool PickBox(BaroqueUI.Controller ctrl,
                 AllBoxesPosition boxpos,
                 out Vector3d picked,
                 bool prefer_neg = false,
                 bool can_pick_middle = true)
    {
        // Searching the reversed box and negating the result keeps the indices relative to the
        // original box but changes the scan order. When handles coincide, for example on an axis
        // with zero half-size, the positive-index handle wins instead of the negative one.
        if (prefer_neg)
        {
            bool result = PickBox(ctrl, boxpos.Reversed, out picked, false, can_pick_middle);
            picked = -picked;
            return result;
        }

        // Converts the handle prefab's local size into a world distance.
        double size = selection.ScaleDistance(scaleBoxPrefab.transform.localScale.y);
        double sqd = size * size * 2;
        // Adding the handle offsets to this gives the vector from the controller to each handle.
        Vector3d from = boxpos.center - GetPos(ctrl);
        picked = new Vector3d(NOSEL, NOSEL, NOSEL);
        for (int z = -1; z <= 1; z++)
        {
            Vector3d from2 = from + z * boxpos.dz;
            for (int y = -1; y <= 1; y++)
            {
                Vector3d from3 = from2 + y * boxpos.dy;
                for (int x = -1; x <= 1; x++)
                {
                    // Hover passes false here, so the center handle cannot be picked.
                    if (x == 0 && y == 0 && z == 0 && !can_pick_middle)
                        continue;
                    Vector3d from4 = from3 + x * boxpos.dx;
                    double newsqd = from4.sqrMagnitude;
                    if (newsqd < sqd)
                    {
                        sqd = newsqd * .8f;     //hysteresis
                        picked = new Vector3d(x, y, z);
                    }
                }
            }
        }
        // The previous handle is read before it is overwritten, so that the pulse below fires only
        // on a change.
        HoverBox hb = ctrl.GetAdditionalData(ref hover_boxes);
        Vector3d oldbox = hb.box;
        hb.box = picked;

        if (picked.x != NOSEL)
        {
            if (oldbox != picked)
                SendHapticPulse(ctrl, true);
            return true;
        }
        else
            return false;
    }

    /// <summary>
    /// Handle position in local space is center + index·halfsize per component. For example, center
    /// (0,0,0), halfsize (1,2,3) and picked (1,-1,0) give (1,-2,0).
    /// </summary>
    Vector3d GetLocPickedPoint(Vector3d picked)
    {
        return GetLocPickedPoint(picked, sel_loc_center, sel_loc_halfsize);
    }

    static Vector3d GetLocPickedPoint(Vector3d picked, Vector3d loc_center, Vector3d loc_halfsize)
    {
        return new Vector3d(loc_center.x + picked.x * loc_halfsize.x,
                            loc_center.y + picked.y * loc_halfsize.y,
                            loc_center.z + picked.z * loc_halfsize.z);
    }

    /// <summary>
    /// World center plus the three world half-axis vectors; the loc_ fields are kept as floats for
    /// building a Bounds.
    /// </summary>
    AllBoxesPosition GetBoxesPosition(Vector3d loc_center, Vector3d loc_halfsize)
    {
        return new AllBoxesPosition
        {
            loc_center = (Vector3)loc_center,
            loc_halfsize = (Vector3)loc_halfsize,
            center = sel_matrix.MultiplyPoint(loc_center),
            dx = sel_matrix.MultiplyVector(new Vector3d(loc_halfsize.x, 0, 0)),
            dy = sel_matrix.MultiplyVector(new Vector3d(0, loc_halfsize.y, 0)),
            dz = sel_matrix.MultiplyVector(new Vector3d(0, 0, loc_halfsize.z)),
        };
    }

    /// <summary>
    /// Draws 26 handles, or 27 with the center, then the oriented box outline.
    /// </summary>
    void DrawSmallBoxes(ref AllBoxesPosition boxpos, bool include_center = false)
    {
        for (int z = -1; z <= 1; z++)
        {
            Vector3d from2 = boxpos.center + z * boxpos.dz;
            for (int y = -1; y <= 1; y++)
            {
                Vector3d from3 = from2 + y * boxpos.dy;
                for (int x = -1; x <= 1; x++)
                {
                    if (x == 0 && y == 0 && z == 0 && !include_center)
                        continue;
                    Vector3d from4 = from3 + x * boxpos.dx;
                    OverlayPointer(from4, sel_approximate_rotation, scaleBoxPrefab);
                }
            }
        }

        NotAlignedBounds na = GetNotAlignedBounds(ref boxpos);
        OverlayUVBox(na, include_center ? scaleBox1Mat : scaleBoxMat);
    }

    /// <summary>
    /// Builds the box in local space and orients it with sel_matrix.
    /// </summary>
    NotAlignedBounds GetNotAlignedBounds(ref AllBoxesPosition boxpos)
    {
        Bounds bloc = new Bounds(boxpos.loc_center, boxpos.loc_halfsize * 2);
        return new NotAlignedBounds(bloc, sel_matrix, 0);
    }

    /// <summary>
    /// Returns true to start a drag. A pending typed factor is applied first; otherwise the
    /// selection's handles are tried, then a direct pick of an element.
    /// </summary>
    protected override bool HandleHover(BaroqueUI.Controller ctrl)
    {
        current_distance = 0;
        // A typed factor is committed immediately, and this hover ends.
        if (fixed_factor > 0)
        {
            ApplyFixedFactor();
            return false;
        }

        AllBoxesPosition boxpos = new AllBoxesPosition();

        // The local selection, when set, overrides the global unlocked selection.
        bool we_may_use_locally_selected = (locally_selected != null || T_Select.AnyUnlockedSelection());
        if (we_may_use_locally_selected)    // .. and if we don't pick a different object!
        {
            var currently_selected = locally_selected ?? T_Select.GetUnlockedSelection().ToArray();
            // If UpdateSelection finds no vertices, it clears the local selection and hover stops
            // here.
            if (prev_selected == null || !prev_selected.SequenceEqual(currently_selected))
                if (!UpdateSelection(currently_selected))
                    return false;

            boxpos = GetBoxesPosition(sel_loc_center, sel_loc_halfsize);
            DrawSmallBoxes(ref boxpos);

            // dx+dy+dz is the half-diagonal vector. For example, half-size (1,2,2) with unit axes
            // gives a length of 3.
            current_distance = (boxpos.dx + boxpos.dy + boxpos.dz).magnitude;

            if (PickBox(ctrl, boxpos, out Vector3d picked, false, false))
            {
                // The fixed handle is the center, or the opposite handle: picked (1,0,-1) gives
                // (-1,0,1).
                Vector3d picked2 = default_center_mode ? Vector3d.zero : -picked;
                Vector3d box2 = sel_matrix.MultiplyPoint(GetLocPickedPoint(picked));
                Vector3d box1 = sel_matrix.MultiplyPoint(GetLocPickedPoint(picked2));

                OverlayPointer(box2, sel_approximate_rotation, scaleBoxSelectedPrefab);
                OverlayPointer(box1, sel_approximate_rotation, scaleBoxSelectedPrefab);
                OverlayEdge(box2, box1, scaleLineMat, THICK_LINE);

                CustomHint(ctrl, "scale along axis");

                // The press starts Box mode with identity scaling and hides the geometry behind a
                // shadow.
                if (PressDown(ctrl))
                {
                    mode = Mode.Box;
                    picked1 = picked;
                    this.picked2 = picked2;
                    loc_scaling_matrix = Matrix4x4d.identity;
                    fixed_factor = 0;
                    HideTemporarilyGeometry();
                    return true;
                }
                return false;
            }
        }


        // No handle was hit, so the tool looks for a group or vertex element under the controller.
        Selection.Select new_picked = FindClosest(ctrl, Selection.Filter_GroupsVertices);
        AlignmentHapticFeedback(new_picked, ctrl, true);

        // Only edges, faces and subgroups can be scaled directly. A press makes the element the
        // local selection, which the next hover picks up.
        if (new_picked is Selection.SelectAlongEdge ||
            new_picked is Selection.SelectOnFace ||
            new_picked.IsSubgroup(false))
        {
            string why = null;
            if (!new_picked.IsLocked(ref why))
            {
                FlashFlat(ctrl, new_picked, Selection.ADD_COLOR);
                CustomHintSticky(ctrl, new_picked, new_picked.GetText("scale "));
                if (PressDown(ctrl))
                    locally_selected = new Selection.Select[] { new_picked };
            }
            else
            {
                FlashFlat(ctrl, new_picked, Selection.LOCKED_GROUP_COLOR);
                CustomHint(ctrl, why);
            }
        }
        else if (we_may_use_locally_selected && PressDown(ctrl))
        {
            /* There is a selection.  Go in "wait" mode: the scaling is drawn, but the
               geometry is only hidden and the mode switched to "free" once the scaling
               factor differs from 1.
            */
            initial_vector = GetPos(ctrl) - boxpos.center;
            // Uniform mode starts only when the controller is farther from the box center than
            // DistanceVertexMin, so initial_vector, used as a divisor later, is not near zero.
            // boxpos here is the box computed above.
            double d = selection.DistanceVertexMin();
            if (initial_vector.sqrMagnitude > d * d)
            {
                // Wait shows the scaling but leaves the geometry visible until the factor moves
                // away from 1.
                mode = Mode.Wait;
                picked1 = Vector3d.zero;
                picked2 = Vector3d.one;
                loc_scaling_matrix = Matrix4x4d.identity;
                return true;
            }
        }

        // Marks the picked point when nothing started.
        OverlayPointer(new_picked.GetPoint(), GetRot(ctrl));

        return false;
    }

    /// <summary>
    /// Commits a uniform scaling by f about the box center. Under x → f·x + t, the translation
    /// c(1−f) keeps c fixed: c=(2,0,0) and f=3 give t=(−4,0,0), and 3·2−4=2. fixed_factor is
    /// cleared first, and HandleCancel runs even if the commit throws.
    /// </summary>
    void ApplyFixedFactor()
    {
        var f = fixed_factor;
        fixed_factor = 0;
        picked1 = Vector3d.zero;
        picked2 = Vector3d.one;

        var loc_center = sel_loc_center * (1 - f);
        loc_scaling_matrix = Matrix4x4d.GetTranslationScalingMatrix(loc_center, Vector3d.one * f);
        // Fills picked_edges and picked_groups, which ReallyAccept reads.
        HideTemporarilyGeometry();
        try
        {
            valid = true;
            ReallyAccept();
        }
        finally
        {
            HandleCancel();
        }
    }

    /// <summary>
    /// Chooses the box frame, bounds all selected vertices in that frame, and stores the center and
    /// half-size. It returns false when no vertex was found.
    /// </summary>
    bool UpdateSelection(Selection.Select[] currently_selected)
    {
        var loc_min = new Vector3d(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity);
        var loc_max = new Vector3d(double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity);

        Action<Vector3d> addpt = (loc_pt) =>
        {
            if (loc_pt.x < loc_min.x) loc_min.x = loc_pt.x;
            if (loc_pt.y < loc_min.y) loc_min.y = loc_pt.y;
            if (loc_pt.z < loc_min.z) loc_min.z = loc_pt.z;
            if (loc_pt.x > loc_max.x) loc_max.x = loc_pt.x;
            if (loc_pt.y > loc_max.y) loc_max.y = loc_pt.y;
            if (loc_pt.z > loc_max.z) loc_max.z = loc_pt.z;
        };

        // A single subgroup keeps its own group frame, so the box follows the group's orientation;
        // anything else uses the model axes.
        if (currently_selected.Length == 1 && currently_selected[0].IsSubgroup(false))
        {
            var ggeom = ((Selection.SelectGroup)currently_selected[0]).topggeom;
            sel_matrix = ggeom.matrix;
        }
        else
        {
            sel_matrix = model.GetAxesTransform();
        }
        // Orthogonalized before inversion so that the box axes are perpendicular.
        sel_matrix = Matrix4x4d.Orthogonalized(sel_matrix);
        sel_matrix_inverse = Matrix4x4d.Inverse(sel_matrix);

        Action<GroupGeometry, Matrix4x4d> addggeom = null;
        // Assigned after its declaration as null so that the lambda can call itself for the
        // children, composing each child's matrix onto the parent's.
        addggeom = delegate (GroupGeometry ggeom, Matrix4x4d local_matrix)
        {
            if (ggeom.gdef.cdef.face_edge_definitions != null)
                foreach (var fedge in ggeom.gdef.cdef.face_edge_definitions)
                    foreach (var loc_pt in fedge.EnumVertices())
                        addpt(local_matrix.MultiplyPoint(loc_pt));

            foreach (var child_ggeom in ggeom.children)
                addggeom(child_ggeom, local_matrix * child_ggeom.GetRotatedGDefMatrix());
        };

        foreach (var element in currently_selected)
        {
            if (element.IsSubgroup(false))
            {
                var ggeom = ((Selection.SelectGroup)element).topggeom;
                // The starting matrix maps the group's space into the box frame.
                addggeom(ggeom, sel_matrix_inverse * ggeom.GetRotatedGDefMatrix());
            }
            else
            {
                foreach (var vertex in element.EnumVertices())
                    addpt.Invoke(sel_matrix_inverse.MultiplyPoint(vertex));
            }
        }
        // If min is still +infinity, no point was added.
        if (loc_min.x == double.PositiveInfinity)
        {
            DeactivateLocalSelection();
            return false;
        }

        sel_approximate_rotation = sel_matrix.ExtractRotation();

        // For example, min (0,0,0) and max (2,4,0) give center (1,2,0) and half-size (1,2,0).
        sel_loc_center = (loc_min + loc_max) * 0.5f;
        sel_loc_halfsize = (loc_max - loc_min) * 0.5f;
        // Stores a copy, so later changes to the caller's array do not affect the next comparison.
        prev_selected = currently_selected.ToArray();

        return true;
    }

    /// <summary>
    /// Destroys the shadow before restoring the base tool's geometry.
    /// </summary>
    void ShowAllGeometry()
    {
        if (groups_shadow != null)
        {
            groups_shadow.DestroyGameObjectImmediate();
            groups_shadow = null;
        }
        ToolBase.ShowAllGeometry();
    }

    /// <summary>
    /// Splits the selection into whole top groups, which are moved to a shadow mesh, and face
    /// elements, whose edges are redrawn with only their selected endpoints transformed.
    /// </summary>
    void HideTemporarilyGeometry()
    {
        /* We hide temporarily all top-most groups in the current selection, and
         * compute a mesh representing these groups as well as all other selected
         * edges, e.g. the ones inside a face.
         */
        picked_groups = null;
        picked_edges = null;
        groups_shadow = null;

        var facedefs = new HashSet<FaceEdgeDefinition>();
        var allpoints = new HashSet<Vector3d>();

        var currently_selected = locally_selected ?? T_Select.GetUnlockedSelection().ToArray();
        var cur_ggeoms = new List<GroupGeometry>();

        foreach (var element in currently_selected)
        {
            // Group selections without a topggeom fall through to the face path below.
            if (element is Selection.SelectGroup && ((Selection.SelectGroup)element).topggeom != null)
            {
                cur_ggeoms.Add(((Selection.SelectGroup)element).topggeom);
            }
            else
            {
                if (element.TryGetFaceEdgeDefinitions(out var fdefs))
                {
                    facedefs.UnionWith(fdefs);
                    allpoints.UnionWith(element.EnumVertices());
                }
            }
        }

        if (facedefs.Count > 0)
        {
            ToolBase.HideTemporarily(facedefs);

            // An edge with only one selected endpoint stretches in the preview instead of moving.
            picked_edges = new List<(SymEdge, bool, bool)>();
            foreach (var fdef in facedefs)
            {
                foreach (var edge in fdef.EnumEdges())
                {
                    bool v1 = allpoints.Contains(edge.v1);
                    bool v2 = allpoints.Contains(edge.v2);
                    picked_edges.Add((edge, v1, v2));
                }
            }
        }
        if (cur_ggeoms.Count > 0)
        {
            picked_groups = cur_ggeoms;
            var g2m = ToolBase.TransferTemporarilyAllContent(cur_ggeoms, groupsMoveMeshPrefab, 100000);
            if (g2m != null)
            {
                // The wrapper is rotated by sel_approximate_rotation and the mesh by its inverse.
                // The wrapper's localScale therefore acts along the box axes while the mesh keeps
                // its orientation.
                groups_shadow = new GameObject();
                groups_shadow.transform.parent = g2m.transform.parent;
                g2m.transform.parent = groups_shadow.transform;

                Model.SetNoTransform(groups_shadow.transform);
                Model.SetNoTransform(g2m.transform);

                groups_shadow.transform.localRotation = sel_approximate_rotation;
                g2m.transform.localRotation = Quaternion.Inverse(sel_approximate_rotation);
            }
        }
    }

    /// <summary>
    /// Only Box mode uses the second controller, to pick a new fixed point.
    /// </summary>
    protected override bool DragClickBothControllers()
    {
        return (mode == Mode.Box);
    }

    /// <summary>
    /// Uniform modes end on trigger release; Box mode may continue through ContinueDragAfterAccept.
    /// </summary>
    protected override bool AlwaysStopAfterTriggerRelease()
    {
        return (mode != Mode.Box);
    }

    /// <summary>
    /// Projects the controller onto the line through the center along initial_vector; the factor is
    /// the ratio of distances and is snapped to halves within 0.05. A factor of 1.47 becomes
    /// exactly 1.5. A factor of 0.02 rounds to 0 and is replaced by 0.05.
    /// </summary>
    void HandleDragOutsideBox(BaroqueUI.Controller follow_ctrl)
    {
        Vector3d pos = GetPos(follow_ctrl);
        Vector3d center = sel_matrix.MultiplyPoint(sel_loc_center);
        pos = center + Vector3d.Project(pos - center, initial_vector);

        double distsq = Vector3d.Distance2(pos, center);

        double factor = Math.Sqrt(distsq / initial_vector.sqrMagnitude);
        double pqfactor = Math.Round(factor * 2) * 0.5;
        bool exact = false;
        if (Math.Abs(pqfactor - factor) < 0.05)
        {
            factor = pqfactor;
            if (factor == 0)
                factor = 0.05;
            exact = true;
        }

        OverlayEdge(pos, center, Selection.GetMaterial(Selection.ISOCELE_ALIGN_COLOR), HALFTHICK_LINE);
        string label;
        if (!exact)
            label = $"~ {factor:F2}\xD7";   // multiplication sign
        else
            label = $"{factor}\xD7";        // multiplication sign
        OverlayTextHint(pos, center, false, label, (Vector3)pos);

        Vector3d loc_center = sel_loc_center;
        loc_center *= (1 - factor);
        Vector3d scaling = factor * Vector3d.one;

        loc_scaling_matrix = Matrix4x4d.GetTranslationScalingMatrix(loc_center, scaling);

        Vector3d loc_ncenter = sel_loc_center;
        Vector3d loc_halfsize = sel_loc_halfsize * factor;
        AllBoxesPosition boxpos = GetBoxesPosition(loc_ncenter, loc_halfsize);
        DrawSmallBoxes(ref boxpos, true);

        // The geometry stays until the factor is not exactly 1; after that the mode stays Free.
        if (mode == Mode.Wait)
        {
            if (factor == 1)
                return;
            HideTemporarilyGeometry();
            mode = Mode.Free;
        }

        DrawFinalValidShadow(scaling);
    }

    /// <summary>
    /// Box-mode drag: snaps the moved handle to a target, derives per-axis factors from it, builds
    /// loc_scaling_matrix and draws the preview.
    /// </summary>
    protected override void HandleDrag(BaroqueUI.Controller follow_ctrl, BaroqueUI.Controller other_ctrl = null)
    {
        // Per-frame results are reset, so a frame that returns early leaves nothing valid.
        overlay_selection_color = Color.clear;
        change_picked = null;
        valid = false;

        if (mode != Mode.Box)
        {
            HandleDragOutsideBox(follow_ctrl);
            return;
        }

        /* scale_pos1: the second point, which remains constant.
         * scale_pos2: the first point, which moves.
         * Normally the scaling is applied on all three axes, from each point
         * at the origin of the scaling, until it intersects with the subspace.
         * The scaling factor 1 corresponds to the scaling_line, from scale_pos1
         * to scale_pos2.
         */
        Vector3d scale_pos1 = GetLocPickedPoint(picked2); // immobile point, origin of scaling
        Vector3d scale_pos2 = GetLocPickedPoint(picked1); // point moved by the user
        Vector3d scaling_line = scale_pos2 - scale_pos1;
        // There is nothing to scale when the two handles coincide in local space, for example when
        // they differ only along an axis of zero half-size.
        if (Math.Abs(scaling_line.magnitude) < EPSILON)
            return;

        // register the user's 'other_ctrl' to have its own click on a target
        AddOtherInputPoints(other_ctrl);

        Vector3d world_pos1 = sel_matrix.MultiplyPoint(scale_pos1);
        Vector3d world_pos2 = sel_matrix.MultiplyPoint(scale_pos2);
        Vector3d world_scaling_line = world_pos2 - world_pos1;

        // for auto-alignment
        Vector3d pos = GetPos(follow_ctrl);
        AffineSubspace subspace = null;

        // Near the handle-to-handle line, snapping is restricted to that line, which keeps the
        // factor the same on all processed axes.
        if (pos.DistanceToLine(world_pos2, world_pos1) < selection.DistanceVertexMin())
            subspace = new Line(world_pos1, world_scaling_line.normalized);
        Selection.Select target = FindClosest(follow_ctrl, Selection.Filter_Points);

        AdjustToken token;
        // If the restricted line has no intersection with the snap target, the loop retries once
        // with no restriction.
        while (true)
        {
            try
            {
                token = AutoAdjustStart(ref target,
                                        new AdjustOpt { max_inputpoints = 2, follow_ctrl = follow_ctrl },
                                        restrict_subspace: subspace);
            }
            catch (EmptyIntersection)
            {
                subspace = null;
                continue;
            }
            break;
        }
        CustomHintAndInputPoint(follow_ctrl, target, "scale" + target.GetText(" to "));

        // The target's offset from the fixed handle.
        Vector3d delta = target.GetPoint() - world_pos1;

        // default scaling, if above the snap deadzone
        Vector3d scaling = Vector3d.one;
        Vector3d non_snapped_scaling = Vector3d.one;
        bool[] processed = new bool[3];

        bool ok = true;
        bool snapped = false;
        for (int axis = 0; axis <= 2; ++axis)
        {
            // An axis is scaled only if the handles differ on it and the line has extent along it;
            // every other axis keeps factor 1.
            processed[axis] = (picked1[axis] != picked2[axis] && Math.Abs(scaling_line[axis]) > EPSILON);
            if (processed[axis])
            {
                Vector3d unit = Vector3d.zero;
                unit[axis] = 1;
                var sunit = sel_matrix.MultiplyVector(unit);

                // The factor is the ratio of projections on this axis. A line component of 2 and a
                // delta component of 3 give 1.5.
                scaling[axis] = Vector3d.Dot(delta, sunit) / Vector3d.Dot(world_scaling_line, sunit);

                // Near-zero factors are clamped to ±0.01 with their sign kept, so the selection
                // cannot collapse.
                if (Math.Abs(scaling[axis]) < 0.01)     // do not accept less than 1%
                {
                    scaling[axis] = (scaling[axis] < -1e-5) ? -0.01 : 0.01;
                    snapped = true;
                }

                non_snapped_scaling[axis] = scaling[axis];
                // A factor is snapped to a multiple of 0.5 within 0.05, except 0, and delta is
                // shifted along the axis so that its ratio becomes exactly that value. A factor
                // that is not a half multiple marks the result inexact.
                double p_scaling = Math.Round(scaling[axis] * 2) * .5;
                if (p_scaling != 0 && Math.Abs(p_scaling - scaling[axis]) < 0.05)
                {
                    non_snapped_scaling[axis] = p_scaling;
                    // Adds (p − s)·Dot(line, u)/|u|² along u, which changes the projection ratio
                    // from s to exactly p.
                    delta += (p_scaling - scaling[axis]) * Vector3d.Dot(world_scaling_line, sunit) / Vector3d.Dot(sunit, sunit) * sunit;
                    snapped = true;
                }
                else if (Math.Abs(p_scaling - scaling[axis]) > EPSILON)
                    ok = false;
            }
        }

        // The snapped factors are kept only if the shifted point still lies in the snap subspace;
        // otherwise the raw factors are shown as inexact.
        if (fixed_factor == 0)
        {
            Vector3d actual_pos1 = delta + world_pos1;
            // but maybe we don't even end up on an existing point, in that case act like
            // the scaling factor was not conform to our requests...
            if (token.subspace.Contains(actual_pos1))
            {
                target.Adjust(actual_pos1);
                scaling = non_snapped_scaling;
            }
            else
            {
                ok = false;
                snapped = false;
            }
        }
        else
        {
            // Typed factor: it counts as exact only if it already has two decimals. For example,
            // 1.2345 is shown with "~". It applies only to processed axes.
            double fx = Math.Round(fixed_factor * 100) * 0.01;
            ok = (Math.Abs(fixed_factor - fx) < 0.000001);
            if (ok)
                fixed_factor = fx;
            for (int i = 0; i < 3; ++i)
                scaling[i] = processed[i] ? fixed_factor : 1;
            snapped = true;
        }

        AutoAdjustDone(target, token);

        // Per axis the translation is p·(1 − s), so the fixed handle p does not move.
        Vector3d new_loc_center = scale_pos1;
        new_loc_center.x *= (1 - scaling.x);
        new_loc_center.y *= (1 - scaling.y);
        new_loc_center.z *= (1 - scaling.z);
        loc_scaling_matrix = Matrix4x4d.GetTranslationScalingMatrix(new_loc_center, scaling);

        // The scaled box is drawn with its center handle.
        Vector3d final_loc_center = loc_scaling_matrix.MultiplyPoint(sel_loc_center);
        Vector3d final_loc_halfsize = loc_scaling_matrix.MultiplyVector(sel_loc_halfsize);
        AllBoxesPosition final_boxpos = GetBoxesPosition(final_loc_center, final_loc_halfsize);
        DrawSmallBoxes(ref final_boxpos, true);

        Vector3d boxpicked1 = sel_matrix.MultiplyPoint(GetLocPickedPoint(picked1,
                                                                 final_loc_center, final_loc_halfsize));
        Vector3d boxpicked2 = sel_matrix.MultiplyPoint(GetLocPickedPoint(picked2,
                                                                 final_loc_center, final_loc_halfsize));

        OverlayPointer(boxpicked1, sel_approximate_rotation, scaleBoxSelectedPrefab);
        OverlayPointer(boxpicked2, sel_approximate_rotation, scaleBoxSelectedPrefab);
        OverlayEdge(boxpicked1, boxpicked2, scaleLineMat, THICK_LINE);

        target.FlashSnatchIcon(true);

        if (!snapped)
        {
            OverlayEdge(target.GetPoint(), boxpicked1, lineToSnappedMat, 0);
        }

        // With no negative factor, a guide runs from the fixed handle along the unscaled line
        // direction, with the current handle-to-handle length; under uniform scaling it overlaps
        // the handle line.
        if (scaling.x >= 0 && scaling.y >= 0 && scaling.z >= 0)
        {
            double diagdist = Vector3d.Distance(boxpicked1, boxpicked2);
            Vector3d last_world_pos = boxpicked2 + world_scaling_line * (diagdist / world_scaling_line.magnitude);
            OverlayEdge(boxpicked2, last_world_pos, Selection.GetMaterial(Selection.ISOCELE_ALIGN_COLOR), 0);
        }

        // A single factor is shown only if all processed axes agree within EPSILON.
        double? global_scaling = null;
        for (int i = 0; i < 3; ++i)
        {
            if (processed[i])
            {
                if (!global_scaling.HasValue)
                {
                    global_scaling = scaling[i];
                    continue;
                }
                if (Math.Abs(global_scaling.Value - scaling[i]) > EPSILON)
                {
                    global_scaling = null;
                    break;
                }
            }
        }

        // A "~" prefix and two-decimal formatting mark inexact factors.
        string hint_text;
        if (!ok)
        {
            if (global_scaling.HasValue)
                hint_text = $"~ {global_scaling.Value:F2}\xD7"; // multiplication sign
            else
                hint_text = $"~ {scaling.x:F2} \xD7 {scaling.z:F2} \xD7 {scaling.y:F2}";
        }
        else
        {
            if (global_scaling.HasValue)
                hint_text = $"{global_scaling.Value}\xD7"; // multiplication sign
            else
                hint_text = $"{scaling.x} \xD7 {scaling.z} \xD7 {scaling.y}";
        }
        var hint = OverlayTextHint(boxpicked1, boxpicked2, false, hint_text, (Vector3)boxpicked1);

        // The local length of the handle line: with length 2, typing 3 gives fixed_factor 1.5.
        current_distance = scaling_line.magnitude;
        AddClickZone(hint, other_ctrl, OnNumberTyped, current_distance, '*');

        // The other controller hovering a different handle offers it as the new fixed point.
        if (other_ctrl != null)
        {
            if (PickBox(other_ctrl, final_boxpos, out var pickedp, true) &&
                pickedp != picked1 && pickedp != picked2)
            {
                // clicked elsewhere, to change the fixpoit
                Vector3d world_pos = sel_matrix.MultiplyPoint(GetLocPickedPoint(pickedp, final_loc_center, final_loc_halfsize));
                OverlayPointer(world_pos, sel_approximate_rotation, scaleBoxSelectedPrefab);
                change_picked = pickedp;
                CustomHint(other_ctrl, "change fixpoint");
                other_ctrl_can_teleport = false;
            }
        }

        DrawFinalValidShadow(scaling);
    }

    /// <summary>
    /// Moves the shadow to the image of the world origin and scales it along the box axes through
    /// the rotated wrapper. It then sets valid.
    /// </summary>
    void DrawFinalValidShadow(Vector3d scaling)
    {
        Matrix4x4d matrix = sel_matrix * loc_scaling_matrix * sel_matrix_inverse;

        if (picked_edges != null)
            DrawPickedEdges(matrix);


        if (groups_shadow != null)
        {
            Vector3d zero = matrix.MultiplyPoint(Vector3d.zero);
            groups_shadow.transform.localPosition = (Vector3)zero;
            groups_shadow.transform.localScale = (Vector3)scaling;
        }

        valid = (loc_scaling_matrix != Matrix4x4d.identity);
    }

    /// <summary>
    /// RecognizeNumbers.Apply combines the typed value with the reference length, and the factor is
    /// the result over that length. It is applied on the next hover or drag.
    /// </summary>
    void OnNumberTyped(char operation, double value1)
    {
        RecognizeNumbers.Apply(operation, current_distance, value1, out double value);
        if (current_distance > 0)
            fixed_factor = value / current_distance;
        else
            fixed_factor = 0;
    }

    /// <summary>
    /// If the other controller presses while it shows a candidate, that handle becomes the fixed
    /// point and the drag continues. Otherwise the scaling is committed, and HandleCancel runs even
    /// if the commit throws.
    /// </summary>
    protected override bool ContinueDragAfterAccept(BaroqueUI.Controller follow_ctrl,
                                                    BaroqueUI.Controller other_ctrl = null)
    {
        current_distance = 0;
        fixed_factor = 0;

        if (change_picked != null &&
            other_ctrl != null &&
            PressDown(other_ctrl))
        {
            follow_ctrl.HapticPulse(500);
            picked2 = change_picked.Value;
            // Keeps the menu checkbox consistent with the chosen fixed point.
            default_center_mode = (picked2 == Vector3d.zero);
            return true;
        }
        else
        {
            try
            {
                ReallyAccept();
            }
            finally
            {
                HandleCancel();
            }
            return false;
        }
    }

    /// <summary>
    /// Draws the old box for removal and the new box, gathers pick messages for the selection, then
    /// appends the move and apply operations. It returns early if nothing was gathered.
    /// </summary>
    void ReallyAccept()
    {
        if (!valid)
            return;

        // A null local selection means the global selection is being scaled; this flag chooses
        // KeepSelected below.
        bool is_non_persistent = locally_selected == null;
        var currently_selected = locally_selected ?? T_Select.GetUnlockedSelection().ToArray();

        AllBoxesPosition pos1 = GetBoxesPosition(sel_loc_center, sel_loc_halfsize);
        NotAlignedBounds bounds1 = GetNotAlignedBounds(ref pos1);
        OverlayBoxEdges(bounds1, for_removal: true);

        Vector3d nloc_center = loc_scaling_matrix.MultiplyPoint(sel_loc_center);
        Vector3d nloc_halfsize = loc_scaling_matrix.MultiplyVector(sel_loc_halfsize);
        AllBoxesPosition pos2 = GetBoxesPosition(nloc_center, nloc_halfsize);
        NotAlignedBounds bounds2 = GetNotAlignedBounds(ref pos2);
        OverlayBoxEdges(bounds2, for_removal: false);

        List<object> operations = new List<object>();
        foreach (var element in currently_selected)
            T_Select.AddPickMsg(operations, element, false);

        if (operations.Count == 0)
            return;

        // Conjugates the local scaling into world space.
        var matrix = sel_matrix * loc_scaling_matrix * sel_matrix_inverse;
        if (picked_edges != null)
            DrawPickedEdges(matrix);
        if (picked_groups != null)
            BlinkingWhileWaitingOverlay((Matrix4x4)matrix);

        // The move carries the world matrix as 16 values, followed by the prebuilt apply step.
        operations.Add(new T_Move.KMove { delta = KApplyGeometry.Matrix16a(matrix) });
        operations.Add(is_non_persistent ? apply_scale.KeepSelected : apply_scale);

        ExecuteOp.ExecuteOperations(operations);
    }


    KApplyGeometry apply_scale;

    /// <summary>
    /// The apply operation is built once, when the tool is initialized.
    /// </summary>
    protected override void InitializeTool()
    {
        apply_scale = KApplyGeometry.Prebuild("Scale", GetToolPrefab());
    }

    /// <summary>
    /// Only endpoints flagged as selected are transformed, so partially selected edges stretch.
    /// </summary>
    void DrawPickedEdges(Matrix4x4d mat)
    {
        var instanced = OverlayInstanced<O_InstancedEdges>(
            selection.instancedEdgesPrefab,
            tempEdgeMat);
        foreach (var it in picked_edges)
        {
            var e = it.Item1;
            bool v1 = it.Item2;
            bool v2 = it.Item3;
            var w1 = v1 ? mat.MultiplyPoint(e.v1) : e.v1;
            var w2 = v2 ? mat.MultiplyPoint(e.v2) : e.v2;
            OverlayEdge(instanced, w1, w2);
        }
    }

    void BlinkingWhileWaitingOverlay(Matrix4x4 mat)
    {
        T_Move.BlinkingWhileWaitingOverlaySimpleGroups(picked_groups, for_removal: true);
        T_Move.BlinkingWhileWaitingOverlayGroups(picked_groups,
                                    groups_shadows: (groups_shadow != null
                                            ? new List<GameObject> { groups_shadow }
                                            : null),
                                    c: 1,  // "current"
                                    fcdelta: mat);
    }

    /// <summary>
    /// Each switch to this tool starts with the fixed point on the opposite handle.
    /// </summary>
    public override void SwitchToToolOnController(BaroqueUI.Controller ctrl)
    {
        default_center_mode = false;
    }

    /// <summary>
    /// Toggles the fixed point between the center and the handle opposite picked1, and drops any
    /// typed factor.
    /// </summary>
    void ChangeScalePt2()
    {
        default_center_mode = !default_center_mode;
        if (default_center_mode)
            picked2 = Vector3d.zero;
        else
            picked2 = -picked1;
        fixed_factor = 0;
    }

    /// <summary>
    /// Returns no items during a uniform drag. With no measured length and no local selection, it
    /// adopts the global selection as local, so the keypad has a half-diagonal to scale against.
    /// </summary>
    public override IEnumerable<PopupMenuItem> ToolMenuCommands(BaroqueUI.Controller ctrl)
    {
        if (GetCurrentlyUsedTool() == this && mode != Mode.Box)
            return Array.Empty<PopupMenuItem>();

        double cur_dist = current_distance;
        // if not locally selected, check for a non-empty selection
        // globally and act as if it were
        if (cur_dist == 0 && locally_selected == null)
        {
            var gsel = T_Select.GetUnlockedSelection().ToArray();
            if (gsel.Length != 0 && UpdateSelection(gsel))
            {
                var boxpos = GetBoxesPosition(sel_loc_center, sel_loc_halfsize);
                cur_dist = current_distance = (boxpos.dx + boxpos.dy + boxpos.dz).magnitude;
                locally_selected = gsel;
            }
        }

        return new List<PopupMenuItem>
        {
            // no "radio" here, because unchecking it has no reverse effect
            new PopupMenuItem("scale about center", PopupMenuItem.CheckedIf(default_center_mode), ChangeScalePt2),
            new PopupMenuItem("enter scale...",
                      PopupMenuItem.ActionIf(cur_dist > 0, delegate
                      {
                          // The value typed on the keypad goes to OnNumberTyped with the '*'
                          // operation.
                          Dialog.DistanceKeypad.OpenKeypad(ctrl, 0.1f, cur_dist,
                                                           OnNumberTyped, '*');
                      }))
        };

    }

    /* some geometry concepts */

    struct AllBoxesPosition
    {
        internal Vector3 loc_center;
        internal Vector3 loc_halfsize;
        internal Vector3d center;
        internal Vector3d dx, dy, dz;

        /// <summary>
        /// Negated half-size and half-axis vectors mirror every handle through the center; PickBox
        /// uses this when prefer_neg is set.
        /// </summary>
        internal AllBoxesPosition Reversed
        {
            get
            {
                return new AllBoxesPosition
                {
                    loc_center = loc_center,
                    loc_halfsize = -loc_halfsize,
                    center = center,
                    dx = -dx,
                    dy = -dy,
                    dz = -dz,
                };
            }
        }
    }

 }
 }

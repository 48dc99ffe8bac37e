/*
 * Holds the editor's current selection and the small vocabulary of picked items that tools work
 * with. A Selection asset, set up once through Setup and reached elsewhere through SceneLoader,
 * keeps the ordered list of selected items, a short newest-first list of input points, and two
 * scale factors that turn fixed snapping distances into model distances. Each picked item is a
 * subclass of Select (vertex, point along an edge, point on a face, group, subspace, void) that
 * gives a point, the affine subspace that point may move in, an Adjust that projects a target into
 * that subspace, and hooks to flash itself or feed ToolHandles. Static per-color material caches
 * serve the overlays, and the integer constants are snatch-icon codes and picking filter flags.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using AffineSpace = VRSketch4.AffineSpace;
using AffineSubspace = VRSketch4.AffineSpace.AffineSubspace;
using Plane = VRSketch4.AffineSpace.Plane;
using WholeSpace = VRSketch4.AffineSpace.WholeSpace;
using Dialog = VRSketch4.Dialog;

namespace VRSketch4
{
    /// <summary>
    /// Code throughout looks the asset up with SceneLoader.Get&lt;Selection&gt;(); the fields model
    /// and _ready are static, so Setup on the one loaded instance sets them for every caller.
    /// </summary>
    [CreateAssetMenu(fileName = "Selection.asset", menuName = "VRSketch/Selection", order = 999)]
    public class Selection : ScriptableObject
    {
        /// <summary>
        /// Used as a distance in model units; tests on squared distances compare against EPSILON *
        /// EPSILON, i.e. 1e-10, which is the same as a plain distance below 1e-5.
        /// </summary>
        public const double EPSILON = 1e-5;
        /// <summary>
        /// In terms of the flags at the end of the class, Filter_Points is ACCEPT_SUBGROUP |
        /// ONLY_VERTEX (32 | 2 | 4) and Filter_GroupsVertices is ACCEPT_SUBGROUP | IGN_VERTEX_ALONE
        /// | _ACCEPT_SUBGROUP_FRAME.
        /// </summary>
        public const int Filter_Points = 32 | 6, Filter_GroupsVertices = 32 | 256 | 512;   /* FindClosest masks: vertices only; edges, faces and groups, no vertices (+ group frames) */

        public static readonly Color ADD_COLOR        = new Color(0.25f, 1.0f, 0.25f);
        public static readonly Color SELECTED_COLOR   = new Color(0.75f, 0.44f, 0.81f);
        public static readonly Color DELETE_COLOR      = new Color(1.0f, 0.211f, 0.293f);
        public static readonly Color SELECTION_COLOR  = new Color(0.1f, 0.1f, 1);
        public static readonly Color REMOTE_ALIGN_COLOR = new Color(0.475f, 0.0f, 0.5f);  // color for remote alignment
        public static readonly Color ISOCELE_ALIGN_COLOR = new Color(0.6f, 0.2f, 0.65f);  // color for special alignment 4 face
        public static readonly Color LOCKED_GROUP_COLOR = new Color(0.75f, 0.0f, 0.0f);
        /// <summary>
        /// Eight entries; index 0 and index 7 are both gray.
        /// </summary>
        public static readonly Color[] COLOR_FOR_ALIGNMENT = new Color[] {
            Color.gray,
            Color.red,
            Color.blue,
            new Color(0.0f, 0.5f, 0.0f),
            Color.green,
            new Color(0.0f, 0.0f, 0.5f),
            new Color(0.5f, 0.0f, 0.0f),
            Color.gray,
        };

        /// <summary>
        /// Assigned in Setup; the geometry property and SelectGroup code read through it, so any
        /// use of geometry before Setup dereferences null.
        /// </summary>
        private static Model model;

        /* note: we save per color to save video memory (material instantiation).  In the worst case, N objects
         * with K colors will instantiate min(N, K) materials.
         */
        private static class MaterialCaches
        {
            /// <summary>
            /// All twelve caches are created together, no later than the first access to any of
            /// them, and each creation calls SceneLoader.Get&lt;Selection&gt;(); the first
            /// Get*Material call must therefore come after the Selection asset is reachable and its
            /// material fields are assigned. Only tint and outline get a builder function for
            /// deriving per-color materials.
            /// </summary>
            static internal readonly MaterialCache regular = new MaterialCache(SceneLoader.Get<Selection>().defaultMaterial, null);
            static internal readonly MaterialCache tint = new MaterialCache(SceneLoader.Get<Selection>().selectedTintMaterial, MaterialCache.BuildAlphaMaterial);
            static internal readonly MaterialCache outline = new MaterialCache(SceneLoader.Get<Selection>().selectedOutlineMaterial, MaterialCache.BuildHighlightMaterial);
            static internal readonly MaterialCache transparent = new MaterialCache(SceneLoader.Get<Selection>().defaultTransparentMaterial, null);
            static internal readonly MaterialCache selected_face = new MaterialCache(SceneLoader.Get<Selection>().selectedFaceMaterial, null);
            static internal readonly MaterialCache selected_face_remote = new MaterialCache(SceneLoader.Get<Selection>().selectedFaceRemoteMaterial, null);
            static internal readonly MaterialCache selected_edge = new MaterialCache(SceneLoader.Get<Selection>().selectedEdgeMaterial, null);
            static internal readonly MaterialCache replay = new MaterialCache(SceneLoader.Get<Selection>().replayMaterial, null);
            static internal readonly MaterialCache thickline = new MaterialCache(SceneLoader.Get<Selection>().thickLineMaterial, null);
            static internal readonly MaterialCache thickdashedline = new MaterialCache(SceneLoader.Get<Selection>().thickDashedLineMaterial, null);
            static internal readonly MaterialCache unlit = new MaterialCache(SceneLoader.Get<Selection>().unlitMaterial, null);
            static internal readonly MaterialCache tool_transfer = new MaterialCache(SceneLoader.Get<Selection>().toolTransferTempMaterial, null);
        };

        /* returns a material with transparency if needed */
        public static Material GetMaterial(Color col)
        {
            // An alpha of 0.99 or more counts as opaque, so a color like (1, 0, 0, 0.995) still
            // gets the regular material and only clearly translucent colors go to the transparent
            // cache.
            if (col.a >= 0.99f)
                return Selection.MaterialCaches.regular.Get(col);
            else
                return Selection.MaterialCaches.transparent.Get(col);
        }

        /* returns a silhouette material, i.e. with background */
        public static Material GetSilhouetteMaterial(Color col)
        {
            // Same cache as the outline half of SelectOnFace.FlashOrthogonalFace, so both share
            // one material per color.
            return Selection.MaterialCaches.outline.Get(col);
        }

        public static Material GetMaterialReplay(Color col)
        {
            return Selection.MaterialCaches.replay.Get(col);
        }

        public static Material GetThickLineMaterial(Color col)
        {
            return Selection.MaterialCaches.thickline.Get(col);
        }

        public static Material GetThickDashedLineMaterial(Color col)
        {
            return Selection.MaterialCaches.thickdashedline.Get(col);
        }

        public static Material GetSelectedEdgeMaterial(Color col)
        {
            return Selection.MaterialCaches.selected_edge.Get(col);
        }

        public static Material GetSelectedFaceMaterial(Color col)
        {
            return Selection.MaterialCaches.selected_face.Get(col);
        }

        public static Material GetSelectedFaceRemoteMaterial(Color col)
        {
            return Selection.MaterialCaches.selected_face_remote.Get(col);
        }

        public static Material GetUnlitMaterial(Color col)
        {
            return Selection.MaterialCaches.unlit.Get(col);
        }

        public static Material GetToolTransferTempMaterial(Color col)
        {
            return Selection.MaterialCaches.tool_transfer.Get(col);
        }

        public O_Mesh emptyMeshPrefab;
        public O_InstancedEdges instancedEdgesPrefab;
        public O_InstancedThickEdges instancedThickEdgesPrefab;
        public O_InstancedFaces instancedFacesPrefab;
        public O_InstancedSelFaces instancedSelFacesPrefab;
        public O_InstancedCylinders instancedCylindersPrefab;
        public O_PointerWithMat smallSpherePrefab;
        public O_PointerWithMat verySmallSpherePrefab;
        public O_Pointer inputPointPrefab;
        public O_Pointer inputPointFromTapeMeasurePrefab;
        public O_Pointer crossPointerPrefab;
        public O_Pointer crossTransparentPointerPrefab;
        public O_Pointer lockPrefab;
        public O_Pointer lockUnlockedPrefab;
        public O_Pointer lockRedPrefab;
        public O_Pointer lockRedUnlockedPrefab;
        public O_Pointer tinySpherePrefab;
        public Material defaultMaterial;
        public Material defaultTransparentMaterial;
        public Material selectedTintMaterial;
        public Material selectedOutlineMaterial;
        public Material selectedFaceMaterial;
        public Material selectedFaceRemoteMaterial;
        public Material selectedEdgeMaterial;
        public Material groupBoundingBoxMaterial;
        public Material hiddenEdgeMaterial;
        public Material debugMaterial;
        public Material replayMaterial;
        public Material toolTransferTempMaterial;
        public O_TextHint textHintPrefab;
        public O_Cylinder cylinderPrefab;
        public Shader silhouetteShader;
        public O_Pointer cantUseToolPrefab;
        public Material thickLineMaterial;
        public Material thickDashedLineMaterial;
        public Material unlitMaterial;
        public O_SnapDistance snapDistancePrefab;
        /// <summary>
        /// Inspector-assigned prefabs and materials; the caches and Flash methods below read them
        /// through the asset found by SceneLoader.
        /// </summary>
        public Material[] blinkMaterials;
        public O_PointerWithMat[] rulerPrefabs;
        /// <summary>
        /// Indexed directly by an SN_* code in FlashSnatchIcon, so it needs at least SN_INTERSECT +
        /// 1 = 7 entries; snatchIconGroupPrefabs is indexed by the code minus _SN_IN_GROUP and
        /// needs the same count.
        /// </summary>
        public O_Pointer[] snatchIconPrefabs;
        public O_Pointer[] snatchIconGroupPrefabs;

        /* Snatch types */
        public const int SN_VOID = 0;
        /// <summary>
        /// Codes returned by GetSnatchIcon and used as array indices into snatchIconPrefabs, so
        /// they must stay dense from 0.
        /// </summary>
        public const int SN_VERTEX = 1;
        public const int SN_EDGE = 2;
        public const int SN_MIDPOINT = 3;
        public const int SN_FACE = 4;
        public const int SN_FACE_CENTER = 5;
        public const int SN_INTERSECT = 6;

        /// <summary>
        /// SelectGroup ORs this bit onto the inner item's code; 64 is above every SN_* value, so a
        /// group hit on an edge midpoint gives 64 | 3 = 67 and the inner code is recovered by
        /// subtracting 64.
        /// </summary>
        public const int _SN_IN_GROUP = 64;


        /* ----------------------------------------------------------------------- */

        public Geometry geometry { get { return model.geometry; } }

        /// <summary>
        /// VersionedList exposes a Version that version_selection_in_sketchup snapshots; private
        /// set keeps the list instance fixed after Setup, while its contents change freely.
        /// </summary>
        public VersionedList<Select> currently_selected { get; private set; }

        /// <summary>
        /// Reset to null by UpdateComplete whenever the model changes, so a stale bounds
        /// computation is dropped rather than reused.
        /// </summary>
        public BkgndThread.Compute<Bounds?> current_group_bounds { get; set; }

        /* ----------------------------------------------------------------------- */

        /* Called at initialization time, once */
        public void Setup()
        {
            // Order matters: model must be set before ChangedTopLevelScale reads its transform,
            // and currently_selected must exist before its Version is captured.
            model = SceneLoader.Get<Model>();
            currently_selected = new VersionedList<Select>();
            version_selection_in_sketchup = currently_selected.Version;
            ChangedTopLevelScale(model);
            _ready = true;
        }

        /// <summary>
        /// Static flag shared across instances, set only at the end of Setup so IsReady stays false
        /// until the scale factors are computed.
        /// </summary>
        static bool _ready = false;

        public static bool IsReady() { return _ready; }

        /* ----------------------------------------------------------------------- */

        public object version_selection_in_sketchup;

        /// <summary>
        /// Both factors are set only in ChangedTopLevelScale; before Setup they are 0, which makes
        /// every ScaleDistance result 0 and every inverse divide by zero.
        /// </summary>
        double correction_model_scale;      // for scaling distances compared to 1, for scene scaling
        double correction_model_scale_ctrl; // for scaling distances compared to 1, for controllers scaling


        /// <summary>
        /// Picking radii in model units, largest for vertices: with correction_model_scale_ctrl = 1
        /// they are 0.05, about 0.0333 and about 0.0222, so a vertex wins at distances where an
        /// edge or face would not.
        /// </summary>
        public double DistanceVertexMin() { return ScaleDistanceCtrl(0.05); }
        public double DistanceEdgeMin() { return ScaleDistanceCtrl(0.1/3); }
        public double DistanceFaceMin() { return ScaleDistanceCtrl(0.2/9);  }

        /// <summary>
        /// Multiplies a controller-space distance by the snap-scale correction, e.g. 0.05 * 0.5 =
        /// 0.025 when the model is shown at scale 2 with the snap setting at 0.05.
        /// </summary>
        public double ScaleDistanceCtrl(double factor)
        {
            return factor * correction_model_scale_ctrl;
        }

        public double ScaleDistance(double distance)
        {
            return distance * correction_model_scale;
        }

        /// <summary>
        /// Inverse of ScaleDistanceCtrl, turning a model distance back into controller units; done
        /// in float, so small rounding is expected.
        /// </summary>
        public float InverseScaleDistanceCtrl(float model_distance)
        {
            return model_distance / (float)correction_model_scale_ctrl;
        }

        /// <summary>
        /// Inverse of ScaleDistance, done in float.
        /// </summary>
        public float InverseScaleDistance(float model_distance)
        {
            return model_distance / (float)correction_model_scale;
        }

        public void ChangedTopLevelScale(Model model)
        {
            // Only the y component of the model's local scale is used, so the model is taken to be
            // scaled uniformly; a y scale of 0 gives an infinite factor.
            double c = 1.0 / ((Component)model).transform.localScale.y;
            /* When user sets a snapping distance of 5cm, it needs to mean 5cm in model coordinates.
             * Thus, if the model is at scale N, then the distance used in our algorithms must be
             * "correction * 0.05" where "correction" is 1/N. */
            double corr = c * Dialog.SettingsOptions.GetSnapScale() / 0.05;
            // Worked case: localScale.y = 2 gives c = 0.5; if GetSnapScale() returns 0.05, corr =
            // 0.5 * 0.05 / 0.05 = 0.5, and if it returns 0.1, corr = 1.0, doubling every picking
            // radius.
            correction_model_scale = c;
            correction_model_scale_ctrl = corr;
            // Must run after both fields are updated, since the finder caches distances derived
            // from them.
            ClosestFinder.ResetDistances(this);
        }

        /// <summary>
        /// Two items count as near only when they are of the exact same runtime class and their
        /// points are closer than the face picking radius; a null on either side gives false.
        /// </summary>
        public bool SelectNear(Select a, Select b)
        {
            if (a != null && b != null && a.GetType() == b.GetType())
                return Vector3d.Distance(a.GetPoint(), b.GetPoint()) < DistanceFaceMin();
            else
                return false;
        }

        /// <summary>
        /// The vertex has no fegeoms, so FindEdges returns an empty list and GetAbstractGeometries
        /// returns null for it.
        /// </summary>
        public SelectVertex SelectArtificialVertex(Vector3d position)
        {
            var res = new SelectVertex();
            res.position = position;
            return res;
        }

        /// <summary>
        /// Kept newest first and capped at MAX_INPUTPOINTS by AddInputPoint; cleared whenever the
        /// model changes through UpdateComplete.
        /// </summary>
        public List<InputPoint> input_points = new List<InputPoint>();

        public const int MAX_INPUTPOINTS = 4;

        public void AddInputPoint(InputPoint ip)
        {
            /* See also InputPoint._CompatibleCost().

               Note that here we can only do very progressive updates to the input_points list,
               which is shown to the user.  We can only remove invisible input points.
               We cannot add anything, or even shuffle them around.  Instead, _CompatibleCost()
               also accepts an additional contain-into-container constraint, which is basically
               about replacing a point with another that is more constrained.
             */
            for (int i = 0; i < input_points.Count; i++)
            {
                // Each existing point is tested both ways: if it contains the new one, the new one
                // absorbs its data and takes its place; if the new one contains it, the old one
                // absorbs the new data and nothing is inserted.
                InputPoint old = input_points[i];
                if (old.ContainsInputPoint(ip))
                {   // new one should replace 'old'
                    ip.MergeWithOlder(old);
                    input_points.RemoveAt(i);
                    // Step back after RemoveAt so the entry that slid into slot i is still
                    // examined; several older points can be absorbed by one new point this way.
                    i--;
                }
                else if (ip.ContainsInputPoint(old))
                {   // 'old' should replace the new one
                    // Returning here leaves the list order untouched, as the comment above
                    // requires.
                    old.MergeWithNewer(ip);
                    return;
                }
            }

            // With four points already kept, the one at index 3 (the oldest) is dropped before the
            // new point goes in front, so the list never exceeds four.
            if (input_points.Count >= MAX_INPUTPOINTS)
                input_points.RemoveAt(MAX_INPUTPOINTS - 1);
            input_points.Insert(0, ip);
        }

        /// <summary>
        /// Index of the last successful lookup, checked first because the same item is often
        /// queried repeatedly; it may point past the end after removals, hence the bounds check
        /// below.
        /// </summary>
        private int _cache_last_selected_index;

        private int GetSelectedIndex(Select check)
        {
            // Fast path: if the cached slot still holds a matching item, skip the scan. Matching
            // uses SameAs, so a different instance describing the same edge or face is found.
            int i = _cache_last_selected_index;
            if (i < currently_selected.Count && currently_selected[i].SameAs(check))
                return i;
            for (i = 0; i < currently_selected.Count; i++)
            {
                if (currently_selected[i].SameAs(check))
                {
                    _cache_last_selected_index = i;
                    return i;
                }
            }
            // -1 when no item matches; the cached index is left as it was.
            return -1;
        }

        public bool IsSelected(Select check)
        {
            // A SelectVoid never matches SameAs, so this just skips the lookup.
            if (check is SelectVoid)
                return false;
            return GetSelectedIndex(check) >= 0;
        }

        public bool IsSelected(Vector3d point)
        {
            /* Use this version of the function as a simple way to check that a
             * two-point alignment is being selected. */
            foreach (Select cs in currently_selected)
            {
                // Only SelectAlongEdge and SelectOnFace override ContainsPoint here, so a point
                // counts as selected when it lies on a selected edge or on a selected face;
                // selected vertices and groups never match.
                if (cs.ContainsPoint(point))
                    return true;
            }
            return false;
        }

        public bool RemoveSelection(Select sel)
        {
            // Removes only the first match; SameAs-equal duplicates can't exist when items are
            // added through EnsureSelection.
            int i = GetSelectedIndex(sel);
            if (i < 0)
                return false;
            // Indices after i shift down, so _cache_last_selected_index may now name another item;
            // GetSelectedIndex re-checks with SameAs before trusting it.
            currently_selected.RemoveAt(i);
            return true;
        }

        public bool EnsureSelection(Select sel)
        {
            // Among the classes here, IsSubgroup(false) is true only for a SelectGroup with a
            // topggeom, so vertices, subspaces, voids and groups outside any subgroup are refused.
            if (!(sel is SelectAlongEdge || sel is SelectOnFace || sel.IsSubgroup(false)))
            {
                /* We only add object to new() if it can be a 'raw ToolHandle': either an
                   object, a group, or a line.  A SelectAlongEdge can only come from a
                   same line, as it is only used during a drag and drop.  A SelectOnFace
                   can only come from a same face: the folding algorithms require only one
                   face.
                 */
                return false;
            }
            // Returns true only when the item was actually appended; an item already present by
            // SameAs gives false.
            if (GetSelectedIndex(sel) < 0)
            {
                currently_selected.Add(sel);
                return true;
            }
            return false;
        }

        /* An object is "together with selection" iff it is either already in the selection,
         * or is a vertex already contained in a selected edge or face.
         */
        public bool IsTogetherWithSelection(Select sel)
        {
            // Tests the item itself, then its point against the edges and faces in the selection.
            return IsSelected(sel) || IsSelected(sel.GetPoint());
        }

        /* If sel is not together with the selection, return sel. Otherwise, return
         * the unselected objects that are together with the selection, including sel
         */
        public IEnumerable<Select> TogetherWithSelection(Select sel)
        {
            // sel always comes first; the other selected items follow only when sel is together
            // with the selection, skipping any that SameAs would match to sel.
            yield return sel;
            if (IsTogetherWithSelection(sel))
                foreach (Select isel in currently_selected)
                    if (!isel.SameAs(sel))
                        yield return isel;
        }

        public bool HasSelection()
        {
            return currently_selected.Count > 0;
        }

        /// <summary>
        /// Returns a copy of the selection when it is non-empty, otherwise a one-element array with
        /// sel; sel is ignored whenever anything is selected.
        /// </summary>
        public Select[] SelectionOrSingle(Select sel)
        {
            if (HasSelection()) {
                var res = currently_selected.ToArray();
                return res;
            }
            return new Select[] { sel };
        }

        /* ----------------------------------------------------------------------- */

        public void UpdateComplete(bool orient_anim_only)
        {
            // Called after the model changes. With orient_anim_only the selection is kept; the
            // input points and finder caches are cleared in both cases.
            Dialog.EntityInfoDlg.ScheduleUpdate();

            // The null checks allow this to run before Setup has created the list.
            if (currently_selected != null && !orient_anim_only)
                currently_selected.Clear();
            current_group_bounds = null;
            NewClosestFinder.ClearCache();
            LaserFinder.ClearCache();

            if (input_points != null)
                ClearInputPoints();

            // Dependent UI is refreshed last, after the selection and caches it reads are already
            // reset.
            SceneLoader.Get<ToolSelectionUI>().ModelWasUpdated(orient_anim_only);
            SceneLoader.Get<StaticGroupFrames>().UpdateGroupFrames();
            SceneLoader.Get<TextNotes>().UpdateTextNotes();
        }

        public void ClearInputPoints()
        {
            input_points.Clear();
        }

        /* ----------------------------------------------------------------------- */

        public SelectOnFace TurnToSelection(FaceDefinition face, Vector3d? position=null)
        {
            // face_center stays false, so the result moves freely in the face plane; without a
            // position it starts at the face center.
            var res = new SelectOnFace();
            res.face = face;
            res.plane = face.plane;
            res.position = position ?? face.Center();
            return res;
        }

        public SelectOnFace TurnToSelection(FaceGeometry fgeom, Vector3d? position=null)
        {
            // The face-definition overload fills face, plane and position; fgeom is added here
            // because GetAbstractGeometries and GetSnatchIcon read it.
            var res = TurnToSelection(fgeom.fdef, position); 
            res.fgeom = fgeom;
            return res;
        }

        /// <summary>
        /// With the default fraction 0.5 the point is the midpoint and _GetText says "midpoint",
        /// but exact_fraction is false, so GetSubspace is still the whole line and Adjust can slide
        /// the point.
        /// </summary>
        public SelectAlongEdge TurnToSelection(Vector3d edge_start, Vector3d edge_end, double fraction=0.5)
        {
            var res = new SelectAlongEdge();
            res.p1 = edge_start;
            res.p2 = edge_end;
            res.fraction = fraction;
            return res;
        }

        /// <summary>
        /// Returns null for a group without rendered geometries. topggeom is left null when the
        /// group lies outside the active group chain or is itself the active group.
        /// </summary>
        private SelectGroup _TurnToSelection(Geometry.ReadAccess read_access, GroupGeometry group, Select item_select=null)
        {
            GroupGeometry topggeom = null;

            if (!group.HasGotRenderedGeometries)
                return null;

            // Climbs from the group toward the root until it reaches the active group; topggeom
            // ends as the last group passed, the ancestor directly inside the active one. Example:
            // active A contains B contains C; starting from C gives C, then B, then stops at A
            // with topggeom = B.
            if (group.is_active_rec) {
                var g = group;
                while (!g.is_active_self) {
                    topggeom = g;
                    g = g.parent;
                    // Reaching the root without meeting an active group only logs a warning and
                    // leaves topggeom null, so the result is treated as outside any subgroup.
                    if (g == null) {
                        Debug.LogWarning("_TurnToSelection: parent == null");
                        topggeom = null;
                        break;
                    }
                }
            }
            SelectGroup res = new SelectGroup();
            res.item_select = item_select;
            res.ggeom = group;
            res.topggeom = topggeom;
            return res;
        }

        public SelectGroup TryTurnToSelection(GroupGeometry group, Select item_select=null)
        {
            // Does not wait: if read access can't be had now, null is returned, the same as for a
            // group that can't be selected.
            using (var read_access = geometry.TryReadAccess()) {
                if (read_access == null)
                    return null;
                return _TurnToSelection(read_access, group, item_select);
            }
        }
       
        /* ----------------------------------------------------------------------- */

        public void AddToSelection(FaceDefinition face)
        {
            currently_selected.Add(TurnToSelection(face));
        }

        public void AddToSelection(Vector3d v1, Vector3d v2)
        {
            currently_selected.Add(TurnToSelection(v1, v2));
        }

        public void AddToSelection(GroupGeometry group)
        {
            // Blocks until read access is granted, unlike TryTurnToSelection; nothing is added
            // when _TurnToSelection returns null.
            using (var read_access = geometry.WaitReadAccess()) {
                var sel = _TurnToSelection(read_access, group);
                if (sel != null)
                    currently_selected.Add(sel);
            }
        }

        public void AddToSelectionAlmost(Vector3d v1, Vector3d v2, Geometry.BVHAccess bvh_access)
        {
            // The key is passed by ref and its endpoints are read after the lookup, so the edge
            // added uses the vertices held in key once TryFindExactEdge succeeds; nothing is added
            // when no edge matches.
            var key = new SymEdge(v1, v2);
            if (bvh_access.TryFindExactEdge(ref key))
                AddToSelection(key.v1, key.v2);
        }

        public void ClearSelection()
        {
            currently_selected.Clear();
        }

        public void SetSelection(int[] id_list, Vector3d[] edge_list)
        {
            // The whole rebuild runs under one BVH access so faces, groups and edges are resolved
            // against the same geometry state.
            using (var bvh_access = geometry.WaitBVHAccess()) {
                ClearSelection();
                if (id_list.Length > 0) {
                    // One set of ids serves both faces and groups; only groups that are direct
                    // children of the current group are tested.
                    var id_set = new HashSet<int>(id_list);
                    foreach (var f in bvh_access.read_access.FindCurrentFacesWithIds(id_set))
                        AddToSelection(f);
                    foreach (var g in bvh_access.read_access.CurrentGroup().children) {
                        if (id_set.Contains(g.gdef.group_id))
                            AddToSelection(g);
                    }
                }
                // edge_list holds endpoints in pairs, index i and i + 1 per edge, so it must have
                // even length; edges are added even when id_list is empty.
                for (int i = 0; i < edge_list.Length; i += 2)
                    AddToSelectionAlmost(edge_list[i], edge_list[i + 1], bvh_access);
                // Recorded last so the snapshot includes every item added above.
                version_selection_in_sketchup = currently_selected.Version;
            }
        }

        /// <summary>
        /// Base of every picked item. Subclasses give the point, the subspace it may move in and
        /// Adjust; the virtual members default to "nothing to show or edit", so a subclass
        /// overrides only what applies to it.
        /// </summary>
        public abstract class Select
        {
            /// <summary>
            /// Collects overlays while flashing many selected items; FlashSelection creates each
            /// overlay on first need and stores it here, and because the struct is passed by ref
            /// the caller keeps them for the following items.
            /// </summary>
            public struct InstancedSelection
            {
                public Color color;
                public O_InstancedThickEdges oi_edges;
                public O_InstancedSelFaces oi_selfaces;
                public O_InstancedFaces oi_grpfaces;
            }

            /* Returns the point that the user selected; may be e.g. the middle point of an edge */
            public abstract Vector3d GetPoint();

            /// <summary>
            /// Returns "guide point" when this item's point equals the position of
            /// ToolBase.explicit_guide_point, whatever its type; otherwise the subclass text.
            /// </summary>
            public string GetText(string prefix = "")
            {
                if (ToolBase.explicit_guide_point != null &&
                    ToolBase.explicit_guide_point.GetPosition() == GetPoint())
                    return prefix + "guide point";
                else
                    return _GetText(prefix);
            }
            public abstract string _GetText(string prefix = "");

            /* Returns the space in which GetPoint() can move freely.  The
             * resulting instance contains GetPoint().
             */
            public abstract AffineSubspace GetSubspace();

            /* Adjust the point (GetPoint() returns the result) to try to return the value
             * matching 'target' as closely as possible, with the constraint that the
             * result must still be inside the 'subspace'.
             */
            public abstract void Adjust(Vector3d target);

            /* Adjust the point (GetPoint() returns the result) to match 'target' if possible,
             * but first is_in_subspace() must succeed.
             */
            public bool AdjustAtDistance(Vector3d center, double distance)
            {
                // The subspace proposes a point at the requested distance from center; Adjust is
                // tried, and if the resulting point is within EPSILON of the proposal it is kept,
                // otherwise the original point is restored by adjusting back to it and false is
                // returned.
                Vector3d? v = GetSubspace().AdjustAtDistance(center, GetPoint(), distance);
                if (v != null) {
                    Vector3d orig = GetPoint();
                    Adjust(v.Value);
                    if (Vector3d.Distance2(v.Value, GetPoint()) < EPSILON * EPSILON)
                        return true;
                    Adjust(orig);
                }
                return false;
            }

            /* Flash the selected point itself */
            public virtual void Flash(Color color) { }

            /* Same, but if the point is part of a subgroup, flash that instead */
            public virtual void FlashPossiblyInsideSubgroup(Color color)
            {
                Flash(color);
            }

            /* Flash a selected item.  Usually, it's the selected point, except in the
             * case of a bunch of selected objects, which are usually highlighted with
             * translucent faces and special edges.
             */
            public virtual void FlashSelection(ref InstancedSelection instanced) { }

            /* Flash all edges hidden in the selection */
            public virtual void FlashHiddenEdges() { }

            /* Overlay the select point with a snatch icon */
            public O_Pointer FlashSnatchIcon(bool includes_void)
            {
                // With includes_void false a SelectVoid gets no icon and null is returned.
                if (!includes_void && this is SelectVoid)
                    return null;
                var rotation = Quaternion.identity;
                int snatch = GetSnatchIcon(ref rotation);
                var selection = SceneLoader.Get<Selection>();
                // Codes below 64 index snatchIconPrefabs; group codes from SelectGroup carry bit
                // 64 and index snatchIconGroupPrefabs after removing it.
                var o_pointer_prefab =
                    (snatch < _SN_IN_GROUP) ? selection.snatchIconPrefabs[snatch]
                        : selection.snatchIconGroupPrefabs[snatch - _SN_IN_GROUP];
                return ToolBase.OverlayPointer(GetPoint(), rotation, o_pointer_prefab);
            }

            /* Get the snatch icon to use for this selection */
            public virtual int GetSnatchIcon(ref Quaternion rotation)
            {
                // Base items report SN_VOID, the icon for empty space.
                return SN_VOID;
            }

            /* ---------- Customization of ToolHandles ---------- */

            /* Returns the abstract geometries defined in the current group if 'other_groups_ok'
             * is false, if any.  If 'other_groups_ok' is true, can return result for subgroups too.
             */
            public virtual List<AbstractGeometry> GetAbstractGeometries(bool other_groups_ok)
            {
                // Null means the item cannot drive a ToolHandle; TryGetFaceEdgeDefinitions turns
                // that into false.
                return null;
            }

            /* Return an array of FaceEdgeDefinitions that can be transformed in a ToolHandle to
             * match the current selection.
             */
            public bool TryGetFaceEdgeDefinitions(out FaceEdgeDefinition[] lst)
            {
                // Passes false so only geometries of the current group count; a SelectGroup
                // therefore always yields false here.
                var geoms = GetAbstractGeometries(false);
                if (geoms == null) {
                    lst = null;
                    return false;
                }
                // Filled backward, but each slot i still takes the definition of geoms[i], so the
                // order matches GetAbstractGeometries.
                lst = new FaceEdgeDefinition[geoms.Count];
                for (int i = lst.Length - 1; i >= 0; i--)
                    lst[i] = geoms[i].GetFaceEdgeDefinition();
                return true;
            }

            public virtual IEnumerable<Vector3d> EnumVertices() { return Array.Empty<Vector3d>(); }
            public virtual IEnumerable<SymEdge> EnumEdges() { return Array.Empty<SymEdge>(); }

            /* Returns selection when the selected point is setected */
            public SelectVoid GiveUpSelection(Vector3d pt)
            {
                // Keeps the given point but drops any tie to geometry, with the whole space as its
                // subspace.
                return new SelectVoid() { position = pt };
            }

            /// <summary>
            /// Default false means an item of a class without an override never matches anything,
            /// not even itself, so it can never be found in the selection by GetSelectedIndex.
            /// </summary>
            public virtual bool SameAs(Select other)
            {
                return false;
            }

            public virtual bool ContainsPoint(Vector3d point)
            {
                /* Tell if the selected object corresponds to the given point.
                 * Used for instance to determine if an object can be toggled
                 * in or out of a two-point alignment when being selected.
                 */
                return false;
            }

            public virtual bool IsSubgroup(bool realgroup = false)
            {
                return false;
            }

            public virtual bool IsLocked() { return false; }

            public virtual bool IsLocked(ref string hint)
            {
                return false;
            }

            /// <summary>
            /// One list shared by every item that doesn't override FindEdges; callers must not add
            /// to it.
            /// </summary>
            static List<SelectAlongEdge> _EMPTY_SEL_EDGES = new List<SelectAlongEdge>();

            public virtual List<SelectAlongEdge> FindEdges()
            {
                return _EMPTY_SEL_EDGES;
            }

            public virtual bool CanRoundToCmScale()
            {
                /* Returns True if it makes sense to round an adjusted position to
                 * a round multiple of cm in the model coordinate system.
                 */
                return true;
            }

            /// <summary>
            /// Defaults to false; edges, faces with a FaceDefinition and groups inside a subgroup
            /// report true.
            /// </summary>
            public virtual bool IsDirectlyEditable()
            {
                return false;
            }

            /// <summary>
            /// Base items push nothing.
            /// </summary>
            public virtual void PushUpdate(List<int> id_list, List<Vector3d> v)
            {
                /* Fill id_list and v: id_list is a list of entity ids to update, and the vertices   
                 * of v are paired: the first vertex is the initial position of a point of a face,
                 * the second is the desired final position.  For edges, we need two pairs of
                 * vertices, i.e. four vertices per edge (corresponding to the two vertices).
                 */
            }
        };


        /// <summary>
        /// A point restricted to an arbitrary affine subspace; Adjust projects onto that subspace,
        /// and fegeoms are handed out as is.
        /// </summary>
        public class SelectSubspace : Select
        {
            public Vector3d position;
            public AffineSubspace subspace;
            public List<AbstractGeometry> fegeoms;  /* for GetAbstractGeometries() */
            /// <summary>
            /// Default label for _GetText; the snatch icon is always SN_INTERSECT.
            /// </summary>
            public string select_name = "subspace";

            public override Vector3d GetPoint() { return position; }
            public override string _GetText(string prefix = "") { return prefix + select_name; }
            public override AffineSubspace GetSubspace() { return subspace; }
            public override void Adjust(Vector3d target) { position = subspace.ProjectPointInside(target); }

            public override List<AbstractGeometry> GetAbstractGeometries(bool other_groups_ok)
            {
                return fegeoms;
            }

            public override IEnumerable<Vector3d> EnumVertices()
            {
                yield return position;
            }

            public override bool SameAs(Select other)
            {
                // Equal when the other item is also a subspace selection, its point is within
                // EPSILON, and its subspace reports SameAs with this one.
                SelectSubspace other2 = other as SelectSubspace;
                return (other2 != null &&
                        Vector3d.Distance2(other2.position, position) < EPSILON * EPSILON &&
                        other2.subspace.SameAs(subspace));
            }

            public override int GetSnatchIcon(ref Quaternion rotation)
            {
                return SN_INTERSECT;
            }
        };


        /// <summary>
        /// A fixed point: its subspace is the single point and Adjust leaves position unchanged.
        /// </summary>
        public class SelectVertex : Select
        {
            public Vector3d position;
            public List<AbstractGeometry> fegeoms;  // for GetAbstractGeometries()

            public override Vector3d GetPoint() { return position; }
            public override string _GetText(string prefix = "") { return prefix + "vertex"; }
            public override AffineSubspace GetSubspace() { return new AffineSpace.SinglePoint(position); }
            public override void Adjust(Vector3d target) { }

            public override List<AbstractGeometry> GetAbstractGeometries(bool other_groups_ok)
            {
                return fegeoms;
            }

            public override IEnumerable<Vector3d> EnumVertices()
            {
                yield return position;
            }

            public override bool SameAs(Select other)
            {
                // Matches by position alone within EPSILON, so two vertex selections made from
                // different geometries at the same place are the same item.
                return ((other is SelectVertex) &&
                        Vector3d.Distance2(((SelectVertex)other).position, position)
                             < EPSILON * EPSILON);
            }

            /// <summary>
            /// Builds one SelectAlongEdge per edge touching this vertex, oriented so p1 is the
            /// vertex; with fraction 0 and exact_fraction true each one's point is the vertex
            /// itself.
            /// </summary>
            public override List<SelectAlongEdge> FindEdges()
            {
                var lst = new List<SelectAlongEdge>();
                if (fegeoms == null)
                    return lst;

                foreach (var fgeom in fegeoms) {
                    var fdef = fgeom.GetFaceEdgeDefinition();
                    foreach (var edge in fdef.EnumEdges()) {
                        Vector3d p1, p2;
                        // Endpoints are compared with exact equality, so an edge whose endpoint
                        // differs from position by any rounding is skipped.
                        if (edge.v1 == position) {
                            p1 = edge.v1;
                            p2 = edge.v2;
                        }
                        else if (edge.v2 == position) {
                            p1 = edge.v2;
                            p2 = edge.v1;
                        }
                        else
                            continue;

                        // An edge shared by two faces in fegeoms is listed once for each face.
                        lst.Add(new SelectAlongEdge()
                        {
                            p1 = p1,
                            p2 = p2,
                            fraction = 0,
                            exact_fraction = true,
                        });
                    }
                }

                return lst;
            }

            public override void FlashHiddenEdges()
            {
                // When edges are shown, only hidden edges of faces touching the vertex are drawn
                // as hidden edges and every visible edge is drawn in black; when edges are not
                // shown, every edge touching the vertex is drawn as a hidden edge.
                var opt_show_edges = Dialog.SettingsRendering.GetOptionShowEdges();

                if (fegeoms == null)
                    return;
                foreach (var geom in fegeoms) {
                    IEnumerable<SymEdge> all_edges;
                    // Non-face geometries are skipped in this pass when edges are shown, since
                    // only FaceGeometry separates hidden from visible edges; they are drawn in the
                    // black pass below.
                    if (opt_show_edges) {
                        if (geom is FaceGeometry) {
                            all_edges = ((FaceGeometry)geom).fdef.EnumHiddenEdges();
                        } else {
                            continue;
                        }
                    }
                    else {
                        all_edges = geom.GetFaceEdgeDefinition().EnumEdges();
                    }
                    foreach (var edge in all_edges) {
                        Vector3d other_vertex;
                        if (edge.v1 == position)
                            other_vertex = edge.v2;
                        else if (edge.v2 == position)
                            other_vertex = edge.v1;
                        else
                            continue;

                        ToolBase.OverlayHiddenEdge(position, other_vertex);
                    }
                }

                if (opt_show_edges) {
                    // The black pass draws all visible edges of the touching geometries, not just
                    // those meeting the vertex.
                    var mat = Selection.GetMaterial(Color.black);
                    foreach (var geom in fegeoms) {
                        IEnumerable<SymEdge> all_edges;
                        if (geom is FaceGeometry) {
                            all_edges = ((FaceGeometry)geom).fdef.EnumNonHiddenEdges();
                        }
                        else {
                            all_edges = geom.GetFaceEdgeDefinition().EnumEdges();
                        }
                        foreach (var edge in all_edges)
                            ToolBase.OverlayEdge(edge.v1, edge.v2, mat);
                    }
                }
            }

            public override int GetSnatchIcon(ref Quaternion rotation)
            {
                return SN_VERTEX;
            }
        };

        /// <summary>
        /// A point on the segment p1-p2 at fraction. Once exact_fraction is set the point is fixed;
        /// otherwise it slides along the edge through Adjust.
        /// </summary>
        public class SelectAlongEdge : Select
        {
            public Vector3d p1;
            public Vector3d p2;
            public double fraction;   // value of 0.5 => middle point of the edge
            public bool exact_fraction;
            public List<AbstractGeometry> fegeoms;  // for GetAbstractGeometries()

            public override Vector3d GetPoint()
            {
                // Unclamped, so a fraction outside 0..1 would give a point beyond the endpoints;
                // Adjust itself clamps to 0..1.
                return Vector3d.LerpUnclamped(p1, p2, fraction);
            }

            public override List<AbstractGeometry> GetAbstractGeometries(bool other_groups_ok)
            {
                // Filled lazily on first request by the finder, which writes into this instance;
                // later calls return the stored list.
                if (fegeoms == null) {
                    var selection = SceneLoader.Get<Selection>();
                    NewClosestFinder.CompleteEdgeFEGeoms(selection.geometry, this);
                }
                return fegeoms;
            }

            public override string _GetText(string prefix = "") {

                // Exact comparison is reliable because _AdjustFraction stores exactly 0.5 when it
                // snaps.
                if (fraction == 0.5)
                    return prefix + "midpoint";
                else if (exact_fraction)
                    return prefix + "edge point";
                else
                    return prefix + "edge";
            }

            public override AffineSubspace GetSubspace()
            {
                // A fixed fraction pins the point; otherwise the subspace is the infinite line
                // through p1 with unit direction toward p2.
                if (exact_fraction)
                    return new AffineSpace.SinglePoint(GetPoint());
                else
                    return new AffineSpace.Line(p1, (p2 - p1).normalized);
            }

            private void _AdjustFraction (double new_fraction)
            {
                // A fraction within 1e-5 of the middle snaps to exactly 0.5 and fixes the point,
                // so later Adjust calls leave it at the midpoint.
                if (Math.Abs(new_fraction - 0.5) < EPSILON)
                {
                    fraction = 0.5;
                    exact_fraction = true;
                }
                else
                    fraction = new_fraction;
            }

            public override void Adjust(Vector3d target)
            {
                if (!exact_fraction) {
                    var u = p2 - p1;
                    // Projects target onto the line as a fraction of the edge. Example: p1 =
                    // (0,0,0), p2 = (2,0,0), target = (1.5,3,0) gives u = (2,0,0), dot 3 over 4,
                    // fraction 0.75; a target at x = 5 gives 2.5, clamped to 1.
                    double new_fraction = Vector3d.Dot(u, target - p1) / Vector3d.Dot(u, u);
                    if (new_fraction < 0)
                        new_fraction = 0;
                    else if (new_fraction > 1)
                        new_fraction = 1;
                    _AdjustFraction(new_fraction);
                }
            }

            public override bool IsDirectlyEditable()
            {
                return true;
            }

            /// <summary>
            /// Drawn with a thickness of 0.005 in the material for the given color.
            /// </summary>
            public override void Flash(Color color) { ToolBase.OverlayEdge(p1, p2, GetMaterial(color), 0.005f); }

            public override void FlashSelection(ref InstancedSelection instanced)
            {
                // The first edge flashed in a batch creates the instanced edge overlay; later
                // edges are added to the same overlay.
                if (instanced.oi_edges == null) {
                    var selection = SceneLoader.Get<Selection>();
                    var mtl = GetSelectedEdgeMaterial(instanced.color);
                    instanced.oi_edges = ToolBase.OverlayInstanced<O_InstancedThickEdges>(
                        selection.instancedThickEdgesPrefab, mtl, false);
                }
                instanced.oi_edges.Add(p1, p2);
            }

            public override IEnumerable<Vector3d> EnumVertices()
            {
                yield return p1;
                yield return p2;
            }

            public SymEdge AsEdge() { return new SymEdge(p1, p2); }
            public override IEnumerable<SymEdge> EnumEdges()
            {
                yield return AsEdge();
            }

            /// <summary>
            /// Returns a new list holding this very instance, so changes to the entry change this
            /// selection.
            /// </summary>
            public override List<SelectAlongEdge> FindEdges()
            {
                List<SelectAlongEdge> lst = new List<SelectAlongEdge>();
                lst.Add(this);
                return lst;
            }

            public override bool SameAs(Select other)
            {
                if (!(other is SelectAlongEdge))
                    return false;

                // Equal if both endpoints match within EPSILON in the same order or swapped;
                // fraction is not compared, so any two points on one edge are the same item.
                if (Vector3d.Distance2(((SelectAlongEdge)other).p1, p1) < EPSILON * EPSILON &&
                    Vector3d.Distance2(((SelectAlongEdge)other).p2, p2) < EPSILON * EPSILON)
                        return true;

                if (Vector3d.Distance2(((SelectAlongEdge)other).p1, p2) < EPSILON * EPSILON &&
                    Vector3d.Distance2(((SelectAlongEdge)other).p2, p1) < EPSILON * EPSILON)
                        return true;

                return false;
            }

            public override bool ContainsPoint(Vector3d point)
            {
                // True for any point on the segment within EPSILON, endpoints included.
                return point.IsBetweenPoints(p1, p2, EPSILON);
            }

            public override void FlashHiddenEdges()
            {
                var opt_show_edges = Dialog.SettingsRendering.GetOptionShowEdges();

                // When edges are not shown, the edge is drawn as a hidden edge; otherwise it is
                // drawn in black.
                if (!opt_show_edges)
                    ToolBase.OverlayHiddenEdge(p1, p2);
                else {
                    var mat = Selection.GetMaterial(Color.black);
                    ToolBase.OverlayEdge(p1, p2, mat);
                }
            }

            public override int GetSnatchIcon(ref Quaternion rotation)
            {
                // Points the icon along p1 to p2 in world direction, cast to float.
                rotation = Quaternion.LookRotation((Vector3)(p2 - p1));
                return fraction == 0.5 ? SN_MIDPOINT : SN_EDGE;
            }

            public override void PushUpdate(List<int> id_list, List<Vector3d> v)
            {
                // Only the two endpoints are appended; no entity id is added.
                v.Add(p1);
                v.Add(p2);
            }
        };

        /// <summary>
        /// A point on a face plane. With face_center set the point is fixed; otherwise Adjust
        /// projects targets onto the plane. face may be null, in which case it has no vertices,
        /// edges or editing.
        /// </summary>
        public class SelectOnFace : Select
        {
            public FaceDefinition face;
            public FaceGeometry fgeom;
            public Plane plane;
            public Vector3d position;
            public bool face_center;

            public override Vector3d GetPoint() { return position; }

            public override AffineSubspace GetSubspace()
            {
                if (face_center)
                    return new AffineSpace.SinglePoint(GetPoint());
                else
                    return plane;
            }

            public override string _GetText(string prefix = "")
            {
                if (face_center)
                    return prefix + "face center";
                else
                    return prefix + "face";
            }

            public override IEnumerable<Vector3d> EnumVertices()
            {
                // Empty when no face is attached, so callers need not check face themselves.
                if (face != null)
                    return face.EnumVertices();
                else
                    return Array.Empty<Vector3d>();
            }

            public override IEnumerable<SymEdge> EnumEdges()
            {
                if (face != null)
                    return face.EnumEdges();
                else
                    return Array.Empty<SymEdge>();
            }

            public override List<AbstractGeometry> GetAbstractGeometries(bool other_groups_ok)
            {
                /* Note that the test works even if the face is a subface,
                 * because 'face' will be the real face in this case; the
                 * subface is recomputed on-the-fly.
                 */
                if (fgeom != null) {
                    // A new one-element list on every call.
                    var res = new List<AbstractGeometry>();
                    res.Add(fgeom);
                    return res;
                }
                return null;
            }

            public override void Adjust(Vector3d target)
            {
                // Projection onto the infinite plane, so the point may leave the face polygon.
                if (!face_center)
                    position = plane.ProjectPointInside(target);
            }

            public override bool IsDirectlyEditable()
            {
                return (face != null);
            }

            public override void Flash(Color color)
            {
                if (face != null)
                    FlashOrthogonalFace(face, color);
            }

            public static void FlashOrthogonalFace(FaceDefinition face, Color color)
            {
                // Both materials come from the per-color caches, so repeated flashes in one color
                // reuse the same pair.
                var tint = Selection.MaterialCaches.tint.Get(color);
                var outline = Selection.MaterialCaches.outline.Get(color);
                ToolBase.OverlayGeneralPolygon(face, tint, outline, 0);
            }

            public override void FlashSelection(ref InstancedSelection instanced)
            {
                // The first face flashed in a batch creates the instanced face overlay; later
                // faces are added to it.
                if (instanced.oi_selfaces == null) {
                    var selection = SceneLoader.Get<Selection>();
                    var mtl = GetSelectedFaceMaterial(instanced.color);
                    instanced.oi_selfaces = ToolBase.OverlayInstanced<O_InstancedSelFaces>(
                        selection.instancedSelFacesPrefab, mtl, false);
                }
                Debug.Assert(face != null);
                ToolBase.OverlayFace(instanced.oi_selfaces, face);
            }

            public override bool SameAs(Select other)
            {
                // Identity of the FaceDefinition reference, not geometric equality; two selections
                // without a face never match.
                return ((other is SelectOnFace) && face != null && face == ((SelectOnFace)other).face);
            }

            public override bool ContainsPoint(Vector3d point)
            {
                // The point must lie within EPSILON of the plane and inside the face polygon.
                return face != null &&
                       plane.AbsoluteDistanceToPoint(point) < EPSILON &&
                       face.PointInsideFace(point);
            }

            public override int GetSnatchIcon(ref Quaternion rotation)
            {
                // Orients the icon along the face normal from fgeom's local plane, so fgeom is
                // read here.
                rotation = Quaternion.LookRotation((Vector3)fgeom.GetLocalPlane().normal);
                return face_center ? SN_FACE_CENTER : SN_FACE;
            }

            public override void PushUpdate(List<int> id_list, List<Vector3d> v)
            {
                // An entity id of 0 is not pushed.
                if (face != null && face.entity_id != 0)
                    id_list.Add(face.entity_id);
            }
        };

        /// <summary>
        /// A hit inside a group. item_select is the inner item in the group's own coordinates,
        /// ggeom the group hit, and topggeom the ancestor directly inside the active group, or null
        /// when outside any subgroup. Points cross between spaces through ggeom.matrix and
        /// ggeom.inverse.
        /// </summary>
        public class SelectGroup : Select
        {
            public Select item_select;
            public GroupGeometry ggeom;
            public GroupGeometry topggeom;
            public Vector3d? pickpoint;

            public override bool IsSubgroup(bool realgroup = false)
            {
                // With realgroup true, images no longer count as subgroups.
                return topggeom != null && (!realgroup || !topggeom.gdef.cdef.is_image);
            }

            public override bool IsLocked()
            {
                return topggeom != null && topggeom.gdef.locked;
            }

            public override bool IsLocked(ref string hint)
            {
                // Locking is read from topggeom only, not from the group actually hit.
                if (IsLocked()) {
                    if (topggeom.gdef.cdef.is_component_instance)
                        hint = "locked component";
                    else
                        hint = "locked group";
                    return true;
                }
                return false;
            }

            public override Vector3d GetPoint()
            {
                // Computed once and cached; Adjust clears the cache so the next call recomputes it
                // from the moved inner item.
                if (pickpoint == null) {
                    Vector3d pt;
                    if (item_select != null)
                        pt = item_select.GetPoint();
                    else {
                        /* returns the center of the bounding box of the subgroup */
                        var model_ = SceneLoader.Get<Model>();
                        using (var read_access = model_.geometry.WaitReadAccess()) {
                            // Blocks until read access is granted, so the first GetPoint on a
                            // group without item_select can wait on the geometry.
                            pt = (Vector3d)read_access.ComputeBounds(ggeom.gdef.cdef).center;
                        }
                    }
                    // The inner point or bounds center is in group coordinates and is moved into
                    // the outer space through ggeom.matrix.
                    pickpoint = ggeom.matrix.MultiplyPoint(pt);
                }
                return pickpoint.Value;
            }

            public override string _GetText(string prefix = "")
            {
                // Text reflects the top group; an image or component nested deeper shows as the
                // kind of its top group.
                if (topggeom == null)
                    return prefix + "outside group";
                else if (topggeom.gdef.cdef.is_image)
                    return prefix + "image";
                else if (topggeom.gdef.cdef.is_component_instance)
                    return prefix + "component";
                else
                    return prefix + "group";
            }

            public override AffineSubspace GetSubspace()
            {
                // With no inner item, the whole group can move anywhere.
                if (item_select == null)
                    return WholeSpace.singleton;
                var sub = item_select.GetSubspace();
                // The inner subspace is defined in group coordinates, so it is moved into the
                // outer space with the same matrix as the point.
                return sub.Transform(ggeom.matrix);
            }

            public override void Adjust(Vector3d target)
            {
                // Targets arrive in outer coordinates and go back to group coordinates before the
                // inner Adjust; without an inner item the target is ignored.
                target = ggeom.inverse.MultiplyPoint(target);
                if (item_select != null) {
                    item_select.Adjust(target);
                    pickpoint = null;
                }
            }

            static NotAlignedBounds GetNABounds(Geometry.ReadAccess read_access,
                                                GroupGeometry topggeom,
                                                double expand)
            {
                // Bounds come from the top group's definition and are oriented by its rotated
                // matrix, then grown by expand.
                var bounds = read_access.ComputeBounds(topggeom.gdef.cdef);
                return new NotAlignedBounds(bounds, topggeom.GetRotatedGDefMatrix(), expand);
            }

            bool TryGetNABounds(double expand, out NotAlignedBounds nabounds)
            {
                if (topggeom != null) {
                    var model_ = SceneLoader.Get<Model>();
                    // With group frames on, the frames' stored bounds are used when available,
                    // skipping a read lock.
                    if (model_.frameAroundGroups)
                        if (StaticGroupFrames.TryGetNABounds(topggeom, out nabounds, (float)expand))
                            return true;

                    // Falls back to computing the bounds without waiting for the lock; fails when
                    // there is no top group or no read access right now.
                    using (var read_access = model_.geometry.TryReadAccess()) {
                        if (read_access != null) {
                            nabounds = GetNABounds(read_access, topggeom, expand);
                            return true;
                        }
                    }
                }
                nabounds = default;
                return false;
            }

            public static double GetTightFittingExpand()
            {
                var selection = SceneLoader.Get<Selection>();
                // A small fixed margin, 0.0006 scaled by the controller correction, so the box
                // sits just outside the group's faces.
                return selection.ScaleDistanceCtrl(0.0006);
            }

            public bool TryGetNABounds(out NotAlignedBounds nabounds)
            {
                return TryGetNABounds(GetTightFittingExpand(), out nabounds);
            }

            public override bool IsDirectlyEditable()
            {
                return (topggeom != null);
            }

            public override void Flash(Color color)
            {
                NotAlignedBounds nabounds;

                // Without bounds, only an item outside any subgroup still flashes itself, through
                // its inner item; a group whose bounds can't be read right now shows nothing.
                if (!TryGetNABounds(out nabounds)) {
                    /* No topggeom: point element not in any subgroup */
                    if (topggeom == null && item_select != null)
                        item_select.Flash(color);
                }
                else {
                    /* Flash the bounding box of the whole group that contains the point */
                    if (IsLocked())
                        color = LOCKED_GROUP_COLOR;
                    // Edges are drawn in the full color, then faces with alpha 0.4; locked groups
                    // use the locked color for both.
                    ToolBase.OverlayBoxEdges(nabounds, GetMaterial(color));
                    color.a = 0.4f;
                    ToolBase.OverlayBox(nabounds, GetMaterial(color), null);
                }
            }

            public override void FlashPossiblyInsideSubgroup(Color color)
            {
                var selectface = item_select as SelectOnFace;
                if (selectface != null && selectface.face != null) {
                    var tint = MaterialCaches.tint.Get(color);
                    var outline = MaterialCaches.outline.Get(color);
                    // The face is drawn under ggeom.matrix so its group coordinates land in the
                    // outer space.
                    ToolBase.OverlayFace(selectface.face, tint, outline, null, null, ggeom.matrix);
                }
                else {
                    var selectedge = item_select as SelectAlongEdge;
                    if (selectedge != null) {
                        var mtlmat = GetMaterial(color);
                        // Edge endpoints are moved into the outer space one by one and drawn with
                        // the same 0.005 thickness as SelectAlongEdge.Flash.
                        ToolBase.OverlayEdge(
                            ggeom.matrix.MultiplyPoint(selectedge.p1),
                            ggeom.matrix.MultiplyPoint(selectedge.p2),
                            mtlmat,
                            0.005f);
                    }
                }
            }

            public static Material GetMaterialForGroupSelection(Color color)
            {
                // Group boxes are shown at alpha 0.45, which is below 0.99 and so always takes the
                // transparent material.
                return GetMaterial(color.CustomizeAlpha(0.45f));
            }

            public override void FlashSelection(ref InstancedSelection instanced)
            {
                // The first group flashed in a batch creates the instanced box overlay; groups
                // whose bounds can't be read add nothing to it.
                if (instanced.oi_grpfaces == null) {
                    var selection = SceneLoader.Get<Selection>();
                    var mtl = GetMaterialForGroupSelection(instanced.color);
                    instanced.oi_grpfaces = ToolBase.OverlayInstanced<O_InstancedFaces>(
                        selection.instancedFacesPrefab, mtl, false);
                }
                NotAlignedBounds nabounds;
                if (TryGetNABounds(out nabounds))
                    ToolBase.OverlayBox(instanced.oi_grpfaces, nabounds);
            }

            public override bool SameAs(Select other)
            {
                // Two group selections match when they share the same top group, whatever inner
                // item or group was hit; a group outside any subgroup never matches.
                return other != null &&
                       other.IsSubgroup(false) &&
                       topggeom == ((SelectGroup)other).topggeom;
            }

            public override int GetSnatchIcon(ref Quaternion rotation)
            {
                int snatch;
                if (item_select != null) {
                    // The inner item's icon code is reused; only edge rotations need redoing,
                    // since they are computed from group-coordinate endpoints.
                    snatch = item_select.GetSnatchIcon(ref rotation);
                    if (item_select is SelectAlongEdge) {
                        /* For this case, the 'rotation' is given in group coordinates;
                         * fix that
                         */
                        var sae = (SelectAlongEdge)item_select;
                        var p1 = ggeom.matrix.MultiplyPoint(sae.p1);
                        var p2 = ggeom.matrix.MultiplyPoint(sae.p2);
                        rotation = Quaternion.LookRotation((Vector3)(p2 - p1));
                    }
                }
                else
                    snatch = SN_VOID;
                // Adds the group bit, so group hits always use snatchIconGroupPrefabs, even
                // without an inner item (64 | SN_VOID = 64).
                return snatch | _SN_IN_GROUP;
            }

            public override List<AbstractGeometry> GetAbstractGeometries(bool other_groups_ok)
            {
                // Returns geometries only when the caller accepts other groups, and then from the
                // inner item, in group coordinates.
                if (!other_groups_ok || item_select == null)
                    return null;
                return item_select.GetAbstractGeometries(true);
            }

            public override void PushUpdate(List<int> id_list, List<Vector3d> v)
            {
                // Pushes the top group's id, not the id of the group hit; an id of 0 is not
                // pushed.
                if (topggeom != null && topggeom.gdef.group_id != 0)
                    id_list.Add(topggeom.gdef.group_id);
            }
        };

        /// <summary>
        /// A free point in empty space: whole-space subspace, Adjust moves straight to the target,
        /// empty text, and SameAs inherited as false.
        /// </summary>
        public class SelectVoid : Select
        {
            public Vector3d position;

            public override Vector3d GetPoint() { return position; }
            public override string _GetText(string prefix = "") { return ""; }
            public override AffineSubspace GetSubspace() { return WholeSpace.singleton; }
            public override void Adjust(Vector3d target) { position = target; }
        };

        /* ----------------------------------------------------------------------- */

        /* Customization of ToolHandles */

        /* flags to ignore some objects:
         *
         * (note that the scale of these flags heavily depend on what other flags are given!
         *  for instance IGN_FACE | IGN_EDGE will ignore only *vertices*.  In practice it's
         *  better to use the flags ONLY_VERTEX, ONLY_EDGE, ONLY_FACE.)
         */
        public const int IGN_VERTEX = 1;
        /// <summary>
        /// Bits are combined with |; for example ONLY_EDGE = IGN_VERTEX | IGN_FACE = 5 and
        /// ONLY_FACE = 3.
        /// </summary>
        public const int IGN_EDGE   = 2;
        public const int IGN_FACE   = 4;
        public const int IGN_MIDPOINT = 8;

        /// <summary>
        /// ONLY_VERTEX works out to 6, the low part of Filter_Points above.
        /// </summary>
        public const int ONLY_VERTEX = IGN_EDGE | IGN_FACE;
        public const int ONLY_EDGE = IGN_VERTEX | IGN_FACE;
        public const int ONLY_FACE = IGN_VERTEX | IGN_EDGE;

        public const int ACCEPT_REFERENTIAL = 16;
        /// <summary>
        /// ACCEPT_* bits start at 16, above every IGN_* bit from 1 to 8, so both kinds can share
        /// one mask.
        /// </summary>
        public const int ACCEPT_SUBGROUP = 32;
        public const int ACCEPT_ANYGROUP = 64;
        public const int ACCEPT_SECTIONPLANE = 128;

        /// <summary>
        /// 256 and the later bits continue the same mask; Filter_GroupsVertices combines 256 and
        /// 512 with ACCEPT_SUBGROUP.
        /// </summary>
        public const int IGN_VERTEX_ALONE = 256;
        /*realgroups frames (black frames) no accepted at all*/
        public const int _ACCEPT_SUBGROUP_FRAME = 512; 

        /// <summary>
        /// The last two flags take the next free bits, 1024 and 2048, so no two flags overlap.
        /// </summary>
        public const int IGN_HIDDEN_EDGE = 1024;
        public const int IGN_FACE_IN_CURRENT_GROUP = 2048;
    }
}

/*
 * Holds the scene model's groups, component definitions and their cached bounds, and gives the
 * main thread locked access to them and to a BVH tree. A GroupDefinition places a
 * ComponentDefinition with a matrix, a material and optional animation, and it stores dynamic
 * component attributes as a flat key/value array. ComponentDefinitions nest through subgroups and
 * are shared through the cdef field. Geometry owns the id-to-definition registry, the top group,
 * the current group and two reader-writer locks. The Th_ methods change the registry, while
 * ReadAccess and BVHAccess objects are handed out under read locks that their Dispose releases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;


namespace VRSketch4
{
    public class GroupDefinition
    {
        public int group_id;
        public bool _seen_flag;
        public bool locked;
        public bool no_casts_shadows;
        public bool no_receives_shadows;
        
        /// <summary>
        /// Transform of this group in its parent; RotateMatrixBy builds on it, and the bounds code
        /// uses it to place a child's bounds in its parent.
        /// </summary>
        public Matrix4x4d original_matrix;
        public SourceMaterial material;
        public ComponentDefinition cdef;
        
        public GroupDefinition.Animation animation;

        /// <summary>
        /// Flat array with keys at even indices and values at odd ones; the dictionary is a lazily
        /// built cache of the unstarred pairs, dropped whenever the array is replaced.
        /// </summary>
        private string[] dyn_comp_attrs;
        private Dictionary<string, string> dyn_comp_attrs_dict;

        public int group_layer = -1;

        public GroupDefinition() { }

        /// <summary>
        /// Shallow copy: material, cdef, animation, the attribute array and its cached dictionary
        /// are shared with the source, not duplicated; _seen_flag is not copied and starts false.
        /// </summary>
        public GroupDefinition(GroupDefinition org)
        {
            this.group_id      = org.group_id;
            this.original_matrix = org.original_matrix;
            this.material = org.material;
            this.cdef     = org.cdef;
            this.animation  = org.animation;
            this.dyn_comp_attrs = org.dyn_comp_attrs;
            this.dyn_comp_attrs_dict = org.dyn_comp_attrs_dict;
            this.group_layer  = org.group_layer;
            this.locked       = org.locked;
            this.no_casts_shadows = org.no_casts_shadows;
            this.no_receives_shadows = org.no_receives_shadows;
        }

        
        /// <summary>
        /// The angle goes to Math.Sin/Cos, so it is in radians; the three vectors passed to
        /// GetMatrixFrom3x3 leave Y unchanged and mix X and Z, and the result is post-multiplied
        /// onto original_matrix. For angle = π/2, sin = 1 and cos = 0, giving (0,0,-1), (0,1,0),
        /// (1,0,0).
        /// </summary>
        public Matrix4x4d RotateMatrixBy(float angle) {
            // Exactly zero skips building and multiplying the rotation and returns original_matrix
            // itself.
            if (angle == 0f)
                return this.original_matrix;
            
            double sinAngle = Math.Sin(angle);
            double cosAngle = Math.Cos(angle);
            var m = Matrix4x4d.GetMatrixFrom3x3(new Vector3d(cosAngle, 0, -sinAngle),
                new Vector3d(0, 1, 0),
                new Vector3d(sinAngle, 0, cosAngle));
            return this.original_matrix * m;
        }
        
        /// <summary>
        /// Clearing the cache first makes the next TryGetDynCompAttributes rebuild from the new
        /// array.
        /// </summary>
        public void SetAllDynCompAttrs(string[] attrs) {
            this.dyn_comp_attrs_dict = null;
            this.dyn_comp_attrs = attrs;
        }

        /// <summary>
        /// Returns false only when no attribute array has been set. Later duplicate keys overwrite
        /// earlier ones, for example ["a","1","*b","2","a","3"] gives {a:"3"}. The built dictionary
        /// is cached and handed out as the same instance on later calls.
        /// </summary>
        public bool TryGetDynCompAttributes(
            out Dictionary<string, string> dict)
        {
            dict = this.dyn_comp_attrs_dict;

            if (this.dyn_comp_attrs != null && dict == null) {
                dict = new Dictionary<string, string>();
                // Starting at 1 and stepping by 2 reads the key at i-1 and the value at i, so a
                // trailing key without a value is ignored.
                for (int i = 1; i < this.dyn_comp_attrs.Length; i += 2) {
                    string key = this.dyn_comp_attrs[i - 1];
                    // Skip all keys starting with '*' for now, because they are
                    // handled in EnumStarredDynComp()
                    if (!key.StartsWith("*"))
                        dict[key] = this.dyn_comp_attrs[i];
                }
                this.dyn_comp_attrs_dict = dict;
            }

            return dict != null;
        }

        /// <summary>
        /// One line of a starred group; extra_ident is the number of '*' beyond the leading three,
        /// so "***a" gives 0 and "*****c" gives 2.
        /// </summary>
        public struct DynBoxItem {
            public int extra_ident;
            public string key;
            public string value;
        }

        /// <summary>
        /// A key starting with exactly two '*' opens a group named by the rest of the key; the
        /// pairs right after it whose keys start with "***" become its items, and the first other
        /// key ends it. Keys with no or one '*' are skipped. Example: ["**box","", "***a","x",
        /// "****b","y", "k","v"] yields ("box", [{0,"a","x"}, {1,"b","y"}]).
        /// </summary>
        public IEnumerable<KeyValuePair<string, List<DynBoxItem>>>
            EnumStarredDynComp()
        {
            if (this.dyn_comp_attrs != null) {
                // i is advanced inside the body, and the inner loop also moves it past consumed
                // sub-entries; a "***" key met by this outer loop is skipped because it also
                // starts with "**".
                for (int i = 1; i < this.dyn_comp_attrs.Length; ) {
                    string key = this.dyn_comp_attrs[i - 1];
                    string value = this.dyn_comp_attrs[i];
                    i += 2;
                    if (key.StartsWith("**") && !key.StartsWith("***")) {
                        key = key.Substring(2);
                        var lst = new List<DynBoxItem>();
                        // The group's own value becomes a first item with empty key and indent 0,
                        // but only when it has non-whitespace text.
                        if (!string.IsNullOrWhiteSpace(value))
                            lst.Add(new DynBoxItem { key="", value=value });

                        while (i < this.dyn_comp_attrs.Length) {
                            string subkey = this.dyn_comp_attrs[i - 1];
                            string subvalue = this.dyn_comp_attrs[i];
                            if (!subkey.StartsWith("***"))
                                break;
                            i += 2;

                            // Counts the stars after the first three, then strips every leading
                            // '*': "*****c" stops at index 5, giving indent 2 and subkey "c".
                            int indent = 3; while (indent < subkey.Length && subkey[indent] == '*') indent++;
                            indent -= 3;   // 3 for "***"
                            subkey = subkey.Substring(indent + 3);

                            // A null value is turned into "" here, so the check below treats it
                            // like an empty string.
                            if (subvalue == null)
                                subvalue = "";

                            // When a deeper item follows an item whose value is "", that earlier
                            // item's value becomes null, which sets an entry with deeper items
                            // under it apart from an empty field. Because DynBoxItem is a struct,
                            // Last() returns a copy, so the entry is taken off and added back
                            // changed.
                            if (lst.Count > 0 && indent > lst.Last().extra_ident &&
                                    lst.Last().value == "") {
                                var item = lst.Pop();
                                item.value = null;
                                lst.Add(item);
                            }

                            lst.Add(new DynBoxItem { extra_ident=indent, key=subkey, value=subvalue });
                        }

                        // A group with no text and no sub-items still yields a single placeholder
                        // item (empty key, null value), so the list is never empty.
                        if (lst.Count == 0) {
                            lst.Add(new DynBoxItem { key="", value=null });
                        }

                        yield return new KeyValuePair<string, List<DynBoxItem>>(key, lst);
                    }
                }
            }
        }



        /// <summary>
        /// Plain data for one animated variable; in EVariable, Z is numbered before Y, and the
        /// values from RotFirst upward are the three rotations.
        /// </summary>
        public class Animation {
            public const GroupDefinition.Animation.EVariable RotFirst =
                GroupDefinition.Animation.EVariable.RotX;

            public enum EVariable { X = 0, Z = 1, Y = 2, RotX = 3, RotZ = 4, RotY = 5 }
            
            public EVariable variable;
            public double current;
            public double minimum;
            public double maximum;
            public float speed;
            public float ease_in = 0f;
            public float ease_out = 100f;
            public float[] sequence;
        }
    }

    
    /// <summary>
    /// Shared geometry content: its own faces and edges, texts and child GroupDefinitions keyed by
    /// int, plus cached bounds that ReadAccess fills in.
    /// </summary>
    public class ComponentDefinition
    {
        /// <summary>
        /// Null for definitions created without an id; such definitions are never stored in the
        /// Geometry registry.
        /// </summary>
        public int? cdef_id;
        public bool is_component_instance;
        public bool is_image;
        public bool always_facing_camera;

        public List<FaceEdgeDefinition> face_edge_definitions;
        internal object face_edge_definitions_version;
        public List<TextDefinition> text_definitions;
        public Dictionary<int, GroupDefinition> subgroups;
        
        public string cdef_name;
        public ComponentDefinitionReadyFlag _build_flag;

        /// <summary>
        /// Null means not yet computed; _bounds covers the children too, _this_level_bounds only
        /// this definition's own faces and edges.
        /// </summary>
        public Bounds? _bounds;
        public Bounds? _this_level_bounds;
        public Bounds? external_cdef_bounds = null;

        public HashSet<GroupGeometry> rendered_groups = new HashSet<GroupGeometry>();

        /// <summary>
        /// Resets only this definition's cache; a parent's _bounds that already includes it stays
        /// cached until it is cleared too.
        /// </summary>
        public void ClearGlobalBounds() {
            this._bounds = null;
        }

        public void ClearThisLevelBounds() {
            this._this_level_bounds = null;
        }
        
        /// <summary>
        /// Diagonal length of the external bounds, or 0 when none were set; a size of (3,4,0) gives
        /// 5.
        /// </summary>
        public float BoundsSizeEstimate() {
            float size = 0f;
            if(external_cdef_bounds != null)
                size = external_cdef_bounds.Value.size.magnitude;
            return size;
        }

        /// <summary>
        /// Expects index 0 as the minimum and index 1 as the maximum, converted to float Vector3; a
        /// null array leaves any earlier value in place.
        /// </summary>
        public void SetExternalCDefBounds(Vector3d[] bounds_estimate)
        {
            if (bounds_estimate != null) {
                var b = new Bounds();
                b.SetMinMax((Vector3)bounds_estimate[0], (Vector3)bounds_estimate[1]);
                external_cdef_bounds = b;
            }
        }
    }

    
    public class Geometry
    {
        // Constructor-defined variables that never change
        public readonly GeomBkgndThread bkgnd_thread;
        /// <summary>
        /// Ordered set of renderers; ChangedModelScale deactivates a leading run of them, and
        /// UpdateEdgeStyle pushes settings into each one.
        /// </summary>
        public readonly HugeSketch[] large_sketches;
        public readonly GroupGeometry topggeom;

        /// <summary>
        /// Number of leading large_sketches entries now deactivated; entries with a lower index are
        /// inactive.
        /// </summary>
        private int large_sketches_hidden = 0;
        
        // BVH tree for the geometry
        private readonly BVH.BVH bvh_tree;

        // If true, the textures are completely loaded
        public bool textures_complete;
        // If true, there is some Note text or some small text bitmap in the model
        public bool any_text_note;

        // Data structures about the currently loaded model

        // Maps ids to ComponentDefinitions
        private Dictionary<int, ComponentDefinition> component_definitions;

        // The set of cdef IDs that are always facing the camera.
        private HashSet<int> component_definitions_always_facing_camera;
        
        // During construction, the current group to which we add faces or components
        private GroupGeometry _current_ggeom;

        
        /// <summary>
        /// Taken for reading by every ReadAccess and BVHAccess holder; recursion is allowed, so the
        /// same thread may nest acquisitions.
        /// </summary>
        internal readonly ReaderWriterLockSlim _updates_rwlock =
                new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        
        /// <summary>
        /// Taken for reading by BVHAccess holders only, always before _updates_rwlock.
        /// </summary>
        internal readonly ReaderWriterLockSlim _bvhtree_rwlock =
                new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);


        /// <summary>
        /// The same two objects are returned by every acquisition, so each acquisition must be
        /// disposed exactly once to release its own read locks.
        /// </summary>
        private ReadAccess _read_access;
        private BVHAccess _bvh_access;

        /// <summary>
        /// Order matters: the registry must exist before id 0 is looked up, and the top group must
        /// exist before it becomes the current group. The access objects and the background thread
        /// need the BVH tree built first, and UpdateEdgeStyle then applies the current rendering
        /// settings to the large sketches.
        /// </summary>
        public Geometry(Model model, HugeSketch[] large_sketches) {
            this.large_sketches = large_sketches;
            bvh_tree = new BVH.BVH();
            component_definitions = new Dictionary<int, ComponentDefinition>();
            component_definitions_always_facing_camera = new HashSet<int>();

            // add a default group definition on top
            GroupDefinition top_gdef = new GroupDefinition() {
                group_id=0,
                cdef=Th_FindComponentDefinitionFromId(0, default(ComponentDefinitionReadyFlag)),
                original_matrix=Matrix4x4d.identity,
                material=model.materials.GetDefaultMaterial(),
            };
            // The top group uses the newly registered id-0 definition and starts active, since it
            // is the initial current group.
            this.topggeom = new GroupGeometry(this, top_gdef, Matrix4x4d.identity,
                                              model.materials.GetDefaultMaterial(), false, false);
            this.topggeom.is_active_self = true;
            this._current_ggeom = this.topggeom;

            _read_access = new ReadAccess() { _geometry=this };
            _bvh_access = new BVHAccess() { _geometry=this, _bvh_tree=bvh_tree, read_access=_read_access };

            // Set up the thread that updates BVH trees in the background
            this.bkgnd_thread = new GeomBkgndThread(this, this.bvh_tree);

            // default edge style
            this.UpdateEdgeStyle();
        }


        /// <summary>
        /// Get-or-create: an existing id returns the stored definition unchanged, ignoring
        /// build_flag. A new id creates and registers one, and a null id creates a new unregistered
        /// definition on every call.
        /// </summary>
        public ComponentDefinition Th_FindComponentDefinitionFromId(
                                    int? id, ComponentDefinitionReadyFlag build_flag) {
            ComponentDefinition cdef;
            if (!id.HasValue || !component_definitions.TryGetValue(id.Value, out cdef)) {
                cdef = new ComponentDefinition() { cdef_id=id, _build_flag=build_flag };
                if (id.HasValue)
                    component_definitions.Add(id.Value, cdef);
            }
            return cdef;
        }

        /// <summary>
        /// Removes the id from the registry and the always-facing set together; an unknown id is a
        /// no-op for both.
        /// </summary>
        public void Th_RemoveComponentDefinitionId(int id) {
            component_definitions.Remove(id);
            component_definitions_always_facing_camera.Remove(id);
        }
        
        /// <summary>
        /// Moves the current group back to the top before dropping every definition except the top
        /// one; ToList takes a snapshot because removing from a Dictionary during its own
        /// enumeration throws.
        /// </summary>
        public void Th_ClearGeometry() {
            // called from the background thread
            this._ChangeCurrentGroup(this.topggeom);
            var topcdef = this.topggeom.gdef.cdef;
            foreach (var kv in component_definitions.ToList()) {
                int id = kv.Key;
                var cdef = kv.Value;
                if (cdef != topcdef)
                    Th_RemoveComponentDefinitionId(id);
            }
        }

        /// <summary>
        /// Keeps the id set in step with the flag; a definition without an id only gets the flag.
        /// </summary>
        public void Th_SetAlwaysFacingCamera(ComponentDefinition cdef, bool value) {
            // Called from the background thread
            cdef.always_facing_camera = value;
            if (cdef.cdef_id.HasValue) {
                if (value)
                    component_definitions_always_facing_camera.Add(cdef.cdef_id.Value);
                else
                    component_definitions_always_facing_camera.Remove(cdef.cdef_id.Value);
            }
        }


        /// <summary>
        /// Handed out only by WaitReadAccess or TryReadAccess after a read lock on _updates_rwlock
        /// is taken; Dispose releases it, so use it in a using block.
        /// </summary>
        public class ReadAccess : IDisposable {
            // Main thread only

            internal Geometry _geometry;

            /// Current group, i.e. the top-level groups of all animations
            public GroupGeometry CurrentGroup() { return _geometry._current_ggeom; }
            public ComponentDefinition CurrentCDef() { return _geometry._current_ggeom.gdef.cdef; }
            

            /// <summary>
            /// Looks only at the current definition's own list, not its subgroups; the iterator
            /// runs lazily, so it must be consumed before the access is disposed.
            /// </summary>
            public IEnumerable<FaceDefinition> FindCurrentFacesWithIds(HashSet<int> ids) {
                /* Searches through the current defs of the current CDef for FaceDefinitions with one
                 * of the given entity_ids.  End up malfunctioning when the same cdef occurs several
                 * times below this one: it is unclear which subtree we are referring to.
                 */
                var cdef = this.CurrentCDef();
                if (cdef.face_edge_definitions != null) {
                    foreach (var fedef in cdef.face_edge_definitions)
                        if (fedef is FaceDefinition && ids.Contains(fedef.entity_id))
                            yield return (FaceDefinition)fedef;
                }
            }

            /// <summary>
            /// Returns false with an empty builder only when nothing is cached and there is no
            /// face/edge list; otherwise the builder holds this level's bounds, computed once and
            /// then reused.
            /// </summary>
            public bool TryComputeThisLevelBounds(ComponentDefinition cdef,
                    out BoundsBuilder builder)
            {
                // Calls to the underlying object should be multithread-safe.
                builder = new BoundsBuilder();
                if (cdef._this_level_bounds == null) {
                    if (cdef.face_edge_definitions == null)
                        return false;

                    // Go through all faces and edges
                    foreach (var fedef in cdef.face_edge_definitions)
                        fedef.AddBounds(ref builder);
                    // Save for the next call to this method
                    cdef._this_level_bounds = builder.GetBounds();
                }
                else
                    builder.Add(cdef._this_level_bounds.Value);

                return true;
            }

            /// <summary>
            /// Recursive and cached per definition. Each child's full bounds are placed with its
            /// original_matrix before being merged. When a definition has no own face/edge list and
            /// no cached level bounds, it returns at once without visiting subgroups or caching.
            /// </summary>
            public Bounds ComputeBounds(ComponentDefinition cdef)
            {
                // Return bounds for the given cdef, including its children
                if (cdef._bounds != null)
                    return cdef._bounds.Value;

                BoundsBuilder builder;
                if (!this.TryComputeThisLevelBounds(cdef, out builder))
                    return builder.GetBounds();

                // Now go through the children, too
                if (cdef.subgroups != null) {
                    foreach (GroupDefinition sub_gdef in cdef.subgroups.Values) {
                        Bounds bounds = this.ComputeBounds(sub_gdef.cdef);
                        builder.Add(new NotAlignedBounds(
                            bounds,
                            sub_gdef.original_matrix, 0d));
                    }
                }

                // Save for the next call to this method
                cdef._bounds = builder.GetBounds();
                return (Bounds)cdef._bounds;
            }

            /// <summary>
            /// Unlike ComputeBounds, this level's vertices are transformed one by one and nothing
            /// is cached; children reuse ComputeBounds and then align their transformed boxes.
            /// </summary>
            public Bounds GetLocalBoundsTransformed(ComponentDefinition cdef, Matrix4x4 matrix)
            {
                /* Return bounds for the cdef, did after applying 'matrix' to it, but
                 * aligned to the local axes.  Every point in the returned bounds is thus
                 * of the form matrix.MultiplyPoint(local_vector), where local_vector has
                 * its three coordinates within the original cdef's "aligned bounds"
                 * (Bounds of ComputeBounds()).
                 */
                var builder = new BoundsBuilder();

                // Children
                if (cdef.subgroups != null) {
                    foreach (GroupDefinition sub_gdef in cdef.subgroups.Values) {
                        Bounds bounds = this.ComputeBounds(sub_gdef.cdef);
                        builder.Add(new NotAlignedBounds(
                            bounds,
                            matrix * (Matrix4x4)sub_gdef.original_matrix).AlignedBounds());
                    }
                }

                // This level
                if (cdef.face_edge_definitions != null) {
                    foreach (FaceEdgeDefinition fed in cdef.face_edge_definitions) {
                        foreach (Vector3d p in fed.EnumVertices())
                            builder.Add(matrix.MultiplyPoint((Vector3)p));
                    }
                }

                return builder.GetBounds();
            }
            

            /// <summary>
            /// Lazily skips ids no longer present in the registry.
            /// </summary>
            public IEnumerable<ComponentDefinition> ComponentsAlwaysFacingCamera() {
                foreach (int cdef_id in this._geometry.component_definitions_always_facing_camera) {
                    ComponentDefinition cdef;
                    if (this._geometry.component_definitions.TryGetValue(cdef_id, out cdef))
                        yield return cdef;
                }
            }


            /// <summary>
            /// Releases only the updates lock, matching the single lock taken by WaitReadAccess and
            /// TryReadAccess.
            /// </summary>
            public void Dispose() {
                this._geometry._updates_rwlock.ExitReadLock();
            }


            /// <summary>
            /// Walks parent links from the current group up to the root; a definition with a null
            /// id never matches.
            /// </summary>
            public bool CurrentPathContainsCDefId(int id) {
                for (GroupGeometry ggeom = CurrentGroup(); ggeom != null; ggeom = ggeom.parent) {
                    if (ggeom.gdef.cdef.cdef_id == id)
                        return true;
                }
                return false;
            }
        }


        /// <summary>
        /// Blocks until the read lock is granted.
        /// </summary>
        public ReadAccess WaitReadAccess() {
            // This tries to get a read lock until it succeeds; it is normally very quick to
            // get one, unless the Background thread is currently updating the structures.

            this._updates_rwlock.EnterReadLock();
            return this._read_access;
        }

        /// <summary>
        /// A zero timeout makes this return at once; a non-null result must be disposed.
        /// </summary>
        public ReadAccess TryReadAccess() {
            // This attempts to get a read lock; if the background thread is at that point
            // updating the structures, then this call fails and returns null.  Otherwise
            // it returns the lock.
            if (this._updates_rwlock.TryEnterReadLock(0))
                return this._read_access;
            return null;
        }


        /// <summary>
        /// Handed out by WaitBVHAccess or TryBVHAccess with read locks on both the BVH and updates
        /// locks; Dispose releases both.
        /// </summary>
        public class BVHAccess : IDisposable {
            // Main thread only
            // This is the BVH tree
            
            internal Geometry _geometry;
            internal BVH.BVH _bvh_tree;
            public ReadAccess read_access;

            /// <summary>
            /// An empty tree gives default(Bounds), with zero center and size.
            /// </summary>
            public Bounds GetBoundsOrZero() {
                var bbox = this._bvh_tree.GetBounds();
                if (bbox == null)
                    return default(Bounds);
                return (Bounds)bbox.Value;
            }

            public BVH.BVHNodeBase Locate(float distance_max, BVH.BVH.DistanceToNode locator) {
                // BVH call
                return this._bvh_tree.Locate(distance_max, locator);
            }
            public void LocateSelect(BVH.BVH.SelectNode locator) {
                // BVH call
                this._bvh_tree.LocateSelect(locator);
            }
            public void LocateSelect(BVH.BVH.SelectNodeInterruptible locator) {
                // BVH call
                this._bvh_tree.LocateSelect(locator);
            }


            /// <summary>
            /// One box around all points, padded by 1e-5 on each axis, gives a quick reject for
            /// inner nodes. A tiny box per point then keeps only nodes near at least one point. A
            /// leaf geometry's definition is collected when its group is the active one.
            /// </summary>
            public List<FaceEdgeDefinition> AllCurrentFacesAndEdgesNear(List<Vector3d> near_points) {
                /* Return all visible face and edge definitions near the given points.
                */
                var result = new List<FaceEdgeDefinition>();
                // Without points there is nothing to build a box around.
                if (near_points.Count == 0)
                    return result;
                Vector3 eps = 0.00001f * Vector3.one;
                var bbox_builder = new BVH.BBoxBuilder();
                foreach (var p in near_points)
                    bbox_builder.Add((Vector3)p);
                var bbox = bbox_builder.GetBBox(eps);
                var bbox_pts = new BVH.BBox[near_points.Count];
                for (int i = 0; i < bbox_pts.Length; i++)
                    bbox_pts[i] = new BVH.BBox((Vector3)near_points[i] - eps, (Vector3)near_points[i] + eps);

                this.LocateSelect(delegate (BVH.BVHNodeBase node_base) {
                    var idef = node_base as AbstractGeometry;
                    if (idef != null) {
                        if (idef.group_geom.is_active_self)
                            result.Add(idef.GetFaceEdgeDefinition());
                        return false;
                    }
                    if (!node_base.bbox.Touches(bbox))
                        return false;

                    for (int i = 0; i < bbox_pts.Length; i++)
                        if (node_base.bbox.Touches(bbox_pts[i]))
                            return true;
                    return false;
                });

                return result;
            }

            /// <summary>
            /// Searches only near edge.v1 and accepts a stored edge in either direction; on success
            /// the ref argument is replaced by the stored edge, so v1 and v2 may come back swapped.
            /// </summary>
            public bool TryFindExactEdge(ref SymEdge edge) {
                Vector3d eps = Vector3d.one * 0.00001;
                var eps_bbox = new BVH.BBox((Vector3)(edge.v1 - eps), (Vector3)(edge.v1 + eps));
                SymEdge input_edge = edge;
                SymEdge? result_edge = null;

                bool? SelectOneNode(BVH.BVHNodeBase node_base) {
                    var idef = node_base as AbstractGeometry;
                    if (idef != null) {
                        if (!idef.group_geom.is_active_self)
                            return false;

                        foreach (var pair in idef.GetFaceEdgeDefinition().EnumEdges()) {
                            if (Vector3d.Distance2(pair.v1, input_edge.v1) < 1e-5 && Vector3d.Distance2(pair.v2, input_edge.v2) < 1e-5 ||
                                    Vector3d.Distance2(pair.v1, input_edge.v2) < 1e-5 && Vector3d.Distance2(pair.v2, input_edge.v1) < 1e-5) {
                                // found the exact edge
                                result_edge = pair;
                                // Null is the third answer the interruptible selector allows; it
                                // is given only when the edge has been found.
                                return null;
                            }
                        }
                        return false;
                    }
                    return node_base.bbox.Touches(eps_bbox);
                }

                this.LocateSelect(new BVH.BVH.SelectNodeInterruptible(SelectOneNode));
                if (result_edge.HasValue) {
                    edge = result_edge.Value;
                    return true;
                }
                return false;
            }

            public void Dispose() {
                this._geometry._updates_rwlock.ExitReadLock();
                this._geometry._bvhtree_rwlock.ExitReadLock();
            }
        }


        /// <summary>
        /// Locks are taken in the same order as WaitBVHAccess, bvh then updates. If the second
        /// fails, the first is released, so a false return leaves nothing held.
        /// </summary>
        public bool TryBVHAccess(out BVHAccess bvh_access)
        {
            /* This attempts to get a read lock; if the background thread is at that point
            * updating the structures, then this call fails and returns false.  Otherwise
            * it returns the lock.
            */
            if (this._bvhtree_rwlock.TryEnterReadLock(0)) {
                if (this._updates_rwlock.TryEnterReadLock(0)) {
                    bvh_access = this._bvh_access;
                    return true;
                }
                this._bvhtree_rwlock.ExitReadLock();
            }
            bvh_access = null;
            return false;
        }

        public BVHAccess WaitBVHAccess() {
            this._bvhtree_rwlock.EnterReadLock();
            this._updates_rwlock.EnterReadLock();
            return this._bvh_access;
        }
        
        /// <summary>
        /// No locks are taken here, so this object must not be disposed: ExitReadLock on a lock
        /// that is not held throws.
        /// </summary>
        public BVHAccess UnsynchronizedBVHAccess {
            get {
                /* This can be used if you are absolutely sure that the .Build() of the
                 * background thread is finished. */
                return this._bvh_access;
            }
        }
        
        public bool CurrentGroupIsTopLevel() {
            return _current_ggeom == topggeom;
        }

        /// <summary>
        /// With groups top → A → B and B current, B's parent is A rather than top, so this is true.
        /// </summary>
        public bool CurrentGroupIsMoreThanOneLevelDeep() {
            return _current_ggeom != topggeom && _current_ggeom.parent != topggeom;
        }

        public bool CurrentGroupIsComponent() {
            return _current_ggeom.gdef.cdef.is_component_instance;
        }

        /// <summary>
        /// Moves the single active flag to the new group; passing the current group leaves it
        /// active.
        /// </summary>
        internal void _ChangeCurrentGroup(GroupGeometry new_ggeom) {
            this._current_ggeom.is_active_self = false;
            new_ggeom.is_active_self = true;
            this._current_ggeom = new_ggeom;
        }
        
        /// <summary>
        /// The pair is (extra faces, faces): shown edges in Standalone style give (-1 - backface
        /// option, 2), and OnFace gives (w, w+1), for example w = 1.5 gives (1.5, 2.5). Hidden
        /// edges, or any other style, keep (0, 1).
        /// </summary>
        public void UpdateEdgeStyle() {
            bool high_quality = Dialog.SettingsRendering.HighQualitySetting;
            float ambient_light = Dialog.SettingsRendering.AmbientLightPercentageSetting / 100f;
            bool write_depth = Dialog.SettingsRendering.AmbientOcclusionPercentageSetting > 0;

            // edge drawing mode
            float edges_width_for_extra_faces = 0f;
            float edges_width_for_faces = 1f;

            if (Dialog.SettingsRendering.GetOptionShowEdges()) {
                switch (Dialog.SettingsRendering.GetOptionEdgeStyle()) {
                case Dialog.SettingsRendering.EEdgeStyle.Standalone:
                    edges_width_for_extra_faces =
                        -1f - Dialog.SettingsRendering.GetOptionEdgeBackfaces();
                    edges_width_for_faces = 2f;
                    break;

                case Dialog.SettingsRendering.EEdgeStyle.OnFace:
                    edges_width_for_extra_faces =
                        Dialog.SettingsRendering.GetOptionEdgeWidth();
                    edges_width_for_faces =
                        edges_width_for_extra_faces + 1f;
                    break;
                }
            }

            foreach (var cur in this.large_sketches) {
                cur.HighQuality = high_quality;
                cur.EdgesWidth = (edges_width_for_extra_faces, edges_width_for_faces);
                cur.SetGlobalAmbientLight(ambient_light);
                cur.WriteMCameraDepthTexture0 = write_depth;
            }
        }

        /// <summary>
        /// Level = (int)(0.85 - log2(scale)), clamped to the array's range: scale 1 gives 0, 0.5
        /// gives 1, and 0.25 gives 2, so the two leading sketches are hidden.
        /// </summary>
        public void ChangedModelScale() {
            // called when scaling the model
            float model_scale = SceneLoader.Get<Model>().transform.localScale.y;
            int visibility_level = 0;
            visibility_level = (int)(0.85f - Mathf.Log(model_scale, 2f));
            if (visibility_level < 0)
                visibility_level = 0;
            else if (visibility_level > this.large_sketches.Length - 1)
                visibility_level = this.large_sketches.Length - 1;

            if (this.large_sketches_hidden == visibility_level)
                return;

            // Hides entries from the front while the hidden count is below the target, keeping the
            // hidden entries a leading run.
            while (this.large_sketches_hidden < visibility_level)
                this.large_sketches[this.large_sketches_hidden++].gameObject.SetActive(false);

            // Reactivates from the end of the hidden run backwards until the count matches the
            // target.
            while (this.large_sketches_hidden > visibility_level) {
                this.large_sketches[this.large_sketches_hidden - 1].gameObject.SetActive(true);
                this.large_sketches_hidden -= 1;
            }
        }
    }
}

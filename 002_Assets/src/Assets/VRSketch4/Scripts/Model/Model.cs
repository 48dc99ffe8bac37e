/*
 * Holds the loaded sketch model: its top-level transform in the world, the axes referential,
 * layers, scenes, rendering settings for sun, shadows and fog, and a family of nested teleport
 * classes that move the model while the view is faded to black. SetupEmptyModel resets all
 * per-model state, creates the HugeSketch instances and queues a TeleportingRemoveLargeSketch,
 * which destroys the previous sketch objects and fits the new model through SetOriginalScale and
 * ComputeTopLevelScale. Each teleport calls Start, which reserves a time slot in a static queue
 * shared by all teleport classes, so queued teleports run one after another in CoroTeleport.
 * Whether the warehouse or the outside tableau is shown is decided from the model's scale and
 * world bounds in WarehouseShouldBeVisible.
 */
using System;
using System.Collections.Generic;
using VRSketchCloud;
using UnityEngine;

namespace VRSketch4
{
    public class Model : MonoBehaviour
    {
        /// <summary>
        /// Prefab instantiated under this transform for each HugeSketch that SetupEmptyModel
        /// creates.
        /// </summary>
        public HugeSketch largeSketchPrefab;
        /// <summary>
        /// Null until the first SetupEmptyModel call; several methods below check for null before
        /// using it.
        /// </summary>
        public Geometry geometry { get; private set; }

        /// <summary>
        /// Model position computed by SetOriginalScale: the scaled box origin negated, plus the
        /// vertical post-adjustment.
        /// </summary>
        Vector3 toplevel_position;
        /// <summary>
        /// Scale that fits the model's bounding box into the display area. WarehouseShouldBeVisible
        /// divides the current localScale.y by it, so a ratio of 1 means the model is at its fitted
        /// size.
        /// </summary>
        float toplevel_scale = 1f;
        /// <summary>
        /// Maps referential coordinates to model coordinates. SetAxesTransform caches the inverse
        /// so PositionToReferential and VectorToReferential do not invert the matrix on every call.
        /// </summary>
        Matrix4x4d axes_transform, inv_axes_transform;

        public Materials materials { get; private set; }

        public GameObject referentialObject { get; private set; }

        public bool tutorial { get; private set; }

        /// <summary>
        /// Six vectors: entries 0 to 2 are the referential X, Y and Z axes in model space; entries
        /// 3 to 5 are the cross products Y×Z, Z×X and X×Y.
        /// </summary>
        public Vector3d[] axes { get; private set; }
        public Transform sun_light_transform { get; private set; }

        /// <summary>
        /// The double-precision matrix, its float copy and the float inverse are always set
        /// together by SetEditTransform.
        /// </summary>
        public Matrix4x4d edit_transform { get; private set; }
        public Matrix4x4 edit_transform_f { get; private set; }
        public Matrix4x4 edit_transform_f_inv { get; private set; }
        public string[] undo_history { get; private set; }
        /// <summary>
        /// Kept within 0 to undo_history.Length by SetUndoHistory.
        /// </summary>
        public int undone_operations { get; private set; }
        public bool can_paste { get; set; }

        public List<Scene> all_scenes { get; private set; }

        public Layer[] all_layers { get; set; }
        public bool cloud_layers { get; set; }

        public List<ExternalComponent> all_external_components { get; private set; }

        /// <summary>
        /// Zero means the model is fitted automatically by SetOriginalScale and the tableau follows
        /// its bounds. A nonzero value places the model at that scale, and CoroTeleport then forces
        /// the Outside tableau.
        /// </summary>
        public float initial_scale { get; private set; }
        public LengthFormat length_format { get; private set; }
        public FogInfo linear_fog_info { get; private set; }


        /// <summary>
        /// The initial rotation is taken from the scene's directional light in Awake. The current
        /// one is used only in the warehouse, and SetCurrentFixedSunDirection(null) restores the
        /// initial one.
        /// </summary>
        private Quaternion initial_fixed_sun_rotation, current_fixed_sun_rotation;

        /// <summary>
        /// Runs before Start, so the sun transform and its rotation already exist when Start passes
        /// current_fixed_sun_rotation to the rendering settings.
        /// </summary>
        void Awake()
        {
            sun_light_transform = SceneLoader.FindObjectByName("Static Lighting/Directional Light").transform;
            initial_fixed_sun_rotation = sun_light_transform.rotation;
            current_fixed_sun_rotation = initial_fixed_sun_rotation;
        }

        /// <summary>
        /// allowed_actions is created here with _AA_COUNT entries, all false, so SetConfig must not
        /// run before Start.
        /// </summary>
        void Start()
        {
            materials = SceneLoader.Get<Materials>();
            referentialObject = SceneLoader.FindObjectByName("Model/Referential");
            allowed_actions = new bool[_AA_COUNT];

            referentialObject.SetActive(false);
            Dialog.SettingsRendering.SetupSunDirection(current_fixed_sun_rotation);
            SetShadowProjectionMode();
            ChangeHoleInGround();
        }

        /// <summary>
        /// World-space limits: any part of the model outside x and z in [-3, 3] or y in [-1.5, 3]
        /// makes the warehouse go away. MAX_XZ_IN_WAREHOUSE also serves as the largest zoom factor
        /// at which the warehouse is kept.
        /// </summary>
        const float MAX_XZ_IN_WAREHOUSE = 3f;
        const float MAX_Y_IN_WAREHOUSE = 3f;
        const float MIN_Y_IN_WAREHOUSE = -1.5f;

        /// <summary>
        /// Example: with toplevel_scale 0.25 and localScale.y 1.0 the factor is 4, which is above
        /// 3, so the result is false. y_min is only used in the upright branch, and its default is
        /// -3 mm.
        /// </summary>
        bool WarehouseShouldBeVisible(float? y_min = null)
        {
            var scale_factor = transform.localScale.y / toplevel_scale;
            if (scale_factor > MAX_XZ_IN_WAREHOUSE)
                return false;

            // The model's up axis is within about 26 degrees of world up here, so only its origin
            // height is compared instead of computing bounds.
            if (transform.up.y > 0.9f)   // if the transform is close to aligned up
                return transform.position.y > (y_min ?? -0.003f);

            // else compute world bounds
            return GetWorldBoundsIncludingY0().min.y > -0.003f;
        }

        /// <summary>
        /// Any bounds coordinate outside the warehouse box queues a half-second-fade teleport. The
        /// teleport's Confirm checks the tableau again when it actually runs.
        /// </summary>
        public void WarehouseDisappearsIfHighlyOutOfBounds()
        {
            if (TableauChanger.currentTableau == TableauChanger.Tableau.Warehouse)
            {
                var bounds = GetWorldBoundsIncludingY0();
                var min = bounds.min;
                var max = bounds.max;

                if (min.x < -MAX_XZ_IN_WAREHOUSE || max.x > MAX_XZ_IN_WAREHOUSE
                    || min.y < MIN_Y_IN_WAREHOUSE || max.y > MAX_Y_IN_WAREHOUSE
                    || min.z < -MAX_XZ_IN_WAREHOUSE || max.z > MAX_XZ_IN_WAREHOUSE)
                {

                    var tele = new TeleportingOutOfWarehouse() { fadeout_time = 0.5f};
                    tele.Start();
                }
            }
        }

        /// <summary>
        /// Runs only when no teleport is pending, so repeated calls do not pile up. It uses the
        /// default 0.12 s fade.
        /// </summary>
        public void TeleportOutOfWarehouseNow()
        {
            if (TeleportingBase.IsQueueEmpty && TableauChanger.currentTableau == TableauChanger.Tableau.Warehouse)
            {
                var tele = new TeleportingOutOfWarehouse();
                tele.Start();
            }
        }


        /// <summary>
        /// Returns true when a teleport was queued. With a target rotation it always teleports.
        /// Without one, the warehouse stays while WarehouseShouldBeVisible holds (allow_in_ground
        /// lowers the height limit to -1.5), the outside view stays when appears is false or the
        /// model would not fit, and any other tableau teleports. The teleport's own ChangeLocation
        /// only rotates; the tableau switch comes from NewTableau in CoroTeleport.
        /// </summary>
        public bool WarehouseAppearsOrDisappears(
               Quaternion? target_model_rotation=null, 
               Vector3? fix_point=null, 
               bool appears = true,
               bool allow_in_ground = false)
        {   
            bool teleport = true;
            if (target_model_rotation == null)
            {   // no rotation: check if we automatically appears/disappears
                switch (TableauChanger.currentTableau)
                {
                    case TableauChanger.Tableau.Warehouse:
                        if (WarehouseShouldBeVisible(y_min: allow_in_ground ? MIN_Y_IN_WAREHOUSE : (float?)null))
                            teleport = false;     // warehouse stays
                        break;

                    case TableauChanger.Tableau.Outside:
                        if (!appears || !WarehouseShouldBeVisible())
                            teleport = false;     // stays outside
                        break;
                }
            }

            if (!teleport)
            {
                // When no teleport runs, tools must still be told about the scale change, which
                // CoroTeleport would otherwise do.
                ToolBase.ChangedTopLevelScalePositionRotation();    // fix the scale update
                return false;
            }

            new TeleportingWarehouseAppearsOrDisappears() 
            {
                target_model_rotation = target_model_rotation,
                fix_point = fix_point
            }.Start();
            return true;
        }

        /// <summary>
        /// Puts the transform exactly on its parent: zero offset, unit scale, no rotation.
        /// </summary>
        public static void SetNoTransform(Transform transform)
        {
            transform.localPosition = Vector3.zero;
            transform.localScale = Vector3.one;
            transform.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// The new object is parented to this model unless another parent is given, and it starts
        /// with an identity local transform.
        /// </summary>
        public GameObject NewGameObjStructure(String name, Transform parent = null)
        {
            var result = new GameObject(name);
            if (parent == null)
                parent = transform;
            result.transform.SetParent(parent);
            SetNoTransform(result.transform);
            return result;
        }
        
        /// <summary>
        /// Each large sketch's local bounds are taken through its localToWorldMatrix as a box that
        /// need not be axis-aligned. Sketches that report no bounds, or a missing geometry, add
        /// nothing to the builder.
        /// </summary>
        public Bounds GetWorldBoundsIncludingY0()
        {
            var builder = new BoundsBuilder();
            if (geometry != null)
            {
                foreach (var large in geometry.large_sketches)
                {
                    if (large.TryGetLocalBounds(out Bounds ibounds))
                    {
                        var world_ibounds = large.transform.localToWorldMatrix;
                        builder.Add(new NotAlignedBounds(ibounds, world_ibounds));
                    }
                }
            }
            return builder.GetBoundsIncludingY(0);
        }

        /// <summary>
        /// An inverted box is replaced by a default 1 × 0.5 × 1 box. Then each axis shorter than
        /// 0.1 is widened to exactly 0.1 around its middle. Example: x from 2.00 to 2.02 has middle
        /// 2.01 and becomes 1.96 to 2.06.
        /// </summary>
        static void MakeBoundingBoxValid(ref Vector3d min, ref Vector3d max)
        {
            if (max.x < min.x || max.y < min.y || max.z < min.z)
            {   // no valid bounding box given
                min = new Vector3d(-0.5, 0, -0.5);
                max = new Vector3d(0.5, 0.5, 0.5);
            }
            if (max.x - min.x < 0.1)
            {
                var middle = (min.x + max.x) * 0.5;
                min.x = middle - 0.05;
                max.x = middle + 0.05;
            }
            if (max.y - min.y < 0.1)
            {
                var middle = (min.y + max.y) * 0.5;
                min.y = middle - 0.05;
                max.y = middle + 0.05;
            }
            if (max.z - min.z < 0.1)
            {
                var middle = (min.z + max.z) * 0.5;
                min.z = middle - 0.05;
                max.z = middle + 0.05;
            }
        }

        /// <summary>
        /// Resets all per-model state and starts loading a new model. The min_max array is
        /// validated in place, so the caller's array changes too. Old sketch objects are collected
        /// before geometry is replaced, so the queued teleport can destroy them while the screen is
        /// black.
        /// </summary>
        public void SetupEmptyModel(Vector3d[] min_max, float initial_scale = 0, bool tutorial = false)
        {
            if (frameAroundGroups)
            {
                frameAroundGroups = false;
                SceneLoader.Get<StaticGroupFrames>().UpdateGroupFrames();
            }
            SceneLoader.Get<ToolSelectionUI>().StartupDeactivate();
            // The previous model's background thread is shut down before its geometry is dropped.
            if (geometry != null)
                geometry.bkgnd_thread.RShutdown();
            T_SectionPlane.EraseSectionPlaneNoImmediateUpdate();
            MakeBoundingBoxValid(ref min_max[0], ref min_max[1]);

            this.tutorial = tutorial;
            this.initial_scale = initial_scale;

            var teleboard = new TeleportingRemoveLargeSketch() { min_max= min_max };
            // With no previous model there is nothing to fade away from, so this first setup also
            // skips the fade-in.
            if (geometry == null)
                teleboard.fadeout_time = 0;     // no previous model? don't fade there either
            else
                teleboard.remove = GetLargeSketchGameObjects();

            filename = null;
            SceneLoader.Get<Materials>().ClearMaterials();

            CloudNote.ClearAllNotes();

            all_scenes = new List<Scene>();
            // A fresh model starts with a single visible layer named "Layer0", which Layer.Display
            // shows as "Untagged".
            all_layers = new Layer[] {
                new Layer { name = "Layer0", self_visible = true, default_visible = true },
            };
            all_external_components = new List<ExternalComponent>();
            Dialog.SettingsComponents.ClearComponentExtras();
            Dialog.SettingsRendering.ClearShadowTime();
            SceneLoader.Get<TextNotes>().ClearTextNotes();

            can_paste = false;
            cloud_layers = false;

            HugeSketch[] large_sketches;
            // Only toplevel_scale is kept from this call; its origin and adjustment are discarded.
            // SetOriginalScale computes them again when the teleport runs.
            if (initial_scale == 0f)
            {
                ComputeTopLevelScale(min_max[0], min_max[1], out var origin, out var adjust);
            }
            // A single HugeSketch is created. The loop and array are written for any count.
            large_sketches = new HugeSketch[1];
            for (int i = 0; i < large_sketches.Length; i++)
            {
                large_sketches[i] = Instantiate(largeSketchPrefab, transform);
                var largesk = large_sketches[i];
                // Shadows are refreshed once the new sketch has gone through its first pre-cull.
                largesk.actionAfterFirstPreCull += SceneLoader.Get<VSM_VRSketch>().UpdateShadows;
            }
            // Geometry must be assigned before SetPseudoOpaqueAlpha and SetShadowInfo, which both
            // iterate geometry.large_sketches.
            geometry = new Geometry(this, large_sketches);
            SetShadowInfo();
            SetPseudoOpaqueAlpha();
            SceneLoader.Get<Materials>().UpdateAmbientColor();
            // The new sketch objects are passed on only for auto-fitted models (initial_scale 0);
            // otherwise null is passed.
            SceneLoader.Get<CreateBase>().StartLoadingModel(initial_scale == 0 ? GetLargeSketchGameObjects() : null);
            teleboard.Start();
        }

        /// <summary>
        /// Assumes geometry is not null.
        /// </summary>
        GameObject[] GetLargeSketchGameObjects()
        {
            var result = new GameObject[geometry.large_sketches.Length];
            for (int i = 0; i < result.Length; i++)
                result[i] = geometry.large_sketches[i].gameObject;
            return result;
        }

        /// <summary>
        /// Finds the scale that fits the box into the top-level area, with the height weighted
        /// three times. Example: size (3.2, 0.8, 1.6) gives h 2, v 1.5, r 1, so max_scale is 2,
        /// toplevel_scale is 0.5, factor is 0.75 and post_adjust.y is 1 - 0.45 = 0.55.
        /// </summary>
        void ComputeTopLevelScale(Vector3d min, Vector3d max, out Vector3d origin, out Vector3 post_adjust)
        {
            if (min.x > max.x)
            {
                //No valid bounding box given
                min = max = Vector3d.zero;
            }

            origin = (min + max) / 2;   // used to center the geometry
            // Clamping each size to 1 cm keeps a flat or empty box from producing a zero scale and
            // then a division by zero.
            Vector3 size = Vector3.Max(Vector3.one * 0.01f, (Vector3)(max - min));  // at least 1 cm in each direction

            float h_scale = size.x / 1.6f;  // the top-level cube is 0.8 high, so scale of 0.8/2
            float v_scale = size.y / 1.6f * 3f;
            float r_scale = size.z / 1.6f;

            float max_scale = Mathf.Max(h_scale, v_scale, r_scale);   // take the scale we need to fit in the box

            // Smaller models are shown at full scale with no shift. Example: size (1, 0.4, 1)
            // gives h 0.625, v 0.75, r 0.625; 0.75 is below the threshold, so the scale stays 1.
            if (max_scale < 1.3124999f)
            {   // we must take care of not falling outside the canopy (an upper limit of about 3)
                max_scale = 1f;
                post_adjust = Vector3.zero;
            }
            else
            {
                float factor = v_scale / max_scale;
                post_adjust = new Vector3(0, 1 - .6f * factor, 0);
            }

            // Example: max_scale 2 gives toplevel_scale 0.5.
            toplevel_scale = 1 / max_scale;  // size of geometry must be multiplied with this to fit into area of 1,1,1
        }

        /// <summary>
        /// Places the model so that the middle of its box in x and z, and its bottom in y, land at
        /// the world origin shifted by post_adjust. Example: origin (2, 1, 0) at scale 0.5 gives
        /// position (-1, -0.5, 0) plus post_adjust.
        /// </summary>
        void SetOriginalScale(Vector3d min, Vector3d max)
        {
            MakeBoundingBoxValid(ref min, ref max);

            ComputeTopLevelScale(min, max, out var origin, out var post_adjust);

            // A small tutorial model, with a box diagonal under 5, is shown at scale 1 with a
            // fixed 4 × 3 footprint passed on as its size.
            if (tutorial)
                if (Vector3d.Distance(min, max) < 5)
                {
                    toplevel_scale = 1;
                    origin = Vector3d.zero;
                    min = new Vector3d(-2, 0, -1.5);
                    max = new Vector3d(2, 0, 1.5);
                    post_adjust = Vector3.zero;
                }
            
            origin.y = min.y;

            transform.localScale = Vector3.one * toplevel_scale;
            // Position and rotation are cleared first so that TransformVector below applies only
            // the new scale.
            transform.position = Vector3.zero;
            transform.rotation = Quaternion.identity;
            toplevel_position = -transform.TransformVector((Vector3)origin) + post_adjust;
            transform.position = toplevel_position;

            SceneLoader.Get<CreateBase>().GotOriginalScale((Vector3)origin, (Vector3)(max - min));
        }


        public bool[] allowed_actions { get; private set; }
        public bool frameAroundGroups { get; set; }
        public O_Pointer tutorialTool { get; set; }
        public String filename { get; set; }

        /// <summary>
        /// For "allowed_actions", entry i becomes true only when values has an i-th element greater
        /// than zero, and cloud sessions always get teleporting, move/rotate and editing. Unknown
        /// settings are only logged, with their values joined by commas.
        /// </summary>
        public void SetConfig(String setting, double[] values, string[] values_str=null, O_Pointer allowSingleTool=null, bool from_cloud=false)
        {
            switch (setting)
            {
                case "allowed_actions":
                    for (int i = 0; i < allowed_actions.Length; i++)
                        allowed_actions[i] = values.Length > i && values[i] > 0;
                    if (from_cloud)
                    {
                        allowed_actions[AA_TELEPORTING] = true;
                        allowed_actions[AA_MOVE_ROTATE] = true;
                        allowed_actions[AA_EDITING] = true;
                    }
                    tutorialTool = allowSingleTool;
                    SceneLoader.Get<ToolSelectionUI>().UpdateAllowedActions(values_str);
                    Dialog.SettingsRendering.UpdateOptions();
                    break;
                case "snap_scale":
                    // not supported any more
                    break;
                case "length_format":
                    // The first value is cast directly to the enum, so 0 to 3 follow the member
                    // order of LengthFormat.
                    length_format = (LengthFormat)values[0];
                    ToolBase.ChangedTopLevelScalePositionRotation();    // for displaying the bounding box size
                    break;
                default:
                    string debug = "";
                    for (int i = 0; i < values.Length; i ++)
                    {
                        if (i > 0) debug += ", ";
                        debug += values[i];
                    }
                    Debug.LogWarning($"Unknown setting '{setting}' would be set to {debug}");
                    break;
            }
        }

        /// <summary>
        /// Stores the transform and its inverse, then rebuilds axes and the referential marker.
        /// This needs referentialObject from Start and at least three children under it.
        /// </summary>
        public void SetAxesTransform(Matrix4x4d axes_transform)
        {
            this.axes_transform = axes_transform;
            this.inv_axes_transform = Matrix4x4d.Inverse(axes_transform);

            axes = new Vector3d[6];
            axes[0] = ReferentialToVector(new Vector3d(1, 0, 0));
            axes[1] = ReferentialToVector(new Vector3d(0, 1, 0));
            axes[2] = ReferentialToVector(new Vector3d(0, 0, 1));
            axes[3] = Vector3d.Cross(axes[1], axes[2]);
            axes[4] = Vector3d.Cross(axes[2], axes[0]);
            axes[5] = Vector3d.Cross(axes[0], axes[1]);

            referentialObject.transform.localPosition = axes_transform.ExtractPosition();
            for (int index = 0; index < 3; index++)
            {
                Transform t = referentialObject.transform.GetChild(index);
                // Child 0 follows axes[0], child 1 follows axes[2] and child 2 follows axes[1].
                var i = (index == 0 ? 0 : 3 - index);
                Vector3 fw = (Vector3)axes[i];
                // A near-zero axis would give LookRotation no direction, so the vector is replaced
                // by the unit vector along axis i.
                if (fw.sqrMagnitude < 1e-15) fw[i] = 1;
                t.localRotation = Quaternion.LookRotation(fw);
            }
        }

        /// <summary>
        /// Empty entries are replaced in the caller's array itself. An out-of-range count is
        /// clamped; for example, 7 undone operations with 5 entries becomes 5.
        /// </summary>
        public void SetUndoHistory(string[] history, int undone_ops)
        {
            for (int i = 0; i < history.Length; i++)
                if (history[i] == "")
                    history[i] = "Non-VR operation";
            undo_history = history;
            if (undone_ops < 0) undone_ops = 0;
            if (undone_ops > history.Length) undone_ops = history.Length;
            undone_operations = undone_ops;
        }
        
        /// <summary>
        /// Geometry outside the edited group is shown in the alternate style, or hidden when the
        /// rendering option asks for it.
        /// </summary>
        public void StartUpdate(int[] id_list, double[] path_group_id, SourceMaterial[] materials)
        {
            GroupGeometry.Visibility no_group_visibility = GroupGeometry.Visibility.Alternate;
            if (Dialog.SettingsRendering.GetOptionHideRestOfModel())
                no_group_visibility = GroupGeometry.Visibility.Hidden;

            geometry.bkgnd_thread.RStartUpdate(id_list, path_group_id, no_group_visibility, srcmaterials: materials);
        }

        /// <summary>
        /// Indices into allowed_actions. _AA_COUNT sets its length, and indices without a name here
        /// still get entries.
        /// </summary>
        public const int AA_TELEPORTING = 0;
        public const int AA_MOVE_ROTATE = 1;
        public const int AA_EDITING = 2;
        public const int AA_HIDE_REST_OF_MODEL = 6;
        public const int AA_HIDE_EDGES = 7;
        public const int AA_SAVING = 11;
        public const int AA_READONLY = 13;
        public const int _AA_COUNT = 14;
        /// <summary>
        /// These enum values equal AA indices, so casting one to int gives its allowed_actions
        /// slot.
        /// </summary>
        public enum Actions { GrabSketch = AA_MOVE_ROTATE }
        public enum TouchpadAction { Global_Move = AA_MOVE_ROTATE, ChooseTool = AA_EDITING }

        /// <summary>
        /// Converts from referential coordinates to model coordinates; PositionToReferential and
        /// VectorToReferential below reverse it through the cached inverse.
        /// </summary>
        public Vector3d ReferentialToPosition(Vector3d refpos)
        {
            return axes_transform.MultiplyPoint(refpos);
        }
        public Vector3d ReferentialToVector(Vector3d refvec)
        {
            return axes_transform.MultiplyVector(refvec);
        }

        public Matrix4x4d GetAxesTransform()
        {
            return axes_transform;
        }

        /// <summary>
        /// The float copies are derived once here rather than each time they are used.
        /// </summary>
        public void SetEditTransform(Matrix4x4d mat)
        {
            edit_transform = mat;
            edit_transform_f = (Matrix4x4)mat;
            edit_transform_f_inv = edit_transform_f.inverse;
        }

        public Vector3d PositionToReferential(Vector3d pos)
        {
            return inv_axes_transform.MultiplyPoint(pos); 
        }
        public Vector3d VectorToReferential(Vector3d vec)
        {
            return inv_axes_transform.MultiplyVector(vec);
        }

        /// <summary>
        /// The first three values are the sun direction; the light is aimed along its negation. A
        /// sun time is applied only when there are more than four values, entry 3 is 0 and entry 4
        /// is positive.
        /// </summary>
        public void SetShadowAndFogInfoFromNetwork(double[] shadow_info, double[] fog_info)
        {
            var sun_direction = (Vector3)QCommand.Vec3d(shadow_info);
            Dialog.SettingsRendering.SetupSunDirection(Quaternion.LookRotation(-sun_direction));

            // shadow info contains the sun direction, and (optionally, length>3) the date/time of the sun
            // it also keeps track if the time has been set (shadow_info[3] == 0)
            bool shadow_time = (shadow_info.Length > 4 && shadow_info[3] == 0 && shadow_info[4] > 0);
            if (shadow_time)
                Dialog.SettingsRendering.SetupShadowTime(shadow_info[4]);

            bool fog_changed = (fog_info != null && fog_info.Length >= 1);
            if (fog_changed)
            {
                // Fog type 3 keeps a packed RGB colour and start and stop distances converted from
                // inches to meters (×0.0254; for example, 100 becomes 2.54). Any other type clears
                // the linear fog, and density stays at its default.
                if (fog_info[0] == 3)   // "linear fog" 
                {
                    linear_fog_info = new FogInfo
                    {
                        color = QCommand.ColRGB((uint)fog_info[1]),
                        start_distance= (float)(fog_info[2]*0.0254),
                        stop_distance= (float)(fog_info[3]*0.0254),
                    };
                }
                else
                    linear_fog_info = null;
            }
            // When options changed, the settings dialog refreshes; otherwise only the sun and
            // shadows are reapplied here.
            if (shadow_time || fog_changed)
                Dialog.SettingsRendering.UpdateOptions();
            else
                SetShadowInfo();
        }

        /// <summary>
        /// The new rotation is applied at once only in the warehouse, the one place where
        /// SetShadowInfo uses it.
        /// </summary>
        public void SetCurrentFixedSunDirection(Quaternion? sun_direction)
        {
            current_fixed_sun_rotation = sun_direction ?? initial_fixed_sun_rotation;
            if (TableauChanger.currentTableau == TableauChanger.Tableau.Warehouse)
                SetShadowInfo();
        }

        /// <summary>
        /// The sun turns with the model only outside and only when the option is set. The warehouse
        /// uses the fixed rotation, and any other tableau uses a fixed Euler(35, 285, 0).
        /// </summary>
        public void SetShadowInfo()
        {
            Quaternion dir;
            if (TableauChanger.currentTableau == TableauChanger.Tableau.Outside
                && Dialog.SettingsRendering.GetOptionSunTurnsWithModel())
            {
                dir = transform.rotation * Dialog.SettingsRendering.GetOptionSunDirectionClampedToHorizon();
            }
            else
            {
                switch (TableauChanger.currentTableau)
                {
                    case TableauChanger.Tableau.Warehouse:
                        dir = current_fixed_sun_rotation;
                        break;

                    case TableauChanger.Tableau.Outside:
                        dir = Dialog.SettingsRendering.GetOptionSunDirectionClampedToHorizon();
                        break;

                    default:
                        dir = Quaternion.Euler(35f, 285, 0);
                        break;
                }
            }
            sun_light_transform.rotation = dir;

            // The sketches receive the light direction in the model's local space, so the model's
            // own rotation is removed first.
            SetLocalLightDirectionProperty(Quaternion.Inverse(transform.rotation) * dir);

            // force a position update for VSM :-(
            SceneLoader.Get<VSM_VRSketch>().RecomputeIncrementalIfFar();
        }

        /// <summary>
        /// The setting is a percentage clamped to 0..1; for example, 150 becomes 1. Requires
        /// geometry to be set.
        /// </summary>
        public void SetPseudoOpaqueAlpha()
        {
            var alpha = Mathf.Clamp01(Dialog.SettingsRendering.GetOptionPseudoOpaqueAlpha() / 100f);
            foreach (var large in geometry.large_sketches) 
            {
                large.SetPseudoOpaqueAlpha(alpha, out var need_to_redraw);
                if (need_to_redraw)
                    SceneLoader.Get<VSM_VRSketch>().RecomputeIncremental();
            }
        }

        /// <summary>
        /// Does nothing before the first model exists.
        /// </summary>
        void SetLocalLightDirectionProperty(Quaternion rotation)
        {
            if (geometry == null)
                return;

            var dir = rotation * Vector3.forward;
            foreach (var large in geometry.large_sketches)
                large.SetLightDirection(dir);
        }

        /// <summary>
        /// The quality change is deferred through SceneLoader.OneShotEvent. CloseFit is used only
        /// in the built-in warehouse, StableFit everywhere else.
        /// </summary>
        public static void SetShadowProjectionMode()
        {
            SceneLoader.OneShotEvent(() =>
            {
                QualitySettings.shadowProjection =
                    (TableauChanger.currentTableau == TableauChanger.Tableau.Warehouse
                     && !CustomWarehouse.HasGotCustomWarehouse
                     ? ShadowProjection.CloseFit : ShadowProjection.StableFit);
            });
        }

        /// <summary>
        /// Distances scale with the model, and density is raised to the sixth power and divided by
        /// the scale. Example: density 0.5 and scale 0.5 give 0.015625 / 0.5 = 0.03125.
        /// </summary>
        public void UpdateFogDistance()
        {
            var fog_info = Dialog.SettingsRendering.GetOptionFog();
            if (fog_info != null)
            {
                var scale = transform.localScale.y;
                RenderSettings.fogStartDistance = fog_info.start_distance * scale;
                RenderSettings.fogEndDistance = fog_info.stop_distance * scale;
                RenderSettings.fogDensity = Mathf.Pow(fog_info.density, 6) / scale;
            }
        }

        /// <summary>
        /// Zero density selects linear fog and anything else exponential-squared fog. The skybox
        /// takes the fog colour, or its uniform colour is cleared when fog is off.
        /// </summary>
        public void SetFogInfo()
        {
            var fog_info = Dialog.SettingsRendering.GetOptionFog();
            if (fog_info != null)
            {
                if (fog_info.density == 0)
                {
                    RenderSettings.fogMode = FogMode.Linear;
                }
                else
                {
                    RenderSettings.fogMode = FogMode.ExponentialSquared;
                }
                UpdateFogDistance();
                RenderSettings.fogColor = fog_info.color;
                RenderSettings.fog = true;

                SkyboxPicker.SetUniformColor(RenderSettings.fogColor);
            }
            else
            {
                RenderSettings.fog = false;
                SkyboxPicker.SetUniformColor(null);
            }
        }

        /// <summary>
        /// Fog distances depend on the model scale, so they are recomputed together with the
        /// geometry.
        /// </summary>
        public void ChangedModelScale()
        {
            if (geometry != null)
                geometry.ChangedModelScale();
            UpdateFogDistance();
        }

        /// <summary>
        /// Applies only in multiplayer when every player's number is distinct. Each player is then
        /// shifted 0.42 m along a circle at an angle taken from its number. Example: number 1 gives
        /// about x + 0.353 and z + 0.227.
        /// </summary>
        void OffsetTeleportPositionToAvoidOverlaps(ref Vector3 tcenter)
        {
            if (SceneLoader.Get<NetworkConn>().IsConnectedMultiplayer(out var conn))
            {
                var my_number = conn.GetMultiPlayer().ComputeNumberMaybeUniqueAmongPlayers(out var all_distinct);
                if (all_distinct)
                {
                    var angle = (float)Math.IEEERemainder(my_number, 2 * Math.PI);
                    tcenter.x += .42f * Mathf.Sin(angle);
                    tcenter.z += .42f * Mathf.Cos(angle);
                }
            }
        }

        /// <summary>
        /// v_location and hidden_layers use the same layout as the arguments of TeleportCommand.
        /// </summary>
        public class Scene
        {
            public string name;
            public double[] v_location;
            public int[] hidden_layers;
        }

        public abstract class LayerOrFolder
        {
            public string name;
            public bool self_visible;
            public bool default_visible;
            public LFolder folder;

            /// <summary>
            /// True only when the item and every enclosing folder have self_visible set.
            /// </summary>
            public bool RecVisible
            {
                get => self_visible && (folder == null || folder.RecVisible);
            }
        }

        public class Layer : LayerOrFolder
        {
            public string DisplayName { get => Display(name); }

            public static string Display(string name)
            {
                return name == "Layer0" ? "Untagged" : name;
            }
        }

        public class LFolder : LayerOrFolder
        {
            public bool expanded;
            public int entity_id;
        }

        /// <summary>
        /// Plain data record with no behaviour.
        /// </summary>
        public class ExternalComponent
        {
            public int id;
            public string name;
            public Bounds bounds;
            public Vector3d insertion_point;
        }

        /// <summary>
        /// v_location starts with a position. When it also holds a direction vector, entries 6 and
        /// 7 are the keep-elevation and skip-fade flags, and entry 8 is an optional scale. A scale
        /// of 0, or no entry 8, keeps unit scale and applies the multiplayer offset.
        /// </summary>
        public void TeleportCommand(double[] v_location, int[] hidden_layers = null)
        {
            if (v_location == null || v_location.Length < 3)
            {
                Debug.LogWarning("TeleportCommand: empty location");
                return;
            }

            float? look_angle_degrees = null;
            bool skip_fadeout = false;
            var vectors = QCommand.Vec3dList(v_location);
            var tcenter = (Vector3)vectors[0];
            var tscale = ((v_location.Length < 9) ? 0 : (float)v_location[8]);
            if (tscale == 0)
                OffsetTeleportPositionToAvoidOverlaps(ref tcenter);

            if (vectors.Length > 1)
            {
                var direction = (Vector3)vectors[1];
                var keep_elevation = (v_location[6] > 0);
                skip_fadeout = (v_location[7] > 0);
                if (Dialog.SettingsScenes.GetOptionRotateWorld())
                {
                    var headtrans = BaroqueUI.Baroque.GetHeadTransform();
                    var dir = headtrans.forward;
                    var dir_angle = Quaternion.LookRotation(dir).eulerAngles.y;
                    var target_angle = Quaternion.LookRotation(direction).eulerAngles.y;
                    // Turning the world makes the head's current yaw match the target direction.
                    // Example: head yaw 90 and target yaw 30 give 60 degrees.
                    look_angle_degrees = dir_angle - target_angle;
                }
                if (!keep_elevation)
                {
                    // Without keep_elevation the destination is lowered by the head height, so the
                    // viewer's eyes end up at the stored point.
                    tcenter.y -= BaroqueUI.Baroque.GetHeadTransform().position.y;
                }
            }
            var change_visible_layers = ChangeLayerVisibilityForScene(hidden_layers);

            var tele = new TeleportingRegular()
            {
                destination_position = tcenter,
                destination_scale = tscale,
                look_angle_degrees = look_angle_degrees,
                change_visible_layers = change_visible_layers,
            };
            if (!skip_fadeout)
                tele.fadeout_time = 0.5f;
            tele.Start();
        }

        /// <summary>
        /// The leading non-negative entries are hidden layer indices; negative entries are negated
        /// folder entity ids. Layers named in the list are hidden and all others shown. Example:
        /// [2, -15] hides layer 2 and folder 15. Returns true when any flag changed.
        /// </summary>
        private bool ChangeLayerVisibilityForScene(int[] hidden_layers)
        {
            if (hidden_layers == null || all_layers == null)
                return false;

            var new_visib = new bool[all_layers.Length];
            foreach (var k in hidden_layers)
            {
                // The first loop stops at the first negative value; the folder loop below scans
                // the whole list.
                if (k < 0)
                    break;      // folder list starts
                // Indices beyond the layer count are ignored.
                if (k < new_visib.Length)
                    new_visib[k] = true;
            }
            var folder_ids = new HashSet<int>();
            foreach (var k in hidden_layers)
                if (k < 0)
                    folder_ids.Add(-k);

            var changed = false;
            for (int i = 0; i < new_visib.Length; i++)
                if (new_visib[i] == all_layers[i].self_visible)
                {
                    all_layers[i].self_visible = !new_visib[i];
                    changed = true;
                }

            foreach (var f in Dialog.SettingsLayers.EnumLayerFolders())
                if (folder_ids.Contains(f.entity_id) == f.self_visible)
                {
                    f.self_visible = !f.self_visible;
                    changed = true;
                }
            return changed;
        }

        #region hole in the floor

        /// <summary>
        /// Sends a zero vector unless the model is in the warehouse, reaches more than 3 mm below
        /// ground, and has a nonzero footprint. Otherwise the hole is widened by height^0.35 on
        /// each side. Example: bounds from (-1, -2, -1) with size 2 gives a margin of about 1.27,
        /// so x spans -2.27 to 2.27, data.z is about 0.22 and data.x about 0.5.
        /// </summary>
        public void ChangeHoleInGround()
        {
            Vector4 data = Vector4.zero;
            if (TableauChanger.currentTableau == TableauChanger.Tableau.Warehouse)
            {
                var bounds = GetWorldBoundsIncludingY0();

                var size = bounds.max - bounds.min;
                if (bounds.min.y > -0.003f || size.x < 0.001f || size.z < 0.001f)
                    data = Vector4.zero;
                else
                {
                    // make good hole sizes for parameter combinations
                    float height = Mathf.Abs(bounds.min.y);
                    float hole_size_add_factor = 1f * Mathf.Pow(height, 0.35f);
                    Vector3 hole_size = new Vector3(size.x + 2 * hole_size_add_factor, 1, size.z + 2 * hole_size_add_factor);
                    Vector3 hole_origin = new Vector3(bounds.min.x - hole_size_add_factor, -0.001f, bounds.min.z - hole_size_add_factor);
                    data = Vector4.zero;
                    // xy and zw encode an offset and a scale, so that data.x + data.z * x runs
                    // from 0 to 1 across the hole in x, and likewise in z.
                    data.z = 1 / hole_size.x;
                    data.w = 1 / hole_size.z;
                    data.x = -data.z * hole_origin.x;
                    data.y = -data.w * hole_origin.z;
                }
            }

            Shader.SetGlobalVector(
                "CustomHoleInFloor",
                data);
        }
        #endregion


        /// <summary>
        /// Subclasses supply ChangeLocation and may override the new tableau, how the back-location
        /// is kept, and a last-moment Confirm. Everything else runs in CoroTeleport.
        /// </summary>
        public abstract class TeleportingBase
        {
            protected abstract void ChangeLocation(Model model);

            protected virtual TableauChanger.Tableau NewTableau(Model model)
            {
                return model.WarehouseShouldBeVisible()
                    ? TableauChanger.Tableau.Warehouse
                    : TableauChanger.Tableau.Outside;
            }

            protected virtual TelepBack EnableTeleportingBack()
            {
                return TelepBack.TurnOff;
            }

            protected virtual bool Confirm()
            {
                return true;
            }

            /// <summary>
            /// A zero fade means no fading, and it also adds no time to the shared queue.
            /// </summary>
            internal float fadeout_time = 0.12f;

            protected enum TelepBack
            {
                TurnOff,
                TurnOn,
                KeepOldState,
            }

            /// <summary>
            /// Shared by every teleport class: the time at which the last queued teleport ends.
            /// </summary>
            static BaroqueUI.Timed.Time current_teleporting_end = BaroqueUI.Timed.Time.Zero;
            /// <summary>
            /// Restored by a later teleport back. CoroTeleport sets or clears it only when leaving
            /// the outside tableau; any other tableau clears it.
            /// </summary>
            public static TeleportingBack location_before_most_recent_teleport = null;
            
            public static bool IsQueueEmpty { get => current_teleporting_end <= BaroqueUI.Timed.time; }

            /// <summary>
            /// Example: with fade 0.5 and an empty queue at time 10, the teleport starts at 10 and
            /// the queue ends at 11.1. A 0.12 s teleport requested at 10.2 then starts at 11.1 and
            /// ends the queue at 11.44.
            /// </summary>
            public void Start()
            {
                var start_time = BaroqueUI.Timed.Time.Max(current_teleporting_end, BaroqueUI.Timed.time);
                current_teleporting_end = start_time;
                if (fadeout_time > 0)
                    current_teleporting_end += 2 * fadeout_time + 0.1f;     // 1 step = 2 img switch + a bit
                SceneLoader.Get<SceneLoader>().StartCoroutine(CoroTeleport(start_time));
            }

            /// <summary>
            /// Waits for its slot, checks Confirm, fades to black, updates the back-location, moves
            /// the model, picks the tableau, refreshes shadows and tools, then fades back in. If
            /// Confirm fails, the queue slot reserved in Start stays used.
            /// </summary>
            System.Collections.IEnumerator CoroTeleport(BaroqueUI.Timed.Time start_time)
            {
                if (start_time > BaroqueUI.Timed.time)
                    yield return new WaitForSeconds(start_time - BaroqueUI.Timed.time);

                if (!Confirm())
                    yield break;
                Model model = SceneLoader.Get<Model>();
                if (fadeout_time > 0)
                {
                    BaroqueUI.Baroque.FadeToColor(Color.black, fadeout_time);
                    yield return new WaitForSeconds(fadeout_time + 0.01f);
                }
                var teleporting_back = (TableauChanger.currentTableau == TableauChanger.Tableau.Outside
                    ? EnableTeleportingBack()
                    : TelepBack.TurnOff);
                switch (teleporting_back)
                {
                    case TelepBack.TurnOn:
                        location_before_most_recent_teleport = new TeleportingBack
                        {
                            saved_position = model.transform.localPosition,
                            saved_rotation = model.transform.localRotation,
                            saved_scale = model.transform.localScale,
                        };
                        break;
                    case TelepBack.TurnOff:
                        location_before_most_recent_teleport = null;
                        break;
                    case TelepBack.KeepOldState:
                        break;
                }
                ChangeLocation(model);

                // A model placed at an explicit initial scale, or a skybox that always hides the
                // warehouse, forces the outside tableau.
                TableauChanger.UpdateTableau(
                    (model.initial_scale == 0 && !SkyboxPicker.AlwaysHideWarehouse)
                    ? NewTableau(model)
                    : TableauChanger.Tableau.Outside);
                model.SetShadowInfo();
                ToolBase.ChangedTopLevelScalePositionRotation();
                SceneLoader.Get<VSM_VRSketch>().RecomputeIncremental();
                SceneLoader.Get<CustomizeController>().ResetTouchpadHighlights();

                if (fadeout_time > 0)
                    BaroqueUI.Baroque.FadeToColor(Color.clear, fadeout_time + 0.08f);
            }
        }

        /// <summary>
        /// By default the position before the teleport is saved for going back.
        /// KeepOldStateTeleportingBack keeps whatever was saved before.
        /// </summary>
        public abstract class TeleportingRegularOrStep : TeleportingBase
        {
            protected override TelepBack EnableTeleportingBack() => teleporting_back;

            protected TelepBack teleporting_back = TelepBack.TurnOn;

            public void KeepOldStateTeleportingBack() 
            {
                teleporting_back = TelepBack.KeepOldState;
            }
        }


        /// <summary>
        /// Moves to a model-space destination at a given scale and optional yaw, and can refresh
        /// visible layers from the network.
        /// </summary>
        public class TeleportingRegular : TeleportingRegularOrStep
        {
            internal Vector3 destination_position;
            internal float destination_scale;
            internal float? look_angle_degrees;
            internal bool change_visible_layers;

            protected override TableauChanger.Tableau NewTableau(Model model)
            {
                return TableauChanger.Tableau.Outside;
            }

            /// <summary>
            /// Turns the model-space destination into world space with the current model transform,
            /// then returns the shift that brings it under the head at ground level.
            /// </summary>
            public static Vector3 ComputeCameraPositionDelta(Vector3 destination_position)
            {
                var head_trans = BaroqueUI.Baroque.GetHeadTransform();
                var tcenter = destination_position;
                var t_local = SceneLoader.Get<Model>().transform.TransformPoint(tcenter);
                var trel = head_trans.position;
                trel.y = 0;
                return trel - t_local;
            }

            /// <summary>
            /// Scale and rotation are set before the position delta, because
            /// ComputeCameraPositionDelta reads the updated transform. A scale of 0 is treated as
            /// 1.
            /// </summary>
            public static void SetModelPositionForTeleportingTo(
                Model model, 
                Vector3 destination_position, 
                float destination_scale=1, 
                float? look_angle_degrees=null)
            {
                model.transform.localScale = destination_scale == 0 ? Vector3.one : Vector3.one * destination_scale;
                if (look_angle_degrees != null)
                    model.transform.localRotation = Quaternion.Euler(0, look_angle_degrees.Value, 0);
                model.transform.position += ComputeCameraPositionDelta(destination_position);
                if (model.geometry != null && !model.WarehouseShouldBeVisible())
                {
                    // Outside the warehouse, component instances are turned toward an eye 1.6 m
                    // above the destination.
                    var eye_position = destination_position + new Vector3(0, 1.6f, 0);
                    model.geometry.bkgnd_thread.RReorientComponentInstances(eye_position);
                }
                if (model.tutorial)
                    VRSketchTutorial.TutorialStand.HideTutorialStand();    // remove the stand
            }

            protected override void ChangeLocation(Model model)
            {
                SetModelPositionForTeleportingTo(model, destination_position, destination_scale, look_angle_degrees);
                if (change_visible_layers)
                    SceneLoader.Get<NetworkConn>().ChangeVisibleLayers();
            }
        }

        /// <summary>
        /// Shifts the model by a world-space offset and always ends in the outside tableau.
        /// </summary>
        public class TeleportingStep : TeleportingRegularOrStep
        {
            internal Vector3 model_offset;

            protected override void ChangeLocation(Model model)
            {
                model.transform.position += model_offset;
            }

            protected override TableauChanger.Tableau NewTableau(Model model)
            {
                return TableauChanger.Tableau.Outside;
            }
        }


        /// <summary>
        /// Restores the saved local transform and clears the back-location after use.
        /// </summary>
        public class TeleportingBack : TeleportingBase
        {
            internal Vector3 saved_position;
            internal Vector3 saved_scale;
            internal Quaternion saved_rotation;
            protected override TelepBack EnableTeleportingBack()
            {
                return TelepBack.TurnOff;
            }

            protected override TableauChanger.Tableau NewTableau(Model model)
            {
                return TableauChanger.Tableau.Outside;
            }

            protected override void ChangeLocation(Model model)
            {
                model.transform.localPosition = saved_position;
                model.transform.localRotation = saved_rotation;
                model.transform.localScale = saved_scale;
                if (model.geometry != null && !model.WarehouseShouldBeVisible())
                {
                    // The eye point is taken 1.6 m above the restored model position.
                    var eye_position = saved_position + new Vector3(0, 1.6f, 0);
                    model.geometry.bkgnd_thread.RReorientComponentInstances(eye_position);
                }
            }
        }


        /// <summary>
        /// Runs while the view is black: destroys the previous sketch objects, recreates the
        /// section plane, then either fits the model or places it at initial_scale. An optional
        /// third entry in min_max gives the model-space position.
        /// </summary>
        class TeleportingRemoveLargeSketch : TeleportingBase
        {
            internal GameObject[] remove;
            internal Vector3d[] min_max;

            protected override void ChangeLocation(Model model)
            {
                if (remove != null)
                {
                    foreach (GameObject obj in remove)
                        obj.DestroyGameObject();
                }
                T_SectionPlane.UpdateCutPlaneEffect(update_shadows: false);   // recreates the section plane, when loading the stock model

                if (model.initial_scale == 0)
                {
                    model.SetOriginalScale(min_max[0], min_max[1]);
                }
                else
                {
                    var position = min_max.Length > 2 ? (Vector3)min_max[2] : Vector3.zero;
                    TeleportingRegular.SetModelPositionForTeleportingTo(model, position, model.initial_scale, look_angle_degrees: 0);
                }
            }
        }


        /// <summary>
        /// Start hides the ScalerRotater when both a rotation and a fix point are given, and
        /// ChangeLocation shows it again once the model has turned.
        /// </summary>
        class TeleportingWarehouseAppearsOrDisappears : TeleportingBase
        {
            internal Quaternion? target_model_rotation;
            internal Vector3? fix_point;

            new public void Start()
            {
                base.Start();
                if (target_model_rotation != null && fix_point != null)
                    SceneLoader.Get<ScalerRotater>().gameObject.SetActive(false);
            }

            protected override void ChangeLocation(Model model)
            {
                if (target_model_rotation != null && fix_point != null)
                {
                    // The fix point keeps its world position: it is taken into model space, the
                    // model is rotated, and the model is shifted by the point's displacement.
                    var point_in_model_space = model.transform.InverseTransformPoint(fix_point.Value);
                    model.transform.rotation = target_model_rotation.Value;
                    var now_at = model.transform.TransformPoint(point_in_model_space);
                    model.transform.position += fix_point.Value - now_at;
                    SceneLoader.Get<ScalerRotater>().gameObject.SetActive(true);
                }
            }
        }

        /// <summary>
        /// Resets the transform to identity, then refits with the bounds measured in that state. By
        /// default the previous outside position is saved for going back.
        /// </summary>
        public class TeleportingBackToWarehouse : TeleportingBase
        {
            internal bool telep_back = true;
            internal bool change_visible_layers;

            protected override TelepBack EnableTeleportingBack() => telep_back ? TelepBack.TurnOn : TelepBack.TurnOff;
           
            protected override void ChangeLocation(Model model)
            {
                model.transform.localScale = Vector3.one;
                model.transform.position = Vector3.zero;
                model.transform.rotation = Quaternion.identity;

                var bounds = model.GetWorldBoundsIncludingY0();
                model.SetOriginalScale((Vector3d)bounds.min, (Vector3d)bounds.max);
                if (change_visible_layers)
                    SceneLoader.Get<NetworkConn>().ChangeVisibleLayers();
            }
        }


        /// <summary>
        /// Turns the model about a vertical axis through a world point, keeping the current tableau
        /// and back-location.
        /// </summary>
        public class TeleportingTurnInPlace : TeleportingBase
        {
            internal float? angle_degrees;
            internal Vector3 global_position;

            /// <summary>
            /// In the warehouse the pivot is the world origin and there is no fade. Elsewhere the
            /// pivot is the controller and the angle is negated.
            /// </summary>
            public TeleportingTurnInPlace(BaroqueUI.Controller ctrl, float angle_degrees)
            {
                if (TableauChanger.currentTableau == TableauChanger.Tableau.Warehouse)
                {   // when in warehouse: around 0
                    global_position = Vector3.zero;
                    this.fadeout_time = 0;     // no fading when the tableau hasn't changed
                }
                else
                {   // else around trigger position
                    global_position = ctrl.position;
                    angle_degrees = -angle_degrees;
                }

                this.angle_degrees = angle_degrees;
            }

            /// <summary>
            /// Leaves angle_degrees null, so ChangeLocation sets the yaw to exactly 0 about
            /// fix_point.
            /// </summary>
            public TeleportingTurnInPlace(Vector3 fix_point)
            {
                global_position = fix_point;
            }

            protected override TelepBack EnableTeleportingBack()
            {
                return TelepBack.KeepOldState;
            }

            protected override TableauChanger.Tableau NewTableau(Model model)
            {
                return TableauChanger.currentTableau;
            }

            protected override void ChangeLocation(Model model)
            {
                if (angle_degrees != null)
                    TurnModel(model, global_position, (float)angle_degrees);
                else
                    TurnModel(model, global_position, 0, absolute_angle: true);
            }

            /// <summary>
            /// Replaces the local rotation with a pure yaw, so any pitch or roll is dropped. It
            /// then shifts the model so the pivot's world position is unchanged, using the pivot's
            /// model-space coordinates from before and after the rotation.
            /// </summary>
            static void TurnModel(
                    Model model,
                    Vector3 global_fixpoint,
                    float angle_degrees,
                    bool absolute_angle = false)
            {
                var fix_point = model.transform.InverseTransformPoint(global_fixpoint);

                float final_angle;
                if (absolute_angle)
                    final_angle = angle_degrees;
                else
                {
                    var old = model.transform.localRotation;
                    final_angle = angle_degrees + old.eulerAngles.y;
                }
                var rotation = Quaternion.Euler(0, final_angle, 0);
                model.transform.localRotation = rotation;

                var new_global_fix_point = model.transform.InverseTransformPoint(global_fixpoint);
                model.transform.position
                    += model.transform.TransformVector(new_global_fix_point - fix_point);
            }


            /// <summary>
            /// Applies at once, with no queue or fade, about the origin in the warehouse or about
            /// the head elsewhere.
            /// </summary>
            public static void TurnModel(float turn_delta)
            {
                Vector3 fix_point;
                if (TableauChanger.currentTableau == TableauChanger.Tableau.Warehouse)
                {   // when in warehouse: around 0
                    fix_point = Vector3.zero;
                }
                else
                {   // else around the camera
                    fix_point = BaroqueUI.Baroque.GetHeadTransform().position;
                    turn_delta = -turn_delta;
                }

                TurnModel(SceneLoader.Get<Model>(), fix_point, turn_delta);
            }
        }

        /// <summary>
        /// Changes nothing itself; it runs the shared steps of CoroTeleport after continuous
        /// movement, keeping the tableau and back-location.
        /// </summary>
        public class TeleportingContinuousMovementDone : TeleportingBase
        {
            protected override TelepBack EnableTeleportingBack() => TelepBack.KeepOldState;
            protected override TableauChanger.Tableau NewTableau(Model model)
            {
                return TableauChanger.currentTableau;
            }

            protected override void ChangeLocation(Model model)
            {
            }
        }

        /// <summary>
        /// Confirm checks the tableau when the teleport runs, so once one has moved the view
        /// outside, later queued copies do nothing.
        /// </summary>
        public class TeleportingOutOfWarehouse : TeleportingBase
        {
            protected override TelepBack EnableTeleportingBack()
            {
                return TelepBack.KeepOldState;
            }

            protected override TableauChanger.Tableau NewTableau(Model model)
            {
                return TableauChanger.Tableau.Outside;
            }

            protected override void ChangeLocation(Model model)
            {
            }

            protected override bool Confirm()
            {
                return TableauChanger.currentTableau == TableauChanger.Tableau.Warehouse;
            }
        }


        /// <summary>
        /// Distances are in meters. SetFogInfo treats a density of zero as linear fog.
        /// </summary>
        public class FogInfo
        {
            public Color color;
            public float start_distance;
            public float stop_distance;
            public float density;
        }

        /// <summary>
        /// SetConfig casts numbers straight to this enum, so the member order fixes the codes 0 to
        /// 3.
        /// </summary>
        public enum LengthFormat
        {
            Decimal,
            Architectural,
            Engineering,
            Fractional,
        }
    }
}

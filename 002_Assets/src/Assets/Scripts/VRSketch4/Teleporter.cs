/*
 * Aims a teleport arc from a controller or hand, casts it as a parabola against the model's
 * geometry in a background job, and sets the arc colour and three reticles from the outcome. A
 * gesture starts with TeleportDown, calls TeleportDrag each frame, and ends with TeleportUp or
 * CancelArc. TeleportDrag passes through DrawArc to PostLineCast, which schedules
 * Th_FindProjectileCollision and at once returns the last result that job stored. All Teleporter
 * instances share the static arc. Casts run in model coordinates, and hit points are turned back
 * into world space for display.
 */
using BaroqueUI;
using System.Collections.Generic;
using UnityEngine;
using VRSketch4.DynComp;

namespace VRSketch4 {
/// <summary>
/// Fields below hold per-gesture state set by TeleportDown and TeleportDrag, read by the getters,
/// and reset by CancelArc.
/// </summary>
public class Teleporter : MonoBehaviour {
    /// <summary>
    /// Arc colour for a landable hit (HitOk) or an icon hit; Reset gives it a default.
    /// </summary>
    public Color validArcColor;
    /// <summary>
    /// Starting arc colour on every drag; it stays for HitStop, Building, Miss and NoResult.
    /// </summary>
    public Color invalidArcColor;
    /// <summary>
    /// Arc colour for HitAnim results; Reset gives it no default.
    /// </summary>
    public Color animationArcColor;
    public Material teleportMaterial;
    /// <summary>
    /// Start instantiates each reticle prefab once under the model's transform, so reticle local
    /// coordinates are model coordinates.
    /// </summary>
    public O_PointerWithScale invalidReticlePrefab;
    public O_PointerWithScale destinationReticlePrefab;
    public O_PointerWithScale animationReticlePrefab;

    /// <summary>
    /// Shared by all Teleporter instances; the first Start creates it on its own GameObject and
    /// later Starts return early.
    /// </summary>
    private static TeleportArc arc;
    /// <summary>
    /// Fetched in Start; its transform converts between world space and the model space used by
    /// every cast.
    /// </summary>
    private Model model;

    private Transform invalid_reticle;
    private Transform destination_reticle;
    private Transform animation_reticle;

    /// <summary>
    /// World-space landing point, written only on HitOk; TeleportUp returns it.
    /// </summary>
    private Vector3 destination_position;
    /// <summary>
    /// True only while the latest TeleportDrag produced HitOk.
    /// </summary>
    private bool destination_valid;
    /// <summary>
    /// True from TeleportDown until CancelArc, which TeleportUp also calls; TeleportDrag and both
    /// getters do nothing useful while it is false.
    /// </summary>
    private bool choosing_destination;
    /// <summary>
    /// True when the last drag found a point to place the reticle on: HitOk, HitStop, or HitAnim on
    /// a clickable group.
    /// </summary>
    private bool destination_visible;

    /// <summary>
    /// Unity calls Reset in the editor when the component is added or reset, so these are inspector
    /// defaults.
    /// </summary>
    public void Reset() {
        teleportMaterial = Resources.Load<Material>("BaroqueUI/TeleportPointer");
        validArcColor = new Color(0, 0.8f, 1, 0.7f);
        invalidArcColor = new Color(0.8f, 0, 0.3f, 0.7f);
    }

    /// <summary>
    /// Start fetches the model, then builds the arc and reticles only if no instance has built the
    /// arc yet.
    /// </summary>
    private void Start()
    {
        model = SceneLoader.Get<Model>();
        if (arc != null) return;
        arc = gameObject.AddComponent<TeleportArc>();
        // Assigning through the property also fills _half_gravity and _speed_multiplier, which the
        // first drag needs.
        gravity_setting = DEFAULT_GRAVITY_SETTING;
        invalid_reticle = Instantiate(invalidReticlePrefab, model.transform).transform;
        // Reticles stay hidden until a drag shows them.
        invalid_reticle.gameObject.SetActive(false);
        destination_reticle = Instantiate(destinationReticlePrefab, model.transform).transform;
        destination_reticle.gameObject.SetActive(false);
        animation_reticle = Instantiate(animationReticlePrefab, model.transform).transform;
        animation_reticle.gameObject.SetActive(false);
    }

    /// <summary>
    /// The out parameter hides the static field, so the field is reached as Teleporter.arc; the
    /// shared arc is handed out only while its beam is enabled.
    /// </summary>
    public bool TryCurrentArcIfActive(out TeleportArc arc)
    {
        if (Teleporter.arc.BeamIsEnabled())
        {
            arc = Teleporter.arc;
            return true;
        }
        else
        {
            arc = null;
            return false;
        }
    }

    //--------------------------------------------------

    // Gravity settings: keep this list in sync with GRAVITY_SETTINGS
    private static readonly float[] gravities = new float[] {
        0.5f*1.15f,
            0.5f*1.0f,
            0.5f*1.38f,
            0.5f*0.032f
            };

    /// <summary>
    /// Velocity multipliers indexed like gravities and GRAVITY_SETTINGS; for example "long" (index
    /// 2) pairs 0.5*1.38 of gravity with 2.5 times the beam speed.
    /// </summary>
    private static readonly float[] speed_multipliers = new float[] {
        0.5f,
        1.0f,
        2.5f,
        4.0f
    };

    // Please keep in sync with the 'gravities' array above
    public static readonly string[] GRAVITY_SETTINGS = new string[] { "short", "regular", "long", "flat" };
    /// <summary>
    /// Index 1, "regular": half of Physics.gravity and speed multiplier 1.
    /// </summary>
    private const int DEFAULT_GRAVITY_SETTING = 1;

    private int _gravity_setting;
    /// <summary>
    /// Setter has no range check, so only 0 to 3 are accepted; for example 3 ("flat") gives half
    /// gravity 0.016*g and speed times 4, a nearly straight, fast beam.
    /// </summary>
    public int gravity_setting {
        get {
            return _gravity_setting;
        }
        set {
            _gravity_setting = value;
            _half_gravity = gravities[_gravity_setting] * Physics.gravity;
            _speed_multiplier = speed_multipliers[_gravity_setting];
        }
    }
    /// <summary>
    /// Half the effective gravity in world space, so a point on the arc is start + v*t +
    /// _half_gravity*t^2.
    /// </summary>
    private Vector3 _half_gravity;
    private float _speed_multiplier;

    //--------------------------------------------------

    public struct TeleportAnim {
        /// <summary>
        /// When true, the cast also tests animated groups and may return HitAnim.
        /// </summary>
        public bool check_anim_ggeom;
        /// <summary>
        /// Filled by TeleportDrag on HitAnim so the caller learns which group was hit.
        /// </summary>
        public GroupGeometry anim_ggeom;
    }

    /// <summary>
    /// Drops the cached dispatcher so the new gesture starts at NoResult instead of showing a
    /// result from the previous aim.
    /// </summary>
    public void TeleportDown()
    {
        DropCache();
        choosing_destination = true;
    }

    /// <summary>
    /// Base beam velocity (0,3,10), length about 10.44, turned -25 degrees around x; the hotspot
    /// orientation and _speed_multiplier then apply.
    /// </summary>
    private static Vector3 _BEAM_DIR = Quaternion.Euler(-25, 0, 0) * new Vector3(0, 3, 10);

    /// <summary>
    /// Controller variant: the origin is an offset in the controller's space, and the direction,
    /// scaled by the speed multiplier, becomes the arc's initial velocity.
    /// </summary>
    public void BeamOriginAndDirection(Controller controller, out Vector3 origin, out Vector3 direction)
    {
        Vector3 reoriented_beam_pos = Vector3.zero;
        switch (controller.controllerModel)
        {
            case Controller.Model.Knuckles:
                // The Knuckles offset is mirrored in x by controller index; other controller
                // models start at the controller's own origin.
                if (controller.index == 0)
                    reoriented_beam_pos = new Vector3(0.0116f, -0.0138f, -0.0214f);
                else
                    reoriented_beam_pos = new Vector3(-0.0116f, -0.0138f, -0.0214f);
                break;
            default:
                break;
        }
        origin = controller.transform.TransformPoint(reoriented_beam_pos);
        // Direction follows the hotspot's orientation, not the controller transform that gives the
        // origin.
        direction = controller.hotspot.TransformDirection(_BEAM_DIR) * _speed_multiplier;
    }

    /// <summary>
    /// Hand variant uses the same base vector with no extra tilt.
    /// </summary>
    private static Vector3 _HAND_BEAM_DIR = Quaternion.Euler(0, 0, 0) * new Vector3(0, 3, 10);

    /// <summary>
    /// Hand variant starts at the hand position and aims with the hand's own orientation.
    /// </summary>
    public void BeamOriginAndDirection(Transform hand_transform, out Vector3 origin, out Vector3 direction)
    {
        origin = hand_transform.position;
        direction = hand_transform.TransformDirection(_HAND_BEAM_DIR) * _speed_multiplier;
    }

    /// <summary>
    /// selected is set by TeleportDrag when the result is HitIcon.
    /// </summary>
    public class TeleportIcon
    {
        public Vector3 center;
        public float icon_size;
        public bool selected;
        public O_Pointer icon_inactive, icon_active;
    }

    /// <summary>
    /// Controller overload: the Building callback puts the reticle at the hotspot, pitched 73.3
    /// degrees around x.
    /// </summary>
    public void TeleportDrag(Controller controller, List<TeleportIcon> icons, ref TeleportAnim anim)
    {
        Vector3 beam_origin, beam_dir;
        BeamOriginAndDirection(controller, out beam_origin, out beam_dir);
        TeleportDrag(beam_origin, beam_dir,
              (Transform tr) => {
                 tr.SetPositionAndRotation(controller.hotspot.transform.position,
                       controller.hotspot.transform.rotation * Quaternion.Euler(73.3f, 0, 0));
              }, ref anim);
    }

    /// <summary>
    /// Called only for a Building result, to place the destination reticle.
    /// </summary>
    public delegate void SetBuildingPos(Transform tr);

    /// <summary>
    /// Runs once per frame while aiming: it feeds the arc, classifies the cast result, then
    /// positions and shows or hides the reticles.
    /// </summary>
    public void TeleportDrag(Vector3 beam_origin, Vector3 beam_direction,
                             SetBuildingPos set_building_pos,
                             ref TeleportAnim anim)
    {
        // called before TeleportUp
        if (!choosing_destination)
            return;

        // Both are in world space; PostLineCast converts them to model space.
        arc.startPos = beam_origin;
        arc.projectileVelocity = beam_direction;

        // Cleared every frame, so only the current outcome can set them.
        destination_valid = false;
        destination_visible = false;
        bool reticle_active = false;
        bool reticle2_active = false;
        bool reticle3_active = false;
        Color arc_color = invalidArcColor;

        GeomCastHit info;

        Vector3 hit_point = Vector3.zero;  // [# World space]
        Vector3 hit_normal = Vector3.zero;  // [# World space]

        // The cast runs only while the model's up axis is nearly vertical (up.y > 0.9, a tilt
        // under about 25.8 degrees); otherwise DrawArc gets NoResult and hides the arc.
        switch (DrawArc(out info, model.transform.up.y > 0.9f, anim.check_anim_ggeom))
        {
            // Landable hit: the destination is stored and the destination reticle is shown at half
            // local scale.
            case LineCastResult.HitOk:
                info.Model2GlobalCoords(model.transform, out hit_point, out hit_normal);
                destination_visible = true;
                arc_color = validArcColor;
                destination_valid = true;
                reticle2_active = true;
                destination_reticle.position = destination_position = hit_point;
                destination_reticle.localRotation = Quaternion.identity;
                destination_reticle.localScale = Vector3.one * 0.5f;
                break;

            // A surface was hit but not landable: only invalid_reticle shows, and
            // destination_valid stays false.
            case LineCastResult.HitStop:
                info.Model2GlobalCoords(model.transform, out hit_point, out hit_normal);
                destination_visible = true;
                reticle_active = true;
                break;

            // The animation reticle shows only if the hit group is clickable; anim_ggeom is passed
            // out either way.
            case LineCastResult.HitAnim:
                anim.anim_ggeom = info.anim_ggeom;
                info.Model2GlobalCoords(model.transform, out hit_point, out hit_normal);
                reticle3_active = destination_visible =
                    AnimationContext.GroupIsClickable(anim.anim_ggeom.gdef);
                arc_color = animationArcColor;
                break;

            // No hit point here; the callback places the destination reticle but destination_valid
            // stays false.
            case LineCastResult.Building:
                set_building_pos(destination_reticle);
                // Multiplying by the parent's inverse y scale keeps about 0.1 world units: a model
                // scaled 2 gives local 0.05, which is 0.1 in the world.
                destination_reticle.localScale = Vector3.one * 0.1f * invalid_reticle.parent.InverseTransformVector(Vector3.up).y;
                reticle2_active = true;
                break;

                // Marks the icon so the caller can highlight it.
                case LineCastResult.HitIcon:
                info.icon.selected = true;
                arc_color = validArcColor;
                break;
        }

        // invalid_reticle is placed on every visible hit, even when it stays hidden, because
        // GetDestinationPosRot reads it and the animation reticle copies it.
        if (destination_visible)
        {
            invalid_reticle.position = hit_point;
            // LookRotation points z along the normal, and the extra 90 degrees around x turns the
            // reticle's y axis onto the normal.
            invalid_reticle.rotation = Quaternion.LookRotation(hit_normal) * Quaternion.Euler(90, 0, 0);
            if (reticle3_active) {
                animation_reticle.SetPositionAndRotation(invalid_reticle.position, invalid_reticle.rotation);
                // Local scale 1/sqrt(parent scale) makes world size grow with the square root of
                // model scale: parent 4 gives local 0.5, which is 2 in the world.
                float s = animation_reticle.parent.lossyScale.y;
                s = Mathf.Sqrt(s);
                animation_reticle.localScale = Vector3.one / s;
            }
        }

        // Activation is applied last, once per frame, from the flags chosen above.
        invalid_reticle.gameObject.SetActive(reticle_active);
        destination_reticle.gameObject.SetActive(reticle2_active);
        animation_reticle.gameObject.SetActive(reticle3_active);
        arc.SetColor(arc_color);
  }

  /// <summary>
  /// Returns invalid_reticle's local pose, which is in model coordinates because the reticle's
  /// parent is the model; kind is 1 for any visible hit, including HitStop and HitAnim.
  /// </summary>
  public bool GetDestinationPosRot(out Vector3 pos, out Quaternion rot, out int kind)
  {
        // This method gives the object placement target given by the teleport arc.
        // This includes the case of animating objects.
        if (!choosing_destination) {
            pos = Vector3.zero;
            rot = Quaternion.identity;
            kind = 0;  // not a valid destination
            return false;
        }
        if (!destination_visible) {
            pos = Vector3.zero;
            rot = Quaternion.identity;
            kind = 0;
            return false;
        }
        pos = invalid_reticle.localPosition;
        rot = invalid_reticle.localRotation;
        kind = 1;
        return true;
    }

    /// <summary>
    /// Picks the first active reticle in the order destination, invalid, animation, and returns its
    /// Overlay, if it has one.
    /// </summary>
    public Overlay GetCurrentOverlay()
    {
        if (!choosing_destination)
            return null;

        Transform reticle_active;
        if (destination_reticle.gameObject.activeSelf)
            reticle_active = destination_reticle;
        else if (invalid_reticle.gameObject.activeSelf)
            reticle_active = invalid_reticle;
        else if (animation_reticle.gameObject.activeSelf)
            reticle_active = animation_reticle;
        else
            return null;

        return reticle_active.GetComponent<Overlay>();
    }

    /// <summary>
    /// Ends the gesture; the destination is true only if the last drag produced HitOk.
    /// </summary>
    public bool TeleportUp(out Vector3 global_dest_pt)
    {
        // Must be read before CancelArc clears the flags; global_dest_pt may hold a point from an
        // earlier drag when teleport_ok is false.
        bool teleport_ok = choosing_destination && destination_valid;
        global_dest_pt = destination_position;
        CancelArc();
        return teleport_ok;
    }

    // the controller has lost the hotspot
    public void CancelArc()
    {
        // A second call does nothing, so TeleportUp and other callers can both end the gesture.
        if (!choosing_destination)
            return;

        arc.Hide();
        // Later casts go to a fresh dispatcher, so this gesture's results are not shown again.
        DropCache();
        invalid_reticle.gameObject.SetActive(false);
        destination_reticle.gameObject.SetActive(false);
        animation_reticle.gameObject.SetActive(false);
        destination_valid = false;
        choosing_destination = false;
        destination_visible = false;
    }

    //----------------------------------------------------------------

    // TeleportArc cache

    private class LineCasterDispatcher : BkgndThread.Dispatcher
    {
        /// <summary>
        /// Written by the background job and read by PostLineCast, both under lock on the
        /// dispatcher.
        /// </summary>
        internal GeomCastHit hitInfo;
        /// <summary>
        /// Stays NoResult until the first job finishes; DrawArc hides the arc for that result.
        /// </summary>
        internal LineCastResult result = LineCastResult.NoResult;
    }

    /// <summary>
    /// Created on demand by PostLineCast and cleared by DropCache.
    /// </summary>
    private LineCasterDispatcher dispatcher;

    private void DropCache()
    {
        // A job still running keeps writing into the old object, which nothing reads any more.
        dispatcher = null;
    }

    //----------------------------------------------------------------

    private enum LineCastResult
    {
        /// <summary>
        /// HitOk is landable, HitStop is a surface that cannot be landed on, Miss means nothing was
        /// hit within arcDuration, HitIcon is an icon hit and HitAnim is an animated group hit.
        /// </summary>
        NoResult,
        HitOk, HitStop, Miss,
        Building, HitIcon, HitAnim,
    };

    /// <summary>
    /// Longest flight time considered, in the same time units as the parabola; hits after it are
    /// ignored.
    /// </summary>
    private const float arcDuration = 4.5f;

    /// <summary>
    /// Takes a model-space snapshot of the arc, schedules the cast, and returns whatever the job
    /// last stored, so the display can lag the hand by a frame or more.
    /// </summary>
    private LineCastResult PostLineCast(bool check_anim_ggeom,
                                        out GeomCastHit hitInfo, out Parabola parabola_out)
    {
        // Copied to a local so the background closure gets it directly.
        Geometry geometry = model.geometry;

        var dispatcher = this.dispatcher ?? (this.dispatcher = new LineCasterDispatcher());
        // Only the y part becomes A, so the cast assumes an upright model; DrawArc's up.y > 0.9
        // check is what allows it.
        Vector3 half_gravity_rescaled = model.transform.InverseTransformVector(_half_gravity);

        // Half gravity at the regular setting; the bounce cast uses it whatever the chosen
        // setting.
        float half_g_reg_y = model.transform.InverseTransformVector(0.5f * Physics.gravity).y;
        //--
        Parabola parabola = new Parabola {
            A = half_gravity_rescaled.y,
            startPos = model.transform.InverseTransformPoint(arc.startPos),
            projectileVelocity = model.transform.InverseTransformVector(arc.projectileVelocity),
            confirmVertex = T_SectionPlane.MakeVertexConfirmation()
        };
        // Handed back so DrawArc can sample the same curve in CustomSceneHit.
        parabola_out = parabola;

        // The closure captures the local dispatcher, so clearing the field later does not send its
        // writes to a new dispatcher.
        dispatcher.Schedule(() => {
            GeomCastHit info;
            LineCastResult r = Th_FindProjectileCollision(geometry, parabola, half_g_reg_y, check_anim_ggeom, out info);
            lock (dispatcher) {
                dispatcher.hitInfo = info;
                dispatcher.result = r;
            }
        });

        // Return whatever result the background thread has produced so far
        lock (dispatcher) {
            // hitInfo and result are read under one lock so they match each other.
            hitInfo = dispatcher.hitInfo;
            return dispatcher.result;
        }
    }

    private bool LineCastToIcon(List<TeleportIcon> icons, out GeomCastHit hitInfo)
    {
        hitInfo = default;
        return false;
    }

    /// <summary>
    /// Chooses a result, sets the hit time that cuts the arc, lets a custom-scene hit override it,
    /// then sets thickness, gravity and floor marker and draws.
    /// </summary>
    private LineCastResult DrawArc(out GeomCastHit hitInfo, bool valid,
                                   bool check_anim_ggeom)
    {
        LineCastResult r;
        Parabola parabola = default;
        if (LineCastToIcon(null, out hitInfo))
            r = LineCastResult.HitIcon;
        else if (valid)
            r = PostLineCast(check_anim_ggeom, out hitInfo, out parabola);
        else
            r = LineCastResult.NoResult;
        // Hit results cut the arc at the hit time, Miss draws the full arc, and NoResult or any
        // other value hides it and returns at once.
        switch (r)
        {
            case LineCastResult.HitOk:
            case LineCastResult.HitStop:
            case LineCastResult.HitIcon:
            case LineCastResult.HitAnim:
                arc.arcHitTime = hitInfo.hit_time;
                break;
            case LineCastResult.Miss:
                // Miss draws the full arc.
                arc.arcHitTime = float.MaxValue;
                break;
            default:
                arc.Hide();
                return r;
        }

        // Only custom-scene hits before the current hit time count, so an earlier physics collider
        // can replace a geometry hit.
        if (CustomSceneData.custom_scene_ready &&
                CustomSceneHit(parabola, arc.arcHitTime, out GeomCastHit custom_hit, out bool custom_is_okay))
        {
            // A custom hit is landable when its world normal has y above 0.48.
            r = custom_is_okay ? LineCastResult.HitOk : LineCastResult.HitStop;
            hitInfo = custom_hit;
            arc.arcHitTime = hitInfo.hit_time;
        }

        arc.initial_beam_thickness = 1;
        if (r == LineCastResult.HitIcon) {
            arc.final_beam_thickness = 0.3f;
            // Zero gravity draws a straight beam to the icon.
            arc.current_half_gravity = Vector3.zero;
        } else {
            // The end thickness follows the model's y scale, so the arc tip matches the scaled
            // scene.
            arc.final_beam_thickness = SceneLoader.Get<Model>().transform.localScale.y;
            arc.current_half_gravity = _half_gravity;
        }
        // The floor marker is shown only for landable hits, converted from model to world space.
        if (r == LineCastResult.HitOk)
            arc.floor_point = model.transform.TransformPoint(hitInfo.w_point);
        else
            arc.floor_point = null;
        arc.DrawArc();

        return r;
    }

    /// <summary>
    /// Runs inside the scheduled job. It tests animated geometry first, then the static BVH, lets
    /// the earlier hit win, and sorts a static hit as HitAnim, HitOk, a bounce, or HitStop, with a
    /// ground plane as the last fallback.
    /// </summary>
    private LineCastResult Th_FindProjectileCollision(Geometry geometry,
            Parabola parabola, float secondary_A, bool check_anim_ggeom,
            out GeomCastHit hitInfo)
    {
        // Stays infinite when animated groups are not tested, so they can never win.
        float t_anim = float.PositiveInfinity;
        GroupGeometry anim_ggeom = null;
        if (check_anim_ggeom)
            t_anim = parabola.IntersectWithTweakedPositions(geometry, arcDuration, out anim_ggeom);

        // The BVH is read from the background job through the unsynchronized accessor.
        var unsync_bvh_access = geometry.UnsynchronizedBVHAccess;
        FaceGeometry inter_ggeom = parabola.IntersectInsideBVHTree(unsync_bvh_access, arcDuration,
                                       check_anim_ggeom ? Parabola.EIgnore.TransparentFaces | Parabola.EIgnore.AnimatedFaces : Parabola.EIgnore.TransparentFaces);
        if (inter_ggeom == null)
        {
            // With no static face hit, an animated hit wins if it lies within arcDuration.
            if (anim_ggeom != null && t_anim < arcDuration)
                return parabola.HitAlreadyAnimated(t_anim, anim_ggeom, out hitInfo);
        }
        else
        {
            float t = parabola.IntersectWithFace(inter_ggeom, out hitInfo);

            // An animated hit wins ties, and even when it is up to 1e-5 later than the static
            // face.
            if (anim_ggeom != null && t_anim < t + 1e-5)
                return parabola.HitAlreadyAnimated(t_anim, anim_ggeom, out hitInfo);

            // we're hitting a face that may be animated when it is stepped on
            if (check_anim_ggeom)
            {
                // A static face in a clickable group still counts as an animation hit.
                hitInfo.anim_ggeom = T_Animation.GetClickableGroup(inter_ggeom.group_geom);
                if (hitInfo.anim_ggeom != null)
                    return LineCastResult.HitAnim;
            }

            // A unit normal with y > 0.48 is a slope within about 61 degrees of horizontal.
            if (hitInfo.w_normal.y > 0.48f)  // intersects with up-pointing normal
                return LineCastResult.HitOk;
            // Else, check whether the projected velocity when bouncing on the face
            // has a significative upward component.  If not, just stop at this face.
            Vector3 newvelocity = 1.2f * hitInfo.w_normal;
            // Example: a wall with n=(1,0,0) gives (1.2,0,0) and keeps it; an overhang with
            // n=(0.6,-0.8,0) gives (0.72,0.96,0), the dot is -0.336, so the velocity is zeroed and
            // the second arc just drops.
            newvelocity.y = -newvelocity.y;  // bouncing on the face
            if (Vector3.Dot(hitInfo.w_normal, newvelocity) <= 1e-3f)
                newvelocity = Vector3.zero;
            // Starts 1e-3 off the face so the face itself is not hit again, under regular gravity,
            // and flies for at most 1.0.
            Parabola parabola2 = new Parabola
            {
                startPos = hitInfo.w_point + hitInfo.w_normal * 1e-3f,
                projectileVelocity = newvelocity,
                A = secondary_A,
                confirmVertex = parabola.confirmVertex,
            };
            // This cast filters animated faces only when they are being tested and never filters
            // transparent faces.
            inter_ggeom = parabola2.IntersectInsideBVHTree(unsync_bvh_access, 1.0f,
                  check_anim_ggeom ? Parabola.EIgnore.AnimatedFaces : 0);
            if (inter_ggeom != null)
            {
                parabola2.IntersectWithFace(inter_ggeom, out GeomCastHit info2);
                // Only point and normal are copied; hit_time stays at the first face, so the drawn
                // arc still ends at the wall.
                if (info2.w_normal.y > 0.48f)
                {
                    hitInfo.w_point = info2.w_point;
                    hitInfo.w_normal = info2.w_normal;
                    return LineCastResult.HitOk;
                }
            }
            return LineCastResult.HitStop;
        }

        // intersection with some large plane at y=0?

        if (parabola.IntersectWithXZPlane(out hitInfo) && !CustomSceneData.custom_scene_ready)
        {
            // Example: center (0,3,0), extents (2,3,2) scale to (2.8,4.2,2.8); y already spans 0,
            // and Expand(5) adds 2.5 per side, so x and z within 5.3 of the center count as
            // landing.
            Bounds bounds = unsync_bvh_access.GetBoundsOrZero();
            bounds.extents *= 1.4f;
            Vector3 c = bounds.center;
            c.y = 0;
            bounds.Encapsulate(c);
            bounds.Expand(5);
            if (bounds.Contains(hitInfo.w_point))
                return LineCastResult.HitOk;
        }
        return LineCastResult.Miss;
    }

    /// <summary>
    /// Samples the parabola as 20 world-space segments of arcDuration/20 = 0.225 each and raycasts
    /// them against physics layer 18 only; a hit returns true with model-space hit data.
    /// </summary>
    private bool CustomSceneHit(Parabola parabola, float time_max, out GeomCastHit hitInfo, out bool valid_hit)
    {
        // With zero velocity and zero gravity the curve is a single point, so there is nothing to
        // cast.
        if (parabola.projectileVelocity != Vector3.zero || parabola.A != 0) {
            const int N = 20;
            int mask = 1 << 18;

            // A hit must come at least 0.01 before the current hit time to replace it.
            time_max -= 0.01f;
            Transform model_tr = model.transform;

            Vector3 pos0 = model_tr.TransformPoint(parabola.PointIntersection(0));
            for (int i = 0; i < N; ++i) {
                float time0 = i * (arcDuration / N), time1 = (i + 1) * (arcDuration / N);
                Vector3 pos1 = model_tr.TransformPoint(parabola.PointIntersection(time1));
                float length = Vector3.Distance(pos0, pos1);
                if (Physics.Raycast(pos0, pos1 - pos0, out RaycastHit hit, length, mask)) {
                    /* 'hit.distance' is now a value in 'length' units: 0 or 1 means
                     * we hit one extreme of the line cast, interpolate between t0 and t1
                     */
                    float time_hit = Mathf.Lerp(time0, time1, hit.distance / length);
                    // Example: in segment 4 (0.9 to 1.125), a hit halfway along gives time 1.0125.
                    if (time_hit >= time_max)
                        break;
                    hitInfo = default;
                    // Stored in model space like geometry hits; DrawArc converts w_point back to
                    // world space.
                    hitInfo.w_point = model_tr.InverseTransformPoint(hit.point);
                    hitInfo.w_normal = model_tr.InverseTransformVector(hit.normal).normalized;
                    hitInfo.hit_time = time_hit;
                    // Landability is judged on the world-space normal.
                    valid_hit = hit.normal.y > 0.48f;
                    return true;
                }
                // Segments past time_max are not cast.
                if (time1 >= time_max)
                    break;
                pos0 = pos1;
            }
        }
        hitInfo = default;
        valid_hit = false;
        return false;
    }

    //----------------------------------------------------------------

    private struct Parabola
    {
        /// <summary>
        /// Position at time t is startPos + projectileVelocity*t + (0, A*t^2, 0), all in model
        /// coordinates.
        /// </summary>
        internal Vector3 startPos, projectileVelocity;
        internal float A;  // half gravity along y, in model coordinates
        /// <summary>
        /// Extra test on hit points: a face hit counts only if this returns true.
        /// </summary>
        internal T_SectionPlane.VertexConfirmation confirmVertex;

        /// <summary>
        /// Returns an approximate time at which the arc enters the box, or infinity; the BVH search
        /// uses it to prune nodes. It tries the x entry face, then the z entry face, then the
        /// bottom and top faces.
        /// </summary>
        internal float IntersectWithBBox(ref BVH.BBox bbox)
        {
            // ray-bbox intersection: brief and imprecise, but still precise enough here
            const float MAX = float.PositiveInfinity;
            float velocity_y = projectileVelocity.y, static_y = startPos.y - bbox.min.y;
            // Solves A t^2 + vy t + static_y = 0; with A negative, delta <= 0 means the arc's peak
            // stays below bbox.min.y.
            float delta = velocity_y * velocity_y - 4 * A * static_y;
            if (delta <= 0)
                return MAX;

            bool extra_range_check = false;
            float t1, t2, t3;

            // intersection with the bbox face at bbox.min.x: it's where projectileVelocity.x > 0
            if (projectileVelocity.x > 0) {
                t1 = bbox.min.x - startPos.x;
                if (t1 > 0)
                    t1 /= projectileVelocity.x;
                else if (startPos.x > bbox.max.x)
                    return MAX;  // ignore parabolas where it starts forward of bbox.min.x and going backwards
                else
                    t1 = MAX;
            }
            else {   // similar case with the bbox.max.x face
                t1 = bbox.max.x - startPos.x;
                if (t1 < 0)
                    t1 /= projectileVelocity.x;
                else if (startPos.x < bbox.min.x)
                    return MAX;  // ignore parabolas where it starts behind bbox.max.x and going forward
                else
                    t1 = MAX;
            }

            // At the x entry time, z and y must both be inside the box for it to count.
            if (t1 < arcDuration) {
                float new_z = startPos.z + projectileVelocity.z * t1;
                if (bbox.min.z <= new_z && new_z <= bbox.max.z) {
                    float new_y = startPos.y + velocity_y * t1 + A * t1 * t1;
                    if (bbox.min.y <= new_y && new_y <= bbox.max.y) {
                        return t1;
                    }
                }
                else
                    extra_range_check = true;
            }
            else if (bbox.Contains(startPos))
                return 0;

            // intersection with the bbox face at bbox.min.z: it's where projectileVelocity.z > 0
            if (projectileVelocity.z > 0) {
                t3 = bbox.min.z - startPos.z;
                if (t3 > 0)
                    t3 /= projectileVelocity.z;
                else if (startPos.z > bbox.max.z)
                    return MAX;  // ignore parabolas where it starts forward of bbox.min.z and going backwards
                else
                    t3 = MAX;
            }
            else {   // similar case with the bbox.max.z face
                t3 = bbox.max.z - startPos.z;
                if (t3 < 0)
                    t3 /= projectileVelocity.z;
                else if (startPos.z < bbox.min.z)
                    return MAX;  // ignore parabolas where it starts behind bbox.max.z and going forward
                else
                    t3 = MAX;
            }

            // Same check for the z entry face.
            if (t3 < arcDuration) {
                float new_x = startPos.x + projectileVelocity.x * t3;
                if (bbox.min.x <= new_x && new_x <= bbox.max.x) {
                    float new_y = startPos.y + velocity_y * t3 + A * t3 * t3;
                    if (bbox.min.y <= new_y && new_y <= bbox.max.y) {
                        return t3;
                    }
                }
                else if (extra_range_check)
                    return MAX;
            }

            // intersection with the bottom bbox face
            t2 = (-velocity_y + Mathf.Sqrt(delta)) / (2 * A);
            if (t2 > 0) {
                float new_x = startPos.x + projectileVelocity.x * t2;
                float new_z = startPos.z + projectileVelocity.z * t2;
                if (bbox.min.x <= new_x && new_x <= bbox.max.x &&
                    bbox.min.z <= new_z && new_z <= bbox.max.z) {
                    return t2;
                }
            }
            // intersection with the top bbox face
            static_y = startPos.y - bbox.max.y;
            delta = velocity_y * velocity_y - 4 * A * static_y;
            // The peak stays below the top face, so the arc cannot enter from above.
            if (delta <= 0)
                return MAX;
            // This is the later root, where the arc falls through the top face.
            t2 = (-velocity_y - Mathf.Sqrt(delta)) / (2 * A);
            if (t2 > 0) {
                float new_x = startPos.x + projectileVelocity.x * t2;
                float new_z = startPos.z + projectileVelocity.z * t2;
                if (bbox.min.x <= new_x && new_x <= bbox.max.x &&
                    bbox.min.z <= new_z && new_z <= bbox.max.z) {
                    return t2;
                }
            }
            return MAX;
        }

        private void IntersectWithPlane(Vector3 n, float d, out float t1, out float t2)
        {
            // plane: n . x + d = 0.  parabola: P + V.t + (0, A, 0).t^2
            // replacing the parabola into the plane we get:
            //      (A.n.y).t^2 + (n . V).t + (n . P + d) = 0
            float a = A * n.y, b = Vector3.Dot(projectileVelocity, n), c = Vector3.Dot(startPos, n) + d;
            // For a near-vertical plane the equation is linear, and only t2 carries the crossing.
            if (Mathf.Abs(a) < 1e-6) {
                t1 = float.NegativeInfinity;
                t2 = -c / b;
                return;
            }
            float det = b * b - 4 * a * c;
            if (det <= 0) {
                // With no real crossing both roots are set to -1, which the callers' t > 0 tests
                // reject.
                t1 = t2 = -1;
                return;
            }
            det = Mathf.Sqrt(det);
            // Flipping det when a is negative keeps t1 <= t2.
            if (a < 0)
                det = -det;
            t1 = (-b - det) / (2 * a);
            t2 = (-b + det) / (2 * a);
        }

        /// <summary>
        /// Example: start (0,1,0), velocity (0,2,5), A=-4.9, t=0.5 gives (0,0.775,2.5).
        /// </summary>
        internal Vector3 PointIntersection(float t1)
        {
            Vector3 cpos = startPos + projectileVelocity * t1;
            cpos.y += A * t1 * t1;
            return cpos;
        }

        /// <summary>
        /// Time derivative of PointIntersection.
        /// </summary>
        private Vector3 VelocityIntersection(float t1)
        {
            Vector3 cpos = projectileVelocity;
            cpos.y += 2 * A * t1;
            return cpos;
        }

        [System.Flags] public enum EIgnore { TransparentFaces = 1, AnimatedFaces = 2 }

        /// <summary>
        /// Returns the earliest positive root whose point lies inside the face and passes
        /// confirmVertex, after the optional ignore filters; infinity means no hit.
        /// </summary>
        public float IntersectWithFace(FaceGeometry face_geom, EIgnore ignore)
        {
            if (face_geom.IsHidden)
                return float.PositiveInfinity;

            if ((ignore & EIgnore.AnimatedFaces) != 0) {
                if (face_geom.group_geom._hs_anim != 0)
                    return float.PositiveInfinity;
            }

            var plane = face_geom.GetLocalPlane();
            Vector3 normal = (Vector3)plane.normal;
            float d = (float)plane.distance;

            IntersectWithPlane(normal, d, out float t1, out float t2);

            // 'cpos' is the point in local coordinates where this hit
            //  occurs (provided it falls inside the facet)

            if (t1 > 0) {
                Vector3 cpos = PointIntersection(t1);
                if (face_geom.PointInsideFace(cpos) && confirmVertex(cpos)) {
                    // A see-through face can turn the first root into infinity, and then the
                    // second root is tried.
                    if ((ignore & EIgnore.TransparentFaces) != 0)
                        t1 = HitUnlessWindow(face_geom, normal, t1);
                    if (t1 != float.PositiveInfinity)
                        return t1;
                }
            }
            // second possible value
            if (t2 > 0) {
                Vector3 cpos = PointIntersection(t2);
                if (face_geom.PointInsideFace(cpos) && confirmVertex(cpos)) {
                    if ((ignore & EIgnore.TransparentFaces) != 0)
                        t2 = HitUnlessWindow(face_geom, normal, t2);
                    return t2;
                }
            }
            return float.PositiveInfinity;
        }

        /// <summary>
        /// Returns infinity when a semi-transparent face lets the arc through. The alpha is taken
        /// from the material on the side facing the velocity at time t.
        /// </summary>
        private float HitUnlessWindow(FaceGeometry face_geom, Vector3 normal, float t)
        {
            // pick the material on the side of the face that is being hit
            Vector3 V = projectileVelocity;
            V.y += 2 * A * t;
            float a;
            if (Vector3.Dot(V, normal) < 0) {
                a = face_geom.fdef.mat1.color.a;
            }
            else {
                // The normal is flipped so it faces the side being hit.
                normal = -normal;
                a = face_geom.fdef.mat2.color.a;
            }
            if (a < 0.95f) {  // semi-transparent faces may not be hit by the arc
                // The threshold falls from 1 at alpha 0.05 to 0 at alpha 0.5; at alpha 0.8 it is
                // -0.667, so the arc passes only when the initial direction meets the face almost
                // square on.
                float nz_coeff = (0.5f - a) * (1 / (0.5f - 0.05f));
                if (nz_coeff > Vector3.Dot(projectileVelocity.normalized, normal))
                {
                    // Faces in clickable groups stop the arc even when see-through.
                    if (T_Animation.GetClickableGroup(face_geom.group_geom) == null)
                        return float.PositiveInfinity;
                }
            }
            return t;
        }

        /// <summary>
        /// Tests with no ignore flags, and orients the normal against the velocity at the hit time.
        /// </summary>
        public float IntersectWithFace(FaceGeometry face_geom, out GeomCastHit hitInfo)
        {
            float t1 = IntersectWithFace(face_geom, 0);

            hitInfo = default;
            hitInfo.w_point = PointIntersection(t1);
            Vector3 V = VelocityIntersection(t1);
            Vector3 normal = (Vector3)face_geom.GetLocalPlane().normal;
            if (Vector3.Dot(normal, V) > 0)
                normal = -normal;
            hitInfo.w_normal = normal;
            hitInfo.hit_time = t1;
            return t1;
        }

        /// <summary>
        /// The later root of A t^2 + vy t + y0 = 0 with A negative, where the arc falls through
        /// y=0.
        /// </summary>
        public bool IntersectWithXZPlane(out GeomCastHit hitInfo)
        {
            hitInfo = default;
            float delta = projectileVelocity.y * projectileVelocity.y - 4 * A * startPos.y;
            if (delta > 0) {
                float t1 = (-projectileVelocity.y - Mathf.Sqrt(delta)) / (2 * A);
                hitInfo.w_point = startPos + projectileVelocity * t1;
                hitInfo.w_point.y = 0;
                hitInfo.w_normal = Vector3.up;
                hitInfo.hit_time = t1;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Public entry point that takes the tree from the BVH accessor.
        /// </summary>
        public FaceGeometry IntersectInsideBVHTree(Geometry.BVHAccess unsync_bvh_access, float arcDuration, EIgnore ignore)
        {
            return IntersectInsideBVHTree(unsync_bvh_access._bvh_tree, arcDuration, ignore);
        }

        /// <summary>
        /// The callback gives Locate an exact time for a face, a box entry time for an inner node,
        /// and infinity for any other node.
        /// </summary>
        private FaceGeometry IntersectInsideBVHTree(BVH.BVH bvh_tree, float arcDuration, EIgnore ignore)
        {
            // copy of 'this' so that the anonymous method can capture it
            Parabola _this = this;
            return (FaceGeometry)bvh_tree.Locate(arcDuration, delegate (BVH.BVHNodeBase node_base, float _) {
                if (node_base is FaceGeometry fg)
                    return _this.IntersectWithFace(fg, ignore);
                if (node_base is BVH.BVHNode node)
                    return _this.IntersectWithBBox(ref node.bbox);
                return float.PositiveInfinity;
            });
        }

        /// <summary>
        /// Casts against the position-tweaked tree from T_Animation; the group reported is the
        /// parent of the hit face's group.
        /// </summary>
        public float IntersectWithTweakedPositions(Geometry geometry, float arcDuration, out GroupGeometry anim_ggeom)
        {
            // return float.PositiveInfinity, or the intersection time of the arc with the animated group geometry
            anim_ggeom = null;
            BVH.BVH position_tweaked_tree = T_Animation.FetchPositionTweakedTree(geometry);
            if (position_tweaked_tree == null)
                return float.PositiveInfinity;

            FaceGeometry face_geom = IntersectInsideBVHTree(position_tweaked_tree, arcDuration, 0);
            if (face_geom == null)
                return float.PositiveInfinity;
            anim_ggeom = face_geom.group_geom.parent;
            return IntersectWithFace(face_geom, 0);
        }

        /// <summary>
        /// w_normal holds the normalized velocity at time t, not a face normal.
        /// </summary>
        internal LineCastResult HitAlreadyAnimated(float t, GroupGeometry anim_ggeom, out GeomCastHit hitInfo)
        {
            hitInfo = default;
            hitInfo.hit_time = t;
            hitInfo.w_point = PointIntersection(t);
            hitInfo.w_normal = VelocityIntersection(t).normalized;
            hitInfo.anim_ggeom = anim_ggeom;
            return LineCastResult.HitAnim;
        }

        /// <summary>
        /// Keeps t1 &lt;= t2 as the two smallest values added; the fields must start above any
        /// expected value, because starting at zero rejects every positive t.
        /// </summary>
        private struct BestTwo
        {
            internal float t1, t2;
            internal void Add(float t)
            {
                if (t < t2) {
                    if (t < t1) {
                        t2 = t1;
                        t1 = t;
                    }
                    else
                        t2 = t;
                }
            }
        }
    }
}
}

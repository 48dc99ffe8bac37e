/*
 * Locks a drag to an alignment guide, a line or plane, through static state shared by all callers.
 * Start caches the initial input point, Add records each input point's guide subspace, and
 * SetFinalPosition stores the end point and sets active. HoverOverAlignmentGuide and
 * LockMenuSelected then set or clear locked_subspace. While a lock exists, SelectLocked wraps a
 * selection and moves its point into the locked subspace.
 */
using BaroqueUI;
using UnityEngine;
using System.Collections.Generic;

namespace VRSketch4 {

// These options allow a (continuous) set of input points, but they must be
// in the given 'subspace', which must be a line or plane.
public static class LockableInputPointSetting
{
    /// <summary>
    /// Reads the static locked_subspace in its constructor, so a lock must already be set when one
    /// is built.
    /// </summary>
    public class SelectLocked : Selection.Select
    {
        public Vector3d position;       // in the locked subspace
        public VRSketch4.AffineSpace.AffineSubspace subspace;    // == locked_subspace usually
        public Selection.Select original;

        /// <summary>
        /// True only when the original is a plane whose intersection with the lock is strictly
        /// smaller than the lock itself.
        /// </summary>
        public bool intersection_with_plane;

        public SelectLocked(Selection.Select original)
        {
            this.original = original;
            var selectorig_subspace = original.GetSubspace();

            if (selectorig_subspace.Dimension() == 2)
            {
                subspace = locked_subspace;
                // TryIntersect narrows subspace in place, and the Contains check rejects the case
                // where the plane holds the whole lock. For example, with a lock along x, a face
                // plane perpendicular to x gives a point and is kept, while a plane containing
                // that line gives the line back and is rejected.
                intersection_with_plane = VRSketch4.AffineSpace.AffineSubspace.TryIntersect(
                                               ref subspace, selectorig_subspace) &&
                                          !subspace.Contains(locked_subspace);
            }
            // The projection replaces anything TryIntersect left in subspace.
            if (!intersection_with_plane)
                subspace = locked_subspace.ProjectSubspaceInside(selectorig_subspace);

            position = subspace.ProjectPointInside(original.GetPoint());
        }

        public override Vector3d GetPoint()
        {
            return position;
        }

        public override VRSketch4.AffineSpace.AffineSubspace GetSubspace()
        {
            return subspace;
        }

        public override void Adjust(Vector3d target)
        {
            // Adjust projects into the chosen subspace, which may be narrower than
            // locked_subspace.
            position = subspace.ProjectPointInside(target);
        }

        public override string _GetText(string prefix = "")
        {
            var result = original._GetText(prefix);

            // If the original already lies in the lock, its own text is used unchanged.
            if (locked_subspace.Contains(original.GetSubspace()))
                return result;
            if (intersection_with_plane)
                return prefix + "plane of face";
            return result + " constrained on " + locked_subspace.KindName();
        }

        public override bool SameAs(Selection.Select other)
        {
            // Equality ignores position and subspace and compares only the wrapped originals.
            return other is SelectLocked &&
                original.SameAs(((SelectLocked)other).original);
        }

        internal void FlashFinalPosition()
        {
            var start = original.GetPoint();
            // Nothing is drawn when the original point already satisfies the lock.
            if (locked_subspace.Contains(start))
                return;

            var end = GetPoint();
            var new_subspace = locked_subspace;

            if (!intersection_with_plane)
            {
                // When an intersection with the original subspace exists, start moves onto it, so
                // the overlay edge links the original subspace to end; otherwise start stays the
                // original point.
                new_subspace = new_subspace.Orthogonal(end);
                if (VRSketch4.AffineSpace.AffineSubspace.TryIntersect(ref new_subspace,
                                               original.GetSubspace()))
                    start = new_subspace.ProjectPointInside(start);
            }

            var selection = SceneLoader.Get<Selection>();
            ToolBase.OverlayPointer(start, Quaternion.identity, selection.tinySpherePrefab);
            var material = Selection.GetMaterial(Selection.COLOR_FOR_ALIGNMENT[0]);
            ToolBase.OverlayEdge(start, end, material, 0, false, false);
        }

        public override bool CanRoundToCmScale()
        {
            return original is Selection.SelectVoid;
        }
    }


    public enum LockResult { None, Unlocked, Locked }

    /// <summary>
    /// Set by SetFinalPosition and cleared by Clear; the lock queries and menu do nothing while
    /// false.
    /// </summary>
    static bool active;
    static Vector3d final_controller_position;
    static InputPoint cache_initial_ip;

    /// <summary>
    /// Keyed by InputPoint reference and filled by Add.
    /// </summary>
    static Dictionary<InputPoint, VRSketch4.AffineSpace.AffineSubspace> guide_subspaces = new Dictionary<InputPoint, VRSketch4.AffineSpace.AffineSubspace>();

    static VRSketch4.AffineSpace.AffineSubspace locked_subspace;     // or null
    static Vector3d locked_origin;
    /// <summary>
    /// While locked, lock position = locked_origin + locked_segment_fraction *
    /// (final_controller_position - locked_origin).
    /// </summary>
    static double locked_segment_fraction;

    public static void Reset()
    {
        locked_subspace = null;
        // Clear alone, as called from Start, keeps locked_subspace, so a lock lasts until Reset or
        // an explicit unlock.
        Clear();
    }

    public static void Start(InputPoint default_input_point)
    {
        Clear();   // it should be cleared anyway
        cache_initial_ip = default_input_point;
    }

    static void Clear()
    {
        active = false;
        guide_subspaces.Clear();
        cache_initial_ip = null;
    }

    public static void Add(InputPoint ip, VRSketch4.AffineSpace.AffineSubspace subspace)
    {
        // Widens the guide to pass through ip's position; only results of dimension 1 or 2 are
        // recorded.
        subspace = subspace.UnionPoint(ip.GetPosition());
        if (subspace.Dimension() == 1 || subspace.Dimension() == 2)
            guide_subspaces[ip] = subspace;
    }

    /* sets the final position for the purpose of the remote alignment stuff; 
     * 'closest_final_position' is typically a tool snap */
    public static void SetFinalPosition(Selection.Select closest_final_position)
    {
        final_controller_position = closest_final_position.GetPoint();
        // final_controller_position must be stored before active becomes true, because the hover
        // and lock code reads it.
        active = true;                // after the final position was set
        if (closest_final_position is SelectLocked)
            ((SelectLocked)closest_final_position).FlashFinalPosition();
    }

    static LockResult MakeLockResult()
    {
        return (locked_subspace == null ? LockResult.Unlocked : LockResult.Locked);
    }

    public static bool CurrentlyLocked()
    {
        return active && locked_subspace != null;
    }

    /* when we hover (to resize) over an alignement guide already in the selection,
     * lock x axis on the highlighted alignment guide. 'lock_position' point that goes to
     * the hover point. */
    public static LockResult HoverOverAlignmentGuide(Vector3d? other_ctrl_position, Selection selection, InputPoint initial_ip,
                                                     out Vector3d lock_position, bool click)
    {
        lock_position = Vector3d.zero;

        if (active)
        {
            if (locked_subspace != null)
            {
                if (click)
                {
                    // lock = off if clicking
                    locked_subspace = null;
                    // The click is consumed here, so the checks below can report a hover but
                    // cannot re-lock on the same click.
                    click = false;
                }
                else
                {
                    // The lock point keeps a fixed fraction along the segment. For example, origin
                    // (0,0,0), final (10,0,0) and fraction 0.3 give (3,0,0).
                    lock_position = locked_origin + locked_segment_fraction * (final_controller_position - locked_origin);
                    return LockResult.Locked;
                }
            }

            if (other_ctrl_position.HasValue)
            {
                // initial_ip is tried before the selection's input points, and the first match
                // wins.
                if (initial_ip != null)
                    if (HoverOverAG(other_ctrl_position.Value, selection, initial_ip, ref lock_position, click))
                        return MakeLockResult();

                foreach (var ip in selection.input_points)
                    if (HoverOverAG(other_ctrl_position.Value, selection, ip, ref lock_position, click))
                        return MakeLockResult();
            }
        }

        return LockResult.None;
    }

    static bool HoverOverAG(Vector3d other_ctrl_position, Selection selection, InputPoint ip, ref Vector3d lock_position, bool click)
    {
        if (!guide_subspaces.ContainsKey(ip))
            return false;

        /* if we are in between the current ending point an the ending point of the alignment guide */
        if (!other_ctrl_position.IsBetweenPoints(ip.GetPosition(), final_controller_position, selection.DistanceVertexMin()))
            return false;

        /* If we are close enough to the alignment guide, set the position of the hover
         * to the intersection with alignment line. */
        var delta = final_controller_position - ip.GetPosition();
        var line = new VRSketch4.AffineSpace.Line(ip.GetPosition(), delta.normalized);
        // lock_position is the hover point projected onto the line from ip toward the final
        // position.
        lock_position = line.ProjectPointInside(other_ctrl_position);

        if (click)
        {
            locked_subspace = guide_subspaces[ip];
            locked_origin = ip.GetPosition();
            // Fraction = dot(lock_position - origin, delta) / |delta|². For example, ip at
            // (0,0,0), final (4,0,0) and a hover projected to (1,0,0) give 4/16 = 0.25. The clamp
            // keeps the lock point strictly inside the segment.
            locked_segment_fraction = Vector3d.Dot(lock_position - locked_origin, delta) / Vector3d.Dot(delta, delta);
            if (locked_segment_fraction < 0.001f)
                locked_segment_fraction = 0.001f;
            if (locked_segment_fraction > 0.999f)
                locked_segment_fraction = 0.999f;
        }

        // Also true without a click; MakeLockResult then reports Unlocked unless a lock is already
        // set.
        return true;
    }

    public static string GetDefaultLockMenuText()
    {
        if (active)
        {
            if (CurrentlyLocked())
                return "unlock direction";

            var initial_ip = cache_initial_ip;
            VRSketch4.AffineSpace.AffineSubspace subspace;
            // The menu offers a lock only when the initial input point has a recorded guide.
            if (initial_ip != null && guide_subspaces.TryGetValue(initial_ip, out subspace))
                return "lock direction to " + subspace.AxisOrPlaneName();
        }
        return null;
    }

    public static void LockMenuSelected()
    {
        if (!active)
            return;
        if (CurrentlyLocked())
        {
            locked_subspace = null;
            return;
        }
        var initial_ip = cache_initial_ip;
        // TryGetValue writes locked_subspace directly; on a miss it stays null, since an active
        // but unlocked state was established above.
        if (initial_ip != null &&
                guide_subspaces.TryGetValue(initial_ip, out locked_subspace))
        {
            locked_origin = initial_ip.GetPosition();
            // A menu lock starts at the midpoint between the initial point and the final position.
            locked_segment_fraction = 0.5f;
        }
    }
}

}

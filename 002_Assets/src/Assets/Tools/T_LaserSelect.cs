/*
 * Implements a laser selection tool that adds or removes model elements hit by a controller ray.
 * Hovering traces the ray, shows a plus or minus pointer and a hint, and on trigger press
 * StartLaserSelection either handles a double- or triple-click or fixes whether the drag will add
 * or remove. HandleDrag then keeps applying that add/remove mode to each new hit. The fields carry
 * state from the press into the drag and into the next press, which is how repeated clicks are
 * recognised.
 */
using System.Collections.Generic;
using UnityEngine;
using BaroqueUI;

namespace VRSketch4
{
    public class T_LaserSelect : ToolBase
    {
        public O_Pointer plusPointer;
        public O_Pointer minusPointer;
        public Material plusMat;
        public Material minusMat;
        public Material cantApplyMat;

        /// <summary>
        /// Element hit by the previous press; a double-click counts only if it hits the same
        /// element again. A drag that changes the selection nulls it.
        /// </summary>
        Selection.Select wait_for_possible_double_click;
        /// <summary>
        /// Controller of the previous double-click; an ordinary press resets it to null, so a
        /// repeat on the same face reads as a triple click.
        /// </summary>
        Controller detect_triple_click;
        /// <summary>
        /// Fixed at press time: true when the press hit an unselected element, so the whole drag
        /// adds; false means it removes.
        /// </summary>
        bool continuing_to_add;
        /// <summary>
        /// Non-null means the drag only draws this pointer and changes nothing, as after clicking
        /// open space or a face double-click.
        /// </summary>
        O_Pointer drag_inactive_pointer;
        /// <summary>
        /// Rotation from the controller's forward axis to the ray direction; computed while picking
        /// and reused to orient the pointer during an inactive drag.
        /// </summary>
        Quaternion vturn;


        public override void HandleClickToolBoxButton()
        {
            // Drops cached ray hits and any pending double-click target, so the next press starts
            // fresh.
            LaserFinder.ClearCache();
            wait_for_possible_double_click = null;
        }

        bool PickSelectionWithLaserLine(Controller ctrl, out Selection.Select closest,
                                        out bool currently_selected, bool drag)
        {
            Ray ray;
            float length;
            bool closest_found = LaserFinder.RayTrace(ctrl, out ray,
                                                      out length, out closest);

            if (!drag)
            {
                currently_selected = (closest != null && selection.IsSelected(closest));
            }
            else
            {
                // During a drag the pointer reflects the add/remove mode chosen at press time, not
                // the hit element's state.
                currently_selected = !continuing_to_add;
            }

            /* When we don't allow the drag:
             * The closest may be at right and a group at left but we can't change the selection because there
             * are conflicting groups.
             */
            var pointer = currently_selected ? minusPointer : plusPointer;
            var pointer_mat = currently_selected ? minusMat : plusMat;
            // Only face selections and subgroups are accepted; any other hit is treated as open
            // space.
            if (closest != null &&
                (closest is Selection.SelectOnFace ||                // never drag selections
                 closest.IsSubgroup(false)))                         // ignores changes inside a group
            {
            }
            else
            {
                closest = null;
                // On hover, an unusable hit shows the minus pointer in the cannot-apply material;
                // during a drag the mode pointer is kept.
                if (!drag)
                {
                    pointer = minusPointer;
                    pointer_mat = cantApplyMat;
                }

                // The ray is drawn a fixed 15 units along the laser direction, converted into
                // model-local length; with the model uniformly scaled by 0.5 this gives 30.
                length = model.transform.InverseTransformVector(
                    LaserFinder.RayDirection(ctrl) * 15f).magnitude;
                closest_found = false;
            }
            var r = GetRot(ctrl);
            vturn = Quaternion.FromToRotation(r * Vector3.forward, ray.direction);
            OverlayPointer(GetPos(ctrl), vturn * r, pointer);
            OverlayRay(ray, length, pointer_mat);

            return closest_found;
        }

        protected override bool HandleHover(Controller controller)
        {
            bool currently_selected;
            string prefix;
            if (PickSelectionWithLaserLine(controller, out var closest, out currently_selected, false))
            {
                if (!currently_selected)
                    prefix = closest.GetText("select ");
                else
                    prefix = closest.GetText("deselect ");
                if (closest is Selection.SelectOnFace)
                    prefix += " (double/triple click for adjacent)";
                else if (closest.IsSubgroup(true))
                    prefix += " (double-click to open)";


                if (!currently_selected)
                    FlashFlat(controller, closest, Selection.ADD_COLOR);
                else
                    FlashFlat(controller, closest, Selection.SELECTED_COLOR);
            }
            else
            {
                prefix = "deselect all";
                if (!selection.geometry.CurrentGroupIsTopLevel())
                    prefix += " (double-click to close)";

                closest = null;
            }
            CustomHint(controller, prefix, false, false);

            // Selection starts only on the frame the trigger is pressed.
            return (PressDown(controller) && StartLaserSelection(controller, closest, currently_selected));
        }

        bool StartLaserSelection(Controller ctrl, Selection.Select closest, bool currently_selected)
        {
            if (PressDownDoubleClick())
            {
                /* If there is already a wait_for_possible_double_click...
                 * Note that closest can also be null, in which case we're doing a
                 * double- or triple-click on open space.
                 */
                if (wait_for_possible_double_click != null && wait_for_possible_double_click.SameAs(closest))
                {
                    if (wait_for_possible_double_click.IsSubgroup(true))
                    {
                        selection.ClearSelection();
                        // Double-clicking a subgroup clears the selection and opens that group
                        // instead of dragging.
                        T_Select.ActionOpenCloseGroup(((Selection.SelectGroup)wait_for_possible_double_click).topggeom, 0, false);

                        wait_for_possible_double_click = null;
                        return false;           // abort this drag
                    }
                    // False on the first double-click, since an ordinary press set the field to
                    // null; true on a further one from the same controller, so adjacent selection
                    // is extended.
                    var x2 = (detect_triple_click == ctrl);
                    detect_triple_click = ctrl;
                    if (wait_for_possible_double_click is Selection.SelectOnFace)
                    {
                        T_Select.SelectAdjacents(new List<Selection.Select> { wait_for_possible_double_click }, x2);

                        // After adjacent selection the drag must not add more elements, so it only
                        // shows the plus pointer.
                        drag_inactive_pointer = plusPointer;
                        return true;
                    }
                }
                else if (wait_for_possible_double_click == null && closest == null)
                {
                    // Double-click on open space closes the current group.
                    selection.ClearSelection();
                    T_Select.ActionOpenCloseGroup(null, 1, false);

                    wait_for_possible_double_click = null;
                    return false;       // abort this drag
                }
            }
            wait_for_possible_double_click = closest;
            detect_triple_click = null;
            continuing_to_add = !currently_selected;

            if (closest != null)
            {
                ContinueSelection(closest);
                drag_inactive_pointer = null;
            }
            else
            {
                // Clicking open space deselects everything and the drag stays inactive.
                selection.ClearSelection();
                drag_inactive_pointer = minusPointer;
            }
            return true;
        }

        bool ContinueSelection(Selection.Select sel)
        {
            // Returns whether the selection actually changed, which decides the haptic pulse.
            if (continuing_to_add)
                return selection.EnsureSelection(sel);
            else
                return selection.RemoveSelection(sel);
        }

        protected override void HandleDrag(Controller follow_ctrl, Controller other_ctrl = null)
        {
            if (drag_inactive_pointer != null)
            {
                OverlayPointer(GetPos(follow_ctrl), vturn * GetRot(follow_ctrl), drag_inactive_pointer);
            }
            else
            {
                Selection.Select closest;
                bool currently_selected;
                if (PickSelectionWithLaserLine(follow_ctrl, out closest, out currently_selected, true))
                {
                    bool res = ContinueSelection(closest);
                    if (res)
                    {
                        SendHapticPulse(follow_ctrl);
                        // Once a drag has changed something, the next press is not treated as a
                        // double-click on the earlier target.
                        wait_for_possible_double_click = null;
                    }
                }
            }
        }

        protected override bool AlwaysStopAfterTriggerRelease()
        {
            return true;
        }

        public override IEnumerable<PopupMenuItem> ToolMenuCommands(Controller ctrl)
        {
            // Reuses the normal selection tool's menu, flagged for laser use.
            return FindTool<T_Select>().SelectionToolMenuCommands(ctrl, laser: true);
        }
    }
}

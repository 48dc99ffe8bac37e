using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BaroqueUI;

namespace VRSketch4
{
    /* The UI canvas of a popup dialog: a child of the dialog's root object (which holds the PopupDialog, the
     * PopupDialogTool and the dialog's own component).  Its RectTransform is the panel; the controls are below
     * it.  The controllers reach the controls through PopupVRInputModule. */
    public class PopupDialogCanvas : MonoBehaviour
    {
        /* the control selected when the dialog opens, e.g. the input field of a keypad */
        public Selectable initialSelection;

        /* how far (in metres) in front of or behind the panel a controller still points at it */
        public float touchDistance = 0.05f;

        /* the controller that last opened, pointed at or clicked in a popup dialog */
        public static Controller most_recent_ctrl;

        /* called when the trigger is released after a change made while it was pressed (e.g. dragging
         * on the colour wheel); set by the dialog, cleared by it */
        public Action callback_mouse_up;

        static readonly List<PopupDialogCanvas> all_canvases = new List<PopupDialogCanvas>();
        readonly Dictionary<Controller, GameObject> hidden_cursors = new Dictionary<Controller, GameObject>();

        public static IEnumerable<PopupDialogCanvas> AllActive()
        {
            foreach (var pdc in all_canvases.ToArray())
                if (pdc != null && pdc.isActiveAndEnabled)
                    yield return pdc;
        }

        void OnEnable()
        {
            all_canvases.Add(this);
        }

        void OnDisable()
        {
            all_canvases.Remove(this);
            PopupVRInputModule.ForgetCanvas(this);
        }

        void Start()
        {
            if (initialSelection != null)
                initialSelection.Select();
        }

        /* removes the keyboard/pointer selection from every dialog control */
        public static void Deselect()
        {
            var es = EventSystem.current;
            if (es != null && !es.alreadySelecting)
                es.SetSelectedGameObject(null);
        }

        /* the control that 'ctrl' is pressing on in this dialog, or null */
        public GameObject CurrentlyPressing(Controller ctrl)
        {
            return PopupVRInputModule.CurrentlyPressing(ctrl, this);
        }

        /* stops showing the hover state of 'ctrl' (e.g. when a popup menu opens above the dialog) until
         * the controller points at another control */
        public void HideCursor(Controller ctrl)
        {
            if (ctrl == null)
                return;
            hidden_cursors[ctrl] = PopupVRInputModule.LastTarget(ctrl);
            PopupVRInputModule.ExitHover(ctrl, this);
        }

        /* true while the controller stays on the control it was on when its cursor was hidden */
        internal bool CursorHidden(Controller ctrl, GameObject new_target)
        {
            if (!hidden_cursors.TryGetValue(ctrl, out GameObject hidden_on))
                return false;
            if (new_target != hidden_on)
            {
                hidden_cursors.Remove(ctrl);
                return false;
            }
            return true;
        }

        /* Finds the control under 'world_pos': the point is projected on the panel's plane, and must be within
         * touchDistance of it.  Among the active RectTransforms containing the point, the last one in hierarchy
         * order (drawn on top) that has an event handler wins.  Returns null if the point is off the panel. */
        public GameObject FindTarget(Vector3 world_pos, out float distance)
        {
            var rtr = transform as RectTransform;
            distance = float.PositiveInfinity;
            if (rtr == null || !isActiveAndEnabled)
                return null;
            Vector3 local = rtr.InverseTransformPoint(world_pos);
            distance = Mathf.Abs(local.z * rtr.lossyScale.z);
            if (distance > touchDistance || !rtr.rect.Contains(new Vector2(local.x, local.y)))
                return null;

            GameObject best = gameObject;
            foreach (var child in GetComponentsInChildren<RectTransform>())
            {
                if (child == rtr || !HasHandler(child.gameObject) || child.GetComponent<Graphic>() is Graphic g && !g.raycastTarget)
                    continue;
                Vector3 p = child.InverseTransformPoint(world_pos);
                if (child.rect.Contains(new Vector2(p.x, p.y)))
                    best = child.gameObject;
            }
            return best;
        }

        static bool HasHandler(GameObject go)
        {
            foreach (var comp in go.GetComponents<Component>())
                if (comp is IEventSystemHandler && !(comp is Behaviour b && !b.enabled))
                    return true;
            return false;
        }
    }
}

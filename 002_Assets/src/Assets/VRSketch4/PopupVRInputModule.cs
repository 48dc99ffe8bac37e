/*
 * All pointer state lives in the static per-controller table, so Process and the public static
 * helpers (Click, ExitHover, ReleaseAll, ForgetCanvas) act on the same pointers. Each frame
 * Process hands every active controller to ProcessController. If a press is held, that method
 * drives dragging and, on trigger release, Release. Otherwise FindTarget picks the nearest canvas
 * target, MoveHover updates enter, exit and hint, and Press starts a new press on the trigger's
 * rising edge. Press and Release must alternate: st.press set by Press is what routes the next
 * frames into the drag branch.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using BaroqueUI;
using VRSketch4.Dialog;

namespace VRSketch4
{
    /* The input module of the EventSystem: each frame it moves one pointer per VR controller over the open popup
     * dialogs (PopupDialogCanvas) and sends the UI events (enter/exit, down, drag, up, click) to their controls.
     * Keys of a VR keyboard (KeyboardManager) type on press instead of receiving the pointer events. */
    public class PopupVRInputModule : BaseInputModule
    {
        /// <summary>
        /// Lives as long as its controller's entry in 'states'; the same PointerEventData is reused
        /// for every event of that controller.
        /// </summary>
        class PointerState
        {
            internal PointerEventData data;
            internal PopupDialogCanvas canvas;      /* canvas the pointer is over or pressing in */
            internal GameObject hover;
            internal GameObject press;              /* the object that received the pointer down */
            /// <summary>
            /// Trigger state of the previous frame, so that a press fires only on the transition
            /// from released to pressed.
            /// </summary>
            internal bool was_pressed;
            internal GameObject hint_bubble;        /* the hint of the hovered control (HintInPopupDialog) */
        }

        static readonly Dictionary<Controller, PointerState> states = new Dictionary<Controller, PointerState>();

        public override void Process()
        {
            foreach (var ctrl in Baroque.GetControllers())
                if (ctrl != null && ctrl.isActiveAndEnabled)
                    ProcessController(ctrl);
        }

        /// <summary>
        /// A null controller falls back to the most recent one; if there is none, a throwaway state
        /// is returned that is not stored, so nothing done with it persists.
        /// </summary>
        static PointerState GetState(Controller ctrl)
        {
            if (ctrl == null)
                ctrl = PopupDialogCanvas.most_recent_ctrl;
            PointerState st;
            if (ctrl == null)
                return new PointerState { data = new PointerEventData(EventSystem.current) };
            if (!states.TryGetValue(ctrl, out st))
            {
                st = new PointerState { data = new PointerEventData(EventSystem.current) { pointerId = ctrl.index } };
                states[ctrl] = st;
            }
            return st;
        }

        static void ProcessController(Controller ctrl)
        {
            var st = GetState(ctrl);
            bool pressed = ctrl.triggerPressed;
            Vector3 pos = ctrl.position;

            // While a press is held, hover is frozen and the raycast stays on the pressed object,
            // so drag handlers see the controller's current world position.
            if (st.press != null)
            {
                /* dragging: the pressed object keeps the pointer until release */
                SetRaycast(st, st.press, pos);
                if (st.data.pointerDrag != null)
                {
                    // Begin-drag comes on the first frame after the press, before the release
                    // check, so even a quick press and release gets begin, drag and end-drag.
                    if (!st.data.dragging)
                    {
                        st.data.dragging = true;
                        ExecuteEvents.Execute(st.data.pointerDrag, st.data, ExecuteEvents.beginDragHandler);
                    }
                    ExecuteEvents.Execute(st.data.pointerDrag, st.data, ExecuteEvents.dragHandler);
                }
                if (!pressed)
                {
                    PopupDialogCanvas canvas;
                    GameObject target = FindTarget(pos, out canvas);
                    // The object under the pointer at release, not the pressed one, decides in
                    // Release whether a click is sent.
                    Release(st, target);
                }
                st.was_pressed = pressed;
                return;
            }

            PopupDialogCanvas pdc;
            GameObject tgt = FindTarget(pos, out pdc);
            if (pdc != null)
            {
                PopupDialogCanvas.most_recent_ctrl = ctrl;
                // When the canvas reports the cursor hidden for this controller and target, the
                // target is dropped, so nothing is hovered or pressed there.
                if (pdc.CursorHidden(ctrl, tgt))
                    tgt = null;
            }
            MoveHover(ctrl, st, pdc, tgt, pos);
            // was_pressed is updated even with no target, so holding the trigger while moving onto
            // a control does not press it.
            if (pressed && !st.was_pressed && tgt != null)
                Press(ctrl, st, pdc, tgt);
            st.was_pressed = pressed;
        }

        /// <summary>
        /// Each active canvas reports its own target and distance; the smallest distance wins, and
        /// 'canvas' is left null if no canvas has a target.
        /// </summary>
        static GameObject FindTarget(Vector3 pos, out PopupDialogCanvas canvas)
        {
            canvas = null;
            GameObject best = null;
            float best_distance = float.PositiveInfinity;
            foreach (var pdc in PopupDialogCanvas.AllActive())
            {
                var target = pdc.FindTarget(pos, out float distance);
                if (target != null && distance < best_distance)
                {
                    best = target;
                    best_distance = distance;
                    canvas = pdc;
                }
            }
            return best;
        }

        static void SetRaycast(PointerState st, GameObject go, Vector3 pos)
        {
            var rc = new RaycastResult { gameObject = go, worldPosition = pos };
            // The normal faces back out of the object, opposite its forward axis.
            if (go != null)
                rc.worldNormal = -go.transform.forward;
            st.data.pointerCurrentRaycast = rc;
        }

        static void MoveHover(Controller ctrl, PointerState st, PopupDialogCanvas pdc, GameObject target, Vector3 pos)
        {
            SetRaycast(st, target, pos);
            // Events and the hint are redone only when the hovered object changes; the hover event
            // below is sent every frame.
            if (st.hover != target)
            {
                /* as Unity: exit the objects left (up to the one holding both), enter the new ones below it */
                Transform common = CommonRoot(st.hover, target);
                for (Transform t = st.hover != null ? st.hover.transform : null; t != null && t != common; t = t.parent)
                    ExecuteEvents.Execute(t.gameObject, st.data, ExecuteEvents.pointerExitHandler);
                if (st.hint_bubble != null)
                    Destroy(st.hint_bubble);
                st.hint_bubble = null;
                st.hover = target;
                st.canvas = pdc;
                st.data.pointerEnter = target;
                if (target != null)
                {
                    for (Transform t = target.transform; t != common; t = t.parent)
                        ExecuteEvents.Execute(t.gameObject, st.data, ExecuteEvents.pointerEnterHandler);
                    var hint = target.GetComponentInParent<HintInPopupDialog>();
                    // Follows delegateTo links to the hint that speaks for the control, stopping
                    // at one that delegates to itself.
                    while (hint != null && hint.delegateTo != null && hint.delegateTo != hint)
                        hint = hint.delegateTo;
                    if (hint != null && !string.IsNullOrEmpty(hint.hint))
                        st.hint_bubble = hint.CreateHint(ctrl);
                }
            }
            // ExecuteHierarchy delivers it to the nearest object, from the target upward, that
            // implements ICustomPointerHoverHandler.
            if (target != null)
                ExecuteEvents.ExecuteHierarchy(target, st.data, hoverHandler);
        }

        static Transform CommonRoot(GameObject a, GameObject b)
        {
            // Returns the nearest shared ancestor. It is null when either object is null or they
            // share no root, and then the exit loop in MoveHover walks the old hover's whole
            // parent chain.
            for (Transform t = a != null && b != null ? a.transform : null; t != null; t = t.parent)
                for (Transform u = b.transform; u != null; u = u.parent)
                    if (u == t)
                        return t;
            return null;
        }

        /* sent each frame to the object under the pointer */
        static readonly ExecuteEvents.EventFunction<ICustomPointerHoverHandler> hoverHandler =
            (handler, data) => handler.OnHover((PointerEventData)data);

        static void Press(Controller ctrl, PointerState st, PopupDialogCanvas pdc, GameObject target)
        {
            if (ctrl != null)
                PopupDialogCanvas.most_recent_ctrl = ctrl;
            // A keyboard key takes the press whole: no pointer-down is sent and st.press stays
            // null, so there is no drag or release for it.
            var keyboard = target.GetComponentInParent<KeyboardManager>();
            if (keyboard != null && keyboard.SendKeyPressFrom(target))
                return;

            var data = st.data;
            data.eligibleForClick = true;
            data.rawPointerPress = target;
            // A VR pointer has no screen position, so the press position is left at zero.
            data.pressPosition = Vector2.zero;
            data.pointerPressRaycast = data.pointerCurrentRaycast;
            GameObject handler = ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerDownHandler);
            // Falls back to the click handler so that a control with no pointer-down handler still
            // gets its click at release.
            if (handler == null)
                handler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(target);
            data.pointerPress = handler;
            // The drag handler is searched on its own, so it may be a different object from the
            // one receiving up and click.
            data.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(target);
            if (data.pointerDrag != null)
                ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.initializePotentialDrag);
            st.press = target;
            st.canvas = pdc;
        }

        /// <summary>
        /// Sends pointer-up, then click, then end-drag, and clears the press so the next frame goes
        /// back to hovering.
        /// </summary>
        static void Release(PointerState st, GameObject target_now)
        {
            var data = st.data;
            if (data.pointerPress != null)
                ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
            GameObject click_handler = target_now == null ? null : ExecuteEvents.GetEventHandler<IPointerClickHandler>(target_now);
            // Example: pressing a button and releasing over another control gives different click
            // handlers, so only pointer-up is sent; a null 'target_now' never clicks.
            if (data.pointerPress != null && click_handler == data.pointerPress && data.eligibleForClick)
                ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerClickHandler);
            if (data.pointerDrag != null && data.dragging)
                ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.endDragHandler);

            data.eligibleForClick = false;
            data.pointerPress = null;
            data.rawPointerPress = null;
            data.pointerDrag = null;
            data.dragging = false;
            st.press = null;

            var canvas = st.canvas;
            if (canvas != null && canvas.callback_mouse_up != null)
            {
                var cb = canvas.callback_mouse_up;
                // The canvas's mouse-up callback is one-shot; it is cleared before the call, so a
                // callback that sets a new one keeps it.
                canvas.callback_mouse_up = null;
                cb();
            }
        }

        /* A whole click (press and release) on 'target' by 'ctrl' (by default the most recent controller):
         * what the device stand-in sends for a click on a UI object. */
        public static void Click(GameObject target, Controller ctrl = null)
        {
            // Inactive targets are ignored, since no real pointer could reach them.
            if (target == null || !target.activeInHierarchy)
                return;
            if (ctrl == null)
                ctrl = PopupDialogCanvas.most_recent_ctrl;
            var pdc = target.GetComponentInParent<PopupDialogCanvas>();
            var st = GetState(ctrl);
            // A pending press is ended first, with no target, so it finishes without a click.
            if (st.press != null)
                Release(st, null);
            // The pointer is put at the target's own position, and enter events go to it as for a
            // real hover.
            MoveHover(ctrl, st, pdc, target, target.transform.position);
            Press(ctrl, st, pdc, target);
            // Press leaves st.press null when a keyboard key took it, and then there is nothing to
            // release.
            if (st.press != null)
                Release(st, target);
        }

        /* the object that 'ctrl' is pressing on in 'canvas' (any canvas if null) */
        public static GameObject CurrentlyPressing(Controller ctrl, PopupDialogCanvas canvas)
        {
            PointerState st;
            if (ctrl == null || !states.TryGetValue(ctrl, out st) || st.press == null)
                return null;
            // Returns null when the press belongs to a different canvas than the one asked for.
            return canvas == null || st.canvas == canvas ? st.press : null;
        }

        public static GameObject LastTarget(Controller ctrl)
        {
            PointerState st;
            // Null for a controller that has never been processed.
            return ctrl != null && states.TryGetValue(ctrl, out st) ? st.hover : null;
        }

        /* ends the hover state of 'ctrl' on 'canvas' */
        public static void ExitHover(Controller ctrl, PopupDialogCanvas canvas)
        {
            PointerState st;
            // Only when this controller's hover belongs to that canvas and no press is held;
            // MoveHover with null sends the exits and removes the hint.
            if (ctrl != null && states.TryGetValue(ctrl, out st) && st.canvas == canvas && st.press == null)
                MoveHover(ctrl, st, null, null, ctrl.position);
        }

        /* releases every pointer without a click (another tool takes the controllers) */
        public static void ReleaseAll()
        {
            foreach (var st in states.Values)
            {
                if (st.press != null)
                {
                    // The click flag is cleared, so Release sends pointer-up and end-drag but no
                    // click.
                    st.data.eligibleForClick = false;
                    Release(st, null);
                }
                st.was_pressed = true;      /* wait for the trigger to be released before pressing again */
            }
        }

        /// <summary>
        /// Drops every reference to the canvas without sending exit, up or end-drag events to its
        /// objects.
        /// </summary>
        internal static void ForgetCanvas(PopupDialogCanvas canvas)
        {
            foreach (var st in states.Values)
                if (st.canvas == canvas)
                {
                    st.canvas = null;
                    st.hover = null;
                    st.press = null;
                    st.data.pointerPress = null;
                    st.data.pointerDrag = null;
                    st.data.dragging = false;
                }
        }
    }
}

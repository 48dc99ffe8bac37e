// Stand-in for the tracker object returned by BaroqueUI.Controller.GlobalTracker (the maker's VR UI library,
// written from its callers): the controller events its owner subscribes to, fired by BaroqueRig each frame.
using UnityEngine;

namespace BaroqueUI
{
    public class ControllerTracker
    {
        public readonly MonoBehaviour owner;

        public event ControllerEvent onTouchPressDown;      // the touchpad gets pressed
        public event ControllerEvent onTouchPressDrag;      // each later frame while it stays pressed
        public event ControllerEvent onTouchPressUp;        // it is released
        public event ControllerEvent onMenuClick;           // the menu button gets pressed
        public event ControllersUpdateEvent onControllersUpdate;   // every frame, with the controllers being tracked

        internal ControllerTracker(MonoBehaviour owner) { this.owner = owner; }

        internal bool Live { get { return owner != null && owner.isActiveAndEnabled; } }

        internal void FireTouchPressDown(Controller c) { onTouchPressDown?.Invoke(c); }
        internal void FireTouchPressDrag(Controller c) { onTouchPressDrag?.Invoke(c); }
        internal void FireTouchPressUp(Controller c) { onTouchPressUp?.Invoke(c); }
        internal void FireMenuClick(Controller c) { onMenuClick?.Invoke(c); }
        internal void FireControllersUpdate(Controller[] active) { onControllersUpdate?.Invoke(active); }
    }
}

// Stand-in-only part of the BaroqueUI stand-in (no counterpart in the real library): the state of the VR devices
// that the VR runtime would report. The start (Player) sets it from typed commands; each frame the controllers
// (see BaroqueRig) read it and fire their events. Positions are metres in the tracking space (the camera rig,
// which stays at the world origin); rotations are built from yaw/pitch/roll in degrees by Angles().
using UnityEngine;

namespace BaroqueUI
{
    public static class DeviceState
    {
        public class Hand
        {
            public bool tracked = true;             // false: the controller is off / lost (not ready, not passed to onControllersUpdate)
            public Vector3 position;
            public Quaternion rotation = Quaternion.identity;
            public bool trigger, grip, menu;        // pressed
            public Vector2 touchpad;                // -1..1
            public bool touchpadTouched, touchpadPressed;
        }

        public static Vector3 headPosition = new Vector3(0f, 1.7f, 0f);
        public static Quaternion headRotation = Quaternion.identity;
        public static readonly Hand left = new Hand { position = new Vector3(-0.2f, 1.2f, 0.3f) };
        public static readonly Hand right = new Hand { position = new Vector3(0.2f, 1.2f, 0.3f) };

        /* index 0 = left, 1 = right (the Controller.index of the controller reading it) */
        public static Hand GetHand(int index) { return index == 0 ? left : right; }

        /* 'L' or 'R' (either case) */
        public static Hand GetHand(char side) { return char.ToUpperInvariant(side) == 'L' ? left : right; }

        public static Quaternion Angles(float yaw, float pitch, float roll) { return Quaternion.Euler(pitch, yaw, roll); }

        /* "touch": touched; "press": touched and pressed; "release": neither.  The position is kept in all cases. */
        public static void SetTouchpad(Hand hand, float x, float y, string action)
        {
            hand.touchpad = new Vector2(x, y);
            hand.touchpadTouched = action == "touch" || action == "press";
            hand.touchpadPressed = action == "press";
        }
    }
}

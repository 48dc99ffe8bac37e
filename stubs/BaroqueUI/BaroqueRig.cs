// Stand-in-only part of the BaroqueUI stand-in: the hidden camera rig that the real library builds from the VR
// runtime. Created on first use of Baroque or Controller.GlobalTracker; its Update (run by UnityEngine.EngineLoop)
// copies DeviceState into the head and the two controllers, then fires the trackers' events.
using System.Collections.Generic;
using UnityEngine;

namespace BaroqueUI
{
    internal class BaroqueRig : MonoBehaviour
    {
        static BaroqueRig s_rig;

        internal Transform head;
        internal Camera headCamera;
        internal Controller[] controllers;
        readonly List<ControllerTracker> trackers = new List<ControllerTracker>();
        bool[] prev_pad_pressed = new bool[2], prev_menu = new bool[2];

        internal static BaroqueRig Get()
        {
            if (s_rig == null)
            {
                GameObject go = new GameObject("[CameraRig]");
                DontDestroyOnLoad(go);
                s_rig = go.AddComponent<BaroqueRig>();
                s_rig.Build();
            }
            return s_rig;
        }

        void Build()
        {
            GameObject h = new GameObject("Camera (head)");
            h.transform.SetParent(transform, false);
            headCamera = h.AddComponent<Camera>();
            head = h.transform;

            controllers = new Controller[2];
            for (int i = 0; i < 2; i++)
            {
                GameObject c = new GameObject(i == 0 ? "Controller (left)" : "Controller (right)");
                c.transform.SetParent(transform, false);
                Controller ctrl = c.AddComponent<Controller>();
                ctrl.index = i;
                GameObject hs = new GameObject("Hotspot");
                hs.transform.SetParent(c.transform, false);
                ctrl.hotspot = hs.transform;
                controllers[i] = ctrl;
            }
            ReadDevices(0f);
        }

        internal ControllerTracker GetTracker(MonoBehaviour owner)
        {
            foreach (ControllerTracker t in trackers)
                if (t.owner == owner)
                    return t;
            ControllerTracker tracker = new ControllerTracker(owner);
            trackers.Add(tracker);
            return tracker;
        }

        void ReadDevices(float dt)
        {
            head.localPosition = DeviceState.headPosition;
            head.localRotation = DeviceState.headRotation;

            foreach (Controller c in controllers)
            {
                DeviceState.Hand hand = DeviceState.GetHand(c.index);
                Vector3 prev_pos = c.transform.position;
                Quaternion prev_rot = c.transform.rotation;
                c.transform.localPosition = hand.position;
                c.transform.localRotation = hand.rotation;
                c.isReady = hand.tracked;
                c.triggerPressed = hand.tracked && hand.trigger;
                c.gripPressed = hand.tracked && hand.grip;
                c.menuPressed = hand.tracked && hand.menu;
                c.touchpadTouched = hand.tracked && hand.touchpadTouched;
                c.touchpadPressed = hand.tracked && hand.touchpadPressed;
                c.touchpadPosition = c.touchpadTouched ? hand.touchpad : Vector2.zero;

                if (dt > 0f)
                {
                    c.velocity = (c.transform.position - prev_pos) / dt;
                    (c.transform.rotation * Quaternion.Inverse(prev_rot)).ToAngleAxis(out float angle, out Vector3 axis);
                    if (angle > 180f) angle -= 360f;
                    c.angularVelocity = float.IsFinite(axis.x) ? axis * (angle * Mathf.Deg2Rad / dt) : Vector3.zero;
                }
            }
        }

        void Update()
        {
            ReadDevices(Time.deltaTime);

            List<Controller> active = new List<Controller>();
            foreach (Controller c in controllers)
                if (c.isReady)
                    active.Add(c);

            trackers.RemoveAll(t => t.owner == null);
            foreach (ControllerTracker t in trackers.ToArray())
            {
                foreach (Controller c in controllers)
                {
                    if (!t.Live) break;
                    int i = c.index;
                    if (c.touchpadPressed && !prev_pad_pressed[i]) t.FireTouchPressDown(c);
                    else if (c.touchpadPressed) t.FireTouchPressDrag(c);
                    else if (prev_pad_pressed[i]) t.FireTouchPressUp(c);
                    if (c.menuPressed && !prev_menu[i] && t.Live) t.FireMenuClick(c);
                }
                if (t.Live)
                    t.FireControllersUpdate(active.ToArray());
            }

            foreach (Controller c in controllers)
            {
                prev_pad_pressed[c.index] = c.touchpadPressed;
                prev_menu[c.index] = c.menuPressed;
            }
        }
    }
}

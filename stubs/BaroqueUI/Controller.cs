// Stand-in for BaroqueUI.Controller (the maker's VR UI library, written from its callers): one hand controller.
// Its pose and buttons are copied once a frame from DeviceState by the hidden BaroqueRig, which also fires the
// events of the trackers made by GlobalTracker().  index 0 is the left hand, 1 the right hand.
using System;
using UnityEngine;

namespace BaroqueUI
{
    public enum EControllerButton
    {
        Trigger,
        Grip,
        Menu,
        Touchpad,
        Stylus,
    }

    public delegate void ControllersUpdateEvent(Controller[] controllers);
    public delegate void ControllerEvent(Controller controller);

    public class Controller : MonoBehaviour
    {
        public enum Model
        {
            HTCVive,
            OculusTouch,
            Knuckles,
            PicoNeo3,
            Other,
        }

        /* builds a custom hint display on the controller (passed to SetControllerHints) */
        public delegate void CreateCustomHint(Controller controller, Transform parent);

        /* the debug button of the real library; no such button on the stand-in devices */
        public static bool debugPressed { get { return false; } }

        public int index { get; internal set; }
        public Model controllerModel { get; internal set; } = Model.HTCVive;
        public bool isReady { get; internal set; }
        public bool isTrackingWithSomeConfidence { get { return isReady; } }

        public Vector3 position { get { return transform.position; } }
        public Quaternion rotation { get { return transform.rotation; } }
        public Vector3 forward { get { return transform.forward; } }
        public Vector3 velocity { get; internal set; }
        public Vector3 angularVelocity { get; internal set; }     // radians per second, world axes
        /* the pointing tip of the controller */
        public Transform hotspot { get; internal set; }

        public bool triggerPressed { get; internal set; }
        public bool gripPressed { get; internal set; }
        public bool menuPressed { get; internal set; }
        public bool touchpadTouched { get; internal set; }
        public bool touchpadPressed { get; internal set; }
        public Vector2 touchpadPosition { get; internal set; }

        /* the hints last given with SetControllerHints: trigger, grip, joystick, touchpad, menu */
        public string[] controllerHints { get; private set; } = new string[5];
        public CreateCustomHint customHint { get; private set; }

        Transform pointer;

        public bool GetButton(EControllerButton button)
        {
            switch (button)
            {
                case EControllerButton.Trigger: return triggerPressed;
                case EControllerButton.Grip: return gripPressed;
                case EControllerButton.Menu: return menuPressed;
                case EControllerButton.Touchpad: return touchpadPressed;
                default: return false;      // no stylus on the stand-in devices
            }
        }

        /* vibration: the stand-in devices have no motor */
        public void HapticPulse(int durationMicroSec = 500) { }

        /* replaces the pointer shown at the hotspot by an instance of 'prefab' (none if null); returns its transform */
        public Transform SetPointer(GameObject prefab)
        {
            if (pointer != null)
                Destroy(pointer.gameObject);
            pointer = null;
            if (prefab != null)
            {
                GameObject go = Instantiate(prefab, hotspot, false);
                go.SetActive(true);
                pointer = go.transform;
            }
            return pointer;
        }

        /* shows or hides the scroll wheel drawn on the touchpad */
        public void SetScrollWheel(bool visible) { scrollWheelVisible = visible; }
        public bool scrollWheelVisible { get; private set; }

        public void SetControllerHints(string trigger, string grip, string joystick, string touchpad, string menu,
                                       CreateCustomHint create_custom_hint)
        {
            controllerHints = new string[] { trigger, grip, joystick, touchpad, menu };
            customHint = create_custom_hint;
        }

        /* per-controller data kept by the caller in 'array' (created on first use), one entry per controller index */
        public ref T GetAdditionalData<T>(ref T[] array) where T : new()
        {
            if (array == null || array.Length <= index)
                Array.Resize(ref array, Math.Max(2, index + 1));
            for (int i = 0; i < array.Length; i++)      /* every controller's slot holds its data */
                if (array[i] == null)
                    array[i] = new T();
            return ref array[index];
        }

        /* the events of the controllers, fired every frame while 'owner' is active and enabled */
        public static ControllerTracker GlobalTracker(MonoBehaviour owner)
        {
            return BaroqueRig.Get().GetTracker(owner);
        }
    }
}

// Stand-in for UnityEngine.EventSystems.AbstractEventData, BaseEventData, PointerEventData, AxisEventData
// and RaycastResult: the data an event carries to its handlers.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class AbstractEventData
    {
        protected bool m_Used;
    }

    public class BaseEventData : AbstractEventData
    {
        readonly EventSystem m_EventSystem;
        public BaseEventData(EventSystem eventSystem) { m_EventSystem = eventSystem; }
    }

    public class AxisEventData : BaseEventData
    {
        public AxisEventData(EventSystem eventSystem) : base(eventSystem) { }
    }

    public struct RaycastResult
    {
        GameObject m_GameObject;
        public GameObject gameObject { get { return m_GameObject; } set { m_GameObject = value; } }
        public float distance;
        public float index;
        public int depth;
        public Vector3 worldPosition;
        public Vector3 worldNormal;
        public override string ToString() { return "Name: " + gameObject + "\nworldPosition: " + worldPosition + "\ndistance: " + distance; }
    }

    public class PointerEventData : BaseEventData
    {
        /// <summary>
        /// Only Left is defined in this stub, unlike Unity's enum, which also has Right = 1 and
        /// Middle = 2.
        /// </summary>
        public enum InputButton { Left = 0 }

        GameObject m_PointerPress;

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
            eligibleForClick = false;
            pointerId = -1;
            useDragThreshold = true;
            dragging = false;
            button = InputButton.Left;
        }

        public GameObject pointerEnter { get; set; }
        public GameObject lastPress { get; private set; }
        public GameObject rawPointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
        public GameObject pointerPress
        {
            get { return m_PointerPress; }
            set { if (m_PointerPress == value) return; lastPress = m_PointerPress; m_PointerPress = value; }
        }
        public RaycastResult pointerCurrentRaycast { get; set; }
        public RaycastResult pointerPressRaycast { get; set; }
        public List<GameObject> hovered = new List<GameObject>();
        public bool eligibleForClick { get; set; }
        public int pointerId { get; set; }
        public Vector2 pressPosition { get; set; }
        public bool useDragThreshold { get; set; }
        public bool dragging { get; set; }
        public InputButton button { get; set; }
    }
}

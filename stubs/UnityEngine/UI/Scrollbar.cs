// Stand-in for UnityEngine.UI.Scrollbar: value and size in 0..1 (value stepped when it has steps), a change
// fires onValueChanged (not SetValueWithoutNotify); the handle rect's anchors follow value and size.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    /// <summary>
    /// Unlike Unity's Scrollbar, this stub handles no dragging, track clicks or arrow-key move
    /// events, so its value changes only when code sets it.
    /// </summary>
    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }

        [Serializable]
        public class ScrollEvent : UnityEvent<float> { }

        [SerializeField] RectTransform m_HandleRect;
        [SerializeField] Direction m_Direction = Direction.LeftToRight;
        [SerializeField] float m_Value;
        [SerializeField] float m_Size = 0.2f;
        [SerializeField] int m_NumberOfSteps = 0;
        [SerializeField] ScrollEvent m_OnValueChanged = new ScrollEvent();

        public RectTransform handleRect { get { return m_HandleRect; } set { m_HandleRect = value; UpdateVisuals(); } }
        public Direction direction { get { return m_Direction; } set { m_Direction = value; UpdateVisuals(); } }
        public float value
        {
            get
            {
                float v = m_Value;
                if (m_NumberOfSteps > 1) v = Mathf.Round(v * (m_NumberOfSteps - 1)) / (m_NumberOfSteps - 1);
                return v;
            }
            set { Set(value); }
        }
        public virtual void SetValueWithoutNotify(float input) { Set(input, false); }
        public float size { get { return m_Size; } set { float s = Mathf.Clamp01(value); if (s == m_Size) return; m_Size = s; UpdateVisuals(); } }
        public ScrollEvent onValueChanged { get { return m_OnValueChanged; } set { m_OnValueChanged = value; } }

        void Set(float input, bool sendCallback = true)
        {
            float old = value;
            m_Value = Mathf.Clamp01(input);
            if (old == value) return;
            UpdateVisuals();
            if (sendCallback)
                m_OnValueChanged.Invoke(value);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            Set(m_Value, false);
            UpdateVisuals();
        }

        void UpdateVisuals()
        {
            if (m_HandleRect == null) return;
            int axis = m_Direction == Direction.LeftToRight || m_Direction == Direction.RightToLeft ? 0 : 1;
            bool reverse = m_Direction == Direction.RightToLeft || m_Direction == Direction.TopToBottom;
            Vector2 anchorMin = Vector2.zero, anchorMax = Vector2.one;
            float movement = Mathf.Clamp01(value) * (1 - m_Size);
            if (reverse)
            {
                anchorMin[axis] = 1 - movement - m_Size;
                anchorMax[axis] = 1 - movement;
            }
            else
            {
                anchorMin[axis] = movement;
                anchorMax[axis] = movement + m_Size;
            }
            m_HandleRect.anchorMin = anchorMin;
            m_HandleRect.anchorMax = anchorMax;
        }
    }
}

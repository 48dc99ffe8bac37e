// Stand-in for UnityEngine.UI.ScrollRect: the content's position inside the viewport as normalized positions
// (read from and written to content.localPosition), onValueChanged fired in LateUpdate when the content moved,
// and linked scrollbars kept in step both ways. No dragging, inertia or elasticity.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class ScrollRect : UIBehaviour
    {

        [Serializable]
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        [SerializeField] RectTransform m_Content;
        [SerializeField] RectTransform m_Viewport;
        [SerializeField] Scrollbar m_HorizontalScrollbar;
        [SerializeField] Scrollbar m_VerticalScrollbar;
        [SerializeField] ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();
        [NonSerialized] Vector3 m_PrevPosition;
        [NonSerialized] bool m_HasPrev;

        public bool horizontal = true;
        public bool vertical = true;
        public float elasticity = 0.1f;
        public bool inertia = true;
        public Vector2 velocity { get; set; }

        public RectTransform content { get { return m_Content; } set { m_Content = value; } }
        public RectTransform viewport { get { return m_Viewport; } set { m_Viewport = value; } }
        public ScrollRectEvent onValueChanged { get { return m_OnValueChanged; } set { m_OnValueChanged = value; } }
        protected RectTransform viewRect { get { return m_Viewport != null ? m_Viewport : (RectTransform)transform; } }

        public Scrollbar verticalScrollbar
        {
            get { return m_VerticalScrollbar; }
            set { Link(m_VerticalScrollbar, value, SetVerticalNormalizedPosition); m_VerticalScrollbar = value; }
        }

        void Link(Scrollbar old, Scrollbar bar, UnityAction<float> call)
        {
            if (old != null) old.onValueChanged.RemoveListener(call);
            // The listener is added only while this component is active and enabled; Unity's
            // setter checks the scroll axis flag instead.
            if (bar != null && isActiveAndEnabled) bar.onValueChanged.AddListener(call);
        }

        public Vector2 normalizedPosition
        {
            get { return new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition); }
            set { SetNormalizedPosition(value.x, 0); SetNormalizedPosition(value.y, 1); }
        }
        public float horizontalNormalizedPosition { get { return GetNormalizedPosition(0); } set { SetNormalizedPosition(value, 0); } }
        public float verticalNormalizedPosition { get { return GetNormalizedPosition(1); } set { SetNormalizedPosition(value, 1); } }
        void SetHorizontalNormalizedPosition(float value) { SetNormalizedPosition(value, 0); }
        void SetVerticalNormalizedPosition(float value) { SetNormalizedPosition(value, 1); }

        // content bounds in the view's local space, and the view's rect
        void GetBounds(int axis, out float contentMin, out float contentSize, out float viewMin, out float viewSize)
        {
            Rect view = viewRect.rect;
            viewMin = axis == 0 ? view.xMin : view.yMin;
            viewSize = axis == 0 ? view.width : view.height;
            if (m_Content == null)
            {
                contentMin = viewMin; contentSize = 0f;
                return;
            }
            Rect r = m_Content.rect;
            float min = float.PositiveInfinity, max = float.NegativeInfinity;
            for (int i = 0; i < 4; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? r.xMin : r.xMax, (i & 2) == 0 ? r.yMin : r.yMax, 0f);
                Vector3 p = viewRect.InverseTransformPoint(m_Content.TransformPoint(corner));
                min = Mathf.Min(min, p[axis]);
                max = Mathf.Max(max, p[axis]);
            }
            contentMin = min;
            contentSize = max - min;
        }

        float GetNormalizedPosition(int axis)
        {
            GetBounds(axis, out float contentMin, out float contentSize, out float viewMin, out float viewSize);
            if (contentSize <= viewSize || Mathf.Approximately(contentSize, viewSize))
                return viewMin > contentMin ? 1f : 0f;
            return (viewMin - contentMin) / (contentSize - viewSize);
        }

        protected virtual void SetNormalizedPosition(float value, int axis)
        {
            if (m_Content == null) return;
            GetBounds(axis, out float contentMin, out float contentSize, out float viewMin, out float viewSize);
            // Content smaller than the view is not padded to the view's size as in Unity, so
            // hidden goes negative. With a 100-unit view and 60-unit content, 0 puts the content's
            // lower edge on the view's and 1 moves it 40 up.
            float hidden = contentSize - viewSize;
            float newMin = viewMin - value * hidden;
            Vector3 local = m_Content.localPosition;
            float newLocal = local[axis] + newMin - contentMin;
            if (Mathf.Abs(local[axis] - newLocal) > 0.01f)
            {
                local[axis] = newLocal;
                m_Content.localPosition = local;
                Vector2 v = velocity;
                v[axis] = 0f;
                velocity = v;
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            Link(null, m_HorizontalScrollbar, SetHorizontalNormalizedPosition);
            Link(null, m_VerticalScrollbar, SetVerticalNormalizedPosition);
        }

        protected override void OnDisable()
        {
            if (m_HorizontalScrollbar != null) m_HorizontalScrollbar.onValueChanged.RemoveListener(SetHorizontalNormalizedPosition);
            if (m_VerticalScrollbar != null) m_VerticalScrollbar.onValueChanged.RemoveListener(SetVerticalNormalizedPosition);
            m_HasPrev = false;
            base.OnDisable();
        }

        protected virtual void LateUpdate()
        {
            if (m_Content == null) return;
            Vector3 pos = m_Content.localPosition;
            // Only a move of the content counts; Unity also fires when the content or view bounds
            // change size.
            if (m_HasPrev && pos == m_PrevPosition) return;
            bool moved = m_HasPrev;
            m_PrevPosition = pos;
            m_HasPrev = true;
            // Only the bars' values are kept in step; Unity also sets each bar's size to the share
            // of the content that is visible.
            if (m_HorizontalScrollbar != null) m_HorizontalScrollbar.SetValueWithoutNotify(horizontalNormalizedPosition);
            if (m_VerticalScrollbar != null) m_VerticalScrollbar.SetValueWithoutNotify(verticalNormalizedPosition);
            if (moved)
                m_OnValueChanged.Invoke(normalizedPosition);
        }
    }
}

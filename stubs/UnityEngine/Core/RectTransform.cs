// Stand-in for UnityEngine.RectTransform: the UI layout rectangle (anchors, pivot, size, anchored position) computed
// in the parent's rectangle as Unity does; localPosition stays the stored value.
using System;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public enum Edge { Left = 0, Right = 1, Top = 2, Bottom = 3 }
        public enum Axis { Horizontal = 0, Vertical = 1 }
#pragma warning disable 67
#pragma warning restore 67

        Vector2 m_anchorMin = new Vector2(0.5f, 0.5f), m_anchorMax = new Vector2(0.5f, 0.5f);
        Vector2 m_sizeDelta = new Vector2(100f, 100f), m_pivot = new Vector2(0.5f, 0.5f);

        public RectTransform() { }

        Rect ParentRect { get { return m_parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f); } }
        // anchor reference point (in the parent's local space) that anchoredPosition is relative to
        Vector2 AnchorReference
        {
            get
            {
                Rect pr = ParentRect;
                float ax = pr.x + pr.width * (m_anchorMin.x + (m_anchorMax.x - m_anchorMin.x) * m_pivot.x);
                float ay = pr.y + pr.height * (m_anchorMin.y + (m_anchorMax.y - m_anchorMin.y) * m_pivot.y);
                return new Vector2(ax, ay);
            }
        }
        Vector2 AnchorSize { get { Rect pr = ParentRect; return new Vector2(pr.width * (m_anchorMax.x - m_anchorMin.x), pr.height * (m_anchorMax.y - m_anchorMin.y)); } }

        public Rect rect
        {
            get
            {
                Vector2 size = AnchorSize + m_sizeDelta;
                return new Rect(-m_pivot.x * size.x, -m_pivot.y * size.y, size.x, size.y);
            }
        }
        public Vector2 anchoredPosition
        {
            // Because localPosition is the stored value, a change of the parent's rectangle shifts
            // this result, unlike Unity, where anchoredPosition is kept and the local position
            // moves with the anchors.
            get { Vector2 r = AnchorReference; return new Vector2(m_localPosition.x - r.x, m_localPosition.y - r.y); }
            set { Vector2 r = AnchorReference; localPosition = new Vector3(value.x + r.x, value.y + r.y, m_localPosition.z); }
        }
        public Vector2 anchorMin { get { return m_anchorMin; } set { KeepPosition(() => m_anchorMin = value); } }
        public Vector2 anchorMax { get { return m_anchorMax; } set { KeepPosition(() => m_anchorMax = value); } }
        public Vector2 pivot { get { return m_pivot; } set { KeepPosition(() => m_pivot = value); } }
        public Vector2 sizeDelta { get { return m_sizeDelta; } set { Resize(() => m_sizeDelta = value); } }
        public Vector2 offsetMin
        {
            get { return anchoredPosition - new Vector2(m_sizeDelta.x * m_pivot.x, m_sizeDelta.y * m_pivot.y); }
            set
            {
                Vector2 d = value - offsetMin;
                Resize(() => m_sizeDelta -= d);
                anchoredPosition += new Vector2(d.x * (1f - m_pivot.x), d.y * (1f - m_pivot.y));
            }
        }
        public Vector2 offsetMax
        {
            get { return anchoredPosition + new Vector2(m_sizeDelta.x * (1f - m_pivot.x), m_sizeDelta.y * (1f - m_pivot.y)); }
            set
            {
                Vector2 d = value - offsetMax;
                Resize(() => m_sizeDelta += d);
                anchoredPosition += new Vector2(d.x * m_pivot.x, d.y * m_pivot.y);
            }
        }
        void KeepPosition(Action change) { Vector2 ap = anchoredPosition; Resize(change); anchoredPosition = ap; }

        // a change of the rectangle's size sends OnRectTransformDimensionsChange to the scripts of this object and of
        // the children whose size follows it (stretched anchors)
        void Resize(Action change)
        {
            Vector2 before = rect.size;
            change();
            Changed();
            if (rect.size != before) DimensionsChanged();
        }
        void DimensionsChanged()
        {
            if (m_gameObject == null || !m_gameObject.isLive) return;
            foreach (MonoBehaviour mb in m_gameObject.GetComponents<MonoBehaviour>())
                if (mb.m_enabled) EngineLoop.Call(mb, "OnRectTransformDimensionsChange");
            foreach (Transform c in m_children.ToArray())
                if (c is RectTransform r && (r.m_anchorMin.x != r.m_anchorMax.x || r.m_anchorMin.y != r.m_anchorMax.y)) r.DimensionsChanged();
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 s = m_sizeDelta;
            Vector2 a = AnchorSize;
            s[i] = size - a[i];
            sizeDelta = s;
        }
        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            int axis = (edge == Edge.Top || edge == Edge.Bottom) ? 1 : 0;
            bool end = edge == Edge.Top || edge == Edge.Right;
            float anchorValue = end ? 1f : 0f;
            Vector2 amin = m_anchorMin, amax = m_anchorMax;
            amin[axis] = anchorValue; amax[axis] = anchorValue;
            Vector2 sd = m_sizeDelta; sd[axis] = size;
            Resize(() => { m_anchorMin = amin; m_anchorMax = amax; m_sizeDelta = sd; });
            Vector2 ap = anchoredPosition;
            ap[axis] = end ? -inset - size * (1f - m_pivot[axis]) : inset + size * m_pivot[axis];
            anchoredPosition = ap;
        }
        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4) { Debug.LogError("Calling GetLocalCorners with an array that is null or has less than 4 elements."); return; }
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        internal override void CopyFrom(Transform other)
        {
            base.CopyFrom(other);
            if (other is RectTransform r) CopyRect(r);
        }
        internal void CopyRect(RectTransform r) { m_anchorMin = r.m_anchorMin; m_anchorMax = r.m_anchorMax; m_sizeDelta = r.m_sizeDelta; m_pivot = r.m_pivot; }
    }
}

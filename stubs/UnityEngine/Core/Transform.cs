// Stand-in for UnityEngine.Transform: the hierarchy (parent, ordered children) and the local position, rotation and
// scale, with world values and point/direction/vector conversions computed exactly through the parent chain.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        internal Vector3 m_localPosition = Vector3.zero;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;

        protected internal Transform() { }

        public bool hasChanged { get; set; } = true;

        // ---- local ----
        public Vector3 localPosition { get { return m_localPosition; } set { m_localPosition = value; Changed(); } }
        public Quaternion localRotation { get { return m_localRotation; } set { m_localRotation = value; Changed(); } }
        public Vector3 localScale { get { return m_localScale; } set { m_localScale = value; Changed(); } }
        public Vector3 localEulerAngles { get { return m_localRotation.eulerAngles; } set { localRotation = Quaternion.Euler(value); } }
        internal void Changed() { hasChanged = true; }

        // ---- world ----
        public Vector3 position
        {
            get { return m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition); }
            set { localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value); }
        }
        public Quaternion rotation
        {
            get { return m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation; }
            set { localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
        }
        /// <summary>
        /// Multiplies the scales axis by axis and ignores rotation, unlike Unity, whose lossyScale
        /// also reflects a rotated child under a parent with non-uniform scale.
        /// </summary>
        public Vector3 lossyScale { get { return m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale); } }
        public Vector3 forward { get { return rotation * Vector3.forward; } set { rotation = Quaternion.LookRotation(value); } }
        public Vector3 up { get { return rotation * Vector3.up; } set { rotation = Quaternion.FromToRotation(Vector3.up, value); } }
        public Vector3 right { get { return rotation * Vector3.right; } set { rotation = Quaternion.FromToRotation(Vector3.right, value); } }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);
                return m_parent == null ? m : m_parent.localToWorldMatrix * m;
            }
        }
        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        // ---- conversions ----
        public Vector3 TransformPoint(Vector3 position)
        {
            for (Transform t = this; t != null; t = t.m_parent)
                position = t.m_localRotation * Vector3.Scale(t.m_localScale, position) + t.m_localPosition;
            return position;
        }
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            if (m_parent != null) position = m_parent.InverseTransformPoint(position);
            return Vector3.Scale(InvScale(m_localScale), Quaternion.Inverse(m_localRotation) * (position - m_localPosition));
        }
        public Vector3 TransformDirection(Vector3 direction) { return rotation * direction; }
        public Vector3 InverseTransformDirection(Vector3 direction) { return Quaternion.Inverse(rotation) * direction; }
        public Vector3 TransformVector(Vector3 vector)
        {
            for (Transform t = this; t != null; t = t.m_parent)
                vector = t.m_localRotation * Vector3.Scale(t.m_localScale, vector);
            return vector;
        }
        public Vector3 InverseTransformVector(Vector3 vector)
        {
            if (m_parent != null) vector = m_parent.InverseTransformVector(vector);
            return Vector3.Scale(InvScale(m_localScale), Quaternion.Inverse(m_localRotation) * vector);
        }
        static Vector3 InvScale(Vector3 s) { return new Vector3(s.x == 0f ? 0f : 1f / s.x, s.y == 0f ? 0f : 1f / s.y, s.z == 0f ? 0f : 1f / s.z); }

        // ---- hierarchy ----
        public Transform parent { get { return m_parent; } set { SetParent(value, true); } }
        public Transform root { get { Transform t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
        public int childCount { get { return m_children.Count; } }
        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_children.Count) throw new UnityException("Transform child out of bounds");
            return m_children[index];
        }
        public void SetParent(Transform parent) { SetParent(parent, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == m_parent) return;
            for (Transform t = p; t != null; t = t.m_parent)
                if (t == this) { Debug.LogError("SetParent: a transform can't become its own descendant"); return; }
            GameObject go = gameObject;
            bool was = go.isLive;
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            if (worldPositionStays)
            {
                m_localPosition = m_parent == null ? wp : m_parent.InverseTransformPoint(wp);
                m_localRotation = m_parent == null ? wr : Quaternion.Inverse(m_parent.rotation) * wr;
                m_localScale = m_parent == null ? ws : Vector3.Scale(ws, InvScale(m_parent.lossyScale));
            }
            Changed();
            EngineLoop.OnLiveChanged(go, was);
        }
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform found = null;
                foreach (Transform c in t.m_children) if (c.name == part && !c.m_destroyed) { found = c; break; }
                if (found == null) return null;
                t = found;
            }
            return t;
        }
        public void SetSiblingIndex(int index)
        {
            // A transform without a parent keeps its place in this stub, unlike Unity, which
            // reorders it among the root objects of its scene.
            if (m_parent == null) return;
            List<Transform> l = m_parent.m_children;
            l.Remove(this);
            l.Insert(Math.Max(0, Math.Min(index, l.Count)), this);
        }
        public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }

        public IEnumerator GetEnumerator() { return m_children.ToArray().GetEnumerator(); }

        internal virtual void CopyFrom(Transform other)
        {
            m_localPosition = other.m_localPosition; m_localRotation = other.m_localRotation; m_localScale = other.m_localScale;
            m_parent = other.m_parent;
            if (m_parent != null) m_parent.m_children[m_parent.m_children.IndexOf(other)] = this;
            m_children.AddRange(other.m_children);
            foreach (Transform c in m_children) c.m_parent = this;
        }
    }

    public class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
    }
}

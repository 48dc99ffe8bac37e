// Stand-in for UnityEngine.Object: base of every engine object; name, instance id, Instantiate/Destroy/Find,
// and the "destroyed object compares equal to null" rule.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        static int s_next_id;
        internal bool m_destroyed;
        internal bool m_pendingDestroy;
        readonly int m_id = --s_next_id;
        string m_name;

        public virtual string name { get { return m_name ?? ""; } set { m_name = value; } }

        public override int GetHashCode() { return m_id; }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && IsNull(this); }
        public override string ToString() { return IsNull(this) ? "null" : name + " (" + GetType().FullName + ")"; }

        static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.m_destroyed; }
        public static implicit operator bool(Object exists) { return !IsNull(exists); }
        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) { return !(x == y); }

        // ---- Instantiate ----
        public static Object Instantiate(Object original) { return Instantiation.Clone(original, null, false, null); }
        public static Object Instantiate(Object original, Transform parent) { return Instantiate(original, parent, false); }
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) { return Instantiation.Clone(original, parent, instantiateInWorldSpace, null); }
        public static T Instantiate<T>(T original) where T : Object { return (T)Instantiate((Object)original); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Instantiate((Object)original, parent); }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object { return (T)Instantiate((Object)original, parent, worldPositionStays); }

        // ---- Destroy ----
        public static void Destroy(Object obj) { Destroy(obj, 0f); }
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            if (t > 0f) { EngineLoop.DestroyLater(obj, t); return; }
            EngineLoop.QueueDestroy(obj);
        }
        public static void DestroyImmediate(Object obj) { DestroyImmediate(obj, false); }
        /// <summary>
        /// The allowDestroyingAssets flag is ignored in this stub, unlike Unity, which logs an
        /// error and keeps an asset unless that flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { if (!IsNull(obj)) EngineLoop.DestroyNow(obj); }
        internal virtual void OnDestroyInternal() { m_destroyed = true; }

        public static void DontDestroyOnLoad(Object target)
        {
            // For an object that has a parent, this stub flags its root for keeping, unlike Unity,
            // which keeps only root GameObjects (or components on them) and logs a warning for any
            // other.
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.m_dontDestroyOnLoad = true;
        }

        // ---- Find ----
        public static T FindObjectOfType<T>() where T : Object { return FindObjectOfType<T>(false); }
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object { return (T)FindObjectOfType(typeof(T), includeInactive); }
        public static Object FindObjectOfType(Type type, bool includeInactive) { return FindAll(type, includeInactive).FirstOrDefault(); }
        public static T[] FindObjectsOfType<T>() where T : Object { return FindObjectsOfType<T>(false); }
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object { return FindAll(typeof(T), includeInactive).Cast<T>().ToArray(); }

        internal static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                if (go.m_destroyed || !go.isInScene) continue;
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type.IsAssignableFrom(typeof(GameObject))) { yield return go; continue; }
                foreach (Component c in go.m_components.ToArray())
                {
                    if (c.m_destroyed || !type.IsInstanceOfType(c)) continue;
                    yield return c;
                }
            }
        }
    }
}

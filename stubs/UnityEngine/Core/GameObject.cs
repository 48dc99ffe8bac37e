// Stand-in for UnityEngine.GameObject: a named node with a Transform and components; active state, tag, layer,
// Find, AddComponent/GetComponent and messages.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        internal bool m_isAsset;            // root of a Resources-registered prefab: not in the scene
        internal bool m_dontDestroyOnLoad;
        internal int m_sceneHandle = SceneManagement.SceneManager.activeHandle;
        string m_tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            s_all.Add(this);
            bool rect = components != null && components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            Transform tr = rect ? new RectTransform() : new Transform();
            tr.m_gameObject = this;
            m_components.Add(tr);
            if (components != null)
                foreach (Type t in components)
                    if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform { get { return (Transform)m_components[0]; } }
        public GameObject gameObject { get { return this; } }
        /// <summary>
        /// Any int is stored as the layer here, whereas Unity accepts only layers 0 to 31 and
        /// reports an error for any other value.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here, and null becomes "Untagged", whereas Unity reports
        /// an error for a tag that is not defined in its tag list.
        /// </summary>
        public string tag { get { return m_tag; } set { m_tag = value ?? "Untagged"; } }
        /// <summary>
        /// This is a plain string comparison that gives false for an unknown tag, whereas Unity
        /// reports an undefined tag as an error.
        /// </summary>
        public bool CompareTag(string tag) { return m_tag == tag; }
        public bool isStatic { get; set; }

        public bool activeSelf { get { return m_activeSelf; } }
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t.m_parent)
                    if (!t.m_gameObject.m_activeSelf) return false;
                return true;
            }
        }
        // in the scene (not part of a registered prefab asset) and not destroyed
        internal bool isInScene { get { return !m_destroyed && !transform.root.m_gameObject.m_isAsset; } }
        internal bool isLive { get { return isInScene && activeInHierarchy; } }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool was = isLive;
            m_activeSelf = value;
            EngineLoop.OnLiveChanged(this, was);
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent: invalid component type " + componentType);
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(transform is RectTransform))
                {
                    RectTransform rt = new RectTransform();
                    rt.m_gameObject = this;
                    rt.CopyFrom(transform);
                    m_components[0] = rt;
                    return rt;
                }
                return null;
            }
            if (componentType.GetCustomAttributes(typeof(DisallowMultipleComponent), true).Length > 0)
            {
                Component existing = GetComponent(componentType);
                if (existing != null) return null;
            }
            foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type t in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (t != null && GetComponent(t) == null) AddComponent(t);
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.m_gameObject = this;
            m_components.Add(c);
            EngineLoop.OnComponentAdded(c);
            return c;
        }

        internal IEnumerable<Component> LiveComponents() { return m_components.Where(c => !c.m_destroyed); }

        public T GetComponent<T>() { foreach (Component c in LiveComponents()) if (c is T t) return t; return default(T); }
        public Component GetComponent(Type type) { return LiveComponents().FirstOrDefault(type.IsInstanceOfType); }
        public T[] GetComponents<T>() { return LiveComponents().OfType<T>().ToArray(); }

        IEnumerable<GameObject> SelfAndDescendants(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform ch in transform.m_children.ToArray())
                foreach (GameObject g in ch.m_gameObject.SelfAndDescendants(includeInactive)) yield return g;
        }
        IEnumerable<GameObject> SelfAndAncestors(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.m_parent)
                if (includeInactive || t.m_gameObject.activeInHierarchy) yield return t.m_gameObject;
        }
        // Unity: GetComponentInChildren finds nothing on an inactive object unless includeInactive
        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return SelfAndDescendants(includeInactive).SelectMany(g => g.LiveComponents()).OfType<T>().FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return SelfAndDescendants(includeInactive).SelectMany(g => g.LiveComponents()).OfType<T>().ToArray(); }
        public T GetComponentInParent<T>() { return GetComponentInParent<T>(false); }
        public T GetComponentInParent<T>(bool includeInactive) { return SelfAndAncestors(includeInactive).SelectMany(g => g.LiveComponents()).OfType<T>().FirstOrDefault(); }

        public void SendMessage(string methodName, SendMessageOptions options) { SendMessage(methodName, null, options); }
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            // Deliver checks no active state, so methods run here even when this object is
            // inactive, whereas Unity sends no message to an inactive object.
            if (!Deliver(this, methodName, value) && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }
        public void SendMessageUpwards(string methodName, object value) { SendMessageUpwards(methodName, value, SendMessageOptions.RequireReceiver); }
        public void SendMessageUpwards(string methodName, SendMessageOptions options) { SendMessageUpwards(methodName, null, options); }
        public void SendMessageUpwards(string methodName, object value, SendMessageOptions options)
        {
            bool any = false;
            foreach (GameObject g in SelfAndAncestors(false).ToArray()) any |= Deliver(g, methodName, value);
            if (!any && options == SendMessageOptions.RequireReceiver) Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }
        static bool Deliver(GameObject g, string methodName, object value)
        {
            bool any = false;
            foreach (MonoBehaviour mb in g.LiveComponents().OfType<MonoBehaviour>().ToArray())
            {
                MethodInfo m = EngineLoop.FindMethod(mb.GetType(), methodName);
                if (m == null) continue;
                any = true;
                object r = m.Invoke(mb, m.GetParameters().Length == 0 ? null : new[] { value });
                if (r is System.Collections.IEnumerator e && g.activeInHierarchy) Coroutines.Start(mb, e, methodName);
            }
            return any;
        }

        // ---- find ----
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string path = name.StartsWith("/") ? name.Substring(1) : name;
            string[] parts = path.Split('/');
            foreach (GameObject root in SceneRoots())
            {
                if (!root.activeSelf) continue;
                if (parts.Length > 1 || name.StartsWith("/"))
                {
                    if (root.name != parts[0]) continue;
                    Transform t = parts.Length == 1 ? root.transform : root.transform.Find(string.Join("/", parts, 1, parts.Length - 1));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                else
                {
                    GameObject g = root.SelfAndDescendants(false).FirstOrDefault(x => x.name == name);
                    if (g != null) return g;
                }
            }
            return null;
        }
        public static GameObject CreatePrimitive(PrimitiveType type) { return Primitives.Create(type); }

        internal static IEnumerable<GameObject> SceneRoots() { return s_all.Where(g => g.isInScene && g.transform.m_parent == null).ToArray(); }


    }
}

// Stand-in for the copying done by UnityEngine.Object.Instantiate: the GameObject tree with its components, each
// component's serialized and private instance fields copied, and references into the copied tree re-pointed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Instantiation
    {
        internal static Object Clone(Object original, Transform parent, bool worldSpace, (Vector3 pos, Quaternion rot)? at)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null) return CloneAsset(original);

            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CopyTree(srcGo, map);
            copy.name = srcGo.name + "(Clone)";
            Transform src = srcGo.transform, tr = copy.transform;
            // place it, still outside the scene so nothing wakes yet
            copy.m_isAsset = true;
            if (parent != null)
            {
                tr.m_parent = parent;
                parent.m_children.Add(tr);
                if (at.HasValue) { tr.position = at.Value.pos; tr.rotation = at.Value.rot; }
                else if (worldSpace) { tr.position = src.position; tr.rotation = src.rotation; tr.m_localScale = Vector3.Scale(src.lossyScale, Inv(parent.lossyScale)); }
            }
            else if (at.HasValue) { tr.m_localPosition = at.Value.pos; tr.m_localRotation = at.Value.rot; }
            else if (src.m_parent != null) { tr.m_localPosition = src.position; tr.m_localRotation = src.rotation; }

            s_copied.Clear();
            foreach (KeyValuePair<Object, Object> kv in map)
                if (kv.Key is Component c && !(c is Transform)) CopyFields(c, kv.Value, map);
            s_copied.Clear();

            bool wasLive = false;         // a new copy: under a live parent it wakes now (Awake, OnEnable)
            copy.m_isAsset = false;
            List<MonoBehaviour> added = new List<MonoBehaviour>();
            foreach (KeyValuePair<Object, Object> kv in map) if (kv.Value is MonoBehaviour mb) added.Add(mb);
            EngineLoop.Register(added);
            EngineLoop.OnLiveChanged(copy, wasLive);
            return map[original];
        }
        static Vector3 Inv(Vector3 s) { return new Vector3(s.x == 0f ? 0f : 1f / s.x, s.y == 0f ? 0f : 1f / s.y, s.z == 0f ? 0f : 1f / s.z); }

        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            GameObject g = new GameObject(src.name);
            g.m_activeSelf = src.m_activeSelf;
            g.layer = src.layer;
            g.tag = src.tag;
            g.isStatic = src.isStatic;
            map[src] = g;
            Transform st = src.transform;
            if (st is RectTransform)
            {
                RectTransform rt = new RectTransform { m_gameObject = g };
                g.m_components[0] = rt;
                rt.CopyRect((RectTransform)st);
            }
            Transform t = g.transform;
            t.m_localPosition = st.m_localPosition; t.m_localRotation = st.m_localRotation; t.m_localScale = st.m_localScale;
            map[st] = t;
            foreach (Component c in src.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                Component n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.m_gameObject = g;
                n.name = c.name;
                if (c is Behaviour b) ((Behaviour)n).m_enabled = b.m_enabled;
                g.m_components.Add(n);
                map[c] = n;
            }
            foreach (Transform ch in st.m_children)
            {
                if (ch.m_destroyed) continue;
                GameObject cg = CopyTree(ch.m_gameObject, map);
                cg.transform.m_parent = t;
                t.m_children.Add(cg.transform);
            }
            return g;
        }

        static Object CloneAsset(Object original)
        {
            Object copy = (Object)Activator.CreateInstance(original.GetType(), true);
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance) { [original] = copy };
            s_copied.Clear();
            CopyFields(original, copy, map);
            s_copied.Clear();
            copy.name = original.name + "(Clone)";
            if (copy is ScriptableObject so) { so.CallMessage("Awake"); so.m_enableCalled = true; so.CallMessage("OnEnable"); }
            return copy;
        }

        const BindingFlags F = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        // copies the instance fields declared by the object's classes (not the engine's bookkeeping fields of
        // Object/Component/Behaviour/MonoBehaviour); engine types outside Core (Mesh, Material, ...) copy their fields too
        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            for (Type t = src.GetType(); t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour)
                 && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
                CopyDeclared(t, src, dst, map, t.Assembly == typeof(Object).Assembly);
        }
        // engine classes (this assembly) hold their data in private fields: all of it is copied, as Unity copies
        // the native object's state
        static void CopyDeclared(Type t, object src, object dst, Dictionary<Object, Object> map, bool engine)
        {
            foreach (FieldInfo f in t.GetFields(F))
            {
                object v = f.GetValue(src);
                // Private fields without SerializeField still pass their value-type and Object
                // values through Remap, so they are copied here; Unity copies only serialized
                // fields and leaves the others as the new instance's field initializers set them.
                Mode m = engine ? Mode.Engine : (f.IsPublic && !f.IsDefined(typeof(NonSerializedAttribute), false)) || f.IsDefined(typeof(SerializeField), false) ? Mode.Serialized : Mode.Plain;
                if (Remap(v, map, m, out object r)) f.SetValue(dst, r);
            }
        }
        enum Mode { Plain, Serialized, Engine }
        // non-Object values already copied during this Instantiate (shared references stay shared, cycles end)
        static readonly Dictionary<object, object> s_copied = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);

        // Object references into the copied tree go to their copies (others stay); plain values are copied;
        // serialized arrays, List<T> and [Serializable] classes are deep-copied as Unity's serializer does;
        // other references (dictionaries, delegates, ...) are not copied: the copy keeps what its constructor made.
        // Engine objects also get their delegates, re-targeted to the copies.
        static bool Remap(object v, Dictionary<Object, Object> map, Mode mode, out object r)
        {
            r = v;
            // A null serialized field of a [Serializable] class type stays null in the copy here,
            // whereas Unity's serializer gives the copy a new default-constructed instance.
            if (v == null) return true;
            if (v is Object o) { if (map.TryGetValue(o, out Object n)) r = n; return true; }
            Type t = v.GetType();
            if (t.IsValueType || v is string) return true;
            if (mode == Mode.Plain) return false;
            // An instance reached through two fields becomes one shared copy here, whereas Unity's
            // serializer stores each such reference by value, so its copy gets separate instances.
            if (s_copied.TryGetValue(v, out r)) return true;
            if (v is Delegate d)
            {
                if (mode != Mode.Engine) return false;
                Delegate res = null;
                foreach (Delegate x in d.GetInvocationList())
                    res = Delegate.Combine(res, x.Target is Object to && map.TryGetValue(to, out Object tn) ? Delegate.CreateDelegate(x.GetType(), tn, x.Method) : x);
                r = res;
                return true;
            }
            if (v is Array a)
            {
                Type et = t.GetElementType();
                // Multidimensional arrays are cloned here, whereas Unity does not serialize them
                // and leaves such a field as its initializer set it.
                if (a.Rank != 1) { r = a.Clone(); return true; }
                if (et.IsValueType || et == typeof(string)) { r = a.Clone(); return true; }
                Array na = Array.CreateInstance(et, a.Length);
                s_copied[v] = na;
                for (int i = 0; i < a.Length; i++) if (Remap(a.GetValue(i), map, mode, out object x)) na.SetValue(x, i);
                r = na;
                return true;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList nl = (IList)Activator.CreateInstance(t);
                s_copied[v] = nl;
                foreach (object x in (IList)v) nl.Add(Remap(x, map, mode, out object y) ? y : null);
                r = nl;
                return true;
            }
            bool engineClass = t.Assembly == typeof(Object).Assembly;
            if ((t.IsDefined(typeof(SerializableAttribute), false) || engineClass) && t.Namespace?.StartsWith("System") != true && !t.IsGenericTypeDefinition)
            {
                object copy = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(t, true) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
                s_copied[v] = copy;
                for (Type bt = t; bt != null && bt != typeof(object); bt = bt.BaseType) CopyDeclared(bt, v, copy, map, bt.Assembly == typeof(Object).Assembly);
                r = copy;
                return true;
            }
            return false;
        }
    }
}

// Stand-in for UnityEngine.Resources: serves the objects the start registered under "Resources" paths.
// Stand-in-only API: Resources.Register(string path, Object obj) — a registered GameObject becomes a prefab asset
// (out of the scene: no messages, not found by Find; Instantiate makes live copies). Register a prefab root before
// adding its components and children, so that none of them gets Awake.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly List<(string path, Object obj)> s_assets = new List<(string, Object)>();

        static string Norm(string path) { return (path ?? "").Replace('\\', '/').Trim('/'); }

        public static void Register(string path, Object obj)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            path = Norm(path);
            if (obj is GameObject go)
            {
                if (go.transform.parent != null) go.transform.SetParent(null, false);
                bool was = go.isLive;
                go.m_isAsset = true;
                EngineLoop.OnLiveChanged(go, was);
            }
            if (string.IsNullOrEmpty(obj.name)) obj.name = path.Substring(path.LastIndexOf('/') + 1);
            s_assets.RemoveAll(a => a.path == path && a.obj.GetType() == obj.GetType());
            s_assets.Add((path, obj));
        }

        static IEnumerable<Object> At(string path, Type type)
        {
            path = Norm(path);
            return s_assets.Where(a => a.path.Equals(path, StringComparison.OrdinalIgnoreCase) && a.obj && Fits(a.obj, type)).Select(a => a.obj);
        }
        static bool Fits(Object o, Type type)
        {
            if (type.IsInstanceOfType(o)) return true;
            return o is GameObject g && typeof(Component).IsAssignableFrom(type) && g.GetComponent(type) != null;
        }
        static Object As(Object o, Type type) { return type.IsInstanceOfType(o) ? o : (o as GameObject)?.GetComponent(type); }

        public static Object Load(string path) { return Load(path, typeof(Object)); }
        public static Object Load(string path, Type systemTypeInstance) { Object o = At(path, systemTypeInstance).FirstOrDefault(); return o == null ? null : As(o, systemTypeInstance); }
        public static T Load<T>(string path) where T : Object { return (T)Load(path, typeof(T)); }

        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            string p = Norm(path);
            return s_assets.Where(a => a.obj && (p.Length == 0 || a.path.Equals(p, StringComparison.OrdinalIgnoreCase) || a.path.StartsWith(p + "/", StringComparison.OrdinalIgnoreCase))
                                       && Fits(a.obj, systemTypeInstance))
                           .Select(a => As(a.obj, systemTypeInstance)).ToArray();
        }
        public static T[] LoadAll<T>(string path) where T : Object { return LoadAll(path, typeof(T)).Cast<T>().ToArray(); }
    }
}

// Stand-in for the Unity player loop (stand-in-only API, driven by the start):
//   EngineLoop.RunFrame(float dt = 1f/90)   advances Time and runs one frame: pending Start calls, FixedUpdate (0..n steps),
//                                           Update, coroutines and Invoke timers, LateUpdate, end-of-frame coroutines,
//                                           then the Destroy calls made during the frame take effect.
// Awake/OnEnable run when a component is added to an active GameObject or its GameObject becomes active;
// OnDisable/OnDestroy when it is disabled/deactivated/destroyed. Messages are found by reflection, private ones too.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        static readonly List<Object> s_destroyQueue = new List<Object>();
        static readonly List<(Object obj, float time)> s_destroyLater = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        static float s_fixedTime;

        /// <summary>Number of frames run so far.</summary>
        public static int FramesRun { get; private set; }

        public static void RunFrame(float dt = 1f / 90f)
        {
            // Time advances by the given dt, not by measured wall-clock time as in a Unity player,
            // so the same run of frames repeats exactly.
            Time.BeginFrame(dt);
            FramesRun++;
            CallStarts();
            // Fixed steps catch up to Time.time without Unity's Time.maximumDeltaTime cap. For
            // example, with fixedDeltaTime 0.02 a single RunFrame(0.1) runs five FixedUpdate
            // steps. The 1e-6 slack stops float rounding in the running sum from dropping a step
            // that lands exactly on Time.time.
            while (s_fixedTime + Time.fixedDeltaTime <= Time.time + 1e-6f)
            {
                s_fixedTime += Time.fixedDeltaTime;
                Time.s_inFixedTimeStep = true;
                Time.fixedTime = s_fixedTime;
                ForEachLive("FixedUpdate");
                if (Physics.autoSimulation) Physics.Simulate(Time.fixedDeltaTime);
                Time.s_inFixedTimeStep = false;
                Coroutines.Resume(Coroutines.Phase.FixedUpdate);
            }
            ForEachLive("Update");
            Coroutines.Resume(Coroutines.Phase.Update);
            Coroutines.RunInvokes();
            ForEachLive("LateUpdate");
            Camera.RenderFrame();
            Coroutines.Resume(Coroutines.Phase.EndOfFrame);
            for (int i = s_destroyLater.Count - 1; i >= 0; i--)
                if (s_destroyLater[i].time <= Time.time) { s_destroyQueue.Add(s_destroyLater[i].obj); s_destroyLater.RemoveAt(i); }
            FlushDestroyQueue();
            SceneManagement.SceneManager.ProcessPendingLoads();
            if (Application.quitRequested) Shutdown();
        }

        /// <summary>Ends the run as Unity does on quit: OnApplicationQuit to every active script, Application.quitting,
        /// then every object is destroyed (OnDisable, OnDestroy). Called by RunFrame after Application.Quit, or by the
        /// start when its input ends; runs once.</summary>
        public static void Shutdown()
        {
            if (s_shutDown) return;
            s_shutDown = true;
            foreach (MonoBehaviour mb in s_behaviours.ToArray())
                if (!mb.m_destroyed && mb.gameObject.isLive) Call(mb, "OnApplicationQuit");
            Application.RaiseQuitting();
            foreach (GameObject g in GameObject.SceneRoots()) DestroyNow(g);
        }
        public static bool IsShutDown { get { return s_shutDown; } }
        static bool s_shutDown;

        /// <summary>Runs `count` frames of `dt` seconds each.</summary>
        public static void RunFrames(int count, float dt = 1f / 90f) { for (int i = 0; i < count; i++) RunFrame(dt); }

        static void CallStarts()
        {
            foreach (MonoBehaviour mb in s_behaviours.ToArray())
                if (!mb.m_started && !mb.m_destroyed && mb.m_enabled && mb.gameObject.isLive)
                {
                    mb.m_started = true;
                    Call(mb, "Start");
                }
        }

        static void ForEachLive(string message)
        {
            foreach (MonoBehaviour mb in s_behaviours.ToArray())
                if (mb.m_started && !mb.m_destroyed && mb.m_enabled && mb.gameObject.isLive)
                    Call(mb, message);
        }

        // ---- messages ----
        internal static MethodInfo FindMethod(Type type, string name)
        {
            if (s_methods.TryGetValue((type, name), out MethodInfo found)) return found;
            const BindingFlags F = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && found == null; t = t.BaseType)
            {
                MethodInfo[] ms = t.GetMethods(F).Where(m => m.Name == name && m.GetParameters().Length <= 1 && !m.IsGenericMethodDefinition).ToArray();
                found = ms.FirstOrDefault(m => m.GetParameters().Length == 0) ?? ms.FirstOrDefault();
            }
            s_methods[(type, name)] = found;
            return found;
        }

        internal static object Call(MonoBehaviour mb, string message)
        {
            MethodInfo m = FindMethod(mb.GetType(), message);
            if (m == null) return null;
            try
            {
                // A one-parameter message such as OnCollisionEnter receives null here, where Unity
                // passes the event's argument, for example the Collision. When both overloads
                // exist, FindMethod picks the parameterless one.
                object r = m.Invoke(mb, m.GetParameters().Length == 0 ? null : new object[] { null });
                if (r is System.Collections.IEnumerator e && message == "Start" && mb.gameObject.activeInHierarchy)
                    Coroutines.Start(mb, e, message);
                return r;
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
            return null;
        }

        internal static void OnComponentAdded(Component c)
        {
            if (!(c is MonoBehaviour mb)) return;
            s_behaviours.Add(mb);
            if (!mb.gameObject.isLive) return;
            mb.m_awoken = true;
            Call(mb, "Awake");
            if (mb.m_enabled && !mb.m_destroyed && mb.gameObject.isLive) { mb.m_enableCalled = true; Call(mb, "OnEnable"); }
        }

        internal static void Register(IEnumerable<MonoBehaviour> added) { s_behaviours.AddRange(added); }

        internal static void OnEnabledChanged(Behaviour b)
        {
            if (!(b is MonoBehaviour mb) || mb.m_destroyed || !mb.gameObject.isLive) return;
            if (mb.m_enabled && !mb.m_enableCalled) { mb.m_enableCalled = true; Call(mb, "OnEnable"); }
            else if (!mb.m_enabled && mb.m_enableCalled) { mb.m_enableCalled = false; Call(mb, "OnDisable"); }
        }

        /// <summary>After `go` changed its active state or parent: Awake/OnEnable or OnDisable on the objects whose
        /// liveness changed (the subtree below `go` whose own active flags are set).</summary>
        internal static void OnLiveChanged(GameObject go, bool wasLive)
        {
            bool now = go.isLive;
            if (now == wasLive) return;
            List<GameObject> objs = new List<GameObject>();
            Collect(go, objs);
            if (now)
            {
                foreach (GameObject g in objs)
                    foreach (MonoBehaviour mb in g.m_components.OfType<MonoBehaviour>().ToArray())
                    {
                        if (!mb.m_awoken && !mb.m_destroyed && g.isLive) { mb.m_awoken = true; Call(mb, "Awake"); }
                        if (mb.m_enabled && !mb.m_enableCalled && !mb.m_destroyed && g.isLive) { mb.m_enableCalled = true; Call(mb, "OnEnable"); }
                    }
            }
            else
            {
                foreach (GameObject g in objs)
                    foreach (MonoBehaviour mb in g.m_components.OfType<MonoBehaviour>().ToArray())
                    {
                        Coroutines.StopAll(mb);
                        if (mb.m_enableCalled && !mb.m_destroyed) { mb.m_enableCalled = false; Call(mb, "OnDisable"); }
                    }
            }
        }
        static void Collect(GameObject g, List<GameObject> into)
        {
            into.Add(g);
            foreach (Transform c in g.transform.m_children.ToArray())
                if (c.m_gameObject.m_activeSelf) Collect(c.m_gameObject, into);
        }

        // ---- destroy ----
        internal static void QueueDestroy(Object obj) { if (!s_destroyQueue.Contains(obj)) { obj.m_pendingDestroy = true; s_destroyQueue.Add(obj); } }
        internal static void DestroyLater(Object obj, float t) { s_destroyLater.Add((obj, Time.time + t)); }
        static void FlushDestroyQueue()
        {
            while (s_destroyQueue.Count > 0)
            {
                Object[] q = s_destroyQueue.ToArray();
                s_destroyQueue.Clear();
                foreach (Object o in q) if (!o.m_destroyed) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_destroyed) return;
            if (obj is GameObject go)
            {
                List<GameObject> all = new List<GameObject>();
                CollectAll(go, all);
                foreach (GameObject g in all)
                    foreach (Component c in g.m_components.ToArray().Reverse())
                        if (!(c is Transform)) DestroyComponent(c);
                go.transform.m_parent?.m_children.Remove(go.transform);
                go.transform.m_parent = null;
                foreach (GameObject g in all)
                {
                    g.transform.OnDestroyInternal();
                    g.OnDestroyInternal();
                    GameObject.s_all.Remove(g);
                }
            }
            else if (obj is Transform)
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
            else if (obj is Component c)
            {
                DestroyComponent(c);
                c.m_gameObject?.m_components.Remove(c);
            }
            else
            {
                if (obj is ScriptableObject so) so.CallDestroyMessages();
                obj.OnDestroyInternal();
            }
        }
        static void CollectAll(GameObject g, List<GameObject> into)
        {
            into.Add(g);
            foreach (Transform c in g.transform.m_children.ToArray()) CollectAll(c.m_gameObject, into);
        }
        static void DestroyComponent(Component c)
        {
            if (c.m_destroyed) return;
            if (c is MonoBehaviour mb)
            {
                Coroutines.StopAll(mb);
                Coroutines.CancelInvoke(mb, null);
                if (mb.m_enableCalled) { mb.m_enableCalled = false; Call(mb, "OnDisable"); }
                if (mb.m_awoken) Call(mb, "OnDestroy");
                s_behaviours.Remove(mb);
            }
            c.OnDestroyInternal();
        }
    }
}

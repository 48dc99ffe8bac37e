// Stand-in for UnityEngine.Events.UnityEventBase, UnityEvent and UnityEvent<T0>: runtime listeners
// (AddListener/RemoveListener/RemoveAllListeners) called in order by Invoke, after the persistent (editor-set) calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine.Events
{
    [Serializable]
    public abstract class UnityEventBase
    {
        // runtime listeners are not serialized: kept outside the object, so a copy made by Instantiate starts
        // without them, as in Unity
        static readonly ConditionalWeakTable<UnityEventBase, List<Delegate>> s_calls = new ConditionalWeakTable<UnityEventBase, List<Delegate>>();

        List<Delegate> calls { get { return s_calls.GetValue(this, _ => new List<Delegate>()); } }
        protected void AddCall(Delegate call) { if (call != null) calls.Add(call); }
        protected void RemoveCall(Delegate call) { calls.RemoveAll(d => d.Equals(call)); }
        public void RemoveAllListeners() { calls.Clear(); }

        // persistent calls are serialized: Instantiate copies them, pointed at the copy's objects (UnityEventTools adds them)
        [SerializeField] List<Delegate> m_PersistentCalls = new List<Delegate>();
        internal void AddPersistentCall(Delegate call) { m_PersistentCalls.Add(call); }

        // listeners added or removed while invoking take effect at the next Invoke, as in Unity
        protected Delegate[] Calls() { return m_PersistentCalls.Concat(calls).ToArray(); }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) { AddCall(call); }
        public void Invoke() { foreach (var c in Calls()) ((UnityAction)c)(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) { AddCall(call); }
        public void RemoveListener(UnityAction<T0> call) { RemoveCall(call); }
        public void Invoke(T0 arg0) { foreach (var c in Calls()) ((UnityAction<T0>)c)(arg0); }
    }
}

// Stand-in for UnityEngine.MonoBehaviour: script base class; its messages (Awake, Start, Update, ...) are found by
// reflection and called by EngineLoop; coroutines and Invoke run from the frame loop.
using System;
using System.Collections;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_started, m_enableCalled;
        public bool useGUILayout { get; set; } = true;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return Coroutines.Start(this, routine, null);
        }
        public Coroutine StartCoroutine(string methodName) { return StartCoroutine(methodName, null); }
        public Coroutine StartCoroutine(string methodName, object value)
        {
            MethodInfo m = EngineLoop.FindMethod(GetType(), methodName);
            if (m == null) { Debug.LogError("Coroutine '" + methodName + "' couldn't be started!"); return null; }
            object r = m.Invoke(this, m.GetParameters().Length == 0 ? null : new[] { value });
            if (!(r is IEnumerator e)) return null;
            if (!gameObject.activeInHierarchy) return null;
            return Coroutines.Start(this, e, methodName);
        }
        public void StopCoroutine(IEnumerator routine) { Coroutines.Stop(this, routine); }
        public void StopCoroutine(Coroutine routine) { Coroutines.Stop(this, routine); }
        public void StopCoroutine(string methodName) { Coroutines.Stop(this, methodName); }
        public void StopAllCoroutines() { Coroutines.StopAll(this); }

        public void Invoke(string methodName, float time) { Coroutines.AddInvoke(this, methodName, time, -1f); }
        public void InvokeRepeating(string methodName, float time, float repeatRate) { Coroutines.AddInvoke(this, methodName, time, repeatRate); }
        public void CancelInvoke() { Coroutines.CancelInvoke(this, null); }
        public void CancelInvoke(string methodName) { Coroutines.CancelInvoke(this, methodName); }
        public bool IsInvoking() { return Coroutines.IsInvoking(this, null); }
        public bool IsInvoking(string methodName) { return Coroutines.IsInvoking(this, methodName); }

        public static void print(object message) { Debug.Log(message); }
    }
}

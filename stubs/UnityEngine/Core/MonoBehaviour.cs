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
        public void StopCoroutine(Coroutine routine) { Coroutines.Stop(this, routine); }

        public void Invoke(string methodName, float time) { Coroutines.AddInvoke(this, methodName, time, -1f); }
    }
}

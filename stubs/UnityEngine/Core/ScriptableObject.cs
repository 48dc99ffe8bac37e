// Stand-in for UnityEngine.ScriptableObject: a data asset; CreateInstance calls Awake and OnEnable as Unity does.
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        internal bool m_enableCalled;

        public static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            so.CallMessage("Awake");
            so.m_enableCalled = true;
            so.CallMessage("OnEnable");
            return so;
        }
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }

        internal void CallMessage(string message)
        {
            var m = EngineLoop.FindMethod(GetType(), message);
            if (m == null) return;
            try { m.Invoke(this, m.GetParameters().Length == 0 ? null : new object[] { null }); }
            catch (System.Reflection.TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
        }
        internal void CallDestroyMessages()
        {
            if (m_enableCalled) { m_enableCalled = false; CallMessage("OnDisable"); }
            CallMessage("OnDestroy");
        }
    }
}

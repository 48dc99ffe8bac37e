// Stand-in for UnityEditor.Events.UnityEventTools, the editor's way to give a UnityEvent persistent calls (the calls a
// prefab holds): a method of an Object, kept with the event and re-targeted by Instantiate to the copy's object.
using UnityEngine.Events;

namespace UnityEditor.Events
{
    public static class UnityEventTools
    {
        public static void AddPersistentListener(UnityEvent unityEvent, UnityAction call) { unityEvent.AddPersistentCall(call); }
        public static void AddPersistentListener<T0>(UnityEvent<T0> unityEvent, UnityAction<T0> call) { unityEvent.AddPersistentCall(call); }
    }
}

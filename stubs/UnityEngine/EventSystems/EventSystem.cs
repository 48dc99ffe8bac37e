// Stand-in for UnityEngine.EventSystems.EventSystem and BaseInputModule: the current event system (the first
// enabled one), the selected GameObject (Select/Deselect events sent through ExecuteEvents) and the input
// module on the same GameObject, which is updated and processed each frame.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> s_systems = new List<EventSystem>();
        GameObject m_CurrentSelected;
        bool m_SelectionGuard;

        public static EventSystem current
        {
            get { return s_systems.Count > 0 ? s_systems[0] : null; }
            set { int i = s_systems.IndexOf(value); if (i > 0) { s_systems.RemoveAt(i); s_systems.Insert(0, value); } }
        }

        public GameObject firstSelectedGameObject;
        public GameObject currentSelectedGameObject { get { return m_CurrentSelected; } }
        public bool alreadySelecting { get { return m_SelectionGuard; } }

        public BaseInputModule currentInputModule
        {
            get
            {
                foreach (var m in GetComponents<BaseInputModule>())
                    if (m.IsActive())
                        return m;
                return null;
            }
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            SetSelectedGameObject(selected, new BaseEventData(this));
        }

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (m_SelectionGuard)
            {
                Debug.LogError("Attempting to select " + selected + " while already selecting an object.");
                return;
            }
            m_SelectionGuard = true;
            if (selected != m_CurrentSelected)
            {
                ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.deselectHandler);
                m_CurrentSelected = selected;
                ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.selectHandler);
            }
            m_SelectionGuard = false;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            s_systems.Add(this);
        }

        protected override void OnDisable()
        {
            s_systems.Remove(this);
            base.OnDisable();
        }

        protected override void Start()
        {
            base.Start();
            if (firstSelectedGameObject != null && m_CurrentSelected == null)
                SetSelectedGameObject(firstSelectedGameObject);
        }

        protected virtual void Update()
        {
            if (current != this)
                return;
            // Only the first active module is updated and processed. Unity's Update also calls
            // UpdateModule on every module, and it picks the module through
            // ShouldActivateModule/ActivateModule before Process.
            var module = currentInputModule;
            if (module != null)
            {
                module.UpdateModule();
                module.Process();
            }
        }
    }

    public abstract class BaseInputModule : UIBehaviour
    {
        public abstract void Process();
        public virtual void UpdateModule() { }
    }
}

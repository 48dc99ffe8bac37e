// Stand-in for UnityEngine.EventSystems.UIBehaviour: base of the UI components; the engine messages as
// protected virtual methods (so UI classes and the project's subclasses override them), IsActive.
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        public virtual bool IsActive() { return isActiveAndEnabled; }
        protected virtual void OnRectTransformDimensionsChange() { }
    }
}

// Stand-in for UnityEngine.UI.Mask: marks its Graphic as the masking one.
// Nothing is drawn, so no stencil material is made.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Mask : UIBehaviour
    {
        [SerializeField] bool m_ShowMaskGraphic = true;

        public Graphic graphic { get { return GetComponent<Graphic>(); } }

        protected override void OnEnable()
        {
            base.OnEnable();
            var g = graphic as MaskableGraphic;
            if (g != null) { g.isMaskingGraphic = true; g.SetMaterialDirty(); }
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            var g = graphic as MaskableGraphic;
            if (g != null) { g.isMaskingGraphic = false; g.SetMaterialDirty(); }
        }
    }
}

// Stand-in for UnityEngine.UI.Graphic and MaskableGraphic: base of the drawn UI elements. Holds color, material,
// the raycast-target flag; dirty flags are kept but nothing is drawn (no canvas rebuild calls UpdateGeometry/UpdateMaterial).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] protected Material m_Material;
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;
        [System.NonSerialized] protected bool m_VertsDirty, m_MaterialDirty, m_LayoutDirty;

        public virtual Color color
        {
            get { return m_Color; }
            set { if (m_Color == value) return; m_Color = value; SetVerticesDirty(); }
        }
        public virtual bool raycastTarget { get { return m_RaycastTarget; } set { m_RaycastTarget = value; } }
        public RectTransform rectTransform { get { return transform as RectTransform; } }
        public Canvas canvas { get { return GetComponentInParent<Canvas>(); } }
        public CanvasRenderer canvasRenderer
        {
            get { var r = GetComponent<CanvasRenderer>(); return r != null ? r : gameObject.AddComponent<CanvasRenderer>(); }
        }
        public virtual Material defaultMaterial { get { return null; } }
        public virtual Material material
        {
            get { return m_Material != null ? m_Material : defaultMaterial; }
            set { if (m_Material == value) return; m_Material = value; SetMaterialDirty(); }
        }
        public virtual Material materialForRendering
        {
            get
            {
                Material m = material;
                foreach (var mod in GetComponents<IMaterialModifier>())
                    m = mod.GetModifiedMaterial(m);
                return m;
            }
        }

        public virtual void SetAllDirty() { SetLayoutDirty(); SetVerticesDirty(); SetMaterialDirty(); }
        public virtual void SetLayoutDirty() { m_LayoutDirty = true; }
        public virtual void SetVerticesDirty() { m_VertsDirty = true; }
        public virtual void SetMaterialDirty() { m_MaterialDirty = true; }

        protected virtual void UpdateGeometry() { m_VertsDirty = false; }
        protected virtual void UpdateMaterial() { m_MaterialDirty = false; }

        /// <summary>
        /// The point and camera are ignored, so any active, enabled graphic counts as hit; Unity
        /// also asks the ICanvasRaycastFilter components on it and its parents.
        /// </summary>
        public virtual bool Raycast(Vector2 sp, Camera eventCamera) { return isActiveAndEnabled; }
        /// <summary>
        /// Both cross-fades set the color or alpha at once and ignore duration and ignoreTimeScale;
        /// Unity tweens them over the duration.
        /// </summary>
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha)
        {
            if (!useAlpha) targetColor.a = canvasRenderer.GetColor().a;
            canvasRenderer.SetColor(targetColor);
        }
        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale)
        {
            canvasRenderer.SetAlpha(alpha);
        }

        protected override void OnEnable() { base.OnEnable(); SetAllDirty(); }
        protected override void OnDisable() { base.OnDisable(); }
        protected override void OnRectTransformDimensionsChange() { SetLayoutDirty(); SetVerticesDirty(); }
    }

    public abstract class MaskableGraphic : Graphic, IMaterialModifier
    {
        [SerializeField] bool m_Maskable = true;
        public bool isMaskingGraphic { get; set; }
        public virtual Material GetModifiedMaterial(Material baseMaterial) { return baseMaterial; }
    }

    public interface IMaterialModifier { Material GetModifiedMaterial(Material baseMaterial); }
}

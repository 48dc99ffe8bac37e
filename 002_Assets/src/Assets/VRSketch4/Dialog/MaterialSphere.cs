/*
 * UI graphic for one material thumbnail. By default it draws the sphere mesh from T_Bucket, and
 * subclasses swap in their own mesh. It renders with materialTexture tinted by color. Pointer
 * events are forwarded as state changes, keyed by materialIndex, to the nearest
 * MaterialBaseContent among its parents.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;


namespace VRSketch4.Dialog
{
    public class MaterialSphere : MaskableGraphic, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
    {
        /// <summary>
        /// -1 means the graphic is not bound to a page slot; SetState ignores events while it is
        /// -1.
        /// </summary>
        public int materialIndex = -1;
        public Texture materialTexture;
        internal Transform _border_current, _border_highlight;
        internal SourceMaterial _srcmat;

        protected override void UpdateGeometry()
        {
            var mesh = T_Bucket.GetMatSphereMesh(false);
            canvasRenderer.SetMesh(mesh);
        }

        protected override void UpdateMaterial()
        {
            if (this.IsActive())
            {
                // Update the canvas renderer:
                canvasRenderer.materialCount = 1;
                canvasRenderer.SetMaterial(this.materialForRendering, 0);
                // Falls back to a white texture so the color tint still shows when there is no
                // thumbnail.
                canvasRenderer.SetTexture(materialTexture != null ? materialTexture : Texture2D.whiteTexture);

                canvasRenderer.SetColor(color);
            }
        }
        
        /// <summary>
        /// Does nothing when unbound or when no MaterialBaseContent exists above it in the
        /// hierarchy.
        /// </summary>
        private void SetState(MaterialBaseContent.EState state, BaroqueUI.Controller ctrl = null)
        {
            if (materialIndex < 0)
                return;

            var mainParent = GetComponentInParent<MaterialBaseContent>();
            if (mainParent != null)
                mainParent.SetState(materialIndex, state);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            SetState(MaterialBaseContent.EState.Entered);
        }
        public void OnPointerExit(PointerEventData eventData)
        {
            SetState(MaterialBaseContent.EState.Left);
        }
        /// <summary>
        /// Reports Left on disable so a hidden thumbnail does not stay in the Entered or Pressed
        /// state.
        /// </summary>
        protected override void OnDisable()
        {
            SetState(MaterialBaseContent.EState.Left);
            base.OnDisable();
        }
        public void OnPointerDown(PointerEventData eventData)
        {
            SetState(MaterialBaseContent.EState.Pressed);
        }
        /// <summary>
        /// Any pointer release on this graphic is reported as Clicked.
        /// </summary>
        public void OnPointerUp(PointerEventData eventData)
        {
            SetState(MaterialBaseContent.EState.Clicked);
        }
    }
}

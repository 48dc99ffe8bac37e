// Stand-in for UnityEngine.UI.BaseMeshEffect, Shadow and Outline: the effect settings on a Graphic (marking it
// dirty when they change). Nothing is drawn, so no mesh is modified.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class BaseMeshEffect : UIBehaviour
    {
        public Graphic graphic { get { return GetComponent<Graphic>(); } }
        protected void SetGraphicDirty() { var g = graphic; if (g != null) g.SetVerticesDirty(); }
        protected override void OnEnable() { base.OnEnable(); SetGraphicDirty(); }
        protected override void OnDisable() { SetGraphicDirty(); base.OnDisable(); }
    }

    public class Shadow : BaseMeshEffect
    {
        [SerializeField] Color m_EffectColor = new Color(0f, 0f, 0f, 0.5f);
        [SerializeField] Vector2 m_EffectDistance = new Vector2(1f, -1f);
        [SerializeField] bool m_UseGraphicAlpha = true;
    }

    public class Outline : Shadow { }
}

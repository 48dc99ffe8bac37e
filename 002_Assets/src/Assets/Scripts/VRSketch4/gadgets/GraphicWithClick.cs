/*
 * Lets code attach optional callbacks to a UI graphic. Each pointer event calls its property only
 * when one is set, and the handlers are virtual so that subclasses can extend them.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace VRSketch4.Dialog
{
    /* A Graphic that reports pointer down, enter and exit events.
     */
    public class GraphicWithClick : MaskableGraphic,
                                    IPointerDownHandler, IPointerEnterHandler, IPointerExitHandler
    {
        public UnityAction onPointerDown { get; set; }
        public UnityAction onPointerEnter { get; set; }
        public UnityAction onPointerExit { get; set; }

        /// <summary>
        /// An override that skips the base call stops this callback from firing.
        /// </summary>
        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (onPointerDown != null)
                onPointerDown();
        }

        public virtual void OnPointerEnter(PointerEventData eventData)
        {
            if (onPointerEnter != null)
                onPointerEnter();
        }

        public virtual void OnPointerExit(PointerEventData eventData)
        {
            if (onPointerExit != null)
                onPointerExit();
        }

    }
}

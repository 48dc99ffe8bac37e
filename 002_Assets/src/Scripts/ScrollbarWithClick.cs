using System;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VRSketch4
{
    /* A scrollbar that also reports the release of the pointer (AudioDlgPlayer resumes playing from there). */
    public class ScrollbarWithClick : Scrollbar
    {
        public event Action onPointerUp;

        public override void OnPointerUp(PointerEventData eventData)
        {
            base.OnPointerUp(eventData);
            if (eventData.button == PointerEventData.InputButton.Left && onPointerUp != null)
                onPointerUp();
        }
    }
}

using UnityEngine.EventSystems;

namespace VRSketch4
{
    /* A UI element that wants to follow the pointer while it stays over it (ColorWheel), not
     * only when it enters and leaves. */
    public interface ICustomPointerHoverHandler : IEventSystemHandler
    {
        /// <summary>
        /// The handler gets the pointer's current event data, so it can read where the pointer is
        /// now.
        /// </summary>
        void OnHover(PointerEventData eventData);
    }
}

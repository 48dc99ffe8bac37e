/*
 * Makes a circular UI area that forwards pointer hover, drag and release to a VRColorPicker, and
 * after each drag step or release tells its ColorDialog to read the picker's colour back. Hit
 * testing accepts only points inside the circle given by center and radius.
 */
using BaroqueUI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VRSketch4.Dialog
{
    public class ColorWheel : Graphic, IPointerEnterHandler, IPointerExitHandler, ICustomPointerHoverHandler, IPointerDownHandler, IDragHandler, IEndDragHandler
    {
        public Vector2 center;
        public float radius;
        public VRColorPicker vrColorPicker;
        public ColorDialog colorDialog;

        public override bool Raycast(Vector2 sp, Camera eventCamera)
        {
            // Comparing squared lengths avoids a square root: with center (0,0) and radius 10, the
            // point (6,8) gives 100 <= 100 and is a hit.
            return (sp - center).sqrMagnitude <= radius * radius;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
        }
        public void OnPointerExit(PointerEventData eventData)
        {
            // An empty array clears the hover state that OnHover set.
            vrColorPicker.MouseOver(new Vector3[0]);
        }
        public void OnHover(PointerEventData eventData)
        {
            vrColorPicker.MouseOver(new Vector3[1] { eventData.pointerCurrentRaycast.worldPosition });
        }
        public void OnPointerDown(PointerEventData eventData)
        {
        }
        public void OnDrag(PointerEventData eventData)
        {
            // The picker must be moved before ColorChangedFromWheel reads its colour.
            vrColorPicker.MouseDrag(eventData.pointerCurrentRaycast.worldPosition);
            colorDialog.ColorChangedFromWheel();
        }
        public void OnEndDrag(PointerEventData eventData)
        {
            vrColorPicker.MouseRelease();
            colorDialog.ColorChangedFromWheel();
        }
    }
}

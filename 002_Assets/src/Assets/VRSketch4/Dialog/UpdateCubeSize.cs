/*
 * Sets this object's local x scale, and its y scale unless dontChangeY is set, to its
 * RectTransform's rect size each time the dimensions change.
 */
using UnityEngine;

namespace VRSketch4.Dialog
{
    public class UpdateCubeSize : MonoBehaviour
    {
        public bool dontChangeY;

        void OnRectTransformDimensionsChange()
        {
            var rtr = transform as RectTransform;
            var scale = rtr.localScale;
            scale.x = rtr.rect.width;
            if (!dontChangeY)
                scale.y = rtr.rect.height;
            rtr.localScale = scale;
        }
    }
}

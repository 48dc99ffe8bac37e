/*
 * Resizes parentRtr to this RectTransform's size plus extraWidth and extraHeight whenever this one
 * changes size, in edit mode as well as play mode.
 */
using UnityEngine;

namespace VRSketch4.Dialog
{
    [ExecuteInEditMode]
    public class UpdateParentSize : MonoBehaviour
    {
        public RectTransform parentRtr;
        public float extraWidth, extraHeight;

        void OnRectTransformDimensionsChange()
        {
            var rect = (transform as RectTransform).rect;
            rect.width += extraWidth;
            rect.height += extraHeight;

            var old_rect = parentRtr.rect;
            // Resizes only when either side differs by more than 0.25; smaller differences are
            // ignored.
            if (Mathf.Abs(rect.width - old_rect.width) > 0.25f ||
                Mathf.Abs(rect.height - old_rect.height) > 0.25f)
            {
                parentRtr.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, rect.width);
                parentRtr.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rect.height);
            }
        }
    }
}

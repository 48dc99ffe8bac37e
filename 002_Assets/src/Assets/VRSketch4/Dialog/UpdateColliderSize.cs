/*
 * Keeps a BoxCollider matched to a RectTransform's rect whenever that rect's size changes. It can
 * also resize another RectTransform's height from it. AddOrUpdateCollider adds the collider if it
 * is absent and sets its size and center, either with padding or, when tight, with fixed extra
 * height and depth. OnRectTransformDimensionsChange calls it, then sets fixVerticalSize's height
 * to height × multiplyFactor + addFactor.
 */
using UnityEngine;

namespace VRSketch4.Dialog
{
    public class UpdateColliderSize : MonoBehaviour
    {
        public RectTransform fixVerticalSize;
        public float multiplyFactor, addFactor;
        public bool tight;

        public static void AddOrUpdateCollider(Transform transform, bool tight = false)
        {
            var rtr = transform as RectTransform;
            var rect = rtr.rect;

            // Padding of 0.06 and depth of 0.15 world units are converted into this transform's
            // local units, so the margin stays the same size in the world whatever the scale.
            float dy = transform.InverseTransformVector(transform.up * 0.06f).magnitude;
            float dz = transform.InverseTransformVector(transform.forward * 0.15f).magnitude;

            var bc = transform.GetComponent<BoxCollider>();
            if (bc == null)
            {
                bc = transform.gameObject.AddComponent<BoxCollider>();
                bc.isTrigger = false;
            }

            Vector3 size, center;
            if (!tight)
            {
                size = new Vector3(rect.width + dy, rect.height + dy, dz + dy);
                center = new Vector3(rect.center.x, rect.center.y, 0);
            }
            else
            {
                // In tight mode the height grows by 140 local units and the center rises by 70, so
                // all the extra lies above the rect; depth is a fixed 350.
                size = new Vector3(rect.width, rect.height + 140, 350);
                center = new Vector3(rect.center.x, rect.center.y + 70, 0);
            }

            bc.size = size;
            bc.center = center;
        }

        void OnRectTransformDimensionsChange()
        {
            AddOrUpdateCollider(transform, tight);

            if (fixVerticalSize != null)
            {
                var h = (transform as RectTransform).rect.height;
                h *= multiplyFactor;
                h += addFactor;

                fixVerticalSize.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, h);
            }
        }
    }
}

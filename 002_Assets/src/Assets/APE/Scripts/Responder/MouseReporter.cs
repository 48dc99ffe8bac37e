/*
 * Puts this object at the end of a ray given in parent space, pointed along the ray, and hides it
 * five seconds after the last MouseActive call or immediately on MouseInactive.
 */
using UnityEngine;
using BaroqueUI;




namespace VRSketch4
{
    public class MouseReporter : MonoBehaviour
    {
        private const float TIMEOUT = 5.0f;
        private Timed.Time timeout;

        public void MouseInactive()
        {
            gameObject.SetActive(false);
        }

        public void MouseActive(Vector3d[] v)
        {
            gameObject.SetActive(true);
            timeout = Timed.time + TIMEOUT;
            Vector3 rayStart = (Vector3)v[0];
            Vector3 rayEnd = (Vector3)v[1];

            Vector3 headInParentSpace = transform.parent.InverseTransformPoint(Baroque.GetHeadTransform().position);
            transform.localPosition = rayEnd;
            // The up vector runs from the head to the ray end, both in parent space.
            transform.localRotation = Quaternion.LookRotation(rayEnd - rayStart, rayEnd - headInParentSpace);
            // Dividing by the parent's y scale keeps the world size constant only when the parent
            // scales uniformly.
            transform.localScale = Vector3.one / transform.parent.localScale.y;
        }

        void FixedUpdate()
        {
            if (Timed.time >= timeout) gameObject.SetActive(false);
        }
    }
}

/*
 * Sets the icon's local z rotation from Timed.time scaled by -360 and wrapped to 360 degrees, so
 * it keeps turning in the negative direction.
 */
using UnityEngine;
using BaroqueUI;

namespace VRSketch4.Dialog
{
    public class WaitIconRotation : MonoBehaviour
    {
        const float ROTATION_SPEED = -360f;

        void Update()
        {
            transform.localRotation = Quaternion.Euler(0, 0,
                                                       Timed.time.MultiplyModulo(ROTATION_SPEED, 360.0));
        }
    }
}

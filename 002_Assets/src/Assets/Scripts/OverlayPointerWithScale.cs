/*
 * Pointer overlay that also stores its world vertical scale, so on load it is restored relative to
 * the caller's scale.
 */
using UnityEngine;


namespace VRSketch4
{
    public class O_PointerWithScale : Overlay
    {
        internal override void SerializeOverlay(ISerialization ser)
        {
            SerializeOverlayAt(this.transform, ser);
            ser.Add(this.transform.lossyScale.y);
        }

        internal override void DeserializeOverlay(IDeserialization deser, Vector3 scale)
        {
            this.transform.localPosition = deser.NextVector3();
            this.transform.localRotation = deser.NextQuaternion();
            // Example: a scale of (2,2,2) and a stored 0.5 give a localScale of (1,1,1).
            this.transform.localScale = scale * deser.NextFloat();
        }
    }
}

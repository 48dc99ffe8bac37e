/*
 * Pointer overlay placed by local position and rotation; SetPosition counteracts the parent's
 * vertical world scale, so the pointer keeps its prefab size on screen whatever the parent scale.
 */
using UnityEngine;


namespace VRSketch4
{
    public class O_Pointer : Overlay
    {
        public void SetPosition(Vector3d position, Quaternion rotation)
        {
            var t = this.transform;
            t.localPosition = position;
            t.localRotation = rotation;
            // Example: with a parent lossyScale.y of 2, localScale becomes half of original_scale,
            // and the world size stays the same.
            t.localScale = original_scale / t.parent.lossyScale.y;
        }

        Vector3 original_scale;

        internal override void InitResources()
        {
            // Captured once from the prefab, before any SetPosition call rescales the transform.
            original_scale = this.transform.localScale;
            foreach (var r in GetComponentsInChildren<Renderer>())
                r.receiveShadows = false;
        }

        internal override void SerializeOverlay(ISerialization ser)
        {
            SerializeOverlayAt(this.transform, ser);
        }

        internal override void DeserializeOverlay(IDeserialization deser, Vector3 scale)
        {
            this.transform.localPosition = deser.NextVector3();
            this.transform.localRotation = deser.NextQuaternion();
            this.transform.localScale = scale;
        }
    }
}

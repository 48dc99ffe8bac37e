/*
 * Pointer overlay whose child renderers all share one material; that material is serialized after
 * the base pointer fields.
 */
using UnityEngine;


namespace VRSketch4
{
    public class O_PointerWithMat : O_Pointer
    {
        public void SetMaterial(Material mat)
        {
            foreach (var r in GetComponentsInChildren<Renderer>())
                if (r.sharedMaterial != mat)
                    r.sharedMaterial = mat;
        }

        internal override void SerializeOverlay(ISerialization ser)
        {
            base.SerializeOverlay(ser);
            // Only the first renderer's material is written, since SetMaterial keeps them all
            // equal. DeserializeOverlay reads in the same order: base fields, then material.
            ser.AddPlainOrSilhouetteMat(GetComponentInChildren<Renderer>().sharedMaterial);
        }

        internal override void DeserializeOverlay(IDeserialization deser, Vector3 scale)
        {
            base.DeserializeOverlay(deser, scale);
            SetMaterial(deser.NextPlainOrSilhouetteMat());
        }
    }
}

using UnityEngine;

namespace VRSketch4
{
    /* Reads back, in the same order, what an ISerialization wrote (Overlay.DeserializeOverlay). */
    public interface IDeserialization
    {
        float NextFloat();
        int NextInt();
        Vector3 NextVector3();
        Quaternion NextQuaternion();
        Color NextColor();
        Material NextPlainOrSilhouetteMat();
        ushort NextUShort();
        sbyte NextSByte();
    }
}

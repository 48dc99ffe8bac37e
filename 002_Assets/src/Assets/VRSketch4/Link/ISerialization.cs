using UnityEngine;

namespace VRSketch4
{
    /* Where overlays write their state for the other players of a session (Overlay.
     * SerializeOverlay); IDeserialization reads it back in the same order. */
    public interface ISerialization
    {
        void Add(float x);
        void Add(Vector3 v);
        void Add(Quaternion q);
        void Add(Color col);
        void AddPlainOrSilhouetteMat(Material mat);
        void AddUShort(ushort x);
        void AddSByte(sbyte x);
    }
}

using System;
using UnityEngine;

namespace VRSketch4
{
    /* IDeserialization over an array of floats (the ghosts of a recorded or remote session,
     * SerializeVRTools.SetRemotePosition): every value is one float, an int or ushort is stored
     * as its float value, a color as four floats r, g, b, a (0..1). */
    public class Deserialization : IDeserialization
    {
        readonly float[] data;
        int position;

        public Deserialization(float[] data)
        {
            this.data = data;
        }

        public bool HasMoreData()
        {
            return position < data.Length;
        }

        public float NextFloat()
        {
            if (position >= data.Length)
                throw new IndexOutOfRangeException("Deserialization: no more data");
            return data[position++];
        }

        public int NextInt() { return (int)NextFloat(); }
        public ushort NextUShort() { return (ushort)NextFloat(); }
        public sbyte NextSByte() { return (sbyte)NextFloat(); }

        public Vector3 NextVector3()
        {
            float x = NextFloat(), y = NextFloat(), z = NextFloat();
            return new Vector3(x, y, z);
        }

        public Quaternion NextQuaternion()
        {
            float x = NextFloat(), y = NextFloat(), z = NextFloat(), w = NextFloat();
            return new Quaternion(x, y, z, w);
        }

        public Color NextColor()
        {
            float r = NextFloat(), g = NextFloat(), b = NextFloat(), a = NextFloat();
            return new Color(r, g, b, a);
        }

        /* as MultiPlayer's MPBinaryUnbuilder: white with alpha 0 = no material, alpha 1/255 =
         * a silhouette material, else a plain material of that color */
        public Material NextPlainOrSilhouetteMat()
        {
            Color32 col32 = NextColor();
            if (col32.a == 0 && col32.r == 255)
                return null;
            if (col32.a == 1)
                return Selection.GetSilhouetteMaterial(col32);
            return Selection.GetMaterial(col32);
        }
    }
}

/*
 * Reads values back in the order and little-endian layout that BinaryBuilder writes them,
 * advancing Position past each one. Position can be set from outside to skip or reread. Every read
 * checks bounds first and throws before consuming anything.
 */
using System;
using System.Buffers.Binary;
using UnityEngine;

namespace VRSketch4
{
    /* Reads a little-endian byte buffer, as written by BinaryBuilder (or a data file such as the
     * hand shapes of O_Hand). */
    public class BinaryUnbuilder
    {
        readonly byte[] buffer;

        public int Position { get; set; }

        public BinaryUnbuilder(byte[] buffer)
        {
            this.buffer = buffer;
        }

        public bool HasMoreData()
        {
            return Position < buffer.Length;
        }

        ReadOnlySpan<byte> Next(int size)
        {
            // This check also catches a negative Position set from outside, and the message
            // reports the size and offset.
            if (Position < 0 || Position + size > buffer.Length)
                throw new IndexOutOfRangeException($"BinaryUnbuilder: no {size} bytes at {Position}");
            var span = new ReadOnlySpan<byte>(buffer, Position, size);
            Position += size;
            return span;
        }

        public byte NextByte() { return Next(1)[0]; }
        public short NextShort() { return BinaryPrimitives.ReadInt16LittleEndian(Next(2)); }
        public ushort NextUShort() { return BinaryPrimitives.ReadUInt16LittleEndian(Next(2)); }
        public int NextInt() { return BinaryPrimitives.ReadInt32LittleEndian(Next(4)); }
        public uint NextUInt() { return BinaryPrimitives.ReadUInt32LittleEndian(Next(4)); }
        public float NextFloat() { return BinaryPrimitives.ReadSingleLittleEndian(Next(4)); }

        public Vector3 NextVector3()
        {
            float x = NextFloat(), y = NextFloat(), z = NextFloat();
            return new Vector3(x, y, z);
        }

        public Quaternion NextLowPrecisionQuaternion()
        {
            const float k = 1f / 32767f;
            float x = NextShort() * k, y = NextShort() * k, z = NextShort() * k, w = NextShort() * k;
            // Dividing by 32767 undoes the writer's scaling. Renormalizing fixes the length that
            // rounding left slightly off 1. All-zero data gives the identity instead of dividing
            // by zero.
            float norm = (float)Math.Sqrt(x * x + y * y + z * z + w * w);
            if (norm < 1e-6f)
                return Quaternion.identity;
            return new Quaternion(x / norm, y / norm, z / norm, w / norm);
        }
    }
}

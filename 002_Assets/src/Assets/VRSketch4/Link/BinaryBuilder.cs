/*
 * Appends values to a growable byte array in little-endian order and returns a copy of the bytes
 * written so far. Every Add goes through Next, which reserves space at Position and advances it.
 * Clear only rewinds Position, so the array is reused. OverwriteInt replaces an int written
 * earlier without moving Position.
 */
using System;
using UnityEngine;

namespace VRSketch4
{
    /* Builds a little-endian byte buffer (player positions for a multiplayer session);
     * BinaryUnbuilder reads it back. */
    public class BinaryBuilder
    {
        byte[] buffer = new byte[256];

        public int Position { get; private set; }

        public void Clear()
        {
            Position = 0;
        }

        public byte[] GetBuffer()
        {
            var result = new byte[Position];
            Buffer.BlockCopy(buffer, 0, result, 0, Position);
            return result;
        }

        Span<byte> Next(int size)
        {
            // The buffer grows to at least double its size. With 256 bytes and Position 250, a
            // 10-byte request gives 512, while a 600-byte request gives 850.
            if (Position + size > buffer.Length)
                Array.Resize(ref buffer, Math.Max(buffer.Length * 2, Position + size));
            var span = new Span<byte>(buffer, Position, size);
            Position += size;
            return span;
        }

        public void AddByte(byte x) { Next(1)[0] = x; }
        public void AddUShort(ushort x) { System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(Next(2), x); }
        public void AddShort(short x) { System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(Next(2), x); }
        public void AddInt(int x) { System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(Next(4), x); }
        public void AddUInt(uint x) { System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(Next(4), x); }
        public void AddFloat(float x) { System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(Next(4), x); }

        public void AddVector3(Vector3 v)
        {
            AddFloat(v.x);
            AddFloat(v.y);
            AddFloat(v.z);
        }

        /* four shorts, each component times 32767 */
        public void AddLowPrecisionQuaternion(Quaternion q)
        {
            AddShort(LowPrecision(q.x));
            AddShort(LowPrecision(q.y));
            AddShort(LowPrecision(q.z));
            AddShort(LowPrecision(q.w));
        }

        static short LowPrecision(float f)
        {
            // Clamping to [-1, 1] keeps the product inside a short. For example, 0.5 gives
            // 16383.5, which rounds to even as 16384.
            return (short)Math.Round(Math.Clamp(f, -1f, 1f) * 32767f);
        }

        public void OverwriteInt(int position, int x)
        {
            // Nothing is grown or checked against Position here, so the offset must point at an
            // int that has already been written.
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(new Span<byte>(buffer, position, 4), x);
        }
    }
}

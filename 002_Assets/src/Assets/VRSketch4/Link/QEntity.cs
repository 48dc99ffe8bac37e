using System;
using UnityEngine;

namespace VRSketch4
{
    /* Reader of the entity blocks in the raw block of "setentities"/"addentities" (decoded by
     * GeomBkgndThread).  The raw block is a sequence of doubles (8 bytes, little-endian); each
     * entity is one block of them:
     *
     *     header   = flags + (block_length << 10)    block_length counts all the doubles of the
     *                                                 block, these two header entries included
     *     id       = entity id
     *     entries  = block_length - 2 data entries   (ExtractInt/ExtractDouble/... index them)
     *
     * The low 5 bits of 'flags' are the entity kind (ParseNext returns it: 1 edge, 3 group,
     * 4 image, 5 face, 6 text, 7 triangle mesh), the upper bits its options.  Points are in
     * inches with Z up: ExtractVector gives metres with Y up, ExtractVector_NoScale only swaps.
     *
     * Face entries: normal (3), front material, back material, 12 front UVs if flags & 32,
     * 12 back UVs if flags & 64, then the loops: signed edge ids (negative = edge reversed),
     * 0.5 between two loops, 0 after the last one; then optionally a precomputed mesh.
     * A triangle mesh (kind 7) stores bytes instead: ExtractRaw* take byte offsets into the
     * block's data entries. */
    public class QEntity
    {
        public int flags;
        public int id;
        public int num_entries;
        int data_start;           /* byte offset of the first data entry in the raw block */

        const int UV_ENTRIES = 12;

        /* Reads the block at byte offset 'position', which advances to the next block; returns
         * the entity kind. */
        public int ParseNext(byte[] rawdata, ref int position)
        {
            int header = (int)BitConverter.ToDouble(rawdata, position);
            int block_length = header >> 10;
            if (block_length < 2 || position + block_length * 8L > rawdata.Length)
                throw new FormatException($"bad entity block at byte {position}");
            flags = header & 1023;
            id = (int)BitConverter.ToDouble(rawdata, position + 8);
            num_entries = block_length - 2;
            data_start = position + 16;
            position += block_length * 8;
            return flags & 31;
        }

        public double ExtractDouble(byte[] rawdata, int index)
        {
            if (index < 0 || index >= num_entries)
                throw new IndexOutOfRangeException($"entity {id}: no entry {index}");
            return BitConverter.ToDouble(rawdata, data_start + index * 8);
        }

        public int ExtractInt(byte[] rawdata, int index)
        {
            return (int)ExtractDouble(rawdata, index);
        }

        public Vector3d ExtractVector_NoScale(byte[] rawdata, int index)
        {
            return new Vector3d(ExtractDouble(rawdata, index), ExtractDouble(rawdata, index + 2), ExtractDouble(rawdata, index + 1));
        }

        public Vector3d ExtractVector(byte[] rawdata, int index)
        {
            return ExtractVector_NoScale(rawdata, index) * QCommand.METRES_PER_INCH;
        }

        /* the 16 numbers of a transformation, as read by QCommand.Matrix */
        public double[] ExtractTransform(byte[] rawdata, int index)
        {
            var result = new double[16];
            for (int i = 0; i < 16; i++)
                result[i] = ExtractDouble(rawdata, index + i);
            return result;
        }

        /* the 12 UV numbers present if (flags & mask) != 0, else null; 'index' advances past them */
        public double[] ExtractUVs(byte[] rawdata, ref int index, int mask)
        {
            if ((flags & mask) == 0)
                return null;
            var result = new double[UV_ENTRIES];
            for (int i = 0; i < UV_ENTRIES; i++)
                result[i] = ExtractDouble(rawdata, index + i);
            index += UV_ENTRIES;
            return result;
        }

        /* position (a byte offset, as for ParseNext) of a face's first loop */
        public int GetFirstLoopPosition()
        {
            int index = 5;
            if ((flags & 32) != 0) index += UV_ENTRIES;
            if ((flags & 64) != 0) index += UV_ENTRIES;
            return data_start + index * 8;
        }

        public int IndexFromLoopPos(int loop_pos)
        {
            return (loop_pos - data_start) / 8;
        }

        /* the edge ids of the loop at 'loop_pos', which advances past it; 'eol' tells if it was
         * the face's last loop */
        public int[] FaceNextLoop(byte[] rawdata, ref int loop_pos, out bool eol)
        {
            var edges = new System.Collections.Generic.List<int>();
            int index = IndexFromLoopPos(loop_pos);
            eol = true;
            while (index < num_entries)
            {
                double d = ExtractDouble(rawdata, index++);
                if (d == 0)
                    break;
                if (d == 0.5)
                {
                    eol = false;
                    break;
                }
                edges.Add((int)d);
            }
            loop_pos = data_start + index * 8;
            return edges.ToArray();
        }

        public byte ExtractRawByte(byte[] rawdata, int byte_index)
        {
            return rawdata[RawPosition(byte_index, 1)];
        }

        public int ExtractRawInt(byte[] rawdata, int byte_index)
        {
            return BitConverter.ToInt32(rawdata, RawPosition(byte_index, 4));
        }

        public Vector3d ExtractRawVec3d(byte[] rawdata, int byte_index)
        {
            int p = RawPosition(byte_index, 24);
            return new Vector3d(BitConverter.ToDouble(rawdata, p), BitConverter.ToDouble(rawdata, p + 8), BitConverter.ToDouble(rawdata, p + 16));
        }

        public Vector2 ExtractRawVec2(byte[] rawdata, int byte_index)
        {
            int p = RawPosition(byte_index, 8);
            return new Vector2(BitConverter.ToSingle(rawdata, p), BitConverter.ToSingle(rawdata, p + 4));
        }

        int RawPosition(int byte_index, int size)
        {
            if (byte_index < 0 || byte_index + size > num_entries * 8)
                throw new IndexOutOfRangeException($"entity {id}: no raw bytes at {byte_index}");
            return data_start + byte_index;
        }
    }
}

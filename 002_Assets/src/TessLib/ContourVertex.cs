/*
 * Holds a 3D vertex position together with an arbitrary caller-supplied payload, printed as
 * "position, data".
 */
using System.Runtime.InteropServices;

namespace LibTessDotNet
{
    [StructLayout(LayoutKind.Sequential)]
    public struct ContourVertex
    {
        public Vec3 Position;
        /// <summary>
        /// Untyped payload; string.Format renders a null value as empty text.
        /// </summary>
        public object Data;

        public override string ToString()
        {
            return string.Format("{0}, {1}", Position, Data);
        }
    }
}

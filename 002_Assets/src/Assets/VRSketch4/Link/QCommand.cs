using System;
using Newtonsoft.Json;
using UnityEngine;

namespace VRSketch4
{
    /* One message from the desktop plug-in (SketchUp's extension or the Rhino plug-in) or from the
     * cloud model stream, as read by GenericThreadConnection.ReadPacket: the JSON fields below, plus
     * the raw block of 'rawlength' bytes that follows the JSON on the wire, in '_rawdata'.
     * NetworkConn.ProcessIncomingLocalCommand dispatches on 'cmd'.  The Q* messages the plug-ins
     * send (QClearModel, QMaterials, ...) derive from this class.
     *
     * Units: the desktop speaks SketchUp's coordinates, inches with Z up; the model here is in
     * metres with Y up.  Vec3d/Vec3dList/Matrix convert from the former to the latter (and
     * KApplyGeometry.Vec3a/Matrix16a/Scale back).  Colors travel as one integer 0x00BBGGRR.
     */
    [Serializable]
    public class QCommand
    {
        public const double METRES_PER_INCH = 0.0254;

        public string cmd;
        public int rawlength;

        public double[] v;
        public string name;
        public string[] names;
        public int id;
        public int[] id_list;
        public double[] transform;
        public string[] history;
        public int undone_ops;
        public QDynComp[] dyncomp;
        public QNoteLine[] notes;
        public QMaterialDef material_def;

        [JsonIgnore]
        public byte[] _rawdata;


        /* a point or vector (x, y, z) in inches, Z up => metres, Y up */
        public static Vector3d Vec3d(double[] v, int index = 0)
        {
            return new Vector3d(v[index] * METRES_PER_INCH, v[index + 2] * METRES_PER_INCH, v[index + 1] * METRES_PER_INCH);
        }

        /* consecutive (x, y, z) triples; null gives null */
        public static Vector3d[] Vec3dList(double[] v)
        {
            if (v == null)
                return null;
            var result = new Vector3d[v.Length / 3];
            for (int i = 0; i < result.Length; i++)
                result[i] = Vec3d(v, 3 * i);
            return result;
        }

        /* 16 numbers, column after column (translation in 12, 13, 14), in inches with Z up */
        public static Matrix4x4d Matrix(double[] m)
        {
            var result = new Matrix4x4d();
            for (int row = 0; row < 4; row++)
                for (int col = 0; col < 4; col++)
                    result[row, col] = ChangeUnit(m[SwapYZ(col) * 4 + SwapYZ(row)], row, col, to_metres: true);
            return result;
        }

        internal static int SwapYZ(int i)
        {
            return i == 1 ? 2 : i == 2 ? 1 : i;
        }

        /* changing units by 'k' turns a matrix M into S * M * S^-1, with S = diag(k, k, k, 1) */
        internal static double ChangeUnit(double value, int row, int col, bool to_metres)
        {
            int mul = to_metres ? row : col, div = to_metres ? col : row;
            return value * (mul < 3 ? METRES_PER_INCH : 1.0) / (div < 3 ? METRES_PER_INCH : 1.0);
        }

        /* A face's texture mapping: 'uvs' gives (u, v, q) at four points, the origin and one inch
         * along the X, Y and Z axes (inches, Z up), with (u, v) in texture repeats.  'uv' becomes
         * as FaceDefinition holds it: (u, v, q) at the origin, then per metre along the model's
         * X, Y and Z (metres, Y up), with (u, v) in inches of the material's texture.  No texture
         * or no uvs gives null. */
        public static void UVList(double[] uvs, out Vector3[] uv, SourceMaterial mat)
        {
            if (uvs == null || uvs.Length < 12 || mat == null || !mat.has_texture)
            {
                uv = null;
                return;
            }
            Vector3 At(int i) => new Vector3((float)(uvs[3 * i] * mat.width_inches), (float)(uvs[3 * i + 1] * mat.height_inches), (float)uvs[3 * i + 2]);
            var origin = At(0);
            uv = new Vector3[]
            {
                origin,
                (At(1) - origin) / (float)METRES_PER_INCH,
                (At(3) - origin) / (float)METRES_PER_INCH,
                (At(2) - origin) / (float)METRES_PER_INCH,
            };
        }

        public static Color ColRGB(uint color)
        {
            return new Color((color & 0xff) / 255f, ((color >> 8) & 0xff) / 255f, ((color >> 16) & 0xff) / 255f);
        }

        public static uint ColRGB(System.Drawing.Color color)
        {
            return (uint)(color.R | (color.G << 8) | (color.B << 16));
        }
    }
}

using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace VRSketch4
{
    /* The last operation of an edit sent to the desktop: applies the operations before it as one
     * undoable step labelled 'name' (the label appears in the desktop's undo history, which comes
     * back in "start_update").  Each tool prebuilds its instances once (Prebuild), and sends
     * 'KeepSelected' instead when the desktop should keep the selection afterwards.
     *
     * The static helpers convert from the model's units (metres, Y up) to the desktop's
     * (inches, Z up); QCommand.Vec3d/Vec3dList/Matrix convert back. */
    [Serializable]
    public class KApplyGeometry
    {
        public string cmd = "apply_geometry";
        public string name;
        public int keep_selected;

        [JsonIgnore, NonSerialized]
        public GameObject prefab;       /* the tool's pointer, standing for this operation */

        [JsonIgnore, NonSerialized]
        KApplyGeometry keep_selected_variant;

        public static KApplyGeometry Prebuild(string name, GameObject prefab = null)
        {
            return new KApplyGeometry { name = name, prefab = prefab };
        }

        public KApplyGeometry KeepSelected
        {
            get
            {
                if (keep_selected != 0)
                    return this;
                if (keep_selected_variant == null)
                    keep_selected_variant = new KApplyGeometry { name = name, prefab = prefab, keep_selected = 1 };
                return keep_selected_variant;
            }
        }

        const double K = QCommand.METRES_PER_INCH;

        /* a length in metres => inches */
        public static double Scale(double length)
        {
            return length / K;
        }

        public static double[] Vec3a(Vector3d v)
        {
            return new double[] { v.x / K, v.z / K, v.y / K };
        }

        public static double[] Vec3a(Vector3 v)
        {
            return Vec3a((Vector3d)v);
        }

        public static double[] Vec3a(IEnumerable<Vector3d> vs)
        {
            var result = new List<double>();
            foreach (var v in vs)
                result.AddRange(Vec3a(v));
            return result.ToArray();
        }

        /* 16 numbers, column after column, in inches with Z up (as QCommand.Matrix reads them) */
        public static double[] Matrix16a(Matrix4x4d m)
        {
            var result = new double[16];
            for (int row = 0; row < 4; row++)
                for (int col = 0; col < 4; col++)
                    result[col * 4 + row] = QCommand.ChangeUnit(m[QCommand.SwapYZ(row), QCommand.SwapYZ(col)], row, col, to_metres: false);
            return result;
        }

        public static float[] Matrix16a(Matrix4x4 m)
        {
            var result = new float[16];
            Matrix16a(m, result);
            return result;
        }

        public static void Matrix16a(Matrix4x4 m, float[] result)
        {
            var a = Matrix16a((Matrix4x4d)m);
            for (int i = 0; i < 16; i++)
                result[i] = (float)a[i];
        }

        /* 0x00BBGGRR */
        public static uint ColRGB(Color color)
        {
            return Byte(color.r) | (Byte(color.g) << 8) | (Byte(color.b) << 16);
        }

        static uint Byte(float f)
        {
            return (uint)Math.Round(Math.Clamp(f, 0f, 1f) * 255f);
        }
    }
}

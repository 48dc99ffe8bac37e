using System;
using UnityEngine;
using UnityEngine.Rendering;


namespace VRSketch4
{
    /* Light probes for the meshes that HugeSketch draws itself: the probe at a point, and the
     * shader constants (unity_SHAr .. unity_SHC) that Unity's renderers would set from it. */
    public static class MLightProbeUtility
    {
        public static SphericalHarmonicsL2 GetSphericalHarmonicsL2(Vector3 position, float factor)
        {
            SphericalHarmonicsL2 sh;
            LightProbes.GetInterpolatedProbe(position, null, out sh);
            return sh * factor;
        }

        public static void SetSHCoefficients(SphericalHarmonicsL2 sh, MaterialPropertyBlock mpb)
        {
            string[] names_a = { "unity_SHAr", "unity_SHAg", "unity_SHAb" };
            string[] names_b = { "unity_SHBr", "unity_SHBg", "unity_SHBb" };
            for (int c = 0; c < 3; c++)
            {
                mpb.SetVector(names_a[c], new Vector4(sh[c, 3], sh[c, 1], sh[c, 2], sh[c, 0] - sh[c, 6]));
                mpb.SetVector(names_b[c], new Vector4(sh[c, 4], sh[c, 5], sh[c, 6] * 3f, sh[c, 7]));
            }
            mpb.SetVector("unity_SHC", new Vector4(sh[0, 8], sh[1, 8], sh[2, 8], 1f));
        }
    }
}

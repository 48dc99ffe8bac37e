using System;
using UnityEngine;


namespace VRSketch4
{
    /* Screen-space ambient occlusion on the headset cameras, as set in the rendering settings
     * (0% = off).  The occlusion pass needs the cameras' depth texture; its strength is a global
     * shader value. */
    public static class AddAmplifyOcclusion
    {
        public static void Setup()
        {
            int percentage = Dialog.SettingsRendering.AmbientOcclusionPercentageSetting;
            foreach (var cam in BaroqueUI.Baroque.GetAllCameras())
            {
                if (cam == null)
                    continue;
                if (percentage > 0)
                    cam.depthTextureMode |= DepthTextureMode.Depth;
                else
                    cam.depthTextureMode &= ~DepthTextureMode.Depth;
            }
            Shader.SetGlobalFloat("_AmbientOcclusionIntensity", percentage / 100f);
        }
    }
}

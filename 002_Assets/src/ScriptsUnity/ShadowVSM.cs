/*
 * Renders one shadow depth texture per cascade as seen along the light and publishes each texture,
 * with its world-to-shadow matrix, as global shader values. UpdateShadowsIncrementalCascade is the
 * core: it lazily builds the hidden orthographic camera and the textures in Setup, then runs
 * RenderCascade once per entry of cascadeSizes, yielding between cascades. UpdateShadowsFull
 * drains that same sequence in one call. The camera and textures stay across updates until
 * DestroyInternals runs, which OnDestroy also calls.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Rendering;


namespace VRSketch4
{
    /* Variance shadow maps of the sun: renders the depth of the model, seen from the sun, into a
     * shadow texture that the model's shaders read ("_VSMShadowMap", "_VSMWorldToShadow").  The
     * depth is drawn either by a command buffer (the HugeSketch's) or by a custom render callback
     * (the custom warehouse's).  The incremental version renders one cascade per step. */
    public class ShadowVSM : MonoBehaviour
    {
        /// <summary>
        /// When renderCamera is set it is used, and depthCommandBuffer is ignored.
        /// </summary>
        public class ShadowParameters
        {
            public Vector3 position;            // centre of the shadowed region
            public Quaternion rotation;         // the light's direction (forward)
            public float scale = 1f;            // size of the shadowed region
            public CommandBuffer depthCommandBuffer;
            public Action<Camera> renderCamera;
        }

        public int resolution = 2048;
        public float[] cascadeSizes = { 4f, 16f, 64f };
        public Material[] _custom_materials;

        Camera shadow_camera;
        RenderTexture[] shadow_maps;

        public bool UpdateShadowsFull(ShadowParameters data)
        {
            IEnumerator steps = UpdateShadowsIncrementalCascade(data);
            while (steps.MoveNext())
            {
            }
            // True once the textures exist, even if they were made by an earlier update; false
            // when no update has ever got past the check for a render source.
            return shadow_maps != null;
        }

        public IEnumerator UpdateShadowsIncrementalCascade(ShadowParameters data)
        {
            if (data.depthCommandBuffer == null && data.renderCamera == null)
                yield break;
            Setup();
            for (int cascade = 0; cascade < cascadeSizes.Length; cascade++)
            {
                RenderCascade(data, cascade);
                // Each cascade's globals are set before this yield, so a caller stepping through
                // frames gets one finished cascade per step.
                yield return null;
            }
        }

        void Setup()
        {
            if (shadow_camera == null)
            {
                var go = new GameObject("ShadowVSM camera");
                go.transform.SetParent(transform, false);
                shadow_camera = go.AddComponent<Camera>();
                shadow_camera.enabled = false;
                shadow_camera.orthographic = true;
                shadow_camera.clearFlags = CameraClearFlags.SolidColor;
                shadow_camera.backgroundColor = Color.white;
            }
            if (shadow_maps == null)
            {
                // Sized once from cascadeSizes.Length; each texture has two float channels and a
                // 16-bit depth buffer.
                shadow_maps = new RenderTexture[cascadeSizes.Length];
                for (int i = 0; i < shadow_maps.Length; i++)
                    shadow_maps[i] = new RenderTexture(resolution, resolution, 16, RenderTextureFormat.RGFloat);
            }
        }

        void RenderCascade(ShadowParameters data, int cascade)
        {
            // Example: cascade size 16 with scale 0.5 gives half_size 8. The camera sits 16 units
            // back from the centre along the light and sees a 16-by-16 square, since
            // orthographicSize is half the height. It clips at 32, so the depth range reaches 16
            // units past the centre.
            float half_size = cascadeSizes[cascade] * data.scale;
            Transform tr = shadow_camera.transform;
            tr.rotation = data.rotation;
            tr.position = data.position - data.rotation * Vector3.forward * (2f * half_size);
            shadow_camera.orthographicSize = half_size;
            shadow_camera.nearClipPlane = 0f;
            shadow_camera.farClipPlane = 4f * half_size;
            shadow_camera.targetTexture = shadow_maps[cascade];

            if (data.renderCamera != null)
                data.renderCamera(shadow_camera);
            else
                Graphics.ExecuteCommandBuffer(data.depthCommandBuffer);

            // Projection times view maps a world point to this cascade's clip space; the global
            // names get the cascade index appended, as in _VSMShadowMap0.
            Matrix4x4 world_to_shadow = shadow_camera.projectionMatrix * shadow_camera.worldToCameraMatrix;
            Shader.SetGlobalTexture("_VSMShadowMap" + cascade, shadow_maps[cascade]);
            Shader.SetGlobalMatrix("_VSMWorldToShadow" + cascade, world_to_shadow);
        }

        public void DestroyInternals()
        {
            if (shadow_maps != null)
                foreach (var rt in shadow_maps)
                    rt.Release();
            // Setting the fields to null lets a later Setup build a fresh camera and fresh
            // textures.
            shadow_maps = null;
            if (shadow_camera != null)
                Destroy(shadow_camera.gameObject);
            shadow_camera = null;
        }

        void OnDestroy()
        {
            DestroyInternals();
        }
    }
}
